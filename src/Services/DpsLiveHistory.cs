namespace AionDropTracker.Services;

/// <summary>Live combat snapshot: own effects, recent casts and the current target at <c>Now</c>; Side is where
/// the last own hit landed (1 front, 2 back, 0 none), reported at SideMs.</summary>
internal sealed record DpsLive(
    double Now,
    long? SelfId,
    DpsLiveEffect[] Buffs,
    DpsLiveEffect[] Debuffs,
    DpsLiveCast[] Casts,
    DpsLiveTarget? Target,
    byte Side = 0,
    double SideMs = 0);

/// <summary>Timeline of a fight: per-second damage, casts and buff intervals.</summary>
internal sealed record DpsTimeline(
    double DurationMs,
    DpsSecond[] DamagePerSecond,
    DpsCast[] Casts,
    DpsBuffInterval[] Buffs);

/// <summary>One second of the timeline: player and group damage at an offset into the fight.</summary>
internal sealed record DpsSecond(double OffsetMs, long PlayerDamage, long GroupDamage);
