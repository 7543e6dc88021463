using System.IO;
using System.IO.Compression;

namespace AionDropTracker.Services;

/// <summary>
/// Item and mob names, as the client itself uses them. The list ships inside the exe, so there is
/// nothing to clone or download.
/// </summary>
public class ClientNames
{
    private readonly Dictionary<int, Item> _items = new();
    private readonly Dictionary<int, string> _npcs = new();

    private readonly Dictionary<int, string> _itemEnglish = new();
    private readonly Dictionary<int, string> _npcEnglish = new();
    private readonly Dictionary<int, string> _npcIcons = new();
    private readonly Dictionary<int, int> _npcLevels = new();
    private readonly Dictionary<int, string> _npcStats = new();

    /// <summary>The English archive. Read on first use.</summary>
    private static readonly Lazy<(Dictionary<int, string> items, Dictionary<int, string> npcs, Dictionary<int, string> skills)>
        English = new(LoadEnglish);
    private bool _loaded;

    public readonly record struct Item(string Name, string Icon, string Quality, string Card, string Stats);

    /// <summary>
    /// The English name of a skill. When the id itself has none, the base id (rounded down to ten
    /// thousand) is tried.
    /// </summary>
    public static string? EnglishSkillName(long id)
        => English.Value.skills.GetValueOrDefault((int)id)
            ?? English.Value.skills.GetValueOrDefault((int)(id / 10000 * 10000));

    /// <summary>An NPC's rows, level first, in the client's own words.</summary>
    public List<CardLine> NpcCard(int npcId)
    {
        Load();
        if (!_npcStats.TryGetValue(npcId, out var packed)) return new();
        var lines = Unpack(packed);
        // Only the label is replaced; the level value is kept.
        if (lines.Count > 0) lines[0] = lines[0] with { Label = Lang.L("NpcLevel") };
        return lines;
    }

    public int ItemCount { get { Load(); return _items.Count; } }
    public int NpcCount { get { Load(); return _npcs.Count; } }

    public string? ItemName(int id)
    {
        Load();
        // In English, an item without an English name falls back to the Russian one.
        if (Lang.Language == "en")
        {
            return _itemEnglish.GetValueOrDefault(id) ?? (_items.TryGetValue(id, out var e) ? e.Name : null);
        }
        return _items.TryGetValue(id, out var r) ? r.Name : null;
    }
    public string? NpcName(int id)
    {
        Load();
        return Lang.Language == "en" ? (_npcEnglish.GetValueOrDefault(id) ?? _npcs.GetValueOrDefault(id)) : _npcs.GetValueOrDefault(id);
    }

    /// <summary>Names as the English client spells them. Null for strings the client only holds in
    /// Russian.</summary>
    public string? EnglishItemName(int id) { Load(); return _itemEnglish.GetValueOrDefault(id); }

    /// <summary>Always the Russian string, whatever the UI language.</summary>
    public string? RussianItemName(int id)
    {
        Load();
        return _items.TryGetValue(id, out var i) ? i.Name : null;
    }

    public string? EnglishNpcName(int id) { Load(); return _npcEnglish.GetValueOrDefault(id); }
    public string? RussianNpcName(int id) { Load(); return _npcs.GetValueOrDefault(id); }

    /// <param name="name">The Russian name a log line gave us -- mobs only arrive that way.</param>
    public string DisplayNpc(string name)
    {
        Load();
        if (Lang.Language != "en") return name;
        // On a miss FirstOrDefault yields key 0, so id 0 means "not found" and an NPC whose id
        // really is 0 is never translated. If several NPCs share a Russian name, any one of them
        // may be picked.
        var id = _npcs.FirstOrDefault(x => x.Value == name).Key;
        return id != 0 && _npcEnglish.TryGetValue(id, out var en) ? en : name;
    }

    /// <summary>
    /// A client asset id rather than a name, such as "N_Invisible_01" or "M_Summon_Kashapa_01_V01_":
    /// ASCII letters, digits and underscores with at least one underscore. "Despot" is a name.
    /// </summary>
    public static bool Internal(string? name) => name is not null && name.Contains('_')
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    public int NpcLevel(int id) { Load(); return _npcLevels.GetValueOrDefault(id); }
    public string NpcIconName(int id) { Load(); return _npcIcons.GetValueOrDefault(id) ?? ""; }

    public string Quality(int id) { Load(); return _items.TryGetValue(id, out var i) ? i.Quality : ""; }


    /// <summary>The card, one line each, exactly as the client words them.</summary>
    public List<CardLine> Card(int id)
    {
        Load();
        return _items.TryGetValue(id, out var i) ? Unpack(i.Card) : new();
    }

    /// <summary>Named stat values, as the client spells them: "Магическая Атака", "Шанс Крит. магии".</summary>
    public Dictionary<string, double> Stats(int id)
    {
        Load();
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (!_items.TryGetValue(id, out var item)) return result;
        foreach (var pair in item.Stats.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = pair.IndexOf('=');
            // Invariant culture makes "1.5" parse the same under any system locale. Pairs without
            // '=' or with non-numeric values are dropped, and a repeated name keeps its last
            // value.
            if (cut >= 0 && double.TryParse(pair[(cut + 1)..], System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out var v))
                result[pair[..cut]] = v;
        }
        return result;
    }

    /// <summary>Where it fits, in the client's codes.</summary>
    public string Slot(int id)
    {
        Load();
        if (!_items.TryGetValue(id, out var i)) return "";
        foreach (var pair in i.Stats.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (pair.StartsWith("where=", StringComparison.Ordinal)) return pair[6..];
        return "";
    }

    /// <summary>One card line: label and value.</summary>
    public readonly record struct CardLine(string Label, string Value)
    {
        /// <summary>A note has no label, or only the warning mark "!".</summary>
        public bool IsNote => Label.Length == 0 || Label == "!";

        /// <summary>A line labelled with the warning mark "!".</summary>
        public bool IsWarning => Label == "!";

        /// <summary>Width of the label column; notes have none.</summary>
        public double LabelWidth => IsNote ? 0 : 92;

        /// <summary>The label, or empty for notes.</summary>
        public string Heading => IsNote ? "" : Label;
    }

    /// <summary>
    /// Splits a packed card into lines: rows are separated by '§', label and value by \x01. A row
    /// without the separator becomes a note.
    /// </summary>
    private static List<CardLine> Unpack(string packed)
    {
        var result = new List<CardLine>();
        if (packed.Length == 0) return result;
        // Empty rows are dropped, so "a§§b" gives two lines.
        foreach (var row in packed.Split('§', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = row.IndexOf('\x01');
            // Only the first \x01 splits a row; any later ones stay in the value.
            result.Add(cut < 0 ? new CardLine("", row) : new CardLine(row[..cut], row[(cut + 1)..]));
        }
        return result;
    }

    /// <summary>Web path of the item's icon, or null when there is none.</summary>
    public string? IconUrl(int id)
    {
        Load();
        // Icon "IconA" becomes "/assets/images/icons/icona.jpg".
        return _items.TryGetValue(id, out var i) && i.Icon.Length > 0
            ? "/assets/images/icons/" + i.Icon.ToLowerInvariant() + ".jpg" : null;
    }
    public string IconName(int id) { Load(); return _items.TryGetValue(id, out var i) ? i.Icon : ""; }

    /// <summary>Items whose name contains the text typed, shortest names first so the bare one
    /// comes before its variants.</summary>
    public List<int> FindItems(string text, int max)
    {
        Load();
        // In Russian, a fresh id-to-name map is built on every call.
        return Find(Lang.Language == "en" ? _itemEnglish : _items.ToDictionary(i => i.Key, i => i.Value.Name), text, max);
    }
    /// <summary>
    /// Find calls Load before reading, and these are the same dictionary instances, so passing them
    /// in before loading still sees the data.
    /// </summary>
    public List<int> FindNpcs(string text, int max) => Find(Lang.Language == "en" ? _npcEnglish : _npcs, text, max);

    /// <summary>Case-insensitive match on the trimmed text, shortest names first.</summary>
    private List<int> Find(Dictionary<int, string> among, string text, int max)
    {
        Load(); if (string.IsNullOrWhiteSpace(text)) return new();
        var needle = text.Trim();
        // OrderBy is stable, so names of equal length keep dictionary order.
        return among.Where(x => x.Value.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.Value.Length).Take(max).Select(x => x.Key).ToList();
    }

    private void Load()
    {
        if (_loaded) return;
        // Set before reading, so a failed or partial load is never retried, and all later calls
        // see whatever was filled in by then.
        _loaded = true;
        try
        {
            using var raw = typeof(ClientNames).Assembly.GetManifestResourceStream("AionDropTracker.aion2_names.gz");
            if (raw == null) return;
            using var reader = new StreamReader(new GZipStream(raw, CompressionMode.Decompress));
            var header = reader.ReadLine();
            // An unknown header leaves every table empty without throwing.
            if (header == null || !header.StartsWith("aion2-names")) return;

            for (var n = Count(reader.ReadLine(), "items"); n > 0; n--)
            {
                var cells = (reader.ReadLine() ?? "").Split('\t');
                // A bad row is skipped but still counts towards n, so the next section header is
                // read at the right place.
                if (cells.Length < 2 || !int.TryParse(cells[0], out var id)) continue;
                // Columns are id, Russian name, English name, icon, quality, card and stats.
                _items[id] = new(cells[1], cells.Length > 3 ? cells[3] : "",
                                 cells.Length > 4 ? cells[4] : "", cells.Length > 5 ? cells[5] : "",
                                 cells.Length > 6 ? cells[6] : "");
                if (cells.Length > 2) _itemEnglish[id] = cells[2];
            }
            for (var n = Count(reader.ReadLine(), "npcs"); n > 0; n--)
            {
                var cells = (reader.ReadLine() ?? "").Split('\t');
                if (cells.Length < 2 || !int.TryParse(cells[0], out var id)) continue;
                _npcs[id] = cells[1];
                if (cells.Length > 2) _npcEnglish[id] = cells[2];
                if (cells.Length > 3)
                {
                    // The level is kept as a one-row packed card, so "45" becomes "level\x0145"
                    // and NpcCard relabels that row. The number form, 45, goes to _npcLevels only
                    // when it parses.
                    _npcStats[id] = "level\x01" + cells[3];
                    if (int.TryParse(cells[3], out var lvl)) _npcLevels[id] = lvl;
                }
                if (cells.Length > 4) _npcIcons[id] = cells[4];
            }
            // Entries from the English archive overwrite English names from the main list, because
            // they are applied after it.
            var en = English.Value;
            foreach (var (id, name) in en.items) _itemEnglish[id] = name;
            foreach (var (id, name) in en.npcs) _npcEnglish[id] = name;
        }
        catch { _items.Clear(); _npcs.Clear(); }
    }

    /// <summary>
    /// Reads the English list and keeps the kinds apart -- item, NPC and skill ids are separate
    /// numbering spaces. A missing resource is not an error; the tables just stay empty.
    /// </summary>
    private static (Dictionary<int, string> items, Dictionary<int, string> npcs, Dictionary<int, string> skills) LoadEnglish()
    {
        var items = new Dictionary<int, string>();
        var npcs = new Dictionary<int, string>();
        var skills = new Dictionary<int, string>();
        using var raw = typeof(ClientNames).Assembly.GetManifestResourceStream("AionDropTracker.aion2_names_en.gz");
        if (raw == null) return (items, npcs, skills);
        using var reader = new StreamReader(new GZipStream(raw, CompressionMode.Decompress));
        while (reader.ReadLine() is { } line)
        {
            // Splitting into at most three cells keeps a name that contains tabs whole. Unknown
            // kinds are ignored, and a repeated id keeps its last name.
            var cells = line.Split('\t', 3);
            if (cells.Length != 3) continue;
            if (!int.TryParse(cells[1], out var id)) continue;
            var table = cells[0] switch { "items" => items, "npcs" => npcs, "skills" => skills, _ => null };
            if (table != null) table[id] = cells[2];
        }
        return (items, npcs, skills);
    }

    private static int Count(string? line, string expected)
    {
        var c = (line ?? "").Split(' ');
        // "items 120" gives 120. A missing line, wrong word or bad number gives 0, which skips the
        // section.
        return c.Length == 2 && c[0] == expected && int.TryParse(c[1], out var n) ? n : 0;
    }
}
