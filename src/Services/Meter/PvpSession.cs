/*
 * Tracks PvP fights as sessions: Hit and Died feed a running session of per-opponent damage,
 * burst, HP and kill counts, and View turns that state into rows for the overlay, list and detail
 * calls. A session closes when Tick sees a 90 s gap or 30 min since start, or on End and Clear. It
 * is saved to a JSON-lines history only if it lasted and dealt enough. Kills and assists are also
 * tallied per opponent name for the current hour in a separate file written in the background.
 * Hit, Shown, List and Get run Tick first, so sessions close lazily on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AionDropTracker.Services.Meter;

// One PvP exchange: the session window above, the opponent list, per hour
// takedowns. Finished sessions are saved so you can look back at a fight.
internal sealed class PvpSession
{
    /// <summary>
    /// Tick ends the running session once this many seconds pass with no hit; Died also ignores
    /// deaths reported later than this after the last hit.
    /// </summary>
    internal const double GapSec       = 90;
    /// <summary>
    /// Tick ends a session this many seconds after its start, even while hits keep arriving.
    /// </summary>
    internal const double MaxSec       = 1800;
    /// <summary>
    /// End saves a session only if it spans at least this many seconds from first to last hit.
    /// </summary>
    internal const double MinSavedSec  = 15;
    internal const double BurstSec     = 5;    // Burst DPS window
    internal const double AssistSec    = 30;   // A death this soon after our last hit counts as assist
    internal const double ComboSec     = 10;   // Kills this close chain into a combo
    internal const double ChartSec     = 30;   // Fight chart window
    internal const double InactiveSec  = 60;   // Overlay drops opponents not hit for a minute
    internal const double DefeatedHideSec = 10; // Defeated rows stay this long on the overlay
    internal const double TargetSec     = 10;
    internal const long   MinSavedDamage = 50_000; // Smaller fights are not saved
    internal const long   MaxHourlyBytes = 2 * 1024 * 1024; // Max hourly file size
    /// <summary>
    /// When a new opponent would exceed this count, Hit drops the one whose last hit is oldest.
    /// </summary>
    internal const int    MaxOpponents = 128;
    /// <summary>
    /// Hit keeps only the newest this many hit rows per opponent for detail and the chart.
    /// </summary>
    internal const int    MaxRecentHits = 160;
    internal const int    SavedOpponents = 20; // Opponent rows kept per saved session
    /// <summary>
    /// Takedown evicts another name once the hourly board grows past this many names.
    /// </summary>
    internal const int    MaxHourlyKeys = 1024;
    /// <summary>
    /// Extra lines the history file may hold beyond the limit before Save rewrites it from memory.
    /// </summary>
    private const int     FileSlack = 100;

    private sealed class Side // Damage one way: totals and per skill
    {
        /// <summary>
        /// Running totals that Bump adds to. Skills holds the same three counts per skill id.
        /// </summary>
        public long Damage, Hits, Crits;
        public readonly Dictionary<uint, (long Damage, long Hits, long Crits)>
            Skills = new();
    }

    private sealed class Opponent
    {
        public readonly uint Id;
        public string Name = "";
        public string Class;
        public readonly Side Dealt = new(), Taken = new();
        /// <summary>
        /// Outgoing hits of the last BurstSec seconds, with WindowDamage as their running sum.
        /// </summary>
        public readonly Queue<(DateTime At, long Damage)> Window = new();
        public readonly Queue<PvpHitRow> Recent = new();
        /// <summary>
        /// Burst is the highest WindowDamage ever reached, so it never decreases within a session.
        /// </summary>
        public long WindowDamage, Burst;
        public long? Hp, MaxHp;
        public bool Dead;
        /// <summary>
        /// Set by Died and cleared by the next Hit, so a respawned opponent shows as alive again.
        /// </summary>
        public DateTime? DefeatedAt;
        public int Kills, Assists, Deaths;
        /// <summary>
        /// LastDealt stays default until we hit this opponent. Died and View treat default as never
        /// dealt.
        /// </summary>
        public DateTime First, Last, LastDealt;
        public Opponent(uint id) => Id = id;
    }

    private sealed class Running
    {
        public readonly string Id;
        public readonly DateTime Started;
        public readonly string Self;
        public DateTime Last;
        public uint Target;
        public int Deaths;
        public string LastKiller;
        public readonly Dictionary<uint, Opponent> Opponents = new();
        /// <summary>
        /// Id is built from the start ticks, so it only repeats if two sessions start at the same
        /// instant.
        /// </summary>
        public Running(DateTime at, string self) { Id = $"pvp-{at.Ticks}"; Started = at; Self = self; Last = at; }
    }

    private readonly string _file;
    private readonly string _hourlyFile;
    /// <summary>
    /// Lookups from an entity id to name and class, skill name, and current and max HP. A null name
    /// means unknown and leaves the opponent unnamed.
    /// </summary>
    private readonly Func<uint, (string Name, string Class)> _who;
    private readonly Func<uint, string> _skillName;
    private readonly Func<uint, (long, long)?> _hp;
    private readonly Func<string> _self;
    /// <summary>
    /// Reads the history size on every use, so changes take effect on the next List or Save.
    /// </summary>
    private readonly Func<int> _limit;

    private Running _now;
    /// <summary>
    /// Number of chained kills, each within ComboSec of the previous one. Kept outside Running, so
    /// a chain can carry into the next session.
    /// </summary>
    private int _combo;
    private DateTime _lastKill;

    // Saved sessions. Newest last.
    private readonly List<PvpSessionRow> _saved;
    /// <summary>
    /// _fileLines counts lines in the history file, including trimmed rows not yet rewritten.
    /// _appliedLimit starts at 0, so the first ApplyLimit always trims and rewrites.
    /// </summary>
    private int _fileLines; private int _appliedLimit;
    private readonly Dictionary<string, PvpTakedowns> _hourly;
    private PvpSessionRow _lastShown; // Last finished session, shown after the fight ends.

    /// <summary>
    /// Default-valued properties are left out of each saved line to keep the history file small.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault };

    internal PvpSession(string file, Func<uint, (string, string)> who, Func<uint, string> skillName, Func<uint, (long, long)?> hp,
                        Func<string> self = null, Func<int> limit = null)
    {
        _file = file; _who = who; _skillName = skillName; _hp = hp;
        // Without a self lookup the session name stays empty, and View reports it as null.
        _self = self ?? (() => "");
        _limit = limit ?? (() => 100);
        _saved = LoadSaved(file);
        _fileLines = _saved.Count;
        // The hourly board sits beside the history file. A null history path turns off both files.
        _hourlyFile = file is null ? null : Path.Combine(Path.GetDirectoryName(file), "pvp-hourly.json");
        _hourly = LoadHourly(_hourlyFile, DateTime.UtcNow);
    }

    // Saved history, one row per line. A missing file loads empty.
    private static List<PvpSessionRow> LoadSaved(string file)
    {
        var result = new List<PvpSessionRow>();
        // A missing path or file gives an empty history rather than an error.
        if (file is null || !File.Exists(file)) return result;
        try
        {
            // Each line is parsed on its own, so one broken line is skipped and the rest still
            // load.
            foreach (var line in File.ReadLines(file))
                try
                {
                    var row = JsonSerializer.Deserialize<PvpSessionRow>(line, FileJson);
                    if (row is not null) result.Add(row);
                }
                catch { /* torn line from a crash, skip */ }
        }
        catch { /* history is best effort */ }
        return result;
    }

    // Old takedowns, this hour only. Empty board is totally fine.
    private static Dictionary<string, PvpTakedowns> LoadHourly(string path, DateTime now)
    {
        try
        {
            // A file over MaxHourlyBytes is ignored entirely and the board starts empty.
            if (path is null || !File.Exists(path) || new FileInfo(path).Length > MaxHourlyBytes)
                return new();
            var hour = Hour(now);
            // Keeps only entries stamped with the current hour or later, so older counts are
            // dropped at load.
            return (JsonSerializer.Deserialize<Dictionary<string, PvpTakedowns>>(File.ReadAllText(path)) ?? new())
                .Where(h => h.Value.Hour >= hour).ToDictionary(h => h.Key, h => h.Value);
        }
        catch { return new(); }
    }

    /// <summary>
    /// Whole hours since the Unix epoch. All times in one clock hour share a value.
    /// </summary>
    private static long Hour(DateTime at) => (long)Unix(at) / 3600;

    // One Me or enemy hit
    private static void Bump(Side side, uint skill, long damage, bool crit)
    {
        side.Damage += damage; side.Hits++;
        if (crit) side.Crits++;
        var s = side.Skills.GetValueOrDefault(skill);
        // A skill not seen before starts from the default all-zero tuple.
        side.Skills[skill] = (s.Damage + damage, s.Hits + 1, s.Crits + (crit ? 1 : 0));
    }

    internal void Hit(in CombatHit hit, uint other, bool outgoing)
    {
        var at = hit.At;
        // Tick runs before the hit is recorded, so a hit after a long gap closes the old session
        // and opens a new one at this time.
        Tick(at);
        _now ??= new(at, _self());
        _now.Last = at;
        if (!_now.Opponents.TryGetValue(other, out var o))
        {
            if (_now.Opponents.Count >= MaxOpponents)
                _now.Opponents.Remove(_now.Opponents.Values.MinBy(x => x.Last).Id);
            _now.Opponents[other] = o = new(other) { First = at };
        }
        o.Last = at;
        if (o.Dead) { o.Dead = false; o.DefeatedAt = null; } // New hit after defeat
        // The HP lookup only overwrites stored values when it returns a pair. Otherwise the last
        // known HP stays.
        var hp = _hp(other); if (hp is var (h, m)) { o.Hp = h; o.MaxHp = m; }
        var (name, cls) = _who(other);
        // An unknown name keeps the old one. A null class keeps the previous class.
        if (name is not null) { o.Name = name; o.Class = cls ?? o.Class; }
        o.Recent.Enqueue(new(Unix(at), outgoing, hit.Skill, hit.Damage, hit.Periodic, hit.Critical,
            hit.Evaded, hit.Flags, hit.Position, hit.Hits));
        while (o.Recent.Count > MaxRecentHits) o.Recent.Dequeue();
        // Incoming hits only count toward Taken. They do not change the target, LastDealt or
        // burst.
        if (!outgoing) { Bump(o.Taken, hit.Skill, hit.Damage, hit.Critical); return; }
        Bump(o.Dealt, hit.Skill, hit.Damage, hit.Critical);
        o.LastDealt = at;
        // The last opponent we hit becomes the target that Overlay sorts first.
        _now.Target = other;
        // Burst keeps max 5 s damage
        o.Window.Enqueue((at, hit.Damage));
        o.WindowDamage += hit.Damage;
        while (o.Window.Peek().At <= at.AddSeconds(-BurstSec)) o.WindowDamage -= o.Window.Dequeue().Damage;
        o.Burst = Math.Max(o.Burst, o.WindowDamage);
    }

    internal void Died(DateTime at, uint victim, bool self, bool byUs, string killerName)
    {
        // Deaths with no running session, or more than GapSec after its last hit, are ignored.
        if (_now is null || (at - _now.Last).TotalSeconds > GapSec) return;
        // Our own death only counts on the session and records the killer. No opponent row
        // changes.
        if (self) { _now.Deaths++; _now.LastKiller = killerName; return; }
        // Deaths of entities we never exchanged hits with this session are ignored.
        if (!_now.Opponents.TryGetValue(victim, out var o)) return;
        o.Deaths++; o.Dead = true; o.Hp = 0; o.DefeatedAt = at;
        if (byUs)
        {
            o.Kills++;
            // _lastKill starts at DateTime.MinValue, so the first kill always starts a combo of 1.
            _combo = (at - _lastKill).TotalSeconds <= ComboSec ? _combo + 1 : 1;
            _lastKill = at;
            Takedown(o.Name, at, true);
        }
        else if (o.LastDealt != default && (at - o.LastDealt).TotalSeconds <= AssistSec)
        { o.Assists++; Takedown(o.Name, at, false); } // You damaged in last 30 s
    }

    // Counts a kill or assist for this hour and saves the board in the background.
    private void Takedown(string name, DateTime at, bool kill)
    {
        // Unnamed opponents are not put on the hourly board.
        if (name.Length == 0) return;
        var hour = Hour(at);
        // Entries from earlier hours are removed before counting, so an opponent's tally restarts
        // each hour.
        foreach (var k in _hourly.Where(h => h.Value.Hour < hour).Select(h => h.Key).ToArray()) _hourly.Remove(k);
        // A stale entry for this name is replaced by a fresh zero count for the current hour.
        var cur = _hourly.TryGetValue(name, out var h0) && h0.Hour == hour ? h0 : new(hour, 0, 0);
        _hourly[name] = cur with { Kills = cur.Kills + (kill ? 1 : 0), Assists = cur.Assists + (kill ? 0 : 1) };
        if (_hourly.Count > MaxHourlyKeys)
            _hourly.Remove(_hourly.Keys.First(k => k != name));
        var file = _hourlyFile;
        if (file is null) return;
        // Only the latest snapshot is kept pending. A background task writes whatever is pending
        // and clears it, so a burst of takedowns may produce fewer writes than calls, with the
        // newest state written last.
        lock (_hourlyWrite) _hourlyPending = JsonSerializer.Serialize(_hourly);
        _ = Task.Run(() =>
        {
            lock (_hourlyWrite)
            {
                var body = _hourlyPending;
                if (body is null) return;
                _hourlyPending = null;
                try { SessionStore.AtomicWrite(file, body); } catch { }
            }
        });
    }

    private readonly object _hourlyWrite = new();
    private string _hourlyPending; // Latest snapshot, not yet written

    /// <summary>
    /// Writes any pending hourly snapshot right away on the calling thread, under the same lock as
    /// the background writes.
    /// </summary>
    internal void FlushHourly()
    {
        lock (_hourlyWrite)
        {
            var body = _hourlyPending; var file = _hourlyFile;
            if (body is null || file is null) return;
            _hourlyPending = null;
            try { SessionStore.AtomicWrite(file, body); } catch { }
        }
    }

    internal PvpTakedowns Takedowns(string name, DateTime now)
    {
        // A name with no entry, or only an entry from another hour, gives default, which is zero
        // kills and assists.
        return _hourly.TryGetValue(name, out var h) && h.Hour == Hour(now) ? h : default;
    }

    internal void Tick(DateTime now)
    {
        // Example: a session with its last hit at 16 s ends on a Tick at 107 s, since 91 s is more
        // than GapSec.
        if (_now is { } r && ((now - r.Last).TotalSeconds > GapSec || (now - r.Started).TotalSeconds > MaxSec))
            End(now);
    }

    internal void End(DateTime now)
    {
        var row = View(now);
        // View returns null for a session with no opponents. A session of 100 damage is discarded.
        // One of 81 k dealt and 20 k taken over 16 s is saved.
        if (row is not null && row.DurationSec >= MinSavedSec && row.Dealt + row.Taken >= MinSavedDamage)
            Save(row with { Active = false, Combo = 0,
                Opponents = row.Opponents.Take(SavedOpponents).ToArray() });
        _now = null;
    }

    /// <summary>
    /// Also forgets the last shown session, so Shown returns null until the next fight.
    /// </summary>
    internal void Clear(DateTime now) { End(now); _lastShown = null; }

    /// <summary>
    /// True while the last hit of the running session is at most 10 s old, whether or not Tick has
    /// ended it yet.
    /// </summary>
    internal bool Fighting(DateTime now) => _now is not null && (now - _now.Last).TotalSeconds <= 10;

    // History size, read live, 10 to 500
    private int Limit => Math.Clamp(_limit(), 10, 500);

    private void ApplyLimit()
    {
        if (_appliedLimit == Limit) return;
        _appliedLimit = Limit;
        // The file is rewritten only when the new limit actually removed rows.
        if (Trim()) Rewrite();
    }

    // Oldest first. Star stays.
    private bool Trim()
    {
        // Removes the oldest unpinned rows until the count fits the limit. Pinned rows are
        // skipped, so many pins can keep the list above the limit. Example: 12 rows, oldest
        // pinned, limit 10: index 0 is skipped and the next two oldest go.
        var drop = _saved.Count - Limit;
        int removed = 0;
        for (int i = 0; i < _saved.Count && removed < drop;)
        {
            if (_saved[i].Pinned) { i++; continue; }
            _saved.RemoveAt(i); removed++;
        }
        return removed > 0;
    }

    private void Save(PvpSessionRow row)
    {
        // ApplyLimit runs first so a changed limit is applied, and rewritten if needed, before the
        // new row is added.
        ApplyLimit();
        _saved.Add(row);
        _lastShown = row;
        // Trimming here only changes memory. Dropped rows stay in the file until the next rewrite.
        Trim();
        if (_file is null) return;
        try
        {
            // Once the appended lines pass Limit plus FileSlack, the whole file is rewritten from
            // memory, which already holds the new row, instead of appending it.
            if (++_fileLines > Limit + FileSlack) { Rewrite(); return; } // 100 lines slack per file
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.AppendAllText(_file, JsonSerializer.Serialize(row, FileJson) + "\n");
        }
        catch { /* history is best effort */ }
    }

    private void Rewrite()
    {
        if (_file is null) return;
        try
        {
            // The file is written through SessionStore.AtomicWrite. The line count is reset only
            // if the write succeeds.
            SessionStore.AtomicWrite(_file, string.Concat(_saved.Select(r => JsonSerializer.Serialize(r, FileJson) + "\n")));
            _fileLines = _saved.Count;
        }
        catch { }
    }

    internal bool Pin(string id, bool on)
    {
        var i = _saved.FindIndex(r => r.Id == id);
        if (i < 0) return false;
        // Rows are records, so the list entry is replaced with a copy, and the shown copy is
        // refreshed to match.
        _saved[i] = _saved[i] with { Pinned = on };
        if (_lastShown?.Id == id) _lastShown = _saved[i];
        Rewrite();
        return true;
    }

    internal bool Delete(string id)
    {
        // Removes every row with this id and rewrites the file, so a deleted row stays gone on
        // reload.
        if (_saved.RemoveAll(r => r.Id == id) == 0) return false;
        if (_lastShown?.Id == id) _lastShown = null;
        Rewrite();
        return true;
    }

    // Running session, else the last finished one
    internal PvpSessionRow Shown(DateTime now) { Tick(now); return View(now) ?? _lastShown; }

    // Rows for fight overlay.
    // Opponents hit in the last minute, defeated ones only briefly, current target first.
    internal (PvpSessionRow Session, PvpOpponentRow[] Opponents)? Overlay(DateTime now)
    {
        var r = Shown(now);
        if (r is null) return null;
        var t = Unix(now);
        var opponents = r.Opponents
            .Where(o => t - o.LastHitAt <= InactiveSec && (o.DefeatedAt is not { } at || t - at <= DefeatedHideSec))
            .OrderByDescending(o => o.Id == _now?.Target && t - o.LastDealtAt <= 10)
            .ThenByDescending(o => o.Dealt + o.Taken).ToArray();
        return (r, opponents);
    }

    // Finished list, active first.
    internal PvpSessionList List(DateTime now, bool off)
    {
        Tick(now);
        ApplyLimit();
        // Overview rows stay light. Skill stats and recent hits are in session detail.
        var rows = new List<PvpSessionRow>();
        // The running session, if any, comes first, followed by saved sessions newest first.
        rows.AddRange(new[] { View(now) }.OfType<PvpSessionRow>().Select(Short));
        rows.AddRange(_saved.AsEnumerable().Reverse().Select(Short));
        return new(rows.ToArray(), off);
    }

    /// <summary>
    /// Copies each row without recent hits and skill tables. Get still returns the full row.
    /// </summary>
    private static PvpSessionRow Short(PvpSessionRow s) =>
        s with { Opponents = s.Opponents.Select(o => o with { Recent = null, DealtSkills = System.Array.Empty<PvpSkillRow>(), TakenSkills = System.Array.Empty<PvpSkillRow>() }).ToArray() };

    // Running or saved session by id
    internal PvpSessionRow Get(string id, DateTime now)
    {
        Tick(now);
        // Saved rows with the same id resolve to the newest one.
        return View(now) is { } r && r.Id == id ? r : _saved.LastOrDefault(s => s.Id == id);
    }

    private PvpSessionRow View(DateTime now)
    {
        if (_now is not { Opponents.Count: > 0 } n) return null;
        foreach (var o in n.Opponents.Values)
            if (_hp(o.Id) is var (cur, max)) { if (!o.Dead) { o.Hp = cur; o.MaxHp = max; } }
        var hour = Hour(now);
        // Opponents whose name never resolved are left out of rows and of the session totals
        // below.
        var opponents = n.Opponents.Values.Where(o => o.Name.Length > 0).Select(o =>
        {
            // Per-second rates divide by at least one second, so a single hit gives damage per 1
            // s.
            var span = Math.Max(1, (o.Last - o.First).TotalSeconds);
            var td = _hourly.TryGetValue(o.Name, out var h) && h.Hour == hour ? h : default;
            return new PvpOpponentRow(o.Id, o.Name, o.Class, o.Dealt.Damage, o.Taken.Damage,
                o.Dealt.Damage / span, o.Taken.Damage / span, span, o.Hp, o.MaxHp,
                o.Burst, o.MaxHp is > 0 ? o.Burst / (double)o.MaxHp : null, o.Dead,
                o.Kills, o.Assists, o.Deaths, o.Dealt.Hits, o.Dealt.Crits, o.Taken.Hits, o.Taken.Crits,
                Skills(o.Dealt), Skills(o.Taken), Unix(o.Last), o.DefeatedAt is { } at ? Unix(at) : null,
                o.Recent.ToArray(), td.Kills, td.Assists,
                o.LastDealt == default ? 0 : Unix(o.LastDealt));
        }).OrderByDescending(o => o.Dealt + o.Taken).ToArray();
        // Session length runs from the first to the last hit, also at least one second.
        var span2 = Math.Max(1, (n.Last - n.Started).TotalSeconds);
        var dealt = opponents.Sum(o => o.Dealt);
        return new PvpSessionRow(n.Id, Unix(n.Started), Unix(n.Last), span2, dealt,
            opponents.Sum(o => o.Taken), dealt / span2, opponents.Sum(o => o.Kills),
            opponents.Sum(o => o.Assists), n.Deaths, n.LastKiller,
            (now - _lastKill).TotalSeconds <= ComboSec ? _combo : 0, true, opponents, false,
            n.Self.Length > 0 ? n.Self : null);
    }

    private PvpSkillRow[] Skills(Side side) =>
        side.Skills.OrderByDescending(s => s.Value.Damage)
            .Select(s => new PvpSkillRow(s.Key, _skillName(s.Key), s.Value.Damage, s.Value.Hits, s.Value.Crits)).ToArray();

    // 30 s damage per second
    internal static (long Dealt, long Taken)[] Chart(PvpOpponentRow o)
    {
        // One bin per second for the ChartSec seconds ending at the opponent's last hit. Item1 is
        // dealt, Item2 is taken.
        var bins = new (long, long)[(int)ChartSec];
        foreach (var h in o.Recent ?? System.Array.Empty<PvpHitRow>())
        {
            // Age is seconds since the window start. Example with last hit at 100: a hit at 69 has
            // age -1 and is skipped, 70.5 goes into bin 0, and 100 has age 30 and lands in bin 29.
            var age = h.At - (o.LastHitAt - ChartSec);
            if (age is < 0 or > ChartSec) continue;
            var i = Math.Min(bins.Length - 1, (int)age);
            bins[i] = h.Out ? (bins[i].Item1 + h.Damage, bins[i].Item2) : (bins[i].Item1, bins[i].Item2 + h.Damage);
        }
        return bins;
    }

    /// <summary>
    /// Seconds since the Unix epoch as a double, so sub-second times keep their fraction.
    /// </summary>
    private static double Unix(DateTime at) => (at - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Runs scripted checks of scoreboard parsing, map policy, session counting, chart bins, the
    /// opponent cap, overlay rows, history storage and hourly takedowns. It throws on the first
    /// mismatch.
    /// </summary>
    internal static void SelfTest()
    {
        // Arena team env
        var scores = CombatPackets.ReadScores(Convert.FromHexString(
            "02968A03000000FE080003000003640104000000080900030000"));
        if (scores.Count != 2 || scores[647955396388162198] != (3, 0, 0)
            || scores[650770146155299172] != (0, 3, 0))
            throw new Exception("Arena scoreboard read wrong");
        // Flags at offset 38, enemy out of our scan, env id inside
        if (CombatPackets.ReadScores(Convert.FromHexString(
            "0164010400000008090300030000"))[650770146155299172] != (0, 3, 0))
            throw new Exception("Arena scoreboard flag byte read wrong");
        if (!PvpMaps.Off(600001) || !PvpMaps.Off(200003) || !PvpMaps.Off(620011)
            || PvpMaps.Off(1110) || PvpMaps.Off(60) || PvpMaps.Off(62) || PvpMaps.Off(0) || PvpMaps.Count < 60)
            throw new Exception($"PvP map policy wrong: {PvpMaps.Count} maps");

        var t = new DateTime(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc);
        // Every id resolves to a named Ranger at 500 of 1000 HP, so every opponent is counted.
        var s = new PvpSession(null, id => ($"P{id}", "Ranger"), _ => "skill", _ => (500, 1000));
        s.Hit(Dry(t, 0, 30_000, crit: true), 7, true);      // Our 30 k crit
        s.Hit(Dry(t, 4, 30_000), 7, true);   // Same skill
        s.Hit(Dry(t, 6, 20_000, skill: 2), 7, true);   // Max 5 s: 30 + 30 = 60 k
        s.Hit(Dry(t, 7, 10_000, skill: 3), 8, false); // Enemy 10 k, another skill
        s.Hit(Dry(t, 8, 1_000), 9, true);    // Third opponent
        s.Died(t.AddSeconds(9), 7, false, true, null); // Our kill
        s.Hit(Dry(t, 16, 10_000, skill: 3), 8, false); // Enemy hits us again
        s.Died(t.AddSeconds(20), 1, true, false, "P8");   // We died
        s.Died(t.AddSeconds(38), 9, false, false, "Other"); // Killed by another within 30 s of our hit: assist
        // Expected totals: dealt 30 + 30 + 20 k to opponent 7 plus 1 k to 9 gives 81 k, and taken
        // is 10 + 10 k. The death of 9 at 38 s is 30 s after our 8 s hit, so it is an assist.
        var r = s.Shown(t.AddSeconds(38));
        var o = r.Opponents.Single(o => o.Id == 7);
        if (r.Dealt != 81_000 || r.Taken != 20_000 || r.Kills != 1 || r.Assists != 1
            || r.Deaths != 1 || r.LastKiller != "P8" || o.Burst != 60_000
            || o.BurstShare != 60 || !o.Dead || o.Hp != 0 || o.DealtSkills[0].Damage != 60_000
            || o.Recent?.Length != 3)
            throw new Exception("PvP session counted wrong");
        // Running session is shown before the session ends
        var live = s.List(t.AddSeconds(38), false).Sessions;
        if (live is not [{ Active: true, Opponents: [{ Recent: null }, ..] }]) throw new Exception("Running PvP session missing");
        // The last hit was at 16 s, so at 107 s the gap exceeds GapSec and the session is saved.
        s.Tick(t.AddSeconds(107));
        var sessions = s.List(t.AddMinutes(5), false).Sessions;
        if (sessions is not [{ Active: false, Dealt: 81_000 } saved]
            || s.Get(saved.Id, t.AddMinutes(5))?.Opponents[0].Recent is not { Length: > 0 })
            throw new Exception("PvP session was not saved");
        s.Hit(Dry(t, 360, 100), 7, true);   // A later tiny session opens
        s.End(t.AddMinutes(6));
        if (s.List(t.AddMinutes(7), false).Sessions.Length != 1) throw new Exception("Tiny PvP session saved");

        // 30 s chart drops older hits.
        var hits = new[]
        {
            new PvpHitRow(69, true, 1, 5, false, false, false, 0, 0, 0),
            new PvpHitRow(70.5, true, 1, 7, false, false, false, 0, 0, 0),
            new PvpHitRow(100, false, 1, 11, false, false, false, 0, 0, 0),
        };
        var chart = Chart(new PvpOpponentRow(1, "x", null, 0, 0, 0, 0, 0, null, null, 0, null, false,
            0, 0, 0, 0, 0, 0, 0, System.Array.Empty<PvpSkillRow>(), System.Array.Empty<PvpSkillRow>(), 100, null, hits,
            0, 0, 0));
        if (chart.Length != 30 || chart[0].Dealt != 7 || chart[29].Taken != 11
            || chart.Sum(c => c.Dealt) != 7) throw new Exception("PvP 30 s chart wrong");

        // Cap keeps 128 opponents, the two oldest (100 and 101) are removed
        var many = new PvpSession(null, id => ($"P{id}", null), _ => null, _ => null);
        // 129 opponents, each 0.01 s apart. Adding the last evicts 100, and then opponent 7 evicts
        // 101.
        for (uint i = 100; i < 229; i++) many.Hit(Dry(t, (i - 100) * .01, 10), i, true);
        // 200 hits on opponent 7, half in each direction, leaving MaxRecentHits kept.
        for (int i = 0; i < 200; i++) many.Hit(Dry(t, 2 + i * .1, 10), 7, i % 2 == 0);
        var live2 = many.Shown(t.AddSeconds(30));
        var big = live2.Opponents.Single(o => o.Id == 7);
        if (big.Recent?.Length != MaxRecentHits || live2.Opponents.Length != MaxOpponents
            || live2.Opponents.Any(o => o.Id is 100 or 101)) throw new Exception("PvP opponent hit list or opponent cap wrong");

        // 60 s default targets removed. Active and recent pinned.
        var ov = new PvpSession(null, id => ($"P{id}", null), _ => null, _ => null);
        ov.Hit(Dry(t, 0, 5000), 1, true);
        ov.Hit(Dry(t, 40, 10000), 2, false);
        ov.Hit(Dry(t, 45, 20000), 4, true); ov.Died(t.AddSeconds(50), 4, false, true, null);
        ov.Hit(Dry(t, 55, 100), 3, true);
        if (ov.Overlay(t.AddSeconds(61)) is not (_, [{ Id: 3 }, { Id: 2 }])) throw new Exception("PvP overlay rows wrong");
        // The last hit is at 55 s, so 60 s is within the 10 s window and 66 s is not.
        if (!ov.Fighting(t.AddSeconds(InactiveSec)) || ov.Fighting(t.AddSeconds(66)))
            throw new Exception("PvP auto-show window wrong");

        var dir = Path.Combine(Path.GetTempPath(), "alrodor-pvp-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(dir, "pvp-history.jsonl");
        try
        {
            int keep = 100;
            // Each call builds a new instance on the same file, so it reloads history and the
            // hourly board.
            PvpSession restore() => new(file, id => ($"P{id}", null), _ => null, _ => null, () => "Me", () => keep);

            // 12 saved fights. Oldest is pinned. Limit 10 drops the two oldest unpinned, pinned stays.
            var a = restore();
            for (int i = 0; i < 12; i++)
            {
                var start = t.AddHours(i);
                // Each fight is 20 s with 60 k total, so all twelve pass the save rule.
                a.Hit(Dry(start, 0, 30_000), 7, true); a.Hit(Dry(start, 20, 30_000), 7, false); a.End(start.AddSeconds(20));
            }
            var all = a.List(t.AddDays(1), false).Sessions;
            if (all.Length != 12 || all[^1].Self != "Me" || !a.Pin(all[^1].Id, true)) throw new Exception("PvP history did not save");
            keep = 10; PvpSessionRow[] kept;
            // The list is newest first, so the pinned oldest row is last and the fourth oldest is
            // next to it.
            if (a.List(t.AddDays(1), false).Sessions is not { Length: 10 } k || k[^1] is not { Pinned: true }
                || k[^2].Id != all[^4].Id) throw new Exception("PvP history limit dropped a pinned session");
            kept = k;
            if (!restore().Delete(k[0].Id)) throw new Exception("PvP session not deleted");

            // Reload skips a torn line and deleted row stays gone
            File.AppendAllText(file, "{\"Id\":\"torn");
            var kept2 = restore().List(t.AddDays(1), false).Sessions;
            if (kept2 is not { Length: 9 } || kept2.Any(r => r.Id == kept[0].Id) || kept2[^1] is not { Pinned: true })
                throw new Exception("PvP history reload wrong");

            // Fast target changes do not lose hourly kills from memory
            var hour = new DateTime(DateTime.UtcNow.Ticks / (36000L * 1000 * 1000) * (36000L * 1000 * 1000), DateTimeKind.Utc);
            var hs = restore();
            // Two kills of the same opponent in quick succession
            for (int i = 0; i < 2; i++)
            {
                hs.Hit(Dry(hour, i * 2, 100), 7, true);
                hs.Died(hour.AddSeconds(i * 2 + 1), 7, false, true, null);
            }
            if (hs.Shown(hour.AddSeconds(4)).Opponents[0].HourKills != 2) throw new Exception("PvP hourly kills wrong");
            hs.FlushHourly();
            var hr = restore();
            var td = hr.Takedowns("P7", hour.AddSeconds(5));
            if (td.Kills != 2) throw new Exception("PvP hourly kills lost on restart");
            var nextHour = hour.AddSeconds(3600);
            hr.Hit(Dry(nextHour, 1, 100), 7, true);
            hr.Died(nextHour.AddSeconds(2), 7, false, true, null);
            td = hr.Takedowns("P7", nextHour.AddSeconds(3));
            if (td.Kills != 1 || td.Assists != 0) throw new Exception("PvP hourly kills crossed the hour");
            hr.FlushHourly();
            // A file over MaxHourlyBytes must be ignored on load, giving zero kills.
            File.WriteAllText(Path.Combine(dir, "pvp-hourly.json"), new string(' ', 3 * 1024 * 1024));
            td = restore().Takedowns("P7", nextHour.AddSeconds(3));
            if (td.Kills != 0) throw new Exception("PvP hourly file over 2 MiB was read");
        }
        finally { try { Directory.Delete(dir, true); } catch { } }

        Console.WriteLine("PvP sessions PASSED: scoreboard, map policy, sessions, chart, overlay rows, history store, hourly kills");
    }

    /// <summary>
    /// Builds a test hit at a time offset from the start with the given damage, crit and skill. All
    /// other fields are fixed.
    /// </summary>
    internal static CombatHit Dry(DateTime from, double sec, long damage, bool crit = false, uint skill = 1) =>
        new(from.AddSeconds(sec), 0, 0, skill, 0, damage, false, crit, false, false, 1, 0, 0, false, false);
}
