// Stand-in for the Unity engine: Resources, reading audio clips from WAV files in the Resources
// folder beside the build (AppContext.BaseDirectory/Resources).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Loads assets by path under the Resources folder, without extension. Only AudioClip is
    /// loaded, from .wav files; names are matched without regard to case. The same path gives
    /// the same clip object.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<string, AudioClip> loaded = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        private static string Root
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Resources"); }
        }

        /// <summary>The asset at path, or null when there is none of type T.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(AudioClip)) || string.IsNullOrEmpty(path)) return null;
            string file = Find(path);
            return file == null ? null : (T)(Object)Clip(file);
        }

        /// <summary>Every asset of type T in the folder at path and its subfolders; empty when there is none.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> found = new List<T>();
            string folder = FindFolder(path ?? "");
            if (folder != null && typeof(T).IsAssignableFrom(typeof(AudioClip)))
            {
                List<string> files = new List<string>(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                files.Sort(StringComparer.Ordinal);
                foreach (string file in files)
                {
                    if (!IsWav(file)) continue;
                    AudioClip clip = Clip(file);
                    if (clip != null) found.Add((T)(Object)clip);
                }
            }
            return found.ToArray();
        }

        /// <summary>The cached clip of a file, read again if it was destroyed.</summary>
        private static AudioClip Clip(string file)
        {
            if (loaded.TryGetValue(file, out AudioClip clip) && clip != null) return clip;
            clip = Wav.Open(file, Path.GetFileNameWithoutExtension(file));
            if (clip == null)
            {
                Debug.LogWarning("Resources: cannot read audio file " + file);
                return null;
            }
            loaded[file] = clip;
            return clip;
        }

        private static bool IsWav(string file)
        {
            return string.Equals(Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The .wav file for a path without extension, or null.</summary>
        private static string Find(string path)
        {
            string trimmed = path.Replace('\\', '/').Trim('/');
            int slash = trimmed.LastIndexOf('/');
            string folder = FindFolder(slash < 0 ? "" : trimmed.Substring(0, slash));
            if (folder == null) return null;
            string name = trimmed.Substring(slash + 1);
            foreach (string file in Directory.GetFiles(folder))
            {
                if (IsWav(file) && string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
            return null;
        }

        /// <summary>The folder under Resources for a relative path, matching each part without regard to case.</summary>
        private static string FindFolder(string relative)
        {
            string dir = Root;
            if (!Directory.Exists(dir)) return null;
            foreach (string part in relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                string next = null;
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    if (string.Equals(Path.GetFileName(sub), part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = sub;
                        break;
                    }
                }
                if (next == null) return null;
                dir = next;
            }
            return dir;
        }
    }
}
