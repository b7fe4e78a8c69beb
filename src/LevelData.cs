using UnityEngine;

/// <summary>
/// Plain fields so JsonUtility can read positions from level files. ToVector3 builds a new Vector3
/// on each call.
/// </summary>
[System.Serializable]
public class Vector3Data
{
    public float x;
    public float y;
    public float z;

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }
}

/// <summary>
/// One inventory or shop item. Fields a level file leaves out keep their defaults, so a missing
/// healAmount or price reads 0.
/// </summary>
[System.Serializable]
public class ItemData
{
    public string name;
    public int healAmount;
    public string curesStatus;
    public string description;
    public string category;
    public int price;
    public string readableText;
}

[System.Serializable]
public class PropData
{
    public string type;
    public string name;
    // What it is called aloud, where that is not how "name" reads. See
    // NpcData.spokenName.
    public string spokenName;
    public Vector3Data position;
    public string interactionType;
    public string spokenText;
    public ItemData[] items;

    // A sound this thing makes on its own while the player is in the room,
    // now and then rather than once.
    public string idleSound;
    /// <summary>
    /// idleIntervalMin and idleIntervalMax bound the gap between one idle sound and the next.
    /// </summary>
    public float idleIntervalMin;
    public float idleIntervalMax;
    public float audibleRange;

    // The credit value of a find.
    public int creditValue;

    // What to call the credits a find reports.
    public string creditItemName;

    // The flag that hides this prop.
    public string hiddenIfFlag;

    // The flag a prop sets when it is found or activated, for another prop
    // nearby to read.
    public string setsFlagNearby;
    /// <summary>
    /// The radius that goes with setsFlagNearby.
    /// </summary>
    public float nearbyRadius;

    // The flag a prop sets the one time the player uses it.
    public string setsFlagOnUse;

    // A doorway leading to another map.
    public string leadsToMap;
    public string leadsToSpawnPoint;

    public string driesStream;

    // How much of the floor the prop takes up on each side.
    public float sizeX;
    public float sizeZ;

    // Something the player can walk over.
    public bool passable;

    public string requiresFlag;

    // Flags that come off when the prop is used.
    public string[] clearsFlagsOnUse;

    public string requiresFlagForUse;
    public string refusedText;
    public string[] clearsFlagsOnRefusal;
}

/// <summary>
/// One member of a trainer's party as written in a level file.
/// </summary>
[System.Serializable]
public class TrainerWhispData
{
    public string species;
    public int level;

    // Resolved when asked for rather than baked into the level file.
    public const string RivalStarter = "$rival_starter";

    /// <summary>
    /// Returns species unchanged unless it equals RivalStarter exactly, case included. Then it asks
    /// RivalProgress for the form at this level on every call, so the answer follows the rival's
    /// current progress.
    /// </summary>
    public string SpeciesNow()
    {
        return species == RivalStarter ? RivalProgress.StarterFormAt(level) : species;
    }
}

/// <summary>
/// One record serves every kind of NPC: trainer, trader, ferry, shopkeeper, market agent, breeder
/// and renamer. Only the fields for the roles in use are filled in. The rest keep JsonUtility
/// defaults, so numbers are 0 and bools false.
/// </summary>
[System.Serializable]
public class NpcData
{
    public string name;

    // What a speech program is told to call this person aloud, where that is
    // not how "name" reads. Leave it empty for a name that is already spoken
    // the way "name" is written.
    public string spokenName;

    public Vector3Data position;

    public string dialogueClip;
    public string[] idleSounds;

    // How often the NPC makes their room noise, and how far it carries.
    public float idleIntervalMin;
    public float idleIntervalMax;
    public float audibleRange;

    public string setsFlagOnInteract;

    // What to say when their recorded line cannot be played.
    public string spokenFallback;

    public string stageDirection;

    // Once this flag is set they are gone from the world.
    public string hiddenIfFlag;
    public string requiresFlag;

    // They head out of sight once their line has been said.
    public bool departsAfterDialogue;

    public bool startsTutorialDemo;

    // Replaces dialogueClip and spokenFallback once this flag is set.
    public string moodFlag;
    public string dialogueClipAfter;
    public string spokenFallbackAfter;

    public string[] idleSoundsAfter;

    public string setsFlagOnInteractAfter;

    // Fighting this person.
    public string encounter;
    public string trainerId;
    public string trainerWhispSpecies; // one-Whisp shorthand, for the old data
    public int trainerWhispLevel;
    public TrainerWhispData[] trainerParty;
    public int trainerCooldownMinutes;
    public int trainerPrizeCredits;
    public string trainerChallengeClip;
    public string trainerWinClip;
    public string trainerLoseClip;
    public string trainerChallengeLine;
    public string trainerWinLine;
    public string trainerLoseLine;

    public string trainerChallengeClipAfter;
    public string trainerChallengeLineAfter;
    public int trainerHealingVials;
    public bool trainerFightsSmart;
    public string trainerAwardsStamp;
    public string trainerSetsFlagOnWin;
    public string[] trainerAlsoSetsFlagsOnWin;
    public string trainerBattleMusic;
    public string trainerBattleAmbience;

    public int cavernSection;

    public bool cooldownOnWinOnly;

    public string cavernNoteClip;
    public string cavernNoteLine;

    // Taking one item in exchange for another.
    public string wantsItemName;
    /// <summary>
    /// A whole ItemData, so the traded item carries its own price, healAmount and category.
    /// </summary>
    public ItemData tradeGivesItem;
    public string tradeClip;
    public string tradeSpoken;
    public string tradeSetsFlag;

    public string ferryTargetMap;
    public string ferryTargetSpawnPoint;
    public string ferryDetourMap;
    public string ferryDetourSpawnPoint;
    public Vector3Data ferryLandingWalk;

    // A shopkeeper. Leave the name empty for someone who is not one.
    public string shopName;
    public ItemData[] shopStock;
    public string shopIntroClip;
    public string shopFarewellClip;
    public string shopIntroLine;
    public string shopFarewellLine;
    public string shopIntroAgainClip;
    public string shopIntroAgainLine;

    public bool marketAgent;
    public string marketCloseClip;
    public string marketCloseSpoken;
    public string marketPvpClip;
    public string marketPvpSpoken;

    // The breeder's conversation.
    public string breederEmptyClip;
    public string breederEmptySpoken;
    public string breederFarewellClip;
    public string breederFarewellSpoken;
    public string breederConfirmClip;
    public string breederConfirmSpoken;
    public string breederShortClip;
    public string breederShortSpoken;
    public string breederYoungClip;
    public string breederYoungSpoken;
    public string breederYoungStoredClip;
    public string breederYoungStoredSpoken;
    public string breederNameClip;
    public string breederNameSpoken;
    public string breederLegendaryClip;
    public string breederLegendarySpoken;

    // The name-changing officer's conversation.
    public string renamerEmptyClip;
    public string renamerEmptySpoken;
    public string renamerAskClip;
    public string renamerAskSpoken;
    public string renamerDoneClip;
    public string renamerDoneSpoken;
    public string renamerRevertClip;
    public string renamerRevertSpoken;
    public string renamerFarewellClip;
    public string renamerFarewellSpoken;
}

[System.Serializable]
public class WhispData
{
    public string name;
    public string spokenName;
    public string type;
    public string description;
    public Vector3Data position;
    public string cryClip;
    public bool selectable;
    public int wildLevel;
    public float cryInterval;
    public float cryDelay;
    public string hiddenIfFlag;
    public bool belongsToSomeone;
    public string battleMusic;
}

[System.Serializable]
public class FootstepPathData
{
    public string footstepType;
    public float width;
    public Vector3Data[] points;
}

[System.Serializable]
public class FootstepZoneData
{
    public string footstepType;
    public Vector3Data centre;
    public float width;
    public float depth;
}

[System.Serializable]
public class SpawnPointData
{
    public string id;
    public Vector3Data position;
    public float facing;
}
