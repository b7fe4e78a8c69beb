/*
 * Builds a type-effectiveness table once, when the class is first used, and answers lookups
 * against it. Build calls Add once for each attacking type, and each row stores only its 2, 0.5
 * and 0 entries. Any pair not stored, an unknown type or an empty type reads as 1. The
 * three-argument Multiplier multiplies the factor for each defending type, and Describe turns that
 * product into the line announced in battle, or null when nothing is said.
 */
using System.Collections.Generic;

/// <summary>
/// Damage multipliers between move types and Whisp types.
/// 2x super effective, 1x normal, 0.5x not very effective, 0x no effect.
/// </summary>
public static class TypeChart
{
    /// <summary>
    /// The eighteen type names, the same set Build gives a row to as an attacker.
    /// </summary>
    public static readonly string[] AllTypes =
    {
        "Normal", "Fire", "Water", "Electric", "Grass", "Ice",
        "Fighting", "Poison", "Ground", "Flying", "Psychic", "Bug",
        "Rock", "Ghost", "Dragon", "Dark", "Steel", "Fairy"
    };

    /// <summary>
    /// Filled by static initialisation before the first Multiplier call and not written to
    /// afterwards.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, float>> chart = Build();

    public static float Multiplier(string attackingType, string defendingType)
    {
        if (string.IsNullOrEmpty(attackingType) || string.IsNullOrEmpty(defendingType))
            return 1f;

        // A missing row and a defender absent from its row both mean a neutral pairing, because
        // Add stores only non-neutral entries. Fire against Normal finds the Fire row but no
        // Normal key, so it falls through to 1.
        if (chart.TryGetValue(attackingType, out Dictionary<string, float> row) &&
            row.TryGetValue(defendingType, out float value))
            return value;

        return 1f;
    }

    /// <summary>Multiplier against a dual-typed defender (two independent factors).</summary>
    public static float Multiplier(string attackingType, string defenderPrimary, string defenderSecondary)
    {
        float multiplier = Multiplier(attackingType, defenderPrimary);
        // An empty secondary means a single-typed defender. Otherwise the factors multiply:
        // Electric against Water/Flying gives 2 × 2 = 4, Ground against Fire/Flying gives 2 × 0 =
        // 0, and Fire against Water/Grass gives 0.5 × 2 = 1.
        if (!string.IsNullOrEmpty(defenderSecondary))
            multiplier *= Multiplier(attackingType, defenderSecondary);
        return multiplier;
    }

    public static string Describe(float multiplier)
    {
        // The order of these checks matters. Zero comes first so immunity wins, 4 comes before 2
        // so a double weakness gets its own line, and 0.25 comes before 1 so a double resistance
        // does too. An exact 1 returns null, and nothing is announced.
        if (multiplier <= 0f)    return Taal.Tekst("It had no effect.");
        if (multiplier >= 4f)    return Taal.Tekst("It's extremely effective!");
        if (multiplier >= 2f)    return Taal.Tekst("It's super effective!");
        if (multiplier <= 0.25f) return Taal.Tekst("It barely had any effect.");
        if (multiplier < 1f)     return Taal.Tekst("It's not very effective.");
        return null;
    }

    static Dictionary<string, Dictionary<string, float>> Build()
    {
        Dictionary<string, Dictionary<string, float>> table = new Dictionary<string, Dictionary<string, float>>();

        // Each call fills one attacker's row from three lists: defenders it hits hard, defenders
        // that resist it, and an optional list of defenders it cannot touch.
        Add(table, "Normal", new string[] { },
                              new string[] { "Rock", "Steel" },
                              new string[] { "Ghost" });

        Add(table, "Fire",     new string[] { "Grass", "Ice", "Bug", "Steel" },
                                new string[] { "Fire", "Water", "Rock", "Dragon" });

        Add(table, "Water",    new string[] { "Fire", "Ground", "Rock" },
                                new string[] { "Water", "Grass", "Dragon" });

        Add(table, "Electric", new string[] { "Water", "Flying" },
                                new string[] { "Electric", "Grass", "Dragon" },
                                new string[] { "Ground" });

        Add(table, "Grass",    new string[] { "Water", "Ground", "Rock" },
                                new string[] { "Fire", "Grass", "Poison", "Flying", "Bug", "Dragon", "Steel" });

        Add(table, "Ice",      new string[] { "Grass", "Ground", "Flying", "Dragon" },
                                new string[] { "Fire", "Water", "Ice", "Steel" });

        Add(table, "Fighting", new string[] { "Normal", "Ice", "Rock", "Dark", "Steel" },
                                new string[] { "Poison", "Flying", "Psychic", "Bug", "Fairy" },
                                new string[] { "Ghost" });

        Add(table, "Poison",   new string[] { "Grass", "Fairy" },
                                new string[] { "Poison", "Ground", "Rock", "Ghost" },
                                new string[] { "Steel" });

        Add(table, "Ground",   new string[] { "Fire", "Electric", "Poison", "Rock", "Steel" },
                                new string[] { "Grass", "Bug" },
                                new string[] { "Flying" });

        Add(table, "Flying",   new string[] { "Grass", "Fighting", "Bug" },
                                new string[] { "Electric", "Rock", "Steel" });

        Add(table, "Psychic",  new string[] { "Fighting", "Poison" },
                                new string[] { "Psychic", "Steel" },
                                new string[] { "Dark" });

        Add(table, "Bug",      new string[] { "Grass", "Psychic", "Dark" },
                                new string[] { "Fire", "Fighting", "Poison", "Flying", "Ghost", "Steel", "Fairy" });

        Add(table, "Rock",     new string[] { "Fire", "Ice", "Flying", "Bug" },
                                new string[] { "Fighting", "Ground", "Steel" });

        Add(table, "Ghost",    new string[] { "Psychic", "Ghost" },
                                new string[] { "Dark" },
                                new string[] { "Normal" });

        Add(table, "Dragon",   new string[] { "Dragon" },
                                new string[] { "Steel" },
                                new string[] { "Fairy" });

        Add(table, "Dark",     new string[] { "Psychic", "Ghost" },
                                new string[] { "Fighting", "Dark", "Fairy" });

        Add(table, "Steel",    new string[] { "Ice", "Rock", "Fairy" },
                                new string[] { "Fire", "Water", "Electric", "Steel" });

        Add(table, "Fairy",    new string[] { "Fighting", "Dragon", "Dark" },
                                new string[] { "Fire", "Poison", "Steel" });

        return table;
    }

    static void Add(Dictionary<string, Dictionary<string, float>> table, string attacker, string[] superEffective, string[] notVeryEffective, string[] noEffect = null)
    {
        Dictionary<string, float> row = new Dictionary<string, float>();

        // The lists are written in this order, so a defender named in more than one list keeps the
        // value from the later list, with 0 written last of all.
        foreach (string defender in superEffective)            row[defender] = 2f;
        foreach (string defender in notVeryEffective)          row[defender] = 0.5f;
        if (noEffect != null)
            foreach (string defender in noEffect)              row[defender] = 0f;

        // Assigning by key replaces any earlier row for the same attacker rather than merging with
        // it.
        table[attacker] = row;
    }
}
