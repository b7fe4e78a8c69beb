using System.Collections;
using UnityEngine;

/// <summary>
/// The catching lesson: a trainer offers to show the player how to catch a wild Whisp, walks up to
/// one, and demonstrates the catch in a staged battle while explaining each step.
///
/// THE ORDER OF READING below is the order of play.
/// </summary>
public class RouteTutorialTrainer : MonoBehaviour
{
    /// <summary>
    /// Set only where the lesson reaches its end, in LeaveTheRoute(); once it is set, Offer() never
    /// starts the lesson again.
    /// </summary>
    public const string DoneFlag = "route_tutorial_done";

    public LevelLoader levelLoader;

    /// <summary>
    /// The player, for the walk-up and the demonstration. Optional; without it the trainer does the
    /// demonstration from where he stands.
    /// </summary>
    public Transform player;

    public AudioClip[] footstepClips;

    const int WalkSteps        = 5;
    const int LeavingSteps     = 4;
    const float StopDistance   = 3f;

    // How long a spoken placeholder line is given when there is no clip for it.
    const float PlaceholderClipSeconds = 4f;

    // Whom the demonstration uses.
    const string DemoWhispSpecies = "Humgrub";
    const int    DemoWhispLevel   = 6;

    // Every clip the lesson can play, loaded through SceneDialogue.Kies.
    public static readonly string[] AllClips =
    {
        "route_lesson_offer", "route_lesson_declined", "route_lesson_later",
        "route_lesson_find", "route_lesson_find_mouse", "route_lesson_find_pad",
        "route_lesson_wild", "route_lesson_weaken",
        "route_lesson_again", "route_lesson_enough", "route_lesson_vessel",
        "route_lesson_vessel_mouse", "route_lesson_vessel_pad",
        "route_lesson_broke_out", "route_lesson_caught", "route_lesson_fainted", "route_lesson_goodbye",
    };

    /// <summary>
    /// What one clip says, written out, for the Dialogue folder's manifest.
    ///
    /// The texts are word for word what the lesson speaks with no clip on disk -- the same strings the
    /// trainer passes to PlayClip(). Keep them in step when a line is rewritten, or the manifest will
    /// print yesterday's words.
    /// </summary>
    public static string Line(string clip)
    {
        // Every name in AllClips has a case here, including each control-scheme variant.
        switch (clip)
        {
            case "route_lesson_offer":
                return "Hold on a moment. I saw that battle, and I saw what you were just handed. Five Vessels, and nobody has shown you how to use one, have they? Catching is easier shown than explained. I can walk you through it right now, step by step. It takes a few minutes.";
            case "route_lesson_declined":
                return "Fair enough. I will be over where I was standing. Come and talk to me whenever you want it.";
            case "route_lesson_later":
                return "Changed your mind? Good. Catching is easier shown than explained.";
            case "route_lesson_find":
                return "First you have to find one. Wild Whisps are in your Whisp list, on Control Shift W. Walk up to one until you are right beside it and press Enter. That starts the battle. Follow me.";
            case "route_lesson_find_mouse":
                return "First you have to find one. Wild Whisps are in your Whisp list, on Control Shift W. Walk up to one until you are right beside it and click the left mouse button. That starts the battle. Follow me.";
            case "route_lesson_find_pad":
                return "First you have to find one. Wild Whisps are in your Whisp list: press up on the D-pad. Walk up to one until you are right beside it and press the bottom button: A on an Xbox pad, Cross on a PlayStation one. That starts the battle. Follow me.";
            case "route_lesson_wild":
                return "This is a wild one, and that matters. You can only catch a wild Whisp. One that belongs to a trainer will never go into your Vessel.";
            case "route_lesson_weaken":
                return "Do not throw yet. A healthy Whisp breaks straight out. First I wear it down, and for that I choose Fight and pick a move. Listen to its health after every hit.";
            case "route_lesson_again":
                return "Still too strong. Again.";
            case "route_lesson_enough":
                return "That is about right. It is worn down but still standing, and that is exactly where you want it. Knock it out and there is nothing left to catch. If you lose count on a keyboard, press Shift and H in your own battles and you are told how much health the other one has left.";
            case "route_lesson_vessel":
                return "Now the Vessel. In the battle menu I go down to Bag and press Enter. Then Vessels. Then the Vessel itself. When you land on it, the game tells you how good your chances are. Enter once more, and it is thrown.";
            case "route_lesson_vessel_mouse":
                return "Now the Vessel. In the battle menu I go down to Bag and click the left mouse button. Then Vessels. Then the Vessel itself. When you land on it, the game tells you how good your chances are. Click once more, and it is thrown.";
            case "route_lesson_vessel_pad":
                return "Now the Vessel. In the battle menu I go down to Bag and press the bottom button: A on an Xbox pad, Cross on a PlayStation one. Then Vessels. Then the Vessel itself. When you land on it, the game tells you how good your chances are. The bottom button once more, and it is thrown.";
            case "route_lesson_broke_out":
                return "It broke out. That costs you the Vessel and the turn, and nothing else. Wear it down a little further, or simply throw again.";
            case "route_lesson_caught":
                return "And there it is: caught. It joins your team at once if you have fewer than six with you. With six, it goes to your storage, and you can collect it from any storage machine.";
            case "route_lesson_fainted":
                return "And that is what I warned you about. It fainted, so it is gone. Leave it some health.";
            case "route_lesson_goodbye":
                return "So, three steps. Walk up and start the battle. Wear it down without knocking it out. Then Bag, Vessels, and throw. Mine has taken a beating, so I am off to get it healed. Good luck out there.";
        }
        // Any other name gets null, so a clip handed to Zeg() needs a case above to have any text.
        return null;
    }

    bool    running;
    Vector3 home;

    void Start()
    {
        // Taken once, before any walk, so a declined offer sends him back to where the scene
        // placed him and not to wherever he stopped.
        home = transform.position;
    }

    /// <summary>
    /// Which variant a clip should be read from, for the current control scheme.
    ///
    /// Only the lines that name a button have variants: a controller gets the "_pad" one, mouse and
    /// keyboard the "_mouse" one, and everything else plays the clip unchanged.
    /// </summary>
    static string Variant(string clip)
    {
        // Only these two schemes add a suffix, so the base name passed in needs both a "_pad" and
        // a "_mouse" case in Line(), as route_lesson_find and route_lesson_vessel have.
        if (AudioSettings.ControlScheme == AudioSettings.Controls.Controller)
            return clip + "_pad";
        if (AudioSettings.ControlScheme == AudioSettings.Controls.MouseKeyboard)
            return clip + "_mouse";
        return clip;
    }

    /// <summary>
    /// Speak one scripted line by its clip name, through PlayClip() below. The text comes from
    /// Line(), so it is the same sentence the manifest prints.
    /// </summary>
    IEnumerator Zeg(string clip)
    {
        // The clip name is also the key for the text, so a variant name is read in its own
        // wording.
        string text = Line(clip);
        yield return PlayClip(clip, Taal.Tekst(text));
    }

    /// <summary>
    /// Start the lesson from outside. Does nothing while the lesson runs or a battle is on.
    /// </summary>
    public void Begin()
    {
        // Guards against a second run; running is cleared only when the lesson is declined, finds
        // no Whisp, or leaves the route.
        if (running || BattleScreen.InBattle) return;
        running = true;
        StartCoroutine(RunLater());
    }

    /// <summary>
    /// The trainer's offer, as a choice rather than a fixed sequence.
    ///
    /// Yes runs the whole lesson. No sends him back to where he was standing, says one short
    /// "come and talk to me" line, and leaves the tutorial flag unset, so approaching him again
    /// offers the lesson a second time.
    /// </summary>
    public IEnumerator Offer()
    {
        // No offer without a player, because the walk-up goes to him.
        if (running || GameFlags.IsSet(DoneFlag) || player == null) yield break;
        running = true;
        // Input stays frozen from here until the lesson is declined, finds no Whisp, or ends.
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Route tutorial offered.");

        yield return ScriptedWalk.ToPerson(transform, player, WalkSteps, StopDistance, footstepClips);
        yield return Zeg("route_lesson_offer");

        // Both choosing and cancelling set answered; a cancel counts as no.
        bool answered = false;
        bool yes = false;
        // initialIndex 1 opens the menu on "No, not now", so confirming straight away declines.
        AccessibleMenu.Open(
            Taal.Tekst("Do you want the catching lesson?"),
            new System.Collections.Generic.List<string> { Taal.Tekst("Yes, show me"), Taal.Tekst("No, not now") },
            index => { yes = index == 0; answered = true; },
            () => { yes = false; answered = true; },
            startIndex: 1);
        while (!answered) yield return null;

        // Set again once the menu has closed, so input is frozen for what follows whatever state
        // the menu left it in.
        GameplayInput.CutscenePlaying = true;

        if (yes)
        {
            yield return RunLesson();
            yield break;
        }

        // Said while he still stands by the player, before the walk home.
        yield return Zeg("route_lesson_declined");
        yield return ScriptedWalk.ToPosition(transform, home, WalkSteps, footstepClips);
        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Route tutorial declined; trainer is back where he stood.");
    }

    /// <summary>
    /// The entry point from Begin(): no walk-up and no yes/no menu, and it opens with the "changed
    /// your mind" line instead of the offer.
    /// </summary>
    IEnumerator RunLater()
    {
        GameplayInput.CutscenePlaying = true;

        yield return Zeg("route_lesson_later");

        yield return RunLesson();
    }

    IEnumerator RunLesson()
    {
        GameplayInput.CutscenePlaying = true;

        Debug.Log("Route tutorial started.");

        // Step one: find a Whisp. If there is not one in reach, that is said and nothing else happens.
        yield return Zeg(Variant("route_lesson_find"));

        Whisp target = FindNearestWildWhisp();
        if (target == null)
        {
            // Nothing to show. Say so, and let the tutorial rest: the flag stays unset, so the
            // lesson can be started again later.
            SapiSpeech.Speak(Taal.Tekst("There are no wild Whisps around here just now. Come and find me again later."));
            // A fixed three-second hold, whatever the length of the line.
            yield return new WaitForSeconds(3f);
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        // The trainer walks to the Whisp first; the player is then placed relative to where he
        // stopped.
        yield return ScriptedWalk.ToPerson(transform, target.transform, WalkSteps, StopDistance, footstepClips);
        MovePlayerBehind(target.transform);

        // The demonstration: the wild Whisp against the trainer's own.
        yield return RunDemonstration(target);

        // Reached whatever the battle's outcome; the goodbye is the same either way.
        yield return Zeg("route_lesson_goodbye");
        yield return LeaveTheRoute();
    }

    /// <summary>
    /// Stage the demonstration battle and run it to its end.
    ///
    /// The wild one is cloned into a fresh instance and the world's Whisp is hidden; the trainer's
    /// Whisp is created for the demonstration. Lines the battle asks for are spoken through Zeg(),
    /// with the Vessel line read in the variant for the current controls.
    ///
    /// Returns once the battle is over.
    /// </summary>
    IEnumerator RunDemonstration(Whisp target)
    {
        // The battle gets a fresh instance at a level of at least 1, so a wildLevel of 0 or below
        // becomes level 1.
        WhispInstance wild     = WhispInstance.Create(target.whispName, Mathf.Max(1, target.wildLevel));
        WhispInstance trainerWhisp = WhispInstance.Create(DemoWhispSpecies, DemoWhispLevel);
        // Checked before the world's Whisp is hidden. If either cannot be created, that Whisp
        // stays in the world and the lesson goes on to its goodbye.
        if (wild == null || trainerWhisp == null) yield break;

        // Hidden rather than destroyed; FindNearestWildWhisp() skips inactive objects, so it
        // cannot be chosen again.
        target.gameObject.SetActive(false);

        bool finished = false;
        // The battle asks for lines by clip name; only the Vessel line names a button, so only
        // that one is turned into a control-scheme variant.
        BattleScreen.BeginDemonstration(
            new System.Collections.Generic.List<WhispInstance> { trainerWhisp },
            new System.Collections.Generic.List<WhispInstance> { wild },
            Taal.Tekst("The trainer sends out his {0} against a wild {1}!", trainerWhisp.DisplayName, wild.DisplayName),
            () => finished = true,
            clip => Zeg(clip == "route_lesson_vessel" ? Variant(clip) : clip));

        while (!finished) yield return null;

        // Frozen again after the battle, whatever BattleScreen left it at, for the goodbye and the
        // walk away.
        GameplayInput.CutscenePlaying = true;

        // A short pause after the battle, with no spoken line.
        yield return new WaitForSeconds(1.0f);
    }

    IEnumerator LeaveTheRoute()
    {
        if (player != null)
        {
            // Directly away from the player on the ground plane. If the two are within 0.1 units
            // of each other horizontally (a squared length of 0.01), his own facing is used
            // instead.
            Vector3 away = transform.position - player.position;
            away.y = 0f;
            Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
            // Eight units out. With the player at the origin and the trainer at (0,0,2), he walks
            // to (0,0,10).
            yield return ScriptedWalk.ToPosition(transform, transform.position + dir * 8f,
                LeavingSteps, footstepClips);
        }
        else
        {
            // With no player to walk away from, he steps in place.
            yield return ScriptedWalk.InPlace(transform, LeavingSteps, footstepClips);
        }

        // Flag first, then destroy, so the lesson is not offered a second time.
        GameFlags.Set(DoneFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Route tutorial finished; trainer has left.");

        // running is already false by now, so OnDestroy() leaves the input flag alone.
        Destroy(gameObject);
    }

    Whisp FindNearestWildWhisp()
    {
        // Null when there is no level loader or no active wild Whisp; RunLesson() treats that as
        // nothing to show.
        if (levelLoader == null) return null;

        Whisp best = null;
        float bestDistance = float.MaxValue;

        foreach (Transform t in levelLoader.CurrentWhisps)
        {
            if (t == null || !t.gameObject.activeSelf) continue;
            Whisp w = t.GetComponent<Whisp>();
            if (w == null || !w.IsWild) continue;

            float d = Vector3.Distance(transform.position, t.position);
            // Strict less-than: of two Whisps at the same distance, the one that comes first in
            // CurrentWhisps wins.
            if (d < bestDistance) { bestDistance = d; best = w; }
        }
        return best;
    }

    /// <summary>
    /// Puts the player 2 units beyond the trainer on the line from the Whisp, facing it. With the
    /// trainer at the origin and the Whisp at (0,0,3), the player lands at (0,y,-2), looking along
    /// +z.
    /// </summary>
    void MovePlayerBehind(Transform target)
    {
        if (player == null) return;

        Vector3 toTrainer = transform.position - target.position;
        toTrainer.y = 0f;
        // Vector3.back is used when trainer and Whisp are within 0.1 units of each other
        // horizontally.
        Vector3 dir = toTrainer.sqrMagnitude > 0.01f ? toTrainer.normalized : Vector3.back;

        CharacterController controller = player.GetComponent<CharacterController>();
        // An enabled CharacterController overrides a position written straight to the transform,
        // so it is switched off for the move and back on afterwards.
        if (controller != null) controller.enabled = false;

        // The player keeps his own height; only x and z change.
        player.position = new Vector3(
            transform.position.x + dir.x * 2f,
            player.position.y,
            transform.position.z + dir.z * 2f);
        player.rotation = Quaternion.LookRotation(target.position - player.position, Vector3.up);

        if (controller != null) controller.enabled = true;
    }

    /// <summary>
    /// Speak one line: the named clip from Resources/Dialogue if there is one, otherwise the written
    /// placeholder through SAPI.
    /// </summary>
    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        string gezegd;
        AudioClip clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out gezegd);

        if (clip != null)
        {
            // Played at the trainer's position, so the line sounds from where he stands.
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(clip.length);
        }
        else
        {
            // Logged only when recordings are on; with them off, having no clip is the expected
            // case.
            if (SceneDialogue.OpnamesKlinken)
                Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- using a placeholder line.");
            SapiSpeech.Speak(gezegd);
            yield return DialogueAdvance.WaitAfterSpeaking(gezegd, PlaceholderClipSeconds);
        }
    }

    void OnDestroy()
    {
        // If the trainer is gone but the lesson never reached its end, do not leave input frozen.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
