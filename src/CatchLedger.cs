using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Every Whisp a player has obtained, in order, chained together.
//
// What each entry records:
//
//   * the room it was caught in, as a STABLE id (a room's display name is
//     not one)
//   * how you got it: caught, the starter, bred, or gifted
//   * the value of every field hashed next to the one before it, so that
//     deleting a catch -- or editing one -- breaks everything after it
//   * a signature, so the register confirms it wrote this entry and not
//     someone who knows the format
//
// The hash chain alone would prove nothing: anyone who can write the file
// could simply re-hash. The signature is what turns "an edit that does not
// match" into "a fixed game".
[Serializable]
public class CatchProof
{
    // pb3 is the current format: the signature also says whose save it is in,
    // so a proof copied onto another player's register is a different proof.
    // pb2 proofs still read, and do not say whose save they belong to.
    public const string Version = "pb3";
    /// <summary>
    /// Both the genesis hash and the rule for which proofs carry a home are keyed on this value.
    /// </summary>
    public const string ChainAnchor = "pb2";

    public string version;          // empty on a proof written before that field

    // HOW this Whisp got into the game. "caught" is what a proof is recorded as
    // when no origin is given.
    public const string OriginCaught = "caught";      // found in the wild, in a room
    public const string OriginStarter = "starter";    // the starter
    public const string OriginBred = "bred";          // out of a hatchery
    public const string OriginGift = "gift";          // handed over

    public string origin;
    public string uniqueId;
    public string species;
    public int level;
    public string room;             // the room's internal name
    public string caughtAt;         // ISO-8601 UTC

    public int ivHp;
    public int ivAttack;
    public int ivDefense;
    public int ivSpecialAttack;
    public int ivSpecialDefense;
    public int ivSpeed;
    public string nature;

    public int index;               // 1-based catch order; the hash chain key
    public string previous;         // hash of the proof before this one
    public string home;             // the save this proof was issued IN (pb3)
    public string signature;        // the installation's signature over Canonical()

    // What the signature covers, and what the hash linking each proof to the one
    // before it is built from. The moveset and body size are not in here.
    //
    // pb3 puts the save's identity into the string. That is what turns the rule
    // "this entry was written by the game" into "written by THIS player's game":
    // without it, an entry taken off one register and placed on another verifies
    // on both.
    // It is built in InvariantCulture, so a proof made on a comma-decimal locale
    // reads the same everywhere.
    public string Canonical()
    {
        var s = new System.Text.StringBuilder();
        // An empty version is canonicalised as the current one, although LooksComplete rejects it.
        s.Append(string.IsNullOrEmpty(version) ? Version : version).Append('|');
        s.Append(origin).Append('|');
        s.Append(uniqueId).Append('|');
        s.Append(species).Append('|');
        // Numbers are written in InvariantCulture so the signed string is the same on every
        // locale. IVs are comma-separated inside one field.
        s.Append(level.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        s.Append(room).Append('|');
        s.Append(caughtAt).Append('|');
        s.Append(ivHp.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        s.Append(ivAttack.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        s.Append(ivDefense.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        s.Append(ivSpecialAttack.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        s.Append(ivSpecialDefense.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
        s.Append(ivSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        s.Append(nature).Append('|');
        s.Append(index.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        s.Append(previous);
        // The save is the LAST thing said, and it is said only by a proof that has
        // one: a pb2 proof ends at the previous hash, as it was signed.
        string ofVersion = string.IsNullOrEmpty(version) ? Version : version;
        // Appended only for versions that carry a home. A pb2 proof must reproduce its signed
        // string exactly.
        if (UsesHome(ofVersion))
        {
            s.Append('|').Append(home);
        }
        return s.ToString();
    }

    // Whether a proof of this version says whose save it was issued in.
    // These two belong together: a proof whose signature does not cover the
    // home cannot be expected to HAVE one, and inventing one for an old proof
    // would make it fail its own check.
    public static bool UsesHome(string ofVersion)
    {
        // Any value other than pb2, including an unknown one, is treated as carrying a home.
        return ofVersion != ChainAnchor;
    }

    public string Hash()
    {
        // The signature is part of the hash, so the next proof's link also pins this signature.
        return Sha256Hex(Canonical() + "|" + signature);
    }

    public static string Sha256Hex(string text)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // A null input is hashed as the empty string rather than throwing.
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
            var b = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (var x in bytes)
            {
                // Lowercase hex, 64 characters. Comparisons elsewhere are exact string matches.
                b.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }
    }

    public static string Now()
    {
        // Whole seconds, UTC, with a literal Z.
        return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'Z'",
                                        System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool LooksComplete()
    {
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(uniqueId)) return false;
        if (string.IsNullOrEmpty(species) || string.IsNullOrEmpty(room) || string.IsNullOrEmpty(caughtAt)) return false;
        if (string.IsNullOrEmpty(nature) || string.IsNullOrEmpty(previous) || string.IsNullOrEmpty(signature)) return false;
        // Both level and index start at 1, so zero or negative means the proof is malformed.
        if (level <= 0 || index <= 0) return false;
        // Only the four known origins pass. Any other value makes Record refuse the proof.
        if (origin != OriginCaught && origin != OriginStarter && origin != OriginBred && origin != OriginGift) return false;

        // And one written by a save's game has to SAY whose. A proof of this shape
        // with the home missing is not "the old format at a different length": it
        // is a lie laundered through the newest one.
        return !UsesHome(version) || SaveIdentity.Looks(home);
    }
}

// The ledger: a JSON list of proofs, beside the save.
public static class CatchLedger
{
    const string FileName = "catches.json";
    const string MeetrunFileName = "catches_meetrun.json";

    // A meetrun is a game somebody is WATCHING play, and it must not write the
    // player's ledger. Unless a market action was asked for, a run is one when:
    //   * it is -batchmode, the way the suite is run
    //   * a demo action was given
    //   * or a dev start was requested
    static bool IsMeetrun
    {
        get
        {
            // A market action overrides every meetrun trigger, so it always uses the player's own
            // ledger.
            return string.IsNullOrEmpty(DevStart.MarketAction)
                && (Application.isBatchMode || !string.IsNullOrEmpty(DevStart.DemoAction)
                    || DevStart.Requested);
        }
    }

    public static string FilePath
    {
        get
        {
            // A test file name wins over both the meetrun file and the player's file.
            return System.IO.Path.Combine(Application.persistentDataPath,
                string.IsNullOrEmpty(FileForTesting) ? (IsMeetrun ? MeetrunFileName : FileName) : FileForTesting);
        }
    }

    // Tests read against a ledger of their own, rather than against the player's.
    public static string FileForTesting { get; set; }

    static string Path { get { return FilePath; } }

    /// <summary>
    /// A per-process cache. Forget empties it, and the next access reads the file again.
    /// </summary>
    static readonly List<CatchProof> proofs = new List<CatchProof>();
    static bool loaded;
    static bool unreadable;

    [Serializable]
    class Book
    {
        public CatchProof[] catches;
    }

    public static IReadOnlyList<CatchProof> All { get { Load(); return proofs; } }

    public static int Count { get { Load(); return proofs.Count; } }

    // Appends a proof for a Whisp just obtained.
    public static CatchProof Record(WhispInstance whisp, string roomId, string origin)
    {
        if (whisp == null) return null;

        try
        {
            // Must load first: the new proof's index and link are taken from what is already
            // there.
            Load();
            // Ensures the Whisp has an id before it is copied into the proof.
            whisp.EnsureUniqueId();

            var proof = new CatchProof
            {
                version = CatchProof.Version,
                origin = string.IsNullOrEmpty(origin) ? CatchProof.OriginCaught : origin,
                uniqueId = whisp.uniqueId,
                species = whisp.speciesName,
                level = whisp.level,
                room = string.IsNullOrEmpty(roomId) ? "unknown" : roomId,
                caughtAt = CatchProof.Now(),
                ivHp = whisp.ivHp,
                ivAttack = whisp.ivAttack,
                ivDefense = whisp.ivDefense,
                ivSpecialAttack = whisp.ivSpecialAttack,
                ivSpecialDefense = whisp.ivSpecialDefense,
                ivSpeed = whisp.ivSpeed,
                nature = whisp.natureName,
                index = proofs.Count + 1,
                previous = proofs.Count == 0 ? Genesis() : proofs[proofs.Count - 1].Hash(),
                home = SaveIdentity.Current
            };
            // Signed only once every field is set. The signature itself is not part of Canonical.
            proof.signature = InstallationKey.Sign(proof.Canonical());

            // Refusing is the point: an incomplete proof -- because the game has
            // never saved, or a caller gave an unknown origin -- proves nothing, and
            // one incomplete proof keeps the whole chain off the market.
            if (!proof.LooksComplete())
            {
                Debug.LogWarning("Not writing a catch proof for " + whisp.speciesName
                    + ": it would be incomplete (" + (SaveIdentity.HasOne
                        ? "origin '" + proof.origin + "'"
                        : "there is no save yet")
                    + "), and one incomplete proof keeps the whole chain off the market.");
                return null;
            }

            // Only a complete proof ever enters the list.
            proofs.Add(proof);
            // When the file was unreadable, Save writes nothing. The proof then lives only in
            // memory until Forget.
            Save();
            return proof;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not write a catch proof: " + e.Message);
            return null;
        }
    }

    // The proof for one Whisp, by its unique id.
    public static CatchProof For(string uniqueId)
    {
        if (string.IsNullOrEmpty(uniqueId)) return null;
        Load();
        // With duplicate ids, the earliest proof is the one returned.
        foreach (var p in proofs)
        {
            if (p.uniqueId == uniqueId) return p;
        }
        return null;
    }

    // True only when the proof says this Whisp was the starter, and its species
    // is one of the starter species.
    public static bool IsStarter(string uniqueId)
    {
        var p = For(uniqueId);
        return p != null && p.origin == CatchProof.OriginStarter && StarterTypes.IsOneOfThem(p.species);
    }

    // Walks the chain. Returns false and says where, if any link has been
    // broken -- which is what an edited or deleted catch does, and why an
    // index field alone would not be enough to catch it.
    public static bool VerifyChain(out string problem)
    {
        Load();
        problem = "";

        // The first proof must point at the genesis hash. Every later one must point at the hash
        // of its predecessor.
        var expected = Genesis();

        for (int i = 0; i < proofs.Count; i++)
        {
            var p = proofs[i];
            if (!p.LooksComplete())
            {
                problem = "proof " + (i + 1) + " is missing fields";
                return false;
            }
            if (p.index != i + 1)
            {
                problem = "proof " + (i + 1) + " says it is number " + p.index;
                return false;
            }
            if (p.previous != expected)
            {
                problem = "proof " + (i + 1) + " does not point at the one before it";
                return false;
            }
            // Checked after the link, so a failure names the first broken thing in order.
            if (!InstallationKey.Verify(p.Canonical(), p.signature))
            {
                problem = "proof " + (i + 1) + " is not signed by this installation";
                return false;
            }

            expected = p.Hash();
        }
        return true;
    }

    /// <summary>
    /// Touches only memory, never the file.
    /// </summary>
    public static void Forget()
    {
        loaded = false;
        proofs.Clear();
    }

    // The genesis hash covers the FORMAT and the installation, so the same
    // first three catches are not the same chain on two machines.
    //
    // It is pb2, not pb3: the genesis IS what every proof points back to, so
    // putting the save into it would have invalidated every proof already out.
    // Instead each proof's own signature says the save.
    static string Genesis()
    {
        // Includes the installation's public modulus, so two installations start different chains.
        return CatchProof.Sha256Hex(CatchProof.ChainAnchor + "|genesis|" + InstallationKey.PublicModulus);
    }

    static void Load()
    {
        if (loaded) return;
        // Set before reading, so a failed read is not retried on every access. Only Forget resets
        // it.
        loaded = true;
        unreadable = false;
        proofs.Clear();

        try
        {
            // A missing file is an empty chain and may be written. An unreadable one may not.
            if (!File.Exists(Path)) return;
            var book = JsonUtility.FromJson<Book>(File.ReadAllText(Path));
            if (book != null && book.catches != null)
            {
                // Null entries are dropped. Any proof after one then carries an index VerifyChain
                // reports as wrong.
                foreach (var p in book.catches) if (p != null) proofs.Add(p);
            }
        }
        catch (Exception e)
        {
            // Unreadable is not the same as empty, and must not be treated as
            // writable-from-scratch: that would start a new chain over real
            // catches. The file is left as it is.
            Debug.LogWarning("Could not read " + FileName + ": " + e.Message
                + " -- earlier catches can no longer be proven.");
            proofs.Clear();
            unreadable = true;
        }
    }

    static void Save()
    {
        // Never overwrite a file that could not be read.
        if (unreadable) return;
        try
        {
            var book = new Book { catches = proofs.ToArray() };
            // The whole list is rewritten on every save.
            File.WriteAllText(Path, JsonUtility.ToJson(book));
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not write " + FileName + ": " + e.Message);
        }
    }
}
