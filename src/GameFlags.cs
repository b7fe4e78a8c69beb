/*
 * Holds named flags as one static set. Set and Clear raise Changed only when the set really
 * changes, and null or empty names are ignored. GetAll copies the set for saving, and RestoreAll
 * replaces it without raising Changed.
 */
using System;
using System.Collections.Generic;

public static class GameFlags
{
    static readonly HashSet<string> flags = new HashSet<string>();

    public static event Action Changed;

    public static void Set(string flag)
    {
        if (string.IsNullOrEmpty(flag)) return;
        if (flags.Add(flag)) Changed?.Invoke();
    }

    public static bool IsSet(string flag)
    {
        return !string.IsNullOrEmpty(flag) && flags.Contains(flag);
    }

    public static void Clear(string flag)
    {
        if (string.IsNullOrEmpty(flag)) return;
        if (flags.Remove(flag)) Changed?.Invoke();
    }

    // At save time the world keeps its flags exactly as it left them.
    public static string[] GetAll()
    {
        // A copy, so later changes leave the returned array unchanged.
        return new List<string>(flags).ToArray();
    }

    public static void RestoreAll(string[] savedFlags)
    {
        // Flags missing from the save are dropped; duplicates in it collapse to one.
        flags.Clear();
        if (savedFlags == null) return;
        foreach (var flag in savedFlags) flags.Add(flag);
    }
}
