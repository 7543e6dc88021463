/*
 * Loads an embedded JSON list of gathering kinds once, at construction, and indexes it two ways:
 * by each kind's Key and by every id in its EnvironmentIds. Lookups return null for ids that are
 * not in the list. Icons are read from embedded WebP resources, re-encoded to PNG with SkiaSharp,
 * loaded into frozen WPF bitmaps and cached per key.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace AionDropTracker.Services;

internal sealed class GatheringCatalog
{
    private readonly Dictionary<int, ImageSource> _icons = [];
    private readonly Dictionary<int, Kind> _byEnvironment;
    private readonly Dictionary<int, Kind> _byKey;

    internal IReadOnlyList<Kind> All { get; }

    internal GatheringCatalog()
    {
        using var stream = typeof(GatheringCatalog).Assembly.GetManifestResourceStream(
            "AionDropTracker.gathering_catalog.json") ??
            throw new InvalidDataException("Gathering catalog missing");
        All = JsonSerializer.Deserialize<Kind[]>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidDataException("Gathering catalog empty");
        // ToDictionary throws on a repeated key, so two kinds with the same Key make the
        // constructor fail.
        _byKey = All.ToDictionary(kind => kind.Key);
        // Each environment id is flattened into its own pair with its owning kind, so an id listed
        // under two kinds, or twice under one, also throws here.
        _byEnvironment = All.SelectMany(kind => kind.EnvironmentIds.Select(id => (id, kind)))
            .ToDictionary(pair => pair.Item1, pair => pair.kind);
    }

    internal Kind? Find(int key) => _byKey.GetValueOrDefault(key);

    internal Kind? ByEnvironment(int id) => _byEnvironment.GetValueOrDefault(id);

    internal ImageSource Icon(int key)
    {
        // An icon is decoded only on the first request for its key, and later calls return that
        // same instance.
        if (_icons.TryGetValue(key, out var cached)) return cached;
        using var stream = typeof(GatheringCatalog).Assembly.GetManifestResourceStream(
            $"AionDropTracker.resource-icons.{key}.webp") ??
            throw new InvalidDataException("Resource icon missing");
        using var raw = new MemoryStream();
        stream.CopyTo(raw);
        using var bitmap = SKBitmap.Decode(raw.ToArray()) ??
            throw new InvalidDataException("Resource icon invalid");
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var png = data.AsStream();
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole PNG during EndInit, which is why the stream can be disposed when
        // the method returns.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.StreamSource = png;
        source.EndInit();
        // Freezing makes the cached bitmap read-only, so it can be used from threads other than
        // the one that built it.
        source.Freeze();
        _icons.Add(key, source);
        return source;
    }

    internal sealed record Kind(int Key, string Ru, string En, int[] EnvironmentIds)
    {
        /// <summary>
        /// Any language other than "en" falls back to Ru.
        /// </summary>
        internal string Name => Lang.Language == "en" ? En : Ru;
    }
}
