using System.Collections.Generic;

/// <summary>
/// Whisps the player keeps outside his party of up to six. The save
/// restores them from here.
/// </summary>
public static class WhispStorage
{
    private static readonly List<WhispInstance> stored = new List<WhispInstance>();

    /// <summary>Read-only: Withdraw is the way out.</summary>
    public static System.Collections.Generic.IReadOnlyList<WhispInstance> Stored { get { return stored; } }

    /// <summary>Whether nothing is stored.</summary>
    public static bool IsEmpty { get { return stored.Count == 0; } }

    public static void Deposit(WhispInstance whisp)
    {
        // Null is ignored. This does not check for the same whisp being stored twice.
        if (whisp != null) stored.Add(whisp);
    }

    /// <summary>
    /// Moves a stored Whisp back into the party, if there is room. The check
    /// happens before the removal, so a full party leaves the storage as it was.
    /// </summary>
    public static bool Withdraw(WhispInstance whisp)
    {
        // Contains compares by reference, so only the stored object itself can be withdrawn.
        if (whisp == null || !stored.Contains(whisp)) return false;
        if (!PlayerParty.Add(whisp)) return false;
        stored.Remove(whisp);
        return true;
    }

    /// <summary>Replaces everything stored, in the order saved.</summary>
    public static void RestoreAll(WhispInstance[] saved)
    {
        stored.Clear();
        if (saved == null) return;
        foreach (WhispInstance whisp in saved)
        {
            if (whisp == null) continue;
            // Whisps saved without an id get one here, so each stored whisp can be told apart.
            whisp.EnsureUniqueId();
            stored.Add(whisp);
        }
    }

    public static WhispInstance[] ToArray() { return stored.ToArray(); }
}
