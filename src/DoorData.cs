using UnityEngine;

/// <summary>
/// A doorway between maps. When left out of the file, requiresLicense and blockedWhileTournament
/// read false.
/// </summary>
[System.Serializable]
public class DoorData
{
    public Vector3Data position;
    public string targetMap;
    public string targetSpawnPoint;

    public string requiresFlag;

    // Shut once this is set.
    public string blockedIfFlag;
    public string blockedLine;
    public string blockedVoice;

    public bool blockedWhileTournament;

    public string lockedLine;
    public string lockedVoice;

    // A wall that becomes a doorway once this flag is set.
    public string hiddenUntilFlag;

    public string lockedSetsFlag;

    public string name;
    public string spokenName;
    public string sound;

    // What the player hears as they step through the doorway.
    public string crossingLine;

    public string requiresCode;

    public string codeOpensFlag;

    public bool requiresLicense;
    public string licenseVoice;
    public string licenseLine;
}
