/*
 * Turns a session's fights into per-target best records and merges them with those saved in a JSON
 * file under local application data. Build keeps, per trimmed target name, the shortest kill time
 * and highest own DPS independently; Save merges that result with Load's in the same way and
 * writes the file atomically. Load and Save skip the file in smoke mode, and read or write
 * failures give an empty set or are ignored.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// KillSeconds is double.MaxValue when the target has a DPS best but no accepted kill.
/// </summary>
internal sealed record BossRecord(double KillSeconds, double OwnDps, double[]? HpSamples);

/// <summary>
/// Best kill time and own DPS per target, kept in bests.json.
/// </summary>
static class FightRecords
{
    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "bests.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static Dictionary<string, BossRecord> Build(IEnumerable<(DpsFight Fight, DpsState? State)> fights)
    {
        Dictionary<string, BossRecord> records = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (f, state) in fights)
        {
            // Fights without a state need only positive self DPS; with a state the full policy
            // applies, and length must be at least 10 seconds.
            if (!f.IsBoss || string.IsNullOrWhiteSpace(f.Target) || f.DurationSec < Math.Max(10, FightHistoryWindow.MinimumSeconds) ||
                (state is null ? f.SelfDps <= 0 : !FightRecordPolicy.Eligible(state, FightHistoryWindow.MinimumSeconds))) continue;
            var own = Math.Max(f.SelfDps, state?.Players.FirstOrDefault(p => p.IsSelf)?.Dps ?? 0);
            var name = f.Target.Trim();
            // An unfinished target (HP above 0.5%) or a dummy sets no kill time, so such a fight
            // can improve only DPS.
            var killSeconds = state?.Target?.HpPct is > .5 || FightRecordPolicy.Dummy(f.Target) ? double.MaxValue : f.DurationSec;
            // Time and DPS merge separately: a 90 s / 50k record and a 120 s / 60k fight give 90 s
            // / 60k.
            if (!records.TryGetValue(name, out var old) || killSeconds < old.KillSeconds || own > old.OwnDps)
                records[name] = new(Math.Min(old?.KillSeconds ?? double.MaxValue, killSeconds),
                    Math.Max(old?.OwnDps ?? 0, own), old?.HpSamples ?? []);
        }
        return records;
    }
    internal static Dictionary<string, BossRecord> Load()
    {
        if (App.Smoke) return [];
        App.RecordUserDataRead();
        try { return Trusted(JsonSerializer.Deserialize<Dictionary<string, BossRecord>>(File.ReadAllText(FilePath), Json) ?? []); }
        catch { return []; }
    }
    /// <summary>
    /// Kill times under RecordSeconds are reset to double.MaxValue; DPS is kept.
    /// </summary>
    internal static Dictionary<string, BossRecord> Trusted(Dictionary<string, BossRecord> saved) => saved.ToDictionary(
        r => r.Key, r => r.Value.KillSeconds < FightRecordPolicy.RecordSeconds ? r.Value with { KillSeconds = double.MaxValue } : r.Value);
    internal static void Save(IEnumerable<(DpsFight Fight, DpsState? State)> fights)
    {
        if (App.Smoke) return;
        var merged = Build(fights);
        // Saved entries fold in with min time, max DPS and this session's HpSamples; names absent
        // from this session stay as saved.
        foreach (var (name, old) in Load())
            merged[name] = merged.TryGetValue(name, out var current)
                ? new(Math.Min(old.KillSeconds, current.KillSeconds), Math.Max(old.OwnDps, current.OwnDps), current.HpSamples)
                : old;
        try { SessionStore.AtomicWrite(FilePath, JsonSerializer.Serialize(merged, Json), true); }
        catch { /* records never disturb combat analysis */ }
    }
    /// <summary>
    /// One day in seconds separates real kill times from the double.MaxValue marker.
    /// </summary>
    internal static bool HasKill(BossRecord record) => record.KillSeconds < 86400;
    /// <summary>
    /// Record 120 and current 100 give 20.
    /// </summary>
    internal static double PaceDelta(double currentSeconds, double recordSeconds) => recordSeconds - currentSeconds;
    internal static bool BetterOwnDps(double currentDps, double recordDps) => currentDps > recordDps;
}
