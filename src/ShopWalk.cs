using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The toonbank, end to end: Buy opens a wheel, choosing four pays a
/// thousand down and puts four in the bag, Cancel takes nothing from the
/// wallet or the shelf, Sell takes three back through the wheel, and the
/// last one is sold without being asked. Then what the wallet keys say.
/// </summary>
public class ShopWalk : MonoBehaviour
{
    /// <summary>
    /// Passed and failed checks. The failure count also sets the exit code.
    /// </summary>
    int goed, fout;

    public static void Begin()
    {
        // The new component's Start runs the whole walk as a coroutine.
        new GameObject("ShopWalk").AddComponent<ShopWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    static void Zeg(string regel) { Debug.Log(regel); }
    static void Detail(string regel) { Debug.Log("    " + regel); }

    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (!string.IsNullOrEmpty(extra) ? "  (" + extra + ")" : "")); }
    }

    void Hoofdstuk(string titel)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    /// <summary>
    /// All open options on one line, so a failed check shows what was on offer.
    /// </summary>
    static string Openstaand() { return string.Join(" | ", new List<string>(AccessibleMenu.OpenOptions).ToArray()); }

    /// <summary>
    /// Gives the menu one frame before the choice and one frame after it.
    /// </summary>
    IEnumerator Kies(string label)
    {
        yield return null;
        if (!AccessibleMenu.IsOpen) { Meld("er staat een menu open om '" + label + "' in te kiezen", false); yield break; }
        // A null label means OptieMet found no matching option. That counts as a failure instead
        // of being passed to Choose.
        if (label == null || !AccessibleMenu.Choose(label))
        {
            Meld("'" + label + "' staat in het menu", false, "wel: " + Openstaand());
            yield break;
        }
        yield return null;
    }

    static bool BevatOptie(string stuk)
    {
        foreach (var o in AccessibleMenu.OpenOptions) if (o != null && o.Contains(stuk)) return true;
        return false;
    }

    /// <summary>
    /// The option that holds a piece.
    /// </summary>
    static string OptieMet(string stuk)
    {
        foreach (var o in AccessibleMenu.OpenOptions) if (o != null && o.Contains(stuk)) return o;
        return null;
    }

    static int Aantal(string naam)
    {
        int n = 0;
        foreach (ItemData owned in PlayerInventory.Items) if (owned != null && owned.name == naam) n++;
        return n;
    }

    IEnumerator Run()
    {
        Hoofdstuk("De toonbank");

        ItemData vial = new ItemData { name = "Healing Vial", healAmount = 20, description = "Restores twenty health.", category = "Items", price = 250 };
        ItemData antidote = new ItemData { name = "Antidote", curesStatus = "Poison", description = "Clears poison.", category = "Items", price = 100 };
        ItemData[] stock = { vial, antidote };

        // The checks below assume Reset leaves 2500 credits, which is ten vials at 250.
        PlayerWallet.Reset();
        Detail("de portemonnee staat op " + PlayerWallet.Credits);

        int tenMogelijk = QuantityWheel.MaxAffordable(PlayerWallet.Credits, vial.price);
        Meld("het wiel biedt tien flesjes aan voor 2500 credits", tenMogelijk == 10, tenMogelijk.ToString());

        bool klaar = false;
        // klaar is set only through onClosed, which is checked after Leave.
        ShopMenu.Open("the stall", stock, () => klaar = true);
        yield return null;

        Hoofdstuk("Vier kopen in een keer");

        // Buy, and the list that comes back has the flesjes on it.
        yield return Kies(Taal.Tekst("Buy"));
        Meld("de flesjes staan op de plank", BevatOptie("Healing Vial"), Openstaand());

        // Choosing one opens the wheel.
        yield return Kies(OptieMet("Healing Vial"));
        Meld("en dan komt het wiel", BevatOptie(Taal.Tekst("{0} for {1} credits", 1, 250)), Openstaand());

        // The wheel lists one at the top, everything affordable next to
        // last and Cancel at the bottom, and opens on the first line.
        List<string> opties = new List<string>(AccessibleMenu.OpenOptions);
        Meld("het wiel begint op een stuk", opties.Count > 0 && opties[0] == Taal.Tekst("{0} for {1} credits", 1, 250), opties.Count > 0 ? opties[0] : "leeg");
        Meld("Cancel staat onderaan, dus vanaf de start EEN stap omhoog", opties.Count > 0 && opties[opties.Count - 1] == Taal.Tekst("Cancel"), opties.Count > 0 ? opties[opties.Count - 1] : "leeg");
        Meld("en daar weer boven ligt alles wat je kunt betalen", opties.Count > 1 && opties[opties.Count - 2] == Taal.Tekst("{0} for {1} credits, {2}", 10, 2500, Taal.Tekst("all you can afford")), opties.Count > 1 ? opties[opties.Count - 2] : "leeg");

        Meld("de speler staat bij het openen op de eerste stand", AccessibleMenu.CurrentIndex == 0, AccessibleMenu.CurrentIndex.ToString());

        // Four of them, for a thousand.
        yield return Kies(Taal.Tekst("{0} for {1} credits", 4, 1000));

        Meld("er liggen vier flesjes in de tas", Aantal("Healing Vial") == 4, Aantal("Healing Vial").ToString());
        Meld("en er is duizend afgeschreven", PlayerWallet.Credits == 1500, PlayerWallet.Credits.ToString());
        Detail("het scherm zegt: " + AccessibleMenu.CurrentTitle);
        Meld("het scherm noemt het aantal", (AccessibleMenu.CurrentTitle ?? "").Contains("4"), AccessibleMenu.CurrentTitle);

        Hoofdstuk("Annuleren doet niets");

        // The wallet as it stands, to compare with after Cancel.
        int voorAnnuleren = PlayerWallet.Credits;
        yield return Kies(OptieMet("Antidote"));
        Meld("het wiel gaat ook open voor de antidote", BevatOptie(Taal.Tekst("{0} for {1} credits", 1, 100)), Openstaand());
        yield return Kies(Taal.Tekst("Cancel"));
        Meld("na Cancel staat de plank weer open", BevatOptie("Healing Vial"), Openstaand());
        Meld("en er is niets afgeschreven", PlayerWallet.Credits == voorAnnuleren, PlayerWallet.Credits + " tegen " + voorAnnuleren);
        Meld("en er ligt geen antidote in de tas", Aantal("Antidote") == 0, Aantal("Antidote").ToString());

        Hoofdstuk("Drie van de vier verkopen");

        // Back from the plank, then Sell. The four flesjes are listed as
        // one line with a count.
        yield return Kies(Taal.Tekst("Back"));
        yield return Kies(Taal.Tekst("Sell"));

        Meld("de vier flesjes staan als EEN regel met een aantal", BevatOptie(Taal.Tekst("{0}, {1} of them", "Healing Vial", 4)), Openstaand());
        yield return Kies(OptieMet("Healing Vial"));

        // Each sells for 125, half of what it cost.
        Meld("en ook hier komt het wiel", BevatOptie(Taal.Tekst("{0} for {1} credits", 1, 125)), Openstaand());
        Meld("met alles wat je HEBT bovenaan", BevatOptie(Taal.Tekst("{0} for {1} credits, {2}", 4, 500, Taal.Tekst("all you have"))), Openstaand());
        // Three at 125 is 375, and 1500 plus 375 is 1875.
        yield return Kies(Taal.Tekst("{0} for {1} credits", 3, 375));

        Meld("er ligt er nog een in de tas", Aantal("Healing Vial") == 1, Aantal("Healing Vial").ToString());
        Meld("en er is 375 bijgeschreven", PlayerWallet.Credits == 1875, PlayerWallet.Credits.ToString());

        Hoofdstuk("En de laatste vraagt niets");

        // With one vial left, the pile count is 1, so choosing it sells at once: 1875 plus 125 is
        // 2000.
        yield return Kies(OptieMet("Healing Vial"));
        Meld("een op de plank gaat meteen over de toonbank, zonder wiel", PlayerWallet.Credits == 2000 && Aantal("Healing Vial") == 0, PlayerWallet.Credits + " credits, " + Aantal("Healing Vial") + " in de tas");

        // And the counter is back, with its three choices.
        Meld("wie zijn laatste kwijt is, staat weer aan de toonbank", BevatOptie(Taal.Tekst("Buy")) && BevatOptie(Taal.Tekst("Sell")) && BevatOptie(Taal.Tekst("Leave")), Openstaand());
        Detail("het scherm zegt: " + AccessibleMenu.CurrentTitle);

        yield return Kies(Taal.Tekst("Leave"));
        float wacht = 0f;
        // Waits up to three seconds of game time for the shop to call back.
        while (!klaar && wacht < 3f) { wacht += Time.deltaTime; yield return null; }
        Meld("de winkel sluit netjes", klaar);

        Hoofdstuk("En wat C en Control C zeggen");

        // The two keys say what is carried and what is banked, in words,
        // and they say different things.
        Detail("op zak: " + PlayerWallet.Credits + ", op de bank: " + PlayerWallet.BankedCredits);
        Meld("C noemt het bedrag dat je draagt",
            WalletReader.PocketLine() == Taal.Tekst("{0} credits on you.", PlayerWallet.Credits),
            WalletReader.PocketLine());

        // The other branch, forced rather than waited for.
        int opZak = PlayerWallet.Credits;
        PlayerWallet.Spend(opZak);
        Meld("en met een lege zak zegt hij dat in woorden",
            WalletReader.PocketLine() == Taal.Tekst("You are not carrying any credits."),
            WalletReader.PocketLine());
        PlayerWallet.Earn(opZak);

        // An empty account is said in words too.
        Meld("een lege rekening ook",
            WalletReader.BankLine() == Taal.Tekst("Your account is empty."),
            WalletReader.BankLine());

        // The check above needs an empty account, so this is the only money banked.
        PlayerWallet.AddBanked(1200);
        Meld("en Control C noemt wat er op de bank staat",
            WalletReader.BankLine() == Taal.Tekst("{0} credits in your account.", 1200),
            WalletReader.BankLine());
        Meld("en de twee zinnen zijn niet dezelfde",
            WalletReader.PocketLine() != WalletReader.BankLine());

        Klaar();
    }

    void Klaar()
    {
        Zeg("");
        Zeg("DE TOONBANK -- goed: " + goed + "   fout: " + fout);
        // The exit code is 0 only when every check passed.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
