using UnityEngine;

/// <summary>
/// Two single-key readings while a battle is on. H speaks how healthy a Whisp is, and D
/// speaks how it looks. Hold Shift for the opposing Whisp; without it, your own Whisp is
/// read. Each reading first names whose Whisp it is.
///
/// Speech goes through SapiSpeech. The keys work only while the battle menu is open and no
/// name entry is shown.
/// </summary>
public class BattleKeys : MonoBehaviour
{
    /// <summary>
    /// Runs once after the first scene loads. DontDestroyOnLoad keeps the host, and so the key
    /// handling, alive across later scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Create()
    {
        var host = new GameObject("BattleKeys");
        DontDestroyOnLoad(host);
        host.AddComponent<BattleKeys>();
    }

    /// <summary>On only while in battle with the menu open and no name entry shown.</summary>
    public static bool Active
    {
        get { return BattleScreen.InBattle && AccessibleMenu.IsOpen && !NameEntry.IsOpen; }
    }

    void Update()
    {
        if (!Active) return;
        bool health = Input.GetKeyDown(KeyCode.H);
        bool looks = Input.GetKeyDown(KeyCode.D);
        // Modifiers are only checked on frames where H or D went down.
        if (!health && !looks) return;

        // With Control or Alt held, the key press is meant for something else.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return;

        bool theirs = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        WhispInstance whisp = theirs ? BattleScreen.TheirWhisp : BattleScreen.MyWhisp;
        if (whisp == null) return;

        // If H and D go down on the same frame, only the health line is spoken.
        SapiSpeech.Speak(health ? HealthLine(whisp, theirs) : LooksLine(whisp, theirs));
    }

    static string Who(WhispInstance whisp, bool theirs)
    {
        return theirs
            ? Taal.Tekst("The opposing Whisp, {0}.", whisp.DisplayName)
            : Taal.Tekst("Your Whisp, {0}.", whisp.DisplayName);
    }

    public static string HealthLine(WhispInstance whisp, bool theirs)
    {
        // A null Whisp yields an empty string rather than a partial line.
        if (whisp == null) return "";
        if (whisp.IsFainted)
            return Who(whisp, theirs) + " " + Taal.Tekst("It has fainted.");
        return Who(whisp, theirs) + " "
             + Taal.Tekst("{0} of {1} health.", whisp.currentHp, whisp.MaxHp)
             + WhispDescriber.Condition(whisp);
    }

    public static string LooksLine(WhispInstance whisp, bool theirs)
    {
        if (whisp == null) return "";
        return Who(whisp, theirs) + " " + WhispDescriber.Appearance(whisp);
    }
}
