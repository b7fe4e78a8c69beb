using System;
using System.Collections.Generic;

/// <summary>
/// Ingame Help, from the main menu and the pause menu: the keys and menus the game has, one
/// subject per entry. Choosing a subject reads it out and leaves the list where it was; Back or
/// Escape returns to the menu that opened it.
/// </summary>
public static class HelpMenu
{
    /// <summary>Each subject and what is read out for it, in English; both go through Taal.</summary>
    private static readonly string[,] Subjects =
    {
        { "Walking",
          "Walk with W, A, S and D or the arrow keys. Hold the right mouse button to walk forward, and move the mouse to turn." },
        { "Talking and using things",
          "Walk up to a person, a door or a thing and press Enter, or click the left mouse button, to talk to it or use it. While somebody is talking, Enter moves on to the next line." },
        { "Finding your way",
          "B says how far away the target is and plays pulses, one per few metres. N beeps and turns you to face the target. Control Shift B lists the story objective and this room's beacons; choose one and you will be pointed at it." },
        { "Who and what is here",
          "Control Shift N reads out the people in the room, Control Shift O the things here, and Control Shift W every Whisp in the room, nearest first, with how far away each one is. Choose one and you will be pointed at it." },
        { "Where you are",
          "M says the name of the place you are standing in." },
        { "Your credits",
          "C says how many credits are on you, and Control C what is in your account." },
        { "Play time",
          "T says how long you have played." },
        { "Menus",
          "Escape opens the pause menu: your party, your inventory, saving the game, settings, messages, this help, the changelog and leaving the game. In any menu the arrow keys move, Enter chooses and Escape goes back." },
        { "Quick items",
          "In your inventory, Control Enter on an item sets it on a quick key, 0 to 9. Only things you use on a Whisp can. Press that number while walking about to use it on one of your Whisps." },
        { "In battle",
          "While a battle is on, H says how healthy your Whisp is and D how it looks. Hold Shift for the opposing Whisp." },
        { "Messages and chat",
          "Control Shift M opens your message box. Slash opens the public chat channel, Control Shift C opens the Chat menu, Alt Slash switches how incoming messages are announced, and comma and period walk through the messages." },
        { "Heliwatch",
          "Once you have the Heliwatch, Control Shift F takes you to the door of any town whose Whisp Hospital or Whisp Hotel you have already been inside. It needs open sky." },
    };

    /// <summary>Opens the help. onClose runs on Back or Escape.</summary>
    public static void Open(Action onClose)
    {
        Open(onClose, 0, true);
    }

    private static void Open(Action onClose, int startIndex, bool announce)
    {
        int count = Subjects.GetLength(0);
        var labels = new List<string>();
        for (int i = 0; i < count; i++)
        {
            labels.Add(Taal.Tekst(Subjects[i, 0]));
        }
        labels.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(
            Taal.Tekst("Ingame Help. Choose a subject to hear it"),
            labels,
            index =>
            {
                // Back is the one entry past the subjects.
                if (index >= count)
                {
                    if (onClose != null) onClose();
                    return;
                }

                // The subject is read out and the list stays on it, quietly, so the reading is
                // not talked over.
                SapiSpeech.Speak(Taal.Tekst(Subjects[index, 1]));
                Open(onClose, index, false);
            },
            onClose, 1, startIndex, announce);
    }
}
