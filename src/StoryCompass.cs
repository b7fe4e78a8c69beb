using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A compass for the story: it knows what comes next and which door leads there.
///
/// - The bit that says where you are in the story is a plain table,
///   stage by stage, and it can be read on its own. TryCurrent takes the
///   flags as an argument, so it can be run over every stage without
///   touching the game.
/// - The bit that finds the way there walks every room's JSON.
/// </summary>
public static class StoryCompass
{
    /// <summary>
    /// The order of this table is the rule. TryCurrent takes the first stage whose requires flag is
    /// set and whose excludes flag is not, and each stage's excludes is the next stage's requires.
    /// So the answer moves down one row as each flag is set. Before chose_starter is set, or once
    /// black_whisp_met is set, no row matches.
    /// </summary>
    private static readonly Stage[] Stages =
    {
        new Stage("chose_starter", "polino_master_beaten", "polino_village", "polino_village",
                  "the first tournament hall is in Polino Village, east along the mountain road"),
        new Stage("polino_master_beaten", "polino_caverns_done", "polino_caverns_exit", "polino_village",
                  "the way on is down into the Polino Caverns, under Polino Village"),
        new Stage("polino_caverns_done", "rupon_master_beaten", "rupon_town", "rupon_town;polino_village",
                  "the second tournament hall is in Rupon Town, east of the Polino Hills"),
        new Stage("rupon_master_beaten", "whisker_reward_given", "whisker_bay", "whisker_bay;rupon_town",
                  "Whisker Bay is east through the grasslands and the dunes"),
        new Stage("whisker_reward_given", "tidegate_master_beaten", "whisker_rocks", "whisker_bay",
                  "the third tournament hall is out on the headland above Whisker Bay, past the pier and the cove"),
        new Stage("tidegate_master_beaten", "hyperdormia_lieutenant_beaten", "static_wastelands", "whisker_bay",
                  "the road inland from Whisker Bay goes to the Static Wastelands, and the plant standing in them"),
        new Stage("hyperdormia_lieutenant_beaten", "heliwatch_given", "static_hut", "whisker_bay",
                  "the man in the hut on the Static Wastelands is waiting to hear what you found"),
        new Stage("heliwatch_given", "ponthy_master_beaten", "ponthy_bay", "ponthy_bay;whisker_bay",
                  "the fourth tournament hall is in Ponthy Bay, north through the forest and past the lake"),
        new Stage("ponthy_master_beaten", "cairnfell_master_beaten", "cairnfell", "cairnfell;ponthy_bay",
                  "the fifth tournament hall is in Cairnfell, up through the old workings above Ponthy Bay"),
        new Stage("cairnfell_master_beaten", "rival_taken", "cairnfell", "cairnfell;ponthy_bay",
                  "there is something going on in Cairnfell that is not finished"),
        new Stage("rival_taken", "harmony_defeated", "harmony_lodge_atrium", "polino_village",
                  "the seam in the wall of the flooded gallery, down in the Polino Caverns"),
        new Stage("harmony_defeated", "scorch_master_beaten", "scorch_horizon", "scorch_horizon;whisker_bay",
                  "the sixth tournament hall is in Scorch Horizon, across the channel from the Whisker Bay pier"),
        new Stage("scorch_master_beaten", "scorch_expedition_done", "scorch_tournament_hall", "scorch_horizon;whisker_bay",
                  "Tournament Master Orrick, in the hall at Scorch Horizon, wants to take you up the mountain"),
        new Stage("scorch_expedition_done", "trench_twigstalk_home", "trenchmoor", "trenchmoor;scorch_horizon",
                  "Trenchmoor is east of Scorch Horizon, down the Ashvent and through Emberfall Valley"),
        new Stage("trench_twigstalk_home", "sedgewater_master_beaten", "sedgewater", "trenchmoor;scorch_horizon",
                  "the seventh tournament hall is in Sedgewater, over the causeway east of Trenchmoor"),
        new Stage("sedgewater_master_beaten", "feather_stamp_won", "serhexam", "serhexam;ponthy_bay",
                  "the eighth tournament hall is in Serhexam, over the tops above the Ponthy Hills"),
        new Stage("feather_stamp_won", "champion_crowned", "championship_hall", "whisker_bay",
                  "the championship arena is on Sunlaid Beach, across the channel from the Whisker Bay pier"),
        new Stage("champion_crowned", "black_whisp_summons", "testtown_your_house", "testtown",
                  "your own house in Pulse Town, and the television talking to itself in it"),
        new Stage("black_whisp_summons", "pyrebrute_settled", "ashvent_beyond", "scorch_horizon;whisker_bay",
                  "the first guardian is behind the wall of fire, down the Ashvent under Scorch Horizon"),
        new Stage("pyrebrute_settled", "brinebrute_settled", "whisker_pier", "whisker_bay",
                  "the second guardian is under the channel, and Captain Flinch on the Whisker Bay pier knows it"),
        new Stage("brinebrute_settled", "cairnbrute_settled", "marrowdeep_hollow", "ponthy_bay",
                  "the third guardian is in the Marrowdeep, through the split in the Marrow Face"),
        new Stage("cairnbrute_settled", "black_whisp_met", "testtown_lab", "testtown",
                  "the laboratory in Pulse Town, where all of this started")
    };

    /// <summary>One step of the story: the flag that starts it, the flag that
    /// ends it, the room it points at, the towns that can be flown to for it
    /// and the line that says where to go.</summary>
    public struct Stage
    {
        public string requires;
        public string excludes;
        public string room;
        public string[] flyTo;
        public string line;

        public Stage(string requires, string excludes, string room, string flyTo, string line)
        {
            this.requires = requires;
            this.excludes = excludes;
            this.room = room;
            // Towns are split on ';' and kept in order, so FlyableTown tries the first one first.
            // For example, "rupon_town;polino_village" gives two entries. A null or empty string
            // gives an empty array, not null.
            this.flyTo = string.IsNullOrEmpty(flyTo) ? new string[0] : flyTo.Split(';');
            this.line = line;
        }
    }

    #region Reading the doors

    /// <summary>The whole stage table, in order.</summary>
    public static Stage[] AllStages
    {
        get { return Stages; }
    }

    /// <summary>Where the story points next, from the flags already set, or
    /// false once no stage matches. Pure: no room is walked to answer it.</summary>
    public static bool TryCurrent(out Stage stage)
    {
        return TryCurrent(GameFlags.IsSet, out stage);
    }

    /// <summary>The same table with the flag reader passed in, so every
    /// stage can be read against any set of flags.</summary>
    public static bool TryCurrent(System.Func<string, bool> isSet, out Stage stage)
    {
        foreach (Stage s in Stages)
        {
            // An empty requires lets the stage match without any flag, and an empty excludes never
            // rules it out.
            if (!string.IsNullOrEmpty(s.requires) && !isSet(s.requires)) continue;
            if (!string.IsNullOrEmpty(s.excludes) && isSet(s.excludes)) continue;
            stage = s;
            return true;
        }
        // A default Stage has a null flyTo and null strings, so callers must check the return
        // value before using it.
        stage = default(Stage);
        return false;
    }

    #endregion

    #region The graph

    /// <summary>One hop out of a room: the door's own name, where it points,
    /// and the conditions that decide whether there is a hop at all from
    /// where you stand.</summary>
    private struct Hop
    {
        public string doorName;
        public string toRoom;     // the target map
        public string requiresFlag;
        public string blockedIfFlag;
        public string hiddenUntilFlag;
        public string codeOpensFlag;
        public bool requiresLicense;
    }

    // Every room in the game, read from its JSON the first time any compass
    // line is asked about a way there.
    private static Dictionary<string, List<Hop>> graph;

    /// <summary>
    /// The next FirstDoorTowards call rebuilds the whole map at once. WarmUp will also read it
    /// again.
    /// </summary>
    public static void Forget()
    {
        graph = null;
    }

    /// <summary>Reads the map a few rooms a frame; the result is kept only
    /// when nothing else has read it first.</summary>
    public static System.Collections.IEnumerator WarmUp()
    {
        if (graph != null) yield break;
        string dir = System.IO.Path.Combine(Application.streamingAssetsPath, "Rooms");
        // With no Rooms folder the graph stays null, so a later BuildGraph logs the warning and
        // settles on an empty map.
        if (!System.IO.Directory.Exists(dir)) yield break;
        Dictionary<string, List<Hop>> built = new Dictionary<string, List<Hop>>();
        string[] files = System.IO.Directory.GetFiles(dir, "*.json");
        float began = Time.realtimeSinceStartup;
        for (int i = 0; i < files.Length; i++)
        {
            Read(files[i], built);
            // This yields after every eighth file (i = 7, 15, ...). With 20 files it pauses twice.
            if (i % 8 == 7) yield return null;
        }
        // FirstDoorTowards may have run BuildGraph during one of the yields. That map is kept and
        // this one is dropped, so a map already in use is never swapped out.
        if (graph == null)
        {
            graph = built;
            Debug.Log("StoryCompass: map of " + graph.Count + " rooms read in the background in " + ((Time.realtimeSinceStartup - began) * 1000f).ToString("0") + " ms.");
        }
    }

    private static void BuildGraph()
    {
        // The graph is set before the folder check, so a missing folder leaves an empty map rather
        // than null. It is not read again on every call, and every search returns null.
        graph = new Dictionary<string, List<Hop>>();
        string dir = System.IO.Path.Combine(Application.streamingAssetsPath, "Rooms");
        if (!System.IO.Directory.Exists(dir))
        {
            Debug.LogWarning("StoryCompass: no " + dir + "; the compass has no map.");
            return;
        }
        float began = Time.realtimeSinceStartup;
        foreach (string file in System.IO.Directory.GetFiles(dir, "*.json"))
            Read(file, graph);
        Debug.Log("StoryCompass: map of " + graph.Count + " rooms read in " +
                  ((Time.realtimeSinceStartup - began) * 1000f).ToString("0") + " ms.");
    }

    // All four kinds of thing a room holds a way to another room in: a door,
    // a building, a prop that leads to a map, and a Ferry NPC whose
    // destination is a map.
    private static void Read(string file, Dictionary<string, List<Hop>> into)
    {
        RoomData data;
        try
        {
            // Any read or parse failure skips just this file. That room then never appears in the
            // graph, so no way is found to it or through it.
            data = JsonUtility.FromJson<RoomData>(System.IO.File.ReadAllText(file));
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("StoryCompass: could not read " + file + ": " + e.Message);
            return;
        }
        // Rooms without an id are left out. Doors that point at them are skipped during the
        // search.
        if (data == null || string.IsNullOrEmpty(data.id)) return;
        List<Hop> hops = new List<Hop>();
        if (data.doors != null)
            foreach (DoorData d in data.doors)
            {
                if (d == null || string.IsNullOrEmpty(d.targetMap)) continue;
                hops.Add(new Hop
                {
                    doorName = d.name, toRoom = d.targetMap,
                    requiresFlag = d.requiresFlag, blockedIfFlag = d.blockedIfFlag,
                    hiddenUntilFlag = d.hiddenUntilFlag, codeOpensFlag = d.codeOpensFlag,
                    requiresLicense = d.requiresLicense
                });
            }
        if (data.buildings != null)
            foreach (BuildingData b in data.buildings)
            {
                if (b == null || string.IsNullOrEmpty(b.targetMap)) continue;
                // Only doors carry the hidden, blocked, code and license conditions that Passable
                // checks. Buildings, props and ferries set none of them.
                hops.Add(new Hop { doorName = b.name, toRoom = b.targetMap,
                                   requiresFlag = b.requiresFlag });
            }
        if (data.props != null)
            foreach (PropData p in data.props)
            {
                if (p == null || string.IsNullOrEmpty(p.leadsToMap)) continue;
                hops.Add(new Hop { doorName = p.name, toRoom = p.leadsToMap,
                                   requiresFlag = p.requiresFlag });
            }
        if (data.npcs != null)
            foreach (NpcData n in data.npcs)
            {
                if (n == null || string.IsNullOrEmpty(n.ferryTargetMap)) continue;
                hops.Add(new Hop { doorName = n.name, toRoom = n.ferryTargetMap,
                                   requiresFlag = n.requiresFlag });
            }
        into[data.id] = hops;
    }

    /// <summary>
    /// Whether the player could take this hop now: it has appeared, is not
    /// blocked, its code is open and any license it wants is unlocked.
    /// </summary>
    private static bool Passable(Hop hop)
    {
        if (!string.IsNullOrEmpty(hop.hiddenUntilFlag) && !GameFlags.IsSet(hop.hiddenUntilFlag)) return false;
        if (!string.IsNullOrEmpty(hop.blockedIfFlag) && GameFlags.IsSet(hop.blockedIfFlag)) return false;
        if (!string.IsNullOrEmpty(hop.codeOpensFlag) && !GameFlags.IsSet(hop.codeOpensFlag)) return false;
        if (hop.requiresLicense && !License.IsUnlocked) return false;
        return true;
    }

    /// <summary>The name of the door to take from here that starts the
    /// shortest way to toRoom, or null when — walking only through doors
    /// that would let the player through — there is no way at all.</summary>
    public static string FirstDoorTowards(string fromRoom, string toRoom)
    {
        int unused;
        return FirstDoorTowards(fromRoom, toRoom, out unused);
    }

    /// <summary>The same question, with the length of the way: how many
    /// doors the way takes. Zero when there is no way at all.</summary>
    public static string FirstDoorTowards(string fromRoom, string toRoom, out int doors)
    {
        doors = 0;
        // Standing in the target room counts as no way, with doors left at zero.
        if (string.IsNullOrEmpty(fromRoom) || string.IsNullOrEmpty(toRoom) || fromRoom == toRoom) return null;
        if (graph == null) BuildGraph();
        // A room missing from the map, whether unknown or unreadable, ends the search at once.
        if (!graph.ContainsKey(fromRoom) || !graph.ContainsKey(toRoom)) return null;

        // Breadth-first, remembering for every room reached the first door
        // out of fromRoom that led there.
        Dictionary<string, string> viaDoor = new Dictionary<string, string>();
        Dictionary<string, int> steps = new Dictionary<string, int>();
        Queue<string> queue = new Queue<string>();
        // viaDoor doubles as the visited set. A room is entered there the moment it is first
        // reached, which is also by its shortest way.
        viaDoor[fromRoom] = null;
        steps[fromRoom] = 0;
        queue.Enqueue(fromRoom);
        while (queue.Count > 0)
        {
            string room = queue.Dequeue();
            foreach (Hop hop in graph[room])
            {
                if (string.IsNullOrEmpty(hop.toRoom) || viaDoor.ContainsKey(hop.toRoom)) continue;
                // Targets with no room file of their own are not walked into.
                if (!graph.ContainsKey(hop.toRoom)) continue;
                if (!Passable(hop)) continue;
                // Every room reached carries the door that left fromRoom at the start. For
                // example, A via "east" to B, then B to C: C also gets "east".
                string door = room == fromRoom ? hop.doorName : viaDoor[room];
                // The target is tested as soon as it is found, not when it is dequeued. Since
                // rooms are reached layer by layer, this is still the shortest way.
                if (hop.toRoom == toRoom)
                {
                    // One more than the room it was reached from. For A to B to C, that gives 2.
                    doors = steps[room] + 1;
                    return door;
                }
                viaDoor[hop.toRoom] = door;
                steps[hop.toRoom] = steps[room] + 1;
                queue.Enqueue(hop.toRoom);
            }
        }
        return null;
    }

    #endregion

    #region Stamp halls, reached by flying

    /// <summary>Whether the Heliwatch operator will take the passenger to this
    /// town from somewhere else: never to the room the passenger stands in,
    /// only once the Heliwatch has been given, and only to a listed town whose
    /// visited flag, if it has one, is set.</summary>
    public static bool CanFlyTo(string townRoom, string fromRoom)
    {
        if (string.IsNullOrEmpty(townRoom) || townRoom == fromRoom) return false;
        // Flying is only offered once the Heliwatch has been given.
        if (!GameFlags.IsSet("heliwatch_given")) return false;
        foreach (Heliwatch.Destination d in Heliwatch.All)
            if (d.room == townRoom) return string.IsNullOrEmpty(d.visitedFlag) || GameFlags.IsSet(d.visitedFlag);
        return false;
    }

    /// <summary>The first town of a stage's flyTo list the operator will
    /// take the passenger to, or null when there is none.</summary>
    public static string FlyableTown(Stage stage, string fromRoom)
    {
        // A default Stage from a failed TryCurrent has a null flyTo.
        if (stage.flyTo == null) return null;
        foreach (string town in stage.flyTo)
            if (CanFlyTo(town, fromRoom)) return town;
        return null;
    }

    /// <summary>The operator's own spoken name for the town, or the room's
    /// name when he has none for it.</summary>
    public static string TownName(string townRoom)
    {
        foreach (Heliwatch.Destination d in Heliwatch.All)
            if (d.room == townRoom) return d.spoken;
        // A room with no entry falls back to its own id.
        return townRoom;
    }

    #endregion
}
