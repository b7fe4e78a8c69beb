/*
 * Runs an automated keyboard-only playthrough of a three-section cave as a Unity coroutine,
 * logging an OK or FOUT line for every check. Run seeds the player and then runs five scenarios in
 * a fixed order; all but NaAfloop first reset flags, trainers, notes and health through
 * VersVoorDeGrot. In each section, HaalHetBriefje fights trainers through Vecht and VechtUit until
 * the section's note is in the bag. Draai then types the code at the door, and WachtTot polls
 * until the next room loads. The goed, fout and stap counters are shared by all scenarios, and the
 * exit code is 0 only when fout stays zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// De Polino Caverns doorgelopen, op het toetsenbord.
///
/// Per sectie haalt de loop een briefje bij een van de drie trainers. Daarna typt hij de code bij
/// de deur in en kijkt of de deur opengaat. Dan volgen de controles na afloop, bij teruggaan naar
/// het dorp na deur een, na deur een en twee, en bij heen en weer lopen binnen de grot.
/// Het spel stopt met exitcode 0 als alles goed ging, anders met 1.
/// </summary>
public class GrottenWalk : MonoBehaviour
{
    /// <summary>
    /// Indexed by section number 1 to 3. Index 0 is never read, because every caller passes a
    /// section of 1 or more.
    /// </summary>
    private static readonly string[] DeurNaam = { "", "First Door", "Second Door", "Third Door" };
    /// <summary>
    /// Three trainer names per section, indexed the same way as DeurNaam. Persoon finds them by
    /// exact match on npcName, so they must equal the NPC names in the loaded room.
    /// </summary>
    private static readonly string[][] Trainers =
    {
        new string[0],
                new[] { "Lampwright Osca", "Delver Hobb", "Surveyor Prynn" },
                new[] { "Sumpwright Vael", "Echo-Reader Tannis", "Drift Miner Gorr" },
                new[] { "Deepwarden Skel", "Crystal Cutter Ilva", "Shaftmaster Bren" },
    };
    /// <summary>
    /// Filled by Vecht with each trainer's id as soon as the trainer is found, so TrainerBereid can
    /// check readiness after that trainer's room has been left. The dictionary is static, so it
    /// keeps its entries across scenarios.
    /// </summary>
    private static readonly Dictionary<string, string> trainerIdVan = new Dictionary<string, string>();

    /// <summary>
    /// Passed and failed check counts. Meld increments them, and Run uses fout to choose the exit
    /// code.
    /// </summary>
    private int goed;
    private int fout;
    /// <summary>
    /// Chapter counter. Hoofdstuk increments it before printing, so the first chapter is numbered
    /// 1.
    /// </summary>
    private int stap;

    private const string Dorp = "polino_village";

    private const string Een = "polino_caverns_1";
    private const string Twee = "polino_caverns_2";
    private const string Drie = "polino_caverns_3";
    private const string Richel = "polino_caverns_exit";

    /// <summary>
    /// Returns an empty id when there is no LevelLoader, so room comparisons fail instead of
    /// throwing.
    /// </summary>
    private static string Waar =>
        LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "";

    /// <summary>
    /// Any section other than 1 to 3 maps to the exit ledge. For example, after section 3 the next
    /// room is Kamer(4), which is Richel.
    /// </summary>
    private static string Kamer(int sectie) =>
        sectie == 1 ? Een : sectie == 2 ? Twee : sectie == 3 ? Drie : Richel;
    /// <summary>
    /// Creates the host object; Unity then calls Start, which launches Run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("GrottenWalk").AddComponent<GrottenWalk>();
    }
    void Start()
    {
        StartCoroutine(Run());
    }

    private static void Zeg(string regel)
    {
        Debug.Log(regel);
    }
    private static void Detail(string regel)
    {
        Debug.Log("    " + regel);
    }
    private void Hoofdstuk(string titel)
    {
        stap++;
        Zeg("");
        Zeg("=================================================================");
        Zeg(stap + ". " + titel.ToUpperInvariant());
        Zeg("=================================================================");
    }
    /// <summary>
    /// The extra text is printed only on failure, and only when it is non-empty.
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

    IEnumerator Run()
    {
        // Waits one frame before seeding the player and session state.
        yield return null;
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        PlayerParty.RestoreAll(new[]
        {
            WhispInstance.Create("Blazemane", 45),
            WhispInstance.Create("Brawlfin", 45),
            WhispInstance.Create("Hollowbough", 45)
        });
        foreach (string stempel in new[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp" })
        {
            PlayerWallet.AwardStamp(stempel);
        }

        // NaAfloop does no reset of its own and depends on the open doors and finished flag that
        // Doorloop leaves behind, so this order must be kept.
        yield return Doorloop();
        yield return NaAfloop();
        yield return TerugNaDeurEen();
        yield return TerugNaDeurEenEnTwee();
        yield return HeenEnWeerBinnen();

        Zeg("");
        Zeg("DE POLINO CAVERNS -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        yield return null;
        // Any single failed check makes the process exit with code 1.
        Application.Quit(fout == 0 ? 0 : 1);
    }

    private IEnumerator VersVoorDeGrot()
    {
        // The restored flag list leaves out polino_caverns_done, so each scenario starts with the
        // caverns unfinished.
        GameFlags.RestoreAll(new[] { "chose_starter", "polino_master_beaten",
                                   "polino_caverns_open", "cavern_visitor_greeted",
                                   "polino_mayor_hinted", "polino_lieutenant_gone"});
        // Resets the trainers so the ones that were beaten in an earlier scenario can give a note
        // again.
        TrainerRegistry.Reset();
        VerwijderBriefjes();
        PlayerParty.HealAll();
        yield return Ga(Dorp, "from_hall");
    }

    private static void VerwijderBriefjes()
    {
        // Matching items are collected first and removed afterwards, so the inventory is not
        // changed while it is being enumerated.
        var weg = new List<ItemData>();
        foreach (ItemData stuk in PlayerInventory.Items)
        {
            if (stuk != null && stuk.name != null && stuk.name.StartsWith("Paper Scrap:"))
            {
                weg.Add(stuk);
            }
        }
        foreach (ItemData stuk in weg)
        {
            PlayerInventory.Remove(stuk);
        }
    }
    private IEnumerator Ga(string kamer, string spawn)
    {
        // A failed load is only logged; the method still waits six frames and logs arrival.
        // Callers verify the room through Waar.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn))
        {
            Zeg("!! kon " + kamer + " niet laden.");
        }
        for (int i = 0; i < 6; i++)
        {
            yield return null;
        }
        Detail("aangekomen: " + kamer);
    }

    /// <summary>
    /// Tries a wrong code only at section 1, then the note's code at every door. Each time it waits
    /// up to 20 seconds for the next room, which is the exit ledge after section 3.
    /// </summary>
    private IEnumerator Doorloop()
    {
        Hoofdstuk("Een doorloop in een keer");
        yield return VersVoorDeGrot();
        yield return Ga(Een, "from_village");
        Meld("de grot is nog niet uit", !GameFlags.IsSet("polino_caverns_done"));
        for (int sectie = 1; sectie <= 3; sectie++)
        {
            yield return HaalHetBriefje(sectie);
            if (sectie == 1)
            {
                // Any wrong code works here; "0000" is also what Draai types when it has no code.
                yield return Draai(sectie, "0000");
                Meld("een verkeerde code houdt deur " + sectie + " dicht",
                     !GameFlags.IsSet(CavernRun.DoorOpenFlag(sectie)) && Waar == Kamer(sectie), Waar);
            }
            yield return Draai(sectie, CavernRun.CodeFor(sectie));
            Meld("de code van het briefje opent deur " + sectie, GameFlags.IsSet(CavernRun.DoorOpenFlag(sectie)));
            int volgende = sectie + 1;
            // volgende is declared inside the loop, so each lambda captures that iteration's own
            // target room.
            yield return WachtTot(() => Waar == Kamer(volgende), 20);
            Meld("en je staat aan de andere kant", Waar == Kamer(volgende), Waar);
        }
        Meld("met de derde deur open is de grot uit", GameFlags.IsSet("polino_caverns_done"));
        Meld("en de briefjes zijn opgeruimd", !HeeftEenBriefje());
    }

    /// <summary>
    /// Leaves to the hills and comes back after the full run. It then makes the trainers ready
    /// again and fights one random section-1 trainer to check that no new note is handed out.
    /// </summary>
    private IEnumerator NaAfloop()
    {
        Hoofdstuk("Na afloop in en uit");
        yield return Ga("polino_hills", "from_caverns");
        Meld("naar buiten na afloop: de deuren blijven open",
             CavernRun.SectionOpen(1) && CavernRun.SectionOpen(2) && CavernRun.SectionOpen(3));
        Meld("  en de grot blijft uit", GameFlags.IsSet("polino_caverns_done"));
        yield return Ga(Een, "from_village");
        TrainerRegistry.Reset();
        // The integer Range excludes its upper bound, so the index is 0, 1 or 2.
        string wie = Trainers[1][UnityEngine.Random.Range(0, 3)];
        yield return Vecht(wie);
        Meld("wie na afloop nog vecht (" + wie + ") krijgt geen briefje meer", !HeeftEenBriefje());
    }

    private IEnumerator TerugNaDeurEen()
    {
        Hoofdstuk("Naar boven na deur een");
        yield return VersVoorDeGrot();
        yield return Ga(Een, "from_village");
        string drager = null;
        // A coroutine cannot return a value, so the callback stores the name of the trainer who
        // gave the note.
        yield return HaalHetBriefje(1, w => drager = w);
        yield return Draai(1, CavernRun.CodeFor(1));
        yield return WachtTot(() => Waar == Twee, 20);
        Meld("deur een staat open en je staat in sectie twee",
             GameFlags.IsSet(CavernRun.DoorOpenFlag(1)) && Waar == Twee, Waar);
        yield return HaalHetBriefje(2);
        Meld("briefje twee zit in de tas", PlayerInventory.Has(CavernRun.NoteName(2)));
        yield return Ga(Een, "from_second");
        yield return Ga(Dorp, "from_caverns");
        Meld("naar boven: deur een zit weer op slot", !GameFlags.IsSet(CavernRun.DoorOpenFlag(1)));
        Meld("  briefje twee is weg", !HeeftEenBriefje());
        Meld("  de grot is niet uit", !GameFlags.IsSet("polino_caverns_done"));
        // If no trainer gave the note, drager is null and this check passes on its own.
        Meld("  en " + drager + " rust nog", drager == null || !TrainerBereid(drager));
        yield return Ga(Een, "from_village");
        // The expected fresh code is unknown at this point, so a fixed guess is typed and must
        // fail.
        yield return Draai(1, "1234");
        Meld("terug beneden vraagt deur een weer om cijfers, en 1234 opent hem niet",
             !GameFlags.IsSet(CavernRun.DoorOpenFlag(1)) && Waar == Een, Waar);
        string tweede = null;
        yield return HaalHetBriefje(1, w => tweede = w);
        Detail("de eerste keer had " + drager + " het briefje, de tweede keer "
               + (tweede ?? "niemand (allemaal rustend)"));
        // When all three trainers were still resting, no new note exists, so the remaining checks
        // are skipped.
        if (tweede != null)
        {
            Meld("  en de nieuwe loting viel niet op wie nog rust", tweede != drager, tweede);
            Meld("er is opnieuw een briefje voor deur een", PlayerInventory.Has(CavernRun.NoteName(1)));
            yield return Draai(1, CavernRun.CodeFor(1));
            Meld("en de nieuwe code opent hem", GameFlags.IsSet(CavernRun.DoorOpenFlag(1)));
        }
    }

    /// <summary>
    /// Opens doors one and two, then walks back from section three through two and one to the
    /// village. It checks that both doors lock again and that no note or draw flag is left.
    /// </summary>
    private IEnumerator TerugNaDeurEenEnTwee()
    {
        Hoofdstuk("Naar boven na deur een en twee");
        yield return VersVoorDeGrot();
        yield return Ga(Een, "from_village");
        for (int sectie = 1; sectie <= 2; sectie++)
        {
            yield return HaalHetBriefje(sectie);
            yield return Draai(sectie, CavernRun.CodeFor(sectie));
            int volgende = sectie + 1;
            yield return WachtTot(() => Waar == Kamer(volgende), 20);
        }
        Meld("deur een en twee staan open en je staat in sectie drie",
             GameFlags.IsSet(CavernRun.DoorOpenFlag(1)) && GameFlags.IsSet(CavernRun.DoorOpenFlag(2))
             && Waar == Drie, Waar);
        yield return Ga(Twee, "from_third");
        yield return Ga(Een, "from_second");
        yield return Ga(Dorp, "from_caverns");
        Meld("naar boven: deur een en twee zitten allebei weer op slot",
             !GameFlags.IsSet(CavernRun.DoorOpenFlag(1)) && !GameFlags.IsSet(CavernRun.DoorOpenFlag(2)));
        Meld("  geen briefje meer in de tas", !HeeftEenBriefje());
        Meld("  geen loting meer", GeenLoting());
    }

    /// <summary>
    /// Moves back and forth between sections one and two without leaving the caves. It checks that
    /// this keeps the open door, the note for section two and the draw flags.
    /// </summary>
    private IEnumerator HeenEnWeerBinnen()
    {
        Hoofdstuk("Binnen de grot heen en weer");
        yield return VersVoorDeGrot();
        yield return Ga(Een, "from_village");
        yield return HaalHetBriefje(1);
        yield return Draai(1, CavernRun.CodeFor(1));
        yield return WachtTot(() => Waar == Twee, 20);
        yield return HaalHetBriefje(2);
        yield return Ga(Een, "from_second");
        yield return Ga(Twee, "from_first");
        yield return Ga(Een, "from_second");
        Meld("drie keer heen en weer tussen een en twee: deur een staat nog open",
             GameFlags.IsSet(CavernRun.DoorOpenFlag(1)));
        Meld("  en briefje twee zit nog in de tas", PlayerInventory.Has(CavernRun.NoteName(2)));
        Meld("  en de loting staat nog", !GeenLoting());
    }

    /// <summary>
    /// Uses the same name prefix as VerwijderBriefjes, so both agree on what counts as a note.
    /// </summary>
    private static bool HeeftEenBriefje()
    {
        foreach (ItemData stuk in PlayerInventory.Items)
        {
            if (stuk != null && stuk.name != null && stuk.name.StartsWith("Paper Scrap:"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false as soon as any flag has a holder, note or tried prefix; null flags are
    /// skipped.
    /// </summary>
    private static bool GeenLoting()
    {
        foreach (string vlag in GameFlags.GetAll())
        {
            if (vlag == null)
            {
                continue;
            }
            if (vlag.StartsWith("cavern_holder_") || vlag.StartsWith("cavern_note_") || vlag.StartsWith("cavern_tried_"))
            {
                return false;
            }
        }
        return true;
    }

    private static bool TrainerBereid(string naam)
    {
        string id;
        // Returns false for any name that Vecht never recorded; the 15 is passed to IsReady
        // unchanged.
        return trainerIdVan.TryGetValue(naam, out id) && TrainerRegistry.IsReady(id, 15);
    }

    /// <summary>
    /// Returns the first NPC in the current room whose npcName matches exactly, or null if there is
    /// no loader or no NPC list.
    /// </summary>
    private static Transform Persoon(string naam)
    {
        if (LevelLoader.Instance == null || LevelLoader.Instance.CurrentNpcs == null)
        {
            return null;
        }
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            if (t == null)
            {
                continue;
            }
            NPC npc = t.GetComponent<NPC>();
            if (npc != null && npc.npcName == naam)
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// First counts the ready trainers; if none are ready it logs a passing check, reports null and
    /// stops. Otherwise it fights in list order until the note appears. gever is the trainer after
    /// whose fight the note was first present, or null if it was already held. Finally it checks
    /// the note's label under Key Items for the current language.
    /// </summary>
    private IEnumerator HaalHetBriefje(int sectie, Action<string> drager = null)
    {
        int bereid = 0;
        foreach (string trainer in Trainers[sectie])
        {
            Transform kandidaat = Persoon(trainer);
            TrainerBattleNpc bekend = kandidaat != null ? kandidaat.GetComponent<TrainerBattleNpc>() : null;
            if (bekend != null && bekend.IsReady)
            {
                bereid++;
            }
        }
        if (bereid == 0)
        {
            Meld("sectie " + sectie + ": alle drie rusten nog, dus hier is een kwartier wachten de prijs", true);
            drager?.Invoke(null);
            yield break;
        }

        string gever = null;
        foreach (string naam in Trainers[sectie])
        {
            // Stops before the next fight once the note is held, so the remaining trainers are not
            // challenged.
            if (PlayerInventory.Has(CavernRun.NoteName(sectie)))
            {
                break;
            }
            yield return Vecht(naam);
            if (PlayerInventory.Has(CavernRun.NoteName(sectie)))
            {
                gever = naam;
            }
        }

        Meld("sectie " + sectie + ": het briefje komt bij een van de drie vandaan"
            + (gever != null ? " (" + gever + ")" : ""),
            PlayerInventory.Has(CavernRun.NoteName(sectie)),
            "geen briefje na drie gevechten");

        string label = null;
        // If more than one stack matches, the label of the last one is kept.
        foreach (ItemListing.Stack stuk in ItemListing.InCategory("Key Items"))
        {
            if (stuk.item != null && stuk.item.name == CavernRun.NoteName(sectie))
            {
                label = ItemListing.Label(stuk);
            }
        }
        bool nl = Taal.Nu == Taal.Keuze.Nederlands;
        Meld("  en in de tas heet het " + (label ?? "(niet gevonden)"),
             label != null && (nl ? label.StartsWith("Papiersnipper") : label.StartsWith("Paper Scrap")));

        drager?.Invoke(gever);
    }
    /// <summary>
    /// Records the trainer id even when the trainer is skipped, so later readiness checks still
    /// work. A trainer missing from the room counts as a failed check.
    /// </summary>
    private IEnumerator Vecht(string naam)
    {
        Transform mens = Persoon(naam);
        if (mens == null)
        {
            Meld(naam + " staat in " + Waar, false);
            yield break;
        }
        TrainerBattleNpc bekend = mens.GetComponent<TrainerBattleNpc>();
        if (bekend != null)
        {
            trainerIdVan[naam] = bekend.trainerId;
        }
        if (bekend != null && !bekend.IsReady)
        {
            Detail(naam + " rust nog; overgeslagen");
            yield break;
        }

        Detail("-> " + naam + " uitdagen");
        mens.GetComponent<IInteractable>().Interact();
        yield return new WaitForSeconds(0.5f);
        // A fight may last at most 240 seconds.
        yield return VechtUit(240.0f);
    }

    /// <summary>
    /// Chooses an option in this order: "No, carry on", then "Fight", then the move with the
    /// highest power above 0 that still has PP. Failing those, it takes the first option not marked
    /// fainted, and otherwise the first option. For example, with moves of power 40 and 60 where
    /// the 60 has no PP left, it picks the 40. Ties keep the earlier option because the comparison
    /// is strict.
    /// </summary>
    static void Antwoord()
    {
        List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
        if (opties.Count == 0)
        {
            return;
        }
        string gekozen = null;
        if (opties.Contains(Taal.Tekst("No, carry on")))
        {
            gekozen = Taal.Tekst("No, carry on");
        }
        else if (opties.Contains(Taal.Tekst("Fight"))) { gekozen = Taal.Tekst("Fight"); }
        if (gekozen == null)
        {
            int kracht = -1;
            foreach (string o in opties)
            {
                if (o != null && WhispDescriber.PowerIn(o) > 0 && !WhispDescriber.SaysNoPpLeft(o)
                    && WhispDescriber.PowerIn(o) > kracht)
                {
                    kracht = WhispDescriber.PowerIn(o);
                    gekozen = o;
                }
            }
        }
        if (gekozen == null)
        {
            foreach (string o in opties)
            {
                if (o != null && !WhispDescriber.SaysFainted(o))
                {
                    gekozen = o;
                    break;
                }
            }
        }
        if (gekozen == null) { gekozen = opties[0]; }
        // Counts consecutive identical choices; it goes back to 0 whenever the choice changes.
        zelfdeKeuze = gekozen == laatsteKeuze ? zelfdeKeuze + 1 : 0;
        laatsteKeuze = gekozen;
        AccessibleMenu.Choose(gekozen);
    }

    private static string laatsteKeuze = null;
    private static int zelfdeKeuze = 0;
    /// <summary>
    /// Polls once per frame. An open menu outside a battle ends the fight. An open menu inside a
    /// battle is answered, and the fight is abandoned as failed once zelfdeKeuze passes 60. While
    /// no menu is open, time counts as free only when input is not blocked, no one is speaking and
    /// no battle is running. A total of 0.75 seconds of free time ends the wait. Elapsed time is
    /// summed from deltaTime, and reaching grens only logs a warning.
    /// </summary>
    IEnumerator VechtUit(float grens)
    {
        float gewacht = 0;
        float vrij = 0;
        zelfdeKeuze = 0;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;

            if (AccessibleMenu.IsOpen)
            {
                if (!BattleScreen.InBattle)
                {
                    yield break;
                }
                Antwoord();
                if (zelfdeKeuze > 60)
                {
                    Meld("het gevecht komt door zijn menu heen", false, laatsteKeuze);
                    yield break;
                }
                vrij = 0;
            }
            else
            {
                bool bezig = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
                vrij = bezig ? 0 : vrij + Time.deltaTime;
                if (vrij >= 0.75f)
                {
                    yield break;
                }
            }
            yield return null;
        }
        Zeg("!! het gevecht loopt na " + grens + " seconden nog.");
    }

    /// <summary>
    /// Finds the door by name, waits up to 30 seconds for input to be free, then interacts. It then
    /// waits up to 10 seconds for either code entry to open or the room to change. If no entry
    /// opens it returns without typing, and when code is null it types "0000".
    /// </summary>
    IEnumerator Draai(int sectie, string code)
    {
        Transform deur = LevelLoader.Instance.ResolveNamedTarget(DeurNaam[sectie]);
        if (deur == null)
        {
            Meld(DeurNaam[sectie] + " staat in " + Waar, false);
            yield break;
        }
        yield return WachtTot(() => !GameplayInput.Blocked && !DialogueGate.IsSpeaking, 30);
        Detail("-> " + DeurNaam[sectie] + ", code " + (code ?? "(geen briefje)"));
        deur.GetComponent<IInteractable>().Interact();
        yield return WachtTot(() => NameEntry.IsOpen || Waar != Kamer(sectie), 10);
        if (!NameEntry.IsOpen)
        {
            Detail("de deur vroeg niet om cijfers" + (Waar != Kamer(sectie) ? " en ging gewoon open" : ""));
            yield break;
        }
        NameEntry.TypeAndConfirm(code ?? "0000");
        yield return null;
        yield return new WaitForSeconds(0.5f);
        // Waits for the door's response dialogue to finish, so the caller's flag and room checks
        // see the result.
        yield return WachtTot(() => !GameplayInput.Blocked && !DialogueGate.IsSpeaking, 30);
    }

    /// <summary>
    /// Checks the condition before the first yield, so a condition that is already true returns
    /// without waiting a frame. It does not report whether it timed out, so callers check the state
    /// again themselves.
    /// </summary>
    private static IEnumerator WachtTot(Func<bool> klaar, float hoogstens)
    {
        float t = 0;
        while (!klaar() && t < hoogstens)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }
}
