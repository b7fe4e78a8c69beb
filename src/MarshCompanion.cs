using UnityEngine;

/// <summary>
/// The Twigstalk Tibb gives the party.
///
/// Not a member of the party: a name, a gameobject trailing behind the player,
/// and nothing to fight or choose. He keeps to the rooms listed below; taken
/// anywhere else he turns back and the following ends.
/// </summary>
public static class MarshCompanion
{
    /// <summary>Set the moment Tibb agrees to follow; cleared when he turns back.</summary>
    public const string FollowingFlag = "trench_twigstalk_following";

    /// <summary>Set when he is home; while it is set he no longer follows.</summary>
    public const string HomeFlag = "trench_twigstalk_home";

    public const string AskedFlag  = "trench_tibb_asked";
    public const string Species    = "Twigstalk";
    public const string DisplayName = "Tibb's Twigstalk";

    /// <summary>The rooms he will go into. Nowhere else takes him in.</summary>
    static readonly string[] Allowed =
    {
        "trenchmoor",
        "trenchmoor_swamp",
        "trenchmoor_hospital",
        "trenchmoor_house_sweetwater",
        "trenchmoor_house_stilts",
        "trenchmoor_house_boardwright",
    };

    /// <summary>
    /// Home does not clear FollowingFlag, so HomeFlag alone must be enough to keep Following false
    /// from then on.
    /// </summary>
    public static bool Following
        => GameFlags.IsSet(FollowingFlag) && !GameFlags.IsSet(HomeFlag);

    public static bool AllowedIn(string roomId)
    {
        // A null or empty room id never counts as allowed, so OnRoomLoaded with no id turns him
        // back.
        if (string.IsNullOrEmpty(roomId)) return false;
        // The match is exact and case-sensitive against the list above.
        foreach (var r in Allowed) if (r == roomId) return true;
        return false;
    }

    /// <summary>Tibb agreed to it.</summary>
    public static void Start()
    {
        GameFlags.Set(FollowingFlag);
        Debug.Log("MarshCompanion: the Twigstalk is following.");
    }

    /// <summary>He is home: the flag is set and the follower is removed
    /// from the room at once.</summary>
    public static void Home()
    {
        GameFlags.Set(HomeFlag);
        if (LevelLoader.Instance != null) LevelLoader.Instance.RemoveCompanionNow();
        Debug.Log("MarshCompanion: the Twigstalk is home.");
    }

    public static GameObject Spawn(Transform player)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "MarshFollower_Twigstalk";
        go.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
        // He appears 2 units behind the player, at the player's height. Without a player he
        // appears at x and z of zero, 1 unit up.
        Vector3 behind = player != null ? player.position - player.forward * 2f : Vector3.zero;
        go.transform.position = new Vector3(behind.x, player != null ? player.position.y : 1f, behind.z);
        // The collider is switched off so the follower cannot block or push the player along the
        // way.
        var col = go.GetComponent<Collider>(); if (col != null) col.enabled = false;
        var follower = go.AddComponent<MarshFollower>();
        follower.player = player;
        return go;
    }

    /// <summary>
    /// Called when a room has finished loading. If Tibb is following and
    /// the new room is not one he will go to, he stays behind and the
    /// following ends there.
    /// </summary>
    public static void OnRoomLoaded(string roomId)
    {
        // This is checked after every load, so leaving the listed rooms by any route ends the
        // following.
        if (Following && !AllowedIn(roomId)) TurnBack(roomId);
    }

    /// <summary>He will not come any further than this and turns back.</summary>
    public static void TurnBack(string leftFor)
    {
        // This guard keeps the turn-back line to a single time, and keeps it silent once he is
        // home.
        if (!Following) return;
        GameFlags.Clear(FollowingFlag);
        Debug.Log($"MarshCompanion: the Twigstalk turned back ({leftFor}).");
        SapiSpeech.Speak(Taal.Tekst("Behind you the Twigstalk stops. He will not come any further than this, and after a moment you hear him going back the way you both came."));
    }
}

/// <summary>Follows the player at a distance, at a walking pace rather than
/// snapping to the player's heels.</summary>
public class MarshFollower : MonoBehaviour
{
    public Transform player;
    public float comfortable = 2.5f;
    public float hurryAt     = 7f;
    public float walkSpeed   = 3.2f;
    public float runSpeed    = 5.4f;

    void Update()
    {
        if (player == null) return;

        Vector3 here = transform.position;
        Vector3 there = player.position;
        // Only horizontal distance counts. The follower keeps its own height, as the last line
        // shows.
        Vector3 away = new Vector3(there.x - here.x, 0f, there.z - here.z);
        float distance = away.magnitude;

        if (distance <= comfortable) return;

        // He hurries when he is left behind.
        float speed = distance > hurryAt ? runSpeed : walkSpeed;

        Vector3 step = away.normalized * (speed * Time.deltaTime);
        // Never closer to the player than the comfortable gap.
        float room = distance - comfortable;
        // Example: at distance 2.6, with a 0.1 s frame, a walking step of 0.32 is cut to 0.1. He
        // stops at exactly 2.5 and never overshoots.
        if (step.magnitude > room) step = away.normalized * room;

        transform.position = new Vector3(here.x + step.x, here.y, here.z + step.z);
    }
}
