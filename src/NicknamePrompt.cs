/*
 * Asks whether to give a WhispInstance a nickname through a two-option AccessibleMenu, and on yes
 * opens NameEntry with a 12-character limit and an empty answer allowed. The menu's paths and the
 * name entry's answer each end by calling done. When SceneDialogue.Kies returns a recording for
 * the question, a coroutine on a persistent host plays it first, and the menu then opens without
 * announcing itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Offers to give a Whisp a name of its own. The question is asked with a yes/no menu,
/// spoken first through a recording when one exists; a yes opens the name entry.
/// </summary>
public static class NicknamePrompt
{
    private const int MaxLength = 12;

    public static void Ask(WhispInstance whisp, Action done)
    {
        // Passing no recording and no custom line means the built-in question is shown and spoken.
        Ask(whisp, done, null, null);
    }

    /// <param name="askClip">the recording that asks the question, or null for none.</param>
    /// <param name="at">where the recording plays.</param>
    public static void Ask(WhispInstance whisp, Action done, string askClip, string askLine,
                           Vector3? at = null)
    {
        // With no whisp there is nothing to name, so the caller is released at once.
        if (whisp == null) { done?.Invoke(); return; }

        var askOptions = new List<string>
        {
            Taal.Tekst("Yes, give it a name"),
            Taal.Tekst("No, it stays {0}", whisp.speciesName),
        };

        // A custom askLine is used as given; only the default text has a {0} slot for the species
        // name, which is why title formats it in that case alone. askLineOrDefault is also the
        // text handed to SceneDialogue.Kies.
        string askLineOrDefault = string.IsNullOrEmpty(askLine)
            ? "Would you like to give this {0} a name of its own?"
            : askLine;
        string title = string.IsNullOrEmpty(askLine)
            ? Taal.Tekst(askLineOrDefault, whisp.speciesName)
            : Taal.Tekst(askLineOrDefault);

        string expectedAskTranslation;
        var clip = SceneDialogue.Kies(askClip, "Dialogue", askLineOrDefault, out expectedAskTranslation);
        // Kept as a local function so the menu opens with the same handlers either straight away
        // or after the recording; choice 0 is yes, while no and cancel both call done.
        void open()
        {
            // announce is off when a recording played, since the question has already been heard
            // and Vragen speaks the first option itself.
            AccessibleMenu.Open(title, askOptions,
                choice =>
                {
                    if (choice == 0) OpenTyping(whisp, done);
                    else done?.Invoke();
                },
                () => done?.Invoke(), startIndex: 0,
                announce: clip == null);
        }

        if (clip == null)
        {
            // The missing recording is logged only when one was asked for, the line has no
            // translation according to Taal.IsVertaald, and SceneDialogue.OpnamesKlinken is set.
            if (!string.IsNullOrEmpty(askClip) && !Taal.IsVertaald(askLineOrDefault)
                && SceneDialogue.OpnamesKlinken)
                Debug.Log("No '" + askClip + "' clip in Resources/Dialogue -- the question is spoken instead.");
            open();
            return;
        }

        // A null position plays the recording at the world origin.
        Runner().StartCoroutine(Vragen(clip, at ?? Vector3.zero, title, askOptions[0], open));
    }

    private static IEnumerator Vragen(AudioClip clip, Vector3 at, string title,
                                      string firstOption, Action open)
    {
        Debug.Log("HOORT> " + title);
        ScreenText.Show(title, clip.length);

        // DialogueGate.IsSpeaking stays set for the length of the recording, so code that waits on
        // it, such as ObjectiveVoice's Busy check, holds off until it ends.
        DialogueGate.IsSpeaking = true;
        OneShotAudio.PlayAtPoint(clip, at, 1f, OneShotAudio.AudioCategory.Dialogue);
        yield return Herhaling.WachtOpOpname(clip.length, false);
        DialogueGate.IsSpeaking = false;

        open();
        // Because this menu opened with announce off, the first option is spoken here so the
        // player hears where the cursor starts.
        SapiSpeech.Speak(firstOption);
    }

    // A static class cannot run a coroutine, so it borrows a host object that
    // survives scene loads.
    private static MonoBehaviour Runner()
    {
        var host = new GameObject("NicknamePrompt");
        UnityEngine.Object.DontDestroyOnLoad(host);
        return host.AddComponent<LicenseActivationRunner>();
    }

    private static void OpenTyping(WhispInstance whisp, Action done)
    {
        NameEntry.Open(Taal.Tekst("What will you call your {0}?", whisp.speciesName),
            name =>
            {
                // An empty answer, from Escape or from an empty on-screen keyboard result, keeps
                // the species name and leaves nickname untouched.
                if (string.IsNullOrEmpty(name))
                    SapiSpeech.Speak(Taal.Tekst("It stays {0}.", whisp.speciesName));
                else
                {
                    whisp.nickname = name;
                    SapiSpeech.Speak(Taal.Tekst("{0} it is.", name));
                }
                done?.Invoke();
            },
            maxLength: MaxLength, allowEmpty: true, noun: "name");
    }
}
