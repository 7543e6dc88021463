using System.IO;

namespace AionDropTracker.Services.Meter;

/// <summary>The area ids where PvP is off, read once from the embedded
/// `meter_pvp_off_maps.txt` resource, one id per line.</summary>
internal static class PvpMaps
{
    /// <summary>
    /// The file is read on first use of Count or Off, then kept for the process.
    /// </summary>
    private static readonly Lazy<HashSet<int>> Maps = new(() =>
    {
        using var stream = typeof(PvpMaps).Assembly.GetManifestResourceStream("AionDropTracker.meter_pvp_off_maps.txt");
        using var reader = new StreamReader(stream!);
        var set = new HashSet<int>();
        string? line;
        // Lines that don't parse as an int, such as blank ones, are skipped, and repeated ids
        // count once.
        while ((line = reader.ReadLine()) is not null)
            if (int.TryParse(line, out var id)) set.Add(id);
        return set;
    });

    /// <summary>How many area ids are PvP off.</summary>
    internal static int Count => Maps.Value.Count;

    /// <summary>True when `map` is one of the off maps (map 0 is never off).</summary>
    internal static bool Off(int map) => map != 0 && Maps.Value.Contains(map);
}
