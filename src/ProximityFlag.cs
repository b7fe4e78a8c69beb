/*
 * Sets a named game flag once the player comes within radius of this object on the ground plane,
 * polling every 0.2 seconds.
 */
using UnityEngine;

public class ProximityFlag : MonoBehaviour
{
    public Transform player;
    public string flag;
    public float radius = 3f;

    const float CheckInterval = 0.2f;
    float nextCheck;

    void Update()
    {
        if (player == null || string.IsNullOrEmpty(flag)) return;
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckInterval;
        if (GameFlags.IsSet(flag)) return;
        Vector3 diff = player.position - transform.position;
        diff.y = 0f;
        // Squared distances skip a square root; with radius 3 the test is against 9.
        if (diff.sqrMagnitude <= radius * radius)
        {
            GameFlags.Set(flag);
            Debug.Log("Waypoint reached: " + flag);
        }
    }
}
