using UnityEngine;

/// <summary>
/// <para><b>The sound for being hurt by a hazard.</b> It is named <c>hazard_hurt</c>
/// and the file belongs at:</para>
/// <para><c>Assets/Resources/Props/hazard_hurt.wav</c></para>
/// <para><c>Resources.Load</c> by name only, so any audio format the project imports
/// brings the same file in. Until the file exists nothing is played.</para>
/// </summary>
public static class HazardHurt
{
    public const string ClipName = "hazard_hurt";

    /// <summary>
    /// A pond sits on top of its edge, and a pace that clips two hazards in the
    /// same tick fires twice. One small hurt, not two.
    /// </summary>
    const float NotAgainWithin = 0.6f;

    static AudioClip clip;
    static bool looked;
    static float nextAt;

    /// <summary>How many times the clip has been played.</summary>
    public static int TimesPlayed { get; private set; }

    /// <summary>Let the next hurt through at once.</summary>
    public static void Forget()
    {
        nextAt = 0f;
        TimesPlayed = 0;
    }

    public static void Play()
    {
        // A pond and the edge of it are the same hazard to a Whisp running through
        // both, and it must not spend a sound apiece on one step.
        if (Time.time < nextAt)
            return;
        // Example: a hurt at 10.0 s holds the next one until 10.6 s. A second call at 10.3 s is
        // dropped and is not counted.
        nextAt = Time.time + NotAgainWithin;
        // Counted even when no clip was found.
        TimesPlayed++;

        // The load is tried only once. A missing file is reported once and is not looked for again
        // while the game runs.
        if (!looked)
        {
            looked = true;
            clip = Resources.Load<AudioClip>("Props/" + ClipName);
            if (clip == null)
                Debug.Log("HazardHurt: no Resources/Props/" + ClipName + ".");
        }

        if (clip != null)
            OneShotAudio.PlayFlat(clip);
    }
}
