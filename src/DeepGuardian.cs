using System.Collections;
using UnityEngine;

/// <summary>
/// Round 2 of the Black Whisp: after the Pyrebrute, defeating Brinebrute, the guard of the
/// deep channel.
///
/// Finds the Brinebrute already spawned in the room, lets it come back after a while, and
/// records a win once. A guardian already settled but never answered plays the scene on waking.
/// </summary>
public class DeepGuardian : MonoBehaviour
{
    public const string Species = "Brinebrute";
    public const string SettledFlag = "brinebrute_settled";
    public const string SpokenFlag = "guardian_two_answered";

    public const string RoomId = "channel_deep";
    // How long the Brinebrute takes to come back.
    const float BackAfterSeconds = 45f;

    /// <summary>
    /// True once the Pyrebrute is settled, and until this guardian is.
    /// </summary>
    public static bool WantsYou { get { return GameFlags.IsSet("pyrebrute_settled") && !GameFlags.IsSet(SettledFlag); } }

    public UnityEngine.Transform player;

    bool talking;

    IEnumerator Start()
    {
        yield return null;   // let the procedural spawn settle

        // If no Brinebrute is found, this room cannot record a win, but a pending answer below
        // still plays.
        Whisp brute = Find();
        if (brute != null) brute.respawnSeconds = BackAfterSeconds;
        // This callback is the only place in this class that sets SettledFlag.
        if (brute != null) { brute.onBattleFinished = Finished; Debug.Log("Deep guardian: Brinebrute is standing on the channel floor."); }

        // Replays a scene that was cut off, because SpokenFlag is set only after all three lines.
        if (GameFlags.IsSet(SettledFlag) && !GameFlags.IsSet(SpokenFlag))
        {
            Debug.Log("Deep guardian: settled but never answered -- playing the scene now.");
            StartCoroutine(TheAnswer());
        }
    }

    Whisp Find()
    {
        foreach (Whisp whisp in FindObjectsOfType<Whisp>())
            if (whisp.whispName == Species) return whisp;
        return null;
    }

    void Finished(Whisp brute, bool won)
    {
        // A loss changes nothing, and neither does any win after the first.
        if (!won || GameFlags.IsSet(SettledFlag)) return;
        GameFlags.Set(SettledFlag);
        if (brute != null)
        {
            brute.GoForGood();
        }
        Debug.Log("Deep guardian: settled for good.");
        // talking stops a second copy from starting while one is already playing.
        if (!talking) StartCoroutine(TheAnswer());
    }

    // The way back up from the channel.
    public static void SwimForTheSurface()
    {
        // Refused during a battle or any scene.
        if (BattleScreen.InBattle || GameplayInput.CutscenePlaying) return;
        LevelLoader loader = LevelLoader.Instance;
        if (loader == null) return;
        // Static and started on the loader, so it needs no guardian instance.
        loader.StartCoroutine(GiveUp(loader));
    }

    static IEnumerator GiveUp(LevelLoader loader)
    {
        GameplayInput.CutscenePlaying = true;

        yield return SceneDialogue.Narrate(
            "prof_channel_giveup",
            "You push off the bottom and go up, and it takes a great deal longer than it has any right to. Whatever is down there does not follow. It does not need to -- you know perfectly well where it is, and so does the man with the boat.");

        // Back to the crossing.
        yield return CaptainFlinch.ResumeCrossing(false);
    }

    IEnumerator TheAnswer()
    {
        talking = true;
        GameplayInput.CutscenePlaying = true;

        yield return new WaitForSeconds(3f);   // let whatever the battle cost come off again

        yield return SceneDialogue.Narrate(
            "prof_guardian_two_open",
            "The weed goes slack. Whatever was holding the water in that shape lets go of it, and the whole floor of the channel is suddenly only a floor. And then, exactly as it did in your own front room, the weight arrives behind your eyes.",
            0.9f);

        yield return SceneDialogue.NarrateFromAfar(
            "blackwhisp_guardian_two",
            "Two. You are doing this rather better than I expected, and I do not say that often. Something in you is worth the trouble after all. Your third is near Ponthy Bay. Find it, and then find me -- I do not think either of us will have to wait very much longer.",
            1.1f,
            Taal.Tekst("The Black Whisp"));

        yield return SceneDialogue.Narrate(
            "prof_guardian_two_close",
            "Ponthy Bay. Well. That is the first time he has given you anything that is actually a place, and I would like to know why he has started being helpful. Get to the surface first. You have been down here a good deal longer than a person ought to be.",
            0f,
            "Professor Whisperous");

        // Set only after the last line, so an interrupted scene plays again on the next visit.
        GameFlags.Set(SpokenFlag);
        Debug.Log("Deep guardian: the Black Whisp has answered.");
        talking = false;

        // Back to the crossing.
        LevelLoader loader = LevelLoader.Instance;
        // With no loader there is no crossing to resume, so input is handed back here instead.
        if (loader == null) { GameplayInput.CutscenePlaying = false; yield break; }
        loader.StartCoroutine(CaptainFlinch.ResumeCrossing(true));
    }
}
