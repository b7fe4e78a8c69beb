using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Turns a Whisp into sentences, for two readers at once: a sighted player
/// reads the text on screen, and a blind one hears it spoken aloud. One
/// sentence goes to both, so the two never disagree.
/// </summary>
public static class WhispDescriber
{
    /// <summary>The Whisp's type, in words: "Light" or "Light and Shadow".</summary>
    public static string Types(WhispInstance whisp)
    {
        // A whisp whose species cannot be found is described as of unknown type, rather than
        // failing.
        SpeciesDefinition species = whisp.Species;
        if (species == null) return Taal.Tekst("unknown");
        if (!species.HasSecondaryType) return Taal.Tekst(species.primaryType);
        return Taal.Tekst("{0} and {1}", Taal.Tekst(species.primaryType), Taal.Tekst(species.secondaryType));
    }

    /// <summary>
    /// The type straight off a block of text, which is written with a slash:
    /// "Light/Shadow".
    /// </summary>
    public static string Types(string ruwType)
    {
        // Null or empty text gives an empty string, not "unknown" as the other overload does.
        if (string.IsNullOrEmpty(ruwType)) return "";

        // Only the first slash splits the text. "Light/Shadow" gives "Light and Shadow".
        int slash = ruwType.IndexOf('/');
        if (slash < 0) return Taal.Tekst(ruwType.Trim());

        string first = ruwType.Substring(0, slash).Trim();
        string second = ruwType.Substring(slash + 1).Trim();

        // A lone slash at either end leaves one type: "Light/" and "/Light" both give "Light".
        if (first.Length == 0) return Taal.Tekst(second);
        if (second.Length == 0) return Taal.Tekst(first);
        return Taal.Tekst("{0} and {1}", Taal.Tekst(first), Taal.Tekst(second));
    }

    /// <summary>
    /// The word that ends the line said when a whisp faints, in the current
    /// translation.
    /// </summary>
    public static string FaintedWord
    {
        get
        {
            // The sentence is "{0}, level {1}, fainted." and the word at its end is
            // the one to find inside any other. It is taken out of the translated
            // sentence rather than written in here, because written in here it would
            // be a word only an English line could say.
            string[] words = Taal.Tekst("{0}, level {1}, fainted.")
                .Trim().TrimEnd('.', '!')
                .Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Example: "{0}, level {1}, fainted." is trimmed of its full stop and split on spaces
            // and commas, and the last word is "fainted".
            return words.Length > 0 ? words[words.Length - 1] : "fainted";
        }
    }

    /// <summary>The power a line of move text says it has, or 0 where it says none.</summary>
    public static int PowerIn(string regel)
    {
        // Reads the number after "power" in the line. "Ember, Fire type, special, power 40, 10 of
        // 15 power points" gives 40.
        if (string.IsNullOrEmpty(regel)) return 0;

        // "power {0}" in the current translation, with the number left out.
        string key = Taal.Tekst("power {0}", "").Trim();

        // The match ignores case and takes the first place "power" appears in the line.
        int at = regel.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return 0;

        at += key.Length;
        int result = 0;
        // "power" with no digits after it counts as saying no power, the same as no "power" at
        // all.
        bool foundDigit = false;
        while (at < regel.Length && char.IsWhiteSpace(regel[at])) at++;
        while (at < regel.Length && char.IsDigit(regel[at]))
        {
            result = result * 10 + (regel[at] - '0');
            foundDigit = true;
            at++;
        }

        return foundDigit ? result : 0;
    }

    /// <summary>How many power points a line of move text says are left, or -1 where it says none.</summary>
    public static int PpLeftIn(string regel)
    {
        // This reads the "{0} of {1} power points" form that MoveOption writes. In "power 40, 10
        // of 15 power points" the words before "power points" end with "10", "of", "15", so the
        // third from last, 10, is the count left.
        if (string.IsNullOrEmpty(regel)) return -1;

        // "{0} power points" in the current translation, so the words around the
        // number are the words that locate it, whichever tongue the line is in.
        string kop = Taal.Tekst("{0} power points", "").Trim();
        // With an empty key, IndexOf would match at the very start of every line, so the line is
        // read as saying nothing.
        if (kop.Length == 0) return -1;

        int plek = regel.IndexOf(kop, StringComparison.OrdinalIgnoreCase);
        if (plek < 0) return -1;

        string[] woorden = regel.Substring(0, plek)
            .Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than three words before the key cannot hold "X of Y", so the line gives -1.
        if (woorden.Length < 3) return -1;

        int teVinden;
        return int.TryParse(woorden[woorden.Length - 3], out teVinden) ? teVinden : -1;
    }

    /// <summary>Whether a line is saying that the move has none of its power points left.</summary>
    public static bool SaysNoPpLeft(string regel)
    {
        // -1 (nothing said) is not 0, so a line that names no power points never counts as having
        // none left.
        return PpLeftIn(regel) == 0;
    }

    /// <summary>Whether a line is saying that a whisp has fainted.</summary>
    public static bool SaysFainted(string regel)
    {
        // This matches the fainted word anywhere in the line, so it also matches inside a longer
        // sentence that uses it.
        return !string.IsNullOrEmpty(regel) && regel.Contains(FaintedWord);
    }

    /// <summary>The short line, for the bar at the top of the screen.</summary>
    public static string Summarise(WhispInstance whisp)
    {
        if (whisp == null) return "";

        // A fainted whisp gets the short line with no health or status. TakeDamage clears the
        // status on fainting, so there is none to say.
        if (whisp.IsFainted)
            return Taal.Tekst("{0}, level {1}, fainted.", whisp.DisplayName, whisp.level);

        string wat = Condition(whisp);

        // Condition begins with its own space, or is empty, so it can be added straight onto the
        // sentence.
        return Taal.Tekst("{0}, {1} type, level {2}, {3} of {4} health.",
            whisp.DisplayName, Types(whisp), whisp.level,
            whisp.currentHp, whisp.MaxHp) + wat;
    }

    /// <summary>What is wrong with the whisp, if anything, as a sentence.</summary>
    public static string Condition(WhispInstance whisp)
    {
        if (whisp == null || !whisp.HasStatus) return "";
        return " " + Taal.Tekst("It is {0}.", StatusConditions.SpokenName(whisp.status));
    }

    /// <summary>
    /// What the species looks like, as the author wrote it. Where that was
    /// left out, the species description is used instead.
    /// </summary>
    public static string Appearance(WhispInstance whisp)
    {
        SpeciesDefinition species = whisp != null ? whisp.Species : null;
        if (species == null) return "";

        string tekst = !string.IsNullOrEmpty(species.appearance)
            ? species.appearance : species.description;

        return string.IsNullOrEmpty(tekst) ? "" : Taal.Tekst(tekst);
    }

    /// <summary>The full read-out: everything the summary says, plus the numbers and the moves.</summary>
    public static string Detail(WhispInstance whisp)
    {
        if (whisp == null) return "";

        StringBuilder text = new StringBuilder();
        // The summary is said first, so the full read-out opens the same way as the bar at the
        // top.
        text.Append(Summarise(whisp)).Append(' ');
        text.Append(Taal.Tekst("Nature {0}.", Taal.Tekst(whisp.natureName))).Append(' ');
        text.Append(Taal.Tekst("Attack {0}, Defense {1}, Special Attack {2}, Special Defense {3}, Speed {4}.",
            whisp.Attack, whisp.Defense,
            whisp.SpecialAttack, whisp.SpecialDefense,
            whisp.Speed)).Append(' ');

        List<string> movesText = new List<string>();
        foreach (LearnedMove move in whisp.moves)
        {
            // Each move says only its current power points, not the maximum.
            movesText.Add(Taal.Tekst("{0}, {1} power points left", move.moveName, move.currentPp));
        }
        text.Append(Taal.Tekst("Moves: {0}.", string.Join("; ", movesText.ToArray())));

        return text.ToString();
    }

    /// <summary>One move on the battle menu, said fully: name, type, kind, power, and what it does.</summary>
    public static string MoveOption(LearnedMove move)
    {
        MoveDefinition definition = move.Definition;
        // A move missing from the database is still offered by its bare name, so the menu keeps
        // one entry per slot.
        if (definition == null) return move.moveName;

        List<string> parts = new List<string>();
        parts.Add(Taal.Tekst("{0}, {1} type, {2}", definition.name, Taal.Tekst(definition.type), Taal.Tekst(definition.category.ToLower())));
        // A power of zero or less leaves the power out of the sentence, rather than saying "power
        // 0".
        if (definition.power > 0) parts.Add(Taal.Tekst("power {0}", definition.power));

        string wat = EffectSummary(definition);
        if (!string.IsNullOrEmpty(wat)) parts.Add(wat);

        // This "{0} of {1} power points" wording is what PpLeftIn reads back, so the two must
        // change together.
        parts.Add(Taal.Tekst("{0} of {1} power points", move.currentPp, definition.pp));

        return string.Join(", ", parts.ToArray());
    }

    /// <summary>
    /// A move as the book tells it: its name, its type and kind, its power and how
    /// sure it is to land, its uses, and the author's words about it at the end.
    /// It is a description rather than a state of play, so the uses left are not in it.
    /// </summary>
    public static string MoveDetail(MoveDefinition move, bool metNaam = true)
    {
        if (move == null) return "";

        List<string> stuk = new List<string>();
        // Without the name, the line suits a place where the name was just said.
        stuk.Add(metNaam
            ? Taal.Tekst("{0}, {1} type, {2}", move.name, Taal.Tekst(move.type), Taal.Tekst(move.category.ToLower()))
            : Taal.Tekst("{0} type, {1}", Taal.Tekst(move.type), Taal.Tekst(move.category.ToLower())));
        if (move.power > 0) stuk.Add(Taal.Tekst("power {0}", move.power));
        stuk.Add(move.accuracy < 0 ? Taal.Tekst("never misses") : Taal.Tekst("accuracy {0}", move.accuracy));
        stuk.Add(Taal.Tekst("{0} power points", move.pp));

        return string.Join(", ", stuk.ToArray()) + ". " + Taal.Tekst(move.description);
    }

    // Anything else a move does besides plain damage, written out.
    public static string EffectSummary(MoveDefinition definition)
    {
        if (definition == null) return "";

        List<string> parts = new List<string>();

        if (!string.IsNullOrEmpty(definition.targetStat) && definition.targetStatStages != 0)
        {
            bool positive = definition.targetStatStages > 0;
            bool onSelf = definition.targetsSelf;
            // Two or more stages, in either direction, say "sharply". For example, -2 gives
            // "lowers their defense sharply".
            bool steep = Mathf.Abs(definition.targetStatStages) > 1;
            string stat = SpokenStat(definition.targetStat);

            if (positive && onSelf)
                parts.Add(Taal.Tekst(steep ? "raises its own {0} sharply" : "raises its own {0}", stat));
            else if (positive)
                parts.Add(Taal.Tekst(steep ? "raises their {0} sharply" : "raises their {0}", stat));
            else if (onSelf)
                parts.Add(Taal.Tekst(steep ? "lowers its own {0} sharply" : "lowers its own {0}", stat));
            else
                parts.Add(Taal.Tekst(steep ? "lowers their {0} sharply" : "lowers their {0}", stat));
        }
        if (definition.healsSelfPercent > 0)
            parts.Add(Taal.Tekst("mends itself"));
        if (!string.IsNullOrEmpty(definition.inflictsStatus))
        {
            // The status is said out as one of the spoken words, and never as
            // the word the code holds it as.
            string conditie = StatusConditions.SpokenName(definition.inflictsStatus);
            // A status chance of 0 means the status always lands, so it is said as certain; any
            // chance above 0 is said as "may".
            parts.Add(Taal.Tekst(definition.statusChance > 0 ? "may leave them {0}" : "leaves them {0}", conditie));
        }
        if (definition.drainPercent > 0)
            parts.Add(Taal.Tekst("drains health"));
        if (definition.recoilPercent > 0)
            parts.Add(Taal.Tekst("hurts the user too"));
        if (definition.flinchChance > 0)
            parts.Add(Taal.Tekst("may make them flinch"));
        if (definition.priority > 0)
            parts.Add(Taal.Tekst("always strikes first"));

        return string.Join(", ", parts.ToArray());
    }

    /// <summary>A stat name, in the words the player reads: SpecialAttack does not come out as is.</summary>
    private static string SpokenStat(string statName)
    {
        switch (statName)
        {
            case "SpecialAttack": return Taal.Tekst("special attack");
            case "SpecialDefense": return Taal.Tekst("special defense");
            // Any other stat name is spoken lowercased: "Speed" becomes "speed".
            default: return Taal.Tekst(statName.ToLower());
        }
    }
}
