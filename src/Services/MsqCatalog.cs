/*
 * Loads a gzip-compressed JSON quest catalog and finds which quest a set of OCR text lines shows.
 * Load turns each quest record into an MsqQuest and puts normalized names, regions, objectives,
 * NPCs and locations into a case-insensitive context set. Match walks the lines top-down: Title
 * cleans a line, TitleScore rates it against every quest name, and Hits checks the six lines below
 * for that quest's objectives, NPCs or locations. All comparisons pass through Normalize and
 * Similarity, a Levenshtein ratio raised when one string contains the other.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AionDropTracker.Services;

public sealed class MsqCatalog
{
    readonly IReadOnlyList<MsqQuest> _quests;
    /// <summary>
    /// Holds normalized strings of at least four characters, compared ignoring case.
    /// </summary>
    readonly HashSet<string> _context;

    MsqCatalog(IReadOnlyList<MsqQuest> quests, HashSet<string> context)
    {
        _quests = quests;
        _context = context;
    }

    public int Count => _quests.Count;
    public string? FirstName => _quests.FirstOrDefault()?.Name;

    public static MsqCatalog Load(string? catalogPath = null)
    {
        // With no path given, the catalog is looked for next to the executable.
        catalogPath ??= Path.Combine(AppContext.BaseDirectory, "msq_catalog.json.gz");
        // A missing file gives an empty catalog, so Count is 0, FirstName is null and Match
        // returns null.
        if (!File.Exists(catalogPath)) return new MsqCatalog(Array.Empty<MsqQuest>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var context = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var file = File.OpenRead(catalogPath);
            using var gzip = new GZipStream(file, CompressionMode.Decompress);
            // Property names match ignoring case, and a JSON null document becomes an empty file
            // object with empty lists.
            var data = JsonSerializer.Deserialize<MsqCatalogFile>(gzip, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            var quests = new List<MsqQuest>();
            foreach (var quest in data.Quests)
            {
                // Null lists become empty ones so Hits can concatenate them without null checks.
                var objectives = quest.Objectives ?? new();
                var npcs = quest.Npcs ?? new();
                var locations = quest.Locations ?? new();
                // A missing name, race or region becomes an empty string; the third argument is
                // always "Hero".
                quests.Add(new(quest.Id, quest.Name ?? "", "Hero", quest.Race ?? "", quest.Level, quest.Region ?? "", objectives, npcs, locations));
                AddContext(context, quest.Name);
                AddContext(context, quest.Region);
                foreach (var value in objectives.Concat(npcs).Concat(locations)) AddContext(context, value);
            }
            foreach (var value in data.NpcNames.Concat(data.Locations)) AddContext(context, value);
            return new MsqCatalog(quests, context);
        }
        catch { return new MsqCatalog(Array.Empty<MsqQuest>(), context); }
    }

    public MsqMatch? Match(IEnumerable<string> lines)
    {
        // Lines are trimmed but kept in their original form; only lines whose letters and digits
        // number at least four survive, so "- 12 -" is dropped.
        var values = lines.Select(line => line.Trim()).Where(line => Normalize(line).Length >= 4).ToArray();

        // A line counts as a quest title only when one of the six lines below it backs the quest up.
        for (var n = 0; n < values.Length; n++)
        {
            var (name, cut) = Title(values[n]);
            if (name.Length < 4) continue;

            // Every quest is scored, and only names scoring at least 0.78 against this line stay.
            var titled = _quests.Select(quest => (quest, score: TitleScore(name, cut, quest.Name)))
                .Where(x => x.score >= 0.78).ToArray();
            if (titled.Length == 0) continue;

            var best = titled.Max(x => x.score);
            var below6 = values.Skip(n + 1).Take(6).ToArray();
            // Quests within 0.05 of the best score are ranked by how many of the six lower lines
            // back them; the sort is stable, so ties keep catalog order, and the winner need not
            // have the top score.
            var contested = titled.Where(x => best - x.score < 0.05)
                .Select(x => (x.quest, x.score, support: below6.Count(line => Hits(x.quest, line))))
                .OrderByDescending(x => x.support).ToArray();
            // With no backing line the next line is tried as a title instead.
            if (contested[0].support == 0) continue;

            var (quest, score, _) = contested[0];
            // The objective reported is the first of the six lower lines that backs the chosen
            // quest.
            var objective = below6.FirstOrDefault(line => Hits(quest, line)) ?? below6.FirstOrDefault() ?? "";
            return new(quest, objective, score);
        }

        return null;
    }

    static bool Hits(MsqQuest quest, string line)
    {
        var text = Normalize(line);
        // A line backs a quest when its normalized text is at least 0.78 similar to any objective,
        // NPC or location.
        return text.Length >= 4 && quest.Objectives.Concat(quest.Npcs).Concat(quest.Locations).Any(value => Similarity(text, Normalize(value)) >= 0.78);
    }

    static void AddContext(HashSet<string> set, string? value)
    {
        var item = Normalize(value ?? "");
        if (item.Length >= 4) set.Add(item);
    }

    // A panel line: a short [pin] opener and a trailing distance ("м", "км", "m", "km") are dropped;
    // a line ending in an ellipsis or a run of dots or dashes is a cut-off title.
    internal static (string Name, bool Cut) Title(string line)
    {
        // Drops up to four leading characters followed by a bracketed tag of at most twelve
        // characters, so "• [!] Name" becomes "Name".
        var title = System.Text.RegularExpressions.Regex.Replace(line, @"^.{0,4}\[[^\]]{0,12}\]\s*", "");
        // "Name — 1,5 km" becomes "Name"; the dash or spaces before the number are required.
        title = System.Text.RegularExpressions.Regex.Replace(title, @"[\s—–=-]+\d+([.,]\d+)?\s*(м|m|км|km)\.?\s*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Two or more trailing dots, dashes, equals signs or low quotes, or a single ellipsis,
        // mark the title as cut.
        var cut = System.Text.RegularExpressions.Regex.IsMatch(title, @"([.…„=—-]{2,}|…)\s*$");
        return (Normalize(System.Text.RegularExpressions.Regex.Replace(title, @"([.…„=—-]{2,}|…)\s*$", "")), cut);
    }

    internal static double TitleScore(string title, bool cut, string name)
    {
        var n = Normalize(name);
        // A cut title that is a prefix of the name scores 0.95: "thelost" against "thelostblade"
        // clears the 0.78 bar even though plain Similarity gives 0.91.
        if (cut && title.Length >= 4 && n.StartsWith(title, StringComparison.Ordinal)) return 0.95;
        return Similarity(title, n);
    }

    internal static string Normalize(string value) => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Example: "abcd" against "abce" is 1 edit over 4 characters, so 0.75; "abc" against "abcd" is
    /// also 0.75 but containment lifts it to 0.91.
    /// </summary>
    internal static double Similarity(string left, string right)
    {
        // An empty side always scores 0, which also keeps the division below from using a zero
        // length.
        if (left.Length == 0 || right.Length == 0) return 0;
        var distance = Levenshtein(left, right);
        var raw = 1 - (double)distance / Math.Max(left.Length, right.Length);
        var contained = left.Contains(right, StringComparison.Ordinal) || right.Contains(left, StringComparison.Ordinal);
        return contained ? Math.Max(raw, .91) : raw;
    }

    /// <summary>
    /// Two-row edit distance: previous holds the last finished row, and the swap after each row
    /// makes it the next row's reference.
    /// </summary>
    static int Levenshtein(string left, string right)
    {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++) current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }

        // After the final swap the last row sits in previous; with an empty left string the loop
        // never runs and the result is right's length.
        return previous[right.Length];
    }

    /// <summary>
    /// Shape of the JSON document; its lists start empty so absent properties need no null checks.
    /// </summary>
    private sealed class MsqCatalogFile
    {
        public List<MsqQuestFile> Quests { get; set; } = new();
        
        public List<string> NpcNames { get; set; } = new();
        
        public List<string> Locations { get; set; } = new();
    }

    private sealed class MsqQuestFile
    {
        public int Id { get; set; }
        
        public string? Language { get; set; }
        
        public string? Name { get; set; }
        
        public string? Race { get; set; }
        
        public int Level { get; set; }
        
        public string? Region { get; set; }
        
        public List<string>? Objectives { get; set; }
        
        public List<string>? Npcs { get; set; }
        
        public List<string>? Locations { get; set; }
    }
}
