/*
 * Builds an immutable item record from one JSON object by short keys, turning missing or null
 * fields into empty text, an empty stats array or level zero.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>Parsed Codex item, read from a single JSON object.</summary>
public sealed record ItemData(string Name, string Grade, string GradeName,
    string Icon, string Category, int Level, string[] Stats, string Source)
{
    public static ItemData Parse(string json)
    {
        using var d = JsonDocument.Parse(json);
        var r = d.RootElement;
        // ToString gives raw JSON text for non-string values, so "lv" parses whether stored as 12
        // or "12"; 12.5 yields 0.
        string Get(string k) => r.TryGetProperty(k, out var e) && e.ValueKind != JsonValueKind.Null ? (e.ToString() ?? "") : "";
        var stats = r.TryGetProperty("stats", out var se) && se.ValueKind == JsonValueKind.Array
            ? se.EnumerateArray().Select(x => x.ToString()!).ToArray() : Array.Empty<string>();
        return new ItemData(Get("n"), Get("g"), Get("gn"), Get("ic"), Get("cat"),
            int.TryParse(Get("lv"), out int lv) ? lv : 0, stats, Get("source"));
    }
}
