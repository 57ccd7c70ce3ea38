/*
 * Builds four toy item prefabs in code, registers them with PEAKLib, later copies hold poses from
 * vanilla items, and runs the live laser and wand behaviour that cats react to. BuildAll runs
 * Build once per ToyKind and stores each result in Prefabs. AdoptVanillaHolds can be called
 * repeatedly and only does its work once the item database looks loaded. On the holder's client,
 * CatToy.Update sends RPC_Toy to every client. RPC_Toy writes LaserDots or WavingWands, keyed by
 * view id, with a 1.5 s expiry, and NearestLaser and NearestWand read those tables.
 */
using System.Collections.Generic;
using Photon.Pun;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;
using Zorro.Core;

namespace PeakCats;

// Things for cats to paw at: laser pointer, feather wand, yarn ball and treat.
// Built fully in code at boot, registered through PEAKLib.Items.
internal static class CatToys
{
    /// <summary>
    /// Filled by BuildAll. AdoptVanillaHolds walks this dictionary, so it only affects toys that
    /// were built before its first successful run.
    /// </summary>
    public static readonly Dictionary<ToyKind, Item> Prefabs = new();

    // What to take the hold pose from for each kind.
    private static readonly Dictionary<ToyKind, string[]> Templates = new()
    {
        [ToyKind.Laser]  = new[] { "flare", "compass", "flashlight" },
        [ToyKind.Wand]   = new[] { "flare", "torch", "lantern" },
        [ToyKind.Yarn]   = new[] { "apple", "coconut", "berry", "mushroom" },  // small, roughly ball-sized
        [ToyKind.Treat]  = new[] { "granola", "trail", "marshmallow", "apple" },
    };

    /// <summary>
    /// One-shot guard. It is set as soon as the database looks loaded, even if some kinds then find
    /// no template, so a later call never retries.
    /// </summary>
    private static bool s_holdsDone;

    // Yarn balls that are currently enabled.
    public static readonly HashSet<CatToy> YarnBalls = new();

    /// <summary>
    /// Iterates the enum values in declaration order, registering each prefab before storing it
    /// under its kind.
    /// </summary>
    public static void BuildAll(ModDefinition mod)
    {
        foreach (ToyKind k in System.Enum.GetValues(typeof(ToyKind)))
        {
            Item item = Build(k);
            new ItemContent(item).Register(mod);
            Prefabs[k] = item;
            Plugin.Log.LogInfo($"Registered cat toy '{item.gameObject.name}'.");
        }
    }

    // Copies the hold pose of a vanilla item onto each toy, once the item database has loaded.
    public static void AdoptVanillaHolds()
    {
        if (s_holdsDone) return;
        ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
        // Fewer than 10 entries is treated as a database that has not loaded yet. The method
        // returns before setting the flag, so a later call tries again.
        if (db == null || db.itemLookup == null || db.itemLookup.Count < 10) return;
        s_holdsDone = true;

        foreach (KeyValuePair<ToyKind, Item> mine in Prefabs)
        {
            Item template = null;
            // The names are tried in priority order, and each one scans the whole lookup for the
            // first item whose lowercased object name contains it. The laser, for example, only
            // falls back to "compass" if no item name contains "flare". Among several matches, the
            // lookup's enumeration order decides which one wins.
            foreach (string want in Templates[mine.Key])
            {
                foreach (Item it in db.itemLookup.Values)
                {
                    // Skips the mod's own item types so a toy cannot take its pose from a cat or
                    // from another toy whose name happens to contain the substring.
                    if (it == null || it is CatItem || it is CatToyItem) continue;
                    if (!it.gameObject.name.ToLowerInvariant().Contains(want)) continue;
                    template = it;
                    break;
                }
                if (template != null) break;
            }
            if (template == null)
            {
                Plugin.Log.LogInfo($"Toy hold: no template for {mine.Key}, keeping ours.");
                continue;
            }

            // Only these three fields and the hand anchors' rotations are copied. The anchor
            // positions set in Build stay as they are.
            Item item = mine.Value;
            item.defaultPos     = template.defaultPos;
            item.defaultForward = template.defaultForward;
            item.rightHandOnly  = template.rightHandOnly;

            // Take the hand anchors' rotations from the template.
            foreach (string h in new[] { "Hand_R", "Hand_L" })
            {
                // Transform.Find with a plain name looks only at direct children, which is where
                // Build places both anchors.
                Transform src = template.transform.Find(h);
                Transform dst = item.transform.Find(h);
                if (src != null && dst != null) dst.localRotation = src.localRotation;
            }

            Plugin.Log.LogInfo($"Toy hold: {mine.Key} held like '{template.gameObject.name}' (pos {template.defaultPos}, fwd {template.defaultForward}, right hand only {template.rightHandOnly})");
        }
    }

    /// <summary>
    /// Returns false for null and for non-toy items, because the `as` cast yields null for both.
    /// </summary>
    public static bool IsTreat(Item it)
    {
        CatToyItem t = it as CatToyItem;
        return t != null && t.kind == ToyKind.Treat;
    }

    // --- building ----------------------------------------------------------

    private static Material Mat(Color c, float glow = 0f)
    {
        // Each call makes a new 2x2 single-colour texture and a new material, so no two parts
        // share one. Apply(false, true) uploads the texture without mipmaps and drops the CPU
        // copy.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.SetPixels(new[] { c, c, c, c });
        tex.Apply(false, true);
        Material m = CatModel.MakeMaterial(tex, "PeakCats_Toy");
        // Emission is the base colour times glow, and is applied only when the shader has the
        // property. With glow 3, the laser dot (1, 0.10, 0.08) emits (3, 0.3, 0.24).
        if (glow > 0f && m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
        return m;
    }

    private static Transform Part(Transform parent, PrimitiveType type, Material mat, Vector3 pos, Vector3 euler, Vector3 scale)
    {
        GameObject g = GameObject.CreatePrimitive(type);
        // DestroyImmediate removes the primitive's collider at once rather than at the end of the
        // frame, so the root collider added in Build is the only one on the prefab.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localEulerAngles = euler;
        g.transform.localScale = scale;
        g.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return g.transform;
    }

    private static Item Build(ToyKind kind)
    {
        // The root starts inactive, so its components get no Awake or OnEnable while it serves as
        // a prefab. It survives scene loads and stays hidden from the hierarchy.
        GameObject go = new GameObject(kind.ToString());
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;

        // CatToy looks up "Visual" and "Visual/Feathers" by name, and the wand rotates this whole
        // child, so these names must stay in step.
        Transform v = new GameObject("Visual").transform;
        v.SetParent(go.transform, false);

        Vector3 forward, size;
        switch (kind)
        {
            // A Unity cylinder is 2 units tall along its local y. With a y-scale of 0.070 turned
            // onto z, the body spans z from -0.07 to 0.07. The tip sits at 0.072 and the dot at
            // 0.078, next to the 0.08 muzzle used for the beam.
            case ToyKind.Laser:
            {
                // A laser pen: a dark body, a lighter tip, and the dot.
                Part(v, PrimitiveType.Cylinder, Mat(new Color(0.18f, 0.20f, 0.26f)),
                     Vector3.zero, new Vector3(90f, 0f, 0f), new Vector3(0.024f, 0.070f, 0.024f));
                Part(v, PrimitiveType.Cylinder, Mat(new Color(0.75f, 0.76f, 0.80f)),
                     new Vector3(0f, 0f, 0.072f), new Vector3(90f, 0f, 0f), new Vector3(0.027f, 0.006f, 0.027f));
                Part(v, PrimitiveType.Sphere, Mat(new Color(1f, 0.10f, 0.08f), 3f),
                     new Vector3(0f, 0f, 0.078f), Vector3.zero, Vector3.one * 0.012f);
                // a button on top
                Part(v, PrimitiveType.Cube, Mat(new Color(0.95f, 0.30f, 0.35f)),
                     new Vector3(0f, 0.013f, 0.020f), Vector3.zero, new Vector3(0.008f, 0.006f, 0.012f));
                forward = new Vector3(0f, 0f, 1f);
                // Sizes the root BoxCollider. Its 0.16 depth covers the 0.14 m body.
                size    = new Vector3(0.040f, 0.040f, 0.16f);
                break;
            }

            // The stick's y-scale of 0.16 gives a 0.32 m cylinder centred at z 0.10, so it spans
            // -0.06 to 0.26. The feathers hang beyond that at z 0.36.
            case ToyKind.Wand:
            {
                // A length of stick with feathers on it.
                Part(v, PrimitiveType.Cylinder, Mat(new Color(0.55f, 0.36f, 0.20f)),
                     new Vector3(0f, 0f, 0.10f), new Vector3(90f, 0f, 0f), new Vector3(0.012f, 0.16f, 0.012f));
                Part(v, PrimitiveType.Cylinder, Mat(new Color(0.90f, 0.90f, 0.90f)),
                     new Vector3(0f, -0.02f, 0.30f), new Vector3(70f, 0f, 0f), new Vector3(0.002f, 0.05f, 0.002f));
                // the feathers
                Transform f = new GameObject("Feathers").transform;
                f.SetParent(v, false);
                f.localPosition = new Vector3(0f, -0.06f, 0.36f);
                Part(f, PrimitiveType.Sphere, Mat(new Color(0.95f, 0.35f, 0.60f)),
                     Vector3.zero, new Vector3(0f, 0f, 15f), new Vector3(0.020f, 0.075f, 0.012f));
                Part(f, PrimitiveType.Sphere, Mat(new Color(0.35f, 0.75f, 0.95f)),
                     new Vector3(0.012f, 0.004f, 0f), new Vector3(0f, 0f, -20f), new Vector3(0.018f, 0.065f, 0.012f));
                Part(f, PrimitiveType.Sphere, Mat(new Color(1f, 0.85f, 0.25f)),
                     new Vector3(-0.012f, 0.002f, 0f), new Vector3(0f, 0f, 38f), new Vector3(0.016f, 0.060f, 0.012f));
                // This becomes defaultForward and is left unnormalised here.
                forward = new Vector3(0f, 0.35f, 1f);     // the feathers, up and out
                size    = new Vector3(0.050f, 0.080f, 0.420f);
                break;
            }

            case ToyKind.Yarn:
            {
                // A unit sphere scaled by 0.10 has a radius of 0.05, which matches the
                // SphereCollider set below.
                Part(v, PrimitiveType.Sphere, Mat(new Color(0.86f, 0.24f, 0.34f)),
                     Vector3.zero, Vector3.zero, Vector3.one * 0.10f);
                // a few wraps of lighter wool so the ball turns visibly as it rolls
                for (int i = 0; i < 3; i++)
                    Part(v, PrimitiveType.Sphere, Mat(new Color(0.96f, 0.40f, 0.50f)),
                         Vector3.zero, new Vector3(i * 60f, i * 35f, 20f), new Vector3(0.102f, 0.103f, 0.030f));
                // the loose end, because a ball of wool without one does not read as wool
                Part(v, PrimitiveType.Cylinder, Mat(new Color(0.86f, 0.24f, 0.34f)),
                     new Vector3(0.05f, -0.04f, 0.02f), new Vector3(0f, 0f, 70f), new Vector3(0.006f, 0.030f, 0.006f));
                forward = new Vector3(0f, 0f, 1f);
                size    = Vector3.one * 0.10f;
                break;
            }

            // Catches Treat and any other enum value.
            default:  // Treat
            {
                Material m = Mat(new Color(0.85f, 0.55f, 0.30f));
                Part(v, PrimitiveType.Sphere, m, Vector3.zero, Vector3.zero, new Vector3(0.028f, 0.018f, 0.050f));
                Part(v, PrimitiveType.Cube, m, new Vector3(0f, 0f, -0.03f), new Vector3(0f, 45f, 0f), new Vector3(0.020f, 0.012f, 0.020f));
                Part(v, PrimitiveType.Sphere, Mat(new Color(0.2f, 0.12f, 0.08f)),
                     new Vector3(0.008f, 0.004f, 0.015f), Vector3.zero, Vector3.one * 0.005f);
                forward = new Vector3(0f, 0f, 1f);
                size    = new Vector3(0.035f, 0.025f, 0.070f);
                break;
            }
        }

        // Items are picked up by raycasting for a Collider, so every toy needs one.
        BoxCollider hit = go.AddComponent<BoxCollider>();
        // The box is centred on the root origin, because its center is left at zero.
        hit.size = size;

        // The yarn ball rolls and bounces.
        if (kind == ToyKind.Yarn)
        {
            // The box is removed at once so the sphere is the only collider. It then rolls with a
            // 0.05 radius and bounciness 0.35.
            Object.DestroyImmediate(hit);
            SphereCollider ball = go.AddComponent<SphereCollider>();
            ball.radius = 0.05f;
            ball.sharedMaterial = new PhysicsMaterial("Yarn") { bounciness = 0.35f, dynamicFriction = 0.5f, staticFriction = 0.6f };
        }

        // Hand_R sits here and Hand_L sits 6 cm further along -x. For yarn, -0.045 puts the hand
        // just inside the bottom of the 0.05 ball.
        Vector3 holdLocal = kind switch
        {
            ToyKind.Laser => new Vector3(0f, -0.012f, -0.025f),
            ToyKind.Wand  => new Vector3(0f,  0.00f,  -0.030f),
            ToyKind.Yarn  => new Vector3(0f, -0.045f,  0.000f),
            _             => new Vector3(0f, -0.015f, -0.010f)
        };

        // Where the hands go on the item.
        Transform hR = new GameObject("Hand_R").transform;
        hR.SetParent(go.transform, false);
        hR.localPosition = holdLocal;
        Transform hL = new GameObject("Hand_L").transform;
        hL.SetParent(go.transform, false);
        hL.localPosition = holdLocal + new Vector3(-0.060f, 0f, 0f);

        PhotonView view = go.AddComponent<PhotonView>();
        ItemPhysicsSyncer sync = go.AddComponent<ItemPhysicsSyncer>();
        // The view observes the physics syncer and sends only when values change. The same view
        // carries RPC_Toy, and its ViewID keys the dot tables.
        view.ObservedComponents = new List<Component> { sync };
        view.Synchronization = ViewSynchronization.UnreliableOnChange;

        go.AddComponent<ItemCooking>().disableCooking = true;

        CatToyItem toy = go.AddComponent<CatToyItem>();
        toy.kind = kind;
        toy.mass = kind == ToyKind.Yarn ? 0.30f : 0.20f;
        toy.carryWeight = 0;
        // rightHandOnly and defaultPos may later be overwritten by AdoptVanillaHolds.
        toy.totalUses = -1;
        toy.rightHandOnly = true;
        toy.defaultPos = kind == ToyKind.Wand ? new Vector3(0.28f, -0.02f, 0.50f) : new Vector3(0.26f, -0.08f, 0.48f);
        toy.defaultForward = forward;
        toy.throwForceMultiplier = kind == ToyKind.Yarn ? 1.2f : 1f;
        toy.usingTimePrimary = 0f;
        // Only the treat shows a use progress bar.
        toy.showUseProgress = kind == ToyKind.Treat;
        toy.UIData = new Item.ItemUIData
        {
            itemName = kind switch { ToyKind.Laser => "Laser Pointer", ToyKind.Wand => "Feather Wand", ToyKind.Yarn => "Yarn Ball", _ => "Cat Treat" },
            icon = CatIcons.Named("toy_" + kind.ToString().ToLowerInvariant()),
            mainInteractPrompt = kind switch { ToyKind.Laser => "Point", ToyKind.Wand => "Wave", ToyKind.Treat => "Eat", _ => "" },
            secondaryInteractPrompt = "", scrollInteractPrompt = "",
            hasMainInteract = kind != ToyKind.Yarn, hasSecondInteract = false,
            canDrop = true, canPocket = true, canBackpack = true, canThrow = true,
            iconScaleOffset = 1f,
        };

        if (kind == ToyKind.Treat)
        {
            toy.AddDefaultFoodScripts();
            // The status change is adjusted only if the food scripts left an Action_ModifyStatus
            // on the root.
            Action_ModifyStatus mod = go.GetComponent<Action_ModifyStatus>();
            if (mod != null) mod.changeAmount = -0.025f;   // a light stomach for it
        }

        // The whole hierarchy is still inactive here, so includeInactive must be true or no
        // renderers would be found.
        toy.addtlRenderers = go.GetComponentsInChildren<Renderer>(true);
        // Added last, with its kind set on the prefab, so every instance carries that kind into
        // Awake and OnEnable.
        go.AddComponent<CatToy>().kind = kind;
        return toy;
    }

    // --- the active, animated state ----------------------------------------

    // The nearest live laser dot within range and within 8 m of height.
    public static bool NearestLaser(Vector3 from, float range, out Vector3 dot)
    {
        // A linear scan that skips expired entries. best starts at range squared and comparisons
        // are strict, so a dot exactly at range is excluded. With range 5, a dot 3 m away (9 < 25)
        // is kept, and a later one 4 m away (16 ≥ 9) is rejected.
        dot = default;
        float best = range * range;
        bool hit = false;
        foreach (var v in LaserDots.Values)
        {
            if (Time.time > v.until) continue;
            float d2 = (v.pos - from).sqrMagnitude;
            if (d2 >= best || Mathf.Abs(v.pos.y - from.y) >= 8f) continue;
            best = d2; dot = v.pos; hit = true;
        }
        return hit;
    }

    // Only a wand being waved, not one set down. The position is the feather end.
    public static bool NearestWand(Vector3 from, float range, out Vector3 tip)
    {
        // Works like NearestLaser, but with no height limit.
        tip = default;
        float best = range * range;
        bool hit = false;
        foreach (var v in WavingWands.Values)
        {
            if (Time.time > v.until) continue;
            float d2 = (v.pos - from).sqrMagnitude;
            if (d2 >= best) continue;
            best = d2; tip = v.pos; hit = true;
        }
        return hit;
    }

    // Keyed by view id. Entries age out by their until time.
    public static readonly Dictionary<int, Dot> LaserDots = new();
    public static readonly Dictionary<int, Dot> WavingWands = new();
    public struct Dot { public Vector3 pos; public float until; }
}

/// <summary>
/// One instance per toy. Yarn only registers itself, laser and wand drive the shared tables and
/// visuals, and a treat does nothing here.
/// </summary>
internal class CatToy : MonoBehaviourPun
{
    public ToyKind kind;
    public Item Item => item;
    private Item item;
    private bool on;
    /// <summary>
    /// The last point received by RPC, shared by the holder and the other clients.
    /// </summary>
    private Vector3 point;
    private float nextSend, lastOnAt;
    /// <summary>
    /// The dot and beam are created lazily as unparented world objects, so OnDestroy must remove
    /// them.
    /// </summary>
    private Transform dot, beam, feathers;
    private Light dotLight;

    private void OnEnable()
    {
        // Only yarn joins the set. OnDisable removes unconditionally, which does nothing for the
        // other kinds.
        if (kind == ToyKind.Yarn) CatToys.YarnBalls.Add(this);
    }

    private void Awake()
    {
        item = GetComponent<Item>();
        // Computed once per process, with zero meaning unset. The mask is every layer except the
        // five named ones.
        if (s_solid == 0)
            s_solid = ~LayerMask.GetMask("Character", "Ignore Raycast", "UI", "TransparentFX", "Water");
    }

    private void Update()
    {
        if (kind != ToyKind.Laser && kind != ToyKind.Wand) return;

        // Only the local holder decides the state. Other clients only receive RPCs.
        Character holder = item.itemState == ItemState.Held ? item.holderCharacter : null;
        if (holder != null && holder.IsLocal)
        {
            // Holding down rather than being toggled.
            bool want = holder.input.usePrimaryIsPressed && holder.CanDoInput() && !holder.data.passedOut && !holder.data.dead;

            // A local copy keeps the field as the last broadcast point, so the movement check
            // below compares against it.
            Vector3 point = this.point;
            if (want && kind == ToyKind.Laser)
            {
                Transform eye = MainCamera.instance != null ? MainCamera.instance.transform : null;
                // A 60 m ray from the camera that ignores triggers. The hit is pushed 1 cm off the
                // surface along its normal. A miss switches the laser off.
                if (eye != null && Physics.Raycast(eye.position, eye.forward, out var rh, 60f, s_solid, QueryTriggerInteraction.Ignore))
                    point = rh.point + rh.normal * 0.01f;
                else want = false;
            }
            if (want && kind == ToyKind.Wand) point = FeatherPos();

            // A change of state is sent at once, whatever the throttle. While on, a send goes out
            // at most every 0.1 s, and only if the point moved more than 2 cm (0.0004 = 0.02²) or
            // 0.5 s have passed. That keepalive keeps remote lastOnAt well inside the 1.5 s
            // timeout.
            if (want != on || (want && Time.time > nextSend && ((point - this.point).sqrMagnitude > 0.0004f || Time.time - lastOnAt > 0.5f)))
            {
                nextSend = Time.time + 0.1f;
                // RpcTarget.All includes the sender, so the local fields and tables are updated
                // through the RPC too.
                photonView.RPC(nameof(RPC_Toy), RpcTarget.All, want, point);
            }
        }
        else if (on && holder == null)
        {
            // Put down mid-point: otherwise the dot stays where it was.
            on = false;
            // Runs on any client once the toy is no longer held, so it does not depend on a final
            // RPC from the former holder.
            Forget();
        }

        // No update for a while: treat it as switched off.
        if (on && Time.time - lastOnAt > 1.5f) { on = false; Forget(); }

        Visuals();
    }

    [PunRPC]
    private void RPC_Toy(bool active, Vector3 p)
    {
        // Stamps lastOnAt for the 1.5 s timeout in Update. The table entry expires at the same 1.5
        // s.
        on = active; point = p; lastOnAt = Time.time;
        int id = photonView.ViewID;
        CatToys.Dot d = new() { pos = p, until = Time.time + 1.5f };
        var table = kind == ToyKind.Laser ? CatToys.LaserDots : CatToys.WavingWands;
        if (active) table[id] = d;
        else table.Remove(id);
    }

    /// <summary>
    /// Removes from both tables, since a view id only ever appears in the table for its kind.
    /// </summary>
    private void Forget()
    {
        CatToys.LaserDots.Remove(photonView.ViewID);
        CatToys.WavingWands.Remove(photonView.ViewID);
    }

    private void OnDisable()
    {
        CatToys.YarnBalls.Remove(this);
        // Guarded because photonView may be null during teardown.
        if (photonView != null) Forget();
    }

    private Vector3 FeatherPos()
    {
        if (feathers == null) feathers = transform.Find("Visual/Feathers");
        // The lookup is cached. If the child is missing, a point 0.36 m along the root's forward
        // is used instead.
        return feathers != null ? feathers.position : transform.position + transform.forward * 0.36f;
    }
    /// <summary>
    /// The wand swings up to ±10° about x and ±28° about y, at 7 and 11 rad/s. It returns before
    /// the laser code.
    /// </summary>
    private void Visuals()
    {
        // The feather wand wiggles while in play and rests otherwise.
        if (kind == ToyKind.Wand)
        {
            Transform v = transform.Find("Visual");
            if (v != null)
                v.localRotation = on
                    ? Quaternion.Euler(Mathf.Sin(Time.time * 7f) * 10f, Mathf.Sin(Time.time * 11f) * 28f, 0f)
                    : Quaternion.identity;
            return;
        }

        // The dot, its light and the beam are created only the first time the laser turns on.
        // Until then, dot stays null and this method returns.
        if (on && dot == null)
        {
            dot = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
            Object.Destroy(dot.GetComponent<Collider>());
            dot.localScale = Vector3.one * 0.035f;
            dot.GetComponent<Renderer>().sharedMaterial = LaserMat();

            dotLight = dot.gameObject.AddComponent<Light>();
            dotLight.type = LightType.Point;
            dotLight.color = new Color(1f, 0.1f, 0.08f);
            dotLight.range = 0.6f;
            dotLight.intensity = 2f;

            beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
            Object.Destroy(beam.GetComponent<Collider>());
            beam.GetComponent<Renderer>().sharedMaterial = LaserMat();
        }
        if (dot == null) return;

        dot.gameObject.SetActive(on);
        beam.gameObject.SetActive(on);
        if (!on) return;

        dot.position = point;
        // the beam from the nose of the pointer
        Vector3 muzzle = transform.TransformPoint(new Vector3(0f, 0f, 0.08f));
        Vector3 d = point - muzzle;
        // A cylinder is 2 units tall, so it is centred at the midpoint with a y-scale of half the
        // length. A point 3 m away gives position 1.5 m out and scale 1.5. The direction guard
        // avoids normalising a zero vector.
        beam.position = muzzle + d * 0.5f;
        beam.up = d.sqrMagnitude > 0.000001f ? d.normalized : Vector3.up;
        beam.localScale = new Vector3(0.0035f, d.magnitude * 0.5f, 0.0035f);
    }

    private void OnDestroy()
    {
        if (dot != null) Object.Destroy(dot.gameObject);
        if (beam != null) Object.Destroy(beam.gameObject);
    }

    /// <summary>
    /// One material shared by every dot and beam. It falls back from URP Unlit to Unlit/Color to
    /// Standard, and also sets _BaseColor when the shader has it.
    /// </summary>
    private static Material LaserMat()
    {
        if (laser != null) return laser;
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
        laser = sh != null ? new Material(sh) { color = new Color(1f, 0.12f, 0.1f) } : new Material(Shader.Find("Standard"));
        if (laser.HasProperty("_BaseColor")) laser.SetColor("_BaseColor", new Color(1f, 0.12f, 0.1f));   // URP Unlit takes this one
        return laser;
    }
    private static Material laser;
    private static int s_solid;
}
