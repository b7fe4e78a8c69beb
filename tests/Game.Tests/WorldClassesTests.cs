/*
 * Checks the world classes by driving them as a player would: pressing keys, choosing menu options
 * by their spoken labels and stepping frames, then asserting on the game's state and speech. The
 * constructor gives each test a fresh world with the session active, no cutscene or guide marked
 * as playing, and a menu host with no menu left open. Dispose closes any menu and ends the
 * session. Menu labels are built through Taal.Tekst with the same format and numbers the game
 * uses, so each choice matches the game's own text. SceneProbe and Vial supply a scene an NPC can
 * start and a healing item with known numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The world classes through their callers: Enter on a person, the bed and the blackout, the lab's
/// finale, the bank at the PC, the shop's amount wheel, a quick key, the help, the party's details
/// and the battle dice.
/// </summary>
public class WorldClassesTests : IDisposable
{
    /// <summary>A fresh world with a menu host and the player in control.</summary>
    public WorldClassesTests()
    {
        TestWorld.Fresh();
        GameSession.IsActive = true;
        GameplayInput.CutscenePlaying = false;
        GameplayInput.GuidePlaying = false;
        new GameObject("Menus").AddComponent<AccessibleMenu>();
        // A menu left open by an earlier test would block play.
        while (AccessibleMenu.IsOpen) AccessibleMenu.CancelForTesting();
    }

    public void Dispose()
    {
        while (AccessibleMenu.IsOpen) AccessibleMenu.CancelForTesting();
        GameSession.IsActive = false;
    }

    /// <summary>Stands in for one of the scene classes an NPC hands over to.</summary>
    private class SceneProbe : MonoBehaviour, IInteractScene
    {
        /// <summary>
        /// Counts Begin calls, so a test can tell the scene started exactly once.
        /// </summary>
        public int begun;
        public void Begin() { begun++; }
    }

    static ItemData Vial()
    {
        // 20 health for 250 credits, the numbers the shop and quick-key tests count with.
        return new ItemData { name = "Healing Vial", healAmount = 20, description = "Restores twenty health.", category = "Items", price = 250 };
    }

    [Fact]
    public void EnterNextToAnNpcStartsItsScene()
    {
        new GameObject("Player").AddComponent<PlayerInteractor>();
        GameObject npc = new GameObject("Guest");
        // One unit to the player's side, with a collider for the interactor to find.
        npc.transform.position = new Vector3(1f, 0f, 0f);
        npc.AddComponent<BoxCollider>();
        npc.AddComponent<NPC>().npcName = "Guest";
        SceneProbe scene = npc.AddComponent<SceneProbe>();
        // Two frames let the new components start before a key is pressed.
        TestWorld.Frames(2);

        Input.Press(KeyCode.Return);
        TestWorld.Frames(1);

        // One press of Enter begins the NPC's scene once.
        Assert.Equal(1, scene.begun);
    }

    [Fact]
    public void TheBedBecomesTheRestPointAndABlackoutCarriesThePlayerBackThere()
    {
        GameObject player = new GameObject("Player");
        player.AddComponent<CharacterController>();
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = player.transform;
        WhispInstance whisp = WhispInstance.Create("Sproutle", 5);
        PlayerParty.RestoreAll(new[] { whisp });
        // Clears any rest point left from before, so Known below comes from the bed.
        RestPoint.Reset();

        Assert.True(loader.LoadRoom("testtown_your_room"));
        // The spot by the bed; the blackout must bring the player back to within 0.01 of it.
        Vector3 byTheBed = new Vector3(-3f, 1f, 2.5f);
        player.transform.position = byTheBed;
        // The prop whose interaction heals Whisps is the bed, and using it records this room as
        // the rest point.
        UnityEngine.Object.FindObjectsOfType<RoomProp>().First(p => p.interactionType == "heal_whisp").Interact();

        Assert.True(RestPoint.Known);
        Assert.Equal("testtown_your_room", RestPoint.RoomId);
        Assert.Equal("Your Bedroom", RestPoint.DisplayName);

        // Somewhere else, hurt, and beaten.
        Assert.True(loader.LoadRoom("testtown_your_house"));
        // One health point left, so the full health checked below shows that the blackout healed
        // the party.
        whisp.currentHp = 1;
        Blackout.Request();

        // The blackout is over once nothing is pending, no cutscene is marked as playing and the
        // loader is back in the bedroom; 30 seconds caps the wait.
        Assert.True(TestWorld.Until(() => !Blackout.Pending && !GameplayInput.CutscenePlaying
            && loader.CurrentRoomId == "testtown_your_room", 30f));
        Assert.True(Vector3.Distance(byTheBed, player.transform.position) < 0.01f, player.transform.position.ToString());
        Assert.Equal(whisp.MaxHp, whisp.currentHp);
    }

    [Fact]
    public void TheMoveTutorInRuponPutsBackAForgottenMoveAndSaysSoWhenThereIsNone()
    {
        GameObject player = new GameObject("Player");
        player.AddComponent<CharacterController>();
        player.AddComponent<PlayerInteractor>();
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = player.transform;
        WhispInstance young = WhispInstance.Create("Kindlepaw", 3);
        WhispInstance older = WhispInstance.Create("Kindlepaw", 9);
        // Taking Ember from the level 9 Kindlepaw leaves it exactly one move to put back.
        older.moves.RemoveAll(move => move.moveName == "Ember");
        WhispInstance hardened = WhispInstance.Create("Humgrub", 18);
        // Harden, taken from the level 18 Humgrub, is among the moves the tutor offers back.
        hardened.moves.RemoveAll(move => move.moveName == "Harden");
        PlayerParty.RestoreAll(new[] { young, older, hardened });
        Assert.True(loader.LoadRoom("rupon_town"));
        Transform tutor = UnityEngine.Object.FindObjectsOfType<MoveTutorNpc>().Single().transform;
        // 1.5 units in front of the tutor along the z axis, close enough for Enter to reach her.
        player.transform.position = tutor.position + new Vector3(0f, 0f, -1.5f);
        TestWorld.Frames(2);

        // Enter speaks her greeting, and Enter again goes on from it to her question.
        Input.Press(KeyCode.Return);
        TestWorld.Frames(2);
        Assert.True(DialogueGate.IsSpeaking);
        Input.Press(KeyCode.Return);
        // Until waits for the menu with her question to open.
        Assert.True(TestWorld.Until(() => AccessibleMenu.IsOpen));
        // Each label gives the Whisp's level and how many moves it could relearn; choosing one
        // with none speaks the refusal.
        Assert.True(AccessibleMenu.Choose("Kindlepaw, level 3, nothing to put back"));
        Assert.StartsWith("Kindlepaw already knows everything it is old enough to know.", SapiSpeech.LastSpoken);
        // A move that never misses is told so, not given an accuracy of minus one.
        Assert.True(AccessibleMenu.Choose("Humgrub, level 18, 2 moves to put back"));
        Assert.Contains(AccessibleMenu.OpenOptions, option => option.StartsWith("Harden, Normal type, status, never misses, 30 power points."));
        // Back leaves Humgrub's move list and returns to the party list.
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Back")));
        Assert.True(AccessibleMenu.Choose("Kindlepaw, level 9, one move to put back"));
        // Ember is the only move offered to the level 9 Kindlepaw.
        Assert.StartsWith("Ember", AccessibleMenu.OpenOptions[0]);
        // Choosing it teaches the move back.
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);

        Assert.True(older.KnowsMove("Ember"));
        Assert.StartsWith("Kindlepaw remembered Ember.", SapiSpeech.LastSpoken);
    }

    [Fact]
    public void TheLabFinaleLeftHalfwayPlaysAgainOnTheNextVisit()
    {
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = new GameObject("Player").transform;
        PlayerParty.RestoreAll(new[] { WhispInstance.Create("Kindlepaw", 5) });
        // The invitation flag makes the lab start its finale on entry.
        GameFlags.RestoreAll(new[] { LabFinale.InvitedFlag });
        int started = 0;
        // Counts each start of the finale by its log line.
        void Count(string line, string stack, LogType type) { if (line == "Lab finale: starting.") started++; }
        Application.logMessageReceived += Count;
        try
        {
            Assert.True(loader.LoadRoom("testtown_lab"));
            // The first visit starts the finale once.
            Assert.True(TestWorld.Until(() => started == 1, 5f));
            // Out through the door while the professor is still talking, and straight back.
            Assert.True(loader.LoadRoom("testtown"));
            TestWorld.Frames(2);
            Assert.True(loader.LoadRoom("testtown_lab"));
            // Leaving and coming back before it ends starts it a second time.
            Assert.True(TestWorld.Until(() => started == 2, 5f));
        }
        finally
        {
            // The handler and the flag are removed even when an assert fails, so later tests do
            // not count or see them.
            Application.logMessageReceived -= Count;
            GameFlags.RestoreAll(null);
        }
    }

    [Fact]
    public void ThePcBankTakesCreditsInAndPaysThemOut()
    {
        // After Reset the wallet holds 2500 credits: paying in 1000 leaves 1500, and taking out
        // 500 brings it to 2000.
        PlayerWallet.Reset();
        BankAccount.Reset();
        RoomProp pc = new GameObject("Desk").AddComponent<RoomProp>();
        pc.interactionType = "pc_storage";

        pc.Interact();
        // The bank option shows 0 credits on account at first.
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Bank, {0} credits on account", 0)));
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Deposit credits")));
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("{0} credits", 1000)));
        Assert.Equal(1500, PlayerWallet.Credits);
        Assert.Equal(1000, PlayerWallet.BankedCredits);
        // After each move of credits, the menu title starts with the confirmation.
        Assert.StartsWith(Taal.Tekst("Paid in {0} credits.", 1000), AccessibleMenu.CurrentTitle);

        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Withdraw credits")));
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("{0} credits", 500)));
        Assert.Equal(2000, PlayerWallet.Credits);
        Assert.Equal(500, PlayerWallet.BankedCredits);
        Assert.StartsWith(Taal.Tekst("Took out {0} credits.", 500), AccessibleMenu.CurrentTitle);
    }

    [Fact]
    public void TheAccountPaysOnePerCentForEveryWholeTwoHoursAndRefusesOverdrawing()
    {
        // 10000 credits in the bank and none in hand.
        PlayerWallet.RestoreAll(0, 10000);
        // Last paid 4.5 hours ago, so two whole two-hour periods are due.
        long paidUpTo = DateTime.UtcNow.Ticks - TimeSpan.FromHours(4.5).Ticks;
        BankAccount.Restore(paidUpTo);

        BankAccount.Settle(true);

        // 10000 earns 100, then 10100 earns 101; the half period left over keeps counting.
        Assert.Equal(10201, PlayerWallet.BankedCredits);
        // The mark moves forward only by the two paid periods, 4 hours, so the remaining 0.5 hour
        // counts toward the next payment.
        Assert.Equal(paidUpTo + TimeSpan.FromHours(4).Ticks, BankAccount.LastInterestTicks);

        // 20000 is more than the 10201 on account, so nothing is taken out.
        Assert.Equal(0, BankAccount.Withdraw(20000));
        // Nothing is in hand, so a deposit of one moves nothing and returns 0.
        Assert.Equal(0, BankAccount.Deposit(1));
        Assert.Equal(10201, PlayerWallet.BankedCredits);
        Assert.Equal(0, PlayerWallet.Credits);
    }

    [Fact]
    public void TheShopSellsSeveralAtOnceThroughTheWheel()
    {
        // The 2500 credits from Reset buy at most 10 vials at 250 each.
        PlayerWallet.Reset();
        PlayerInventory.RestoreAll(null);
        ShopMenu.Open("the stall", new[] { Vial() });

        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Buy")));
        Assert.True(AccessibleMenu.Choose(AccessibleMenu.OpenOptions.First(o => o.Contains("Healing Vial"))));
        List<string> wheel = AccessibleMenu.OpenOptions.ToList();
        // The wheel starts at one vial for 250 credits.
        Assert.Equal(Taal.Tekst("{0} for {1} credits", 1, 250), wheel[0]);
        // The option before last is 10 vials for 2500, marked as all you can afford, and Cancel
        // comes last.
        Assert.Equal(Taal.Tekst("{0} for {1} credits, {2}", 10, 2500, Taal.Tekst("all you can afford")), wheel[wheel.Count - 2]);
        Assert.Equal(Taal.Tekst("Cancel"), wheel[wheel.Count - 1]);

        // Four vials cost 1000, leaving 1500.
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("{0} for {1} credits", 4, 1000)));

        Assert.Equal(4, PlayerInventory.Items.Count(i => i.name == "Healing Vial"));
        Assert.Equal(1500, PlayerWallet.Credits);
    }

    [Fact]
    public void ANumberKeyUsesTheItemSetOnIt()
    {
        WhispInstance whisp = WhispInstance.Create("Sproutle", 5);
        whisp.currentHp = 1;
        PlayerParty.RestoreAll(new[] { whisp });
        PlayerInventory.RestoreAll(new[] { Vial() });
        QuickItems.RestoreAll(null);
        // Puts the vial on key 3, which is pressed below as Alpha3.
        QuickItems.Assign(3, "Healing Vial");
        // The engine makes the key listener when the game starts; the tests start no game.
        typeof(QuickItems).GetNestedType("Keys", BindingFlags.NonPublic)
            .GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        TestWorld.Frames(2);

        Input.Press(KeyCode.Alpha3);
        TestWorld.Frames(1);
        // The key opens a choice of Whisp, and its summary picks the only one in the party.
        Assert.True(AccessibleMenu.Choose(WhispDescriber.Summarise(whisp)));

        // 1 health point plus the vial's 20 gives 21, capped at the Whisp's MaxHp.
        Assert.Equal(Math.Min(whisp.MaxHp, 21), whisp.currentHp);
        // The one vial is used up.
        Assert.False(PlayerInventory.Has("Healing Vial"));
    }

    [Fact]
    public void HelpReadsASubjectAndBackReturns()
    {
        bool closed = false;
        HelpMenu.Open(() => closed = true);

        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Where you are")));
        // Choosing a subject speaks its text and leaves the help menu open.
        Assert.Equal(Taal.Tekst("M says the name of the place you are standing in."), SapiSpeech.LastSpoken);
        Assert.True(AccessibleMenu.IsOpen);

        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Back")));
        // Back closes help and runs the callback given to Open.
        Assert.True(closed);
    }

    [Fact]
    public void PartyDetailsMoveToTheNextWhispAndReturnOnIt()
    {
        WhispInstance first = WhispInstance.Create("Sproutle", 5);
        WhispInstance second = WhispInstance.Create("Kindlepaw", 5);
        PlayerParty.RestoreAll(new[] { first, second });
        PartyMenu.Open();
        // The first option is the first Whisp, and its Details list holds its summary.
        Assert.True(AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]));
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Details")));
        Assert.Contains(WhispDescriber.Summarise(first), AccessibleMenu.OpenOptions);

        // Next Whisp moves the details to the second Whisp, whose name is in the label.
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Next Whisp, {0}", second.DisplayName)));
        Assert.Contains(WhispDescriber.Summarise(second), AccessibleMenu.OpenOptions);
        Assert.True(AccessibleMenu.Choose(Taal.Tekst("Back")));

        // The party list again, on the Whisp last looked at.
        Assert.Equal(1, AccessibleMenu.CurrentIndex);
    }

    [Fact]
    public void TwoDiceFromOneSeedRollTheSameNumbers()
    {
        // Two dice built from the same seed.
        BattleDice a = new BattleDice(0x5EEDUL);
        BattleDice b = new BattleDice(0x5EEDUL);
        // Each pass makes the same calls on both dice in the same order, so any difference in how
        // either one advances would show within the 200 passes.
        for (int i = 0; i < 200; i++)
        {
            int roll = a.Range(0, 16);
            Assert.Equal(roll, b.Range(0, 16));
            // Range with 0 and 16 gives 0 to 15; the upper bound is left out.
            Assert.InRange(roll, 0, 15);
            float value = a.Value;
            Assert.Equal(value, b.Value);
            // Value lies in the range [0, 1).
            Assert.True(value >= 0f && value < 1f);
            // The float Range also matches between the two dice.
            Assert.Equal(a.Range(0.85f, 1f), b.Range(0.85f, 1f));
        }
    }
}
