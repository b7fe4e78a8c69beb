/// <summary>
/// The kinds of thing the bag holds, in the order its menu lists them.
/// </summary>
public static class ItemCategories
{
    public const string Items = "Items";
    public const string KeyItems = "Key Items";
    public const string Vessels = "Vessels";

    /// <summary>
    /// Menu index i opens All[i], so reordering this array reorders the bag's menu.
    /// </summary>
    public static readonly string[] All = new string[] { Items, KeyItems, Vessels };
}
