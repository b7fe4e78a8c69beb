using System.Collections;
using UnityEngine;

/// <summary>
/// Activatable orientation cue for a target: pressing B says the distance
/// and plays pulses, one per few metres. Walking up to the target is
/// announced with a sound, and with speech unless only the sound is asked for.
/// </summary>
public class Beacon : MonoBehaviour
{
    public Transform player;
    public float metersPerPulse = 5f;
    public int maxPulses = 12;
    public float pulseGap = 0.18f;
    public float arrivalDistance = 2f;

    public float pulseFrequency = 520f;
    public float pulseDuration = 0.09f;
    public float arrivedFrequency = 1046f;
    public float arrivedDuration = 0.25f;

    private AudioSource audioSource;
    private AudioClip pulseClip;
    private AudioClip arrivedClip;
    private Coroutine routine;

    // Arrival is announced once; it is armed again only after the player has
    // moved further away than the arrival distance plus this margin.
    private const float ArrivalHysteresis = 1f;
    private bool announced;
    private bool settled;

    void Awake()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f; // fully 3D, so distance is heard in the loudness
        audioSource.minDistance = 2f;
        // This is fixed at Awake: 5 m per pulse × 12 pulses = 60 m, the distance the most pulses
        // cover. Changing the fields later does not move it.
        audioSource.maxDistance = metersPerPulse * maxPulses;
        audioSource.rolloffMode = AudioRolloffMode.Logarithmic;

        pulseClip = ToneGenerator.CreateTone("BeaconPulse", pulseFrequency, pulseDuration, 0.5f, 44100);
        arrivedClip = ToneGenerator.CreateTone("BeaconArrived", arrivedFrequency, arrivedDuration, 0.5f, 44100);
    }

    void Update()
    {
        if (GameplayInput.Blocked) return; // focus/modal/cutscene

        bool anyModifierHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
                               Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // meters-to-target
        if ((!anyModifierHeld && Input.GetKeyDown(KeyCode.B)) || Gamepad.BeaconDown)
        {
            Activate();
        }

        // Arrival is checked every frame, whether or not B was pressed.
        CheckArrival();
    }

    /// <summary>
    /// Announces arrival when the player comes within the arrival distance.
    /// The first check only settles: a player who starts next to the target
    /// hears nothing until he has walked away and come back. Nothing is
    /// checked while gameplay input is blocked.
    /// </summary>
    void CheckArrival()
    {
        if (player == null || AudioSettings.ArrivalAnnouncement == AudioSettings.Arrival.Off) return;
        if (GameplayInput.Blocked) return;

        float distance = Vector3.Distance(player.position, transform.position);

        if (!settled)
        {
            settled = true;
            // Starting within arrivalDistance + margin counts as already announced. With 2 m and a
            // 1 m margin, a start at 2.5 m stays silent.
            announced = distance <= arrivalDistance + ArrivalHysteresis;
            return;
        }

        if (announced)
        {
            // The announcement is armed again only beyond 3 m in that example, so standing at the
            // 2 m edge cannot repeat it.
            if (distance > arrivalDistance + ArrivalHysteresis) announced = false;
            return;
        }

        if (distance > arrivalDistance) return;

        announced = true;
        // In sound-only mode the tone plays without speech. The other mode that reaches here gets
        // both.
        if (AudioSettings.ArrivalAnnouncement == AudioSettings.Arrival.Sound)
        {
            audioSource.PlayOneShot(arrivedClip);
            return;
        }

        audioSource.PlayOneShot(arrivedClip);
        SapiSpeech.Speak(Taal.Tekst("{0}. You have arrived.", TargetName()));
    }

    private string TargetName()
    {
        return SpokenName.Of(transform.parent); // the target name prepended to the arrival message
    }

    private void Activate()
    {
        if (player == null) return;

        // A press during pulses restarts them, so two runs never play over each other.
        if (routine != null) StopCoroutine(routine);
        routine = StartCoroutine(PlayPulses());
    }

    private IEnumerator PlayPulses()
    {
        float distance = Vector3.Distance(player.position, transform.position);

        if (distance <= arrivalDistance)
        {
            // Pressing B next to the target says arrival whatever the arrival setting, and does
            // not change the announced flag.
            audioSource.PlayOneShot(arrivedClip);
            SapiSpeech.Speak(Taal.Tekst("You have arrived."));
            yield break;
        }

        int meters = Mathf.RoundToInt(distance);
        SapiSpeech.Speak(Taal.Tekst("{0} meters to target.", meters));

        // There is one pulse per started 5 m, at least 1 and at most 12. So 23 m gives 5 pulses
        // and 80 m gives 12.
        int pulses = Mathf.Clamp(Mathf.CeilToInt(distance / metersPerPulse), 1, maxPulses);
        for (int i = 0; i < pulses; i++)
        {
            audioSource.PlayOneShot(pulseClip);
            yield return new WaitForSeconds(pulseGap);
        }
    }
}
