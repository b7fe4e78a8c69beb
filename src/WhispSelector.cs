using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds the Whisps in the current room: W on the keyboard, D-pad up on a gamepad.
/// </summary>
public class WhispSelector : TargetSelector
{
    protected override KeyCode Hotkey => KeyCode.W;
    protected override bool GamepadPressed => Gamepad.DpadUp;

    protected override string MenuTitle => Taal.Tekst("Whisps here");
    protected override string NothingHereMessage => Taal.Tekst("There are no Whisps here.");

    protected override List<Transform> GetCandidates()
    {
        var list = new List<Transform>();
        foreach (var whisp in levelLoader.CurrentWhisps)
        {
            // Skips entries that have been destroyed or deactivated.
            if (whisp == null || !whisp.gameObject.activeInHierarchy) continue;

            // A wild Whisp that has gone away and is waiting to come back is not listed.
            var w = whisp.GetComponent<Whisp>();
            // A Whisp that is away has its collider off and cannot be talked to, so it is not
            // offered; objects without a Whisp component are still listed.
            if (w != null && w.IsAway) continue;

            list.Add(whisp);
        }
        return list;
    }

    protected override string LabelFor(Transform candidate)
    {
        var whisp = candidate.GetComponent<Whisp>();
        string label = SpokenName.Of(candidate, whisp != null ? whisp.whispName : null);
        // With no type, only the spoken name is read.
        if (whisp == null || string.IsNullOrEmpty(whisp.whispType)) return label;
        return Taal.Tekst("{0}, {1} type", label, WhispDescriber.Types(whisp.whispType));
    }
}
