/*
 * Animates a cat's dangling parts and cape each frame from its horizontal speed. When the sibling
 * CatFx reports Near, it also emits trail and pelt particles through that CatFx on two separate
 * cooldowns. Awake caches CatBrain, CatFx and Rigidbody from the same GameObject, and Update does
 * nothing while the brain or fx is missing. Cooldowns are absolute Time.time deadlines. The
 * NineLives trail creates a child point light on first use, and Clear destroys it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakCats;

/// <summary>Cosmetic FX layered on top of the cat: dangling flappers, a fluttering cloak, trails and pelt effects.</summary>
internal class CatCosmeticFx : MonoBehaviour
{
    /// <summary>The trail a cat leaves behind.</summary>
    public enum Trail
    {
        None,
        Hearts,
        Sparkles,
        NineLives, // a gold ring orbits, with a pulsing light
        Bats,
    }

    /// <summary>Coat effects emitted around the cat.</summary>
    public enum PeltFx
    {
        None,
        Stars,
        Embers,
        Mist,
        Wisps,
    }

    public Transform cape;

    /// <summary>Dangling parts, each with its own phase.</summary>
    public readonly List<(Transform t, float phase)> flappers = new List<(Transform t, float phase)>();

    public Trail trail;
    public PeltFx pelt;

    // Next times a trail or pelt effect may be emitted.
    float nextTrail, nextPelt;

    private CatBrain brain;
    private CatFx fx;
    private Rigidbody rig;
    private Light aura; // nine-lives gold light

    /// <summary>
    /// Rigidbody may be absent; Update then treats velocity as zero.
    /// </summary>
    private void Awake()
    {
        brain = GetComponent<CatBrain>();
        fx = GetComponent<CatFx>();
        rig = GetComponent<Rigidbody>();
    }

    public void Clear()
    {
        trail = Trail.None;
        pelt = PeltFx.None;
        flappers.Clear();
        cape = null;
        // The aura field is not nulled, but Unity's destroyed-object null check lets Update
        // rebuild the light if NineLives is chosen again.
        if (aura != null) Destroy(aura.gameObject);
    }

    private void Update()
    {
        if (brain == null || fx == null) return;
        float t = Time.time;
        // A kinematic body (for example while held) counts as still, so speed is 0 and only the
        // Held check lets hearts or sparkles trail.
        Vector3 v = rig != null && !rig.isKinematic ? rig.linearVelocity : Vector3.zero;
        // Only horizontal speed counts: v = (3, -5, 4) gives 5. Flappers below swing at phase ×
        // (35 ± 8)° at 3 rad/s when slow, or phase × (35 ± 25)° at 14 rad/s above 0.3.
        float speed = new Vector2(v.x, v.z).magnitude;

        // Dangle: flappers swing faster when running; the cape hangs then flutters.
        foreach (var (tr, phase) in flappers)
            if (tr != null) tr.localRotation = Quaternion.Euler(0f,
                0f, phase * (35f + Mathf.Sin(t * (speed > 0.3f ? 14f : 3f)) * (speed > 0.3f ? 25f : 8f)));
        // Cape pitch is 70° plus speed × 8 capped at 20 (reached at 2.5 m/s) plus ±4° sway; at
        // speed 1 it sways around 78°.
        if (cape != null) cape.localRotation = Quaternion.Euler(
            70f + Mathf.Clamp(speed * 8f, 0f, 20f) + Mathf.Sin(t * 2.3f) * 4f, 0f, Mathf.Sin(t * 1.7f) * 3f);

        // Motion above always runs; emission and the aura are skipped when the cat isn't Near.
        if (!fx.Near) return;
        Vector3 top = transform.position + transform.up * 0.15f * brain.Size;

        // nextTrail starts at 0, so the first emission happens on the first eligible frame.
        if (trail != Trail.None && t > nextTrail)
        {
            switch (trail)
            {
                // Hearts and sparkles only trail while the cat is moving or being held.
                case Trail.Hearts:
                    // If the cat is neither moving nor held, nextTrail isn't advanced and the
                    // check repeats every frame. With zero velocity, v.normalized is zero and the
                    // heart spawns at top.
                    if (speed > 0.4f || brain.item.itemState == ItemState.Held)
                    {
                        fx.Emit(CatFx.Kind.Heart, top - v.normalized * 0.15f, 0.05f, 1.1f, Vector3.up * 0.2f);
                        nextTrail = t + 0.28f;
                    }
                    break;
                case Trail.Sparkles:
                    if (speed > 0.4f || brain.item.itemState == ItemState.Held)
                    { fx.Emit(CatFx.Kind.Sparkle, top + Random.insideUnitSphere * 0.12f, 0.05f, 0.9f, Vector3.up * 0.1f);
                        nextTrail = t + 0.12f; }
                    break;
                case Trail.NineLives:
                    // Picks one of nine slots 40° apart, and the whole ring rotates at 1.3 rad/s;
                    // radius is 0.25 × Size.
                    float a = t * 1.3f + Random.Range(0, 9) * Mathf.PI * 2f / 9f;
                    fx.Emit(CatFx.Kind.Mote, top + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 0.25f * brain.Size, 0.04f, 1.6f, Vector3.up * 0.12f);
                    nextTrail = t + 0.2f;
                    break;
                case Trail.Bats:
                    fx.Emit(CatFx.Kind.Bat, top + Random.insideUnitSphere * 0.15f, Random.Range(0.06f, 0.09f), 1.4f,
                        new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(0.35f, 0.6f), Random.Range(-0.4f, 0.4f)));
                    // Bats still trickle out while idle, one every 1.2 s instead of 0.25 s.
                    nextTrail = t + (speed > 0.4f ? 0.25f : 1.2f);
                    break;
            }
        }

        // Nine Lives also carries a pulsing gold light.
        if (trail == Trail.NineLives)
        {
            // Created lazily as a child at 0.2 local up; shadows are off.
            if (aura == null)
            {
                var go = new GameObject("Cos_Aura"); go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.up * 0.2f;
                aura = go.AddComponent<Light>(); aura.type = LightType.Point;
                aura.color = new Color(1f, 0.85f, 0.45f); aura.range = 1.4f; aura.shadows = LightShadows.None;
            }
            // Intensity oscillates between 0.4 and 0.7, one cycle every π seconds.
            aura.intensity = 0.55f + Mathf.Sin(t * 2f) * 0.15f;
        }

        // The pelt has its own cooldown, so it can emit on the same frame as the trail.
        if (pelt != PeltFx.None && t > nextPelt)
        {
            switch (pelt)
            {
                case PeltFx.Stars:
                    fx.Emit(CatFx.Kind.Sparkle, top + Random.insideUnitSphere * 0.15f * brain.Size, 0.03f, 0.8f, Vector3.zero);
                    nextPelt = t + 0.45f; break;
                case PeltFx.Embers:
                    fx.Emit(CatFx.Kind.Ember, top + Random.insideUnitSphere * 0.12f * brain.Size, 0.03f, 1.1f, Vector3.up * 0.25f);
                    nextPelt = t + 0.3f; break;
                case PeltFx.Mist:
                    // Mist is anchored at the cat's origin, not top, and its spread isn't scaled
                    // by Size.
                    fx.Emit(CatFx.Kind.Mist, transform.position + Random.insideUnitSphere * 0.15f, 0.12f, 1.5f, Vector3.up * 0.05f);
                    nextPelt = t + 0.35f; break;
                case PeltFx.Wisps:
                    fx.Emit(CatFx.Kind.Wisp, top + Random.insideUnitSphere * 0.15f * brain.Size, 0.06f, 1.8f, Vector3.up * 0.15f);
                    nextPelt = t + 0.9f; break;
            }
        }
    }
}
