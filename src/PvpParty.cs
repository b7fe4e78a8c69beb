using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One player's team, as it travels over the wire to the other player in a
/// PvP room. A team is Serializable classes written with JsonUtility. Nothing
/// here writes a save file.
/// </summary>
public static class PvpParty
{
    /// <summary>A player carries six at most.</summary>
    public const int MaxWhisps = 6;

    /// <summary>One Whisp of the team as a plain object.</summary>
    [Serializable]
    public class Whisp
    {
        public string species;
        public string nickname;
        public string nature;
        public string status;
        public int level;
        public int hp;
        public int sleep;
        public int ivHp, ivAttack, ivDefense, ivSpecialAttack, ivSpecialDefense, ivSpeed;
        public Move[] moves;
    }

    /// <summary>One learned move and the PP it has left.</summary>
    [Serializable]
    public class Move
    {
        public string name;
        public int pp;
    }

    [Serializable]
    public class Team
    {
        public Whisp[] whisps;
    }

    /// <summary>
    /// Writes up to six Whisps of a party as JSON for the other player.
    /// </summary>
    public static string Describe(IEnumerable<WhispInstance> party)
    {
        var whisps = new List<Whisp>();
        foreach (var w in party)
        {
            // continue rather than break: nulls are skipped and do not count, so a party of eight
            // with one null sends its first six real Whisps.
            if (w == null || whisps.Count >= MaxWhisps) continue;
            var moves = new List<Move>();
            foreach (var m in w.moves)
                moves.Add(new Move { name = m.moveName, pp = m.currentPp });
            whisps.Add(new Whisp {
                species = w.speciesName,
                nickname = w.nickname ?? "",
                nature = w.natureName ?? "",
                status = w.status ?? "",
                level = w.level,
                hp = w.currentHp,
                sleep = w.sleepTurnsLeft,
                ivHp = w.ivHp, ivAttack = w.ivAttack, ivDefense = w.ivDefense,
                ivSpecialAttack = w.ivSpecialAttack, ivSpecialDefense = w.ivSpecialDefense,
                ivSpeed = w.ivSpeed,
                moves = moves.ToArray()
            });
        }
        return JsonUtility.ToJson(new Team { whisps = whisps.ToArray() });
    }

    /// <summary>
    /// Rebuilds a team from what the other player wrote, as fresh Whisps rather
    /// than references: BattleEngine mutates what it is given, and each machine
    /// simulates on its own copy.
    /// </summary>
    public static List<WhispInstance> Rebuild(string described)
    {
        var team = new List<WhispInstance>();
        // Empty input gives an empty team rather than an error.
        if (string.IsNullOrEmpty(described)) return team;
        Team t;
        // Malformed JSON is logged and gives an empty team instead of stopping the caller.
        try { t = JsonUtility.FromJson<Team>(described); }
        catch (Exception e)
        {
            Debug.LogWarning("PvpParty: could not read the other team: " + e.Message);
            return team;
        }
        if (t == null || t.whisps == null) return team;
        foreach (var x in t.whisps)
        {
            if (x == null || string.IsNullOrEmpty(x.species)) continue;
            // Levels are clamped before Create: 0 becomes 1, and 250 becomes 100.
            var w = WhispInstance.Create(x.species, Mathf.Clamp(x.level, 1, ExperienceTable.MaxLevel));
            if (w == null)
            {
                // The species names no Whisp in the data file.
                Debug.LogWarning("PvpParty: the other side brought a " + x.species
                                 + ", which this version does not have.");
                continue;
            }
            w.nickname = x.nickname;
            // An empty nature keeps the one Create chose.
            w.natureName = string.IsNullOrEmpty(x.nature) ? w.natureName : x.nature;
            w.status = x.status;
            w.sleepTurnsLeft = x.sleep;
            w.ivHp = x.ivHp;
            w.ivAttack = x.ivAttack;
            w.ivDefense = x.ivDefense;
            w.ivSpecialAttack = x.ivSpecialAttack;
            w.ivSpecialDefense = x.ivSpecialDefense;
            w.ivSpeed = x.ivSpeed;
            // Moves are replaced only when at least one was sent; otherwise Create's own moves
            // stay.
            if (x.moves != null && x.moves.Length > 0)
            {
                w.moves.Clear();
                foreach (var m in x.moves)
                    if (m != null && !string.IsNullOrEmpty(m.name))
                        w.moves.Add(new LearnedMove { moveName = m.name, currentPp = m.pp });
            }
            // HP is set last, once level and IVs are in place, and clamped to MaxHp as it then
            // stands: 500 against 90 gives 90, and -5 gives 0.
            w.currentHp = Mathf.Clamp(x.hp, 0, w.MaxHp);
            team.Add(w);
        }
        return team;
    }

    /// <summary>One copy of a team, independent of the team it came from.</summary>
    public static List<WhispInstance> Copy(IEnumerable<WhispInstance> party)
    {
        // The copy goes through JSON, so it keeps only what Describe writes, including the
        // six-Whisp limit.
        return Rebuild(Describe(party));
    }
}
