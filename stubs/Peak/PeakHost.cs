// Host-only side of the PEAK stand-in: what the game itself would do for the plug-in (building scouts and the HUD,
// the player's item use and interaction, passing out, night, the summit). src/ never calls this; the example and tests do.
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;

public static class PeakHost
{
    /// <summary>The name of CharacterInput.action_unselectSlot, for UnityHost.PressAction.</summary>
    public const string UnselectSlotAction = "UnselectSlot";

    /// <summary>Starts over: no characters, items, luggage, spawn points, lava or game singletons, an empty item
    /// database and the default ascent.</summary>
    public static void Reset()
    {
        Character.localCharacter = null;
        Character.AllCharacters.Clear();
        Item.ALL_ITEMS.Clear();
        Luggage.ALL_LUGGAGE.Clear();
        SpawnPoint.allSpawnPoints.Clear();
        LavaRising.ALL_LAVA.Clear();
        DayNightManager.instance = null;
        GUIManager.instance = null;
        MainCamera.instance = null;
        SFX_Player.instance = null;
        Interaction.instance = null;
        WindChillZone.instance = null;
        CharacterInput.action_unselectSlot = null;
        SingletonAsset<ItemDatabase>.instance = null;
        ItemInstanceDataHandler.instances.Clear();
        Ascents.hungerRateMultiplier = 1f;
        Ascents.isNightCold = false;
        Ascents.nightColdRate = 0.001f;
    }

    /// <summary>Puts an item prefab into the item database under its itemID, and into Photon's prefab pool
    /// under its object's name (as the game has its own items).</summary>
    public static void RegisterItem(Item prefab)
    {
        SingletonAsset<ItemDatabase>.Instance.itemLookup[prefab.itemID] = prefab;
        PhotonHost.RegisterPrefab(prefab.gameObject.name, prefab.gameObject);
    }

    /// <summary>The game's systems and HUD: DayNightManager (with a sun), MainCamera, GUIManager with a HUD canvas
    /// and a stamina bar (one BarAffliction per status), SFX_Player, Interaction, UIPlayerNames and
    /// MountainProgressHandler.</summary>
    public static void BuildGameSystems()
    {
        GameObject sun = new GameObject("Sun");
        Light light = sun.AddComponent<Light>();
        light.intensity = DaySun;
        sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        new GameObject("DayNightManager").AddComponent<DayNightManager>().sun = light;

        GameObject camera = new GameObject("MainCamera");
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCamera>();

        GameObject canvas = new GameObject("HUD", typeof(RectTransform));
        GUIManager gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        gui.hudCanvas = canvas.AddComponent<Canvas>();
        GameObject barGo = new GameObject("Bar", typeof(RectTransform));
        barGo.transform.SetParent(canvas.transform, false);
        StaminaBar bar = barGo.AddComponent<StaminaBar>();
        bar.staminaBar = new GameObject("StaminaBar", typeof(RectTransform)).GetComponent<RectTransform>();
        bar.staminaBar.SetParent(barGo.transform, false);
        GameObject fill = new GameObject("Fill", typeof(RectTransform));
        fill.transform.SetParent(bar.staminaBar, false);
        fill.AddComponent<Image>();
        List<BarAffliction> segments = new List<BarAffliction>();
        foreach (CharacterAfflictions.STATUSTYPE type in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            GameObject segment = new GameObject("Bar_" + type, typeof(RectTransform));
            segment.transform.SetParent(barGo.transform, false);
            segment.AddComponent<Image>();
            BarAffliction affliction = segment.AddComponent<BarAffliction>();
            affliction.afflictionType = type;
            affliction.rtf = segment.GetComponent<RectTransform>();
            segments.Add(affliction);
        }
        bar.afflictions = segments.ToArray();
        gui.bar = bar;

        new GameObject("SFX_Player").AddComponent<SFX_Player>();
        new GameObject("Interaction").AddComponent<Interaction>();
        new GameObject("UIPlayerNames").AddComponent<UIPlayerNames>();
        new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>();
    }

    /// <summary>Adds a segment of that biome to the level's MapHandler (made when there is none), with its
    /// parent object and a campfire at campfirePosition.</summary>
    public static MapHandler.MapSegment AddMapSegment(Biome.BiomeType biome, Vector3 campfirePosition)
    {
        MapHandler map = UnityEngine.Object.FindAnyObjectByType<MapHandler>();
        if (map == null) map = new GameObject("MapHandler").AddComponent<MapHandler>();
        GameObject parent = new GameObject("Segment_" + biome);
        GameObject campfire = new GameObject("Campfire");
        campfire.transform.SetParent(parent.transform, false);
        campfire.transform.position = campfirePosition;
        campfire.AddComponent<Campfire>();
        MapHandler.MapSegment segment = new MapHandler.MapSegment { biome = biome, segmentParent = parent, segmentCampfire = campfire };
        MapHandler.MapSegment[] segments = new MapHandler.MapSegment[map.segments.Length + 1];
        map.segments.CopyTo(segments, 0);
        segments[map.segments.Length] = segment;
        map.segments = segments;
        return segment;
    }

    /// <summary>A scout standing at position, its view owned by owner (this client when null). The first scout of
    /// this client becomes Character.localCharacter. It gets a body of kinematic parts, a name plate when there are
    /// UIPlayerNames, and (for the local one) CharacterInput.action_unselectSlot, bound to Tab and D-pad down.</summary>
    public static Character SpawnCharacter(string name, Vector3 position, Photon.Realtime.Player owner = null)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer("Character");
        PhotonHost.AssignView(go.AddComponent<PhotonView>(), owner);
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = Vector3.up * 0.9f;
        body.height = 1.8f;
        body.radius = 0.3f;

        CharacterData data = go.AddComponent<CharacterData>();
        Character c = go.AddComponent<Character>();
        c.data = data;
        c.input = go.AddComponent<CharacterInput>();
        c.player = go.AddComponent<Player>();
        c.refs.items = go.AddComponent<CharacterItems>();
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.afflictions.character = c;
        c.refs.grabbing = go.AddComponent<CharacterGrabbing>();
        c.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
        go.AddComponent<CharacterAnimations>();
        go.AddComponent<CharacterStats>().character = c;
        CharacterInteractible interactible = go.AddComponent<CharacterInteractible>();
        interactible.character = c;

        AddBodypart(c, BodypartType.Torso, new Vector3(0f, 1.2f, 0f));
        AddBodypart(c, BodypartType.Arm_L, new Vector3(-0.3f, 1.3f, 0f));
        AddBodypart(c, BodypartType.Arm_R, new Vector3(0.3f, 1.3f, 0f));
        AddBodypart(c, BodypartType.Hand_L, new Vector3(-0.35f, 1.0f, 0.2f));
        AddBodypart(c, BodypartType.Hand_R, new Vector3(0.35f, 1.0f, 0.2f));
        AddBodypart(c, BodypartType.Foot_L, new Vector3(-0.15f, 0.05f, 0f));
        AddBodypart(c, BodypartType.Foot_R, new Vector3(0.15f, 0.05f, 0f));

        bool local = owner == null || owner.IsLocal;
        if (local && Character.localCharacter == null)
        {
            Character.localCharacter = c;
            if (CharacterInput.action_unselectSlot == null)   // the game binds it to Tab and D-pad down
                CharacterInput.action_unselectSlot = new InputAction(UnselectSlotAction).AddBinding("<Keyboard>/tab").AddBinding("<Gamepad>/dpad/down");
        }

        UIPlayerNames names = UnityEngine.Object.FindAnyObjectByType<UIPlayerNames>();
        if (names != null)
        {
            GameObject plateGo = new GameObject("PlayerName_" + name);
            plateGo.transform.SetParent(names.transform, false);
            PlayerName plate = plateGo.AddComponent<PlayerName>();
            plate.characterInteractable = interactible;
            plate.text = plateGo.AddComponent<TextMeshProUGUI>();
            PlayerName[] plates = new PlayerName[names.playerNameText.Length + 1];
            names.playerNameText.CopyTo(plates, 0);
            plates[names.playerNameText.Length] = plate;
            names.playerNameText = plates;
        }
        return c;
    }

    private static void AddBodypart(Character c, BodypartType type, Vector3 localPosition)
    {
        GameObject part = new GameObject(type.ToString());
        part.layer = c.gameObject.layer;
        part.transform.SetParent(c.transform, false);
        part.transform.localPosition = localPosition;
        part.AddComponent<Rigidbody>().isKinematic = true;
        part.AddComponent<SphereCollider>().radius = 0.08f;
        c.refs.ragdoll.partDict[type] = part.AddComponent<Bodypart>();
    }

    /// <summary>The character looks at point (the main camera follows the local character's look).</summary>
    public static void Aim(Character c, Vector3 point)
    {
        Vector3 look = point - c.Head;
        if (look.sqrMagnitude < 0.0001f) return;
        c.data.lookDirection = look.normalized;
        Vector3 flat = new Vector3(look.x, 0f, look.z);
        if (flat.sqrMagnitude > 0.0001f) c.data.lookDirection_Flat = flat.normalized;
    }

    /// <summary>A new item of the database (new data) into the character's hands: into a free pocket, or the
    /// hands-only slot, and equipped. Returns the held item, or null when there is no room or no such item.</summary>
    public static Item GiveItem(Character c, ushort itemID)
    {
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return null;
        ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        ItemSlot slot = null;
        if (!prefab.UIData.canPocket || !c.player.AddItem(itemID, data, out slot))
        {
            if (!c.player.tempFullSlot.IsEmpty()) return null;
            slot = c.player.tempFullSlot;
            slot.SetItem(prefab, data);
        }
        c.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        return c.data.currentItem;
    }

    /// <summary>Presses (held = true) or lets go of the primary or secondary use. While it is pressed, the held
    /// item's use casts frame by frame: its OnPrimaryFinishedCast / OnSecondaryFinishedCast after the cast time,
    /// OnPrimaryCancelled when let go (before or after the finish).</summary>
    public static void HoldUse(Character c, bool primary, bool held)
    {
        if (primary) c.input.usePrimaryIsPressed = held;
        else c.input.useSecondaryIsPressed = held;
    }

    /// <summary>Metres a second of a fully charged throw.</summary>
    public const float ThrowSpeed = 15f;

    /// <summary>The game's throw of the held item (one that canThrow), charged to strength (0 to 1): it leaves the hand
    /// along the character's look (DropItemRpc to everyone). Returns false when nothing can be thrown.</summary>
    public static bool Throw(Character c, float strength)
    {
        Item held = c.data.currentItem;
        if (held == null || !held.UIData.canThrow || c.refs.items.currentSelectedSlot.IsNone) return false;
        c.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, strength, c.refs.items.currentSelectedSlot.Value, held.transform.position,
            c.data.lookDirection * (strength * ThrowSpeed), held.transform.rotation, held.data, false);
        return true;
    }

    /// <summary>The held item goes into the backpack the character wears (one is put on when there is none), as the game
    /// keeps it there: only its slot's prefab and data, in the backpack's first free slot. False when nothing is held or it is full.</summary>
    public static bool Stash(Character c)
    {
        Optionable<byte> selected = c.refs.items.currentSelectedSlot;
        if (c.data.currentItem == null || selected.IsNone) return false;
        BackpackSlot back = c.player.backpackSlot;
        if (back.IsEmpty())
        {
            GameObject pack = new GameObject("Backpack");
            pack.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(pack);
            back.SetItem(pack.AddComponent<Backpack>(), new ItemInstanceData(Guid.NewGuid()));
        }
        if (!back.data.TryGetDataEntry(DataEntryKey.BackpackItems, out BackpackData contents))
            contents = back.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackItems);
        ItemSlot free = Array.Find(contents.itemSlots, s => s.IsEmpty());
        if (free == null) return false;
        ItemSlot slot = c.player.GetItemSlot(selected.Value);
        free.SetItem(slot.prefab, c.data.currentItem.data);
        c.player.EmptySlot(selected, false);
        c.refs.items.EquipSlot(Optionable<byte>.None);
        return true;
    }

    /// <summary>Interacts for that many seconds with what the character looks at within 3 m (past the item in its own
    /// hands and anything it cannot interact with): picks up an item,
    /// opens a Luggage, or runs an IInteractibleConstant (Interact, then Interact_CastFinished when seconds reach its
    /// interact time, else CancelCast, then ReleaseInteract). Returns what it interacted with, or null.</summary>
    public static Component Interact(Character c, float seconds)
    {
        RaycastHit[] hits = new RaycastHit[16];
        int count = Physics.SphereCastNonAlloc(c.Head, 0.2f, c.data.lookDirection, hits, 3f, ~0, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, 0, count, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
        for (int i = 0; i < count; i++)
        {
            Collider collider = hits[i].collider;
            if (collider == null || collider.GetComponentInParent<Character>() == c) continue;

            if (Item.TryGetItemFromCollider(collider, out Item item))
            {
                if (item.itemState == ItemState.Held && item.holderCharacter == c) continue;   // the item in your own hands
                if (!item.IsInteractible(c)) continue;
                item.RequestPickup(c.photonView);
                return item;
            }
            Luggage luggage = collider.GetComponentInParent<Luggage>();
            if (luggage != null)
            {
                luggage.IsOpen = true;
                return luggage;
            }
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
                {
                    if (!(behaviour is IInteractibleConstant target)) continue;
                    if (!target.IsInteractible(c)) continue;
                    target.Interact(c);
                    if (seconds >= target.GetInteractTime(c)) target.Interact_CastFinished(c);
                    else target.CancelCast(c);
                    target.ReleaseInteract(c);
                    return behaviour;
                }
            }
        }
        return null;
    }

    /// <summary>The character plays that emote (the RPCA_PlayRemove RPC to everyone).</summary>
    public static void Emote(Character c, string emoteName)
    {
        c.photonView.RPC("RPCA_PlayRemove", RpcTarget.All, emoteName);
    }

    /// <summary>Lights the campfire nearest to position; returns it (null when there is none).</summary>
    public static Campfire LightNearestCampfire(Vector3 position)
    {
        Campfire nearest = null;
        foreach (Campfire fire in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None))
            if (nearest == null || (fire.transform.position - position).sqrMagnitude < (nearest.transform.position - position).sqrMagnitude)
                nearest = fire;
        if (nearest != null) nearest.Light_Rpc(true);
        return nearest;
    }

    /// <summary>The character reaches the summit (CharacterStats.Win), and the end screen opens: one
    /// EndScreenScoutWindow per character, each Init with its character.</summary>
    public static List<EndScreenScoutWindow> ReachSummit(Character c)
    {
        c.GetComponent<CharacterStats>().Win();
        List<EndScreenScoutWindow> windows = new List<EndScreenScoutWindow>();
        GameObject screen = new GameObject("EndScreen");
        foreach (Character scout in Character.AllCharacters)
        {
            GameObject go = new GameObject("EndScreenScoutWindow_" + scout.characterName);
            go.transform.SetParent(screen.transform, false);
            EndScreenScoutWindow window = go.AddComponent<EndScreenScoutWindow>();
            window.scoutName = go.AddComponent<TextMeshProUGUI>();
            window.Init(scout);
            windows.Add(window);
        }
        return windows;
    }

    public static void PassOut(Character c)
    {
        c.data.passedOut = true;
        c.data.fullyPassedOut = true;
    }

    public static void Die(Character c)
    {
        c.data.dead = true;
    }

    /// <summary>Back on its feet: not dead, not passed out.</summary>
    public static void Revive(Character c)
    {
        c.data.dead = false;
        c.data.passedOut = false;
        c.data.fullyPassedOut = false;
    }

    const float DaySun = 10f;   // the sun's intensity by day

    /// <summary>Night (isDay 0, the sun weak) or day (isDay 1, the sun at full strength).</summary>
    public static void SetNight(bool night)
    {
        DayNightManager.instance.isDay = night ? 0f : 1f;
        DayNightManager.instance.sun.intensity = night ? 0f : DaySun;
    }
}
