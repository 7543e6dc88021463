namespace AionDropTracker.Services;

/// <summary>
/// Ordinary (non-boss) meter mode: after a boss fight has completed, the overlay follows the next
/// ordinary target the player hits, and shows only the player's own and confirmed party damage.
/// Packet damage, DPS and encounter timing are never changed.
/// </summary>
internal static class CleanupDpsMode
{
    /// <summary>A fight is completed once it stopped: the target died or the fight was closed.</summary>
    internal static bool Completed(DpsState state) =>
        !state.Active && (state.Target?.HpPct is <= 0 || state.StoppedAt is not null);

    /// <summary>
    /// The ordinary target to follow after a completed boss: one with own damage, hit at or after
    /// the boss stopped (the newest such hit wins). Null while the boss fight is live, or when only
    /// nearby players fought.
    /// </summary>
    internal static long? NextOrdinaryTarget(DpsState completedBoss, IEnumerable<DpsTargetRow> rows)
    {
        if (!Completed(completedBoss)) return null;
        double stoppedAt = completedBoss.StoppedAt
            ?? (completedBoss.StartedAt ?? 0) + completedBoss.DurationSec * 1000;
        return rows.Where(r => !r.IsBoss && r.Id != completedBoss.TargetId && r.OwnDamage is > 0
                && r.LastHitAt is { } hit && hit >= stoppedAt)
            .OrderByDescending(r => r.LastHitAt)
            .Select(r => (long?)r.Id).FirstOrDefault();
    }

    /// <summary>
    /// Boss states come back as the same instance. Otherwise only the player and confirmed party
    /// members stay; the total is their damage, each share is recomputed from it.
    /// </summary>
    internal static DpsState OrdinaryParticipants(DpsState state)
    {
        if (state.Target?.IsBoss == true) return state;
        var kept = state.Players.Where(p => p.IsSelf || p.InParty == true).ToArray();
        long total = kept.Sum(p => p.Damage);
        return state with
        {
            TotalDamage = total,
            Players = kept.Select(p => p with { Share = total > 0 ? (double)p.Damage / total : 0 }).ToArray(),
        };
    }
}

/// <summary>What the overlay shows, and the boss fight that just completed when ordinary mode moved
/// on to the next target (null otherwise).</summary>
internal sealed record DpsOverlaySample(DpsState DisplayState, DpsState? CompletedBoss);
