// Stand-in for PEAK's level pieces: map segments and biomes, campfires, day and night, luggage, spawn points,
// the hazards (fog, sun, lava, water, wind; rising lava climbs once started), the ascent's settings and HelperFunctions.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Mesa,
        Volcano,
        Peak,
        Roots
    }
}

/// <summary>The level's segments, bottom to top.</summary>
public class MapHandler : MonoBehaviour
{
    [System.Serializable]
    public class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
    }

    public MapSegment[] segments = new MapSegment[0];

    /// <summary>The scout statue of the level: the first active RespawnChest.</summary>
    public static RespawnChest CurrentScoutStatue
    {
        get
        {
            foreach (Luggage luggage in Luggage.ALL_LUGGAGE)
                if (luggage is RespawnChest statue && luggage.gameObject.activeInHierarchy) return statue;
            return null;
        }
    }
}

public class Campfire : MonoBehaviour
{
    public bool Lit { get; private set; }

    /// <summary>Lights the fire.</summary>
    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        Lit = true;
    }
}

/// <summary>The time of day: isDay is 1 by day and 0 at night.</summary>
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public float isDay = 1f;
    public Light sun;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>A luggage case on the mountain, open or shut.</summary>
public class Luggage : MonoBehaviour
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public bool IsOpen { get; set; }

    protected virtual void Awake()
    {
        ALL_LUGGAGE.Add(this);
    }

    protected virtual void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }
}

/// <summary>The scout statue that brings the dead back.</summary>
public class RespawnChest : Luggage
{
}

public class LuggageCursed : Luggage
{
}

/// <summary>Where the scouts start the level.</summary>
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();

    private void Awake()
    {
        allSpawnPoints.Add(this);
    }

    private void OnDestroy()
    {
        allSpawnPoints.Remove(this);
    }
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public int maxProgressPointReached;
}

/// <summary>The settings of the ascent (difficulty) being played.</summary>
public static class Ascents
{
    public static float hungerRateMultiplier { get; set; } = 1f;
    public static bool isNightCold { get; set; }
    public static float nightColdRate { get; set; } = 0.001f;
}

/// <summary>The fog plane: below it, the cold grows by amount per second.</summary>
public class Fog : MonoBehaviour
{
    public float amount;
}

/// <summary>The fog sphere: outside it (while ENABLE is 1) it is cold.</summary>
public class FogSphere : MonoBehaviour
{
    public float ENABLE;
    public Vector3 fogPoint;
    public float currentSize;
}

/// <summary>Where the sun burns, by amount.</summary>
public class HotSun : MonoBehaviour
{
    public Bounds bounds;
    public float amount;
}

public class Lava : MonoBehaviour
{
    public Bounds bounds;
    public float heat;
    public float height;

    public bool OutsideBounds(Vector3 pos) => !bounds.Contains(pos);
}

/// <summary>Rising lava: once started, its lava climbs speed metres a second up to top, where the rise has ended.</summary>
public class LavaRising : MonoBehaviour
{
    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();

    public Transform lava;
    public bool started;
    public bool ended;
    public float speed;
    public float top;

    private void Awake()
    {
        ALL_LAVA.Add(this);
    }

    private void Update()
    {
        if (!started || ended || lava == null) return;
        Vector3 p = lava.position;
        lava.position = new Vector3(p.x, Mathf.Min(top, p.y + speed * Time.deltaTime), p.z);
        ended = lava.position.y >= top;
    }

    private void OnDestroy()
    {
        ALL_LAVA.Remove(this);
    }
}

public class WaterZone : MonoBehaviour
{
    public Bounds zoneBounds;
}

/// <summary>The wind: while active, it chills and pushes inside its bounds.</summary>
public class WindChillZone : MonoBehaviour
{
    public static WindChillZone instance;

    public Bounds windZoneBounds;
    public bool windActive;
    public float hasBeenActiveFor;
    public Vector3 currentWindDirection;
    public float windForce;
    public bool useIntensityCurve;
    public float windIntensity;
    public bool windMovesItems;
    public float windItemFactor;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public float statusApplicationPerSecond;

    private void Awake()
    {
        instance = this;
    }

    // Each character inside gets its status (cold), by statusApplicationPerSecond.
    private void Update()
    {
        if (!windActive) return;
        foreach (Character c in Character.AllCharacters)
            if (c != null && windZoneBounds.Contains(c.Center))
            {
                CharacterAfflictions a = c.refs.afflictions;
                a.SetStatus(statusType, a.GetCurrentStatus(statusType) + statusApplicationPerSecond * Time.deltaTime, true);
            }
    }
}

public static class HelperFunctions
{
    public enum LayerType
    {
        /// <summary>The solid world: the Default, Terrain and Map layers.</summary>
        Default
    }

    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");

    /// <summary>The first thing of that layer type between from and to (a ray, or a sphere of that radius);
    /// a hit with no collider when there is none.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius, QueryTriggerInteraction triggerInteraction)
    {
        int mask = LayerMask.GetMask("Default", "Terrain", "Map");
        Vector3 direction = to - from;
        float distance = direction.magnitude;
        RaycastHit hit;
        if (radius <= 0f)
        {
            Physics.Raycast(from, direction, out hit, distance, mask, triggerInteraction);
            return hit;
        }
        RaycastHit[] hits = new RaycastHit[16];
        int count = Physics.SphereCastNonAlloc(from, radius, direction, hits, distance, mask, triggerInteraction);
        hit = default;
        for (int i = 0; i < count; i++)
            if (hit.collider == null || hits[i].distance < hit.distance) hit = hits[i];
        return hit;
    }
}
