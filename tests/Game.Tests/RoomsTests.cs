using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The room files under StreamingAssets/Rooms, whichever there are: each one builds, every way out
/// lands on a spawn point that exists, the story compass finds the way to each stage whose room
/// exists, and a door walked into carries the player through.
/// </summary>
public class RoomsTests
{
    static string RoomsFolder
    {
        get { return Path.Combine(Application.streamingAssetsPath, "Rooms"); }
    }

    static List<string> RoomIds()
    {
        return Directory.GetFiles(RoomsFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(id => id).ToList();
    }

    /// <summary>A loader with a player that walks on a CharacterController, as the game builds them.</summary>
    static LevelLoader NewLoader()
    {
        GameObject player = new GameObject("Player");
        player.AddComponent<CharacterController>();
        LevelLoader loader = new GameObject("Game").AddComponent<LevelLoader>();
        loader.player = player.transform;
        return loader;
    }

    [Fact]
    public void EveryRoomBuildsAndEveryWayOutLandsOnASpawnPoint()
    {
        TestWorld.Fresh();
        LevelLoader loader = NewLoader();
        List<string> wrong = new List<string>();
        Assert.Contains(loader.startingRoom, RoomIds());

        foreach (string id in RoomIds())
        {
            RoomData room = LevelLoader.ReadRoomData(id);
            if (room == null || room.id != id) { wrong.Add(id + ": does not read, or its id is not its file name"); continue; }
            if (!loader.LoadRoom(id) || loader.CurrentRoomId != id) wrong.Add(id + ": LoadRoom failed");

            // Every kind of way out the story compass walks: doors, buildings, props and ferries.
            var exits = new List<(string what, string map, string spawn)>();
            foreach (DoorData d in room.doors ?? new DoorData[0]) exits.Add(("door " + d.name, d.targetMap, d.targetSpawnPoint));
            foreach (BuildingData b in room.buildings ?? new BuildingData[0]) exits.Add(("building " + b.name, b.targetMap, b.targetSpawnPoint));
            foreach (PropData p in room.props ?? new PropData[0])
                if (!string.IsNullOrEmpty(p.leadsToMap)) exits.Add(("prop " + p.name, p.leadsToMap, p.leadsToSpawnPoint));
            foreach (NpcData n in room.npcs ?? new NpcData[0])
                if (!string.IsNullOrEmpty(n.ferryTargetMap)) exits.Add(("ferry " + n.name, n.ferryTargetMap, n.ferryTargetSpawnPoint));

            foreach (var exit in exits)
            {
                RoomData target = string.IsNullOrEmpty(exit.map) ? null : LevelLoader.ReadRoomData(exit.map);
                if (target == null) { wrong.Add(id + ", " + exit.what + ": no room '" + exit.map + "'"); continue; }
                SpawnPointData[] spawns = target.spawnPoints ?? new SpawnPointData[0];
                // An empty spawn id stands the player on the target's first spawn point.
                bool lands = string.IsNullOrEmpty(exit.spawn) ? spawns.Length > 0 : spawns.Any(s => s.id == exit.spawn);
                if (!lands) wrong.Add(id + ", " + exit.what + ": " + exit.map + " has no spawn point '" + exit.spawn + "'");
            }
        }

        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    [Fact]
    public void TheCompassFindsTheWayToEveryStageWhoseRoomExists()
    {
        TestWorld.Fresh();
        string start = NewLoader().startingRoom;
        bool unlocked = License.UnlockedForTesting;
        License.UnlockedForTesting = true;
        StoryCompass.Forget();
        List<string> rooms = RoomIds();
        List<string> flags = new List<string>();
        List<string> wrong = new List<string>();

        foreach (StoryCompass.Stage stage in StoryCompass.AllStages)
        {
            // The flags of that point in the story: every stage so far has been started.
            flags.Add(stage.requires);
            GameFlags.RestoreAll(flags.ToArray());
            // A stage counts once its room and the towns it names to fly to are all written.
            if (!rooms.Contains(stage.room) || !stage.flyTo.All(rooms.Contains)) continue;

            // From wherever the player can walk to from home, a door leads on towards the stage.
            foreach (string from in rooms)
            {
                if (from == stage.room) continue;
                bool walkable = from == start || StoryCompass.FirstDoorTowards(start, from) != null;
                if (walkable && StoryCompass.FirstDoorTowards(from, stage.room) == null)
                    wrong.Add(stage.requires + ": no way from " + from + " to " + stage.room);
            }
        }

        GameFlags.RestoreAll(null);
        License.UnlockedForTesting = unlocked;
        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    [Fact]
    public void ADoorWalkedIntoCarriesThePlayerToTheNextRoom()
    {
        TestWorld.Fresh();
        LevelLoader loader = NewLoader();
        Transform player = loader.player;
        CharacterController walker = player.GetComponent<CharacterController>();
        string start = loader.startingRoom;
        Assert.True(loader.LoadRoom(start));
        DoorData door = loader.CurrentRoom.doors[0];

        // Walk straight at the door, a walking pace a frame, until a room change.
        bool through = TestWorld.Until(() =>
        {
            if (loader.CurrentRoomId != start) return true;
            Vector3 way = door.position.ToVector3() - player.position;
            way.y = 0f;
            walker.Move(way.normalized * 0.15f);
            return false;
        }, 20f);

        Assert.True(through, "still in " + loader.CurrentRoomId + " at " + player.position);
        Assert.Equal(door.targetMap, loader.CurrentRoomId);
        Vector3 spawn = loader.CurrentRoom.spawnPoints.First(s => s.id == door.targetSpawnPoint).position.ToVector3();
        Assert.True(Vector3.Distance(spawn, player.position) < 0.01f, "stands at " + player.position + ", not " + spawn);
    }
}
