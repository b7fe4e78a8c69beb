using UnityEngine;
using System.Collections;

/// Footsteps for scripted movement.
public static class ScriptedWalk
{
    /// <summary>
    /// A walk of n steps lasts n × 0.55 s; for example, 10 steps take 5.5 s.
    /// </summary>
    public const float StepInterval = 0.55f;

    public static IEnumerator ToPosition(Transform walker, Vector3 destination, int steps, AudioClip[] footsteps)
    {
        if (walker == null || steps < 1) yield break;
        Vector3 start = walker.position;
        // Counts from 1, so the first step already moves and the last lands exactly on the
        // destination. With 5 steps, t = 0.2, 0.4 … 1.0.
        for (int step = 1; step <= steps; step++)
        {
            walker.position = Vector3.Lerp(start, destination, step / (float)steps);
            PlayStep(walker.position, footsteps);
            yield return new WaitForSeconds(StepInterval);
        }
    }

    /// Walk-with-sound up to another person and stop a conversational distance short of them.
    public static IEnumerator ToPerson(Transform walker, Transform target, int steps, float stopDistance, AudioClip[] footsteps)
    {
        if (walker == null || target == null) yield break;

        Vector3 diff = target.position - walker.position;
        // Height is ignored for the distance, and the walker keeps its own y.
        diff.y = 0;
        float distance = diff.magnitude;
        // Already within stopDistance: the steps are heard in place instead.
        if (distance <= stopDistance) { yield return InPlace(walker, steps, footsteps); yield break; }

        // Stop short of them by the stop distance.
        Vector3 destination = walker.position + diff.normalized * (distance - stopDistance);
        yield return ToPosition(walker, destination, steps, footsteps);
    }

    /// Two people on one path, stepping in time, so they finish where they were pointed.
    ///
    /// The player's controller is switched off for the walk and back on afterwards. The
    /// companion keeps the same offset from the player and steps in the gap between the
    /// player's steps.
    public static IEnumerator Together(Transform player, Transform companion, Vector3 playerDestination, int steps, AudioClip[] playerFootsteps, AudioClip[] companionFootsteps)
    {
        if (player == null || steps < 1) yield break;

        // The controller is switched off so the direct position writes below are not fought by it.
        CharacterController mine = player.GetComponent<CharacterController>();
        if (mine != null) mine.enabled = false;

        Vector3 playerStart = player.position;
        Vector3 companionStart = companion != null ? companion.position : Vector3.zero;
        // The companion keeps its starting offset. Starting 1.6 units to the right means ending
        // 1.6 units to the right of playerDestination.
        Vector3 companionDestination = companion != null
            ? playerDestination + (companionStart - playerStart) : Vector3.zero;

        for (int step = 1; step <= steps; step++)
        {
            float t = step / (float)steps;
            player.position = Vector3.Lerp(playerStart, playerDestination, t);
            PlayStep(player.position, playerFootsteps);
            if (companion != null)
            {
                companion.position = Vector3.Lerp(companionStart, companionDestination, t);
                // Two half-intervals keep each step at 0.55 s, with the companion's footfall in
                // between the player's.
                yield return new WaitForSeconds(StepInterval / 2f);
                PlayStep(companion.position, companionFootsteps);
                yield return new WaitForSeconds(StepInterval / 2f);
            }
            else
            {
                yield return new WaitForSeconds(StepInterval);
            }
        }

        if (mine != null) mine.enabled = true;
    }

    /// Footsteps without walking: for pausing at someone's side mid-conversation.
    public static IEnumerator InPlace(Transform walker, int steps, AudioClip[] footsteps)
    {
        for (int step = 0; step < steps; step++)
        {
            PlayStep(walker.position, footsteps);
            yield return new WaitForSeconds(StepInterval);
        }
    }

    static void PlayStep(Vector3 position, AudioClip[] footsteps)
    {
        // With no clips nothing is heard, but callers still wait the full interval.
        if (footsteps == null || footsteps.Length == 0) return;
        OneShotAudio.PlayAtPoint(footsteps[Random.Range(0, footsteps.Length)], position, 1f, OneShotAudio.AudioCategory.None);
    }
}
