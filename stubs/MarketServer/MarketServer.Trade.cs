// Stand-in for the market server: the catch chain, offers, trades, collecting and the post.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StandIns
{
    public partial class MarketServer
    {
        /// <summary>How many offers one account can have standing.</summary>
        public const int MaxOffers = 5;
        public const int LowestPrice = 50;
        public const int HighestPrice = 300;

        /// <summary>Every Whisp the market knows, by its unique id.</summary>
        private readonly Dictionary<string, Whisp> whisps = new Dictionary<string, Whisp>();
        private readonly List<Offer> offers = new List<Offer>();
        private readonly List<Letter> letters = new List<Letter>();
        /// <summary>Answers already given to a changing request, by licence and request key.</summary>
        private readonly Dictionary<string, Dictionary<string, object>> answered = new Dictionary<string, Dictionary<string, object>>();
        private int lastOfferId;
        private int lastLetterId;

        /// <summary>What the seller keeps of a sale: the market takes 5%, rounded up.</summary>
        public static int Net(int price)
        {
            return price - (price * 5 + 99) / 100;
        }

        private static string Newest(Proof[] proofs)
        {
            return proofs == null || proofs.Length == 0 || proofs[proofs.Length - 1] == null
                ? "" : proofs[proofs.Length - 1].Hash();
        }

        /// <summary>
        /// Takes the catch chain: every link must point at the one before it, starting from this
        /// installation's genesis, and every proof must be signed by this installation. Whisps the
        /// market has not seen before become the account's, at home in the save they were caught in.
        /// </summary>
        private Dictionary<string, object> Sync(Request r, Account account, Installation installation)
        {
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            Proof[] proofs = r.proofs ?? new Proof[0];
            string expected = Sha256Hex("pb2|genesis|" + installation.ModulusText);
            for (int i = 0; i < proofs.Length; i++)
            {
                Proof p = proofs[i];
                if (p == null || string.IsNullOrEmpty(p.uniqueId) || string.IsNullOrEmpty(p.species) || p.level <= 0
                    || p.index != i + 1 || p.previous != expected || !installation.Verifies(p.Canonical(), p.signature))
                    return No("chain_rejected");
                expected = p.Hash();
            }

            int registered = 0, known = 0, elsewhere = 0;
            foreach (Proof p in proofs)
            {
                if (whisps.TryGetValue(p.uniqueId, out Whisp w))
                {
                    // Once a Whisp has changed hands, the old owner's chain no longer gives it back.
                    if (w.Owner == account.Id) known++; else elsewhere++;
                    continue;
                }
                whisps[p.uniqueId] = new Whisp
                {
                    Uid = p.uniqueId, Owner = account.Id, Home = string.IsNullOrEmpty(p.home) ? r.save_id : p.home,
                    Species = p.species, Level = p.level, OriginLevel = p.level, Origin = p.origin, Nature = p.nature,
                    Ivs = new[] { p.ivHp, p.ivAttack, p.ivDefense, p.ivSpecialAttack, p.ivSpecialDefense, p.ivSpeed },
                };
                registered++;
            }
            var answer = Valid("registered", registered);
            answer["known"] = known;
            answer["elsewhere"] = elsewhere;
            return answer;
        }

        /// <summary>
        /// The open offers: other accounts' to browse, or this account's own, each with the save it
        /// was listed from.
        /// </summary>
        private Dictionary<string, object> Offers(Account account, bool mine)
        {
            var list = new List<object>();
            foreach (Offer o in offers)
            {
                if (!o.Open || (o.Seller == account.Id) != mine) continue;
                Whisp w = whisps[o.Uid];
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = o.Id, ["kind"] = o.Kind, ["price"] = o.Price,
                    ["wants_species"] = o.WantsSpecies, ["wants_min_level"] = o.WantsMinLevel,
                    ["species"] = w.Species, ["level"] = w.Level, ["expires_at"] = o.ExpiresAt,
                    ["whisp_uid"] = o.Uid,
                    // Another player's save is none of the browser's business.
                    ["home"] = mine ? o.Home : "",
                });
            }
            return Valid("offers", list);
        }

        /// <summary>
        /// A changing request is carried out once: a retry with the same request key gets the first
        /// answer again, marked repeated.
        /// </summary>
        private Dictionary<string, object> Once(Request r, Account account, Func<Dictionary<string, object>> carryOut)
        {
            if (string.IsNullOrEmpty(r.request_key)) return carryOut();
            string key = account.Licence + "|" + r.request_key;
            if (answered.TryGetValue(key, out Dictionary<string, object> earlier))
            {
                var again = new Dictionary<string, object>(earlier) { ["repeated"] = true };
                if (again.ContainsKey("balance")) again["balance"] = account.Balance;
                return again;
            }
            Dictionary<string, object> answer = carryOut();
            if (answer["valid"] is bool valid && valid) answered[key] = answer;
            return answer;
        }

        /// <summary>
        /// Why this account cannot hand this Whisp over from this save, or null when it can. Also
        /// checks the level the game reports: a Whisp never gets younger.
        /// </summary>
        private string CannotPart(Whisp w, Account account, Request r)
        {
            if (w == null || w.Owner != account.Id) return "not_yours";
            if (w.Home != r.save_id) return "not_this_save";
            if (w.Origin == "starter") return "starter_stays";
            if (r.level < 1 || r.level > 100) return "level_out_of_range";
            if (r.level < w.OriginLevel) return "level_below_origin";
            return null;
        }

        private Dictionary<string, object> ListOffer(Request r, Account account)
        {
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            whisps.TryGetValue(r.whisp_uid ?? "", out Whisp w);
            string refusal = CannotPart(w, account, r);
            if (refusal != null) return No(refusal);
            if (w.OnOffer)
            {
                var standing = Valid();
                standing["repeated"] = true;
                return standing;
            }

            bool trade = r.kind == "trade";
            if (trade)
            {
                if (string.IsNullOrEmpty(r.wants_species)) return No("wrong_species");
                if (r.wants_min_level < 1 || r.wants_min_level > 100) return No("wanted_level_out_of_range");
            }
            else if (r.price < LowestPrice || r.price > HighestPrice)
            {
                return No("price_out_of_range");
            }
            int standingOffers = 0;
            foreach (Offer o in offers) if (o.Open && o.Seller == account.Id) standingOffers++;
            if (standingOffers >= MaxOffers) return No("too_many_offers");

            w.Level = r.level;
            w.OnOffer = true;
            w.WaitingFor = null;
            offers.Add(new Offer
            {
                Id = ++lastOfferId, Seller = account.Id, Uid = w.Uid, Home = w.Home, Open = true,
                Kind = trade ? "trade" : "credits", Price = trade ? 0 : r.price,
                WantsSpecies = trade ? r.wants_species : "", WantsMinLevel = trade ? r.wants_min_level : 0,
                ExpiresAt = DateTime.UtcNow.AddDays(31).ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture),
            });
            return Valid();
        }

        private Offer OpenOffer(int id)
        {
            foreach (Offer o in offers) if (o.Id == id && o.Open) return o;
            return null;
        }

        /// <summary>Takes an offer back; the Whisp waits in the save it belongs to.</summary>
        private Dictionary<string, object> Withdraw(Request r, Account account)
        {
            Offer o = null;
            foreach (Offer each in offers) if (each.Id == r.offer_id) o = each;
            if (o == null || o.Seller != account.Id) return No("not_yours");
            if (!o.Open) return No("gone");
            o.Open = false;
            Whisp w = whisps[o.Uid];
            w.OnOffer = false;
            w.WaitingFor = w.Home;
            return Valid("home", w.Home);
        }

        /// <summary>
        /// Buys a credits offer: the buyer pays the price, the seller gets it less the fee and a
        /// "sold" letter, and the Whisp waits in the buyer's save.
        /// </summary>
        private Dictionary<string, object> Buy(Request r, Account account)
        {
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            Offer o = OpenOffer(r.offer_id);
            if (o == null || o.Kind != "credits") return No("gone");
            if (o.Seller == account.Id) return No("own_offer");
            if (account.Balance < o.Price) return No("not_enough_credits", "price", o.Price);

            Account seller = AccountById(o.Seller);
            Whisp w = whisps[o.Uid];
            account.Balance -= o.Price;
            seller.Balance += Net(o.Price);
            Post(seller, "sold", w.Species, Net(o.Price));
            o.Open = false;
            HandOver(w, account, r.save_id);
            return Valid("balance", account.Balance);
        }

        /// <summary>
        /// Takes a trade offer: the Whisp given has to be the species asked, at the level asked or
        /// higher. Each Whisp then waits in the other side's save.
        /// </summary>
        private Dictionary<string, object> AcceptTrade(Request r, Account account)
        {
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            Offer o = OpenOffer(r.offer_id);
            if (o == null || o.Kind != "trade") return No("gone");
            if (o.Seller == account.Id) return No("own_offer");
            whisps.TryGetValue(r.whisp_uid ?? "", out Whisp giving);
            string refusal = CannotPart(giving, account, r);
            if (refusal != null) return No(refusal);
            if (giving.OnOffer) return No("gone");
            if (!string.Equals(giving.Species, o.WantsSpecies, StringComparison.Ordinal))
                return No("wrong_species", "wants_species", o.WantsSpecies);
            if (r.level < o.WantsMinLevel) return No("level_too_low", "wants_min_level", o.WantsMinLevel);

            Account seller = AccountById(o.Seller);
            Whisp offered = whisps[o.Uid];
            giving.Level = r.level;
            o.Open = false;
            HandOver(offered, account, r.save_id);
            HandOver(giving, seller, o.Home);
            Post(seller, "trade_accepted", giving.Species, 0);
            return Valid();
        }

        private void HandOver(Whisp w, Account to, string save)
        {
            w.Owner = to.Id;
            w.Home = save;
            w.OnOffer = false;
            w.WaitingFor = save;
        }

        private Account AccountById(int id)
        {
            foreach (Account a in accounts.Values) if (a.Id == id) return a;
            return null;
        }

        /// <summary>
        /// What is waiting for this save and has not arrived yet. A Whisp the game says it already
        /// holds counts as arrived and stops waiting.
        /// </summary>
        private Dictionary<string, object> Collect(Request r, Account account)
        {
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            var have = new HashSet<string>(r.have ?? new string[0]);
            var list = new List<object>();
            foreach (Whisp w in whisps.Values)
            {
                if (w.Owner != account.Id || w.WaitingFor != r.save_id) continue;
                if (have.Contains(w.Uid)) { w.WaitingFor = null; continue; }
                list.Add(new Dictionary<string, object>
                {
                    ["whisp_uid"] = w.Uid, ["species"] = w.Species, ["level"] = w.Level, ["nature"] = w.Nature ?? "",
                    ["iv_hp"] = w.Ivs[0], ["iv_attack"] = w.Ivs[1], ["iv_defense"] = w.Ivs[2],
                    ["iv_special_attack"] = w.Ivs[3], ["iv_special_defense"] = w.Ivs[4], ["iv_speed"] = w.Ivs[5],
                });
            }
            return Valid("whisps", list);
        }

        private void Post(Account to, string kind, string species, int credits)
        {
            letters.Add(new Letter { Id = ++lastLetterId, To = to.Id, Kind = kind, Species = species, Credits = credits });
        }

        /// <summary>The letters this account has not marked heard.</summary>
        private Dictionary<string, object> Messages(Account account)
        {
            var list = new List<object>();
            foreach (Letter l in letters)
            {
                if (l.To != account.Id || l.Heard) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = l.Id, ["kind"] = l.Kind, ["species"] = l.Species, ["credits"] = l.Credits, ["body"] = "",
                });
            }
            return Valid("messages", list);
        }

        private Dictionary<string, object> MessagesHeard(Request r, Account account)
        {
            var ids = new HashSet<int>(r.ids ?? new int[0]);
            foreach (Letter l in letters)
                if (l.To == account.Id && ids.Contains(l.Id)) l.Heard = true;
            return Valid();
        }

        private sealed class Whisp
        {
            public string Uid;
            public int Owner;
            /// <summary>The save it belongs to.</summary>
            public string Home;
            public string Species;
            public int Level;
            public int OriginLevel;
            public string Origin;
            public string Nature;
            public int[] Ivs;
            public bool OnOffer;
            /// <summary>The save it is waiting to be collected in, or null.</summary>
            public string WaitingFor;
        }

        private sealed class Offer
        {
            public int Id;
            public int Seller;
            public string Uid;
            public string Home;
            public bool Open;
            public string Kind;
            public int Price;
            public string WantsSpecies;
            public int WantsMinLevel;
            public string ExpiresAt;
        }

        private sealed class Letter
        {
            public int Id;
            public int To;
            public string Kind;
            public string Species;
            public int Credits;
            public bool Heard;
        }
    }
}
