/*
 * Keeps up to 500 saved fights in memory and in a JSON-lines file, one Saved record per line, in
 * insertion order with the oldest first. The constructor loads the file. Add then writes each new
 * fight to both the list and the file, and once the list passes 600 it calls Trim and Rewrite to
 * bring it back to 500. A null path keeps fights in memory only.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services.Meter;

// The meter's saved fights. A line that fails to parse is skipped, so a power cut mid-write costs one fight, not the file.
sealed class MeterHistory
{
    /// <summary>
    /// Add lets the list reach Limit + Limit / 5 = 600 before trimming, so the full rewrite happens
    /// about once per hundred new fights.
    /// </summary>
    const int Limit = 500;
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string? _file;
    readonly List<Saved> _fights = [];
    /// <summary>
    /// Index by FightId for Get and the duplicate checks; Keep and Trim update it together with
    /// _fights.
    /// </summary>
    readonly Dictionary<string, Saved> _byId = [];
    internal sealed record Saved(DpsFight Row, Dictionary<string, string> Bodies);

    internal MeterHistory(string? file)
    {
        _file = file;
        if (file is null || !File.Exists(file)) return;
        
        // The inner catch skips one bad line; the outer one stops reading if the file can't be
        // read, keeping what loaded so far.
        try { foreach (var line in File.ReadLines(file)) try {

            var saved = JsonSerializer.Deserialize<Saved>(line, Json);
            
            // Leaves out rows without a FightId, ids already loaded, and rows whose Target starts
            // with N_.
            if (saved?.Row is { FightId: not null } row && !_byId.ContainsKey(saved.Row.FightId)
                && saved.Row.Target?.StartsWith("N_", StringComparison.Ordinal) != true) Keep(saved);

        } catch { } } catch { }
        // Trims only the list in memory; the file keeps its extra lines until a later Add rewrites
        // it.
        Trim(Limit);
    }

    internal IReadOnlyList<Saved> All => _fights;
    internal bool Persistent => _file != null;

    internal Saved? Get(string id) => _byId.GetValueOrDefault(id);

    // Every fight joins the list the meter shows, so cutting down to the newest rows must keep our own.
    void Trim(int keep)
    {
        if (_fights.Count <= keep) return;
        
        // Example: with 601 fights and keep 500, 101 must go; up to 101 of others' fights are
        // taken first, oldest first, and any shortfall comes from our oldest.
        var others = _fights.Where(f => !Ours(f)).Take(_fights.Count - keep).ToList();
        
        others.AddRange(_fights.Where(Ours).Take(_fights.Count - keep - others.Count));
        
        var gone = others.Select(static f => f.Row.FightId).ToHashSet();
        
        foreach (var id in gone) _byId.Remove(id);
        _fights.RemoveAll(f => gone.Contains(f.Row.FightId));
    }
    static bool Ours(Saved f) => f.Row.SelfShare > 0 || f.Row.IsBoss;

    internal void Add(Saved saved)
    {
        // A repeated FightId is ignored: it is neither kept in memory nor written to the file.
        if (_byId.ContainsKey(saved.Row.FightId)) return;
        Keep(saved);
        if (_file is null) return;

        try {

            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.AppendAllText(_file, JsonSerializer.Serialize(saved, Json) + "\n");
            
            if (_fights.Count > Limit + Limit / 5) {
                Trim(Limit);
                Rewrite();
            }

        } catch { }
    }

    
    void Keep(Saved saved) { _fights.Add(saved); _byId[saved.Row.FightId] = saved; }
    
    void Rewrite()
    {
        // Writing a temp file and then moving it over the old one means a failed write leaves the
        // previous file whole.
        var temp = _file + ".tmp";
        File.WriteAllLines(temp, _fights.Select(f => JsonSerializer.Serialize(f, Json)));
        File.Move(temp, _file!, true);
    }


    internal static void SelfTest()
    {
        var file = Path.Combine(Path.GetTempPath(), $"meter-history-{Environment.ProcessId}.jsonl");
        try
        {
            File.Delete(file);
            var history = new MeterHistory(file);
            
            for (var i = 0; i < 601; i++)   // one past the cap, so one trim has to follow the sixth write
                history.Add(new Saved(new DpsFight($"7-{i}", i, 10, "Boss", true, 100, 10, 1), new() { ["state"] = "{\"fightId\":\"7-" + i + "\"}" }));
            
            history.Add(new Saved(new("7-3", 3, 10, "Boss", true, 100, 10, 1), []));   // a duplicate must not count twice
            
            File.AppendAllText(file, "{\"row\":{\"fightId\":\"torn");   // a power cut mid-write, then one more entry
            
            var restored = new MeterHistory(file);
            if (restored.All.Count != Limit || restored.Get("7-0") is not null
                || restored.Get($"7-{600}")?.Bodies["state"] is not { } state || !state.Contains($"7-{600}")
                || new MeterHistory(null).All.Count != 0)
                throw new Exception("Meter history must survive a restart, keep the newest 500 and skip a torn line");
            
            File.Delete(file);
            var mine = new MeterHistory(file);
            
            mine.Add(new Saved(new("own", 0, 10, "Mob", false, 100, 10, .5), []));   // our own, kept first
            
            for (var i = 0; i < 600; i++)
                mine.Add(new Saved(new($"x-{i}", i + 1, 10, "Mob", false, 100, 0, 0), []));   // strangers on top
            
            if (mine.Get("own") is null || mine.All.Count != Limit || mine.All[0].Row.FightId != "own")
                throw new Exception("Meter history must drop others' fights before our own");
        }
        finally { try { File.Delete(file); File.Delete(file + ".tmp"); } catch { } }
    }
}
