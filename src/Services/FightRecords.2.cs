using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

// Per-boss personal records: the fastest completed kill (wall-clock seconds) and
// your highest DPS. Dictionary keyed by target name; built from completed fights
// (ignoring fights too short to judge).
internal sealed record BossRecord(
    double KillSeconds,
    double OwnDps,
    double[] HpSamples)
{
    public double KillSeconds { get; init; } = KillSeconds;
    public double OwnDps { get; init; } = OwnDps;
}

internal static class FightRecords
{
    // Tracks the minimum kill time and the maximum DPS per target.
    internal static Dictionary<string, BossRecord> Build(IEnumerable<(DpsFight fight, DpsState? state)> fights)
    {
        // Case-insensitive keys merge the same boss across differing capitalisation.
        var map = new Dictionary<string, BossRecord>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (f, st) in fights)
        {
            if (!f.IsBoss || string.IsNullOrWhiteSpace(f.Target)) continue;
            // Without live state, only the duration and a positive own DPS decide eligibility.
            bool eligible = st != null
                ? FightRecordPolicy.Eligible(st, FightHistoryWindow.MinimumSeconds)
                : f.DurationSec >= FightHistoryWindow.MinimumSeconds && f.SelfDps > 0; // history-only (AFK unknown)
            if (!eligible) continue;
            // Takes the higher of the stored fight DPS and the live self-player DPS; 0 when there
            // is no state or no self entry.
            double dps = System.Math.Max(f.SelfDps, st?.Players.FirstOrDefault(p => p.IsSelf)?.Dps ?? 0);
            string name = f.Target.Trim();
            // A target still mostly alive, or a dummy, sets no kill time.
            double killS = st?.Target?.HpPct is > 0.5 || FightRecordPolicy.Dummy(f.Target) ? double.MaxValue : f.DurationSec;
            // Rewrite when either stat improves; Min/Max keep the other stat from regressing, e.g.
            // prev (120 s, 900) plus this fight (150 s, 1000) gives (120 s, 1000).
            if (!map.TryGetValue(name, out var prev) || killS < prev.KillSeconds || dps > prev.OwnDps)
                map[name] = new BossRecord(
                    System.Math.Min(prev?.KillSeconds ?? double.MaxValue, killS),
                    System.Math.Max(prev?.OwnDps ?? 0, dps),
                    prev?.HpSamples ?? System.Array.Empty<double>());
        }
        return map;
    }

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "bests.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static Dictionary<string, BossRecord> Load()
    {
        if (App.Smoke) return new();
        App.RecordUserDataRead();
        try { return JsonSerializer.Deserialize<Dictionary<string, BossRecord>>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); } // silent: a fresh install has no file, records just start empty
    }

    internal static void Save(IEnumerable<(DpsFight fight, DpsState? state)> fights)
    {
        if (App.Smoke) return;
        // Integrate THIS session into what's on disk, so other sessions' records
        // aren't lost.
        var best = Build(fights);
        // Disk entries are merged stat by stat; names only on disk are kept unchanged.
        foreach (var (name, rec) in Load())
            if (best.TryGetValue(name, out var prev))
                best[name] = new BossRecord(
                    System.Math.Min(rec.KillSeconds, prev.KillSeconds),
                    System.Math.Max(rec.OwnDps, prev.OwnDps), prev.HpSamples);
            else
                best[name] = rec;
        // Atomic write: tmp then replace, so a crash/kill -9 mid-write can't
        // leave a truncated JSON that hydrates as {} and erases every record.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(best, Json));
            // File.Replace needs an existing destination, so the first save moves the temp file
            // instead.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
        catch { /* records are a convenience, never break the app */ }
    }

    // A kill time of a day or more means no real kill was recorded.
    internal static bool HasKill(BossRecord record)
    {
        // Build stores double.MaxValue as the "no kill" value, so any time of 86400 s or more
        // counts as none; 90 s is a kill, MaxValue is not.
        return record.KillSeconds < 86400d;
    }

    // Positive = beating the record (ahead). Negative = behind.
    internal static double PaceDelta(double currentSeconds, double recordSeconds) => recordSeconds - currentSeconds;

    internal static bool BetterOwnDps(double currentDps, double recordDps) => currentDps > recordDps;
}
