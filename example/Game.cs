// The host's part: what PEAK and BepInEx do for the plug-in. Builds the level, joins the room, loads the
// [BepInPlugin] class as BepInEx does, runs frames at 60 a second and turns the player's actions into calls
// on the stand-ins. The tests start the plug-in through this same class.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public static class Game
{
    public static Character Me => Character.localCharacter;
    public static Component Plugin { get; private set; }
    public static TextWriter Out = Console.Out;

    /// <summary>A new world in workDir: config under BepInEx/config, the level Level_0, the room, the local
    /// character, and the plug-in loaded.</summary>
    public static void Start(string workDir)
    {
        UnityHost.Reset();
        PhotonHost.Reset();
        PeakHost.Reset();
        Ascents.isNightCold = true;   // an ascent with cold nights, as PEAK's harder ones
        Paths.ConfigPath = Path.Combine(workDir, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        BuildLevel("Level_0");
        PhotonHost.JoinRoom("PeakCats", "Player");
        PeakHost.SpawnCharacter("Player", Vector3.zero);

        // BepInEx: its manager object lives for the whole game; each plug-in is a component on it.
        var manager = new GameObject("BepInEx_Manager");
        // Kept across scene loads, so "scene" does not unload the plug-in.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeakCats.dll"));
        foreach (Type t in asm.GetTypes())
            if (t.GetCustomAttribute<BepInPlugin>() is BepInPlugin info)
            {
                // Harmony patches outlive the scene and the component, so patches left under this
                // GUID by an earlier Start in the same process are removed before the plug-in is
                // added again.
                new HarmonyLib.Harmony(info.GUID).UnpatchAll(info.GUID);   // a new game: an earlier start's patches go
                Plugin = manager.AddComponent(t);
            }
        // One frame runs before Start returns, so the plug-in's Awake and Start have run.
        UnityHost.Step();
    }

    /// <summary>A level scene: ground, a rock beside the start (a rope down a face, in the Tropics a vine too), two low blocks with a gap between them, PEAK's systems and HUD, one map segment (of the level's biome) with its campfire and a luggage
    /// spot beside it, two spawn points, the scout statue, and a few of PEAK's items in the item database.</summary>
    static void BuildLevel(string scene)
    {
        UnityHost.LoadScene(scene);
        // Terrain layer: Walk and Climb find ground only on it.
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Terrain") };
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Terrain") };   // beside the start, 8 m high
        rock.AddComponent<BoxCollider>().size = new Vector3(4f, 8f, 4f);
        rock.transform.position = new Vector3(-6f, 4f, -6f);
        // Two low blocks off to the -x side, 1.5 m high with a 1.5 m gap between them: a following cat gets onto the first and leaps the gap.
        foreach ((float x, float width) in new[] { (-12.5f, 1.5f), (-16f, 2.5f) })
        {
            var block = new GameObject("Block") { layer = LayerMask.NameToLayer("Terrain") };
            block.AddComponent<BoxCollider>().size = new Vector3(width, 1.5f, 3f);
            block.transform.position = new Vector3(x, 0.75f, 1.5f);
        }
        PeakHost.BuildGameSystems();
        // Level_N's segment is the Nth biome (Level_0 the Shore, Level_1 the Tropics, Level_2 the Alpine...).
        int.TryParse(scene.Substring("Level_".Length), out int n);
        MapHandler.MapSegment seg = PeakHost.AddMapSegment((Biome.BiomeType)(n % 7), new Vector3(8f, 0f, 8f));
        // A rope down the rock's face toward the start, and in the Tropics a jungle vine down another: each at its foot, facing out.
        new GameObject("Rope").AddComponent<Rope>().transform.SetPositionAndRotation(new Vector3(-3.7f, 0f, -6f), Quaternion.LookRotation(Vector3.right));
        if (seg.biome == Biome.BiomeType.Tropics)
            new GameObject("JungleVine").AddComponent<JungleVine>().transform.SetPositionAndRotation(new Vector3(-6f, 0f, -3.7f), Quaternion.LookRotation(Vector3.forward));
        var spot = new GameObject("Luggage");
        spot.transform.SetParent(seg.segmentCampfire.transform, false);
        spot.transform.localPosition = new Vector3(2f, 0.3f, 0f);
        spot.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.6f, 0.5f);
        spot.AddComponent<Luggage>();
        foreach (float x in new[] { -1f, 1f }) new GameObject("SpawnPoint").AddComponent<SpawnPoint>().transform.position = new Vector3(x, 0f, -3f);
        new GameObject("ScoutStatue").AddComponent<RespawnChest>().transform.position = new Vector3(-6f, 0f, 6f);
        // The biome's danger, off to the side: the Shore's water, the Alpine's wind, the Mesa's sun, the Caldera's lava,
        // the Peak's fog sphere closing in (the side lies outside it) and the Roots' fog a metre above the ground.
        var at = new Vector3(12f, 0f, -10f);
        var area = new Bounds(at, new Vector3(8f, 4f, 8f));
        var danger = new GameObject("Danger_" + seg.biome);
        danger.transform.SetParent(seg.segmentParent.transform, false);
        danger.transform.position = at;
        switch (seg.biome)
        {
            case Biome.BiomeType.Shore: danger.AddComponent<WaterZone>().zoneBounds = area; break;
            case Biome.BiomeType.Alpine:
                var wind = danger.AddComponent<WindChillZone>();
                wind.windZoneBounds = area; wind.windActive = true; wind.hasBeenActiveFor = 10f; wind.statusApplicationPerSecond = 0.015f;
                break;
            case Biome.BiomeType.Mesa: var sun = danger.AddComponent<HotSun>(); sun.bounds = area; sun.amount = 0.02f; break;
            case Biome.BiomeType.Volcano:
                var lake = danger.AddComponent<Lava>();   // the lake: once risen, 0.6 m under the ground
                lake.bounds = area; lake.heat = 0.01f; lake.height = 2f;
                // The lake starts 100 m down and reaches its top of −0.6 only after rising 99.4 m.
                danger.transform.position = at + Vector3.down * 100f;
                var rising = danger.AddComponent<LavaRising>();
                rising.lava = danger.transform; rising.started = true; rising.speed = 1f; rising.top = -0.6f;
                var pool = new GameObject("LavaPool").AddComponent<Lava>();   // in its middle, lava up to the ground
                pool.transform.SetParent(seg.segmentParent.transform, false);
                pool.transform.position = at;
                pool.bounds = new Bounds(at, new Vector3(2.5f, 4f, 2.5f)); pool.heat = 0.02f; pool.height = 1f;
                break;
            case Biome.BiomeType.Peak: var sphere = danger.AddComponent<FogSphere>(); sphere.ENABLE = 1f; sphere.currentSize = 12f; break;
            case Biome.BiomeType.Roots: danger.AddComponent<Fog>().amount = 0.01f; danger.transform.position = at + Vector3.up; break;
        }

        // The items are DontDestroyOnLoad, so they outlive the scene. A later BuildLevel keeps
        // them instead of registering ids 0–7 a second time.
        if (SingletonAsset<ItemDatabase>.Instance.itemLookup.Count > 0) return;
        Food(MakeItem(0, "Apple"), 0.15f).gameObject.AddComponent<Action_Consume>().OnConsumed = true;
        Food(MakeItem(1, "Berry"), 0.08f).gameObject.AddComponent<Action_Consume>().OnConsumed = true;
        Item mushroom = Food(MakeItem(2, "Mushroom"), 0.1f);
        mushroom.gameObject.AddComponent<Action_Consume>().OnConsumed = true;
        var poison = mushroom.gameObject.AddComponent<Action_ModifyStatus>();
        poison.statusType = CharacterAfflictions.STATUSTYPE.Poison; poison.changeAmount = 0.1f; poison.OnConsumed = true;
        Item trail = Food(MakeItem(3, "Trail Mix"), 0.1f);
        trail.totalUses = 3;
        var bites = trail.gameObject.AddComponent<Action_ReduceUses>();
        bites.OnCastFinished = true; bites.consumeOnFullyUsed = true;   // eaten up with the last bite, as in PEAK
        Food(MakeItem(4, "Marshmallow"), 0.1f).gameObject.AddComponent<Action_Consume>().OnConsumed = true;
        MakeItem(5, "Compass");
        MakeItem(6, "Flare");
        MakeItem(7, "Coconut");
    }

    static Item MakeItem(ushort id, string name)
    {
        var go = new GameObject(name);
        // The prefab stays inactive. Screen lists only items active in the hierarchy, so database
        // entries never show as items in the world.
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
        Item item = go.AddComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = name;
        PeakHost.RegisterItem(item);
        return item;
    }

    static Item Food(Item item, float hunger)
    {
        var eat = item.gameObject.AddComponent<Action_RestoreHunger>();
        eat.restorationAmount = hunger;
        eat.OnConsumed = true;
        item.UIData.hasMainInteract = true;   // eaten with the primary use
        return item;
    }

    /// <summary>Lets that many seconds pass, 60 frames a second.</summary>
    public static void Wait(float seconds) => UnityHost.Run(seconds);

    /// <summary>One of the player's actions; false for quit.</summary>
    public static bool Do(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        // This is everything after the action word with inner spaces kept. For example, "take
        // Trail Mix" gives "Trail Mix".
        string rest = line.Trim().Substring(w[0].Length).Trim();
        // Parsing uses the invariant culture, so "0.5" reads the same under a decimal-comma
        // locale. A missing argument throws.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "quit": return false;
            case "wait": Wait(F(1)); break;
            // Press and release each get their own frame, so both the down and the up edge are
            // seen.
            case "key": { Key k = Enum.Parse<Key>(w[1], true); UnityHost.Press(k); UnityHost.Step(); UnityHost.Release(k); UnityHost.Step(); break; }
            case "hold": { Key k = Enum.Parse<Key>(w[1], true); UnityHost.Press(k); Wait(F(2)); UnityHost.Release(k); UnityHost.Step(); break; }
            case "press": UnityHost.Press(Enum.Parse<Key>(w[1], true)); UnityHost.Step(); break;
            case "release": UnityHost.Release(Enum.Parse<Key>(w[1], true)); UnityHost.Step(); break;
            case "pad": UnityHost.PressPad(w[1]); Wait(F(2)); UnityHost.ReleasePad(w[1]); UnityHost.Step(); break;
            case "mouse": UnityHost.MoveMouse(new Vector2(F(1), F(2))); UnityHost.Step(); break;
            case "stick": UnityHost.SetStick(w[1], new Vector2(F(2), F(3))); UnityHost.Step(); break;
            case "aim": PeakHost.Aim(Me, new Vector3(F(1), F(2), F(3))); UnityHost.Step(); break;
            case "walk": Walk(new Vector3(F(1), Me.transform.position.y, F(2))); break;
            case "climb": Climb(); break;
            case "click": UnityHost.Click(rest); UnityHost.Step(); break;
            case "type": UnityHost.Type(rest); UnityHost.Step(); break;
            case "take": Take(rest); break;
            case "use": PeakHost.HoldUse(Me, w[1] == "primary", true); Wait(F(2)); PeakHost.HoldUse(Me, w[1] == "primary", false); UnityHost.Step(); break;
            case "reach": Me.data.isReaching = true; Wait(F(1)); Me.data.isReaching = false; UnityHost.Step(); break;
            case "throw": if (!PeakHost.Throw(Me, F(1))) Out.WriteLine("? nothing to throw"); UnityHost.Step(); break;
            case "stash": if (!PeakHost.Stash(Me)) Out.WriteLine("? nothing to stash, or your backpack is full"); UnityHost.Step(); break;
            case "interact": PeakHost.Interact(Me, F(1)); Wait(F(1)); break;
            case "emote": PeakHost.Emote(Me, rest); UnityHost.Step(); break;
            case "light": PeakHost.LightNearestCampfire(Me.transform.position); UnityHost.Step(); break;
            case "summit": PeakHost.ReachSummit(Me); UnityHost.Step(); break;
            // Only a third word of exactly "nomod" leaves the mod's properties off.
            case "join": Join(w[1], w.Length > 2 && w[2] == "nomod"); break;
            case "leave": Leave(w[1]); break;
            case "pass-out": PeakHost.PassOut(Me); UnityHost.Step(); break;
            case "die": PeakHost.Die(Me); UnityHost.Step(); break;
            case "revive": PeakHost.Revive(Me); UnityHost.Step(); break;
            case "night": PeakHost.SetNight(true); UnityHost.Step(); break;
            case "day": PeakHost.SetNight(false); UnityHost.Step(); break;
            case "scene": Scene(rest); break;
            // The value is the rest of the line after the entry. For example, "set General.Size
            // 1.5" gives "1.5".
            case "set": Set(w[1], rest.Substring(w[1].Length).Trim()); break;
            case "screen": Screen(); break;
            default: Out.WriteLine("? unknown action: " + w[0]); break;
        }
        return true;
    }

    // Walks at 4 m/s, frame by frame, standing on whatever ground is under you (on top of the rock once over it).
    // As in PEAK, climbing up costs stamina (0.05 a metre) and a drop of more than 2 m hurts (0.05 Injury a metre past that).
    static void Walk(Vector3 to)
    {
        Vector3 d;
        while ((d = new Vector3(to.x - Me.transform.position.x, 0f, to.z - Me.transform.position.z)).magnitude > 0.05f)
        {
            // Each step is capped at the distance left, so the last step lands within the 0.05 m
            // stop radius and never overshoots. Height is left out of d and taken from the ground.
            Vector3 at = Me.transform.position + d.normalized * Mathf.Min(d.magnitude, 4f * UnityHost.FrameTime);
            // If no terrain lies under the point, you keep your current height.
            if (Ground(at, out RaycastHit ground)) at.y = ground.point.y;
            float rise = at.y - Me.transform.position.y;
            CharacterAfflictions you = Me.refs.afflictions;
            // The cost is per frame, so only a step onto higher terrain counts; a walk step is at
            // most 4/60 ≈ 0.067 m. Stepping up onto the 8 m rock costs 8 × 0.05 = 0.4 stamina, and
            // walking off its top costs (8 − 2) × 0.05 = 0.3 Injury.
            if (rise > 0.5f) Me.AddStamina(-rise * 0.05f);
            else if (rise < -2f) you.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, you.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) + (-rise - 2f) * 0.05f, true);
            Me.transform.position = at;
            UnityHost.Step();
        }
    }

    // Climbs the rope or vine whose foot you stand by, as PEAK's rope and vine climbing does: while on it your data holds it (and
    // a rope the way its face looks out); you go up 1.5 m/s at walk's cost for rising (0.05 stamina a metre) until the rock just
    // behind it is no higher than your feet, then let go and stand on the top a metre in from the edge.
    static void Climb()
    {
        Component hold = null;
        // The last holder within 1.2 m wins, not the nearest one.
        foreach (Component h in UnityEngine.Object.FindObjectsByType<Rope>(FindObjectsSortMode.None).Concat<Component>(UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None)))
            if (Vector3.Distance(h.transform.position, Me.transform.position) < 1.2f) hold = h;
        if (hold == null) { Out.WriteLine("? no rope or vine here"); return; }
        Vector3 normal = hold.transform.forward;   // out of the face
        Me.transform.position = hold.transform.position;
        // While climbing, you face into the rock.
        Me.data.lookDirection = Me.data.lookDirection_Flat = -normal;
        Me.data.heldRope = hold as Rope; Me.data.isRopeClimbing = Me.data.heldRope != null; Me.data.ropeClimbWorldNormal = normal;
        Me.data.heldVine = hold as JungleVine; Me.data.isVineClimbing = Me.data.heldVine != null;
        // The probe is 0.6 m behind the holder, inside the rock. The climb ends when the rock top
        // is no longer above your feet, or when the probe hits no terrain at all.
        while (Ground(Me.transform.position - normal * 0.6f, out RaycastHit rock) && rock.point.y > Me.transform.position.y)
        {
            // The last step is clamped so your feet end exactly on the top. For the 8 m rock at
            // 1.5 m/s this takes about 5.3 s (some 320 frames) and 0.4 stamina.
            float up = Mathf.Min(1.5f * UnityHost.FrameTime, rock.point.y - Me.transform.position.y);
            Me.AddStamina(-up * 0.05f);
            Me.transform.position += Vector3.up * up;
            UnityHost.Step();
        }
        // The hold is released before you are moved onto the top.
        Me.data.isRopeClimbing = Me.data.isVineClimbing = false;
        Me.data.heldRope = null; Me.data.heldVine = null;
        // From the rope at x = −3.7 with normal +x, this puts you at x = −5.0, a metre in from the
        // rock's edge at x = −4. The vine works the same way along z.
        Me.transform.position -= normal * 1.3f;
        UnityHost.Step();
    }

    // The terrain under a point (the rock's top, a block's or the ground).
    static bool Ground(Vector3 at, out RaycastHit hit) =>
        Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out hit, 200f, LayerMask.GetMask("Terrain"), QueryTriggerInteraction.Ignore);

    static void Take(string name)
    {
        // An exact name match is tried first, then a substring. "apple" finds Apple exactly, and
        // "mix" finds Trail Mix. A null item name falls back to the GameObject's name.
        Item prefab = SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
            .FirstOrDefault(i => i != null && (i.UIData.itemName ?? i.name).Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
            .FirstOrDefault(i => i != null && (i.UIData.itemName ?? i.name).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        if (prefab == null) { Out.WriteLine("? no item called " + name); return; }
        if (PeakHost.GiveItem(Me, prefab.itemID) == null) Out.WriteLine("? no room in your pockets for " + name);
        UnityHost.Step();
    }

    // A remote player joins beside you: with PeakCats they advertise what a new install does, the mod and its version (as ours does).
    static void Join(string nick, bool nomod)
    {
        Hashtable props = null;
        if (!nomod)
        {
            props = new Hashtable();
            // These copy whatever the local player carries under these keys. The remote player
            // then advertises the same values as the local install.
            foreach (string key in new[] { "PeakCats", "PeakCatsVer" }) props[key] = PhotonNetwork.LocalPlayer.CustomProperties[key];
        }
        var p = PhotonHost.AddRemotePlayer(nick, props);
        PeakHost.SpawnCharacter(nick, Me.transform.position + new Vector3(2f, 0f, 0f), p);
        UnityHost.Step();
    }

    static void Leave(string nick)
    {
        // Your own player is excluded, so "leave" cannot remove you.
        var p = PhotonNetwork.PlayerList.FirstOrDefault(x => x.NickName == nick && !x.IsLocal);
        if (p == null) { Out.WriteLine("? nobody called " + nick); return; }
        // The loop runs over a copy, so it still holds if destroying a character changes the list.
        foreach (Character c in Character.AllCharacters.ToList())
            if (c != null && c.photonView.Owner == p) UnityEngine.Object.Destroy(c.gameObject);
        PhotonHost.RemovePlayer(p);
        UnityHost.Step();
    }

    // A configuration manager's edit: the plug-in's config entry SECTION.KEY takes the value (its SettingChanged fires).
    static void Set(string entry, string value)
    {
        int dot = entry.IndexOf('.');
        // The entry splits at the first dot: "A.B.C" becomes section "A", key "B.C". An entry with
        // no dot, or one starting with a dot, finds no setting.
        var setting = dot > 0 ? ((BaseUnityPlugin)Plugin).Config[entry.Substring(0, dot), entry.Substring(dot + 1)] : null;
        if (setting == null) { Out.WriteLine("? no setting " + entry); return; }
        setting.SetSerializedValue(value);
        UnityHost.Step();
    }

    // A new scene; a level gets its world and your scout again.
    static void Scene(string name)
    {
        if (name.StartsWith("Level_"))
        {
            BuildLevel(name);
            PeakHost.SpawnCharacter("Player", Vector3.zero);
        }
        else UnityHost.LoadScene(name);
        UnityHost.Step();
    }

    /// <summary>The last frame's on-screen controls, the name plates, the end screen's scout windows, the HUD's cat bars and your own
    /// status; the things around you; the sounds played since the last look and the loops playing.</summary>
    public static void Screen()
    {
        foreach (var c in UnityHost.Controls)
            if (!string.IsNullOrEmpty(c.Text) || c.Kind == "TextField")
                Out.WriteLine($"  [{c.Kind}] {c.Text?.Replace("\n", " | ")} at ({c.Rect.center.x:F0}, {UnityEngine.Screen.height - c.Rect.center.y:F0})");
        foreach (UIPlayerNames names in UnityEngine.Object.FindObjectsByType<UIPlayerNames>(FindObjectsSortMode.None))
            foreach (PlayerName plate in names.playerNameText)
                if (plate != null && plate.text != null) Out.WriteLine("  [Name] " + plate.text.text);
        foreach (EndScreenScoutWindow w in UnityEngine.Object.FindObjectsByType<EndScreenScoutWindow>(FindObjectsSortMode.None))
            if (w.scoutName != null) Out.WriteLine("  [Results] " + w.scoutName.text.Replace("\n", " | "));
        Transform bars = GUIManager.instance != null ? GUIManager.instance.hudCanvas.transform.Find("PeakCatsBars") : null;
        if (bars != null)
            foreach (Transform bar in bars)
                if (bar.gameObject.activeInHierarchy)
                    Out.WriteLine($"  [Bar] at ({bar.position.x:F0}, {bar.position.y:F0}): " + string.Join(" ", bar.GetComponentsInChildren<RectTransform>()
                        .Where(r => r.GetComponent<UnityEngine.UI.Image>() != null && r.sizeDelta.x > 0.5f).Select(r => $"{r.name} {r.sizeDelta.x:F0}px")));
        if (Me != null)
        {
            CharacterAfflictions you = Me.refs.afflictions;
            Out.WriteLine($"  [You] stamina {Me.data.currentStamina:F3}" + string.Concat(Enum.GetValues<CharacterAfflictions.STATUSTYPE>()
                .Where(t => you.GetCurrentStatus(t) != 0f).Select(t => $", {t} {you.GetCurrentStatus(t):F3}")));
        }
        foreach (Item item in Item.ALL_ITEMS.Where(i => i != null && i.gameObject.activeInHierarchy))
            Out.WriteLine($"  [Item] {item.GetItemName()} at {At(item.transform.position)}"
                + (item.itemState == ItemState.Held && item.holderCharacter != null ? ", held by " + item.holderCharacter.characterName : ""));
        foreach (MonoBehaviour thing in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            if (thing is IInteractibleConstant i)
                Out.WriteLine($"  [Thing] {i.GetName()} at {At(i.Center())}" + (i.IsInteractible(Me) ? ": " + i.GetInteractionText() : ""));
            else if (thing is Luggage)
                Out.WriteLine($"  [Thing] {thing.name} at {At(thing.transform.position)}");
        foreach (UnityHost.OneShot shot in UnityHost.OneShots)
            Out.WriteLine($"  [Sound] {shot.Clip.name} at {At(shot.Source.transform.position)}, volume {shot.Volume:F2}, pitch {shot.Pitch:F2}");
        // Cleared so the next look reports only sounds played after this one.
        UnityHost.OneShots.Clear();
        foreach (AudioSource loop in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            if (loop.loop && loop.isPlaying)
                Out.WriteLine($"  [Sound] {loop.clip.name} looping at {At(loop.transform.position)}, volume {loop.volume:F2}, pitch {loop.pitch:F2}");
    }

    /// <summary>
    /// Invariant formatting keeps the decimal point the same on every locale.
    /// </summary>
    static string At(Vector3 p) => FormattableString.Invariant($"({p.x:F1}, {p.y:F1}, {p.z:F1})");
}
