using UnityEngine;

/// <summary>
/// Name and gender the player chose with the protagonist selector on the
/// opening screen, together with the numeric id the game still uses internally.
///
/// Everything that needs to address the player -- a dialogue line, a system
/// message -- reads <see cref="Name"/> rather than keeping its own copy.
///
/// <see cref="Gender"/> is stored as the last value the player picked rather
/// than a bool, so a third gender never needs a save format change.
/// </summary>
public static class PlayerProfile
{
    public const string DefaultName = "Traveller";

    /// <summary>
    /// Generated once per save.
    /// </summary>
    public static int TrainerId;

    public static void Reset()
    {
        Name = DefaultName;
        Gender = "Male";
        // The upper bound is exclusive, so ids run from 10000 to 99999 and always have five
        // digits.
        TrainerId = UnityEngine.Random.Range(10000, 100000);
    }

    public static void RestoreAll(string name, string gender, int trainerId)
    {
        // An empty saved name or gender falls back to the defaults.
        Name = string.IsNullOrEmpty(name) ? DefaultName : name;
        Gender = string.IsNullOrEmpty(gender) ? "Male" : gender;
        // A saved id of zero or less is replaced with a new random one.
        TrainerId = trainerId > 0 ? trainerId : UnityEngine.Random.Range(10000, 100000);
    }

    /// <summary>
    /// These match Reset, but TrainerId stays 0 until Reset or RestoreAll runs.
    /// </summary>
    public static string Name = DefaultName;
    public static string Gender = "Male";
}
