using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Where the market is.
///
/// One small file, <b>market.json</b>, sitting beside the other game files in
/// <see cref="Application.persistentDataPath"/>. It says where the market
/// answers from. When there is no file yet, one is written with
/// <see cref="LiveEndpoint"/> in it.
///
/// Point it at a server on your own machine, with an address that starts with
/// <c>http://localhost</c>, and the game talks to that instead.
///
/// An address has to be <c>https://</c>. <c>http://</c> is allowed only for an
/// address that is <i>this</i> computer. An address that is neither is
/// <i>refused</i>, with a warning in the log, and the game stays offline. A file
/// with no address in it, or one that cannot be read, means offline too.
///
/// To see whether the market is reachable, look at <see cref="IsOnline"/>.
/// </summary>
public static class MarketConfig
{
    private const string FileName = "market.json";

    /// <summary>The one server. Every fresh install talks to this.</summary>
    public const string LiveEndpoint =
        "https://market.example/api/pulsebound_market.php";

    /// <summary>
    /// Never null: every assignment falls back to "", so IsOnline's Length check is safe and ""
    /// always means offline.
    /// </summary>
    private static string endpoint = "";
    private static bool loaded;

    /// <summary>The file next to the saves.</summary>
    private static string Path { get { return System.IO.Path.Combine(Application.persistentDataPath, FileName); } }

    /// <summary>Where the market is, for this session: the address in
    /// market.json, and <c>""</c> when there is none, it is refused, or the
    /// file cannot be read.</summary>
    public static string Endpoint { get { Load(); return endpoint; } }

    /// <summary>Has an address, so the market is reachable at all.</summary>
    public static bool IsOnline { get { Load(); return endpoint.Length > 0; } }

    /// <summary>Writes the address to market.json and uses it from now on.</summary>
    public static bool Write(string address)
    {
        try
        {
            File.WriteAllText(Path, JsonUtility.ToJson(new MarketData
            {
                endpoint = address ?? ""
            }));
            // Stored trimmed, as Load trims what it reads, so Endpoint is the same now as after a
            // Forget and a fresh read.
            endpoint = (address ?? "").Trim();
            loaded = true;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not write market.json: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Forget what the file said and read it again next time -- for someone who
    /// has corrected it while the game is running.
    /// </summary>
    public static void Forget()
    {
        loaded = false;
        endpoint = "";
    }

    /// <summary>The first time anything reads this.</summary>
    private static void Load()
    {
        // Only the first access reads the file; the result, even a failed read, stands until
        // Forget or Write.
        if (loaded) return;
        loaded = true;
        endpoint = "";
        try
        {
            if (!File.Exists(Path))
            {
                // No file yet: create one with the usual address in it.
                Debug.Log("No market.json yet -- writing one with the usual address.");
                // Write also sets endpoint and loaded, so this session goes online at
                // LiveEndpoint; if the write throws, endpoint stays "" and the session plays
                // offline.
                Write(LiveEndpoint);
                return;
            }
            var data = JsonUtility.FromJson<MarketData>(File.ReadAllText(Path));
            endpoint = data != null && data.endpoint != null ? data.endpoint.Trim() : "";
            // An empty address skips the check and simply means offline.
            if (endpoint.Length > 0 && !IsSafeAddress(endpoint))
            {
                Debug.LogWarning("market.json has an address that is not https and not local; " +
                    "ignoring it and staying offline.");
                endpoint = "";
                return;
            }
            Debug.Log(endpoint.Length > 0
                ? "Market address: " + endpoint
                : "market.json has no address in it -- playing offline.");
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not read market.json: " + e.Message + " -- playing offline.");
            endpoint = "";
        }
    }

    /// <summary>
    /// https: always. http: only when it is THIS computer being reached over
    /// the network, which is what testing on the bench is.
    /// </summary>
    private static bool IsSafeAddress(string address)
    {
        if (address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return true;
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return false;
        var afterScheme = address.Substring("http://".Length);
        foreach (var local in new[] { "localhost", "127.0.0.1" })
        {
            if (afterScheme.StartsWith(local, StringComparison.OrdinalIgnoreCase))
            {
                // http://localhost -- but not http://localhost.example.com
                if (afterScheme.Length == local.Length) return true;
                var next = afterScheme[local.Length];
                if (next == ':' || next == '/') return true;
            }
        }
        return false;
    }

    /// <summary>
    /// JsonUtility maps the public field by name, so the key in market.json is "endpoint"; a file
    /// that uses another key reads as having no address, which means offline.
    /// </summary>
    [Serializable]
    private class MarketData
    {
        public string endpoint;
    }
}
