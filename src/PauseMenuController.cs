using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Opens the pause menu with Escape or the gamepad's pause button.
///
/// The pause menu is a flat list on one screen, and each screen it opens
/// returns to it when closed.
/// </summary>
public class PauseMenuController : MonoBehaviour
{
    void Update()
    {
        if (GameplayInput.Blocked) return;
        if (GameplayInput.ScreenJustClosed) return;

        if (Input.GetKeyDown(KeyCode.Escape) || Gamepad.PauseDown)
        {
            OpenPauseMenu();
        }
    }

    void OpenPauseMenu()
    {
        // Only the options the player can actually use right now.
        var keys = new List<string>();
        // Book of Whispers is listed only while the inventory holds an item with that name, and
        // License only while it is not unlocked.
        if (PlayerInventory.Has("Book of Whispers")) { keys.Add("Book of Whispers"); }
        keys.Add("Party");
        keys.Add("PulsePass");
        keys.Add("Inventory");
        keys.Add("Save Game");
        keys.Add("Settings");
        if (!License.IsUnlocked) { keys.Add("License"); }
        keys.Add("Messages");
        keys.Add("Help");
        keys.Add("Changelog");
        keys.Add("Exit Game");

        var options = new List<string>();
        foreach (var key in keys)
        {
            options.Add(Taal.Tekst(key));
        }

        AccessibleMenu.Open(
            Taal.Tekst("Pause Menu"),
            options,
            index => OnSelect(keys[index]));
    }

    /// <summary>
    /// option must equal one of the keys exactly. A key with no branch here does nothing.
    /// </summary>
    void OnSelect(string option)
    {
        if (option == "Book of Whispers")
        {
            BookOfWhispers.Open(OpenPauseMenu);
            return;
        }

        if (option == "Party")
        {
            // Closing the party list returns here rather than leaving the
            // pause menu, like every other sub-screen.
            PartyMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "PulsePass")
        {
            PulsePassMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "Inventory")
        {
            InventoryMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "Messages")
        {
            MessageBox.OpenFull(OpenPauseMenu);
            return;
        }

        if (option == "Save Game")
        {
            OpenSaveSlotPicker();
            return;
        }

        if (option == "Settings")
        {
            SettingsMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "License")
        {
            LicenseMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "Help")
        {
            HelpMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "Changelog")
        {
            ChangelogMenu.Open(OpenPauseMenu);
            return;
        }

        if (option == "Exit Game")
        {
            // Application.Quit has no effect inside the Unity editor.
            Application.Quit();
        }
    }

    /// <summary>
    /// Lets the player pick one of the save slots. Saving to the slot being
    /// played, or to an empty one, happens at once; overwriting another saved
    /// game asks first.
    /// </summary>
    void OpenSaveSlotPicker()
    {
        var slotLabels = new List<string>();
        // Slots are numbered 1 to 3. Menu index i is slot i + 1, and index 3 is Cancel.
        for (int slot = 1; slot <= SaveSystem.SlotCount; slot++)
        {
            slotLabels.Add(Taal.Tekst("Slot {0}: {1}", slot, SaveSystem.GetSummary(slot)));
        }
        slotLabels.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(
            Taal.Tekst("Save Game. Choose a slot"),
            slotLabels,
            index =>
            {
                // Cancel closes the picker without reopening the pause menu.
                if (index >= SaveSystem.SlotCount) { return; }

                int slot = index + 1;
                // Saving over the slot being played, or into an empty slot, needs no confirmation.
                if (slot == GameSession.ActiveSlot || !SaveSystem.HasSave(slot))
                {
                    SaveSystem.Save(slot);
                    SapiSpeech.Speak(Taal.Tekst("Game saved to Slot {0}.", slot));
                    return;
                }

                // Overwriting a save the player is not playing asks once.
                var confirm = new List<string>();
                confirm.Add(Taal.Tekst("Yes, overwrite"));
                confirm.Add(Taal.Tekst("No, go back"));

                AccessibleMenu.Open(
                    Taal.Tekst("Slot {0} has a different saved game. Overwrite it?", slot),
                    confirm,
                    confirmIndex =>
                    {
                        // Only index 0 overwrites. Choosing No, or dismissing the menu, returns to
                        // the picker.
                        if (confirmIndex == 0)
                        {
                            SaveSystem.Save(slot);
                            SapiSpeech.Speak(Taal.Tekst("Game saved to Slot {0}.", slot));
                        }
                        else
                        {
                            OpenSaveSlotPicker();
                        }
                    },
                    OpenSaveSlotPicker);
            });
    }
}
