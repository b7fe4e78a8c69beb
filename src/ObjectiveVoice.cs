using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Speaks the story objective the game has set for wherever the player has gone, and
/// offers to point them at it.
/// </summary>
public static class ObjectiveVoice
{
    /// <summary>
    /// The sentence last measured, so re-loading the same room (the player
    /// getting killed and respawning) doesn't speak it again.
    /// </summary>
    private static string lastSpoken = "";

    /// <summary>
    /// Clears the last sentence, so the first objective of a new game is spoken.
    /// </summary>
    public static void Forget() { lastSpoken = ""; }

    /// <summary>
    /// Called once a room has loaded and its story objective is known.
    /// </summary>
    public static void OnRoomLoaded(StoryObjectiveData objective, MonoBehaviour host)
    {
        // With AutoNavigationTarget off, nothing is spoken and lastSpoken stays as it was.
        if (objective == null || host == null) return;
        if (!AudioSettings.AutoNavigationTarget) return;

        string spoken = Shorten(objective.label);
        if (string.IsNullOrEmpty(spoken) || spoken == lastSpoken) return;

        string previous = lastSpoken;
        // Recorded before the wait, so a second load during the wait is deduplicated. Forget rolls
        // it back if the line is dropped.
        lastSpoken = spoken;
        host.StartCoroutine(Say(spoken, previous, objective));
    }

    /// <summary>
    /// The same thing for an objective the game changed within a scene.
    /// </summary>
    public static void OnObjectiveChanged(StoryObjectiveData objective, MonoBehaviour host)
    {
        OnRoomLoaded(objective, host);
    }

    /// <summary>
    /// Speaks a compass line once nothing is left to do here, adding either
    /// the town the Heliwatch flies to or that N points the way.
    /// </summary>
    /// <param name="flyTown">The town the compass would fly the Heliwatch to,
    /// if any.</param>
    /// <param name="pointed">True when N points the way rather than flying
    /// there.</param>
    public static void OnCompass(string line, string flyTown, bool pointed, MonoBehaviour host)
    {
        if (string.IsNullOrEmpty(line) || host == null) return;
        if (!AudioSettings.AutoNavigationTarget) return;

        string full = Taal.Tekst("Nothing more to do here. {0}.", Taal.Tekst(line));
        if (!string.IsNullOrEmpty(flyTown))
            full += " " + Taal.Tekst("The Heliwatch in your bag flies to {0}.", StoryCompass.TownName(flyTown));
        else if (pointed)
            full += " " + Taal.Tekst("Press N to be pointed the right way.");
        // Objective and compass lines share lastSpoken, so the same sentence is never spoken twice
        // in a row from either.
        if (full == lastSpoken) return;

        string previous = lastSpoken;
        lastSpoken = full;
        host.StartCoroutine(SayCompass(full, previous));
    }

    /// <summary>
    /// Waits until nothing is talking, then speaks the compass line, unless
    /// the story moved on while it was waiting.
    /// </summary>
    private static IEnumerator SayCompass(string line, string previous)
    {
        // Waits one frame, so dialogue or a battle started in this same frame can set its busy
        // flag first.
        yield return null;
        while (Busy())
        {
            if (CompassMovedOn())
            {
                Forget(line, previous);
                Debug.Log("Compass not spoken, the room found something to say: " + line);
                yield break;
            }
            yield return null;
        }
        if (CompassMovedOn())
        {
            Forget(line, previous);
            Debug.Log("Compass not spoken, the room found something to say: " + line);
            yield break;
        }

        SapiSpeech.Speak(line);
        Debug.Log("Compass spoken: " + line);
    }

    /// <summary>
    /// True when no level is loaded or the current story objective excludes
    /// a flag, so the compass line no longer holds.
    /// </summary>
    private static bool CompassMovedOn()
    {
        // With no level loaded, the line is treated as stale.
        if (LevelLoader.Instance == null) return true;
        StoryObjectiveData now = LevelLoader.Instance.GetCurrentStoryObjective();
        // With no current objective, the compass line still holds.
        if (now == null) return false;
        return !string.IsNullOrEmpty(now.excludesFlag)
            || (now.excludesFlags != null && now.excludesFlags.Length > 0);
    }

    /// <summary>
    /// Waits until nothing is talking and no battle or cutscene is on, then
    /// speaks, unless the story moved on while it was waiting (the player
    /// being killed and respawning, say).
    /// </summary>
    private static IEnumerator Say(string line, string previous, StoryObjectiveData objective)
    {
        // Waits one frame, for the same reason as in SayCompass.
        yield return null;
        while (Busy())
        {
            if (MovedOn(objective))
            {
                Forget(line, previous);
                Debug.Log("Objective not spoken, it moved on while waiting: " + line);
                yield break;
            }
            yield return null;
        }
        if (MovedOn(objective))
        {
            Forget(line, previous);
            Debug.Log("Objective not spoken, it moved on while waiting: " + line);
            yield break;
        }

        SapiSpeech.Speak(Taal.Tekst("Next: {0}. Press N to be pointed at it.", line));
        Debug.Log("Objective spoken: " + line);
    }

    private static bool MovedOn(StoryObjectiveData objective)
    {
        if (LevelLoader.Instance == null) return true;
        // A reference comparison: a different objective object counts as moved on, even with the
        // same label.
        return LevelLoader.Instance.GetCurrentStoryObjective() != objective;
    }

    private static bool Busy()
    {
        return DialogueGate.IsSpeaking
            || GameplayInput.GuidePlaying
            || BattleScreen.InBattle
            || GameplayInput.CutscenePlaying;
    }

    /// <summary>
    /// Rolls the last sentence back after a line was given up on, but only
    /// if nothing else has been measured meanwhile.
    /// </summary>
    private static void Forget(string line, string previous)
    {
        // Example: "find the key" was queued over "open the gate". If the room has since recorded
        // "talk to Mira", that stays. Otherwise it returns to "open the gate".
        if (lastSpoken == line) lastSpoken = previous;
    }

    /// <summary>
    /// Turns what the game writes into StoryObjectiveData.label into the
    /// sentence to speak.
    /// </summary>
    private static string Shorten(string label)
    {
        if (string.IsNullOrEmpty(label)) return "";

        // The prefix is checked on the untranslated label, because the translation may word it
        // differently.
        bool storyLabel = label.StartsWith("Story Objective:", StringComparison.Ordinal);

        // Translated first; the prefix is cut from the translation.
        string result = Taal.Tekst(label);

        if (storyLabel)
        {
            int colon = result.IndexOf(':');
            // Cuts at the first colon of the translation. Example: "Story Objective: Find the
            // Key." becomes " Find the Key.".
            if (colon >= 0) result = result.Substring(colon + 1);
        }

        result = result.Trim();

        // Lowercased, since it is spoken in the middle of a sentence.
        if (result.Length > 1 && char.IsUpper(result[0]) && char.IsLower(result[1]))
            result = char.ToLowerInvariant(result[0]) + result.Substring(1);

        // The spoken sentence adds its own full stop.
        return result.TrimEnd('.');
    }
}
