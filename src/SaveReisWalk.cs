// SaveReisWalk.cs
// Loopt de save-sloten langs en kijkt of ze terug te lezen zijn.
//
// Per slot, stap voor stap:
//   1. is er een save? zo niet, dan wordt het slot overgeslagen; staat er
//      nergens een, dan telt dat als fout: er had er immers een horen te zijn
//   2. is hij te lezen? wat zegt hij over zichzelf?
//   3. laadt hij, en klopt wat er daarna in het spel staat?
//
// Het bestand wordt niet aangeraakt. De uitslag staat in het logboek en in de
// exitcode waarmee het spel afsluit.
using System.Collections;
using UnityEngine;

/// <summary>
/// De save-reis: legt vast of de drie sloten terug te lezen zijn, en of je er
/// ook werkelijk mee terugkeert. Sluit het spel af met 0 als alles klopt,
/// anders met 1.
/// </summary>
public class SaveReisWalk : MonoBehaviour
{
    private int goed;
    private int fout;
    private int uitzonderingen;

    /// <summary>
    /// Zet de save-reis op een eigen object in de scène.
    /// </summary>
    public static void Begin()
    {
        new GameObject("SaveReisWalk").AddComponent<SaveReisWalk>();
    }

    private void Start()
    {
        StartCoroutine(Run());
    }

    static void Zeg(string regel) { Debug.Log(regel); }
    static void Detail(string regel) { Debug.Log("    " + regel); }

    private void Meld(string wat, bool waar, string extra = "")
    {
        if (waar) { goed++; Debug.Log("   OK    " + wat); }
        else
        {
            fout++;
            Debug.LogError("   FOUT  " + wat + (extra.Length > 0 ? "  (" + extra + ")" : ""));
        }
    }

    /// <summary>
    /// Counts only LogType.Exception messages. The LogError lines written by Meld do not raise this
    /// count.
    /// </summary>
    private void Vang(string bericht, string stack, LogType type)
    {
        if (type == LogType.Exception)
            uitzonderingen++;
    }

    private IEnumerator Run()
    {
        // Lets one frame pass before the walk starts, so the exception count begins only after
        // that frame.
        yield return null;
        // Only messages logged while subscribed are counted; the handler is removed again before
        // the summary is written.
        Application.logMessageReceived += Vang;

        int gevonden = 0;
        for (int slot = 1; slot <= SaveSystem.SlotCount; slot++)
        {
            if (!SaveSystem.HasSave(slot))
                continue;
            gevonden++;
            yield return EenSlot(slot);
        }

        Application.logMessageReceived -= Vang;

        Zeg("");
        // With no save in any slot this is the only failing check, so the game still exits with 1.
        Meld("er stond minstens een save klaar", gevonden > 0, "");
        Meld("geen uitzondering tijdens het laden", uitzonderingen == 0, uitzonderingen + " keer");
        Zeg("");
        Zeg("DE SAVE-REIS -- goed: " + goed + "   fout: " + fout);

        // Waits one more frame after ending the session. The exit code is 0 only when no Meld call
        // failed, including the two summary checks above.
        GameSession.IsActive = false;
        yield return null;
        Application.Quit(fout == 0 ? 0 : 1);
    }

    private IEnumerator EenSlot(int slot)
    {
        Zeg("");
        Zeg("=================================================================");
        Zeg("SLOT " + slot + ": " + SaveSystem.GetSummary(slot));
        Zeg("=================================================================");
        Meld("de save leest terug met een kloppende handtekening", SaveSystem.ReadsBack(slot));

        // The slot is marked active before TryLoad runs, so the load happens under the slot being
        // walked.
        GameSession.ActiveSlot = slot;
        GameSession.IsActive = true;
        bool geladen = SaveSystem.TryLoad(slot, out string reserve);
        Meld("laadt", geladen, reserve ?? "");
        // TryLoad also fills the message when it fails, so a failed load is reported twice: once
        // as not loaded, once as a warning.
        Meld("zonder waarschuwing of terugval op de reservekopie",
             string.IsNullOrEmpty(reserve), reserve ?? "");
        // A slot that does not load gets no room, party, storage or inventory checks.
        if (!geladen)
            yield break;

        // Een paar beelden laten staan, zodat de kamer er ook echt staat
        // voordat er op gecontroleerd wordt.
        for (int i = 0; i < 10; i++)
            yield return null;

        LevelLoader level = LevelLoader.Instance;
        Meld("staat in een kamer", level != null && !string.IsNullOrEmpty(level.CurrentRoomId)
                                              && level.player != null, level != null ? level.CurrentRoomId ?? "" : "geen LevelLoader");
        if (level != null && level.player != null)
            Detail("kamer " + level.CurrentRoomId + " op " + level.player.position);

        Meld("er is een ploeg", !PlayerParty.IsEmpty);
        int nr = 0;
        foreach (WhispInstance w in PlayerParty.Members)
            Whisp("ploeg " + (++nr), w);

        int niet = 0;
        int teller = 0;
        foreach (WhispInstance w in WhispStorage.Stored)
        {
            teller++;
            if (!WhispKlopt(w, out string waarom))
            {
                niet++;
                Detail("opslag: " + (w == null ? "?" : w.speciesName) + " " + waarom);
            }
        }
        // The count includes null entries. Each entry that fails is listed with its first reason.
        Meld(teller + " Whisps in de opslag, allemaal te lezen", niet == 0, niet + " niet");

        int zonderNaam = 0;
        foreach (ItemData item in PlayerInventory.Items)
            if (item == null || string.IsNullOrEmpty(item.name))
                zonderNaam++;
        Meld(PlayerInventory.Items.Count + " dingen in de tas, allemaal met een naam", zonderNaam == 0,
             zonderNaam + " zonder");

        // Het verhaalpunt van deze kamer moet wijzen naar iets dat er ook staat.
        StoryObjectiveData doel = level != null ? level.GetCurrentStoryObjective() : null;
        if (doel == null)
        {
            Detail("deze kamer wijst zelf niets aan; het kompas neemt het over");
        }
        else
        {
            // This branch is only reached with a LevelLoader present, because doel is null without
            // one.
            Transform doelwit = level.ResolveNamedTarget(doel.targetName);
            Meld("het verhaalpunt '" + doel.label + "' wijst naar iets dat er staat", doelwit != null, doel.targetName);
        }
    }

    /// <summary>
    /// Wat er staat én wat je er na een terugkeer nog uit kunt halen: niet leeg,
    /// binnen de perken van het spel, en het level klopt bij de ervaring.
    /// </summary>
    private void Whisp(string waar, WhispInstance w)
    {
        Meld(waar + ": " + (w == null ? "?" : w.speciesName + " level " + w.level), WhispKlopt(w, out string waarom), waarom);
    }

    /// <summary>
    /// Returns at the first failed rule in this order: not null, known species, level 1 to 100,
    /// level matching totalExperience, hp from 0 to MaxHp, one to four moves, and every move
    /// defined.
    /// </summary>
    private static bool WhispKlopt(WhispInstance w, out string waarom)
    {
        waarom = "";
        if (w == null) { waarom = "leeg"; return false; }
        if (w.Species == null) { waarom = "de soort bestaat niet meer"; return false; }
        if (w.level < 1 || w.level > ExperienceTable.MaxLevel) { waarom = "level " + w.level; return false; }
        // The level must be exactly the one the table gives for the stored total experience. This
        // matches what CopySlot writes when it sets a level.
        int verwacht = ExperienceTable.LevelForTotalExperience(w.totalExperience);
        if (verwacht != w.level) { waarom = "level " + w.level + " maar de ervaring hoort bij " + verwacht; return false; }
        if (w.currentHp < 0 || w.currentHp > w.MaxHp) { waarom = "leven " + w.currentHp + " van " + w.MaxHp; return false; }
        if (w.moves == null || w.moves.Count == 0 || w.moves.Count > 4)
        { waarom = (w.moves == null ? 0 : w.moves.Count) + " zetten"; return false; }
        foreach (LearnedMove m in w.moves)
            if (m == null || m.Definition == null) { waarom = "de zet " + (m == null ? "?" : m.moveName) + " bestaat niet meer"; return false; }
        return true;
    }
}
