using System.Collections;
using UnityEngine;

// The woman with the lamp at the mouth of the caverns. The first time you come near
// she steps out and gives the full rules of the run; after that she only speaks when
// spoken to, and then gives a short reminder.
public class CavernVisitorGreeting : MonoBehaviour, IInteractScene
{
    // Set once a greeting has been heard.
    public const string GreetedFlag = "cavern_visitor_greeted";
    void Update()
    {
        if (running || player == null || GameplayInput.Blocked || BattleScreen.InBattle)
            return;

        // Once greeted, she no longer steps out on her own.
        if (GameFlags.IsSet(GreetedFlag))
        {
            // Only the automatic approach is switched off; Begin still runs when she is spoken to.
            enabled = false;
            return;
        }

        // A distance check five times a second rather than every frame.
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;

        var delta = player.position - transform.position;
        // Height is ignored, so only distance across the ground counts.
        delta.y = 0f;
        // Compared squared: the default radius of 7 means a squared distance of 49 or less.
        if (delta.sqrMagnitude <= triggerRadius * triggerRadius)
            Begin();
    }

    // How close the player comes before she steps out.
    public float triggerRadius = 7f;
    const float CheckInterval = 0.2f;
    const float PlaceholderClipSeconds = 4f;
    float nextCheck;

    // The long warning, and the short reminder said every time after.
    // What is said is the same either way: what changes is
    // how much of it there is to sit through.
    public string greetingClip = "cavern_visitor_intro";
    public string repeatClip = "cavern_visitor_repeat";
    public Transform player;

    bool running;

    // What is spoken when there is no recording.
    public const string GreetingWords =
        "Hold on. You are going down there? Then listen, because nobody tells you this twice."
        + " The caverns run in three sections, one behind the other, and a door stands between each of them."
        + " Those doors want four digits. There are three trainers waiting in every section, and"
        + " one of the three is carrying a scrap of paper with that section's four digits on it."
        + " Which one it is changes every time, so there is no learning it."
        + " Beat them until the paper turns up, then work the dial on the door."
        + " You can hear the paper again any time from the key items in your bag."
        + " And here is the part people come back up crying about."
        + " If you leave these caverns for any reason at all, to heal or to buy so much as one more Vessel,"
        + " every scrap you are carrying stops being worth anything, and the doors are set again."
        + " You go down once, or you go down over. Think about that before you take a step.";

    public const string RepeatWords =
        "Right, from the top. Three sections, a door between each, four digits on every door."
        + " Three trainers to a section and one of them has the paper, and it is never the same one twice."
        + " And you do not go back up. Not to heal, not for supplies, not for anything."
        + " Go up and you start the whole thing over.";

    public void Begin()
    {
        // Guards against a second start while the approach trigger and an interaction overlap.
        if (running) return;
        running = true;
        StartCoroutine(RunGreeting());
    }

    IEnumerator RunGreeting()
    {
        GameplayInput.CutscenePlaying = true;
        // Read before the flag is set below, which is the only thing that picks the long version
        // over the short one.
        var firstMeeting = !GameFlags.IsSet(GreetedFlag);

        yield return PlayClip(firstMeeting ? greetingClip : repeatClip,
            firstMeeting ? GreetingWords : RepeatWords,
            Taal.Tekst(firstMeeting ? "A woman with a lamp steps out of the dark before you have gone three paces." : "She lifts her lamp again."));

        // Marked as heard whichever of the two was said.
        GameFlags.Set(GreetedFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    // Plays the recorded clip when there is one; otherwise speaks the stage direction
    // and the line, waiting long enough for each to be heard.
    IEnumerator PlayClip(string clipName, string spokenPlaceholder, string stageDirection = null)
    {
        var line = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out var tekst);
        if (line != null)
        {
            OneShotAudio.PlayAtPoint(line, transform.position, 1f,
                OneShotAudio.AudioCategory.Dialogue);
            // Waits out the recording's own length, so the clip is not cut off.
            yield return Herhaling.WachtOpOpname(line.length);
            yield break;
        }
        if (SceneDialogue.OpnamesKlinken)
            Debug.Log($"No '{clipName}' clip in Resources/Dialogue -- using a placeholder line.");

        if (!string.IsNullOrEmpty(stageDirection))
        {
            SapiSpeech.Speak(stageDirection);
            yield return DialogueAdvance.WaitAfterSpeaking(stageDirection, 0f);
        }

        SapiSpeech.Speak(tekst);
        // About 3.5 words a second plus one second, with a 4 second floor: 60 words wait about
        // 18.1 seconds, and 10 words get the full 4.
        var words = tekst.Split(' ').Length;
        yield return DialogueAdvance.WaitAfterSpeaking(tekst,
            Mathf.Max(PlaceholderClipSeconds, words / 3.5f + 1f));
    }
}
