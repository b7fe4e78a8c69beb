using System;
using System.IO;
using System.Reflection;
using UnityEngine;

// The engine stand-in keeps one world per process, so the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared set-up for the tests: a fresh world, a temporary data folder and stepped frames.</summary>
public static class TestWorld
{
    /// <summary>Empties the world and points Application.persistentDataPath at a new temporary folder.</summary>
    public static string Fresh()
    {
        EngineLoop.Reset();
        ForgetWhatTheLastWorldLeftOpen();
        string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable(EngineLoop.DataFolderVariable, dir);
        return dir;
    }

    /// <summary>
    /// A world emptied mid-way leaves the game's static "open" and "busy" marks set, with nothing
    /// left to clear them; in the game they last as long as the process, so only the tests reset them.
    /// </summary>
    static void ForgetWhatTheLastWorldLeftOpen()
    {
        const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        typeof(AccessibleMenu).GetProperty("IsOpen", Any).SetValue(null, false);
        typeof(AccessibleMenu).GetProperty("LastClosedFrame", Any).SetValue(null, -1);
        typeof(NameEntry).GetProperty("IsOpen", Any).SetValue(null, false);
        typeof(ScreenOverlay).GetField("openCount", Any).SetValue(null, 0);
        typeof(UpdateCheck).GetField("busy", Any).SetValue(null, false);
        GameplayInput.CutscenePlaying = false;
        GameplayInput.GuidePlaying = false;
        DialogueGate.IsSpeaking = false;
    }

    /// <summary>Runs n frames of the player loop, each dt seconds long, without waiting on the clock.</summary>
    public static void Frames(int n, float dt = 1f / 30f)
    {
        for (int i = 0; i < n; i++) EngineLoop.Step(dt);
    }

    /// <summary>Runs frames until the condition holds; false when it never did within maxSeconds of game time.</summary>
    public static bool Until(Func<bool> condition, float maxSeconds = 60f, float dt = 1f / 30f)
    {
        for (float t = 0; t < maxSeconds; t += dt)
        {
            if (condition()) return true;
            EngineLoop.Step(dt);
        }
        return condition();
    }
}
