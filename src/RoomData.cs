/*
 * Holds one room as read from level data: its size, footstep surfaces and spawn points, everything
 * placed in it (props, people, doors, Whisps, buildings and hazards), plus entry flags, scene and
 * music.
 */
using UnityEngine;

[System.Serializable]
public class RoomData
{
    public string id;
    public string displayName;
    public float width;
    public float depth;
    public string footstepType;
    public FootstepPathData[] footstepPaths;
    public FootstepZoneData[] footstepZones;

    public string wallType;
    public SpawnPointData[] spawnPoints;
    public PropData[] props;
    public NpcData[] npcs;
    public DoorData[] doors;
    public WhispData[] whisps;

    public bool starterCeremony;

    /// <summary>
    /// Marks this room for the rival battle on the route.
    /// </summary>
    public bool rivalRouteEncounter;
    public BuildingData[] buildings;
    public BeaconEntryData[] beacons;
    public StoryObjectiveData[] storyObjectives;

    public BarrierData[] barriers;

    public FirePitData[] firePits;

    public PoisonStreamData[] poisonStreams;

    // The room's own noise -- a dripping cave, a waterfall in a canyon.
    public AmbientLoopData[] ambientLoops;

    /// <summary>
    /// Ice and air lanes share the DriftLaneData shape and are kept in separate arrays.
    /// </summary>
    public DriftLaneData[] iceLanes;
    public DriftLaneData[] airLanes;

    public string travelGuide;
    public GuideEntryData[] guides;
    public string visitedFlag;
    /// <summary>
    /// Flags listed here are cleared whenever the room is entered.
    /// </summary>
    public string[] clearsFlagsOnEnter;

    // True for an indoor room.
    public bool indoors;

    public string roomScene;

    // This room's music.
    public string music;
}
