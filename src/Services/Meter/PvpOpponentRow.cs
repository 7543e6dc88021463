namespace AionDropTracker.Services.Meter;

// PvP meter row for ONE opposing player vs the local hero: outgoing damage dealt to them,
// damage taken from them, and live HP (null until seen).
internal sealed record PvpOpponentRow(long Id, string Name, string ClassName, long Dealt, long Taken,
    double Dps, double TakenDps, double Seconds, long? Hp, long? MaxHp, long Burst, double? BurstShare,
    bool Dead,
    int Kills, int Assists, int Deaths,
    // Per-direction hit counts and crit counts.
    long DealtHits, long DealtCrits, long TakenHits, long TakenCrits,
    // Per-direction abilities.
    PvpSkillRow[]? DealtSkills, PvpSkillRow[]? TakenSkills,
    double LastHitAt = 0, double? DefeatedAt = null,
    // Most recent individual hits.
    PvpHitRow[]? Recent = null,
    int HourKills = 0, int HourAssists = 0, double LastDealtAt = 0);
