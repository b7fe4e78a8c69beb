/*
 * Shows the licence page as an AccessibleMenu whose entries depend on License.IsUnlocked and sends
 * each choice to a handler. The informational choices speak their text and call Show again.
 * Entering a key goes through NameEntry and LicenseActivation, and then Show reads the unlocked
 * state afresh. Back or cancel calls Close, which runs the callback given to Open once. onClose is
 * the only state kept between calls.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The "Enter License Key" page.
///
/// While the game is not unlocked it offers entering a key, where to buy the game and what
/// this copy is; once unlocked only the last. Back closes the page.
/// </summary>
public static class LicenseMenu
{
    /// <summary>
    /// Spoken form of the buy address; it goes through Taal.Tekst before being inserted into the
    /// spoken sentence.
    /// </summary>
    const string BuyAddress = "www dot pulsebound games dot example, slash, pulsebound dot p h p";
    /// <summary>
    /// The canonical key is 22 characters (PB-, four groups of four, three more dashes), so 32
    /// leaves room for typed spaces.
    /// </summary>
    const int KeyMaxLength = 32;

    /// <summary>
    /// Set by Open and cleared by Close, so one Open gets at most one callback.
    /// </summary>
    static Action onClose;


    public static void Open(Action closed)
    {
        onClose = closed;
        Show();
    }

    static void Show()
    {
        // The English strings serve both as translation keys and as the labels OnSelect switches
        // on, so renaming one means changing the matching case too.
        List<string> keys = new List<string>();
        if (License.IsUnlocked)
        {
            keys.Add("What this copy is");
        }
        else
        {
            keys.Add("Enter License Key");
            keys.Add("Where to buy Pulsebound");
            keys.Add("What this copy is");
        }
        keys.Add("Back");

        List<string> spoken = new List<string>();
        foreach (string key in keys) spoken.Add(Taal.Tekst(key));

        AccessibleMenu.Open(Title(), spoken,
            delegate(int index) { OnSelect(keys, index); },
            Close,
            1,
            0,
            true);
    }

    static string Title()
    {
        return Taal.Tekst(License.IsUnlocked ? "License. This is the full game."
                                             : "License. This is the free part of the game.");
    }

    static void OnSelect(List<string> keys, int index)
    {
        // The index points back into the same keys list the delegate captured; "Back" falls
        // through to default and closes.
        switch (keys[index])
        {
            case "Enter License Key":
                AskForKey();
                break;
            case "Where to buy Pulsebound":
                SapiSpeech.Speak(Taal.Tekst("Pulsebound is bought on our website, at {0}. You type the address the key should be sent to, you pay through PayPal, and the key arrives by email within a few minutes. Then come back to this menu.", Taal.Tekst(BuyAddress)));
                Show();
                break;
            case "What this copy is":
                SapiSpeech.Speak(Status());
                Show();
                break;
            default:
                Close();
                break;
        }
    }

    static string Status()
    {
        if (!License.IsUnlocked)
        {
            return Taal.Tekst("This is the free part of Pulsebound. Everything up to and including the second tournament hall is yours to play, and it stays yours. A license opens the rest of the story, and the marketplace, trading and battles against other players.");
        }
        // Empty date or email just drops that part of the sentence.
        string when = License.ActivatedOn;
        string who = License.Email;

        string text = string.IsNullOrEmpty(when)
            ? Taal.Tekst("This is the full game, unlocked on this computer.")
            : Taal.Tekst("This is the full game, unlocked on this computer on {0}.", when);
        if (!string.IsNullOrEmpty(who))
            text += Taal.Tekst(" It is registered to {0}.", who);

        // License.Key returns the test key instead when one is set.
        text += Taal.Tekst(" Your key is {0}.", Spelled(License.Key));
        text += Taal.Tekst(" You do not need to be online for this; the game keeps it here.");
        return text;
    }


    /// <summary>The key with the dashes opened up, so Tolk does not read it as one long word.</summary>
    static string Spelled(string key)
    {
        if (string.IsNullOrEmpty(key)) return Taal.Tekst("not recorded");
        // For example, PB-2345-6789-ABCD-EFGH is read as "PB, 2345, 6789, ABCD, EFGH".
        return key.Replace("-", ", ");
    }



    static void AskForKey()
    {
        NameEntry.Open(Taal.Tekst("Enter your license key. It looks like P B, then four groups of four characters. Dashes and capitals do not matter."),
                       Check, KeyMaxLength, false, "key");
    }

    static void Check(string typed)
    {
        SapiSpeech.Speak(Taal.Tekst("Checking your key. One moment."));
        // Show runs after the answer, and it reads IsUnlocked again, so a key that was accepted
        // leaves the shorter page.
        LicenseActivation.Activate(typed, delegate(LicenseActivation.Result result)
        {
            // The answer is spoken, then the page comes back. A key that was refused can
            // be retried from here.
            SapiSpeech.Speak(result.Spoken);
            Show();
        });
    }

    static void Close()
    {
        // The callback is cleared before it runs, so a callback that calls Open again keeps its
        // new onClose.
        Action closing = onClose;
        onClose = null;
        if (closing != null) closing();
    }
}
