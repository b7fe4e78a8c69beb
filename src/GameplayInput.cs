using UnityEngine;

// =====================================================================
// One place that decides whether the player may act at all
// =====================================================================
public static class GameplayInput
{
    // Something the player watches run without being able to touch their
    // controls in between.
    public static bool CutscenePlaying;

    // A Whisp leading the player to a destination.
    public static bool GuidePlaying;

    public static bool Blocked
    {
        get
        {
            // Any one of these blocks the player, including having no active session at all.
            return AccessibleMenu.IsOpen || ScreenOverlay.IsOpen || NameEntry.IsOpen || !GameSession.IsActive
                || CutscenePlaying || GuidePlaying;
        }
    }

    // True on the frame a menu, name entry or overlay closed.
    public static bool ScreenJustClosed =>
        Time.frameCount == AccessibleMenu.LastClosedFrame || Time.frameCount == NameEntry.LastClosedFrame ||
        Time.frameCount == ScreenOverlay.LastClosedFrame;
}
