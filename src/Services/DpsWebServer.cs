using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AionDropTracker.Services;

/// <summary>
/// Health snapshot: version, capture mode, status message, game presence, ping and the
/// optional self state.
/// </summary>
internal sealed record DpsHealth(string Version, string Capture, string Message, bool Game, double? PingMs,
                                 DpsSelf? Self = null);

/// <summary>Target snapshot: name, NPC id, boss/elite/named flags and HP.</summary>
internal sealed record DpsTarget(string Name, long? NpcId, bool IsBoss, double? HpPct, long? MaxHp = null,
                                 bool IsElite = false, bool IsNamed = false, long? Hp = null);
