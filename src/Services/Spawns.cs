using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace AionDropTracker.Services;

// Where every npc normally stands and how long it takes to stand up again.
public class Spawns
{
    readonly Dictionary<int, (int Respawn, List<SpawnPoint> Places)> _byNpc = [];
    bool _loaded;

    static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "spawns.gz");
    // Each named area, with where it sits on a map.
    readonly Dictionary<string, (double MinX, double MaxX, double MinY, double MaxY)>
        _bounds = [];
    // A map's true size. More accurate than the extent of the points: that misses anything
    // standing outside a table's own area.
    readonly Dictionary<string, double> _worldSize = new(StringComparer.OrdinalIgnoreCase);
    // The map's own place names, one line each.
    readonly Dictionary<string, List<MapLabel>> _labels = new(StringComparer.OrdinalIgnoreCase);
    bool _labelsLoaded;
    static readonly string LabelPath = System.IO.Path.Combine(AppContext.BaseDirectory, "places.gz");
    static readonly string MapFolder = System.IO.Path.Combine(AppContext.BaseDirectory, "maps");
    // Each world's tag and the string id of its name.
    static readonly Dictionary<string, string> Zones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ab1"]="cs500", ["dc1"]="cs501", ["dc2"]="cs502", ["df1"]="cs503", ["df1a"]="cs504",
        ["df2"]="cs505", ["df2a"]="cs506", ["df3"]="cs507", ["df4"]="cs508", ["lf1"]="cs509",
        ["lf1a"]="cs510", ["lf2"]="cs511", ["lf2a"]="cs512", ["lf3"]="cs513", ["lf4"]="cs514",
        ["idtemple_low"]="cs515", ["idtemple_up"]="cs516", ["underpass"]="cs517",
    };

    // The game's own name for a spawn world, in the language the ui is shown in.
    // Anything not listed comes back as the tag it was handed.
    public static string ZoneName(string world) =>
        Zones.TryGetValue(world, out string id) ? Lang.L(id) : world;

    public string NpcZone(int npcId)
    {
        // Take(2) is enough to tell one distinct world from several. An npc found in no world or
        // in more than one falls through to the list.
        string scanned = System.Linq.Enumerable.Distinct(
            Places(npcId).Select(x => x.World)).Take(2).ToArray() is { Length: 1 } one
            ? one[0] : null;
        return scanned != null ? ZoneName(scanned)
            // Bosses that need no table of their own take their zone from this list.
            : FallbackZones.Value.GetValueOrDefault(npcId);
    }
    /// <summary>
    /// Read from the embedded resource once, on first use. Each line is an npc id, a tab, then the
    /// zone. Lines not in that form are skipped, and a repeated id keeps its last line.
    /// </summary>
    static readonly Lazy<Dictionary<int, string>> FallbackZones = new(() =>
    {
        using var stream = typeof(Spawns).Assembly.GetManifestResourceStream(
            "AionDropTracker.npc_zones.tsv.gz")!;
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        var zones = new Dictionary<int, string>();
        for (string line; (line = reader.ReadLine()) is not null; )
        {
            var col = line.Split('\t');
            if (col.Length == 2 && int.TryParse(col[0], out int id)) zones[id] = col[1];
        }
        return zones;
    });

    // How long a boss takes to stand up again after it dies. Zero when no table names it.
    public int Respawn(int npcId)
    {
        Load();
        return _byNpc.TryGetValue(npcId, out var table) ? table.Respawn : 0;
    }

    public IReadOnlyList<SpawnPoint> Places(int npcId)
    {
        Load();
        return _byNpc.TryGetValue(npcId, out var table) ? table.Places : [];
    }

    // Parsed once, the first time anything asks.
    void Load()
    {
        if (_loaded) return;
        // This is set before the read, so a missing, foreign or failing file is never reread.
        _loaded = true;
        try
        {
            if (!File.Exists(Path)) return;
            using var gz = new GZipStream(File.OpenRead(Path), CompressionMode.Decompress);
            using var r = new StreamReader(gz);
            if (r.ReadLine() is not { } head || !head.StartsWith("aion-spawns")) return;

            // World sizes and the worlds section must be read before the npc lines, because Locate
            // reads both. If spawns.gz is missing or has the wrong header, sizes are never loaded,
            // so Fraction and Labels find nothing.
            LoadWorldSizes();
            // A count line that doesn't match gives zero, which skips its section.
            for (int n = Count(r.ReadLine(), "worlds"); n > 0; n--)
            {
                var c = (r.ReadLine() ?? "").Split('\t');
                if (c.Length >= 5)
                    _bounds[c[0]] = (Number(c[1]), Number(c[2]), Number(c[3]), Number(c[4]));
            }
            for (int n = Count(r.ReadLine(), "npcs"); n > 0; n--)
            {
                var c = (r.ReadLine() ?? "").Split('\t');
                if (c.Length < 3 || !int.TryParse(c[0], out int id)) continue;
                var ways = new List<SpawnPoint>();
                // Each token is world:x:y:z, separated by spaces.
                foreach (var tok in c[2].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var w = tok.Split(':');
                    if (w.Length >= 4) ways.Add(Locate(w[0], Number(w[1]), Number(w[2]), Number(w[3])));
                }
                // A repeated npc id replaces the earlier line. An unreadable respawn becomes zero.
                _byNpc[id] = (int.TryParse(c[1], out int r0) ? r0 : 0, ways);
            }
        }
        catch { _byNpc.Clear(); }
    }

    // The map's image, or null when we have none.
    public string? MapPath(string world)
    {
        Load();
        var path = System.IO.Path.Combine(MapFolder, world.ToLowerInvariant() + ".jpg");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Across comes from y and Along from x. With size 1000, x=250 and y=800 give Along 0.25 and
    /// Across 0.8.
    /// </summary>
    SpawnPoint Locate(string world, double x, double y, double z)
    {
        // The map's true size, where one is known; otherwise the area the table spans.
        if (_worldSize.TryGetValue(world, out double size) && size > 0)
            return new SpawnPoint(world, x, y, z)
            {
                Across = Math.Clamp(y / size, 0, 1),
                Along = Math.Clamp(x / size, 0, 1),
            };
        // Table bounds are not clamped, so a point outside its area lands outside 0..1. With MinX
        // 100, MaxX 300 and x=150, Along is 0.25.
        var b = _bounds.TryGetValue(world, out var found)
            ? found
            : (MinX: (double)0, MaxX: (double)0, MinY: (double)0, MaxY: (double)0);
        // Missing or zero-width bounds put the point in the centre.
        if (b.MaxX <= b.MinX || b.MaxY <= b.MinY) return new SpawnPoint(world, x, y, z) { Across = 0.5, Along = 0.5 };
        return new SpawnPoint(world, x, y, z)
        {
            Across = (y - b.MinY) / (b.MaxY - b.MinY),
            Along = (x - b.MinX) / (b.MaxX - b.MinX),
        };
    }

    // A world position as a fraction of the map's picture. Null when the map's size is unknown.
    public (double Across, double Along)? Fraction(string world, double x, double y)
    {
        Load();
        return _worldSize.TryGetValue(world, out double size) && size > 0
            ? (Math.Clamp(y / size, 0, 1), Math.Clamp(x / size, 0, 1))
            : null;
    }

    // Where a world's place names go, placed on the picture in its own fraction of it.
    public IReadOnlyList<MapLabel> Labels(string world)
    {
        // Load fills the world sizes that Fraction needs to place each label.
        Load();
        if (!_labelsLoaded)
        {
            _labelsLoaded = true;
            try
            {
                if (File.Exists(LabelPath))
                {
                    using var gz = new GZipStream(File.OpenRead(LabelPath), CompressionMode.Decompress);
                    using var r = new StreamReader(gz);
                    // The columns are world, kind, x, y and text. A kind of "m" sets the label's
                    // flag. A label whose world has no known size is dropped.
                    if (r.ReadLine()?.StartsWith("aion-places") == true)
                        for (string l; (l = r.ReadLine()) is not null; )
                        {
                            var c = l.Split('\t');
                            if (c.Length < 5) continue;
                            var f = Fraction(c[0], Number(c[2]), Number(c[3]));
                            if (f is null) continue;
                            if (!_labels.TryGetValue(c[0], out var list)) _labels[c[0]] = list = [];
                            list.Add(new MapLabel(c[4], f.Value.Across, f.Value.Along, c[1] == "m"));
                        }
                }
            }
            catch { _labels.Clear(); }
        }
        return _labels.TryGetValue(world, out var found) ? found : [];
    }

    // Each world's size, one line each in worlds.txt beside the maps.
    void LoadWorldSizes()
    {
        try
        {
            var sizes = System.IO.Path.Combine(MapFolder, "worlds.txt");
            if (!File.Exists(sizes)) return;
            foreach (var line in File.ReadAllLines(sizes))
            {
                var c = line.Split('\t');
                // Lines are a name, a tab, then a size in invariant culture. On an error, sizes
                // read so far stay.
                if (c.Length >= 2 && double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    _worldSize[c[0]] = v;
            }
        }
        catch { }
    }

    /// <summary>
    /// Invariant culture reads "1.5" the same in any locale. Unreadable text gives 0.
    /// </summary>
    static double Number(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

    // expected names the list these counts prefix, not whatever started the line.
    static int Count(string? line, string expected)
    {
        var t = (line ?? "").Split(' ');
        // "npcs 120" gives 120. Anything else gives 0.
        return t.Length == 2 && t[0] == expected && int.TryParse(t[1], out int n) ? n : 0;
    }
}
