/*
 * Plays the finale on a lab load while Waiting holds: the professor's greeting, narration of the
 * floor opening, and the Black Whisp's speech. Then comes one battle against a single level 60
 * Nightmantle. A static running flag is shared by every instance, so only one finale runs at a
 * time. The instance that takes it records ownsRun, and that instance is the one that releases it
 * if destroyed mid-run; each ending path clears running and the cutscene lock itself. Progress
 * lives in GameFlags: a loss sets nothing, while a win sets SettledFlag at once and DoneFlag only
 * after the last line, and DoneFlag is what turns Waiting false.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// The finale in the professor's lab.
///
/// It runs once the lab loads with <see cref="InvitedFlag"/> set and
/// <see cref="DoneFlag"/> not yet set. The floor opens, the Black Whisp
/// comes up out of it and says his piece, and there is one fight. Losing
/// leaves him waiting for the next visit; winning settles him as the
/// player's partner and ends the thread.
/// </summary>
public class LabFinale : MonoBehaviour
{
    /// <summary>
    /// Together with DoneFlag this decides Waiting: the invitation must be set and the meeting flag
    /// not.
    /// </summary>
    public const string InvitedFlag = "black_whisp_invitation";
    public const string DoneFlag    = "black_whisp_met";
    /// <summary>
    /// Set on winning the battle, before the aftermath plays.
    /// </summary>
    public const string SettledFlag = "nightmantle_settled";

    /// <summary>
    /// The partner's species, fought at <see cref="Level"/>.
    /// </summary>
    public const string Species = "Nightmantle";

    public const int Level = 60;

    public Transform player;

    /// <summary>
    /// Static, so it is shared by every LabFinale and survives the lab unloading. An ending path or
    /// OnDestroy must clear it, or no later finale can start.
    /// </summary>
    static bool running;

    /// <summary>True once this copy has taken the shared guard and started the finale.</summary>
    bool ownsRun;

    /// <summary>True while the invitation is set and the meeting has not happened.</summary>
    public static bool Waiting => GameFlags.IsSet(InvitedFlag) && !GameFlags.IsSet(DoneFlag);

    IEnumerator Start()
    {
        // Checked before the one-frame wait; the guard is only taken after that frame.
        if (running || !Waiting)
            yield break;

        yield return null;
        running = true;
        ownsRun = true;
        // Run goes on as this object's coroutine, so it stops if the object is destroyed, which is
        // when OnDestroy releases the guard.
        StartCoroutine(Run());
    }

    void OnDestroy()
    {
        // A finale cut short by the lab unloading releases the guard and the cutscene state.
        if (!ownsRun || !running)
            return;
        // Only the instance that took the guard releases it, and only while a run is still live.
        running = false;
        GameplayInput.CutscenePlaying = false;
    }

    /// <summary>
    /// Where a named target in the level stands; the player's position when it
    /// cannot be found, and the origin when there is no player either.
    /// </summary>
    Vector3 Where(string who)
    {
        LevelLoader loader = LevelLoader.Instance;
        Transform target = loader != null ? loader.ResolveNamedTarget(who) : null;
        // The fallback order is the named target, then the player, then the world origin.
        if (target == null)
            return player != null ? player.position : Vector3.zero;
        return target.position;
    }

    IEnumerator Run()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Lab finale: starting.");

        // Resolved once here. Afterwards resolves it again after the battle.
        Vector3 prof = Where("Professor Whisperous");
        // Four units ahead of where the player faces at the start; the quake and climb sounds are
        // placed here.
        Vector3 middle = player != null ? player.position + player.forward * 4f : Vector3.zero;

        yield return SceneDialogue.Play("lab_prof_greet",
            "Ah -- there you are. Come in, come in. Are you all right? You look all right. I am asking " +
            "because I have not been all right since yesterday and I would like to know whether that is me " +
            "or whether it is everybody. Tell me something first, and be honest with an old man: the voice. " +
            "Did you hear it too?",
            prof, "Professor Whisperous", 0.4f);

        // Not yielded, so the narration below begins while the sound plays.
        SceneDialogue.Sound("scene_lab_quake", middle);

        yield return SceneDialogue.Narrate("lab_prof_rift",
            "You have not finished nodding when the floor moves. It is not a tremor. The concrete comes apart " +
            "down the middle of the room in one long tear, from the door to the back bench, and the two halves " +
            "of the floor stand a hand's width apart with nothing between them. Glass goes over everywhere. " +
            "And out of that gap comes a hand, and it takes hold of the edge, and it pulls.",
            -0.1f);

        SceneDialogue.Sound("scene_lab_climb", middle);

        yield return SceneDialogue.Narrate("lab_prof_arrives",
            "It comes up out of the floor of a laboratory in Pulse Town: twice the height of a man, the lines " +
            "of its face cut rather than grown, two pointed horns, and the eyes yellow and lit from somewhere " +
            "behind them. And then the dark comes with it. Not shadow. The light in the room simply goes, from " +
            "the corners inward, until there is a great deal less of it than there was and none of it is " +
            "anywhere near him. The professor is shouting something at you from four metres away, and he " +
            "sounds as though he is shouting through a wall.",
            0.3f);

        yield return SceneDialogue.PlayMuffled("lab_prof_muffled",
            "What -- what is this? What IS this? Forty years, forty years and I have never -- " +
            "stay where you are, do not go near it, do you hear me? Do you hear me?",
            prof, "Professor Whisperous", 0.5f);

        yield return SceneDialogue.NarrateFromAfar("blackwhisp_lab_speech",
            "Be still, old man. Neither of you is in any danger from me. Both of you are worthy, and that is a word " +
            "I have used four times in nine hundred years. The Harmony. From the day they rose in this region they " +
            "put their hands into matters that were none of their concern, and the matter they wanted was mine. " +
            "There is a well of power in this world. It gathers where the dark gathers, as water gathers where the " +
            "ground is low, and it has done so since long before there was anybody here to want it. They meant to " +
            "tap it, and for a long time I held them out. So they stopped pushing and started buying. They took in " +
            "members: men of influence and of business, who paid them by the month for better positions than they had " +
            "earned, and who filled their drawers with money for it. And with that money The Harmony took Whisps, " +
            "more of them every year, and worked on them to make them into something stronger than they were born. " +
            "Not to keep. To use, on me. My grip slipped. Slowly, and then not slowly. I was closer to losing it " +
            "than I have ever been to losing anything, and then it stopped, all at once, and it was not me that " +
            "stopped it. It was a factor I could not see. It was a child from this town with a Whisp it had raised " +
            "itself. You broke their hold on me and you did not know you were doing it. So of course I wanted to " +
            "meet you, and of course I was not going to take you at your word. Three guardians, three tests, to see " +
            "whether you were worthy of the only thing I actually want, which is somebody to hold that well with me. " +
            "There is one test left and it is the honest one. I will not be going easy on you.",
            0.5f, Taal.Tekst("The Black Whisp"));

        yield return SceneDialogue.Narrate("lab_prof_before",
            "He does not move. The room gets colder, and the last of the light goes out of the far corner, and " +
            "your first Whisp puts itself between you and him without being asked.");

        // Created only after all the speeches. A null result and a party with no healthy member
        // end the same way.
        WhispInstance opponent = WhispInstance.Create(Species, Level);

        if (opponent == null || !PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
                "None of your Whisps are in any state to fight, and he can see that as well as you can. " +
                "He settles back into the gap in the floor to wait. Rest them, and come back."));
            // This path and the loss path release the lock and the guard but set no flag, so
            // Waiting stays true and the next lab load plays the finale again from the greeting.
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        // This profile also sets noRunning, which the other opponent profiles leave unset.
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile
        {
            musicTrack = "nightmantle_battle",
            fightsSmart = true,
            healingVials = 2,
            noRunning = true,
        };

        bool finished = false;
        bool won = false;
        // The opponent side holds just the one instance. The trainer name is null, and the opening
        // line is the dark's step rather than a named send-out.
        BattleScreen.Begin(new System.Collections.Generic.List<WhispInstance>(PlayerParty.Members),
            new System.Collections.Generic.List<WhispInstance> { opponent }, null,
            Taal.Tekst("The dark takes a step towards you."), r => { won = r; finished = true; });
        while (!finished) yield return null;

        if (!won)
        {
            Debug.Log("Lab finale: the player lost; he waits.");
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        // Set before Afterwards, so if the lab unloads during the aftermath, SettledFlag is set
        // but DoneFlag is not, and Waiting still holds on the next load.
        GameFlags.Set(SettledFlag);
        yield return Afterwards();
    }

    /// <summary>
    /// His parting words, the floor closing, and the professor's last line.
    /// </summary>
    IEnumerator Afterwards()
    {
        // Input is re-locked after the battle, ahead of a 2.5 s pause.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(2.5f);

        // Looked up again, since the professor may be found somewhere else after the battle.
        Vector3 prof = Where("Professor Whisperous");

        yield return SceneDialogue.NarrateFromAfar("blackwhisp_lab_close",
            "Congratulations. I have what I came for, and it is not a victory -- it is a name I can call on. I " +
            "have a reliable partner in you, and I have not had one of those. Be careful with yourself: what is " +
            "coming is not careful with anybody. And in times of need, I will call on you again. The dark gives " +
            "you its blessing.",
            0.6f, Taal.Tekst("The Black Whisp"));

        yield return SceneDialogue.Narrate("lab_prof_after",
            "The gap in the floor closes. Not fills -- closes, the way a mouth does, and the concrete runs back " +
            "together with the glass still lying on top of it. The light comes back from the corners inward. And " +
            "then it is a laboratory again, with a bench and a kettle and an old man sitting on the floor next to " +
            "it who has not said anything for some time.",
            0.5f);

        yield return SceneDialogue.Play("lab_prof_final",
            "Well. Give me a moment. Give me a moment, and then help me up. I have spent forty years saying that there " +
            "was something under this island and being smiled at, and I find that being right about it is nothing like " +
            "as pleasant as I had imagined. And you stood in front of it. And it asked you to be its partner. So that is " +
            "the end of the part of this that was a story. What is left is the part that was always the point: there is " +
            "a Book with a great many empty pages in it, and there are the Whisps you already have, who are going to " +
            "need to be better than they are. He said a day is coming. He did not say when, and I do not think he was " +
            "guessing. Fill the Book. Train them. Be ready. And come and tell me what you find -- I shall be here, and " +
            "I shall have put the kettle on.",
            prof, "Professor Whisperous");

        // DoneFlag comes last, after the professor's final line. From here Waiting is false, and
        // Start exits at once on later loads.
        GameFlags.Set(DoneFlag);
        Debug.Log("Lab finale: finished.");
        GameplayInput.CutscenePlaying = false;
        // ownsRun stays true, but with running now false OnDestroy does nothing.
        running = false;
    }
}
