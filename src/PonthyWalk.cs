using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Walks Ponthy Bay in one launched run, in order, so earlier steps may be
/// the reason later ones are reachable.
///
/// It checks the Heliwatch in Whisker Bay before the hotel has been seen. It
/// then loads the spot where a save puts the player and tries the hall from
/// there. It walks out of the hotel and to the tournament hall and back, and
/// in and out of each of the four houses. Last, it checks the Heliwatch again
/// in Whisker Bay and in Ponthy Bay itself.
/// </summary>
public class PonthyWalk : RoomWalker
{
    // The point a save puts the player down on, inside the hotel's walls.
    static readonly Vector3 Stuck = new Vector3(-17.92f, 0.08f, 13.32f);

    /// <summary>
    /// Creates its own GameObject so the walk can be started from code that has no scene object to
    /// attach to.
    /// </summary>
    public static void Begin()
    {
        new GameObject("PonthyWalk").AddComponent<PonthyWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        // Waits one frame so that the scene's own Start methods have run before flags and
        // inventory are set.
        yield return null;

        Chapter("Waar dit begint");
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        // "visited_ponthy_hotel" is deliberately absent, so the first Heliwatch check runs with
        // the hotel unseen, as the detail line below reports.
        foreach (string flag in new[] { "chose_starter", "visited_hedzar_hospital", "visited_polino_hospital",
                                        "visited_rupon_hospital", "visited_whisker_hospital",
                                        "heliwatch_given", "seen_ponthy_bay" })
        {
            GameFlags.Set(flag);
        }
        PlayerInventory.Add(Heliwatch.NewItem());
        Detail("Heliwatch in de tas: " + Heliwatch.InPocket);
        Detail("in het hotel van Ponthy Bay geweest: " + GameFlags.IsSet("visited_ponthy_hotel"));

        Chapter("De Heliwatch, voordat het hotel gezien is");
        // This check must come before the hotel walk: with the hotel unseen, Ponthy Bay should not
        // be offered yet.
        yield return Arrive("whisker_bay", "from_hospital");
        yield return ShowHeliwatch(expectPonthy: false);

        // The spot a save puts the player on, and whether the hall can be
        // walked to from there.
        Chapter("Waar de opdrachtgever vastliep");
        LevelLoader.Instance.LoadRoom("ponthy_bay", Stuck, 85f);
        // Gives the room five frames to settle before the position is read.
        for (int i = 0; i < 5; i++) yield return null;
        Say("staat op zijn eigen opslagpunt: " + Where());
        Say("dit punt ligt binnen de muren van het hotel, en dat is waar zijn save hem neerzet.");
        bool reached = false;
        // The report count is taken before the walk so that, if the hall is not reached, the
        // reports made since can be handed to Verwacht.
        int ervoor = Meldingen;
        yield return WalkToNamed("Tournament Hall", 0.30f, 12f, r => reached = r);
        if (!reached) Verwacht(ervoor);
        Say(reached
            ? "(de hal was vanaf hier gewoon te belopen)"
            : "precies wat gemeld werd: vanaf dat punt kom je er niet uit richting de hal.");

        Chapter("De weg naar buiten, en die is er");
        // Walks out of the hotel and back through its door, from the usual hotel entrance rather
        // than the save point.
        yield return InAndOut("Whisp Hotel", "Door out to Ponthy Bay");

        Chapter("Van het hotel naar de tournament hall");
        bool ok = false;
        yield return WalkToNamed("Tournament Hall", 0.30f, 90f, r => ok = r);
        if (ok)
        {
            for (int i = 0; i < 5; i++) yield return null;
            Say("binnen: " + Where());
            Objective();
            // Reuses ok for the walk back out; its result is not reported beyond the position that
            // follows.
            yield return WalkToNamed("Door out to Ponthy Bay", 0.30f, 40f, r => ok = r);
            for (int i = 0; i < 5; i++) yield return null;
            Say("weer buiten: " + Where());
        }

        Chapter("De vier huisjes, elk met zijn eigen stoep");
        foreach (string house in new[] { "Orrel's House", "Lask's House", "Mave's House", "Dunn's House" })
        {
            yield return InAndOut(house, "Front Door");
        }

        // This check expects Ponthy Bay only because the hotel walk above has already run; moving
        // it earlier changes the expected answer.
        Chapter("De Heliwatch, nu het hotel gezien is");
        yield return Arrive("whisker_bay", "from_hospital");
        yield return ShowHeliwatch(expectPonthy: true);

        Chapter("De Heliwatch in Ponthy Bay zelf");
        yield return Arrive("ponthy_bay", "from_hall");
        yield return HierVliegen();

        Say("");
        Say("=================================================================");
        Say("EINDE VAN DE RONDGANG");
        Say("=================================================================");

        // The run ended; exit like DevStart does.
        int code = Uitslag("PONTHY BAY");
        GameSession.IsActive = false;
        yield return null;
        Application.Quit(code);
    }

    /// <summary>
    /// The Heliwatch opened inside Ponthy Bay: it should offer the town as
    /// the place the player already is, and flying there should land near
    /// the hotel.
    /// </summary>
    IEnumerator HierVliegen()
    {
        Heliwatch.Open();
        // Heliwatch.Open is synchronous; one frame is enough for the menu.
        yield return null;
        if (!AccessibleMenu.IsOpen)
        {
            Say("!! de Heliwatch gaf in Ponthy Bay geen lijstje.");
            yield break;
        }
        List<string> offered = new List<string>(AccessibleMenu.OpenOptions);
        Say("de Heliwatch biedt aan:");
        foreach (string o in offered) Detail(o);

        // The current town appears under a translated "where you are now" label, not its bare
        // name, so the label is what is matched.
        string here = Taal.Tekst("{0}, where you are now", "Ponthy Bay");
        if (!offered.Contains(here))
        {
            Say("!! \"" + here + "\" staat er niet in.");
            // Choosing "Never mind" closes the menu, so the next chapter does not start with it
            // still open.
            AccessibleMenu.Choose(Taal.Tekst("Never mind"));
            yield break;
        }
        Say("\"" + here + "\" staat erin, zoals het hoort.");
        // The town listed both with and without the label counts as a second entry for the same
        // place.
        if (offered.Contains("Ponthy Bay"))
            Say("!! Ponthy Bay staat er ook nog eens zonder toevoeging in.");

        Say("-> kiest " + here);
        AccessibleMenu.Choose(here);

        // Eight frames for the flight to land before the position is read.
        for (int i = 0; i < 8; i++) yield return null;
        Say("neergekomen: " + Where());

        bool ok = false;
        yield return WalkToNamed("Whisp Hotel", 0.30f, 90f, r => ok = r);
        Say(ok
            ? "en vanaf die plek loopt hij zo het hotel in."
            : "!! vanaf die plek is het hotel niet te bereiken.");
    }

    /// <summary>
    /// The Heliwatch opened in Whisker Bay, read the way a player reads it.
    /// Ponthy Bay should be listed only once the hotel has been seen; when it
    /// is, flying there should land where the tournament hall can be walked to.
    /// </summary>
    IEnumerator ShowHeliwatch(bool expectPonthy)
    {
        Heliwatch.Open();
        // Heliwatch.Open is synchronous; one frame is enough for the menu.
        yield return null;
        if (!AccessibleMenu.IsOpen)
        {
            Say("!! de Heliwatch gaf geen lijstje.");
            yield break;
        }
        List<string> offered = new List<string>(AccessibleMenu.OpenOptions);
        Say("de Heliwatch biedt aan:");
        foreach (string o in offered) Detail(o);

        bool sees = offered.Contains("Ponthy Bay");
        Say(sees
            ? (expectPonthy ? "Ponthy Bay staat erin, zoals het hoort." : "!! Ponthy Bay staat erin terwijl het hotel nog niet gezien is.")
            : (expectPonthy ? "!! Ponthy Bay staat er NIET in." :
                              "Ponthy Bay staat er nog niet in, en dat klopt: het hotel is nog niet gezien."));

        // The menu is closed before leaving, so no later step opens the Heliwatch over an open
        // menu.
        if (!sees) { AccessibleMenu.Choose(Taal.Tekst("Never mind")); yield break; }

        Say("-> kiest Ponthy Bay");
        // The town name is chosen as written, not through Taal, matching how its presence was
        // tested.
        AccessibleMenu.Choose("Ponthy Bay");

        for (int i = 0; i < 8; i++) yield return null;
        Say("neergekomen: " + Where());
        Objective();

        bool ok = false;
        yield return WalkToNamed("Tournament Hall", 0.30f, 90f, r => ok = r);
        Say(ok
            ? "en vanaf die plek loopt hij zo de hal in."
            : "!! vanaf die plek is de hal niet te bereiken.");
    }
}
