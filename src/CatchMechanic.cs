using UnityEngine;

/// <summary>
/// The chance of catching a wild Whisp -- pure, so it can be tested without a Unity scene.
///
/// <para>A Whisp with more of its health left is harder to take, a weakened or afflicted one is easier,
/// and every Vessel has its own grip on things.</para>
/// </summary>
public static class CatchMechanic
{
    /// <summary>
    /// The strength of a basic Vessel. A vessel's own strength is relative to this.
    /// </summary>
    public const float BasicVesselStrength = 1f;

    /// <summary>
    /// Any condition makes a Whisp easier to take; Sleep most of all.
    /// </summary>
    public static float StatusBonus(WhispInstance target)
    {
        // Sleep doubles the chance, and any other condition adds half again. No condition leaves
        // it unchanged.
        if (target == null || !target.HasStatus) return 1f;
        return target.status == StatusConditions.Sleep ? 2f : 1.5f;
    }

    /// <summary>
    /// The species' catch multiplier. Unknown species are treated as average rather than as impossible.
    /// </summary>
    public static float SpeciesRate(WhispInstance target)
    {
        if (target == null || string.IsNullOrEmpty(target.speciesName)) return 1f;
        SpeciesDefinition species = WhispDatabase.GetSpecies(target.speciesName);
        // A species missing from the database counts as 1, and so does one that sets no rate.
        return species != null ? species.CatchRateOrNormal : 1f;
    }

    /// <summary>
    /// The chance of catching. <paramref name="vesselStrength"/> is how much this throw will hold
    /// compared with a basic Vessel: a basic Vessel is <c>1</c>, 100 or more is unbreakable.
    /// </summary>
    public static float CatchChance(WhispInstance target, float vesselStrength)
    {
        if (target == null) return 0f;

        // The master Vessel cannot be broken free of, whatever the Whisp. Checked ahead of anything else.
        if (vesselStrength >= ItemNames.CertainCatch) return 1f;

        // Clamp01 stops a currentHp above MaxHp, or below zero, from pushing the fraction outside
        // 0..1.
        float hpFraction = Mathf.Clamp01((float)target.currentHp / target.MaxHp);
        float ease = 1f - hpFraction;                   // 0 = untouched, 1 = barely holding together

        // A basic Vessel: 15% at full health, 85% when nearly down; higher-level Whisps are harder to hold.
        float basic = 0.15f + ease * 0.7f;
        // This is subtracted from the result, not added: level 50 takes off 0.1 and level 100
        // takes off 0.2.
        float levelPenalty = Mathf.Clamp01(target.level / 100f) * 0.2f;

        // Example with a basic Vessel, an ordinary species, no status and level 50: at full health
        // 0.15 - 0.1 = 0.05, and with no health left 0.85 - 0.1 = 0.75.
        float rawChance = basic * vesselStrength * SpeciesRate(target) * StatusBonus(target) - levelPenalty;
        // Every throw short of the master Vessel stays between 2% and 95%, so no ordinary throw is
        // certain or hopeless.
        return Mathf.Clamp(rawChance, 0.02f, 0.95f);
    }

    /// <summary>Rolls the dice.</summary>
    public static bool Roll(WhispInstance target, float vesselStrength)
    {
        return Random.value < CatchChance(target, vesselStrength);
    }

    /// <summary>A flavour line for the encounter UI.</summary>
    public static string DescribeChance(WhispInstance target, float vesselStrength)
    {
        float chance = CatchChance(target, vesselStrength);
        // Only the master Vessel reaches 1, since every other result is clamped at 0.95.
        if (chance >= 1f) return Taal.Tekst("This one holds whatever it is thrown at. There is no chance in it.");
        if (chance >= 0.75f) return Taal.Tekst("It looks worn out. A Vessel should hold it easily.");
        if (chance >= 0.5f) return Taal.Tekst("It is tiring. A Vessel has a fair chance.");
        if (chance >= 0.3f) return Taal.Tekst("It still has fight in it. A Vessel might not hold.");

        // A hard-to-hold species already worn down to a quarter or less: throwing again is the only answer.
        if (target.MaxHp > 0 && target.currentHp * 4 <= target.MaxHp && SpeciesRate(target) < 1f)
        {
            // Reached only below 30%, for a species rated under 1 that is down to a quarter or
            // less. A status already on it changes the advice from "stop it moving" to simply keep
            // throwing.
            return target.HasStatus
                ? Taal.Tekst("It is as worn down as it is going to get. This one is simply hard to hold. Keep throwing.")
                : Taal.Tekst("It is as worn down as it is going to get, and it still will not hold. Something that stops it moving would help. Keep throwing.");
        }

        return Taal.Tekst("It is barely hurt. A Vessel will probably fail.");
    }
}
