using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Captions: what is being said, written out with the name of whoever says it.
///
/// Every caption is kept, newest first, in <see cref="History"/>, and the latest in
/// <see cref="LastShown"/>, whether or not text on screen is switched on. Only when it is switched
/// on (Settings, Text On Screen) is the caption also put out for the player to read; without a
/// screen, that is a line on standard output.
/// </summary>
public static class ScreenText
{
    /// <summary>How the last line sounded: not at all yet, as a recording, or through the screen reader.</summary>
    public enum Voice
    {
        Nothing,
        Recording,
        Screenreader,
    }

    /// <summary>Older captions than this are dropped from the history.</summary>
    private const int HistoryMax = 100;

    private static readonly List<string> history = new List<string>();

    /// <summary>The words of the latest caption, without the speaker; null until one is shown.</summary>
    public static string LastShown { get; private set; }

    /// <summary>Every caption, newest first, as "Speaker: text", or just the text without a speaker.</summary>
    public static IReadOnlyList<string> History { get { return history; } }

    /// <summary>
    /// Shows a caption for about <paramref name="seconds"/>. The latest caption stays in
    /// <see cref="LastShown"/> until the next one replaces it.
    /// </summary>
    public static void Show(string text, float seconds, string speaker = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = string.IsNullOrEmpty(speaker) ? text : speaker + ": " + text;
        LastShown = text;
        history.Insert(0, line);
        if (history.Count > HistoryMax) history.RemoveAt(history.Count - 1);

        if (AudioSettings.ScreenTextOn)
        {
            System.Console.Out.WriteLine("[screen] " + line.Replace('\n', ' ').Replace('\r', ' '));
            System.Console.Out.Flush();
        }
    }
}
