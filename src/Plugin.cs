/*
 * Sets the mod up when the plugin object wakes. It binds each setting to the plugin's config file,
 * loads icons, the mesh and voices from the folder holding the plugin's assembly, then builds and
 * registers the cat item, its toys and the luggage network prefab. Harmony patches from this
 * assembly are applied next, and one persistent object is given the session-wide components. The
 * static fields hold the logger, the cat prefab and its name, and the config entries, so other
 * classes can read them directly. Two setting-change handlers and a scene-change handler are wired
 * last.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats
{
    /// <summary>
    /// The start: binds the settings, loads the model, icons and voices, builds and
    /// registers the cat, its toys and the luggage, patches the game and adds the
    /// session-wide parts on one object that lives for the whole game.
    /// </summary>
    [BepInPlugin("com.solrabex.peakcats", "PeakCats", "1.9.0")]
    internal class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake, so every later step, and D, can write to it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Item CatPrefab;
        internal static string CatPrefabName;

        /// <summary>
        /// Shared with the rest of the mod; readers go through Value, which gives the setting as it
        /// is now rather than a copy taken at load.
        /// </summary>
        internal static ConfigEntry<bool> FollowOwner, CatNeeds, CatchUp, CatsSocialize, CampfireNaps, SleepyCatCalms,
            CopyEmotes, ShowStatusBars, FelineLuggage, WildStrays, DebugLogging;
        internal static ConfigEntry<float> GrowMinutes, HoldYaw, StatusBarScale, StatusBarRange, StrayChance, Volume;
        internal static ConfigEntry<int> MaxCatsPerPlayer;
        internal static ConfigEntry<string> RefusedFoods, Halloween;
        internal static ConfigEntry<Vector3> HoldPos;
        internal static ConfigEntry<UnityEngine.InputSystem.Key> CommandKey, PerchKey, PanelKey;

        /// <summary>A debug line, written only while DebugLogging is on.</summary>
        internal static void D(string msg)
        {
            // The null check makes D do nothing if it is called before Awake has bound
            // DebugLogging.
            if (DebugLogging != null && DebugLogging.Value) Log.LogDebug(msg);
        }

        private void Awake()
        {
            Log = Logger;
            FollowOwner = Config.Bind("Cats", "FollowOwner", true, "Cats follow their owner around.");
            CatNeeds = Config.Bind("Cats", "CatNeeds", true, "Cats get hungry, cold, tired and hurt, and can pass out.");
            CatchUp = Config.Bind("Cats", "CatchUp", true, "A cat left far behind or stuck teleports back to its owner.");
            CatsSocialize = Config.Bind("Cats", "CatsSocialize", true, "Cats sniff, groom, play, chase and cuddle each other.");
            CampfireNaps = Config.Bind("Cats", "CampfireNaps", true, "Cats nap by a lit campfire.");
            SleepyCatCalms = Config.Bind("Cats", "SleepyCatCalms", true, "A sleeping cat in your arms slowly gives you stamina.");
            CopyEmotes = Config.Bind("Cats", "CopyEmotes", true, "Cats copy their owner's emotes.");
            GrowMinutes = Config.Bind("Cats", "GrowMinutes", 60f, "Minutes for a kitten to grow up (at least 1). Each meal adds 12% of it.");
            MaxCatsPerPlayer = Config.Bind("Cats", "MaxCatsPerPlayer", 3, "The most cats one player can have (host's setting).");
            RefusedFoods = Config.Bind("Cats", "RefusedFoods", "", "Foods cats turn away: comma-separated parts of item names, e.g. mushroom,pepper.");
            HoldPos = Config.Bind("Holding", "HoldPos", new Vector3(0f, -0.25f, 0.55f), "Where a held cat sits in your hands.");
            HoldYaw = Config.Bind("Holding", "HoldYaw", 0f, "How far a held cat is turned, in degrees.");
            CommandKey = Config.Bind("Controls", "CommandKey", UnityEngine.InputSystem.Key.G, "Tap or hold for the command wheel (None turns it off).");
            PerchKey = Config.Bind("Controls", "PerchKey", UnityEngine.InputSystem.Key.H, "Puts the cat in your hands on your shoulders, or takes it down.");
            PanelKey = Config.Bind("Controls", "PanelKey", UnityEngine.InputSystem.Key.J, "Opens and closes the cat panel.");
            ShowStatusBars = Config.Bind("HUD", "ShowStatusBars", true, "Status bars over cats.");
            StatusBarScale = Config.Bind("HUD", "StatusBarScale", 1f, "Size of the status bars.");
            StatusBarRange = Config.Bind("HUD", "StatusBarRange", 25f, "Farthest distance, in metres, at which bars show.");
            FelineLuggage = Config.Bind("World", "FelineLuggage", true, "The host places Feline Luggage with cat toys at camps and the crash site.");
            WildStrays = Config.Bind("World", "WildStrays", true, "The host places wild strays to rescue on the mountain.");
            StrayChance = Config.Bind("World", "StrayChance", 0.5f, "Chance of a stray in each part of the mountain (0 to 1).");
            Halloween = Config.Bind("World", "Halloween", "Auto", "Halloween treats: Auto (1 Oct - 7 Nov), On or Off.");
            Volume = Config.Bind("Audio", "Volume", 1f, "Cat voice volume.");
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Writes debug lines to the log.");
            // CatWarrior gets the same config file and binds its own settings into it.
            CatWarrior.Bind(Config);

            // Info.Location is the path of the plugin's assembly, so dir is the folder that holds
            // it, and each of the three loaders below is given that folder.
            string dir = Path.GetDirectoryName(Info.Location);
            CatIcons.Init(dir);
            CatMesh.Load(dir);
            CatAudio.LoadAll(dir);

            var mod = ModDefinition.GetOrCreate(Info.Metadata.GUID);
            CatPrefab = CatPrefabBuilder.Build();
            new ItemContent(CatPrefab).Register(mod);
            // The name is read from the prefab after registration and kept in a static field, so
            // other classes can read it.
            CatPrefabName = CatPrefab.gameObject.name;
            Log.LogInfo($"Registered cat '{CatPrefabName}'.");
            CatToys.BuildAll(mod);
            GameObject luggage = CatLuggage.BuildPrefab();
            // The luggage is registered as a network prefab under its own object name, and that
            // same name is then stored in CatLuggage.PrefabName.
            NetworkPrefabManager.RegisterNetworkPrefab(luggage.name, luggage);
            CatLuggage.PrefabName = luggage.name;

            // PatchAll applies every Harmony patch class found in this assembly, with the plugin
            // GUID as the Harmony ID.
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Plugin).Assembly);

            var host = new GameObject("PeakCats");
            // DontDestroyOnLoad keeps this object alive across scene loads, and with it every
            // component added below, instead of letting it be torn down with the scene.
            DontDestroyOnLoad(host);
            host.AddComponent<CatNet>();
            host.AddComponent<CatAccount>();
            host.AddComponent<CatCarryOver>();
            host.AddComponent<CatHud>();
            host.AddComponent<CatCommandWheel>();
            host.AddComponent<CatInteract>();
            host.AddComponent<CatPerchInput>();
            host.AddComponent<CatTrails>();
            host.AddComponent<CatDebug>();
            host.AddComponent<CatSummit>();
            host.AddComponent<CatStrayWatcher>();
            host.AddComponent<CatLuggageWatcher>();
            host.AddComponent<CatPanel>();

            // The previous and new scenes are ignored, so any change of active scene calls
            // OnSceneChanged.
            SceneManager.activeSceneChanged += (from, to) => CatLuggage.OnSceneChanged();
            // Changing HoldPos or HoldYaw while the game runs reapplies the hold tuning at once,
            // and both handlers make the same call.
            HoldPos.SettingChanged += (s, e) => CatPrefabBuilder.ApplyTuning();
            HoldYaw.SettingChanged += (s, e) => CatPrefabBuilder.ApplyTuning();
            Log.LogInfo("PeakCats 1.9.0 loaded.");
        }
    }
}
