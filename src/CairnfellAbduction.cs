/*
 * Plays the scene, once, in which two strangers take the rival away outside the Cairnfell hall.
 * The scene runs only when the hall has been beaten and the rival met there, and it has not
 * already been played. After a short settle it waits until no input block, battle or dialogue
 * holds the player. It then sets `GameplayInput.CutscenePlaying` and steps through a fixed run of
 * positioned sounds and spoken lines, ending with narration. Only after that last narration does
 * it set `DoneFlag` and release the player. All sounds and lines play from the single point
 * `outsideTheHall`.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Where the rival is taken: once the Cairnfell hall has been beaten and
/// the rival met there, two strangers take him away outside the hall, and
/// the player is left to go and ask around town. Plays once; the flag it
/// sets keeps it from playing again.
/// </summary>
public class CairnfellAbduction : MonoBehaviour
{
    public const string DoneFlag = "rival_taken";
    public const string HallBeatenFlag = "cairnfell_master_beaten";
    public const string MetRivalFlag = "rival_cairnfell_done";

    public Transform player;
    public Vector3 outsideTheHall;

    /// A moment for the room to settle before the scene begins.
    const float SettleSeconds = 1.4f;

    void Start()
    {
        // Without both prerequisite flags, or once `DoneFlag` is set, the object removes itself at
        // once. For example, a hall beaten but a rival not yet met means no scene this time, and
        // the flags are checked again the next time this object starts.
        if (!GameFlags.IsSet(HallBeatenFlag) || !GameFlags.IsSet(MetRivalFlag) || GameFlags.IsSet(DoneFlag))
        {
            Destroy(gameObject);
            return;
        }
        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        yield return new WaitForSeconds(SettleSeconds);

        // Wait until nothing else has hold of the player.
        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking)
        {
            // The conditions are rechecked every frame. The scene starts on the first frame all
            // three are clear.
            yield return null;
        }

        // This is set only after the wait, so the waiting loop above never sees its own cutscene
        // as something holding the player.
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Cairnfell: the abduction scene has started.");

        Vector3 where = outsideTheHall;

        // `Sound` is not yielded, so the stamping plays under the rival's line that follows.
        // `SoundAndWait` calls are yielded, so each one finishes before the next line begins.
        SceneDialogue.Sound("scene_snow_stamp", where, 1f);
        // The rival's lines carry `RivalProgress.SpokenName` as the speaker, which falls back to
        // "Rival" when no name is set. The strangers' lines pass null instead.
        yield return SceneDialogue.Play(
            "cairnfell_taken_rival_waiting",
            "There you are! No, do not tell me, I could hear that rail from out here. Well? How did she fight? Everybody says she just stands there and lets you make the mistake -- is that true? Did you get across the floor first time? Because I have been at the bottom of these steps for twenty minutes working up to it, and I am not proud of that.",
            where, RivalProgress.SpokenName, 0f, null);

        yield return SceneDialogue.SoundAndWait("scene_snow_steps_close", where, 1f);
        yield return SceneDialogue.Play(
            "cairnfell_taken_man",
            "Good evening. Forgive the interruption. You are a remarkably difficult young man to catch on his own, and my colleague and I have been hoping to have a word for nine days now. No -- not you. Him. You will stay exactly where you are.",
            where, null, 0f, null);

        SceneDialogue.Sound("scene_coat_grab", where, 1f);
        yield return SceneDialogue.Play(
            "cairnfell_taken_rival_what",
            "Sorry -- who? That is not -- no, that is not funny. Take your hand off my arm. Take your hand -- you are not from the hall, are you. You are not from anywhere.",
            where, RivalProgress.SpokenName, 0f, null);

        yield return SceneDialogue.SoundAndWait("scene_snow_steps_second", where, 1f);
        yield return SceneDialogue.Play(
            "cairnfell_taken_woman",
            "There now. That is better. This will not take long at all, and nobody needs to be frightened. Least of all you, standing there. You will want to remember that there was nothing you could have done. People find that a great comfort, afterwards.",
            where, null, 0f, null);

        yield return SceneDialogue.SoundAndWait("scene_car_arrive_snow", where, 1f);
        SceneDialogue.Sound("scene_dragged_snow", where, 1f);
        yield return SceneDialogue.Play(
            "cairnfell_taken_rival_shout",
            "Get off -- GET OFF ME -- listen to me, they are going to the --",
            where, RivalProgress.SpokenName, 0f, null);

        yield return SceneDialogue.SoundAndWait("scene_door_flung", where, 1f);
        yield return SceneDialogue.SoundAndWait("scene_car_away", where, 1f);
        yield return SceneDialogue.SoundAndWait("scene_street_settles", where, 1f);
        // A fixed pause of 1.2 seconds on top of the settling street sound, before the narration
        // starts.
        yield return new WaitForSeconds(1.2f);

        yield return SceneDialogue.Narrate(
            "cairnfell_taken_aftermath",
            "He shouts your name once, and it is cut off. It is the last thing you hear from him. The street is very quiet. There is snow coming down again, and two sets of boot prints leading to the kerb and none leading away from it. You stand there and go over it. Two people who had spent nine days telling anybody who would listen how cold it was, in coats that were never meant for this town. A car that took the turn at the bottom of the square without sliding on ice that everything else slides on. And it went south. Not down the valley road, where the cart goes. South. South is three days. Down out of the snow, past the mouth of the workings, and then a long grey country of bare rounded hills with the quarries cut into their sides and nothing growing on top of them. The road climbs the whole way and then stops climbing, and gives out against a face of rock with a hole cut into it and lamps strung along the roof. You have been there. It is where somebody first handed you something for winning, and where you went in afterwards and came out the other side. You have done that walk once already, in the other direction, and you were not in a hurry then. Somebody in this town saw something. Nine days is a long time to stand in a square without being noticed, and nobody up here has anything to do but notice. Go and ask.",
            0f, null);

        // The flag is written only after the narration has finished, so the scene counts as played
        // only once it has run to the end.
        GameFlags.Set(DoneFlag);
        Debug.Log("Cairnfell: the rival has been taken.");

        // This hands control back to the player. Nothing else in this scene releases the cutscene
        // state.
        GameplayInput.CutscenePlaying = false;
    }
}
