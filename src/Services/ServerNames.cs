/*
 * Maps server ids to localized names from an embedded JSON resource and derives a region from the
 * id's hundreds digit.
 */
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

internal static class ServerNames
{
    static Dictionary<int, (string Ru, string En)> Load()
    {
        using var s = typeof(ServerNames).Assembly
            .GetManifestResourceStream("AionDropTracker.server_names.json");
        // Without the resource the map is empty and Name returns null for every id.
        if (s is null) return [];
        return (JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(s) ?? [])
            .ToDictionary(x => int.Parse(x.Key), x => (x.Value["ru"], x.Value["en"]));
    }

    static readonly Dictionary<int, (string Ru, string En)> Names = Load();

    internal static string? Name(int id) =>
        Names.TryGetValue(id, out var name) ? (Lang.Language == "en" ? name.En : name.Ru) : null;

    /// <summary>
    /// The hundreds digit picks the region: 1301 gives 13 % 10 = 3, so "eu".
    /// </summary>
    internal static string? RegionCode(int id) => (id / 100 % 10) switch
    {
        1 => "nae",
        2 => "naw",
        3 => "eu",
        4 => "la",
        5 => "as",
        _ => null,
    };

    internal static string? Region(int id) =>
        RegionCode(id) is { } code ? Lang.L("srvRegion_" + code) : null;
}
