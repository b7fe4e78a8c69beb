using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// JsonUtility reads public fields only, matched by name to the JSON keys, so renaming a field
/// stops that key loading. Properties such as IsStatus are never read from the file.
/// </summary>
[System.Serializable]
public class MoveDefinition
{
    public string name;
    public string type;
    public string category;     // Physical, Special, Status
    public int power;
    public int accuracy;        // 1-100, or -1 for moves that never miss
    public int pp;
    public int priority;

    // Status-move fields
    public string targetStat;       // Attack, Defense, SpecialAttack, SpecialDefense, Speed
    public int targetStatStages;    // +1 or -1
    public bool targetsSelf;

    // One of "Burn", "Poison", "Paralysis" or "Sleep", landed when the rolled chance for this use gets there.
    public string inflictsStatus;
    public int statusChance;      // 0-100

    // Lifesteal and recoil are independent fields and compose.
    public int drainPercent;      // drains this share of damage dealt, to the user
    public int recoilPercent;     // the user loses this share of the damage it deals

    public int flinchChance;      // 0-100, per use
    public int healsSelfPercent;  // 0-100, user regains this share of its max health

    public string description;

    /// <summary>
    /// The comparison is exact and case-sensitive, so any other spelling counts as a damaging move.
    /// </summary>
    public bool IsStatus => category == "Status";
}

[System.Serializable]
public class LearnedAtLevel
{
    public string move;
    public int level;
}

[System.Serializable]
public class SpeciesDefinition
{
    public string name;
    public string primaryType;
    public string secondaryType;

    public int baseHp;
    public int baseAttack;
    public int baseDefense;
    public int baseSpecialAttack;
    public int baseSpecialDefense;
    public int baseSpeed;

    /// <summary>
    /// Experience a defeated Whisp of this species is worth before its own level is taken into account.
    /// </summary>
    public int baseExperienceYield;

    public string[] startingMoves;          // filled into open move slots at level 1
    public LearnedAtLevel[] learnset;

    public string evolvesInto;
    public int evolvesAtLevel;
    public string evolvesWithItem;          // stone/item required, empty for level-only methods
    public int evolvesAfterSteps;           // 0 = no step threshold

    /// <summary>
    /// A multiplier on the chance of catching this species. A species that does not set it reads as
    /// ordinary rather than as free.
    /// </summary>
    public float catchRate;

    public bool legendary;

    /// <summary>
    /// One line of lore about the species.
    /// </summary>
    public string description;

    /// <summary>A plain-words look at what this Whisp looks like.</summary>
    public string appearance;

    public bool HasSecondaryType => !string.IsNullOrEmpty(secondaryType);

    /// <summary>The species' own catch rate -- 1 for every species that does not set one.</summary>
    public float CatchRateOrNormal => catchRate > 0f ? catchRate : 1f;
}

[System.Serializable]
public class MoveCollection
{
    public MoveDefinition[] moves;
}

[System.Serializable]
public class SpeciesCollection
{
    public SpeciesDefinition[] species;
}

/// <summary>
/// Loads Whisp species and move data from JSON files in
/// Assets/StreamingAssets/Whisps and serves it by name.
/// Data lives outside the code so it can be tuned or extended without
/// touching battle or rendering logic.
/// </summary>
public static class WhispDatabase
{
    static readonly Dictionary<string, SpeciesDefinition> speciesByName = new Dictionary<string, SpeciesDefinition>();
    static readonly Dictionary<string, MoveDefinition> movesByName = new Dictionary<string, MoveDefinition>();
    static readonly List<SpeciesDefinition> speciesInOrder = new List<SpeciesDefinition>();
    static bool loaded;

    public static IReadOnlyList<SpeciesDefinition> AllSpecies
    {
        get
        {
            EnsureLoaded();
            // Returns the live list, in file order.
            return speciesInOrder;
        }
    }

    public static SpeciesDefinition GetSpecies(string name)
    {
        EnsureLoaded();
        // A dictionary lookup throws on a null name. CatchMechanic.SpeciesRate checks for that
        // before calling.
        return speciesByName.TryGetValue(name, out SpeciesDefinition species) ? species : null;
    }

    public static MoveDefinition GetMove(string name)
    {
        EnsureLoaded();
        return movesByName.TryGetValue(name, out MoveDefinition move) ? move : null;
    }

    static void EnsureLoaded()
    {
        if (loaded) return;
        // Set before reading, so a missing or broken file is tried and logged once, not on every
        // lookup. The tables then stay empty and every lookup answers null.
        loaded = true;

        MoveCollection movesFile = ReadJson<MoveCollection>("moves.json");
        if (movesFile != null && movesFile.moves != null)
        {
            foreach (MoveDefinition move in movesFile.moves)
            {
                // A repeated move name keeps the later entry.
                movesByName[move.name] = move;
            }
        }

        SpeciesCollection speciesFile = ReadJson<SpeciesCollection>("species.json");
        if (speciesFile != null && speciesFile.species != null)
        {
            foreach (SpeciesDefinition species in speciesFile.species)
            {
                // A repeated species name keeps the later entry for lookup, while AllSpecies still
                // lists every entry.
                speciesByName[species.name] = species;
                speciesInOrder.Add(species);
            }
        }

        Debug.Log($"Whisp database loaded: {speciesByName.Count} species, {movesByName.Count} moves.");
    }

    static T ReadJson<T>(string fileName) where T : class
    {
        string path = Path.Combine(Application.streamingAssetsPath, "Whisps", fileName);
        if (!File.Exists(path))
        {
            Debug.LogError($"Whisp data file not found: {path}");
            return null;
        }

        // Fields missing from the file keep their defaults, zero for numbers. This is why
        // CatchRateOrNormal reads a catchRate of 0 as ordinary.
        return JsonUtility.FromJson<T>(File.ReadAllText(path));
    }
}
