using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Bring the previous data folder across, so the project can be published under a new company and
/// product name without a player losing their files.
///
/// persistentDataPath is AppData\LocalLow\{company}\{product}; earlier builds used DefaultCompany\3drpg.
/// The files are copied and not moved, so the old folder stays as it was, and only when the current
/// folder holds nothing but logs. Log files are not copied.
/// </summary>
public static class DataFolderMove
{
    private const string OldCompany = "DefaultCompany";
    private const string OldProduct = "3drpg";

    /// <summary>
    /// Runs before the first scene loads, so anything that reads saves later finds the copied
    /// files.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Run()
    {
        try
        {
            string current = Application.persistentDataPath;
            string old = OldFolder(current);
            // When this build still uses the old company and product names, the two folders are
            // the same and there is nothing to copy.
            if (string.IsNullOrEmpty(old) || old == current) return;
            if (!Directory.Exists(old)) return;

            // Created first so HasSomething can list it. Unity may not have made it yet.
            Directory.CreateDirectory(current);
            if (HasSomething(current)) return;        // this build on this machine has its own data, and it is not ours to touch

            int across = Bring(old, current);
            if (across > 0)
                Debug.Log("DataFolderMove: brought " + across + " file(s) across from " + old + ". The old folder is left where it is.");
        }
        catch (Exception e)
        {
            Debug.LogWarning("DataFolderMove: could not bring the old folder across: " + e.Message);
        }
    }

    /// <summary>The folder this build's data used to live in, beside its own company folder.</summary>
    private static string OldFolder(string current)
    {
        // current is ...\LocalLow\Company\Product, so its parent is the company folder
        // and its grandparent LocalLow.
        var product = new DirectoryInfo(current);
        var company = product.Parent;
        // Null when the path is too shallow to have a grandparent.
        if (company?.Parent == null) return null;
        return Path.Combine(company.Parent.FullName, OldCompany, OldProduct);
    }

    private static bool HasSomething(string folder)
    {
        // Log files alone count as empty. Any subfolder at all counts as having data.
        foreach (var f in Directory.GetFiles(folder)) if (!Path.GetFileName(f).EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
        return Directory.GetDirectories(folder).Length > 0;
    }

    private static int Bring(string from, string to)
    {
        int n = 0;
        foreach (var f in Directory.GetFiles(from))
        {
            string name = Path.GetFileName(f);
            if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;   // old logs stay behind
            // With overwrite false, an existing target throws. Run's catch then logs a warning,
            // and the files already copied stay where they are.
            File.Copy(f, Path.Combine(to, name), false);
            n++;
        }
        foreach (var d in Directory.GetDirectories(from))
        {
            string name = Path.GetFileName(d);
            string into = Path.Combine(to, name);
            Directory.CreateDirectory(into);
            // Each subfolder is copied one level deep: only the files directly inside it.
            foreach (var f in Directory.GetFiles(d)) { File.Copy(f, Path.Combine(into, Path.GetFileName(f)), false); n++; }
        }
        return n;
    }
}
