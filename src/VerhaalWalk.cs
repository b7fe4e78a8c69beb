/*
 * Replays story stages from a tab-separated file against the running engine. For each line with at
 * least seven fields it restores the flags, loads the room, and waits for it to settle and for
 * cutscenes and guides to end. It then compares the engine's story objective label with the
 * expected one. When they agree, it checks that the objective target exists or not and, for doors,
 * whether the door refuses or opens as the judgement column says. Meld tallies results, scenes
 * that move the player elsewhere are counted apart, and Klaar resets the test overrides and quits
 * with 1 on any failure.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Loopt de stadia uit het stadiabestand langs. Bij elk stadium laadt het de
/// kamer met de schakelaars van dat moment en vergelijkt het verhaaldoel van
/// de engine met wat de simulator (scripts/verhaal.py) zegt. Het kijkt ook of
/// dat doel er staat en of een deur weigert of opengaat. Daarna sluit het spel
/// af, met 1 als er iets fout ging.
/// </summary>
public class VerhaalWalk : RoomWalker
{
    /// <summary>
    /// goed and fout count passed and failed Meld checks; stadia counts processed lines and
    /// afgeweken those where a scene moved the player away.
    /// </summary>
    int goed, fout;
    int stadia, afgeweken;

    public static void Begin()
    {
        new GameObject("VerhaalWalk").AddComponent<VerhaalWalk>();
    }

    void Start() => StartCoroutine(Run());

    void Meld(string wat, bool waar, string extra = "")
    {
        // A pass only counts; a failure logs an error, with extra in brackets when it is not
        // empty.
        if (waar) { goed++; return; }
        fout++;
        Debug.LogError($"   FOUT  {wat}{(extra.Length > 0 ? $"  ({extra})" : "")}");
    }

    /// <summary>
    /// Wacht tot klaar() waar is, hoogstens het opgegeven aantal seconden.
    /// </summary>
    static IEnumerator WachtTot(System.Func<bool> klaar, float seconden)
    {
        // Time.time is scaled, so a slowed game stretches the limit; the wait ends early once
        // klaar() is true and never fails on its own.
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot) yield return null;
    }

    static string StadiaPad()
    {
        // The PULSEBOUND_STADIA environment variable takes precedence; otherwise
        // verhaal_stadia.txt is looked for in the folder above Application.dataPath.
        string env = System.Environment.GetEnvironmentVariable("PULSEBOUND_STADIA");
        if (!string.IsNullOrEmpty(env)) return env;
        return System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Application.dataPath),
            "verhaal_stadia.txt");
    }

    IEnumerator Run()
    {
        yield return null;
        Chapter("De stadia");

        string pad = StadiaPad();
        Detail("stadiabestand: " + pad);
        // A missing file is one counted failure, and the run still ends through Klaar so the exit
        // code is 1.
        if (!File.Exists(pad))
        {
            Meld("het stadiabestand bestaat", false, pad);
            yield return Klaar();
            yield break;
        }
        string[] regels = File.ReadAllLines(pad);
        Detail($"{regels.Length} regels");

        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // Geen stemopnames in deze run.
        SceneDialogue.PretendVoiceClipsForTesting = false;
        // Dialoog gaat in deze run meteen verder.
        global::DialogueAdvance.PretendInstantForTesting = true;
        Taal.Kies(Taal.Keuze.Engels);

        string soortNu = "";
        float begonnen = Time.realtimeSinceStartup;
        foreach (string regel in regels)
        {
            string[] d = regel.Split('\t');
            // Lines with fewer than seven tab-separated fields, such as blank lines, are skipped
            // without being counted.
            if (d.Length < 7) continue;
            string stap = d[0], kamer = d[1], schakelaars = d[2], label = d[3];
            string stopwatch = d[4], oordeel = d[5], soort = d[6];

            // A new chapter starts whenever the seventh column changes: 'route' gets its own
            // heading, and a value like 'kaart:X' becomes a heading naming X.
            if (soort != soortNu)
            {
                soortNu = soort;
                Chapter(soort == "route" ? "De route" : "Alle kamers bij " + soort.Replace("kaart:", ""));
            }

            stadia++;
            string waar = $"stap {stap} {kamer}";
            // The third column is a space-separated flag list; empty entries from repeated spaces
            // are dropped before RestoreAll.
            GameFlags.RestoreAll(schakelaars.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
            bool geladen = LevelLoader.Instance.LoadRoom(kamer, "");
            Meld($"{waar}: de kamer laadt", geladen);
            // A room that fails to load is one failure, and the remaining checks for that line are
            // skipped.
            if (!geladen) continue;

            yield return Settle();
            // Wacht tot een cutscene of gids klaar is.
            yield return WachtTot(() => !GameplayInput.CutscenePlaying
                                        && !GameplayInput.GuidePlaying, 30f);
            // Een scene kan je naar een andere kamer gestuurd hebben; dan
            // wordt dit stadium geteld en overgeslagen.
            if (LevelLoader.Instance.CurrentRoomId != kamer)
            {
                afgeweken++;
                Detail($"{waar}: een scene bracht je naar {LevelLoader.Instance.CurrentRoomId}");
                continue;
            }

            StoryObjectiveData doel = LevelLoader.Instance.GetCurrentStoryObjective();
            // The engine label loses its 'Story Objective: ' prefix before comparing, so 'Story
            // Objective: Find the key' compares as 'Find the key'; no objective becomes '-', so an
            // expected '-' means no objective.
            string engineLabel = doel == null
                ? "-" : doel.label.Replace("Story Objective: ", "");
            Meld($"{waar}: de engine wijst hetzelfde als de simulator",
                 engineLabel == label, $"engine '{engineLabel}', simulator '{label}'");
            // Target and door checks run only when the labels match, so one disagreement costs one
            // failure rather than three.
            if (doel == null || engineLabel != label) continue;

            Transform wat = LevelLoader.Instance.ResolveNamedTarget(doel.targetName);
            // A judgement of 'ONBEKEND' or 'VERBORGEN' expects no resolvable target; any other
            // judgement expects one.
            bool niets = oordeel == "ONBEKEND" || oordeel == "VERBORGEN";
            Meld($"{waar}: het doel '{doel.targetName}' {(niets ? "is er niet" : "staat er")}",
                 (wat != null) == !niets, $"simulator: {oordeel}");

            if (wat == null) continue;
            var door = wat.GetComponent<Door>();
            // Codedeuren worden niet nagelopen.
            if (door == null || oordeel.Contains("codedeur")) continue;
            // A judgement starting with 'OP SLOT' or equal to 'DICHT_GEMELD' expects Weigert true,
            // one starting with 'DEUR->' expects it false, and any other door judgement is not
            // checked.
            bool sluit = oordeel.StartsWith("OP SLOT") || oordeel == "DICHT_GEMELD";
            bool opent = oordeel.StartsWith("DEUR->");
            if (!sluit && !opent) continue;
            Meld($"{waar}: de deur '{doel.targetName}' {(sluit ? "weigert" : "gaat open")}",
                 door.Weigert == sluit, $"simulator: {oordeel}");
        }
        Detail($"{stadia} stadia in {Time.realtimeSinceStartup - begonnen:0} s; " +
               $"{afgeweken} keer bracht een scene je ergens anders");

        yield return Klaar();
    }

    IEnumerator Klaar()
    {
        // The test overrides are put back before quitting: the voice-clip override to null and the
        // instant-dialogue override to false.
        SceneDialogue.PretendVoiceClipsForTesting = null;
        global::DialogueAdvance.PretendInstantForTesting = false;
        Say("");
        Say($"DE VERHAALLIJN DOOR DE ENGINE -- goed: {goed}   fout: {fout}   stadia: {stadia}");
        GameSession.IsActive = false;
        yield return null;
        // Exit code 0 only when no check failed.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
