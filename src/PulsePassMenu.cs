/*
 * Builds the spoken PulsePass menu on AccessibleMenu: picking an entry reopens the same menu with
 * that entry's answer as the opening line, so the player hears it and can choose again. Close, or
 * any index past the four entries, ends it by calling onClose.
 */
using System.Collections.Generic;

/// <summary>
/// The PulsePass menu: name and identification, credits, bank balance and
/// stamps, each answered with a spoken line before the menu reopens.
/// </summary>
public static class PulsePassMenu
{
    public static void Open(System.Action onClose)
    {
        Open(onClose, null);
    }

    /// <summary>
    /// A null or empty spokenBefore falls back to the "PulsePass" title. The public overload passes
    /// null, so the first opening says the title.
    /// </summary>
    static void Open(System.Action onClose, string spokenBefore)
    {
        var options = new List<string>
        {
            Taal.Tekst("Name and identification"),
            Taal.Tekst("Credits"),
            Taal.Tekst("Bank balance"),
            Taal.Tekst("Stamps"),
            Taal.Tekst("Close")
        };

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? "PulsePass" : spokenBefore,
            options,
            index =>
            {
                // The indices follow the order of the options list, so reordering that list means
                // changing these cases too.
                switch (index)
                {
                    case 0: Open(onClose, Identification()); break;
                    case 1: Open(onClose, Credits()); break;
                    case 2: Open(onClose, Bank()); break;
                    case 3: Open(onClose, Stamps()); break;
                    default: if (onClose != null) onClose(); break;
                }
            },
            onClose,
            1);
    }

    static string Identification()
    {
        // Any Gender other than exactly "Girl", including null, is read as "boy".
        string gender = PlayerProfile.Gender == "Girl" ? Taal.Tekst("girl") : Taal.Tekst("boy");
        return Taal.Tekst("{0}, {1}. Identification number {2}.",
                          PlayerProfile.Name, gender, PlayerProfile.TrainerId)
            + " " + Footer();
    }

    static string Credits()
    {
        return Taal.Tekst("You are carrying {0} credits.", PlayerWallet.Credits) + " " + Footer();
    }

    static string Bank()
    {
        if (PlayerWallet.BankedCredits == 0)
            return Taal.Tekst("You have nothing in the bank yet.") + " " + Footer();
        return Taal.Tekst("You have {0} credits in the bank.", PlayerWallet.BankedCredits)
            + " " + Footer();
    }

    static string Stamps()
    {
        // Stamps ["A", "B"] give "You have 2 stamps: A, B. " and then the footer. Only the last
        // name gets the full stop.
        if (PlayerWallet.Stamps.Count == 0)
            return Taal.Tekst("You have not earned any stamps yet.") + " " + Footer();
        string line = Taal.Tekst("You have {0} stamps:", PlayerWallet.Stamps.Count) + " ";
        for (int i = 0; i < PlayerWallet.Stamps.Count; i++)
        {
            line += Taal.Tekst(PlayerWallet.Stamps[i]);
            line += i == PlayerWallet.Stamps.Count - 1 ? ". " : ", ";
        }
        return line + Footer();
    }

    static string Footer()
    {
        return Taal.Tekst("Choose another entry, or Close.");
    }
}
