/*
 * Builds signed JSON requests for the marketplace, posts each one through a throwaway GameObject
 * and turns the reply into a result struct whose Spoken text is what the player is told. Most
 * calls follow one path: Ready checks that the copy is online and licensed, and New fills the
 * common fields. The call adds its own fields, and InstallationKey.Sign signs a pipe-joined line
 * of action, licence key and call-specific values. Send and Interpret then post it and parse the
 * reply. Interpret also stores each parsed answer's closed flag and reason in two static
 * properties, the only state shared between calls.
 */
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// The game's way of talking to the marketplace: signing up, the catch
/// record, offers and trades, messages, friends and chat, and the rooms
/// players battle each other in. Every call is signed by this installation.
/// </summary>
public static class MarketClient
{
    /// <summary>
    /// Default cap for ChatClean, and the cap applied to each fetched chat body; ChatClean stops
    /// taking characters once this many are kept.
    /// </summary>
    const int ChatLongest     = 600;
    /// <summary>
    /// Cap for names passed through ChatClean: the names of chat senders and every friend save
    /// name.
    /// </summary>
    const int NameLongest     = 64;
    /// <summary>
    /// Passed to the runner as its time limit for each request; the runner reports the outcome
    /// through the callback that Send turns into an Answer.
    /// </summary>
    const int TimeoutSeconds = 15;

    /// A message from this copy's own post.
    public const string FromPost = "";

    /// <summary>
    /// Announcements stamps this on every message it returns, which makes Message.IsPost false for
    /// them.
    /// </summary>
    public const string FromAnnouncement = "announcement";

    /// Said in this game with no word from the marketplace.
    public const string FromLocal        = "local";

    /// Sends a message to somebody on the friends list.
    public static void ChatSend(int toAccount, string body, Action<Result> done)
    {
        // A non-positive account, such as 0, is sent and signed as an empty string rather than
        // "0".
        string to = toAccount > 0 ? toAccount.ToString() : "";
        // Only a hash of the body goes into the signed line, not the body itself; for account 12
        // the line is chat_send|key|12|hash. A null body is hashed and sent as an empty string, so
        // the hash and the body that is sent agree.
        Signed("chat_send", to + "|" + CatchProof.Sha256Hex(body ?? ""),
            request => {
                // Introduce adds the player name, trainer id and save id; none of them is in the
                // signed line.
                Introduce(request);
                request.to_account = to;
                request.body       = body ?? "";
            },
            (parsed, trouble) => {
                // A null parse means the trip failed or the reply was unreadable, and trouble
                // already holds the sentence to show.
                if (parsed == null) return Fail(trouble);
                if (!parsed.valid)  return Fail(ChatRefusal(parsed));
                return new Result { Ok = true, Spoken = "" };
            },
            done);
    }

    /// Lines after this id; 0 for the first fetch.
    public static void ChatFetch(int sinceId, Action<ChatResult> done)
    {
        // Without a callback there is nobody to tell, so nothing is sent.
        if (done == null) return;
        // Ready's Result is unwrapped into a ChatResult, and only its Spoken text carries over.
        if (!Ready(out MarketClient.Result why)) {
            done(new ChatResult { Ok = false, Spoken = why.Spoken });
            return;
        }

        var request = New("chat_fetch", License.Key);
        // A negative cursor is clamped, so -3 asks the same as 0, the first fetch.
        request.since_id = Mathf.Max(0, sinceId);
        // The cursor is not part of the signed line, which is just chat_fetch|key.
        request.signature = InstallationKey.Sign("chat_fetch|" + License.Key);

        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // Cleaned here as well: this file is the last place to stop a
            // message given out unclean.
            if (parsed?.chat != null)
                foreach (var line in parsed.chat)
                    if (line != null) {
                        // Bodies are cut to ChatLongest and sender names to NameLongest. The
                        // cleaned text is written back into the same line objects that are handed
                        // to the caller.
                        line.body      = ChatClean(line.body, ChatLongest);
                        line.from_name = ChatClean(line.from_name, NameLongest);
                    }
            // Spoken takes the trip or parse failure first, then ChatRefusal's sentence for a
            // refused answer, and is empty on success. Lines is never null, because it falls back
            // on an empty array.
            done(new ChatResult {
                Ok      = parsed != null && parsed.valid,
                Spoken  = trouble ?? (parsed != null && !parsed.valid ? ChatRefusal(parsed) : ""),
                Blocked = parsed != null && parsed.blocked,
                Lines   = parsed != null && parsed.chat != null ? parsed.chat : new ChatLine[0],
            });
        });
    }

    /// Who is asking.
    static void Introduce(Request request) {
        // These three identify the speaking save; calls that use Introduce send them alongside the
        // key.
        request.player_name = PlayerProfile.Name;
        request.trainer_id  = PlayerProfile.TrainerId;
        request.save_id     = SaveIdentity.Current;
    }

    /// The current list, with every saved name cleaned.
    public static void Friends(Action<FriendsResult> done)
        => FriendCall("friends", "", Introduce, done);

    /// The trainer number is only sent when it is known.
    public static void FriendAdd(string name, int trainerId,
        Action<FriendsResult> done)
    {
        // A trainer number of 0 or below becomes an empty string in both the request and the
        // signed line. Name "Kit" with trainer 0 signs friend_add|key|Kit|, and with trainer 31 it
        // signs friend_add|key|Kit|31.
        string trainer = trainerId > 0 ? trainerId.ToString() : "";
        // A null name becomes an empty friend_name, and null joined to "|" gives "|", so the
        // signed line matches what is sent.
        FriendCall("friend_add", name + "|" + trainer, request => {
            Introduce(request);
            request.friend_name    = name ?? "";
            request.friend_trainer = trainer;
        }, done);
    }

    /// <summary>
    /// For account 42 this signs friend_remove|key|42 and sends only the account number, without
    /// Introduce.
    /// </summary>
    public static void FriendRemove(int account, Action<FriendsResult> done)
        => FriendCall("friend_remove", account.ToString(),
            request => request.friend_account = account, done);

    /// <summary>
    /// No fill is passed, so only the common fields go out; for this action FriendCall reads
    /// parsed.ignored instead of parsed.friends.
    /// </summary>
    public static void Ignores(Action<FriendsResult> done)
        => FriendCall("ignores", "", null, done);

    public static void Ignore(int account, string name, int trainerId,
        Action<FriendsResult> done)
    {
        // This follows the same trainer rule as FriendAdd: 0 or below goes out as an empty string.
        string trainer = trainerId > 0 ? trainerId.ToString() : "";
        // The signed line joins account, name and trainer, for example ignore_add|key|42|Kit|.
        FriendCall("ignore_add", account + "|" + name + "|" + trainer, request => {
            request.ignored_account = account;
            request.friend_name     = name ?? "";
            request.friend_trainer  = trainer;
        }, done);
    }

    public static void IgnoreRemove(int account, Action<FriendsResult> done)
        => FriendCall("ignore_remove", account.ToString(),
            request => request.ignored_account = account, done);

    /// Signed over the action, the licence key and `bound` when there is one.
    static void FriendCall(string action, string bound,
        Action<Request> fill, Action<FriendsResult> done)
    {
        // As with the other calls, a null callback means nothing is sent.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) {
            done(new FriendsResult { Ok = false, Spoken = why.Spoken });
            return;
        }
        var request = New(action, License.Key);
        fill?.Invoke(request);
        // An empty bound leaves no trailing separator, so the friends action signs friends|key.
        // The bound for friend_add is never empty, because it always contains a pipe.
        request.signature = InstallationKey.Sign(
            action + "|" + License.Key + (bound == "" ? "" : "|" + bound));
        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // Without a parsed answer only Ok and Spoken are set, so Friends, Added and Choices
            // keep their default null in this case.
            if (parsed == null) { done(new FriendsResult { Ok = false, Spoken = trouble }); return; }

            // One call shape serves both lists: the ignores action reads the ignored array, and
            // every other action reads the friends array.
            var list = action == "ignores" ? parsed.ignored : parsed.friends;
            // Names are cleaned in place, both in the top-level saves that feed Added and in every
            // save of every listed friend.
            CleanNames(parsed.saves);
            if (list != null) foreach (var friend in list)
                if (friend != null) CleanNames(friend.saves);
            // Added is filled only on a valid answer that names a positive friend_account, and its
            // saves fall back on an empty array. Friends and Choices also fall back on empty
            // arrays, so a caller can loop over them without null checks.
            done(new FriendsResult {
                Ok      = parsed.valid,
                Spoken  = parsed.valid ? "" : ChatRefusal(parsed),
                Friends = list ?? new Friend[0],
                Added   = parsed.valid && parsed.friend_account > 0
                          ? new Friend { friend_account = parsed.friend_account,
                                          saves = parsed.saves ?? new FriendSave[0] }
                          : null,
                Already = parsed.already,
                Choices = parsed.trainer_ids ?? new int[0],
            });
        });
    }

    /// `bound` is whatever the request names on top of the licence key —
    /// a message, a name — so the marketplace can tell which request this
    /// signature was made for.
    static void Signed(string action, string bound, Action<Request> fill,
        Func<Response, string, Result> read, Action<Result> done)
    {
        // Used by ChatSend. read receives the parse result even when it is null, together with the
        // trouble sentence, and decides what the player hears.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(why); return; }

        var request = New(action, License.Key);
        fill?.Invoke(request);
        // Unlike FriendCall and Bound, this always adds the separator, so an empty bound signs
        // action|key| with a trailing pipe.
        request.signature = InstallationKey.Sign(
            action + "|" + License.Key + "|" + bound);
        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            done(read(parsed, trouble));
        });
    }

    static void CleanNames(FriendSave[] saves)
    {
        // Null arrays and null entries are skipped, and each name is replaced by its cleaned form.
        if (saves == null) return;
        foreach (var save in saves)
            if (save != null) save.name = ChatClean(save.name, NameLongest);
    }

    /// What reaches the screen is never what the marketplace sent. One
    /// function, used every time, so there is no caller that forgets.
    public static string ChatClean(string text, int longest = ChatLongest)
    {
        // Null and empty input both give an empty string, never null.
        if (string.IsNullOrEmpty(text)) return "";

        // The capacity is only a starting size; the loop below enforces the cap.
        var cleaned = new StringBuilder(Math.Min(text.Length, longest));
        // run and runLength hold the last kept character and how many times in a row it has been
        // kept, for the repetition limit.
        char run = '\0';
        int runLength = 0;
        // The loop ends as soon as longest characters are kept, so the rest of a long input is
        // never looked at.
        for (int i = 0; i < text.Length && cleaned.Length < longest; i++) {
            char c = text[i];
            switch (c) {
                // No markup reaches another player's screen.
                case '<': case '>':     continue;
            }
            // Characters in these categories are dropped without touching run, so they cannot
            // break up a repetition.
            switch (char.GetUnicodeCategory(c)) {
                // Invisible formatting characters (joiners, bidi overrides,
                // the byte order mark) and private-use ones.
                case System.Globalization.UnicodeCategory.Format:
                case System.Globalization.UnicodeCategory.PrivateUse:
                    continue;
            }
            // A kept surrogate pair skips the repetition count and resets it, so a row of the same
            // emoji is not limited.
            if (char.IsSurrogate(c)) {
                // A lone surrogate is dropped; a pair is kept whole.
                if (char.IsHighSurrogate(c) && i + 1 < text.Length
                    && char.IsLowSurrogate(text[i + 1])) {
                    // The pair goes in together and i skips the low half, so the next pass starts
                    // after the pair.
                    cleaned.Append(c).Append(text[i + 1]);
                    i++;
                    run = '\0'; runLength = 0;
                }
                continue;
            }
            // Every control and whitespace character, tabs and newlines included, becomes a plain
            // space.
            if (char.IsControl(c) || char.IsWhiteSpace(c)) c = ' ';
            // A space is dropped at the start and after another space, so "  hi   there" becomes
            // "hi there".
            if (c == ' ' && (cleaned.Length == 0 || cleaned[cleaned.Length - 1] == ' '))
                continue;
            // Characters dropped earlier do not reset the run: "aaa<aaa" loses the '<', counts the
            // a's as one run of six and keeps "aaaaa".
            runLength = c == run ? runLength + 1 : 1;
            run = c;
            // Nothing is repeated more than five times running, digits apart.
            if (runLength > 5 && !char.IsDigit(c)) continue;
            // Digits are exempt, so "1000000" survives whole, while "nooooooo" keeps the n and
            // five o's.
            cleaned.Append(c);
        }
        // Trim removes the single trailing space the loop can leave; a leading space never gets
        // in.
        return cleaned.ToString().Trim();
    }

    /// The chat and friends refusals, falling back on the general ones.
    static string ChatRefusal(Response parsed)
    {
        // Only chat and friends reasons are listed here. Anything else, including an empty reason,
        // goes to Refusal.
        switch (parsed.reason) {
            case "too_fast":
                return Taal.Tekst("You are writing faster than the chat allows. Wait half a minute and send it again.");
            case "ignore_full":
                return Taal.Tekst("You are ignoring as many players as you can. Stop ignoring somebody first.");
            case "to_self":
                return Taal.Tekst("That is you.");
            case "no_general_channel":
                return Taal.Tekst("The public channel is closed at the moment.");
            case "chat_blocked":
                return Taal.Tekst("This account cannot send chat messages. The rest of the game, the marketplace included, is unaffected. If you think that is a mistake, write to us.");
            case "not_a_friend":
                return Taal.Tekst("You can only write to somebody who is on your friends list.");
            case "too_long":
                // The limit comes from the answer's max field, so the sentence quotes whatever cap
                // the marketplace reports.
                return Taal.Tekst("That message is too long. It can be {0} characters at most.", parsed.max);
            case "empty":
                return Taal.Tekst("There was nothing in that message, so nothing was sent.");
            case "not_found":
                return Taal.Tekst("Nobody with that name has been online yet. Names are only known once that game has opened chat or its friends list at least once.");
            case "ambiguous":
                return Taal.Tekst("More than one player goes by that name.");
            case "list_full":
                return Taal.Tekst("Your friends list is full. Remove somebody first.");
            case "save_elsewhere":
                return Taal.Tekst("This save is known under a different licence, so it cannot chat from here.");
            case "bad_name":
                return Taal.Tekst("This game has no player name to give, which should not happen. Save once and try again.");
            case "no_save_id":
                return Taal.Tekst("This game has not told the marketplace which save it is. Save once and try again.");
            case "no_such_account":
                return Taal.Tekst("That player is not there any more.");
            default:
                return Refusal(parsed);
        }
    }
    /// Whether the last answer from the marketplace said it is closed.
    public static bool MarketIsClosed { get; private set; }

    /// The reason given with it. Empty when the market is open or nobody
    /// gave one.
    public static string ClosedReason { get; private set; } = "";

    /// Signs this copy up and says what it was given to start. Safe to call
    /// more than once.
    public static void Register(Action<Result> done)
    {
        // A null callback means nothing is sent, as in every call that has to report back.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(why); return; }

        // The key is read once and used for both the request and the signed line.
        string key = License.Key;
        var request = New("register", key);
        request.public_modulus  = InstallationKey.PublicModulus;
        request.public_exponent = InstallationKey.PublicExponent;
        // The signed line includes the modulus being registered; the exponent is sent but left out
        // of it.
        request.signature = InstallationKey.Sign(
            "register|" + key + "|" + request.public_modulus);
        // Granted picks between the first-sign-up sentence, which announces the starting credits,
        // and the already-signed-up one. Both count as Ok and carry the balance. A refusal with
        // reason unknown_key, or with no reason, gets the licence-not-recognised sentence; other
        // reasons go through Refusal.
        Post(request, parsed => parsed.valid
            ? new Result {
                Ok      = true,
                Balance = parsed.balance,
                Granted = parsed.granted,
                Spoken = parsed.granted
                    ? Taal.Tekst("You are signed up. There are {0} market credits on your account to start with. There is no other way to get credits: from here on you earn them by selling.", parsed.balance)
                    : Taal.Tekst("You are signed up already. There are {0} market credits on your account.", parsed.balance),
            }
            : Fail(parsed.reason == "unknown_key" || string.IsNullOrEmpty(parsed.reason)
                ? Taal.Tekst("The marketplace did not recognise this license. If you have just bought it, try again in a minute.")
                : Refusal(parsed)), done);
    }

    /// How many market credits the account has.
    public static void Balance(Action<Result> done)
    {
        // Simple signs balance|key and hands only parsed answers to this lambda. A valid answer
        // carries the balance both as a number and in the sentence.
        Simple("balance", null, parsed => parsed.valid
            ? new Result { Ok = true, Balance = parsed.balance,
                           Spoken = Taal.Tekst("You have {0} market credits.", parsed.balance) }
            : Fail(Refusal(parsed)), done);
    }

    /// Sends the record of every catch in this save, and which save it is.
    public static void Sync(Action<Result> done)
    {
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(why); return; }

        string key = License.Key;
        // The chain is checked here before anything is signed. break_ only feeds the log, never
        // the player's sentence.
        if (!CatchLedger.VerifyChain(out string break_))
        {
            // The marketplace would refuse this anyway; checking here avoids a
            // pointless trip and, more importantly, means the player is told
            // why in words of their own rather than a network error.
            UnityEngine.Debug.LogWarning("Not sending the catch chain: " + break_);
            done(Fail(Taal.Tekst("Something is wrong with the record of where your Whisps came from, so it was not sent. Your Whisps and your game are unaffected, but they cannot be traded until this is sorted out.")));
            return;
        }
        var proofs    = CatchLedger.All;
        // The newest proof's hash stands for the whole chain in the signed line; an empty ledger
        // puts an empty string there.
        string newest = proofs.Count == 0 ? "" : proofs[proofs.Count - 1].Hash();

        var request = New("sync", key);
        // The ledger is copied into an array for the request.
        request.proofs = new System.Collections.Generic.List<CatchProof>(proofs).ToArray();
        request.save_id = SaveIdentity.Current;
        // Signs sync|key|newest hash|save id, so the save that the chain is sent for is covered as
        // well.
        request.signature = InstallationKey.Sign(
            "sync|" + key + "|" + newest + "|" + request.save_id);

        Post(request, parsed => {
            if (!parsed.valid) {
                UnityEngine.Debug.LogWarning("The market did not accept the catch chain: " + parsed.reason);
                // A chain_rejected or no_save_id reason, or no reason at all, gets the reassuring
                // sentence; anything else goes through Refusal.
                return Fail(parsed.reason == "chain_rejected" || parsed.reason == "no_save_id" || string.IsNullOrEmpty(parsed.reason)
                    ? Taal.Tekst("The marketplace could not accept the record of where your Whisps came from. Nothing has been taken away and the game plays on as it did.")
                    : Refusal(parsed));
            }
            // registered picks the sentence: 0 says nothing, 1 uses the singular form, and 3 uses
            // the plural form with 3.
            return new Result {
                Ok     = true,
                Spoken = parsed.registered == 0 ? ""
                       : Taal.Tekst(parsed.registered == 1
                             ? "The marketplace has taken down {0} Whisp of yours."
                             : "The marketplace has taken down {0} Whisps of yours.", parsed.registered),
            };
        }, done);
    }

    /// Live offers as the marketplace sees them now — other games' included,
    /// which is the whole point of a marketplace.
    public static void Offers(Action<OffersResult> done) => Listing("offers", done);

    /// Yours, and which game each was listed from.
    public static void MyOffers(Action<OffersResult> done) => Listing("my_offers", done);

    /// `price` is in market credits for a credits offer and ignored for a
    /// trade; `wantsSpecies` is a species name, or "" for a credits offer.
    public static void ListOffer(WhispInstance whisp, int price, string wantsSpecies,
                                  int wantsMinLevel, Action<Result> done)
    {
        // A null callback or Whisp returns without calling done at all.
        if (done == null || whisp == null) return;
        // A non-empty wanted species is what makes an offer a trade.
        bool trade = !string.IsNullOrEmpty(wantsSpecies);
        // ListOffer(w, 120, "", 10) sends kind credits, price 120, an empty wanted species and
        // minimum level 0. With a wanted species it sends kind trade, price 0 and minimum level
        // 10, so the fields the other kind uses are zeroed.
        Changing("list_offer", r => {
            r.whisp_uid       = whisp.uniqueId;
            r.kind            = trade ? "trade" : "credits";
            r.level           = whisp.level;
            r.price           = trade ? 0 : price;
            r.wants_species   = trade ? wantsSpecies : "";
            r.wants_min_level = trade ? wantsMinLevel : 0;
        }, parsed => parsed.valid
            ? new Result { Ok = true, Spoken = parsed.repeated
                 ? Taal.Tekst("That offer was already standing.")
                 : Taal.Tekst("Listed. It stands for thirty-one days, or until somebody takes it.") }
            : Fail(Refusal(parsed)), done, carriesSave: true);
    }

    /// Takes the offer back; the Whisp goes to the game it belongs to.
    public static void Withdraw(Offer offer, Action<Result> done)
    {
        if (done == null || offer == null) return;
        // No save id is attached, so a withdrawal signs withdraw|key|request key only. The
        // answer's home decides which sentence WithdrawnWords gives.
        Changing("withdraw", r => r.offer_id = offer.id, parsed => parsed.valid
            ? new Result { Ok = true, Spoken = WithdrawnWords(offer.species, parsed.home) }
            : Fail(Refusal(parsed)), done, carriesSave: false);
    }

    /// Where the Whisp ended up. Empty, or this save, means this game's own
    /// storage; anything else means another game, and the way to get it back
    /// is to load that one and ask.
    public static string WithdrawnWords(string species, string home)
    {
        // A null or empty home, or the current save's own id, counts as this game.
        if (string.IsNullOrEmpty(home) || home == SaveIdentity.Current)
            return Taal.Tekst("Withdrawn. Your {0} is waiting on your storage.", species);
        return Taal.Tekst("Withdrawn. Your {0} has gone back to the game it was caught in, which is not this one. Load that game and ask the market agent for it.", species);
    }

    public static void Buy(Offer offer, Action<Result> done)
    {
        // A null callback or offer means nothing is sent and done is never called.
        if (done == null || offer == null) return;
        // A purchase the marketplace marks as repeated is still Ok but gets its own sentence. A
        // fresh purchase quotes the balance left, taken from the answer.
        Changing("buy", r => r.offer_id = offer.id, parsed => parsed.valid
            ? new Result { Ok = true, Balance = parsed.balance, Spoken = parsed.repeated
                 ? Taal.Tekst("That purchase had already gone through.")
                 : Taal.Tekst("Bought. The {0} is waiting on your storage, and you have {1} credits left.", offer.species, parsed.balance) }
            : Fail(Refusal(parsed)), done, carriesSave: true);
    }

    public static void AcceptTrade(Offer offer, WhispInstance giving, Action<Result> done)
    {
        if (done == null || offer == null || giving == null) return;
        // The offer id names what is taken, and the Whisp given in return is sent with its uid and
        // current level; Changing adds the save id.
        Changing("accept_trade", r => {
            r.offer_id   = offer.id;
            r.whisp_uid = giving.uniqueId;
            r.level     = giving.level;
        }, parsed => parsed.valid
            ? new Result { Ok = true, Spoken = parsed.repeated
                 ? Taal.Tekst("That trade had already gone through.")
                 : Taal.Tekst("Traded. The {0} is waiting on your storage.", offer.species) }
            : Fail(Refusal(parsed)), done, carriesSave: true);
    }

    /// Messages the operator has published for every copy. Needs no licence.
    public static void Announcements(Action<MessagesResult> done)
    {
        // Neither a licence nor Ready is needed, so this also runs on unlicensed copies.
        if (done == null) return;
        // A build with no marketplace address has nobody to ask.
        if (!MarketConfig.IsOnline) { done(new MessagesResult { Ok = false, Spoken = "" }); return; }

        // This is a bare Request, not one from New: no key, fingerprint or signature, only the
        // action and the game version.
        Send(new Request { action = "announcements", client_version = GameVersion.Current }, answer => {
            var parsed = Interpret(answer, out string trouble);
            var messages = parsed != null && parsed.announcements != null
                ? parsed.announcements : new Message[0];
            // Every announcement is marked as one and forced to kind admin, whatever the reply
            // said, so Message.Spoken shows its body.
            foreach (var message in messages)
                if (message != null) { message.source = FromAnnouncement; message.kind = "admin"; }
            // Only a failed trip or an unreadable reply fills Spoken here, and Messages is never
            // null.
            done(new MessagesResult {
                Ok       = parsed != null && parsed.valid,
                Spoken   = trouble ?? "",
                Messages = messages,
            });
        });
    }

    /// Asks the marketplace for whatever it is holding for this copy.
    /// `alreadyHave` stops it from handing over again something that
    /// already arrived.
    public static void Collect(System.Collections.Generic.IEnumerable<string> alreadyHave,
        Action<WaitingResult> done)
    {
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(new WaitingResult { Ok = false, Spoken = why.Spoken }); return; }

        // Null and empty uids are dropped, and duplicates are passed on as given.
        var copies = new System.Collections.Generic.List<string>();
        if (alreadyHave != null)
            foreach (string uid in alreadyHave)
                if (!string.IsNullOrEmpty(uid)) copies.Add(uid);

        var request = New("collect", License.Key);
        request.have = copies.ToArray();
        request.save_id = SaveIdentity.Current;
        // The signed line is collect|key|save id; the list of uids already held is sent but not
        // signed.
        request.signature = InstallationKey.Sign("collect|" + License.Key + "|" + request.save_id);

        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            string spoken = trouble;
            // Spoken takes the trip failure first, then Refusal's sentence for a refused answer,
            // and is otherwise empty.
            if (spoken == null && parsed != null && !parsed.valid) spoken = Refusal(parsed);
            done(new WaitingResult {
                Ok     = parsed != null && parsed.valid,
                Spoken = spoken ?? "",
                Whisps = parsed != null && parsed.whisps != null ? parsed.whisps : new WaitingWhisp[0],
            });
        });
    }

    /// Fetches the messages waiting for this copy. Does not mark them heard:
    /// call `MessagesHeard` once they have landed somewhere safe.
    public static void Messages(Action<MessagesResult> done)
    {
        if (done == null) return;
        if (!Ready(out MarketClient.Result why))
        {
            done(new MessagesResult { Ok = false, Spoken = why.Spoken });
            return;
        }

        var request = New("messages", License.Key);
        // Signs messages|key only, and no save id goes with this call.
        request.signature = InstallationKey.Sign("messages|" + License.Key);

        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            var messages = parsed != null && parsed.messages != null
                ? parsed.messages : new Message[0];
            // Every fetched message is marked as post, so IsPost is true for it.
            foreach (var message in messages)
                if (message != null) message.source = FromPost;
            done(new MessagesResult {
                Ok       = parsed != null && parsed.valid,
                Spoken   = trouble ?? "",
                Messages = messages,
            });
        });
    }

    /// Marks `ids` heard, so they stop coming back on the next fetch. Send
    /// only the ones that are already safe in the save. `done` hears how it
    /// went, and may be null.
    public static void MessagesHeard(System.Collections.Generic.IEnumerable<int> ids, Action<Result> done)
    {
        // The ids are copied first, so the enumerable is read once, before anything else happens.
        var copies = new System.Collections.Generic.List<int>();
        if (ids != null)
            foreach (int id in ids) copies.Add(id);
        // No ids means nothing to do and counts as success. Because this check comes before Ready,
        // that holds even on an offline or unlicensed copy.
        if (copies.Count == 0) { done?.Invoke(new Result { Ok = true, Spoken = "" }); return; }
        if (!Ready(out MarketClient.Result why)) { done?.Invoke(why); return; }

        var request = New("messages_heard", License.Key);
        request.ids = copies.ToArray();
        // The ids go in the request, but the signed line is only messages_heard|key.
        request.signature = InstallationKey.Sign("messages_heard|" + License.Key);

        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // Ok reflects only whether the answer was valid; a refusal leaves Spoken empty.
            done?.Invoke(new Result { Ok = parsed != null && parsed.valid, Spoken = trouble ?? "" });
        });
    }

    /// Opens a room for this party; `password` may be empty.
    public static void PvpCreate(System.Collections.Generic.IEnumerable<WhispInstance> party, string password,
        Action<RoomState> done)
        => Bound("pvp_create", "", r => {
            r.player_name = PlayerProfile.Name;
            r.trainer_id  = PlayerProfile.TrainerId;
            // PvpParty.Describe turns the party into text. The signed line for this call is only
            // pvp_create|key.
            r.team        = PvpParty.Describe(party);
            r.password    = password ?? "";
            r.save_id     = SaveIdentity.Current;
        }, done);

    /// The open rooms, each as its host described it.
    public static void PvpRooms(Action<RoomsResult> done)
    {
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(new RoomsResult { Ok = false, Spoken = why.Spoken }); return; }

        // Signs pvp_rooms|key with nothing bound.
        var request = New("pvp_rooms", License.Key);
        request.signature = InstallationKey.Sign("pvp_rooms|" + License.Key);
        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // A refusal here goes through PvpRefusal, and the room list falls back on an empty
            // array.
            done(new RoomsResult {
                Ok     = parsed != null && parsed.valid,
                Spoken = trouble ?? (parsed != null && !parsed.valid ? PvpRefusal(parsed) : ""),
                Rooms  = parsed != null && parsed.rooms != null ? parsed.rooms : new Room[0],
            });
        });
    }

    public static void PvpJoin(int roomId, System.Collections.Generic.IEnumerable<WhispInstance> party,
        string password, Action<RoomState> done)
        => Bound("pvp_join", roomId.ToString(), r => {
            // Joining room 7 signs pvp_join|key|7; the password, party and save id are sent but
            // not signed.
            r.room_id     = roomId;
            r.player_name = PlayerProfile.Name;
            r.trainer_id  = PlayerProfile.TrainerId;
            r.team        = PvpParty.Describe(party);
            r.password    = password ?? "";
            r.save_id     = SaveIdentity.Current;
        }, done);

    /// Where the room stands now, as of `turn`.
    public static void PvpLook(int roomId, int turn, Action<RoomState> done)
        => Bound("pvp_look", "", r => { r.room_id = roomId; r.turn_no = turn; }, done);

    /// One choice, made at `turn`.
    public static void PvpMove(int roomId, int turn, string choice, Action<RoomState> done)
        => Bound("pvp_move", roomId + "|" + turn + "|" + choice, r => {
            // For room 7 at turn 3 the signed line is pvp_move|key|7|3|choice, so the same choice
            // in another turn or room signs differently.
            r.room_id = roomId;
            r.turn_no = turn;
            r.choice  = choice;
        }, done);

    /// Leaves the room, saying how it ended.
    public static void PvpLeave(int roomId, string outcome, Action<RoomState> done)
        => Bound("pvp_leave", roomId.ToString(), r => {
            // A null outcome goes out as empty. The signed line is pvp_leave|key|room id.
            r.room_id = roomId;
            r.outcome = outcome ?? "";
        }, done);

    /// `bound` is what the signature is made over on top of the key, in the
    /// order the marketplace concatenates it.
    static void Bound(string action, string bound,
        Action<Request> fill, Action<RoomState> done)
    {
        // Shared by the room calls. Each one arrives here with its fields already chosen and the
        // bound it signs.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(new RoomState { Ok = false, Spoken = why.Spoken }); return; }

        var request = New(action, License.Key);
        fill?.Invoke(request);
        string line = action + "|" + License.Key;
        // The separator is added only for a non-empty bound, so pvp_create and pvp_look sign just
        // action|key.
        if (bound != "") line += "|" + bound;
        request.signature = InstallationKey.Sign(line);

        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // There are three outcomes. No parse gives the trouble sentence, and a refusal gives
            // PvpRefusal's. A valid answer copies the room fields, with null strings turned into
            // empty ones.
            if (parsed == null)
                done(new RoomState { Ok = false, Spoken = trouble });
            else if (!parsed.valid)
                done(new RoomState { Ok = false, Spoken = PvpRefusal(parsed) });
            else
                done(new RoomState {
                    Ok           = true,
                    RoomId       = parsed.room_id,
                    State        = parsed.state ?? "",
                    Side         = parsed.side ?? "",
                    Seed         = parsed.seed ?? "",
                    OtherName    = parsed.other_name ?? "",
                    OtherTrainer = parsed.other_trainer,
                    OtherTeam    = parsed.other_team ?? "",
                    TheirChoice  = parsed.their_choice ?? "",
                    OtherSilent  = parsed.other_silent,
                    OtherGone    = parsed.other_gone,
                });
        });
    }

    /// The player-to-player answers the generic ones do not cover.
    static string PvpRefusal(Response parsed)
    {
        // These are tried before the general reasons; the bad_name and no_save_id sentences match
        // ChatRefusal's wording.
        switch (parsed.reason) {
            case "already_hosting":
                return Taal.Tekst("You already have a room open. Close that one first.");
            case "room_gone":
                return Taal.Tekst("That room is not there any more. Somebody else went in, or it was given up on.");
            case "own_room":
                return Taal.Tekst("That is your own room.");
            case "wrong_password":
                return Taal.Tekst("That password does not open this room.");
            case "not_in_room":
                return Taal.Tekst("You are not in that room.");
            case "bad_team":
                return Taal.Tekst("Your party could not be sent over. Make sure you have at least one Whisp with you.");
            case "bad_name":
                return Taal.Tekst("This game has no player name to give, which should not happen. Save once and try again.");
            case "bad_move":
                return Taal.Tekst("That move could not be sent. Nothing has changed and it is still your turn.");
            case "already_moved":
                return Taal.Tekst("You have already chosen for this turn.");
            case "no_save_id":
                return Taal.Tekst("This game has not told the marketplace which save it is. Save once and try again.");
            case "version_mismatch":
                // Both version strings come from the answer, theirs first and this copy's second.
                return Taal.Tekst("You and they are running different versions of Pulsebound. A battle has to be fought by the same rules on both machines, so this one cannot start. They have {0} and you have {1}. Whoever is behind can check for updates in the settings.", parsed.their_version, parsed.your_version);
            default:
                // Anything not listed above, including an empty reason, falls back on Refusal.
                return Refusal(parsed);
        }
    }

    /// Whether a marketplace call could possibly succeed on this copy at all.
    /// Checked before anything is signed or sent.
    static bool Ready(out Result why)
    {
        // why stays at its default when the result is true, so callers read it only after a false
        // return.
        why = default;
        // Being offline is checked first, so an offline, unlicensed copy hears about the
        // connection, not the licence.
        if (!MarketConfig.IsOnline)
        { why = Fail(Taal.Tekst("This copy of Pulsebound is not set up to reach the marketplace, so there is nothing to connect to. The rest of the game is unaffected.")); return false; }
        if (!License.IsUnlocked)
        { why = Fail(Taal.Tekst("The marketplace is for licensed copies. You can buy a license on our website, and enter the key in the License menu.")); return false; }
        return true;
    }

    /// <summary>
    /// Every request starts with the action, key, installation fingerprint and game version, and
    /// with empty arrays and strings for most other fields, so each call sets only what it needs.
    /// </summary>
    static Request New(string action, string licenseKey)
        => new Request {
            action = action, license_key = licenseKey,
            fingerprint = InstallationKey.Fingerprint, client_version = GameVersion.Current,
            proofs = new CatchProof[0], have = new string[0], ids = new int[0],
            wants_species = "", kind = "", whisp_uid = "", request_key = "",
            public_modulus = "", public_exponent = "",
            choice = "", password = "", player_name = "", team = "", outcome = "" };

    /// A fresh key per call: see `Changing`.
    static string NewRequestKey() => System.Guid.NewGuid().ToString("N");

    // --- the plumbing the operations above are written in ------------------

    /// `read` turns a parsed answer into what the caller hears; this supplies
    /// everything about getting one.
    static void Simple(string action, Action<Request> fill,
                       Func<Response, Result> read, Action<Result> done)
    {
        // A null callback means nothing is sent.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(why); return; }

        var request = New(action, License.Key);
        fill?.Invoke(request);
        // Signs action|key only: fill can add fields, but nothing it sets is signed.
        request.signature = InstallationKey.Sign(action + "|" + License.Key);
        // Post passes only non-null parses on to read.
        Post(request, read, done);
    }

    /// A call that changes something. Always carries a request key, so the
    /// marketplace can tell a retry of this one from the next one made.
    /// `carriesSave` adds this save's id (`SaveIdentity.Current`), and the
    /// signature covers it too.
    static void Changing(string action, Action<Request> fill,
                         Func<Response, Result> read, Action<Result> done,
                         bool carriesSave = false)
    {
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(why); return; }

        var request = New(action, License.Key);
        // A fresh GUID in N form, 32 hex digits, is made for every call before fill runs. It is
        // part of the signed line, so two calls with the same fields still sign differently.
        request.request_key = NewRequestKey();
        fill?.Invoke(request);
        string line = action + "|" + License.Key + "|" + request.request_key;
        // The save id is set after fill, so fill cannot replace it, and it is appended to the
        // signed line: list_offer|key|request key|save id.
        if (carriesSave) { request.save_id = SaveIdentity.Current; line += "|" + request.save_id; }
        request.signature = InstallationKey.Sign(line);
        Post(request, read, done);
    }

    /// Reads a list of offers.
    static void Listing(string action, Action<OffersResult> done)
    {
        // A null callback means nothing is sent.
        if (done == null) return;
        if (!Ready(out MarketClient.Result why)) { done(new OffersResult { Ok = false, Spoken = why.Spoken }); return; }

        var request = New(action, License.Key);
        request.signature = InstallationKey.Sign(action + "|" + License.Key);
        // Signs action|key. A refused answer leaves Spoken empty, and Offers falls back on an
        // empty array.
        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            done(new OffersResult {
                Ok     = parsed != null && parsed.valid,
                Spoken = trouble ?? "",
                Offers = parsed != null && parsed.offers != null ? parsed.offers : new Offer[0],
            });
        });
    }

    /// Send, wait, turn the answer into what the caller hears.
    static void Post(Request request, Func<Response, Result> read, Action<Result> done)
    {
        Send(request, answer => {
            var parsed = Interpret(answer, out string trouble);
            // read never sees null: a failed trip or an unreadable reply becomes a failed Result
            // that carries Interpret's sentence.
            done(parsed == null ? Fail(trouble) : read(parsed));
        });
    }

    /// Sends the request on a throwaway object of its own and lets the caller
    /// wait in the meantime.
    static void Send(Request request, Action<Answer> done)
    {
        // Each request gets its own GameObject and runner, so overlapping calls do not share one.
        var go = new GameObject("MarketClient");
        var runner = go.AddComponent<LicenseActivationRunner>();

        // JsonUtility writes the public fields of the serializable Request under their own names,
        // so the field names are the JSON keys.
        var json = UnityEngine.JsonUtility.ToJson(request);
        runner.Post(MarketConfig.Endpoint, json, TimeoutSeconds, (reached, error, text) => {
            // The object is destroyed as soon as the runner reports back, before the caller's
            // callback runs.
            UnityEngine.Object.Destroy(go);
            done(new Answer { Reached = reached, Error = error, Text = text });
        });
    }

    static Response Interpret(Answer answer, out string trouble)
    {
        trouble = null;
        // When the marketplace cannot be reached, the runner's error is logged and the player gets
        // the connection sentence. The null return is what callers test for.
        if (!answer.Reached) {
            UnityEngine.Debug.LogWarning("Could not reach the marketplace: " + answer.Error);
            trouble = Taal.Tekst("I could not reach the marketplace. Check your internet connection and try again. Nothing has changed, and the rest of the game does not need it.");
            return null;
        }
        // Parsing errors are caught and logged, and they fall through to the same
        // unreadable-answer sentence as a null parse.
        try {
            var parsed = UnityEngine.JsonUtility.FromJson<Response>(answer.Text);
            // Every parsed answer, valid or refused, overwrites MarketIsClosed and ClosedReason,
            // and a null reason is stored as empty.
            if (parsed != null) { MarketIsClosed = parsed.closed; ClosedReason = parsed.closed_reason ?? ""; return parsed; }
        } catch (System.Exception e) {
            UnityEngine.Debug.LogWarning("Marketplace sent something unreadable: " + e.Message);
        }
        // trouble is non-null exactly when null is returned, which the trouble ?? patterns in the
        // callers rely on.
        trouble = Taal.Tekst("The marketplace answered with something I could not read. Please try again in a minute.");
        return null;
    }

    /// Everything the marketplace can say no with, in the player's words.
    static string Refusal(Response parsed)
    {
        switch (parsed.reason) {
            case "not_yours":
                return Taal.Tekst("That Whisp is not on your account. Connect once more and try again.");
            case "not_tradable":
            case "wants_not_tradable":
                return Taal.Tekst("That one cannot be traded. Legendaries and story Whisps are yours to keep.");
            case "starter_stays":
                return Taal.Tekst("That is the Whisp you were given at the start, and it stays with you. If you want one of its kind on the market, a young of its own can go.");
            case "too_many_offers":
                return Taal.Tekst("You already have five offers standing. Take one back first.");
            case "price_out_of_range":
                return Taal.Tekst("A price has to be between fifty and three hundred credits.");
            case "level_out_of_range":
            case "wanted_level_out_of_range":
                return Taal.Tekst("A level has to be between one and a hundred.");
            case "level_below_origin":
                return Taal.Tekst("That is lower than the level it was caught at, and a Whisp does not get younger.");
            case "not_enough_credits":
                return Taal.Tekst("You do not have enough credits for that. It costs {0}.", parsed.price);
            case "own_offer":
                return Taal.Tekst("That is your own offer.");
            case "gone":
                return Taal.Tekst("Somebody was ahead of you, or it ran out. Nothing of yours has changed hands.");
            case "wrong_species":
                return Taal.Tekst("They are asking for a {0}.", parsed.wants_species);
            case "level_too_low":
                return Taal.Tekst("They are asking for level {0} or higher.", parsed.wants_min_level);
            case "market_closed":
                // A market_closed refusal shows the marketplace's own detail text when there is
                // one.
                if (!string.IsNullOrEmpty(parsed.detail)) return parsed.detail;
                return Taal.Tekst("The marketplace is closed for the moment. Nothing of yours has been lost.");
            case "blocked":
                return Taal.Tekst("This account cannot trade on the marketplace. The game itself is yours and stays yours. If you think that is a mistake, write to us.");
            case "update_required":
                return Taal.Tekst("The marketplace needs a newer version of Pulsebound. You have {0} and it is asking for {1} or newer. Everything else in the game works exactly as it did: your Whisps, your saves and the whole story are untouched. Check for updates in the settings.", GameVersion.Current, parsed.min_version);
            case "not_this_save":
                return Taal.Tekst("That one belongs to a different game of yours, not this one. Whisps stay with the save they were caught in.");
            case "no_save_id":
                return Taal.Tekst("This game has not told the marketplace which save it is. Save once and try again.");
            case "too_soon":
                // days_left of 1 gets the singular sentence. A value of 3 gives "in 3 days", and 0
                // or a negative number also takes the numbered form.
                if (parsed.days_left != 1)
                    return Taal.Tekst("That was done recently. It can be done again in {0} days.", parsed.days_left);
                return Taal.Tekst("That was done recently. It can be done again in one day.");
            case "installation_elsewhere":
                return Taal.Tekst("This computer is already signed up under a different licence. One computer belongs to one account.");
            case "too_many_installations":
                return Taal.Tekst("This licence is already on {0} computers, which is as many as it goes on. If one of them is not yours, write to us.", parsed.limit);
            case "not_registered":
                return Taal.Tekst("This copy is not signed up to the marketplace yet.");
            case "unknown_installation":
                return Taal.Tekst("The marketplace does not know this computer. Connect once more.");
            // Any reason this switch does not know, including an empty one, gets the generic
            // sentence.
            default:
                return Taal.Tekst("The marketplace said no, and gave a reason this game does not have words for yet.");
        }
    }

    /// <summary>
    /// Ok is false and Spoken holds the sentence, while Balance and Granted stay at zero and false.
    /// </summary>
    static Result Fail(string spoken) => new Result { Ok = false, Spoken = spoken };

    // --- wire types -------------------------------------------------------

    // One chat line.
    [Serializable] public class ChatLine {
        public int    id;
        public int    from_account;
        public string from_name;
        public int    from_trainer;
        public int    to_account;
        public bool   mine;       // this copy wrote it — sender, not recipient
        public string body;
        public string sent_at;
    }

    /// <summary>
    /// One save a friend plays; FriendCall cleans its name through CleanNames before handing it
    /// out.
    /// </summary>
    [Serializable] public class FriendSave {
        public string name;
        public int    trainer_id;
    }

    [Serializable] public class Friend {
        public int         friend_account;
        public FriendSave[] saves;

        /// The line the screen reads: every save they play.
        public string Spoken() {
            // Null or empty saves give a placeholder line.
            if (saves == null || saves.Length == 0)
                return Taal.Tekst("A friend whose name has not come through yet");
            // A single save is shown as just its name.
            if (saves.Length == 1) return saves[0].name;
            string rest = saves[1].name;
            // Saves A, B and C give "A, also plays as B, C"; two saves give "A, also plays as B".
            for (int i = 2; i < saves.Length; i++) rest += ", " + saves[i].name;
            return Taal.Tekst("{0}, also plays as {1}", saves[0].name, rest);
        }
    }

    /// <summary>
    /// This class is private here: New and the Announcements call build it, and JsonUtility writes
    /// it out as the request body.
    /// </summary>
    [Serializable]
    class Request {
        /// <summary>
        /// The recipient travels as text, empty when ChatSend had no positive account.
        /// </summary>
        public string to_account;
        public string body;
        public string friend_name;
        public string friend_trainer;
        public int    friend_account;
        public int    ignored_account;
        public int    since_id;
        public string action;
        public string license_key;
        public string fingerprint;
        public string signature;
        public string request_key;
        public string save_id;
        public string client_version;
        public string public_modulus;
        public string public_exponent;
        public CatchProof[] proofs;
        public string[] have;
        public int[] ids;
        public int room_id, turn_no;
        public string choice, password;
        public string player_name;
        public int    trainer_id;
        public string team, outcome;
        public int   offer_id;
        public string whisp_uid;
        public string kind;
        public int   price, level;
        public string wants_species;
        public int   wants_min_level;
    }

    /// <summary>
    /// Every reply is read into this one shape, whatever the action; fields an action does not send
    /// keep their default values.
    /// </summary>
    [Serializable]
    class Response {
        public ChatLine[] chat;
        public Friend[]   friends;
        public Friend[]   ignored;
        public FriendSave[] saves;
        public int[]      trainer_ids;
        public int  friend_account;
        public bool already, blocked;
        public int  message_id, max;
        public bool valid, repeated;
        public int  balance;
        public bool granted;
        public int  days_left;
        public int  installations, limit;
        public bool closed;
        public string closed_reason;
        // The reason refused, and the numbers around it where there are any.
        public string min_version;
        public string fingerprint;
        /// Where a withdrawn Whisp went: empty for this game's own storage, or
        /// the save it belongs to.
        public string home;
        public string reason;
        public int  registered, known, elsewhere;
        public int    price;
        public string wants_species;
        public int    wants_min_level;
        public string detail;
        public int    room_id;
        public string state, side, seed, other_name;
        public int    other_trainer;
        public string other_team, their_choice;
        public int    other_silent;
        public bool   other_gone;
        public string their_version, your_version;
        public Room[] rooms;
        public Offer[]         offers;
        public WaitingWhisp[]  whisps;
        public Message[]       messages;
        public Message[]       announcements;
    }

    /// <summary>
    /// Read from the offer listings and handed back to Withdraw, Buy and AcceptTrade. Those send
    /// only its id, and use its species in their sentences.
    /// </summary>
    [Serializable]
    public class Offer {
        public int    id;
        public string kind;
        public int    price;
        public string wants_species;
        public int    wants_min_level;
        public string species;
        public int    level;
        public string expires_at;
        public string whisp_uid;
        /// The game this Whisp is part of — empty for this one.
        public string home;

        /// <summary>
        /// A null or empty home, or the current save's own id, means the Whisp is from this game.
        /// </summary>
        public bool FromThisGame => string.IsNullOrEmpty(home) || home == SaveIdentity.Current;
        public bool IsTrade   => kind == "trade";
        public string Spoken()
        {
            // A trade offer gives its species and level, then the wanted species and minimum
            // level; a credits offer gives species, level and price.
            var line = IsTrade
                ? Taal.Tekst("{0}, level {1}, wanted in trade for a {2} of level {3} or higher", species, level, wants_species, wants_min_level)
                : Taal.Tekst("{0}, level {1}, {2} credits", species, level, price);
            // An offer from another save gets a note appended to the same line.
            return FromThisGame ? line : line + ", " + Taal.Tekst("listed from another of your games");
        }
    }

    /// <summary>
    /// A Whisp the marketplace is holding for this copy, as returned by Collect: its uid, species,
    /// level, nature and six iv_ numbers.
    /// </summary>
    [Serializable]
    public class WaitingWhisp {
        public string whisp_uid;
        public string species;
        public int    level;
        public string nature;
        public int    iv_hp, iv_attack, iv_defense, iv_special_attack, iv_special_defense, iv_speed;
    }

    /// One open room, as the host described it.
    [Serializable]
    public class Room {
        /// <summary>
        /// One entry of the PvpRooms list, copied as the marketplace sent it.
        /// </summary>
        public int    room_id;
        public string host_name;
        public int    host_trainer;
        public int    whisps;
        public int    top_level;
        public bool   locked;
    }

    // One message for this copy, from the marketplace or its operator.
    [Serializable]
    public class Message {
        public int    id;
        public string kind;
        public string species;
        public int    credits;
        public string body;
        /// Not on the wire: which list this one came back from — empty for
        /// this copy's own post, `FromAnnouncement` for an announcement.
        public string source;

        /// <summary>
        /// A null or empty source means the message came back from this copy's post list.
        /// </summary>
        public bool IsPost => string.IsNullOrEmpty(source);

        public string Spoken()
        {
            // The built-in kinds are phrased here from species and credits. A kind this build does
            // not know gets a generic line rather than an empty one.
            switch (kind) {
                case "sold":
                    return Taal.Tekst("Your {0} was sold. {1} credits went to your account.", species, credits);
                case "expired":
                    return Taal.Tekst("Your offer of a {0} ran out after thirty-one days. It is waiting on your storage.", species);
                case "trade_accepted":
                    return Taal.Tekst("Somebody took your trade. A {0} is waiting on your storage.", species);
                case "admin":
                    return body;   // written by the operator; rendered as-is
                case "bank":
                    return body;   // the server supplies the text
                default:
                    return Taal.Tekst("There is a message here in a form this game does not know yet.");
            }
        }
    }

    /// <summary>
    /// What Send hands to Interpret: whether the marketplace was reached, the runner's error text,
    /// and the reply text.
    /// </summary>
    struct Answer { public bool Reached; public string Error; public string Text; }

    // What each call hands back. `Spoken` is what the player is told.
    public struct ChatResult    { public bool Ok; public string Spoken; public bool Blocked; public ChatLine[] Lines; }
    /// <summary>
    /// Added is null unless a friend was just added; Choices carries the answer's trainer ids.
    /// </summary>
    public struct FriendsResult { public bool Ok; public string Spoken; public Friend[] Friends; public Friend Added; public bool Already; public int[] Choices; }

    /// <summary>
    /// Used by most calls. Register, Balance and Buy fill Balance, and only Register fills Granted.
    /// </summary>
    public struct Result        { public bool Ok; public string Spoken; public int Balance; public bool Granted; }
    public struct OffersResult  { public bool Ok; public string Spoken; public Offer[] Offers; }
    public struct MessagesResult { public bool Ok; public string Spoken; public Message[] Messages; }
    /// A room as this copy sees it.
    public struct RoomState {
        /// <summary>
        /// Filled by Bound; when the call fails, only Ok and Spoken are set.
        /// </summary>
        public bool Ok;
        public string Spoken;
        public int    RoomId;
        public string State;
        public string Side;
        public string Seed;
        public string OtherName;
        public int    OtherTrainer;
        public string OtherTeam;   // their exported party
        public string TheirChoice;
        public int    OtherSilent;
        public bool   OtherGone;   // left the room
    }
    /// Every open room, as the marketplace lists them at the moment of
    /// asking.
    public struct RoomsResult    { public bool Ok; public string Spoken; public Room[] Rooms; }
    /// <summary>
    /// Collect fills Whisps with an empty array when the answer has none; only the early not-ready
    /// return leaves it null.
    /// </summary>
    public struct WaitingResult { public bool Ok; public string Spoken; public WaitingWhisp[] Whisps; }
}
