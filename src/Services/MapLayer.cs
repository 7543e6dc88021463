using System.Windows;

namespace AionDropTracker.Services;

/// <summary>A point on the map in game pixels, with its origin at the map's top-left (y going down).</summary>
internal sealed record MapPoint(double X, double Y, string? Title = null);

/// <summary>The dataset's pin markers, one layer per icon; <see cref="Items"/> are the drop-list item ids, set for the named items so the Drops map can light up only what drops from the current bin's creatures.</summary>
internal sealed record MapLayer(string Id, string Group, string Name, string Icon, MapPoint[] Points, int[] Items)
{
    private static readonly Lazy<GatheringCatalog> Gathering = new(() => new GatheringCatalog());

    /// <summary>The gathering kind (<see cref="GatheringCatalog.Kind.Key"/>) of a "res-" layer, matched by its Russian or
    /// English name ignoring case as the map page matches it; 0 for any other layer.</summary>
    internal int Key => Id.StartsWith("res-", StringComparison.Ordinal)
        ? Gathering.Value.All.FirstOrDefault(k => string.Equals(k.Ru, Name, StringComparison.OrdinalIgnoreCase) || string.Equals(k.En, Name, StringComparison.OrdinalIgnoreCase))?.Key ?? 0
        : 0;
}

/// <summary>An area outline with a label, from the place search's list. <see cref="Outline"/> is in the same game pixels as <see cref="MapPoint"/>.</summary>
internal sealed record MapArea(string Name, string Type, double X, double Y, string Desc, Point[] Outline);

/// <summary>An NPC spawn location, one pin per spawn. <see cref="Spawns"/> is in the same game pixels as <see cref="MapPoint"/> and <c>null</c> when no spawn positions are known.</summary>
internal sealed record MapNpc(int Id, string Name, int Level, MapPoint[]? Spawns);
