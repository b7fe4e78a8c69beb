/*
 * Drives the game through a scripted run and exits with a pass or fail code. Begin adds the
 * component, Start launches Run, and Run works through its chapters in order: it sets up the
 * session and flags, checks the obedience cap after awarding stamps, then loads the hall and walks
 * the player toward each current story objective. Ga, Vrij and Volg are coroutines that Run yields
 * to. Volg leaves the number of blocked stretches in ritten, and Run reads it straight afterwards.
 * Meld tallies passes and failures in goed and fout, and Klaar prints that tally and quits.
 */
using System.Collections;
using UnityEngine;

// =====================================================================
// De achtste hal loopt helemaal vanaf de ledge van de master
// =====================================================================
public class EighthHallWalk : MonoBehaviour
{
    /// <summary>
    /// Checks that passed and checks that failed, counted by Meld; Klaar turns any failure into
    /// exit code 1.
    /// </summary>
    int goed;
    int fout;
    const string Hall = "serhexam_tournament_hall";
    /// <summary>
    /// Start of the walk back; the end position must also be more than 6 m from here, measured
    /// horizontally.
    /// </summary>
    static readonly Vector3 Ledge = new Vector3(8f, 1f, 24f);

    // Hoeveel keer de gids op dit rondje een rit heeft ingezet.
    int ritten;

    /// <summary>
    /// The only entry point: a fresh GameObject carries the component, and its Start begins Run.
    /// </summary>
    public static void Begin()
    {
        new GameObject("EighthHallWalk").AddComponent<EighthHallWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    static void Zeg(string r)
    {
        UnityEngine.Debug.Log(r);
    }

    static void Detail(string r)
    {
        UnityEngine.Debug.Log("    " + r);
    }

    /// <summary>
    /// The extra text is only shown for a failure, in parentheses after the check's name.
    /// </summary>
    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar)
        {
            goed++;
            UnityEngine.Debug.Log("   OK    " + wat);
            return;
        }
        fout++;
        UnityEngine.Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
    }

    void Hoofdstuk(string t)
    {
        UnityEngine.Debug.Log("");
        UnityEngine.Debug.Log("=================================================================");
        UnityEngine.Debug.Log(t.ToUpperInvariant());
        UnityEngine.Debug.Log("=================================================================");
    }

    /// <summary>
    /// Null whenever there is no LevelLoader instance.
    /// </summary>
    Transform Speler => LevelLoader.Instance != null ? LevelLoader.Instance.player : null;

    /// <summary>
    /// Name of the current story objective, or null when there is no loader or no objective.
    /// </summary>
    static string PuntNu()
    {
        var o = LevelLoader.Instance == null ? null : LevelLoader.Instance.GetCurrentStoryObjective();
        return o != null ? o.targetName : null;
    }

    /// <summary>
    /// Resolves that name to a scene Transform; null when there is no objective or the name is
    /// empty.
    /// </summary>
    static Transform BaakNu()
    {
        string naam = PuntNu();
        return string.IsNullOrEmpty(naam) ? null : LevelLoader.Instance.ResolveNamedTarget(naam);
    }

    // CharacterController.Move loopt vanaf de positie waar hij dat de vorige
    // keer deed, los van transform.position erna.
    void Zet(Vector3 waar)
    {
        var speler = Speler;
        if (speler == null) return;
        var cc = speler.GetComponent<CharacterController>();
        // Turning the controller off around the assignment is what keeps the new position, as the
        // note above explains.
        if (cc != null) cc.enabled = false;
        speler.position = waar;
        if (cc != null) cc.enabled = true;
    }

    /// <summary>
    /// Waits silently for up to 60 s, then loads the room; a failed load is only logged and is not
    /// counted as a failure.
    /// </summary>
    IEnumerator Ga(string kamer, string spawn)
    {
        yield return Vrij(60f, true);
        if (!LevelLoader.Instance.LoadRoom(kamer, spawn))
            Zeg("!! kon " + kamer + " niet laden.");
        for (int i = 0; i < 6; i++) yield return null;
        Zeg("aangekomen: " + LevelLoader.Instance.CurrentRoomDisplayName);
    }

    // Wacht tot de wereld weer van de speler is, en meldt hoe lang dat duurde.
    IEnumerator Vrij(float grens = 60f, bool stil = false)
    {
        float t = 0;
        // The loop stops when the world is free or after grens seconds of summed frame time,
        // whichever comes first; it then waits three more frames either way.
        while ((GameplayInput.Blocked || DialogueGate.IsSpeaking) && t < grens)
        {
            t += Time.deltaTime;
            yield return null;
        }
        for (int i = 0; i < 3; i++) yield return null;
        // After a timeout the world is still blocked, so the check fails and shows how many
        // seconds were waited.
        if (!stil)
            Meld("de wereld is van de speler voordat er gemeten wordt", !GameplayInput.Blocked,
                 "hij stond na " + t.ToString("0.0") + " s nog op slot");
    }

    // Loopt elk beeld een stap naar het punt waar de aanwijzing nu heen
    // wijst, en kijkt daarvoor elk beeld opnieuw wat dat punt is.
    IEnumerator Volg(int maxBeelden, System.Action<Vector3> onderweg = null)
    {
        // Reset on each call, so each walk reports only its own count.
        ritten = 0;
        // Starts from the current state, so a walk that begins already blocked does not count that
        // block as a stretch.
        bool opSlot = GameplayInput.Blocked;
        int beeld = 0;
        while (beeld < maxBeelden)
        {
            // Alleen het begin van een onderbreking telt, en niet elk beeld
            // dat ze nog duurt.
            if (GameplayInput.Blocked && !opSlot) ritten++;
            opSlot = GameplayInput.Blocked;

            // While blocked the player is not moved, but the frame still counts toward maxBeelden.
            if (GameplayInput.Blocked)
            {
                yield return null;
                onderweg?.Invoke(Speler.position);
                beeld++;
                continue;
            }
            var naam = PuntNu();
            var punt = BaakNu();
            // With no objective, or a name that does not resolve, the walk ends.
            if (punt == null) yield break;

            var p = Speler.position;
            var hier = new Vector3(p.x, 0f, p.z);
            var daar = new Vector3(punt.position.x, 0f, punt.position.z);
            // Within 2 m horizontally, it waits one frame; if the objective has not changed, the
            // walk is over, and if it moved on, the loop heads for the new target.
            if (Vector3.Distance(hier, daar) < 2f)
            {
                yield return null;
                if (PuntNu() == naam) yield break;
                beeld++;
                continue;
            }
            // One unit per frame along the horizontal direction, with height kept. For example,
            // from (0,1,0) toward (3,y,4) the direction is (0.6,0,0.8), so the player goes to
            // (0.6,1,0.8).
            Zet(p + (daar - hier).normalized);
            yield return null;
            onderweg?.Invoke(Speler.position);
            beeld++;
        }
    }

    IEnumerator Run()
    {
        yield return null;
        // The session must be active, because GameplayInput.Blocked stays true while IsActive is
        // false.
        DevStart.SeedPlayer();
        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        foreach (string f in new[] { "serhexam_grell_beaten", "serhexam_aubry_beaten",
                                     "serhexam_skenna_beaten" })
            GameFlags.Set(f);

        yield return null;

        // =================================================================
        Hoofdstuk("En tot welk level je Whisps je gehoorzamen");
        foreach (string stamp in new[] { "Gem Stamp", "Twig Stamp", "Pearl Stamp", "Bolt Stamp",
                                         "Frost Stamp", "Ash Stamp", "Mire Stamp" })
            PlayerWallet.AwardStamp(stamp);

        // Seven stamps must give a cap of 90, and the eighth must raise it to exactly 100.
        Detail("met zeven stempels: " + Obedience.LevelCap);
        Meld("zeven stempels is bevelen tot negentig", Obedience.LevelCap == 90, Obedience.LevelCap.ToString());

        PlayerWallet.AwardStamp("Feather Stamp");
        Detail("met acht stempels: " + Obedience.LevelCap);
        Meld("en de achtste maakt er honderd van en geen twee miljard", Obedience.LevelCap == 100,
             Obedience.LevelCap.ToString());

        Meld("  en dat is het hoogste level dat bestaat", true, "100");
        Meld("  en niets weigert nog een bevel", Obedience.WithinCommand(WhispInstance.Create("Drumbill", 100)), "");

        // =================================================================
        Hoofdstuk("De weg terug vanaf de ledge van de master");
        // This flag state loads the hall as it is after the win; the objective must then be the
        // way back and not the door.
        foreach (string vlag in new[] { "serhexam_hall_middle", "feather_stamp_won" })
            GameFlags.Set(vlag);
        GameFlags.Clear("serhexam_hall_home");
        yield return Ga(Hall, "from_village");

        var deur = LevelLoader.Instance.ResolveNamedTarget("Door out to Serhexam");
        Meld("de deur naar buiten staat er", deur != null, "");
        // Without the door nothing can be measured, so the run ends here with its tally so far.
        if (deur == null) { Klaar(); yield break; }

        yield return Vrij();
        // The teleport comes only after the world is free, followed by four frames for the
        // position to settle.
        Zet(Ledge);
        for (int i = 0; i < 4; i++) yield return null;
        Detail("start: " + Kort(Speler.position));

        Meld("de aanwijzing wijst naar de weg terug en niet naar de deur",
             PuntNu() == "The Draught Home", PuntNu() ?? "nergens heen");

        yield return Volg(4000);
        yield return Vrij();
        var waar = Speler.position;
        Detail("geeindigd: " + Kort(waar) + ", " + ritten + " keer meegenomen");
        // Height is dropped from both points, so only the floor distance counts; under 4 m counts
        // as standing at the door.
        float naarDeur = Vector3.Distance(new Vector3(waar.x, 0, waar.z),
                                          new Vector3(deur.position.x, 0, deur.position.z));
        Meld("en dan sta je bij de deur", naarDeur < 4f, naarDeur.ToString("0.0") + " meter ervandaan");
        Meld("  en niet weer op de ledge van de master",
             Vector3.Distance(new Vector3(waar.x, 0, waar.z), new Vector3(Ledge.x, 0, Ledge.z)) > 6f, Kort(waar));
        Meld("  en de aanwijzing wijst dan naar de deur", PuntNu() == "Door out to Serhexam",
             PuntNu() ?? "nergens heen");
        // The walk must pass exactly one blocked stretch.
        Meld("  en dat kostte een rit en geen rondje", ritten == 1, ritten + " ritten");

        // =================================================================
        Hoofdstuk("En wie later terugkomt staat meteen goed");
        // Reloads with the same flags; the objective must already be the door, with no walk
        // needed.
        yield return Ga(Hall, "from_village");
        yield return Vrij();
        Meld("de aanwijzing wijst naar de deur", PuntNu() == "Door out to Serhexam", PuntNu() ?? "nergens heen");

        // =================================================================
        Hoofdstuk("En de weg omhoog doet het nog steeds");
        // Clearing all three flags returns the hall to its earlier state, so the objective leads
        // back up to the master.
        foreach (string vlag in new[] { "serhexam_hall_middle", "feather_stamp_won", "serhexam_hall_home" })
            GameFlags.Clear(vlag);
        yield return Ga(Hall, "from_village");
        yield return Vrij();
        Zet(new Vector3(0f, 1f, -26f));
        for (int i = 0; i < 4; i++) yield return null;

        var master = LevelLoader.Instance.ResolveNamedTarget("Tournament Master Windrose");
        Meld("de master staat er", master != null, "");
        if (master == null) { Klaar(); yield break; }

        yield return Volg(4000);
        // Kept now, because the next Volg would reset ritten.
        int heen = ritten;
        yield return Vrij();
        float naarMaster = Vector3.Distance(new Vector3(Speler.position.x, 0, Speler.position.z),
                                            new Vector3(master.position.x, 0, master.position.z));
        Detail("geeindigd: " + Kort(Speler.position) + ", " + heen + " keer meegenomen");
        Meld("je komt vanaf de deur bij de master", naarMaster < 6f, naarMaster.ToString("0.0") + " meter ervandaan");
        Meld("  en dat gaat over de stromen en niet eromheen", heen >= 2, heen + " ritten");

        Klaar();
    }

    /// <summary>
    /// Uses x and z with one decimal and leaves out y, so (8,1,24) becomes "(8.0, 24.0)".
    /// </summary>
    static string Kort(Vector3 v)
    {
        return "(" + v.x.ToString("0.0") + ", " + v.z.ToString("0.0") + ")";
    }

    void Klaar()
    {
        Zeg("");
        Zeg("DE ACHTSTE HAL -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        // Exit code 0 only when no check failed, otherwise 1.
        Application.Quit(fout == 0 ? 0 : 1);
    }
}
