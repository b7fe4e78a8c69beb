using System.Collections;
using UnityEngine;

/// <summary>
/// The Vapor Vent Junction's guardian: a Pyrebrute that comes back a while after
/// it is beaten. The first win settles it for good, and then the Black Whisp
/// speaks, once.
/// </summary>
public class VentGuardian : MonoBehaviour
{
    public Transform player;

    public const string Species = "Pyrebrute";

    /// Set on the first win against the guardian.
    public const string SettledFlag = "pyrebrute_settled";

    /// Once the Black Whisp has spoken it is not said again on any later visit.
    public const string SpokenFlag = "guardian_one_answered";

    /// How long the guardian takes to come back after it is beaten.
    const float BackAfterSeconds = 45f;

    /// <summary>
    /// Start runs as a coroutine so it can wait one frame for the room's Whisps.
    /// </summary>
    IEnumerator Start()
    {
        /* One frame for the room's Whisps to exist. */
        yield return null;

        Whisp brute = Find();
        // With no Pyrebrute found, no respawn or callback is wired, but an owed answer below still
        // plays.
        if (brute != null)
        {
            // A beaten guardian returns after 45 seconds until the first win calls GoForGood.
            brute.respawnSeconds = BackAfterSeconds;
            brute.onBattleFinished = Finished;
            Debug.Log("Vent guardian: Pyrebrute is standing at the vent floor.");
        }

        /* The guardian may be settled while the Black Whisp has not spoken yet:
           say it on arrival. */
        if (GameFlags.IsSet(SettledFlag) && !GameFlags.IsSet(SpokenFlag))
        {
            Debug.Log("Vent guardian: settled but never answered -- playing the scene now.");
            StartCoroutine(TheAnswer());
        }
    }

    Whisp Find()
    {
        foreach (Whisp w in Object.FindObjectsOfType<Whisp>())
            if (w.whispName == Species) return w;

        return null;
    }

    void Finished(Whisp brute, bool won)
    {
        // Only the first win counts. Losses and any later wins change nothing.
        if (!won || GameFlags.IsSet(SettledFlag)) return;

        GameFlags.Set(SettledFlag);
        if (brute != null) brute.GoForGood();

        Debug.Log("Vent guardian: settled for good.");
        // busy stops a second run when Start has already begun the answer on arrival.
        if (!busy) StartCoroutine(TheAnswer());
    }

    bool busy;

    IEnumerator TheAnswer()
    {
        busy = true;
        GameplayInput.CutscenePlaying = true;

        yield return new WaitForSeconds(3f);

        yield return SceneDialogue.Narrate("prof_guardian_heat",
            "The heat goes out of the floor. Not slowly. All at once, the way a room changes when somebody has left it. And then the same weight settles behind your eyes as it did in front of the television at home.", 0.9f);

        yield return SceneDialogue.NarrateFromAfar("blackwhisp_guardian_one",
            "Congratulations. One challenged, two to go. Perhaps you are more valuable than I presumed. Your second challenge awaits you at great depths.", 1.1f, Taal.Tekst("The Black Whisp"));

        yield return SceneDialogue.Narrate("prof_guardian_one",
            "Two left, then. And a direction that is barely a direction. Great depths, he says, and I shall not insult you by pretending that narrows it down as far as either of us would like.");

        // SpokenFlag is set last, so an answer cut short plays again from Start on the next visit.
        GameFlags.Set(SpokenFlag);
        Debug.Log("Vent guardian: the Black Whisp has answered.");
        GameplayInput.CutscenePlaying = false;
        busy = false;
    }
}
