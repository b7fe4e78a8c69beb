/*
 * Keeps the state of the Lodge as story flags, so all progress lives in GameFlags rather than in
 * fields. DrawOnce randomizes the layout a single time: which rooms hold machines, which fighter
 * holds the keycard, and how many cell guards there are. The counting helpers read progress back
 * out of those flags. OnRoomLoaded runs on every room load. It updates the charge flag, sweeps
 * rooms, marks when the briefing is ready and may turn up patrols. The nested Watcher is created
 * the first time a Lodge room loads and survives scene changes. It answers flag changes by
 * dropping the keycard and marking rooms, and in its Update it plays the manual reading and the
 * detonation.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The state of The Harmony Lodge: its rooms and their fighters, the machines, the keycard, the
/// demolition charges and the patrols, all kept as story flags.
/// </summary>
public static class HarmonyLodge
{
    public const string SeamOpenFlag = "rival_taken";

    public const string EnteredFlag = "visited_harmony_lodge";

    public const string InsideFlag = "visited_lodge_atrium";
    public const string DoorOneFlag = "lodge_guard_one_beaten";
    public const string DoorTwoFlag = "lodge_guard_two_beaten";

    /// <summary>
    /// Room ids, without the "harmony_lodge_" prefix that OnRoomLoaded strips: four on the ground
    /// floor, five upstairs.
    /// </summary>
    public static readonly string[] GroundRooms = { "mess", "office", "workshop", "kennels" };
    public static readonly string[] UpperRooms  = { "records", "labs", "dorm", "signals", "gallery" };

    /// <summary>
    /// Only the keys are read here: they are the nine rooms that can be drawn as the keycard
    /// holder.
    /// </summary>
    static readonly Dictionary<string, string> RoomFighters = new Dictionary<string, string>
    {
        { "mess", "lodge_berrick" },
        { "office", "lodge_ostrow" },
        { "workshop", "lodge_dolm" },
        { "kennels", "lodge_sunn" },
        { "records", "lodge_nell" },
        { "labs", "lodge_vurr" },
        { "dorm", "lodge_oake" },
        { "signals", "lodge_cesk" },
        { "gallery", "lodge_klew" }
    };

    /// <summary>
    /// For example "mess" gives "lodge_room_mess_done". The watcher waits for this flag on the
    /// holder's room before dropping the card.
    /// </summary>
    public static string RoomBeatenFlag(string room) { return "lodge_room_" + room + "_done"; }

    // ── The draw ────────────────────────────────────────────────────────────────────────────────────

    public const string GateSeenFlag = "lodge_gate_seen";
    /// <summary>
    /// Private guard that keeps DrawOnce to a single run per save.
    /// </summary>
    const string DrawnFlag = "lodge_drawn";
    /// <summary>
    /// The holder's room name is appended, so exactly one such flag is set by the draw.
    /// </summary>
    const string KeycardHolderPrefix = "lodge_keycard_holder_";
    public const string KeycardTakenFlag = "lodge_keycard_taken";
    public const string StoreFoundFlag = "lodge_store_found";
    public const string RivalFoundFlag = "lodge_rival_found";
    public const string BriefedFlag = "lodge_briefed";
    public const string AllFoundFlag = "lodge_all_found";
    public const string ManualReadFlag = "lodge_manual_read";
    public const string HasChargesFlag = "lodge_has_charges";
    public const string ChargesBlownFlag = "lodge_charges_blown";
    public const string LieutenantBeatenFlag = "lodge_lieutenant_beaten";
    public const string SelfDestructFlag = "lodge_selfdestruct";
    public const string EscapedFlag = "lodge_escaped";
    public const string HarmonyDefeatedFlag = "harmony_defeated";

    public const string KeycardName = "Harmony Keycard";
    public const string ChargeName = "Demolition Charge";
    public const string ManualName = "Demolition Manual";

    /// <summary>Set on each room that was drawn a machine.</summary>
    public static string MachineFlag(string room) { return "lodge_machine_" + room; }
    /// <summary>
    /// Set when the player finds the machine in that room. Only machine rooms are counted.
    /// </summary>
    public static string MachineFoundFlag(string room) { return "lodge_machine_found_" + room; }
    /// <summary>
    /// Set when a charge is placed in that room. ChargesSet counts these flags in machine rooms
    /// only.
    /// </summary>
    public static string ChargeSetFlag(string room) { return "lodge_charge_" + room; }
    /// <summary>
    /// Marks a room as having nothing left in it. It is set on load or by the watcher, only after
    /// the rival is found.
    /// </summary>
    public static string SweptFlag(string room) { return "lodge_swept_" + room; }

    /// <summary>
    /// Draws once, the first time it is called, and never again. Two of the ground rooms and two of the
    /// upper get a machine; one room's fighter holds the keycard; two to four guards wait in the cells.
    /// </summary>
    public static void DrawOnce()
    {
        // Every later call returns here, so the layout stays fixed for the save.
        if (GameFlags.IsSet(DrawnFlag)) return;

        // Two ground rooms plus two upper rooms always makes four machines. That matches the four
        // found and four charges the other checks require.
        List<string> machineRooms = new List<string>();
        machineRooms.AddRange(PickSome(GroundRooms, 2));
        machineRooms.AddRange(PickSome(UpperRooms, 2));
        foreach (string room in machineRooms) GameFlags.Set(MachineFlag(room));

        // Sorting the keys makes the index point to the same room whatever order the dictionary
        // hands them out in.
        List<string> fighterRooms = new List<string>(RoomFighters.Keys);
        fighterRooms.Sort();
        // The int form of Random.Range excludes its upper bound, so the index runs from 0 to 8.
        string holder = fighterRooms[Random.Range(0, fighterRooms.Count)];
        GameFlags.Set(KeycardHolderPrefix + holder);

        // Guards wait in some of the cells.
        int guards = Random.Range(2, 5);
        // Random.Range(2, 5) gives 2, 3 or 4. Flags are set from 1 upward with no gaps, so a draw
        // of 3 sets guard flags 1, 2 and 3, and CellGuardCount gives back 3.
        for (int n = 1; n <= guards; n++) GameFlags.Set(CellGuardFlag(n));

        // Set only after everything else has been drawn.
        GameFlags.Set(DrawnFlag);
        Debug.Log("Harmony Lodge drawn: machines in " + string.Join(", ", machineRooms.ToArray()) +
                  "; keycard on " + holder + "; " + guards + " guards in the cells.");
    }

    /// <summary>
    /// Draws without replacement from a sorted copy, so the source array is never changed. Asking
    /// for more rooms than exist returns only as many as there are.
    /// </summary>
    static List<string> PickSome(string[] from, int howMany)
    {
        List<string> pool = new List<string>(from);
        pool.Sort();
        List<string> chosen = new List<string>();
        for (int n = 0; n < howMany && pool.Count > 0; n++)
        {
            int index = Random.Range(0, pool.Count);
            chosen.Add(pool[index]);
            pool.RemoveAt(index);
        }
        // The picks come back in alphabetical order, not in the order they were drawn.
        chosen.Sort();
        return chosen;
    }

    public static bool HasMachine(string room) { return GameFlags.IsSet(MachineFlag(room)); }

    /// <summary>
    /// Returns the first room with a holder flag, or an empty string before the draw.
    /// </summary>
    public static string KeycardHolder()
    {
        foreach (string room in RoomFighters.Keys)
            if (GameFlags.IsSet(KeycardHolderPrefix + room)) return room;
        return string.Empty;
    }

    public static string CellGuardFlag(int n) { return "lodge_cell_guard_" + n; }

    /// <summary>
    /// Checks guard numbers 1 to 4, the highest the draw can produce.
    /// </summary>
    public static int CellGuardCount()
    {
        int count = 0;
        for (int n = 1; n <= 4; n++) if (GameFlags.IsSet(CellGuardFlag(n))) count++;
        return count;
    }

    /// <summary>
    /// Lists ground rooms before upper rooms, each in array order.
    /// </summary>
    public static List<string> MachineRooms()
    {
        List<string> rooms = new List<string>();
        foreach (string room in GroundRooms) if (HasMachine(room)) rooms.Add(room);
        foreach (string room in UpperRooms) if (HasMachine(room)) rooms.Add(room);
        return rooms;
    }

    /// <summary>
    /// Counts only drawn machine rooms, so a found flag on any other room is ignored.
    /// </summary>
    public static int MachinesFound()
    {
        int found = 0;
        foreach (string room in MachineRooms()) if (GameFlags.IsSet(MachineFoundFlag(room))) found++;
        return found;
    }

    public static int ChargesSet()
    {
        int set = 0;
        foreach (string room in MachineRooms()) if (GameFlags.IsSet(ChargeSetFlag(room))) set++;
        return set;
    }

    /// <summary>
    /// True once four machines, the store and the rival have all been found, and only until the
    /// briefing flag is set.
    /// </summary>
    public static bool ReadyForTheBriefing()
    {
        return MachinesFound() >= 4 && GameFlags.IsSet(StoreFoundFlag) && GameFlags.IsSet(RivalFoundFlag)
               && !GameFlags.IsSet(BriefedFlag);
    }

    /// <summary>
    /// Once the manual is read, entering a room may turn up a patrol there: at most one to a room and
    /// at most three in all.
    /// </summary>
    public static string PatrolFlag(string room) { return "lodge_patrol_" + room; }
    /// <summary>
    /// Ends in "_done", so it never equals PatrolFlag for the same room.
    /// </summary>
    public static string PatrolBeatenFlag(string room) { return "lodge_patrol_" + room + "_done"; }

    /// <summary>
    /// The patrol count is kept as flags: seen_1, then seen_2, then seen_3.
    /// </summary>
    const string PatrolCountPrefix = "lodge_patrols_seen_";
    const int MostPatrols = 3;
    /// <summary>
    /// Each eligible room load has about a 30 percent chance of turning up a patrol.
    /// </summary>
    const float PatrolChance = 0.3f;

    /// <summary>How many patrols have turned up so far.</summary>
    public static int PatrolsSoFar()
    {
        // Scans downward and returns the highest flag set. With seen_1 and seen_2 set, it returns
        // 2.
        for (int n = MostPatrols; n >= 1; n--)
            if (GameFlags.IsSet(PatrolCountPrefix + n)) return n;
        return 0;
    }

    /// <summary>
    /// Run as each room loads. Inside the Lodge it keeps the watcher going, records whether the player
    /// carries a charge, sweeps the room if nothing is left in it, and may turn up a patrol.
    /// </summary>
    public static void OnRoomLoaded(string roomId)
    {
        // Null, empty and non-Lodge ids are ignored. Every Lodge id also makes sure the watcher
        // exists.
        if (string.IsNullOrEmpty(roomId) || !roomId.StartsWith("harmony_lodge_")) return;
        Watch();

        // Rewritten on each load, so it always matches the inventory at that moment.
        if (PlayerInventory.Has(ChargeName)) GameFlags.Set(HasChargesFlag);
        else GameFlags.Clear(HasChargesFlag);

        // For example "harmony_lodge_labs" becomes "labs". The atrium and the store are not in
        // either array, so isRoom is false for them.
        string room = roomId.Substring("harmony_lodge_".Length);
        bool isRoom = System.Array.IndexOf(GroundRooms, room) >= 0 || System.Array.IndexOf(UpperRooms, room) >= 0;
        // A room counts as swept once the rival is found and its machine, if it has one, is found.
        // Rooms without a machine are swept only here.
        if (isRoom && GameFlags.IsSet(RivalFoundFlag) && !GameFlags.IsSet(SweptFlag(room))
            && (!HasMachine(room) || GameFlags.IsSet(MachineFoundFlag(room))))
            GameFlags.Set(SweptFlag(room));

        // Also done by the watcher on flag changes. The load-time check catches the case where
        // nothing changed in between.
        if (!GameFlags.IsSet(AllFoundFlag) && ReadyForTheBriefing()) GameFlags.Set(AllFoundFlag);

        // Patrols turn up only after the manual is read, before the charges go off, and only in
        // the nine named rooms.
        if (!GameFlags.IsSet(ManualReadFlag) || GameFlags.IsSet(ChargesBlownFlag) || !isRoom) return;
        // At most one patrol per room, whether it is still waiting or already beaten.
        if (GameFlags.IsSet(PatrolFlag(room)) || GameFlags.IsSet(PatrolBeatenFlag(room))) return;

        int seen = PatrolsSoFar();
        // Random.value lies between 0 and 1, so any value above 0.3 means no patrol this time.
        if (seen >= MostPatrols || Random.value > PatrolChance) return;

        // Raises the count by setting the next numbered flag, so PatrolsSoFar returns one higher.
        GameFlags.Set(PatrolCountPrefix + (seen + 1));
        GameFlags.Set(PatrolFlag(room));
        Debug.Log("Harmony Lodge: a patrol has found the player in " + room + " (" + (seen + 1) + " of " + MostPatrols + ").");
    }

    /// <summary>
    /// Each call returns a new ItemData.
    /// </summary>
    public static ItemData NewKeycard()
    {
        return new ItemData
        {
            name = KeycardName,
            category = "Key Items",
            description = Taal.Tekst("A stiff grey card with a stripe down one edge and no writing on it at all."),
            readableText = Taal.Tekst("Nothing is printed on it. Whoever carries one is expected to know what it opens.")
        };
    }

    public static ItemData NewCharge()
    {
        return new ItemData
        {
            name = ChargeName,
            category = "Key Items",
            description = Taal.Tekst("A brick of something dense wrapped in waxed paper, with a detonator taped to it."),
            readableText = Taal.Tekst("Stencilled on the wrapper: handle with care, and a date eighteen months ago.")
        };
    }

    public static ItemData NewManual()
    {
        return new ItemData
        {
            name = ManualName,
            category = "Key Items",
            description = Taal.Tekst("A grey ring binder from the store room, with the useful part near the back."),
            readableText = Taal.Tekst("Press the charge against the frame, low down where the feet are bolted. Set the detonator and step away. Nothing happens until every charge on the circuit is armed, and then all of them do.")
        };
    }

    public static void Watch()
    {
        Watcher.Ensure();
    }

    class Watcher : MonoBehaviour
    {
        /// <summary>
        /// The single live watcher. Ensure creates one only when this is null.
        /// </summary>
        static Watcher instance;

        public static void Ensure()
        {
            if (instance != null) return;
            GameObject host = new GameObject("HarmonyLodgeWatcher");
            // Keeps the watcher alive across room loads, so it goes on reacting between Lodge
            // rooms.
            DontDestroyOnLoad(host);
            instance = host.AddComponent<Watcher>();
        }

        /// <summary>
        /// True while a watcher coroutine runs, so Update starts nothing else until it ends.
        /// </summary>
        bool busy;

        void Update()
        {
            // Nothing starts during input blocks, speech or battle. Each check simply waits for a
            // later frame.
            if (busy || GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle) return;

            // manualSaid exists only on this instance, so the reading is triggered once per
            // watcher.
            if (!manualSaid && GameFlags.IsSet(HarmonyLodge.ManualReadFlag))
            {
                manualSaid = true;
                StartCoroutine(ReadTheManual());
                return;
            }

            // All four charges go up together, once, and only while the player is on the ground floor.
            if (!GameFlags.IsSet(HarmonyLodge.ChargesBlownFlag) && HarmonyLodge.ChargesSet() >= 4 && OnTheGroundFloor())
                StartCoroutine(BlowThem());
        }

        static bool OnTheGroundFloor()
        {
            // With no LevelLoader the answer is false, so the charges wait.
            if (LevelLoader.Instance == null) return false;
            string room = LevelLoader.Instance.CurrentRoomId;
            // The atrium and the store count as ground floor, along with the four ground rooms.
            if (room == "harmony_lodge_atrium" || room == "harmony_lodge_store") return true;
            foreach (string ground in HarmonyLodge.GroundRooms)
                if (room == "harmony_lodge_" + ground) return true;
            return false;
        }

        bool manualSaid;
        /// <summary>
        /// The handlers set flags themselves. This guard stops any nested call while one pass is
        /// already running.
        /// </summary>
        bool handling;

        System.Collections.IEnumerator ReadTheManual()
        {
            busy = true;
            GameplayInput.CutscenePlaying = true;
            yield return new WaitForSeconds(0.8f);
            yield return SceneDialogue.Narrate(HarmonyLodge.ManualReadFlag,
                "Right. Here we are. Fourth shelf, and somebody has filed it under D, which tells you something about how normal all this is to them. I am going to read it exactly as it stands and you are going to do exactly that and nothing else. One. Press the charge flat against the frame, low down, where the feet are bolted to the floor. Not against the glass, not on top -- against the frame, at the bottom. Two. Set the detonator. There is one tone when it takes and there is nothing after that, so if you hear a second tone you have done it wrong and you should walk away. Three. And this is the part that matters. Nothing goes off until every charge on the circuit is armed. Every one. So all four, and then all four at once. There are four in the case. Take one, use it, go back for the next. And -- be careful. Please be careful.");
            GameplayInput.CutscenePlaying = false;
            busy = false;
        }

        System.Collections.IEnumerator BlowThem()
        {
            busy = true;
            // Set before the first yield, so the blast is recorded once, even if the coroutine is
            // cut off during the sounds.
            GameFlags.Set(HarmonyLodge.ChargesBlownFlag);
            GameplayInput.CutscenePlaying = true;
            // Sounds play at the player's position, or at the world origin if no player is
            // available.
            Vector3 where = LevelLoader.Instance != null && LevelLoader.Instance.player != null
                ? LevelLoader.Instance.player.position : Vector3.zero;

            yield return new WaitForSeconds(1.4f);
            // Each call waits for its sound to end, so the charges are heard before the debris.
            yield return SceneDialogue.SoundAndWait("scene_lodge_charges", where);
            yield return SceneDialogue.SoundAndWait("scene_lodge_debris", where);
            yield return SceneDialogue.Narrate(HarmonyLodge.ChargesBlownFlag,
                "It goes through the building rather than through the air: four rooms letting go at the same instant, above you and beside you, and the floor moving about an inch and putting itself back. Then glass, a long way off, going on for much longer than seems reasonable. Somewhere above, something that has been humming since you walked in stops humming.");

            Debug.Log("Harmony Lodge: all four charges have gone off.");
            GameplayInput.CutscenePlaying = false;
            busy = false;
        }

        /// <summary>
        /// Subscribes only while enabled, so a disabled watcher ignores flag changes.
        /// </summary>
        void OnEnable() { GameFlags.Changed += OnFlagsChanged; }
        void OnDisable() { GameFlags.Changed -= OnFlagsChanged; }

        // The keycard does not drop because a fight was won: it drops because the holder fell, which is
        // already recorded as their room's beaten flag. Nothing needs scripting in the fight itself.
        void OnFlagsChanged()
        {
            if (handling) return;
            handling = true;
            // The finally block clears the guard even if a handler throws, so later changes are
            // still handled.
            try { GiveTheCardIfItIsTime(); MarkRoomsWithNothingLeft(); MarkEverythingFound(); }
            finally { handling = false; }
        }

        /// <summary>
        /// Sweeps machine rooms as soon as their machine is found, without waiting for the next
        /// room load.
        /// </summary>
        void MarkRoomsWithNothingLeft()
        {
            if (!GameFlags.IsSet(HarmonyLodge.RivalFoundFlag)) return;
            foreach (string room in HarmonyLodge.MachineRooms())
                if (GameFlags.IsSet(HarmonyLodge.MachineFoundFlag(room)) && !GameFlags.IsSet(HarmonyLodge.SweptFlag(room)))
                    GameFlags.Set(HarmonyLodge.SweptFlag(room));
        }

        void MarkEverythingFound()
        {
            // Does the same check as OnRoomLoaded, but at the moment the last needed flag changes.
            if (!GameFlags.IsSet(HarmonyLodge.AllFoundFlag) && HarmonyLodge.ReadyForTheBriefing())
                GameFlags.Set(HarmonyLodge.AllFoundFlag);
        }

        void GiveTheCardIfItIsTime()
        {
            // Once the card is taken this returns, so the card is given only once.
            if (GameFlags.IsSet(HarmonyLodge.KeycardTakenFlag)) return;
            string holder = HarmonyLodge.KeycardHolder();
            if (string.IsNullOrEmpty(holder)) return;
            // The card waits until the holder's room beaten flag is set.
            if (!GameFlags.IsSet(HarmonyLodge.RoomBeatenFlag(holder))) return;

            // The item is added before the taken flag is set. That flag is what stops the next
            // pass from adding another card.
            PlayerInventory.Add(HarmonyLodge.NewKeycard());
            GameFlags.Set(HarmonyLodge.KeycardTakenFlag);
            SapiSpeech.Speak(Taal.Tekst("Something falls out of a pocket as they go. A grey card, stiff, with a stripe down one edge. It is in your key items now, and there is a slot beside the gate on the stair down."));
            Debug.Log("Harmony Lodge: keycard dropped by " + holder + ".");
        }
    }
}
