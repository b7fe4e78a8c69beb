using System.Collections;
using UnityEngine;

/// Tidegate Hall: Tournament Master Cassel walks the player down to his boat
/// and takes them aboard. The first time is the whole introduction; after that
/// he says a short line and steps aboard. While the hall's bridge is unfinished
/// he only calls across the hall.
public class TidegateMaster : MonoBehaviour, IInteractScene
{
    public const string AboardFlag = "tidegate_gone_aboard";
    public const string YachtRoom = "tidegate_yacht";
    public const string YachtSpawn = "from_hall";

    public AudioClip[] footstepClips;

    /// The player's root, walked down to the boat beside Cassel.
    public Transform player;

    /// Foot of the gangway, where the walk down ends.
    public Vector3 gangway;

    /// <summary>
    /// Number of steps ScriptedWalk.Together takes to bring the player and Cassel to the gangway.
    /// </summary>
    const int StepsToTheBoat = 6;

    bool running;

    public void Begin()
    {
        // Both branches set running before starting their coroutine, so a second interaction
        // during either scene is ignored.
        if (running) return;

        if (!TidegateBridge.IsDone)
        {
            /* The bridge is not finished yet: say so from across the hall
               instead of taking the player aboard. */
            running = true;
            StartCoroutine(RunAcross());
            return;
        }

        running = true;
        StartCoroutine(RunScene());
    }

    IEnumerator RunAcross()
    {
        GameplayInput.CutscenePlaying = true;

        yield return SceneDialogue.Play("tidegate_cassel_across", "There is a bridge for that, and it is not finished. I am not going to shout the whole conversation across my own hall. Lay the rest of it and come over.", transform.position, "Tournament Master Cassel");

        /* Say plainly what is still missing. */
        SapiSpeech.Speak(TidegateBridge.StateOfPlay());

        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    IEnumerator RunScene()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Tidegate master scene started.");

        if (!GameFlags.IsSet(AboardFlag))
        {
            yield return SceneDialogue.Play("tidegate_cassel_intro", "You will be the one who finished my bridge, then. Cassel. I run this hall, though the hall mostly runs itself and what I do is keep the timber coming. The Finnuckles are mine, and I am fond of them, and they are not carpenters; I stopped pretending otherwise a long time ago. You are the fourth this season to lay the last of those boards. The other three went home over them. Now. I do not fight in here, there is too much floor and too many opinions. My water is alongside. Come out, and bring whatever you have got.", transform.position, "Tournament Master Cassel");
        }
        else
        {
            yield return SceneDialogue.Play("tidegate_cassel_again", "Same water. Same question. After you.", transform.position, "Tournament Master Cassel");
        }

        /* Walk down to the boat together. */
        yield return ScriptedWalk.Together(player, transform, gangway, StepsToTheBoat, footstepClips, footstepClips);

        /* The yacht's door, then his warning about the step down. */
        yield return SceneDialogue.SoundAndWait("yacht_door", transform.position, 1f);

        yield return SceneDialogue.Play("tidegate_cassel_aboard", "Mind the step down. And mind it every time: she rolls a little when the tide is under her, and everybody finds that out the same way.", transform.position, "Tournament Master Cassel");

        // The flag is set only after the last line, so a scene cut short replays the full
        // introduction next time.
        GameFlags.Set(AboardFlag);
        // Input and the guard are released before the room load, so nothing after LoadRoom depends
        // on this object still being alive.
        GameplayInput.CutscenePlaying = false;
        running = false;

        /* The scene carries on aboard the yacht. */
        Debug.Log("Tidegate master: taking the player aboard.");
        LevelLoader.Instance.LoadRoom(YachtRoom, YachtSpawn);
    }

    void OnDestroy()
    {
        // A destroyed MonoBehaviour's coroutines stop, so the scene's own closing lines never run;
        // release the cutscene block here.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
