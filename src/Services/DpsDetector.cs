namespace AionDropTracker.Services;

/// <summary>
/// Value equality covers every field.
/// </summary>
internal sealed record DpsPlayer(
    long Id,
    string Name,
    int? ClassId,
    string ClassName,
    bool IsSelf,
    bool IsSummonOwner,
    long Damage,
    double Dps,
    double Share,
    long Hits,
    double? CritRate,
    long MaxHit,
    string? ClassIcon = null,
    long? Cp = null,
    long Deaths = 0,
    long HealTotal = 0,
    double Hps = 0,
    double? BackRate = null,
    bool? InParty = null);

/// <summary>
/// Record equality compares Players by array reference, so states with identical rows differ unless
/// they share one array.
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
