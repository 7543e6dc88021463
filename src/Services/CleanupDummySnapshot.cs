namespace AionDropTracker.Services;

/// <summary>
/// Freezes a training-dummy fight at the user's time cap (DummyCap): once the fight reaches the
/// cap, the meter keeps showing that moment, with the duration set to the cap and each DPS taken
/// over it. A cap of 0, a real boss, a cleared or a new fight show live data again.
/// </summary>
internal sealed class CleanupDummySnapshot
{
    private DpsState? _frozen;
    private int _capMinutes;

    internal bool IsFrozen => _frozen is not null;

    /// <summary>The frozen dummy fight, or null while live data shows.</summary>
    internal DpsState? FrozenState => _frozen;

    internal void Reset()
    {
        _frozen = null;
        _capMinutes = 0;
    }

    internal DpsState? Apply(DpsState? state, bool dummy, int capMinutes)
    {
        if (state is null || !dummy || capMinutes <= 0)
        {
            Reset();
            return state;
        }
        // The same fight under the same cap stays frozen even as its live totals grow.
        if (_frozen is not null && _frozen.FightId == state.FightId && _capMinutes == capMinutes) return _frozen;
        Reset();
        if (!DummyCap.Reached(dummy, capMinutes, state.DurationSec)) return state;
        double seconds = DummyCap.FrozenSeconds(capMinutes, state.DurationSec);
        _capMinutes = capMinutes;
        return _frozen = state with
        {
            DurationSec = seconds,
            Players = state.Players.Select(p => p with { Dps = p.Damage / seconds }).ToArray(),
        };
    }
}
