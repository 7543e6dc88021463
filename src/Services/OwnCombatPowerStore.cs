/*
 * Keeps the latest own combat power per character in two maps keyed by server and upper-cased
 * name: live values seen this session, and saved values loaded from a JSON file. Observe writes to
 * both maps and rewrites the file only when the saved cp changes; For reads the live map first,
 * then the saved one, then reports pending. One lock guards both maps, while file writes run
 * outside it on a serialized snapshot. In smoke mode the shared store has no path, so nothing is
 * read or written.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>Own combat power as presented: the value, its status and when it was observed.</summary>
internal sealed record OwnCombatPowerValue(long? Value, CombatPowerStatus Status, DateTime? ObservedAtUtc);

/// <summary>Own-power presentation cache. The client's own `cp` is kept once it has been seen with its
/// observation time; the last personal observation is persisted and shown as "saved" across sessions
/// (temporary ids share a character; other characters and servers remain separate).</summary>
internal sealed class OwnCombatPowerStore
{
    internal static OwnCombatPowerStore Shared { get; } = new(App.Smoke ? null : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor",
        "combat-power-v2.json"));

    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _live = [];
    private readonly Dictionary<string, Entry> _saved;

    internal OwnCombatPowerStore(string path)
    {
        _path = path;
        _saved = Load(path);
    }

    /// <summary>
    /// Both parts are trimmed and the name upper-cased, so "testhero" and "TESTHERO " on server
    /// "2302" share the key "2302|TESTHERO"; null parts count as empty.
    /// </summary>
    internal static string Key(string name, string server)
        => (server ?? "").Trim() + "|" + (name ?? "").Trim().ToUpperInvariant();

    internal void Observe(DpsSelf self)
    {
        // Only observations with a name, a server, a positive cp and an observation time are kept;
        // an estimate without CpAt is ignored.
        if (self is not { Name.Length: > 0, Server.Length: > 0 } || self.Cp is not > 0 ||
            self.CpAt is not { } observedAt)
        {
            return;
        }
        var observed = new Entry(self.Cp.Value, DateTimeOffset.FromUnixTimeMilliseconds(observedAt).UtcDateTime);
        var key = Key(self.Name, self.Server);
        bool changed;
        lock (_gate)
        {
            // Entry is a record, so equality compares both Cp and AtUtc; an identical repeat
            // returns before touching either map.
            if (_live.TryGetValue(key, out var current) && current == observed) return;
            _live[key] = observed;
            // A newer timestamp with the same cp still updates the saved entry in memory but
            // causes no file write.
            changed = !_saved.TryGetValue(key, out var old) || old.Cp != observed.Cp;
            _saved[key] = observed;
        }
        if (changed) Save();
    }

    /// <summary>Current live value for this character instance, else its saved one, else pending.
    /// Server 0 (unknown at init) falls back to any observation of the same name.</summary>
    internal OwnCombatPowerValue For(string name, int server)
    {
        if (string.IsNullOrWhiteSpace(name)) return new OwnCombatPowerValue(null, CombatPowerStatus.Unknown, null);
        var key = Key(name, server.ToString());
        lock (_gate)
        {
            // With server 0 or below, any key ending in "|NAME" matches, and the newest by AtUtc
            // wins, searched in the live map before the saved one.
            if (server <= 0)
            {
                var suffix = "|" + name.Trim().ToUpperInvariant();
                var live = _live.Where(e => e.Key.EndsWith(suffix, StringComparison.Ordinal))
                    .OrderByDescending(e => e.Value.AtUtc).FirstOrDefault();
                // FirstOrDefault on no match gives a default pair whose Key is null, which is the
                // not-found signal here.
                if (live.Key != null) return new OwnCombatPowerValue(live.Value.Cp, CombatPowerStatus.Live, live.Value.AtUtc);
                var saved = _saved.Where(e => e.Key.EndsWith(suffix, StringComparison.Ordinal))
                    .OrderByDescending(e => e.Value.AtUtc).FirstOrDefault();
                return saved.Key != null
                    ? new OwnCombatPowerValue(saved.Value.Cp, CombatPowerStatus.Saved, saved.Value.AtUtc)
                    : Missing;
            }
            if (_live.TryGetValue(key, out var observed))
                return new OwnCombatPowerValue(observed.Cp, CombatPowerStatus.Live, observed.AtUtc);
            if (_saved.TryGetValue(key, out var value))
                return new OwnCombatPowerValue(value.Cp, CombatPowerStatus.Saved, value.AtUtc);
        }
        return Missing;
    }

    private static readonly OwnCombatPowerValue Missing = new(null, CombatPowerStatus.Pending, null);

    private static Dictionary<string, Entry> Load(string path)
    {
        // A missing, unreadable or malformed file, or one holding JSON null, yields an empty map,
        // so every character then reads as pending.
        try { if (path != null && File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? []; }
        catch { }
        return [];
    }

    private void Save()
    {
        if (_path == null) return;
        try
        {
            string json;
            // Only serialization happens under the lock; directory creation and file I/O run
            // outside it.
            lock (_gate) json = JsonSerializer.Serialize(_saved);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The JSON goes to a .tmp file that is then moved over the target, so the target is
            // replaced in one step rather than written in place; failures are swallowed and the
            // in-memory maps stay as they are.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _path, true);
        }
        catch { }
    }

    internal static void SelfTest()
    {
        // A unique temporary file per run, deleted with its .tmp sibling at the end, keeps runs
        // from sharing state.
        var path = Path.Combine(Path.GetTempPath(), $"cp-selftest-{Guid.NewGuid():N}.json");
        try
        {
            var store = new OwnCombatPowerStore(path);
            if (store.For("testhero", 2302) is not { Status: CombatPowerStatus.Pending })
                throw new Exception("CP: empty store must be pending");
            if (store.For("testhero", 0) is not { Status: CombatPowerStatus.Pending })
                throw new Exception("CP: an empty store with an unknown server must be pending, not throw");
            store.Observe(new DpsSelf(4510, "testhero", "2302", 75567, null));
            if (store.For("testhero", 2302).Value != null)
                throw new Exception("CP: an estimate without cpAt must not be stored");
            store.Observe(new DpsSelf(4510, "testhero", "2302", 75567, 1791641254000L));
            if (store.For("TESTHERO", 2302) is not { Value: 75567, Status: CombatPowerStatus.Live })
                throw new Exception("CP: live value per server+name");
            store.Observe(new DpsSelf(9999, "testhero", "2302", 75600, 1791641300000L));
            if (store.For("testhero", 2302).Value != 75600)
                throw new Exception("CP: a new temporary id must update the same character");
            if (store.For("testhero", 0) is not { Value: 75600, Status: CombatPowerStatus.Live })
                throw new Exception("CP: an unknown server must fall back to the same name");
            if (store.For("testhero", 2301).Status != CombatPowerStatus.Pending
                || store.For("other", 2302).Value != null)
            {
                throw new Exception("CP: characters and servers must not mix");
            }
            // A new instance on the same path starts with an empty live map, so the value comes
            // back as saved rather than live.
            var reopened = new OwnCombatPowerStore(path);
            if (reopened.For("testhero", 2302) is not { Value: 75600, Status: CombatPowerStatus.Saved })
                throw new Exception("CP: a saved value must come back as saved, not live");
            File.WriteAllText(path, "{broken");
            if (new OwnCombatPowerStore(path).For("testhero", 2302).Status != CombatPowerStatus.Pending)
                throw new Exception("CP: a broken file must not crash");
        }
        finally { try { File.Delete(path); File.Delete(path + ".tmp"); } catch { } }
    }

    private sealed record Entry(long Cp, DateTime AtUtc);
}
