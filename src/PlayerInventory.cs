/*
 * Keeps the player's items as a list in the order they were added, with duplicates allowed. Name
 * lookups compare ItemData.name and skip null entries.
 */
using System.Collections.Generic;

public static class PlayerInventory
{
    private static readonly List<ItemData> items = new List<ItemData>();

    public static IReadOnlyList<ItemData> Items { get { return items; } }

    public static void Add(ItemData item)
    {
        items.Add(item);
    }

    public static bool Remove(ItemData item)
    {
        return items.Remove(item);
    }

    /// <summary>
    /// Removes only the first item with a matching name and reports whether one was found; an empty
    /// name finds nothing.
    /// </summary>
    public static bool RemoveByName(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] == null || items[i].name != itemName) continue;
            items.RemoveAt(i);
            return true;
        }
        return false;
    }

    public static bool Has(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        foreach (var item in items)
        {
            if (item != null && item.name == itemName) return true;
        }
        return false;
    }

    public static void RestoreAll(ItemData[] savedItems)
    {
        // Replaces the whole contents; a null array leaves the inventory empty.
        items.Clear();
        if (savedItems != null) items.AddRange(savedItems);
    }
}
