/*
 * Drives the PC item storage through its menus the way a player would, from a coroutine that Begin
 * starts via Start. Ga loads a room, PakDePc finds the first prop whose RoomProp interaction type
 * is "pc_storage" and interacts with it, and Kies chooses the menu option whose text starts with a
 * given prefix, in translated or written form. Between chapters the bag is replaced with
 * PlayerInventory.RestoreAll, and contents are counted by name in the bag and in storage. Every
 * check goes through Meld into the goed and fout counters, and the run quits with exit code 1 if
 * any check failed. Each choice waits one frame so the menu it opens or closes is in place before
 * the next step.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Walks two hospitals and the player's own room, and checks the item storage on the
/// PC in each: putting an item in, taking it out elsewhere, key items, and emptying
/// and restoring the storage the way a save does.
/// </summary>
public class StorageWalk : MonoBehaviour
{
    /// <summary>
    /// Pass and fail counts; fout alone decides the exit code at the end of Run.
    /// </summary>
    int goed, fout;

    // The player's own room and two hospitals – the same storage has to be reachable
    // from each.
    const string Bedroom = "testtown_your_room";
    /// <summary>
    /// Hospital1 and Hospital2 are different rooms, yet a Vessel put in at one must be found at the
    /// other.
    /// </summary>
    const string Hospital1 = "rupon_hospital";
    const string Hospital2 = "serhexam_hospital";

    public static void Begin()
    {
        new GameObject("StorageWalk").AddComponent<StorageWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    static void Zeg(string r) { Debug.Log(r); }
    static void Detail(string r) { Debug.Log("    " + r); }

    /// <summary>
    /// Counts one pass or fail; extra is shown in parentheses only when it has text.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    void Hoofdstuk(string t)
    {
        Debug.Log(""); Debug.Log("=================================================================");
        Debug.Log(t.ToUpperInvariant()); Debug.Log("=================================================================");
    }

    IEnumerator Ga(string kamer, string spawn)
    {
        // A failed load is only logged, not counted; the arrival line below then names whatever
        // room is current.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    IEnumerator PakDePc()
    {
        // Stays null if no prop qualifies, which turns into a failure below.
        Transform ding = null;
        foreach (var t in LevelLoader.Instance.CurrentProps)
        {
            var rp = t == null ? null : t.GetComponent<RoomProp>();
            // The first match wins; props that no longer exist are skipped.
            if (rp != null && rp.interactionType == "pc_storage") { ding = t; break; }
        }
        Meld("er staat een PC in " + LevelLoader.Instance.CurrentRoomId, ding != null);
        // Without a PC the coroutine ends without interacting, and the choices that follow each
        // record a failure in Kies because no menu is open.
        if (ding == null) yield break;
        // The PC prop must also carry an IInteractable; the choices that follow expect the menu
        // this opens.
        ding.GetComponent<IInteractable>().Interact();
        yield return null;
    }

    /// <summary>
    /// Chooses the first open option starting with either prefix and returns true; with no menu, or
    /// no match, it records one failure and returns false.
    /// </summary>
    bool Kies(string beginMet)
    {
        if (!AccessibleMenu.IsOpen) { Meld("er staat een menu open om '" + beginMet + "' in te kiezen", false, "er is geen menu"); return false; }
        var gezocht = Vertaald(beginMet);
        foreach (var o in AccessibleMenu.OpenOptions)
        {
            // Either way – the translated text, or the words as they were written here.
            if (o == null || (!o.StartsWith(gezocht) && !o.StartsWith(beginMet))) continue;
            AccessibleMenu.Choose(o);
            return true;
        }
        // The failure lists every option currently on offer, joined with " / ", to show what was
        // there instead.
        Meld("'" + beginMet + "' staat in het menu", false, "wat er wel staat: " + string.Join(" / ", new System.Collections.Generic.List<string>(AccessibleMenu.OpenOptions).ToArray()));
        return false;
    }

    // The two options that carry a count are searched for by the part before the count.
    static string Vertaald(string beginMet)
    {
        // Only these two texts are cut at the count placeholder, so "Put an item in" matches
        // whatever count follows it.
        if (beginMet == "Put an item in") return Taal.VoorHetGat("Put an item in, {0} in your bag");
        if (beginMet == "Take out an item") return Taal.VoorHetGat("Take out an item, {0} in storage");
        // Every other option is matched by its full translation, still used as a prefix.
        return Taal.Tekst(beginMet);
    }

    IEnumerator KiesEnWacht(string beginMet)
    {
        // The result of Kies is ignored here, so a missed choice only shows as a FOUT line and the
        // walk carries on.
        Kies(beginMet);
        yield return null;
    }

    // How many of these the bag holds.
    static int InTas(string naam)
    {
        // Counts entries with exactly this name, skipping nulls; three Healing Vial entries give
        // 3.
        int n = 0;
        foreach (var it in PlayerInventory.Items) if (it != null && it.name == naam) n++;
        return n;
    }

    static int InDeKast(string naam)
    {
        int n = 0;
        foreach (var it in ItemStorage.Items) if (it != null && it.name == naam) n++;
        return n;
    }

    IEnumerator Run()
    {
        // One frame is not always enough for DevStart to have opened an in-game session
        // before this runs. Give it a frame, then seed whatever is still missing.
        yield return null;
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // One more frame after the session flags are set, before the first room is loaded.
        yield return null;

        Hoofdstuk("Het cadeau in je eigen bureau, en de volgorde die het opat");
        yield return Ga(Hospital1, "from_town");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        // This first visit only logs the storage size; nothing is checked until the bedroom.
        Detail("in de kast: " + ItemStorage.Items.Count + " voorwerpen");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        yield return Ga(Bedroom, "default");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        // Passes only at exactly one vial in storage; extra shows the count actually found.
        Meld("het bureau geeft zijn Healing Vial alsnog af", InDeKast("Healing Vial") == 1, "" + InDeKast("Healing Vial"));
        Detail("in de kast: " + ItemStorage.Items.Count + " voorwerpen");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        Hoofdstuk("Iets wegzetten in Rupon");
        // Three vials and a Vessel, so the deposit list must show the vials stacked as one line
        // with a count of 3.
        PlayerInventory.RestoreAll(new[]
        {
            Voorwerp("Healing Vial", 25), Voorwerp("Healing Vial", 25), Voorwerp("Healing Vial", 25),
            Voorwerp("Vessel", 0),
        });
        yield return Ga(Hospital1, "from_town");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        yield return KiesEnWacht("Put an item in");
        Meld("de tas staat gestapeld in de lijst", Staat(Taal.Tekst("{0}, {1} of them", "Healing Vial", 3)) && Staat("Vessel"),
             "wat er staat: " + Regels());

        // Comparing with the count before the deposit lets this pass whatever storage already
        // held: 0 before needs 1 after.
        int voor = InDeKast("Vessel");
        yield return KiesEnWacht("Vessel");
        Meld("de Vessel ligt in de kast", InDeKast("Vessel") == voor + 1, "" + InDeKast("Vessel"));
        Meld("en hij zit niet meer in je tas", InTas("Vessel") == 0, "" + InTas("Vessel"));
        // After a deposit the list has to be open again without choosing "Put an item in" a second
        // time.
        Meld("en de lijst staat meteen weer open", AccessibleMenu.IsOpen, "");
        Detail("titel: " + AccessibleMenu.CurrentTitle);
        // Two Backs and a Close unwind the menus opened on the way in before the next room is
        // loaded.
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        Hoofdstuk("En hem in Serhexam weer ophalen");
        yield return Ga(Hospital2, "from_village");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        yield return KiesEnWacht("Take out an item");
        // Exact line match: the Vessel must appear on its own, not stacked with a count.
        Meld("de Vessel ligt hier in dezelfde kast", Staat("Vessel"), "wat er staat: " + Regels());
        yield return KiesEnWacht("Vessel");
        Meld("en hij zit weer in je tas", InTas("Vessel") == 1, "" + InTas("Vessel"));
        // Exact count: after this take-out no Vessel may be left in storage at all.
        Meld("en niet meer in de kast", InDeKast("Vessel") == 0, "" + InDeKast("Vessel"));
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        Hoofdstuk("Maar een sleutelvoorwerp blijft bij je");
        PlayerInventory.RestoreAll(new[]
        {
            Sleutel("Book of Whispers"), Sleutel("Heliwatch"),
            // The list always has to be allowed to open at all, or this would only be
            // passing because the key items are refused.
            Voorwerp("Healing Vial", 25),
        });
        yield return Ga(Hospital1, "from_town");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        // With two key items and one vial in the bag, the option must read a count of 1, so key
        // items are left out of the bag count.
        Meld("de kast telt alleen wat er in mag", Staat(Taal.Tekst("Put an item in, {0} in your bag", 1)), "wat er staat: " + Regels());
        yield return KiesEnWacht("Put an item in");
        Meld("het Book of Whispers staat niet in de lijst", !Staat("Book of Whispers"), "wat er staat: " + Regels());
        Meld("en de Heliwatch ook niet", !Staat("Heliwatch"), "wat er staat: " + Regels());
        Meld("en de Healing Vial wel", Staat("Healing Vial"), "wat er staat: " + Regels());
        yield return KiesEnWacht("Back");
        // Someone who only carries key items has to be told why the list stays shut.
        PlayerInventory.RestoreAll(new[] { Sleutel("Book of Whispers") });
        yield return KiesEnWacht("Put an item in");
        Meld("wie alleen sleutels draagt krijgt te horen waarom", AccessibleMenu.CurrentTitle != null
            && AccessibleMenu.CurrentTitle.StartsWith(Taal.Tekst("You are only carrying key items, and those stay with you.")),
            "titel: " + AccessibleMenu.CurrentTitle);

        // A key item that is already in storage can still be taken out.
        ItemData sleutel = Sleutel("Heliwatch");
        PlayerInventory.Add(sleutel);
        // Added to the bag and deposited directly, not through the menu, so a key item is already
        // in storage when the take-out list opens.
        ItemStorage.Deposit(sleutel);
        Meld("een sleutel die er al in lag, ligt erin", InDeKast("Heliwatch") == 1, "");
        yield return KiesEnWacht("Take out an item");
        Meld("en die is er wel uit te halen", Staat("Heliwatch"), "wat er staat: " + Regels());
        yield return KiesEnWacht("Heliwatch");
        // Exactly one Heliwatch must be in the bag afterwards.
        Meld("  en dan zit hij weer in je tas", InTas("Heliwatch") == 1, "");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        Hoofdstuk("En de kast overleeft het opslaan");
        PlayerInventory.RestoreAll(new[] { Voorwerp("Healing Vial", 25) });
        yield return Ga(Hospital1, "from_town");
        yield return PakDePc();
        yield return KiesEnWacht("Item storage");
        yield return KiesEnWacht("Put an item in");
        yield return KiesEnWacht("Healing Vial");
        // With the only vial deposited, the title must start with the "{0} is in storage." line
        // for it.
        Meld("de laatste storting laat je in de kast staan, met de melding erbij", AccessibleMenu.CurrentTitle != null
            && AccessibleMenu.CurrentTitle.StartsWith(Taal.Tekst("{0} is in storage.", "Healing Vial")),
            "titel: " + AccessibleMenu.CurrentTitle);
        yield return KiesEnWacht("Back");
        yield return KiesEnWacht("Close");

        // Emptied and put back the way a save slot does it.
        int aantal = ItemStorage.Items.Count;
        // Copied into a new list first, so clearing storage below does not empty this snapshot.
        ItemData[] inhoud = new System.Collections.Generic.List<ItemData>(ItemStorage.Items).ToArray();
        bool ingericht = ItemStorage.Initialized;
        // A null array with false has to leave storage empty.
        ItemStorage.RestoreAll(null, false);
        Meld("de kast is leeg te maken", ItemStorage.Items.Count == 0, "");
        ItemStorage.RestoreAll(inhoud, ingericht);
        // The restore is checked by count and flag only, not by which items came back.
        Meld("en woordelijk terug te zetten", ItemStorage.Items.Count == aantal,
             ItemStorage.Items.Count + " van de " + aantal);
        Meld("  met de ingericht-vlag erbij", ItemStorage.Initialized == ingericht, "");

        Zeg("");
        Zeg("OPSLAG -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        Application.Quit(fout == 0 ? 0 : 1);
    }

    static ItemData Voorwerp(string naam, int heelt)
    {
        // A regular item: category "Items" is what separates it from a key item here.
        return new ItemData { name = naam, healAmount = heelt, category = "Items" };
    }

    static ItemData Sleutel(string naam)
    {
        // A key item: category "Key Items" and no heal amount.
        return new ItemData { name = naam, healAmount = 0, category = "Key Items" };
    }

    bool Staat(string regel)
    {
        // With no menu open nothing can be on offer, so every line counts as absent.
        if (!AccessibleMenu.IsOpen) return false;
        // Exact, so a scripted check cannot pass against a line nobody is hearing.
        foreach (var o in AccessibleMenu.OpenOptions)
            if (o == regel) return true;
        return false;
    }

    static string Regels()
    {
        // Used only in failure messages, to show every option on offer or that no menu is open.
        return AccessibleMenu.IsOpen ? string.Join(" / ", new System.Collections.Generic.List<string>(AccessibleMenu.OpenOptions).ToArray()) : "er is geen menu";
    }
}
