/*
 * Holds one immutable row of damage figures for a tracked target.
 */
namespace AionDropTracker.Services;

/// <summary>
/// Active and LastHitAt default to null when omitted; OwnDamage must be passed, even as null.
/// </summary>
internal sealed record DpsTargetRow(
    long Id,
    DpsTarget Target,
    bool IsBoss,
    bool Current,
    double DurationSec,
    long TotalDamage,
    long? OwnDamage,
    bool? Active = null,
    double? LastHitAt = null);
