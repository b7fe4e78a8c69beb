/*
 * Opens a spoken menu of places the player can be pointed toward, on Ctrl+Shift+B or the gamepad's
 * d-pad down. The story objective, if any, comes first, then the current room's beacons, then
 * Cancel. Picking an entry resolves its target name through the level loader and hands the target
 * back as the player's chosen destination.
 */
using UnityEngine;
using System.Collections.Generic;

public class BeaconSelector : MonoBehaviour
{
    public LevelLoader levelLoader;

    void Update()
    {
        if (GameplayInput.Blocked) return;

        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // `&&` binds tighter than `||`, so the d-pad alone opens the menu, while the keyboard
        // needs Ctrl, Shift and a fresh press of B together.
        if ((ctrl && shift) && Input.GetKeyDown(KeyCode.B) || Gamepad.DpadDown)
        {
            OpenSelector();
        }
    }

    void OpenSelector()
    {
        if (levelLoader == null) return;

        List<BeaconEntryData> beacons = levelLoader.CurrentBeacons;
        StoryObjectiveData objective = levelLoader.GetCurrentStoryObjective();

        bool hasBeacons = beacons != null && beacons.Count > 0;

        if (!hasBeacons && objective == null)
        {
            SapiSpeech.Speak(Taal.Tekst("No locations to choose from here."));
            return;
        }

        // The objective, when there is one, comes first; the beacons of
        // this room follow it.
        List<string> labels = new List<string>();
        // This list runs parallel to `labels`, index for index. It gets no entry for Cancel, so
        // Cancel's index equals `targetNames.Count`.
        List<string> targetNames = new List<string>();
        bool hasObjectiveEntry = objective != null;

        if (hasObjectiveEntry)
        {
            labels.Add(Taal.Tekst(objective.label));
            targetNames.Add(objective.targetName);
        }
        if (hasBeacons)
        {
            foreach (BeaconEntryData b in beacons)
            {
                labels.Add(Taal.Tekst(b.label));
                targetNames.Add(b.targetName);
            }
        }

        labels.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(Taal.Tekst("Locations"), labels, (int selectedIndex) =>
        {
            // This catches Cancel, and any index past the last target, without changing the
            // current target.
            if (selectedIndex >= targetNames.Count) return;

            Transform target = levelLoader.ResolveNamedTarget(targetNames[selectedIndex]);

            if (target == null)
            {
                SapiSpeech.Speak(Taal.Tekst("{0} is no longer here.", labels[selectedIndex]));
                // The menu reopens, rebuilt from the room's current beacons and objective, so the
                // entry that has gone is no longer offered.
                OpenSelector();
                return;
            }

            // Picking the top entry when it IS the storyline's own target
            // puts the direction back on the story rather than on a
            // detour; choosing anything else overrides it.
            bool backToObjective = hasObjectiveEntry && selectedIndex == 0;
            levelLoader.SetPlayerChosenTarget(target, backToObjective);
            SapiSpeech.Speak(Taal.Tekst("{0} selected.", labels[selectedIndex]));
        }, null, 1, 0, true);
    }
}
