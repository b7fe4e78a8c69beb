using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives the main menu: New Game, Continue Game, Settings, and quitting.
///
/// A completely blind player has no way to read menu text, so every choice is spoken aloud
/// through the accessible menu.
/// </summary>
public class MainMenuController : MonoBehaviour
{
    void Start()
    {
        // Background music, at Resources/Music/main_menu.
        AudioClip music = Resources.Load<AudioClip>("Music/main_menu");
        if (music == null)
        {
            Debug.Log("No main menu music 'main_menu' in Resources/Music -- the menu stays quiet.");
        }
        AreaMusic.PlayFor(music);

        string controllers = "";
        foreach (string joystick in Input.GetJoystickNames())
        {
            // Empty names are skipped. Two pads reported as "A", "", "B" give "A, B".
            if (!string.IsNullOrEmpty(joystick))
            {
                controllers += (controllers.Length > 0 ? ", " : "") + joystick;
            }
        }
        Debug.Log(controllers.Length > 0
                      ? "Controller detected: " + controllers + " -- using the " +
                        (Gamepad.CurrentLayout == Gamepad.Layout.PlayStation ? "PlayStation" : "Xbox") + " layout."
                      : "No controller detected; keyboard and mouse only.");

        // A command-line switch for testing: -activate <key> unlocks the game and quits without
        // showing a menu, so the unlock can be checked without clicking and typing.
        DevStart.ReadCommandLine();
        if (!string.IsNullOrEmpty(DevStart.ActivationKey))
        {
            LicenseActivation.Activate(DevStart.ActivationKey, result =>
            {
                Debug.Log("DevActivate unlocked: " + result.Unlocked);
                // Logged whatever the unlock result, then the program quits.
                Debug.Log("DevActivate said: " + result.Spoken);
                Debug.Log("DevActivate License.IsUnlocked is now " + License.IsUnlocked +
                          ", registered to '" + License.Email + "', key " +
                          (string.IsNullOrEmpty(License.Key) ? "(none)" : "(set)") + ".");
                Application.Quit();
            });
            // Stops Start here so no menu or room opens while the activation is still pending; the
            // callback ends the program.
            return;
        }

        // -demo <action> hands the start over to the demo run.
        if (!string.IsNullOrEmpty(DevStart.DemoAction))
        {
            DemoRun.Begin();
            return;
        }

        // -market <action> tests the shared game network from the command line.
        if (!string.IsNullOrEmpty(DevStart.MarketAction))
        {
            // Shared only by the Balance and Register calls at the end; every other action quits
            // on its own.
            System.Action<MarketClient.Result> log = result =>
            {
                Debug.Log("DevMarket ok: " + result.Ok);
                Debug.Log("DevMarket balance: " + result.Balance + ", granted: " + result.Granted);
                Debug.Log("DevMarket said: " + result.Spoken);
                Debug.Log("DevMarket market closed: " + MarketClient.MarketIsClosed +
                          (MarketClient.MarketIsClosed ? "  (" + MarketClient.ClosedReason + ")" : ""));
                Application.Quit();
            };
            // The named actions are checked first. Any other -market value, including a mistyped
            // one, falls through to Register.
            if (DevStart.MarketAction == "updatedownload")
            {
                UpdateCheck.FetchAndCheckOnly(() => Application.Quit());
                return;
            }
            if (DevStart.MarketAction == "update")
            {
                UpdateCheck.SayWhatIsThere(() => Application.Quit());
                return;
            }
            if (DevStart.MarketAction == "box")
            {
                // Fetch the message box and log what waited.
                Debug.Log("DevBox licensed: " + License.IsUnlocked);
                // Logged before the fetch so the setting shows even if the fetch never calls back.
                Debug.Log("DevBox chime plays through the menu pause: " + MessageBox.SoundIgnoresMenuPause);
                MessageBox.Fetch(count =>
                {
                    Debug.Log("DevBox fetched: " + count);
                    Debug.Log("DevBox waiting: " + MessageBox.Count +
                              "  (announcements: " + MessageBox.WaitingAnnouncements + ")");
                    foreach (MarketClient.Message message in MessageBox.Waiting)
                    {
                        Debug.Log("DevBox  [" + (message.source == "announcement" ? "announcement" : "post") + " " +
                                  message.id + "] " + message.Spoken());
                    }
                    Application.Quit();
                });
                return;
            }
            if (DevStart.MarketAction == "chain")
            {
                // Verify the chain end to end and log each link without deciding anything.
                string failure;
                bool verifies = CatchLedger.VerifyChain(out failure);
                Debug.Log("DevChain proofs: " + CatchLedger.Count);
                Debug.Log("DevChain verifies: " + verifies + (verifies ? "" : "  (" + failure + ")"));
                foreach (var proof in CatchLedger.All)
                {
                    Debug.Log("DevChain  #" + proof.index + " " + proof.version + " " + proof.species +
                              " lvl " + proof.level + " home=" +
                              (string.IsNullOrEmpty(proof.home) ? "(none)" : SaveIdentity.Short(proof.home)));
                }
                // The exit code is 0 when the chain verifies and 1 when it does not, so a script
                // can test the result.
                Application.Quit(verifies ? 0 : 1);
                return;
            }
            if (DevStart.MarketAction == "flow")
            {
                MarketFlowCheck.Begin();
                return;
            }
            if (DevStart.MarketAction == "duo1" || DevStart.MarketAction == "duo2" || DevStart.MarketAction == "duo3")
            {
                MarketDuoCheck.Begin(DevStart.MarketAction);
                return;
            }
            if (DevStart.MarketAction == "pvpduo")
            {
                PvpDuoCheck.Begin(DevStart.MarketAction);
                return;
            }
            if (DevStart.MarketAction == "chatduo")
            {
                ChatDuoCheck.Begin();
                return;
            }
            if (DevStart.MarketAction == "balance")
            {
                MarketClient.Balance(log);
            }
            else
            {
                MarketClient.Register(log);
            }
            return;
        }

        // -devstart uses no save slot and moves straight into the requested room, skipping
        // every menu, so the room can be seen and tested from the start.
        if (DevStart.Requested)
        {
            DevStart.SeedPlayer();
            // -1 marks a session that belongs to no save slot.
            GameSession.ActiveSlot = -1;
            GameSession.IsActive = true;
            // Without a LevelLoader no room loads and no menu opens, though the session is already
            // marked active.
            if (LevelLoader.Instance != null)
            {
                if (DevStart.HasPosition)
                {
                    LevelLoader.Instance.LoadRoom(DevStart.RequestedRoom, DevStart.RequestedPosition);
                }
                else
                {
                    LevelLoader.Instance.LoadRoom(DevStart.RequestedRoom);
                }
            }
            return;
        }

        // Language first, then the voice, and only then the rest (update, menu). Each question
        // shows only while the person has not chosen yet.
        if (TaalKeuze.Nodig) { TaalKeuze.Stel(NaDeTaal); return; }
        NaDeTaal();
    }

    /// <summary>
    /// Second step of the start chain: asks for the voice only while one is still needed, then
    /// moves on to the menu.
    /// </summary>
    void NaDeTaal()
    {
        if (StemKeuze.Nodig) { StemKeuze.Stel(NaDeStem); return; }
        NaDeStem();
    }

    void NaDeStem()
    {
        // The menu opens before the update check starts.
        OpenMainMenu();

        // When the player has allowed it, a quiet check for a released update runs; once it is
        // done, the main menu opens again if nothing else is showing.
        if (AudioSettings.UpdateCheckOnStart)
        {
            UpdateCheck.CheckQuietly(() =>
            {
                // The guard keeps a second menu from opening if one is already showing when the
                // check ends.
                if (!AccessibleMenu.IsOpen && !GameSession.IsActive) { OpenMainMenu(); }
            });
        }

        // The update round trip test asks for one focused check after the relaunch,
        // instead of waiting for the always-check setting to be on.
        if (DevStart.CheckUpdateReturn)
        {
            UpdateReturnCheck.Begin();
        }
    }

    void OpenMainMenu()
    {
        // These English strings are the keys OnSelect matches on; only the labels below are
        // translated. A new choice needs the same string here and as a case there, or selecting it
        // does nothing.
        List<string> actions = new List<string>();
        if (SaveSystem.HasAnySave())
        {
            actions.Add("Continue Game");
        }
        actions.Add("New Game");
        actions.Add("Settings");
        actions.Add("License");
        actions.Add("Ingame Help");
        actions.Add("Changelog");
        actions.Add("Exit Game");

        List<string> labels = new List<string>();
        foreach (string action in actions)
        {
            labels.Add(Taal.Tekst(action));
        }

        AccessibleMenu.Open(
            Taal.Tekst("Pulsebound. Main Menu"),
            labels,
            index => OnSelect(actions, index),
            QuitGame,
            startIndex: 1); // start on the second choice, so a player does not quit by accident
    }

    void OnSelect(List<string> actions, int index)
    {
        // Switches on the untranslated key rather than the index, because "Continue Game" is
        // missing when there is no save and every later index shifts by one.
        switch (actions[index])
        {
            case "Continue Game":
                OpenSlotPicker(false);
                break;
            case "New Game":
                OpenSlotPicker(true);
                break;
            case "Settings":
                SettingsMenu.Open(OpenMainMenu);
                break;
            case "License":
                LicenseMenu.Open(OpenMainMenu);
                break;
            case "Ingame Help":
                HelpMenu.Open(OpenMainMenu);
                break;
            case "Changelog":
                ChangelogMenu.Open(OpenMainMenu);
                break;
            case "Exit Game":
                QuitGame();
                break;
        }
    }

    void QuitGame()
    {
        Debug.Log("Quitting from the main menu.");
        Application.Quit();
    }

    void OpenSlotPicker(bool forNewGame)
    {
        List<int> slots = new List<int>();
        List<string> labels = new List<string>();

        // Slots are numbered 1 to 3. A new game lists all three, saved or not; Continue lists only
        // the saved ones. slots maps a menu index back to the slot number.
        for (int slot = 1; slot <= SaveSystem.SlotCount; slot++)
        {
            bool has = SaveSystem.HasSave(slot);
            if (forNewGame || has)
            {
                slots.Add(slot);
                labels.Add(Taal.Tekst("Slot {0}: {1}", slot, SaveSystem.GetSummary(slot)));
            }
        }

        // Only Continue can get here, since a new game always lists all three slots.
        if (slots.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("No saved games found."));
            OpenMainMenu();
            return;
        }

        // Cancel always goes last, so its index equals slots.Count. With one save in slot 2, the
        // labels are "Slot 2: ..." and "Cancel", and index 1 cancels.
        labels.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(
            forNewGame ? Taal.Tekst("New Game. Choose a slot") : Taal.Tekst("Continue Game. Choose a slot"),
            labels,
            index =>
            {
                // Any index past the real slots is Cancel, whichever slots were listed.
                if (index >= slots.Count)
                {
                    OpenMainMenu();
                    return;
                }
                int chosenSlot = slots[index];
                if (forNewGame)
                {
                    AskControls(chosenSlot);
                }
                else
                {
                    ContinueGame(chosenSlot);
                }
            },
            OpenMainMenu,
            startIndex: 1);
    }

    // Asked before anything in the save is written or touched. The answer only chooses what
    // the guide explains; nothing in the game itself is different for any of the three.
    void AskControls(int slot)
    {
        List<string> choices = new List<string>();
        choices.Add(Taal.Tekst("The keyboard only"));
        choices.Add(Taal.Tekst("Mouse and keyboard together"));
        choices.Add(Taal.Tekst("An Xbox controller"));

        AccessibleMenu.Open(
            Taal.Tekst("How are you going to play? This only decides what the guide explains to you. Everything works whichever you pick, and you can change it later in Settings."),
            choices,
            index =>
            {
                // Index 0 is the keyboard and 2 is Xbox; anything else, including 1, is mouse and
                // keyboard. The order of choices above must stay in step with this.
                AudioSettings.Controls pick =
                    index == 2 ? AudioSettings.Controls.Controller :
                    index == 0 ? AudioSettings.Controls.Keyboard :
                                 AudioSettings.Controls.MouseKeyboard;
                // The scheme is stored before the overwrite question, so it stays set even if the
                // player then backs out at that question.
                AudioSettings.SetControlScheme(pick);
                StartNewGame(slot);
            },
            () => OpenSlotPicker(true),
            startIndex: 1);
    }

    void StartNewGame(int slot)
    {
        if (SaveSystem.HasSave(slot))
        {
            // Never silently overwrite a save.
            List<string> choices = new List<string>();
            choices.Add(Taal.Tekst("Yes, overwrite"));
            choices.Add(Taal.Tekst("No, go back"));

            AccessibleMenu.Open(
                Taal.Tekst("Slot {0} already has a save. Overwrite it?", slot),
                choices,
                index =>
                {
                    // Only index 0 overwrites; any other answer returns to the slot picker.
                    if (index == 0)
                    {
                        BeginNewGame(slot);
                    }
                    else
                    {
                        OpenSlotPicker(true);
                    }
                },
                () => OpenSlotPicker(true),
                startIndex: 1);                    // default to "No", so a slot is never overwritten by accident
        }
        else
        {
            BeginNewGame(slot);
        }
    }

    void BeginNewGame(int slot)
    {
        // A brand new life gets its own save identity. A life continued from a save keeps its own.
        SaveIdentity.NewOne();

        // A brand new character starts from nothing, never carrying a previous player's game.
        PlayerProfile.Reset();
        // Every reset here runs before any question is asked. The name, gender and rival answers
        // set later depend on starting from cleared state.
        PlayerWallet.Reset();
        BankAccount.Reset();
        PlayTime.Reset();
        TrainerRegistry.Reset();
        RivalProgress.Reset();
        GameFlags.RestoreAll(null);
        PlayerParty.RestoreAll(null);        // no party to start with
        WhispStorage.RestoreAll(null);
        PlayerInventory.RestoreAll(null);    // a fresh life carries nothing
        QuickItems.RestoreAll(null);           // nor a set of hot items
        ItemStorage.RestoreAll(null, false);  // nor a box of items from a life before
        WhispDex.RestoreAll(null, null);       // nor what anyone has logged, or named
        RestPoint.Reset();                    // nor a rest point saved to an earlier life
        ObjectiveVoice.Forget();               // and the new life is told its first thing
        Blackout.Cancel();
        CaptainFlinch.Forget();
        // The opening narration comes first, then the name question.
        IntroNarration.Say(IntroNarration.Opening, () => AskForName(slot));
    }

    void AskForName(int slot)
    {
        NameEntry.Open(
            Taal.Tekst("What is your name?"),
            nameTyped => ConfirmName(slot, nameTyped),
            14, false, "name");
    }

    void ConfirmName(int slot, string typedName)
    {
        List<string> choices = new List<string>();
        choices.Add(Taal.Tekst("Yes, that's right"));
        choices.Add(Taal.Tekst("No, type it again"));

        AccessibleMenu.Open(
            Taal.Tekst("You typed {0}. Is that correct?", typedName),
            choices,
            index =>
            {
                if (index == 0)
                {
                    AskForGender(slot, typedName);
                }
                else
                {
                    AskForName(slot);
                }
            },
            () => AskForName(slot),
            startIndex: 1);
    }

    void AskForGender(int slot, string chosenName)
    {
        List<string> choices = new List<string>();
        choices.Add(Taal.Tekst("Boy"));
        choices.Add(Taal.Tekst("Girl"));

        // Cancel asks the same question again, so the setup cannot be left half done from here.
        AccessibleMenu.Open(
            Taal.Tekst("Are you a boy or a girl?"),
            choices,
            index =>
            {
                // Index 1 is "Girl" and anything else is "Boy". ConfirmEverything compares these
                // exact strings.
                string gender = index == 1 ? "Girl" : "Boy";
                // The rival question follows: the rival's gender decides which of their
                // lines the game speaks.
                IntroNarration.Say(IntroNarration.RivalQuestion,
                                   () => AskForRivalGender(slot, chosenName, gender));
            },
            () => AskForGender(slot, chosenName),
            startIndex: 1);
    }

    void AskForRivalGender(int slot, string chosenName, string gender)
    {
        List<string> genderChoices = new List<string>();
        genderChoices.Add(Taal.Tekst("A boy"));
        genderChoices.Add(Taal.Tekst("A girl"));

        AccessibleMenu.Open(
            Taal.Tekst("Is your rival a boy or a girl?"),
            genderChoices,
            index =>
            {
                // Unlike the player's answers, the rival's gender is stored right away.
                // ConfirmEverything and the name narration read it back from RivalProgress.
                RivalProgress.Gender = index == 1 ? RivalProgress.Girl : RivalProgress.Boy;
                // The name question is asked in the chosen gender's form.
                IntroNarration.Say(RivalProgress.IsGirl ? IntroNarration.RivalNameGirl : IntroNarration.RivalNameBoy,
                                   () => AskForRivalName(slot, chosenName, gender));
            },
            () => AskForRivalGender(slot, chosenName, gender),
            startIndex: 1);
    }

    void AskForRivalName(int slot, string chosenName, string gender)
    {
        NameEntry.Open(
            Taal.Tekst("What is your rival's name?"),
            rivalName => ConfirmRivalName(slot, chosenName, gender, rivalName),
            14, false, "name");
    }

    void ConfirmRivalName(int slot, string chosenName, string gender, string rivalName)
    {
        List<string> choices = new List<string>();
        choices.Add(Taal.Tekst("Yes, that's right"));
        choices.Add(Taal.Tekst("No, type it again"));

        AccessibleMenu.Open(
            Taal.Tekst("You typed {0}. Is that correct?", rivalName),
            choices,
            index =>
            {
                if (index == 0)
                {
                    ConfirmEverything(slot, chosenName, gender, rivalName);
                }
                else
                {
                    AskForRivalName(slot, chosenName, gender);
                }
            },
            () => AskForRivalName(slot, chosenName, gender),
            startIndex: 1);
    }

    void ConfirmEverything(int slot, string chosenName, string gender, string rivalName)
    {
        // The summary follows both the player's gender and the rival's gender.
        string message;
        // Relies on RivalProgress.Gender having been set by AskForRivalGender on this pass.
        if (RivalProgress.IsGirl)
        {
            message = gender == "Girl"
                ? Taal.Tekst("So: your name is {0}, you are a girl, and your rival is a girl called {1}. Is all of that right?", chosenName, rivalName)
                : Taal.Tekst("So: your name is {0}, you are a boy, and your rival is a girl called {1}. Is all of that right?", chosenName, rivalName);
        }
        else
        {
            message = gender == "Girl"
                ? Taal.Tekst("So: your name is {0}, you are a girl, and your rival is a boy called {1}. Is all of that right?", chosenName, rivalName)
                : Taal.Tekst("So: your name is {0}, you are a boy, and your rival is a boy called {1}. Is all of that right?", chosenName, rivalName);
        }

        List<string> choices = new List<string>();
        choices.Add(Taal.Tekst("Yes, begin"));
        choices.Add(Taal.Tekst("No, start again"));

        AccessibleMenu.Open(
            message,
            choices,
            index =>
            {
                // Every answer except "Yes, begin" starts over at the name, with nothing written
                // to the profile.
                if (index != 0)
                {
                    BeginAgain(slot);
                    return;
                }
                // Nothing is written to the profile until the person has agreed to all of it.
                PlayerProfile.Name = chosenName;
                PlayerProfile.Gender = gender;
                RivalProgress.Name = rivalName;
                // The closing after all three answers, and then the game begins.
                IntroNarration.Say(IntroNarration.Farewell,
                                   () => StartTheGame(slot));
            },
            () => ConfirmEverything(slot, chosenName, gender, rivalName),
            startIndex: 1);
    }

    /// <summary>
    /// Restarts at the name question without resetting again or replaying the opening narration.
    /// The rival's gender stays as chosen until it is asked again.
    /// </summary>
    void BeginAgain(int slot)
    {
        AskForName(slot);
    }

    void StartTheGame(int slot)
    {
        // The slot is bound only now, after every answer has been confirmed.
        GameSession.ActiveSlot = slot;
        GameSession.IsActive = true;
        // Reads the name written just before the farewell narration.
        SapiSpeech.Speak(Taal.Tekst("Good luck, {0}!", PlayerProfile.Name));
        Debug.Log("New game started for " + PlayerProfile.Name + " (" + PlayerProfile.Gender + ") in slot " + slot);

        if (LevelLoader.Instance != null)
        {
            // A brand new game always begins in the same place.
            LevelLoader.Instance.LoadRoom(LevelLoader.Instance.startingRoom);
        }
    }

    void ContinueGame(int slot)
    {
        string summary;
        // The summary is spoken whether or not the load worked, so a failed load can still explain
        // itself.
        bool loaded = SaveSystem.TryLoad(slot, out summary);
        if (!string.IsNullOrEmpty(summary))
        {
            SapiSpeech.Speak(summary);
        }

        if (loaded)
        {
            // The session is only marked active and tied to the slot once the load has succeeded.
            GameSession.ActiveSlot = slot;
            GameSession.IsActive = true;
            // The chime for anything waiting is asked after the spoken "loaded" sentence, so
            // the two do not talk over each other.
            MessageBox.Fetch(null);
        }
        else
        {
            // Nothing could be read from this slot: let the player pick another one.
            OpenSlotPicker(false);
        }
    }
}
