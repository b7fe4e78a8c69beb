/*
 * Checks a remote version file for a newer build and, if there is one, offers it through an
 * accessible menu with speech. Each entry point starts a coroutine on a new host object. Look
 * parses the JSON into Manifest and compares versions with GameVersion.IsNewer, and a newer
 * version goes to Offer. A yes there runs Fetch, which streams the installer to disk, lets Sound
 * check its size and optional SHA-256, and hands it to Install to start before the game quits. The
 * static busy and askedThisSession flags are shared by these coroutines. Report and
 * FetchAndCheckOnly follow the same path but only log, and never run the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Looks on the game's website for a newer Pulsebound, and if there is one,
/// offers it rather than deciding.
///
/// The quiet check runs once a session, in the background, with nothing on
/// screen. It says nothing when there is no update or when it could not find
/// out, so a player with no internet never notices it. A refusal costs nothing.
///
/// A downloaded installer is only run if its size is sensible and its SHA-256
/// matches what the version file says, when the file gives one. The hash
/// comes from the same website as the installer, so this guards against a
/// corrupt download rather than a compromised one.
/// </summary>
public static class UpdateCheck
{
    [Serializable]
    public class Manifest
    {
        /// <summary>
        /// Field names equal the JSON keys, because JsonUtility maps by field name; a key missing
        /// from the file leaves its field null.
        /// </summary>
        public string latest_version;
        public string download_url;
        public string sha256;
        public string changelog;
        public string release_date;
    }

    public const string ManifestUrl = "https://www.updates.example/api/pulsebound_version.json";

    /// <summary>
    /// What actually gets asked. DevStart.UpdateUrl overrides it for a run, so
    /// a test can point at a file of its own. It is resolved at the point of use.
    /// </summary>
    private static string Where => string.IsNullOrEmpty(DevStart.UpdateUrl) ? ManifestUrl : DevStart.UpdateUrl;

    /// <summary>
    /// The uninstall registry key of our own installer.
    /// </summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7A3B9C41-5E28-4D6F-9B14-2C8E7F0A6D35}_is1";

    /// <summary>A menu screen waiting on a server that never answers is the
    /// thing to avoid.</summary>
    private const int TimeoutSeconds = 8;

    /// <summary>An installer is megabytes. Anything under this is an error
    /// page or a redirect that came down in place of the file.</summary>
    private const long SmallestSensibleInstaller = 5L * 1024 * 1024;

    /// <summary>One offer per session, so coming back to the menu does not
    /// ask again.</summary>
    private static bool askedThisSession;
    /// <summary>
    /// True while a version request or a download is in flight; Look clears it as soon as its
    /// request returns, and Fetch sets it again for the whole download.
    /// </summary>
    private static bool busy;

    // Picked by language: clips/nl/ or clips/en/.
    private const string OfferClip = "update_available";

    /// <summary>
    /// Asks once per session, in the background. Whatever happens -- no
    /// internet, a server down, a refusal -- the game carries on unchanged.
    /// </summary>
    public static void CheckQuietly(Action afterwards = null)
    {
        // A session that has already been offered an update, or a check still running, makes this
        // a no-op, and afterwards is then never invoked.
        if (askedThisSession || busy) return;
        // With announceWhenCurrent false, nothing is said unless a newer version turns up.
        Runner().StartCoroutine(Look(announceWhenCurrent: false, done: afterwards));
    }

    /// <summary>
    /// The last thing the check said aloud.
    /// </summary>
    public static string LastSaid { get; private set; }

    private static void Say(string what)
    {
        // Recorded ahead of the speech call so other code can read back the last announcement;
        // text sent straight to SapiSpeech.Speak elsewhere in this class does not update it.
        LastSaid = what;
        SapiSpeech.Speak(what);
    }

    /// <summary>
    /// The menu item: the check, and an answer either way, then done.
    /// </summary>
    public static void CheckAndSay(Action done)
    {
        // Unlike CheckQuietly, a busy check still answers aloud and completes done, so the menu
        // item never waits on a check it did not start.
        if (busy)
        {
            Say(Taal.Tekst("Already looking."));
            done?.Invoke();
            return;
        }
        // askedThisSession is not consulted here, so the menu item can look again after a refused
        // offer; announceWhenCurrent true makes an unreachable server and an up-to-date build both
        // spoken.
        Runner().StartCoroutine(Look(announceWhenCurrent: true, done: done));
    }

    /// <summary>
    /// Logs what the version file offers, without asking and without
    /// downloading.
    /// </summary>
    public static void SayWhatIsThere(Action done)
    {
        // Runs Report on its own host; busy is neither checked nor set, so it can run beside a
        // quiet check.
        Runner().StartCoroutine(Report(done));
    }

    private static IEnumerator Report(Action done)
    {
        Manifest manifest = null;
        string trouble = null;

        using (UnityWebRequest request = UnityWebRequest.Get(Where))
        {
            request.timeout = TimeoutSeconds;
            // The coroutine resumes when the request completes or TimeoutSeconds have passed.
            yield return request.SendWebRequest();
            // A failed result keeps manifest null and records the error text for the log line
            // below.
            if (request.result != UnityWebRequest.Result.Success) trouble = request.error;
            else manifest = JsonUtility.FromJson<Manifest>(request.downloadHandler.text);
        }

        // The file that was asked, and what it answered.
        Debug.Log($"DevUpdate looked at: {Where}");
        Debug.Log($"DevUpdate this build: {GameVersion.Current}");

        if (manifest == null || string.IsNullOrEmpty(manifest.latest_version))
        {
            // A failed request appends its error in brackets; a readable file that lacks
            // latest_version has no trouble and ends in a plain full stop.
            Debug.Log($"DevUpdate result: no usable version file{(trouble == null ? "." : " (" + trouble + ")")}");
            done?.Invoke();
            yield break;
        }

        Debug.Log($"DevUpdate offered: {manifest.latest_version} from {manifest.download_url}");
        Debug.Log($"DevUpdate sha256: {(string.IsNullOrEmpty(manifest.sha256) ? "(none given)" : manifest.sha256)}");
        // Logs the same IsNewer comparison that Look uses to decide whether an offer is made.
        Debug.Log($"DevUpdate newer than this build: {GameVersion.IsNewer(manifest.latest_version, GameVersion.Current)}");
        Debug.Log($"DevUpdate changelog: {manifest.changelog}");
        done?.Invoke();
    }

    /// <summary>
    /// Each call creates a new GameObject kept across scene loads, so the coroutine outlives the
    /// current scene; the added LicenseActivationRunner component is returned as the MonoBehaviour
    /// the caller starts its coroutine on.
    /// </summary>
    private static MonoBehaviour Runner()
    {
        GameObject go = new GameObject("UpdateCheck");
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<LicenseActivationRunner>();
    }

    private static IEnumerator Look(bool announceWhenCurrent, Action done = null)
    {
        // Set before the request so a CheckQuietly or CheckAndSay during the wait sees the check
        // as running.
        busy = true;
        Manifest manifest = null;
        string trouble = null;

        using (UnityWebRequest request = UnityWebRequest.Get(Where))
        {
            request.timeout = TimeoutSeconds;
            yield return request.SendWebRequest();
            // No network, no file, a server being down: all of them end up
            // below, and only the menu item says anything about it.
            if (request.result != UnityWebRequest.Result.Success)
            {
                trouble = request.error;
            }
            else
            {
                // A malformed body throws out of JsonUtility; catching it turns bad JSON into the
                // same quiet failure as no network.
                try
                {
                    manifest = JsonUtility.FromJson<Manifest>(request.downloadHandler.text);
                }
                catch (Exception e)
                {
                    trouble = e.Message;
                }
            }
        }
        // Cleared before the outcome is decided, so while the offer menu is up busy is false until
        // a yes starts Fetch.
        busy = false;

        // A body that parses but lacks latest_version, such as an empty JSON object, is treated
        // like an unreachable server.
        if (manifest == null || string.IsNullOrEmpty(manifest.latest_version))
        {
            UnityEngine.Debug.Log($"UpdateCheck: could not read the version file{(trouble == null ? "." : ": " + trouble)}");
            if (announceWhenCurrent) Say(Taal.Tekst("I could not reach the website to look for updates. Nothing is wrong with your game; try again later."));
            done?.Invoke();
            yield break;
        }

        // An equal or older remote version ends here; only the menu item says which version is
        // installed.
        if (!GameVersion.IsNewer(manifest.latest_version, GameVersion.Current))
        {
            UnityEngine.Debug.Log($"UpdateCheck: {GameVersion.Current} is current (latest is {manifest.latest_version}).");
            if (announceWhenCurrent) Say(Taal.Tekst("You have the newest version: {0}.", GameVersion.Current));
            done?.Invoke();
            yield break;
        }

        // Marked only once a newer version is actually offered, so a failed or up-to-date check
        // lets the next CheckQuietly try again.
        askedThisSession = true;
        // Cleared so LastSaid cannot still hold the answer of an earlier check while the offer is
        // on screen.
        LastSaid = null;
        Offer(manifest, done);
    }

    /// <summary>
    /// Offers the newer installer. A menu rather than "press Y now": it comes up
    /// whenever something has arrived. Once the menu is open it interrupts
    /// nothing.
    /// </summary>
    private static void Offer(Manifest manifest, Action done)
    {
        // The question is a voice clip. Without one, its words go in front of
        // the menu text. The first choice downloads, the second leaves it.
        List<string> options = new List<string>
        {
            Taal.Tekst("Yes, download and install Pulsebound {0} now", manifest.latest_version),
            Taal.Tekst("No, not now"),
        };

        // Example: latest 1.4, current 1.3 and changelog 'Fixes.' give '... 1.4 is available. You
        // have 1.3. Fixes. Installing takes ...'; an empty changelog inserts nothing, so no double
        // space appears.
        string fallback = Taal.Tekst("Pulsebound {0} is available. You have {1}. {2}Installing takes a couple of minutes and your saves, your Whisps and your licence are not touched by it.",
            manifest.latest_version,
            GameVersion.Current,
            string.IsNullOrEmpty(manifest.changelog) ? "" : manifest.changelog + " ");

        string transcript;
        // Kies returns the language-specific clip named by OfferClip, or null when there is none;
        // the transcript comes back through the out parameter.
        AudioClip asked = SceneDialogue.Kies(
            OfferClip,
            map: "Dialogue",
            // Left in the source language.
            regel: "There currently is an update awaiting your attention. Press enter to download it, or escape to skip it for now.",
            out transcript);
        // The clip is started and the menu opens straight after it, without waiting for the clip
        // to finish.
        if (asked != null) OneShotAudio.PlayFlat(asked, 1f, OneShotAudio.AudioCategory.Dialogue);

        // With a clip, the menu text is only the fallback; without one, the question line is
        // prepended in the player's language so the question still reaches the player. The last
        // argument is true only when no clip played.
        AccessibleMenu.Open(
            asked != null ? fallback : Taal.Tekst("There currently is an update awaiting your attention. Press enter to download it, or escape to skip it for now.") + " " + fallback,
            options,
            index =>
            {
                // Any choice but the first leaves the update alone and calls done, so done runs
                // once on this path.
                if (index != 0) { Say(Taal.Tekst("Left as it is. You can update later from the settings.")); done?.Invoke(); return; }
                // Fetch runs on a new host and owns done from here; it calls it on every ending
                // except a started installer, after which the game quits.
                Runner().StartCoroutine(Fetch(manifest, done, installAfterwards: true));
            },
            () => { Say(Taal.Tekst("Left as it is.")); done?.Invoke(); },
            1, 0, asked == null);

        // When the clip has ended and the same menu is still open, the text
        // is read out as well.
        if (asked != null)
            Runner().StartCoroutine(SayAfterClip(asked.length + 0.3f, fallback, AccessibleMenu.OpenCount));
    }

    /// <summary>
    /// opened is the OpenCount captured when the offer menu opened; the text is spoken only if that
    /// same menu is still the open one after the wait, so a menu already answered or replaced stays
    /// quiet. Example: a 4.2 s clip means a 4.5 s wait.
    /// </summary>
    private static IEnumerator SayAfterClip(float seconds, string what, int opened)
    {
        yield return Herhaling.WachtOpOpname(seconds, false);
        if (AccessibleMenu.IsOpen && AccessibleMenu.OpenCount == opened) SapiSpeech.Speak(what);
    }

    /// <summary>
    /// The machine half of the test: find the file, fetch it, decide whether
    /// what came down is what the site promised, and then stop -- without
    /// installing.
    /// </summary>
    public static void FetchAndCheckOnly(Action done)
    {
        // Like Report, it neither checks nor sets the session flags before its request.
        Runner().StartCoroutine(CheckOnly(done));
    }

    private static IEnumerator CheckOnly(Action done)
    {
        Manifest manifest = null;
        using (UnityWebRequest request = UnityWebRequest.Get(Where))
        {
            request.timeout = TimeoutSeconds;
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
                manifest = JsonUtility.FromJson<Manifest>(request.downloadHandler.text);
        }
        // Only download_url is required, since no version comparison is made; a failed request or
        // a missing URL ends here.
        if (manifest == null || string.IsNullOrEmpty(manifest.download_url))
        {
            Debug.Log("DevUpdate download: no usable version file.");
            done?.Invoke();
            yield break;
        }
        // Fetch is yielded inline, so this coroutine finishes only after the download has been
        // checked; installAfterwards false means the file is deleted and never run.
        yield return Fetch(manifest, done, installAfterwards: false);
    }

    /// <summary>
    /// Downloads what the website offers into the Downloads folder and checks
    /// it is what the website said it would be. Then it either installs it or,
    /// for the check only, reports and throws the file away.
    /// </summary>
    private static IEnumerator Fetch(Manifest manifest, Action done, bool installAfterwards)
    {
        // busy stays set for the whole download, so the menu item answers 'Already looking.'
        // meanwhile.
        busy = true;
        string folder = DownloadsFolder();
        // The version string is the only varying part of the name, so the same version always
        // lands on the same path.
        string file = Path.Combine(folder, "Pulsebound_Setup_" + manifest.latest_version + ".exe");

        SapiSpeech.Speak(Taal.Tekst("Downloading. This takes a minute or two, and I will say how far along it is."));

        using (UnityWebRequest request = UnityWebRequest.Get(manifest.download_url))
        {
            // Streaming straight to disk keeps the installer out of memory; removeFileOnAbort
            // drops a partial file if the request is aborted.
            request.downloadHandler = new DownloadHandlerFile(file) { removeFileOnAbort = true };
            // Zero disables the UnityWebRequest timeout, so a long multi-megabyte download is not
            // cut off the way the 8-second version request would be.
            request.timeout = 0;
            UnityWebRequestAsyncOperation running = request.SendWebRequest();
            int lastSaid = 0;
            // Polled once a frame instead of yielding the operation, so progress can be announced
            // while it runs.
            while (!running.isDone)
            {
                // Rounds down to a quarter: progress 0.62 gives 62, integer division by 25 gives
                // 2, and times 25 gives 50.
                int percent = Mathf.FloorToInt(request.downloadProgress * 100f) / 25 * 25;
                // Speaks each of 25, 50 and 75 at most once as it is passed; 0 and 100 are never
                // spoken, and a jump from 20 to 80 per cent says only 75.
                if (percent > lastSaid && percent > 0 && percent < 100)
                {
                    lastSaid = percent;
                    SapiSpeech.Speak(Taal.Tekst("{0} percent.", percent));
                }
                yield return null;
            }
            // Cleared before the result is examined, so every exit below leaves busy false.
            busy = false;

            // Remove runs even though removeFileOnAbort is set, so a failed download tries to
            // leave no file behind whatever state it ended in.
            if (request.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.LogWarning($"UpdateCheck: download failed: {request.error}");
                SapiSpeech.Speak(Taal.Tekst("The download did not finish. Nothing has changed, and you can try again from the settings."));
                Remove(file);
                done?.Invoke();
                yield break;
            }
        }

        // Decided before the branch, so the check-only run reports exactly what the install path
        // would decide.
        bool sound = Sound(file, manifest, out string why);

        // The check-only path logs size and verdict and always deletes the file, so it never
        // reaches Install.
        if (!installAfterwards)
        {
            UnityEngine.Debug.Log($"DevUpdate download: {new FileInfo(file).Length} bytes");
            UnityEngine.Debug.Log($"DevUpdate integrity: {(sound ? "in order" : "REFUSED -- " + why)}");
            Remove(file);
            done?.Invoke();
            yield break;
        }

        if (!sound)
        {
            UnityEngine.Debug.LogWarning($"UpdateCheck: {why}");
            // The spoken reason is picked by matching the prefix of the why text built in Sound,
            // so that wording in Sound decides which message is spoken.
            SapiSpeech.Speak(why.StartsWith("the download is only")
                ? Taal.Tekst("Almost nothing came down, so that was not the installer. I have thrown it away and nothing has changed. The download link on the website is not pointing at a file.")
                : Taal.Tekst("What came down does not match what the website promised, so I have thrown it away rather than run it. Nothing has changed. The installer and the version file on the website do not belong to each other."));
            Remove(file);
            done?.Invoke();
            yield break;
        }
        Install(file, done);
    }

    /// <summary>
    /// Whether what is on disk looks like the installer it is supposed to be.
    /// The length check catches a page or a redirect; the hash catches
    /// everything length does not.
    /// </summary>
    private static bool Sound(string file, Manifest manifest, out string why)
    {
        // why stays empty whenever the file is accepted.
        why = "";
        FileInfo info = new FileInfo(file);
        // SmallestSensibleInstaller is 5 × 1024 × 1024 = 5,242,880 bytes; a 2,000-byte error page
        // fails here with why 'the download is only 2000 bytes'.
        if (!info.Exists || info.Length < SmallestSensibleInstaller)
        {
            why = "the download is only " + (info.Exists ? info.Length.ToString() : "0") + " bytes";
            return false;
        }
        // Without a published hash, the size check alone decides.
        if (string.IsNullOrEmpty(manifest.sha256))
        {
            UnityEngine.Debug.Log("UpdateCheck: the version file carries no sha256, so only the size was checked.");
            return true;
        }
        // Only files of at least 5 MiB reach this, and the whole file is hashed from disk.
        string got = Sha256(file);
        // The expected value is trimmed and compared case-insensitively, so an uppercase or
        // newline-padded hash in the version file still matches the lowercase hex from Sha256.
        if (!string.Equals(got, manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            why = "the hash does not match: expected " + manifest.sha256 + ", got " + got;
            return false;
        }
        return true;
    }

    private static string Sha256(string file)
    {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
        {
            // ComputeHash reads the stream to its end; SHA-256 always yields 32 bytes.
            byte[] hash = sha.ComputeHash(stream);
            StringBuilder hex = new StringBuilder(hash.Length * 2);
            // 'x2' writes each byte as two lowercase hex digits, giving a 64-character string.
            foreach (byte b in hash) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }

    /// <summary>
    /// Runs the downloaded installer and gets out of the way of it.
    ///
    /// The mode is decided here, before the installer starts. A copy the
    /// player can write to is installed per user without asking. Any other
    /// copy is installed for everyone, with a permission prompt. A copy that
    /// is not installed is not touched at all.
    /// </summary>
    private static void Install(string file, Action done)
    {
        // A null folder means this copy is not an installed one; how names the evidence that was
        // used, or 'none'.
        string folder = InstallFolder(out string how);

        if (string.IsNullOrEmpty(folder))
        {
            SapiSpeech.Speak(Taal.Tekst("Downloaded to your Downloads folder as {0}. This copy of the game was not installed, so I have not run it. Open it yourself when you are ready.", Path.GetFileName(file)));
            UnityEngine.Debug.Log($"UpdateCheck: downloaded to {file}; not an installed copy ({how}), so not run.");
            done?.Invoke();
            return;
        }

        // The folder's writability chooses both the per-user or all-users switch and whether
        // elevation is requested.
        bool writable = FolderIsWritable(folder);
        // The installer log goes to persistentDataPath, which lies outside the folder being
        // replaced.
        string log = Path.Combine(Application.persistentDataPath, "update_install.log");
        // Built by the public InstallerArguments so other code can reproduce the exact command
        // line.
        string args = InstallerArguments(folder, writable, log);
        UnityEngine.Debug.Log($"UpdateCheck: installing over {folder} ({how}, {(writable ? "writable" : "needs permission")}): {args}");

        SapiSpeech.Speak(writable
            ? Taal.Tekst("Downloaded. Pulsebound will close now and the installer will take over. It starts the game again when it is finished.")
            : Taal.Tekst("Downloaded. Windows will ask for permission first, because the game is installed for everyone on this computer. Say yes, and Pulsebound will close and the installer will take over. It starts the game again when it is finished."));

        try
        {
            // UseShellExecute must be true for the runas verb to take effect; the working
            // directory is the download folder.
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(file),
            };

            // A per-machine install cannot be done without elevation; asking
            // for it is the only way it gets done at all. Use it on the
            // player's own copy and the prompt is for nothing, and the
            // player is right to refuse it.
            if (!writable) start.Verb = "runas";

            // Process.Start returns once the installer has been launched; it does not wait for the
            // install to finish.
            System.Diagnostics.Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // 1223 is the prompt being refused -- not a failure, a decision.
            // The game is still running and still theirs.
            UnityEngine.Debug.Log("UpdateCheck: the permission prompt was declined.");
            SapiSpeech.Speak(Taal.Tekst("You said no, so nothing has changed and the game carries on as it is. The installer is in your Downloads folder as {0} if you want to run it later.", Path.GetFileName(file)));
            done?.Invoke();
            return;
        }
        catch (Exception e)
        {
            // Any other start failure, such as a missing or blocked file, keeps the game running
            // and points the player at the download.
            UnityEngine.Debug.LogWarning($"UpdateCheck: could not start the installer: {e.Message}");
            SapiSpeech.Speak(Taal.Tekst("I could not start the installer. It is in your Downloads folder as {0}; open it yourself and the update will run.", Path.GetFileName(file)));
            done?.Invoke();
            return;
        }

        // Leave on our own terms rather than holding the install hostage:
        // the installer waits for us to let go of our files before it
        // replaces them, and it was told to start the game again once it is
        // done.
        GameSession.IsActive = false;
        // QuitShortly runs on its own host, so it keeps counting after this method returns; done
        // is not called on this path because the game is about to exit.
        Runner().StartCoroutine(QuitShortly());
    }

    /// <summary>
    /// The arguments the package script takes, named once and in one place so
    /// that checks which run the installer can build exactly the same thing.
    /// </summary>
    public static string InstallerArguments(string folder, bool writable, string logFile)
    {
        // Example: folder C:\Games\P, writable true and log L give /SILENT /SUPPRESSMSGBOXES
        // /NORESTART /CURRENTUSER /DIR="C:\Games\P" /LOG="L" /RESTARTGAME; both paths are quoted
        // so spaces in them survive.
        return "/SILENT /SUPPRESSMSGBOXES /NORESTART "
            + (writable ? "/CURRENTUSER" : "/ALLUSERS")
            + " /DIR=\"" + folder + "\" /LOG=\"" + logFile + "\" /RESTARTGAME";
    }

    /// <summary>
    /// Whether the installer can replace this copy without being asked: write
    /// into the folder and see, because that is exactly what the installer
    /// will be doing.
    /// </summary>
    public static bool FolderIsWritable(string folder)
    {
        try
        {
            // A null, empty or missing folder counts as not writable without touching the disk.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            // The GUID in 'N' format gives a 32-hex-digit name that will not clash with an
            // existing file in practice.
            string probe = Path.Combine(folder, "pulsebound_update_" + Guid.NewGuid().ToString("N") + ".tmp");
            // Creating and deleting a real file is the test itself; an access denial or any other
            // error lands in the catch and answers false.
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static IEnumerator QuitShortly()
    {
        // Realtime seconds, so a paused or slowed timeScale does not delay the quit.
        yield return new WaitForSecondsRealtime(4f);
        Application.Quit();
    }

    /// <summary>
    /// The folder of the running copy, if it is an installed one: either the
    /// folder holds the uninstaller the setup ships, or the Windows install
    /// record points at it. Otherwise null, and the downloaded file is never
    /// run.
    /// </summary>
    private static string InstallFolder(out string how)
    {
        how = "none";
        try
        {
            // Application.dataPath is the game's data folder; its parent is the folder that holds
            // the executable and, for an installed copy, the uninstaller.
            string parent = Directory.GetParent(Application.dataPath)?.FullName;
            if (string.IsNullOrEmpty(parent)) return null;

            // The Windows install record can point at a different copy than the
            // one running. Prefer the folder that actually holds an uninstaller;
            // fall back to the record only when it names this very folder.
            if (HasUninstaller(parent))
            {
                how = "uninstaller";
                return parent;
            }
            // Only consulted when no uninstaller sits beside the game.
            string recorded = RegisteredInstallLocation();
            // A record naming another folder is ignored, so a loose copy is never run over by an
            // install meant for a different location.
            if (!string.IsNullOrEmpty(recorded) && SameFolder(recorded, parent))
            {
                how = "registry";
                return parent;
            }
            return null;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"UpdateCheck: could not work out where this copy lives: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether a folder holds the uninstaller this game ships. Its name carries
    /// a number (unins000.exe), so the name is matched rather than assumed.
    /// </summary>
    public static bool HasUninstaller(string folder)
    {
        // The wildcard matches any uninstaller number, such as unins000.exe or unins001.exe; an
        // unreadable folder answers false.
        try { return Directory.Exists(folder) && Directory.GetFiles(folder, "unins*.exe").Length > 0; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Where the Windows install record says the game is, read through
    /// reg.exe. Null when there is no record.
    /// </summary>
    private static string RegisteredInstallLocation()
    {
        // A per-user install records under HKCU, a machine-wide one under
        // HKLM. Ask both before concluding there is no record.
        foreach (string hive in new[] { "HKCU", "HKLM" })
        {
            try
            {
                const string valueName = "InstallLocation";
                // Example: for HKCU the arguments are query "HKCU\<UninstallKey>" /v
                // InstallLocation, with the key path quoted as one argument.
                string arguments = $"query \"{hive}\\{UninstallKey}\" /v {valueName}";

                string output = RunAndRead("reg.exe", arguments);
                // A missing key leaves standard output empty and the next hive is tried; HKCU is
                // asked first, so a per-user record wins over a machine-wide one.
                if (string.IsNullOrEmpty(output)) continue;
                string location = ParseRegValue(output, valueName);
                if (!string.IsNullOrEmpty(location)) return location;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// The data of the named value in reg.exe output: the line that starts
    /// with the value's name, after its REG_SZ type.
    /// </summary>
    public static string ParseRegValue(string output, string valueName)
    {
        // Null or empty output yields null; so does output in which no line matches.
        if (string.IsNullOrEmpty(output)) return null;
        foreach (string rawLine in output.Split('\n'))
        {
            // Trimming removes reg.exe's leading spaces and the carriage return left by splitting
            // on '\n'.
            string line = rawLine.Trim();
            // The key header line and other values are skipped because they do not start with the
            // value name.
            if (!line.StartsWith(valueName, StringComparison.OrdinalIgnoreCase)) continue;

            int typeAt = line.IndexOf("REG_SZ", StringComparison.OrdinalIgnoreCase);
            if (typeAt < 0) continue;
            // Example: '    InstallLocation    REG_SZ    C:\Games\P\' yields 'C:\Games\P\'; a line
            // without REG_SZ is passed over, and a REG_SZ with no data gives null.
            string value = line.Substring(typeAt + "REG_SZ".Length).Trim();
            return value.Length > 0 ? value : null;
        }
        return null;
    }

    private static string RunAndRead(string exe, string arguments)
    {
        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
        start.FileName = exe;
        start.Arguments = arguments;
        // Redirecting standard output requires UseShellExecute false; CreateNoWindow keeps a
        // console from flashing up.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.CreateNoWindow = true;
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(start))
        {
            if (p == null) return null;
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child while this waits for it.
            string output = p.StandardOutput.ReadToEnd();
            // Waits at most five seconds once the output has closed; the text already read is
            // returned either way.
            p.WaitForExit(5000);
            return output;
        }
    }

    /// <summary>
    /// Path equality for "is this the copy the record points at". A trailing
    /// directory separator is trimmed away, and case is ignored, as NTFS
    /// ignores it.
    /// </summary>
    public static bool SameFolder(string a, string b)
    {
        // A null or empty path never equals anything, not even another empty one.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // GetFullPath resolves relative parts and trailing separators are trimmed, so
        // 'C:\Games\P\' and 'c:\games\p' compare equal.
        string left = Path.GetFullPath(a).TrimEnd('\\', '/');
        string right = Path.GetFullPath(b).TrimEnd('\\', '/');
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Downloads folder in the player's profile, which is where a
    /// downloaded installer belongs. If there is none, the temporary cache is
    /// used.
    /// </summary>
    private static string DownloadsFolder()
    {
        try
        {
            // Looks for a folder named Downloads inside the user profile and uses it only if it
            // exists.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) return downloads;
        }
        catch (Exception) { }
        // Also reached when reading the profile path throws.
        return Application.temporaryCachePath;
    }

    private static void Remove(string file)
    {
        try
        {
            // A missing file is a no-op; a locked one is logged below instead of thrown, so
            // cleanup never aborts the caller's flow.
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"UpdateCheck: could not clean up {file}: {e.Message}");
        }
    }
}
