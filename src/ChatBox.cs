using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Chat with friends and with everybody in a public channel, through the
// market's server. While a session is active the server is asked every few
// seconds for lines not yet fetched. They are added to the history and,
// depending on AudioSettings.ChatMode, read aloud, only chimed, or kept
// silently. Comma and period walk through the history whatever the mode.
// Slash opens the public channel, Control+Shift+C opens the Chat menu, and
// Alt+slash switches how incoming messages are announced.
public class ChatBox : MonoBehaviour
{
	// Seconds between checks for new messages while a session is active.
	private const float PollSeconds = 20f;

	// Pause before the first announcement and after each one.
	private const float SettleSeconds = 1.5f;

	private static ChatBox instance;
	private readonly List<MarketClient.ChatLine> history = new List<MarketClient.ChatLine>();
	private readonly Queue<MarketClient.ChatLine> toAnnounce = new Queue<MarketClient.ChatLine>();
	private readonly Dictionary<int, int> lastHeard = new Dictionary<int, int>();
	private readonly HashSet<int> ignoring = new HashSet<int>();
	private int lastId;
	private int channelHeard;
	private int walkId;
	private bool started;
	private bool fetching;
	private bool announcing;
	private float nextPoll;
	private AudioSource sounds;
	private AudioClip friendChime;
	private AudioClip channelChime;
	private MarketClient.Friend[] friends = new MarketClient.Friend[0];
	private MarketClient.Friend[] ignored = new MarketClient.Friend[0];

	// Every new message is recorded; what is spoken is the Incoming messages
	// choice (AudioSettings.ChatMode): read aloud, or a soft chime alone, or
	// off entirely but still in the history. A message that arrives while the
	// choice is not read aloud is not announced later if the choice changes again.
	private const int MessageMaxLength = 300;
	private const int HistoryMax = 200;
	private const int ConversationShown = 20;


	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Create()
	{
		// The guard keeps a second load from creating a second chat object.
		if (instance != null) return;
		GameObject host = new GameObject("ChatBox");
		// The object survives scene loads, so history and polling carry over between scenes.
		DontDestroyOnLoad(host);
		instance = host.AddComponent<ChatBox>();
		instance.sounds = host.AddComponent<AudioSource>();
		instance.sounds.playOnAwake = false;
		// The two cues for incoming messages, drawn here so nothing ships as
		// a file.
		instance.friendChime = Chime("chat_friend", new[] { 659.25f, 880f }, 0.14f, 0.35f);
		instance.channelChime = Chime("chat_channel", new[] { 523.25f }, 0.22f, 0.25f);
	}

	// One short fading tone per note, with a softer octave above it.
	private static AudioClip Chime(string name, float[] notes, float noteSeconds, float loudness)
	{
		// Samples per note at 44100 Hz. For example, 0.14 seconds gives 6174 and 0.22 seconds
		// gives 9702.
		int per = Mathf.RoundToInt(44100 * noteSeconds);
		float[] all = new float[per * notes.Length];
		for (int n = 0; n < notes.Length; n++)
			for (int i = 0; i < per; i++)
			{
				float t = i / 44100f;
				// A 5 ms ramp (220.5 samples) avoids a click at the start, and the tone then
				// decays by e^-9t. At 0.14 seconds it is near 0.28.
				float env = Mathf.Exp(-t * 9f) * Mathf.Min(1f, i / 220.5f);
				// The second sine at twice the frequency is the octave, at 0.3 of the strength.
				all[n * per + i] = loudness * env * (Mathf.Sin(2f * Mathf.PI * notes[n] * t)
					+ 0.3f * Mathf.Sin(4f * Mathf.PI * notes[n] * t));
			}
		// A mono clip at the same 44100 Hz, with the length of all notes together.
		AudioClip clip = AudioClip.Create(name, all.Length, 1, 44100, false);
		clip.SetData(all, 0);
		return clip;
	}

	// The id of the last line heard from this account.
	private int Heard(int account) { int at; return lastHeard.TryGetValue(account, out at) ? at : 0; }

	/// <summary>
	/// Account 0 as the recipient means the public channel. ChatSend is called with 0 for the same
	/// reason.
	/// </summary>
	private static bool IsChannel(MarketClient.ChatLine line) { return line.to_account == 0; }

	private void MarkHeard(MarketClient.ChatLine line)
	{
		if (IsChannel(line))
		{
			channelHeard = Mathf.Max(channelHeard, line.id);
			return;
		}
		// Max keeps the mark from moving back when an older line is marked after a newer one.
		lastHeard[line.from_account] = Mathf.Max(Heard(line.from_account), line.id);
	}

	private void Update()
	{
		bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
		bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
		bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		// Shift+/ is plain / on a US layout, but on layouts where / needs
		// something else (German: Shift+7), Input.inputString still says
		// which character was typed, with the layout already applied.
		bool slash = Input.inputString.IndexOf('/') >= 0 || Input.GetKeyDown(KeyCode.KeypadDivide);
		// Alt+slash switches how incoming messages are announced.
		if (alt && !ctrl && !NameEntry.IsOpen)
		{
			if (slash || Input.GetKeyDown(KeyCode.Slash) || (shift && Input.GetKeyDown(KeyCode.Alpha7)))
			{
				NextMode();
				// Returning means the same press does nothing else in this frame.
				return;
			}
		}
		// Control+Shift+C opens the Chat menu.
		if (ctrl && shift && Input.GetKeyDown(KeyCode.C) && !GameplayInput.Blocked)
		{
			Open();
			return;
		}
		// Slash opens the public channel, unless gameplay input is blocked
		// or a screen has just closed on the same press.
		if (slash && !alt && !ctrl && !GameplayInput.Blocked && !GameplayInput.ScreenJustClosed)
		{
			OpenChannel();
			return;
		}
		// Comma and period walk through the history.
		if (!alt && !ctrl && !NameEntry.IsOpen)
		{
			// The typed character is used, so comma and period follow the keyboard layout.
			if (Input.inputString.IndexOf(',') >= 0) Walk(-1);
			else if (Input.inputString.IndexOf('.') >= 0) Walk(1);
		}
		// Polling needs a license, the online service and an active session. The keys above work
		// without them.
		if (!License.IsUnlocked || !MarketConfig.IsOnline || !GameSession.IsActive) return;
		if (Time.time < nextPoll || fetching) return;
		// The next time is set before asking, so a failed or slow reply still waits a full
		// PollSeconds, and the fetching flag keeps two requests from overlapping.
		nextPoll = Time.time + PollSeconds;
		Poll(null);
	}

	// Asks what has happened since the last line fetched, fills the history,
	// and announces a fresh batch unless this is the first ever reply (the
	// friends' latest lines would otherwise all be read out at once).
	// ------------------------------------------------------------------
	//  The history
	// ------------------------------------------------------------------

	private void Poll(System.Action<bool> done)
	{
		fetching = true;
		MarketClient.ChatFetch(lastId, delegate (MarketClient.ChatResult result)
		{
			fetching = false;
			if (!result.Ok) { if (done != null) done(false); return; }
			bool fromAFriend = false;
			bool fromTheWorld = false;
			foreach (MarketClient.ChatLine line in result.Lines)
			{
				// Lines at or below lastId were already fetched and are skipped. lastId advances
				// before the ignore check, so an ignored player's line is passed over but never
				// fetched again.
				if (line == null || line.id <= lastId) continue;
				lastId = line.id;
				if (!line.mine && ignoring.Contains(line.from_account)) continue;
				history.Add(line);
				if (line.mine) continue;
				if (!started)
				{
					// The first reply: earlier lines are history, not news,
					// and are neither chimed nor read.
					MarkHeard(line);
					continue;
				}
				if (IsChannel(line)) fromTheWorld = true; else fromAFriend = true;
				if (AudioSettings.ChatMode == AudioSettings.Chat.Speak)
					toAnnounce.Enqueue(line);
			}
			// This is set only after the whole batch, so every line of the first reply counts as
			// history. The history is then trimmed to the newest HistoryMax lines, for example 230
			// becomes 200 by dropping the 30 oldest.
			started = true;
			while (history.Count > HistoryMax) history.RemoveAt(0);
			// One chime for the batch, a friend's before the channel's,
			// unless incoming messages are off.
			if (AudioSettings.ChatMode != AudioSettings.Chat.Off && (fromAFriend || fromTheWorld))
				sounds.PlayOneShot(fromAFriend ? friendChime : channelChime,
					AudioSettings.AmbientVolume);
			// The announcing flag keeps this to a single coroutine. Lines queued while it runs are
			// still read, because its loop checks the queue again after each line.
			if (toAnnounce.Count > 0 && !announcing) StartCoroutine(AnnounceWhenItIsQuiet());
			if (done != null) done(true);
		});
	}

	// Drops everything fetched so far and fetches the history again from
	// the server, so lines from a player no longer ignored come back.
	private void Reload()
	{
		// Clearing started makes the refetched lines count as old history, so they are neither
		// chimed nor read a second time. lastHeard and channelHeard are kept, so lines heard
		// before do not return as unread.
		history.Clear(); toAnnounce.Clear(); lastId = 0; walkId = 0; started = false;
		if (!fetching) Poll(null);
	}

	// ------------------------------------------------------------------
	//  Speaking, and keeping quiet
	// ------------------------------------------------------------------

	private IEnumerator AnnounceWhenItIsQuiet()
	{
		announcing = true;
		yield return new WaitForSeconds(SettleSeconds);
		while (toAnnounce.Count > 0)
		{
			yield return new WaitUntil(() => WindowFocus.HasFocus && !BattleScreen.InBattle
				&& !DialogueGate.IsSpeaking && !AccessibleMenu.IsOpen && !ScreenOverlay.IsOpen
				&& !NameEntry.IsOpen && !GameplayInput.CutscenePlaying && !GameplayInput.GuidePlaying);
			// Reading aloud was switched off meanwhile: the waiting lines
			// are dropped, even if the choice changes back later.
			if (AudioSettings.ChatMode != AudioSettings.Chat.Speak)
			{
				// The whole queue is dropped, not paused, so switching back to read aloud
				// announces only lines that arrive after that.
				toAnnounce.Clear();
				break;
			}
			MarketClient.ChatLine line = toAnnounce.Dequeue();
			// The line is marked heard before it is spoken, so unread counts in the menus drop as
			// soon as it is announced.
			MarkHeard(line);
			SapiSpeech.Speak(IsChannel(line)
				? Taal.Tekst("In the public channel, {0}: {1}", line.from_name, line.body)
				: Taal.Tekst("Message from {0}: {1}", line.from_name, line.body));
			yield return new WaitForSeconds(SettleSeconds);
		}
		announcing = false;
	}

	// ------------------------------------------------------------------
	//  Incoming-message mode, and walking the history
	// ------------------------------------------------------------------

	private static string ModeSentence(AudioSettings.Chat mode)
	{
		switch (mode)
		{
			case AudioSettings.Chat.SoundOnly:
				return Taal.Tekst("Chat muted. You hear a sound when a message comes in, but it is not read aloud. Comma and period walk through the messages.");
			case AudioSettings.Chat.Off:
				return Taal.Tekst("Chat off. No sound and no reading. Messages still come in; comma and period walk through them.");
			default:
				return Taal.Tekst("Chat on. New messages are read aloud.");
		}
	}

	private static string ModeLabel()
	{
		switch (AudioSettings.ChatMode)
		{
			case AudioSettings.Chat.SoundOnly: return Taal.Tekst("Incoming messages: sound only");
			case AudioSettings.Chat.Off: return Taal.Tekst("Incoming messages: off");
			default: return Taal.Tekst("Incoming messages: read aloud");
		}
	}

	// Read aloud, then sound only, then off, then again; the new state is
	// spoken at once.
	private static void NextMode()
	{
		// The modulo wraps after the third value, so the cycle only ever passes through the Chat
		// values numbered 0, 1 and 2.
		int next = ((int)AudioSettings.ChatMode + 1) % 3;
		AudioSettings.SetChatMode((AudioSettings.Chat)next);
		SapiSpeech.Speak(ModeSentence((AudioSettings.Chat)next));
	}

	private void Walk(int step)
	{
		if (history.Count == 0) { SapiSpeech.Speak(Taal.Tekst("No chat messages yet.")); return; }
		// When walkId matches no line (nothing walked yet, or its line was trimmed or forgotten),
		// the start is one past the end. With 5 lines, comma then reads index 4, the newest, and
		// period says there is nothing newer.
		int at = history.Count;
		for (int i = 0; i < history.Count; i++)
			if (history[i].id == walkId) { at = i; break; }
		int next = at + step;
		if (next < 0) { SapiSpeech.Speak(Taal.Tekst("No older messages.")); return; }
		if (next >= history.Count) { SapiSpeech.Speak(Taal.Tekst("No newer messages.")); return; }
		MarketClient.ChatLine line = history[next];
		walkId = line.id;
		if (!line.mine) MarkHeard(line);
		SapiSpeech.Speak(Describe(line));
	}

	private string Describe(MarketClient.ChatLine line)
	{
		if (IsChannel(line))
			return line.mine
				? Taal.Tekst("Public channel, you: {0}", line.body)
				: Taal.Tekst("Public channel, {0}: {1}", line.from_name, line.body);
		return line.mine
			? Taal.Tekst("You to {0}: {1}", NameOf(line.to_account), line.body)
			: Taal.Tekst("From {0}: {1}", line.from_name, line.body);
	}

	private string NameOf(int account)
	{
		foreach (MarketClient.Friend f in friends)
			if (f.friend_account == account) return FirstName(f);
		// Someone not on the friends list is named by the latest name they used in the history.
		for (int i = history.Count - 1; i >= 0; i--)
			if (!history[i].mine && history[i].from_account == account)
				return history[i].from_name;
		return Taal.Tekst("your friend");
	}

	// ------------------------------------------------------------------
	//  Opening and the main menu
	// ------------------------------------------------------------------

	public static void Open()
	{
		if (instance == null) return;
		if (!License.IsUnlocked)
		{
			SapiSpeech.Speak(Taal.Tekst("Chat is for licensed copies. You can buy a license on our website, and enter the key in the License menu."));
			return;
		}
		SapiSpeech.Speak(Taal.Tekst("Opening chat."));
		instance.LoadFriendsThenShow(null);
	}

	private void LoadFriendsThenShow(string spokenBefore)
	{
		MarketClient.Friends(delegate (MarketClient.FriendsResult result)
		{
			// Without the friends list there is no menu, and only the server's spoken reason is
			// heard.
			if (!result.Ok) { SapiSpeech.Speak(result.Spoken); return; }
			friends = result.Friends ?? new MarketClient.Friend[0];
			MarketClient.Ignores(delegate (MarketClient.FriendsResult list)
			{
				// If the ignore list cannot be fetched, the previous set is kept and the menu
				// still opens.
				if (list.Ok) SetIgnored(list.Friends);
				ShowMain(spokenBefore);
			});
		});
	}

	private void SetIgnored(MarketClient.Friend[] list)
	{
		// A null list is treated as empty, so the menus never see null.
		ignored = list ?? new MarketClient.Friend[0];
		ignoring.Clear();
		foreach (MarketClient.Friend who in ignored) ignoring.Add(who.friend_account);
	}

	private int Unread(int account)
	{
		int heard = Heard(account);
		int count = 0;
		foreach (MarketClient.ChatLine line in history)
			if (!line.mine && !IsChannel(line) && line.from_account == account && line.id > heard) count++;
		return count;
	}

	private int UnreadInChannel()
	{
		int count = 0;
		foreach (MarketClient.ChatLine line in history)
			if (!line.mine && IsChannel(line) && line.id > channelHeard) count++;
		return count;
	}

	private string ChannelLabel()
	{
		int unread = UnreadInChannel();
		if (unread == 1) return Taal.Tekst("Public channel, one new message");
		if (unread == 0) return Taal.Tekst("Public channel");
		return Taal.Tekst("Public channel, {0} new messages", unread);
	}

	// ------------------------------------------------------------------
	//  The Chat menu: the public channel, friends, Add, Ignored players, Close
	// ------------------------------------------------------------------

	private void ShowMain(string spokenBefore)
	{
		List<string> labels = new List<string>();
		labels.Add(ChannelLabel());
		foreach (MarketClient.Friend f in friends)
		{
			int unread = Unread(f.friend_account);
			labels.Add(unread == 0 ? f.Spoken()
				: unread == 1 ? Taal.Tekst("{0}, one new message", f.Spoken())
				: Taal.Tekst("{0}, {1} new messages", f.Spoken(), unread));
		}
		// The labels run: channel at 0, friends from 1 to add minus 1, then Add, Ignored players,
		// Close. With 3 friends, add is 4, Ignored players is 5 and Close is 6.
		int add = labels.Count;
		labels.Add(Taal.Tekst("Add a friend"));
		labels.Add(ignored.Length == 0 ? Taal.Tekst("Ignored players, none")
			: Taal.Tekst("Ignored players, {0}", ignored.Length));
		labels.Add(Taal.Tekst("Close"));
		string said = friends.Length == 0 ? Taal.Tekst("Chat. Your friends list is empty")
			: friends.Length == 1 ? Taal.Tekst("Chat. One friend")
			: Taal.Tekst("Chat. {0} friends", friends.Length);
		if (!string.IsNullOrEmpty(spokenBefore)) said = spokenBefore + " " + said;
		AccessibleMenu.Open(said, labels, delegate (int index)
		{
			if (index == 0) { ShowChannel(null, true); return; }
			// Friends start one below their index because the channel takes index 0.
			if (index < add) { ShowFriend(friends[index - 1], null); return; }
			if (index == add) AskForFriend();
			else if (index == add + 1) ShowIgnored(null);
			// Close: just closes.
		}, delegate { });
	}

	// ------------------------------------------------------------------
	//  The public channel
	// ------------------------------------------------------------------

	// Opens the public channel directly, from anywhere; an unlicensed copy
	// only hears that chat is for licensed copies.
	public static void OpenChannel()
	{
		if (instance == null) return;
		if (!License.IsUnlocked)
		{
			SapiSpeech.Speak(Taal.Tekst("Chat is for licensed copies. You can buy a license on our website, and enter the key in the License menu."));
			return;
		}
		instance.ShowChannel(null, false);
	}

	private void ShowChannel(string spokenBefore, bool fromMain)
	{
		List<string> labels = new List<string>();
		labels.Add(Taal.Tekst("Write a message"));
		labels.Add(Taal.Tekst("Hear the channel"));
		labels.Add(ModeLabel());
		labels.Add(fromMain ? Taal.Tekst("Back") : Taal.Tekst("Close"));
		string said = ChannelLabel();
		if (!string.IsNullOrEmpty(spokenBefore)) said = spokenBefore + " " + said;
		// Coming from the main menu, going back fetches the friends again so their unread counts
		// are current. Opened with slash, back just closes.
		System.Action back = delegate { if (fromMain) LoadFriendsThenShow(null); };
		AccessibleMenu.Open(said, labels, delegate (int index)
		{
			if (index == 0) WriteToChannel(fromMain);
			else if (index == 1) HearChannel(fromMain);
			else if (index == 2) { NextMode(); ShowChannel(null, fromMain); }
			else back();
		}, back);
	}

	private void WriteToChannel(bool fromMain)
	{
		NameEntry.Open(Taal.Tekst("Your message to everybody in the public channel. Press Escape to send nothing."), delegate (string text)
		{
			if (string.IsNullOrWhiteSpace(text)) { ShowChannel(Taal.Tekst("Nothing was sent."), fromMain); return; }
			MarketClient.ChatSend(0, text.Trim(), delegate (MarketClient.Result result)
			{
				ShowChannel(result.Ok ? Taal.Tekst("Sent.") : result.Spoken, fromMain);
				// A fetch right after sending brings the player's own line into the history. It is
				// skipped while another fetch is still running.
				if (result.Ok && !fetching) Poll(null);
			});
		}, MessageMaxLength, true, "message");
	}

	// Hear the public channel conversation, oldest first. Hearing them
	// here counts as heard: nothing is read twice.
	private void HearChannel(bool fromMain)
	{
		List<MarketClient.ChatLine> lines = new List<MarketClient.ChatLine>();
		foreach (MarketClient.ChatLine line in history)
			if (IsChannel(line)) lines.Add(line);
		// Only the newest ConversationShown lines are kept. With 35 lines, the 15 oldest are
		// removed.
		if (lines.Count > ConversationShown) lines.RemoveRange(0, lines.Count - ConversationShown);
		if (lines.Count == 0)
		{
			ShowChannel(Taal.Tekst("Nobody has written in the public channel yet."), fromMain);
			return;
		}
		foreach (MarketClient.ChatLine line in lines)
			if (!line.mine) MarkHeard(line);
		List<string> texts = new List<string>();
		foreach (MarketClient.ChatLine line in lines)
			texts.Add(line.mine ? Taal.Tekst("You: {0}", line.body)
				: Taal.Tekst("{0}: {1}", line.from_name, line.body));
		texts.Add(Taal.Tekst("Back"));
		AccessibleMenu.Open(Taal.Tekst("Public channel, oldest first"), texts,
			delegate (int index)
		{
			// Indexes past the lines are Back, and the player's own lines offer no ignore. Both
			// return to the channel menu.
			if (index < lines.Count && !lines[index].mine)
			{
				// Another player's line asks whether to ignore them.
				MarketClient.ChatLine line = lines[index];
				ConfirmIgnore(line.from_account, line.from_name,
					delegate (string said) { ShowChannel(said, fromMain); },
					delegate { HearChannel(fromMain); });
			}
			else ShowChannel(null, fromMain);
		}, delegate { ShowChannel(null, fromMain); }, startIndex: texts.Count - 2);
	}

	// ------------------------------------------------------------------
	//  A friend: write, hear the conversation, remove, ignore, back
	// ------------------------------------------------------------------

	private void ShowFriend(MarketClient.Friend friend, string spokenBefore)
	{
		List<string> labels = new List<string>();
		labels.Add(Taal.Tekst("Write a message"));
		labels.Add(Taal.Tekst("Hear the conversation"));
		labels.Add(Taal.Tekst("Remove from friends list"));
		labels.Add(Taal.Tekst("Ignore {0}", FirstName(friend)));
		labels.Add(Taal.Tekst("Back"));
		string said = friend.Spoken();
		if (!string.IsNullOrEmpty(spokenBefore)) said = spokenBefore + " " + said;
		AccessibleMenu.Open(said, labels, delegate (int index)
		{
			switch (index)
			{
				case 0: Write(friend); break;
				case 1: ShowConversation(friend); break;
				case 2: ConfirmRemove(friend); break;
				case 3: ConfirmIgnore(friend.friend_account, FirstName(friend),
					delegate (string spoken) { LoadFriendsThenShow(spoken); },
					delegate { ShowFriend(friend, null); }); break;
				default: ShowMain(null); break;
			}
		}, delegate { ShowMain(null); });
	}

	private string FirstName(MarketClient.Friend friend)
	{
		// A friend is named after their first save, or spoken of as your friend when they have no
		// saves.
		return (friend.saves != null && friend.saves.Length > 0) ? friend.saves[0].name
			: Taal.Tekst("your friend");
	}

	// ------------------------------------------------------------------
	//  Write, conversation, remove (confirmed), add, ignore
	// ------------------------------------------------------------------

	private void Write(MarketClient.Friend friend)
	{
		NameEntry.Open(Taal.Tekst("Your message to {0}. Press Escape to send nothing.", FirstName(friend)), delegate (string text)
		{
			if (string.IsNullOrWhiteSpace(text)) { ShowFriend(friend, Taal.Tekst("Nothing was sent.")); return; }
			MarketClient.ChatSend(friend.friend_account, text.Trim(), delegate (MarketClient.Result result)
			{
				ShowFriend(friend, result.Ok ? Taal.Tekst("Sent.") : result.Spoken);
				if (result.Ok && !fetching) Poll(null);
			});
		}, MessageMaxLength, true, "message");
	}

	// The latest lines with this friend in the history, oldest first, Back
	// last; hearing them counts as heard.
	private void ShowConversation(MarketClient.Friend friend)
	{
		List<MarketClient.ChatLine> lines = new List<MarketClient.ChatLine>();
		foreach (MarketClient.ChatLine line in history)
			if (!IsChannel(line) && ((line.mine && line.to_account == friend.friend_account)
				|| (!line.mine && line.from_account == friend.friend_account)))
				lines.Add(line);
		if (lines.Count > ConversationShown) lines.RemoveRange(0, lines.Count - ConversationShown);
		if (lines.Count == 0)
		{
			ShowFriend(friend, Taal.Tekst("You have not written to each other yet."));
			return;
		}
		foreach (MarketClient.ChatLine line in lines)
			if (!line.mine) lastHeard[friend.friend_account] = Mathf.Max(Heard(friend.friend_account), line.id);
		List<string> texts = new List<string>();
		foreach (MarketClient.ChatLine line in lines)
			texts.Add(line.mine ? Taal.Tekst("You: {0}", line.body)
				: Taal.Tekst("{0}: {1}", line.from_name, line.body));
		texts.Add(Taal.Tekst("Back"));
		AccessibleMenu.Open(Taal.Tekst("Conversation with {0}, oldest first", FirstName(friend)), texts,
			delegate (int index) { ShowFriend(friend, null); },
			delegate { ShowFriend(friend, null); }, startIndex: texts.Count - 2);
	}

	private void ConfirmRemove(MarketClient.Friend friend)
	{
		List<string> choices = new List<string>();
		choices.Add(Taal.Tekst("No, keep {0}", FirstName(friend)));
		choices.Add(Taal.Tekst("Yes, remove {0}", FirstName(friend)));
		AccessibleMenu.Open(Taal.Tekst("Remove {0} from your friends list?", FirstName(friend)), choices, delegate (int index)
		{
			// Only the Yes entry removes. Any other choice returns to the friend.
			if (index != 1) { ShowFriend(friend, null); return; }
			MarketClient.FriendRemove(friend.friend_account, delegate (MarketClient.FriendsResult result)
			{
				LoadFriendsThenShow(result.Ok ? Taal.Tekst("Removed.") : result.Spoken);
			});
		}, delegate { ShowFriend(friend, null); });
	}

	// ------------------------------------------------------------------
	//  Adding a friend
	// ------------------------------------------------------------------

	private void AskForFriend()
	{
		NameEntry.Open(Taal.Tekst("The name of one of their saves. Press Escape to add nobody."), delegate (string name)
		{
			if (string.IsNullOrWhiteSpace(name)) { ShowMain(null); return; }
			AddFriend(name.Trim(), 0);
		}, 32, true, "name");
	}

	// Trainer 0 adds the one save with a name; when several go by one
	// name, the server comes back with the choices and one press repeats
	// the add with the chosen trainer.
	private void AddFriend(string name, int trainer)
	{
		MarketClient.FriendAdd(name, trainer, delegate (MarketClient.FriendsResult result)
		{
			if (result.Ok && result.Added != null)
			{
				LoadFriendsThenShow(result.Already ? Taal.Tekst("{0} was already on your list.", result.Added.Spoken())
					: Taal.Tekst("Added: {0}.", result.Added.Spoken()));
				return;
			}
			// A single choice or none is not offered as a choice. The server's spoken reply is
			// used instead.
			if (result.Choices != null && result.Choices.Length > 1)
			{
				// The chosen trainer repeats the same add with the same name, which can only end
				// in adding or in a spoken reply.
				ChooseTrainer(name, result.Choices, delegate (int id) { AddFriend(name, id); });
				return;
			}
			ShowMain(result.Spoken);
		});
	}

	private void ChooseTrainer(string name, int[] choices, System.Action<int> chosen)
	{
		List<string> labels = new List<string>();
		foreach (int id in choices) labels.Add(Taal.Tekst("{0}, trainer {1}", name, id));
		labels.Add(Taal.Tekst("Back"));
		AccessibleMenu.Open(Taal.Tekst("More than one player goes by {0}. Which trainer number?", name), labels,
			delegate (int index)
		{
			if (index < choices.Length) chosen(choices[index]); else ShowMain(null);
		}, delegate { ShowMain(null); });
	}

	// Asks before ignoring a player. Yes ignores them at the server and,
	// once it agrees, drops their lines here too; the result is passed on
	// to be spoken.
	private void ConfirmIgnore(int account, string name, System.Action<string> after, System.Action back)
	{
		List<string> choices = new List<string>();
		choices.Add(Taal.Tekst("No"));
		choices.Add(Taal.Tekst("Yes, ignore {0}", name));
		AccessibleMenu.Open(Taal.Tekst("Ignore {0}? You will hear nothing more from any of their saves, also not from saves they start later.", name), choices,
			delegate (int index)
		{
			if (index != 1) { back(); return; }
			// Ignoring by account sends no name and trainer 0. IgnoreByName does the reverse,
			// account 0 with a name.
			MarketClient.Ignore(account, "", 0, delegate (MarketClient.FriendsResult result)
			{
				// Local lines are dropped only once the server has saved the ignore. On failure
				// the server's spoken reason is passed on instead.
				if (result.Ok) Forget(account);
				after(result.Ok ? Taal.Tekst("Ignored: {0}.", name) : result.Spoken);
			});
		}, back);
	}

	// After the server saves an ignore: the player's lines leave the
	// history and the queue of lines still to be read.
	private void Forget(int account)
	{
		// Adding the account here makes later fetches skip their lines too. Lines the player sent
		// to them stay in the history.
		ignoring.Add(account);
		history.RemoveAll(delegate (MarketClient.ChatLine line)
		{
			return !line.mine && line.from_account == account;
		});
		// A Queue cannot remove from its middle, so it is rebuilt from a copy without this
		// player's lines, in the same order.
		List<MarketClient.ChatLine> keep = new List<MarketClient.ChatLine>(toAnnounce);
		toAnnounce.Clear();
		foreach (MarketClient.ChatLine line in keep)
			if (line.from_account != account) toAnnounce.Enqueue(line);
	}

	// The ignored players; choosing one asks whether to stop ignoring them,
	// then come ignoring a player by name, and Back.
	private void ShowIgnored(string spokenBefore)
	{
		List<string> labels = new List<string>();
		foreach (MarketClient.Friend who in ignored) labels.Add(who.Spoken());
		int byName = labels.Count;
		labels.Add(Taal.Tekst("Ignore a player by name"));
		labels.Add(Taal.Tekst("Back"));
		string said = ignored.Length == 0 ? Taal.Tekst("You are not ignoring anybody.")
			: Taal.Tekst("Ignored players, {0}", ignored.Length);
		if (!string.IsNullOrEmpty(spokenBefore)) said = spokenBefore + " " + said;
		AccessibleMenu.Open(said, labels, delegate (int index)
		{
			// Ignored players take the first indexes, so the index points straight into ignored.
			if (index < byName) ConfirmUnignore(ignored[index]);
			else if (index == byName) AskWhomToIgnore();
			else ShowMain(null);
		}, delegate { ShowMain(null); });
	}

	private void ConfirmUnignore(MarketClient.Friend who)
	{
		List<string> choices = new List<string>();
		choices.Add(Taal.Tekst("No, keep ignoring {0}", FirstName(who)));
		choices.Add(Taal.Tekst("Yes, hear {0} again", FirstName(who)));
		AccessibleMenu.Open(Taal.Tekst("Stop ignoring {0}?", FirstName(who)), choices, delegate (int index)
		{
			if (index != 1) { ShowIgnored(null); return; }
			MarketClient.IgnoreRemove(who.friend_account, delegate (MarketClient.FriendsResult result)
			{
				// Their lines were dropped by Forget and lastId is already past them, so only a
				// fetch from zero through Reload brings them back.
				if (result.Ok) { ignoring.Remove(who.friend_account); Reload(); }
				ReloadIgnoredThenShow(result.Ok ? Taal.Tekst("You hear {0} again.", FirstName(who)) : result.Spoken);
			});
		}, delegate { ShowIgnored(null); });
	}

	// Ignores a player by the name of one of their saves, looked up the way
	// a friend is added; a blank name ignores nobody.
	private void AskWhomToIgnore()
	{
		NameEntry.Open(Taal.Tekst("The name of one of their saves. Press Escape to ignore nobody."), delegate (string name)
		{
			if (string.IsNullOrWhiteSpace(name)) { ShowIgnored(null); return; }
			IgnoreByName(name.Trim(), 0);
		}, 32, true, "name");
	}

	private void IgnoreByName(string name, int trainer)
	{
		MarketClient.Ignore(0, name, trainer, delegate (MarketClient.FriendsResult result)
		{
			if (result.Ok && result.Added != null)
			{
				Forget(result.Added.friend_account);
				ReloadIgnoredThenShow(Taal.Tekst("Ignored: {0}.", result.Added.Spoken()));
				return;
			}
			if (result.Choices != null && result.Choices.Length > 1)
			{
				ChooseTrainer(name, result.Choices, delegate (int id) { IgnoreByName(name, id); });
				return;
			}
			ShowIgnored(result.Spoken);
		});
	}

	private void ReloadIgnoredThenShow(string spokenBefore)
	{
		MarketClient.Ignores(delegate (MarketClient.FriendsResult list)
		{
			if (list.Ok) SetIgnored(list.Friends);
			ShowIgnored(spokenBefore);
		});
	}
}
