// Stand-in for the Unity engine: keyboard input read from the terminal (no mouse, no joystick),
// plus Cursor and GUIUtility. Input.Press and Input.Type are stand-in-only API for tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Key codes with the engine's numeric values (JoystickButton0 + i is button i).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadDivide = 267,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    /// <summary>
    /// Keys from the terminal (when not in batch mode and standard input is a terminal): each key
    /// the terminal sends is down for one frame and held for a moment after (0.55 s after a first
    /// press, 0.1 s after a repeat, so the terminal's auto-repeat keeps it held). Shift, Ctrl and Alt,
    /// as the terminal reports them with a key, are LeftShift, LeftControl and LeftAlt down and held
    /// in that key's frame. While keys are read, the terminal is asked (xterm's modifyOtherKeys) to
    /// report the modified keys it can't otherwise tell apart, such as Ctrl+Shift+B, as
    /// ESC [ 27 ; mod ; code ~ or ESC [ code ; mod u (mod is 1, +1 Shift, +2 Alt, +4 Ctrl); each is
    /// read as its key with those modifiers. Ctrl+C is a key too. There is no mouse and no joystick.
    /// </summary>
    public static class Input
    {
        private const float FirstHold = 0.55f;
        private const float RepeatHold = 0.1f;

        private static readonly ConcurrentQueue<ConsoleKeyInfo> terminal = new ConcurrentQueue<ConsoleKeyInfo>();
        private static readonly List<KeyCode> pressed = new List<KeyCode>();
        private static readonly StringBuilder typed = new StringBuilder();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, float> heldUntil = new Dictionary<KeyCode, float>();
        private static readonly Dictionary<KeyCode, float> lastSeen = new Dictionary<KeyCode, float>();
        private static Thread reader;

        /// <summary>The characters typed this frame; "\b" is backspace and "\n" is Enter.</summary>
        public static string inputString { get; private set; } = "";

        public static Vector2 mouseScrollDelta => Vector2.zero;

        /// <summary>The key went down this frame.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>The key is down this frame or still held.</summary>
        public static bool GetKey(KeyCode key)
        {
            return down.Contains(key) || (heldUntil.TryGetValue(key, out float until) && Time.realtimeSinceStartup <= until);
        }

        public static bool GetMouseButton(int button) => false;

        public static bool GetMouseButtonDown(int button) => false;

        public static float GetAxis(string axisName) => 0f;

        public static float GetAxisRaw(string axisName) => 0f;

        public static string[] GetJoystickNames() => new string[0];

        /// <summary>Tests: the key is down (and held) in the next frame.</summary>
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
        }

        /// <summary>Tests: the text is the next frame's inputString.</summary>
        public static void Type(string text)
        {
            typed.Append(text);
        }

        internal static void BeginFrame()
        {
            float now = Time.realtimeSinceStartup;
            foreach (KeyCode key in pressed) Mark(key, now);
            pressed.Clear();
            while (terminal.TryDequeue(out ConsoleKeyInfo info))
            {
                KeyCode key = Map(info);
                if (key != KeyCode.None) Hit(key, now);
                if ((info.Modifiers & ConsoleModifiers.Shift) != 0) Mark(KeyCode.LeftShift, now);
                if ((info.Modifiers & ConsoleModifiers.Control) != 0) Mark(KeyCode.LeftControl, now);
                if ((info.Modifiers & ConsoleModifiers.Alt) != 0) Mark(KeyCode.LeftAlt, now);
                if (info.Key == ConsoleKey.Enter) typed.Append('\n');
                else if (info.Key == ConsoleKey.Backspace) typed.Append('\b');
                else if (info.KeyChar != '\0' && !char.IsControl(info.KeyChar)) typed.Append(info.KeyChar);
            }
            inputString = typed.ToString();
            typed.Clear();
        }

        /// <summary>Down and held in this frame only.</summary>
        private static void Mark(KeyCode key, float now)
        {
            down.Add(key);
            if (!heldUntil.TryGetValue(key, out float until) || until < now) heldUntil[key] = now;
        }

        /// <summary>A key from the terminal: down now, held until the terminal's repeat would have come.</summary>
        private static void Hit(KeyCode key, float now)
        {
            bool repeat = lastSeen.TryGetValue(key, out float last) && now - last < FirstHold + 0.05f;
            lastSeen[key] = now;
            down.Add(key);
            heldUntil[key] = now + (repeat ? RepeatHold : FirstHold);
        }

        internal static void EndFrame()
        {
            down.Clear();
            inputString = "";
            float now = Time.realtimeSinceStartup;
            List<KeyCode> over = new List<KeyCode>();
            foreach (KeyValuePair<KeyCode, float> held in heldUntil)
            {
                if (held.Value <= now) over.Add(held.Key);
            }
            foreach (KeyCode key in over) heldUntil.Remove(key);
        }

        internal static void Reset()
        {
            pressed.Clear();
            typed.Clear();
            down.Clear();
            heldUntil.Clear();
            lastSeen.Clear();
            inputString = "";
            GUIUtility.systemCopyBuffer = "";
            while (terminal.TryDequeue(out _))
            {
            }
        }

        private static KeyCode Map(ConsoleKeyInfo info)
        {
            ConsoleKey k = info.Key;
            if (k >= ConsoleKey.A && k <= ConsoleKey.Z) return KeyCode.A + (k - ConsoleKey.A);
            if (k >= ConsoleKey.D0 && k <= ConsoleKey.D9) return KeyCode.Alpha0 + (k - ConsoleKey.D0);
            if (k >= ConsoleKey.NumPad0 && k <= ConsoleKey.NumPad9) return KeyCode.Keypad0 + (k - ConsoleKey.NumPad0);
            if (k >= ConsoleKey.F1 && k <= ConsoleKey.F12) return KeyCode.F1 + (k - ConsoleKey.F1);
            switch (k)
            {
                case ConsoleKey.UpArrow: return KeyCode.UpArrow;
                case ConsoleKey.DownArrow: return KeyCode.DownArrow;
                case ConsoleKey.LeftArrow: return KeyCode.LeftArrow;
                case ConsoleKey.RightArrow: return KeyCode.RightArrow;
                case ConsoleKey.Enter: return KeyCode.Return;
                case ConsoleKey.Escape: return KeyCode.Escape;
                case ConsoleKey.Backspace: return KeyCode.Backspace;
                case ConsoleKey.Spacebar: return KeyCode.Space;
                case ConsoleKey.Tab: return KeyCode.Tab;
                case ConsoleKey.Delete: return KeyCode.Delete;
                case ConsoleKey.Home: return KeyCode.Home;
                case ConsoleKey.End: return KeyCode.End;
                case ConsoleKey.PageUp: return KeyCode.PageUp;
                case ConsoleKey.PageDown: return KeyCode.PageDown;
                case ConsoleKey.Divide: return KeyCode.KeypadDivide;
            }
            char c = char.ToLowerInvariant(info.KeyChar);
            if (c == '/') return KeyCode.Slash;
            if (c == ' ') return KeyCode.Space;
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            return KeyCode.None;
        }

        /// <summary>Starts the background key reader when standard input is a terminal; it ends with the process.</summary>
        internal static void StartTerminal()
        {
            if (reader != null || Console.IsInputRedirected) return;
            Console.TreatControlCAsInput = true;
            if (!Console.IsOutputRedirected)
            {
                Console.Out.Write("\u001b[>4;1m");
                Console.Out.Flush();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => Console.Out.Write("\u001b[>4m");
            }
            reader = new Thread(ReadKeys) { IsBackground = true, Name = "terminal keys" };
            reader.Start();
        }

        private static void ReadKeys()
        {
            try
            {
                while (true)
                {
                    List<ConsoleKeyInfo> read = new List<ConsoleKeyInfo> { Console.ReadKey(true) };
                    // The rest of a sequence comes with its ESC; a key typed after Escape comes later.
                    while (read[0].Key == ConsoleKey.Escape && SentWithIt())
                    {
                        read.Add(Console.ReadKey(true));
                        char c = read[read.Count - 1].KeyChar;
                        if (read.Count == 2 ? c != '[' : !char.IsDigit(c) && c != ';') break;
                    }
                    if (Chord(read, out ConsoleKeyInfo chord)) terminal.Enqueue(chord);
                    else foreach (ConsoleKeyInfo info in read) terminal.Enqueue(info);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (IOException)
            {
            }
        }

        private static bool SentWithIt()
        {
            if (!Console.KeyAvailable) Thread.Sleep(20);
            return Console.KeyAvailable;
        }

        /// <summary>What follows the ESC of a chord: [ 27 ; mod ; code ~ or [ code ; mod u.</summary>
        private static readonly Regex ChordForm =
            new Regex(@"^\[(?:27;(?<mod>\d{1,3});(?<code>\d{1,7})~|(?<code>\d{1,7})(?:;(?<mod>\d{1,3}))?u)$");

        /// <summary>ESC [ 27 ; mod ; code ~ or ESC [ code ; mod u as the key it stands for.</summary>
        private static bool Chord(List<ConsoleKeyInfo> read, out ConsoleKeyInfo chord)
        {
            chord = default;
            StringBuilder text = new StringBuilder();
            for (int i = 1; i < read.Count; i++) text.Append(read[i].KeyChar);
            Match form = ChordForm.Match(text.ToString());
            if (!form.Success) return false;
            int code = int.Parse(form.Groups["code"].Value);
            int mod = form.Groups["mod"].Success ? int.Parse(form.Groups["mod"].Value) : 1;
            bool shift = ((mod - 1) & 1) != 0, alt = ((mod - 1) & 2) != 0, control = ((mod - 1) & 4) != 0;
            char c = (char)code;
            ConsoleKey key = char.IsAsciiLetter(c) ? ConsoleKey.A + (char.ToUpperInvariant(c) - 'A')
                : char.IsAsciiDigit(c) ? ConsoleKey.D0 + (c - '0')
                : code == 13 ? ConsoleKey.Enter : code == 27 ? ConsoleKey.Escape : code == 9 ? ConsoleKey.Tab
                : code == 8 || code == 127 ? ConsoleKey.Backspace : code == 32 ? ConsoleKey.Spacebar : 0;
            char typed = control ? '\0' : shift ? char.ToUpperInvariant(c) : c;
            chord = new ConsoleKeyInfo(typed, key, shift, alt, control);
            return true;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    /// <summary>The mouse pointer; only remembered, there is none.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>The clipboard: empty unless a test sets it.</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
