/// <summary>
/// Whether the game's window has the focus. Chimes sound at once while the player works in another
/// window, and spoken announcements wait until they come back. A game played in a terminal has no
/// window to lose, so it always has the focus.
/// </summary>
public static class WindowFocus
{
    public static bool HasFocus
    {
        get { return true; }
    }
}
