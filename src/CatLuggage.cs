/*
 * Places a networked cardboard box prop near active camps and once per level near the spawn
 * points; holding Interact opens it into two toys. A watcher polls every three seconds on level
 * scenes and hands each active segment campfire root to OnCampfireSpawned. OnCampfireSpawned
 * filters out repeats, pending retries and players below a feature threshold, then starts
 * PlaceSoon on the CatNet instance. PlaceSoon builds anchor lists, and Place scans rings around
 * each anchor, asking TrySpot to test ground, clearance and nearby fires before spawning
 * PrefabName over the network. Opening sends a buffered RPC: every client animates the lid, and
 * only the master spawns loot, while OnSceneChanged resets the static placement state for a new
 * level.
 */
using System.Collections;
using System.Collections.Generic;
using PEAKLib.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats;

/// <summary>
/// A cardboard suitcase with a cat face. Hold Interact on it like any suitcase and it pops open to a pair of cat toys.
/// The host places one near each live camp, and once at the crash site.
/// </summary>
internal class CatLuggage : MonoBehaviourPunCallbacks, IInteractibleConstant
{
    /// <summary>
    /// Stays null until assigned; OnCampfireSpawned refuses to place while it is null, and Place
    /// passes it to SpawnNetworkPrefab.
    /// </summary>
    public static string? PrefabName;

    /// <summary>
    /// Holds every enabled instance; Place scans it so a second box isn't spawned near one that
    /// already exists.
    /// </summary>
    private static readonly List<CatLuggage> All = new();
    /// <summary>
    /// Set once by RPC_Open; it gates interaction, the hover highlight and the replay to late
    /// joiners.
    /// </summary>
    private bool _opened;
    private Transform? _lid;
    private Renderer[] _renderers = System.Array.Empty<Renderer>();
    private MaterialPropertyBlock? _mpb;
    private static Mesh? s_cone;
    /// <summary>
    /// Keyed by exact Color, so repeated colours share one texture and material across builds.
    /// </summary>
    private static readonly Dictionary<Color, Material> s_mats = new();
    private static bool s_crashDone; // the crash site gets one per level

    /// <summary>The box</summary>
    public static readonly Vector3 Size = new(0.6f, 0.3f, 0.4f);

    private void Awake()
    {
        // Found by name: BuildPrefab creates a child called LidHinge, and OpenLid does nothing if
        // it is absent.
        _lid = transform.Find("LidHinge");
        // Includes inactive children, so Highlight reaches every part of the box.
        _renderers = GetComponentsInChildren<Renderer>(true);
        _mpb = new MaterialPropertyBlock();
    }

    /// <summary>
    /// Membership follows enable state, so disabled boxes never block placement.
    /// </summary>
    public override void OnEnable() { base.OnEnable(); All.Add(this); }
    public override void OnDisable() { base.OnDisable(); All.Remove(this); }

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player p)
    {
        if (_opened && PhotonNetwork.IsMasterClient)
        {
            // A joiner may get RPC_Open both from this call and from the buffered RPC; the _opened
            // guard in RPC_Open turns the second one into a no-op.
            photonView.RPC(nameof(RPC_Open), p);
        }
    }

    // IInteractibleConstant, with a short hold
    public bool holdOnFinish { get => false; }
    /// <summary>
    /// Both checks turn false once opened, so the hold prompt disappears on every client after the
    /// RPC arrives.
    /// </summary>
    public bool IsInteractible(Character interactor) => !_opened;
    public bool IsConstantlyInteractable(Character interactor) => !_opened;
    /// <summary>
    /// Seconds the interact button must be held before Interact_CastFinished runs.
    /// </summary>
    public float GetInteractTime(Character interactor) => 1.1f;
    public void Interact(Character interactor) { }
    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    /// <summary>
    /// 0.16 up along the box's own up axis, inside the 0.3-tall collider centred at 0.15.
    /// </summary>
    public Vector3 Center() => transform.position + transform.up * 0.16f;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => LocalizedText.GetText("OPEN", true);
    public string GetName() => "Feline Luggage";

    public void HoverEnter() => Highlight(1);
    public void HoverExit() => Highlight(0);

    private void Highlight(float v)
    {
        // v is 1 on hover and 0 on exit and after opening; one property block is reused and
        // applied to each renderer.
        _mpb!.SetFloat(Item.PROPERTY_INTERACTABLE, v);
        foreach (var r in _renderers)
        {
            // Renderers destroyed since Awake are skipped.
            if (r != null)
            {
                r.SetPropertyBlock(_mpb);
            }
        }
    }

    public void Interact_CastFinished(Character interactor)
    {
        if (_opened)
        {
            return;
        }

        // Any client finishing the hold may send this; AllBuffered runs it on the sender too and
        // keeps it for later joiners.
        photonView.RPC(nameof(RPC_Open), RpcTarget.AllBuffered);
    }

    [PunRPC]
    private void RPC_Open()
    {
        if (_opened)
        {
            return;
        }

        // Set before anything else, so if two players finish the hold together, each client
        // ignores the second RPC and the master spawns loot only once.
        _opened = true;
        Highlight(0);
        StartCoroutine(OpenLid());
        if (PhotonNetwork.IsMasterClient)
        {
            // Room items are network-instantiated, so only the master creates them, which avoids
            // duplicate toys.
            SpawnLoot();
        }
    }

    private IEnumerator OpenLid()
    {
        if (_lid == null)
        {
            yield break;
        }

        var t = 0f;
        while (t < 1f)
        {
            // At 2.2 per second the swing lasts about 0.45 s; Min clamps the final step to exactly
            // 1.
            t = Mathf.Min(1f, t + Time.deltaTime * 2.2f);
            // Ease-out cubic, e.g. t = 0.5 gives 1 - 0.125 = 0.875.
            var e = 1 - (1 - t) * (1 - t) * (1 - t);
            // The lid rotates toward -105 degrees about X, and the sine term adds a bump
            // mid-swing: at t = 0.5 the angle is -105*0.875 + 3 = -88.875, and at t = 1 the sine
            // is 0, so it ends at exactly -105.
            _lid!.localRotation = Quaternion.Euler(-105 * e + Mathf.Sin(t * Mathf.PI) * 6 * t, 0, 0);
            yield return null;
        }
    }

    /// <summary>Two different toys</summary>
    private void SpawnLoot()
    {
        // Each pick is removed from the list, so the two draws from four kinds always differ.
        var kinds = new List<ToyKind> { ToyKind.Laser, ToyKind.Wand, ToyKind.Yarn, ToyKind.Treat };
        for (var i = 0; i < 2; i++)
        {
            var k = kinds[Random.Range(0, kinds.Count)];
            kinds.Remove(k);
            // A kind missing from CatToys.Prefabs is skipped, so fewer than two toys can appear.
            if (!CatToys.Prefabs.TryGetValue(k, out var pre))
            {
                continue;
            }

            // Toy 0 sits at x = -0.14 and toy 1 at +0.14, both 0.25 up, above the body's 0.2 rim,
            // and each is yawed by ±70 degrees.
            var at = transform.TransformPoint(new Vector3(i == 0 ? -0.14f : 0.14f, 0.25f, 0.02f));
            var rot = transform.rotation * Quaternion.Euler(0, i == 0 ? 70 : -70, 0);
            var go = PhotonNetwork.InstantiateItemRoom(pre.gameObject.name, at, rot, true);
            var pv = go != null ? go.GetComponent<PhotonView>() : null;
            if (pv != null)
            {
                // SetKinematicRPC is sent with true plus this exact pose, buffered so later
                // joiners receive it as well.
                pv.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, at, rot);
            }
        }
    }

    /// <summary>The template: a 0.6 x 0.3 x 0.4 cardboard box with a cat face, and ears on the lid</summary>
    public static GameObject BuildPrefab()
    {
        var go = new GameObject("FelineLuggage");
        // The template is inactive, survives scene loads and is hidden and not saved; it serves
        // only as a source to copy.
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;

        var cardboard = Mat(new Color(0.93f, 0.6f, 0.28f));
        var tape = Mat(new Color(0.99f, 0.9f, 0.76f));
        var handle = Mat(new Color(0.34f, 0.21f, 0.13f));
        var black = Mat(new Color(0.06f, 0.05f, 0.06f));
        var white = Mat(Color.white);
        var pink = Mat(new Color(0.97f, 0.62f, 0.68f));
        var tin = Mat(new Color(0.62f, 0.36f, 0.18f));
        var root = go.transform;

        // The body spans y 0 to 0.2; the lid adds 0.2 to 0.3, matching Size.
        Cube(root, cardboard, new Vector3(0, 0.1f, 0), new Vector3(0.6f, 0.2f, 0.4f));
        // a thin plate on top, under the tape
        Cube(root, tin, new Vector3(0, 0.2f, 0), new Vector3(0.56f, 0.004f, 0.36f));
        Cube(root, tape, new Vector3(0, 0.2f, 0), new Vector3(0.61f, 0.02f, 0.41f));
        // Four vertical strips at x ±0.29 and z ±0.19, one at each corner of the body.
        for (var sx = -1; sx <= 1; sx += 2)
        {
            foreach (var sz in new[] { -0.19f, 0.19f })
            {
                Cube(root, handle, new Vector3(sx * 0.29f, 0.1f, sz), new Vector3(0.035f, 0.21f, 0.035f));
            }
        }

        // a little face on the front: eyes, whiskers, nose and mouth
        var f = 0.201f;
        // Face parts sit at z = f, just in front of the body's front face at z = 0.2, so they
        // don't overlap its surface.
        foreach (var s in new float[] { -1, 1 })
        {
            Sphere(root, black, new Vector3(0.1f * s, 0.12f, f), new Vector3(0.06f, 0.07f, 0.012f));
            Sphere(root, white, new Vector3(0.1f * s - 0.012f, 0.135f, f + 0.006f), new Vector3(0.018f, 0.018f, 0.006f));
            for (var k = 0; k < 2; k++)
            {
                // Two whiskers per side, tilted +8 and -6 degrees, with the tilt mirrored by s.
                Cube(root, tape, new Vector3(0.2f * s, 0.075f - k * 0.02f, f), new Vector3(0.1f, 0.006f, 0.004f), new Vector3(0, 0, (k == 0 ? 8f : -6f) * s));
            }
        }
        Sphere(root, pink, new Vector3(0, 0.085f, f + 0.004f), new Vector3(0.04f, 0.028f, 0.012f));
        foreach (var s in new float[] { -1, 1 })
        {
            // Two short strokes angled ±30 degrees under the nose form the mouth.
            Cube(root, handle, new Vector3(0.018f * s, 0.058f, f), new Vector3(0.034f, 0.006f, 0.004f), new Vector3(0, 0, 30f * s));
        }

        // the LID: a flap on the back hinge, with two ears on it
        var lid = new GameObject("LidHinge").transform;
        lid.SetParent(root, false);
        // The pivot sits on the back top edge, so rotating about X swings the lid upward; the lid
        // geometry is offset +0.2 in z so the closed lid covers the body.
        lid.localPosition = new Vector3(0, 0.2f, -0.2f);
        Cube(lid, cardboard, new Vector3(0, 0.05f, 0.2f), new Vector3(0.6f, 0.1f, 0.4f));
        Cube(lid, tape, new Vector3(0, 0.101f, 0.2f), new Vector3(0.42f, 0.004f, 0.06f));
        Cube(lid, handle, new Vector3(0, 0.115f, 0.2f), new Vector3(0.16f, 0.025f, 0.03f));
        foreach (var s in new float[] { -1, 1 })
        {
            var ear = new GameObject("Ear").transform;
            ear.SetParent(lid, false);
            ear.localPosition = new Vector3(0.2f * s, 0.1f, 0.33f);
            ear.localRotation = Quaternion.Euler(-8, 0, -12f * s);
            Cone(ear, cardboard, Vector3.zero, new Vector3(0.12f, 0.13f, 0.05f));
            Cone(ear, pink, new Vector3(0, 0.012f, 0.012f), new Vector3(0.075f, 0.09f, 0.03f));
        }

        // Centred at 0.15 with Size, it covers body and closed lid; it is the only collider,
        // because Prim removes the primitives' own colliders.
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0, 0.15f, 0);
        box.size = Size;
        // RPC_Open and the join replay go through this view.
        go.AddComponent<PhotonView>();
        go.AddComponent<CatLuggage>();
        return go;
    }

    private static Material Mat(Color c)
    {
        // a flat colour as a tiny texture, cached per colour
        if (s_mats.TryGetValue(c, out var m))
        {
            return m;
        }
        // A 2x2 texture of one colour; Apply with true drops the CPU-side copy after upload.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.SetPixels(new[] { c, c, c, c });
        tex.Apply(false, true);
        m = CatModel.MakeMaterial(tex, "PeakCats_Luggage");
        s_mats[c] = m;
        return m;
    }

    private static void Cube(Transform p, Material m, Vector3 pos, Vector3 size, Vector3 euler = default) => Prim(p, PrimitiveType.Cube, m, pos, size, euler);
    private static void Sphere(Transform p, Material m, Vector3 pos, Vector3 size) => Prim(p, PrimitiveType.Sphere, m, pos, size, Vector3.zero);

    private static void Prim(Transform p, PrimitiveType type, Material m, Vector3 pos, Vector3 size, Vector3 euler)
    {
        var go = GameObject.CreatePrimitive(type);
        // Removed immediately so the only collider left on the template is the BoxCollider.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.transform.localEulerAngles = euler;
        go.GetComponent<MeshRenderer>().sharedMaterial = m;
    }

    // a cone from a generated mesh, two-sided, shared by all ears
    private static void Cone(Transform p, Material m, Vector3 pos, Vector3 size)
    {
        // Built lazily once: 17 rim vertices of radius 0.5 at y = 0, the last repeating the first
        // at 2π, plus an apex at (0,1,0).
        if (s_cone == null)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (var i = 0; i <= 16; i++)
            {
                var a = i * Mathf.PI * 2 / 16;
                v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f));
            }
            var apex = v.Count;
            v.Add(Vector3.up);
            for (var i = 0; i < 16; i++)
            {
                // Each side gets two triangles with opposite winding so the cone shows from both
                // sides; there is no base cap.
                t.AddRange(new[] { i, apex, i + 1 });
                t.AddRange(new[] { i + 1, apex, i });
            }
            s_cone = new Mesh { name = "PeakCatsEar" };
            s_cone.SetVertices(v);
            s_cone.SetTriangles(t, 0);
            s_cone.RecalculateNormals();
            s_cone.RecalculateBounds();
        }
        var go = new GameObject("EarPart");
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = s_cone;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
    }

    /// <summary>A new level: forget the placements of the last one.</summary>
    public static void OnSceneChanged()
    {
        // Clearing the crash flag and retry counts lets the next level get its own crash-site box
        // and fresh attempts.
        s_placedRoots.Clear();
        s_retryAfter.Clear();
        s_tries.Clear();
        s_crashDone = false;
    }

    /// <summary>
    /// Zero means not yet computed; Place and FindSpot fill it lazily.
    /// </summary>
    private static int s_mask;
    /// <summary>
    /// Campfire roots by instance ID that are placed, skipped or have an attempt in progress.
    /// </summary>
    private static readonly HashSet<int> s_placedRoots = new();
    /// <summary>
    /// Earliest Time.time at which a failed root may be tried again.
    /// </summary>
    private static readonly Dictionary<int, float> s_retryAfter = new();
    /// <summary>
    /// Failed attempts counted per root.
    /// </summary>
    private static readonly Dictionary<int, int> s_tries = new();
    private static Campfire[]? s_fires; // found once per placement

    /// <summary>A CAMP came alive - a luggage goes near where it stands</summary>
    public static void OnCampfireSpawned(GameObject? campfireRoot)
    {
        // Only the master places, and only with the prefab registered and the FelineLuggage
        // setting on.
        if (!PhotonNetwork.IsMasterClient || campfireRoot == null || PrefabName == null || !Plugin.FelineLuggage.Value)
        {
            return;
        }

        // The watcher calls this every three seconds, so handled roots return here.
        if (s_placedRoots.Contains(campfireRoot.GetInstanceID()))
        {
            return;
        }

        if (s_retryAfter.TryGetValue(campfireRoot.GetInstanceID(), out var retryAfter) && Time.time < retryAfter)
        {
            return; // another try in a while
        }

        // anyone in the room with an older release can't handle the extra prop
        foreach (var pl in PhotonNetwork.PlayerList)
        {
            // The root is marked as handled without spawning, so this check is not repeated for
            // that camp.
            if (CatNet.FeatureOf(pl) < 170)
            {
                s_placedRoots.Add(campfireRoot.GetInstanceID());
                Plugin.Log.LogInfo($"No Feline Luggage: {pl.NickName} has an older PeakCats.");
                return;
            }
        }

        // Marked before the coroutine starts, so watcher ticks during its delay can't start a
        // second one.
        s_placedRoots.Add(campfireRoot.GetInstanceID());
        Plugin.Log.LogInfo($"Feline Luggage: camp '{campfireRoot.name}' is live - finding a spot.");
        if (CatNet.Instance != null)
        {
            // Without a CatNet instance the root stays marked and nothing is placed.
            CatNet.Instance.StartCoroutine(PlaceSoon(campfireRoot));
        }
    }

    private static IEnumerator PlaceSoon(GameObject root)
    {
        // A few seconds for the camp to settle
        yield return new WaitForSeconds(2f);
        // The root may be destroyed or mastership may move during the wait.
        if (root == null || !PhotonNetwork.IsMasterClient)
        {
            yield break;
        }

        try
        {
            var cf = root.GetComponentInChildren<Campfire>(true);
            var around = cf != null ? cf.transform.position : root.transform.position;

            // the camp's own luggages are tried first, then the campfire
            var anchors = new List<(Vector3 at, float near, float range)>();
            foreach (var l in root.GetComponentsInChildren<Luggage>(true))
            {
                // Rings from 0.9 to 2.2 m around each luggage in the camp.
                anchors.Add((l.transform.position, 0.9f, 2.2f));
            }

            // The campfire anchor comes last, with rings from 2.2 to 5.5 m.
            anchors.Add((around, 2.2f, 5.5f));
            if (!Place(anchors, around, "campfire"))
            {
                // Try again later, a few times
                var id = root.GetInstanceID();
                // Failures 1 to 4 unmark the root and allow a retry after 30 s; on the fifth the
                // root stays marked, so that camp is not tried again this level.
                s_tries[id] = s_tries.TryGetValue(id, out var n) ? n + 1 : 1;
                if (s_tries[id] < 5)
                {
                    s_placedRoots.Remove(id);
                    s_retryAfter[id] = Time.time + 30;
                }
            }

            // And once at the crash site: the middle of the spawn points
            if (!s_crashDone && SpawnPoint.allSpawnPoints.Count > 0)
            {
                // The flag is set before the attempt, so the crash site is tried only once per
                // level, even if Place fails.
                s_crashDone = true;
                var center = Vector3.zero;
                var n = 0;
                foreach (var sp in SpawnPoint.allSpawnPoints)
                {
                    if (sp != null)
                    {
                        center += sp.transform.position;
                        n++;
                    }
                }

                if (n > 0)
                {
                    // Uses the average of the non-null spawn points as both anchor and facing
                    // point, with rings from 2.5 to 7 m.
                    Place(new List<(Vector3, float, float)> { (center / n, 2.5f, 7f) }, center / n, "crash site");
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Feline Luggage placement failed: {e.Message}");
        }
    }

    /// <summary>Finds a spot around an anchor and places one there - the first anchor that works</summary>
    private static bool Place(List<(Vector3 at, float near, float range)> anchors, Vector3 face, string where)
    {
        if (s_mask == 0)
        {
            // Hits on these layers are ignored by the ground, clearance and overhead tests.
            s_mask = ~LayerMask.GetMask("Character", "Ignore Raycast", "UI", "TransparentFX", "Water");
        }

        foreach (var l in All)
        {
            if (l == null)
            {
                continue;
            }

            // An existing box within 10 m of the facing point, or within 4 m of any anchor, counts
            // as success without spawning, so the caller does not retry.
            if (Vector3.Distance(l.transform.position, face) < 10f)
            {
                return true;
            }

            foreach (var a in anchors)
            {
                if (Vector3.Distance(l.transform.position, a.at) < 4f)
                {
                    return true; // already one beside it
                }
            }
        }

        // Refreshed on each call and read by TrySpot to keep boxes off fires.
        s_fires = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
        foreach (var a in anchors)
        {
            var at = a.at;
            // Rings step out by 0.45 from near to range; the 0.01 absorbs float drift. For
            // example, near 2.2 and range 5.5 give eight rings, from 2.2 up to 5.35.
            for (float r = a.range, rr = a.near; rr <= r + 0.01f; rr += 0.45f)
            {
                // Sixteen directions 22.5 degrees apart, starting from a random angle; the first
                // spot that passes is spawned and the search stops.
                var start = Random.Range(0f, 360f);
                for (var k = 0; k < 16; k++)
                {
                    var dir = Quaternion.Euler(0, start + k * 22.5f, 0) * Vector3.forward;
                    if (TrySpot(at + dir * rr, at.y, face, out var pos, out var rot))
                    {
                        NetworkPrefabManager.SpawnNetworkPrefab(PrefabName, pos, rot);
                        Plugin.Log.LogInfo($"Feline Luggage placed at the {where} ({pos}).");
                        return true;
                    }
                }
            }
        }

        Plugin.Log.LogInfo($"No room for a Feline Luggage at the {where} (yet).");
        return false;
    }

    /// <summary>A standing spot for the box around a point (the kind Place uses)</summary>
    internal static bool FindSpot(Vector3 around, float levelY, Vector3 face, out Vector3 pos, out Quaternion rot)
    {
        // s_fires is not refreshed here, so the fire test uses whatever the last Place call found.
        if (s_mask == 0)
        {
            s_mask = ~LayerMask.GetMask("Character", "Ignore Raycast", "UI", "TransparentFX", "Water");
        }

        return TrySpot(around, levelY, face, out pos, out rot);
    }

    /// <summary>A standing spot at this XZ: flat ground, level with the anchor, away from things, with nothing overhead</summary>
    private static bool TrySpot(Vector3 around, float levelY, Vector3 face, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = default;
        // Finds ground between 3 m above and 4 m below the sample point.
        if (!Physics.Raycast(around + Vector3.up * 3, Vector3.down, out var hit, 7f, s_mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // normal.y below 0.8 rejects slopes steeper than about 37 degrees; the ground must also be
        // within 2.5 m of the anchor's height.
        if (hit.rigidbody != null || hit.normal.y < 0.8f || Mathf.Abs(hit.point.y - levelY) > 2.5f)
        {
            return false; // moving bodies, slopes and other heights don't count
        }

        // Not at a campfire itself
        if (s_fires != null)
        {
            foreach (var fire in s_fires)
            {
                if (fire != null && Vector3.Distance(fire.transform.position, hit.point) < 1.7f)
                {
                    return false;
                }
            }
        }

        var up = hit.normal;
        // The box is turned toward the facing point across the ground plane; when that point is
        // almost straight above or below, it falls back to world forward.
        var toward = Vector3.ProjectOnPlane(face - hit.point, up);
        if (toward.sqrMagnitude < 0.01f)
        {
            toward = Vector3.ProjectOnPlane(Vector3.forward, up);
        }

        rot = Quaternion.LookRotation(toward.normalized, up);
        // Half the box height, 0.15, plus a 0.04 lift keeps the test box off the ground it stands
        // on.
        var center = hit.point + up * (Size.y * 0.5f + 0.04f);
        // Half extents 0.33 x 0.15 x 0.22 give a 10% margin around the footprint.
        if (Physics.CheckBox(center, new Vector3(Size.x * 0.55f, Size.y * 0.5f, Size.z * 0.55f), rot, s_mask, QueryTriggerInteraction.Ignore))
        {
            return false; // something in the way of the box
        }

        // A taller box raised 0.6, with a half height of 0.75, catches characters standing on the
        // spot.
        if (Physics.CheckBox(center + up * 0.6f, new Vector3(Size.x * 0.7f, Size.y * 0.5f + 0.7f, Size.z * 0.7f), rot, LayerMask.GetMask("Character"), QueryTriggerInteraction.Ignore))
        {
            return false; // a character standing there
        }

        // nothing overhead
        if (Physics.Raycast(center, up, 1.4f, s_mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Corners at ±0.28 and ±0.18 lie just inside the 0.3 x 0.2 half footprint; each ray starts
        // 0.25 above and ends 0.2 below.
        foreach (var c in new[] { new Vector3(-0.28f, 0, -0.18f), new Vector3(0.28f, 0, -0.18f), new Vector3(-0.28f, 0, 0.18f), new Vector3(0.28f, 0, 0.18f) })
        {
            // every corner needs ground under it
            if (!Physics.Raycast(hit.point + rot * c + up * 0.25f, -up, 0.45f, s_mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
        }

        // Set 5 mm above the hit so the box does not start buried in the ground.
        pos = hit.point + up * 0.005f;
        return true;
    }
}

/// <summary>Ticks the campfire watch every few seconds, on levels only</summary>
internal class CatLuggageWatcher : MonoBehaviour
{
    /// <summary>
    /// next is the time of the next tick; sceneAt records the last active scene change.
    /// </summary>
    private float next; private float sceneAt;
    private void Awake() => SceneManager.activeSceneChanged += (_, _) => sceneAt = Time.time;

    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }

        next = Time.time + 3f;
        // Runs on every tick, before the room, master and level checks.
        CatToys.AdoptVanillaHolds();

        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !Plugin.FelineLuggage.Value)
        {
            return;
        }

        if (!SceneManager.GetActiveScene().name.StartsWith("Level_"))
        {
            return; // not a level
        }

        // Waits 8 s after a scene change and until a local character exists.
        if (Time.time - sceneAt < 8f || Character.localCharacter == null)
        {
            return;
        }

        // each map segment's campfire, once it's active
        var map = Object.FindAnyObjectByType<MapHandler>();
        if (map == null || map.segments == null)
        {
            return;
        }

        foreach (var segment in map.segments)
        {
            GameObject? root = null;
            // An exception reading one segment's campfire is swallowed, so the rest of the
            // segments are still checked.
            try
            {
                root = segment?.segmentCampfire;
            }
            catch
            {
            }

            // Only active roots are passed on; OnCampfireSpawned handles repeats and retries
            // itself.
            if (root != null && root.activeInHierarchy)
            {
                CatLuggage.OnCampfireSpawned(root);
            }
        }
    }
}
