using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Whisp placed in the world. Wild Whisps carry their level and start battles when interacted with.
/// Other Whisps describe themselves, or open the starter choice when they are selectable.
/// </summary>
public class Whisp : MonoBehaviour, IInteractable
{
    public string whispName;
    public string whispType;
    public string description;
    public bool selectable;
    /// <summary>Greater than zero makes this a wild Whisp of that level; zero is a stationary one.</summary>
    public int wildLevel;
    /// <summary>A wild Whisp that belongs to somebody can't be caught.</summary>
    public bool belongsToSomeone;
    /// <summary>Background track to play instead of the ordinary battle music, if this Whisp has one.</summary>
    public string battleMusic;

    /// <summary>A wild one is back inside this long.</summary>
    const float RespawnSeconds = 300f;
    /// <summary>
    /// Per-instance override; defaults to 300 seconds, five minutes.
    /// </summary>
    public float respawnSeconds = RespawnSeconds;
    bool away;
    float returnsAt;
    IdleBeacon beacon;
    Collider bodyCollider;
    bool forGood;

    public bool IsWild => wildLevel > 0;
    public bool IsAway => away;

    /// <summary>Gone for good, rather than for a little while.</summary>
    public void GoForGood()
    {
        // Set before GoAway so Update never brings it back; a Whisp already away keeps its old
        // returnsAt but will not return either.
        forGood = true;
        if (!away) GoAway();
        Debug.Log($"Wild {whispName} is gone for good.");
    }

    void Update()
    {
        // Comes back once Time.time reaches returnsAt; leaving at 120 s with the default delay
        // brings it back at 420 s.
        if (forGood || !away || Time.time < returnsAt) return;
        away = false;
        if (beacon != null) beacon.enabled = true;
        if (bodyCollider != null) bodyCollider.enabled = true;
        Debug.Log($"Wild {whispName} is back at its place.");
    }

    /// <summary>A wild one leaves the room once a battle starts, and comes back after a while.</summary>
    void GoAway()
    {
        away = true;
        returnsAt = Time.time + respawnSeconds;

        // Looked up on first use and cached; passing true also finds a beacon on an inactive
        // child.
        if (beacon == null) beacon = GetComponentInChildren<IdleBeacon>(true);
        if (bodyCollider == null) bodyCollider = GetComponent<Collider>();
        if (beacon != null) beacon.enabled = false;
        if (bodyCollider != null) bodyCollider.enabled = false;

        Debug.Log($"Wild {whispName} has gone; back in {respawnSeconds} seconds.");
    }

    /// <summary>Name, type, then the description if there is one.</summary>
    public string Describe()
    {
        string d = $"{whispName}. {Taal.Tekst("{0} type.", WhispDescriber.Types(whispType))}";
        if (!string.IsNullOrEmpty(description)) d += " " + Taal.Tekst(description);
        return d;
    }

    public void Interact()
    {
        WhispDex.RecordSeen(whispName);

        if (IsWild)
        {
            StartWildBattle();
            return;
        }

        // While the starter choice is open, a selectable Whisp offers itself instead of describing itself.
        var ceremony = selectable ? UnityEngine.Object.FindObjectOfType<StarterCeremony>() : null;
        if (ceremony != null && ceremony.CanChooseNow)
        {
            ceremony.OfferChoice(this);
            return;
        }

        SapiSpeech.Speak(Describe());
    }

    void StartWildBattle()
    {
        // Interacting during a battle starts nothing and does not send the Whisp away.
        if (BattleScreen.InBattle) return;
        if (!PlayerParty.HasHealthyMember)
        {
            SapiSpeech.Speak(Taal.Tekst("None of your Whisps are in any state to fight."));
            return;
        }

        // Created before GoAway, so an unknown species leaves the Whisp in place and starts no
        // battle.
        WhispInstance wild = WhispInstance.Create(whispName, wildLevel);
        if (wild == null) return;
        GoAway();

        Debug.Log($"Wild battle started: {whispName} at level {wildLevel}{(belongsToSomeone ? " (belongs to someone, cannot be caught)" : "")}");

        if (belongsToSomeone || !string.IsNullOrEmpty(battleMusic))
        {
            // Adds to any profile already queued for the next opponent instead of replacing it.
            var profile = BattleScreen.NextOpponent ?? new BattleScreen.OpponentProfile();
            if (belongsToSomeone) profile.belongsToSomeone = true;
            if (!string.IsNullOrEmpty(battleMusic)) profile.musicTrack = battleMusic;
            BattleScreen.NextOpponent = profile;
        }

        // A copy, so the battle works on its own list rather than the party collection itself.
        var myTeam = new List<WhispInstance>(PlayerParty.Members);
        var enemyTeam = new List<WhispInstance> { wild };

        BattleScreen.Begin(myTeam, enemyTeam, null, Taal.Tekst("A wild {0} appeared!", whispName),
            won =>
            {
                Debug.Log($"Wild battle finished. Player won: {won}");
                // The Whisp is away whatever the outcome; quests hear whether the player won.
                onBattleFinished?.Invoke(this, won);
            },
            true);
    }

    /// <summary>Lets external systems (quests) react to the battle outcome.</summary>
    public Action<Whisp, bool> onBattleFinished;
}
