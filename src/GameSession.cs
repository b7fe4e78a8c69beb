/// <summary>
/// Static session state; GameplayInput counts input as blocked while IsActive is false.
/// </summary>
public static class GameSession
{
    public static bool IsActive;
    public static int ActiveSlot = -1;
}
