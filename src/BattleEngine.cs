using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs a Whisp battle between the player and one opponent.
///
/// How a turn works:
///
///     1. The engine is told which move the player picked, and asks what the opponent does
///        in reply.
///     2. It then works out who acts first: the move with the higher priority goes first;
///        if both moves are equally urgent, the Whisp that is faster. Where that is
///        even, a coin is flipped.
///     3. The turn is returned to the screen as a list of BattleLines, to be written out
///        one at a time.
/// </summary>
public class BattleEngine
{
    public BattleParticipant Player { get; private set; }
    public BattleParticipant Opponent { get; private set; }

    /// <summary>
    /// Whether the engine speaks from the opponent's side. Changing it swaps the two
    /// trainers' names.
    /// </summary>
    private bool speakingForOpponent;
    public bool SpeakingForOpponent
    {
        get { return speakingForOpponent; }
        set
        {
            // Without this guard, setting the same value twice would swap the names back.
            if (speakingForOpponent == value)
            {
                return;
            }
            speakingForOpponent = value;
            // Swapping the names is enough for Name and SendOutLine to speak from the other side,
            // since both read trainerName.
            string name = Opponent.trainerName;
            Opponent.trainerName = Player.trainerName;
            Player.trainerName = name;
        }
    }

    /// <summary>
    /// Whether this is a demonstration battle. A catch made in one is not recorded, and both
    /// sides' Whisps are named by their trainers rather than as "your" and "the opposing".
    /// </summary>
    public bool IsDemonstration { get; set; }

    /// <summary>
    /// Whether the opponent replaces its own fainted Whisp, rather than the screen asking.
    /// Off by default.
    /// </summary>
    public bool OpponentChoosesOwnReplacement { get; set; }

    /// <summary>
    /// Whether the opponent is standing in a door, so that running away is forbidden.
    /// </summary>
    public bool NoRunning { get; set; }
    public bool CanFlee { get { return !opponentIsTrainer && !NoRunning; } }

    /// <summary>
    /// The Whisps each side began with, in the same order the menus show them.
    /// </summary>
    public List<WhispInstance> PlayerTeam { get { return playerTeam; } }
    public List<WhispInstance> OpponentTeam { get { return opponentTeam; } }
    private readonly List<WhispInstance> playerTeam;
    private readonly List<WhispInstance> opponentTeam;
    private readonly bool opponentIsTrainer;
    private readonly BattleDice dice;

    /// <summary>
    /// Healing Vials an opponent may drink during the battle.
    ///
    /// An opponent will use one when its Whisp is down to two fifths of its health or less,
    /// and only then - an opponent does not drink a potion at full health.
    /// </summary>
    private const float VialThreshold = 0.4f;
    private const int HealingVialAmount = 25;
    public int OpponentHealingVials { get; set; }

    /// <summary>
    /// Whether the opponent weighs its moves more carefully when choosing one, through SharpenedScore.
    /// </summary>
    public bool OpponentFightsSmart { get; set; }
    public const int CriticalHitInSixteen = 1;

    private const float CriticalMultiplier = 1.5f;

    private WhispInstance announcedFaint;
    private WhispInstance announcedOpponentFaint;

    public bool IsOver { get; private set; }
    public bool PlayerWon { get; private set; }
    public bool PlayerFled { get; private set; }

    /// <summary>
    /// Whether the Whisps that take part earn experience from the fight.
    ///
    /// Only the Whisps that actually fought the fainted Whisp share in it.
    /// </summary>
    public bool AwardsExperience { get; set; } = true;
    private readonly HashSet<WhispInstance> participants = new HashSet<WhispInstance>();

    public BattleEngine(List<WhispInstance> playerTeam, List<WhispInstance> opponentTeam, string opponentTrainerName)
        : this(playerTeam, opponentTeam, opponentTrainerName, BattleDice.Loose())
    { }

    public BattleEngine(List<WhispInstance> playerTeam, List<WhispInstance> opponentTeam,
                        string opponentTrainerName, BattleDice dice)
    {
        this.dice = dice ?? BattleDice.Loose();
        this.playerTeam = playerTeam;
        this.opponentTeam = opponentTeam;
        // A null or empty trainer name makes the opponent wild: it can be fled from and caught.
        opponentIsTrainer = !string.IsNullOrEmpty(opponentTrainerName);
        // Null when the player's team has no healthy Whisp.
        Player = new BattleParticipant { whisp = FirstHealthy(playerTeam) };
        if (Player.whisp != null)
        {
            participants.Add(Player.whisp);
        }
        Opponent = new BattleParticipant { whisp = FirstHealthy(opponentTeam), trainerName = opponentTrainerName };
        // Every opponent counts as seen from the start, fainted ones included, even those never
        // sent out.
        foreach (WhispInstance whisp in opponentTeam)
        {
            if (whisp != null)
            {
                WhispDex.RecordSeen(whisp.speciesName);
            }
        }
    }

    private static WhispInstance FirstHealthy(List<WhispInstance> team)
    {
        foreach (WhispInstance whisp in team)
        {
            if (whisp != null && !whisp.IsFainted)
            {
                return whisp;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes the player use moveIndex of their current Whisp's moves, and returns
    /// everything that happens in the turn that follows.
    /// </summary>
    public List<BattleLine> UseMove(int moveIndex)
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (IsOver) { return lines; }

        // Player.whisp must not be null here. An index out of range is treated like a move without
        // power points.
        LearnedMove chosen = moveIndex >= 0 && moveIndex < Player.whisp.moves.Count
            ? Player.whisp.moves[moveIndex] : null;
        if (chosen == null || !chosen.HasPpLeft)
        {
            lines.Add(new BattleLine(Taal.Tekst("That move has no power points left.")));
            return lines;
        }

        // The power-point check comes first, and a refusal spends none, since only PerformTurn
        // takes them. The opponent still gets its turn.
        if (Obedience.Refuses(Player.whisp, dice))
        {
            lines.Add(new BattleLine(Obedience.RefusalLine(Player.whisp, dice)));
            OpponentActs(lines);
            EndOfTurn(lines);
            CheckForFaint(lines);
            return lines;
        }

        // The opponent decides before turn order is worked out. A vial means no move, and no move
        // counts as priority 0 in DecidePlayerGoesFirst.
        bool opponentWillDrink = OpponentWantsVial();
        LearnedMove opponentsMove = opponentWillDrink ? null : ChooseOpponentMove();
        if (DecidePlayerGoesFirst(chosen, opponentsMove))
        {
            PerformTurn(Player, Opponent, chosen, lines);
            // CheckForFaint also returns true when the opponent fainted but still has Whisps left,
            // so the fainted side never takes its second action.
            if (!CheckForFaint(lines))
            {
                OpponentActs(opponentWillDrink, opponentsMove, lines);
            }
        }
        else
        {
            OpponentActs(opponentWillDrink, opponentsMove, lines);
            if (!CheckForFaint(lines))
            {
                PerformTurn(Player, Opponent, chosen, lines);
            }
        }

        EndOfTurn(lines);
        CheckForFaint(lines);
        return lines;
    }

    /// <summary>
    /// Puts a different Whisp out on the player's side of the field, stages cleared.
    ///
    /// When it costs something, the opponent gets a turn of their own first - swapping out of
    /// danger should not be free. After a faint it is free: the Whisp is already gone.
    /// </summary>
    public List<BattleLine> SwitchTo(WhispInstance replacement, bool costsTurn)
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (replacement == null || replacement.IsFainted || replacement == Player.whisp)
        {
            return lines;
        }
        Player.whisp = replacement;
        Player.ResetStages();
        // The Whisp being switched out stays in participants, so it still shares experience if it
        // has not fainted.
        participants.Add(replacement);
        lines.Add(new BattleLine(Taal.Tekst("Go, {0}!", replacement.DisplayName), BattleLine.CrySound(replacement)));
        string warning = Obedience.WarningFor(replacement);
        if (!string.IsNullOrEmpty(warning))
        {
            lines.Add(new BattleLine(warning));
        }

        if (costsTurn && !IsOver)
        {
            OpponentActs(lines);
            EndOfTurn(lines);
            CheckForFaint(lines);
        }
        return lines;
    }

    /// <summary>
    /// Whether what is across from the player belongs to someone else, and is therefore not theirs to catch,
    /// even when no trainer is fighting for it.
    /// </summary>
    public bool OpponentBelongsToSomeone { get; set; }
    public bool CanThrowVessel { get { return !opponentIsTrainer && !OpponentBelongsToSomeone; } }

    /// <summary>
    /// Whether the battle ended with the opponent caught, and which Whisp was caught.
    /// </summary>
    public bool PlayerCaughtOpponent { get; private set; }
    public WhispInstance CaughtWhisp { get; private set; }

    /// <summary>
    /// Whether the caught Whisp's species had not been caught before.
    /// </summary>
    public bool CaughtWasNewToTheBook { get; private set; }

    public List<BattleLine> ThrowVessel(ItemData vessel)
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (IsOver || vessel == null) { return lines; }
        if (!CanThrowVessel)
        {
            lines.Add(new BattleLine(Taal.Tekst("You cannot catch another trainer's Whisp!")));
            return lines;
        }

        // The Vessel is gone either way - that is what one costs.
        PlayerInventory.Remove(vessel);
        lines.Add(new BattleLine(Taal.Tekst("You threw a Vessel at {0}!", Opponent.whisp.DisplayName), "Battle/vessel_throw"));

        float strength = ItemNames.VesselStrength(vessel != null ? vessel.name : null);
        if (CatchMechanic.Roll(Opponent.whisp, strength))
        {
            lines.Add(new BattleLine(Taal.Tekst("Gotcha! {0} was caught!", Opponent.whisp.DisplayName), "Battle/vessel_caught"));
            // In a demonstration the catch still ends the battle as a win, but nothing is recorded
            // and CaughtWhisp stays null.
            if (!IsDemonstration)
            {
                // Read before RecordCaught, which would otherwise make every catch look like a
                // repeat.
                CaughtWasNewToTheBook = !WhispDex.HasCaught(Opponent.whisp.speciesName);
                WhispDex.RecordCaught(Opponent.whisp.speciesName);
                CaughtWhisp = Opponent.whisp;

                // The catch is recorded together with the room it was made in.
                CatchLedger.Record(
                    Opponent.whisp,
                    LevelLoader.Instance != null ? LevelLoader.Instance.CurrentRoomId : null,
                    "caught");
                if (!PlayerParty.Add(Opponent.whisp))
                {
                    // A full party sends it to storage.
                    WhispStorage.Deposit(Opponent.whisp);
                    lines.Add(new BattleLine(Taal.Tekst(
                        "Your party is full, so {0} was sent to your storage. You can collect it from any PC.",
                        Opponent.whisp.DisplayName)));
                }
            }
            IsOver = true;
            PlayerWon = true;
            PlayerCaughtOpponent = true;
            return lines;
        }

        lines.Add(new BattleLine(
            Taal.Tekst("The Vessel could not hold it. {0}", CatchMechanic.DescribeChance(Opponent.whisp, strength)),
            "Battle/vessel_escaped"));

        OpponentActs(lines);
        EndOfTurn(lines);
        CheckForFaint(lines);
        return lines;
    }

    /// <summary>
    /// Uses a healing item during a battle, on a Whisp of the player's choice.
    ///
    /// Costs the turn - the opponent answers it.
    /// </summary>
    public List<BattleLine> UseHealingItem(ItemData item, WhispInstance target)
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (IsOver || item == null || target == null) { return lines; }

        // A refused item costs no turn, and the opponent does not act.
        if (!ItemUse.CanHelp(item, target))
        {
            lines.Add(new BattleLine(ItemUse.Refusal(item, target)));
            return lines;
        }

        lines.Add(new BattleLine(ItemUse.Apply(item, target), "Battle/item_used"));

        OpponentActs(lines);
        EndOfTurn(lines);
        CheckForFaint(lines);
        return lines;
    }

    /// <summary>
    /// Ends the battle without winning it. Only a battle against a wild Whisp that is not
    /// blocking a door allows this.
    /// </summary>
    public List<BattleLine> Flee()
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (!CanFlee)
        {
            lines.Add(new BattleLine(Taal.Tekst(NoRunning
                ? "There is nowhere to run to. It stands between you and the door."
                : "There is no running from a trainer battle!")));
            return lines;
        }

        // Fleeing, when allowed, always succeeds, and the opponent gets no turn.
        IsOver = true;
        PlayerFled = true;
        lines.Add(new BattleLine(Taal.Tekst("You got away safely.")));
        return lines;
    }

    // ---- Turn order -------------------------------------------------------

    /// <summary>
    /// Raises a score, for the opponent that reasons about its move, by how good the move is.
    ///
    /// A STAB attack, one which is likely to land, and one which would finish the
    /// player's Whisp outright are preferred.
    /// </summary>
    private float SharpenedScore(LearnedMove move, MoveDefinition definition, float score)
    {
        SpeciesDefinition attacker = Opponent.whisp.Species;
        if (definition.type == attacker.primaryType || (attacker.HasSecondaryType && definition.type == attacker.secondaryType))
        {
            // A move of the attacker's own type scores half as much again. Example: power 80,
            // super effective ×2 gives 160, and own type gives 240.
            score *= CriticalMultiplier;
        }

        // An accuracy of 0 counts as a sure hit, as in RollHit. Otherwise the score scales by the
        // hit chance: 240 at 90 becomes 216.
        float accuracy = definition.accuracy > 0 ? definition.accuracy / 100f : 1f;
        score *= accuracy;

        if (WouldFinish(definition))
        {
            // The bonus outweighs any plain score, but still scales by accuracy: a finishing move
            // at 90 accuracy gains 900.
            score += 1000f * accuracy;
        }
        return score;
    }

    /// <summary>
    /// Whether a move would be enough to faint the player's Whisp, going on the least damage it
    /// would deal if it lands, without a critical hit.
    /// </summary>
    private bool WouldFinish(MoveDefinition definition)
    {
        if (definition.power <= 0 || Player.whisp == null) { return false; }

        float effectiveness = TypeChart.Multiplier(
            definition.type, Player.whisp.Species.primaryType, Player.whisp.Species.secondaryType);
        bool physical = definition.category == "Physical";
        int attack = physical ? Opponent.EffectiveAttack : Opponent.EffectiveSpecialAttack;
        int defence = physical ? Player.EffectiveDefense : Player.EffectiveSpecialDefense;
        int level = Opponent.whisp.level;
        // This repeats the damage formula from CalculateDamage, but takes the lowest random factor
        // (0.85) and leaves out the critical hit, so true means the move faints the player's Whisp
        // on any roll, provided it lands. Example: level 50, power 40, attack 100, defence 100
        // gives floor(2*50/5+2) = 22, then floor(22*40*100/100/50) = 17, plus 2 = 19. A move of
        // the attacker's own type makes that 28.5, and with neutral effectiveness and ×0.85 it
        // comes to 24.2, enough for a Whisp with 24 health or less.
        float raw = Mathf.Floor(Mathf.Floor(Mathf.Floor(2f * level / 5f + 2f) * definition.power * attack / defence) / 50f) + 2f;
        SpeciesDefinition attacker = Opponent.whisp.Species;
        if (definition.type == attacker.primaryType || (attacker.HasSecondaryType && definition.type == attacker.secondaryType))
        {
            raw *= CriticalMultiplier;
        }
        raw *= effectiveness;
        raw *= 0.85f;
        return raw >= Player.whisp.currentHp;
    }

    private void OpponentActs(List<BattleLine> lines)
    {
        bool drinks = OpponentWantsVial();
        OpponentActs(drinks, drinks ? null : ChooseOpponentMove(), lines);
    }

    private void OpponentActs(bool drinks, LearnedMove move, List<BattleLine> lines)
    {
        if (drinks) { DrinkVial(lines); }
        else { PerformTurn(Opponent, Player, move, lines); }
    }

    private bool OpponentWantsVial()
    {
        if (OpponentHealingVials <= 0 || Opponent.whisp == null || Opponent.whisp.IsFainted)
        {
            return false;
        }
        // The opponent drinks only at two fifths of its maximum health or less, and only if at
        // least 12 health is missing (25 / 2 in integer division). Example: with MaxHp 15 the
        // threshold is 6, and at 5 health only 10 is missing, so it attacks instead. With MaxHp
        // 50, at 20 health 30 is missing, so it drinks.
        if (Opponent.whisp.currentHp > Opponent.whisp.MaxHp * VialThreshold)
        {
            return false;
        }

        // No point drinking a vial that would restore less than half of what it holds.
        return Opponent.whisp.MaxHp - Opponent.whisp.currentHp >= HealingVialAmount / 2;
    }

    private void DrinkVial(List<BattleLine> lines)
    {
        OpponentHealingVials--;
        int before = Opponent.whisp.currentHp;
        Opponent.whisp.Heal(HealingVialAmount);
        // Reports the health actually gained, which can be less than the vial holds.
        int healed = Opponent.whisp.currentHp - before;
        lines.Add(new BattleLine(
            Taal.Tekst("{0} used a Healing Vial on {1}. It recovered {2} health, and is back to {3} of {4}.",
                string.IsNullOrEmpty(Opponent.trainerName) ? Taal.Tekst("The opponent") : Opponent.trainerName, Opponent.whisp.DisplayName, healed, Opponent.whisp.currentHp, Opponent.whisp.MaxHp),
            "Battle/item_used"));
    }

    /// <summary>
    /// In the turn order: the move with the higher priority goes first. With equal
    /// priorities the faster Whisp goes first, and with equal speeds a coin decides.
    /// </summary>
    private bool DecidePlayerGoesFirst(LearnedMove playerMove, LearnedMove opponentMove)
    {
        // A side with no move, whether drinking, switching or out of power points, counts as
        // priority 0.
        int playerPriority = playerMove?.Definition?.priority ?? 0;
        int opponentPriority = opponentMove?.Definition?.priority ?? 0;
        if (playerPriority != opponentPriority)
        {
            return playerPriority > opponentPriority;
        }

        if (Player.EffectiveSpeed != Opponent.EffectiveSpeed)
        {
            return Player.EffectiveSpeed > Opponent.EffectiveSpeed;
        }
        // Only reached when both priority and speed are equal.
        return dice.Value < 0.5f;
    }

    // ---- Performing a move -----------------------------------------------

    /// <summary>
    /// Carries out one move, from the attacker's side to the defender's. An attacker who
    /// has fainted by then does nothing.
    /// </summary>
    private void PerformTurn(BattleParticipant attacker, BattleParticipant defender, LearnedMove move, List<BattleLine> lines)
    {
        if (IsOver || attacker.whisp == null || attacker.whisp.IsFainted) { return; }

        if (move == null)
        {
            lines.Add(new BattleLine(Taal.Tekst("{0} has no moves left and cannot attack.", Name(attacker))));
            return;
        }

        MoveDefinition definition = move.Definition;
        if (definition == null) { return; }

        if (!CanAct(attacker, lines)) { return; }

        // Power points are spent only once the Whisp is able to act. A flinch, sleep or paralysis
        // costs none, but a miss does. The value never goes below 0.
        move.currentPp = Mathf.Max(0, move.currentPp - 1);
        lines.Add(new BattleLine(Taal.Tekst("{0} used {1}!", Name(attacker), definition.name), BattleLine.MoveSound(definition.name)));

        if (!RollHit(definition, attacker, defender))
        {
            lines.Add(new BattleLine(Taal.Tekst("{0}'s attack missed!", Name(attacker)), "Battle/battle_miss"));
            return;
        }

        if (definition.IsStatus)
        {
            ApplyStatusMove(definition, attacker, defender, lines);
            return;
        }

        float effectiveness = TypeChart.Multiplier(definition.type, defender.whisp.Species.primaryType, defender.whisp.Species.secondaryType);
        // An immune defender takes no damage and triggers no drain, recoil, flinch or status.
        if (effectiveness <= 0f)
        {
            lines.Add(new BattleLine(Taal.Tekst("It doesn't affect {0}.", Name(defender))));
            return;
        }

        int healthBefore = defender.whisp.currentHp;
        defender.whisp.TakeDamage(CalculateDamage(attacker, defender, definition, effectiveness, out bool critical));
        int damage = healthBefore - defender.whisp.currentHp;

        if (critical)
        {
            lines.Add(new BattleLine(Taal.Tekst("A critical hit!"), "Battle/battle_critical"));
        }
        string describeEffect = TypeChart.Describe(effectiveness);
        if (!string.IsNullOrEmpty(describeEffect))
        {
            lines.Add(new BattleLine(describeEffect, effectiveness >= 2f ? "Battle/battle_super_effective" : "Battle/battle_not_very_effective"));
        }
        lines.Add(new BattleLine(Taal.Tekst("{0} took {1} damage and has {2} of {3} health left.", Name(defender), damage, defender.whisp.currentHp, defender.whisp.MaxHp)));

        ApplyAfterDamage(definition, attacker, defender, damage, lines);
    }

    private void ApplyAfterDamage(MoveDefinition definition, BattleParticipant attacker, BattleParticipant defender, int damage, List<BattleLine> lines)
    {
        if (definition.drainPercent > 0 && !attacker.whisp.IsFainted)
        {
            // Integer percentage, at least 1. Example: 7 damage at 50 percent drains 3.
            int drained = Mathf.Max(1, damage * definition.drainPercent / 100);
            int before = attacker.whisp.currentHp;
            attacker.whisp.Heal(drained);
            // An attacker already at full health drains nothing, and the line is left out.
            if (attacker.whisp.currentHp > before)
            {
                lines.Add(new BattleLine(Taal.Tekst("{0} drained health from {1} and has {2} of {3} left.", Name(attacker), Name(defender), attacker.whisp.currentHp, attacker.whisp.MaxHp)));
            }
        }

        if (definition.recoilPercent > 0)
        {
            int recoil = Mathf.Max(1, damage * definition.recoilPercent / 100);
            attacker.whisp.TakeDamage(recoil);
            lines.Add(new BattleLine(Taal.Tekst("{0} was hit by the recoil and has {1} of {2} left.", Name(attacker), attacker.whisp.currentHp, attacker.whisp.MaxHp)));
        }

        // A fainted defender gets no flinch or status.
        if (defender.whisp.IsFainted)
        {
            return;
        }

        if (definition.flinchChance > 0 && dice.Range(0, 100) < definition.flinchChance)
        {
            defender.flinched = true;
        }

        TryInflictStatus(definition, defender, lines);
    }

    private void TryInflictStatus(MoveDefinition definition, BattleParticipant target, List<BattleLine> lines, bool announceFailure = false)
    {
        if (string.IsNullOrEmpty(definition.inflictsStatus))
        {
            return;
        }

        // A statusChance of 0 or less means the status always comes if it can apply.
        int chance = definition.statusChance > 0 ? definition.statusChance : 100;
        if (dice.Range(0, 100) < chance && StatusConditions.CanApply(target.whisp, definition.inflictsStatus))
        {
            StatusConditions.Apply(target.whisp, definition.inflictsStatus, dice);
            lines.Add(new BattleLine(StatusConditions.AppliedLine(SideName(target), definition.inflictsStatus), BattleLine.StatusSound(definition.inflictsStatus)));
        }
        else if (announceFailure)
        {
            lines.Add(new BattleLine(Taal.Tekst("It had no effect on {0}.", SideName(target))));
        }
    }

    private bool CanAct(BattleParticipant attacker, List<BattleLine> lines)
    {
        // Flinching is checked before sleep, so a sleeping Whisp that flinches does not count down
        // its sleep that turn.
        if (attacker.flinched)
        {
            lines.Add(new BattleLine(Taal.Tekst("{0} flinched and could not move!", SideName(attacker))));
            return false;
        }

        WhispInstance whisp = attacker.whisp;
        if (whisp.status == "Sleep")
        {
            // The counter drops before it is tested, so a Whisp with 2 turns left sleeps through
            // one turn and then wakes and acts on the next.
            whisp.sleepTurnsLeft--;
            if (whisp.sleepTurnsLeft > 0)
            {
                lines.Add(new BattleLine(Taal.Tekst("{0} is fast asleep.", SideName(attacker))));
                return false;
            }
            whisp.ClearStatus();
            lines.Add(new BattleLine(Taal.Tekst("{0} woke up!", SideName(attacker))));
        }

        if (StatusConditions.BlocksMove(whisp.status, dice))
        {
            lines.Add(new BattleLine(Taal.Tekst("{0} is paralysed and could not move!", SideName(attacker))));
            return false;
        }

        return true;
    }

    /// <summary>
    /// A move with an accuracy of zero always lands.
    /// </summary>
    private bool RollHit(MoveDefinition definition, BattleParticipant attacker, BattleParticipant defender)
    {
        if (definition.accuracy <= 0)
        {
            return true;
        }

        float chance = definition.accuracy * attacker.AccuracyMultiplier / defender.EvasionMultiplier;
        // The chance can go above 100 through the multipliers, and then the move always lands.
        return dice.Range(0f, 100f) <= chance;
    }

    private void ApplyStatusMove(MoveDefinition definition, BattleParticipant attacker, BattleParticipant defender, List<BattleLine> lines)
    {
        // Only the stat change follows targetsSelf. The heal is always on the attacker.
        BattleParticipant target = definition.targetsSelf ? attacker : defender;

        if (!string.IsNullOrEmpty(definition.targetStat) && definition.targetStatStages != 0)
        {
            bool changed = target.ApplyStatChange(definition.targetStat, definition.targetStatStages);
            string stat = SpokenStatName(definition.targetStat);
            if (changed)
            {
                lines.Add(new BattleLine(Taal.Tekst(definition.targetStatStages < 0
                    ? "{0}'s {1} fell!" : "{0}'s {1} rose!", SideName(target), stat)));
            }
            else
            {
                lines.Add(new BattleLine(Taal.Tekst(definition.targetStatStages < 0
                    ? "{0}'s {1} won't go any lower!" : "{0}'s {1} won't go any higher!", SideName(target), stat)));
            }
        }

        if (definition.healsSelfPercent > 0)
        {
            int before = attacker.whisp.currentHp;
            attacker.whisp.Heal(Mathf.Max(1, attacker.whisp.MaxHp * definition.healsSelfPercent / 100));
            lines.Add(attacker.whisp.currentHp > before
                ? new BattleLine(Taal.Tekst("{0} mended itself, and has {1} of {2} health.", Name(attacker), attacker.whisp.currentHp, attacker.whisp.MaxHp))
                : new BattleLine(Taal.Tekst("{0} is already at full health.", Name(attacker))));
        }

        TryInflictStatus(definition, defender, lines, announceFailure: true);
    }

    // ---- Damage and the opponent -----------------------------------------

    private int CalculateDamage(BattleParticipant attacker, BattleParticipant defender, MoveDefinition definition, float effectiveness, out bool critical)
    {
        bool physical = definition.category == "Physical";
        int attack = physical ? attacker.EffectiveAttack : attacker.EffectiveSpecialAttack;
        int defence = physical ? defender.EffectiveDefense : defender.EffectiveSpecialDefense;
        int level = attacker.whisp.level;

        // Each step is floored in order, and changing that order changes the results. Example:
        // level 50, power 40, attack 100, defence 100 gives 22, then 17, plus 2 = 19. A move of
        // the attacker's own type makes that 28.5, and the random factor below then puts the final
        // damage between 24 and 28.
        float raw = Mathf.Floor(Mathf.Floor(Mathf.Floor(2f * level / 5f + 2f) * definition.power * attack / defence) / 50f) + 2f;

        SpeciesDefinition attackerSpecies = attacker.whisp.Species;
        if (definition.type == attackerSpecies.primaryType || (attackerSpecies.HasSecondaryType && definition.type == attackerSpecies.secondaryType))
        {
            raw *= CriticalMultiplier;
        }

        raw *= effectiveness;
        raw *= dice.Range(0.85f, 1.00f);

        // The critical roll comes after the random factor and multiplies what is left by 1.5, so
        // the 28.5 of the example becomes 42 at most.
        critical = dice.Range(0, 16) < CriticalHitInSixteen;
        if (critical)
        {
            raw *= CriticalMultiplier;
        }

        // A hit that gets this far always does at least 1 damage, since an immune defender has
        // already been turned away.
        return Mathf.Max(1, Mathf.FloorToInt(raw));
    }

    /// <summary>
    /// The opponent plays the move from its Whisp's moveset that scores highest: a damaging
    /// move by its power and how well its type hits the player's Whisp, a status move by a
    /// flat score.
    /// </summary>
    private LearnedMove ChooseOpponentMove()
    {
        if (Opponent.whisp == null) { return null; }

        LearnedMove best = null;
        // Starting below zero lets a move scoring 0 (a status that cannot be applied, or a type
        // with no effect) still be picked over nothing.
        float bestScore = -1f;
        foreach (LearnedMove move in Opponent.whisp.moves)
        {
            if (!move.HasPpLeft) { continue; }
            MoveDefinition definition = move.Definition;
            if (definition == null) { continue; }

            float score = definition.power;
            if (!definition.IsStatus)
            {
                score *= TypeChart.Multiplier(definition.type, Player.whisp.Species.primaryType, Player.whisp.Species.secondaryType);
                if (OpponentFightsSmart)
                {
                    score = SharpenedScore(move, definition, score);
                }
            }
            else if (string.IsNullOrEmpty(definition.inflictsStatus))
            {
                // A pure status move with no inflicted condition has no power of its own,
                // but still should be usable when nothing else is available - it scores
                // as a flat baseline rather than 0 this way.
                score = 15f;
            }
            else
            {
                score = StatusConditions.CanApply(Player.whisp, definition.inflictsStatus) ? 30f : 0f;
            }

            // Strictly greater, so on a tie the earlier move in the moveset wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = move;
            }
        }
        // Null when no move has power points left. PerformTurn then reports that it cannot attack.
        return best;
    }

    // ---- End of turn / fainting ------------------------------------------

    private void EndOfTurn(List<BattleLine> lines)
    {
        // Flinches are cleared before the IsOver check, so a flinch never carries into the next
        // turn or battle.
        Player.flinched = false;
        Opponent.flinched = false;

        if (IsOver) { return; }
        ApplyResidualDamage(Player, lines);
        ApplyResidualDamage(Opponent, lines);
    }

    private void ApplyResidualDamage(BattleParticipant side, List<BattleLine> lines)
    {
        if (side.whisp == null || side.whisp.IsFainted) { return; }

        int damage = StatusConditions.ResidualDamage(side.whisp);
        if (damage <= 0) { return; }

        string condition = side.whisp.status;
        side.whisp.TakeDamage(damage);
        lines.Add(new BattleLine(Taal.Tekst("{0} It has {1} of {2} health left.", StatusConditions.ResidualLine(SideName(side), condition), side.whisp.currentHp, side.whisp.MaxHp), BattleLine.StatusSound(condition)));
    }

    /// <summary>
    /// Checks whether either side's whisp has just fainted, and whether that ends the battle.
    /// Returns true when the battle is over, so callers can stop processing.
    /// </summary>
    private bool CheckForFaint(List<BattleLine> lines)
    {
        if (IsOver) { return true; }

        // The opponent's side is checked first, and while its faint stands, the player's side is
        // not examined.
        if (Opponent.whisp != null && Opponent.whisp.IsFainted)
        {
            // A faint that was already announced, with its replacement waiting for
            // SendOutPendingOpponent. The turn stops without saying it again or awarding
            // experience twice.
            if (PendingOpponentEntry != null) { return true; }
            // CheckForFaint runs several times in one turn. This keeps the same faint from being
            // announced or rewarded a second time, including while the opponent picks its own
            // replacement.
            if (announcedOpponentFaint == Opponent.whisp) { return true; }
            announcedOpponentFaint = Opponent.whisp;

            lines.Add(new BattleLine(Taal.Tekst("{0} fainted!", Name(Opponent)), BattleLine.FaintSound(Opponent.whisp)));
            AwardExperience(lines);
            WhispInstance next = FirstHealthy(opponentTeam);
            if (next == null)
            {
                IsOver = true;
                PlayerWon = true;
                return true;
            }
            // Queued rather than sent out at once, so the rest of this turn's lines still speak of
            // the fainted Whisp.
            if (!OpponentChoosesOwnReplacement)
            {
                // The screen sends it out once it has read the faint - so later lines still come out first.
                PendingOpponentEntry = next;
            }
            // Otherwise the opponent picks its own replacement - but the battle is not over yet.
            return true;
        }

        if (Player.whisp != null && Player.whisp.IsFainted)
        {
            // Same guard for the player's side: one announcement per fainted Whisp.
            if (announcedFaint == Player.whisp) { return true; }
            announcedFaint = Player.whisp;
            lines.Add(new BattleLine(Taal.Tekst("{0} fainted!", Name(Player)), BattleLine.FaintSound(Player.whisp)));
            if (FirstHealthy(playerTeam) == null)
            {
                IsOver = true;
                PlayerWon = false;
                return true;
            }
            // Otherwise the screen comes to its own decision, later - it has to read
            // the lines it is sent back first.
            return true;
        }

        return false;
    }

    public WhispInstance PendingOpponentEntry { get; private set; }

    /// <summary>
    /// Brings the queued opponent Whisp into the field, and lists what to say about it.
    /// </summary>
    public List<BattleLine> SendOutPendingOpponent()
    {
        List<BattleLine> lines = new List<BattleLine>();
        WhispInstance next = PendingOpponentEntry;
        PendingOpponentEntry = null;
        if (next == null) { return lines; }

        Opponent.whisp = next;
        Opponent.ResetStages();
        // Experience for the next opponent goes only to Whisps that face it, starting with the one
        // already on the field.
        participants.Clear();
        if (Player.whisp != null && !Player.whisp.IsFainted)
        {
            participants.Add(Player.whisp);
        }
        lines.Add(new BattleLine(SendOutLine(Opponent, next), BattleLine.CrySound(next)));
        lines.Add(new BattleLine(WhispDescriber.Summarise(next)));
        return lines;
    }

    /// <summary>
    /// Whether the player must stop and choose which Whisp to send out before the turn goes on.
    /// </summary>
    public bool PlayerNeedsReplacement
    {
        get { return !IsOver && (Player.whisp == null || Player.whisp.IsFainted); }
    }

    /// <summary>
    /// Whether the opponent, choosing its own replacements, must send out another Whisp.
    /// </summary>
    public bool OpponentNeedsReplacement
    {
        get
        {
            return !IsOver && OpponentChoosesOwnReplacement
                && (Opponent.whisp == null || Opponent.whisp.IsFainted);
        }
    }

    // ---- Settling up after a faint ---------------------------------------

    /// <summary>
    /// Shares a fainted Whisp's experience out between the Whisps that fought it, and
    /// says what happened - how much was won, any level gained, any moves learnt or
    /// evolution made. Each winner gets an equal share.
    /// </summary>
    private void AwardExperience(List<BattleLine> lines)
    {
        if (!AwardsExperience) { return; }
        List<WhispInstance> winners = new List<WhispInstance>();
        foreach (WhispInstance whisp in participants)
        {
            // A Whisp that fought but has since fainted gets no share.
            if (whisp != null && !whisp.IsFainted) { winners.Add(whisp); }
        }
        if (winners.Count == 0) { return; }

        int total = ExperienceTable.ExperienceReward(Opponent.whisp.Species, Opponent.whisp.level, opponentIsTrainer);
        // Integer division, at least 1 each. Example: 100 points among 3 winners gives 33 each,
        // and the leftover 1 is not handed out.
        int each = Mathf.Max(1, total / winners.Count);
        if (winners.Count > 1)
        {
            lines.Add(new BattleLine(
                Taal.Tekst("{0} experience points, shared between {1} Whisps: {2} each.", total, winners.Count, each),
                BattleLine.ExperienceSound(FractionOfBar(winners[0], each))));
        }

        foreach (WhispInstance winner in winners)
        {
            GiveExperience(winner, each, sayTheTotal: winners.Count == 1, lines: lines);
        }
    }

    /// <summary>
    /// How much of the experience bar for the Whisp's current level a given amount fills, as a fraction.
    /// </summary>
    private static float FractionOfBar(WhispInstance whisp, int amount)
    {
        int from = ExperienceTable.TotalExperienceForLevel(whisp.level);
        int to = ExperienceTable.TotalExperienceForLevel(whisp.level + 1);
        // Max(1, ...) guards against a zero-width bar, which would mean dividing by zero.
        return (float)amount / Mathf.Max(1, to - from);
    }

    private void GiveExperience(WhispInstance earner, int amount, bool sayTheTotal, List<BattleLine> lines)
    {
        int levelBefore = earner.level;
        // Measured against the bar of the level before the gain, so it can exceed 1 when a level
        // is gained.
        float fraction = FractionOfBar(earner, amount);
        int levelsGained = earner.GainExperience(amount);

        if (sayTheTotal)
        {
            lines.Add(new BattleLine(
                Taal.Tekst("{0} gained {1} experience points.", earner.DisplayName, amount),
                BattleLine.ExperienceSound(fraction)));
        }

        if (levelsGained <= 0) { return; }

        lines.Add(new BattleLine(Taal.Tekst("{0} grew to level {1}!", earner.DisplayName, earner.level), "Battle/level_up"));
        lines.Add(new BattleLine(Taal.Tekst("Its health is now {0} of {1}.", earner.currentHp, earner.MaxHp)));

        string warning = Obedience.WarningFor(earner);
        if (!string.IsNullOrEmpty(warning))
        {
            lines.Add(new BattleLine(warning));
        }

        // New moves are settled before evolution, so they are learned under the species the Whisp
        // had when it levelled.
        HandleNewMoves(earner, levelBefore, lines);
        HandleEvolution(earner, lines);
    }

    private void HandleNewMoves(WhispInstance winner, int levelBefore, List<BattleLine> lines)
    {
        // Uses the level from before the gain, so every level passed in a multi-level jump is
        // covered.
        IEnumerable<string> due = winner.MovesLearnedBetween(levelBefore, winner.level);

        foreach (string moveName in due)
        {
            if (winner.HasRoomForAnotherMove)
            {
                winner.TryLearnMove(moveName);
                lines.Add(new BattleLine(Taal.Tekst("{0} learned {1}!", winner.DisplayName, moveName)));
            }
            else
            {
                // With no free slot, the move is queued in PendingMoveChoices instead of replacing
                // one, and nothing here empties that list.
                PendingMoveChoices.Add(new PendingMoveChoice { whisp = winner, moveName = moveName });
            }
        }
    }

    private void HandleEvolution(WhispInstance winner, List<BattleLine> lines)
    {
        // Read before TryEvolve, since the name may change.
        string oldName = winner.DisplayName;
        string newName = winner.TryEvolve();
        if (string.IsNullOrEmpty(newName)) { return; }

        lines.Add(new BattleLine(Taal.Tekst("What? {0} is changing!", oldName), "Battle/evolution", holdSeconds: 4.5f));
        lines.Add(new BattleLine(Taal.Tekst("It grew into {0}!", newName), BattleLine.CrySound(winner)));
        lines.Add(new BattleLine(WhispDescriber.Summarise(winner)));
    }

    // ---- Names -------------------------------------------------------------

    private static string SpokenStatName(string statName)
    {
        switch (statName)
        {
            case "SpecialAttack":
                return Taal.Tekst("Special Attack");
            case "SpecialDefense":
                return Taal.Tekst("Special Defense");
            default:
                return Taal.Tekst(statName);
        }
    }

    /// <summary>
    /// How a side's Whisp is named in a line: "your" or "the opposing", seen from the side
    /// being spoken for, or by its trainer in a demonstration.
    /// </summary>
    private string SideName(BattleParticipant participant)
    {
        if (participant.whisp == null) { return Taal.Tekst("It"); }
        if (IsDemonstration) { return Name(participant); }

        // "Your" follows the side being spoken for, not always the player.
        bool ours = SpeakingForOpponent ? participant == Opponent : participant == Player;
        return Taal.Tekst(ours ? "Your {0}" : "The opposing {0}", participant.whisp.DisplayName);
    }

    private string SendOutLine(BattleParticipant side, WhispInstance next)
    {
        bool ours = SpeakingForOpponent ? side == Opponent : side == Player;
        if (ours)
        {
            return Taal.Tekst("Go, {0}!", next.DisplayName);
        }
        // A wild side has no trainer to name.
        if (!side.IsTrained)
        {
            return Taal.Tekst("{0} came out!", next.DisplayName);
        }
        return Taal.Tekst("{0} sent out {1}!", side.trainerName, next.DisplayName);
    }

    private static string Name(BattleParticipant participant)
    {
        if (participant.whisp == null) { return Taal.Tekst("It"); }
        // A wild Whisp goes by its own name, a trained one as its trainer's.
        if (!participant.IsTrained) { return participant.whisp.DisplayName; }
        return Taal.Tekst("{0}'s {1}", participant.trainerName, participant.whisp.DisplayName);
    }

    // ---- Face-to-face battles ----------------------------------------------

    /// <summary>
    /// Plays one turn of a face-to-face battle, with both sides' choices known.
    ///
    /// A Whisp that fainted last turn is replaced first, before anyone has moved, so that the
    /// turn is played between the two new ones in whatever order their moves decide.
    /// </summary>
    public List<BattleLine> PlayPvpTurn(PvpChoice player, PvpChoice opponent)
    {
        List<BattleLine> lines = new List<BattleLine>();
        if (IsOver) { return lines; }

        bool playerGivesUp = player.action == PvpAction.GiveUp;
        bool opponentGivesUp = opponent.action == PvpAction.GiveUp;
        if (playerGivesUp || opponentGivesUp)
        {
            if (playerGivesUp && opponentGivesUp)
            {
                lines.Add(new BattleLine(Taal.Tekst("You both walked away from it.")));
            }
            else if (SpeakingForOpponent ? opponentGivesUp : playerGivesUp)
            {
                lines.Add(new BattleLine(Taal.Tekst("You gave the battle up.")));
            }
            else
            {
                lines.Add(new BattleLine(Taal.Tekst("{0} gave the battle up.", (playerGivesUp ? Player : Opponent).trainerName)));
            }
            IsOver = true;
            // When both sides give up, the player does not win.
            PlayerWon = opponentGivesUp && !playerGivesUp;
            return lines;
        }

        if (Player.whisp == null || Player.whisp.IsFainted)
        {
            // With no healthy Whisp left, the battle ends here, before any move or end-of-turn
            // damage.
            if (!BringInPlayer(player.index, lines)) { return lines; }
            // Turning the choice into a switch to the same index makes SwapPlayerTo find either
            // the Whisp just brought in or a fainted one, and return false. The choice is no
            // longer a move, so the replaced side does not also attack this turn.
            player = PvpChoice.Bring(player.index);
        }
        if (Opponent.whisp == null || Opponent.whisp.IsFainted)
        {
            if (!BringInOpponent(opponent.index, lines)) { return lines; }
            opponent = PvpChoice.Bring(opponent.index);
        }

        // Switches happen before any move, and a side that switched does not attack. Its null move
        // counts as priority 0 for turn order.
        bool playerSwapped = false;
        bool opponentSwapped = false;
        if (player.action == PvpAction.Switch)
        {
            playerSwapped = SwapPlayerTo(player.index, lines);
        }
        if (opponent.action == PvpAction.Switch)
        {
            opponentSwapped = SwapOpponentTo(opponent.index, lines);
        }

        LearnedMove playerMove = player.action == PvpAction.Move && !playerSwapped ? MoveAt(Player.whisp, player.index) : null;
        LearnedMove opponentMove = opponent.action == PvpAction.Move && !opponentSwapped ? MoveAt(Opponent.whisp, opponent.index) : null;

        if (DecidePlayerGoesFirst(playerMove, opponentMove))
        {
            if (playerMove != null)
            {
                PerformTurn(Player, Opponent, playerMove, lines);
            }
            if (!CheckForFaint(lines) && opponentMove != null)
            {
                PerformTurn(Opponent, Player, opponentMove, lines);
            }
        }
        else
        {
            if (opponentMove != null)
            {
                PerformTurn(Opponent, Player, opponentMove, lines);
            }
            if (!CheckForFaint(lines) && playerMove != null)
            {
                PerformTurn(Player, Opponent, playerMove, lines);
            }
        }

        EndOfTurn(lines);
        CheckForFaint(lines);
        return lines;
    }

    private static LearnedMove MoveAt(WhispInstance whisp, int index)
    {
        // An index out of range, or a move with no power points, gives null, and that side does
        // nothing this turn.
        if (whisp == null || index < 0 || index >= whisp.moves.Count) { return null; }
        if (!whisp.moves[index].HasPpLeft) { return null; }
        return whisp.moves[index];
    }

    /// <summary>
    /// The healthy Whisp at index, or the first healthy one in the team when that is not one.
    /// </summary>
    private static WhispInstance HealthyAt(List<WhispInstance> team, int index)
    {
        // An out-of-range, empty or fainted choice falls back to the first healthy Whisp, so a bad
        // index still brings someone in.
        if (index >= 0 && index < team.Count && team[index] != null && !team[index].IsFainted)
        {
            return team[index];
        }
        return FirstHealthy(team);
    }

    private bool BringInPlayer(int index, List<BattleLine> lines)
    {
        WhispInstance replacement = HealthyAt(playerTeam, index);
        if (replacement == null)
        {
            IsOver = true;
            PlayerWon = false;
            return false;
        }
        Player.whisp = replacement;
        Player.ResetStages();
        participants.Add(replacement);
        lines.Add(new BattleLine(SendOutLine(Player, replacement), BattleLine.CrySound(replacement)));
        return true;
    }

    private bool BringInOpponent(int index, List<BattleLine> lines)
    {
        WhispInstance replacement = HealthyAt(opponentTeam, index);
        if (replacement == null)
        {
            IsOver = true;
            PlayerWon = true;
            return false;
        }
        Opponent.whisp = replacement;
        Opponent.ResetStages();
        participants.Clear();
        if (Player.whisp != null && !Player.whisp.IsFainted)
        {
            participants.Add(Player.whisp);
        }
        lines.Add(new BattleLine(SendOutLine(Opponent, replacement), BattleLine.CrySound(replacement)));
        return true;
    }

    private bool SwapPlayerTo(int index, List<BattleLine> lines)
    {
        if (index < 0 || index >= playerTeam.Count) { return false; }
        WhispInstance replacement = playerTeam[index];
        if (replacement == null || replacement.IsFainted || replacement == Player.whisp) { return false; }

        Player.whisp = replacement;
        Player.ResetStages();
        participants.Add(replacement);
        lines.Add(new BattleLine(SendOutLine(Player, replacement), BattleLine.CrySound(replacement)));
        return true;
    }

    private bool SwapOpponentTo(int index, List<BattleLine> lines)
    {
        if (index < 0 || index >= opponentTeam.Count) { return false; }
        WhispInstance replacement = opponentTeam[index];
        if (replacement == null || replacement.IsFainted || replacement == Opponent.whisp) { return false; }

        Opponent.whisp = replacement;
        Opponent.ResetStages();
        participants.Clear();
        if (Player.whisp != null && !Player.whisp.IsFainted)
        {
            participants.Add(Player.whisp);
        }
        lines.Add(new BattleLine(SendOutLine(Opponent, replacement), BattleLine.CrySound(replacement)));
        return true;
    }

    /// <summary>
    /// A move a Whisp is due to learn while it has no room for it, waiting for the player
    /// to say which of its moves, or the new one, is to go.
    /// </summary>
    public class PendingMoveChoice
    {
        public WhispInstance whisp;
        public string moveName;
    }

    public List<PendingMoveChoice> PendingMoveChoices { get; } = new List<PendingMoveChoice>();

    /// <summary>
    /// What one side does in a face-to-face turn: use a move, bring in a Whisp, or give up.
    /// </summary>
    public struct PvpChoice
    {
        public PvpAction action;
        public int index;

        public static PvpChoice Attack(int moveIndex) { return new PvpChoice { action = PvpAction.Move, index = moveIndex }; }
        public static PvpChoice Bring(int partyIndex) { return new PvpChoice { action = PvpAction.Switch, index = partyIndex }; }
        /// <summary>
        /// index stays 0 and is ignored by Write.
        /// </summary>
        public static PvpChoice Surrender() { return new PvpChoice { action = PvpAction.GiveUp }; }

        public string Write()
        {
            switch (action)
            {
                case PvpAction.Move:
                    // The format is kind, colon, index, as Read expects.
                    return "move:" + index.ToString();
                case PvpAction.Switch:
                    return "switch:" + index.ToString();
                default:
                    return "give_up";
            }
        }

        /// <summary>
        /// Reads a choice written by Write. Anything that cannot be read is taken as giving up.
        /// </summary>
        public static PvpChoice Read(string text)
        {
            // An empty or null text, a negative or unreadable number, or an unknown kind all read
            // as giving up. "move:2" and "switch:0" round-trip with Write.
            if (string.IsNullOrEmpty(text) || text == "give_up")
            {
                return Surrender();
            }
            int colon = text.IndexOf(':');
            int number;
            if (colon < 0 || !int.TryParse(text.Substring(colon + 1), out number) || number < 0)
            {
                return Surrender();
            }
            string kind = text.Substring(0, colon);
            if (kind == "move")
            {
                return Attack(number);
            }
            if (kind == "switch")
            {
                return Bring(number);
            }
            return Surrender();
        }
    }

    public enum PvpAction { Move, Switch, GiveUp }
}
