// Stand-in for PEAK's Item (with ItemState, ItemComponent, ItemPhysicsSyncer, ItemCooking and Backpack).
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

/// <summary>An item in the world: on the ground, in a character's hands, or in a backpack.
/// Its state is in data (ItemInstanceData); the prefab's own settings are plain fields.</summary>
public class Item : MonoBehaviourPun
{
    [Flags]
    public enum ItemTags
    {
        None = 0,
        PersistentScene = 1,
        PersistentServer = 2
    }

    /// <summary>What the HUD shows for the item and what the player may do with it.</summary>
    [Serializable]
    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
        public float iconScaleOffset = 1f;
        public string mainInteractPrompt;
        public string secondaryInteractPrompt;
        public string scrollInteractPrompt;
        public bool hasMainInteract;
        public bool hasSecondInteract;
        public bool canDrop = true;
        public bool canPocket = true;
        public bool canBackpack = true;
        public bool canThrow = true;
    }

    public const string PROPERTY_INTERACTABLE = "_Interactable";
    public static List<Item> ALL_ITEMS = new List<Item>();

    // The prefab's settings.
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    public float mass = 1f;
    public int carryWeight = 1;
    public int totalUses = -1;
    public float usingTimePrimary;
    public bool showUseProgress;
    public bool rightHandOnly;
    public float throwForceMultiplier = 1f;
    public Vector3 defaultPos;
    public Vector3 defaultForward = Vector3.forward;
    public Renderer[] addtlRenderers;

    // The instance's state (a clone starts without data, as ItemInstanceData is not serialized).
    [NonSerialized] public ItemInstanceData data;
    public ItemState itemState;
    public Character holderCharacter;
    public Rigidbody rig;
    public float lastThrownTime;
    public float lastThrownAmount;
    public float overrideProgress;
    public bool overrideForceProgress;
    internal int forceSyncFrames;

    // Raised by the holder's CharacterItems as the player uses the item, and when the state changes.
    [NonSerialized] public Action OnPrimaryFinishedCast;
    [NonSerialized] public Action OnPrimaryCancelled;
    [NonSerialized] public Action OnSecondaryFinishedCast;
    [NonSerialized] public Action<ItemState> OnStateChange;

    public int CarryWeight => carryWeight;

    protected virtual void Awake()
    {
        ALL_ITEMS.Add(this);
        rig = GetComponent<Rigidbody>();
        if (rig == null) rig = gameObject.AddComponent<Rigidbody>();
        rig.mass = mass;
        OnPrimaryFinishedCast += Eat;
    }

    // Eating: when the holder's primary use of an item with Action_Consume finishes, its hunger and status actions act
    // on the holder, and the item is used up.
    private void Eat()
    {
        Character eater = holderCharacter;
        if (eater == null || GetComponent<Action_Consume>() == null) return;
        CharacterAfflictions statuses = eater.refs.afflictions;
        foreach (Action_RestoreHunger food in GetComponents<Action_RestoreHunger>())
            statuses.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, food.restorationAmount);
        foreach (Action_ModifyStatus change in GetComponents<Action_ModifyStatus>())
            statuses.SetStatus(change.statusType, statuses.GetCurrentStatus(change.statusType) + change.changeAmount, true);
        StartCoroutine(ConsumeDelayed(false));
    }

    protected virtual void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
    }

    public virtual bool CanUsePrimary() => UIData.hasMainInteract;
    public virtual bool CanUseSecondary() => UIData.hasSecondInteract;
    public virtual bool IsInteractible(Character interactor) => itemState == ItemState.Ground;

    public string GetItemName(ItemInstanceData data = null) => UIData.itemName;

    public static bool TryGetItemFromCollider(Collider c, out Item item)
    {
        item = c.GetComponentInParent<Item>();
        return item != null;
    }

    /// <summary>The entry of the item's data under that key, created when it is not there yet.</summary>
    public T GetData<T>(DataEntryKey key) where T : DataEntry, new()
    {
        if (data == null) data = new ItemInstanceData(Guid.NewGuid());
        if (!data.TryGetDataEntry(key, out T entry)) entry = data.RegisterNewEntry<T>(key);
        return entry;
    }

    /// <summary>Asks the physics syncer to send for that many frames (nothing is sent in one process).</summary>
    public void ForceSyncForFrames(int frames)
    {
        forceSyncFrames = frames;
    }

    /// <summary>Makes the item food: consumed when its use finishes, easing hunger.</summary>
    public void AddDefaultFoodScripts()
    {
        gameObject.AddComponent<Action_Consume>().OnCastFinished = true;
        Action_ModifyStatus hunger = gameObject.AddComponent<Action_ModifyStatus>();
        hunger.OnCastFinished = true;
        hunger.statusType = CharacterAfflictions.STATUSTYPE.Hunger;
        hunger.changeAmount = -0.1f;
    }

    /// <summary>Uses the item up a frame later: out of its holder's hands and slot, or off the ground.</summary>
    public IEnumerator ConsumeDelayed(bool ignoreActions)
    {
        yield return null;
        Character holder = holderCharacter;
        if (holder != null && holder.data.currentItem == this)
        {
            holder.player.EmptySlot(holder.refs.items.currentSelectedSlot, true);
            holder.refs.items.EquipSlot(Optionable<byte>.None);
        }
        else
        {
            PhotonNetwork.Destroy(gameObject);
        }
    }

    /// <summary>The character picks the item up: it goes into a free pocket (or, if it can't be pocketed
    /// or the pockets are full, into the hands-only slot), leaves the ground, and is equipped.</summary>
    public void RequestPickup(PhotonView characterView)
    {
        Character character = characterView.GetComponent<Character>();
        Player player = character.player;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return;
        ItemInstanceData instanceData = data ?? new ItemInstanceData(Guid.NewGuid());
        ItemSlot slot = null;
        if (!UIData.canPocket || !player.AddItem(itemID, instanceData, out slot))
        {
            if (!player.tempFullSlot.IsEmpty()) return;
            slot = player.tempFullSlot;
            slot.SetItem(prefab, instanceData);
        }
        PhotonNetwork.Destroy(gameObject);
        character.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        foreach (ItemComponent component in GetComponents<ItemComponent>())
            component.OnInstanceDataSet();
    }

    [PunRPC]
    public void SetKinematicRPC(bool kinematic, Vector3 position, Quaternion rotation)
    {
        rig.isKinematic = kinematic;
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>One use less (ItemUses starts at totalUses; -1 means unlimited).</summary>
    [PunRPC]
    public void ReduceUsesRPC()
    {
        OptionableIntItemData uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = totalUses;
        }
        if (uses.Value > 0) uses.Value--;
    }

    /// <summary>Moves the item to another state (held by holder, or on the ground) and says so.</summary>
    internal void SetState(ItemState state, Character holder)
    {
        itemState = state;
        holderCharacter = holder;
        rig.isKinematic = state != ItemState.Ground;
        OnStateChange?.Invoke(state);
    }
}

/// <summary>A behaviour on an item that is told when the item's data is set.</summary>
public abstract class ItemComponent : MonoBehaviourPunCallbacks
{
    public Item item;

    public Character holderCharacter => item.holderCharacter;

    public virtual void Awake()
    {
        item = GetComponent<Item>();
    }

    public abstract void OnInstanceDataSet();
}

/// <summary>Sends an item's physics state to the others. Nothing is sent or received in one process.</summary>
public class ItemPhysicsSyncer : MonoBehaviour
{
    public bool shouldSync = true;

    public virtual float maxAngleChangePerSecond => 180f;

    public virtual bool ShouldSendData() => shouldSync;

    /// <summary>Forgets the last state received from the owner (none is received in one process).</summary>
    public void ResetRecievedData()
    {
    }
}

public class ItemCooking : MonoBehaviour
{
    public bool disableCooking;
}

public class Backpack : Item
{
}
