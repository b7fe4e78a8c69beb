/*
 * Builds a fixed list of 25 natures once, when the class is first used, and serves lookups, random
 * draws and stat multipliers from it. Build adds the five neutral natures first, each raising and
 * lowering the same stat, then the twenty directional ones, so All[0] is Hardy and is the fallback
 * for ByName. Modifier gives 1.1 for the raised stat and 0.9 for the lowered one; HP and neutral
 * natures always read 1.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nature definitions. A nature raises one playable stat by 10% and lowers another by 10%.
/// Neutral natures (Hardy, Docile, Serious, Bashful, Quirky) change nothing.
/// </summary>
public static class Natures
{
    public class Nature
    {
        public string name;
        public string raisedStat;   // equal to loweredStat for neutrals
        public string loweredStat;

        public bool IsNeutral => string.IsNullOrEmpty(raisedStat) || raisedStat == loweredStat;
    }

    public static readonly List<Nature> All = Build();

    public static Nature ByName(string name)
    {
        foreach (Nature n in All)
        {
            if (n.name == name) return n;
        }

        // A null or unknown name falls back to Hardy, the first entry, so a caller always gets a
        // usable nature.
        return All[0];
    }

    public static Nature Random()
    {
        // Range with int arguments leaves out the upper bound, so each of the 25 natures is
        // equally likely and a neutral one comes up one time in five.
        return All[UnityEngine.Random.Range(0, All.Count)];
    }

    public static float Modifier(Nature nature, string stat)
    {
        if (nature == null || nature.IsNeutral || stat == "HP")
            return 1f;

        if (nature.raisedStat == stat)  return 1.1f;
        if (nature.loweredStat == stat) return 0.9f;
        return 1f;
    }

    static List<Nature> Build()
    {
        List<Nature> natures = new List<Nature>();
        string[] stats = { "Attack", "Defense", "SpecialAttack", "SpecialDefense", "Speed" };

        // Five neutral natures.
        string[] neutralNames = { "Hardy", "Docile", "Serious", "Bashful", "Quirky" };
        for (int i = 0; i < neutralNames.Length; i++)
            natures.Add(new Nature { name = neutralNames[i], raisedStat = stats[i], loweredStat = stats[i] });

        // Twenty directional natures: every ordered pair of different stats.
        string[,] names =
        {
            { "Lonely",  "Brave",   "Adamant", "Naughty" },
            { "Bold",    "Relaxed", "Impish",  "Lax"    },
            { "Modest",  "Mild",    "Quiet",   "Rash"   },
            { "Calm",    "Gentle",  "Sassy",   "Careful" },
            { "Timid",   "Hasty",   "Jolly",   "Naive"  }
        };

        for (int raise = 0; raise < stats.Length; raise++)
        {
            int column = 0;
            for (int lower = 0; lower < stats.Length; lower++)
            {
                // column counts only the stats actually paired, so it runs 0 to 3 across the four
                // names in the row. For raise 0 (Attack), lower 1 (Defense) is column 0, which is
                // Lonely.
                if (raise == lower) continue;
                natures.Add(new Nature { name = names[raise, column], raisedStat = stats[raise], loweredStat = stats[lower] });
                column++;
            }
        }

        return natures;
    }
}
