// Stand-in for the game's Inventory (not the real Valheim): items on a grid of width x height slots,
// stacks topped up by shared name and quality, counted, removed and weighed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    internal int GetWidth() => m_width;
    internal int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    /// <summary>
    /// World level is not compared here, whereas the game keeps items of different world levels in
    /// separate stacks.
    /// </summary>
    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = MaxStack(item);
        int room = GetEmptySlots() * max;
        if (max > 1)
            foreach (var other in m_inventory)
                if (SameStack(other, item)) room += Math.Max(0, max - other.m_stack);
        return room >= stack;
    }

    // Tops up stacks of the same name and quality, then fills free slots; nothing changes when it
    // doesn't fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = MaxStack(item);
        int left = item.m_stack;
        if (max > 1)
            foreach (var other in m_inventory)
            {
                if (left <= 0) break;
                if (!SameStack(other, item) || other.m_stack >= max) continue;
                int n = Math.Min(left, max - other.m_stack);
                other.m_stack += n;
                left -= n;
            }
        bool first = true;
        while (left > 0)
        {
            var piece = first ? item : item.Clone();
            first = false;
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = FindEmptySlot();
            m_inventory.Add(piece);
            left -= piece.m_stack;
        }
        Changed();
        return true;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// matchWorldLevel is ignored here, as it is in HaveItem and as worldLevelBased is in
    /// RemoveItem, whereas the game uses these flags to match items on their world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (var item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    // The game tells its listeners here; nothing listens in this stand-in (the plug-in calls it by name).
    private void Changed() { }
}
