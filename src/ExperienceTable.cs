using UnityEngine;

/// <summary>
/// The experience curve -- <c>level^3</c>. Separated out so it can be verified without pulling in a
/// Unity scene.
/// </summary>
public static class ExperienceTable
{
    public const int MaxLevel = 100;

    /// <summary>Total experience a Whisp needs to be at <paramref name="level"/>.</summary>
    public static int TotalExperienceForLevel(int level)
    {
        // Out-of-range levels are clamped, so level 0 costs 1 and level 100 costs 1,000,000, well
        // inside an int.
        int clamped = Mathf.Clamp(level, 1, MaxLevel);
        return clamped * clamped * clamped;
    }

    /// <summary>The highest level supported by a given amount of total experience.</summary>
    public static int LevelForTotalExperience(int totalExperience)
    {
        // Counting down returns the highest level reached, and anything under 1 still reads as
        // level 1. For example, 999 gives level 9 and 1000 gives level 10.
        for (int level = MaxLevel; level >= 1; level--)
        {
            if (totalExperience >= TotalExperienceForLevel(level))
                return level;
        }

        return 1;
    }

    /// <summary>
    /// Classic-style experience from defeating a Whisp.
    /// Trainer battles include the trained Whisp bonus; wild encounters do not.
    /// </summary>
    public static int ExperienceReward(SpeciesDefinition defeatedSpecies, int defeatedLevel, bool defeatedWasTrained)
    {
        if (defeatedSpecies == null)
            return 0;

        // Base yield * level / 7.
        float reward = defeatedSpecies.baseExperienceYield * defeatedLevel / 7f;
        // Example: a yield of 64 at level 10 gives 91.4, or 137.1 when trained, floored to 137.
        if (defeatedWasTrained)
            reward *= 1.5f;

        // Never less than 1, even for a zero yield.
        return Mathf.Max(1, Mathf.FloorToInt(reward));
    }
}
