using System;
using UnityEngine;

/// <summary>
/// The identity of one save: a name given once, when a new game begins, and carried in every
/// file of that save from then on. Catch proofs and market requests say which save they belong
/// to with it, so two games on one licence stay apart.
///
/// An identity is 32 lowercase hex digits (a Guid without dashes). It lives in memory; the save
/// file keeps it.
/// </summary>
public static class SaveIdentity
{
    const int Length = 32;

    static string current;

    /// <summary>This game's identity, or null before a new game or a load gave it one.</summary>
    public static string Current { get { return current; } }

    /// <summary>Whether this game has an identity of the right form.</summary>
    public static bool HasOne { get { return Looks(current); } }

    /// <summary>Whether a string has an identity's form: 32 lowercase hex digits.</summary>
    public static bool Looks(string id)
    {
        if (id == null || id.Length != Length) return false;
        foreach (char c in id)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>The first eight digits, enough to tell saves apart in a log line.</summary>
    public static string Short(string id)
    {
        if (string.IsNullOrEmpty(id)) return "(none)";
        return id.Length <= 8 ? id : id.Substring(0, 8);
    }

    /// <summary>A brand new game: a fresh identity.</summary>
    public static void NewOne()
    {
        current = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The identity of a loaded save. A save written before identities existed (or with a
    /// damaged one) gets a fresh identity now, which the next save writes into it.
    /// </summary>
    public static void Restore(string id)
    {
        if (Looks(id))
        {
            current = id;
            return;
        }
        NewOne();
        Debug.Log("SaveIdentity: the loaded save had no identity; it is now " + Short(current) + ".");
    }

    /// <summary>Test hook: be this save, as given.</summary>
    public static void SetForTesting(string id)
    {
        current = id;
    }
}
