using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Timers;
namespace AionDropTracker.Services;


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
