/*
 * Registers itself on a GameObject kept across scene loads, before the first scene loads. Each
 * frame it checks for M, unless GameplayInput reports input blocked, and passes Line's text to
 * SapiSpeech. Line is public, so its text can be built without a key press.
 */
using UnityEngine;

/// <summary>
/// Says the name of the place the player is standing in, on M pressed without
/// Shift, Control or Alt.
/// </summary>
public class WhereAmI : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Create()
    {
        GameObject go = new GameObject("WhereAmI");
        DontDestroyOnLoad(go);
        go.AddComponent<WhereAmI>();
    }

    void Update()
    {
        if (GameplayInput.Blocked)
            return;

        if (!Input.GetKeyDown(KeyCode.M))
            return;

        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
            || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            return;

        SapiSpeech.Speak(Line());
    }

    public static string Line()
    {
        // A missing LevelLoader and an empty room name both give the no-name sentence.
        string room = LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomDisplayName : null;
        return !string.IsNullOrEmpty(room)
            ? Taal.Tekst("This is {0}.", Taal.Tekst(room))
            : Taal.Tekst("This place has no name.");
    }
}
