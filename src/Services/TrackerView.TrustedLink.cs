/*
 * Formats a countdown or elapsed-time clock for tracked field bosses, and checks it with a
 * built-in self-test. Both Read overloads take the FieldBosses.Timers lock while reading the boss
 * list and timers. They then pass the chosen name and spawn time to FromTime, which builds the
 * Clock record. Toggle edits the caller's tracked id list in place. SelfTest exercises formatting,
 * settings migration, selection and the toggle against the shared timer table, then restores the
 * entries it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AionDropTracker.Services;

namespace AionDropTracker.Services;

/// <summary>Picks the soonest tracked field boss under the timer lock: upcoming spawns first, then spawned ones, then bosses without a timer.<para/>Spawned entries show the time since their spawn; upcoming ones show the time left.</summary>
internal static class TrackedFieldBossClock
{
    /// <summary>
    /// Returns true when the id was added and false when it was removed, so the result tells
    /// whether the boss is now tracked.
    /// </summary>
    internal static bool Toggle(List<int> tracked, int clicked)
    {
        if (tracked.Contains(clicked)) { tracked.Remove(clicked); return false; }
        tracked.Add(clicked); return true;
    }
    internal static Clock Read(IEnumerable<int> bossIds, DateTimeOffset now)
    {
        // A null sequence counts as empty, and duplicate ids collapse in the set, so each boss is
        // considered once.
        var ids = new HashSet<int>(bossIds ?? Array.Empty<int>()); if (ids.Count == 0) return FromTime(null, null, now);
        lock (FieldBosses.Timers)
        {
            // Ids with no entry in FieldBosses.All drop out here. Within a group the timer closest
            // to now wins, so timers at +2 and +10 minutes pick the +2 one, and equal distances
            // fall back to the lower id.
            var rows = FieldBosses.All.Where(b => ids.Contains(b.Id)).Select(b => (Boss: b, At: FieldBosses.Timers.GetValueOrDefault(b.Id)?.At))
                .OrderBy(x => x.At == null ? 2 : (x.At <= now ? 1 : 0)).ThenBy(x => x.At == null ? double.MaxValue : Math.Abs((x.At.Value - now).TotalSeconds)).ThenBy(x => x.Boss.Id).ToList();
            if (rows.Count == 0) return FromTime(null, null, now);
            // WaitingCount is the number of other matching tracked bosses, so two tracked bosses
            // yield 1.
            var soon = rows[0]; return FromTime(soon.Boss.Name, soon.At, now, soon.Boss.Id, rows.Count - 1);
        }
    }
    /// <summary>
    /// An unknown or null id gives the placeholder clock with no name, while a known boss without a
    /// timer keeps its name and id.
    /// </summary>
    internal static Clock Read(int? bossId, DateTimeOffset now)
    {
        if (!bossId.HasValue) return FromTime(null, null, now);
        lock (FieldBosses.Timers)
        {
            var boss = FieldBosses.All.FirstOrDefault(b => b.Id == bossId.Value); if (boss == null) return FromTime(null, null, now);
            return FromTime(boss.Name, FieldBosses.Timers.GetValueOrDefault(boss.Id)?.At, now, boss.Id);
        }
    }
    private static Clock FromTime(string? bossName, DateTimeOffset? at, DateTimeOffset now, int? bossId = null, int waiting = 0)
    {
        // With no timer the clock shows the placeholder text and is not alive, but the name and id
        // are kept.
        if (at == null) return new("—:—", false, bossName, bossId, waiting);
        // A spawn time exactly equal to now counts as spawned and shows 00:00.
        bool alive = at.Value <= now; var delta = alive ? now - at.Value : at.Value - now;
        // Hours appear only from one hour up and are not split into days: 3661 seconds gives
        // 1:01:01, and 75 seconds gives 01:15.
        return new(delta.TotalHours >= 1 ? $"{(int)delta.TotalHours}:{delta.Minutes:00}:{delta.Seconds:00}" : $"{delta.Minutes:00}:{delta.Seconds:00}", alive, bossName, bossId, waiting);
    }
    internal static void SelfTest()
    {
        var now = new DateTimeOffset(2026, 10, 13, 12, 0, 0, TimeSpan.Zero);
        if (FromTime("Future", now.AddSeconds(3661), now) != new Clock("1:01:01", false, "Future")) throw new InvalidOperationException("Tracked field boss clock format/state differs");
        if (FromTime("Alive", now.AddSeconds(-75), now) != new Clock("01:15", true, "Alive")) throw new InvalidOperationException("Tracked field boss clock format/state differs");
        if (FromTime("Spawn", now, now) != new Clock("00:00", true, "Spawn")) throw new InvalidOperationException("Tracked field boss clock format/state differs");
        if (FromTime(null, null, now) != new Clock("—:—", false, null) || FromTime("Unknown time", null, now) != new Clock("—:—", false, "Unknown time")) throw new InvalidOperationException("Tracked field boss clock format/state differs");
        // Checks that an old single-id setting moves into the list and clears the single field,
        // and that the boss bar height migration then sets 12.
        var single = JsonSerializer.Deserialize<OverlaySettings>("{\"TrackedFieldBossId\":101}", AppearanceConfig.Json);
        if (!single!.MigrateFieldBossTracking() || single.TrackedFieldBossIds.Count != 1 || single.TrackedFieldBossIds[0] != 101 || single.TrackedFieldBossId != null) throw new InvalidOperationException("Single field boss setting did not migrate into the list");
        if (!single.MigrateBossBarHeight() || single.Meter.BossBarHeight != 12) throw new InvalidOperationException("Old boss bar thickness default did not migrate");
        // Both old thickness defaults must migrate to 12, while a custom 10 at version 0 must
        // survive the migration, which still reports true.
        foreach (var oldHeight in new[] { 3, 7 })
        {
            var old = JsonSerializer.Deserialize<OverlaySettings>($"{{\"Meter\":{{\"BossBarHeight\":{oldHeight}}}}}", AppearanceConfig.Json)!;
            if (!old.MigrateBossBarHeight() || old.Meter.BossBarHeight != 12) throw new InvalidOperationException("Old boss bar default was not migrated");
        }
        var customHeight = new OverlaySettings { BossBarHeightVersion = 0 }; customHeight.Meter.BossBarHeight = 10;
        if (!customHeight.MigrateBossBarHeight() || customHeight.Meter.BossBarHeight != 10) throw new InvalidOperationException("Custom boss bar height was overwritten");
        // Clamp must leave the supported heights 4, 12 and 24 unchanged.
        foreach (var supported in new[] { 4, 12, 24 })
        {
            var settings = new OverlaySettings { ApprovedLayoutVersion = 3, BossBarHeightVersion = 1 }; settings.Meter.BossBarHeight = supported; settings.Meter.Clamp();
            if (settings.Meter.BossBarHeight != supported) throw new InvalidOperationException("Boss bar height clamp rejected a supported value");
        }
        // Uses the first two bosses and saves their current timers so the finally block can put
        // them back.
        var far = FieldBosses.All.First(); var near = FieldBosses.All.Skip(1).First();
        var oldFar = FieldBosses.Timers.GetValueOrDefault(far.Id); var oldNear = FieldBosses.Timers.GetValueOrDefault(near.Id);
        try
        {
            // Far spawns in 10 minutes and near in 2, so a read of both should pick near with the
            // text 02:00 and one waiting.
            lock (FieldBosses.Timers) { FieldBosses.Timers[far.Id] = new(now.AddMinutes(10), now); FieldBosses.Timers[near.Id] = new(now.AddMinutes(2), now); }
            var empty = Read(Array.Empty<int>(), now); var single2 = Read(new[] { far.Id }, now); var list = Read(FieldBosses.All.Take(5).Select(b => b.Id).ToArray(), now); var waiting = Read(new[] { far.Id, near.Id }, now);
            if (empty.BossId != null || empty.Text != "—:—" || single2.BossId != far.Id || list.BossId == null || waiting.BossId != near.Id || waiting.Text != "02:00" || waiting.WaitingCount != 1) throw new InvalidOperationException("0/1/5 tracked boss or soonest selection failed");
            // Once near is one second past its spawn it moves to the spawned group, so the
            // upcoming far boss is chosen instead and shows 10:00.
            lock (FieldBosses.Timers) FieldBosses.Timers[near.Id] = new(now.AddSeconds(-1), now);
            var advanced = Read(new[] { far.Id, near.Id }, now); if (advanced.BossId != far.Id || advanced.Text != "10:00") throw new InvalidOperationException("Tracked boss did not advance after its spawn");
            var tracked = new List<int>(); if (!Toggle(tracked, far.Id) || !Toggle(tracked, near.Id) || tracked.Count != 2 || Toggle(tracked, far.Id) || tracked.Count != 1) throw new InvalidOperationException("Tracked field boss list toggle failed");
            var settingsRoundTrip = JsonSerializer.Deserialize<OverlaySettings>(JsonSerializer.Serialize(new OverlaySettings { TrackedFieldBossIds = [far.Id, near.Id] }, AppearanceConfig.Json), AppearanceConfig.Json)!;
            if (settingsRoundTrip.TrackedFieldBossIds.Count != 2 || !settingsRoundTrip.TrackedFieldBossIds.Contains(far.Id) || !settingsRoundTrip.TrackedFieldBossIds.Contains(near.Id)) throw new InvalidOperationException("Tracked field boss list config round-trip failed");
        }
        finally
        {
            // Entries that did not exist before are removed rather than set back, so no test
            // timers stay in the shared table.
            lock (FieldBosses.Timers) { if (oldFar == null) FieldBosses.Timers.Remove(far.Id); else FieldBosses.Timers[far.Id] = oldFar; if (oldNear == null) FieldBosses.Timers.Remove(near.Id); else FieldBosses.Timers[near.Id] = oldNear; }
        }
    }
    /// <summary>
    /// Text is the formatted clock, and IsAlive becomes true once the spawn time is at or before
    /// now.
    /// </summary>
    internal sealed record Clock(string Text, bool IsAlive, string? BossName, int? BossId = null, int WaitingCount = 0);
}
