/*
 * Loads a gzip-compressed JSON resource embedded in the assembly into tables of creature and
 * category names, monsters, per-monster drop lists and items, with a shared instance built on
 * first use. The name lookups pick the English or Korean text by the current language and fall
 * back to the code itself. Sources turns the drop tables around for one map content, giving each
 * item id the monsters and "res-" layers that yield it, and caches that result per content object.
 * SelfTest checks the table sizes and that turnaround on a tiny made-up map.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>Monster and drop data from the embedded map filters.</summary>
internal sealed class MapFilters
{
    internal Dictionary<string, (string Ko, string En)> Creatures { get; } = new();
    /// <summary>
    /// Filled from JSON arrays of the form [ko, en], keyed by code; a null string falls back to the
    /// key.
    /// </summary>
    internal Dictionary<string, (string Ko, string En)> Categories { get; } = new();
    internal sealed record Monster(int Rank, string Creature, string Icon);
    internal Dictionary<int, Monster> Monsters { get; } = new();
    internal sealed record Drop(int Item, double Chance, bool Key);
    /// <summary>
    /// Keyed by monster id; Key is true only when the third array element equals 1.
    /// </summary>
    internal Dictionary<int, Drop[]> Drops { get; } = new();
    /// <summary>
    /// Category is null when the array has only two elements, and Quality is empty when it has
    /// fewer than four.
    /// </summary>
    internal Dictionary<int, (string Ko, string En, string? Category, string Quality)> Items { get; } = new();

    internal static MapFilters Shared => SharedValue.Value;
    /// <summary>
    /// The default Lazy mode runs Load at most once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<MapFilters> SharedValue = new(Load);

    internal static MapFilters Load()
    {
        var f = new MapFilters();
        // Any failure, such as a missing resource, bad JSON or a non-numeric key, stops loading at
        // that point: tables filled earlier stay, and later ones stay empty or partial.
        try
        {
            using var resource = typeof(MapFilters).Assembly
                .GetManifestResourceStream("AionDropTracker.map_filters.json.gz")
                ?? throw new InvalidDataException("map filters missing");
            using var gz = new GZipStream(resource, CompressionMode.Decompress);
            using var doc = JsonDocument.Parse(gz);
            var root = doc.RootElement;
            foreach (var p in root.GetProperty("creatures").EnumerateObject())
                f.Creatures[p.Name] = (p.Value[0].GetString() ?? p.Name, p.Value[1].GetString() ?? p.Name);
            foreach (var p in root.GetProperty("categories").EnumerateObject())
                f.Categories[p.Name] = (p.Value[0].GetString() ?? p.Name, p.Value[1].GetString() ?? p.Name);
            foreach (var p in root.GetProperty("monsters").EnumerateObject())
                f.Monsters[int.Parse(p.Name)] = new Monster(p.Value[0].GetInt32(),
                    p.Value[1].GetString() ?? "", p.Value[2].GetString() ?? "");
            foreach (var p in root.GetProperty("drops").EnumerateObject())
                f.Drops[int.Parse(p.Name)] = p.Value.EnumerateArray()
                    .Select(d => new Drop(d[0].GetInt32(), d[1].GetDouble(), d[2].GetInt32() == 1)).ToArray();
            foreach (var p in root.GetProperty("items").EnumerateObject())
                f.Items[int.Parse(p.Name)] = (p.Value[0].GetString() ?? "", p.Value[1].GetString() ?? "",
                    p.Value.GetArrayLength() > 2 ? p.Value[2].GetString() : null, p.Value.GetArrayLength() > 3 ? p.Value[3].GetString() ?? "" : "");
        }
        catch
        {
            // Missing/corrupt filters: keep whatever was loaded.
        }
        return f;
    }

    internal string CreatureName(string code) =>
        Creatures.TryGetValue(code, out var n) ? (Lang.Language == "en" ? n.En : n.Ko) : code;
    internal string CategoryName(string code) =>
        Categories.TryGetValue(code, out var n) ? (Lang.Language == "en" ? n.En : n.Ko) : code;

    /// <summary>Respawning monsters and "res-*" layers that can drop an item.</summary>
    internal sealed record Source(List<MapNpc> Npcs, List<MapLayer> Layers)
    {
        private (MapPoint Point, MapNpc? Npc, MapLayer? Layer)[]? _spots;
        private HashSet<int>? _npcIds;

        /// <summary>(point, npc-or-null, layer-or-null) triples.</summary>
        internal (MapPoint Point, MapNpc? Npc, MapLayer? Layer)[] Spots => _spots ??=
        [
            .. Npcs.SelectMany(n => n.Spawns.Select(p => (p, (MapNpc?)n, (MapLayer?)null))),
            .. Layers.SelectMany(l => l.Points.Select(p => (p, (MapNpc?)null, (MapLayer?)l))),
        ];

        /// <summary>Ids of the monsters in this source.</summary>
        internal HashSet<int> NpcIds => _npcIds ??= [.. Npcs.Select(n => n.Id)];
    }

    /// <summary>
    /// Keyed by object reference, without keeping the content alive; the cached map goes away with
    /// its content.
    /// </summary>
    private readonly ConditionalWeakTable<MapContent, Dictionary<int, Source>> _sources = new();

    internal Dictionary<int, Source> Sources(MapContent content) => _sources.GetValue(content, c =>
    {
        var map = new Dictionary<int, Source>();
        // Creates an empty Source the first time an item is asked for.
        Source Get(int item) => map.TryGetValue(item, out var s) ? s : map[item] = new(new(), new());
        foreach (var npc in c.Npcs.Values)
            if (Drops.TryGetValue(npc.Id, out var drops))
                foreach (var drop in drops) Get(drop.Item).Npcs.Add(npc);
        foreach (var layer in c.Layers.Where(l => l.Id.StartsWith("res-", StringComparison.Ordinal)))
            foreach (var item in layer.Items) Get(item).Layers.Add(layer);
        return map;
    });

    internal static void SelfTest()
    {
        var f = Shared;
        if (f.Monsters.Count < 500 || f.Drops.Count < 500 || f.Items.Count < 500 || f.Creatures.Count < 4)
            throw new Exception($"Map filters too small: {f.Monsters.Count} monsters, {f.Drops.Count} drop lists, {f.Items.Count} items");
        // Uses the first drop list, so drops[0] assumes that list is not empty.
        var (npcId, drops) = f.Drops.First();
        var content = new MapContent { World = MapWorlds.ByMapId(1110)!,
            Npcs = new Dictionary<int, MapNpc> { [npcId] = new MapNpc(npcId, "n", 1, new[] { new MapPoint(0, 0, null) }) },
            Layers = [new MapLayer("res-x", "g", "x", "i", new[] { new MapPoint(5, 5, null) }, new[] { drops[0].Item, 7 })] };
        var sources = f.Sources(content);
        // The last check confirms that a second call returns the cached dictionary, not a rebuilt
        // one.
        if (sources[drops[0].Item] is not { Npcs.Count: 1, Layers.Count: 1, Spots.Length: 2 }
            || sources[7].Npcs.Count != 0 || !ReferenceEquals(sources, f.Sources(content)))
            throw new Exception("Map filters sources failed");
    }
}
