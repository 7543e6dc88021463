/*
 * Loads map world descriptions from an embedded JSON resource, indexes them by map id and key, and
 * converts world coordinates to texture pixels and tile grids per zoom level. Each world covers
 * Cols by Rows cells of Unit world units, starting at (Sx, Sy). Each cell is Tex pixels at zoom
 * MaxZ, and each lower zoom halves that. SelfTest checks the loaded data against known Altgard,
 * Sanctum and Reshanta values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed record MapWorld(string Key, string Folder, int[] MapIds, string Ru, string En,
    string Group, double Sx, double Sy, int Cols, int Rows, double Unit, int Tex, int MaxZ, string Slug)
{
    internal string Name => Lang.Language == "en" ? En : Ru;

    // Texture pixels per world unit at the deepest zoom level.
    internal double Native => Tex / Unit;
    internal double WidthUnits => Cols * Unit;
    internal double HeightUnits => Rows * Unit;
    internal double CenterX => Sx + WidthUnits / 2;
    internal double CenterY => Sy + HeightUnits / 2;

    /// <summary>
    /// Bounds are inclusive, and margin widens the box equally on every side.
    /// </summary>
    internal bool Contains(double x, double y, double margin = 0)
        => x >= Sx - margin && y >= Sy - margin
           && x <= Sx + WidthUnits + margin && y <= Sy + HeightUnits + margin;

    /// <summary>
    /// Each zoom step below MaxZ halves the scale, so z = MaxZ - 3 gives Native / 8.
    /// </summary>
    internal double PixelsAt(int z) => Native / Math.Pow(2, MaxZ - z);
    /// <summary>
    /// The full texture width is Cols * Tex pixels; it is scaled to zoom z and split into 512-pixel
    /// tiles, rounding up so a partial tile counts.
    /// </summary>
    internal int TilesAcross(int z) => (int)Math.Ceiling(Cols * Tex / Math.Pow(2, MaxZ - z) / 512);
    internal int TilesDown(int z) => (int)Math.Ceiling(Rows * Tex / Math.Pow(2, MaxZ - z) / 512);
}

internal static class MapWorlds
{
    /// <summary>
    /// Field initializers run in textual order, so All is filled before ById reads it.
    /// </summary>
    internal static readonly IReadOnlyList<MapWorld> All = Load();
    /// <summary>
    /// GroupBy keeps duplicate map ids from throwing in ToDictionary; the first world in All that
    /// lists an id wins.
    /// </summary>
    private static readonly Dictionary<int, MapWorld> ById = All
        .SelectMany(w => w.MapIds.Select(id => (id, w)))
        .GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().w);

    internal static MapWorld? ByMapId(int id) => ById.GetValueOrDefault(id);
    internal static MapWorld? ByKey(string key) => All.FirstOrDefault(w => w.Key == key);

    // Display order of the map groups.
    internal static readonly string[] GroupOrder = ["elyos", "asmodians", "abyss", "dungeon", "pvp", "other"];

    // Self-check: Altgard transform and tile counts.
    internal static void SelfTest()
    {
        var a = ByMapId(1110) ?? throw new Exception("Map worlds: Altgard missing");
        // (129243, -102847) → texture (10787, 6127)
        var tx = (129243d - a.Sx) * a.Native;
        var ty = (-102847d - a.Sy) * a.Native;
        if (Math.Abs(tx - 10787) > 1 || Math.Abs(ty - 6127) > 1 || a.TilesAcross(3) != 32 || a.TilesAcross(0) != 4)
            throw new Exception("Map worlds transform failed");
        var sanc = ByMapId(1100);
        if (sanc == null || sanc.Cols != 5 || sanc.TilesAcross(0) != 3)
            throw new Exception("Map worlds transform failed");
        if (ByMapId(22)?.Folder != "Abyss_Reshanta_C") throw new Exception("Map worlds transform failed");
    }

    private static List<MapWorld> Load()
    {
        var list = new List<MapWorld>();
        using var s = typeof(MapWorlds).Assembly.GetManifestResourceStream("AionDropTracker.map_worlds.json");
        // A missing resource yields no worlds, so every lookup returns null and SelfTest throws.
        if (s is null) return list;
        var rows = JsonSerializer.Deserialize<List<Row>>(s) ?? [];
        // Rows with a non-positive unit, tex, cols or rows are dropped, which keeps Native free of
        // division by zero. Null mapIds become empty and a null group becomes "other".
        return rows.Where(r => r.unit > 0 && r.tex > 0 && r.cols > 0 && r.rows > 0)
            .Select(r => new MapWorld(r.key, r.folder, r.mapIds ?? [], r.name_ru, r.name_en,
                r.group ?? "other", r.sx, r.sy, r.cols, r.rows, r.unit, r.tex, r.maxZ, r.slug)).ToList();
    }
    private sealed record Row(string key, string folder, int[] mapIds, string name_ru, string name_en,
        string group, double sx, double sy, int cols, int rows, double unit, int tex, int maxZ, string slug);
}
