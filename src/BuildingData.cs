using UnityEngine;

/// <summary>
/// A building seen from outside: a width by depth footprint around position, with a door on
/// doorSide leading to targetMap and targetSpawnPoint.
/// </summary>
[System.Serializable]
public class BuildingData
{
    public string name;

    // What to call it aloud, where that is not how "name" reads -- see
    // NpcData.spokenName.
    public string spokenName;

    public Vector3Data position;
    public float width;
    public float depth;
    public string wallType;
    public string doorSide;
    public string targetMap;
    public string targetSpawnPoint;
    public string requiresFlag;
    public string lockedLine;
    public string lockedVoice;
}

[System.Serializable]
public class BeaconEntryData
{
    public string label;
    public string targetName;

    // Empty, or a flag that must be set.
    public string requiresFlag;

    // The mirror image: unmarked while this holds, marked once it falls.
    public string excludesFlag;
}

/// <summary>
/// Uses the same requires and excludes pair as BeaconEntryData.
/// </summary>
[System.Serializable]
public class GuideEntryData
{
    public string name;
    public string requiresFlag;
    public string excludesFlag;
}

/// <summary>
/// Each condition comes in two forms here, a single flag and an array of flags.
/// </summary>
[System.Serializable]
public class StoryObjectiveData
{
    public string label;
    public string targetName;
    public string requiresFlag;
    public string excludesFlag;
    public string[] requiresFlags;
    public string[] excludesFlags;
}

[System.Serializable]
public class BarrierData
{
    public string name;
    public Vector3Data position;
    public float width;
    public float depth;
    public float liveSeconds;
    public float downSeconds;
}

[System.Serializable]
public class FirePitData
{
    public string name;
    public Vector3Data position;
    public float width;
    public float depth;
}

[System.Serializable]
public class PoisonStreamData
{
    public string name;
    public Vector3Data position;
    public float width;
    public float depth;
    public string driedByFlag;
}

[System.Serializable]
public class AmbientLoopData
{
    public string sound;
    public bool everywhere;
    public Vector3Data position;
    public float fullRange;
    public float audibleRange;

    // A mix level -- 1 is the clip as recorded, less is quieter, more is
    // louder.
    public float volume;
}

/// <summary>
/// The shared shape for RoomData's iceLanes and airLanes.
/// </summary>
[System.Serializable]
public class DriftLaneData
{
    public string name;

    // Within this the lane carries you.
    public Vector3Data area;
    public float width;
    public float depth;

    public Vector3Data destination;
    public string destinationName;
    public string setsFlagOnRide;

    public string direction;
}
