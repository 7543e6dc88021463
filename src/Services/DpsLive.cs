namespace AionDropTracker.Services;

/// <summary>Per-target live snapshot. HpPct is nullable.</summary>
internal sealed record DpsLiveTarget(long Id, string Name, double? HpPct, bool IsBoss);

/// <summary>Per-skill live snapshot: last use time and use count.</summary>
internal sealed record DpsLiveCast(long Skill, string Name, string Icon, double LastMs, int Count);

/// <summary>One effect with its start, end and duration times.</summary>
internal sealed record DpsLiveEffect(
    long Skill,
    string Name,
    string Icon,
    long Actor,
    bool FromSelf,
    double StartMs,
    double EndMs,
    double DurationMs);
