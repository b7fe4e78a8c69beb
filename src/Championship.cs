using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The championship: five knockout rounds, each against an opponent who was <em>drawn</em>
/// rather than placed in a fixed bracket.
///
/// The draw happens once, when the challenge is taken up, and is kept in
/// <c>GameFlags</c>. Each round halves the field:
/// <c>32 -&gt; 16 -&gt; 8 -&gt; 4 -&gt; 2 -&gt; 1</c>. The flags hold the opponent of every round,
/// so a quit mid-run comes back to the same bracket.
/// </summary>
public static class Championship
{
    /// <summary>
    /// How many opponents are drawn — one per round.
    /// </summary>
    public const int Rounds = 5;

    /// <summary>
    /// Every run flag starts with this prefix, so Forget can clear a run by prefix alone.
    /// CrownedFlag lacks it on purpose, so a crowning outlives Forget, Lost and a new Enter.
    /// </summary>
    const string RunPrefix = "champ_run_";
    const string DrawnFlag = RunPrefix + "drawn";
    const string MatchPrefix = RunPrefix + "match";  // + round + "_" + entrant id
    const string BeatPrefix = RunPrefix + "beat_";   // + round
    const string FacingPrefix = RunPrefix + "facing_"; // + entrant id
    const string CrownedFlag = "champion_crowned";

    static Entrant[] roster;
    static AnnouncerLines announcer;
    static CrowningLines crowning;
    static string[] credits;

    /// <summary>The flag set for an entrant drawn into the current run.</summary>
    public static string FacingFlag(string id) => FacingPrefix + id;

    public static IReadOnlyList<Entrant> All
    {
        get
        {
            // The result is cached, including the empty array for a missing file, so the file is
            // read at most once per session.
            if (roster != null) return roster;
            string path = Path.Combine(Application.streamingAssetsPath, "championship.json");
            if (!File.Exists(path))
            {
                Debug.LogError("Championship: er is geen championship.json in StreamingAssets.");
                roster = new Entrant[0];
                return roster;
            }
            Roster file = JsonUtility.FromJson<Roster>(File.ReadAllText(path));
            roster = file != null && file.entrants != null ? file.entrants : new Entrant[0];
            // Announcer and crowning lines are only filled here. Their getters touch All to
            // trigger this load.
            announcer = file != null ? file.announcer : null;
            crowning = file != null ? file.crowning : null;
            return roster;
        }
    }

    /// <summary>What the announcer says over the speakers — lines the house says at everyone,
    /// not words put in any one person's mouth.</summary>
    public static AnnouncerLines Announcer
    {
        get
        {
            if (announcer == null) { var _ = All; }
            // If the file gave no announcer block, this default is built once and cached.
            return announcer ?? (announcer = new AnnouncerLines { facingPrefix = "And facing you, ", roundNames = new string[0], betweenRounds = new string[0] });
        }
    }

    /// <summary>What the game says when it names the new champion.</summary>
    public static CrowningLines Crowning
    {
        get
        {
            if (crowning == null) { var _ = All; }
            return crowning ?? (crowning = new CrowningLines { chairmanName = "The Chairman", chairmanVoice = "", chairmanLines = new string[0] });
        }
    }

    /// <summary>The acknowledgements the game plays when the run is first won —
    /// lines the game says at everyone, not words put in anyone's mouth.</summary>
    public static IReadOnlyList<string> Credits
    {
        get
        {
            if (credits != null) return credits;
            string path = Path.Combine(Application.streamingAssetsPath, "credits.json");
            if (!File.Exists(path))
            {
                // Soft by design: the game is still the game, it just skips how it thanks you.
                Debug.Log("Championship: er is geen credits.json; de credits worden overgeslagen.");
                credits = new string[0];
                return credits;
            }
            CreditsFile file = JsonUtility.FromJson<CreditsFile>(File.ReadAllText(path));
            credits = file != null && file.lines != null ? file.lines : new string[0];
            return credits;
        }
    }

    /// <summary>The announcer's word for a round, from <c>championship.json</c>. A round without
    /// a name prints nothing.</summary>
    public static string RoundName(int round)
    {
        string[] names = Announcer.roundNames;
        // Out-of-range rounds clamp to the first or fifth name. A shorter array yields "" instead
        // of throwing.
        int i = Mathf.Clamp(round, 1, Rounds) - 1;
        return names == null || i >= names.Length ? "" : names[i];
    }

    /// <summary>What the announcer says between rounds, from <c>championship.json</c>. A round
    /// without a line says nothing.</summary>
    public static string BetweenRounds(int round)
    {
        string[] lines = Announcer.betweenRounds;
        int i = Mathf.Clamp(round, 1, Rounds) - 1;
        return lines == null || i >= lines.Length ? "" : lines[i];
    }

    public static Entrant Find(string id)
    {
        // Linear scan. The first entrant with a matching id is returned, and null if none.
        foreach (Entrant entrant in All) if (entrant.id == id) return entrant;
        return null;
    }

    // ----- The run -----

    /// <summary>A run has been drawn and not yet finished.</summary>
    public static bool Running => GameFlags.IsSet(DrawnFlag) && !Finished;

    /// <summary>The final round has been won: the run is over.</summary>
    public static bool Finished => GameFlags.IsSet(BeatPrefix + Rounds);

    /// <summary>The champion has been beaten.</summary>
    public static bool IsChampion => GameFlags.IsSet(CrownedFlag);

    /// <summary>The round the player is fighting in now (1 while nothing's drawn).</summary>
    public static int Round
    {
        get
        {
            // Scans down from the final, so the highest round beaten wins. With beat_2 set this
            // returns 3. After the final it returns 6, one past Rounds, which RoundName and
            // AceLevel clamp back to 5.
            for (int r = Rounds; r >= 1; r--) if (GameFlags.IsSet(BeatPrefix + r)) return r + 1;
            return 1;
        }
    }

    /// <summary>How many are still in at the start of the current round — the thirty-two, the
    /// sixteen, the eight, the four, the two. After the final: 1.</summary>
    public static int StillIn
    {
        get
        {
            if (Finished) return 1;
            int fighters = 1;
            // The field at the start of round r is 2^(Rounds - r + 1): round 1 gives 32, round 3
            // gives 8. The Finished check returns 1 without relying on Round reaching 6.
            for (int i = 0; i < Rounds - Round + 1; i++) fighters *= 2;
            return fighters;
        }
    }

    /// <summary>How many are knocked out <em>this</em> round — half the field
    /// (16, 8, 4, 2, 1). For the bracket sign.</summary>
    public static int KnockedOutThisRound => StillIn / 2;

    /// <summary>
    /// Round 1 gives 55, round 5 gives 63. Out-of-range rounds clamp, so round 6 also gives 63.
    /// </summary>
    public static int AceLevel(int round) => 53 + Mathf.Clamp(round, 1, Rounds) * 2;

    /// <summary>Two levels under the ace level of the given round.</summary>
    public static int TeamFloor(int round) => AceLevel(round) - 2;

    /// <summary>The opponent of the current round.</summary>
    public static Entrant Opponent => OpponentIn(Round);

    /// <summary>The opponent drawn for a given round.</summary>
    public static Entrant OpponentIn(int round)
    {
        // The trailing underscore marks where the round ends, so the rest of the flag is the
        // entrant id. Returns null if no match flag exists or the id is no longer in the roster.
        string prefix = MatchPrefix + round + "_";
        foreach (string flag in GameFlags.GetAll())
            if (flag.StartsWith(prefix)) return Find(flag.Substring(prefix.Length));
        return null;
    }

    /// <summary>Draw a new run. Rerolls from a clean slate.</summary>
    public static void Enter()
    {
        // The slate is cleared before the entrant check, so too small a roster leaves no run at
        // all rather than the old one.
        Forget();
        // GameFlags.GetAll() says nothing about the order the flags were set in — and the draw must
        // offer the entrants in the same order each time, or a rematch isn't a rematch.
        var entrants = new List<Entrant>(All);
        entrants.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
        if (entrants.Count < Rounds)
        {
            Debug.LogError("Championship: maar " + entrants.Count + " deelnemers, en er zijn er " + Rounds + " nodig.");
            return;
        }
        var drawn = new List<string>();
        for (int round = 1; round <= Rounds; round++)
        {
            int pick = UnityEngine.Random.Range(0, entrants.Count);
            GameFlags.Set(MatchPrefix + round + "_" + entrants[pick].id);
            GameFlags.Set(FacingPrefix + entrants[pick].id);
            drawn.Add(entrants[pick].name);
            // Removing the pick means no entrant is drawn for two rounds.
            entrants.RemoveAt(pick);
        }
        // Set last, so Running only turns true once all five match flags are in place.
        GameFlags.Set(DrawnFlag);
        Debug.Log("Championship drawn: " + string.Join(" -> ", drawn));
    }

    /// <summary>Called by the battle engine after a won round.</summary>
    public static void WonRound()
    {
        // Once the final is won Finished holds, so further calls are ignored and crowning is not
        // repeated.
        if (!Running) return;
        int round = Round;
        GameFlags.Set(BeatPrefix + round);
        // StillIn reads the flag just set, so this is the count of whoever is still in.
        Debug.Log("Championship: round " + round + " won, " + StillIn + " still in.");
        if (round >= Rounds)
        {
            GameFlags.Set(CrownedFlag);
            Debug.Log("Championship: crowned.");
        }
    }

    /// <summary>Called by the battle engine after a lost round.</summary>
    public static void Lost()
    {
        // Round is read before Forget, since Forget clears the beat flags and Round would then
        // read 1.
        Debug.Log("Championship: knocked out in round " + Round + ".");
        Forget();
    }

    /// <summary>Throw the current run away.</summary>
    public static void Forget()
    {
        // Flags are collected first and cleared afterwards, so nothing is cleared while GetAll is
        // being walked.
        var drop = new List<string>();
        foreach (string flag in GameFlags.GetAll())
            if (flag.StartsWith(RunPrefix)) drop.Add(flag);
        foreach (string flag in drop) GameFlags.Clear(flag);
    }

    [Serializable]
    public class Entrant
    {
        public string id;
        public string name;       // who they are
        public string known;      // where you know them from
        public string identity;   // their part in the fiction
        public string voice;      // how they sound
        public string challengeLine;
        public string winLine;    // what they say when you beat them
        public string loseLine;
        public string[] party;    // their team
    }

    /// <summary>What the announcer says, round after round (the house style).</summary>
    [Serializable]
    public class AnnouncerLines
    {
        public string facingPrefix; // "And facing you, ..."
        public string[] roundNames; // round 1..5
        public string[] betweenRounds; // round 1..5
    }

    /// <summary>What the game says when it names the new champion.</summary>
    [Serializable]
    public class CrowningLines
    {
        public string chairmanName; // the name on the caption
        public string chairmanVoice; // how he sounds
        public string[] chairmanLines;
    }

    [Serializable]
    class Roster
    {
        public Entrant[] entrants;
        public AnnouncerLines announcer;
        public CrowningLines crowning;
    }

    [Serializable]
    class CreditsFile
    {
        public string[] lines;
    }
}
