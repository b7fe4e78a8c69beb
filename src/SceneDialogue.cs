using System.Collections;
using UnityEngine;

/// <summary>
/// NPC dialogue that is actually voiced.
///
/// A clip is looked for in Resources/&lt;map&gt;/&lt;clipName&gt; (with Dutch and girl-voiced variants
/// in their own folders). If one is there, the line plays through the ordinary audio path with its
/// caption on screen. If there is not, the line is spoken through SAPI and written to the Console,
/// so nothing said is lost together with the missing file.
/// </summary>
public static class SceneDialogue
{
    /// <summary>
    /// Whether a recorded clip may be played at all -- read from the Settings screen's tickbox every
    /// time it is asked, so turning voices on or off mid-game takes effect at once.
    ///
    /// <see cref="PretendVoiceClipsForTesting"/> overrides it when set.
    /// </summary>
    public static bool OpnamesKlinken =>
        PretendVoiceClipsForTesting ?? AudioSettings.VoiceClipsOn;

    // Testing hook: when set, it decides whether recorded clips play, instead of the setting.
    public static bool? PretendVoiceClipsForTesting { get; set; }

    /// <summary>
    /// Roughly how long a synthetic voice needs to say <paramref name="spoken"/>.
    ///
    /// Counts both words and characters at the speech pace from the settings, takes the longer of
    /// the two, adds a little margin, and keeps the result between one and a half seconds and a
    /// minute. An empty line takes one second.
    /// </summary>
    public static float EstimateSeconds(string spoken)
    {
        // An empty or null line is settled here, before the word and character counts.
        if (string.IsNullOrEmpty(spoken))
            return 1f;

        // Split on single spaces, so two spaces in a row count as an extra word.
        int words          = spoken.Split(' ').Length;
        // The pace is floored at 2, so a lower setting gives the same estimate as 2.
        float pace         = Mathf.Max(2f, AudioSettings.SpeechPace);
        float byWords      = words / pace;
        float byCharacters = spoken.Length / (pace * 5f);
        // Example: "Still too strong. Again." at pace 3. Its 4 words give 1.33 s and its 24
        // characters give 24 / 15 = 1.6 s; 1.6 × 1.06 + 0.8 ≈ 2.5 s, which lies inside the 1.5–60
        // s clamp.
        return Mathf.Clamp(Mathf.Max(byWords, byCharacters) * 1.06f + 0.8f, 1.5f, 60f);
    }

    /// <summary>
    /// The AudioClip that the game plays for a scripted line. Returns null when no clip is on disk
    /// for this line (or the recorded lines are switched off); <paramref name="gezegd"/> is the
    /// written line either way.
    ///
    /// A Dutch recording comes first. A line that has a translation in the chosen language never
    /// falls back to the English recording.
    /// </summary>
    public static AudioClip Kies(string clipName, string map, string regel, out string gezegd)
    {
        // The translated text comes back on every path, including those that return a clip.
        gezegd = Taal.Tekst(regel);
        // Recordings switched off mean speech. The exception is an empty line: then the setting is
        // passed over and a clip is still looked up.
        if (!OpnamesKlinken && !string.IsNullOrEmpty(gezegd))
            return null;

        // The chosen language's recording comes first; EigenTaal() gives null unless Dutch is
        // chosen.
        AudioClip eigen = EigenTaal(map, clipName);
        if (eigen != null)
            return eigen;

        // Asked of the untranslated line. A translated line that has no recording of its own is
        // spoken in translation and never played in English.
        if (Taal.IsVertaald(regel))
            return null;

        if (!string.IsNullOrEmpty(clipName))
            return Engels(map, clipName);
        return null;
    }

    /// <summary>
    /// The English recording of a line: the girl-voiced one from &lt;map&gt;_zij when the player
    /// plays a girl and it exists, otherwise the one from &lt;map&gt;.
    /// </summary>
    public static AudioClip Engels(string map, string clipName)
    {
        if (string.IsNullOrEmpty(clipName))
            return null;

        // The girl-voiced folder is tried only for a girl; if it has no such clip, the plain
        // folder is used.
        if (RivalProgress.IsGirl)
        {
            AudioClip zij = Resources.Load<AudioClip>(map + "_zij/" + clipName);
            if (zij != null)
                return zij;
        }
        // Resources.Load gives null when nothing is at the path, so this can still be null.
        return Resources.Load<AudioClip>(map + "/" + clipName);
    }

    /// <summary>Whether this line would be played from a recording right now.</summary>
    public static bool KlinktAlsOpname(string clipName, string regel, string map = "Dialogue")
    {
        string gezegd;
        // The same lookup as playback, so the answer follows both the setting and the language.
        return Kies(clipName, map, regel, out gezegd) != null;
    }

    /// <summary>
    /// Whether a lead-in line should be skipped: recordings are on, this line has text but no
    /// recording, and the line after it does have one.
    /// </summary>
    public static bool AanloopOverslaan(string clipName, string regel, string volgendeClip, string volgendeRegel)
    {
        // Recordings must be on: with them off, every line is spoken and none is skipped.
        return OpnamesKlinken
            && !string.IsNullOrEmpty(regel)
            && !KlinktAlsOpname(clipName, regel)
            && KlinktAlsOpname(volgendeClip, volgendeRegel);
    }

    /// <summary>
    /// The Dutch recording of a line, when Dutch is chosen: the girl-voiced one from
    /// &lt;map&gt;_zij_nl when the player plays a girl and it exists, otherwise the one from &lt;map&gt;_nl.
    /// </summary>
    public static AudioClip EigenTaal(string map, string clipName)
    {
        // Any other language gets null here, which Kies() takes as having no recording in the
        // chosen language.
        if (string.IsNullOrEmpty(clipName) || Taal.Nu != Taal.Keuze.Nederlands)
            return null;

        if (RivalProgress.IsGirl)
        {
            AudioClip zij = Resources.Load<AudioClip>(map + "_zij_nl/" + clipName);
            if (zij != null)
                return zij;
        }
        return Resources.Load<AudioClip>(map + "_nl/" + clipName);
    }

    /// <summary>
    /// Play a scripted line at a position: the recorded clip with its caption when there is one,
    /// otherwise the written line through SAPI, preceded by the stage direction when one is given.
    /// </summary>
    public static IEnumerator Play(string clipName, string spokenFallback, Vector3 position,
                                   string speaker = null, float tail = 0f, string stageDirection = null)
    {
        string gezegd;
        AudioClip clip = Kies(clipName, "Dialogue", spokenFallback, out gezegd);

        if (clip != null)
        {
            Debug.Log("HOORT> " + gezegd);
            ScreenText.Show(gezegd, clip.length, speaker);
            // Held true for the clip's length plus the tail, so DialogueGate sees the line as
            // still going until then.
            DialogueGate.IsSpeaking = true;
            OneShotAudio.PlayAtPoint(clip, position, 1f, OneShotAudio.AudioCategory.Dialogue);
            // Floored at 0.05 s so a negative tail cannot make the wait negative: a 2 s clip with
            // a tail of -3 waits 0.05 s.
            yield return Herhaling.WachtOpOpname(Mathf.Max(0.05f, clip.length + tail));
            DialogueGate.IsSpeaking = false;
            yield break;
        }

        // Logged only when a clip was named and recordings are on; the null clipName passed in by
        // PlayMuffled() stays quiet here.
        if (!string.IsNullOrEmpty(clipName) && OpnamesKlinken)
            Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- speaking the written line instead.");
        Debug.Log("HOORT> " + gezegd);

        // The stage direction is spoken and waited out before the line itself, and IsSpeaking
        // stays true across both.
        if (!string.IsNullOrEmpty(stageDirection))
        {
            Debug.Log("HOORT> " + stageDirection);
            DialogueGate.IsSpeaking = true;
            SapiSpeech.Speak(stageDirection);
            yield return DialogueAdvance.WaitAfterSpeaking(stageDirection, 0f);
        }

        // Without a speaker this path shows no caption. The caption's duration is the estimate,
        // since there is no clip length.
        if (!string.IsNullOrEmpty(speaker))
            ScreenText.Show(gezegd, EstimateSeconds(gezegd), speaker);

        DialogueGate.IsSpeaking = true;
        SapiSpeech.Speak(gezegd, speaker);
        // tail is not applied here; it only lengthens a recorded clip.
        yield return DialogueAdvance.WaitAfterSpeaking(gezegd, 0f);
        DialogueGate.IsSpeaking = false;
    }

    /// <summary>
    /// A sound cue from Resources/Scene, played once at a position. A missing clip is logged and
    /// the scene carries on.
    /// </summary>
    public static void Sound(string clipName, Vector3 position, float volume = 1f)
    {
        if (string.IsNullOrEmpty(clipName)) return;

        AudioClip clip = Resources.Load<AudioClip>("Scene/" + clipName);
        if (clip == null)
        {
            Debug.Log("No '" + clipName + "' in Resources/Scene -- the scene carries on without it.");
            return;
        }
        // Ambient, not Dialogue, and nothing waits for it.
        OneShotAudio.PlayAtPoint(clip, position, volume, OneShotAudio.AudioCategory.Ambient);
    }

    /// <summary>
    /// Like Sound, but yields until the clip has played its full length.
    /// </summary>
    public static IEnumerator SoundAndWait(string clipName, Vector3 position, float volume = 1f)
    {
        // A missing name and a missing file are treated alike: logged, and no wait.
        AudioClip clip = string.IsNullOrEmpty(clipName) ? null : Resources.Load<AudioClip>("Scene/" + clipName);
        if (clip == null)
        {
            Debug.Log("No '" + clipName + "' in Resources/Scene -- the scene carries on without it.");
            yield break;
        }
        OneShotAudio.PlayAtPoint(clip, position, volume, OneShotAudio.AudioCategory.Ambient);
        // Waits exactly the clip's length, with no tail.
        yield return new WaitForSeconds(clip.length);
    }

    /// <summary>
    /// Narration when no recorded clip exists: the line is logged and spoken through SAPI.
    /// </summary>
    public static IEnumerator NarrateWithoutClip(string line, string speaker = null)
    {
        // Translated here, so callers pass the untranslated line.
        string text = Taal.Tekst(line);
        Debug.Log("HOORT> " + text);
        DialogueGate.IsSpeaking = true;
        SapiSpeech.Speak(text, speaker);
        yield return DialogueAdvance.WaitAfterSpeaking(text, 0f);
        DialogueGate.IsSpeaking = false;
    }

    /// <summary>
    /// Narrator line: the clip, played flat with its caption, when one is recorded and audible;
    /// otherwise the line is narrated without a clip.
    /// </summary>
    public static IEnumerator Narrate(string clipName, string line, float tail = 0f, string speaker = null)
    {
        string gezegd;
        AudioClip clip = Kies(clipName, "Dialogue", line, out gezegd);

        if (clip == null)
        {
            if (!string.IsNullOrEmpty(clipName) && OpnamesKlinken)
                Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- the screen reader narrates instead.");
            yield return NarrateWithoutClip(line, speaker);
            yield break;
        }

        Debug.Log("HOORT> " + gezegd);
        ScreenText.Show(gezegd, clip.length, speaker);
        DialogueGate.IsSpeaking = true;
        // Played flat rather than at a point, since the narrator has no place in the scene.
        OneShotAudio.PlayFlat(clip, 1f, OneShotAudio.AudioCategory.Dialogue);
        yield return Herhaling.WachtOpOpname(Mathf.Max(0.05f, clip.length + tail));
        DialogueGate.IsSpeaking = false;
    }

    /// <summary>
    /// Like Play, but the recorded clip sounds muffled. Without a clip the line is spoken as Play
    /// would speak it.
    /// </summary>
    public static IEnumerator PlayMuffled(string clipName, string spokenFallback, Vector3 position,
                                          string speaker = null, float tail = 0f)
    {
        string gezegd;
        AudioClip clip = Kies(clipName, "Dialogue", spokenFallback, out gezegd);

        if (clip == null)
        {
            if (!string.IsNullOrEmpty(clipName) && OpnamesKlinken)
                Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- speaking the written line instead.");
            // clipName is passed as null, so Play() finds no recording, speaks the line, and does
            // not log the missing clip a second time.
            yield return Play(null, spokenFallback, position, speaker, tail: tail);
            yield break;
        }

        Debug.Log("HOORT> " + gezegd);
        ScreenText.Show(gezegd, clip.length, speaker);
        DialogueGate.IsSpeaking = true;
        OneShotAudio.PlayAtPointMuffled(clip, position, 1f);
        yield return Herhaling.WachtOpOpname(Mathf.Max(0.05f, clip.length + tail));
        DialogueGate.IsSpeaking = false;
    }

    /// <summary>
    /// Like Narrate, but the recorded clip is played with an echo, as if from afar. Without a clip
    /// the line is narrated without one.
    /// </summary>
    public static IEnumerator NarrateFromAfar(string clipName, string line, float tail = 0f, string speaker = null)
    {
        string gezegd;
        AudioClip clip = Kies(clipName, "Dialogue", line, out gezegd);

        if (clip == null)
        {
            if (!string.IsNullOrEmpty(clipName) && OpnamesKlinken)
                Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- the screen reader narrates instead.");
            yield return NarrateWithoutClip(line, speaker);
            yield break;
        }

        Debug.Log("HOORT> " + gezegd);
        ScreenText.Show(gezegd, clip.length, speaker);
        DialogueGate.IsSpeaking = true;
        OneShotAudio.PlayFlatEchoed(clip, 1f, OneShotAudio.AudioCategory.Dialogue);
        yield return Herhaling.WachtOpOpname(Mathf.Max(0.05f, clip.length + tail));
        DialogueGate.IsSpeaking = false;
    }
}
