/*
 * Resolves pictures for items, skills and classes in layers: pictures EventIcons already has come
 * first, then game assets requested through the attached service and kept on disk as PNG, then
 * WebP icons from the item site, also cached on disk. Each lookup returns what is already in
 * memory and otherwise records a background task under its key, so later calls for that key find
 * the task instead of starting another. Results are reported through Arrived or ClassArrived on
 * the UI dispatcher, after which callers ask again. Item lookups also parse and cache a JSON
 * description, and their icons have the white surround cut away. The async variants await the
 * pending tasks and then retry the plain lookup.
 */
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Windows.Media;

namespace AionDropTracker.Services;

/// Item pictures from dbaion2.ru: a small JSON per item and a WebP per icon.
/// Pictures are fetched once and kept on disk. Requests run off the UI thread and
/// each result is announced back on the UI thread.
public sealed class Icons
{
    /// <summary>
    /// A five-second timeout; DownloadBytes treats a timeout like a failed request and moves on to
    /// the next host.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Item JSON and icon folder. In smoke mode it sits beside the executable instead of under
    /// local app data.
    /// </summary>
    private static readonly string Cache = Path.Combine(App.Smoke ? AppContext.BaseDirectory : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2FarmTracker", "items");
    public Icons(ClientNames names) { }
    /// <summary>
    /// Maps skill ids to client icon names, read once from an embedded resource on first use. A
    /// missing resource or a null result gives an empty map instead of an exception.
    /// </summary>
    static readonly Lazy<Dictionary<long, string>> ClientSkillIcons = new(() =>
    {
        using var s = typeof(Icons).Assembly.GetManifestResourceStream("AionDropTracker.skill_icons.json");
        return s is null ? [] : JsonSerializer.Deserialize<Dictionary<long, string>>(s) ?? [];
    });

    /// The client ships a genuinely blank icon for a few rarely-seen skills.
    static readonly HashSet<string> NoClientPicture =
    [
        "ICON_CL_SKILL_040_Buff", "ICON_DV_SKILL_003", "ICON_DV_SKILL_005", "ICON_GL_SKILL_032",
        "ICON_GT_SKILL_012", "ICON_GT_SKILL_014", "ICON_GT_SKILL_034", "ICON_TE_TEMP_007",
        "ICON_TE_TEMP_008", "ICON_TE_TEMP_020_Effect_001", "ICON_TE_TEMP_021",
    ];

    /// Every skill the tracker can name has a picture in the data it ships with.
    internal static void SkillIconsSelfTest()
    {
        // Every icon name that the embedded map or AssistData refers to, minus the names known to
        // be blank.
        var wanted = ClientSkillIcons.Value.Values
            .Concat(AssistData.All.Select(s => s.Icon))
            .Distinct()
            .Where(k => !NoClientPicture.Contains(k)).ToArray();
        var missing = wanted.Where(k => EventIcons.Skill(k) is null).ToArray();
        // The lower bound of 400 distinct names fails the test when too little was collected, not
        // only when a name lacks a picture. The message lists at most ten missing names.
        if (wanted.Length < 400 || missing.Length != 0)
            throw new Exception($"Skill icons missing from the app ({wanted.Length} checked): {string.Join(", ", missing.Take(10))}");
    }

    /// <summary>
    /// Item fetch task per id. A finished task stays in the map, so a null result is handed out
    /// again rather than retried.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task<ItemData?>> _pending = new();
    /// <summary>
    /// Item id to processed icon. Fetch fills it only when an icon file exists and loads.
    /// </summary>
    private readonly ConcurrentDictionary<int, ImageSource> _pictures = new();
    /// <summary>
    /// Site downloads keyed by icon name. Entries are never removed, so a failed download is not
    /// retried by this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _sitePending = new();
    private readonly ConcurrentDictionary<string, ImageSource> _sitePictures = new();
    /// <summary>
    /// Asset fetches keyed by path. Unlike the site map, entries are dropped when a failure expires
    /// or the service changes, which allows a retry.
    /// </summary>
    readonly ConcurrentDictionary<string, Task> _assetPending = new();
    readonly ConcurrentDictionary<string, ImageSource> _assetPictures = new();
    /// <summary>
    /// Time of the last failed fetch per asset path, used to hold off retries for 15 seconds.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> _assetFailed = new();
    internal DpsService? Service
    {
        get => _service;
        // Switching to another service clears failures and pending asset tasks, so paths the
        // previous service could not supply are asked for again. Assigning the same instance keeps
        // them.
        set { if (!ReferenceEquals(_service, value)) { _assetFailed.Clear(); _assetPending.Clear(); } _service = value; }
    }
    DpsService? _service;
    public event Action<int>? Arrived;
    public event Action? ClassArrived;
    /// <summary>
    /// Captured at construction, so Application.Current must exist by then. The background tasks
    /// use it to raise events on the UI thread.
    /// </summary>
    readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;

    /// <summary>
    /// Counts item pictures only, not skill, class or asset pictures.
    /// </summary>
    public int Count => _pictures.Count;

    public ImageSource? ClassOf(string name, string? asset = null)
    {
        var key = ClassKey(name);
        // For example, "Spiritmaster" gives the key Elementalist: first EventIcons
        // "Class_Elementalist", then asset aion2/class/elementalist.png, with the site name
        // UT_Class_Elementalist_Large as fallback.
        return key is null ? null : EventIcons.Get("Class_" + key) ?? AssetOf(asset ?? "aion2/class/" + key.ToLowerInvariant() + ".png", "UT_Class_" + key + "_Large");
    }

    internal async Task<ImageSource?> ClassOfAsync(string name, string? asset = null)
    {
        var key = ClassKey(name);
        if (key is null) return null;
        var path = asset ?? "aion2/class/" + key.ToLowerInvariant() + ".png";
        // A bitmap 1 pixel wide or high is treated as a placeholder, so the method goes on to wait
        // for the real asset.
        ImageSource? picture = ClassOf(name, asset);
        if (picture is System.Windows.Media.Imaging.BitmapSource bitmap
            && bitmap.PixelWidth > 1 && bitmap.PixelHeight > 1)
            return picture;
        // Waits for the asset fetch that ClassOf just started or found running, then checks the
        // asset map again.
        if (_assetPending.TryGetValue(path, out var pending)) await pending;
        if (_assetPictures.TryGetValue(path, out picture)
            && picture is System.Windows.Media.Imaging.BitmapSource bitmap2
            && bitmap2.PixelWidth > 1 && bitmap2.PixelHeight > 1)
            return picture;
        var fallback = "UT_Class_" + key + "_Large";
        // SkillOf starts the site download for the fallback name if it isn't cached. The result is
        // read from the site map after that download is awaited.
        SkillOf(fallback);
        if (_sitePending.TryGetValue(fallback, out var sitePending)) await sitePending;
        return _sitePictures.GetValueOrDefault(fallback);
    }

    internal static string? ClassKey(string? name)
    {
        var normalized = name?.Trim();
        // Plain English names match case-insensitively after trimming, with spiritmaster folded
        // into Elementalist. Other text is compared with each class's localized name from Lang,
        // and an unknown or null name gives null.
        return normalized?.ToLowerInvariant() switch
        {
            "gladiator" => "Gladiator",
            "templar" => "Templar",
            "ranger" => "Ranger",
            "assassin" => "Assassin",
            "elementalist" or "spiritmaster" => "Elementalist",
            "sorcerer" => "Sorcerer",
            "cleric" => "Cleric",
            "chanter" => "Chanter",
            _ => null
        } ?? new[] { ("gladiator", "Gladiator"), ("templar", "Templar"), ("ranger", "Ranger"), ("assassin", "Assassin"),
            ("elementalist", "Elementalist"), ("sorcerer", "Sorcerer"), ("cleric", "Cleric"), ("chanter", "Chanter") }
            .Where(x => string.Equals(normalized, Lang.L("osClass_" + x.Item1), StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Item2)
            .FirstOrDefault();
    }

    internal ImageSource? SkillFor(long id, string name, string? icon)
    {
        // Looks the entry up by id first, otherwise takes the first entry whose name, En or Ru
        // text equals the given name.
        AssistData.Skill? entry = AssistData.Of(id)
            ?? AssistData.All.FirstOrDefault(x => x.Name == name || x.En == name || x.Ru == name);
        // A skill whose picture the client keeps back on — its Enchant or evolution
        // form for one — shows the base skill's picture; its own name then finds it on dbaion2.ru.
        return EventIcons.Skill(icon is null ? null : Path.GetFileNameWithoutExtension(icon.Replace('\\', '/')))
            ?? EventIcons.Skill(entry?.Icon)
            ?? SkillOf(icon) ?? SkillOf(entry?.Icon) ?? SkillOf(ClientSkillIcon(id));
    }

    /// The client's own picture for a skill: the id as parsed, or its evolution form
    /// (lower digits zero), whose picture every mastery of the skill shares.
    internal static string? ClientSkillIcon(long id)
        => ClientSkillIcons.Value.GetValueOrDefault(id) ?? ClientSkillIcons.Value.GetValueOrDefault(id / 10000 * 10000);

    internal async Task<ImageSource?> SkillForAsync(long id, string name, string? icon)
    {
        var picture = SkillFor(id, name, icon);
        if (picture is not null) return picture;
        var entry = AssistData.Of(id)
            ?? AssistData.All.FirstOrDefault(x => x.Name == name || x.En == name || x.Ru == name);
        // Only tasks under the given icon and the entry's icon are awaited, and the retry below
        // sees whatever has finished by then.
        foreach (var key in new[] { icon, entry?.Icon })
            if (key is not null)
            {
                if (_assetPending.TryGetValue(key, out var pending)) await pending;
                if (_sitePending.TryGetValue(key, out var sitePending)) await sitePending;
            }
        return SkillFor(id, name, icon);
    }

    public ImageSource? SkillOf(string? icon)
    {
        var known = EventIcons.Skill(icon);
        if (known is not null) return known;
        // Asset paths under aion2/skill/ go to the asset fetcher with no site fallback.
        if (icon?.StartsWith("aion2/skill/", StringComparison.Ordinal) == true) return AssetOf(icon, null);
        // Site keys must be non-blank and made only of letters, digits, '-' and '_', so they can
        // serve as a URL segment and a file name.
        if (string.IsNullOrWhiteSpace(icon) || !icon.All(c => char.IsLetterOrDigit(c) || c is '-' or '_')) return null;
        if (_sitePictures.TryGetValue(icon, out var picture)) return picture;
        // Starts the download and returns null. ClassArrived tells the caller when to ask again.
        _sitePending.GetOrAdd(icon, key => Task.Run(() => FetchSkill(key)));
        return null;
    }

    private ImageSource? AssetOf(string path, string? siteFallback)
    {
        var parts = path.Split('/');
        // Accepts only aion2/class/<name>.png or aion2/skill/<name>.png with a plain name:
        // aion2/class/templar.png passes, aion2/class/a/b.png does not. Rejected paths use the
        // site fallback when one is given.
        if (parts is not [ "aion2", ("class" or "skill") and var kind, var file ] || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                     || !file[..^4].All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
            return siteFallback is null ? null : SkillOf(siteFallback);
        if (_assetPictures.TryGetValue(path, out var picture)) return picture;
        if (_assetFailed.TryGetValue(path, out var failedAt))
        {
            // A failure recorded at 0 s sends a request at 10 s straight to the fallback. At 16 s
            // the entry is cleared and the fetch is tried again.
            if (DateTime.UtcNow - failedAt < TimeSpan.FromSeconds(15))
                return siteFallback is null ? null : SkillOf(siteFallback);
            // The miss expires, so the next frame asks again.
            _assetFailed.TryRemove(path, out _);
            // Removing the finished task lets GetOrAdd below start a fresh fetch.
            _assetPending.TryRemove(path, out _);
        }
        // Without a service no asset can be requested, so only the fallback is tried and no
        // failure is recorded.
        if (Service is null) return siteFallback is null ? null : SkillOf(siteFallback);
        _assetPending.GetOrAdd(path, key => Task.Run(() => FetchAsset(key, siteFallback)));
        return null;
    }

    private async Task FetchAsset(string path, string? siteFallback)
    {
        byte[]? bytes = null;
        try
        {
            // Assets are cached in a folder tree that mirrors the slash-separated path. Smoke mode
            // reads them from beside the executable.
            var file = App.Smoke
                ? Path.Combine(AppContext.BaseDirectory, "smoke-icons", path.Replace('/', Path.DirectorySeparatorChar))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2FarmTracker", "assets", path.Replace('/', Path.DirectorySeparatorChar));
            var cached = File.Exists(file);
            // A cached file that doesn't start like a PNG is ignored, fetched again and
            // overwritten.
            if (cached) cached = csp(bytes = await File.ReadAllBytesAsync(file));
            if (!cached)
            {
                // Relies on AssetOf having checked Service. If it became null since, the exception
                // lands in the catch and is recorded like any other failure.
                bytes = await Service!.Asset(path);
                // Anything but a PNG counts as a miss and reaches the site-image fallback.
                if (!csp(bytes!)) throw new InvalidDataException(path);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, bytes!);
            }
            using var stream = new MemoryStream(bytes!);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes during EndInit, so disposing the stream afterwards is harmless.
            // Freeze lets a bitmap built on a pool thread be used on the UI thread.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            _assetPictures[path] = bitmap;
            // Listeners get no path and simply query again.
            _dispatcher.BeginInvoke(() => ClassArrived?.Invoke());
            return;
        }
        catch
        {
            // Starts the 15-second hold-off. The task stays pending until AssetOf expires it, but
            // the failure entry is checked first.
            _assetFailed[path] = DateTime.UtcNow;
            // Starts the site download so a picture can still arrive for a caller that was given
            // null.
            if (siteFallback is not null) SkillOf(siteFallback);
        }
    }

    private async Task FetchSkill(string key)
    {
        try
        {
            // Class pictures (UT_Class_ prefix) and all other skill pictures go to separate
            // folders.
            var folder = Path.Combine(App.Smoke ? AppContext.BaseDirectory : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2FarmTracker",
                (key.StartsWith("UT_Class_", StringComparison.Ordinal) ? "classes" : "skills"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, key + ".webp");
            // An existing file is used as it is; only a missing file is downloaded.
            if (!File.Exists(file) && await DownloadBytes("icons/" + key + ".webp") is { } bytes)
                await File.WriteAllBytesAsync(file, bytes);
            // If both hosts fail there is no file. Load errors end in the empty catch, so the key
            // stays without a picture.
            if (!File.Exists(file)) return;
            _sitePictures[key] = WebpImage.Load(file);
            _dispatcher.BeginInvoke(() => ClassArrived?.Invoke());
        }
        catch { }
    }

    /// Available only after the item request has returned.
    public ImageSource? Of(int itemId)
    {
        // Ids of zero or below are never looked up.
        if (itemId <= 0) return null;
        // Starts or reuses the fetch without waiting. The first call for an id returns null, and
        // Arrived reports when to ask again.
        _ = Data(itemId);
        return _pictures.TryGetValue(itemId, out var source) ? source : null;
    }

    public Task<ItemData?> Data(int itemId) => itemId > 0 ? _pending.GetOrAdd(itemId, id => Task.Run(() => Fetch(id))) : Task.FromResult<ItemData?>(null);

    private async Task<ItemData?> Fetch(int id)
    {
        try
        {
            Directory.CreateDirectory(Cache);
            var jsonPath = Path.Combine(Cache, id + ".json");
            // A failed download becomes an empty string, which ends the fetch with null.
            var json = File.Exists(jsonPath) ? await File.ReadAllTextAsync(jsonPath) : await Download("tt/ru/" + id + ".json") ?? "";
            if (json.Length == 0) return null;
            var item = ItemData.Parse(json);
            // Written only after Parse succeeded, so text that Parse throws on is never cached.
            if (!File.Exists(jsonPath)) await File.WriteAllTextAsync(jsonPath, json);
            if (!string.IsNullOrWhiteSpace(item.Icon) && item.Icon.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
            {
                var iconPath = Path.Combine(Cache, item.Icon + ".webp");
                if (!File.Exists(iconPath) && await DownloadBytes("icons/" + item.Icon + ".webp") is { } bytes)
                    await File.WriteAllBytesAsync(iconPath, bytes);
                if (File.Exists(iconPath))
                    try { _pictures[id] = CutBackground(WebpImage.Load(iconPath)); } catch { }
            }
            // Raised whenever parsing succeeded, with or without a picture.
            _dispatcher.BeginInvoke(() => Arrived?.Invoke(id));
            return item;
        }
        catch { return null; }
    }

    /// Icons come on a square of white, which the drop list would show as a white tile
    /// of its own. Only white reachable from the edge of the image is removed, so a white
    /// element strictly inside an icon is never touched; the rest is cropped to a square.
    internal static System.Windows.Media.Imaging.BitmapSource CutBackground(System.Windows.Media.Imaging.BitmapSource source)
    {
        try
        {
            // Bgra32 fixes the layout at four bytes per pixel: blue, green, red, alpha.
            var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            // White means every colour channel is at 246 or more; alpha is not checked.
            bool White(int at) => px[at] >= 246 && px[at + 1] >= 246 && px[at + 2] >= 246;
            bgra.CopyPixels(px, stride, 0);
            var queue = new Queue<int>();
            var seen = new bool[w * h];
            // Seeds the flood fill with every border pixel. Corners go in twice, which the seen
            // check makes harmless.
            for (int x = 0; x < w; x++) { queue.Enqueue(x); queue.Enqueue((h - 1) * w + x); }
            for (int y = 0; y < h; y++) { queue.Enqueue(y * w); queue.Enqueue(y * w + w - 1); }
            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                // A non-white pixel stops the spread, so white enclosed by colour keeps its alpha.
                if (seen[at] || !White(at * 4)) continue;
                seen[at] = true;
                px[at * 4 + 3] = 0;
                int x = at % w, y = at / w;
                if (x > 0) queue.Enqueue(at - 1);
                if (x < w - 1) queue.Enqueue(at + 1);
                if (y > 0) queue.Enqueue(at - w);
                if (y < h - 1) queue.Enqueue(at + w);
            }
            // Bounding box of pixels that still have alpha. Pixels already transparent in the
            // source count as empty too.
            int left = w, top = h, right = -1, bottom = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[(y * w + x) * 4 + 3] != 0)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            // Everything was removed, so there is nothing to crop and the original is returned.
            if (right < 0) return source;
            // A box from x 10 to 53 and y 12 to 49 gives side 44 + 8 = 52, a 4-pixel margin. On a
            // 64×64 icon that means cx 31, fromX clamp(5, 0, 12) = 5, and fromY 4.
            int side = Math.Max(right - left, bottom - top) + 1 + 8;
            int cx = (left + right) / 2, cy = (top + bottom) / 2;
            int fromX = Math.Clamp(cx - side / 2, 0, Math.Max(0, w - side));
            int fromY = Math.Clamp(cy - side / 2, 0, Math.Max(0, h - side));
            // Capped after the origin is chosen. On 64×64 with side 70, both origins clamp to 0
            // and the side becomes 64.
            side = Math.Min(side, Math.Min(w, h));
            var cropped = new System.Windows.Media.Imaging.CroppedBitmap(
                System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, stride),
                new System.Windows.Int32Rect(fromX, fromY, side, side));
            cropped.Freeze();
            return cropped;
        }
        catch { return source; }
    }

    private static async Task<string?> Download(string path)
    {
        var bytes = await DownloadBytes(path);
        // Null when both hosts failed; otherwise the bytes are decoded as UTF-8.
        return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static async Task<byte[]?> DownloadBytes(string path)
    {
        // Hosts are tried in order. Only HTTP errors and timeouts move on to the next host; any
        // other exception reaches the caller's catch.
        foreach (var host in new[] { "dbaion2.ru", "dbaion2.online" })
            try { return await Http.GetByteArrayAsync("https://" + host + "/" + path); }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        return null;
    }

    // PNG signature.
    internal static bool csp(byte[] b) => b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
}
