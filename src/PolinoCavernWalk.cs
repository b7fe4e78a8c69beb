using System.Collections;
using UnityEngine;

// The walk to the cavern: Rival waits, then walks with you to the two guards at the road down, as one recorded beat.
// After that you speak to the guards yourself (a normal, replayable interaction, with the player back in charge).
//
// Flow:
//   1. After a short delay, once nothing else is playing, Rival walks up to you and then with you to the gate.
//   2. Flag "polino_cavern_walk_done" is set; you are free to speak to the guards.
//   3. Once the guards have refused ("polino_guard_refused"), Rival reacts, sets "polino_mayor_hinted" and goes ahead
//      to the mayor's house.
public class PolinoCavernWalk : MonoBehaviour, IInteractScene
{
    public const string WalkDoneFlag = "polino_cavern_walk_done";
    public const string GuardRefusedFlag = "polino_guard_refused";
    public const string MayorHintedFlag = "polino_mayor_hinted";

    public Transform player;
    public AudioClip[] footstepClips;
    public Vector3 cavernGate; // roughly between the two guards

    const int ApproachSteps = 5;
    const float StopDistance = 2.5f;
    const int WalkSteps = 12;
    const float StartDelay = 1.5f;
    bool running;
    bool waitingForGuards;
    // How far the walk stops short of the point between the two guards.
    const float StopShort = 3.5f;

    void Start()
    {
        // MayorHintedFlag marks the last step of this scene, so once it is set the object has
        // nothing left to do and removes itself.
        if (GameFlags.IsSet(MayorHintedFlag)) { Destroy(gameObject); return; }
        if (GameFlags.IsSet(WalkDoneFlag))
        {
            // The walk already happened on a previous visit. He stays put; the guards are what is left to talk to.
            BeginWaitingForGuards();
            return;
        }
        // A fresh visit with WalkDoneFlag unset always starts from the walk, even if the guards'
        // refusal flag is already set. That refusal is dealt with after the walk.
        StartCoroutine(OpenWhenTheStreetIsQuiet());
    }

    System.Collections.IEnumerator OpenWhenTheStreetIsQuiet()
    {
        yield return new WaitForSeconds(StartDelay);
        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) yield return null;
        // Set before RunWalk starts, so a press on Rival during the wait-free gap or the walk
        // falls through Begin's guard.
        running = true;
        StartCoroutine(RunWalk());
    }

    System.Collections.IEnumerator RunWalk()
    {
        // Every path that sets this must clear it again. If the object is destroyed mid-scene,
        // OnDestroy does it while running is true.
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Polino cavern walk started.");

        yield return ScriptedWalk.ToPerson(transform, player, ApproachSteps, StopDistance, footstepClips);

        yield return SceneDialogue.Play(
            "rival_polino_caverns",
            "Took you long enough. Listen -- the road on from here does not go over the mountain. It goes under it. Polino Caverns. And the whole street is saying that nobody is getting in. Guards, apparently. On a cave. I want to see that for myself, and I would rather not stand there on my own. Come on.",
            transform.position,
            RivalProgress.SpokenName,
            0f,
            Taal.Tekst("{0} has been waiting for you.", RivalProgress.SpokenName));
        yield return SceneDialogue.NarrateWithoutClip("You walk down towards the cavern mouth together.");

        // Walk towards the gate, but stop StopShort before it (measured along the line from the player), so the two
        // of you end up facing the guards rather than standing on top of them.
        Vector3 mid = cavernGate;
        // The offset is flattened to the ground plane, so height differences do not shorten the
        // stop. Example: gate 10 units away puts the target 6.5 along the line.
        Vector3 offset = cavernGate - player.position; offset.y = 0f;
        // Within StopShort, for example 2 units away, normalizing would overshoot back past the
        // player, so the target stays at the gate itself.
        if (offset.magnitude > StopShort) mid = cavernGate - offset.normalized * StopShort;
        yield return ScriptedWalk.Together(player, transform, mid, WalkSteps, footstepClips, footstepClips);

        if (GameFlags.IsSet(GuardRefusedFlag))
        {
            // The player already heard the guards' "no" before the walk; clear it so the refusal is heard again
            // with Rival present.
            Debug.Log("Guard refusal from before the walk cleared -- he answers the asking, not the fact.");
            // This must happen before BeginWaitingForGuards. Otherwise the old refusal would start
            // AnswerTheGuards at once, without a new conversation.
            GameFlags.Clear(GuardRefusedFlag);
        }
        // Set before the closing narration, so a later visit skips the walk even if this coroutine
        // stops partway through that line.
        GameFlags.Set(WalkDoneFlag);
        yield return SceneDialogue.NarrateWithoutClip("Two guards are standing across the way down. Speak to one of them.");

        GameplayInput.CutscenePlaying = false;
        // Cleared before BeginWaitingForGuards, because OnFlagsChanged ignores every change while
        // running is true.
        running = false;

        BeginWaitingForGuards();
    }

    // Pressing A on Rival himself is still a valid way to ask what to do next after the walk already happened.
    public void Begin()
    {
        if (running) return;
        SapiSpeech.Speak(GameFlags.IsSet(GuardRefusedFlag)
            ? Taal.Tekst("{0} is already thinking about something else.", RivalProgress.SpokenName)
            : Taal.Tekst("{0} nods towards the two guards. Ask them, he says. It is their door.", RivalProgress.SpokenName));
    }

    void BeginWaitingForGuards()
    {
        // Both Start and RunWalk can call this, so the guard keeps the Changed handler from being
        // added twice.
        if (waitingForGuards) return;
        waitingForGuards = true;
        // The refusal can already be set on a revisit after the walk. No further flag change would
        // come then, so the answer starts directly.
        if (GameFlags.IsSet(GuardRefusedFlag))
        {
            StartCoroutine(AnswerTheGuards());
            return;
        }
        GameFlags.Changed += OnFlagsChanged;
    }

    void OnFlagsChanged()
    {
        if (!GameFlags.IsSet(GuardRefusedFlag) || running) return;
        // Unsubscribed before starting, so later flag changes cannot start a second answer.
        GameFlags.Changed -= OnFlagsChanged;
        StartCoroutine(AnswerTheGuards());
    }

    // The player got the guards' refusal. Rival reacts to it and points the player at the mayor's house.
    System.Collections.IEnumerator AnswerTheGuards()
    {
        running = true;
        yield return null; // let the guard's own dialogue close whichever frame the flag landed on first
        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) yield return null;
        // Never cut someone off mid-sentence.
        yield return new WaitForSeconds(0.75f);

        GameplayInput.CutscenePlaying = true;
        yield return SceneDialogue.Play(
            "rival_polino_mayor",
            "Hm. Did you hear that? Not the road is unsafe. Not there was a fall. The mayor's word. A mountain town does not close its own way down and then refuse to say why. Whoever wants that hole shut is not from around here. Right. The mayor's house. Meet me there.",
            transform.position,
            RivalProgress.SpokenName,
            0f,
            Taal.Tekst("{0} is quiet for a moment.", RivalProgress.SpokenName));
        // Set before he walks off, so a destroy during the walk still makes Start remove him on
        // the next visit.
        GameFlags.Set(MayorHintedFlag);
        yield return ScriptedWalk.InPlace(transform, 4, footstepClips);

        GameplayInput.CutscenePlaying = false;
        running = false;
        Debug.Log("Rival has gone ahead to the mayor's house.");
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Removing a handler that was never added is a no-op for C# events, so this is fine on
        // every path.
        GameFlags.Changed -= OnFlagsChanged;
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
