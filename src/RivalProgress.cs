using UnityEngine;

/// <summary>
/// What the game remembers about the rival, over and above what story state
/// records for the player: his name, his gender, and the starter he picked.
/// </summary>
public static class RivalProgress
{
    /// <summary>
    /// Both starter fields stay null until a save restores them or the starter is set, and Reset
    /// puts them back to null.
    /// </summary>
    public static string StarterName;
    public static string StarterType;

    public const string DefaultName = "Rival";
    public static string Name = DefaultName;

    /// He is a boy by default.
    public const string Boy = "Boy";
    public const string Girl = "Girl";
    public static string Gender = Boy;
    public static bool IsGirl { get { return Gender == Girl; } }

    /// The rival's name, or the default one when none has been given.
    public static string SpokenName
    {
        // Name is public and can still be set to null or empty directly, so anything spoken goes
        // through here.
        get { return string.IsNullOrEmpty(Name) ? DefaultName : Name; }
    }

    public static void Reset()
    {
        StarterName = null;
        StarterType = null;
        Name = DefaultName;
        Gender = Boy;
    }

    /// <summary>
    /// Puts back what a loaded save recorded about the rival. Anything but
    /// Girl reads as a boy, and a missing name as the default one.
    /// </summary>
    public static void RestoreAll(string starterName, string starterType, string rivalName, string rivalGender = null)
    {
        // Only an exact, case-sensitive "Girl" gives a girl; null, "girl" or any other value
        // becomes Boy.
        Gender = rivalGender == Girl ? Girl : Boy;
        StarterName = starterName;
        StarterType = starterType;
        Name = string.IsNullOrEmpty(rivalName) ? DefaultName : rivalName;
    }

    /// <summary>
    /// The form the rival's starter has reached at the given level.
    /// </summary>
    public static string StarterFormAt(int level)
    {
        // StarterName is passed on unchanged, so after Reset this asks for the form of a null
        // starter.
        return StarterTypes.FormAt(StarterName, level);
    }
}
