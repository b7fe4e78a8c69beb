/*
 * Runs a one-time scripted rival battle on a route. Once the player has walked a set distance from
 * where they stood at Start, a capsule named NPC_Rival walks up, issues a challenge and starts a
 * battle through BattleScreen. When the battle's callback fires, the aftermath plays a win or loss
 * line, pays credits only on a win, heals the party, hands over Vessels and a Healing Vial,
 * removes the rival and sets BeatenFlag, so Start disables the component on later loads.
 * GameplayInput.CutscenePlaying is held through the scripted parts. It is released at the end, on
 * an early skip, or in OnDestroy if the encounter is cut short.
 */
using System.Collections;
using UnityEngine;

public class RivalRouteEncounter : MonoBehaviour
{
    public const string BeatenFlag = "rival_route_battle_done";
    public const int VesselsGiven = 5;
    public const int RivalWhispLevel = 5;
    public const int PrizeCredits = 200;
    /// <summary>
    /// Compared against distance on the ground plane only; see Update.
    /// </summary>
    const float TriggerDistance = 6f;
    /// <summary>
    /// Used as the step count for the walk and to place the rival: 5 * 2 puts it 10 units behind
    /// the player.
    /// </summary>
    const int ApproachSteps = 5;
    const float StopDistance = 2.5f;
    /// <summary>
    /// Wait after a line spoken by speech instead of a clip, and after the credit and item
    /// announcements.
    /// </summary>
    const float PlaceholderClipSeconds = 4f;

    public LevelLoader levelLoader;
    public Transform player;
    public AudioClip[] footstepClips;

    Vector3 startPosition;
    GameObject rivalObject;
    /// <summary>
    /// Set once and never reset, so Update starts the encounter at most once per component
    /// lifetime; OnDestroy also reads it.
    /// </summary>
    bool triggered;

    void Start()
    {
        // The trigger distance is measured from this point; with no player, Update returns before
        // using it.
        startPosition = player != null ? player.position : Vector3.zero;

        if (GameFlags.IsSet(BeatenFlag))
        {
            // A disabled component gets no Update calls, so a beaten encounter never starts again.
            enabled = false;
        }
    }

    void Update()
    {
        // Holds off while input is blocked or the travel guide is busy, so the encounter never
        // starts in the middle of those.
        if (triggered || player == null || GameplayInput.Blocked || TravelGuide.Busy)
        {
            return;
        }

        Vector3 travelled = player.position - startPosition;
        // Dropping height keeps slopes and stairs from counting: moving 4 on x and 5 on z gives
        // about 6.4 and triggers, while 3 and 4 gives 5 and does not.
        travelled.y = 0f;

        if (travelled.magnitude >= TriggerDistance)
        {
            triggered = true;
            StartCoroutine(RunEncounter());
        }
    }

    IEnumerator RunEncounter()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Rival route encounter started.");

        // Places the rival behind the player's facing; the height is then taken from the player.
        Vector3 spawn = player.position - player.forward * ApproachSteps * 2f;
        rivalObject = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        rivalObject.name = "NPC_Rival";
        rivalObject.transform.position = new Vector3(spawn.x, player.position.y, spawn.z);

        // Waits until the rival has reached StopDistance from the player.
        yield return ScriptedWalk.ToPerson(rivalObject.transform, player, ApproachSteps, StopDistance, footstepClips);

        yield return PlayClip("rival_route_challenge", Taal.Tekst("Hey, wait up. I wanted to allow you your first taste of a Whisp battle, but my uncle doesn't like it when these kind of events are fought out inside his laboratory. So what do you say? I challenge you."));

        yield return RunBattle();
    }

    IEnumerator RunBattle()
    {
        // The battle gets its own list built from the current party.
        var party = new System.Collections.Generic.List<WhispInstance>(PlayerParty.Members);
        // Falls back to Guppunch when no rival starter name has been recorded.
        WhispInstance rivalWhisp = WhispInstance.Create(
            string.IsNullOrEmpty(RivalProgress.StarterName) ? "Guppunch" : RivalProgress.StarterName,
            RivalWhispLevel);

        // This exit releases the cutscene lock without setting BeatenFlag, so a later load can try
        // again.
        if (party.Count == 0 || rivalWhisp == null)
        {
            Debug.LogWarning("Rival encounter skipped: no Whisps available to battle with.");
            GameplayInput.CutscenePlaying = false;
            yield break;
        }

        bool finished = false;
        bool playerWon = false;

        // The tutorial is set before Begin so the battle picks it up.
        BattleScreen.NextTutorial = BattleTutorial.ForFirstRivalBattle();

        BattleScreen.Begin(
            party,
            new System.Collections.Generic.List<WhispInstance> { rivalWhisp },
            RivalProgress.SpokenName,
            Taal.Tekst("{0} sent out {1}!", RivalProgress.SpokenName, rivalWhisp.DisplayName),
            won =>
            {
                // Filled in by BattleScreen's callback; the loop below polls finished.
                playerWon = won;
                finished = true;
            },
            false);

        // Wait for the battle to finish.
        while (!finished)
        {
            // Checks once per frame until the callback has run.
            yield return null;
        }

        yield return RunAftermath(playerWon);
    }

    IEnumerator RunAftermath(bool playerWon)
    {
        // Set again before the aftermath, whatever state the battle left it in.
        GameplayInput.CutscenePlaying = true;
        yield return new WaitForSeconds(0.5f);

        if (playerWon)
        {
            yield return PlayClip("rival_route_win", Taal.Tekst("Hmm. Well done, I suppose. I really thought I had you there. Clearly, I will need some additional training. But don't congratulate yourself too well, though. This won't be the first battle against you. I will start training now."));
        }
        else
        {
            yield return PlayClip("rival_route_lose", Taal.Tekst("Ha ha ha. Got you there. That's how it is supposed to be done. Oh, well, don't look so down in the mouth. Everyone loses sooner or later, so the sooner you get accustomed to it, the better. You did put up a fight, though."));
        }

        if (playerWon)
        {
            // Only a win pays; the heal and the gifts below follow either way.
            PlayerWallet.Earn(PrizeCredits);
            SapiSpeech.Speak(Taal.Tekst("You collected {0} credits for winning. You are now carrying {1}.", PrizeCredits, PlayerWallet.Credits));
            Debug.Log($"Rival paid out {PrizeCredits} credits.");
            yield return new WaitForSeconds(PlaceholderClipSeconds);
        }

        PlayerParty.HealAll();
        SapiSpeech.Speak(Taal.Tekst("{0} healed your party. Every Whisp is back to full health.", RivalProgress.SpokenName));
        Debug.Log("Rival healed the player's party.");
        yield return new WaitForSeconds(3f);

        yield return PlayClip(
            "rival_route_vessels",
            Taal.Tekst("Anyway, I did just heal up your Whisp and I have a little something for you. Here, take these five Vessels. Those are used to capture any wild Whisp. Lower a wild Whisp's health and throw a Vessel at it. If you are lucky, it will remain inside and increases your collection."));

        // Each Vessel goes in as its own ItemData entry.
        for (int i = 0; i < VesselsGiven; i++)
        {
            PlayerInventory.Add(new ItemData
            {
                name = "Vessel",
                category = "Vessels",
                description = Taal.Tekst("Throw it at a weakened Whisp to try to catch it.")
            });
        }

        PlayerInventory.Add(new ItemData
        {
            name = "Healing Vial",
            category = "Items",
            description = "Heals 25 HP of a Whisp.",
            healAmount = 25,
            price = 300
        });

        SapiSpeech.Speak(Taal.Tekst("You received {0} Vessels and a Healing Vial.", VesselsGiven));
        Debug.Log($"Player received {VesselsGiven} Vessels and a Healing Vial.");
        yield return new WaitForSeconds(PlaceholderClipSeconds);

        yield return PlayClip("rival_route_farewell", Taal.Tekst("Be careful. See you later."));

        if (rivalObject != null)
        {
            Destroy(rivalObject);
        }

        // Set only after every gift has been handed over; from then on, Start disables this
        // component.
        GameFlags.Set(BeatenFlag);
        Debug.Log("Rival route encounter finished. Player won: " + playerWon);

        // Offers the follow-up only when a RouteTutorialTrainer exists and is active.
        if (FindObjectOfType<RouteTutorialTrainer>() is RouteTutorialTrainer trainer
            && trainer.gameObject.activeInHierarchy)
        {
            yield return trainer.Offer();
        }

        // Hand movement back, unless a battle has already taken it over.
        if (!BattleScreen.InBattle)
        {
            GameplayInput.CutscenePlaying = false;
        }
    }

    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        string expected;
        // Returns the clip or null, and gives back the text to speak when there is no clip.
        AudioClip clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out expected);

        if (clip != null)
        {
            // Sounds from the rival if it still exists, otherwise from this object.
            OneShotAudio.PlayAtPoint(clip, rivalObject != null ? rivalObject.transform.position : transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            yield return Herhaling.WachtOpOpname(clip.length, false);
        }
        else
        {
            // Logs the missing clip only when recordings are meant to be heard.
            if (SceneDialogue.OpnamesKlinken)
            {
                Debug.Log($"No '{clipName}' clip in Resources/Dialogue -- using a placeholder line.");
            }

            SapiSpeech.Speak(expected);
            yield return DialogueAdvance.WaitAfterSpeaking(expected, PlaceholderClipSeconds);
        }
    }

    void OnDestroy()
    {
        // Releases the lock if the encounter began but never reached BeatenFlag, as when the scene
        // unloads mid-scene.
        if (triggered && !GameFlags.IsSet(BeatenFlag))
        {
            GameplayInput.CutscenePlaying = false;
        }
    }
}
