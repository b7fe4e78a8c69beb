// Stand-in for the update feed: the version file the game's UpdateCheck reads, and the file it offers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace StandIns
{
    /// <summary>
    /// Serves one version file at /version.json (latest_version, download_url, sha256, changelog,
    /// release_date) and the offered file at /download/&lt;its name&gt;. The hash is worked out
    /// from the file when the feed starts.
    /// </summary>
    public class UpdateServer
    {
        private readonly string version;
        private readonly string file;
        private readonly string changelog;
        private readonly LocalListener listener;
        private string sha256;

        public UpdateServer(string version, string file, string changelog)
        {
            this.version = version ?? "";
            this.file = Path.GetFullPath(file);
            this.changelog = changelog ?? "";
            listener = new LocalListener(Serve);
        }

        /// <summary>The version file's address, for DevStart's update address.</summary>
        public string ManifestUrl { get { return Root + "version.json"; } }

        private string Root { get { return "http://127.0.0.1:" + listener.Port + "/"; } }

        private string DownloadPath { get { return "/download/" + Uri.EscapeDataString(Path.GetFileName(file)); } }

        /// <summary>Hashes the file and starts listening on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            using (FileStream stream = File.OpenRead(file))
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return listener.Start(port);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private Reply Serve(string method, string path, byte[] body)
        {
            if (path == "/version.json")
            {
                var manifest = new Dictionary<string, string>
                {
                    ["latest_version"] = version,
                    ["download_url"] = Root + DownloadPath.TrimStart('/'),
                    ["sha256"] = sha256,
                    ["changelog"] = changelog,
                    ["release_date"] = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                };
                var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                return new Reply { Status = 200, ContentType = "application/json; charset=utf-8",
                                   Body = JsonSerializer.SerializeToUtf8Bytes(manifest, options) };
            }
            if (path == DownloadPath)
                return new Reply { Status = 200, ContentType = "application/octet-stream", Body = File.ReadAllBytes(file) };
            return new Reply { Status = 404, ContentType = "text/plain", Body = new byte[0] };
        }
    }
}
