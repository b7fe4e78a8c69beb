/*
 * Runs the fire-town tournament master's scenes: a trainer battle, an offer to climb the volcano,
 * the expedition itself across three rooms, and a closing line on later visits. Begin starts
 * Decide, which picks the step from three game flags and the attached TrainerBattleNpc's state.
 * Accepting the offer hands the static Explore coroutine to LevelLoader.Instance, so the walk is
 * not tied to this object while rooms change. The static running field blocks a new start until
 * Explore ends or a room fails to load, and each scene holds GameplayInput.CutscenePlaying while
 * it plays.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ScorchMaster : MonoBehaviour, IInteractScene
{
    public Transform player;
    public AudioClip[] footstepClips;

    public const string BeatenFlag = "scorch_master_beaten";
    /// <summary>
    /// Set only when Explore reaches its last line, so a failed room load leaves it unset and the
    /// offer comes back on the next talk.
    /// </summary>
    public const string ExpeditionFlag = "scorch_expedition_done";
    /// <summary>
    /// Set once the player is back in town after fleeing the volcano, before the final hall scene.
    /// </summary>
    public const string VolcanoShutFlag = "scorch_volcano_collapsed";

    const string Town = "scorch_horizon";
    const string Volcano = "scorch_volcano";
    const string Hall = "scorch_tournament_hall";

    /// <summary>
    /// Static because Explore outlives this instance; true from accepting the offer until Explore
    /// finishes or Move fails, and shared by every ScorchMaster.
    /// </summary>
    static bool running;
    /// <summary>
    /// Per instance; covers only Decide, which returns as soon as Explore has been handed off.
    /// </summary>
    bool busy;

    /// <summary>
    /// Refuses while a battle screen is up, while this instance is mid-Decide, or while any
    /// expedition is still running.
    /// </summary>
    public void Begin() { if (!busy && !running && !BattleScreen.InBattle) StartCoroutine(Decide()); }

    IEnumerator Decide()
    {
        busy = true;
        var trainer = GetComponent<TrainerBattleNpc>();
        if (trainer == null) { Debug.LogWarning("ScorchMaster staat op iemand zonder TrainerBattleNpc."); busy = false; yield break; }
        // Rematch case: beaten, expedition done and the trainer ready gives a battle and nothing
        // after. Beaten, expedition done but not ready skips the battle block and goes to
        // Afterwards.
        bool opnieuw = GameFlags.IsSet(BeatenFlag) && GameFlags.IsSet(ExpeditionFlag) && trainer.IsReady;
        if (!GameFlags.IsSet(BeatenFlag) || opnieuw)
        {
            trainer.Challenge();
            yield return null;
            float waited = 0f;
            // Polls IsRunning each frame, adding deltaTime, and stops waiting after 900 seconds so
            // a battle that never reports its end cannot hold busy forever.
            while (trainer.IsRunning && waited < 900f) { waited += Time.deltaTime; yield return null; }
            // BeatenFlag still unset means the first battle was lost or the wait ran out; busy
            // clears so Begin can start the challenge again.
            if (!GameFlags.IsSet(BeatenFlag)) { busy = false; yield break; }
            // A rematch ends after its battle whatever the result.
            if (opnieuw) { busy = false; yield break; }
            yield return new WaitForSeconds(0.8f);
        }
        // Reached after the first win, or when already beaten and the player earlier said no or a
        // room load broke off the expedition.
        if (!GameFlags.IsSet(ExpeditionFlag)) { yield return AfterVictory(); busy = false; yield break; }
        yield return Afterwards();
        busy = false;
    }

    // After the win: he asks the player to come up with him. If the player says no, he keeps
    // asking later. If he says yes, the volcano part plays out room by room.
    IEnumerator AfterVictory()
    {
        GameplayInput.CutscenePlaying = true;
        // This flag separates the first offer, with the stamp line, from every later repeat of the
        // question.
        bool heeftGevraagd = GameFlags.IsSet("scorch_master_asked");
        if (!heeftGevraagd)
        {
            GameFlags.Set("scorch_master_asked");
            // The team is healed before the stamp line that announces it.
            PlayerParty.HealAll();
            // De eerste keer dat hij hem zijn team teruggeeft, noemt hij het. Daarna nooit meer.
            yield return SceneDialogue.Play("scorch_master_stamp",
                "The Ash Stamp. Take it -- and give me your team, all of them, on the bench there. Nobody walks out of my hall burnt. There. Whole again, every one of them.", Where, MasterName);
            yield return SceneDialogue.Play("scorch_master_ask",
                "Now. I am going to ask you something and I would rather you said no than said yes to be polite. That mountain has been quiet for three hundred years and it is not quiet now. I have been up there twice this month on my own and I did not like it either time. Will you come up with me?", Where, MasterName);
        }
        else
        {
            PlayerParty.HealAll();
            yield return SceneDialogue.Play("scorch_master_ask_again",
                "You came back. Good. The question is the same one and so is the mountain. Will you come up with me?", Where, MasterName);
        }
        bool answered = false; bool yes = false;
        // Index 0 is Yes, and cancelling the menu counts as No; startIndex 0 puts focus on Yes.
        AccessibleMenu.Open(Taal.Tekst("Go up the mountain with {0}?", MasterName), new List<string> { Taal.Tekst("Yes"), Taal.Tekst("No") },
            idx => { yes = (idx == 0); answered = true; }, () => { yes = false; answered = true; }, 1, startIndex: 0);
        while (!answered) yield return null;
        if (!yes)
        {
            yield return SceneDialogue.Play("scorch_master_no",
                "No. All right. That is a real answer and I will take it. Go and do whatever it is you need to do first. I am not going anywhere, and neither, I hope, is the mountain.", Where, MasterName);
            GameplayInput.CutscenePlaying = false;
            yield break;
        }
        // Without a LevelLoader no room can load, so the lock is released and the offer stays
        // open.
        if (LevelLoader.Instance == null) { GameplayInput.CutscenePlaying = false; yield break; }

        // Set before the hand-off because AfterVictory returns at once and Decide then clears
        // busy; from here running is what blocks Begin.
        running = true;
        // Unity stops a coroutine when its owner is destroyed, so running it on the loader keeps
        // it alive across room loads; player and clips travel as arguments since Explore is
        // static.
        LevelLoader.Instance.StartCoroutine(Explore(player, footstepClips));
    }

    string MasterName { get { return Name; } }
    /// <summary>
    /// The NPC's own position, for lines spoken in the hall; Explore cannot use it and places its
    /// lines at the walker instead.
    /// </summary>
    Vector3 Where { get { return transform.position; } }

    const string Name = "Tournament Master Orrick";

    // The mountain. One line in each room, speaker = his name, so the player hears where the
    // voice is.
    static IEnumerator Explore(Transform walker, AudioClip[] hallSteps)
    {
        // Falls back to the world origin when there is no walker.
        Vector3 here = walker != null ? walker.position : Vector3.zero;
        yield return SceneDialogue.Play("scorch_master_yes",
            "Right. Boots. Water. And keep your team on your belt where you can reach them, because I am not taking you up there empty-handed.", here, Name);

        yield return SceneDialogue.SoundAndWait("scene_scorch_hall_door", here, 1f);
        // Each failed Move ends the expedition at once; Move has already released the lock and
        // running, and ExpeditionFlag stays unset.
        if (!Move(Town, "from_hall")) yield break;

        // Ten units toward negative z in 8 steps; with a companion each step takes one
        // StepInterval, so about 8 × 0.55 = 4.4 seconds.
        yield return Walk(walker, new Vector3(0, 0, -10), 8);
        // At is re-read after every walk and room change so each sound and line follows the
        // player.
        yield return SceneDialogue.SoundAndWait("scene_scorch_bell", At(walker), 1f);
        yield return SceneDialogue.Play("scorch_master_bell",
            "Hear that? The bell frame. Nobody is touching it. It does that when the ground moves and it has been doing it since Tuesday.", At(walker), Name);
        yield return SceneDialogue.SoundAndWait("scene_scorch_road", At(walker), 1f);
        yield return SceneDialogue.Play("scorch_master_warm",
            "Put your hand flat on that. Go on. That is rock, in the shade, and it is warmer than you are.", At(walker), Name);
        yield return SceneDialogue.SoundAndWait("scene_scorch_mouth", At(walker), 1f);
        if (!Move(Volcano, "from_town")) yield break;

        yield return SceneDialogue.Play("scorch_master_inside",
            "Mind your footing and stay behind me. It is wider than it sounds in here, and it goes down a great deal further than it goes up.", At(walker), Name);
        // Fourteen units over 10 steps, 1.4 units a step; the next two walks cover 14 and 12 more.
        yield return Walk(walker, new Vector3(0, 0, 14), 10);

        yield return SceneDialogue.SoundAndWait("scene_scorch_ashfall", At(walker), 1f);
        yield return SceneDialogue.Play("scorch_master_ashfall",
            "Fresh ash. Look at the depth of it -- that has come down in the last month, and ash falls when something below has thrown it up.", At(walker), Name);
        yield return Walk(walker, new Vector3(0, 0, 14), 10);

        yield return SceneDialogue.Play("scorch_master_offerings",
            "And these. Stone bowls, cut into the wall, a whole row of them going up. My grandmother would have known what they were for. I only know that somebody cut them, and that somebody stopped.", At(walker), Name);
        yield return Walk(walker, new Vector3(0, 0, 12), 8);

        yield return SceneDialogue.SoundAndWait("scene_scorch_ravine", At(walker), 1f);
        yield return SceneDialogue.Play("scorch_master_ravine",
            "Stop. Stop there. It goes straight down from your toes and I cannot hear a bottom to it. And that light -- that orange, coming up the walls -- that is not at the bottom. That is just under the rim. It has come UP. ... I do not know what I am looking at. I want to be honest with you about that, because everybody in that town downstairs thinks I do. It is not building to an eruption. I know what that sounds like, my family has listened to this mountain for two hundred years. This is something else. It is not pressure. It is more like breathing.", At(walker), Name);

        yield return SceneDialogue.Play("scorch_master_legend",
            "There is an old story and I have never once repeated it out loud, so bear with me. They say there was a Whisp -- an old one, older than any line we keep records of -- that held the volcanoes. Not one. All of them, everywhere, at once. And people gave it things to keep it still. Then they gave it more. And in the end it held whole countries, and what it held, it held by fear. The story says a trainer put it to sleep. One. Nobody agrees on how, and nobody agrees on where, and I will tell you the part that keeps me awake: nobody actually agrees that it slept. That may just be the shape a story takes when it has been passed along for three hundred years by people who needed it to have an ending.", At(walker), Name);

        yield return SceneDialogue.SoundAndWait("scene_scorch_stir", At(walker), 1f);
        yield return SceneDialogue.Play("scorch_master_run", "OUT. Out, now, go, GO --", At(walker), Name);

        yield return SceneDialogue.SoundAndWait("scene_scorch_run", At(walker), 1f);
        if (!Move(Town, "from_volcano")) yield break;

        yield return SceneDialogue.SoundAndWait("scene_scorch_collapse", At(walker), 1f);
        GameFlags.Set(VolcanoShutFlag);
        yield return new WaitForSeconds(1.2f);

        yield return SceneDialogue.Play("scorch_master_outside",
            "Are you -- yes. Yes, all right. Sit down a moment. That whole mouth has come in behind us. Nobody is going up there again this year, and I am not sure I am sorry about it.", At(walker), Name);

        yield return new WaitForSeconds(1f);
        // A failure here leaves VolcanoShutFlag set while ExpeditionFlag stays unset.
        if (!Move(Hall, "from_town")) yield break;
        yield return SceneDialogue.Play("scorch_master_hall",
            "Sit. Drink that. I have written to the other halls and I have written to the town council and I expect exactly nothing back, because what am I going to put in it? The mountain is warm and I heard a noise. But you were standing next to me and you heard it too, and that is worth more to me than the letters. So. Here is where I have got to, and then I will let you go. Whatever lives there. And whatever the truth of it is. It did not want us to be there. Something ... lives ...", At(walker), Name);

        // Flag first, then the input lock, then running, so Begin cannot restart before the
        // expedition is recorded as done.
        GameFlags.Set(ExpeditionFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Scorch Horizon: the expedition is over and the mountain is shut.");
    }

    static Vector3 At(Transform t) { return t != null ? t.position : Vector3.zero; }

    /// <summary>
    /// True only when a LevelLoader exists and LoadRoom reports success.
    /// </summary>
    static bool Move(string room, string spawn)
    {
        if (LevelLoader.Instance != null && LevelLoader.Instance.LoadRoom(room, spawn)) return true;
        Debug.LogWarning("ScorchMaster: kon " + room + "/" + spawn + " niet laden.");
        // Clearing both gives control back to the player and lets Begin start the offer again.
        GameplayInput.CutscenePlaying = false; running = false;
        return false;
    }

    // He walks beside, not ahead.
    static IEnumerator Walk(Transform walker, Vector3 offset, int steps)
    {
        if (walker == null) yield break;
        // Clips are chosen once, from the room where the walk starts, and both walkers share them.
        AudioClip[] feet = GroundHere();
        var mate = new GameObject("ScorchMasterFootsteps");
        // A bare object standing 1.6 units along x from the player; Together keeps that offset for
        // the whole walk and plays its steps half an interval after the player's.
        mate.transform.position = walker.position + new Vector3(1.6f, 0, 0);
        yield return ScriptedWalk.Together(walker, mate.transform, walker.position + offset, steps, feet, feet);
        // The temporary companion is removed once the walk ends.
        Destroy(mate);
    }

    static AudioClip[] GroundHere()
    {
        // Example: no room or an empty footstepType loads Resources/Footsteps/stone; if that holds
        // no clips, Footsteps/Generic is used instead.
        string ground = "stone";
        if (LevelLoader.Instance != null && LevelLoader.Instance.CurrentRoom != null
            && !string.IsNullOrEmpty(LevelLoader.Instance.CurrentRoom.footstepType))
            ground = LevelLoader.Instance.CurrentRoom.footstepType;
        AudioClip[] clips = Resources.LoadAll<AudioClip>("Footsteps/" + ground);
        return (clips != null && clips.Length > 0) ? clips : Resources.LoadAll<AudioClip>("Footsteps/Generic");
    }

    IEnumerator Afterwards()
    {
        // The closing line for any visit after the expedition, placed at the NPC.
        GameplayInput.CutscenePlaying = true;
        yield return SceneDialogue.Play("scorch_master_after",
            "Still shut. I had two of the quarry lads walk the whole face yesterday and there is no way in that a person fits through. Go on with your journey. If I learn anything I will find you -- and if you learn anything, you had better find me.", Where, MasterName);
        GameplayInput.CutscenePlaying = false;
    }
}
