/*
 * Declares immutable records that group PvP player and damage arrays, and watched names alongside
 * per-player values.
 */
namespace AionDropTracker.Services;

internal sealed record DpsPvp(
    DpsPvpPlayer[] Players,
    DpsPvpDamage[] DamageDealt,
    DpsPvpDamage[] DamageTaken);

/// <summary>
/// Every field except Name is nullable, so it may be absent.
/// </summary>
internal sealed record DpsWatchPlayer(
    string Name,
    long? ActorId,
    string? ActorName,
    int? ClassId,
    long? CurrentHp,
    long? MaxHp,
    double? HpPct);

internal sealed record DpsWatch(
    string[] Names,
    DpsWatchPlayer[] Players);
