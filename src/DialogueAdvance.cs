using System.Collections;
using UnityEngine;

/// <summary>
/// What to wait for between lines of a scene: the player, or the clock.
///
/// A press of Enter, Keypad Enter or the accessibility gamepad's confirm ends the wait, but not
/// a press in the same frame the wait began: that is the press that advanced the scene to this
/// line. A wait without a limit holds the scene until the player asks.
/// </summary>
public static class DialogueAdvance
{
    /// <summary>
    /// Until the player asks, without a limit.
    /// </summary>
    public const float NoLimit = -1f;

    public static bool WaitsForPlayer
    {
        get
        {
            // A test value, when set, wins over the real check.
            return PretendPlayerPresentForTesting ?? SomebodyIsThere;
        }
    }

    static bool SomebodyIsThere
    {
        get
        {
            // Batch mode and demo runs have nobody present by definition.
            return !Application.isBatchMode
                && string.IsNullOrEmpty(DevStart.DemoAction)
                && !DevStart.Requested;
        }
    }

    // --- testing ---

    /// <summary>
    /// null = clock in a batch run, player otherwise. A test sets true/false to override it.
    /// </summary>
    public static bool? PretendPlayerPresentForTesting { get; set; }

    /// <summary>Whether some control was asked for this frame: Enter or the gamepad's confirm.</summary>
    public static bool Requested
    {
        get
        {
            // Test overrides come first. The frame override matches one frame only, and its
            // default of -1 never matches.
            return PretendRequestedForTesting
                || PretendRequestedInFrameForTesting == Time.frameCount
                || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Gamepad.ConfirmDown;
        }
    }

    /// <summary>
    /// Only for a test: counts as a request on every frame.
    /// </summary>
    public static bool PretendRequestedForTesting { get; set; }

    /// <summary>
    /// Only for a test: counts as a request in the frame with this number.
    /// </summary>
    public static int PretendRequestedInFrameForTesting { get; set; } = -1;

    // ----------

    public static IEnumerator WaitAfterSpeaking(string gezegd, float minimumSeconds = 0f)
    {
        yield return Wait(SecondsAfterSpeaking(gezegd, minimumSeconds));
    }

    /// <summary>
    /// How long to hold after a line: until the player asks, when a player is there and no
    /// recording is sounding, and the reading estimate otherwise.
    /// </summary>
    public static float SecondsAfterSpeaking(string gezegd, float minimumSeconds = 0f)
    {
        // No limit applies only when no recording is sounding and a player is there. Otherwise the
        // larger value wins, e.g. an estimate of 2.5 s with a minimum of 4 s holds 4 s.
        if (!SceneDialogue.OpnamesKlinken && WaitsForPlayer) return NoLimit;
        return Mathf.Max(minimumSeconds, SceneDialogue.EstimateSeconds(gezegd));
    }

    /// <summary>Only for a test: every wait ends at once.</summary>
    public static bool PretendInstantForTesting { get; set; }

    public static IEnumerator Wait(float atMost)
    {
        if (PretendInstantForTesting) yield break;

        // The frame that called us: a key pressed in it advanced the scene to this line.
        int began = Time.frameCount;

        // No limit and nobody to wait on: move on.
        if (atMost < 0f && !WaitsForPlayer) yield break;

        float waited = 0f;
        // A negative atMost means only a request can end the loop.
        while (atMost < 0f || waited < atMost)
        {
            // A key the scene consumed to advance the line it is now speaking does not count.
            if (Time.frameCount != began && Requested)
            {
                yield break;
            }

            // Time.deltaTime is scaled, so the limit follows Time.timeScale.
            waited += Time.deltaTime;
            yield return null;
        }
    }
}
