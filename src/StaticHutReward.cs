/*
 * Plays a one-time reward scene when its room loads: with the lieutenant flag set and the
 * heliwatch flag not yet set, the man in the hut thanks the player, hands over the Heliwatch item
 * and explains its use. Start runs as a coroutine, so the checks happen once per load, and running
 * lets OnDestroy release the cutscene lock if the object is removed mid-scene.
 */
using System.Collections;
using UnityEngine;

/// The man in the flyer's hut. Once the Lieutenant is beaten he hands over the Heliwatch,
/// once.
public class StaticHutReward : MonoBehaviour
{
    public Transform player;
    public Transform speaker;
    bool running;

    IEnumerator Start()
    {
        // Only once the Lieutenant is beaten, and only once.
        if (!GameFlags.IsSet("hyperdormia_lieutenant_beaten")) yield break;
        if (GameFlags.IsSet("heliwatch_given")) yield break;
        // A pause before the scene starts on room load.
        yield return new WaitForSeconds(1.2f);
        running = true;
        GameplayInput.CutscenePlaying = true;
        // Lines come from the speaker if assigned, else from this object.
        Vector3 where = speaker != null ? speaker.position : transform.position;

        yield return SceneDialogue.Play("static_flyer_thanks",
            "Sit down. No, do not, there is nowhere. Listen: I have been trying to get into that building for two years and you did it in an afternoon, and the reason I know what you did is that they have gone. All of them. The road is empty. So I went in this morning and I came out with what I needed, and I want you to have this, and I want you to have it before you say anything, because you are going to say it is too much and it is not.",
            where, "The Man in the Hut");

        // Set only after the thanks line, so a scene cut short before this replays in full on the
        // next load; the flag and the item are given in the same frame.
        GameFlags.Set("heliwatch_given");
        PlayerInventory.Add(Heliwatch.NewItem());
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("He puts something into your hand that is a good deal heavier than it looks."));
        yield return SceneDialogue.Play("static_flyer_heliwatch",
            "A Heliwatch. It is the eleventh one and it is the first one that works. Wind it, hold it out, and it will put you down at the door of any Whisp Hospital you have already stood inside. Control, Shift, F. Or find it in your key items, whichever you can reach faster. It does not run out, before you ask, and no, it will not carry a person. Yet.",
            where, "The Man in the Hut");
        Debug.Log("Heliwatch given.");
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    /// <summary>
    /// Releases the input lock if the object goes away while the scene is still playing.
    /// </summary>
    void OnDestroy() { if (running) GameplayInput.CutscenePlaying = false; }
}
