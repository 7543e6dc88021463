/*
 * Records one damage or heal event with its amount and time, plus optional source, skill and HP
 * values.
 */
namespace AionDropTracker.Services;

internal sealed record DeathHit(
    string? Source, string? Skill, long Amount, double? HpBefore, double? HpAfter, double At,
    string? Icon = null, long? SkillCode = null, bool Critical = false, bool IsHeal = false);
