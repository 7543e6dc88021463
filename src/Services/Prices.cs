using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// Item prices by item id. Vendor prices come from the embedded
/// <c>item_prices.json</c> resource. Listed prices come from a <c>prices.gz</c>
/// cache next to the app: a header line starting with "aion-prices", then
/// one tab-separated id and price per line. Both are loaded on first use.
/// </summary>
public class Prices
{
    private static readonly string Path =
        System.IO.Path.Combine(AppContext.BaseDirectory, "prices.gz");

    private static readonly Lazy<Dictionary<int, long>> SellPrices = new(() =>
    {
        using var stream = typeof(Prices).Assembly
            .GetManifestResourceStream("AionDropTracker.item_prices.json")!;
        return JsonSerializer.Deserialize<Dictionary<int, long>>(stream)!;
    });

    public const double VendorShare = 0.06;

    public int Count => SellPrices.Value.Count;
    public long Listed(int itemId)
    {
        Load();
        // Unknown ids give 0.
        return _listed.TryGetValue(itemId, out var p) ? p : 0;
    }
    public long Vendor(int itemId) => SellPrices.Value.GetValueOrDefault(itemId);

    private readonly Dictionary<int, long> _listed = [];
    private bool _loaded;

    private void Load()
    {
        if (_loaded) return;
        // Set first so a missing or broken cache is tried once, not on every lookup.
        _loaded = true;
        // A failure drops any partly read entries, so a damaged file gives no listed prices at
        // all.
        try
        {
            if (!File.Exists(Path)) return;
            using var file = File.OpenRead(Path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var reader = new StreamReader(gz);
            // Without the header the file is ignored and listed prices read 0.
            if (reader.ReadLine()?.StartsWith("aion-prices") != true) return;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var tab = line.IndexOf('\t');
                // Malformed lines are skipped; a repeated id keeps its last price.
                if (tab > 0 && int.TryParse(line.AsSpan(0, tab), out var id) &&
                    long.TryParse(line.AsSpan(tab + 1), out var kina))
                    _listed[id] = kina;
            }
        }
        catch { _listed.Clear(); } // bad cache is silent: app still works
    }
}
