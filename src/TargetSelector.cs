using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The accessible way to pick who the player is targeting, for the people
/// Tab cannot help.
///
/// Tab steps through whoever the game has decided is in range, one press at
/// a time. It is fine for somebody who can see the room; it is several
/// key-presses and a guess, per person, for anyone who cannot.
///
/// So this offers the whole list instead, every eligible target at once,
/// nearest first, in a menu the player walks with their own arrow keys. One
/// press and they have chosen.
///
/// It is opt-in rather than a change to Tab, so anybody who finds the cycle
/// to their liking keeps it exactly as it is.
///
/// The levels differ only in what is hotkeyed and what counts as a target,
/// so that is all that is left in the subclasses.
/// </summary>
public abstract class TargetSelector : MonoBehaviour
{
    public LevelLoader levelLoader;

    /// <summary>Pressed together with Ctrl and Shift.</summary>
    protected abstract KeyCode Hotkey { get; }

    protected abstract bool GamepadPressed { get; }
    protected abstract string MenuTitle { get; }
    protected abstract string NothingHereMessage { get; }

    /// <summary>Everything that could be chosen, good or bad; the caller
    /// filters and labels.</summary>
    protected abstract List<Transform> GetCandidates();
    protected abstract string LabelFor(Transform candidate);

    private void Update()
    {
        // No menu while gameplay input is blocked. The gamepad path needs no modifier keys.
        if (GameplayInput.Blocked) return;

        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        if ((ctrl && shift && Input.GetKeyDown(Hotkey)) || GamepadPressed)
        {
            OpenSelector();
        }
    }

    private void OpenSelector()
    {
        if (levelLoader == null) return;

        List<Transform> candidates = new List<Transform>();
        foreach (Transform candidate in GetCandidates())
        {
            // Destroyed or inactive candidates are dropped, so the menu lists only what is really
            // there now.
            if (candidate == null) continue;
            if (!candidate.gameObject.activeInHierarchy) continue;
            candidates.Add(candidate);
        }

        if (candidates.Count == 0)
        {
            SapiSpeech.Speak(NothingHereMessage);
            return;
        }

        Transform from = levelLoader.player;
        if (from != null)
        {
            // Sorted only when there is a player to measure from. Otherwise the order from
            // GetCandidates stands and Describe leaves out the distance.
            candidates.Sort((a, b) => FlatDistance(from, a).CompareTo(FlatDistance(from, b)));
        }

        List<string> labels = new List<string>();
        foreach (Transform candidate in candidates)
        {
            labels.Add(Describe(from, candidate));
        }
        // Cancel goes last, so every menu index below candidates.Count maps straight onto a
        // candidate.
        labels.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(MenuTitle, labels, selectedIndex =>
        {
            // The last entry is Cancel.
            if (selectedIndex >= candidates.Count) return;

            levelLoader.SetPlayerChosenTarget(candidates[selectedIndex]);
            // This repeats the full label, distance included, as it was when the menu opened.
            SapiSpeech.Speak(Taal.Tekst("{0} selected.", labels[selectedIndex]));
        });
    }

    private string Describe(Transform from, Transform candidate)
    {
        string label = LabelFor(candidate);
        if (from == null) return label;

        // Rounded to whole meters. For example, 1.4 reads "1 meter" and 0.4 reads "0 meters".
        int meters = Mathf.RoundToInt(FlatDistance(from, candidate));
        return Taal.Tekst(meters == 1 ? "{0}, {1} meter" : "{0}, {1} meters", label, meters);
    }

    /// <summary>Ground distance. Height is ignored so somebody standing above
    /// or below the player does not read as being further away.</summary>
    private static float FlatDistance(Transform from, Transform to)
    {
        Vector3 a = from.position;
        Vector3 b = to.position;
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }
}
