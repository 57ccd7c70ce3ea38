// Stand-in for PEAK's Player (global namespace, not Photon.Realtime.Player): a player's inventory slots.
using UnityEngine;
using Zorro.Core;

public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    /// <summary>The hands-only slot: an item held when it can't go into a pocket.</summary>
    public ItemSlot tempFullSlot = new ItemSlot(250);

    /// <summary>Puts the database's prefab of that item, with that data, into the first empty pocket.
    /// False when the item is unknown or every pocket is full.</summary>
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        foreach (ItemSlot pocket in itemSlots)
        {
            if (!pocket.IsEmpty()) continue;
            pocket.SetItem(prefab, instanceData);
            slot = pocket;
            return true;
        }
        return false;
    }

    /// <summary>The pocket, backpack or hands-only slot with that id; null for an unknown id.</summary>
    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == backpackSlot.itemSlotID) return backpackSlot;
        if (slotID == tempFullSlot.itemSlotID) return tempFullSlot;
        return null;
    }

    /// <summary>Empties that slot (nothing to sync in one process).</summary>
    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        if (slot.IsNone) return;
        ItemSlot itemSlot = GetItemSlot(slot.Value);
        if (itemSlot != null) itemSlot.EmptyOut();
    }
}
