using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

/// <summary>
/// Where hidden cubes are: the map a cube position lies on (for the map button and the minimap),
/// and the spots seen this session, so a cube at a known spot is marked as seen before or opened.
/// </summary>
internal sealed class CubePlaces
{
    /// <summary>A cube position on a map with a site page (world units).</summary>
    internal sealed record Point(string Slug, int MapId, int X, int Y)
    {
        internal string Key => $"{Slug}:{X}:{Y}";
        /// <summary>The map page on the site, opened when the app cannot show the map itself.</summary>
        internal string Url => MainWindow.SiteBase + "/maps/" + Slug + "/";
    }

    /// <summary>A spot seen this session, and whether we opened the cube there.</summary>
    internal sealed record Known(DateTime Seen, bool Opened);

    private readonly Dictionary<(bool Dark, int X, int Y), Known> _seen = [];

    /// <summary>The first map with a site page that contains the position, or null.</summary>
    internal static Point? Match(double x, double y) =>
        MapWorlds.All.FirstOrDefault(w => w.Slug is not null && w.Contains(x, y)) is { } world
            ? new Point(world.Slug, world.MapIds.FirstOrDefault(), (int)Math.Round(x), (int)Math.Round(y))
            : null;

    // Cubes respawn on the same spot; positions within a metre (100 units) are one spot.
    private static (bool, int, int) Spot(PacketDecoder.Cube cube) =>
        (cube.Dark, (int)Math.Round(cube.X / 100), (int)Math.Round(cube.Y / 100));

    internal Known? Find(PacketDecoder.Cube cube) => _seen.GetValueOrDefault(Spot(cube));

    /// <summary>Records a sighting; a cube we opened marks its spot as opened.</summary>
    internal void Remember(PacketDecoder.Cube cube)
    {
        var spot = Spot(cube);
        bool opened = cube.State == "opened" && cube.OpenedByUs || _seen.GetValueOrDefault(spot)?.Opened == true;
        _seen[spot] = new Known(cube.When, opened);
    }

    internal void Clear() => _seen.Clear();
}
