/// <summary>
/// Whether the world's ambience must be quiet. While someone is talking, ambience loops fade out,
/// the drift lane's hiss pauses, and the pulses of things around the player wait and are cut short.
/// </summary>
public static class WorldAmbience
{
    public static bool Suppressed { get { return DialogueGate.IsSpeaking; } }
}
