using UnityEngine;

/// <summary>
/// Whether a Whisp will do what it is told, given its level and the stamps the player has earned.
///
/// <para>The player can command Whisps up to a level cap that starts at <see cref="BaseCap"/> and rises with
/// every stamp; once <see cref="StampsForFullCommand"/> stamps are in hand the cap is level 100 and no Whisp
/// refuses.</para>
/// </summary>
public static class Obedience
{
    /// <summary>
    /// What an adventurer can command when not a single stamp has been earned.
    /// </summary>
    public const int BaseCap = 20;

    /// <summary>What each stamp adds to the cap.</summary>
    public const int PerStamp = 10;

    /// <summary>How many stamps it takes for the cap to reach the top of the curve.</summary>
    public const int StampsForFullCommand = 8;

    /// <summary>
    /// How many stamps the player has (see <see cref="PlayerWallet.Stamps"/>).
    /// </summary>
    public static int StampCount => PlayerWallet.Stamps.Count;

    /// <summary>
    /// What the player can command right now: the base, plus what each stamp adds, and level 100
    /// unlocked outright once every stamp is in hand.
    /// </summary>
    public static int LevelCap => StampCount < StampsForFullCommand ? BaseCap + StampCount * PerStamp : ExperienceTable.MaxLevel;

    /// <summary>
    /// Whether a Whisp's level is within what the player can command.
    /// </summary>
    public static bool WithinCommand(WhispInstance whisp) { return whisp == null || whisp.level <= LevelCap; }

    /// <summary>
    /// How often such a Whisp ignores an order outright: by how far above the cap it is, and kept between
    /// 0.15 and 0.8.
    /// </summary>
    public static float RefusalChance(WhispInstance whisp)
    {
        // A null Whisp counts as within command and never refuses.
        if (WithinCommand(whisp)) return 0f;
        // Six points per level over the cap. With no stamps (cap 20), level 21 gives 0.06, raised
        // to 0.15. Level 30 gives 0.6, and level 34 and above are held at 0.8.
        return Mathf.Clamp((whisp.level - LevelCap) * 0.06f, 0.15f, 0.8f);
    }

    public static bool Refuses(WhispInstance whisp, BattleDice dice)
    {
        float chance = RefusalChance(whisp);
        // The dice is read only when the chance is above zero, so a Whisp within command draws
        // nothing from it.
        return chance > 0f && dice.Value < chance;
    }

    /// <summary>
    /// What is said when it happens -- there are four answers a Whisp gives, not one. Which one is spoken is
    /// a roll too.
    /// </summary>
    public static string RefusalLine(WhispInstance whisp, BattleDice dice)
    {
        // There is no null check here, so this must only be called for a Whisp that actually
        // refused.
        string name = whisp.DisplayName;
        switch (dice.Range(0, 4))
        {
            case 0: return Taal.Tekst("{0} turned away and ignored the order.", name);
            case 1: return Taal.Tekst("{0} looked at you and did nothing at all.", name);
            case 2: return Taal.Tekst("{0} is not listening. It does not think you have earned it yet.", name);
            // Catches 3 and any other value the dice returns.
            default: return Taal.Tekst("{0} refused the order and lost the turn.", name);
        }
    }

    /// <summary>
    /// The warning for a Whisp above the cap, or null when there is nothing to say.
    /// </summary>
    public static string WarningFor(WhispInstance whisp)
    {
        if (WithinCommand(whisp)) return null;
        // Plural wording is used for every count but one, including zero ("0 stamps").
        if (StampCount != 1)
        {
            return Taal.Tekst("{0} is level {1}, above the level {2} you can command with {3} stamps. It may refuse your orders.",
                whisp.DisplayName, whisp.level, LevelCap, StampCount);
        }

        return Taal.Tekst("{0} is level {1}, above the level {2} you can command with one stamp. It may refuse your orders.",
            whisp.DisplayName, whisp.level, LevelCap);
    }
}
