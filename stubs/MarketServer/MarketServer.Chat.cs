// Stand-in for the market server: chat, friends and ignores.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StandIns
{
    public partial class MarketServer
    {
        /// <summary>The longest chat message taken, in characters.</summary>
        public const int ChatLongest = 600;

        private readonly List<ChatEntry> chat = new List<ChatEntry>();
        /// <summary>Which account each save has been seen under.</summary>
        private readonly Dictionary<string, int> saveOwners = new Dictionary<string, int>();

        /// <summary>
        /// Learns the name and trainer of the save asking, which is how names become findable. A
        /// save belongs to the licence it was first seen under.
        /// </summary>
        private string Introduce(Request r, Account account)
        {
            if (string.IsNullOrWhiteSpace(r.player_name)) return "bad_name";
            if (string.IsNullOrEmpty(r.save_id)) return "no_save_id";
            if (saveOwners.TryGetValue(r.save_id, out int owner) && owner != account.Id) return "save_elsewhere";
            saveOwners[r.save_id] = account.Id;
            SaveName save = account.Saves.Find(s => s.SaveId == r.save_id);
            if (save == null)
            {
                save = new SaveName { SaveId = r.save_id };
                account.Saves.Add(save);
            }
            save.Name = r.player_name.Trim();
            save.Trainer = r.trainer_id;
            return null;
        }

        /// <summary>A line to one friend (to_account set) or to the public channel (empty).</summary>
        private Dictionary<string, object> ChatSend(Request r, Account account)
        {
            string refusal = Introduce(r, account);
            if (refusal != null) return No(refusal);
            string body = r.body ?? "";
            if (body.Trim().Length == 0) return No("empty");
            if (body.Length > ChatLongest) return No("too_long", "max", ChatLongest);

            int to = 0;
            if (!string.IsNullOrEmpty(r.to_account))
            {
                if (!int.TryParse(r.to_account, NumberStyles.Integer, CultureInfo.InvariantCulture, out to)
                    || AccountById(to) == null)
                    return No("no_such_account");
                if (to == account.Id) return No("to_self");
                if (!account.Friends.Contains(to)) return No("not_a_friend");
            }
            var entry = new ChatEntry
            {
                Id = chat.Count + 1, From = account.Id, FromName = r.player_name.Trim(), FromTrainer = r.trainer_id,
                To = to, Body = body, SentAt = Now(),
            };
            chat.Add(entry);
            return Valid("message_id", entry.Id);
        }

        /// <summary>
        /// The lines after since_id this account may see: its own, those to it, and the channel,
        /// leaving out whatever comes from an account it ignores.
        /// </summary>
        private Dictionary<string, object> ChatFetch(Request r, Account account)
        {
            var lines = new List<object>();
            foreach (ChatEntry e in chat)
            {
                if (e.Id <= r.since_id) continue;
                bool mine = e.From == account.Id;
                if (!mine && e.To != 0 && e.To != account.Id) continue;
                if (!mine && account.Ignored.Contains(e.From)) continue;
                lines.Add(new Dictionary<string, object>
                {
                    ["id"] = e.Id, ["from_account"] = e.From, ["from_name"] = e.FromName, ["from_trainer"] = e.FromTrainer,
                    ["to_account"] = e.To, ["mine"] = mine, ["body"] = e.Body, ["sent_at"] = e.SentAt,
                });
            }
            var answer = Valid("chat", lines);
            answer["blocked"] = false;
            return answer;
        }

        private Dictionary<string, object> Friends(Request r, Account account)
        {
            string refusal = Introduce(r, account);
            if (refusal != null) return No(refusal);
            return Valid("friends", People(account.Friends));
        }

        private Dictionary<string, object> FriendAdd(Request r, Account account)
        {
            string refusal = Introduce(r, account);
            if (refusal != null) return No(refusal);
            Dictionary<string, object> found = Find(r.friend_name, r.friend_trainer, account, out Account friend);
            if (friend == null) return found;
            bool already = account.Friends.Contains(friend.Id);
            if (!already) account.Friends.Add(friend.Id);
            return Added(friend, already, account);
        }

        private Dictionary<string, object> FriendRemove(Request r, Account account)
        {
            account.Friends.Remove(r.friend_account);
            return Valid("friends", People(account.Friends));
        }

        /// <summary>
        /// Ignores a whole licence, found by its account or by the name of one of its saves: every
        /// save played under it falls silent, the ones to come included.
        /// </summary>
        private Dictionary<string, object> IgnoreAdd(Request r, Account account)
        {
            Account ignored;
            if (r.ignored_account > 0)
            {
                ignored = AccountById(r.ignored_account);
                if (ignored == null) return No("no_such_account");
                if (ignored == account) return No("to_self");
            }
            else
            {
                Dictionary<string, object> found = Find(r.friend_name, r.friend_trainer, account, out ignored);
                if (ignored == null) return found;
            }
            bool already = account.Ignored.Contains(ignored.Id);
            if (!already) account.Ignored.Add(ignored.Id);
            return Added(ignored, already, account);
        }

        private Dictionary<string, object> IgnoreRemove(Request r, Account account)
        {
            account.Ignored.Remove(r.ignored_account);
            var answer = Valid("friends", People(account.Friends));
            answer["ignored"] = People(account.Ignored);
            return answer;
        }

        /// <summary>
        /// The one account with a save of this name (any case), narrowed by trainer number when one
        /// is given. On failure the refusal is returned and the account is null.
        /// </summary>
        private Dictionary<string, object> Find(string name, string trainer, Account asking, out Account found)
        {
            found = null;
            name = (name ?? "").Trim();
            int wantedTrainer = 0;
            if (!string.IsNullOrEmpty(trainer))
                int.TryParse(trainer, NumberStyles.Integer, CultureInfo.InvariantCulture, out wantedTrainer);
            var matches = new List<Account>();
            var trainers = new List<int>();
            foreach (Account a in accounts.Values)
                foreach (SaveName s in a.Saves)
                {
                    if (name.Length == 0 || !string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (wantedTrainer > 0 && s.Trainer != wantedTrainer) continue;
                    if (!matches.Contains(a)) matches.Add(a);
                    trainers.Add(s.Trainer);
                }
            if (matches.Count == 0) return No("not_found");
            if (matches.Count > 1) return No("ambiguous", "trainer_ids", trainers);
            if (matches[0] == asking) return No("to_self");
            found = matches[0];
            return null;
        }

        private Dictionary<string, object> Added(Account who, bool already, Account asking)
        {
            var answer = Valid("friend_account", who.Id);
            answer["saves"] = SavesOf(who);
            answer["already"] = already;
            answer["friends"] = People(asking.Friends);
            answer["ignored"] = People(asking.Ignored);
            return answer;
        }

        /// <summary>Each account on a list, with every save known to play under it.</summary>
        private List<object> People(List<int> ids)
        {
            var list = new List<object>();
            foreach (int id in ids)
            {
                Account a = AccountById(id);
                if (a == null) continue;
                list.Add(new Dictionary<string, object> { ["friend_account"] = a.Id, ["saves"] = SavesOf(a) });
            }
            return list;
        }

        private static List<object> SavesOf(Account a)
        {
            var saves = new List<object>();
            foreach (SaveName s in a.Saves)
                saves.Add(new Dictionary<string, object> { ["name"] = s.Name, ["trainer_id"] = s.Trainer });
            return saves;
        }

        private sealed class ChatEntry
        {
            public int Id;
            public int From;
            public string FromName;
            public int FromTrainer;
            /// <summary>The account written to, 0 for the public channel.</summary>
            public int To;
            public string Body;
            public string SentAt;
        }
    }
}
