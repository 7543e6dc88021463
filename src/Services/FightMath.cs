/*
 * Small pure helpers for fight numbers: a contribution percentage, active time from hit
 * timestamps, DPS, pace against a record and a localized chat summary line.
 */
namespace AionDropTracker.Services;

internal static class FightMath
{
    /// <summary>
    /// When max HP is known and total damage is at most 125% of it, the share is measured against
    /// max HP; otherwise it is measured against total damage. For example, 500 against max HP 2,000
    /// gives 25.
    /// </summary>
    internal static double Contribution(double damage, double allDamage, long? maxHp) => Math.Clamp(maxHp.HasValue && maxHp > 0 && allDamage <= maxHp * 1.25 ? damage * 100.0 / maxHp.Value : allDamage > 0 ? damage * 100.0 / allDamage : 0, 0, 100);
    internal static double ActiveSeconds(IEnumerable<double> hitSeconds)
    {
        var x = hitSeconds.OrderBy(v => v).ToArray();
        if (x.Length < 2) return x.Length;
        var active = 0.0;
        // Each gap between sorted hits counts for at most 3 seconds, so hits at 0, 1 and 10 give 1
        // + 3 = 4 active seconds. Fewer than two hits give 0 or 1.
        for (var i = 1; i < x.Length; i++) active += Math.Clamp(x[i] - x[i - 1], 0, 3);
        return Math.Max(1, active);
    }
    /// <summary>
    /// Durations under 1 second count as 1.
    /// </summary>
    internal static double Dps(long damage, double durationSeconds) => damage / Math.Max(1, durationSeconds);
    /// <summary>
    /// A positive result means the current fight is ahead of the record.
    /// </summary>
    internal static double PaceDelta(double currentSeconds, double recordSeconds) => recordSeconds - currentSeconds;
    internal static string ChatLine(string boss, string duration, string name, long dps, double share, double crit) => Lang.L("chatResultLine", boss, duration, name, dps.ToString("N0", Lang.Culture), share.ToString("P1", Lang.Culture), crit.ToString("P0", Lang.Culture));
}
