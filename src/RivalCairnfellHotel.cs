/*
 * Runs a rival battle that only opens after the player has rested at the hotel. Start either
 * removes this component at once, when DoneFlag is already set, or listens for flag changes and
 * waits for RestedFlag, then after a short delay and a quiet moment calls Begin, which the player
 * can also trigger by interacting. RunMeeting plays a greeting or a repeat line, AskAndAnswer
 * offers a yes/no menu and RunBattle fights and pays out. Whatever the result, the battle ends by
 * setting DoneFlag, which the flag listener turns into removing this component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Cairnfell: Rival waits by the wood stove in the hotel lobby. Once you have rested there, he asks for a battle.
// Order: warmth and bed first, then the battle.
public class RivalCairnfellHotel : MonoBehaviour, IInteractScene
{
    public const string DoneFlag = "rival_cairnfell_done";
    public const string RestedFlag = "rested_cairnfell_hotel";
    public const int PrizeCredits = 1400;
    /// <summary>
    /// The starter's level also picks its form through StarterFormAt; both partners use
    /// SecondLevel.
    /// </summary>
    public const int StarterLevel = 37;
    public const int SecondLevel = 36;

    public Transform player;
    public AudioClip[] footstepClips;

    const float MeetingDelay = 1.2f;

    bool running;
    /// <summary>
    /// Held only in memory, so a reloaded scene greets the player again.
    /// </summary>
    bool metOnce;
    /// <summary>
    /// Becomes true only once the battle actually begins; from then on Begin refuses, whether the
    /// player won or lost.
    /// </summary>
    bool started;

    void Start()
    {
        if (GameFlags.IsSet(DoneFlag)) { StapOpzij(); return; }
        // The listener reacts to DoneFlag whoever sets it, including RunBattle's own last step;
        // OnDestroy removes it again.
        GameFlags.Changed += KijkOfHetGeweestIs;
        StartCoroutine(WaitUntilRested());
    }

    void OnDestroy()
    {
        GameFlags.Changed -= KijkOfHetGeweestIs;
    }

    void KijkOfHetGeweestIs()
    {
        if (GameFlags.IsSet(DoneFlag)) StapOpzij();
    }

    void StapOpzij()
    {
        // Destroys only this component, so the rival's GameObject stays in the scene; Unity also
        // stops this component's coroutines with it.
        Destroy(this);
    }

    System.Collections.IEnumerator WaitUntilRested()
    {
        while (!GameFlags.IsSet(RestedFlag)) yield return null;
        yield return new WaitForSeconds(MeetingDelay);
        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) yield return null;
        // WaitUntilRested runs once per load, so after a declined offer only an interaction calls
        // Begin again.
        Begin();
    }

    public void Begin()
    {
        if (running || started || BattleScreen.InBattle) return;
        // Reached when the player interacts before resting; no coroutine starts and running stays
        // false.
        if (!GameFlags.IsSet(RestedFlag))
        {
            SapiSpeech.Speak(Taal.Tekst("{0} is warming his hands by the stove and does not look up. Rest your Whisps in the bed first.", RivalProgress.SpokenName));
            return;
        }
        running = true;
        StartCoroutine(RunMeeting());
    }

    System.Collections.IEnumerator RunMeeting()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Rival meeting in the Cairnfell hotel started.");
        string rival = RivalProgress.SpokenName;
        // The long greeting plays once; later attempts in the same session get the shorter line.
        if (!metOnce)
        {
            metOnce = true;
            yield return SceneDialogue.Play(
                "rival_cairnfell_greeting",
                "There you are. No, do not look like that, I am not psychic -- I came up the same pass you did, I just did it two days ago and I have not been warm since. Sit down. Boots off, that is the rule here and Maud means it. Right. Now that you are sitting down: I want a battle before either of us goes anywhere near that hall.",
                transform.position,
                rival);
        }
        else
        {
            yield return SceneDialogue.Play(
                "rival_cairnfell_again",
                "Still here. Still by this stove, and I have read that timetable four times. So. That battle. Have you thought about it?",
                transform.position,
                rival);
        }
        yield return AskAndAnswer();
    }

    System.Collections.IEnumerator AskAndAnswer()
    {
        bool answered = false;
        bool accepted = false;
        // Only the first item counts as yes; the cancel callback is treated as no.
        AccessibleMenu.Open(
            Taal.Tekst("{0} wants a battle before you go up to the hall. Do you accept?", RivalProgress.SpokenName),
            new List<string> { Taal.Tekst("Yes, battle him"), Taal.Tekst("No, not right now") },
            index => { accepted = (index == 0); answered = true; },
            () => { accepted = false; answered = true; },
            1, 0, true);
        while (!answered) yield return null;
        // Declining leaves started and DoneFlag unset, so the offer stays open.
        if (!accepted)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("{0} puts his boots back on and says he will be here a while. Walk back over whenever you like.", RivalProgress.SpokenName));
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }
        yield return RunBattle();
    }

    System.Collections.IEnumerator RunBattle()
    {
        List<WhispInstance> theirTeam = new List<WhispInstance>();
        WhispInstance starter = WhispInstance.Create(RivalProgress.StarterFormAt(StarterLevel), StarterLevel);
        if (starter != null) theirTeam.Add(starter);
        // Create can return null and such members are dropped, so the team may hold anywhere from
        // none to three Whisps.
        WhispInstance weepmire = WhispInstance.Create("Weepmire", SecondLevel);
        if (weepmire != null) theirTeam.Add(weepmire);
        WhispInstance strikehound = WhispInstance.Create("Strikehound", SecondLevel);
        if (strikehound != null) theirTeam.Add(strikehound);

        // Aborting here leaves started false, so the player can rest and ask again.
        if (theirTeam.Count == 0 || !PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("None of your Whisps are in any state to fight. Rest them in the bed first."));
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        started = true;
        bool finished = false;
        bool playerWon = false;
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members), theirTeam,
            RivalProgress.SpokenName,
            Taal.Tekst("{0} sent out {1}!", RivalProgress.SpokenName, theirTeam[0].DisplayName),
            won => { playerWon = won; finished = true; },
            false);
        while (!finished) yield return null;

        // Set again after the battle reports back, so the prize and closing lines stay inside the
        // cutscene.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(0.5f);
        if (playerWon)
        {
            PlayerWallet.Earn(PrizeCredits);
            SapiSpeech.Speak(Taal.Tekst("{0} hands over {1} credits. You now have {2}.", RivalProgress.SpokenName, PrizeCredits, PlayerWallet.Credits));
            yield return new WaitForSeconds(4f); // let the TTS clip finish before his next voiced line
            yield return SceneDialogue.Play(
                "rival_cairnfell_win",
                "That was better. That was properly better, and I am not going to stand here and pretend otherwise, because you would only enjoy it. Go on. Go and take the hall. I will be up there right behind you, and if you leave me anything at all to beat I shall be amazed.",
                transform.position,
                RivalProgress.SpokenName);
        }
        else
        {
            yield return SceneDialogue.Play(
                "rival_cairnfell_lose",
                "Right. Do not go up there yet. And I am not saying that to be smug -- I am saying it because she is a good deal heavier than I am and I only just took you. Go back down into the workings for an afternoon. There are people down there who train in the dark on purpose and they will tell you exactly why. Then come and have another go at me first, if you like. I am not going anywhere.",
                transform.position,
                RivalProgress.SpokenName);
        }

        Debug.Log("Rival meeting in Cairnfell finished, player won: " + playerWon);
        GameplayInput.CutscenePlaying = false;
        running = false;
        // Set after a win or a loss alike; the Changed listener then calls StapOpzij, removing
        // this component.
        GameFlags.Set(DoneFlag);
    }
}
