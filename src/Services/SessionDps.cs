/*
 * Accumulates non-boss fight rows into a session total of own damage and the time those fights
 * cover. Observe is called repeatedly with snapshots; each row becomes an interval in milliseconds
 * that ends at its last hit and reaches back by its duration, and is merged into a stored
 * engagement for the same id or added as a new one. A gap of more than 600 s after the latest end
 * seen starts a new pass and drops all stored engagements. OwnDamage, FightSeconds and Dps read
 * only the stored engagements, counting overlapping time once.
 */
namespace AionDropTracker.Services;

/// <summary>Session DPS = union of live engagement windows / personal damage.</summary>
internal sealed class SessionDps
{
    // A >10 min gap between engagements is a new pass.
    private const double NewPassAfterMs = 600_000; // 600 s
    /// <summary>
    /// Keyed by id plus first seen start, so one id can hold several separate engagements.
    /// </summary>
    private readonly Dictionary<(long Id, double Start), (double Start, double End, long Damage)> _engagements = new();
    /// <summary>
    /// Latest end seen across all calls; NaN until the first row, so no gap can be measured before
    /// then.
    /// </summary>
    private double _lastHitUpperAt = double.NaN;
    /// <summary>
    /// Rows starting before this belong to a discarded pass and are ignored.
    /// </summary>
    private double _passBoundary = double.NegativeInfinity;

    internal void Reset()
    {
        _engagements.Clear(); _lastHitUpperAt = double.NaN; _passBoundary = double.NegativeInfinity;
    }

    internal void Observe(IEnumerable<DpsTargetRow> rows)
    {
        (long Id, double Start, double End, long Damage)[] current = [.. rows.Where(row => !row.IsBoss && (row.OwnDamage is > 0 && row.LastHitAt is { } c && double.IsFinite(c) && double.IsFinite(row.DurationSec)))
            .Select(row => (row.Id, Start: row.LastHitAt!.Value - Math.Max(0, row.DurationSec) * 1000, End: row.LastHitAt!.Value, Damage: row.OwnDamage!.Value))
            .Where(row => double.IsFinite(row.Start) && row.Start >= _passBoundary)
            .OrderBy(row => row.Start)
            .ThenBy(row => row.End)];
        // Rows are sorted by start, so each gap is measured against the furthest end reached so
        // far, including earlier calls.
        double previous = _lastHitUpperAt;
        double newBoundary = _passBoundary;
        bool newPass = false;
        foreach ((long Id, double Start, double End, long Damage) row in current)
        {
            if (!double.IsNaN(previous) && row.Start - previous > NewPassAfterMs)
            {
                // The boundary sits 600 s after the last end, so older rows in this same batch
                // fall before it and are skipped below.
                newBoundary = previous + NewPassAfterMs;
                newPass = true;
            }
            if (double.IsNaN(previous) || row.End > previous) previous = row.End;
        }
        if (newPass)
        {
            _engagements.Clear();
            _passBoundary = newBoundary;
        }
        foreach ((long Id, double Start, double End, long Damage) row in current)
        {
            if (row.Start < _passBoundary) continue;
            (long Id, double Start)? match = null;
            foreach (((long Id, double Start) Key, (double Start, double End, long Damage) Value) in _engagements)
            {
                (long Id, double Start) eid = Key; (double Start, double End, long Damage) e = Value;
                // A row within 1 s of the engagement's end is the same fight refreshed; e.g.
                // 1500..11500 joins 0..10000.
                if (eid.Id == row.Id && row.Start <= e.End + 1_000) { match = eid; break; }
            }
            if (match is not { } key) { _engagements[(row.Id, row.Start)] = (row.Start, row.End, row.Damage); continue; }
            (double Start, double End, long Damage) existing = _engagements[key];
            // An earlier end means a stale snapshot, and an equal end with equal damage means
            // nothing changed.
            if (existing.End > row.End || (existing.Damage == row.Damage && existing.End == row.End)) continue;
            // Damage is a running total, so it is replaced, not added; the start keeps the
            // earliest value so a start that moves later does not shrink the fight.
            _engagements[key] = (Math.Min(existing.Start, row.Start), row.End, row.Damage);
        }
        _lastHitUpperAt = previous;
    }

    internal long OwnDamage => _engagements.Values.Sum(f => f.Damage);

    internal double FightSeconds
    {
        get
        {
            // Intervals in start order; only the part past the covered edge counts, e.g. 0..10000,
            // 5000..15000 and 75000..85000 give 25000 ms.
            double totalMs = 0, covered = double.MinValue;
            foreach ((double Start, double End, long _) in _engagements.Values.OrderBy(f => f.Start))
                if (End > covered) { totalMs += End - Math.Max(Start, covered); covered = End; }
            return totalMs / 1000;
        }
    }

    /// <summary>
    /// Null under one second, so a fight that has barely begun gives no figure.
    /// </summary>
    internal double? Dps => FightSeconds >= 1 ? OwnDamage / FightSeconds : null;

    // Covers the union of overlapping fights without bosses, an updated fight,
    // a new pass after a >10 min gap and a refreshed fight whose start moves.
    internal static void SelfTest()
    {
        SessionDps session = new();
        // The boss row is left out: 60000 damage over 25 s is 2400.
        session.Observe(new[] { Fight(1, 0, 10, 10000), Fight(2, 5000, 10, 20000), Fight(3, 75000, 10, 30000), Fight(9, 0, 100, 900000, true) });
        if (session.OwnDamage != 60000 || Math.Abs(session.FightSeconds - 25) > 0.01 || Math.Abs(session.Dps!.Value - 2400) > 0.1) throw new Exception($"Session DPS union failed: {session.OwnDamage} / {session.FightSeconds}");
        session.Observe(new[] { Fight(1, 0, 10, 10000), Fight(3, 75000, 12, 36000) });
        if (session.OwnDamage != 66000 || Math.Abs(session.FightSeconds - 27) > 0.01) throw new Exception("Session DPS update failed");
        // The last end was 87000, so a start at 747000 is a 660000 ms gap and opens a new pass.
        session.Observe(new[] { Fight(4, 747000, 5, 5000) });
        if (session.OwnDamage != 5000 || Math.Abs(session.FightSeconds - 5) > 0.01) throw new Exception("Session DPS new pass failed");
        SessionDps floatingSession = new();
        floatingSession.Observe(new[] { Fight(7, 0, 10, 10000) });
        floatingSession.Observe(new[] { Fight(7, 1500, 10, 11000) });
        if (floatingSession.OwnDamage != 11000 || Math.Abs(floatingSession.FightSeconds - 11.5) > 0.01) throw new Exception($"Session DPS floating start counted twice: {floatingSession.OwnDamage}");
        // 120000 is more than 1 s past 11500, so the same id starts a second engagement, adding
        // 4000.
        floatingSession.Observe(new[] { Fight(7, 120000, 5, 4000) });
        if (floatingSession.OwnDamage != 15000) throw new Exception("Session DPS reused id failed");
    }

    /// <summary>
    /// Start is in milliseconds and the last hit is placed at its end.
    /// </summary>
    internal static DpsTargetRow Fight(long id, double start, double seconds, long own, bool boss = false) =>
        new(Id: id, Target: null!, IsBoss: boss, Current: false, DurationSec: seconds, TotalDamage: own, OwnDamage: own, Active: null, LastHitAt: start + seconds * 1000);
}
