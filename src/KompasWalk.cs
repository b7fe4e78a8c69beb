/*
 * Runs a scripted check of three game features. Begin creates a GameObject carrying this
 * component, Start launches Run, and Run sets up story flags and party, enters rooms with Arrive,
 * waits with Bedaren for the game to settle, and then records each expectation through Meld. Meld
 * adds every result to the two counters, and Klaar turns those counters into the exit code. The
 * chapters run in order and depend on state set by earlier ones. Whenever a precondition is
 * missing, the run stops early through Klaar, and that failed check makes the exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A walk through three parts of the game, checked step by step:
///
///   The navigation compass: in a room with nothing left to point to, it names the
///   chapter the story is in and N points to a door out. Once flying is possible it says
///   so, and in a room that points somewhere itself it stays quiet.
///
///   The breeder: a Pyrebrute in the party is listed but refused when chosen, and no
///   young is added. An ordinary creature can still be chosen afterwards.
///
///   The fire pit: standing in it hurts, the hurt is heard, and it keeps coming at a
///   limited rate.
/// </summary>
public class KompasWalk : RoomWalker
{
    /// <summary>
    /// Pass and failure counts, filled by Meld and read by Klaar to choose the exit code.
    /// </summary>
    int goed, fout;

    /// <summary>
    /// Static entry point; Unity then calls Start on the new component, which begins the run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("KompasWalk").AddComponent<KompasWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    /// <summary>
    /// The extra text goes only on failure lines, and only when it is non-empty, so it can carry
    /// the actual value that was observed.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar)
        {
            goed++;
            Debug.Log("   OK    " + wat);
        }
        else
        {
            fout++;
            Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
        }
    }

    /// <summary>
    /// Polls once per frame until klaar is true or the time runs out, and does not say which
    /// happened. With seconden 5 at Time.time 10 it gives up at 15, so callers re-check the
    /// condition themselves afterwards.
    /// </summary>
    static IEnumerator WachtTot(Func<bool> klaar, float seconden)
    {
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot) yield return null;
    }

    /// <summary>
    /// Waits up to 30 seconds for cutscene, guide and dialogue to end, then lets ten more frames
    /// pass before the caller checks anything.
    /// </summary>
    static IEnumerator Bedaren()
    {
        yield return WachtTot(() => !GameplayInput.CutscenePlaying && !GameplayInput.GuidePlaying
            && !DialogueGate.IsSpeaking, 30f);
        for (int i = 0; i < 10; i++) yield return null;
    }

    /// <summary>
    /// Gives an empty string when nothing has been spoken, so the Contains checks below fail
    /// instead of throwing.
    /// </summary>
    static string Gezegd { get { return SapiSpeech.LastSpoken ?? ""; } }


    IEnumerator Run()
    {
        yield return null;
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        // These dialogue test hooks stay set for the whole run and are reset in Klaar.
        SceneDialogue.PretendVoiceClipsForTesting = false;
        DialogueAdvance.PretendInstantForTesting = true;
        Taal.Kies(Taal.Keuze.Engels);


        Chapter("Een kamer die niets meer te zeggen heeft");

        // Story state for the first chapter. visited_ponthy_hotel is left out here and set in the
        // second chapter, which is the only change between the two visits to the same room.
        GameFlags.RestoreAll(new[] { "chose_starter", "polino_master_beaten",
            "polino_caverns_done", "rupon_master_beaten", "whisker_reward_given",
            "tidegate_master_beaten", "hyperdormia_lieutenant_beaten", "heliwatch_given" });
        ObjectiveVoice.Forget();

        yield return Arrive("hyperdormia_deep", "");
        yield return Bedaren();
        // Precondition: the room must have no objective of its own, otherwise the compass is not
        // what answers here.
        Meld("deze kamer wijst zelf niets meer", LevelLoader.Instance.GetCurrentStoryObjective() == null);

        StoryCompass.Stage hoofdstuk;
        bool heeftHet = StoryCompass.TryCurrent(out hoofdstuk);
        Meld("het kompas weet waar het verhaal is", heeftHet);
        Detail("hoofdstuk: " + (heeftHet ? hoofdstuk.room : "geen"));
        Meld("en dat is Ponthy Bay", heeftHet && hoofdstuk.room == "ponthy_bay",
            heeftHet ? hoofdstuk.room : "geen");
        Meld("en hij heeft het hardop gezegd", Gezegd.Contains("Ponthy Bay"), Gezegd);
        Meld("  en hij zegt er niet bij dat je kunt vliegen, want dat kan nog niet",
            !Gezegd.Contains("Heliwatch"), Gezegd);

        // N self-checks: the navigation assist must point somewhere.
        Transform naar = LevelLoader.Instance.navigationAssist != null
                       ? LevelLoader.Instance.navigationAssist.target : null;
        Detail("N wijst naar: " + (naar != null ? naar.name : "niets"));
        // Only the Door_ prefix is checked, not which door it is.
        Meld("en N wijst naar de deur die die kant op gaat", naar != null && naar.name.StartsWith("Door_"),
            naar != null ? naar.name : "niets");


        Chapter("En zodra je kunt vliegen, zegt hij dat in plaats van een route");
        // Same room again after setting the flag. The spoken line should now add the Heliwatch and
        // still name the place.
        GameFlags.Set("visited_ponthy_hotel");
        ObjectiveVoice.Forget();
        yield return Arrive("hyperdormia_deep", "");
        yield return Bedaren();
        Meld("nu noemt hij de Heliwatch", Gezegd.Contains("Heliwatch"), Gezegd);
        Meld("  en nog steeds de plek zelf", Gezegd.Contains("Ponthy Bay"), Gezegd);


        Chapter("En in een kamer die wel iets wijst, zwijgt hij");
        ObjectiveVoice.Forget();
        // A room that has its own objective. The pass condition is that the compass line is absent
        // from what was last spoken.
        yield return Arrive("ponthy_bay", "");
        yield return Bedaren();
        Meld("hier wijst de kamer zelf", LevelLoader.Instance.GetCurrentStoryObjective() != null);
        Meld("  en het kompas heeft zich er niet overheen gezet",
            !Gezegd.Contains("Nothing more to do here"), Gezegd);


        Chapter("De fokker en een wachter");

        WhispInstance wachter = WhispInstance.Create("Pyrebrute", 50);
        WhispInstance jong = WhispInstance.Create("Guppunch", 12);
        Meld("er is een Pyrebrute te maken", wachter != null);
        Meld("en een gewoon dier ernaast", jong != null);
        // Early exit: the failed Meld above has already raised the failure count, so Klaar quits
        // with code 1.
        if (wachter == null || jong == null) { yield return Klaar(); yield break; }

        // The party is exactly these two creatures; the check after refusing the Pyrebrute expects
        // a count of 2.
        PlayerParty.RestoreAll(jong, wachter);
        PlayerWallet.Earn(20000);

        yield return Arrive("serhexam_breeder", "");
        yield return Bedaren();

        Transform fokker = LevelLoader.Instance.ResolveNamedTarget("Hatchmaster Oberrow");
        Meld("de fokker staat er", fokker != null);
        if (fokker == null) { yield return Klaar(); yield break; }
        fokker.GetComponent<IInteractable>().Interact();

        yield return Bedaren();
        Meld("zijn lijst gaat open", AccessibleMenu.IsOpen);
        if (!AccessibleMenu.IsOpen) { yield return Klaar(); yield break; }

        // Options are joined once for substring checks and for the failure detail.
        string lijst = string.Join(" / ",
            new List<string>(AccessibleMenu.OpenOptions).ToArray());
        Detail("lijst: " + lijst);
        Meld("de wachter staat er gewoon in", lijst.Contains("Pyrebrute"), lijst);
        Meld("  met erbij dat hij niet te paren is", lijst.Contains("cannot be paired"), lijst);
        Meld("  en het gewone dier houdt zijn jong", lijst.Contains("Its young would be"), lijst);

        string eigen = null;
        // If several options match, the last one wins.
        foreach (string item in AccessibleMenu.OpenOptions)
        {
            if (item.Contains("Pyrebrute")) eigen = item;
        }
        // Choose is only called when a matching option exists, and its own result counts as part
        // of the check.
        Meld("en hij is te kiezen", eigen != null && AccessibleMenu.Choose(eigen));
        yield return Bedaren();

        Meld("hij weigert hem", Gezegd.Contains("Not that one"), Gezegd);
        Meld("  en de lijst staat daarna weer open", AccessibleMenu.IsOpen);
        // Still 2 members means the refusal added no young.
        Meld("  en er is geen jong gekomen",
            PlayerParty.Members.Count == 2, PlayerParty.Members.Count + " in de ploeg");

        string gewone = null;
        foreach (string item in AccessibleMenu.OpenOptions)
            if (item.Contains("Guppunch")) gewone = item;
        Meld("en een gewoon dier is daarna nog gewoon te kiezen", gewone != null
            && AccessibleMenu.Choose(gewone));
        yield return Bedaren();

        // A confirmation menu is expected after choosing the ordinary creature. Answering "No" in
        // the current language leaves the party unchanged before the next chapter.
        Meld("  en dan vraagt hij of je het zeker weet", AccessibleMenu.IsOpen);
        if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(Taal.Tekst("No"));
        yield return Bedaren();

        // ============================================================== THE FIRE PIT
        Chapter("De vuurkuil laat horen dat het pijn doet");

        WhispInstance stevig = WhispInstance.Create("Guppunch", 60);
        // The party is replaced by this one creature, whose currentHp is what the fire pit check
        // measures.
        PlayerParty.RestoreAll(stevig);

        // The room data is read from file before entering, so the pit position is known. Without
        // pits the run ends here.
        RoomData hal = LevelLoader.ReadRoomData("scorch_tournament_hall");
        Meld("de zesde hal heeft kuilen", hal != null && hal.firePits != null
            && hal.firePits.Length > 0);
        if (hal == null || hal.firePits == null || hal.firePits.Length == 0)
        { yield return Klaar(); yield break; }

        yield return Arrive("scorch_tournament_hall", "");
        yield return Bedaren();

        // The kuil, not the start of the room: the measurement is whether you are hurt
        // by being in it.
        Vector3 kuil = hal.firePits[0].position.ToVector3();
        Detail("de eerste kuil (" + hal.firePits[0].name + ") ligt op "
            + kuil.x + ", " + kuil.z);

        HazardHurt.Forget();
        // Hit points before walking; the check compares against this.
        int hpVoor = stevig.currentHp;

        bool aangekomen = false;
        // The walk reports through the callback whether it arrived.
        yield return WalkTo(kuil, 1.5f, 60f, ok => aangekomen = ok, true);
        Meld("je staat in de kuil", aangekomen);

        // Waits up to 5 seconds for the first hurt sound. If none comes, the next two checks fail
        // rather than stall.
        yield return WachtTot(() => HazardHurt.TimesPlayed > 0, 5f);
        Meld("de kuil doet pijn", stevig.currentHp < hpVoor, hpVoor + " naar " + stevig.currentHp);
        Meld("en dat is te HOREN", HazardHurt.TimesPlayed > 0,
            HazardHurt.TimesPlayed + " keer");

        // Second window of 2.2 seconds: plays must rise, but by at most 5. For example, 1 before
        // and 4 after is 3 plays, which passes both checks.
        int totnu = HazardHurt.TimesPlayed;
        yield return new UnityEngine.WaitForSeconds(2.2f);
        Meld("en het blijft komen zolang je erin staat", HazardHurt.TimesPlayed > totnu,
            totnu + " naar " + HazardHurt.TimesPlayed);
        Meld("  maar niet vaker dan een paar keer per seconde",
            HazardHurt.TimesPlayed - totnu <= 5,
            (HazardHurt.TimesPlayed - totnu) + " in 2,2 s");

        yield return Klaar();
    }

    /// <summary>
    /// Resets both dialogue test hooks, prints the totals, ends the session, waits a frame and
    /// quits.
    /// </summary>
    IEnumerator Klaar()
    {
        SceneDialogue.PretendVoiceClipsForTesting = null;
        DialogueAdvance.PretendInstantForTesting = false;
        Say("");
        Say("HET KOMPAS, DE FOKKER EN DE KUIL -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        yield return null;
        // Exit code 0 only when no check failed; any failure gives 1.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
