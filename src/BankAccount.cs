using System;
using UnityEngine;

/// <summary>
/// The bank behind the Whisp PC. The money itself is PlayerWallet's: this moves it between the
/// player's hand and the account, and pays the interest. The account pays one per cent of what
/// is on it every two hours, and it keeps paying while the game is closed. Anything it pays
/// turns up in the message box as a letter.
/// </summary>
public static class BankAccount
{
    /// <summary>One per cent, paid once every InterestPeriod.</summary>
    public const int InterestPercent = 1;

    /// <summary>Two hours of real time.</summary>
    public static readonly TimeSpan InterestPeriod = TimeSpan.FromHours(2);

    /// <summary>
    /// The UTC ticks up to which interest has been paid. Zero until the account is first
    /// settled; a settle then starts the clock at now rather than paying for the years before.
    /// </summary>
    public static long LastInterestTicks { get; private set; }

    /// <summary>
    /// Puts credits from the player's hand on the account. Returns the amount moved, or 0 when
    /// the amount is not positive or more than he carries.
    /// </summary>
    public static int Deposit(int amount)
    {
        // Interest owed so far is paid on the old balance before it changes.
        Settle(false);
        if (amount <= 0 || !PlayerWallet.Spend(amount)) return 0;
        PlayerWallet.AddBanked(amount);
        Debug.Log("Bank: paid in " + amount + ", " + PlayerWallet.BankedCredits + " on account.");
        return amount;
    }

    /// <summary>
    /// Takes credits off the account into the player's hand. Returns the amount moved, or 0 when
    /// the amount is not positive or more than the account holds.
    /// </summary>
    public static int Withdraw(int amount)
    {
        Settle(false);
        if (amount <= 0 || amount > PlayerWallet.BankedCredits) return 0;
        PlayerWallet.AddBanked(-amount);
        PlayerWallet.Earn(amount);
        Debug.Log("Bank: took out " + amount + ", " + PlayerWallet.BankedCredits + " on account.");
        return amount;
    }

    /// <summary>
    /// Pays the interest owed for every whole two hours since it was last paid, each period one
    /// per cent of what is on the account then (rounded down). What is paid goes into the
    /// message box as a letter. whileAway says the time included the game being closed, as after
    /// a load, and the letter says so.
    /// </summary>
    public static void Settle(bool whileAway)
    {
        long now = DateTime.UtcNow.Ticks;
        long period = InterestPeriod.Ticks;

        // Never settled, or a clock that has gone backwards: start counting from now.
        if (LastInterestTicks <= 0 || LastInterestTicks > now)
        {
            LastInterestTicks = now;
            return;
        }

        long periods = (now - LastInterestTicks) / period;
        if (periods <= 0) return;

        // Only whole periods are paid; the part of a period already waited keeps counting.
        LastInterestTicks += periods * period;

        long balance = PlayerWallet.BankedCredits;
        long paid = 0;
        for (long i = 0; i < periods; i++)
        {
            long interest = balance * InterestPercent / 100;
            // Below a hundred credits one per cent rounds to nothing, and then it always will.
            if (interest <= 0) break;
            interest = Math.Min(interest, int.MaxValue - balance);
            if (interest <= 0) break;
            balance += interest;
            paid += interest;
        }
        if (paid <= 0) return;

        PlayerWallet.AddBanked((int)paid);
        Debug.Log("Bank: " + paid + " credits interest for " + periods + " periods, "
            + PlayerWallet.BankedCredits + " on account.");

        MessageBox.PutLocal(whileAway
            ? Taal.Tekst("While you were away, your account paid you {0} credits in interest. It now holds {1}.",
                paid, PlayerWallet.BankedCredits)
            : Taal.Tekst("Your account paid you {0} credits in interest. It now holds {1}.",
                paid, PlayerWallet.BankedCredits),
            (int)paid);
    }

    /// <summary>Puts back the time up to which a save had been paid its interest.</summary>
    public static void Restore(long ticks)
    {
        LastInterestTicks = ticks;
    }

    /// <summary>A new life's account: nothing paid, and the clock starts at the first settle.</summary>
    public static void Reset()
    {
        LastInterestTicks = 0;
    }
}
