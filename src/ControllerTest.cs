using UnityEngine;

/// <summary>
/// Tell a player what every button on their pad does, from the pad itself.
/// Each button, stick and d-pad direction that is pressed is spoken together with what it does.
///
/// Modal: while it is open, gameplay input is held back as during a cutscene. Escape on the
/// keyboard, or B pressed twice within two seconds, closes it.
/// </summary>
public class ControllerTest : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so Open does nothing until a ControllerTest exists in the scene.
    /// </summary>
    public static ControllerTest Instance { get; private set; }

    public static bool IsOpen { get; private set; }

    private System.Action onClosed;
    private float nextDirectionAt;

    private void Awake()
    {
        Instance = this;
    }

    public static void Open(System.Action onClosed = null)
    {
        if (Instance == null) return;
        // Each Open replaces any earlier callback.
        Instance.onClosed = onClosed;
        IsOpen = true;
        // The same curtain cutscenes use: nothing in the game world takes a pad while this is open.
        GameplayInput.CutscenePlaying = true;

        // What it found first, because "is my pad connected" is the most common reason
        // anyone opens this.
        string found = (Gamepad.Connected
            ? Taal.Tekst("Found {0}, treated as {1}.", Gamepad.ConnectedName, Gamepad.CurrentLayout == Gamepad.Layout.PlayStation ? Taal.Tekst("a PlayStation pad") : Taal.Tekst("an Xbox pad"))
            : Taal.Tekst("No controller is plugged in at the moment.")) + " ";
        SapiSpeech.Speak(Taal.Tekst("Controller test. {0}", found)
            + Taal.Tekst("Press any button, or push a stick or the d-pad, and I will say what it is and what it does. Press B twice, or Escape on the keyboard, when you are done."));
    }

    /// <summary>
    /// Starting at -10 means the first B press can never count as the second of a pair.
    /// </summary>
    private float lastCancelAt = -10f;

    private void Update()
    {
        if (!IsOpen) return;
        // Escape on the keyboard always closes.
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }

        // B pressed twice within two seconds closes; a single press is announced like any other button.
        if (Gamepad.CancelDown)
        {
            if (Time.unscaledTime - lastCancelAt < 2f) { Close(); return; }
            lastCancelAt = Time.unscaledTime;
        }

        // Buttons speak straight away, even while a direction is still being said.
        for (int i = 0; i <= Gamepad.HighestButton; i++)
        {
            // Joystick buttons 0 to 15 are checked. Only the first one pressed this frame is
            // spoken, and directions are skipped for that frame.
            if (Input.GetKeyDown(KeyCode.JoystickButton0 + i))
            {
                string what = Gamepad.ButtonPurpose(i);
                SapiSpeech.Speak(Gamepad.ButtonName(i) + ". " + (what == null ? Taal.Tekst("Not used for anything yet.") : what + "."));
                return;
            }
        }

        // Directions are spoken at most once every 1.2 seconds, so holding a stick does not
        // read the same sentence out again and again.
        if (Time.unscaledTime < nextDirectionAt) return;
        string say = null;
        // Only the first match is said, d-pad before left stick before right stick. A stick counts
        // once it is past 0.5 either way.
        if (Gamepad.DpadUp) say = Taal.Tekst("D-pad up. The list of Whisps in the room.");
        else if (Gamepad.DpadDown) say = Taal.Tekst("D-pad down. The list of locations.");
        else if (Gamepad.DpadLeft) say = Taal.Tekst("D-pad left. The list of objects.");
        else if (Gamepad.DpadRight) say = Taal.Tekst("D-pad right. The list of people.");
        else if (Mathf.Abs(Gamepad.MoveForward) > 0.5f) say = Gamepad.MoveForward > 0 ? Taal.Tekst("Left stick forward. Walking.") : Taal.Tekst("Left stick back. Walking.");
        else if (Mathf.Abs(Gamepad.MoveStrafe) > 0.5f) say = Gamepad.MoveStrafe > 0 ? Taal.Tekst("Left stick right. Stepping sideways.") : Taal.Tekst("Left stick left. Stepping sideways.");
        else if (Mathf.Abs(Gamepad.LookHorizontal) > 0.5f) say = Gamepad.LookHorizontal > 0 ? Taal.Tekst("Right stick right. Turning.") : Taal.Tekst("Right stick left. Turning.");
        else if (Mathf.Abs(Gamepad.LookVertical) > 0.5f) say = Gamepad.LookVertical > 0 ? Taal.Tekst("Right stick up. Looking up and down.") : Taal.Tekst("Right stick down. Looking up and down.");
        if (say == null) return;
        SapiSpeech.Speak(say);
        // The timer starts only when something was said. Unscaled time keeps it running even when
        // the game's time scale is 0.
        nextDirectionAt = Time.unscaledTime + 1.2f;
    }

    private void Close()
    {
        IsOpen = false;
        GameplayInput.CutscenePlaying = false;
        // The callback is taken and cleared before it runs, so it fires once. A callback that
        // reopens the test keeps its own new callback.
        var done = onClosed;
        onClosed = null;
        // Said before the caller gets control back, so the player hears that the test has closed.
        SapiSpeech.Speak(Taal.Tekst("Leaving the controller test."));
        done?.Invoke();
    }
}
