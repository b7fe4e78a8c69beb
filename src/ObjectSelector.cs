/*
 * Gives TargetSelector the room's props from levelLoader.CurrentProps, opened with O or the
 * gamepad's left d-pad.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads the room's named props from LevelLoader: Things here: O.
/// </summary>
public class ObjectSelector : TargetSelector
{
    protected override KeyCode Hotkey => KeyCode.O;
    protected override bool GamepadPressed => Gamepad.DpadLeft;
    protected override string MenuTitle => Taal.Tekst("Objects here");
    protected override string NothingHereMessage => Taal.Tekst("There is nothing here to walk up to.");

    protected override List<Transform> GetCandidates() => levelLoader.CurrentProps;

    protected override string LabelFor(Transform candidate)
    {
        // Each label comes from SpokenName.Of, given the RoomProp's displayName, or null when the
        // candidate has no RoomProp.
        var prop = candidate.GetComponent<RoomProp>();
        return SpokenName.Of(candidate, prop != null ? prop.displayName : null);
    }
}
