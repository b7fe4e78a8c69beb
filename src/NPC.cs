using System.Collections;
using UnityEngine;

/// <summary>
/// Walk up to an NPC and talk to them.
///
/// An NPC with a scene of its own (IInteractScene), a route tutorial trainer,
/// a battle trainer or a shopkeeper is handed to that component, which says
/// what it says itself. Everyone else speaks recorded dialogue, or the
/// written line when there is no clip.
///
/// The NPC's transform is never moved here; a departure only plays footsteps
/// along the way before the NPC is removed.
/// </summary>
public class NPC : MonoBehaviour, IInteractable
{
    [Tooltip("Shown to the player, and as the base of spokenName below.")]
    public string npcName;

    [Tooltip("Resource name of the recorded dialogue.")]
    public string dialogueClipName;

    [Tooltip("The written line, spoken instead when there is no clip.")]
    public string spokenFallback;

    [Tooltip("The stage direction \"You hear someone say:\", spoken on its own and then " +
             "paused a beat before spokenFallback is heard. Empty says spokenFallback " +
             "alone.")]
    public string stageDirection;

    [Tooltip("Set when the dialogue ends: a clip played, or the written line spoken. " +
             "Set at once when the NPC is handed to another component, or when there " +
             "is neither a clip nor a written line.")]
    public string setsFlagOnInteract;

    [Tooltip("Runs the departure path and destroys this NPC after the dialog " +
             "closes.")]
    public bool departsAfterDialogue = false;

    [Tooltip("Footsteps played along the departure path. Left empty is silence.")]
    public AudioClip[] departureFootstepClips;

    [Tooltip("Where the departure path ends.")]
    public Vector3 departurePoint;

    [Tooltip("Optional. When set, the departure first steps beside the player; " +
             "left unset, it goes straight to departurePoint.")]
    public Transform player;

    AudioSource audioSource;
    Coroutine dialogueGateRoutine;

    [Tooltip("A flag that, once set, changes this NPC: the fields below replace " +
             "their counterparts. Empty, every field below is ignored.")]
    public string moodFlag;

    [Tooltip("The dialogue heard once moodFlag is reached. Empty keeps " +
             "dialogueClipName.")]
    public string dialogueClipNameAfter;

    [Tooltip("Spoken instead once moodFlag is reached, when there is no clip.")]
    public string spokenFallbackAfter;

    [Tooltip("Clips played by this NPC's IdleBeacon once moodFlag is reached. " +
             "Empty keeps theirs.")]
    public AudioClip[] idleClipsAfter;

    [Tooltip("Replaces setsFlagOnInteract once moodFlag is reached.")]
    public string setsFlagOnInteractAfter;

    [Tooltip("The IdleBeacon whose clips idleClipsAfter replaces.")]
    public IdleBeacon idleBeacon;

    bool moodApplied;

    void Awake()
    {
        // The source is added in Awake, so an Interact that comes before Start still has something
        // to play on.
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        // Heard from where the NPC stands.
        audioSource.spatialBlend = 1f;
    }

    void Start()
    {
        // Without a moodFlag the event is never joined. OnDestroy only leaves it under the same
        // condition.
        if (string.IsNullOrEmpty(moodFlag)) return;

        // Calling it here covers a flag that was already set when the room loaded. The event
        // covers one set later.
        ApplyMood();
        GameFlags.Changed += ApplyMood;
    }

    void ApplyMood()
    {
        // The change is one-way and happens at most once. Clearing moodFlag later does not restore
        // the first fields.
        if (moodApplied || !GameFlags.IsSet(moodFlag)) return;
        moodApplied = true;

        if (!string.IsNullOrEmpty(dialogueClipNameAfter)) dialogueClipName = dialogueClipNameAfter;
        if (!string.IsNullOrEmpty(spokenFallbackAfter)) spokenFallback = spokenFallbackAfter;
        if (!string.IsNullOrEmpty(setsFlagOnInteractAfter)) setsFlagOnInteract = setsFlagOnInteractAfter;

        if (idleBeacon != null && idleClipsAfter != null && idleClipsAfter.Length > 0)
            idleBeacon.clips = idleClipsAfter;

        Debug.Log($"NPC changed mood: {npcName} ({moodFlag})");
    }

    void OnDestroy()
    {
        if (!string.IsNullOrEmpty(moodFlag)) GameFlags.Changed -= ApplyMood;
        // Destroying the object stops its gate coroutines mid-line, so IsSpeaking is cleared here
        // rather than left held.
        DialogueGate.IsSpeaking = false;
    }

    public void Interact()
    {
        // A scene, a trainer or a shop gets first refusal before dialogueClipName,
        // because those components do their own talking. Playing a clip first
        // would talk twice.
        var scene = GetComponent<IInteractScene>();
        if (scene != null)
        {
            // The flag is set before handing over, because how those components finish is not
            // followed here.
            GameFlags.Set(setsFlagOnInteract);
            scene.Begin();
            return;
        }

        var trainer = GetComponent<RouteTutorialTrainer>();
        if (trainer != null)
        {
            GameFlags.Set(setsFlagOnInteract);
            trainer.Begin();
            return;
        }

        var challenger = GetComponent<TrainerBattleNpc>();
        if (challenger != null)
        {
            GameFlags.Set(setsFlagOnInteract);
            challenger.Challenge();
            return;
        }

        var keeper = GetComponent<ShopkeeperNpc>();
        if (keeper != null)
        {
            GameFlags.Set(setsFlagOnInteract);
            keeper.OpenShop();
            return;
        }

        // What is shown and spoken below is clipScriptLine, not spokenFallback. spokenFallback
        // only decides whether there is a written line at all.
        AudioClip clip = SceneDialogue.Kies(dialogueClipName, "Dialogue", spokenFallback, out string clipScriptLine);
        if (clip != null)
        {
            audioSource.clip = clip;
            audioSource.volume = AudioSettings.DialogueVolume;
            audioSource.Play();
            Debug.Log($"NPC dialogue played: {npcName}");
            // Subtitles appear only when the NPC has a written line.
            if (!string.IsNullOrEmpty(spokenFallback))
            {
                Debug.Log($"HOORT> {npcName}: {clipScriptLine}");
                ScreenText.Show(clipScriptLine, clip.length, npcName);
            }
            Herhaling.Onthoud(clip, audioSource, transform.position, Herhaling.Soort.OpEenPlek);
            // A new interaction stops the previous gate. The stopped one never reaches
            // NaHetGesprek, so the flag and the departure happen once, from the newest.
            if (dialogueGateRoutine != null)
                StopCoroutine(dialogueGateRoutine);
            dialogueGateRoutine = StartCoroutine(HoldDialogueGate(clip.length));
        }
        else
        {
            if (!string.IsNullOrEmpty(spokenFallback))
            {
                if (SceneDialogue.OpnamesKlinken)
                    Debug.Log($"No dialogue clip for {npcName} -- speaking the written line instead.");
                string said = clipScriptLine;
                if (dialogueGateRoutine != null)
                    StopCoroutine(dialogueGateRoutine);
                // The NPC has no audio of their own line, so the line is spoken
                // with their spoken name.
                if (!string.IsNullOrEmpty(stageDirection))
                    dialogueGateRoutine = StartCoroutine(SpeakAfterStageDirection(Taal.Tekst(stageDirection), said));
                else
                {
                    ScreenText.Show(said, EstimateSpokenSeconds(said), npcName);
                    SapiSpeech.Speak(said, GesprokenNaam);
                    dialogueGateRoutine = StartCoroutine(HoldDialogueGateAfterSpeaking(said));
                }
            }
            else
            {
                // With neither a clip nor a line there is nothing to wait for, so the flag is set
                // at once.
                SapiSpeech.Speak(Taal.Tekst("{0}. No dialogue audio yet.", npcName));
                GameFlags.Set(setsFlagOnInteract);
            }
        }
    }

    string GesprokenNaam => SpokenName.Of(transform, npcName);

    static float EstimateSpokenSeconds(string line)
    {
        int words = line.Split(new[] { ' ' },
            System.StringSplitOptions.None).Length;
        // Example: 13 words / 2.6 is 5 s, and one word gives the 2 s floor. Splitting on single
        // spaces counts each extra space as a word.
        return Mathf.Clamp(words / 2.6f, 2f, 45f);
    }

    /// <summary>The stage direction first, on its own, and the line only
    /// after the direction has finished.</summary>
    IEnumerator SpeakAfterStageDirection(string aanwijzing, string gezegd)
    {
        DialogueGate.IsSpeaking = true;
        SapiSpeech.Speak(aanwijzing);
        yield return DialogueAdvance.WaitAfterSpeaking(aanwijzing, 0f);

        ScreenText.Show(gezegd, EstimateSpokenSeconds(gezegd), npcName);
        SapiSpeech.Speak(gezegd, GesprokenNaam);
        yield return HoldDialogueGateAfterSpeaking(gezegd);
    }

    IEnumerator HoldDialogueGateAfterSpeaking(string gezegd)
    {
        DialogueGate.IsSpeaking = true;
        yield return DialogueAdvance.WaitAfterSpeaking(gezegd, 0f);
        yield return NaHetGesprek();
    }

    IEnumerator HoldDialogueGate(float duration)
    {
        DialogueGate.IsSpeaking = true;
        yield return Herhaling.WachtOpOpname(duration, false);
        yield return NaHetGesprek();
    }

    IEnumerator NaHetGesprek()
    {
        DialogueGate.IsSpeaking = false;
        dialogueGateRoutine = null;
        // The flag is set only once the gate has opened again, and before any departure begins.
        GameFlags.Set(setsFlagOnInteract);
        if (departsAfterDialogue)
            yield return StartCoroutine(DepartAndVanish());
    }

    IEnumerator DepartAndVanish()
    {
        // With a player known, the departure is two steps: first one beside
        // the player, on the side the NPC already stands, then the departure
        // point. A footstep is played at each step; the NPC is then removed.
        Vector3 goal = departurePoint;
        Vector3[] steps;
        if (player != null)
        {
            var toGoal = goal - player.position;
            toGoal.y = 0f;
            // When the goal lies within 0.1 units of the player horizontally, there is no usable
            // direction, so the NPC's own forward is used.
            Vector3 awayDir = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : transform.forward;
            // This turns the direction 90 degrees in the horizontal plane. For example, (0,0,1)
            // becomes (1,0,0).
            Vector3 sideways = new Vector3(awayDir.z, 0f, -awayDir.x);
            // The sign keeps the step beside the player on the side the NPC already stands, so the
            // path does not cross the player.
            float sign = Vector3.Dot(transform.position - player.position, sideways) >= 0f ? 1f : -1f;
            steps = new Vector3[] { player.position + sideways * sign * 1.8f, goal };
        }
        else
        {
            steps = new Vector3[] { goal };
        }

        foreach (var step in steps)
        {
            if (departureFootstepClips != null && departureFootstepClips.Length > 0)
                OneShotAudio.PlayAtPoint(departureFootstepClips[Random.Range(0, departureFootstepClips.Length)], step, 1f);
            // The 0.4 s wait happens even with no footstep clips. A two-step departure takes 0.8 s
            // before the object is destroyed.
            yield return new WaitForSeconds(0.4f);
        }

        Debug.Log($"NPC departed: {npcName}");
        Destroy(gameObject);
    }
}
