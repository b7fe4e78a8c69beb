using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Checks what happens when a trainer is beaten, as often as a player battles him:
/// the same trainer is beaten seven times in a row, and every win has to pay exactly his prize.
/// Afterwards it checks that earning the prize a hundred and one times adds up to a hundred and one prizes.
/// </summary>
public class CreditsWalk : RoomWalker
{
    /// <summary>
    /// Counted per run and printed by Klaar, which quits with 1 if any check failed.
    /// </summary>
    private int goed, fout;
    private const string Tegenstander = "Apprentice Kesh";
    private const int Rondes = 7;

    public static void Begin()
    {
        var go = new GameObject("CreditsWalk");
        go.AddComponent<CreditsWalk>();
    }

    private void Start()
    {
        StartCoroutine(Run());
    }

    private void Meld(string wat, bool waar, string extra = "")
    {
        if (waar)
        {
            goed++;
            Debug.Log("   OK    " + wat);
        }
        else
        {
            fout++;
            Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
        }
    }

    /// <summary>Wait until <paramref name="klaar"/> is true, for at most this many seconds.</summary>
    private static IEnumerator WachtTot(Func<bool> klaar, float seconden)
    {
        // Scaled time, as the caller passes it. On timeout this simply ends, so callers re-check
        // the condition themselves.
        float tot = Time.time + seconden;
        while (!klaar() && Time.time < tot)
            yield return null;
    }

    /// <summary>Wait this many frames.</summary>
    private static IEnumerator Beelden(int n)
    {
        for (int i = 0; i < n; i++) yield return null;
    }

    private IEnumerator Run()
    {
        // One frame first, before anything is set up.
        yield return null;

        Chapter("Waar dit begint");

        // A test session, in no save slot.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        // Klaar puts these back, setting the voice-clip flag to null and instant advance to false.
        SceneDialogue.PretendVoiceClipsForTesting = false;
        DialogueAdvance.PretendInstantForTesting = true;
        Taal.Kies(Taal.Keuze.Engels);

        // A healthy party of two level 80 Whisps.
        var partij = new List<WhispInstance>();
        foreach (var soort in new[] { "Torrentmaw", "Glaciertusk" })
        {
            var w = WhispInstance.Create(soort, 80);
            // A species that Create cannot make is skipped, so the party may have fewer than two
            // Whisps.
            if (w != null) partij.Add(w);
        }
        PlayerParty.RestoreAll(partij.ToArray());
        PlayerParty.HealAll();

        // All eight stamps, awarded up front.
        foreach (string insigne in new[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp", "Bolt Stamp", "Frost Stamp", "Ash Stamp", "Mire Stamp", "Feather Stamp" })
            PlayerWallet.AwardStamp(insigne);

        // Having met the steward, then into the hall.
        GameFlags.Set("met_polino_steward");
        yield return Arrive("polino_tournament_hall", "from_village");

        yield return WachtTot(() => !GameplayInput.CutscenePlaying && !GameplayInput.GuidePlaying, 120f);

        var doel = LevelLoader.Instance.ResolveNamedTarget(Tegenstander);
        var npc = doel != null ? doel.GetComponent<TrainerBattleNpc>() : null;
        Meld(Tegenstander + " staat in de hal en is een trainer", npc != null, "");
        if (npc == null) { yield return Klaar(); yield break; }
        // Read once, before any battle. Every round is compared against this value.
        int prijs = npc.prizeCredits;
        Meld("en hij betaalt iets uit", prijs > 0, prijs.ToString() + " credits");

        for (int ronde = 1; ronde <= Rondes; ronde++)
        {
            Chapter("Gevecht " + ronde + " van " + Rondes);

            // The trainers are reset and the party healed, so he can be challenged again.
            TrainerRegistry.Reset();
            PlayerParty.HealAll();
            Meld("hij is klaar voor een gevecht", npc.IsReady, "");

            int voor = PlayerWallet.Credits;
            Detail("credits vooraf: " + voor);
            npc.Challenge();
            yield return WachtTot(() => BattleScreen.InBattle, 60f);
            Meld("het gevecht begint", BattleScreen.InBattle, "");
            // If no battle starts within 60 seconds, that round is counted as a failure and its
            // credits are not checked.
            if (BattleScreen.InBattle)
            {
                yield return HetGevecht();
                // Credits are read only after the battle, the trainer's run and any cutscene have
                // all ended.
                yield return WachtTot(() => !BattleScreen.InBattle && !npc.IsRunning && !GameplayInput.CutscenePlaying, 300f);

                int daarna = PlayerWallet.Credits;
                Detail("credits daarna: " + daarna);
                // Every win pays exactly the prize.
                Meld("na gevecht " + ronde + " is er precies " + prijs + " bijgekomen",
                    daarna == voor + prijs, voor + " -> " + daarna);
            }
        }

        // Earning the prize a hundred and one times adds a hundred and one prizes.
        Chapter("En het rekenwerk voor het honderdeerste");
        int nu = PlayerWallet.Credits;
        // For example, with a prize of 250 and 1,000 credits now, the balance must end at 1,000 +
        // 101 × 250 = 26,250.
        for (int i = 0; i < 101; i++) PlayerWallet.Earn(prijs);
        Meld("honderdeen keer dezelfde prijs telt op tot honderdeen keer de prijs",
            PlayerWallet.Credits == nu + 101 * prijs,
            PlayerWallet.Credits.ToString());

        yield return Klaar();
    }

    /// <summary>
    /// Plays the battle through by cycling through the offered options, leaving out fainted Whisps,
    /// moves without PP, the bag, running and switching Whisps. Stops after 200 choices at most.
    /// </summary>
    private IEnumerator HetGevecht()
    {
        int beurten = 0;
        // Only choices made count toward the 200. Frames spent waiting for a menu do not.
        while (BattleScreen.InBattle && beurten < 200)
        {
            if (!AccessibleMenu.IsOpen) { yield return null; continue; }
            var keuzes = new List<string>(AccessibleMenu.OpenOptions);
            if (keuzes.Count == 0) { yield return null; continue; }

            beurten++;
            var nuttige = new List<string>();
            foreach (var k in keuzes)
                if (k != null && !WhispDescriber.SaysFainted(k) && !WhispDescriber.SaysNoPpLeft(k)
                    && k != Taal.Tekst("Bag") && k != Taal.Tekst("Run") && k != Taal.Tekst("Whisps"))
                    nuttige.Add(k);
            // The first choice has beurten = 1, so with three useful options it picks index 1,
            // then 2, then 0, and so on. With none left it takes the first option offered.
            AccessibleMenu.Choose(nuttige.Count > 0 ? nuttige[beurten % nuttige.Count] : keuzes[0]);
            // Two frames give the menu time to change before its options are read again.
            yield return Beelden(2);
        }
        Detail("het gevecht is voorbij na " + beurten + " keuzes");
    }

    private IEnumerator Klaar()
    {
        SceneDialogue.PretendVoiceClipsForTesting = null;
        DialogueAdvance.PretendInstantForTesting = false;
        Say("");
        Say("DE CREDITS NA ELK GEVECHT -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        yield return null;
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
