using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The order of the marketplace, run the way a player would run it: register, hand over the
// catch chain, put something on the market, look at it, see it does not come up for itself,
// change it, take it back off, and collect what comes home. Nothing is faked; all of this
// goes to the real service. It leaves the catch ledger exactly as it found it.
public class MarketFlowCheck : MonoBehaviour
{
    private int passed;
    private int failed;

    private string keptLedger;

    public static void Begin()
    {
        new GameObject("MarketFlowCheck").AddComponent<MarketFlowCheck>();
    }

    private static string LedgerPath =>
        System.IO.Path.Combine(Application.persistentDataPath, "catches.json");

    private void Start()
    {
        // Read before anything is recorded, so it holds the ledger as the run found it. Null means
        // there was no file, and the restore then deletes the one this run creates.
        keptLedger = System.IO.File.Exists(LedgerPath) ? System.IO.File.ReadAllText(LedgerPath) : null;
        StartCoroutine(Run());
    }

    // Restores the catch ledger file to what it was before the run.
    private void PutTheLedgerBack()
    {
        // Writes back the exact text that was read, or removes the file if none existed before.
        if (keptLedger != null) System.IO.File.WriteAllText(LedgerPath, keptLedger);
        else if (System.IO.File.Exists(LedgerPath)) System.IO.File.Delete(LedgerPath);
        // This comes after the file is put back, so the ledger's state from this run is dropped
        // along with it.
        CatchLedger.Forget();
        Debug.Log("Put the catch ledger back the way it was.");
    }

    private void Ok(string what, bool isTrue, string extra = "")
    {
        if (isTrue) { passed++; Debug.Log("  OK    " + what); return; }
        failed++;
        Debug.LogError("  FAIL  " + what + (!string.IsNullOrEmpty(extra) ? "  (" + extra + ")" : ""));
    }

    /// <summary>
    /// Each step waits for the service to answer before moving on. A failed check is counted and
    /// the run carries on. Only a failed sign-up stops early, and even then the ledger is restored
    /// first.
    /// </summary>
    private IEnumerator Run()
    {
        Debug.Log("MARKET FLOW  against " + MarketConfig.Endpoint);
        DevStart.SeedPlayer();

        foreach (WhispInstance w in PlayerParty.Members)
            CatchLedger.Record(w, "hedzar_valley", "caught");

        Ok("a party to work with", PlayerParty.Members.Count >= 2, PlayerParty.Members.Count + " members");
        Ok("and a proof for each of them", CatchLedger.Count >= PlayerParty.Members.Count);

        // ----- register -----
        Debug.Log("1  Signing up");
        MarketClient.Result register = default;
        // The same flag is reused by every request. It must be set back to false before each call,
        // or the WaitUntil that follows would pass at once on the previous answer.
        bool done = false;
        MarketClient.Register(r => { register = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the marketplace took us on", register.Ok, register.Spoken);
        Ok("and there are credits on the account", register.Balance > 0, register.Balance.ToString());
        if (!register.Ok) { PutTheLedgerBack(); Application.Quit(1); yield break; }

        // ----- sync -----
        Debug.Log("2  Handing over the catch chain");
        MarketClient.Result sync = default;
        done = false;
        MarketClient.Sync(r => { sync = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the chain was accepted", sync.Ok, sync.Spoken);

        // ----- list -----
        Debug.Log("3  Listing one for credits");
        WhispInstance offering = PlayerParty.Members[0];
        string offeredUid = offering.uniqueId;

        MarketClient.Result listed = default;
        done = false;
        // The price of 150 here is the value step 4 expects to read back.
        MarketClient.ListOffer(offering, 150, null, 0, r => { listed = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("it is on the market", listed.Ok, listed.Spoken);

        // ----- mine -----
        Debug.Log("4  It shows up under my own offers");
        MarketClient.OffersResult mine = default;
        done = false;
        MarketClient.MyOffers(r => { mine = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the list came back", mine.Ok, mine.Spoken);
        Ok("with one offer on it", mine.Offers.Length == 1, mine.Offers.Length.ToString());

        // This stays 0 if no offer came back. Step 5 and the withdrawal then run with id 0 rather
        // than being skipped.
        int offerId = 0;
        if (mine.Offers.Length > 0)
        {
            offerId = mine.Offers[0].id;
            Ok("for the animal that was listed", mine.Offers[0].whisp_uid == offeredUid);
            Ok("at the price that was asked", mine.Offers[0].price == 150, mine.Offers[0].price.ToString());
            Ok("and it reads back as a sentence", !string.IsNullOrEmpty(mine.Offers[0].Spoken()));
        }

        // ----- mine is not mine-to-buy -----
        Debug.Log("5  My own offer is not in the list I can buy from");
        MarketClient.OffersResult browse = default;
        done = false;
        MarketClient.Offers(r => { browse = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the market answered", browse.Ok, browse.Spoken);

        bool mineIsHere = false;
        foreach (MarketClient.Offer o in browse.Offers)
            if (o.id == offerId) mineIsHere = true;
        Ok("and my own is not on it", !mineIsHere);

        // ----- withdraw -----
        Debug.Log("6  Taking it back");
        // Only the id and species are filled in. Those are the fields this withdrawal is given.
        MarketClient.Offer toWithdraw = new MarketClient.Offer();
        toWithdraw.id = offerId;
        toWithdraw.species = offering.speciesName;

        MarketClient.Result withdrawn = default;
        done = false;
        MarketClient.Withdraw(toWithdraw, r => { withdrawn = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("it is back off the market", withdrawn.Ok, withdrawn.Spoken);

        done = false;
        MarketClient.MyOffers(r => { mine = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("and nothing of mine stands any more", mine.Ok && mine.Offers.Length == 0, mine.Offers.Length.ToString());

        // ----- collect what came home -----
        Debug.Log("7  Collecting what came home");
        // The listed animal is left out, so the service is told this game no longer holds it. That
        // is what makes it come back in the collected list.
        List<string> have = new List<string>();
        foreach (WhispInstance w in PlayerParty.Members)
            if (w.uniqueId != offeredUid) have.Add(w.uniqueId);

        MarketClient.WaitingResult waiting = default;
        done = false;
        MarketClient.Collect(have, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the server answered", waiting.Ok, waiting.Spoken);

        bool found = false;
        foreach (MarketClient.WaitingWhisp w in waiting.Whisps)
        {
            if (w.whisp_uid != offeredUid) continue;
            found = true;
            Ok("it comes back as the same species", w.species == offering.speciesName, w.species);
            Ok("with a nature", !string.IsNullOrEmpty(w.nature), w.nature);

            // The game has to be able to turn words back into a real animal, with the same number.
            WhispInstance rebuilt = WhispInstance.FromMarket(
                w.whisp_uid, w.species, w.level, w.nature,
                w.iv_hp, w.iv_attack, w.iv_defense, w.iv_special_attack, w.iv_special_defense, w.iv_speed);

            Ok("and the game can build it again", rebuilt != null);
            if (rebuilt != null)
            {
                Ok("keeping its number", rebuilt.uniqueId == offeredUid);
                Ok("with moves worked out for its level", rebuilt.moves.Count > 0);
                Ok("and at full health", rebuilt.currentHp == rebuilt.MaxHp);
            }
        }
        Ok("the listed one was waiting to be collected", found, "waiting: " + waiting.Whisps.Length);

        // ----- messages -----
        Debug.Log("8  The message box");
        MarketClient.MessagesResult box = default;
        done = false;
        MarketClient.Messages(r => { box = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the box opened", box.Ok, box.Spoken);

        // ----- balance untouched -----
        Debug.Log("9  The balance is still what it was");
        MarketClient.Result balance = default;
        done = false;
        MarketClient.Balance(r => { balance = r; done = true; });
        yield return new WaitUntil(() => done);

        // This is compared with the balance from sign-up, so any charge for listing or withdrawing
        // shows up here.
        Ok("nothing was spent on listing or withdrawing", balance.Ok && balance.Balance == register.Balance,
            balance.Balance + " against " + register.Balance);

        // ----- the marker told which game a listing came from -----
        Debug.Log("10  Two games on one account");

        // Give the second game another name built from the first one's.
        string saveOne = SaveIdentity.Current;
        // The second name keeps everything after the first four characters and replaces those
        // four. For example, "1234abcd" becomes "cafeabcd". If the first name already starts that
        // way, a different prefix is used so the two always differ. This needs a name of at least
        // four characters, or Substring throws.
        string saveTwo = "cafe" + saveOne.Substring(4);
        if (saveTwo == saveOne) saveTwo = "beef" + saveOne.Substring(4);

        Ok("this game has a name", SaveIdentity.Looks(saveOne), saveOne);
        Ok("and the second one is a different name", SaveIdentity.Looks(saveTwo) && saveTwo != saveOne, saveTwo);

        // One party. The first game lists part of it, as a player would.
        WhispInstance second = PlayerParty.Members[1];
        string secondUid = second.uniqueId;

        done = false;
        MarketClient.ListOffer(second, 150, null, 0, r => { listed = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("the first game lists one", listed.Ok, listed.Spoken);

        // Switch to the second game's name, so this is a different game as far as the service can tell.
        SaveIdentity.SetForTesting(saveTwo);

        done = false;
        MarketClient.MyOffers(r => { mine = r; done = true; });
        yield return new WaitUntil(() => done);

        Ok("the second game sees the account's offer", mine.Ok && mine.Offers.Length == 1, mine.Offers.Length.ToString());
        int offerIdTwo = 0;
        if (mine.Offers.Length > 0)
        {
            offerIdTwo = mine.Offers[0].id;
            Ok("and is told which game it came from", mine.Offers[0].home == saveOne, mine.Offers[0].home);
            Ok("so it knows this one is not its own", !mine.Offers[0].FromThisGame);
            Ok("and the sentence says as much",
                mine.Offers[0].Spoken().EndsWith(", listed from another of your games"),
                mine.Offers[0].Spoken());
        }

        // Withdrawing works from the other game, and the answer must say where the animal
        // actually ended up, not that it is waiting on this game's storage.
        MarketClient.Result tookBack = default;
        done = false;
        MarketClient.Withdraw(new MarketClient.Offer { id = offerIdTwo, species = second.speciesName }, r => { tookBack = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("taking it back works from either game", tookBack.Ok, tookBack.Spoken);
        Ok("and it no longer claims the animal is on this game's storage", !tookBack.Spoken.Contains("waiting on your storage"), tookBack.Spoken);
        Ok("it says where the animal actually went", tookBack.Spoken.Contains("has gone back to the game it was caught in"), tookBack.Spoken);

        // And the other game must not be able to walk off with it.
        done = false;
        // The list from step 7 is reused without the withdrawn animal, so the second game asks as if
        // it does not hold it. The listed animal must still not be handed to it.
        have.Remove(secondUid);
        MarketClient.Collect(have, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);
        bool foundSecond = false;
        foreach (MarketClient.WaitingWhisp w in waiting.Whisps)
            if (w.whisp_uid == secondUid) foundSecond = true;
        Ok("the second game does not get to keep it", waiting.Ok && !foundSecond, waiting.Spoken);

        // And the first game gets it back on its own, which is how any game collects its own.
        SaveIdentity.SetForTesting(saveOne);
        List<string> haveWithoutSecond = new List<string>();
        foreach (WhispInstance w in PlayerParty.Members)
            if (w.uniqueId != secondUid) haveWithoutSecond.Add(w.uniqueId);

        done = false;
        MarketClient.Collect(haveWithoutSecond, r => { waiting = r; done = true; });
        yield return new WaitUntil(() => done);

        bool backHere = false;
        foreach (MarketClient.WaitingWhisp w in waiting.Whisps)
            if (w.whisp_uid == secondUid) backHere = true;
        Ok("the game it belongs to gets it back", waiting.Ok && backHere, waiting.Spoken + " / waiting: " + waiting.Whisps.Length);

        // ----- a game cannot be listed until it has been swapped -----
        Debug.Log("11  The one that stays with you");

        // One recorded as the starter, and a young of the same species and level,
        // so the test can see that the young one is still free to go.
        WhispInstance given = WhispInstance.Create("Kindlepaw", 5);
        WhispInstance itsYoung = WhispInstance.Create("Kindlepaw", 5);
        CatchLedger.Record(given, "pulse_town", "starter");
        CatchLedger.Record(itsYoung, "pulse_town", "bred");

        // The sync is needed so the service knows about the new records before either is listed.
        done = false;
        MarketClient.Sync(r => { sync = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("the server takes a chain with a starter and a young in it", sync.Ok, sync.Spoken);

        MarketClient.Result refused = default;
        done = false;
        MarketClient.ListOffer(given, 150, null, 0, r => { refused = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("the starter cannot be listed", !refused.Ok, refused.Spoken);
        Ok("and the refusal is in words about the start", refused.Spoken.Contains("given at the start"), refused.Spoken);

        // The young one is allowed.
        MarketClient.Result youngListed = default;
        done = false;
        MarketClient.ListOffer(itsYoung, 150, null, 0, r => { youngListed = r; done = true; });
        yield return new WaitUntil(() => done);
        Ok("but its young can, at the same species and the same level", youngListed.Ok, youngListed.Spoken);

        if (youngListed.Ok)
        {
            done = false;
            MarketClient.MyOffers(r => { mine = r; done = true; });
            yield return new WaitUntil(() => done);
            foreach (MarketClient.Offer o in mine.Offers)
                if (o.whisp_uid == itsYoung.uniqueId)
                {
                    done = false;
                    MarketClient.Withdraw(o, r => { withdrawn = r; done = true; });
                    yield return new WaitUntil(() => done);
                }
        }

        Debug.Log("=============================");
        Debug.Log("MARKET FLOW passed: " + passed + "   failed: " + failed);

        PutTheLedgerBack();
        // The exit code is 0 only when no check failed, which lets a batch run report the result.
        // Inside the Unity editor, Application.Quit does nothing.
        Application.Quit(failed == 0 ? 0 : 1);
    }
}
