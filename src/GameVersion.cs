using UnityEngine;

// One place that knows which issue of the game this is, so a save from
// a different issue can say so and nobody has to guess which issue of
// the game a report came from.

public static class GameVersion
{
    public static string Current => Application.version;

    // Whether `version` is at least `minimum`, comparing dot-separated
    // numbers. A pre-release suffix after a hyphen is ignored, so this is
    // a minimum, not "exactly this release".
    public static bool AtLeast(string version, string minimum)
    {
        // An empty minimum is always met.
        if (string.IsNullOrEmpty(minimum)) return true;
        return Compare(version, minimum) >= 0;
    }

    public static bool IsNewer(string candidate, string current)
    {
        return Compare(candidate, current) > 0;
    }

    /// <summary>
    /// Missing parts count as zero, so "1.2" equals "1.2.0". Parts compare as numbers, so "1.10" is
    /// newer than "1.9".
    /// </summary>
    public static int Compare(string left, string right)
    {
        int[] a = Parts(left);
        int[] b = Parts(right);
        int longest = Mathf.Max(a.Length, b.Length);
        for (int i = 0; i < longest; i++)
        {
            int x = i < a.Length ? a[i] : 0;
            int y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    static int[] Parts(string version)
    {
        // Null or empty reads as version 0.
        if (string.IsNullOrEmpty(version)) return new[] { 0 };
        string core = version.Trim();
        int dash = core.IndexOf('-');
        // "1.2.0-beta" compares equal to "1.2.0".
        if (dash >= 0) core = core.Substring(0, dash);
        string[] pieces = core.Split('.');
        var numbers = new int[pieces.Length];
        for (int i = 0; i < pieces.Length; i++)
            if (!int.TryParse(pieces[i].Trim(), out numbers[i])) numbers[i] = 0;
        return numbers;
    }
}
