using UnityEngine;

/// <summary>
/// One Whisp in battle: whose it is, which it is, and its stat stages for the length of
/// the battle.
/// </summary>
public class BattleParticipant
{
    public WhispInstance whisp;
    public string trainerName; // null for the wild

    private int attackStage = 0;
    private int defenseStage = 0;
    private int specialAttackStage = 0;
    private int specialDefenseStage = 0;
    private int speedStage = 0;
    private int accuracyStage = 0;
    private int evasionStage = 0;

    public bool flinched = false;

    /// <summary>True for a trainer's Whisp; false for the wild.</summary>
    public bool IsTrained { get { return !string.IsNullOrEmpty(trainerName); } }
    
    /// <summary>
    /// This also clears the flinch flag, not just the seven stages.
    /// </summary>
    public void ResetStages()
    {
        flinched = false;
        attackStage = 0;
        defenseStage = 0;
        specialAttackStage = 0;
        specialDefenseStage = 0;
        speedStage = 0;
        accuracyStage = 0;
        evasionStage = 0;
    }
    
    public int EffectiveAttack {
        // The floor of 1 keeps a lowered stat from reaching zero. For example, Attack 3 at stage
        // -6 is 0.75, which floors to 0 and is then raised to 1. Only attack and speed also take a
        // status multiplier.
        get { return Mathf.Max(1, Mathf.FloorToInt(whisp.Attack * StageMultiplier(attackStage)
            * StatusConditions.AttackMultiplier(whisp.status))); }
    }
    
    public int EffectiveDefense {
        get { return Mathf.Max(1, Mathf.FloorToInt(whisp.Defense * StageMultiplier(defenseStage))); }
    }
    
    public int EffectiveSpecialAttack {
        get { return Mathf.Max(1, Mathf.FloorToInt(whisp.SpecialAttack * StageMultiplier(specialAttackStage))); }
    }
    
    public int EffectiveSpecialDefense {
        get { return Mathf.Max(1, Mathf.FloorToInt(whisp.SpecialDefense * StageMultiplier(specialDefenseStage))); }
    }
    
    public int EffectiveSpeed {
        get { return Mathf.Max(1, Mathf.FloorToInt(whisp.Speed * StageMultiplier(speedStage)
            * StatusConditions.SpeedMultiplier(whisp.status))); }
    }
    
    /// <summary>
    /// Accuracy and evasion return the raw multiplier, with no floor and no status factor.
    /// </summary>
    public float AccuracyMultiplier { get { return StageMultiplier(accuracyStage); } }
    public float EvasionMultiplier { get { return StageMultiplier(evasionStage); } }
    
    /// <summary>
    /// Change a stat by stages, clamped at plus or minus six. Returns whether the stage
    /// actually moved; a stat already at the end of its range returns false.
    /// </summary>
    public bool ApplyStatChange(string statName, int stages)
    {
        int before = GetStage(statName);
        // Overshoot is trimmed, not refused. At +5, a change of +3 lands on +6 and returns true.
        // At +6, any further raise returns false.
        int after = Mathf.Clamp(before + stages, -6, 6);
        if (after == before) return false;
        SetStage(statName, after);
        return true;
    }

    private int GetStage(string statName)
    {
        switch (statName)
        {
            case "Attack": return attackStage;
            case "Defense": return defenseStage;
            case "SpecialAttack": return specialAttackStage;
            case "SpecialDefense": return specialDefenseStage;
            case "Speed": return speedStage;
            case "Accuracy": return accuracyStage;
            case "Evasion": return evasionStage;
            default: return 0;
        }
    }

    private void SetStage(string statName, int value)
    {
        switch (statName)
        {
            case "Attack": attackStage = value; break;
            case "Defense": defenseStage = value; break;
            case "SpecialAttack": specialAttackStage = value; break;
            case "SpecialDefense": specialDefenseStage = value; break;
            case "Speed": speedStage = value; break;
            case "Accuracy": accuracyStage = value; break;
            case "Evasion": evasionStage = value; break;
        }
    }
    
    /// <summary>
    /// Stage 0 gives 1. Stage +1 gives 1.5 and +6 gives 4. Stage -1 gives 2/3 and -6 gives 0.25. A
    /// raise and the matching drop are reciprocals.
    /// </summary>
    private static float StageMultiplier(int stage)
    {
        // Negative stages: 2/(2-stage); positive: (2+stage)/2
        if (stage < 0)
            return 2f / (2f - stage);
        else
            return (2f + stage) / 2f;
    }
}
