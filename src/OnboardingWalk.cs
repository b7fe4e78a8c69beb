/*
 * Runs an unattended scripted check of the rival's onboarding and logs every expectation as passed
 * or failed. At the end it quits the application with exit code 0 or 1. Begin creates a GameObject
 * carrying the component, and Start launches the Run coroutine. Run moves between rooms with Ga,
 * finds the rival with Rivaal, and records each check through Meld, which feeds the goed and fout
 * counters. After the room checks it times BattleScreen's skippable line wait and uses FrameProef
 * to see which frame a coroutine resumes in. It then drives a whole first battle in
 * DeLesInHetEersteGevecht, and Klaar prints the tally and calls Application.Quit.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Een onbewaakte loopbeurt door een route waar de rivaal zit te praten.
//
// De vlag "met de rivaal gesproken" mag pas omgaan als hij is uitgepraat, niet zodra je
// hem aanspreekt of midden in zijn zin de kamer uit loopt.

public class OnboardingWalk : MonoBehaviour
{
    /// <summary>
    /// Pass and fail counters. Only Meld increments them, and Klaar reads them for the summary and
    /// the exit code.
    /// </summary>
    private int goed, fout;

    /// <summary>
    /// Room and House are the room keys passed to LevelLoader.LoadRoom. Flag is the game flag under
    /// test, and RivalName is compared with NPC.npcName.
    /// </summary>
    private const string Room  = "testtown_rivals_room";
    private const string House = "testtown_rivals_house";
    private const string Flag  = "talked_to_rival";
    private const string RivalName = "Rival";

    /// <summary>
    /// Creating the object with the component is enough to start everything, because Unity then
    /// calls Start, which launches Run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("OnboardingWalk").AddComponent<OnboardingWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    private static void Zeg(string regel) { Debug.Log(regel); }
    private static void Detail(string regel) { Debug.Log("    " + regel); }

    /// <summary>
    /// A true condition increments goed and logs OK. A false one increments fout and logs an error,
    /// with extra appended in parentheses only when it is non-empty. The default empty string keeps
    /// the parentheses out; a null extra would throw when Length is read.
    /// </summary>
    private void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else      { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    private void Hoofdstuk(string titel)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    /// <summary>
    /// Loads the room, then waits six frames so the room's NPCs exist before the caller looks for
    /// them. A failed load is only logged, and the walk carries on.
    /// </summary>
    private IEnumerator Ga(string kamer, string spawn)
    {
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) { Zeg("!! kon " + kamer + " niet laden."); }
        for (int i = 0; i < 6; i++) { yield return null; }
    }

    /// <summary>
    /// Returns the first child of the loaded room's NPC container whose NPC component has npcName
    /// equal to RivalName. It returns null when the loader or the container is missing, or when no
    /// child matches.
    /// </summary>
    private NPC Rivaal()
    {
        if (LevelLoader.Instance == null || LevelLoader.Instance.CurrentNpcs == null) { return null; }
        foreach (Transform child in LevelLoader.Instance.CurrentNpcs)
        {
            if (child == null) { continue; }
            NPC n = child.GetComponent<NPC>();
            if (n != null && n.npcName == RivalName) { return n; }
        }
        return null;
    }

    private IEnumerator Run()
    {
        // One frame passes before anything is seeded or loaded.
        yield return null;

        Zeg("=================================================================");
        Zeg("DE RIVAAL IN PULSE TOWN -- HEB JE HEM GEHOORD?");
        Zeg("=================================================================");

        DevStart.SeedPlayer();
        // Seeds the player and marks a session active with ActiveSlot set to -1. Klaar sets
        // IsActive back to false.
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        // ----------------------------------------------------------------- weglopen
        Hoofdstuk("Weglopen terwijl hij praat");

        // Clearing the flag first makes the following "not yet talked" check independent of any
        // earlier state.
        GameFlags.Clear(Flag);
        yield return Ga(Room, "default");

        NPC rivaal = Rivaal();
        Meld("de rivaal staat in zijn kamer", rivaal != null);
        // Without a rival none of the later steps can run, so the walk reports and quits here.
        if (rivaal == null) { Klaar(); yield break; }
        Meld("en er is nog niet met hem gesproken", !GameFlags.IsSet(Flag));

        Zeg("-> hem aanspreken");
        rivaal.Interact();
        // The 0.6 seconds lets the dialogue start, so DialogueGate.IsSpeaking is checked while the
        // rival is mid-speech.
        yield return new WaitForSeconds(0.6f);

        Meld("hij is aan het praten", DialogueGate.IsSpeaking);
        Meld("en de vlag staat nog NIET om terwijl hij bezig is",
             !GameFlags.IsSet(Flag), "hier zat de fout: hij ging om bij het aanraken");

        // ----------------------------------------------------------------- en dan naar huis
        Zeg("-> de kamer uit lopen, midden in zijn zin");
        // Loading the house through its from_rivals_room spawn interrupts the rival. The
        // four-second wait then gives any delayed flag change time to happen before the check that
        // the flag stayed cleared.
        yield return Ga(House, "from_rivals_room");

        yield return new WaitForSeconds(4.0f);

        Meld("weglopen telt niet als gesproken hebben", !GameFlags.IsSet(Flag));

        // Because the conversation never finished, the story objective must still point at the
        // rival's bedroom door.
        StoryObjectiveData verhaal = LevelLoader.Instance.GetCurrentStoryObjective();
        Detail(verhaal == null ? "(geen verhaalpunt)" : verhaal.label);
        Meld("en het huis stuurt je terug naar zijn kamer",
             verhaal != null && verhaal.targetName == "Rival's Bedroom Door",
             verhaal == null ? "geen punt" : verhaal.targetName);

        // ----------------------------------------------------------------- en helemaal uit laten praten
        Hoofdstuk("En hem wel uit laten praten");

        yield return Ga(Room, "default");
        rivaal = Rivaal();
        Meld("hij staat er nog", rivaal != null);
        if (rivaal == null) { Klaar(); yield break; }

        Zeg("-> hem aanspreken en uit laten praten");
        rivaal.Interact();

        // Hoogstens 90 seconden wachten tot de vlag omgaat.
        float gewacht = 0f;
        // Polls once per frame until the flag is set, stopping after 90 seconds of game time
        // summed from Time.deltaTime. The elapsed time is included in the report.
        while (!GameFlags.IsSet(Flag) && gewacht < 90f)
        {
            gewacht += Time.deltaTime;
            yield return null;
        }

        Meld("nu telt het wel", GameFlags.IsSet(Flag), gewacht.ToString("0.0") + " seconden");

        // After one more second the objective is expected to have moved on to the bedroom door.
        yield return new WaitForSeconds(1.0f);
        verhaal = LevelLoader.Instance.GetCurrentStoryObjective();
        Detail(verhaal == null ? "(geen verhaalpunt)" : verhaal.label);
        Meld("en pas nu mag je de kamer uit",
             verhaal != null && verhaal.targetName == "Bedroom Door",
             verhaal == null ? "geen punt" : verhaal.targetName);

        // ----------------------------------------------------------------- overslaan
        Hoofdstuk("En de toets die een gevechtsregel afkapt");

        // Niets drukt: de regel loopt zoals hij behoort. Gemeten in echte tijd.
        BattleScreen.PretendSkipRequestedForTesting = false;
        // realtimeSinceStartup measures wall-clock time, so the result does not depend on time
        // scale. Without a skip, a 4-second line must take over 3.5 seconds; with the skip
        // pretended, it must end in under 0.5 seconds.
        float begin = Time.realtimeSinceStartup;
        yield return BattleScreen.WaitOrSkipForTesting(4.0f);
        float zonderDrukken = Time.realtimeSinceStartup - begin;
        Detail("een regel van vier seconden duurt " + zonderDrukken.ToString("0.00") + " seconden");
        Meld("zonder drukken wacht een regel zijn tijd uit", zonderDrukken > 3.5f, zonderDrukken.ToString("0.00"));

        BattleScreen.PretendSkipRequestedForTesting = true;
        begin = Time.realtimeSinceStartup;
        yield return BattleScreen.WaitOrSkipForTesting(4.0f);
        float metOverslaan = Time.realtimeSinceStartup - begin;

        // Resetting the pretend skip here keeps it from affecting the next section.
        BattleScreen.PretendSkipRequestedForTesting = false;
        Detail("en met de toets " + metOverslaan.ToString("0.00") + " seconden");
        Meld("en met drukken gaat hij meteen door", metOverslaan < 0.5f,
             metOverslaan.ToString("0.00"));

        // ----------------------------------------------------------------- elke regel liep even snel
        // Vijf regels achter elkaar met de toets ingedrukt: elke overgeslagen regel moet
        // minstens een frame kosten, anders raakt een druk er meer dan een.
        Hoofdstuk("De druk die ook bevestigt");

        BattleScreen.PretendSkipRequestedForTesting = true;
        // Counts frames across five skipped waits. A result of at least 5 shows each skipped line
        // cost at least one frame; 5 lines finishing in 4 frames would fail.
        int frameVoor = Time.frameCount;
        for (int i = 0; i < 5; i++) { yield return BattleScreen.WaitOrSkipForTesting(4.0f); }
        int metOverslaanInFrames = Time.frameCount - frameVoor;
        BattleScreen.PretendSkipRequestedForTesting = false;

        Detail("vijf overgeslagen regels kosten " + metOverslaanInFrames.ToString() + " frames");
        Meld("een overgeslagen regel kost frames, dus een druk raakt er maar EEN",
             metOverslaanInFrames >= 5,
             metOverslaanInFrames.ToString() + " frames voor 5 regels");

        // ----------------------------------------------------------------- de druk die hem afkapt
        // Een coroutine die wacht op een vlag die Update() neerlegt, hervat in hetzelfde
        // frame als die Update(). Een druk uit dat frame mag de regel die daar begint dus
        // niet afkappen.

        GameObject proefObject = new GameObject("FrameProef");
        // FrameProef stamps updateFrame and clears wacht in its first Update. This loop polls
        // wacht each frame, so hervatFrame is the frame in which the coroutine resumed after
        // seeing the cleared flag.
        FrameProef proef = proefObject.AddComponent<FrameProef>();
        while (proef.wacht) { yield return null; }
        int hervatFrame = Time.frameCount;
        Destroy(proefObject);

        Detail("Update() gaf vrij in frame " + proef.updateFrame.ToString()
            + ", de coroutine liep door in frame " + hervatFrame.ToString());
        Meld("een coroutine hervat in HETZELFDE frame als de Update() die hem vrijgaf -- "
           + "daarom moet de eerste frame niet meetellen",
             hervatFrame == proef.updateFrame,
             proef.updateFrame.ToString() + " -> " + hervatFrame.ToString());

        GameObject drukObject = new GameObject("DrukProef");
        FrameProef druk = drukObject.AddComponent<FrameProef>();
        // Setting bootstDrukNa before the probe's first Update makes that Update write its frame
        // into PretendSkipInFrameForTesting, which simulates a press in that frame.
        druk.bootstDrukNa = true;
        while (druk.wacht) { yield return null; }

        Detail("de druk stond aan in frame " + druk.updateFrame.ToString()
            + ", en deze regel begint in frame " + Time.frameCount.ToString());

        float toen = Time.realtimeSinceStartup;
        // The line wait starts in the same frame as the simulated press. It must last more than
        // 2.5 of its 3 seconds; being cut off in its starting frame would show as a far smaller
        // value.
        yield return BattleScreen.WaitOrSkipForTesting(3.0f);
        float metDeDruk = Time.realtimeSinceStartup - toen;
        Destroy(drukObject);
        // Resetting the press frame to -1 after the wait keeps the simulated press out of later
        // lines.
        BattleScreen.PretendSkipInFrameForTesting = -1;

        Detail("en de regel duurde " + metDeDruk.ToString("0.00") + " seconden");
        Meld("de druk waarmee je de aanval koos, kapt de regel met het geluid van die aanval NIET af",
             metDeDruk > 2.5f, metDeDruk.ToString("0.00") + " s van de 3,00 -- afgekapt in zijn beginframe");

        // ----------------------------------------------------------------- de échte les
        yield return DeLesInHetEersteGevecht();

        // Klaar runs only after the battle section has returned, which includes restoring the
        // settings.
        Klaar();
    }

    // Het eerste gevecht tegen de rivaal, met de gesproken gids erbij.
    private IEnumerator DeLesInHetEersteGevecht()
    {
        Hoofdstuk("De les in het eerste gevecht");

        // The vial in the inventory makes the lesson pointing to the bag possible; a later check
        // expects guide_battle_hurt_vial among the spoken lessons.
        PlayerInventory.Add(new ItemData
        {
            name = "Healing Vial", category = "Items",
            healAmount = 25, description = "Heals 25 HP of a Whisp."
        });

        // De uitleg moet voor deze rondgang aan staan. De instellingen van de speler worden
        // eerst bewaard en na afloop teruggezet.
        string instellingenPad = Path.Combine(Application.persistentDataPath, "settings.json");
        // The saved text is null when no settings file existed, which tells HerstelInstellingen to
        // delete the file afterwards. Every exit below calls HerstelInstellingen, so the player's
        // settings are put back.
        string bewaardeInstellingen = File.Exists(instellingenPad) ? File.ReadAllText(instellingenPad) : null;
        if (!AudioSettings.TravelGuideAdvice)
        {
            Detail("de uitleg stond in dit spel UIT -- voor deze rondgang even aan");
            AudioSettings.SetTravelGuideAdvice(true);
        }

        BattleTutorial les = BattleTutorial.ForFirstRivalBattle();
        Meld("met de uitleg aan staat er een gids klaar", les != null);
        if (les == null) { HerstelInstellingen(instellingenPad, bewaardeInstellingen); yield break; }

        var ploeg = new List<WhispInstance>
        {
            WhispInstance.Create("Kindlepaw", 5),
            WhispInstance.Create("Guppunch", 5),
        };

        WhispInstance vijand = WhispInstance.Create(RivalProgress.StarterName, 5);
        // If any of the three Whisps could not be created, the section ends as a failure.
        if (ploeg[0] == null || ploeg[1] == null || vijand == null)
        {
            Meld("er is een ploeg en een tegenstander om mee te vechten", false);
            HerstelInstellingen(instellingenPad, bewaardeInstellingen);
            yield break;
        }
        WhispInstance voorop = ploeg[0];

        // afgelopen is set only by the battle's end callback. spokenBijEersteMenu stays -1 until a
        // menu first opens. halveringGedaan and lesZwijgtNaOverslaan are one-time markers read in
        // the checks after the loop.
        bool afgelopen = false;
        int menusBeantwoord = 0;
        int spokenBijEersteMenu = -1;
        bool halveringGedaan = false;
        bool lesZwijgtNaOverslaan = false;

        BattleScreen.PretendSkipRequestedForTesting = false;
        // NextTutorial is assigned before Begin, so the lesson is in place when the battle starts.
        BattleScreen.NextTutorial = les;
        BattleScreen.Begin(ploeg, new List<WhispInstance> { vijand }, RivalProgress.SpokenName,
            RivalProgress.SpokenName + " sent out " + vijand.DisplayName + "!",
            won => { afgelopen = true; }, false);
        float duckTijdens = -1;
        float duckNa = -1;
        float praatKlok = 0;
        bool gemeten = false;
        float klok = 0;
        // Runs once per frame until the battle ends or 600 seconds of game time pass. praatKlok
        // only advances in frames where the guide is speaking.
        while (BattleScreen.InBattle && klok < 600)
        {
            klok += Time.deltaTime;
            if (BattleScreen.GuideSpeaking) { praatKlok += Time.deltaTime; }

            // Na een halve seconde gids het muziekniveau meten, en vanaf dan elke regel overslaan.
            if (!gemeten && praatKlok > 0.5f)
            {
                // The duck level is sampled once, after half a second of guide speech. From then
                // on every line is skipped to get through the battle.
                duckTijdens = AreaMusic.DuckLevel;
                gemeten = true;
                BattleScreen.PretendSkipRequestedForTesting = true;
            }

            if (!halveringGedaan && les.Spoken.Count >= 1 && !voorop.IsFainted)
            {
                // After the first lesson, the lead's HP drops to just under half its maximum, done
                // only once. MaxHp 20 gives 20/2-1 = 9, and MaxHp 3 gives 0, which Mathf.Max
                // raises to 1.
                voorop.currentHp = Mathf.Max(1, voorop.MaxHp / 2 - 1);
                halveringGedaan = true;
            }
            // Once four lessons have been spoken, the enemy is held at 1 HP so the next hit can
            // finish it.
            if (les.Spoken.Count >= 4 && vijand.currentHp > 1) { vijand.currentHp = 1; }

            if (AccessibleMenu.IsOpen)
            {
                // On the first menu, records how many lessons were spoken and whether the line
                // sound was already stopped.
                if (menusBeantwoord == 0)
                {
                    spokenBijEersteMenu = les.Spoken.Count;
                    lesZwijgtNaOverslaan = !BattleScreen.LineSoundLive;
                    Detail(lesZwijgtNaOverslaan
                        ? "het lesgeluid is weggevraagd voordat het menu antwoord wilde"
                        : "het lesgeluid loopt nog terwijl het menu er staat");
                }
                // Every frame in which a menu is open counts as an answer and picks an option
                // through Antwoord.
                menusBeantwoord++;
                Antwoord();
            }
            yield return null;
        }

        BattleScreen.PretendSkipRequestedForTesting = false;
        // Half a second after the battle, the duck level is expected to be back above 0.99.
        yield return new WaitForSeconds(0.5f);
        duckNa = AreaMusic.DuckLevel;

        Detail("muziek tijdens de les: " + duckTijdens.ToString("0.00")
            + ", erna: " + duckNa.ToString("0.00") + " (1,00 is het volle volume)");
        // If the guide never spoke for half a second, duckTijdens stays at -1 and this check
        // fails.
        Meld("de muziek zakt terwijl de gids uitlegt",
             duckTijdens >= 0f && duckTijdens < 0.9f, duckTijdens.ToString("0.00"));
        Meld("en staat er daarna weer op het volume dat de speler zelf koos",
             duckNa > 0.99f, duckNa.ToString("0.00"));
        foreach (string s in les.Spoken) { Detail("gids: " + s); }

        Meld("het gevecht is afgelopen", afgelopen, klok.ToString("0.0") + " seconden");
        Meld("de uitleg staat er VOOR het eerste menu, niet erna",
             spokenBijEersteMenu >= 1, "bij het eerste menu waren er " + spokenBijEersteMenu);
        // An empty string is used when nothing was spoken, so StartsWith fails instead of
        // throwing.
        string eerste = les.Spoken.Count > 0 ? les.Spoken[0] : "";
        Meld("en de eerste les is die over het gevechtsmenu", eerste.StartsWith("guide_battle_menu"), eerste);

        string vialLes = null, raakOfMis = null;
        foreach (string s in les.Spoken)
        {
            if (s == "guide_battle_hurt_vial") { vialLes = s; }
            if (s == "guide_battle_landed" || s == "guide_battle_missed") { raakOfMis = s; }
        }
        Meld("wie de vial uit de kist heeft meegenomen, krijgt de les die naar de tas wijst",
             vialLes != null, "de vial-les is nooit gegeven");
        Meld("en na de eerste klap komt de les over wat er in die regels staat",
             raakOfMis != null, "de tweede les is nooit gekomen");
        string laatste = les.Spoken.Count > 0 ? les.Spoken[les.Spoken.Count - 1] : "";
        // The expected closing lesson depends on the outcome: guide_battle_won after a win,
        // guide_battle_lost after a loss.
        bool gewonnen = BattleScreen.LastBattleWon;
        Detail("het oefengevecht is " + (gewonnen ? "gewonnen" : "verloren"));
        Meld("en na afloop komt de nabeschouwing die bij die afloop hoort", laatste ==
            (gewonnen ? "guide_battle_won" : "guide_battle_lost"), laatste);

        // Elke opname die in het spel afgespeeld kan worden moet in deze build zitten.
        var ontbreekt = new List<string>();
        // Every lesson key must load as an AudioClip from Resources under Dialogue/. Missing keys
        // are counted and listed in the failure message.
        foreach (string sleutel in BattleTutorial.AllLessons)
        {
            if (Resources.Load<AudioClip>("Dialogue/" + sleutel) == null)
            {
                ontbreekt.Add(sleutel);
            }
        }
        Detail((BattleTutorial.AllLessons.Length - ontbreekt.Count) + " van de " + BattleTutorial.AllLessons.Length + " lessen zijn ingesproken");
        Meld("elke les heeft een opname in deze build", ontbreekt.Count == 0, string.Join(", ", ontbreekt.ToArray()));
        Meld("en het geluid van een overgeslagen les wordt weggevraagd voordat het menu een antwoord wil",
             lesZwijgtNaOverslaan, "het scherm liet de opname doorlopen");

        HerstelInstellingen(instellingenPad, bewaardeInstellingen);
    }

    // Het instellingenbestand terugzetten zoals het voor deze rondgang was -- en weghalen
    // als het er toen niet was.
    private static void HerstelInstellingen(string pad, string bewaard)
    {
        // Writes back the saved text, or deletes the file if none existed before. Reload then
        // brings AudioSettings in memory back in line with the file.
        if (bewaard != null) { File.WriteAllText(pad, bewaard); }
        else if (File.Exists(pad)) { File.Delete(pad); }
        AudioSettings.Reload();
        Detail("settings.json teruggezet zoals hij stond");
    }

    // Kiest in het open menu: eerst doorgaan of vechten, anders de sterkste aanval,
    // anders de eerste keuze die niet zegt dat hij is flauwgevallen.
    private static void Antwoord()
    {
        // Works on a copy of the open options. An empty menu gets no answer.
        var mogelijk = new List<string>(AccessibleMenu.OpenOptions);
        if (mogelijk.Count == 0) { return; }

        // Comparisons go through Taal.Tekst so they match the menu's labels. "No, carry on" wins
        // over "Fight", which wins over any attack.
        if (mogelijk.Contains(Taal.Tekst("No, carry on"))) { AccessibleMenu.Choose(Taal.Tekst("No, carry on")); return; }
        if (mogelijk.Contains(Taal.Tekst("Fight"))) { AccessibleMenu.Choose(Taal.Tekst("Fight")); return; }

        string beste = null;
        int kracht = -1;
        foreach (string optie in mogelijk)
        {
            if (optie == null) { continue; }
            int p = WhispDescriber.PowerIn(optie);
            // Only options with a positive PowerIn count. The strict > keeps the earlier option on
            // ties.
            if (p > 0 && p > kracht) { kracht = p; beste = optie; }
        }
        if (beste != null) { AccessibleMenu.Choose(beste); return; }

        foreach (string optie in mogelijk)
        {
            if (optie != null && !WhispDescriber.SaysFainted(optie)) { AccessibleMenu.Choose(optie); return; }
        }
        // When every option reports fainted, the first option is chosen anyway.
        AccessibleMenu.Choose(mogelijk[0]);
    }

    /// <summary>
    /// Prints the tally, ends the session, and quits with 0 only when no check failed.
    /// </summary>
    private void Klaar()
    {
        Zeg("");
        Zeg("=================================================================");
        Zeg("DE RIVAAL -- goed: " + goed + "   fout: " + fout);
        Zeg("=================================================================");
        GameSession.IsActive = false;
        Application.Quit(fout == 0 ? 0 : 1);
    }
}

/// <summary>
/// Single-use frame probe. Its first Update stores Time.frameCount in updateFrame and clears wacht,
/// so later Updates do nothing; the walk polls wacht to learn that this has happened. With
/// bootstDrukNa set, that same frame is also stamped as the pretend skip frame.
/// </summary>
public class FrameProef : MonoBehaviour
{
    public bool wacht = true;
    public int updateFrame = -1;
    public bool bootstDrukNa;

    void Update()
    {
        if (!wacht) { return; }
        updateFrame = Time.frameCount;
        // De druk waarmee de keuze wordt bevestigd, in dit frame.
        if (bootstDrukNa) { BattleScreen.PretendSkipInFrameForTesting = Time.frameCount; }
        wacht = false;
    }
}
