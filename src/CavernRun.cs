using System.Linq;
using UnityEngine;

// Polino Caverns as a run. Three sections laid out end to end, a door at the far end
// of each one, and a four-digit code on every door. The codes are on paper scraps
// carried by one of the caverns' own trainers in each section, picked anew each run.
//
// And the one rule that makes going down there a decision rather than a warm-up:
// leaving the caverns resets the whole run.
public static class CavernRun
{
    public const string DoneFlag = "polino_caverns_done";
    public const string SectionOne = "polino_caverns_1";
    public const string SectionTwo = "polino_caverns_2";
    public const string SectionThree = "polino_caverns_3";

    // The ledge past the third door, still counted as part of the caverns.
    public const string ExitLedge = "polino_caverns_exit";
    const string HolderPrefix = "cavern_holder_";
    const string NoteTakenPrefix = "cavern_note_";
    public const string TriedPrefix = "cavern_tried_";
    /// <summary>
    /// The exit ledge is listed so that stepping out onto it is not treated as leaving the caverns.
    /// </summary>
    static readonly string[] CavernRooms =
    {
        SectionOne,
        SectionTwo,
        SectionThree,
        ExitLedge
    };

    // The room the player was standing in as of the last load. It tells a load that
    // left the caverns from one that entered them; the first load of a session has
    // no previous room and decides nothing.
    static string currentRoom;

    // Trainers seen in each section of this run, with the cooldown of each one. A
    // trainer appears in only the one section, so a name is the whole key.
    static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>>
        sectionTrainers = new System.Collections.Generic.Dictionary<
            int, System.Collections.Generic.List<string>>();

    /// <summary>
    /// A later registration of the same trainer overwrites its cooldown.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, int> cooldownOf =
        new System.Collections.Generic.Dictionary<string, int>();

    // Set once this section's note has been handed out.
    public static string NoteTakenFlag(int section) => NoteTakenPrefix + section;

    // The flag that holds a section's door open for the current run. 'Fail()'
    // clears it, so the doors shut again for a new run.
    public static string DoorOpenFlag(int section) => $"cavern_door_{section}_open";

    // A door shows open either because the run is already done, or because this section's
    // own flag is set.
    public static bool SectionOpen(int section)
    {
        // The done flag opens every door, even after the per-section flags are gone.
        return GameFlags.IsSet(DoneFlag) || GameFlags.IsSet(DoorOpenFlag(section));
    }

    // All three doors open means the caverns are done, even when the finish was
    // never recorded with 'MarkFinished'.
    static void ReconcileDone()
    {
        if (GameFlags.IsSet(DoneFlag)) return;
        for (int s = 1; s <= 3; s++)
        {
            // One shut door is enough to leave the run unfinished.
            if (!GameFlags.IsSet(DoorOpenFlag(s))) return;
        }

        GameFlags.Set(DoneFlag);
        Debug.Log("Cavern run: all three doors are open, the caverns are done.");
    }

    public static bool IsCavernRoom(string roomId)
    {
        return CavernRooms.Contains(roomId);
    }

    // A trainer registers itself when it loads inside a section, naming the section
    // and its own cooldown.
    public static void RegisterTrainer(int section, string trainerId, int cooldownMinutes = 0)
    {
        if (section <= 0 || string.IsNullOrEmpty(trainerId)) return;

        cooldownOf[trainerId] = cooldownMinutes;

        if (!sectionTrainers.TryGetValue(section, out var list))
        {
            list = new System.Collections.Generic.List<string>();
            sectionTrainers[section] = list;
        }
        if (!list.Contains(trainerId))
        {
            list.Add(trainerId);
            // Sorted ordinally so the order, and so the scan in IsHolder, does not depend on the
            // order trainers loaded in.
            list.Sort(System.StringComparer.Ordinal);
        }
    }

    public static void OnRoomLoaded(string roomId)
    {
        bool first = string.IsNullOrEmpty(currentRoom);
        bool wasCavern = IsCavernRoom(currentRoom);
        bool isCavern = IsCavernRoom(roomId);

        currentRoom = roomId;

        // Runs before the done check below, so a run finished by opening the third door counts as
        // done before the step outside could fail it.
        if (isCavern || wasCavern)
            ReconcileDone();

        // Only two loads decide anything here: the one that leaves the caverns and the
        // one that enters them. The first load of a session is neither.
        if (first || GameFlags.IsSet(DoneFlag)) return;

        if (wasCavern && !isCavern)
        {
            Fail();
            return;
        }

        // The doors are not shut here; Fail shut them when the caverns were last left.
        if (!wasCavern && isCavern)
        {
            // Entering starts the run fresh: no notes carried in, no holders picked.
            ClearNotes();
            ClearHolders();
        }
    }

    // Whether this trainer carries the section's paper scrap, picked at random the
    // first time it is asked for in a run.
    public static bool IsHolder(int section, string trainerId)
    {
        if (section <= 0 || string.IsNullOrEmpty(trainerId)) return false;
        if (!sectionTrainers.TryGetValue(section, out var trainers) || trainers.Count == 0)
            return false;

        // Found in sorted order so a repeat load of this section reads the answer straight
        // off the flags instead of thinking the pick again.
        foreach (var id in trainers)
            if (GameFlags.IsSet(Key(section, id))) return id == trainerId;

        // A trainer spoken to lately is out of the question -- they are resting like every
        // other cavern rematch. If everybody is resting there is nobody to pick and the
        // pick falls back to the full list rather than leaving the section without a note.
        var eligible = new System.Collections.Generic.List<string>();
        // The trainer being asked about is always eligible, even while resting. An unregistered
        // cooldown counts as 0.
        foreach (var id in trainers)
            if (id == trainerId || TrainerRegistry.IsReady(id,
                    cooldownOf.TryGetValue(id, out var cd) ? cd : 0))
                eligible.Add(id);

        var pool = eligible.Count > 0 ? eligible : trainers;
        // The integer Range leaves out its upper bound, so any index from 0 to Count - 1 can come
        // out.
        var holder = pool[Random.Range(0, pool.Count)];
        // Kept as a flag until ClearHolders, so every later question in this run gets the same
        // holder.
        GameFlags.Set(Key(section, holder));
        Debug.Log($"Cavern section {section}: the note is with {holder}"
                  + (eligible.Count == 0 ? " (everyone here is still resting)" : "") + ".");
        return holder == trainerId;
    }

    static string Key(int section, string trainerId)
    {
        // Section 2 and "miner_a" give "cavern_holder_2_miner_a".
        return HolderPrefix + section + "_" + trainerId;
    }

    // The item name of each section's note.
    public static string NoteName(int section)
    {
        // Any section other than 1 or 2 gets the third door's name.
        return section == 1 ? "Paper Scrap: First Door"
            : section == 2 ? "Paper Scrap: Second Door"
                           : "Paper Scrap: Third Door";
    }

    // The key-item scrap itself, with a fresh four-digit code on it every time.
    // Taking it marks the section's note as handed out.
    public static ItemData MakeNote(int section)
    {
        // Four separate digits from 0 to 9, kept as a string, so a code such as "0471" keeps its
        // leading zero.
        var code = $"{Random.Range(0, 10)}{Random.Range(0, 10)}" +
                   $"{Random.Range(0, 10)}{Random.Range(0, 10)}";
        // The note counts as handed out as soon as it is made, whether or not it reaches the
        // inventory.
        GameFlags.Set(NoteTakenFlag(section));

        var note = new ItemData
        {
            name = NoteName(section),
            category = "Key Items",
            description = Taal.Tekst(
                "A torn scrap of paper with four digits on it, for one of the doors in the caverns."),
            readableText = Taal.Tekst("Four digits, in pencil: {0}.", SpacedOut(code)),
            healAmount = 0
        };
        return note;
    }

    // The digits with a comma between them, for reading out. 'CodeFor' keeps only
    // the digits, so the commas do not get in its way.
    static string SpacedOut(string code)
    {
        // "0471" becomes "0, 4, 7, 1".
        return string.Concat(code.SelectMany((d, i) => i == 0 ? d.ToString() : ", " + d));
    }

    // The four digits this section's door is opened with, read back out of whichever
    // note is being carried for it right now. Null when it is not with the party at all,
    // or when 'DigitsIn' finds the wrong length.
    public static string CodeFor(int section)
    {
        var wanted = NoteName(section);
        foreach (var item in PlayerInventory.Items)
        {
            // Only the first note with the section's name is read.
            if (item == null || item.name != wanted) continue;
            return DigitsIn(item.readableText);
        }
        return null;
    }

    static string DigitsIn(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Every digit in the text counts, so a translation that adds a digit of its own makes the
        // length wrong and the result null.
        var digits = string.Concat(text.Where(c => c >= '0' && c <= '9'));
        return digits.Length == 4 ? digits : null;
    }

    // Ends the attempt when the caverns are left before the run is done: notes taken
    // back, holders redrawn and doors shut again.
    public static void Fail()
    {
        var notes = ClearNotes();
        ClearHolders();
        var closed = ShutDoors();

        Debug.Log(
            $"Cavern attempt ended: {notes} note(s) taken back, {closed} door(s) shut again, holders redrawn.");
        // Leaving with no notes and no open doors says nothing.
        if (notes > 0 || closed > 0)
        {
            SapiSpeech.Speak(Taal.Tekst(
                "You have left the caverns. The paper scraps you were carrying are no longer any use, and the doors below have been set again. You will have to start the caverns over."));
        }
    }

    // Shuts every door the run opened, so that coming back in is coming back in rather
    // than walking past doors somebody already opened for you. A door that was shut
    // is a door that was never opened this time and is left alone.
    static int ShutDoors()
    {
        var shut = 0;
        for (var s = 1; s <= 3; s++)
        {
            if (!GameFlags.IsSet(DoorOpenFlag(s))) continue;
            GameFlags.Clear(DoorOpenFlag(s));
            shut++;
        }
        return shut;
    }

    // Takes every paper scrap out of the inventory and returns how many there were.
    static int ClearNotes()
    {
        // Collected first so nothing is removed out from under the enumeration, then
        // removed one by one through 'PlayerInventory.Remove'.
        var notes = new System.Collections.Generic.List<ItemData>();
        foreach (var item in PlayerInventory.Items)
        {
            // The prefix matches all three NoteName values.
            if (item != null && !string.IsNullOrEmpty(item.name)
                && item.name.StartsWith("Paper Scrap:"))
                notes.Add(item);
        }

        foreach (var item in notes)
            PlayerInventory.Remove(item);

        return notes.Count;
    }

    static void ClearHolders()
    {
        // Copied to an array first, so clearing flags does not change the collection being walked.
        foreach (var flag in GameFlags.GetAll().ToArray())
        {
            if (flag == null) continue;
            if (flag.StartsWith(HolderPrefix) || flag.StartsWith(NoteTakenPrefix)
                || flag.StartsWith(TriedPrefix))
                GameFlags.Clear(flag);
        }
    }

    // The run is done for good: the notes and the run's own flags go, and the doors
    // stay open.
    public static void MarkFinished()
    {
        // Set before the clean-up; SectionOpen then holds every door open without the per-section
        // flags.
        GameFlags.Set(DoneFlag);
        ClearNotes();
        ClearHolders();
        Debug.Log("Polino Caverns finished -- the doors stay open from now on.");
    }
}
