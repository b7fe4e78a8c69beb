/*
 * Runs the hospital rival meeting that repeats until the player wins. Start removes the whole
 * object once BeatenFlag is set; otherwise, after a short delay and once input, battle and speech
 * are free, it calls Begin, which an interaction can also call. RunMeeting plays the long greeting
 * the first time and a rematch line after, AskAndAnswer asks yes or no, and RunBattle fights and
 * hands off to WinAftermath or LossAftermath. Only a win sets BeatenFlag and destroys the object;
 * a decline or loss just releases the cutscene and clears running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The first meeting, at the Polino Hospital: Rival greets you, hears how your journey went and asks for a battle
// through a yes/no voice menu. Winning pays credits and sends him on his way; losing lets you rest and try again.
public class RivalPolinoHospital : MonoBehaviour, IInteractScene
{
    public const string BeatenFlag = "rival_polino_beaten";
    public const int PrizeCredits = 500;
    public const int HumgrubLevel = 10;
    public const int StarterLevel = 12;

    public Transform player;
    public AudioClip[] footstepClips;

    const float MeetingDelay = 1.5f;

    bool running;
    /// <summary>
    /// Memory only: a reloaded scene plays the full greeting again.
    /// </summary>
    bool metOnce;

    void Start()
    {
        // Removes the whole GameObject, not only the component, so the rival no longer appears.
        if (GameFlags.IsSet(BeatenFlag)) { Destroy(gameObject); return; }
        StartCoroutine(OpenWhenTheRoomIsQuiet());
    }

    System.Collections.IEnumerator OpenWhenTheRoomIsQuiet()
    {
        yield return new WaitForSeconds(MeetingDelay);
        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) yield return null;
        // This coroutine runs once per load; after a decline or loss only an interaction reaches
        // Begin again.
        Begin();
    }

    public void Begin()
    {
        // running stops a second start, for example an interaction while the automatic one is
        // already playing.
        if (running || BattleScreen.InBattle) return;
        running = true;
        StartCoroutine(RunMeeting());
    }

    System.Collections.IEnumerator RunMeeting()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Rival meeting in Polino hospital started.");
        string rival = RivalProgress.SpokenName;

        if (!metOnce)
        {
            metOnce = true;
            yield return SceneDialogue.Play(
                "rival_polino_greeting",
                "There you are! I thought that was you coming up the road. Half a mountain between us, and you still turn up in the same room. So -- go on. How has it gone out there?",
                transform.position,
                rival,
                0f,
                Taal.Tekst("{0} sounds delighted to run into you here, of all places.", rival));
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("You tell him how your journey has gone so far."));
            yield return SceneDialogue.Play(
                "rival_polino_interested",
                "Huh. That is genuinely interesting. All of it. Which means you have been busy -- so let us find out how busy. Right here. Right now. One battle.",
                transform.position,
                rival,
                0f,
                Taal.Tekst("{0} hears you out.", rival));
        }
        else
        {
            // Plays for any later attempt in the same session, after a decline as well as after a
            // loss.
            yield return SceneDialogue.Play(
                "rival_polino_rematch",
                "Changed your mind, then. Good. Same offer, same me. Whenever you are ready.",
                transform.position,
                rival,
                0f,
                Taal.Tekst("{0} turns round as you come back over.", rival));
        }

        yield return AskAndAnswer();
    }

    System.Collections.IEnumerator AskAndAnswer()
    {
        bool answered = false;
        bool accepted = false;

        // Index 0 is yes; cancelling the menu counts as no.
        AccessibleMenu.Open(
            Taal.Tekst("{0} wants a battle. Do you accept?", RivalProgress.SpokenName),
            new List<string> { Taal.Tekst("Yes, battle him"), Taal.Tekst("No, not right now") },
            index => { accepted = (index == 0); answered = true; },
            () => { accepted = false; answered = true; },
            1, 0, true);
        while (!answered) yield return null;

        // Declining sets no flag, so the next Begin goes straight to the rematch line.
        if (!accepted)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("{0} shrugs and stays where he is. Walk back over to him whenever you want that battle.", RivalProgress.SpokenName));
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        yield return RunBattle();
    }

    System.Collections.IEnumerator RunBattle()
    {
        // Humgrub (lv 10) and the old starter.
        List<WhispInstance> theirTeam = new List<WhispInstance>();
        WhispInstance humgrub = WhispInstance.Create("Humgrub", HumgrubLevel);
        if (humgrub != null) theirTeam.Add(humgrub);
        // An empty StarterName falls back to Guppunch; either way the starter is level 12.
        WhispInstance starter = WhispInstance.Create(string.IsNullOrEmpty(RivalProgress.StarterName) ? "Guppunch" : RivalProgress.StarterName, StarterLevel);
        if (starter != null) theirTeam.Add(starter);

        // Either failure aborts with the same rest message before the battle screen opens.
        if (theirTeam.Count == 0 || !PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("None of your Whisps are in any state to fight. Rest them in the bed first."));
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        bool finished = false;
        bool playerWon = false;
        // The player's party is passed as a new list object; the callback stores the result and
        // ends the wait below.
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members), theirTeam,
            RivalProgress.SpokenName,
            Taal.Tekst("{0} sent out {1}!", RivalProgress.SpokenName, theirTeam[0].DisplayName),
            won => { playerWon = won; finished = true; },
            false);

        while (!finished) yield return null;

        // Set again after the battle reports back, so the aftermath runs inside the cutscene.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(0.5f);
        if (playerWon) yield return WinAftermath();
        else yield return LossAftermath();
    }

    System.Collections.IEnumerator WinAftermath()
    {
        // Earn runs first, so the spoken total already includes the prize: 120 held becomes 620.
        PlayerWallet.Earn(PrizeCredits);
        SapiSpeech.Speak(Taal.Tekst("{0} hands over {1} credits. You now have {2}.", RivalProgress.SpokenName, PrizeCredits, PlayerWallet.Credits));
        yield return new WaitForSeconds(4f); // let the TTS clip finish before his next voiced line

        yield return SceneDialogue.Play(
            "rival_polino_defeat",
            "All right. All right, that was a real one. You have been working. I am going to get this lot seen to, and then I am going straight up to the hall -- and I would rather be there before you are. Go and earn that stamp. See you later.",
            transform.position,
            RivalProgress.SpokenName,
            0f,
            Taal.Tekst("{0} takes it better than he used to.", RivalProgress.SpokenName));
        // Set after his line but before the walk in place, so the win holds even if the object
        // goes away during the walk.
        GameFlags.Set(BeatenFlag);
        yield return ScriptedWalk.InPlace(transform, 4, footstepClips);

        Debug.Log("Rival beaten in Polino hospital; he has moved on.");
        GameplayInput.CutscenePlaying = false;
        // Cleared before Destroy, so OnDestroy does not touch the cutscene state a second time.
        running = false;
        Destroy(gameObject);
    }

    // A loss plays out once and Rival stays. BeatenFlag is never set by losing, so the normal
    // greeting/ask/menu loop is exactly what runs next time.
    System.Collections.IEnumerator LossAftermath()
    {
        // No credits change on a loss in this code.
        yield return SceneDialogue.Play(
            "rival_polino_win",
            "Ha! And there it is. Do not look like that. There is a bed right behind you and I am not going anywhere. Patch them up. I will wait.",
            transform.position,
            RivalProgress.SpokenName,
            0f,
            Taal.Tekst("{0} sounds far too pleased with himself.", RivalProgress.SpokenName));
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("The bed is right here. Rest your Whisps, then walk back over to {0} to try again.", RivalProgress.SpokenName));

        GameplayInput.CutscenePlaying = false;
        // With running false and metOnce true, the next Begin goes through the rematch line and
        // menu.
        running = false;
    }

    void OnDestroy()
    {
        // Releases the cutscene only when the object goes away while a meeting is still running.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
