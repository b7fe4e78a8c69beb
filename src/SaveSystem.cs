using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Persistent storage for the game's three save slots.
///
/// Each slot is one JSON file holding where the player was (room + position),
/// the full global flag set, and their inventory. Files are plain JSON, wrapped
/// with a signature (SaveGuard); a file whose signature does not match is refused.
///
/// When a save replaces an existing one, that previous file is copied to
/// "slotN.json.bak" first -- a rolling one-deep safety net against the player
/// overwriting a good slot by mistake.
/// </summary>
public static class SaveSystem
{
    public const int SlotCount = 3;

    [Serializable]
    private class SaveData
    {
        public int formatVersion = 1;
        // The identity of the save this file belongs to (SaveIdentity).
        public string saveId;
        public string roomId;
        public string roomDisplayName;
        public Vector3Data playerPosition;
        public float playerFacing;
        public string[] flags;
        public ItemData[] inventoryItems;
        // The storage pile (ItemStorage): put away and not in the bag.
        public ItemData[] storageItems;
        public bool storageInitialized;
        public string playerName;
        public string playerGender;
        public int trainerId;
        public int credits;
        // Money in the bank.
        public int bankedCredits;
        // End of the last interest period (BankAccount).
        public long bankInterestTicks;
        // The badges (PlayerWallet stamps).
        public string[] stamps;
        // The Whisps the player carries (PlayerParty).
        public WhispInstance[] party;
        // The boxed Whisps (WhispStorage) -- account-wide, hence per slot.
        public WhispInstance[] storedWhisps;
        // The Whisp dex (WhispDex) -- account-wide, hence per slot.
        public string[] dexSeen;
        public string[] dexCaught;
        public string rivalStarterName;
        public string rivalStarterType;
        public string rivalName;
        public string rivalGender;
        // The hotbar (QuickItems) -- account-wide, hence per slot.
        public string[] quickItems;
        // The hours on this account so far (PlayTime).
        public double playTimeSeconds;
        // The trainer registry (TrainerRegistry).
        public TrainerRegistry.Record[] trainerRecords;
        // The rest point (RestPoint), per slot.
        public string restRoomId;
        public string restRoomName;
        public Vector3Data restPosition;
        public float restFacing;
        // The moment the trainer registry was last seen.
        public long lastSeenUtcTicks;
        public string savedAtUtc;
    }

    private static string SavesDir
    {
        get { return Path.Combine(Application.persistentDataPath, "Saves"); }
    }

    /// <summary>
    /// Every save id known here: the current one, and those of the saves in the
    /// slots (or their backups).
    /// </summary>
    public static string[] KnownSaveIds()
    {
        var ids = new System.Collections.Generic.List<string>();
        if (SaveIdentity.HasOne)
            ids.Add(SaveIdentity.Current);
        for (int s = 1; s <= SlotCount; s++)
        {
            // A slot's backup is consulted only when the slot itself does not read. So a backup's
            // id is counted only for unreadable slots.
            if (TryReadValid(SlotPath(s), out SaveData save)
                || TryReadValid(BackupPath(s), out save))
            {
                // Ids that fail SaveIdentity.Looks are skipped. The current id comes first, and
                // duplicates are added once.
                if (SaveIdentity.Looks(save.saveId) && !ids.Contains(save.saveId))
                    ids.Add(save.saveId);
            }
        }
        return ids.ToArray();
    }

    private static string SlotPath(int slot)
    {
        return Path.Combine(SavesDir, "slot" + slot + ".json");
    }

    private static string BackupPath(int slot)
    {
        return Path.Combine(SavesDir, "slot" + slot + ".json.bak");
    }

    public static bool HasSave(int slot)
    {
        // Checks existence only. A corrupt slot file still counts, and a slot with only a backup
        // does not.
        return File.Exists(SlotPath(slot));
    }

    /// <summary>
    /// Whether the slot's latest save reads back with its signature intact
    /// (SaveGuard). It reads and checks the file, so don't call it per frame.
    /// </summary>
    public static bool ReadsBack(int slot)
    {
        return TryReadValid(SlotPath(slot), out _);
    }

    /// <summary>True when at least one slot holds a save.</summary>
    public static bool HasAnySave()
    {
        for (int slot = 1; slot <= SlotCount; slot++)
        {
            if (HasSave(slot))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A one-line description of a slot for the slot-select screen, or "Empty".
    /// </summary>
    public static string GetSummary(int slot)
    {
        // Falls back silently to the backup, so a slot whose main file is corrupt still shows a
        // summary here.
        if (TryReadValid(SlotPath(slot), out SaveData data)
            || TryReadValid(BackupPath(slot), out data))
        {
            DateTime saved = DateTime.UtcNow;
            // RoundtripKind keeps the UTC kind written by the "o" format, so ToLocalTime converts
            // it to the player's zone.
            DateTime.TryParse(data.savedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out saved);
            string when = saved.ToLocalTime().ToString("f");
            string where = Taal.Tekst(data.roomDisplayName);
            string name = data.playerName;
            if (!string.IsNullOrEmpty(name))
                return Taal.Tekst("{0}, {1}, saved {2}", name, where, when);
            return Taal.Tekst("{0}, saved {1}", where, when);
        }
        return Taal.Tekst("Empty");
    }

    /// <summary>Write the current game state into the given slot (1-based).</summary>
    public static void Save(int slot)
    {
        Directory.CreateDirectory(SavesDir);
        string path = SlotPath(slot);

        // Keep the previous save as a one-deep backup before replacing it, but only
        // if the existing file is itself readable. Never let a corrupt file clobber
        // a previously good backup.
        if (File.Exists(path) && TryReadValid(path, out _))
        {
            // Overwriting replaces the older backup, which keeps only one previous save.
            File.Copy(path, BackupPath(slot), true);
        }

        LevelLoader loader = LevelLoader.Instance;
        // Without a LevelLoader, roomId is saved as null. TryReadValid refuses any file without a
        // roomId, so such a slot will not read back.
        Transform player = loader != null ? loader.player : null;

        SaveData data = new SaveData
        {
            saveId = SaveIdentity.Current,
            roomId = loader != null ? loader.CurrentRoomId : null,
            roomDisplayName = loader != null ? loader.CurrentRoomDisplayName : null,
            playerPosition = player != null
                ? new Vector3Data { x = player.position.x, y = player.position.y, z = player.position.z }
                : new Vector3Data(),
            playerFacing = player != null ? player.eulerAngles.y : 0f,
            flags = GameFlags.GetAll(),
            inventoryItems = new System.Collections.Generic.List<ItemData>(PlayerInventory.Items).ToArray(),
            storageItems = new System.Collections.Generic.List<ItemData>(ItemStorage.Items).ToArray(),
            storageInitialized = ItemStorage.Initialized,
            playerName = PlayerProfile.Name,
            playerGender = PlayerProfile.Gender,
            trainerId = PlayerProfile.TrainerId,
            credits = PlayerWallet.Credits,
            bankedCredits = PlayerWallet.BankedCredits,
            bankInterestTicks = BankAccount.LastInterestTicks,
            stamps = PlayerWallet.GetStamps(),
            party = PlayerParty.ToArray(),
            storedWhisps = WhispStorage.ToArray(),
            dexSeen = WhispDex.GetSeen(),
            dexCaught = WhispDex.GetCaught(),
            rivalStarterName = RivalProgress.StarterName,
            rivalStarterType = RivalProgress.StarterType,
            rivalName = RivalProgress.Name,
            rivalGender = RivalProgress.Gender,
            quickItems = QuickItems.ToArray(),
            playTimeSeconds = PlayTime.TotalSeconds,
            trainerRecords = TrainerRegistry.ToArray(),
            restRoomId = RestPoint.RoomId,
            restRoomName = RestPoint.DisplayName,
            restPosition = new Vector3Data { x = RestPoint.Position.x, y = RestPoint.Position.y, z = RestPoint.Position.z },
            restFacing = RestPoint.Facing,
            lastSeenUtcTicks = TrainerRegistry.LastSeenUtcTicks,
            savedAtUtc = DateTime.UtcNow.ToString("o")
        };

        // The slot file is replaced directly; the backup copy above has already been made by this
        // point.
        File.WriteAllText(path, SaveGuard.Wrap(JsonUtility.ToJson(data)));
    }

    /// <summary>
    /// Restore a slot into the live game state: flags, inventory, and player
    /// position. Because every world object is flag-driven, applying the flags must
    /// happen BEFORE any scene loads, so levels build themselves in the correct,
    /// saved state.
    /// </summary>
    public static bool TryLoad(int slot, out string message)
    {
        message = null;
        if (!TryReadValid(SlotPath(slot), out SaveData data))
        {
            // The backup is used only when the slot file fails to read. Loading it still returns
            // true, with the warning in the message.
            if (TryReadValid(BackupPath(slot), out data))
            {
                message = Taal.Tekst("Warning: the save in Slot {0} appeared corrupted. Loading the backup instead.", slot);
            }
            else
            {
                message = Taal.Tekst(
                    "Slot {0} could not be loaded. The save file appears to be corrupted and no valid backup was found.",
                    slot);
                return false;
            }
        }

        // The identity of the save goes in first, before anything else of the
        // save is restored.
        SaveIdentity.Restore(data.saveId);

        GameFlags.RestoreAll(data.flags);
        PlayerInventory.RestoreAll(data.inventoryItems);
        ItemStorage.RestoreAll(data.storageItems, data.storageInitialized);
        PlayerProfile.RestoreAll(data.playerName, data.playerGender, data.trainerId);
        PlayerWallet.RestoreAll(data.credits, data.bankedCredits, data.stamps);
        // The wallet is restored before the bank, and the interest timestamp is restored before
        // Settle runs.
        BankAccount.Restore(data.bankInterestTicks);
        BankAccount.Settle(true);
        PlayerParty.RestoreAll(data.party);
        WhispStorage.RestoreAll(data.storedWhisps);
        WhispDex.RestoreAll(data.dexSeen, data.dexCaught);
        RivalProgress.RestoreAll(data.rivalStarterName, data.rivalStarterType, data.rivalName, data.rivalGender);
        QuickItems.RestoreAll(data.quickItems);
        PlayTime.Restore(data.playTimeSeconds);
        TrainerRegistry.RestoreAll(data.trainerRecords, data.lastSeenUtcTicks);
        // A missing rest position becomes Vector3.zero.
        RestPoint.Restore(
            data.restRoomId, data.restRoomName,
            data.restPosition != null ? data.restPosition.ToVector3() : Vector3.zero,
            data.restFacing);

        // Returning to a slot is a fresh arrival in the world, so any
        // blackout that was in flight when the game was saved is over too.
        Blackout.Cancel();
        CaptainFlinch.Forget();

        // With no LevelLoader the room is not opened, yet the load still counts as successful. The
        // room loads last, after every flag and store has been restored.
        if (LevelLoader.Instance != null &&
            !LevelLoader.Instance.LoadRoom(data.roomId, data.playerPosition.ToVector3(), data.playerFacing))
        {
            // The file itself read back fine; only this build cannot open the
            // room it was saved in.
            message = Taal.Tekst(
                "Slot {0} could not be opened. It was saved in a place this version of the game does not have: {1}. If this save came from a newer version of Pulsebound, update the game and try again.",
                slot, data.roomId);
            // On this failure all global state from the file has already been restored and stays
            // that way.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Kopieert het spel van sleuf <paramref name="from"/> naar sleuf
    /// <paramref name="to"/>, en kan daarbij het niveau van de ploeg zetten.
    ///
    /// Het bestand wordt niet opnieuw opgebouwd maar overgenomen: het wordt
    /// gelezen, alleen de ploeg wordt eventueel aangepast, en het wordt weer
    /// geschreven. Overleeft het lezen en terugschrijven niet woordelijk, dan
    /// wordt er niets geschreven.
    ///
    /// Wat er met de Whisps gebeurt, staat in het logboek VOORDAT er iets
    /// geschreven wordt. Met <paramref name="dryRun"/> wordt er niets geschreven.
    ///
    /// Een sleuf die overschreven wordt, wordt eerst bewaard als
    /// "slotN.json.voor-kopie-&lt;tijd&gt;".
    /// </summary>
    /// <param name="dryRun">
    /// Met <c>true</c> wordt alleen gemeld wat er zou gebeuren.
    /// </param>
    /// <param name="partyLevel">
    /// Het niveau dat de hele ploeg krijgt (1 tot en met 100); 0 of minder laat
    /// de ploeg zoals hij is.
    /// </param>
    public static bool CopySlot(int from, int to, int partyLevel, bool dryRun, Action<string> report)
    {
        Action<string> zeg = report != null ? report : delegate(string regel) { Debug.Log(regel); };

        string vanPad = SlotPath(from);
        if (!File.Exists(vanPad))
        {
            zeg("Slot " + from + " bestaat niet.");
            return false;
        }

        // Het bestand zelf, en nooit opnieuw opgebouwd.
        string raw = File.ReadAllText(vanPad);
        // Reads the slot file directly, so there is no fallback to the .bak file and no signature
        // warning is logged.
        if (!SaveGuard.TryUnwrap(raw, out string json))
        {
            zeg("De handtekening van slot " + from + " klopt niet. Er wordt niets gekopieerd.");
            return false;
        }
        SaveData data = JsonUtility.FromJson<SaveData>(json);
        // Uses the same rule as TryReadValid: a file without a roomId is not treated as a save.
        if (data == null || string.IsNullOrEmpty(data.roomId))
        {
            zeg("Slot " + from + " is niet te lezen als een save.");
            return false;
        }

        // Lezen en opnieuw schrijven mag niets veranderen: wat dit spel niet
        // kent, zou er anders onderweg uit vallen.
        string opnieuw = JsonUtility.ToJson(data);
        // Compares text exactly. A field that SaveData does not declare would be dropped by
        // FromJson and missing from ToJson. Formatting that differs from ToJson's output also
        // counts as a change.
        if (opnieuw != json)
        {
            zeg("De save overleeft lezen en terugschrijven niet woordelijk (" +
                json.Length + " tekens werden er " + opnieuw.Length +
                "). Er zou iets verdwijnen; er wordt niets geschreven.");
            return false;
        }

        zeg(data.playerName + ", " + data.roomDisplayName + ", " +
            (data.party == null ? 0 : data.party.Length) + " in de ploeg");

        if (partyLevel > 0 && data.party != null)
        {
            // Because partyLevel is already above 0 here, this only rejects values above 100.
            if (partyLevel < 1 || partyLevel > ExperienceTable.MaxLevel)
            {
                zeg("Level " + partyLevel + " bestaat niet; het gaat tot 100.");
                return false;
            }
            foreach (WhispInstance w in data.party)
            {
                if (w == null) continue;
                int oud = w.level;
                int oudLeven = w.currentHp;
                w.level = partyLevel;
                // Experience is set from the new level so that the two agree when the slot is
                // walked later. Hp is set after both.
                w.totalExperience = ExperienceTable.TotalExperienceForLevel(partyLevel);
                // Vol leven voor het nieuwe niveau.
                w.currentHp = w.MaxHp;
                SpeciesDefinition soort = w.Species;
                // This is only a warning; the level is applied and the copy goes ahead anyway.
                string evo = soort != null && !string.IsNullOrEmpty(soort.evolvesInto)
                          && soort.evolvesAtLevel > 0 && partyLevel >= soort.evolvesAtLevel
                    ? "   LET OP: deze soort evolueert op " + soort.evolvesAtLevel +
                      " en staat hier dus op een level waarop hij zelf niet bestaat"
                    : "";
                zeg("  " + w.DisplayName + ": level " + oud + " naar " + partyLevel +
                    ", leven " + oudLeven + " naar " + w.currentHp +
                    ", ervaring " + w.totalExperience + evo);
            }
        }

        // A dry run returns true after every check has passed. The level changes stay only in the
        // in-memory copy.
        if (dryRun)
        {
            zeg("Er is niets geschreven.");
            return true;
        }

        Directory.CreateDirectory(SavesDir);
        string naar = SlotPath(to);
        if (File.Exists(naar))
        {
            // Wat er stond, blijft bewaard naast de sleuf, met de tijd in de naam,
            // zodat de volgorde in Saves/ klopt met de volgorde waarin het er stond.
            string weg = naar + ".voor-kopie-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(naar, weg, true);
            zeg("Wat er in slot " + to + " stond, staat nu ook in " + Path.GetFileName(weg) + ".");
        }

        File.WriteAllText(naar, SaveGuard.Wrap(JsonUtility.ToJson(data)));

        // En nog een keer lezen, zoals het spel zelf doet.
        bool ok = TryReadValid(naar, out SaveData terug);
        zeg(ok ? "Geschreven, en slot " + to + " leest zichzelf terug: " + GetSummary(to)
               : "GESCHREVEN MAAR NIET TERUG TE LEZEN.");
        return ok && terug != null;
    }

    /// <summary>
    /// Any exception, a signature mismatch, JSON that does not parse to a SaveData, or an empty
    /// roomId all give false with data left null. Only signature mismatches and exceptions are
    /// logged.
    /// </summary>
    private static bool TryReadValid(string path, out SaveData data)
    {
        data = null;
        try
        {
            if (!File.Exists(path))
                return false;
            string json;
            if (!SaveGuard.TryUnwrap(File.ReadAllText(path), out json))
            {
                Debug.LogWarning("Save file '" + path + "' does not match its signature and was refused.");
                return false;
            }
            SaveData candidate = JsonUtility.FromJson<SaveData>(json);
            if (candidate == null || string.IsNullOrEmpty(candidate.roomId))
                return false;
            data = candidate;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not read save file '" + path + "': " + e.Message);
            return false;
        }
    }
}
