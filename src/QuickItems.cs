using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ten quick keys for items, the number keys 0 to 9, slot i on key i. Control+Enter on an item in
/// the bag sets it on a key; pressing the key while walking about asks which Whisp to use it on,
/// the same use the bag makes through ItemUse. A key holds an item's name, not the item, so it
/// keeps working for the next one of its kind. Saved with the slot.
/// </summary>
public static class QuickItems
{
    private const int Count = 10;

    private static readonly string[] slots = new string[Count];

    /// <summary>Only things you use on a Whisp can go on a key.</summary>
    public static bool CanBeQuick(ItemData item)
    {
        if (item == null || string.IsNullOrEmpty(item.name)) return false;
        return !string.IsNullOrEmpty(ItemUse.Describe(item)) || ItemUse.IsEvolutionItem(item);
    }

    /// <summary>The item name on a key, or null when the key is empty or there is no such key.</summary>
    public static string ItemOn(int slot)
    {
        if (slot < 0 || slot >= Count) return null;
        return string.IsNullOrEmpty(slots[slot]) ? null : slots[slot];
    }

    /// <summary>The key as it is said: its digit, so "The key 3 already has ...".</summary>
    public static string KeyName(int slot)
    {
        return slot.ToString();
    }

    /// <summary>Puts an item on a key, replacing whatever was on it. A slot that is no key is ignored.</summary>
    public static void Assign(int slot, string itemName)
    {
        if (slot < 0 || slot >= Count) return;
        slots[slot] = string.IsNullOrEmpty(itemName) ? null : itemName;
    }

    /// <summary>The line that confirms an item was set on a key.</summary>
    public static string AssignedLine(int slot, string itemName)
    {
        return Taal.Tekst("{0} is on the key {1}. Press {1} to use it.", Taal.Tekst(itemName), KeyName(slot));
    }

    /// <summary>All ten keys, empty ones as null, for the save.</summary>
    public static string[] ToArray()
    {
        return (string[])slots.Clone();
    }

    /// <summary>Puts back the keys a save held. Null, or missing entries, leave keys empty.</summary>
    public static void RestoreAll(string[] items)
    {
        for (int i = 0; i < Count; i++)
        {
            slots[i] = items != null && i < items.Length && !string.IsNullOrEmpty(items[i]) ? items[i] : null;
        }
    }

    /// <summary>
    /// What pressing a key does: asks which Whisp the item on it is for, and uses it through
    /// ItemUse. When there is nothing to use, it says why.
    /// </summary>
    private static void Use(int slot)
    {
        string name = ItemOn(slot);
        if (name == null)
        {
            SapiSpeech.Speak(Taal.Tekst("Nothing is set on the key {0}.", KeyName(slot)));
            return;
        }

        ItemData item = null;
        foreach (ItemData carried in PlayerInventory.Items)
        {
            if (carried != null && carried.name == name) { item = carried; break; }
        }
        if (item == null)
        {
            SapiSpeech.Speak(Taal.Tekst("You have no {0} left.", Taal.Tekst(name)));
            return;
        }
        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("You have no Whisps yet."));
            return;
        }

        var names = new List<string>();
        foreach (WhispInstance whisp in PlayerParty.Members)
            names.Add(WhispDescriber.Summarise(whisp));
        names.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(Taal.Tekst(item.name) + ". " + Taal.Tekst("Use it on which Whisp?"), names,
            index =>
            {
                // Back, or anything past the party, just closes.
                if (index >= PlayerParty.Members.Count) return;
                WhispInstance chosen = PlayerParty.Members[index];
                SapiSpeech.Speak(ItemUse.CanHelp(item, chosen)
                    ? ItemUse.Apply(item, chosen)
                    : ItemUse.Refusal(item, chosen));
            });
    }

    /// <summary>Listens for the number keys while the player is walking about.</summary>
    private class Keys : MonoBehaviour
    {
        /// <summary>Runs once after the first scene loads, and lives through every room load.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var host = new GameObject("QuickItems");
            DontDestroyOnLoad(host);
            host.AddComponent<Keys>();
        }

        void Update()
        {
            if (GameplayInput.Blocked || GameplayInput.ScreenJustClosed) return;
            // A number with Shift, Control or Alt is meant for something else, such as the slash
            // typed as Shift+7 on some layouts.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return;

            for (int slot = 0; slot < Count; slot++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha0 + slot) || Input.GetKeyDown(KeyCode.Keypad0 + slot))
                {
                    Use(slot);
                    return;
                }
            }
        }
    }
}
