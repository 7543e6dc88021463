using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed record OwnCombatPowerValue(
    long? Value,
    CombatPowerStatus Status,
    DateTime? ObservedAtUtc);

// The player's own combat power (CP) is broadcast once and forgotten: the sniffer holds it in RAM
// and the moment the game is left it is gone. This store keeps it. The unit is the character name
// PLUS the server, so a value taken on one server is never shown for another.
// This does not guess, extrapolate or scale the number: the last value stays on screen (honestly
// labelled) until the next in-game CP broadcast replaces it.
internal sealed class OwnCombatPowerStore
{
    /// <summary>
    /// With a null path the store neither reads nor writes a file.
    /// </summary>
    internal static OwnCombatPowerStore Shared { get; } = new(
        App.Smoke ? null
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "combat-power-v2.json"));

    private sealed record Entry(long Cp, DateTime AtUtc);

    private readonly string? _path;
    private readonly Dictionary<string, Entry> _saved;
    private readonly object _gate = new();

    // The value seen in THIS client session, per “server|name”. It wins over the saved one.
    private readonly Dictionary<string, Entry> _live = [];

    // Loaded once in the constructor, so concurrent readers never race a lazy load.
    internal OwnCombatPowerStore(string? path)
    {
        _path = path;
        _saved = Load(path);
    }

    /// <summary>
    /// The name is trimmed and upper-cased, the server only trimmed: ("rwnd", " 2302") gives
    /// "2302|RWND", so name case never splits one character into two.
    /// </summary>
    internal static string Key(string name, string server) => $"{server?.Trim()}|{name?.Trim().ToUpperInvariant()}";

    internal void Observe(DpsSelf? self)
    {
        // Requires a non-empty name and server, both Cp and CpAt, and a positive Cp; anything else
        // is ignored.
        if (self is not { Name.Length: > 0, Server.Length: > 0, Cp: { } cp, CpAt: { } cpAt } || cp <= 0) return;

        // cpAt is the game's own stamp of the broadcast; without it there is no honest answer to
        // “how sure are you?”, so such an estimate is not stored under this session either.
        var entry = new Entry(cp, DateTimeOffset.FromUnixTimeMilliseconds(cpAt).UtcDateTime);
        var key = Key(self.Name, self.Server!);
        bool changed;
        lock (_gate)
        {
            // Records compare by value, so a repeated broadcast with the same CP and stamp changes
            // nothing.
            if (_live.TryGetValue(key, out var previous) && previous == entry) return;
            _live[key] = entry;
            // Only a different CP number rewrites the file; a newer stamp with the same CP updates
            // memory and is persisted with the next write.
            changed = !_saved.TryGetValue(key, out var s) || s.Cp != entry.Cp;
            _saved[key] = entry;
        }
        // Saving outside the lock keeps disk I/O from blocking readers; Save takes the lock itself
        // for its snapshot.
        if (changed) Save();
    }

    // Server 0 (or below) is a transient state, not a server: the newest value under the same
    // name is used, live before saved.
    internal OwnCombatPowerValue For(string name, int server)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new(null, CombatPowerStatus.Unknown, null);
        // An int server formats to the same text Observe keys by, so 2302 gives "2302|RWND".
        var key = Key(name, server.ToString());
        lock (_gate)
        {
            if (server <= 0)
            {
                // The leading bar anchors the whole name, so "XRWND" never matches "RWND".
                var suffix = "|" + name.Trim().ToUpperInvariant();
                var live = _live.Where(e => e.Key.EndsWith(suffix, StringComparison.Ordinal))
                    .OrderByDescending(e => e.Value.AtUtc).FirstOrDefault();
                // With no match, FirstOrDefault yields a default pair whose Key is null.
                if (live.Key is not null)
                    return new(live.Value.Cp, CombatPowerStatus.Live, live.Value.AtUtc);
                var saved = _saved.Where(e => e.Key.EndsWith(suffix, StringComparison.Ordinal))
                    .OrderByDescending(e => e.Value.AtUtc).FirstOrDefault();
                return saved.Key is null
                    ? new(null, CombatPowerStatus.Pending, null)
                    : new(saved.Value.Cp, CombatPowerStatus.Saved, saved.Value.AtUtc);
            }
            if (_live.TryGetValue(key, out var l)) return new(l.Cp, CombatPowerStatus.Live, l.AtUtc);
            if (_saved.TryGetValue(key, out var s)) return new(s.Cp, CombatPowerStatus.Saved, s.AtUtc);
        }
        // Pending means a name was given but no value exists for it yet; Unknown is only for a
        // blank name.
        return new(null, CombatPowerStatus.Pending, null);
    }

    private static Dictionary<string, Entry> Load(string? path)
    {
        try
        {
            // A missing file, or one holding JSON null, yields an empty store.
            if (path is not null && File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? [];
        }
        // Unreadable storage is treated as no saved CP, rather than failing the dashboard.
        catch { }
        return [];
    }

    // The file is written whole each time: it is a handful of bytes, and a torn write is survived
    // by the read above (an unreadable file is an empty store). Snapshotted under the lock.
    private void Save()
    {
        if (_path is null) return;
        try
        {
            string json;
            // Serializing under the lock keeps Observe from changing the dictionary while it is
            // written out.
            lock (_gate) json = JsonSerializer.Serialize(_saved);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Temp file + swap: a crash mid-write leaves the previous complete file in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
        catch { } // unwritable storage: the value stays in memory and is simply not remembered
    }

    internal static void SelfTest()
    {
        // A unique file per run, so the test never starts from leftover data.
        var file = Path.Combine(Path.GetTempPath(), $"cp-selftest-{Guid.NewGuid():N}.json");
        try
        {
            var store = new OwnCombatPowerStore(file);
            if (store.For("rwnd", 2302).Status != CombatPowerStatus.Pending)
                throw new Exception("CP: empty store must be pending");
            if (store.For("rwnd", 0).Status != CombatPowerStatus.Pending)
                throw new Exception("CP: an empty store with an unknown server must be pending, not throw");

            // A CP value without a cpAt stamp cannot say how recent it is and is not kept.
            store.Observe(new DpsSelf(4510, "rwnd", "2302", 75567, null));
            if (store.For("rwnd", 2302).Value is not null)
                throw new Exception("CP: an estimate without cpAt must not be stored");

            store.Observe(new DpsSelf(4510, "rwnd", "2302", 75567, 1791641254000));
            var live = store.For("RWND", 2302);
            if (live is not { Value: 75567, Status: CombatPowerStatus.Live })
                throw new Exception("CP: live value per server+name");

            // A new temporary id still updates the same named character.
            store.Observe(new DpsSelf(9999, "rwnd", "2302", 75600, 1791641300000));
            if (store.For("rwnd", 2302).Value != 75600)
                throw new Exception("CP: a new temporary id must update the same character");

            // An unknown server falls back to the newest value under the same name.
            var transient = store.For("rwnd", 0);
            if (transient is not { Value: 75600, Status: CombatPowerStatus.Live })
                throw new Exception("CP: an unknown server must fall back to the same name");
            if (store.For("rwnd", 2301).Status != CombatPowerStatus.Pending
                || store.For("other", 2302).Value is not null)
                throw new Exception("CP: characters and servers must not mix");

            // A fresh start over the same file: the value is still there, marked as saved.
            var restarted = new OwnCombatPowerStore(file);
            if (restarted.For("rwnd", 2302) is not { Value: 75600, Status: CombatPowerStatus.Saved })
                throw new Exception("CP: a saved value must come back as saved, not live");

            // A broken file is survived, not fatal.
            File.WriteAllText(file, "{broken");
            if (new OwnCombatPowerStore(file).For("rwnd", 2302).Status != CombatPowerStatus.Pending)
                throw new Exception("CP: a broken file must not crash");
        }
        finally { try { File.Delete(file); File.Delete(file + ".tmp"); } catch { } }
    }
}
