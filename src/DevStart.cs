using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The switches a developer or a test script can start the game with, read once by the main
/// menu before anything is shown:
///
///   -activate &lt;key&gt;            unlock with this key through the licence server, then quit
///   -demo &lt;name&gt;               run the check run of that name (DemoRun)
///   -market &lt;action&gt;           one marketplace action, then quit
///   -devstart &lt;room&gt; [x,y,z]   skip every menu and stand a seeded player in that room
///   -updateurl &lt;address&gt;       ask this address for the version file instead of the website
///   -checkupdatereturn         run the update round trip check once the menu is up
///
/// Anything else on the command line (the engine's own switches among them) is left alone.
/// </summary>
public static class DevStart
{
    public static string ActivationKey { get; private set; }
    public static string DemoAction { get; private set; }
    public static string MarketAction { get; private set; }
    public static string UpdateUrl { get; private set; }
    public static bool CheckUpdateReturn { get; private set; }

    /// <summary>True when -devstart named a room.</summary>
    public static bool Requested { get; private set; }
    public static string RequestedRoom { get; private set; }

    /// <summary>
    /// Where in the room to stand, given as "x,y,z" after the room. Only meaningful when
    /// <see cref="HasPosition"/> is true; otherwise the room's own spawn point is used.
    /// </summary>
    public static Vector3 RequestedPosition { get; private set; }
    public static bool HasPosition { get; private set; }

    /// <summary>Reads the switches this process was started with.</summary>
    public static void ReadCommandLine()
    {
        ReadCommandLine(Environment.GetCommandLineArgs());
    }

    /// <summary>
    /// Reads the switches from the given arguments. Every value is forgotten first, so what is
    /// set afterwards is exactly what these arguments say. Switch names ignore case.
    /// </summary>
    public static void ReadCommandLine(string[] args)
    {
        ActivationKey = null;
        DemoAction = null;
        MarketAction = null;
        UpdateUrl = null;
        CheckUpdateReturn = false;
        Requested = false;
        RequestedRoom = null;
        RequestedPosition = Vector3.zero;
        HasPosition = false;

        if (args == null) return;
        for (int i = 0; i < args.Length; i++)
        {
            switch ((args[i] ?? "").ToLowerInvariant())
            {
                case "-activate":
                    ActivationKey = ValueAfter(args, ref i);
                    break;
                case "-demo":
                    DemoAction = ValueAfter(args, ref i);
                    break;
                case "-market":
                    MarketAction = ValueAfter(args, ref i);
                    break;
                case "-updateurl":
                    UpdateUrl = ValueAfter(args, ref i);
                    break;
                case "-checkupdatereturn":
                    CheckUpdateReturn = true;
                    break;
                case "-devstart":
                    RequestedRoom = ValueAfter(args, ref i);
                    Requested = RequestedRoom != null;
                    // The position is optional; a next word that is not one is left for the loop.
                    if (Requested && i + 1 < args.Length && TryParsePosition(args[i + 1], out Vector3 position))
                    {
                        RequestedPosition = position;
                        HasPosition = true;
                        i++;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The word after a switch, or null (with a warning) when there is none or the next word is
    /// another switch.
    /// </summary>
    static string ValueAfter(string[] args, ref int i)
    {
        if (i + 1 < args.Length && !string.IsNullOrEmpty(args[i + 1]) && !args[i + 1].StartsWith("-"))
        {
            i++;
            return args[i];
        }
        Debug.LogWarning("DevStart: " + args[i] + " needs a value after it, and is ignored.");
        return null;
    }

    /// <summary>"x,y,z" in invariant culture (a dot for decimals), e.g. "12.5,0,-3".</summary>
    static bool TryParsePosition(string text, out Vector3 position)
    {
        position = Vector3.zero;
        string[] parts = (text ?? "").Split(',');
        if (parts.Length != 3) return false;
        float[] xyz = new float[3];
        for (int n = 0; n < 3; n++)
        {
            if (!float.TryParse(parts[n].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[n]))
                return false;
        }
        position = new Vector3(xyz[0], xyz[1], xyz[2]);
        return true;
    }

    /// <summary>The seeded party: a starter and three others, Sproutle at the level the market
    /// duo's trade asks for.</summary>
    static readonly string[] SeedSpecies = { StarterTypes.Kindlepaw, "Sproutle", "Brawlfin", "Hollowbough" };
    const int SeedLevel = 20;

    /// <summary>
    /// A throwaway player for a check run or a dev start: fills in only what is still missing,
    /// so a run that already set something up keeps it. It gives a save identity (so catches can
    /// be recorded), a trainer id, a party of four when the party is empty, and the rival's
    /// starter. Flags, money, items and the save slot are left to the caller. Nothing is written
    /// to disk, and the licence is not touched.
    /// </summary>
    public static void SeedPlayer()
    {
        if (!SaveIdentity.HasOne) SaveIdentity.NewOne();
        if (PlayerProfile.TrainerId <= 0) PlayerProfile.TrainerId = UnityEngine.Random.Range(10000, 100000);

        if (PlayerParty.IsEmpty)
        {
            foreach (string species in SeedSpecies)
            {
                // An unknown species is logged by Create and left out.
                WhispInstance whisp = WhispInstance.Create(species, SeedLevel);
                if (whisp != null) PlayerParty.Add(whisp);
            }
        }

        if (string.IsNullOrEmpty(RivalProgress.StarterName))
        {
            RivalProgress.StarterName = StarterTypes.CounterTo(SeedSpecies[0]);
            RivalProgress.StarterType = StarterTypes.TypeOf(RivalProgress.StarterName);
        }

        Debug.Log("DevStart: seeded player " + SaveIdentity.Short(SaveIdentity.Current) + " with "
                  + PlayerParty.Members.Count + " Whisps.");
    }
}
