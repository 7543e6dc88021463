using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Timers;
namespace AionDropTracker.Services;

/// <summary>
/// One player's row in the damage meter. Callers may pass these fields by position, so keep this
/// order and add new fields at the end with defaults, because C# requires optional parameters after
/// required ones.
/// </summary>
internal sealed record DpsPlayerDetail(
    long Id,
    string Name,
    int? ClassId,
    string ClassName,
    bool IsSelf,
    long Damage,
    double Dps,
    double? FightSec,
    long Hits,
    double? CritRate, double? BackRate, double? FrontRate,
    double? DoubleRate, double? PerfectRate, double? ParryRate, double? MultiRate,
    // Optional extras. All optional → older relay builds that don't carry
    // them leave them at their defaults.
    double? Cp = null,
    long Deaths = 0,
    long HealTotal = 0,
    double Hps = 0.0,
    double? EvadeRate = null,
    long? BlockCount = null);

/// <summary>One buff/debuff a player currently has up.</summary>
internal sealed record DpsBuff(
    long Id,
    string Name,
    string Icon,
    double Uptime,
    string Source,
    double? DurationSec = null);

/// <summary>Buffs/debuffs split by whose they are.</summary>
internal sealed record DpsBuffs(DpsBuff[] Player, DpsBuff[] Boss);
