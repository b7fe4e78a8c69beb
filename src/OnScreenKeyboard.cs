/*
 * Presents a grid keyboard, one instance at a time, that builds a string and hands it trimmed to
 * the finished callback when Done is pressed. Cancelling, or a later Open replacing it, hands back
 * an empty string instead. Update routes each frame's input through cancel, the layer and capitals
 * toggles, the jumps, movement and then key presses, stopping at the first that acts. Open pushes
 * a ScreenOverlay and Close pops it, so each keyboard pairs one push with one pop.
 */
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// A keyboard for controller players: rows of letters, or of numbers and punctuation,
/// plus a last row of space, delete and done. The player moves over it with the d-pad
/// or the arrow keys and every key is spoken.
/// </summary>
public class OnScreenKeyboard : MonoBehaviour
{
    /// <summary>
    /// The single live keyboard; IsOpen is only whether this is set, and NameEntry's Update yields
    /// while it is.
    /// </summary>
    private static OnScreenKeyboard instance;

    public static bool IsOpen { get { return instance != null; } }

    private readonly StringBuilder typed = new StringBuilder();
    private int maxLength = 12;
    private string noun = "name";
    private int row;
    private int column;
    private bool symbols;
    private bool capitals;
    private Action<string> onFinished;
    /// <summary>
    /// Lets Update skip the frame of the press that opened the keyboard.
    /// </summary>
    private int openedFrame;

    /// <summary>
    /// The width of each character row; the action row holds just three keys, as ColumnsInRow
    /// returns.
    /// </summary>
    private const int Columns = 10;
    private const string SpaceKey = "space";
    private const string DeleteKey = "delete";
    private const string DoneKey = "done";

    /// <summary>
    /// The letter layer and the numbers-and-punctuation layer, ten keys to a row.
    /// </summary>
    private static readonly string[] LetterRows = { "qwertyuiop", "asdfghjkl'", "zxcvbnm,.?" };
    /// <summary>
    /// Both layers have three rows of exactly ten keys, so switching layers keeps row and column in
    /// range; the clamps in HandleLayerAndCapitals hold that for any layouts where it would not.
    /// </summary>
    private static readonly string[] SymbolRows = { "1234567890", ".,:;!?'\"-+", "()@#&%/_=*" };

    public static void Open(string prompt, int maxLength, Action<string> finished, string noun = "name")
    {
        // An already open keyboard is closed with an empty result first, so its caller's callback
        // still runs and its overlay is popped before the new one is pushed.
        if (instance != null) instance.Close("");

        instance = new GameObject("OnScreenKeyboard").AddComponent<OnScreenKeyboard>();
        instance.maxLength = Mathf.Max(1, maxLength);
        instance.noun = Taal.Tekst(string.IsNullOrEmpty(noun) ? "name" : noun);
        instance.onFinished = finished;
        instance.openedFrame = Time.frameCount;

        ScreenOverlay.Push();
        SapiSpeech.Speak(Taal.Tekst("{0} On-screen keyboard. {1}", prompt, Controls()));
    }

    private static string Controls()
    {
        bool playStation = Gamepad.CurrentLayout == Gamepad.Layout.PlayStation;
        return Taal.Tekst(
            "Move with the d-pad or the left stick. {0} types the key you are on, {1} deletes, {2} is a space. " +
            "The right trigger switches between letters and numbers, the left trigger switches capitals. " +
            "{3} jumps to Done. Press the left stick to hear what you have so far, and {4} to leave the keyboard.",
            playStation ? "Cross" : "A",
            playStation ? "Square" : "X",
            playStation ? "Triangle" : "Y",
            playStation ? "Options" : "Menu",
            playStation ? "Circle" : "B");
    }

    private void Update()
    {
        // The press that opened the keyboard is not read again.
        if (Time.frameCount == openedFrame) return;

        // Cancel is checked before anything else and always hands back an empty string, whatever
        // was typed.
        if (Gamepad.CancelDown || Input.GetKeyDown(KeyCode.Escape))
        {
            Close("");
            return;
        }
        if (HandleLayerAndCapitals()) return;
        if (HandleJumps()) return;
        if (HandleMovement()) return;
        HandleKeys();
    }

    private bool HandleLayerAndCapitals()
    {
        if (Gamepad.RightTriggerDown || Gamepad.RightShoulderDown)
        {
            symbols = !symbols;
            // Row and column are clamped to the new layer's size before the key under the cursor
            // is spoken.
            row = Mathf.Min(row, RowCount - 1);
            column = Mathf.Min(column, ColumnsInRow(row) - 1);
            SapiSpeech.Speak((symbols ? Taal.Tekst("Numbers and punctuation.") : Taal.Tekst("Letters.")) +
                " " + CurrentKeySpoken());
            return true;
        }
        if (Gamepad.LeftTriggerDown || Gamepad.LeftShoulderDown)
        {
            // Capitals cannot be toggled on the symbol layer; CurrentCharacter also ignores the
            // flag there.
            if (symbols) { SapiSpeech.Speak(Taal.Tekst("Capitals only apply to letters.")); return true; }
            capitals = !capitals;
            SapiSpeech.Speak((capitals ? Taal.Tekst("Capitals on.") : Taal.Tekst("Capitals off.")) +
                " " + CurrentKeySpoken());
            return true;
        }
        return false;
    }

    private bool HandleJumps()
    {
        if (Gamepad.PauseDown)
        {
            row = RowCount - 1;
            // Row RowCount - 1 is the action row, and column 2 on it is Done.
            column = 2;
            SapiSpeech.Speak(Taal.Tekst("Done. Press {0} to finish.",
                Gamepad.CurrentLayout == Gamepad.Layout.PlayStation ? "Cross" : "A"));
            return true;
        }
        if (Gamepad.ReadBackDown)
        {
            SapiSpeech.Speak(typed.Length == 0
                ? Taal.Tekst("Nothing typed yet.")
                : Taal.Tekst("So far: {0}", typed.ToString()));
            return true;
        }
        return false;
    }

    private bool HandleMovement()
    {
        int vertical = 0;
        int horizontal = 0;
        // The else-if chain takes one direction per frame, with up winning over down, then left,
        // then right.
        if (Gamepad.MenuUp || Input.GetKeyDown(KeyCode.UpArrow)) vertical = -1;
        else if (Gamepad.MenuDown || Input.GetKeyDown(KeyCode.DownArrow)) vertical = 1;
        else if (Gamepad.MenuLeft || Input.GetKeyDown(KeyCode.LeftArrow)) horizontal = -1;
        else if (Gamepad.MenuRight || Input.GetKeyDown(KeyCode.RightArrow)) horizontal = 1;
        if (vertical == 0 && horizontal == 0) return false;

        if (vertical != 0)
        {
            // Adding RowCount before the modulo keeps the result non-negative: from row 0, going
            // up gives (0 - 1 + 4) % 4 = 3, the action row.
            row = (row + vertical + RowCount) % RowCount;
            // Moving down from column 7 of a character row onto the action row clamps the column
            // to 2, which is Done.
            column = Mathf.Min(column, ColumnsInRow(row) - 1);
        }
        else
        {
            int columns = ColumnsInRow(row);
            // The same wrap within the row: on the action row, right from Done (2) gives (2 + 1 +
            // 3) % 3 = 0, space.
            column = (column + horizontal + columns) % columns;
        }
        SapiSpeech.Speak(CurrentKeySpoken());
        return true;
    }

    private void HandleKeys()
    {
        if (Gamepad.ConfirmDown || Input.GetKeyDown(KeyCode.Return))
        {
            PressCurrent();
            return;
        }
        if (Gamepad.PlayTimeDown)
        {
            Delete();
            return;
        }
        // The space button types a space straight away, wherever the cursor is.
        if (Gamepad.BeaconDown) Append(' ');
    }

    private void PressCurrent()
    {
        // Every row above the last is a character row; the last holds space, delete and done by
        // column.
        if (row < RowCount - 1)
        {
            Append(CurrentCharacter());
            return;
        }
        switch (column)
        {
            case 0: Append(' '); break;
            case 1: Delete(); break;
            // Any column past 1 is Done, and the result is trimmed so leading and trailing spaces
            // are dropped.
            default: Close(typed.ToString().Trim()); break;
        }
    }

    private void Append(char character)
    {
        // Once maxLength is reached, further characters are refused with a spoken notice rather
        // than cut.
        if (typed.Length >= maxLength)
        {
            SapiSpeech.Speak(Taal.Tekst("That is as long as a {0} can be.", noun));
            return;
        }
        typed.Append(character);
        SapiSpeech.Speak(SpokenCharacter(character));
    }

    private void Delete()
    {
        if (typed.Length == 0) { SapiSpeech.Speak(Taal.Tekst("Nothing to delete.")); return; }
        char removed = typed[typed.Length - 1];
        typed.Length--;
        // After a delete the whole remaining text is read back, or "Nothing left." when it is
        // empty.
        SapiSpeech.Speak(Taal.Tekst("{0} deleted.", SpokenCharacter(removed)) + " " +
            (typed.Length == 0 ? Taal.Tekst("Nothing left.") : typed.ToString()));
    }

    private string[] Rows { get { return symbols ? SymbolRows : LetterRows; } }
    /// <summary>
    /// One more than the layer's rows, for the action row.
    /// </summary>
    private int RowCount { get { return Rows.Length + 1; } }
    /// <summary>
    /// Any row index at or past the layer's rows is the action row with three keys.
    /// </summary>
    private int ColumnsInRow(int which) { return which >= Rows.Length ? 3 : Columns; }

    private char CurrentCharacter()
    {
        char key = Rows[row][column];
        // Capitals apply on the letter layer only; the punctuation in the letter rows passes
        // ToUpperInvariant unchanged.
        return capitals && !symbols ? char.ToUpperInvariant(key) : key;
    }

    private string CurrentKeySpoken()
    {
        if (row < Rows.Length) return SpokenCharacter(CurrentCharacter());
        switch (column)
        {
            case 0: return SpaceKey;
            case 1: return DeleteKey;
            default: return DoneKey;
        }
    }

    private static string SpokenCharacter(char character)
    {
        switch (character)
        {
            // SpaceKey doubles as the text that Taal.Tekst is given for a typed space.
            case ' ': return Taal.Tekst(SpaceKey);
            case '\'': return Taal.Tekst("apostrophe");
            case '"': return Taal.Tekst("quotation mark");
            case '.': return Taal.Tekst("full stop");
            case ',': return Taal.Tekst("comma");
            case ':': return Taal.Tekst("colon");
            case ';': return Taal.Tekst("semicolon");
            case '!': return Taal.Tekst("exclamation mark");
            case '?': return Taal.Tekst("question mark");
            case '-': return Taal.Tekst("hyphen");
            case '+': return Taal.Tekst("plus");
            case '(': return Taal.Tekst("open bracket");
            case ')': return Taal.Tekst("close bracket");
            case '@': return Taal.Tekst("at sign");
            case '#': return Taal.Tekst("hash");
            case '&': return Taal.Tekst("ampersand");
            case '%': return Taal.Tekst("per cent");
            case '/': return Taal.Tekst("slash");
            case '_': return Taal.Tekst("underscore");
            case '=': return Taal.Tekst("equals");
            case '*': return Taal.Tekst("star");
            // An upper-case letter is spoken through the "capital {0}" text with its lower-case
            // form, so 'Q' fills the slot with q; other characters are spoken as they are.
            default: return char.IsUpper(character)
                ? Taal.Tekst("capital {0}", char.ToLowerInvariant(character))
                : character.ToString();
        }
    }

    private void Close(string result)
    {
        // The callback is captured and instance cleared before it is invoked, so IsOpen is already
        // false inside the callback, and a call to Open from there starts a fresh keyboard without
        // closing this one again.
        var callback = onFinished;
        instance = null;
        ScreenOverlay.Pop();
        Destroy(gameObject);
        callback?.Invoke(result);
    }
}
