/*
 * Runs a shop as a chain of menus, where each choice or back action reopens another menu. Open
 * checks the stock and shows the counter, which leads to a buy list or a sell list. Each deal,
 * refusal or cancel lands back on one of these menus, with the wallet's current credits in the
 * title. Buying goes through a quantity wheel capped at what the player can afford, charges the
 * whole total in one Spend, then adds one copy per unit to the inventory. Selling groups the
 * inventory into stacks, offers only items the stock also carries, and pays per item actually
 * removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where the credits are spent: a counter with Buy, Sell and Leave, and
/// a list behind each of the first two.
/// </summary>
public static class ShopMenu
{
    // What a merchant gives for what they sold. Half, as these things go.
    private const int SellDivisor = 2;

    /// <summary>
    /// Shared by every call to the parameterless Deal, which uses it to pick one of three sound
    /// clips.
    /// </summary>
    private static readonly System.Random dealRandom = new System.Random();

    /// <summary>
    /// Opens the counter, or says there is nothing for sale and closes.
    /// </summary>
    public static void Open(string shopName, ItemData[] stock,
        Action onClosed = null)
    {
        // With null or empty stock the visit ends at once, but onClosed still runs so the caller
        // carries on.
        if (stock == null || stock.Length == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("There is nothing for sale here."));
            if (onClosed != null) onClosed();
            return;
        }

        OpenCounter(shopName, stock,
            Taal.Tekst("You have {0} credits. What would you like to do?",
                PlayerWallet.Credits), onClosed);
    }

    /// <summary>
    /// The counter is the hub that Back, Cancel and empty sell lists return to.
    /// </summary>
    private static void OpenCounter(string shopName, ItemData[] stock, string title, Action onClosed)
    {
        var choices = new List<string>();
        choices.Add(Taal.Tekst("Buy"));
        choices.Add(Taal.Tekst("Sell"));
        choices.Add(Taal.Tekst("Leave"));

        AccessibleMenu.Open(title, choices, index =>
        {
            // Index 0 is Buy and 1 is Sell; anything else, Leave included, ends the visit. The
            // menu's dismiss action is onClosed itself, so backing out of the counter also closes
            // the shop.
            switch (index)
            {
                case 0:
                    OpenBuy(shopName, stock,
                        Taal.Tekst("You have {0} credits", PlayerWallet.Credits), onClosed);
                    break;

                case 1:
                    OpenSell(shopName, stock,
                        Taal.Tekst("You have {0} credits", PlayerWallet.Credits), onClosed);
                    break;

                default:
                    if (onClosed != null) onClosed();
                    break;
            }
        }, onClosed, 1, 0, true);
    }

    private static void OpenBuy(string shopName, ItemData[] stock, string title, Action onClosed)
    {
        var choices = new List<string>();

        foreach (var item in stock)
        {
            string effect = ItemUse.Describe(item);

            // The effect text from ItemUse.Describe is preferred, with its first letter raised;
            // when it is empty the item's own description is used instead.
            string line = string.IsNullOrEmpty(effect)
                ? Taal.Tekst(item.description)
                : Capitalised(effect);

            string entry = Taal.Tekst("{0}, {1} credits. {2}",
                Taal.Tekst(item.name), item.price, line);

            // This only adds a note to the entry, and the item can still be picked; Buy then finds
            // nothing affordable and reopens this list with the reason.
            if (PlayerWallet.Credits < item.price)
            {
                entry += ". " + Taal.Tekst("You cannot afford this");
            }

            choices.Add(entry);
        }

        choices.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(title, choices, index =>
        {
            // Back is appended after one entry per stock item, so it sits at index stock.Length;
            // any lower index maps straight onto stock.
            if (index >= stock.Length)
            {
                OpenCounter(shopName, stock,
                    Taal.Tekst("You have {0} credits. Anything else?", PlayerWallet.Credits), onClosed);
                return;
            }

            Buy(shopName, stock, stock[index], onClosed);
        }, new System.Action(() =>
        {
            OpenCounter(shopName, stock,
                Taal.Tekst("You have {0} credits. Anything else?", PlayerWallet.Credits), onClosed);
        }), 1, 0, true);
    }

    private static void Buy(string shopName, ItemData[] stock, ItemData item, Action onClosed)
    {
        // When nothing is affordable, the list reopens with the price and the credits instead of
        // showing a wheel.
        int affordable = QuantityWheel.MaxAffordable(PlayerWallet.Credits, item.price);

        if (affordable <= 0)
        {
            OpenBuy(shopName, stock,
                Taal.Tekst("You cannot afford the {0}. It costs {1} credits and you have {2}",
                    Taal.Tekst(item.name), item.price, PlayerWallet.Credits), onClosed);
            return;
        }

        QuantityWheel.Open(
            Taal.Tekst("How many? The {0} is {1} credits, and you have {2}",
                Taal.Tekst(item.name), item.price, PlayerWallet.Credits),
            affordable,
            item.price,
            "all you can afford",
            howMany => BuyMany(shopName, stock, item, howMany, onClosed),
            // The shop does not stop being there behind the wheel, so
            // off it takes the player back to the list they left.
            new Action(() =>
            {
                OpenBuy(shopName, stock,
                    Taal.Tekst("You have {0} credits", PlayerWallet.Credits), onClosed);
            }));
    }

    private static void BuyMany(string shopName, ItemData[] stock, ItemData item, int howMany, Action onClosed)
    {
        // The total covers every unit, for example four at 250 is 1000, and it is spent in one
        // call.
        int total = howMany * item.price;

        // A refused Spend adds nothing to the inventory and reopens the list with the cost.
        if (!PlayerWallet.Spend(total))
        {
            OpenBuy(shopName, stock,
                Taal.Tekst("That would cost {0} credits and you have {1}",
                    total, PlayerWallet.Credits), onClosed);
            return;
        }

        // One CopyOf per unit, so four bought are four separate inventory entries.
        for (int i = 0; i < howMany; i++)
        {
            PlayerInventory.Add(CopyOf(item));
        }

        // The parameterless overload only plays the sound; the overload with arguments builds the
        // sentence.
        Deal();

        string result = Deal("bought", item.name, howMany, total);

        // Whatever is left to spend, not the credits the purchase opened on.
        OpenBuy(shopName, stock,
            result + " " + Taal.Tekst("You have {0} left", PlayerWallet.Credits), onClosed);
    }

    /// <summary>
    /// The sentence for a deal, naming how many when there was more
    /// than one.
    /// </summary>
    private static string Deal(string verb, string name, int howMany, int total)
    {
        // Any verb other than "bought" gets the sold wording. A count of one leaves the count out
        // and says "a {0}".
        bool bought = verb == "bought";

        return howMany > 1
            ? Taal.Tekst(bought ? "You bought {0}, {1} of them, for {2} credits."
                                : "You sold {0}, {1} of them, for {2} credits.",
                Taal.Tekst(name), howMany, total)
            : Taal.Tekst(bought ? "You bought a {0} for {1} credits."
                                : "You sold a {0} for {1} credits.",
                Taal.Tekst(name), total);
    }

    /// <summary>
    /// One of the three deal sounds, at random, so the same shop does not
    /// ring out the same deal a dozen times.
    /// </summary>
    private static void Deal()
    {
        // Next(3) yields 0 to 2, so the clip name ends in 1, 2 or 3.
        AccessibleMenu.PlayClip("Ui/shop_deal" + (dealRandom.Next(3) + 1));
    }

    /// <summary>
    /// Every purchase is its own copy, so the bag holds one entry for
    /// each item bought.
    /// </summary>
    private static ItemData CopyOf(ItemData item)
    {
        // A new object each call, holding the name, effects, description and category of the stock
        // line.
        return new ItemData
        {
            name = item.name,
            healAmount = item.healAmount,
            curesStatus = item.curesStatus,
            description = item.description,
            category = item.category
        };
    }

    private static void OpenSell(string shopName, ItemData[] stock, string title, Action onClosed)
    {
        var sellable = new List<ItemListing.Stack>();
        var choices = new List<string>();

        // Only stacks with a sell price above zero are kept, and each kept stack gets one entry,
        // so sellable and choices stay index-aligned until Back is added.
        foreach (ItemListing.Stack pile in ItemListing.Group(PlayerInventory.Items))
        {
            int worth = SellPrice(stock, pile.item);

            if (worth > 0)
            {
                sellable.Add(pile);
                choices.Add(pile.count > 1
                    ? Taal.Tekst("{0}, {1} of them, worth {2} credits each",
                        Taal.Tekst(pile.item.name), pile.count, worth)
                    : Taal.Tekst("{0}, worth {1} credits", Taal.Tekst(pile.item.name), worth));
            }
        }

        // With nothing sellable the list is skipped and the counter reopens.
        if (sellable.Count == 0)
        {
            OpenCounter(shopName, stock,
                Taal.Tekst("You have nothing this trader deals in. You have {0} credits. Anything else?",
                PlayerWallet.Credits), onClosed);
            return;
        }

        choices.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(title, choices, index =>
        {
            if (index >= sellable.Count)
            {
                OpenCounter(shopName, stock,
                    Taal.Tekst("You have {0} credits. Anything else?", PlayerWallet.Credits), onClosed);
                return;
            }

            ItemListing.Stack chosen = sellable[index];
            // The price is looked up again from the stock at the moment of choosing.
            int price = SellPrice(stock, chosen.item);

            // A single item sells at once without asking; a larger stack opens the wheel, capped
            // at the stack's count.
            if (chosen.count == 1)
            {
                SellMany(shopName, stock, chosen.item, price, 1, onClosed);
            }
            else
            {
                QuantityWheel.Open(
                    Taal.Tekst("How many? The {0} fetches {1} credits each, and you have {2}",
                        Taal.Tekst(chosen.item.name), price, chosen.count),
                    chosen.count,
                    price,
                    "all you have",
                    howMany => SellMany(shopName, stock, chosen.item, price, howMany, onClosed),
                    new System.Action(() =>
                    {
                        OpenSell(shopName, stock,
                            Taal.Tekst("You have {0} credits", PlayerWallet.Credits), onClosed);
                    }));
            }
        }, new System.Action(() =>
        {
            OpenCounter(shopName, stock,
                Taal.Tekst("You have {0} credits. Anything else?", PlayerWallet.Credits), onClosed);
        }), 1, 0, true);
    }

    /// <summary>
    /// Removes up to howMany of the chosen item and pays for as many as
    /// were actually removed.
    /// </summary>
    private static void SellMany(
        string shopName,
        ItemData[] stock,
        ItemData item,
        int price,
        int howMany,
        Action onClosed)
    {
        int removed = 0;

        // Items are removed by name one at a time, stopping at the first failure, so fewer than
        // howMany may be removed. Asking for 3 of 4 held at 125 removes 3 and earns 375.
        for (int i = 0; i < howMany; i++)
        {
            if (!PlayerInventory.RemoveByName(item.name)) break;
            removed++;
        }

        // If nothing could be removed, nothing is paid and the sell list reopens saying so.
        if (removed == 0)
        {
            OpenSell(shopName, stock,
                Taal.Tekst("You are not carrying a {0} any more. You have {1} credits",
                    Taal.Tekst(item.name), PlayerWallet.Credits), onClosed);
            return;
        }

        // Payment uses the count removed, not the count asked for.
        PlayerWallet.Earn(removed * price);

        Deal();

        OpenSell(shopName, stock,
            Deal("sold", item.name, removed, removed * price) + " "
                + Taal.Tekst("You have {0}", PlayerWallet.Credits), onClosed);
    }

    /// <summary>
    /// The text with its first letter in upper case.
    /// </summary>
    private static string Capitalised(string text)
    {
        // Null or empty text is returned as it is; otherwise only the first character changes.
        if (string.IsNullOrEmpty(text)) return text;
        return char.ToUpper(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Half the stock price, and nothing at all for key items or for
    /// anything the shop does not stock.
    /// </summary>
    private static int SellPrice(ItemData[] stock, ItemData owned)
    {
        // Null items and anything in the "Key Items" category are never bought back.
        if (owned == null || owned.category == "Key Items") return 0;

        foreach (var line in stock)
        {
            // The first stock line with the same name sets the price. Integer halving, raised to
            // at least 1: 250 gives 125, and 1 gives 0, which is lifted to 1.
            if (line.name == owned.name) return Math.Max(1, line.price / SellDivisor);
        }

        // Items the shop does not stock are worth 0, which OpenSell treats as not sellable.
        return 0;
    }
}
