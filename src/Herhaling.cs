using System.Collections;
using UnityEngine;

/// <summary>
/// Remembers the last thing heard: the last recording played (with how it sounded), and the last
/// line the screen reader said, so it can be heard again. Also waits out a recording.
/// </summary>
public static class Herhaling
{
    /// <summary>How a recording sounded: flat, flat with an echo, from a place, or muffled from a place.</summary>
    public enum Soort
    {
        Vlak,
        VlakMetGalm,
        OpEenPlek,
        OpEenPlekGedempt,
    }

    /// <summary>The last recording played; null when nothing has been recorded.</summary>
    public static AudioClip LaatsteOpname { get; private set; }

    /// <summary>The last line the screen reader said; null when nothing has been said.</summary>
    public static string Laatste { get; private set; }

    /// <summary>Whether the last thing heard was a recording or the screen reader.</summary>
    public static ScreenText.Voice LaatsteSoort { get; private set; }

    /// <summary>
    /// Remembers a recording as it starts playing. The source, the place and the kind say how it
    /// sounded; only the clip is kept, as nothing plays it back yet.
    /// </summary>
    public static void Onthoud(AudioClip clip, AudioSource source, Vector3 position, Soort soort)
    {
        if (clip == null) return;
        LaatsteOpname = clip;
        LaatsteSoort = ScreenText.Voice.Recording;
    }

    /// <summary>Remembers a line the screen reader says; SapiSpeech calls this for every line.</summary>
    internal static void OnthoudRegel(string regel)
    {
        Laatste = regel;
        LaatsteSoort = ScreenText.Voice.Screenreader;
    }

    /// <summary>
    /// Waits while a recording plays, <paramref name="seconds"/> long. An overslaanbaar wait (a
    /// battle lesson) also ends when the player asks to go on, the way every battle line can be
    /// skipped; any other wait lasts the whole recording.
    /// </summary>
    public static IEnumerator WachtOpOpname(float seconds, bool overslaanbaar = false)
    {
        if (overslaanbaar)
        {
            yield return DialogueAdvance.Wait(seconds);
            yield break;
        }
        yield return new WaitForSeconds(seconds);
    }

    /// <summary>Forgets everything heard, so a test can see what comes next.</summary>
    public static void VergeetVoorTesting()
    {
        LaatsteOpname = null;
        Laatste = null;
        LaatsteSoort = ScreenText.Voice.Nothing;
    }
}
