using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's money and the stamps from the gyms.
///
/// Everything reads Credits afresh when it shows a figure, rather than keeping
/// its own copy that could drift.
/// </summary>
public static class PlayerWallet
{
    public const int StartingCredits = 2500;

    public static int Credits { get; private set; } = StartingCredits;

    /// <summary>
    /// The number of stamps that opens the Championship.
    /// </summary>
    public const int StampsForTheChampionship = 8;

    /// <summary>
    /// The game flag set once the Championship is open.
    /// </summary>
    public const string ChampionshipOpenFlag = "championship_open";

    private static readonly List<string> stamps = new List<string>();

    /// <summary>
    /// Money set aside rather than in the player's hand.
    /// </summary>
    public static int BankedCredits { get; private set; }

    public static IReadOnlyList<string> Stamps { get { return stamps; } }

    public static void Reset()
    {
        Credits = StartingCredits;
        BankedCredits = 0;
        stamps.Clear();
    }

    public static void Earn(int amount)
    {
        // Amounts of zero or less are ignored.
        if (amount > 0) Credits += amount;
    }

    public static bool Spend(int amount)
    {
        // Refuses non-positive amounts and anything more than the player holds, so Credits never
        // goes below zero.
        if (amount <= 0 || Credits < amount) return false;
        Credits -= amount;
        return true;
    }

    /// <summary>Puts money aside, not in the player's hand. Clamped at zero.</summary>
    public static void AddBanked(int amount)
    {
        // A negative amount withdraws, floored at zero: 100 banked plus -250 leaves 0.
        BankedCredits = Mathf.Max(0, BankedCredits + amount);
    }

    public static void AwardStamp(string stamp)
    {
        // Empty and already-held stamps are ignored. The Championship check still runs either way.
        if (!string.IsNullOrEmpty(stamp) && !stamps.Contains(stamp)) { stamps.Add(stamp); }
        OpenTheChampionshipIfEarned();
    }

    /// <summary>
    /// Sets championship_open once enough stamps are won.
    /// </summary>
    public static void OpenTheChampionshipIfEarned()
    {
        // The flag is set at most once. Later calls with it set do nothing.
        if (stamps.Count < StampsForTheChampionship || GameFlags.IsSet(ChampionshipOpenFlag)) { return; }

        GameFlags.Set(ChampionshipOpenFlag);
        Debug.Log("PlayerWallet: acht stempels -- championship_open staat.");
    }

    public static bool HasStamp(string stamp)
    {
        return !string.IsNullOrEmpty(stamp) && stamps.Contains(stamp);
    }

    public static void RestoreAll(int credits, int banked, string[] savedStamps = null)
    {
        // Negative saved amounts are restored as zero.
        Credits = Mathf.Max(0, credits);
        BankedCredits = Mathf.Max(0, banked);
        stamps.Clear();
        if (savedStamps == null) return;
        foreach (var stamp in savedStamps)
        {
            if (!string.IsNullOrEmpty(stamp)) stamps.Add(stamp);
        }
        // Checked again so a loaded save with enough stamps has the Championship open.
        OpenTheChampionshipIfEarned();
    }

    public static string[] GetStamps()
    {
        return stamps.ToArray();
    }
}
