using System.Collections.Generic;

/// <summary>
/// The advice an adventurer gets in their first <b>rival</b> battle -- a duel with another Trainer.
///
/// <para>This class is the decisions and the words, and <see cref="BattleScene"/> is the moment it speaks.
/// No audio, no file read, no UI: it takes a <see cref="Situation"/> and returns a lesson.</para>
/// </summary>
public class BattleTutorial
{
    /// <summary>
    /// These names double as keys for ScriptFor and AllLessons. A control-scheme variant is one of
    /// them with "_pad" or "_mouse" appended.
    /// </summary>
    public const string MenuLesson = "guide_battle_menu";
    public const string LandedLesson = "guide_battle_landed";
    public const string MissedLesson = "guide_battle_missed";
    public const string HurtVialLesson = "guide_battle_hurt_vial";
    public const string HurtSwitchLesson = "guide_battle_hurt_switch";
    public const string HurtAloneLesson = "guide_battle_hurt_alone";
    public const string FinishLesson = "guide_battle_finish";
    public const string WonLesson = "guide_battle_won";
    public const string LostLesson = "guide_battle_lost";

    /// <summary>
    /// Where the turns have got to. Each beat is said at most once per battle.
    /// </summary>
    enum Beat { Menu, Report, Hurt, Finish }

    /// <summary>
    /// A beat is added the moment it is chosen, so each lesson is said at most once however many
    /// turns follow.
    /// </summary>
    readonly HashSet<Beat> said = new HashSet<Beat>();
    /// <summary>
    /// Holds the names actually given. For the menu lesson this may be a variant rather than
    /// MenuLesson itself.
    /// </summary>
    readonly List<string> spoken = new List<string>();

    /// <summary>The opponent's health when the player last chose a move -- <c>-1</c> until then.</summary>
    int opponentHpLastTurn = -1;

    /// <summary>
    /// One piece of advice. <see cref="Exists"/> is false for an empty text, which is how
    /// "say nothing this turn" is answered.
    /// </summary>
    public struct Lesson
    {
        public string name;
        public string text;

        /// <summary>
        /// An empty string counts the same as null, so either one means nothing is said.
        /// </summary>
        public bool Exists { get { return !string.IsNullOrEmpty(text); } }
    }

    /// <summary>
    /// Everything <see cref="BattleTutorial"/> needs to decide what to say this turn, gathered by
    /// <see cref="BattleScene"/> from the battle as it stands.
    /// </summary>
    public struct Situation
    {
        public int playerHp;
        public int playerMaxHp;
        public int opponentHp;
        public int opponentMaxHp;

        /// <summary>Whether the adventurer is carrying something that mends a Whisp -- a vial, say.</summary>
        public bool hasHealingItem;

        /// <summary>
        /// How many of the party -- not counting the one in front -- could stand in for it.
        /// </summary>
        public int otherHealthyWhisps;
    }

    /// <summary>
    /// The tutorial for a rival battle, or null when <b>Travel guide advice</b> is switched off.
    /// </summary>
    public static BattleTutorial ForFirstRivalBattle()
    {
        // Returns null, so every caller has to check before asking for a lesson.
        if (!AudioSettings.TravelGuideAdvice) return null;

        return new BattleTutorial();
    }

    /// <summary>
    /// The lesson, if there is one, before the turn the player has just been asked to choose. Call this when
    /// the question is asked.
    /// </summary>
    public Lesson BeforeTurn(Situation now)
    {
        // Decide has to run before the health is recorded below, so the report beat compares this
        // turn with the previous choice rather than with itself.
        string name = Decide(now);
        opponentHpLastTurn = now.opponentHp;
        return Give(name);
    }

    /// <summary>The closing word once the battle has ended or the player has run.</summary>
    public Lesson Closing(bool won) { return Give(won ? WonLesson : LostLesson); }

    /// <summary>
    /// Record that a lesson was given, and return it -- or the empty lesson for <c>null</c>, which is what
    /// <see cref="Decide"/> answers with when there is nothing to say.
    /// </summary>
    Lesson Give(string name)
    {
        // A null from Decide becomes a default Lesson whose Exists is false, and nothing is added
        // to Spoken.
        if (string.IsNullOrEmpty(name)) return new Lesson();

        // Spoken and the returned name hold the variant, not the name that was asked for.
        string spoken = Variant(name);
        this.spoken.Add(spoken);
        return new Lesson { name = spoken, text = ScriptFor(spoken) };
    }

    /// <summary>
    /// Which lesson, if any, this turn calls for, marking the beat it speaks of as said.
    /// </summary>
    string Decide(Situation now)
    {
        // The first call always gives the menu lesson, whatever the health.
        if (!said.Contains(Beat.Menu))
        {
            said.Add(Beat.Menu);
            return MenuLesson;
        }

        // Once the player's Whisp is at half health or below: heal if there is a vial, swap if there is
        // another Whisp, otherwise say what is left.
        if (!said.Contains(Beat.Hurt) && now.playerMaxHp > 0 && now.playerHp * 2 <= now.playerMaxHp)
        {
            // The beat is marked whichever branch follows, so only one of the three hurt lessons
            // is ever given. Hurt is checked ahead of Report, so a Whisp already low on the second
            // turn hears this first and the report a turn later. With 40 max health, 20 qualifies
            // (20 * 2 = 40) and 21 does not.
            said.Add(Beat.Hurt);
            // A vial outranks a switch, and a switch outranks the lesson for having neither.
            if (now.hasHealingItem) return HurtVialLesson;
            return now.otherHealthyWhisps > 0 ? HurtSwitchLesson : HurtAloneLesson;
        }

        if (!said.Contains(Beat.Report))
        {
            said.Add(Beat.Report);
            // Any drop in the opponent's health since the last choice counts as landed. No change,
            // or a rise, gives the missed lesson.
            return opponentHpLastTurn < 0 || now.opponentHp < opponentHpLastTurn
                ? LandedLesson
                : MissedLesson;
        }

        // Fires at a third or less but never at zero. With 30 max health, 10 qualifies (10 * 3 =
        // 30) and 11 does not. A zero maximum is never treated as low.
        if (!said.Contains(Beat.Finish) && now.opponentMaxHp > 0 && now.opponentHp * 3 <= now.opponentMaxHp && now.opponentHp > 0)
        {
            said.Add(Beat.Finish);
            return FinishLesson;
        }

        // Nothing to say this turn. Give turns this into an empty lesson.
        return null;
    }

    /// <summary>
    /// The recording to play under whichever controls the player has, returning the base name unchanged
    /// where no variant was made.
    /// </summary>
    static string Variant(string name)
    {
        // Any other control scheme gets no suffix and plays the base lesson.
        string suffix = AudioSettings.ControlScheme == AudioSettings.Controls.Controller ? "_pad"
                      : AudioSettings.ControlScheme == AudioSettings.Controls.MouseKeyboard ? "_mouse"
                      : null;
        if (suffix == null) return name;

        string variant = name + suffix;
        // A suffix is kept only when ScriptFor has words for it. With the cases below, that means
        // only the menu lesson has variants, and every other lesson falls back to its base name.
        return ScriptFor(variant) != null ? variant : name;
    }

    /// <summary>
    /// The words behind each lesson. Returns null for a name it does not know.
    /// </summary>
    public static string ScriptFor(string name)
    {
        switch (name)
        {
            case MenuLesson:
                return "Before you choose anything: this one is for practice. Neither of you has a thing at stake, so it is the right "
                     + "battle to learn in. Every turn opens the same way. You are told which of your Whisps is out and how much health it "
                     + "has left, and then you are asked what you will do. There are four answers. Fight is the moves this Whisp "
                     + "knows. Whisps sends out a different one of yours, and that costs you the turn. Bag is what you are "
                     + "carrying. Run is for wild Whisps -- you cannot walk out on somebody who challenged you. The up and down "
                     + "arrows walk you through the list and Enter chooses. Escape goes back. Take Fight. It reads you each move with its "
                     + "type, how much power it has and how many times you can still use it. Choose one and you both act, the faster "
                     + "Whisp first.";

            // This literal must equal MenuLesson plus the suffix Variant appends, or this variant
            // is never chosen.
            case "guide_battle_menu_mouse":
                return "Before you choose anything: this one is for practice. Neither of you has a thing at stake, so it is the right "
                     + "battle to learn in. Every turn opens the same way. You are told which of your Whisps is out and how much health it "
                     + "has left, and then you are asked what you will do. There are four answers. Fight is the moves this Whisp "
                     + "knows. Whisps sends out a different one of yours, and that costs you the turn. Bag is what you are "
                     + "carrying. Run is for wild Whisps -- you cannot walk out on somebody who challenged you. The up and down "
                     + "arrows walk you through the list and Enter chooses, and if your hand is already on the mouse, the wheel walks it "
                     + "and the left button chooses. Take Fight. It reads you each move with its type, how much power it has and how many "
                     + "times you can still use it. Choose one and you both act, the faster Whisp first.";

            case "guide_battle_menu_pad":
                return "Before you choose anything: this one is for practice. Neither of you has a thing at stake, so it is the right "
                     + "battle to learn in. Every turn opens the same way. You are told which of your Whisps is out and how much health it "
                     + "has left, and then you are asked what you will do. There are four answers. Fight is the moves this Whisp "
                     + "knows. Whisps sends out a different one of yours, and that costs you the turn. Bag is what you are "
                     + "carrying. Run is for wild Whisps -- you cannot walk out on somebody who challenged you. The left stick or "
                     + "the d-pad walk you through the list, and the bottom button -- A on an Xbox pad, Cross on a PlayStation one -- "
                     + "chooses. The button to the right of it goes back. Take Fight. It reads you each move with its type, how much "
                     + "power it has and how many times you can still use it. Choose one and you both act, the faster Whisp first.";

            case LandedLesson:
                return "That is a turn: your move, then his, each one read out as it happens, with the health both Whisps have left after "
                     + "it. Three of those lines are worth listening for. It's super effective means the type of move you picked "
                     + "works well against what is standing in front of you, and that is worth more than raw power. It's not very "
                     + "effective means the opposite, and it is your cue to try a different move. A critical hit is luck, and "
                     + "not something you can aim for. Keep going.";

            case MissedLesson:
                return "Nothing came off his health that time. Every move carries an accuracy as well as a power, and the ones that hit "
                     + "hardest are usually the ones that miss most -- and a miss still costs you the whole turn. That is the trade, and "
                     + "it is why the move list reads you both numbers. Try again.";

            case HurtVialLesson:
                return "Your Whisp is running low -- you just heard how much of it is left, and at nothing it is out of this fight. "
                     + "You are carrying something for exactly this: choose Bag, then Items, then the Healing Vial, and it goes "
                     + "straight back up. It costs you the turn, and a turn is a far cheaper thing to spend than a Whisp.";

            case HurtSwitchLesson:
                return "Your Whisp is running low -- you just heard how much of it is left, and at nothing it is out of this fight. "
                     + "There is nothing in your bag to mend it with, but there is another Whisp behind it: Whisps swaps them over. "
                     + "That costs you the turn as well, and the one you bring out takes his next blow.";

            case HurtAloneLesson:
                return "Your Whisp is running low -- you just heard how much of it is left, and at nothing it is out of this fight. You "
                     + "have nothing to mend it with and nobody behind it, and that is worth knowing rather than worrying about. The "
                     + "storage machine in your bedroom had a Healing Vial standing in it, and every market from here on sells them -- "
                     + "that is what they are for. Today it costs you nothing either way: knock him over if you can, and if you cannot, "
                     + "this battle still ends with the two of you walking on.";

            case FinishLesson:
                return "He is nearly finished. One more that lands should do it.";

            case WonLesson:
                return "That is a battle won, and every battle after this one works exactly the same way. What changes is the price. "
                     + "From here on, if your whole team is knocked out you wake up at the last hospital you used, and if it was a "
                     + "trainer who did it, part of your credits stays with him. So heal before you go looking for the next one -- a "
                     + "hospital costs nothing at all.";

            case LostLesson:
                return "You lost, and this one was free: no credits, nothing to walk back, and he is about to put your Whisp right where "
                     + "it was. That is what a practice battle is for. When a battle does go wrong it is nearly always one of three "
                     + "things -- the type of the move you chose, health you did not top up before you started, or a Whisp that is "
                     + "simply a few levels short. All three are yours to fix.";
        }

        // Unknown names come back null, including variants nobody wrote. Variant relies on this to
        // fall back to the base name.
        return null;
    }

    /// <summary>
    /// Every name the speaker can be handed, in the order the battle might need them.
    /// </summary>
    public static readonly string[] AllLessons =
    {
        MenuLesson,
        "guide_battle_menu_mouse",
        "guide_battle_menu_pad",
        LandedLesson,
        MissedLesson,
        HurtVialLesson,
        HurtSwitchLesson,
        HurtAloneLesson,
        FinishLesson,
        WonLesson,
        LostLesson,
    };

    /// <summary>The lessons given so far, in the order the battle reached them.</summary>
    public IReadOnlyList<string> Spoken { get { return spoken; } }
}
