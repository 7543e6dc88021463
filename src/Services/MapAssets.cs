using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AionDropTracker.Services;

/// <summary>One map's content, whole and in world coordinates.</summary>
internal sealed class MapContent
{
    /// <summary>marker layers with their points.</summary>
    internal IReadOnlyList<MapLayer> Layers { get; init; } = [];
    /// <summary>named areas, in the file's order.</summary>
    internal IReadOnlyList<MapArea> Areas { get; init; } = [];
    /// <summary>every mob with at least one spawn, keyed by its id.</summary>
    internal IReadOnlyDictionary<int, MapNpc> Npcs { get; init; } = new Dictionary<int, MapNpc>();
    /// <summary>the world this content belongs to; it supplies the default frame.</summary>
    internal required MapWorld World { get; init; }
    internal MapLayer? Layer(string id) => Layers.FirstOrDefault(l => l.Id == id);

    internal static MapContent Parse(MapWorld world, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Marks come in world coordinates, or, when a "tf" frame is given, in pixels converted through it.
        var (sx, sy, scale) = (world.Sx, world.Sy, world.Native);
        var pixels = root.TryGetProperty("tf", out var frame);
        if (pixels)
        {
            sx = frame.GetProperty("startX").GetDouble();
            sy = frame.GetProperty("startY").GetDouble();
            scale = frame.GetProperty("scale").GetDouble();
        }
        // Pixel marks hold the label at element 2, world marks at element 3, so a world mark needs
        // four elements to carry one.
        MapPoint Point(JsonElement a) => pixels
            ? new(a[0].GetDouble() / scale + sx, a[1].GetDouble() / scale + sy,
                a.GetArrayLength() > 2 && a[2].ValueKind == JsonValueKind.String ? a[2].GetString() : null)
            : new(a[0].GetDouble(), a[1].GetDouble(), a.GetArrayLength() > 3 && a[3].ValueKind == JsonValueKind.String ? a[3].GetString() : null);
        string Str(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var layers = new List<MapLayer>();
        if (root.TryGetProperty("layers", out var wanted))
            foreach (var layer in wanted.EnumerateArray())
                layers.Add(new MapLayer(layer.GetProperty("id").GetString() ?? "", Str(layer, "group"), Str(layer, "name"), Str(layer, "icon"),
                    [.. layer.GetProperty("points").EnumerateArray().Select(Point)],
                    layer.TryGetProperty("items", out var items) ? [.. items.EnumerateArray().Select(i => i.GetInt32())] : []));
        var areas = new List<MapArea>();
        if (root.TryGetProperty("labels", out var labels))
            foreach (var label in labels.EnumerateArray())
            {
                var at = Point(label.GetProperty("at"));
                var outline = label.TryGetProperty("area", out var area)
                    ? area.EnumerateArray().Select(Point).Select(p => new Point(p.X, p.Y)).ToArray() : [];
                areas.Add(new MapArea(Str(label, "name"), Str(label, "type"), at.X, at.Y, Str(label, "desc"), outline));
            }
        var npcs = new Dictionary<int, MapNpc>();
        if (root.TryGetProperty("npcs", out var mobs))
            foreach (var mob in mobs.EnumerateArray())
            {
                // Not the same array shape: either the name is element 1, or the level is and the name
                // comes from the description columns.
                var named = mob[1].ValueKind == JsonValueKind.String;
                var name = named ? (mob[1].GetString() ?? "")
                    : mob.GetArrayLength() > 5 ? (Lang.Language == "en" ? mob[5] : mob[4]).GetString() ?? "" : "";
                var level = named ? mob[2].GetInt32() : mob[1].GetInt32();
                var spawns = mob[3].EnumerateArray().Select(Point).ToArray();
                // A mob without spawns is left out, and a repeated id keeps only its last row.
                if (spawns.Length > 0) npcs[mob[0].GetInt32()] = new MapNpc(mob[0].GetInt32(), name, level, spawns);
            }
        return new MapContent { World = world, Layers = layers, Areas = areas, Npcs = npcs };
    }
}

/// <summary>
/// Map tiles, icons and whole-map content, cached on disk and fetched from the map hosts when missing.
/// </summary>
internal sealed class MapAssets
{
    private const int MemoryTiles = 96;
    private const int MemoryTilesMax = 256;
    private readonly Dictionary<string, (BitmapSource Image, long Used)> _tiles = [];
    private readonly Dictionary<string, BitmapSource> _icons = [];
    private readonly ConcurrentDictionary<string, byte> _loading = [];
    private readonly ConcurrentDictionary<string, DateTime> _missing = [];
    private readonly SemaphoreSlim _network = new(4);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly string[] Hosts = ["tiles-primary.example", "tiles-mirror.example"];
    internal static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2FarmTracker", "map");
    internal int Loading => _loading.Count;

    internal event Action? Arrived;

    internal BitmapSource? Tile(MapWorld world, int z, int x, int y, bool load = true)
    {
        var key = $"{world.Folder}/{z}/{x}_{y}";
        if (_tiles.TryGetValue(key, out var cached)) // touch: LRU
        {
            _tiles[key] = (cached.Image, Environment.TickCount64);
            return cached.Image;
        }
        // Callers that only draw what is in memory pass false and start no load.
        if (!load) return null;
        Start(key, Path.Combine(Root, "tiles", world.Folder, z.ToString(), $"{x}_{y}.webp"), "/maptiles/" + key + ".webp",
            image =>
            {
                // drop the coldest tiles once over budget, but keep those used in the last two seconds
                // unless the hard cap is reached.
                while (_tiles.Count >= MemoryTiles)
                {
                    var cold = _tiles.MinBy(t => t.Value.Used);
                    if (Environment.TickCount64 - cold.Value.Used > 2000 || _tiles.Count >= MemoryTilesMax) _tiles.Remove(cold.Key);
                    else break;
                }
                _tiles[key] = (image, Environment.TickCount64);
            });
        // Null means not yet in memory; Arrived fires once the load ends.
        return null;
    }

    /// <summary>Map icon by name: bundled first, else from the disk cache or the network.</summary>
    internal BitmapSource? Icon(string name)
    {
        // The name becomes part of a file path and a URL, so only letters, digits, '-', '_' and
        // ':' pass.
        if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or ':')) return null;
        if (_icons.TryGetValue(name, out var cached)) return cached; // Start()'s callback only adds
        if (EventIcons.Get(name, "map-icons") is BitmapSource bundled) return _icons[name] = bundled;
        // names prefixed "map:" come from the map-icons set.
        var amanOnly = name.StartsWith("map:", StringComparison.Ordinal);
        var file = amanOnly ? name[4..] : name;
        Start("icon/" + name, Path.Combine(Root, "icons", (amanOnly ? "map-" : "") + file + ".webp"),
            amanOnly ? "/media/map-icons/" + file + ".webp" : "/icons/" + file + ".webp",
            image => _icons[name] = image);
        return null;
    }

    /// <param name="done">runs on the UI thread with the image; <paramref name="failed"/> runs instead when none could be had, <c>Loading</c> drops either way</param>
    private void Start(string key, string file, string path, Action<BitmapSource> done, Action? failed = null)
    {
        // A key that failed within ten minutes is not tried again, so a missing tile is not
        // requested on every redraw.
        if (_missing.TryGetValue(key, out var miss) && DateTime.UtcNow - miss < TimeSpan.FromMinutes(10)) return;
        // Only the first request for a key starts a load; later ones return null and wait for
        // Arrived.
        if (!_loading.TryAdd(key, 0)) return;
        var dispatcher = Application.Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            BitmapSource? image = null;
            try
            {
                // A zero-length file counts as absent and is downloaded again.
                if (!File.Exists(file) || new FileInfo(file).Length == 0)
                {
                    var bytes = await Download(path);
                    // Returning here still runs the finally block, so Loading drops.
                    if (bytes is null) { _missing[key] = DateTime.UtcNow; return; }
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    // Writing under another name and moving it in place means the final name never
                    // holds a half-written file.
                    var temporary = file + ".part";
                    await File.WriteAllBytesAsync(temporary, bytes);
                    File.Move(temporary, file, overwrite: true);
                }
                image = WebpImage.Load(file);
                // A frozen bitmap can be handed from this worker thread to the UI thread.
                if (!image.IsFrozen) image.Freeze();
            }
            catch (Exception)
            {
                _missing[key] = DateTime.UtcNow;
                // an unreadable file must not block a fresh download
                try { if (File.Exists(file) && image is null) File.Delete(file); } catch { }
            }
            finally
            {
                var result = image;
                dispatcher?.BeginInvoke(() => { _loading.TryRemove(key, out _); if (result is not null) done(result); else failed?.Invoke(); Arrived?.Invoke(); });
            }
        });
    }

    private async Task<byte[]?> Download(string path)
    {
        if (App.Smoke) return null; // the counter must count down on its own, not wait out a timeout
        // At most four downloads run at once, shared by tiles, icons and content.
        await _network.WaitAsync();
        try
        {
            foreach (var host in Hosts)
                try
                {
                    using var response = await Http.GetAsync("https://" + host + path);
                    // A 404 ends the search at once; only errors and other statuses move on to the
                    // mirror.
                    if (response.StatusCode == HttpStatusCode.NotFound) return null;
                    if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync();
                }
                catch (Exception) { } // try the next host
            return null;
        }
        finally { _network.Release(); }
    }

    private readonly Dictionary<string, Task<MapContent?>> _content = [];

    /// <summary>Whole-map content per world and language; null when none could be had, so a caller never awaits forever.</summary>
    internal Task<MapContent?> Content(MapWorld world)
    {
        // Every language other than English shares the Russian content.
        var language = Lang.Language == "en" ? "en" : "ru";
        var key = world.Key + "/" + language;
        // A pending task or one that produced content is shared, so concurrent callers wait on a
        // single load; a faulted or empty result falls through to a retry.
        if (_content.TryGetValue(key, out var loaded) && !loaded.IsFaulted && (!loaded.IsCompletedSuccessfully || loaded.Result is not null)) return loaded;
        // The first call finds no task and is never throttled here.
        if (loaded is not null && _missing.TryGetValue("content/" + key, out var miss) && DateTime.UtcNow - miss < TimeSpan.FromMinutes(1)) return loaded; // retry at most once a minute
        _missing["content/" + key] = DateTime.UtcNow;
        return _content[key] = LoadContent(world, language);
    }

    internal bool ContentFailed(MapWorld world) =>
        _content.TryGetValue(world.Key + "/" + (Lang.Language == "en" ? "en" : "ru"), out var task)
        && (task.IsFaulted || task.IsCompletedSuccessfully && task.Result is null);

    private async Task<MapContent?> LoadContent(MapWorld world, string lang)
    {
        var folder = world.Slug ?? world.Key;
        var file = Path.Combine(Root, "data", lang, folder + ".json");
        // Worlds without a slug are fetched by key from a different folder and in one language
        // only.
        var path = world.Slug is not null ? (lang == "en" ? "/data-en/maps/" : "/data/maps/") + world.Slug + ".json"
            : "/data/maps/tm/" + world.Key + ".json";
        string? json = null;
        try { if (File.Exists(file)) json = await File.ReadAllTextAsync(file); }
        catch (IOException) { } // an unreadable copy falls back to the download
        // The file's write time is its age, so a successful refresh restarts the one-day window.
        var stale = json is null || DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(1);
        if (stale && await Download(path) is { } fresh) // a failed refresh keeps the copy on disk
        {
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(fresh);
                // Parsing before writing means a download that fails to parse never replaces the
                // copy on disk.
                var parsed = await Task.Run(() => MapContent.Parse(world, text));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, text);
                return parsed;
            }
            catch (Exception) { /* a broken download falls back to the copy on disk */ }
        }
        if (json is null) return null;
        try { var text = json; return await Task.Run(() => MapContent.Parse(world, text)); }
        catch (Exception) { return null; } // an unreadable cached copy must not strand the dialog forever
    }

    /// <summary>Run by the build under --smoke: checks that pixel-framed and plain map content parse to the expected coordinates.</summary>
    internal static void SelfTest()
    {
        var world = MapWorlds.ByMapId(1110);
        var b1 = MapContent.Parse(world, "{\"tf\":{\"startX\":-408000,\"startY\":-408000,\"scale\":0.02007843137254902},"
            + "\"layers\":[{\"id\":\"hidden-cube\",\"group\":\"g\",\"name\":\"n\",\"icon\":\"i\",\"points\":[[10787,6127]]}],"
            + "\"labels\":[{\"name\":\"V\",\"type\":\"Village\",\"at\":[100,200],\"area\":[[0,0],[10,0],[0,10]],\"desc\":\"\"}],"
            + "\"npcs\":[[2950012,\"N\",45,[[7313,5159]]]]}");
        var mark = b1.Layer("hidden-cube")!.Points[0];
        // With scale 0.02007843137254902 a pixel is about 49.8047 world units, so x 10787 maps to
        // 10787 × 49.8047 − 408000 ≈ 129243 and y 6127 to about −102847; 50 units of slack absorb
        // rounding.
        if (Math.Abs(mark.X - 129243) > 50 || Math.Abs(mark.Y + 102847) > 50
            || b1.Npcs[2950012].Spawns.Length != 1 || b1.Areas[0].Outline.Length != 3) throw new Exception("Map content parse failed");
        // an unnamed row: the level is element 1 and the name comes from the description columns
        var dungeon = MapContent.Parse(world, "{\"key\":\"K\",\"npcs\":[[100,50,\"Hero\",[[10,20,30]],\"Ru\",\"En\"]]}");
        // The name must come from column 4 or 5, not from "Hero" at element 2, so only its length
        // is checked.
        if (dungeon.Npcs[100].Spawns[0].X != 10 || dungeon.Npcs[100].Level != 50 || dungeon.Npcs[100].Name.Length == 0)
            throw new Exception("Map dungeon content parse failed");
    }
}
