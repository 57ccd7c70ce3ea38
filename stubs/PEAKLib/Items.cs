// Stand-in for PEAKLib.Items' ItemContent: registers a mod's item with the game.
using System.Linq;
using PEAKLib.Core;
using Photon.Pun;
using Zorro.Core;

namespace PEAKLib.Items
{
    public class ItemContent
    {
        public Item Item { get; }

        public ItemContent(Item item)
        {
            Item = item;
        }

        /// <summary>Gives the item the next free item id, puts it into PEAK's item database, and into
        /// Photon's prefab pool under its object's name.</summary>
        public void Register(ModDefinition owner)
        {
            ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
            Item.itemID = (ushort)(db.itemLookup.Count == 0 ? 0 : db.itemLookup.Keys.Max() + 1);
            db.itemLookup[Item.itemID] = Item;
            PhotonHost.RegisterPrefab(Item.gameObject.name, Item.gameObject);
        }
    }
}
