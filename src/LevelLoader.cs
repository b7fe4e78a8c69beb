/*
 * Turns a room's JSON file into a live scene and keeps that scene in step with the story flags.
 * LoadRoom reads the file through ReadRoomData. BeginLoadRoom then destroys everything spawned for
 * the previous room and builds the new one as primitive GameObjects. Each object goes into
 * spawnedObjects, so the next ClearRoom can remove it, and each named thing goes into
 * namedTargets. Story objectives, beacons, the story compass, scenes and encounters all find their
 * targets by name through that table. Once a room is built, the player is placed, and then the
 * travel guide, difficulty and objective voice or compass run, in that order. While the room is
 * live, every GameFlags.Changed rebuilds flagged NPCs and props in place and re-aims a followed
 * story objective.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The heart of the world: reads a room's JSON description from StreamingAssets/Rooms, builds that room
// out of plain primitive shapes (floor, four walls, doors, buildings, props, NPCs and Whisps), and
// places the player at the requested spawn point.
// Spawns are not permanent: LoadRoom clears the previous room's objects before building the new one.
public class LevelLoader : MonoBehaviour
{
    /// <summary>
    /// Seconds added to Time.time in BeginLoadRoom. A load at Time.time 42.0 keeps doors suppressed
    /// until 43.0.
    /// </summary>
    private const float DoorTriggerSuppressDuration = 1f;
    /// <summary>
    /// Walls are centred at half this height, so a 3-unit wall spans y 0 to 3 and stands on the
    /// ground plane at y 0.
    /// </summary>
    const float WallHeight = 3f;
    /// <summary>
    /// North and south walls are lengthened by this thickness so they meet the east and west walls'
    /// outer faces. With width 20 they run 20.3 long, from x -10.15 to 10.15, and the east wall's
    /// outer face is at 10 + 0.15.
    /// </summary>
    const float WallThickness = 0.3f;

    /// <summary>
    /// Set in Awake. If more than one loader wakes, the last one to do so wins; until then it is
    /// null.
    /// </summary>
    public static LevelLoader Instance { get; private set; }

    /// <summary>
    /// The player transform that PositionPlayerAt moves and that is handed to almost every spawned
    /// component. When it is null, player placement is skipped.
    /// </summary>
    public Transform player;
    public string startingRoom = "testtown_your_room";
    /// <summary>
    /// Optional. BuildRoom gives it clips and surfaces only when it is assigned.
    /// </summary>
    public FootstepAudio footstepAudio;
    /// <summary>
    /// Optional. Its target is overwritten by BuildRoom, ApplyNavTarget and the story compass.
    /// </summary>
    public NavigationAssist navigationAssist;

    /// <summary>
    /// Static and written only by BeginLoadRoom, as an absolute Time.time deadline that can be read
    /// without a loader reference.
    /// </summary>
    public static float SuppressDoorTriggersUntil { get; private set; }

    /// <summary>
    /// Still returns the previous room's data after a failed load, because BeginLoadRoom bails out
    /// before ClearRoom.
    /// </summary>
    public RoomData CurrentRoom { get { return currentData; } }
    /// <summary>
    /// Null when the room declares no beacons. Each flag change replaces the list with a new one
    /// rather than editing it, so a list held from earlier is not updated.
    /// </summary>
    public List<BeaconEntryData> CurrentBeacons { get { return currentBeacons; } }
    /// <summary>
    /// Set only after BuildRoom finishes, so anything that reads it during the build still sees the
    /// previous room's id.
    /// </summary>
    public string CurrentRoomId { get; private set; }
    public string CurrentRoomDisplayName { get; private set; }

    /// <summary>
    /// Every GameObject made for the current room, including the active beacon and the companion.
    /// ClearRoom destroys them all, and the refresh methods remove an entry before destroying it.
    /// </summary>
    readonly List<GameObject> spawnedObjects = new List<GameObject>();
    /// <summary>
    /// One key space shared by props, NPCs, doors, buildings, Whisps and the companion. A later
    /// registration under the same name replaces the earlier one, so build order decides who owns a
    /// shared name.
    /// </summary>
    readonly Dictionary<string, Transform> namedTargets = new Dictionary<string, Transform>();
    /// <summary>
    /// The exact PropData entry each live prop was built from, keyed like namedTargets.
    /// RefreshFlaggedProps compares against it to tell when a different entry with the same label
    /// should now stand.
    /// </summary>
    readonly Dictionary<string, PropData> propBuiltFrom = new Dictionary<string, PropData>();
    /// <summary>
    /// The NpcData counterpart of propBuiltFrom, used by RefreshFlaggedNpcs the same way.
    /// </summary>
    readonly Dictionary<string, NpcData> npcBuiltFrom = new Dictionary<string, NpcData>();

    // The live NPCs, props and Whisps of the current room; clearing a room empties them wholesale.
    readonly List<Transform> currentNpcs = new List<Transform>();
    readonly List<Transform> currentProps = new List<Transform>();
    readonly List<Transform> currentWhisps = new List<Transform>();
    /// <summary>
    /// These properties hand out the live lists themselves, so callers see the refresh methods'
    /// additions and removals as they happen.
    /// </summary>
    public List<Transform> CurrentNpcs { get { return currentNpcs; } }
    public List<Transform> CurrentProps { get { return currentProps; } }
    public List<Transform> CurrentWhisps { get { return currentWhisps; } }

    /// <summary>
    /// Assigned after ClearRoom and before BuildRoom. The flag refreshes and StartConditionalGuide
    /// read it to re-test the live room.
    /// </summary>
    RoomData currentData;
    List<BeaconEntryData> currentBeacons;
    /// <summary>
    /// A list copied from the room's array in declaration order. That order matters, because
    /// GetCurrentStoryObjective returns the first entry that applies.
    /// </summary>
    List<StoryObjectiveData> currentStoryObjectives;
    /// <summary>
    /// At most one beacon exists at a time. It is parented under its target, so it moves and is
    /// destroyed with it.
    /// </summary>
    GameObject activeBeaconGO;
    /// <summary>
    /// True only when the nav target came from a story objective. Only then does HandleFlagsChanged
    /// move the target. BuildRoom recomputes it and SetPlayerChosenTarget overwrites it.
    /// </summary>
    bool followingStoryObjective;

    // The first of this room's story objectives whose flags currently apply, or null when the story
    // has nothing for here.
    public StoryObjectiveData GetCurrentStoryObjective()
    {
        // Null before any room has loaded and in rooms that declare no storyObjectives.
        if (currentStoryObjectives == null) return null;
        // Declaration order decides. If A requires "x" and B has no flags, A is returned while x
        // is set and B otherwise.
        foreach (StoryObjectiveData o in currentStoryObjectives)
            if (ObjectiveApplies(o)) return o;
        return null;
    }

    // True when the objective's requires/excludes flags (the singular and the several together) all hold.
    public static bool ObjectiveApplies(StoryObjectiveData objective)
    {
        // An objective with no flags at all passes every test below and always applies.
        if (objective == null) return false;
        if (!string.IsNullOrEmpty(objective.requiresFlag) && !GameFlags.IsSet(objective.requiresFlag)) return false;
        if (!string.IsNullOrEmpty(objective.excludesFlag) && GameFlags.IsSet(objective.excludesFlag)) return false;
        // Empty strings inside the arrays are skipped rather than treated as unmet. A
        // requiresFlags of ["", "a"] depends only on "a".
        if (objective.requiresFlags != null)
            foreach (string f in objective.requiresFlags)
                if (!string.IsNullOrEmpty(f) && !GameFlags.IsSet(f)) return false;
        if (objective.excludesFlags != null)
            foreach (string f in objective.excludesFlags)
                if (!string.IsNullOrEmpty(f) && GameFlags.IsSet(f)) return false;
        return true;
    }

    void Awake()
    {
        // The subscription made here is paired with the unsubscription in OnDestroy.
        Instance = this;
        GameFlags.Changed += HandleFlagsChanged;
        // The coroutine runs on this MonoBehaviour, so Unity stops it if the loader is disabled or
        // destroyed.
        StartCoroutine(StoryCompass.WarmUp());
    }

    void OnDestroy()
    {
        // Without this, the static event would keep a reference to this destroyed loader and go on
        // invoking its handler.
        GameFlags.Changed -= HandleFlagsChanged;
    }

    // Keeps the live room in step with the flags: flagged NPCs and props come and go, the beacon list
    // is re-filtered, and a followed story objective moves the nav target along.
    void HandleFlagsChanged()
    {
        // NPCs and props are rebuilt first so that a newly arrived one is already in namedTargets
        // when the objective's target is resolved below.
        RefreshFlaggedNpcs();
        RefreshFlaggedProps();
        // Beacons are re-filtered with the same singular requires/excludes test used when the room
        // was built.
        currentBeacons = BeaconsThatApply(currentData);
        // This runs on every flag change, not only on arrival, so a guide whose condition has just
        // become true starts here.
        StartConditionalGuide();
        // The room refresh above always happens. Retargeting is skipped when the player chose
        // their own target or auto navigation is off.
        if (!followingStoryObjective || !AudioSettings.AutoNavigationTarget) return;

        StoryObjectiveData objective = GetCurrentStoryObjective();
        if (objective == null) return;
        // If the objective names something not built in this room, the nav target is left
        // untouched.
        Transform target = ResolveNamedTarget(objective.targetName);
        if (target == null) return;

        ApplyNavTarget(target);
        Debug.Log("Story objective now: " + objective.label);
        ObjectiveVoice.OnObjectiveChanged(objective, this);
    }

    /// <summary>
    /// A null target clears the navigation target and removes the active beacon without placing a
    /// new one.
    /// </summary>
    void ApplyNavTarget(Transform target)
    {
        if (navigationAssist != null) navigationAssist.target = target;
        SetActiveBeaconTarget(target);
    }

    /// <summary>
    /// isStoryObjective defaults to false, so a plain call stops flag changes from moving the
    /// target until the next room build recomputes the flag.
    /// </summary>
    public void SetPlayerChosenTarget(Transform target, bool isStoryObjective = false)
    {
        followingStoryObjective = isStoryObjective;
        ApplyNavTarget(target);
    }

    /// <summary>
    /// Returns false, and leaves the old room standing, when the JSON file is missing. Otherwise
    /// the room is built and the player is placed at a spawn point before the guide starts.
    /// </summary>
    public bool LoadRoom(string roomId, string spawnPointId = null)
    {
        RoomData data = BeginLoadRoom(roomId);
        if (data == null) return false;
        // A null or unmatched spawnPointId falls back to the room's first spawn point.
        PositionPlayerAtSpawn(data, spawnPointId);
        StartTravelGuide(data);
        return true;
    }

    /// <summary>
    /// For arrivals at an exact spot. facing is the yaw in degrees about the Y axis.
    /// </summary>
    public bool LoadRoom(string roomId, Vector3 position, float facing = 0f)
    {
        RoomData data = BeginLoadRoom(roomId);
        if (data == null) return false;
        PositionPlayerAt(position, facing);
        StartTravelGuide(data);
        return true;
    }

    /// <summary>
    /// Runs every load step that both LoadRoom overloads share. Placing the player and starting the
    /// guide are left to the caller, so they happen after the room exists.
    /// </summary>
    RoomData BeginLoadRoom(string roomId)
    {
        RoomData data = ReadRoomData(roomId);
        // A failed read returns before any state changes: no suppression, no clear, no flags
        // touched.
        if (data == null)
        {
            Debug.LogError("Could not load room: " + roomId);
            return null;
        }

        // The player arrives standing in a door; keep doors from firing straight away.
        SuppressDoorTriggersUntil = Time.time + DoorTriggerSuppressDuration;
        // Reset on every successful load, before the old room's objects are cleared.
        DialogueGate.IsSpeaking = false;
        // Stopped here so the previous room's guide does not overlap the one StartTravelGuide
        // starts for the new room.
        TravelGuide.Stop();
        // Must come before BuildRoom, since the build relies on empty namedTargets and builtFrom
        // maps. Destroy is deferred, so the old objects linger until the end of the frame while
        // the new ones are made.
        ClearRoom();
        currentData = data;
        BuildRoom(data);
        CurrentRoomId = data.id;
        CurrentRoomDisplayName = data.displayName;
        // These three are told about the new room only after it is fully built and its id
        // recorded.
        CavernRun.OnRoomLoaded(data.id);
        MarshCompanion.OnRoomLoaded(data.id);
        HarmonyLodge.OnRoomLoaded(data.id);

        // The visited flag is set after the build, so on a first entry every ShouldStand test
        // during the build sees it as unset.
        if (!string.IsNullOrEmpty(data.visitedFlag)) GameFlags.Set(data.visitedFlag);
        if (data.clearsFlagsOnEnter != null)
        {
            foreach (string flag in data.clearsFlagsOnEnter)
            {
                // Only flags that are actually set are cleared and logged. Empty names and flags
                // that are already clear are passed over.
                if (!string.IsNullOrEmpty(flag) && GameFlags.IsSet(flag))
                {
                    GameFlags.Clear(flag);
                    Debug.Log("Room " + data.id + " cleared '" + flag + "' on entry.");
                }
            }
        }
        return data;
    }

    /// <summary>
    /// Returns null for any name nothing in the room registered. targetName must not be null,
    /// because Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public Transform ResolveNamedTarget(string targetName)
    {
        Transform target;
        if (!namedTargets.TryGetValue(targetName, out target)) return null;
        return target;
    }

    List<BeaconEntryData> BeaconsThatApply(RoomData data)
    {
        // Yields null rather than an empty list when the room has no beacons, which is why callers
        // test for null before Count.
        if (data == null || data.beacons == null) return null;

        List<BeaconEntryData> applying = new List<BeaconEntryData>();
        // Keeps declaration order and skips null entries. Only the singular requiresFlag and
        // excludesFlag are checked here.
        foreach (BeaconEntryData beacon in data.beacons)
        {
            if (beacon == null) continue;
            if (!string.IsNullOrEmpty(beacon.requiresFlag) && !GameFlags.IsSet(beacon.requiresFlag)) continue;
            if (!string.IsNullOrEmpty(beacon.excludesFlag) && GameFlags.IsSet(beacon.excludesFlag)) continue;
            applying.Add(beacon);
        }
        return applying;
    }

    // Replaces the old active beacon with a new one at the chosen target (a door, NPC, or Whisp transform).
    public void SetActiveBeaconTarget(Transform target)
    {
        // Destroy takes effect at the end of the frame. The old reference is dropped at once, and
        // its stale spawnedObjects entry is skipped by ClearRoom's null check.
        if (activeBeaconGO != null) Destroy(activeBeaconGO);
        // Passing null removes the beacon and leaves none.
        if (target == null) return;

        activeBeaconGO = new GameObject("Beacon");
        // Passing false to SetParent keeps local coordinates, so a zero localPosition puts the
        // beacon at the target's origin, following it and dying with it.
        activeBeaconGO.transform.SetParent(target, false);
        activeBeaconGO.transform.localPosition = Vector3.zero;
        activeBeaconGO.AddComponent<Beacon>().player = player;
        // Recorded so that ClearRoom also removes a beacon that outlives its target's refresh.
        spawnedObjects.Add(activeBeaconGO);
    }

    public static RoomData ReadRoomData(string roomId)
    {
        // For the id "testtown_your_room" this reads
        // <streamingAssetsPath>/Rooms/testtown_your_room.json synchronously with System.IO.
        string path = Path.Combine(Application.streamingAssetsPath, "Rooms", roomId + ".json");
        if (!File.Exists(path))
        {
            Debug.LogError("Room file not found: " + path);
            return null;
        }
        // JsonUtility leaves any field absent from the file at its default (0, false or null). The
        // builders below test > 0 or IsNullOrEmpty before overriding a component's own defaults
        // for that reason.
        return JsonUtility.FromJson<RoomData>(File.ReadAllText(path));
    }

    /// <summary>
    /// The hiding flag is checked first, so a prop whose hiddenIfFlag and requiresFlag are both set
    /// stays hidden. A prop with neither flag always stands.
    /// </summary>
    static bool ShouldStand(PropData propData)
    {
        if (!string.IsNullOrEmpty(propData.hiddenIfFlag) && GameFlags.IsSet(propData.hiddenIfFlag)) return false;
        if (!string.IsNullOrEmpty(propData.requiresFlag) && !GameFlags.IsSet(propData.requiresFlag)) return false;
        return true;
    }

    void BuildProp(PropData propData)
    {
        // The check is repeated here so BuildProps and RefreshFlaggedProps share one rule. For the
        // refresh it is already known to be true.
        if (!ShouldStand(propData)) return;

        // A Cube primitive comes with a BoxCollider, which makes the prop solid unless it is
        // marked passable below.
        GameObject propGO = GameObject.CreatePrimitive(PrimitiveType.Cube);
        propGO.name = "Prop_" + propData.type;
        // The cube is centred on the authored position. The scale set next makes it 2 tall
        // whenever sizeX or sizeZ is given and 1 tall otherwise. sizeX 3 with sizeZ 0 gives 3 x 2
        // x 0.6, and both at 0 gives 1 x 1 x 0.6.
        propGO.transform.position = propData.position.ToVector3();

        // sizeX/sizeZ are the prop's width and depth; when left at 0 the default 1 x 0.6 footprint applies.
        propGO.transform.localScale = new Vector3(propData.sizeX > 0f ? propData.sizeX : 1f,
                                                  propData.sizeX > 0f || propData.sizeZ > 0f ? 2f : 1f,
                                                  propData.sizeZ > 0f ? propData.sizeZ : 0.6f);

        // A passable prop's collider becomes a trigger. The player walks through it, but trigger
        // contacts still register.
        if (propData.passable)
        {
            Collider passCol = propGO.GetComponent<Collider>();
            if (passCol != null) passCol.isTrigger = true;
        }

        // The RoomProp gets its behaviour data straight from the JSON entry. Flags and texts are
        // copied as they stand, with no defaults applied.
        RoomProp rp = propGO.AddComponent<RoomProp>();
        rp.interactionType = propData.interactionType;
        rp.spokenText = propData.spokenText;
        rp.items = propData.items;
        // The display name is also the prop's key in namedTargets and propBuiltFrom. Falling back
        // to type means two unnamed props of one type share a key.
        rp.displayName = !string.IsNullOrEmpty(propData.name) ? propData.name : propData.type;
        rp.creditValue = propData.creditValue;
        rp.creditItemName = propData.creditItemName;
        // The hiding flag doubles as the picked-up flag: one name both hides the prop and tells
        // RoomProp what to remember when it's picked up.
        rp.pickedUpFlag = propData.hiddenIfFlag;
        rp.setsFlagOnUse = propData.setsFlagOnUse;
        rp.driesStream = propData.driesStream;
        rp.clearsFlagsOnUse = propData.clearsFlagsOnUse;
        rp.requiresFlagForUse = propData.requiresFlagForUse;
        rp.refusedText = propData.refusedText;
        rp.clearsFlagsOnRefusal = propData.clearsFlagsOnRefusal;
        // The idle sound doubles as what pickup plays.
        AudioClip[] propIdleClips = LoadPropIdleClips(propData.idleSound);
        // LoadPropIdleClips returns at most one clip, so this pickup sound is that single clip.
        // With no idle sound named, the pickup sound is not assigned.
        if (propIdleClips != null && propIdleClips.Length > 0) rp.pickupSound = propIdleClips[0];
        // The idle intervals replace the beacon's own defaults only when both are above 0.
        // audibleRange is passed through even at 0.
        AttachIdleBeacon(propGO, propIdleClips, propData.idleIntervalMin, propData.idleIntervalMax, 0f, propData.audibleRange);
        // Only props that name a nearby flag get a ProximityFlag. An unset or non-positive
        // nearbyRadius becomes 3 units.
        if (!string.IsNullOrEmpty(propData.setsFlagNearby))
        {
            ProximityFlag proximity = propGO.AddComponent<ProximityFlag>();
            proximity.player = player;
            proximity.flag = propData.setsFlagNearby;
            proximity.radius = propData.nearbyRadius > 0f ? propData.nearbyRadius : 3f;
        }

        // Receives both the authored spokenName and the display name.
        SpokenName.Give(propGO, propData.spokenName, rp.displayName);
        spawnedObjects.Add(propGO);
        currentProps.Add(propGO.transform);
        // Registered last, after every component exists. It overwrites any earlier namedTargets
        // entry with the same display name, whatever kind of object made it.
        namedTargets[rp.displayName] = propGO.transform;
        propBuiltFrom[rp.displayName] = propData;
    }

    // An NPC appears only while its phase flag (requiresFlag) is set and its hiding flag (hiddenIfFlag)
    // is not set -- the one switchboard for "does this one stand here right now" (build and refresh).
    static bool ShouldStand(NpcData npcData)
    {
        // As with props, the hiding flag wins when both flags are set.
        if (!string.IsNullOrEmpty(npcData.hiddenIfFlag) && GameFlags.IsSet(npcData.hiddenIfFlag)) return false;
        if (!string.IsNullOrEmpty(npcData.requiresFlag) && !GameFlags.IsSet(npcData.requiresFlag)) return false;
        return true;
    }

    /// <summary>
    /// Empties every registry for the current room. followingStoryObjective is left alone, because
    /// BuildRoom sets it afresh.
    /// </summary>
    void ClearRoom()
    {
        foreach (GameObject go in spawnedObjects)
        {
            // Entries destroyed earlier, such as a replaced beacon or a refreshed object, compare
            // equal to null in Unity and are skipped.
            if (go != null)
            {
                Destroy(go);
            }
        }

        spawnedObjects.Clear();
        // The companion's object was in spawnedObjects and has just been destroyed, so only the
        // reference needs dropping.
        companionObject = null;
        namedTargets.Clear();
        propBuiltFrom.Clear();
        npcBuiltFrom.Clear();
        currentNpcs.Clear();
        currentProps.Clear();
        currentWhisps.Clear();
        currentBeacons = null;
        currentStoryObjectives = null;
        // Like the companion, the active beacon was already destroyed through spawnedObjects.
        activeBeaconGO = null;
    }

    /// <summary>
    /// Build order matters for names. Props, NPCs, doors, buildings and Whisps register in that
    /// sequence, so a later kind replaces an earlier one under a shared name. The ceremony, scenes
    /// and companion resolve names only after all of them exist.
    /// </summary>
    void BuildRoom(RoomData data)
    {
        BuildGround(data);
        BuildWalls(data);
        BuildProps(data);
        // Both calls return the first object they actually built, kept only as the last-resort nav
        // target below.
        Transform firstNpcTarget = BuildNpcs(data);
        Transform firstDoorTarget = BuildDoors(data);
        BuildBuildings(data);
        BuildWhisps(data);
        BuildStarterCeremony(data);
        BuildRivalRouteEncounter(data);
        BuildBarriers(data);
        BuildFirePits(data);
        BuildPoisonStreams(data);
        BuildAmbientLoops(data);
        BuildDriftLanes(data);
        BuildRoomScene(data);
        BuildCompanion(data);

        // Footstep sounds are configured only when a FootstepAudio is assigned. The room's default
        // type and its path and zone surfaces are set together.
        if (footstepAudio != null)
        {
            footstepAudio.SetClips(LoadFootstepClips(data.footstepType), data.footstepType);
            footstepAudio.SetSurfaces(BuildFootstepSurfaces(data));
        }

        // LoadMusic yields null when the room has no music name or no clip exists, and that null
        // is passed on as is.
        AreaMusic.PlayFor(LoadMusic(data.music));

        // The active beacon follows the main story: the current objective's target in this room (when
        // it applies). Otherwise it points at the first applicable beacon. With nothing to point at, it
        // rests at the first NPC or door.
        currentBeacons = BeaconsThatApply(data);
        // Must be set before GetCurrentStoryObjective, which reads this field rather than data.
        currentStoryObjectives = data.storyObjectives != null
            ? new List<StoryObjectiveData>(data.storyObjectives) : null;
        StoryObjectiveData currentObjective = GetCurrentStoryObjective();
        Transform beaconTarget = null;
        followingStoryObjective = false;
        // With auto navigation off, the story objective is never used here and the choice falls
        // through to beacons.
        if (currentObjective != null && AudioSettings.AutoNavigationTarget)
        {
            beaconTarget = ResolveNamedTarget(currentObjective.targetName);
            // If the objective's target is not in namedTargets, followingStoryObjective stays
            // false and a warning is logged.
            if (beaconTarget != null) followingStoryObjective = true;
            else
                Debug.LogWarning("Story objective '" + currentObjective.label + "' in room " + data.id
                    + " points at unknown target '" + currentObjective.targetName + "'.");
        }
        // Only the first applicable beacon is tried. If its target name was never registered, the
        // next fallback is used.
        if (beaconTarget == null && currentBeacons != null && currentBeacons.Count > 0)
            beaconTarget = ResolveNamedTarget(currentBeacons[0].targetName);
        // For example: no objective and no beacons, no NPCs standing, but two doors. The target
        // becomes the first door built.
        if (beaconTarget == null) beaconTarget = firstNpcTarget != null ? firstNpcTarget : firstDoorTarget;
        // The navigation target is set directly here. SetActiveBeaconTarget then places the
        // beacon, matching what ApplyNavTarget does.
        if (navigationAssist != null) navigationAssist.target = beaconTarget;

        // currentObjective is read only when followingStoryObjective is true, and in that case it
        // is non-null.
        Debug.Log("Nav-assist target for " + data.id + ": "
            + (beaconTarget != null ? beaconTarget.name : "none")
            + (followingStoryObjective
                ? " (story objective: " + currentObjective.label + ")"
                : " (no story objective)"));

        SetActiveBeaconTarget(beaconTarget);
    }

    void BuildGround(RoomData data)
    {
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground";
        // Centred on the origin, so the room spans minus half to plus half of width and depth. For
        // width 30 and depth 20 the scale is 3 x 1 x 2.
        ground.transform.position = Vector3.zero;

        // Unity's Plane is 10x10 units at scale 1.
        ground.transform.localScale = new Vector3(data.width / 10f, 1f, data.depth / 10f);
        spawnedObjects.Add(ground);
    }

    void BuildWalls(RoomData data)
    {
        // One bump clip is loaded per room and shared by all four walls.
        AudioClip wallBumpClip = LoadWallBumpClip(data.wallType);

        // Walls sit on the room's edges. Width 20 and depth 12 put the east wall at x 10 and the
        // north wall at z 6.
        float halfW = data.width / 2f;
        float halfD = data.depth / 2f;

        CreateWall("Wall_North", new Vector3(0f, WallHeight / 2f, halfD), new Vector3(data.width + WallThickness, WallHeight, WallThickness), wallBumpClip);
        CreateWall("Wall_South", new Vector3(0f, WallHeight / 2f, -halfD), new Vector3(data.width + WallThickness, WallHeight, WallThickness), wallBumpClip);
        CreateWall("Wall_East", new Vector3(halfW, WallHeight / 2f, 0f), new Vector3(WallThickness, WallHeight, data.depth + WallThickness), wallBumpClip);
        CreateWall("Wall_West", new Vector3(-halfW, WallHeight / 2f, 0f), new Vector3(WallThickness, WallHeight, data.depth + WallThickness), wallBumpClip);
    }

    void CreateWall(string wallName, Vector3 position, Vector3 scale, AudioClip bumpClip)
    {
        // The Cube's BoxCollider makes the wall solid. The Wall component only holds the clip it
        // is given.
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = wallName;
        wall.transform.position = position;
        wall.transform.localScale = scale;
        Wall wallComponent = wall.AddComponent<Wall>();
        wallComponent.bumpClip = bumpClip;
        spawnedObjects.Add(wall);
    }

    void BuildProps(RoomData data)
    {
        // A room with no props array builds none. Each entry goes through BuildProp's flag test.
        if (data.props == null) return;
        foreach (PropData propData in data.props) BuildProp(propData);
    }

    // Re-test every flag-driven prop of the live room against its flags; despawn/spawn when the state
    // has changed since it was built.
    void RefreshFlaggedProps()
    {
        // Only props with at least one flag are ever removed or rebuilt here. Unflagged props keep
        // their original objects.
        if (currentData == null || currentData.props == null) return;

        Dictionary<string, PropData> standNow = new Dictionary<string, PropData>();
        HashSet<string> flagged = new HashSet<string>();
        foreach (PropData p in currentData.props)
        {
            // Uses the same label rule as BuildProp's display name, so it matches keys in
            // namedTargets and propBuiltFrom.
            string label = !string.IsNullOrEmpty(p.name) ? p.name : p.type;
            if (string.IsNullOrEmpty(label)) continue;
            if (!string.IsNullOrEmpty(p.hiddenIfFlag) || !string.IsNullOrEmpty(p.requiresFlag))
                flagged.Add(label);
            // The first standing entry per label wins. For example, entry A is labelled "Gate"
            // with hiddenIfFlag "open" and entry B is labelled "Gate" with requiresFlag "open".
            // Before "open" is set, A stands. After it is set, B stands, so the loop below
            // replaces A's object with B's.
            if (ShouldStand(p) && !standNow.ContainsKey(label)) standNow[label] = p;
        }

        foreach (string label in flagged)
        {
            Transform existing;
            namedTargets.TryGetValue(label, out existing);
            PropData was;
            propBuiltFrom.TryGetValue(label, out was);
            PropData now;
            standNow.TryGetValue(label, out now);

            bool built = existing != null;
            // Skipped when the prop still stands from the same PropData entry that built it.
            if (built && now != null && now == was) continue; // unchanged
            // Skipped when the prop is not built and still should not stand.
            if (!built && now == null) continue;

            // The dying object is removed from every registry before Destroy, because Destroy is
            // deferred and lookups later in this frame must not find it.
            if (built)
            {
                currentProps.Remove(existing);
                spawnedObjects.Remove(existing.gameObject);
                namedTargets.Remove(label);
                propBuiltFrom.Remove(label);
                Destroy(existing.gameObject);
                Debug.Log("Prop went away: " + label);
            }
            // BuildProp re-tests ShouldStand, which was already true here, and re-registers the
            // label in namedTargets and propBuiltFrom.
            if (now != null)
            {
                // In the swap case this builds the new entry straight after the old one is
                // unregistered, and it claims the label again.
                BuildProp(now);
                Debug.Log("Prop appeared: " + label);
            }
        }
    }

    // Re-test every cast-time (flag-driven) NPC of the live room against its flags; despawn/spawn
    // when the state has changed since this room was built.
    void RefreshFlaggedNpcs()
    {
        // Works like RefreshFlaggedProps, except that NPCs are keyed only by name and unnamed ones
        // are ignored.
        if (currentData == null || currentData.npcs == null) return;

        Dictionary<string, NpcData> standNow = new Dictionary<string, NpcData>();
        HashSet<string> flagged = new HashSet<string>();
        foreach (NpcData n in currentData.npcs)
        {
            if (string.IsNullOrEmpty(n.name)) continue;
            if (!string.IsNullOrEmpty(n.requiresFlag) || !string.IsNullOrEmpty(n.hiddenIfFlag)) flagged.Add(n.name);
            // The first standing entry per name wins, so several entries sharing a name can take
            // turns as flags change.
            if (ShouldStand(n) && !standNow.ContainsKey(n.name)) standNow[n.name] = n;
        }

        foreach (string name in flagged)
        {
            Transform existing;
            namedTargets.TryGetValue(name, out existing);
            NpcData was;
            npcBuiltFrom.TryGetValue(name, out was);
            NpcData now;
            standNow.TryGetValue(name, out now);

            bool built = existing != null;
            // Unchanged means the same NpcData entry still stands, and then nothing is touched.
            if (built && now != null && now == was) continue; // unchanged
            if (!built && now == null) continue;

            if (built)
            {
                currentNpcs.Remove(existing);
                spawnedObjects.Remove(existing.gameObject);
                namedTargets.Remove(name);
                npcBuiltFrom.Remove(name);
                Destroy(existing.gameObject);
                Debug.Log("NPC went away: " + name);
            }
            if (now != null)
            {
                // The rebuild runs the whole of BuildNpc again, with fresh components and the
                // cavern-trainer registration, so the NPC's component state starts over.
                BuildNpc(now, currentData);
                Debug.Log("NPC arrived without a room reload: " + name);
            }
        }
    }

    /// <summary>
    /// Entries that fail ShouldStand are skipped and do not count as the first NPC.
    /// </summary>
    Transform BuildNpcs(RoomData data)
    {
        if (data.npcs == null) return null;

        Transform first = null;
        foreach (NpcData npcData in data.npcs)
        {
            if (!ShouldStand(npcData)) continue;
            Transform t = BuildNpc(npcData, data);
            // The first NPC actually built is remembered as a fallback nav target.
            if (first == null) first = t;
        }
        return first;
    }

    // Returns the transform of the built NPC so BuildRoom can use it as the room's first nav target.
    Transform BuildNpc(NpcData npcData, RoomData data)
    {
        // A Sphere primitive with its default collider stands in for the NPC's body.
        GameObject npcGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        npcGO.name = "NPC_" + npcData.name;
        npcGO.transform.position = npcData.position.ToVector3();

        NPC npcComponent = npcGO.AddComponent<NPC>();
        npcComponent.npcName = npcData.name;
        npcComponent.dialogueClipName = npcData.dialogueClip;
        npcComponent.spokenFallback = npcData.spokenFallback;
        npcComponent.stageDirection = npcData.stageDirection;
        npcComponent.setsFlagOnInteract = npcData.setsFlagOnInteract;
        npcComponent.player = player;
        npcComponent.departsAfterDialogue = npcData.departsAfterDialogue;
        npcComponent.moodFlag = npcData.moodFlag;
        npcComponent.dialogueClipNameAfter = npcData.dialogueClipAfter;
        npcComponent.spokenFallbackAfter = npcData.spokenFallbackAfter;
        // The after-clips are loaded up front, along with the NPC's other data.
        npcComponent.idleClipsAfter = LoadNpcIdleClips(npcData.idleSoundsAfter);
        npcComponent.setsFlagOnInteractAfter = npcData.setsFlagOnInteractAfter;

        if (npcData.departsAfterDialogue)
        {
            npcComponent.departureFootstepClips = LoadFootstepClips(data.footstepType);
            // Taken from the first entry of data.doors whether or not that door was hidden by
            // hiddenUntilFlag. A room with no doors gives the NPC's own position.
            npcComponent.departurePoint = (data.doors != null && data.doors.Length > 0)
                ? data.doors[0].position.ToVector3()
                : npcData.position.ToVector3();
        }

        if (npcData.startsTutorialDemo)
        {
            // This NPC walks the player through a route battle demo.
            RouteTutorialTrainer tutorial = npcGO.AddComponent<RouteTutorialTrainer>();
            tutorial.levelLoader = this;
            tutorial.player = player;
            tutorial.footstepClips = LoadFootstepClips(data.footstepType);
        }

        // These role blocks are independent ifs, so one NPC can carry a trainer, encounter, trade,
        // market and shop component together.
        if (!string.IsNullOrEmpty(npcData.trainerId))
        {
            TrainerBattleNpc trainer = npcGO.AddComponent<TrainerBattleNpc>();
            trainer.trainerId = npcData.trainerId;
            trainer.trainerName = npcData.name;
            trainer.whispSpecies = npcData.trainerWhispSpecies;
            // Clamped so omitted or zero JSON values still make sense. A level of 0 becomes 1, and
            // negative cooldowns, prizes or vials become 0.
            trainer.whispLevel = Mathf.Max(1, npcData.trainerWhispLevel);
            trainer.party = npcData.trainerParty;
            trainer.cooldownMinutes = Mathf.Max(0, npcData.trainerCooldownMinutes);
            trainer.prizeCredits = Mathf.Max(0, npcData.trainerPrizeCredits);
            trainer.challengeClip = npcData.trainerChallengeClip;
            trainer.winClip = npcData.trainerWinClip;
            trainer.loseClip = npcData.trainerLoseClip;
            trainer.challengeLine = npcData.trainerChallengeLine;
            trainer.winLine = npcData.trainerWinLine;
            trainer.loseLine = npcData.trainerLoseLine;
            trainer.moodFlag = npcData.moodFlag;
            trainer.challengeClipAfter = npcData.trainerChallengeClipAfter;
            trainer.challengeLineAfter = npcData.trainerChallengeLineAfter;
            trainer.healingVials = Mathf.Max(0, npcData.trainerHealingVials);
            trainer.fightsSmart = npcData.trainerFightsSmart;
            trainer.awardsStamp = npcData.trainerAwardsStamp;
            trainer.battleMusic = npcData.trainerBattleMusic;
            trainer.battleAmbience = npcData.trainerBattleAmbience;
            trainer.setsFlagOnWin = npcData.trainerSetsFlagOnWin;
            // The trainer's greeting reuses the NPC's ordinary dialogueClip and spokenFallback.
            trainer.greetingClip = npcData.dialogueClip;
            trainer.greetingLine = npcData.spokenFallback;
            trainer.stageDirection = npcData.stageDirection;
            trainer.alsoSetsFlagsOnWin = npcData.trainerAlsoSetsFlagsOnWin;
            // A negative section is clamped to 0 for the component. The registration below tests
            // the raw value, registers only sections above 0, and passes the unclamped cooldown.
            trainer.cavernSection = Mathf.Max(0, npcData.cavernSection);
            trainer.cavernNoteClip = npcData.cavernNoteClip;
            trainer.cavernNoteLine = npcData.cavernNoteLine;
            trainer.cooldownOnWinOnly = npcData.cooldownOnWinOnly;
            // A cavern trainer registers its section with the cavern run as the room loads.
            if (npcData.cavernSection > 0) CavernRun.RegisterTrainer(npcData.cavernSection, npcData.trainerId, npcData.trainerCooldownMinutes);
        }

        // The encounter string selects a component in AttachEncounter. An unknown value only logs
        // a warning.
        if (!string.IsNullOrEmpty(npcData.encounter)) AttachEncounter(npcGO, npcData, data);

        if (!string.IsNullOrEmpty(npcData.wantsItemName))
        {
            // The trade NPC reuses dialogueClip, dialogueClipAfter, spokenFallback and
            // spokenFallbackAfter for its ask and after lines.
            ItemTradeNpc trade = npcGO.AddComponent<ItemTradeNpc>();
            trade.speakerName = npcData.name;
            trade.wantsItemName = npcData.wantsItemName;
            trade.givesItem = npcData.tradeGivesItem;
            trade.setsFlagOnTrade = npcData.tradeSetsFlag;
            trade.askClip = npcData.dialogueClip;
            trade.tradeClip = npcData.tradeClip;
            trade.afterClip = npcData.dialogueClipAfter;
            trade.askSpoken = npcData.spokenFallback;
            trade.tradeSpoken = npcData.tradeSpoken;
            trade.afterSpoken = npcData.spokenFallbackAfter;
        }

        if (npcData.marketAgent)
        {
            // The market agent's intro reuses the NPC's dialogueClip and spokenFallback.
            MarketNpc agent = npcGO.AddComponent<MarketNpc>();
            agent.agentName = npcData.name;
            agent.introClip = npcData.dialogueClip;
            agent.introSpoken = npcData.spokenFallback;
            agent.closeClip = npcData.marketCloseClip;
            agent.closeSpoken = npcData.marketCloseSpoken;
            agent.pvpClip = npcData.marketPvpClip;
            agent.pvpSpoken = npcData.marketPvpSpoken;
        }

        if (!string.IsNullOrEmpty(npcData.shopName))
        {
            // Besides its shop-specific lines, the shopkeeper's greeting is again the NPC's
            // dialogueClip and spokenFallback.
            ShopkeeperNpc shop = npcGO.AddComponent<ShopkeeperNpc>();
            shop.shopName = npcData.shopName;
            shop.traderName = npcData.name;
            shop.stock = npcData.shopStock;
            shop.introClip = npcData.shopIntroClip;
            shop.farewellClip = npcData.shopFarewellClip;
            shop.introLine = npcData.shopIntroLine;
            shop.farewellLine = npcData.shopFarewellLine;
            shop.introAgainClip = npcData.shopIntroAgainClip;
            shop.introAgainLine = npcData.shopIntroAgainLine;
            shop.greetingClip = npcData.dialogueClip;
            shop.greetingLine = npcData.spokenFallback;
        }

        // NPCs declared with no idle sounds carry no idle beacon.
        npcComponent.idleBeacon = AttachIdleBeacon(npcGO, LoadNpcIdleClips(npcData.idleSounds), npcData.idleIntervalMin, npcData.idleIntervalMax, 0f, npcData.audibleRange);

        // Gets the NPC's spokenName together with its name.
        SpokenName.Give(npcGO, npcData.spokenName, npcData.name);
        spawnedObjects.Add(npcGO);
        currentNpcs.Add(npcGO.transform);
        // Registration comes last and replaces any prop already registered under this name,
        // because props are built first.
        namedTargets[npcData.name] = npcGO.transform;
        // Records the entry for RefreshFlaggedNpcs' same-entry comparison.
        npcBuiltFrom[npcData.name] = npcData;
        return npcGO.transform;
    }

    /// <summary>
    /// Doors whose hiddenUntilFlag is not yet set are skipped entirely. They do not count as the
    /// first door and are not registered.
    /// </summary>
    Transform BuildDoors(RoomData data)
    {
        if (data.doors == null) return null;

        Transform first = null;
        foreach (DoorData doorData in data.doors)
        {
            if (!string.IsNullOrEmpty(doorData.hiddenUntilFlag) && !GameFlags.IsSet(doorData.hiddenUntilFlag)) continue;
            // The GameObject name is built from the destination, so two doors to one map share an
            // object name. Name lookups use doorData.name instead.
            Transform t = CreateDoor(
                "Door_to_" + doorData.targetMap,
                doorData.position.ToVector3(),
                doorData.targetMap,
                doorData.targetSpawnPoint,
                doorData.requiresFlag,
                LoadDoorSound(doorData.sound),
                doorData.crossingLine,
                doorData.lockedLine);

            // The lock and block fields are copied only when at least one of these six triggers is
            // present. Otherwise the Door keeps its own defaults for all of them, codeOpensFlag
            // and the license lines included.
            if (!string.IsNullOrEmpty(doorData.requiresCode) || doorData.requiresLicense
                || !string.IsNullOrEmpty(doorData.lockedVoice) || !string.IsNullOrEmpty(doorData.blockedIfFlag)
                || doorData.blockedWhileTournament || !string.IsNullOrEmpty(doorData.lockedSetsFlag))
            {
                Door doorComponent = t.GetComponent<Door>();
                if (doorComponent != null)
                {
                    doorComponent.lockedVoice = doorData.lockedVoice;
                    doorComponent.lockedSetsFlag = doorData.lockedSetsFlag;
                    doorComponent.requiresCode = doorData.requiresCode;
                    doorComponent.codeOpensFlag = doorData.codeOpensFlag;
                    doorComponent.requiresLicense = doorData.requiresLicense;
                    doorComponent.licenseVoice = doorData.licenseVoice;
                    doorComponent.licenseLine = doorData.licenseLine;
                    doorComponent.blockedIfFlag = doorData.blockedIfFlag;
                    doorComponent.blockedWhileTournament = doorData.blockedWhileTournament;
                    doorComponent.blockedLine = doorData.blockedLine;
                    doorComponent.blockedVoice = doorData.blockedVoice;
                }
            }

            // Unnamed doors are never registered, so they cannot be story or compass targets. They
            // can still be the first-door fallback.
            if (!string.IsNullOrEmpty(doorData.name))
            {
                namedTargets[doorData.name] = t;
                SpokenName.Give(t.gameObject, doorData.spokenName, doorData.name);
            }
            if (first == null) first = t;
        }
        return first;
    }

    /// <summary>
    /// Each building is four walls around its centre plus one trigger door on a chosen side. Only
    /// the door and its name are registered for navigation.
    /// </summary>
    void BuildBuildings(RoomData data)
    {
        if (data.buildings == null) return;

        foreach (BuildingData buildingData in data.buildings)
        {
            Vector3 center = buildingData.position.ToVector3();
            AudioClip wallBumpClip = LoadWallBumpClip(buildingData.wallType);

            // For example, a building 8 wide and 6 deep centred at (10, 0, 5) has its north wall
            // at z 8, its east wall at x 14, and a south door at (10, 0, 2).
            float halfW = buildingData.width / 2f;
            float halfD = buildingData.depth / 2f;

            // A building's four walls: north, south, east, and west (no door of its own).
            CreateWall(buildingData.name + "_Wall_North", center + new Vector3(0f, WallHeight / 2f, halfD), new Vector3(buildingData.width + WallThickness, WallHeight, WallThickness), wallBumpClip);
            CreateWall(buildingData.name + "_Wall_South", center + new Vector3(0f, WallHeight / 2f, -halfD), new Vector3(buildingData.width + WallThickness, WallHeight, WallThickness), wallBumpClip);
            CreateWall(buildingData.name + "_Wall_East", center + new Vector3(halfW, WallHeight / 2f, 0f), new Vector3(WallThickness, WallHeight, buildingData.depth + WallThickness), wallBumpClip);
            CreateWall(buildingData.name + "_Wall_West", center + new Vector3(-halfW, WallHeight / 2f, 0f), new Vector3(WallThickness, WallHeight, buildingData.depth + WallThickness), wallBumpClip);

            // The portal door, pushed out of the wall on the requested side.
            Vector3 doorPosition = center;
            // A doorSide that is missing or not one of these four lowercase words leaves the door
            // at the building's centre.
            switch (buildingData.doorSide)
            {
                case "north": doorPosition += new Vector3(0f, 0f, halfD); break;
                case "south": doorPosition += new Vector3(0f, 0f, -halfD); break;
                case "east": doorPosition += new Vector3(halfW, 0f, 0f); break;
                case "west": doorPosition += new Vector3(-halfW, 0f, 0f); break;
            }

            // Every building uses the default door sound, loaded once per building.
            AudioClip doorSound = LoadDoorSound();

            Transform doorTransform = CreateDoor(
                "Door_" + buildingData.name,
                doorPosition,
                buildingData.targetMap,
                buildingData.targetSpawnPoint,
                buildingData.requiresFlag,
                doorSound,
                null,
                buildingData.lockedLine);

            // lockedVoice is the only lock field a building passes on to its door.
            if (!string.IsNullOrEmpty(buildingData.lockedVoice))
            {
                Door buildingDoor = doorTransform.GetComponent<Door>();
                if (buildingDoor != null) buildingDoor.lockedVoice = buildingData.lockedVoice;
            }

            // The building's name keys its door, not its walls, so navigating to a building leads
            // to its entrance.
            namedTargets[buildingData.name] = doorTransform;
            SpokenName.Give(doorTransform.gameObject, buildingData.spokenName, buildingData.name);
        }
    }

    void BuildWhisps(RoomData data)
    {
        if (data.whisps == null) return;

        foreach (WhispData whispData in data.whisps)
        {
            // A Whisp whose hiding flag is set stays gone through every later build of this room.
            if (!string.IsNullOrEmpty(whispData.hiddenIfFlag) && GameFlags.IsSet(whispData.hiddenIfFlag)) continue;

            GameObject whispGO = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            whispGO.name = "Whisp_" + whispData.name;
            whispGO.transform.position = whispData.position.ToVector3();
            // Whisps are 0.6 capsules, smaller than the unit primitives used for props and NPCs.
            whispGO.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);

            Whisp whispComponent = whispGO.AddComponent<Whisp>();
            whispComponent.whispName = whispData.name;
            whispComponent.whispType = whispData.type;
            whispComponent.description = whispData.description;
            whispComponent.selectable = whispData.selectable;
            whispComponent.wildLevel = whispData.wildLevel;
            whispComponent.belongsToSomeone = whispData.belongsToSomeone;
            whispComponent.battleMusic = whispData.battleMusic;

            // An unset cry interval becomes 6 seconds and is used as both minimum and maximum,
            // giving a steady pulse. cryDelay offsets the first cry, and no audible range is
            // passed, so it stays 0.
            float cryInterval = whispData.cryInterval > 0f ? whispData.cryInterval : 6f;
            AttachIdleBeacon(whispGO, LoadWhispCryClips(whispData.cryClip), cryInterval, cryInterval, whispData.cryDelay);

            SpokenName.Give(whispGO, whispData.spokenName, whispData.name);
            spawnedObjects.Add(whispGO);
            currentWhisps.Add(whispGO.transform);
            // HandleFlagsChanged rebuilds only NPCs and props, so Whisp hiding flags are read only
            // when a room is built.
            namedTargets[whispData.name] = whispGO.transform;
        }
    }

    void BuildBarriers(RoomData data)
    {
        if (data.barriers == null) return;

        foreach (BarrierData barrierData in data.barriers)
        {
            // Barriers are empty GameObjects with no primitive. Their component draws its shape
            // from width and depth.
            GameObject barrierGO = new GameObject(string.IsNullOrEmpty(barrierData.name) ? "Lightning Barrier" : barrierData.name);
            barrierGO.transform.position = barrierData.position != null ? barrierData.position.ToVector3() : Vector3.zero;
            LightningBarrier barrierComponent = barrierGO.AddComponent<LightningBarrier>();
            barrierComponent.player = player;
            if (!string.IsNullOrEmpty(barrierData.name)) barrierComponent.barrierName = barrierData.name;
            // Width, depth and both timings override the component's own defaults only when
            // positive, so omitted JSON values keep them.
            if (barrierData.width > 0f) barrierComponent.width = barrierData.width;
            if (barrierData.depth > 0f) barrierComponent.depth = barrierData.depth;
            if (barrierData.liveSeconds > 0f) barrierComponent.liveSeconds = barrierData.liveSeconds;
            if (barrierData.downSeconds > 0f) barrierComponent.downSeconds = barrierData.downSeconds;
            spawnedObjects.Add(barrierGO);
        }
    }

    void BuildFirePits(RoomData data)
    {
        if (data.firePits == null) return;

        foreach (FirePitData pitData in data.firePits)
        {
            // Fire pits follow the barrier pattern: name fallback, origin when no position is
            // given, and size overrides only when positive.
            GameObject pitGO = new GameObject(string.IsNullOrEmpty(pitData.name) ? "Fire Pit" : pitData.name);
            pitGO.transform.position = pitData.position != null ? pitData.position.ToVector3() : Vector3.zero;
            FirePit pitComponent = pitGO.AddComponent<FirePit>();
            pitComponent.player = player;
            if (!string.IsNullOrEmpty(pitData.name)) pitComponent.pitName = pitData.name;
            if (pitData.width > 0f) pitComponent.width = pitData.width;
            if (pitData.depth > 0f) pitComponent.depth = pitData.depth;
            spawnedObjects.Add(pitGO);
        }
    }

    void BuildPoisonStreams(RoomData data)
    {
        // Forget the previous room's streams first.
        PoisonStream.Forget();
        // Forget runs before the null check, so a room without streams still drops the previous
        // room's.
        if (data.poisonStreams == null) return;

        foreach (PoisonStreamData streamData in data.poisonStreams)
        {
            GameObject streamGO = new GameObject(string.IsNullOrEmpty(streamData.name) ? "Poison Stream" : streamData.name);
            streamGO.transform.position = streamData.position != null ? streamData.position.ToVector3() : Vector3.zero;
            PoisonStream streamComponent = streamGO.AddComponent<PoisonStream>();
            streamComponent.player = player;
            if (!string.IsNullOrEmpty(streamData.name)) streamComponent.streamName = streamData.name;
            if (streamData.width > 0f) streamComponent.width = streamData.width;
            if (streamData.depth > 0f) streamComponent.depth = streamData.depth;
            // driedByFlag is copied even when empty, unlike the size overrides.
            streamComponent.driedByFlag = streamData.driedByFlag;
            spawnedObjects.Add(streamGO);
        }
    }

    void BuildAmbientLoops(RoomData data)
    {
        if (data.ambientLoops == null) return;

        foreach (AmbientLoopData loopData in data.ambientLoops)
        {
            // Entries without a sound are skipped, as are sounds with no clip under
            // Resources/Props. No placeholder tone is made here.
            if (string.IsNullOrEmpty(loopData.sound)) continue;
            AudioClip clip = Resources.Load<AudioClip>("Props/" + loopData.sound);
            if (clip == null)
            {
                Debug.Log("AmbientLoop: no Resources/Props/" + loopData.sound + ".");
                continue;
            }

            GameObject loopGO = new GameObject("Ambience " + loopData.sound);
            loopGO.transform.position = loopData.position != null ? loopData.position.ToVector3() : Vector3.zero;
            AmbientLoop loop = loopGO.AddComponent<AmbientLoop>();
            loop.player = player;
            loop.everywhere = loopData.everywhere;
            if (loopData.fullRange > 0f) loop.fullRange = loopData.fullRange;
            if (loopData.audibleRange > 0f) loop.audibleRange = loopData.audibleRange;
            if (loopData.volume > 0f) loop.volume = loopData.volume;
            // Begin is called after every setting is in place, so it starts with the authored
            // ranges and volume.
            loop.Begin(clip);
            spawnedObjects.Add(loopGO);
        }
    }

    void BuildDriftLanes(RoomData data)
    {
        // Ice and air lanes share one builder and differ only in the medium string and the default
        // name.
        BuildDriftLanes(data.iceLanes, "ice", "Ice Lane");
        BuildDriftLanes(data.airLanes, "air", "Air Lane");
    }

    void BuildDriftLanes(DriftLaneData[] lanes, string medium, string fallbackName)
    {
        if (lanes == null) return;

        foreach (DriftLaneData laneData in lanes)
        {
            GameObject laneGO = new GameObject(string.IsNullOrEmpty(laneData.name) ? fallbackName : laneData.name);
            // The centre is used both as the GameObject's position and as the lane's area field.
            Vector3 centre = laneData.area != null ? laneData.area.ToVector3() : Vector3.zero;
            laneGO.transform.position = centre;
            DriftLane lane = laneGO.AddComponent<DriftLane>();
            lane.player = player;
            lane.medium = medium;
            lane.area = centre;
            if (laneData.width > 0f) lane.width = laneData.width;
            if (laneData.depth > 0f) lane.depth = laneData.depth;
            // A missing destination becomes the origin rather than being left unset.
            lane.destination = laneData.destination != null ? laneData.destination.ToVector3() : Vector3.zero;
            if (!string.IsNullOrEmpty(laneData.destinationName)) lane.destinationName = laneData.destinationName;
            if (!string.IsNullOrEmpty(laneData.direction)) lane.direction = laneData.direction;
            lane.setsFlagOnRide = laneData.setsFlagOnRide;
            spawnedObjects.Add(laneGO);
        }
    }

    // Rooms whose story scene is procedural rather than JSON-listed geometry wire themselves in by name.
    void BuildRoomScene(RoomData data)
    {
        // The room scene is a single string that selects at most one case below.
        if (string.IsNullOrEmpty(data.roomScene)) return;

        switch (data.roomScene)
        {
            case "tidegate_bridge":
            {
                GameObject bridgeGO = new GameObject("TidegateBridge");
                TidegateBridge bridge = bridgeGO.AddComponent<TidegateBridge>();
                bridge.player = player;
                bridge.plankSound = LoadPropIdleClips("hall3_planks");
                bridge.TakeStock();
                spawnedObjects.Add(bridgeGO);
                break;
            }
            case "cairnfell_abduction":
            {
                GameObject abductionGO = new GameObject("CairnfellAbduction");
                CairnfellAbduction abduction = abductionGO.AddComponent<CairnfellAbduction>();
                abduction.player = player;
                // These scenes resolve authored names, so they rely on BuildRoom having registered
                // props, NPCs and doors first. The player fallback is the position from before
                // this load, because the player is moved only after the build.
                Transform hall = ResolveNamedTarget("Tournament Hall");
                abduction.outsideTheHall = hall != null ? hall.position : player.position;
                abductionGO.transform.position = abduction.outsideTheHall;
                spawnedObjects.Add(abductionGO);
                break;
            }
            case "harmony_lodge":
            {
                GameObject lodgeGO = new GameObject("HarmonyLodge");
                HarmonyLodgeScene lodgeScene = lodgeGO.AddComponent<HarmonyLodgeScene>();
                lodgeScene.player = player;
                Transform stair = ResolveNamedTarget("The Spiral Stair");
                lodgeScene.stairFoot = stair != null ? stair.position : player.position;
                lodgeGO.transform.position = lodgeScene.stairFoot;
                spawnedObjects.Add(lodgeGO);
                break;
            }
            case "lab_finale":
            {
                // Only while the finale is waiting.
                if (!LabFinale.Waiting) break;
                GameObject finaleGO = new GameObject("LabFinale");
                LabFinale finale = finaleGO.AddComponent<LabFinale>();
                finale.player = player;
                finaleGO.transform.position = player != null ? player.position : Vector3.zero;
                spawnedObjects.Add(finaleGO);
                break;
            }
            case "marrow_cleft":
            {
                // Only once brinebrute_settled is set.
                if (!GameFlags.IsSet("brinebrute_settled")) break;
                GameObject cleftGO = new GameObject("MarrowCleft");
                MarrowCleft cleft = cleftGO.AddComponent<MarrowCleft>();
                cleft.player = player;
                Transform fissure = ResolveNamedTarget("The Split in the Marrow Face");
                cleftGO.transform.position = fissure != null ? fissure.position
                    : (player != null ? player.position : Vector3.zero);
                spawnedObjects.Add(cleftGO);
                break;
            }
            case "stone_guardian":
            {
                GameObject guardianGO = new GameObject("StoneGuardian");
                StoneGuardian guardian = guardianGO.AddComponent<StoneGuardian>();
                guardian.player = player;
                guardianGO.transform.position = player != null ? player.position : Vector3.zero;
                spawnedObjects.Add(guardianGO);
                break;
            }
            case "deep_guardian":
            {
                GameObject deepGO = new GameObject("DeepGuardian");
                DeepGuardian deep = deepGO.AddComponent<DeepGuardian>();
                deep.player = player;
                deepGO.transform.position = player != null ? player.position : Vector3.zero;
                spawnedObjects.Add(deepGO);
                break;
            }
            case "vent_guardian":
            {
                GameObject ventGO = new GameObject("VentGuardian");
                VentGuardian vent = ventGO.AddComponent<VentGuardian>();
                vent.player = player;
                ventGO.transform.position = player != null ? player.position : Vector3.zero;
                spawnedObjects.Add(ventGO);
                break;
            }
            // This case makes no GameObject, so ClearRoom has nothing of it to remove.
            case "harmony_lodge_cells":
                HarmonyLodge.DrawOnce();
                HarmonyLodge.Watch();
                break;
            case "static_hut_reward":
            {
                GameObject hutGO = new GameObject("HutReward");
                StaticHutReward reward = hutGO.AddComponent<StaticHutReward>();
                reward.player = player;
                reward.speaker = ResolveNamedTarget("The Man in the Hut");
                hutGO.transform.position = reward.speaker != null ? reward.speaker.position : player.position;
                spawnedObjects.Add(hutGO);
                break;
            }
            default:
                // An unknown scene name is only logged. The rest of the room is unaffected.
                Debug.LogWarning("Room " + data.id + " asks for a room scene called '" + data.roomScene
                    + "', and there is no such thing.");
                break;
        }
    }

    // The marsh companion walks along into this room when she is following and the room allows her.
    void BuildCompanion(RoomData data)
    {
        // Both conditions are checked on every build, and a companion already placed this room is
        // not duplicated.
        if (!MarshCompanion.Following || !MarshCompanion.AllowedIn(data.id)) return;
        PlaceCompanion();
    }

    // Places the companion mid-room, without a reload, once she is following.
    public void PlaceCompanionNow()
    {
        // Unlike BuildCompanion, this does not consult AllowedIn.
        if (!MarshCompanion.Following) return;
        PlaceCompanion();
    }

    // ...and the live counterpart that takes her out of the room again.
    public void RemoveCompanionNow()
    {
        // Unregisters the companion before destroying it, so no lookup finds the dying object
        // later in the frame.
        if (companionObject == null) return;
        spawnedObjects.Remove(companionObject);
        namedTargets.Remove("Tibb's Twigstalk");
        Destroy(companionObject);
        companionObject = null;
    }

    // The companion placed in the current room, or null when she is not here.
    GameObject companionObject;

    /// <summary>
    /// The guard keeps a single companion per room. ClearRoom resets the reference so the next room
    /// can place her again.
    /// </summary>
    void PlaceCompanion()
    {
        if (companionObject != null) return;
        companionObject = MarshCompanion.Spawn(player);
        // The companion cries every 6 to 9 seconds, starting after a 1-second delay.
        AttachIdleBeacon(companionObject, LoadWhispCryClips("twigstalk_cry"), 6f, 9f, 1f);
        spawnedObjects.Add(companionObject);
        // Registered under the same literal name RemoveCompanionNow unregisters, so the two
        // strings must match.
        namedTargets["Tibb's Twigstalk"] = companionObject.transform;
        SpokenName.Give(companionObject, null, "Tibb's Twigstalk");
    }

    void BuildStarterCeremony(RoomData data)
    {
        // The ceremony runs after the NPCs, so the named NPC it looks up can already be resolved.
        // It is null if no such NPC stands.
        if (!data.starterCeremony) return;

        GameObject ceremonyGO = new GameObject("StarterCeremony");
        StarterCeremony ceremony = ceremonyGO.AddComponent<StarterCeremony>();
        ceremony.levelLoader = this;
        ceremony.player = player;
        ceremony.professor = ResolveNamedTarget("Professor Whisperous");
        ceremony.footstepClips = LoadFootstepClips(data.footstepType);
        spawnedObjects.Add(ceremonyGO);
    }

    // Sets up the rival route encounter in rooms that declare one.
    void BuildRivalRouteEncounter(RoomData data)
    {
        // Declared by a boolean in the room JSON. The encounter gets the room's footsteps and this
        // loader.
        if (!data.rivalRouteEncounter) return;

        GameObject encounterGO = new GameObject("RivalRouteEncounter");
        RivalRouteEncounter encounter = encounterGO.AddComponent<RivalRouteEncounter>();
        encounter.levelLoader = this;
        encounter.player = player;
        encounter.footstepClips = LoadFootstepClips(data.footstepType);
        spawnedObjects.Add(encounterGO);
    }

    // A Whisp without a cry name stays silent; a named cry missing from Resources/Whisps gets a
    // placeholder tone.
    AudioClip[] LoadWhispCryClips(string clipName)
    {
        // Returns a one-element array so it fits AttachIdleBeacon's clip list.
        if (string.IsNullOrEmpty(clipName)) return null;

        AudioClip clip = Resources.Load<AudioClip>("Whisps/" + clipName);
        if (clip == null)
        {
            Debug.Log("No Whisp cry '" + clipName + "' in Resources/Whisps -- using a placeholder cry.");
            clip = ToneGenerator.CreateSweptTone("WhispCryPlaceholder_" + clipName, 700f, 1100f, 0.25f, 0.4f);
        }
        return new[] { clip };
    }

    /// <summary>
    /// Shared by room doors and building doors. It makes a 2 x 2.2 x 1 cube, turns its collider
    /// into a trigger, configures the Door and adds an idle beacon.
    /// </summary>
    Transform CreateDoor(string objectName, Vector3 position, string targetMap, string targetSpawnPoint, string requiresFlag, AudioClip doorSound, string crossingLine = null, string lockedLine = null)
    {
        GameObject doorGO = GameObject.CreatePrimitive(PrimitiveType.Cube);
        doorGO.name = objectName;
        doorGO.transform.position = position;
        // The Cube primitive guarantees the BoxCollider fetched next.
        doorGO.transform.localScale = new Vector3(2f, 2.2f, 1f);

        // A door is a trigger volume the player walks into (changing maps), not a solid wall.
        doorGO.GetComponent<BoxCollider>().isTrigger = true;

        Door doorComponent = doorGO.AddComponent<Door>();
        doorComponent.crossingLine = crossingLine;
        doorComponent.targetMap = targetMap;
        doorComponent.targetSpawnPoint = targetSpawnPoint;
        doorComponent.requiresFlag = requiresFlag;
        doorComponent.lockedLine = lockedLine;
        doorComponent.openClip = doorSound;

        // The door's sound also serves as its idle beacon.
        AttachIdleBeacon(doorGO, new[] { doorSound }, 0f, 0f, 0f);

        spawnedObjects.Add(doorGO);
        return doorGO.transform;
    }

    void PositionPlayerAtSpawn(RoomData data, string spawnPointId)
    {
        // A room with no spawnPoints array leaves the player where they are.
        if (player == null || data.spawnPoints == null) return;

        // For spawn points "north" and "gate", asking for "gate" picks the second. An id that
        // matches none picks "north", the first.
        SpawnPointData chosenPoint = Array.Find(data.spawnPoints, s => s.id == spawnPointId);
        if (chosenPoint == null && data.spawnPoints.Length > 0)
        {
            chosenPoint = data.spawnPoints[0];
        }

        // Reached only when the spawn array is empty.
        if (chosenPoint == null) return;

        PositionPlayerAt(chosenPoint.position.ToVector3(), chosenPoint.facing);
    }

    void PositionPlayerAt(Vector3 position, float facing)
    {
        if (player == null) return;

        // Temporarily disable the player's CharacterController so the teleport isn't fought by it.
        CharacterController controller = player.GetComponent<CharacterController>();
        if (controller != null) controller.enabled = false;

        player.position = position;
        // Replaces the whole rotation with a pure yaw, so any pitch or roll the player had is
        // dropped.
        player.rotation = Quaternion.Euler(0f, facing, 0f);

        if (controller != null) controller.enabled = true;
    }

    /// <summary>
    /// Paths come first, then zones, in declaration order. FootstepAudio receives them in that
    /// order.
    /// </summary>
    List<FootstepSurface> BuildFootstepSurfaces(RoomData data)
    {
        List<FootstepSurface> surfaces = new List<FootstepSurface>();

        if (data.footstepPaths != null)
        {
            foreach (FootstepPathData pathData in data.footstepPaths)
            {
                // A path needs at least two points to form a segment. Shorter paths are logged and
                // dropped.
                if (pathData.points == null || pathData.points.Length < 2)
                {
                    Debug.Log("Footstep path '" + pathData.footstepType + "' in " + data.id + " has fewer than two points -- skipped.");
                    continue;
                }

                Vector3[] worldPoints = new Vector3[pathData.points.Length];
                for (int i = 0; i < pathData.points.Length; i++)
                {
                    worldPoints[i] = pathData.points[i].ToVector3();
                }

                // A path without a positive width is treated as 3 wide.
                surfaces.Add(new FootstepSurface
                {
                    name = pathData.footstepType,
                    clips = LoadFootstepClips(pathData.footstepType),
                    points = worldPoints,
                    width = pathData.width > 0f ? pathData.width : 3f
                });
            }
        }

        if (data.footstepZones != null)
        {
            foreach (FootstepZoneData zoneData in data.footstepZones)
            {
                // Zones take their width and depth as given, 0 included. A missing centre becomes
                // the origin.
                surfaces.Add(new FootstepSurface
                {
                    name = zoneData.footstepType,
                    clips = LoadFootstepClips(zoneData.footstepType),
                    centre = zoneData.centre != null ? zoneData.centre.ToVector3() : Vector3.zero,
                    sizeX = zoneData.width,
                    sizeZ = zoneData.depth
                });
            }
        }

        return surfaces;
    }

    // On arrival, start the room's named travel guide and any conditional guide that applies.
    void StartTravelGuide(RoomData data)
    {
        // The room's named guide starts before the conditional guide, which yields if TravelGuide
        // reports itself busy.
        TravelGuide.OnArrival(data.travelGuide, this, player);
        StartConditionalGuide();
        // ...then adjust the area's difficulty for the current state of the story.
        AreaDifficulty.OnRoomLoaded(data, this);
        // The compass speaks instead of the room's objective whenever it returns true.
        if (!PointTheCompass(data)) ObjectiveVoice.OnRoomLoaded(GetCurrentStoryObjective(), this);
    }

    // THE STORY COMPASS: when the current story stage lies in another room, point the way towards it
    // (the next door on the way, or a flight by Heliwatch when the way is long or there is no door)
    // instead of voicing this room's objective. Returns false where the room's own objective should
    // speak: no objective here, an objective that is no door, or one that already leads the same way.
    bool PointTheCompass(RoomData data)
    {
        // The compass runs only in rooms that declare story objectives and only with auto
        // navigation on.
        if (data == null || data.storyObjectives == null || data.storyObjectives.Length == 0) return false;
        if (!AudioSettings.AutoNavigationTarget) return false;
        StoryCompass.Stage stage;
        if (!StoryCompass.TryCurrent(out stage)) return false;
        // If the current stage is this very room, this room's own objective speaks.
        if (data.id == stage.room) return false;

        StoryObjectiveData objective = GetCurrentStoryObjective();
        DoorData objectiveDoor = objective != null ? ObjectiveDoor(data, objective) : null;
        // When an objective applies but does not target a door, the room's objective wins. When no
        // objective applies at all, objectiveDoor is null and the compass carries on.
        if (objective != null && objectiveDoor == null) return false;

        int hops;
        // hops is filled by the call and is meaningful only when doorName is non-empty.
        string doorName = StoryCompass.FirstDoorTowards(data.id, stage.room, out hops);
        // Four hops or fewer through a door walk; anything else flies where it can.
        string townName = !string.IsNullOrEmpty(doorName) && hops <= 4 ? null
            : StoryCompass.FlyableTown(stage, data.id);
        // Example: with a door found 3 hops away, townName stays null and the player walks. At 5
        // hops, or with no door, FlyableTown is asked, and a non-empty answer means flying.
        bool flying = !string.IsNullOrEmpty(townName);
        if (objectiveDoor != null)
        {
            // If the objective's door leads to the same next room as the compass door, or to the
            // town being flown to, the objective already points the right way and speaks itself.
            if (!string.IsNullOrEmpty(doorName) && objectiveDoor.targetMap == NextRoomThrough(data, doorName)) return false;
            if (flying && objectiveDoor.targetMap == townName) return false;
        }
        Transform pointed = null;
        // When flying, or when the compass door was never registered, pointed stays null and the
        // nav target set by BuildRoom is left alone.
        if (!flying && !string.IsNullOrEmpty(doorName)) pointed = ResolveNamedTarget(doorName);
        if (pointed != null)
        {
            if (navigationAssist != null) navigationAssist.target = pointed;
            SetActiveBeaconTarget(pointed);
            Debug.Log("Compass in " + data.id + ": " + stage.room + " via " + pointed.name + ".");
        }
        else Debug.Log("Compass in " + data.id + ": " + stage.room + (flying
            ? " by Heliwatch." : ", no way through from here."));
        ObjectiveVoice.OnCompass(stage.line, townName, pointed != null, this);
        // Returns true even when nothing was pointed at, so ObjectiveVoice.OnRoomLoaded is still
        // skipped.
        return true;
    }

    // The door the current objective targets, or null when there is no objective, when it excludes
    // flags, or when its target is no door of this room.
    static DoorData ObjectiveDoor(RoomData data, StoryObjectiveData objective)
    {
        // The null check repeats the caller's guard, so the method also holds on its own.
        if (objective == null) return null;
        if (!string.IsNullOrEmpty(objective.excludesFlag) || (objective.excludesFlags != null && objective.excludesFlags.Length > 0))
            return null; // an excluding objective is the room's furniture, not a destination to drag the player back to
        return DoorNamed(data, objective.targetName);
    }

    // Where a room's named door leads (DoorData's targetMap next to its name), for the guide's
    // reachability test; null when there is no such door.
    static string NextRoomThrough(RoomData data, string doorName)
    {
        // Building portals resolve too, through DoorNamed's synthesised entry.
        DoorData door = DoorNamed(data, doorName);
        return door == null ? null : door.targetMap;
    }

    // A room's declared door, by its name field, from either list. Null when there is none.
    static DoorData DoorNamed(RoomData data, string name)
    {
        // Doors are searched before buildings, so a door and a building with the same name resolve
        // to the door.
        if (data == null || string.IsNullOrEmpty(name)) return null;
        if (data.doors != null)
            foreach (DoorData d in data.doors)
                if (d != null && d.name == name) return d;
        if (data.buildings != null)
            foreach (BuildingData b in data.buildings)
                if (b != null && b.name == name)
                    // A building's portal counts as a door the same way.
                    return new DoorData { name = b.name, targetMap = b.targetMap };
        return null;
    }

    // The first conditional guide declared for this room whose flag condition now holds speaks once,
    // unless a guide is already speaking.
    void StartConditionalGuide()
    {
        // Also called from HandleFlagsChanged, so it is re-tested after every flag change, not
        // only on arrival.
        if (currentData == null || currentData.guides == null) return;
        if (TravelGuide.Busy) return; // a guide is already speaking

        foreach (GuideEntryData g in currentData.guides)
        {
            // Unnamed guide entries and null entries are skipped.
            if (g == null || string.IsNullOrEmpty(g.name)) continue;
            if (!string.IsNullOrEmpty(g.requiresFlag) && !GameFlags.IsSet(g.requiresFlag)) continue;
            if (!string.IsNullOrEmpty(g.excludesFlag) && GameFlags.IsSet(g.excludesFlag)) continue;
            TravelGuide.OnArrival(g.name, this, player);
            return;
        }
    }

    // Attaches an idle beacon to the NPC/door/Whisp so it sounds like a living thing rather than
    // a frozen point. The clips array is assigned directly, so every authored idle sound is used.
    IdleBeacon AttachIdleBeacon(GameObject go, AudioClip[] clips, float intervalMin = 0f, float intervalMax = 0f, float startDelay = 0f, float audibleRange = 0f)
    {
        // Returns null without touching the object when there is nothing to play. The NPC's
        // idleBeacon is then null.
        if (clips == null || clips.Length == 0) return null;
        GameObject beaconGO = new GameObject("IdleBeacon");
        // A child object keeps the beacon's AudioSource separate from any audio already on the
        // parent. It also moves with the parent and is destroyed with it.
        beaconGO.transform.SetParent(go.transform, false);
        beaconGO.AddComponent<AudioSource>().playOnAwake = false;
        beaconGO.AddComponent<AudioLowPassFilter>();
        IdleBeacon beacon = beaconGO.AddComponent<IdleBeacon>();
        beacon.player = player;
        beacon.clips = clips;
        beacon.startDelay = startDelay;
        // Both bounds must be positive to replace the beacon's defaults. An authored min of 2 with
        // a max of 0 is ignored entirely.
        if (intervalMin > 0f && intervalMax > 0f)
        {
            beacon.minPulseInterval = intervalMin;
            beacon.maxPulseInterval = intervalMax;
        }
        // Called even with 0.
        beacon.SetAudibleRange(audibleRange);
        return beacon;
    }

    // Attaches the encounter component named by an NpcData.encounter string. The footsteps ride on
    // the room's footstep clips, the same way the starter ceremony's Professor is wired.
    void AttachEncounter(GameObject npcObj, NpcData npcData, RoomData data)
    {
        // Loaded once up front and shared by every case that needs footsteps, even when the chosen
        // case uses none.
        AudioClip[] footsteps = LoadFootstepClips(data.footstepType);
        switch (npcData.encounter)
        {
            case "rival_polino_hospital":
                RivalPolinoHospital hospital = npcObj.AddComponent<RivalPolinoHospital>();
                hospital.player = player;
                hospital.footstepClips = footsteps;
                break;
            case "polino_cavern_walk":
                PolinoCavernWalk walk = npcObj.AddComponent<PolinoCavernWalk>();
                walk.player = player;
                walk.footstepClips = footsteps;
                // The walk point comes from a prop in the JSON, not from a live object.
                walk.cavernGate = ResolveEncounterPoint(data, "Cavern Mouth", npcData.position.ToVector3());
                break;
            case "lodge_rival":
                LodgeRival rival = npcObj.AddComponent<LodgeRival>();
                rival.player = player;
                rival.footstepClips = footsteps;
                break;
            case "harmony_gate":
                npcObj.AddComponent<HarmonyGateEncounter>().player = player;
                break;
            case "harmony_lieutenant":
            {
                HarmonyLieutenant lieutenant = npcObj.AddComponent<HarmonyLieutenant>();
                lieutenant.footstepClips = footsteps;
                // Like departsAfterDialogue, this uses the first declared door, or the NPC's own
                // spot when the room lists no doors.
                lieutenant.departurePoint = (data.doors != null && data.doors.Length > 0)
                    ? data.doors[0].position.ToVector3() : npcData.position.ToVector3();
                break;
            }
            case "whisker_constable":
                npcObj.AddComponent<WhiskerConstable>();
                break;
            case "tavern_guest":
                TavernGuest guest = npcObj.AddComponent<TavernGuest>();
                guest.guestName = npcData.name;
                break;
            case "whisker_back_room":
            {
                WhiskerBackRoom backRoom = npcObj.AddComponent<WhiskerBackRoom>();
                backRoom.footstepClips = footsteps;
                backRoom.departurePoint = (data.doors != null && data.doors.Length > 0)
                    ? data.doors[0].position.ToVector3() : npcData.position.ToVector3();
                break;
            }
            case "cavern_visitor":
                npcObj.AddComponent<CavernVisitorGreeting>().player = player;
                break;
            case "whisp_renamer":
            {
                WhispRenamer renamer = npcObj.AddComponent<WhispRenamer>();
                renamer.speakerName = npcData.name;
                renamer.greetingClip = npcData.dialogueClip;
                // Each spoken override is applied only when non-empty, so the component's own
                // default lines survive omitted JSON fields. The clips are assigned even when
                // null.
                if (!string.IsNullOrEmpty(npcData.spokenFallback)) renamer.introLine = npcData.spokenFallback;
                renamer.emptyClip = npcData.renamerEmptyClip;
                if (!string.IsNullOrEmpty(npcData.renamerEmptySpoken)) renamer.emptyLine = npcData.renamerEmptySpoken;
                renamer.askClip = npcData.renamerAskClip;
                if (!string.IsNullOrEmpty(npcData.renamerAskSpoken)) renamer.askLine = npcData.renamerAskSpoken;
                renamer.doneClip = npcData.renamerDoneClip;
                if (!string.IsNullOrEmpty(npcData.renamerDoneSpoken)) renamer.doneLine = npcData.renamerDoneSpoken;
                renamer.revertClip = npcData.renamerRevertClip;
                if (!string.IsNullOrEmpty(npcData.renamerRevertSpoken)) renamer.revertLine = npcData.renamerRevertSpoken;
                renamer.farewellClip = npcData.renamerFarewellClip;
                if (!string.IsNullOrEmpty(npcData.renamerFarewellSpoken)) renamer.farewellLine = npcData.renamerFarewellSpoken;
                break;
            }
            case "whisp_breeder":
            {
                WhispBreeder breeder = npcObj.AddComponent<WhispBreeder>();
                breeder.speakerName = npcData.name;
                breeder.greetingClip = npcData.dialogueClip;
                // Uses the same pattern as the renamer: clips always copied, lines only when
                // authored.
                if (!string.IsNullOrEmpty(npcData.spokenFallback)) breeder.introLine = npcData.spokenFallback;
                breeder.emptyClip = npcData.breederEmptyClip;
                if (!string.IsNullOrEmpty(npcData.breederEmptySpoken)) breeder.emptyLine = npcData.breederEmptySpoken;
                breeder.farewellClip = npcData.breederFarewellClip;
                if (!string.IsNullOrEmpty(npcData.breederFarewellSpoken)) breeder.farewellLine = npcData.breederFarewellSpoken;
                breeder.confirmClip = npcData.breederConfirmClip;
                if (!string.IsNullOrEmpty(npcData.breederConfirmSpoken)) breeder.confirmLine = npcData.breederConfirmSpoken;
                breeder.shortClip = npcData.breederShortClip;
                if (!string.IsNullOrEmpty(npcData.breederShortSpoken)) breeder.shortLine = npcData.breederShortSpoken;
                breeder.youngClip = npcData.breederYoungClip;
                if (!string.IsNullOrEmpty(npcData.breederYoungSpoken)) breeder.youngLine = npcData.breederYoungSpoken;
                breeder.youngStoredClip = npcData.breederYoungStoredClip;
                if (!string.IsNullOrEmpty(npcData.breederYoungStoredSpoken)) breeder.youngStoredLine = npcData.breederYoungStoredSpoken;
                breeder.nameClip = npcData.breederNameClip;
                if (!string.IsNullOrEmpty(npcData.breederNameSpoken)) breeder.nameLine = npcData.breederNameSpoken;
                breeder.legendaryClip = npcData.breederLegendaryClip;
                if (!string.IsNullOrEmpty(npcData.breederLegendarySpoken)) breeder.legendaryLine = npcData.breederLegendarySpoken;
                break;
            }
            case "move_tutor":
                MoveTutorNpc tutor = npcObj.AddComponent<MoveTutorNpc>();
                tutor.tutorName = npcData.name;
                tutor.greetingClip = npcData.dialogueClip;
                tutor.greetingLine = npcData.spokenFallback;
                break;
            case "rival_cairnfell":
                RivalCairnfellHotel cairnfell = npcObj.AddComponent<RivalCairnfellHotel>();
                cairnfell.player = player;
                cairnfell.footstepClips = footsteps;
                break;
            case "harmony_sentry":
            // Both encounter names build the same ProximityTrainer. The trainer's win flag becomes
            // its beatenFlag.
            case "proximity_trainer":
            {
                ProximityTrainer sentry = npcObj.AddComponent<ProximityTrainer>();
                sentry.player = player;
                sentry.sentryName = npcData.name;
                sentry.party = npcData.trainerParty;
                sentry.prizeCredits = Mathf.Max(0, npcData.trainerPrizeCredits);
                sentry.challengeClip = npcData.trainerChallengeClip;
                sentry.winClip = npcData.trainerWinClip;
                sentry.loseClip = npcData.trainerLoseClip;
                sentry.challengeLine = npcData.trainerChallengeLine;
                sentry.winLine = npcData.trainerWinLine;
                sentry.loseLine = npcData.trainerLoseLine;
                sentry.beatenFlag = npcData.trainerSetsFlagOnWin;
                if (!string.IsNullOrEmpty(npcData.trainerBattleMusic)) sentry.battleMusic = npcData.trainerBattleMusic;
                break;
            }
            case "hyperdormia_lieutenant":
            {
                HyperdormiaLieutenant lieutenant = npcObj.AddComponent<HyperdormiaLieutenant>();
                lieutenant.player = player;
                lieutenant.footstepClips = footsteps;
                // The doorway is the first declared door's position, with the NPC's own position
                // when there is none.
                lieutenant.doorway = (data.doors != null && data.doors.Length > 0)
                    ? data.doors[0].position.ToVector3() : npcData.position.ToVector3();
                lieutenant.party = npcData.trainerParty;
                lieutenant.prizeCredits = Mathf.Max(0, npcData.trainerPrizeCredits);
                lieutenant.healingVials = Mathf.Max(0, npcData.trainerHealingVials);
                lieutenant.fightsSmart = npcData.trainerFightsSmart;
                if (!string.IsNullOrEmpty(npcData.trainerBattleMusic)) lieutenant.battleMusic = npcData.trainerBattleMusic;
                break;
            }
            case "tidegate_master":
            {
                TidegateMaster master = npcObj.AddComponent<TidegateMaster>();
                master.player = player;
                master.footstepClips = footsteps;
                master.gangway = ResolveEncounterPoint(data, "The Gangway", npcData.position.ToVector3());
                break;
            }
            case "trenchmoor_boy":
                npcObj.AddComponent<TrenchmoorBoy>().player = player;
                break;
            case "swamp_twigstalk":
                npcObj.AddComponent<SwampTwigstalk>().player = player;
                break;
            case "scorch_master":
            {
                ScorchMaster scorchMaster = npcObj.AddComponent<ScorchMaster>();
                scorchMaster.player = player;
                scorchMaster.footstepClips = footsteps;
                break;
            }
            case "ferry_captain":
            {
                // Outbound when the ferry heads for the island beach; back otherwise.
                CaptainFlinch captain = npcObj.AddComponent<CaptainFlinch>();
                captain.player = player;
                captain.targetMap = npcData.ferryTargetMap;
                captain.targetSpawnPoint = npcData.ferryTargetSpawnPoint;
                // Exactly "sunlaid_beach" makes the trip outbound. Every other target map counts
                // as the return trip and is announced with the other destination name.
                captain.outbound = npcData.ferryTargetMap == "sunlaid_beach";
                captain.destinationSpoken = captain.outbound ? "Sunlaid Beach" : "Whisker Bay";
                // A landing walk of exactly (0, 0, 0) counts as unset and keeps the component's
                // default.
                if (npcData.ferryLandingWalk != null && npcData.ferryLandingWalk.ToVector3() != Vector3.zero)
                    captain.landingWalk = npcData.ferryLandingWalk.ToVector3();
                break;
            }
            case "rival_polino_farewell":
                RivalPolinoFarewell farewell = npcObj.AddComponent<RivalPolinoFarewell>();
                farewell.player = player;
                farewell.footstepClips = footsteps;
                break;
            default:
                Debug.LogWarning("Room " + data.id + " asks for unknown encounter '" + npcData.encounter
                    + "' on " + npcData.name + ".");
                break;
        }
    }

    // Reads a declared waypoint from the room's own props (e.g. the Cavern Mouth), by name; the
    // fallback (the NPC's own position) is used when no prop carries that name.
    Vector3 ResolveEncounterPoint(RoomData data, string propName, Vector3 fallback)
    {
        // Reads the room's JSON props rather than live objects, so a point still resolves when its
        // prop is hidden by flags. The first matching name with a position wins.
        if (data.props != null)
        {
            foreach (PropData p in data.props)
            {
                if (p != null && p.name == propName && p.position != null)
                    return p.position.ToVector3();
            }
        }
        // The fallback is logged as a warning so an authoring mismatch in the prop name shows in
        // the console.
        Debug.LogWarning("Room " + data.id + " has no prop called '" + propName + "' to walk to.");
        return fallback;
    }

    // The area's music (Resources/Music/<name>), played on entry. Null names, and names with no
    // audio -> silence.
    AudioClip LoadMusic(string clipName)
    {
        // A null clip is returned both for an empty name and for a missing resource.
        if (string.IsNullOrEmpty(clipName)) return null;
        AudioClip clip = Resources.Load<AudioClip>("Music/" + clipName);
        if (clip == null) Debug.Log("No area music '" + clipName + "' in Resources/Music -- this area stays quiet.");
        return clip;
    }

    // A prop without an idle sound name stays silent; a named sound missing from Resources/Props
    // gets a placeholder pulse.
    AudioClip[] LoadPropIdleClips(string clipName)
    {
        if (string.IsNullOrEmpty(clipName)) return null;
        // Unlike NPC idle sounds, this is a plain Resources.Load with no language lookup.
        AudioClip clip = Resources.Load<AudioClip>("Props/" + clipName);
        if (clip == null)
        {
            Debug.Log("No prop idle sound '" + clipName + "' in Resources/Props -- using a placeholder pulse.");
            clip = ToneGenerator.CreateTone("PropIdlePlaceholder_" + clipName, 330f, 0.35f, 0.3f);
        }
        return new[] { clip };
    }

    // NPC idle beacons may declare several sounds; every one is played, so an NPC can fidget, yawn
    // and sigh. Missing clips fall back to their own placeholder tone, like the single-sound beacons.
    AudioClip[] LoadNpcIdleClips(string[] clipNames)
    {
        if (clipNames == null || clipNames.Length == 0) return null;
        System.Collections.Generic.List<AudioClip> clips = new System.Collections.Generic.List<AudioClip>();
        for (int i = 0; i < clipNames.Length; i++)
        {
            string n = clipNames[i];
            // The clip in the player's own language, else the English one.
            AudioClip clip = SceneDialogue.EigenTaal("Npc", n) ?? SceneDialogue.Engels("Npc", n);
            if (clip == null)
            {
                Debug.Log("No NPC idle sound '" + n + "' in Resources/Npc -- using a placeholder call.");
                // The first two numeric arguments rise by 40 per index. Index 0 passes 260 and
                // 200, and index 1 passes 300 and 240, so each missing clip in a list gets
                // different placeholder settings.
                clip = ToneGenerator.CreateSweptTone("NpcIdlePlaceholder_" + n, 260f + i * 40f, 200f + i * 40f, 0.45f, 0.35f);
            }
            clips.Add(clip);
        }
        return clips.Count > 0 ? clips.ToArray() : null;
    }

    // Door sounds come from Resources/Doors; missing ones get a placeholder tone.
    AudioClip LoadDoorSound(string clipName = null)
    {
        // No name means the default door_creak resource. A named door sound is looked up under its
        // own name.
        bool usingDefault = string.IsNullOrEmpty(clipName);
        string resourceName = usingDefault ? "door_creak" : clipName;
        AudioClip clip = Resources.Load<AudioClip>("Doors/" + resourceName);
        if (clip != null) return clip;

        // A named sound that does not exist yet gets a neutral placeholder rather than a creak.
        if (usingDefault)
        {
            Debug.Log("No door_creak audio in Resources/Doors -- using a placeholder creak.");
            return ToneGenerator.CreateSweptTone("DoorCreakPlaceholder", 900f, 300f, 0.35f, 0.4f);
        }
        Debug.Log("No '" + clipName + "' audio in Resources/Doors -- using a neutral placeholder, not a door creak.");
        return ToneGenerator.CreateSweptTone("CrossingPlaceholder_" + clipName, 300f, 600f, 0.5f, 0.3f);
    }

    AudioClip[] LoadFootstepClips(string footstepType)
    {
        // LoadAll takes every clip in the type's folder, so a footstep type can have several
        // variants.
        AudioClip[] clips = Resources.LoadAll<AudioClip>("Footsteps/" + footstepType);
        if (clips != null && clips.Length > 0) return clips;

        // The Generic folder is the shared fallback before a synthesised noise burst is used.
        AudioClip[] generic = Resources.LoadAll<AudioClip>("Footsteps/Generic");
        if (generic != null && generic.Length > 0)
        {
            Debug.Log("No footstep audio for footstep type '" + footstepType + "' -- using generic footsteps.");
            return generic;
        }

        Debug.Log("No footstep audio available for footstep type '" + footstepType + "' -- using a placeholder.");
        return new[] { ToneGenerator.CreateNoiseBurst("FootstepPlaceholder", 0.12f, 0.4f, 0.35f) };
    }

    AudioClip LoadWallBumpClip(string wallType)
    {
        // Called once per room and once per building, so a missing clip is replaced with a fresh
        // placeholder tone on each call.
        AudioClip clip = Resources.Load<AudioClip>("Walls/" + wallType);
        if (clip == null)
        {
            Debug.Log("No wall bump audio for wall type '" + wallType + "' -- using a placeholder thud.");
            clip = ToneGenerator.CreateTone("WallBumpPlaceholder", 110f, 0.1f, 0.5f);
        }
        return clip;
    }
}
