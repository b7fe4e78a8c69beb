/*
 * Runs one shop visit as a cutscene: an optional first-visit greeting, an intro that can change on
 * return visits, the shop menu, then a farewell. OpenShop starts RunVisit only when no visit is
 * running, and a per-shop game flag derived from shopName records that the player has been here.
 * PlayClip plays each line from a recorded clip with a subtitle, or speaks it through SapiSpeech
 * when no clip is found.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShopkeeperNpc : MonoBehaviour
{
    public string shopName = "the market";
    public string traderName = "the trader";
    public ItemData[] stock;
    public string introClip, farewellClip;
    public string introLine, farewellLine;
    // Heard instead of `introLine` on later visits. Optional: left blank, the first intro is
    // used again.
    public string introAgainClip, introAgainLine;
    // Played on the first visit only. Later visits go straight to business.
    public string greetingClip, greetingLine;

    /// <summary>
    /// Handed to WaitAfterSpeaking for lines with no recorded clip.
    /// </summary>
    const float PlaceholderClipSeconds = 4f;

    bool running;

    /// <summary>
    /// Example: shopName "the market" gives "shop_visited_the_market"; spaces become underscores
    /// and case is lowered.
    /// </summary>
    string BezochtVlag { get { return "shop_visited_" + (shopName ?? "").ToLowerInvariant().Replace(" ", "_"); } }

    public void OpenShop()
    {
        if (running) return;
        running = true;
        StartCoroutine(RunVisit());
    }

    IEnumerator RunVisit()
    {
        // The intro is the line that changes between visits; the counter and the farewell stay.
        GameplayInput.CutscenePlaying = true;
        bool again = GameFlags.IsSet(BezochtVlag);
        // The return-visit intro is used only when one of its clip or line is filled in; otherwise
        // the first intro plays again.
        bool useAgain = again && (!string.IsNullOrEmpty(introAgainClip) || !string.IsNullOrEmpty(introAgainLine));
        string introClipName = useAgain ? introAgainClip : introClip;
        string introSub = useAgain ? introAgainLine : introLine;
        string introText = string.IsNullOrEmpty(introSub)
            ? Taal.Tekst("{0} welcomes you to the stall and asks what you need.", traderName) : introSub;

        // Proposed only the first time.
        if (!again && (string.IsNullOrEmpty(greetingLine) || ZegtIetsAnders(greetingLine, introSub)))
        {
            // Plays the greeting unless SceneDialogue.AanloopOverslaan returns true for this
            // greeting and intro pair.
            if (!string.IsNullOrEmpty(greetingClip) || !string.IsNullOrEmpty(greetingLine))
                if (!SceneDialogue.AanloopOverslaan(greetingClip, greetingLine, introClipName, introText))
                    yield return PlayClip(greetingClip, greetingLine);
        }

        yield return PlayClip(introClipName, introText);
        // Set after the intro, so a visit cut off during the greeting or intro still counts as the
        // first next time.
        GameFlags.Set(BezochtVlag);
        bool finished = false;
        // The close callback sets finished, which is what lets the coroutine reach the farewell.
        ShopMenu.Open(shopName, stock, () => finished = true);
        while (!finished) yield return null;

        yield return PlayClip(farewellClip, string.IsNullOrEmpty(farewellLine) ? Taal.Tekst("{0} thanks you and wishes you well on the road.", traderName) : farewellLine);
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    static bool ZegtIetsAnders(string a, string b)
    {
        return TrainerBattleNpc.ZegtIetsAnders(a, b);
    }

    // A missing clip falls back to the placeholder line, and the subtitle names who is speaking.
    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        string gesproken;
        // Kies returns the clip, or null, and fills gesproken with the text to show or speak.
        var clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out gesproken);
        if (clip != null)
        {
            ScreenText.Show(gesproken, clip.length, SpokenName.Of(transform, traderName));
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(clip.length);
        }
        else
        {
            if (SceneDialogue.OpnamesKlinken) Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- using a placeholder line.");
            SapiSpeech.Speak(gesproken, SpokenName.Of(transform, traderName)); yield return DialogueAdvance.WaitAfterSpeaking(gesproken, PlaceholderClipSeconds);
        }
    }

    /// <summary>
    /// The coroutine dies with the object, so the input lock is released here if a visit was in
    /// progress.
    /// </summary>
    void OnDestroy() { if (running) GameplayInput.CutscenePlaying = false; }
}
