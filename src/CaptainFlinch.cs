using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Flinch the ferry captain. He asks whether you want to cross the channel, and the
// question is answered clearly before he sails you over.
public class CaptainFlinch : MonoBehaviour, IInteractScene
{
    // The player, and where the crossing puts them down: the map that opens after
    // it and the spawn on that map.
    public Transform player;
    public string targetMap;
    public string targetSpawnPoint;

    // Length of the channel leg, in seconds.
    const float ChannelSeconds = 2f;

    // The line the question is read with, in the current language.
    string OfferLine
    {
        get
        {
            return Taal.Tekst("Hello there matie, are yer looking to cross the channel to {0}?", destinationSpoken);
        }
    }

    // The other quay's name, the way it is spoken in the captain's question.
    [TextArea(1, 3)] public string destinationSpoken = "Sunlaid Beach";

    // Which way this quay takes you: true for Whisker Bay to Sunlaid, false for the
    // way back.
    public bool outbound = true;

    // How far up the street the captain walks you before handing you back the
    // controls.
    public Vector3 landingWalk = new Vector3(0, 0, -14f);

    const string OutboundQuay = "whisker_pier";
    const string HomewardQuay = "sunlaid_beach";

    // The crossing half of DeepGuardian's handoff. One save-able fact -- the boat's on
    // the way back -- and the two quays below that it is read off.
    public const string HomewardFlag = "channel_crossing_homeward";

    /// <summary>
    /// Static, so it is shared by every captain: while one crossing's sail is still running on the
    /// level loader, no captain in any room can start another.
    /// </summary>
    static bool crossing;     // a crossing is already under way
    bool asking;
    // Where the interrupted crossing was heading.
    static Crossing pending;

    // Set when the crossing is pulled under, cleared once it carries on.
    static bool interrupted;

    struct Crossing
    {
        public string map;
        public string spawn;
        public Vector3 walkOff;
        public bool outbound;
    }

    public void Begin()
    {
        if (asking || crossing || BattleScreen.InBattle) return; // already mid-crossing, either way only the one of them
        StartCoroutine(Ask());
    }

    IEnumerator Ask()
    {
        asking = true;
        // Every way out of the question and the crossing has to set this back to false, or the
        // player is left without controls.
        GameplayInput.CutscenePlaying = true;   // no walking off mid-question
        yield return SceneDialogue.Play(outbound ? "ferry_flinch_offer" : "ferry_flinch_offer_back", OfferLine, transform.position, "Captain Flinch");

        bool answered = false;
        bool yes = false;

        string title = Taal.Tekst("Captain Flinch. Cross the channel?");
        List<string> options = new List<string> { Taal.Tekst("Yes"), Taal.Tekst("No") };

        // The cancel callback answers no, so backing out of the menu can never start a crossing.
        AccessibleMenu.Open(title, options,
            (index) => { yes = (index == 0); answered = true; },
            () => { yes = false; answered = true; }, 1, 0, true);  // pressing B on the question is the same as saying no

        while (!answered) yield return null;

        if (!yes)
        {
            yield return SceneDialogue.Play("ferry_flinch_no", "No problem matie, if yer still looking to cross, we'll be here.", transform.position, "Captain Flinch");
            GameplayInput.CutscenePlaying = false;
            asking = false;
            yield break;
        }

        yield return SceneDialogue.Play("ferry_flinch_yes",
            "Ok then, all hands on deck! Hoist the flag!", transform.position, "Captain Flinch");

        // Without a level loader there is nowhere to sail to, so the yes is dropped and the
        // question can be asked again.
        if (LevelLoader.Instance == null)
        {
            GameplayInput.CutscenePlaying = false;
            asking = false;
            yield break;
        }

        // Set before the sail starts, so a Begin arriving while the room is changing is refused.
        crossing = true;
        // The sail runs on the level loader, so it carries on after this room is
        // replaced by the destination.
        LevelLoader.Instance.StartCoroutine(Sail(player, transform.position, targetMap, targetSpawnPoint, landingWalk, outbound));
    }

    /// <summary>
    /// Static and given everything as arguments, because this captain's object does not survive the
    /// room load and no instance field may be read from here.
    /// </summary>
    static IEnumerator Sail(Transform walker, Vector3 quayside, string map, string spawn, Vector3 walkOff, bool outbound)
    {
        // Lines off, then under way.
        yield return SceneDialogue.SoundAndWait("scene_ferry_castoff", quayside);
        yield return SceneDialogue.SoundAndWait("scene_ferry_underway", quayside);

        // The trip is stored before going under so that ResumeCrossing can finish it once the deep
        // room is done.
        if (DeepGuardian.WantsYou)
        {
            pending = new Crossing { map = map, spawn = spawn, walkOff = walkOff, outbound = outbound };
            yield return PullUnder(quayside);
            yield break;
        }

        yield return SceneDialogue.SoundAndWait("scene_ferry_moor", quayside);

        // A failed load leaves the player where they were, with controls and the crossing flag
        // released.
        if (LevelLoader.Instance == null || !LevelLoader.Instance.LoadRoom(map, spawn))
        {
            Debug.LogWarning(
                $"De veerboot kan {map}/{spawn} niet vinden.");
            GameplayInput.CutscenePlaying = false;
            crossing = false;
            yield break;
        }

        // Off the jetty ramp and up the street, then the controls come back and the
        // town carries on around you.
        yield return WalkAshore(walker, walkOff);

        // Read after the walk, so the arrival line comes from where the player ends up, not from
        // the ramp.
        var dest = walker != null ? walker.position : Vector3.zero;
        if (outbound)
        {
            yield return SceneDialogue.Play("ferry_flinch_arrive",
                "Welcome to Sunlaid Beach matie, we hope you have yer anti sunburn with yer, cause this is the hottest part of the Zardago region. We'll be heading back again, take care out there.",
                dest, "Captain Flinch");
        }
        else
        {
            yield return SceneDialogue.Play("ferry_flinch_return",
                "Whisker Bay, matie, and the wind off the water same as it always was. Yer welcome back across whenever yer like. She goes when she goes.",
                dest, "Captain Flinch");
        }

        GameplayInput.CutscenePlaying = false;
        crossing = false;
    }

    // A new game started mid-crossing drops the pending trip, so it cannot sail
    // into the new game later.
    public static void Forget()
    {
        // Default leaves map null, which makes a later ResumeCrossing rebuild the trip from the
        // saved flag instead of using this one.
        pending = default;
        interrupted = false;
        crossing = false;
    }

    // Reads the crossing's destination, spawn and walk-off from the ferry captain
    // in the quay's room data.
    public static bool TryReadCrossing(bool homeward, out string map, out string spawn,
        out Vector3 walkOff, out bool outbound)
    {
        map = null;
        spawn = null;
        // The same fallback as the landingWalk default, used when the room data gives no walk.
        walkOff = new Vector3(0, 0, -14f);
        // Only a guess until a captain is found; a match overwrites it from the captain's target.
        outbound = !homeward;

        var data = LevelLoader.ReadRoomData(homeward ? HomewardQuay : OutboundQuay);
        if (data == null || data.npcs == null) return false;

        foreach (var npc in data.npcs)
        {
            // The first ferry captain with a target wins; any later one in the same room is
            // ignored.
            if (npc.encounter != "ferry_captain" || string.IsNullOrEmpty(npc.ferryTargetMap)) continue;
            map = npc.ferryTargetMap;
            spawn = npc.ferryTargetSpawnPoint;
            // A trip whose target is the homeward quay is outbound, e.g. reading "whisker_pier"
            // whose captain sails to "sunlaid_beach" gives outbound true.
            outbound = npc.ferryTargetMap == HomewardQuay;
            // An all-zero walk counts as unset and keeps the default.
            if (npc.ferryLandingWalk != null && npc.ferryLandingWalk.ToVector3() != Vector3.zero)
                walkOff = npc.ferryLandingWalk.ToVector3();
            return true;
        }
        return false;
    }

    static IEnumerator PullUnder(Vector3 quayside)
    {
        // Set before anything else, so the deep room can tell that there is a crossing to resume.
        interrupted = true;

        // Which way the halted trip was going is kept as a save flag, so
        // ResumeCrossing can rebuild the trip from the quay if nothing in memory
        // survived.
        if (!pending.outbound) GameFlags.Set(HomewardFlag);
        else GameFlags.Clear(HomewardFlag);

        yield return SceneDialogue.Narrate("prof_channel_pulled",
            "You are perhaps a third of the way over, and the boat is doing what a boat does, and then the water on the starboard side goes down. Not a wave -- down, as though something under it had taken a breath. Flinch says a word you have not heard him say before.",
            -0.1f);

        SceneDialogue.Sound("scene_channel_surge", quayside);
        yield return SceneDialogue.Narrate("prof_channel_over",
            "And then it comes back up, and it takes the rail and you with it. There is a great deal of noise and then there is none at all, and the cold gets to you before the dark does. You go down feet first, and you keep going down, and the light closes over the top of you like a door being shut.",
            0.4f);

        SceneDialogue.Sound("scene_channel_sink", quayside);
        yield return SceneDialogue.Narrate("prof_channel_bottom",
            "Your feet find the bottom. You are standing, somehow, and you are breathing, somehow, and neither of those is a thing you are going to get an explanation for today. There is sand under you, and there is something enormous in front of you, and it has been waiting.",
            0f);

        // If the channel bottom cannot be loaded, the crossing resumes straight away and the
        // encounter is skipped.
        if (LevelLoader.Instance == null || !LevelLoader.Instance.LoadRoom("channel_deep", "from_above"))
        {
            Debug.LogWarning("De bodem van het kanaal is niet te laden.");
            yield return ResumeCrossing(false);
            yield break;
        }

        // The player gets control in the deep room; interrupted and pending stay set for
        // ResumeCrossing.
        GameplayInput.CutscenePlaying = false;
        crossing = false;
    }

    public static IEnumerator ResumeCrossing(bool won)
    {
        // A rebuild is needed when the in-memory trip is missing, whether because nothing was
        // interrupted or because Forget or a restart left no map.
        if (!interrupted || string.IsNullOrEmpty(pending.map))
        {
            // Nothing in memory (an app restart, a loaded save), so the trip is
            // rebuilt from the quay the saved flag points at.
            if (TryReadCrossing(GameFlags.IsSet(HomewardFlag), out var rMap, out var rSpawn,
                    out var rWalk, out var rOutbound))
            {
                pending = new Crossing
                {
                    map = rMap, spawn = rSpawn, walkOff = rWalk, outbound = rOutbound
                };
                Debug.Log(
                    $"De veerboot: de overtocht stond niet meer in het geheugen en is uit {(GameFlags.IsSet(HomewardFlag)?HomewardQuay:OutboundQuay)} herbouwd, naar {rMap}.");
            }
            else
            {
                Debug.LogWarning("De veerboot: geen onderbroken overtocht en geen kade om er een uit te lezen.");
                GameplayInput.CutscenePlaying = false;
                yield break;
            }
        }

        // Cleared here, so a second call rebuilds from the quay rather than replaying this trip.
        interrupted = false;
        crossing = true;
        GameplayInput.CutscenePlaying = true;

        // This runs with no walker of its own, so the player is found through the level loader, or
        // the origin if there is none.
        var where = LevelLoader.Instance != null && LevelLoader.Instance.player != null
            ? LevelLoader.Instance.player.position : Vector3.zero;

        SceneDialogue.Sound("scene_channel_rise", where);
        yield return SceneDialogue.Narrate("prof_channel_up",
            "You go up. Not swimming -- the water takes you, the way it took you down, and it is in no more of a hurry than it was before. And then there is air, and there is a great deal of shouting, and a hand on the back of your collar.",
            -0.1f);

        yield return SceneDialogue.Play("ferry_flinch_fished",
            "There yer are! There yer are. Right, both hands, matie, and do not let go of that rail again. I have lost cargo off this boat and I have lost a hat off this boat and I have never once lost a passenger, and I am not starting today.",
            where, "Captain Flinch");

        yield return CarryOn();
    }

    static IEnumerator CarryOn()
    {
        var where = LevelLoader.Instance != null && LevelLoader.Instance.player != null
            ? LevelLoader.Instance.player.position : Vector3.zero;

        yield return SceneDialogue.SoundAndWait("scene_ferry_moor", where);

        if (LevelLoader.Instance == null || !LevelLoader.Instance.LoadRoom(pending.map, pending.spawn))
        {
            Debug.LogWarning($"De veerboot kan {pending.map}/{pending.spawn} niet vinden.");
            GameplayInput.CutscenePlaying = false;
            crossing = false;
            yield break;
        }

        // Cleared only after the landing room loads, so a failed load still leaves the direction
        // for a later resume.
        GameFlags.Clear(HomewardFlag);

        var walker = LevelLoader.Instance.player;
        yield return WalkAshore(walker, pending.walkOff);

        var dest = walker != null ? walker.position : Vector3.zero;
        if (pending.outbound)
            yield return SceneDialogue.Play("ferry_flinch_arrive",
                "Welcome to Sunlaid Beach matie, we hope you have yer anti sunburn with yer, cause this is the hottest part of the Zardago region. We'll be heading back again, take care out there.", dest, "Captain Flinch");
        else
            yield return SceneDialogue.Play("ferry_flinch_return",
                "Whisker Bay, matie, and the wind off the water same as it always was. Yer welcome back across whenever yer like. She goes when she goes.", dest, "Captain Flinch");

        GameplayInput.CutscenePlaying = false;
        crossing = false;
    }

    // Off the jetty ramp and up the street, the player and a mate stepping together
    // with the same footsteps.
    static IEnumerator WalkAshore(Transform walker, Vector3 walkOff)
    {
        if (walker == null) yield break;

        // The landing room's own footsteps, wood when it names none. Each captain's
        // own distance comes with the crossing.
        var wood = LandingFootsteps();
        // An empty object whose only job is to give the mate's footsteps a position, 1.4 units to
        // the player's side.
        var mate = new GameObject("FerryMateFootsteps");
        mate.transform.position = walker.position + new Vector3(1.4f, 0f, 0f);

        // The target is worked out once, from where the walk starts: a player at (3, 0, 10) with
        // the default walk stops at (3, 0, -4).
        yield return ScriptedWalk.Together(walker, mate.transform,
            walker.position + walkOff, 8, wood, wood);

        Object.Destroy(mate);
    }

    static AudioClip[] LandingFootsteps()
    {
        var surface = "wood";
        if (LevelLoader.Instance != null && LevelLoader.Instance.CurrentRoom != null
            && !string.IsNullOrEmpty(LevelLoader.Instance.CurrentRoom.footstepType))
            surface = LevelLoader.Instance.CurrentRoom.footstepType;

        // Called after the landing room has loaded, so this is the destination's surface; a
        // surface with no clips falls back to Generic.
        var steps = Resources.LoadAll<AudioClip>("Footsteps/" + surface);
        return steps != null && steps.Length > 0
            ? steps
            : Resources.LoadAll<AudioClip>("Footsteps/Generic");
    }
}
