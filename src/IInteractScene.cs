/// <summary>
/// A scene that an NPC hands over to when spoken to. NPC.Interact gives it first refusal,
/// because the scene does its own talking.
/// </summary>
public interface IInteractScene
{
    /// <summary>Starts the scene.</summary>
    void Begin();
}
