using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Championship: one round per entry against a named opponent, up to the Final in
/// round five, and the crowning with its credits after that.
///
/// A hurt party is asked first whether to go in anyway. Each round is one battle against a
/// party built from data, with a crowd recording under it and one voiced line each way. A
/// defeat ends the run; entering again starts at the bottom.
/// </summary>
public class ChampionshipMatch : MonoBehaviour
{
    /// <summary>
    /// An empty party has max 0, so it is never hurt. Hit points below zero add nothing to the
    /// total, but that member still counts as down. Example: 45 of 100 in all gives 4500 &lt; 5000,
    /// which is hurt; exactly 50 of 100 is not.
    /// </summary>
    public static bool PartyIsHurt()
    {
        int now = 0, max = 0;
        bool anyDown = false;
        foreach (WhispInstance w in PlayerParty.Members)
        {
            now += Mathf.Max(0, w.currentHp);
            max += w.MaxHp;
            if (w.currentHp <= 0) anyDown = true;
        }
        // Championship rule: fainted, or under half strength overall, counts as hurt.
        return max > 0 && (anyDown || now * 100 < max * GehavendOnder);
    }

    /// <summary>
    /// Room ids for LevelLoader.LoadRoom: Hall for the way back, Arena for each round, Thuis after
    /// the crowning.
    /// </summary>
    const string Hall = "championship_hall";
    const string Arena = "championship_arena";
    const string Thuis = "testtown_your_room";

    /// <summary>
    /// Holds the one match in progress. Only Klaar clears it, so Begin makes at most one match at a
    /// time.
    /// </summary>
    static ChampionshipMatch running;

    /// <summary>
    /// Which crowd recording the match last played, by file name without extension. Null till then.
    /// </summary>
    public static string LastCrowd { get; private set; }

    /// <summary>
    /// Whether the crowning last saved the finished game into the active save slot.
    /// </summary>
    public static bool SavedOnCrowning { get; private set; }

    /// <summary>
    /// How many crowd recordings a match has: one per round, the last also for the crowning.
    /// </summary>
    public static int CrowdCount { get { return Menigtes.Length; } }

    /// <summary>
    /// One crowd recording by index from 0, or null out of range.
    /// </summary>
    public static string CrowdName(int index)
    {
        // Example: index 4 gives "champ_crowd_r5"; -1 or 5 gives null.
        return index < 0 || index >= Menigtes.Length ? null : Menigtes[index];
    }

    /// <summary>
    /// Which crowd (zero-based index into Menigtes) the match starts with when you walk on for it,
    /// or -1 for the Final, which opens on a silence instead.
    ///
    /// The argument is the championship round as Championship numbers it (1-indexed).
    /// </summary>
    public static int CrowdOnEntry(int ronde)
    {
        // Rounds 1 to 4 map to crowds 0 to 3, and any round below 1 clamps to crowd 0. Round 5 and
        // up gives -1.
        return ronde >= Championship.Rounds ? -1 : Mathf.Clamp(ronde, 1, Championship.Rounds) - 1;
    }

    /// <summary>
    /// Which crowd starts when the fight does, or -1 to leave the entry crowd playing.
    /// Round 3 switches to the first crowd, the Final to the last one.
    /// </summary>
    public static int CrowdOnSendOut(int ronde)
    {
        // Example: round 3 restarts crowd 0 at send-out and round 5 plays crowd 4 (CrowdCount -
        // 1). Rounds 1, 2 and 4 keep their entry crowd.
        if (ronde == 3) return 0;
        return ronde >= Championship.Rounds ? CrowdCount - 1 : -1;
    }

    public static void Begin()
    {
        // A second call while a match runs is ignored.
        if (running != null) return;
        // A tournament the player lost is over, but they are allowed to enter again:
        // walking back in starts at the bottom of the draw.
        if (!Championship.Running && Championship.Finished) Championship.Forget();

        GameObject go = new GameObject("ChampionshipMatch");
        DontDestroyOnLoad(go);   // survives the room changes
        running = go.AddComponent<ChampionshipMatch>();
    }

    /// <summary>Whether a championship match is currently running.</summary>
    public static bool InProgress { get { return running != null; } }

    // ---------- the arena ----------
    // Stilte voor het uitroepen van de ronde, wanneer er bij binnenkomst geen menigte klinkt.
    const float StilteVoorDeFinale = 2f;

    // Onder dit percentage van de totale gezondheid geldt de ploeg als gehavend.
    const int GehavendOnder = 50;

    AudioSource menigte;

    void Start() { StartCoroutine(Run()); }

    IEnumerator Run()
    {
        // Held until Klaar. Every path out of Run reaches it, either directly or through
        // DeKroning.
        GameplayInput.CutscenePlaying = true;

        // A hurt party is asked whether to go in anyway.
        if (PartyIsHurt())
        {
            bool antwoord = false;
            bool tochNaarBinnen = false;

            string gezegd = Taal.Tekst("Your team has taken a beating. There is a bed against the left wall of this room, and there is no hurry. Go in like this?");
            var keuzes = new List<string>();
            keuzes.Add(Taal.Tekst("Rest first"));
            keuzes.Add(Taal.Tekst("Go in anyway"));
            // Cancelling counts as "Rest first"; only index 1 means going in.
            AccessibleMenu.Open(gezegd, keuzes,
                index => { tochNaarBinnen = (index == 1); antwoord = true; },
                () => { tochNaarBinnen = false; antwoord = true; }, 1, 0, true);
            while (!antwoord) yield return null;

            // Declining ends the match before the draw is entered or the round is read.
            if (!tochNaarBinnen)
            {
                yield return SceneDialogue.NarrateWithoutClip(
                    Taal.Tekst("You step back from the doors. They are not going anywhere."));
                Klaar();
                yield break;
            }
        }

        // Only a draw that is not running is entered; a running one carries on at its current
        // round.
        if (!Championship.Running)
        {
            Championship.Enter();
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
                "The doors take a moment to open, and a man with a list writes your name on it. Thirty-two of you. They will call you when it is your turn."));
        }

        int ronde = Championship.Round;
        Championship.Entrant tegen = Championship.Opponent;
        // With no opponent the match stops before any room has loaded.
        if (tegen == null)
        {
            Debug.LogError("ChampionshipMatch: geen tegenstander voor ronde " + ronde + ".");
            Klaar();
            yield break;
        }

        if (LevelLoader.Instance != null)
            LevelLoader.Instance.LoadRoom(Arena, "from_hall");

        // De menigte staat op als je binnenkomt; de omroep spreekt erover heen.
        int belIn = CrowdOnEntry(ronde);
        // The Final gets -1, so no crowd plays, only the silence before the call.
        if (belIn >= 0) SpeelMenigte(belIn);
        else            yield return new WaitForSeconds(StilteVoorDeFinale);

        yield return SceneDialogue.Narrate("champ_call_r" + ronde, Championship.RoundName(ronde));
        yield return SceneDialogue.Narrate("champ_vs_" + tegen.id,
            Taal.Tekst(Championship.Announcer.facingPrefix) + tegen.name + ".");
        if (AudioSettings.TrainerIntroVoice)
            yield return SceneDialogue.Narrate("champ_" + tegen.id + "_challenge",
                tegen.challengeLine, 0f, tegen.name);

        // Levels rise across the opponent's party from the round's team floor to its ace.
        List<WhispInstance> party = new List<WhispInstance>();
        int baas = Championship.AceLevel(ronde);
        int vloer = Championship.TeamFloor(ronde);
        string[] soorten = tegen.party ?? new string[0];
        for (int i = 0; i < soorten.Length; i++)
        {
            // Example: floor 20, ace 30 and four species give levels 20, 23, 27 and 30. A single
            // species fights at the ace level.
            int niveau = soorten.Length <= 1 ? baas
                : Mathf.RoundToInt(Mathf.Lerp(vloer, baas, (float)i / (soorten.Length - 1)));
            WhispInstance lid = WhispInstance.Create(soorten[i], niveau);
            // Unknown species are skipped, so the party can be shorter than the data lists.
            if (lid != null) party.Add(lid);
            else Debug.LogWarning("ChampionshipMatch: onbekende soort '" + soorten[i] + "'.");
        }
        // When no species is listed, or none is known, there is nothing to fight and the match
        // ends.
        if (party.Count == 0)
        {
            Debug.LogError("ChampionshipMatch: " + tegen.name + " heeft geen ploeg.");
            Klaar();
            yield break;
        }

        bool klaar = false;
        bool gewonnen = false;
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile
        {
            musicTrack = ronde >= Championship.Rounds ? "championship_final" : "tournament_battle",
            healingVials = 0, fightsSmart = true
        };
        BattleScreen.NextIsSanctioned = true;

        // Started after the spoken lines, right before the battle opens.
        int belUit = CrowdOnSendOut(ronde);
        if (belUit >= 0) SpeelMenigte(belUit);

        // The battle gets a new List holding the same members as the player's party.
        BattleScreen.Begin(new List<WhispInstance>(PlayerParty.Members), party, tegen.name,
                Taal.Tekst("{0} sent out {1}!", tegen.name, party[0].DisplayName), result =>
        {
            gewonnen = result;
            klaar = true;
        }, false);

        while (!klaar) yield return null;
        GameplayInput.CutscenePlaying = true;   // mag al toegekend zijn; zeker weten
        yield return new WaitForSeconds(0.5f);

        if (AudioSettings.TrainerOutroVoice)
            yield return gewonnen
                ? SceneDialogue.Narrate("champ_" + tegen.id + "_win",  tegen.winLine,  0f, tegen.name)
                : SceneDialogue.Narrate("champ_" + tegen.id + "_lose", tegen.loseLine, 0f, tegen.name);

        // WonRound comes before the Finished check, because winning round five is what leads into
        // the crowning.
        if (gewonnen)
        {
            Championship.WonRound();
            // Paid for every round won, the Final included.
            PlayerWallet.Earn(Prijs(ronde));

            if (Championship.Finished)
            {
                yield return DeKroning();
                // Klaar() staat al in DeKroning.
                yield break;
            }

            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("You are walked back off the floor."));
            yield return SceneDialogue.Narrate("champ_round" + ronde, Championship.BetweenRounds(ronde));
        }
        else
        {
            Championship.Lost();
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
                "Somebody takes your arm, kindly enough, and walks you back off the floor. That is your tournament. You may enter again whenever you are ready."));
        }

        if (LevelLoader.Instance != null)
            LevelLoader.Instance.LoadRoom(Hall, "from_arena");
        Klaar();
    }

    /// <summary>
    /// Beloning per gewonnen ronde.
    /// </summary>
    static int Prijs(int ronde)
    {
        // Round 1 pays 2000 and round 5 pays 6000. Rounds outside 1..5 are clamped, so round 0
        // pays 2000.
        return 1000 + Mathf.Clamp(ronde, 1, Championship.Rounds) * 1000;
    }

    /// <summary>
    /// Ends the match itself through Klaar; Run only breaks off after it.
    /// </summary>
    IEnumerator DeKroning()
    {
        GameplayInput.CutscenePlaying = true;

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("It is over, and the sound that comes down onto the floor is not like anything you have heard in this building."));

        Championship.CrowningLines krooning = Championship.Crowning;
        // With no chairman lines, the crowning goes straight to the applause.
        string[] regels = krooning.chairmanLines ?? new string[0];
        for (int i = 0; i < regels.Length; i++)
        {
            yield return SceneDialogue.Narrate("champ_chairman_" + (i + 1), regels[i], 0f, Taal.Tekst("The Chairman"));
            yield return new WaitForSeconds(0.4f);   // tussen twee beurten
        }

        // Na het laatste woord van de voorzitter: het applaus.
        SpeelMenigte(CrowdCount - 1);
        // Two seconds of applause before the music.
        yield return new WaitForSeconds(2f);

        // The crowning music, played once under the credits.
        AudioClip kroningsMuziek = Resources.Load<AudioClip>("Music/championship_crowning");
        // A missing track skips only the music; the credits still run.
        if (kroningsMuziek != null) AreaMusic.PlayOnce(kroningsMuziek);
        else Debug.Log("ChampionshipMatch: geen Music/championship_crowning.");

        IReadOnlyList<string> aftiteling = Championship.Credits;
        if (aftiteling.Count == 0)
            Debug.Log("ChampionshipMatch: er staan nog geen creditregels in credits.json.");
        // Each credit line has its own clip id, numbered from 1.
        for (int i = 0; i < aftiteling.Count; i++)
            yield return SceneDialogue.Narrate("credits_" + (i + 1), aftiteling[i]);

        // Een vaste tijd nadat de regels op zijn; geen toetsaanslag verwacht.
        yield return new WaitForSeconds(6f);

        // Laten zien wat er verkregen is
        if (LevelLoader.Instance != null)
            LevelLoader.Instance.LoadRoom(Thuis, "default");
        AreaMusic.EndBattle();

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "Your own ceiling. Your own window, with the morning coming through it. Somebody has put the thing you won on the desk, and it is still there."));

        // Het spel eindigt hier. Alleen in een actief opslagslot (1..N) wordt opgeslagen.
        if (GameSession.IsActive && GameSession.ActiveSlot >= 1)
        {
            // Only slots 1 and up are saved. SavedOnCrowning records which branch ran.
            SaveSystem.Save(GameSession.ActiveSlot);
            SavedOnCrowning = true;
            Debug.Log("ChampionshipMatch: opgeslagen in slot " + GameSession.ActiveSlot + ".");
        }
        else
        {
            SavedOnCrowning = false;
            Debug.Log("ChampionshipMatch: geen opslagvakje actief (slot " + GameSession.ActiveSlot + "); er is niets opgeslagen.");
        }

        Klaar();
    }

    // ---------- de menigte ----------

    /// <summary>
    /// Plays one crowd recording (0-based index into Menigtes) on the hall's flat source;
    /// out of range or a missing clip plays nothing.
    /// </summary>
    void SpeelMenigte(int index)
    {
        // An out-of-range index is ignored without a log, so callers may pass -1.
        if (index < 0 || index >= Menigtes.Length) return;

        string naam = Menigtes[index];
        AudioClip clip = Resources.Load<AudioClip>("Props/" + naam);
        if (clip == null) { Debug.Log("ChampionshipMatch: geen Resources/Props/" + naam + "."); return; }

        // Created once per match as a child of this object, so the Destroy in Klaar removes it
        // too.
        if (menigte == null)
        {
            GameObject menigteObject = new GameObject("Menigte");
            menigteObject.transform.SetParent(transform, false);
            menigte = menigteObject.AddComponent<AudioSource>();
            menigte.playOnAwake = false;
            // Het is de zaal, niet een plek.
            menigte.spatialBlend = 0f;
        }
        // Volume is read on every play, so a change to the setting applies from the next crowd.
        menigte.volume = AudioSettings.AmbientVolume;
        menigte.clip = clip;
        menigte.Play();
        // Set only when a clip actually started.
        LastCrowd = naam;
        Debug.Log("ChampionshipMatch: menigte " + naam + ".");
    }

    /// <summary>The crowd's own names, in the order they come across the match.</summary>
    static readonly string[] Menigtes = {
        "champ_crowd_r1", "champ_crowd_r2", "champ_crowd_r3", "champ_crowd_r4", "champ_crowd_r5"
    };

    /// <summary>
    /// The single exit: stops the crowd, hands input back and lets Begin start another match.
    /// </summary>
    void Klaar()
    {
        if (menigte != null && menigte.isPlaying) menigte.Stop();
        GameplayInput.CutscenePlaying = false;
        running = null;
        Destroy(gameObject);
    }
}
