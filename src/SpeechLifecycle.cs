using UnityEngine;

/// <summary>
/// Shuts the speech down when the application quits.
/// </summary>
public class SpeechLifecycle : MonoBehaviour
{
    void OnApplicationQuit()
    {
        // Unity calls this as the application quits, so speech stops with it.
        SapiSpeech.Shutdown();
    }
}
