using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats;

// Wild cats: on a level, the host rolls once per segment instance for that biome's own
// wild cat and, if it comes up, hides it near a piece of luggage on that segment (or by
// its campfire). During the Halloween season a Hexcat may also turn up once a night on
// the furthest loaded segment. Everyone in the room needs a recent enough version.
internal class CatStrayWatcher : MonoBehaviour
{
    const int Hexcat = 14;
    const int MinWildFeature = 180;
    const int MinHexFeature = 190;

    float next;
    float sceneAt;
    readonly HashSet<int> rolled = new();
    bool hexRolled;

    void Awake()
    {
        // Every scene change restarts the 10 s grace and allows fresh rolls, the Hexcat's
        // included.
        SceneManager.activeSceneChanged += (_, __) =>
        {
            sceneAt = Time.time;
            rolled.Clear();
            hexRolled = false;
        };
    }

    void Update()
    {
        // Checked every 4s: one roll per new segment instance.
        if (Time.time < next) return;
        next = Time.time + 4f;

        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !Plugin.WildStrays.Value) return;
        if (!SceneManager.GetActiveScene().name.StartsWith("Level_")) return;
        // No rolls happen in the first 10 s of a scene or before the local character exists.
        if (Time.time - sceneAt < 10f || Character.localCharacter == null) return;

        var mh = Object.FindAnyObjectByType<MapHandler>();
        if (mh == null || mh.segments == null) return;

        for (int i = 0; i < mh.segments.Length; i++)
        {
            var seg = mh.segments[i];
            GameObject go = null;
            Biome.BiomeType biome;
            // A null segment throws on seg.biome, and the catch skips it.
            try { go = seg?.segmentParent; biome = seg.biome; }
            catch { continue; }
            if (go == null || !go.activeInHierarchy) continue;
            // The id is recorded before the type, duplicate and version checks, so a segment
            // skipped by any of them is not rolled again this scene. A segment rebuilt as a new
            // object gets a new roll.
            if (!rolled.Add(go.GetInstanceID())) continue; // one roll per segment instance

            int type = CatTypes.WildOf(biome);
            if (type < 0) continue; // no wild cat of its own here
            // one of this type already around? then leave it be
            bool seen = false;
            // Any cat of this type in CatBrain.All blocks the roll, whoever owns it.
            foreach (var b in CatBrain.All)
                if (b != null && b.typeId == type) seen = true;
            if (seen) continue;

            // Every player needs a version that knows wild cats; otherwise say so and skip.
            bool allKnowWild = true;
            foreach (var p in PhotonNetwork.PlayerList)
                if (CatNet.FeatureOf(p) < MinWildFeature) allKnowWild = false;
            if (!allKnowWild)
            {
                Plugin.Log.LogInfo("No wild cats: someone has an older PeakCats.");
                continue;
            }

            // A stray is the rarest thing the mountain offers; one biome's is rarer still.
            float chance = Plugin.StrayChance.Value * (biome == (Biome.BiomeType)5 ? 0.4f : 0.65f);
            if (Random.value > chance)
            {
                Plugin.Log.LogInfo($"Wild cats: no {CatTypes.Get(type).Blurb} in {CatTypes.BiomeName(biome)} this run.");
                continue;
            }
            StartCoroutine(PlaceSoon(seg, go, biome, type));
        }
        HexAtNight(mh);
    }

    // Halloween season: once per scene, after dark, a Hexcat may appear on the furthest
    // loaded segment, unless one is already out as a stray.
    void HexAtNight(MapHandler mh)
    {
        if (hexRolled || !CatHalloween.Season) return;
        var dn = DayNightManager.instance;
        if (dn == null || dn.isDay > 0.5f) return;
        // This is set before the remaining checks, so the Hexcat gets one chance per scene even
        // when a check fails.
        hexRolled = true;

        foreach (var b in CatBrain.All)
            if (b != null && b.typeId == Hexcat && b.IsStray) return;
        foreach (var p in PhotonNetwork.PlayerList)
            if (CatNet.FeatureOf(p) < MinHexFeature)
            {
                Plugin.Log.LogInfo("No Hex tonight: someone has an older PeakCats.");
                return;
            }
        if (Random.value > 0.6f * Plugin.StrayChance.Value)
        {
            Plugin.Log.LogInfo("Halloween: Hex stayed home tonight.");
            return;
        }
        // The last active segment in the array counts as the furthest loaded one.
        for (int i = mh.segments.Length - 1; i >= 0; i--)
        {
            var seg = mh.segments[i];
            GameObject go = null;
            Biome.BiomeType biome;
            try { go = seg?.segmentParent; biome = seg.biome; }
            catch { continue; }
            if (go != null && go.activeInHierarchy)
            {
                StartCoroutine(PlaceSoon(seg, go, biome, Hexcat));
                return;
            }
        }
    }

    IEnumerator PlaceSoon(MapHandler.MapSegment seg, GameObject parent, Biome.BiomeType biome, int type)
    {
        // Host status and existing cats are checked again after the delay, since either may have
        // changed.
        yield return new WaitForSeconds(2f);
        if (parent == null || !PhotonNetwork.IsMasterClient) yield break;
        foreach (var b in CatBrain.All)
            if (b != null && b.typeId == type) yield break;

        // hide it near luggage on this segment, or by its campfire if there is none
        var spots = new List<Vector3>();
        foreach (var lug in Luggage.ALL_LUGGAGE)
            if (lug != null && lug.transform.IsChildOf(parent.transform)) spots.Add(lug.transform.position);
        GameObject fire = null;
        try { fire = seg.segmentCampfire; } catch { }
        if (spots.Count == 0 && fire != null) spots.Add(fire.transform.position);
        if (spots.Count == 0)
        {
            Plugin.Log.LogInfo($"Wild cats: nowhere to hide one in {CatTypes.BiomeName(biome)}.");
            yield break;
        }

        // Try random spots a short way from a hiding place until CatLuggage.FindSpot accepts one.
        for (int tries = 0; tries < 6; tries++)
        {
            var p = spots[Random.Range(0, spots.Count)];
            for (int t = 0; t < 12; t++)
            {
                var spot = p + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(1.5f, 4f);
                if (!CatLuggage.FindSpot(spot, p.y, p, out var pos, out _)) continue;
                CatNet.HostSpawnStray(type, pos + Vector3.up * 0.1f, biome);
                Plugin.Log.LogInfo($"Wild cats: a {CatTypes.Get(type).Blurb} is hiding in {CatTypes.BiomeName(biome)} ({pos}).");
                yield break;
            }
        }
        Plugin.Log.LogInfo($"Wild cats: no room for a stray in {CatTypes.BiomeName(biome)}.");
    }
}
