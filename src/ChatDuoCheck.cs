/*
 * Runs a scripted two-player chat test against the configured market server as a coroutine,
 * logging each check and quitting with exit code 0 only when none failed. Become swaps licence,
 * key file, profile name, trainer id and save identity, so one process can act as either player in
 * turn. Every server call takes a callback and is wrapped by Wait, which yields frames until the
 * callback fires. Account numbers are learned along the way, and later steps depend on both of
 * them: Rhen's comes from the friend-add result, and Tess's from the sender of the first message
 * she sent him.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Checks chat between two players against the real market server. Two test licences and key files
/// take turns: each registers, they add each other as friends by save name, send direct and channel
/// messages, ignore and unignore a player, and remove a friend again.
/// </summary>
public class ChatDuoCheck : MonoBehaviour
{
    /// <summary>
    /// Each licence is paired with its own key file in Run; step 6 reuses KeyB with Rhen's key file
    /// under a new save.
    /// </summary>
    private const string KeyA = "PB-CHTA-1111-2222-3333";
    private const string KeyB = "PB-CHTB-4444-5555-6666";

    // An accent and quotes, so the signature is checked on more than plain ASCII.
    private const string Hello = "Hallo Rhen, zin in een café-gevecht? \"Ja\" of nee.";
    private const string Reply = "Ja hoor, Tess!";
    /// <summary>
    /// Nasty and NastyClean are a pair: the channel message must come back with the angle brackets
    /// dropped and the CR LF collapsed into one space, as step 5 compares.
    /// </summary>
    private const string Nasty = "<silence msec='3600000'/>Hallo\r\nallemaal";
    private const string NastyClean = "silence msec='3600000'/Hallo allemaal";

    /// <summary>
    /// Static so the static Leave can report them; Run zeroes them at the start.
    /// </summary>
    private static int passed, failed;
    private Player a, b;

    /// <summary>
    /// Records one check. A true condition counts as passed; otherwise it counts as failed, and
    /// extra is appended in parentheses when it is non-empty. extra must not be null, because its
    /// Length is read.
    /// </summary>
    private static void Ok(string what, bool isTrue, string extra = "")
    {
        if (isTrue) { passed++; Debug.Log("  OK    " + what); }
        else { failed++; Debug.LogError("  FAIL  " + what + (extra.Length > 0 ? "  (" + extra + ")" : "")); }
    }

    private static void Say(string line)
    {
        Debug.Log(line);
    }

    /// <summary>
    /// Creating the GameObject with this component makes Unity call Start, which launches Run.
    /// </summary>
    public static void Begin()
    {
        var go = new GameObject("ChatDuoCheck");
        go.AddComponent<ChatDuoCheck>();
    }

    /// <summary>
    /// Every MarketClient call acts as whichever player was last passed here, so each change of
    /// speaker in Run is preceded by a Become call.
    /// </summary>
    private void Become(Player who)
    {
        License.KeyForTesting = who.licence;
        InstallationKey.FileForTesting = who.keyFile;
        InstallationKey.Forget();
        PlayerProfile.Name = who.name;
        PlayerProfile.TrainerId = who.trainer;
        // Each player has a save identity of its own.
        SaveIdentity.SetForTesting(who.saveId);
    }

    private void Start()
    {
        StartCoroutine(Run());
    }

    /// <summary>
    /// Wraps a callback-style call so a coroutine can yield on it. The callback stores the result
    /// through got and sets done, and the loop yields one frame at a time until then. There is no
    /// time limit: if the callback never runs, the coroutine stays here.
    /// </summary>
    private IEnumerator Wait<T>(Action<Action<T>> call, Action<T> got)
    {
        bool done = false;
        call(r => { got(r); done = true; });
        while (!done) yield return null;
    }

    private IEnumerator Run()
    {

        passed = 0;
        failed = 0;

        Say("=================================================================");
        Say("TWEE SPELERS, EEN GESPREK, EEN ECHTE SERVER");
        Say("=================================================================");
        Say("markt: " + MarketConfig.Endpoint);

        DevStart.SeedPlayer();
        // Save ids are 32 repeated characters, a different one per player ('c', 'd', and later
        // 'e'). account stays 0 until the server reveals it.
        a = new Player { licence = KeyA, keyFile = "installation_chat_a.key", name = "Tess", trainer = 22222, saveId = new string('c', 32) };
        b = new Player { licence = KeyB, keyFile = "installation_chat_b.key", name = "Rhen", trainer = 33333, saveId = new string('d', 32) };

        Say("");
        Say("1  Twee installaties aanmelden en hun naam laten melden");
        foreach (var who in new[] { a, b })
        {
            Become(who);
            var registered = default(MarketClient.Result);
            // Register and Friends already fit Action<Action<T>> and are passed as method groups;
            // calls that take more arguments are wrapped in lambdas below.
            yield return Wait<MarketClient.Result>(MarketClient.Register, r => registered = r);
            Ok(who.name + " is aangemeld", registered.Ok, registered.Spoken);

            var list = default(MarketClient.FriendsResult);
            yield return Wait<MarketClient.FriendsResult>(MarketClient.Friends, r => list = r);
            Ok(who.name + " opent zijn vriendenlijst, en die is leeg", list.Ok && list.Friends.Length == 0, list.Spoken);
        }
        // Ends the run after step 1 if anything failed, because every later step needs both
        // players registered.
        if (failed > 0) { Leave(); yield break; }

        Say("");
        Say("2  Tess voegt Rhen toe op de naam van zijn save, in kleine letters");
        Become(a);
        var added = default(MarketClient.FriendsResult);
        // Lowercase 'rhen' is matched against the save name 'Rhen', so the server must match
        // regardless of case. Trainer id 0 is passed here, while step 4 passes Tess's 22222.
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.FriendAdd("rhen", 0, cb), r => added = r);
        Ok("toegevoegd", added.Ok && added.Added != null, added.Spoken);
        // A null Added would make the next lines throw, so the run ends here. b.account is taken
        // from this result and used by every later send to Rhen.
        if (added.Added == null) { Leave(); yield break; }
        b.account = added.Added.friend_account;
        Ok("met de naam van zijn save erbij", added.Added.Spoken() == "Rhen", added.Added.Spoken());

        var nobody = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.FriendAdd("Niemand", 0, cb), r => nobody = r);
        Ok("een naam die niemand heeft wordt geweigerd, met een zin", !nobody.Ok && nobody.Spoken.Length > 0);

        Say("");
        Say("3  Tess schrijft; Rhen kan nog niet terugschrijven");
        var sent = default(MarketClient.Result);
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(b.account, Hello, cb), r => sent = r);
        Ok("het bericht met accent en aanhalingstekens komt aan: de handtekening klopt", sent.Ok, sent.Spoken);

        Become(b);
        var rhenSees = default(MarketClient.ChatResult);
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(0, cb), r => rhenSees = r);
        Ok("Rhen haalt op", rhenSees.Ok, rhenSees.Spoken);
        var mail = rhenSees.Lines != null && rhenSees.Lines.Length > 0 ? rhenSees.Lines[0] : null;
        Ok("en hoort het van Tess, letter voor letter", mail != null && mail.from_name == "Tess" && mail.body == Hello && !mail.mine,
            mail == null ? "niets" : mail.from_name + ": " + mail.body);
        // Tess's account is only known from the received message. If nothing arrived it stays 0,
        // which is the same value step 5 uses for the channel.
        a.account = mail != null ? mail.from_account : 0;

        // And cannot write back: he has not added her.
        var refused = default(MarketClient.Result);
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(a.account, Reply, cb), r => refused = r);
        Ok("Rhen heeft Tess niet in zijn lijst en kan haar niet schrijven", !refused.Ok, refused.Spoken);

        Say("");
        Say("4  Rhen voegt Tess toe en antwoordt");
        var back = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.FriendAdd("Tess", 22222, cb), r => back = r);
        Ok("Tess toegevoegd, met trainer-ID", back.Ok, back.Spoken);

        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(a.account, Reply, cb), r => sent = r);
        Ok("en het antwoord gaat weg", sent.Ok, sent.Spoken);

        Become(a);
        var tessSees = default(MarketClient.ChatResult);
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(0, cb), r => tessSees = r);
        Ok("Tess ziet het hele gesprek, oudste eerst", tessSees.Ok && tessSees.Lines.Length == 2
            && tessSees.Lines[0].mine && !tessSees.Lines[1].mine && tessSees.Lines[1].body == Reply,
            tessSees.Lines == null ? "" : tessSees.Lines.Length.ToString());

        // Fetching from the last id seen returns nothing new.
        var since = default(MarketClient.ChatResult);
        // lastId is the newest line Tess has seen, or 0 when she has seen none. Fetching from it
        // must return nothing, and step 5 reuses it.
        int lastId = tessSees.Lines != null && tessSees.Lines.Length > 0 ? tessSees.Lines[tessSees.Lines.Length - 1].id : 0;
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(lastId, cb), r => since = r);
        Ok("en daarna niets nieuws", since.Ok && since.Lines.Length == 0);

        Say("");
        Say("5  Het algemene kanaal, met een bericht dat de spraak opdrachten wil geven");
        Become(b);
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(0, Nasty, cb), r => sent = r);
        Ok("Rhen schrijft in het kanaal, zonder ontvanger", sent.Ok, sent.Spoken);

        // The channel reaches her even though she has not added him.
        Become(a);
        var channel = default(MarketClient.ChatResult);
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(lastId, cb), r => channel = r);
        // Exactly one new line is expected since lastId. For any other count, shout is null and
        // the detail shows the count, or -1 when Lines is null.
        var shout = channel.Lines != null && channel.Lines.Length == 1 ? channel.Lines[0] : null;
        Ok("Tess hoort het, ook al staat ze niet in zijn lijst", shout != null && shout.to_account == 0 && shout.from_name == "Rhen",
            shout == null ? (channel.Lines?.Length ?? -1).ToString() : shout.from_name);
        Ok("zonder punthaken en zonder regeleinde", shout != null && shout.body == NastyClean, shout == null ? "niets" : shout.body);
        // The client cleans text itself as well.
        Ok("het spel maakt zelf ook schoon, voor als de server dat niet deed", MarketClient.ChatClean("<silence msec='1'/>Ta\u202Ess\u0007!!!!!!!!", 600) == "silence msec='1'/Tass !!!!!",
            MarketClient.ChatClean("<silence msec='1'/>Ta\u202Ess\u0007!!!!!!!!", 600));

        Say("");
        Say("6  Negeren: Tess negeert de naam Rhen, en de hele licentie zwijgt");
        // The newest id Tess had before ignoring, falling back to lastId. Both later fetches count
        // only messages after it.
        int beforeIgnore = channel.Lines != null && channel.Lines.Length > 0 ? channel.Lines[channel.Lines.Length - 1].id : lastId;
        var ignore = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.Ignore(0, "rhen", 0, cb), r => ignore = r);
        Ok("Tess negeert Rhen op de naam van zijn save", ignore.Ok && ignore.Added != null && ignore.Added.friend_account == b.account,
            ignore.Spoken);
        // The same licence and key file under a new save: the ignore covers the whole licence.
        var later = new Player { licence = KeyB, keyFile = b.keyFile, name = "Rhenno", trainer = 33334, saveId = new string('e', 32) };
        Become(b);
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(0, "van Rhen", cb), r => sent = r);
        Ok("Rhen schrijft nog in het kanaal", sent.Ok, sent.Spoken);
        Become(later);
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(0, "van Rhenno", cb), r => sent = r);
        Ok("en vanaf een nieuwe save ook", sent.Ok, sent.Spoken);
        Become(a);
        var quiet = default(MarketClient.ChatResult);
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(beforeIgnore, cb), r => quiet = r);
        Ok("Tess hoort geen van beide", quiet.Ok && quiet.Lines.Length == 0, quiet.Lines == null ? "" : quiet.Lines.Length.ToString());

        var ignores = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(MarketClient.Ignores, r => ignores = r);
        // One ignored player whose saves holds two entries: Rhen and Rhenno.
        Ok("haar lijst van genegeerden heeft een speler, met beide namen", ignores.Ok && ignores.Friends.Length == 1 && ignores.Friends[0].saves.Length == 2,
            ignores.Friends == null || ignores.Friends.Length == 0 ? ignores.Spoken : ignores.Friends[0].Spoken());

        var unignore = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.IgnoreRemove(b.account, cb), r => unignore = r);
        // The same fetch from beforeIgnore. After unignoring, both channel messages sent during
        // the ignore must now be returned.
        yield return Wait<MarketClient.ChatResult>(cb => MarketClient.ChatFetch(beforeIgnore, cb), r => quiet = r);
        Ok("niet meer negeren, en dan hoort ze ze allebei", unignore.Ok && quiet.Ok && quiet.Lines.Length == 2,
            quiet.Lines == null ? unignore.Spoken : quiet.Lines.Length.ToString());

        Say("");
        Say("7  Weghalen");
        var removed = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(cb => MarketClient.FriendRemove(b.account, cb), r => removed = r);
        Ok("Tess haalt Rhen weg", removed.Ok, removed.Spoken);
        var after = default(MarketClient.FriendsResult);
        yield return Wait<MarketClient.FriendsResult>(MarketClient.Friends, r => after = r);
        Ok("en haar lijst is weer leeg", after.Ok && after.Friends.Length == 0);
        // After removal, a direct send to b.account must fail, just as Rhen's send failed in step
        // 3 before he added Tess.
        yield return Wait<MarketClient.Result>(cb => MarketClient.ChatSend(b.account, "nog een", cb), r => sent = r);
        Ok("en ze kan hem niet meer schrijven", !sent.Ok);

        Leave();
    }

    /// <summary>
    /// Prints the totals, marks the session inactive and quits with exit code 1 if any check
    /// failed, 0 otherwise.
    /// </summary>
    private static void Leave()
    {
        Debug.Log("");
        Debug.Log("geslaagd: " + passed + ", gezakt: " + failed);
        Debug.Log("CHAT DUO: done.");
        GameSession.IsActive = false;
        Application.Quit(failed == 0 ? 0 : 1);
    }

    /// <summary>
    /// Identity handed to Become. account is not set up front; it is filled in during the run from
    /// server replies.
    /// </summary>
    private class Player
    {
        public string licence;
        public string keyFile;
        public string name;
        public int trainer;
        public string saveId;
        public int account;
    }
}
