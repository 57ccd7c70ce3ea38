using System.Collections.Generic;
using UnityEngine;

namespace PeakCats;

// A record of where players climbed on ropes and vines, so a cat can follow them up.

/// <summary>
/// Where somebody just climbed, sampled on every tick while they are on a rope or a vine.
/// The newest end grows at the player's position while the climb goes on.
/// </summary>
internal sealed class ClimbTrail
{
    /// <summary>
    /// points and normals are always added and removed together, so they stay the same length.
    /// </summary>
    public readonly List<Vector3> points = new();
    // The way the rope or the vine was facing at each point, which is the side to stand on.
    public readonly List<Vector3> normals = new();
    /// <summary>
    /// Cleared on the first tick the climber is off, or when the character leaves; endedAt is set
    /// at the same time.
    /// </summary>
    public bool active = true;
    public float endedAt;

    /// <summary>
    /// Start and End need at least one point. For only hands out trails with two or more.
    /// </summary>
    public Vector3 Start => points[0];
    public Vector3 End   => points[points.Count - 1];
    public int Count     => points.Count;

    public int Nearest(Vector3 p)
    {
        // Returns 0 for an empty trail. Ties go to the earlier point.
        int best = 0; float bd = float.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            float d = (points[i] - p).sqrMagnitude;
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    // `gap` metres back from i, towards the start.
    public int Back(int i, float gap)
    {
        // Walks by summed segment lengths and stops at or past gap, or at 0. With points 0.3 m
        // apart, a gap of 1 goes back 4 points (1.2 m).
        float walked = 0f;
        while (i > 0 && walked < gap)
        {
            walked += Vector3.Distance(points[i], points[i - 1]);
            i--;
        }
        return i;
    }
}

internal class CatTrails : MonoBehaviour
{
    /// <summary>
    /// A point is recorded only after moving more than 0.3 m from the last one.
    /// </summary>
    private const float Spacing = 0.3f;
    private const float KeepFor = 90f;

    public static ClimbTrail For(Character c)
    {
        // Only the latest trail per character is kept.
        if (c == null || !s_last.TryGetValue(c, out var t)) return null;
        if (t.Count < 2) return null;
        // An ended trail is still worth following for a while.
        if (!t.active && Time.time - t.endedAt >= KeepFor) return null;
        return t;
    }

    private readonly List<Character> gone = new();
    private static readonly Dictionary<Character, ClimbTrail> s_last = new();

    private void Update()
    {
        // No cats, nobody to record for.
        if (CatBrain.All.Count == 0) return;

        foreach (var c in Character.AllCharacters)
        {
            if (c == null) continue;

            bool climbing = (c.data.isRopeClimbing && c.data.heldRope != null)
                         || (c.data.isVineClimbing && c.data.heldVine != null);

            s_last.TryGetValue(c, out var t);

            if (climbing)
            {
                // A new climb replaces the player's previous trail.
                if (t == null || !t.active)
                {
                    t = new ClimbTrail();
                    s_last[c] = t;
                }

                Vector3 at = c.Center;
                if (t.Count == 0 || (at - t.End).sqrMagnitude > Spacing * Spacing)
                {
                    // Vines take the side opposite the flat look direction. Either way the normal
                    // is flattened to horizontal.
                    Vector3 n = c.data.isRopeClimbing ? c.data.ropeClimbWorldNormal : -c.data.lookDirection_Flat;
                    n.y = 0f;
                    // Under 0.1 m long (0.01 squared) it pointed mostly up or down, so the look
                    // direction is used instead.
                    if (n.sqrMagnitude < 0.01f) n = -c.data.lookDirection_Flat;
                    t.points.Add(at);
                    t.normals.Add(n.normalized);
                    // Capped at 600 points, about 180 m at 0.3 m spacing. The oldest point goes,
                    // so Start moves up.
                    if (t.Count > 600) { t.points.RemoveAt(0); t.normals.RemoveAt(0); }
                }
            }
            else if (t != null && t.active)
            {
                // The first tick off the rope or vine. Keep the point where they let go,
                // because that is where they now are.
                t.active = false;
                t.endedAt = Time.time;
                t.points.Add(c.Center);
                // An active trail always has a normal, since the climbing branch records a point
                // on its first tick.
                t.normals.Add(t.normals[t.normals.Count - 1]);
            }
        }

        // A player who left must not leave their trail chaseable.
        gone.Clear();
        // Destroyed characters compare equal to null. They are gathered first because removing
        // from s_last while enumerating it would throw.
        foreach (var kv in s_last) if (kv.Key == null) gone.Add(kv.Key);
        foreach (var c in gone)
        {
            var t = s_last[c];
            // A cat still holding this trail from For sees it ended.
            if (t.active) { t.active = false; t.endedAt = Time.time; }
            s_last.Remove(c);
        }
    }
}
