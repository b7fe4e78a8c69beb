using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The opening narration.
///
/// Each piece names the clip that carries it and the line it says. When
/// there is no recording of a piece, its line is spoken as a placeholder
/// instead, and the console notes the missing clip.
/// </summary>
public class IntroNarration : MonoBehaviour
{
    public struct Piece
    {
        public string clip;
        public string spoken;
        public Piece(string clip, string spoken) { this.clip = clip; this.spoken = spoken; }
    }

    // The lines themselves, each with the clip it is recorded as.
    public static readonly Piece Opening = new Piece("intro_opening",
        "Hello there. Welcome to the world of Whisps. It is a world we share " +
        "with them: some keep to the tall grass, some live alongside us. People " +
        "study them, travel with them, and stand beside them in battle. My name " +
        "is Whisperous, and I have spent my life studying them. There is a great " +
        "deal still to learn, and lately there are those who would rather it " +
        "stayed unlearned. But that is a story for another day. First, I would " +
        "like to know something about you.");

    public static readonly Piece RivalQuestion = new Piece("intro_rival_question",
        "There is one more thing. You have grown up alongside another young " +
        "trainer, and the two of you have never quite stopped competing. Tell " +
        "me, is that a boy or a girl?");

    public static readonly Piece RivalNameBoy = new Piece("intro_rival_name_boy",
        "And what is his name?");

    public static readonly Piece RivalNameGirl = new Piece("intro_rival_name_girl",
        "And what is her name?");

    public static readonly Piece Farewell = new Piece("intro_farewell",
        "Then it is settled. Your own story is about to begin. Take care out " +
        "there, and good luck.");

    public static IntroNarration Instance { get; private set; }

    /// <summary>
    /// The most recent Awake wins, if there is more than one.
    /// </summary>
    void Awake() { Instance = this; }

    public static void Say(Piece piece, Action onDone)
    {
        // With no instance, onDone still runs straight away, so the sequence waiting on it goes
        // on.
        if (Instance == null) { onDone?.Invoke(); return; }
        Instance.StartCoroutine(Instance.SayPiece(piece, onDone));
    }

    IEnumerator SayPiece(Piece piece, Action onDone)
    {
        string spoken;
        // The line actually spoken comes back in spoken and may differ from piece.spoken; the
        // placeholder uses that value.
        AudioClip clip = SceneDialogue.Kies(piece.clip, "Dialogue", piece.spoken, out spoken);

        if (clip != null)
        {
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            // IsSpeaking stays true for exactly the clip's length.
            DialogueGate.IsSpeaking = true;
            yield return Herhaling.WachtOpOpname(clip.length, false);
            DialogueGate.IsSpeaking = false;
        }
        else
        {
            // No recording of this line, so it is spoken instead.
            if (SceneDialogue.OpnamesKlinken)
                Debug.Log($"No '{piece.clip}' clip in Resources/Dialogue -- using a placeholder line.");
            string line = spoken;
            SapiSpeech.Speak(line);
            // At least PlaceholderSeconds, or as long as the line takes.
            yield return DialogueAdvance.WaitAfterSpeaking(
                line, Mathf.Max(PlaceholderSeconds, SpokenTime.For(line)));
        }

        // Runs on both paths, after the clip or the placeholder line has finished.
        onDone?.Invoke();
    }

    // Long enough that a player who hears nothing still catches the question
    // asked of them, before the movement and the next prompt begin.
    const float PlaceholderSeconds = 4.5f;
}
