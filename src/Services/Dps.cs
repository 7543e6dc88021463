/*
 * Two immutable records carry damage-meter data: per-player combat totals and rates, and a party
 * snapshot held as raw JSON with an optional update time.
 */
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// Parameters from ClassIcon onward have defaults, so callers may omit them; nullable ones can stay
/// null when unknown.
/// </summary>
internal sealed record DpsPlayer(
    long  Id,
    string Name,
    int? ClassId,
    string ClassName,
    bool  IsSelf,
    bool  IsSummonOwner,
    long   Damage,
    double Dps,
    double Share,
    long   Hits,
    double? CritRate,
    long   MaxHit,
    string? ClassIcon = null,
    long?   Cp = null,
    long    Deaths = 0,
    long    HealTotal = 0,
    double  Hps = 0,
    double? BackRate    = null,
    bool?   InParty    = null,
    long?   Taken      = null,
    double? HpPct      = null,
    int?    Takedowns  = null,
    bool    IsDead = false,
    long?   ContributionDamage = null);

/// <summary>
/// Members stays unparsed JSON; a JsonElement taken from a JsonDocument must be cloned or its
/// document kept undisposed.
/// </summary>
internal sealed record DpsParty(
    JsonElement   Members,
    double?       UpdatedAt);
