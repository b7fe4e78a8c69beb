using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The player's messages: announcements and personal messages from
/// the market, kept in one list saved to messages.json. Every message is
/// read out through the spoken menus. Control Shift M opens the box. New
/// arrivals are announced once the game is quiet. A post is signed off with
/// the market when it is heard.</summary>
public class MessageBox : MonoBehaviour
{
    /// <summary>Kept in the persistent data folder.</summary>
    private const string FileName = "messages.json";

    /// <summary>Every eight minutes the market is asked for new messages.</summary>
    private const float RefreshSeconds = 480f;

    /// <summary>How long to wait after a refresh turns something up before
    /// calling it out.</summary>
    private const float SettleSeconds = 1.5f;

    private static MessageBox instance;

    private readonly List<MarketClient.Message> box = new List<MarketClient.Message>();
    private bool loaded;
    private bool announcing;
    private float nextRefresh;
    private AudioSource sounds;

    private static string Path
    {
        get { return System.IO.Path.Combine(Application.persistentDataPath, FileName); }
    }

    /// <summary>How many messages are waiting. Reads storage once per boot.</summary>
    public static int Count
    {
        get
        {
            if (instance == null)
            {
                // Without an instance there is no box, so nothing counts as waiting.
                return 0;
            }
            instance.Load();
            return instance.box.Count;
        }
    }

    /// <summary>Creates the listener when the game starts.</summary>
    [RuntimeInitializeOnLoadMethod]
    private static void Create()
    {
        // The instance is made once, even if this method runs again.
        if (instance != null)
        {
            return;
        }
        GameObject host = new GameObject("MessageBox");
        // Survives scene loads, so the one instance and its timer last for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(host);
        instance = host.AddComponent<MessageBox>();
        // Not silenced while the game is paused, so a message arriving then
        // is still heard.
        instance.sounds = host.AddComponent<AudioSource>();
        instance.sounds.playOnAwake = false;
        // Fully 2D, so the chime's volume does not depend on where the listener is.
        instance.sounds.spatialBlend = 0;
        instance.sounds.ignoreListenerPause = true;
    }

    private void Update()
    {
        // Control Shift M, or the gamepad's message box button.
        if (((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
             && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
             && Input.GetKeyDown(KeyCode.M))
            || Gamepad.MessageBoxDown)
        {
            if (!GameplayInput.Blocked)
            {
                Open();
                // Only an unblocked open skips the refresh check. While input is blocked, the
                // shortcut falls through to the timer.
                return;
            }
        }
        if (Time.time < nextRefresh)
        {
            return;
        }
        // The next time is set before the request goes out, so the reply can take longer than a
        // frame without a second request starting. nextRefresh starts at 0, so the first frame
        // asks at once.
        nextRefresh = Time.time + RefreshSeconds;
        Refresh(null);
    }

    /// <summary>Offers the list of waiting messages. When the box is empty,
    /// says so and looks for new messages.</summary>
    public static void Open()
    {
        if (instance == null)
        {
            return;
        }
        instance.Load();
        // An empty box still asks the market. Anything found is announced later rather than listed
        // here.
        if (instance.box.Count == 0)
        {
            SapiSpeech.Speak(Taal.Tekst("Your message box is empty."));
            instance.Refresh(null);
            return;
        }
        instance.Show();
    }

    /// <summary>Looks for new messages without opening the list.</summary>
    /// <param name="done">Called with how many arrived, or -1 if the
    /// market could not be reached.</param>
    public static void Fetch(Action<int> done = null)
    {
        if (instance == null)
        {
            if (done != null) { done(-1); }
            return;
        }
        instance.Refresh(done);
    }

    /// <summary>The pause menu's Messages entry: the list with an entry to
    /// check for new messages and one to go back to the pause menu.</summary>
    /// <param name="onClose">Called when the player leaves the list.</param>
    public static void OpenFull(Action onClose)
    {
        if (instance == null)
        {
            if (onClose != null) { onClose(); }
            return;
        }
        instance.Load();
        instance.ShowFull(onClose, null);
    }

    /// <summary>Rebuilds the list after every change, so only one of it is
    /// ever open.</summary>
    private void ShowFull(Action onClose, string spokenBefore)
    {
        List<string> labels = new List<string>();
        foreach (MarketClient.Message message in box)
        {
            labels.Add(message.Spoken());
        }
        labels.Add(Taal.Tekst("Check for new messages"));
        labels.Add(Taal.Tekst("Back to the pause menu"));

        // What was just heard is said first, as part of this screen's own
        // announcement.
        string state = box.Count == 0 ? Taal.Tekst("Your message box is empty")
                       : box.Count == 1 ? Taal.Tekst("One message")
                       : Taal.Tekst("{0} messages", box.Count);
        if (!string.IsNullOrEmpty(spokenBefore))
        {
            state = spokenBefore + " " + state + ".";
        }

        AccessibleMenu.Open(state, labels, delegate(int index) {
                // Labels are the messages first, then "Check for new messages", then "Back". So
                // the last two indexes are the two fixed entries.
                if (index == labels.Count - 1)
                {
                    if (onClose != null) { onClose(); }
                    return;
                }
                if (index == labels.Count - 2)
                {
                    Refresh(delegate(int count) {
                            string said;
                            if (count < 0)
                            {
                                said = Taal.Tekst("The market could not be reached.");
                            }
                            else if (count == 1) { said = Taal.Tekst("One new message."); }
                            else if (count == 0) { said = Taal.Tekst("Nothing new."); }
                            else { said = Taal.Tekst("{0} new messages.", count); }
                            // The result is spoken ahead of the new count, for example "Nothing
                            // new. 3 messages."
                            ShowFull(onClose, said);
                        });
                    return;
                }
                // Any index past the messages that is not one of the fixed entries just redraws
                // the list.
                if (index >= box.Count)
                {
                    ShowFull(onClose, null);
                    return;
                }
                // Heard, then back into the rest of the list.
                MarketClient.Message heard = Take(index, null);
                ShowFull(onClose, heard.Spoken());
            }, delegate() {
                // Cancelling leaves the list the same way the Back entry does.
                if (onClose != null) { onClose(); }
            }, 1, 0, true);
    }

    /// <summary>Takes a message out of the list and signs it off with the
    /// market if it is a post. Returns null when the index names no message.</summary>
    private MarketClient.Message Take(int index, Action<MarketClient.Result> reported = null)
    {
        if (index < 0 || index >= box.Count)
        {
            // With no message at that index, the caller still gets one failed result with nothing
            // to speak.
            if (reported != null) { reported(new MarketClient.Result { Ok = false, Spoken = "" }); }
            return null;
        }
        MarketClient.Message heard = box[index];
        box.RemoveAt(index);
        // Removed on disk too before the request is sent.
        Save();
        if (heard.IsPost)
        {
            MarketClient.MessagesHeard(new int[] { heard.id }, reported);
        }
        else if (reported != null)
        {
            // A message that is not a post is still removed and saved, but is reported as not
            // signed off.
            reported(new MarketClient.Result { Ok = false,
                     Spoken = Taal.Tekst("Nothing was signed off, because this did not count as post.") });
        }
        return heard;
    }

    /// <summary>Names the contents and reads out the chosen message.</summary>
    private void Show()
    {
        List<string> labels = new List<string>();
        foreach (MarketClient.Message message in box)
        {
            labels.Add(message.Spoken());
        }
        labels.Add(Taal.Tekst("Close"));

        AccessibleMenu.Open(
            box.Count == 1 ? Taal.Tekst("One message") : Taal.Tekst("{0} messages", box.Count),
            labels,
            delegate(int index) {
                // The only label past the messages here is Close.
                if (index >= box.Count)
                {
                    SapiSpeech.Speak(Taal.Tekst("Your messages are still there."));
                    return;
                }
                // Take runs before box.Count is read for the second half, so the count is already
                // one lower. With 3 waiting, choosing one says its text and then "2 messages
                // left."
                SapiSpeech.Speak(Take(index, null).Spoken() + " "
                                 + (box.Count == 0
                                        ? Taal.Tekst("That was the last one.")
                                        : box.Count == 1
                                              ? Taal.Tekst("One message left.")
                                              : Taal.Tekst("{0} messages left.", box.Count)));
            },
            delegate() {
                SapiSpeech.Speak(Taal.Tekst("Your messages are still there."));
            }, 1, 0, true);
    }

    /// <summary>Asks the market for announcements and for the player's own
    /// messages, files what is new into the box, and calls once with the
    /// count (-1 if the market could not be reached).</summary>
    private void Refresh(Action<int> done)
    {
        MarketClient.Announcements(delegate(MarketClient.MessagesResult fromEveryone) {
                // Starts from the announcements result and turns true only when the personal call
                // succeeds with a list. So done gets -1 only when both fall short.
                bool reached = fromEveryone.Ok;
                int arrived = 0;
                // Load before merging, because Merge only refuses ids already in memory. If the
                // file were read after this, its contents would be added on top of the new
                // messages and could repeat them.
                Load();
                if (fromEveryone.Ok && fromEveryone.Messages != null)
                {
                    arrived += Merge(fromEveryone.Messages);
                }
                // The personal messages are asked for only after the announcements answer. Both
                // batches add to one count, so the player hears one notice for them together.
                MarketClient.Messages(delegate(MarketClient.MessagesResult mine) {
                        if (mine.Ok && mine.Messages != null)
                        {
                            reached = true;
                            arrived += Merge(mine.Messages);
                        }
                        // The file is written only when something new came in.
                        if (arrived > 0)
                        {
                            Save();
                            Announce(arrived);
                        }
                        if (done != null)
                        {
                            done(reached ? arrived : -1);
                        }
                    });
            });
    }

    /// <summary>Adds what has not been seen before, and says how many were —
    /// distinguishing a message by where it came from as well as its id,
    /// because an announcement and a personal message can both have the
    /// same id.</summary>
    private int Merge(MarketClient.Message[] fresh)
    {
        HashSet<string> seen = new HashSet<string>();
        foreach (MarketClient.Message message in box)
        {
            seen.Add(Key(message));
        }
        int added = 0;
        foreach (MarketClient.Message message in fresh)
        {
            if (message != null && !seen.Contains(Key(message)))
            {
                box.Add(message);
                // Added to the set as well, so a repeat within the same batch is also refused.
                seen.Add(Key(message));
                added++;
            }
        }
        return added;
    }

    private static string Key(MarketClient.Message message)
    {
        // Source and id together, so "announcement#7" and "local#7" are different messages.
        return message.source + "#" + message.id;
    }

    /// <summary>Tells the reader a message is waiting, without making them ask.</summary>
    private void Announce(int arrived)
    {
        // While the game is in the background the chime sounds at once.
        if (!WindowFocus.HasFocus)
        {
            PlayArrival();
        }
        // Only one announcement waits at a time. Messages that arrive while it waits start no new
        // one and are not added to the number it will speak.
        if (!announcing)
        {
            StartCoroutine(AnnounceWhenItIsQuiet(arrived));
        }
    }

    /// <summary>The arrival chime, played at the ambience volume when the
    /// message sound is switched on.</summary>
    private void PlayArrival()
    {
        if (!AudioSettings.MessageSound || sounds == null)
        {
            return;
        }
        // Loaded each time the chime plays. A missing clip only logs and stays silent.
        AudioClip clip = Resources.Load<AudioClip>("Ui/message_arrived");
        if (clip == null)
        {
            UnityEngine.Debug.Log("No 'message_arrived' in Resources/Ui -- the post arrives quietly.");
            return;
        }
        // The ambience volume scales this one chime, not the source.
        sounds.PlayOneShot(clip, AudioSettings.AmbientVolume);
    }

    private IEnumerator AnnounceWhenItIsQuiet(int arrived)
    {
        announcing = true;

        // Already chimed in Announce when the game was in the background.
        bool chimed = !WindowFocus.HasFocus;

        // Gives the rest of a batch a moment to land before it is counted.
        yield return new WaitForSeconds(SettleSeconds);

        // Waits until the window has focus and nothing else is going on.
        while (!WindowFocus.HasFocus
               || BattleScreen.InBattle || DialogueGate.IsSpeaking || AccessibleMenu.IsOpen
               || ScreenOverlay.IsOpen || NameEntry.IsOpen
               || GameplayInput.CutscenePlaying || GameplayInput.GuidePlaying)
        {
            // Checked again every frame until all the conditions clear.
            yield return null;
        }

        if (!chimed)
        {
            PlayArrival();
        }
        SapiSpeech.Speak(arrived == 1
            ? Taal.Tekst("There is a message waiting for you. Press Control Shift M to hear it.")
            : Taal.Tekst("There are {0} messages waiting for you. Press Control Shift M to hear them.", arrived));
        announcing = false;
    }

    /// <summary>Reads the file once per boot. A missing file is simply an
    /// empty box; a corrupt one is logged and also started empty.</summary>
    private void Load()
    {
        if (loaded)
        {
            return;
        }
        // Set before the read, so a missing or corrupt file is not tried again on every access.
        // Only Forget clears it.
        loaded = true;
        try
        {
            if (!File.Exists(Path))
            {
                return;
            }
            Book book = JsonUtility.FromJson<Book>(File.ReadAllText(Path));
            if (book == null || book.messages == null)
            {
                return;
            }
            foreach (MarketClient.Message message in book.messages)
            {
                if (message != null)
                {
                    box.Add(message);
                }
            }
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("Could not read messages.json: " + error.Message + " -- starting with an empty message box.");
        }
    }

    private void Save()
    {
        try
        {
            // The whole list is rewritten on every save.
            File.WriteAllText(Path, JsonUtility.ToJson(new Book { messages = box.ToArray() }));
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("Could not write messages.json: " + error.Message);
        }
    }

    /// <summary>
    /// Drops a bank message into the box as though the market had delivered
    /// it, with the next free local id. Nothing is announced.</summary>
    /// <param name="body">The message text.</param>
    public static void PutLocal(string body, int credits)
    {
        if (instance == null || string.IsNullOrEmpty(body))
        {
            return;
        }
        instance.Load();
        // One past the highest local id in the box. With local ids 1 and 4 present, the new letter
        // gets 5. Gaps are not reused.
        int id = 1;
        foreach (MarketClient.Message message in instance.box)
        {
            if (message.source == "local" && message.id >= id)
            {
                id = message.id + 1;
            }
        }
        MarketClient.Message letter = new MarketClient.Message { id = id, kind = "bank",
                                          credits = credits, body = body, source = "local" };
        // Goes through Merge like a delivered message, and is saved only if it was added.
        if (instance.Merge(new MarketClient.Message[] { letter }) > 0)
        {
            instance.Save();
        }
    }

    /// <summary>Drops a message into the box exactly as the market would
    /// deliver one — the same Merge, so a duplicate is refused — but
    /// nothing is announced. For tests that need a known message without a
    /// live server behind it.</summary>
    public static void PutForTesting(MarketClient.Message message)
    {
        if (instance == null || message == null)
        {
            return;
        }
        instance.Load();
        if (instance.Merge(new MarketClient.Message[] { message }) > 0)
        {
            instance.Save();
        }
    }

    /// <summary>Hears the message at an index without opening the prompt.
    /// Null means the index names no message in this box.
    /// <paramref name="reported"/> receives the market's result.</summary>
    public static MarketClient.Message HearForTesting(int index,
                                                      Action<MarketClient.Result> reported = null)
    {
        if (instance == null)
        {
            if (reported != null) { reported(new MarketClient.Result { Ok = false, Spoken = "" }); }
            return null;
        }
        instance.Load();
        return instance.Take(index, reported);
    }

    /// <summary>Whether the sound source the arrival chime is played through
    /// still ignores the pause.</summary>
    public static bool SoundIgnoresMenuPause
    {
        get
        {
            return instance != null && instance.sounds != null
                   && instance.sounds.ignoreListenerPause;
        }
    }

    /// <summary>How many of the box's messages are announcements. Reads
    /// storage once per boot, like the count above.</summary>
    public static int WaitingAnnouncements
    {
        get
        {
            if (instance == null)
            {
                return 0;
            }
            instance.Load();
            int n = 0;
            foreach (MarketClient.Message message in instance.box)
            {
                if (message != null && message.source == "announcement")
                {
                    n++;
                }
            }
            return n;
        }
    }

    /// <summary>Drops every message with a negative id, the mark test
    /// messages carry.</summary>
    public static void ForgetTestMessages()
    {
        if (instance == null)
        {
            return;
        }
        instance.Load();
        int before = instance.box.Count;
        instance.box.RemoveAll(delegate(MarketClient.Message message) {
                // Null entries are dropped along with the negative ids.
                return message == null || message.id < 0;
            });
        // Written back only when something was removed.
        if (instance.box.Count != before)
        {
            instance.Save();
        }
    }

    /// <summary>Empties the box in memory; the next access reads the file
    /// again.</summary>
    public static void Forget()
    {
        if (instance == null)
        {
            return;
        }
        instance.loaded = false;
        // Nothing is saved here, so the file keeps its contents and the next Load brings them
        // back.
        instance.box.Clear();
    }

    /// <summary>The messages currently waiting.</summary>
    public static IReadOnlyList<MarketClient.Message> Waiting
    {
        get
        {
            if (instance == null)
            {
                // A fresh empty list each call, so a caller cannot add to anything shared.
                return new List<MarketClient.Message>();
            }
            instance.Load();
            // This is the live list, not a copy. Take, Merge and Forget change what a holder of it
            // sees.
            return instance.box;
        }
    }

    /// <summary>
    /// JsonUtility cannot write a bare array at the top level, so the list is wrapped in an object.
    /// </summary>
    [Serializable]
    private class Book
    {
        public MarketClient.Message[] messages;
    }
}
