using UnityEngine;

/// <summary>
/// Before the game's introduction starts, asks the player what the dialogue is said
/// with: the screen reader, or the recorded voices.
///
/// The choice is asked once and saved; Nodig tells whether it still has to be asked.
/// </summary>
public static class StemKeuze
{
    /// <summary>
    /// The question, and the two answers it offers.
    /// </summary>
    public const string Vraag =
        "How would you like to hear the dialogue? You can change this later in Settings, under Voice Clips.";

    public const string KeuzeSchermlezer =
        "Screen reader: read the dialogue as text, at your own pace";
    public const string KeuzeOpnames =
        "Recorded voices: hear the dialogue spoken aloud";
    public const string BevestigingSchermlezer =
        "Your screen reader will read the dialogue.";
    public const string BevestigingOpnames =
        "You will hear the recorded voices.";

    /// <summary>
    /// True until a voice source has been chosen and saved.
    /// </summary>
    public static bool Nodig { get { return !AudioSettings.VoiceSourceChosen; } }

    public static void Stel(System.Action klaar)
    {
        var keuzes = new System.Collections.Generic.List<string>();
        // The order matters: index 1 maps to recorded voices, and every other index maps to the
        // screen reader.
        keuzes.Add(Taal.Tekst(KeuzeSchermlezer));
        keuzes.Add(Taal.Tekst(KeuzeOpnames));

        // Cancelling keeps the screen reader.
        AccessibleMenu.Open(Taal.Tekst(Vraag), keuzes,
            (index) => Gekozen(index == 1 ? AudioSettings.Voice.VoiceClips
                                          : AudioSettings.Voice.ScreenReader, klaar),
            () => Gekozen(AudioSettings.Voice.ScreenReader, klaar),
            1, 0, true);
    }

    static void Gekozen(AudioSettings.Voice welke, System.Action klaar)
    {
        AudioSettings.SetVoiceSource(welke);

        // One line, said the way the choice said it – so hearing it identifies what the
        // player just chose, without the menu having to be read back.
        SapiSpeech.Speak(Taal.Tekst(welke == AudioSettings.Voice.VoiceClips
            ? BevestigingOpnames : BevestigingSchermlezer));
        // klaar may be null. It is called after the choice is saved and the confirmation has been
        // started.
        if (klaar != null) klaar();
    }
}
