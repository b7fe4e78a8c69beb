/*
 * Builds a chain of spoken menus over PlayerParty.Members: the party list leads to one Whisp's
 * actions, and from there to its details, a place swap, or a reorder of its moves. No menu returns
 * to its caller. Each selection or cancel opens the next or previous menu itself, and onClosed is
 * passed along every step. It is called only when the party list is closed or cancelled, or when
 * the party is empty. Party swaps go through PlayerParty.Swap, while move swaps edit the Whisp's
 * moves list directly; spoken places are always index + 1.
 */
using System;

/// <summary>
/// The Whisps the player knows, in the order they appear.
/// Opening one lets them trade places, reorder its moves, or pick Details
/// for the full story. Only the first Whisp in line goes out when a fight
/// starts, so reordering is how the player decides who leads.
/// </summary>
public static class PartyMenu
{
    /// <summary>
    /// Column count passed to AccessibleMenu for the party lists and the swap-target list; the
    /// action and move menus use its default.
    /// </summary>
    private const int Columns = 2;

    /// <summary>
    /// The public entry always starts with the cursor on place 1.
    /// </summary>
    public static void Open(Action onClosed = null) => Open(0, onClosed);

    private static void Open(int startIndex, Action onClosed)
    {
        // An empty party speaks and hands control straight back through onClosed; Title also reads
        // Members[0], which needs at least one member.
        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("You have no Whisps yet."));
            onClosed?.Invoke();
            return;
        }

        var labels = new System.Collections.Generic.List<string>();
        for (int i = 0; i < PlayerParty.Members.Count; i++)
        {
            labels.Add(SlotLabel(i));
        }
        // Close comes after the members, so its index equals Members.Count, which is what the
        // check inside the callback tests.
        labels.Add(Taal.Tekst("Close"));

        AccessibleMenu.Open(
            Title(),
            labels,
            index =>
            {
                if (index >= PlayerParty.Members.Count) { onClosed?.Invoke(); return; }
                OpenSlotActions(index, onClosed);
            },
            onClosed,
            Columns,
            startIndex);
    }

    private static string Title()
    {
        // Only reached after the IsEmpty check in Open, so index 0 exists.
        var lead = PlayerParty.Members[0];
        return Taal.Tekst("Your party, {0} of {1}. {2} is in the first place and goes out first",
            PlayerParty.Members.Count,
            PlayerParty.MaxSize,
            lead.DisplayName);
    }

    private static string SlotLabel(int index)
    {
        // Index 0 reads "Place 1, the lead"; index 2 reads "Place 3".
        string where = index == 0
            ? Taal.Tekst("Place {0}, the lead", index + 1)
            : Taal.Tekst("Place {0}", index + 1);
        return where + ". " + WhispDescriber.Summarise(PlayerParty.Members[index]);
    }

    private static void OpenSlotActions(int index, Action onClosed)
    {
        var whisp = PlayerParty.Members[index];

        var options = new System.Collections.Generic.List<string>();
        options.Add(Taal.Tekst("Details"));
        options.Add(Taal.Tekst("Move to another place"));
        options.Add(Taal.Tekst("Change the order of its moves"));
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("{0}, place {1}. What would you like to do?",
                whisp.DisplayName, index + 1),
            options,
            choice =>
            {
                switch (choice)
                {
                    case 0:
                        // The summary browses the whole party from this Whisp, and its callback
                        // reopens the list on whichever Whisp was last looked at.
                        WhispSummary.Open(PlayerParty.Members, index, lastLookedAt => Open(lastLookedAt, onClosed));
                        break;
                    case 1:
                        OpenSwapTarget(index, onClosed);
                        break;
                    case 2:
                        // No announcement yet, and the cursor starts on the first move.
                        OpenMoveOrder(index, onClosed, null, 0);
                        break;
                    default:
                        // Back, like cancelling, reopens the party list with the cursor on this
                        // Whisp.
                        Open(index, onClosed);
                        break;
                }
            },
            () => Open(index, onClosed));
    }

    /// <summary>The chosen Whisp trades places with whoever sits in the other place.</summary>
    private static void OpenSwapTarget(int index, Action onClosed)
    {
        if (PlayerParty.Members.Count < 2)
        {
            // ReopenWith speaks the message as the list title and keeps the cursor on this Whisp.
            ReopenWith(Taal.Tekst("There is nowhere to move it to; it is your only Whisp."), index, onClosed);
            return;
        }

        var moving = PlayerParty.Members[index];

        var labels = new System.Collections.Generic.List<string>();
        var targets = new System.Collections.Generic.List<int>();
        for (int i = 0; i < PlayerParty.Members.Count; i++)
        {
            // The moving Whisp is left out, so menu positions differ from party indices and
            // targets maps them back. With three members and index 1, the labels are places 1 and
            // 3 plus Back, targets is [0, 2], and choice 1 means party index 2.
            if (i == index) continue;
            labels.Add(SlotLabel(i));
            targets.Add(i);
        }
        labels.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("Move {0} where? It will trade places with whoever is there", moving.DisplayName),
            labels,
            choice =>
            {
                if (choice >= targets.Count) { OpenSlotActions(index, onClosed); return; }
                int target = targets[choice];
                // Read before the swap, because afterwards Members[target] holds the moving Whisp.
                var met = PlayerParty.Members[target];
                // If Swap refuses, the player returns to the actions menu with nothing spoken.
                if (!PlayerParty.Swap(index, target)) { OpenSlotActions(index, onClosed); return; }

                string spoken = Taal.Tekst("{0} and {1} traded places. {0} is now in place {2}, and {1} in place {3}.",
                    moving.DisplayName, met.DisplayName, target + 1, index + 1);
                // The lead is read from Members[0] after the swap, so it names whoever now goes
                // out first.
                spoken += " " + Taal.Tekst("{0} now goes out first.", PlayerParty.Members[0].DisplayName);

                // Reopen the list with the moved Whisp under the cursor, so
                // moving it again is one key rather than a hunt.
                ReopenWith(spoken, target, onClosed);
            },
            () => OpenSlotActions(index, onClosed),
            Columns);
    }

    /// <summary>One move as the player reads it: where it stands, and what it does.</summary>
    private static string MoveLabel(WhispInstance whisp, int place)
    {
        // place is a zero-based index into whisp.moves; only the spoken number is shifted by one.
        return Taal.Tekst("Place {0}", place + 1) + ". " + WhispDescriber.MoveOption(whisp.moves[place]);
    }

    /// <summary>
    /// Lets the player decide which of a Whisp's moves comes first and which
    /// come next.
    /// </summary>
    private static void OpenMoveOrder(int index, Action onClosed, string spokenBefore, int cursor)
    {
        var whisp = PlayerParty.Members[index];
        // With a null list or a single move there is nothing to reorder, so the party list reopens
        // on this Whisp.
        if (whisp.moves == null || whisp.moves.Count < 2)
        {
            ReopenWith(Taal.Tekst("{0} knows only one move, so there is no order to change.", whisp.DisplayName),
                index, onClosed);
            return;
        }

        var labels = new System.Collections.Generic.List<string>();
        for (int i = 0; i < whisp.moves.Count; i++)
        {
            labels.Add(MoveLabel(whisp, i));
        }
        labels.Add(Taal.Tekst("Back"));

        string choose = Taal.Tekst("The moves of {0}. Which one do you want to move?", whisp.DisplayName);

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? choose : spokenBefore + " " + choose,
            labels,
            choice =>
            {
                if (choice >= whisp.moves.Count) { OpenSlotActions(index, onClosed); return; }
                OpenMoveTarget(index, choice, onClosed);
            },
            () => OpenSlotActions(index, onClosed),
            startIndex: System.Math.Min(cursor, labels.Count - 1));
    }

    /// <summary>
    /// The moves trade places only with one another.
    /// </summary>
    private static void OpenMoveTarget(int index, int from, Action onClosed)
    {
        var whisp = PlayerParty.Members[index];

        var labels = new System.Collections.Generic.List<string>();
        var targets = new System.Collections.Generic.List<int>();
        for (int i = 0; i < whisp.moves.Count; i++)
        {
            // Same mapping as in OpenSwapTarget: the moving entry is skipped, and targets turns a
            // menu position back into a move index.
            if (i == from) continue;
            labels.Add(MoveLabel(whisp, i));
            targets.Add(i);
        }
        labels.Add(Taal.Tekst("Back"));

        // Captured before the swap, since whisp.moves[from] is replaced below.
        string moving = MoveName(whisp.moves[from]);

        AccessibleMenu.Open(
            Taal.Tekst("Move {0} where? It will trade places with the move that is there", moving),
            labels,
            choice =>
            {
                // Back returns to the move list with the cursor on the move that was about to be
                // moved.
                if (choice >= targets.Count) { OpenMoveOrder(index, onClosed, null, from); return; }
                int target = targets[choice];
                string met = MoveName(whisp.moves[target]);

                // The two entries trade places directly in whisp.moves; nothing here goes through
                // PlayerParty.
                var held = whisp.moves[from];
                whisp.moves[from] = whisp.moves[target];
                whisp.moves[target] = held;

                OpenMoveOrder(index, onClosed,
                    Taal.Tekst("{0} and {1} traded places. {0} is now in place {2}, and {1} in place {3}.",
                        moving, met, target + 1, from + 1),
                    target);
            },
            () => OpenMoveOrder(index, onClosed, null, from));
    }

    private static string MoveName(LearnedMove move)
    {
        var definition = move.Definition;
        // Falls back to the stored moveName when the move has no Definition.
        return definition != null ? definition.name : move.moveName;
    }

    /// <summary>
    /// Works like Open, but the spoken message replaces the title and the cursor starts on the
    /// given place.
    /// </summary>
    private static void ReopenWith(string spoken, int index, Action onClosed)
    {
        // If the party is empty by now, the message is still spoken before control passes back
        // through onClosed.
        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(spoken);
            onClosed?.Invoke();
            return;
        }

        var labels = new System.Collections.Generic.List<string>();
        for (int i = 0; i < PlayerParty.Members.Count; i++)
        {
            labels.Add(SlotLabel(i));
        }
        labels.Add(Taal.Tekst("Close"));

        AccessibleMenu.Open(
            spoken,
            labels,
            choice =>
            {
                if (choice >= PlayerParty.Members.Count) { onClosed?.Invoke(); return; }
                OpenSlotActions(choice, onClosed);
            },
            onClosed,
            Columns,
            index);
    }
}
