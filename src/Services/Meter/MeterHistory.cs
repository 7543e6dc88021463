/*
 * Keeps a history of saved fights in a JSON-lines file, where each line is one serialized Saved
 * record holding a row, named bodies and a version. On load only each line's row and version are
 * parsed into an Entry that remembers the line's byte offset and length, so a body is fetched
 * later by seeking to that line and scanning for one key. Add appends under a lock, and once more
 * than 600 entries exist it trims to 500 by Rank and rewrites the file through a temp file swapped
 * in with File.Replace. Migrate slims lines older than version 2 on a copy without holding the
 * lock, then under the lock copies lines appended meanwhile, swaps the file and moves every
 * offset. The static Mark delegate feeds Rank and Slim. Bench and SelfTest drive these paths
 * against a given or temporary file.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AionDropTracker.Services.Meter;

// Saved meter fights, one JSON line each. Rows stay in memory so the history lists fights without
// reading the file; a fight's body is read from its line on demand. Past 600 fights the file is
// trimmed to 500, others' fights and dummies going first.
internal sealed class MeterHistory
{
    // Version 1: a state body no longer holds zero-damage rows of ourselves or the party in others' fights;
    // older bodies are cleaned on read.
    internal const int HealRuleVersion = 1;
    // Version 2: slim lines, see Slim.
    internal const int SlimVersion = 2;
    /// <summary>
    /// Lines saved at this version count as already slimmed, so MigrateInBackground does not start
    /// for them.
    /// </summary>
    internal const int CurrentVersion = 2;

    /// <summary>
    /// The shape of one line on disk. Header reads only its row and version properties and BodyOf
    /// only one entry of bodies. A line written without a version property reads as 0.
    /// </summary>
    internal sealed record Saved(DpsFight Row, Dictionary<string, string> Bodies, int Version = 0);

    /// <summary>
    /// One fight in memory. Either Offset and Length locate its line in the file, or Bodies holds
    /// the bodies directly; Body checks Bodies first.
    /// </summary>
    internal sealed class Entry(DpsFight row, int version)
    {
        internal DpsFight Row { get; } = row;
        /// <summary>
        /// Settable because Migrate raises it to SlimVersion once the line has been rewritten.
        /// </summary>
        internal int Version { get; set; } = version;
        // Where this fight's line lies in the file; negative while the body exists only in memory
        // (no file or a failed append).
        internal long Offset { get; set; } = -1;
        /// <summary>
        /// Byte length of the line without its trailing newline; ReadLine reads exactly this many
        /// bytes from Offset.
        /// </summary>
        internal int Length { get; set; }
        internal Dictionary<string, string> Bodies { get; set; }
    }

    /// <summary>
    /// Web defaults give camelCase names, which is why Header and BodyOf look for "row", "version"
    /// and "bodies".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Cyrillic and quotes stay unescaped in the file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Guards the two collections, the entries' offsets and _newline. Add, Body, Trim from Add and
    /// the swap step of Migrate all run under it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Load and add order. Trim removes by rank but keeps the order of the survivors, and All
    /// returns a copy of it.
    /// </summary>
    private readonly List<Entry> _fights = [];
    /// <summary>
    /// Same Entry objects as _fights, keyed by FightId. Keep and Trim update both, and on load the
    /// first line for an id wins.
    /// </summary>
    private readonly Dictionary<string, Entry> _byId = [];
    private readonly string _file;
    /// <summary>
    /// True when the file ends in a torn line. The next append then writes a newline first so its
    /// line does not join the fragment.
    /// </summary>
    private bool _newline;
    /// <summary>
    /// Set once by MigrateInBackground and never cleared. Add skips its trim rewrite while this
    /// task is still running.
    /// </summary>
    private Task _migration;

    internal MeterHistory(string file)
    {
        _file = file;
        // A null path gives a memory-only history: Add keeps bodies in the entries and nothing is
        // written.
        if (file is null || !File.Exists(file)) return;
        var clock = Stopwatch.GetTimestamp();
        var private0 = PrivateBytes();
        long totalBytes = 0;
        var lines = 0;
        try
        {
            // A buffer size of 1 turns off FileStream's own buffering, since ScanLines reads in
            // its own 1 MB blocks. The share flags let appends and swaps from other handles
            // proceed.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            totalBytes = stream.Length;
            // Only headers are read; a torn last line makes the next append start on a new line.
            _newline = !ScanLines(stream, 0, (offset, line) =>
            {
                // Counts every line, including corrupt and skipped ones, for the diagnostic line
                // only.
                lines++;
                try
                {
                    // The row is parsed without materializing the bodies. Duplicate ids keep the
                    // first line, and rows whose target ClientNames.Internal flags are skipped;
                    // the self-test expects a raw summon identifier to be skipped this way.
                    var header = Header(line);
                    if (header.Row?.FightId is { } id && !_byId.ContainsKey(id)
                        && !ClientNames.Internal(header.Row.Target))
                        Keep(new Entry(header.Row, header.Version) { Offset = offset, Length = line.Length });
                }
                catch
                {
                    // A corrupt line is dropped without throwing, the rest load.
                }
            });
        }
        catch
        {
            // An unreadable file leaves the history with what was read so far.
        }
        // Only the in-memory list is cut here. The file keeps its extra lines until an Add crosses
        // 600 and rewrites it.
        Trim(500);
        // Megabytes are bytes divided by 1048576. "old" counts entries still below SlimVersion,
        // which Migrate would rewrite.
        RenderDiagnostics.Write(FormattableString.Invariant($"meter-history load lines={lines} kept={_fights.Count} old={_fights.Count(e => e.Version < SlimVersion)} file_mb={totalBytes / 1048576.0:F1} ms={Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F0} private_mb_delta={(PrivateBytes() - private0) / 1048576.0:F1} gc_heap_mb={GC.GetTotalMemory(false) / 1048576.0:F1}"));
    }

    /// <summary>
    /// A snapshot array, so callers can enumerate while Add or Trim change the list.
    /// </summary>
    internal IReadOnlyList<Entry> All { get { lock (_lock) return _fights.ToArray(); } }

    internal bool Persistent => _file is not null;

    internal bool Has(string id) { lock (_lock) return _byId.ContainsKey(id); }

    /// <summary>
    /// Null for an unknown id.
    /// </summary>
    internal DpsFight Row(string id) { lock (_lock) return _byId.GetValueOrDefault(id)?.Row; }

    // A state body older than version 1 is cleaned of zero-damage own and party rows on read.
    internal string Body(string id, string key)
    {
        // The file read in Read happens under the lock, so a swap in Migrate cannot move the line
        // while it is being read.
        lock (_lock)
        {
            if (!_byId.TryGetValue(id, out var entry)) return null;
            // In-memory bodies win. Otherwise the line is read from disk, and a missing key,
            // missing file or short read gives null.
            var body = entry.Bodies is not null ? entry.Bodies.GetValueOrDefault(key) : Read(entry, key);
            // Only the "state" key of a version 0 entry is cleaned. The result is not stored, so
            // cleaning repeats on every call until Migrate rewrites the line.
            return key == "state" && body is not null && entry.Version < 1 ? LegacyState(body) : body;
        }
    }

    // Appends the fight's line; a fight already present is ignored.
    internal void Add(Saved saved)
    {
        lock (_lock)
        {
            // Checked first, so re-adding an id neither appends nor replaces the kept entry.
            if (_byId.ContainsKey(saved.Row.FightId)) return;
            var entry = new Entry(saved.Row, saved.Version);
            // Memory-only mode: the entry holds the given bodies dictionary and nothing touches
            // disk.
            if (_file is null) { entry.Bodies = saved.Bodies; Keep(entry); return; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // Serialized before the file is opened, so a serialization failure reaches the
                // catch before any byte is written.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(saved, Json);
                using var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                // Byte 10 is the newline. It ends the torn line that set _newline, and it is
                // written only once.
                if (_newline) { stream.WriteByte(10); _newline = false; }
                // Taken after the optional newline so Offset points at this line's first byte.
                // Length excludes the trailing newline written below.
                entry.Offset = stream.Position;
                entry.Length = bytes.Length;
                stream.Write(bytes);
                stream.WriteByte(10);
            }
            catch
            {
                // The fight still lives in memory until the next restart.
                entry.Offset = -1;
                // Offset -1 marks the entry as memory-backed, so Body answers from Bodies and
                // Rewrite serializes it from them.
                entry.Bodies = saved.Bodies;
            }
            // Kept whether or not the append succeeded, so the fight is listed either way.
            Keep(entry);
            // Only when no migration runs: two swaps at once could lose each other's lines.
            if (_fights.Count > 600 && (_migration is null || _migration.IsCompleted))
                try { Trim(500); Rewrite(); }
                catch
                {
                    // The file stays as it is, the next add tries again.
                }
        }
    }

    /// <summary>
    /// Callers check _byId for the id first, so the indexer never replaces an entry that is still
    /// in _fights.
    /// </summary>
    private void Keep(Entry entry)
    {
        _fights.Add(entry);
        _byId[entry.Row.FightId] = entry;
    }

    // A line older than version 1 gets its state body cleaned; any other line stays as it is.
    internal static Saved Legacy(Saved saved)
    {
        // Returns the same instance when nothing applies: a version 1 or newer line, no bodies, or
        // no state body.
        if (saved.Version >= 1 || saved.Bodies is null || !saved.Bodies.TryGetValue("state", out var state)) return saved;
        var slim = LegacyState(state);
        // A new dictionary holds the cleaned state, so the caller's bodies are not changed.
        return slim == state ? saved : saved with { Bodies = new Dictionary<string, string>(saved.Bodies) { ["state"] = slim } };
    }

    /// <summary>
    /// Rows are dropped only when the state has no own or party damage and at least one heal-only
    /// row exists. Any parse failure returns the body unchanged. In the self-test's "old" state,
    /// Self and Mate with 0 damage go and Other stays; in "party", Other is in the party with 500
    /// damage, so nothing goes.
    /// </summary>
    private static string LegacyState(string body)
    {
        try
        {
            var state = JsonSerializer.Deserialize<DpsState>(body, Json);
            if (state is null || FightRecordPolicy.HasOwnOrPartyDamage(state) || !state.Players.Any(HealerOnly)) return body;
            var players = state.Players;
            // The with-expression keeps every other field of the state.
            return JsonSerializer.Serialize(state with { Players = [.. players.Where(p => !HealerOnly(p))] }, Json);
        }
        catch { return body; }
    }

    // A zero-damage row of ourselves or the party: a heal-only row in someone else's fight.
    private static bool HealerOnly(DpsPlayer p) =>
        p.Damage == 0 && (p.IsSelf || (p.InParty ?? false));

    // A version 2 line: others' open-world fights without us or the party go unless the history keeps
    // them, per-player bodies stay only for the detailed players.
    internal static Saved Slim(Saved saved)
    {
        // Legacy runs first, so old states are cleaned before their per-player bodies are
        // filtered.
        saved = Legacy(saved);
        var bodies = saved.Bodies;
        // With no readable state there is nothing to judge, so only the version is stamped and all
        // bodies stay.
        if (bodies is null || !bodies.TryGetValue("state", out var stateJson) ||
            JsonSerializer.Deserialize<DpsState>(stateJson, Json) is not { } state)
            return saved with { Version = SlimVersion };
        // A null result tells Migrate to drop the fight. This happens when no player is self or in
        // the party, the target's NpcId is open world per FieldBosses, and Mark does not rank it
        // 4.
        if (!state.Players.Any(p => p.IsSelf || (p.InParty ?? false)) && FieldBosses.IsOpenWorld(state.Target?.NpcId) &&
            Mark(saved.Row.FightId).GetValueOrDefault() != 4) return null;
        // Ids as invariant strings, so they compare with the text after the slash in keys such as
        // "timeline/20".
        var detailed = LocalDps.DetailedPlayers(state.Players)
            .Select(p => p.Id.ToString(CultureInfo.InvariantCulture)).ToHashSet();
        // Keys without a slash, such as "state" and "deaths", always stay; a keyed body stays only
        // for a detailed player. The self-test expects, with 30 players, self 20 and party member
        // 25: "player/12" and "timeline/25" stay, while "player/13" and "skills/30" go.
        var slim = bodies.Where(b =>
        {
            var slash = b.Key.IndexOf('/');
            return slash < 0 || detailed.Contains(b.Key[(slash + 1)..]);
        }).ToDictionary(b => b.Key, b => b.Value);
        return saved with { Bodies = slim, Version = SlimVersion };
    }

    // Slims the old lines on a background task, once.
    internal void MigrateInBackground()
    {
        // Starts at most one task for the instance's lifetime, and only when some file-backed
        // entry is below version 2.
        lock (_lock)
            if (_file is not null && _migration is null
                && _fights.Any(e => e.Offset >= 0 && e.Version < SlimVersion))
                _migration = Task.Run(Migrate);
    }

    /// <summary>
    /// Works in two phases. A snapshot of file-backed entries and the file length is taken under
    /// the lock, then lines are copied and slimmed into a temp file without the lock. A second
    /// locked phase appends what arrived meanwhile, swaps the file and fixes offsets.
    /// </summary>
    internal void Migrate()
    {
        if (_file is null) return;
        var clock = Stopwatch.GetTimestamp();
        long before = 0, after = 0;
        List<Entry> entries;
        long fileLength;
        lock (_lock)
        {
            entries = [.. _fights.Where(e => e.Offset >= 0)];
            // Every line appended after this point lies at or beyond fileLength, which the locked
            // phase relies on.
            before = fileLength = new FileInfo(_file).Length;
        }
        // The Guid in "N" format makes a unique name next to the history file.
        var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var placed = new Dictionary<Entry, (long Offset, int Length)>();
        var dropped = new List<Entry>();
        try
        {
            using var source = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            // CreateNew fails rather than reuse an existing file, and FileShare.None keeps other
            // handles off the temp file.
            using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
            var buffer = Array.Empty<byte>();
            foreach (var entry in entries)
            {
                // The buffer grows as needed and is reused, so the returned memory is only valid
                // until the next ReadLine.
                var line = ReadLine(source, entry, ref buffer);
                if (entry.Version < SlimVersion)
                {
                    Saved updated = null;
                    // A line that fails to parse, or that Slim rejects, ends up as null and is
                    // dropped.
                    try { updated = JsonSerializer.Deserialize<Saved>(line.Span, Json) is { } current ? Slim(current) : null; }
                    catch { }
                    if (updated is null) { dropped.Add(entry); continue; }
                    line = JsonSerializer.SerializeToUtf8Bytes(updated, Json);
                }
                // The entry's new offset is the temp position before its bytes are written.
                placed[entry] = (target.Position, line.Length);
                target.Write(line.Span);
                target.WriteByte(10);
            }
            // Under the lock: fights appended during the rewrite are copied after it, and no append
            // runs during the swap.
            lock (_lock)
            {
                // Where the lines appended during the copy will start in the new file.
                var tail = target.Position;
                source.Seek(fileLength, SeekOrigin.Begin);
                // Copies everything past the snapshot's end, which is exactly what Add wrote
                // during the unlocked phase.
                source.CopyTo(target);
                // Flushes to disk before the swap, so the replacing file is complete.
                target.Flush(true);
                after = target.Length;
                source.Dispose();
                // Both handles are closed before File.Replace, which needs the files free. The
                // later using-disposals do nothing more.
                target.Dispose();
                // Null backup name: no backup copy is kept.
                File.Replace(temp, _file, null);
                // The torn fragment that set _newline was not an entry, so it was not copied into
                // the new file.
                _newline = false;
                // Added while the rewrite ran, still behind the old end of the file.
                foreach (var entry in _fights.Where(e => e.Offset >= 0 && !placed.ContainsKey(e) && !dropped.Contains(e)))
                    entry.Offset = entry.Offset - fileLength + tail;
                foreach (var (entry, (offset, length)) in placed)
                {
                    entry.Offset = offset;
                    entry.Length = length;
                    // Math.Max keeps a line already at version 2 as it is.
                    entry.Version = Math.Max(entry.Version, SlimVersion);
                }
                // Dropped fights leave both collections, so Has returns false for them.
                foreach (var entry in dropped) { _fights.Remove(entry); _byId.Remove(entry.Row.FightId); }
            }
            RenderDiagnostics.Write(FormattableString.Invariant($"meter-history migrate kept={placed.Count} dropped={dropped.Count} file_mb={before / 1048576.0:F1}->{after / 1048576.0:F1} ms={Stopwatch.GetElapsedTime(clock).TotalMilliseconds:F0}"));
        }
        catch (Exception x)
        {
            // The file is left as it was and entries keep their old offsets; finally still removes
            // the temp file.
            RenderDiagnostics.Write("meter-history migrate failed " + x.GetType().Name);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    // The history window's rank for a fight: null when it has none, 4 keeps a fight past bosses,
    // a negative rank makes it go first.
    internal static Func<string, int?> Mark = FightHistoryWindow.HistoryRank;

    /// <summary>
    /// Removes the Count - keep lowest-ranked entries. OrderBy is stable, so among equal ranks the
    /// earliest in _fights go first. Example: with 601 entries and keep 500, 101 go.
    /// </summary>
    private void Trim(int keep)
    {
        if (_fights.Count <= keep) return;
        var gone = _fights.OrderBy(Rank).Take(_fights.Count - keep).Select(f => f.Row.FightId).ToHashSet();
        // Both collections are updated by id, so _byId never points at a removed entry.
        foreach (var id in gone) _byId.Remove(id);
        _fights.RemoveAll(f => gone.Contains(f.Row.FightId));
    }

    // A fight with our share of damage, or a boss fight.
    private static bool Ours(Entry f) => f.Row.SelfShare > 0 || f.Row.IsBoss;

    /// <summary>
    /// Without a Mark rank the order is: 0 others' non-boss fights, 1 our non-boss fights, 2 boss
    /// dummies, 3 bosses. A Mark value replaces this entirely, so -1 goes before everything and 4
    /// outlasts bosses.
    /// </summary>
    private static int Rank(Entry f) => Mark(f.Row.FightId) switch
    {
        null => !Ours(f) ? 0 : !f.Row.IsBoss ? 1 : FightRecordPolicy.Dummy(f.Row.Target) ? 2 : 3,
        var code => code.Value,
    };

    /// <summary>
    /// Called from Add under the lock after Trim. It writes the survivors in _fights order to a
    /// temp file and swaps it in. Offsets change only after the swap succeeds; on failure the temp
    /// file is deleted and the exception reaches Add's catch.
    /// </summary>
    private void Rewrite()
    {
        var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var placed = new List<(Entry Entry, long Offset, int Length)>();
        try
        {
            // OpenOrCreate gives an empty source when the file is absent, so memory-only entries
            // can still be written.
            using (var source = new FileStream(_file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1))
            using (var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                var buffer = Array.Empty<byte>();
                foreach (var entry in _fights)
                {
                    var line = entry.Offset >= 0
                        ? ReadLine(source, entry, ref buffer) // on disk: the line is copied as is
                        : JsonSerializer.SerializeToUtf8Bytes(new Saved(entry.Row, entry.Bodies ?? [], entry.Version), Json);
                    placed.Add((entry, target.Position, line.Length));
                    target.Write(line.Span);
                    target.WriteByte(10);
                }
                target.Flush(true);
            }
            // File.Replace needs an existing destination; otherwise the temp file is simply moved
            // into place.
            if (File.Exists(_file)) File.Replace(temp, _file, null);
            else File.Move(temp, _file);
            foreach (var (entry, offset, length) in placed)
            {
                entry.Offset = offset;
                entry.Length = length;
                // Every entry is now file-backed, so the in-memory bodies are released and Body
                // reads from disk.
                entry.Bodies = null;
            }
            _newline = false;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Grows the buffer to at least the line length, doubling up to int.MaxValue / 2. Uninitialized
    /// memory is fine because only the bytes ReadExactly fills are exposed. A file shorter than
    /// Offset + Length makes ReadExactly throw.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadLine(FileStream source, Entry entry, ref byte[] buffer)
    {
        if (buffer.Length < entry.Length)
            buffer = GC.AllocateUninitializedArray<byte>(Math.Max(entry.Length, Math.Min(buffer.Length * 2,
                int.MaxValue / 2)), pinned: false);
        source.Seek(entry.Offset, SeekOrigin.Begin);
        source.ReadExactly(buffer, 0, entry.Length);
        return buffer.AsMemory(0, entry.Length);
    }

    /// <summary>
    /// Opens its own handle per call. Any failure, such as a missing file or a short read, gives
    /// null.
    /// </summary>
    private string Read(Entry entry, string key)
    {
        if (_file is null || entry.Offset < 0) return null;
        try
        {
            using var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            var buffer = Array.Empty<byte>();
            var line = ReadLine(stream, entry, ref buffer);
            return BodyOf(line.Span, key);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only "row" is deserialized and "version" is taken if it is a number; "bodies" and any other
    /// property are skipped without building strings. Matching uses the unescaped camelCase names.
    /// </summary>
    private static (DpsFight Row, int Version) Header(ReadOnlySpan<byte> line)
    {
        var reader = new Utf8JsonReader(line);
        DpsFight row = null;
        var version = 0;
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return (null, 0);
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("row"u8)) { reader.Read(); row = JsonSerializer.Deserialize<DpsFight>(ref reader, Json); continue; }
            if (reader.ValueTextEquals("version"u8)) { reader.Read(); version = reader.TokenType == JsonTokenType.Number ? reader.GetInt32() : 0; continue; }
            reader.Read();
            reader.Skip();
        }
        // A line that does not close its top-level object yields (null, 0). A truncated line can
        // also throw, which the constructor's catch absorbs.
        return reader.TokenType == JsonTokenType.EndObject ? (row, version) : (null, 0);
    }

    /// <summary>
    /// Walks the top-level properties to "bodies", then scans its members for the key, which is
    /// compared case-sensitively. The result is null when bodies is not an object, such as the
    /// self-test's "bare" line with null, when the key is absent, or when the value is not a
    /// string.
    /// </summary>
    private static string BodyOf(ReadOnlySpan<byte> line, string key)
    {
        var reader = new Utf8JsonReader(line);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            if (!reader.ValueTextEquals("bodies"u8)) { reader.Read(); reader.Skip(); continue; }
            reader.Read();
            if (reader.TokenType != JsonTokenType.StartObject) return null;
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var wanted = reader.ValueTextEquals(key);
                reader.Read();
                if (!wanted) { reader.Skip(); continue; }
                return reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
            }
            return null;
        }
        return null;
    }

    // Reads 1 MB blocks and hands each line to `handle` with its absolute offset; a line that spans
    // blocks is gathered in a growing carry buffer. False when the file ends without a newline.
    private delegate void LineHandler(long offset, ReadOnlySpan<byte> line);

    /// <summary>
    /// Gives each line with its absolute offset. An empty file returns true with no calls.
    /// </summary>
    private static bool ScanLines(Stream stream, long start, LineHandler handle)
    {
        var buffer = new byte[1 << 20];
        var carry = new byte[1 << 16];
        var carried = 0;
        int read;
        var streamAt = start;
        var lineAt = start;
        stream.Seek(start, SeekOrigin.Begin);
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            var from = 0;
            while (from < read)
            {
                // Looks for the newline byte in the rest of the block; -1 means the line continues
                // into the next block.
                var cut = Array.IndexOf(buffer, (byte)10, from, read - from);
                var take = (cut < 0 ? read : cut) - from;
                // Fast path: the line lies wholly inside this block and nothing is carried, so the
                // handler sees the block's bytes directly.
                if (carried == 0 && cut >= 0) handle(lineAt, buffer.AsSpan(from, take));
                else
                {
                    // Grows the carry buffer to at least the bytes needed, so a line of any length
                    // fits.
                    if (carried + take > carry.Length) Array.Resize(ref carry, Math.Max(carry.Length * 2, carried + take));
                    Buffer.BlockCopy(buffer, from, carry, carried, take);
                    carried += take;
                    if (cut >= 0) { handle(lineAt, carry.AsSpan(0, carried)); carried = 0; }
                }
                streamAt += take;
                // Skips the newline, and the next line starts on the byte after it. Example: block
                // "ab\ncd" from 0 gives "ab" at 0 and carries "cd" from 3.
                if (cut >= 0) { streamAt++; lineAt = streamAt; from = cut + 1; }
                else from = read;
            }
        }
        // The torn tail is still handed over so the caller may parse it. False tells the caller
        // that a newline is owed before the next append.
        if (carried > 0) { handle(lineAt, carry.AsSpan(0, carried)); return false; } // A file ends with a torn line.
        return true;
    }

    // The process's private bytes, 0 when they cannot be read.
    private static long PrivateBytes()
    {
        try { using var process = Process.GetCurrentProcess(); return process.PrivateMemorySize64; }
        catch { return 0; }
    }

    // `migrate` slims the file in place; `old` times the former full load, any other mode this one,
    // both then read a history window of 50 fights with their timings and memory.
    internal static int Bench(string mode, string file)
    {
        // Ranks come only from the rows, not from any history window, and Mark is not restored
        // afterwards.
        Mark = _ => null;
        string Mb(long y) => (y / 1048576.0).ToString("F1", CultureInfo.InvariantCulture);
        // Baseline of private bytes and heap that the later figures are measured against.
        var before = Settle();
        var clock = Stopwatch.StartNew();
        List<DpsFight> rows;
        Func<string, string> state;
        object keep;
        if (mode == "migrate")
        {
            // Runs the load and a synchronous Migrate, then reports the fight count and file size
            // before and after.
            var fileBefore = new FileInfo(file).Length;
            var history = new MeterHistory(file);
            var old = history.All.Count(e => e.Version < SlimVersion);
            history.Migrate();
            Console.WriteLine($"migrate: fights {history.All.Count} (old lines {old}), file {Mb(fileBefore)} -> {Mb(new FileInfo(file).Length)} MB, {clock.ElapsedMilliseconds} ms");
            return 0;
        }
        if (mode == "old")
        {
            // The former load: every line deserialized whole, the newest 500 kept.
            var old = new List<Saved>();
            // Every line is parsed whole, bodies included, and Legacy is applied to each one.
            foreach (var line in File.ReadLines(file))
                try
                {
                    if (JsonSerializer.Deserialize<Saved>(line, Json) is { Row.FightId: not null } saved)
                        old.Add(Legacy(saved));
                }
                catch { /* bench counts what it reads */ }
            // Keeps the last 500 lines in file order.
            if (old.Count > 500) old.RemoveRange(0, old.Count - 500);
            var byId = old.ToDictionary(s => s.Row.FightId);
            rows = old.Select(s => s.Row).ToList();
            state = id => byId[id].Bodies is { } b ? b.GetValueOrDefault("state") : null;
            // Held so the loaded data is not collected before the memory is measured.
            keep = byId;
        }
        else
        {
            var history = new MeterHistory(file);
            rows = history.All.Select(e => e.Row).ToList();
            state = id => history.Body(id, "state");
            keep = history;
        }
        var loadMs = clock.ElapsedMilliseconds;
        using (var process = Process.GetCurrentProcess())
            Console.WriteLine($"{mode} load: {rows.Count} fights, {loadMs} ms, peak working set {Mb(process.PeakWorkingSet64)} MB");
        var afterLoad = Settle();
        Console.WriteLine($"{mode} after load: private +{Mb(afterLoad.Private - before.Private)} MB, GC heap +{Mb(afterLoad.Heap - before.Heap)} MB");
        clock.Restart();
        // Picks 50 rows, newest first, and times reading and parsing their states.
        var window = FightHistoryWindow.Pick([.. rows.OrderByDescending(r => r.StartedAt)], 50, new HashSet<string>());
        var states = window.Select(r => state(r.FightId) is { } b ? JsonSerializer.Deserialize<DpsState>(b, Json) : null).ToList();
        var readMs = clock.ElapsedMilliseconds;
        var afterRead = Settle();
        using (var process = Process.GetCurrentProcess())
            Console.WriteLine($"{mode} history window: {window.Length} states ({states.Count(s => s is not null)} read, {states.Sum(s => s?.Players.Length ?? 0)} players), {readMs} ms, private +{Mb(afterRead.Private - afterLoad.Private)} MB, GC heap +{Mb(afterRead.Heap - afterLoad.Heap)} MB, peak working set {Mb(process.PeakWorkingSet64)} MB");
        // Keeps the loaded history and parsed states alive through the final measurement.
        GC.KeepAlive(keep);
        GC.KeepAlive(states);
        return 0;

        // Private bytes and the managed heap after a full collection.
        static (long Private, long Heap) Settle()
        {
            // The second collection reclaims objects released by finalizers that ran after the
            // first one.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return (PrivateBytes(), GC.GetTotalMemory(true));
        }
    }

    internal static void SelfTest()
    {
        // A temp file per process id, deleted first so each run starts empty.
        var file = Path.Combine(Path.GetTempPath(), $"meter-history-{Environment.ProcessId}.jsonl");
        try
        {
            File.Delete(file);
            var history = new MeterHistory(file);
            // The 601st add crosses 600, so Trim to 500 and Rewrite run, and later bodies are read
            // back from the rewritten file.
            for (var i = 0; i < 601; i++)
                history.Add(new Saved(
                    new DpsFight($"7-{i}", i, 10, "Boss", true, 100, 10, 1),
                    new Dictionary<string, string> { ["state"] = $"{{\"fightId\":\"7-{i}\"}}" }, CurrentVersion));
            history.Add(new Saved(new DpsFight("7-3", 3, 10, "Boss", true, 100, 10, 1), new Dictionary<string, string>())); // A duplicate is ignored.
            if (history.Body($"7-{600}", "state") is not { } body || !body.Contains($"7-{600}")
                || history.Body("7-150", "state") is not { } middle || !middle.Contains("7-150"))
                throw new Exception("Meter history must read bodies from the file after a rewrite");
            // A killed writer leaves a torn line, the next load skips it and writes on a new one.
            File.AppendAllText(file, "{\"row\":{\"fightId\":\"torn");
            // Reloads from disk, so the trim, the rewrite and the torn-line handling are all
            // checked.
            var after = new MeterHistory(file);
            if (after.All.Count != 500 || after.Has("7-0")
                || after.Body($"7-{600}", "state") is not { } tail || !tail.Contains($"7-{600}")
                || new MeterHistory(null).All.Count != 0)
                throw new Exception("Meter history must survive a restart, keep the newest 500 and skip a torn line");
            // _newline is set by the load, so this append starts on a fresh line after the
            // fragment.
            after.Add(new Saved(new DpsFight("after-torn", 9000, 10, "Boss", true, 100, 10, 1), new Dictionary<string, string> { ["state"] = "{\"a\":1}" }, CurrentVersion));
            if (new MeterHistory(file).Body("after-torn", "state") != "{\"a\":1}")
                throw new Exception("Meter history must start a new line after a torn one");
            // Looks for any leftover file sharing the history's name as a prefix.
            if (Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + ".*")
                .Any(f => Path.GetFileName(f) != Path.GetFileName(file)))
                throw new Exception("Meter history rewrite left a temp or backup file");
            // UTF-8 round trip, names stay readable in the file.
            File.Delete(file);
            var unicode = new MeterHistory(file);
            unicode.Add(new Saved(new DpsFight("ru", 0, 10, "Нуакум", true, 100, 10, 1), new() { ["state"] = "{\"name\":\"Вы\"}" }));
            if (!File.ReadAllText(file).Contains("Нуакум") || File.ReadAllText(file).Contains("\\u041D")
                || new MeterHistory(file).Body("ru", "state") != "{\"name\":\"Вы\"}")
                throw new Exception("Meter history must keep Cyrillic as is and read it back");
            // A full file drops others' fights before our own.
            File.Delete(file);
            var mine = new MeterHistory(file);
            mine.Add(new Saved(new DpsFight("own", 0, 10, "Mob", false, 100, 10, 0.5), new()));
            for (var i = 0; i < 600; i++) mine.Add(new Saved(new DpsFight($"x-{i}", i + 1, 10, "Mob", false, 100, 0, 0), new()));
            // Trim keeps survivors in order, so the first-added "own" stays first.
            if (!mine.Has("own") || mine.All.Count != 500 || mine.All[0].Row.FightId != "own") throw new Exception("Meter history must drop others' fights before our own");
            // A full file drops dummies before bosses.
            File.Delete(file);
            var bosses = new MeterHistory(file);
            bosses.Add(new Saved(new DpsFight("boss", 0, 60, "Boss", true, 100, 10, 0.5), new()));
            // The "int" fight is only checked after reload, because the identifier filter runs at
            // load.
            bosses.Add(new Saved(new DpsFight("int", 1, 30, "M_Summon_Kashapa_01_V01_", true, 100, 10, 1), new()));
            for (var i = 0; i < 599; i++) bosses.Add(new Saved(new DpsFight($"d-{i}", i + 2, 10, Lang.L("sampleTrainingDummy"), true, 100, 10, 1), new()));
            if (!bosses.Has("boss") || bosses.All.Count != 500 || new MeterHistory(file).Has("int")) throw new Exception("Meter history must drop dummies before bosses and skip game identifiers as names");
            File.Delete(file);
            // A fight the history keeps outlasts bosses, a deleted one goes first.
            var mark = Mark;
            try
            {
                // Mark is static and shared, so it is replaced here and restored in finally.
                Mark = id => id switch { "kept" => 4, "gone" => -1, _ => null };
                var marked = new MeterHistory(file);
                marked.Add(new Saved(new DpsFight("kept", 0, 10, "Boss", true, 100, 10, 1), new()));
                marked.Add(new Saved(new DpsFight("gone", 9999, 10, "Boss", true, 100, 10, 1), new()));
                for (var i = 0; i < 600; i++) marked.Add(new Saved(new DpsFight($"m-{i}", i + 1, 10, "Boss", true, 100, 10, 1), new()));
                var reopened = new MeterHistory(file);
                if (!marked.Has("kept") || marked.Has("gone") || !reopened.Has("kept") || reopened.Has("gone") || reopened.All.Count != 500)
                    throw new Exception("Meter history must keep archived fights and drop deleted ones first");
            }
            finally { Mark = mark; }
            File.Delete(file);
            // Heal-only rows of ourselves and the party in others' fights, over three versions in one file.
            var old = new DpsPlayer(1, "Self", null, "Cleric", true, false, 0, 0, 0, 0, null, 0, null,
                null, 0, 900, 0, null, null, null);
            var mateOnly = new DpsPlayer(3, "Mate", null, "Chanter", false, false, 0, 0, 0, 0, null, 0, null,
                null, 0, 300, 0, null, true, null);
            var other = new DpsPlayer(2, "Other", null, "Ranger", false, false, 500, 50, 1, 5, null, 100, null,
                null, 0, 0, 0, null, null, null);
            // Four lines written directly: version 0, version 0 with party damage, version 1, and
            // one with null bodies.
            File.WriteAllLines(file, [
                OldLine("old", State("old", old, mateOnly, other)), // v0: Self and Mate without damage go on read, Other stays
                OldLine("party", State("party", old, other with { InParty = true })), // party damage: nothing goes
                OldLine("new", State("new", old, other), 1), // version 1: read as written
                "{\"row\":{\"fightId\":\"bare\",\"isBoss\":true},\"bodies\":null}", // without a state: listed as is
            ]);
            // The same expectations are checked on read, after Migrate and after a reload.
            void Heal(MeterHistory h, string when)
            {
                if (h.All.Count != 4 || FromState("old", h) is not { Players: [{ Name: "Other" }] }
                    || FightRecordPolicy.Eligible(FromState("old", h), 15)
                    || FromState("party", h).Players.Length != 2 || !FightRecordPolicy.Eligible(FromState("party", h), 15)
                    || FromState("new", h).Players.Length != 2)
                    throw new Exception(
                        "Meter history must drop 0.3.21 heal-only rows of others' fights only and keep every fight " + when);
            }
            var healed = new MeterHistory(file);
            Heal(healed, "on read");
            healed.Migrate();
            Heal(healed, "after the slim rewrite");
            Heal(new MeterHistory(file), "after a restart");
            // After Migrate every line carries SlimVersion, including the line without a state.
            if (new MeterHistory(file).All.Any(e => e.Version != MeterHistory.SlimVersion))
                throw new Exception("Meter history slim rewrite must mark every line");
            File.Delete(file);
            // Others' open-world bosses go on the slim rewrite unless the history keeps them; details stay
            // for the top 12, self and party, the table stays whole.
            var npc = FieldBosses.All.FirstOrDefault()?.Npc ?? 0;
            if (npc == 0) throw new Exception("Field boss list is empty");
            // Damage 1000 - i makes lower ids deal more. Player 20 is self and player 25 is in the
            // party.
            var ours = Enumerable.Range(1, 30).Select(i => new DpsPlayer(i, $"P{i}", null, "Ranger", i == 20, false,
                1000 - i, 1, 0, 1, null, 1, null, null, 0, 0, 0, null, i == 25 ? true : null, null)).ToArray();
            // The same table with no self or party, so Slim may drop it as someone else's field
            // boss fight.
            var theirs = ours.Select(p => p with { IsSelf = false, InParty = null }).ToArray();
            File.WriteAllLines(file,
            [
                BigLine("ours", ours, npc), BigLine("theirs", theirs, npc), BigLine("archived", theirs, npc),
                BigLine("dungeon", theirs, 1)
            ]);
            try
            {
                Mark = id => id == "archived" ? 4 : null;
                var grown = new MeterHistory(file);
                // Added at CurrentVersion before Migrate, so its line is copied unchanged and must
                // still read back.
                grown.Add(new Saved(new DpsFight("meanwhile", 5, 30, "Boss", true, 500, 0, 0),
                    new() { ["state"] = "{\"m\":1}" }, CurrentVersion));
                grown.Migrate();
                // Checks both the live instance after the swap and a fresh load of the file.
                foreach (var reopened in new[] { grown, new MeterHistory(file) })
                    if (reopened.Has("theirs") || !reopened.Has("archived") || !reopened.Has("dungeon")
                        || reopened.Body("meanwhile", "state") != "{\"m\":1}"
                        || reopened.Body("ours", "deaths") != "[]")
                        throw new Exception("Meter history slim rewrite must drop others' field bosses only and keep fights added meanwhile");
                    else if (reopened.Body("ours", "timeline/20") is null
                             || reopened.Body("ours", "timeline/25") is null
                             || reopened.Body("ours", "player/12") is null
                             || reopened.Body("ours", "player/13") is not null
                             || reopened.Body("ours", "skills/30") is not null
                             || JsonSerializer.Deserialize<DpsState>(reopened.Body("ours", "state"), Json).Players.Length != 30)
                        throw new Exception("Meter history slim rewrite must keep details for the top 12 + self + party and the whole table");
            }
            finally { Mark = mark; }
        }
        finally { try { File.Delete(file); } catch { } }
        static string State(string id, params DpsPlayer[] players) => JsonSerializer.Serialize(new DpsState(id, false, null, 30,
            new DpsTarget("Boss", 1, true, 0, null, false, false, null), 500, players, null, false), Json);

        // Version 0 lines are written as an anonymous object with no version property, so Header
        // reads 0.
        static string OldLine(string id, string state, int version = 0) => version == 0
            ? JsonSerializer.Serialize(new { row = new DpsFight(id, 1, 30, "Boss", true, 500, 0, 0), bodies = new Dictionary<string, string> { ["state"] = state } }, Json)
            : JsonSerializer.Serialize(new Saved(new DpsFight(id, 2, 30, "Boss", true, 500, 0, 0), new() { ["state"] = state }, version), Json);

        static DpsState FromState(string id, MeterHistory h) =>
            JsonSerializer.Deserialize<DpsState>(h.Body(id, "state"), Json);

        // Each player gets four per-player bodies keyed "part/id". The line is saved at version 1,
        // so Migrate slims it.
        string BigLine(string id, DpsPlayer[] players, long npc)
        {
            Dictionary<string, string> parts = new()
            {
                ["state"] = JsonSerializer.Serialize(new DpsState(id, false, null, 30,
                    new DpsTarget("Boss", npc, true, 0, null, false, false, null), 500, players, null, false), Json),
                ["deaths"] = "[]"
            };
            foreach (var p in players)
                foreach (var part in new[] { "player", "skills", "buffs", "timeline" })
                    parts[$"{part}/{p.Id}"] = "{\"p\":" + p.Id + "}";
            return JsonSerializer.Serialize(new Saved(new DpsFight(id, 1, 30, "Boss", true, 500, 0, 0), parts, 1), Json);
        }
    }
}
