using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// The data files under StreamingAssets, read through the game's own readers: every Whisp and move
/// the code names, the championship, the Dutch lines and the changelog.
/// </summary>
public class DataFilesTests
{
    /// <summary>The repository's src folder, found by walking up from the test's own folder.</summary>
    static string SourceFolder()
    {
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string src = Path.Combine(dir.FullName, "src");
            if (File.Exists(Path.Combine(src, "Game.csproj"))) return src;
        }
        throw new DirectoryNotFoundException("no src/Game.csproj above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Every quoted name the code hands to WhispInstance.Create, sets as a species field or
    /// constant, compares a species against, or lists for a party; and every move it names.
    /// </summary>
    static (HashSet<string> species, HashSet<string> moves) NamesInTheCode()
    {
        const string Name = "\"([A-Z][a-z]+)\"";
        var speciesPatterns = new[]
        {
            new Regex(@"WhispInstance\.Create\(" + Name),
            new Regex(@"\b(?:[Ss]pecies|SpeciesName|WantsSpecies|RewardSpecies|WorkerSpecies|DemoWhispSpecies|Loper|Eind)\s*=\s*" + Name),
            new Regex(@"speciesName\s*==\s*" + Name),
        };
        // Lists of names: a party squad, a seeded party, or a loop over species to create.
        var listPatterns = new[]
        {
            new Regex(@"Squad\(([^)]*)\)"),
            new Regex(@"SeedSpecies\s*=\s*\{([^}]*)\}"),
            new Regex(@"foreach\s*\(var \w+ in new (?:string)?\[\]\s*\{([^}]*)\}\)\s*\{?\s*(?://[^\n]*\s*)*var \w+ = WhispInstance\.Create"),
        };
        var movePattern = new Regex(@"\b(?:aanval|moveName)\s*=\s*" + Name);

        var species = new HashSet<string>(StarterTypes.All);
        var moves = new HashSet<string>();
        foreach (string file in Directory.GetFiles(SourceFolder(), "*.cs"))
        {
            string code = File.ReadAllText(file);
            foreach (Regex r in speciesPatterns)
                foreach (Match m in r.Matches(code)) species.Add(m.Groups[1].Value);
            foreach (Regex r in listPatterns)
                foreach (Match m in r.Matches(code))
                    foreach (Match n in Regex.Matches(m.Groups[1].Value, Name)) species.Add(n.Groups[1].Value);
            foreach (Match m in movePattern.Matches(code)) moves.Add(m.Groups[1].Value);
        }
        return (species, moves);
    }

    [Fact]
    public void EveryWhispAndMoveTheCodeNamesLoads()
    {
        TestWorld.Fresh();
        var (species, moves) = NamesInTheCode();
        // The scan must find names the code is known to use, or it is not scanning.
        Assert.Contains("Cindermole", species);
        Assert.Contains("Nightmantle", species);
        Assert.Contains("Thoughtjab", moves);

        Assert.DoesNotContain(species, n => WhispDatabase.GetSpecies(n) == null);
        Assert.DoesNotContain(moves, n => WhispDatabase.GetMove(n) == null);

        // What the species refer to resolves too, and every Whisp made at level 1 can fight.
        foreach (SpeciesDefinition s in WhispDatabase.AllSpecies)
        {
            IEnumerable<string> known = (s.startingMoves ?? new string[0]).Concat((s.learnset ?? new LearnedAtLevel[0]).Select(l => l.move));
            Assert.DoesNotContain(known, m => WhispDatabase.GetMove(m) == null);
            Assert.True(string.IsNullOrEmpty(s.evolvesInto) || WhispDatabase.GetSpecies(s.evolvesInto) != null, s.name);
            Assert.Contains(s.primaryType, TypeChart.AllTypes);
            Assert.NotEmpty(WhispInstance.Create(s.name, 1).moves);
        }
    }

    [Fact]
    public void TheLinesTheWalksRelyOnHold()
    {
        TestWorld.Fresh();
        // The breeder: Torrentmaw's young is a Rillsnap; a guardian cannot be paired.
        Assert.Equal("Rillsnap", WhispBreeder.FirstFormOf("Torrentmaw"));
        Assert.Equal("Guppunch", WhispBreeder.FirstFormOf("Guppunch"));
        Assert.True(WhispBreeder.IsLegendary(WhispInstance.Create("Pyrebrute", 50)));
        Assert.False(WhispBreeder.IsLegendary(WhispInstance.Create("Torrentmaw", 40)));

        // Stridevolt grows into Thundertread by steps at 4000, and never by level.
        WhispInstance walker = WhispInstance.Create("Stridevolt", 40);
        Assert.Null(walker.TryEvolve());
        walker.stepsWalked = 3999;
        Assert.False(walker.ReadyToEvolveBySteps);
        walker.stepsWalked = 4000;
        Assert.Equal("Thundertread", walker.TryEvolveBySteps());

        // The rival's starter has grown by the time of the Cairnfell hotel.
        Assert.Equal("Kindlepaw", StarterTypes.FormAt("Kindlepaw", 12));
        Assert.Equal("Brawlfin", StarterTypes.FormAt("Guppunch", RivalCairnfellHotel.StarterLevel));

        // A guardian is harder to hold than an ordinary Whisp.
        Assert.True(CatchMechanic.SpeciesRate(WhispInstance.Create("Brinebrute", 50)) < CatchMechanic.SpeciesRate(WhispInstance.Create("Sproutle", 50)));
    }

    [Fact]
    public void TheBookOfWhispersListsEverySpecies()
    {
        TestWorld.Fresh();
        new GameObject("Menu").AddComponent<AccessibleMenu>();
        TestWorld.Frames(1);
        Taal.Kies(Taal.Keuze.Engels);
        WhispDex.RestoreAll(null, new[] { "Rillsnap" });

        BookOfWhispers.Open(null);

        // The filter row, one row per species, and Close.
        Assert.Equal(WhispDatabase.AllSpecies.Count + 2, AccessibleMenu.OpenOptions.Count);
        Assert.Contains("Rillsnap, caught", AccessibleMenu.OpenOptions);
        Assert.Contains(WhispDatabase.AllSpecies.Count + " recorded", AccessibleMenu.CurrentTitle);
        WhispDex.RestoreAll(null, null);
    }

    [Fact]
    public void TheChampionshipHasItsFieldAnnouncerAndCrowning()
    {
        TestWorld.Fresh();
        Assert.True(Championship.All.Count >= 6);
        foreach (Championship.Entrant e in Championship.All)
        {
            Assert.False(string.IsNullOrEmpty(e.challengeLine) || string.IsNullOrEmpty(e.winLine) || string.IsNullOrEmpty(e.loseLine), e.id);
            Assert.True(e.party.Length >= 3, e.id);
            Assert.DoesNotContain(e.party, p => WhispDatabase.GetSpecies(p) == null);
        }
        for (int round = 1; round <= Championship.Rounds; round++)
        {
            Assert.NotEmpty(Championship.RoundName(round));
            Assert.NotEmpty(Championship.BetweenRounds(round));
        }
        Assert.NotEmpty(Championship.Crowning.chairmanLines);
        Assert.NotEmpty(Championship.Credits);
    }

    [Fact]
    public void ChoosingNederlandsMakesTheSettingsMenuDutch()
    {
        TestWorld.Fresh();
        new GameObject("Menu").AddComponent<AccessibleMenu>();
        TestWorld.Frames(1);

        Taal.Kies(Taal.Keuze.Nederlands);
        SettingsMenu.Open(null);
        Assert.Equal("Instellingen", AccessibleMenu.CurrentTitle);
        Assert.Contains("Instellingen", SapiSpeech.LastSpoken);
        Assert.Equal("Terug", AccessibleMenu.OpenOptions[AccessibleMenu.OpenOptions.Count - 1]);
        // Every line but the language line, which reads the same in both languages, is Dutch.
        var english = new Regex(@"\b(on|off|currently|settings|screen|speech|voice|sound|percent|the|you|your|with|when|back|cancel)\b", RegexOptions.IgnoreCase);
        Assert.DoesNotContain(AccessibleMenu.OpenOptions.Skip(1), o => english.IsMatch(o));

        // And a submenu confirms in Dutch too.
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[1]);
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        Assert.EndsWith("Instellingen.", AccessibleMenu.CurrentTitle);

        // The trainers' line in the list of people, and a rival's line that turns for a girl.
        Assert.True(Taal.IsVertaald(", ready to battle"));
        RivalProgress.Gender = RivalProgress.Girl;
        try { Assert.Equal("Ja, vecht tegen haar", Taal.Tekst("Yes, battle him")); }
        finally { RivalProgress.Gender = RivalProgress.Boy; }

        Taal.Kies(Taal.Keuze.Engels);
        SettingsMenu.Open(null);
        Assert.Equal("Settings", AccessibleMenu.CurrentTitle);
    }

    /// <summary>
    /// The quoted texts written as the first argument of Taal.Tekst in src/: a literal, literals
    /// joined with +, or either side of a ?: choice.
    /// </summary>
    static HashSet<string> LiteralTaalKeys()
    {
        var keys = new HashSet<string>();
        foreach (string file in Directory.GetFiles(SourceFolder(), "*.cs"))
        {
            string code = File.ReadAllText(file);
            for (int at = code.IndexOf("Taal.Tekst(", StringComparison.Ordinal); at >= 0;
                 at = code.IndexOf("Taal.Tekst(", at + 1, StringComparison.Ordinal))
            {
                int i = at + "Taal.Tekst(".Length, depth = 0;
                bool joined = false;
                string last = null;
                while (i < code.Length)
                {
                    char c = code[i];
                    if (c == '/' && code[i + 1] == '/') { i = code.IndexOf('\n', i); continue; }
                    if (c == '\'') { i = code.IndexOf('\'', i + (code[i + 1] == '\\' ? 3 : 2)) + 1; continue; }
                    if (c == '"' || (c == '@' && code[i + 1] == '"') || c == '$')
                    {
                        string text = ReadLiteral(code, ref i);
                        if (depth == 0 && c != '$')
                        {
                            if (joined && last != null) { keys.Remove(last); text = last + text; }
                            keys.Add(last = text);
                        }
                        joined = false;
                        continue;
                    }
                    if (c == '(' || c == '[' || c == '{') depth++;
                    else if (c == ')' || c == ']' || c == '}') { if (depth-- == 0) break; }
                    else if (c == ',' && depth == 0) break;
                    if (c == '+') joined = true;
                    else if (!char.IsWhiteSpace(c)) { joined = false; last = null; }
                    i++;
                }
            }
        }
        return keys;
    }

    /// <summary>The value of the string literal that starts at i, and i moved past it.</summary>
    static string ReadLiteral(string code, ref int i)
    {
        bool verbatim = code[i] == '@' || code[i + 1] == '@';
        i = code.IndexOf('"', i) + 1;
        var text = new System.Text.StringBuilder();
        for (; code[i] != '"' || (verbatim && code[i + 1] == '"'); i++)
        {
            if (verbatim && code[i] == '"') { text.Append('"'); i++; }
            else if (!verbatim && code[i] == '\\')
            {
                char e = code[++i];
                if (e == 'u') { text.Append((char)Convert.ToInt32(code.Substring(i + 1, 4), 16)); i += 4; }
                else text.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == '0' ? '\0' : e);
            }
            else text.Append(code[i]);
        }
        i++;
        return text.ToString();
    }

    [Fact]
    public void EveryTextWrittenIntoTaalTekstHasItsDutch()
    {
        TestWorld.Fresh();
        Taal.HerlaadVoorTesten();
        var dutch = Taal.AlleRegels.ToDictionary(r => r.Key, r => r.Value);
        HashSet<string> keys = LiteralTaalKeys();
        Assert.True(keys.Count > 1000, keys.Count + " texts found");

        Assert.DoesNotContain(keys, k => !dutch.TryGetValue(k, out string nl) || string.IsNullOrEmpty(nl));

        // With a girl rival the Dutch is looked up under her wording, so each of those has its own.
        var herLines = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Taal.ZijPad)).RootElement
            .GetProperty("regels").EnumerateArray().Select(r => r.GetProperty("hij").GetString()).ToList();
        Assert.True(herLines.Count > 20, herLines.Count + " lines for her");
        Taal.Kies(Taal.Keuze.Nederlands);
        RivalProgress.Gender = RivalProgress.Girl;
        try { Assert.DoesNotContain(herLines, hij => !Taal.IsVertaald(hij)); }
        finally { RivalProgress.Gender = RivalProgress.Boy; Taal.Kies(Taal.Keuze.Engels); }
    }

    [Fact]
    public void TheChangelogMenuReadsItsEntries()
    {
        TestWorld.Fresh();
        new GameObject("Menu").AddComponent<AccessibleMenu>();
        TestWorld.Frames(1);
        Taal.Kies(Taal.Keuze.Engels);

        ChangelogMenu.Open(null);
        Assert.Equal("Back", AccessibleMenu.OpenOptions[AccessibleMenu.OpenOptions.Count - 1]);
        Assert.StartsWith("Version 1.0, ", AccessibleMenu.OpenOptions[0]);

        // Choosing a release reads its notes first.
        AccessibleMenu.Choose(AccessibleMenu.OpenOptions[0]);
        Assert.StartsWith("Version 1.0. " + ChangelogMenu.Newest, AccessibleMenu.CurrentTitle);
    }
}
