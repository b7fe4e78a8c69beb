/*
 * Handles using the lodge's machines, the charge case and the manual, and plays the scenes with
 * the rival in the cell, all driven by shared GameFlags and PlayerInventory. Manual only works
 * once "lodge_briefed" is set, and the "lodge_manual_read" flag it sets is what lets Case hand out
 * charges and Machine take them. Case gives out a single charge at a time, so the player goes back
 * and forth between the store room and the frames until four charge flags are set. LodgeRival runs
 * one coroutine per use, choosing its scene from the same flags, and its last scene sets the
 * closing flags and loads the hills.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the things in the Harmony Lodge do when somebody uses them.
///
/// The machines are found and counted first. Once the manual has been read,
/// each machine takes a demolition charge from the case in the store room,
/// one at a time, until all four frames have one set against them.
/// </summary>
public static class LodgeProps
{
    /// <summary>
    /// Target count, compared against both HarmonyLodge.MachinesFound and HarmonyLodge.ChargesSet.
    /// </summary>
    private const int FramesToDestroy = 4;

    /// <summary>
    /// Flags are keyed by the short room name from ShortName, so a full room id and its short form
    /// reach the same machine.
    /// </summary>
    public static void Machine(string roomId)
    {
        string room = ShortName(roomId);
        // Checked first, so a frame that already has a charge keeps it and consumes nothing, even
        // when the player is holding another charge.
        if (GameFlags.IsSet(HarmonyLodge.ChargeSetFlag(room)))
        {
            SapiSpeech.Speak(Taal.Tekst("Your charge is already against the frame here, low down by the feet, with the detonator set. Leave it alone."));
            return;
        }

        // Set on every use that gets past the charge check, before or after the manual has been
        // read.
        GameFlags.Set(HarmonyLodge.MachineFoundFlag(room));

        if (!GameFlags.IsSet("lodge_manual_read"))
        {
            // The count includes the machine just marked. At three found the sentence ends " That
            // is three of them so far."; at four or more it ends with the "fourth" line instead.
            // Each tail starts with a space so it joins the main sentence.
            int found = HarmonyLodge.MachinesFound();
            string many = found >= FramesToDestroy
                ? Taal.Tekst(" That is the fourth. There are no more.")
                : Taal.Tekst(" That is {0} of them so far.", Number(found));
            SapiSpeech.Speak(Taal.Tekst("Coils, glass, and a cradle in the middle exactly the size of a Whisp. The whole frame is live and it is not doing anything at the moment, which somehow makes it worse.") + many);
            return;
        }

        // Only one charge can be held at a time, because Case refuses to hand out another while
        // one is carried.
        if (!PlayerInventory.Has("Demolition Charge"))
        {
            SapiSpeech.Speak(Taal.Tekst("You know what to do with this now, and you are not carrying anything to do it with. The case is in the store room."));
            return;
        }

        // Remove the charge, then set this frame's flag, then clear "lodge_has_charges", which
        // Case sets when it hands one out; with one charge at a time, clearing it means none is
        // now carried.
        PlayerInventory.RemoveByName("Demolition Charge");
        GameFlags.Set(HarmonyLodge.ChargeSetFlag(room));
        GameFlags.Clear("lodge_has_charges");

        // Counted after this frame's flag is set, so it includes this charge. The second frame
        // gives "That is two armed."; the fourth gives the last-charge line.
        int set = HarmonyLodge.ChargesSet();
        if (set < FramesToDestroy)
        {
            SapiSpeech.Speak(Taal.Tekst("You press the charge against the frame, low down where the feet are bolted, and set the detonator. It gives one short tone and then nothing. That is {0} armed. Nothing happens until all four are.", Number(set)));
        }
        else
        {
            SapiSpeech.Speak(Taal.Tekst("You press the last charge against the frame and set the detonator."));
        }
        Debug.Log("Harmony Lodge: charge set in " + room + " (" + set + " of " + FramesToDestroy + ").");
    }

    /// <summary>
    /// Marks the store room found even before the manual is read. The order of refusals matters:
    /// not yet understood, already holding a charge, then every frame done; only past all three is
    /// a charge added.
    /// </summary>
    public static void Case()
    {
        GameFlags.Set("lodge_store_found");

        if (!GameFlags.IsSet("lodge_manual_read"))
        {
            SapiSpeech.Speak(Taal.Tekst("A flat grey case, bolted shut. The word stencilled across it is short and there is a great deal of red around it. Whatever is in here, it is not blankets, and you would not know what to do with it if it were open."));
            return;
        }

        if (PlayerInventory.Has("Demolition Charge"))
        {
            SapiSpeech.Speak(Taal.Tekst("You already have one out of the case. Use that one first."));
            return;
        }

        // Guards against handing out a charge with no frame left to take it.
        if (HarmonyLodge.ChargesSet() >= FramesToDestroy)
        {
            SapiSpeech.Speak(Taal.Tekst("The case is empty, and every frame in this building has something against it."));
            return;
        }

        // A new charge item is added on each successful use, which pairs with the removal in
        // Machine.
        PlayerInventory.Add(HarmonyLodge.NewCharge());
        GameFlags.Set("lodge_has_charges");
        SapiSpeech.Speak(Taal.Tekst("The bolts come out with a coin. Inside, packed in foam, are four bricks of something dense in waxed paper, each with a detonator taped to it. You take one. It is heavier than it looks and you carry it in both hands."));
        Debug.Log("Harmony Lodge: a charge taken from the case.");
    }

    /// <summary>
    /// The binder only turns up after "lodge_briefed" is set; before that the shelf cannot be
    /// searched.
    /// </summary>
    public static void Manual()
    {
        if (GameFlags.IsSet("lodge_manual_read"))
        {
            SapiSpeech.Speak(Taal.Tekst("The binder is in your key items. You can hear it again from the bag."));
            return;
        }

        if (!GameFlags.IsSet("lodge_briefed"))
        {
            SapiSpeech.Speak(Taal.Tekst("Ring binders, all grey, all identical, none of them labelled. There must be four hundred of them and you have no reason to open any one in particular."));
            return;
        }

        // Adds the binder and sets "lodge_manual_read". That flag switches Machine and Case into
        // their charge-setting paths and changes which line Waiting picks.
        PlayerInventory.Add(HarmonyLodge.NewManual());
        GameFlags.Set("lodge_manual_read");
        Debug.Log("Harmony Lodge: the manual has been found and read.");

        // The manual itself is heard from the key items; this is only where it was.
        SapiSpeech.Speak(Taal.Tekst("Fourth shelf, seventh from the left, and it is not even hidden."));
    }

    /// <summary>
    /// "harmony_lodge_cellar" becomes "cellar". A null or empty id, or one without the prefix, is
    /// returned unchanged.
    /// </summary>
    private static string ShortName(string roomId)
    {
        const string prefix = "harmony_lodge_";
        return !string.IsNullOrEmpty(roomId) && roomId.StartsWith(prefix) ? roomId.Substring(prefix.Length) : roomId;
    }

    // Counts up to four are spelled out; anything else is said as a number.
    private static string Number(int n)
    {
        switch (n)
        {
            case 1: return Taal.Tekst("one");
            case 2: return Taal.Tekst("two");
            case 3: return Taal.Tekst("three");
            case 4: return Taal.Tekst("four");
            default: return n.ToString();
        }
    }
}

/// <summary>
/// The rival in the cell: met, listened to, waited on while the lodge is
/// searched, and led out once the self-destruct has been set off.
/// </summary>
public class LodgeRival : MonoBehaviour, IInteractScene
{
    public Transform player;
    public AudioClip[] footstepClips;

    /// <summary>
    /// True from the start of Run to its end; while it is set, Begin ignores further uses, so
    /// scenes cannot overlap.
    /// </summary>
    private bool running;

    public void Begin()
    {
        if (running) return;
        StartCoroutine(Run());
    }

    /// <summary>
    /// Picks exactly one scene per use. The self-destruct flag is checked first, so the escape
    /// plays even if the first meeting never happened; otherwise the first meeting plays until it
    /// has set "lodge_rival_found". CutscenePlaying stays true for the whole scene.
    /// </summary>
    private IEnumerator Run()
    {
        running = true;
        GameplayInput.CutscenePlaying = true;

        if (GameFlags.IsSet("lodge_selfdestruct"))
        {
            yield return GetHimOut();
        }
        else if (!GameFlags.IsSet("lodge_rival_found"))
        {
            yield return TheFirstTime();
        }
        else
        {
            yield return Waiting();
        }

        GameplayInput.CutscenePlaying = false;
        running = false;
    }

    /// <summary>
    /// Every sound and line in these scenes is placed at the rival's own position.
    /// </summary>
    private Vector3 Where
    {
        get { return transform.position; }
    }

    /// <summary>
    /// "lodge_rival_found" is set only after the last line, so the next use goes to Waiting instead
    /// of repeating this scene.
    /// </summary>
    private IEnumerator TheFirstTime()
    {
        string rival = RivalProgress.SpokenName;
        yield return SceneDialogue.SoundAndWait("scene_lodge_cell_stir", Where, 1f);

        yield return SceneDialogue.Play("lodge_rival_first", "No -- wait. Wait. Say something else. It is you. It is actually you. Sorry, I am -- give me a second, I have not stood up in a while and I am not going to make a good job of it. Right. Right. Listen, because I have had nine days to work out what I would say if anybody ever came, and now I am going to get it wrong. They do not feed you. Not properly -- once a day, and it is what is left. No air, no light you can tell the time by, and nobody tells you anything. They come and ask you questions, and when they do not like the answer they ask again, and sometimes that is all it is and sometimes it is not. There is a man four doors down who has stopped answering at all. And the money. You remember the tavern in Whisker Bay, the ones with the boat and the opinions? It is them. They have got hundreds of them signed up, paying every month into a society for the protection of something, and none of them have the first idea. That is what pays for all this. They are building machines. Up above us. Whisps go in the cradle and something goes into the Whisp, and I have heard what it sounds like when it is switched on, and I would rather not hear it again. It has to stop. It cannot be allowed to happen.", Where, rival);

        yield return SceneDialogue.Narrate("lodge_rival_how", "You ask him how. It is a fair question and you are not sure you want the answer.");

        yield return SceneDialogue.Play("lodge_rival_idontknow", "I do not know. I have thought about nothing else for nine days and I do not know. But there has to be a way, and it has to be here, because they are not going to build all of this and leave the door open. Go and look. Every room. Find the machines, find what they keep in this place, and find me something. I would come with you. I would. I can barely stand.", Where, rival);

        GameFlags.Set("lodge_rival_found");
        Debug.Log("Harmony Lodge: " + rival + " has been found in the cells.");
    }

    /// <summary>
    /// Chooses a line by the furthest step reached: a read manual outranks a briefing, and with
    /// neither the early line plays.
    /// </summary>
    private IEnumerator Waiting()
    {
        string rival = RivalProgress.SpokenName;
        if (GameFlags.IsSet("lodge_manual_read"))
        {
            yield return SceneDialogue.Play("lodge_rival_waiting_late", "You found something. I can hear it in the way you are standing. Go on then. I am not going anywhere.", Where, rival);
        }
        else if (GameFlags.IsSet("lodge_briefed"))
        {
            yield return SceneDialogue.Play("lodge_rival_waiting_mid", "Still up there, are they. All four of them. Keep going. You are doing better than nine days of me thinking about it.", Where, rival);
        }
        else
        {
            yield return SceneDialogue.Play("lodge_rival_waiting_early", "Go on. Every room. I will still be here, which is the one thing I am good for.", Where, rival);
        }
    }

    /// <summary>
    /// "lodge_escaped" is set right after the rival's first line. "harmony_defeated" is set only
    /// after the run, stair, seam and collapse sounds and a 1.5 second pause, then the police,
    /// aftermath and farewell lines follow before the room changes.
    /// </summary>
    private IEnumerator GetHimOut()
    {
        string rival = RivalProgress.SpokenName;

        yield return SceneDialogue.SoundAndWait("scene_lodge_cell_open", Where, 1f);

        yield return SceneDialogue.Play("lodge_rival_out", "I heard it. The whole block heard it. Do not -- do not try to carry me, I will get us both killed. Under the arm. Like that. Go. GO.", Where, rival);
        GameFlags.Set("lodge_escaped");

        yield return SceneDialogue.SoundAndWait("scene_lodge_run", Where, 1f);
        yield return SceneDialogue.SoundAndWait("scene_lodge_stair_run", Where, 1f);
        yield return SceneDialogue.SoundAndWait("scene_lodge_seam_out", Where, 1f);
        yield return SceneDialogue.SoundAndWait("scene_lodge_collapse", Where, 1f);

        yield return new WaitForSeconds(1.5f);
        GameFlags.Set("harmony_defeated");

        yield return SceneDialogue.SoundAndWait("scene_lodge_sirens", Where, 1f);
        yield return SceneDialogue.Play("lodge_police", "Stay where you are, both of you. Sit down. Sit -- thank you. We have been trying to find a way into that mountain for two years. Somebody get a blanket over this one, he is freezing.", Where, Taal.Tekst("Police"));

        yield return new WaitForSeconds(1.2f);
        yield return SceneDialogue.Narrate("lodge_aftermath", "You sit on a bank of wet gravel with the mountain settling behind you and somebody else's blanket round your shoulders, and it takes a while before any of it means anything. What you did in there was not a small thing. That was their house -- not an outpost, not a gate on a road, the place the money went. The cells, the cards, the machines, all of it, under one roof and now under several thousand tonnes of it. They will be back. Organisations like that always are, and I would be lying to you if I said otherwise. But not here, and not soon. It will take them years to put anything like this together again in this part of the world, and they will have to do it knowing that somebody found the last one. Which means that for the first time since you left Pulse Town, the road in front of you is just a road. Go and walk it.");

        yield return new WaitForSeconds(1f);
        yield return SceneDialogue.Play("lodge_rival_farewell", "Well. So much for my journey. No -- do not look like that, I am not finished, I am just... after that, I am going to stop for a bit. They are putting me in the ambulance in a minute, apparently there are tests, and then somebody is driving me home. I want you to keep going. One of us has to, and honestly it was always going to be you. Take care out there. I will see you in Pulse Town.", Where, rival);

        yield return new WaitForSeconds(1f);
        yield return SceneDialogue.Play("lodge_rival_ferry", "One more thing, and then they can have me. There is a man at the end of the pier in Whisker Bay with a flat-bottomed boat, and he has not run it once the whole time we have been out here, because nobody in their right mind crossed that channel while those people were on this coast. They are not on this coast any more. Go and ask him about Sunlaid Beach. Go and lie on it for a day. Do that for me, because I cannot.", Where, rival);

        Debug.Log("Harmony Lodge: out, with " + rival + ". The Harmony is finished here.");

        yield return new WaitForSeconds(1.5f);
        // When there is no LevelLoader instance the scene just ends where it is. When LoadRoom
        // reports failure, the error is logged and a spoken line stands in for the move to the
        // hills.
        if (LevelLoader.Instance != null && !LevelLoader.Instance.LoadRoom("polino_hills", "from_caverns"))
        {
            Debug.LogError("Harmony Lodge: could not put the player back on the hills.");
            SapiSpeech.Speak(Taal.Tekst("You are out, and the mountain is behind you."));
        }
    }
}
