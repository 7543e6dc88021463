/*
 * Two immutable records hold DPS history: statistics for each skill and a summary of each fight.
 * They carry data only, and their optional trailing fields default to null so that callers can
 * leave them out.
 */
namespace AionDropTracker.Services;

/// <summary>
/// DPS history DTOs: per-skill statistics and per-fight summaries.
/// </summary>
internal sealed record DpsSkill(
    long SkillId,
    string Name,
    long Damage,
    long Hits,
    double? CritRate,
    long MaxHit,
    double Share,
    string? Icon = null,
    int[]? Spec  = null,
    double? PerfectRate = null,
    double? DoubleRate  = null,
    double? FrontRate   = null,
    double? BackRate    = null,
    double? ParryRate   = null,
    double? MultiRate   = null,
    long? MultiDamage   = null,
    long? MinHit        = null,
    double? AvgHit      = null);

/// <summary>
/// Summary of one fight. Target is nullable but must still be passed, while Zone may be omitted and
/// then stays null.
/// </summary>
internal sealed record DpsFight(
    string  FightId,
    double  StartedAt,
    double  DurationSec,
    string? Target,
    bool    IsBoss,
    long    TotalDamage,
    double  SelfDps,
    double  SelfShare,
    string? Zone = null);
