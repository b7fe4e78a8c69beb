using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hall 3, off-path: the Tidegate bridge needs planks, and the only planks
/// are with the Finnuckle working in the hall.
///
/// One Finnuckle at a time carries a stack. Beating it hands over three to
/// five planks; losing leaves them with it. The player lays what they carry
/// on the bridge until all fifteen are down.
///
/// Levels do not persist between scenes, so every Finnuckle is counted here
/// afresh, the planks already laid read back out of story flags and the ones
/// carried out of inventory.
/// </summary>
public class TidegateBridge : MonoBehaviour
{
    /// <summary>Set once the bridge has fifteen planks in it.</summary>
    public const string DoneFlag = "tidegate_bridge_done";

    /// <summary>The inventory name for one plank. A disposable key item.</summary>
    public const string PlankItemName = "Bridge Plank";

    /// <summary>The Whisp species that works the planks.</summary>
    public const string WorkerSpecies = "Finnuckle";

    /// <summary>How many planks the bridge takes.</summary>
    public const int PlanksNeeded = 15;

    /// <summary>A Finnuckle hands over anywhere from three to five in one
    /// go, rather than one apiece.</summary>
    public const int PlanksPerStackMin = 3;
    /// <summary>
    /// Inclusive. Random.Range with ints excludes its maximum, hence the +1 in HandOverStack.
    /// </summary>
    public const int PlanksPerStackMax = 5;

    public const string PlankSoundClip = "hall3_planks";

    public Transform player;

    /// <summary>Sawn boards knocked together, for the one carrying a stack
    /// of them.</summary>
    public AudioClip[] plankSound;

    /// <summary>The one worker currently carrying the stack of planks.</summary>
    private Whisp carrier;
    private GameObject carrierSound;

    /// <summary>How long a worker takes to come back after a match.</summary>
    private const float WorkerReturnSeconds = 8f;

    private readonly List<Whisp> workers = new List<Whisp>();
    private readonly List<Vector3> workSpots = new List<Vector3>();

    public static TidegateBridge Instance { get; private set; }

    private void Awake()
    {
        // The most recent bridge to wake becomes Instance. OnDestroy clears it only while it still
        // points here.
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The sound belongs to the carrier, wherever it happens to be,
    /// and is silent while it is away.</summary>
    private void Update()
    {
        if (carrierSound == null) return;

        // The sound plays only while a carrier exists and is not away.
        bool wanted = carrier != null && !carrier.IsAway;
        if (carrierSound.activeSelf != wanted) carrierSound.SetActive(wanted);
    }

    /// <summary>Finds the workers afresh every time, because nothing of a
    /// previous visit survives into this one.</summary>
    public void TakeStock()
    {
        workers.Clear();
        workSpots.Clear();

        foreach (Whisp whisp in FindObjectsOfType<Whisp>())
        {
            if (whisp.whispName != WorkerSpecies) continue;

            // Only the ones still standing.
            if (!whisp.IsWild) continue;

            workers.Add(whisp);
            workSpots.Add(whisp.transform.position);
            whisp.respawnSeconds = WorkerReturnSeconds;
            // Added with +=, alongside whatever else is listening on the Whisp.
            whisp.onBattleFinished += WorkerFinished;
        }

        Debug.Log("Tidegate bridge: " + workers.Count + " Finnuckle at work, " + Laid() + " of " + PlanksNeeded + " planks down.");
        AppointCarrier();
    }

    /// <summary>How many of the lays are done, counted off the story's own
    /// flags rather than a tally of our own -- so laying twice cannot count
    /// a plank twice, and a save can be asked the same question afterwards.</summary>
    public static int Laid()
    {
        int n = 0;
        // Plank flags are numbered 1 to PlanksNeeded. Any other numbers are never counted.
        for (int i = 1; i <= PlanksNeeded; i++)
        {
            if (GameFlags.IsSet(PlankFlag(i))) n++;
        }
        return n;
    }

    /// <summary>What the player is carrying, counted off the inventory.</summary>
    public static int Carried()
    {
        int count = 0;
        foreach (ItemData item in PlayerInventory.Items)
        {
            if (item != null && item.name == PlankItemName) count++;
        }
        return count;
    }

    /// <summary>Whether the bridge is finished.</summary>
    public static bool IsDone
    {
        // Either the done flag or all fifteen plank flags is enough.
        get { return GameFlags.IsSet(DoneFlag) || Laid() >= PlanksNeeded; }
    }

    private static string PlankFlag(int number)
    {
        return "tidegate_plank_" + number;
    }

    /// <summary>Give the stack to one Finnuckle still at work, chosen at random.</summary>
    private void AppointCarrier()
    {
        // The bridge is done: there is nothing left to carry.
        if (IsDone)
        {
            StripCarrier();
            return;
        }

        // The same one keeps the stack for as long as it stands.
        if (carrier != null) return;

        // Clears a sound left over when the old carrier was destroyed: its reference then compares
        // equal to null, but the sound object was never removed.
        StripCarrier();

        List<Whisp> eligible = new List<Whisp>();
        foreach (Whisp whisp in workers)
        {
            if (whisp != null && !whisp.IsAway) eligible.Add(whisp);
        }

        // Nobody carries until the next won match calls this again.
        if (eligible.Count == 0) return;

        carrier = eligible[UnityEngine.Random.Range(0, eligible.Count)];
        FitCarrierSound();
        Debug.Log("Tidegate bridge: the planks are with the Finnuckle at " + carrier.transform.position + ".");
    }

    private void FitCarrierSound()
    {
        if (carrier == null || plankSound == null || plankSound.Length == 0) return;

        carrierSound = new GameObject("PlankSound");
        carrierSound.transform.SetParent(carrier.transform, false);
        carrierSound.AddComponent<AudioSource>().playOnAwake = false;
        carrierSound.AddComponent<AudioLowPassFilter>();

        IdleBeacon beacon = carrierSound.AddComponent<IdleBeacon>();
        beacon.player = player;
        beacon.clips = plankSound;
        beacon.minPulseInterval = 4f;
        beacon.maxPulseInterval = 6f;
        beacon.startDelay = 2f;
    }

    /// <summary>Take the stack and its sound off the current carrier.</summary>
    private void StripCarrier()
    {
        if (carrierSound != null) Destroy(carrierSound);
        carrierSound = null;
        carrier = null;
    }

    private void WorkerFinished(Whisp whisp, bool playerWon)
    {
        bool wasCarrier = (whisp == carrier);

        if (!playerWon)
        {
            // A lost match leaves the planks where they were; the worker
            // goes back to a work spot either way.
            if (wasCarrier) SapiSpeech.Speak(Taal.Tekst("It still has the planks."));
            // On a loss the carrier keeps the stack, and the sound stays with it.
            MoveToFreeSpot(whisp);
            return;
        }

        if (wasCarrier)
        {
            // Stripped first so that carrier is null and AppointCarrier below picks a new one.
            StripCarrier();
            HandOverStack();
        }

        MoveToFreeSpot(whisp);
        AppointCarrier();
    }

    private void HandOverStack()
    {
        // Range(3, 6) gives 3, 4 or 5.
        int given = UnityEngine.Random.Range(PlanksPerStackMin, PlanksPerStackMax + 1);

        // Planks on hand and the gap still to cover are counted together: a
        // player carrying the whole amount should not be offered a second load.
        int still = PlanksNeeded - Laid() - Carried();
        // For example, with 9 laid and 4 carried, still is 2, so a roll of 5 becomes 2. With 9
        // laid and 6 carried, still is 0 and nothing is given.
        if (given > still) given = still;

        if (given <= 0)
        {
            SapiSpeech.Speak(Taal.Tekst("It was carrying planks, but you have all the timber the bridge still needs."));
            return;
        }

        for (int i = 0; i < given; i++)
        {
            // One inventory item per plank, because Carried counts items by name.
            PlayerInventory.Add(new ItemData
            {
                name = PlankItemName,
                category = "Key Items",
                description = "A sawn plank for the bridge in the tournament hall.",
            });
        }

        SapiSpeech.Speak(
            Taal.Tekst(given == 1 ? "It puts down what it was carrying: {0} plank, and you pick them up. You are carrying {1}." : "It puts down what it was carrying: {0} planks, and you pick them up. You are carrying {1}.", Spell(given), Spell(Carried())) +
            " " + StateOfPlay());
    }

    /// <summary>Back to a work spot, and not one somebody is already standing at.</summary>
    private void MoveToFreeSpot(Whisp whisp)
    {
        if (whisp == null || workSpots.Count == 0) return;

        List<Vector3> free = new List<Vector3>();
        foreach (Vector3 spot in workSpots)
        {
            bool taken = false;
            foreach (Whisp other in workers)
            {
                if (other == null || other == whisp || other.IsAway) continue;
                // Within 0.1 units (0.01 squared) of a spot counts as standing on it.
                if ((other.transform.position - spot).sqrMagnitude < 0.01f)
                {
                    taken = true;
                    break;
                }
            }

            if (!taken) free.Add(spot);
        }

        // With every spot taken, the worker stays where it is.
        if (free.Count == 0) return;
        whisp.transform.position = free[UnityEngine.Random.Range(0, free.Count)];
    }

    /// <summary>Put the planks being carried down on the bridge, no more
    /// than it still needs.</summary>
    public void LayPlanks()
    {
        if (IsDone)
        {
            SapiSpeech.Speak(Taal.Tekst("The bridge is finished. The boards run the whole way over and they do not move under you."));
            return;
        }

        int carried = Carried();
        if (carried <= 0)
        {
            SapiSpeech.Speak(Taal.Tekst("The bridge stops halfway.") + " " + StateOfPlay() + " " + Taal.Tekst("You have nothing to lay. The timber is out there with the {0}s, and one of them is carrying it.", WorkerSpecies));
            return;
        }

        int before = Laid();

        // Only as many as the gap still holds, even if the player is carrying more.
        int laying = 0;
        // Fills the lowest unset numbers first. For example, with 12 laid and 5 carried, it lays 3
        // and the other 2 stay in the inventory.
        for (int i = 1; i <= PlanksNeeded && laying < carried; i++)
        {
            if (GameFlags.IsSet(PlankFlag(i))) continue;
            GameFlags.Set(PlankFlag(i));
            laying++;
        }

        // The inventory is searched afresh on each pass, because Remove changes it. Exactly one
        // plank item goes per plank laid.
        for (int i = 0; i < laying; i++)
        {
            ItemData held = null;
            foreach (ItemData item in PlayerInventory.Items)
            {
                if (item != null && item.name == PlankItemName) { held = item; break; }
            }
            if (held == null) break;
            PlayerInventory.Remove(held);
        }

        // Finishing also takes the stack and its sound away. Any planks still carried are left in
        // the inventory.
        if (before + laying >= PlanksNeeded)
        {
            GameFlags.Set(DoneFlag);
            StripCarrier();
            SapiSpeech.Speak(Taal.Tekst("You lay the last of them and put your weight on it. It holds. The bridge runs the whole way over now, and on the far side of it somebody has been waiting for you to finish."));
            Debug.Log("Tidegate bridge: finished.");
            return;
        }

        SapiSpeech.Speak(Taal.Tekst(laying == 1 ? "You lay {0} plank across the gap." : "You lay {0} planks across the gap.", Spell(laying)) + " " + StateOfPlay());
    }

    /// <summary>What is down and what is still wanted, said in words so an
    /// accessibility user gets the same account a sighted one reads off the
    /// deck.</summary>
    public static string StateOfPlay()
    {
        int laid = Laid();
        int left = PlanksNeeded - laid;

        if (left <= 0) return Taal.Tekst("It is finished.");
        // "fifteen" is written into the sentence, so it has to change along with PlanksNeeded.
        // With nothing laid this reads "None of fifteen are down".
        return Taal.Tekst("{0} of fifteen are down, and it needs {1} more.", Capital(Spell(laid)), Spell(left));
    }

    /// <summary>First letter in upper case, for a spelled number at the start
    /// of a sentence.</summary>
    private static string Capital(string word)
    {
        if (string.IsNullOrEmpty(word)) return word;
        return char.ToUpper(word[0]) + word.Substring(1);
    }

    private static string Spell(int number)
    {
        switch (number)
        {
            case 0: return Taal.Tekst("none");
            case 1: return Taal.Tekst("one");
            case 2: return Taal.Tekst("two");
            case 3: return Taal.Tekst("three");
            case 4: return Taal.Tekst("four");
            case 5: return Taal.Tekst("five");
            case 6: return Taal.Tekst("six");
            case 7: return Taal.Tekst("seven");
            case 8: return Taal.Tekst("eight");
            case 9: return Taal.Tekst("nine");
            case 10: return Taal.Tekst("ten");
            case 11: return Taal.Tekst("eleven");
            case 12: return Taal.Tekst("twelve");
            case 13: return Taal.Tekst("thirteen");
            case 14: return Taal.Tekst("fourteen");
            case 15: return Taal.Tekst("fifteen");
            // Numbers above fifteen fall back to digits.
            default: return number.ToString();
        }
    }
}
