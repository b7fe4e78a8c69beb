using System.Collections;
using UnityEngine;

// Rival's goodbye in Polino Village: he waits outside, and when you walk up to him he says goodbye and leaves.
// Purely his own lines, so it is plain dialogue.
public class RivalPolinoFarewell : MonoBehaviour
{
    public const string DoneFlag = "rival_polino_farewell_done";

    public Transform player;
    public AudioClip[] footstepClips;
    public float triggerRadius = 6f;

    const float CheckInterval = 0.2f;
    float nextCheck;
    bool running;

    void Update()
    {
        if (running || player == null || GameplayInput.Blocked || BattleScreen.InBattle) return;
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;
        Vector3 diff = player.position - transform.position;
        diff.y = 0f;
        // triggerRadius is compared squared. The default 6 gives 36.
        if (diff.sqrMagnitude <= triggerRadius * triggerRadius)
        {
            running = true;
            StartCoroutine(RunFarewell());
        }
    }

    System.Collections.IEnumerator RunFarewell()
    {
        // Wait out whatever line is still playing before he starts.
        while (DialogueGate.IsSpeaking) yield return null;
        // The lock is taken only after any speech has ended, so the player keeps control while
        // waiting.
        GameplayInput.CutscenePlaying = true;
        yield return SceneDialogue.Play(
            "rival_polino_farewell",
            "I have been standing out here trying to make that make sense, and it does not. A man in grey, in the mayor's office, for a week, and a whole town deciding not to look at it. Those people were not from here. Anyway -- the way down is open, and I have got my own road to be getting on with. See you further along it. See you later.",
            transform.position,
            RivalProgress.SpokenName,
            0f,
            Taal.Tekst("{0} is waiting for you outside.", RivalProgress.SpokenName));
        yield return ScriptedWalk.InPlace(transform, 4, footstepClips);
        // The flag is set after the walk-off, so a destroy before this point leaves it unset.
        GameFlags.Set(DoneFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Rival has left Polino Village.");
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // This releases the cutscene lock if the object goes away mid-farewell.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
