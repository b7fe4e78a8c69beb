/*
 * Stores the UTC tick time of each trainer's last fight and answers cooldown questions from it,
 * including the remaining wait as wording built through Taal.Tekst. Recording a fight, polling or
 * querying a cooldown first runs WatchTheClock. That method compares how far the UTC clock moved
 * with how far Unity's realtime moved since the last check, and shifts every stored fight time by
 * the difference. This way, changing the system clock while the game runs neither shortens nor
 * lengthens a wait. ToArray, LastSeenUtcTicks and RestoreAll carry the table and the last clock
 * reading across a save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TrainerRegistry
{
    [Serializable]
    public class Record
    {
        public string trainerId;
        public long lastFoughtUtcTicks;
    }

    /// <summary>
    /// The UTC reading and lastCheckedRealtime are taken together and compared as a pair. A value
    /// of 0 here means no reading has been taken yet.
    /// </summary>
    private static long lastSeenUtcTicks;
    private static float lastCheckedRealtime;

    private static readonly Dictionary<string, long> lastFought = new Dictionary<string, long>();
    public static void Reset()
    {
        lastFought.Clear();
        lastSeenUtcTicks = DateTime.UtcNow.Ticks;
    }

    public static void RecordFought(string trainerId)
    {
        if (string.IsNullOrEmpty(trainerId)) return;
        WatchTheClock();
        lastFought[trainerId] = DateTime.UtcNow.Ticks;
    }

    public static bool HasEverFought(string trainerId)
    {
        return !string.IsNullOrEmpty(trainerId) && lastFought.ContainsKey(trainerId);
    }

    public static bool IsReady(string trainerId, int cooldownMinutes)
    {
        return SecondsRemaining(trainerId, cooldownMinutes) <= 0;
    }

    public static long SecondsRemaining(string trainerId, int cooldownMinutes)
    {
        if (string.IsNullOrEmpty(trainerId) || cooldownMinutes <= 0) return 0;
        WatchTheClock();

        long last;
        if (!lastFought.TryGetValue(trainerId, out last)) return 0;

        // Integer division drops partial seconds from the elapsed time.
        long elapsed = (DateTime.UtcNow.Ticks - last) / TimeSpan.TicksPerSecond;
        long window = (long)cooldownMinutes * 60L;
        // For example, a 30-minute cooldown with 100 s elapsed leaves 1800 - 100 = 1700 seconds.
        return Math.Max(0L, window - elapsed);
    }

    public static string SpokenRemaining(string trainerId, int cooldownMinutes)
    {
        long seconds = SecondsRemaining(trainerId, cooldownMinutes);
        // Anything up to 60 seconds is reported as less than a minute. Longer waits round up to
        // whole minutes, so 61 s becomes (61 + 59) / 60 = 2 minutes.
        if (seconds <= 60) return Taal.Tekst("less than a minute");

        return SpokenLength((seconds + 59) / 60);
    }

    public static string SpokenLength(long minutes)
    {
        if (minutes <= 0) return Taal.Tekst("no time at all");

        long hours = minutes / 60;
        long rest = minutes % 60;
        // Singular or plural wording is chosen by the exact count. For example, 125 minutes gives
        // hours 2 and rest 5, and both parts are joined through "{0} and {1}".
        string hoursPart = Taal.Tekst(hours == 1 ? "{0} hour" : "{0} hours", hours);
        string minutesPart = Taal.Tekst(rest == 1 ? "{0} minute" : "{0} minutes", rest);

        if (hours == 0) return minutesPart;
        if (rest == 0) return hoursPart;
        return Taal.Tekst("{0} and {1}", hoursPart, minutesPart);
    }

    private static void WatchTheClock()
    {
        long now = DateTime.UtcNow.Ticks;
        if (lastSeenUtcTicks == 0L)
        {
            lastSeenUtcTicks = now;
            lastCheckedRealtime = Time.realtimeSinceStartup;
            return;
        }

        long utcPassed = now - lastSeenUtcTicks;
        // Unity's realtime is in float seconds and is converted to ticks here. The 5-second
        // tolerance absorbs small drift between the two clocks.
        long gamePassed = (long)((Time.realtimeSinceStartup - lastCheckedRealtime) * (float)TimeSpan.TicksPerSecond);
        long tolerance = TimeSpan.TicksPerSecond * 5L;
        // If UTC moved 3600 s while the game ran for only 10 s, the skew is about 3590 s. Adding
        // that to every fight time leaves each elapsed time as it would have been.
        long skew = utcPassed - gamePassed;

        // More UTC time than game time passed, beyond what loading time explains: the clock was wound on (or syncing it jumped).
        // Less means it was wound back, which must not make a cooldown that already ran out count again.
        // Either way the waits are carried by exactly the change in the gap, rather than patched per fight or guessed at.
        if (Math.Abs(skew) > tolerance)
        {
            // The keys are copied first because assigning dictionary entries while enumerating
            // Keys would throw.
            List<string> trainers = new List<string>(lastFought.Keys);
            for (int i = 0; i < trainers.Count; i++) lastFought[trainers[i]] += skew;
            Debug.Log("Clock moved by " + (skew / TimeSpan.TicksPerSecond) + " seconds that the game did not run for; trainer waits kept as they were.");
        }

        // Both readings are re-anchored on every call, so the next skew is measured only from this
        // point.
        lastSeenUtcTicks = now;
        lastCheckedRealtime = Time.realtimeSinceStartup;
    }

    public static void Poll()
    {
        WatchTheClock();
    }

    public static Record[] ToArray()
    {
        List<Record> records = new List<Record>();
        foreach (KeyValuePair<string, long> entry in lastFought)
        {
            records.Add(new Record { trainerId = entry.Key, lastFoughtUtcTicks = entry.Value });
        }

        return records.ToArray();
    }

    public static void RestoreAll(Record[] saved, long savedLastSeenUtcTicks)
    {
        lastFought.Clear();
        if (saved != null)
        {
            for (int i = 0; i < saved.Length; i++)
            {
                Record entry = saved[i];
                if (entry == null || string.IsNullOrEmpty(entry.trainerId)) continue;
                lastFought[entry.trainerId] = entry.lastFoughtUtcTicks;
            }
        }

        // A missing or zero saved reading falls back to the current time, which skips the
        // backward-clock check below.
        lastSeenUtcTicks = savedLastSeenUtcTicks > 0L ? savedLastSeenUtcTicks : DateTime.UtcNow.Ticks;
        lastCheckedRealtime = Time.realtimeSinceStartup;

        long now = DateTime.UtcNow.Ticks;
        // Time that passed while the game was closed counts toward cooldowns. A clock reading
        // earlier than the save instead shifts every fight time back by the gap. Saved at T and
        // loaded at T - 1 h, each elapsed time equals what it was at T.
        if (now < lastSeenUtcTicks)
        {
            long move = lastSeenUtcTicks - now;
            List<string> trainers = new List<string>(lastFought.Keys);
            for (int i = 0; i < trainers.Count; i++) lastFought[trainers[i]] -= move;
            Debug.Log("The clock reads earlier than when this game was saved; trainer waits kept as they were.");
        }

        // This anchors to the load moment, matching lastCheckedRealtime, so WatchTheClock measures
        // from here.
        lastSeenUtcTicks = now;
    }

    public static long LastSeenUtcTicks
    {
        get { return lastSeenUtcTicks; }
    }
}
