using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Loopt het kampioenstoernooi van het begin tot het eind.
//
// Er is een speler met acht stempels, en hij loopt. Het strand, de poort,
// de voorbereidingskamer, het bed, de deuren, de ronde, de muur van geluid,
// de weg naar buiten, de finale en de kroning, en de muziek die daarna weer
// aangaat. Alles aangeraakt of beantwoord, net als een echte speler.
public class ChampionshipWalk : MonoBehaviour
{
    const string Beach  = "sunlaid_beach";
    const string Hall   = "championship_hall";
    const string OpenFlag = "championship_open";

    int goed, fout;

    public static void Begin()
    {
        new GameObject("ChampionshipWalk").AddComponent<ChampionshipWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    static void Zeg(string r) { Debug.Log(r); }

    // Wie van de hele tabel in deze kamer staat.
    static List<string> WachtersInDeKamer()
    {
        List<string> wie = new List<string>();
        // An entrant counts as present only if its name resolves in the current room.
        foreach (var entrant in Championship.All)
            if (Ding(entrant.name) != null) wie.Add(entrant.name);
        return wie;
    }

    // De naam van het klankje dat op de arenadeuren zit, en waar het afspeelt.
    static string DeurGeluid()
    {
        // Any missing piece gives null, and only the first clip is read.
        Transform deuren = Ding("The Arena Doors");
        if (deuren == null) return null;
        IdleBeacon baken = deuren.GetComponentInChildren<IdleBeacon>();
        if (baken == null || baken.clips == null || baken.clips.Length == 0
            || baken.clips[0] == null) return null;
        return baken.clips[0].name;
    }

    static void Detail(string r) { Debug.Log("    " + r); }


    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    void Hoofdstuk(string t)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(t.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    static string Waar
    {
        // The placeholder never equals a room id, so room checks fail with a readable value.
        get { return LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : "(nergens)"; }
    }

    static Transform Ding(string naam)
    {
        return LevelLoader.Instance != null ? LevelLoader.Instance.ResolveNamedTarget(naam) : null;
    }

    // Zet de speler aan de voet van wat je wilt laten aanraken.
    void Zet(Vector3 waar)
    {
        Transform p = LevelLoader.Instance != null ? LevelLoader.Instance.player : null;
        if (p == null) return;
        CharacterController cc = p.GetComponent<CharacterController>();
        // An enabled CharacterController overwrites a direct position write with its own state, so
        // it is switched off for the teleport and back on afterwards. Without this the player may
        // snap back to where they stood.
        if (cc != null) cc.enabled = false;
        p.position = waar;
        if (cc != null) cc.enabled = true;
    }

    // Na het laden luisteren de deuren even niet, dus wacht tot die tijd
    // voorbij is, en dan nog een beeld.
    IEnumerator DeurenLuisterenWeer()
    {
        while (Time.time < LevelLoader.SuppressDoorTriggersUntil) yield return null;
        yield return null;
    }

    // Wacht tot de overvloeier klaar is, hooguit zes seconden, en luistert
    // dan of het goede stuk draait.
    IEnumerator Muziek(string wanneer, string hoort)
    {
        float t = 0f;
        // Time is summed from deltaTime, so the six-second cap follows game time. After the cap
        // the checks run anyway, so a stuck fade shows up as failures rather than a hang.
        while (AreaMusic.FadeProgress < 1f && t < 6f) { t += Time.deltaTime; yield return null; }
        AudioClip nu = AreaMusic.NowPlaying;
        Detail(wanneer + ": '" + (nu == null ? "niets" : nu.name) + "', naald "
            + (AreaMusic.Running ? "loopt" : "staat stil") + ", overvloeier "
            + AreaMusic.FadeProgress.ToString("0.00") + ", niveau "
            + AreaMusic.DuckLevel.ToString("0.00"));
        Meld(wanneer + " draait " + hoort, nu != null && nu.name == hoort,
            nu == null ? "er ligt niets op de deck" : nu.name);
        Meld("  en de naald loopt", AreaMusic.Running);
        Meld("  en op vol niveau", AreaMusic.DuckLevel > 0.99f, AreaMusic.DuckLevel.ToString("0.00"));
        Meld("  en op herhaling", AreaMusic.Looping);

        // En het verschil zie je niet aan een naam, want een stopgezette
        // naald houdt de vorige vast. Dit is de meting die het verraadt.
        float was = AreaMusic.Playhead;
        // Forty frames give the playhead time to move. The check needs strictly greater, so a
        // needle that stands still fails, and so does one that wrapped past the loop point within
        // those frames.
        for (int i = 0; i < 40; i++) yield return null;
        Meld("  en de naald schuift ook echt op", AreaMusic.Playhead > was,
            was.ToString("0.00") + " werd " + AreaMusic.Playhead.ToString("0.00"));
    }

    IEnumerator Ga(string kamer, string spawn)
    {
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
        // A failed load only logs a line; the room checks after each Ga are what count it.
        for (int i = 0; i < 8; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    // Wacht tot de speler niet meer in een gesprek, scene of gevecht zit.
    IEnumerator Rustig(float grens = 60f)
    {
        float gewacht = 0f, vrij = 0f;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            bool bezig = GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle;
            // Any busy frame resets the quiet timer to zero, so the player must be free for 0.75 s
            // without a break. A one-frame gap between a dialogue and a battle does not end the
            // wait.
            vrij = bezig ? 0f : vrij + Time.deltaTime;
            if (vrij >= 0.75f) break;
            yield return null;
        }
        // The six extra frames run even after a timeout. A timeout here is not counted as a
        // failure; the next checks show what state was reached.
        for (int i = 0; i < 6; i++) yield return null;
    }

    // Tas en vlucht horen in een toernooigevecht niet in het menu: wat ervan
    // toch langskomt, wordt hier onthouden.
    static readonly List<string> verbodenGezien = new List<string>();

    /// <summary>
    /// These are static and never reset, so the 400-answer cap is counted across the first round
    /// and the final together. The same-pick streak can also carry over from one round into the
    /// next.
    /// </summary>
    static string laatsteKeuze; static int zelfdeKeuze; static int antwoorden;

    // Kiest een antwoord in het open menu: doorgaan, vechten, anders de
    // sterkste aanval die nog PP heeft, anders de eerste optie die niet
    // flauwgevallen is.
    static void Antwoord()
    {
        List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
        if (opties.Count == 0) return;
        // Each option is compared to both the translated text and the raw key, so forbidden
        // entries are caught whether or not Taal.Tekst changes the string.
        const string Bag = "Bag", Run = "Run";
        string tas = Taal.Tekst(Bag), vlucht = Taal.Tekst(Run);
        foreach (string optie in opties)
            if (optie == tas || optie == vlucht || optie == Bag || optie == Run)
                if (!verbodenGezien.Contains(optie)) verbodenGezien.Add(optie);

        string kies = null;

        // A prompt answer comes before Fight, so a carry-on question is never answered with an
        // attack.
        if (opties.Contains(Taal.Tekst("No, carry on"))) kies = Taal.Tekst("No, carry on");
        else if (opties.Contains(Taal.Tekst("Fight"))) kies = Taal.Tekst("Fight");
        if (kies == null)
        {
            int sterkst = -1;
            foreach (string optie in opties)
            {
                if (optie == null) continue;
                // Entries with no power (menu items, zero-power moves) never win this pass. Only a
                // strictly greater power replaces the pick, so for powers 90, 120, 120 the first
                // 120 is chosen.
                if (WhispDescriber.PowerIn(optie) <= 0) continue;
                if (Op(optie)) continue;
                int kracht = WhispDescriber.PowerIn(optie);
                if (kracht > sterkst) { sterkst = kracht; kies = optie; }
            }
        }
        if (kies == null)
            foreach (string optie in opties)
                if (optie != null && !WhispDescriber.SaysFainted(optie)) { kies = optie; break; }
        // As a last resort the first option is taken even if it says fainted, so an open menu
        // always gets an answer.
        if (kies == null) kies = opties[0];

        // This counts identical picks in a row and starts again at 0 on any different pick.
        // Twenty-five identical answers in a row, or 400 in total, make RondeUit report a failure
        // and stop.
        zelfdeKeuze = kies == laatsteKeuze ? zelfdeKeuze + 1 : 0;
        laatsteKeuze = kies; antwoorden++;
        AccessibleMenu.Choose(kies);
    }

    // Een aanval zonder PP telt niet mee.
    static bool Op(string optie) { return WhispDescriber.SaysNoPpLeft(optie); }

    // Antwoordt op vragen zolang die komen, totdat de speler ergens doorheen
    // is. Een vraag legt het spel niet stil: het spel wacht op het antwoord.
    IEnumerator RondeUit(float grens = 1800f, bool totDeSceneKlaarIs = false)
    {
        float gewacht = 0f, vrij = 0f;
        while (gewacht < grens)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen)
            {
                Antwoord();
                // Niet blijven antwoorden als het klaar niet komt.
                if (zelfdeKeuze >= 25 || antwoorden >= 400)
                {
                    Meld("de rondgang komt door dit menu heen", false, antwoorden + " antwoorden, laatste \"" + laatsteKeuze + "\"");
                    yield break;
                }
            }
            // Met totDeSceneKlaarIs telt alleen of de partij nog loopt.
            bool bezig = totDeSceneKlaarIs
                ? ChampionshipMatch.InProgress
                : GameplayInput.Blocked || DialogueGate.IsSpeaking || BattleScreen.InBattle || ChampionshipMatch.InProgress;
            vrij = bezig ? 0f : vrij + Time.deltaTime;
            if (vrij >= 0.75f) break;
            yield return null;
        }
        if (gewacht >= grens)
            Zeg("!! de ronde is na " + grens + " seconden nog bezig.");
        for (int i = 0; i < 6; i++) yield return null;
    }

    IEnumerator Run()
    {
        // Resuming one frame later lets the rest of the scene finish its own Start first.
        yield return null;

        Hoofdstuk("Een speler met acht stempels");
        // Een verse speler zonder opslagvakje.
        DevStart.SeedPlayer();
        // Slot -1 means no save slot. The final check relies on this (ActiveSlot < 1).
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        foreach (string stamp in new string[]{"Gem Stamp","Twig Stamp","Pearl Stamp","Bolt Stamp","Frost Stamp","Ash Stamp","Mire Stamp","Test Stamp Eight"})
            PlayerWallet.AwardStamp(stamp);

        // Een ploeg van vier op niveau 60, volledig genezen.
        PlayerParty.RestoreAll(new WhispInstance[]{
            WhispInstance.Create("Torrentmaw", 60),
            WhispInstance.Create("Reefcrown", 60),
            WhispInstance.Create("Stormbristle", 60),
            WhispInstance.Create("Marrowhorn", 60)
        });
        PlayerParty.HealAll();

        Zeg("stempels: " + PlayerWallet.Stamps.Count + ", ploeg van " + PlayerParty.Members.Count + " op 60");
        Meld("acht stempels zetten de poort zelf open", GameFlags.IsSet(OpenFlag));
        // Awarding the eighth stamp sets the open flag by itself. It is cleared so the gate test
        // below starts locked.
        GameFlags.Clear(OpenFlag);

        Hoofdstuk("De poort gaat pas open als hij open mag");

        yield return Ga(Beach, "from_ferry");
        Meld("het strand laadt", Waar == Beach, Waar);
        Transform poort = Ding("The Whisp World Championship");
        Meld("de poort staat er", poort != null);
        if (poort != null)
        {
            Zet(new Vector3(poort.position.x, 1f, poort.position.z + 2f));
            poort.GetComponent<Door>()?.Interact();
            yield return Rustig();
            Meld("en zonder die vlag blijft hij dicht", Waar == Beach, Waar);
        }

        Hoofdstuk("En daarachter staat de voorbereidingskamer");

        // The flag is set first and the hall is loaded directly, not through the gate.
        GameFlags.Set(OpenFlag);
        yield return Ga(Hall, "from_beach");
        Meld("de kamer laadt", Waar == Hall, Waar);
        Meld("en hij weet dat je er geweest bent", GameFlags.IsSet("seen_championship_hall"));
        yield return Muziek("bij binnenkomst", Hall);
        // Alles wat in de kamer hoort te staan.
        foreach (string ding in new string[]{
            "The Bed by the Wall", "Whisp PC", "Market Agent Riel",
            "The Arena Doors", "The way back out to the beach" })
            Meld(ding + " is te vinden", Ding(ding) != null);
        Transform deuren = Ding("The Arena Doors");
        // Positive z is taken as the side opposite the entrance.
        Meld("de arenadeuren staan tegenover de ingang", deuren != null && deuren.position.z > 0f,
            deuren == null ? "-" : deuren.position.z.ToString("0"));
        StoryObjectiveData onTarget = LevelLoader.Instance.GetCurrentStoryObjective();
        Meld("en de aanwijzing wijst naar de arenadeuren",
            onTarget != null && onTarget.targetName == "The Arena Doors",
            onTarget == null ? "er is geen verhaalpunt" : onTarget.targetName);
        Detail("aanwijzing: " + (onTarget == null ? "geen" : onTarget.label));

        // Ook na vier gewonnen rondes blijft de aanwijzing op de arenadeuren.
        GameFlags.Set("champ_run_beat_4");
        onTarget = LevelLoader.Instance.GetCurrentStoryObjective();
        Meld("  ook als je al vier rondes gewonnen hebt",
            onTarget != null && onTarget.targetName == "The Arena Doors",
            onTarget == null ? "er is geen verhaalpunt" : onTarget.targetName);
        // Cleared right away so the flag does not leak into the rounds that follow.
        GameFlags.Clear("champ_run_beat_4");

        // Pas als kampioen hoeft hij nergens meer heen.
        GameFlags.Set("champion_crowned");
        onTarget = LevelLoader.Instance.GetCurrentStoryObjective();
        Meld("  en als kampioen wijst hij nergens meer heen",
            onTarget == null, onTarget == null ? "" : onTarget.targetName);
        Meld("  en dan is het enige baken de weg naar buiten",
            LevelLoader.Instance.CurrentBeacons != null && LevelLoader.Instance.CurrentBeacons.Count > 0
            && LevelLoader.Instance.CurrentBeacons[0].targetName == "The way back out to the beach",
            LevelLoader.Instance.CurrentBeacons != null ? LevelLoader.Instance.CurrentBeacons.Count + " bakens" : "geen bakens");
        // Cleared like the flag above, so the later steps start uncrowned.
        GameFlags.Clear("champion_crowned");

        Hoofdstuk("Het bed, want dat is waar je tussen de rondes geneest");

        // Beschadigd, en dan het bed.
        WhispInstance eerste = PlayerParty.Members[0];
        // Set to 1 HP so that a heal is visible; a full party would pass without the bed doing
        // anything.
        eerste.currentHp = 1;
        Detail(eerste.DisplayName + " staat op 1 van " + eerste.MaxHp);
        Transform bed = Ding("The Bed by the Wall");
        if (bed != null)
        {
            Zet(new Vector3(bed.position.x, 1f, bed.position.z + 1f));
            bed.GetComponent<IInteractable>()?.Interact();
            yield return Rustig();
        }
        Meld("het bed geneest je ploeg", eerste.currentHp == eerste.MaxHp,
            eerste.currentHp + " van " + eerste.MaxHp);
        Meld("en het onthoudt deze kamer als je rustpunt",
            RestPoint.Known && RestPoint.RoomId == Hall, RestPoint.RoomId);

        Hoofdstuk("En dan de eerste ronde");

        // Een volle ploeg van zes op niveau 80.
        PlayerParty.RestoreAll(new WhispInstance[]{
            WhispInstance.Create("Torrentmaw", 80),
            WhispInstance.Create("Reefcrown", 80),
            WhispInstance.Create("Stormbristle", 80),
            WhispInstance.Create("Marrowhorn", 80),
            WhispInstance.Create("Blazemane", 80),
            WhispInstance.Create("Hollowbough", 80)
        });
        PlayerParty.HealAll();

        // Begin zonder toernooi en zonder kroon.
        Championship.Forget();
        GameFlags.Clear("champion_crowned");
        Meld("er loopt nog geen toernooi", !Championship.Running);
        // Snapshot for the 2000 payout check; for example, 500 before the round means 2500 is
        // expected after it.
        int credits = PlayerWallet.Credits;

        Hoofdstuk("De mensen in de wachtkamer");

        // Wie er voor de loting in de kamer staan.
        List<string> voorDeLoting = WachtersInDeKamer();
        Detail("aanwezig: " + string.Join(", ", voorDeLoting.ToArray()));
        Meld("er staan vijf deelnemers te wachten", voorDeLoting.Count == 5, voorDeLoting.Count + "");

        Transform iemand = voorDeLoting.Count > 0 ? Ding(voorDeLoting[0]) : null;
        Meld("en je kunt ze aanspreken", iemand != null && iemand.GetComponent<IInteractable>() != null);

        if (voorDeLoting.Count > 0)
        {
            Championship.Entrant proef = null;
            foreach (var entrant in Championship.All)
                if (entrant.name == voorDeLoting[0]) proef = entrant;
            if (proef != null)
            {
                GameFlags.Set(Championship.FacingFlag(proef.id));
                // Two frames let the room react to the flag change before the lookup.
                yield return null; yield return null;   // de kamer werkt zich bij
                Meld("wie je gaat treffen verdwijnt uit de kamer",
                    Ding(proef.name) == null, proef.name);
                GameFlags.Clear(Championship.FacingFlag(proef.id));
                yield return null; yield return null;
                Meld("en staat er weer als hij niet meer in je lot zit",
                    Ding(proef.name) != null, proef.name);
            }
        }

        Hoofdstuk("De deuren vragen het nog een keer");

        // Met een gehavende ploeg vragen de deuren of je eerst wilt rusten.
        Transform deurenNu = Ding("The Arena Doors");
        if (deurenNu != null)
        {
            // Every member is set to 1 HP so the doors ask about resting. HealAll below undoes
            // this before the exit test and the first round.
            foreach (WhispInstance lid in PlayerParty.Members) lid.currentHp = 1;
            Zet(new Vector3(deurenNu.position.x, 1f,
                deurenNu.position.z - 2f)); // voor de deur
            yield return null;
            deurenNu.GetComponent<IInteractable>()?.Interact();
            yield return null; yield return null;   // de vraag komt binnen
            Meld("met een gehavende ploeg vragen ze het", AccessibleMenu.IsOpen);
            if (AccessibleMenu.IsOpen)
            {
                Detail("de vraag: " + AccessibleMenu.CurrentTitle);
                Detail("de keuzes: " + string.Join(", ", new List<string>(AccessibleMenu.OpenOptions).ToArray()));
                AccessibleMenu.Choose(Taal.Tekst("Rest first"));
            }
            yield return Rustig();
            Meld("en 'eerst rusten' laat je erbuiten", !GameFlags.IsSet("champ_run_drawn"));
            Meld("en je staat nog gewoon in de voorbereidingskamer", Waar == Hall, Waar);
            yield return Muziek("na 'eerst rusten' bij de deuren", Hall);
            PlayerParty.HealAll();
        }

        Hoofdstuk("En de weg naar buiten gaat op slot zodra je ingeloot bent");

        // Alleen de buitendeur gaat tijdens een toernooi op slot.
        Transform uitgang = Ding("The way back out to the beach");
        Meld("de deur naar het strand staat er", uitgang != null);
        if (uitgang != null)
        {
            Door strandDeur = uitgang.GetComponent<Door>();
            Meld("  en hij weet dat hij tijdens een toernooi dicht is",
                strandDeur != null && strandDeur.blockedWhileTournament);
            Meld("  en zonder toernooi is hij gewoon open", !Championship.Running);
            // Right after a room load, door triggers are suppressed for a while, and an Interact
            // before then may do nothing.
            yield return DeurenLuisterenWeer();
            Zet(new Vector3(uitgang.position.x, 1f, uitgang.position.z + 2f));
            yield return null; strandDeur?.Interact();
            yield return Rustig();
            Meld("  en je gaat er ook echt doorheen", Waar != Hall, Waar);

            // Terug, en er nu met een toernooi doorheen.
            yield return Ga(Hall, "from_beach");
            uitgang = Ding("The way back out to the beach");
            strandDeur = uitgang != null ? uitgang.GetComponent<Door>() : null;
            Championship.Enter();
            Meld("er loopt nu een toernooi", Championship.Running);

            // Als hij weigert, zegt hij ook waarom.
            int gezegdVoor = strandDeur != null ? strandDeur.ShutLinesSaid : 0;
            strandDeur?.Interact();
            yield return null;
            Meld("  en dan zegt de deur waarom hij niet meegeeft",
                strandDeur != null && strandDeur.ShutLinesSaid == gezegdVoor + 1,
                "hij zei er " + (strandDeur == null ? 0 : strandDeur.ShutLinesSaid - gezegdVoor));
            Meld("  en je staat nog in de voorbereidingskamer", Waar == Hall, Waar);

            // En dan moet hij na het toernooi weer gewoon opengaan.
            Championship.Forget();
            Meld("en na afloop loopt er geen toernooi meer", !Championship.Running);
            yield return DeurenLuisterenWeer();
            Zet(new Vector3(uitgang.position.x, 1f, uitgang.position.z + 2f));
            yield return null; strandDeur?.Interact();
            yield return Rustig();
            Meld("  en dan ben je er gewoon uit", Waar != Hall, Waar);

            // Terug naar de kamer.
            yield return Ga(Hall, "from_beach");
        }

        Hoofdstuk("En dan de eerste ronde");

        // Naar de deuren toe en doorheen, zoals een speler dat doet.
        Transform arenaDeur = Ding("The Arena Doors");
        Meld("de arenadeuren zijn aan te raken", arenaDeur != null && arenaDeur.GetComponent<IInteractable>() != null);
        if (arenaDeur != null)
        {
            Zet(new Vector3(arenaDeur.position.x, 1f,
                arenaDeur.position.z - 2f));   // voor de deuren
            yield return null;
            arenaDeur.GetComponent<IInteractable>()?.Interact();
            yield return RondeUit();
        }
        Meld("erdoorheen lopen zet je in het toernooi", GameFlags.IsSet("champ_run_drawn"));
        Meld("en de arena is gezien", GameFlags.IsSet("seen_championship_arena"));
        Meld("en de muur van geluid stond aan bij binnenkomst",
            ChampionshipMatch.LastCrowd == "champ_crowd_r1",
            ChampionshipMatch.LastCrowd ?? "niets");

        // Wat de omroeper van de ronde weet.
        Detail("ronde een heet: " + Championship.RoundName(1));
        Meld("de omroeper kent de naam van de ronde",
            !string.IsNullOrEmpty(Championship.RoundName(1)));
        Meld("en weet wat hij tussen de rondes zegt",
            !string.IsNullOrEmpty(Championship.BetweenRounds(1)));

        // De eerste tegenstander, en zijn opgenomen stem.
        Championship.Entrant wie = Championship.OpponentIn(1);
        Detail("ronde een was tegen: " + (wie != null ? wie.name + " (" + wie.voice + ")" : "niemand"));
        bool stemmen = wie != null
            && Resources.Load<AudioClip>("Dialogue/champ_" + wie.id + "_challenge") != null
            && Resources.Load<AudioClip>("Dialogue/champ_" + wie.id + "_win") != null
            && Resources.Load<AudioClip>("Dialogue/champ_" + wie.id + "_lose") != null;
        Meld("en zijn drie opnames zitten in het gebouwde spel", stemmen);

        // Wie in je lot zit staat niet meer in de kamer, de anderen nog wel.
        List<string> nu = WachtersInDeKamer();
        Detail("nu nog aanwezig: " + string.Join(", ", nu.ToArray()));
        List<string> wachtende = new List<string>();
        // Slots 1 to 5 are the drawn opponents. None of them may still be standing in the room.
        for (int plek = 1; plek <= 5; plek++)
        {
            Championship.Entrant ander = Championship.OpponentIn(plek);
            if (ander != null && nu.Contains(ander.name)) wachtende.Add(ander.name);
        }
        Meld("wie in je lot zit staat niet meer in de kamer", wachtende.Count == 0,
            string.Join(", ", wachtende));
        Meld("en de anderen staan er nog", nu.Count > 0, nu.Count + " van de " + voorDeLoting.Count);

        // De muziek van de finale en van de kroning.
        Meld("en de muziek van de finale zit in het gebouwde spel",
            Resources.Load<AudioClip>("Music/championship_final") != null);
        Meld("en die van de kroning ook",
            Resources.Load<AudioClip>("Music/championship_crowning") != null);
        Meld("de eerste ronde is gespeeld", Championship.Round == 2, "ronde " + Championship.Round);
        Meld("er zijn er nog zestien over", Championship.StillIn == 16, "" + Championship.StillIn);
        Meld("en je staat weer in de voorbereidingskamer", Waar == Hall, Waar);
        yield return Muziek("terug na de eerste ronde", Hall);
        Meld("de tas en de vlucht stonden niet in het gevechtsmenu",
            verbodenGezien.Count == 0, string.Join(", ", verbodenGezien.ToArray()));
        Meld("en de ronde is uitbetaald", PlayerWallet.Credits == credits + 2000,
            credits + " werd " + PlayerWallet.Credits);

        Hoofdstuk("Het scanderen loopt de gang in achter je aan");

        // Wat er door de muur klinkt, voor en na vier gewonnen rondes.
        string voorDeWissel = DeurGeluid();
        Detail("door de muur: " + (voorDeWissel ?? "niets"));
        GameFlags.Set("champ_run_beat_4");
        // Two frames for the door sound to follow the flag.
        yield return null; yield return null;
        string daarna = DeurGeluid();
        Detail("en daarna: " + (daarna ?? "niets"));
        Meld("de arenadeuren staan er na de wissel nog steeds", daarna != null);
        Meld("en er klinkt iets anders door de muur dan ervoor",
            voorDeWissel == "champ_hall_crowd" && daarna == "champ_hall_chant",
            voorDeWissel + " werd " + daarna);

        GameFlags.Clear("champ_run_beat_4");
        yield return null;

        Hoofdstuk("En je kunt weer naar buiten");

        // Tijdens het toernooi moet de deur dicht blijven, en daarna open.
        Transform terug = Ding("The way back out to the beach");
        Door deur = terug != null ? terug.GetComponent<Door>() : null;
        Detail("gevonden: " + (terug != null ? terug.name : "niets")
            + ", Door-component: " + (deur != null)
            + ", doel: " + (deur != null ? deur.targetMap + "/" + deur.targetSpawnPoint : "-"));
        if (deur != null)
        {
            yield return DeurenLuisterenWeer();
            Zet(new Vector3(terug.position.x, 1f, terug.position.z + 2f));
            yield return null; deur.Interact();
            yield return Rustig();
        }
        Meld("en tijdens het toernooi houdt de deur je binnen",
            Championship.Running && Waar == Hall, "toernooi: " + Championship.Running + ", " + Waar);

        // The first round left a tournament running, which is what kept the door shut just above.
        // Forgetting it is what lets the same door open now.
        Championship.Forget();
        if (deur != null)
        {
            yield return DeurenLuisterenWeer();
            // The player is not moved again; they still stand at the door from the refused attempt
            // above.
            deur.Interact();
            yield return Rustig();
        }
        Meld("en zodra het niet meer loopt brengt hij je wel terug op het strand",
            Waar == Beach, Waar);

        Hoofdstuk("En dan de finale, en wat erna komt");

        // Terug in de kamer, en door de deuren naar de finale.
        yield return Ga(Hall, "from_beach");
        PlayerParty.HealAll();
        // Forget was called above, so a fresh tournament is needed before the final. The guard
        // leaves one that is already running untouched.
        if (!Championship.Running) Championship.Enter();

        // De eerste vier rondes gelden als gewonnen.
        for (int ronde = 1; ronde <= 4; ronde++)
            GameFlags.Set("champ_run_beat_" + ronde);

        // Round and StillIn are read back from the four beat flags just set, without playing those
        // rounds.
        Meld("je staat in de finale", Championship.Round == 5, "ronde " + Championship.Round);
        Meld("en er zijn er nog twee over", Championship.StillIn == 2, "" + Championship.StillIn);

        // Snapshot for the 6000 final payout; for example, 2500 before the final means 8500 is
        // expected.
        int voorDeFinale = PlayerWallet.Credits;
        Transform finaleDeur = Ding("The Arena Doors");
        if (finaleDeur != null)
        {
            Zet(new Vector3(finaleDeur.position.x, 1f,
                finaleDeur.position.z - 2f));
            yield return null;
            finaleDeur.GetComponent<IInteractable>()?.Interact();
            // With true, only the match keeps the wait going, so dialogue and blocked input during
            // the crowning do not hold it up.
            yield return RondeUit(1800f, true);
        }
        Meld("de finale is gewonnen", Championship.Finished);
        Meld("en je bent gekroond", Championship.IsChampion);
        Meld("en de finale betaalde zesduizend",
            PlayerWallet.Credits == voorDeFinale + 6000,
            voorDeFinale + " werd " + PlayerWallet.Credits);
        Meld("en je wordt wakker in je eigen kamer", Waar == "testtown_your_room", Waar);
        yield return Muziek("thuis na de kroning", "pulse_town");

        // En het lied begint van voren, niet ergens middenin.
        Meld("  en bij het begin en niet middenin", AreaMusic.Playhead < 20f, AreaMusic.Playhead.ToString("0.0") + " s");
        Detail("opslagvakje: " + GameSession.ActiveSlot);
        Meld("en zonder opslagvakje wordt er niets weggeschreven", GameSession.ActiveSlot < 1 && !ChampionshipMatch.SavedOnCrowning);

        Zeg("");
        Zeg("KAMPIOENSCHAP -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // The exit code is 0 only with no failures. Application.Quit does nothing inside the
        // editor.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
