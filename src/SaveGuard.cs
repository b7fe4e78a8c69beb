using System;

/// <summary>
/// Seals a file's payload before it goes to disk, and gives it back only while the seal holds.
///
/// A sealed file is one header line, then the payload exactly as it was given:
///
///   sealed-v1 &lt;signature&gt;
///   {"roomId":"...", ...}
///
/// The signature is this installation's (InstallationKey) over "seal|" and the payload, so a
/// payload edited by hand, a seal lifted from another file, or a file from another installation
/// does not unwrap. What a refused file leads to is the caller's: a save falls back to its backup,
/// a licence file counts as not there.
/// </summary>
public static class SaveGuard
{
    const string Header = "sealed-v1 ";

    /// <summary>
    /// Keeps a seal apart from the market's signed lines, which never start this way.
    /// </summary>
    const string Domain = "seal|";

    /// <summary>The payload with its seal in front, ready to write.</summary>
    public static string Wrap(string json)
    {
        json = json ?? "";
        return Header + InstallationKey.Sign(Domain + json) + "\n" + json;
    }

    /// <summary>
    /// The payload of a sealed text, true only when the seal is there and matches it exactly.
    /// </summary>
    public static bool TryUnwrap(string raw, out string json)
    {
        json = null;
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith(Header, StringComparison.Ordinal)) return false;

        int lineEnd = raw.IndexOf('\n');
        if (lineEnd < 0) return false;
        string signature = raw.Substring(Header.Length, lineEnd - Header.Length);
        string payload = raw.Substring(lineEnd + 1);

        if (!InstallationKey.Verify(Domain + payload, signature)) return false;
        json = payload;
        return true;
    }
}
