using UnityEngine;

/// <summary>
/// Where a blackout carries the player: the last bed he rested in. Until one is known he comes
/// round where he fell. It is saved with the slot and cleared for a new life.
/// </summary>
public static class RestPoint
{
    /// <summary>True once a rest point has been remembered or restored.</summary>
    public static bool Known { get { return !string.IsNullOrEmpty(RoomId); } }

    /// <summary>The room the rest point is in, or null when none is known.</summary>
    public static string RoomId { get; private set; }

    /// <summary>The room's name as the player hears it.</summary>
    public static string DisplayName { get; private set; }

    /// <summary>Where the player stood when he rested.</summary>
    public static Vector3 Position { get; private set; }

    /// <summary>The way he was facing, as the yaw of his rotation.</summary>
    public static float Facing { get; private set; }

    /// <summary>
    /// Makes this place the rest point. An empty room id is ignored, because there would be no
    /// room to carry the player back to.
    /// </summary>
    public static void Remember(string roomId, string displayName, Vector3 position, float facing)
    {
        if (string.IsNullOrEmpty(roomId)) return;
        Set(roomId, displayName, position, facing);
        Debug.Log("Rest point: " + DisplayName + " (" + roomId + ").");
    }

    /// <summary>Puts back the rest point a save held. An empty room id means the save had none.</summary>
    public static void Restore(string roomId, string displayName, Vector3 position, float facing)
    {
        if (string.IsNullOrEmpty(roomId))
        {
            Reset();
            return;
        }
        Set(roomId, displayName, position, facing);
    }

    /// <summary>Forgets the rest point.</summary>
    public static void Reset()
    {
        RoomId = null;
        DisplayName = null;
        Position = Vector3.zero;
        Facing = 0f;
    }

    private static void Set(string roomId, string displayName, Vector3 position, float facing)
    {
        RoomId = roomId;
        // A room without a display name is still named, by its id, so the blackout has
        // something to say.
        DisplayName = string.IsNullOrEmpty(displayName) ? roomId : displayName;
        Position = position;
        Facing = facing;
    }
}
