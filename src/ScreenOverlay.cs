using UnityEngine;

/// <summary>
/// Counts the modal screens open over the world.
///
/// Pushed when a screen opens and popped when it closes. A counter rather than
/// a flag, so two open screens cannot close one early. The first screen to
/// open pauses the audio; when the last one closes the frame is recorded and
/// the audio resumes, unless AccessibleMenu is still open.
/// </summary>
public static class ScreenOverlay
{
    static int openCount;

    /// <summary>(staat er een scherm over de wereld; iedere opener roept Push)</summary>
    public static bool IsOpen { get { return openCount > 0; } }

    static int lastClosedFrame = -1;
    /// <summary>(de frame waarin het laatste scherm werd gesloten)</summary>
    public static int LastClosedFrame { get { return lastClosedFrame; } }

    /// <summary>(een scherm is geopend; de eerste pauzeert het geluid)</summary>
    public static void Push()
    {
        openCount++;
        if (openCount == 1) { AudioListener.pause = true; }
    }

    public static void Pop()
    {
        // Clamped at 0, so an extra Pop cannot push the count negative and stop the next Push from
        // pausing.
        openCount = Mathf.Max(0, openCount - 1);
        if (openCount == 0)
        {
            // Only the close that empties the stack records the frame.
            lastClosedFrame = Time.frameCount;
            // staat AccessibleMenu nog open, dan blijft de pauze staan
            if (!AccessibleMenu.IsOpen) { AudioListener.pause = false; }
        }
    }
}
