using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Two players against each other through the REAL market service.
///
/// A fight where the two sides simulate on different guesses about each
/// other is worse than no fight at all, so this check runs two whole games
/// over the wire and compares what each side saw.
///
/// GameSession keeps its state in statics, so the second player is not a new
/// object graph: it is the same statics with the licence key, the
/// installation file and the save identity switched.
///
/// Each player rebuilds the OTHER side's team from what the server said and
/// simulates; the server relays and never decides. Assertions are on what a
/// player could SEE come back.
/// </summary>
public class PvpDuoCheck : MonoBehaviour
{
    public static void Begin(string which)
    {
        new GameObject("PvpDuoCheck").AddComponent<PvpDuoCheck>();
    }

    /// <summary>
    /// Static counters, reset at the start of each run; Leave turns failed into the exit code.
    /// </summary>
    static int passed, failed;

    static void Ok(string what, bool isTrue, string extra = "")
    {
        if (isTrue) { passed++; Debug.Log("  OK    " + what); }
        else { failed++; Debug.LogError("  FAIL  " + what + (!string.IsNullOrEmpty(extra) ? "  (" + extra + ")" : "")); }
    }

    static void Say(string line)
    {
        Debug.Log(line);
    }

    class Player
    {
        public string licence;   // the test licence this installation holds
        public string keyFile;   // its own installation file, kept apart
        public string name;
        public string saveId;
        public List<WhispInstance> party;
        public List<string> heard = new List<string>();
    }

    // One test licence key per test installation.
    const string KeyA = "PB-PVPA-1111-2222-3333";
    const string KeyB = "PB-PVPB-4444-5555-6666";

    Player a, b;

    /// <summary>
    /// Every server call must be preceded by Become for the player it stands for, because both
    /// players share the same statics.
    /// </summary>
    void Become(Player who)
    {
        License.KeyForTesting = who.licence;
        InstallationKey.FileForTesting = who.keyFile;
        // Forget comes after the file is switched, so the next fingerprint is read from this
        // player's own file.
        InstallationKey.Forget();
        PlayerProfile.Name = who.name;
        SaveIdentity.SetForTesting(who.saveId);
    }

    void Start() { StartCoroutine(Run()); }

    IEnumerator Run()
    {
        passed = 0; failed = 0;

        Say("=================================================================");
        Say("TWEE SPELERS, EEN GEVECHT, EEN ECHTE SERVER");
        Say("=================================================================");
        Say("markt: " + MarketConfig.Endpoint);

        DevStart.SeedPlayer();

        // Distinct names on purpose, so the two trainers are never heard as
        // the same one.
        a = new Player { licence = KeyA, keyFile = "installation_pvp_a.key", name = "Tess",  saveId = new string('a', 32),
                         party = Squad("Finnuckle", "Cinderrook", "Galewing") };
        b = new Player { licence = KeyB, keyFile = "installation_pvp_b.key", name = "Rhen", saveId = new string('b', 32),
                         party = Squad("Marshtread", "Knuckledrum", "Ringhorn") };

        // ---------------------------------------------------------------
        // 1 -- Two installations, two identities. Nothing else works if
        //      this is one face split in two.
        // ---------------------------------------------------------------
        Say("");
        Say("1  Twee installaties aanmelden");
        foreach (var who in new[] { a, b })
        {
            Become(who);
            bool done = false;
            MarketClient.Result registered = default(MarketClient.Result);
            MarketClient.Register(r => { registered = r; done = true; });
            while (!done) yield return null;
            Ok(who.name + " is aangemeld", registered.Ok, registered.Spoken);
            Say("    " + who.name + ": vingerafdruk " + InstallationKey.Fingerprint);
        }
        // FingerprintOf switches licence and key file as a side effect but not name or save id;
        // the next step calls Become before any server call.
        Ok("en het zijn werkelijk twee verschillende installaties",
           FingerprintOf(a) != FingerprintOf(b), FingerprintOf(a) + " tegen " + FingerprintOf(b));

        if (failed > 0) { Leave(); yield break; }

        // ---------------------------------------------------------------
        // 2 -- A opens a room; B sees it and goes in. Both must end up with
        //      the same room number and the same dice.
        // ---------------------------------------------------------------
        Say("");
        Say("2  A opent een kamer, B zoekt hem en gaat binnen");
        Become(a);
        bool ready = false;
        MarketClient.RoomState opened = default(MarketClient.RoomState);
        MarketClient.PvpCreate(a.party, "", r => { opened = r; ready = true; });
        while (!ready) yield return null;
        Ok("de kamer staat open", opened.Ok, opened.Spoken);
        if (!opened.Ok) { Leave(); yield break; }
        // Sixteen hex characters are 64 bits, which ReadSeed fits into a ulong.
        Ok("met een getal van zestien tekens hex", opened.Seed.Length == 16, opened.Seed);
        Say("    kamer " + opened.RoomId + ", dobbelsteen " + opened.Seed);

        Become(b);
        ready = false;
        MarketClient.RoomsResult list = default(MarketClient.RoomsResult);
        MarketClient.PvpRooms(r => { list = r; ready = true; });
        while (!ready) yield return null;
        // The check expects exactly one open room, so any other room on the server fails it.
        Ok("B ziet de kamer van A staan", list.Ok && list.Rooms.Length == 1,
           list.Ok ? list.Rooms.Length + " kamers" : list.Spoken);
        if (!list.Ok || list.Rooms.Length == 0) { Leave(); yield break; }
        MarketClient.Room seen = list.Rooms[0];
        Say("    " + seen.host_name + ", trainer " + seen.host_trainer + ", " + seen.whisps
            + " Whisps tot level " + seen.top_level);
        Ok("en hoort wie er wacht", seen.host_name == a.name, seen.host_name);
        Ok("en hoeveel hij meebrengt", seen.whisps == a.party.Count, seen.whisps.ToString());

        ready = false;
        MarketClient.RoomState joined = default(MarketClient.RoomState);
        MarketClient.PvpJoin(seen.room_id, b.party, "", r => { joined = r; ready = true; });
        while (!ready) yield return null;
        Ok("B is binnen", joined.Ok, joined.Spoken);
        if (!joined.Ok) { Leave(); yield break; }
        Ok("en kreeg precies hetzelfde getal als A", joined.Seed == opened.Seed,
           joined.Seed + " tegen " + opened.Seed);

        // What the host sees now that a guest is in: B's team, rebuilt.
        Become(a);
        ready = false;
        MarketClient.RoomState hostSees = default(MarketClient.RoomState);
        // Turn 0 asks for the room as it stands before any move.
        MarketClient.PvpLook(opened.RoomId, 0, r => { hostSees = r; ready = true; });
        while (!ready) yield return null;
        Ok("A ziet dat er iemand binnen is", hostSees.Ok && hostSees.State == "fighting", hostSees.State);
        Ok("en weet wie", hostSees.OtherName == b.name, hostSees.OtherName);

        // What came back over the wire must be the team that was sent.
        Say("");
        Say("3  Wat er over de lijn kwam");
        // A's copy of B's team comes from A's own look at the room, and B's copy of A's team from
        // B's join reply.
        List<WhispInstance> teamB = PvpParty.Rebuild(hostSees.OtherTeam);
        List<WhispInstance> teamAseenByB = PvpParty.Rebuild(joined.OtherTeam);
        Ok("A kan de ploeg van B opbouwen", Matches(teamB, b.party), Sizes(teamB, b.party));
        Ok("en B die van A", Matches(teamAseenByB, a.party), Sizes(teamAseenByB, a.party));

        // ---------------------------------------------------------------
        // 4 -- The fight, in turns, over the real thing.
        //
        // Seeded from the room's own number: same dice on both sides. Each
        // turn is posted by both players first, then each reads the other
        // side's choice back.
        // ---------------------------------------------------------------
        Say("");
        Say("4  Het gevecht, om beurten en over de server");
        ulong seed = ReadSeed(opened.Seed);
        // ReadSeed returns 0 on any failure, so 0 is treated as unreadable.
        Ok("het getal is te lezen als getal", seed != 0, opened.Seed);

        // Each side fights a copy of its own team and the team that came back
        // over the wire, because the engine mutates the teams it is given.
        var engineA = new BattleEngine(PvpParty.Copy(a.party), teamB,
                                       b.name, new BattleDice(seed));
        engineA.AwardsExperience = false;
        engineA.OpponentChoosesOwnReplacement = true;
        // B's engine is laid out like A's: A's team on the player side and B's on the opponent
        // side, with B's choice in the opponent slot.
        var engineB = new BattleEngine(teamAseenByB, PvpParty.Copy(b.party),
                                       a.name, new BattleDice(seed));
        engineB.AwardsExperience = false;
        engineB.OpponentChoosesOwnReplacement = true;
        engineB.SpeakingForOpponent = true;
        int turn = 0;
        bool broke = false;
        // The 200-turn cap keeps the loop finite; reaching it leaves the fight unfinished, which
        // fails the check after the loop.
        while (!engineA.IsOver && !engineB.IsOver && turn < 200)
        {
            turn++;
            var choiceA = ChoiceFor(engineA.Player.whisp, engineA.PlayerTeam);
            var choiceB = ChoiceFor(engineB.Opponent.whisp, engineB.OpponentTeam);

            // Both players post this turn before either reads, so each look finds the other's move
            // already stored.
            Become(a);
            ready = false;
            bool sentA = false;
            MarketClient.PvpMove(opened.RoomId, turn, choiceA.Write(), r => { sentA = r.Ok; ready = true; });
            while (!ready) yield return null;

            Become(b);
            ready = false;
            bool sentB = false;
            MarketClient.PvpMove(opened.RoomId, turn, choiceB.Write(), r => { sentB = r.Ok; ready = true; });
            while (!ready) yield return null;

            if (!sentA || !sentB)
            {
                Ok("beide zetten kwamen aan bij beurt " + turn, false, "");
                broke = true;
                break;
            }

            // Now each side reads what the OTHER one played.
            Become(a);
            ready = false;
            string fromB = null;
            MarketClient.PvpLook(opened.RoomId, turn, r => { fromB = r.TheirChoice; ready = true; });
            while (!ready) yield return null;
            Become(b);
            ready = false;
            string fromA = null;
            MarketClient.PvpLook(opened.RoomId, turn, r => { fromA = r.TheirChoice; ready = true; });
            while (!ready) yield return null;

            if (string.IsNullOrEmpty(fromA) || string.IsNullOrEmpty(fromB))
            {
                Ok("beide kanten kregen de zet van de ander bij beurt " + turn,
                   false, "van A: '" + fromA + "', van B: '" + fromB + "'");
                broke = true;
                break;
            }
            // The move read back must be exactly the string that was posted.
            if (fromA != choiceA.Write() || fromB != choiceB.Write())
            {
                Ok("en het was de zet die er werkelijk gedaan werd", false,
                   fromA + " tegen " + choiceA.Write() + ", " + fromB + " tegen " + choiceB.Write());
                broke = true;
                break;
            }

            // Each engine plays the move read back from the server, not the local choice object,
            // so it simulates what the other player actually sent.
            foreach (var line in engineA.PlayPvpTurn(choiceA, BattleEngine.PvpChoice.Read(fromB)))
                a.heard.Add(line.text);
            foreach (var line in engineB.PlayPvpTurn(BattleEngine.PvpChoice.Read(fromA), choiceB))
                b.heard.Add(line.text);
        }

        // Only A's engine is tested here; agreement with B is checked in the next step.
        Ok("het gevecht liep tot het einde", !broke && engineA.IsOver, "beurt " + turn);

        // ---------------------------------------------------------------
        // 5 -- Did the two sides see the same fight? Each side words its
        //      lines from its own point of view, so the comparison is
        //      structural: the same number of lines, each flattening to the
        //      same action, and the same winner.
        // ---------------------------------------------------------------
        Say("");
        Say("5  Zagen ze hetzelfde gevecht?");
        Ok("evenveel beurten aan beide kanten", engineA.IsOver == engineB.IsOver, "");
        Ok("en het zelfde aantal regels", a.heard.Count == b.heard.Count,
           a.heard.Count + " tegen " + b.heard.Count);
        Ok("en ze zijn het eens over wie er won", engineA.PlayerWon == engineB.PlayerWon,
           engineA.PlayerWon + " tegen " + engineB.PlayerWon);
        Say("    " + turn + " beurten, " + a.heard.Count + " regels");
        Say("    A won: " + engineA.PlayerWon + "   (B zegt over A: " + engineB.PlayerWon + ")");
        // -1 means no differing line within the shorter of the two lists.
        int diverge = -1;
        for (int i = 0; i < Mathf.Min(a.heard.Count, b.heard.Count); i++)
        {
            string fa = Flatten(a.heard[i]);
            string fb = Flatten(b.heard[i]);
            if (fa != fb) { diverge = i; break; }
        }
        Ok("en elke regel beschrijft hetzelfde", diverge < 0,
           diverge < 0 ? "" : "regel " + diverge + ": '" + a.heard[diverge] + "' tegen '" + b.heard[diverge] + "'");
        // A few lines of each, so a report can be trusted rather than read
        // off a number.
        for (int i = 0; i < Mathf.Min(6, a.heard.Count); i++)
            Say("    HOORT> " + a.heard[i]);

        // ---------------------------------------------------------------
        // 6 -- And at the end nobody was hurt: both fights ran on copies,
        //      and that is asserted rather than trusted.
        // ---------------------------------------------------------------
        Say("");
        Say("6  Wat er van over is");
        bool intact = true;
        foreach (var who in new[] { a, b })
            foreach (var w in who.party)
                if (w.currentHp != w.MaxHp || !string.IsNullOrEmpty(w.status)) intact = false;
        Ok("beide ploegen zijn ongeschonden -- er stond niets op het spel", intact, "");

        // A leaves the room, so the row closes.
        Become(a);
        ready = false;
        // The winner is reported as "host" when A won, otherwise "guest".
        MarketClient.PvpLeave(opened.RoomId, engineA.PlayerWon ? "host" : "guest",
                              r => { ready = true; });
        while (!ready) yield return null;

        Say("");
        Say("geslaagd: " + passed + ", gezakt: " + failed);
        Leave();
    }

    /// <summary>
    /// What a line says once it is read as a player would read it: the same
    /// action, with the side's prefix and the trainer's name on it ignored.
    /// "Your Finnuckle used ..." and "The opposing Finnuckle used ..." are the
    /// SAME ATTACK. Entering battle and sending out are folded into one line.
    /// </summary>
    string Flatten(string line)
    {
        // "Your Finnuckle used X" and "The opposing Finnuckle used X" both become "Finnuckle used
        // X"; a trainer's "Tess's " is dropped the same way.
        string t = line
            .Replace("The opposing ", "")
            .Replace("Your ", "");
        if (a != null && !string.IsNullOrEmpty(a.name)) t = t.Replace(a.name + "'s ", "");
        if (b != null && !string.IsNullOrEmpty(b.name)) t = t.Replace(b.name + "'s ", "");
        // "Go, Finnuckle!" and "Rhen sent out Finnuckle!" both become "Finnuckle kwam naar voren",
        // so each side's send-out reads the same.
        t = Regex.Replace(t, "^Go, (.+)!$", "$1 kwam naar voren");
        t = Regex.Replace(t, "^.+ sent out (.+)!$", "$1 kwam naar voren");
        return t;
    }

    static List<WhispInstance> Squad(params string[] species)
    {
        var team = new List<WhispInstance>();
        foreach (var s in species)
        {
            // Every member is level 30; a species Create does not know is dropped, so a squad can
            // be shorter than asked.
            var w = WhispInstance.Create(s, 30);
            if (w != null) team.Add(w);
        }
        return team;
    }

    static string FingerprintOf(Player who)
    {
        License.KeyForTesting = who.licence;
        InstallationKey.FileForTesting = who.keyFile;
        InstallationKey.Forget();
        return InstallationKey.Fingerprint;
    }

    /// <summary>
    /// Compares by position, so order matters; moves are compared by count only, not by name or PP.
    /// </summary>
    static bool Matches(List<WhispInstance> came, List<WhispInstance> original)
    {
        if (came.Count != original.Count) return false;
        for (int i = 0; i < came.Count; i++)
        {
            if (came[i].speciesName != original[i].speciesName) return false;
            if (came[i].level != original[i].level) return false;
            if (came[i].MaxHp != original[i].MaxHp) return false;
            if (came[i].currentHp != original[i].currentHp) return false;
            if (came[i].Attack != original[i].Attack) return false;
            if (came[i].Speed != original[i].Speed) return false;
            if (came[i].moves.Count != original[i].moves.Count) return false;
        }
        return true;
    }

    static string Sizes(List<WhispInstance> a, List<WhispInstance> b)
    {
        return a.Count + " tegen " + b.Count;
    }

    /// <summary>
    /// A fainted or missing active Whisp switches to the first standing member by index, or
    /// surrenders if none is left.
    /// </summary>
    static BattleEngine.PvpChoice ChoiceFor(WhispInstance active, List<WhispInstance> team)
    {
        if (active == null || active.IsFainted)
        {
            for (int i = 0; i < team.Count; i++)
                if (team[i] != null && !team[i].IsFainted)
                    return BattleEngine.PvpChoice.Bring(i);
            return BattleEngine.PvpChoice.Surrender();
        }
        for (int i = 0; i < active.moves.Count; i++)
        {
            MoveDefinition md = WhispDatabase.GetMove(active.moves[i].moveName);
            // The first damaging move that still has PP.
            if (md != null && md.power > 0 && active.moves[i].HasPpLeft)
                return BattleEngine.PvpChoice.Attack(i);
        }
        // With no damaging move that has PP, the first move is used anyway.
        if (active.moves.Count > 0) return BattleEngine.PvpChoice.Attack(0);
        return BattleEngine.PvpChoice.Surrender();
    }

    static ulong ReadSeed(string hex)
    {
        // Null, empty, non-hex or more than 16 hex digits all give 0; "1A2B" gives 6699.
        if (string.IsNullOrEmpty(hex)) return 0;
        ulong s;
        return ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out s) ? s : 0;
    }

    static void Leave()
    {
        Debug.Log("PVP DUO: done.");
        GameSession.IsActive = false;
        // Exit code 1 when any check failed, 0 otherwise.
        Application.Quit(failed == 0 ? 0 : 1);
    }
}
