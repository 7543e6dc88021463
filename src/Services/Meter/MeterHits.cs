namespace AionDropTracker.Services.Meter;

/// <summary>
/// One damage event; Flags defaults to 0, so callers may omit it.
/// </summary>
internal readonly record struct CombatHit(
    DateTime At,
    uint Target,
    uint Actor,
    uint Skill,
    uint Effect,
    long Damage,
    bool Periodic,
    bool Critical,
    bool Perfect,
    bool Hard,
    int Hits,
    byte Position,
    byte Flags = 0);

// Buff / debuff application or removal. Carries raw identity values only.
internal readonly record struct BuffHit(
    DateTime At,
    uint Target,
    uint Uid,
    uint Buff,
    uint Caster,
    int DurationMs,
    bool End);
