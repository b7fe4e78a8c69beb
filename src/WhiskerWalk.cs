/*
 * Runs a scripted play-through as a coroutine. Begin adds the component to a new GameObject, Start
 * launches Run, and Run loads rooms, talks to people, tries doors and fights one trainer in a
 * fixed order, logging each step through Chapter, Say and Detail. Only Say checks lines for the
 * "!!" problem marker; Detail just indents. The problem counters are static, so they are shared by
 * every instance, while step and askedAlready belong to the instance. Run ends by logging a tally
 * and quitting with an exit code.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Walks Whisker Bay from the Rupon Grasslands to the cove, into the log.
///
/// Every chapter is printed. A line whose first two characters are "!!" is a problem;
/// the walk counts those, and the chapters they fell in, and quits with 1 if there
/// was any.
/// </summary>
public class WhiskerWalk : MonoBehaviour
{
    /// <summary>
    /// Nothing else is needed to start the walk: adding the component lets Unity call Start, which
    /// begins Run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("WhiskerWalk").AddComponent<WhiskerWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    /// <summary>
    /// Holds "name|option" keys for questions already chosen in TalkThrough; it lives for the whole
    /// walk, so a second TalkThrough with the same person skips what was asked before.
    /// </summary>
    private readonly HashSet<string> askedAlready = new HashSet<string>();
    /// <summary>
    /// Chapter number printed in each heading; it starts at 0, so the first heading reads "1.".
    /// </summary>
    int step;

    /// <summary>
    /// Counts the lines passed to Say that began with "!!"; the end of Run reports it and derives
    /// the exit code from it.
    /// </summary>
    static int meldingen;
    /// <summary>
    /// hoofdstukken counts every Chapter call, and hoofdstukkenMetMelding counts chapters with at
    /// least one problem line. ditHoofdstukGemeld records whether the current chapter has already
    /// been counted, so three problems in one chapter add 3 to meldingen but only 1 to
    /// hoofdstukkenMetMelding.
    /// </summary>
    static int hoofdstukken;
    static int hoofdstukkenMetMelding;
    static bool ditHoofdstukGemeld;

    void Chapter(string title)
    {
        step++;
        hoofdstukken++;
        // Reset here so that the first problem line of the new chapter is counted in
        // hoofdstukkenMetMelding.
        ditHoofdstukGemeld = false;
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(step + ". " + title.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    static void Say(string line)
    {
        // A null line is logged but never counted, and only "!!" at the very start counts, so a
        // line beginning "  !!" with leading spaces is not a problem.
        if (line != null && line.StartsWith("!!"))
        {
            meldingen++;
            if (!ditHoofdstukGemeld)
            {
                ditHoofdstukGemeld = true;
                hoofdstukkenMetMelding++;
            }
        }
        Debug.Log(line);
    }

    static void Detail(string line)
    {
        // Detail lines never count as problems, even when they start with "!!", because only Say
        // checks for the marker.
        Debug.Log("    " + line);
    }

    static void Objective()
    {
        // Prints "label  ->  targetName" for the current story objective, or a placeholder when
        // there is no LevelLoader or no objective.
        StoryObjectiveData obj = LevelLoader.Instance != null ? LevelLoader.Instance.GetCurrentStoryObjective() : null;
        Detail(obj == null ? "(no story objective here)" : obj.label + "  ->  " + obj.targetName);
    }

    IEnumerator Arrive(string room, string spawn)
    {
        LevelLoader.Instance.LoadRoom(room, spawn);
        // Gives the load five frames before the new room's name and objective are read.
        for (int i = 0; i < 5; i++)
            yield return null;
        Say("Arrived: " + LevelLoader.Instance.CurrentRoomDisplayName);
        Objective();
    }

    void ListRoom()
    {
        Transform player = LevelLoader.Instance.player;

        // Props always get a heading, even when none are listed; people and Whisps get one only
        // when at least one is listed.
        Detail("things here:");
        foreach (string bit in Listed(LevelLoader.Instance.CurrentProps, player))
            Detail("   " + bit);

        List<string> people = Listed(LevelLoader.Instance.CurrentNpcs, player);
        if (people.Count > 0)
        {
            Detail("people here:");
            foreach (string bit in people)
                Detail("   " + bit);
        }

        List<string> gathered = Listed(LevelLoader.Instance.CurrentWhisps, player);
        if (gathered.Count > 0)
        {
            Detail("Whisps here:");
            foreach (string bit in gathered)
                Detail("   " + bit);
        }
    }

    static List<string> Listed(List<Transform> things, Transform from)
    {
        List<string> names = new List<string>();
        if (things == null || from == null)
            return names;

        // Sorts a copy, so the room's own lists keep their order; the nearest entry comes first.
        List<Transform> sorted = new List<Transform>(things);
        sorted.Sort((a, b) => Vector3.Distance(from.position, a.position).CompareTo(Vector3.Distance(from.position, b.position)));

        foreach (Transform t in sorted)
        {
            if (t == null)
                continue;

            string name = t.name;
            NPC npc = t.GetComponent<NPC>();

            // A non-empty npcName replaces the GameObject's name; props and Whisps without an NPC
            // component keep t.name.
            if (npc != null && !string.IsNullOrEmpty(npc.npcName))
                name = npc.npcName;

            // Distance is rounded to whole meters, so something 3.6 units away prints as "name, 4
            // meters".
            names.Add(name + ", " + Mathf.RoundToInt(Vector3.Distance(from.position, t.position)) + " meters");
        }

        return names;
    }

    Transform Person(string name)
    {
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            if (t == null)
                continue;

            NPC npc = t.GetComponent<NPC>();

            // Matches npcName exactly and case-sensitively, returning the first match in list
            // order.
            if (npc != null && npc.npcName == name)
                return t;
        }

        return null;
    }

    IEnumerator SpeakTo(string name)
    {
        Transform t = Person(name);

        // Problems are reported with "!!" so that Say counts them, and the coroutine then ends
        // without interacting.
        if (t == null)
        {
            Say("!! " + name + " is not in this room.");
            yield break;
        }

        NPC npc = t.GetComponent<NPC>();

        if (npc == null)
        {
            Say("!! " + name + " is not somebody who can be spoken to.");
            yield break;
        }

        Say("-> speaking to " + name);
        npc.Interact();

        yield return null;

        float waited = 0f;
        // Waits while a cutscene plays or dialogue is spoken, for at most 180 seconds of frame
        // time; once the cap is reached the walk moves on even if dialogue continues.
        while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && waited < 180f)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        for (int i = 0; i < 3; i++)
            yield return null;
    }

    IEnumerator TalkThrough(string name)
    {
        yield return SpeakTo(name);

        int asked = 0;

        // Asks at most six questions per call. Each pass takes the first option in menu order that
        // is neither the leave option, in translated or untranslated form, nor already asked of
        // this person.
        while (AccessibleMenu.IsOpen && asked < 6)
        {
            List<string> options = new List<string>(AccessibleMenu.OpenOptions);
            string next = null;

            foreach (string option in options)
            {
                if (option == Taal.Tekst("Leave them to it") || option == "Leave them to it")
                    continue;

                if (askedAlready.Contains(name + "|" + option))
                    continue;

                next = option;
                break;
            }

            // When every remaining option has been asked, the walk picks the leave option and ends
            // the loop; if six questions are used up with the menu still open, the loop ends
            // without choosing leave.
            if (next == null)
            {
                Say("-> \"Leave them to it\"");
                AccessibleMenu.Choose(Taal.Tekst("Leave them to it"));
                break;
            }

            // Recorded before choosing, so even an option that closes the menu is never asked of
            // this person again.
            askedAlready.Add(name + "|" + next);
            Say("-> asks: " + next);
            AccessibleMenu.Choose(next);

            asked++;

            yield return null;

            float waited = 0f;
            // Dialogue after a question gets up to 60 seconds, and only DialogueGate.IsSpeaking is
            // watched here, not the cutscene flag.
            while (DialogueGate.IsSpeaking && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            for (int i = 0; i < 3; i++)
                yield return null;
        }

        for (int i = 0; i < 3; i++)
            yield return null;
    }

    IEnumerator TryDoor(string named)
    {
        // Looks up the named target first, then checks it for a Door component, so a missing
        // target and a non-door are reported as separate problems.
        Transform found = LevelLoader.Instance.ResolveNamedTarget(named);

        if (found == null)
        {
            Say("!! no door called " + named + " here.");
            yield break;
        }

        Door door = found.GetComponent<Door>();

        if (door == null)
        {
            Say("!! " + named + " is not a door.");
            yield break;
        }

        Say("-> trying " + named);
        door.Interact();

        yield return null;

        float waited = 0f;
        // Waits up to 30 seconds for any line the door speaks after Interact.
        while (DialogueGate.IsSpeaking && waited < 30f)
        {
            waited += Time.deltaTime;
            yield return null;
        }
    }

    static void Flags(params string[] names)
    {
        // Pads each flag name to 28 characters so the set/- column lines up; a longer name is
        // printed unpadded and pushes its column out.
        foreach (string name in names)
            Detail(name.PadRight(28) + (GameFlags.IsSet(name) ? "set" : "-"));
    }

    /// <summary>
    /// A room's file as it is shipped, or null when there is none.
    /// </summary>
    static RoomData RoomFile(string id)
    {
        // Reads Rooms/<id>.json under the StreamingAssets folder straight from disk, apart from
        // whatever LevelLoader has loaded.
        string path = System.IO.Path.Combine(Application.streamingAssetsPath, "Rooms", id + ".json");
        if (!System.IO.File.Exists(path))
            return null;

        return JsonUtility.FromJson<RoomData>(System.IO.File.ReadAllText(path));
    }

    static NpcData TrainerIn(string roomId, string name)
    {
        RoomData room = RoomFile(roomId);

        if (room == null || room.npcs == null)
            return null;

        // Returns the first NPC with this exact name and a non-empty trainerParty; an NPC of the
        // same name without a party is passed over.
        foreach (NpcData npc in room.npcs)
            if (npc.name == name && npc.trainerParty != null && npc.trainerParty.Length > 0)
                return npc;

        return null;
    }

    static string TypeOf(WhispInstance whisp)
    {
        SpeciesDefinition species = whisp.Species;

        // An unknown species prints as "?"; otherwise the primary type alone, or both types joined
        // with " and ".
        if (species == null)
            return "?";

        return string.IsNullOrEmpty(species.secondaryType)
            ? species.primaryType
            : species.primaryType + " and " + species.secondaryType;
    }

    static string Moves(WhispInstance whisp)
    {
        List<string> known = new List<string>();
        foreach (LearnedMove move in whisp.moves)
            known.Add(move.moveName);

        // Move names are listed in learned order, joined with commas; an empty move list prints
        // "nothing at all".
        return known.Count > 0 ? string.Join(", ", known.ToArray()) : "nothing at all";
    }

    /// <summary>
    /// The move with the most power against the defender's types that still has uses left,
    /// or the first move when none has.
    /// </summary>
    static int BestMove(WhispInstance attacker, WhispInstance defender)
    {
        if (attacker == null)
            return -1;

        int best = -1;
        float bestScore = -1f;

        // Each usable move scores its power times the type multiplier against the defender; moves
        // with no definition, no power or no PP left are skipped. For example, power 40 at
        // multiplier 2 scores 80 and beats power 60 at multiplier 1.
        for (int i = 0; i < attacker.moves.Count; i++)
        {
            MoveDefinition move = WhispDatabase.GetMove(attacker.moves[i].moveName);

            if (move == null || move.power <= 0 || attacker.moves[i].currentPp <= 0)
                continue;

            float score = move.power;

            if (defender != null && defender.Species != null)
                score *= TypeChart.Multiplier(move.type, defender.Species.primaryType, defender.Species.secondaryType);

            // Strictly greater, so on a tie the earlier move wins; because bestScore starts at -1,
            // a move scoring 0 against an immune defender is still picked when nothing better
            // exists.
            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        // Falls back to index 0 when moves exist but none qualified, and to -1 when there are no
        // moves, which makes Fight stop.
        return best >= 0 ? best : (attacker.moves.Count > 0 ? 0 : -1);
    }

    IEnumerator Fight(string roomId, string trainerName)
    {
        NpcData who = TrainerIn(roomId, trainerName);

        if (who == null)
        {
            Say("!! " + trainerName + " is not a trainer in " + roomId + ".");
            yield break;
        }

        List<WhispInstance> theirs = new List<WhispInstance>();

        // Opponent Whisps are built fresh from the room file at their listed levels; an entry that
        // WhispInstance.Create cannot make is dropped without a "!!" line.
        foreach (TrainerWhispData entry in who.trainerParty)
        {
            WhispInstance whisp = WhispInstance.Create(entry.species, entry.level);

            if (whisp != null)
                theirs.Add(whisp);
        }

        Say(trainerName + " says: " + LineFor(who.trainerChallengeClip, who.spokenFallback));
        Say("");

        /// A copy of the party list, so the battle does not work on the party's own list.
        List<WhispInstance> mine = new List<WhispInstance>(PlayerParty.Members);
        BattleEngine battle = new BattleEngine(mine, theirs, trainerName)
        {
            OpponentHealingVials = who.trainerHealingVials,
            OpponentFightsSmart = who.trainerFightsSmart
        };

        int turn = 0;

        // The 200-turn cap bounds the loop; any result other than PlayerWon, including hitting the
        // cap, is reported as a loss.
        while (!battle.IsOver && turn < 200)
        {
            turn++;

            // A replacement is the first party member with health left, in party order, and uses
            // up one of the 200 turns; if nobody is left, the fight ends.
            if (battle.PlayerNeedsReplacement)
            {
                WhispInstance next = null;

                foreach (WhispInstance whisp in PlayerParty.Members)
                {
                    if (whisp.currentHp > 0)
                    {
                        next = whisp;
                        break;
                    }
                }

                if (next == null)
                    break;

                Detail("send out " + next.speciesName);
                battle.SwitchTo(next, false);
                continue;
            }

            int move = BestMove(battle.Player.whisp, battle.Opponent.whisp);

            if (move < 0)
                break;

            // Each turn the player uses the chosen move, the lines BattleEngine returns are logged
            // as details, and the loop yields one frame.
            var lines = battle.UseMove(move);

            foreach (BattleLine bline in lines)
                Detail(bline.text);

            yield return null;
        }

        Say("");

        if (battle.PlayerWon)
        {
            Say("Won, in " + turn + " turns.");
            Say(trainerName + " says: " + LineFor(who.trainerWinClip, "you were the better of the two."));
            /// What winning gives: the trainer's flag and the prize.
            GameFlags.Set(who.trainerSetsFlagOnWin);
            PlayerWallet.Earn(who.trainerPrizeCredits);
            // Reads the flag and wallet back after setting them, so the log shows what the game
            // now holds.
            Detail(who.trainerSetsFlagOnWin + ": " + GameFlags.IsSet(who.trainerSetsFlagOnWin));
            Detail("credits now " + PlayerWallet.Credits);
        }
        else
        {
            Say("Lost, after " + turn + " turns.");
            Say(trainerName + " says: " + LineFor(who.trainerLoseClip, "come back when you are ready."));
        }

        /// Back to full health afterwards.
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            whisp.currentHp = whisp.MaxHp;
        }
    }

    static string LineFor(string clipName, string fallback)
    {
        // A clip counts only if Resources.Load finds an AudioClip at Dialogue/<clipName>; then the
        // log names the recording, otherwise the fallback text or "(nothing)" is used.
        if (!string.IsNullOrEmpty(clipName)
            && Resources.Load<AudioClip>("Dialogue/" + clipName) != null)
            return "(recording " + clipName + ")";

        return !string.IsNullOrEmpty(fallback) ? fallback : "(nothing)";
    }

    IEnumerator Run()
    {
        // Yields one frame first, so nothing below runs inside the frame in which Start began the
        // coroutine.
        yield return null;

        Chapter("Where this starts");

        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        // Session state is switched on before any room loads and switched off again just before
        // quitting.
        GameSession.IsActive = true;

        // Sets these two flags directly rather than playing through whatever would set them.
        GameFlags.Set("rupon_master_beaten");
        GameFlags.Set("seen_grasslands_seaward");
        Say(PlayerProfile.Name + " sets out with:");
        foreach (WhispInstance whisp in PlayerParty.Members)
            Detail(whisp.speciesName.PadRight(12) + " level " + whisp.level);
        Detail("licence unlocked: " + License.IsUnlocked);

        // A locked licence is reported with a plain Say, not "!!", so it is not counted as a
        // problem.
        if (!License.IsUnlocked)
            Say("(without -devlicensed the hedge out of Rupon holds, and it should)");

        Chapter("The Rupon Grasslands, and a way east that was not there before");
        yield return Arrive("rupon_grasslands", "from_rupon");
        ListRoom();

        Chapter("The Whisker Dunes");
        yield return Arrive("whisker_dunes", "from_grasslands");
        Say("underfoot: " + LevelLoader.Instance.CurrentRoomDisplayName + " is sand, which nothing else in this game is.");
        ListRoom();

        Chapter("Whisker Bay");
        yield return Arrive("whisker_bay", "from_dunes");
        ListRoom();

        Chapter("The tavern, before anybody has asked you to go in");
        // The door is tried before talking to Constable Aurin, and whisker_asked_to_help is
        // printed after each, so the two readings show the flag before and after that talk.
        yield return TryDoor("The Salt House");
        Detail("whisker_asked_to_help: " + GameFlags.IsSet("whisker_asked_to_help"));

        Chapter("Constable Aurin");
        yield return SpeakTo("Constable Aurin");
        Detail("whisker_asked_to_help: " + GameFlags.IsSet("whisker_asked_to_help"));
        Objective();

        Chapter("Inside the Salt House");
        yield return Arrive("whisker_tavern", "from_town");
        ListRoom();

        Say("");
        Say("Listening at the back room door before having heard the room:");
        // The back room door is tried once here, before any questions, and again in the back room
        // chapter; PiecesHeard is printed after each talk to track progress out of 5.
        yield return SpeakTo("The Back Room Door");
        Detail("pieces heard: " + WhiskerBackRoom.PiecesHeard + " of 5");

        Chapter("Working the room");
        yield return SpeakTo("Barkeep Wilm");
        Detail("pieces heard: " + WhiskerBackRoom.PiecesHeard + " of 5");
        Say("");
        foreach (string who in new string[] { "A Man in a Good Coat", "A Woman with a Ledger",
                                              "A Woman Making Introductions", "The Host of the Evening" })
        {
            yield return TalkThrough(who);
            Detail("pieces heard: " + WhiskerBackRoom.PiecesHeard + " of 5");
            Say("");
        }
        Objective();

        Chapter("The back room");
        Detail("heard enough: " + WhiskerBackRoom.HeardEnough);
        yield return SpeakTo("The Back Room Door");
        Detail("whisker_lieutenant_left: " + GameFlags.IsSet("whisker_lieutenant_left"));
        Objective();

        Chapter("Out, and the constable again");
        yield return Arrive("whisker_bay", "from_tavern");
        Objective();

        // Party and storage counts are taken before the reward talk, so a change in either shows
        // where a gift went.
        int partyBefore = PlayerParty.Members.Count;
        int storedBefore = WhispStorage.Stored.Count;
        yield return SpeakTo("Constable Aurin");
        Detail("whisker_reward_given: " + GameFlags.IsSet("whisker_reward_given"));
        Detail("party was " + partyBefore + ", is now " + PlayerParty.Members.Count);
        Detail("storage was " + storedBefore + ", is now " + WhispStorage.Stored.Count);

        WhispInstance gift = null;
        // Searches the party, then storage; each later match overwrites gift, so the last
        // Cindermole found wins and one in storage beats one in the party.
        foreach (WhispInstance whisp in PlayerParty.Members)
            if (whisp.speciesName == "Cindermole")
                gift = whisp;
        foreach (WhispInstance whisp in WhispStorage.Stored)
            if (whisp.speciesName == "Cindermole")
                gift = whisp;

        if (gift == null)
            Say("!! no Cindermole arrived.");
        else
        {
            Say("The gift:");
            Detail(gift.speciesName + " level " + gift.level + ", " + gift.currentHp + "/" + gift.MaxHp + " health");
            Detail("nature " + gift.natureName + ", nickname " + (string.IsNullOrEmpty(gift.nickname) ? "(none)" : gift.nickname));
            Detail("it knows:");
            foreach (LearnedMove move in gift.moves)
                Detail("   " + move.moveName);
            // Prints "?" and level 0 when the species definition is missing.
            Detail("it evolves into " + (gift.Species != null ? gift.Species.evolvesInto : "?") + " at level " + (gift.Species != null ? gift.Species.evolvesAtLevel : 0));
        }

        Chapter("The pier");
        yield return Arrive("whisker_pier", "from_town");
        ListRoom();

        Chapter("Down the steps, into the lee");
        yield return Arrive("whisker_cove", "from_pier");
        Say("The wind stops. Underfoot it is sand, with boards along the top of the beach,");
        Say("shingle above them, water along the north edge and stone at the far end.");
        ListRoom();

        Chapter("The people who are here to do nothing");
        foreach (string who in new string[] { "A Boy Burying His Father", "The Deckchair Men",
                                              "A Woman Under a Sunshade", "Cockle-Seller Thessa" })
        {
            yield return SpeakTo(who);
            Say("");
        }

        Chapter("The people who are here to work");
        foreach (string trainer in new string[] { "Tough Girl Juna", "Athlete Ferris", "Athlete Mave" })
        {
            // These trainers' data are only read from the room file here; only Tough Girl Juna is
            // fought, in the next chapter.
            NpcData who = TrainerIn("whisker_cove", trainer);

            if (who == null)
            {
                Say("!! " + trainer + " is not a trainer in this room.");
                continue;
            }

            Say(trainer + " brings " + who.trainerParty.Length + ", and pays " + who.trainerPrizeCredits + ":");
            foreach (TrainerWhispData entry in who.trainerParty)
            {
                WhispInstance whisp = WhispInstance.Create(entry.species, entry.level);
                if (whisp == null)
                    Say("!! " + entry.species + " does not exist");
                else
                    Detail(whisp.speciesName + " level " + whisp.level + ", " + TypeOf(whisp) + ", " + whisp.MaxHp + " health, knows " + Moves(whisp));
            }
            Detail("vials " + who.trainerHealingVials + ", fights smart " + who.trainerFightsSmart);
            Say("");
        }

        Chapter("One of them, fought out to the end");
        yield return Fight("whisker_cove", "Tough Girl Juna");

        Chapter("What lives here");
        foreach (Transform found in LevelLoader.Instance.CurrentWhisps)
        {
            if (found == null)
                continue;

            Whisp wild = found.GetComponent<Whisp>();

            if (wild == null)
                continue;

            // Wild Whisps are rebuilt as fresh instances at their wildLevel to read type, health
            // and moves; the scene objects themselves are left unchanged.
            WhispInstance whisp = WhispInstance.Create(wild.whispName, wild.wildLevel);

            if (whisp == null)
            {
                Say("!! " + wild.whispName + " is not a species that exists.");
                continue;
            }

            Say(whisp.speciesName + ", level " + wild.wildLevel + ", " + TypeOf(whisp));
            Detail(whisp.MaxHp + " health, knows " + Moves(whisp));
            Detail(whisp.Species.description);
        }

        Chapter("The way on, which is not a way on yet");
        yield return TryDoor("The rock path up the headland");
        Detail("cove_rock_path_open: " + GameFlags.IsSet("cove_rock_path_open"));
        Say("(shut, and it says why. The room behind it is not built.)");

        Chapter("Where the story stands afterwards");
        Flags("seen_whisker_dunes", "seen_whisker_bay", "seen_whisker_tavern",
              "whisker_asked_to_help", "whisker_piece_bar", "whisker_piece_coat",
              "whisker_piece_ledger", "whisker_piece_intro", "whisker_piece_host",
              "whisker_lieutenant_left", "whisker_reward_given", "seen_whisker_pier",
              "seen_whisker_cove", "seen_cove_spring", "cove_juna_beaten",
              "cove_ferris_beaten", "cove_mave_beaten", "cove_rock_path_open");

        Say("");
        Say("WHISKER WALK: done.");
        // goed is the number of chapters without a problem line and fout the number of problem
        // lines, so 20 chapters with 3 problems spread over 2 of them log goed 18 and fout 3.
        UnityEngine.Debug.Log("WHISKER BAY -- goed: " + (hoofdstukken - hoofdstukkenMetMelding) + "   fout: " + meldingen);

        GameSession.IsActive = false;
        Application.Quit(meldingen == 0 ? 0 : 1);
    }
}
