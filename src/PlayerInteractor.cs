/*
 * On a confirm press (left click, Return, keypad Enter or gamepad confirm), finds every collider
 * within interactCheckRadius and calls Interact on the nearest one that carries an IInteractable.
 * Nothing happens while gameplay input is blocked, while dialogue is speaking, or on the frame a
 * screen has just closed.
 */
using UnityEngine;

public class PlayerInteractor : MonoBehaviour
{
    public float interactCheckRadius = 3f;

    void Update()
    {
        if (GameplayInput.Blocked || DialogueGate.IsSpeaking) return;
        // Keeps the same press that closed a screen from also triggering an interaction.
        if (GameplayInput.ScreenJustClosed) return;

        bool returnPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        if (Input.GetMouseButtonDown(0) || returnPressed || Gamepad.ConfirmDown)
        {
            TryInteract();
        }
    }

    void TryInteract()
    {
        Collider[] nearby = Physics.OverlapSphere(transform.position, interactCheckRadius);
        IInteractable closest = null;
        float closestDist = float.MaxValue;

        foreach (Collider col in nearby)
        {
            IInteractable inter = col.GetComponent<IInteractable>();
            if (inter != null)
            {
                // Distance is measured to the collider's transform position, not its surface. The
                // strict < comparison means that on a tie, the first collider found wins.
                float dist = Vector3.Distance(transform.position, col.transform.position);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = inter;
                }
            }
        }

        if (closest != null)
        {
            closest.Interact();
        }
    }
}
