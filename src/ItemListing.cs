using System.Collections.Generic;

/// <summary>
/// Gathers the bag's contents into what a menu lists. Every thing the player
/// carries says which category it belongs to; anything without one is read
/// as Items.
/// </summary>
public static class ItemListing
{
    public static string CategoryOf(ItemData item)
    {
        // A null or empty category counts as Items.
        if (!string.IsNullOrEmpty(item.category)) return item.category;
        return ItemCategories.Items;
    }

    public static List<Stack> InCategory(string category)
    {
        var stacks = new List<Stack>();
        foreach (var item in PlayerInventory.Items)
        {
            if (item == null || CategoryOf(item) != category) continue;
            Add(stacks, item);
        }
        return stacks;
    }

    // The same stacking, for a list of items that is not the player's bag.
    public static List<Stack> Group(IEnumerable<ItemData> items)
    {
        var stacks = new List<Stack>();
        foreach (var item in items)
            if (item != null) Add(stacks, item);
        return stacks;
    }

    static void Add(List<Stack> stacks, ItemData item)
    {
        for (int i = 0; i < stacks.Count; i++)
        {
            // Items stack by name, not by reference. Two ItemData with the same name merge, and
            // the stack keeps the first one.
            if (stacks[i].item.name != item.name) continue;
            // Stack is a struct, so it is copied out, counted, and written back; changing
            // stacks[i].count in place would not compile.
            var hold = stacks[i]; hold.count++; stacks[i] = hold;
            return;
        }
        stacks.Add(new Stack { item = item, count = 1 });
    }

    public static string Label(Stack stack)
    {
        // A single item reads as its name; three read as "Healing Vial, 3 of them".
        return stack.count <= 1
            ? Taal.Tekst(stack.item.name)
            : Taal.Tekst("{0}, {1} of them", Taal.Tekst(stack.item.name), stack.count);
    }

    public struct Stack
    {
        public ItemData item;
        public int count;
    }
}
