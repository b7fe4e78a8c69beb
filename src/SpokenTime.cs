using UnityEngine;

/// <summary>
/// How long a line of spoken dialogue takes to say, estimated from the
/// text, for when something is timed to its length.
///
/// A generous rate. Voices vary, a long word is a slow word, and the
/// cost of being wrong is asymmetric: too long pauses a second too
/// long, too short interrupts the player.
/// </summary>
public static class SpokenTime
{
    const float WordsPerSecond = 3.5f;
    const float Tail = 1f;
    const float Minimum = 2f;

    /// <summary>
    /// The seconds a line takes to say, never less than two, and zero
    /// for nothing, which is nothing to wait for.
    /// </summary>
    public static float For(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0f;

        // Splits on single spaces, so doubled spaces count as extra words and lengthen the
        // estimate.
        int words = text.Split(' ').Length;
        // Seven words give 7 / 3.5 + 1 = 3 seconds. Three words give about 1.86, which is raised
        // to 2.
        return Mathf.Max(Minimum, words / WordsPerSecond + Tail);
    }
}
