using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
        PressAndSettle(KeyCode.UpArrow);
        PressAndSettle(KeyCode.Return);                      // slot 1
        Assert.StartsWith("How are you going to play?", AccessibleMenu.CurrentTitle);
        PressAndSettle(KeyCode.DownArrow);                   // from mouse and keyboard to the controller
        PressAndSettle(KeyCode.Return);
        Assert.Equal(AudioSettings.Controls.Controller, AudioSettings.ControlScheme);
    }

    [Fact]
    public void AQuietUpdateCheckEndingAfterContinueLeavesTheGameWithoutTheMainMenu()
    {
        FirstStart();
        LevelLoader.Instance.LoadRoom(LevelLoader.Instance.startingRoom);
        SaveSystem.Save(1);
        // A server on this machine that says nothing until it hangs up.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        DevStart.ReadCommandLine(new[] { "-updateurl", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/version.json" });
        PressAndSettle(KeyCode.Return);                      // English
        PressAndSettle(KeyCode.Return);                      // the screen reader, and the quiet check begins
        PressAndSettle(KeyCode.UpArrow);
        PressAndSettle(KeyCode.Return);                      // Continue Game
        PressAndSettle(KeyCode.UpArrow);
        PressAndSettle(KeyCode.Return);                      // slot 1
        Assert.True(GameSession.IsActive);
        Assert.False(AccessibleMenu.IsOpen);

        silent.AcceptTcpClient().Close();
        silent.Stop();
        FieldInfo busy = typeof(UpdateCheck).GetField("busy", BindingFlags.Static | BindingFlags.NonPublic);
        for (int i = 0; i < 1000 && (bool)busy.GetValue(null); i++)
        {
            TestWorld.Frames(1);
            System.Threading.Thread.Sleep(10);
        }
        TestWorld.Frames(3);
        DevStart.ReadCommandLine(new string[0]);
        GameSession.IsActive = false;
        Assert.False((bool)busy.GetValue(null));
        Assert.False(AccessibleMenu.IsOpen);
    }
}
