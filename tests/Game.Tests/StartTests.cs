using UnityEngine;
using Xunit;

/// <summary>The game's start as a player meets it, driven by key presses and stepped frames.</summary>
public class StartTests
{
    static void PressAndSettle(KeyCode key)
    {
        Input.Press(key);
        TestWorld.Frames(3);
    }

    static void FirstStart()
    {
        TestWorld.Fresh();
        AudioSettings.Reload();
        GameStart.BuildScene();
        TestWorld.Frames(70);   // past any frame number spoken in an earlier test
    }

    [Fact]
    public void FirstStartAsksLanguageThenVoiceThenSpeaksTheMainMenu()
    {
        FirstStart();
        Assert.Equal(TaalKeuze.Vraag, AccessibleMenu.CurrentTitle);
        PressAndSettle(KeyCode.Return);                      // English
        Assert.Equal(StemKeuze.Vraag, AccessibleMenu.CurrentTitle);
        PressAndSettle(KeyCode.Return);                      // the screen reader
        Assert.EndsWith("Main Menu", AccessibleMenu.CurrentTitle);
        Assert.EndsWith("Settings", SapiSpeech.LastSpoken);   // the second choice, with no save yet
        PressAndSettle(KeyCode.UpArrow);
        Assert.Equal("New Game", SapiSpeech.LastSpoken);
        PressAndSettle(KeyCode.Escape);
        Assert.True(EngineLoop.QuitRequested);
    }

    [Fact]
    public void NewGameControlSchemeChoiceIsKept()
    {
        FirstStart();
        PressAndSettle(KeyCode.Return);
        PressAndSettle(KeyCode.Return);
        PressAndSettle(KeyCode.UpArrow);
        PressAndSettle(KeyCode.Return);                      // New Game
        PressAndSettle(KeyCode.Return);                      // slot 1
        Assert.StartsWith("How are you going to play?", AccessibleMenu.CurrentTitle);
        PressAndSettle(KeyCode.DownArrow);                   // from mouse and keyboard to the controller
        PressAndSettle(KeyCode.Return);
        Assert.Equal(AudioSettings.Controls.Controller, AudioSettings.ControlScheme);
    }
}
