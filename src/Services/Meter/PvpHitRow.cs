/*
 * Declares two immutable records with value equality, one holding per-skill PvP totals and one
 * holding a single PvP hit.
 */
namespace AionDropTracker.Services.Meter;

internal sealed record PvpSkillRow(uint Skill, string Name, long Damage, long Hits, long Crits);

/// <summary>
/// Only the first four values are required; every later one defaults to false or zero.
/// </summary>
internal sealed record PvpHitRow(double At, bool Out, uint Skill, long Damage,
    bool Dot = false, bool Crit = false, bool Evaded = false,
    byte Flags = 0, byte Position = 0, int Hits = 0);
