using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The engine's plain work as the game's own classes meet it: a wall that stops the player and
/// the bump spoken, PlayerInteractor reaching the NPC in front, a clip read from a WAV file under
/// Resources, and the update check asking a web server on 127.0.0.1.
/// </summary>
public class EngineJobsTests
{
    const float Dt = 1f / 30f;

    /// <summary>The player as GameStart builds it, as far as walking and bumping go.</summary>
    static GameObject NewPlayer(Vector3 at)
    {
        GameObject player = new GameObject("Player");
        player.transform.position = at;
        player.AddComponent<CharacterController>();
        player.AddComponent<WallBumpAudio>().audioSource = player.AddComponent<AudioSource>();
        player.AddComponent<PlayerInteractor>();
        return player;
    }

    /// <summary>A person with a line of her own, as LevelLoader places one.</summary>
    static NPC Ada(Vector3 at)
    {
        GameObject npcObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        npcObject.transform.position = at;
        NPC npc = npcObject.AddComponent<NPC>();
        npc.npcName = "Ada";
        npc.spokenFallback = "Mind the step.";
        return npc;
    }

    [Fact]
    public void AWallStopsThePlayerAndTheBumpIsSpoken()
    {
        TestWorld.Fresh();
        GameSession.IsActive = true;
        try
        {
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.transform.localScale = new Vector3(2f, 1f, 2f);
            // A solid prop, as LevelLoader builds one: a cube with a name.
            GameObject cupboard = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cupboard.transform.position = new Vector3(0f, 1f, 3f);
            cupboard.transform.localScale = new Vector3(4f, 2f, 0.5f);
            cupboard.AddComponent<RoomProp>().displayName = "Cupboard";
            GameObject player = NewPlayer(new Vector3(0f, 1f, 0f));
            CharacterController controller = player.GetComponent<CharacterController>();

            // Two seconds walking north at 4 m/s, pressed to the ground: 8 m asked, 2.25 m free.
            for (int i = 0; i < 60; i++)
            {
                controller.Move(new Vector3(0f, -2f, 4f) * Dt);
                TestWorld.Frames(1, Dt);
            }

            Assert.InRange(player.transform.position.z, 2.24f, 2.26f);
            Assert.True(controller.isGrounded);
            Assert.Equal("Cupboard.", SapiSpeech.LastSpoken);
        }
        finally
        {
            GameSession.IsActive = false;
        }
    }

    [Fact]
    public void EnterTalksToTheNpcInFrontOnlyWhenItIsWithinReach()
    {
        TestWorld.Fresh();
        GameSession.IsActive = true;
        try
        {
            NewPlayer(new Vector3(0f, 1f, 0f));
            GameObject npcObject = Ada(new Vector3(0f, 1f, 4f)).gameObject;
            TestWorld.Frames(2, Dt);

            // Four metres on, its edge is 3.5 m away: beyond the 3 m reach.
            Input.Press(KeyCode.Return);
            TestWorld.Frames(1, Dt);
            Assert.NotEqual(Time.frameCount, SapiSpeech.LastSpokenFrame);

            npcObject.transform.position = new Vector3(0f, 1f, 2f);
            Input.Press(KeyCode.Return);
            TestWorld.Frames(1, Dt);
            Assert.Equal(Time.frameCount, SapiSpeech.LastSpokenFrame);
            Assert.Equal("Ada: Mind the step.", SapiSpeech.LastSpoken);
        }
        finally
        {
            GameSession.IsActive = false;
        }
    }

    [Fact]
    public void EnterEndsTheLineOfTheNpcInFrontInsteadOfStartingItAgain()
    {
        TestWorld.Fresh();
        GameSession.IsActive = true;
        // Screen reader mode with a player there: the line waits for Enter, without a limit.
        DialogueAdvance.PretendPlayerPresentForTesting = true;
        try
        {
            NewPlayer(new Vector3(0f, 1f, 0f));
            Ada(new Vector3(0f, 1f, 2f)).setsFlagOnInteract = "talked_to_ada";
            TestWorld.Frames(2, Dt);

            Input.Press(KeyCode.Return);
            TestWorld.Frames(30, Dt);
            Assert.True(DialogueGate.IsSpeaking);
            int spokenAt = SapiSpeech.LastSpokenFrame;

            Input.Press(KeyCode.Return);
            TestWorld.Frames(2, Dt);
            Assert.Equal(spokenAt, SapiSpeech.LastSpokenFrame);
            Assert.False(DialogueGate.IsSpeaking);
            Assert.True(GameFlags.IsSet("talked_to_ada"));
        }
        finally
        {
            DialogueAdvance.PretendPlayerPresentForTesting = null;
            GameSession.IsActive = false;
        }
    }

    [Fact]
    public void ADialogueClipIsReadFromItsWavFileAndAMissingOneIsNull()
    {
        TestWorld.Fresh();
        string folder = Path.Combine(AppContext.BaseDirectory, "Resources", "EngineJobsTest");
        Directory.CreateDirectory(folder);
        try
        {
            // Half a second of 16-bit stereo at 22050 Hz.
            WriteWav(Path.Combine(folder, "greeting.wav"), frames: 11025, channels: 2, rate: 22050);

            AudioClip clip = SceneDialogue.Engels("EngineJobsTest", "greeting");
            Assert.NotNull(clip);
            Assert.Equal(0.5f, clip.length, 3);
            Assert.Equal(2, clip.channels);
            Assert.Null(SceneDialogue.Engels("EngineJobsTest", "farewell"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void TheUpdateCheckAsksAServerOnThisMachine()
    {
        TestWorld.Fresh();
        int port = FreePort();
        HttpListener server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        Thread answering = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = server.GetContext();
                    bool known = context.Request.Url.AbsolutePath == "/version.json";
                    byte[] body = Encoding.UTF8.GetBytes(known ? "{\"latest_version\":\"" + GameVersion.Current + "\"}" : "not here");
                    context.Response.StatusCode = known ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }) { IsBackground = true };
        answering.Start();
        try
        {
            // The version file says this build is the newest.
            DevStart.ReadCommandLine(new[] { "-updateurl", "http://127.0.0.1:" + port + "/version.json" });
            Assert.True(CheckAndSay());
            Assert.Equal(Taal.Tekst("You have the newest version: {0}.", GameVersion.Current), UpdateCheck.LastSaid);

            // A 404 is no version file: the menu item says the website could not be reached.
            DevStart.ReadCommandLine(new[] { "-updateurl", "http://127.0.0.1:" + port + "/gone.json" });
            Assert.True(CheckAndSay());
            Assert.Contains(Taal.Tekst("I could not reach the website"), UpdateCheck.LastSaid);
        }
        finally
        {
            DevStart.ReadCommandLine(new string[0]);
            server.Close();
        }
    }

    /// <summary>Runs the menu item's check to its end, stepping frames while the answer is on its way.</summary>
    static bool CheckAndSay()
    {
        bool done = false;
        UpdateCheck.CheckAndSay(() => done = true);
        Stopwatch clock = Stopwatch.StartNew();
        while (!done && clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            TestWorld.Frames(1, Dt);
            Thread.Sleep(5);
        }
        return done;
    }

    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static void WriteWav(string path, int frames, int channels, int rate)
    {
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            int bytes = frames * channels * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + bytes);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(bytes);
            for (int i = 0; i < frames * channels; i++) w.Write((short)(i % 100 * 300));
        }
    }
}
