using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Evolving a Whisp by walking the game it belongs in, rather than by
/// calling EvolveIfMature on a list: a Stridevolt ten steps short of its
/// threshold walks out of Hedzar's village, evolves into Thundertread in
/// a cutscene that stops the world, and a second one kept in storage
/// counts no steps until it is withdrawn.
/// </summary>
public class StappenWalk : RoomWalker
{
    int goed, fout;

    // Whether KijkOfDeWereldStilstaat saw a cutscene playing during the walk.
    bool zagStil;

    const string Loper = "Stridevolt";
    const string Eind = "Thundertread";
    const int Grens = 4000;

    public static void Begin()
    {
        new GameObject("StappenWalk").AddComponent<StappenWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    /// <summary>Waits until the condition holds or the seconds run out,
    /// measured in time rather than in frames.</summary>
    static IEnumerator WachtTot(Func<bool> klaar, float seconden)
    {
        // The deadline is in game time, so the wait lasts the same number of seconds at any frame
        // rate.
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot) yield return null;
    }

    /// <summary>
    /// Looks at the game from outside the cutscene while the walk lasts,
    /// and notes whether a cutscene played on any frame.
    /// </summary>
    IEnumerator KijkOfDeWereldStilstaat()
    {
        // Runs until it is stopped after the walk and the cutscene are over.
        while (true)
        {
            if (GameplayInput.CutscenePlaying) zagStil = true;
            yield return null;
        }
    }

    IEnumerator Run()
    {
        yield return null;

        Chapter("Waar dit begint");

        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        SceneDialogue.PretendVoiceClipsForTesting = false;
        DialogueAdvance.PretendInstantForTesting = true;
        Taal.Kies(Taal.Keuze.Engels);

        // The step hook counts the active party, so the walker goes on
        // the party rather than staying on paper.
        WhispInstance loper = WhispInstance.Create(Loper, 40);
        Meld("er is een Stridevolt te maken", loper != null);

        // Without a walker nothing else can be checked, but the tally is still reported and the
        // game quits.
        if (loper == null) { yield return Klaar(); yield break; }

        // Ten steps short of the threshold.
        loper.stepsWalked = Grens - 10;

        // The walker joins the party at 3990 steps, ten short of 4000.
        PlayerParty.RestoreAll(new[] { loper });

        yield return Arrive("hedzar_village", "default");

        // A cutscene or guide on arrival is waited out first.
        yield return WachtTot(() =>
            !GameplayInput.CutscenePlaying && !GameplayInput.GuidePlaying, 120f);

        Chapter("De laatste tien stappen");

        Vector3 start = Player != null ? Player.position : Vector3.zero;

        // The threshold is crossed while the player walks, with the game
        // watched from outside the cutscene.
        Detail("staat op " + loper.stepsWalked + " stappen, en loopt");
        zagStil = false;
        // The watcher starts before the walk and stops only after the cutscene has ended, so a
        // cutscene on any frame in between is noticed.
        Coroutine kijker = StartCoroutine(KijkOfDeWereldStilstaat());
        bool aangekomen = false;
        yield return WalkTo(start + new Vector3(30f, 0f, 0f), 1.5f, 60f, ok => aangekomen = ok);

        // Not while the cutscene is playing: wait for it to finish first.
        yield return WachtTot(() => !GameplayInput.CutscenePlaying, 120f);

        // Stopped here so it cannot keep setting zagStil during the storage checks.
        base.StopCoroutine(kijker);
        Detail("gelopen: " + (Player != null ? Vector3.Distance(start, Player.position).ToString("0.0") : "?")
            + " meter; stappen op het dier: " + loper.stepsWalked);

        Meld("de stappen van de speler komen bij het dier aan", loper.stepsWalked >= Grens, loper.stepsWalked + " van " + Grens);
        Meld("op de stap die de grens haalt zet het spel de wereld stil", zagStil);
        Meld("en laat hem daarna weer los", !GameplayInput.CutscenePlaying);
        Meld("het dier is Thundertread geworden", loper.speciesName == Eind, loper.speciesName);
        Meld("en de scene noemt wat het WAS", StepEvolution.LastWasCalled == Loper, StepEvolution.LastWasCalled ?? "niets");
        Meld("en wat het geworden is", StepEvolution.LastGrewInto == Eind, StepEvolution.LastGrewInto ?? "niets");
        Meld("het laatste dat gezegd is gaat over het nieuwe dier", Herhaling.Laatste != null && Herhaling.Laatste.Contains(Eind), Herhaling.Laatste ?? "niets");
        Meld("het Boek kent Thundertread nu als gevangen", WhispDex.HasCaught(Eind));
        Meld("en de stappen zijn blijven staan", loper.stepsWalked >= Grens, loper.stepsWalked.ToString());

        Chapter("Een tweede die in de kast heeft gestaan");

        // A Whisp in storage does not walk with the party, so its 512
        // steps stay as they are until it is withdrawn.
        WhispInstance tweede = WhispInstance.Create(Loper, 40);
        // 512 is well under the 4000 threshold, so walking after withdrawal should not evolve it.
        tweede.stepsWalked = 512;
        WhispStorage.Deposit(tweede);

        Vector3 a = Player != null ? Player.position : Vector3.zero;
        yield return WalkTo(a + new Vector3(-20f, 0f, 0f), 1.5f, 60f, ok => { });
        Meld("in de kast loopt hij niet mee: nog 512", tweede.stepsWalked == 512, tweede.stepsWalked.ToString());

        Meld("hij komt uit de kast in de ploeg", WhispStorage.Withdraw(tweede));

        // Taken after withdrawal, so any later rise comes from walking with the party.
        int voor = tweede.stepsWalked;

        a = Player != null ? Player.position : Vector3.zero;
        yield return WalkTo(a + new Vector3(20f, 0f, 0f), 1.5f, 60f, ok => { });
        Meld("en telt daarna verder vanaf 512", tweede.stepsWalked > voor && voor == 512, voor + " -> " + tweede.stepsWalked);
        Meld("en is niet veranderd, want 512 is geen 4000", tweede.speciesName == Loper, tweede.speciesName);

        yield return Klaar();
    }

    IEnumerator Klaar()
    {
        // The test switches are put back before the game quits.
        SceneDialogue.PretendVoiceClipsForTesting = null;
        DialogueAdvance.PretendInstantForTesting = false;
        RoomWalker.Say("");
        RoomWalker.Say("EVOLUEREN DOOR LOPEN -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // One frame passes before quitting.
        yield return null;
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
