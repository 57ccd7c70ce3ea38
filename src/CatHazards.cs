/*
 * Finds the scene's lava, water and wind-chill components and answers point queries about them.
 * Scan refreshes these cached arrays at most once every 10 s, lazily on the next query, so zones
 * created since then are missed until the following scan. LavaRisingBelow reads the game's
 * rising-lava list directly and never scans.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakCats
{
    /// <summary>Telling cats what hurts, from the game's own components rather than terrain height.</summary>
    static class CatHazards
    {
        static Lava[] s_lava = { };
        static WaterZone[] s_water = { };
        static WindChillZone[] s_wind = { };
        static float s_scan;

        static void Scan()
        {
            if (Time.time < s_scan)
            {
                return;
            }
            s_scan = Time.time + 10f;
            s_lava = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None);
            s_water = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
            s_wind = Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None);
        }

        public static IEnumerable<Lava> Lavas { get { Scan(); return s_lava; } }

        public static bool InWater(Vector3 p)
        {
            Scan();
            foreach (WaterZone w in s_water)
            {
                // Destroyed or disabled zones are skipped; a point counts as in water when any
                // zone's bounds contain it.
                if (w != null && w.isActiveAndEnabled && w.zoneBounds.Contains(p))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The push a wind zone gives items at this point. Returns whether any wind is
        /// blowing here; intensity below half adds no push.</summary>
        public static bool Wind(Vector3 p, out Vector3 itemAccel)
        {
            Scan();
            itemAccel = Vector3.zero;
            bool blow = false;
            foreach (WindChillZone z in s_wind)
            {
                if (z == null || !z.isActiveAndEnabled || !z.windZoneBounds.Contains(p))
                {
                    continue;
                }
                // Blowing and pushing are checked separately: a zone can report wind without
                // moving items, or the other way round.
                if (z.windActive)
                {
                    blow = true;
                }
                if (z.windMovesItems)
                {
                    // With the intensity curve, 0.5 gives 0, 0.75 gives 0.5 and 1 gives full
                    // force.
                    float f = z.useIntensityCurve ? Mathf.Clamp01(z.windIntensity - 0.5f) * 2f : 1f;
                    itemAccel += z.currentWindDirection * z.windForce * z.windItemFactor * f;
                }
            }
            return blow;
        }

        /// <summary>Whether rising lava is active and its surface is within range below this point.</summary>
        public static bool LavaRisingBelow(Vector3 p, float range)
        {
            foreach (LavaRising r in LavaRising.ALL_LAVA)
            {
                if (r == null || !r.started || r.ended || r.lava == null)
                {
                    continue;
                }
                // True from 2 units under the surface up to range above it; with range 5 and the
                // surface at y = 10, p.y between 8 and 15 qualifies.
                float dy = p.y - r.lava.position.y;
                if (dy > -2f && dy < range)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
