using System.Collections;
using UnityEngine;

/// <summary>
/// In a grotto gallery of Marrowdeep a stand of marrowface splits, and for
/// seven of every twelve seconds the split is open; for the other five it is
/// shut. A creak in the open stand's last second warns of it a beat
/// beforehand, nothing more.
///
/// Going through sideways while it is open leads on at once. Doing it while
/// it is shut clamps: a fixed fraction of the first member's health is taken,
/// floored so that it never kills.
/// </summary>
public class MarrowCleft : MonoBehaviour
{
    public const string OpensFlag = "brinebrute_settled";

    public const string PropName = "The Split in the Marrow Face";
    public const string TunnelMap = "marrowdeep_cleft";
    public const string TunnelSpawn = "from_deep_cut";

    const float OpenSeconds   = 7f;
    const float ShutSeconds   = 5f;
    const float CreakSeconds  = 1f;
    const float ClampFraction = 0.2f;

    public Transform player;

    bool open = true;
    float since;
    bool warned;

    /// <summary>Whether the split stood open when it last changed.</summary>
    public static bool StandsOpen { get; private set; }

    /// <summary>
    /// The cycle only advances outside cutscenes and battles, so the timer pauses during them. One
    /// full cycle is 7 s open plus 5 s shut, 12 s in all.
    /// </summary>
    void Update()
    {
        if (GameplayInput.CutscenePlaying || BattleScreen.InBattle) return;

        since += Time.deltaTime;

        // The creak fires once per open phase, at 6 s (7 minus 1). Every change of state clears
        // warned, so the next open phase creaks again.
        if (open && !warned && since >= OpenSeconds - CreakSeconds)
        {
            warned = true;
            SceneDialogue.Sound("scene_cleft_creak", transform.position, 1f);
        }

        if (open && since >= OpenSeconds)
        {
            // Time past the limit is dropped rather than carried over, so each phase can run up to
            // a frame longer than its length.
            open = false; warned = false; since = 0f;
            StandsOpen = false;
            SceneDialogue.Sound("scene_cleft_shut", transform.position, 1f);
        }
        else if (!open && since >= ShutSeconds)
        {
            open = true;
            warned = false;
            since = 0f;
            StandsOpen = true;
            SceneDialogue.Sound("scene_cleft_open", transform.position, 1f);
        }
    }

    /// <summary>Move prop: walk through it.</summary>
    public void GoThrough()
    {
        if (GameplayInput.CutscenePlaying || BattleScreen.InBattle) return;

        // Only the state at the moment of the press counts. The split can close during the
        // narration without affecting the trip through.
        if (open) { StartCoroutine(Through()); return; }
        Clamped();
    }

    IEnumerator Through()
    {
        // Input is held for the narration and released on both the failed-load path and the
        // success path.
        GameplayInput.CutscenePlaying = true;

        yield return SceneDialogue.NarrateWithoutClip(
            Taal.Tekst("You go through sideways, and the rock is closer to your face than you would like."),
            speaker: null);

        var lader = LevelLoader.Instance;
        if (lader == null || !lader.LoadRoom(TunnelMap, TunnelSpawn))
        {
            Debug.LogWarning($"De spleet kan {TunnelMap} niet vinden.");
            GameplayInput.CutscenePlaying = false;
            yield break;
        }

        GameplayInput.CutscenePlaying = false;
    }

    void Clamped()
    {
        SceneDialogue.Sound("scene_cleft_clamp", transform.position, 1f);

        if (PlayerParty.IsEmpty)
        {
            SapiSpeech.Speak(Taal.Tekst("The rock comes together on you, and you get yourself out of it. There is nobody with you to take the worst of it."));
            return;
        }

        var hurt = PlayerParty.Members[0];
        // Example: with MaxHp 37, 37 × 0.2 = 7.4, which rounds to 7. The Max keeps a very small
        // MaxHp from taking 0.
        int take = Mathf.Max(1, Mathf.RoundToInt(hurt.MaxHp * ClampFraction));

        // Never below one health: the clamp does not kill.
        int allow = Mathf.Max(0, hurt.currentHp - 1);
        // Example: with currentHp 3 and take 7, allow is 2, so 2 is taken and 1 is left. At 1
        // health the clamp takes nothing but still speaks.
        int applied = Mathf.Min(take, allow);
        hurt.currentHp -= applied;

        Debug.Log($"Marrow cleft: clamped, {applied} off {hurt.DisplayName} ({hurt.currentHp}/{hurt.MaxHp}).");
        SapiSpeech.Speak(Taal.Tekst("The rock comes together while you are in it. You get yourself out, and {0} took the worst of it: {1} health, and {2} left. Wait for it to open.",
            hurt.DisplayName, applied, hurt.currentHp));
    }
}
