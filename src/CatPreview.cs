using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCats;

// A live 3D cat you can spin while you dress it. It's a real cat from the prefab -
// same skeleton, same head - with the same cosmetics the cats in the world use,
// posed for a close-up and lit on its own stage.
//
// Every renderer under the preview cat stays disabled except while the preview camera
// is rendering, so no other camera ever shows it.
internal static class CatPreview
{
    public static RenderTexture Tex;

    static GameObject stage;
    static Transform turn;
    static Transform catRoot;
    static Camera cam;
    static int layer = -1;
    static readonly List<Renderer> shown = new();

    static bool logged;

    static void Ensure()
    {
        if (stage != null) return;
        // The layer is picked once, from the first live cat found. With no cat around it falls
        // back to 0 and stays there.
        if (layer < 0) layer = CatLayer();

        Tex = new RenderTexture(512, 640, 24) { name = "PeakCatsPreview", antiAliasing = 4 };

        stage = new GameObject("PeakCatsPreviewStage");
        Object.DontDestroyOnLoad(stage);
        turn = new GameObject("Turntable").transform;
        turn.SetParent(stage.transform, false);

        var camGo = new GameObject("PreviewCamera");
        camGo.transform.SetParent(stage.transform, false);
        cam = camGo.AddComponent<Camera>();
        cam.targetTexture = Tex;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(1f, 0.93f, 0.9f, 1f);
        // The camera and lights see only this layer. Since the stage floats 60 units above the
        // local character and the far clip is 6, distant objects on the same layer stay out of
        // frame.
        cam.cullingMask = 1 << layer;
        cam.fieldOfView = 26f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 6f;
        cam.enabled = false;

        // a little soft key, fill and kicker - it has to read as a cat, not a silhouette
        foreach (var (pos, intensity) in new[]
                 {
                     (new Vector3(0.8f, 1.2f, 1.2f), 1.6f),
                     (new Vector3(-1.1f, 0.6f, 0.6f), 0.8f),
                     (new Vector3(0f, 1f, -1.2f), 0.9f),
                 })
        {
            var lgo = new GameObject("PreviewLight");
            var l = lgo.AddComponent<Light>();
            lgo.transform.SetParent(stage.transform, false);
            lgo.transform.localPosition = pos;
            l.type = LightType.Point;
            l.range = 4f;
            l.intensity = intensity;
            l.color = new Color(1f, 0.96f, 0.92f);
            l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None;
        }
        stage.SetActive(false);
    }

    public static void SetActive(bool on)
    {
        // never force the stage into existence just to turn it off
        if (!on && stage == null) return;
        Ensure();
        if (stage.activeSelf != on) stage.SetActive(on);
        cam.enabled = on;
        // These are subscribed once and never removed. Every camera render in either pipeline
        // calls Reveal, so the cat's renderers are on only for the preview camera.
        if (on && !hooked)
        {
            hooked = true;
            // Show the cat's renderers only while the preview camera renders, in either pipeline.
            RenderPipelineManager.beginCameraRendering += (_, c) => Reveal(c == cam);
            Camera.onPreCull += c => Reveal(c == cam);
        }
    }

    static void Reveal(bool on)
    {
        // The loop walks backwards so that removing a destroyed renderer does not skip the next
        // entry.
        for (int i = shown.Count - 1; i >= 0; i--)
        {
            var r = shown[i];
            if (r == null) shown.RemoveAt(i);
            else if (r.enabled != on) r.enabled = on;
        }
    }

    // the layer a live cat's skinned mesh sits on
    internal static int CatLayer()
    {
        foreach (var brain in CatBrain.All)
        {
            var sk = brain != null ? brain.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (sk != null) return sk.gameObject.layer;
        }
        return 0;
    }

    static int sigType = int.MinValue;
    static readonly int[] sigSlots = new int[32];
    static readonly int[] sigMarks = new int[4];

    public static void Show(int type, float age, int collar, int[] slots, int[] markings)
    {
        Ensure();

        // Age is compared in steps of 0.05. For example, 0.51 and 0.52 both give 10 and reuse the
        // built cat, while 0.58 gives 12 and rebuilds it.
        int ageStep = Mathf.RoundToInt(age * 20f);
        bool bodySame = catRoot != null && type == sigType && collar == sigCollar && ageStep == sigAge
                        && Same(slots, sigSlots);
        bool markSame = Same(markings, sigMarks);
        // Painting only swaps the mark textures on the rig that is already built.
        if (bodySame)
        {
            if (!markSame)
            {
                Copy(markings, sigMarks);
                CatMarkings.Apply(catRoot.Find("Visual/CatRig"), markings);
            }
            return;
        }
        sigType = type;
        sigCollar = collar;
        sigAge = ageStep;
        Copy(slots, sigSlots);
        Copy(markings, sigMarks);

        if (catRoot != null) Object.Destroy(catRoot.gameObject);

        var src = Plugin.CatPrefab != null ? Plugin.CatPrefab.transform.Find("Visual") : null;
        if (src == null) return;

        catRoot = new GameObject("PreviewCat").transform;
        catRoot.SetParent(turn, false);
        var visual = Object.Instantiate(src.gameObject, catRoot, false);
        visual.name = "Visual";
        visual.SetActive(true);

        var rig = catRoot.Find("Visual/CatRig");
        if (rig != null)
        {
            CatCosmetics.ApplyTo(catRoot, type, slots, markings, null);
            CatCollars.Apply(rig, collar);
            // The multiplier runs from 1 at age 0 to 1.3 at age 1, times the type's scale, so age
            // 0.5 with scale 1 gives 1.15. The camera framing below uses the same size.
            size = Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(age)) * CatTypes.Get(type).Scale;
            rig.localScale = Vector3.one * size;
            Pose(rig, age);
        }

        // one layer for the whole cat, body wraps and ears included
        foreach (var t in catRoot.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
        shown.Clear();
        foreach (var r in catRoot.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false; // revealed only while the preview camera is rendering
            shown.Add(r);
        }
        foreach (var l in catRoot.GetComponentsInChildren<Light>(true))
            l.cullingMask = 1 << layer;

        // frame it so the ears clear the top edge without wasting half the frame
        cam.transform.localPosition = new Vector3(0f, 0.34f * size, 1.5f * size);
        cam.transform.localRotation =
            Quaternion.LookRotation(new Vector3(0f, 0.2f * size, 0f) - cam.transform.localPosition);

        // This is logged only for the first preview built in the session.
        if (!logged)
        {
            logged = true;
            int rendererCount = 0;
            foreach (var r in catRoot.GetComponentsInChildren<Renderer>(true)) rendererCount++;
            Plugin.Log.LogInfo(
                $"Customize preview: layer {layer} ({LayerMask.LayerToName(layer)}), {rendererCount} renderers, " +
                $"pipeline {(GraphicsSettings.currentRenderPipeline != null ? GraphicsSettings.currentRenderPipeline.GetType().Name : "built-in")}");
        }
    }

    // A posed cat for the preview: tail raised, neck and head set, eyelids placed.
    internal static void Pose(Transform rig, float age)
    {
        Transform B(string n) => FindDeep(rig, n);
        var tail0 = B("tail0");
        if (tail0 != null) tail0.localRotation = Quaternion.Euler(38f, 0f, 0f);
        for (int b = 1; b < 6; b++)
        {
            var t = B("tail" + b);
            if (t != null) t.localRotation = Quaternion.Euler(9f, 0f, 0f);
        }
        var neck = B("neck");
        if (neck != null) neck.localRotation = Quaternion.Euler(-6f, 0f, 0f);
        var head = B("head");
        if (head != null)
        {
            head.localRotation = Quaternion.Euler(4f, 0f, 0f);
            // Head scale runs from 1.1 at age 0 down to 1 at age 1.
            head.localScale = Vector3.one * Mathf.Lerp(1.1f, 1f, Mathf.Clamp01(age));
            foreach (var side in new[] { "Eye_L", "Eye_R" })
            {
                var eye = head.Find(side);
                if (eye == null) continue;
                var up = eye.Find("LidUpper");
                if (up != null) up.localRotation = Quaternion.Euler(-75f, 0f, 0f);
                var low = eye.Find("LidLower");
                // The lower lid is flipped 180 degrees about z before the same -75 degree tilt as
                // the upper lid.
                if (low != null) low.localRotation = Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(-75f, 0f, 0f);
            }
        }
    }

    public static float Yaw = -28f;
    static float lastInput = -99f;
    static float size = 1f;
    static int sigCollar;
    static int sigAge;

    // The stage follows the local character high above it, and the cat turns on its own
    // once nobody has spun it for a moment.
    public static void Tick(float dt)
    {
        if (stage == null || !stage.activeSelf) return;
        var ch = Character.localCharacter;
        if (ch != null) stage.transform.position = ch.Center + Vector3.up * 60f;
        // After 2.5 s without a Spin call, the cat turns at 16 degrees per second. unscaledTime
        // keeps the idle timer running when the time scale is 0.
        if (Time.unscaledTime - lastInput > 2.5f) Yaw += dt * 16f;
        turn.localRotation = Quaternion.Euler(0f, Yaw, 0f);
    }

    /// <summary>
    /// Only the overlapping length is compared, so slots past 32 or markings past 4 never cause a
    /// rebuild.
    /// </summary>
    static bool Same(int[] a, int[] b)
    {
        int n = Mathf.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
        return true;
    }

    static void Copy(int[] from, int[] to)
    {
        int n = Mathf.Min(from.Length, to.Length);
        for (int i = 0; i < n; i++) to[i] = from[i];
    }

    public static void Spin(float degrees)
    {
        // A positive drag lowers the yaw and pauses the auto-turn for 2.5 s.
        Yaw -= degrees;
        lastInput = Time.unscaledTime;
    }

    static bool hooked;

    /// <summary>
    /// The search is depth-first and returns the first match, the starting transform included.
    /// </summary>
    static Transform FindDeep(Transform t, string n)
    {
        if (t == null) return null;
        if (t.name == n) return t;
        foreach (Transform c in t)
        {
            Transform f = FindDeep(c, n);
            if (f != null) return f;
        }
        return null;
    }
}
