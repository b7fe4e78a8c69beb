using UnityEngine;

/// <summary>
/// Background music that crossfades when the player enters a new area instead of
/// cutting. Battle music and one-off celebration clips override the area music
/// for a while. The music dips while someone is speaking. No clip plays when
/// none is assigned.
/// </summary>
public class AreaMusic : MonoBehaviour
{
    [Range(0f, 1f)]
    public float volume = 0.4f;

    /// <summary>
    /// The clip to play when the scene starts. Optional.
    /// </summary>
    public AudioClip startingClip;

    /// <summary>Fade duration when entering a new area.</summary>
    private const float AreaCrossfadeSeconds = 2f;

    /// <summary>Fade duration when returning from a battle.</summary>
    private const float ReturnCrossfadeSeconds = 1.2f;

    /// <summary>Fade duration when a battle starts.</summary>
    private const float BattleCrossfadeSeconds = 0.5f;

    /// <summary>The music level while someone is speaking.</summary>
    private const float DuckedLevel = 0.3f;
    /// <summary>
    /// This is the level change per second of unscaled time. Dipping from 1 to 0.3 takes 0.7 / 4 =
    /// 0.175 s.
    /// </summary>
    private const float DuckSpeed = 4f;
    private const float CelebrationCrossfadeSeconds = 1.5f;

    /// <summary>
    /// The two decks take turns. Each crossfade starts the new clip on the deck that is not live.
    /// </summary>
    private AudioSource deckA;
    private AudioSource deckB;

    private float duck = 1f;

    /// <summary>1 normally. It falls to DuckedLevel while someone is speaking
    /// and then climbs back.</summary>
    public static float DuckLevel
    {
        get { return Instance != null ? Instance.duck : 1f; }
    }

    private AudioSource live;    // the deck the current area/battle music plays on

    /// <summary>The clip on the live deck.</summary>
    public static AudioClip NowPlaying
    {
        get { return Instance != null && Instance.live != null ? Instance.live.clip : null; }
    }

    /// <summary>True while the live deck is playing.</summary>
    public static bool Running
    {
        get
        {
            return Instance != null && Instance.live != null
                && Instance.live.isPlaying;
        }
    }

    /// <summary>0 at the start of a fade, 1 when it has settled.</summary>
    public static float FadeProgress
    {
        get { return Instance != null ? Instance.fadeProgress : 1f; }
    }

    /// <summary>True while the live deck loops its clip.</summary>
    public static bool Looping
    {
        get
        {
            return Instance != null && Instance.live != null && Instance.live.loop;
        }
    }

    /// <summary>The position of the live deck in its clip, in seconds.</summary>
    public static float Playhead
    {
        get { return Instance != null && Instance.live != null ? Instance.live.time : 0f; }
    }
    private AudioSource retiring; // the other deck, still fading out after a crossfade
    private AudioClip current;    // last clip asked for, whether or not it differs from what is playing
    private AudioClip areaClip;   // what to return to when a battle ends
    private float areaResumeTime; // ...and where it was, so a victory does not restart the area music
    private AudioClip areaResumeClip;
    private bool overridden;      // true while battle or celebration music plays over the area music

    private float fadeSeconds = 1f;
    private float fadeProgress = 1f;  // 1 = no fade in progress; < 1 = crossfade active

    public static AreaMusic Instance { get; private set; }

    void Awake()
    {
        Instance = this;
        deckA = CreateDeck();
        deckB = CreateDeck();
        live = deckA;
        // At this point current is null, so the starting clip fades in over AreaCrossfadeSeconds
        // on deckB.
        if (startingClip != null) Play(startingClip);
    }

    private AudioSource CreateDeck()
    {
        AudioSource deck = gameObject.AddComponent<AudioSource>();
        deck.loop = true;
        deck.playOnAwake = false;
        deck.spatialBlend = 0f;   // 2-D, not positioned
        // The deck is silent until Update raises it, so a new clip never starts at full level.
        deck.volume = 0f;
        // Open menus pause the AudioListener. Without this, the music would stop under every menu.
        deck.ignoreListenerPause = true;
        return deck;
    }

    /// <summary>
    /// Play an area's music. While a battle or celebration overrides the area
    /// music, the clip is only remembered and is played when the override ends.
    /// </summary>
    public void Play(AudioClip clip)
    {
        // The clip is stored even during an override, so the newest area clip is the one that
        // returns after EndBattle. A null clip fades the music out.
        areaClip = clip;
        if (overridden) return;
        CrossfadeTo(clip, AreaCrossfadeSeconds);
    }

    /// <summary>Play an area's music on the current instance, if there is one.</summary>
    public static void PlayFor(AudioClip clip)
    {
        if (Instance != null) Instance.Play(clip);
    }

    /// <summary>
    /// Start battle music over the area music, optionally from a given point in
    /// the clip.</summary>
    public static void BeginBattle(AudioClip clip, float startAt = 0f)
    {
        if (Instance != null) Instance.PushBattle(clip, startAt);
    }

    /// <summary>
    /// Return to the area music after a battle.
    /// </summary>
    public static void EndBattle()
    {
        if (Instance != null) Instance.PopBattle();
    }

    private void PushBattle(AudioClip clip, float startAt)
    {
        // A null clip is ignored here, whereas Play with null fades to silence.
        if (clip == null) return;
        // Only the first override records the resume point, so a celebration after a battle still
        // returns to the position before the battle.
        if (!overridden) OnthoudWaarHetStond();
        overridden = true;
        CrossfadeTo(clip, BattleCrossfadeSeconds, startAt);
    }

    private void PopBattle()
    {
        if (!overridden) return;
        overridden = false;
        // The same clip as before the battle resumes where it stopped.
        float at = areaClip != null && areaClip == areaResumeClip ? areaResumeTime : 0f;
        CrossfadeTo(areaClip, ReturnCrossfadeSeconds, at);
    }

    /// <summary>
    /// Remember what was playing, and where, before an override starts.
    /// </summary>
    private void OnthoudWaarHetStond()
    {
        bool playing = live != null && live.clip != null;
        // If a crossfade is still running, this is the position on the incoming deck.
        areaResumeTime = playing ? live.time : 0f;
        areaResumeClip = playing ? live.clip : null;
    }

    /// <summary>
    /// Play a clip once, without looping, over the area music until EndBattle.</summary>
    public static void PlayOnce(AudioClip clip)
    {
        // With looping off, the deck stops at the end of the clip, and the music stays silent
        // until EndBattle.
        if (Instance != null) Instance.PushOnce(clip);
    }

    private void PushOnce(AudioClip clip)
    {
        if (clip == null) return;
        if (!overridden) OnthoudWaarHetStond();
        overridden = true;
        CrossfadeTo(clip, CelebrationCrossfadeSeconds, 0f, loop: false);
    }

    /// <summary>Crossfade to a clip on the other deck. Does nothing when the clip
    /// is already playing and fully faded in. A null clip fades to silence.</summary>
    private void CrossfadeTo(AudioClip clip, float seconds, float startTime = 0f, bool loop = true)
    {
        // A non-looping clip that has finished is not playing, so asking for it again restarts it.
        if (clip == current && fadeProgress >= 1f
            && (live == null || live.isPlaying))
            return;

        AudioSource incoming = live == deckA ? deckB : deckA;
        // Only one transition at a time: a deck still fading out from an earlier
        // crossfade is stopped at once.
        if (retiring != null && retiring != live) { retiring.Stop(); retiring.clip = null; }
        retiring = live;
        live = incoming;
        current = clip;

        if (clip == null)
        {
            // Fade out to silence.
            live.clip = null;
        }
        else
        {
            live.loop = loop;
            live.clip = clip;
            // Mathf.Repeat wraps the start into the clip, so 130 s on a 120 s clip starts at 10 s.
            // A zero-length clip starts at 0.
            live.time = clip.length > 0f ? Mathf.Repeat(startTime, clip.length) : 0f;
            live.Play();
        }

        live.volume = 0f;
        // This keeps the division in Update finite. A request for zero seconds finishes within one
        // 60 fps frame, since 0.0167 > 0.01.
        fadeSeconds = Mathf.Max(0.01f, seconds);
        fadeProgress = 0f;
        Debug.Log("Music: " + (clip == null ? "fading out" : "crossfading to " + clip.name
            + (startTime > 0.05f ? " from " + startTime.ToString("0.0") + "s" : ""))
            + " over " + fadeSeconds.ToString("0.0") + "s.");
    }

    /// <summary>
    /// True while a guide is speaking or, outside a battle, while a menu, dialogue
    /// or name entry is open.
    /// </summary>
    private bool ShouldDuck
    {
        get
        {
            // In a battle only the guide dips the music. Menus and dialogue there do not.
            return BattleScreen.GuideSpeaking
                || (!BattleScreen.InBattle && (AccessibleMenu.IsOpen || DialogueGate.IsSpeaking || NameEntry.IsOpen));
        }
    }

    void Update()
    {
        // The dip also uses unscaled time, so it keeps moving while the game is paused.
        float dt = Time.unscaledDeltaTime;
        duck = Mathf.MoveTowards(duck, ShouldDuck ? DuckedLevel : 1f, DuckSpeed * dt);
        // With volume 0.4, MusicVolume 0.8 and a full dip, the target is 0.4 × 0.8 × 0.3 = 0.096.
        float target = volume * AudioSettings.MusicVolume * duck;

        if (fadeProgress < 1f)
        {
            // Unscaled time, so the fade goes on while the game is paused.
            fadeProgress = Mathf.Min(1f, fadeProgress + dt / fadeSeconds);
            // Equal-power crossfade: sine for the incoming deck, cosine for the
            // outgoing one.
            float phase = fadeProgress * Mathf.PI * 0.5f;
            live.volume = target * Mathf.Sin(phase);
            if (retiring != null)
            {
                retiring.volume = target * Mathf.Cos(phase);
                // The outgoing deck is stopped and emptied only once the fade completes.
                if (fadeProgress >= 1f)
                {
                    retiring.Stop();
                    retiring.clip = null;
                    retiring = null;
                }
            }
        }
        else
        {
            // The volume is set every frame, so dips and volume setting changes take effect at
            // once after a fade.
            live.volume = target;
        }
    }
}
