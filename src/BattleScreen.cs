using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The fight itself. The BattleEngine decides every turn and writes it out as lines; this script says
// the lines, waits a few seconds between them, and lets the player choose things in the same
// recursive speech menus the conversations use. No graphics: everything is spoken.

/// <summary>
/// Runs Whisp battles between the Whisp you carry and a trainer's, a wild Whisp, or another
/// Whisper's over the net, through the same speech-menu screen. Nothing here is specific to any one
/// Whisp.
/// </summary>
public class BattleScreen : MonoBehaviour
{
    /// <summary>Keeps a short line up at least this long even if its clip is unusually brief.</summary>
    const float MinimumSecondsPerLine = 1.4f;

    /// <summary>How quickly a line's sound fades when the next line takes over.</summary>
    const float SoundFadeSeconds = 0.25f;

    BattleEngine engine;
    bool sanctioned;
    Action<bool> onFinished;
    AudioSource ambienceSource;
    /// <summary>
    /// Index of the line source to use next; always 0 or 1.
    /// </summary>
    int nextLineSource;

    const float PvpPollSeconds = 1f;
    const float PvpSayWaitingAfter = 4f;
    const float PvpRepeatWaitingEvery = 12f;
    PvpSession pvp;

    const float BattleMusicLeadIn = 2.5f;

    // Two sources for line sounds, used in turn, so a new line's sound can start while the last
    // one fades out.
    AudioSource[] lineSources = new AudioSource[2];
    Coroutine[] fades = new Coroutine[2];

    public static BattleScreen Instance { get; private set; }

    /// <summary>True while a battle is on screen, so the world is not walked around in during one.</summary>
    public static bool InBattle { get; private set; }

    /// <summary>Whether the last battle that ran to its end was won.</summary>
    public static bool LastBattleWon { get; private set; }

    void Awake() {
        Instance = this;
        for (int i = 0; i < lineSources.Length; i++) {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            lineSources[i] = source;
        }
        ambienceSource = gameObject.AddComponent<AudioSource>();
        ambienceSource.playOnAwake = false;
        ambienceSource.loop = true;
        ambienceSource.spatialBlend = 0f;
    }

    void BeginAmbience(string track) {
        StopAmbience();
        if (string.IsNullOrEmpty(track)) { return; }
        AudioClip clip = Resources.Load<AudioClip>("Props/" + track);
        if (clip == null) {
            UnityEngine.Debug.Log("No battle ambience '" + track + "' in Resources/Props -- the fight is silent underneath.");
            return;
        }
        ambienceSource.clip = clip;
        // Ambience sits at a fifth of the ambient volume, under the lines and their sounds.
        ambienceSource.volume = AudioSettings.AmbientVolume * 0.2f;
        ambienceSource.Play();
    }

    void StopAmbience() {
        if (ambienceSource != null && ambienceSource.isPlaying) { ambienceSource.Stop(); }
    }

    /// <summary>The trainer the player steps up to next, for the battle trigger to read.</summary>
    public static OpponentProfile NextOpponent { get; set; }

    /// <summary>A scripted battle's lessons, read by the trigger like NextOpponent. Consumed by the
    /// next battle that starts -- whichever one it is -- so a nested battle cannot inherit it.</summary>
    public static BattleTutorial NextTutorial { get; set; }

    /// <summary>Read once at the start of the next battle and cleared there: a sanctioned battle
    /// offers no bag and no running. Consumed like NextTutorial.</summary>
    public static bool NextIsSanctioned { get; set; }

    /// <summary>
    /// Starts a battle between what the player carries and what the opponent carries, and calls
    /// onFinished with whether the player won once it is over. Ignored if a battle is already
    /// running.
    /// </summary>
    public static void Begin(List<WhispInstance> playerTeam, List<WhispInstance> opponentTeam, string opponentTrainerName, string openingLine, Action<bool> onFinished, bool blackoutOnLoss = true) {
        // A refused start still clears the one-battle flags. Otherwise a tutorial or sanctioned
        // mode meant for this battle would carry over to whichever battle starts next.
        if (Instance == null || InBattle) {
            NextTutorial = null;
            NextIsSanctioned = false;
            return;
        }
        Instance.StartCoroutine(Instance.RunBattle(playerTeam, opponentTeam, opponentTrainerName,
            openingLine, onFinished, blackoutOnLoss));
    }

    /// <summary>
    /// Starts the guided tutorial battle: a demonstrator fights a wild Whisp, and the narration
    /// explains each step as it happens. The point is the mechanics, not winning.
    /// </summary>
    public static void BeginDemonstration(List<WhispInstance> demonstratorTeam, List<WhispInstance> wildTeam,
        string openingLine, Action onFinished, Func<string, IEnumerator> narrate) {
        if (Instance == null || InBattle) { return; }
        Instance.StartCoroutine(Instance.RunDemonstration(demonstratorTeam, wildTeam, openingLine,
            onFinished, narrate));
    }

    IEnumerator RunDemonstration(List<WhispInstance> demonstratorTeam, List<WhispInstance> wildTeam,
        string openingLine, Action finished, Func<string, IEnumerator> narrate) {
        InBattle = true;
        GameplayInput.CutscenePlaying = true;
        AreaMusic.BeginBattle(BattleMusic(null), BattleMusicLeadIn);
        engine = new BattleEngine(demonstratorTeam, wildTeam, null);
        engine.IsDemonstration = true;

        yield return Say(openingLine, BattleLine.CrySound(engine.Opponent.whisp));
        yield return narrate("route_lesson_wild");

        // Describing it in the same order the battle screen does -- name, Type, health,
        // condition -- so next time it is met in wild grass the description is familiar.
        yield return Say(WhispDescriber.Summarise(engine.Opponent.whisp), null);
        yield return narrate("route_lesson_weaken");

        int guard = 0;
        // At most 12 demonstration attacks. The loop stops early once the wild Whisp is at or
        // below 35% of its maximum health. With a maximum of 40 that is 14 or less.
        while (!engine.IsOver && guard++ < 12) {
            WhispInstance wild = engine.Opponent.whisp;
            if (wild != null && wild.currentHp <= wild.MaxHp * 0.35f) { break; }
            if (guard > 1) { yield return narrate("route_lesson_again"); }
            yield return SayAll(engine.UseMove(0));
        }
        if (engine.IsOver) {
            // The fainted lesson is said only when the wild Whisp's health reached zero, not for
            // any other end of the battle.
            if (engine.Opponent.whisp != null && engine.Opponent.whisp.currentHp <= 0) {
                yield return narrate("route_lesson_fainted");
            }
            yield return FinishDemonstration(finished);
            yield break;
        }

        yield return narrate("route_lesson_enough");
        yield return narrate("route_lesson_vessel");

        // A stand-in Vessel, made up rather than taken from the bag. The real thing stays in the
        // bag, unspent.
        ItemData demoVessel = new ItemData { name = "Vessel", category = "Vessels", description = Taal.Tekst("A demonstration Vessel.") };
        guard = 0;
        // At most 8 demonstration throws, so a Whisp that keeps breaking out cannot hold the
        // lesson forever.
        while (!engine.IsOver && guard++ < 8) {
            yield return SayAll(engine.ThrowVessel(demoVessel));
            if (!engine.IsOver) { yield return narrate("route_lesson_broke_out"); }
        }
        if (engine.PlayerCaughtOpponent) {
            yield return narrate("route_lesson_caught");
        } else {
            yield return Say(Taal.Tekst("It got away. That happens too. Wear it down further and try again."));
        }

        yield return FinishDemonstration(finished);
    }

    IEnumerator FinishDemonstration(Action finished) {
        InBattle = false;
        AreaMusic.EndBattle();
        engine = null;
        yield return null;
        if (finished != null) { finished(); }
    }

    IEnumerator RunBattle(List<WhispInstance> playerTeam, List<WhispInstance> opponentTeam,
        string opponentTrainerName, string openingLine, Action<bool> finished, bool blackoutOnLoss = true) {
        InBattle = true;
        GameplayInput.CutscenePlaying = true;
        onFinished = finished;
        // Each Next* value is read and cleared before any yield, so a battle begun during this one
        // cannot pick them up.
        OpponentProfile profile = NextOpponent;
        NextOpponent = null;
        BattleTutorial tutorial = NextTutorial;
        NextTutorial = null;
        sanctioned = NextIsSanctioned;
        NextIsSanctioned = false;

        AreaMusic.BeginBattle(BattleMusic(opponentTrainerName, profile != null ? profile.musicTrack : null), BattleMusicLeadIn);
        BeginAmbience(profile != null ? profile.ambienceTrack : null);
        engine = new BattleEngine(playerTeam, opponentTeam, opponentTrainerName);
        if (profile != null) {
            engine.OpponentHealingVials = profile.healingVials;
            engine.OpponentFightsSmart = profile.fightsSmart;
            engine.OpponentBelongsToSomeone = profile.belongsToSomeone;
            engine.NoRunning = profile.noRunning;
        }

        yield return Say(openingLine, BattleLine.CrySound(engine.Opponent.whisp));
        yield return Say(Taal.Tekst("Go, {0}!", engine.Player.whisp.DisplayName), BattleLine.CrySound(engine.Player.whisp));

        // Said before the fight is described, so the summary that follows still lands as the
        // last word.
        string reluctance = Obedience.WarningFor(engine.Player.whisp);
        if (!string.IsNullOrEmpty(reluctance)) { yield return Say(reluctance); }

        yield return Say(Taal.Tekst("{0} You are up against it.", WhispDescriber.Summarise(engine.Opponent.whisp)));

        while (!engine.IsOver) {
            if (engine.PendingOpponentEntry != null) {
                // Checked first, ahead of replacement and of any new turn: a Whisp the opponent is
                // about to send out is sent out before anything else happens.
                yield return TheirNextWhisp();
            } else if (engine.PlayerNeedsReplacement) {
                yield return ChooseReplacement();
            } else {
                // The tutorial judges its lesson against the state as it is at the start of each
                // player turn.
                if (tutorial != null) { yield return SayLesson(tutorial.BeforeTurn(SituationNow())); }
                yield return TakeTurn();
            }
        }

        if (engine.PlayerCaughtOpponent && engine.CaughtWhisp != null) {
            CelebrateCatch();
            yield return ReadNewEntry(engine.CaughtWhisp);
            yield return AskToName(engine.CaughtWhisp);
        }

        yield return Say(engine.PlayerCaughtOpponent
            ? Taal.Tekst("The battle is over.")
            : engine.PlayerWon ? Taal.Tekst("You won the battle!") : engine.PlayerFled
                ? Taal.Tekst("The battle is over.") : Taal.Tekst("You have no Whisps left. You lost the battle."));
        // A fled battle gets no closing lesson.
        if (tutorial != null && !engine.PlayerFled) {
            yield return SayLesson(tutorial.Closing(engine.PlayerWon));
        }

        InBattle = false;
        GameplayInput.CutscenePlaying = false;
        AreaMusic.EndBattle();
        StopAmbience();
        bool won = engine.PlayerWon;
        LastBattleWon = won;
        // Only a plain defeat counts as lost. Fleeing or catching is neither won nor lost, so
        // neither triggers the blackout.
        bool lost = !won && !engine.PlayerFled && !engine.PlayerCaughtOpponent;
        // The blackout is told whether the opponent had a trainer name.
        if (blackoutOnLoss && lost) { Blackout.Request(!string.IsNullOrEmpty(opponentTrainerName)); }

        engine = null;
        // onFinished is called once with the result and then cleared, so a later battle never
        // reuses it.
        if (onFinished != null) { onFinished(won); }
        onFinished = null;
    }

    // ================================ the Whispers net battle ================================

    /// <summary>Whether this end is the guest of a net battle. False for any battle that is not
    /// played over the net.</summary>
    static bool IAmTheGuest {
        // This is false whenever no net session is running, so ordinary battles read the Player
        // side as their own.
        get { return Instance != null && Instance.pvp != null && !Instance.pvp.youAreTheHost; }
    }

    /// <summary>The Whisp on this end's own side of the running battle, or null when no battle is
    /// running.</summary>
    public static WhispInstance MyWhisp {
        get {
            if (Instance == null || Instance.engine == null) { return null; }
            // On the guest's end its own Whisp sits on the engine's Opponent side, because both
            // ends put the host on the Player side.
            BattleParticipant mine = IAmTheGuest ? Instance.engine.Opponent : Instance.engine.Player;
            return mine != null ? mine.whisp : null;
        }
    }

    /// <summary>The other side's Whisp in the running battle.</summary>
    public static WhispInstance TheirWhisp {
        get {
            if (Instance == null || Instance.engine == null) { return null; }
            BattleParticipant theirs = IAmTheGuest ? Instance.engine.Player : Instance.engine.Opponent;
            return theirs != null ? theirs.whisp : null;
        }
    }

    /// <summary>
    /// Runs a battle between two Whispers' teams, played out over the net: both ends put the host's
    /// Whisp on the player's side and the guest's on the opponent's, and share the dice seed, so the
    /// engine plays out the same on both screens.
    /// </summary>
    public static void BeginPvp(List<WhispInstance> hostTeam, List<WhispInstance> guestTeam, ulong seed,
        bool youAreTheHost, int roomId, string otherName, Action<bool> finished) {
        if (Instance == null) { return; }
        Instance.StartCoroutine(Instance.RunPvpBattle(hostTeam, guestTeam, seed, youAreTheHost,
            roomId, otherName, finished));
    }

    IEnumerator RunPvpBattle(List<WhispInstance> hostTeam, List<WhispInstance> guestTeam, ulong seed,
        bool youAreTheHost, int roomId, string otherName, Action<bool> finished) {
        InBattle = true;
        GameplayInput.CutscenePlaying = true;
        onFinished = finished;
        pvp = new PvpSession { roomId = roomId, youAreTheHost = youAreTheHost, otherName = otherName };
        AreaMusic.BeginBattle(BattleMusic(otherName, null), BattleMusicLeadIn);

        // Both ends build the engine from the same seed with the host's team on the player side.
        // Its dice then roll identically on both screens, which is what keeps the two battles in
        // step.
        engine = new BattleEngine(hostTeam, guestTeam, otherName, new BattleDice(seed));
        // No experience is awarded, which is what the "nothing is at stake" line below promises.
        engine.AwardsExperience = false;
        // In a net battle each side picks its own replacement through the exchange rather than the
        // engine picking for the opponent.
        engine.OpponentChoosesOwnReplacement = true;
        // The guest's engine speaks from the opponent's side, which is its own.
        engine.SpeakingForOpponent = !youAreTheHost;

        BattleParticipant mine = youAreTheHost ? engine.Player : engine.Opponent;
        BattleParticipant theirs = youAreTheHost ? engine.Opponent : engine.Player;

        yield return Say(Taal.Tekst("{0} wants to battle!", otherName), BattleLine.CrySound(theirs.whisp));
        yield return Say(Taal.Tekst("Go, {0}!", mine.whisp.DisplayName), BattleLine.CrySound(mine.whisp));

        yield return Say(Taal.Tekst("{0} You are up against it.", WhispDescriber.Summarise(theirs.whisp)));
        yield return Say(Taal.Tekst("Nothing is at stake here. Whatever happens, you both walk away with exactly the party you came in with."));

        while (!engine.IsOver) {
            yield return PvpTurn();
            // EndPvpEarly clears pvp, so a null here means the battle has already been wound up
            // and the normal ending below must not run again.
            if (pvp == null) { break; }
        }

        // This is reached with pvp still set only when the engine itself ended the fight. The
        // outcome is reported from the host's side as "host" or "guest". Early endings report
        // "gone" instead.
        if (pvp != null) {
            // The engine's PlayerWon is the host's win, so the guest inverts it.
            bool youWon = youAreTheHost ? engine.PlayerWon : !engine.PlayerWon;
            pvp.outcome = engine.PlayerWon ? "host" : "guest";
            yield return Say(youWon ? Taal.Tekst("You won the battle against {0}.", otherName) : Taal.Tekst("You lost the battle against {0}.", otherName));
            MarketClient.PvpLeave(pvp.roomId, pvp.outcome, (result) => { });
            if (onFinished != null) { onFinished(youWon); }
        }

        InBattle = false;
        GameplayInput.CutscenePlaying = false;
        AreaMusic.EndBattle();
        engine = null;
        pvp = null;
        onFinished = null;
    }

    IEnumerator PvpTurn() {
        // The turn count goes up before this end chooses. Both ends start at zero and count the
        // same way, so the move sent and the move looked up are keyed to the same turn number.
        pvp.turn++;

        // Whichever side has a fainted Whisp replaces it from its own screen; the choice still
        // travels through the exchange like any other.
        BattleEngine.PvpChoice mine = default(BattleEngine.PvpChoice);
        bool chosen = false;
        // This end's fainted Whisp is on the Player side for the host and on the Opponent side for
        // the guest.
        if (pvp.youAreTheHost ? engine.PlayerNeedsReplacement : engine.OpponentNeedsReplacement) {
            OpenPvpReplacementMenu(choice => { mine = choice; chosen = true; });
        } else {
            OpenPvpMenu(choice => { mine = choice; chosen = true; });
        }
        while (!chosen) { yield return null; }

        bool sent = false;
        bool sendFailed = false;
        string trouble = "";
        MarketClient.PvpMove(pvp.roomId, pvp.turn, mine.Write(), result => {
            sent = true;
            sendFailed = !result.Ok;
            trouble = result.Spoken;
        });
        while (!sent) { yield return null; }
        // A failed send means the other side will never see this turn's choice.
        if (sendFailed) {
            // This end's choice never got in, so waiting for theirs would wait forever.
            yield return EndPvpEarly(trouble);
            yield break;
        }

        string theirChoice = null;
        float waited = 0f;
        // Starting saidAt a full interval back lets the first "Waiting" line come as soon as
        // waited reaches PvpSayWaitingAfter. With polls every 1 second it is said at 4 seconds,
        // then at 16 and at 28, so every 12 seconds after that.
        float saidAt = -PvpRepeatWaitingEvery;
        while (theirChoice == null) {
            bool answered = false;
            MarketClient.PvpLook(pvp.roomId, pvp.turn, look => {
                answered = true;
                // The checks run in this order on purpose. A failed look ends the battle with the
                // failure's own words. A choice that has arrived is played even if the other side
                // has since left. Only then does "gone" end it. An empty string means give up;
                // null means keep polling.
                if (!look.Ok) { theirChoice = ""; trouble = look.Spoken; return; }
                if (!string.IsNullOrEmpty(look.TheirChoice)) { theirChoice = look.TheirChoice; return; }
                if (look.OtherGone) { theirChoice = ""; trouble = OtherWalkedOff; return; }
            });
            while (!answered) { yield return null; }
            if (theirChoice != null) { break; }
            if (waited - saidAt >= PvpRepeatWaitingEvery && waited >= PvpSayWaitingAfter) {
                saidAt = waited;
                SapiSpeech.Speak(Taal.Tekst("Waiting for {0}.", pvp.otherName));
            }
            yield return new WaitForSeconds(PvpPollSeconds);
            waited += PvpPollSeconds;
        }

        // An empty string is the give-up mark set by the polling callback; null would still mean
        // waiting, so the two must stay distinct.
        if (theirChoice == "") {
            yield return EndPvpEarly(trouble);
            yield break;
        }
        BattleEngine.PvpChoice theirs = BattleEngine.PvpChoice.Read(theirChoice);
        // PlayPvpTurn always takes the host's choice first. The guest swaps the order so both ends
        // feed the engine the same arguments and, with the shared seed, get the same turn.
        List<BattleLine> lines = pvp.youAreTheHost
            ? engine.PlayPvpTurn(mine, theirs) : engine.PlayPvpTurn(theirs, mine);
        yield return SayAll(lines);
    }

    static string OtherWalkedOff {
        get { return Taal.Tekst("They have gone. The battle stops here, and nothing of yours has changed."); }
    }

    /// <summary>Ends the net battle early, because the other Whisper has gone or the exchange
    /// failed, and counts it as not won.</summary>
    IEnumerator EndPvpEarly(string why) {
        yield return Say(string.IsNullOrEmpty(why) ? OtherWalkedOff : why);
        if (pvp != null) {
            // An early end always reports "gone" and counts as not won for this end.
            MarketClient.PvpLeave(pvp.roomId, "gone", result => { });
            if (onFinished != null) { onFinished(false); }
        }
        InBattle = false;
        GameplayInput.CutscenePlaying = false;
        AreaMusic.EndBattle();
        engine = null;
        pvp = null;
        onFinished = null;
    }

    void OpenPvpMenu(Action<BattleEngine.PvpChoice> onChosen) {
        BattleParticipant mine = pvp.youAreTheHost ? engine.Player : engine.Opponent;
        var labels = new List<string> { Taal.Tekst("Fight"), Taal.Tekst("Whisps"), Taal.Tekst("Give up") };
        AccessibleMenu.Open(WhispDescriber.Summarise(mine.whisp), labels,
            index => {
                switch (index) {
                    case 0: OpenPvpMoveMenu(onChosen); break;
                    case 1: OpenPvpPartyMenu(onChosen, forced: false); break;
                    // Any index past "Whisps" is the last entry, "Give up".
                    default: onChosen(BattleEngine.PvpChoice.Surrender()); break;
                }
            },
            () => OpenPvpMenu(onChosen));
    }

    void OpenPvpMoveMenu(Action<BattleEngine.PvpChoice> onChosen) {
        BattleParticipant mine = pvp.youAreTheHost ? engine.Player : engine.Opponent;
        List<LearnedMove> moves = mine.whisp.moves;
        var labels = new List<string>();
        foreach (LearnedMove move in moves) { labels.Add(WhispDescriber.MoveOption(move)); }
        labels.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Which move?"), labels,
            index => {
                if (index >= moves.Count) { OpenPvpMenu(onChosen); return; }
                if (!moves[index].HasPpLeft) {
                    SapiSpeech.Speak(Taal.Tekst("That move has no power points left."));
                    OpenPvpMoveMenu(onChosen);
                    return;
                }
                onChosen(BattleEngine.PvpChoice.Attack(index));
            },
            () => OpenPvpMenu(onChosen));
    }

    void OpenPvpPartyMenu(Action<BattleEngine.PvpChoice> onChosen, bool forced) {
        List<WhispInstance> team = pvp.youAreTheHost ? engine.PlayerTeam : engine.OpponentTeam;
        BattleParticipant mine = pvp.youAreTheHost ? engine.Player : engine.Opponent;
        var labels = new List<string>();
        foreach (WhispInstance whisp in team) { labels.Add(WhispDescriber.Summarise(whisp)); }
        // A forced choice has no Back entry, so every index then names a team member.
        if (!forced) { labels.Add(Taal.Tekst("Back")); }
        AccessibleMenu.Open(Taal.Tekst(forced ? "Which Whisp will you send out?" : "Your Whisps"), labels,
            index => {
                if (index >= team.Count) { OpenPvpMenu(onChosen); return; }
                if (team[index].IsFainted) {
                    SapiSpeech.Speak(Taal.Tekst("{0} has fainted and cannot fight.", team[index].DisplayName));
                    OpenPvpPartyMenu(onChosen, forced);
                    return;
                }
                if (team[index] == mine.whisp) {
                    SapiSpeech.Speak(Taal.Tekst("{0} is already out.", team[index].DisplayName));
                    OpenPvpPartyMenu(onChosen, forced);
                    return;
                }
                onChosen(BattleEngine.PvpChoice.Bring(index));
            },
            forced ? (Action)(() => OpenPvpPartyMenu(onChosen, forced: true)) : () => OpenPvpMenu(onChosen));
    }

    void OpenPvpReplacementMenu(Action<BattleEngine.PvpChoice> onChosen) {
        OpenPvpPartyMenu(onChosen, forced: true);
    }

    // ================================ what the guide says ================================

    /// <summary>The situation as things stand right now, for a scripted battle to judge its next
    /// step against -- drawn from the same state the battle menus themselves read.</summary>
    BattleTutorial.Situation SituationNow() {
        var s = new BattleTutorial.Situation();
        if (engine.Player.whisp != null) {
            s.playerHp = engine.Player.whisp.currentHp;
            s.playerMaxHp = engine.Player.whisp.MaxHp;
        }
        if (engine.Opponent.whisp != null) {
            s.opponentHp = engine.Opponent.whisp.currentHp;
            s.opponentMaxHp = engine.Opponent.whisp.MaxHp;
        }
        foreach (ItemData item in PlayerInventory.Items) {
            // One healing item anywhere in the inventory is enough to set the flag.
            if (item != null && item.healAmount > 0) { s.hasHealingItem = true; break; }
        }
        foreach (WhispInstance whisp in engine.PlayerTeam) {
            // This counts unfainted Whisps other than the one already out.
            if (whisp != null && whisp != engine.Player.whisp && !whisp.IsFainted) { s.otherHealthyWhisps++; }
        }
        return s;
    }

    /// <summary>
    /// Speaks one of a scripted battle's lessons. A lesson with a recording plays it with its text
    /// on screen; one without is said by the screen reader like any other battle line.
    /// </summary>
    IEnumerator SayLesson(BattleTutorial.Lesson lesson) {
        if (!lesson.Exists) { yield break; }
        AudioClip clip = SceneDialogue.EigenTaal("Dialogue", lesson.name) ?? SceneDialogue.Engels("Dialogue", lesson.name);
        if (Taal.IsVertaald(lesson.text) && SceneDialogue.EigenTaal("Dialogue", lesson.name) == null) {
            // A translated game with no recording in its own language: the lesson is spoken in the
            // translation rather than played in English.
            clip = null;
        }
        // With recordings switched off, any lesson that has text goes to the screen reader. A
        // lesson with no text keeps its clip, since there is nothing to say in its place.
        if (!SceneDialogue.OpnamesKlinken && !string.IsNullOrEmpty(lesson.text)) { clip = null; }
        // The finally block resets GuideSpeaking on every way out, including the early yield break
        // when the screen reader speaks the lesson.
        GuideSpeaking = true;
        try {
            if (clip == null) {
                if (SceneDialogue.OpnamesKlinken) {
                    UnityEngine.Debug.Log("No travel guide recording '" + lesson.name + "' in Resources/Dialogue -- the screen reader says it instead.");
                }
                yield return Say(Taal.Tekst(lesson.text));
                yield break;
            }
            FadeOutLineSound();
            ScreenText.Show(Taal.Tekst(lesson.text), clip.length, null);
            PlayLessonClip(clip);
            UnityEngine.Debug.Log("Battle guide: " + lesson.name + " -- " + lesson.text);
            // The wait covers the clip plus one fade length, so the lesson is not cut off by the
            // next line's fade.
            yield return Herhaling.WachtOpOpname(clip.length + SoundFadeSeconds, true);
        } finally {
            GuideSpeaking = false;
        }
        FadeOutLineSound();
    }

    /// <summary>True while one of a scripted battle's lessons is being spoken.</summary>
    public static bool GuideSpeaking { get; private set; }

    /// <summary>True from when a battle line's sound starts until the next line begins fading it.</summary>
    public static bool LineSoundLive { get; private set; }

    void PlayLessonClip(AudioClip clip) {
        // The two sources alternate, so the fading sound of the last line and the new clip never
        // share a source.
        int index = nextLineSource;
        nextLineSource = 1 - nextLineSource;
        AudioSource source = lineSources[index];
        // A fade still running on this source would keep lowering the new clip's volume and then
        // stop it, so it is cancelled before reuse.
        if (fades[index] != null) {
            StopCoroutine(fades[index]);
            fades[index] = null;
        }
        source.Stop();
        source.clip = clip;
        // Lessons play at dialogue volume, while line sounds in PlaySound use the ambient volume.
        source.volume = AudioSettings.DialogueVolume;
        source.Play();
        LineSoundLive = true;
        Herhaling.Onthoud(clip, source, Vector3.zero, Herhaling.Soort.Vlak);
    }

    // ================================ the player's menus ================================

    IEnumerator TakeTurn() {
        bool waiting = true;
        List<BattleLine> result = null;
        OpenMainBattleMenu(lines => { result = lines; waiting = false; });
        while (waiting) { yield return null; }
        if (result != null) { yield return SayAll(result); }
        yield return ResolvePendingMoveChoices();
    }

    /// <summary>A Whisp that levelled up into a fifth move asks which one to forget, one at a time.</summary>
    IEnumerator ResolvePendingMoveChoices() {
        // Each choice is taken off the list before its menu opens, and levelling several times
        // queues several choices, answered in order. The engine check stops the loop once the
        // battle has been torn down.
        while (engine != null && engine.PendingMoveChoices.Count > 0) {
            BattleEngine.PendingMoveChoice choice = engine.PendingMoveChoices[0];
            engine.PendingMoveChoices.RemoveAt(0);
            bool waiting = true;
            OpenMoveReplacementMenu(choice, () => { waiting = false; });
            while (waiting) { yield return null; }
        }
    }

    void OpenMoveReplacementMenu(BattleEngine.PendingMoveChoice choice, Action onDone) {
        MoveDefinition learning = WhispDatabase.GetMove(choice.moveName);
        // A move name the database does not know is skipped without asking.
        if (learning == null) { onDone(); return; }
        var labels = new List<string>();
        foreach (LearnedMove move in choice.whisp.moves) {
            labels.Add(Taal.Tekst("Forget {0}", WhispDescriber.MoveOption(move)));
        }
        labels.Add(Taal.Tekst("Do not learn {0}", learning.name));
        AccessibleMenu.Open(Taal.Tekst("{0} wants to learn {1}. {2} But it already knows four moves. What should it forget?",
                choice.whisp.DisplayName, learning.name, WhispDescriber.MoveDetail(learning, false)), labels,
            index => {
                // The last entry, "Do not learn", and cancelling both go through a confirmation
                // rather than dropping the move at once.
                if (index >= choice.whisp.moves.Count) { ConfirmSkippingMove(choice, learning, onDone); return; }
                string forgotten = choice.whisp.moves[index].moveName;
                choice.whisp.ReplaceMove(index, learning.name);
                SapiSpeech.Speak(Taal.Tekst("{0} forgot {1} and learned {2}!", choice.whisp.DisplayName, forgotten, learning.name));
                onDone();
            },
            () => ConfirmSkippingMove(choice, learning, onDone));
    }

    void ConfirmSkippingMove(BattleEngine.PendingMoveChoice choice, MoveDefinition learning, Action onDone) {
        var labels = new List<string> { Taal.Tekst("Yes, skip it"), Taal.Tekst("No, choose a move to forget") };
        AccessibleMenu.Open(Taal.Tekst("Are you sure you want to give up on learning {0}?", learning.name), labels,
            index => {
                if (index == 0) {
                    SapiSpeech.Speak(Taal.Tekst("{0} did not learn {1}.", choice.whisp.DisplayName, learning.name));
                    onDone();
                    return;
                }
                OpenMoveReplacementMenu(choice, onDone);
            },
            () => OpenMoveReplacementMenu(choice, onDone));
    }

    void OpenMainBattleMenu(Action<List<BattleLine>> onResolved) {
        // The keys stay untranslated so the switch below matches them in any language; only the
        // labels are translated. A sanctioned battle offers neither Bag nor Run.
        var keys = new List<string> { "Fight", "Whisps" };
        if (!sanctioned) { keys.Add("Bag"); }
        if (!sanctioned && engine.CanFlee) { keys.Add("Run"); }
        var labels = new List<string>();
        foreach (string key in keys) { labels.Add(Taal.Tekst(key)); }
        WhispInstance whisp = engine.Player.whisp;
        AccessibleMenu.Open(Taal.Tekst("{0}, {1} of {2} health.", whisp.DisplayName, whisp.currentHp, whisp.MaxHp)
                + WhispDescriber.Condition(whisp) + " " + Taal.Tekst("What will you do?"), labels,
            index => {
                switch (keys[index]) {
                    case "Fight": OpenMoveMenu(onResolved); break;
                    case "Whisps": OpenPartyMenu(onResolved, PartyMenuMode.CostsTheTurn, null); break;
                    case "Bag": OpenBagMenu(onResolved); break;
                    // Only "Run" reaches the default case.
                    default: onResolved(engine.Flee()); break;
                }
            },
            () => OpenMainBattleMenu(onResolved));
    }

    void OpenMoveMenu(Action<List<BattleLine>> onResolved) {
        List<LearnedMove> moves = engine.Player.whisp.moves;
        var labels = new List<string>();
        foreach (LearnedMove move in moves) { labels.Add(WhispDescriber.MoveOption(move)); }
        labels.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Choose a move"), labels,
            index => {
                if (index >= moves.Count) { OpenMainBattleMenu(onResolved); return; }
                onResolved(engine.UseMove(index));
            },
            () => OpenMainBattleMenu(onResolved));
    }

    void OpenPartyMenu(Action<List<BattleLine>> onResolved, PartyMenuMode mode, Action onBack = null) {
        List<WhispInstance> team = engine.PlayerTeam;
        var labels = new List<string>();
        foreach (WhispInstance whisp in team) { labels.Add(WhispDescriber.Summarise(whisp)); }
        if (mode != PartyMenuMode.Forced) { labels.Add(Taal.Tekst("Back")); }
        AccessibleMenu.Open(mode == PartyMenuMode.CostsTheTurn ? Taal.Tekst("Your Whisps") : Taal.Tekst("Which Whisp will you send out?"), labels,
            index => {
                if (index >= team.Count) { Back(onResolved, mode, onBack); return; }
                WhispInstance picked = team[index];
                if (picked.IsFainted) {
                    SapiSpeech.Speak(Taal.Tekst("{0} has fainted and cannot fight.", picked.DisplayName));
                    OpenPartyMenu(onResolved, mode, onBack);
                    return;
                }
                if (picked == engine.Player.whisp) {
                    SapiSpeech.Speak(Taal.Tekst("{0} is already out.", picked.DisplayName));
                    OpenPartyMenu(onResolved, mode, onBack);
                    return;
                }
                // Only a switch chosen from the main menu costs the turn; forced replacements and
                // changes before the opponent's next Whisp do not.
                onResolved(engine.SwitchTo(picked, mode == PartyMenuMode.CostsTheTurn));
            },
            mode == PartyMenuMode.Forced ? (Action)(() => OpenPartyMenu(onResolved, mode, onBack)) : () => Back(onResolved, mode, onBack));
    }

    void Back(Action<List<BattleLine>> onResolved, PartyMenuMode mode, Action onBack) {
        // Backing out before the opponent's next Whisp calls onBack, which ends the wait with no
        // lines, so that Whisp is sent out without a change.
        if (mode == PartyMenuMode.BeforeTheirNext) {
            if (onBack != null) { onBack(); }
            return;
        }
        OpenMainBattleMenu(onResolved);
    }

    void OpenBagMenu(Action<List<BattleLine>> onResolved) {
        var labels = new List<string>();
        foreach (string category in ItemCategories.All) { labels.Add(Taal.Tekst(category)); }
        labels.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Your bag"), labels,
            index => {
                if (index < ItemCategories.All.Length) { OpenBagCategory(ItemCategories.All[index], onResolved, 0); return; }
                OpenMainBattleMenu(onResolved);
            },
            () => OpenMainBattleMenu(onResolved));
    }

    void OpenBagCategory(string category, Action<List<BattleLine>> onResolved, int startIndex = 0) {
        List<ItemListing.Stack> stacks = ItemListing.InCategory(category);
        var labels = new List<string>();
        foreach (ItemListing.Stack stack in stacks) { labels.Add(ItemListing.Label(stack) + BattleNote(stack.item)); }
        // With an empty category the placeholder sits at index 0, which is at or past
        // stacks.Count, so choosing it goes back like Back does.
        if (labels.Count == 0) { labels.Add(Taal.Tekst("Nothing in this category")); }
        labels.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst(category), labels,
            index => {
                if (index >= stacks.Count) { OpenBagMenu(onResolved); return; }
                ItemData item = stacks[index].item;
                string refusal = WhyNotHere(item);
                if (refusal != null) {
                    SapiSpeech.Speak(refusal);
                    // The category reopens at the refused item's index so the focus stays where it
                    // was.
                    OpenBagCategory(category, onResolved, index);
                    return;
                }
                if (ItemListing.CategoryOf(item) == "Vessels") { onResolved(engine.ThrowVessel(item)); return; }
                onResolved(engine.UseHealingItem(item, engine.Player.whisp));
            },
            () => OpenBagMenu(onResolved), 1, startIndex, true);
    }

    /// <summary>What an item would do in this battle, said after its name in the bag.</summary>
    string BattleNote(ItemData item) {
        if (ItemListing.CategoryOf(item) == "Vessels") {
            // Vessels against a Whisp that belongs to someone carry the refusal in their label, so
            // the player hears it before choosing.
            if (!engine.CanThrowVessel) { return Taal.Tekst(". Not against another trainer's Whisp."); }
            return Taal.Tekst(". {0}", CatchMechanic.DescribeChance(engine.Opponent.whisp, ItemNames.VesselStrength(item.name)));
        }
        string use = ItemUse.Describe(item);
        if (!string.IsNullOrEmpty(use)) { return Taal.Tekst(", {0}", use); }
        return Taal.Tekst(", nothing a battle can use.");
    }

    /// <summary>Why an item cannot be used here, or null if it can.</summary>
    string WhyNotHere(ItemData item) {
        if (ItemListing.CategoryOf(item) == "Vessels") {
            if (!engine.CanThrowVessel) {
                return Taal.Tekst("You cannot throw a {0} at a Whisp that already belongs to someone.", item.name);
            }
            return null;
        }
        // Outside Vessels, only an item that heals or cures a condition is usable in battle.
        if (!(item.healAmount > 0 || !string.IsNullOrEmpty(item.curesStatus))) {
            return Taal.Tekst("The {0} is not something you can use in the middle of a battle.", item.name);
        }
        return null;
    }

    /// <summary>The opponent is about to send out its next Whisp: offers the player a change first,
    /// when there is anyone to change to, then sends it out.</summary>
    IEnumerator TheirNextWhisp() {
        WhispInstance next = engine.PendingOpponentEntry;
        if (next != null && WorthAsking()) {
            bool waiting = true;
            bool change = false;
            var labels = new List<string> { Taal.Tekst("Yes, change Whisp"), Taal.Tekst("No, carry on") };
            AccessibleMenu.Open(Taal.Tekst("{0} is about to use {1}. Would you like to change your Whisp?", engine.Opponent.trainerName, next.DisplayName), labels,
                index => { change = index == 0; waiting = false; },
                () => { change = false; waiting = false; }, 1, 1, true);
            while (waiting) { yield return null; }
            if (change) {
                bool switching = true;
                List<BattleLine> switched = null;
                OpenPartyMenu(lines => { switched = lines; switching = false; },
                    PartyMenuMode.BeforeTheirNext, () => { switching = false; });
                while (switching) { yield return null; }
                if (switched != null) { yield return SayAll(switched); }
            }
        }
        yield return SayAll(engine.SendOutPendingOpponent());
    }

    /// <summary>
    /// The change is offered only against a named trainer, outside the demonstration, when no
    /// replacement is already owed, and when at least one other unfainted Whisp is there to switch
    /// to.
    /// </summary>
    bool WorthAsking() {
        if (engine.IsDemonstration || engine.PlayerNeedsReplacement) { return false; }
        if (string.IsNullOrEmpty(engine.Opponent.trainerName)) { return false; }
        int others = 0;
        foreach (WhispInstance whisp in engine.PlayerTeam) {
            if (whisp != null && !whisp.IsFainted && whisp != engine.Player.whisp) { others++; }
        }
        return others > 0;
    }

    IEnumerator ChooseReplacement() {
        bool waiting = true;
        List<BattleLine> result = null;
        OpenPartyMenu(lines => { result = lines; waiting = false; }, PartyMenuMode.Forced, null);
        while (waiting) { yield return null; }
        if (result != null) { yield return SayAll(result); }
    }

    // ================================ after a catch ================================

    IEnumerator ReadNewEntry(WhispInstance caught) {
        SpeciesDefinition species = caught.Species;
        if (species == null) { yield break; }
        if (!engine.CaughtWasNewToTheBook) {
            yield return Say(Taal.Tekst("{0} joins you. Your book already had this one.", caught.DisplayName));
            yield break;
        }
        string entry = BookOfWhispers.EntryText(species, false);
        if (string.IsNullOrEmpty(entry)) { yield break; }
        // The new entry is held for its estimated speaking time plus one second, so a long entry
        // is not cut short.
        yield return Say(Taal.Tekst("A new entry in the Book of Whispers. {0}", entry), null, SpokenTime.For(entry) + 1f);
    }

    void CelebrateCatch() {
        AudioClip fanfare = Resources.Load<AudioClip>("Battle/capture_fanfare");
        if (fanfare == null) {
            UnityEngine.Debug.Log("No capture fanfare at Resources/Battle/capture_fanfare -- the battle music carries on instead.");
            return;
        }
        AreaMusic.PlayOnce(fanfare);
    }

    IEnumerator AskToName(WhispInstance caught) {
        bool waiting = true;
        NicknamePrompt.Ask(caught, () => { waiting = false; });
        // The wait also lasts while the name entry is open, since that can outlast the prompt's
        // own callback.
        while (waiting || NameEntry.IsOpen) { yield return null; }
    }

    // ================================ saying the lines ================================

    IEnumerator SayAll(List<BattleLine> lines) {
        foreach (BattleLine line in lines) {
            yield return Say(line.text, line.sound, line.holdSeconds);
        }
    }

    /// <summary>Speaks one battle line with its sound, held for at least MinimumSecondsPerLine.</summary>
    IEnumerator Say(string line, string soundPath = null, float holdSeconds = 0f) {
        if (string.IsNullOrEmpty(line)) { yield break; }
        FadeOutLineSound();
        PlaySound(soundPath);
        SapiSpeech.Speak(line);
        UnityEngine.Debug.Log("Battle: " + line);
        // The hold never drops below MinimumSecondsPerLine. A line with holdSeconds 0 is held for
        // at least 1.4 seconds, and one with 3 for at least 3.
        float hold = Mathf.Max(MinimumSecondsPerLine, holdSeconds);
        yield return DialogueAdvance.Wait(DialogueAdvance.SecondsAfterSpeaking(line, hold));
    }

    public static bool PretendSkipRequestedForTesting {
        get { return DialogueAdvance.PretendRequestedForTesting; }
        set { DialogueAdvance.PretendRequestedForTesting = value; }
    }

    public static int PretendSkipInFrameForTesting {
        get { return DialogueAdvance.PretendRequestedInFrameForTesting; }
        set { DialogueAdvance.PretendRequestedInFrameForTesting = value; }
    }

    /// <summary>
    /// Exposes the skippable wait so it can be driven from tests.
    /// </summary>
    public static IEnumerator WaitOrSkipForTesting(float seconds) { yield return WaitOrSkip(seconds); }

    static IEnumerator WaitOrSkip(float seconds) {
        yield return DialogueAdvance.Wait(seconds);
    }

    static AudioClip BattleMusic(string opponentTrainerName, string requested = null) {
        string track = !string.IsNullOrEmpty(requested) ? requested
            : string.IsNullOrEmpty(opponentTrainerName) ? "wild_battle" : "trainer_battle";
        AudioClip clip = Resources.Load<AudioClip>("Music/" + track);
        // A track with nothing recorded under it is logged rather than failing; the area music
        // simply carries on instead.
        if (clip == null) { UnityEngine.Debug.Log("No battle music '" + track + "' in Resources/Music -- keeping the area music."); }
        return clip;
    }

    /// <summary>
    /// Plays a cry or move sound on the next of the two line sources. A missing file is logged
    /// rather than erroring.
    /// </summary>
    void PlaySound(string soundPath) {
        if (string.IsNullOrEmpty(soundPath)) { return; }

        // Move sounds can be switched off on their own (AudioSettings.MoveSounds).
        if (!AudioSettings.MoveSounds && soundPath.StartsWith("Moves/")) { return; }

        AudioClip clip = Resources.Load<AudioClip>(soundPath);
        if (clip == null) {
            UnityEngine.Debug.Log(
                "No battle sound at Resources/" + soundPath + " -- staying silent.");
            return;
        }
        int index = nextLineSource;
        nextLineSource = 1 - nextLineSource;
        AudioSource source = lineSources[index];
        if (fades[index] != null) {
            StopCoroutine(fades[index]);
            fades[index] = null;
        }
        source.Stop();
        source.clip = clip;
        source.volume = AudioSettings.AmbientVolume;
        source.Play();
        LineSoundLive = true;
    }

    /// <summary>Fades out whatever line sound is still playing, over SoundFadeSeconds.</summary>
    void FadeOutLineSound() {
        // This is cleared as soon as the fade begins, not when the sound actually stops.
        LineSoundLive = false;
        for (int i = 0; i < lineSources.Length; i++) {
            // A source that is already fading keeps its running fade rather than starting a second
            // one from a lowered volume.
            if (lineSources[i].isPlaying && fades[i] == null) {
                fades[i] = StartCoroutine(FadeOut(i));
            }
        }
    }

    IEnumerator FadeOut(int index) {
        AudioSource source = lineSources[index];
        float from = source.volume;
        for (float elapsed = 0f; elapsed < SoundFadeSeconds; elapsed += Time.deltaTime) {
            source.volume = Mathf.Lerp(from, 0f, elapsed / SoundFadeSeconds);
            yield return null;
        }
        source.Stop();
        // The volume is put back after stopping, so the fade leaves the source at the level it had
        // before the fade began.
        source.volume = from;
        fades[index] = null;
    }

    /// <summary>How a trainer fights: set on NextOpponent before the battle starts.</summary>
    public class OpponentProfile {
        public int healingVials;
        public bool fightsSmart;
        public string musicTrack;
        public string ambienceTrack;
        public bool belongsToSomeone;
        public bool noRunning;
    }

    /// <summary>One net battle's room, side and turn count.</summary>
    public class PvpSession {
        public int roomId;
        public bool youAreTheHost;
        public string otherName;
        public int turn;
        /// <summary>
        /// Left as "gone" unless the fight reaches its normal end.
        /// </summary>
        public string outcome = "gone";
    }

    /// <summary>
    /// CostsTheTurn is from the main menu, Forced follows a faint, and BeforeTheirNext is offered
    /// as the opponent sends out its next Whisp.
    /// </summary>
    enum PartyMenuMode {
        CostsTheTurn = 0,
        Forced = 1,
        BeforeTheirNext = 2,
    }
}
