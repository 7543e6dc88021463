/*
 * Accumulates combat statistics for a subject, records defensive outcomes with damage split by
 * source, and tracks buff lifetimes. HitStats.Add folds one hit into the counters, and Merge
 * recursively sums another instance into this one, including its per-skill tables.
 */
namespace AionDropTracker.Services.Meter;

internal sealed class HitStats
{
    /// <summary>
    /// Min starts at long.MaxValue so the first damaging hit sets it, and it stays there if none
    /// arrives.
    /// </summary>
    internal long Damage, Hits, Ticks, Crits, Perfects, Hards, Multi, Backs, Fronts, Max, Min = long.MaxValue, Parries, Blocks, Attempts, Evaded;
    internal readonly Dictionary<uint, HitStats> Skills = [];
    /// Merges a subject's own skill tables into an aggregated subject.
    internal void Merge(HitStats o)
    {
        Damage += o.Damage; Hits += o.Hits; Ticks += o.Ticks; Attempts += o.Attempts; Evaded += o.Evaded;
        Crits += o.Crits; Perfects += o.Perfects; Hards += o.Hards; Parries += o.Parries; Blocks += o.Blocks;
        Multi += o.Multi; Backs += o.Backs; Fronts += o.Fronts; Max = Math.Max(Max, o.Max); Min = Math.Min(Min, o.Min);
        foreach ((uint k, HitStats v) in o.Skills)
        {
            // A missing skill entry is created empty so the recursive merge has a target.
            if (!Skills.TryGetValue(k, out HitStats? s)) Skills[k] = s = new();
            s.Merge(v);
        }
    }
    internal void Add(in CombatHit hit)
    {
        // A zero-damage hit counts only as an attempt, plus an evasion when flagged, and never as
        // a hit.
        if (hit.Damage == 0) { Attempts++; if (hit.Evaded) Evaded++; return; }
        // Periodic ticks add damage but skip the hit, crit and Max/Min counters.
        Damage += hit.Damage; if (hit.Periodic) { Ticks++; return; }
        Hits++; if (hit.Critical) Crits++; if (hit.Perfect) Perfects++; if (hit.Hard) Hards++;
        // Flag bit 2 marks a parry and bit 1 a block, and both can count on one hit.
        if ((hit.Flags & 2) != 0) Parries++; if ((hit.Flags & 1) != 0) Blocks++;
        if (hit.Hits > 1) Multi++; if (hit.Position == 1) Backs++; if (hit.Position == 2) Fronts++;
        Max = Math.Max(Max, hit.Damage); Min = Math.Min(Min, hit.Damage);
    }
}

internal sealed class Defence
{
    internal long Hits, Damage, Blocks, FullBlocks, Parries, Evades;
    internal readonly Dictionary<uint, (long Damage, long Hits)> Sources = [];
}

/// One buff's lifetime as this player saw it.
internal sealed class BuffSpan(uint target, uint buff, uint caster, DateTime start, DateTime end)
{
    internal uint Target { get; } = target;
    internal uint Buff { get; } = buff;
    internal uint Caster { get; } = caster;
    internal DateTime Start { get; } = start;
    internal DateTime End { get; set; } = end;
    /// <summary>
    /// An end of DateTime.MaxValue marks a span that never closes.
    /// </summary>
    internal bool Permanent => End == DateTime.MaxValue;
}
