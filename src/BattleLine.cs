using UnityEngine;

/// <summary>
/// One line for the battle to show: its text, the sound it plays (or null), and how long
/// the text is held on screen. Also holds the battle's sound names.
/// </summary>
public class BattleLine
{
    public string text;
    public string sound;
    public float holdSeconds;

    /// <summary>
    /// By default a line has no sound and a hold of zero seconds.
    /// </summary>
    public BattleLine(string text, string sound = null, float holdSeconds = 0f)
    {
        this.text = text;
        this.sound = sound;
        this.holdSeconds = holdSeconds;
    }

    /// <summary>"Wing slash" into "Moves/wing_slash".</summary>
    public static string MoveSound(string moveName)
    {
        if (string.IsNullOrEmpty(moveName)) return null;
        // Only spaces become underscores; other characters pass through after lower-casing, so
        // "Wing slash" gives "Moves/wing_slash".
        return "Moves/" + moveName.ToLowerInvariant().Replace(' ', '_');
    }

    public static string CrySound(WhispInstance whisp)
    {
        return whisp == null ? null : CrySound(whisp.speciesName);
    }

    public static string CrySound(string speciesName)
    {
        // Null or empty species gives null, the same result as a null Whisp in the overload above.
        return string.IsNullOrEmpty(speciesName) ? null : "Whisps/" + speciesName.ToLowerInvariant() + "_cry";
    }

    public static string FaintSound(WhispInstance whisp)
    {
        return whisp == null ? null : "Whisps/" + whisp.speciesName.ToLowerInvariant() + "_faint";
    }

    /// <summary>The sound for a status, as "Battle/status_" and the status in lower case.</summary>
    public static string StatusSound(string status)
    {
        // For example, "Sleep" gives "Battle/status_sleep". A null or empty status gives null.
        return string.IsNullOrEmpty(status) ? null : "Battle/status_" + status.ToLowerInvariant();
    }

    // ---- effectiveness, misses, criticals ----

    public const string SuperEffectiveSound = "Battle/battle_super_effective";
    public const string NotVeryEffectiveSound = "Battle/battle_not_very_effective";
    public const string MissSound = "Battle/battle_miss";
    public const string CriticalHitSound = "Battle/battle_critical";

    // ---- catching ----

    public const string VesselThrowSound = "Battle/vessel_throw";
    public const string VesselCaughtSound = "Battle/vessel_caught";
    public const string CaptureFanfareSound = "Battle/capture_fanfare";
    public const string VesselEscapedSound = "Battle/vessel_escaped";

    // ---- experience and evolution ----

    public const string LevelUpSound = "Battle/level_up";
    public const string ExperienceSmallSound = "Battle/experience_small";
    public const string ExperienceMediumSound = "Battle/experience_medium";
    public const string ExperienceLargeSound = "Battle/experience_large";
    public const string EvolutionSound = "Battle/evolution";

    // ---- items spent in battle ----

    public const string ItemUsedSound = "Battle/item_used";

    /// <summary>The experience sound for a gain given as a fraction of the bar: the small
    /// one below a quarter, the medium one below 0.65, the large one from there on.</summary>
    public static string ExperienceSound(float fractionOfTheBar)
    {
        // The bounds are exclusive below, so exactly 0.25 gives medium and exactly 0.65 gives
        // large. Negative values give small, and values above 1 give large.
        if (fractionOfTheBar < 0.25f) return ExperienceSmallSound;
        if (fractionOfTheBar < 0.65f) return ExperienceMediumSound;
        return ExperienceLargeSound;
    }
}
