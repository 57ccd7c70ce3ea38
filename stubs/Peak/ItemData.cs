// Stand-in for PEAK's item data: ItemInstanceData and its entries, item slots, and the item database.
using System;
using System.Collections.Generic;
using Zorro.Core;

/// <summary>The key of an entry in an item's data. Byte-sized: the plug-in also uses its own keys (200 and up).</summary>
public enum DataEntryKey : byte
{
    ItemUses = 1,
    BackpackItems = 2
}

/// <summary>One value in an item's data.</summary>
public abstract class DataEntry
{
}

public class IntItemData : DataEntry
{
    public int Value;
}

public class FloatItemData : DataEntry
{
    public float Value;
}

public class OptionableIntItemData : DataEntry
{
    public bool HasData;
    public int Value;
}

/// <summary>What a backpack holds: its own item slots.</summary>
public class BackpackData : DataEntry
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
}

/// <summary>The state of one item instance (synced with it over the network): entries by key.</summary>
public class ItemInstanceData
{
    public Guid guid;
    public readonly Dictionary<DataEntryKey, DataEntry> entries = new Dictionary<DataEntryKey, DataEntry>();

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool HasData(DataEntryKey key) => entries.ContainsKey(key);

    public void RegisterEntry(DataEntryKey key, DataEntry value)
    {
        entries[key] = value;
    }

    public T RegisterNewEntry<T>(DataEntryKey dataEntryKey) where T : DataEntry, new()
    {
        T entry = new T();
        entries[dataEntryKey] = entry;
        return entry;
    }

    public bool TryGetDataEntry<T>(DataEntryKey dataEntryKey, out T dataEntryValue) where T : DataEntry
    {
        dataEntryValue = entries.TryGetValue(dataEntryKey, out DataEntry entry) ? entry as T : null;
        return dataEntryValue != null;
    }
}

/// <summary>Every ItemInstanceData of the session, by guid.</summary>
public class ItemInstanceDataHandler : UnityEngine.MonoBehaviour
{
    internal static readonly Dictionary<Guid, ItemInstanceData> instances = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData)
    {
        instances[instanceData.guid] = instanceData;
    }
}

/// <summary>One slot of a player's inventory: an item prefab and the data of the item in it.</summary>
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

/// <summary>The slot a backpack is worn in; the backpack's contents are in its data (BackpackItems).</summary>
public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID)
    {
    }
}

/// <summary>Every item prefab of the game, by item id (SingletonAsset&lt;ItemDatabase&gt;.Instance).</summary>
public class ItemDatabase : UnityEngine.ScriptableObject
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        return SingletonAsset<ItemDatabase>.Instance.itemLookup.TryGetValue(itemID, out item);
    }
}
