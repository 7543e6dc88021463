using AionDropTracker.Services;
using Cube = AionDropTracker.Services.Packets.PacketDecoder.Cube;

namespace AionDropTracker;

/// <summary>
/// Picks the hidden cube the finder and the overlay arrow follow. The chosen cube is kept while
/// it is still near or being opened, so the arrow doesn't jump between two cubes; otherwise the
/// near cube closest to the player (by the last arrow reading) wins, then the one seen most recently.
/// </summary>
internal sealed class CubeTarget
{
    uint _chosen;

    /// <summary>The entity id of the cube to follow, or 0 when none is near.</summary>
    public uint Select(IReadOnlyList<Cube> cubes, CubeMinimap.Reading? arrow, DateTime utcNow)
    {
        var live = cubes.Where(c => c.State is "near" or "opening").ToList();
        if (live.Any(c => c.Entity == _chosen)) return _chosen;
        var best = live
            .OrderBy(c => c.State == "near" ? 0 : 1)
            // The reading is in minimap coordinates (CubeMinimap.Z3 of the world position).
            .ThenBy(c => arrow is { } a ? Math.Pow(CubeMinimap.Z3(c.X) - a.X, 2) + Math.Pow(CubeMinimap.Z3(c.Y) - a.Y, 2) : 0)
            .ThenBy(c => utcNow - c.When.ToUniversalTime())
            .FirstOrDefault();
        return _chosen = best.Entity;
    }
}
