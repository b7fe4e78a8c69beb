/*
 * Starts two trainer fights in a row when the player comes near this object. Update polls the
 * distance at most every 0.2 seconds and starts one coroutine at a time. That coroutine skips the
 * first fight if its flag is already set, then runs the second. Each fight hands its result to a
 * callback that sets a story flag. After each fight the coroutine reads that flag again to decide
 * whether to go on or stop and tell the player to rest. Finish releases the cutscene lock. Once
 * the cleared flag is set, the component switches itself off.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The two fights on the way into the Lodge, run on a doorstep. Beat the first and the door is still shut;
/// beat the second and the gate is cleared.
/// </summary>
public class HarmonyGateEncounter : MonoBehaviour
{
    /// <summary>Vask's squad. After this the door is still shut.</summary>
    public const string FirstBeatenFlag = "harmony_gate_first_beaten";

    /// <summary>Ilsa's squad. Beating it clears the gate.</summary>
    public const string ClearedFlag = "harmony_gate_cleared";

    /// <summary>
    /// Must be assigned for anything to happen; Update returns at once while it is null.
    /// </summary>
    public Transform player;
    /// <summary>
    /// Compared squared against the flat distance, so the default 6 becomes 36.
    /// </summary>
    public float triggerRadius = 6f;

    /// <summary>What beating Vask's squad pays.</summary>
    public const int FirstPrizeCredits = 700;

    /// <summary>What beating Ilsa's squad pays: worth more, because it clears the gate.</summary>
    public const int SecondPrizeCredits = 900;

    /// <summary>
    /// Passed to BattleScreen as the music track for both fights.
    /// </summary>
    const string HarmonyMusic = "harmony_battle";
    const float CheckInterval = 0.2f;

    /// <summary>
    /// Throttles the distance check. Finish pushes it 2 seconds out, so a player still standing in
    /// range after a loss is not pulled straight back in.
    /// </summary>
    float nextCheck;
    /// <summary>
    /// Stops a second coroutine from starting while one is under way, and tells OnDestroy whether
    /// the cutscene lock is still held.
    /// </summary>
    bool running;

    void Update()
    {
        if (running || player == null || GameplayInput.Blocked || BattleScreen.InBattle) return;
        // A save where the gate is already cleared never runs the encounter again.
        if (GameFlags.IsSet(ClearedFlag)) { enabled = false; return; }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;

        // Height is ignored. A player 3 to the side and 4 ahead gives 9 + 16 = 25, which is within
        // 36, so the encounter starts.
        Vector3 delta = player.position - transform.position;
        delta.y = 0f;
        if (delta.sqrMagnitude > triggerRadius * triggerRadius) return;

        // Set before the coroutine starts, so the guard on the next frame already sees it.
        running = true;
        StartCoroutine(RunEncounter());
    }

    IEnumerator RunEncounter()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Harmony gate encounter started.");

        // A player who beat Vask but lost to Ilsa goes straight to Ilsa on the next approach.
        if (!GameFlags.IsSet(FirstBeatenFlag))
        {
            yield return RunFirst();
            // The flag is read again because only the fight callback sets it. A loss, a refusal or
            // an empty enemy team all leave it unset.
            if (!GameFlags.IsSet(FirstBeatenFlag))
            {
                yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("They are still standing across the door. Rest your Whisps and come back."));
                Finish();
                yield break;
            }
        }

        yield return RunSecond();
        // Same check for the second fight. It also covers a refusal because no Whisp is healthy.
        if (!GameFlags.IsSet(ClearedFlag))
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("She has not moved. Rest your Whisps and come back."));
            Finish();
            yield break;
        }

        // Reached only when both flags are set.
        yield return SceneDialogue.Play("rival_polino_harmony_done",
            "Well. Terrible manners, and very good Whisps. That is a strange combination to find on a doorstep. Get inside, before another one of them turns up.",
            transform.position, RivalProgress.SpokenName, 0f,
            Taal.Tekst("{0} looks at the empty doorway.", RivalProgress.SpokenName));

        Finish();
    }

    IEnumerator RunFirst()
    {
        yield return SceneDialogue.Play("harmony_vask_block",
            "That is far enough. Nobody is going into the mayor's house. Not today, not tomorrow, and not because you asked nicely. There is nothing here to discuss.",
            transform.position, null, 0f,
            Taal.Tekst("A man's voice, bored and completely certain of itself."));

        yield return SceneDialogue.Play("rival_polino_harmony_challenge",
            "And who exactly decided that? No -- do not tell me. You are standing in a mountain town with your arms folded, so we will settle it the way it gets settled here. Whisps. Now.",
            transform.position, RivalProgress.SpokenName, 0f,
            Taal.Tekst("{0} answers for both of you.", RivalProgress.SpokenName));

        yield return SceneDialogue.Play("harmony_vask_sneer",
            "Children. With Whisps. Wonderful. Very well. I will keep this short, and then you can go and be somewhere else.",
            transform.position, null, 0f,
            Taal.Tekst("The man laughs once, without any warmth in it."));

        // Only a win sets the flag. A loss leaves no trace, so the whole exchange repeats next
        // time.
        yield return Fight("Harmony Enforcer Vask", new List<TrainerWhispData>
        {
            new TrainerWhispData { species = "Murkpup", level = 13 },
            new TrainerWhispData { species = "Sludgeling", level = 14 }
        }, FirstPrizeCredits, won => { if (won) GameFlags.Set(FirstBeatenFlag); });

        if (GameFlags.IsSet(FirstBeatenFlag))
        {
            yield return SceneDialogue.Play("harmony_vask_beaten",
                "Hm. Enjoy that. It will not last.",
                transform.position, "Harmony Enforcer Vask", 0f,
                Taal.Tekst("The man is already turning to go, and he does not look back."));
        }
    }

    /// <summary>
    /// The second squad: Sludgeling and Nightmaw, a little heavier than the first.
    /// </summary>
    IEnumerator RunSecond()
    {
        yield return SceneDialogue.Play("harmony_ilsa_block",
            "He was the patient one. Step back from the door.",
            transform.position, null, 0f,
            Taal.Tekst("A woman steps into the space he left, unhurried, as though this had always been the arrangement."));

        yield return Fight("Harmony Enforcer Ilsa", new List<TrainerWhispData>
        {
            new TrainerWhispData { species = "Sludgeling", level = 13 },
            new TrainerWhispData { species = "Nightmaw", level = 15 }
        }, SecondPrizeCredits, won => { if (won) GameFlags.Set(ClearedFlag); });

        if (GameFlags.IsSet(ClearedFlag))
        {
            yield return SceneDialogue.Play("harmony_ilsa_beaten",
                "This changes nothing. You do understand that. Nothing at all.",
                transform.position, "Harmony Enforcer Ilsa", 0f,
                Taal.Tekst("She looks at you for a moment longer than is comfortable, and then steps aside."));
        }
    }

    IEnumerator Fight(string trainerName, List<TrainerWhispData> party, int prize, System.Action<bool> outcome)
    {
        // Without a healthy Whisp there is no battle. The result counts as a loss, so no flag is
        // set.
        if (!PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("None of your Whisps are in any state to fight."));
            outcome(false);
            yield break;
        }

        // Species that fail to create are dropped with a warning, so the enemy team can be shorter
        // than listed.
        var enemy = new List<WhispInstance>();
        foreach (var entry in party)
        {
            var w = WhispInstance.Create(entry.species, entry.level);
            if (w != null) enemy.Add(w);
            else Debug.LogWarning("Harmony encounter cannot field unknown species '" + entry.species + "'.");
        }
        // With no enemies left the fight counts as lost, so the gate can never be cleared against
        // an empty team.
        if (enemy.Count == 0) { outcome(false); yield break; }

        // Both are captured by the battle callback. The coroutine checks them once a frame until
        // the callback runs.
        bool finished = false;
        bool won = false;

        // Set before Begin so the battle starts with this profile.
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile { musicTrack = HarmonyMusic };
        // Passes a new list holding the same Whisp instances, so damage they take in battle stays
        // on the party.
        BattleScreen.Begin(new List<WhispInstance>(PlayerParty.Members), enemy, trainerName,
                           Taal.Tekst("{0} sent out {1}!", trainerName, enemy[0].DisplayName), result =>
        {
            won = result;
            finished = true;
        }, true);

        while (!finished) yield return null;

        // Set again after the battle, so the prize pause and any dialogue after it still run under
        // the cutscene lock.
        GameplayInput.CutscenePlaying = true;

        yield return new WaitForSeconds(0.5f);
        if (won && prize > 0)
        {
            // Pays only on a win: 700 for Vask and 900 for Ilsa.
            PlayerWallet.Earn(prize);
            SapiSpeech.Speak(Taal.Tekst("{0} throws {1} credits at your feet. You now have {2}.", trainerName, prize, PlayerWallet.Credits));
            yield return new WaitForSeconds(4f);
        }

        // Called last, so the flag is set only after any prize has been paid and announced.
        outcome(won);
    }

    void Finish()
    {
        GameplayInput.CutscenePlaying = false;
        running = false;
        // Gives a 2-second grace period before the radius is checked again.
        nextCheck = Time.time + 2f;
    }

    void OnDestroy()
    {
        // Releases the lock only if a run was cut short.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
