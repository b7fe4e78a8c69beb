/*
 * Checks how the command line is read into DevStart, that saves and the licence file are sealed so
 * hand edits are refused, and that the catch ledger's signed chain breaks when a proof is changed.
 * Tests that touch files start from TestWorld.Fresh. StandInARoom loads a small room first,
 * because a save made outside a room does not read back. Tests that read switches clear them with
 * an empty command line, so later tests start with none.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>The command line, the sealed save and licence files, and the catch chain.</summary>
public class StartAndSaveTests
{
    [Fact]
    public void TheSwitchesAreRead()
    {
        // Game.dll and -batchmode are skipped. Each known switch takes the arguments after it, and
        // -devstart takes a room and then an optional x,y,z position.
        DevStart.ReadCommandLine(new[] { "Game.dll", "-batchmode", "-demo", "BlackoutWalk",
            "-devstart", "hedzar_village", "1.5,0,-2", "-updateurl", "http://127.0.0.1:8/v.json", "-checkupdatereturn" });

        Assert.Equal("BlackoutWalk", DevStart.DemoAction);
        Assert.True(DevStart.Requested);
        Assert.Equal("hedzar_village", DevStart.RequestedRoom);
        Assert.True(DevStart.HasPosition);
        // "1.5,0,-2" parses to x 1.5, y 0 and z -2.
        Assert.Equal(new Vector3(1.5f, 0f, -2f), DevStart.RequestedPosition);
        Assert.Equal("http://127.0.0.1:8/v.json", DevStart.UpdateUrl);
        Assert.True(DevStart.CheckUpdateReturn);
        // No -market switch was given, so the market action stays null.
        Assert.Null(DevStart.MarketAction);
        DevStart.ReadCommandLine(new string[0]);
    }

    [Fact]
    public void AMistypedOrEmptySwitchSetsNothing()
    {
        // A misspelt switch, a -devstart with no room, and a position that is not one.
        DevStart.ReadCommandLine(new[] { "Game.dll", "-dmeo", "BlackoutWalk", "-devstart", "-market", "chain" });
        // -dmeo is not a switch, so its argument sets no demo action.
        Assert.Null(DevStart.DemoAction);
        // A -devstart followed straight by another switch has no room, so nothing is requested,
        // while -market still reads its value.
        Assert.False(DevStart.Requested);
        Assert.Equal("chain", DevStart.MarketAction);

        DevStart.ReadCommandLine(new[] { "Game.dll", "-devstart", "hedzar_village", "1,2" });
        Assert.True(DevStart.Requested);
        // Two numbers are not a position, yet the room on its own is still requested.
        Assert.False(DevStart.HasPosition);
        DevStart.ReadCommandLine(new string[0]);
    }

    [Fact]
    public void AnUnknownDemoEndsTheRunWithAFailure()
    {
        TestWorld.Fresh();
        DevStart.ReadCommandLine(new[] { "-demo", "NoSuchWalk" });
        // An unknown demo name makes the run ask to quit with exit code 1 instead of playing.
        DemoRun.Begin();
        DevStart.ReadCommandLine(new string[0]);

        Assert.True(EngineLoop.QuitRequested);
        Assert.Equal(1, EngineLoop.ExitCode);
    }

    [Fact]
    public void ASaveIsWrittenAndReadBack()
    {
        TestWorld.Fresh();
        StandInARoom();
        SaveIdentity.NewOne();
        string id = SaveIdentity.Current;
        PlayerWallet.RestoreAll(1234, 0);
        GameFlags.RestoreAll(new[] { "chose_starter" });
        // Slot 1 gets the identity, 1234 credits and the one flag.
        SaveSystem.Save(1);

        // A new identity and an emptied wallet and flag set, so the load below must bring each one
        // back from the file.
        SaveIdentity.NewOne();
        PlayerWallet.RestoreAll(0, 0);
        GameFlags.RestoreAll(null);
        Assert.True(SaveSystem.TryLoad(1, out string message), message);

        Assert.Null(message);
        Assert.Equal(id, SaveIdentity.Current);
        Assert.Equal(1234, PlayerWallet.Credits);
        Assert.True(GameFlags.IsSet("chose_starter"));
    }

    [Fact]
    public void AHandEditedSaveIsRefused()
    {
        TestWorld.Fresh();
        StandInARoom();
        SaveIdentity.NewOne();
        PlayerWallet.RestoreAll(100, 0);
        SaveSystem.Save(1);

        string path = SlotFile();
        // Raises the credits in the written file. The NotEqual check shows the pattern matched, so
        // the refusal below comes from the edit.
        string edited = Regex.Replace(File.ReadAllText(path), "\"credits\":\\s*100", "\"credits\":999999");
        Assert.NotEqual(File.ReadAllText(path), edited);
        File.WriteAllText(path, edited);

        Assert.False(SaveSystem.ReadsBack(1));
        Assert.False(SaveSystem.TryLoad(1, out _));
        // The refused load leaves the wallet at 100.
        Assert.Equal(100, PlayerWallet.Credits);
    }

    [Fact]
    public void AHandEditedLicenceFileIsRefused()
    {
        string dir = TestWorld.Fresh();
        StandInARoom();
        SaveIdentity.NewOne();
        SaveSystem.Save(1);

        // A genuine seal lifted off a save, put over a licence written by hand; and the same
        // licence as the spare copy with no seal at all.
        string seal = File.ReadAllLines(SlotFile())[0];
        string forged = "{\"key\":\"PB-AAAA-BBBB-CCCC-DDDD\",\"email\":\"someone@example.com\",\"activatedOn\":\"2024-01-01\"}";
        // The seal lifted from a save's first line goes on the first line, above the hand-written
        // licence.
        File.WriteAllText(Path.Combine(dir, "license.json"), seal + "\n" + forged);
        // The .bak copy holds the same licence with no seal at all.
        File.WriteAllText(Path.Combine(dir, "license.json.bak"), forged);

        License.UnlockedForTesting = false;
        License.KeyForTesting = null;
        // License reads its file once a process; make it read this one.
        typeof(License).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        // Neither file is accepted, so the copy stays locked.
        Assert.False(License.IsUnlocked);
        Assert.Equal("", License.Key);
    }

    [Fact]
    public void ACatchChainVerifiesUntilAProofIsAltered()
    {
        TestWorld.Fresh();
        // Sends the ledger to a file of its own; the end of the test sets it back.
        CatchLedger.FileForTesting = "catches_test.json";
        CatchLedger.Forget();
        SaveIdentity.NewOne();

        Assert.NotNull(CatchLedger.Record(new WhispInstance { speciesName = "Sproutle", level = 5, natureName = "Calm" }, "hedzar_valley", "caught"));
        Assert.NotNull(CatchLedger.Record(new WhispInstance { speciesName = "Guppunch", level = 7, natureName = "Bold" }, "hedzar_valley", "caught"));
        // Two fresh records must verify in order before any edit.
        Assert.True(CatchLedger.VerifyChain(out string problem), problem);

        // The second proof's level, raised by hand on disk.
        string path = CatchLedger.FilePath;
        // Changes level 7 to 70 in the second record; the NotEqual check shows the edit took
        // place.
        string edited = Regex.Replace(File.ReadAllText(path), "\"level\":\\s*7", "\"level\":70");
        Assert.NotEqual(File.ReadAllText(path), edited);
        File.WriteAllText(path, edited);
        // Forget drops the ledger held in memory, so VerifyChain reads the edited file.
        CatchLedger.Forget();

        Assert.False(CatchLedger.VerifyChain(out problem));
        // The check names the first proof that fails, here the second.
        Assert.Equal("proof 2 is not signed by this installation", problem);
        CatchLedger.FileForTesting = null;
        CatchLedger.Forget();
    }

    static string SlotFile()
    {
        // Slot 1's file under the persistent data folder.
        return Path.Combine(Application.persistentDataPath, "Saves", "slot1.json");
    }

    /// <summary>A loader standing in a bare room, since a save without a room does not read back.</summary>
    static void StandInARoom()
    {
        string rooms = Path.Combine(Application.streamingAssetsPath, "Rooms");
        // The room file is written into the streaming assets, from which LoadRoom then loads it by
        // its id.
        Directory.CreateDirectory(rooms);
        File.WriteAllText(Path.Combine(rooms, "test_save_room.json"),
            "{\"id\":\"test_save_room\",\"displayName\":\"The Test Room\",\"width\":10,\"depth\":10}");
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = new GameObject("Player").transform;
        Assert.True(loader.LoadRoom("test_save_room"));
    }
}
