// Stand-in for the Unity engine: SystemInfo, read from the operating system.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    /// <summary>Facts about this computer.</summary>
    public static class SystemInfo
    {
        private static string uniqueId;

        /// <summary>The computer's network name.</summary>
        public static string deviceName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// A stable, opaque id for this computer: the SHA-1 of the machine id (/etc/machine-id),
        /// or of the machine name when there is none.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (uniqueId == null)
                {
                    string source = null;
                    foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    {
                        try
                        {
                            if (File.Exists(file)) source = File.ReadAllText(file).Trim();
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        if (!string.IsNullOrEmpty(source)) break;
                    }
                    if (string.IsNullOrEmpty(source)) source = Environment.MachineName;
                    byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(source));
                    uniqueId = Convert.ToHexString(hash).ToLowerInvariant();
                }
                return uniqueId;
            }
        }

        /// <summary>The operating system's description and word size, e.g. "Linux 6.1 ... 64bit".</summary>
        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription + " " + (Environment.Is64BitOperatingSystem ? "64bit" : "32bit"); }
        }

        /// <summary>The processor's model name, or its architecture when the system does not say.</summary>
        public static string processorType
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        foreach (string line in File.ReadLines("/proc/cpuinfo"))
                        {
                            if (!line.StartsWith("model name", StringComparison.Ordinal)) continue;
                            int colon = line.IndexOf(':');
                            if (colon >= 0) return line.Substring(colon + 1).Trim();
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                string name = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                return string.IsNullOrEmpty(name) ? RuntimeInformation.ProcessArchitecture.ToString() : name;
            }
        }
    }
}
