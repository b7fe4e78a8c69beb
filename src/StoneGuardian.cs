using System.Collections;
using UnityEngine;

/// <summary>
/// The guardian's second guard, and the only time this feels like a story
/// rather than something to catch and move on from.
///
/// Beating the Cairnbrute puts it down for good and, once it has, the Black
/// Whisp finally says something. Speech rather than a worldmap chat line,
/// because it has to land where the hall does.
/// </summary>
public class StoneGuardian : MonoBehaviour
{
    /// <summary>The Whisp this is about, by its species name, because there
    /// is one Cairnbrute and the scene exists on its account.</summary>
    public const string Species = "Cairnbrute";

    /// <summary>Set when it has been beaten.</summary>
    public const string SettledFlag = "cairnbrute_settled";

    /// <summary>Set once the Black Whisp has spoken, so it is said once.</summary>
    public const string SpokenFlag = "black_whisp_invitation";

    /// <summary>The hollow this lives in, so the hub can be told apart from
    /// "the guardian exists somewhere".</summary>
    public const string RoomId = "marrowdeep_hollow";

    public Transform player;

    // More slowly than anything else out here.
    private const float BackAfterSeconds = 45f;

    private bool talking;

    /// <summary>
    /// Runs as a coroutine so it can wait a frame. The hook-up below is redone on every load,
    /// because the handler lives on the Whisp and is never saved.
    /// </summary>
    private IEnumerator Start()
    {
        // Let Whisps.Awake catch what was planted in this hollow before
        // anything is asked for it.
        yield return null;

        // If no Cairnbrute is found, nothing is hooked up, but the flag check further down still
        // runs. A settled save can therefore still get its scene.
        Whisp brute = Find();
        if (brute != null)
        {
            // This only matters until the first win. After that GoForGood keeps it from coming
            // back at all.
            brute.respawnSeconds = BackAfterSeconds;
            // Plain assignment replaces any handler the Whisp already had, rather than adding to
            // it.
            brute.onBattleFinished = Finished;
            Debug.Log("Stone guardian: Cairnbrute is standing in the hollow.");
        }

        // Already settled but never answered (a save from before this
        // existed): play the answer rather than leaving the promise hanging.
        if (GameFlags.IsSet(SettledFlag) && !GameFlags.IsSet(SpokenFlag))
        {
            Debug.Log("Stone guardian: settled but never answered -- playing the scene now.");
            // This can run before any fight has happened, so the talking guard in Finished is what
            // stops a win during the scene from starting a second copy.
            StartCoroutine(TheAnswer());
        }
    }

    private Whisp Find()
    {
        foreach (Whisp whisp in FindObjectsOfType<Whisp>())
        {
            if (whisp.whispName == Species) return whisp;
        }
        return null;
    }

    private void Finished(Whisp brute, bool won)
    {
        // Losses, and wins after the first, do nothing. The settled flag is what makes a second
        // win harmless.
        if (!won || GameFlags.IsSet(SettledFlag)) return;

        // Set before the scene plays. A save taken mid-scene then loads as settled but not spoken,
        // and Start replays it.
        GameFlags.Set(SettledFlag);

        // After this it does not come back at all.
        if (brute != null) brute.GoForGood();
        Debug.Log("Stone guardian: settled for good.");

        if (!talking) StartCoroutine(TheAnswer());
    }

    /// <summary>
    /// The game simply taking the torches with it and speaking. The Black
    /// Whisp is the antagonist and it has to SOUND like it has won this bout
    /// already; the stone hollow going dark at the moment it speaks is what
    /// lands that.
    /// </summary>
    private IEnumerator TheAnswer()
    {
        // Both of these are cleared only at the end of the scene, after the last line has been
        // spoken.
        talking = true;
        GameplayInput.CutscenePlaying = true;

        // A beat of its own, so the hollow going dark is not the same frame
        // as the final blow.
        yield return new WaitForSeconds(3f);

        yield return SceneDialogue.Narrate("prof_guardian_three_open",
            "The torches go out. All of them, at once, and not from any draught -- they are simply not burning any more, " +
            "and the hollow is as dark as it was before anybody came down here. " +
            "And then, for the third time, the weight settles behind your eyes.",
            0.9f);

        yield return SceneDialogue.NarrateFromAfar("blackwhisp_guardian_three",
            "Congratulations, young trainer. You have proven most useful and resourceful. " +
            "Allow me to thank you in person, and to explain to you why I had to put you through this. " +
            "Visit me at the place where it all started for you. And my apologies for the damage. " +
            "It will be taken care of. I will be waiting for you.",
            1.2f, Taal.Tekst("The Black Whisp"));

        // The next shot is the professor's, reacting to the apology.
        yield return SceneDialogue.Narrate("prof_guardian_three_close",
            "The place where it all started for you. Well, that is my laboratory, " +
            "and I am standing in it, and I have just heard every word of that in my own head. " +
            "I am not going to tell you what to do. I will only say that he has been three for three on knowing exactly where you were, " +
            "and that the apology worries me a great deal more than the invitation does.");

        // Set only once all three lines have finished, so a scene that is cut short plays again on
        // the next load.
        GameFlags.Set(SpokenFlag);
        Debug.Log("Stone guardian: the Black Whisp has asked to meet.");

        GameplayInput.CutscenePlaying = false;
        talking = false;
    }
}


/// <summary>
/// This one does not fight. Approaching it is the whole of it, and if the
/// player knows the right name it settles rather than running.
/// </summary>
public class SwampTwigstalk : MonoBehaviour, IInteractScene
{
    public Transform player;

    private const string Prof = "Professor Whisperous";
    /// <summary>
    /// Static, so it is shared by every Twigstalk: only one of these scenes can run at a time
    /// anywhere. busy belongs to this one only.
    /// </summary>
    private static bool running;
    private bool busy;

    public void Begin()
    {
        if (busy || running) return;
        // A scene that drives GameplayInput.CutscenePlaying must never start
        // while a battle is open.
        if (BattleScreen.InBattle) return;
        StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        busy = true;
        running = true;
        GameplayInput.CutscenePlaying = true;

        // Taken once, so both sounds come from where he stood when the scene began.
        Vector3 where = transform.position;

        yield return SceneDialogue.Narrate("prof_twigstalk_first",
            "He is smaller than the ones you have fought out here, and he is not hiding. He is standing on a root " +
            "above the water with his back to the trunk, and he has been calling the same two notes for long enough that the rooks have stopped answering. " +
            "When he hears you he stops. He does not run.");

        SceneDialogue.Sound("scene_twigstalk_call", where);
        yield return new WaitForSeconds(1.4f);

        yield return SceneDialogue.Narrate("prof_twigstalk_closer",
            "You keep still. After a while he comes down off the root and stops again, further away than he was, and looks at you " +
            "the way you look at a road you are not sure of.");

        // A flag set elsewhere in the story. Without it the scene ends early and releases
        // everything it took.
        if (!GameFlags.IsSet("trench_tibb_asked"))
        {
            // Without the boy's name he does not know the player and goes
            // back to calling.
            yield return SceneDialogue.Narrate("prof_twigstalk_stranger",
                "And then he backs up onto the root again and starts calling. Whatever he is waiting for, it is not you -- " +
                "he does not know you, and out here that is the whole of it. Somebody he does know would be a different matter.");

            GameplayInput.CutscenePlaying = false;
            running = false;
            busy = false;
            yield break;
        }

        yield return SceneDialogue.Narrate("prof_twigstalk_press",
            "You keep still again, and this time it costs you longer. He comes the rest of the way in a rush, all at once, and stops against your leg with his " +
            "whole weight on it. Then he does it again, harder, and stays there. There is reed sugar dried into the leaves along his back and it is the same smell that was on the boy's sleeve.");

        SceneDialogue.Sound("scene_twigstalk_press", where);
        yield return new WaitForSeconds(1.2f);

        yield return SceneDialogue.Narrate("prof_twigstalk_found",
            "That is quite enough of that -- he has decided, and he decided some time before you did. " +
            "What you are hearing is a Whisp that has been on his own for two nights in a place he was not built for, " +
            "and has just worked out that he does not have to be any more. He will walk behind you now. " +
            "He will not go past the boards and he will not go past the far bank; he has been told once and it stuck. Take him home.");

        // The companion is started and placed before this object goes. Destroy takes effect after
        // the current frame, so the resets below still run.
        MarshCompanion.Start();
        if (LevelLoader.Instance != null) LevelLoader.Instance.PlaceCompanionNow();
        Destroy(gameObject);

        GameplayInput.CutscenePlaying = false;
        running = false;
        busy = false;
    }

    /// <summary>
    /// If the object goes mid-scene, this releases the shared input lock and the static guard.
    /// Otherwise no later Twigstalk scene could start.
    /// </summary>
    private void OnDestroy()
    {
        if (busy) { GameplayInput.CutscenePlaying = false; running = false; }
    }
}
