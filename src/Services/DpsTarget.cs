namespace AionDropTracker.Services;


// Current focused target from the DPS meter.
sealed record DpsTarget(
    string  Name,
    long?   NpcId,
    bool    IsBoss,
    double? HpPct,
    long?   MaxHp       = null,
    bool    IsElite     = false,
    bool    IsNamed     = false,
    long?   Hp          = null,
    int?    Stage       = null
);
