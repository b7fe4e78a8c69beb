using UnityEngine;

// The floor you are standing on, as FootstepAudio sees it: a name, and
// the clips to play when you are over it. The first surface in the list
// that holds the player wins.

public class FootstepSurface
{
    public string name;
    public AudioClip[] clips;

    // A path: a line between points, laid width wide. With fewer than two
    // points, a floor the size of its footprint: sizeX wide, sizeZ deep, at
    // centre (x, z), whatever y it is.
    public Vector3[] points;
    public float width;
    public Vector3 centre;
    public float sizeX;
    public float sizeZ;

    /// <summary>
    /// A single point or no points means a rectangle, not a path.
    /// </summary>
    public bool IsPath => points != null && points.Length >= 2;

    public bool Contains(Vector3 position)
    {
        return IsPath ? NearLine(position) : InRectangle(position);
    }

    bool InRectangle(Vector3 position)
    {
        // Edges count as inside, and y is ignored.
        return Mathf.Abs(position.x - centre.x) <= sizeX * 0.5f
            && Mathf.Abs(position.z - centre.z) <= sizeZ * 0.5f;
    }

    bool NearLine(Vector3 position)
    {
        float half = width * 0.5f;
        // A path holds the player within half its width of any segment. A width of 3 gives 1.5 m
        // either side.
        for (int i = 0; i < points.Length - 1; i++)
            if (DistanceToSegment(position, points[i], points[i + 1]) <= half)
                return true;
        return false;
    }

    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var p2 = new Vector2(p.x, p.z);
        var a2 = new Vector2(a.x, a.z);
        var b2 = new Vector2(b.x, b.z);
        var ab = b2 - a2;
        float lengthSquared = ab.sqrMagnitude;
        // A segment shorter than 0.01 m is treated as a point, so the division below never runs on
        // near zero.
        if (lengthSquared < 0.0001f) return Vector2.Distance(p2, a2);
        // Clamping t measures to the nearest point on the segment, not on the endless line through
        // it.
        float t = Mathf.Clamp01(Vector2.Dot(p2 - a2, ab) / lengthSquared);
        return Vector2.Distance(p2, a2 + ab * t);
    }
}
