using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Whether this copy of Pulsebound is the full game.
///
/// This file only remembers that a server said yes to a key: the key, the address it was
/// registered to and the day it was activated, in a signed file with a spare copy beside it.
/// A user who deletes both files is back to the free part until the next activation.
/// </summary>
public static class License
{
    const string FileName = "license.json";

    /// <summary>
    /// Load runs once per process. Changes to the files on disk afterwards are only seen through
    /// Store, which sets data and loaded itself.
    /// </summary>
    static bool loaded;
    static LicenseData data;

    static string Path { get { return System.IO.Path.Combine(Application.persistentDataPath, FileName); } }

    /// <summary>
    /// The spare copy, rewritten on every activation and used when the main file is
    /// missing or damaged.
    /// </summary>
    static string BackupPath { get { return Path + ".bak"; } }

    /// <summary>Test hook: pretend a key is on record, without writing anything.</summary>
    public static bool UnlockedForTesting { get; set; }

    /// <summary>Test hook: the key to check, without going near the real file.</summary>
    public static string KeyForTesting { get; set; }

    public static bool IsUnlocked
    {
        get
        {
            // The hook is checked before Load, so with it set no file is read.
            if (UnlockedForTesting) return true;
            Load();
            return data != null && !string.IsNullOrEmpty(data.key);
        }
    }

    public static string Key
    {
        get
        {
            // Both Store and Load canonicalize, so the stored key comes back in the same form as
            // the hook key.
            if (!string.IsNullOrEmpty(KeyForTesting)) return Canonical(KeyForTesting);
            Load();
            return data == null ? "" : data.key;
        }
    }

    public static string Email
    {
        get { Load(); return data == null ? "" : data.email; }
    }

    public static string ActivatedOn
    {
        get { Load(); return data == null ? "" : data.activatedOn; }
    }

    /// <summary>
    /// A key pasted from an email is the first place a typo enters, so it is tidied the
    /// same way on every machine: upper case, with the dashes put back where they belong,
    /// whether or not the email came with them.
    /// </summary>
    public static string Canonical(string typed)
    {
        if (string.IsNullOrEmpty(typed)) return "";
        // Example: "pb 2345-abcd efgh_6789" becomes "PB2345ABCDEFGH6789". After the prefix is
        // dropped, 16 characters remain, giving "PB-2345-ABCD-EFGH-6789".
        string raw = typed.ToUpperInvariant().Replace(" ", "").Replace("-", "")
            .Replace("_", "").Replace("\t", "").Replace("\r", "").Replace("\n", "")
            .Replace("\u00A0", "");

        // Only letters and digits can make up a key; anything else is passed on as typed.
        foreach (char c in raw)
            if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return typed; // not a key; the server decides

        if (raw.StartsWith("PB", StringComparison.Ordinal)) raw = raw.Substring(2);
        // Any other length comes back unchanged, not even upper-cased.
        if (raw.Length != 16) return typed;
        return "PB-" + raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-"
             + raw.Substring(8, 4) + "-" + raw.Substring(12, 4);
    }

    /// <summary>Record the key (after the server has said yes) and keep it for next time.</summary>
    public static bool Store(string key, string email)
    {
        LicenseData fresh = new LicenseData
        {
            key = Canonical(key),
            email = email ?? "",
            activatedOn = DateTime.Now.ToString("yyyy-MM-dd"),
        };
        try
        {
            string json = SaveGuard.Wrap(JsonUtility.ToJson(fresh));
            // The main file is written first. If that throws, memory is left untouched and the
            // result is false. A failed spare alone still returns true.
            File.WriteAllText(Path, json);
            try
            {
                File.WriteAllText(BackupPath, json);
            }
            catch (Exception e)
            {
                // The .bak is useful but is not what is being remembered: the file that
                // counts has just been written. Say so rather than pretend.
                Debug.LogWarning("Could not write the spare copy of license.json: " + e.Message);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not write license.json: " + e.Message);
            return false;
        }
        data = fresh;
        loaded = true;
        return true;
    }

    static void Load()
    {
        if (loaded) return;
        // This is set before reading, so a broken file is tried once and not on every property
        // access.
        loaded = true;
        data = null;
        try
        {
            // The main file first, then the copy. A file that is gone or torn is not an
            // error any more: the player still paid, and the spare exists for exactly this.
            string json;
            if (!ReadOne(Path, out json))
            {
                if (!ReadOne(BackupPath, out json))
                {
                    // With no file at all it stays quiet. The warning is only for files that exist
                    // but fail SaveGuard.
                    if (File.Exists(Path) || File.Exists(BackupPath))
                        Debug.LogWarning("license.json does not match its signature and is being ignored.");
                    return;
                }
                Debug.Log("license.json was missing or damaged -- restored from the spare copy.");
                // Restoring the main file means the next start reads it first again.
                try { File.Copy(BackupPath, Path, true); }
                catch (Exception e) { Debug.LogWarning("Could not put license.json back: " + e.Message); }
            }
            LicenseData parsed = JsonUtility.FromJson<LicenseData>(json);
            // A missing or empty key leaves data null, so IsUnlocked is false.
            if (parsed != null && !string.IsNullOrEmpty(parsed.key))
            {
                parsed.key = Canonical(parsed.key);
                data = parsed;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not read license.json: " + e.Message);
        }
    }

    static bool ReadOne(string path, out string payload)
    {
        payload = null;
        if (!File.Exists(path)) return false;
        return SaveGuard.TryUnwrap(File.ReadAllText(path), out payload);
    }

    [Serializable]
    class LicenseData
    {
        public string key;
        public string email;
        public string activatedOn;
    }
}
