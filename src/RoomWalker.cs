using System.Collections;
using UnityEngine;

/// <summary>
/// The base for the room-by-room walking tests: meldingen and hoofdstukken,
/// the printed result, and the chapter heading that goes to the log, so
/// each test's own file holds only the part that is actually different
/// about it.
/// </summary>
public abstract class RoomWalker : MonoBehaviour
{
    protected const float Speed = 4f;

    /// The test counts what it finds: every line that starts with "!!" is
    /// a melding, and a chapter with at least one melding counts as failed.
    private int step;
    /// <summary>
    /// These tallies are static, so every RoomWalker in a run adds to the same totals, and no shown
    /// code resets them. The step number, by contrast, is kept per instance.
    /// </summary>
    private static int meldingen;
    private static int hoofdstukken;
    private static int hoofdstukkenMetMelding;
    private static bool ditHoofdstukGemeld;

    protected static int Meldingen { get { return meldingen; } }

    protected void Chapter(string title)
    {
        // Each chapter starts unflagged, so a melding in it is counted as a failed chapter once,
        // however many follow.
        step++;
        hoofdstukken++;
        ditHoofdstukGemeld = false;
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(step + ". " + title.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    protected static void Say(string line)
    {
        // A null line is logged but never counted as a melding.
        if (line != null && line.StartsWith("!!"))
        {
            meldingen++;
            if (!ditHoofdstukGemeld)
            {
                ditHoofdstukGemeld = true;
                hoofdstukkenMetMelding++;
            }
        }
        Debug.Log(line);
    }

    protected static void Detail(string line) { Debug.Log("    " + line); }

    /// <summary>
    /// A step that was MEANT to find trouble: the meldingen it was told
    /// about are withdrawn and its chapter is scored as a pass.
    /// </summary>
    protected static void Verwacht(int meldingenErvoor)
    {
        // The caller reads Meldingen before the step that should fail. If nothing was reported
        // since, there is nothing to withdraw.
        if (meldingen == meldingenErvoor) return;
        meldingen = meldingenErvoor;
        if (ditHoofdstukGemeld)
        {
            ditHoofdstukGemeld = false;
            hoofdstukkenMetMelding--;
        }
    }

    protected static int Uitslag(string titel)
    {
        // "goed" counts chapters and "fout" counts meldingen. For example, 5 chapters with 3
        // meldingen all in one chapter prints "goed: 4   fout: 3".
        Debug.Log(titel + " -- goed: " + (hoofdstukken - hoofdstukkenMetMelding) + "   fout: " + meldingen);
        // Returns 0 only when there is no melding at all, and 1 otherwise.
        return meldingen == 0 ? 0 : 1;
    }

    protected static Transform Player
    {
        get { return LevelLoader.Instance != null ? LevelLoader.Instance.player : null; }
    }

    protected static string Where()
    {
        Transform player = Player;
        return player == null
            ? "(nergens)"
            : LevelLoader.Instance.CurrentRoomId + " op (" + player.position.x.ToString("0.0") + ", " + player.position.z.ToString("0.0") + ")";
    }

    protected static StoryObjectiveData Objective()
    {
        StoryObjectiveData objective = LevelLoader.Instance != null ? LevelLoader.Instance.GetCurrentStoryObjective() : null;
        Detail(objective != null
            ? "de aanwijzing: " + objective.label + "  ->  " + objective.targetName
            : "de aanwijzing zegt hier niets meer");
        return objective;
    }

    protected IEnumerator Arrive(string room, string spawn)
    {
        LevelLoader.Instance.LoadRoom(room, spawn);
        yield return Settle();
        Say("staat in " + Where());
        Objective();
    }

    /// <summary>
    /// A few frames for the loaded room to settle before the next thing
    /// asks where things are.
    /// </summary>
    protected static IEnumerator Settle()
    {
        // A fixed five frames, not a fixed time, so on a slow frame rate this waits longer in
        // seconds.
        for (int i = 0; i < 5; i++)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Where the named target is standing, or nothing when it cannot be
    /// found.
    /// </summary>
    protected static Vector3? Spot(string named)
    {
        Transform target = LevelLoader.Instance.ResolveNamedTarget(named);
        return target != null ? target.position : (Vector3?)null;
    }

    protected static string InTheWay(Vector3 direction)
    {
        Transform player = Player;
        if (player == null) return "iets";
        RaycastHit hit;
        // The ray starts half a unit above the player's position and reaches 2.5 units. "iets"
        // covers both no hit and no player.
        if (Physics.Raycast(player.position + Vector3.up * 0.5f, direction, out hit, 2.5f))
        {
            return hit.collider != null ? hit.collider.gameObject.name : "iets";
        }
        return "iets";
    }

    /// <summary>
    /// Walks toward a point: stops when within range, counts passing
    /// through a door as arriving, steps aside up to twice when the player
    /// stops getting closer, and gives up after that or when the time runs
    /// out. Time spent in a cutscene counts against the budget but not as
    /// being stuck.
    /// </summary>
    protected IEnumerator WalkTo(Vector3 target, float within, float maxSeconds, System.Action<bool> done, bool quiet = false)
    {
        Transform player = Player;
        CharacterController character = player != null ? player.GetComponent<CharacterController>() : null;
        if (player == null || character == null)
        {
            Say("!! er is geen speler om mee te lopen.");
            done(false);
            yield break;
        }

        string startRoom = LevelLoader.Instance.CurrentRoomId;
        // best starts at MaxValue so the first measurement always counts as progress.
        float best = float.MaxValue;
        float stalled = 0f;
        float spent = 0f;
        int sidesteps = 0;
        Vector3 last = player.position;
        while (spent < maxSeconds)
        {
            /// A cutscene holds the player still for its whole length:
            /// wait it out, then start measuring progress afresh.
            if (GameplayInput.CutscenePlaying)
            {
                // The cutscene wait is also bounded by the time budget, so a cutscene that never
                // ends still finishes the walk.
                while (GameplayInput.CutscenePlaying && spent < maxSeconds)
                {
                    spent += Time.deltaTime;
                    yield return null;
                }
                best = float.MaxValue;
                stalled = 0f;
                sidesteps = 0;
                continue;
            }

            Vector3 delta = target - player.position;
            // The height difference is dropped, so a target above or below the player can still be
            // reached.
            delta.y = 0f;
            float distance = delta.magnitude;
            if (distance <= within)
            {
                Detail("er, na " + spent.ToString("0.0") + " seconden lopen");
                done(true);
                yield break;
            }

            // CharacterController.Move applies no gravity of its own. The constant downward 6
            // keeps the player pressed to the ground while moving at Speed horizontally.
            character.Move((delta.normalized * Speed + Vector3.down * 6f) * Time.deltaTime);

            /// Walking through a door counts as arriving.
            if (LevelLoader.Instance.CurrentRoomId != startRoom)
            {
                Detail("liep een deur binnen en staat nu in " + LevelLoader.Instance.CurrentRoomId);
                done(true);
                yield break;
            }

            // Progress has to beat the best distance by more than 0.05 to reset the stall timer,
            // so slow creeping still counts as stuck.
            if (distance < best - 0.05f)
            {
                best = distance;
                stalled = 0f;
            }
            else
            {
                stalled += Time.deltaTime;
                // Close to the mark the player gets more time before it
                // counts as stuck than further away.
                float giveUp = distance <= 2f ? 4f : 1.5f;
                if (stalled > giveUp)
                {
                    if (sidesteps < 2)
                    {
                        sidesteps++;
                        // Cross(up, dir) lies flat and at right angles to the walking direction.
                        // If something is within 4 units on that side, the player steps the other
                        // way instead.
                        Vector3 aside = Vector3.Cross(Vector3.up, delta.normalized);
                        if (Physics.Raycast(player.position + Vector3.up * 0.5f, aside, 4f))
                        {
                            aside = -aside;
                        }
                        Detail("staat tegen " + InTheWay(delta.normalized) + " en stapt opzij");
                        // 1.2 seconds at Speed 4 is about 4.8 units aside, and that time counts
                        // against the walk's budget.
                        float sideTime = 0f;
                        while (sideTime < 1.2f)
                        {
                            character.Move((aside * Speed + Vector3.down * 6f) * Time.deltaTime);
                            sideTime += Time.deltaTime;
                            spent += Time.deltaTime;
                            yield return null;
                        }
                        // Stepping aside can increase the distance, so progress is measured afresh
                        // from here.
                        best = float.MaxValue;
                        stalled = 0f;
                        continue;
                    }
                    if (quiet)
                    {
                        Detail("komt niet verder: " + InTheWay(delta.normalized) + " staat ertussen.");
                    }
                    else
                    {
                        Say("!! VAST. Nog " + distance.ToString("0.0") + " meter te gaan en het gaat niet verder: " + InTheWay(delta.normalized) + " staat ertussen.");
                    }
                    done(false);
                    yield break;
                }
            }

            // last feeds only the timeout message. Its distance there is 3D, unlike the flattened
            // arrival check.
            last = player.position;
            spent += Time.deltaTime;
            yield return null;
        }
        /// Running out of time is a melding, unless the walk is quiet.
        if (quiet)
        {
            Detail("niet aangekomen binnen " + maxSeconds.ToString() + " seconden, nog " + Vector3.Distance(last, target).ToString("0.0") + " meter te gaan.");
        }
        else
        {
            Say("!! niet aangekomen binnen " + maxSeconds.ToString() + " seconden, nog " + Vector3.Distance(last, target).ToString("0.0") + " meter te gaan.");
        }
        done(false);
    }

    /// <summary>
    /// Where a door `Door_<X>` is best walked to head-on, worked out from
    /// the four walls `<X>_Wall_North/South/East/West` around it: a point
    /// three units out from the door, on the side away from the building's
    /// centre. Nothing when the walls are not there, the door sits at the
    /// centre, or the player is already inside.
    /// </summary>
    protected static Vector3? DoorApproach(string doorObjectName, Vector3 doorPosition)
    {
        if (!doorObjectName.StartsWith("Door_"))
        {
            return null;
        }

        string prefix = doorObjectName.Substring("Door_".Length);
        GameObject north = GameObject.Find(prefix + "_Wall_North");
        GameObject south = GameObject.Find(prefix + "_Wall_South");
        GameObject east = GameObject.Find(prefix + "_Wall_East");
        GameObject west = GameObject.Find(prefix + "_Wall_West");
        if (north == null || south == null || east == null || west == null)
        {
            return null;
        }

        // The centre lies midway between the opposite walls, at the door's height. For example,
        // east x=10 and west x=-6 give centre x=2 and halfX=8.
        Vector3 centre = new Vector3(
            (east.transform.position.x + west.transform.position.x) * 0.5f,
            doorPosition.y,
            (north.transform.position.z + south.transform.position.z) * 0.5f);
        float halfX = Mathf.Abs(east.transform.position.x - centre.x);
        float halfZ = Mathf.Abs(north.transform.position.z - centre.z);

        Vector3 outward = doorPosition - centre;
        outward.y = 0f;
        // A door within 0.1 of the centre gives no usable outward direction.
        if (outward.sqrMagnitude < 0.01f)
        {
            return null;
        }

        /// A player who is already indoors wants the door, not a point
        /// outside it.
        Transform player = Player;
        if (player != null)
        {
            // The walls' positions serve as the box edges, and standing exactly on one counts as
            // inside.
            bool inside = Mathf.Abs(player.position.x - centre.x) <= halfX
                && Mathf.Abs(player.position.z - centre.z) <= halfZ;
            if (inside)
            {
                return null;
            }
        }

        Vector3 outside = outward.normalized;

        return doorPosition + outside * 3f;
    }

    /// <summary>
    /// Walks to a room object by name, through LevelLoader's own resolver.
    /// A door is first approached head-on from outside, then walked into.
    /// </summary>
    protected IEnumerator WalkToNamed(string named, float within, float maxSeconds, System.Action<bool> done, bool quiet = false)
    {
        Transform target = LevelLoader.Instance.ResolveNamedTarget(named);
        if (target == null)
        {
            Say("!! er is hier niets dat zo heet: " + named);
            done(false);
            yield break;
        }

        var where = target.position;
        Say("-> loopt naar " + named + ", " + Vector3.Distance(Player.position, where).ToString("0") + " meter");
        Vector3? approach = DoorApproach(target.name, where);
        // The approach is skipped when the player is already within 2 of it. Each leg gets the
        // full maxSeconds, so the whole walk can take up to twice that.
        if (approach.HasValue && Vector3.Distance(Player.position, approach.Value) > 2f)
        {
            bool approached = false;
            yield return WalkTo(approach.Value, 1.5f, maxSeconds, r => approached = r, quiet);
            if (!approached)
            {
                done(false);
                yield break;
            }
            Detail("staat voor de deur, aan de kant waar hij op uitkomt");
        }
        yield return WalkTo(where, within, maxSeconds, done, quiet);
    }

    /// <summary>
    /// Walks into a named building through its door, then back out through
    /// the named door inside, and reports where the player ends up.
    /// </summary>
    protected IEnumerator InAndOut(string building, string doorBack)
    {
        string buiten = LevelLoader.Instance.CurrentRoomId;
        bool ok = false;
        // A reach of 0.3 effectively means walking into the door. WalkTo also reports success as
        // soon as the room changes.
        yield return WalkToNamed(building, 0.3f, 40f, r => ok = r, false);
        if (!ok) yield break;
        yield return Settle();
        // WalkTo reports success both on reaching the point and on changing room. A success that
        // leaves the room unchanged therefore means the player stood at the door without going in.
        if (LevelLoader.Instance.CurrentRoomId == buiten)
        {
            Say("!! stond bij de deur van " + building + " en kwam niet binnen.");
            yield break;
        }
        Say("binnen: " + Where());

        yield return WalkToNamed(doorBack, 0.3f, 40f, r => ok = r, false);
        // The way back is not checked for a room change; the printed location shows where the
        // player ended up.
        if (!ok) yield break;
        yield return Settle();
        Say("weer buiten: " + Where());
        Objective();
    }
}
