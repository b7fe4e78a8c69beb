using UnityEngine;

/// <summary>
/// A strip of arcing lightning across a gallery, on a timer.
///
/// Walk into it while it is live and it costs the leading Whisp a tenth of its
/// hit points a second, and keeps costing it until you back out. It cannot
/// finish anybody off: it stops at one hit point and only warns after that.
///
/// There is no collider on this. Whether the player is in it is worked out from
/// the strip's width and depth around its own position.
///
/// The crackle and the idle hum are looping sources at the strip, the strike
/// and the drop are one-shots from the strip, and a charging cue plays a short
/// while before a dark strip comes back to life.
/// </summary>
public class LightningBarrier : MonoBehaviour
{
    public Transform player;

    public float width = 8f;

    public float depth = 4f;

    public float liveSeconds = 7f;

    public float downSeconds = 5f;

    public string barrierName = "the arc";

    private const float WarningSeconds = 1.5f;
    private const float DamageFractionPerSecond = 0.1f;
    private const float SpokenEvery = 1f;

    private AudioSource crackle;
    private AudioSource idleHum;
    private AudioSource bursts;
    private bool live = true;
    private float changeAt;
    private bool warned;
    private float damageCarried;
    private float nextSpokenAt;
    private bool wasInside;
    private bool hushed;

    private void Start()
    {
        crackle = MakeSource("arc_live", true);
        idleHum = MakeSource("arc_down", true);
        bursts = MakeBurstSource();

        // The strip starts live, so the first strike cue only comes at the first change to dark
        // and back.
        live = true;
        changeAt = Time.time + liveSeconds;
        Apply();
    }

    /// <summary>
    /// Returns null when the clip is missing, and every use of crackle and idleHum checks for that.
    /// </summary>
    private AudioSource MakeSource(string clipName, bool loop)
    {
        AudioClip clip = Resources.Load<AudioClip>("Props/" + clipName);
        if (clip == null)
        {
            Debug.Log("LightningBarrier: no Resources/Props/" + clipName + ".");
            return null;
        }

        GameObject holder = new GameObject(clipName);
        holder.transform.SetParent(transform, false);
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 40f;
        return source;
    }

    /// <summary>
    /// Needs no clip of its own, so this source always exists and OneShot plays through it.
    /// </summary>
    private AudioSource MakeBurstSource()
    {
        GameObject holder = new GameObject("arc_bursts");
        holder.transform.SetParent(transform, false);
        AudioSource source = holder.AddComponent<AudioSource>();
        source.loop = false;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 20f;
        return source;
    }

    /// <summary>
    /// Keeps exactly one loop going: the crackle while live, the hum while dark.
    /// </summary>
    private void Apply()
    {
        if (crackle != null)
        {
            if (live && !crackle.isPlaying) crackle.Play();
            if (!live && crackle.isPlaying) crackle.Stop();
        }
        if (idleHum != null)
        {
            if (!live && !idleHum.isPlaying) idleHum.Play();
            if (live && idleHum.isPlaying) idleHum.Stop();
        }
    }

    private void OneShot(string clipName)
    {
        AudioClip clip = Resources.Load<AudioClip>("Props/" + clipName);
        if (clip == null) return;

        // The burst source gives strike and drop a position, falling back to a
        // one-shot played at the strip.
        if (bursts == null)
        {
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f);
            return;
        }
        bursts.PlayOneShot(clip);
    }

    private void Hush()
    {
        // Stops the sources once per pause, not on every blocked frame.
        if (hushed) return;
        hushed = true;
        if (crackle != null && crackle.isPlaying) crackle.Stop();
        if (idleHum != null && idleHum.isPlaying) idleHum.Stop();
        if (bursts != null && bursts.isPlaying) bursts.Stop();
    }

    private void Update()
    {
        // A menu or a fight on top of it must not cost anything for standing
        // where somebody stood. The cycle pauses too, so nobody is handed an
        // ambush by coming back out of it.
        if (GameplayInput.Blocked || BattleScreen.InBattle)
        {
            // Pushing the change time along by each paused frame keeps the time left in the phase
            // as it was.
            changeAt += Time.deltaTime;
            wasInside = false;
            Hush();
            return;
        }

        if (hushed)
        {
            hushed = false;
            if (!live)
            {
                // Leave room for the warning to be heard again after the pause.
                if (changeAt - Time.time < WarningSeconds) changeAt = Time.time + WarningSeconds;
                // Clearing this lets the charging cue play again after the pause.
                warned = false;
            }
            // Restarts whichever loop Hush stopped.
            Apply();
        }

        if (Time.time >= changeAt)
        {
            live = !live;
            changeAt = Time.time + (live ? liveSeconds : downSeconds);
            warned = false;
            // A part point built up in one live phase is dropped, not carried into the next.
            damageCarried = 0f;
            Apply();
            OneShot(live ? "arc_strike" : "arc_drop");
        }
        else if (!live && !warned && Time.time >= changeAt - WarningSeconds)
        {
            // Warn a short while before a dark strip comes back to life.
            warned = true;
            OneShot("arc_charging");
        }

        if (!live || player == null)
        {
            wasInside = false;
            return;
        }

        Vector3 offset = player.position - transform.position;
        // A box centred on the strip along world x and z, with height not checked. With width 8
        // and depth 4, it is within 4 either way on x and 2 on z.
        bool inside = Mathf.Abs(offset.x) <= width * 0.5f && Mathf.Abs(offset.z) <= depth * 0.5f;
        if (!inside)
        {
            // Backing out drops the part point, so stepping back in starts from zero.
            if (wasInside) damageCarried = 0f;
            wasInside = false;
            return;
        }
        wasInside = true;
        Hurt(Time.deltaTime);
    }

    private void Hurt(float seconds)
    {
        if (PlayerParty.IsEmpty) return;
        WhispInstance whisp = PlayerParty.Members[0];
        if (whisp == null) return;

        // With MaxHp 50 this is 5 points a second. At 60 frames a second each frame adds about
        // 0.083, so a whole point lands about every 12 frames.
        damageCarried += whisp.MaxHp * DamageFractionPerSecond * seconds;
        int whole = Mathf.FloorToInt(damageCarried);
        if (whole <= 0) return;

        // Only the whole points leave; the remainder keeps building.
        damageCarried -= whole;

        // It never finishes anybody off: the arc stops at one hit point, and
        // past that it only tells the player to get out.
        int reachable = Mathf.Max(0, whisp.currentHp - 1);
        // At 1 hit point reachable is 0, so cost is 0 and only the warning is spoken.
        int cost = Mathf.Min(whole, reachable);
        if (cost > 0)
        {
            whisp.currentHp -= cost;
            HazardHurt.Play();
        }

        // Speech comes at most once a second, and only on a frame where a whole point landed. A
        // small MaxHp can space it out further.
        if (Time.time < nextSpokenAt) return;
        nextSpokenAt = Time.time + SpokenEvery;

        string name = Taal.Tekst(barrierName);
        SapiSpeech.Speak(cost > 0
            ? Taal.Tekst("{0} has you. {1}, {2} left.", name, whisp.DisplayName, whisp.currentHp)
            : Taal.Tekst("{0} has you, and {1} cannot take any more. Get out.", name, whisp.DisplayName));
    }
}
