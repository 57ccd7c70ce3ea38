/*
 * Builds and attaches a cat's cosmetic goods at runtime, and holds the catalogue, unlock checks
 * and menu options that describe them. Apply or ApplyTo first resets the rig: it sets the coat,
 * removes every descendant whose name starts with Cos_, resets the ear scale and clears the effect
 * component. It then adds breed-specific parts, walks the slot array, looks each id up in All and
 * passes it to Build. Build either parents small primitive parts under rig bones or recolours the
 * pelt and sets fields on CatCosmeticFx, and markings are applied last. Meshes, solid-colour
 * materials and recoloured pelt materials sit in static caches that last the whole session, so
 * repeated applies only create GameObjects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCats;

internal static class CatCosmetics
{
    // Fixed slot count: 0 = none (always valid); goods have stable IDs forever so
    // network peers and old saves keep resolving. Goods are generated as primitives
    // on the actual skinned rig, parented to named bones (head/neck/tail…), so they
    // inherit the pose (ear wiggle, head gaze, tail sway) without per-frame work.
    public const int SlotCount = 9;

    /// <summary>
    /// Relies on All being ordered so that the entry at index i has id i+1; ids 1 to 40 map
    /// straight to indices 0 to 39. Zero, negative or larger ids return null, and ApplyTo then
    /// skips that slot.
    /// </summary>
    public static Cosmetic Get(int id) =>
        id >= 1 && id <= All.Length ? All[id - 1] : null;

    // Number of goods unlocked at a given best tier: ten per tier.
    public static int UnlockedCount(int best) => Mathf.Clamp(best, 0, 3) * 10;

    /// <summary>
    /// Goods flagged Spooky ignore tier and unlock only through CatHalloween.Has. The rest unlock
    /// when their tier is at most the best tier reached: with best 2, every tier-1 and tier-2 entry
    /// passes and tier-3 ones fail. A null cosmetic is never unlocked.
    /// </summary>
    public static bool Unlocked(Cosmetic c, int best) =>
        c != null && (c.Spooky ? CatHalloween.Has(c.Id) : c.Tier <= best);

    // Same check for a given player.
    public static bool UnlockedBy(Cosmetic c, Photon.Realtime.Player p) =>
        c != null && (c.Spooky ? CatHalloween.PeerHas(p, c.Id) : c.Tier <= CatAccount.TierOf(p));

    /// <summary>
    /// Text for a locked good. Non-Spooky goods turn their tier into a cat count, with tier 1 given
    /// its own wording and tier 3 reading "Take 3 cats to the Peak together". Spooky goods give the
    /// out-of-season hint unless CatHalloween.Season is on. Unlike the checks above, c must not be
    /// null because c.Spooky is read at once.
    /// </summary>
    public static string Requirement(Cosmetic c) => !c.Spooky ? c.Tier == 1 ? "Take a cat to the Peak"
            : $"Take {c.Tier} cats to the Peak together"
        : !CatHalloween.Season ? "A Halloween treat - come back in October"
        : "Trick-or-treat: light a campfire with your cat beside you";

    // Dropdown options for a slot: 0 "None" then its goods.
    public static List<int> Options(CosSlot slot)
    {
        // Zero comes first so None is always the first option; the rest follow catalogue order.
        // For the Head slot this gives 0, 3, 4, 9, 12, 13, 32, 33.
        var l = new List<int>{0};
        foreach (var c in All)
        {
            if (c.Slot == slot)
            {
                l.Add(c.Id);
            }
        }
        return l;
    }

    public static void Apply(CatBrain b, int[] slots, int[] markings)
    {
        // Reuses the cat's existing effect component or adds one, so every apply drives the same
        // CatCosmeticFx instance, which ApplyTo clears before refilling.
        var fx = b.GetComponent<CatCosmeticFx>() ?? b.gameObject.AddComponent<CatCosmeticFx>();
        ApplyTo(b.transform, b.typeId, slots, markings, fx);
    }

    // Core applicator, also usable without a CatBrain.
    public static void ApplyTo(Transform catRoot, int typeId, int[] slots, int[] markings, CatCosmeticFx fx)
    {
        // Everything is built under this child path; a cat without it gets no cosmetics and no
        // error.
        var rig = catRoot.Find("Visual/CatRig");
        if (rig == null)
        {
            return;
        }
        // Negative type ids fall back to coat 0 here and in Pelt, so both use the same breed
        // index.
        CatMesh.SetCoatOnInstance(rig, typeId < 0 ? 0 : typeId);
        // Removes everything a previous apply added. This works because every node this file
        // attaches directly to a rig bone is named with the Cos_ prefix, breed tufts and glows
        // included, and their Part children go with them. Object.Destroy takes effect at the end
        // of the frame, so the old objects still exist for the rest of this call.
        foreach (var old in rig.GetComponentsInChildren<Transform>(true))
        {
            if (old != null && old.name.StartsWith("Cos_"))
            {
                UnityEngine.Object.Destroy(old.gameObject);
            }
        }

        // Torn Ear shrinks ear_L multiplicatively, so its scale goes back to one first. BreedParts
        // then sets the breed size and Torn Ear applies on top of it, which gives the same result
        // however many times ApplyTo runs.
        var earL = FindDeep(rig, "ear_L");
        if (earL != null)
        {
            earL.localScale = Vector3.one;
        }
        // Clearing before BreedParts lets the breed's pelt effect be set first, and a Fur good's
        // effect then overwrites it in the slot loop; type 12 wearing Shadow Pelt ends on Mist.
        fx?.Clear();
        BreedParts(rig, typeId, fx);
        var head = FindDeep(rig, "head");
        // Head geometry is measured once and shared by every head-anchored good in the loop.
        var g = HeadGeom.From(rig, head);
        // The slot index s must equal the good's own slot cast to int, so an id stored in the
        // wrong position is ignored. A slots array shorter than nine leaves the later slots empty,
        // and entries past nine are never read.
        for (var s = 0; s < SlotCount && s < slots.Length; s++)
        {
            var c = Get(slots[s]);
            if (c == null || (int)c.Slot != s)
            {// unknown id (newer peer) or unset on this remote
                continue;
            }
            // Each good is built in its own try, so one failing build is logged and the remaining
            // slots and the markings still apply.
            try
            {
                Build(typeId, rig, head, g, c, fx);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Cosmetic '{c.Name}' failed: {e.Message}");
            }
        }
        try
        {
            // Markings run after every good, last in the order.
            CatMarkings.Apply(rig, markings);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Markings failed: {e.Message}");
        }
    }

    /// <summary>
    /// Applies breed-dependent rig tweaks: tail width for types 8 and 9, ear size for type 10, a
    /// pelt effect for types 12, 13 and CatHalloween.HexType, and dark ear tufts for type 8. Tail
    /// and ear scales are assigned outright, so for other breeds they return to one on each apply.
    /// The effect lines are skipped when fx is null.
    /// </summary>
    static void BreedParts(Transform rig, int typeId, CatCosmeticFx fx)
    {
        var tail = FindDeep(rig, "tail0");
        var maineCoon = typeId == 8;
        if (tail != null)
        {
            // Only x and y widen, to (1.4, 1.4, 1); z stays at 1.
            tail.localScale = maineCoon || typeId == 9 ? new Vector3(1.4f, 1.4f, 1f) : Vector3.one;
        }
        // Breed 10 gets larger ears.
        foreach (var e in new[] { "ear_L", "ear_R" })
        {
            var ea = FindDeep(rig, e);
            if (ea != null)
            {
                ea.localScale = typeId == 10 ? Vector3.one * 1.3f : Vector3.one;
            }
        }
        if (fx != null && typeId == 12)
        {
            fx.pelt = CatCosmeticFx.PeltFx.Embers;
        }
        if (fx != null && typeId == 13)
        {
            fx.pelt = CatCosmeticFx.PeltFx.Stars;
        }
        if (fx != null && typeId == CatHalloween.HexType)
        {
            fx.pelt = CatCosmeticFx.PeltFx.Wisps;
        }
        // Only the maine coon type gets tufts; every other type stops here.
        if (!maineCoon)
        {
            return;
        }
        // Mat caches by colour, so both ears share one material.
        var dark = Mat(new Color(0.16f, 0.1f, 0.06f));
        // side is -1 for the left ear and +1 for the right, which mirrors both the x offset and
        // the tilt.
        foreach (var (e, side) in new[] { ("ear_L", -1f), ("ear_R", 1f) })
        {
            var ea = FindDeep(rig, e);
            if (ea == null)
            {
                continue;
            }
            // The Cos_ prefix lets ApplyTo's cleanup remove these tufts on the next apply, like
            // any other good.
            var tuft = new GameObject("Cos_BreedTuft").transform;
            tuft.SetParent(ea, false);
            tuft.localPosition = new Vector3(0.0245f * side, 0.084f, -0.005f);
            tuft.localRotation = Quaternion.Euler(0f, 0f, -18f * side);
            // Each ear gets two cones: a main tuft and a smaller one nudged outward and tilted a
            // further 14 degrees.
            Part(tuft, Mesh(MeshKind.Cone), dark, Vector3.zero, Quaternion.identity, new Vector3(0.013f, 0.034f, 0.013f));
            Part(tuft, Mesh(MeshKind.Cone), dark, new Vector3(0.004f * side, -0.004f, 0f), Quaternion.Euler(0f, 0f, -14f * side), new Vector3(0.009f, 0.026f, 0.009f));
        }
    }

    /// <summary>
    /// Measurements of the current head, taken from its eye and ear nodes, that place and size
    /// every head good so it follows the head's real proportions.
    /// </summary>
    struct HeadGeom
    {
        public Vector3 eyeL, eyeR, earL, earR;
        public float u; // eye spacing: the natural unit for everything below
        public Vector3 Mid => (eyeL + eyeR) * 0.5f;
        /// <summary>
        /// A centre-line point just above the higher ear: x is zero, y is the higher ear's y plus
        /// 5% of u, and z is the ears' average. With u at 0.05 and ears at y 0.07 and 0.068, Top.y
        /// is 0.0725.
        /// </summary>
        public Vector3 Top => new(0f, Mathf.Max(earL.y, earR.y) + u * 0.05f, (earL.z + earR.z) * 0.5f);

        /// <summary>
        /// Missing eyes fall back to fixed positions 0.05 apart, and missing ears to points 0.05
        /// above and 0.03 behind their eye, so a rig lacking those nodes still gives usable
        /// numbers.
        /// </summary>
        public static HeadGeom From(Transform rig, Transform head)
        {
            var g = default(HeadGeom);
            var el = head != null ? head.Find("Eye_L") : null;
            var er = head != null ? head.Find("Eye_R") : null;
            g.eyeL = el != null ? el.localPosition : new Vector3(-0.025f, 0.02f, 0.05f);
            g.eyeR = er != null ? er.localPosition : new Vector3(0.025f, 0.02f, 0.05f);
            var erL = FindDeep(rig, "ear_L");
            var erR = FindDeep(rig, "ear_R");
            g.earL = erL != null ? erL.localPosition : g.eyeL + new Vector3(0f, 0.05f, -0.03f);
            g.earR = erR != null ? erR.localPosition : g.eyeR + new Vector3(0f, 0.05f, -0.03f);
            // Never below 0.02, so eyes that are very close or coincide still give goods a visible
            // size; the fallback eyes give exactly 0.05.
            g.u = Mathf.Max(0.02f, Mathf.Abs(g.eyeR.x - g.eyeL.x));
            return g;
        }
    }

    /// <summary>
    /// Creates one good by id. Head goods are placed relative to HeadGeom and sized in multiples of
    /// u, while neck, back and tail goods use fixed sizes in the parent bone's local units. Fur
    /// goods recolour the pelt through Pelt, and trail goods only set fields on fx, so without fx
    /// they show nothing. An id with no case here builds nothing.
    /// </summary>
    static void Build(int typeId, Transform rig, Transform head, HeadGeom g, Cosmetic c, CatCosmeticFx fx)
    {
        var u = g.u; // ~0.05, sized against the real head
        switch (c.Id)
        {
            case 1:
                // Eye goods only swap the iris material on the existing eyeballs. The glowing
                // variants also add a point light 0.4u in front of the midpoint between the eyes.
                Eyes(head, new Color(0.25f, 0.85f, 0.4f));
                break;
            case 2:
                Eyes(head, new Color(0.25f, 0.5f, 1f));
                break;
            case 10:
                Eyes(head, new Color(1f, 0.75f, 0.15f));
                break;
            case 11:
                Eye(head, "Eye_L", new Color(0.3f, 0.6f, 1f));  // odd eye: blue
                Eye(head, "Eye_R", new Color(1f, 0.75f, 0.2f)); // and gold
                break;
            case 19:
                Eyes(head, new Color(0.5f, 1f, 1f));
                Glow(head, g.Mid + Vector3.forward * u * 0.4f, new Color(0.5f, 1f, 1f), 0.5f, 0.9f);
                break;
            case 25:
                Eyes(head, new Color(0.82f, 0.88f, 1f));
                Glow(head, g.Mid + Vector3.forward * u * 0.4f, new Color(0.75f, 0.85f, 1f), 0.45f, 0.7f);
                break;
            case 31:
                Eyes(head, new Color(1f, 0.55f, 0.08f));
                Glow(head, g.Mid + Vector3.forward * u * 0.4f, new Color(1f, 0.5f, 0.1f), 0.5f, 0.9f);
                break;
            case 3:
            {
                // The hat leans 14 degrees and sits slightly to one side of Top. The band torus,
                // scaled 5.2u, has radius 0.055 × 5.2u ≈ 0.29u, which is close to the cone's
                // radius at height 0.55u (0.45u × (1 − 0.55/1.7) ≈ 0.30u), so the band wraps the
                // cone. The pom-pom sits just above the 1.7u tip.
                var hat = Node("Cos_PartyHat", head, g.Top + new Vector3(u * 0.15f, -u * 0.1f, 0f), Quaternion.Euler(0f, 0f, -14f));
                Part(hat, Mesh(MeshKind.Cone), Mat(new Color(1f, 0.45f, 0.7f)), Vector3.zero, Quaternion.identity, new Vector3(u * 0.9f, u * 1.7f, u * 0.9f));
                Part(hat, Mesh(MeshKind.Torus), Mat(new Color(0.35f, 0.8f, 1f)), new Vector3(0f, u * 0.55f, 0f), Quaternion.identity, Vector3.one * u * 5.2f);
                Part(hat, Mesh(MeshKind.Sphere), Mat(Color.white), new Vector3(0f, u * 1.72f, 0f), Quaternion.identity, Vector3.one * u * 0.22f);
                break;
            }
            case 4:
            {
                var crown = Node("Cos_FlowerCrown", head, g.Top - new Vector3(0f, u * 0.35f, 0f), Quaternion.Euler(-8f, 0f, 0f));
                Color[] cols = { new Color(1f, 0.6f, 0.75f), new Color(1f, 0.92f, 0.45f), new Color(0.75f, 0.6f, 1f), new Color(1f, 1f, 1f), new Color(1f, 0.55f, 0.4f) };
                // Nine flowers lie on an ellipse 0.95u wide by 0.8u deep. Their colours cycle
                // through the five entries, so flowers 5 to 8 repeat colours 0 to 3. Each flower
                // gets a yellow centre above it and a leaf pushed 8% further out and turned to its
                // angle.
                for (var i = 0; i < 9; i++)
                {
                    var a = i / 9f * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Cos(a) * u * 0.95f, 0f, Mathf.Sin(a) * u * 0.8f);
                    Part(crown, Mesh(MeshKind.Sphere), Mat(cols[i % cols.Length]), p, Quaternion.identity, Vector3.one * u * 0.2f);
                    Part(crown, Mesh(MeshKind.Sphere), Mat(new Color(1f, 0.8f, 0.2f)), p + Vector3.up * u * 0.1f, Quaternion.identity, Vector3.one * u * 0.08f);
                    Part(crown, Mesh(MeshKind.Sphere), Mat(new Color(0.35f, 0.7f, 0.3f)), p * 1.08f - Vector3.up * u * 0.05f, Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f), new Vector3(u * 0.22f, u * 0.05f, u * 0.1f));
                }
                break;
            }
            case 9: // Summit Beanie
            {
                var bea = Node("Cos_Beanie", head, g.Top - new Vector3(0f, u * 0.45f, u * 0.05f), Quaternion.Euler(-10f, 0f, 0f));
                // A torus x scale of 9.5u gives radius 0.055 × 9.5u ≈ 0.52u, matching the sphere's
                // half-width of 0.525u, so the cuff hugs the cap.
                Part(bea, Mesh(MeshKind.Sphere), Mat(new Color(0.95f, 0.45f, 0.15f)), Vector3.zero, Quaternion.identity, new Vector3(u * 1.05f, u * 0.75f, u * 1f));
                Part(bea, Mesh(MeshKind.Torus), Mat(new Color(0.98f, 0.9f, 0.75f)), new Vector3(0f, -u * 0.1f, 0f), Quaternion.identity, new Vector3(u * 9.5f, u * 4f, u * 9f));
                Part(bea, Mesh(MeshKind.Sphere), Mat(new Color(0.98f, 0.9f, 0.75f)), new Vector3(0f, u * 0.78f, 0f), Quaternion.identity, Vector3.one * u * 0.3f);
                break;
            }
            case 12: // Wizard Hat
            {
                var wz = Node("Cos_WizardHat", head, g.Top - new Vector3(0f, u * 0.2f, 0f), Quaternion.Euler(-6f, 0f, 8f));
                var m = Mat(new Color(0.42f, 0.25f, 0.72f));
                // The brim disc has radius 1 before scaling, so 1.3u here. Rotating it 90 degrees
                // about x lays it flat under the cone, whose base radius is 0.5 × 1.05u.
                Part(wz, Mesh(MeshKind.Disc), m, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), Vector3.one * u * 1.3f); // brim
                Part(wz, Mesh(MeshKind.Cone), m, Vector3.zero, Quaternion.identity, new Vector3(u * 1.05f, u * 1.4f, u * 1.05f));
                Part(wz, Mesh(MeshKind.Cone), m, new Vector3(u * 0.12f, u * 1.2f, 0f), Quaternion.Euler(0f, 0f, -35f), new Vector3(u * 0.45f, u * 0.8f, u * 0.45f)); // flop
                Part(wz, Mesh(MeshKind.Disc), Mat(new Color(1f, 0.85f, 0.3f)), new Vector3(0f, u * 0.55f, u * 0.44f), Quaternion.Euler(-12f, 0f, 0f), Vector3.one * u * 0.2f); // star
                break;
            }
            case 13: // Tiny Crown
            {
                var cr = Node("Cos_Crown", head, g.Top - new Vector3(0f, u * 0.25f, 0f), Quaternion.Euler(-8f, 0f, 0f));
                var m = Mat(new Color(1f, 0.8f, 0.25f));
                // Torus scale 8u gives radius 0.055 × 8u = 0.44u, the same radius the five spikes
                // are placed on, so they stand on the band.
                Part(cr, Mesh(MeshKind.Torus), m, Vector3.zero, Quaternion.identity, new Vector3(u * 8f, u * 7f, u * 8f));
                for (var i = 0; i < 5; i++)
                {
                    // The quarter-turn offset puts the first spike at +z, on the same side as the
                    // red gem.
                    var a = i / 5f * Mathf.PI * 2f + Mathf.PI / 2f; // point at the player
                    Part(cr, Mesh(MeshKind.Cone), m, new Vector3(Mathf.Cos(a) * u * 0.44f, u * 0.05f, Mathf.Sin(a) * u * 0.44f), Quaternion.identity, new Vector3(u * 0.18f, u * 0.4f, u * 0.18f));
                }
                Part(cr, Mesh(MeshKind.Sphere), Mat(new Color(0.9f, 0.1f, 0.25f)), new Vector3(0f, u * 0.08f, u * 0.46f), Quaternion.identity, Vector3.one * u * 0.13f);
                break;
            }
            case 32: // Witch Hat (Halloween)
            {
                // Tilted back 16 degrees. The band torus at 8.6u has radius about 0.47u, near the
                // cone's 0.46u radius at height 0.12u, and the buckle sits on the band's front at
                // z 0.47u.
                var wc = Node("Cos_WitchHat", head, g.Top - new Vector3(0f, u * 0.08f, u * 0.08f), Quaternion.Euler(-16f, 0f, -6f));
                var m = Mat(new Color(0.09f, 0.07f, 0.11f));
                Part(wc, Mesh(MeshKind.Disc), m, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), Vector3.one * u * 1.3f); // brim
                Part(wc, Mesh(MeshKind.Cone), m, Vector3.zero, Quaternion.identity, new Vector3(u * 1.0f, u * 1.5f, u * 1.0f));
                Part(wc, Mesh(MeshKind.Cone), m, new Vector3(-u * 0.14f, u * 1.3f, -u * 0.05f), Quaternion.Euler(-20f, 0f, 48f), new Vector3(u * 0.4f, u * 0.75f, u * 0.4f)); // flop
                Part(wc, Mesh(MeshKind.Torus), Mat(new Color(0.55f, 0.25f, 0.8f)), new Vector3(0f, u * 0.12f, 0f), Quaternion.identity, new Vector3(u * 8.6f, u * 6f, u * 8.6f)); // band
                Part(wc, Mesh(MeshKind.Cube), Mat(new Color(1f, 0.8f, 0.25f)), new Vector3(0f, u * 0.12f, u * 0.47f), Quaternion.identity, new Vector3(u * 0.2f, u * 0.17f, u * 0.04f)); // buckle
                break;
            }
            case 33: // Pumpkin Hat (Halloween)
            {
                var pk = Node("Cos_PumpkinHat", head, g.Top - new Vector3(0f, u * 0.15f, 0f), Quaternion.Euler(-8f, 0f, 0f));
                var o = Mat(new Color(1f, 0.52f, 0.1f));
                var b = Mat(new Color(0.18f, 0.08f, 0.04f));
                // Six lobes on a 0.3u circle, each turned outward, surround a central sphere. The
                // slits and grin use the dark material on the front at z 0.5u, and a light 0.7u in
                // front lights the face.
                for (var i = 0; i < 6; i++) // ribbed segments
                {
                    var a = i / 6f * Mathf.PI * 2f;
                    Part(pk, Mesh(MeshKind.Sphere), o, new Vector3(Mathf.Cos(a) * u * 0.3f, 0f, Mathf.Sin(a) * u * 0.3f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f), new Vector3(u * 0.5f, u * 0.78f, u * 0.62f));
                }
                Part(pk, Mesh(MeshKind.Sphere), Mat(new Color(0.95f, 0.45f, 0.08f)), Vector3.zero, Quaternion.identity, new Vector3(u * 1.05f, u * 0.82f, u * 1.05f));
                Part(pk, Mesh(MeshKind.Cylinder), Mat(new Color(0.35f, 0.42f, 0.15f)), new Vector3(0f, u * 0.45f, 0f), Quaternion.Euler(0f, 0f, 12f), new Vector3(u * 0.12f, u * 0.14f, u * 0.12f)); // stem
                Part(pk, Mesh(MeshKind.Sphere), Mat(new Color(0.3f, 0.6f, 0.2f)), new Vector3(u * 0.16f, u * 0.44f, 0f), Quaternion.Euler(0f, 0f, -30f), new Vector3(u * 0.25f, u * 0.05f, u * 0.13f)); // leaf
                foreach (var s in new[] { -1f, 1f })
                {// eye slits
                    Part(pk, Mesh(MeshKind.Cone), b, new Vector3(s * u * 0.2f, u * 0.08f, u * 0.5f), Quaternion.Euler(-90f, 0f, 0f), new Vector3(u * 0.16f, u * 0.03f, u * 0.14f));
                }
                Part(pk, Mesh(MeshKind.Sphere), b, new Vector3(0f, -u * 0.14f, u * 0.5f), Quaternion.identity, new Vector3(u * 0.4f, u * 0.09f, u * 0.04f)); // grin
                Glow(pk, new Vector3(0f, 0f, u * 0.7f), new Color(1f, 0.6f, 0.2f), 0.45f, 0.7f);
                break;
            }
            case 17: // Cool Shades
            {
                // Anchored 0.42u in front of the eye midpoint. Lens centres at ±0.52u sit roughly
                // over eyes that lie at ±0.5u from the middle.
                var sg = Node("Cos_Shades", head, g.Mid + new Vector3(0f, 0f, u * 0.42f), Quaternion.identity);
                var m = Mat(new Color(0.06f, 0.06f, 0.09f));
                Part(sg, Mesh(MeshKind.Sphere), m, new Vector3(-u * 0.52f, 0f, 0f), Quaternion.identity, new Vector3(u * 0.42f, u * 0.32f, u * 0.08f));
                Part(sg, Mesh(MeshKind.Sphere), m, new Vector3(u * 0.52f, 0f, 0f), Quaternion.identity, new Vector3(u * 0.42f, u * 0.32f, u * 0.08f));
                Part(sg, Mesh(MeshKind.Cylinder), m, new Vector3(0f, u * 0.05f, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(u * 0.05f, u * 0.25f, u * 0.05f)); // bridge
                Part(sg, Mesh(MeshKind.Sphere), Mat(Color.white), new Vector3(-u * 0.62f, u * 0.08f, u * 0.05f), Quaternion.identity, new Vector3(u * 0.1f, u * 0.05f, u * 0.02f)); // glint
                break;
            }
            case 22: // Battle Scars
            {
                // Placed off the left eye rather than the midpoint, so the first two scratches
                // cross that eye and the third sits lower, toward the centre.
                var sc = Node("Cos_Scars", head, g.eyeL + new Vector3(0f, 0f, u * 0.28f), Quaternion.identity);
                var m = Mat(new Color(0.55f, 0.25f, 0.28f));
                Part(sc, Mesh(MeshKind.Capsule), m, new Vector3(0f, u * 0.05f, 0f), Quaternion.Euler(0f, 0f, 25f), new Vector3(u * 0.06f, u * 0.5f, u * 0.05f));
                Part(sc, Mesh(MeshKind.Capsule), m, new Vector3(u * 0.12f, u * 0.02f, 0f), Quaternion.Euler(0f, 0f, 25f), new Vector3(u * 0.05f, u * 0.38f, u * 0.05f));
                Part(sc, Mesh(MeshKind.Capsule), m, new Vector3(u * 0.5f, -u * 0.45f, u * 0.12f), Quaternion.Euler(0f, 0f, 70f), new Vector3(u * 0.05f, u * 0.28f, u * 0.05f));
                break;
            }
            case 24: // Clan War Paint
            {
                // Below the eyes and slightly forward; the loop mirrors a red stripe, and a white
                // stripe beneath it, onto each cheek at ±0.72u.
                var p = Node("Cos_WarPaint", head, g.Mid + new Vector3(0f, -u * 0.35f, u * 0.18f), Quaternion.identity);
                var red = Mat(new Color(0.8f, 0.15f, 0.12f));
                var white = Mat(new Color(0.96f, 0.95f, 0.9f));
                foreach (var s in new[] { -1f, 1f })
                {
                    Part(p, Mesh(MeshKind.Capsule), red, new Vector3(s * u * 0.72f, 0f, 0f), Quaternion.Euler(0f, s * -25f, 90f), new Vector3(u * 0.07f, u * 0.2f, u * 0.05f));
                    Part(p, Mesh(MeshKind.Capsule), white, new Vector3(s * u * 0.72f, -u * 0.14f, -u * 0.02f), Quaternion.Euler(0f, s * -25f, 90f), new Vector3(u * 0.06f, u * 0.17f, u * 0.05f));
                }
                break;
            }
            case 23: // Torn Ear
            {
                // Both the shrink and the nub go on the real ear_L bone, so the nub inherits the
                // 0.72 height scale. ApplyTo's ear reset keeps the shrink from compounding.
                var ear = FindDeep(rig, "ear_L");
                if (ear != null)
                {
                    ear.localScale = Vector3.Scale(ear.localScale, new Vector3(1f, 0.72f, 1f));
                    Part(Node("Cos_TornEar", ear, Vector3.up * u * 0.35f, Quaternion.identity), Mesh(MeshKind.Sphere), Mat(new Color(0.6f, 0.3f, 0.32f)), Vector3.zero, Quaternion.identity, Vector3.one * u * 0.12f);
                }
                break;
            }
            case 34: // Devil Horns (Halloween)
            {
                // Devil Horns is an Ears-slot good but builds on the head node. The z term
                // subtracts a negative, which pushes the pair 0.12u forward of Top.
                var hr = Node("Cos_Horns", head, g.Top - new Vector3(0f, u * 0.3f, -u * 0.12f), Quaternion.identity);
                var m = Mat(new Color(0.78f, 0.1f, 0.12f));
                foreach (var s in new[] { -1f, 1f })
                {
                    // Each horn is its own node, so its base and spike share the same outward lean
                    // of 18 degrees, mirrored by s.
                    var h = Node("Horn", hr, new Vector3(s * u * 0.42f, 0f, 0f), Quaternion.Euler(-10f, 0f, -s * 18f));
                    Part(h, Mesh(MeshKind.Cylinder), m, new Vector3(0f, u * 0.08f, 0f), Quaternion.identity, new Vector3(u * 0.2f, u * 0.1f, u * 0.2f)); // base
                    Part(h, Mesh(MeshKind.Cone), m, new Vector3(0f, u * 0.16f, 0f), Quaternion.Euler(0f, 0f, -s * 14f), new Vector3(u * 0.2f, u * 0.4f, u * 0.2f)); // spike
                }
                break;
            }
            case 5:
            {
                // Neck goods skip quietly when the rig has no neck or head bone. Torus scale 1.15
                // gives a band radius of 0.055 × 1.15 ≈ 0.063, and the knot pieces sit at z ≈
                // 0.063 on its front.
                var nk = NeckNode(rig, "Cos_Neckerchief");
                if (nk == null)
                {
                    break;
                }
                var o = Mat(new Color(0.95f, 0.5f, 0.15f));
                Part(nk, Mesh(MeshKind.Torus), o, Vector3.zero, Quaternion.identity, Vector3.one * 1.15f);
                // Flipped 180 degrees so the cone's point hangs down as the scarf tip.
                Part(nk, Mesh(MeshKind.Cone), o, new Vector3(0f, -0.028f, 0.062f), Quaternion.Euler(180f, 0f, 0f) * Quaternion.Euler(-15f, 0f, 0f), new Vector3(0.07f, 0.06f, 0.018f));
                Part(nk, Mesh(MeshKind.Torus), Mat(new Color(0.55f, 0.35f, 0.2f)), new Vector3(0f, -0.006f, 0.064f), Quaternion.Euler(90f, 0f, 0f), Vector3.one * 0.14f);
                break;
            }
            case 26: // Medicine Cat Herbs
            {
                var nk = NeckNode(rig, "Cos_Herbs");
                if (nk == null)
                {
                    break;
                }
                Part(nk, Mesh(MeshKind.Torus), Mat(new Color(0.3f, 0.5f, 0.2f)), Vector3.zero, Quaternion.identity, Vector3.one * 1.12f);
                // Seven leaves sit on a 0.062 circle, matching the 0.055 × 1.12 ≈ 0.062 band
                // radius. Each leaf is turned to follow the band and tipped 30 degrees.
                for (var i = 0; i < 7; i++)
                {
                    var a = i / 7f * Mathf.PI * 2f;
                    Part(nk, Mesh(MeshKind.Sphere), Mat(new Color(0.35f, 0.72f, 0.3f)), new Vector3(Mathf.Cos(a) * 0.062f, 0f, Mathf.Sin(a) * 0.062f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 30f), new Vector3(0.022f, 0.006f, 0.012f));
                }
                Part(nk, Mesh(MeshKind.Sphere), Mat(new Color(0.85f, 0.15f, 0.2f)), new Vector3(0.02f, -0.01f, 0.062f), Quaternion.identity, Vector3.one * 0.008f); // berries
                Part(nk, Mesh(MeshKind.Sphere), Mat(new Color(0.85f, 0.15f, 0.2f)), new Vector3(-0.012f, -0.012f, 0.064f), Quaternion.identity, Vector3.one * 0.007f);
                Part(nk, Mesh(MeshKind.Cylinder), Mat(new Color(0.55f, 0.65f, 0.3f)), new Vector3(0f, -0.022f, 0.066f), Quaternion.identity, new Vector3(0.014f, 0.012f, 0.014f)); // dried gourd
                break;
            }
            case 27: // Warrior's Claw Necklace
            {
                var nk = NeckNode(rig, "Cos_ClawNecklace");
                if (nk == null)
                {
                    break;
                }
                Part(nk, Mesh(MeshKind.Torus), Mat(new Color(0.4f, 0.26f, 0.15f)), Vector3.zero, Quaternion.identity, new Vector3(1.1f, 0.5f, 1.1f)); // hide band
                // i runs from −2 to 2, so five claws fan 0.32 radians apart around angle π/2, the
                // +z front of the band at radius 0.06. Each claw hangs point-down and splays 8
                // degrees further per step.
                for (var i = -2; i <= 2; i++)
                {// little claws drooping from the band
                    var a = Mathf.PI / 2f + i * 0.32f;
                    Part(nk, Mesh(MeshKind.Cone), Mat(new Color(0.95f, 0.92f, 0.82f)), new Vector3(Mathf.Cos(a) * 0.06f, -0.012f, Mathf.Sin(a) * 0.06f), Quaternion.Euler(180f, 0f, i * 8f), new Vector3(0.008f, 0.02f, 0.008f));
                }
                Part(nk, Mesh(MeshKind.Capsule), Mat(new Color(0.6f, 0.62f, 0.66f)), new Vector3(0.05f, -0.02f, 0.035f), Quaternion.Euler(0f, 0f, 20f), new Vector3(0.012f, 0.028f, 0.004f)); // blade piece
                break;
            }
            case 38: // Bone Collar (Halloween)
            {
                var nk = NeckNode(rig, "Cos_BoneCollar");
                if (nk == null)
                {
                    break;
                }
                Part(nk, Mesh(MeshKind.Torus), Mat(new Color(0.16f, 0.12f, 0.18f)), Vector3.zero, Quaternion.identity, new Vector3(1.12f, 0.6f, 1.12f)); // collar band
                var bone = Mat(new Color(0.96f, 0.93f, 0.85f));
                // Six bones are spaced around the band, offset by 0.5 radians. Turning each node
                // by −a makes its local x point outward, so the shaft, laid along local z, and its
                // two end knobs run along the band.
                for (var i = 0; i < 6; i++)
                {// bones studded around
                    var a = i / 6f * Mathf.PI * 2f + 0.5f;
                    var b = Node("Bone", nk, new Vector3(Mathf.Cos(a) * 0.062f, 0f, Mathf.Sin(a) * 0.062f), Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f));
                    Part(b, Mesh(MeshKind.Capsule), bone, Vector3.zero, Quaternion.Euler(90f, 0f, 0f), new Vector3(0.006f, 0.011f, 0.006f)); // shaft
                    foreach (var s in new[] { -1f, 1f })
                    {
                        Part(b, Mesh(MeshKind.Sphere), bone, new Vector3(0f, 0f, s * 0.011f), Quaternion.identity, Vector3.one * 0.008f); // knobs
                    }
                }
                // little skull at the throat
                var skull = Node("Skull", nk, new Vector3(0f, -0.016f, 0.066f), Quaternion.identity);
                // The skull sits on the front of the band at z 0.066, with a jaw below it and two
                // dark sockets.
                Part(skull, Mesh(MeshKind.Sphere), bone, Vector3.zero, Quaternion.identity, new Vector3(0.022f, 0.02f, 0.016f));
                Part(skull, Mesh(MeshKind.Sphere), bone, new Vector3(0f, -0.009f, 0.002f), Quaternion.identity, new Vector3(0.013f, 0.01f, 0.012f)); // jaw
                foreach (var s in new[] { -1f, 1f })
                {
                    Part(skull, Mesh(MeshKind.Sphere), Mat(new Color(0.1f, 0.08f, 0.1f)), new Vector3(s * 0.005f, 0.001f, 0.008f), Quaternion.identity, Vector3.one * 0.006f); // eye sockets
                }
                break;
            }
            case 14:
            {
                // The backpack prefers spine and falls back to chest, the reverse of the order the
                // wings use below.
                var spine = FindDeep(rig, "spine") ?? FindDeep(rig, "chest");
                if (spine == null)
                {
                    break;
                }
                var bp = Node("Cos_Backpack", spine, new Vector3(0f, 0.075f, 0f), Quaternion.identity);
                Part(bp, Mesh(MeshKind.Cube), Mat(new Color(0.95f, 0.72f, 0.2f)), Vector3.zero, Quaternion.identity, new Vector3(0.075f, 0.06f, 0.085f));
                Part(bp, Mesh(MeshKind.Cube), Mat(new Color(0.55f, 0.35f, 0.2f)), new Vector3(0f, 0.01f, -0.045f), Quaternion.identity, new Vector3(0.05f, 0.035f, 0.01f)); // pocket
                Part(bp, Mesh(MeshKind.Cylinder), Mat(new Color(0.8f, 0.2f, 0.2f)), new Vector3(0f, 0.04f, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(0.028f, 0.042f, 0.028f)); // strap
                break;
            }
            case 15:
            {
                // Each wing is a separate node tilted 35 degrees outward and registered with its
                // side sign in fx.flappers; without fx the wings are built but not registered.
                var spine = FindDeep(rig, "chest") ?? FindDeep(rig, "spine");
                if (spine == null)
                {
                    break;
                }
                var wings = Node("Cos_Wings", spine, new Vector3(0f, 0.065f, -0.01f), Quaternion.identity);
                var m = Mat(new Color(1f, 0.98f, 0.95f));
                foreach (var s in new[] { -1f, 1f })
                {
                    var w = Node(s < 0f ? "WingL" : "WingR", wings, new Vector3(s * 0.018f, 0f, 0f), Quaternion.Euler(0f, 0f, s * 35f));
                    Part(w, Mesh(MeshKind.Sphere), m, new Vector3(s * 0.05f, 0.01f, 0f), Quaternion.Euler(0f, s * 10f, 0f), new Vector3(0.055f, 0.012f, 0.032f));
                    Part(w, Mesh(MeshKind.Sphere), m, new Vector3(s * 0.085f, 0.02f, -0.012f), Quaternion.identity, new Vector3(0.03f, 0.01f, 0.022f));
                    fx?.flappers.Add((w, s));
                }
                break;
            }
            case 16:
            {
                var anchor = FindDeep(rig, "neck") ?? FindDeep(rig, "chest");
                if (anchor == null)
                {
                    break;
                }
                // The cape node is tipped 70 degrees about x, and the cloth cube is offset 0.1
                // along the node's −y from the clasp at its origin. The node is handed to fx.cape.
                var cape = Node("Cos_Cape", anchor, new Vector3(0f, 0.03f, -0.02f), Quaternion.Euler(70f, 0f, 0f));
                Part(cape, Mesh(MeshKind.Cube), Mat(new Color(0.85f, 0.12f, 0.15f)), new Vector3(0f, -0.1f, 0f), Quaternion.identity, new Vector3(0.12f, 0.2f, 0.006f));
                Part(cape, Mesh(MeshKind.Sphere), Mat(new Color(1f, 0.82f, 0.25f)), Vector3.zero, Quaternion.identity, Vector3.one * 0.016f); // clasp
                if (fx != null)
                {
                    fx.cape = cape;
                }
                break;
            }
            case 35: // Bat Wings (Halloween)
            {
                var spine = FindDeep(rig, "chest") ?? FindDeep(rig, "spine");
                if (spine == null)
                {
                    break;
                }
                // Uses the same wing nodes and flapper registration as Little Wings. Each of the
                // three membrane lobes steps 0.016 further out and back, narrows by 0.008 and
                // turns 14 more degrees; at i = 2 the lobe sits at x 0.077 and z −0.044, is 0.034
                // wide and is turned 40 degrees.
                var wings = Node("Cos_BatWings", spine, new Vector3(0f, 0.065f, -0.01f), Quaternion.identity);
                var m = Mat(new Color(0.2f, 0.11f, 0.24f));
                var wingMat = Mat(new Color(0.1f, 0.06f, 0.12f));
                foreach (var s in new[] { -1f, 1f })
                {
                    var w = Node(s < 0f ? "WingL" : "WingR", wings, new Vector3(s * 0.018f, 0f, 0f), Quaternion.Euler(0f, 0f, s * 35f));
                    Part(w, Mesh(MeshKind.Cylinder), wingMat, new Vector3(s * 0.05f, 0.012f, 0f), Quaternion.Euler(0f, 0f, 90f), new Vector3(0.006f, 0.05f, 0.006f)); // arm
                    for (var i = 0; i < 3; i++)
                    {// scalloped membrane tufts
                        var along = 0.012f + i * 0.016f;
                        Part(w, Mesh(MeshKind.Sphere), m, new Vector3(s * (0.045f + i * 0.016f), 0.006f, -along), Quaternion.Euler(0f, s * (12f + i * 14f), 0f), new Vector3(0.05f - i * 0.008f, 0.004f, 0.03f));
                    }
                    Part(w, Mesh(MeshKind.Cone), wingMat, new Vector3(s * 0.1f, 0.014f, 0f), Quaternion.Euler(0f, 0f, -s * 90f), new Vector3(0.008f, 0.014f, 0.008f)); // tip claw
                    fx?.flappers.Add((w, s));
                }
                break;
            }
            case 36: // Vampire Cape (Halloween)
            {
                var anchor = FindDeep(rig, "neck") ?? FindDeep(rig, "chest");
                if (anchor == null)
                {
                    break;
                }
                // Placed like the Hero Cape but slightly longer, with a thinner crimson lining
                // 0.004 in front and two collar points; it also becomes fx.cape.
                var cape = Node("Cos_VampireCape", anchor, new Vector3(0f, 0.03f, -0.02f), Quaternion.Euler(70f, 0f, 0f));
                Part(cape, Mesh(MeshKind.Cube), Mat(new Color(0.07f, 0.05f, 0.08f)), new Vector3(0f, -0.11f, 0f), Quaternion.identity, new Vector3(0.13f, 0.22f, 0.006f));
                Part(cape, Mesh(MeshKind.Cube), Mat(new Color(0.6f, 0.05f, 0.1f)), new Vector3(0f, -0.105f, 0.004f), Quaternion.identity, new Vector3(0.115f, 0.2f, 0.004f)); // crimson lining
                foreach (var s in new[] { -1f, 1f })
                {// collar points
                    Part(cape, Mesh(MeshKind.Cube), Mat(new Color(0.07f, 0.05f, 0.08f)), new Vector3(s * 0.035f, 0.01f, 0.01f), Quaternion.Euler(-60f, s * 25f, 0f), new Vector3(0.045f, 0.05f, 0.005f));
                }
                Part(cape, Mesh(MeshKind.Sphere), Mat(new Color(0.85f, 0.08f, 0.15f)), Vector3.zero, Quaternion.identity, Vector3.one * 0.016f); // clasp
                if (fx != null)
                {
                    fx.cape = cape;
                }
                break;
            }
            case 39: // Tail Lantern (Halloween)
            {
                // Prefers tail4 and falls back to tail3. The light is a separate Cos_Glow child
                // with range 0.8 and no shadows.
                var tailTip = FindDeep(rig, "tail4") ?? FindDeep(rig, "tail3");
                if (tailTip == null)
                {
                    break;
                }
                var lt = Node("Cos_TailLantern", tailTip, new Vector3(0f, -0.02f, 0f), Quaternion.identity);
                Part(lt, Mesh(MeshKind.Cylinder), Mat(new Color(0.15f, 0.12f, 0.1f)), new Vector3(0f, 0.008f, 0f), Quaternion.identity, new Vector3(0.002f, 0.01f, 0.002f)); // wick stub
                Part(lt, Mesh(MeshKind.Sphere), Mat(new Color(1f, 0.55f, 0.12f)), new Vector3(0f, -0.012f, 0f), Quaternion.identity, new Vector3(0.03f, 0.024f, 0.03f)); // pumpkin body
                Part(lt, Mesh(MeshKind.Sphere), Mat(new Color(1f, 0.92f, 0.45f)), new Vector3(0f, -0.012f, 0.012f), Quaternion.identity, new Vector3(0.016f, 0.006f, 0.008f)); // glowing face
                Part(lt, Mesh(MeshKind.Cylinder), Mat(new Color(0.35f, 0.42f, 0.15f)), new Vector3(0f, 0.001f, 0f), Quaternion.identity, new Vector3(0.006f, 0.004f, 0.006f)); // stem
                var lightGo = Node("Cos_Glow", lt, new Vector3(0f, -0.012f, 0f), Quaternion.identity);
                var light = lightGo.gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.6f, 0.2f);
                light.range = 0.8f;
                light.intensity = 0.8f;
                light.shadows = LightShadows.None;
                break;
            }
            case 6:
            {
                // The tail bow uses tail3 or tail2, a different pair from the lantern's tail4 and
                // tail3.
                var tip = FindDeep(rig, "tail3") ?? FindDeep(rig, "tail2");
                if (tip == null)
                {
                    break;
                }
                var bw = Node("Cos_TailBow", tip, Vector3.zero, Quaternion.identity);
                var m = Mat(new Color(1f, 0.45f, 0.65f));
                Part(bw, Mesh(MeshKind.Sphere), m, new Vector3(-0.022f, 0.012f, 0f), Quaternion.Euler(0f, 0f, 25f), new Vector3(0.024f, 0.014f, 0.01f));
                Part(bw, Mesh(MeshKind.Sphere), m, new Vector3(0.022f, 0.012f, 0f), Quaternion.Euler(0f, 0f, -25f), new Vector3(0.024f, 0.014f, 0.01f));
                Part(bw, Mesh(MeshKind.Sphere), Mat(new Color(0.85f, 0.3f, 0.5f)), new Vector3(0f, 0.012f, 0f), Quaternion.identity, Vector3.one * 0.012f);
                break;
            }
            case 7:
                // Frosted Fur keeps 45% of each pixel, so (0.4, 0.3, 0.2) becomes about (0.69,
                // 0.67, 0.64).
                Pelt(rig, typeId, c.Id, px => Color.Lerp(px, new Color(0.93f, 0.97f, 1f), 0.55f)); // frosted white
                break;
            case 20:
                // Midnight Fur turns mid-grey (0.5, 0.5, 0.5) into (0.19, 0.20, 0.295).
                Pelt(rig, typeId, c.Id, px => new Color(px.r * 0.3f + 0.04f, px.g * 0.3f + 0.05f, px.b * 0.35f + 0.12f)); // cool night
                break;
            case 21:
                // Id 21 is also the only id for which Pelt scatters star clusters, and its Stars
                // effect overrides any breed effect.
                Pelt(rig, typeId, c.Id, StarClan);
                if (fx != null)
                {
                    fx.pelt = CatCosmeticFx.PeltFx.Stars;
                }
                break;
            case 28:
                // The ember mapping works by luminance: black becomes (0.55, 0.28, 0.08) and white
                // becomes (1, 0.73, 0.28), with red capped at 1. TailGlow adds a flame sphere and
                // a light at the tail tip.
                Pelt(rig, typeId, c.Id, px => // ember pelt: coal to molten
                {
                    var lum = px.grayscale;
                    return new Color(Mathf.Min(1f, 0.55f + lum * 0.6f), 0.28f + lum * 0.45f, 0.08f + lum * 0.2f);
                });
                if (fx != null)
                {
                    fx.pelt = CatCosmeticFx.PeltFx.Embers; // crackling sparks
                }
                TailGlow(rig, new Color(1f, 0.55f, 0.15f)); // tail of fire
                break;
            case 37: // Ghostly Fur (Halloween)
                // Black becomes (0.74, 0.8, 0.9) and white becomes (0.94, 0.96, 1.0), so even dark
                // markings turn pale.
                Pelt(rig, typeId, c.Id, px => // pale spectral blue-white
                {
                    var lum = px.grayscale;
                    return new Color(0.74f + lum * 0.2f, 0.8f + lum * 0.16f, 0.9f + lum * 0.1f);
                });
                if (fx != null)
                {
                    fx.pelt = CatCosmeticFx.PeltFx.Wisps;
                }
                break;
            case 29:
                // Black becomes (0.07, 0.07, 0.09) and white only (0.19, 0.19, 0.23), so the
                // pattern survives as faint shading.
                Pelt(rig, typeId, c.Id, px => // smoky shadow
                {
                    var lum = px.grayscale;
                    return new Color(0.07f + lum * 0.12f, 0.07f + lum * 0.12f, 0.09f + lum * 0.14f);
                });
                if (fx != null)
                {
                    fx.pelt = CatCosmeticFx.PeltFx.Mist;
                }
                break;
            case 8:
                // Trail goods build nothing and only choose fx.trail, so they need fx to show at
                // all.
                if (fx != null)
                {
                    fx.trail = CatCosmeticFx.Trail.Hearts;
                }
                break;
            case 18:
                if (fx != null)
                {
                    fx.trail = CatCosmeticFx.Trail.Sparkles;
                }
                break;
            case 30:
                if (fx != null)
                {
                    fx.trail = CatCosmeticFx.Trail.NineLives;
                }
                break;
            case 40: // Bat Swarm (Halloween)
                if (fx != null)
                {
                    fx.trail = CatCosmeticFx.Trail.Bats;
                }
                break;
        }
    }

    // StarClan = midnight blue, brightened by the source luminance.
    static Color StarClan(Color px)
    {
        // grayscale is Unity's weighted luminance; black gives (0.12, 0.16, 0.42) and white gives
        // (0.37, 0.46, 0.87).
        var lum = px.grayscale;
        return new Color(0.12f + lum * 0.25f, 0.16f + lum * 0.30f, 0.42f + lum * 0.45f);
    }
    #region builders

    /// <summary>
    /// Labels for the nine slot indices that ApplyTo's loop walks, in slot order; the count matches
    /// SlotCount.
    /// </summary>
    public static readonly string[] SlotNames = { "Eyes", "Hat", "Face", "Ears", "Neck", "Back", "Tail", "Fur", "Sparkle" };

    /// <summary>
    /// Creates an empty child; SetParent with false keeps pos and rot as values relative to parent.
    /// </summary>
    static Transform Node(string name, Transform parent, Vector3 pos, Quaternion rot)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = pos;
        t.localRotation = rot;
        return t;
    }

    // Anatomical neck/head node for neck wear: between the rig's neck and head
    // bones, up along the head direction, tiny forward nudge to clear the throat.
    static Transform NeckNode(Transform rig, string name)
    {
        var neck = FindDeep(rig, "neck");
        var head = FindDeep(rig, "head");
        if (neck == null || head == null)
        {
            return null;
        }
        // Puts the node under neck at half the head bone's local position, nudged 0.006 down and
        // 0.004 forward. The rotation maps +y onto the head's direction, so a torus, which lies
        // flat around its own y axis, encircles the neck.
        return Node(name, neck, head.localPosition * 0.5f + new Vector3(0f, -0.006f, 0.004f),
            Quaternion.FromToRotation(Vector3.up, head.localPosition.normalized));
    }

    /// <summary>
    /// Makes one visible piece that uses the cached mesh and material through sharedMesh and
    /// sharedMaterial, with shadow casting turned off.
    /// </summary>
    static void Part(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var go = new GameObject("Part");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Attaches to whatever transform is passed, not only the head; the pumpkin hat passes its own
    /// node. The node is named Cos_Glow, so cleanup removes it.
    /// </summary>
    static void Glow(Transform head, Vector3 local, Color c, float range, float intensity)
    {
        var l = Node("Cos_Glow", head, local, Quaternion.identity).gameObject.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
    }

    static void TailGlow(Transform rig, Color c)
    {
        // Looks one bone further out than the lantern, tail5 then tail4; with neither bone present
        // it adds nothing.
        var tailTip = FindDeep(rig, "tail5") ?? FindDeep(rig, "tail4");
        if (tailTip == null)
        {
            return;
        }
        var fl = Node("Cos_TailFlame", tailTip, Vector3.zero, Quaternion.identity);
        Part(fl, Mesh(MeshKind.Sphere), Mat(new Color(1f, 0.75f, 0.3f)), Vector3.zero, Quaternion.identity, Vector3.one * 0.018f);
        var l = fl.gameObject.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.range = 0.8f;
        l.intensity = 0.8f;
        l.shadows = LightShadows.None;
    }

    static void Eyes(Transform head, Color c)
    {
        Eye(head, "Eye_L", c);
        Eye(head, "Eye_R", c);
    }

    /// <summary>
    /// Walks from head to the named eye to Ball and swaps only that renderer's material for the
    /// iris material CatMesh returns for the colour. If any step is missing, the eye stays
    /// unchanged.
    /// </summary>
    static void Eye(Transform head, string eye, Color c)
    {
        var e = head != null ? head.Find(eye) : null;
        var ball = e != null ? e.Find("Ball") : null;
        var mr = ball != null ? ball.GetComponent<MeshRenderer>() : null;
        if (mr != null)
        {
            mr.sharedMaterial = CatMesh.IrisMaterialFor(c);
        }
    }

    // Whole-rig pelt recolor, cached per (breed, effect).
    static readonly Dictionary<(int, int), Material> s_pelts = new();

    /// <summary>
    /// Recolours the first SkinnedMeshRenderer under the rig. The material is built once per breed
    /// and effect id: each coat pixel goes through f with its original alpha kept, id 21 then adds
    /// stars, and the texture is uploaded with mipmaps. Later calls for the same pair reuse the
    /// cached material.
    /// </summary>
    static void Pelt(Transform rig, int typeId, int id, Func<Color, Color> f)
    {
        var smr = rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (smr == null)
        {
            return;
        }
        var t = typeId < 0 ? 0 : typeId;
        if (!s_pelts.TryGetValue((t, id), out var m))
        {
            var src = CatMesh.CoatTexture(t);
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
            {
                name = $"PeakCats_Pelt{t}_{id}",
                wrapMode = src.wrapMode,
            };
            var px = src.GetPixels();
            // Seeded from breed and id, so breed 2 with id 21 always gets seed 283 and the same
            // star layout.
            var rng = new System.Random(t * 131 + id);
            for (var i = 0; i < px.Length; i++)
            {
                var a = px[i].a;
                var c = f(px[i]);
                c.a = a;
                px[i] = c;
            }
            if (id == 21)
            {// glitter stars ON the dark base: tight bright sparkle cluster per star
                // One star per 900 pixels, so a 512 × 512 coat gets 262144 / 900 = 291 stars. Each
                // star lights a 3 × 3 block, fully at the centre, 45% on the edges and 10% at the
                // corners, pulling red and green toward b (0.75 to 1) and blue toward 1. Positions
                // are clamped, so stars at the border rewrite edge pixels rather than wrapping.
                for (var s = 0; s < px.Length / 900; s++)
                {
                    var cx = rng.Next(src.width);
                    var cy = rng.Next(src.height);
                    var b = 0.75f + (float)rng.NextDouble() * 0.25f;
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var x = Mathf.Clamp(cx + dx, 0, src.width - 1);
                            var y = Mathf.Clamp(cy + dy, 0, src.height - 1);
                            var fade = dx == 0 && dy == 0 ? 1f : dx == 0 || dy == 0 ? 0.45f : 0.1f;
                            // GetPixels returns rows one after another, so pixel (x, y) is at
                            // index y × width + x.
                            var p = px[y * src.width + x];
                            px[y * src.width + x] = new Color(Mathf.Lerp(p.r, b, fade), Mathf.Lerp(p.g, b, fade), Mathf.Lerp(p.b, 1f, fade), p.a);
                        }
                    }
                }
            }
            tex.SetPixels(px);
            // Regenerates the mipmaps from the edited pixels and leaves the texture readable.
            tex.Apply(true, false);
            m = CatModel.MakeMaterial(tex, tex.name);
            s_pelts[(t, id)] = m;
        }
        smr.sharedMaterial = m; // this renderer only - the shared base material is untouched
    }

    /// <summary>
    /// Material cache keyed by exact colour value; goods that use the same colour share one
    /// material.
    /// </summary>
    static readonly Dictionary<Color, Material> s_mats = new();

    // Cached simple-lit material per color.
    static Material Mat(Color c)
    {
        if (s_mats.TryGetValue(c, out var m))
        {
            return m;
        }
        // A 2 × 2 texture filled with the colour; Apply(false, true) uploads it without mipmaps
        // and frees the CPU-side copy.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.SetPixels(new[] { c, c, c, c });
        tex.Apply(false, true);
        s_mats[c] = m = CatModel.MakeMaterial(tex, "PeakCats_Cos");
        return m;
    }

    enum MeshKind
    { Sphere, Cube, Cylinder, Capsule, Cone, Torus, Disc }

    static readonly Dictionary<MeshKind, Mesh> s_meshes = new();

    // Shared meshes, built once. Procedural so the
    // typed additions (cones, torus, disc) have no asset dependency.
    static Mesh Mesh(MeshKind k)
    {
        // A cached mesh is reused unless Unity reports it as null, in which case it is built again
        // and the entry replaced.
        if (s_meshes.TryGetValue(k, out var m) && m != null)
        {
            return m;
        }
        switch (k)
        {
            case MeshKind.Cone:
                m = Cone(20); // apex +Y, base r=0.5 flush on y=0
                break;
            case MeshKind.Torus:
                // Major radius 0.055 and tube radius 0.0075, so a Part scale of s gives a ring of
                // radius 0.055 × s; the torus scales above work from this.
                m = Torus(0.055f, 0.0075f, 28, 8);
                break;
            case MeshKind.Disc:
                m = Disc(24); // facing the cat's face (brim/badge plane)
                break;
            default:
                // Built-in shapes come from a throwaway primitive: its shared mesh is kept and the
                // GameObject destroyed. Any kind not listed maps to Sphere.
                var go = GameObject.CreatePrimitive(k switch
                {
                    MeshKind.Cylinder => PrimitiveType.Cylinder,
                    MeshKind.Capsule => PrimitiveType.Capsule,
                    MeshKind.Cube => PrimitiveType.Cube,
                    _ => PrimitiveType.Sphere,
                });
                m = go.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(go);
                break;
        }
        s_meshes[k] = m;
        return m;
    }

    /// <summary>
    /// Builds seg side triangles, each from rim vertex i, an apex copy and rim vertex i+1, plus a
    /// base cap fanned from a centre vertex. Rim and apex are written in pairs for i from 0 to seg,
    /// so the seam is duplicated and rim i sits at index 2i. With seg 20 this is 43 vertices and 40
    /// triangles, doubled to 80.
    /// </summary>
    static Mesh Cone(int seg)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (var i = 0; i <= seg; i++)
        {
            var a = i * Mathf.PI * 2f / seg;
            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f));
            v.Add(new Vector3(0f, 1f, 0f));
        }
        for (var i = 0; i < seg; i++)
        {
            var k = i * 2;
            t.AddRange(new[] { k, k + 1, k + 2 });
        }
        var ci = v.Count;
        v.Add(Vector3.zero);
        for (var i = 0; i < seg; i++)
        {
            t.AddRange(new[] { ci, i * 2, (i + 1) * 2 });
        }
        var m = new Mesh();
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        MakeDoubleSided(m);
        return m;
    }

    /// <summary>
    /// Vertices form a (seg+1) × (side+1) grid with repeated seams, and each grid cell gives two
    /// triangles. Normals are set directly to the tube direction nn instead of being recalculated.
    /// With 28 × 8 this is 261 vertices and 448 triangles before doubling.
    /// </summary>
    static Mesh Torus(float R, float r, int seg, int side)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<int>();
        for (var i = 0; i <= seg; i++)
        {
            var a = i * Mathf.PI * 2f / seg;
            var ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            for (var j = 0; j <= side; j++)
            {
                var b = j * Mathf.PI * 2f / side;
                var nn = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                v.Add(ring * R + nn * r);
                n.Add(nn);
            }
        }
        for (var i = 0; i < seg; i++)
        {
            for (var j = 0; j < side; j++)
            {
                var a = i * (side + 1) + j;
                var b = a + side + 1;
                t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
        }
        var m = new Mesh();
        m.SetVertices(v);
        m.SetNormals(n);
        m.SetTriangles(t, 0);
        m.RecalculateBounds();
        MakeDoubleSided(m);
        return m;
    }

    /// <summary>
    /// A unit-radius fan in the XY plane around the centre vertex at index 0. Each wedge is added
    /// in both windings, which makes the disc two-sided without MakeDoubleSided, and every normal
    /// points along +z. With 24 segments this is 26 vertices and 48 triangles.
    /// </summary>
    static Mesh Disc(int seg)
    {
        var v = new List<Vector3> { Vector3.zero };
        var t = new List<int>();
        for (var i = 0; i <= seg; i++)
        {
            var a = i * Mathf.PI * 2f / seg;
            v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
        }
        for (var i = 1; i <= seg; i++)
        {
            t.AddRange(new[] { 0, i + 1, i });
            t.AddRange(new[] { 0, i, i + 1 });
        }
        var m = new Mesh();
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        m.RecalculateBounds();
        var n = new List<Vector3>();
        for (var i = 0; i < v.Count; i++)
        {
            n.Add(Vector3.forward);
        }
        m.SetNormals(n);
        return m;
    }

    // Two-sided geometry so the open cone/torus shapes never get backface-culled
    // at odd angles.
    static void MakeDoubleSided(Mesh m)
    {
        // The second half copies each triangle with its last two indices swapped, reversing the
        // winding, so the array doubles in length. Both copies share the same vertices and
        // normals.
        var t = m.triangles;
        var all = new int[t.Length * 2];
        for (var i = 0; i < t.Length; i += 3)
        {
            all[i] = t[i];
            all[i + 1] = t[i + 1];
            all[i + 2] = t[i + 2];
            all[t.Length + i] = t[i];
            all[t.Length + i + 1] = t[i + 2];
            all[t.Length + i + 2] = t[i + 1];
        }
        m.triangles = all;
    }

    /// <summary>
    /// A depth-first, pre-order search that checks t itself first and returns the first match, so
    /// with duplicate names the earliest in hierarchy order wins. A null start returns null.
    /// </summary>
    static Transform FindDeep(Transform t, string n)
    {
        if (t == null)
        {
            return null;
        }
        if (t.name == n)
        {
            return t;
        }
        foreach (Transform c in t)
        {
            var f = FindDeep(c, n);
            if (f != null)
            {
                return f;
            }
        }
        return null;
    }
    #endregion

    /// <summary>
    /// Each entry's position must equal its id minus one for Get to work. Tiers 1 to 3 hold exactly
    /// ten goods each, which matches UnlockedCount; the tier-4 entries are not counted by it.
    /// </summary>
    public static readonly Cosmetic[] All =
    {
        new(1, CosSlot.Eyes, "Emerald Eyes", 1), new(2, CosSlot.Eyes, "Sapphire Eyes", 1),
        new(3, CosSlot.Head, "Party Hat", 1), new(4, CosSlot.Head, "Flower Crown", 1),
        new(5, CosSlot.Neck, "Scout Neckerchief", 1), new(6, CosSlot.Tail, "Tail Bow", 1),
        new(7, CosSlot.Pelt, "Frosted Fur", 1), new(8, CosSlot.Sparkle, "Heart Trail", 1),
        new(9, CosSlot.Head, "Summit Beanie", 1),
        new(10, CosSlot.Eyes, "Golden Eyes", 1),
        new(11, CosSlot.Eyes, "Odd Eyes", 2),
        new(12, CosSlot.Head, "Wizard Hat", 2), new(13, CosSlot.Head, "Tiny Crown", 2),
        new(14, CosSlot.Back, "Mini Backpack", 2), new(15, CosSlot.Back, "Little Wings", 2), new(16, CosSlot.Back, "Hero Cape", 2),
        new(17, CosSlot.Face, "Cool Shades", 2), new(18, CosSlot.Sparkle, "Sparkle Trail", 2),
        new(19, CosSlot.Eyes, "Glowing Eyes", 2), new(20, CosSlot.Pelt, "Midnight Fur", 2),
        new(21, CosSlot.Pelt, "StarClan Pelt", 3), new(22, CosSlot.Face, "Battle Scars", 3), new(23, CosSlot.Ears, "Torn Ear", 3),
        new(24, CosSlot.Face, "Clan War Paint", 3), new(25, CosSlot.Eyes, "Moonstone Eyes", 3),
        new(26, CosSlot.Neck, "Medicine Cat Herbs", 3), new(27, CosSlot.Neck, "Warrior's Claw Necklace", 3),
        new(28, CosSlot.Pelt, "Flame Pelt", 3), new(29, CosSlot.Pelt, "Shadow Pelt", 3),
        new(30, CosSlot.Sparkle, "Leader's Nine Lives", 3),
        // Halloween limiteds.
        new(31, CosSlot.Eyes, "Jack-o'-Lantern Eyes", 4),
        new(32, CosSlot.Head, "Witch Hat", 4), new(33, CosSlot.Head, "Pumpkin Hat", 4),
        new(34, CosSlot.Ears, "Devil Horns", 4),
        new(35, CosSlot.Back, "Bat Wings", 4), new(36, CosSlot.Back, "Vampire Cape", 4),
        new(37, CosSlot.Pelt, "Ghostly Fur", 4),
        new(38, CosSlot.Neck, "Bone Collar", 4),
        new(39, CosSlot.Tail, "Tail Lantern", 4),
        new(40, CosSlot.Sparkle, "Bat Swarm", 4),
    };
}
