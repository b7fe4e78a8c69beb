using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A whisp trainer whose trade is attack moves rather than whisps: she puts an
/// attack back in an expedition member's list.
///
/// A move can be put back when the member's species has reached it by its level
/// (its starting moves, or its learnset up to its level) and the member does not
/// know it now. Nothing is charged for it.
/// </summary>
public class MoveTutorNpc : MonoBehaviour, IInteractScene
{
    /// <summary>The trainer's name as Taal writes it, for the line that names her.</summary>
    public string tutorName = "the move tutor";

    /// <summary>Recorded greeting. With both this and greetingLine empty
    /// there is no greeting.</summary>
    public string greetingClip;
    public string greetingLine;

    bool running;

    // ----- IInteractScene --------------------------------------------------

    public void Begin()
    {
        // This refuses a second Begin while the greeting is still playing, so only one Run is
        // active at a time.
        if (running) return;
        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        // A clip with no line still plays, with the default wording as its written line.
        if (!string.IsNullOrEmpty(greetingClip) || !string.IsNullOrEmpty(greetingLine))
            yield return SceneDialogue.Play(greetingClip, string.IsNullOrEmpty(greetingLine)
                    ? "I can put back anything one of yours has forgotten, so long as it was old enough to know it. Who are we talking about?"
                    : greetingLine,
                transform.position, SpokenName.Of(transform, tutorName));

        // Input is released and running cleared before any menu opens. The menus run outside the
        // cutscene, and Begin works again as soon as the greeting ends.
        Finish();
        ChooseWhisp();
    }

    void Finish()
    {
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    // ----- choosing -------------------------------------------------------

    void ChooseWhisp()
    {
        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("You have nobody with you."));
            return;
        }

        var options = new List<string>();
        var choices = new List<WhispInstance>();
        foreach (var whisp in PlayerParty.Members)
        {
            int waiting = Forgotten(whisp).Count;
            // Every member is listed, even one with nothing waiting. Choosing that one says so and
            // reopens this menu.
            choices.Add(whisp);
            options.Add(waiting == 0
                ? Taal.Tekst("{0}, level {1}, nothing to put back", whisp.DisplayName, whisp.level)
                : waiting == 1
                    ? Taal.Tekst("{0}, level {1}, one move to put back", whisp.DisplayName, whisp.level)
                    : Taal.Tekst("{0}, level {1}, {2} moves to put back", whisp.DisplayName, whisp.level, waiting));
        }
        options.Add(Taal.Tekst("Never mind"));

        AccessibleMenu.Open(Taal.Tekst("Which one?"), options, index => {
            // The only index past the whisps is "Never mind", which ends the conversation without
            // reopening anything.
            if (index >= choices.Count) return;
            ChooseMove(choices[index]);
        });
    }

    /// <summary>
    /// Everything this species has reached by its level and does not know now: its
    /// startingMoves first, then its learnset, lowest level first. A name with no
    /// move record is left out, since it cannot be taught anyway.
    /// </summary>
    static List<string> Forgotten(WhispInstance whisp)
    {
        var forgotten = new List<string>();
        void Consider(string moveName)
        {
            // A move listed twice, or found in both startingMoves and learnset, is offered once,
            // at its first position.
            if (string.IsNullOrEmpty(moveName) || forgotten.Contains(moveName)) return;
            if (whisp.KnowsMove(moveName)) return;
            // A name no move record has: nothing to offer.
            if (WhispDatabase.GetMove(moveName) == null) return;
            forgotten.Add(moveName);
        }

        var species = whisp != null ? whisp.Species : null;
        if (species == null) return forgotten;

        if (species.startingMoves != null)
            foreach (var moveName in species.startingMoves) Consider(moveName);

        if (species.learnset != null)
        {
            // The sort works on a copy, so the species' own learnset keeps its order. List.Sort is
            // not stable, so entries at equal levels can come in either order.
            var reached = new List<LearnedAtLevel>(species.learnset);
            reached.Sort((a, b) => a.level.CompareTo(b.level));
            // A move taught at level 12 counts as reached at level 12 itself.
            foreach (var taught in reached)
                if (taught.level <= whisp.level) Consider(taught.move);
        }

        return forgotten;
    }

    void ChooseMove(WhispInstance whisp)
    {
        var waiting = Forgotten(whisp);

        // Nothing to put back: say so and go back to choosing a whisp.
        if (waiting.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("{0} already knows everything it is old enough to know. Come back when it has grown a little.", whisp.DisplayName));
            ChooseWhisp();
            return;
        }

        var options = new List<string>();
        foreach (var moveName in waiting) options.Add(Describe(moveName));
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(Taal.Tekst("{0} could have known these. Which one?", whisp.DisplayName), options, index => {
            // Both "Back" and dismissing the menu return to the whisp list.
            if (index >= waiting.Count) { ChooseWhisp(); return; }
            Teach(whisp, waiting[index]);
        }, () => ChooseWhisp());
    }

    /// <summary>The move's details as WhispDescriber words them, or just its
    /// name when there is no move record.</summary>
    static string Describe(string moveName)
    {
        var move = WhispDatabase.GetMove(moveName);
        return move == null ? moveName : WhispDescriber.MoveDetail(move);
    }

    // ----- the change -----------------------------------------------------

    void Teach(WhispInstance whisp, string moveName)
    {
        // Four is the limit of known moves here. Below it the move is simply added, with no choice
        // offered.
        if (whisp.moves.Count < 4)
        {
            whisp.TryLearnMove(moveName);
            SapiSpeech.Speak(Taal.Tekst("{0} remembered {1}.", whisp.DisplayName, moveName));
            ChooseWhisp();
            return;
        }

        var options = new List<string>();
        foreach (var known in whisp.moves) options.Add(Taal.Tekst("Forget {0}", WhispDescriber.MoveOption(known)));
        options.Add(Taal.Tekst("Leave it as it is"));

        AccessibleMenu.Open(Taal.Tekst("{0} already knows four. What should go, to make room for {1}?", whisp.DisplayName, moveName), options, index => {
            // "Leave it as it is" goes back to this whisp's move list, not to the whisp list.
            if (index >= whisp.moves.Count) { ChooseMove(whisp); return; }
            // The name is read before ReplaceMove so that the line below can still name the
            // forgotten move.
            var gone = whisp.moves[index].moveName;
            whisp.ReplaceMove(index, moveName);
            SapiSpeech.Speak(Taal.Tekst("{0} forgot {1} and remembered {2}. And I can put {1} back too, whenever you like.", whisp.DisplayName, gone, moveName));
            ChooseWhisp();
        }, () => ChooseMove(whisp));
    }
}
