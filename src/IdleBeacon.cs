using UnityEngine;

/// <summary>
/// A near noiseless prop that plays a short clip now and then.
///
/// This is deliberately sparse: after each clip it is silent for a random
/// interval between <see cref="minPulseInterval"/> and
/// <see cref="maxPulseInterval"/> seconds. The sound falls off with distance
/// and is muffled by a low-pass filter the further the player is away. While
/// the world's ambience is suppressed, a pulse in the air is faded out.
/// </summary>
[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(AudioLowPassFilter))]
public class IdleBeacon : MonoBehaviour
{
    [Header("Timing")]
    public float minPulseInterval = 3f;
    public float maxPulseInterval = 5f;
    public float pulseVolume = 0.5f;

    [Header("Audibility (3D rolloff)")]
    public float minDistance = 2f;
    public float maxDistance = 20f;

    [Header("Clarity (low-pass cutoff, Hz)")]
    public float nearCutoff = 22000f;
    public float farCutoff = 700f;

    public Transform player;

    /// <summary>
    /// The clips a pulse is picked from, at random. Empty is allowed: the
    /// beacon then stays silent.
    /// </summary>
    public AudioClip[] clips;

    /// <summary>
    /// The first pulse comes this long after the scene loads. At 0 the first
    /// pulse is scheduled like any other.
    /// </summary>
    public float startDelay;

    AudioSource audioSource;
    AudioLowPassFilter lowPass;
    float nextPulseTime;

    /// <summary>
    /// When the pulse on the audio source stops on its own.
    /// </summary>
    float pulseEndsAt;

    /// <summary>How long a pulse takes to fade out when it is hushed. 150 ms.</summary>
    const float HushSeconds = 0.15f;

    /// <summary>True while a pulse is still being heard.</summary>
    public bool PulseInTheAir => Time.time < pulseEndsAt;

    /// <summary>How many pulses had to stop early.</summary>
    public int PulsesCutShort { get; private set; }

    void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = false;
        audioSource.spatialBlend = 1f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        // These are copied once here. Later changes to the fields reach the source only through
        // SetAudibleRange.
        audioSource.minDistance = minDistance;
        audioSource.maxDistance = maxDistance;

        lowPass = GetComponent<AudioLowPassFilter>();
        // Starts fully muffled until the first UpdateClarity.
        lowPass.cutoffFrequency = farCutoff;

        // With no delay the first pulse still waits a random interval: 3 to 5 s with the defaults.
        if (startDelay > 0f)
            nextPulseTime = Time.time + startDelay;
        else
            ScheduleNextPulse(0f);
    }

    /// <summary>
    /// How far the pulse carries, per placement: sets the audio source's
    /// <c>maxDistance</c>.
    /// </summary>
    /// <param name="range">The listening range in metres. 0 leaves it alone.</param>
    public void SetAudibleRange(float range)
    {
        if (range > 0f)
            maxDistance = range;

        // Before Awake there is no source yet. Awake applies the same fields, so nothing is lost.
        if (audioSource != null)
        {
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
        }
    }

    void Update()
    {
        UpdateClarity();

        // While the ambience is suppressed the clock stops, so the next pulse
        // comes after the suppression rather than during it, and a pulse
        // still in the air is faded out.
        if (WorldAmbience.Suppressed)
        {
            // Pushing the deadline on by each frame's time keeps the remaining wait as it was. A
            // wait with 2 s left when suppression starts still has 2 s left when it ends.
            nextPulseTime += Time.deltaTime;
            Hush();
            return;
        }

        // Back to full volume once the ambience is allowed again.
        if (audioSource.volume < 1f)
            audioSource.volume = 1f;

        if (Time.time >= nextPulseTime)
            Pulse();
    }

    void UpdateClarity()
    {
        if (player == null)
            return;

        float distance = Vector3.Distance(player.position, transform.position);

        // inverse lerp: 1 at minDistance or closer, 0 at maxDistance or beyond
        float t = Mathf.InverseLerp(maxDistance, minDistance, distance);

        // Example with the defaults: 11 m is halfway from 2 to 20, so the cutoff is 700 + 0.5 ×
        // 21300 = 11350 Hz.
        lowPass.cutoffFrequency = Mathf.Lerp(farCutoff, nearCutoff, t);
    }

    void Hush()
    {
        if (!PulseInTheAir)
            return;

        // Fades over HushSeconds.
        audioSource.volume = Mathf.MoveTowards(
            audioSource.volume, 0f, Time.deltaTime / HushSeconds);

        if (audioSource.volume > 0f)
            return;

        // Stopped once it is silent.
        audioSource.Stop();
        // Clearing the end time makes PulseInTheAir false, so Hush stops touching the volume.
        pulseEndsAt = 0f;
        PulsesCutShort++;
    }

    void Pulse()
    {
        if (clips == null || clips.Length == 0)
        {
            // With no clips the schedule still moves on, and the list is checked again at the next
            // due time.
            ScheduleNextPulse(0f);
            return;
        }

        var clip = clips[Random.Range(0, clips.Length)];
        audioSource.PlayOneShot(clip, pulseVolume * AudioSettings.AmbientVolume);
        pulseEndsAt = Time.time + clip.length;
        ScheduleNextPulse(clip.length);
    }

    void ScheduleNextPulse(float clipLength)
    {
        // Measured from the clip's start, so the silent gap begins only once the clip ends.
        // Example: a 1.2 s clip and a roll of 4 puts the next pulse 5.2 s after this one.
        nextPulseTime = Time.time + clipLength + Random.Range(minPulseInterval, maxPulseInterval);
    }
}
