/*
 * Builds a cube distance and height reading from the player's network position alone, without a
 * camera bearing. The fix must belong to the same character on the same known server and must be
 * fresh. All cube coordinates must be finite and bounded; otherwise the method returns null.
 */
namespace AionDropTracker.Services;

/// <summary>Network player coordinates are the approved game position source for the cube.</summary>
internal static class CubeNetworkPosition
{
    internal static CubeMinimap.Reading? TryReading(CubeNativePosition.NetworkFix? fix,
        CubeNativePosition.Identity? identity, double cubeX, double cubeY,
        double? cubeZ, DateTimeOffset now)
    {
        // In the self-test, a fix exactly 3 s old passes, while one 3.001 s old or dated in the
        // future yields null.
        if (!CubeNativeProof.SameKnownServer(fix?.Character, identity)
            || !CubeNativePosition.FreshFix(fix, now) || !Valid(cubeX) || !Valid(cubeY)
            || cubeZ is { } exactZ && !Valid(exactZ)) { return null; }
        // Bot distance/height use the same X/Y/Z3 and /100 convention as the minimap overlay,
        // otherwise network-only mode can drift apart from the reactor tracker by 33%.
        double dx = cubeX - fix!.X, dy = cubeY - fix.Y;
        // Lifted nullable arithmetic means a missing cube Z gives a null height and a 2D distance.
        // The sign is kept, so a cube 300 units below the player reads -3 m.
        double? metres = (cubeZ - fix.Z) / 100;
        // Multiplying metres squared by 10000 restores the squared raw vertical gap, so the result
        // is the 3D raw distance divided by 100. Heading is NaN and the last flag is false because
        // no direction is known.
        return new CubeMinimap.Reading(CubeMinimap.Z3(fix.X), CubeMinimap.Z3(fix.Y), double.NaN, 0,
            Math.Sqrt(dx * dx + dy * dy + ((metres is { } m ? m * m : 0) * 10000)) / 100, metres, false);
    }

    /// <summary>
    /// Rejects NaN, infinities and any magnitude of 2,000,000 or more.
    /// </summary>
    private static bool Valid(double value) => double.IsFinite(value) && Math.Abs(value) < 2_000_000;

    internal static void SelfTest()
    {
        var identity = new CubeNativePosition.Identity(71, "Player", 1510);
        var now = DateTimeOffset.UtcNow;
        var fix = new CubeNativePosition.NetworkFix(100, 200, 300, now, identity);
        // Distance: sqrt(300² + 400² + 1200²) / 100 = 13 m. Height: (1500 - 300) / 100 = 12 m.
        var reading = TryReading(fix, identity, 400, 600, 1500, now);
        if (reading is not { HasDirection: false, Metres: 13, HeightMetres: 12 } || !double.IsNaN(reading.Value.Heading))
        { throw new Exception("Network fallback did not preserve distance/height without inventing camera direction"); }
        var low = TryReading(fix, identity, 100, 200, 0, now);
        if (low?.HeightMetres != -3) { throw new Exception("Network fallback allowed terrain height to collapse to zero"); }
        if (TryReading(fix, identity, 400, 600, null, now)?.HeightMetres != null
            || TryReading(fix, identity, 100, 200, 300, now.AddSeconds(3)) == null
            || TryReading(fix, identity, 100, 200, 300, now.AddSeconds(3.001)) != null
            || TryReading(fix, identity, 100, 200, 300, now.AddTicks(-1)) != null
            || TryReading(fix, identity with { OwnId = 72 }, 100, 200, 300, now) != null
            || TryReading(fix, identity with { Name = "other" }, 100, 200, 300, now) != null
            || TryReading(fix, identity with { Server = 1511 }, 100, 200, 300, now) != null
            || TryReading(fix, identity with { Server = 0 }, 100, 200, 300, now) != null
            || TryReading(fix with { Character = identity with { Server = 0 } }, identity, 100, 200, 300, now) != null
            || TryReading(fix with { X = double.NaN }, identity, 100, 200, 300, now) != null
            || TryReading(fix, identity, double.PositiveInfinity, 200, 300, now) != null
            || TryReading(null, identity, 100, 200, 300, now) != null)
        { throw new Exception("Network fallback accepted stale/future/unrelated/invalid coordinates"); }
        Console.WriteLine("Network cube fallback PASSED: 3D distance, signed height, no bearing, original timestamp and character/server identity");
    }
}
