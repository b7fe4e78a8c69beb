using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where -demo &lt;name&gt; goes: starts the check run of that name, which then plays on its own and
/// quits with its own exit code. The name is the run's class name, in any case, with or without
/// "Walk" (-demo BlackoutWalk, -demo blackout). An unknown name is said, and the game quits with 1.
/// </summary>
public static class DemoRun
{
    static readonly Dictionary<string, Action> Runs = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
    {
        { "BlackoutWalk", BlackoutWalk.Begin },
        { "BreederWalk", BreederWalk.Begin },
        { "ChampionshipWalk", ChampionshipWalk.Begin },
        { "CreditsWalk", CreditsWalk.Begin },
        { "EighthHallWalk", EighthHallWalk.Begin },
        { "GrottenWalk", GrottenWalk.Begin },
        { "GuardianWalk", GuardianWalk.Begin },
        { "InstellingenWalk", InstellingenWalk.Begin },
        { "KompasWalk", KompasWalk.Begin },
        { "LodgeLossWalk", LodgeLossWalk.Begin },
        { "LodgeWalk", LodgeWalk.Begin },
        { "MeldingenWalk", MeldingenWalk.Begin },
        { "MountainWalk", MountainWalk.Begin },
        { "OnboardingWalk", OnboardingWalk.Begin },
        { "PonthyWalk", PonthyWalk.Begin },
        { "SaveReisWalk", SaveReisWalk.Begin },
        { "ScorchWalk", ScorchWalk.Begin },
        { "SedgewaterWalk", SedgewaterWalk.Begin },
        { "ShopWalk", ShopWalk.Begin },
        { "StappenWalk", StappenWalk.Begin },
        { "StaticForestWalk", StaticForestWalk.Begin },
        { "StorageWalk", StorageWalk.Begin },
        { "SunlaidWalk", SunlaidWalk.Begin },
        { "TrenchmoorWalk", TrenchmoorWalk.Begin },
        { "VerhaalWalk", VerhaalWalk.Begin },
        { "WhiskerWalk", WhiskerWalk.Begin },
    };

    /// <summary>Starts the run DevStart.DemoAction names.</summary>
    public static void Begin()
    {
        string name = DevStart.DemoAction ?? "";
        Action run;
        if (Runs.TryGetValue(name, out run) || Runs.TryGetValue(name + "Walk", out run))
        {
            Debug.Log("DemoRun: starting " + name + ".");
            run();
            return;
        }

        string unknown = "There is no check run called " + name + ".";
        Debug.LogError("DemoRun: " + unknown + " Known: " + string.Join(", ", new List<string>(Runs.Keys).ToArray()) + ".");
        SapiSpeech.Speak(unknown);
        Application.Quit(1);
    }
}
