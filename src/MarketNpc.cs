/*
 * An NPC component that runs a spoken, menu-driven visit. After an intro clip it offers the online
 * marketplace or a lobby for battles against other players. Each choice opens an AccessibleMenu
 * whose callbacks chain into the next step, and each branch ends either by reopening an earlier
 * menu or by calling the `finished` action handed down from RunVisit. Market actions go through
 * MarketClient callbacks: a Whisp given away leaves through HandOver, and Whisps the server holds
 * are pulled into storage by CollectThen, both of which save the active slot. The lobby polls the
 * server for an opponent, then passes both parties and one shared seed to BattleScreen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The door of the online marketplace: an agent who trades with other players
// over the internet. An offer is either a price in credits or an exchange:
// somebody offers a Whisp in return for one of a given species and level.
//
// Which Whisps are on offer is not recorded here at all: it is whatever is
// standing on the server right now, fetched when you walk up.
//
// The same agent also opens the lobby for battles against other players.
public class MarketNpc : MonoBehaviour, IInteractScene
{
    /// <summary>
    /// Clip name looked up by SceneDialogue.Kies in the "Dialogue" folder; the matching spoken
    /// string is passed along as placeholder text, and whatever Kies resolves it to is read aloud
    /// when no clip comes back.
    /// </summary>
    public string introClip;
    public string introSpoken;
    /// <summary>
    /// Played by Disconnect just before the visit's `finished` action runs.
    /// </summary>
    public string closeClip;
    public string closeSpoken;

    // Played before the battle lobby opens.
    public string pvpClip;
    public string pvpSpoken;

    /// <summary>
    /// Passed to DialogueAdvance.WaitAfterSpeaking as its second argument when a line is spoken by
    /// speech synthesis instead of played from a recording.
    /// </summary>
    const float PlaceholderClipSeconds = 4f;

    /// <summary>
    /// Set by Begin and cleared by RunVisit when the visit ends; OnDestroy reads it to decide
    /// whether the cutscene flag still has to be released.
    /// </summary>
    bool running;

    // True once the player is registered with the market server.
    bool connected;

    /// <summary>
    /// Formatted into the front-door prompt, so the menu opens with "{agentName}. What do you
    /// need?".
    /// </summary>
    public string agentName = "the market agent";

    /// <summary>
    /// A second call while a visit is running is ignored, so repeated interaction never starts a
    /// second RunVisit coroutine alongside the first.
    /// </summary>
    public void Begin()
    {
        if (running)
            return;
        running = true;
        StartCoroutine(RunVisit());
    }

    /// <summary>
    /// Keeps the visit alive by polling `done` once per frame. `done` is set only when some menu
    /// branch calls the `finished` action, so any new path that leaves the NPC must call it, or
    /// this loop waits forever and CutscenePlaying stays true.
    /// </summary>
    IEnumerator RunVisit()
    {
        // Raised before the intro clip so it covers the whole visit, including every menu and
        // server wait, and lowered only after `finished` has run.
        GameplayInput.CutscenePlaying = true;
        yield return PlayClip(introClip, introSpoken);
        bool done = false;
        OpenFrontDoor(() => done = true);
        while (!done)
            yield return null;
        GameplayInput.CutscenePlaying = false;
        running = false;
        // Walking away ends the connection.
        connected = false;
    }

    // Trading first, because it is why most people stop here.
    void OpenFrontDoor(System.Action finished)
    {
        // The option order has to match the switch below: 0 is the market, 1 is the battle lobby,
        // and anything else, including "Never mind", ends the visit.
        List<string> options = new List<string>();
        options.Add(Taal.Tekst("Online marketplace"));
        options.Add(Taal.Tekst("Battle other player"));
        options.Add(Taal.Tekst("Never mind"));
        // The cancel callback is `finished` itself, so backing out of this first menu ends the
        // visit exactly as "Never mind" does.
        AccessibleMenu.Open(Taal.Tekst("{0}. What do you need?", agentName), options, delegate(int index)
        {
            switch (index)
            {
                case 0:
                    Connect(finished);
                    break;
                case 1:
                    StartCoroutine(SayThen(pvpClip, pvpSpoken, delegate { OpenLobby(finished); }));
                    break;
                default:
                    // BACK LEAVES: nothing is spoken over the player.
                    finished();
                    break;
            }
        }, finished, 1, 0);
    }

    /// <summary>
    /// Back and cancel both return to the front door and pass `finished` along unchanged, so the
    /// visit can still be ended from there.
    /// </summary>
    void OpenLobby(System.Action finished)
    {
        List<string> options = new List<string>();
        options.Add(Taal.Tekst("Open a room and wait for somebody"));
        options.Add(Taal.Tekst("See who is waiting"));
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Battle another player. Nothing is at stake: whatever happens, you both keep exactly the party you came in with."),
            options, delegate(int index)
        {
            switch (index)
            {
                case 0: AskAboutPassword(finished); break;
                case 1: ListRooms(finished); break;
                default: OpenFrontDoor(finished); break;
            }
        }, delegate { OpenFrontDoor(finished); });
    }

    // Before a room is opened or joined, there must be somebody to fight with.
    static bool HasSomethingToFightWith()
    {
        // Returns true at the first member that is present and not fainted; an empty party, or one
        // where every member is null or fainted, gives false.
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            if (whisp != null && !whisp.IsFainted)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The party check comes first, so the player is never asked for a password for a room they
    /// could not fight in.
    /// </summary>
    void AskAboutPassword(System.Action finished)
    {
        if (!HasSomethingToFightWith())
        {
            SapiSpeech.Speak(Taal.Tekst("Every Whisp you have has fainted. Rest them in the bed first."));
            OpenLobby(finished);
            return;
        }
        List<string> options = new List<string>();
        options.Add(Taal.Tekst("Anybody may come in"));
        options.Add(Taal.Tekst("Only somebody who knows a password"));
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Who may join?"), options, delegate(int index)
        {
            if (index == 0)
            {
                // An empty password marks an open room; MakeRoom and the server message both tell
                // the two kinds apart by IsNullOrEmpty.
                MakeRoom("", finished);
                return;
            }
            if (index == 1)
            {
                NameEntry.Open(Taal.Tekst("Type a password for your room, then press Enter."),
                    delegate(string password) { MakeRoom(password, finished); },
                    24, true, "password");
                return;
            }
            OpenLobby(finished);
        }, delegate { OpenLobby(finished); });
    }

    void MakeRoom(string password, System.Action finished)
    {
        SapiSpeech.Speak(Taal.Tekst("Opening a room."));
        // Sends the current party and the password to the server. On failure the server's own text
        // is spoken and the lobby reopens; on success the room id and the seed in the result are
        // handed to the waiting coroutine, which later passes the seed to StartFight.
        MarketClient.PvpCreate(PlayerParty.Members, password, delegate(MarketClient.RoomState result)
        {
            if (!result.Ok)
            {
                SapiSpeech.Speak(result.Spoken);
                OpenLobby(finished);
                return;
            }
            SapiSpeech.Speak(string.IsNullOrEmpty(password)
                ? Taal.Tekst("Your room is open. Anybody can come in. Press Escape to give up waiting.")
                : Taal.Tekst("Your room is open, and only somebody with the password can come in. Press Escape to give up waiting."));
            StartCoroutine(WaitForSomebody(result.RoomId, result.Seed, finished));
        });
    }

    /// <summary>
    /// GetKeyDown is true only on the frame the key goes down, so this must be asked every frame;
    /// both waiting loops yield null between calls for that reason.
    /// </summary>
    static bool WantsToStop()
    {
        return Input.GetKeyDown(KeyCode.Escape) || Gamepad.CancelDown;
    }

    /// <summary>
    /// Counts frame time up to `seconds` and reports through the callback: true if stop was pressed
    /// first, false if the time ran out. The caller reads the answer from its closure after `yield
    /// return` resumes.
    /// </summary>
    IEnumerator WaitOrStop(float seconds, System.Action<bool> stopped)
    {
        float waited = 0f;
        while (waited < seconds)
        {
            if (WantsToStop())
            {
                stopped(true);
                yield break;
            }
            waited += Time.deltaTime;
            yield return null;
        }
        stopped(false);
    }

    /// <summary>
    /// With 2-second pauses and a 240-second limit, the room is polled at most about 120 times.
    /// Only the pauses are counted, not the time each request takes, so the real wait can run
    /// longer than four minutes.
    /// </summary>
    const float LobbyPollSeconds = 2f;
    const float LobbyWaitSeconds = 240f;

    /// <summary>
    /// Holds the cutscene flag while waiting. Each round asks the server about the room, waits for
    /// the answer while still watching for Escape or the gamepad cancel, and then pauses for
    /// LobbyPollSeconds, which can be cut short the same way.
    /// </summary>
    IEnumerator WaitForSomebody(int roomId, string seed, System.Action finished)
    {
        GameplayInput.CutscenePlaying = true;
        float waited = 0f;
        float saidAt = 0f;
        bool gaveUp = false;
        // Starts with an empty OtherTeam; if it is still empty after the loop, nobody came and the
        // room is closed.
        MarketClient.RoomState arrived = new MarketClient.RoomState();

        while (waited < LobbyWaitSeconds)
        {
            MarketClient.RoomState look = new MarketClient.RoomState();
            bool answered = false;
            MarketClient.PvpLook(roomId, 0, delegate(MarketClient.RoomState result)
            {
                look = result;
                answered = true;
            });
            while (!answered)
            {
                // An unanswered request must be cut short by the key, or the
                // player would wait behind the screen.
                if (WantsToStop())
                {
                    gaveUp = true;
                    break;
                }
                yield return null;
            }
            if (gaveUp)
                break;

            // This path releases the cutscene flag itself, because `yield break` skips the release
            // after the loop.
            if (!look.Ok)
            {
                SapiSpeech.Speak(look.Spoken);
                GameplayInput.CutscenePlaying = false;
                OpenLobby(finished);
                yield break;
            }
            // An opponent counts as arrived only when the room reports "fighting" and also carries
            // the other party's data.
            if (look.State == "fighting" && !string.IsNullOrEmpty(look.OtherTeam))
            {
                arrived = look;
                break;
            }

            // Example: the reminder is spoken when waited reaches 20 (20 - 0 ≥ 20) and saidAt
            // becomes 20; the next one comes at 40, then every 20 seconds of counted waiting.
            if (waited - saidAt >= 20f)
            {
                saidAt = waited;
                SapiSpeech.Speak(Taal.Tekst("Still waiting. Escape to give up."));
            }
            // The key must cut a pause exactly as it cuts a request in flight.
            yield return WaitOrStop(LobbyPollSeconds, delegate(bool stop) { gaveUp = stop; });
            if (gaveUp)
                break;
            waited += LobbyPollSeconds;
        }

        GameplayInput.CutscenePlaying = false;

        // The leave request's answer is ignored; the player is told the room is closed either way.
        if (gaveUp || string.IsNullOrEmpty(arrived.OtherTeam))
        {
            MarketClient.PvpLeave(roomId, "gone", delegate { });
            SapiSpeech.Speak(gaveUp
                ? Taal.Tekst("Your room is closed again.")
                : Taal.Tekst("Nobody came. Your room is closed again."));
            OpenLobby(finished);
            yield break;
        }

        // The room creator is always the host, so the fight starts with `youAreTheHost` true here
        // and false in JoinRoom.
        StartFight(arrived, seed, true, finished);
    }

    /// <summary>
    /// The same party check as for opening a room, done before anything is fetched from the server.
    /// </summary>
    void ListRooms(System.Action finished)
    {
        if (!HasSomethingToFightWith())
        {
            SapiSpeech.Speak(Taal.Tekst("Every Whisp you have has fainted. Rest them in the bed first."));
            OpenLobby(finished);
            return;
        }
        SapiSpeech.Speak(Taal.Tekst("Looking."));
        MarketClient.PvpRooms(delegate(MarketClient.RoomsResult result)
        {
            if (!result.Ok)
            {
                SapiSpeech.Speak(result.Spoken);
                OpenLobby(finished);
                return;
            }
            if (result.Rooms.Length == 0)
            {
                SapiSpeech.Speak(Taal.Tekst("Nobody is waiting at the moment. You could open a room yourself."));
                OpenLobby(finished);
                return;
            }
            List<string> options = new List<string>();
            foreach (MarketClient.Room room in result.Rooms)
            {
                // Only the number of Whisps and the top level are read out.
                string count = (room.whisps == 1 ? Taal.Tekst("{0} Whisp", room.whisps) : Taal.Tekst("{0} Whisps", room.whisps));
                options.Add(room.locked
                    ? Taal.Tekst("{0}, trainer {1}, {2} up to level {3}, needs a password.", room.host_name, room.host_trainer, count, room.top_level)
                    : Taal.Tekst("{0}, trainer {1}, {2} up to level {3}.", room.host_name, room.host_trainer, count, room.top_level));
            }
            options.Add(Taal.Tekst("Back"));
            AccessibleMenu.Open(Taal.Tekst("Who is waiting"), options, delegate(int index)
            {
                // "Back" is added after the rooms, so any index at or past the room count leads
                // back to the lobby.
                if (index >= result.Rooms.Length)
                {
                    OpenLobby(finished);
                    return;
                }
                // Captured in the password callback, so the room chosen here is the one joined
                // after the password is typed.
                MarketClient.Room chosen = result.Rooms[index];
                if (chosen.locked)
                {
                    NameEntry.Open(Taal.Tekst("Type the password for the room of {0}, then press Enter.", chosen.host_name),
                        delegate(string password) { JoinRoom(chosen, password, finished); },
                        24, true, "password");
                    return;
                }
                JoinRoom(chosen, "", finished);
            }, delegate { OpenLobby(finished); });
        });
    }

    /// <summary>
    /// On failure the list is fetched again rather than reused, since the chosen room may have
    /// filled or closed. On success the seed in the join result is used, and this player is not the
    /// host.
    /// </summary>
    void JoinRoom(MarketClient.Room room, string password, System.Action finished)
    {
        SapiSpeech.Speak(Taal.Tekst("Going in."));
        MarketClient.PvpJoin(room.room_id, PlayerParty.Members, password, delegate(MarketClient.RoomState result)
        {
            if (!result.Ok)
            {
                SapiSpeech.Speak(result.Spoken);
                ListRooms(finished);
                return;
            }
            StartFight(result, result.Seed, false, finished);
        });
    }

    // Both sides use the seed the host drew, so every chance comes out the
    // same for both players. A seed that will not read falls back to zero,
    // which is still the same for both players.
    void StartFight(MarketClient.RoomState room, string seed, bool youAreTheHost, System.Action finished)
    {
        // If either party comes back empty, the room is left and no battle starts.
        List<WhispInstance> theirs = PvpParty.Rebuild(room.OtherTeam);
        List<WhispInstance> yours = PvpParty.Copy(PlayerParty.Members);

        if (theirs.Count == 0 || yours.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("Their party could not be read, so this battle cannot be fought. Nothing of yours has changed."));
            MarketClient.PvpLeave(room.RoomId, "gone", delegate { });
            OpenLobby(finished);
            return;
        }

        string theirName = string.IsNullOrEmpty(room.OtherName) ? Taal.Tekst("the other trainer") : room.OtherName;
        // On both machines side1 is the host's party and side2 the joiner's: the host puts its own
        // first, and the joiner puts the other's first. Both clients therefore set up the battle
        // in the same order to go with the shared seed.
        List<WhispInstance> side1 = youAreTheHost ? yours : theirs;
        List<WhispInstance> side2 = youAreTheHost ? theirs : yours;

        // The winner flag is not used here; whatever happens, the player returns to the lobby.
        BattleScreen.BeginPvp(side1, side2, ReadSeed(seed), youAreTheHost, room.RoomId, theirName, delegate(bool side1Won)
        {
            OpenLobby(finished);
        });
    }

    /// <summary>
    /// Reads the seed as hexadecimal with invariant culture: "1f" gives 31. Null, empty, non-hex
    /// text, or a "0x" prefix (which HexNumber does not accept) all give 0.
    /// </summary>
    static ulong ReadSeed(string hex)
    {
        if (string.IsNullOrEmpty(hex))
            return 0UL;
        ulong value;
        if (!ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            return 0UL;
        return value;
    }

    // Market open, step one: register with the server.
    void Connect(System.Action finished)
    {
        SapiSpeech.Speak(Taal.Tekst("Connecting."));
        MarketClient.Register(delegate(MarketClient.Result result)
        {
            SapiSpeech.Speak(result.Spoken);
            if (!result.Ok)
            {
                OpenFrontDoor(finished);
                return;
            }
            connected = true;
            // Ask after new messages straight away.
            MessageBox.Fetch(null);

            // Any Whisps that arrived while the game was closed belong
            // here before the player decides what to do with their party.
            MarketClient.Sync(delegate(MarketClient.Result sync)
            {
                // A failed sync skips collection and goes straight to the market; the error is
                // spoken only when the server sent text.
                if (!sync.Ok)
                {
                    // The server is there and the player is registered, so
                    // the market itself stands: say so and carry on.
                    if (!string.IsNullOrEmpty(sync.Spoken))
                        SapiSpeech.Speak(sync.Spoken);
                    OpenMarket(finished);
                    return;
                }
                // On a good sync, collection runs before the menu opens, so delivered Whisps are
                // in storage before the player picks anything.
                CollectThen(delegate { OpenMarket(finished); });
            });
        });
    }

    /// <summary>
    /// The closed check runs every time this menu is reopened, so a market that closes during the
    /// visit ends it at the next return here.
    /// </summary>
    void OpenMarket(System.Action finished)
    {
        // A closed market cannot be looked at, let alone bought from.
        if (MarketClient.MarketIsClosed)
        {
            // The server's closing reason is spoken when there is one; otherwise a default message
            // says nothing has been lost.
            SapiSpeech.Speak(string.IsNullOrEmpty(MarketClient.ClosedReason)
                ? Taal.Tekst("The marketplace is closed for the moment. Nothing of yours has been lost, and everything you have offered is still standing.")
                : MarketClient.ClosedReason);
            Disconnect(finished);
            return;
        }

        List<string> options = new List<string>();
        options.Add(Taal.Tekst("View listed offers"));
        options.Add(Taal.Tekst("List offer"));
        options.Add(Taal.Tekst("My listed offers"));
        options.Add(Taal.Tekst("View balance"));
        options.Add(Taal.Tekst("Close connection"));   // always the LAST option

        AccessibleMenu.Open(Taal.Tekst("Online marketplace"), options, delegate(int index)
        {
            // The last option closes the connection, as does going back.
            if (index == options.Count - 1) { Disconnect(finished); return; }

            // Index 3 is the balance, 0 is browsing, 1 is listing, and the default is what is left
            // after the last option was caught above, which is index 2, "My listed offers".
            switch (index)
            {
                case 3: MarketClient.Balance(delegate(MarketClient.Result result)
                        {
                            // Read out the number and nothing else.
                            SapiSpeech.Speak(result.Spoken);
                            OpenMarket(finished);
                        });
                        break;
                case 0: Browse(finished); break;
                case 1: ChooseWhispToList(finished); break;
                default: MyOffers(finished); break;
            }
        }, delegate { Disconnect(finished); });
    }

    /// <summary>
    /// Clears the registration flag, then plays the closing clip; `finished` runs after it and ends
    /// the visit.
    /// </summary>
    void Disconnect(System.Action finished)
    {
        connected = false;
        StartCoroutine(SayThen(closeClip, closeSpoken, finished));
    }

    IEnumerator SayThen(string clipName, string spoken, System.Action next)
    {
        yield return PlayClip(clipName, spoken);
        next();
    }

    /// <summary>
    /// When a recording is found, it plays at the NPC's position and the coroutine waits for its
    /// length. When none is found, a log line is written only if SceneDialogue.OpnamesKlinken is
    /// set, and the resolved text is spoken. If the resolved text is empty, the coroutine ends at
    /// once without saying anything.
    /// </summary>
    IEnumerator PlayClip(string clipName, string spokenPlaceholder)
    {
        string resolvedSpoken;
        AudioClip clip = SceneDialogue.Kies(clipName, "Dialogue", spokenPlaceholder, out resolvedSpoken);
        if (clip != null)
        {
            OneShotAudio.PlayAtPoint(clip, transform.position, 1f, OneShotAudio.AudioCategory.Dialogue);
            // Wait for the recording to finish before the next menu opens.
            yield return Herhaling.WachtOpOpname(clip.length, false);
            yield break;
        }
        if (!string.IsNullOrEmpty(clipName) && SceneDialogue.OpnamesKlinken)
            Debug.Log("No '" + clipName + "' clip in Resources/Dialogue -- using a placeholder line.");
        if (!string.IsNullOrEmpty(resolvedSpoken))
        {
            SapiSpeech.Speak(resolvedSpoken);
            yield return DialogueAdvance.WaitAfterSpeaking(resolvedSpoken, PlaceholderClipSeconds);
        }
    }

    /// <summary>
    /// Offers are fetched fresh on every browse; a failure or an empty market returns to the market
    /// menu.
    /// </summary>
    void Browse(System.Action finished)
    {
        SapiSpeech.Speak(Taal.Tekst("Fetching what is on offer."));
        MarketClient.Offers(delegate(MarketClient.OffersResult result)
        {
            if (!result.Ok)
            {
                SapiSpeech.Speak(result.Spoken);
                OpenMarket(finished);
                return;
            }
            if (result.Offers.Length == 0)
            {
                SapiSpeech.Speak(Taal.Tekst("Nothing is on offer at the moment. Yours could be the first."));
                OpenMarket(finished);
                return;
            }
            ShowOffers(result.Offers, finished);
        });
    }

    /// <summary>
    /// The fetched array is passed on to the confirm steps, so "No" or cancel there returns to the
    /// same list without asking the server again.
    /// </summary>
    void ShowOffers(MarketClient.Offer[] offers, System.Action finished)
    {
        List<string> options = new List<string>();
        foreach (MarketClient.Offer offer in offers) options.Add(offer.Spoken());
        options.Add(Taal.Tekst("Back"));

        // The count first, then the offers themselves.
        AccessibleMenu.Open(Taal.Tekst(offers.Length == 1 ? "{0} offer" : "{0} offers", offers.Length),
            options, delegate(int index)
        {
            // Index past the offers is "Back".
            if (index >= offers.Length) { OpenMarket(finished); return; }
            MarketClient.Offer offer = offers[index];
            // Exchanges go to choosing a Whisp to give; every other offer is treated as a purchase
            // for credits.
            if (offer.IsTrade)
                ChooseWhispToGive(offer, offers, finished);
            else
                ConfirmBuy(offer, offers, finished);
        }, delegate { OpenMarket(finished); });
    }

    /// <summary>
    /// Declining returns to the cached list. A failed purchase fetches the list again through
    /// Browse, since the cached one may be out of date.
    /// </summary>
    void ConfirmBuy(MarketClient.Offer offer, MarketClient.Offer[] offers, System.Action finished)
    {
        string question = Taal.Tekst("{0}. Buy it?", offer.Spoken());
        List<string> options = new List<string>();
        options.Add(Taal.Tekst("Yes, buy it"));
        options.Add(Taal.Tekst("No"));
        AccessibleMenu.Open(question, options, delegate(int index)
        {
            if (index != 0) { ShowOffers(offers, finished); return; }
            SapiSpeech.Speak(Taal.Tekst("Buying."));
            MarketClient.Buy(offer, delegate(MarketClient.Result result)
            {
                SapiSpeech.Speak(result.Spoken);
                // A purchase may have delivered one as well, so look.
                if (result.Ok) CollectThen(delegate { OpenMarket(finished); });
                else Browse(finished);
            });
        }, delegate { ShowOffers(offers, finished); });
    }

    // Only a Whisp of the wanted species at or above the wanted level is
    // offered, and never a starter.
    void ChooseWhispToGive(MarketClient.Offer offer, MarketClient.Offer[] offers, System.Action finished)
    {
        // The same rule as for listing: one Whisp always stays in the party.
        if (PlayerParty.Members.Count <= 1)
        {
            SapiSpeech.Speak(Taal.Tekst("You have to keep one Whisp with you, so with only one in your party there is nothing you can offer."));
            ShowOffers(offers, finished);
            return;
        }
        // The party-size check above counts starters too. Example: a party of two, a starter and
        // one matching Whisp, passes the check; the starter is skipped and the one other Whisp is
        // offered.
        List<WhispInstance> able = new List<WhispInstance>();
        int starters = 0;
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            // Species are compared by exact string equality, and the level must be at least the
            // wanted minimum.
            if (whisp.speciesName != offer.wants_species) continue;
            if (whisp.level < offer.wants_min_level) continue;
            if (CatchLedger.IsStarter(whisp.uniqueId))
            {
                // The starter is never traded away.
                starters++;
                continue;
            }
            able.Add(whisp);
        }
        if (able.Count == 0)
        {
            // When the only matches are starters, the player is told why they cannot trade one,
            // rather than being told they have none.
            SapiSpeech.Speak(starters > 0
                ? Taal.Tekst("They want a {0} of level {1} or higher, and the only one you have is the Whisp you were given at the start. That one stays with you.", offer.wants_species, offer.wants_min_level)
                : Taal.Tekst("They want a {0} of level {1} or higher, and there is none in your party.", offer.wants_species, offer.wants_min_level));
            ShowOffers(offers, finished);
            return;
        }
        List<string> options = new List<string>();
        foreach (WhispInstance whisp in able) options.Add(Taal.Tekst("{0}, level {1}", whisp.DisplayName, whisp.level));
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("Give which one for {0}?", offer.species), options, delegate(int index)
        {
            if (index >= able.Count) { ShowOffers(offers, finished); return; }
            // Captured for the confirm step and the trade callback.
            WhispInstance giving = able[index];
            string question = Taal.Tekst("Give {0} and take the {1}?", giving.DisplayName, offer.species);
            List<string> confirm = new List<string>();
            confirm.Add(Taal.Tekst("Yes, trade"));
            confirm.Add(Taal.Tekst("No"));
            AccessibleMenu.Open(question, confirm, delegate(int answer)
            {
                // Declining rebuilds the candidate list from the current party, rather than
                // reusing the old one.
                if (answer != 0) { ChooseWhispToGive(offer, offers, finished); return; }
                SapiSpeech.Speak(Taal.Tekst("Trading."));
                // On success the given Whisp leaves through HandOver. Nothing is added to the
                // party here; whatever the server holds for the player arrives through
                // CollectThen.
                MarketClient.AcceptTrade(offer, giving, delegate(MarketClient.Result result)
                {
                    SapiSpeech.Speak(result.Spoken);
                    if (!result.Ok) { Browse(finished); return; }
                    HandOver(giving);
                    CollectThen(delegate { OpenMarket(finished); });
                });
            }, delegate { ChooseWhispToGive(offer, offers, finished); });
        }, delegate { ShowOffers(offers, finished); });
    }

    /// <summary>
    /// The same rule as for trades: a party of one or less offers nothing, before starters are even
    /// looked at.
    /// </summary>
    void ChooseWhispToList(System.Action finished)
    {
        if (PlayerParty.Members.Count <= 1)
        {
            SapiSpeech.Speak(Taal.Tekst("You have to keep one Whisp with you, so with only one in your party there is nothing you can offer."));
            OpenMarket(finished);
            return;
        }

        // Starters stay with the player and are left off the list.
        List<WhispInstance> party = new List<WhispInstance>();
        // Starters are counted only to choose between the singular and plural notice below.
        int starters = 0;
        foreach (WhispInstance whisp in PlayerParty.Members)
        {
            if (CatchLedger.IsStarter(whisp.uniqueId))
            {
                starters++;
                continue;
            }
            party.Add(whisp);
        }
        if (starters > 0)
            SapiSpeech.Speak(starters == 1
                ? Taal.Tekst("The Whisp you were given at the start is not on this list. That one stays with you.")
                : Taal.Tekst("The Whisps you were given at the start are not on this list. Those stay with you."));

        // Reached when every member is a starter.
        if (party.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("So there is nothing here you can offer yet. Anything you catch yourself can go on the market, and so can a young from a breeder."));
            OpenMarket(finished);
            return;
        }

        List<string> options = new List<string>();
        foreach (WhispInstance whisp in party)
            options.Add(Taal.Tekst("{0}, {1}, level {2}", whisp.DisplayName, whisp.speciesName, whisp.level));
        options.Add(Taal.Tekst("Back"));

        AccessibleMenu.Open(Taal.Tekst("Offer which Whisp?"), options, delegate(int index)
        {
            if (index >= party.Count) { OpenMarket(finished); return; }
            ChooseWhatFor(party[index], finished);
        }, delegate { OpenMarket(finished); });
    }

    /// <summary>
    /// Credits lead to a typed price, another Whisp to a type, a species and a level; Back returns
    /// to the choice of Whisp.
    /// </summary>
    void ChooseWhatFor(WhispInstance whisp, System.Action finished)
    {
        string prompt = Taal.Tekst("What do you want for {0}?", whisp.DisplayName);
        List<string> options = new List<string>();
        options.Add(Taal.Tekst("Credits"));
        options.Add(Taal.Tekst("Another Whisp"));
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(prompt, options, delegate(int index)
        {
            if (index == 0) AskPrice(whisp, finished);
            else if (index == 1) AskWantedSpecies(whisp, finished);
            else ChooseWhispToList(finished);
        }, delegate { ChooseWhispToList(finished); });
    }

    /// <summary>
    /// Invalid input reopens the same entry, so this repeats until the player types a valid price
    /// or backs out of a later step.
    /// </summary>
    void AskPrice(WhispInstance whisp, System.Action finished)
    {
        // Typed with the game's own entry, so every character is read out.
        NameEntry.Open(Taal.Tekst("What do you want for {0}? Between 50 and 300 credits.", whisp.DisplayName),
            delegate(string typed)
        {
            int price;
            // A null entry is treated as empty text and fails the parse; surrounding spaces are
            // trimmed first.
            if (!int.TryParse((typed ?? "").Trim(), out price) || price < 50 || price > 300)
            {
                SapiSpeech.Speak(Taal.Tekst("A price has to be a number between 50 and 300."));
                AskPrice(whisp, finished);
                return;
            }
            // Five percent rounded up: 50 gives 2.5, rounded to 3, so the seller gets 47; 101
            // gives 5.05, rounded to 6, so 95; 300 gives exactly 15, so 285.
            int fee = Mathf.CeilToInt(price * 5 / 100f);
            string question = Taal.Tekst("Offer {0} for {1} credits? The market keeps {2}, so you would get {3}.", whisp.DisplayName, price, fee, price - fee);
            List<string> options = new List<string>();
            options.Add(Taal.Tekst("Yes, list it"));
            options.Add(Taal.Tekst("No"));
            AccessibleMenu.Open(question, options, delegate(int index)
            {
                if (index != 0) { ChooseWhatFor(whisp, finished); return; }
                SapiSpeech.Speak(Taal.Tekst("Listing."));
                // A credits offer is sent with a null wanted species and level 0. The trade path
                // instead sends a price of 0 with a species and a level.
                MarketClient.ListOffer(whisp, price, null, 0, delegate(MarketClient.Result result)
                {
                    SapiSpeech.Speak(result.Spoken);
                    // The Whisp leaves the party and storage only after the server accepts the
                    // listing; the market menu reopens either way.
                    if (result.Ok) HandOver(whisp);
                    OpenMarket(finished);
                });
            }, delegate { ChooseWhatFor(whisp, finished); });
        }, 5, false, "price");
    }

    // The types asked for here, each one read with how many species of it
    // there are.
    void AskWantedSpecies(WhispInstance whisp, System.Action finished)
    {
        // Only types with at least one species in the database are listed, so no choice leads to
        // an empty species menu.
        List<string> types = TypesInPlay();
        List<string> options = new List<string>();
        // SpeciesOfType is scanned again for each label, on top of the scan inside TypesInPlay.
        foreach (string type in types) options.Add(Taal.Tekst("{0}, {1} kinds", Taal.Tekst(type), SpeciesOfType(type).Count));
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("What kind of Whisp do you want back for {0}?", whisp.DisplayName), options,
            delegate(int index)
        {
            if (index >= types.Count) { ChooseWhatFor(whisp, finished); return; }
            AskWantedSpeciesOfType(whisp, types[index], finished);
        }, delegate { ChooseWhatFor(whisp, finished); }, 2, 0);
    }

    /// <summary>
    /// Back here returns to the type menu, not to the choice between credits and a Whisp.
    /// </summary>
    void AskWantedSpeciesOfType(WhispInstance whisp, string type, System.Action finished)
    {
        List<string> species = SpeciesOfType(type);
        List<string> options = new List<string>(species);
        options.Add(Taal.Tekst("Back"));
        AccessibleMenu.Open(Taal.Tekst("{0}. Which one do you want back for {1}?", type, whisp.DisplayName), options,
            delegate(int index)
        {
            // Index past the species is "Back".
            if (index >= species.Count) { AskWantedSpecies(whisp, finished); return; }
            AskWantedLevel(whisp, species[index], finished);
        }, delegate { AskWantedSpecies(whisp, finished); }, 2, 0);
    }

    /// <summary>
    /// Keeps the order of TypeChart.AllTypes and drops the types no species has.
    /// </summary>
    static List<string> TypesInPlay()
    {
        List<string> types = new List<string>();
        foreach (string type in TypeChart.AllTypes)
        {
            if (SpeciesOfType(type).Count > 0) types.Add(type);
        }
        return types;
    }

    /// <summary>
    /// A species with two types appears under both. Entries that are null or have no name are
    /// skipped.
    /// </summary>
    static List<string> SpeciesOfType(string type)
    {
        List<string> species = new List<string>();
        foreach (SpeciesDefinition entry in WhispDatabase.AllSpecies)
        {
            if (entry == null || string.IsNullOrEmpty(entry.name)) continue;
            if (entry.primaryType == type || entry.secondaryType == type) species.Add(entry.name);
        }
        return species;
    }

    // Between 1 and 100, as in the level range.
    void AskWantedLevel(WhispInstance whisp, string wanted, System.Action finished)
    {
        // The upper bound checked is ExperienceTable.MaxLevel; invalid input reopens the entry.
        NameEntry.Open(Taal.Tekst("What level should that {0} be, at least? Between 1 and 100.", wanted), delegate(string typed)
        {
            int level;
            if (!int.TryParse((typed ?? "").Trim(), out level) || level < 1 || level > ExperienceTable.MaxLevel)
            {
                SapiSpeech.Speak(Taal.Tekst("A level has to be a number between 1 and 100."));
                AskWantedLevel(whisp, wanted, finished);
                return;
            }
            string question = Taal.Tekst("Offer {0} for a {1} of level {2} or higher?", whisp.DisplayName, wanted, level);
            List<string> options = new List<string>();
            options.Add(Taal.Tekst("Yes, list it"));
            options.Add(Taal.Tekst("No"));
            AccessibleMenu.Open(question, options, delegate(int index)
            {
                if (index != 0) { ChooseWhatFor(whisp, finished); return; }
                SapiSpeech.Speak(Taal.Tekst("Listing."));
                MarketClient.ListOffer(whisp, 0, wanted, level, delegate(MarketClient.Result result)
                {
                    SapiSpeech.Speak(result.Spoken);
                    if (result.Ok) HandOver(whisp);
                    OpenMarket(finished);
                });
            }, delegate { ChooseWhatFor(whisp, finished); });
        }, 3, false, "level");
    }

    /// <summary>
    /// Fetched fresh each time, so the list shown matches the server after a withdrawal.
    /// </summary>
    void MyOffers(System.Action finished)
    {
        MarketClient.MyOffers(delegate(MarketClient.OffersResult result)
        {
            if (!result.Ok)
            {
                SapiSpeech.Speak(result.Spoken);
                OpenMarket(finished);
                return;
            }
            if (result.Offers.Length == 0)
            {
                SapiSpeech.Speak(Taal.Tekst("You have nothing standing on the market."));
                OpenMarket(finished);
                return;
            }
            ShowMyOffers(result.Offers, finished);
        });
    }

    void ShowMyOffers(MarketClient.Offer[] offers, System.Action finished)
    {
        List<string> options = new List<string>();
        foreach (MarketClient.Offer offer in offers) options.Add(offer.Spoken());
        options.Add(Taal.Tekst("Back"));

        // The count is read first, then each offer, then "Back".
        AccessibleMenu.Open(Taal.Tekst("Your offers, {0} of five", offers.Length), options, delegate(int index)
        {
            if (index >= offers.Length) { OpenMarket(finished); return; }
            MarketClient.Offer chosen = offers[index];
            string question = Taal.Tekst("{0}. Take it back?", chosen.Spoken());
            List<string> confirm = new List<string>();
            confirm.Add(Taal.Tekst("Yes, take it back"));
            confirm.Add(Taal.Tekst("Leave it standing"));
            AccessibleMenu.Open(question, confirm, delegate(int answer)
            {
                if (answer != 0) { ShowMyOffers(offers, finished); return; }
                // On success collection runs before the list is fetched again. On failure only the
                // list is fetched again.
                MarketClient.Withdraw(chosen, delegate(MarketClient.Result result)
                {
                    SapiSpeech.Speak(result.Spoken);
                    // A withdrawn offer sends its Whisp back, so the
                    // collection runs again and finds it.
                    if (result.Ok) CollectThen(delegate { MyOffers(finished); });
                    else MyOffers(finished);
                });
            }, delegate { ShowMyOffers(offers, finished); });
        }, delegate { OpenMarket(finished); });
    }

    // Collects any Whisps the server holds for this player, then goes on.
    void CollectThen(System.Action next)
    {
        // Gathers the uniqueId of every Whisp in the party and in storage, and sends the list with
        // the collect request.
        List<string> held = new List<string>();
        foreach (WhispInstance whisp in PlayerParty.Members) held.Add(whisp.uniqueId);
        foreach (WhispInstance whisp in WhispStorage.Stored) held.Add(whisp.uniqueId);

        MarketClient.Collect(held, delegate(MarketClient.WaitingResult result)
        {
            // A failure or an empty delivery still calls `next`, so the menu chain always
            // continues. An error is spoken only when the server sent text.
            if (!result.Ok || result.Whisps.Length == 0)
            {
                if (!result.Ok && !string.IsNullOrEmpty(result.Spoken))
                    SapiSpeech.Speak(result.Spoken);
                next();
                return;
            }

            int placed = 0;
            foreach (MarketClient.WaitingWhisp packed in result.Whisps)
            {
                WhispInstance delivered = WhispInstance.FromMarket(
                    packed.whisp_uid, packed.species, packed.level,
                    packed.nature,
                    packed.iv_hp, packed.iv_attack, packed.iv_defense,
                    packed.iv_special_attack, packed.iv_special_defense,
                    packed.iv_speed);

                // A null from FromMarket means an unknown species; that Whisp is logged and
                // skipped, and it does not count as placed.
                if (delivered == null)
                {
                    Debug.LogWarning("The market sent a species this game does not know: " + packed.species);
                    continue;
                }
                // Delivered Whisps go straight into storage.
                WhispStorage.Deposit(delivered);
                placed++;
            }

            // Saved as soon as anything arrived.
            if (placed > 0)
                WriteDown();

            // The count includes only Whisps actually deposited, so a delivery of three with one
            // unknown species is announced as two.
            if (placed > 0)
                SapiSpeech.Speak(placed == 1
                    ? Taal.Tekst("One Whisp is waiting on your storage.")
                    : Taal.Tekst("{0} Whisps are waiting on your storage.", placed));

            next();
        });
    }

    /// <summary>
    /// Removes the Whisp from the party and from storage, then saves at once so the change is
    /// written down straight away.
    /// </summary>
    void HandOver(WhispInstance whisp)
    {
        PlayerParty.Remove(whisp);
        // The Whisp leaves both the party and storage.
        WhispStorage.Withdraw(whisp);
        WriteDown();
    }

    void WriteDown()
    {
        // Saves only when a slot of 1 or higher is active; otherwise nothing is written.
        if (GameSession.ActiveSlot >= 1)
            SaveSystem.Save(GameSession.ActiveSlot);
    }

    /// <summary>
    /// Unity stops a component's coroutines when it is destroyed, so RunVisit would never reach its
    /// own release. This puts the flag back if a visit was still running.
    /// </summary>
    void OnDestroy()
    {
        if (running)
            GameplayInput.CutscenePlaying = false;
    }
}
