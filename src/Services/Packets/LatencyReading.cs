/*
 * Holds one latency sample with its time, source and the connection generation it belongs to.
 */
using System;

namespace AionDropTracker.Services.Packets;

internal readonly record struct LatencyReading(
    double? Milliseconds,
    DateTime? ObservedAtUtc,
    LatencySource Source,
    long ConnectionGeneration)
{
    /// <summary>
    /// Empty reading: no value or time, source Unavailable, generation kept.
    /// </summary>
    internal static LatencyReading None(long generation) =>
        new(null, null, LatencySource.Unavailable, generation);
}
