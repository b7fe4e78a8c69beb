using System.Collections;
using UnityEngine;

/// <summary>
/// A strip you slide along rather than walk — ice, or an updraught. One class for both, because
/// the two are the same mechanic in two costumes.
/// </summary>
public class DriftLane : MonoBehaviour
{
    public Transform player;
    // The centre of the strip; width and depth are its size.
    public Vector3 area;
    public float width = 8f;
    public float depth = 8f;
    public string destinationName = "the other side";
    public string direction = "north";

    // Where the slide takes you — the lane's area is the strip, this is where you stop.
    public Vector3 destination;
    public string setsFlagOnRide;
    [Tooltip("ice | air. Picks the hiss, the take-off line and the Props clips; the slide itself is the same either way.")]
    public string medium = "ice";

    const float SlideSeconds = 1.6f;
    const float RestSeconds = 0.6f;   // ride once, not in a loop
    AudioSource hiss;

    bool sliding;
    float readyAt;

    /// <summary>
    /// Any medium other than "air" behaves as ice.
    /// </summary>
    bool IsAir { get { return medium == "air"; } }
    string LoopClip { get { return IsAir ? "air_lane" : "ice_lane"; } }
    string RideClip { get { return IsAir ? "air_lift" : "ice_slide"; } }

    // What the ride is spoken as, and how its arrival is phrased, per medium.
    string TakenLine(string waarheen)
    {
        string plek = Taal.Tekst(waarheen);
        return IsAir ? Taal.Tekst("The updraught carries you {0}.", plek) : Taal.Tekst("The ice takes you {0}.", plek);
    }

    string ArrivalLine(string waar)
    {
        string plek = Taal.Tekst(waar);
        return IsAir ? Taal.Tekst("You come down at {0}.", plek) : Taal.Tekst("You stop at {0}.", plek);
    }

    void Start()
    {
        // The medium's own hiss, loaded from Resources; silent when the sound is missing.
        hiss = MakeSource(LoopClip);
    }

    AudioSource MakeSource(string clipName)
    {
        AudioClip clip = Resources.Load<AudioClip>("Props/" + clipName);
        if (clip == null) { Debug.Log("DriftLane: no Resources/Props/" + clipName + "."); return null; }
        GameObject go = new GameObject(clipName);
        go.transform.SetParent(transform, false);
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;          // assigned, not passed to PlayOneShot
        src.loop = true;
        src.playOnAwake = false;
        // Fully 3D with linear fall-off: full volume within 2 units, silent beyond 30.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 2f;
        src.maxDistance = 30f;
        return src;
    }

    void UpdateHiss()
    {
        if (hiss == null) return;
        // Paused rather than stopped, so the loop resumes where it left off.
        if (WorldAmbience.Suppressed) { if (hiss.isPlaying) hiss.Pause(); }
        else if (!hiss.isPlaying) hiss.Play();
    }

    void Update()
    {
        // Runs every frame, including during a slide or the rest after it.
        UpdateHiss();
        if (sliding || player == null || Time.time < readyAt) return;

        // Crossing the strip is what begins the slide, and a battle or a scene in the way
        // holds off rather than firing behind somebody's back.
        if (GameplayInput.Blocked || BattleScreen.InBattle) return;

        Vector3 delta = player.position - area;
        // An axis-aligned box around area, ignoring height. With width 8 the player must be within
        // 4 units on x, and depth works the same on z.
        if (Mathf.Abs(delta.x) > width * 0.5f || Mathf.Abs(delta.z) > depth * 0.5f) return;

        // Set before the coroutine starts, so the next frame cannot begin a second slide.
        sliding = true;
        // Set on every ride, not only the first.
        if (!string.IsNullOrEmpty(setsFlagOnRide)) GameFlags.Set(setsFlagOnRide);
        StartCoroutine(Slide());
    }

    IEnumerator Slide()
    {
        GameplayInput.CutscenePlaying = true;

        SapiSpeech.Speak(TakenLine(direction));

        AudioClip clip = Resources.Load<AudioClip>("Props/" + RideClip);
        if (clip != null) OneShotAudio.PlayFlat(clip, 1f, OneShotAudio.AudioCategory.Ambient);

        Vector3 from = player.position;
        // Keeps the player's own height; only x and z of destination are used.
        Vector3 to = new Vector3(destination.x, from.y, destination.z);

        // Take the controller off for the glide so it can't fight us, then put it back.
        CharacterController cc = player.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;

        float started = Time.time;
        while (Time.time - started < SlideSeconds)
        {
            float t = (Time.time - started) / SlideSeconds;
            // SmoothStep eases in and out across the 1.6 seconds.
            player.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t));
            yield return null;
        }
        // The loop's last frame stops short of t = 1, so the end point is set exactly here.
        player.position = to;

        if (cc != null) cc.enabled = true;
        GameplayInput.CutscenePlaying = false;
        readyAt = Time.time + RestSeconds;   // let the player walk clear before re-entering
        sliding = false;

        SapiSpeech.Speak(ArrivalLine(destinationName));

        Debug.Log("Drift lane (" + medium + "): moved " + direction + " to " + destinationName + ".");
    }
}
