/// <summary>
/// Which form a starter is in right now, once it may have evolved, and what type those forms are.
/// </summary>
public static class StarterTypes
{
    public const string Kindlepaw = "Kindlepaw";
    public const string Guppunch = "Guppunch";
    public const string Twigstalk = "Twigstalk";

    // The three starters.
    public static readonly string[] All = {
        Kindlepaw, Guppunch, Twigstalk,
    };

    /// <summary>True for a name the starter choice can hand out.</summary>
    public static bool IsOneOfThem(string speciesName)
    {
        // Exact, case-sensitive match against the three starter names only.
        return speciesName == Kindlepaw || speciesName == Guppunch || speciesName == Twigstalk;
    }

    /// <summary>
    /// The form a starter of this kind has reached at this level: walking up its own
    /// chain while the level has crossed each step.
    /// </summary>
    public static string FormAt(string starterName, int level)
    {
        // A missing name is treated as Guppunch.
        string form = string.IsNullOrEmpty(starterName) ? Guppunch : starterName;

        // At most five evolutions are followed, which bounds the walk even if a chain loops back.
        for (int step = 0; step < 5; step++)
        {
            SpeciesDefinition species = WhispDatabase.GetSpecies(form);
            // Stops at a missing species, at a form with no evolution, or at a level below the
            // next step.
            if (species == null || string.IsNullOrEmpty(species.evolvesInto) || species.evolvesAtLevel <= 0
                || level < species.evolvesAtLevel) break;

            form = species.evolvesInto;
        }

        return form;
    }

    /// <summary>The type a starter form is born with.</summary>
    public static string TypeOf(string starterName)
    {
        switch (starterName)
        {
            case Kindlepaw: return "Fire";
            case Guppunch: return "Water";
            case Twigstalk: return "Grass";
            // Evolved forms also fall through to "Unknown". Only the three starter names are
            // mapped.
            default: return "Unknown";
        }
    }

    /// <summary>
    /// The starter that counters this one: fire's is water, water's is grass, grass's is fire.
    /// </summary>
    public static string CounterTo(string starterName)
    {
        switch (starterName)
        {
            case Kindlepaw: return Guppunch;
            case Guppunch: return Twigstalk;
            case Twigstalk: return Kindlepaw;
            // An unknown name gets Guppunch, the same default FormAt uses.
            default: return Guppunch;
        }
    }
}
