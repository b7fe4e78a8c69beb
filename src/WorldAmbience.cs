/// <summary>
/// Whether the world's ambience must be quiet. While it is, ambience loops fade out, the drift
/// lane's hiss pauses, and the pulses of things around the player wait. It is a plain switch: a
/// scene that needs the world quiet sets it, and clears it again after.
/// </summary>
public static class WorldAmbience
{
    public static bool Suppressed { get; set; }
}
