/*
 * Holds two types. PlayerParty is a static, ordered list of Whisps capped at MaxSize, with
 * swapping, healing, step counting and restoring from a save. PlayerMovement reads keyboard, mouse
 * and gamepad each frame: yaw turns the body, pitch tilts the camera pivot, and a
 * CharacterController moves the player with gravity. Both the party menu and battles depend on
 * list order, since the first non-fainted member is the one FirstHealthy returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Party management for the player.
///
/// The maximum size is enforced here rather than letting every script push
/// into the list.
/// </summary>
public static class PlayerParty
{
    public const int MaxSize = 6;

    private static readonly List<WhispInstance> members = new List<WhispInstance>();

    public static IReadOnlyList<WhispInstance> Members { get { return members; } }

    public static bool IsEmpty { get { return members.Count == 0; } }

    public static bool Add(WhispInstance whisp)
    {
        // A null Whisp or a full party (six members) is refused, and nothing is recorded in the
        // Whispdex.
        if (whisp == null || members.Count >= MaxSize) return false;
        members.Add(whisp);
        // Joining the party registers the Whisp in the Whispdex.
        WhispDex.RecordCaught(whisp.speciesName);
        return true;
    }

    public static bool Remove(WhispInstance whisp)
    {
        // False for null or for a Whisp that is not in the party.
        return whisp != null && members.Remove(whisp);
    }

    /// <summary>
    /// Counts a player step for every Whisp in the party, and lets a Whisp
    /// report that it is ready to evolve after enough steps.
    /// </summary>
    public static void StepTaken()
    {
        // Steps taken while no game is running count for nothing.
        if (!GameSession.IsActive) { return; }

        foreach (var whisp in members)
        {
            whisp.stepsWalked++;
            if (whisp.ReadyToEvolveBySteps) { StepEvolution.Notice(whisp); }
        }
    }

    public static bool Swap(int first, int second)
    {
        // The same index twice, or an index out of range, returns false without any change; the
        // party menu checks this result.
        if (first == second) return false;
        if (first < 0 || first >= members.Count) return false;
        if (second < 0 || second >= members.Count) return false;

        var held = members[first];
        members[first] = members[second];
        members[second] = held;
        return true;
    }

    public static WhispInstance FirstHealthy()
    {
        foreach (var whisp in members)
        {
            // Searches in party order, so the earliest non-fainted Whisp wins; returns null for an
            // empty party or when all have fainted.
            if (!whisp.IsFainted) return whisp;
        }
        return null;
    }

    /// <summary>False once every Whisp has fainted.</summary>
    public static bool HasHealthyMember
    {
        get { return FirstHealthy() != null; }
    }

    public static void HealAll()
    {
        foreach (var whisp in members) whisp.RestoreFully();
    }

    public static void RestoreAll(params WhispInstance[] saved)
    {
        members.Clear();
        // A null array leaves the party empty; null entries are dropped, and each kept Whisp gets
        // EnsureUniqueId first.
        if (saved == null) return;
        foreach (var whisp in saved)
        {
            if (whisp != null)
            {
                whisp.EnsureUniqueId();
                members.Add(whisp);
            }
        }
    }

    public static WhispInstance[] ToArray()
    {
        return members.ToArray();
    }
}

/// <summary>
/// First-person walking and looking, by keyboard, mouse and gamepad.
/// Holding the right mouse button walks forward.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerMovement : MonoBehaviour
{
    [Header("References")]
    public Transform cameraPivot;

    [Header("Movement")]
    public float walkSpeed = 4f;
    public float gravity = -9.81f;

    [Header("Mouse Look")]
    public float mouseSensitivity = 2.5f;
    public float stickSensitivity = 160f;
    public float minPitch = -80f;
    public float maxPitch = 80f;

    private CharacterController controller;
    private float pitch;
    private float verticalVelocity;
    /// <summary>
    /// Set while a screen blocks input; until the right button is released, holding it does not
    /// walk.
    /// </summary>
    private bool rightButtonNeedsRelease;

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    void Update()
    {
        if (GameplayInput.Blocked)
        {
            // A right button still held from a screen must be let go before it walks again.
            rightButtonNeedsRelease = true;
            return;
        }

        // Cleared only once the button is up, so a press held through a closing screen does not
        // start walking.
        if (rightButtonNeedsRelease && !Input.GetMouseButton(1))
        {
            rightButtonNeedsRelease = false;
        }

        HandleMouseLook();
        HandleMovement();
    }

    void HandleMouseLook()
    {
        float yaw = Input.GetAxis("Mouse X") * mouseSensitivity;
        float tilt = Input.GetAxis("Mouse Y") * mouseSensitivity;
        // The stick is scaled by deltaTime, giving degrees per second, while the mouse axis is
        // already per-frame movement. At full stick and 60 frames per second, 160 times 1/60 is
        // about 2.7 degrees per frame.
        yaw += Gamepad.LookHorizontal * stickSensitivity * Time.deltaTime;
        tilt += Gamepad.LookVertical * stickSensitivity * Time.deltaTime;

        transform.Rotate(Vector3.up * yaw);
        // tilt is subtracted so that pushing up looks up, then clamped to minPitch..maxPitch, by
        // default -80 to 80 degrees.
        pitch = Mathf.Clamp(pitch - tilt, minPitch, maxPitch);

        if (cameraPivot != null)
        {
            cameraPivot.localEulerAngles = new Vector3(pitch, 0f, 0f);
        }
    }

    void HandleMovement()
    {
        bool rightHeld = Input.GetMouseButton(1) && !rightButtonNeedsRelease;
        bool forwardPressed = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) || rightHeld;
        // While the right button walks forward, back keys are ignored, so right button plus S
        // still moves forward.
        bool backPressed = (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) && !rightHeld;

        float forward = 0f;
        if (forwardPressed) forward++;
        if (backPressed) forward--;

        float strafe = 0f;
        if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) strafe++;
        if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) strafe--;

        forward += Gamepad.MoveForward;
        strafe += Gamepad.MoveStrafe;
        // Clamped after the gamepad is added: W (1) plus a stick of 0.6 gives 1, not 1.6.
        forward = Mathf.Clamp(forward, -1f, 1f);
        strafe = Mathf.Clamp(strafe, -1f, 1f);

        Vector3 direction = transform.forward * forward + transform.right * strafe;
        // Only vectors longer than 1 are normalised. Forward plus strafe has length about 1.41 and
        // becomes 1, so diagonals are not faster, while a partly tilted stick keeps its slower
        // speed.
        if (direction.sqrMagnitude > 1f)
        {
            direction.Normalize();
        }

        if (controller.isGrounded && verticalVelocity < 0f)
        {
            // When grounded, a small constant downward speed keeps the controller on the ground
            // instead of letting gravity build up without limit.
            verticalVelocity = -2f;
        }
        verticalVelocity += gravity * Time.deltaTime;

        Vector3 velocity = direction * walkSpeed;
        velocity.y = verticalVelocity;
        // Horizontal and vertical motion go into one Move call, scaled by deltaTime.
        controller.Move(velocity * Time.deltaTime);
    }
}
