namespace AionDropTracker.Services;



// ── Boss-fight timeline records ─────────────────────────────────────────

internal sealed record BossTimelineSkill(
    string Name,
    double FirstCastSec,
    double? IntervalSec,
    long?  SkillCode = null);
