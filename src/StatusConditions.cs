/// <summary>
/// The status conditions a move can inflict on a Whisp, and the rules for them.
///
/// <list type="bullet">
///   <item><description><b>Burn</b> -- the mark's attack drops to a half and it loses a sixteenth of its health a
///   turn. <b>Fire cannot be burned.</b></description></item>
///   <item><description><b>Poison</b> -- it loses an eighth of its health a turn. <b>Poison</b> and
///   <b>Steel</b> cannot be poisoned.</description></item>
///   <item><description><b>Paralysis</b> -- speed falls to a quarter, and it may simply fail to act.
///   <b>Electric</b> cannot be paralysed.</description></item>
///   <item><description><b>Sleep</b> -- lasts one to three turns.</description></item>
/// </list>
/// </summary>
public static class StatusConditions
{
    public const string Burn = "Burn";
    public const string Poison = "Poison";
    public const string Paralysis = "Paralysis";
    public const string Sleep = "Sleep";

    /// <summary>The shortest sleep a move can put a thing under, in turns.</summary>
    const int MinSleepTurns = 1;

    /// <summary>The longest sleep, in turns.</summary>
    const int MaxSleepTurns = 3;

    /// <summary>
    /// Whether the mark is capable of being afflicted at all: not fainted, not already afflicted, and not
    /// immune by type.
    /// </summary>
    public static bool CanApply(WhispInstance target, string status)
    {
        // One condition at a time: a Whisp already afflicted takes no new one, not even the same
        // one again.
        if (target == null || target.IsFainted || string.IsNullOrEmpty(status) || target.HasStatus)
            return false;

        SpeciesDefinition species = target.Species;
        // With no species to read, no type immunity applies.
        if (species == null) return true;

        switch (status)
        {
            case Burn:      return !IsType(species, "Fire");
            // Poison doubles as the type name here, so the constant has to stay spelled like the
            // type.
            case Poison:    return !IsType(species, Poison) && !IsType(species, "Steel");
            case Paralysis: return !IsType(species, "Electric");
            // Sleep has no type immunity.
            default:        return true;
        }
    }

    static bool IsType(SpeciesDefinition species, string type)
    {
        return species.primaryType == type || (species.HasSecondaryType && species.secondaryType == type);
    }

    /// <summary>
    /// Lands a condition on the mark. Sleep draws how long it lasts <i>now</i> rather than at every turn it
    /// is still there.
    /// </summary>
    public static void Apply(WhispInstance target, string status, BattleDice dice)
    {
        // CanApply is not checked here, so callers test it first. Any condition already present is
        // overwritten.
        target.status = status;
        // The sleep length is drawn once here and counted down from. Every other condition clears
        // the counter to zero.
        target.sleepTurnsLeft = status == Sleep ? dice.Range(MinSleepTurns, MaxSleepTurns + 1) : 0;
    }

    /// <summary>The name a condition is spoken and written by.</summary>
    public static string SpokenName(string status)
    {
        switch (status)
        {
            case Burn: return Taal.Tekst("burned");
            case Poison: return Taal.Tekst("poisoned");
            case Paralysis: return Taal.Tekst("paralysed");
            case Sleep: return Taal.Tekst("asleep");
            // Returns empty rather than null for anything unknown, so callers can drop it straight
            // into text.
            default: return "";
        }
    }

    /// <summary>The line announced the turn a condition lands.</summary>
    public static string AppliedLine(string whispName, string status)
    {
        switch (status)
        {
            case Burn: return Taal.Tekst("{0} was burned!", whispName);
            case Poison: return Taal.Tekst("{0} was poisoned!", whispName);
            case Paralysis: return Taal.Tekst("{0} was paralysed and may not be able to move!", whispName);
            case Sleep: return Taal.Tekst("{0} fell asleep!", whispName);
            default: return "";
        }
    }

    /// <summary>The line spoken when a residual does its turn's damage.</summary>
    public static string ResidualLine(string whispName, string status)
    {
        switch (status)
        {
            case Burn: return Taal.Tekst("{0} is hurt by its burn!", whispName);
            case Poison: return Taal.Tekst("{0} is hurt by the poison!", whispName);
            // Paralysis and Sleep do no residual damage, so they have no line.
            default: return "";
        }
    }

    /// <summary>How a burn weighs the attack its mark deals -- a half.</summary>
    public static float AttackMultiplier(string status)
    {
        return status == Burn ? 0.5f : 1f;
    }

    /// <summary>How paralysis weighs speed -- a quarter.</summary>
    public static float SpeedMultiplier(string status)
    {
        return status == Paralysis ? 0.25f : 1f;
    }

    /// <summary>
    /// Whether a paralysed Whisp loses its turn outright -- one time in four.
    /// </summary>
    public static bool BlocksMove(string status, BattleDice dice)
    {
        // The dice is read only for a paralysed Whisp.
        return status == Paralysis && dice.Value < 0.25f;
    }

    /// <summary>The damage the residual takes at the end of its turn -- a sixteenth of its health for a burn, an
    /// eighth for a poison. A status with no residual answers zero.</summary>
    public static int ResidualDamage(WhispInstance whisp)
    {
        if (whisp == null) return 0;
        switch (whisp.status)
        {
            // Integer division floors. A Whisp with 50 max health loses 3 a turn to a burn and 6
            // to poison, and below 16 max health a burn still takes 1.
            case Burn: return UnityEngine.Mathf.Max(1, whisp.MaxHp / 16);
            case Poison: return UnityEngine.Mathf.Max(1, whisp.MaxHp / 8);
            default: return 0;
        }
    }
}
