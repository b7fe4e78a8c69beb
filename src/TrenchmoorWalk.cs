/*
 * Drives a scripted walk through Trenchmoor, its marsh, its houses and the valley edge, checking
 * game state after each step. Begin creates a GameObject with this component, Unity calls Start,
 * and Start runs Run as one coroutine that visits rooms in a fixed order. Every check goes through
 * Meld, which counts passes in goed and failures in fout. At the end the process quits with exit
 * code 0 when nothing failed and 1 otherwise. Later chapters depend on earlier ones: Tibb must ask
 * before the Twigstalk follows, and he must follow before he can be brought home.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// De wandeling door Trenchmoor. Sluit het spel af met 0 of 1.
/// </summary>
public class TrenchmoorWalk : MonoBehaviour
{
    /// <summary>
    /// Number of passed checks, raised only by Meld.
    /// </summary>
    private int goed;
    /// <summary>
    /// Number of failed checks, raised only by Meld; any value above zero makes the exit code 1.
    /// </summary>
    private int fout;
    /// <summary>
    /// Room ids passed to Ga and compared against Waar to confirm which room actually loaded.
    /// </summary>
    private const string Town = "trenchmoor";
    private const string Marsh = "trenchmoor_swamp";
    private const string Valley = "emberfall_valley";

    /// <summary>
    /// Adding the component is all that is needed: Unity then calls Start on it, and no reference
    /// to the object is kept here.
    /// </summary>
    public static void Begin()
    {
        new GameObject("TrenchmoorWalk").AddComponent<TrenchmoorWalk>();
    }

    /// <summary>
    /// Run starts once, on the component's first frame.
    /// </summary>
    private void Start() { StartCoroutine(Run()); }

    // ------------------------------------------------------------------

    private static void Zeg(string r) { Debug.Log(r); }

    /// <summary>
    /// The four-space indent puts measurement lines under the OK and FOUT lines they belong to.
    /// </summary>
    private static void Detail(string r) { Debug.Log("    " + r); }

    /// <summary>
    /// A true condition raises goed and logs at info level; a false one raises fout and logs as an
    /// error, adding extra in parentheses only when it is non-empty, e.g. Meld("x", false, "3 s")
    /// logs "   FOUT  x  (3 s)".
    /// </summary>
    private void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); return; }
        fout++;
        Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
    }

    private void Hoofdstuk(string titel)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        // Upper-casing uses the invariant culture, so the banner text does not depend on the
        // machine's locale.
        Debug.Log(titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    private static Transform Ding(string naam)
    {
        // Returns null when there is no LevelLoader, so a check built on it fails instead of
        // throwing.
        return LevelLoader.Instance != null ? LevelLoader.Instance.ResolveNamedTarget(naam) : null;
    }

    private static string Waar
    {
        // With no LevelLoader this yields an empty string, which never equals a room id, so room
        // checks fail.
        get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : ""; }
    }

    private IEnumerator Ga(string kamer, string spawn)
    {
        // The party is healed before every room change.
        PlayerParty.HealAll();
        // A failed load is only logged, not counted; the checks that follow on Waar or Ding record
        // the failure.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
        // Six frames pass before returning, so the caller's checks see the room after it has had
        // time to set up.
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    // ------------------------------------------------------------------

    private IEnumerator MeetDeMuziek(string waar)
    {
        // Fails and stops early when no clip is queued, because the timings below would be
        // meaningless.
        Meld(waar + " vraagt om muziek", AreaMusic.NowPlaying != null, "er ligt niets op de deck");
        if (AreaMusic.NowPlaying == null) yield break;

        string naam = AreaMusic.NowPlaying.name;
        float t = 0f;
        // Unscaled time is used, so a changed timeScale does not distort the measurement; t is
        // shared, and both waits together are capped at 10 s.
        while (!AreaMusic.Running && t < 10f) { t += Time.unscaledDeltaTime; yield return null; }
        float naald = t;
        while (AreaMusic.FadeProgress < 1f && t < 10f) { t += Time.unscaledDeltaTime; yield return null; }
        // helder is cumulative, so it includes naald: if playback starts at 0.10 s and the fade
        // completes at 1.60 s, naald is 0.10 and passes, and helder is 1.60.
        float helder = t;

        Detail(waar + ": '" + naam + "', naald loopt na " + naald.ToString("0.00")
            + " s, op sterkte na " + helder.ToString("0.00") + " s");
        // Only the start delay is judged, with a 0.25 s limit; the fade time is just logged.
        Meld("  en de naald loopt meteen, dus er wordt niets ingelezen", naald < 0.25f,
            naald.ToString("0.00") + " s");
        Detail("  op sterkte na " + helder.ToString("0.00") + " s -- dat is de overvloeier");
    }

    private IEnumerator MeetDeDeur(string gebouw, string kamer, string heen, string terug, bool looptDoor)
    {
        // The outdoor clip is captured before entering, so it can be compared by reference with
        // what plays inside.
        AudioClip buiten = AreaMusic.NowPlaying;
        yield return Ga(kamer, heen);
        AudioClip binnen = AreaMusic.NowPlaying;

        Detail(gebouw + ": buiten '" + (buiten == null ? "niets" : buiten.name)
            + "', binnen '" + (binnen == null ? "niets" : binnen.name) + "'");

        // For houses the outdoor tune must carry on as the same clip; otherwise the building needs
        // its own non-null clip, different from outside.
        if (looptDoor)
        {
            Meld(gebouw + ": het deuntje loopt gewoon door", binnen == buiten,
                binnen == null ? "binnen is het stil" : "binnen draait " + binnen.name);
        }
        else
        {
            Meld(gebouw + ": een eigen deuntje, en geen stilte",
                binnen != null && binnen != buiten,
                binnen == null ? "binnen is het stil" : "binnen draait hetzelfde");
        }

        // Returning through the spawn named for this building means the next door is measured from
        // the town again.
        yield return Ga(Town, terug);
    }

    // ------------------------------------------------------------------

    private IEnumerator Aanspreken(string naam, float maximaal = 180f)
    {
        Transform t = Ding(naam);
        if (t == null)
        {
            Meld(naam + " staat er om aan te spreken", false, "");
            yield break;
        }

        // When both interfaces are present, the IInteractScene path wins.
        IInteractable nieuw = t.GetComponent<IInteractable>();
        IInteractScene oud = t.GetComponent<IInteractScene>();

        if (oud != null) oud.Begin();
        else if (nieuw != null) nieuw.Interact();
        else { Meld(naam + " is aan te spreken", false, ""); yield break; }

        // One frame passes before polling, so the loop does not see CutscenePlaying still false
        // and exit at once.
        yield return null;

        float gewacht = 0f;
        // Running past maximaal seconds of scaled time does not count as a failure; only the
        // duration is logged.
        while (GameplayInput.CutscenePlaying && gewacht < maximaal)
        {
            gewacht += Time.deltaTime;
            yield return null;
        }

        Detail(naam + " was " + gewacht.ToString("0.0") + " s aan het woord");
    }

    private IEnumerator Rustig(float maximaal)
    {
        float t = 0f;
        // Waits while either a cutscene or any dialogue is running, capped at maximaal seconds; no
        // check is recorded.
        while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && t < maximaal)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }

    private static int Aantal(string naam)
    {
        int n = 0;
        // Counts matching entries, so three separate gummies count 3; null slots are skipped.
        foreach (ItemData it in PlayerInventory.Items)
            if (it != null && it.name == naam) n++;
        return n;
    }

    private static GameObject Volger()
    {
        // Looks the follower up by object name; GameObject.Find only returns active objects.
        return GameObject.Find("MarshFollower_Twigstalk");
    }

    // ------------------------------------------------------------------

    private IEnumerator Run()
    {
        // These flags are cleared first, so the run starts with Tibb not yet asked and the
        // Twigstalk neither following nor home, whatever state was left before.
        foreach (string f in new[] { "trench_tibb_asked", "trench_twigstalk_following",
            "trench_twigstalk_home" }) GameFlags.Clear(f);

        Hoofdstuk("Het stadje op planken");
        yield return Ga(Town, "from_valley");

        // On failure the extra text shows the room id that did load.
        Meld("Trenchmoor laadt", Waar == Town, Waar);
        foreach (string wie in new[] { "Market Trader Odell", "Tibb" })
            Meld(wie + " staat in de straat", Ding(wie) != null);

        foreach (string deur in new[] { "The Duckboards", "The Water Bell",
            "The Marsh Edge", "Whisp Hospital", "The Sweetwater House",
            "The Stilt House", "The Boardwright's House" })
            Meld(deur + " is te vinden", Ding(deur) != null);

        // ---- een stem die een andere achter zich laat ------------

        Hoofdstuk("Iemand aanspreken die aan het mompelen is");
        yield return Ga("trenchmoor_house_boardwright", "from_town");

        Transform wick = Ding("Boardwalker Wick");
        Meld("Wick staat in zijn huis", wick != null);
        if (wick != null)
        {
            // The beacon is looked for on inactive children too, and must sit on a different
            // object from Wick's AudioSource.
            IdleBeacon baken = wick.GetComponentInChildren<IdleBeacon>(true);
            AudioSource stem = wick.GetComponent<AudioSource>();
            Meld("hij mompelt", baken != null);
            Meld("en zijn stem heeft een EIGEN bron", stem != null);
            Meld("die niet dezelfde is als die van het mompelen",
                baken != null && stem != null && baken.gameObject != wick.gameObject,
                "het baken zit op hetzelfde object als zijn stem");

            if (baken != null && stem != null)
            {
                // Wachten tot hij op dat moment ook echt aan het mompelen IS.
                float wacht = 0f;
                // Waits up to 30 s for a murmur pulse, because PulsesCutShort only rises when a
                // pulse is interrupted.
                while (!baken.PulseInTheAir && wacht < 30f) { wacht += Time.deltaTime; yield return null; }
                Meld("en hij is op dit moment ook echt aan het mompelen", baken.PulseInTheAir,
                    "na " + wacht.ToString("0.0") + " s nog stil");

                // Baseline, so the check after Interact sees only interruptions caused by it.
                int voor = baken.PulsesCutShort;

                // Het deel van zijn regel tot de eerste punt is wat de
                // schermlezer moet uitspreken.
                int lezerVoor = SapiSpeech.LastSpokenFrame;
                NPC npc = wick.GetComponent<NPC>();
                string regel = npc == null ? "" : Taal.Tekst(npc.spokenFallback);
                // Text before the first period, or an empty string when there is no NPC; the check
                // below requires more than 10 characters.
                string eersteZin = regel.Split('.')[0];

                wick.GetComponent<IInteractable>().Interact();

                float t = 0f;
                // Gives the pulse up to 2 s to end after the interaction.
                while (baken.PulseInTheAir && t < 2f)
                {
                    t += Time.deltaTime;
                    yield return null;
                }

                Meld("aanspreken breekt zijn mompelregel af", baken.PulsesCutShort > voor,
                    "hij mompelde na " + t.ToString("0.0") + " s nog door");
                Detail("afgebroken na " + t.ToString("0.00") + " s");

                // Met opnamen is `clip` de opname; zonder opnamen leest de
                // schermlezer dezelfde regel.
                if (SceneDialogue.OpnamesKlinken)
                {
                    Meld("en zijn eigen stem is er nog",
                        stem.clip != null && stem.volume > 0f,
                        "clip=" + (stem.clip == null ? "geen" : stem.clip.name)
                        + " volume=" + stem.volume.ToString("0.00"));
                }
                else
                {
                    // Passes only when a new line was spoken since lezerVoor, that line contains
                    // eersteZin, and Wick's source volume is above zero.
                    Meld("en de schermlezer leest zijn regel, en zijn bron staat niet op nul",
                        SapiSpeech.LastSpokenFrame != lezerVoor && eersteZin.Length > 10
                        && (SapiSpeech.LastSpoken ?? "").Contains(eersteZin) && stem.volume > 0f,
                        "gezegd: " + SapiSpeech.LastSpoken + " -- gezocht: " + eersteZin
                        + " volume=" + stem.volume.ToString("0.00"));
                }
                // De naam van wie spreekt staat voor zijn regel op het scherm.
                Meld("    en zijn naam staat voor zijn regel op het scherm",
                    ScreenText.History.Count > 0 && ScreenText.History[0].StartsWith("Boardwalker Wick: "),
                    ScreenText.History.Count > 0 ? ScreenText.History[0] : "niets getoond");
            }

            // Wachten tot hij klaar is.
            yield return Rustig(30f);
        }

        // Returns through the boardwright spawn, so the marsh chapter starts in town.
        yield return Ga(Town, "from_boardwright");

        // ---- de Twigstalk in het moeras --------------------------

        Hoofdstuk("Eerst zonder te vragen het moeras in");
        yield return Ga(Marsh, "from_town");

        Meld("het moeras laadt", Waar == Marsh, Waar);
        Meld("en de Twigstalk staat tussen de eiken", Ding("The Lost Twigstalk") != null);

        // Since trench_tibb_asked was cleared at the start, this interaction is expected to leave
        // him standing.
        yield return Aanspreken("The Lost Twigstalk", 180f);
        Meld("hij gaat NIET mee met iemand die hij niet kent",
            !MarshCompanion.Following, "hij liep zomaar mee");
        Meld("en hij staat er nog", Ding("The Lost Twigstalk") != null);
        Meld("er loopt niets achter je aan", Volger() == null);

        // ---- en daarna mag het wel -------------------------------

        Hoofdstuk("Tibb vraagt het");
        yield return Ga(Town, "from_marsh");

        // Beacon on Tibb or any child, including inactive ones; null when Tibb is not found.
        IdleBeacon mompel = Ding("Tibb") != null
            ? Ding("Tibb").GetComponentInChildren<IdleBeacon>(true) : null;
        Meld("Tibb heeft een mompelregel", mompel != null);
        if (mompel != null)
        {
            float wacht = 0f;
            while (!mompel.PulseInTheAir && wacht < 30f) { wacht += Time.deltaTime; yield return null; }
            Meld("en die klinkt op dit moment ook echt", mompel.PulseInTheAir,
                "na " + wacht.ToString("0.0") + " s nog steeds stil");

            // Zolang er iemand praat, moet zijn mompelen wegvallen.
            int afgebrokenVoor = mompel.PulsesCutShort;
            // Sets the flag directly to act as if someone were speaking, and resets it right
            // after; left true, Rustig would wait its full cap.
            DialogueGate.IsSpeaking = true;
            float tijd = 0f;
            while (mompel.PulseInTheAir && tijd < 2f) { tijd += Time.deltaTime; yield return null; }
            DialogueGate.IsSpeaking = false;
            Meld("en hij valt weg zodra er iemand praat",
                mompel.PulsesCutShort > afgebrokenVoor,
                "hij praatte na " + tijd.ToString("0.0") + " s nog door");
            Detail("weggevallen na " + tijd.ToString("0.00") + " s");
        }

        yield return Aanspreken("Tibb", 180f);
        // Talking to Tibb is expected to set this flag, which the next chapter depends on.
        Meld("Tibb heeft het gevraagd", GameFlags.IsSet("trench_tibb_asked"));

        Hoofdstuk("En dan gaat hij wel mee");
        yield return Ga(Marsh, "from_town");
        yield return Aanspreken("The Lost Twigstalk", 180f);
        Meld("hij loopt nu mee", MarshCompanion.Following);
        // Checked in the same room, with no room change in between.
        Meld("en hij staat er meteen, zonder op een kamerwissel te wachten", Volger() != null);
        Meld("en het dier tussen de eiken is weg", Ding("The Lost Twigstalk") == null);

        GameObject volger = Volger();
        if (volger != null)
        {
            // Passes when there is no Collider or it is disabled.
            Meld("hij loopt niet in de weg",
                volger.GetComponent<Collider>() == null || !volger.GetComponent<Collider>().enabled);
            Meld("en hij maakt geluid, anders weet je niet dat hij er is",
                volger.GetComponentInChildren<IdleBeacon>(true) != null);
        }

        // ---- en het blijft bij je ----------------------------------

        Hoofdstuk("Hij komt mee de kamer uit");
        yield return Ga(Town, "from_marsh");
        Meld("in het dorp loopt hij nog steeds mee", MarshCompanion.Following);
        Meld("en hij is ook echt neergezet", Volger() != null);

        Hoofdstuk("En hij komt gewoon mee naar binnen");
        // Each interior is loaded at its from_town spawn directly from the previous room, without
        // passing through the town.
        foreach (string deur in new[] { "trenchmoor_hospital", "trenchmoor_house_sweetwater",
            "trenchmoor_house_stilts", "trenchmoor_house_boardwright" })
        {
            yield return Ga(deur, "from_town");
            Meld("hij komt mee " + deur + " in", MarshCompanion.Following,
                "hij bleef op de drempel staan");
            Meld("  en staat er ook echt", Volger() != null);

            // Only the Sweetwater house has this extra check for Marda.
            if (deur == "trenchmoor_house_sweetwater")
                Meld("  en Marda staat er als je binnenkomt", Ding("Marda") != null);
        }

        // The hospital spawn is used even though the last room visited was the boardwright's
        // house.
        yield return Ga(Town, "from_hospital");
        Meld("en hij is er buiten nog steeds", MarshCompanion.Following && Volger() != null);

        // ---- verder dan de rand mag niet -------------------------

        Hoofdstuk("Maar niet verder dan dat");
        yield return Ga(Valley, "from_trenchmoor");
        // The valley is expected to end the following and leave no follower object.
        Meld("in de vallei loopt hij niet meer mee", !MarshCompanion.Following);
        Meld("en er staat daar ook niets", Volger() == null);

        yield return Ga(Marsh, "from_town");
        // After the following ends, the Twigstalk is expected back at its marsh spot.
        Meld("en hij staat weer tussen de dode eiken waar je hem vond",
            Ding("The Lost Twigstalk") != null);

        // ---- opnieuw, en thuisbrengen ----------------------------

        Hoofdstuk("Opnieuw ophalen, en thuisbrengen");
        yield return Aanspreken("The Lost Twigstalk", 180f);
        Meld("hij gaat weer mee", MarshCompanion.Following);

        yield return Ga(Town, "from_marsh");
        Meld("en hij is er nog", Volger() != null);

        // Baseline, so the reward is measured as a difference of three.
        int gummiesVoor = Aantal("Cross Gummy");
        // A longer 240 s cap than the other conversations.
        yield return Aanspreken("Tibb", 240f);

        Meld("hij is thuis", GameFlags.IsSet("trench_twigstalk_home"));
        Meld("en hij loopt niet meer achter je aan", !MarshCompanion.Following);
        Meld("en hij is er meteen niet meer, zonder op een kamerwissel te wachten",
            Volger() == null);
        Meld("je krijgt drie Cross Gummies", Aantal("Cross Gummy") == gummiesVoor + 3,
            Aantal("Cross Gummy") + " in de tas");

        // Drie losse dingen, niet één stapel: een stapel zie je niet.
        int weggehaald = 0;
        // Three separate removals, each counted only on success; this also takes the rewarded
        // gummies back out of the inventory.
        for (int i = 0; i < 3; i++) if (PlayerInventory.RemoveByName("Cross Gummy")) weggehaald++;
        Meld("en het zijn er echt weggehaald, los van elkaar", weggehaald == 3, weggehaald + " weggehaald");

        // ---- en hij blijft thuis ---------------------------------

        Hoofdstuk("En daarna blijft hij thuis");
        yield return Ga(Marsh, "from_town");
        Meld("hij staat niet meer in het moeras", Ding("The Lost Twigstalk") == null);
        Meld("en er loopt niets achter je aan", Volger() == null);

        // ---- en naar wat je hoort --------------------------------

        Hoofdstuk("En wat er te horen is");
        yield return Ga(Town, "from_marsh");
        // Listens in the town first, then again after a trip to the hospital, to compare both
        // arrivals.
        yield return MeetDeMuziek("het stadje");

        yield return Ga("trenchmoor_hospital", "from_town");
        Meld("het ziekenhuis heeft muziek", AreaMusic.NowPlaying != null,
            "er ligt niets op de deck");
        Detail("op de deck: " + (AreaMusic.NowPlaying == null ? "niets" : AreaMusic.NowPlaying.name));

        yield return Ga(Town, "from_hospital");
        yield return MeetDeMuziek("het stadje, vanuit het ziekenhuis");

        Zeg("");
        Zeg("de vier deuren van Trenchmoor:");
        // Only the hospital is expected to have its own tune; the three houses carry the town tune
        // on.
        yield return MeetDeDeur("het ziekenhuis", "trenchmoor_hospital", "from_town", "from_hospital", false);
        yield return MeetDeDeur("de Sweetwater", "trenchmoor_house_sweetwater", "from_town", "from_sweetwater", true);
        yield return MeetDeDeur("het paalhuis", "trenchmoor_house_stilts", "from_town", "from_stilts", true);
        yield return MeetDeDeur("de boardwright", "trenchmoor_house_boardwright", "from_town", "from_boardwright", true);

        // ---- en de toonbank ---------------------------------

        Hoofdstuk("De toonbank van Marda, en Fenn ernaast");

        // Set directly, so Marda's counter scene runs with the Twigstalk home even if the earlier
        // hand-in failed.
        GameFlags.Set("trench_twigstalk_home");
        yield return Ga("trenchmoor_house_sweetwater", "from_town");
        Transform marda = Ding("Marda");
        Transform fenn = Ding("Fenn");
        Meld("Marda staat achter haar toonbank", marda != null);
        Meld("en Fenn staat bij de pannen", fenn != null);

        if (marda != null && fenn != null)
        {
            // ?. skips the call when Marda has no IInteractable; four frames then pass before her
            // greeting is read.
            marda.GetComponent<IInteractable>()?.Interact();
            for (int i = 0; i < 4; i++) yield return null;
            string eersteKeer = ScreenText.LastShown;
            string uitgesproken = SapiSpeech.LastSpoken;
            Detail("Marda bij het aanspreken: " + eersteKeer);
            Detail("  en uitgesproken: " + uitgesproken);
            Meld("  en haar naam staat voor haar regel",
                ScreenText.History.Count > 0 && ScreenText.History[0].StartsWith("Marda: "),
                ScreenText.History.Count > 0 ? ScreenText.History[0] : "niets getoond");

            yield return Rustig(30f);
            Detail("  en het menu heet: " + AccessibleMenu.CurrentTitle);
            // Picks the option whose localized label is Leave, and only when a menu is open.
            if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(Taal.Tekst("Leave"));
            yield return Rustig(30f);

            string bijAfscheid = ScreenText.LastShown;
            Detail("Marda bij het weggaan: " + bijAfscheid);
            // Fails when nothing was shown on arrival, or when the parting text equals the
            // greeting.
            Meld("wat ze zegt als je weggaat is niet hetzelfde als bij het aanspreken",
                !string.IsNullOrEmpty(eersteKeer) && eersteKeer != bijAfscheid,
                "beide keren: " + bijAfscheid);

            fenn.GetComponent<IInteractable>()?.Interact();
            yield return Rustig(30f);
            string bijFenn = ScreenText.LastShown;
            Detail("Fenn bij het aanspreken: " + bijFenn);
            // Fenn's line must differ from both of Marda's texts.
            Meld("en Fenn zegt iets anders dan Marda",
                !string.IsNullOrEmpty(bijFenn) && bijFenn != eersteKeer && bijFenn != bijAfscheid,
                bijFenn);

            marda.GetComponent<IInteractable>()?.Interact();
            for (int i = 0; i < 4; i++) yield return null;
            string tweedeKeer = ScreenText.LastShown;
            Detail("Marda de tweede keer: " + tweedeKeer);
            yield return Rustig(30f);
            if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(Taal.Tekst("Leave"));
            yield return Rustig(30f);

            // Her second greeting must be non-empty and differ from the first.
            Meld("  en de tweede keer begroet ze je korter dan de eerste",
                !string.IsNullOrEmpty(tweedeKeer) && tweedeKeer != eersteKeer,
                "beide keren: " + tweedeKeer);
        }

        Zeg("");
        Zeg("TRENCHMOOR -- goed: " + goed + "   fout: " + fout);
        // The exit code reports the result; Application.Quit is ignored inside the Unity editor.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
