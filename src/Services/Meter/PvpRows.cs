namespace AionDropTracker.Services.Meter;

/// <summary>One PvP session: its timings, outgoing (`Dealt`) and incoming (`Taken`) totals with
/// a DPS, kills, assists and deaths, the last killer, the peak combo, whether the fight is still
/// active, the opponents faced, whether the row is pinned, and whose character the totals
/// belong to.</summary>
internal sealed record PvpSessionRow(string Id, double StartedAt, double EndedAt, double DurationSec, long Dealt, long Taken, double Dps, int Kills, int Assists, int Deaths, string LastKiller, int Combo, bool Active, PvpOpponentRow[] Opponents,
    bool Pinned = false, string? Self = null);

/// <summary>The retained PvP sessions. <see cref="PvpOff"/> marks that PvP is off in the
/// current map.</summary>
internal sealed record PvpSessionList(PvpSessionRow[] Sessions, bool PvpOff = false);

/// <summary>One hour's takedowns: the hour's start plus its kills and assists.</summary>
internal readonly record struct PvpTakedowns(long Hour, int Kills, int Assists);
