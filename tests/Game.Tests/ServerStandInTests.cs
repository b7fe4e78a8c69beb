/*
 * Runs the game's market, licence-activation and update checks against in-process servers, started
 * the way the command line starts them, and checks what the game says or logs. StartGame resets
 * the game's static state, points market.json at one market server kept for the whole test, and
 * reads the switches. Each check is then begun, and either RunUntilQuit steps frames until the
 * game quits or Ask steps frames until one callback answers. Every log message is gathered in log,
 * and Failures picks the failing lines out of it for assertion messages. Dispose stops whatever
 * servers a test started and puts the statics back, so the next test begins clean.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using StandIns;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's own market, licence and update checks, run against the local server stand-ins the
/// way the command line starts them. The market runs start behind the licence check: the test
/// sets License.UnlockedForTesting, as no real key is used here.
/// </summary>
public class ServerStandInTests : IDisposable
{
    private readonly List<string> log = new List<string>();
    /// <summary>
    /// Started by the first StartGame of a test and kept for its later starts, so the duo's seller,
    /// buyer and returning seller all talk to one market. xUnit makes a new instance of this class
    /// for each test, so tests never share it.
    /// </summary>
    private MarketServer market;
    /// <summary>
    /// Null unless a test starts its own server; Dispose stops only those that were started.
    /// </summary>
    private LicenseServer licence;
    private UpdateServer updates;

    public void Dispose()
    {
        market?.Stop();
        licence?.Stop();
        updates?.Stop();
        License.UnlockedForTesting = false;
        License.KeyForTesting = null;
        InstallationKey.FileForTesting = null;
        InstallationKey.Forget();
        SaveIdentity.SetForTesting(null);
        CatchLedger.Forget();
        MarketConfig.Forget();
        // An empty command line clears every switch read during the test.
        DevStart.ReadCommandLine(new string[0]);
        GameSession.IsActive = false;
        // Clears the host redirection that the activation test sets.
        Environment.SetEnvironmentVariable("UNITY_HOST_REDIRECT", null);
    }

    [Fact]
    public void TheMarketFlowPasses()
    {
        // The second argument is the licence key the game reports; null leaves it unset.
        StartGame(null, "TEST-FLOW", "-market", "flow");
        MarketFlowCheck.Begin();
        Assert.Equal(0, RunUntilQuit());
    }

    [Fact]
    public void TheMarketDuoPassesAsSellerBuyerAndReturningSeller()
    {
        // The seller's data folder is kept, so the third start runs on the same computer with the
        // same installation key and files.
        string seller = StartGame(null, "TEST-SELLER", "-market", "duo1");
        StandInTheHospital();
        MarketDuoCheck.Begin(DevStart.MarketAction);
        Assert.Equal(0, RunUntilQuit());

        StartGame(null, "TEST-BUYER", "-market", "duo2");
        StandInTheHospital();
        MarketDuoCheck.Begin(DevStart.MarketAction);
        Assert.Equal(0, RunUntilQuit());

        // The seller's own computer again, in a new start of the game.
        StartGame(seller, "TEST-SELLER", "-market", "duo3");
        StandInTheHospital();
        // Create is non-public and static, so reflection is needed to call it; the first two
        // starts do not call it.
        typeof(MessageBox).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        MarketDuoCheck.Begin(DevStart.MarketAction);
        Assert.Equal(0, RunUntilQuit());
    }

    [Fact]
    public void TwoPlayersFightTheSameBattleThroughTheMarket()
    {
        StartGame(null, null, "-market", "pvpduo");
        PvpDuoCheck.Begin(DevStart.MarketAction);
        Assert.Equal(0, RunUntilQuit());
    }

    [Fact]
    public void TwoPlayersChatThroughTheMarket()
    {
        StartGame(null, null, "-market", "chatduo");
        ChatDuoCheck.Begin();
        Assert.Equal(0, RunUntilQuit());
    }

    [Fact]
    public void AnUnlicensedCopyHearsTheGamesOwnRefusal()
    {
        StartGame(null, null, "-market", "register");
        // StartGame unlocks the licence for every test; turning it off again here makes Register
        // meet the game's own licence refusal.
        License.UnlockedForTesting = false;

        MarketClient.Result said = Ask<MarketClient.Result>(MarketClient.Register);

        Assert.False(said.Ok);
        Assert.Contains("The marketplace is for licensed copies", said.Spoken);
    }

    [Fact]
    public void AComputerTheMarketDoesNotKnowIsRefused()
    {
        StartGame(null, "TEST-KEYS", "-market", "balance");
        // Registering first gives the market a known key pair for this licence.
        Assert.True(Ask<MarketClient.Result>(MarketClient.Register).Ok);

        // Another key pair on the same licence, never registered: its signature proves nothing.
        InstallationKey.FileForTesting = "installation_other.key";
        // Forget drops the key held in memory, so the Balance call below signs with the key pair
        // from the other file.
        InstallationKey.Forget();
        MarketClient.Result said = Ask<MarketClient.Result>(MarketClient.Balance);

        Assert.False(said.Ok);
        Assert.Contains("does not know this computer", said.Spoken);
    }

    [Fact]
    public void PricesAndTheNumberOfOffersHaveLimits()
    {
        StartGame(null, "TEST-LIMITS", "-market", "flow");
        DevStart.SeedPlayer();
        var whisps = new List<WhispInstance>();
        for (int i = 0; i < 6; i++)
        {
            WhispInstance w = WhispInstance.Create("Sproutle", 10);
            CatchLedger.Record(w, "hedzar_valley", "caught");
            whisps.Add(w);
        }
        Assert.True(Ask<MarketClient.Result>(MarketClient.Register).Ok);
        Assert.True(Ask<MarketClient.Result>(MarketClient.Sync).Ok);

        // 49 is one below the lowest price the market takes, so this offer is refused and the
        // allowed range is spoken.
        MarketClient.Result cheap = Ask<MarketClient.Result>(done => MarketClient.ListOffer(whisps[0], 49, null, 0, done));
        Assert.Contains("between fifty and three hundred", cheap.Spoken);
        for (int i = 0; i < 5; i++)
            Assert.True(Ask<MarketClient.Result>(done => MarketClient.ListOffer(whisps[i], 50 + i * 60, null, 0, done)).Ok);
        // The price of 100 is valid, so only the count of five standing offers can refuse this
        // one.
        MarketClient.Result sixth = Ask<MarketClient.Result>(done => MarketClient.ListOffer(whisps[5], 100, null, 0, done));

        Assert.False(sixth.Ok);
        Assert.Contains("five offers standing", sixth.Spoken);
    }

    [Fact]
    public void ActivationAgainstTheLicenceStandInIsNotRecognised()
    {
        string folder = StartGame(null, null, "-activate", "NOT-A-KEY");
        // The switch only hands DevStart a key; activation must meet a locked copy, so the unlock
        // set by StartGame is undone.
        License.UnlockedForTesting = false;
        licence = new LicenseServer();
        // Port 0 lets the server take a free port; its Address is then used for the redirect.
        licence.Start(0);
        // The game asks its own fixed address; the engine's host setting sends that host here.
        string endpoint = (string)typeof(LicenseActivation)
            .GetField("Endpoint", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        // The value has the form host=address and maps the host of the game's Endpoint to this
        // server. GetRawConstantValue above can read Endpoint because it is a const field.
        Environment.SetEnvironmentVariable("UNITY_HOST_REDIRECT", new Uri(endpoint).Host + "=" + licence.Address);

        LicenseActivation.Result answer = default;
        // The callback keeps the answer and quits, which ends RunUntilQuit; 30 seconds caps the
        // wait.
        LicenseActivation.Activate(DevStart.ActivationKey, result => { answer = result; Application.Quit(); });
        RunUntilQuit(30);

        Assert.False(answer.Unlocked);
        Assert.Contains("That key was not recognised", answer.Spoken);
        Assert.False(License.IsUnlocked);
        // A refused key must leave no licence file in the data folder.
        Assert.False(File.Exists(Path.Combine(folder, "license.json")));
    }

    [Fact]
    public void TheUpdateCheckReadsTheStandInsVersionFile()
    {
        string folder = StartGame(null, null, "-market", "update");
        string offered = Path.Combine(folder, "setup.exe");
        // 4096 random bytes give a setup file whose hash belongs to this run only, so the logged
        // sha256 must come from this file.
        File.WriteAllBytes(offered, RandomNumberGenerator.GetBytes(4096));
        // Version 99.0.0 sits above this build's version, which the newer-than line checked below
        // relies on.
        updates = new UpdateServer("99.0.0", offered, "A stand-in release.");
        updates.Start(0);
        // Reading the command line again replaces the switches from StartGame, so -market update
        // is repeated along with the manifest URL.
        DevStart.ReadCommandLine(new[] { "-market", "update", "-updateurl", updates.ManifestUrl });

        UpdateCheck.SayWhatIsThere(() => Application.Quit());
        RunUntilQuit(30);

        // Lower-case hex, the form in which the DevUpdate line is compared.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(offered))).ToLowerInvariant();
        Assert.Contains("DevUpdate looked at: " + updates.ManifestUrl, log);
        Assert.Contains(log, line => line.StartsWith("DevUpdate offered: 99.0.0 from http://127.0.0.1:"));
        Assert.Contains("DevUpdate sha256: " + hash, log);
        Assert.Contains("DevUpdate newer than this build: True", log);
        Assert.Contains("DevUpdate changelog: A stand-in release.", log);
    }

    /// <summary>
    /// A new start of the game with these switches: a fresh data folder (or the given one), none
    /// of an earlier run's player in memory, market.json pointing at a fresh market stand-in, and
    /// the licence check passed for this key. Returns the data folder.
    /// </summary>
    private string StartGame(string folder, string licenceKey, params string[] switches)
    {
        // With no folder, a fresh world is made. With a folder, the engine loop is reset and
        // pointed at that folder, which keeps its files.
        if (folder == null)
        {
            folder = TestWorld.Fresh();
        }
        else
        {
            EngineLoop.Reset();
            Environment.SetEnvironmentVariable(EngineLoop.DataFolderVariable, folder);
        }
        // Each start begins with an empty log, so Failures reports only this run.
        lock (log) log.Clear();
        Application.logMessageReceived += (text, stack, type) => { lock (log) log.Add(text); };

        SaveIdentity.SetForTesting(null);
        PlayerProfile.Reset();
        PlayerParty.RestoreAll(null);
        WhispStorage.RestoreAll(null);
        CatchLedger.Forget();
        InstallationKey.FileForTesting = null;
        InstallationKey.Forget();
        GameSession.IsActive = false;
        // Every start passes the licence check; tests that need the refusal turn it off after this
        // call.
        License.UnlockedForTesting = true;
        License.KeyForTesting = licenceKey;

        if (market == null)
        {
            market = new MarketServer();
            market.Start(0);
        }
        // market.json holds the endpoint the game reads. MarketConfig.Forget makes the next read
        // take this file instead of a remembered one.
        File.WriteAllText(Path.Combine(folder, "market.json"), "{\"endpoint\":\"" + market.Address + "\"}");
        MarketConfig.Forget();
        DevStart.ReadCommandLine(switches);
        return folder;
    }

    /// <summary>
    /// The market duo stands in "rupon_hospital" at spawn "default": a loader to stand in it.
    /// </summary>
    private static void StandInTheHospital()
    {
        // The loader and a player transform give the market duo somewhere to load the hospital.
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = new GameObject("Player").transform;
    }

    /// <summary>Steps frames until the game quits; returns its exit code, with the failed rows on failure.</summary>
    private int RunUntilQuit(double seconds = 120)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // The default allows a run up to 120 seconds; the activation and update tests pass 30.
        while (!EngineLoop.QuitRequested && clock.Elapsed.TotalSeconds < seconds)
        {
            TestWorld.Frames(1);
            System.Threading.Thread.Sleep(1);
        }
        Assert.True(EngineLoop.QuitRequested, "the run did not finish. " + Failures());
        // A non-zero exit fails here with the failing log lines, so any value returned is always
        // 0.
        if (EngineLoop.ExitCode != 0) Assert.Fail(Failures());
        return EngineLoop.ExitCode;
    }

    /// <summary>One market call, with frames stepped until it answers.</summary>
    private static T Ask<T>(Action<Action<T>> call)
    {
        bool done = false;
        T answer = default;
        // If call answers at once, done is already true and the loop below steps no frame.
        call(result => { answer = result; done = true; });
        Stopwatch clock = Stopwatch.StartNew();
        // Each call gets thirty seconds; with no answer, the test fails with "no answer came".
        while (!done && clock.Elapsed.TotalSeconds < 30)
        {
            TestWorld.Frames(1);
            System.Threading.Thread.Sleep(1);
        }
        Assert.True(done, "no answer came");
        return answer;
    }

    private string Failures()
    {
        // Only lines containing FAIL or Exception are reported, one per line.
        lock (log) return string.Join("\n", log.FindAll(line => line.Contains("FAIL") || line.Contains("Exception")));
    }
}
