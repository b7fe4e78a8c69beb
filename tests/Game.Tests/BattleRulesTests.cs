using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The battle engine's rules that every fight rests on: what a blow and its recoil take, and a
/// give-up between two players told from each player's own side.
/// </summary>
public class BattleRulesTests
{
    static WhispInstance Knowing(string species, int level, string move)
    {
        WhispInstance whisp = WhispInstance.Create(species, level);
        whisp.moves.Clear();
        whisp.moves.Add(new LearnedMove { moveName = move, currentPp = 15 });
        return whisp;
    }

    static string Said(List<BattleLine> lines) => string.Join(" ", lines.Select(line => line.text));

    [Fact]
    public void ABlowTakesNoMoreThanTheHealthLeftAndTheRecoilFollowsWhatItTook()
    {
        TestWorld.Fresh();
        WhispInstance brute = Knowing("Pyrebrute", 62, "Blaze Rush");
        WhispInstance sprout = Knowing("Sproutle", 5, "Tackle");
        BattleEngine engine = new BattleEngine(new List<WhispInstance> { brute },
            new List<WhispInstance> { sprout }, "Ann", new BattleDice(7));

        string said = Said(engine.PlayPvpTurn(BattleEngine.PvpChoice.Attack(0), BattleEngine.PvpChoice.Attack(0)));

        Assert.Contains("took " + sprout.MaxHp + " damage and has 0 of " + sprout.MaxHp + " health left", said);
        // Blaze Rush costs a third of what the blow took: 33 per cent of Sproutle's whole health.
        Assert.Equal(brute.MaxHp - sprout.MaxHp * 33 / 100, brute.currentHp);
        Assert.True(engine.PlayerWon);
    }

    [Fact]
    public void AGiveUpBetweenTwoPlayersIsToldFromEachSide()
    {
        TestWorld.Fresh();
        foreach (bool hostGivesUp in new[] { true, false })
        {
            // The joining player's engine: the host's team on the player side, as on the host's.
            BattleEngine joiner = new BattleEngine(new List<WhispInstance> { Knowing("Sproutle", 5, "Tackle") },
                new List<WhispInstance> { Knowing("Kindlepaw", 5, "Tackle") }, "Hosta", new BattleDice(7));
            joiner.SpeakingForOpponent = true;
            BattleEngine.PvpChoice giveUp = BattleEngine.PvpChoice.Surrender(), fight = BattleEngine.PvpChoice.Attack(0);

            string said = Said(hostGivesUp ? joiner.PlayPvpTurn(giveUp, fight) : joiner.PlayPvpTurn(fight, giveUp));

            Assert.Equal(hostGivesUp ? "Hosta gave the battle up." : "You gave the battle up.", said);
            Assert.Equal(!hostGivesUp, joiner.PlayerWon);
        }
    }
}
