using System.Collections.Generic;
using System.Text;

/// <summary>
/// Het Boek van de Whisps, als menu.
///
/// Wie een Whisp nog niet heeft gezien hoort dat de vermelding leeg is,
/// wie hem wel heeft gezien krijgt de tekst, en wie hem heeft gevangen
/// de tekst plus de statistieken en de leermethode.
/// </summary>
public static class BookOfWhispers
{
    // Het filter zit in statics, omdat het boek elke keer opnieuw
    // wordt opgebouwd, en dan zou hij elke keer opnieuw op alles terugslaan.
    private static Filter filter = Filter.All;
    /// <summary>
    /// Only read while filter is OfType. Every other filter sets it back to an empty string.
    /// </summary>
    private static string typeFilter = "";

    private enum Filter
    {
        All,
        Caught,
        SeenNotCaught,
        NotFound,
        OfType
    }

    /// <summary>
    /// Opent het boek zonder filter.
    /// </summary>
    public static void Open(System.Action onClose)
    {
        // The public entry always starts unfiltered. Only the reopenings inside the book keep the
        // filter.
        filter = Filter.All;
        typeFilter = "";
        Open(onClose, null, 0);
    }

    /// <param name="spokenBefore">
    /// Spoken instead of the book's header, so that reopening the book
    /// speaks that first.
    /// </param>
    private static void Open(System.Action onClose, string spokenBefore, int startIndex)
    {
        // shown is built once and captured by the delegate below, so a choice always maps onto the
        // list that was spoken. Row 0 is the filter, rows 1 to shown.Count are entries, and
        // shown.Count + 1 is Close. With 3 shown, row 4 is Close.
        List<SpeciesDefinition> shown = Shown();

        List<string> keuzes = new List<string>();

        // Het filter staat vooraan, en zegt er ook bij wat het toont.
        keuzes.Add(FilterRow(shown.Count));

        foreach (SpeciesDefinition species in shown)
        {
            keuzes.Add(EntryLabel(species));
        }
        // The exit is the last option, as everywhere else in this project.
        keuzes.Add(Taal.Tekst("Close"));

        // The header counts the whole database, not the filtered entries.
        string boven = Taal.Tekst("Book of Whispers. {0} caught, {1} seen, out of {2} recorded.",
            WhispDex.CaughtCount, WhispDex.SeenCount, WhispDatabase.AllSpecies.Count);

        AccessibleMenu.Open(
            string.IsNullOrEmpty(spokenBefore) ? boven : spokenBefore,
            keuzes,
            delegate (int index)
            {
                // Het filterknopje staat bovenaan.
                if (index == 0)
                {
                    OpenFilterMenu(onClose);
                    return;
                }

                // Alles na de vermeldingen is de Close, die het boek sluit.
                if (index > shown.Count)
                {
                    if (onClose != null)
                    {
                        onClose();
                    }
                    return;
                }

                // Here index lies between 1 and shown.Count, so index - 1 is a valid position in
                // shown.
                SpeciesDefinition species = shown[index - 1];

                // Only entries already met have a cry to hear.
                if (WhispDex.HasSeen(species.name))
                {
                    AccessibleMenu.PlayClip(BattleLine.CrySound(species.name));
                }

                // A short line for the braille display, when it is on.
                if (AudioSettings.BrailleOn)
                {
                    SapiSpeech.Braille(BrailleRegel(species));
                }

                // The book reopens on the same entry, speaking its details first.
                Open(onClose, EntryDetail(species), index);
            },
            onClose,
            1,
            startIndex,
            true);
    }

    /// <summary>
    /// Het menu om het filter van het boek te kiezen.
    /// </summary>
    private static void OpenFilterMenu(System.Action onClose)
    {
        // Positions 0 to 4 map onto the cases of the switch below. Position 5 is Cancel and falls
        // to default, which reopens the book with the filter unchanged.
        List<string> keuzes = new List<string>();
        keuzes.Add(Taal.Tekst("Show all entries, and take any filter off"));
        keuzes.Add(Taal.Tekst("Only the ones I have caught"));
        keuzes.Add(Taal.Tekst("Only the ones I have seen but not caught"));
        keuzes.Add(Taal.Tekst("Only the ones that are still blank"));
        keuzes.Add(Taal.Tekst("Only one type, chosen from a list"));
        keuzes.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(
            Taal.Tekst("Filter the book. {0}", FilterSaid(Shown().Count)),
            keuzes,
            delegate (int keuze)
            {
                switch (keuze)
                {
                    case 0: Apply(Filter.All, "", onClose); break;
                    case 1: Apply(Filter.Caught, "", onClose); break;
                    case 2: Apply(Filter.SeenNotCaught, "", onClose); break;
                    case 3: Apply(Filter.NotFound, "", onClose); break;
                    case 4: OpenTypeMenu(onClose); break;
                    default: Open(onClose, null, 0); break;
                }
            },
            delegate
            {
                // Dismissing the filter menu acts like Cancel: back to the book, filter kept,
                // cursor on the filter row.
                Open(onClose, null, 0);
            },
            1,
            0,
            true);
    }

    /// <summary>De types die in het boek voorkomen, niet een vaste lijst.</summary>
    private static void OpenTypeMenu(System.Action onClose)
    {
        List<string> types = new List<string>();
        // Built from every species, seen or not. A species without a primary type adds none.
        foreach (SpeciesDefinition species in WhispDatabase.AllSpecies)
        {
            if (!string.IsNullOrEmpty(species.primaryType) && !types.Contains(species.primaryType))
            {
                types.Add(species.primaryType);
            }
            if (species.HasSecondaryType && !types.Contains(species.secondaryType))
            {
                types.Add(species.secondaryType);
            }
        }
        // Sorted without regard to case, so the spoken order is alphabetical.
        types.Sort(System.StringComparer.OrdinalIgnoreCase);

        List<string> kolommen = new List<string>();
        foreach (string type in types)
        {
            kolommen.Add(Taal.Tekst("{0}, {1} recorded", Taal.Tekst(type), CountOfType(type)));
        }
        kolommen.Add(Taal.Tekst("Cancel"));

        AccessibleMenu.Open(Taal.Tekst("Which type?"), kolommen,
            delegate (int keuze)
            {
                // Any position past the types is Cancel, which goes back to the filter menu, not
                // to the book.
                if (keuze >= types.Count)
                {
                    OpenFilterMenu(onClose);
                    return;
                }
                Apply(Filter.OfType, types[keuze], onClose);
            },
            delegate
            {
                OpenFilterMenu(onClose);
            },
            1,
            0,
            true);
    }

    /// <summary>
    /// Zet het filter om en toont het boek opnieuw. Blijft er niets over,
    /// dan wordt dat gezegd en staat de keuze op het filter.
    /// </summary>
    private static void Apply(Filter kies, string type, System.Action onClose)
    {
        filter = kies;
        typeFilter = type;

        // The cursor starts on the first entry, or on the filter row when nothing matched, so the
        // next press changes the filter.
        int aantal = Shown().Count;

        string gezegd = aantal == 0
            ? Taal.Tekst("Nothing matches that yet. Choose the filter again, or Close.")
            : FilterSaid(aantal);

        Open(onClose, gezegd, aantal > 0 ? 1 : 0);
    }

    private static string FilterRow(int count)
    {
        // Only the wording of the hint changes with the filter. The count is the number of entries
        // shown.
        if (filter == Filter.All)
        {
            return Taal.Tekst("Filter: {0} Press this to narrow it down.", FilterSaid(count));
        }
        return Taal.Tekst("Filter: {0} Press this to change it.", FilterSaid(count));
    }

    private static string FilterSaid(int count)
    {
        switch (filter)
        {
            case Filter.Caught: return Taal.Tekst("Showing the {0} you have caught.", count);
            case Filter.SeenNotCaught: return Taal.Tekst("Showing the {0} you have seen but not caught.", count);
            case Filter.NotFound: return Taal.Tekst("Showing the {0} that are still blank.", count);
            case Filter.OfType: return Taal.Tekst("Showing the {0} of {1} type.", count, Taal.Tekst(typeFilter));
            default: return Taal.Tekst("Showing all {0} entries.", count);
        }
    }

    private static List<SpeciesDefinition> Shown()
    {
        // Keeps database order. NotFound is everything not seen, SeenNotCaught is seen minus
        // caught, and OfType matches either type, ignoring case.
        List<SpeciesDefinition> shown = new List<SpeciesDefinition>();
        foreach (SpeciesDefinition species in WhispDatabase.AllSpecies)
        {
            bool seen = WhispDex.HasSeen(species.name);
            bool caught = WhispDex.HasCaught(species.name);

            bool toon;
            switch (filter)
            {
                case Filter.Caught:
                    toon = caught;
                    break;
                case Filter.SeenNotCaught:
                    toon = seen && !caught;
                    break;
                case Filter.NotFound:
                    toon = !seen;
                    break;
                case Filter.OfType:
                    toon = string.Equals(species.primaryType, typeFilter, System.StringComparison.OrdinalIgnoreCase)
                        || (species.HasSecondaryType
                            && string.Equals(species.secondaryType, typeFilter, System.StringComparison.OrdinalIgnoreCase));
                    break;
                default:
                    toon = true;
                    break;
            }

            if (toon)
            {
                shown.Add(species);
            }
        }
        return shown;
    }

    private static int CountOfType(string type)
    {
        // Counts every species of the type, seen or not, which is what "recorded" in the type menu
        // refers to.
        int n = 0;
        foreach (SpeciesDefinition species in WhispDatabase.AllSpecies)
        {
            if (string.Equals(species.primaryType, type, System.StringComparison.OrdinalIgnoreCase)
                || (species.HasSecondaryType
                    && string.Equals(species.secondaryType, type, System.StringComparison.OrdinalIgnoreCase)))
            {
                n++;
            }
        }
        return n;
    }

    private static string EntryLabel(SpeciesDefinition species)
    {
        // An unseen entry gets no name, so the list does not give away species not yet met.
        if (WhispDex.HasCaught(species.name))
        {
            return Taal.Tekst("{0}, caught", species.name);
        }
        if (WhispDex.HasSeen(species.name))
        {
            return Taal.Tekst("{0}, seen", species.name);
        }
        return Taal.Tekst("Entry not yet filled in");
    }

    private static string EntryDetail(SpeciesDefinition species)
    {
        return Taal.Tekst("{0} Choose another entry, or Close.", EntryText(species, true));
    }

    /// <summary>
    /// Een korte regel voor de brailleleesregel.
    /// </summary>
    public static string BrailleRegel(SpeciesDefinition species)
    {
        // A null species gives an empty line, not the blank-entry message.
        if (species == null)
        {
            return "";
        }
        if (!WhispDex.HasSeen(species.name))
        {
            // Nog niet gezien: beperkt voor de leesregel.
            return Taal.Tekst("Entry not yet filled in");
        }
        string type = species.HasSecondaryType
            ? Taal.Tekst(species.primaryType) + "/" + Taal.Tekst(species.secondaryType)
            : Taal.Tekst(species.primaryType);
        return species.name + ": " + type + ", "
            + (WhispDex.HasCaught(species.name) ? Taal.Tekst("caught") : Taal.Tekst("seen"));
    }

    /// <summary>The full spoken entry.</summary>
    public static string EntryText(SpeciesDefinition species, bool withLearnset = false)
    {
        if (species == null)
        {
            return "";
        }

        // Before a Whisp is seen there is simply nothing to report.
        if (!WhispDex.HasSeen(species.name))
        {
            return Taal.Tekst("You have not met this Whisp yet. Its entry is still blank.");
        }

        StringBuilder sb = new StringBuilder();
        sb.Append(species.name).Append(". ");
        sb.Append(species.HasSecondaryType
            ? Taal.Tekst("{0} and {1} type.", Taal.Tekst(species.primaryType), Taal.Tekst(species.secondaryType))
            : Taal.Tekst("{0} type.", Taal.Tekst(species.primaryType))).Append(' ');

        // Seen but not caught is an honest state of its own.
        sb.Append(WhispDex.HasCaught(species.name) ? Taal.Tekst("Caught.") : Taal.Tekst("Seen, but not yet caught.")).Append(' ');
        // A missing description is left out entirely, so no empty sentence is spoken.
        if (!string.IsNullOrEmpty(species.description))
        {
            sb.Append(Taal.Tekst(species.description)).Append(' ');
        }

        // Withheld until there is the Whisp to show for it.
        if (WhispDex.HasCaught(species.name))
        {
            sb.Append(Taal.Tekst("Base statistics: health {0}, attack {1}, defense {2}, special attack {3}, special defense {4}, speed {5}.",
                species.baseHp, species.baseAttack, species.baseDefense,
                species.baseSpecialAttack, species.baseSpecialDefense, species.baseSpeed)).Append(' ');

            if (withLearnset)
            {
                // Gated on the same flag as the statistics above it.
                sb.Append(Learnset(species));
            }
        }

        // Every part ends with a space, and TrimEnd drops the last one.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// What the Whisp knows from the start, and what it learns as it
    /// levels, in the order EntryDetail would speak them.
    /// </summary>
    private static string Learnset(SpeciesDefinition species)
    {
        StringBuilder sb = new StringBuilder();

        if (species.startingMoves != null && species.startingMoves.Length > 0)
        {
            sb.Append(Taal.Tekst("It starts out knowing {0}.",
                Opsomming(new List<string>(species.startingMoves), false))).Append(' ');
        }
        if (species.learnset != null && species.learnset.Length > 0)
        {
            List<string> delen = new List<string>();
            // Spoken in the order stored in learnset, not sorted by level.
            foreach (LearnedAtLevel entry in species.learnset)
            {
                delen.Add(Taal.Tekst("{0} at level {1}", entry.move, entry.level));
            }
            sb.Append(Taal.Tekst("It learns {0}.", Opsomming(delen, true))).Append(' ');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Een opsomming die in beide talen klopt: het laatste stuk wordt met
    /// een vertaalde "and" aangeplakt, met of zonder komma ervoor.
    /// </summary>
    private static string Opsomming(List<string> delen, bool metKomma)
    {
        // Null or empty gives an empty string. A single item is returned as it is, with no "and".
        if (delen == null || delen.Count == 0)
        {
            return "";
        }
        if (delen.Count == 1)
        {
            return delen[0];
        }

        StringBuilder sb = new StringBuilder(delen[0]);
        for (int i = 1; i < delen.Count - 1; i++)
        {
            sb.Append(", ").Append(delen[i]);
        }
        string laatste = delen[delen.Count - 1];

        // With A, B and C this gives "A, B, and C" with the comma and "A, B and C" without. With
        // only two items and metKomma true, the result is "A, and B".
        return metKomma
            ? Taal.Tekst("{0}, and {1}", sb.ToString(), laatste)
            : Taal.Tekst("{0} and {1}", sb.ToString(), laatste);
    }
}
