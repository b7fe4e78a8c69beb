// Stand-in for the market server: the other side of the game's MarketClient, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace StandIns
{
    /// <summary>
    /// A local market for the game to talk to: accounts by licence key, installations by their
    /// public key, the catch chain, offers and trades, messages, chat and friends, and rooms for
    /// battles between players. Every request except the announcements is checked against the
    /// signature of the installation that sent it. Everything lives in memory and is gone when
    /// the program stops.
    /// </summary>
    public partial class MarketServer
    {
        /// <summary>What a new account starts with.</summary>
        public const int StartingCredits = 1500;

        private readonly object gate = new object();
        private readonly LocalListener listener;

        /// <summary>Accounts by licence key.</summary>
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        /// <summary>Installations by fingerprint.</summary>
        private readonly Dictionary<string, Installation> installations = new Dictionary<string, Installation>();

        private static readonly JsonSerializerOptions Wire = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public MarketServer()
        {
            listener = new LocalListener(Serve);
        }

        /// <summary>Where the game should send its requests (the address for market.json).</summary>
        public string Address { get { return "http://127.0.0.1:" + listener.Port + "/market"; } }

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            return listener.Start(port);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private Reply Serve(string method, string path, byte[] body)
        {
            Dictionary<string, object> answer;
            Request request = null;
            try { request = JsonSerializer.Deserialize<Request>(body, Wire); }
            catch (JsonException) { }
            if (request == null || string.IsNullOrEmpty(request.action))
            {
                answer = No("bad_request");
            }
            else
            {
                lock (gate) answer = Handle(request);
            }
            return new Reply
            {
                Status = 200,
                ContentType = "application/json; charset=utf-8",
                Body = JsonSerializer.SerializeToUtf8Bytes(answer, Wire),
            };
        }

        private Dictionary<string, object> Handle(Request r)
        {
            if (r.action == "announcements") return Valid("announcements", new object[0]);
            if (r.action == "register") return Register(r);

            string line = SignedLine(r);
            if (line == null) return No("unknown_action");
            string refusal = WhoIsAsking(r, out Account account, out Installation installation);
            if (refusal != null) return No(refusal);
            if (!installation.Verifies(line, r.signature)) return No("bad_signature");

            switch (r.action)
            {
                case "balance": return Valid("balance", account.Balance);
                case "sync": return Sync(r, account, installation);
                case "offers": return Offers(account, mine: false);
                case "my_offers": return Offers(account, mine: true);
                case "list_offer": return Once(r, account, () => ListOffer(r, account));
                case "withdraw": return Once(r, account, () => Withdraw(r, account));
                case "buy": return Once(r, account, () => Buy(r, account));
                case "accept_trade": return Once(r, account, () => AcceptTrade(r, account));
                case "collect": return Collect(r, account);
                case "messages": return Messages(account);
                case "messages_heard": return MessagesHeard(r, account);
                case "chat_send": return ChatSend(r, account);
                case "chat_fetch": return ChatFetch(r, account);
                case "friends": return Friends(r, account);
                case "friend_add": return FriendAdd(r, account);
                case "friend_remove": return FriendRemove(r, account);
                case "ignores": return Valid("ignored", People(account.Ignored));
                case "ignore_add": return IgnoreAdd(r, account);
                case "ignore_remove": return IgnoreRemove(r, account);
                case "pvp_create": return PvpCreate(r, account);
                case "pvp_rooms": return PvpRooms(account);
                case "pvp_join": return PvpJoin(r, account);
                case "pvp_look": return PvpLook(r, account);
                case "pvp_move": return PvpMove(r, account);
                case "pvp_leave": return PvpLeave(r, account);
                default: return No("unknown_action");
            }
        }

        /// <summary>
        /// The line the client signed for this request, rebuilt from the fields it sent, in the
        /// same order MarketClient builds it. Null for an action the market does not know.
        /// </summary>
        private static string SignedLine(Request r)
        {
            string head = r.action + "|" + (r.license_key ?? "");
            switch (r.action)
            {
                case "balance": case "offers": case "my_offers": case "messages": case "messages_heard":
                case "chat_fetch": case "friends": case "ignores":
                case "pvp_create": case "pvp_rooms": case "pvp_look":
                    return head;
                case "sync":
                    return head + "|" + Newest(r.proofs) + "|" + (r.save_id ?? "");
                case "list_offer": case "buy": case "accept_trade":
                    return head + "|" + (r.request_key ?? "") + "|" + (r.save_id ?? "");
                case "withdraw":
                    return head + "|" + (r.request_key ?? "");
                case "collect":
                    return head + "|" + (r.save_id ?? "");
                case "chat_send":
                    return head + "|" + (r.to_account ?? "") + "|" + Sha256Hex(r.body ?? "");
                case "friend_add":
                    return head + "|" + (r.friend_name ?? "") + "|" + (r.friend_trainer ?? "");
                case "friend_remove":
                    return head + "|" + Number(r.friend_account);
                case "ignore_add":
                    return head + "|" + Number(r.ignored_account) + "|" + (r.friend_name ?? "") + "|" + (r.friend_trainer ?? "");
                case "ignore_remove":
                    return head + "|" + Number(r.ignored_account);
                case "pvp_join": case "pvp_leave":
                    return head + "|" + Number(r.room_id);
                case "pvp_move":
                    return head + "|" + Number(r.room_id) + "|" + Number(r.turn_no) + "|" + (r.choice ?? "");
                default:
                    return null;
            }
        }

        /// <summary>
        /// The licence and the installation behind a request, or the refusal when either is not
        /// known or they do not belong together.
        /// </summary>
        private string WhoIsAsking(Request r, out Account account, out Installation installation)
        {
            account = null;
            installation = null;
            if (string.IsNullOrEmpty(r.license_key)) return "not_registered";
            if (string.IsNullOrEmpty(r.fingerprint) || !installations.TryGetValue(r.fingerprint, out installation))
                return "unknown_installation";
            if (installation.Licence != r.license_key) return "installation_elsewhere";
            if (!accounts.TryGetValue(r.license_key, out account)) return "not_registered";
            return null;
        }

        /// <summary>
        /// Signs an installation up under a licence. The market takes the licence key as the game
        /// sends it: the game only sends one once its own licence check has passed.
        /// </summary>
        private Dictionary<string, object> Register(Request r)
        {
            if (string.IsNullOrEmpty(r.license_key)) return No("unknown_key");
            Installation offered = Installation.From(r.fingerprint, r.license_key, r.public_modulus, r.public_exponent);
            if (offered == null) return No("unknown_installation");
            if (!offered.Verifies("register|" + r.license_key + "|" + r.public_modulus, r.signature))
                return No("bad_signature");
            if (installations.TryGetValue(r.fingerprint, out Installation known) && known.Licence != r.license_key)
                return No("installation_elsewhere");
            installations[r.fingerprint] = offered;

            bool granted = !accounts.TryGetValue(r.license_key, out Account account);
            if (granted)
            {
                account = new Account { Id = accounts.Count + 1, Licence = r.license_key, Balance = StartingCredits };
                accounts[r.license_key] = account;
            }
            var answer = Valid("balance", account.Balance);
            answer["granted"] = granted;
            return answer;
        }

        // --- answers --------------------------------------------------------

        private static Dictionary<string, object> Valid()
        {
            return new Dictionary<string, object> { ["valid"] = true, ["closed"] = false };
        }

        private static Dictionary<string, object> Valid(string field, object value)
        {
            var answer = Valid();
            answer[field] = value;
            return answer;
        }

        private static Dictionary<string, object> No(string reason)
        {
            return new Dictionary<string, object> { ["valid"] = false, ["closed"] = false, ["reason"] = reason };
        }

        private static Dictionary<string, object> No(string reason, string field, object value)
        {
            var answer = No(reason);
            answer[field] = value;
            return answer;
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Lowercase hex SHA-256 of the UTF-8 text, as the game's CatchProof.Sha256Hex.</summary>
        private static string Sha256Hex(string text)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        // --- who is who -----------------------------------------------------

        /// <summary>One licence: its credits, the saves played under it, and its lists.</summary>
        private sealed class Account
        {
            public int Id;
            public string Licence;
            public int Balance;
            public readonly List<SaveName> Saves = new List<SaveName>();
            public readonly List<int> Friends = new List<int>();
            public readonly List<int> Ignored = new List<int>();
        }

        private sealed class SaveName
        {
            public string SaveId;
            public string Name;
            public int Trainer;
        }

        /// <summary>One computer's key pair, as registered: only the public half.</summary>
        private sealed class Installation
        {
            public string Licence;
            /// <summary>The modulus exactly as the game sent it; the catch chain starts from it.</summary>
            public string ModulusText;
            private RSAParameters key;

            public static Installation From(string fingerprint, string licence, string modulus, string exponent)
            {
                if (string.IsNullOrEmpty(fingerprint) || string.IsNullOrEmpty(modulus) || string.IsNullOrEmpty(exponent))
                    return null;
                try
                {
                    return new Installation
                    {
                        Licence = licence,
                        ModulusText = modulus,
                        key = new RSAParameters
                        {
                            Modulus = Convert.FromBase64String(modulus),
                            Exponent = Convert.FromBase64String(exponent),
                        },
                    };
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            /// <summary>RSASSA-PKCS1-v1_5 with SHA-256 over the UTF-8 bytes of the line.</summary>
            public bool Verifies(string line, string signature)
            {
                if (string.IsNullOrEmpty(signature)) return false;
                try
                {
                    using (RSA rsa = RSA.Create())
                    {
                        rsa.ImportParameters(key);
                        return rsa.VerifyData(Encoding.UTF8.GetBytes(line), Convert.FromBase64String(signature),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                catch (Exception e) when (e is FormatException || e is CryptographicException)
                {
                    return false;
                }
            }
        }

        // --- the wire -------------------------------------------------------

        /// <summary>Every field MarketClient's request carries, by its name on the wire.</summary>
        private sealed class Request
        {
            public string to_account;
            public string body;
            public string friend_name;
            public string friend_trainer;
            public int friend_account;
            public int ignored_account;
            public int since_id;
            public string action;
            public string license_key;
            public string fingerprint;
            public string signature;
            public string request_key;
            public string save_id;
            public string client_version;
            public string public_modulus;
            public string public_exponent;
            public Proof[] proofs;
            public string[] have;
            public int[] ids;
            public int room_id, turn_no;
            public string choice, password;
            public string player_name;
            public int trainer_id;
            public string team;
            public int offer_id;
            public string whisp_uid;
            public string kind;
            public int price, level;
            public string wants_species;
            public int wants_min_level;
        }

        /// <summary>One entry of the game's catch chain (its CatchProof fields).</summary>
        private sealed class Proof
        {
            public string version;
            public string origin;
            public string uniqueId;
            public string species;
            public int level;
            public string room;
            public string caughtAt;
            public int ivHp, ivAttack, ivDefense, ivSpecialAttack, ivSpecialDefense, ivSpeed;
            public string nature;
            public int index;
            public string previous;
            public string home;
            public string signature;

            /// <summary>What the signature covers, built as the game builds it.</summary>
            public string Canonical()
            {
                var c = CultureInfo.InvariantCulture;
                string ofVersion = string.IsNullOrEmpty(version) ? "pb3" : version;
                var s = new StringBuilder();
                s.Append(ofVersion).Append('|').Append(origin).Append('|').Append(uniqueId).Append('|')
                 .Append(species).Append('|').Append(level.ToString(c)).Append('|').Append(room).Append('|')
                 .Append(caughtAt).Append('|')
                 .Append(ivHp.ToString(c)).Append(',').Append(ivAttack.ToString(c)).Append(',')
                 .Append(ivDefense.ToString(c)).Append(',').Append(ivSpecialAttack.ToString(c)).Append(',')
                 .Append(ivSpecialDefense.ToString(c)).Append(',').Append(ivSpeed.ToString(c)).Append('|')
                 .Append(nature).Append('|').Append(index.ToString(c)).Append('|').Append(previous);
                // Only the old format ends at the link; every other one says whose save it is.
                if (ofVersion != "pb2") s.Append('|').Append(home);
                return s.ToString();
            }

            public string Hash()
            {
                return Sha256Hex(Canonical() + "|" + signature);
            }
        }
    }
}
