using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// An accessible changelog: a list of the most recent releases.
///
/// The release notes ship inside the game as StreamingAssets/changelog.json.
///
/// The menu shows only the most recent releases, in short plain values --
/// "Version 3.2.5, 30 June 2026" -- and picking one reads that release's full
/// notes. The heading explains this, and the last item takes you back.
/// </summary>
public static class ChangelogMenu
{
    /// <summary>How many of the most recent releases the menu offers.</summary>
    private const int MostShown = 5;

    private static Release[] loaded;
    private static bool triedLoading;

    /// <summary>The release notes, newest first, or <c>null</c> when none
    /// shipped with this copy of the game.</summary>
    private static Release[] Load()
    {
        if (triedLoading)
            return loaded;
        // Set before reading so a missing or unreadable file is tried only once; every later call
        // returns the cached result, null included, without touching the disk again.
        triedLoading = true;

        try
        {
            string path = Path.Combine(Application.streamingAssetsPath, "changelog.json");
            if (!File.Exists(path))
            {
                Debug.Log("ChangelogMenu: no changelog.json in StreamingAssets.");
                return null;
            }

            ReleaseList list = JsonUtility.FromJson<ReleaseList>(File.ReadAllText(path));
            // A missing "releases" key leaves the array null rather than failing, so an empty or
            // wrongly shaped file counts as no changelog.
            if (list == null || list.releases == null || list.releases.Length == 0)
            {
                Debug.Log("ChangelogMenu: changelog.json holds no releases.");
                return null;
            }
            loaded = list.releases;
        }
        catch (Exception e)
        {
            Debug.Log("ChangelogMenu: could not read changelog.json -- " + e.Message);
            // A read or parse failure is also cached as null.
            loaded = null;
        }
        return loaded;
    }

    /// <summary>The notes of the most recent release, or <c>null</c> when
    /// none are available.</summary>
    public static string Newest
    {
        get
        {
            Release[] all = Load();
            return (all == null || all.Length == 0) ? null : all[0].notes;
        }
    }

    /// <summary>Shows the changelog. <paramref name="onClose"/> runs when the
    /// last item, Back, is chosen -- the caller shows the page it came from
    /// again there.</summary>
    public static void Open(Action onClose)
    {
        Open(onClose, null);
    }

    /// <summary>
    /// Opens the list with <paramref name="spokenBefore"/> read out first --
    /// a release's full notes -- and a way back to the list.
    ///
    /// The whole message is built in one piece and handed to the menu as its
    /// heading, so the notes are read before the list's items.
    /// </summary>
    private static void Open(Action onClose, string spokenBefore)
    {
        Release[] all = Load();
        if (all == null)
        {
            SapiSpeech.Speak(Taal.Tekst("The list of changes is not available in this copy of the game."));
            if (onClose != null) onClose();
            return;
        }

        // Caps the list at MostShown. 8 releases give 5 items, and 3 give 3.
        int count = Mathf.Min(all.Length, MostShown);

        var labels = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // With no date the comma is dropped too, leaving just "Version 3.2.5".
            string when = string.IsNullOrEmpty(all[i].date) ? "" : ", " + all[i].date;
            labels.Add(Taal.Tekst("Version {0}", all[i].version) + when);
        }
        labels.Add(Taal.Tekst("Back"));

        string overzicht = string.IsNullOrEmpty(spokenBefore)
            ? Taal.Tekst("Changelog. The last {0} updates. Choose one to hear what it changed", count)
            : Taal.Tekst("{0} Choose another version, or Back.", spokenBefore);

        AccessibleMenu.Open(
            overzicht, labels,
            index =>
            {
                // The labels hold count releases and then Back, so index count is Back. With 8
                // releases, indices 0–4 are versions and 5 is Back.
                if (index >= count)
                {
                    if (onClose != null) onClose();
                    return;
                }

                // `notes` is English and the translations are filed by the
                // English text, so it passes through the translation table first.
                string note = Taal.Tekst(all[index].notes);
                // Reopens the whole menu with this release's notes as its heading, so after the
                // notes are read the same list follows.
                Open(onClose, Taal.Tekst("Version {0}. {1}", all[index].version, note));
            },
            onClose, 1, 0, true);
    }

    /// <summary>One release as it is written in changelog.json.</summary>
    [Serializable]
    private class Release
    {
        public string version;
        public string date;
        public string notes;
    }

    /// <summary>The shape JsonUtility reads: an array cannot be the top of a
    /// JSON document for it, so it is wrapped in a named list.</summary>
    [Serializable]
    private class ReleaseList
    {
        public Release[] releases;
    }
}
