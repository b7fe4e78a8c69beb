/*
 * Plays a clip once on a temporary GameObject with its own AudioSource, then destroys the object
 * after the clip's length plus a margin. The methods differ in placement (flat with spatialBlend
 * 0, or positioned in 3D with linear rolloff) and in the filters they add. The given volume is
 * multiplied by the user setting that the category selects. Dialogue-category sounds, and every
 * muffled sound, are also passed to Herhaling.Onthoud with their kind and position. A null clip
 * returns immediately without creating anything.
 */
using UnityEngine;

// Speelt een geluid één keer af op een tijdelijk object dat zichzelf na afloop opruimt.

public static class OneShotAudio
{
    /// <summary>
    /// Selects which user volume setting scales the given volume.
    /// </summary>
    public enum AudioCategory
    {
        None,       // geen volumekeuze: vol niveau
        Dialogue,   // volgt het dialoogvolume
        Ambient,    // volgt het omgevingsgeluid
    }

    // Hoe lang het nageluid na het einde van de clip nog doorklinkt, in seconden.
    private const float EchoTailSeconds = 3f;

    public static void PlayFlat(AudioClip clip, float volume = 1f,
        AudioCategory category = AudioCategory.None)
    {
        if (clip == null) { return; }

        // For example, volume 0.8 in the Dialogue category with DialogueVolume 0.5 plays at 0.4.
        // None ignores the settings.
        float pref;
        switch (category)
        {
            case AudioCategory.Ambient:  pref = AudioSettings.AmbientVolume; break;
            case AudioCategory.Dialogue: pref = AudioSettings.DialogueVolume; break;
            default:                     pref = 1f; break;
        }

        GameObject go = new GameObject("OneShotFlat_" + clip.name);
        AudioSource a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.volume = volume * pref;
        // Platte stem, zonder 3D-positie.
        a.spatialBlend = 0f;
        a.Play();
        if (category == AudioCategory.Dialogue)
        {
            Herhaling.Onthoud(clip, a, Vector3.zero, Herhaling.Soort.Vlak);
        }
        // The extra 0.1 seconds keeps the source alive until playback has ended.
        Object.Destroy(go, clip.length + 0.1f);
    }

    // Platte stem met echo en galm; het object blijft bestaan tot het nageluid is uitgeklonken.
    public static void PlayFlatEchoed(AudioClip clip, float volume = 1f,
        AudioCategory category = AudioCategory.Dialogue)
    {
        if (clip == null) { return; }

        float pref;
        switch (category)
        {
            case AudioCategory.Ambient:  pref = AudioSettings.AmbientVolume; break;
            case AudioCategory.Dialogue: pref = AudioSettings.DialogueVolume; break;
            default:                     pref = 1f; break;
        }

        GameObject go = new GameObject("OneShotEchoed_" + clip.name);
        AudioSource a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.volume = volume * pref;
        a.spatialBlend = 0f;
        AudioEchoFilter echo = go.AddComponent<AudioEchoFilter>();
        // Unity takes the echo delay in milliseconds. Each repeat decays to 0.3 of the previous
        // one, and the echo is mixed in at 0.4 under the full original.
        echo.delay = 170f;
        echo.decayRatio = 0.3f;
        echo.dryMix = 1f;
        echo.wetMix = 0.4f;
        AudioReverbFilter reverb = go.AddComponent<AudioReverbFilter>();
        reverb.reverbPreset = AudioReverbPreset.Cave;
        a.Play();
        if (category == AudioCategory.Dialogue)
        {
            Herhaling.Onthoud(clip, a, Vector3.zero, Herhaling.Soort.VlakMetGalm);
        }
        // The object lives three seconds past the clip so the echo and the cave reverb are not cut
        // off.
        Object.Destroy(go, clip.length + EchoTailSeconds);
    }

    // Gedempt geluid op een plek in de wereld, op het dialoogvolume, door een laagdoorlaatfilter.
    public static void PlayAtPointMuffled(AudioClip clip, Vector3 position, float volume = 1f)
    {
        if (clip == null) { return; }

        GameObject go = new GameObject("OneShotMuffled_" + clip.name);
        go.transform.position = position;
        AudioSource a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.volume = volume * AudioSettings.DialogueVolume;
        // Fully 3D: full volume within 2 units, fading linearly to silence at 25.
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 2f;
        a.maxDistance = 25f;
        AudioLowPassFilter lp = go.AddComponent<AudioLowPassFilter>();
        // The 700 Hz cutoff removes the highs. Unlike the other methods, this one always uses the
        // dialogue volume and always calls Onthoud.
        lp.cutoffFrequency = 700f;
        lp.lowpassResonanceQ = 1f;
        a.Play();
        Herhaling.Onthoud(clip, a, position, Herhaling.Soort.OpEenPlekGedempt);
        Object.Destroy(go, clip.length + 0.2f);
    }

    public static void PlayAtPoint(AudioClip clip, Vector3 position, float volume = 1f,
        AudioCategory category = AudioCategory.None)
    {
        if (clip == null) { return; }

        float pref;
        switch (category)
        {
            case AudioCategory.Ambient:  pref = AudioSettings.AmbientVolume; break;
            case AudioCategory.Dialogue: pref = AudioSettings.DialogueVolume; break;
            default:                     pref = 1f; break;
        }

        GameObject go = new GameObject("OneShotAudio_" + clip.name);
        go.transform.position = position;
        AudioSource a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.volume = volume * pref;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 2f;
        // The audible range here ends at 20 units, against 25 for the muffled variant.
        a.maxDistance = 20f;
        a.Play();
        if (category == AudioCategory.Dialogue)
        {
            Herhaling.Onthoud(clip, a, position, Herhaling.Soort.OpEenPlek);
        }
        Object.Destroy(go, clip.length + 0.1f);
    }
}
