using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What using an item on a Whisp does, shared by the bag's menu and the
/// quick-item keys so that a healing vial is worth the same however it is
/// reached.
/// </summary>
public static class ItemUse
{
    // Whether the item does anything at all on this Whisp right now.
    public static bool CanHelp(ItemData item, WhispInstance target)
    {
        return WouldHeal(item, target) || WouldCure(item, target)
            || WouldEvolve(item, target);
    }

    // Whether any species evolves with this item. A property of the item
    // alone, so a menu can offer it even though it restores no health.
    public static bool IsEvolutionItem(ItemData item)
    {
        if (item == null || string.IsNullOrEmpty(item.name)) return false;
        foreach (var species in WhispDatabase.AllSpecies)
            if (species != null && species.evolvesWithItem == item.name
                && !string.IsNullOrEmpty(species.evolvesInto)) return true;
        return false;
    }

    public static bool WouldEvolve(ItemData item, WhispInstance target)
    {
        if (item == null || target == null || target.IsFainted) return false;
        var species = target.Species;
        return species != null
            && !string.IsNullOrEmpty(species.evolvesWithItem)
            && species.evolvesWithItem == item.name
            && !string.IsNullOrEmpty(species.evolvesInto);
    }

    public static bool WouldHeal(ItemData item, WhispInstance target)
    {
        return item != null && target != null && !target.IsFainted
            && item.healAmount > 0 && target.currentHp < target.MaxHp;
    }

    public static bool WouldCure(ItemData item, WhispInstance target)
    {
        return item != null && target != null && !target.IsFainted
            && !string.IsNullOrEmpty(item.curesStatus)
            && target.status == item.curesStatus;
    }

    // What to say when an item cannot help this Whisp.
    public static string Refusal(ItemData item, WhispInstance target)
    {
        if (target == null) return Taal.Tekst("There is nobody to use that on.");
        // The order decides the message. An item that both cures and heals, used on a healthy
        // Whisp with no status, is refused as "is not" that status.
        if (target.IsFainted)
            return Taal.Tekst("{0} has fainted and cannot be helped by this.", target.DisplayName);
        if (!string.IsNullOrEmpty(item.curesStatus))
            return Taal.Tekst("{0} is not {1}.", target.DisplayName, StatusConditions.SpokenName(item.curesStatus));
        if (item.healAmount <= 0)
            return Taal.Tekst("{0} has no use for the {1}.", target.DisplayName, Taal.Tekst(item.name));
        return Taal.Tekst("{0} is already at full health.", target.DisplayName);
    }

    public static string Apply(ItemData item, WhispInstance target)
    {
        // Evolution is checked first, so a stone that would also heal or cure only evolves.
        if (WouldEvolve(item, target)) return ApplyEvolution(item, target);

        // Both are worked out before anything changes, since healing or clearing the status would
        // change their answers.
        bool healing = WouldHeal(item, target);
        bool curing = WouldCure(item, target);
        int before = target.currentHp;
        string hadStatus = target.status;

        if (healing)
            target.currentHp = Mathf.Min(target.MaxHp, target.currentHp + item.healAmount);
        if (curing) target.ClearStatus();

        // Used up, whichever of the two it did.
        PlayerInventory.Remove(item);

        var lines = new List<string> { Taal.Tekst("You used the {0}.", Taal.Tekst(item.name)) };
        if (curing) lines.Add(Taal.Tekst("{0} is no longer {1}.",
            target.DisplayName, StatusConditions.SpokenName(hadStatus)));
        if (healing) lines.Add(Taal.Tekst("{0} recovered {1} health, and now has {2} of {3}.",
            target.DisplayName, target.currentHp - before, target.currentHp, target.MaxHp));
        return string.Join(" ", lines);
    }

    // The stone turns the Whisp into the form its species evolves into.
    static string ApplyEvolution(ItemData item, WhispInstance target)
    {
        string before = target.DisplayName;
        string after = target.GrowInto(target.Species.evolvesInto);
        // An empty name means no change happened, so the item is kept.
        if (string.IsNullOrEmpty(after)) return Taal.Tekst("Nothing happened.");

        // Spent only if the change happened.
        PlayerInventory.Remove(item);

        return Taal.Tekst("You used the {0}.", Taal.Tekst(item.name)) + " "
            + Taal.Tekst("What? {0} is changing!", before) + " "
            + Taal.Tekst("It grew into {0}!", after);
    }

    // What using the item does, in words the menu can speak.
    public static string Describe(ItemData item)
    {
        string cure = !string.IsNullOrEmpty(item.curesStatus)
            ? Taal.Tekst("clears being {0}", StatusConditions.SpokenName(item.curesStatus)) : "";
        if (item.healAmount > 0)
        {
            string healing = Taal.Tekst("restores {0} health", item.healAmount);
            // Both effects give "clears being X and restores 20 health". Neither gives "", which
            // OpenItem reads as nothing to use it on.
            return string.IsNullOrEmpty(cure) ? healing : Taal.Tekst("{0} and {1}", cure, healing);
        }
        return cure;
    }
}
