/*
 * Turns the object this component sits on to face a target on the horizontal plane, and plays a
 * short tone. It runs when N is pressed without Control or Shift, or when the gamepad's
 * navigation-assist press is read. Each activation restarts one coroutine that slerps the rotation
 * over turnDuration seconds.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Pressing N, or the controller's navigation-assist button, beeps and turns the
/// player to face the target.
/// </summary>
public class NavigationAssist : MonoBehaviour
{
    public Transform target;
    public AudioSource audioSource;
    public float turnDuration = 0.35f;
    public float beepFrequency = 880.0f;
    public float beepDuration = 0.15f;

    private AudioClip confirmBeep;
    private Coroutine turnRoutine;

    private void Awake()
    {
        // The tone is built once from beepFrequency and beepDuration as they stand at Awake, so
        // changing either afterwards leaves the clip as it was.
        confirmBeep = ToneGenerator.CreateTone("NavAssistBeep", beepFrequency, beepDuration);
    }

    private void Update()
    {
        // N counts only on its own, not with Control or Shift held.
        if (GameplayInput.Blocked) return;
        bool typing = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                   || Input.GetKey(KeyCode.LeftShift)   || Input.GetKey(KeyCode.RightShift);
        // && binds tighter than ||, so the modifier keys only gate the N key; the gamepad press
        // activates even while one is held.
        if (!typing && Input.GetKeyDown(KeyCode.N) || Gamepad.NavAssistDown) Activate();
    }

    private void Activate()
    {
        if (target == null) return;
        if (audioSource != null) audioSource.PlayOneShot(confirmBeep);
        // Stopping the running turn first means a second press starts a fresh turn from the
        // current rotation, and two coroutines never write the rotation at once.
        if (turnRoutine != null) StopCoroutine(turnRoutine);
        turnRoutine = StartCoroutine(TurnTowardsTarget());
    }

    private IEnumerator TurnTowardsTarget()
    {
        Vector3 direction = target.position - transform.position;
        direction.y = 0f;
        // With y flattened the turn is a pure yaw; a target straight above, below or on the same
        // spot leaves a near-zero vector that LookRotation cannot use, so no turn is made.
        if (direction.sqrMagnitude < 0.0001f) yield break;

        Quaternion startRot = transform.rotation;
        Quaternion endRot = Quaternion.LookRotation(direction.normalized, Vector3.up);
        float elapsed = 0f;

        while (elapsed < turnDuration)
        {
            elapsed += Time.deltaTime;
            // On the last frame elapsed / turnDuration can pass 1; Slerp clamps it, and the loop's
            // end snaps exactly to endRot. With turnDuration at 0 the loop never runs and the turn
            // is instant.
            transform.rotation = Quaternion.Slerp(startRot, endRot, elapsed / turnDuration);
            yield return null;
        }
        transform.rotation = endRot;
        turnRoutine = null;
    }
}
