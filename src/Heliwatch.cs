using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The fast-travel item: a key item, usable from the moment you have it, that
/// takes you to the door of any town whose Whisp Hospital or Whisp Hotel you
/// have already been inside.
/// </summary>
/// <remarks>
/// Using it needs open sky: it does not lift from a room that has a roof.
/// </remarks>
public class Heliwatch : MonoBehaviour
{
    public const string ItemName = "Heliwatch";

    public const string GivenFlag = "heliwatch_given";

    const string FlightClip = "heliwatch_flight";
    const string PulseTownSpawn = "default";
    const string HospitalSpawn = "from_hospital";

    private static Heliwatch instance;

    /// <summary>
    /// This hands out the table itself, not a copy. A write through it changes what Open lists.
    /// </summary>
    public static Heliwatch.Destination[] All => Destinations;

    /// <summary>
    /// The visited flag of every destination in <see cref="All" />, in the same
    /// order.
    /// </summary>
    public static string[] DestinationFlags
    {
        get
        {
            var flags = new string[Destinations.Length];
            // Index i here belongs to Destinations[i].
            for (int i = 0; i < Destinations.Length; i++) flags[i] = Destinations[i].visitedFlag;
            return flags;
        }
    }

    /// <summary>Whether the Heliwatch is in the pocket.</summary>
    public static bool InPocket => PlayerInventory.Has(ItemName);

    /// <summary>Creates the one Heliwatch object, quietly, once the first scene has loaded.</summary>
    [RuntimeInitializeOnLoadMethod]
    static void Create()
    {
        // Guards against a second object if this runs again.
        if (instance != null) return;

        var go = new GameObject(ItemName);
        // Kept across loads, so the flight sound started in Fly keeps playing through LoadRoom.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<Heliwatch>();
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        // Plain stereo rather than positioned in the world.
        src.spatialBlend = 0f;
        instance.flight = src;
    }

    /// <summary>
    /// The rotor noise, played through this object's own non-spatial source,
    /// which survives the room being loaded.
    /// </summary>
    AudioSource flight;

    void PlayFlight()
    {
        if (flight == null) return;
        // Loaded on each flight. A missing clip is logged and the flight goes ahead silently.
        var clip = Resources.Load<AudioClip>("Scene/" + FlightClip);
        if (clip == null)
        {
            Debug.Log("Heliwatch: no flight sound (Resources/Scene/" + FlightClip + ").");
            return;
        }
        flight.PlayOneShot(clip);
    }

    void Update()
    {
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // && binds tighter than ||, so either the full Control+Shift+F chord or the gamepad button
        // opens it.
        if (ctrl && shift && Input.GetKeyDown(KeyCode.F) || Gamepad.HeliwatchDown)
        {
            // Blocked input is ignored silently, unlike the spoken refusals inside Open.
            if (GameplayInput.Blocked) return;
            Open();
        }
    }

    /// <summary>
    /// Lists the towns the player can fly to and loads the player at the
    /// destination's named spawn.
    /// </summary>
    /// <remarks>
    /// Opens nothing while in battle, while a menu is already open or indoors,
    /// and says why rather than staying silent: a key that does nothing looks
    /// broken.
    /// </remarks>
    public static void Open()
    {
        if (!InPocket)
        {
            SapiSpeech.Speak(Taal.Tekst("You do not have the Heliwatch."));
            return;
        }
        // Battle, an open menu and an inactive session share one refusal line.
        if (BattleScreen.InBattle || AccessibleMenu.IsOpen || !GameSession.IsActive)
        {
            SapiSpeech.Speak(Taal.Tekst("Not just now."));
            return;
        }

        // Refuses only when the current room is marked indoors. A missing loader or room lets the
        // flight go ahead.
        var indoors = LevelLoader.Instance != null
            && LevelLoader.Instance.CurrentRoom != null
            && LevelLoader.Instance.CurrentRoom.indoors;
        if (indoors)
        {
            SapiSpeech.Speak(Taal.Tekst("There is a roof over your head. The Heliwatch needs open sky -- step outside first."));
            return;
        }

        var labels = new List<string>();
        var rooms = new List<Destination>();
        foreach (var d in Destinations)
        {
            // Only towns with their flag set are listed. Pulse Town is earned by chose_starter.
            if (!GameFlags.IsSet(d.visitedFlag)) continue;
            // The current town stays in the list, labelled as where you are, and can still be
            // chosen.
            bool here = LevelLoader.Instance != null && LevelLoader.Instance.CurrentRoomId == d.room;
            rooms.Add(d);
            labels.Add(here ? Taal.Tekst("{0}, where you are now", d.spoken) : d.spoken);
        }

        if (rooms.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("The Heliwatch has nowhere to take you yet. It only knows towns where you have already been inside the place that looks after Whisps."));
            return;
        }
        // Kept last, so its index equals rooms.Count.
        labels.Add(Taal.Tekst("Never mind"));

        AccessibleMenu.Open(Taal.Tekst("Heliwatch. Where to?"), labels, index =>
        {
            // Negative indexes and the Never mind row fly nowhere.
            if (index < 0 || index >= rooms.Count) return;
            Fly(rooms[index]);
        });
    }

    static void Fly(Destination to)
    {
        if (LevelLoader.Instance == null) return;
        Debug.Log("Heliwatch: flying to " + to.room + ".");
        if (instance != null) instance.PlayFlight();
        // Spoken before LoadRoom.
        SapiSpeech.Speak(Taal.Tekst("The Heliwatch opens out, takes hold of the air, and takes you with it. {0}.", to.spoken));
        // On failure the sound and the departure line have already played, and this line follows
        // them.
        if (!LevelLoader.Instance.LoadRoom(to.room, to.spawn))
        {
            SapiSpeech.Speak(Taal.Tekst("The Heliwatch cannot find its way to {0}.", to.spoken));
        }
    }

    /// <summary>The built item the pocket is filled with.</summary>
    public static ItemData NewItem()
    {
        return new ItemData
        {
            name = ItemName,
            category = "Key Items",
            description =
                "A brass watch that opens into four blades. Press Control Shift F, "
                + "or use it from your Key Items, and it will fly you to the door of "
                + "any place you have already been inside that looks after Whisps: a "
                + "Whisp Hospital, or the Whisp Hotel in Ponthy Bay. It needs open sky, "
                + "so it will not lift from indoors or from underground. It does not run out.",
        };
    }

    /// <summary>
    /// Every destination the Heliwatch knows, in the order they are listed.
    /// Ponthy Bay and Cairnfell are reached at their hotel's door.
    /// </summary>
    private static readonly Destination[] Destinations = new Destination[]
    {
        new Destination("testtown", "Pulse Town", "chose_starter", PulseTownSpawn),
        new Destination("hedzar_village", "Hedzar Village", "visited_hedzar_hospital", HospitalSpawn),
        new Destination("polino_village", "Polino Village", "visited_polino_hospital", HospitalSpawn),
        new Destination("rupon_town", "Rupon Town", "visited_rupon_hospital", HospitalSpawn),
        new Destination("whisker_bay", "Whisker Bay", "visited_whisker_hospital", HospitalSpawn),
        new Destination("ponthy_bay", "Ponthy Bay", "visited_ponthy_hotel", "from_hotel"),
        new Destination("cairnfell", "Cairnfell", "visited_cairnfell_hotel", "from_hotel"),
        new Destination("scorch_horizon", "Scorch Horizon", "visited_scorch_hospital", HospitalSpawn),
        new Destination("trenchmoor", "Trenchmoor", "visited_trenchmoor_hospital", HospitalSpawn),
        new Destination("serhexam", "Serhexam", "visited_serhexam_hospital", HospitalSpawn),
    };

    /// <summary>One place the Heliwatch will take the player.</summary>
    public struct Destination
    {
        /// <summary>The level name to load.</summary>
        public string room;

        /// <summary>The town's own English name, written into the line handed to Taal.</summary>
        public string spoken;

        /// <summary>The flag that earns a row in the list.</summary>
        public string visitedFlag;

        /// <summary>The spawn the player arrives at.</summary>
        public string spawn;

        /// <summary>
        /// Arguments go in the order room, spoken, visitedFlag, spawn, as the table above uses
        /// them.
        /// </summary>
        public Destination(string room, string spoken, string visitedFlag, string spawn)
        {
            this.room = room;
            this.spoken = spoken;
            this.visitedFlag = visitedFlag;
            this.spawn = spawn;
        }
    }
}
