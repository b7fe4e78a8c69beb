/*
 * Runs an unattended walkthrough of the Sedgewater outside area and its tournament hall, logs each
 * expectation as a pass or a failure, and quits with exit code 0 only when nothing failed. Begin
 * spawns a GameObject that carries the component, and its Start launches the Run coroutine. Run
 * seeds a level-55 party and stamps, then works through sections that set or clear GameFlags, load
 * rooms through LevelLoader, move the player with Zet and record results with Meld. Poison streams
 * are tested for damage, for drying when a lever is pulled and for refilling; the apprentices
 * start their own fights, which Rustig waits out while Antwoord picks a menu option each frame.
 * The last sections compare the story objective and the navigation pointer with an expected chain
 * of targets, and Klaar prints the totals and ends the session.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SedgewaterWalk : MonoBehaviour
{
    /// <summary>
    /// Pass and fail totals; only Meld raises them, and Klaar reports them and turns any failure
    /// into exit code 1.
    /// </summary>
    int goed, fout;
    /// <summary>
    /// Room ids passed to LevelLoader.LoadRoom and compared with CurrentRoomId to confirm each
    /// load.
    /// </summary>
    const string Outside = "sedgewater";
    const string Hall = "sedgewater_tournament_hall";

    public static void Begin()
    {
        // The new object needs no other setup: Unity calls Start on the added component, and Start
        // begins Run.
        new GameObject("SedgewaterWalk").AddComponent<SedgewaterWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    static void Zeg(string r) { Debug.Log(r); }
    static void Detail(string r) { Debug.Log("    " + r); }

    /// <summary>
    /// Records one check. True increments goed and logs OK; false increments fout and logs an
    /// error, with the extra text in parentheses unless it is empty.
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

    void Hoofdstuk(string t)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(t.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    // ---------------------------------------------------------------- vinden

    static Transform Ding(string naam)
    {
        // Returns null when no LevelLoader exists, so existence checks in Run fail instead of
        // throwing.
        return LevelLoader.Instance == null ? null : LevelLoader.Instance.ResolveNamedTarget(naam);
    }

    static string Waar
    {
        // Gives an empty string when no loader exists, which never equals a room id, so the room
        // checks fail.
        get { return LevelLoader.Instance == null ? "" : LevelLoader.Instance.CurrentRoomId; }
    }

    IEnumerator Ga(string kamer, string spawn)
    {
        // The party is healed on every room change so damage from one section can't carry into the
        // next check.
        PlayerParty.HealAll();
        // A failed load is only logged. The wait and the arrival message still run, and the
        // caller's comparison with Waar records the failure.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn))
            Zeg("!! kon " + kamer + " niet laden.");
        // Waits six frames after the load before reading the room name or acting in the new room.
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    void Zet(Vector3 waar)
    {
        // An enabled CharacterController can overwrite a position written straight to the
        // transform, so it is switched off around the write and back on after. Without a player
        // the call does nothing.
        Transform speler = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
        if (speler == null) return;
        CharacterController onder = speler.GetComponent<CharacterController>();
        if (onder != null) onder.enabled = false;
        speler.position = waar;
        if (onder != null) onder.enabled = true;
    }

    // ---------------------------------------------------------------- de stroom

    static PoisonStream Stroom(string naam)
    {
        return PoisonStream.Find(naam);
    }

    static StoryObjectiveData Punt()
    {
        return LevelLoader.Instance == null ? null : LevelLoader.Instance.GetCurrentStoryObjective();
    }

    static Transform Wijzer()
    {
        // Null when there is no loader or no navigationAssist; Wijst compares this transform with
        // the one Ding resolves.
        NavigationAssist hulp = LevelLoader.Instance != null ? LevelLoader.Instance.navigationAssist : null;
        return hulp == null ? null : hulp.target;
    }

    // Wachten tot de wereld weer vrij is. En niet dood: wie niet ziet
    // dat het menu open springt, blijft tot het einde van de gevechtstijd staan
    // terwijl er al lang opties op het scherm staan.
    System.Collections.IEnumerator Rustig(float grens = 900f)
    {
        // Tracks the total time waited and how long the world has stayed free without a break. The
        // loop counters are reset so that Kringetje judges only this wait.
        float gewacht = 0f;
        float vrij = 0f;
        zelfdeKeuze = 0;
        antwoorden = 0;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen)
            {
                // While a menu is open, one option is chosen per frame. If Kringetje finds the run
                // stuck in the same menu, the wait ends early after a failure is logged.
                Antwoord();
                if (Kringetje())
                    break;
            }
            bool druk = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
            // Any busy frame resets the free time, so only 0.75 s of unbroken freedom ends the
            // wait. For example, 0.5 s free, then a dialogue frame, then 0.75 s free ends it at
            // the second stretch.
            vrij = druk ? 0f : vrij + Time.deltaTime;
            if (vrij >= 0.75f) break;
            yield return null;
        }
        // Reaching the limit is only logged; the caller carries on, and its own checks report what
        // went wrong.
        if (gewacht >= grens)
            Zeg("!! de wereld blijft op slot staan.");
        for (int i = 0; i < 6; i++) yield return null;
    }

    static void Antwoord()
    {
        // Copies the open options so the choice is made from a fixed list.
        List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
        if (opties.Count == 0) return;
        string keus = null;
        // Order of preference: the option matching the text for No, carry on; then Fight; then the
        // strongest attack with PP left; then the first option that doesn't report a fainted
        // Whisp; finally the first option of all.
        if (opties.Contains(Taal.Tekst("No, carry on"))) keus = Taal.Tekst("No, carry on");
        else if (opties.Contains(Taal.Tekst("Fight"))) keus = Taal.Tekst("Fight");
        if (keus == null)
        {
            // Beste aanval eerst, zolang er nog PP voor is.
            int beste = -1;
            foreach (string optie in opties)
            {
                if (optie == null) continue;
                // Options with no power are skipped, so only attacks compete. The power has to
                // beat -1, so any positive value can win.
                if (WhispDescriber.PowerIn(optie) <= 0) continue;
                if (Op(optie)) continue;
                int kracht = WhispDescriber.PowerIn(optie);
                if (kracht > beste) { beste = kracht; keus = optie; }
            }
        }
        if (keus == null)
        {
            foreach (string optie in opties)
            {
                if (optie == null) continue;
                if (WhispDescriber.SaysFainted(optie)) continue;
                keus = optie; break;
            }
        }
        if (keus == null) keus = opties[0];
        // Counts repeats of the same option in a row, and any other choice resets the count.
        // antwoorden counts every answer in this wait.
        zelfdeKeuze = (keus == laatsteKeuze) ? zelfdeKeuze + 1 : 0;
        antwoorden++;
        laatsteKeuze = keus;
        AccessibleMenu.Choose(keus);
    }

    static bool Op(string optie) { return WhispDescriber.SaysNoPpLeft(optie); }

    bool Kringetje()
    {
        // Fires after 25 identical answers in a row or 250 answers in total, whichever comes
        // first. Both counters are then reset.
        if (zelfdeKeuze < 25 && antwoorden < 250) return false;
        Meld("de rondgang komt door dit menu heen", false, "250 antwoorden, laatste \"" + laatsteKeuze + "\"");
        zelfdeKeuze = 0;
        antwoorden = 0;
        return true;
    }
    /// <summary>
    /// Static because Antwoord is static. Rustig resets zelfdeKeuze and antwoorden on each call,
    /// but laatsteKeuze carries over.
    /// </summary>
    static string laatsteKeuze = "";
    static int zelfdeKeuze = 0;
    static int antwoorden = 0;

    // ---------------------------------------------------------------- het verhaal

    IEnumerator Run()
    {
        // Waits one frame before seeding the player and the session.
        yield return null;
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        foreach (string stempel in new[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp", "Bolt Stamp", "Frost Stamp", "Ash Stamp" })
            PlayerWallet.AwardStamp(stempel);
        PlayerParty.RestoreAll(new[]
        {
            WhispInstance.Create("Torrentmaw", 55),
            WhispInstance.Create("Reefcrown", 55),
            WhispInstance.Create("Stormbristle", 55),
            WhispInstance.Create("Marrowhorn", 55)
        });
        PlayerParty.HealAll();
        Zeg("ploeg van " + PlayerParty.Members.Count + " op level 55, " + PlayerWallet.Stamps.Count +
            " stempels, bevelen tot " + Obedience.LevelCap);
        // Clears the master and apprentice flags so the run starts with none of them beaten.
        foreach (string id in new[] { "sedgewater_master_beaten", "sedge_ossa_beaten", "sedge_orval_beaten", "sedge_vetch_beaten" })
            GameFlags.Clear(id);

        Hoofdstuk("De voortuin");
        yield return Ga(Outside, "from_marsh");
        Meld("Sedgewater laadt", Waar == Outside, Waar);
        foreach (string naam in new[] { "The Sedge Walk", "The North Pond", "The South Pond", "The Standing Stones", "The Board by the Door", "The Seventh Hall" })
            Meld(naam + " is te vinden", Ding(naam) != null);

        Hoofdstuk("De zaal, en wat het water doet");
        // The apprentices are marked beaten before the hall loads. The later section shows that
        // with these flags clear, walking past them starts a fight.
        foreach (string id in new[] { "sedge_ossa_beaten", "sedge_orval_beaten", "sedge_vetch_beaten" })
            GameFlags.Set(id);
        yield return Ga(Hall, "from_outside");
        Meld("de hal laadt", Waar == Hall, Waar);
        PoisonStream stroom1 = Stroom("the first channel");
        Meld("de eerste stroom staat er", stroom1 != null);
        // Later steps use this stream, so if it is missing the run reports and ends here. A
        // missing healthy Whisp ends the run the same way.
        if (stroom1 == null) { Klaar(); yield break; }
        Meld("en hij stroomt", !stroom1.Dry);

        WhispInstance voorop = PlayerParty.FirstHealthy();
        Meld("er staat een Whisp voorop om het op te vangen", voorop != null);
        if (voorop == null) { Klaar(); yield break; }
        int voor = voorop.currentHp;
        // De held midden in de eerste stroom zetten en wachten tot het water
        // leven kost.
        Zet(new Vector3(-22f, 1f, 0f));
        // Polls each frame, for up to 3 s, until the front Whisp's HP changes. t goes into the
        // log, so the output shows how long the damage took.
        float t = 0f;
        while (voorop.currentHp == voor && t < 3f) { t += Time.deltaTime; yield return null; }
        Meld("in het water gaan kost leven", voorop.currentHp < voor, voor + " werd " + voorop.currentHp);
        Detail("na " + t.ToString("0.00") + " s: " + voorop.currentHp + " van " + voorop.MaxHp);
        Meld("en de stroom houdt bij dat je erin stond", stroom1.TimesTouched > 0);

        // Weer uit het water, en de ploeg opgelapt.
        Zet(new Vector3(-34f, 1f, 0f));
        yield return null;
        PlayerParty.HealAll();

        Hoofdstuk("En wat een hendel doet");
        Transform hendel1 = Ding("The First Lever");
        Meld("de eerste hendel staat er", hendel1 != null);
        if (hendel1 != null)
        {
            hendel1.GetComponent<IInteractable>().Interact();
            yield return null;
            Meld("hij legt de eerste stroom droog", stroom1.Dry);
            Detail("nog " + stroom1.DrySecondsLeft.ToString("0.0") + " s droog");
            // Runs one frame after the lever is pulled, so a five-second dry spell should show
            // between 4.5 and 5.1 seconds left.
            Meld("en dat zijn er vijf", stroom1.DrySecondsLeft > 4.5f && stroom1.DrySecondsLeft <= 5.1f,
                 stroom1.DrySecondsLeft.ToString("0.00") + " s");

            // En het is waar: nu loop je er droog doorheen.
            WhispInstance nu = PlayerParty.FirstHealthy();
            // HP is recorded first, and two frames spent in the dry channel must leave it
            // unchanged.
            int hp = nu.currentHp;
            Zet(new Vector3(-22f, 1f, 0f));
            yield return null;
            yield return null;
            Meld("en dan kun je er droog doorheen", nu.currentHp == hp, hp + " werd " + nu.currentHp);

            Zet(new Vector3(-34f, 1f, 0f));
            float w = 0f;
            // Waits up to 8 s after the player steps out for the channel to fill again.
            while (stroom1.Dry && w < 8f) { w += Time.deltaTime; yield return null; }
            Meld("en daarna loopt hij weer vol", !stroom1.Dry, "hij bleef droog na " + w.ToString("0.0") + " s");
            Detail("weer vol na " + w.ToString("0.00") + " s");
        }
        PlayerParty.HealAll();

        Hoofdstuk("En de drie leerlingen beginnen vanzelf");
        foreach (string id in new[] { "sedge_ossa_beaten", "sedge_orval_beaten", "sedge_vetch_beaten" })
            GameFlags.Clear(id);
        // The hall is loaded again after the flags are cleared, so the apprentices are met in the
        // state those flags now describe.
        yield return Ga(Hall, "from_outside");

        // Each entry holds a name, the flag set by beating them, and the x position to stand at.
        // The position is parsed with the invariant culture, so the locale can't change how it is
        // read.
        string[][] leerlingen = new[]
        {
            new[] { "Fenwright Ossa", "sedge_ossa_beaten", "-16" },
            new[] { "Sluicekeeper Orval", "sedge_orval_beaten", "0" },
            new[] { "Marshhand Vetch", "sedge_vetch_beaten", "16" }
        };
        foreach (string[] wie in leerlingen)
        {
            Zeg("-> langs " + wie[0] + " lopen, zonder hem aan te spreken");
            Zet(new Vector3(float.Parse(wie[2], System.Globalization.CultureInfo.InvariantCulture), 1f, 0f));
            // Ruim de tijd laten voor het gesprek en het gevecht.
            yield return Rustig(300f);
            Meld(wie[0] + " houdt je uit zichzelf staande", GameFlags.IsSet(wie[1]));
            PlayerParty.HealAll();
        }
        Hoofdstuk("En na de leider ligt alles droog");
        GameFlags.Set("sedgewater_master_beaten");

        // Met de leider verslagen moeten alle vier de stromen droog liggen.
        yield return null;
        List<string> stilzitters = new List<string>();
        foreach (string naam in new[] { "the first channel", "the second channel", "the third channel", "the fourth channel" })
        {
            PoisonStream s = Stroom(naam);
            // A missing stream also counts against the check, so the failure text lists streams
            // that are missing as well as streams still flowing.
            if (s == null) { stilzitters.Add(naam + " bestaat niet"); continue; }
            if (!s.Dry) stilzitters.Add(naam);
        }
        Meld("alle vier de stromen liggen droog", stilzitters.Count == 0, string.Join(", ", stilzitters.ToArray()));

        WhispInstance terug = PlayerParty.FirstHealthy();
        int hpTerug = terug.currentHp;
        // Stands two frames at each channel's x position; the front Whisp's HP must be unchanged
        // at the end.
        foreach (float x in new[] { -22f, -6f, 10f, 24f })
        {
            Zet(new Vector3(x, 1f, 0f));
            yield return null;
            yield return null;
        }
        Meld("en je loopt er zonder kleerscheuren doorheen", terug.currentHp == hpTerug, hpTerug + " werd " + terug.currentHp);
        Meld("en niemand houdt je nog een keer aan", !BattleScreen.InBattle);

        Hoofdstuk("En waar de aanwijzing je heen stuurt");
        // Clears every flag the hall uses, including the steward and the levers, so the objective
        // chain starts from its beginning.
        foreach (string id in new[] { "sedgewater_master_beaten", "met_sedge_steward", "sedge_ossa_beaten", "sedge_orval_beaten", "sedge_vetch_beaten", "sedge_lever_1", "sedge_lever_2", "sedge_lever_3", "sedge_lever_4" })
            GameFlags.Clear(id);
        yield return Ga(Hall, "from_outside");
        Zet(new Vector3(-34f, 1f, 0f));
        yield return null;
        Wijst("bij binnenkomst", "Hall Steward Corwen");

        Transform halbeheerder = Ding("Hall Steward Corwen");
        NPC npc = halbeheerder != null ? halbeheerder.GetComponent<NPC>() : null;
        Meld("en hij is aan te spreken", npc != null);
        if (npc != null)
        {
            // Naast de halbeheerder gaan staan voor het gesprek.
            Zet(new Vector3(-34f, 1f, -6f));
            yield return null;
            npc.Interact();
            // After half a second, keeps waiting while dialogue, blocked input or a battle lasts,
            // up to 180 s. It stops early if a menu opens.
            yield return new WaitForSeconds(0.5f);
            float w = 0f;
            while (!AccessibleMenu.IsOpen && w < 180f && (GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle))
            { w += Time.deltaTime; yield return null; }
            Meld("hij legt de zaal uit, en dat is een regel en geen gevecht",
                 GameFlags.IsSet("met_sedge_steward") && !BattleScreen.InBattle,
                 "na " + w.ToString("0.0") + " seconden");
        }

        Zet(new Vector3(-34f, 1f, 0f));
        yield return null;
        // At each step a lever is pulled, or an apprentice flag is set directly instead of
        // fighting. The objective and the N key must then move to the next target, ending at the
        // way out once the master flag is set.
        Wijst("na de halbeheerder", "The First Lever");
        yield return Overhalen("The First Lever");
        Wijst("na de eerste hendel", "Fenwright Ossa");
        GameFlags.Set("sedge_ossa_beaten");
        yield return null;
        Wijst("na Fenwright Ossa", "The Second Lever");
        yield return Overhalen("The Second Lever");
        Wijst("na de tweede hendel", "Sluicekeeper Orval");
        GameFlags.Set("sedge_orval_beaten");
        yield return null;
        Wijst("na Sluicekeeper Orval", "The Third Lever");
        yield return Overhalen("The Third Lever");
        Wijst("na de derde hendel", "Marshhand Vetch");
        GameFlags.Set("sedge_vetch_beaten");
        yield return null;
        Wijst("na Marshhand Vetch", "The Fourth Lever");
        yield return Overhalen("The Fourth Lever");
        Wijst("na de vierde hendel", "Tournament Master Sedgemoor");
        GameFlags.Set("sedgewater_master_beaten");
        yield return null;
        Wijst("en na de leider", "The way out to Sedgewater");

        // Naar buiten en weer naar binnen.
        Hoofdstuk("En als je de zaal opnieuw binnenloopt");
        yield return Ga(Outside, "from_hall");
        Meld("je staat weer buiten", Waar == Outside, Waar);
        yield return Ga(Hall, "from_outside");
        Zet(new Vector3(-34f, 1f, 0f));
        yield return null;
        Wijst("terug binnen met de leider verslagen", "The way out to Sedgewater");

        // En hetzelfde met de leider nog niet verslagen.
        GameFlags.Clear("sedgewater_master_beaten");
        yield return Ga(Outside, "from_hall");
        yield return Ga(Hall, "from_outside");
        Zet(new Vector3(-34f, 1f, 0f));
        yield return null;
        Wijst("terug binnen met alleen de drie leerlingen gehad", "The First Lever");

        Klaar();
    }

    IEnumerator Overhalen(string naam)
    {
        Transform ding = Ding(naam);
        // A missing target is recorded as a failure and nothing is pulled. Otherwise one frame
        // passes so the lever's effects show before the next check.
        if (ding == null) { Meld(naam + " staat er", false); yield break; }
        ding.GetComponent<IInteractable>().Interact();
        yield return null;
    }

    void Wijst(string wanneer, string naam)
    {
        // Makes two checks per call: the current story objective's target name must match, and the
        // navigation pointer must be the same transform Ding resolves for that name.
        StoryObjectiveData punt = Punt();
        string waar = punt == null ? "geen enkel punt" : punt.targetName;
        Meld(wanneer + " wijst hij naar " + naam, waar == naam, "het werd " + waar);
        Transform ding = Ding(naam);
        Meld("  en de N-toets wijst er ook heen", ding != null && Wijzer() == ding,
             Wijzer() == null ? "de N-toets wijst nergens heen" : "de N-toets wijst naar " + Wijzer().name);
    }

    void Klaar()
    {
        Zeg("");
        Zeg("SEDGEWATER -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // Exit code 0 only when no check failed, 1 otherwise; Application.Quit has no effect
        // inside the editor.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
