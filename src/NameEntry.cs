using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Lets the player type a name using the keyboard. No UI navigation needed.
/// Each keystroke is read back with SAPI, Enter confirms, Backspace deletes.
/// </summary>
public class NameEntry : MonoBehaviour
{
    /// <summary>
    /// Open clamps any maxLength of zero or below to 1, so an entry always has room for at least
    /// one character.
    /// </summary>
    private const int DefaultMaxLength = 14;

    public static NameEntry Instance { get; private set; }

    /// <summary>True while the player is busy typing. Menus that might steal the
    /// same key presses must yield until this goes false.</summary>
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// The frame the entry last closed.
    /// </summary>
    public static int LastClosedFrame { get; private set; } = -1;

    /// <summary>
    /// Holds the raw keys as typed. Spaces at either end are only trimmed when the name is
    /// confirmed.
    /// </summary>
    private readonly StringBuilder typed = new StringBuilder();
    private int maxLength = DefaultMaxLength;
    private Action<string> onConfirmed;
    private bool allowEmpty;
    private string noun = "name";
    private string prompt;
    private int openedFrame = -1;

    private void Awake()
    {
        // Open, TypeAndConfirm and the other static members all act on this one instance. Until
        // Awake has run, Open does nothing and its callback is never called.
        Instance = this;
    }

    /// <param name="maxLength">The most characters the name may hold.</param>
    /// <param name="allowEmpty">
    /// True for names the player may leave as they are. Pressing Escape then
    /// closes the entry with nothing typed.
    /// </param>
    public static void Open(string prompt, Action<string> onConfirmed,
        int maxLength = DefaultMaxLength, bool allowEmpty = false,
        string noun = "name")
    {
        if (Instance == null) return;
        Instance.typed.Clear();
        Instance.onConfirmed = onConfirmed;
        Instance.openedFrame = Time.frameCount;
        // A maxLength of 0 or less becomes 1.
        Instance.maxLength = Mathf.Max(1, maxLength);
        Instance.allowEmpty = allowEmpty;
        Instance.prompt = prompt;
        // The noun is translated once here and reused in every later message, so the spoken
        // messages never translate it again.
        Instance.noun = Taal.Tekst(string.IsNullOrEmpty(noun) ? "name" : noun);
        IsOpen = true;

        string controller = Gamepad.Connected
            ? Taal.Tekst(" A controller is connected: press {0} for the on-screen keyboard.",
                Gamepad.CurrentLayout == Gamepad.Layout.PlayStation ? "Cross" : "A")
            : "";
        string escape = allowEmpty
            ? Taal.Tekst(" Press Escape to leave the {0} as it is.", Instance.noun)
            : "";
        SapiSpeech.Speak(Taal.Tekst(
            "{0} Type a {1}, then press Enter. Backspace deletes. Control V pastes. " +
            "Press the up arrow at any time to hear what you have so far.{2}{3}",
            prompt, Instance.noun, escape, controller));
    }

    private void Update()
    {
        // Skips the frame Open ran in, so the key press that opened the entry (such as Enter on a
        // menu) is not read as input.
        if (!IsOpen || Time.frameCount == openedFrame) return;

        // The on-screen keyboard reads the same buttons and keyboard this class uses.
        if (OnScreenKeyboard.IsOpen) return;

        // The controller button is checked first, so it opens the on-screen keyboard and is never
        // typed.
        if (Gamepad.ConfirmDown)                     { OpenControllerKeyboard(); return; }
        if (Input.GetKeyDown(KeyCode.Return) ||
            Input.GetKeyDown(KeyCode.KeypadEnter))   { Confirm();    return; }
        if (Input.GetKeyDown(KeyCode.Backspace))     { DeleteLast(); return; }

        // Paste before the generic input-field check: control-V is still input.
        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (control && Input.GetKeyDown(KeyCode.V))  { Paste();      return; }

        // Escape leaves without a name where an empty answer is allowed.
        if (allowEmpty && Input.GetKeyDown(KeyCode.Escape))  { Finish(""); return; }

        if (Input.GetKeyDown(KeyCode.UpArrow))       { SpeakCurrent(); return; }

        // Runs only when no command key was pressed this frame.
        ReadTypedCharacters();
    }

    /// <summary>
    /// The A button opens the on-screen keyboard rather than being typed: SAPI
    /// echoes letters, but a button is a menu action, not a character.
    /// </summary>
    private void OpenControllerKeyboard()
    {
        // Both cancelling and choosing Done with nothing give an empty result. If empty is not
        // allowed, the entry stays open and the prompt is spoken again.
        OnScreenKeyboard.Open(prompt, maxLength, result =>
        {
            if (!string.IsNullOrEmpty(result)) Finish(result);
            else if (allowEmpty) Finish("");
            else SapiSpeech.Speak(Taal.Tekst("Nothing was typed. {0}", prompt));
        }, noun);
    }

    private void Paste()
    {
        string clipboard = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrEmpty(clipboard))
        {
            SapiSpeech.Speak(Taal.Tekst("There is nothing on the clipboard."));
            return;
        }

        // Names carry no line breaks, tabs or stray spaces: a copy from a browser page
        // arrives with both ends wrapped in them.
        var cleaned = new StringBuilder();
        foreach (char symbol in clipboard)
            if (!char.IsControl(symbol) && !char.IsWhiteSpace(symbol)) cleaned.Append(symbol);
        if (cleaned.Length == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("There is nothing on the clipboard but blank space."));
            return;
        }

        // Example: maxLength 14 with 10 typed leaves room 4, so pasting "Bartholomew" adds "Bart".
        int room = maxLength - typed.Length;
        if (room <= 0)
        {
            SapiSpeech.Speak(Taal.Tekst("That is as long as a {0} can be.", noun));
            return;
        }

        // A longer paste is cut to fit rather than refused.
        bool overflow = cleaned.Length > room;
        string addition = overflow ? cleaned.ToString(0, room) : cleaned.ToString();
        typed.Append(addition);

        SapiSpeech.Speak((overflow
            ? Taal.Tekst("Pasted as much as would fit.")
            : Taal.Tekst("Pasted.")) + " " + Taal.Tekst("The {0} now reads: {1}", noun, SpokenName()));
    }

    private void ReadTypedCharacters()
    {
        string input = Input.inputString;
        for (int index = 0; index < input.Length; index++)
        {
            char symbol = input[index];
            // Backspace and Enter also arrive in inputString. They are already handled through
            // their own keys above.
            if (symbol == '\b' || symbol == '\n' || symbol == '\r') continue;
            if (char.IsControl(symbol)) continue;

            // Once the name is full, the rest of this frame's characters are dropped and the limit
            // is spoken once.
            if (typed.Length >= maxLength)
            {
                SapiSpeech.Speak(Taal.Tekst("That is as long as a {0} can be.", noun));
                return;
            }
            typed.Append(symbol);
            SapiSpeech.Speak(symbol.ToString());
        }
    }

    private void DeleteLast()
    {
        if (typed.Length == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("Nothing to delete."));
            return;
        }
        char removed = typed[typed.Length - 1];
        typed.Length--;
        SapiSpeech.Speak(Taal.Tekst("{0} deleted. {1}", removed, SpokenName()));
    }

    private void SpeakCurrent()
    {
        SapiSpeech.Speak(typed.Length == 0
            ? Taal.Tekst("Nothing typed yet.")
            : Taal.Tekst("So far: {0}", SpokenName()));
    }

    private string SpokenName()
    {
        return typed.Length == 0 ? Taal.Tekst("nothing") : typed.ToString();
    }

    private void Confirm()
    {
        // Only the ends are trimmed. A name made only of spaces counts as empty.
        string name = typed.ToString().Trim();
        if (name.Length == 0 && !allowEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("Please type a {0} first.", noun));
            return;
        }
        Finish(name);
    }

    private void Finish(string name)
    {
        // IsOpen is cleared before the callback runs, so the callback can open a new entry.
        IsOpen = false;
        // Lets code reading keys in this same frame tell that the entry has only just closed.
        LastClosedFrame = Time.frameCount;
        // The callback is detached before it is invoked, so a callback that calls Open keeps its
        // new handler, and a second Finish calls nothing.
        var callback = onConfirmed;
        onConfirmed = null;
        callback?.Invoke(name);
    }

    /// <summary>
    /// Types a name and confirms straight away, without making the player type it
    /// key by key. Returns false if no entry was open to take it.
    /// </summary>
    public static bool TypeAndConfirm(string name)
    {
        if (!IsOpen || Instance == null) return false;

        Instance.typed.Clear();
        Instance.typed.Append(name ?? "");
        Instance.Confirm();
        // False when Confirm refused an empty name and the entry stays open. Also false if the
        // callback opened a new entry.
        return !IsOpen;
    }

}
