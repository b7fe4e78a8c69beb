/*
 * Drives a scripted walk through several game rooms that checks itself and records each check as a
 * pass or a failure. At the end it quits with exit code 1 if any check failed. Start launches Run,
 * which sets up the session and then yields to each scenario coroutine in a fixed order. The
 * scenarios share the goed/fout counters through Meld, and they share global game state: the
 * language, the flags, the party and the last recorded clip. Voice checks follow one pattern:
 * clear the last recording with Herhaling.VergeetVoorTesting, trigger an interaction, wait with
 * Rustig or WachtTot, then read Herhaling.LaatsteOpname.
 */
using System.Collections;
using UnityEngine;

// De Drie Meldingen, gezien met echte ogen.
//
// Drie dingen die alleen onhoorbaar mis kunnen lopen, en dus nooit eerder
// zijn gehoord: dat een test al een andere opname speelt voordat de begroeting
// klaar is, dat een kraamhouder op de tweede deur opnieuw gaat klagen over de
// lege toonbank, en dat je na het weggaan naar de hal terugkiest voor de hal
// waar je uit kwam. De eerste twee spelen een echt korte kamer af, met de echte
// opnamebestanden; de derde loopt de hal in en weer uit en leest wat de
// aanwijzing dan zegt.
public class MeldingenWalk : RoomWalker
{
    /// <summary>
    /// goed and fout count passed and failed checks across all scenarios; fout alone decides the
    /// exit code passed to Application.Quit in Run.
    /// </summary>
    private int goed, fout;

    /// <summary>
    /// Creates a fresh GameObject carrying this component; Unity then calls Start on the new
    /// component, which launches the walk.
    /// </summary>
    public static void Begin()
    {
        new GameObject("MeldingenWalk").AddComponent<MeldingenWalk>();
    }

    /// <summary>
    /// The whole walk runs as one coroutine, so every wait below is a yield and the game keeps
    /// updating between checks.
    /// </summary>
    void Start() { StartCoroutine(Run()); }

    /// <summary>
    /// Records one check: a true result increments goed and logs, a false one increments fout and
    /// logs an error. When extra is non-empty it is appended in parentheses, e.g. Meld("x", false,
    /// "geen opname") logs "   FOUT  x  (geen opname)". extra must not be null, because its Length
    /// is read.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    // Wacht een aantal beelden, zodat wat net begonnen is even de tijd krijgt
    // voordat we er naar kijken.
    static IEnumerator Rustig(float beelden)
    {
        // Yields one frame per pass; with beelden 4 the loop runs for i = 0 to 3, so four frames,
        // and a fraction rounds up in effect, since 2.5 gives three frames.
        for (int i = 0; i < beelden; i++) yield return null;
    }

    /// <summary>
    /// Polls klaar once per frame until it returns true or seconden of Time.time have passed, and
    /// it ends silently on timeout. Callers therefore re-check the condition afterwards with a
    /// Meld, and some use klaar to sample state on every frame while waiting.
    /// </summary>
    static IEnumerator WachtTot(System.Func<bool> klaar, float seconden)
    {
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot) yield return null;
    }

    // Of het woord "hall" als los woord in het label staat; een woord waar
    // "hall" alleen een deel van is telt niet.
    static bool NoemtDeHal(string label)
    {
        // A null or empty label never counts as naming the hall.
        if (string.IsNullOrEmpty(label)) return false;
        string l = label.ToLowerInvariant();
        // The search runs on a lowercased copy, so "Hall" and "HALL" match too.
        int i = l.IndexOf("hall", System.StringComparison.Ordinal);
        while (i >= 0)
        {
            // A match counts only if no letter touches it on either side. "Back to the hall."
            // passes because '.' follows. "Halla" fails the after-check and "Shall" fails the
            // before-check.
            bool voor = i == 0 || !char.IsLetter(l[i - 1]);
            int ei = i + 4;
            bool na = ei >= l.Length || !char.IsLetter(l[ei]);
            if (voor && na) return true;
            // The search restarts one character further on, so "Halla, then the hall" is still
            // caught by its second occurrence.
            i = l.IndexOf("hall", i + 1, System.StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Looks up a named object in the current level; the scenarios treat a null result as a failed
    /// check and stop that scenario.
    /// </summary>
    static Transform Ding(string naam) { return LevelLoader.Instance.ResolveNamedTarget(naam); }

    IEnumerator Run()
    {
        yield return null;

        Chapter("Waar dit begint");
        // The session is set up once for all scenarios and marked inactive again just before
        // quitting.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // This test switch stays on for the whole run and is set back to null once every scenario
        // has finished.
        SceneDialogue.PretendVoiceClipsForTesting = true;

        Taal.Kies(Taal.Keuze.Engels);
        // Logged after the language choice, so the log shows the recording setting in effect for
        // the run.
        Detail("opnames aan: " + SceneDialogue.OpnamesKlinken);
        Detail("taal: Engels");

        // ==== The sound Thoughtjab makes ======================================

        yield return HetGeluidVanThoughtjab();

        // The Ponthy Bay stall is walked once per language, because the Dutch pass adds checks
        // that the greeting and farewell lines are translated.
        yield return DeKraamInPonthyBay(Taal.Keuze.Engels, "Engels");
        yield return DeKraamInPonthyBay(Taal.Keuze.Nederlands, "Nederlands");
        // This scenario selects English itself, so the Dutch choice left by the previous pass does
        // not carry over.
        yield return DeBegroetingVanEenKraamhouder();

        yield return DeNaamgeefster(Taal.Keuze.Engels, "Engels");
        yield return DeNaamgeefster(Taal.Keuze.Nederlands, "Nederlands");

        // ==== The trainers in the seventh hall =================================

        yield return DeTrainersInDeZevendeHal();

        // The trainer scenario leaves the language on Dutch; English is chosen again because the
        // hotel checks compare objective labels and targets against English text.
        Taal.Kies(Taal.Keuze.Engels);
        yield return HetHotelNaDeVierdeHal();
        yield return HetHotelNaDeVijfdeHal();

        // The switch is reset to null, not false, before the summary is printed.
        SceneDialogue.PretendVoiceClipsForTesting = null;
        Say("");
        Say("DE DRIE MELDINGEN -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        yield return null;
        // Exit code 0 when every check passed and 1 otherwise, so the outcome shows in the process
        // exit status.
        Application.Quit(fout == 0 ? 0 : 1);
    }

    // ==== Hulp =============================================================

    IEnumerator DeNaamgeefster(Taal.Keuze taal, string naam)
    {
        // Checks that each step of the renaming conversation plays the scene's own clip: the
        // greeting before the menu, the farewell on cancel, the request before the name screen and
        // the confirmation after typing. The nickname is restored at the end only if no earlier
        // step breaks off.
        Chapter("De naamgeefster, in het " + naam);
        Taal.Kies(taal);
        yield return Arrive("rupon_house_renna", "");

        Transform renna = Ding("Renna the Namer");
        Meld("Renna staat in haar huis", renna != null);
        // The later steps need both the Transform and the scene component, so a missing one ends
        // this scenario after its failed check while Run carries on.
        if (renna == null) yield break;
        WhispRenamer scene = renna.GetComponent<WhispRenamer>();
        Meld("en zij is de naamgeefster", scene != null);
        if (scene == null) yield break;

        Detail("begroeting " + scene.greetingClip + ", vraag " + scene.askClip +
               ", gedaan " + scene.doneClip + ", terug " + scene.revertClip +
               ", afscheid " + scene.farewellClip);
        // emptyClip is required here as well, though the Detail line above does not print it.
        Meld("al haar zes zinnen hebben een clipnaam",
             !string.IsNullOrEmpty(scene.greetingClip) && !string.IsNullOrEmpty(scene.emptyClip) &&
             !string.IsNullOrEmpty(scene.askClip) && !string.IsNullOrEmpty(scene.doneClip) &&
             !string.IsNullOrEmpty(scene.revertClip) && !string.IsNullOrEmpty(scene.farewellClip));

        // Het eerste gesprek: de begroeting eerst, dan de eigen lijst.
        Herhaling.VergeetVoorTesting();
        IInteractable kijk = renna.GetComponent<IInteractable>();
        kijk?.Interact();
        AudioClip eerste = null;
        // The lambda keeps the first non-null recording seen while waiting for the menu, so a
        // later clip replacing LaatsteOpname cannot hide which one came first; clearing just
        // before rules out a leftover from earlier.
        yield return WachtTot(() =>
        {
            if (eerste == null) eerste = Herhaling.LaatsteOpname;
            return AccessibleMenu.IsOpen;
        }, 60f);
        Meld("het eerste dat je hoort is haar begroeting, als opname", eerste != null && eerste.name == scene.greetingClip,
             eerste == null ? "geen opname" : eerste.name);
        Meld("en dan gaat haar lijst open", AccessibleMenu.IsOpen);
        if (!AccessibleMenu.IsOpen) yield break;

        // Wie wegloopt moet haar afscheid horen, ook als er niet gekozen is.
        Herhaling.VergeetVoorTesting();
        // Cancelling leaves the menu with nothing chosen. The clip is read only after a recording
        // has appeared and the cutscene has ended, so it is whatever played last by then.
        AccessibleMenu.CancelForTesting();
        yield return WachtTot(() => Herhaling.LaatsteOpname != null, 20f);
        yield return WachtTot(() => !GameplayInput.CutscenePlaying, 40f);
        AudioClip afscheid = Herhaling.LaatsteOpname;
        Meld("wie wegloopt hoort haar afscheid, als opname", afscheid != null && afscheid.name == scene.farewellClip,
             afscheid == null ? "geen opname" : afscheid.name);

        // Het tweede gesprek, en het naamscherm.
        string oudeNaam = PlayerParty.Members[0].nickname;
        Herhaling.VergeetVoorTesting();
        kijk = renna.GetComponent<IInteractable>();
        kijk?.Interact();
        yield return WachtTot(() => AccessibleMenu.IsOpen, 60f);
        if (!AccessibleMenu.IsOpen) { Meld("de lijst gaat de tweede keer open", false); yield break; }
        // The option list is copied before choosing, and only the first option is used; the checks
        // below expect it to open the name screen.
        System.Collections.Generic.List<string> opties = new System.Collections.Generic.List<string>(AccessibleMenu.OpenOptions);

        Herhaling.VergeetVoorTesting();
        AccessibleMenu.Choose(opties[0]);
        AudioClip vraag = null;
        yield return WachtTot(() =>
        {
            if (vraag == null) vraag = Herhaling.LaatsteOpname;
            return NameEntry.IsOpen;
        }, 60f);
        Meld("voor het typen vraagt ze om de naam, als opname", vraag != null && vraag.name == scene.askClip,
             vraag == null ? "geen opname" : vraag.name);
        Meld("en dan staat het naamscherm open", NameEntry.IsOpen);
        if (!NameEntry.IsOpen) yield break;

        Herhaling.VergeetVoorTesting();
        NameEntry.TypeAndConfirm("Knopje");
        yield return WachtTot(() => Herhaling.LaatsteOpname != null, 20f);
        // Waits for both the cutscene and the name screen to close before reading the last clip.
        yield return WachtTot(() => !GameplayInput.CutscenePlaying && !NameEntry.IsOpen, 40f);
        AudioClip bevestiging = Herhaling.LaatsteOpname;
        Meld("de Whisp heet nu Knopje", PlayerParty.Members[0].nickname == "Knopje",
             PlayerParty.Members[0].nickname ?? "(geen)");
        Meld("en zij bevestigt het, als opname", bevestiging != null && bevestiging.name == scene.doneClip,
             bevestiging == null ? "geen opname" : bevestiging.name);

        PlayerParty.Members[0].nickname = oudeNaam;
    }

    // Wat Thoughtjab laat horen als het raakt, geladen uit de resources.
    // Wat hier wordt vastgelegd is dat de naam van de aanval het bestand ook
    // echt vindt, en dat daar een hoorbaar geluid in staat.
    IEnumerator HetGeluidVanThoughtjab()
    {
        // Checks that the move name resolves to a resource path that loads a clip, that the clip
        // lasts over a quarter second, and that it holds audible, not purely low-frequency, sound.
        Chapter("Het geluid van Thoughtjab");
        const string aanval = "Thoughtjab";

        string pad = BattleLine.MoveSound(aanval);
        Detail("het gevecht zoekt: " + pad);
        // The exact path string is compared, so casing matters.
        Meld("de naam van de aanval wordt het pad Moves/thoughtjab", pad == "Moves/thoughtjab");

        // Resources.Load returns null when nothing of that type lies at the path.
        AudioClip klank = Resources.Load<AudioClip>(pad);
        Meld("en daar ligt een geluid", klank != null);
        if (klank == null) yield break;

        Detail("lengte: " + klank.length.ToString("0.00") + " s, " + klank.frequency + " Hz, " + klank.channels + " kanaal");
        Meld("het duurt langer dan een kwart seconde", klank.length > 0.25f, klank.length.ToString("0.00"));

        // GetData fills an interleaved buffer of samples times channels floats; with two channels
        // the values alternate between the two channels, frame by frame.
        float[] buffer = new float[klank.samples * klank.channels];
        bool gelezen = klank.GetData(buffer, 0);
        Meld("de samples zijn te lezen", gelezen && buffer.Length > 0);
        if (!gelezen || buffer.Length == 0) yield break;

        // Een eenvoudig hoogdoorlaatfilter op 200 Hz over het eerste kanaal:
        // hoeveel van de energie zit boven die grens, en hoe hoog is de piek.
        double energie = 0, hoog = 0, bijgehouden = 0, vorige = 0, piek = 0;
        // Coefficient of a first-order RC high-pass, a = RC / (RC + dt), with RC = 1/(2π·200) and
        // dt = 1/frequency. At 44100 Hz, RC ≈ 0.000796 s and dt ≈ 0.0000227 s, so a ≈ 0.972.
        double a = (1.0 / (2 * Mathf.PI * 200.0)) / ((1.0 / (2 * Mathf.PI * 200.0)) + 1.0 / klank.frequency);
        // Stepping by the channel count visits only the first channel of each frame.
        for (int i = 0; i < buffer.Length; i += klank.channels)
        {
            double v = buffer[i];
            // y[n] = a·(y[n−1] + x[n] − x[n−1]); bijgehouden holds the previous output and vorige
            // the previous input, both starting at 0.
            bijgehouden = a * (bijgehouden + v - vorige);
            vorige = v;
            hoog += bijgehouden * bijgehouden;
            energie += v * v;
            // piek ends as the largest absolute sample value, on the clip's −1 to 1 scale.
            if (v > piek) piek = v;
            if (-v > piek) piek = -v;
        }
        // A silent clip gives zero energy; stopping here also keeps the percentage below from
        // dividing by zero.
        bool geluid = energie > 0;
        Meld("er staat geluid op", geluid);
        if (!geluid) yield break;

        // Filtered energy as a percentage of the total; e.g. hoog 3 over energie 20 gives 15%,
        // which passes the ten-percent check.
        double aandeel = 100.0 * hoog / energie;
        Detail("piek: " + piek.ToString("0.00") + ", aandeel energie boven 200 Hz: " + aandeel.ToString("0.0") + "%");
        Meld("meer dan tien procent van de energie zit boven 200 Hz", aandeel > 10, aandeel.ToString("0.0") + "%");
        Meld("en het geluid is niet weggezakt", piek > 0.1, piek.ToString("0.00"));
    }

    IEnumerator DeKraamInPonthyBay(Taal.Keuze taal, string hoe)
    {
        // In the given language, talks to Ottril at the Ponthy Bay stall. It checks that his
        // opening line appears on screen under his name and plays as a recording, not through the
        // screen reader. It then leaves the counter and checks that the farewell is a different
        // text and a different clip.
        Chapter("De kraam in Ponthy Bay, in het " + hoe);
        Taal.Kies(taal);
        // The stall's visited flag is cleared before each language pass, so the English pass does
        // not leave it set for the Dutch one.
        GameFlags.Clear("shop_visited_the_ponthy_bay_stall");
        yield return Arrive("ponthy_bay", "from_hall");

        Transform ott = Ding("Market Trader Ottril");
        Meld("Ottril staat achter zijn kraam", ott != null);
        if (ott == null) yield break;
        ShopkeeperNpc kraam = ott.GetComponent<ShopkeeperNpc>();
        Meld("hij is een winkelier", kraam != null);
        if (kraam == null) yield break;

        Detail("begroeting: " + kraam.introClip + " / afscheid: " + kraam.farewellClip);
        Meld("er staat een opname voor zijn begroeting", !string.IsNullOrEmpty(kraam.introClip));
        Meld("en een voor zijn afscheid", !string.IsNullOrEmpty(kraam.farewellClip));

        // Aanspreken: de begroeting opent de toonbank, en op het scherm staat
        // wat gesproken wordt.
        Herhaling.VergeetVoorTesting();
        // Remembers the frame of the last screen-reader utterance; if that frame is unchanged
        // after the greeting, the screen reader did not speak.
        int lezerVoor = SapiSpeech.LastSpokenFrame;
        ott.GetComponent<IInteractable>()?.Interact();
        yield return Rustig(4f);
        string opHetScherm = ScreenText.LastShown;
        AudioClip begroetingsClip = Herhaling.LaatsteOpname;
        Detail("op het scherm bij het aanspreken: " + opHetScherm);
        Detail("en wat er klonk: " + Herhaling.LaatsteSoort + (begroetingsClip == null ? " (geen opname)" : " -- " + begroetingsClip.name + ", " + begroetingsClip.length.ToString("0.0") + " s"));
        Meld("er staan woorden op het scherm als je hem aanspreekt", !string.IsNullOrEmpty(opHetScherm));
        // The first history entry must start with the translated trader name followed by ": ".
        Meld("en zijn naam staat ervoor", ScreenText.History.Count > 0 && ScreenText.History[0].StartsWith(Taal.Tekst("Market Trader Ottril") + ": "),
             ScreenText.History.Count > 0 ? ScreenText.History[0] : "niets getoond");
        Meld("zijn begroeting klinkt als een OPNAME en niet als schermlezer",
             begroetingsClip != null && Herhaling.LaatsteSoort != ScreenText.Voice.Screenreader,
             "er klonk: " + Herhaling.LaatsteSoort);
        Meld("de schermlezer heeft zijn regel niet hoeven overnemen",
             SapiSpeech.LastSpokenFrame == lezerVoor,
             "de schermlezer zei: " + SapiSpeech.LastSpoken);
        // The duration check runs only when a clip was heard; its absence is already a failure
        // above.
        if (begroetingsClip != null)
            Meld("en die opname duurt langer dan een seconde", begroetingsClip.length > 1f,
                 begroetingsClip.length.ToString("0.0"));
        // The translation checks apply only to the Dutch pass.
        if (taal == Taal.Keuze.Nederlands)
        {
            Meld("zijn begroeting is vertaald", Taal.IsVertaald(kraam.introLine), opHetScherm);
            Meld("en zijn afscheid ook", Taal.IsVertaald(kraam.farewellLine), kraam.farewellLine);
        }
        yield return WachtTot(() => AccessibleMenu.IsOpen, 60f);
        Meld("de toonbank gaat open na zijn begroeting", AccessibleMenu.IsOpen);
        if (AccessibleMenu.IsOpen)
        {
            Detail("de toonbank heet: " + AccessibleMenu.CurrentTitle);
            // "Leave" is chosen by its translated label, so the same step works in both languages.
            AccessibleMenu.Choose(Taal.Tekst("Leave"));
        }
        // De regel begint bij het sluiten; wacht tot het scherm is bijgewerkt.
        yield return WachtTot(() => ScreenText.LastShown != opHetScherm, 30f);
        string opHetSchermWeggaan = ScreenText.LastShown;
        AudioClip weggaanClip = Herhaling.LaatsteOpname;
        Detail("op het scherm bij het weggaan: " + opHetSchermWeggaan);
        Detail("en wat er klonk: " + Herhaling.LaatsteSoort + (weggaanClip == null ? " (geen opname)" : " -- " + weggaanClip.name + ", " + weggaanClip.length.ToString("0.0") + " s"));
        // If the screen text never changes within the 30 seconds, the farewell text still equals
        // the greeting and this check fails.
        Meld("en dat is iets anders dan zijn begroeting", !string.IsNullOrEmpty(opHetSchermWeggaan) && opHetSchermWeggaan != opHetScherm, "beide keren: " + opHetSchermWeggaan);
        Meld("zijn afscheid klinkt ook als een opname", weggaanClip != null && Herhaling.LaatsteSoort != ScreenText.Voice.Screenreader,
             "er klonk: " + Herhaling.LaatsteSoort);
        // The clips are compared as objects, not by name.
        Meld("en het is een andere opname dan zijn begroeting", weggaanClip != null && weggaanClip != begroetingsClip, weggaanClip == null ? "geen opname" : weggaanClip.name);
        // Ten frames of settling before the next scenario arrives somewhere else.
        yield return Rustig(10f);
    }

    // Bij het eerste bezoek aan een kraam begint de kraamhouder met zijn
    // eigen begroeting en daarna zijn toonbankregel; bij het tweede bezoek
    // begint hij met zijn korte regel.
    IEnumerator DeBegroetingVanEenKraamhouder()
    {
        // Uses Vell at Whisker Bay in English, with that stall's visited flag cleared first.
        Chapter("De begroeting van Vell, bij het eerste bezoek");
        Taal.Kies(Taal.Keuze.Engels);
        GameFlags.Clear("shop_visited_the_whisker_bay_stall");
        yield return Arrive("whisker_bay", "");

        Transform vell = Ding("Market Trader Vell");
        Meld("Vell staat achter zijn kraam", vell != null);
        if (vell == null) yield break;
        ShopkeeperNpc kraam = vell.GetComponent<ShopkeeperNpc>();
        Meld("hij is een winkelier", kraam != null);
        if (kraam == null) yield break;

        Detail("begroeting: " + kraam.greetingClip + " / toonbank: " + kraam.introClip);
        Meld("zijn begroeting staat in het kamerbestand", !string.IsNullOrEmpty(kraam.greetingClip));
        // The greeting and counter clips must differ, or the order check below could not tell them
        // apart.
        Meld("en die is een andere dan zijn toonbankregel", kraam.greetingClip != kraam.introClip);

        Herhaling.VergeetVoorTesting();
        vell.GetComponent<IInteractable>()?.Interact();
        yield return Rustig(4f);
        AudioClip eerste = Herhaling.LaatsteOpname;
        Detail("wat er als eerste klinkt: " + (eerste == null ? "geen opname" : eerste.name));
        Meld("het eerste dat je hoort is zijn eigen begroeting", eerste != null && eerste.name == kraam.greetingClip,
             eerste == null ? "geen opname" : eerste.name);
        // Waits up to 40 seconds for the counter clip to become the latest recording; on timeout
        // the check below reports whatever played last.
        yield return WachtTot(() => Herhaling.LaatsteOpname != null && Herhaling.LaatsteOpname.name == kraam.introClip, 40f);
        AudioClip toonbank = Herhaling.LaatsteOpname;
        Detail("en daarna: " + (toonbank == null ? "geen opname" : toonbank.name));
        Meld("en daarna zijn toonbankregel", toonbank != null && toonbank.name == kraam.introClip,
             toonbank == null ? "geen opname" : toonbank.name);

        yield return WachtTot(() => AccessibleMenu.IsOpen, 60f);
        Meld("en dan gaat de toonbank open", AccessibleMenu.IsOpen);
        if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(Taal.Tekst("Leave"));
        // The second visit starts only after the cutscene has ended.
        yield return WachtTot(() => !GameplayInput.CutscenePlaying, 40f);

        // Tweede bezoek: dan moet hij zijn begroeting niet nog eens beginnen.
        Chapter("En bij het tweede bezoek zwijgt hij erover");
        // The visited flag is not cleared again, so this interaction directly follows the first
        // visit in the same room.
        Herhaling.VergeetVoorTesting();
        vell.GetComponent<IInteractable>()?.Interact();
        yield return Rustig(4f);
        AudioClip andere = Herhaling.LaatsteOpname;
        Detail("wat er nu als eerste klinkt: " + (andere == null ? "geen opname" : andere.name));
        Meld("de tweede keer begint hij met zijn korte regel", andere != null && andere.name == kraam.introAgainClip,
             andere == null ? "geen opname" : andere.name);
        // This check also passes when nothing played at all; only hearing the greeting clip again
        // counts as a failure.
        Meld("  en dus niet opnieuw met zijn begroeting", andere == null || andere.name != kraam.greetingClip);
        yield return WachtTot(() => AccessibleMenu.IsOpen, 60f);
        if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(Taal.Tekst("Leave"));
        yield return WachtTot(() => !GameplayInput.CutscenePlaying, 40f);
        yield return Rustig(10f);
    }

    // In de zevende hal, in het Nederlands: wat de trainers in de mensenlijst
    // achter hun naam krijgen moet vertaald zijn en niet in het Engels staan.
    IEnumerator DeTrainersInDeZevendeHal()
    {
        Chapter("De trainers in de zevende hal, in het Nederlands");
        Taal.Kies(Taal.Keuze.Nederlands);
        // The flag set is restored and the trainer registry reset, both before arriving from town.
        GameFlags.RestoreAll(new string[] {
            "chose_starter", "seen_sedgewater", "seen_sedgewater_hall",
            "sedge_lever_1", "sedge_lever_2", "sedge_lever_3", "sedge_lever_4",
        });
        TrainerRegistry.Reset();
        yield return Arrive("sedgewater_tournament_hall", "from_town");

        Detail("de taal staat op: " + Taal.NaamVan(Taal.Nu));
        Detail("en ', ready to battle' wordt: " + Taal.Tekst(", ready to battle"));
        // Fails when Tekst returns the English phrase unchanged.
        Meld("de regel zelf is vertaald", Taal.Tekst(", ready to battle") != ", ready to battle",
             Taal.Tekst(", ready to battle"));

        int gevonden = 0, tweetalig = 0;
        foreach (Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            NPC n = t.GetComponent<NPC>();
            // Rebuilds each entry as the list shows it: the spoken name, plus StatusSuffix for
            // trainers.
            string naam = SpokenName.Of(t, n != null ? n.npcName : null);
            TrainerBattleNpc tb = t.GetComponent<TrainerBattleNpc>();
            string op = tb != null ? naam + tb.StatusSuffix : naam;
            Detail("in de mensenlijst: " + op);
            // Every entry is logged, but only trainers are counted.
            if (tb == null) continue;
            gevonden++;
            // Any of these three English fragments marks the entry as untranslated.
            if (op.Contains("ready to battle") || op.Contains("ready for a rematch") || op.Contains("resting for another"))
                tweetalig++;
        }
        // Requiring at least one trainer keeps the English check below from passing with nothing
        // to check.
        Meld("er staat minstens een gewone uitdager in deze hal", gevonden > 0, "gevonden: " + gevonden);
        Meld("en geen van hen zegt het in het Engels", tweetalig == 0, tweetalig + " van de " + gevonden);
    }

    // Bij het hotel in Ponthy Bay, met de vierde hal verslagen: buiten hoort
    // de aanwijzing naar de heuvelweg omhoog uit de stad te wijzen.
    IEnumerator HetHotelNaDeVierdeHal()
    {
        Chapter("Het hotel van Ponthy Bay, na de vierde hal");
        GameFlags.RestoreAll(new string[] {
            "chose_starter", "visited_hedzar_hospital", "visited_polino_hospital",
            "visited_rupon_hospital", "visited_whisker_hospital", "seen_ponthy_bay",
            "visited_ponthy_hotel", "rested_ponthy_hotel", "visited_ponthy_hall",
            "met_ponthy_bree", "ponthy_nolt_beaten", "ponthy_sarra_beaten",
            "ponthy_tobyn_beaten", "ponthy_master_beaten",
        });
        Detail("vierde hal gewonnen: " + GameFlags.IsSet("ponthy_master_beaten"));
        yield return Arrive("ponthy_bay", "from_hall");
        StoryObjectiveData weg = RoomWalker.Objective();
        // The target is compared by exact name; the label is shown only when it fails.
        Meld("buiten wijst de aanwijzing vooruit, de heuvelweg op", weg != null && weg.targetName == "The hill road up out of town",
             weg == null ? "er is geen aanwijzing" : weg.label);
        // Then walks into the hotel and back out, expecting these inside and outside objectives.
        yield return HetHotelIn("Whisp Hotel", "Door out to Ponthy Bay",
            "Story Objective: Head back out into Ponthy Bay", "The hill road up out of town");
    }

    // Bij Maud in Cairnfell, met de vijfde hal verslagen: buiten hoort de
    // aanwijzing naar Halla te wijzen en niet naar de hal.
    IEnumerator HetHotelNaDeVijfdeHal()
    {
        Chapter("Het hotel van Cairnfell, na de vijfde hal");
        GameFlags.RestoreAll(new string[] {
            "chose_starter", "visited_hedzar_hospital", "visited_polino_hospital",
            "visited_rupon_hospital", "visited_whisker_hospital", "seen_ponthy_bay",
            "visited_ponthy_hotel", "rested_ponthy_hotel", "visited_ponthy_hall",
            "ponthy_master_beaten", "seen_cairnfell", "visited_cairnfell_hotel",
            "rested_cairnfell_hotel", "rival_cairnfell_done", "cairn_orsa_beaten",
            "cairn_brin_beaten", "cairnfell_master_beaten", "rival_taken",
        });
        // Both flags are logged, because the expected target differs from the one after the fourth
        // hall.
        Detail("vijfde hal gewonnen: " + GameFlags.IsSet("cairnfell_master_beaten"));
        Detail("de ontvoering is geweest: " + GameFlags.IsSet("rival_taken"));
        yield return Arrive("cairnfell", "from_hall");
        StoryObjectiveData weg = RoomWalker.Objective();
        Meld("buiten wijst de aanwijzing naar Halla en niet naar de hal", weg != null && weg.targetName == "Roof-Sweeper Halla",
             weg == null ? "er is geen aanwijzing" : weg.label);
        yield return HetHotelIn("Whisp Hotel", "Door out to Cairnfell",
            "Story Objective: Ask Hotelier Maud about the two", "Roof-Sweeper Halla");
    }

    /// <summary>
    /// Remembers the outdoor room, walks to the building, and checks that the room changed and that
    /// the indoor objective has the expected label and does not name the hall. It then walks out
    /// through deurTerug and checks the outdoor objective's target and label.
    /// </summary>
    IEnumerator HetHotelIn(string gebouw, string deurTerug, string binnenPunt, string buitenDoel)
    {
        string buitenKamer = LevelLoader.Instance.CurrentRoomId;
        bool ok = false;
        // The callback stores whether the walk arrived; ok is reused for the walk back out.
        yield return WalkToNamed(gebouw, 0.3f, 90f, r => ok = r, false);
        Meld("het hotel is te bereiken vanaf waar je uit de hal komt", ok);
        if (!ok) yield break;
        yield return Settle();
        // Reaching the building is not enough: if the room id is unchanged, the door did not take
        // you inside.
        if (LevelLoader.Instance.CurrentRoomId == buitenKamer)
        {
            Meld("en je komt binnen", false, "hij staat nog in " + buitenKamer);
            yield break;
        }
        Say("binnen: " + Where());

        StoryObjectiveData opweg = Objective();
        Meld("binnen zegt de aanwijzing: " + binnenPunt, opweg != null && opweg.label == binnenPunt,
             opweg == null ? "er is geen aanwijzing" : opweg.label);
        // Het ging erover terug de hal in te gaan, die waar hij uit kwam.
        Meld("en hij stuurt je niet terug naar de hal", opweg != null && !NoemtDeHal(opweg.label),
             opweg == null ? "er is geen aanwijzing" : opweg.label);

        // The walk out gets 60 seconds, against 90 for the walk to the building.
        yield return WalkToNamed(deurTerug, 0.3f, 60f, r => ok = r, false);
        Meld("en je komt er weer uit", ok);
        if (!ok) yield break;
        yield return Settle();
        Say("weer buiten: " + Where());
        StoryObjectiveData terug = Objective();
        // On failure the label and target are both printed, joined by an arrow.
        Meld("buiten wijst de aanwijzing naar " + buitenDoel, terug != null && terug.targetName == buitenDoel,
             terug == null ? "er is geen aanwijzing" : terug.label + " -> " + terug.targetName);
        Meld("en ook buiten gaat het niet meer over de hal", terug != null && !NoemtDeHal(terug.label),
             terug == null ? "er is geen aanwijzing" : terug.label);
    }
}
