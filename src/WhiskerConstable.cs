/*
 * Runs the constable's conversation as a sequence of stages, chosen from game flags each time
 * Begin is called: the first request, a reminder while the player is still outside, thanks with a
 * reward once the lieutenant has left, and a closing line after that. Each stage runs as a
 * coroutine that clears running when it ends. TheAsking and Thanks also hold
 * GameplayInput.CutscenePlaying for their whole length. Thanks plays its dialogue, whistle and
 * narration, then waits for HandOverReward, and only after that sets RewardFlag. Once RewardFlag
 * is set, every later Begin plays Afterwards.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Whisker Bay's constable. He cannot go into the party himself, so he asks you to go in and talk to
/// the guests. Once the lieutenant has left, he thanks you and hands over a Cindermole.
/// </summary>
public class WhiskerConstable : MonoBehaviour, IInteractScene
{
    public const string AskedFlag = "whisker_asked_to_help";
    public const string RewardFlag = "whisker_reward_given";
    public const string RewardSpecies = "Cindermole";
    public const int RewardLevel = 30;

    /// <summary>
    /// Set by Begin and cleared at the end of whichever coroutine it started, so a second
    /// interaction during a stage is ignored; OnDestroy also reads it to release the cutscene lock.
    /// </summary>
    bool running;

    public void Begin()
    {
        if (running) return;
        running = true;

        // The flags are checked from the latest stage to the earliest, so the furthest stage
        // reached wins. For example, with both the lieutenant flag and RewardFlag set, Afterwards
        // plays rather than Thanks again.
        if (GameFlags.IsSet(RewardFlag)) { StartCoroutine(Afterwards()); return; }
        if (GameFlags.IsSet("whisker_lieutenant_left")) { StartCoroutine(Thanks()); return; }
        if (GameFlags.IsSet(AskedFlag)) { StartCoroutine(GoOnThen()); return; }
        StartCoroutine(TheAsking());
    }

    IEnumerator TheAsking()
    {
        GameplayInput.CutscenePlaying = true;
        yield return SceneDialogue.Play("whisker_aurin_ask",
            "Normally this is four hundred people, one road, and a tavern that does a wedding and a funeral a year. " +
            "Today there are four motorcars against that wall and a room full of people who have never smelled a fish in their lives. " +
            "And not one thing about it is a crime, which is rather my trouble. I cannot go in on nothing. I would not get in on nothing either, " +
            "wearing this. But you are a trainer with a Whisp and a reason to be anywhere at all. So. Go in. Have a glass of something. " +
            "Talk to them; they are the sort that likes talking. Then come out and tell me it is a party, and I will go home and sleep.",
            transform.position, "Constable Aurin", 0f,
            Taal.Tekst("He looks you over the way a man does who has been standing in one place for five hours."));
        // Set only after the dialogue has finished, so from the next Begin on the player gets
        // GoOnThen until the lieutenant flag appears.
        GameFlags.Set(AskedFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    IEnumerator GoOnThen()
    {
        // Unlike TheAsking and Thanks, this reminder does not set CutscenePlaying, so the lock is
        // left as it was.
        yield return SceneDialogue.Play("whisker_aurin_waiting",
            "Still out here? Go on, then. Nobody in there is going to bite you. " +
            "Talk to a few of them. All of them, if you can stand it. And if there is a door they would rather you " +
            "were not near, that is the one I would like to hear about.", transform.position, "Constable Aurin");
        running = false;
    }

    IEnumerator Thanks()
    {
        GameplayInput.CutscenePlaying = true;
        yield return SceneDialogue.Play("whisker_aurin_thanks",
            "Twenty of them in there, and not one has done a single thing I can hold them for, and every one of them is " +
            "going home tonight thinking they got away with something clever. It was the twenty-first I wanted. And he had " +
            "a car running. He will be back. Next time this town will be ready, and that is because of you and not because of me.",
            transform.position, "Constable Aurin", 0f,
            Taal.Tekst("He hears the whole of it without once saying and then?, which is its own kind of professional. " +
            "When you finish, he stands looking up the road for a while."));

        // SoundAndWait holds the coroutine until the whistle has played. The trotting sound on the
        // next line is not awaited, so it overlaps the narration.
        yield return SceneDialogue.SoundAndWait("scene_whistle_fingers", transform.position);
        SceneDialogue.Sound("scene_trotting_up", transform.position);
        yield return SceneDialogue.NarrateWithoutClip(Taal.Tekst(
            "Then he puts two fingers in his mouth and whistles, and something comes round from the yard side at a trot: " +
            "low, broad, and dusted grey to the shoulders like it has been digging in a hearth."), null);

        // The reward is handed over before RewardFlag is set, so the gift dialogue plays inside
        // the same cutscene.
        yield return HandOverReward();
        GameFlags.Set(RewardFlag);
        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    IEnumerator HandOverReward()
    {
        // Returns null when the species can't be made; the method then logs and ends with no gift
        // dialogue.
        WhispInstance gift = WhispInstance.Create(RewardSpecies, RewardLevel);
        if (gift == null)
        {
            Debug.LogError($"WhiskerConstable: could not create {RewardSpecies}.");
            yield break;
        }
        // Without a LevelLoader instance, the room id recorded is null. The entry is tagged as a
        // gift.
        CatchLedger.Record(gift, LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : null, "gift");

        // Add returns false when the party has no room, and the Whisp goes to storage instead. It
        // is recorded as caught in the dex in either case.
        bool inParty = PlayerParty.Add(gift);
        if (!inParty) WhispStorage.Deposit(gift);
        WhispDex.RecordCaught(gift.speciesName);

        // The chosen sentence is appended to the gift line, so one dialogue covers both the party
        // case and the storage case.
        string where = inParty
            ? Taal.Tekst("It falls in beside you as though the arrangement were already settled.")
            : Taal.Tekst("You have six with you already, so it goes on your storage instead, and will be waiting at the Whisp PC whenever you want it.");

        yield return SceneDialogue.Play("whisker_aurin_gift",
            Taal.Tekst("A Cindermole. Every station on this coast keeps two. They dig, they are not troubled by the dark, and they will go under a fallen net store while the rest of us are still discussing it. This one is spare, and I would rather it went somewhere it will be worked. Take it.") + " " + where,
            transform.position, "Constable Aurin");

        Debug.Log($"Whisker Bay: {RewardSpecies} level {RewardLevel} {(inParty ? "joined the party." : "went to storage.")}");
    }

    IEnumerator Afterwards()
    {
        yield return SceneDialogue.Play("whisker_aurin_after",
            "Get some sleep. And if you see that man again, and my guess is you will not have to go looking, you turn round, " +
            "you walk the other way, and you come and find me.", transform.position, "Constable Aurin");
        running = false;
    }

    /// <summary>
    /// If the object is destroyed while a stage is running, that coroutine never reaches its own
    /// reset, so the cutscene lock is released here instead.
    /// </summary>
    void OnDestroy() { if (running) GameplayInput.CutscenePlaying = false; }
}
