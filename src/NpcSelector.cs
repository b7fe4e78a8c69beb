/*
 * Gives TargetSelector the room's NPCs from levelLoader.CurrentNpcs, opened with N or the
 * gamepad's right d-pad, and labels each one through SpokenName.Of.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads the room's NPCs from LevelLoader:
/// People in the room: N.
/// </summary>
public class NpcSelector : TargetSelector
{
    protected override KeyCode Hotkey => KeyCode.N;
    protected override bool GamepadPressed => Gamepad.DpadRight;
    protected override string MenuTitle => Taal.Tekst("People here");
    protected override string NothingHereMessage => Taal.Tekst("There is nobody here.");

    protected override List<Transform> GetCandidates() => levelLoader.CurrentNpcs;

    protected override string LabelFor(Transform candidate)
    {
        // A candidate without an NPC component passes null as its name; a battle trainer also gets
        // its StatusSuffix appended.
        var npc = candidate.GetComponent<NPC>();
        string label = SpokenName.Of(candidate, npc != null ? npc.npcName : null);

        var trainer = candidate.GetComponent<TrainerBattleNpc>();
        if (trainer != null)
            label += trainer.StatusSuffix;

        return label;
    }
}
