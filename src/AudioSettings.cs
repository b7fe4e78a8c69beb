using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The player's own settings: volumes, how speech and text behave, what the guide explains, and
/// the language and voice chosen at the first start.
///
/// They live in one small file, <b>settings.json</b>, in <see cref="Application.persistentDataPath"/>.
/// The file is read the first time anything asks, and written again on every change, so a change
/// made in the Settings menu is still there at the next start. Without a file every setting has
/// its default.
///
/// This is the game's own class. Being in the global namespace, it is the one found wherever
/// <c>using UnityEngine</c> also offers the engine's class of the same name.
/// </summary>
public static class AudioSettings
{
    private const string FileName = "settings.json";

    /// <summary>
    /// How an incoming chat message is announced. ChatBox cycles through the three by number, so
    /// they stay 0, 1 and 2 in this order.
    /// </summary>
    public enum Chat
    {
        Speak = 0,
        SoundOnly = 1,
        Off = 2,
    }

    /// <summary>What carries the dialogue: the recorded voices, or the screen reader.</summary>
    public enum Voice
    {
        VoiceClips,
        ScreenReader,
    }

    /// <summary>How the player plays; it only decides which controls the guide explains.</summary>
    public enum Controls
    {
        Keyboard,
        MouseKeyboard,
        Controller,
    }

    /// <summary>What happens by itself on reaching the navigation target.</summary>
    public enum Arrival
    {
        Spoken,
        Sound,
        Off,
    }

    /// <summary>
    /// The file's contents. The initial values are the defaults: JsonUtility keeps them for any
    /// field the file does not mention, so a file written by an older build still loads.
    /// </summary>
    [Serializable]
    private class Stored
    {
        public float dialogueVolume = 1f;
        public float ambientVolume = 1f;
        public float musicVolume = 1f;
        public float speechVolume = 1f;
        // Words a second; 3.5 is the pace the Settings menu calls normal.
        public float speechPace = 3.5f;
        public float screenTextSize = 1f;
        public float screenTextContrast = 1f;
        public bool forceSapi;
        // Cancelling the first-start voice question keeps the screen reader, so that is also
        // what is used before the question has been answered.
        public Voice voiceSource = Voice.ScreenReader;
        public bool voiceSourceChosen;
        public bool braille;
        public bool travelGuideAdvice = true;
        public bool messageSound = true;
        public bool autoNavigationTarget = true;
        public Arrival arrivalAnnouncement = Arrival.Spoken;
        // The first-start question about controls puts its focus on mouse and keyboard.
        public Controls controlScheme = Controls.MouseKeyboard;
        public bool idleSounds = true;
        public bool trainerIntroVoice = true;
        public bool trainerOutroVoice = true;
        public bool moveSounds = true;
        public bool areaWarnings = true;
        public bool screenText;
        public bool updateCheckOnStart = true;
        public Chat chatMode = Chat.Speak;
        // A Taal.Keuze as a number; 0 is not chosen yet, so the first start asks.
        public int language;
    }

    private static Stored stored = new Stored();
    private static bool loaded;

    private static string Path { get { return System.IO.Path.Combine(Application.persistentDataPath, FileName); } }

    /// <summary>Every read goes through here, so the file is read the first time anything asks.</summary>
    private static Stored Now
    {
        get
        {
            Wake();
            return stored;
        }
    }

    // ---- reading ----------------------------------------------------------

    public static float DialogueVolume { get { return Now.dialogueVolume; } }
    public static float AmbientVolume { get { return Now.ambientVolume; } }
    public static float MusicVolume { get { return Now.musicVolume; } }

    /// <summary>The volume of SAPI voices; NVDA keeps its own.</summary>
    public static float SpeechVolume { get { return Now.speechVolume; } }

    /// <summary>Words a second the game allows for a spoken line before it moves on.</summary>
    public static float SpeechPace { get { return Now.speechPace; } }

    public static float ScreenTextSize { get { return Now.screenTextSize; } }
    public static float ScreenTextContrast { get { return Now.screenTextContrast; } }
    public static bool ForceSapi { get { return Now.forceSapi; } }
    public static bool VoiceClipsOn { get { return Now.voiceSource == Voice.VoiceClips; } }

    /// <summary>Whether the first-start question about the voice has been answered.</summary>
    public static bool VoiceSourceChosen { get { return Now.voiceSourceChosen; } }

    public static bool BrailleOn { get { return Now.braille; } }
    public static bool TravelGuideAdvice { get { return Now.travelGuideAdvice; } }
    public static bool MessageSound { get { return Now.messageSound; } }
    public static bool AutoNavigationTarget { get { return Now.autoNavigationTarget; } }
    public static Arrival ArrivalAnnouncement { get { return Now.arrivalAnnouncement; } }
    public static Controls ControlScheme { get { return Now.controlScheme; } }
    public static bool IdleSounds { get { return Now.idleSounds; } }
    public static bool TrainerIntroVoice { get { return Now.trainerIntroVoice; } }
    public static bool TrainerOutroVoice { get { return Now.trainerOutroVoice; } }
    public static bool MoveSounds { get { return Now.moveSounds; } }
    public static bool AreaWarnings { get { return Now.areaWarnings; } }
    public static bool ScreenTextOn { get { return Now.screenText; } }
    public static bool UpdateCheckOnStart { get { return Now.updateCheckOnStart; } }
    public static Chat ChatMode { get { return Now.chatMode; } }

    /// <summary>The stored language, a <see cref="Taal.Keuze"/> as a number (0 = not chosen yet).</summary>
    public static int Language { get { return Now.language; } }

    // ---- changing ---------------------------------------------------------
    // Each one changes the setting and writes the file at once.

    public static void SetDialogueVolume(float value) { Now.dialogueVolume = Mathf.Clamp01(value); Save(); }
    public static void SetAmbientVolume(float value) { Now.ambientVolume = Mathf.Clamp01(value); Save(); }
    public static void SetMusicVolume(float value) { Now.musicVolume = Mathf.Clamp01(value); Save(); }
    public static void SetSpeechVolume(float value) { Now.speechVolume = Mathf.Clamp01(value); Save(); }
    public static void SetSpeechPace(float value) { Now.speechPace = value; Save(); }
    public static void SetScreenTextSize(float value) { Now.screenTextSize = value; Save(); }
    public static void SetScreenTextContrast(float value) { Now.screenTextContrast = value; Save(); }
    public static void SetForceSapi(bool value) { Now.forceSapi = value; Save(); }
    public static void SetBraille(bool value) { Now.braille = value; Save(); }
    public static void SetTravelGuideAdvice(bool value) { Now.travelGuideAdvice = value; Save(); }
    public static void SetMessageSound(bool value) { Now.messageSound = value; Save(); }
    public static void SetAutoNavigationTarget(bool value) { Now.autoNavigationTarget = value; Save(); }
    public static void SetArrivalAnnouncement(Arrival value) { Now.arrivalAnnouncement = value; Save(); }
    public static void SetControlScheme(Controls value) { Now.controlScheme = value; Save(); }
    public static void SetIdleSounds(bool value) { Now.idleSounds = value; Save(); }
    public static void SetTrainerIntroVoice(bool value) { Now.trainerIntroVoice = value; Save(); }
    public static void SetTrainerOutroVoice(bool value) { Now.trainerOutroVoice = value; Save(); }
    public static void SetMoveSounds(bool value) { Now.moveSounds = value; Save(); }
    public static void SetAreaWarnings(bool value) { Now.areaWarnings = value; Save(); }
    public static void SetScreenText(bool value) { Now.screenText = value; Save(); }
    public static void SetUpdateCheckOnStart(bool value) { Now.updateCheckOnStart = value; Save(); }
    public static void SetChatMode(Chat value) { Now.chatMode = value; Save(); }

    /// <summary>Sets what carries the dialogue, and marks the first-start question as answered.</summary>
    public static void SetVoiceSource(Voice value)
    {
        Now.voiceSource = value;
        Now.voiceSourceChosen = true;
        Save();
    }

    /// <summary>Stores the language (a <see cref="Taal.Keuze"/> as a number) and switches Taal to it.</summary>
    public static void SetLanguage(int value)
    {
        Now.language = value;
        Save();
        Taal.Herstel(value);
    }

    // ---- the file ---------------------------------------------------------

    /// <summary>Makes sure the settings have been read; the first call reads the file.</summary>
    public static void Wake()
    {
        if (!loaded) Load();
    }

    /// <summary>Reads the file again, for when it was changed or put back behind the game's back.</summary>
    public static void Reload()
    {
        Load();
    }

    /// <summary>
    /// Puts every setting back to its default and writes the file. The language and the answered
    /// voice question stay: the menu goes on in the language the player chose, and the first-start
    /// questions are not asked again.
    /// </summary>
    public static void ResetToDefaults()
    {
        Stored was = Now;
        stored = new Stored
        {
            language = was.language,
            voiceSourceChosen = was.voiceSourceChosen,
        };
        Save();
    }

    private static void Load()
    {
        // Set first, so a read made while loading (Taal asks for the settings) does not load again.
        loaded = true;
        stored = new Stored();
        try
        {
            if (File.Exists(Path))
            {
                Stored read = JsonUtility.FromJson<Stored>(File.ReadAllText(Path));
                if (read != null) stored = read;
            }
        }
        catch (Exception e)
        {
            // A broken file means defaults for this session; it is overwritten at the next change.
            Debug.LogWarning("Could not read settings.json: " + e.Message + " -- using the defaults.");
            stored = new Stored();
        }
        // The stored language is Taal's choice; 0 leaves the language to be asked.
        Taal.Herstel(stored.language);
    }

    private static void Save()
    {
        try
        {
            File.WriteAllText(Path, JsonUtility.ToJson(stored, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not write settings.json: " + e.Message);
        }
    }
}
