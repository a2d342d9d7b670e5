// Stand-in for the game's items, pieces and inventories, which are not on this machine: item and
// piece prefabs with their materials, recipes, inventories saved to and loaded from a package,
// and item data kept on world objects and on stands.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();

    public ObjectDB()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs,
            Shoulder, Hands, Ammo, Tool, Torch, Utility, Trophy, Misc,
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public long m_crafterID;
        public string m_crafterName = "";

        // The shared data stays shared, as in the game: a copy is one more of the same item.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    // An item's own values on a world object; on an armour stand each slot keeps its own.
    public static void SaveToZDO(ItemData item, ZDO zdo) => SaveToZDO(-1, item, zdo);

    public static void SaveToZDO(int slot, ItemData item, ZDO zdo)
    {
        string prefix = slot < 0 ? "" : slot + "_";
        zdo.Set(prefix + "stack", item.m_stack);
        zdo.Set(prefix + "quality", item.m_quality);
        zdo.Set(prefix + "crafterID", item.m_crafterID);
        zdo.Set(prefix + "crafterName", item.m_crafterName);
    }

    private static void LoadFromZDO(ItemData item, ZDO zdo) => LoadFromZDO(-1, item, zdo);

    private static void LoadFromZDO(int slot, ItemData item, ZDO zdo)
    {
        string prefix = slot < 0 ? "" : slot + "_";
        item.m_stack = zdo.GetInt(prefix + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(prefix + "quality", item.m_quality);
        item.m_crafterID = zdo.GetLong(prefix + "crafterID", 0L);
        item.m_crafterName = zdo.GetString(prefix + "crafterName", "");
    }
}

public class ItemStand : MonoBehaviour
{
}

public class ArmorStand : MonoBehaviour
{
    public class ArmorStandSlot
    {
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;

        // Making an item takes m_amount; each upgrade of it takes m_amountPerLevel per level gained.
        public int GetAmount(int quality) => quality <= 1 ? m_amount : (quality - 1) * m_amountPerLevel;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// Items are found by their token, the name they share.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public Inventory(string name, Texture2D background, int width, int height)
    {
    }

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    public void AddItem(ItemDrop.ItemData item) => _items.Add(item);

    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                _items.Remove(item);
            }
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(_items.Count);
        foreach (ItemDrop.ItemData item in _items)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
        }
    }

    // An item whose prefab the game no longer has is passed over, as the game does.
    public void Load(ZPackage pkg)
    {
        _items.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            if (prefab == null)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            _items.Add(item);
        }
    }
}
