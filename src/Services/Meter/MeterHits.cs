namespace AionDropTracker.Services.Meter;

/// <summary>
/// One damage event; Hits, Position, Flags, Reflected and Evaded have defaults, so callers may omit them.
/// Reflected marks damage returned to the attacker, Evaded a miss (result 1) with no damage.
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
    int Hits = 1,
    byte Position = 0,
    byte Flags = 0,
    bool Reflected = false,
    bool Evaded = false);

// Buff / debuff application or removal. Carries raw identity values only.
internal readonly record struct BuffHit(
    DateTime At,
    uint Target,
    uint Uid,
    uint Buff,
    uint Caster,
    int DurationMs,
    bool End = false);
