using System;
using System.Collections.Generic;

/// <summary>
/// The shop's amount picker: a spoken list from one up to the most there is, each with what it
/// comes to, so nobody has to work the sum out. The last amount carries the caller's words for
/// it ("all you can afford", "all you have"), and Cancel sits below it. The list opens on one,
/// and since it wraps, one step up from there is Cancel and two is everything.
/// </summary>
public static class QuantityWheel
{
    /// <summary>How many at this price the credits pay for. A thing with no price is not for sale, so 0.</summary>
    public static int MaxAffordable(int credits, int price)
    {
        if (price <= 0 || credits <= 0) return 0;
        return credits / price;
    }

    /// <summary>
    /// Opens the wheel. onChosen receives the amount picked, from 1 to max; Cancel, Escape and a
    /// max below one call onCancel instead.
    /// </summary>
    public static void Open(string title, int max, int unitPrice, string allLabel,
        Action<int> onChosen, Action onCancel)
    {
        if (max < 1)
        {
            if (onCancel != null) onCancel();
            return;
        }

        var labels = new List<string>();
        for (int amount = 1; amount < max; amount++)
        {
            labels.Add(Taal.Tekst("{0} for {1} credits", amount, amount * unitPrice));
        }
        labels.Add(Taal.Tekst("{0} for {1} credits, {2}", max, max * unitPrice, Taal.Tekst(allLabel)));
        labels.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(title, labels,
            index =>
            {
                // Cancel is the one entry past the amounts.
                if (index >= max)
                {
                    if (onCancel != null) onCancel();
                    return;
                }
                if (onChosen != null) onChosen(index + 1);
            },
            onCancel, 1, 0, true);
    }
}
