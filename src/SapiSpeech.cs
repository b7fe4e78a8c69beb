using System.Collections;
using UnityEngine;

/// <summary>
/// The game's voice. Every line goes to the speech device: the NVDA screen reader when it is
/// running (unless the settings say always SAPI), and the SAPI voice otherwise.
///
/// What was said last, and in which frame, is kept: a menu that opens right after a line repeats
/// it ahead of its title, and the line is remembered by <see cref="Herhaling"/>.
/// </summary>
public static class SapiSpeech
{
    /// <summary>The last line said, with its speaker in front; null until something is said.</summary>
    public static string LastSpoken { get; private set; }

    /// <summary>The Time.frameCount in which <see cref="LastSpoken"/> was said; -1 until then.</summary>
    public static int LastSpokenFrame { get; private set; } = -1;

    /// <summary>Whether the screen reader carries the speech, rather than SAPI.</summary>
    public static bool UsingNvda
    {
        get { return !AudioSettings.ForceSapi && SpeechDevice.IsScreenReaderRunning; }
    }

    public static void Speak(string text)
    {
        Speak(text, null);
    }

    /// <summary>
    /// Says a line, cutting off whatever was still being said. With a speaker the line is said
    /// as "Speaker: line", so a line without its own recording still says who speaks it.
    /// </summary>
    public static void Speak(string text, string speaker)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = string.IsNullOrEmpty(speaker) ? text : speaker + ": " + text;
        SpeechDevice.Speak(line, true);
        LastSpoken = line;
        LastSpokenFrame = Time.frameCount;
        Herhaling.OnthoudRegel(line);
    }

    /// <summary>
    /// Says a line as a caption and lasts as long as saying it takes at the speech pace from the
    /// settings, by the same estimate the scenes use.
    /// </summary>
    public static IEnumerator SpeakAndWait(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        float seconds = SceneDialogue.EstimateSeconds(text);
        ScreenText.Show(text, seconds);
        Speak(text);
        yield return new WaitForSeconds(seconds);
    }

    /// <summary>
    /// Switches the voice to a Windows language id (1033 English, 1043 Dutch). False when the
    /// computer has no voice for it, and the voice stays as it was.
    /// </summary>
    public static bool SetLanguage(int windowsLcid)
    {
        return SpeechDevice.SetLanguage(windowsLcid);
    }

    /// <summary>Puts a short line on the braille display, through the screen reader.</summary>
    public static void Braille(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        SpeechDevice.Braille(text);
    }

    /// <summary>Stops the speech, as the game quits.</summary>
    public static void Shutdown()
    {
        SpeechDevice.Stop();
    }
}
