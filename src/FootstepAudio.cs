/*
 * Plays a footstep sound for each stride length of horizontal ground travel. Each step first goes
 * to PlayerParty.StepTaken, then takes its clips from the first FootstepSurface that contains the
 * player, falling back to the room clips set by SetClips. It logs each change of surface name
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class FootstepAudio : MonoBehaviour
{
    public AudioSource audioSource;
    public AudioClip[] stepClips;
    public float strideLength = 1.8f;
    public float stepVolume = 0.45f;

    CharacterController controller;
    Vector3 lastPosition;
    float distanceSinceStep;
    int lastClipIndex = -1;
    List<FootstepSurface> surfaces;
    string roomSurfaceName;
    string currentSurfaceName;

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        lastPosition = transform.position;
    }

    void Update()
    {
        Vector3 delta = transform.position - lastPosition;
        // Height is ignored, and lastPosition moves on every frame, even in the air, so a jump's
        // travel is never counted later.
        delta.y = 0f;
        float moved = delta.magnitude;
        lastPosition = transform.position;

        if (!controller.isGrounded)
        {
            // Leaving the ground discards the partial stride, so a landing starts a fresh one.
            distanceSinceStep = 0f;
            return;
        }

        distanceSinceStep += moved;
        // With strideLength 1.8 and 0.1 moved per grounded frame, a step plays every 18 frames;
        // any overshoot is dropped rather than carried over.
        if (distanceSinceStep >= strideLength)
        {
            distanceSinceStep = 0f;
            PlayStep();
        }
    }

    public void SetClips(AudioClip[] clips, string surfaceName = null)
    {
        stepClips = clips;
        roomSurfaceName = surfaceName;
        // Cleared so the next step logs its surface again.
        currentSurfaceName = null;
        lastClipIndex = -1;
        distanceSinceStep = 0f;
    }

    public void SetSurfaces(List<FootstepSurface> roomSurfaces)
    {
        surfaces = roomSurfaces;
    }

    AudioClip[] ClipsUnderfoot()
    {
        if (surfaces != null)
        {
            foreach (var surface in surfaces)
            {
                // List order decides ties, and surfaces without clips are skipped.
                if (surface.clips != null && surface.clips.Length > 0 && surface.Contains(transform.position))
                {
                    ReportSurface(surface.name);
                    return surface.clips;
                }
            }
        }
        ReportSurface(roomSurfaceName);
        return stepClips;
    }

    // Every surface change -- onto a path, off it, between two parts --
    // is logged once, so it lands on the player's trail.
    void ReportSurface(string name)
    {
        if (name == currentSurfaceName) return;
        currentSurfaceName = name;
        Debug.Log("Underfoot: " + (string.IsNullOrEmpty(name) ? "unnamed" : name));
    }

    void PlayStep()
    {
        // Counted before the clip check, so silent steps are still reported.
        PlayerParty.StepTaken();

        var clips = ClipsUnderfoot();
        if (audioSource == null || clips == null || clips.Length == 0) return;

        int index = Random.Range(0, clips.Length);
        // Prevents the same clip twice in a row: with 3 clips, a last index of 2 and a roll of 2,
        // index 0 plays.
        if (clips.Length > 1 && index == lastClipIndex)
            index = (index + 1) % clips.Length;
        lastClipIndex = index;

        audioSource.PlayOneShot(clips[index], stepVolume);
    }
}
