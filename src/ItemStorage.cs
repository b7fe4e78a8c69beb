using System.Collections.Generic;

/// <summary>
/// Items kept in storage rather than in the bag. It starts out empty, and
/// is seeded with a starter set the first time it is used.
/// </summary>
public static class ItemStorage
{
    static readonly List<ItemData> items = new List<ItemData>();
    static bool initialized;

    public static IReadOnlyList<ItemData> Items { get { return items; } }
    public static bool Initialized { get { return initialized; } }

    public static void SeedIfEmpty(ItemData[] seedItems)
    {
        // Seeds only once. A null or empty seed leaves initialized false, so a later call can
        // still seed.
        if (initialized || seedItems == null || seedItems.Length == 0) return;
        initialized = true;
        items.AddRange(seedItems);
    }

    // Taking something out puts it back in the bag.
    public static void Withdraw(ItemData item)
    {
        // An item not in storage is ignored, and the bag is left unchanged.
        if (!items.Remove(item)) return;
        PlayerInventory.Add(item);
    }

    // Only what the bag is actually holding can be put in storage.
    public static bool Deposit(ItemData item)
    {
        if (item == null || !PlayerInventory.Remove(item)) return false;
        items.Add(item);
        return true;
    }

    // Saving and going back in. initialized travels with the contents, or a
    // storage that was emptied and left empty would unpack its starter set
    // again the next time.
    public static void RestoreAll(ItemData[] savedItems, bool wasInitialized)
    {
        // Cleared first, so a restore replaces the contents instead of adding to them.
        items.Clear();
        initialized = wasInitialized;
        if (savedItems != null) items.AddRange(savedItems);
    }
}
