using System.Collections;
using UnityEngine;

/// <summary>
/// A schmuller who has something the player wants, and in return takes something the
/// player is carrying.
/// </summary>
/// <para>
/// The first visit asks for the item; carrying it makes the trade; once the trade has
/// set its flag, later visits say the after line.
/// </para>
public class ItemTradeNpc : MonoBehaviour, IInteractScene
{
    /// <summary>Named in the default trade line.</summary>
    public string speakerName;

    /// <summary>The item the player has to be carrying, by name. Empty means none.</summary>
    public string wantsItemName;

    /// <summary>What the player is given. Null for a trade with nothing back.</summary>
    public ItemData givesItem;

    /// <summary>Set once the trade has gone through, so the second visit says the other thing.</summary>
    public string setsFlagOnTrade;

    public string askClip;
    public string tradeClip;
    public string afterClip;

    public string askSpoken;
    public string tradeSpoken;
    public string afterSpoken;

    const float PlaceholderClipSeconds = 4f;

    bool running;

    public void Begin() { if (!running) { running = true; StartCoroutine(RunConversation()); } }

    IEnumerator RunConversation()
    {
        GameplayInput.CutscenePlaying = true;

        // Once the flag is set the inventory is not searched, so carrying the item again gets only
        // the after line.
        bool alreadyTradedFlag = !string.IsNullOrEmpty(setsFlagOnTrade) && GameFlags.IsSet(setsFlagOnTrade);
        var carried = alreadyTradedFlag ? null : FindCarried();

        if (carried != null)
        {
            yield return PlayClip(tradeClip,
                string.IsNullOrEmpty(tradeSpoken) ? Taal.Tekst("{0} takes it from you with both hands and does not say anything for a moment.", speakerName) : tradeSpoken);

            // Removed only after the trade line has played.
            PlayerInventory.Remove(carried);

            // A given item with no name counts as nothing given back: the carried item is still
            // taken.
            if (givesItem != null && !string.IsNullOrEmpty(givesItem.name))
            {
                PlayerInventory.Add(CopyOf(givesItem));
                SapiSpeech.Speak(Taal.Tekst("You handed over the {0}. You received a {1}", carried.name, givesItem.name)
                                 + ". " + Taal.Tekst(givesItem.description));
                Debug.Log("Item trade: " + carried.name + " for " + givesItem.name + ".");
                // Long enough for the line to be read over.
                yield return new WaitForSeconds(PlaceholderClipSeconds * 2f);
            }

            // Set whether or not anything was given back.
            GameFlags.Set(setsFlagOnTrade);
        }
        else if (alreadyTradedFlag)
        {
            yield return PlayClip(afterClip, afterSpoken);
        }
        else
        {
            yield return PlayClip(askClip, askSpoken);
        }

        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    /// <summary>
    /// Matches on the exact name and returns the first match. With an empty wantsItemName this is
    /// always null, so the ask line is all that is said until the flag is set.
    /// </summary>
    ItemData FindCarried()
    {
        if (string.IsNullOrEmpty(wantsItemName))
            return null;
        foreach (var it in PlayerInventory.Items)
        {
            if (it != null && it.name == wantsItemName) return it;
        }
        return null;
    }

    /// <summary>
    /// Give the player their own copy rather than a reference into whatever the inventory
    /// prefab holds -- otherwise using one dose empties everyone's vial.
    /// </summary>
    static ItemData CopyOf(ItemData source)
    {
        // Every ItemData field has to be listed here. A field left out arrives at its default.
        return new ItemData
        {
            name = source.name,
            healAmount = source.healAmount,
            curesStatus = source.curesStatus,
            description = source.description,
            category = source.category,
            price = source.price,
            readableText = source.readableText,
        };
    }

    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        var clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out string displayed);
        if (clip != null)
        {
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(clip.length);
            yield break;
        }

        if (SceneDialogue.OpnamesKlinken)
            Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- using a placeholder line.");

        // With no clip and no text, nothing is said and there is no wait.
        if (string.IsNullOrEmpty(displayed))
            yield break;

        SapiSpeech.Speak(displayed);
        int words = displayed.Split(' ').Length;
        // Example: a 21-word line gives 21 / 3.5 + 1 = 7 s. Below 11 words the 4 s floor applies.
        float displayTime = Mathf.Max(PlaceholderClipSeconds, words / 3.5f + 1f);
        yield return DialogueAdvance.WaitAfterSpeaking(displayed, displayTime);
    }
}
