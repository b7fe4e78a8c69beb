// SettingsMenu.cs
// In English: Tweak the player-facing audio volumes, choose whether NVDA or SAPI
// should carry the dialogue, and reset everything to its defaults.
// In Nederlands: Laat de speler de geluidsvolumes aanpassen, kiezen welke spraak
// hij hoort, en alles terugzetten.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the game's settings menu as a spoken list with one entry per setting, each label showing
/// that setting's current value, and opens a small sub-menu for whichever entry the player picks.
/// Each sub-menu writes the choice through AudioSettings, then calls Open again with a confirmation
/// sentence and the index it came from. The rebuilt list therefore reads the fresh values, and the
/// cursor lands back on the same entry. This class keeps no state of its own between menus:
/// AudioSettings holds every value, and onClose is passed down through each step until Back hands
/// control to the caller. The order of the list in Open and the case numbers in OnSelect must
/// change together.
/// </summary>
public static class SettingsMenu
{
    /// <summary>
    /// Entry point for callers: there is no confirmation to say yet, and the cursor starts on the
    /// first entry, Language.
    /// </summary>
    public static void Open(System.Action onClose)
    {
        Open(onClose, null, 0);
    }

    /// <summary>
    /// said is a sentence reporting the last action, or null. startIndex is the entry the cursor
    /// should land on. Every call builds a new list, so a label never shows a value from before the
    /// change that just happened.
    /// </summary>
    static void Open(System.Action onClose, string said, int startIndex)
    {
        // An entry's position here is its case number in OnSelect: Language is 0, the four volumes
        // are 1 to 4, Check for Updates is 22, Reset to Defaults is 25 and Back is 26. Inserting
        // an entry anywhere shifts every case after it, along with the from index each of those
        // cases passes on.
        var options = new List<string>
        {
            LanguageLabel(),
            VolumeLabel("Dialogue Volume", AudioSettings.DialogueVolume),
            VolumeLabel("Ambient Volume", AudioSettings.AmbientVolume),
            VolumeLabel("Music Volume", AudioSettings.MusicVolume),
            SpeechVolumeLabel(),
            Taal.Tekst("Speech Engine, currently {0}",
                AudioSettings.ForceSapi ? Taal.Tekst("Always use SAPI") : Taal.Tekst("Automatic")),
            SpeechPaceLabel(),
            VoiceSourceLabel(),
            BrailleLabel(),
            TravelGuideLabel(),
            MessageSoundLabel(),
            AutoNavigationLabel(),
            ArrivalLabel(),
            ControlSchemeLabel(),
            IdleSoundsLabel(),
            TrainerIntroLabel(),
            TrainerOutroLabel(),
            MoveSoundsLabel(),
            AreaWarningLabel(),
            ScreenTextLabel(),
            ScreenTextSizeLabel(),
            ScreenTextContrastLabel(),
            Taal.Tekst("Check for Updates now, you have version {0}", GameVersion.Current),
            UpdateCheckLabel(),
            ControllerLabel(),
            Taal.Tekst("Reset to Defaults"),
            Taal.Tekst("Back"),
        };

        // With no said, the title is just Settings. Otherwise the confirmation is put in front
        // through the "{0} Settings." format, so "Text size set to large." is heard as the menu
        // reopens, ahead of the word Settings.
        string title = string.IsNullOrEmpty(said)
            ? Taal.Tekst("Settings")
            : Taal.Tekst("{0} Settings.", said);

        // Picking an entry sends its index to OnSelect. Cancelling the whole menu calls onClose
        // directly, which has the same effect as choosing Back.
        AccessibleMenu.Open(title, options, selected => OnSelect(selected, onClose),
            onClose, startIndex: startIndex, announce: true);
    }

    // Language sits at the top because it is the one thing that changes
    // everything below it, including the words on this very menu.
    static void OnSelect(int index, System.Action onClose)
    {
        // Each case either opens a sub-menu, passing its own index so the sub-menu can put the
        // cursor back here, or acts at once. There is no default case, so an index outside 0 to 26
        // does nothing and no menu is reopened.
        switch (index)
        {
            // The language sub-menu gets index 0, so after a change the rebuilt menu starts on the
            // entry that was just used.
            case 0: OpenLanguageMenu(onClose, 0); break;
            // The four volume entries share one step menu. The current value is read now, only for
            // that menu's title, and the matching setter is passed along, so the step menu never
            // needs to know which volume it is changing.
            case 1: OpenVolumeStep("Dialogue Volume", AudioSettings.DialogueVolume, AudioSettings.SetDialogueVolume, onClose, 1); break;
            case 2: OpenVolumeStep("Ambient Volume", AudioSettings.AmbientVolume, AudioSettings.SetAmbientVolume, onClose, 2); break;
            case 3: OpenVolumeStep("Music Volume", AudioSettings.MusicVolume, AudioSettings.SetMusicVolume, onClose, 3); break;
            // The name passed here matches the start of SpeechVolumeLabel's text, but the step
            // menu's title is built by VolumeLabel, so it leaves out the SAPI note.
            case 4: OpenVolumeStep("System Speech Volume", AudioSettings.SpeechVolume, AudioSettings.SetSpeechVolume, onClose, 4); break;
            case 5: OpenEngineMenu(onClose, 5); break;
            case 6: OpenSpeechPaceMenu(onClose, 6); break;
            case 7: OpenVoiceSourceMenu(onClose, 7); break;
            case 8: OpenBrailleMenu(onClose, 8); break;
            case 9: OpenTravelGuideMenu(onClose, 9); break;
            case 10: OpenMessageSoundMenu(onClose, 10); break;
            case 11: OpenAutoNavigationMenu(onClose, 11); break;
            case 12: OpenArrivalMenu(onClose, 12); break;
            case 13: OpenControlSchemeMenu(onClose, 13); break;
            case 14: OpenIdleSoundsMenu(onClose, 14); break;
            case 15: OpenTrainerIntroMenu(onClose, 15); break;
            case 16: OpenTrainerOutroMenu(onClose, 16); break;
            case 17: OpenMoveSoundsMenu(onClose, 17); break;
            case 18: OpenAreaWarningMenu(onClose, 18); break;
            case 19: OpenScreenTextMenu(onClose, 19); break;
            case 20: OpenScreenTextSizeMenu(onClose, 20); break;
            case 21: OpenScreenTextContrastMenu(onClose, 21); break;
            // The settings menu is not reopened in this case. The reopening waits for the callback
            // given to UpdateCheck.CheckAndSay, which goes through WhenUpdateCheckIsDone.
            case 22:
                UpdateCheck.CheckAndSay
                    (() => WhenUpdateCheckIsDone(onClose));
                break;
            case 23: OpenUpdateCheckMenu(onClose, 23); break;
            case 24:
                // ControllerTest keeps control until it calls back. The callback then rebuilds
                // this menu with the cursor on Controller Test, so a pad connected in the meantime
                // shows up in the label.
                ControllerTest.Open(() => Open(onClose, null, 24));
                break;
            case 25:
                // The reset runs before Open, so the rebuilt labels already read the default
                // values, and the confirmation is heard together with them.
                AudioSettings.ResetToDefaults();
                Open(onClose, Taal.Tekst("Settings reset to defaults."), 25);
                break;
            case 26:
                // The null-conditional call lets a caller pass no onClose at all; in that case
                // Back ends here without reopening anything.
                onClose?.Invoke();
                break;
        }
    }

    // UpdateCheck answers some time after it is asked. If another menu has
    // opened by then, it is left alone rather than covered by this one.
    static void WhenUpdateCheckIsDone(System.Action onClose)
    {
        // IsOpen is checked at the moment the answer arrives, not when the check was asked for.
        if (AccessibleMenu.IsOpen) return;
        // Whatever UpdateCheck last announced becomes the confirmation in the title, and the
        // cursor returns to Check for Updates at index 22.
        Open(onClose, UpdateCheck.LastSaid, 22);
    }

    /// <summary>
    /// Names the stored pace in words through PaceName, for the main menu entry.
    /// </summary>
    static string SpeechPaceLabel()
    {
        return Taal.Tekst("Speech Pace, currently {0}", PaceName(AudioSettings.SpeechPace));
    }

    /// <summary>
    /// Maps a pace to one of five words. The bounds are tested in ascending order and the first one
    /// the pace does not exceed wins.
    /// </summary>
    static string PaceName(float pace)
    {
        // For example, 3.5 is above 2.75 but not above 4.25, so it reads "normal"; 8.5 passes
        // every test and falls through to "as fast as it goes".
        if (pace <= 2.75f) return Taal.Tekst("slow");
        if (pace <= 4.25f) return Taal.Tekst("normal");
        if (pace <= 6.0f) return Taal.Tekst("fast");
        if (pace <= 8.0f) return Taal.Tekst("very fast");
        return Taal.Tekst("as fast as it goes");
    }

    static string MetHoofdletter(string naam)
    {
        // Returns null or an empty string unchanged; otherwise only the first character is
        // upper-cased, so "very fast" becomes "Very fast". The option lists use it because
        // PaceName and SizeName return lower-case words meant for the middle of a sentence.
        return string.IsNullOrEmpty(naam) ? naam : char.ToUpper(naam[0]) + naam.Substring(1);
    }

    static void OpenSpeechPaceMenu(System.Action onClose, int from)
    {
        // There is one value for each PaceName band, slowest first. The menu index is the array
        // index, and Cancel comes after them at index 5.
        float[] paces = { 2.5f, 3.5f, 5f, 7f, 9.5f };

        var options = new List<string>();
        foreach (float pace in paces)
        {
            // The words-a-minute figure is the pace times 60, rounded: 2.5 gives 150, 3.5 gives
            // 210 and 9.5 gives 570. The option text therefore treats the pace as words per
            // second.
            options.Add(Taal.Tekst("{0}, about {1} words a minute",
                MetHoofdletter(PaceName(pace)), Mathf.RoundToInt(pace * 60f)));
        }
        options.Add(Taal.Tekst("Cancel"));

        // The title says what the value controls: the wait between the screen reader and a
        // recorded voice, not the speed of the screen reader itself.
        AccessibleMenu.Open(
            Taal.Tekst("Speech Pace, currently {0}. This is how long the game waits after the screen reader speaks, before a recorded voice starts.",
                PaceName(AudioSettings.SpeechPace)),
            options,
            selected =>
            {
                string said = null;
                // Only an index inside the array changes the pace. Cancel at index 5 leaves said
                // null, so the main menu reopens with its plain title.
                if (selected < paces.Length)
                {
                    AudioSettings.SetSpeechPace(paces[selected]);
                    // The confirmation names the band of the value just stored, read from the same
                    // array, so it always matches what was written.
                    said = Taal.Tekst("Speech pace set to {0}. If a voice ever starts while I am still talking, set this slower.",
                        PaceName(paces[selected]));
                }
                // Every path, whether a choice or Cancel, returns to the main menu at the Speech
                // Pace entry.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // What the connected pad is, the way the game counts it.
    static string ControllerLabel()
    {
        // With no pad connected, neither the name nor the layout is read.
        if (!Gamepad.Connected)
        {
            return Taal.Tekst("Controller Test, no controller plugged in");
        }

        // Only the PlayStation layout is reported by that name; every other layout is called Xbox
        // here.
        string layout = Gamepad.CurrentLayout == Gamepad.Layout.PlayStation
            ? "PlayStation"
            : "Xbox";
        return Taal.Tekst("Controller Test, found {0}, treated as {1}",
            Gamepad.ConnectedName, layout);
    }

    /// <summary>
    /// Builds the shared "name, currently on or off. explanation" line from the stored flag. This
    /// same text is both the main menu entry and the sub-menu's title.
    /// </summary>
    static string TravelGuideLabel()
    {
        return Setting("Travel Guide Advice", AanUit(AudioSettings.TravelGuideAdvice),
            "The guide explains a new area the first time you arrive there, and holds you still while it does. It also talks you through your first battle.");
    }

    static void OpenTravelGuideMenu(System.Action onClose, int from)
    {
        // The two-way switch menus in this class share one shape: index 0 sets on, index 1 sets
        // off, and Cancel at index 2 changes nothing and leaves said null.
        var options = new List<string>
        {
            Taal.Tekst("On: explain each new area, and my first battle"),
            Taal.Tekst("Off: never interrupt me"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(TravelGuideLabel(), options,
            selected =>
            {
                string said = null;
                // These are two separate ifs rather than else-if, but only one can match because
                // selected holds a single value.
                if (selected == 0)
                {
                    AudioSettings.SetTravelGuideAdvice(true);
                    // The confirmation for on says that advice not yet given will still be heard;
                    // the flag is only written here, and what the guide has already said is not
                    // touched.
                    said = Taal.Tekst("Travel guide advice is on. Anything you have not been told yet, you will still hear.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetTravelGuideAdvice(false);
                    said = Taal.Tekst("Travel guide advice is off.");
                }
                // The cursor returns to Travel Guide Advice at index 9 whether or not anything
                // changed.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // Whether the game looks for updates by itself is the player's choice.
    static string UpdateCheckLabel()
    {
        // The on or off word is built inline here instead of through AanUit and Setting, so the
        // whole explanation lives inside this one format string.
        return Taal.Tekst("Look For Updates At Startup, currently {0}. It says nothing at all unless there is a newer version, and it never installs anything without asking. Worth leaving on: the marketplace can refuse a version that is too old, and this is how you hear about that before it happens.",
            AudioSettings.UpdateCheckOnStart ? Taal.Tekst("on") : Taal.Tekst("off"));
    }

    static void OpenUpdateCheckMenu(System.Action onClose, int from)
    {
        // Off still leaves the manual check, the entry just above at index 22, which the
        // confirmation for off points to.
        var options = new List<string>
        {
            Taal.Tekst("On: tell me when there is a newer version"),
            Taal.Tekst("Off: only look when I ask from this screen"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(UpdateCheckLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetUpdateCheckOnStart(true);
                    said = Taal.Tekst("The game will look for updates when it starts.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetUpdateCheckOnStart(false);
                    said = Taal.Tekst("It will only look when you ask. The entry above this one does that.");
                }
                // The cursor returns to Look For Updates At Startup at index 23.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string MessageSoundLabel()
    {
        // The label reads AudioSettings.MessageSound, the same flag the sub-menu below writes
        // through SetMessageSound.
        return Setting("Marketplace Message Sound", AanUit(AudioSettings.MessageSound),
            "A short chime when something arrives in your message box. It is the one sound this game makes while you are working in another window, which is exactly when it is useful and exactly when it might not be wanted.");
    }

    static void OpenMessageSoundMenu(System.Action onClose, int from)
    {
        // Index 0 turns the chime on, index 1 turns it off, and Cancel at index 2 leaves it as it
        // was.
        var options = new List<string>
        {
            Taal.Tekst("On: chime when post arrives, even while I am in another window"),
            Taal.Tekst("Off: never make a sound for post"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(MessageSoundLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetMessageSound(true);
                    said = Taal.Tekst("The message sound is on. Your message box still works either way; press Control Shift M whenever you like.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetMessageSound(false);
                    said = Taal.Tekst("The message sound is off. Post still arrives and still waits for you.");
                }
                // The cursor returns to Marketplace Message Sound at index 10.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string AutoNavigationLabel()
    {
        // Reads AutoNavigationTarget for the on or off word. The explanation says that off leaves
        // B and N working on the last target picked from a list.
        return Setting("Automatic Navigation Target", AanUit(AudioSettings.AutoNavigationTarget),
            "Whether the game points B and N at the current story objective by itself when you arrive somewhere. Off does not take the keys away: they follow whatever you last picked from a list.");
    }

    static void OpenAutoNavigationMenu(System.Action onClose, int from)
    {
        // Index 0 turns it on, index 1 turns it off, and Cancel at index 2 writes nothing.
        var options = new List<string>
        {
            Taal.Tekst("On: point me at the story objective when I arrive somewhere"),
            Taal.Tekst("Off: only ever point at what I choose myself"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(AutoNavigationLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetAutoNavigationTarget(true);
                    said = Taal.Tekst("The automatic navigation target is on.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetAutoNavigationTarget(false);
                    said = Taal.Tekst("The automatic navigation target is off. B and N still work, and point at whatever you choose with Control Shift B, N, O or W.");
                }
                // The cursor returns to Automatic Navigation Target at index 11.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // What happens on its own when the player reaches what they were heading
    // for. B and the beacon button still answer whatever is chosen here.
    static string ArrivalLabel()
    {
        // This is a nested conditional: Spoken and Sound are tested by name, and every other
        // value, Off included, reads "off".
        string now = AudioSettings.ArrivalAnnouncement == AudioSettings.Arrival.Spoken
            ? Taal.Tekst("spoken")
            : AudioSettings.ArrivalAnnouncement == AudioSettings.Arrival.Sound
                ? Taal.Tekst("a sound")
                : Taal.Tekst("off");
        // The current choice is put into a fixed explanation that says B and the beacon button
        // keep working whichever choice is made.
        return Taal.Tekst("Arriving at a destination, currently {0}. This is what happens by itself when you reach what you were heading for. B and the beacon button still work whatever you pick here.", now);
    }

    static void OpenArrivalMenu(System.Action onClose, int from)
    {
        // The option order must match the three ifs below: 0 is Spoken, 1 is Sound, 2 is Off and 3
        // is Cancel, which changes nothing.
        var options = new List<string>
        {
            Taal.Tekst("Spoken: say the name and tell me I have arrived"),
            Taal.Tekst("A sound: just the arrival tone, no words"),
            Taal.Tekst("Off: tell me nothing, I will check with B myself"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(ArrivalLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetArrivalAnnouncement(AudioSettings.Arrival.Spoken);
                    said = Taal.Tekst("Arrivals will be spoken.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetArrivalAnnouncement(AudioSettings.Arrival.Sound);
                    said = Taal.Tekst("Arrivals will be a sound only.");
                }
                if (selected == 2)
                {
                    AudioSettings.SetArrivalAnnouncement(AudioSettings.Arrival.Off);
                    said = Taal.Tekst("Arrivals will not be announced. Press B, or the beacon button on a controller, to hear how far away you still are.");
                }
                // The cursor returns to Arriving at a destination at index 12.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // Which controls the Travel Guide explains.
    static string ControlSchemeLabel()
    {
        // Keyboard and Controller are tested by name, and every other scheme reads as mouse and
        // keyboard. The options below list the schemes in a different order from these tests, so
        // the two have to be checked separately when either one changes.
        string now = AudioSettings.ControlScheme == AudioSettings.Controls.Keyboard
            ? Taal.Tekst("the keyboard only")
            : AudioSettings.ControlScheme == AudioSettings.Controls.Controller
                ? Taal.Tekst("an Xbox controller")
                : Taal.Tekst("mouse and keyboard");
        return Taal.Tekst("How you play, currently {0}. This decides which controls the guide explains to you. Everything keeps working whichever you pick.", now);
    }

    static void OpenControlSchemeMenu(System.Action onClose, int from)
    {
        // Index 0 is Keyboard, 1 is MouseKeyboard and 2 is Controller, with Cancel at 3.
        var options = new List<string>
        {
            Taal.Tekst("The keyboard only"),
            Taal.Tekst("Mouse and keyboard together"),
            Taal.Tekst("An Xbox controller"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(ControlSchemeLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetControlScheme(AudioSettings.Controls.Keyboard);
                    said = Taal.Tekst("The guide will explain the keyboard.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetControlScheme(AudioSettings.Controls.MouseKeyboard);
                    said = Taal.Tekst("The guide will explain the mouse and the keyboard.");
                }
                if (selected == 2)
                {
                    AudioSettings.SetControlScheme(AudioSettings.Controls.Controller);
                    // Only the Controller scheme is stored; the confirmation mentions PlayStation
                    // pads, but they are not a separate setting.
                    said = Taal.Tekst("The guide will explain an Xbox controller. A PlayStation pad works too, and the buttons are named both ways in the help.");
                }
                // The cursor returns to How you play at index 13.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string IdleSoundsLabel()
    {
        // Reads IdleSounds. The explanation names the lists that stand in for the sounds when this
        // is off.
        return Setting("Sounds From Things Around You", AanUit(AudioSettings.IdleSounds),
            "Objects, people and wild Whisps make their own sound every few seconds so you can walk towards them. Be warned: those sounds are also what an area sounds like, so off is a very quiet world and everything has to be found from the Control Shift lists instead.");
    }

    static void OpenIdleSoundsMenu(System.Action onClose, int from)
    {
        // Index 0 turns the sounds on, index 1 turns them off, and Cancel at index 2 leaves them
        // as they were.
        var options = new List<string>
        {
            Taal.Tekst("On: let things around me sound off by themselves"),
            Taal.Tekst("Off: silence them all, I will use the lists"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(IdleSoundsLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetIdleSounds(true);
                    said = Taal.Tekst("Sounds from things around you are on.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetIdleSounds(false);
                    said = Taal.Tekst("Sounds from things around you are off. Everything is still there, and still reachable: Control Shift O for objects, N for people, W for Whisps, and B for the places you can travel to.");
                }
                // The cursor returns to Sounds From Things Around You at index 14.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // Text for someone watching alongside the player, or for playing with the
    // sound down; nothing about what is heard changes whichever way this is set.
    static string ScreenTextLabel()
    {
        // Reads ScreenTextOn. The two entries after this one, size and contrast, show their values
        // whether or not text on screen is turned on.
        return Setting("Text On Screen", AanUit(AudioSettings.ScreenTextOn),
            "Everything the game says is also written at the bottom of the screen, one line at a time, with the name of whoever is speaking above it. Nothing you hear changes either way: this is for somebody watching alongside you, or for playing with the sound down.");
    }

    // What the switch means, said where it can be found.
    static string BrailleLabel()
    {
        // Reads BrailleOn through the same Setting and AanUit pair as the other switches.
        return Setting("Braille", AanUit(AudioSettings.BrailleOn),
            "Sends a short line to a braille display through NVDA, so what you are looking at stays under your fingers instead of going past in speech. Off unless you have a display, and it changes nothing you hear. It starts with the Book of Whispers: an entry puts the name, the type and whether you have caught it on the display.");
    }

    static void OpenBrailleMenu(System.Action onClose, int from)
    {
        // Index 0 sets braille on, index 1 sets it off, and Cancel at index 2 writes nothing.
        var options = new List<string>
        {
            Taal.Tekst("On: send a line to a braille display"),
            Taal.Tekst("Off: no braille"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(BrailleLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetBraille(true);
                    // Braille is stored as on even when NVDA is not running; the confirmation only
                    // says that NVDA is needed.
                    said = Taal.Tekst("Braille is on. It needs NVDA to be running.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetBraille(false);
                    said = Taal.Tekst("Braille is off. Nothing you hear has changed.");
                }
                // The cursor returns to Braille at index 8.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static void OpenScreenTextMenu(System.Action onClose, int from)
    {
        // Index 0 turns the text on, index 1 turns it off, and Cancel at index 2 leaves it as it
        // was.
        var options = new List<string>
        {
            Taal.Tekst("On: write on screen what is being said"),
            Taal.Tekst("Off: no text on screen at all"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(ScreenTextLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetScreenText(true);
                    said = Taal.Tekst("Text on screen is on.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetScreenText(false);
                    said = Taal.Tekst("Text on screen is off. Nothing you hear has changed.");
                }
                // The cursor returns to Text On Screen at index 19.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    /// <summary>
    /// Maps a text scale to a word, using ascending bounds where the first match wins.
    /// </summary>
    static string SizeName(float size)
    {
        // For example, 1.3 is above 1.1 but not above 1.6, so it reads "large". The bounds sit at
        // or just above each size offered below, so 0.75, 1, 1.5 and 2 each get their own word.
        if (size <= 0.75f) return Taal.Tekst("small");
        if (size <= 1.1f) return Taal.Tekst("normal");
        if (size <= 1.6f) return Taal.Tekst("large");
        return Taal.Tekst("very large");
    }

    static string ScreenTextSizeLabel()
    {
        return Taal.Tekst("Text Size, currently {0}. How big the writing on screen is.",
            SizeName(AudioSettings.ScreenTextSize));
    }

    static void OpenScreenTextSizeMenu(System.Action onClose, int from)
    {
        // The index order is the option order, smallest first, with Cancel at index 4.
        float[] sizes = { 0.75f, 1f, 1.5f, 2f };

        var options = new List<string>();
        // Each option is just the capitalised size word, for example "Very large" for 2.
        foreach (float size in sizes) options.Add(MetHoofdletter(SizeName(size)));
        options.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(ScreenTextSizeLabel(), options,
            selected =>
            {
                string said = null;
                // Unlike the pace and volume menus, this one also rejects a negative index before
                // reading the array.
                if (selected >= 0 && selected < sizes.Length)
                {
                    AudioSettings.SetScreenTextSize(sizes[selected]);
                    said = Taal.Tekst("Text size set to {0}.", SizeName(sizes[selected]));
                }
                // The cursor returns to Text Size at index 20.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // How much panel sits behind the writing.
    static string ContrastName(float c)
    {
        // 1 gives full, 0.65 gives medium because it is above 0.4 but not above 0.75, and 0.3
        // gives faint.
        if (c <= 0.4f) return Taal.Tekst("faint");
        if (c <= 0.75f) return Taal.Tekst("medium");
        return Taal.Tekst("full");
    }

    static string ScreenTextContrastLabel()
    {
        return Taal.Tekst("Text Contrast, currently {0}. Full is white letters on a nearly solid dark panel, which is the easiest to read. Lower lets more of the picture show through behind the writing.",
            ContrastName(AudioSettings.ScreenTextContrast));
    }

    static void OpenScreenTextContrastMenu(System.Action onClose, int from)
    {
        // Listed from the most panel to the least. The index picks the value, so this order must
        // match the option text below, which starts with Full.
        float[] levels = { 1f, 0.65f, 0.3f };

        var options = new List<string>
        {
            Taal.Tekst("Full: white on a solid panel"),
            Taal.Tekst("Medium: the picture shows through a little"),
            Taal.Tekst("Faint: as little panel as possible"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(ScreenTextContrastLabel(), options,
            selected =>
            {
                string said = null;
                // Only indices 0 to 2 write a value; Cancel at index 3 leaves said null.
                if (selected >= 0 && selected < levels.Length)
                {
                    AudioSettings.SetScreenTextContrast(levels[selected]);
                    said = Taal.Tekst("Text contrast set to {0}.", ContrastName(levels[selected]));
                }
                // The cursor returns to Text Contrast at index 21.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string TrainerIntroLabel()
    {
        // Reads TrainerIntroVoice. The explanation says off skips only the spoken challenge.
        return Setting("Trainers Speaking Before A Battle", AanUit(AudioSettings.TrainerIntroVoice),
            "What a trainer says when they challenge you. Off starts the battle straight away, which is worth having on an evening of training against the same people; it changes nothing about the battle itself.");
    }

    static void OpenTrainerIntroMenu(System.Action onClose, int from)
    {
        // Index 0 lets trainers speak, index 1 skips it, and Cancel at index 2 changes nothing.
        var options = new List<string>
        {
            Taal.Tekst("On: let them say their piece first"),
            Taal.Tekst("Off: straight into the battle"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(TrainerIntroLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetTrainerIntroVoice(true);
                    said = Taal.Tekst("Trainers will speak before a battle.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetTrainerIntroVoice(false);
                    said = Taal.Tekst("Trainers will not speak before a battle. The battle starts as soon as you challenge them.");
                }
                // The cursor returns to Trainers Speaking Before A Battle at index 15.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    // Not the same thing as text on screen: this is which voice carries the
    // spoken story, voice clips or the screen reader.
    static string VoiceSourceLabel()
    {
        // The on or off word comes from AudioSettings.VoiceClipsOn, while the sub-menu below
        // writes through SetVoiceSource with a Voice value.
        return Setting("Voice Clips", AanUit(AudioSettings.VoiceClipsOn),
            "Where the words come from. Off means your screen reader reads the dialogue as text, at your own pace. On means you hear the recorded voices instead, in the language the game is set to.");
    }

    static void OpenVoiceSourceMenu(System.Action onClose, int from)
    {
        var options = new List<string>
        {
            Taal.Tekst("On: play the recorded voices"),
            Taal.Tekst("Off: let your screen reader read the dialogue"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(VoiceSourceLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    // Index 0 stores VoiceClips and index 1 stores ScreenReader; Cancel at index 2
                    // writes nothing.
                    AudioSettings.SetVoiceSource(AudioSettings.Voice.VoiceClips);
                    said = Taal.Tekst("You will hear the recorded voices.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetVoiceSource(AudioSettings.Voice.ScreenReader);
                    said = Taal.Tekst("Your screen reader will read the dialogue.");
                }
                // The cursor returns to Voice Clips at index 7.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string MoveSoundsLabel()
    {
        // Reads MoveSounds. The explanation lists the battle sounds that stay on either way.
        return Setting("Attack Sounds", AanUit(AudioSettings.MoveSounds),
            "The sound an attack makes when it lands. Off leaves the battle quicker and quieter; everything that tells you something the words do not -- a hit that was super effective, a miss, a critical, a cry, a Whisp going down -- keeps its sound either way.");
    }

    static void OpenMoveSoundsMenu(System.Action onClose, int from)
    {
        // Index 0 keeps attack sounds, index 1 drops them, and Cancel at index 2 leaves them as
        // they were.
        var options = new List<string>
        {
            Taal.Tekst("On: attacks make their own sound"),
            Taal.Tekst("Off: only the words, and the sounds that add something"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(MoveSoundsLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetMoveSounds(true);
                    said = Taal.Tekst("Attacks will make their own sound.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetMoveSounds(false);
                    said = Taal.Tekst("Attacks will be spoken but not sounded. Hits, misses and cries still have theirs.");
                }
                // The cursor returns to Attack Sounds at index 17.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string AreaWarningLabel()
    {
        // Reads AreaWarnings for the on or off word.
        return Setting("Warnings About Where You Are", AanUit(AudioSettings.AreaWarnings),
            "The Book of Whispers speaks up when you walk into somewhere the wild Whisps are stronger than the team you have with you. Off means you find out for yourself.");
    }

    static void OpenAreaWarningMenu(System.Action onClose, int from)
    {
        // Index 0 turns the warnings on, index 1 turns them off, and Cancel at index 2 changes
        // nothing.
        var options = new List<string>
        {
            Taal.Tekst("On: warn me when an area is above my team"),
            Taal.Tekst("Off: let me walk into it"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(AreaWarningLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetAreaWarnings(true);
                    said = Taal.Tekst("The Book of Whispers will speak up when an area is above your team.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetAreaWarnings(false);
                    said = Taal.Tekst("The Book of Whispers will stay quiet. Nothing else changes: losing still costs you half of what you are carrying.");
                }
                // The cursor returns to Warnings About Where You Are at index 18.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string TrainerOutroLabel()
    {
        // Reads TrainerOutroVoice. The explanation lists what is still reported when it is off.
        return Setting("Trainers Speaking After A Battle", AanUit(AudioSettings.TrainerOutroVoice),
            "What a trainer says once it is over, whether you won or lost. Off keeps everything that matters: your credits, a stamp, anything they hand you, and how long they need to rest.");
    }

    static void OpenTrainerOutroMenu(System.Action onClose, int from)
    {
        // Index 0 keeps the closing words, index 1 skips them, and Cancel at index 2 writes
        // nothing.
        var options = new List<string>
        {
            Taal.Tekst("On: let them have the last word"),
            Taal.Tekst("Off: skip it and get on"),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(TrainerOutroLabel(), options,
            selected =>
            {
                string said = null;
                if (selected == 0)
                {
                    AudioSettings.SetTrainerOutroVoice(true);
                    said = Taal.Tekst("Trainers will speak after a battle.");
                }
                if (selected == 1)
                {
                    AudioSettings.SetTrainerOutroVoice(false);
                    said = Taal.Tekst("Trainers will not speak after a battle. You will still hear about credits, stamps and anything handed to you.");
                }
                // The cursor returns to Trainers Speaking After A Battle at index 16.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static string VolumeLabel(string name, float value)
    {
        // The value is a fraction shown as a rounded percentage: 0.5 shows as 50 and 0.333 as 33.
        // The name also goes through Taal.Tekst, so callers pass it in English.
        return Taal.Tekst("{0}, currently {1} percent", Taal.Tekst(name), Mathf.RoundToInt(value * 100f));
    }

    // Where a setting is named in words rather than percent, it is named where
    // the player looks to find it, and it is plain about what it does not do.
    static string Setting(string naam, string stand, string uitleg)
    {
        // naam and uitleg go through Taal.Tekst here, so callers pass plain English. stand arrives
        // already built, for example by AanUit.
        return Taal.Tekst("{0}, currently {1}. {2}", Taal.Tekst(naam), stand, Taal.Tekst(uitleg));
    }

    static string AanUit(bool aan)
    {
        // The word is chosen first, so only the literal "on" or "off" is ever handed to
        // Taal.Tekst.
        return Taal.Tekst(aan ? "on" : "off");
    }

    static string SpeechVolumeLabel()
    {
        // Kept apart from VolumeLabel so it can carry the note that this value applies only to
        // SAPI voices. The percentage is rounded in the same way.
        return Taal.Tekst("System Speech Volume, currently {0} percent. This only affects Microsoft SAPI voices; NVDA controls its own volume separately.",
            Mathf.RoundToInt(AudioSettings.SpeechVolume * 100f));
    }

    /// <summary>
    /// Shared by all four volume entries: five fractions from silent to full, listed as 0, 25, 50,
    /// 75 and 100 percent, with Cancel following at index 5.
    /// </summary>
    static readonly float[] VolumeSteps = { 0f, 0.25f, 0.5f, 0.75f, 1f };

    /// <summary>
    /// name is English and is used only for text. setter does the writing. from is the main menu
    /// index to return to.
    /// </summary>
    static void OpenVolumeStep(string name, float currentValue, System.Action<float> setter, System.Action onClose, int from)
    {
        var options = new List<string>();
        foreach (float step in VolumeSteps) options.Add(Taal.Tekst("{0} percent", Mathf.RoundToInt(step * 100f)));
        options.Add(Taal.Tekst("Cancel"));

        // The title is built from the value captured when the entry was picked, for example "Music
        // Volume, currently 75 percent".
        string said = VolumeLabel(name, currentValue);

        AccessibleMenu.Open(said, options, selected =>
        {
            string chosen = null;
            // Only indices 0 to 4 call the setter; Cancel leaves chosen null.
            if (selected < VolumeSteps.Length)
            {
                setter(VolumeSteps[selected]);
                // The confirmation is rounded from the step just stored, so 0.75 is reported as 75
                // percent.
                chosen = Taal.Tekst("{0} set to {1} percent.", Taal.Tekst(name), Mathf.RoundToInt(VolumeSteps[selected] * 100f));
            }
            // The cursor returns to the volume entry that was picked, one of indices 1 to 4.
            Open(onClose, chosen, from);
        },
        onCancel: () => Open(onClose, null, from),
        startIndex: 0,
        announce: true);
    }

    static string LanguageLabel()
    {
        // Built by concatenation with Taal.NaamVan rather than through Taal.Tekst, so the fixed
        // words of this entry are the same whichever language is set.
        return "Language / Taal, currently " + Taal.NaamVan(Taal.Nu)
            + ". English or Nederlands. Nederlands is de tweede taal van dit spel: de zinnen die nog niet vertaald zijn blijven Engels.";
    }

    static void OpenLanguageMenu(System.Action onClose, int from)
    {
        // English is at index 0, Nederlands at 1 and Cancel at 2. The names come from
        // Taal.NaamVan, as in the label.
        var options = new List<string>
        {
            Taal.NaamVan(Taal.Keuze.Engels),
            Taal.NaamVan(Taal.Keuze.Nederlands),
            Taal.Tekst("Cancel"),
        };

        AccessibleMenu.Open(LanguageLabel(), options,
            selected =>
            {
                // Cancel, or any higher index, returns without touching the language.
                if (selected > 1)
                {
                    Open(onClose, null, from);
                    return;
                }
                // Index 0 gives the stored code 1 and index 1 gives 2. The checks below compare
                // against 2 for Dutch.
                int taal = selected == 1 ? 2 : 1;
                // The language is written before Open is called below, so every label in the
                // rebuilt menu is made under the new setting.
                AudioSettings.SetLanguage(taal);

                // The words never wait on the speech engine, so something has to
                // say that the two no longer match: a Dutch voice that turns out
                // to be missing is not something to discover by hearing English.
                string said = taal == 2 ? "Nederlands, prima." : "English it is.";
                // Because of short-circuiting, SapiSpeech.SetLanguage runs only when Dutch was
                // chosen and NVDA is not in use. Choosing English never calls it here, and under
                // NVDA no Dutch voice is looked for.
                if (taal == 2 && !SapiSpeech.UsingNvda
                    && !SapiSpeech.SetLanguage(Taal.WindowsTaalId))
                {
                    // This replaces the short Dutch confirmation and ends with an English
                    // sentence, so the message still makes sense if the voice that reads it stayed
                    // English.
                    said = "Er is geen Nederlandse stem op deze computer gevonden, dus de tekst is Nederlands maar de stem blijft zoals hij was. In Windows kun je bij Spraak een Nederlandse stem installeren. No Dutch speech voice was found on this computer.";
                }
                // The confirmation strings are literals, not passed through Taal.Tekst, and the
                // cursor returns to Language at index 0.
                Open(onClose, said, from);
            },
            onCancel: () => Open(onClose, null, from),
            startIndex: 0,
            announce: true);
    }

    static void OpenEngineMenu(System.Action onClose, int from)
    {
        // Index 0 is Automatic, index 1 is Always SAPI, and Cancel at index 2 changes nothing.
        var options = new List<string>
        {
            Taal.Tekst("Automatic: use NVDA if it's running, otherwise SAPI"),
            Taal.Tekst("Always use SAPI"),
            Taal.Tekst("Cancel"),
        };

        // This is the same text as the Speech Engine entry in Open, built the same way from
        // ForceSapi.
        string said = Taal.Tekst("Speech Engine, currently {0}",
            AudioSettings.ForceSapi ? Taal.Tekst("Always use SAPI") : Taal.Tekst("Automatic"));

        AccessibleMenu.Open(said, options, selected =>
        {
            string chosen = null;
            // The else-if means only index 0 or 1 writes ForceSapi; Cancel leaves chosen null.
            if (selected == 0)
            {
                AudioSettings.SetForceSapi(false);
                chosen = Taal.Tekst("Speech engine set to automatic.");
            }
            else if (selected == 1)
            {
                AudioSettings.SetForceSapi(true);
                chosen = Taal.Tekst("Speech engine set to always use SAPI.");
            }
            // The cursor returns to Speech Engine at index 5.
            Open(onClose, chosen, from);
        },
        onCancel: () => Open(onClose, null, from),
        startIndex: 0,
        announce: true);
    }
}
