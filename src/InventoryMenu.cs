using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Your bag: a list of the kinds of thing it holds, and each kind opens on
/// what is actually in it.
/// </summary>
public static class InventoryMenu
{
    public static void Open() { Open(null); }

    public static void Open(Action onClose)
    {
        var names = new List<string>();
        foreach (string category in ItemCategories.All)
            names.Add(Taal.Tekst(category));
        names.Add(Taal.Tekst("Close"));
        // Close comes after the categories, so any index past them closes the bag.
        AccessibleMenu.Open(Taal.Tekst("Inventory"), names,
            index =>
            {
                if (index < ItemCategories.All.Length)
                    OpenCategory(ItemCategories.All[index], onClose);
                else
                    onClose?.Invoke();
            }, onClose);
    }

    static void OpenCategory(string category, Action onClose)
    {
        OpenCategory(category, onClose, null);
    }

    static void OpenCategory(string category, Action onClose, string spokenBefore)
    {
        OpenCategory(category, onClose, spokenBefore, 0);
    }

    static void OpenCategory(string category, Action onClose, string spokenBefore, int cursor)
    {
        List<ItemListing.Stack> stacks = ItemListing.InCategory(category);

        var labels = new List<string>();
        foreach (ItemListing.Stack stack in stacks)
            labels.Add(ItemListing.Label(stack));
        // With nothing in the category, the placeholder sits at index 0. Since 0 >= stacks.Count,
        // choosing it acts like Back.
        if (labels.Count == 0) labels.Add(Taal.Tekst("No items in this category"));
        labels.Add(Taal.Tekst("Back"));

        string heading = Taal.Tekst(category);
        // The result of the last action is spoken ahead of the heading, e.g. "You used the Healing
        // Vial. Items".
        AccessibleMenu.Open(string.IsNullOrEmpty(spokenBefore) ? heading : spokenBefore + " " + heading,
            labels,
            index =>
            {
                if (index < stacks.Count) OpenItem(stacks[index].item, category, onClose);
                else Open(onClose);
            },
            () => Open(onClose), 1, cursor, true);

        // Setting an item on a quick key straight from its category.
        AccessibleMenu.OnControlEnter(index =>
        {
            // The placeholder or Back has no item, so the category reopens with the cursor where
            // it was.
            if (index >= stacks.Count)
            {
                OpenCategory(category, onClose, null, index);
                return;
            }

            ItemData picked = stacks[index].item;
            if (!QuickItems.CanBeQuick(picked))
            {
                // The cursor is kept on the refused item, so the player does not lose their place.
                OpenCategory(category, onClose,
                    Taal.Tekst("{0} cannot be set as a quick item. Only things you use on a Whisp can.",
                        Taal.Tekst(picked.name)), index);
                return;
            }
            OpenQuickKeys(picked, category, onClose);
        });
    }

    static void OpenItem(ItemData item, string category, Action onClose)
    {
        string spokenEffect = ItemUse.Describe(item);
        // The name, the category and what it does, each its own sentence,
        // then the description.
        var delen = new List<string>();
        delen.Add(Taal.Tekst(item.name));
        delen.Add(Taal.Tekst(category));
        if (!string.IsNullOrEmpty(spokenEffect))
            delen.Add(char.ToUpper(spokenEffect[0]) + spokenEffect.Substring(1));
        string what = string.Join(". ", delen) + ". " + Taal.Tekst(item.description);
        if (item != null && item.name == "Heliwatch")
        {
            SapiSpeech.Speak(what);
            Heliwatch.Open();
            return;
        }
        // Something with text on it reads that text after its description.
        if (!string.IsNullOrEmpty(item.readableText))
        {
            OpenCategory(category, onClose,
                what + " " + Taal.Tekst("It reads: {0}", item.readableText));
            return;
        }

        // Only a use of the item on a WHISP has anything to be used on.
        // An evolution stone changes one, which is a use on one all the
        // same -- so it still has somewhere to go.
        bool usableOnWhisp = !string.IsNullOrEmpty(spokenEffect) || ItemUse.IsEvolutionItem(item);
        // With nothing to use it on, whether because it has no effect or the party is empty, the
        // category reopens with the item read out.
        if (!usableOnWhisp || PlayerParty.IsEmpty)
        {
            OpenCategory(category, onClose, what);
            return;
        }

        // Every Whisp in the party is offered; one the item cannot help is
        // told why.
        var names = new List<string>();
        foreach (WhispInstance whisp in PlayerParty.Members)
            names.Add(WhispDescriber.Summarise(whisp));
        names.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(what + " " + Taal.Tekst("Use it on which Whisp?"), names,
            index =>
            {
                if (index >= PlayerParty.Members.Count) { OpenCategory(category, onClose); return; }

                WhispInstance chosen = PlayerParty.Members[index];
                string result = !ItemUse.CanHelp(item, chosen)
                    ? ItemUse.Refusal(item, chosen)
                    : ItemUse.Apply(item, chosen);
                // The category is rebuilt from the bag, so a used-up item drops out of the list.
                OpenCategory(category, onClose, result);
            },
            () => OpenCategory(category, onClose));
    }

    // Picks the key in a menu that reads its contents the same way this
    // one does: which one already has something on it, and going back is
    // a choice of its own.
    static void OpenQuickKeys(ItemData item, string category, Action onClose)
    {
        var labels = new List<string>();
        // Keys 0 to 9; index 10 is Back, which the check below relies on.
        for (int index = 0; index < 10; index++)
        {
            string on = QuickItems.ItemOn(index);
            labels.Add(string.IsNullOrEmpty(on)
                ? QuickItems.KeyName(index)
                : QuickItems.KeyName(index) + ", " + Taal.Tekst(on));
        }
        labels.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(Taal.Tekst("Set {0} on which key?", Taal.Tekst(item.name)), labels,
            index =>
            {
                if (index >= 10) { OpenCategory(category, onClose); return; }

                string holding = QuickItems.ItemOn(index);
                // An empty key, or one that already holds this item, is set without asking.
                if (string.IsNullOrEmpty(holding) || holding == item.name)
                {
                    SetQuick(index, item, category, onClose);
                    return;
                }

                // Putting something in a key replaces what is there, so it
                // is asked first.
                string question = Taal.Tekst("The key {0} already has {1}. Replace it with {2}?",
                    QuickItems.KeyName(index), Taal.Tekst(holding), Taal.Tekst(item.name));
                var answers = new List<string>();
                answers.Add(Taal.Tekst("Yes"));
                answers.Add(Taal.Tekst("No"));
                AccessibleMenu.Open(question, answers,
                    answer =>
                    {
                        // Answer 0 is Yes; No and cancelling both return to the key list.
                        if (answer == 0) SetQuick(index, item, category, onClose);
                        else OpenQuickKeys(item, category, onClose);
                    },
                    () => OpenQuickKeys(item, category, onClose));
            },
            () => OpenCategory(category, onClose));
    }

    static void SetQuick(int slot, ItemData item, string category, Action onClose)
    {
        QuickItems.Assign(slot, item.name);
        // The category reopens with the assignment spoken before its heading.
        OpenCategory(category, onClose,
            QuickItems.AssignedLine(slot, item.name));
    }

}
