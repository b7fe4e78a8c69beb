using System;
using System.Collections.Generic;

/// <summary>
/// Details of one Whisp in the party, a line at a time: the summary, how it looks, its nature,
/// its numbers and each of its moves, all in WhispDescriber's words. Choosing a line reads it
/// again. Next Whisp and Previous Whisp move along the party without leaving, and Back or Escape
/// hands the caller the Whisp last looked at.
/// </summary>
public static class WhispSummary
{
    /// <summary>
    /// Opens the details of whisps[index]. onClosed receives the index of the Whisp being looked
    /// at when the details close.
    /// </summary>
    public static void Open(IReadOnlyList<WhispInstance> whisps, int index, Action<int> onClosed)
    {
        Open(whisps, index, onClosed, 0, true);
    }

    private static void Open(IReadOnlyList<WhispInstance> whisps, int index, Action<int> onClosed,
        int startIndex, bool announce)
    {
        // With nobody to show, the caller gets control straight back.
        if (whisps == null || whisps.Count == 0 || index < 0 || index >= whisps.Count)
        {
            if (onClosed != null) onClosed(index);
            return;
        }

        WhispInstance whisp = whisps[index];
        List<string> lines = Lines(whisp);
        int lineCount = lines.Count;

        var labels = new List<string>(lines);
        bool others = whisps.Count > 1;
        if (others)
        {
            labels.Add(Taal.Tekst("Next Whisp, {0}", whisps[(index + 1) % whisps.Count].DisplayName));
            labels.Add(Taal.Tekst("Previous Whisp, {0}", whisps[(index + whisps.Count - 1) % whisps.Count].DisplayName));
        }
        labels.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("{0}, place {1}", whisp.DisplayName, index + 1),
            labels,
            choice =>
            {
                if (choice < lineCount)
                {
                    // The line is read out and the list stays on it, quietly, so the reading is
                    // not talked over.
                    SapiSpeech.Speak(lines[choice]);
                    Open(whisps, index, onClosed, choice, false);
                }
                else if (others && choice == lineCount)
                {
                    Open(whisps, (index + 1) % whisps.Count, onClosed, 0, true);
                }
                else if (others && choice == lineCount + 1)
                {
                    Open(whisps, (index + whisps.Count - 1) % whisps.Count, onClosed, 0, true);
                }
                else if (onClosed != null)
                {
                    onClosed(index);
                }
            },
            () => { if (onClosed != null) onClosed(index); },
            1, startIndex, announce);
    }

    /// <summary>The lines of the details, in the order they are read.</summary>
    private static List<string> Lines(WhispInstance whisp)
    {
        var lines = new List<string>();
        lines.Add(WhispDescriber.Summarise(whisp));

        string looks = WhispDescriber.Appearance(whisp);
        if (!string.IsNullOrEmpty(looks)) lines.Add(looks);

        if (!string.IsNullOrEmpty(whisp.natureName))
            lines.Add(Taal.Tekst("Nature {0}.", Taal.Tekst(whisp.natureName)));
        lines.Add(Taal.Tekst("Attack {0}, Defense {1}, Special Attack {2}, Special Defense {3}, Speed {4}.",
            whisp.Attack, whisp.Defense, whisp.SpecialAttack, whisp.SpecialDefense, whisp.Speed));

        foreach (LearnedMove move in whisp.moves)
        {
            if (move != null) lines.Add(WhispDescriber.MoveOption(move));
        }
        return lines;
    }
}
