// Stand-in for the game: items, stacks in an inventory, and the object database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public float m_attackStamina;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Leaves amount of the item on the ground at position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>Width x height slots, each holding one stack of up to the item's maximum.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Only a slot count is kept. The game's inventory puts each stack at a grid position, which
    /// these stacks lack.
    /// </summary>
    private readonly int m_slots;

    public Inventory(string name, int w, int h) { m_slots = w * h; }

    private IEnumerable<ItemDrop.ItemData> Named(string name) => m_inventory.Where(i => i.m_shared.m_name == name);

    public int CountItems(string name) => Named(name).Sum(i => i.m_stack);
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Takes amount, smallest stacks first.</summary>
    public bool RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in Named(name).OrderBy(i => i.m_stack).ToList())
        {
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack == 0) m_inventory.Remove(item);
            if (amount == 0) break;
        }
        return amount == 0;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int room = Named(item.m_shared.m_name).Sum(i => item.m_shared.m_maxStackSize - i.m_stack)
                   + (m_slots - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    /// <summary>Tops up the stacks there are, then fills empty slots; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in Named(item.m_shared.m_name))
        {
            int n = Math.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = other.m_items.ToList();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
