using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A vertical list the player scrolls with the arrow keys, the mouse wheel or a
/// gamepad. Each choice is announced through SapiSpeech as it is highlighted.
/// The AudioListener is paused while a menu is open.
/// </summary>
public class AccessibleMenu : MonoBehaviour
{
    /// <summary>The open menu's options, or null when no menu is open.</summary>
    public static IReadOnlyList<string> CurrentOptions
    {
        get { return Instance != null && IsOpen ? Instance.options : null; }
    }

    /// <summary>
    /// Close keeps the index, so this still gives the last menu's highlighted index. It is zero
    /// only when there is no menu component.
    /// </summary>
    public static int CurrentIndex
    {
        get { return Instance != null ? Instance.index : 0; }
    }

    /// <summary>
    /// Close never clears the title, so this still gives the last menu's title after it closes.
    /// </summary>
    public static string CurrentTitle
    {
        get { return Instance != null ? Instance.title : null; }
    }

    /// <summary>Register a handler for Control+Enter on the open menu. It
    /// receives the highlighted index. Set after Open; the next Open clears it.</summary>
    public static void OnControlEnter(System.Action<int> handler)
    {
        if (Instance != null && IsOpen)
        {
            Instance.onControlEnter = handler;
        }
    }

    /// <summary>True while a menu is open.</summary>
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// Counts every Open, including the reopening done by Resume.
    /// </summary>
    public static int OpenCount { get; private set; }

    public static AccessibleMenu Instance { get; private set; }

    /// <summary>
    /// Minus one until the first menu closes.
    /// </summary>
    public static int LastClosedFrame { get; private set; } = -1;

    private List<string> options;
    private int index;
    private System.Action<int> onSelect;
    private System.Action onCancel;
    private System.Action<int> onControlEnter;
    private int columns = 1;
    private int openedFrame = -1;
    private string title;

    /// <summary>The menu's own sounds (select, move, back), played on their own
    /// source.</summary>
    private AudioSource sounds;

    /// <summary>Cue names that were missing when they were first asked for. Each
    /// one is logged once, not on every keypress.</summary>
    private static readonly HashSet<string> reportedMissingCues = new HashSet<string>();

    void Awake()
    {
        Instance = this;
        sounds = gameObject.AddComponent<AudioSource>();
        sounds.playOnAwake = false;
        sounds.spatialBlend = 0f;
        // Open pauses the AudioListener. Without this, the menu's own sounds would be paused with
        // everything else.
        sounds.ignoreListenerPause = true;
    }

    /// <summary>Play a clip from Resources at the dialogue volume. A missing clip
    /// is reported in the log and is silent rather than an error.</summary>
    public static void PlayClip(string resourcePath)
    {
        // Unlike PlayCue, a missing clip here is logged on every call.
        if (Instance == null || string.IsNullOrEmpty(resourcePath)) return;
        AudioClip clip = Resources.Load<AudioClip>(resourcePath);
        if (clip == null)
        {
            Debug.Log("No clip at Resources/" + resourcePath + " -- the screen stays silent for this one.");
            return;
        }
        Instance.sounds.PlayOneShot(clip, AudioSettings.DialogueVolume);
    }

    /// <summary>Play a menu sound from Resources/Ui at the ambient volume.</summary>
    private void PlayCue(string clipName)
    {
        AudioClip clip = Resources.Load<AudioClip>("Ui/" + clipName);
        if (clip == null)
        {
            if (reportedMissingCues.Add(clipName))
                Debug.Log("No menu sound '" + clipName + "' in Resources/Ui -- menus stay silent for this one.");
            return;
        }
        sounds.PlayOneShot(clip, AudioSettings.AmbientVolume);
    }

    /// <summary>
    /// An open menu's options, position and callbacks, kept so that the menu can
    /// be reopened later.
    /// </summary>
    public class Suspended
    {
        internal List<string> options;
        internal int index;
        internal System.Action<int> onSelect;
        internal System.Action onCancel;
        internal string title;
        internal int columns;
        internal System.Action<int> onControlEnter;
    }

    /// <summary>Close the open menu and return its state. Returns null when no
    /// menu is open.</summary>
    public static Suspended Suspend()
    {
        // The state is copied before Close, because Close clears the options and every callback.
        // No cue plays and onCancel is not run.
        if (Instance == null || !IsOpen || Instance.options == null) return null;
        var was = new Suspended
        {
            options = Instance.options,
            index = Instance.index,
            onSelect = Instance.onSelect,
            onCancel = Instance.onCancel,
            title = Instance.title,
            columns = Instance.columns,
            onControlEnter = Instance.onControlEnter
        };
        Instance.Close();
        return was;
    }

    /// <summary>
    /// Reopen a suspended menu where it was and announce it again.
    /// </summary>
    public static void Resume(Suspended weg)
    {
        if (weg == null || Instance == null) return;
        Open(weg.title, weg.options, weg.onSelect, weg.onCancel, weg.columns, weg.index, announce: true);
        // Open clears onControlEnter, so the saved handler is put back only after it.
        Instance.onControlEnter = weg.onControlEnter;
    }

    /// <summary>
    /// Open a menu. onSelect receives the chosen index. onCancel runs on Escape,
    /// on a right-click or on the gamepad's cancel button. When columns is more
    /// than one, up and down move by a whole row and right and left move by one
    /// option.
    /// </summary>
    public static void Open(string title, List<string> optionLabels, System.Action<int> onSelect,
        System.Action onCancel = null, int columns = 1, int startIndex = 0, bool announce = true)
    {
        // A null or empty list is ignored, and any menu already open stays as it was.
        if (Instance == null || optionLabels == null || optionLabels.Count == 0) return;
        // The caller's list object is kept, so later changes to it show up in the menu.
        Instance.options = optionLabels;
        Instance.columns = Mathf.Max(1, columns);
        // An out-of-range start is pulled inside: startIndex 7 with three options highlights index
        // 2, and -1 highlights 0.
        Instance.index = Mathf.Clamp(startIndex, 0, optionLabels.Count - 1);
        Instance.onSelect = onSelect;
        Instance.onCancel = onCancel;
        Instance.onControlEnter = null;
        Instance.title = title;
        Instance.openedFrame = Time.frameCount;
        IsOpen = true;
        OpenCount++;
        // The menu sounds and both music decks ignore this pause.
        AudioListener.pause = true;

        // A line spoken in the previous frame is repeated ahead of the title,
        // unless the title already starts with it.
        string titleText = (title ?? "").TrimEnd();
        // Tussen puts ". " back, so "Bag." and "Bag" both read as "Bag. " before the option.
        if (titleText.EndsWith(".")) titleText = titleText.Substring(0, titleText.Length - 1);
        string prefix = "";
        string previous = SapiSpeech.LastSpoken;
        // Only a line spoken in this frame or the one before counts. At frame 100, LastSpokenFrame
        // must be 99 or 100.
        if (!string.IsNullOrEmpty(previous)
            && SapiSpeech.LastSpokenFrame > Time.frameCount - 2)
        {
            string said = previous.TrimEnd();
            // The comparison is ordinal. A line "Caught it" with the title "Bag" gives "Caught it.
            // Bag. Potion".
            if (said.Length > 0 && !titleText.StartsWith(said, System.StringComparison.Ordinal))
                prefix = said + Tussen(said);
        }

        if (announce)
            SapiSpeech.Speak(prefix + titleText + Tussen(titleText) + optionLabels[Instance.index]);
    }

    /// <summary>Voeg gepast leesteken toe aan een titel. Een zin die al eindigt op
    /// punt, vraagteken, uitroepteken of dubbelepunt krijgt alleen een spatie;
    /// elke andere krijgt ". ".</summary>
    public static string Tussen(string zin)
    {
        // Trailing spaces are dropped before the last character is checked. A null or empty title
        // gives no separator, "Items" gets ". " and "Where to?" gets " ".
        zin = (zin ?? "").TrimEnd();
        if (zin.Length == 0) return "";
        switch (zin[zin.Length - 1])
        {
            case '.':
            case '?':
            case '!':
            case ':':
                return " ";
        }
        return ". ";
    }

    void Update()
    {
        if (!IsOpen) return;
        // Skip the frame the menu opened in, so the press that opened it cannot
        // also select an item in it.
        if (Time.frameCount == openedFrame) return;
        // Any wheel movement in a frame moves one step, whatever its size. A negative y moves
        // down.
        float scroll = Input.mouseScrollDelta.y;
        // Outside a battle, the D and A keys also move right and left.
        bool down = Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S) || scroll < 0f || Gamepad.MenuDown;
        bool up = Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) || scroll > 0f || Gamepad.MenuUp;
        bool outOfBattle = !BattleScreen.InBattle;
        bool right = Input.GetKeyDown(KeyCode.RightArrow) || (outOfBattle && Input.GetKeyDown(KeyCode.D)) || Gamepad.MenuRight;
        bool left = Input.GetKeyDown(KeyCode.LeftArrow) || (outOfBattle && Input.GetKeyDown(KeyCode.A)) || Gamepad.MenuLeft;

        // Only one action runs per frame, in this order: vertical, horizontal, Control+Enter, then
        // select or cancel. A move and Return in the same frame only move.
        if (down) { Move(columns); return; }
        if (up) { Move(-columns); return; }
        if (right)
        {
            // In a multi-column menu, right and left move by one option; in a
            // single-column menu they act like down and up.
            Move(columns > 1 ? 1 : columns);
            return;
        }
        if (left)
        {
            Move(columns > 1 ? -1 : -columns);
            return;
        }
        // Control+Enter goes to the handler registered with OnControlEnter
        // instead of selecting.
        if (onControlEnter != null && Input.GetKeyDown(KeyCode.Return)
            && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
        {
            PlayCue("menu_select");
            // The handler and index are taken before Close clears them. The handler runs after
            // Close, so it can open another menu without that menu being closed.
            System.Action<int> handler = onControlEnter;
            int choice = index;
            Close();
            handler(choice);
            return;
        }
        // The left mouse button selects the highlighted option wherever the pointer is.
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)
            || Input.GetMouseButtonDown(0) || Gamepad.ConfirmDown) Select();
        else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)
            || Gamepad.CancelDown) Cancel();
    }

    private void Move(int step)
    {
        int n = options.Count;
        // The index wraps at both ends: with 5 options, index 0 and step -1 give 4. With 7 options
        // in 3 columns, down from index 5 gives 1.
        index = ((index + step) % n + n) % n;
        PlayCue("menu_move");
        SapiSpeech.Speak(options[index]);
    }

    // Scripted input for tests: these make the same choices Update would make.

    /// <summary>Highlight the option with this label and select it, as pressing
    /// Return would. Returns false if no menu is open or the label is not in it.</summary>
    public static bool Choose(string label)
    {
        // This skips the opened-frame check in Update. With duplicate labels, the first match is
        // chosen.
        if (!IsOpen || Instance == null || Instance.options == null) return false;
        int pos = Instance.options.IndexOf(label);
        if (pos < 0) return false;
        Instance.index = pos;
        Instance.Select();
        return true;
    }

    /// <summary>The open menu's options, in the order the player hears them.
    /// Null when no menu is open.</summary>
    public static IReadOnlyList<string> OpenOptions
    {
        get { return IsOpen && Instance != null ? Instance.options : null; }
    }

    /// <summary>Cancel the open menu, as Escape would. Returns false if no menu
    /// is open.</summary>
    public static bool CancelForTesting()
    {
        if (!IsOpen || Instance == null) return false;
        Instance.Cancel();
        return true;
    }

    private void Select()
    {
        PlayCue("menu_select");
        // The callback runs after Close, so it may open the next menu. A null onSelect just closes
        // the menu.
        System.Action<int> select = onSelect;
        int choice = index;
        Close();
        if (select != null) select(choice);
    }

    private void Cancel()
    {
        PlayCue("menu_back");
        System.Action cancel = onCancel;
        Close();
        if (cancel != null) cancel();
    }

    /// <summary>
    /// Only the options and callbacks are cleared. The index, title and columns keep their values.
    /// </summary>
    private void Close()
    {
        IsOpen = false;
        LastClosedFrame = Time.frameCount;
        options = null;
        onSelect = null;
        onCancel = null;
        onControlEnter = null;
        // The listener is unpaused on every close. A callback that opens another menu pauses it
        // again.
        AudioListener.pause = false;
    }
}
