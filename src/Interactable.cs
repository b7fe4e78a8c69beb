/*
 * Gives an object its own fully 3D audio source and a generated confirm tone, which plays once
 * each time the object is interacted with.
 */
using UnityEngine;

public class Interactable : MonoBehaviour, IInteractable
{
    public float confirmFrequency = 660f;
    public float confirmDuration = 0.12f;

    private AudioSource audioSource;
    private AudioClip confirmTone;

    private void Awake()
    {
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f;

        // The tone is built once here, so changing frequency or duration after Awake is not heard.
        confirmTone = ToneGenerator.CreateTone("InteractConfirm", confirmFrequency, confirmDuration);
    }

    public void Interact()
    {
        audioSource.PlayOneShot(confirmTone);
    }
}
