/*
 * Renders a live portrait of each cat type into its own texture for Tex to hand out.
 * SetActive(true) first calls Ensure, which builds the hidden stage, textures and a disabled
 * camera. It then hooks the render callbacks once. Tick is then called each frame: it moves the
 * stage over the local player, rebuilds any type whose clan member version changed, and points the
 * one camera at a single type. The types are served in turn. Portrait renderers stay disabled
 * except during the portrait camera's own pass for the type being shown, so no other camera sees
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCats;

/// <summary>
/// Live cat portraits: a small render stage high above the local player,
/// one cat per type and a single camera that renders one type per frame,
/// each into its own texture. A cat is rebuilt only when its member's
/// version changes.
/// </summary>
internal static class CatPortraits
{
    private static GameObject stage;
    private static Camera cam;
    private static RenderTexture[] tex;
    private static Transform[] roots;
    private static int[] builtVersion;
    private static readonly List<Renderer>[] shown = new List<Renderer>[16];
    private static int current = -1, next;
    private static int layer = -1;
    private static float[] sizes;

    public static Texture Tex(int type)
    {
        if (tex == null || type < 0 || type >= tex.Length) return null;
        return tex[type];
    }

    private static void Ensure()
    {
        if (stage) return;
        int n = CatTypes.All.Length;
        layer = CatPreview.CatLayer();
        stage = new GameObject("PeakCatsPortraitStage");
        Object.DontDestroyOnLoad(stage);
        tex = new RenderTexture[n];
        roots = new Transform[n];
        builtVersion = new int[n];
        sizes = new float[n];
        for (int i = 0; i < n; i++)
        {
            tex[i] = new RenderTexture(256, 256, 24) { name = "PeakCatsPortrait" + i, antiAliasing = 2 };
            // A start value meant to differ from member versions, so the first Tick builds each
            // type.
            builtVersion[i] = int.MinValue;
            shown[i] = new List<Renderer>();
        }
        GameObject camGo = new GameObject("PortraitCamera");
        camGo.transform.SetParent(stage.transform, false);
        cam = camGo.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.targetTexture = tex[0];
        // The camera sees only the cat layer, and every portrait node is moved onto that layer in
        // Build.
        cam.cullingMask = 1 << layer;
        cam.fieldOfView = 24f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 4f;
        cam.enabled = false;
        stage.SetActive(false);
    }

    /// <summary>Shows or hides the stage; the first activation hooks the render callbacks.</summary>
    public static void SetActive(bool on)
    {
        // Hiding before the stage exists returns at once instead of building a stage only to hide
        // it.
        if (!on && stage == null) return;
        Ensure();
        if (stage.activeSelf != on) stage.SetActive(on);
        cam.enabled = on;
        if (on && !hooked)
        {
            hooked = true;
            // portrait renderers are only visible during the portrait
            // camera's own pass
            RenderPipelineManager.beginCameraRendering += (ctx, c) => Reveal(c == cam);
            // Both hooks run Reveal before a camera renders, one for scriptable pipelines and one
            // for the built-in pipeline. The hooked flag keeps them from being added twice.
            Camera.onPreCull += c => Reveal(c == cam);
        }
    }

    private static bool hooked;

    private static void Reveal(bool forPortrait)
    {
        for (int i = 0; i < shown.Length; i++)
        {
            List<Renderer> list = shown[i];
            if (list == null) continue;
            // Renderers are on only for the current type and only inside the portrait camera's
            // pass.
            bool want = forPortrait && i == current;
            // Walks backwards so that RemoveAt on a destroyed renderer skips no entry.
            for (int j = list.Count - 1; j >= 0; j--)
            {
                Renderer r = list[j];
                if (r == null) { list.RemoveAt(j); continue; }
                if (r.enabled != want) r.enabled = want;
            }
        }
    }

    public static void Tick()
    {
        if (stage == null || !stage.activeSelf) return;
        Character local = Character.localCharacter;
        // Keeps the stage 75 units above the player's center, near enough to stay loaded but far
        // out of view.
        if (local != null) stage.transform.position = local.Center + Vector3.up * 75f;
        int n = roots.Length;
        for (int i = 0; i < n; i++)
        {
            CatClan.Member m = CatClan.Get(i);
            if (builtVersion[i] != m.version || roots[i] == null) Build(i, m);
        }
        // Round robin over the types: with 4 types, successive ticks render types 0, 1, 2, 3, 0
        // and so on. Each texture therefore refreshes every n ticks.
        current = next;
        next = (next + 1) % n;
        Transform root = roots[current];
        // The root is null while the cat prefab is missing, and nothing is rendered then.
        if (root == null) return;
        float s = sizes[current];
        cam.targetTexture = tex[current];
        cam.backgroundColor = Color.Lerp(CatTypes.Get(current).Card, Color.white, 0.25f);
        // The camera offset scales with size: at s = 1.3 it sits 0.39 up and 1.235 forward and
        // aims 0.26 above the root.
        cam.transform.position = root.position + new Vector3(0f, 0.3f * s, 0.95f * s);
        cam.transform.LookAt(root.position + Vector3.up * 0.2f * s);
    }

    private static void Build(int i, CatClan.Member m)
    {
        builtVersion[i] = m.version;
        // Destroy is deferred, but roots[i] is overwritten below, so the old cat is never used
        // again.
        if (roots[i] != null) Object.Destroy(roots[i].gameObject);
        shown[i].Clear();
        Transform proto = Plugin.CatPrefab != null ? Plugin.CatPrefab.transform.Find("Visual") : null;
        if (proto == null) return;
        Transform root = new GameObject("PortraitCat" + i).transform;
        root.SetParent(stage.transform, false);
        root.localPosition = new Vector3(i * 4f, 0f, 0f);
        // turned slightly away from the camera for a three-quarter view
        root.localRotation = Quaternion.Euler(0f, -22f, 0f);
        roots[i] = root;
        GameObject visual = Object.Instantiate(proto.gameObject, root, false);
        visual.name = "Visual";
        visual.SetActive(true);
        Transform catRig = root.Find("Visual/CatRig");
        // Age is clamped to 0..1 and maps to a scale of 1 to 1.3, times the type scale. For
        // example, age 0.5 with type scale 1 gives 1.15.
        sizes[i] = Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(m.age)) * CatTypes.Get(i).Scale;
        if (catRig != null)
        {
            CatCosmetics.ApplyTo(root, i, m.cos, m.marks, null);
            CatCollars.Apply(catRig, m.collar);
            catRig.localScale = Vector3.one * sizes[i];
            CatPreview.Pose(catRig, m.age);
        }
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Starts disabled; only Reveal turns it on for the portrait pass.
            r.enabled = false;
            shown[i].Add(r);
        }
        // Lights copied from the prefab are limited to the cat layer so they don't light the
        // world.
        foreach (Light l in root.GetComponentsInChildren<Light>(true)) l.cullingMask = 1 << layer;
        GameObject pl = new GameObject("PortraitLight");
        pl.transform.SetParent(root, false);
        pl.transform.localPosition = new Vector3(0.6f, 0.9f, 1.1f);
        Light light = pl.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 3f;
        light.intensity = 1.4f;
        light.color = new Color(1f, 0.96f, 0.92f);
        light.cullingMask = 1 << layer;
        light.shadows = LightShadows.None;
    }
}
