namespace AionDropTracker.Services;

/// <summary>Live combat snapshot: own effects, recent casts and the current target at <c>Now</c>.</summary>
internal sealed record DpsLive(
    double Now,
    long? SelfId,
    DpsLiveEffect[] Buffs,
    DpsLiveEffect[] Debuffs,
    DpsLiveCast[] Casts,
    DpsLiveTarget Target);

/// <summary>Timeline of a fight: per-second damage, casts and buff intervals.</summary>
internal sealed record DpsTimeline(
    double DurationMs,
    DpsSecond[] DamagePerSecond,
    DpsCast[] Casts,
    DpsBuffInterval[] Buffs);

/// <summary>One second of the timeline: player and group damage at an offset into the fight.</summary>
internal sealed record DpsSecond(double OffsetMs, long PlayerDamage, long GroupDamage);
