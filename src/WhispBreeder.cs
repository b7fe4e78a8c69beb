/*
 * Sells a pairing. The player picks a party Whisp from a menu. A legendary one is refused.
 * Otherwise the breeder confirms, charges Price, and creates a level-five Whisp of the first form
 * of the chosen species' line. The flow alternates between spoken lines and menus. The spoken
 * lines run as coroutines with running and CutscenePlaying held. The menus open only after Klaar
 * has released both. Each menu callback comes back in through a method that checks running first.
 * After a successful pairing, busy stays set until the nickname prompt calls back, and Begin won't
 * start while it is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A breeder. Pair one of your own Whisps and it gives you its young back out of the shell, for four
/// thousand credits.
///
/// The young is the first form of the line, not the parent's current form, and it comes out at
/// level five. Legendary Whisps are refused before anything is asked or charged.
/// </summary>
public class WhispBreeder : MonoBehaviour, IInteractScene
{
    /// <summary>
    /// Taken with PlayerWallet.Spend before the young is created, and given back with Earn if
    /// creation fails.
    /// </summary>
    public const int Price = 4000;
    public const int YoungLevel = 5;

    public string introLine = "Four thousand, and I will find yours a match of its own kind. " +
                              "You keep the one you brought. What you take away is the young, and the young is always " +
                              "the first form of the line.";
    public string emptyLine = "You have nothing with you to pair.";
    public string farewellLine = "Another time, then.";
    public string confirmLine = "That one, then. Four thousand for the pairing, and what you carry out of here is the " +
                                "first form of its line, newly out of the shell, at level five.";
    public string shortLine = "Four thousand, and you are not carrying four thousand. Come back when you are. I am not " +
                              "going anywhere.";
    public string youngLine = "There it is. Out an hour and already sure of itself. It goes in with the rest of yours.";
    public string youngStoredLine = "There it is. But you have six with you already, so it will be waiting on your " +
                                    "storage at any Whisp PC.";
    public string nameLine = "And it will want calling something. Do you want to give it a name of its own?";
    public string legendaryLine = "No. Not that one. I have been doing this for forty years and I have never seen a " +
                                  "second of those, and I am not going to be the man who tries. Pick another.";
    public string speakerName = "Hatchmaster Oberrow";

    /// <summary>
    /// Each clip id is passed to SceneDialogue.Play together with its matching line; greetingClip
    /// goes with introLine.
    /// </summary>
    public string greetingClip, emptyClip, farewellClip, confirmClip, shortClip, youngClip, youngStoredClip,
                  nameClip, legendaryClip;

    /// <summary>
    /// busy covers the nickname prompt that follows a pairing; running covers each spoken line.
    /// </summary>
    bool busy;
    bool running;

    public void Begin()
    {
        // Begin also refuses while gameplay input is blocked or another menu is open, so two menus
        // never stack.
        if (GameplayInput.Blocked || AccessibleMenu.IsOpen || busy || running) return;
        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(Openen());
    }

    IEnumerator Openen()
    {
        if (PlayerParty.IsEmpty)
        {
            yield return Zeggen(emptyClip, emptyLine);
            Klaar();
            yield break;
        }

        // Klaar runs before the menu opens, so the party list is shown with the cutscene lock
        // released.
        yield return Zeggen(greetingClip, introLine);
        Klaar();
        OpenPartyList();
    }

    IEnumerator Zeggen(string clip, string regel)
    {
        yield return SceneDialogue.Play(clip, regel, transform.position, speakerName);
    }

    void Klaar()
    {
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    /// <summary>
    /// Used as the menu's cancel action and as the "No" answer. It returns without speaking if
    /// another line is already running.
    /// </summary>
    void Afscheid()
    {
        if (running) return;
        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(AfscheidLopen());
    }

    IEnumerator AfscheidLopen()
    {
        yield return Zeggen(farewellClip, farewellLine);
        Klaar();
    }

    void OnDestroy() { if (running) GameplayInput.CutscenePlaying = false; }

    /// <summary>
    /// Walks an evolution line back to its first form. A species that is nothing's evolution is
    /// already the first form and comes back unchanged, so this is safe to apply to everything.
    /// </summary>
    public static string FirstFormOf(string speciesName)
    {
        string cursor = speciesName;
        // Each step scans every species for one whose evolvesInto is the current name, and takes
        // the first match. For example, if X evolves into Y and Y into Z, FirstFormOf("Z") moves
        // to Y, then to X, then finds no parent and returns X. A line that loops back on itself
        // never runs out of parents, so after 20 steps it logs a warning and returns the name it
        // reached.
        for (int guard = 0; guard < 20; guard++)
        {
            string parent = null;
            foreach (var s in WhispDatabase.AllSpecies)
                if (s != null && s.evolvesInto == cursor) { parent = s.name; break; }
            if (string.IsNullOrEmpty(parent)) return cursor;
            cursor = parent;
        }
        Debug.LogWarning($"WhispBreeder: evolution line of {speciesName} does not end. Using {cursor}.");
        return cursor;
    }

    void OpenPartyList()
    {
        var labels = new List<string>();
        // The labels and the selection callback both use this list, so the chosen index always
        // refers to the Whisp whose label was shown.
        var members = new List<WhispInstance>(PlayerParty.Members);

        foreach (var w in members)
        {
            string line = string.IsNullOrEmpty(w.nickname)
                ? Taal.Tekst("{0}, level {1}", w.speciesName, w.level)
                : Taal.Tekst("{0}, a {1}, level {2}", w.nickname, w.speciesName, w.level);

            // Legendary Whisps stay in the list with an explanation, and picking one leads to the
            // refusal in Chosen.
            if (IsLegendary(w))
                line += Taal.Tekst(". There is only one of these, and it cannot be paired.");
            else
                line += Taal.Tekst(". Its young would be a {0}.", FirstFormOf(w.speciesName));
            labels.Add(line);
        }

        AccessibleMenu.Open(Taal.Tekst("Which one shall I pair? You have {0} credits.", PlayerWallet.Credits),
            labels,
            choice => { Chosen(members[choice]); },
            Afscheid, 1, 0, true);
    }

    /// <summary>True for a legendary species, which cannot be paired.</summary>
    public static bool IsLegendary(WhispInstance whisp)
    {
        // A null Whisp, a missing species name, or a species the database doesn't know all count
        // as not legendary.
        if (whisp == null || string.IsNullOrEmpty(whisp.speciesName)) return false;
        SpeciesDefinition sp = WhispDatabase.GetSpecies(whisp.speciesName);
        return sp != null && sp.legendary;
    }

    void Chosen(WhispInstance parent)
    {
        // Ignores a choice that arrives while a line is still being spoken.
        if (running) return;

        // Declined before anything is charged or offered, naming the reason.
        if (IsLegendary(parent))
        {
            running = true;
            GameplayInput.CutscenePlaying = true;
            StartCoroutine(Weigeren());
            return;
        }

        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(Bevestigen(parent));
    }

    IEnumerator Weigeren()
    {
        yield return Zeggen(legendaryClip, legendaryLine);
        Klaar();
        // After the refusal the party list opens again, so the player can pick another Whisp.
        OpenPartyList();
    }

    IEnumerator Bevestigen(WhispInstance parent)
    {
        // The young species is worked out once here. The same value is shown in the confirm title
        // and passed to Pay, so the Whisp created is the one the player agreed to.
        string young = FirstFormOf(parent.speciesName);
        yield return Zeggen(confirmClip, confirmLine);
        Klaar();

        var choices = new List<string>
        {
            Taal.Tekst("Yes, pair it"),
            Taal.Tekst("No"),
        };

        AccessibleMenu.Open(Taal.Tekst("Your {0}, for a {1}.", parent.speciesName, young), choices,
            index => { if (index == 0) Pay(parent, young); else Afscheid(); },
            Afscheid, 1, 0, true);
    }

    void Pay(WhispInstance parent, string youngSpecies)
    {
        if (running) return;
        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(Betalen(parent, youngSpecies));
    }

    IEnumerator Betalen(WhispInstance parent, string youngSpecies)
    {
        // When Spend returns false, the short-of-money line plays and the party list opens again.
        if (!PlayerWallet.Spend(Price))
        {
            yield return Zeggen(shortClip, shortLine);
            Klaar();
            OpenPartyList();
            yield break;
        }

        WhispInstance young = WhispInstance.Create(youngSpecies, YoungLevel);
        if (young == null)
        {
            // Creation failed after the charge, so the price is paid back. The player hears a
            // spoken notice instead of a breeder line, and the menu does not reopen.
            PlayerWallet.Earn(Price);
            Debug.LogError($"WhispBreeder: could not create {youngSpecies}; the price was refunded.");
            SapiSpeech.Speak(Taal.Tekst("Something went wrong with the pairing. Your credits are back where they were."));
            Klaar();
            yield break;
        }

        // Recorded in the catch ledger with the tag "bred", and with a null room id when there is
        // no LevelLoader instance.
        CatchLedger.Record(young, LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : null, "bred");

        // When the party is full, Add returns false and the young goes to storage. The spoken line
        // below reflects which of the two happened.
        bool inParty = PlayerParty.Add(young);
        if (!inParty) WhispStorage.Deposit(young);
        WhispDex.RecordCaught(young.speciesName);
        Debug.Log($"Breeder: paired {parent.speciesName}, young {youngSpecies} level {YoungLevel}, {(inParty ? "to party" : "to storage")}, credits left {PlayerWallet.Credits}.");

        yield return Zeggen(inParty ? youngClip : youngStoredClip,
                            inParty ? youngLine : youngStoredLine);

        // busy is set before Klaar releases running, so Begin stays refused until the nickname
        // prompt's callback clears it.
        busy = true;
        Klaar();
        NicknamePrompt.Ask(young, () => { busy = false; }, nameClip, nameLine, transform.position);
    }
}
