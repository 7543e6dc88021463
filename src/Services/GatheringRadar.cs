/*
 * Tracks gatherable resources found in decoded messages, one table per stream, and picks which one
 * to point at. Observe adds or refreshes a row from a 0x34 record whose environment id the catalog
 * knows, and removes it on a qualifying 0x35 record. BeginWorld makes one stream the active world,
 * keeps its fresh rows and discards every other stream, while DropBefore ages rows out by SeenAt.
 * Select filters the active table by the chosen kinds and returns the nearest, with hysteresis so
 * the target does not flicker. All mutable state is read and written under _gate.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace AionDropTracker.Services;

/// <summary>Maintains the living resources of the current instance. Selection is deliberately not part of discovery.</summary>
internal sealed class GatheringRadar
{
    private const int LevelOneEnvironment = 1550021;
    private readonly GatheringCatalog _catalog;
    private readonly object _gate = new();
    /// <summary>
    /// Rows keyed by stream, then entity id; at most 8 streams and 8192 rows per stream are
    /// admitted.
    /// </summary>
    private readonly Dictionary<string, Dictionary<uint, Node>> _streams = new();
    private Dictionary<uint, Node> _nodes = new();
    private string _stream = "";
    private int[] _selected = Array.Empty<int>();
    /// <summary>
    /// _target is what Select returns; _candidate is a nearer entity waiting out the switch delay,
    /// 0 when none.
    /// </summary>
    private uint _target, _candidate;
    private DateTime _candidateSince;
    private long _revision;
    /// <summary>
    /// UTC start of the active world; default means none has begun, and Reset leaves it unchanged.
    /// </summary>
    private DateTime _worldAt;
    internal GatheringRadar(GatheringCatalog catalog) => _catalog = catalog;
    internal int Count { get { lock (_gate) return _nodes.Count; } }
    internal Node[] Nodes() { lock (_gate) return _nodes.Values.ToArray(); }
    /// <summary>
    /// The active stream name, the selection and _worldAt survive, so a later BeginWorld for the
    /// same stream is ignored.
    /// </summary>
    internal void Reset() { lock (_gate) { _streams.Clear(); _nodes = new(); if (_stream.Length > 0) _streams[_stream] = _nodes; _target = _candidate = 0; } }
    internal void BeginWorld(string stream, DateTime arrivedAt)
    {
        if (stream.Length == 0) return;
        lock (_gate)
        {
            arrivedAt = arrivedAt.ToUniversalTime();
            // Older arrivals, or a repeat for the stream that already began, change nothing; a
            // world begun at +5 s ignores the same stream at +18 s.
            if (arrivedAt < _worldAt || _stream == stream && _worldAt != default) return;
            var cutoff = _worldAt;
            _worldAt = arrivedAt;
            _stream = stream;
            // Entity ids are only meaningful inside one zone instance. Keep any already preloaded in the new one.
            _nodes = _streams.GetValueOrDefault(stream) ?? new();
            // Keep only rows seen since the previous world began.
            foreach (var h in _nodes.Where(pair => pair.Value.SeenAt < cutoff).Select(pair => pair.Key).ToArray())
                _nodes.Remove(h);
            _streams.Clear();
            _streams[stream] = _nodes;
            _target = _candidate = 0;
        }
    }
    /// <summary>
    /// Applies to every stream, not just the active one; target ids left behind are replaced by
    /// Select once their rows are gone.
    /// </summary>
    internal void DropBefore(DateTime started)
    {
        lock (_gate)
        {
            foreach (var nodes in _streams.Values)
                foreach (var h in nodes.Where(pair => pair.Value.SeenAt < started).Select(pair => pair.Key).ToArray())
                    nodes.Remove(h);
        }
    }
    internal void Observe(ReadOnlySpan<byte> message, string stream, DateTime when)
    {
        // Record 0x3a passes this check and has its entity parsed, but matches neither branch
        // below and is ignored.
        if (message.Length < 3 || message[1] != 0x36 || message[0] is not (0x34 or 0x35 or 0x3a)) return;
        lock (_gate)
        {
            int p = 2;
            if (!Var(message, ref p, out uint entity) || entity == 0) return;
            if (message[0] == 0x34)
            {
                // After the entity varint: 0x04, 0x00, a 3-byte little-endian environment id, one
                // skipped byte, then float x, y and z, 18 bytes in all.
                if (p + 18 > message.Length || message[p] != 0x04 || message[p + 1] != 0) return;
                int env = message[p + 2] | message[p + 3] << 8 | message[p + 4] << 16;
                if (_catalog.ByEnvironment(env) is null) return;
                double x = BitConverter.ToSingle(message.Slice(p + 6, 4));
                double y = BitConverter.ToSingle(message.Slice(p + 10, 4));
                double z = BitConverter.ToSingle(message.Slice(p + 14, 4));
                if (!Valid(x) || !Valid(y) || !Valid(z)) return;
                if (!_streams.TryGetValue(stream, out var nodes))
                {
                    if (_streams.Count >= 8) return;
                    _streams[stream] = nodes = new();
                }
                if (_stream.Length == 0) { _stream = stream; _nodes = nodes; }
                // An identical row only moves SeenAt forward and keeps its Revision; a changed
                // environment or position is stored with a new Revision.
                if (nodes.TryGetValue(entity, out var old) && old.EnvironmentId == env && old.X == x && old.Y == y && old.Z == z)
                { if (when.ToUniversalTime() > old.SeenAt) nodes[entity] = old with { SeenAt = when.ToUniversalTime() }; return; }
                if (nodes.Count >= 8192 && !nodes.ContainsKey(entity)) return;
                nodes[entity] = new(entity, env, x, y, z, ++_revision, when.ToUniversalTime());
                return;
            }
            // Counts only for an entity already tracked in the same stream, and exactly three
            // bytes must follow: reason, state, hp.
            if (message[0] != 0x35 || !_streams.TryGetValue(stream, out var live) || !live.ContainsKey(entity) || p + 3 != message.Length) return;
            byte reason = message[p], resourceState = message[p + 1], hp = message[p + 2];
            // E.g. 4,3,0 removes the row; 4,3,5 or 1,2,0 leaves it.
            if ((reason == 1 && resourceState == 1 || reason == 4 && resourceState == 3) && hp == 0)
            {
                live.Remove(entity);
                if (stream == _stream)
                {
                    if (_target == entity) _target = 0;
                    if (_candidate == entity) _candidate = 0;
                }
            }
        }
    }
    private static bool Valid(double value) => double.IsFinite(value) && Math.Abs(value) < 2_000_000;
    /// <summary>
    /// Little-endian base-128 varint, e.g. 0x96 0x01 gives 0x16 + (1 &lt;&lt; 7) = 150. A fifth
    /// byte with any top-four bit set would overflow 32 bits and fails, as does running out of
    /// bytes.
    /// </summary>
    private static bool Var(ReadOnlySpan<byte> bytes, ref int p, out uint value)
    {
        value = 0;
        for (int s = 0; s <= 28 && p < bytes.Length; s += 7)
        {
            byte b = bytes[p++];
            if (s == 28 && (b & 0xf0) != 0) return false;
            value |= (uint)(b & 0x7f) << s;
            if (b < 0x80) return true;
        }
        return false;
    }
    internal Node? Select(IReadOnlyCollection<int> selected, CubeNativePosition.Position at, DateTime now)
    {
        lock (_gate)
        {
            // Any change to the keys, including their order, clears target and candidate.
            if (!_selected!.SequenceEqual(selected)) { _selected = selected.ToArray(); _target = _candidate = 0; }
            if (_selected.Length == 0) return null;
            // Only active-stream rows whose environment maps to a selected kind key count; unknown
            // keys such as -1 match nothing.
            var candidates = _nodes.Values
                .Where(node => _catalog.ByEnvironment(node.EnvironmentId) is { } kind && _selected.Contains(kind.Key)).ToArray();
            if (candidates.Length == 0) { _target = _candidate = 0; return null; }
            double Distance(Node node) => at.Towards(node.X, node.Y, node.Z).Metres;
            var nearest = candidates.MinBy(Distance)!;
            var current = candidates.FirstOrDefault(node => node.Entity == _target);
            if (current is null) { _target = nearest.Entity; _candidate = 0; return nearest; }
            // Switching needs another node to be nearest and at least 3 metres closer, then to
            // stay nearest for a second. E.g. target 10 m, other 8 m: kept; other at 6 m at time t
            // becomes candidate, t+0.5 s still returns the target, t+1 s switches.
            if (nearest.Entity == _target || Distance(current) - Distance(nearest) < 3) { _candidate = 0; return current; }
            if (_candidate != nearest.Entity) { _candidate = nearest.Entity; _candidateSince = now; return current; }
            if (now - _candidateSince < TimeSpan.FromSeconds(1)) return current;
            _target = nearest.Entity; _candidate = 0;
            return nearest;
        }
    }
    /// <summary>
    /// Throws on the first broken rule and prints one line when all pass.
    /// </summary>
    internal static void SelfTest()
    {
        static CubeNativePosition.Position At(double x) => new(x, 0, 0, 0);
        var catalog = new GatheringCatalog();

        var radar = new GatheringRadar(catalog);
        var start = DateTime.UtcNow;
        int generalBotanical = catalog.ByEnvironment(LevelOneEnvironment)!.Key;
        radar.Observe(CreateSpawn(1, 0, 0, 1200), "one", start);
        var first = radar.Select(new[] { generalBotanical }, At(0), start) ?? throw new Exception("Resource spawn missing");
        if (At(0).Towards(first.X, first.Y, first.Z).Metres != 12) throw new Exception("Resource distance ignored height");
        radar.Observe(new byte[] { 0x3a, 0x36, 1, 2, 1, 0, 0 }, "one", start);
        if (radar.Select(new[] { generalBotanical }, At(0), start) is null) throw new Exception("Partial gather removed target");
        radar.Observe(CreateSpawn(1, 0, 0, 1200), "one", start);
        if (radar.Select(new[] { generalBotanical }, At(0), start)!.Revision != first.Revision) throw new Exception("Duplicate rediscovery");
        radar.Observe(new byte[] { 0x35, 0x36, 1, 4, 3, 0 }, "one", start);
        if (radar.Select(new[] { generalBotanical }, At(0), start) is not null) throw new Exception("Exhausted node retained");
        if (radar.Select(Array.Empty<int>(), At(0), start) is not null) throw new Exception("Empty selection found a resource");

        radar.Observe(CreateSpawn(1, 0, 0, 0), "one", start);
        radar.Observe(CreateSpawn(2, 2000, 0, 0), "one", start);
        if (radar.Select(new[] { -1, generalBotanical }, At(0), start)?.Entity != 1) throw new Exception("Resource missed in a list of several");
        // Moving to 1800 at +3 s only starts a candidate; the same spot at +4 s has waited a
        // second, so entity 2 takes over.
        if (radar.Select(new[] { generalBotanical }, At(900), start)!.Entity != 1
            || radar.Select(new[] { generalBotanical }, At(1100), start.AddSeconds(2))!.Entity != 1
            || radar.Select(new[] { generalBotanical }, At(1800), start.AddSeconds(3))!.Entity != 1
            || radar.Select(new[] { generalBotanical }, At(1800), start.AddSeconds(4))!.Entity != 2)
            throw new Exception("Resource nearest hysteresis failed");
        radar.Observe(new byte[] { 0x35, 0x36, 2, 1, 1, 0 }, "one", start);
        if (radar.Select(new[] { generalBotanical }, At(1800), start)!.Entity != 1) throw new Exception("Out-of-range resource retained");

        radar.Observe(CreateSpawn(3, 0, 0, 0), "two", start);
        if (radar.Select(new[] { generalBotanical }, At(0), start)!.Entity != 1) throw new Exception("Secondary socket replaced active world");
        // No world has begun, so nothing ages out: stream two becomes active with preloaded entity
        // 3 and stream one is discarded.
        radar.BeginWorld("two", start.AddSeconds(5));
        if (radar.Count != 1 || radar.Select(new[] { generalBotanical }, At(0), start)!.Entity != 3) throw new Exception("New world lost preloaded resources");
        radar.Observe(CreateSpawn(4, 0, 0, 0), "two", start.AddSeconds(10));
        // Entity 3, seen at start, goes; entity 4, seen at +10 s, stays.
        radar.DropBefore(start.AddSeconds(5));
        if (radar.Count != 1 || radar.Select(new[] { generalBotanical }, At(0), start)!.Entity != 4) throw new Exception("Process transition removed fresh resource");

        radar.Observe(CreateSpawn(4, 0, 0, 0), "two", start.AddSeconds(20));
        radar.DropBefore(start.AddSeconds(15));
        if (radar.Count != 1) throw new Exception("Fresh duplicate lost its timestamp");
        // Stream two already began at +5 s, so these calls are ignored.
        radar.BeginWorld("two", start.AddSeconds(18));
        if (radar.Count != 1) throw new Exception("Delayed arrival deleted later spawn");

        radar.BeginWorld("two", start.AddSeconds(30));
        if (radar.Count != 1) throw new Exception("Repeated status-position record deleted live resource");

        radar.Reset();
        radar.Observe(CreateSpawn(4, float.NaN, 0, 0), "two", start);
        radar.Observe(CreateSpawn(5, 0, 0, 0, 1200036), "two", start);
        if (radar.Count != 0) throw new Exception("Invalid position or cube treated as resource");
        radar.Observe(new byte[] { 0x34, 0x36, 0x80, 0x80, 0x80, 0x80, 0xf0 }, "two", start);
        if (radar.Count != 0 || catalog.All.Count != 72 || catalog.All.Sum(k => k.EnvironmentIds.Length) != 142)
            throw new Exception("Catalog/varint test failed");
        Console.WriteLine("Resource radar PASSED: selected kind, 3D range, progress/final/out-of-range, duplicate/session/reset, malformed/cube rejection, nearest hysteresis");
    }
    /// <summary>
    /// Matches Observe's layout: entity at 2, 0x04 and 0x00 at 3 and 4, environment at 5–7, byte 8
    /// zero, floats at 9, 13 and 17.
    /// </summary>
    internal static byte[] CreateSpawn(uint entity, float x, float y, float z, int environment = LevelOneEnvironment)
    {
        if (entity >= 128) throw new Exception("Fixture varint out of bounds");
        byte[] message = new byte[0x15];
        message[0] = 0x34; message[1] = 0x36; message[2] = (byte)entity; message[3] = 4; message[5] = (byte)environment; message[6] = (byte)(environment >> 8); message[7] = (byte)(environment >> 16);
        BitConverter.GetBytes(x).CopyTo(message, 9); BitConverter.GetBytes(y).CopyTo(message, 13); BitConverter.GetBytes(z).CopyTo(message, 17);
        return message;
    }

    internal sealed record Node(uint Entity, int EnvironmentId, double X, double Y, double Z, long Revision, DateTime SeenAt = default);
}
