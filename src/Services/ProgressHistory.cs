/*
 * Keeps a per-character, per-server list of progress snapshots in memory and saves it to a JSON
 * file, which the constructor loads and each stored Snapshot rewrites when writing is permitted.
 * Snapshot fills missing values from that character's latest entry and skips an entry that would
 * repeat it within the same UTC day. Characters, For and ForBetween then query the list by a
 * "name|server" key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed record ProgressSnapshot(string Character, int Server, DateTimeOffset At, long Cp, long Kinah, long Engraved, long Aether, int Pets);

internal sealed class ProgressHistory
{
    private readonly string _path;
    private readonly bool _inMemory;
    private readonly List<ProgressSnapshot> _items = [];
    private bool _loadFailed;
    /// <summary>
    /// Fixture histories have no path and never load or save.
    /// </summary>
    private ProgressHistory(IEnumerable<ProgressSnapshot> fixture) { _path = ""; _inMemory = true; _items.AddRange(fixture); }
    internal static ProgressHistory Fixture(IEnumerable<ProgressSnapshot> fixture) => new(fixture);
    internal ProgressHistory(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "progress.json");
        // Smoke runs using the default path start empty without reading the file.
        if (App.Smoke && path == null) return;
        if (path == null) App.RecordUserDataRead();
        // A missing or unreadable file leaves the history empty; an existing unreadable file is never overwritten.
        try { _items.AddRange(JsonSerializer.Deserialize<List<ProgressSnapshot>>(File.ReadAllText(_path)) ?? []); } catch { _loadFailed = File.Exists(_path); }
    }
    internal void Snapshot(string name, int server, long? cp, uint? kinah, uint? engraved, uint? aether, int pets, DateTimeOffset? at = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var now = at ?? DateTimeOffset.UtcNow;
        // The name match ignores case, so differing spellings continue the same series.
        var last = _items.LastOrDefault(x => x.Character.Equals(name, StringComparison.OrdinalIgnoreCase) && x.Server == server);
        // Pets is always taken as given. A null value carries the previous one forward, or 0 when
        // there is none.
        var next = new ProgressSnapshot(name, server, now, cp ?? last?.Cp ?? 0, kinah ?? last?.Kinah ?? 0, engraved ?? last?.Engraved ?? 0, aether ?? last?.Aether ?? 0, pets);
        // Only At is excluded from the comparison. Record equality still compares Character
        // case-sensitively, so a new spelling is stored. Dates are UTC, so identical values at
        // 23:59 and 00:01 UTC are both kept.
        if (last is not null && last.At.UtcDateTime.Date == now.UtcDateTime.Date && last with { At = next.At } == next) return;
        _items.Add(next);
        // The whole list is rewritten each time unless an existing file failed to load; write failures
        // are ignored. Fixtures and smoke runs never touch disk.
        if (!App.Smoke && !_inMemory && !_loadFailed) { try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(_items)); } catch { } }
    }
    /// <summary>
    /// Distinct keeps the first spelling seen for each case-insensitive key.
    /// </summary>
    internal string[] Characters => [.. _items.Select(x => $"{x.Character}|{x.Server}").Distinct(StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// The window starts the given number of days before the current moment, and results come
    /// oldest first.
    /// </summary>
    internal IReadOnlyList<ProgressSnapshot> For(string key, int days) =>
        [.. _items.Where(x => $"{x.Character}|{x.Server}".Equals(key, StringComparison.OrdinalIgnoreCase) && x.At >= DateTimeOffset.UtcNow.AddDays(-days)).OrderBy(x => x.At)];
    internal IReadOnlyList<ProgressSnapshot> ForBetween(string key, DateTimeOffset start, DateTimeOffset end, bool includeBaseline = false) =>
        CleanupPetsProgress.SelectSnapshots(_items, key, start, end, includeBaseline);
    internal static void SelfTest()
    {
        var history = new ProgressHistory(Path.Combine(AppContext.BaseDirectory, Guid.NewGuid() + ".json"));
        var now = DateTimeOffset.UtcNow;
        history.Snapshot("Sample", 1, 100, 20, 2, 50, 3, now);
        // Cp, kinah and aether change, so this call is stored and both snapshots fall inside the
        // 7-day window.
        history.Snapshot("Sample", 1, 110, 22, 2, 49, 3, now.AddHours(1));
        if (history.For("Sample|1", 7).Count != 2 || history.Characters.Length != 1) throw new InvalidOperationException("Progress snapshots failed");
    }
}
