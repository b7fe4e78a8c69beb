/*
 * Runs a scripted playthrough of the Sunlaid Beach section inside the running game. Begin creates
 * a GameObject holding this component, and Start launches the Run coroutine. Run seeds a party,
 * sets story flags, loads rooms, talks to NPCs, uses props and answers menus, and it records every
 * check through Meld, which counts passes and failures. Rustig and Aanspreken wait on global game
 * state (input blocking, dialogue, battle, open menus) with time limits. Antwoord picks menu
 * answers and updates static counters that Kringetje uses to break out of endless menu loops. At
 * the end Run logs the totals and quits with exit code 0 when nothing failed, otherwise 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SunlaidWalk : MonoBehaviour
{
    /// <summary>
    /// stap numbers the chapters; goed and fout count passed and failed checks, and fout decides
    /// the exit code at the end of Run.
    /// </summary>
    private int stap;
    private int goed;
    private int fout;
    /// <summary>
    /// Static state shared between the static Antwoord and Kringetje: the last option chosen, how
    /// many times in a row that same option was chosen again, and how many answers were given since
    /// Rustig last reset these counters.
    /// </summary>
    private static string laatsteKeuze;
    private static int zelfdeKeuze;
    private static int antwoorden;

    /// <summary>
    /// Each call adds a new GameObject with its own walker; Unity then calls its Start, which
    /// starts Run.
    /// </summary>
    public static void Begin()
    {
        var go = new GameObject("SunlaidWalk");
        go.AddComponent<SunlaidWalk>();
    }

    private void Start()
    {
        StartCoroutine(Run());
    }

    private void Hoofdstuk(string titel)
    {
        // stap is raised before printing, so the first chapter is numbered 1.
        stap++;
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(stap + ". " + titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    private static void Zeg(string regel)
    {
        Debug.Log(regel);
    }

    private static void Detail(string regel)
    {
        Debug.Log("    " + regel);
    }

    /// <summary>
    /// Failures go to LogError, and extra is appended in parentheses only when it is non-empty; a
    /// passing check ignores extra.
    /// </summary>
    private void Meld(string wat, bool waar, string extra = "")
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

    private static string Waar
    {
        // Falls back to "(nergens)" when there is no LevelLoader, so comparisons such as Waar ==
        // "whisker_pier" then fail and the placeholder appears in the failure detail.
        get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "(nergens)"; }
    }

    // -----------------------------------------------------------------
    // Wat er op een kamer zit
    // -----------------------------------------------------------------

    private void Punt()
    {
        var o = LevelLoader.Instance != null ? LevelLoader.Instance.GetCurrentStoryObjective() : null;
        Detail(o == null ? "(geen verhaalpunt hier)" : o.label + "  ->  " + o.targetName);
    }

    private IEnumerator Ga(string kamer, string spawn)
    {
        // Heals the party before every load; a failed LoadRoom is only reported and the walk
        // continues, reading the name and objective after six frames.
        PlayerParty.HealAll();
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn))
            Zeg("!! kon " + kamer + " niet laden.");
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
        Punt();
    }

    /// <summary>Wacht tot de wereld de speler weer vrij laat, en beantwoordt intussen elk menu.</summary>
    private IEnumerator Rustig(float grens = 900f)
    {
        // gewacht is the total time spent waiting, and vrij is how long the world has been free
        // without a break. For example, a battle that ends and a dialogue that starts 0.5 s later
        // sets vrij back to 0, so the wait only ends after 0.75 s with nothing busy. The counters
        // are reset so Kringetje judges each wait on its own.
        float gewacht = 0f;
        float vrij = 0f;
        zelfdeKeuze = 0;
        antwoorden = 0;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            // While a menu is open it gets one answer per frame; if Kringetje reports a loop, the
            // wait stops early without the time-out message.
            if (AccessibleMenu.IsOpen)
            {
                Antwoord();
                if (Kringetje()) break;
            }
            bool bezig = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
            vrij = bezig ? 0f : vrij + Time.deltaTime;
            if (vrij >= 0.75f) break;
            yield return null;
        }
        // Reached only when the full limit ran out, not when Kringetje broke the loop.
        if (gewacht >= grens) Zeg("!! de wereld blijft op slot staan.");
        for (int i = 0; i < 6; i++) yield return null;
    }

    /// <summary>
    /// Antwoordt op een vraag: eerst <c>No, carry on</c> of <c>Fight</c>, anders de aanval met
    /// het meeste vermogen die nog te gebruiken is, anders de eerste optie die niet gevallen is.
    /// </summary>
    private static void Antwoord()
    {
        // Works on a copy of the options; with no options nothing is chosen and the counters stay
        // untouched.
        List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
        if (opties.Count == 0) return;

        string keuze = null;
        // The decline and fight labels are looked up through Taal.Tekst, so they match the menu in
        // either language.
        if (opties.Contains(Taal.Tekst("No, carry on"))) keuze = Taal.Tekst("No, carry on");
        else if (opties.Contains(Taal.Tekst("Fight"))) keuze = Taal.Tekst("Fight");

        if (keuze == null)
        {
            // Otherwise picks the option with the highest PowerIn above zero that SaysNoPpLeft
            // does not flag; because the comparison is strict, ties keep the earlier one, e.g.
            // powers 40, 90, 90 pick the first 90.
            int beste = -1;
            foreach (string o in opties)
            {
                if (o == null || WhispDescriber.PowerIn(o) <= 0 || Op(o)) continue;
                int power = WhispDescriber.PowerIn(o);
                if (power > beste) { beste = power; keuze = o; }
            }
        }
        if (keuze == null)
        {
            // The last fallbacks are the first non-null option not described as fainted, and then
            // simply the first option.
            foreach (string o in opties)
                if (o != null && !WhispDescriber.SaysFainted(o)) { keuze = o; break; }
        }
        if (keuze == null) keuze = opties[0];

        // Consecutive identical choices count up: choosing A three times gives 0, 1, 2.
        // laatsteKeuze is static and survives across waits, although zelfdeKeuze is reset by
        // Rustig.
        zelfdeKeuze = keuze == laatsteKeuze ? zelfdeKeuze + 1 : 0;
        antwoorden++;
        laatsteKeuze = keuze;
        AccessibleMenu.Choose(keuze);
    }

    private static bool Op(string optie)
    {
        return WhispDescriber.SaysNoPpLeft(optie);
    }

    /// <summary>Wie blijft kiezen voor een keuze waar hij niets mee kan, heeft een oordeel nodig.</summary>
    private bool Kringetje()
    {
        // Trips on 25 identical choices in a row or 250 answers in one wait, logs one failed
        // check, and resets both counters so the next wait starts fresh.
        if (zelfdeKeuze < 25 && antwoorden < 250) return false;
        Meld("de rondgang komt door dit menu heen", false,
            "250 antwoorden, laatste \"" + laatsteKeuze + "\"");
        zelfdeKeuze = 0;
        antwoorden = 0;
        return true;
    }

    // -----------------------------------------------------------------
    // Wat er op een kamer staat
    // -----------------------------------------------------------------

    private Transform Persoon(string naam)
    {
        // Linear search by exact npcName; the first match wins, and null comes back when the
        // loader, its list or a match is missing.
        if (LevelLoader.Instance == null || LevelLoader.Instance.CurrentNpcs == null) return null;
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            if (t == null) continue;
            NPC npc = t.GetComponent<NPC>();
            if (npc != null && npc.npcName == naam) return t;
        }
        return null;
    }

    private bool StaatEr(string naam) { return Persoon(naam) != null; }

    private Transform Ding(string naam)
    {
        // Same search as Persoon, but over the room's props by displayName.
        if (LevelLoader.Instance == null || LevelLoader.Instance.CurrentProps == null) return null;
        foreach (Transform t in LevelLoader.Instance.CurrentProps)
        {
            if (t == null) continue;
            RoomProp prop = t.GetComponent<RoomProp>();
            if (prop != null && prop.displayName == naam) return t;
        }
        return null;
    }

    private IEnumerator Aanspreken(string naam)
    {
        Transform t = Persoon(naam);
        // A missing NPC is a failed check and ends the coroutine without interacting.
        if (t == null) { Meld(naam + " staat in deze kamer", false, Waar); yield break; }
        NPC npc = t.GetComponent<NPC>();
        if (npc == null) { Meld(naam + " is aan te spreken", false, ""); yield break; }
        Zeg("-> " + naam + " aanspreken");
        npc.Interact();
        // After Interact, waits half a second, then until a menu is open or the world is free, for
        // at most 120 s. Menus are left open for the caller to answer with Kies or Rustig.
        yield return new WaitForSeconds(0.5f);
        // Wacht tot er een menu open staat of de wereld weer vrij is.
        float gewacht = 0f;
        while (!AccessibleMenu.IsOpen && gewacht < 120f &&
               (GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle))
        {
            gewacht += Time.deltaTime;
            yield return null;
        }
        for (int i = 0; i < 3; i++) yield return null;
    }

    /// <summary>Zet de speler vlak bij iets in de kamer neer.</summary>
    private IEnumerator LoopNaar(string naam)
    {
        // Places the player 3 units further along z from the prop, keeping the player's own
        // height.
        Transform t = Ding(naam);
        Transform speler = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
        if (t == null || speler == null) { Meld("er is iets om naartoe te lopen dat " + naam + " heet", false, Waar); yield break; }
        Zeg("-> naar " + naam + " lopen");
        CharacterController besturing = speler.GetComponent<CharacterController>();
        // The CharacterController is switched off around the direct position change, because an
        // enabled controller can overwrite a transform moved by hand; it is switched back on after
        // one second.
        if (besturing != null) besturing.enabled = false;
        speler.position = new Vector3(t.position.x, speler.position.y, t.position.z + 3f);
        yield return new WaitForSeconds(1f);
        if (besturing != null) besturing.enabled = true;
    }

    private static void Genees()
    {
        PlayerParty.HealAll();
    }

    /// <summary>Kiest een antwoord onder de naam die daar per taal bij hoort.</summary>
    private void Kies(string wat)
    {
        // Needs an open menu. It tries the translated label first and then the literal one, and a
        // failure lists the options on offer, joined with " / ".
        if (!AccessibleMenu.IsOpen) { Meld("er staat een vraag om \"" + wat + "\" op te antwoorden", false, "geen menu"); return; }
        Zeg("-> \"" + wat + "\"");
        if (AccessibleMenu.Choose(Taal.Tekst(wat)) || AccessibleMenu.Choose(wat)) return;
        Meld("\"" + wat + "\" staat in de vraag", false, string.Join(" / ", new List<string>(AccessibleMenu.OpenOptions).ToArray()));
    }

    /// <summary>Gebruikt iets dat in de kamer staat en wacht tot de wereld weer vrij is.</summary>
    private IEnumerator Gebruiken(string naam)
    {
        Transform t = Ding(naam);
        if (t == null) { Meld(naam + " staat in deze kamer", false, Waar); yield break; }
        Zeg("-> " + naam + " gebruiken");
        // Ding only returns transforms that have a RoomProp, so this GetComponent is non-null
        // here.
        t.GetComponent<RoomProp>().Interact();
        yield return null;
        // One frame after the interaction, Rustig answers anything the prop opens, for at most 30
        // s.
        yield return Rustig(30f);
    }

    private static bool InTas(string naam)
    {
        // Matches the item's name exactly; null entries are skipped.
        foreach (ItemData voorwerp in PlayerInventory.Items)
            if (voorwerp != null && voorwerp.name == naam) return true;
        return false;
    }

    private IEnumerator Run()
    {
        // Lets one frame pass before touching game state.
        yield return null;
        Zeg("=================================================================");
        Zeg("SUNLAID BEACH -- DE HELE OVERTOCHT, IN EEN ECHT SPEL");
        Zeg("=================================================================");

        // Sets up a fresh session that is not tied to a save slot, with five stamps and a party of
        // four level-60 whisps, fully healed.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        foreach (string stempel in new[] { "Gem Stamp", "Twig Stamp", "Tide Stamp", "Pond Stamp", "Rime Stamp" })
            PlayerWallet.AwardStamp(stempel);
        PlayerParty.RestoreAll(new[]
        {
            WhispInstance.Create("Blazemane", 60), WhispInstance.Create("Torrentmaw", 60),
            WhispInstance.Create("Stormbristle", 60), WhispInstance.Create("Stormwyrm", 60),
        });
        Genees();

        Zeg("ploeg van " + PlayerParty.Members.Count + " op gemiddeld level " + AreaDifficulty.PartyLevel().ToString("0"));

        // The pier is checked once without the harmony_defeated flag and once after setting it and
        // reloading the same room, expecting the ferryman and the berth to appear and the empty
        // rings to disappear.
        Hoofdstuk("De pier, voordat de Harmony verslagen is");
        yield return Ga("whisker_pier", "from_town");
        Meld("de veerman staat er nog niet", !StaatEr("Captain Flinch"), "");
        Meld("en de lege meerringen wel", Ding("The Mooring Rings") != null, "");
        Meld("en de aanlegplaats nog niet", Ding("The Ferry Berth") == null, "");

        Hoofdstuk("En daarna");
        GameFlags.Set("harmony_defeated");
        yield return Ga("whisker_pier", "from_town");
        Meld("nu staat de veerman er", StaatEr("Captain Flinch"), "");
        Meld("en ligt er een boot aan de ringen", Ding("The Ferry Berth") != null, "");
        Meld("en zijn de lege ringen weg", Ding("The Mooring Rings") == null, "");
        Punt();

        Hoofdstuk("Nee zeggen tegen de veerman");
        yield return Aanspreken("Captain Flinch");
        Meld("de veerman vraagt of je mee wilt", AccessibleMenu.IsOpen, "");
        // After declining, Rustig answers any follow-up and waits for the world to be free before
        // checking the room and cutscene state.
        Kies("No");
        yield return Rustig(60f);
        Meld("nee zeggen laat je staan waar je stond", Waar == "whisker_pier", Waar);
        Meld("en het spel luistert daarna weer", !GameplayInput.CutscenePlaying, "");

        Hoofdstuk("De overtocht");
        yield return Aanspreken("Captain Flinch");
        Meld("de veerman vraagt het opnieuw", AccessibleMenu.IsOpen, "");
        // Accepting starts the crossing; every menu is answered while the cutscene plays, for at
        // most 120 s, and the elapsed seconds are reported with the check.
        Kies("Yes");
        // Beantwoord alles wat de overtocht vraagt, tot de scène klaar is.
        float gewacht = 0f;
        while (GameplayInput.CutscenePlaying && gewacht < 120f)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen) Antwoord();
            yield return null;
        }
        Meld("de scene loopt af en geeft het spel terug", !GameplayInput.CutscenePlaying, gewacht.ToString("0.0") + " seconden");
        Meld("en je staat op Sunlaid Beach", Waar == "sunlaid_beach", Waar);
        Meld("en het strand weet dat je er geweest bent", GameFlags.IsSet("seen_sunlaid_beach"), "");
        yield return Rustig(30f);
        Punt();

        Hoofdstuk("Wat er op het strand staat");
        Detail("mensen:");
        // Only lists what the room holds, skipping destroyed entries; nothing here is counted as a
        // check.
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            NPC npc = t != null ? t.GetComponent<NPC>() : null;
            if (npc != null) Detail("   " + npc.npcName);
        }
        Detail("herkenningspunten:");
        foreach (Transform t in LevelLoader.Instance.CurrentProps)
        {
            RoomProp prop = t != null ? t.GetComponent<RoomProp>() : null;
            if (prop != null) Detail("   " + prop.displayName);
        }
        Detail("wilde Whisps:");
        foreach (Transform t in LevelLoader.Instance.CurrentWhisps)
            if (t != null) Detail("   " + t.name);

        Hoofdstuk("De mensen die niets van je willen");
        yield return Aanspreken("Holidaymaker Duhl");
        yield return Aanspreken("A Woman Under the Parasols");
        yield return Aanspreken("Mother Anse");
        // The flag must still be unset before Grennow is beaten, and set after talking to Anse
        // again.
        Meld("Anse is haar jongens nog kwijt", !GameFlags.IsSet("met_sunlaid_grennow"), "");

        Hoofdstuk("De oude man in het zand");
        Genees();
        yield return Aanspreken("Old Man Grennow");
        // 900 s leaves room for a whole battle, in which Antwoord picks Fight and then the
        // strongest usable move.
        yield return Rustig(900f);
        Meld("de oude man is verslagen", GameFlags.IsSet("sunlaid_grennow_beaten"), "");
        yield return Aanspreken("Mother Anse");
        Meld("en Anse weet nu waar haar jongens geweest zijn", GameFlags.IsSet("met_sunlaid_grennow"), "");

        Hoofdstuk("De twee volleyballers, in de moeilijke volgorde");
        Genees();
        yield return Aanspreken("Volleyballer Skarn");
        yield return Rustig(900f);
        Meld("Skarn is verslagen", GameFlags.IsSet("sunlaid_skarn_beaten"), "");
        Zeg("");
        // The note only prints text for whoever reads the log; it is not a check.
        Zeg("    LET OP DE VOLGENDE HOORT-REGEL: Pell hoort te weten dat Skarn");
        Zeg("    er al geweest is, en dat is zijn TWEEDE uitdaging.");
        Zeg("");
        Genees();
        yield return Aanspreken("Volleyballer Pell");
        yield return Rustig(900f);
        Meld("Pell is verslagen", GameFlags.IsSet("sunlaid_pell_beaten"), "");

        Hoofdstuk("De rotspoeltjes en de slaithide");
        yield return LoopNaar("The Rock Pools");
        Meld("het strand weet dat je de poelen bereikt hebt", GameFlags.IsSet("seen_sunlaid_rockpools"), "");
        Punt();

        yield return Aanspreken("Netmaker Ospry");
        yield return Rustig(60f);
        Meld("Ospry heeft zijn omslag nog niet", !GameFlags.IsSet("sunlaid_slaithide_returned"), "");

        yield return Gebruiken("Something Under the Weed");
        Meld("de omslag zit in de tas", InTas("Slaithide Wrap"), "");
        Meld("en ligt niet meer bij de poelen", GameFlags.IsSet("sunlaid_slaithide_found"), "");

        yield return Aanspreken("Netmaker Ospry");
        yield return Rustig(900f);
        Meld("hij heeft hem terug", GameFlags.IsSet("sunlaid_slaithide_returned"), "");
        Meld("en de omslag is uit de tas", !InTas("Slaithide Wrap"), "");

        Hoofdstuk("De poort van het kampioenschap, veertien levels te vroeg");
        // The gate is found by name through the loader, and its Door must exist before anything is
        // tried.
        Transform poort = LevelLoader.Instance != null ? LevelLoader.Instance.ResolveNamedTarget("The Whisp World Championship") : null;
        Meld("de poort staat er", poort != null, "");
        Meld("en de menigte ervoor ook", Ding("The Crowd at the Gate") != null, "");
        Door slot = poort != null ? poort.GetComponent<Door>() : null;
        Meld("en hij zit op slot", slot != null, "");
        if (slot != null)
        {
            // The ShutLinesSaid count before the interaction is compared with the count afterwards
            // to show that the gate spoke a refusal line; the player is first placed 2 units from
            // it with the controller off.
            int voor = slot.ShutLinesSaid;
            Transform speler = LevelLoader.Instance.player;
            CharacterController besturing = speler != null ? speler.GetComponent<CharacterController>() : null;
            if (besturing != null) besturing.enabled = false;
            if (speler != null)
                speler.position = new Vector3(poort.position.x, speler.position.y, poort.position.z + 2f);
            if (besturing != null) besturing.enabled = true;
            Zeg("-> tegen de poort aan lopen");
            slot.Interact();
            yield return Rustig(60f);
            Meld("je komt er niet in", Waar == "sunlaid_beach", Waar);
            Meld("en de poort legt uit waarom", slot.ShutLinesSaid > voor, voor + " werd " + slot.ShutLinesSaid);
        }
        Punt();

        Hoofdstuk("De weg naar de vulkaan");
        yield return LoopNaar("The Road Inland");
        // Walks to the road first and then uses the same prop, which should set seen_sunlaid_road.
        yield return Gebruiken("The Road Inland");
        Meld("het strand weet dat je de weg gezien hebt", GameFlags.IsSet("seen_sunlaid_road"), "");
        Punt();

        Hoofdstuk("De boot terug");
        yield return Aanspreken("Captain Flinch");
        Meld("de veerman op het strand vraagt of je mee terug wilt", AccessibleMenu.IsOpen, "");
        Kies("Yes");
        // Reuses gewacht for the return crossing, with the same 120 s limit and menu answering as
        // on the way out.
        gewacht = 0f;
        while (GameplayInput.CutscenePlaying && gewacht < 120f)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen) Antwoord();
            yield return null;
        }
        Meld("de terugreis loopt af", !GameplayInput.CutscenePlaying, gewacht.ToString("0.0") + " seconden");
        Meld("en je staat weer op de pier", Waar == "whisker_pier", Waar);
        yield return Rustig(30f);
        Punt();

        Zeg("");
        Zeg("=================================================================");
        Zeg("SUNLAID BEACH -- goed: " + goed + "   fout: " + fout);
        Zeg("=================================================================");

        // Gives the log a second, ends the session flag, and quits with exit code 0 only when no
        // check failed.
        yield return new WaitForSeconds(1f);
        GameSession.IsActive = false;
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
