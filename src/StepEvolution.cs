using System.Collections;
using UnityEngine;

/// <summary>
/// Announces a Whisp that has walked enough steps to evolve, once nothing else is
/// speaking or waiting on the player.
/// </summary>
public static class StepEvolution
{
    public static void Notice(WhispInstance whisp)
    {
        // A second Notice while one is pending is dropped. The whisp passed in is only checked for
        // null; the first ready party member is the one announced.
        if (waiting || whisp == null) { return; }

        // The coroutine needs a MonoBehaviour to run on; waiting blocks reentry.
        var host = LevelLoader.Instance;
        // Nothing is started and waiting stays false, so a later Notice can try again.
        if (host == null) { return; }

        waiting = true;
        host.StartCoroutine(WhenTheWorldIsQuiet());
    }

    static bool waiting;

    /// <summary>
    /// The name of the Whisp that last grew, and the stage it grew into –
    /// for plot conditions that react to evolution happening. Null until
    /// something has grown.
    /// </summary>
    public static string LastGrewInto { get; private set; }
    public static string LastWasCalled { get; private set; }

    // Waits for the blocks that exist while someone else is speaking, choosing
    // or walking, so the announcement is not said over them.
    static IEnumerator WhenTheWorldIsQuiet()
    {
        // Checked every frame; any one of these being true keeps it waiting.
        while (BattleScreen.InBattle || GameplayInput.CutscenePlaying || GameplayInput.GuidePlaying
               || AccessibleMenu.IsOpen || DialogueGate.IsSpeaking || NameEntry.IsOpen)
            yield return null;

        // Find the one this is about. Anyone else ready waits their turn.
        WhispInstance ready = null;
        foreach (var whisp in PlayerParty.Members)
        {
            if (whisp.ReadyToEvolveBySteps) { ready = whisp; break; }
        }
        // Every exit has to clear waiting, or Notice ignores every later call.
        if (ready == null) { waiting = false; yield break; }

        // Held for the whole announcement and cleared on both exit paths.
        GameplayInput.CutscenePlaying = true;

        // Read before evolving, so the first line uses the name it had before the change.
        var label = ready.DisplayName;
        var grewInto = ready.TryEvolveBySteps();

        // Null or empty means nothing evolved: nothing is announced and LastGrewInto keeps its old
        // value.
        if (string.IsNullOrEmpty(grewInto))
        {
            GameplayInput.CutscenePlaying = false;
            waiting = false;
            yield break;
        }

        LastWasCalled = label;
        LastGrewInto = grewInto;
        Debug.Log($"Step evolution: {label} grew into {grewInto} after {ready.stepsWalked} steps.");

        // The same ear-catching element the battle level-up uses, so a grown
        // Whisp announces itself the same way wherever it grows.
        var around = LevelLoader.Instance != null && LevelLoader.Instance.player != null
            ? LevelLoader.Instance.player.position : Vector3.zero;
        var jingle = Resources.Load<AudioClip>("Battle/evolution");
        // Without the clip, the announcement goes on without the jingle.
        if (jingle != null) OneShotAudio.PlayAtPoint(jingle, around, 1f, OneShotAudio.AudioCategory.Dialogue);

        yield return SapiSpeech.SpeakAndWait(Taal.Tekst("What? {0} is changing!", label));
        yield return new WaitForSeconds(1.5f);
        yield return SapiSpeech.SpeakAndWait(Taal.Tekst("It grew into {0}!", grewInto));

        // "What did it become?" reads the same card the battle one does.
        yield return SapiSpeech.SpeakAndWait(WhispDescriber.Summarise(ready));

        // Cleared before looking again, because Notice returns straight away while waiting is set.
        GameplayInput.CutscenePlaying = false;
        waiting = false;

        // Another Whisp may be ready by now – don't make someone wait for a step.
        foreach (var whisp in PlayerParty.Members)
            if (whisp.ReadyToEvolveBySteps) { Notice(whisp); break; }
    }
}
