/// <summary>
/// Something the player can walk up to and use with Enter, a click or the gamepad's confirm:
/// a door, a prop, a person or a Whisp. PlayerInteractor uses the nearest one.
/// </summary>
public interface IInteractable
{
    /// <summary>What happens when the player uses it.</summary>
    void Interact();
}
