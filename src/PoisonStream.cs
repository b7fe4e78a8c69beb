using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A channel of poisoned water across a walkable area: a rectangle of width by
/// depth around this object's position, horizontal extent only, named by
/// streamName when it is spoken.
///
/// Going in costs the first healthy party member ten percent of their maximum
/// health at once, and ten percent more for every second spent standing in it.
/// Any living party member comes first (PlayerParty order).
/// If every member is fainted or at zero health, blackout runs.
///
/// The channel can lie dry for a while (DryForAWhile) or for good (DryForGood,
/// or when driedByFlag is set).
/// </summary>
public class PoisonStream : MonoBehaviour
{
    /// <summary>When this flag is set the stream is dry for good.</summary>
    [Tooltip("Droog voorgoed zodra deze vlag gezet is, ook als de speler er nog in staat.")]
    public string driedByFlag;

    [Tooltip("The player whose position is checked against the channel.")]
    public Transform player;

    public float width = 24f;
    public float depth = 5f;
    public string streamName = "the channel";

    /// <summary>Ten percent of maximum health for every second spent in it.</summary>
    const float DamageFractionPerSecond = 0.10f;

    /// <summary>Ten percent of maximum health charged at once on entering.</summary>
    const float DamageOnEntry = 0.10f;

    /// <summary>How often the party is told what it is losing. A line said
    /// every frame would interrupt itself.</summary>
    const float SpokenEvery = 1.2f;

    /// <summary>How long DryForAWhile keeps the channel dry.</summary>
    public const float DrySeconds = 5f;

    /// <summary>
    /// There is one entry per streamName. A later stream with the same name replaces an earlier one
    /// in the registry.
    /// </summary>
    static readonly Dictionary<string, PoisonStream> byName =
        new Dictionary<string, PoisonStream>();

    AudioSource running;
    bool wasInside;
    bool hushed;
    bool forGood;
    float damageCarried;
    float nextSpokenAt;
    float dryUntil;

    /// <summary>Forgets every registered stream.</summary>
    public static void Forget()
    {
        byName.Clear();
    }

    /// <summary>The stream registered under this name, or null.</summary>
    public static PoisonStream Find(string name)
    {
        PoisonStream found;
        return string.IsNullOrEmpty(name) || !byName.TryGetValue(name, out found) ? null : found;
    }

    /// <summary>Dries every registered stream for good.</summary>
    public static void DryEverythingForGood()
    {
        foreach (var stream in byName.Values)
            stream.DryForGood();
    }

    /// <summary>True while nothing is flowing: either for DrySeconds after
    /// DryForAWhile, or from DryForGood.</summary>
    public bool Dry => forGood || Time.time < dryUntil;

    /// <summary>How long it stays dry.</summary>
    public float DrySecondsLeft => forGood ? float.MaxValue
        : Mathf.Max(0f, dryUntil - Time.time);

    /// <summary>How many times the player has walked in.</summary>
    public int TimesTouched { get; private set; }

    void Awake()
    {
        // Awake, not Start, so that Find cannot miss a stream from any Start.
        byName[streamName] = this;
    }

    void Start()
    {
        // Registering again in Start restores this stream after a Forget, or after a same-named
        // stream took the entry, since Awake.
        byName[streamName] = this;

        // The running water loops from Resources/Props.
        running = MakeSource("poison_stream");
        if (running != null) running.Play();

        if (!string.IsNullOrEmpty(driedByFlag))
        {
            ConsiderDryingForGood();
            // The event is joined only when there is a flag. OnDestroy leaves it under the same
            // condition.
            GameFlags.Changed += ConsiderDryingForGood;
        }
    }

    /// <summary>A flag already set, or one set while this stream is running.</summary>
    void ConsiderDryingForGood()
    {
        if (!forGood && GameFlags.IsSet(driedByFlag)) DryForGood();
    }

    void OnDestroy()
    {
        if (!string.IsNullOrEmpty(driedByFlag))
            GameFlags.Changed -= ConsiderDryingForGood;
        PoisonStream registered;
        // The entry is removed only while it is still this stream, so a same-named stream that
        // replaced it stays registered.
        if (byName.TryGetValue(streamName, out registered) && registered == this)
            byName.Remove(streamName);
    }

    /// <summary>A looping, positioned source under this object.</summary>
    AudioSource MakeSource(string clipName)
    {
        var clip = Resources.Load<AudioClip>($"Props/{clipName}");
        if (clip == null) { Debug.Log($"PoisonStream: no Resources/Props/{clipName}."); return null; }

        var go = new GameObject(clipName);
        go.transform.SetParent(transform, false);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 26f;
        return source;
    }

    /// <summary>The channel lies dry for DrySeconds, from now.</summary>
    public void DryForAWhile()
    {
        if (forGood) return;
        dryUntil = Time.time + DrySeconds;
        if (running != null && running.isPlaying) running.Stop();
        Debug.Log($"PoisonStream: {streamName} ligt {DrySeconds} s droog.");
    }

    /// <summary>The channel lies dry from now on.</summary>
    public void DryForGood()
    {
        if (forGood) return;
        forGood = true;
        // dryUntil is unused once forGood is set. Dry and DrySecondsLeft test forGood first,
        // reporting float.MaxValue while dry for good.
        dryUntil = 0f;
        if (running != null && running.isPlaying) running.Stop();
        Debug.Log($"PoisonStream: {streamName} is voorgoed droog.");
    }

    bool Inside(Vector3 where)
    {
        Vector3 c = transform.position;
        // Both bounds are inclusive, and rotation is ignored. Example: width 24 gives ±12 on x,
        // and depth 5 gives ±2.5 on z.
        return Mathf.Abs(where.x - c.x) <= width * 0.5f && Mathf.Abs(where.z - c.z) <= depth * 0.5f;
    }

    void Update()
    {
        if (player == null) return;

        // Dry for good: nothing flows, nothing hurts.
        if (forGood) return;

        // While blocked, nothing is charged. Any carried fraction that has not been taken yet is
        // dropped.
        if (GameplayInput.Blocked || BattleScreen.InBattle)
        {
            Hush();
            wasInside = false;   // entering again afterwards counts as a new touch.
            damageCarried = 0f;
            return;
        }

        if (hushed)
        {
            hushed = false;
            // Coming back from a hush does not restart water that is lying dry.
            if (running != null && !running.isPlaying && !Dry)
                running.Play();
            Debug.Log($"PoisonStream: {streamName} stroomt weer.");
        }

        // Dry for a while: nothing hurts until it flows again.
        if (Time.time < dryUntil)
        {
            // A player still standing in the channel when it fills again counts as entering anew,
            // paying the entry charge and adding a touch.
            wasInside = false;
            damageCarried = 0f;
            return;
        }

        // Flowing again after lying dry, or a source that stopped on its own.
        if (running != null && !running.isPlaying)
        {
            running.Play();
            Debug.Log($"PoisonStream: {streamName} loopt weer vol.");
        }

        if (!Inside(player.position)) { wasInside = false; damageCarried = 0f; return; }

        // Entering charges DamageOnEntry at once, and standing in it a further
        // DamageFractionPerSecond each second.
        if (!wasInside)
        {
            wasInside = true;
            // The entry charge is assigned, not added, so a stale remainder is never charged with
            // it. The per-second share is added in the same frame.
            damageCarried = DamageOnEntry;
            // A nextSpokenAt of zero lets the first status line be said at once on entering.
            nextSpokenAt = 0f;
            TimesTouched++;
        }

        damageCarried += DamageFractionPerSecond * Time.deltaTime;
        Poison();
    }

    /// <summary>The first healthy member takes whatever whole health points
    /// the carried fraction has earned, with a line when they go down and a
    /// status line at most every SpokenEvery seconds.</summary>
    void Poison()
    {
        var who = PlayerParty.FirstHealthy();
        // No healthy member left means the blackout path. It is checked every frame the player
        // stands in the water.
        if (who == null) { Down(); return; }

        // Example: with MaxHp 50, entering takes 5 at once. After that, one point is taken about
        // every 0.2 s, which is 5 a second.
        int damage = Mathf.FloorToInt(who.MaxHp * damageCarried);
        if (damage <= 0) return;

        // Keep the fraction not yet taken.
        damageCarried -= (float)damage / who.MaxHp;
        who.currentHp = Mathf.Max(0, who.currentHp - damage);
        HazardHurt.Play();

        if (who.currentHp <= 0)
        {
            SapiSpeech.Speak(Taal.Tekst("{0} went down in {1}.", who.DisplayName, Taal.Tekst(streamName)));
            // After someone goes down, the next frame picks the next healthy member. Their status
            // line waits the full SpokenEvery.
            nextSpokenAt = Time.time + SpokenEvery;
            return;
        }

        // Speaking interrupts, so the status line waits its turn.
        if (Time.time < nextSpokenAt) return;
        nextSpokenAt = Time.time + SpokenEvery;
        SapiSpeech.Speak(Taal.Tekst("{0} is taking it, {1} of {2} left.", who.DisplayName, who.currentHp, who.MaxHp));
    }

    /// <summary>The whole party, every one down: blackout is requested.</summary>
    void Down()
    {
        // Already on its way.
        if (Blackout.Pending) return;

        // Down runs every frame while the party is down. The Pending check above keeps this to one
        // request and one spoken line.
        SapiSpeech.Speak(Taal.Tekst("There is nothing left standing. You cannot go on."));
        Debug.Log($"PoisonStream: party wiped by {streamName}. No credits are lost.");
        Blackout.Request();
    }

    /// <summary>Silences the water while input is blocked or a battle runs.</summary>
    void Hush()
    {
        // Only the first frame of a block stops the water. Update clears hushed on the first frame
        // after the block.
        if (hushed) return;
        hushed = true;
        if (running != null && running.isPlaying) running.Stop();
    }
}
