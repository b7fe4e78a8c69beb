// Stand-in for the speech device (SAPI / the NVDA screen reader): every line goes to standard output.
using System;

/// <summary>
/// The speech device the game talks to. Here there is no voice and no braille display: each spoken
/// line is written to standard output as one line, and each braille line too, marked, so a player
/// at a terminal reads what the game says (and a terminal screen reader can say it).
/// </summary>
public static class SpeechDevice
{
    private static readonly object Gate = new object();

    /// <summary>No screen reader is running here; the game speaks through the plain voice (SAPI).</summary>
    public static bool IsScreenReaderRunning
    {
        get { return false; }
    }

    /// <summary>
    /// Says one line. interrupt asks to cut off whatever is still being said; on a terminal
    /// nothing is cut off, the line simply follows the last one.
    /// </summary>
    public static void Speak(string text, bool interrupt)
    {
        Write(text);
    }

    /// <summary>Puts one line on the braille display.</summary>
    public static void Braille(string text)
    {
        Write("[braille] " + text);
    }

    /// <summary>
    /// Switches the voice to a Windows language id (1033 English, 1043 Dutch). A terminal writes
    /// any language, so every switch succeeds.
    /// </summary>
    public static bool SetLanguage(int lcid)
    {
        return true;
    }

    /// <summary>Stops speaking; what was written stays written.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            Console.Out.Flush();
        }
    }

    private static void Write(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // One line on the terminal for one line said, whatever line breaks the text carries.
        string line = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        lock (Gate)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
