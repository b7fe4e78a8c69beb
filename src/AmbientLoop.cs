using UnityEngine;

/// <summary>
/// One ambience loop: a single AudioSource that plays a clip end to end and
/// turns around and does it again. It fades in when it begins and fades out
/// while ambience is suppressed, and, unless it plays everywhere, it falls
/// off with distance from the player, with a lowpass cutoff that closes as
/// the player moves away.
/// </summary>
[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(AudioLowPassFilter))]
public class AmbientLoop : MonoBehaviour
{
    public Transform player;

    /// Heard at the same level everywhere, with no position and no
    /// distance falloff.
    public bool everywhere;

    /// <summary>
    /// These two ranges set both the rolloff and the lowpass ends. If they are equal, InverseLerp
    /// gives 0 and the cutoff stays at FarCutoff.
    /// </summary>
    public float fullRange = 2f;
    public float audibleRange = 20f;
    public float volume = 0.3f;

    /// <summary>
    /// 22000 Hz is at the top of human hearing, so at this cutoff the filter barely changes the
    /// sound.
    /// </summary>
    const float NearCutoff = 22000f;
    const float FarCutoff = 700f;

    /// How long either direction of fade takes.
    const float FadeOutSeconds = 0.5f;
    /// <summary>
    /// A full fade in, from 0 to 1, takes 2 seconds, while a fade out takes 0.5.
    /// </summary>
    const float FadeInSeconds = 2f;

    AudioSource source;
    AudioLowPassFilter lowPass;
    float level; // current 0..1 mix of this loop, faded in from 0 on Begin()

    public float Level { get { return level; } }

    public void Begin(AudioClip clip)
    {
        source = GetComponent<AudioSource>();

        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.volume = 0f; // set every frame in Update()

        // 2D when heard everywhere; otherwise positional, with a linear
        // rolloff from full volume at fullRange to silence at audibleRange.
        if (everywhere)
        {
            source.spatialBlend = 0f;
        }
        else
        {
            source.spatialBlend = 1f; // positional: Unity attenuates this clip as you get away from it
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = fullRange;
            source.maxDistance = audibleRange;
        }

        lowPass = GetComponent<AudioLowPassFilter>();
        lowPass.cutoffFrequency = NearCutoff;

        // Start at a random point in the clip, so the loop does not open
        // the same way every time. Random.Range's max is exclusive, so it
        // never lands on clip.samples itself.
        if (clip.samples > 0)
        {
            source.timeSamples = Random.Range(0, clip.samples);
        }

        level = 0f;
        source.Play();

        Debug.Log("Ambience: " + clip.name + (everywhere ? " overal" : " bij " + transform.position.ToString() + ", vol tot " + fullRange.ToString() + " m, weg op " + audibleRange.ToString() + " m") + ", volume " + volume.ToString() + ".");
    }

    void Update()
    {
        // Until Begin has run there is no source, and the loop does nothing.
        if (source == null) return;

        // Fading rather than cutting, whenever ambience is suppressed or
        // allowed again.
        float target = WorldAmbience.Suppressed ? 0f : 1f;
        float rate = target < level ? (1f / FadeOutSeconds) : (1f / FadeInSeconds);
        // At 60 fps a fade out moves the level by 1/0.5/60, about 0.033, each frame.
        level = Mathf.MoveTowards(level, target, Time.deltaTime * rate);

        // The player's ambience volume setting scales every loop.
        source.volume = level * volume * AudioSettings.AmbientVolume;

        // A loop heard everywhere has no distance to measure.
        if (everywhere) return;

        // The lowpass closes as the player moves from fullRange out to
        // audibleRange.
        if (player != null)
        {
            float distance = Vector3.Distance(player.position, transform.position);
            // The arguments are reversed and the result is clamped: t is 1 at fullRange or closer
            // and 0 at audibleRange or beyond. Distance 11 with ranges 2 and 20 gives t=0.5 and a
            // cutoff of 11350 Hz.
            float t = Mathf.InverseLerp(audibleRange, fullRange, distance);
            lowPass.cutoffFrequency = Mathf.Lerp(FarCutoff, NearCutoff, t);
        }
    }
}
