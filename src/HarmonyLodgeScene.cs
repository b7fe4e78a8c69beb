/*
 * Polls the lodge every frame from one coroutine and, when its game flags and readiness check
 * allow, runs one of two scripted sequences: a narrated briefing, or the lieutenant's
 * confrontation, battle and self-destruct exit. The poll waits while gameplay input is blocked,
 * dialogue is speaking or a battle is on. It runs each sequence to completion inside itself, so
 * the two never overlap and no other check happens meanwhile. Progress is kept in GameFlags, so
 * the lieutenant scene can come round again after a loss and stops once the beaten flag is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Harmony Lodge: the briefing, and the last thing the lieutenant does.
///
/// Both halves live here because both are polls of the same room:
///
///   1. The briefing. Once the lodge is ready for it, the old man's call
///      comes and he says it.
///
///   2. The lieutenant. Once the charges are blown he comes down the stairs
///      and there is a fight. After it he sets the base to self destruct
///      and leaves.
/// </summary>
public class HarmonyLodgeScene : MonoBehaviour
{
    public Transform player;

    /// <summary>
    /// Where the lieutenant's sounds and lines are placed. Lieutenant copies it once at the start,
    /// so moving it mid-scene does not affect that run.
    /// </summary>
    public Vector3 stairFoot;

    /// <summary>
    /// Raised while the matching sequence runs. Because each sequence is awaited inside
    /// WatchTheRoom, the loop cannot reach its own checks again until the flag is lowered.
    /// </summary>
    bool briefingRunning;
    bool lieutenantRunning;

    void Start()
    {
        HarmonyLodge.DrawOnce();
        HarmonyLodge.Watch();
        // The poll starts only after the two HarmonyLodge calls above have returned.
        StartCoroutine(WatchTheRoom());
    }

    IEnumerator WatchTheRoom()
    {
        while (true)
        {
            // Each skip yields one frame before re-checking, so nothing starts while input is
            // blocked, mid-dialogue or mid-battle.
            if (GameplayInput.Blocked)
            {
                yield return null;
                continue;
            }

            if (DialogueGate.IsSpeaking || BattleScreen.InBattle)
            {
                yield return null;
                continue;
            }

            // The briefing is checked first, and because of the else a pass that starts it does
            // not also start the lieutenant; he is considered on a later pass.
            if (!briefingRunning && HarmonyLodge.ReadyForTheBriefing())
            {
                briefingRunning = true;
                // Yielding the nested coroutine suspends this loop until Briefing has finished.
                yield return Briefing();
                briefingRunning = false;
            }
            else if (!lieutenantRunning
                     && GameFlags.IsSet("lodge_charges_blown")
                     && !GameFlags.IsSet("lodge_lieutenant_beaten"))
            {
                // A lost fight leaves lodge_lieutenant_beaten unset, so once the battle ends this
                // condition holds again and the whole scene, sounds and dialogue included, plays
                // again on a later pass.
                lieutenantRunning = true;
                yield return Lieutenant();
                lieutenantRunning = false;
            }

            yield return null;
        }
    }

    IEnumerator Briefing()
    {
        yield return new WaitForSeconds(1.5f);
        // Set after the 1.5 s pause but before the narration, so an interrupted narration still
        // leaves the lodge briefed.
        GameFlags.Set("lodge_briefed");

        yield return SceneDialogue.Narrate("lodge_briefing",
            "This is a nightmare of a place. I have been listening to you go from room to room and I have been hoping to be wrong about what I was hearing. Those four frames are the same machine four times over, and the cradle in the middle of each one is the size of a Whisp. They are not studying anything. They are building something into them, and whatever it is, it is not theirs to give. And they can afford to. Eleven thousand people paying a little every month, most of whom think they have joined a society for the preservation of something. With money like that behind them they are very nearly unstoppable, and they know it. But. There was a case in that store room, and I think we both know what was stencilled on it. You have never handled anything like it in your life and neither have I, and I am not going to pretend otherwise. There will be a manual. There is always a manual. Go back to the store room, unless you are standing in it, and look on the shelf.");

        Debug.Log("Harmony Lodge: the briefing has played.");
    }

    IEnumerator Lieutenant()
    {
        // Locks gameplay for the talk. It is lowered just before the battle and raised again only
        // if the player wins.
        GameplayInput.CutscenePlaying = true;

        Vector3 where = stairFoot;
        Debug.Log("Harmony Lodge: the lieutenant is coming down.");

        yield return SceneDialogue.SoundAndWait("scene_lodge_boots_down", where);

        yield return SceneDialogue.Play(
            "lodge_lieutenant_meet",
            "There you are. I did wonder. Four separate alarms in twenty minutes and every one of them a room you had already been in.",
            where,
            speaker: "The Harmony Lieutenant");

        yield return SceneDialogue.Narrate("lodge_confront",
            "You tell him what you found downstairs. The cells with the hatches shut. The man at the end of the block who cannot stand up. The names in the card index, and the eleven thousand people paying every month for a thing they have never been told about. You get all of it out, and your voice only goes once.");

        yield return SceneDialogue.SoundAndWait("scene_lodge_chuckle", where);

        yield return SceneDialogue.Play(
            "lodge_lieutenant_confess",
            "Yes. Yes, all of it, and better organised than you have just made it sound. The cells are cells, the interrogations are interrogations, and the subscribers are exactly the sort of people who will pay a great deal to feel useful without being asked to do anything. But you have no idea what we are for. None. Not what happens in this building -- what we are doing, everywhere, all of it, while people like you walk around collecting badges. Ah. Why am I wasting this on you. You know far too much to be allowed to walk out of here, and so you are not going to.",
            where,
            speaker: "The Harmony Lieutenant");

        // Five fixed opponents, levels 41 to 43, which BuildTeam turns into instances.
        TrainerWhispData[] lineup =
        {
            new TrainerWhispData { species = "Blackwake",   level = 41 },
            new TrainerWhispData { species = "Reekmire",    level = 41 },
            new TrainerWhispData { species = "Grapplevine", level = 42 },
            new TrainerWhispData { species = "Quarryback",  level = 42 },
            new TrainerWhispData { species = "Nightmaw",    level = 43 },
        };

        bool won = false;
        bool finished = false;

        // Assigned before Begin so the profile is already in place when the battle starts.
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile
        {
            healingVials = 2,
            fightsSmart = true,
            musicTrack = "harmony_battle",
        };

        // Input is handed back for the battle itself.
        GameplayInput.CutscenePlaying = false;
        // The player's side is a new list holding the party's members. The announcement names
        // lineup[0] by its species string. The callback records the result and ends the wait
        // below.
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members),
            BuildTeam(lineup),
            Taal.Tekst("The Harmony Lieutenant"),
            Taal.Tekst("The Harmony Lieutenant sent out {0}!", lineup[0].species),
            r => { won = r; finished = true; });

        // Polls once per frame until the callback has fired.
        while (!finished)
            yield return null;

        if (!won)
        {
            Debug.Log("Harmony Lodge: the lieutenant won. He is still here.");
            // Input was already released before the battle, so the loss path only logs and leaves.
            yield break;
        }

        GameplayInput.CutscenePlaying = true;
        // Set before the aftermath, so the lieutenant is not fought again even if what follows is
        // cut short.
        GameFlags.Set("lodge_lieutenant_beaten");

        yield return new WaitForSeconds(1f);

        yield return SceneDialogue.Play(
            "lodge_lieutenant_beaten",
            "Hm. Well. It does not actually matter, you understand. There are cars on the mountain road with police in them, and they have been on their way for about an hour, and there is nothing in this building I am willing to let them find.",
            where,
            speaker: "The Harmony Lieutenant");

        yield return SceneDialogue.SoundAndWait("scene_lodge_trigger", where);

        yield return SceneDialogue.Play(
            "lodge_selfdestruct_voice",
            "Self destruct of the base engaged.",
            where);

        // Set only after the announcement line has finished.
        GameFlags.Set("lodge_selfdestruct");

        yield return SceneDialogue.SoundAndWait("scene_lodge_alarm", where);

        yield return SceneDialogue.Play(
            "lodge_lieutenant_parting",
            "You had better get on. The cells are downstairs, you know the way, you have the card. Although. You are going to have some trouble with your... friend. He can barely walk.",
            where,
            speaker: "The Harmony Lieutenant");

        yield return SceneDialogue.SoundAndWait("scene_lodge_boots_away", where);

        Debug.Log("Harmony Lodge: the lieutenant has gone and the base is coming down.");
        // Input comes back only once the lieutenant's departing footsteps have finished.
        GameplayInput.CutscenePlaying = false;
    }

    static List<WhispInstance> BuildTeam(TrainerWhispData[] entries)
    {
        // Entries for which WhispInstance.Create returns null are dropped without a log, so the
        // team can be shorter than the entries, or empty.
        var list = new List<WhispInstance>();
        foreach (var e in entries)
        {
            var w = WhispInstance.Create(e.species, e.level);
            if (w != null) list.Add(w);
        }
        return list;
    }
}
