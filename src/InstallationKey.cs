using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// This installation's own key pair: RSA, 2048 bits, made the first time it is needed and kept
/// in a key file in Application.persistentDataPath. The private half never leaves that file.
///
/// Signatures are RSASSA-PKCS1-v1_5 with SHA-256 over the UTF-8 bytes of a line, in base64.
/// The marketplace learns the public half at registration (modulus and exponent, base64 of the
/// big-endian bytes) and checks every signed request with it.
/// </summary>
public static class InstallationKey
{
    const string DefaultFileName = "installation.key";
    const int KeyBits = 2048;

    static RSA key;
    static string keyPath;

    /// <summary>
    /// Test hook: the key file to use instead of the installation's own, so one machine can
    /// act as two installations. Call <see cref="Forget"/> after switching.
    /// </summary>
    public static string FileForTesting { private get; set; }

    static string FilePath
    {
        get
        {
            return Path.Combine(Application.persistentDataPath,
                string.IsNullOrEmpty(FileForTesting) ? DefaultFileName : FileForTesting);
        }
    }

    /// <summary>Drops the key in memory; the next use loads (or makes) the current file's.</summary>
    public static void Forget()
    {
        if (key != null) key.Dispose();
        key = null;
    }

    /// <summary>Base64 of the signature over the line.</summary>
    public static string Sign(string line)
    {
        byte[] signature = Key.SignData(Encoding.UTF8.GetBytes(line ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    /// <summary>Whether the signature is this installation's over exactly this line.</summary>
    public static bool Verify(string line, string signature)
    {
        if (string.IsNullOrEmpty(signature)) return false;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            return false;
        }
        return Key.VerifyData(Encoding.UTF8.GetBytes(line ?? ""), bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static string PublicModulus
    {
        get { return Convert.ToBase64String(Key.ExportParameters(false).Modulus); }
    }

    public static string PublicExponent
    {
        get { return Convert.ToBase64String(Key.ExportParameters(false).Exponent); }
    }

    /// <summary>Lowercase hex SHA-256 of the modulus bytes: names this installation.</summary>
    public static string Fingerprint
    {
        get
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Key.ExportParameters(false).Modulus);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }

    static RSA Key
    {
        get
        {
            // A key belongs to its file: when the data folder or test file changed, the one
            // there is used.
            string path = FilePath;
            if (key == null || keyPath != path)
            {
                Forget();
                key = LoadOrMake(path);
                keyPath = path;
            }
            return key;
        }
    }

    /// <summary>
    /// The key in the file, or a new one written there. A file that cannot be read is kept
    /// beside it under another name rather than overwritten, and a new key is made.
    /// </summary>
    static RSA LoadOrMake(string path)
    {
        if (File.Exists(path))
        {
            RSA kept = RSA.Create();
            try
            {
                kept.ImportRSAPrivateKey(Convert.FromBase64String(File.ReadAllText(path).Trim()), out _);
                return kept;
            }
            catch (Exception e)
            {
                kept.Dispose();
                string aside = path + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Debug.LogWarning("InstallationKey: could not read " + path + " (" + e.Message
                                 + "); kept as " + Path.GetFileName(aside) + ", making a new key.");
                File.Move(path, aside);
            }
        }

        RSA made = RSA.Create(KeyBits);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Convert.ToBase64String(made.ExportRSAPrivateKey()));
        return made;
    }
}
