using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The cutscene around a trainer challenge: ask for a battle in the trainer's
/// voice, and only then hand over to the battle screen.
/// When the fight is over they say something too, and the wallet is credited.
/// These readings live on the trainer's own NPC prefab, so the trainer can be
/// renamed or re-voiced without touching code.
/// </summary>
public class TrainerBattleNpc : MonoBehaviour
{
    public string trainerId;
    public string trainerName;
    public string whispSpecies;
    public TrainerWhispData[] party;

    /// <summary>Credits handed over when this trainer is beaten.</summary>
    public int prizeCredits = 0;
    public int whispLevel = 5;
    public int cooldownMinutes = 60;

    /// Recorded readings of the trainer's lines.
    public string challengeClip;
    public string winClip;
    public string loseClip;

    /// The words spoken for each clip; empty falls back to a generic line.
    public string challengeLine;
    public string winLine;
    public string loseLine;

    /// GameFlags name that switches the challenge to its "after" clip and line.
    public string moodFlag;
    public string challengeClipAfter;
    public string challengeLineAfter;

    /// Healing vials this opponent brings to the battle.
    public int healingVials;

    /// Whether this opponent fights with a smarter battle plan.
    public bool fightsSmart;

    /// Stamp awarded on the first win against this trainer; empty: none.
    public string awardsStamp;

    /// Background track for this battle; empty keeps the default.
    public string battleMusic;

    /// Looping ambience for the same battle; empty keeps the default.
    public string battleAmbience;

    /// GameFlags name set whenever this trainer is beaten.
    public string setsFlagOnWin;
    public string[] alsoSetsFlagsOnWin;

    /// Cavern section whose paper scrap this trainer may hand over (0: none).
    public int cavernSection;
    public string cavernNoteClip;
    public string cavernNoteLine;

    /// When set, only a win starts the cooldown.
    public bool cooldownOnWinOnly;

    bool running;

    /// Greeting spoken before the challenge on the first meeting.
    public string greetingClip;
    public string greetingLine;

    /// Stage direction read before the first challenge.
    public string stageDirection;

    /// <summary>
    /// How many leading words ZelfdeAanloop compares when deciding that two lines open the same
    /// way.
    /// </summary>
    const int AanloopWoorden = 6;

    /// <summary>
    /// The "after" clip and line are chosen independently: each switches only when moodFlag is set
    /// and its own "after" value is non-empty.
    /// </summary>
    bool MoodChanged(){return !string.IsNullOrEmpty(moodFlag)&&GameFlags.IsSet(moodFlag);}
    string ChallengeClipNow{get{return MoodChanged()&&!string.IsNullOrEmpty(challengeClipAfter)?challengeClipAfter:challengeClip;}}
    string ChallengeLineNow{get{return MoodChanged()&&!string.IsNullOrEmpty(challengeLineAfter)?challengeLineAfter:challengeLine;}}
    /// <summary>
    /// An empty line falls back to the translated template, with trainerName filling {0}.
    /// </summary>
    string Words(string line,string sjabloon){return string.IsNullOrEmpty(line)?Taal.Tekst(sjabloon,trainerName):line;}

    /// <summary>True while the challenge cutscene is playing.</summary>
    public bool IsRunning { get { return running; } }

    /// <summary>True while this trainer will accept a challenge now.</summary>
    public bool IsReady { get { return TrainerRegistry.IsReady(trainerId, cooldownMinutes); } }

    /// <summary>Short spoken line about availability, kept beside the trainer so their menu entry stays honest.</summary>
    public string StatusSuffix
    {
        get
        {
            // A trainer fought before is offered as a rematch, even when their cooldown has long
            // run out.
            if (IsReady)
                return TrainerRegistry.HasEverFought(trainerId) ? Taal.Tekst(", ready for a rematch") : Taal.Tekst(", ready to battle");

            return Taal.Tekst(", resting for another {0}", TrainerRegistry.SpokenRemaining(trainerId, cooldownMinutes));
        }
    }

    /* The team this trainer sends out. The listed party wins; otherwise the
       single Whisp fields, so the trainers that predate a party keep theirs. */
    List<WhispInstance> BuildTeam()
    {
        List<WhispInstance> team = new List<WhispInstance>();

        // Levels below 1 are raised to 1. Unknown species are skipped with a warning, so the team
        // can come out short or empty.
        if (party != null && party.Length > 0)
        {
            foreach (TrainerWhispData member in party)
            {
                string species = member.SpeciesNow();
                WhispInstance made = WhispInstance.Create(species, Mathf.Max(1, member.level));

                if (made != null) team.Add(made);
                else Debug.LogWarning("Trainer " + trainerId + " cannot field unknown species '" + species + "'.");
            }

            return team;
        }

        // An unknown whispSpecies leaves the team empty, and RunChallenge then ends without a
        // battle.
        WhispInstance whisp = WhispInstance.Create(whispSpecies, whispLevel);
        if (whisp != null) team.Add(whisp);
        return team;
    }

    /* Whether a second line says something the first one did not: not when it
       is the same words, and not when it opens with the same words. */
    public static bool ZegtIetsAnders(string a, string b)
    {
        // Example: "Hello there, traveller! Fancy a battle?" against "hello there traveller fancy
        // a battle later" gives false, because the first six words match once stripped.
        if (string.IsNullOrEmpty(a)) return false;           // nothing was said first
        if (string.IsNullOrEmpty(b)) return true;            // nothing after it
        if (Kaal(a) == Kaal(b)) return false;                // word for word one and the same

        return !ZelfdeAanloop(a, b);
    }

    /// <summary>Whether two lines open the same sentence: the same first few words, whatever comes after them.</summary>
    public static bool ZelfdeAanloop(string a, string b)
    {
        string aanloopA = EersteWoorden(a, AanloopWoorden);
        // The length check stops two lines with no letters or digits from counting as the same
        // opening.
        return aanloopA.Length > 0 && aanloopA == EersteWoorden(b, AanloopWoorden);
    }

    static string EersteWoorden(string s, int n)
    {
        List<string> woorden = new List<string>();

        // Splits on spaces only. Tokens that are pure punctuation strip to nothing and are not
        // counted. A line shorter than n words contributes all of its words.
        foreach (string w in s.Split(' '))
        {
            string k = Kaal(w);
            if (k.Length > 0) woorden.Add(k);
            if (woorden.Count == n) break;
        }

        return string.Join(" ", woorden.ToArray());
    }

    /* Letters and figures only, so the same words written with different
       punctuation, capitalisation or line breaks compare equal. */
    static string Kaal(string s)
    {
        // Spaces are dropped as well, so "Hey, YOU!" becomes "heyyou" and "a b" compares equal to
        // "ab".
        System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
        string t = s.ToLowerInvariant();

        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (char.IsLetterOrDigit(c)) b.Append(c);
        }

        return b.ToString();
    }

    public void Challenge()
    {
        // Blocks a second start while this cutscene runs or while any battle is on screen.
        if (running || BattleScreen.InBattle) return;

        // Cooldown is checked before party health. Trainers with no party, or a party of one, get
        // the singular wording.
        if (!TrainerRegistry.IsReady(trainerId, cooldownMinutes))
        {
            string left = TrainerRegistry.SpokenRemaining(trainerId, cooldownMinutes);
            SapiSpeech.Speak(party != null && party.Length > 1
                ? Taal.Tekst("{0}'s Whisps are still worn out from your last battle. Come back in {1}.", trainerName, left)
                : Taal.Tekst("{0}'s Whisp is still worn out from your last battle. Come back in {1}.", trainerName, left));
            return;
        }

        if (!PlayerParty.HasHealthyMember)
        {
            SapiSpeech.Speak(Taal.Tekst("None of your Whisps are in any state to fight."));
            return;
        }

        running = true;
        StartCoroutine(RunChallenge());
    }

    IEnumerator RunChallenge()
    {
        GameplayInput.CutscenePlaying = true;
        Debug.Log("Trainer challenge started: " + trainerId);

        if (AudioSettings.TrainerIntroVoice)
        {
            /* On the first meeting a stage direction may be read before the
               trainer speaks. */
            bool isFirst = !TrainerRegistry.HasEverFought(trainerId);
            // The stage direction is read once, with whichever line plays first; it is cleared
            // after the greeting so the challenge does not repeat it.
            string regie = isFirst && !string.IsNullOrEmpty(stageDirection) ? Taal.Tekst(stageDirection) : null;

            string uitdaging = Words(ChallengeLineNow, "{0} looks up and asks whether you feel like a battle.");

            /* On the first meeting a greeting comes first, unless it would only
               say again what the challenge is about to say. */
            if (isFirst && (string.IsNullOrEmpty(greetingLine) || ZegtIetsAnders(greetingLine, ChallengeLineNow))
                && (!string.IsNullOrEmpty(greetingClip) || !string.IsNullOrEmpty(greetingLine))
                && !SceneDialogue.AanloopOverslaan(greetingClip, greetingLine, ChallengeClipNow, uitdaging))
            {
                yield return PlayClip(greetingClip, greetingLine, regie);
                regie = null;
            }

            yield return PlayClip(ChallengeClipNow, uitdaging, regie);
        }

        // The team is built after the intro, so an empty team only shows after the trainer has
        // spoken; that path records no cooldown and sets no flags.
        List<WhispInstance> team = BuildTeam();

        if (team.Count == 0)
        {
            GameplayInput.CutscenePlaying = false;
            running = false;
            yield break;
        }

        bool finished = false;
        bool playerWon = false;

        /* Only an opponent with something special gets a profile of its own. */
        if (healingVials > 0 || fightsSmart || !string.IsNullOrEmpty(battleMusic) || !string.IsNullOrEmpty(battleAmbience))
        {
            // NextOpponent is assigned only here. An ordinary opponent leaves whatever it already
            // holds.
            BattleScreen.NextOpponent = new BattleScreen.OpponentProfile
            {
                healingVials = healingVials,
                fightsSmart = fightsSmart,
                musicTrack = battleMusic,
                ambienceTrack = battleAmbience
            };
        }

        /* The player's whole party against the trainer's team. */
        BattleScreen.Begin(new List<WhispInstance>(PlayerParty.Members), team, trainerName,
            Taal.Tekst("{0} wants to battle!", trainerName), delegate (bool won) { playerWon = won; finished = true; }, true);

        while (!finished) yield return null;

        // Set again after the battle so the outro, prize and stamp lines play with input blocked.
        GameplayInput.CutscenePlaying = true;

        // Any result starts the cooldown unless cooldownOnWinOnly is set; then only a win does.
        if (playerWon || !cooldownOnWinOnly)
        {
            TrainerRegistry.RecordFought(trainerId);
        }

        if (playerWon)
        {
            GameFlags.Set(setsFlagOnWin);
            if (alsoSetsFlagsOnWin != null)
                foreach (string f in alsoSetsFlagsOnWin)
                    if (!string.IsNullOrEmpty(f)) GameFlags.Set(f);

            if (prizeCredits > 0)
            {
                PlayerWallet.Earn(prizeCredits);
                // Credits is read after Earn, so the spoken total already includes this prize.
                yield return SapiSpeech.SpeakAndWait(Taal.Tekst("{0} hands over {1} credits. You now have {2}.", trainerName, prizeCredits, PlayerWallet.Credits));
            }

            if (AudioSettings.TrainerOutroVoice)
            {
                yield return PlayClip(winClip, Words(winLine, "{0} admits you were the better of the two."));
            }

            /* The stamp is awarded on the first win only, spoken out loud, with a
               pause so the announcement can finish. */
            if (!string.IsNullOrEmpty(awardsStamp) && !PlayerWallet.HasStamp(awardsStamp))
            {
                PlayerWallet.AwardStamp(awardsStamp);
                // The stamp is already added, so n counts it; n == 1 means this is the player's
                // first stamp.
                int n = PlayerWallet.Stamps.Count;
                string wanneer = n == 1
                    ? Taal.Tekst("It is the first mark on a pass that has been empty until now")
                    : Taal.Tekst("That makes {0} of the eight", n);
                SapiSpeech.Speak(Taal.Tekst("{0} presses a stamp into your PulsePass. You have earned the {1}. {2}, and it is yours for good. Your Whisps will now do as they are told up to level {3}. You can hear your stamps again at any time from the PulsePass in the pause menu.",
                    trainerName, Taal.Tekst(awardsStamp), wanneer, Obedience.LevelCap));
                Debug.Log("Stamp awarded: " + awardsStamp + " (" + n + " of 8, obedience to " + Obedience.LevelCap + ")");
                // Speak does not wait, so this pause keeps the long stamp announcement from being
                // cut off by the cooldown line.
                yield return new WaitForSeconds(12f);
            }

            /* A trainer holding a cavern section's note hands it over once,
               while that section is still closed. */
            if (cavernSection > 0 && !CavernRun.SectionOpen(cavernSection)
                && CavernRun.IsHolder(cavernSection, trainerId)
                && !PlayerInventory.Has(CavernRun.NoteName(cavernSection)))
            {
                yield return PlayClip(cavernNoteClip, Words(cavernNoteLine, "{0} digs a torn scrap of paper out of a pocket and holds it out to you."));

                ItemData note = CavernRun.MakeNote(cavernSection);
                PlayerInventory.Add(note);
                SapiSpeech.Speak(Taal.Tekst("You received a paper scrap. {0}", note.readableText) + " " + Taal.Tekst("You can hear it again from the key items in your bag."));
                Debug.Log("Cavern note handed over by " + trainerId + ": " + note.readableText);
                // Same reason as the stamp pause: Speak returns at once and the note text is read
                // aloud.
                yield return new WaitForSeconds(9f);
            }
        }
        else
        {
            if (AudioSettings.TrainerOutroVoice)
            {
                yield return PlayClip(loseClip, Words(loseLine, "{0} tells you to come back once you have trained a little."));
            }
        }

        yield return SapiSpeech.SpeakAndWait(Taal.Tekst("{0} will be ready for another battle in {1}.", trainerName, TrainerRegistry.SpokenLength(cooldownMinutes)));

        GameplayInput.CutscenePlaying = false;
        running = false;

        Debug.Log("Trainer challenge finished: " + trainerId + ", player won: " + playerWon);
    }

    IEnumerator PlayClip(string clipName, string spokenPlaceholder, string aanwijzing = null)
    {
        /* The clip is played at the trainer, under their name; the line stands
           in where there is no recording. */
        yield return SceneDialogue.Play(clipName, spokenPlaceholder, transform.position, trainerName, 0f, aanwijzing);
    }

    void OnDestroy()
    {
        // Coroutines stop with the object, so release the cutscene block here if it was held.
        if (running) GameplayInput.CutscenePlaying = false;
    }
}
