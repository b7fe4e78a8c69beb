/*
 * Renames a party Whisp. Begin speaks the intro and opens a party menu, and picking a Whisp starts
 * Vragen. Vragen speaks the question, then opens a name entry capped at MaxLength characters. The
 * typed text becomes the nickname, and an empty entry clears it. Spoken lines run with running and
 * CutscenePlaying held. The menu and the name entry open after Klaar has released both. Afscheid,
 * Vragen and Nazeggen set running themselves rather than checking it first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A namer: renames one of your Whisps, or, when no name is typed, takes its name back off.
/// </summary>
public class WhispRenamer : MonoBehaviour, IInteractScene
{
    public string speakerName = "Renna the Namer";

    public string introLine = "Names are my trade. Bring me one of yours and I will call it whatever you like.";
    public string emptyLine = "You have nothing with you to name.";
    public string askLine = "Now then. Tell me what it is to be called.";
    public string doneLine = "There. It will answer to that from now on.";
    public string revertLine = "Back to its own name, then.";
    public string farewellLine = "Another time, then.";

    public string greetingClip, emptyClip, askClip, doneClip, revertClip, farewellClip;

    bool running;
    /// <summary>
    /// Passed to NameEntry.Open as the longest name that can be typed.
    /// </summary>
    const int MaxLength = 12;

    public void Begin()
    {
        if (GameplayInput.Blocked || AccessibleMenu.IsOpen || running) return;
        running = true;
        GameplayInput.CutscenePlaying = true;
        StartCoroutine(Openen());
    }

    IEnumerator Openen()
    {
        if (PlayerParty.IsEmpty)
        {
            yield return Zeggen(emptyClip, emptyLine);
            Klaar();
            yield break;
        }
        yield return Zeggen(greetingClip, introLine);
        Klaar();
        OpenPartyList();
    }

    IEnumerator Zeggen(string clip, string regel)
    {
        yield return SceneDialogue.Play(clip, regel, transform.position, speakerName);
    }

    void Klaar()
    {
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    void OpenPartyList()
    {
        var labels = new List<string>();
        // The labels and the selection callback share this list, so the chosen index refers to the
        // Whisp that was shown.
        var members = new List<WhispInstance>(PlayerParty.Members);
        foreach (var w in members)
        {
            labels.Add(string.IsNullOrEmpty(w.nickname)
                ? Taal.Tekst("{0}, level {1}, no name of its own", w.speciesName, w.level)
                : Taal.Tekst("{0}, a {1}, level {2}", w.nickname, w.speciesName, w.level));
        }

        AccessibleMenu.Open(Taal.Tekst("Which one shall I rename?"), labels, choice =>
        {
            // An index outside the list is ignored and nothing further happens.
            if (choice < 0 || choice >= members.Count) return;
            StartCoroutine(Vragen(members[choice]));
        }, () => { StartCoroutine(Afscheid()); }, 1, 0, true);
    }

    IEnumerator Afscheid()
    {
        running = true;
        GameplayInput.CutscenePlaying = true;
        yield return Zeggen(farewellClip, farewellLine);
        Klaar();
    }

    IEnumerator Vragen(WhispInstance whisp)
    {
        running = true;
        GameplayInput.CutscenePlaying = true;
        yield return Zeggen(askClip, askLine);
        Klaar();

        // Captured before the nickname changes, so the log line shows the old name next to the new
        // one.
        string was = whisp.DisplayName;

        NameEntry.Open(Taal.Tekst("What shall this {0} be called?", whisp.speciesName), typed =>
        {
            // Null or empty input clears the nickname. The party list then shows the Whisp in its
            // "no name of its own" form.
            if (string.IsNullOrEmpty(typed))
            {
                whisp.nickname = null;
                Debug.Log($"Renamer: {was} reverted to {whisp.speciesName}.");
                StartCoroutine(Nazeggen(revertClip, revertLine));
                return;
            }

            whisp.nickname = typed;
            Debug.Log($"Renamer: {was} renamed to {typed}.");
            StartCoroutine(Nazeggen(doneClip, doneLine));
        }, MaxLength, true, "name");
    }

    IEnumerator Nazeggen(string clip, string regel)
    {
        running = true;
        GameplayInput.CutscenePlaying = true;
        yield return Zeggen(clip, regel);
        Klaar();
    }

    /// <summary>
    /// If the object is destroyed in the middle of a spoken line, that coroutine never reaches
    /// Klaar, so the cutscene lock is released here.
    /// </summary>
    void OnDestroy() { if (running) GameplayInput.CutscenePlaying = false; }
}
