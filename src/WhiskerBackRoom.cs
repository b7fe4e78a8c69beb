/*
 * Begin routes to one of two coroutines: a short empty-room narration once the leave flag is set,
 * or RunScene otherwise. RunScene is gated on HeardEnough, which needs every piece flag from the
 * room out front. Without them it only narrates the muffled voices and changes nothing. With them
 * it takes the cutscene lock and plays the overheard speech, the confrontation and the raid. It
 * then walks this object to departurePoint, sets the leave flag, releases the lock and destroys
 * its own GameObject. The two short branches never take the cutscene lock, so those narrations
 * play without blocking gameplay input.
 */
using System.Collections;
using UnityEngine;

/* Whisker Bay, the Salt House's back room: listening at the door. Until the
   player has picked up enough of the talk out front it means nothing; after
   that the Harmony Lieutenant is overheard, confronts the player, and leaves
   during the raid. */
public class WhiskerBackRoom : MonoBehaviour, IInteractScene
{
    /// <summary>
    /// Set only after the departure walk completes. While it is set, Begin always chooses
    /// Afterwards.
    /// </summary>
    public const string LeftFlag = "whisker_lieutenant_left";

    public AudioClip[] footstepClips;

    /// Where the lieutenant walks to when he leaves.
    public Vector3 departurePoint;

    /// <summary>
    /// The number of steps ScriptedWalk.ToPosition uses to cover the distance to departurePoint.
    /// </summary>
    const int DepartureSteps = 5;

    /// <summary>
    /// Blocks re-entry while any branch plays. Each branch clears it at its own end.
    /// </summary>
    bool running;

    /* The pieces of talk overheard in the room out front. */
    static readonly string[] Pieces = new string[]
    {
        "whisker_piece_bar",
        "whisker_piece_coat",
        "whisker_piece_ledger",
        "whisker_piece_intro",
        "whisker_piece_host"
    };

    /// <summary>How many of the pieces the player has heard.</summary>
    public static int PiecesHeard
    {
        get
        {
            // The count goes over the fixed list, so each piece counts once whatever order it was
            // heard in. For example, three of the five flags set gives 3. HeardEnough then stays
            // false until all five are set.
            int heard = 0;
            foreach (string piece in Pieces)
                if (GameFlags.IsSet(piece)) heard++;
            return heard;
        }
    }

    /// <summary>True once every piece has been heard.</summary>
    public static bool HeardEnough { get { return PiecesHeard >= Pieces.Length; } }

    public void Begin()
    {
        // A second interaction while a branch is still playing is ignored.
        if (running) return;

        running = true;
        StartCoroutine(GameFlags.IsSet(LeftFlag) ? Afterwards() : RunScene());
    }

    IEnumerator Afterwards()
    {
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("The back room is empty and the door stands open. Somebody has left a glass on the table with nothing in it, and the chair by the wall is where it was."), null);
        running = false;
    }

    IEnumerator RunScene()
    {
        Vector3 waar = transform.position;

        // Nothing is recorded on this path, so once the missing pieces are heard, the next listen
        // plays the full scene.
        if (!HeardEnough)
        {
            // Played without waiting, so the ear-to-door sound runs under the narration that
            // follows.
            SceneDialogue.Sound("scene_ear_to_door", waar, 1f);
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("You put your ear to the wood. Voices: several, low, and so level that none of them ever seems to be arguing. You cannot make anything of it. Whatever they are talking about, they are talking about it in the shorthand of people who all already agree -- and you have not heard enough of the room out here to know what any of it refers to."), null);
            running = false;
            yield break;
        }

        // The lock is taken only after the gate, so the input block applies to the full scene
        // alone.
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Whisker Bay back room scene started.");

        SceneDialogue.Sound("scene_ear_to_door", waar, 1f);
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("You put your ear to the wood, and this time the shorthand comes apart in your hands. The licence that took nine years and then arrived in a spring: theirs to arrange. The money that goes out monthly and comes back larger: theirs to send back. The people invited by somebody none of them has met: invited by whoever is behind this door. Somebody in there is reading a list of names and what each one is good for, and every name is a person you have just been drinking with."), null);

        yield return SceneDialogue.Play("whisker_lieutenant_overheard",
            "Excellent. They are useful, and they are useful precisely because they believe all of this is about them. Let them believe it. It costs us nothing, and it buys us a coastline.",
            waar, "The Harmony Lieutenant", 0f,
            Taal.Tekst("And then one voice takes the room, and you have heard it before. Standing beside a mayor's desk in Polino Village, being generous enough to explain."));

        // Here the sound is waited for, so the chair is heard before the narration describes it.
        yield return SceneDialogue.SoundAndWait("scene_chair_back", waar, 1f);
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("A chair goes back. Somebody says: sir, the car. Boots on floorboards, coming this way."), null);

        yield return SceneDialogue.SoundAndWait("scene_door_flung", waar, 1f);
        yield return SceneDialogue.Play("whisker_lieutenant_confront",
            "Of course. The child with the Whisps. Do you know, there is a word for somebody who listens at doors, and it is not a word people use about themselves. Did you understand any of it? No. You understood enough to look pleased with yourself, which is not the same thing, and never has been.",
            waar, "The Harmony Lieutenant", 0f,
            Taal.Tekst("The door goes out of your hands. He stops in the doorway, and if he is surprised he does not spend any of it on you."));

        /* The raid on the Salt House. */
        yield return SceneDialogue.SoundAndWait("scene_whistle_outside", waar, 1f);
        // Not awaited, so the raid noise continues underneath the narration of the raid.
        SceneDialogue.Sound("scene_raid", waar, 1f);
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("A whistle goes, once, out on the quay, and then again inside the room behind you. The front door of the Salt House comes open hard enough to hit the wall. Constable Aurin's voice, very loud and very calm, telling twenty of the most successful people on this coast to stay exactly where they are. Glass goes over. Somebody laughs, high and wrong."), null);

        yield return SceneDialogue.Play("whisker_lieutenant_parting",
            "We will see one another again. Rather sooner than you would like. My driver is waiting.",
            waar, "The Harmony Lieutenant", 0f,
            Taal.Tekst("He looks at the room the way you would look at weather. Then back at you, and smiles, which is worse."));

        // The lieutenant is this scene object itself: the walk moves its transform from the door
        // to departurePoint.
        yield return ScriptedWalk.ToPosition(transform, departurePoint, DepartureSteps, footstepClips);

        GameFlags.Set(LeftFlag);
        Debug.Log("Whisker Bay: the lieutenant has left the Salt House.");

        // Read after the walk, so the car leaves from the departure point rather than from the
        // door.
        SceneDialogue.Sound("scene_car_away", transform.position, 1f);
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("He goes out through all of it without hurrying and without anybody putting a hand on him. Outside, an engine that has been running all afternoon pulls away up the one road this town has."), null);

        // Cleared before Destroy, so OnDestroy finds running false and leaves the lock alone.
        GameplayInput.CutscenePlaying = false;
        running = false;
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Releases the input lock if the object is destroyed before the scene reaches its own end.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
