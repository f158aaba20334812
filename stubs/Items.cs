// Stand-in for the game's items: item prefabs and their data, the item grid, the object database
// with its recipes, and a few value types. Only what the plugin and the host's part use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon
            or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet
            or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility
            or ItemType.Tool or ItemType.Torch or ItemType.Ammo;

        public class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
        }

        public enum ItemType
        {
            Material,
            Consumable,
            Fish,
            Ammo,
            AmmoNonEquipable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Tool,
            Torch
        }
    }
}

public class StatusEffect
{
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>A grid of width by height slots, each holding at most one stack.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;
    public Action m_onChanged;

    /// <summary>
    /// This stub ignores the name and background, while the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Room left in stacks of the same prefab and quality, then in empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(existing => Stacks(existing, item))
            .Sum(existing => Math.Max(0, max - existing.m_stack));
        return room + GetEmptySlots() * max >= stack;
    }

    /// <summary>
    /// Adds what fits, topping up matching stacks before empty slots; the item leaves the other
    /// inventory once all of it has moved.
    /// </summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(existing => Stacks(existing, item)))
        {
            int moved = Math.Clamp(max - existing.m_stack, 0, item.m_stack);
            existing.m_stack += moved;
            item.m_stack -= moved;
        }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width && item.m_stack > 0; x++)
            {
                if (m_inventory.Any(existing => existing.m_gridPos.x == x && existing.m_gridPos.y == y))
                    continue;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = Math.Min(item.m_stack, max);
                part.m_gridPos = new Vector2i(x, y);
                part.m_equipped = false;
                m_inventory.Add(part);
                item.m_stack -= part.m_stack;
            }
        if (item.m_stack == 0)
            fromInventory.m_inventory.Remove(item);
        m_onChanged?.Invoke();
        fromInventory.m_onChanged?.Invoke();
    }

    /// <summary>Adds a new stack of the object database's item of that name at a slot.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int x, int y)
    {
        ItemDrop.ItemData item = Create(name, stack, x, y);
        m_onChanged?.Invoke();
        return item;
    }

    public void Save(ZPackage pkg)
    {
        // This stub writes no format version and none of the durability, crafter or custom data
        // that the game's Save writes.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_equipped);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ItemDrop.ItemData item = Create(pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool();
        }
    }

    private ItemDrop.ItemData Create(string name, int stack, int x, int y)
    {
        // An unknown name gives a null prefab here and a NullReferenceException on the next line,
        // while the game's inventory logs the missing prefab and adds nothing.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return item;
    }

    private static bool Stacks(ItemDrop.ItemData existing, ItemDrop.ItemData item) =>
        existing.m_dropPrefab.name == item.m_dropPrefab.name && existing.m_quality == item.m_quality;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);

    /// <summary>The host's part: adds an item prefab and gives its shared data to fill in.</summary>
    public ItemDrop.ItemData.SharedData AddItemPrefab(string name, ItemDrop.ItemData.ItemType type, int maxStackSize)
    {
        var prefab = new GameObject(name);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = prefab;
        data.m_shared.m_itemType = type;
        data.m_shared.m_maxStackSize = maxStackSize;
        m_items.Add(prefab);
        return data.m_shared;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}
