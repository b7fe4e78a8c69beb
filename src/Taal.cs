using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Tekst in het Nederlands of in het Engels.
///
/// De Engelse teksten van het spel dienen als sleutel; hun Nederlandse
/// vertaling staat in nl.json, en dit bestand legt ze aan wie vraagt.
/// </summary>
public static class Taal
{
    /// <summary>
    /// Herstel clamps stored ints to this range, so the values must stay 0 to 2.
    /// </summary>
    public enum Keuze
    {
        NietGekozen = 0,
        Engels = 1,
        Nederlands = 2,
    }

    /// <summary>
    /// Welke taal de speler koos. Tot die er een is, geeft <c>Tekst</c> Engels.
    /// </summary>
    public static Keuze Nu
    {
        get
        {
            // While nothing is chosen, every read asks the settings to load the stored language.
            // bezigMetOphalen stops a nested read of Nu during Wake from calling Wake again, and
            // that nested read sees NietGekozen.
            if (nu == Keuze.NietGekozen && !bezigMetOphalen)
            {
                // Nog geen keuze: laat de instellingen eerst hun opgeslagen taal ophalen.
                bezigMetOphalen = true;
                try { AudioSettings.Wake(); }
                catch (Exception fout) { Debug.LogWarning("Taal kon de instellingen niet wekken: " + fout.Message); }
                finally { bezigMetOphalen = false; }
            }
            return nu;
        }
        private set { nu = value; }
    }

    public static bool Gekozen { get { return Nu != Keuze.NietGekozen; } }

    /// <summary>Het Windows-taal-ID van de gekozen taal, voor de stem.</summary>
    public static int WindowsTaalId { get { return Nu == Keuze.Nederlands ? 1043 : 1033; } }

    public static string NaamVan(Keuze welke)
    {
        return welke == Keuze.Nederlands ? "Nederlands" : "English";
    }

    /// <summary>Deze zin in de gekozen taal; terug naar de Engelse als er geen vertaling is.</summary>
    public static string Tekst(string engels)
    {
        // Null and empty strings are returned unchanged.
        if (string.IsNullOrEmpty(engels)) return engels;
        // Girl-rival variants replace the English key first, so nl.json is looked up under the
        // variant's wording. Lines with only a Dutch variant are answered by HaarNederlands before
        // the dictionary is used.
        engels = VoorHaar(engels);
        if (Nu != Keuze.Nederlands) return engels;
        string haar = HaarNederlands(engels);
        if (haar != null) return haar;
        Laad();
        string nl;
        // An empty Dutch entry counts as untranslated, and the English text is returned.
        return woordenboek.TryGetValue(engels, out nl) && !string.IsNullOrEmpty(nl) ? nl : engels;
    }

    /// <summary>Of er voor deze zin een Nederlandse vertaling is en Nederlands gekozen is.</summary>
    public static bool IsVertaald(string engels)
    {
        if (Nu != Keuze.Nederlands || string.IsNullOrEmpty(engels)) return false;
        engels = VoorHaar(engels);
        Laad();
        string nl;
        return woordenboek.TryGetValue(engels, out nl) && !string.IsNullOrEmpty(nl);
    }

    /// <summary>
    /// Een zin met gaten, ingevuld met string.Format. Past de vertaling niet
    /// op de gaten, dan wordt de Engelse zin gebruikt.
    /// </summary>
    public static string Tekst(string engels, params object[] gaten)
    {
        string sjabloon = Tekst(engels);
        if (gaten == null || gaten.Length == 0) return sjabloon;
        try { return string.Format(sjabloon, gaten); }
        catch (FormatException fout)
        {
            Debug.LogWarning("Taal: '" + sjabloon + "' past niet op " + gaten.Length + " gaten (" + fout.Message + "). Engels gebruikt.");
            // If the English template does not fit either, the unformatted English text is
            // returned.
            try { return string.Format(engels, gaten); }
            catch { return engels; }
        }
    }

    /// <summary>De tekst van de zin in de gekozen taal vóór het eerste gat.</summary>
    public static string VoorHetGat(string sjabloon)
    {
        // Every hole is filled with a control-character marker, which supports up to three holes,
        // {0} to {2}. Example: "You have {0} coins" gives "You have ".
        const string gat = "\u0001";
        string gevuld = Tekst(sjabloon, gat, gat, gat);
        int waar = gevuld.IndexOf(gat, StringComparison.Ordinal);
        return waar < 0 ? gevuld : gevuld.Substring(0, waar);
    }

    /// <summary>
    /// De tekst tussen de gaten <paramref name="gat"/> en <paramref name="gat"/>+1; zie ook
    /// <see cref="VoorHetGat"/>.
    /// </summary>
    public static string TussenDeGaten(string sjabloon, int gat)
    {
        // Each hole gets its own marker, so the right stretch is found even when a translation
        // reorders the holes. Valid gat values are 0 to 2. Example: "{0} gave {1} to you" with gat
        // 0 gives "gave".
        const string g0 = "\u0001", g1 = "\u0002", g2 = "\u0003", g3 = "\u0004";
        string[] gaten = { g0, g1, g2, g3 };
        if (gat < 0 || gat + 1 >= gaten.Length) return "";
        string gevuld = Tekst(sjabloon, g0, g1, g2, g3);
        int begin = gevuld.IndexOf(gaten[gat], StringComparison.Ordinal);
        int eind = gevuld.IndexOf(gaten[gat + 1], StringComparison.Ordinal);
        // Returns empty when either marker is missing or the next hole comes earlier in the text.
        if (begin < 0 || eind <= begin) return "";
        return gevuld.Substring(begin + 1, eind - begin - 1).Trim();
    }

    /// <summary>Kiest de taal van het spel en zet de stem op die taal.</summary>
    public static void Kies(Keuze welke)
    {
        // The getter is read only for its effect, before the new choice is stored. The value
        // itself is discarded.
        _ = AudioSettings.Language;
        Nu = welke;
        // Dropping the dictionary makes the next lookup read nl.json again.
        woordenboek = null;
        SapiSpeech.SetLanguage(WindowsTaalId);
        Debug.Log("Taal: " + NaamVan(welke) + " gekozen.");
    }

    /// <summary>Zet de opgeslagen taal terug.</summary>
    public static void Herstel(int opgeslagen)
    {
        // Out-of-range stored values are clamped: 5 becomes Nederlands and -1 becomes NietGekozen.
        // The voice is switched only when a language was actually chosen.
        Nu = (Keuze)Mathf.Clamp(opgeslagen, (int)Keuze.NietGekozen, (int)Keuze.Nederlands);
        woordenboek = null;
        if (Gekozen) SapiSpeech.SetLanguage(WindowsTaalId);
    }

    public static string Pad
    {
        get { return Path.Combine(Application.streamingAssetsPath, "Taal", "nl.json"); }
    }

    /// <summary>Zinnen die anders luiden als de rivaal een meisje is.</summary>
    public static string ZijPad
    {
        get { return Path.Combine(Application.streamingAssetsPath, "Taal", "rivaal_zij.json"); }
    }

    public static string VoorHaar(string engels)
    {
        if (!RivalProgress.IsGirl || string.IsNullOrEmpty(engels)) return engels;
        // The variant tables are built once, on the first call with a girl rival, and are never
        // read again. After a failed read they stay empty.
        if (voorHaar == null)
        {
            voorHaar = new Dictionary<string, string>();
            voorHaarNl = new Dictionary<string, string>();
            try
            {
                if (File.Exists(ZijPad))
                {
                    ZijBoek boek = JsonUtility.FromJson<ZijBoek>(File.ReadAllText(ZijPad));
                    if (boek != null && boek.regels != null)
                        foreach (ZijRegel regel in boek.regels)
                        {
                            if (regel == null || string.IsNullOrEmpty(regel.hij)) continue;
                            // A rule with both zij and nl keeps only zij. The nl text is used only
                            // when zij is empty.
                            if (!string.IsNullOrEmpty(regel.zij)) voorHaar[regel.hij] = regel.zij;
                            else if (!string.IsNullOrEmpty(regel.nl)) voorHaarNl[regel.hij] = regel.nl;
                        }
                }
            }
            catch (Exception fout) { Debug.LogWarning("Taal: kon rivaal_zij.json niet lezen (" + fout.Message + ")."); }
        }
        string zij;
        return voorHaar.TryGetValue(engels, out zij) ? zij : engels;
    }

    private static string HaarNederlands(string engels)
    {
        if (!RivalProgress.IsGirl || string.IsNullOrEmpty(engels)) return null;
        // Makes sure the variant tables exist before voorHaarNl is read.
        VoorHaar(engels);
        string nl;
        return voorHaarNl != null && voorHaarNl.TryGetValue(engels, out nl) ? nl : null;
    }

    private static void Laad()
    {
        if (woordenboek != null) return;
        // The dictionary exists before the file is read, so a missing or broken file leaves it
        // empty and is not retried until woordenboek is reset. When English keys are duplicated,
        // the last one wins.
        woordenboek = new Dictionary<string, string>();
        try
        {
            if (!File.Exists(Pad))
            {
                Debug.LogWarning("Taal: " + Pad + " bestaat niet; alles blijft Engels.");
                return;
            }
            Boek boek = JsonUtility.FromJson<Boek>(File.ReadAllText(Pad));
            if (boek == null || boek.regels == null) return;
            foreach (Regel regel in boek.regels)
                if (regel != null && !string.IsNullOrEmpty(regel.en)) woordenboek[regel.en] = regel.nl;
            Debug.Log("Taal: " + woordenboek.Count + " Nederlandse regels geladen.");
        }
        catch (Exception fout) { Debug.LogWarning("Taal: kon nl.json niet lezen (" + fout.Message + "); alles blijft Engels."); }
    }

    /// <summary>Leest het woordenboek opnieuw, voor tests.</summary>
    public static void HerlaadVoorTesten()
    {
        woordenboek = null;
        Laad();
    }

    /// <summary>Alle Engelse zinnen uit nl.json met hun Nederlandse vertaling.</summary>
    public static IEnumerable<KeyValuePair<string, string>> AlleRegels
    {
        get
        {
            Laad();
            // The live cached dictionary is returned, not a copy.
            return woordenboek;
        }
    }

    // ------------------------------------------------------------------

    private static Keuze nu;
    private static bool bezigMetOphalen;
    private static Dictionary<string, string> woordenboek;

    /// <summary>De Engelse zin zoals hij luidt als de rivaal een meisje is.</summary>
    private static Dictionary<string, string> voorHaar;

    /// <summary>En dezelfde zin voor wie het Nederlands leest.</summary>
    private static Dictionary<string, string> voorHaarNl;

    /// <summary>
    /// JsonUtility maps fields by name, so en, nl, hij, zij and regels must match the JSON keys.
    /// </summary>
    [Serializable]
    private class Regel
    {
        public string en;
        public string nl;
    }

    [Serializable]
    private class Boek
    {
        public Regel[] regels;
    }

    [Serializable]
    private class ZijRegel
    {
        public string hij;
        public string zij;
        public string nl;
    }

    [Serializable]
    private class ZijBoek
    {
        public ZijRegel[] regels;
    }
}

/// <summary>
/// De vraag die het spel bij de eerste start stelt. De vraag zelf staat in
/// beide talen, in <c>TaalKeuze.Vraag</c>.
/// </summary>
public static class TaalKeuze
{
    public const string Vraag = "Choose your language. Kies je taal.";
    public const string BevestigingEngels = "English it is.";
    public const string BevestigingNederlands = "Nederlands, prima.";

    public const string GeenStem = "Er is geen Nederlandse stem op deze computer gevonden, dus de tekst is Nederlands maar de stem blijft zoals hij was. In Windows kun je bij Spraak een Nederlandse stem installeren. No Dutch speech voice was found on this computer.";

    /// <summary>Of de taal nog gekozen moet worden.</summary>
    public static bool Nodig
    {
        get
        {
            // Read for its effect only, so whatever the getter loads happens before Gekozen is
            // checked.
            _ = AudioSettings.Language;
            return !Taal.Gekozen;
        }
    }

    /// <summary>
    /// Stelt de vraag met de antwoorden <c>English</c> en <c>Nederlands</c>, en roept
    /// daarna <paramref name="klaar"/> aan.
    /// </summary>
    public static void Stel(Action klaar)
    {
        List<string> opties = new List<string>();
        opties.Add(Taal.NaamVan(Taal.Keuze.Engels));
        opties.Add(Taal.NaamVan(Taal.Keuze.Nederlands));

        // Answer index 1 picks Nederlands and any other index picks English. Cancelling also picks
        // English, so the question always ends with a language.
        AccessibleMenu.Open(
            Vraag,
            opties,
            (int index) => Gekozen(index == 1 ? Taal.Keuze.Nederlands : Taal.Keuze.Engels, klaar),
            () => Gekozen(Taal.Keuze.Engels, klaar),
            1,
            0,
            true);
    }

    private static void Gekozen(Taal.Keuze welke, Action klaar)
    {
        AudioSettings.SetLanguage((int)welke);

        // This short-circuits. English never switches the voice, and with NVDA the voice is left
        // alone and stemMee is true. Only Dutch under SAPI depends on the result of SetLanguage.
        bool stemMee = welke != Taal.Keuze.Nederlands || SapiSpeech.UsingNvda || SapiSpeech.SetLanguage(Taal.WindowsTaalId);
        string bevestiging = welke == Taal.Keuze.Nederlands ? BevestigingNederlands : BevestigingEngels;
        // When the Dutch voice cannot be set, the bilingual no-voice message is spoken instead of
        // the confirmation.
        if (!stemMee) bevestiging = GeenStem;

        SapiSpeech.Speak(bevestiging);
        // klaar runs after the spoken confirmation starts, and is skipped when it is null.
        if (klaar != null) klaar();
    }
}
