using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A walk followed by eyes rather than by precision, because
/// DevStart jumps you past every cutscene.
///
/// What it checks: a lost battle is supposed to put you
/// back at your rest point, and if there is no
/// home you can reach, you stay where you fell.
///
/// So this walks the case on both sides of
/// it. With no rest point, and with one, where it
/// puts the player in bed. And
/// the Whisp PC is checked to stay open until
/// it is closed, and to do nothing worse than
/// refuse when it has been asked.
/// </summary>
public class BlackoutWalk : MonoBehaviour
{
    /// <summary>
    /// Hospital is the room the bed is searched in and where a known rest point must wake the
    /// player. Elsewhere is where the battles are lost, and it is never a home.
    /// </summary>
    const string Hospital = "hedzar_hospital";
    const string Elsewhere = "hedzar_valley";

    int step;
    int goed;
    int fout;

    public static void Begin()
    {
        // The walk lives on its own GameObject and starts itself from Start, so no caller has to
        // hold or drive it.
        new GameObject("BlackoutWalk").AddComponent<BlackoutWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    void Chapter(string title)
    {
        step++;
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(step + ". " + title.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    static void Say(string line) { Debug.Log(line); }
    static void Detail(string line) { Debug.Log("   " + line); }

    static string Where()
    {
        return LevelLoader.Instance == null ? "(nergens)" : LevelLoader.Instance.CurrentRoomId;
    }

    static string PartyState()
    {
        if (PlayerParty.IsEmpty)
        {
            return "geen Whisps";
        }
        List<string> delen = new List<string>();
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            delen.Add(whisp.DisplayName + " " + whisp.currentHp + "/" + whisp.MaxHp);
        }
        return string.Join(", ", delen.ToArray());
    }

    IEnumerator Run()
    {
        // Yields one frame, so the first chapter runs in a later frame than Start.
        yield return null;

        Chapter("Waar dit begint");
        DevStart.SeedPlayer();
        // -1 is een proefopstelling zonder slot. Zo schrijft deze
        // rondgang niets over een echt opgeslagen spel.
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // De vlaggen die een speler na het begin van het spel al draagt.
        foreach (string vlag in new string[] { "chose_starter", "visited_hedzar_hospital" })
        {
            GameFlags.Set(vlag);
        }
        Say("credits in de hand : " + PlayerWallet.Credits);
        Say("credits op de bank : " + PlayerWallet.BankedCredits);
        Say("rustpunt bekend    : " + RestPoint.Known);

        // ---------------- 1. zonder rustpunt
        Chapter("Eerst zonder rustpunt, want dat is het geval dat niemand test");
        yield return GaNaar(Elsewhere);
        // The rest point is cleared after arriving, so the loss below really has no home to send
        // the player to. 1000 in hand and nothing banked make the expected result exactly 500.
        RestPoint.Reset();
        PlayerWallet.RestoreAll(1000, 0);

        yield return VerliesEenGevecht("Test Trainer");
        yield return WachtOpDeAfloop();

        Say("kamer na afloop    : " + Where() + "  (hoort hedzar_valley te zijn, want er is geen thuis)");
        Say("credits            : " + PlayerWallet.Credits + "  (hoort 500 te zijn)");
        Say("ploeg              : " + PartyState());

        Meld("zonder rustpunt blijft hij staan waar hij viel", Where() == Elsewhere);
        Meld("en het kost hem toch de helft", PlayerWallet.Credits == 500);
        Meld("en zijn ploeg is weer heel", AllesHeel());

        // ---------------- 2. het bed
        Chapter("Dan het bed, dat een plek tot thuis maakt");
        yield return GaNaar(Hospital);
        RoomProp bed = VindBed();
        // Chapters 3 and 5 expect the hospital as home, so without a bed there is nothing left to
        // check. Leaving here also skips the totals and Application.Quit at the end.
        if (bed == null)
        {
            Say("!! geen bed gevonden in hedzar_hospital. De rest van deze rondgang gaat nergens over.");
            yield break;
        }
        Say("bed gevonden: " + bed.name);
        bed.Interact();
        // Two frames give the bed's interaction time to set the rest point before it is read.
        yield return null;
        yield return null;
        Say("rustpunt nu        : " + (RestPoint.Known ? RestPoint.DisplayName : "(nog steeds geen)"));
        Meld("het bed maakt dit tot thuis", RestPoint.Known && RestPoint.RoomId == Hospital);

        // ---------------- 3. met rustpunt
        Chapter("En dan verliezen, ergens anders");
        yield return GaNaar(Elsewhere);
        Say("staat nu in        : " + Where());
        // 5000 sits in the bank next to 1234 in hand. Only the hand is halved, 1234 - 617 = 617,
        // and the bank must still read 5000.
        PlayerWallet.RestoreAll(1234, 5000);
        Say("credits in de hand : " + PlayerWallet.Credits);
        Say("credits op de bank : " + PlayerWallet.BankedCredits + "  (die hoort niemand aan te komen)");

        yield return VerliesEenGevecht("Test Trainer");
        yield return WachtOpDeAfloop();

        Say("");
        Say("kamer na afloop    : " + Where());
        Say("credits in de hand : " + PlayerWallet.Credits);
        Say("credits op de bank : " + PlayerWallet.BankedCredits);
        Say("ploeg              : " + PartyState());

        Meld("hij wordt wakker in het hospitaal", Where() == Hospital);
        Meld("de helft van 1234 is weg, naar beneden afgerond", PlayerWallet.Credits == 617);
        Meld("de bank is niet aangeraakt", PlayerWallet.BankedCredits == 5000);
        Meld("en zijn ploeg is weer heel", AllesHeel());

        // ---------------- 4. is hij weer vrij
        Chapter("En de vraag waar het echt om gaat");
        Say("CutscenePlaying    : " + GameplayInput.CutscenePlaying);
        Say("GuidePlaying       : " + GameplayInput.GuidePlaying);
        Say("een menu open      : " + AccessibleMenu.IsOpen);
        Say("GameplayInput.Blocked: " + GameplayInput.Blocked);
        Meld("de speler kan weer lopen", !GameplayInput.Blocked);

        // ---------------- 5. zonder geld te verliezen
        Chapter("En een verlies waar niets aan vastzit");
        // The rest point set by the bed is still known here, so even a wild loss must end in the
        // hospital.
        yield return GaNaar(Elsewhere);
        PlayerWallet.RestoreAll(800, 0);

        // A null trainer name makes this a wild battle, which is expected to take no credits.
        yield return VerliesEenGevecht(null);
        yield return WachtOpDeAfloop();

        Say("credits            : " + PlayerWallet.Credits + "  (hoort 800 te blijven)");
        Say("kamer              : " + Where());
        Meld("een wilde Whisp kost je geen credits", PlayerWallet.Credits == 800);
        Meld("maar je wordt er wel van wakker in het hospitaal", Where() == Hospital);

        // ---------------- 6. een wilde Whisp te machtig voor hem
        Chapter("En de waarschuwing die dit had kunnen voorkomen");

        // After the earlier losses the party holds one Whisp, so this sets that one to level 8 at
        // full health before the Marrowdeep is judged.
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            whisp.level = 8;
            whisp.RestoreFully();
        }
        Say("ploeg teruggezet op gemiddeld level " + AreaDifficulty.PartyLevel().ToString("0.0"));
        AreaDifficulty.Forget();

        yield return GaNaar("marrowdeep_1");
        // Wachten tot de speler weer vrij is, niet op een vaste pauze,
        // en daarna nog even zodat de kamer bezonken is.
        {
            float dicht = 0f;
            // Capped at 30 seconds of game time, so a room that never releases the player still
            // lets the walk go on and fail below.
            while (GameplayInput.Blocked && dicht < 30f)
            {
                dicht += Time.deltaTime;
                yield return null;
            }
            for (int i = 0; i < 30; i++)
            {
                yield return null;
            }
        }
        Say("kamer              : " + Where());
        // CurrentRoom is whatever LevelLoader holds, so if marrowdeep_1 did not load, the previous
        // room is judged.
        Say("gemiddelde daar    : " + AreaDifficulty.AreaLevel(LevelLoader.Instance.CurrentRoom).ToString("0.0"));
        Say("oordeel            : " + AreaDifficulty.Judge(
                AreaDifficulty.AreaLevel(LevelLoader.Instance.CurrentRoom),
                AreaDifficulty.PartyLevel()));
        Meld("de Marrowdeep wordt als te zwaar herkend", AreaDifficulty.Judge(
                AreaDifficulty.AreaLevel(LevelLoader.Instance.CurrentRoom), AreaDifficulty.PartyLevel())
            == AreaDifficulty.Verdict.Danger);

        // Een melding die je niet hoort, bestaat niet. De opname moet er
        // dus zijn, en de speler moet gewoon kunnen doorlopen terwijl hij
        // spreekt.
        AudioClip opname = Resources.Load<AudioClip>("Dialogue/warn_area_danger");
        Say("opname             : " + (opname == null ? "ONTBREEKT" : opname.length.ToString("0.0") + " seconden"));
        // A clip of one second or less counts as missing.
        Meld("en er is een opname van de professor om het te zeggen",
            opname != null && opname.length > 1f);
        Meld("de speler kan gewoon doorlopen terwijl het gezegd wordt",
            !GameplayInput.Blocked);

        // En uit moet hij werkelijk uit.
        AreaDifficulty.Forget();
        // This half records no result and is read from the log by eye. Warnings are switched back
        // on before the PC chapter.
        AudioSettings.SetAreaWarnings(false);
        yield return GaNaar(Elsewhere);
        yield return GaNaar("marrowdeep_2");
        { int i = 0; while (i < 10) { yield return null; i++; } }
        Say("met de waarschuwingen uit: geen melding hierboven hoort er ook geen te zijn.");
        AudioSettings.SetAreaWarnings(true);

        // ---------------- 7. de Whisp PC
        Chapter("De Whisp PC blijft open tot je hem zelf sluit");
        yield return GaNaar(Hospital);
        // Each menu is recognised by an option that only it shows: "Item storage" for the
        // computer, "Take out an item" for item storage, "Withdraw a Whisp" for Whisp storage.
        RoomProp pc = VindPc();
        Meld("er staat een Whisp PC in het ziekenhuis", pc != null);
        if (pc != null)
        {
            pc.Interact();
            yield return null;
            Meld("hij gaat open", InMenu("Item storage"));

            KiesMet("Item storage");
            yield return null;
            Meld("de item-opslag gaat open", InMenu("Take out an item"));

            // Dit moet eruit kunnen, en hij moet blijven staan. Een knop
            // die op dat moment niets doet kost niets.
            KiesMet("Take out an item");
            yield return null;
            Meld("en een lege plank zet je niet buiten", InMenu("Take out an item"));

            KiesMet("Back");
            yield return null;
            Meld("en Back brengt je terug bij de computer", InMenu("Whisp storage"));

            KiesMet("Whisp storage");
            yield return null;
            Meld("de Whisp-kast gaat open", InMenu("Withdraw a Whisp"));
            // VerliesEenGevecht trims the party to its first member, so exactly one remains here.
            // That makes the next deposit a deposit of the last Whisp.
            Meld("de rondgang draagt er hier precies een", PlayerParty.Members.Count == 1);

            KiesMet("Deposit a Whisp");
            yield return null;
            Meld("hij weigert je laatste Whisp, en zet je niet buiten", InMenu("Withdraw a Whisp"));

            // A second Whisp makes a deposit allowed, so the next steps can check that the menu
            // survives a real change.
            PlayerParty.Add(WhispInstance.Create("Zagpup", 10));
            int metHun = PlayerParty.Members.Count;
            Meld("er lopen er nu twee mee", metHun == 2);

            // En nu werkelijk sluiten: een Whisp wegzetten, en hem dan
            // niet achter ons dicht laten vallen.
            KiesMet("Deposit a Whisp");
            yield return null;
            Meld("de lijst met je ploeg staat er", AccessibleMenu.IsOpen);

            // Option 0 of the party list is chosen, whatever it is. The count check below is what
            // shows that a Whisp left the party.
            KiesEerste();
            yield return null;
            Meld("er is er een weggezet", PlayerParty.Members.Count == metHun - 1);
            Meld("EN HET MENU STAAT ER NOG", InMenu("Withdraw a Whisp"));

            KiesMet("Back");
            yield return null;
            Meld("Back brengt je terug bij de computer", InMenu("Item storage"));

            KiesMet("Close");
            yield return null;
            Meld("en pas Close sluit hem", !AccessibleMenu.IsOpen);
        }

        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log("BLACKOUT WALK  goed: " + goed + "   fout: " + fout);
        Debug.Log("=================================================================");

        GameSession.IsActive = false;
        // Exit code 0 only when no check failed, 1 otherwise. Unity ignores Application.Quit in
        // the Editor.
        Application.Quit(fout == 0 ? 0 : 1);
    }

    void Meld(string wat, bool waar)
    {
        // Every check goes through here. The totals printed at the end are these two counters.
        if (waar)
        {
            goed++;
            Debug.Log("   OK    " + wat);
        }
        else
        {
            fout++;
            Debug.LogError("   FOUT  " + wat);
        }
    }

    static bool AllesHeel()
    {
        // Also true for an empty party, since then nothing is below full health.
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            if (whisp.currentHp < whisp.MaxHp)
            {
                return false;
            }
        }
        return true;
    }

    IEnumerator GaNaar(string room, string spawn = null)
    {
        // A failed load is only logged. The five frames are waited either way, and the checks
        // after it show where the player ended up.
        if (!LevelLoader.Instance.LoadRoom(room, spawn))
        {
            Say("!! kon " + room + " niet laden.");
        }
        for (int i = 0; i < 5; i++)
        {
            yield return null;
        }
    }

    static RoomProp VindPc()
    {
        foreach (RoomProp prop in FindObjectsOfType<RoomProp>())
        {
            if (prop.interactionType == "pc_storage")
            {
                return prop;
            }
        }
        return null;
    }

    static bool InMenu(string fragment)
    {
        // Matches by substring, on the translated text or on the English fragment, so a label with
        // extra words or a count still matches. A closed menu always gives false.
        if (!AccessibleMenu.IsOpen || AccessibleMenu.OpenOptions == null)
        {
            return false;
        }
        string gezocht = Vertaald(fragment);
        foreach (string optie in AccessibleMenu.OpenOptions)
        {
            if (optie != null && (optie.Contains(gezocht) || optie.Contains(fragment)))
            {
                return true;
            }
        }
        return false;
    }

    static bool KiesMet(string fragment)
    {
        // Chooses the first option that matches, as InMenu would find it. Callers ignore the
        // result, so a choice that did not happen shows up in the next InMenu check.
        if (!AccessibleMenu.IsOpen || AccessibleMenu.OpenOptions == null)
        {
            return false;
        }
        string gezocht = Vertaald(fragment);
        foreach (string optie in AccessibleMenu.OpenOptions)
        {
            if (optie != null && (optie.Contains(gezocht) || optie.Contains(fragment)))
            {
                return AccessibleMenu.Choose(optie);
            }
        }
        return false;
    }

    // De labels met een getal in het midden vult de kast aan met het
    // aantal, en dat deel zit nooit in de vertaling. Daarom wordt hier
    // alleen gezocht op het stuk vóór het getal.
    static string Vertaald(string fragment)
    {
        if (fragment == "Take out an item")
        {
            return Taal.VoorHetGat("Take out an item, {0} in storage");
        }
        if (fragment == "Deposit a Whisp")
        {
            return Taal.VoorHetGat("Deposit a Whisp, {0} in your party");
        }
        if (fragment == "Withdraw a Whisp")
        {
            return Taal.VoorHetGat("Withdraw a Whisp, {0} in storage");
        }
        // Any other fragment is looked up whole.
        return Taal.Tekst(fragment);
    }

    static bool KiesEerste()
    {
        // False on a closed or empty menu, instead of indexing an empty list.
        if (!AccessibleMenu.IsOpen || AccessibleMenu.OpenOptions == null || AccessibleMenu.OpenOptions.Count == 0)
        {
            return false;
        }
        return AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
    }

    static RoomProp VindBed()
    {
        foreach (RoomProp prop in FindObjectsOfType<RoomProp>())
        {
            if (prop.interactionType == "heal_whisp")
            {
                return prop;
            }
        }
        return null;
    }

    /// <summary>
    /// Brengt de ploeg terug tot één Whisp op 1 hitpoint en start dan pas
    /// het gevecht, tegen een tegenstander veertig levels hoger, en kiest
    /// steeds door tot het gevecht voorbij is.
    /// </summary>
    IEnumerator VerliesEenGevecht(string trainerName)
    {
        // Members[0] is read before anything is removed and stays in the party. This needs at
        // least one member.
        WhispInstance sterkste = PlayerParty.Members[0];
        while (PlayerParty.Members.Count > 1)
        {
            PlayerParty.Remove(PlayerParty.Members[PlayerParty.Members.Count - 1]);
        }
        sterkste.currentHp = 1;

        // Same species, forty levels higher, capped at 100. A level 8 Whisp meets a level 48, and
        // a level 70 one meets level 100.
        WhispInstance tegenstander =
            WhispInstance.Create(sterkste.speciesName, Mathf.Min(ExperienceTable.MaxLevel, sterkste.level + 40));
        if (tegenstander == null)
        {
            Say("!! geen tegenstander te maken.");
            yield break;
        }
        Say("gaat verliezen: " + sterkste.DisplayName + " op 1 hitpoint tegen level "
            + tegenstander.level + (string.IsNullOrEmpty(trainerName) ? " in het wild" : " van " + trainerName));

        bool klaar = false;
        // The battle gets its own copy of the party list.
        List<WhispInstance> team = new List<WhispInstance>(PlayerParty.Members);
        List<WhispInstance> vijand = new List<WhispInstance> { tegenstander };
        BattleScreen.Begin(team, vijand, trainerName, "Something appeared!", delegate (bool _)
        {
            klaar = true;
        }, true);

        float gewacht = 0f;
        // Capped at 90 seconds of game time. A battle that never calls back is reported below
        // instead of being waited on forever.
        while (!klaar && gewacht < 90f)
        {
            gewacht += Time.deltaTime;
            if (AccessibleMenu.IsOpen)
            {
                // Copied before Choose, so the checks below read the options as they were before
                // any choice.
                List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
                // Declining comes first, then Fight, then whatever is listed first, so the battle
                // keeps moving toward the loss.
                if (opties.Contains(Taal.Tekst("No, carry on")))
                {
                    AccessibleMenu.Choose(Taal.Tekst("No, carry on"));
                }
                else if (opties.Contains(Taal.Tekst("Fight")))
                {
                    AccessibleMenu.Choose(Taal.Tekst("Fight"));
                }
                else if (opties.Count > 0)
                {
                    AccessibleMenu.Choose(opties[0]);
                }
            }
            yield return null;
        }
        Say(klaar ? "het gevecht is afgelopen." : "!! het gevecht liep vast.");
    }

    IEnumerator WachtOpDeAfloop()
    {
        float gewacht = 0f;
        // Waits until both the blackout and the input block clear, at most 45 seconds of game
        // time.
        while ((Blackout.Pending || GameplayInput.Blocked) && gewacht < 45f)
        {
            gewacht += Time.deltaTime;
            yield return null;
        }
        if (gewacht >= 45f)
        {
            Say("!! na 45 seconden staat de wereld nog steeds op slot. Dat is de hang.");
        }
        // Even wachten, anders meet dit nog vóór de afloop de kamer
        // heeft gewisseld.
        for (int i = 0; i < 10; i++)
        {
            yield return null;
        }
    }
}
