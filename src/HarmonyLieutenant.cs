using System.Collections;
using UnityEngine;

/// <summary>
/// The first man out of The Harmony Lodge. He finishes speaking and walks out on his own. He does not
/// fight the player and nobody fights him.
/// </summary>
public class HarmonyLieutenant : MonoBehaviour, IInteractScene
{
    public AudioClip[] footstepClips;
    public Vector3 departurePoint;
    public const string LeftFlag = "harmony_left_polino";

    const int DepartureSteps = 4;

    bool running;

    public void Begin()
    {
        // Runs one scene at a time, and never once he has left.
        if (running || GameFlags.IsSet(LeftFlag)) return;
        running = true;
        StartCoroutine(RunScene());
    }

    IEnumerator RunScene()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Harmony lieutenant scene started.");

        yield return SceneDialogue.Play("harmony_lieutenant_speech",
            "Hm. I do not understand how the two of you got in here. I put people on every way in. Ah, well. It hardly matters now. They have what they came for. Who are we? We are The Harmony. An organisation for the betterment of the world. And if either of you had one grain of sense between you, you would understand that everything The Harmony does, it does for humanity's own improvement. Not everyone sees that. But we do, do we not. Keep out of our way from here on. Now, I have somewhere to be.",
            transform.position, "The Harmony Lieutenant", 0f,
            Taal.Tekst("The man by the desk turns round without hurrying."));

        // He walks out on his own: this is his exit, not the player's.
        yield return ScriptedWalk.ToPosition(transform, departurePoint, DepartureSteps, footstepClips);

        // Set only once he has reached the departure point.
        GameFlags.Set(LeftFlag);
        Debug.Log("Harmony lieutenant has left the mayor's house.");

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("The door closes behind him. The room lets out a breath."));

        // Both are released before Destroy, so OnDestroy has nothing left to undo.
        GameplayInput.CutscenePlaying = false;
        running = false;
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Destroyed mid-scene, the cutscene mode he set is released here.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
