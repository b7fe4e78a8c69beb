using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// The laboratory's opening, played out with the cast it already had.
///
/// It begins by itself when the laboratory loads, unless a starter has already been chosen.
public class StarterCeremony : MonoBehaviour
{
    public LevelLoader levelLoader;
    public Transform player;      // used to walk the professor to the player
    public Transform professor;   // the Professor prefab
    public AudioClip[] footstepClips;

    public const string ChoseStarterFlag = "chose_starter";
    public const string ProfessorSpokeFlag = "professor_spoke";
    public const int StarterLevel = 5;
    /// <summary>
    /// 5 steps take 2.75 s, and he stops 2 units short of the player.
    /// </summary>
    const int ApproachSteps = 5;
    const int AsideSteps = 2;
    const float AsideDistance = 2f;
    const float StopDistance = 2f;
    const float PlaceholderClipSeconds = 4f;

    public bool CanChooseNow { get; private set; }
    bool ceremonyRunning;

    void Start()
    {
        // Already chose a starter on this character: do not loop the ceremony again.
        if (GameFlags.IsSet(ChoseStarterFlag)) return;

        StartCoroutine(RunIntroduction());
    }

    IEnumerator RunIntroduction()
    {
        ceremonyRunning = true;
        GameplayInput.CutscenePlaying = true;

        // A beat for the room to settle before anyone starts talking.
        yield return new WaitForSeconds(0.8f);

        yield return StartCoroutine(WalkProfessorToPlayer());
        yield return StartCoroutine(PlayClip("professor_intro", Taal.Tekst("Hello there. Welcome to my laboratory. I am Professor Whisperous, and I introduce new trainers into the world of Pulsebound. Near the end of the laboratory, three Whisps are currently patiently awaiting inspection by a young trainer like you. Why don't you inspect them and make your choice?")));
        yield return StartCoroutine(StepProfessorAside());

        GameplayInput.CutscenePlaying = false;
        ceremonyRunning = false;
        // Opens only after the intro and the step aside. OfferChoice ignores calls until then.
        CanChooseNow = true;
        GameFlags.Set(ProfessorSpokeFlag);
        Debug.Log("Starter ceremony: choice is now open.");
    }

    /// Called by WhispChoice for whichever of the three the player points at.
    public void OfferChoice(Whisp whisp)
    {
        if (!CanChooseNow || whisp == null) return;

        List<string> options = new List<string> { Taal.Tekst("Yes, choose {0}", whisp.whispName), Taal.Tekst("No, keep looking") };
        AccessibleMenu.Open(Taal.Tekst("{0} Do you choose this Whisp?", whisp.Describe()), options,
            picked => { if (picked == 0) StartCoroutine(RunHandover(whisp)); }, null, 1, startIndex: 0);
    }

    IEnumerator RunHandover(Whisp chosen)
    {
        // Closed at once, so a second pick cannot start another handover.
        CanChooseNow = false;
        ceremonyRunning = true;
        GameplayInput.CutscenePlaying = true;

        string chosenName = chosen.whispName;
        WhispInstance starter = WhispInstance.Create(chosenName, StarterLevel);
        // If Create returns null the party gets nothing, but the flag below is still set and the
        // scene goes on.
        if (starter != null)
        {
            PlayerParty.Add(starter);
            CatchLedger.Record(starter, LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : null, "starter");
        }

        // Set before any waiting. Leaving mid-scene will not replay the ceremony.
        GameFlags.Set(ChoseStarterFlag);

        // The rival's pick is the one that counters this choice.
        string rivalsPick = StarterTypes.CounterTo(chosenName);
        RivalProgress.StarterName = rivalsPick;
        RivalProgress.StarterType = StarterTypes.TypeOf(rivalsPick);
        Debug.Log("Starter chosen: " + chosenName + " -- rival takes " + rivalsPick);

        // The other two Whisps leave the lab for good.
        if (levelLoader != null)
            foreach (Transform t in levelLoader.CurrentWhisps)
                if (t != null) Destroy(t.gameObject);

        yield return new WaitForSeconds(0.6f);

        yield return StartCoroutine(WalkProfessorToPlayer());
        yield return StartCoroutine(PlayClip("professor_after_choice",
            Taal.Tekst("Excellent choice. Just the one I would have picked. If you come over here, then I have the Book of Whispers for you. This high-tech encyclopedia keeps track of all the Whisps you encounter during your travels, and will provide you with great detail about all of them. Keep it safe, keep it in one piece, as well as yourself. Be careful. But after all, have fun.")));
        PlayerInventory.Add(new ItemData { name = "Book of Whispers", category = "Key Items", description = Taal.Tekst("Records every Whisp you meet."), healAmount = 0 });
        SapiSpeech.Speak(Taal.Tekst("You received the Book of Whispers."));
        Debug.Log("Book of Whispers received.");

        if (starter != null)
        {
            // Optional, like the naming ceremony it is.
            bool naming = true;
            NicknamePrompt.Ask(starter, () => naming = false);
            while (naming || NameEntry.IsOpen) yield return null;
        }

        GameplayInput.CutscenePlaying = false;
        ceremonyRunning = false;

        // Point the compass at the next story objective.
        if (levelLoader != null)
        {
            StoryObjectiveData nextObjective = levelLoader.GetCurrentStoryObjective();
            if (nextObjective != null)
            {
                Transform newTarget = levelLoader.ResolveNamedTarget(nextObjective.targetName);
                if (newTarget != null)
                    levelLoader.SetPlayerChosenTarget(newTarget, true);
            }
        }
    }

    IEnumerator StepProfessorAside()
    {
        if (professor == null || player == null) yield break;

        // Step aside, off the path the player is about to walk.
        Vector3 aside = professor.position - player.right * AsideDistance;
        yield return ScriptedWalk.ToPosition(professor, aside, AsideSteps, footstepClips);
        Debug.Log("Professor stepped aside.");
    }

    IEnumerator WalkProfessorToPlayer()
    {
        yield return ScriptedWalk.ToPerson(professor, player, ApproachSteps, StopDistance, footstepClips);
    }

    /// Uses the recorded voice for an exact, known line -- else speaks the placeholder line,
    /// so no part of the ceremony ever waits on a clip that was not included.
    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        string gesproken;
        var clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out gesproken);
        if (clip != null)
        {
            // The voice sounds from the professor, or from this object if he is missing.
            OneShotAudio.PlayAtPoint(clip, professor != null ? professor.position : transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(clip.length);
        }
        else
        {
            if (SceneDialogue.OpnamesKlinken) Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- using a placeholder line.");
            SapiSpeech.Speak(gesproken); yield return DialogueAdvance.WaitAfterSpeaking(gesproken, PlaceholderClipSeconds);
        }
    }

    /// <summary>
    /// Releases the cutscene lock if the lab is unloaded mid-scene.
    /// </summary>
    void OnDestroy() { if (ceremonyRunning) GameplayInput.CutscenePlaying = false; }
}
