using System.Collections;
using UnityEngine;

/// <summary>
/// The Black Whisp's announcement to the island once the player has been
/// crowned: the set in the corner comes on, the Whisp speaks down the wire,
/// and the Professor says what he makes of it before the set goes dead.
/// Plays once, as a cutscene.
/// </summary>
public class BlackWhispBroadcast : MonoBehaviour
{
    /// The crown. This script does NOT set this flag: the story, not the
    /// cutscene, decides when it is earned.
    public const string CrownFlag = "champion_crowned";

    /// Set the moment this has played, so it never plays again.
    public const string SeenFlag = "black_whisp_summons";

    /// <summary>
    /// running is non-null from Begin until Run finishes. That is what makes InProgress true and
    /// blocks a second host.
    /// </summary>
    static BlackWhispBroadcast running;

    public static bool InProgress { get { return running != null; } }

    /// Worth starting: the crown is held and the broadcast has not
    /// happened yet.
    public static bool Waiting { get { return GameFlags.IsSet(CrownFlag) && !GameFlags.IsSet(SeenFlag); } }

    public static void Begin()
    {
        // Begin does nothing while a broadcast is running or when it is not Waiting.
        if (running != null || !Waiting) return;
        var host = new GameObject("BlackWhispBroadcast");
        // The host survives scene loads, so the broadcast and its cleanup are not cut short.
        DontDestroyOnLoad(host);
        running = host.AddComponent<BlackWhispBroadcast>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        // While this is true the player is held; RoomWalker's walks wait it out as well.
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Black Whisp broadcast: starting.");

        yield return SceneDialogue.Narrate(
            "prof_broadcast_open",
            "That set has been talking to itself in the corner since the morning you walked out of the house, and nobody has listened to a word of it in a year. It is talking now. And the moment you come within reach of it, the sound stops -- not switched off, stopped, the way a room stops when somebody in it has decided to speak. What comes up where the picture was is a face, and it fills the screen, too close and too still. A towering brute, rough-hewn, the lines of it cut rather than grown, and two pointed horns going up out of the dark behind it. The eyes are yellow and lit from within, and they are angry, and they move over you the way a man looks at a thing whose price he is working out.",
            tail: 0.25f);

        yield return SceneDialogue.NarrateFromAfar(
            "blackwhisp_summons_one",
            @"So you are the kid all the fuss is about. The one responsible for liberating me. The one who beat the Harmony that had their fists inside my well of power.",
            tail: -0.1f,
            speaker: Taal.Tekst(@"The Black Whisp"));

        yield return SceneDialogue.Narrate(
            "prof_broadcast_voice",
            "And that does not come out of the television. It arrives behind your eyes, low enough to be felt through the floor. And it is laughing at you.",
            tail: -0.05f,
            speaker: "Professor Whisperous");

        yield return SceneDialogue.NarrateFromAfar(
            "blackwhisp_summons_two",
            @"You became the champion. And now I will be your next challenge. Three guardians. Three tests. Three tests to see whether you are worthy. Find them. Challenge them. Whether you beat them into submission or capture them is irrelevant to me. Prove yourself, and meet me.",
            tail: 0f,
            speaker: Taal.Tekst(@"The Black Whisp"));

        yield return SceneDialogue.Narrate(
            "prof_broadcast_close",
            "Then the screen goes dead. Not back to the broadcast -- dead, and the room is louder for it. Right, then. I have spent forty years listening to this island, and I know what a well of power is, and I know that one was not empty. Three of them, he says. Take one thing away from all of that and let the rest wait: the first is behind a wall of fire. That is what there is. I am not going to guess out loud at the rest.",
            tail: 0f);

        // The seen flag is set only after the last line. If the run stops earlier, Waiting stays
        // true and the broadcast can begin again.
        GameFlags.Set(SeenFlag);
        Debug.Log("Black Whisp broadcast: finished, 'black_whisp_summons' set.");

        // The flag is already set before input is released and running is cleared, so Waiting is
        // false by the time InProgress turns false.
        GameplayInput.CutscenePlaying = false;
        running = null;
        Destroy(gameObject);
    }
}
