using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A move a specific Whisp knows, as distinct from the move that exists in
/// the database. Each instance tracks its own remaining power points, so
/// one Whisp using Ember does not drain everyone else's.
/// </summary>
[Serializable]
public class LearnedMove
{
    public string moveName;
    public int currentPp;

    public MoveDefinition Definition
    {
        // This is looked up by name each time and is null when the move is not in the database.
        get { return WhispDatabase.GetMove(moveName); }
    }

    /// <summary>Whether the move can still be used.</summary>
    public bool HasPpLeft
    {
        get { return currentPp > 0; }
    }
}

/// <summary>
/// A particular Whisp the player owns: which species, what level, what
/// stats, and what is wrong with it. Separate from SpeciesDefinition so
/// you can own many Whisps of the same species at different levels.
/// </summary>
[Serializable]
public class WhispInstance
{
    // How a whisp is told apart from another whisp of its own species.
    // Never shown to the player.
    public string uniqueId;

    public string speciesName;
    public string nickname; // empty means "use the species name"

    public int level;
    public int totalExperience;

    public int currentHp;

    // The nature, which raises or lowers some of the stats.
    public string natureName;

    public string status;
    public int sleepTurnsLeft;

    public int ivHp, ivAttack, ivDefense, ivSpecialAttack, ivSpecialDefense, ivSpeed;

    // Steps walked, counted towards evolving by steps.
    public int stepsWalked;

    // The moves it knows, up to four.
    public List<LearnedMove> moves = new List<LearnedMove>();

    public SpeciesDefinition Species
    {
        get { return WhispDatabase.GetSpecies(speciesName); }
    }

    public string DisplayName
    {
        get { return !string.IsNullOrEmpty(nickname) ? nickname : speciesName; }
    }

    public bool IsFainted
    {
        get { return currentHp <= 0; }
    }

    /// <summary>Builds a fresh Whisp of a species at a given level, with random individual values.</summary>
    public static WhispInstance Create(string speciesName, int level)
    {
        SpeciesDefinition species = WhispDatabase.GetSpecies(speciesName);
        if (species == null)
        {
            Debug.LogError("Unknown Whisp species: " + speciesName);
            return null;
        }

        // Random.Range with whole numbers leaves out its upper bound, so each individual value is
        // 0 to 31. The level is held to 1 to 100.
        WhispInstance instance = new WhispInstance
        {
            uniqueId = NewId(),
            speciesName = speciesName,
            level = Mathf.Clamp(level, 1, ExperienceTable.MaxLevel),
            natureName = Natures.Random().name,
            ivHp = UnityEngine.Random.Range(0, 32),
            ivAttack = UnityEngine.Random.Range(0, 32),
            ivDefense = UnityEngine.Random.Range(0, 32),
            ivSpecialAttack = UnityEngine.Random.Range(0, 32),
            ivSpecialDefense = UnityEngine.Random.Range(0, 32),
            ivSpeed = UnityEngine.Random.Range(0, 32),
        };

        // Experience starts at exactly the total for the level, so the next level needs a full
        // step of gains.
        instance.totalExperience = ExperienceTable.TotalExperienceForLevel(instance.level);
        instance.GrantMovesForLevel();
        // This is set last, after level and individual values, because MaxHp depends on both. The
        // whisp starts at full health.
        instance.currentHp = instance.MaxHp;

        return instance;
    }

    private static string NewId()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>Builds a Whisp with a given id, level, nature and individual values per stat, kept within their ranges.</summary>
    public static WhispInstance FromMarket(string uniqueId, string speciesName, int level,
        string natureName, int ivHp, int ivAttack, int ivDefense,
        int ivSpecialAttack, int ivSpecialDefense, int ivSpeed)
    {
        // Create rolls random values first, and the given ones then overwrite them. A nature name
        // that Natures does not know keeps the random nature.
        WhispInstance instance = Create(speciesName, level);
        if (instance == null) return null;

        instance.uniqueId = string.IsNullOrEmpty(uniqueId) ? NewId() : uniqueId;
        if (!string.IsNullOrEmpty(natureName) && Natures.ByName(natureName) != null)
            instance.natureName = natureName;
        instance.ivHp = Mathf.Clamp(ivHp, 0, 31);
        instance.ivAttack = Mathf.Clamp(ivAttack, 0, 31);
        instance.ivDefense = Mathf.Clamp(ivDefense, 0, 31);
        instance.ivSpecialAttack = Mathf.Clamp(ivSpecialAttack, 0, 31);
        instance.ivSpecialDefense = Mathf.Clamp(ivSpecialDefense, 0, 31);
        instance.ivSpeed = Mathf.Clamp(ivSpeed, 0, 31);

        // Health is set again because the new individual values change MaxHp.
        instance.currentHp = instance.MaxHp;
        return instance;
    }

    public void EnsureUniqueId()
    {
        if (string.IsNullOrEmpty(uniqueId)) uniqueId = NewId();
    }

    /// <summary>
    /// Works out which moves this Whisp should currently know: the four
    /// most recent it has qualified for among its starting moves and
    /// anything from its learnset at or below its current level.
    /// </summary>
    private void GrantMovesForLevel()
    {
        SpeciesDefinition species = Species;
        if (species == null) return;

        // Starting moves go first and learnset moves after, so learned moves are the "most recent"
        // ones kept.
        List<string> ordered = new List<string>();

        if (species.startingMoves != null)
        {
            foreach (string moveName in species.startingMoves)
            {
                AddIfLearnable(ordered, moveName);
            }
        }

        if (species.learnset != null)
        {
            // Sorted copy so we can take the latest four unambiguously.
            List<LearnedAtLevel> sorted = new List<LearnedAtLevel>(species.learnset);
            // This sorts a copy, so the species' own learnset keeps its order.
            sorted.Sort((a, b) => a.level.CompareTo(b.level));

            foreach (LearnedAtLevel entry in sorted)
            {
                if (entry.level <= level) AddIfLearnable(ordered, entry.move);
            }
        }

        // The list is built from scratch, so any move taught by other means is dropped and every
        // move starts with full power points.
        moves.Clear();
        // Only the last four qualifying moves are kept. With six qualifying moves, the ones at
        // places 2 to 5 are kept.
        int keepFrom = Mathf.Max(0, ordered.Count - 4);
        for (int i = keepFrom; i < ordered.Count; i++)
        {
            TryLearnMove(ordered[i]);
        }
    }

    private static void AddIfLearnable(List<string> ordered, string moveName)
    {
        // Duplicates are skipped so one move never fills two slots.
        if (string.IsNullOrEmpty(moveName) || ordered.Contains(moveName)) return;
        if (WhispDatabase.GetMove(moveName) == null)
            return; // skip silently; a broken move reference shouldn't block creation
        ordered.Add(moveName);
    }

    /// <summary>
    /// Raises this Whisp straight to a level: experience to match, any moves
    /// it now qualifies for, and a full restore. Downward is ignored.
    /// </summary>
    public void GroeiNaar(int nieuwLevel)
    {
        if (nieuwLevel <= level) return;
        // The level is capped at 100. Experience is set to that level's total, not added to.
        level = Mathf.Min(nieuwLevel, ExperienceTable.MaxLevel);
        totalExperience = ExperienceTable.TotalExperienceForLevel(level);
        GrantMovesForLevel();
        RestoreFully();
    }

    /// <summary>Fills an empty slot with a move. Returns false if out of slots or the move doesn't exist.</summary>
    public bool TryLearnMove(string moveName)
    {
        MoveDefinition definition = WhispDatabase.GetMove(moveName);
        if (definition == null || moves.Count >= 4) return false;

        moves.Add(new LearnedMove { moveName = moveName, currentPp = definition.pp });
        return true;
    }

    public int MaxHp
    {
        // For example, base 45, individual value 31, level 50 gives (90 + 31) × 50 / 100 = 60.5,
        // floored to 60, plus 50 + 10 = 120.
        get { return Mathf.FloorToInt(((2 * Species.baseHp + ivHp) * level) / 100f) + level + 10; }
    }

    public int Attack
    {
        get { return CalculateStat(Species.baseAttack, ivAttack, "Attack"); }
    }

    public int Defense
    {
        get { return CalculateStat(Species.baseDefense, ivDefense, "Defense"); }
    }

    public int SpecialAttack
    {
        get { return CalculateStat(Species.baseSpecialAttack, ivSpecialAttack, "SpecialAttack"); }
    }

    public int SpecialDefense
    {
        get { return CalculateStat(Species.baseSpecialDefense, ivSpecialDefense, "SpecialDefense"); }
    }

    public int Speed
    {
        get { return CalculateStat(Species.baseSpeed, ivSpeed, "Speed"); }
    }

    private int CalculateStat(int baseStat, int iv, string statName)
    {
        // For example, base 49, individual value 31, level 50 gives (98 + 31) × 50 / 100 = 64.5,
        // floored to 64, plus 5 = 69, before the nature's modifier.
        int raw = Mathf.FloorToInt(((2 * baseStat + iv) * level) / 100f) + 5;
        float natureModifier = Natures.Modifier(Natures.ByName(natureName), statName);
        // The stat is floored after the nature's modifier and never drops below 1.
        return Mathf.Max(1, Mathf.FloorToInt(raw * natureModifier));
    }

    public void RestoreFully()
    {
        currentHp = MaxHp;
        ClearStatus();

        foreach (LearnedMove learned in moves)
        {
            MoveDefinition definition = learned.Definition;
            if (definition != null) learned.currentPp = definition.pp;
        }
    }

    public void TakeDamage(int amount)
    {
        // A negative amount counts as zero, so damage never heals. Health stops at 0.
        currentHp = Mathf.Max(0, currentHp - Mathf.Max(0, amount));
        // A fainted whisp carries no status.
        if (currentHp <= 0) ClearStatus();
    }

    public void Heal(int amount)
    {
        // A negative amount counts as zero, and health never goes above MaxHp.
        currentHp = Mathf.Min(MaxHp, currentHp + Mathf.Max(0, amount));
    }

    /// <summary>Whether something is wrong with it.</summary>
    public bool HasStatus { get { return !string.IsNullOrEmpty(status); } }

    /// <summary>Hurt, with something wrong with it, or with a move short of power points.</summary>
    public bool NeedsRest
    {
        get
        {
            if (IsFainted || currentHp < MaxHp || HasStatus) return true;
            foreach (LearnedMove move in moves)
            {
                MoveDefinition definition = move.Definition;
                if (definition != null && move.currentPp < definition.pp) return true;
            }
            return false;
        }
    }

    /// <summary>Back to perfectly well, without touching anything else. Waking up is not the same as being rested.</summary>
    public void ClearStatus() { status = null; sleepTurnsLeft = 0; }

    /// <summary>
    /// Adds experience, bumping the level if the new total crosses a
    /// threshold. Extra health from leveling goes into currentHp too
    /// (doesn't just widen the bar). Returns how many levels were gained.
    /// </summary>
    public int GainExperience(int amount)
    {
        // Nothing is added at level 100, so experience stops growing there.
        if (amount <= 0 || level >= ExperienceTable.MaxLevel) return 0;

        int oldLevel = level;
        totalExperience += amount;

        int newLevel = Mathf.Min(ExperienceTable.LevelForTotalExperience(totalExperience), ExperienceTable.MaxLevel);
        if (newLevel <= oldLevel) return 0;

        // MaxHp is read before the level changes. Only the growth is added: with MaxHp going from
        // 120 to 125 and health at 80, health becomes 85.
        int healthBefore = MaxHp;
        level = newLevel;
        currentHp = Mathf.Min(MaxHp, currentHp + (MaxHp - healthBefore));

        return level - oldLevel;
    }

    /// <summary>Moves this Whisp's learnset offers between two levels that it doesn't already know, for a level-up to ask about.</summary>
    public List<string> MovesLearnedBetween(int previousLevel, int newLevel)
    {
        List<string> offered = new List<string>();
        SpeciesDefinition species = Species;
        if (species == null || species.learnset == null) return offered;

        foreach (LearnedAtLevel entry in species.learnset)
        {
            // The lower level is left out and the upper one is counted. From 10 to 12, moves at
            // levels 11 and 12 are offered, but not 10.
            if (entry.level > previousLevel && entry.level <= newLevel &&
                !KnowsMove(entry.move) && !offered.Contains(entry.move))
            {
                offered.Add(entry.move);
            }
        }

        return offered;
    }

    public bool KnowsMove(string moveName)
    {
        foreach (LearnedMove m in moves)
        {
            if (m.moveName == moveName) return true;
        }
        return false;
    }

    /// <summary>Whether there is a free slot, so a new move can be added rather than replace one.</summary>
    public bool HasRoomForAnotherMove
    {
        get { return moves.Count < 4; }
    }

    /// <summary>Puts a new move into a slot a Whisp already filled, replacing what stood there.</summary>
    public void ReplaceMove(int index, string newMoveName)
    {
        MoveDefinition definition = WhispDatabase.GetMove(newMoveName);
        // An unknown move or a slot out of range leaves the moves as they were.
        if (definition == null || index < 0 || index >= moves.Count) return;
        moves[index] = new LearnedMove { moveName = newMoveName, currentPp = definition.pp };
    }

    /// <summary>
    /// Switches this Whisp to its evolution form (if its species has one and
    /// it's high enough in level to qualify). Returns the new species name on
    /// success, null otherwise.
    /// </summary>
    public string TryEvolve()
    {
        SpeciesDefinition species = Species;
        // An evolution level of 0 or less means the species does not evolve by level.
        if (species == null || string.IsNullOrEmpty(species.evolvesInto) || species.evolvesAtLevel <= 0)
            return null;

        if (level < species.evolvesAtLevel) return null;

        return GrowInto(species.evolvesInto);
    }

    /// <summary>Whether the steps walked are enough to evolve.</summary>
    public bool ReadyToEvolveBySteps
    {
        get
        {
            SpeciesDefinition species = Species;
            return species != null
                && !string.IsNullOrEmpty(species.evolvesInto)
                && species.evolvesAfterSteps > 0
                && stepsWalked >= species.evolvesAfterSteps;
        }
    }

    /// <summary>
    /// Switches to the evolution form, if the steps are walked. Returns the
    /// new species name, or null when it does not evolve this way or is not
    /// ready.
    /// </summary>
    public string TryEvolveBySteps()
    {
        if (!ReadyToEvolveBySteps) return null;
        return GrowInto(Species.evolvesInto);
    }

    /// <summary>The switch itself, shared by both ways of evolving.</summary>
    public string GrowInto(string newSpeciesName)
    {
        if (string.IsNullOrEmpty(newSpeciesName)) return null;
        if (WhispDatabase.GetSpecies(newSpeciesName) == null)
        {
            Debug.LogWarning("Cannot evolve " + speciesName + ": unknown species " + newSpeciesName);
            return null;
        }

        // MaxHp must be read before the species changes, because it depends on the species' base
        // health. The health gain is passed on as on a level-up.
        int healthBefore = MaxHp;
        speciesName = newSpeciesName;
        currentHp = Mathf.Min(MaxHp, currentHp + (MaxHp - healthBefore));
        // The new form counts as caught, and so also as seen.
        WhispDex.RecordCaught(speciesName);

        return speciesName;
    }
}
