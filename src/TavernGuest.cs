/*
 * A tavern guest that the player questions from a menu. A static table, keyed by display name,
 * gives each guest an opening line, a story flag and three questions. Begin finds this guest's
 * entry, plays the opening, then opens the question menu. Each chosen answer plays and then
 * reopens the same menu, so the player can ask any question as often as they like. One question
 * per guest sets that guest's flag the first time it is answered. The running field keeps the
 * conversation to one at a time until the player leaves the menu.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One of the people at the Roothollow fundraiser, and the only people in the
/// town who will say anything about it.
///
/// Walking round the room and asking each guest what they know is what
/// recovers the clue.
///
/// Asking is an action here rather than dialogue: spoken lines autoplay when
/// somebody walks up and there is no way to ask twice, which would make
/// re-reading a clue impossible for anyone who has lost their place.
/// </summary>
public class TavernGuest : MonoBehaviour, IInteractScene
{
    /// <summary>Name this guest by. Without it the name is taken from
    /// NPC.npcName as a fallback.</summary>
    public string guestName;

    /// <summary>
    /// Begin sets this before starting the conversation, and only Done clears it. While it is true,
    /// Begin returns at once, so walking up again mid-conversation does not start a second one over
    /// the first.
    /// </summary>
    private bool running;

    /// <summary>
    /// One entry of the table. Each clip name is handed to SceneDialogue.Play along with the text
    /// it goes with.
    /// </summary>
    private class Guest
    {
        public string Opening;
        public string OpeningClip;
        /// <summary>
        /// The GameFlags name set when this guest answers a Reveals question. Each guest has a flag
        /// of its own, so the flags show which guests have given up their piece.
        /// </summary>
        public string PieceFlag;
        /// <summary>
        /// The menu lists these in array order, so the index the menu returns is used directly as
        /// an index into this array.
        /// </summary>
        public Question[] Questions;
    }

    private class Question
    {
        public string Ask;
        public string Clip;
        public string Answer;
        /// <summary>
        /// When true, answering this question sets the guest's PieceFlag. In the table below it is
        /// always the second of the three questions.
        /// </summary>
        public bool Reveals;
    }

    /// <summary>
    /// The keys are matched exactly against guestName or NPC.npcName, with the default
    /// case-sensitive string comparison. Being static, the table is shared by every guest in the
    /// scene.
    /// </summary>
    private static readonly Dictionary<string, Guest> Guests = new Dictionary<string, Guest>
    {
        // The one who got the coast road.
        {
            "A Man in a Good Coat",
            new Guest
            {
                OpeningClip = "whisker_coat_open",
                Opening =
                    "You are somebody's boy, are you? Good. " +
                    "Stand there and learn something. Everybody in this room is here because they were right about something, " +
                    "and I was right earlier than most.",
                PieceFlag = "whisker_piece_coat",
                Questions = new[]
                {
                    new Question
                    {
                        // This text is passed through Taal.Tekst when the menu is built, and it
                        // becomes the menu entry the player hears.
                        Ask = "What is it you do?",
                        Clip = "whisker_coat_a1",
                        Answer = "Haulage. Everything that goes east along this coast goes on my wagons, or it waits. " +
                            "Fish, stone, timber, post. You will not have thought about how a thing gets from here to there, and that is exactly why men like me are needed.",
                    },
                    new Question
                    {
                        Ask = "How did you get the coast route?",
                        Clip = "whisker_coat_a2",
                        Reveals = true,
                        Answer = "Now that is the right question. Nine years I fought the licensing board for it. Nine. " +
                            "Refused, refused, referred, refused. And then this spring a letter comes, and it is done. Signed. Mine. " +
                            "And do you know what it cost me in the end? A subscription. To a society I had never heard of, " +
                            "that a friend of a friend put my name down for. Best money I ever spent, " +
                            "and I still could not tell you what they call themselves.",
                    },
                    new Question
                    {
                        Ask = "Who invited you tonight?",
                        Clip = "whisker_coat_a3",
                        Answer = "A card came. Very good paper. I assumed it was Ossa, and Ossa assumed it was me, " +
                            "and neither of us was going to be the one who asked. You do not interrogate a free dinner, boy.",
                    },
                },
            }
        },

        // Knows subscriptions-in versus grants-out does not balance, and has
        // already been told nobody is interested.
        {
            "A Woman with a Ledger",
            new Guest
            {
                OpeningClip = "whisker_ledger_open",
                Opening =
                    "Do not talk to me, talk to my book. Everybody in here is a column " +
                    "and I have been keeping the columns since before most of them had anything to put in one.",
                PieceFlag = "whisker_piece_ledger",
                Questions = new[]
                {
                    new Question
                    {
                        Ask = "What is it you are writing?",
                        Clip = "whisker_ledger_a1",
                        Answer = "Subscriptions. In, on the left. Out, on the right. " +
                            "Twenty-two members in this room, and every one of them pays monthly, " +
                            "and every one of them has something come back the other way. Grants, they call it. Support.",
                    },
                    new Question
                    {
                        Ask = "Does it balance?",
                        Clip = "whisker_ledger_a2",
                        Reveals = true,
                        Answer = "No. That is the thing nobody wants to hear, so I will say it to you. " +
                            "Every single person here takes out more than they put in. Every one. " +
                            "Thirty years I have kept books, and that is not a thing that happens; money does not breed in a drawer. " +
                            "Somebody is putting money in behind us and taking no share out, " +
                            "and I have never once seen the name of whoever it is.",
                    },
                    new Question
                    {
                        Ask = "Have you told anybody?",
                        Clip = "whisker_ledger_a3",
                        Answer = "Twice. They laughed both times. A man who is doing extremely well does not care for arithmetic that asks him why. " +
                            "So now I say it to children, and to the dog, and I write it down here in a column of my own where it cannot annoy anyone.",
                    },
                },
            }
        },

        // Genuinely does not know whose party it is.
        {
            "A Woman Making Introductions",
            new Guest
            {
                OpeningClip = "whisker_intro_open",
                Opening =
                    "Oh, you must meet everyone. Everyone! Nobody has been left out tonight, " +
                    "that is the marvellous thing about it, nobody at all.",
                PieceFlag = "whisker_piece_intro",
                Questions = new[]
                {
                    new Question
                    {
                        Ask = "Who is everyone?",
                        Clip = "whisker_intro_a1",
                        Answer = "That is Fenn, shipping, terribly dull and enormously rich. " +
                            "That is Ossa, who owns the quarry road now, which she did not last year. " +
                            "That is, I want to say Barrow? He owns something. They all own something. It is that sort of evening.",
                    },
                    new Question
                    {
                        Ask = "Who invited all these people?",
                        Clip = "whisker_intro_a2",
                        Reveals = true,
                        Answer = "Do you know, I was invited by a man I have never met in my life. " +
                            "And so was Fenn. And so was Ossa, I asked her. Isn't that marvellous? " +
                            "Everybody in this room was asked here by somebody they cannot name, " +
                            "and everybody has decided that is a compliment. Please do not spoil it by going round asking, " +
                            "because I have tried, and it makes people go quite cold.",
                    },
                    new Question
                    {
                        Ask = "What is the society actually called?",
                        Clip = "whisker_intro_a3",
                        Answer = "Something with a committee sound to it. Improvement, betterment, one of those. " +
                            "It is on the letterhead and I have read it fifty times and it goes straight out of my head every time, " +
                            "which I suppose says something about the letterhead.",
                    },
                },
            }
        },

        // The one who knows, who answers the shut door.
        {
            "The Host of the Evening",
            new Guest
            {
                OpeningClip = "whisker_host_open",
                Opening =
                    "Ah. You are not on my list, and my list is the entire town. Never mind, never mind. " +
                    "Have something. Everybody here is having something.",
                PieceFlag = "whisker_piece_host",
                Questions = new[]
                {
                    new Question
                    {
                        Ask = "Whose party is this?",
                        Clip = "whisker_host_a1",
                        Answer = "Mine, in the sense that I arranged the room and the glasses and the man on the door. " +
                            "Not mine in any other sense. I am the host. Hosts are furniture that talks.",
                    },
                    new Question
                    {
                        Ask = "Who is paying for all this?",
                        Clip = "whisker_host_a2",
                        Reveals = true,
                        Answer = "Our benefactor prefers not to be named. He also prefers not to be described, " +
                            "which I admit is a harder trick. In return for both he asks one thing only: " +
                            "that everybody in this room does very well indeed. " +
                            "I have found that an extremely easy arrangement to keep to, and so has everybody else, " +
                            "and that is the whole of what I know, and I am not being modest.",
                    },
                    new Question
                    {
                        Ask = "Could I meet him?",
                        Clip = "whisker_host_a3",
                        Answer = "No. And I will save you the walk: he is in the back room, at the end there, " +
                            "and he is not to be disturbed by me, let alone by you. " +
                            "The door has been shut since noon and it stays shut. Have another glass instead. Really, do.",
                    },
                },
            }
        },
    };

    /// <summary>True when this name belongs to one of the guests.</summary>
    public static bool Knows(string name)
    {
        // The null-or-empty check comes first because Dictionary.ContainsKey throws on a null key.
        return !string.IsNullOrEmpty(name) && Guests.ContainsKey(name);
    }

    /// <summary>
    /// The table's keys, for code elsewhere that needs every guest name, for example to check the
    /// names set on NPCs.
    /// </summary>
    public static IEnumerable<string> AllNames { get { return Guests.Keys; } }

    /// <summary>
    /// Entry point for the interaction. If no name matches, it logs a warning and returns without
    /// setting running, so a later call can still start once the name is corrected.
    /// </summary>
    public void Begin()
    {
        if (running) return;

        Guest guest = Lookup();
        if (guest == null)
        {
            Debug.LogWarning("TavernGuest: nobody here called '" + guestName + "'.");
            return;
        }

        // Set before StartCoroutine, so a second Begin in the same frame is refused.
        running = true;
        StartCoroutine(Open(guest));
    }

    /// <summary>
    /// Looks first at guestName and then at the NPC component's npcName. Example: guestName left
    /// empty and npcName "A Woman with a Ledger" finds the ledger entry and copies the name into
    /// guestName. Returns null if neither name is in the table.
    /// </summary>
    private Guest Lookup()
    {
        Guest guest;
        if (!string.IsNullOrEmpty(guestName) && Guests.TryGetValue(guestName, out guest))
        {
            return guest;
        }

        NPC npc = GetComponent<NPC>();
        if (npc != null && !string.IsNullOrEmpty(npc.npcName) && Guests.TryGetValue(npc.npcName, out guest))
        {
            // Copied so that the spoken name, the menu title and the log lines below all use the
            // matched name.
            guestName = npc.npcName;
            return guest;
        }

        return null;
    }

    private IEnumerator Open(Guest guest)
    {
        // The menu opens only after Play has finished. The line is placed at this guest's position
        // and voiced under its spoken name.
        yield return SceneDialogue.Play(guest.OpeningClip, guest.Opening, transform.position, SpokenName.Of(transform, guestName));
        // Ask is a plain call, so the coroutine ends here. From this point the conversation runs
        // through menu callbacks.
        Ask(guest);
    }

    private void Ask(Guest guest)
    {
        // Entries 0 to 2 are the questions in array order. The leave entry is appended last, at
        // index Questions.Length, which is 3 for every guest in the table.
        List<string> entries = new List<string>();
        foreach (Question q in guest.Questions)
        {
            entries.Add(Taal.Tekst(q.Ask));
        }
        entries.Add(Taal.Tekst("Leave them to it"));

        // Two callbacks are passed: the first gets the chosen index, and the second, parameterless
        // one also calls Done. Either way of leaving the menu without picking a question ends the
        // conversation.
        AccessibleMenu.Open(Taal.Tekst("{0}. What do you ask?", SpokenName.Of(transform, guestName)), entries,
            delegate (int index)
            {
                // Any index at or past the question count is the leave entry, so the same check
                // also covers an out-of-range index.
                if (index >= guest.Questions.Length)
                {
                    Done();
                    return;
                }
                // The answer runs as its own coroutine on this component, and running stays true
                // while it plays.
                StartCoroutine(Answer(guest, guest.Questions[index]));
            },
            delegate { Done(); });
    }

    private IEnumerator Answer(Guest guest, Question question)
    {
        // The answer is spoken in full before anything below runs, so the flag is set only after
        // the player has heard it.
        yield return SceneDialogue.Play(question.Clip, question.Answer, transform.position, SpokenName.Of(transform, guestName));

        // The IsSet check makes the flag and the log happen only the first time. Asking the
        // revealing question again just replays the answer.
        if (question.Reveals && !GameFlags.IsSet(guest.PieceFlag))
        {
            GameFlags.Set(guest.PieceFlag);
            Debug.Log("Tavern: " + guestName + " gave up their piece (" + guest.PieceFlag + ").");
        }

        // Reopening the menu is what lets the player return to any question, including ones
        // already answered.
        Ask(guest);
    }

    private void Done()
    {
        // This is the only place running is cleared, and it is reached only by leaving the menu.
        running = false;
    }
}
