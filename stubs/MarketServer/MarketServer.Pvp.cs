// Stand-in for the market server: rooms for battles between players. It relays, never decides.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace StandIns
{
    public partial class MarketServer
    {
        private readonly List<Room> rooms = new List<Room>();
        private int lastRoomId;

        /// <summary>Opens a room for the host's team, with one seed both sides will fight by.</summary>
        private Dictionary<string, object> PvpCreate(Request r, Account account)
        {
            if (string.IsNullOrWhiteSpace(r.player_name)) return No("bad_name");
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            if (!ReadTeam(r.team, out int count, out int topLevel)) return No("bad_team");
            foreach (Room open in rooms)
                if (open.Host.Account == account.Id && !open.Host.Gone && open.State != "over")
                    return No("already_hosting");

            var room = new Room
            {
                Id = ++lastRoomId, State = "waiting", Seed = NewSeed(), Password = r.password ?? "",
                Whisps = count, TopLevel = topLevel,
                Host = new Side { Account = account.Id, Name = r.player_name.Trim(), Trainer = r.trainer_id,
                                  Team = r.team, Version = r.client_version ?? "", LastHeard = DateTime.UtcNow },
            };
            rooms.Add(room);
            return RoomAnswer(room, room.Host, 0);
        }

        /// <summary>The rooms still waiting for a guest, other than the asker's own.</summary>
        private Dictionary<string, object> PvpRooms(Account account)
        {
            var list = new List<object>();
            foreach (Room room in rooms)
            {
                if (room.State != "waiting" || room.Host.Account == account.Id) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["room_id"] = room.Id, ["host_name"] = room.Host.Name, ["host_trainer"] = room.Host.Trainer,
                    ["whisps"] = room.Whisps, ["top_level"] = room.TopLevel, ["locked"] = room.Password.Length > 0,
                });
            }
            return Valid("rooms", list);
        }

        private Dictionary<string, object> PvpJoin(Request r, Account account)
        {
            Room room = rooms.Find(x => x.Id == r.room_id);
            if (room == null || room.State != "waiting") return No("room_gone");
            if (room.Host.Account == account.Id) return No("own_room");
            if (room.Password.Length > 0 && room.Password != (r.password ?? "")) return No("wrong_password");
            if (string.IsNullOrWhiteSpace(r.player_name)) return No("bad_name");
            if (string.IsNullOrEmpty(r.save_id)) return No("no_save_id");
            if (!ReadTeam(r.team, out _, out _)) return No("bad_team");
            // A battle is simulated on both machines, so both have to run the same rules.
            if ((r.client_version ?? "") != room.Host.Version)
            {
                var refused = No("version_mismatch", "their_version", room.Host.Version);
                refused["your_version"] = r.client_version ?? "";
                return refused;
            }

            room.Guest = new Side { Account = account.Id, Name = r.player_name.Trim(), Trainer = r.trainer_id,
                                    Team = r.team, Version = r.client_version ?? "", LastHeard = DateTime.UtcNow };
            room.State = "fighting";
            return RoomAnswer(room, room.Guest, 0);
        }

        /// <summary>The room as one side sees it, with the other side's choice at turn_no.</summary>
        private Dictionary<string, object> PvpLook(Request r, Account account)
        {
            string refusal = Seat(r.room_id, account, out Room room, out Side side);
            if (refusal != null) return No(refusal);
            return RoomAnswer(room, side, r.turn_no);
        }

        /// <summary>Stores one side's choice for a turn; the other side reads it with a look.</summary>
        private Dictionary<string, object> PvpMove(Request r, Account account)
        {
            string refusal = Seat(r.room_id, account, out Room room, out Side side);
            if (refusal != null) return No(refusal);
            if (room.State != "fighting" || r.turn_no < 1 || string.IsNullOrEmpty(r.choice)) return No("bad_move");
            if (side.Moves.TryGetValue(r.turn_no, out string earlier))
            {
                if (earlier != r.choice) return No("already_moved");
            }
            else
            {
                side.Moves[r.turn_no] = r.choice;
            }
            return RoomAnswer(room, side, r.turn_no);
        }

        /// <summary>Leaves the room; a room nobody is waiting in is closed.</summary>
        private Dictionary<string, object> PvpLeave(Request r, Account account)
        {
            string refusal = Seat(r.room_id, account, out Room room, out Side side);
            if (refusal != null) return No(refusal);
            side.Gone = true;
            room.State = "over";
            return RoomAnswer(room, side, 0);
        }

        /// <summary>Which side of a room this account sits on, or why it sits on none.</summary>
        private string Seat(int roomId, Account account, out Room room, out Side side)
        {
            side = null;
            room = rooms.Find(x => x.Id == roomId);
            if (room == null) return "room_gone";
            if (room.Host.Account == account.Id) side = room.Host;
            else if (room.Guest != null && room.Guest.Account == account.Id) side = room.Guest;
            if (side == null) return "not_in_room";
            side.LastHeard = DateTime.UtcNow;
            return null;
        }

        private static Dictionary<string, object> RoomAnswer(Room room, Side side, int turn)
        {
            Side other = side == room.Host ? room.Guest : room.Host;
            var answer = Valid("room_id", room.Id);
            answer["state"] = room.State;
            answer["side"] = side == room.Host ? "host" : "guest";
            answer["seed"] = room.Seed;
            if (other != null)
            {
                answer["other_name"] = other.Name;
                answer["other_trainer"] = other.Trainer;
                answer["other_team"] = other.Team;
                answer["their_choice"] = other.Moves.TryGetValue(turn, out string choice) ? choice : "";
                answer["other_silent"] = (int)(DateTime.UtcNow - other.LastHeard).TotalSeconds;
                answer["other_gone"] = other.Gone;
            }
            return answer;
        }

        /// <summary>Sixteen hex digits, never all zero.</summary>
        private static string NewSeed()
        {
            ulong seed = 0;
            while (seed == 0) seed = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
            return seed.ToString("x16");
        }

        /// <summary>A team as the game describes it: at least one Whisp, and the highest level.</summary>
        private static bool ReadTeam(string team, out int count, out int topLevel)
        {
            count = 0;
            topLevel = 0;
            if (string.IsNullOrEmpty(team)) return false;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(team))
                {
                    if (!doc.RootElement.TryGetProperty("whisps", out JsonElement list)
                        || list.ValueKind != JsonValueKind.Array) return false;
                    foreach (JsonElement w in list.EnumerateArray())
                    {
                        count++;
                        if (w.TryGetProperty("level", out JsonElement level) && level.TryGetInt32(out int l))
                            topLevel = Math.Max(topLevel, l);
                    }
                }
            }
            catch (JsonException)
            {
                return false;
            }
            return count > 0;
        }

        private sealed class Room
        {
            public int Id;
            /// <summary>waiting, fighting or over.</summary>
            public string State;
            public string Seed;
            public string Password;
            public int Whisps;
            public int TopLevel;
            public Side Host;
            public Side Guest;
        }

        private sealed class Side
        {
            public int Account;
            public string Name;
            public int Trainer;
            public string Team;
            public string Version;
            public DateTime LastHeard;
            public bool Gone;
            public readonly Dictionary<int, string> Moves = new Dictionary<int, string>();
        }
    }
}
