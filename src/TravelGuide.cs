/*
 * Plays a one-time spoken hint for a named guide, worded for the player's control scheme, when
 * OnArrival is called. OnArrival checks the advice setting and a per-guide heard flag, then starts
 * Play on a caller-supplied MonoBehaviour. Play waits for the scene to settle and for input,
 * battle and dialogue to be free. It then picks a recorded clip or a written script, plays or
 * speaks it, and marks the guide as heard. Busy, GameplayInput.GuidePlaying and the stored
 * coroutine are shared state, reset both by Stop and by the end of Play.
 */
using System.Collections;
using UnityEngine;

public static class TravelGuide
{
    /// <summary>
    /// This delay runs before the loop that waits on the input, battle and dialogue blockers.
    /// </summary>
    private const float SettleSeconds = 2f;

    /// <summary>
    /// The handle and its host are kept together because Unity only stops a coroutine through the
    /// MonoBehaviour that started it.
    /// </summary>
    private static Coroutine running;
    private static MonoBehaviour host;

    /// <summary>
    /// True from a started OnArrival until Play ends, gives up for lack of content, or Stop is
    /// called.
    /// </summary>
    public static bool Busy { get; private set; }

    public static void Stop()
    {
        // If the host has been destroyed, Unity's null comparison reports true and the stop call
        // is skipped. Unity halts a destroyed behaviour's coroutines anyway.
        if (running != null && host != null) host.StopCoroutine(running);

        running = null;
        Busy = false;
        // Stop clears the same flags as the end of Play but never sets the heard flag itself.
        GameplayInput.GuidePlaying = false;
    }

    public static void OnArrival(string guideName, MonoBehaviour coroutineHost, Transform player)
    {
        // Without a host there is nothing to run the coroutine on, so the guide is silently
        // dropped.
        if (string.IsNullOrEmpty(guideName) || coroutineHost == null) return;

        // The setting is read only here at arrival; switching it during the settle wait does not
        // cancel a guide that has already started.
        if (!AudioSettings.TravelGuideAdvice)
        {
            Debug.Log("Travel guide '" + guideName + "' skipped -- the player has travel guide advice switched off.");
            return;
        }

        // The heard flag is keyed by the base guide name, so hearing any scheme's variant counts
        // for all of them. The check runs before any state changes, so a repeat arrival leaves
        // Busy untouched.
        if (GameFlags.IsSet(HeardFlag(guideName))) return;

        host = coroutineHost;
        Busy = true;
        // The guide name is passed on unchanged, and Play resolves the control-scheme variant
        // itself.
        running = coroutineHost.StartCoroutine(Play(guideName, player));
    }

    private static IEnumerator Play(string guideName, Transform player)
    {
        // After the fixed settle delay, the next line polls once per frame until GameplayInput,
        // BattleScreen and DialogueGate all report free.
        yield return new WaitForSeconds(SettleSeconds);

        while (GameplayInput.Blocked || BattleScreen.InBattle || DialogueGate.IsSpeaking) yield return null;

        // The variant is chosen after the waits, so the control scheme in use when the guide
        // actually plays is the one that counts.
        string spoken = Variant(guideName);
        // SceneDialogue.EigenTaal is tried first, and SceneDialogue.Engels is asked only when that
        // returns null.
        AudioClip audio = SceneDialogue.EigenTaal("Dialogue", spoken) ?? SceneDialogue.Engels("Dialogue", spoken);
        string script = ScriptFor(spoken);

        if (audio == null && spoken != guideName && ScriptFor(spoken) == null)
        {
            audio = SceneDialogue.EigenTaal("Dialogue", guideName) ?? SceneDialogue.Engels("Dialogue", guideName);
            script = ScriptFor(guideName);
        }

        // When Taal.IsVertaald reports true for the script and EigenTaal has no clip, the clip
        // found through Engels is dropped so the script is spoken instead.
        if (Taal.IsVertaald(script) && SceneDialogue.EigenTaal("Dialogue", spoken) == null) audio = null;
        // When SceneDialogue.OpnamesKlinken is false, any guide with a script is spoken from the
        // script. A guide with only a recording still plays it.
        if (!SceneDialogue.OpnamesKlinken && !string.IsNullOrEmpty(script)) audio = null;

        if (audio == null && string.IsNullOrEmpty(script))
        {
            // This exit comes before the try, so the heard flag is not set and GuidePlaying is
            // never raised. A later OnArrival for the same guide will try again.
            Debug.Log("Travel guide '" + guideName + "' has neither a recording nor a written script -- saying nothing.");
            running = null;
            Busy = false;
            yield break;
        }

        // GuidePlaying is raised only once something will definitely be said. The finally below
        // lowers it again however the playback ends.
        GameplayInput.GuidePlaying = true;
        try
        {
            if (audio != null)
            {
                Debug.Log("Travel guide: " + spoken);

                // The clip plays at the player's position, or at the world origin if no player
                // transform was given or it is gone.
                OneShotAudio.PlayAtPoint(audio, player != null ? player.position : Vector3.zero, 1f, OneShotAudio.AudioCategory.Dialogue);
                // The wait is the clip's length plus a quarter second, handled by
                // Herhaling.WachtOpOpname.
                yield return Herhaling.WachtOpOpname(audio.length + 0.25f, false);
            }
            else
            {
                // This is logged only when recordings are enabled, because with them off, speaking
                // the script is the expected route.
                if (SceneDialogue.OpnamesKlinken) Debug.Log("No travel guide audio '" + spoken + "' in Resources/Dialogue -- speaking its script instead.");
                SapiSpeech.Speak(Taal.Tekst(script));
                // The script is passed through Taal.Tekst both for speaking and for the wait, and
                // SpokenTime.For supplies the expected speaking time.
                yield return DialogueAdvance.WaitAfterSpeaking(Taal.Tekst(script), SpokenTime.For(Taal.Tekst(script)));
            }
        }
        finally
        {
            GameplayInput.GuidePlaying = false;
            Busy = false;
            running = null;
            // Setting the flag here, after playback, is what makes the check in OnArrival skip
            // this guide from now on.
            GameFlags.Set(HeardFlag(guideName));
            Debug.Log("Travel guide finished: " + guideName);
        }
    }

    /// <summary>
    /// For example, guide_opening becomes heard_guide_opening, whichever variant was actually
    /// played.
    /// </summary>
    private static string HeardFlag(string guideName) { return "heard_" + guideName; }

    // Preferring the written guide's _pad or _mouse variant.
    private static string Variant(string guideName)
    {
        // Controller maps to _pad and MouseKeyboard to _mouse. Any other scheme keeps the base
        // name.
        string suffix = AudioSettings.ControlScheme == AudioSettings.Controls.Controller ? "_pad"
            : AudioSettings.ControlScheme == AudioSettings.Controls.MouseKeyboard ? "_mouse" : null;
        if (suffix == null) return guideName;

        string variant = guideName + suffix;
        // A variant is used only when it has a written script; a variant name with only a
        // recording is never chosen. For example, beacon_tutorial on MouseKeyboard has no _mouse
        // script, so the base name stays.
        if (ScriptFor(variant) == null) return guideName;

        return variant;
    }

    /// <summary>
    /// Returns the English script for a guide name, or null when there is none. Variant and Play
    /// treat null as meaning no script.
    /// </summary>
    private static string ScriptFor(string guideName)
    {
        switch (guideName)
        {
            // This is the keyboard wording. The _mouse and _pad cases that follow describe the
            // same scene with mouse walking and with controller buttons.
            case "guide_opening":
                return "Happy birthday. You are thirteen today, and in this valley that means one thing: today is the day you are given your first Whisp, and the day your journey after them begins. Everybody has been up for hours. Before you get out of bed, here is how you get about. W walks you forward and S walks you back. A and D step sideways without turning, which is how you edge up to something you can hear. The four arrow keys do the same four things if you prefer them. While you are walking, press N at any time and you will be turned to face whatever you are heading for, so the way to stay on a road is to walk straight and press N whenever you are not sure. When you get there, the game will tell you so. Three lists will find you anything. Hold Control and Shift together, and press B for the places you can go from here, with whatever you are supposed to be doing at the top of it. Press O for the objects in the room you are standing in. Press N for the people. Your mother is downstairs, through the door. Go down, use Control Shift N to find her, and say goodbye properly. And then go next door, because your neighbour has been waiting for you since first light.";

            case "guide_opening_mouse":
                return "Happy birthday. You are thirteen today, and in this valley that means one thing: today is the day you are given your first Whisp, and the day your journey after them begins. Everybody has been up for hours. Before you get out of bed, here is how you get about. Moving the mouse turns you, and holding the right mouse button walks you straight ahead for as long as you hold it, which is easier on the hands than holding a key. W and S walk forward and back if you would rather, and A and D step sideways without turning, which is how you edge up to something you can hear. Press N at any time and you are turned to face whatever you are heading for, so the way to stay on a road is to walk straight and press N whenever you are not sure. When you get there, the game will tell you so. Three lists will find you anything. Hold Control and Shift together, and press B for the places you can go from here, with whatever you are supposed to be doing at the top of it. Press O for the objects in the room you are standing in. Press N for the people. Your mother is downstairs, through the door. Go down, use Control Shift N to find her, and say goodbye properly. And then go next door, because your neighbour has been waiting for you since first light.";

            case "guide_opening_pad":
                return "Happy birthday. You are thirteen today, and in this valley that means one thing: today is the day you are given your first Whisp, and the day your journey after them begins. Everybody has been up for hours. Before you get out of bed, here is how you get about. The left stick walks you, in any direction, and the right stick turns you. Press the right stick in at any time and you are turned to face whatever you are heading for, so the way to stay on a road is to walk straight and press it in whenever you are not sure. When you get there, the game will tell you so. A, the button, reaches out to whatever is nearest: a person, a door, an object. And the four directions of the D-pad are four lists that will find you anything. Down is the places you can go from here, with whatever you are supposed to be doing at the top of it. Left is the objects in the room you are standing in. Right is the people. Your mother is downstairs, through the door. Go down, press right on the D-pad to find her, and say goodbye properly. And then go next door, because your neighbour has been waiting for you since first light.";

            // Base, _mouse and _pad versions follow, differing only in how to walk and how to open
            // the places list.
            case "guide_after_rival":
                return "He has gone on ahead, and so should you. One thing at a time, though: first, out of this house. The way out is down the stairs and then the front door. Press N and you are turned to face whatever you are heading for. Then walk forward with W, and the game will tell you when you get there. If you ever lose the thread, hold Control and Shift and press B. The way out is in that list, and so is whatever you are meant to be doing next.";

            case "guide_after_rival_mouse":
                return "He has gone on ahead, and so should you. One thing at a time, though: first, out of this house. The way out is down the stairs and then the front door. Press N and you are turned to face whatever you are heading for. Then hold the right mouse button and you will walk straight at it without holding a key, and the game will tell you when you get there. If you ever lose the thread, hold Control and Shift and press B. The way out is in that list, and so is whatever you are meant to be doing next.";

            case "guide_after_rival_pad":
                return "He has gone on ahead, and so should you. One thing at a time, though: first, out of this house. The way out is down the stairs and then the front door. Press the right stick in and you are turned to face whatever you are heading for. Then push the left stick forward, and the game will tell you when you get there. If you ever lose the thread, press down on the D-pad. The way out is in that list, and so is whatever you are meant to be doing next.";

            // This is the keyboard text for the town exterior. The _mouse version changes only the
            // walking instruction, while _pad remaps every key to sticks and buttons.
            case "guide_outside":
                return "Pulse Town, and the laboratory is somewhere across it. This is exactly what the places list is for. Hold Control and Shift and press B. You will hear everything you can walk to from here, nearest first, with how far away each one is, and the laboratory is one of them. Choose it. From then on, N turns you to face its door, and B tells you how much further it is: first in metres, then as a run of pulses, and the more pulses the further away it is. So: face it, walk, press N whenever you are not sure you are still aimed at it, and wait to be told you have arrived.";

            case "guide_outside_mouse":
                return "Pulse Town, and the laboratory is somewhere across it. This is exactly what the places list is for. Hold Control and Shift and press B. You will hear everything you can walk to from here, nearest first, with how far away each one is, and the laboratory is one of them. Choose it. From then on, N turns you to face its door, and B tells you how much further it is: first in metres, then as a run of pulses, and the more pulses the further away it is. Hold the right mouse button to walk, press N whenever you are not sure you are still aimed at it, and wait to be told you have arrived.";

            case "guide_outside_pad":
                return "Pulse Town, and the laboratory is somewhere across it. This is exactly what the places list is for. Press down on the D-pad. You will hear everything you can walk to from here, nearest first, with how far away each one is, and the laboratory is one of them. Choose it. From then on, pressing the right stick in turns you to face its door, and Y tells you how much further it is: first in metres, then as a run of pulses, and the more pulses the further away it is. Push the left stick forward, press the stick in whenever you are not sure you are still aimed at it, and wait to be told you have arrived.";

            // Three versions follow, differing in how the room's Whisp list is opened and how to
            // interact.
            case "guide_after_professor":
                return "There they are. Three of them, all calling, all somewhere in this room. You could walk about until you are next to one, and that works. What is quicker is Control Shift W: hold Control and Shift, press W, and every Whisp in the room is read out to you nearest first, with how far away each one is. Choose one and you will be pointed at it. Walk up to it and interact to hear what it is, and you will be asked before anything is decided. Take your time over this. Whichever you pick is going the whole way with you.";

            case "guide_after_professor_mouse":
                return "There they are. Three of them, all calling, all somewhere in this room. You could walk about until you are next to one, and that works. What is quicker is Control Shift W: hold Control and Shift, press W, and every Whisp in the room is read out to you nearest first, with how far away each one is. Choose one and you will be pointed at it. Walk up to it and press Enter, or click the left mouse button, to hear what it is, and you will be asked before anything is decided. Take your time over this. Whichever you pick is going the whole way with you.";

            case "guide_after_professor_pad":
                return "There they are. Three of them, all calling, all somewhere in this room. You could walk about until you are next to one, and that works. What is quicker is the D-pad: press up, and every Whisp in the room is read out to you nearest first, with how far away each one is. Choose one and you will be pointed at it. Walk up to it and press A to hear what it is, and you will be asked before anything is decided. Take your time over this. Whichever you pick is going the whole way with you.";

            // Three versions follow; the _pad text also moves the pause menu to the Menu button.
            case "guide_got_starter":
                return "That one is yours now. And so is the Book of Whispers he has just put in your bag: it keeps a record of every Whisp you meet, and you will find it under Key Items, or in the pause menu on Escape. There is nothing else for you in this town. It is time to go and see what is outside it. Out of this building first, and then across to the town gate. Both of those are in your places list, the one on Control Shift B. Choose the way out, walk, and press N whenever you want to be sure you are still aimed at it. The road east is where everything else starts.";

            case "guide_got_starter_mouse":
                return "That one is yours now. And so is the Book of Whispers he has just put in your bag: it keeps a record of every Whisp you meet, and you will find it under Key Items, or in the pause menu on Escape. There is nothing else for you in this town. It is time to go and see what is outside it. Out of this building first, and then across to the town gate. Both of those are in your places list, the one on Control Shift B. Choose the way out, hold the right mouse button to walk, and press N whenever you want to be sure you are still aimed at it. The road east is where everything else starts.";

            case "guide_got_starter_pad":
                return "That one is yours now. And so is the Book of Whispers he has just put in your bag: it keeps a record of every Whisp you meet, and you will find it under Key Items, or in the pause menu on the Menu button. There is nothing else for you in this town. It is time to go and see what is outside it. Out of this building first, and then across to the town gate. Both of those are in your places list, the one on D-pad down. Choose the way out, push the left stick forward, and press the right stick in whenever you want to be sure you are still aimed at it. The road east is where everything else starts.";

            // This guide has only a _pad companion, so mouse and keyboard players both hear this
            // text.
            case "beacon_tutorial":
                return "Outside, and this is where the last key earns its keep. You already have N to turn and face what you are heading for, and the three lists on Control Shift. What you have not needed until now is B on its own. Press B and you are told how many metres you still have to go, and then given a run of pulses: the more pulses, the further away it is. Between houses that hardly matters. Out here, where a wrong turn costs you a field, it is the difference between walking and wandering. So: Control Shift B to choose where you are going, N to face it, B to hear how far it still is, and the game will tell you when you get there.";

            case "beacon_tutorial_pad":
                return "Outside, and this is where the last button earns its keep. You already have the right stick, pressed in, to turn and face what you are heading for, and the four lists on the D-pad. What you have not needed until now is Y. Press Y and you are told how many metres you still have to go, and then given a run of pulses: the more pulses, the further away it is. Between houses that hardly matters. Out here, where a wrong turn costs you a field, it is the difference between walking and wandering. So: D-pad down to choose where you are going, the right stick in to face it, Y to hear how far it still is, and the game will tell you when you get there.";

            // This guide has a _pad version and a base version; with no _mouse case, mouse players
            // get the base text.
            case "guide_route_shortcuts_pad":
                return "This is the road, and it is a great deal wider than anything you have walked so far. Nothing new to learn here. The same four lists do the same four things, and out here they finally have something to list: D-pad down for the places, right for the people, left for the objects, and up for the wild Whisps, which in town were only ever the three in the laboratory and out here are everywhere. Two things worth knowing now that there is room to get them wrong. Every list is read out nearest first with the distance after each name, so two things that share a name are still told apart. And whatever you choose stays chosen: the game will not quietly swap your target for the story objective. If you want it back, the objective is always the first entry in the D-pad down list.";

            case "guide_route_shortcuts":
                return "This is the road, and it is a great deal wider than anything you have walked so far. Nothing new to learn here. The same four lists do the same four things, and out here they finally have something to list: Control Shift B for the places, N for the people, O for the objects, and W for the wild Whisps, which in town were only ever the three in the laboratory and out here are everywhere. Two things worth knowing now that there is room to get them wrong. Every list is read out nearest first with the distance after each name, so two things that share a name are still told apart. And whatever you choose stays chosen: the game will not quietly swap your target for the story objective. If you want it back, the objective is always the first entry in the Control Shift B list.";

            // There are no variants here, so every control scheme hears this same text.
            case "guide_serhexam":
                return "Serhexam. A town built in terraces on the shoulder of the mountain, and it will tell you within a minute of arriving that the first Whisp that ever flew was hatched on the stone in its square. The hospital and the hatchery are up the terraces to the north; the market is under the rock overhang east; the tournament hall is down the steps to the south. The hatchery is the only breeder in the world: he will pair one of yours with its own kind for four thousand credits, and what you take away is the first form of that line at level five. There are four nests in this town with birds sitting on them, and a half circle of whitewashed stones set out in front of each. Those mean stop, and the town means it.";

            // There is only a _pad variant, so mouse players hear this base text with its Control
            // Shift B instruction.
            case "guide_hedzar_village":
                return "Welcome to Hedzar Village, and to the two doors that every town from here on will have. The Whisp hospital puts your whole team back to full health and it costs you nothing, and the storage machine inside it is the same one you have at home. The market beside it sells Vessels, healing vials and a cure for each of the four conditions, and it buys back what it deals in at half price. Both are in your Control Shift B list, the same one you have been using since your own bedroom. From now on, that list is how you find a building in a town you have never been to.";

            case "guide_hedzar_village_pad":
                return "Welcome to Hedzar Village, and to the two doors that every town from here on will have. The Whisp hospital puts your whole team back to full health and it costs you nothing, and the storage machine inside it is the same one you have at home. The market beside it sells Vessels, healing vials and a cure for each of the four conditions, and it buys back what it deals in at half price. Both are in your places list, the one on D-pad down, the same list you have been using since your own bedroom. From now on, that list is how you find a building in a town you have never been to.";

            default:
                // Unknown names, including missing variants, return null here, which Variant and
                // Play rely on.
                return null;
        }
    }
}
