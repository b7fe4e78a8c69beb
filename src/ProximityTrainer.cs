/*
 * Blocks a path with a trainer whose encounter starts by itself when the player comes within five
 * units on the ground plane. Update polls every 0.2 seconds while no encounter runs, input is free
 * and no battle is on; RunEncounter then plays an optional challenge line and awaits Fight, which
 * builds the opposing team and reports the result through a callback. A loss narrates, releases
 * the cutscene and delays the next check by two seconds; a win sets beatenFlag, plays an optional
 * line and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The Harmony route's open-path roadblocks. A trainer stands in the way -- walking within TriggerRadius starts the
// encounter even with no button press. Beat them and they step aside for good and the road opens.
public class ProximityTrainer : MonoBehaviour
{
    public const float TriggerRadius = 5f;
    const float GraceAfterLoss = 2f;

    public Transform player;
    public string sentryName;
    public TrainerWhispData[] party;
    public int prizeCredits;
    public string challengeClip;
    public string winClip;
    public string loseClip;
    public string challengeLine;
    public string winLine;
    public string loseLine;
    public string beatenFlag;
    public string battleMusic;

    const float CheckInterval = 0.2f;
    float nextCheck;
    bool running;

    void Update()
    {
        if (running || player == null) return;
        if (GameplayInput.Blocked || BattleScreen.InBattle) return;
        // A set beatenFlag disables the component so Update stops running; an empty beatenFlag
        // never disables it.
        if (!string.IsNullOrEmpty(beatenFlag) && GameFlags.IsSet(beatenFlag)) { enabled = false; return; }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;
        Vector3 diff = player.position - transform.position;
        diff.y = 0f;
        if (diff.sqrMagnitude <= TriggerRadius * TriggerRadius)
        {
            running = true;
            StartCoroutine(RunEncounter());
        }
    }

    /// <summary>
    /// A non-empty custom line is used as written; otherwise the fallback is formatted with
    /// sentryName as {0}.
    /// </summary>
    string Words(string line, string fallback)
    {
        return string.IsNullOrEmpty(line) ? Taal.Tekst(fallback, sentryName) : line;
    }

    IEnumerator RunEncounter()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Harmony sentry: " + sentryName + " has stopped the player.");
        if (AudioSettings.TrainerIntroVoice)
        {
            yield return SceneDialogue.Play(
                challengeClip,
                Words(challengeLine, "{0} steps out in front of you and makes it clear you are not going further."),
                transform.position, SpokenName.Of(transform, sentryName), 0f, null);
        }

        bool won = false;
        // Fight hands back its result through the callback, and every path in it calls outcome, so
        // won always reflects the fight.
        yield return Fight(result => won = result);
        if (!won)
        {
            if (AudioSettings.TrainerOutroVoice)
                yield return SceneDialogue.Play(loseClip, Words(loseLine, "{0} has nothing to add about it."), transform.position, SpokenName.Of(transform, sentryName), 0f, null);
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("{0} is still standing in the way. Rest your Whisps and come back.", sentryName));
            GameplayInput.CutscenePlaying = false;
            running = false;
            nextCheck = Time.time + GraceAfterLoss; // do not immediately re-trigger just by standing where you lost
            yield break;
        }
        // The flag is set before the outro line, so the win is recorded even if the object goes
        // away while that line plays.
        if (!string.IsNullOrEmpty(beatenFlag)) GameFlags.Set(beatenFlag);
        if (AudioSettings.TrainerOutroVoice)
            yield return SceneDialogue.Play(winClip, Words(winLine, "{0} says nothing else worth hearing, and goes."), transform.position, SpokenName.Of(transform, sentryName), 0f, null);
        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Harmony sentry: " + sentryName + " beaten and gone.");
        Destroy(gameObject);
    }

    IEnumerator Fight(System.Action<bool> outcome)
    {
        if (!PlayerParty.HasHealthyMember)
        {
            yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst("None of your Whisps are in any state to fight."));
            outcome(false);
            yield break;
        }

        List<WhispInstance> theirTeam = new List<WhispInstance>();
        // A null party counts as empty, which leads to the no-team branch below.
        foreach (TrainerWhispData member in party ?? new TrainerWhispData[0])
        {
            WhispInstance instance = WhispInstance.Create(member.species, member.level);
            if (instance != null) theirTeam.Add(instance);
            else Debug.LogWarning("Harmony sentry cannot field unknown species '" + member.species + "'.");
        }
        // An empty team is reported as a loss, so RunEncounter gives the losing text and the grace
        // delay.
        if (theirTeam.Count == 0) { Debug.LogWarning("Harmony sentry " + sentryName + " has no team at all."); outcome(false); yield break; }

        bool finished = false;
        bool won = false;
        BattleScreen.NextOpponent = new BattleScreen.OpponentProfile { musicTrack = battleMusic };
        // The player's party is passed as a new list object; the callback stores the result and
        // ends the wait below.
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members),
            theirTeam,
            sentryName,
            Taal.Tekst("{0} sent out {1}!", sentryName, theirTeam[0].DisplayName),
            result => { won = result; finished = true; },
            true);
        while (!finished) yield return null;

        // Set again once the battle reports back, so the prize line and the rest of RunEncounter
        // run inside the cutscene.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(0.5f);
        if (won && prizeCredits > 0)
        {
            PlayerWallet.Earn(prizeCredits);
            // Credits is read after Earn, so the spoken total already includes the prize: 300 held
            // plus 200 won reads as 500.
            string paid = Taal.Tekst("{0} hands over {1} credits. You now have {2}.", sentryName, prizeCredits, PlayerWallet.Credits);
            SapiSpeech.Speak(paid);
            yield return DialogueAdvance.WaitAfterSpeaking(paid);
        }
        outcome(won);
    }

    void OnDestroy()
    {
        // Only matters if the object is destroyed mid-encounter; the win path clears running
        // before Destroy.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
