/*
 * Declares a positional record holding one fight's damage-tracking snapshot: timing, target, total
 * damage and per-player entries.
 */
namespace AionDropTracker.Services;


/// <summary>
/// Record equality compares Players by array reference, not contents; the last four parameters are
/// optional.
/// </summary>
internal sealed record DpsState(
    string? FightId,
    bool Active,
    double? StartedAt,
    double DurationSec,
    DpsTarget? Target,
    long TotalDamage,
    DpsPlayer[] Players,
    long? TargetId = null,
    bool Pinned = false,
    DpsBossRef? Boss = null,
    double? StoppedAt = null);
