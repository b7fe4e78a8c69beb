using System.Collections;
using UnityEngine;

/// <summary>
/// A doorway that loads a named map. Walking into it or interacting with it crosses; story
/// flags, the tournament, a licence or a four-digit code can refuse the crossing, and each
/// refusal is spoken.
/// </summary>
public class Door : MonoBehaviour, IInteractable
{
    [Tooltip("Spoken when this doorway is crossed, before the next room's own place name. Leave empty to use the generic crossing line.")]
    public string crossingLine;

    [Tooltip("Name of the next room file in Resources/Maps, without .map")]
    public string targetMap;

    [Tooltip("Name of a SpawnPoint in the target room to stand at. Empty means the room's default spawn.")]
    public string targetSpawnPoint;

    public AudioClip openClip;

    [Tooltip("Story flag that must already be set before crossing, e.g. pine_road_clear.")]
    public string requiresFlag;

    [Tooltip("Story flag that, once set, permanently refuses passage through this doorway.")]
    public string blockedIfFlag;

    [Tooltip("Refuses while the Championship draw runs, and names it when asked.")]
    public bool blockedWhileTournament = false;

    [Tooltip("What the player is told when this doorway refuses. Leave empty to use the generic blocked line.")]
    public string blockedLine;

    [Tooltip("Who reads blockedLine aloud, exactly as they read their own lines. Leave empty to have the screen reader read it.")]
    public string blockedVoice;

    [Tooltip("Spoken once when requiresFlag is not yet set and the player first tries to go through. Leave empty to say nothing.")]
    public string lockedLine;

    [Tooltip("Who reads lockedLine aloud when a flag-locked Door refuses. Leave empty to have the screen reader read it.")]
    public string lockedVoice;

    [Tooltip("Story flag SET the first time this doorway is tried and found locked.")]
    public string lockedSetsFlag;

    [Tooltip("Four-digit combination this doorway asks for; its last digit names the cavern section. Leave empty for no code.")]
    public string requiresCode;

    [Tooltip("Story flag set by the right combination; once set, lets the player through without it.")]
    public string codeOpensFlag;

    [Tooltip("Denies passage until License.IsUnlocked is true, and refuses with the licence message.")]
    public bool requiresLicense = false;

    [Tooltip("Spoken WHEN REFUSING, after which the wall line itself is spoken. See licenseLine.")]
    public string licenseVoice;

    [Tooltip("Overrides the wall line entirely. Left empty, the generic licence line is used.")]
    [TextArea]
    public string licenseLine;

    private bool triggered;
    private bool lockedMessageGiven;

    /// <summary>
    /// How many times a door that could not load its room has said so this session.
    /// </summary>
    public static int RefusalsSpoken { get; private set; }

    /// <summary>
    /// Whether this door's refusal line is currently being spoken.
    /// </summary>
    public bool ShutLineSounding { get; private set; }

    /// <summary>How many refusals have begun speaking at this door. Monotonic.</summary>
    public int ShutLinesSaid { get; private set; }
    private bool asking;
    private Coroutine shutRoutine;

    /// <summary>
    /// A door answers Enter. A refusal already sounding is stopped only once its condition has
    /// lifted; while the door still refuses, asking again does nothing.
    /// </summary>
    public void Interact()
    {
        // Asking again while the refusal still applies does not cut the line short.
        if (ShutLineSounding)
        {
            if (WeigertNog()) return;
            StopShutLine();
        }
        // Clearing these makes every Enter speak the refusal again and reopen the code dial.
        asking = false;
        lockedMessageGiven = false;
        CrossThreshold();
    }

    private void OnTriggerStay(Collider other)
    {
        // Runs on every physics step the player stays inside. lockedMessageGiven and asking keep
        // that to one line or one dial per visit.
        if (other.GetComponent<CharacterController>() != null)
            CrossThreshold();
    }

    // Walk away from the doorway before it counts again - this script is also on doors
    // that return to a previous room, and those must still work on the way back.
    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponent<CharacterController>() != null)
        {
            lockedMessageGiven = false;
            asking = false;
        }
    }

    private void CrossThreshold()
    {
        // Set once a load has been started and never cleared, so each door object crosses once.
        if (triggered) return;
        // A wall, not a gate: refused every time, with a line each time asked.
        bool walled = !string.IsNullOrEmpty(blockedIfFlag) && GameFlags.IsSet(blockedIfFlag);
        bool tournament = blockedWhileTournament && Championship.Running;
        // The checks run in order: wall and tournament, required flag, licence, code, then the
        // arrival guard. A player dropped onto a refusing door therefore still hears why.
        if (walled || tournament)
        {
            if (!lockedMessageGiven && !ShutLineSounding)
            {
                // Set before speaking, so the next physics step does not start a second line.
                lockedMessageGiven = true;
                // A door's own lines come first; the draw's reason only when it has none.
                string line = !string.IsNullOrEmpty(blockedLine)
                    ? Taal.Tekst(blockedLine)
                    : !string.IsNullOrEmpty(lockedLine) ? Taal.Tekst(lockedLine)
                    : tournament ? Taal.Tekst("Not while you are in the draw.")
                    : Taal.Tekst("There is no way through here any more.");
                SayShut(blockedVoice, line);
            }
            return;
        }

        if (!string.IsNullOrEmpty(requiresFlag) && !GameFlags.IsSet(requiresFlag))
        {
            if (!lockedMessageGiven && !ShutLineSounding)
            {
                lockedMessageGiven = true;
                string line = Taal.Tekst(string.IsNullOrEmpty(lockedLine) ? "This door is locked." : lockedLine);
                SayShut(lockedVoice, line);
            }

            // The try itself, recorded.
            if (!string.IsNullOrEmpty(lockedSetsFlag) && !GameFlags.IsSet(lockedSetsFlag))
            {
                GameFlags.Set(lockedSetsFlag);
                Debug.Log("Locked door " + name + " set '" + lockedSetsFlag + "'.");
            }
            return;
        }

        if (requiresLicense && !License.IsUnlocked)
        {
            if (!lockedMessageGiven && !ShutLineSounding)
            {
                lockedMessageGiven = true;
                SayShut(licenseVoice, WallLine());
            }
            return;
        }

        // polino_caverns_done opens every code door.
        if (!string.IsNullOrEmpty(requiresCode) && !CodeAlreadyAccepted())
        {
            AskForCode();
            return;
        }

        // A room just loaded could have dropped the player onto this very door; arriving must
        // not count as crossing.
        if (Time.time < LevelLoader.SuppressDoorTriggersUntil) return;

        triggered = true;
        if (openClip != null) OneShotAudio.PlayFlat(openClip, 1f, OneShotAudio.AudioCategory.Ambient);
        // A missing loader counts the same as a failed load.
        bool crossed = LevelLoader.Instance != null
            && LevelLoader.Instance.LoadRoom(targetMap, targetSpawnPoint);

        // A door that cannot load must not leave the player with no idea why nothing happened.
        if (!crossed)
        {
            Debug.LogError("Door: '" + name + "' wijst naar '" + targetMap + "' en die kamer laadt niet. De speler blijft staan.");
            SapiSpeech.Speak(Taal.Tekst("The door does not give."));
            // Counts load failures only, not refusals.
            RefusalsSpoken++;
            return;
        }

        // The destination's own place name, after the crossing line.
        string own = LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomDisplayName : null;
        string walking = Taal.Tekst(string.IsNullOrEmpty(crossingLine) ? "You went through the door." : crossingLine);
        SapiSpeech.Speak(string.IsNullOrEmpty(own) ? walking : walking + " " + Taal.Tekst(own) + ".");
    }

    /// <summary>
    /// Speaks a refusal, voiced or through the screen reader.
    /// </summary>
    void SayShut(string voice, string spoken)
    {
        // Only the latest routine is kept, for StopShutLine to stop.
        shutRoutine = StartCoroutine(SayShutRoutine(voice, spoken));
    }

    /// <summary>
    /// The door still refuses: blocking flag, tournament, required flag or licence.
    /// </summary>
    public bool Weigert { get { return WeigertNog(); } }

    /// <summary>
    /// The code gate is not checked here, so a door held only by its code does not count as
    /// refusing.
    /// </summary>
    bool WeigertNog()
    {
        if (!string.IsNullOrEmpty(blockedIfFlag) && GameFlags.IsSet(blockedIfFlag)) return true;
        if (blockedWhileTournament && Championship.Running) return true;
        if (!string.IsNullOrEmpty(requiresFlag) && !GameFlags.IsSet(requiresFlag)) return true;
        return requiresLicense && !License.IsUnlocked;
    }

    void StopShutLine()
    {
        // ShutLineSounding and DialogueGate.IsSpeaking are cleared here directly rather than left
        // to the stopped routine.
        if (shutRoutine != null) StopCoroutine(shutRoutine);
        shutRoutine = null;
        ShutLineSounding = false;
        DialogueGate.IsSpeaking = false;
    }

    IEnumerator SayShutRoutine(string voice, string spoken)
    {
        ShutLineSounding = true;
        // Counted when the line begins, whether or not it is stopped.
        ShutLinesSaid++;
        try
        {
            if (string.IsNullOrEmpty(voice))
            {
                SapiSpeech.Speak(spoken);
                yield return DialogueAdvance.WaitAfterSpeaking(spoken);
            }
            else
            {
                yield return SceneDialogue.Play(voice, spoken, transform.position);
            }
        }
        finally
        {
            // Clearing this lets the next try at the door speak a refusal again.
            ShutLineSounding = false;
        }
    }
    /// <summary>
    /// The refusal line for a licence-gated door: where to buy the licence, and that nothing
    /// behind the player is at risk.
    /// </summary>
    string WallLine()
    {
        // The override is returned as typed and is not passed through Taal.Tekst.
        if (!string.IsNullOrEmpty(licenseLine)) return licenseLine;

        return Taal.Tekst("This is where the road stops for now. " +
               "Everything behind you stays yours: every Whisp you caught, every place you have walked, every stamp you earned. " +
               "What lies ahead is the rest of the story, and that comes with a license. " +
               "You can buy one at whispstore dot example, slash pulsebound. " +
               "The key arrives by email, and it goes into the License entry in your pause menu. " +
               "Nothing here will have moved when you come back.");
    }

    /// <summary>Whether the code was already accepted, for this door or for the whole caverns.</summary>
    bool CodeAlreadyAccepted()
    {
        return GameFlags.IsSet("polino_caverns_done")
            || (!string.IsNullOrEmpty(codeOpensFlag) && GameFlags.IsSet(codeOpensFlag));
    }

    /// <summary>The cavern section a doorway asks for, read off the last digit of its code; 0 when there is none.</summary>
    int SectionFromCode()
    {
        if (requiresCode != null && requiresCode.Length > 0)
        {
            // Example: "4213" asks for section 3. A code ending in 0 or a non-digit gives 0.
            char last = requiresCode[requiresCode.Length - 1];
            if (last >= '1' && last <= '9') return last - '0';
        }
        return 0;
    }

    /// <summary>The code gate, spoken.</summary>
    void AskForCode()
    {
        // Only one dial at a time, and none over an open menu or while gameplay input is blocked.
        if (asking || AccessibleMenu.IsOpen || GameplayInput.Blocked) return;
        asking = true;
        int section = SectionFromCode();
        NameEntry.Open(Taal.Tekst("A dial of four digits is set into this door. Type the four digits, then press Enter."), typed =>
        {
            asking = false;
            string expected = CavernRun.CodeFor(section);
            // An empty expected code never matches.
            if (!string.IsNullOrEmpty(expected) && typed == expected)
            {
                GameFlags.Set(codeOpensFlag);
                Debug.Log("Cavern door " + section + " opened with the right combination.");
                // Section 3 or higher also marks the whole cavern run finished.
                if (section >= 3) CavernRun.MarkFinished();
                SapiSpeech.Speak(Taal.Tekst("The dial turns, and the door draws back."));
                // Runs the checks again; the code gate now passes through codeOpensFlag.
                CrossThreshold();
            }
            else
            {
                // Left true so that standing in the trigger does not reopen the dial. Interact or
                // walking out clears it.
                asking = true;
                Debug.Log("Cavern door " + section + ": wrong combination entered.");
                SapiSpeech.Speak(Taal.Tekst("Nothing moves. Those are not the right four digits. Interact with the door to try again."));
            }
        }, 4, false, "name");
    }
}
