using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the Guardian at the bottom of the channel through each of its
/// endings: beaten, caught, caught and named, caught after a long wait over
/// the name, left behind, and caught or left behind after reloading a save
/// made on the bottom.
/// </summary>
public class GuardianWalk : RoomWalker
{
    /// <summary>
    /// Counts passed checks; fout also decides the exit code when the run ends.
    /// </summary>
    int goed;
    int fout;

    /// <summary>
    /// Menu choices made before a Vessel is tried. The test is beurten &gt; 8, so the first throw
    /// comes on the ninth choice at the earliest.
    /// </summary>
    const int VerzwakkenTot = 8;

    public static void Begin()
    {
        new GameObject("GuardianWalk").AddComponent<GuardianWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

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
            // Appends extra only when it is not empty. extra must not be null, because Length is
            // read on it.
            Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
        }
    }

    /// <summary>Waits the given number of frames.</summary>
    static IEnumerator Beelden(int n)
    {
        for (int i = 0; i < n; i++)
            yield return null;
    }

    /// <summary>Waits until the condition holds or the time runs out.</summary>
    static IEnumerator WachtTot(Func<bool> klaar, float seconden)
    {
        // Uses scaled Time.time. Running out of time is not a failure here, so each caller checks
        // the condition again afterwards.
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot)
            yield return null;
    }

    IEnumerator Run()
    {
        // Waits one frame so the scene is up before the player is seeded.
        yield return null;

        Chapter("Waar dit begint");
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // Reset at the end to null, not false, because this setting is nullable.
        SceneDialogue.PretendVoiceClipsForTesting = false;
        DialogueAdvance.PretendInstantForTesting = true;
        // English is set before any ending, so every Taal.Tekst lookup below matches the English
        // menu labels.
        Taal.Kies(Taal.Keuze.Engels);
        yield return EenAfloop("VERSLAAN", Afloop.Verslaan);
        yield return EenAfloop("VANGEN", Afloop.Vangen);
        yield return EenAfloop("VANGEN EN EEN NAAM GEVEN", Afloop.VangenEnNoemen);
        yield return EenAfloop("VANGEN EN LANG OVER DE NAAM DOEN", Afloop.VangenEnLangNadenken);
        yield return EenAfloop("OPGEVEN", Afloop.Opgeven);
        yield return EenAfloop("VANGEN NA EEN SAVE OP DE BODEM", Afloop.VangenNaHerlaad);
        yield return EenAfloop("OPGEVEN NA EEN SAVE OP DE BODEM", Afloop.OpgevenNaHerlaad);
        SceneDialogue.PretendVoiceClipsForTesting = null;
        DialogueAdvance.PretendInstantForTesting = false;

        Say("");
        Say("DE WACHTER OP DE BODEM -- goed: " + goed + "   fout: " + fout);

        // The session is closed one frame before quitting. The exit code is 1 when any check
        // failed. In the Editor, Quit does nothing.
        GameSession.IsActive = false;
        yield return null;
        Application.Quit(fout == 0 ? 0 : 1);
    }

    /// <summary>Whether this was one of the walks that swims away without fighting.</summary>
    static bool GeeftOp(Afloop hoe)
    {
        return hoe == Afloop.Opgeven || hoe == Afloop.OpgevenNaHerlaad;
    }

    /// <summary>Whether the Vessel is meant to be thrown at all, before or after a name.</summary>
    static bool WilVangen(Afloop hoe)
    {
        // Beating it and both give-up endings are the only walks that never throw.
        return !GeeftOp(hoe) && hoe != Afloop.Verslaan;
    }

    /// <summary>Whether the walk is put down in the middle and played out again from a save.</summary>
    static bool NaHerlaad(Afloop hoe)
    {
        return hoe == Afloop.VangenNaHerlaad || hoe == Afloop.OpgevenNaHerlaad;
    }

    /// <summary>One full run of the Guardian from where you drop into the channel.</summary>
    IEnumerator EenAfloop(string naam, Afloop hoe)
    {
        Chapter("De bodem van het kanaal: " + naam);

        // Each ending starts from this same set of flags. The WantsYou check just below reads the
        // state set here and by the Herhaling reset.
        GameFlags.RestoreAll(new string[]
        {
            "chose_starter", "harmony_defeated", "seen_whisker_bay", "seen_whisker_pier",
            "visited_hedzar_hospital", "visited_polino_hospital", "visited_rupon_hospital",
            "visited_whisker_hospital", "pyrebrute_settled",
        });
        Herhaling.VergeetVoorTesting();

        Meld("de diepte wil deze speler hebben", DeepGuardian.WantsYou);

        DevStart.SeedPlayer();

        var ploeg = new List<WhispInstance>();
        foreach (var nm in new string[] { "Torrentmaw", "Glaciertusk", "Miragewyrm", "Blackdamp" })
        {
            // An unknown species gives null and is skipped, so the party can end up smaller than
            // four.
            var w = WhispInstance.Create(nm, 80);
            if (w != null) ploeg.Add(w);
        }
        PlayerParty.RestoreAll(ploeg.ToArray());
        PlayerParty.HealAll();

        foreach (var st in new string[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp", "Bolt Stamp", "Frost Stamp", "Ash Stamp", "Mire Stamp", "Feather Stamp" })
            PlayerWallet.AwardStamp(st);

        //
        // Tops the bag up with twenty Vessels only when it holds fewer than
        // twenty, then adds the Legendary Vessel.
        //
        if (ItemListing.InCategory("Vessels").Count < 20)
        {
            for (int vessel = 0; vessel < 20; vessel++)
            {
                PlayerInventory.Add(new ItemData
                {
                    name = "Vessel",
                    category = "Vessels",
                    description = "Thrown at a weakened wild Whisp to catch it.",
                });
            }
        }
        // Added on every ending, including the later ones.
        PlayerInventory.Add(new ItemData
        {
            name = "Legendary Vessel",
            category = "Vessels",
            description = "It holds whatever it is thrown at. There is one.",
        });
        Detail("Vessels in de tas: " + ItemListing.InCategory("Vessels").Count
               + ", waaronder de Legendary Vessel");

        yield return Arrive("whisker_pier", "from_bay");

        var flinch = LevelLoader.Instance.ResolveNamedTarget("Captain Flinch");
        Meld("Captain Flinch ligt aan de pier", flinch != null);
        // A failed check ends only this ending. The checks after it are neither passed nor failed.
        if (flinch == null) yield break;

        var captain = flinch.GetComponent<CaptainFlinch>();
        Meld("en hij vaart", captain != null);
        if (captain == null) yield break;

        captain.Begin();

        //
        // The departure: the question, then the fall to the bottom.
        //
        yield return WachtTot(() => AccessibleMenu.IsOpen, 60f);
        // If the question never opens within 60 seconds, the walk goes on and relies on the room
        // check below.
        if (AccessibleMenu.IsOpen)
        {
            Detail("hij vraagt: " + AccessibleMenu.CurrentTitle);
            //
            // English is chosen at the top of the run, so "Yes" is asked for
            // through Taal as the English line.
            //
            AccessibleMenu.Choose(Taal.Tekst("Yes"));
        }

        yield return WachtTot(() => LevelLoader.Instance.CurrentRoomId == "channel_deep", 180f);
        Meld("je wordt naar de bodem van het kanaal getrokken",
             LevelLoader.Instance.CurrentRoomId == "channel_deep",
             "je staat in " + LevelLoader.Instance.CurrentRoomId);
        if (LevelLoader.Instance.CurrentRoomId != "channel_deep") yield break;

        Say("staat op " + Where());
        Objective();

        //
        // Saves the flags and the player's place, forgets the captain, puts
        // the flags back and loads the room again where the player stood.
        //
        if (NaHerlaad(hoe))
        {
            // Waits for the arrival cutscene to end, so the saved position is where the player
            // stands once control returns.
            yield return WachtTot(() => !GameplayInput.CutscenePlaying, 60f);
            yield return Settle();

            Detail("-> slaat hier op, sluit het spel af en laadt de save weer");
            // The flags are captured before Forget and put back after it. The reload then sees the
            // flags as they were saved, not as Forget left them.
            var vlaggen = GameFlags.GetAll();
            // With no player, the save falls back to the origin facing angle 0.
            Vector3 waar = RoomWalker.Player != null ? RoomWalker.Player.position : Vector3.zero;
            float hoek = RoomWalker.Player != null ? RoomWalker.Player.eulerAngles.y : 0f;

            CaptainFlinch.Forget();
            GameFlags.RestoreAll(vlaggen);

            bool geladen = LevelLoader.Instance.LoadRoom("channel_deep", waar, hoek);
            Meld("de save laadt op de bodem van het kanaal",
                 geladen && LevelLoader.Instance.CurrentRoomId == "channel_deep");
            yield return Settle();
            Meld("en de wachter staat er weer",
                 LevelLoader.Instance.ResolveNamedTarget("Brinebrute") != null,
                 "");
        }

        if (GeeftOp(hoe))
        {
            Detail("-> zwemt naar boven zonder te vechten");
            DeepGuardian.SwimForTheSurface();
        }
        else
        {
            yield return HetGevecht(hoe);
        }

        // The room change can take up to 300 seconds, because a whole fight may come before it.
        yield return WachtTot(() => LevelLoader.Instance.CurrentRoomId != "channel_deep", 300f);
        yield return WachtTot(() => !GameplayInput.CutscenePlaying, 180f);
        yield return Settle();

        var later = LevelLoader.Instance.CurrentRoomId;
        Say("staat nu in " + later);
        Meld("je staat niet meer op de bodem van het kanaal", later != "channel_deep", later);
        // Every ending, fought or not, is expected to finish on sunlaid_beach.
        Meld("de overtocht is afgemaakt en je staat op het strand", later == "sunlaid_beach", later);
        Meld("en de wereld is weer van de speler", !GameplayInput.CutscenePlaying);

        //
        // Each ending leaves the flags in a different state.
        //
        bool Keerde = !GeeftOp(hoe);
        Meld(Keerde ? "de wachter is weg voorgoed" : "de wachter staat er nog",
             GameFlags.IsSet("brinebrute_settled") == Keerde,
             "vlag: " + GameFlags.IsSet("brinebrute_settled"));
        if (Keerde)
        {
            Meld("en de zwarte Whisp heeft geantwoord", GameFlags.IsSet("guardian_two_answered"));
        }
        // This flag must be cleared in every ending.
        Meld("en de overtocht is uit de vlaggen",
             !GameFlags.IsSet("channel_crossing_homeward"));

        if (WilVangen(hoe))
        {
            //
            // The caught Guardian has to be either in the party or in storage.
            //
            bool inPloeg = false;
            // The caught Guardian may land in either place, so both are searched.
            foreach (var lid in PlayerParty.Members)
            {
                if (lid.speciesName == "Brinebrute") inPloeg = true;
            }
            bool inOpslag = false;
            foreach (var bewaard in WhispStorage.Stored)
            {
                if (bewaard.speciesName == "Brinebrute") inOpslag = true;
            }
            Meld("en de gevangen wachter is van jou", inPloeg || inOpslag,
                 "ploeg: " + inPloeg + ", opslag: " + inOpslag);
        }
    }

    /// <summary>
    /// Fights the Guardian: attack until enough choices have been made, then
    /// throw a Vessel where catching is the thing being tried, and answer the
    /// naming question the way this run was told to.
    /// </summary>
    IEnumerator HetGevecht(Afloop hoe)
    {
        var wacht = LevelLoader.Instance.ResolveNamedTarget("Brinebrute");
        Meld("de wachter staat er", wacht != null);
        if (wacht == null) yield break;

        //
        // Talking to it is what starts the fight.
        //
        var station = wacht.GetComponent<IInteractable>();
        // Without an IInteractable nothing starts, and the 60-second wait below then fails the
        // check.
        station?.Interact();

        yield return WachtTot(() => BattleScreen.InBattle, 60f);
        Meld("het gevecht begint", BattleScreen.InBattle);
        if (!BattleScreen.InBattle) yield break;

        int beurten = 0;
        bool gegooid = false;

        // 400 menu choices caps a battle that never ends.
        while (BattleScreen.InBattle && beurten < 400)
        {
            if (!AccessibleMenu.IsOpen)
            {
                yield return null;
                continue;
            }

            var opties = new List<string>(AccessibleMenu.OpenOptions);
            if (opties.Count == 0)
            {
                yield return null;
                continue;
            }

            // Counts menu choices, not battle turns. Naming questions count as choices too.
            beurten++;
            // Once past VerzwakkenTot, the bag is tried again on every choice that offers it.
            if (WilVangen(hoe) && beurten > VerzwakkenTot
                && opties.Contains(Taal.Tekst("Bag")))
            {
                AccessibleMenu.Choose(Taal.Tekst("Bag"));
                yield return Beelden(2);

                // "Vessels" is matched as written, not through Taal.
                if (AccessibleMenu.IsOpen
                    && new List<string>(AccessibleMenu.OpenOptions).Contains("Vessels"))
                {
                    AccessibleMenu.Choose("Vessels");
                    yield return Beelden(2);

                    var in_zak = new List<string>(AccessibleMenu.OpenOptions);
                    string naam = null;
                    foreach (var nm in in_zak)
                    {
                        // The Legendary Vessel is preferred whenever it is listed.
                        if (nm.Contains("Legendary Vessel")) naam = nm;
                    }
                    // Failing that, the first entry is thrown, unless that entry is the Back row.
                    if (naam == null && in_zak.Count > 0
                        && !in_zak[0].StartsWith(Taal.Tekst("Back")))
                    {
                        naam = in_zak[0];
                    }

                    if (naam != null)
                    {
                        if (!gegooid) Detail("-> gooit " + naam);
                        gegooid = true;
                        AccessibleMenu.Choose(naam);
                        yield return Beelden(2);
                        continue;
                    }
                }
            }

            //
            // The naming question: either of the two answers, by what this
            // run has been told to be.
            //
            string nee = null, ja = null;
            foreach (var keuze in opties)
            {
                if (keuze == null) continue;
                // The line is filled with nothing and trimmed, leaving only the text before the
                // name. StartsWith then matches whatever name follows.
                if (keuze.StartsWith(Taal.Tekst("No, it stays {0}", "").TrimEnd())) nee = keuze;
                if (keuze == Taal.Tekst("Yes, give it a name")) ja = keuze;
            }
            if (nee != null || ja != null)
            {
                // Only the two naming walks answer yes. Every other walk answers no when no is
                // offered.
                if ((hoe == Afloop.VangenEnNoemen || hoe == Afloop.VangenEnLangNadenken) && ja != null)
                {
                    Detail("-> de naamvraag: " + ja);
                    AccessibleMenu.Choose(ja);
                    //
                    // Up to thirty seconds for the naming line to open.
                    //
                    yield return WachtTot(() => NameEntry.IsOpen, 30f);
                    Meld("het typveld gaat open", NameEntry.IsOpen);

                    //
                    // The slow run takes a minute over the name, longer than
                    // the 45-second return clock.
                    //
                    if (hoe == Afloop.VangenEnLangNadenken)
                    {
                        Detail("-> doet er zestig seconden over, langer dan de terugkeerklok van 45");
                        // WaitForSeconds runs on scaled time. Sixty seconds outlasts the 45-second
                        // clock, so the name is typed after that clock has run out.
                        yield return new WaitForSeconds(60f);
                    }

                    // If the field closed during the wait, no name is typed and no check is
                    // recorded.
                    if (NameEntry.IsOpen)
                    {
                        bool gedaan = NameEntry.TypeAndConfirm("Zeurt");
                        Meld("en de naam wordt aangenomen", gedaan);
                    }

                    yield return Beelden(4);
                    continue;
                }

                if (nee != null)
                {
                    Detail("-> de naamvraag: " + nee);
                    AccessibleMenu.Choose(nee);
                    yield return Beelden(2);
                    continue;
                }
            }

            //
            // Prefers a fight action over the bag, running away, switching
            // Whisps or a fainted Whisp.
            //
            var gevecht = new List<string>();
            foreach (var keuze in opties)
            {
                if (keuze == null) continue;
                // Filters out every option that is not a move.
                if (WhispDescriber.SaysFainted(keuze)) continue;
                if (keuze == Taal.Tekst("Bag")) continue;
                if (keuze == Taal.Tekst("Run")) continue;
                if (keuze == Taal.Tekst("Whisps")) continue;
                gevecht.Add(keuze);
            }
            // Rotates through the moves by choice count. With 4 moves, choice 9 picks index 1. If
            // everything was filtered out, the first option is taken.
            AccessibleMenu.Choose(
                gevecht.Count > 0
                    ? gevecht[beurten % gevecht.Count]
                    : opties[0]);
            yield return Beelden(2);
        }

        bool WilGooien = WilVangen(hoe);
        Detail("het gevecht is voorbij na " + beurten + " keuzes"
               + (WilGooien ? (gegooid ? ", en er is gegooid" : ", maar er is NIET gegooid") : ""));
        // Only the catching walks require a throw.
        if (WilGooien) Meld("er is een Vessel gegooid", gegooid);
    }

    enum Afloop
    {
        Verslaan,
        Vangen,
        VangenEnNoemen,
        VangenEnLangNadenken,
        Opgeven,
        VangenNaHerlaad,
        OpgevenNaHerlaad,
    }
}
