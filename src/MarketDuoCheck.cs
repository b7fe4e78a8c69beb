/*
 * Drives a market test as a coroutine on a new GameObject: Begin stores the role in a static field
 * and adds the component, and Start then runs the branch for that role. The seller seeds and saves
 * slot 1, registers, syncs, and lists one Whisp for Price credits and one for trade, removing both
 * from the party. The buyer finds those two offers, buys one, trades for the other and collects
 * both into storage. The returning seller loads slot 1, collects his traded-for Whisp, checks his
 * balance against Net(Price) and hears the sale message. Every server call resets done, passes a
 * callback that stores the result and sets done, then waits on done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A batch test of the market between two players: two instances of one
/// build, each half run as its own player.
///
/// Roles: duo1 the seller, duo2 the buyer, anything else the seller coming
/// back for his answers. They run in that order and each stops the game with
/// its exit code, so they are run one at a time.
///
/// Each row prints as <c>OK</c> or <c>FAIL</c>; the exit code is 1 when any
/// row failed.
/// </summary>
public class MarketDuoCheck : MonoBehaviour
{
    // One price and one exchange, so the assertions and the account agree on
    // what each is worth.
    public const int Price = 200;
    /// <summary>
    /// The trade terms are shared by all three roles: the seller lists with them, the buyer checks
    /// the listing against them and picks what to give by them, and the returning seller checks
    /// what he received against them.
    /// </summary>
    public const string WantsSpecies = "Sproutle";
    public const int WantsLevel = 20;

    /// <summary>What the seller keeps of a sale, for a given price: the market
    /// takes 5%, rounded up.</summary>
    public static int Net(int price)
    {
        // The multiplication is integer, then divided as a double before rounding up. For 200:
        // 1000 / 100.0 = 10.0, cut 10, net 190. For 199: 995 / 100.0 = 9.95, cut 10, net 189. For
        // 0 the cut is 0.
        var cut = (int)Math.Ceiling(price * 5 / 100.0);
        return price - cut;
    }

    /// <summary>
    /// Static so Begin can set it before the component exists; Start runs later and reads it. A
    /// role other than duo1 or duo2, null included, runs SellerComesBack.
    /// </summary>
    private static string role;
    /// <summary>
    /// Per-component tallies; Run reads failed to pick the exit code.
    /// </summary>
    private int passed, failed;

    /// <summary>
    /// Start the check for one role.
    /// </summary>
    public static void Begin(string which)
    {
        role = which;
        new GameObject("MarketDuoCheck").AddComponent<MarketDuoCheck>();
    }

    private void Ok(string what, bool isTrue, string extra = "")
    {
        // The extra text is added in parentheses only on a failure, and only when it is non-empty.
        if (isTrue) { passed++; Debug.Log("  OK    " + what); return; }
        failed++; Debug.LogError("  FAIL  " + what + (!string.IsNullOrEmpty(extra) ? "  (" + extra + ")" : ""));
    }

    /// <summary>A row that carries a sentence -- the server's, as it would be
    /// spoken.</summary>
    private static void Hears(string spoken)
    {
        // Null or empty text prints nothing.
        if (!string.IsNullOrEmpty(spoken)) Debug.Log("HOORT> " + spoken);
    }

    /// <summary>Confirm the loader is there and takes us into a room.</summary>
    private IEnumerator StandsInARoom(string wie)
    {
        var loader = LevelLoader.Instance;
        Ok("er is een kamerlader", loader != null);
        if (loader == null) yield break;

        // The room is given five frames to come up, and the check passes only when CurrentRoomId
        // is non-empty.
        loader.LoadRoom("rupon_hospital", "default");
        for (var i = 0; i < 5; i++) yield return null;

        Ok(wie + " staat in " + loader.CurrentRoomDisplayName, !string.IsNullOrEmpty(loader.CurrentRoomId));
    }

    private void Start() { StartCoroutine(Run()); }

    private IEnumerator Run()
    {
        // Reading Endpoint loads MarketConfig, which writes market.json with the live address when
        // none exists yet.
        Debug.Log("MARKET DUO  role " + role + "  against " + MarketConfig.Endpoint);
        // Only whether a licence key is set is logged, never the key itself.
        Debug.Log("            licence " + (string.IsNullOrEmpty(License.Key) ? "none" : "set"));

        // A branch that stops early with yield break still returns here, so the totals print and
        // the exit code is 1 from the failure that stopped it.
        if (role == "duo1") yield return Seller();
        else if (role == "duo2") yield return Buyer();
        else yield return SellerComesBack();

        Debug.Log("=============================");
        Debug.Log("MARKET DUO " + role + " passed: " + passed + "   failed: " + failed);

        // The session is marked inactive before quitting.
        GameSession.IsActive = false;
        Application.Quit(failed == 0 ? 0 : 1);
    }

    private IEnumerator Seller()
    {
        Debug.Log("1  Een nieuw spel dat echt op de schijf komt");
        DevStart.SeedPlayer();
        // Each of the seeded party members gets a ledger entry before the first save, so slot 1
        // carries the four entries the later rows count.
        foreach (var w in PlayerParty.Members) CatchLedger.Record(w, "hedzar_valley", "caught");
        GameSession.ActiveSlot = 1;
        GameSession.IsActive = true;

        yield return StandsInARoom("A");

        SaveSystem.Save(1);
        Ok("er staat een save op slot 1", SaveSystem.HasSave(1));
        Ok("en hij is meteen terug te lezen", SaveSystem.ReadsBack(1));
        Ok("met vier Whisps in de party", PlayerParty.Members.Count == 4,
            PlayerParty.Members.Count.ToString());
        Ok("en een vangbewijs voor elk", CatchLedger.Count == 4, CatchLedger.Count.ToString());

        Debug.Log("A speelt " + SaveIdentity.Short(SaveIdentity.Current) + ".");

        // ---- 2. Aanmelden en het boek opsturen ---------------------------
        Debug.Log("2  Aanmelden en het boek opsturen");
        // One result variable and one flag serve every call. done is set back to false before each
        // call; without that, WaitUntil would pass at once and the previous answer would be read.
        MarketClient.Result answer = default;
        var done = false;
        MarketClient.Register(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("A is aangemeld", answer.Ok, answer.Spoken);
        Ok("en begint met 1500 credits", answer.Balance == 1500, answer.Balance.ToString());
        // Without registration nothing further can pass, so the role ends here.
        if (!answer.Ok) yield break;

        done = false;
        MarketClient.Sync(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        // Sync comes after Register, once the account exists.
        Ok("het vangbewijzenboek is aangenomen", answer.Ok, answer.Spoken);

        // ---- 3. Een Whisp te koop ----------------------------------------
        Debug.Log("3  Een dier te koop");
        // Both Whisps are picked while the party still has all four members; indices 0 and 1 would
        // shift after the first removal.
        var forSale = PlayerParty.Members[0];
        var forTrade = PlayerParty.Members[1];

        Debug.Log("A biedt aan  " + forSale.speciesName + " lvl " + forSale.level + "  uid " + forSale.uniqueId);
        done = false;
        // A sale: a price, no wanted species and level 0.
        MarketClient.ListOffer(forSale, Price, null, 0, r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("het staat te koop", answer.Ok, answer.Spoken);

        // Off his own screen: a Whisp released to the market is no longer a
        // Whisp of his, and one still in the party would be a second copy of
        // it.
        PlayerParty.Remove(forSale);
        // Saving after removal makes slot 1 hold two members, which SellerComesBack expects when
        // it loads it.
        SaveSystem.Save(1);

        // ---- 4. Whisp te ruil --------------------------------------------
        Debug.Log("4  En een dier te ruil");
        Debug.Log("A vraagt  een " + WantsSpecies + " van level " + WantsLevel + " of hoger  voor zijn "
            + forTrade.speciesName + " lvl " + forTrade.level + "  uid " + forTrade.uniqueId);
        done = false;
        // A trade: price 0, with the wanted species and minimum level.
        MarketClient.ListOffer(forTrade, 0, WantsSpecies, WantsLevel, r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("het staat te ruil", answer.Ok, answer.Spoken);

        PlayerParty.Remove(forTrade);
        SaveSystem.Save(1);
        // Four seeded, two removed, two left.
        Ok("A houdt er twee over", PlayerParty.Members.Count == 2, PlayerParty.Members.Count.ToString());

        // Selling is not taking: nothing else changed, and what had already
        // happened is still there.
        Ok("en zijn opslag is nog leeg", WhispStorage.Stored.Count == 0, WhispStorage.Stored.Count.ToString());
        Ok("het vangbewijzenboek is niet veranderd", CatchLedger.Count == 4, CatchLedger.Count.ToString());
        string detail;
        // The out detail is passed as the extra text, so a broken chain shows why.
        Ok("en klopt nog steeds", CatchLedger.VerifyChain(out detail), detail);

        done = false;
        MarketClient.Balance(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Hears(answer.Spoken);
        // Still 1500 after two listings.
        Ok("aanbieden kost niets", answer.Balance == 1500, answer.Balance.ToString());
    }

    private IEnumerator Buyer()
    {
        Debug.Log("1  Een tweede speler, met een eigen spel");
        DevStart.SeedPlayer();
        // A different catch location from the seller's, so the two saves' ledgers differ.
        foreach (var w in PlayerParty.Members) CatchLedger.Record(w, "polino_caverns", "caught");
        GameSession.ActiveSlot = 1;
        GameSession.IsActive = true;

        yield return StandsInARoom("B");

        SaveSystem.Save(1);
        Ok("B heeft een eigen save", SaveSystem.HasSave(1));
        Ok("en die is ook terug te lezen", SaveSystem.ReadsBack(1));
        // The ledger is expected to hold one entry per party member, recorded just above.
        Ok("en een eigen boek", CatchLedger.Count == PlayerParty.Members.Count, CatchLedger.Count.ToString());

        Debug.Log("B speelt " + SaveIdentity.Short(SaveIdentity.Current) + ".");

        MarketClient.Result answer = default;
        var done = false;
        MarketClient.Register(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("B is aangemeld", answer.Ok, answer.Spoken);
        Ok("met zijn eigen 1500 credits", answer.Balance == 1500, answer.Balance.ToString());
        if (!answer.Ok) yield break;

        done = false;
        MarketClient.Sync(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("zijn boek is aangenomen", answer.Ok, answer.Spoken);

        // ---- 2. Wat er te koop staat -------------------------------------
        Debug.Log("2  Wat er te koop staat");
        MarketClient.OffersResult listing = default;
        done = false;
        MarketClient.Offers(r => { listing = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("de markt antwoordt", listing.Ok, listing.Spoken);
        // Exactly two offers are expected: the seller's sale and trade.
        Ok("en B ziet de twee van A staan", listing.Offers.Length == 2,
            listing.Offers.Length.ToString());

        MarketClient.Offer forSale = null, forTrade = null;
        foreach (var o in listing.Offers)
        {
            Debug.Log("HOORT> " + o.Spoken());
            // Offers are split by IsTrade; if more than one of a kind were listed, the last one
            // would be kept.
            if (o.IsTrade) forTrade = o; else forSale = o;
        }
        Ok("er staat er een voor credits", forSale != null);
        Ok("en er staat er een te ruil", forTrade != null);
        // Later steps use both offers, so the role stops when either is missing.
        if (forSale == null || forTrade == null) yield break;

        Ok("de vraagprijs is wat A vroeg", forSale.price == Price, forSale.price.ToString());
        Ok("en de ruil vraagt om wat A vroeg", forTrade.wants_species == WantsSpecies
            && forTrade.wants_min_level == WantsLevel, forTrade.wants_species + " lvl " + forTrade.wants_min_level);

        // ---- 3. Kopen ----------------------------------------------------
        Debug.Log("3  Kopen");
        done = false;
        MarketClient.Buy(forSale, r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("de koop gaat door", answer.Ok, answer.Spoken);
        // 1500 - 200 = 1300; the buyer pays the full asking price, with no cut on his side.
        Ok("en er is precies de vraagprijs afgegaan", answer.Balance == 1500 - Price,
            answer.Balance.ToString());

        // ---- 4. Ruilen ---------------------------------------------------
        Debug.Log("4  Ruilen");
        WhispInstance giving = null;
        // Takes the first party member of the wanted species at or above the wanted level.
        foreach (var w in PlayerParty.Members)
            if (w.speciesName == forTrade.wants_species && w.level >= forTrade.wants_min_level) { giving = w; break; }

        Ok("B heeft iets dat voldoet", giving != null,
            giving == null ? "geen " + forTrade.wants_species + " van level " + forTrade.wants_min_level : "");
        if (giving == null) yield break;

        // The uid is kept before the Whisp is removed, so Holds can later confirm it is gone.
        var gaveAway = giving.uniqueId;
        Debug.Log("B geeft weg  " + giving.speciesName + " lvl " + giving.level + "  uid " + gaveAway);
        done = false;
        MarketClient.AcceptTrade(forTrade, giving, r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("de ruil gaat door", answer.Ok, answer.Spoken);
        // Removed from the party only after the trade call returns, then saved.
        PlayerParty.Remove(giving);
        SaveSystem.Save(1);

        Debug.Log("5  Ophalen wat van hem is geworden");
        // What B holds now, by uid, so the server answers only for what has
        // not arrived yet.
        var have = new List<string>();
        // The uids of the party and storage are sent, so Collect returns only what this save does
        // not hold yet.
        foreach (var w in PlayerParty.Members) have.Add(w.uniqueId);
        foreach (var w in WhispStorage.Stored) have.Add(w.uniqueId);

        MarketClient.WaitingResult waiting = default;
        done = false;
        MarketClient.Collect(have, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("de server antwoordt", waiting.Ok, waiting.Spoken);
        // Two are expected: the bought Whisp and the one received in the trade.
        Ok("er staan er twee klaar", waiting.Whisps.Length == 2, waiting.Whisps.Length.ToString());

        var deposited = 0;
        foreach (var x in waiting.Whisps)
        {
            var w = WhispInstance.FromMarket(x.whisp_uid, x.species, x.level, x.nature, x.iv_hp, x.iv_attack,
                x.iv_defense, x.iv_special_attack, x.iv_special_defense, x.iv_speed);
            // FromMarket returns null for a species the game cannot build; that counts as a failed
            // row and the Whisp is not deposited.
            if (w == null)
            {
                Ok("het spel kent de soort " + x.species, false);
            }
            else
            {
                // No ledger entry for the uid means this save did not catch it.
                Ok(w.speciesName + " kwam van een andere speler", CatchLedger.For(x.whisp_uid) == null, x.whisp_uid);
                WhispStorage.Deposit(w);
                deposited++;
                Debug.Log("HOORT> " + w.speciesName + ", level " + w.level + ", is waiting on your storage.");
            }
        }
        // Storage started empty, so both counts must be 2.
        Ok("beide staan op zijn opslag", deposited == 2 && WhispStorage.Stored.Count == 2,
            WhispStorage.Stored.Count.ToString());
        Ok("het dier dat hij weggaf is nergens meer", !Holds(gaveAway), gaveAway);
        SaveSystem.Save(1);

        done = false;
        MarketClient.Balance(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Hears(answer.Spoken);
        // Still 1300: the trade moved no credits.
        Ok("ruilen kost geen credits", answer.Balance == 1500 - Price, answer.Balance.ToString());
        // Received Whisps add no ledger entries; the count stays at the four seeded ones.
        Ok("en zijn eigen boek is niet gegroeid van andermans dieren",
            CatchLedger.Count == 4, CatchLedger.Count.ToString());
        string detail;
        Ok("het klopt nog steeds", CatchLedger.VerifyChain(out detail), detail);
    }

    private IEnumerator SellerComesBack()
    {
        Debug.Log("1  De save van A weer inladen");
        string detail;
        // TryLoad reports through detail, which the row shows on failure.
        var loaded = SaveSystem.TryLoad(1, out detail);
        Ok("slot 1 laadt", loaded, detail);
        if (!loaded) yield break;
        GameSession.ActiveSlot = 1;
        GameSession.IsActive = true;
        Debug.Log("A speelt weer " + SaveIdentity.Short(SaveIdentity.Current) + ".");
        Ok("hij heeft nog steeds een naam voor dit spel", SaveIdentity.HasOne);
        // Two are expected because the seller's save was written after both removals.
        Ok("de twee die hij wegzette zijn er niet", PlayerParty.Members.Count == 2,
            PlayerParty.Members.Count.ToString());
        Ok("en zijn boek staat er nog", CatchLedger.Count == 4, CatchLedger.Count.ToString());

        Debug.Log("2  Verbinden -- en dat is nu ook ophalen");
        MarketClient.Result answer = default;
        var done = false;
        MarketClient.Register(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);

        Hears(answer.Spoken);
        Ok("A is er weer", answer.Ok, answer.Spoken);
        if (!answer.Ok) yield break;

        done = false;
        MarketClient.Sync(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("zijn boek gaat op", answer.Ok, answer.Spoken);

        // Collect takes a list of what this save already holds and gets back
        // what is waiting that it does not.
        var have = new List<string>();
        foreach (var w in PlayerParty.Members) have.Add(w.uniqueId);
        foreach (var w in WhispStorage.Stored) have.Add(w.uniqueId);

        MarketClient.WaitingResult waiting = default;
        done = false;
        MarketClient.Collect(have, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("de server antwoordt", waiting.Ok, waiting.Spoken);
        // One is expected: the Whisp the buyer gave in the trade. The sale brought credits, not a
        // Whisp.
        Ok("er staat er precies een klaar", waiting.Whisps.Length == 1,
            waiting.Whisps.Length.ToString());

        foreach (var x in waiting.Whisps)
        {
            var w = WhispInstance.FromMarket(x.whisp_uid, x.species, x.level, x.nature, x.iv_hp, x.iv_attack,
                x.iv_defense, x.iv_special_attack, x.iv_special_defense, x.iv_speed);
            Ok("het spel kan hem opbouwen", w != null, x.species);
            if (w != null)
            {
                Ok("het is de soort die hij vroeg", w.speciesName == WantsSpecies, w.speciesName);
                Ok("van het gevraagde level of hoger", w.level >= WantsLevel, w.level.ToString());
                Ok("en hij komt van de andere speler", CatchLedger.For(x.whisp_uid) == null, x.whisp_uid);
                Ok("met een aard en waarden en al", !string.IsNullOrEmpty(w.natureName), w.natureName);
                // A Whisp built from market data should arrive with current HP equal to its
                // maximum.
                Ok("en op volle kracht", w.currentHp == w.MaxHp, "");
                WhispStorage.Deposit(w);
                Debug.Log("HOORT> One Whisp is waiting on your storage.");
            }
        }
        SaveSystem.Save(1);

        Debug.Log("3  En het geld");
        done = false;
        MarketClient.Balance(r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Hears(answer.Spoken);
        // Less the market's cut, which the listing did not show.
        var expected = 1500 + Net(Price);
        Ok("de opbrengst staat erop, met de commissie eraf", answer.Balance == expected,
            answer.Balance.ToString() + " in plaats van " + expected);

        Debug.Log("4  En niets is er twee keer");
        // Asking again finds no new Whisps: what arrived is already in storage.
        done = false;
        // This reuses the list built before the deposit, so the new Whisp's uid is not in it and
        // the server may return it again. The row passes when every returned entry is already in
        // storage, including when nothing is returned, and nothing from this call is deposited.
        MarketClient.Collect(have, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);
        var alreadyHeld = 0;
        foreach (var x in waiting.Whisps)
            if (WhispStorage.Stored != null)
            {
                foreach (var w in WhispStorage.Stored)
                {
                    if (w.uniqueId == x.whisp_uid) alreadyHeld++;
                }
            }
        Ok("nog eens ophalen levert niets nieuws op", alreadyHeld == waiting.Whisps.Length, "");
        // Storage must still hold only the one deposited above.
        Ok("en er is er niet ineens een tweede bijgekomen", WhispStorage.Stored.Count == 1,
            WhispStorage.Stored.Count.ToString());

        Debug.Log("5  En het bericht erover blijft weg als hij het gehoord heeft");
        // Starts below zero, so the row passes only if the callback reports a count of zero or
        // more.
        var arrived = -2;
        done = false;
        MessageBox.Fetch(n => { arrived = n; done = true; });
        yield return new WaitUntil(() => done);
        Ok("de box haalt op", arrived >= 0, "opgehaald: " + arrived);

        // Stays -1 when no sale message is found; the loop skips null entries and keeps the last
        // sale message.
        var index = -1;
        MarketClient.Message sold = null;
        for (var i = 0; i < MessageBox.Waiting.Count; i++)
        {
            var m = MessageBox.Waiting[i];
            if (m != null && m.kind == "sold") { index = i; sold = m; }
        }
        Ok("er ligt bericht dat zijn dier verkocht is", sold != null,
            MessageBox.Waiting.Count + " berichten in de box");
        if (sold == null) yield break;

        // The id is saved so the message can be looked for after it leaves the box.
        var number = sold.id;
        Ok("en het spel weet dat dit post is en geen mededeling", sold.IsPost,
            "source: " + (sold.source == null ? "<null>" : "\"" + sold.source + "\""));
        Ok("de opbrengst in het bericht is de opbrengst op de rekening", sold.credits == Net(Price),
            sold.credits + " in plaats van " + Net(Price));

        done = false;
        // The returned message must be the one at index, checked by id; the callback carries the
        // server's answer to the acknowledgement.
        var heard = MessageBox.HearForTesting(index, r => { answer = r; done = true; });
        yield return new WaitUntil(() => done);
        Hears(heard != null ? heard.Spoken() : "<niets>");
        Ok("hij hoort het bericht dat hij aanwees", heard != null && heard.id == number);
        Ok("en het afmelden komt aan bij de server", answer.Ok, answer.Spoken);

        var stillThere = false;
        foreach (var m in MessageBox.Waiting)
            if (m != null && m.kind == "sold" && m.id == number) stillThere = true;
        // The heard message must be gone from the local box at once.
        Ok("het is uit de box", !stillThere);

        done = false;
        MessageBox.Fetch(n => { arrived = n; done = true; });
        yield return new WaitUntil(() => done);

        var cameBack = false;
        foreach (var m in MessageBox.Waiting)
            if (m != null && m.kind == "sold" && m.id == number) cameBack = true;
        // After a fresh fetch it must not reappear, so the server has recorded it as heard.
        Ok("en bij het volgende ophalen komt het niet terug", !cameBack,
            "opgehaald: " + arrived + ", in de box: " + MessageBox.Waiting.Count);
    }

    /// <summary>
    /// Linear search over the party first, then storage; true on the first uid match.
    /// </summary>
    private static bool Holds(string uid)
    {
        foreach (var w in PlayerParty.Members)
            if (w.uniqueId == uid) return true;
        foreach (var w in WhispStorage.Stored)
            if (w.uniqueId == uid) return true;
        return false;
    }
}
