/*
 * Runs an automated walk for a blind player from Ponthy Bay through a fixed chain of mountain
 * rooms to Cairnfell, and then through a set of scenes there. It logs with Say and Detail what
 * such a player gets at each point: the current objective, its distance, the N-key target, audible
 * sound sources and beacons. Run is the only coroutine that sequences everything. It seeds flags
 * and inventory, moves room by room with Doorlopen, and then calls the scene checks in a fixed
 * order, because each check relies on the room and flags the previous one left behind. Messages
 * starting with "!!" report an expectation that did not hold. All state is shared through the
 * game's static objects (LevelLoader.Instance, GameFlags, GameplayInput, DialogueGate,
 * AccessibleMenu), which the run both reads and writes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Een blinde loopt van Ponthy Bay (de vierde hal ligt achter hem) door het berggebied tot
/// voorbij Cairnfell, en dan een heel stuk verder -- en moet bij elk punt precies deze vragen
/// beantwoorden, niet gissen:
///   (a) heb ik genoeg om verder te gaan;
///   (b) hoe ver is het restant, en in welke richting.
/// </summary>
public class MountainWalk : RoomWalker
{
    // Wie in een kamer eerst aangesproken wordt, voordat de aanwijzing gevolgd wordt.
    private static readonly string[] SpreekAan = { "Deepwarden Sarre", "Waymaker Toft" };

    /// <summary>
    /// Creates a fresh GameObject carrying this component; Unity then calls Start on it, which
    /// launches the whole run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("MountainWalk").AddComponent<MountainWalk>();
    }

    void Start()
    {
        // Run waits across many frames, so it has to run as a coroutine rather than as a plain
        // call.
        StartCoroutine(Run());
    }

    // ------------------------------------------------------------------

    // Tegen welk punt de N-toets draait.
    private static string NavTarget()
    {
        // Uses the first NavigationAssist found in the scene; a missing helper and a helper with
        // no target give different texts, so the log can tell the two apart.
        NavigationAssist nav = Object.FindObjectOfType<NavigationAssist>();
        if (nav == null) return "(er is geen navigatiehulp)";
        return nav.target != null ? nav.target.name : "NIETS";
    }

    // Alle bakens van deze kamer met hoe ver ze weg zijn.
    private static void Beacons()
    {
        // A null list and an empty list are both reported as LEEG.
        List<BeaconEntryData> beacons = LevelLoader.Instance.CurrentBeacons;
        if (beacons == null || beacons.Count == 0)
        {
            Detail("bakenlijst: LEEG");
            return;
        }
        Detail("bakenlijst (" + beacons.Count + "):");
        foreach (BeaconEntryData b in beacons)
        {
            // Each beacon's targetName is resolved in the current room; a name that does not
            // resolve is flagged and skipped, so one broken entry does not hide the rest of the
            // list.
            Transform t = LevelLoader.Instance.ResolveNamedTarget(b.targetName);
            if (t == null)
            {
                Detail("    !! " + b.label + " -- wijst naar '" + b.targetName + "' en dat staat hier niet");
                continue;
            }
            // Distance is the straight 3D distance from the player, rounded to whole meters.
            Detail("    " + b.label + ", " + Mathf.RoundToInt(Vector3.Distance(Player.position, t.position)) + " meter");
        }
    }

    // Alle klankbronnen die vanaf hier te horen zijn; is er geen, dan de dichtstbijzijnde.
    private static void Hoorbaar()
    {
        // Scans every IdleBeacon in the scene. Beacons without clips are skipped because they make
        // no sound. It tracks the nearest beacon whatever its range and separately collects those
        // within their own maxDistance. Example: a beacon 12 m away with maxDistance 20 is listed
        // as "(12m van 20)"; one 30 m away with maxDistance 20 is only a candidate for nearest.
        IdleBeacon[] alle = Object.FindObjectsOfType<IdleBeacon>();
        Transform t = Player;
        // Without a player there is no position to measure from, so the method logs nothing.
        if (t == null) return;
        List<string> binnen = new List<string>();
        string dichtste = null;
        float dichtbij = float.MaxValue;
        foreach (IdleBeacon b in alle)
        {
            if (b == null || b.clips == null || b.clips.Length == 0) continue;
            float d = Vector3.Distance(t.position, b.transform.position);
            if (d < dichtbij) { dichtbij = d; dichtste = b.name; }
            if (d <= b.maxDistance)
                binnen.Add(b.name + " (" + Mathf.RoundToInt(d) + "m van " + Mathf.RoundToInt(b.maxDistance) + ")");
        }
        // Only when no beacon is in range does it name the nearest one, as an error: at that spot
        // the player hears nothing.
        if (binnen.Count == 0)
        {
            Say("!! HIER IS NIETS TE HOREN. Het dichtstbijzijnde is " + dichtste +
                " op " + Mathf.RoundToInt(dichtbij) + " meter, en dat draagt niet tot hier.");
            return;
        }
        Detail("te horen vanaf hier (" + binnen.Count + "): " + string.Join(", ", binnen.ToArray()));
    }

    /// <summary>
    /// Takes a snapshot of where the player stands: room, current objective and how far away it is,
    /// N-key target, what can be heard, and the beacons. Doorlopen calls it on entering a room, and
    /// the scene checks call it after arriving somewhere.
    /// </summary>
    private void Opnemen()
    {
        Say("staat in " + Where());
        StoryObjectiveData o = Objective();
        if (o != null)
        {
            // The objective only carries a name, so it is resolved in the current room; a name
            // that does not resolve means the objective points at something that is not here.
            Transform t = LevelLoader.Instance.ResolveNamedTarget(o.targetName);
            if (t == null) Say("!! de aanwijzing wijst naar '" + o.targetName + "' en dat staat hier niet.");
            else Detail("dat is " + Mathf.RoundToInt(Vector3.Distance(Player.position, t.position)) + " meter hiervandaan");
        }
        else Say("!! GEEN AANWIJZING. Wie hier binnenkomt krijgt niet te horen waar hij heen moet.");
        Detail("de N-toets draait naar: " + NavTarget());
        Hoorbaar();
        Beacons();
    }

    /// <summary>
    /// Wraps WalkToNamed with the stop distance from Dichtbij, so doors are walked into at 0.4 m
    /// and other targets are approached to 2 m. The target is resolved once, before the walk
    /// starts.
    /// </summary>
    private IEnumerator LoopNaar(string named, float maxSeconds, System.Action<bool> done, bool quiet = false)
    {
        return WalkToNamed(named, Dichtbij(LevelLoader.Instance.ResolveNamedTarget(named)), maxSeconds, done, quiet);
    }

    /// <summary>
    /// Reports with "!!" instead of throwing when the name does not resolve or carries no
    /// IInteractable.
    /// </summary>
    private void Gebruik(string named)
    {
        Transform t = LevelLoader.Instance.ResolveNamedTarget(named);
        IInteractable i = t != null ? t.GetComponent<IInteractable>() : null;
        if (i == null) { Say("!! " + named + " is niet aan te raken."); return; }
        Say("-> gebruikt " + named);
        i.Interact();
    }

    // Zoekt een personage op zijn npcName onder de NPC's van deze kamer.
    private UnityEngine.Transform Person(string name)
    {
        // Linear search through the room's NPC list by npcName. Null entries are skipped, the
        // first match wins, and null means nobody of that name is here.
        foreach (UnityEngine.Transform t in LevelLoader.Instance.CurrentNpcs)
        {
            if (t == null) continue;
            NPC n = t.GetComponent<NPC>();
            if (n != null && n.npcName == name) return t;
        }
        return null;
    }

    /// <summary>
    /// Talks to a named NPC and waits until the resulting scene or dialogue is over, then logs the
    /// new objective.
    /// </summary>
    private System.Collections.IEnumerator SpeakTo(string name)
    {
        Transform t = Person(name);
        if (t == null) yield break;
        NPC n = t.GetComponent<NPC>();
        if (n == null) yield break;
        Say("-> spreekt " + name + " aan");
        n.Interact();
        // One frame passes after Interact so that a cutscene or speech flag can be raised before
        // the wait loop checks it; otherwise the loop could exit at once.
        yield return null;
        float waited = 0f;
        // The wait is capped at 60 seconds, summed from Time.deltaTime.
        while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && waited < 60f) { waited += Time.deltaTime; yield return null; }
        yield return Settle();
        Objective();
    }

    // Tot hoe dicht de rondgang naar een punt loopt: tot in een deur, en anders op twee meter.
    private static float Dichtbij(Transform target)
    {
        // A target that cannot be resolved gets the door distance of 0.4 m.
        if (target == null) return 0.4f;
        return target.GetComponent<Door>() != null ? 0.4f : 2f;
    }

    /// <summary>
    /// Handles one room. It remembers the room id, takes a snapshot, talks to each SpreekAan NPC
    /// present, and then follows objectives for up to six rounds. It calls done(true) as soon as
    /// the room id changes, and done(false) on any failure, after which it stops.
    /// </summary>
    private IEnumerator Doorlopen(float maxSeconds, System.Action<bool> done)
    {
        string vanaf = LevelLoader.Instance.CurrentRoomId;
        Opnemen();
        foreach (string wie in SpreekAan)
        {
            // People from SpreekAan who are not in this room are simply skipped.
            if (Person(wie) == null) continue;
            bool bij = false;
            // Walks to within 2.5 m of the NPC, with a 60-second limit.
            yield return WalkToNamed(wie, 2.5f, 60f, r => { bij = r; });
            if (!bij) { Say("!! " + wie + " staat hier maar is niet te bereiken."); continue; }
            yield return SpeakTo(wie);
        }
        // Each round ends in one of three ways: the room is left, the check fails, or the
        // objective moves on. Six rounds without leaving the room count as stuck.
        for (int ronde = 0; ronde < 6; ronde++)
        {
            StoryObjectiveData objective = LevelLoader.Instance.GetCurrentStoryObjective();
            // No objective while still in the room means the player has nothing left to follow.
            if (objective == null)
            {
                Say("!! de aanwijzing zegt niets meer en de kamer is niet verlaten.");
                done(false);
                yield break;
            }
            // Ligt het doel ver weg, dan eerst halverwege stoppen en luisteren.
            Transform naarDoel = LevelLoader.Instance.ResolveNamedTarget(objective.targetName);
            // For targets more than 40 m away, it first walks to the midpoint and logs what can be
            // heard there. Example: a target 60 m off gives a stop about 30 m along. Failing to
            // reach the midpoint does not stop the round.
            if (naarDoel != null && Vector3.Distance(Player.position, naarDoel.position) > 40f)
            {
                Vector3 halverwege = Vector3.Lerp(Player.position, naarDoel.position, 0.5f);
                bool tot = false;
                yield return WalkTo(halverwege, 2f, maxSeconds, r => { tot = r; });
                if (tot) { Say("halverwege, op " + Where() + ":"); Hoorbaar(); }
            }
            bool ok = false;
            // The target is resolved again because the midpoint walk may have changed what is
            // loaded nearby.
            yield return WalkToNamed(objective.targetName, Dichtbij(LevelLoader.Instance.ResolveNamedTarget(objective.targetName)), maxSeconds,
                r => { ok = r; });
            // Settle runs before the room check so that a door transition has finished.
            yield return Settle();
            // The room change is checked before ok: walking into a door can leave the room even
            // when the walk itself reports failure, and leaving counts as success.
            if (LevelLoader.Instance.CurrentRoomId != vanaf) { done(true); yield break; }
            if (!ok)
            {
                Say("!! kwam niet bij '" + objective.targetName + "'.");
                done(false);
                yield break;
            }
            // Reaching the target is not always enough; if it is interactable, it is used, and the
            // code waits for any scene or speech just as in SpeakTo.
            Transform naar = LevelLoader.Instance.ResolveNamedTarget(objective.targetName);
            IInteractable i = naar != null ? naar.GetComponent<IInteractable>() : null;
            if (i != null)
            {
                Say("-> spreekt " + objective.targetName + " aan");
                i.Interact();
                yield return null;
                float waited = 0f;
                while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && waited < 60f) { waited += Time.deltaTime; yield return null; }
                yield return Settle();
            }
            // Reference equality: if the same objective object is still current after arriving and
            // interacting, the story did not advance and the player would be stuck.
            if (LevelLoader.Instance.GetCurrentStoryObjective() == objective)
            {
                Say("!! de aanwijzing blijft op '" + objective.label + "' staan terwijl hij daar al is. Zo komt een speler nooit verder.");
                done(false);
                yield break;
            }
            // Logs the new objective before the next round follows it.
            Objective();
        }
        // Reached only after six rounds in which the room never changed.
        Say("!! zes aanwijzingen in dezelfde kamer en nog steeds niet weg.");
        done(false);
    }

    // ------------------------------------------------------------------

    private IEnumerator Run()
    {
        // Waits one frame before touching LevelLoader and the flags, so the rest of the scene has
        // run its first frame.
        yield return null;

        Chapter("Waar dit begint");
        // Seeds the state of a player who has finished everything up to and including the fourth
        // hall, so the run can start directly in this region.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        foreach (string flag in new[] { "chose_starter", "visited_hedzar_hospital",
            "visited_polino_hospital", "visited_rupon_hospital", "visited_whisker_hospital", "seen_ponthy_bay",
            "visited_ponthy_hotel", "rested_ponthy_hotel", "visited_ponthy_hall", "ponthy_master_beaten" })
            GameFlags.Set(flag);
        // The Heliwatch is given both as a flag and as an item in the inventory; DeHeliwatch needs
        // it later.
        GameFlags.Set("heliwatch_given");
        PlayerInventory.Add(Heliwatch.NewItem());
        Detail("vierde hal gewonnen: " + GameFlags.IsSet("ponthy_master_beaten"));
        Detail("Heliwatch in de tas: " + Heliwatch.InPocket);
        Detail("van dit gebied staat nog niets om -- dat is wat er nagelopen wordt");

        Chapter("Ponthy Bay, en de weg de heuvel op");
        // Puts the player in ponthy_bay at the from_hall entry; from here on, movement happens
        // only by walking.
        yield return Arrive("ponthy_bay", "from_hall");
        Opnemen();
        bool verder = false;
        // The result of this walk is not read; the room check at the top of the next loop decides
        // whether the chain holds.
        yield return WalkToNamed("The hill road up out of town", 0.4f, 120f, r => { verder = r; });
        yield return Settle();
        Say("staat nu in " + Where());

        // The rooms must follow each other in exactly this order. The player has to be in each one
        // on entering; if not, the run breaks out, because every later room depends on walking
        // through the one before.
        foreach (string kamer in new[]
        {
            "ponthy_hills", "marrowdeep_1", "marrowdeep_2", "marrowdeep_3",
            "mountain_pass"
        })
        {
            Chapter(kamer);
            if (LevelLoader.Instance.CurrentRoomId != kamer)
            {
                Say("!! hij staat in " + LevelLoader.Instance.CurrentRoomId + " en niet in " + kamer +
                    ". De keten is hier gebroken; de rest van de rondgang zegt niets meer.");
                break;
            }
            // Allows 150 seconds per walk inside Doorlopen.
            yield return Doorlopen(150f, r => { verder = r; });
            if (!verder) { Say("!! HIER LOOPT HET VAST: " + kamer); break; }
            Say("door naar " + Where());
        }

        Chapter("Cairnfell");
        // If the walk did not end in Cairnfell, Arrive teleports the player there so the remaining
        // chapters can still be checked.
        if (LevelLoader.Instance.CurrentRoomId != "cairnfell")
        {
            Say("!! niet in Cairnfell aangekomen, maar in " + LevelLoader.Instance.CurrentRoomId + ".");
            yield return Arrive("cairnfell", "from_pass");
            Say("(er is heen gesprongen om de rest toch na te lopen)");
        }
        Opnemen();

        Chapter("De hal, voordat het mag");
        // The hall is tried before resting and before the rival, while it is expected to stay
        // closed.
        yield return DeHalZitDicht();

        Chapter("Het hotel: rusten, en de rivaal");
        yield return WalkToNamed("Whisp Hotel", 0.3f, 90f, r => { verder = r; });
        yield return Settle();
        Say("binnen: " + Where());
        Opnemen();
        // The bed is only used if the walk to it succeeded.
        yield return LoopNaar("Hotel Bed", 60f, r => { verder = r; });
        if (verder) Gebruik("Hotel Bed");
        // Resting may start a scene; it waits at most 20 seconds, and WachtOpScene returns early
        // when a menu opens, which DeRivaal relies on.
        yield return WachtOpScene(20f);
        Say("gerust: " + GameFlags.IsSet("rested_cairnfell_hotel"));
        Objective();
        yield return DeRivaal();

        Chapter("De tournament hall, en het ijs");
        // After the rival the player may still be inside the hotel, so it walks out first; if that
        // fails, Arrive from_hotel places them in Cairnfell anyway.
        if (LevelLoader.Instance.CurrentRoomId != "cairnfell")
        {
            yield return LoopNaar("Door out to Cairnfell", 60f, r => { verder = r; });
            yield return Settle();
            Say("weer buiten: " + Where());
            if (LevelLoader.Instance.CurrentRoomId != "cairnfell")
            {
                Say("!! kwam het hotel niet uit.");
                yield return Arrive("cairnfell", "from_hotel");
            }
        }
        // These two are marked beaten without a fight, matching the note in IJs that the two by
        // the door are skipped.
        GameFlags.Set("cairn_orsa_beaten");
        GameFlags.Set("cairn_brin_beaten");
        yield return WalkToNamed("Tournament Hall", 0.3f, 90f, r => { verder = r; });
        yield return Settle();
        Say("binnen: " + Where());
        Opnemen();
        yield return IJs();

        Chapter("Wat er op straat gebeurt als je de hal uit komt");
        // DeOntvoering starts inside the tournament hall and walks out through its door, so it has
        // to follow IJs.
        yield return DeOntvoering();

        Chapter("Rondvragen in het stadje");
        yield return Rondvragen();

        Chapter("En staat Cairnfell in de Heliwatch");
        // DeHeliwatch teleports away to mountain_pass, so it comes after everything that has to
        // happen in the town.
        yield return DeHeliwatch();

        Chapter("Een Vessel naar de Whisp van een trainer");
        yield return DeTasInEenGevecht();

        Say("");
        Say("=================================================================");
        Say("EINDE VAN DE RONDGANG");
        Say("=================================================================");
        // The value from Uitslag becomes the process exit code.
        int code = Uitslag("DE BERGEN");
        GameSession.IsActive = false;
        // One frame passes after the session is marked inactive, before the application quits.
        yield return null;
        Application.Quit(code);
    }

    // Wacht tot een scène of gesprek uit is, met een plafond; gaat er een menu open, dan meteen terug.
    private System.Collections.IEnumerator WachtOpScene(float hoogstens)
    {
        float gewacht = 0f;
        while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && gewacht < hoogstens)
        {
            if (AccessibleMenu.IsOpen) yield break;
            gewacht += Time.deltaTime;
            yield return null;
        }
        yield return Settle();
    }

    /// <summary>
    /// After resting, the rival should open a choice menu by himself; the code polls up to 30
    /// seconds for it, lists the options, declines, then checks the flag and the after-fight
    /// conversation.
    /// </summary>
    private System.Collections.IEnumerator DeRivaal()
    {
        float gewacht = 0f;
        while (!AccessibleMenu.IsOpen && gewacht < 30f) { gewacht += Time.deltaTime; yield return null; }
        if (!AccessibleMenu.IsOpen) { Say("!! de rivaal heeft na dertig seconden niets gevraagd, terwijl er gerust is."); yield break; }
        Say("hij vraagt het na " + gewacht.ToString("0.0") + " seconden, uit zichzelf. Hij biedt aan:");
        foreach (string a in AccessibleMenu.OpenOptions) Detail(a);
        Say("-> \"No, not right now\"");
        // The label goes through Taal.Tekst, so the choice matches the option in the active
        // language.
        AccessibleMenu.Choose(Taal.Tekst("No, not right now"));
        yield return WachtOpScene(30f);
        Say("afgeslagen. Het spel loopt door: " + (GameplayInput.CutscenePlaying ? "NEE, het staat stil" : "ja"));
        // After refusing, the flag is expected to stay false, because the rival stays available.
        Say("rival_cairnfell_done staat op: " + GameFlags.IsSet("rival_cairnfell_done") + " (hoort NIET om te staan na weigeren -- hij blijft er)");
        Objective();
        yield return NaHetGevecht();
    }

    /// <summary>
    /// Sets rival_cairnfell_done directly to stand for a finished fight, then checks that talking
    /// to the rival still produces speech.
    /// </summary>
    private System.Collections.IEnumerator NaHetGevecht()
    {
        Say("");
        Say("en dan de kant die stil was: hem aanspreken NA het gevecht.");
        GameFlags.Set("rival_cairnfell_done");
        yield return Settle();
        Transform rival = Person("Your Rival");
        if (rival == null)
        {
            Say("!! hij staat er niet meer. Hij hoort bij de kachel te blijven zitten.");
            yield break;
        }
        // If the RivalCairnfellHotel component is still present, the scene is still attached, and
        // talking would run into it again.
        if (rival.GetComponent<RivalCairnfellHotel>() != null)
            Say("!! de scene staat er nog op, dus aanspreken komt weer bij een gesloten deur uit.");
        yield return LoopNaar("Your Rival", 60f, r => { });
        Gebruik("Your Rival");
        yield return null;
        float gewacht = 0f;
        while (DialogueGate.IsSpeaking && gewacht < 60f) { gewacht += Time.deltaTime; yield return null; }
        // More than 0.5 seconds of speech counts as an answer; for example, a loop that ends after
        // 0.3 seconds is treated as silence.
        Say(gewacht > 0.5f ? "hij antwoordt, en het duurt " + gewacht.ToString("0.0") + " seconden." : "!! er kwam niets. Dat is precies de stilte die gemeld werd.");
        yield return Settle();
    }

    /// <summary>
    /// Marks the fifth hall as won, walks out to the street, and checks whether a scene starts by
    /// itself within 15 seconds.
    /// </summary>
    private System.Collections.IEnumerator DeOntvoering()
    {
        GameFlags.Set("cairnfell_master_beaten");
        Say("de vijfde hal staat als gewonnen genoteerd; het gevecht zelf is hier niet de vraag.");
        yield return LoopNaar("Door out to Cairnfell", 90f, r => { });
        yield return Settle();
        Say("de hal uit: " + Where());
        if (LevelLoader.Instance.CurrentRoomId != "cairnfell") { Say("!! kwam de hal niet uit, dus de scene kan niet beginnen."); yield break; }
        float gewacht = 0f;
        while (!GameplayInput.CutscenePlaying && gewacht < 15f) { gewacht += Time.deltaTime; yield return null; }
        if (!GameplayInput.CutscenePlaying) { Say("!! er begint niets. Na de vijfde hal hoort de straat een scene te spelen."); yield break; }
        Say("begint na " + gewacht.ToString("0.0") + " seconden, uit zichzelf.");
        float duur = 0f;
        // Once the scene has started, it waits up to 300 seconds for both the cutscene and the
        // speech to end, and logs the duration.
        while ((GameplayInput.CutscenePlaying || DialogueGate.IsSpeaking) && duur < 300f) { duur += Time.deltaTime; yield return null; }
        Say("de scene duurde " + duur.ToString("0") + " seconden.");
        Say("rival_taken staat op: " + GameFlags.IsSet("rival_taken"));
        // Each of these three should no longer resolve on the square once the scene is over.
        foreach (string wie in new[] { "Business Man", "Business Woman", "Your Rival" })
            Say(LevelLoader.Instance.ResolveNamedTarget(wie) == null ? wie + " is weg van het plein, zoals het hoort." : "!! " + wie + " staat er nog, tien seconden na de auto.");
        if (!GameFlags.IsSet("rival_taken")) Say("!! de vlag staat niet om, dus de scene is niet afgelopen.");
        Objective();
    }

    /// <summary>
    /// Tests the Heliwatch flight back to Cairnfell from mountain_pass, after logging the two hotel
    /// flags.
    /// </summary>
    private System.Collections.IEnumerator DeHeliwatch()
    {
        Detail("in het hotel van Cairnfell geweest: " + GameFlags.IsSet("visited_cairnfell_hotel"));
        Detail("er ook geslapen: " + GameFlags.IsSet("rested_cairnfell_hotel"));
        yield return Arrive("mountain_pass", "from_cairnfell");
        Heliwatch.Open();
        yield return null;
        // One frame after Open, a menu must be up; otherwise there is nothing to read.
        if (!AccessibleMenu.IsOpen) { Say("!! de Heliwatch gaf geen lijstje."); yield break; }
        List<string> keuzes = new List<string>(AccessibleMenu.OpenOptions);
        Say("de Heliwatch biedt aan:");
        foreach (string k in keuzes) Detail(k);
        bool cairnfell = keuzes.Contains("Cairnfell");
        Say(cairnfell ? "Cairnfell staat erin, zoals het hoort." : "!! Cairnfell staat er NIET in, terwijl het hotel gezien is.");
        // When Cairnfell is missing, "Never mind" is chosen so that no menu is left open.
        if (!cairnfell) { AccessibleMenu.Choose(Taal.Tekst("Never mind")); yield break; }
        Say("-> kiest Cairnfell");
        AccessibleMenu.Choose("Cairnfell");
        // Waits eight frames for the flight and the room load before measuring.
        for (int i = 0; i < 8; i++) yield return null;
        Say("neergekomen: " + Where());
        Transform hotel = LevelLoader.Instance.ResolveNamedTarget("Whisp Hotel");
        if (hotel == null) { Say("!! er staat hier geen hotel om bij neer te komen."); yield break; }
        // Uses horizontal distance only; landing within 6 m of the hotel counts as at the door.
        float afstand = Vlak(Player.position, hotel.position);
        Say(afstand <= 6f
            ? "en dat is " + afstand.ToString("0.0") + " meter van de deur van het hotel."
            : "!! neergekomen op " + afstand.ToString("0.0") + " meter van het hotel; dat is niet bij de deur.");
        Opnemen();
    }

    /// <summary>
    /// The walk runs quietly and its result is not used; success means the room id did not become
    /// the tournament hall.
    /// </summary>
    private System.Collections.IEnumerator DeHalZitDicht()
    {
        Detail("gerust: " + GameFlags.IsSet("rested_cairnfell_hotel") + ", rivaal gedaan: " + GameFlags.IsSet("rival_cairnfell_done"));
        Objective();
        bool binnen = false;
        yield return LoopNaar("Tournament Hall", 90f, r => { binnen = r; }, true);
        yield return Settle();
        if (LevelLoader.Instance.CurrentRoomId == "cairnfell_tournament_hall")
        {
            Say("!! de hal ging gewoon open. Dit is precies wat er niet moet kunnen.");
            yield break;
        }
        Say("de hal blijft dicht, zoals het hoort.");
        Say("en de aanwijzing stuurt je ondertussen naar:");
        Objective();
    }

    /// <summary>
    /// Halla comes first, then four triples: the house name on the street, the person inside, and
    /// the flag that talking to them sets. For each triple it checks that the objective points to
    /// the house on the street, to the person inside, and to "Door out to Cairnfell" afterwards.
    /// </summary>
    private System.Collections.IEnumerator Rondvragen()
    {
        StoryObjectiveData start = Objective();
        yield return LoopNaar("Roof-Sweeper Halla", 90f, r => { });
        Gebruik("Roof-Sweeper Halla");
        yield return WachtOpRegel(60f);
        Say("cairn_asked_halla staat op: " + GameFlags.IsSet("cairn_asked_halla"));
        start = Objective();
        // If the objective already points to the south road after Halla, the other four are not
        // required to move on.
        if (start != null && start.targetName == "The road south back to the pass")
            Say("!! na Halla wijst de aanwijzing al naar de weg zuid: de vier anderen zijn geen schakel.");

        // The count starts at 1 when Halla's flag is set, so at most 5 can be reached.
        int gehoord = GameFlags.IsSet("cairn_asked_halla") ? 1 : 0;
        foreach (string[] wie in new[]
        {
            new[] { "Nol's House", "Nol, Waiting for the Thaw", "cairn_asked_nol" },
            new[] { "Kestrin's House", "Kestrin the Ice Cutter", "cairn_asked_kestrin" },
            new[] { "Amble's House", "Amble and the Three Dogs", "cairn_asked_amble" },
            new[] { "Whisp Hotel", "Hotelier Maud", "cairn_asked_maud" },
        })
        {
            Say("");
            Say("-- " + wie[1]);
            StoryObjectiveData doel = Objective();
            if (doel == null || doel.targetName != wie[0])
                Say("!! op straat wijst de aanwijzing naar " + (doel == null ? "niets" : doel.targetName) + " en niet naar " + wie[0] + ".");
            bool binnen = false;
            yield return LoopNaar(wie[0], 90f, r => { binnen = r; });
            yield return Settle();
            // Still being in cairnfell means the door did not take the player inside; that
            // resident is skipped and not counted.
            if (LevelLoader.Instance.CurrentRoomId == "cairnfell") { Say("!! kwam " + wie[0] + " niet binnen."); continue; }
            doel = Objective();
            if (doel == null || doel.targetName != wie[1])
                Say("!! binnen wijst de aanwijzing naar " + (doel == null ? "niets" : doel.targetName) + " en niet naar " + wie[1] + ".");
            yield return LoopNaar(wie[1], 60f, r => { });
            Gebruik(wie[1]);
            yield return WachtOpRegel(60f);
            if (GameFlags.IsSet(wie[2])) gehoord++;
            else Say("!! " + wie[1] + " is gesproken en " + wie[2] + " staat niet.");
            doel = Objective();
            if (doel == null || doel.targetName != "Door out to Cairnfell")
                Say("!! na het gesprek wijst de kamer naar " + (doel == null ? "niets" : doel.targetName) + " en niet naar de deur.");
            yield return LoopNaar("Door out to Cairnfell", 60f, r => { });
            yield return Settle();
        }
        Say("");
        Say("aanwijzingen gehoord: " + gehoord + " van 5.");
        if (gehoord < 5) Say("!! niet alle vijf de bewoners waren aan te spreken.");
        StoryObjectiveData einde = Objective();
        // The final objective is checked in order: the target first, then whether the label
        // contains "underground", then "Heliwatch". Only the first check that fails is reported.
        if (einde == null || einde.targetName != "The road south back to the pass")
            Say("!! na alle vijf wijst de straat naar " + (einde == null ? "niets" : einde.targetName) + " en niet naar de weg zuid.");
        else if (!einde.label.Contains("underground"))
            Say("!! de weg zuid wordt gewezen zonder te zeggen wat de vijf samen opleverden: " + einde.label);
        else if (!einde.label.Contains("Heliwatch"))
            Say("!! de zin noemt de Heliwatch niet; wie dit leest loopt zes kamers terug om in Ponthy Bay alsnog te vliegen: " + einde.label);
    }

    /// <summary>
    /// The first frame lets the speech start; a wait of 0.5 seconds or less is treated as no reply.
    /// </summary>
    private System.Collections.IEnumerator WachtOpRegel(float hoogstens)
    {
        yield return null;
        float gewacht = 0f;
        while (DialogueGate.IsSpeaking && gewacht < hoogstens) { gewacht += Time.deltaTime; yield return null; }
        if (gewacht <= 0.5f) Say("!! er kwam niets terug.");
        yield return Settle();
    }

    // Wat er gebeurt als je in een gevecht tegen een trainer een Vessel uit de tas kiest.
    private System.Collections.IEnumerator DeTasInEenGevecht()
    {
        if (!PlayerParty.HasHealthyMember) { Say("!! niemand om mee te vechten."); yield break; }
        // The item is only added when the category is empty, so an existing stock is left as it
        // is.
        if (ItemListing.InCategory("Vessels").Count == 0)
            PlayerInventory.Add(new ItemData { name = "Vessel", category = "Vessels", description = "Thrown at a weakened wild Whisp to catch it." });
        Detail("Vessels in de tas: " + ItemListing.InCategory("Vessels").Count);
        WhispInstance wild = WhispInstance.Create("Rimepelt", 20);
        if (wild == null) { Say("!! geen tegenstander te maken."); yield break; }
        bool klaar = false;
        // The battle callback only sets klaar; the check itself works through AccessibleMenu.
        BattleScreen.Begin(
            new List<WhispInstance>(PlayerParty.Members), new List<WhispInstance> { wild },
            "Test Trainer", "Test Trainer sent out " + wild.DisplayName + "!", _ => { klaar = true; }, false);
        float gewacht = 0f;
        // Polls up to 60 seconds for the battle to offer its first menu.
        while (!AccessibleMenu.IsOpen && gewacht < 60f) { gewacht += Time.deltaTime; yield return null; }
        if (!AccessibleMenu.IsOpen) { Say("!! het gevecht kwam niet tot een keuze."); yield break; }
        Say("het gevecht staat, en vraagt: " + string.Join(", ", new List<string>(AccessibleMenu.OpenOptions).ToArray()));
        yield return Kies("Bag");
        yield return Kies("Vessels");
        List<string> inDeTas = new List<string>(AccessibleMenu.OpenOptions);
        Say("in de categorie Vessels: " + string.Join(", ", inDeTas.ToArray()));
        string keuze = inDeTas[0];
        Say("-> kiest " + keuze + ", en dat kan niet tegen een trainer");
        AccessibleMenu.Choose(keuze);
        yield return null;
        if (!AccessibleMenu.IsOpen)
        {
            Say("!! er staat geen enkel menu meer. Dit is precies de melding: je hangt.");
            yield break;
        }
        List<string> opnieuw = new List<string>(AccessibleMenu.OpenOptions);
        // "Same list" means the same count and the same first entry.
        Say(opnieuw.Count == inDeTas.Count && opnieuw[0] == inDeTas[0]
            ? "de lijst staat er weer, en het is dezelfde categorie."
            : "!! er staat wel een menu, maar niet de categorie waar je was.");
        Say("(het gevecht wordt hier niet uitgespeeld; het ging om de tas)");
        klaar = true;
    }

    /// <summary>
    /// Tries the translated label first and falls back to the raw label when Choose returns false;
    /// two frames pass so the next menu can build.
    /// </summary>
    private System.Collections.IEnumerator Kies(string label)
    {
        if (!AccessibleMenu.IsOpen) { Say("!! geen menu om '" + label + "' in te kiezen."); yield break; }
        Say("-> kiest " + label);
        if (!AccessibleMenu.Choose(Taal.Tekst(label))) AccessibleMenu.Choose(label);
        yield return null;
        yield return null;
    }

    // Alle ijsbanen van deze zaal met plek, grootte en bestemming.
    private static void Banen()
    {
        // Lists every DriftLane with its area corner (x,z), width, depth, direction and
        // destination. The name is left-aligned in 24 characters, and the numbers are 5 wide with
        // one decimal.
        DriftLane[] banen = Object.FindObjectsOfType<DriftLane>();
        if (banen.Length == 0) { Say("!! er ligt geen ijs in deze zaal."); return; }
        Detail("banen (" + banen.Length + "):");
        foreach (DriftLane b in banen)
            Detail(string.Format("    {0,-24} van ({1,5:0.0},{2,5:0.0}) {3,5:0.0} bij {4,5:0.0}  -> {5} naar ({6:0.0},{7:0.0}) = {8}",
                b.name, b.area.x, b.area.z, b.width, b.depth, b.direction, b.destination.x, b.destination.z, b.destinationName));
    }

    /// <summary>
    /// Lists the lanes, locates the master, talks to the steward, waits up to 20 seconds for any
    /// leftover cutscene, checks that the lanes go silent, and then crosses the ice.
    /// </summary>
    private IEnumerator IJs()
    {
        Banen();
        Transform master = LevelLoader.Instance.ResolveNamedTarget("Tournament Master Polomorpheus");
        if (master == null) { Say("!! Polomorpheus staat niet in deze zaal."); yield break; }
        Say("Polomorpheus staat op (" + master.position.x.ToString("0.0") + ", " + master.position.z.ToString("0.0") + "), " +
            Mathf.RoundToInt(Vector3.Distance(Player.position, master.position)) + " meter van de deur.");
        Detail("de twee bij de deur zijn overgeslagen -- die zijn niet de puzzel");
        Objective();
        yield return DeHalbeheerder();
        float wachten = 0f;
        // Waiting for leftover cutscenes first matters because both ZwijgtHetIjs and Oversteken
        // read CutscenePlaying.
        while (GameplayInput.CutscenePlaying && wachten < 20f) { wachten += Time.deltaTime; yield return null; }
        if (wachten > 0.5f) Detail("er stond nog iets te spelen; " + wachten.ToString("0.0") + " seconden gewacht");
        yield return ZwijgtHetIjs();
        yield return Oversteken(master);
    }

    /// <summary>
    /// Checks that the objective points to the steward, talks to her, and checks that it then
    /// points across the ice to the master.
    /// </summary>
    private IEnumerator DeHalbeheerder()
    {
        StoryObjectiveData o = LevelLoader.Instance.GetCurrentStoryObjective();
        Say(o != null && o.targetName == "Hall Steward Isolde"
            ? "na de twee bij de deur wijst het spel naar Hall Steward Isolde."
            : "!! na de twee bij de deur wijst het spel niet naar de halbeheerder maar naar " + (o == null ? "niets" : o.targetName) + ".");
        Transform haal = LevelLoader.Instance.ResolveNamedTarget("Hall Steward Isolde");
        NPC steward = haal != null ? haal.GetComponent<NPC>() : null;
        if (steward == null) { Say("!! Hall Steward Isolde staat niet in deze zaal."); yield break; }
        steward.Interact();
        // Half a second passes after Interact so that the blocking, speech or battle state can be
        // raised.
        yield return new WaitForSeconds(0.5f);
        float gewacht = 0f;
        // Waits while input is blocked, speech is playing or a battle runs, with a 180-second
        // limit; a menu opening ends the wait early.
        while (!AccessibleMenu.IsOpen && gewacht < 180f && (GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle)) { gewacht += Time.deltaTime; yield return null; }
        // Success needs the flag set and no battle still running.
        Say(GameFlags.IsSet("met_cairn_steward") && !BattleScreen.InBattle
            ? "ze legt de zaal uit (" + gewacht.ToString("0.0") + " seconden)."
            : "!! de halbeheerder is aangesproken en met_cairn_steward staat niet.");
        o = LevelLoader.Instance.GetCurrentStoryObjective();
        Say(o != null && o.targetName == "Tournament Master Polomorpheus"
            ? "en daarna wijst het spel het ijs over, naar Polomorpheus."
            : "!! na de halbeheerder wijst het spel naar " + (o == null ? "niets" : o.targetName) + ".");
    }

    // Of de ijsbanen zwijgen zolang er iets speelt.
    private IEnumerator ZwijgtHetIjs()
    {
        yield return null;
        // The baseline count of looping lane sounds, taken while nothing is playing.
        Say("banen die ruisen terwijl er niets speelt: " + RuisendeBanen() + " van " + Object.FindObjectsOfType<DriftLane>().Length);
        // Forces the "something is playing" state for two frames, as a battle would, to check that
        // the lanes fall silent. It must be set back two frames later: Oversteken counts every
        // CutscenePlaying spell as an ice ride.
        GameplayInput.CutscenePlaying = true;
        yield return null;
        yield return null;
        // Two frames have passed since the flag was set, so the lanes have had time to react.
        int gedempt = RuisendeBanen();
        Say(gedempt == 0
            ? "en terwijl er iets speelt (zoals een gevecht): 0. Stil, zoals het hoort."
            : "!! terwijl er iets speelt ruisen er nog " + gedempt + " banen door.");
        GameplayInput.CutscenePlaying = false;
        yield return null;
        yield return null;
        // The count after the flag is cleared should match the baseline from before.
        Say("en daarna weer: " + RuisendeBanen());
    }

    /// <summary>
    /// Counts AudioSources on each lane and its children that are both playing and looping;
    /// one-shot sounds do not count.
    /// </summary>
    private static int RuisendeBanen()
    {
        int n = 0;
        foreach (DriftLane d in Object.FindObjectsOfType<DriftLane>())
            foreach (AudioSource a in d.GetComponentsInChildren<AudioSource>())
                if (a.isPlaying && a.loop) n++;
        return n;
    }

    // Afstand in het vlak, zonder de hoogte.
    private static float Vlak(Vector3 a, Vector3 b)
    {
        // Vector3 is a struct, so a and b are copies and zeroing y leaves the caller's values
        // untouched. Example: (0,5,0) and (3,0,4) give 5.
        a.y = b.y = 0f;
        return Vector3.Distance(a, b);
    }

    // De blinde loopt recht op de master af; elke keer dat het ijs hem meeneemt, telt als een rit.
    private IEnumerator Oversteken(Transform master)
    {
        // Each pass either stops when within 2.8 m of the master, records a ride while a cutscene
        // plays, or steps straight toward the master. One 90-second budget counts both walking and
        // riding time.
        Transform speler = Player;
        CharacterController cc = speler.GetComponent<CharacterController>();
        int ritten = 0;
        float verstreken = 0f;
        // laatst holds the player's position from the last walking frame, so a ride's starting
        // point is where the player stood just before the ice took over.
        Vector3 laatst = speler.position;
        while (verstreken < 90f)
        {
            if (Vlak(speler.position, master.position) <= 2.8f)
            {
                Say("BIJ DE MASTER, na " + ritten + " ritjes over het ijs, op " +
                    Vlak(speler.position, master.position).ToString("0.0") + " meter. Dat is binnen handbereik.");
                yield break;
            }
            if (GameplayInput.CutscenePlaying)
            {
                // The whole cutscene counts as one ride; afterwards the new position and the
                // remaining distance are logged, together with what can be heard.
                Vector3 vertrek = laatst;
                while (GameplayInput.CutscenePlaying && verstreken < 90f) { verstreken += Time.deltaTime; yield return null; }
                Say("rit " + (++ritten) + ": van (" + vertrek.x.ToString("0.0") + "," + vertrek.z.ToString("0.0") + ") naar (" +
                    speler.position.x.ToString("0.0") + "," + speler.position.z.ToString("0.0") + "), nog " +
                    Vlak(speler.position, master.position).ToString("0.0") + " meter tot de master");
                Hoorbaar();
                laatst = speler.position;
                // A 0.4-second pause after each ride before walking resumes.
                yield return new WaitForSeconds(0.4f);
            }
            else
            {
                Vector3 naar = master.position - speler.position;
                naar.y = 0f;
                // Moves at 4 units per second horizontally and pushes down at 6 units per second
                // so the CharacterController keeps pressing onto the floor. At 60 frames per
                // second that is about 0.07 m forward per frame.
                cc.Move((naar.normalized * 4f + Vector3.down * 6f) * Time.deltaTime);
                laatst = speler.position;
                verstreken += Time.deltaTime;
                yield return null;
                // The ride limit is only checked in the walking branch, after at least one step
                // following the fifteenth ride.
                if (ritten > 14)
                {
                    Say("!! meer dan veertien ritjes en nog niet bij de master. De zaal draait rond.");
                    yield break;
                }
            }
        }
        // Reached only when the 90 seconds run out before the player gets within 2.8 m.
        Say("!! negentig seconden op het ijs en niet bij de master gekomen. Nog " +
            Vlak(speler.position, master.position).ToString("0.0") + " meter.");
    }
}
