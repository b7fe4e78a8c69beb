using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Runs the settings menu end to end: the ui language at each of the two
/// choices, reading every line of both lists, and every submenu in the
/// whole tree -- opened, read, and left by choosing its first entry.
///
/// Every check is by what the menu SAYS. No screenshots anywhere.
/// </summary>
public class InstellingenWalk : MonoBehaviour
{
    /// <summary>
    /// Begin adds the walk to a new GameObject; Unity then calls Start, which runs the whole walk
    /// as a coroutine.
    /// </summary>
    public static void Begin()
    {
        new GameObject("InstellingenWalk").AddComponent<InstellingenWalk>();
    }

    void Start()
    {
        StartCoroutine(Run());
    }

    static void Zeg(string regel)
    {
        Debug.Log(regel);
    }

    static void Detail(string regel)
    {
        Debug.Log("    " + regel);
    }

    /// <summary>
    /// Each Meld adds to one of these two counts; the count of failures decides the exit code at
    /// the end.
    /// </summary>
    int goed;
    int fout;

    void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); return; }
        fout++;
        Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
    }

    IEnumerator Run()
    {
        // Waits one frame, so the walk begins only after the first frame has run.
        yield return null;

        // The settings file is kept as it stood, because both rounds choose entries and reset to
        // defaults. Null means there was no file, and then any file the walk creates is deleted
        // afterwards.
        string instellingenPad = Path.Combine(Application.persistentDataPath, "settings.json");
        string bewaard = File.Exists(instellingenPad) ? File.ReadAllText(instellingenPad) : null;

        GameSession.ActiveSlot = -1;
        GameSession.IsActive = true;

        yield return Taalronde(Taal.Keuze.Nederlands, "NEDERLANDS", EngelsInNederlands, "Engels");
        yield return Taalronde(Taal.Keuze.Engels, "ENGELS", NederlandsInEngels, "Nederlands");

        if (bewaard != null) File.WriteAllText(instellingenPad, bewaard);
        else if (File.Exists(instellingenPad)) File.Delete(instellingenPad);
        // Reloads the audio settings after the file is written back, so that what is loaded
        // matches the restored file.
        AudioSettings.Reload();
        Detail("settings.json teruggezet zoals hij stond");

        Zeg("");
        Zeg("HET INSTELLINGENMENU -- goed: " + goed + "   fout: " + fout);
        GameSession.IsActive = false;
        yield return null;
        // The exit code is 0 only if no check failed, and 1 otherwise.
        Application.Quit(fout == 0 ? 0 : 1);
    }

    IEnumerator Taalronde(Taal.Keuze taal, string kop, Regex verkeerd, string welkeTaal)
    {
        Zeg("");
        Zeg("=================================================================");
        Zeg(kop);
        Zeg("=================================================================");
        Taal.Kies(taal);
        yield return null;

        int gesloten = 0;
        SettingsMenu.Open(() => gesloten++);
        yield return null;
        Meld("het instellingenmenu gaat open", AccessibleMenu.IsOpen, "");
        if (!AccessibleMenu.IsOpen) yield break;

        var hoofd = new List<string>(AccessibleMenu.OpenOptions);
        Detail("titel: " + AccessibleMenu.CurrentTitle);
        Detail(hoofd.Count + " regels");

        int verkeerdHier = 0;
        for (int i = 1; i < hoofd.Count; i++)
            if (!Schoon("regel " + i, hoofd[i], verkeerd)) verkeerdHier++;
        Meld("geen " + welkeTaal + " in de " + (hoofd.Count - 1) + " regels van de lijst",
             verkeerdHier == 0, verkeerdHier + " regels");

        int submenus = 0;
        int verkeerdIn = 0;
        // Two lines at the end never open a submenu: Terug, and Terug naar
        // standaard -- which is not an exit, it simply puts every setting
        // back the way it was.
        for (int i = 1; i < hoofd.Count - 2; i++)
        {
            string regelIndeling = hoofd[i];
            // These lines are skipped. The found-controller line changes with the controller, so
            // it is matched only by its translated text up to the first comma.
            if (regelIndeling.StartsWith(Taal.Tekst("Check for Updates now, you have version {0}", GameVersion.Current))
                || regelIndeling == Taal.Tekst("Controller Test, no controller plugged in")
                || regelIndeling.StartsWith(Taal.Tekst("Controller Test, found {0}, treated as {1}", "", "").Split(',')[0]))
                continue;
            if (!AccessibleMenu.IsOpen)
            {
                Meld("het menu staat nog open voor regel " + i, false);
                break;
            }

            var nu = new List<string>(AccessibleMenu.OpenOptions);
            // Lines are matched by position as well as by text; either a changed index or changed
            // text sends it to the search below.
            if (i >= nu.Count || nu[i] != regelIndeling)
            {
                // The list changed since it was first read, so find the
                // line again by how it begins, or say it is not there.
                string begin = regelIndeling.Split(',')[0];
                int gevonden = nu.FindIndex(o => o.StartsWith(begin));
                if (gevonden < 0) { Meld("regel '" + begin + "' staat nog in de lijst", false); continue; }
                regelIndeling = nu[gevonden];
            }

            AccessibleMenu.Choose(regelIndeling);
            yield return null;
            if (!AccessibleMenu.IsOpen)
            {
                // Not every line opens another menu; here it is only a line
                // that must not speak the wrong language.
                Detail("regel " + i + " opent geen submenu: " + Kort(regelIndeling));
                // Choosing closed the menu, so it is opened again before the next line.
                SettingsMenu.Open(() => gesloten++);
                yield return null;
                continue;
            }

            submenus++;
            // Read the submenu: its title and every choice.
            string titel = AccessibleMenu.CurrentTitle ?? "";
            var sub = new List<string>(AccessibleMenu.OpenOptions);
            bool submenuSchoon = Schoon("submenu " + i + ", titel", titel, verkeerd);
            for (int k = 0; k < sub.Count; k++)
                if (!Schoon("submenu " + i + ", keuze " + k, sub[k], verkeerd))
                    submenuSchoon = false;

            // Choose the first entry; what the menu says after it is the
            // confirmation.
            AccessibleMenu.Choose(sub[0]);
            // Two frames pass here, so that the menu can settle after the choice before its title
            // is read.
            yield return null;
            yield return null;
            string bevestiging = AccessibleMenu.IsOpen ? (AccessibleMenu.CurrentTitle ?? "") : "";
            // A choice may leave the menu closed; then it is opened again.
            if (!AccessibleMenu.IsOpen)
            {
                Detail("na de keuze in submenu " + i + " kwam het menu niet terug; opnieuw geopend");
                SettingsMenu.Open(() => gesloten++);
                yield return null;
            }
            else if (!Schoon("submenu " + i + ", bevestiging", bevestiging, verkeerd))
            {
                submenuSchoon = false;
            }
            if (!submenuSchoon) verkeerdIn++;
        }

        Meld(submenus + " submenu's ingelopen en overal iets gekozen",
             submenus >= 15, submenus + " submenu's");
        Meld("geen " + welkeTaal + " in de submenu's en hun bevestigingen", verkeerdIn == 0,
             verkeerdIn + " submenu's");

        // Terug naar standaard confirms itself, in the language, the same
        // way every submenu choice does.
        var lijstNu = new List<string>(AccessibleMenu.OpenOptions ?? new List<string>());
        if (lijstNu.Count >= 2)
        {
            // Second from last is Terug naar standaard; the last line is Terug.
            AccessibleMenu.Choose(lijstNu[lijstNu.Count - 2]);
            yield return null;
            string bevestiging = AccessibleMenu.IsOpen
                ? (AccessibleMenu.CurrentTitle ?? "") : "";
            Meld("terug naar standaard bevestigt zichzelf in de taal",
                 AccessibleMenu.IsOpen && Schoon("terug naar standaard", bevestiging, verkeerd),
                 bevestiging);
        }

        // And Terug shuts the menu.
        if (AccessibleMenu.IsOpen)
        {
            var lijst = new List<string>(AccessibleMenu.OpenOptions);
            AccessibleMenu.Choose(lijst[lijst.Count - 1]);
            yield return null;
        }
        // gesloten counts calls to the close callback, so passing also needs Terug to have run it
        // at least once.
        Meld("en Terug sluit het menu", !AccessibleMenu.IsOpen && gesloten > 0);
    }

    /// <summary>
    /// Returns true when no wrong-language word is found. Each word is reported once, in lower
    /// case: "On" and "on" both show as 'on'.
    /// </summary>
    static bool Schoon(string waar, string tekst, Regex verkeerd)
    {
        // Proper names are not words of either language, so they are cut
        // out before looking.
        string zonderNamen = Namen.Replace(tekst ?? "", " ");
        MatchCollection hits = verkeerd.Matches(zonderNamen);
        if (hits.Count == 0) return true;
        var soorten = new List<string>();
        foreach (Match hit in hits)
            if (!soorten.Contains(hit.Value.ToLowerInvariant())) soorten.Add(hit.Value.ToLowerInvariant());
        Zeg("!! " + waar + ": '" + string.Join("', '", soorten.ToArray()) + "' in: " + Kort(tekst));
        return false;
    }

    /// <summary>
    /// \b matches whole words only, ignoring case: "Settings" is caught, but "onion" is not.
    /// </summary>
    static readonly Regex EngelsInNederlands = new Regex(
        @"\b(on|off|currently|setting|settings|screen|reader|screenreader|voice|voices|clip|clips|speech|back|cancel|percent|slow|fast|spoken|sound|sounds|keyboard|mouse|the|you|your|with|when|this|that|only|never|always|about|words|minute|found|plugged|version|default|defaults|reset|engine|automatic|pace|guide|travel|message|arrival|arrivals|target|contrast|size|text|language|check|now|english|dutch)\b",
        RegexOptions.IgnoreCase);
    static readonly Regex NederlandsInEngels = new Regex(
        @"\b(aan|uit|nu|schermlezer|stemmen|instellingen|instelling|terug|annuleren|procent|geluid|geluiden|toetsenbord|muis|het|een|van|niet|wordt|je|jij|ja|nee|standaard|spraak|snelheid|taal|nederlands|engels|bij|op)\b",
        RegexOptions.IgnoreCase);
    // Proper names, left out of the check whatever language they read as.
    static readonly Regex Namen = new Regex(
        @"\b(SAPI|NVDA|Xbox|PlayStation|Windows|Microsoft|Braille|Pulsebound|Nederlands|English)\b");

    /// <summary>
    /// Caps a line at 110 characters plus "..." for the log.
    /// </summary>
    static string Kort(string s) { s ??= ""; return s.Length > 110 ? s.Substring(0, 110) + "..." : s; }
}
