/*
 * Creates a scene object that seeds a player session with three level-40 Whisps and a fixed set of
 * story flags, then loads a route of rooms one after another and checks the current story
 * objective in each. Run drives everything as one coroutine: Ga loads a room and waits six frames,
 * KijkNaarDeAanwijzing reads the objective through LevelLoader and records each check through Meld
 * into the goed and fout counters. Inside a room, more flags are set with a one-frame yield so the
 * same objective is read again without reloading. At the end it logs the tally, ends the session
 * and quits with exit code 1 if any check failed, otherwise 0.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Walks the road from the Heliwatch to the end of the forest and back, the way a
/// player who finds the machine first would.
///
/// It sets the flags a player holds once the Heliwatch has been given, then checks in
/// every room that the story objective is there and points at something real.
/// </summary>
public class StaticForestWalk : MonoBehaviour
{
    /// <summary>
    /// Pass and fail counts, changed only by Meld; fout decides the exit code at the end of Run.
    /// </summary>
    int goed, fout;

    /// <summary>
    /// The new GameObject's Start launches Run, so this is the only call needed to start the walk.
    /// </summary>
    public static void Begin()
    {
        new GameObject("StaticForestWalk").AddComponent<StaticForestWalk>();
    }

    void Start() { StartCoroutine(Run()); }

    static void Zeg(string regel) { Debug.Log(regel); }
    static void Detail(string regel) { Debug.Log("    " + regel); }

    /// <summary>
    /// Each call counts exactly one check; extra is appended in parentheses only when it has text,
    /// so Meld("x", false) logs "   FOUT  x" with nothing after it.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else { fout++; Debug.LogError("   FOUT  " + wat + (string.IsNullOrEmpty(extra) ? "" : "  (" + extra + ")")); }
    }

    void Hoofdstuk(string titel)
    {
        Debug.Log("");
        Debug.Log("=================================================================");
        Debug.Log(titel.ToUpperInvariant());
        Debug.Log("=================================================================");
    }

    IEnumerator Ga(string kamer, string spawn)
    {
        // Healed, without opening a menu – the road is what is being walked, not the heals.
        PlayerParty.HealAll();
        // A failed load is only logged, not counted as a failure, so the checks that follow read
        // whatever room is still current.
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn)) Zeg("!! kon " + kamer + " niet laden.");
        // Six frames give the room time to settle before the objective is read; the count is
        // fixed, not tied to any signal that loading finished.
        for (int i = 0; i < 6; i++) yield return null;
    }

    // -----------------------------------------------------------------
    // Reading what the room is asking for
    // -----------------------------------------------------------------
    static Transform Ding(string naam)
    {
        // Null when there is no LevelLoader, which makes the "target exists" check fail instead of
        // throwing.
        return LevelLoader.Instance != null ? LevelLoader.Instance.ResolveNamedTarget(naam) : null;
    }

    static StoryObjectiveData Doel()
    {
        return LevelLoader.Instance != null ? LevelLoader.Instance.GetCurrentStoryObjective() : null;
    }

    /// Pass a room only if the story is in it AND pointing somewhere real.
    void KijkNaarDeAanwijzing(string kamer, string verwacht)
    {
        var doel = Doel();
        // Without an objective only this one failure is recorded, and the target checks below are
        // skipped.
        if (doel == null) { Meld(kamer + ": er is een verhaalaanwijzing", false, "N zegt hier niets"); return; }

        Detail(kamer + ": \"" + doel.label + "\" -> " + doel.targetName);
        Meld(kamer + ": er is een verhaalaanwijzing", true);
        // extra carries the target name, so a failure shows which name did not resolve to a
        // Transform.
        Meld(kamer + ":   en het doel staat er ook echt", Ding(doel.targetName) != null, doel.targetName);
        // A null or empty verwacht skips the name comparison, leaving only the presence and
        // resolve checks; most rooms in Run are walked this way.
        if (!string.IsNullOrEmpty(verwacht))
            Meld(kamer + ":   en het is de goede", doel.targetName == verwacht,
                 "hij wijst naar " + doel.targetName + " in plaats van " + verwacht);
    }

    // The flags a player has collected by the time the Heliwatch is in her hand.
    static void ZetDeWereldOpDeHeliwatch()
    {
        string[] vlaggen = {
            "met_static_prossel", "met_static_orrick", "met_static_bel", "met_static_flyer",
            "hyperdormia_lieutenant_beaten", "heliwatch_given",
        };
        // Flags are only ever set in this walk, never cleared, so every later room sees them.
        foreach (var v in vlaggen) GameFlags.Set(v);
    }

    IEnumerator Run()
    {
        Zeg("=================================================================");
        Zeg("DE ROUTE VANAF DE HELIWATCH");
        Zeg("=================================================================");

        DevStart.SeedPlayer();
        // The session is marked active before any room loads and set inactive again just before
        // quitting.
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;
        PlayerParty.RestoreAll(new[]
        {
            WhispInstance.Create("Torrentmaw", 40),
            WhispInstance.Create("Reefcrown", 40),
            WhispInstance.Create("Stormbristle", 40),
        });
        PlayerParty.HealAll();

        ZetDeWereldOpDeHeliwatch();

        Hoofdstuk("De wastelands, met de Heliwatch net in je hand");
        yield return Ga("static_wastelands", "from_hut");
        KijkNaarDeAanwijzing("wastelands", "The track north towards the treeline");

        yield return Ga("static_hut", "from_outside");
        KijkNaarDeAanwijzing("hut", "The door back out to the wastelands");

        Hoofdstuk("Het bos in");
        yield return Ga("atmosf_verge", "from_wastelands");
        KijkNaarDeAanwijzing("verge", null);
        // One frame after setting the flag, the same room is checked again with the flag in place;
        // nothing is reloaded.
        GameFlags.Set("met_atmosf_marrit"); yield return null;
        KijkNaarDeAanwijzing("verge (na Marrit)", "The way in under the big trees");

        yield return Ga("atmosf_aisles", "from_verge");
        KijkNaarDeAanwijzing("aisles", null);
        GameFlags.Set("met_atmosf_halloway"); yield return null;
        KijkNaarDeAanwijzing("aisles (na Halloway)", null);

        Hoofdstuk("De open plek en de bel");
        yield return Ga("atmosf_clearing", "from_aisles");
        KijkNaarDeAanwijzing("clearing", null);
        GameFlags.Set("rang_atmosf_bell"); yield return null;
        KijkNaarDeAanwijzing("clearing (na de bel)", null);
        GameFlags.Set("met_atmosf_corun"); yield return null;
        KijkNaarDeAanwijzing("clearing (na Corun)", null);
        GameFlags.Set("met_atmosf_sennah"); yield return null;
        KijkNaarDeAanwijzing("clearing (na Sennah)", null);

        Hoofdstuk("De holte");
        yield return Ga("atmosf_hollow", "from_aisles");
        KijkNaarDeAanwijzing("hollow", null);
        GameFlags.Set("met_atmosf_wren"); yield return null;
        KijkNaarDeAanwijzing("hollow (na Wren)", null);

        Hoofdstuk("Het diepe bos");
        yield return Ga("atmosf_deep", "from_clearing");
        KijkNaarDeAanwijzing("deep", null);
        GameFlags.Set("atmosf_light_reached"); yield return null;
        KijkNaarDeAanwijzing("deep (bij het licht)", null);
        GameFlags.Set("atmosf_steps_reached"); yield return null;
        KijkNaarDeAanwijzing("deep (bij de stappen)", null);
        GameFlags.Set("met_atmosf_ferrin"); yield return null;
        KijkNaarDeAanwijzing("deep (na Ferrin)", null);

        Hoofdstuk("En terug, want dat doet een speler ook");
        yield return Ga("static_wastelands", "from_forest");
        // A missing objective counts as a pass here: the check only fails if the objective still
        // points at the forest track.
        var teruggekeerd = Doel();
        Detail("wastelands na Ferrin: " + (teruggekeerd == null ? "geen aanwijzing" : teruggekeerd.label));
        Meld("de wastelands sturen je niet terug naar het bos dat je al gehad hebt",
             teruggekeerd == null || teruggekeerd.targetName != "The track north towards the treeline",
             teruggekeerd == null ? "geen" : teruggekeerd.targetName);

        Hoofdstuk("En wat de Heliwatch je oplevert als je hem gebruikt");
        // Only logged: what each hospital's story objective says.
        foreach (var stad in new[] { "whisker_hospital", "polino_hospital", "rupon_hospital" })
        {
            // These rooms are only logged, never passed to Meld, so they cannot change the exit
            // code.
            yield return Ga(stad, "default");
            var doel = Doel();
            Detail(stad + ": " + (doel == null ? "GEEN verhaalaanwijzing" : doel.label));
        }

        Zeg("");
        Zeg("STATIC EN BOS -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // Exit code 0 only when no check failed.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
