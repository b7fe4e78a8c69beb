using UnityEngine;

/// <summary>
/// How long the current save has been played, counted in real time rather than
/// scaled time, so it reads the same however fast the game runs.
///
/// The running total lives here and is handed to SaveSystem.
/// </summary>
public static class PlayTime
{
    /// <summary>
    /// Never negative: Add ignores amounts of zero or less, and Restore clamps to zero.
    /// </summary>
    public static double TotalSeconds { get; private set; }

    public static void Add(double seconds)
    {
        if (seconds > 0)
        {
            TotalSeconds += seconds;
        }
    }

    public static void Reset()
    {
        TotalSeconds = 0;
    }

    public static void Restore(double seconds)
    {
        TotalSeconds = seconds > 0 ? seconds : 0;
    }

    // Biggest unit first, each carrying its own English forms so the two
    // words that get replaced never end up stitched together across units.
    private static readonly (string Singular, string Plural, long Seconds)[] Units =
    {
        ("{0} year",   "{0} years",   31536000),
        ("{0} month",  "{0} months",  2592000),
        ("{0} week",   "{0} weeks",   604800),
        ("{0} day",    "{0} days",    86400),
        ("{0} hour",   "{0} hours",   3600),
        ("{0} minute", "{0} minutes", 60),
        ("{0} second", "{0} seconds", 1),
    };

    /// <summary>
    /// Two units at most, so a saved game is "2 hours and 14 minutes", not
    /// "2 hours, 14 minutes, 9 seconds".
    /// </summary>
    public static string Spoken()
    {
        // The cast drops fractions. Under a minute only seconds are spoken, so zero reads "0
        // seconds".
        long remaining = (long)TotalSeconds;
        if (remaining < 60)
        {
            return Part(remaining, Units[Units.Length - 1]);
        }

        var parts = new System.Collections.Generic.List<string>();
        foreach (var unit in Units)
        {
            // Units with a count of zero are skipped, not ended on. For example, 8049 s gives "2
            // hours and 14 minutes" and drops the 9 s, while 3605 s gives "1 hour and 5 seconds".
            long count = remaining / unit.Seconds;
            if (count <= 0) { continue; }

            parts.Add(Part(count, unit));
            remaining -= count * unit.Seconds;

            if (parts.Count == 2) { break; }
        }

        // A single part occurs when only one unit fits, for example 7200 s gives "2 hours".
        return parts.Count == 2
            ? Taal.Tekst("{0} and {1}", parts[0], parts[1])
            : parts[0];
    }

    private static string Part(long count, (string Singular, string Plural, long Seconds) unit)
    {
        // Only a count of exactly 1 uses the singular form.
        return Taal.Tekst(count == 1 ? unit.Singular : unit.Plural, count);
    }
}

/// <summary>
/// Adds frame time to PlayTime while a game is running, and speaks it with T.
/// Also polls TrainerRegistry every few seconds.
/// </summary>
public class PlayTimeTracker : MonoBehaviour
{
    // Every few seconds rather than every frame.
    private const float ClockCheckInterval = 5f;

    private float nextClockCheck;

    void Update()
    {
        // Nothing counts while no game is running.
        if (!GameSession.IsActive) { return; }

        // Unscaled time keeps counting when Time.timeScale is lowered or zero.
        PlayTime.Add(Time.unscaledDeltaTime);

        // nextClockCheck starts at 0, so the first poll runs on the first active frame. Polling
        // continues while input is blocked.
        if (Time.realtimeSinceStartup >= nextClockCheck)
        {
            nextClockCheck = Time.realtimeSinceStartup + ClockCheckInterval;
            TrainerRegistry.Poll();
        }

        // The check comes after counting, so time still accrues while a screen holds input.
        if (GameplayInput.Blocked) { return; }

        if (Input.GetKeyDown(KeyCode.T) || Gamepad.PlayTimeDown)
        {
            SapiSpeech.Speak(Taal.Tekst("You have played for {0}.", PlayTime.Spoken()));
        }
    }
}
