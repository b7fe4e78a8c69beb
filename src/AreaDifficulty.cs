using UnityEngine;

/// <summary>
/// Warns the player when a room they have just entered holds wild Whisps that are
/// much stronger than their party. Each area is announced only once. The
/// remembered areas are cleared when the party's level falls below its level
/// at the last warning.
/// </summary>
public static class AreaDifficulty
{
    /// <summary>How far the area's average level must be above the party's
    /// average level before a warning is given.</summary>
    public const float CautionGap = 5f;
    /// <summary>
    /// The comparison works the same as CautionGap. An area at 20 against a party at 9 is a gap of
    /// 11, so Danger.
    /// </summary>
    public const float DangerGap = 10f;
    public enum Verdict { Fine, Caution, Danger }

    /// <summary>The average wild level of the Whisps in a room. Returns zero when
    /// the room has no wild Whisps.</summary>
    public static float AreaLevel(RoomData data)
    {
        if (data == null || data.whisps == null || data.whisps.Length == 0) return 0f;
        int sum = 0, count = 0;
        foreach (WhispData whisp in data.whisps)
        {
            // Null entries and levels of zero or below are left out of both the sum and the count:
            // levels 12, 0 and 18 average 15.
            if (whisp == null || whisp.wildLevel <= 0) continue;
            sum += whisp.wildLevel;
            count++;
        }
        return count > 0 ? (float)sum / count : 0f;
    }

    /// <summary>The party's average level. Returns zero when the party is
    /// empty.</summary>
    public static float PartyLevel()
    {
        // This guards the division below. Levels 10, 11 and 13 average about 11.3.
        if (PlayerParty.IsEmpty) return 0f;
        int totalLevel = 0;
        foreach (WhispInstance whisp in PlayerParty.Members) totalLevel += whisp.level;
        return (float)totalLevel / PlayerParty.Members.Count;
    }

    /// <summary>Compare an area's level with the party's level. A gap of
    /// CautionGap or more gives Caution, and a gap of DangerGap or more gives
    /// Danger.</summary>
    public static Verdict Judge(float areaLevel, float partyLevel)
    {
        // A zero level on either side means there is no data, so there is no warning. Area 15
        // against party 9 is a gap of 6, Caution. A gap of exactly 5 is already Caution.
        if (areaLevel <= 0 || partyLevel <= 0) return Verdict.Fine;
        float gap = areaLevel - partyLevel;
        if (gap >= DangerGap) return Verdict.Danger;
        if (gap >= CautionGap) return Verdict.Caution;
        return Verdict.Fine;
    }

    // Areas already warned about.
    private static readonly System.Collections.Generic.HashSet<string> alreadySaid =
        new System.Collections.Generic.HashSet<string>();

    // The party's level at the moment of the last warning.
    private static float partyLevelWhenLastSaid;

    /// <summary>Forget which areas have been warned about, so that every area
    /// is warned about again.</summary>
    public static void Forget()
    {
        alreadySaid.Clear();
        // With the baseline at zero, the drop test cannot clear anything until the next warning
        // sets it again.
        partyLevelWhenLastSaid = 0f;
    }

    /// <summary>Compare a freshly loaded room against the party. When the area is
    /// too strong and has not been warned about yet, speak a warning. host runs
    /// the coroutine that waits for a quiet moment before speaking.</summary>
    public static void OnRoomLoaded(RoomData data, MonoBehaviour host)
    {
        if (data == null || host == null) return;
        // While warnings are off nothing is recorded, so these areas are still warned about once
        // warnings are turned on.
        if (!AudioSettings.AreaWarnings) return;

        float area = AreaLevel(data);
        float party = PartyLevel();
        Verdict verdict = Judge(area, party);
        // A Fine room neither enters the set nor moves the baseline.
        if (verdict == Verdict.Fine) return;

        // The party is weaker than at the last warning: forget the areas already
        // warned about, so that they are warned about again.
        if (party < partyLevelWhenLastSaid - 0.01f)
        {
            alreadySaid.Clear();
        }

        if (!alreadySaid.Add(data.id)) return; // said about this one already
        // The baseline moves only when a warning is actually given.
        partyLevelWhenLastSaid = party;

        Debug.Log("Area difficulty: " + data.id + " averages " + area.ToString("0.0")
            + " against a party of " + party.ToString("0.0") + " -- " + verdict + ".");

        // Each warning gets its own coroutine. It ends if host is destroyed or deactivated.
        host.StartCoroutine(Speak(verdict));
    }

    public const string CautionClip = "warn_area_caution";
    public const string DangerClip  = "warn_area_danger";

    /// <summary>Wait for up to twenty seconds while dialogue, a guide or a battle
    /// is playing, then play the recorded warning. If there is no recording,
    /// the written line is spoken instead.</summary>
    private static System.Collections.IEnumerator Speak(Verdict verdict)
    {
        // Waiting is counted with Time.deltaTime, so time with Time.timeScale at zero does not
        // count toward the twenty seconds. After twenty seconds the warning plays even if the wait
        // conditions still hold.
        float waited = 0f;
        while ((DialogueGate.IsSpeaking || GameplayInput.GuidePlaying || BattleScreen.InBattle)
               && waited < 20f)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        string clip = verdict == Verdict.Danger ? DangerClip : CautionClip;
        const string cautionLine =
            "A word from the Book of Whispers. The Whisps out here are stronger "
            + "than the ones you are carrying. Not by a great deal, but enough "
            + "that you will feel it. Keep your wits about you, and do not let a "
            + "fight run longer than it has to.";
        const string dangerLine =
            "Stop a moment. This is the Book of Whispers. Whatever lives out here "
            + "is far beyond what your team can handle, and I would rather you did "
            + "not find that out the hard way. Go back, train where you were, and "
            + "come to this place when you are ready for it. It will still be "
            + "here.";
        string fallback = verdict == Verdict.Danger ? dangerLine : cautionLine;
        string played;
        // When no clip comes back, played holds the text that is spoken below.
        AudioClip voiced = SceneDialogue.Kies(clip, "Dialogue", fallback, out played);
        if (voiced != null)
        {
            OneShotAudio.PlayFlat(voiced, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(voiced.length, false);
        }
        else
        {
            if (SceneDialogue.OpnamesKlinken)
                Debug.Log("No '" + clip + "' clip in Resources/Dialogue -- speaking the written line.");
            SapiSpeech.Speak(played);
        }
    }
}
