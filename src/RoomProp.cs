/*
 * A scene prop that the player uses through Interact. Interact first checks an optional required
 * flag, then runs one behaviour chosen by the interactionType string, then sets a one-time flag
 * and clears listed flags. The behaviours are speaking a line, picking the prop up, healing the
 * party, starting a scene event or opening a menu. The PC behaviour is a tree of AccessibleMenu
 * screens. Each screen's callbacks reopen a parent or itself, passing a spokenBefore message so
 * the result of the last action is heard ahead of the next menu's title.
 */
using System.Collections.Generic;
using UnityEngine;

public class RoomProp : MonoBehaviour, IInteractable
{
    /// <summary>
    /// Matched against the case strings in Interact's switch. Any other value, null included, goes
    /// to the default case, which speaks spokenText or "Nothing happens."
    /// </summary>
    public string interactionType;

    /// <summary>
    /// Used three ways. A pickup adds each non-null entry to the inventory, a shop passes the array
    /// as its stock, and the PC item storage uses it only to seed an empty ItemStorage.
    /// </summary>
    public ItemData[] items;
    /// <summary>
    /// Used as the shop title, with "the market" when empty, and in log lines.
    /// </summary>
    public string displayName;

    /// <summary>
    /// Spoken by the signpost and default cases, each of which has its own fallback line when this
    /// is empty.
    /// </summary>
    public string spokenText;

    // Money lying on the floor.
    public int creditValue;
    /// <summary>
    /// Only heard when creditValue is above zero. When set, the pickup line names the thing (passed
    /// through Taal.Tekst) instead of the plain "You picked up N credits."
    /// </summary>
    public string creditItemName;

    // Set when you pick it up.
    public string pickedUpFlag;

    // Heard the instant you reach for it. Leave blank to stay silent.
    public AudioClip pickupSound;

    // Set the first time the prop is used, if it is not set already.
    public string setsFlagOnUse;

    // Which stream a lever drains.
    public string driesStream;

    // Flags that go when you touch this prop.
    public string[] clearsFlagsOnUse;

    // When this is nonempty the prop does its job only while the named
    // flag is set.
    public string requiresFlagForUse;
    // What it says when it will not.
    public string refusedText;
    // Flags that go when it refuses.
    public string[] clearsFlagsOnRefusal;

    /// <summary>
    /// Runs its steps in a fixed order: the refusal gate, the switch, setsFlagOnUse, then
    /// clearsFlagsOnUse. The two flag steps run after every case, including cases that only report
    /// that nothing answered. They also run after a pickup, because Unity defers Destroy to the end
    /// of the frame.
    /// </summary>
    public void Interact()
    {
        // Before anything else, because being refused must not set the flag.
        if (!string.IsNullOrEmpty(requiresFlagForUse)
            && !GameFlags.IsSet(requiresFlagForUse))
        {
            // A custom refusedText also goes through Taal.Tekst, the same as the built-in line.
            SapiSpeech.Speak(string.IsNullOrEmpty(refusedText)
                ? Taal.Tekst("It will not move.")
                : Taal.Tekst(refusedText));
            // Only the refusal list is cleared here; clearsFlagsOnUse is left alone because the
            // early return skips it.
            ClearAll(clearsFlagsOnRefusal);
            Debug.Log("Prop refused: " + displayName + " wanted '"
                + requiresFlagForUse + "' first.");
            return;
        }

        switch (interactionType)
        {
            // A PC for moving things into and out of storage.
            case "pc_storage":
                OpenPcMenu();
                break;

            // A bed. Heals the party when they need it.
            case "heal_whisp":
                HealParty();
                break;

            // A television, unless a broadcast is waiting to begin.
            case "tv":
                // While a broadcast is waiting, Begin replaces the television line; the flag steps
                // below still run either way.
                if (BlackWhispBroadcast.Waiting)
                {
                    BlackWhispBroadcast.Begin();
                    break;
                }
                SapiSpeech.Speak(Taal.Tekst("Television. It's on, playing something quietly."));
                break;

            // A fireplace.
            case "hearth":
                SapiSpeech.Speak(Taal.Tekst("A crackling fireplace."));
                break;

            // A lever that drains a stream for a while.
            case "poison_switch":
                // Looked up by the driesStream name. When no stream matches, the player hears that
                // nothing answered and a warning is logged.
                PoisonStream stream = PoisonStream.Find(driesStream);
                if (stream == null)
                {
                    Debug.LogWarning("Een schakelaar voor '" + driesStream
                        + "', en die stroom is er niet.");
                    SapiSpeech.Speak(Taal.Tekst("The lever moves, and nothing answers it."));
                    break;
                }

                // Refuses only when the stream is dry and more than 1000 seconds are left. A
                // stream that is dry with, say, 3 seconds left passes this check and DryForAWhile
                // is called again.
                if (stream.Dry && stream.DrySecondsLeft > 1000f)
                {
                    SapiSpeech.Speak(Taal.Tekst(
                        "The channel is already dry. The lever will not go."));
                    break;
                }

                // driesStream is put into the spoken line as {0}, so the stream's name is what the
                // player hears.
                stream.DryForAWhile();
                SapiSpeech.Speak(Taal.Tekst(
                    "The lever goes over and the water drains out of {0}. Five seconds.",
                    driesStream));
                break;

            case "championship_doors":
                ChampionshipMatch.Begin();
                break;

            case "surface_swim":
                DeepGuardian.SwimForTheSurface();
                break;

            case "marrow_cleft":
                // FindObjectOfType is not tied to this prop; it returns whichever MarrowCleft
                // Unity finds in the loaded scenes.
                MarrowCleft cleft = Object.FindObjectOfType<MarrowCleft>();
                if (cleft != null) cleft.GoThrough();
                else Debug.LogWarning("Een spleet zonder MarrowCleft in de kamer.");
                break;

            // Lays the planks of the Tidegate bridge.
            case "bridge_works":
                if (TidegateBridge.Instance != null)
                {
                    TidegateBridge.Instance.LayPlanks();
                }
                else
                {
                    Debug.LogWarning("A bridge works prop with no TidegateBridge in the room.");
                }
                break;

            case "lodge_machine":
                // When no LevelLoader exists, an empty string is passed as the room id.
                LodgeProps.Machine(LevelLoader.Instance != null
                    ? LevelLoader.Instance.CurrentRoomId : "");
                break;

            case "lodge_case":
                LodgeProps.Case();
                break;

            case "lodge_manual":
                LodgeProps.Manual();
                break;

            // A signpost. Reading it is what the prop is for; the spoken
            // text is the whole of it.
            case "signpost":
                SapiSpeech.Speak(Taal.Tekst(string.IsNullOrEmpty(spokenText) ? "A wooden signpost. The road carries on east, away from Pulse Town." : spokenText));
                break;

            // Standing where something lies and picking it up: the
            // credits in it, and any items attached for this spot.
            case "pickup":
                PickUp();
                break;

            // A stall.
            case "shop":
                ShopMenu.Open(
                    string.IsNullOrEmpty(displayName) ? "the market" : displayName,
                    items);
                break;

            default:
                SapiSpeech.Speak(Taal.Tekst(string.IsNullOrEmpty(spokenText) ? "Nothing happens." : spokenText));
                break;
        }

        // The IsSet check means the flag is set, and the log written, only on the first use while
        // it is clear.
        if (!string.IsNullOrEmpty(setsFlagOnUse) && !GameFlags.IsSet(setsFlagOnUse))
        {
            GameFlags.Set(setsFlagOnUse);
            Debug.Log("Prop used: " + (string.IsNullOrEmpty(displayName)
                ? interactionType : displayName) + " set '" + setsFlagOnUse + "'.");
        }

        // This runs after the set step. So a flag named both in setsFlagOnUse and in
        // clearsFlagsOnUse is set and then cleared by the same use, and ends up clear.
        ClearAll(clearsFlagsOnUse);
    }

    /// <summary>
    /// A null array does nothing. Empty names and flags that are not set are skipped, so only flags
    /// actually cleared are logged, and a name listed twice is cleared and logged once.
    /// </summary>
    private static void ClearAll(string[] flags)
    {
        if (flags == null) return;
        foreach (string flag in flags)
        {
            if (!string.IsNullOrEmpty(flag) && GameFlags.IsSet(flag))
            {
                GameFlags.Clear(flag);
                Debug.Log("Prop cleared flag: " + flag);
            }
        }
    }

    /// <summary>
    /// Plays the sound, pays any credits, adds the items, speaks one combined line, then sets
    /// pickedUpFlag and destroys the prop.
    /// </summary>
    private void PickUp()
    {
        if (pickupSound != null)
        {
            // Played at the prop's position before the Destroy call below.
            OneShotAudio.PlayAtPoint(pickupSound, transform.position,
                1f, OneShotAudio.AudioCategory.None);
        }

        // Each sentence is appended with a trailing space, so the pieces join into one spoken
        // line.
        string summed = "";

        if (creditValue > 0)
        {
            PlayerWallet.Earn(creditValue);
            summed = summed + (string.IsNullOrEmpty(creditItemName)
                ? Taal.Tekst("You picked up {0} credits.", creditValue)
                : Taal.Tekst("It is a {0}, worth {1} credits.",
                    Taal.Tekst(creditItemName), creditValue)) + " ";

            // So you know what you are carrying now.
            summed = summed + Taal.Tekst(
                "You are now carrying {0}.", PlayerWallet.Credits) + " ";
        }

        if (items != null)
        {
            foreach (ItemData item in items)
            {
                // Null entries are skipped without a message.
                if (item == null) continue;
                PlayerInventory.Add(item);
                summed = summed + Taal.Tekst("You picked up the {0}.", item.name) + " ";
            }
        }

        // Empty here means no credits above zero and no non-null items. The player hears "nothing
        // left here", yet the flag is still set and the prop still destroyed.
        if (string.IsNullOrEmpty(summed))
        {
            summed = Taal.Tekst("There is nothing left here.");
        }
        else
        {
            summed = Taal.Tekst("You picked something up.") + " " + summed;
        }

        SapiSpeech.Speak(summed);
        Debug.Log("Picked up: " + displayName + " (" + creditValue + " credits)");

        // Set before Destroy, so the flag is recorded even though this object goes away.
        GameFlags.Set(pickedUpFlag);
        Destroy(gameObject);
    }

    /// <summary>
    /// An empty party gets a message and no rest point. Otherwise the party is healed only if at
    /// least one member NeedsRest. The bed is remembered as home in both of those branches.
    /// </summary>
    private void HealParty()
    {
        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("Your bed. You have no Whisps to rest yet."));
            return;
        }

        bool needed = false;
        // Stops at the first member that needs rest; one is enough to heal the whole party.
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            if (whisp.NeedsRest)
            {
                needed = true;
                break;
            }
        }

        if (!needed)
        {
            SapiSpeech.Speak(Taal.Tekst("Your bed. Your Whisps are already rested and healthy."));
            RememberThisAsHome();
            return;
        }

        PlayerParty.HealAll();
        SapiSpeech.Speak(Taal.Tekst("You rest for a while. Your Whisps are fully healed."));
        Debug.Log("Party healed by resting in bed.");

        RememberThisAsHome();
    }

    private void RememberThisAsHome()
    {
        // Without a LevelLoader or its player transform, no rest point is stored and nothing is
        // said about it.
        if (LevelLoader.Instance == null || LevelLoader.Instance.player == null) return;
        Transform player = LevelLoader.Instance.player;
        // Only the yaw is stored with the position, not the full rotation.
        RestPoint.Remember(LevelLoader.Instance.CurrentRoomId,
            LevelLoader.Instance.CurrentRoomDisplayName,
            player.position, player.eulerAngles.y);
    }

    private void OpenPcMenu()
    {
        OpenPcMenu(null);
    }

    /// <summary>
    /// Index 3 ("Close") matches no branch. With a null cancel callback, closing or cancelling
    /// reopens nothing and ends the chain.
    /// </summary>
    private void OpenPcMenu(string spokenBefore)
    {
        List<string> pcItems = new List<string>
        {
            Taal.Tekst("Item storage"),
            Taal.Tekst("Whisp storage"),
            Taal.Tekst("Bank, {0} credits on account", PlayerWallet.BankedCredits),
            Taal.Tekst("Close")
        };

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("Computer") : Taal.Tekst("{0} Computer.", spokenBefore),
            pcItems,
            delegate(int index)
            {
                if (index == 0)
                {
                    OpenStorageMenu();
                }
                else if (index == 1)
                {
                    OpenWhispStorageMenu();
                }
                else if (index == 2)
                {
                    OpenBankMenu();
                }
            },
            null,
            1
        );
    }

    private void OpenBankMenu()
    {
        OpenBankMenu(null);
    }

    /// <summary>
    /// Any index other than 0 or 1 returns to the PC menu, the same as cancelling.
    /// </summary>
    private void OpenBankMenu(string spokenBefore)
    {
        List<string> options = new List<string>
        {
            Taal.Tekst("Deposit credits"),
            Taal.Tekst("Withdraw credits"),
            Taal.Tekst("Back")
        };

        // The balances are read each time the menu opens, so reopening after a deposit or
        // withdrawal shows the new figures.
        string message = Taal.Tekst("You are carrying {0} credits and you have {1} on account. The account pays one per cent every two hours, and it keeps paying while the game is closed. Anything it pays you turns up in your message box.",
            PlayerWallet.Credits, PlayerWallet.BankedCredits);

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? message : spokenBefore + " " + message,
            options,
            delegate(int index)
            {
                if (index == 0)
                {
                    OpenAmountMenu(true);
                }
                else if (index == 1)
                {
                    OpenAmountMenu(false);
                }
                else
                {
                    OpenPcMenu();
                }
            },
            delegate { OpenPcMenu(); },
            1
        );
    }

    /// <summary>
    /// Builds amount choices from whatever is available on the side being moved from, then asks
    /// BankAccount to move the chosen amount and reopens the bank menu with the result.
    /// </summary>
    private void OpenAmountMenu(bool deposit)
    {
        int available = deposit ? PlayerWallet.Credits : PlayerWallet.BankedCredits;

        // With nothing to move, the player goes back to the bank menu with the reason prefixed
        // instead of seeing an empty list.
        if (available <= 0)
        {
            OpenBankMenu(deposit
                ? Taal.Tekst("You have nothing on you to put in.")
                : Taal.Tekst("There is nothing on the account to take out."));
            return;
        }

        // Fixed steps first, then whatever is left, so there is always a
        // choice that empties the pocket or the account outright.
        int[] steps = { 100, 500, 1000, 5000 };
        List<int> amounts = new List<int>();
        foreach (int step in steps)
        {
            // The strict < keeps a step equal to the total from appearing twice. With 1200
            // available the choices are 100, 500, 1000 and "All of it, 1200". With exactly 100,
            // only "All of it, 100" is offered.
            if (step < available) amounts.Add(step);
        }
        amounts.Add(available);

        List<string> options = new List<string>();
        foreach (int amount in amounts)
        {
            options.Add(amount == available
                ? Taal.Tekst("All of it, {0} credits", amount)
                : Taal.Tekst("{0} credits", amount));
        }
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            deposit ? Taal.Tekst("How much to put in?") : Taal.Tekst("How much to take out?"),
            options,
            delegate(int index)
            {
                // Indexes past the amounts are the trailing Back entry.
                if (index >= amounts.Count)
                {
                    OpenBankMenu();
                    return;
                }

                // What is reported is the value the bank call returns, not the amount chosen. Zero
                // or less is reported as not going through.
                int moved = deposit
                    ? BankAccount.Deposit(amounts[index])
                    : BankAccount.Withdraw(amounts[index]);

                OpenBankMenu(moved <= 0
                    ? Taal.Tekst("That did not go through.")
                    : deposit
                        ? Taal.Tekst("Paid in {0} credits.", moved)
                        : Taal.Tekst("Took out {0} credits.", moved));
            },
            delegate { OpenBankMenu(); },
            1
        );
    }

    private void OpenWhispStorageMenu()
    {
        OpenWhispStorageMenu(null);
    }

    /// <summary>
    /// The counts in the labels are read when the menu opens, so they change after each move.
    /// </summary>
    private void OpenWhispStorageMenu(string spokenBefore)
    {
        // The same two doors as the item one, driven by different state.
        List<string> whispItems = new List<string>
        {
            Taal.Tekst("Withdraw a Whisp, {0} in storage", WhispStorage.Stored.Count),
            Taal.Tekst("Deposit a Whisp, {0} in your party", PlayerParty.Members.Count),
            Taal.Tekst("Back")
        };

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("Whisp storage") : Taal.Tekst("{0} Whisp storage.", spokenBefore),
            whispItems,
            delegate(int index)
            {
                if (index == 0)
                {
                    OpenWithdrawWhispMenu();
                }
                else if (index == 1)
                {
                    OpenDepositWhispMenu();
                }
                else
                {
                    OpenPcMenu();
                }
            },
            delegate { OpenPcMenu(); },
            1
        );
    }

    private void OpenWithdrawWhispMenu()
    {
        // Copied so the chosen index still points at the entry that was shown, even after storage
        // changes.
        List<WhispInstance> available = new List<WhispInstance>(WhispStorage.Stored);

        if (available.Count == 0)
        {
            OpenWhispStorageMenu(Taal.Tekst("There are no Whisps in storage."));
            return;
        }

        List<string> options = new List<string>();
        foreach (WhispInstance whisp in available)
        {
            options.Add(WhispDescriber.Summarise(whisp));
        }
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("Withdraw which Whisp?"),
            options,
            delegate(int index)
            {
                if (index >= available.Count)
                {
                    OpenWhispStorageMenu();
                    return;
                }

                WhispInstance whisp = available[index];
                // A false result is always reported as a full party; no other reason is given.
                bool moved = WhispStorage.Withdraw(whisp);
                OpenWhispStorageMenu(moved
                    ? Taal.Tekst("{0} joined your party.", whisp.DisplayName)
                    : Taal.Tekst("Your party is full. Deposit one first."));
            },
            delegate { OpenWhispStorageMenu(); },
            1
        );
    }

    private void OpenDepositWhispMenu()
    {
        // Copied out rather than iterated: depositing changes the party.
        List<WhispInstance> party = new List<WhispInstance>(PlayerParty.Members);

        // A party of zero or one gets the refusal, so the deposit list is never offered with a
        // single member.
        if (party.Count <= 1)
        {
            OpenWhispStorageMenu(Taal.Tekst("You cannot store your last Whisp."));
            return;
        }

        List<string> options = new List<string>();
        foreach (WhispInstance whisp in party)
        {
            options.Add(WhispDescriber.Summarise(whisp));
        }
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("Deposit which Whisp?"),
            options,
            delegate(int index)
            {
                if (index >= party.Count)
                {
                    OpenWhispStorageMenu();
                    return;
                }

                WhispInstance whisp = party[index];
                // Deposit runs only after Remove succeeds, so a Whisp is never both kept in the
                // party and put into storage.
                bool moved = PlayerParty.Remove(whisp);
                if (moved) WhispStorage.Deposit(whisp);
                OpenWhispStorageMenu(moved
                    ? Taal.Tekst("{0} was moved to storage.", whisp.DisplayName)
                    : Taal.Tekst("That one stayed where it was."));
            },
            delegate { OpenWhispStorageMenu(); },
            1
        );
    }

    private void OpenStorageMenu()
    {
        OpenStorageMenu(null);
    }

    /// <summary>
    /// Seeding happens every time this menu opens, before the counts are read for the labels.
    /// </summary>
    private void OpenStorageMenu(string spokenBefore)
    {
        // What is written here fills the storage only while it is empty.
        ItemStorage.SeedIfEmpty(items);

        List<string> pcItems = new List<string>
        {
            Taal.Tekst("Take out an item, {0} in storage", ItemStorage.Items.Count),
            Taal.Tekst("Put an item in, {0} in your bag", WegTeZetten().Count),
            Taal.Tekst("Back")
        };

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("Item storage") : Taal.Tekst("{0} Item storage.", spokenBefore),
            pcItems,
            delegate(int index)
            {
                if (index == 0)
                {
                    OpenWithdrawItemMenu();
                }
                else if (index == 1)
                {
                    OpenDepositItemMenu();
                }
                else
                {
                    OpenPcMenu();
                }
            },
            delegate { OpenPcMenu(); },
            1
        );
    }

    private void OpenWithdrawItemMenu()
    {
        OpenWithdrawItemMenu(null);
    }

    private void OpenWithdrawItemMenu(string spokenBefore)
    {
        // Stored items are grouped into stacks, and each stack is one choice.
        List<ItemListing.Stack> stacks = ItemListing.Group(ItemStorage.Items);

        if (stacks.Count == 0)
        {
            // When storage runs empty after the last withdrawal, that withdrawal's message is
            // still passed on rather than lost.
            OpenStorageMenu(string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("There is nothing in storage.") : spokenBefore);
            return;
        }

        List<string> options = new List<string>();
        foreach (ItemListing.Stack stack in stacks)
        {
            options.Add(ItemListing.Label(stack));
        }
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("Take out which item?") : Taal.Tekst("{0} Take out which item?", spokenBefore),
            options,
            delegate(int index)
            {
                if (index >= stacks.Count)
                {
                    OpenStorageMenu();
                    return;
                }

                ItemData item = stacks[index].item;
                ItemStorage.Withdraw(item);
                // Reopens itself after each withdrawal, so several items can be taken in a row,
                // each confirmation heard before the prompt.
                OpenWithdrawItemMenu(Taal.Tekst("{0} is in your bag.", item.name));
            },
            delegate { OpenStorageMenu(); },
            1
        );
    }

    private void OpenDepositItemMenu()
    {
        OpenDepositItemMenu(null);
    }

    // Key items are not put somewhere - they are how the game knows you have
    // done something, so putting one away would quietly lose the quest along
    // with the item. They are left out here rather than offered and refused,
    // because a choice that cannot work is not much of a choice.
    private static List<ItemData> WegTeZetten()
    {
        // Returns a fresh filtered copy of the inventory with null entries dropped. The category
        // is compared against the exact string "Key Items".
        List<ItemData> storable = new List<ItemData>();
        foreach (ItemData item in PlayerInventory.Items)
        {
            if (item != null && ItemListing.CategoryOf(item) != "Key Items")
                storable.Add(item);
        }
        return storable;
    }

    private void OpenDepositItemMenu(string spokenBefore)
    {
        List<ItemData> carried = WegTeZetten();

        // Built from the filtered list, so key items never become choices.
        List<ItemListing.Stack> stacks = ItemListing.Group(carried);

        if (stacks.Count == 0)
        {
            // Saying why, because "you are not carrying anything" when two
            // items are sitting in the bag is the most confusing line this
            // menu could give.
            OpenStorageMenu(!string.IsNullOrEmpty(spokenBefore) ? spokenBefore
                : PlayerInventory.Items.Count > 0
                    ? Taal.Tekst("You are only carrying key items, and those stay with you.")
                    : Taal.Tekst("You are not carrying anything."));
            return;
        }

        List<string> options = new List<string>();
        foreach (ItemListing.Stack stack in stacks)
        {
            options.Add(ItemListing.Label(stack));
        }
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? Taal.Tekst("Put in which item?") : Taal.Tekst("{0} Put in which item?", spokenBefore),
            options,
            delegate(int index)
            {
                if (index >= stacks.Count)
                {
                    OpenStorageMenu();
                    return;
                }

                ItemData item = stacks[index].item;
                // The bool from Deposit picks the spoken line; a false result leaves the item in
                // the bag.
                bool moved = ItemStorage.Deposit(item);
                // Reopens itself after each deposit with the new filtered list, so items can be
                // put away one after another.
                OpenDepositItemMenu(moved
                    ? Taal.Tekst("{0} is in storage.", item.name)
                    : Taal.Tekst("That would not go in."));
            },
            delegate { OpenStorageMenu(); },
            1
        );
    }
}
