/*
 * Runs the lieutenant's room as one coroutine started through Begin. If BeatenFlag is already set,
 * it plays an empty-room line. Otherwise it plays a greeting and a battle built from the
 * inspector's party, and on a win his exit, a walk back with a temporary companion, and a load of
 * the hut room. The running field keeps Begin from starting a second copy; Finish clears it along
 * with the cutscene lock, and OnDestroy clears the lock if the object goes while a run is live.
 * Fight reports its result through a callback, because a coroutine cannot return one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Harmony Lieutenant, in the Hyperdormia warmonitor.
///
/// <para>He is at his desk when the player comes in, and he fights. Beaten, he
/// walks out of the door, and the man from the hut comes to walk the player back.</para>
///
/// <para>Once he has been beaten the room is empty on every later visit.</para>
/// </summary>
public class HyperdormiaLieutenant : MonoBehaviour, IInteractScene
{
    /// <summary>
    /// Persists the win and is checked at the start of every run.
    /// </summary>
    public const string BeatenFlag = "hyperdormia_lieutenant_beaten";

    public AudioClip[] footstepClips;
    public Transform player;
    public Vector3 doorway;

    /// <summary>
    /// Opponents as species and level. Entries that cannot be created are logged and skipped.
    /// </summary>
    public TrainerWhispData[] party;
    /// <summary>
    /// Paid only on a win, 1200 by default.
    /// </summary>
    public int prizeCredits = 1200;

    public int healingVials = 1;
    public bool fightsSmart = true;
    public string battleMusic = "harmony_battle";

    /// <summary>
    /// Step count used for both the lieutenant's exit and the walk home.
    /// </summary>
    const int StepsOut = 5;

    bool running;

    public void Begin()
    {
        // A second Begin while a run is live is ignored.
        if (running)
            return;
        running = true;
        StartCoroutine(RunScene());
    }

    IEnumerator RunScene()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Hyperdormia lieutenant scene started.");

        if (GameFlags.IsSet(BeatenFlag))
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
                "There is nobody here. Whatever this room was for, it is not being used for it any more."));
            Finish();
            yield break;
        }

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "He is squaring off a stack of papers on the desk when you come in, and he finishes doing it before he turns round."));

        yield return SceneDialogue.Play("hyperdormia_lieutenant_meet",
            "Well. Look at you. Taller, a few stamps heavier, and standing in a building that " +
            "five separate people asked you very politely to leave. I remember you in the mayor's " +
            "house. Sitting there with your mouth open while I explained how all of this actually " +
            "works, and I did wonder at the time whether any of it was going in. Apparently not. " +
            "So let us do it in the only language you seem to have picked up since.",
            transform.position, "The Harmony Lieutenant");

        bool won = false;
        // The lambda captures won, so it holds Fight's result once the yielded Fight has ended.
        yield return Fight(r => won = r);

        if (!won)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
                "He is still standing between you and the rest of it. Rest your Whisps and come back."));
            // Finish clears running, so a later Begin plays the greeting and the fight again.
            Finish();
            yield break;
        }

        // Set straight after the win and before the exit, so an interrupted exit still leaves the
        // room empty next time.
        GameFlags.Set(BeatenFlag);

        yield return SceneDialogue.Play("hyperdormia_lieutenant_threat",
            "You are going to regret getting in the way of us. I am not saying that to frighten you. " +
            "I am telling you what is going to happen, because you have earned that much. Watch your " +
            "back, kid.",
            transform.position, "The Harmony Lieutenant");

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "He says all of it quite pleasantly, and takes his time putting his last one away before he moves."));

        yield return ScriptedWalk.ToPosition(transform, doorway, StepsOut, footstepClips);

        yield return SceneDialogue.SoundAndWait("hyperdormia_cars_away", doorway);

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "Two engines start somewhere outside, one after the other, and go away up the road " +
            "fast enough that somebody is going to have to explain it later. Then the building is " +
            "very quiet."));

        yield return WalkedHome();

        Finish();
        // Finish runs first, so OnDestroy sees running false and does not touch the cutscene lock
        // again.
        Destroy(gameObject);
    }

    /// <summary>
    /// The man from the hut comes in and walks the player back to the hut.
    /// </summary>
    IEnumerator WalkedHome()
    {
        // He has no model: an empty object stands in for him on the walk.
        var him = new GameObject("Researcher");
        // He appears at the doorway, where the lieutenant has just walked to.
        him.transform.position = doorway;

        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "Somebody comes in at a half run, stops, and looks at the room rather than at you. It is him, from the hut."));

        yield return SceneDialogue.Play("static_flyer_fetch",
            "Right. Right, you are here, and you are standing up, and those were the two things I " +
            "was worried about. Come on. Out. I am not staying in this building a second longer " +
            "than you are.",
            doorway, "The Man in the Hut");

        // Player and companion walk together to the doorway in StepsOut steps, both using the same
        // footstep clips.
        yield return ScriptedWalk.Together(
            player, him.transform, doorway, StepsOut,
            footstepClips, footstepClips);

        // The temporary object is removed before the room load.
        Destroy(him);

        Debug.Log("Hyperdormia: walking the player back to the hut.");
        LevelLoader.Instance.LoadRoom("static_hut", "from_outside");
    }

    IEnumerator Fight(Action<bool> outcome)
    {
        // Each early exit here and below reports false, which RunScene treats the same as a lost
        // battle.
        if (!PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("None of your Whisps are in any state to fight."));
            outcome(false);
            yield break;
        }

        if (party == null || party.Length == 0)
        {
            Debug.LogWarning("The lieutenant has no team in the room file; he cannot fight.");
            outcome(false);
            yield break;
        }

        var team = new List<WhispInstance>();
        foreach (var entry in party)
        {
            var w = WhispInstance.Create(entry.species, entry.level);
            if (w != null) team.Add(w);
            else Debug.LogWarning("Lieutenant cannot field unknown species '" + entry.species + "'.");
        }
        // If every species was unknown, there is nothing to field.
        if (team.Count == 0)
        {
            outcome(false);
            yield break;
        }

        bool finished = false;
        bool won = false;

        // Set on the way in, before the battle begins.
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile
        {
            musicTrack = battleMusic,
            healingVials = healingVials,
            fightsSmart = fightsSmart,
        };

        // team[0] is safe here because an empty team has already returned.
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members),
            team,
            Taal.Tekst("The Harmony Lieutenant"),
            Taal.Tekst("The Harmony Lieutenant sent out {0}!", team[0].DisplayName),
            r => { won = r; finished = true; });

        while (!finished)
            yield return null;

        // Gameplay is re-locked after the battle, before the half-second pause.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(0.5f);

        if (won)
        {
            PlayerWallet.Earn(prizeCredits);
            // Earn runs first, so the total already includes the prize. For example, with 300
            // credits beforehand the line reads 1200 credits and a total of 1500.
            string line = Taal.Tekst("He counts out {0} credits without looking at you. You now have {1}.", prizeCredits, PlayerWallet.Credits);
            SapiSpeech.Speak(line);
            yield return DialogueAdvance.WaitAfterSpeaking(line);
        }

        // Reached on every path that gets this far, so the caller's won always reflects the
        // battle.
        outcome(won);
    }

    void Finish()
    {
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    void OnDestroy()
    {
        // Acts only while a run is live, so destroying an idle object leaves the lock alone.
        if (running)
            GameplayInput.CutscenePlaying = false;
    }
}
