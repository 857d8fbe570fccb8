// Stand-in for Valheim's ItemDrop, Inventory and ObjectDB: loose items with their item data, a grid
// of slots holding stacks up to each item's max stack size, and the item prefab database.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public enum ItemType { None, Consumable }
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public ItemData.ItemType m_itemType;
    }

    private void Awake()
    {
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "").Trim());
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    /// <summary>Drops an amount of an item prefab as loose stacks at a spot.</summary>
    public static void Spawn(ItemDrop prefab, int amount, Vector3 position)
    {
        for (int max = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize); amount > 0; amount -= max)
        {
            GameObject go = Instantiate(prefab.gameObject, position + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
            go.GetComponent<ItemDrop>().SetStack(Mathf.Min(amount, max));
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int w, int h) { m_slots = w * h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }

    /// <summary>Room for a stack: space left on the item's stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Math.Max(0, max - i.m_stack));
        return room + (m_slots - m_inventory.Count) * max >= stack;
    }

    /// <summary>Adds the whole stack, topping up stacks first, or nothing when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_stack <= 0 || !CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Math.Min(left, max - slot.m_stack);
            if (moved <= 0) continue;
            slot.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= max)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            m_inventory.Add(slot);
        }
        return true;
    }

    /// <summary>Removes up to an amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int moved = Math.Min(amount, slot.m_stack);
            slot.m_stack -= moved;
            amount -= moved;
            if (slot.m_stack <= 0) m_inventory.Remove(slot);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i && i.name == name); }
}
