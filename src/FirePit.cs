using UnityEngine;

/// <summary>
/// An open burning pit that hurts the first healthy Whisp of yours while you stand in it, until they faint.
/// The line is spoken the moment a Whisp drops, because that is the moment a player wonders what just
/// happened. A pit is a hazard, not a fight: there is no money to lose.
/// </summary>
public class FirePit : MonoBehaviour
{
    /// <summary>
    /// Pit is an axis-aligned box on x and z, centred on this transform: width runs along x, depth
    /// along z, and height is ignored.
    /// </summary>
    public Transform player;
    public float width = 8f;
    public float depth = 6f;
    public string pitName = "the fire pit";

    /// <summary>The fraction of a Whisp's maximum health burned each second.</summary>
    const float DamageFractionPerSecond = 0.1f;

    /// <summary>A second of it the moment you step in, so coming to a pit feels like something.</summary>
    const float DamageOnEntry = 0.1f;

    /// <summary>How often it is spoken while you are still in it, so a long crossing is not silent.</summary>
    const float SpokenEvery = 1.2f;

    AudioSource roar;
    float damageCarried;
    float nextSpokenAt;
    bool wasInside;
    bool hushed;

    void Start()
    {
        roar = MakeSource("fire_pit", true);
        if (roar != null) roar.Play();
    }

    AudioSource MakeSource(string clipName, bool loop)
    {
        AudioClip clip = Resources.Load<AudioClip>("Props/" + clipName);
        if (clip == null) { Debug.Log("FirePit: no Resources/Props/" + clipName + "."); return null; }
        GameObject child = new GameObject(clipName);
        child.transform.SetParent(transform, false);
        AudioSource source = child.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        // The pit can be heard before it is reached: it is full 3D sound, fading linearly to
        // silence at 26 units.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 26f;
        return source;
    }

    void Hush()
    {
        if (hushed) return;
        hushed = true;
        if (roar != null && roar.isPlaying) roar.Stop();
        Debug.Log("FirePit: " + pitName + " valt stil.");
    }

    bool Inside(Vector3 where)
    {
        Vector3 c = transform.position;
        return Mathf.Abs(where.x - c.x) <= width * 0.5f && Mathf.Abs(where.z - c.z) <= depth * 0.5f;
    }

    void Update()
    {
        if (player == null) return;
        // During dialogue or a battle the pit goes quiet and forgets the crossing, so still
        // standing inside afterwards starts again with the entry charge, not a backlog.
        if (GameplayInput.Blocked || BattleScreen.InBattle)
        {
            Hush();
            wasInside = false;
            damageCarried = 0f;
            return;
        }
        if (hushed)
        {
            hushed = false;
            if (roar != null && !roar.isPlaying) roar.Play();
            Debug.Log("FirePit: " + pitName + " brandt weer.");
        }

        bool inside = Inside(player.position);
        if (!inside)
        {
            wasInside = false;
            damageCarried = 0f;
            return;
        }
        if (!wasInside)
        {
            wasInside = true;
            // Entry counts as one second already burned, and a nextSpokenAt of zero lets the first
            // hit speak at once.
            damageCarried = DamageOnEntry;
            nextSpokenAt = 0f;
        }

        damageCarried += DamageFractionPerSecond * Time.deltaTime;
        Burn();
    }

    void Burn()
    {
        WhispInstance target = PlayerParty.FirstHealthy();
        if (target == null) { Down(); return; }

        // Damage builds until it is worth a whole point. With MaxHp 40 a second costs 4 points,
        // and the first point is due at 0.025 carried.
        int dealt = Mathf.FloorToInt(target.MaxHp * damageCarried);
        if (dealt < 1) return;

        // What the floor cut off is dropped, not carried into the next hit.
        damageCarried = 0f;
        target.currentHp = Mathf.Max(0, target.currentHp - dealt);
        HazardHurt.Play();

        if (target.currentHp <= 0)
        {
            SapiSpeech.Speak(Taal.Tekst("{0} went down in {1}.", target.DisplayName, Taal.Tekst(pitName)));
            Debug.Log("FirePit: " + target.speciesName + " fainted in " + pitName + ".");
            if (PlayerParty.FirstHealthy() == null) Down();
            return;
        }

        // A faint is always spoken; only the running status is held to one line every 1.2 seconds.
        if (Time.time < nextSpokenAt) return;
        nextSpokenAt = Time.time + SpokenEvery;
        SapiSpeech.Speak(Taal.Tekst("You are standing in {0}. {1} is down to {2} of {3}.",
            Taal.Tekst(pitName), target.DisplayName, target.currentHp, target.MaxHp));
    }

    void Down()
    {
        // Burn reaches this every frame while nobody is standing, so once a blackout is pending
        // nothing repeats.
        if (Blackout.Pending) return;
        SapiSpeech.Speak(Taal.Tekst("There is nothing left standing. You cannot go on."));
        Debug.Log("FirePit: party wiped by " + pitName + ". No credits are lost.");
        // Nothing is taken, so a pit cannot eat the player's money.
        Blackout.Request(false);
    }
}
