/*
 * Spawns and animates small camera-facing sprite particles around a cat. Hearts appear while it is
 * petted and Zs while it sleeps or is passed out; there is a bang for a surprised voice, bursts
 * for treats and affection, and Emit places any kind at a given point. Each particle is a sprite
 * object under its own root, listed with birth time, lifetime, velocity and spin. Update moves,
 * billboards, scales and fades the particles and destroys expired ones, or destroys all of them
 * when the camera is beyond 30 units. Sprites are painted by Make into 64x64 textures and kept in
 * static fields from first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCats;

// Cat emotes: tiny particle sprites that drift from the cat and fade. Textures are
// generated once per process, every entry's sprite is cached statically, and the whole
// effect costs nothing while the camera is away.
internal class CatFx : MonoBehaviour
{
    public enum Kind { Heart, Sparkle, Mote, Ember, Mist, Bat, Wisp, Candy, }

    /// <summary>
    /// These are shared by every cat and filled on first request.
    /// </summary>
    private static Sprite s_heart, s_z, s_bang, s_sparkle, s_mote, s_ember, s_mist, s_bat, s_wisp, s_candy;

    private CatBrain brain;
    /// <summary>
    /// t is the particle's root, not the sprite object, so destroying it removes both. born is
    /// measured in Time.time.
    /// </summary>
    private readonly List<(Transform t, SpriteRenderer r, float born, float life, Vector3 vel, float spin)> live = new List<(Transform, SpriteRenderer, float, float, Vector3, float)>();
    /// <summary>
    /// The earliest Time.time at which the next heart or Z may spawn.
    /// </summary>
    private float nextHeart, nextZ;

    /// <summary>
    /// Set only in Update, so it is false until the first frame with a camera, and Emit does
    /// nothing before then.
    /// </summary>
    public bool Near { get; private set; }

    /// <summary>
    /// Update does nothing without the brain, and Spawn without a position reads
    /// brain.HeadPosition.
    /// </summary>
    private void Awake() => brain = GetComponent<CatBrain>();

    /// Eating visual: sweeties arc out of the mouth, bats punctuate it.
    public void TreatBurst()
    {
        // Six spinning candies, then three bats with no spin; the bats move faster and live
        // longer.
        for (int i = 0; i < 6; i++)
            Spawn(Candy(), UnityEngine.Random.Range(0.05f, 0.08f), 1.4f,
                  new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.3f, 0.5f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                  UnityEngine.Random.Range(-120f, 120f));
        for (int i = 0; i < 3; i++)
            Spawn(Bat(), UnityEngine.Random.Range(0.07f, 0.1f), 1.6f,
                  new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(-0.5f, 0.5f)), 0f);
    }

    /// <summary>
    /// Unlike Emit, the bursts ignore Near and the cap. Particles spawned while far away are
    /// cleared on the next Update.
    /// </summary>
    public void Burst()
    {
        for (int i = 0; i < 5; i++)
            Spawn(Heart(), UnityEngine.Random.Range(0.05f, 0.09f), 1.3f,
                  new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.25f, 0.45f), UnityEngine.Random.Range(-0.25f, 0.25f)),
                  UnityEngine.Random.Range(-60f, 60f));
    }

    public void OnVoice(CatSound s)
    {
        // Only the surprised sound has a visual.
        if (s == CatSound.Surprised)
            Spawn(Bang(), 0.12f, 0.9f, Vector3.up * 0.25f, 0f);
    }

    private void Update()
    {
        if (brain == null) return;
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (cam == null) return;
        // Compares squared distance against 900 to skip a square root.
        Near = (cam.transform.position - transform.position).sqrMagnitude <= 30f * 30f;
        if (!Near) { Clear(); return; }

        if (brain.petting && Time.time > nextHeart)
        {
            // Example: a heart spawned at time 10 allows the next one between 10.3 and 10.55.
            nextHeart = Time.time + UnityEngine.Random.Range(0.3f, 0.55f);
            Spawn(Heart(), UnityEngine.Random.Range(0.06f, 0.1f), 1.4f,
                  new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), 0.28f, UnityEngine.Random.Range(-0.1f, 0.1f)), UnityEngine.Random.Range(-40f, 40f));
        }
        if ((brain.sleeping || brain.passedOut) && Time.time > nextZ)
        {
            nextZ = Time.time + UnityEngine.Random.Range(1.1f, 1.8f);
            Spawn(Z(), UnityEngine.Random.Range(0.06f, 0.09f), 2.4f, new Vector3(0.05f, 0.14f, 0f), 0f);
        }

        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var p = live[i];
            float age = Time.time - p.born;
            // Roots destroyed elsewhere read as null and are just dropped from the list.
            if (p.t == null || age > p.life)
            {
                if (p.t != null) UnityEngine.Object.Destroy(p.t.gameObject);
                live.RemoveAt(i);
                continue;
            }
            // n runs from 0 at birth to 1 at the end of life.
            float n = age / p.life;
            p.t.position += p.vel * Time.deltaTime;
            // Zs are recognised by their shared sprite reference.
            if (p.r.sprite == s_z) // Zs sway instead of floating straight
                p.t.position += cam.transform.right * Mathf.Sin(age * 3f) * 0.05f * Time.deltaTime;
            // Face the camera, turning by the particle's spin.
            p.t.rotation = Quaternion.LookRotation(p.t.position - cam.transform.position) *
                           Quaternion.Euler(0f, 0f, p.spin * age);
            // Hearts pop: swell fast, then settle.
            const float pop = 0.15f;
            // Example: at n = 0.075 the swell is SmoothStep(0, 1.15, 0.5) = 0.575. It peaks at
            // 1.15 when n = 0.15 and is back to 1 by n = 0.4, where the clamped Lerp holds it.
            float swell = n < pop ? Mathf.SmoothStep(0f, 1.15f, n / pop) : Mathf.Lerp(1.15f, 1f, (n - pop) * 4f);
            // The 0.01 floor keeps the scale off zero at birth, and the trailing factor grows the
            // particle to 1.3x by the end of its life.
            p.t.localScale = Vector3.one * Mathf.Max(0.01f, swell) * (1f + n * 0.3f);
            var col = p.r.color;
            // Fully opaque until 60% of life, then a smooth fade to zero.
            col.a = 1f - Mathf.SmoothStep(0.6f, 1f, n);
            p.r.color = col;
        }
    }

    public void Emit(Kind k, Vector3 pos, float size, float life, Vector3 vel)
    {
        // Stops spawning once more than 60 particles are live.
        if (!Near || live.Count > 60) return;                 // distant cat: effects cost nothing; small cap per cat
        // Any kind not named here, including Heart, gets the heart sprite.
        Sprite s = k == Kind.Candy ? Candy() : k == Kind.Wisp ? Wisp() : k == Kind.Bat ? Bat() : k == Kind.Ember ? Ember()
                 : k == Kind.Mote ? Mote() : k == Kind.Sparkle ? Sparkle() : k == Kind.Mist ? MistPuff() : Heart();
        // Only sparkles spin; the caller's position replaces the default spot above the head.
        Spawn(s, size, life, vel, k == Kind.Sparkle ? UnityEngine.Random.Range(-90f, 90f) : 0f, pos);
    }

    // Particles live under their own root rather than under the cat.
    private void Spawn(Sprite s, float size, float life, Vector3 vel, float spin, Vector3? at = null)
    {
        var go = new GameObject("CatFx");
        // The default spot is just above the cat's head.
        var pos = at ?? brain.HeadPosition + Vector3.up * 0.14f;
        go.transform.position = pos;
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = s;
        // A high sorting order keeps the sprite in front of other sprites.
        r.sortingOrder = 50;
        var root = new GameObject("FxRoot").transform;
        root.position = pos;
        // The sprite stays at the root's origin; its size goes on its own scale, so Update can
        // scale the root on top of it.
        go.transform.SetParent(root, worldPositionStays: true);
        go.transform.localScale = Vector3.one * size;
        live.Add((root, r, Time.time, life, vel, spin));
    }

    private void Clear()
    {
        // Destroying each root takes its sprite with it.
        foreach (var p in live) if (p.t != null) UnityEngine.Object.Destroy(p.t.gameObject);
        live.Clear();
    }

    /// <summary>
    /// Disabling the component also drops its particles.
    /// </summary>
    private void OnDisable() => Clear();

    // --- sprites ---

    private static Sprite Heart()
    {
        if (s_heart != null) return s_heart;
        // The alpha comes from the classic implicit heart (u²+v²−1)³ − u²v³, which is negative
        // inside the shape. Scaling by 12 and clamping gives a soft edge.
        s_heart = Make((x, y) =>
        {
            // Implicit heart curve, warm gradient, white highlight shine.
            float u = (x - 0.5f) * 2.6f, v = (y - 0.45f) * 2.6f;
            float f = u * u + v * v - 1f;
            float a = Mathf.Clamp01(-(f * f * f - u * u * v * v * v) * 12f);
            var col = Color.Lerp(new Color(1f, 0.38f, 0.55f), new Color(1f, 0.72f, 0.82f), Mathf.Clamp01((y - 0.4f) * 1.6f));
            // A whitened patch on the upper-left lobe, limited to nearly opaque pixels.
            if (u < -0.25f && u > -0.75f && v > 0.15f && v < 0.6f && a > 0.9f)
                col = Color.Lerp(col, Color.white, 0.6f);
            col.a = a;
            return col;
        });
        return s_heart;
    }

    private static Sprite Z()
    {
        if (s_z != null) return s_z;
        s_z = Make((x, y) =>                                 // a Z
        {
            float t = 0.13f;
            bool top = y > 0.78f - t && y < 0.78f && x > 0.22f && x < 0.78f;
            bool bot = y > 0.22f && y < 0.22f + t && x > 0.22f && x < 0.78f;
            // The diagonal follows y = x from the bottom-left to the top-right corner, joining the
            // two bars as a Z does.
            bool diag = Mathf.Abs(y - (0.22f) - (x - 0.22f)) < t * 0.7f && y > 0.22f && y < 0.78f;
            float a = (top || bot || diag) ? 1f : 0f;
            return new Color(0.78f, 0.86f, 1f, a);
        });
        return s_z;
    }

    private static Sprite Bang()
    {
        if (s_bang != null) return s_bang;
        s_bang = Make((x, y) =>
        {
            bool st = Mathf.Abs(x - 0.5f) < 0.09f && y > 0.38f && y < 0.9f;
            // The dot sits below the stem, separated by a gap.
            bool d = new Vector2(x - 0.5f, y - 0.2f).magnitude < 0.09f;
            return new Color(1f, 0.85f, 0.25f, (st || d) ? 1f : 0f);
        });
        return s_bang;
    }

    private static Sprite Sparkle()
    {
        if (s_sparkle != null) return s_sparkle;
        s_sparkle = Make((x, y) =>                           // little four-point star
        {
            float dx = Mathf.Abs(x - 0.5f) * 2f, dy = Mathf.Abs(y - 0.5f) * 2f;
            // Square roots of the offsets make the edges concave, drawing four thin points; core
            // adds a round glow in the middle.
            float cross = Mathf.Clamp01(1f - (Mathf.Sqrt(dx) + Mathf.Sqrt(dy)) * 0.9f) * 3f;
            float core = Mathf.Clamp01(1f - new Vector2(dx, dy).magnitude * 3f);
            return new Color(1f, 0.97f, 0.8f, Mathf.Clamp01(cross + core));
        });
        return s_sparkle;
    }

    /// A tiny bat: dark wings arched above a narrow body, with glowing eyes.
    private static Sprite Bat()
    {
        if (s_bat != null) return s_bat;
        s_bat = Make((x, y) =>
        {
            float u = (x - 0.5f) * 2f, v = (y - 0.5f) * 2f;
            // Working on |u| mirrors the whole bat, so one eye test draws both eyes.
            float a = Mathf.Abs(u);
            bool body = (u / 0.17f) * (u / 0.17f) + ((v + 0.02f) / 0.3f) * ((v + 0.02f) / 0.3f) < 1f;
            bool ears = a > 0.03f && a < 0.15f && v > 0.18f && v < 0.42f - a * 0.9f;
            // wing arches up and away, bottom edge scalloped
            float top = 0.12f + 0.55f * a - 0.5f * a * a;
            float bot = -0.02f - 0.08f * a + 0.14f * Mathf.Abs(Mathf.Sin(a * Mathf.PI * 2.6f));
            bool wing = a > 0.08f && a < 0.95f && v < top && v > bot;
            // Eyes are tested before the body so they draw on top of it.
            if (new Vector2(a - 0.07f, v - 0.1f).magnitude < 0.035f)
                return new Color(1f, 0.6f, 0.15f, 1f);       // tiny eye glow reads on dark
            return new Color(0.16f, 0.09f, 0.22f, (body || ears || wing) ? 1f : 0f);
        });
        return s_bat;
    }

    /// Little ghost: a round head over a wavy hem, with dark eyes and mouth.
    private static Sprite Wisp()
    {
        if (s_wisp != null) return s_wisp;
        s_wisp = Make((x, y) =>
        {
            float u = (x - 0.5f) * 2f, v = (y - 0.5f) * 2f;
            bool head = new Vector2(u, v - 0.2f).magnitude < 0.45f;
            // Hem sits at -0.7 and waves with a sine across the width.
            bool legs = Mathf.Abs(u) < 0.45f && v < 0.2f && v > -0.7f + 0.12f * Mathf.Sin(u * 13f);
            if (!(head || legs)) return new Color(0, 0, 0, 0);
            bool eyes = new Vector2(Mathf.Abs(u) - 0.16f, (v - 0.25f) * 0.75f).magnitude < 0.08f;
            bool mouth = new Vector2(u, (v + 0.02f) * 0.8f).magnitude < 0.07f;
            if (eyes || mouth) return new Color(0.15f, 0.12f, 0.22f, 0.9f);
            return new Color(0.92f, 0.95f, 1f, 0.82f);
        });
        return s_wisp;
    }

    /// Candy corn: a yellow base, an orange band and a cream tip.
    private static Sprite Candy()
    {
        if (s_candy != null) return s_candy;
        s_candy = Make((x, y) =>
        {
            // Remaps y so the body spans y from 0.125 to 0.875, with v at 0 at the base and 1 at
            // the tip.
            float u = (x - 0.5f) * 2f, v = ((y - 0.5f) * 2f + 0.75f) / 1.5f;
            // Width shrinks as v rises, making the pointed tip.
            bool body = v > 0f && v < 1f && Mathf.Abs(u) < (1f - v) * 0.62f + 0.04f;
            if (!body) return new Color(0, 0, 0, 0);
            if (v < 0.38f) return new Color(1f, 0.82f, 0.2f);               // base
            if (v < 0.72f) return new Color(1f, 0.5f, 0.1f);                // band
            return new Color(1f, 0.98f, 0.92f);                             // tip
        });
        return s_candy;
    }

    /// <summary>
    /// Soft builds a new texture each call, so these wrappers keep the first result.
    /// </summary>
    private static Sprite Mote() => s_mote != null ? s_mote : s_mote = Soft(new Color(1f, 0.85f, 0.4f));
    private static Sprite Ember() => s_ember != null ? s_ember : s_ember = Soft(new Color(1f, 0.55f, 0.15f));
    private static Sprite MistPuff() => s_mist != null ? s_mist : s_mist = Soft(new Color(0.12f, 0.1f, 0.16f, 0.55f));

    /// Radial-fade blob in the given color, for soft sparks and puffs.
    private static Sprite Soft(Color c)
    {
        return Make((x, y) =>
        {
            float d = new Vector2(x - 0.5f, y - 0.5f).magnitude * 2f;
            // Squared linear falloff: full alpha at the center and zero from the rim outward. The
            // mist's 0.55 alpha caps its opacity.
            var k = Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d);
            return new Color(c.r, c.g, c.b, c.a * k);
        });
    }

    /// Renders a 64x64 sprite from a pixel function of normalized [0,1] coordinates.
    private static Sprite Make(Func<float, float, Color> f)
    {
        const int n = 64;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color[n * n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                px[i * n + j] = f((j + 0.5f) / n, (i + 0.5f) / n);
        t.SetPixels(px);
        t.Apply();
        // Pixels-per-unit equals the size, so the sprite is one world unit wide before scaling.
        return Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
    }
}
