using System;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// One decoded heal event: when it happened, who was healed, who cast it, the skill used and the
/// healed amount.
/// </summary>
internal readonly record struct HealHit(
    DateTime At,
    uint Target,
    uint Actor,
    uint Skill,
    long Amount);
