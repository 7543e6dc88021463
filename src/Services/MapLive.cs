/*
 * Tracks the NPCs and field objects of the current map from a stream of binary messages, each
 * beginning with a two-byte little-endian opcode. Observe parses each message with Parse, which
 * walks the message with the Reader cursor and accepts it only if every byte is used and the
 * coordinates are sane. It then applies the result under one lock to a per-stream World. A map
 * enter resets the stream's world and drops all other streams. Npcs and Objects return snapshots
 * of the active world. SelfTest replays captured messages to pin down this behaviour.
 */
using System.Buffers.Binary;
using BinaryPrimitives = System.Buffers.Binary.BinaryPrimitives;

namespace AionDropTracker.Services;

/// <summary>
/// Live map view: every NPC and actor object the current map spawned, with its position that
/// updates as things move. Rebuilt wholesale when the player enters a map (21 36) and then kept
/// in step from the zone's own broadcasts.
///
/// 34 36 / 35 36 are how field props appear and disappear (bonfires, fountains, camps).
/// A packet that does not parse to its exact end is dropped.
/// </summary>
internal sealed class MapLive
{
    /// <summary>
    /// At holds the UTC time of the NPC's last appearance or move.
    /// </summary>
    internal readonly record struct Npc(uint Entity, int NpcId, float X, float Y, float Z, DateTime At);

    /// <summary>
    /// AchievementId stays 0 unless the appear message's flag 0x8 carried one.
    /// </summary>
    internal readonly record struct EnvObject(uint Entity, int ObjectId, float X, float Y, float Z,
                                              int AchievementId, DateTime At);

    /// <summary>One stream's worth of entities, keyed by entity id.</summary>
    private sealed class World
    {
        /// <summary>
        /// Counts every parsed appear on this stream, stored or not; it is read only to pick the
        /// active stream before any map enter.
        /// </summary>
        internal int Appears;
        internal readonly Dictionary<uint, Npc> Npcs = [];
        internal readonly Dictionary<uint, EnvObject> Objects = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, World> _streams = [];
    /// <summary>
    /// The empty string means no map enter has been seen yet, and Active switches to the
    /// busiest-stream rule while it holds.
    /// </summary>
    private string _mapStream = "";
    private int _mapId;
    private DateTime _mapAt;
    /// <summary>
    /// Null until the first accepted map enter, and again after Reset.
    /// </summary>
    private (float X, float Y, float Z, float Yaw)? _enter;

    internal int MapId { get { lock (_gate) return _mapId; } }
    internal DateTime MapAt { get { lock (_gate) return _mapAt; } }
    internal (float X, float Y, float Z, float Yaw)? EnterPosition { get { lock (_gate) return _enter; } }

    /// <summary>
    /// Raised with map id, stream and UTC time for each accepted map enter, after the gate is
    /// released, so handlers never run while the lock is held.
    /// </summary>
    internal event Action<int, string, DateTime>? MapEntered;

    /// <summary>
    /// Applies one message to the state; a message Parse rejects (Code 0) changes nothing and
    /// raises no event.
    /// </summary>
    internal void Observe(ReadOnlySpan<byte> message, string stream, DateTime when)
    {
        // Parsing touches no shared state, so it runs before the lock is taken.
        Msg m = Parse(message);
        if (m.Code == 0) return;
        when = when.ToUniversalTime();
        lock (_gate)
        {
            // The opcode is the first two bytes read little-endian, so bytes 21 36 give 0x3621,
            // which is 13857.
            if (m.Code == 13857)                        // 21 36: a map change
            {
                // Re-entering the same map on the same stream keeps its world; anything else
                // starts it over, and every other stream's world is dropped.
                if (stream != _mapStream || m.Id != _mapId) _streams.Remove(stream);
                // The key list is copied with ToArray first because the dictionary cannot be
                // changed while its keys are enumerated.
                foreach (string key in _streams.Keys.Where(k => k != stream).ToArray())
                    _streams.Remove(key);
                // TryAdd leaves a kept world in place and creates an empty one when the world was
                // just removed or never existed.
                _streams.TryAdd(stream, new World());
                (_mapStream, _mapId, _mapAt, _enter) =
                    (stream, m.Id, when, (m.X, m.Y, m.Z, m.Yaw));
            }
            else if (WorldOf(stream) is { } world)
                switch (m.Code)
                {
                    case 13889:                         // 41 36
                        world.Appears++;
                        // Appears whose flags carry any of bits 0x0010, 0x0020 or 0x0040 are
                        // counted but not stored. Once 4096 NPCs are held, new keys are ignored
                        // while known keys still update.
                        if (!m.Owned && (world.Npcs.Count < MaxEntities || world.Npcs.ContainsKey(m.Key)))
                            world.Npcs[m.Key] = new Npc(m.Key, m.Id, m.X, m.Y, m.Z, when);
                        break;
                    // Removing an unknown key is a no-op.
                    case 13890: world.Npcs.Remove(m.Key); break;
                    // Unknown keys are ignored here, so a move never creates an NPC, and objects
                    // are never moved.
                    case 14106 or 14107 or 14108:       // 1A 37, 1B 37, 1C 37
                        // Only NPCs already known are moved.
                        if (world.Npcs.TryGetValue(m.Key, out Npc tracked))
                            world.Npcs[m.Key] = tracked with { X = m.X, Y = m.Y, Z = m.Z, At = when };
                        break;
                    case 13876:                         // 34 36
                        // Same cap as for NPCs: a new object past 4096 is dropped, while a known
                        // one is overwritten.
                        if (world.Objects.Count < MaxEntities || world.Objects.ContainsKey(m.Key))
                            world.Objects[m.Key] = new EnvObject(
                                m.Key, m.Id, m.X, m.Y, m.Z, m.Achievement, when);
                        break;
                    case 13877:                         // 35 36
                        world.Objects.Remove(m.Key);
                        break;
                }
        }
        // The test repeats the parsed code, which is immutable, so this needs no lock.
        if (m.Code == 13857) MapEntered?.Invoke(m.Id, stream, when);
    }

    /// <summary>The map the player stands in now.</summary>
    internal Npc[] Npcs() { lock (_gate) return Active()?.Npcs.Values.ToArray() ?? []; }

    /// <summary>
    /// Returns a copy, so callers can enumerate it without the lock; with no active world the
    /// result is an empty array.
    /// </summary>
    internal EnvObject[] Objects() { lock (_gate) return Active()?.Objects.Values.ToArray() ?? []; }

    /// <summary>
    /// Clears all streams and returns MapId to 0, MapAt to default and EnterPosition to null, as if
    /// nothing had been observed.
    /// </summary>
    internal void Reset()
    {
        lock (_gate)
        {
            _streams.Clear();
            (_mapStream, _mapId, _mapAt, _enter) = ("", 0, default, null);
        }
    }

    /// <summary>The stream of the last map enter; before any map enter, whichever stream
    /// saw the most NPC appearances.</summary>
    private World? Active() => _mapStream.Length > 0
        ? _streams.GetValueOrDefault(_mapStream)
        : _streams.Values.MaxBy(static w => w.Appears);

    /// <summary>
    /// Returns the stream's world, creating it on first sight while fewer than 8 streams exist;
    /// past that, null makes Observe drop the message.
    /// </summary>
    private World? WorldOf(string stream)
    {
        if (_streams.TryGetValue(stream, out World? current)) return current;

        // Bounds the table against a game that opens sockets forever.
        return _streams.Count < MaxStreams ? _streams[stream] = new World() : null;
    }

    /// <summary>
    /// Cap on NPCs and, separately, on objects held per world.
    /// </summary>
    private const int MaxEntities = 4096;
    private const int MaxStreams = 8;

    /// <summary>
    /// Returns default (Code 0) for anything it cannot read exactly. Each branch reads or skips
    /// every field in order, because a wrong size anywhere shifts the cursor and fails the final
    /// End check.
    /// </summary>
    private static Msg Parse(ReadOnlySpan<byte> b)
    {
        // Fewer than three bytes means an opcode and nothing else, which no branch accepts.
        if (b.Length < 3) return default;
        int op = b[0] | (b[1] << 8);
        Reader r = new(b);
        Msg m;

        // 21 36: map enter.
        if (op == 13857)
        {
            // Map enters under 44 bytes are rejected before reading, which is how the 10-byte
            // variant in SelfTest fails.
            if (b.Length < 44) return default;
            r.Skip(4);
            int map = r.I32();
            r.Skip(8);
            var (x, y, z) = r.Pos();
            float yaw = r.F32();
            r.Skip(10);
            // Skips a counted list of 13-byte records; Count fails the read when the count could
            // not fit in the bytes left.
            r.Skip(13 * r.Count(13));
            r.Var();
            r.Str();
            r.Skip(1);
            m = new Msg(op, 0, map, x, y, z, yaw);
            // Yaw is checked here because the final validation covers only X, Y and Z.
            if (!float.IsFinite(yaw)) return default;   // a position that is garbage
        }

        // SYS_CREATURE_APPEAR.
        else if (op == 13889)
        {
            uint key = r.Var();
            // These 16 flag bits decide which optional blocks follow; each bit test below must
            // stay in field order.
            int flags = r.U16();

            int npcId = Desc(ref r);
            var (x, y, z) = State(ref r);
            // Abnormal entries are parsed only to move the cursor past them, and each is assumed
            // to take at least 23 bytes.
            for (int i = r.Count(23); i > 0; i--) Abnormal(ref r);

            r.Skip(Opt(flags, 0, 1, 1, 1));                                   // SIMPLE GearFlags PartLook
            if ((flags & 0x0008) != 0) r.Bool();                              // SIMPLE PartsOnOff
            if ((flags & 0x0010) != 0) r.Skip(4);                             // SIMPLE skill id
            if ((flags & 0x0020) != 0) Desc(ref r);                           // schema 09-02 SpawnInfo
            if ((flags & 0x0040) != 0)                                        // schema 07-02 United
            {
                r.Skip(8);                                                    // SIMPLE group id
                r.Str();                                                      // STRING GroupName
                r.Skip(1 + 16);                                               // SIMPLE request + RaiderGroupInfo
                r.Str();                                                      // STRING RaidInformation
            }
            r.Skip(6 * r.Count(6) + 4);                                       // effects, WCell appearance
            r.Skip(Opt(flags, 7, 8, 4));                                      // SIMPLE battle stats
            if ((flags & 0x0200) != 0) Groggy(ref r);                         // SIMPLE groggy stats
            r.Skip(Opt(flags, 10, 9, 8, 4, 4));                               // SIMPLE keys..category
            // SIMPLE spawnObjectId + STRING teachNotice, read when the packet goes on or
            // the arena bits are set.
            if (!r.End || (flags & 0xC000) != 0)
                r.Skip(4 * r.Count(4) + Opt(flags, 14, 8, 4));

            // Owned is set from the same three bits that gate the skill id, SpawnInfo and United
            // blocks, and Observe skips such appears.
            m = new Msg(op, key, npcId, x, y, z, Owned: (flags & 0x0070) != 0);
        }

        // SYS_CREATURE_DISAPPEAR.
        else if (op == 13890)
        {
            uint key = r.Var();
            int flags = r.U8();
            // One fixed byte, plus 4 more when flag bit 0 is set.
            r.Skip(1 + Opt(flags, 0, 4));                                      // SIMPLE EDisappearType
            m = new Msg(op, key, 0, 0, 0, 0);
        }

        // SYS_CREATURE_MOVE.
        else if (op == 14106)
        {
            uint key = r.Var();
            int flags = r.U8();
            r.Skip(1 + Opt(flags, 0, 1));                                     // SIMPLE moveType
            var (x1, y1, z1) = r.Pos();
            // Both skipped bytes are fixed and sit between the position and the optional blocks.
            r.Skip(2);                                  // turn byte + rotation state
            if ((flags & 0x2) != 0) { r.Skip(16); r.Var(); }
            if ((flags & 0x4) != 0) r.Bool();
            r.Skip(Opt(flags, 3, 8));                                         // SIMPLE velocity
            m = new Msg(op, key, 0, x1, y1, z1);
        }

        // SYS_CREATURE_MOVE_CONTROL.
        else if (op is 14107 or 14108)
        {
            uint key = r.Var();
            byte f = r.U8();
            // This flag and the one under bit 4 share one packed byte, read here before the
            // position, because Bool keeps its byte across other reads.
            if ((f & 1) != 0) r.Bool();
            var (x2, y2, z2) = r.Pos();
            r.Skip(4);
            if ((f & 2) != 0) { r.Skip(16); r.Var(); r.Var(); }
            if ((f & 4) != 0) r.Bool();
            m = new Msg(op, key, 0, x2, y2, z2);
        }

        // SYS_ACTOR_APPEAR / SYS_ACTOR_DISAPPEAR.
        else if (op == 13876)
        {
            uint key = r.Var();
            int flags = r.U8();

            int objectId = Desc(ref r);
            var (x1, y1, z1) = r.Pos();
            r.Skip(9);                                  // heading, rotX, rotY, arateLevel, startMm
            r.Bool();
            // The fixed and optional block sizes are summed into one skip: 13, 8 if bit 0 is set,
            // 4, 8 and 4 for bits 1 and 2, then 1 and 1.
            r.Skip(13 + Opt(flags, 0, 8) + 4 + Opt(flags, 1, 8, 4) + 1 + 1);
            int ach = (flags & 0x8) != 0 ? r.I32() : 0;
            r.Var();
            m = new Msg(op, key, objectId, x1, y1, z1, Achievement: ach);
        }
        else if (op == 13877)
        {
            uint key = r.Var();
            r.Skip(2);
            r.Var();
            m = new Msg(op, key, 0, 0, 0, 0);
        }
        else return default;

        // Every branch must end exactly on the last byte. Every message except a map enter needs a
        // non-zero key, and removals pass the coordinate check with their zero coordinates.
        if (r.End && (op == 13857 || m.Key != 0) && Valid(m.X) && Valid(m.Y) && Valid(m.Z)) return m;
        return default;
    }

    /// <summary>
    /// Rejects NaN, infinities and any coordinate beyond 2,000,000 in magnitude.
    /// </summary>
    private static bool Valid(float value) => float.IsFinite(value) && Math.Abs(value) <= 2_000_000;

    /// <summary>
    /// Sums sizes[i] for each set flag bit first + i; for example, Opt(5, 0, 4, 8, 2) adds sizes
    /// for bits 0 and 2, giving 4 + 2 = 6.
    /// </summary>
    private static int Opt(int flags, int first, params ReadOnlySpan<byte> sizes)
    {
        int n = 0;
        for (int i = 0; i < sizes.Length; i++)
            if ((flags >> (first + i) & 1) != 0) n += sizes[i];
        return n;
    }

    /// <summary>Desc: flags(1), pcid string, id(4), ProfessionalType(1), species(1),
    /// class(5), grade(1). Returns the id.</summary>
    private static int Desc(ref Reader r)
    {
        int f = r.U8();
        if ((f & 1) != 0) r.Str();
        int id = r.I32();
        // Bits 1 to 4 of the Desc flags add 1, 1, 5 and 1 bytes; flags 0b1010 add 1 + 5 = 6.
        r.Skip(Opt(f, 1, 1, 1, 5, 1));
        return id;
    }

    /// <summary>Returns the State's position.</summary>
    private static (float X, float Y, float Z) State(ref Reader r)
    {
        // Sixteen flag bits gate optional blocks in three runs, starting at bits 0, 6 and 11, with
        // bit 10 gating a varint.
        int flags = r.U16();
        var (x, y, z) = r.Pos();
        r.Skip(6 + Opt(flags, 0, 12, 4, 2, 12, 12, 4) + 1);
        // These varints are skipped for length only; their values are discarded.
        r.Var64();                                  // flag2
        r.Var64();                                  // spamBlockEndTime
        // 52-byte combat attribute bundle.
        r.Skip(52 + Opt(flags, 6, 1, 4, 1, 1));
        if ((flags & 0x400) != 0) r.Var();
        r.Skip(Opt(flags, 11, 4, 4, 1, 4, 4));
        return (x, y, z);
    }

    /// <summary>
    /// Reads only to move the cursor past one entry; nothing from it is kept.
    /// </summary>
    private static void Abnormal(ref Reader r)
    {
        int flags = r.U8();
        r.Var();
        r.Skip(20);
        if ((flags & 1) != 0) r.Var();
        r.Skip(1 + Opt(flags, 1, 4));                               // ESkillEffectType
        r.Bool();
        if ((flags & 0x4) != 0) r.Var();
        r.Skip(Opt(flags, 3, 4, 12));                               // 0x8 schema 06-01, 0x10 floats
    }

    /// <summary>
    /// Skip-only, like Abnormal; the two Bool calls may share a packed byte with earlier flags.
    /// </summary>
    private static void Groggy(ref Reader r)
    {
        int flags = r.U8();
        r.Skip(1 + Opt(flags, 0, 4, 4, 4, 8, 8));                   // skills, times, the Q16.16 rate
        r.Bool();
        r.Skip(Opt(flags, 5, 8));                                   // LifetimeSkillInfo id
        r.Bool();
    }

    /// <summary>
    /// Captured messages that SelfTest replays; what each one must parse to is stated only by the
    /// checks there.
    /// </summary>
    private const string HexEnter = "21360100000056040000FA0D9A0000000000D9C0D8C73B0EB3C70065214770C29C430000000000000000000000000000";
    private const string HexEnterClient = "213670B8F3D2106D2FD4";
    private const string HexNpc0208 = "41368DB70185210031672C000802616DA74738B49EC819E8EE4642CA9D41070E0AC9783D8463B23C58F1303C01AF24AF24640000006400000000000000000000000000000000000000640000006400000001000000000000000000000000000000000000000E0008010014000000622BA8A425BFEC205BD40D00602BA8C2";
    private const string HexNpc0208Tags = "4136C5D30185210031672C000802E9149448657E12C6AD8F5947968D8542762F9C81A13CABE83B3D8C6C3CBB01AF24AF24640000006400000000000000000000000000000000000000640000006400000001000000000000000000000000000000000000000E0008010014000000622BA8A425BFEC2031085700602BA8C200";
    private const string HexNpcPlain = "41368DD0010520001F9F240000023E04BDC7A6E0E7C700B401470C4DA943C9F00132326400000064000000000000000000000000000000000000000000000000000000010000000000000000000000000000000000000006000201000100000070C0309F00";
    private const string HexStop = "1A378DD001000035FBBCC72CE4E7C700B40147D2F0";
    private const string HexNpcAbnormals = "4136EB80010D2000FB032D00000227E3CAC7229FFBC70080074752374C4338910180DAC40980DAC40964000000640000000000000000000000000000000000000050C3000050C3000001000000000000000000000000000000000000000402110181969800FFFFFFFFFFFFFFFF8075D52ABB030000EB800101044FB1C1C7CC8BFBC700430647110284969800FFFFFFFFFFFFFFFF8075D52ABB030000EB8001014FB1C1C7CC8BFBC7004306470201002D0000003682534A";
    private const string HexGone = "4236EB80010001";
    private const string HexSummon = "41368CF7021D1000C08E2C000802813FB3C7330DE2C72FD7024767018A4346C49D85C942A43A6FC4092988C301E61BE61BF9050000F9050000000000000000000000000000A086010064000000F04902000100000000000000A086010000000000400D030002011101E3309A09FFFFFFFFFFFFFFFF8075D52ABB030000AB530802554568C7EB07FAC6008469460901AB29000002CD00F2030000D0002D01000016000000E31D0300";
    private const string HexStart = "1B379C1105039771C2C7B512F5C792630647A1AA94AA";
    private const string HexObject = "343694B2010C0081D9130000B5B8C7802EECC7009D014700000000000000000101014213EA0AA101000000000000000000005D79BFAD0900B180730700";
    private const string HexObject2 = "3436A680020C0081D913006FABCFC78CB8F0C700280F470000000000409243010101C017EA0AA1010000000000000000000055232DC509000381730700";
    private const string HexObject2Gone = "3536A68002010100";

    /// <summary>Pinned against captured messages: stream choice, map enter, NPC and object
    /// lifetimes and moves, and rejection of malformed messages.</summary>
    internal static void SelfTest()
    {
        // Decodes a hex string from the capture constants into bytes.
        static byte[] H(string hex) => Convert.FromHexString(hex);

        static void Check(bool ok, string what)
        {
            // The first failing check throws, so later checks never run on a broken state.
            if (!ok) throw new Exception("MapLive self-test failed: " + what);
        }

        DateTime t0 = new(2026, 10, 5, 19, 49, 46, DateTimeKind.Utc);
        // A fresh instance, so earlier calls cannot affect the stream choice tested next.
        MapLive m = new();

        // Before any 21 36 the busiest stream stands.
        m.Observe(H(HexNpc0208), "b", t0);
        // Stream b sees one appear and stream a sees two, so a has the higher Appears count and
        // becomes active.
        m.Observe(H(HexNpcPlain), "a", t0);
        m.Observe(H(HexNpcAbnormals), "a", t0);
        Check(m.Npcs().Select(n => n.NpcId).Order().SequenceEqual([2400031, 2950139]),
              "before 21 36 the busiest stream is active");

        (int, string, DateTime) seen = default;
        m.MapEntered += (map, stream, at) => seen = (map, stream, at);
        // The handler records the last event, so an unchanged seen proves a rejected enter raised
        // nothing.
        m.Observe(H(HexEnterClient), "b", t0);
        Check(m.MapId == 0 && seen.Item1 == 0, "10-byte 21 36 record rejected");
        // Dropping the final byte must fail the parse, so MapId stays at its initial 0.
        m.Observe(H(HexEnter)[..^1], "b", t0);
        Check(m.MapId == 0, "truncated 21 36 rejected");
        m.Observe(H(HexEnter), "b", t0.AddSeconds(1));
        Check(m.MapId == 1110 && m.MapAt == t0.AddSeconds(1) && seen == (1110, "b", t0.AddSeconds(1)),
              "21 36 map id and event");
        var enter = m.EnterPosition;
        Check(enter is { } e && Approx(e.X, -110977.7f) && Approx(e.Y, -91676.5f)
                             && Approx(e.Z, 41317f) && Approx(e.Yaw, 313.5f), "21 36 position");
        // The enter on b removed stream a and gave b an empty world, which is now active through
        // _mapStream.
        Check(m.Npcs().Length == 0, "new map stream starts empty and is active");

        m.Observe(H(HexNpc0208), "b", t0);
        m.Observe(H(HexNpc0208Tags), "b", t0);
        var npcs = m.Npcs();
        Check(npcs.Length == 2 && npcs.All(n => n.NpcId == 2910001)
              && npcs.Any(n => n.Entity == 23437 && Approx(n.X, 85722.76f)),
              "41 36 with State 0x0208");

        m.Observe(H(HexSummon), "b", t0);
        Msg summon = Parse(H(HexSummon));
        // Parsed directly to show the summon is read as an appear, while Observe left the count at
        // 2 because it is Owned.
        Check(summon.Code == 13889 && m.Npcs().Length == 2, "summon parsed and skipped");

        m.Observe(H(HexNpcPlain), "b", t0);
        m.Observe(H(HexStop), "b", t0.AddSeconds(2));
        // The 1A 37 message replaces only the position and time, so NpcId and Entity survive from
        // the appear.
        var moved = m.Npcs().Single(n => n.Entity == 26637);
        Check(moved.NpcId == 2400031 && Approx(moved.X, -96758.4f) && Approx(moved.Y, -118728.3f)
              && moved.At == t0.AddSeconds(2), "1A 37 moves a known NPC");

        m.Observe(H(HexNpcAbnormals), "b", t0);
        Check(m.Npcs().Any(n => n.Entity == 16491 && n.NpcId == 2950139), "41 36 with abnormals and no tags count");
        m.Observe(H(HexGone), "b", t0);
        // After the removal three remain: the two tagged NPCs and the plain one.
        Check(m.Npcs().Length == 3 && m.Npcs().All(n => n.Entity != 16491), "42 36 removes");

        // SYS_CREATURE_MOVE_CONTROL with two packed bools.
        MapLive.Msg ctrl = Parse(H(HexStart));
        // Parsed without Observe; the Z and key check that both packed flags were read from one
        // shared byte.
        Check(ctrl.Code == 14107 && ctrl.Key == 2204 && Approx(ctrl.Z, 34403.6f), "1B 37 with two packed bools");

        // A message with a byte past its end is rejected whole.
        m.Observe(H("423632B101010000003736AD02BB5400000000000080C3FF0BFF"), "b", t0);
        Check(m.Objects().Length == 0, "trailing byte rejected");

        // Bonfires and the like: appear and disappear without an NPC behind them.
        m.Observe(H(HexObject), "b", t0);
        m.Observe(H(HexObject2), "b", t0);
        var fire = m.Objects().Single(o => o.Entity == 22804);
        // The length check keeps the capture at the 61 bytes the parse was pinned against.
        Check(fire.ObjectId == 1300865 && fire.AchievementId == 125010097
              && H(HexObject).Length == 61, "34 36 r=12 object");
        m.Observe(H(HexObject2Gone), "b", t0);
        Check(m.Objects().Length == 1, "35 36 removes");

        // Re-entering the same map keeps the entities; another map clears them.
        m.Observe(H(HexEnter), "b", t0.AddSeconds(3));
        Check(m.Npcs().Length == 3 && m.Objects().Length == 1, "same map on the same stream keeps entities");

        byte[] other = H(HexEnter);
        // Byte 6 is the low byte of the map id (opcode 2, then skip 4), and the check expects map
        // 1111.
        other[6] = 87;
        m.Observe(other, "b", t0.AddSeconds(4));
        Check(m.MapId == 1111 && m.Npcs().Length == 0 && m.Objects().Length == 0, "map change clears");

        // A NaN position is rejected whole.
        byte[] nanPos = H(HexEnter);
        // Bytes 18 to 21 hold X (2 + 4 + 4 + 8); setting all of them to 0xFF gives a NaN, which
        // Valid rejects.
        nanPos[18] = nanPos[19] = nanPos[20] = nanPos[21] = 255;
        m.Observe(nanPos, "b", t0.AddSeconds(5));
        Check(m.MapId == 1111, "NaN position rejected");

        m.Reset();
        Check(m.MapId == 0 && m.EnterPosition is null && m.Npcs().Length == 0, "reset");

        Console.WriteLine("MapLive PASSED: 21 36 map/position, 41 36 (0x0208, abnormals, missing tags, summon), 42 36, 1A/1B 37, 34/35 36, stream choice, truncated/trailing/NaN rejection");
    }

    /// <summary>
    /// Tolerance of one unit, enough to compare coordinates captured at float precision.
    /// </summary>
    internal static bool Approx(float a, float b) => Math.Abs(a - b) < 1f;

    /// <summary>
    /// True when the message decodes to one of the handled shapes with every check passed.
    /// </summary>
    internal static bool Parses(ReadOnlySpan<byte> message) => Parse(message).Code != 0;

    /// <summary>
    /// Code 0 (the default) marks a rejected message. Key is the entity varint, and Id holds the
    /// map, NPC or object id depending on Code.
    /// </summary>
    private readonly record struct Msg(
        int Code,
        uint Key,
        int Id,
        float X,
        float Y,
        float Z,
        float Yaw = 0f,
        int Achievement = 0,
        bool Owned = false);

    /// <summary>
    /// Cursor over one message. Once any read runs past the end, every later read returns 0, false
    /// or NaN, and End stays false.
    /// </summary>
    private ref struct Reader(ReadOnlySpan<byte> b)
    {
        private readonly ReadOnlySpan<byte> _b = b;
        /// <summary>
        /// Starts after the two opcode bytes.
        /// </summary>
        private int _p = 2;
        /// <summary>
        /// -1 means no packed-bool byte is open; otherwise it is the index of the byte that Bool is
        /// drawing bits from.
        /// </summary>
        private int _bitAt = -1;
        private int _bit;
        private bool _ok = b.Length >= 2;

        internal readonly bool End => _ok && _p == _b.Length;

        private int Take(int n)
        {
            // The comparison with n > length - position avoids overflowing the position when n is
            // large.
            if (!_ok || n < 0 || n > _b.Length - _p) { _ok = false; return -1; }
            _p += n;
            return _p - n;
        }

        internal void Skip(int n) => Take(n);
        internal byte U8() { int i = Take(1); return i < 0 ? (byte)0 : _b[i]; }
        internal ushort U16() { int i = Take(2); return i < 0 ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(_b[i..]); }
        internal int I32() { int i = Take(4); return i < 0 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(_b[i..]); }
        internal float F32() { int i = Take(4); return i < 0 ? float.NaN : BinaryPrimitives.ReadSingleLittleEndian(_b[i..]); }
        internal (float, float, float) Pos() => (F32(), F32(), F32());

        internal uint Var()
        {
            uint x = 0;
            for (int shift = 0; shift <= 28; shift += 7)
            {
                int i = Take(1);
                if (i < 0) return 0;
                // A fifth byte can carry only the top 4 bits of 32, so any value above 15 fails
                // the read.
                if (shift == 28 && _b[i] > 15) break;       // would overflow 32 bits
                // Seven data bits per byte, low group first; bytes 0x8D 0x01 give 13 + (1 << 7) =
                // 141.
                x |= (uint)(_b[i] & 0x7F) << shift;
                if (_b[i] < 0x80) return x;
            }
            // Reached only after a break on the fifth byte or when the fifth byte still has its
            // continuation bit set.
            _ok = false;
            return 0;
        }

        internal void Var64()
        {
            for (int i = 0; i < 10; i++)
            {
                int p = Take(1);
                // Ends on the first byte below 0x80; ten continuation bytes in a row fail the
                // read.
                if (p < 0 || _b[p] < 0x80) return;
            }
            _ok = false;
        }

        internal void Str()
        {
            uint n = Var();
            // Lengths above int.MaxValue are clamped so Take fails rather than receiving a
            // negative length.
            Take(n > int.MaxValue ? int.MaxValue : (int)n);
        }

        internal int Count(int minBytes)
        {
            uint n = Var();
            // Division avoids overflowing n * minBytes; with 10 bytes left and 13-byte items, any
            // count above 0 fails.
            if (n > (uint)(_b.Length - _p) / minBytes) { _ok = false; return 0; }
            return (int)n;
        }

        internal bool Bool()
        {
            // A new byte is taken only when none is open, so up to eight Bool calls share one byte
            // even with other reads between them.
            if (_bitAt < 0)
            {
                _bitAt = Take(1);
                _bit = 0;
                if (_bitAt < 0) return false;
            }
            bool v = ((_b[_bitAt] >> _bit) & 1) != 0;
            // After the eighth bit, the next Bool takes a fresh byte.
            if (++_bit == 8) _bitAt = -1;
            return v;
        }
    }
}
