/*
 * Runs a scripted batch-mode walk through one area of the game and logs a pass or fail line for
 * each expected outcome. Begin creates a host object, and its Start launches Run, which seeds a
 * strong party and then moves through the rooms in story order. Helper coroutines load rooms, talk
 * to people, wait until input is free, and fight battles by answering open menus automatically.
 * Luister records on-screen text with timestamps so the payout line can be checked afterwards. The
 * goed and fout tallies decide the process exit code.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Soak-runner voor Scorch Horizon.
///
/// In plaats van het verhaal na te spelen zetten we de speler rechtstreeks in
/// de kamer die hij bedoelt.
///
/// Wat hij controleert, in de speelvolgorde die je in het spel zou volgen: het
/// stadje, de bewoners, het ziekenhuis, de vuurvloer, de trainers, de poorten,
/// de master met zijn uitbetaling en zijn vraag, de expeditie de berg in, en
/// de herkansing.
///
///   -batchmode -nographics -executeMethod ScorchWalk.Begin
/// </summary>
public class ScorchWalk : MonoBehaviour
{
    /// <summary>
    /// Chapter counter used by Hoofdstuk to number each section heading.
    /// </summary>
    int stap;
    /// <summary>
    /// Count of passed checks, reported at the end.
    /// </summary>
    int goed;
    /// <summary>
    /// Count of failed checks; any nonzero value makes the process exit with code 1.
    /// </summary>
    int fout;

    /// <summary>De keuze die het laatst gekozen werd; zelfdeKeuze telt hoe vaak
    /// achter elkaar dezelfde keuze viel.</summary>
    static string laatsteKeuze;
    /// <summary>
    /// Static, so the streak carries over between calls to Antwoord. Rustig and VechtUit reset it
    /// and antwoorden at their start, but laatsteKeuze is not reset, so the first answer of a new
    /// wait can still count as a repeat.
    /// </summary>
    static int zelfdeKeuze;
    static int antwoorden;

    /// <summary>
    /// Entry point named in the batch command line. Unity then calls Start on the new component,
    /// which begins the whole run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("ScorchWalk").AddComponent<ScorchWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    /// <summary>
    /// Prints a numbered banner, so the log reads as chapters 1, 2, 3 in the order Run reaches
    /// them.
    /// </summary>
    void Hoofdstuk(string titel)
    {
        stap++;
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(stap + ". " + titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    static void Zeg(string regel)
    {
        Debug.Log(regel);
    }

    static void Detail(string regel)
    {
        Debug.Log("    " + regel);
    }

    /// <summary>
    /// Every check passes through here. The extra text is appended only to failures, and failures
    /// go to the error log so they stand out in batch output.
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
    /// The current room id, or a placeholder when there is no loader. Checks compare it against
    /// room ids such as "scorch_tournament_hall".
    /// </summary>
    static string Waar { get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "(nergens)"; } }

    /// <summary>Meldt het huidige verhaalpunt.</summary>
    void Punt()
    {
        // Asks the loader for the active story objective. A null result is reported, not treated
        // as a failure.
        StoryObjectiveData op = LevelLoader.Instance != null ? LevelLoader.Instance.GetCurrentStoryObjective() : null;
        Detail(op == null ? "(geen verhaalpunt hier)" : op.label + "  ->  " + op.targetName);
    }

    IEnumerator Ga(string kamer, string spawn)
    {
        // Heals the party before each room change, so damage from one chapter does not carry into
        // the next.
        PlayerParty.HealAll();
        // A failed load is only logged. The walk continues, and the later checks in that room will
        // then fail.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) { Zeg("!! kon " + kamer + " niet laden."); }
        // Gives the new room six frames before its display name and story objective are read.
        for (int i = 0; i < 6; i++) { yield return null; }
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
        Punt();
    }

    /// <summary>Loopt totdat de wereld weer luistert, of de limiet verstrijkt.
    /// Een keuze die op het scherm staat wordt gekozen, zodat we door dialogen
    /// heen komen.</summary>
    IEnumerator Rustig(float grens = 900f)
    {
        // gewacht is total elapsed time in seconds and is capped by grens. vrij is how long the
        // world has been continuously free of input blocks, dialogue and battle.
        float gewacht = 0f; float vrij = 0f;
        zelfdeKeuze = 0; antwoorden = 0;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            // Any open menu is answered immediately, which carries the walk through dialogue
            // questions and battle menus alike.
            if (AccessibleMenu.IsOpen)
            {
                Antwoord();
                // Stops waiting when Kringetje detects a stuck menu loop.
                if (Kringetje()) { break; }
            }
            bool bezig = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
            // A single busy frame resets the quiet timer to zero. At 60 frames per second, about
            // 45 consecutive free frames reach the 0.75 s threshold.
            vrij = bezig ? 0 : vrij + Time.deltaTime;
            if (vrij >= 0.75f) { break; }
            yield return null;
        }
        // Reaching the limit is logged only. No check is failed here.
        if (gewacht >= grens) { Zeg("!! de wereld blijft op slot staan."); }
        // Six extra frames after the wait, so flags set at the end of a scene are in place before
        // the caller checks them.
        for (int i = 0; i < 6; i++) { yield return null; }
    }

    static void Antwoord()
    {
        // Copies the open options into a list so Contains and indexing can be used on them.
        List<string> keuzes = new List<string>(AccessibleMenu.OpenOptions);
        if (keuzes.Count == 0) { return; }
        string kies = null;
        // Fixed answers come first. "No, carry on" is taken whenever it is offered, then "Fight".
        // Both are compared in their translated form.
        if (keuzes.Contains(Taal.Tekst("No, carry on"))) { kies = Taal.Tekst("No, carry on"); }
        else if (keuzes.Contains(Taal.Tekst("Fight"))) { kies = Taal.Tekst("Fight"); }
        // Eerst de keuze met de meeste kracht die nog niet uitgeput is.
        if (kies == null)
        {
            int beste = -1;
            foreach (string keuze in keuzes)
            {
                // Skips moves with no power and moves that report no PP left. For example, with
                // options of power 40 and 90 where the 90 one is out of PP, 40 is chosen.
                if (keuze != null && WhispDescriber.PowerIn(keuze) > 0 && !Op(keuze))
                {
                    int sterkte = WhispDescriber.PowerIn(keuze);
                    if (sterkte > beste) { beste = sterkte; kies = keuze; }
                }
            }
        }
        // Dan een keuze die niet flauwgevallen is, en anders gewoon wat er staat.
        if (kies == null)
        {
            foreach (string keuze in keuzes)
            {
                // Falls back to the first option that does not describe a fainted member, and
                // finally to the first option of all.
                if (keuze != null && !WhispDescriber.SaysFainted(keuze)) { kies = keuze; break; }
            }
        }
        if (kies == null) { kies = keuzes[0]; }
        // Increments the streak when the same text is chosen twice in a row, otherwise resets it
        // to 0. Twenty-five repeats after the first occurrence trip Kringetje.
        zelfdeKeuze = kies == laatsteKeuze ? zelfdeKeuze + 1 : 0;
        antwoorden++;
        laatsteKeuze = kies;
        AccessibleMenu.Choose(kies);
    }

    /// <summary>Of de optie zegt dat er geen kracht meer over is.</summary>
    static bool Op(string optie) { return WhispDescriber.SaysNoPpLeft(optie); }

    /// <summary>Herkent een menu dat in een kringetje blijft: 25 keer dezelfde
    /// keuze op rij, of 250 antwoorden.</summary>
    bool Kringetje()
    {
        // Either limit ends the loop: 25 identical consecutive choices, or 250 answers within one
        // wait.
        if (zelfdeKeuze < 25 && antwoorden < 250) { return false; }
        // Records a failed check naming the last choice, then resets both counters so the next
        // wait starts fresh.
        Meld("de rondgang komt door dit menu heen", false, "250 antwoorden, laatste \"" + laatsteKeuze + "\"");
        zelfdeKeuze = 0; antwoorden = 0;
        return true;
    }

    /// <summary>Zoekt een bewoner van deze kamer op zijn naam.</summary>
    Transform Persoon(string naam)
    {
        // No loader or no NPC list means nobody can be found, and the caller reports the person as
        // absent.
        if (LevelLoader.Instance == null || LevelLoader.Instance.CurrentNpcs == null) { return null; }
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            if (t == null) { continue; }
            NPC npc = t.GetComponent<NPC>();
            // Compares on the NPC component's name field, not on the GameObject name. The first
            // match wins.
            if (npc != null && npc.npcName == naam) { return t; }
        }
        return null;
    }

    /// <summary>Houdt bij wat er op het scherm getoond wordt, en wanneer.</summary>
    IEnumerator Luister()
    {
        // The flag is cleared by Run to end this loop. Run also stops the coroutine directly.
        luistert = true;
        string vorige = null;
        while (luistert)
        {
            string nu = ScreenText.LastShown;
            // Records a line only when the shown text changes, so a line that stays on screen for
            // many frames is stored once with the time it first appeared.
            if (!string.IsNullOrEmpty(nu) && nu != vorige)
            {
                gezegd.Add(new Gezegd { tekst = nu, moment = Time.time });
                vorige = nu;
            }
            yield return null;
        }
    }

    /// <summary>Hoelang er ná deze zin nog gesproken werd. MaxValue als die de
    /// laatste is, -1 als hij er niet bij is.</summary>
    float LuchtNa(string stuk)
    {
        // Uses the first recorded line containing the fragment.
        for (int i = 0; i < gezegd.Count; i++)
        {
            if (gezegd[i].tekst != null && gezegd[i].tekst.Contains(stuk))
            {
                if (i + 1 >= gezegd.Count) { return float.MaxValue; }
                // The gap to the next recorded line. A line shown at 12.0 s followed by one at
                // 15.5 s gives 3.5 s.
                return gezegd[i + 1].moment - gezegd[i].moment;
            }
        }
        return -1f;
    }

    /// <summary>De eerste getoonde zin die dit stuk bevat.</summary>
    string ZinMet(string stuk)
    {
        for (int i = 0; i < gezegd.Count; i++)
        {
            if (gezegd[i].tekst != null && gezegd[i].tekst.Contains(stuk)) { return gezegd[i].tekst; }
        }
        return null;
    }

    /// <summary>De winstregel die de trainer in het kamerbestand heeft.</summary>
    static string WinstregelVan(string naam)
    {
        // Reads the trainer's win line from the room's data, not from what is shown, so the two
        // can be compared.
        RoomData kamer = LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoom : null;
        if (kamer == null || kamer.npcs == null) { return null; }
        foreach (NpcData n in kamer.npcs) { if (n.name == naam) { return n.trainerWinLine; } }
        return null;
    }

    /// <summary>Wat de kamer belooft voor hem, zodat de proef dat bedrag gebruikt.</summary>
    static int PrijsVan(string naam)
    {
        RoomData kamer = LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoom : null;
        if (kamer == null || kamer.npcs == null) { return 0; }
        // Returns 0 when the trainer is not listed. The "prize is in the room file" check then
        // fails, and the payout is expected to add nothing.
        foreach (NpcData n in kamer.npcs) { if (n.name == naam) { return n.trainerPrizeCredits; } }
        return 0;
    }

    /// <summary>Praat iemand aan en wacht tot hij klaar is of een vraag stelt.</summary>
    IEnumerator Aanspreken(string naam)
    {
        Transform npc = Persoon(naam);
        // A missing person or a missing NPC component is recorded as a failed check, and the
        // coroutine ends without interacting.
        if (npc == null) { Meld(naam + " staat in deze kamer", false, Waar); yield break; }
        NPC gedrag = npc.GetComponent<NPC>();
        if (gedrag == null)
        {
            Meld(naam + " is aan te spreken", false, ""); yield break;
        }
        Zeg("-> " + naam + " aanspreken");
        gedrag.Interact();
        // A half-second pause so the interaction can start blocking input before the wait below
        // tests for it.
        yield return new WaitForSeconds(0.5f);
        float gewacht = 0f;
        // Waits while something is busy, up to 180 s, but stops as soon as a menu opens so the
        // caller can answer it.
        while (!AccessibleMenu.IsOpen && gewacht < 180f && (GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle))
        {
            gewacht += Time.deltaTime;
            yield return null;
        }
        for (int i = 0; i < 3; i++) { yield return null; }
    }

    /// <summary>Zoekt de keuze bij haar eigen (vertaalde) tekst.</summary>
    void Kies(string wat)
    {
        // Answering with no open menu is itself recorded as a failure.
        if (!AccessibleMenu.IsOpen) { Meld("er staat een vraag om \"" + wat + "\" op te antwoorden", false, "geen menu"); return; }
        Zeg("-> \"" + wat + "\"");
        // Tries the translated text first, then the literal text. When neither matches, the
        // failure lists the available options joined with " / ".
        if (!AccessibleMenu.Choose(Taal.Tekst(wat)) && !AccessibleMenu.Choose(wat))
        {
            Meld("\"" + wat + "\" staat in de vraag", false, string.Join(" / ", new List<string>(AccessibleMenu.OpenOptions).ToArray()));
        }
    }

    /// <summary>Loopt totdat het gevecht echt voorbij is, of de grens verstrijkt.</summary>
    IEnumerator VechtUit(float grens)
    {
        // Works like Rustig, but also ends when a menu appears outside battle. That menu is left
        // open for the caller, as with the master's question after the fight.
        float gewacht = 0f; float vrij = 0f;
        zelfdeKeuze = 0; antwoorden = 0;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen)
            {
                // Een menu buiten het gevecht hoort er niet meer bij.
                if (!BattleScreen.InBattle) { yield break; }
                Antwoord();
                if (Kringetje()) { yield break; }
                // Answering a menu counts as activity, so the quiet timer restarts.
                vrij = 0;
            }
            else
            {
                bool bezig = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
                vrij = bezig ? 0 : vrij + Time.deltaTime;
                if (vrij >= 0.75f) { yield break; }
            }
            yield return null;
        }
        Zeg("!! het gevecht van de master loopt na " + grens + " seconden nog.");
    }

    /// <summary>Loopt de speler stap voor stap naar het doel in plaats van hem
    /// te teleporteren, zodat hij onderweg alles passeert.</summary>
    IEnumerator Lopen(Vector3 doel)
    {
        Transform speler = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
        if (speler == null) { yield break; }
        // The CharacterController is switched off during direct position writes, so it does not
        // undo them, and switched back on afterwards.
        CharacterController bak = speler.GetComponent<CharacterController>();
        if (bak != null) { bak.enabled = false; }
        // Moves 0.2 units per frame on the horizontal plane. A target 10 units away takes about 50
        // frames, and 4000 frames caps the walk at roughly 800 units.
        for (int stap = 0; stap < 4000; stap++)
        {
            Vector3 nu = speler.position;
            Vector3 vlak = new Vector3(doel.x, nu.y, doel.z);
            // Stops within 0.2 units, since the squared distance is at most 0.04.
            if ((vlak - nu).sqrMagnitude <= 0.04f) { break; }
            speler.position = Vector3.MoveTowards(nu, vlak, 0.2f);
            yield return null;
        }
        // Snaps exactly to the target x and z while keeping the current height.
        speler.position = new Vector3(doel.x, speler.position.y, doel.z);
        if (bak != null) { bak.enabled = true; }
    }

    /// <summary>
    /// Teleports on the horizontal plane in one step, unlike Lopen, so any triggers between the two
    /// points are skipped.
    /// </summary>
    void Zet(Vector3 waar)
    {
        Transform speler = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
        if (speler == null) { return; }
        CharacterController bak = speler.GetComponent<CharacterController>();
        if (bak != null) { bak.enabled = false; }
        speler.position = new Vector3(waar.x, speler.position.y, waar.z);
        if (bak != null) { bak.enabled = true; }
    }

    static bool HeeftStempel(string naam)
    {
        foreach (string s in PlayerWallet.Stamps) { if (s == naam) { return true; } }
        return false;
    }

    static int PloegHp()
    {
        int som = 0;
        // Sum of current HP across the party, used to detect damage between two moments.
        foreach (WhispInstance lid in PlayerParty.Members) { som += lid.currentHp; }
        return som;
    }

    IEnumerator Run()
    {
        yield return null;
        Zeg("=================================================================");
        Zeg("SCORCH HORIZON -- HET STADJE, HET VUUR EN DE BERG");
        Zeg("=================================================================");

        // Prepares the player, and marks the session active with slot -1.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // Grants five stamps up front and replaces the party with four members at level 55, so the
        // later fights are winnable.
        foreach (string s in new string[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp", "Bolt Stamp", "Frost Stamp" }) { PlayerWallet.AwardStamp(s); }
        PlayerParty.RestoreAll(new[] { WhispInstance.Create("Torrentmaw", 55), WhispInstance.Create("Reefcrown", 55), WhispInstance.Create("Stormbristle", 55), WhispInstance.Create("Marrowhorn", 55) });
        PlayerParty.HealAll();
        Zeg("ploeg van " + PlayerParty.Members.Count + " op gemiddeld level " + AreaDifficulty.PartyLevel().ToString("0"));

        Hoofdstuk("Het stadje");
        yield return Ga("scorch_horizon", "from_beach");
        Detail("mensen:");
        // Lists every NPC present in the town for the log. Null entries and objects without an NPC
        // component are skipped.
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            NPC n = t != null ? t.GetComponent<NPC>() : null;
            if (n != null) { Detail("   " + n.npcName); }
        }
        yield return Aanspreken("Bellwarden Tace");
        yield return Rustig(90f);
        Meld("de klokwachter is gesproken", GameFlags.IsSet("met_scorch_tace"));

        Hoofdstuk("De drie die de geschiedenis dragen");
        yield return Ga("scorch_house_ashfall", "from_town");
        yield return Aanspreken("Chronicler Maude");
        yield return Rustig(120f);
        Meld("de kroniekschrijver vertelt over de uitbarsting", GameFlags.IsSet("met_scorch_maude"));

        yield return Ga("scorch_house_watch", "from_town");
        yield return Aanspreken("Watchkeeper Ilsen");
        yield return Rustig(120f);
        Meld("de wachtkeeper vertelt dat de berg onrustig is", GameFlags.IsSet("met_scorch_ilsen"));

        yield return Ga("scorch_house_kiln", "from_town");
        yield return Aanspreken("Kilnmaster Bral");
        yield return Rustig(120f);
        Meld("de ovenmeester vertelt over de mensen met de kisten", GameFlags.IsSet("met_scorch_bral"));

        Hoofdstuk("Het ziekenhuis");
        yield return Ga("scorch_hospital", "from_town");
        Meld("het ziekenhuis onthoudt dat je er geweest bent", GameFlags.IsSet("visited_scorch_hospital"));

        Hoofdstuk("De vloer doet pijn");
        yield return Ga("scorch_tournament_hall", "from_town");
        Punt();

        int voor = PloegHp();
        Detail("ploeg staat op " + voor + " levenspunten");
        Zeg("-> midden in de westelijke kuil gaan staan");
        // Stands in the west pit for 2.2 s. Any HP drop counts as the fire doing damage.
        Zet(new Vector3(-11, 1, -12));
        yield return new WaitForSeconds(2.2f);
        int na = PloegHp();
        Detail("en daarna op " + na);
        Meld("in het vuur staan doet pijn", na < voor, voor + " -> " + na);
        Zeg("-> eruit stappen");
        Zet(new Vector3(9, 1, -12));
        yield return new WaitForSeconds(1.5f);
        int nadat = PloegHp();
        // After stepping out, HP must stay exactly where it was for the next 1.5 s.
        Meld("en eruit stappen laat het ophouden", nadat == na, na + " -> " + nadat);
        PlayerParty.HealAll();

        Hoofdstuk("De vier trainers");
        Zeg("-> naar Kindler Ovett lopen, op het been na de eerste doorgang");
        // Placed next to a trainer rather than talking to them, so the challenge must start from
        // proximity. Rustig then answers the battle menus until things are quiet.
        Zet(new Vector3(0f, 1f, -7f));
        yield return Rustig(300f);
        Meld("Ovett daagt je uit zodra je erlangs komt", GameFlags.IsSet("scorch_ovett_beaten"));
        PlayerParty.HealAll();
        Zeg("-> naar Kindler Sarn lopen, recht achter de middelste doorgang");
        Zet(new Vector3(3f, 1f, 13f));
        yield return Rustig(300f);
        Meld("Sarn daagt je uit zodra je erlangs komt", GameFlags.IsSet("scorch_sarn_beaten"));
        PlayerParty.HealAll();
        // Tull and Gerrow must not have fought yet. Only Tull is then spoken to, and that talk
        // must start his battle.
        Meld("Tull heeft nog niets gedaan", !GameFlags.IsSet("scorch_tull_beaten"));
        Meld("en Gerrow ook niet", !GameFlags.IsSet("scorch_gerrow_beaten"));
        Zet(new Vector3(-16f, 1f, -18f));
        yield return Aanspreken("Emberhand Tull");
        yield return Rustig(300f);
        Meld("maar wie hem aanspreekt krijgt een gevecht", GameFlags.IsSet("scorch_tull_beaten"));
        PlayerParty.HealAll();

        Hoofdstuk("De weg door het vuur, op volgorde");
        // Clears the steward and gate flags so the gate sequence runs from the start. The hall is
        // then loaded again, and the objective is expected to point at the steward.
        GameFlags.Clear("met_scorch_steward");
        GameFlags.Clear("scorch_gate_one");
        GameFlags.Clear("scorch_gate_two");
        GameFlags.Clear("scorch_gate_three");
        GameFlags.Clear("scorch_gate_turn");
        GameFlags.Clear("scorch_gate_four");
        GameFlags.Clear("scorch_expedition_done");
        yield return Ga("scorch_tournament_hall", "from_town");
        StoryObjectiveData doel = LevelLoader.Instance.GetCurrentStoryObjective();
        Detail(doel == null ? "(geen verhaalpunt)" : doel.label);
        Meld("bij binnenkomst wijst het spel naar de halbeheerder", doel != null && doel.targetName == "Hall Steward Verrin", doel == null ? "geen punt" : doel.targetName);
        yield return Aanspreken("Hall Steward Verrin");
        yield return Rustig(120f);
        Meld("en hij legt de zaal uit", GameFlags.IsSet("met_scorch_steward"));
        // Each row holds the objective target name expected before the gate, the flag passing it
        // should set, and the x and z to walk to.
        string[][] poorten =
        {
            new[] { "The First Gate", "scorch_gate_one", "9", "-12" },
            new[] { "The Second Gate", "scorch_gate_two", "-9", "-2" },
            new[] { "The Middle Gate", "scorch_gate_three", "0", "8" },
            new[] { "The Cooling Channel", "scorch_gate_turn", "0", "13" },
            new[] { "The Last Gate", "scorch_gate_four", "14", "13" },
        };
        int vorigHp = PloegHp();
        foreach (string[] poort in poorten)
        {
            StoryObjectiveData op = LevelLoader.Instance.GetCurrentStoryObjective();
            Detail(op == null ? "(geen verhaalpunt)" : op.label);
            Meld("het spel stuurt je naar " + poort[0], op != null && op.targetName == poort[0], op == null ? "geen punt" : op.targetName);
            // Walks rather than teleports, so every trigger on the way is passed. The objective is
            // checked before each gate and the flag after it.
            yield return Lopen(new Vector3(float.Parse(poort[2]), 1, float.Parse(poort[3])));
            yield return new WaitForSeconds(0.4f);
            Meld("en erlangs komen schuift het doel door", GameFlags.IsSet(poort[1]));
        }
        StoryObjectiveData naLaatstePoort = LevelLoader.Instance.GetCurrentStoryObjective();
        Detail(naLaatstePoort == null ? "(geen verhaalpunt)" : naLaatstePoort.label);
        Meld("na de laatste doorgang wijst het spel naar de master", naLaatstePoort != null && naLaatstePoort.targetName == "Tournament Master Orrick", naLaatstePoort == null ? "geen punt" : naLaatstePoort.targetName);
        int naPoorten = PloegHp();
        // The whole gated route must cost no HP. Any drop means the path crosses fire.
        Meld("en die hele route heeft geen enkel levenspunt gekost", naPoorten == vorigHp, vorigHp + " -> " + naPoorten);
        PlayerParty.HealAll();

        Hoofdstuk("De master, en de vraag");
        Zet(new Vector3(13, 1, 25));
        // We kijken wat er na het gevecht bijkomt, zoals een speler dat ziet.
        int voorGevecht = PlayerWallet.Credits;
        int prijs = PrijsVan("Tournament Master Orrick");
        Detail("in de portemonnee: " + voorGevecht + ", en de hal belooft " + prijs);
        // Starts recording on-screen text before talking to the master, so the payout and win
        // lines shown during and after the fight are captured.
        gezegd.Clear();
        Coroutine oor = StartCoroutine(Luister());
        yield return Aanspreken("Tournament Master Orrick");
        yield return VechtUit(900f);
        Meld("de master is verslagen", GameFlags.IsSet("scorch_master_beaten"));
        Meld("en hij geeft de Ash Stamp", HeeftStempel("Ash Stamp"));
        Meld("en het prijzengeld staat in het kamerbestand", prijs > 0, prijs.ToString());
        Meld("en het is ook echt uitbetaald", PlayerWallet.Credits == voorGevecht + prijs, voorGevecht + " werd " + PlayerWallet.Credits + ", verwacht " + (voorGevecht + prijs));
        // Clears the listening flag and also stops the coroutine, so recording ends before the
        // recorded lines are searched.
        luistert = false; if (oor != null) { StopCoroutine(oor); }
        string uitbetaling = Taal.TussenDeGaten("{0} hands over {1} credits. You now have {2}.", 0);
        // Falls back to "hands over" when the template lookup returns nothing.
        if (string.IsNullOrEmpty(uitbetaling)) { uitbetaling = "hands over"; }
        string zin = ZinMet(uitbetaling);
        float lucht = LuchtNa(uitbetaling);
        float duur = zin == null ? 0 : SceneDialogue.EstimateSeconds(zin);
        Meld("de uitbetaling wordt ook uitgesproken", zin != null, "er is nooit iets over '" + uitbetaling + "' gezegd");
        if (zin != null)
        {
            Detail("die zin duurt " + duur.ToString("0.0") + " s en kreeg " + (lucht == float.MaxValue ? "de rest van de scene" : lucht.ToString("0.0") + " s"));
            // The gap before the next line must be at least the estimated speaking time of the
            // payout sentence. When the payout line is the last one recorded, the gap counts as
            // unlimited and passes.
            Meld("en hij krijgt de tijd om afgemaakt te worden", lucht >= duur, lucht.ToString("0.0") + " s voor een zin van " + duur.ToString("0.0") + " s");
        }
        // Zijn eigen winstregel moet op het scherm komen, niet de algemene zin.
        string winst = WinstregelVan("Tournament Master Orrick");
        // With no win line in the room data, the translation is skipped and the search below finds
        // nothing.
        string ander = string.IsNullOrEmpty(winst) ? winst : Taal.Tekst(winst);
        bool gezien = false;
        foreach (Gezegd regel in gezegd)
        {
            if (regel.tekst != null && !string.IsNullOrEmpty(winst))
            {
                // Accepts either the translated or the raw win line appearing anywhere in the
                // recorded text.
                if (regel.tekst.Contains(ander) || regel.tekst.Contains(winst)) { gezien = true; }
            }
        }
        Meld("de master heeft een eigen winstregel in het kamerbestand", !string.IsNullOrEmpty(winst));
        Meld("en die komt woordelijk op het scherm, niet een algemene zin", gezien, "gezien: " + (ZinMet("admits you were") ?? "niets algemeens, maar ook niet de zijne"));

        // Waits up to 300 s for the expedition question after the fight.
        float gewacht = 0f;
        while (!AccessibleMenu.IsOpen && gewacht < 300f)
        {
            gewacht += Time.deltaTime;
            yield return null;
        }
        Meld("hij vraagt of je mee de berg in gaat", AccessibleMenu.IsOpen);
        Kies("No");
        yield return Rustig(120f);
        // After a no, the player must still be in the hall with no expedition flag and no cutscene
        // running.
        Meld("nee zeggen laat je staan waar je stond", Waar == "scorch_tournament_hall", Waar);
        Meld("en de expeditie is niet gebeurd", !GameFlags.IsSet("scorch_expedition_done"));
        Meld("en het spel luistert weer", !GameplayInput.CutscenePlaying);

        Hoofdstuk("En dan toch de berg in");
        yield return Aanspreken("Tournament Master Orrick");
        gewacht = 0f;
        while (!AccessibleMenu.IsOpen && gewacht < 300f)
        {
            gewacht += Time.deltaTime;
            yield return null;
        }
        Meld("hij vraagt het opnieuw", AccessibleMenu.IsOpen);
        Kies("Yes");
        gewacht = 0f;
        // Tracks whether the volcano room was ever current while the expedition cutscene ran,
        // since by the end the player is back in the hall.
        string diepste = Waar;
        while (GameplayInput.CutscenePlaying && gewacht < 900f)
        {
            gewacht += Time.deltaTime;
            if (Waar == "scorch_volcano") { diepste = "scorch_volcano"; }
            // Menus that open during the expedition are answered so the cutscene can continue.
            if (AccessibleMenu.IsOpen) { Antwoord(); }
            yield return null;
        }
        Meld("de expeditie loopt af en geeft het spel terug", !GameplayInput.CutscenePlaying, gewacht.ToString("0") + " seconden");
        Meld("en jullie zijn werkelijk in de berg geweest", diepste == "scorch_volcano", diepste);
        Meld("en je staat aan het eind weer in de hal", Waar == "scorch_tournament_hall", Waar);
        Meld("de expeditie is afgerond", GameFlags.IsSet("scorch_expedition_done"));
        Meld("en de berg is achter jullie dichtgevallen", GameFlags.IsSet("scorch_volcano_collapsed"));

        yield return Rustig(60f);
        Punt();
        Hoofdstuk("En wat hij daarna nog zegt");
        yield return Aanspreken("Tournament Master Orrick");
        yield return Rustig(120f);
        Meld("hij heeft daarna nog iets te zeggen", !GameplayInput.CutscenePlaying);

        Hoofdstuk("En daarna is hij weer uit te dagen");
        // Resets the trainer registry before the rematch. The prize is read again from the room
        // data.
        TrainerRegistry.Reset();
        int voorHerkansing = PlayerWallet.Credits;
        int prijsNu = PrijsVan("Tournament Master Orrick");
        yield return Aanspreken("Tournament Master Orrick");
        yield return VechtUit(900f);
        Meld("hij vecht opnieuw", GameFlags.IsSet("scorch_master_beaten"));
        bool betaaldOpnieuw = PlayerWallet.Credits == voorHerkansing + prijsNu;
        Meld("en betaalt opnieuw uit", betaaldOpnieuw, voorHerkansing + " werd " + PlayerWallet.Credits + ", verwacht " + (voorHerkansing + prijsNu));

        Zeg(""); Zeg("=================================================================");
        Zeg("SCORCH HORIZON -- goed: " + goed + "   fout: " + fout);
        Zeg("=================================================================");
        yield return new WaitForSeconds(1f);
        GameSession.IsActive = false;
        // Exit code 0 only when no check failed, so a batch caller can detect failure.
        Application.Quit(fout == 0 ? 0 : 1);
    }

    /// <summary>
    /// Filled by Luister, and searched by ZinMet, LuchtNa and the win-line check.
    /// </summary>
    readonly List<Gezegd> gezegd = new List<Gezegd>();
    /// <summary>
    /// Set by Luister when it starts, and cleared by Run to end it.
    /// </summary>
    bool luistert;
    /// <summary>
    /// One recorded screen line, with the game time at which it first appeared.
    /// </summary>
    class Gezegd { public string tekst; public float moment; }
}
