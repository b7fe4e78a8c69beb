using System;
using UnityEngine;

// =====================================================================
// A game controller, as a keyboard and mouse are in this game
// =====================================================================
public static class Gamepad
{
    public enum Direction { Up, Down, Left, Right }

    class StepState
    {
        // Which frame `steppedThisFrame` is for, so a step is read once per
        // frame and not kept into the next one.
        public int frame = -1;

        public Direction held;
        public bool isHeld;
        public float nextRepeat;
        public Direction stepped;
        public bool steppedThisFrame;
    }

    // Moving the stick straight to the corner gets MenuUp and MenuLeft on
    // the same frame, so only the axis with the larger deflection steps.
    //
    // The D-pad and the left stick each have their own state.
    static readonly StepState dpad = new StepState();

    static readonly StepState leftStick = new StepState();

    public enum Layout { Xbox, PlayStation }

    /// <summary>
    /// Null while nothing is connected. CurrentLayout then reports Xbox, the enum's default.
    /// </summary>
    static Layout? detected;
    static string detectedName;

    static string lastSeenNames;
    static bool leftTriggerHeld;
    static bool rightTriggerHeld;

    const float StickDeadZone = 0.25f;
    const float StepThreshold = 0.6f;
    const float ReleaseThreshold = 0.4f;
    const float FirstRepeatDelay = 0.45f;
    const float RepeatInterval = 0.18f;

    // A trigger on the Xbox layout is an axis, so it has no key of its own
    // the way "Space" has one: it is compared against a threshold instead.

    const float TriggerThreshold = 0.5f;

    public const int HighestButton = 15;

    public static Layout CurrentLayout
    {
        get
        {
            // Detects only while nothing has been detected yet. A later controller change is
            // picked up when Connected is read.
            if (detected == null) Detect();
            return detected.GetValueOrDefault();
        }
    }

    public static string ConnectedName
    {
        get { return Connected ? detectedName : null; }
    }

    public static bool Connected
    {
        get
        {
            Detect();
            return !string.IsNullOrEmpty(detectedName);
        }
    }

    // Detection runs again only when the list of joystick names changes.
    static void Detect()
    {
        string[] names = Input.GetJoystickNames();
        var joined = string.Join("|", names);
        // Unchanged names with a layout already known mean there is nothing to redo.
        if (joined == lastSeenNames && detected != null) return;
        lastSeenNames = joined;

        detectedName = null;
        foreach (var name in names)
            if (!string.IsNullOrEmpty(name)) { detectedName = name; break; }
        if (string.IsNullOrEmpty(detectedName)) { detected = null; return; }

        string n = detectedName.ToLowerInvariant();
        bool ps = n.Contains("dualsense") || n.Contains("dualshock") || n.Contains("playstation") ||
                  n.Contains("sony") || n.Contains("ps5") || n.Contains("ps4") ||
                  n.Contains("wireless controller");
        // Any name that matches none of these gets the Xbox layout.
        detected = ps ? Layout.PlayStation : Layout.Xbox;
    }

    // The PlayStation layout numbers its buttons differently from XInput.
    static bool Pressed(int xbox, int playstation)
    {
        int button = CurrentLayout == Layout.PlayStation ? playstation : xbox;
        return Input.GetKeyDown(ButtonKeyCode(button));
    }

    /// <summary>
    /// The first number is the Xbox button and the second the PlayStation one. Confirm is A on Xbox
    /// and Cross on PlayStation.
    /// </summary>
    public static bool ConfirmDown { get { return Pressed(0, 1); } }
    public static bool CancelDown { get { return Pressed(1, 2); } }
    public static bool PlayTimeDown { get { return Pressed(2, 0); } }
    public static bool BeaconDown { get { return Pressed(3, 3); } }
    public static bool PauseDown { get { return Pressed(7, 9); } }
    public static bool NavAssistDown { get { return Pressed(9, 11); } }

    public static bool ReadBackDown { get { return Pressed(8, 10); } }

    public static bool LeftShoulderDown { get { return Pressed(4, 4); } }
    public static bool RightShoulderDown { get { return Pressed(5, 5); } }

    public static bool MessageBoxDown { get { return LeftShoulderDown; } }

    public static bool HeliwatchDown { get { return RightShoulderDown; } }

    public static bool LeftTriggerDown
    {
        get
        {
            // On PlayStation the triggers are buttons 6 and 7. On Xbox they are axes and go
            // through TriggerPressed.
            return CurrentLayout == Layout.PlayStation
                ? Input.GetKeyDown(KeyCode.JoystickButton6)
                : TriggerPressed(RawAxis("Gamepad LT"), ref leftTriggerHeld);
        }
    }

    public static bool RightTriggerDown
    {
        get
        {
            return CurrentLayout == Layout.PlayStation
                ? Input.GetKeyDown(KeyCode.JoystickButton7)
                : TriggerPressed(RawAxis("Gamepad RT"), ref rightTriggerHeld);
        }
    }

    // True only on the frame the axis first reads pressed, so a held
    // trigger is one press and not one per frame -- "Gamepad LT" is
    // GetAxisRaw, which would otherwise repeat every frame it is held.
    static bool TriggerPressed(float value, ref bool held)
    {
        // Abs lets an axis that reads negative count too. Going 0.3, then 0.6, then 0.7 gives one
        // press. Only a drop below 0.5 allows the next one.
        bool now = Mathf.Abs(value) >= TriggerThreshold;
        bool pressed = now && !held;
        held = now;
        return pressed;
    }

    public static float MoveForward { get { return Deadzoned(-RawAxis("Gamepad LeftY")); } }

    public static float MoveStrafe { get { return Deadzoned(RawAxis("Gamepad LeftX")); } }

    public static float LookHorizontal { get { return Deadzoned(RawAxis(RightXAxis)); } }

    public static float LookVertical { get { return Deadzoned(-RawAxis(RightYAxis)); } }

    static string RightXAxis => CurrentLayout == Layout.PlayStation ? "Gamepad PS RightX" : "Gamepad RightX";

    static string RightYAxis => CurrentLayout == Layout.PlayStation ? "Gamepad PS RightY" : "Gamepad RightY";
    static string DpadXAxis => CurrentLayout == Layout.PlayStation ? "Gamepad PS DpadX" : "Gamepad DpadX";
    static string DpadYAxis => CurrentLayout == Layout.PlayStation ? "Gamepad PS DpadY" : "Gamepad DpadY";

    static float Deadzoned(float value)
    {
        // Rescales what is left after the dead zone: 0.25 gives 0, 0.625 gives 0.5, 1 gives 1.
        if (Mathf.Abs(value) < StickDeadZone) return 0;
        float t = (Mathf.Abs(value) - StickDeadZone) / (1f - StickDeadZone);
        return Mathf.Sign(value) * Mathf.Clamp01(t);
    }

    // An axis missing from the Input Manager reads as zero.
    static float RawAxis(string axis)
    {
        try { return Input.GetAxisRaw(axis); }
        catch (ArgumentException) { return 0; }
    }

    /// <summary>
    /// All four D-pad directions share one state. The first read in a frame decides the step for
    /// all of them.
    /// </summary>
    public static bool DpadUp { get { return Stepped(Direction.Up, dpad, RawAxis(DpadYAxis), RawAxis(DpadXAxis)); } }
    public static bool DpadDown { get { return Stepped(Direction.Down, dpad, RawAxis(DpadYAxis), RawAxis(DpadXAxis)); } }
    public static bool DpadLeft { get { return Stepped(Direction.Left, dpad, RawAxis(DpadYAxis), RawAxis(DpadXAxis)); } }
    public static bool DpadRight { get { return Stepped(Direction.Right, dpad, RawAxis(DpadYAxis), RawAxis(DpadXAxis)); } }

    /// <summary>
    /// When the D-pad steps, the stick is not read by this property in that frame.
    /// </summary>
    public static bool MenuUp { get { return DpadUp || Stepped(Direction.Up, leftStick, -RawAxis("Gamepad LeftY"), RawAxis("Gamepad LeftX")); } }
    public static bool MenuDown { get { return DpadDown || Stepped(Direction.Down, leftStick, -RawAxis("Gamepad LeftY"), RawAxis("Gamepad LeftX")); } }
    public static bool MenuLeft { get { return DpadLeft || Stepped(Direction.Left, leftStick, -RawAxis("Gamepad LeftY"), RawAxis("Gamepad LeftX")); } }
    public static bool MenuRight { get { return DpadRight || Stepped(Direction.Right, leftStick, -RawAxis("Gamepad LeftY"), RawAxis("Gamepad LeftX")); } }

    static bool Stepped(Direction direction, StepState state, float vertical, float horizontal)
    {
        // Evaluate runs once per frame per state, so the repeat timer moves forward at most once a
        // frame.
        if (state.frame != Time.frameCount)
        {
            state.frame = Time.frameCount;
            state.steppedThisFrame = false;
            Evaluate(state, vertical, horizontal);
        }
        return state.steppedThisFrame && state.stepped == direction;
    }

    static void Evaluate(StepState state, float vertical, float horizontal)
    {
        // A tie goes to the vertical axis.
        bool useVertical = Mathf.Abs(vertical) >= Mathf.Abs(horizontal);
        float value = useVertical ? vertical : horizontal;

        // 0.7 steps. Easing back to 0.5 keeps the hold without stepping. Only going below 0.4 lets
        // the next push step again.
        if (Mathf.Abs(value) < ReleaseThreshold)
        {
            state.isHeld = false;
            return;
        }
        if (Mathf.Abs(value) < StepThreshold) return;

        Direction direction = useVertical
            ? (value > 0 ? Direction.Up : Direction.Down)
            : (value > 0 ? Direction.Right : Direction.Left);

        // A fresh push or a new direction steps at once. Holding repeats after 0.45 s and then
        // every 0.18 s.
        if (!state.isHeld || state.held != direction)
        {
            state.isHeld = true;
            state.held = direction;
            state.stepped = direction;
            state.steppedThisFrame = true;
            // Unscaled time keeps repeats going while Time.timeScale is 0.
            state.nextRepeat = Time.unscaledTime + FirstRepeatDelay;
            return;
        }
        if (Time.unscaledTime >= state.nextRepeat)
        {
            state.stepped = direction;
            state.steppedThisFrame = true;
            state.nextRepeat = Time.unscaledTime + RepeatInterval;
        }
    }

    // Hysteresis rather than one threshold: this is an analogue stick, and
    // a threshold it keeps passing, up and down around -- which is what a
    // hand holding a direction does, a little -- would reset the step on
    // every pass.

    public static string ButtonName(int button)
    {
        // A number with no name in the table comes back as "button N".
        switch (CurrentLayout)
        {
            case Layout.PlayStation:
                switch (button)
                {
                    case 0: return "Square";
                    case 1: return "Cross";
                    case 2: return "Circle";
                    case 3: return "Triangle";
                    case 4: return "L1";
                    case 5: return "R1";
                    case 6: return "L2";
                    case 7: return "R2";
                    case 8: return "Create";
                    case 9: return "Options";
                    case 10: return "left stick pressed in";
                    case 11: return "right stick pressed in";
                    case 12: return "the PlayStation button";
                    case 13: return "the touchpad";
                }
                break;
            default:
                switch (button)
                {
                    case 0: return "A";
                    case 1: return "B";
                    case 2: return "X";
                    case 3: return "Y";
                    case 4: return "left bumper";
                    case 5: return "right bumper";
                    case 6: return "View";
                    case 7: return "Menu";
                    case 8: return "left stick pressed in";
                    case 9: return "right stick pressed in";
                }
                break;
        }
        return "button " + button;
    }

    // Which button does what, in plain words -- the same test each Pressed
    // property uses, so no spoken copy of it can drift apart from that.
    public static string ButtonPurpose(int button)
    {
        // The pairs here must match the ones passed to Pressed. Changing a mapping means changing
        // both.
        bool ps = CurrentLayout == Layout.PlayStation;
        if (button == (ps ? 1 : 0)) return "interact, and confirm in a menu";
        if (button == (ps ? 2 : 1)) return "cancel";
        if (button == (ps ? 0 : 2)) return "how long you have played";
        // Buttons 3, 4 and 5 are the same on both layouts.
        if (button == 3) return "the distance beacon";
        if (button == (ps ? 9 : 7)) return "the pause menu";
        if (button == (ps ? 11 : 9)) return "navigation assist";
        if (button == 4) return "your message box";
        if (button == 5) return "the Heliwatch, once you have one";
        // Null for a button with no purpose.
        return null;
    }

    static KeyCode ButtonKeyCode(int i)
    {
        return KeyCode.JoystickButton0 + i; // KeyCode order follows the button number
    }
}
