using System.Collections.Generic;

/// <summary>
/// The book of Whisps the player has met and the ones he has caught. It is
/// kept by species name, so it can be saved and restored as plain text.
/// </summary>
public static class WhispDex
{
    /// <summary>
    /// Sets, so seeing or catching the same species twice changes nothing and the counts stay
    /// distinct species.
    /// </summary>
    private static readonly HashSet<string> seen = new HashSet<string>();
    private static readonly HashSet<string> caught = new HashSet<string>();

    public static int SeenCount { get { return seen.Count; } }
    public static int CaughtCount { get { return caught.Count; } }

    public static bool HasSeen(string speciesName)
    {
        return !string.IsNullOrEmpty(speciesName) && seen.Contains(speciesName);
    }

    public static bool HasCaught(string speciesName)
    {
        return !string.IsNullOrEmpty(speciesName) && caught.Contains(speciesName);
    }

    public static void RecordSeen(string speciesName)
    {
        if (!string.IsNullOrEmpty(speciesName)) seen.Add(speciesName);
    }

    public static void RecordCaught(string speciesName)
    {
        if (string.IsNullOrEmpty(speciesName)) return;
        // Catching also marks the species as seen, so everything caught is always in the seen set
        // too.
        seen.Add(speciesName);
        caught.Add(speciesName);
    }

    /// <summary>
    /// These are copies in the set's own order, which is not the order the species were met.
    /// </summary>
    public static string[] GetSeen() { return new List<string>(seen).ToArray(); }
    public static string[] GetCaught() { return new List<string>(caught).ToArray(); }

    public static void RestoreAll(string[] savedSeen, string[] savedCaught)
    {
        // A restore replaces the whole book, and a null array restores an empty one.
        seen.Clear();
        caught.Clear();
        if (savedSeen != null) foreach (string name in savedSeen) seen.Add(name);
        if (savedCaught != null) foreach (string name in savedCaught)
        {
            caught.Add(name);
            // Caught names are added to seen as well, keeping the same rule as RecordCaught even
            // if the save's seen list misses them.
            seen.Add(name);
        }
    }
}
