/// <summary>
/// The shared "someone is talking" gate. A scene sets it while its line sounds and clears it after;
/// everything that would speak over a line (messages, warnings, chat, the beacon) waits until it
/// is clear.
/// </summary>
public static class DialogueGate
{
    public static bool IsSpeaking { get; set; }
}
