using System.Collections;
using UnityEngine;

// The hatchery, played the way a player plays it:
//
//   * walking up to HATCHMASTER OBERROW, he greets you in his own voice
//   * after that his list of the Whisps you carry opens
//   * saying no sends him home in his own words, and costs nothing
//   * the pairing, the refusal when you cannot pay and the handing over of the
//     young are his own lines too, and he asks for a name himself
//   * with a full party the young goes to the first empty box instead
//   * and with empty hands it is a conversation, not an empty list
public class BreederWalk : MonoBehaviour
{
    const string Hatchery = "serhexam_breeder";
    const string Oberrow = "Hatchmaster Oberrow";

    int goed;
    int fout;

    /// <summary>
    /// Spawns a host object whose Start launches the walk, so the run begins a frame later rather
    /// than inside this call.
    /// </summary>
    public static void Begin()
    {
        new GameObject("BreederWalk").AddComponent<BreederWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    static void Zeg(string r) { Debug.Log(r); }

    static void Detail(string r) { Debug.Log("    " + r); }

    /// <summary>
    /// Every check passes through here, so the totals Klaar prints count each call once. The extra
    /// detail is shown only on a failure, and only when it is non-empty.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (!string.IsNullOrEmpty(extra) ? "  (" + extra + ")" : "")); }
    }

    void Hoofdstuk(string t)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(t.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    /// <summary>
    /// A room that fails to load is only logged, not counted. It surfaces later as a failed lookup
    /// or check, and the six-frame wait runs either way.
    /// </summary>
    IEnumerator Ga(string kamer, string spawn)
    {
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    static Transform Ding(string naam)
    {
        // Null when there is no LevelLoader instance, not only when nothing by that name exists.
        return LevelLoader.Instance == null ? null : LevelLoader.Instance.ResolveNamedTarget(naam);
    }

    // A cutscene is not over the moment its music ENDS: its last line riding the hatch
    // back is still ten seconds of it, and walking to the door then is walking out while
    // somebody is talking. Walk while you are talking.
    IEnumerator Uitspreken(float grens = 40f)
    {
        // The default limit is 40 seconds of game time, so a gate that never clears slows the run
        // but cannot hang it.
        float t = 0f;
        while (DialogueGate.IsSpeaking && t < grens) { t += Time.deltaTime; yield return null; }
        // Three more frames after the voice stops give whatever follows the speech time to open.
        for (int i = 0; i < 3; i++) yield return null;
    }

    // True when COLD SPEECH -- which is what ScreenReader.Say is -- read something
    // this frame. A voiced scene clip reads nothing, so that says he is speaking;
    // a box read aloud says he is not.
    static bool SprakDeLezer()
    {
        // Two frames of slack cover the two yields callers make after a choice. A line read on
        // frame 100 still counts when checked on frame 102.
        return Time.frameCount - SapiSpeech.LastSpokenFrame <= 2;
    }

    // A line the player never HEARS and a line the player HEARS are two different
    // promises, and a test that checks the wrong one of them passes while the
    // player is talking over it. With the recording on, what he is SAID must be
    // what the player hears and never the screen reader too; with it off, he speaks
    // through the reader.
    void ZijnZin(string wat, bool lezerSprak, string regel)
    {
        // With recordings audible the expected line is not compared at all: passing means only
        // that the reader stayed silent.
        if (SceneDialogue.OpnamesKlinken)
        {
            Meld(wat, !lezerSprak, "hij zei: " + SapiSpeech.LastSpoken);
            return;
        }
        // Contains, not equality, so the reader may say more around his line.
        string gelezen = Taal.Tekst(regel);
        Meld("de schermlezer leest zijn regel voor (" + wat + ")",
             lezerSprak && SapiSpeech.LastSpoken != null && SapiSpeech.LastSpoken.Contains(gelezen),
             "gezegd: " + SapiSpeech.LastSpoken + "  verwacht: " + gelezen);
    }

    /// <summary>
    /// Used only as failure detail, so it never throws on a closed menu.
    /// </summary>
    static string Regels()
    {
        return !AccessibleMenu.IsOpen || AccessibleMenu.OpenOptions == null
            ? "er is geen menu"
            : string.Join(" / ", new System.Collections.Generic.List<string>(AccessibleMenu.OpenOptions).ToArray());
    }

    IEnumerator Run()
    {
        yield return null;
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // He weighs what YOU carry, so the names must be real ones.
        PlayerParty.RestoreAll(new WhispInstance[] { WhispInstance.Create("Torrentmaw", 40) });
        // Money only accumulates across the walk. The refusal step below sets an exact balance
        // instead of relying on this sum.
        PlayerWallet.Earn(10000);
        yield return null;

        Hoofdstuk("De acht opnames staan er");
        // All eight clips must load from Resources/Dialogue, whether or not a later step plays
        // them.
        foreach (string id in new[]
        {
            "serhexam_oberrow", "serhexam_oberrow_empty", "serhexam_oberrow_farewell",
            "serhexam_oberrow_confirm", "serhexam_oberrow_short",
            "serhexam_oberrow_young", "serhexam_oberrow_young_stored", "serhexam_oberrow_name"
        })
            Meld(id + " is te laden", Resources.Load<AudioClip>("Dialogue/" + id) != null);

        Hoofdstuk("En hij begroet je er ook mee");
        yield return Ga(Hatchery, "from_village");

        var hij = Ding(Oberrow);
        Meld("Oberrow staat er", hij != null);
        // Every later step dereferences him, so the run ends here instead of throwing.
        if (hij == null) { Klaar(); yield break; }

        // The frame of the last reader line before interacting. A change after it means the reader
        // spoke.
        int voor = SapiSpeech.LastSpokenFrame;
        hij.GetComponent<IInteractable>().Interact();
        // Two frames for the interaction to take hold before anything is read.
        yield return null;
        yield return null;
        var fokker = hij.GetComponent<WhispBreeder>();
        Meld("en hij is een fokker", fokker != null);
        if (fokker == null) { Klaar(); yield break; }

        ZijnZin("de schermlezer zegt zijn begroeting niet", !(SapiSpeech.LastSpokenFrame == voor),
                fokker.introLine);
        Meld("  en er klinkt een stem", DialogueGate.IsSpeaking);
        yield return Uitspreken();

        // And THEN his list opens: being spoken over is no reason for it to stay shut.
        Meld("en daarna gaat zijn lijst open", AccessibleMenu.IsOpen);
        Detail("titel: " + AccessibleMenu.CurrentTitle);
        Meld("  en de wereld is weer van jou", !GameplayInput.CutscenePlaying);

        Hoofdstuk("En hij neemt afscheid als je weggaat");
        Meld("er staat een Whisp in zijn lijst",
             AccessibleMenu.OpenOptions != null && AccessibleMenu.OpenOptions.Count > 0);
        if (AccessibleMenu.IsOpen) AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        yield return Uitspreken();

        Meld("hij vraagt of je het zeker weet", AccessibleMenu.IsOpen);
        Detail("titel: " + AccessibleMenu.CurrentTitle);

        voor = SapiSpeech.LastSpokenFrame;
        // Choose reports whether the option existed, which is what this check counts.
        Meld("en 'No' staat erin", AccessibleMenu.Choose(Taal.Tekst("No")));
        yield return null;
        yield return null;
        ZijnZin("hij zegt gedag, en niet de schermlezer", !(SapiSpeech.LastSpokenFrame == voor),
                fokker.farewellLine);
        Meld("  en er klinkt een stem", DialogueGate.IsSpeaking);
        yield return Uitspreken();
        Meld("  en er gaat daarna geen lijst meer open", !AccessibleMenu.IsOpen);

        Hoofdstuk("En de handel zelf gaat ook in zijn stem");
        // The first visit may have changed party and wallet, so both are set again before the
        // reload.
        PlayerParty.RestoreAll(new WhispInstance[] { WhispInstance.Create("Torrentmaw", 40) });
        PlayerWallet.Earn(10000);
        yield return Ga(Hatchery, "from_village");
        // Looked up again because the room was reloaded. The earlier reference belonged to the
        // previous load.
        hij = Ding(Oberrow);

        hij.GetComponent<IInteractable>().Interact();
        yield return Uitspreken();
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        yield return null;
        yield return null;
        ZijnZin("na het kiezen zegt de schermlezer niets", SprakDeLezer(), fokker.confirmLine);
        Meld("  en er klinkt een stem", DialogueGate.IsSpeaking);
        // And never before it: the player is just as little supposed to pick his
        // second Whisp with somebody talking over him.
        yield return Uitspreken();
        Meld("en dan pas gaat de vraag open", AccessibleMenu.IsOpen);
        Detail("titel: " + AccessibleMenu.CurrentTitle);
        Meld("  en de titel noemt welke van jou het is",
             AccessibleMenu.CurrentTitle != null && AccessibleMenu.CurrentTitle.Contains("Torrentmaw"),
             AccessibleMenu.CurrentTitle);
        Meld("  en welk jong eruit komt",
             AccessibleMenu.CurrentTitle != null && AccessibleMenu.CurrentTitle.Contains("Rillsnap"),
             AccessibleMenu.CurrentTitle);

        Hoofdstuk("En als je het niet kunt betalen");
        // Leaves exactly 3600, however much has built up, so the title and balance checks can name
        // a fixed number.
        PlayerWallet.Spend(PlayerWallet.Credits - 3600);
        Detail("credits: " + PlayerWallet.Credits);
        AccessibleMenu.Choose(Taal.Tekst("Yes, pair it"));
        yield return null;
        yield return null;
        ZijnZin("hij weigert zelf, en niet de schermlezer", SprakDeLezer(), fokker.shortLine);
        yield return Uitspreken();
        Meld("en zijn lijst gaat weer open", AccessibleMenu.IsOpen);
        Meld("  met erin hoeveel je hebt",
             AccessibleMenu.CurrentTitle != null && AccessibleMenu.CurrentTitle.Contains("3600"),
             AccessibleMenu.CurrentTitle);
        // Refusal must not charge anything.
        Meld("  en je hebt niets betaald", PlayerWallet.Credits == 3600, "" + PlayerWallet.Credits);

        Hoofdstuk("En als het wel lukt, vraagt hij zelf om een naam");
        // 3600 + 10000 = 13600. The check below expects 9600, so the pairing costs 4000, more than
        // the 3600 that was refused.
        PlayerWallet.Earn(10000);
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        // His own speeches and his offer first, and then the man: waiting on him at a
        // screen whose list never opened would read nothing.
        yield return Uitspreken();
        AccessibleMenu.Choose(Taal.Tekst("Yes, pair it"));
        yield return null;
        yield return null;
        ZijnZin("hij geeft het jong af in zijn eigen stem", SprakDeLezer(), fokker.youngLine);
        // The Torrentmaw plus the young. The young is expected at index 1.
        Meld("  en er is er een bij gekomen", PlayerParty.Members.Count == 2, "" + PlayerParty.Members.Count);
        Meld("  en het is er een van level vijf", PlayerParty.Members[1].level == 5, "" + PlayerParty.Members[1].level);
        Meld("  en betaald", PlayerWallet.Credits == 9600, "" + PlayerWallet.Credits);

        // He asks for the NAME right away, in his own words and not the game's.
        // The question and then the choice are TWO cues, so the second one is not there
        // until the first has been spoken: asking before then reads a menu nobody has
        // finished reading out.
        yield return Uitspreken();
        // One wait per cue: the question, then the menu that follows it.
        yield return Uitspreken();
        Meld("de naamvraag staat open", AccessibleMenu.IsOpen);
        Detail("titel: " + AccessibleMenu.CurrentTitle);
        Meld("  en het is zijn regel en niet die van het spel",
             AccessibleMenu.CurrentTitle != null
             && AccessibleMenu.CurrentTitle.StartsWith(Taal.Tekst("And it will want calling something. Do you want to give it a name of its own?")),
             AccessibleMenu.CurrentTitle);
        // With his recording audible the title is his to say, so only the top choice
        // is read; without it the reader reads his question and then the top choice.
        if (SceneDialogue.OpnamesKlinken)
        {
            Meld("  en de bovenste keuze is wel te horen", SapiSpeech.LastSpoken == Taal.Tekst("Yes, give it a name"),
                 SapiSpeech.LastSpoken);
        }
        else
        {
            // His line and the top choice are joined by a single space.
            Meld("  en de schermlezer leest zijn vraag en dan de bovenste keuze, zonder punt achter het vraagteken",
                 SapiSpeech.LastSpoken == Taal.Tekst(fokker.nameLine) + " " + Taal.Tekst("Yes, give it a name"),
                 SapiSpeech.LastSpoken);
        }
        // AND HE NAMES WHICH ONE it is: the second choice is the Rillsnap itself,
        // because a box that asks you what to call a Whisp is not allowed not to have
        // told you which Whisp.
        Meld("  en de soort staat in de tweede keuze",
             AccessibleMenu.OpenOptions.Count > 1 && AccessibleMenu.OpenOptions[1].Contains("Rillsnap"),
             Regels());

        Hoofdstuk("En na het typen van een naam begint hij niet opnieuw");
        Meld("'Yes, give it a name' staat er", AccessibleMenu.Choose(Taal.Tekst("Yes, give it a name")));
        yield return null;
        Meld("het naamscherm staat open", NameEntry.IsOpen);
        Meld("  en de wereld luistert niet naar je terwijl je typt", GameplayInput.Blocked);

        // Checked in the same frame. The closing frame must equal the current one.
        NameEntry.TypeAndConfirm("Knopje");
        Meld("de naam staat op het jong", PlayerParty.Members[1].nickname == "Knopje",
             PlayerParty.Members[1].nickname);
        Meld("  en het naamscherm meldt op welk beeld het dichtging", NameEntry.LastClosedFrame == Time.frameCount,
             "" + NameEntry.LastClosedFrame);
        Meld("  en de wereld negeert dat beeld", GameplayInput.ScreenJustClosed);
        // One frame later the close must no longer swallow input.
        yield return null;
        Meld("en een beeld later mag je hem weer aanspreken", !GameplayInput.ScreenJustClosed);
        Meld("  en er staat geen gesprek open", !DialogueGate.IsSpeaking && !AccessibleMenu.IsOpen);

        Hoofdstuk("En met een volle ploeg zegt hij waar het jong dan is");
        // Six members, a full party, so the young has to go to storage.
        PlayerParty.RestoreAll(new[]
        {
            WhispInstance.Create("Torrentmaw", 40), WhispInstance.Create("Torrentmaw", 40),
            WhispInstance.Create("Torrentmaw", 40), WhispInstance.Create("Torrentmaw", 40),
            WhispInstance.Create("Torrentmaw", 40), WhispInstance.Create("Torrentmaw", 40)
        });
        PlayerWallet.Earn(10000);
        yield return Ga(Hatchery, "from_village");
        hij = Ding(Oberrow);

        // Baseline, so the check holds whatever storage already held.
        int inOpslag = WhispStorage.Stored.Count;
        hij.GetComponent<IInteractable>().Interact();
        yield return Uitspreken();
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        yield return Uitspreken();
        AccessibleMenu.Choose(Taal.Tekst("Yes, pair it"));
        yield return null;
        yield return null;
        ZijnZin("ook dit zegt hij zelf", SprakDeLezer(), fokker.youngStoredLine);
        Meld("  en het jong staat in de opslag", WhispStorage.Stored.Count == inOpslag + 1, "" + WhispStorage.Stored.Count);

        yield return Uitspreken();
        yield return Uitspreken();
        // Guarded, so a naming question that did not open is not answered blindly.
        if (AccessibleMenu.IsOpen && AccessibleMenu.OpenOptions.Count > 1) AccessibleMenu.Choose(AccessibleMenu.OpenOptions[1]);
        yield return null;

        Hoofdstuk("En met lege handen is het een gesprek en geen lege lijst");
        // No room reload: the same keeper is spoken to with an empty party.
        PlayerParty.RestoreAll(new WhispInstance[0]);
        yield return null;
        voor = SapiSpeech.LastSpokenFrame;
        hij.GetComponent<IInteractable>().Interact();
        yield return null;
        yield return null;
        ZijnZin("hij zegt het zelf dat je niets bij je hebt", !(SapiSpeech.LastSpokenFrame == voor), fokker.emptyLine);
        Meld("  en er klinkt een stem", DialogueGate.IsSpeaking);
        yield return Uitspreken();
        Meld("  en er gaat geen lijst open met niets erin", !AccessibleMenu.IsOpen);
        Meld("  en de wereld is weer van jou", !GameplayInput.CutscenePlaying);

        Klaar();
    }

    void Klaar()
    {
        Zeg("");
        Zeg("DE FOKKER -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // Exit code 1 when any check failed, so a batch run reports the result.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
