/*
 * Decodes raw game packets into combat hits, heals, buff events, HP points, party rosters, room
 * data and power values, each reader checking the two opening header bytes first. TryRead and
 * TryReadHeal send 04 38 and 05 38 packets through the strict Direct and Periodic readers, which
 * read through the bounds-checking Wire cursor and must end exactly at the packet's end. When a
 * strict reader reports a shape mismatch through the thread-static _layout flag, TryRead retries
 * with the tolerant Legacy readers and counts the retry in LayoutFallbacks. Effect kinds come from
 * an embedded tab-separated table loaded on first use, and SelfTest runs fixed sample packets
 * through the readers, throwing on the first wrong result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// Reads the game's combat packets: <c>04 38</c> direct hits, <c>05 38</c>
/// periodic ticks, and the buff, cast, roster, room and power packets around them.
/// </summary>
/// <remarks>
///   <code>04 38</code> — a direct hit:
///     target(varint) flags(u16) actor(varint) skill(u32) u8 [u32 if 0x01]
///     result(u8) [6 bits, varint, bit, u8 if 0x02] effect(u32) u32 varint
///     [damage(varint) if 0x04], then one known field per further flag.
///     The packet must be read exactly to its end.
///   <code>05 38</code> — a periodic tick:
///     target(varint) flags(u8) actor(varint) uid(varint) effect(u32)
///     [varint if 0x01] [amount(varint) if 0x02] [u32 list if 0x04]
///     [skill(u32) if 0x08] [id if 0x10] [u32 if 0x20] [u32 if 0x40].
///   Healing uses the same packets; <see cref="TryReadHeal"/> reads it apart
///   from <see cref="TryRead"/>'s hits. A packet that runs past its end falls
///   back to the older tolerant layouts while <see cref="StrictFallback"/> is set.
/// </remarks>
internal static class CombatPackets
{
    /// <summary>
    /// Set by Direct and Periodic only when the packet's shape is wrong (unknown flag bits, or a
    /// read that does not end exactly at the buffer's end), never when a well-formed packet is
    /// rejected for its content. TryRead clears it before each strict attempt and falls back only
    /// when it is set. Being thread-static, a reader on one thread never sees another thread's
    /// flag.
    /// </summary>
    [ThreadStatic]
    private static bool _layout;

    /// <summary>
    /// Counts packets taken by the tolerant layouts, from both TryRead's fallback and LegacyHp. It
    /// is raised with Interlocked.Increment so increments from several threads are not lost.
    /// </summary>
    internal static long LayoutFallbacks;

    /// <summary>The ordeal map, whose room packet carries its stage affixes.</summary>
    internal const int TrialMap = 600074;
    /// <summary>
    /// Built once, on the first call to PeriodicKind, DirectKind or SpiritSkill. Each line holds a
    /// kind, a numeric effect id and a value, separated by tabs, and only the value's first
    /// character is kept. If the resource is missing, the exception surfaces at that first call.
    /// </summary>
    private static readonly Lazy<(Dictionary<uint, char> Periodic, Dictionary<uint, char> Direct, Dictionary<uint, char> Spirits)> Effects = new(() =>
    {
        var p = new Dictionary<uint, char>();
        var d = new Dictionary<uint, char>();
        var m = new Dictionary<uint, char>();
        // P: periodic effects, N: spirit skills, anything else: direct effects
        using var s = typeof(CombatPackets).Assembly.GetManifestResourceStream("AionDropTracker.meter_effects.txt")!;
        using var r = new StreamReader(s);
        string? line;
        while ((line = r.ReadLine()) is not null)
        {
            var c = line.Split('\t');
            // The list pattern needs exactly three columns. Lines with more or fewer columns, or
            // with an id that is not a uint, are skipped. A repeated id keeps the value from its
            // last line.
            if (c is not [var k, var i, var v] || !uint.TryParse(i, out var id)) continue;
            (k == "P" ? p : k == "N" ? m : d)[id] = v[0];
        }
        // The order (p, d, m) must match the field order Periodic, Direct, Spirits in the Lazy's
        // tuple type.
        return (p, d, m);
    });

    /// <summary>When set (the default), a periodic effect missing from the
    /// effect table counts as damage; DBAION2_METER_UNKNOWN_DOT=0 turns this off.</summary>
    internal static bool UnknownPeriodicIsDamage
        = Environment.GetEnvironmentVariable("DBAION2_METER_UNKNOWN_DOT") != "0";

    /// <summary>When set (the default), a packet the exact layouts reject for running
    /// past its end is read by the older tolerant layouts and counted in
    /// <see cref="LayoutFallbacks"/>. Set DBAION2_METER_STRICT_ONLY=1 to turn this off.</summary>
    internal static bool StrictFallback = Environment.GetEnvironmentVariable("DBAION2_METER_STRICT_ONLY") != "1";

    /// <summary>
    /// The first byte is the entry count. Each entry is an 8-byte id, then one pad byte only for
    /// entries 0, 4, 8 and so on, then 4 bytes of which the first three are returned. For example,
    /// entry 0 has its id at bytes 1 to 8, padding at 9 and values at 10 to 12, and the next entry
    /// starts at 14. A repeated id keeps its last values.
    /// </summary>
    internal static Dictionary<ulong, (int, int, int)> ReadScores(byte[] body)
    {
        var scores = new Dictionary<ulong, (int, int, int)>();
        // A first byte of 0x80 or more is refused, so the count is always 0 to 127.
        if (body.Length == 0 || body[0] >= 0x80) return scores;
        int p = 1;
        int count = body[0];
        for (int i = 0; i < count; i++)
        {
            int pad = i % 4 == 0 ? 1 : 0;
            // The loop stops at the first entry that would run past the end, returning whatever
            // entries were read before it.
            if (p + 8 + pad + 4 > body.Length) break;
            // BitConverter uses the machine's byte order, unlike the little-endian
            // BinaryPrimitives reads elsewhere in the class.
            ulong id = BitConverter.ToUInt64(body, p);
            p += 8 + pad;
            scores[id] = (body[p], body[p + 1], body[p + 2]);
            p += 4;
        }
        return scores;
    }

    /// <summary>
    /// Starting at p, this skips two bytes and reads a varint length followed by that many UTF-8
    /// bytes as the name, with trailing NULs trimmed. It then skips a second field by its own
    /// varint length, skips two more bytes, and reads a final varint as the second value. An empty
    /// name with 0 is returned when the name does not fit.
    /// </summary>
    internal static (string Name, uint) KillerOf(byte[] body, int p)
    {
        p += 2;
        if (p >= body.Length) return ("", 0);
        // A length above int.MaxValue wraps negative in the cast, which the next check rejects.
        int length = (int)VarU32(body, ref p);
        if (length < 0 || p + length > body.Length) return ("", 0);
        string name = Encoding.UTF8.GetString(body, p, length).TrimEnd('\0');
        p += length;
        // VarU32 stops quietly at the buffer's end, so a cut-off packet only yields a smaller or
        // zero value here, never an exception.
        p += (int)VarU32(body, ref p);
        p += 2;
        // When the last varint would start outside the buffer, the second value falls back to 0
        // while the name is still returned.
        return (name, p >= 0 && p < body.Length ? VarU32(body, ref p) : 0);
    }

    /// <summary>
    /// Returns only damage hits. A first byte of 4 goes to Direct and 5 to Periodic. Any other
    /// first byte returns false without a fallback, because _layout stays clear. Heals found on the
    /// way are dropped here and are read by TryReadHeal instead.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit)
    {
        hit = default;
        // At least four bytes are needed, and the second byte must be 0x38.
        if (b.Length < 4 || b[1] != 0x38) return false;
        _layout = false;
        try
        {
            // For 05 38 the && makes any first byte other than 4 or 5 simply false.
            if (b[0] == 4 ? Direct(b, at, out hit, out _) : b[0] == 5 && Periodic(b, at, out hit, out _))
                return true;
        }
        catch (IndexOutOfRangeException) { _layout = true; }
        catch (ArgumentOutOfRangeException) { _layout = true; }
        // Clears anything the failed strict attempt may have left, so a false result always comes
        // with a default hit.
        hit = default;
        // A packet the strict reader parsed completely but refused (a heal, a zero id, a
        // non-counting tick) is never retried here, because _layout is false for it.
        if (!_layout || !StrictFallback) return false;
        try
        {
            // Only 4 or 5 can reach this point, since only Direct and Periodic set _layout, so the
            // else branch is always a 05 38.
            if (b[0] == 4 ? LegacyDirect(b, at, out hit) : LegacyPeriodic(b, at, out hit))
            {
                Interlocked.Increment(ref LayoutFallbacks);
                return true;
            }
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentOutOfRangeException) { }
        hit = default;
        return false;
    }

    /// <summary>
    /// A tolerant reading of 04 38 that reads with the throwing Var and U32 and plain indexing, and
    /// never checks that the packet ends where the fields end. Trailing bytes are therefore
    /// accepted, and a read past the end throws, which TryRead catches.
    /// </summary>
    private static bool LegacyDirect(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit)
    {
        hit = default;
        int p = 2;
        uint target = (uint)Var(b, ref p);
        // Only the low byte of the u16 flag field is used, so flag bits 0x100 and up are ignored.
        // Flag 0x01's optional u32 is also never read.
        byte flags = b[p];
        p += 2;
        uint actor = (uint)Var(b, ref p);
        uint skill = U32(b, ref p);
        // The critical check uses the second byte after the skill, the same position as the strict
        // reader's result byte when flag 0x01 is clear. A result of 3 means critical here and in
        // Direct.
        bool crit = b[p + 1] == 3;
        p += 2;
        int bits = 0;
        byte tag = 0;
        if ((flags & 2) != 0)
        {
            // The whole byte is taken as bits, whereas Direct builds the value from six single-bit
            // reads.
            bits = b[p++];
            Var(b, ref p);
            tag = b[p++];
        }
        uint effect = U32(b, ref p);
        p += 4;
        Var(b, ref p);
        // Without flag 0x04 there is no damage field, so the packet is refused.
        if ((flags & 4) == 0) return false;
        long damage = (long)Var(b, ref p);
        // Any effect found in the direct table (heals included) is refused, as are zero ids and
        // non-positive damage.
        if (DirectKind(effect) != 0 || target == 0 || actor == 0 || damage <= 0) return false;
        int hits = 1;
        // The test is true only for 0x10 without 0x02. This mirrors Direct, where flag 0x10's bit
        // shares the byte opened by the 0x02 group and costs a byte of its own only when that
        // group is absent.
        if ((flags & 0x12) == 0x10) p++;
        if ((flags & 0x20) != 0)
        {
            int n = (int)Var(b, ref p);
            for (int i = 0; i < n; i++) Var(b, ref p);
            hits += n;
        }
        // Reflected and the last flag are always false in this layout. The bit-derived flags come
        // from bits 2 and 3, as in Direct.
        hit = new CombatHit(at, target, actor, skill, effect, damage, false, crit, (bits & 4) != 0, (bits & 8) != 0, hits, tag, (byte)(bits & 0x3F), false, false);
        return true;
    }

    /// <summary>
    /// A tolerant reading of 05 38 that stops after the skill field and does not check the packet's
    /// end. Unlike Periodic, it does not apply PeriodicCounts beyond refusing flag 0x01.
    /// </summary>
    private static bool LegacyPeriodic(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit)
    {
        hit = default;
        int p = 2;
        uint target = (uint)Var(b, ref p);
        byte flags = b[p++];
        uint actor = (uint)Var(b, ref p);
        Var(b, ref p);
        uint effect = U32(b, ref p);
        // The varint is read before the flag check on purpose, so that the amount that follows is
        // found at the right position.
        if ((flags & 1) != 0) Var(b, ref p);
        if ((flags & 2) == 0) return false;
        long damage = (long)Var(b, ref p);
        // With no 0x08 skill field, the skill is the effect divided by 100. For example, effect
        // 1234567 gives skill 12345.
        uint skill = (flags & 8) != 0 ? U32(b, ref p) : effect / 100;
        // Heal effects and effects not counted as damage by PeriodicDamage are refused, along with
        // zero ids and non-positive amounts.
        if ((flags & 1) != 0 || PeriodicKind(effect) == 'H' || !PeriodicDamage(effect) || target == 0 || actor == 0 || damage <= 0)
            return false;
        hit = new CombatHit(at, target, actor, skill, effect, damage, true, false, false, false, 1, 0, 0, false, false);
        return true;
    }

    /// <summary>
    /// A tolerant HP read in the same shape as Point. The id is a varint. Flag 0x01 is followed by
    /// a one-byte count and five bytes per entry. Flag 0x02 is required, followed by a one-byte
    /// count and 9-byte entries (a kind byte and a little-endian u64). The value of the first
    /// kind-0 entry is returned, and the read is counted as a fallback.
    /// </summary>
    internal static (uint, long)? LegacyHp(ReadOnlySpan<byte> b)
    {
        // Gives nothing while the fallback is turned off.
        if (!StrictFallback) return null;
        try
        {
            int p = 2;
            uint id = (uint)Var(b, ref p);
            if (id == 0 || p >= b.Length) return null;
            byte flags = b[p++];
            if ((flags & 1) != 0)
            {
                if (p >= b.Length) return null;
                // Skips the count byte plus five bytes per entry. For example, a count of 2 moves
                // p by 11.
                p += 1 + 5 * b[p];
            }
            if ((flags & 2) == 0 || p >= b.Length) return null;
            int n = b[p++];
            // Entries that would run past the buffer end are not read, so a cut-off list yields
            // null rather than a partial value.
            for (int i = 0; i < n && p + 9 <= b.Length; i++, p += 9)
            {
                if (b[p] == 0)
                {
                    Interlocked.Increment(ref LayoutFallbacks);
                    return (id, (long)BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 1)..]));
                }
            }
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentOutOfRangeException) { }
        return null;
    }

    /// <summary>
    /// Uses the same strict readers as TryRead but ignores their return value, because a heal comes
    /// through the second out value even when no hit is returned. A direct hit with a restore part
    /// gives both a hit and a heal. There is no tolerant fallback for heals, and success means only
    /// a positive amount.
    /// </summary>
    internal static bool TryReadHeal(ReadOnlySpan<byte> b, DateTime at, out HealHit heal)
    {
        heal = default;
        if (b.Length < 4 || b[1] != 0x38) return false;
        try
        {
            // Direct and Periodic set heal only after the packet has been read exactly to its end.
            if (b[0] == 4) Direct(b, at, out _, out heal);
            else if (b[0] == 5) Periodic(b, at, out _, out heal);
            return heal.Amount > 0;
        }
        catch (IndexOutOfRangeException) { return false; }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>
    /// The strict 04 38 reader. Each optional field is read only when its flag is set, and the
    /// packet must end exactly after the last field. Once a packet passes that shape check, its
    /// content is sorted into one of three outcomes: a heal from a known 'H' effect, a zero-damage
    /// hit, or a damage hit with an optional self-heal from the restore fields.
    /// </summary>
    private static bool Direct(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit, out HealHit heal)
    {
        hit = default;
        heal = default;
        var w = new Wire(b, 2);
        uint target = w.Id();
        int flags = w.U16();
        // Bits 0 to 13 (mask 0x3FFF) are the only flags read below. Any higher bit marks the
        // packet as an unknown shape.
        if ((flags & ~0x3FFF) != 0)
        {
            _layout = true;
            return false;
        }
        uint actor = w.Id();
        uint skill = w.U32();
        // One byte is read and discarded, and flag 0x01's u32 follows it.
        w.U8();
        if ((flags & 1) != 0) w.U32();
        // The result byte: 3 sets the critical flag, 1 marks a zero-damage hit, and 9 with skill 0
        // sets the reflected flag.
        byte result = w.U8();
        int bits = 0;
        byte tag = 0;
        if ((flags & 2) != 0)
        {
            // Six Bit calls read bits 0 to 5 of one byte, lowest bit first. Bit 0 becomes bit 0 of
            // bits.
            for (int i = 0; i < 6; i++)
                if (w.Bit()) bits |= 1 << i;
            // A 64-bit varint is discarded. The following Bit reads bit 6 of the same byte the six
            // flag bits came from, since U8 and Var reads in between do not reset the bit buffer.
            w.Var(64);
            w.Bit();
            tag = w.U8();
        }
        // The effect id, used for the kind lookup in the effect table.
        uint effect = w.U32();
        w.U32();
        w.Var(32);
        long damage = (flags & 4) != 0 ? (long)w.Var(64) : 0;
        if ((flags & 8) != 0) w.U32();
        // With flag 0x02 set, this is bit 7 of the already opened byte and costs no extra byte.
        // Without it, a fresh byte is read. If both 0x02 and 0x10 are set, flag 0x1000's Bit later
        // opens a new byte.
        if ((flags & 0x10) != 0) w.Bit();
        int hits = 1;
        if ((flags & 0x20) != 0)
        {
            // Each entry is a varint of at least one byte, so the count cannot be more than the
            // bytes left. Each entry adds one hit to the starting 1.
            int n = w.Count(1);
            for (int i = 0; i < n; i++) w.Var(64);
            hits += n;
        }
        // The u32 list count is bounded by the remaining bytes divided by 4, so the product never
        // exceeds what is left.
        if ((flags & 0x40) != 0) w.Skip(w.Count(4) * 4);
        if ((flags & 0x80) != 0) w.U8();
        if ((flags & 0x100) != 0) w.Skip(w.Count(4) * 4);
        // This u16 is present whatever the flags.
        w.U16();
        // Flags 0x200 and 0x400 each add a restored amount, and the two add together.
        long restored = (flags & 0x200) != 0 ? (long)w.Var(64) : 0;
        if ((flags & 0x400) != 0) restored += (long)w.Var(64);
        if ((flags & 0x800) != 0) w.U32();
        if ((flags & 0x1000) != 0) w.Bit();
        if ((flags & 0x2000) != 0) w.U32();
        // Complete is false after any bad read and also when bytes remain. Both a packet cut short
        // and one with trailing bytes count as a shape mismatch.
        if (!w.Complete)
        {
            _layout = true;
            return false;
        }
        // Refusals from here on are about content, so _layout stays clear and TryRead does not
        // retry. A negative value arises only from a varint above long.MaxValue.
        if (target == 0 || actor == 0 || damage < 0) return false;
        char kind = DirectKind(effect);
        if (kind != 0)
        {
            // For a heal effect the damage field is the healed amount, credited from actor to
            // target. Other kinds in the direct table yield neither hit nor heal.
            if (kind == 'H') heal = new HealHit(at, target, actor, skill, damage);
            return false;
        }
        if (damage == 0)
        {
            // A zero-damage packet is kept only with result 1 or with bit 0 or bit 1 set.
            if (result != 1 && (bits & 3) == 0) return false;
            // The last argument is the flag the self-test reads as Evaded, set here from result 1.
            hit = new CombatHit(at, target, actor, skill, effect, 0, false, false, false, false, 1, tag, (byte)bits, false, result == 1);
            return true;
        }
        // The restored amount is a heal of the actor by itself, reported alongside the damage hit.
        if (restored > 0) heal = new HealHit(at, actor, actor, skill, restored);
        // The second-to-last argument is the Reflected flag, here set for result 9 with skill 0.
        hit = new CombatHit(at, target, actor, skill, effect, damage, false, result == 3, (bits & 4) != 0, (bits & 8) != 0, hits, tag, (byte)bits, result == 9 && skill == 0, false);
        return true;
    }

    /// <summary>
    /// Reads an HP update as (id, current, max). Only flags 0x01 and 0x02 are allowed. Flag 0x01 is
    /// followed by a list of 5-byte entries that are skipped. Flag 0x02 is followed by 9-byte
    /// entries, each a kind byte and a 64-bit value, where kind 0 gives current, kind 7 gives max,
    /// and other kinds are ignored. A later entry of the same kind overwrites an earlier one.
    /// </summary>
    internal static (uint, long?, long?)? Point(ReadOnlySpan<byte> b)
    {
        var w = new Wire(b, 2);
        uint id = w.Id();
        byte flags = w.U8();
        // Unknown flag bits or a zero id give null before any list is read.
        if ((flags & ~3) != 0 || id == 0) return null;
        long? current = null;
        long? max = null;
        if ((flags & 1) != 0)
        {
            // Count(5) limits the entry count to the remaining bytes divided by five.
            for (int n = w.Count(5); n > 0; n--) w.Skip(5);
        }
        if ((flags & 2) != 0)
        {
            // The loop stops early once a read has gone bad, although Complete would reject the
            // packet anyway.
            for (int n = w.Count(9); n > 0 && !w.Bad; n--)
            {
                byte kind = w.U8();
                // The low half is read first, making a little-endian 64-bit value. Each U32 is
                // unsigned, so the value stays positive up to 2^64.
                long value = w.U32() | (long)w.U32() << 32;
                if (kind == 0) current = value;
                else if (kind == 7) max = value;
            }
        }
        // The packet must end exactly at the list's end and must carry at least one of current and
        // max.
        if (!w.Complete || current is null && max is null) return null;
        return (id, current, max);
    }

    /// <summary>
    /// Returns the id from a packet of id, flags and state. Only flag bit 0 is allowed, and it adds
    /// 8 bytes to skip. The state's bit 0 must be clear, and the packet must end exactly after
    /// these fields.
    /// </summary>
    internal static uint? BattleEnd(ReadOnlySpan<byte> b)
    {
        var w = new Wire(b, 2);
        uint id = w.Id();
        byte flags = w.U8();
        byte state = w.U8();
        // The skip happens before the checks so that Complete also covers the 8 optional bytes.
        if ((flags & 1) != 0) w.Skip(8);
        if (!w.Complete || id == 0 || (flags & ~1) != 0 || (state & 1) != 0) return null;
        return id;
    }

    /// <summary>
    /// The strict 05 38 reader. After the exact-length check, an 'H' effect becomes a heal. Any
    /// other effect becomes a damage tick only if PeriodicDamage and PeriodicCounts both accept it.
    /// </summary>
    private static bool Periodic(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit, out HealHit heal)
    {
        hit = default;
        heal = default;
        var w = new Wire(b, 2);
        uint target = w.Id();
        byte flags = w.U8();
        // Flags 0x01 to 0x40 are the only ones read, so 0x80 marks an unknown shape.
        if (flags >= 0x80)
        {
            _layout = true;
            return false;
        }
        uint actor = w.Id();
        // The uid matters only to PeriodicCounts, which needs it to be non-zero when the flags are
        // exactly 0x0A.
        uint uid = w.Id();
        uint effect = w.U32();
        if ((flags & 1) != 0) w.Var(64);
        long amount = (flags & 2) != 0 ? (long)w.Var(64) : 0;
        if ((flags & 4) != 0) w.Skip(w.Count(4) * 4);
        uint tail = (flags & 8) != 0 ? w.U32() : 0;
        if ((flags & 0x10) != 0) w.Id();
        if ((flags & 0x20) != 0) w.U32();
        if ((flags & 0x40) != 0) w.U32();
        if (!w.Complete)
        {
            _layout = true;
            return false;
        }
        // A tick needs an amount (flag 0x02) above zero and non-zero ids on both sides.
        if (target == 0 || actor == 0 || amount <= 0) return false;
        // The skill falls back to the effect divided by 100 when the 0x08 field is absent or zero.
        uint skill = tail != 0 ? tail : effect / 100;
        // A heal tick is never a hit, whatever the flags, and it skips the PeriodicCounts test.
        if (PeriodicKind(effect) == 'H')
        {
            heal = new HealHit(at, target, actor, skill, amount);
            return false;
        }
        // Both checks use the packet's flags, uid and skill field, not the derived skill.
        if (!PeriodicDamage(effect) || !PeriodicCounts(flags, uid, tail)) return false;
        // Flags 0x40 and 0x02 together set the Reflected flag.
        hit = new CombatHit(at, target, actor, skill, effect, amount, true, false, false, false, 1, 0, 0, (flags & 0x42) == 0x42, false);
        return true;
    }

    /// <summary>Whether a <c>05 38</c> with these flags is a tick that counts:
    /// it carries an amount (0x02) and no state (0x01), and is either a
    /// reflection (0x42) or names its skill, with a uid where the flags are 0x0A.</summary>
    internal static bool PeriodicCounts(byte flags, uint uid, uint tail)
        => (flags & 1) == 0 && (flags & 2) != 0 && ((flags & 0x42) == 0x42 || tail != 0 && (flags != 10 || uid != 0));

    /// <summary>
    /// Appends buff events to the list for first bytes 0x2A to 0x2C. Entries added before a read
    /// runs past the end stay in the list, because the exception is caught after them.
    /// </summary>
    internal static void ReadBuffs(ReadOnlySpan<byte> b, DateTime at, List<BuffHit> into)
    {
        if (b.Length < 4 || b[1] != 0x38 || b[0] is < 0x2A or > 0x2C) return;
        try
        {
            int p = 2;
            uint target = (uint)Var(b, ref p);
            // An end list: a count byte, then per entry a byte, a uid varint and one skipped byte,
            // plus a varint and 8 bytes when that first byte is non-zero. Each entry adds one
            // ended buff for the target, with every other field zero.
            if (b[0] == 0x2C)
            {
                int n = b[p++];
                for (int i = 0; i < n; i++)
                {
                    byte more = b[p++];
                    uint ended = (uint)Var(b, ref p);
                    p++;
                    if (more != 0)
                    {
                        Var(b, ref p);
                        p += 8;
                    }
                    into.Add(new BuffHit(at, target, ended, 0, 0, 0, true));
                }
                return;
            }
            // A 0x2A packet is read only when its next byte is 1, while 0x2B has no such byte.
            if (b[0] == 0x2A && b[p++] != 1) return;
            // One byte is skipped before the uid in both start forms.
            p++;
            uint uid = (uint)Var(b, ref p);
            uint buff = U32(b, ref p);
            int duration = (int)U32(b, ref p);
            // Twelve bytes sit between the duration and the final varint, which fills the fifth
            // BuffHit argument.
            p += 12;
            into.Add(new BuffHit(at, target, uid, buff, (uint)Var(b, ref p), duration, false));
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentOutOfRangeException) { }
    }

    /// <summary>
    /// A scan rather than a layout parse. Every offset from 10 is tried as a name-length byte, and
    /// a match needs a plausible name followed by three u32 values that pass the class, level and
    /// points ranges. The member id is read 8 bytes before the length byte. The first u32 at offset
    /// 2 is returned with the list even when no member is found.
    /// </summary>
    internal static (uint, List<(uint, string, uint, long, int)>) ReadRoster(ReadOnlySpan<byte> b)
    {
        var members = new List<(uint, string, uint, long, int)>();
        if (b.Length < 20 || b[0] != 2 || b[1] != 0x97) return (0, members);
        // This encoding throws on invalid bytes. Its exception derives from ArgumentException, so
        // a bad candidate is skipped rather than decoded with replacement characters.
        var utf8 = new UTF8Encoding(false, true);
        // Candidates are stopped short of the end. The end+12 check below is what keeps each u32
        // read inside the buffer.
        for (int p = 10; p + 14 < b.Length; p++)
        {
            int length = b[p];
            int end = p + 1 + length;
            // Name lengths of 2 to 48 bytes are accepted, and the three u32 values after the name
            // must fit.
            if (length is < 2 or > 48 || end + 12 > b.Length) continue;
            uint classId = ReadU32(b, end);
            uint level = ReadU32(b, end + 4);
            uint points = ReadU32(b, end + 8);
            // These ranges filter out offsets that are not name fields. A byte sequence that
            // happens to pass them is taken as a member.
            if (classId is < 1 or > 48 || level is < 1 or > 99 || points > 100000) continue;
            string name;
            try
            {
                name = utf8.GetString(b.Slice(p + 1, length));
            }
            catch (ArgumentException)
            {
                continue;
            }
            // Names containing any control character are rejected as false matches.
            if (name.Any(char.IsControl)) continue;
            long cp = 0;
            int server = 0;
            // Tries up to four start offsets after the three u32 values. The pattern is two bytes
            // repeated at q+2 and q+3, followed by a 4, and the u32 read at q+5 must fit.
            for (int q = end + 12; q <= end + 15 && q + 9 <= b.Length; q++)
            {
                // The two repeated bytes, read little-endian, become the fifth tuple value. CP and
                // server stay 0 when no offset matches.
                if (b[q] == b[q + 2] && b[q + 1] == b[q + 3] && b[q + 4] == 4)
                {
                    cp = ReadU32(b, q + 5);
                    server = b[q] | b[q + 1] << 8;
                    break;
                }
            }
            // p is at least 10 here, so the id read at p-8 never starts before offset 2.
            members.Add((ReadU32(b, p - 8), name, classId, cp, server));
            // With the loop's p++, scanning resumes at end+12, just past the three u32 values, so
            // those bytes are not retried as name lengths.
            p = end + 11;
        }
        return (ReadU32(b, 2), members);
    }

    /// <summary>
    /// Requires the same header as ReadRoster and a positive value at offset 2. It then skips a
    /// varint-length name and reads a size byte and a u32 map id. The result holds the map, the
    /// affix-sum stage on TrialMap, and the final byte.
    /// </summary>
    internal static (int Instance, int? Phase, byte Stage)? ReadRoom(ReadOnlySpan<byte> b)
    {
        // 27 bytes covers the header, one name-length byte, and the 20 bytes required after the
        // name.
        if (b.Length < 27 || b[0] != 2 || b[1] != 0x97 || (int)ReadU32(b, 2) <= 0) return null;
        int p = 6;
        ulong nameLength;
        try
        {
            nameLength = Var(b, ref p);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
        // Name lengths above 1024 are refused, which keeps the int cast and the sum from
        // overflowing.
        if (nameLength > 1024 || p + (int)nameLength + 20 > b.Length) return null;
        p += (int)nameLength;
        // The map id follows the size byte, so it is read at p+1 while the size byte is read at p.
        int map = (int)ReadU32(b, p + 1);
        byte size = b[p];
        // The size byte must be 1 to 24, the map id positive, and the final byte at most 14.
        if (size is > 24 or 0 || map <= 0 || b[^1] > 14) return null;
        int? stage = null;
        // The affix block is four u32 values just before the final byte, preceded by a 4 that sits
        // 18 bytes from the end.
        if (map == TrialMap && b.Length >= p + 36 && b[^18] == 4)
        {
            int seen = 0;
            int sum = 0;
            for (int i = 0; i < 4; i++)
            {
                uint affix = ReadU32(b, b.Length - 17 + i * 4);
                int slot = (int)(affix / 10);
                int grade = (int)(affix % 10);
                // Each affix is slot times ten plus grade. The affix must be at most 34, the grade
                // 1 to 4, and the slot not repeated, so slots stay 0 to 3. For example, 14 is slot
                // 1, grade 4.
                if (affix > 34 || grade is < 1 or > 4 || (seen & 1 << slot) != 0) break;
                seen |= 1 << slot;
                sum += grade;
            }
            // A stage is set only when all four slots 0 to 3 appear once. Affixes 4, 14, 24, 34
            // give 16, and 1, 12, 23, 34 give 10. Affixes 1 and 2 share slot 0, which stops the
            // loop and leaves the stage null.
            if (seen == 15) stage = sum;
        }
        // The stage stays null for other maps or an incomplete affix set.
        return (map, stage, b[^1]);
    }

    /// <summary>
    /// For 1C 92 packets with a 1 ten bytes from the end, this returns the u32 at offset 2 and the
    /// u32 right after that 1.
    /// </summary>
    internal static (uint, long)? MemberCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x1C || b[1] != 0x92 || b[^10] != 1) return null;
        return (ReadU32(b, 2), ReadU32(b, b.Length - 9));
    }

    /// <summary>
    /// Reads a caster varint, skips one byte, reads a u32 skill, and returns the byte after the
    /// skill as the third value.
    /// </summary>
    internal static (uint, uint, byte)? ReadCast(ReadOnlySpan<byte> b)
    {
        if (b.Length < 9 || b[0] != 2 || b[1] != 0x38) return null;
        try
        {
            int p = 2;
            uint caster = (uint)Var(b, ref p);
            // The byte between the caster and the skill is not used.
            p++;
            uint skill = U32(b, ref p);
            // The length check does not guarantee this byte exists after a long varint, and the
            // resulting IndexOutOfRangeException becomes null.
            return (caster, skill, b[p]);
        }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Finds the last copy of a fixed three-byte marker and tries u32 values at 11, 12 and 15 bytes
    /// past it. The first one between 1,000 and 10,000,000 is returned with the id varint at offset
    /// 2.
    /// </summary>
    internal static (uint, long)? PlayerCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x45 || b[1] != 0x36) return null;
        ReadOnlySpan<byte> marker = [0xF4, 0xCB, 0x1F];
        // The last occurrence is used, so an earlier copy of the marker bytes does not decide the
        // offsets.
        int at = b.LastIndexOf(marker);
        if (at < 0) return null;
        try
        {
            int p = 2;
            uint id = (uint)Var(b, ref p);
            // The offsets are tried in order, and the first in range wins even if a later offset
            // also holds a plausible value.
            foreach (int offset in new[] { 11, 12, 15 })
            {
                if (at + offset + 4 > b.Length) continue;
                uint cp = ReadU32(b, at + offset);
                if (cp is >= 1000 and <= 10_000_000) return (id, cp);
            }
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the exact layout first. Otherwise it scans backwards for a power pair followed by two
    /// stat blocks, so the matching position nearest the end wins. Unlike SelfCpExact, the scan
    /// does not require the data to end at the packet's end.
    /// </summary>
    internal static long? SelfCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x33 || b[1] != 0x36) return null;
        if (SelfCpExact(b) is long exact) return exact;
        // The scan starts 16 bytes from the end, so PowerPair's two 8-byte reads always fit.
        for (int at = b.Length - 16; at >= 2; at--)
        {
            if (PowerPair(b, at) is long cp && StatBlockEnd(b, at + 16) is int end && StatBlockEnd(b, end) is not null)
                return cp;
        }
        return null;
    }

    /// <summary>
    /// After a varint, a u32 of flags is read. The scan then runs backwards for a power pair with
    /// two stat blocks, followed by one pair list for each of flag bits 0x10000000 and 0x20000000.
    /// A position counts only if everything ends exactly at the packet's end.
    /// </summary>
    internal static long? SelfCpExact(ReadOnlySpan<byte> b)
    {
        try
        {
            int p = 2;
            Var(b, ref p);
            if (p + 4 > b.Length) return null;
            uint flags = ReadU32(b, p);
            // The bound at > p + 4 keeps the pair from overlapping the flag word.
            for (int at = b.Length - 16; at > p + 4; at--)
            {
                if (PowerPair(b, at) is not long cp || StatBlockEnd(b, at + 16) is not int first || StatBlockEnd(b, first) is not int end)
                    continue;
                // A pair list that cannot be read moves the scan to the next position instead of
                // ending it.
                if ((flags & 0x10000000) != 0)
                {
                    if (PairListEnd(b, end) is not int next) continue;
                    end = next;
                }
                if ((flags & 0x20000000) != 0)
                {
                    if (PairListEnd(b, end) is not int next) continue;
                    end = next;
                }
                // Without this exact end, one trailing byte makes the method return null, as the
                // self-test checks.
                if (end == b.Length) return cp;
            }
        }
        catch (IndexOutOfRangeException) { }
        return null;
    }

    /// <summary>
    /// Reads a varint count of at most 1000 and returns the offset after that many 8-byte entries.
    /// The result can lie past the buffer, which the caller's end comparison then rejects.
    /// </summary>
    private static int? PairListEnd(ReadOnlySpan<byte> b, int at)
    {
        if (at >= b.Length) return null;
        ulong n = Var(b, ref at);
        if (n <= 1000) return at + (int)n * 8;
        return null;
    }

    /// <summary>
    /// The packet must be exactly 18 bytes: a two-byte header and one 16-byte power pair.
    /// </summary>
    internal static long? SelfCpUpdate(ReadOnlySpan<byte> b)
    {
        if (b.Length != 18 || b[0] != 0x56 || b[1] != 0x36) return null;
        return PowerPair(b, 2);
    }

    /// <summary>
    /// Reads two little-endian u64 values, current then max, and returns current when both are
    /// plausible.
    /// </summary>
    private static long? PowerPair(ReadOnlySpan<byte> b, int at)
    {
        ulong current = BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);
        ulong max = BinaryPrimitives.ReadUInt64LittleEndian(b[(at + 8)..]);
        // Both values must be 1 to 10,000,000 and current must not exceed max. For example, 75,000
        // of 80,000 gives 75,000, while 80,000 of 75,000 gives null.
        if (current is < 1 or > 10_000_000 || max is < 1 or > 10_000_000 || max < current) return null;
        return (long)current;
    }

    /// <summary>
    /// A count byte of 1 to 10, then that many 3-byte entries whose first bytes run 1, 2 and so on
    /// in order. The result is the offset just past the block. For example, a count of 2 at offset
    /// 40 needs a 1 at 41 and a 2 at 44, and returns 47.
    /// </summary>
    private static int? StatBlockEnd(ReadOnlySpan<byte> b, int at)
    {
        if (at >= b.Length) return null;
        int n = b[at];
        int end = at + 1 + n * 3;
        if (n is < 1 or > 10 || end > b.Length) return null;
        for (int i = 0; i < n; i++)
        {
            // This numbering test is what separates a real block from arbitrary bytes during the
            // backward scans.
            if (b[at + 1 + i * 3] != i + 1) return null;
        }
        return end;
    }

    /// <summary>
    /// A little-endian u32 at a fixed offset. The slice throws when fewer than four bytes remain,
    /// and not every caller catches that.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> b, int p)
        => BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);

    /// <summary>
    /// A missing effect gives '\0', which callers treat as an unknown kind.
    /// </summary>
    internal static char PeriodicKind(uint effect) => Effects.Value.Periodic.GetValueOrDefault(effect);

    internal static char DirectKind(uint effect) => Effects.Value.Direct.GetValueOrDefault(effect);

    /// <summary>
    /// Looks only at the 'N' rows of the table, with the skill number used as the key.
    /// </summary>
    internal static bool SpiritSkill(uint skill) => Effects.Value.Spirits.ContainsKey(skill);

    /// <summary>
    /// 'D' effects count as damage, unknown effects count only while UnknownPeriodicIsDamage is
    /// set, and any other letter is never damage.
    /// </summary>
    private static bool PeriodicDamage(uint effect)
        => PeriodicKind(effect) == 'D' || (PeriodicKind(effect) == 0 && UnknownPeriodicIsDamage);

    /// <summary>Unsigned-base-128, the packet's integer encoding.</summary>
    private static ulong Var(ReadOnlySpan<byte> b, ref int p)
    {
        ulong v = 0;
        // Seven bits per byte, lowest first, for at most ten bytes. Reading past the span's end
        // throws IndexOutOfRangeException, and a tenth byte that still has its continuation bit
        // set throws the same exception, so callers need only one catch.
        for (int i = 0; i < 64; i += 7)
        {
            byte c = b[p++];
            v |= (ulong)(c & 0x7F) << i;
            if (c < 0x80) return v;
        }
        throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Reading past the end throws ArgumentOutOfRangeException, either from the slice or from the
    /// length check, and the readers that use it catch this.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> b, ref int p)
    {
        uint v = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
        p += 4;
        return v;
    }

    /// <summary>A base-128 integer of at most 32 bits that stops quietly at the end of the buffer.</summary>
    internal static uint VarU32(byte[] b, ref int p)
    {
        uint v = 0;
        // At most five bytes. Bits of the fifth byte above the 32-bit width are lost, and at the
        // buffer's end the value read so far is returned.
        for (int i = 0; p < b.Length && i < 35; i += 7)
        {
            byte c = b[p++];
            v |= (c & 0x7Fu) << i;
            if (c < 0x80) break;
        }
        return v;
    }

    /// <summary>A party room packet on the ordeal map with the given stage affixes.</summary>
    internal static string RoomHex(string affixes)
        => "02970100000000010a280900" + new string('0', 28) + "04" + affixes + "0a";

    /// <summary>
    /// Runs TryRead with the fallback turned off and restores the previous setting in finally, even
    /// when TryRead throws.
    /// </summary>
    private static bool StrictOnly(string hex)
    {
        bool was = StrictFallback;
        StrictFallback = false;
        try { return TryRead(Convert.FromHexString(hex), default, out _); }
        finally { StrictFallback = was; }
    }

    /// <summary>
    /// Each check throws with the packet or the decoded value in its message, so the first failure
    /// stops the run. The success line is printed only after every check passes.
    /// </summary>
    internal static void SelfTest()
    {
        Check("0438eaed012600a13b2ceed50003030000022be29053010000009e55d41701430100", 30442, 7585, 14020140, 3028, crit: true, hits: 2);
        Check("0438eaed010600a13b87d4e1000b02040002c8043758010000009e55e21e0100", 30442, 7585, 14800007, 3938, perfect: true);
        Check("0438eaed010600a13b87d4e1008003040002c804375801000000e268f23b0100", 30442, 7585, 14800007, 7666, crit: true, perfect: true);
        Check("0438eaed012600a13b22d0da008a020400024326795501000000e268800f042a2a2a2a0100", 30442, 7585, 14340130, 1920, perfect: true, hits: 5);
        Check("0438c1774600fbd3017ab91200110220cd0102b373500701000000904e980f0173d3d4670100", 15297, 27131, 1227130, 1944);
        // a periodic batch: one packet is one tick of a recurring effect
        Check("0538eaed010aa13b1a5be3cd53a203f489d600", 30442, 7585, 14060020, 418, periodic: true);
        // This sample must be rejected as a tick.
        var damaged = Convert.FromHexString("0538c1770bc177bd015fb2fc0b920da403ddaf1e00");
        if (TryRead(damaged, default, out _))
            throw new Exception("A periodic pool refill was read as a tick");

        // Worked cases: 10 (0x0A) counts with a uid and a skill but not with uid 0. 2 has no
        // skill, and 8 and 48 lack 0x02. 9 and 11 carry 0x01. 66 (0x42) counts as a reflection
        // with no skill, and 26 is not exactly 0x0A, so a zero uid passes.
        if (!PeriodicCounts(10, 5, 7)
            || PeriodicCounts(10, 0, 7) || PeriodicCounts(2, 5, 0) || PeriodicCounts(9, 5, 7)
            || PeriodicCounts(11, 5, 7) || PeriodicCounts(8, 5, 7) || PeriodicCounts(48, 5, 7)
            || !PeriodicCounts(66, 5, 0) || !PeriodicCounts(26, 0, 7))
            throw new Exception("05 38 flag table");

        var at = new DateTime(2026, 11, 19, 0, 0, 0, DateTimeKind.Utc);
        if (!TryRead(Convert.FromHexString("0538eaed0142a13b1a5be3cd53e807f489d600"), at, out var refl)
            || !refl.Reflected || refl.Damage != 1000
            || !TryRead(Convert.FromHexString("0438eaed010400a13b0000000000095ce3cd53010000009e55e8070100"), at, out var on4)
            || !on4.Reflected || on4.Damage != 1000 || on4.Critical || !TryRead(Convert.FromHexString("0538eaed010aa13b1a5be3cd53a203f489d600"), at, out var at5)
            || at5.Reflected) throw new Exception("Reflected damage not read");
        // a reflected hit arrives as a 05 38 and a 04 38 of the same moment:
        // only one of the pair counts
        var pair = new ReflectPairs();
        // In order: the periodic copy is kept and the count becomes 1. The direct copy cancels it
        // and is dropped. The periodic copy is kept again at 1 and once more at 2. The direct copy
        // one second later starts a new moment and is kept.
        if (!pair.Keep(refl) || pair.Keep(on4) || !pair.Keep(refl) || !pair.Keep(refl) || !pair.Keep(on4 with { At = at.AddSeconds(1) }))
            throw new Exception("Reflected damage pair not dropped once");

        // a 05 38 with a byte left over is no exact read...
        long layoutFallbacks = Interlocked.Read(ref LayoutFallbacks);
        // One extra trailing byte must fail the exact read.
        if (StrictOnly("0538eaed010aa13b1a5be3cd53a203f489d60000"))
            throw new Exception("A 05 38 with a byte left over was read as a tick");

        // ...and the tolerant layout still takes it, counted as a fallback
        var tail = Convert.FromHexString("0538eaed010aa13b1a5be3cd53a203f489d60000");
        // The same packet must then pass through the fallback and raise LayoutFallbacks by exactly
        // one.
        if (!TryRead(tail, default, out var onv1) || onv1.Damage != 418 || !onv1.Periodic
            || Interlocked.Read(ref LayoutFallbacks) != layoutFallbacks + 1)
            throw new Exception($"A 05 38 with a byte left over was not read as 0.3.22 did: {onv1}");

        var evade = Convert.FromHexString("04388670020084B20214BB12000101000002DB13510701000000904E0100");
        // A zero-damage direct packet must come back as an evaded hit with its ids.
        if (!TryRead(evade, default, out var onv2) || onv2.Damage != 0 || !onv2.Evaded
            || onv2.Target != 14342 || onv2.Actor != 39172)
            throw new Exception($"Evade attempt not read: {onv2}");
        // A direct packet without damage that fails the zero-damage test must be refused.
        var outer = Convert.FromHexString("0438eaed010000a13bf489d60009025ce3cd53010000009e550100");
        if (TryRead(outer, default, out var onv3))
            throw new Exception("A direct message without damage was read as a hit");

        if (PacketDecoder.SpawnOwner(Convert.FromHexString(
            "4136e781031d1000c78e2c00080209f70ac6b92630c317ac5e45e4cbf2425456fbc77bc4ad41ce4498fb7fc301be840" +
            "19785010b0d00000b0d00000000000000000000000000003870020064000000f04902000100000000000000a0860100" +
            "00000000dc720a0001011101443a9a09ffffffffffffffff8075d52abb030000d21c0f022385d0c50850a1c52cde7545" +
            "0901520e000003cd00880f0000d0009c010000d600c40900002d000000e51d030000"), 5) != 3666)
            throw new Exception("Summon owner was not read from the spawn");

        var tick = Convert.FromHexString("05389a640b9a6471fb7bdd65b92fb1035cc60401");
        if (!TryReadHeal(tick, default, out var heal0) || heal0.Amount != 433 || heal0.Skill != 17090140)
            throw new Exception($"Heal tick not read: {heal0}");

        var healDirect = Convert.FromHexString("04389a640400820cd67d1401e702f3f0006c01000000e25ed6120100");
        if (!TryReadHeal(healDirect, default, out var healHit) || healHit.Amount != 2390 || healHit.Target != 12826)
            throw new Exception($"Direct heal not read: {healHit}");

        var drain = Convert.FromHexString("043887e7011604f869da08e500190384000033757759010000008256c90b0100d107");
        if (!TryReadHeal(drain, default, out var drainHit) || drainHit.Amount != 977 || drainHit.Target != 13560)
            throw new Exception($"Drain not read: {drainHit}");

        var dmgTag = Convert.FromHexString("043897c601340486705c63d6000f02fbcfbe5301000000b25fda32010489058905890589050100ef05");
        if (!TryRead(dmgTag, default, out var dmgTagHit) || dmgTagHit.Hits != 5)
            throw new Exception($"Multi-hit drain not read: {dmgTagHit}");
        if (!TryReadHeal(dmgTag, default, out var dmgTagHeal) || dmgTagHeal.Amount != 751)
            throw new Exception($"Multi-hit drain not read: {dmgTagHit}");

        Check("0438C1774600FBD3018EB912001002000002837B500701000000904EBF0B0113B7A36F0100", 15297, 27131, 1227150, 1471);
        Check("0438B3BB020604F869DA08E5007F030000023D757759020000008256EF0B0200D207", 40371, 13560, 15010010, 1519, crit: true);
        if (TryReadHeal(Convert.FromHexString("0438C1774600FBD3018EB912001002000002837B500701000000904EBF0B0113B7A36F0100"), default, out _)
            || !TryReadHeal(Convert.FromHexString("0438B3BB020604F869DA08E5007F030000023D757759020000008256EF0B0200D207"), default, out var regen)
            || regen.Target != 13560 || regen.Actor != 13560 || regen.Amount != 978)
            throw new Exception("Direct tail (u32 list / regen) not read");

        const string directTail = "0438B3BB020604F869DA08E5007F030000023D757759020000008256EF0B0200D207";
        // The sample must fail strict reading both one byte short and one byte long.
        if (StrictOnly(directTail[..^2]) || StrictOnly(directTail + "00"))
            throw new Exception("A 04 38 not read exactly to its end was taken as a hit");
        // The longer form must still pass through LegacyDirect, with its actor and damage intact.
        if (!TryRead(Convert.FromHexString(directTail + "00"), default, out var loose) || loose.Damage <= 0 || loose.Actor != 13560)
            throw new Exception($"A 04 38 with an unknown tail was dropped instead of read as 0.3.22 did: {loose}");

        if (LegacyHp(Convert.FromHexString("008dbf37020200956c00000000000007956c00000000000000")) is not (7103, 27797))
            throw new Exception("00 8D fallback HP not read");

        if (Point(Convert.FromHexString("008d820c0302017f0d000003781b01000100a12e000000000000")) is not (1538, 11937, null)
            || Point(Convert.FromHexString("008dbf37020200956c00000000000007956c000000000000")) is not (7103, 27797, 27797)
            || Point(Convert.FromHexString("008dfa28020107d46f000000000000")) is not (5242, null, 28628)
            || Point(Convert.FromHexString("008dfa28020107d46f00000000000000")) is not null
            || Point(Convert.FromHexString("008dfa28020107d46f0000000000")) is not null)
            throw new Exception("HP update not read");

        if (BattleEnd(Convert.FromHexString("218db3ba030000")) != 56627
            || BattleEnd(Convert.FromHexString("218db3ba030001")) is not null
            || BattleEnd(Convert.FromHexString("218db5f3010100ef82f488a1010000")) != 31157
            || BattleEnd(Convert.FromHexString("218db3ba03000000")) is not null)
            throw new Exception("Battle end (21 8D) not read");

        if (PacketDecoder.SpawnHp(Convert.FromHexString(
                "4136fbd3010d22009619230000029b1ee245a72321c500507345832a894315c30190e52290e52264000000"), 5) is not (570000, 570000))
            throw new Exception("Spawn HP not read");

        var buffs = new List<BuffHit>();
        ReadBuffs(Convert.FromHexString("2b38820c13357b94d70a6009000000000000b9aea57da1010000820c14d98e150102f7e64e460d7fabc60038b045"), default, buffs);
        ReadBuffs(Convert.FromHexString("2c38c17701003401"), default, buffs);
        ReadBuffs(Convert.FromHexString("2c38d21c0407bf010bd21ce2b7f8005dd4276107b4010bd21ce2b7f8005dd4276107b1010bd21ce2b7f8005dd4276107ad010bd21ce2b7f8005dd42761"), default, buffs);
        // Six buffs are expected: one start, one end from the short end list, and four from the
        // longer list.
        if (buffs.Count != 6
            || buffs[0].Target != 1538 || buffs[0].Uid != 53 || buffs[0].Buff != 181900411 || buffs[0].Caster != 1538 || buffs[0].DurationMs != 2400
            || buffs[1].Uid != 52 || !buffs[1].End
            || buffs[5].Uid != 173)
            throw new Exception("Buffs not read: " + string.Join(", ", buffs));

        const string room = "029765380e00043131302b05d62709000003e1b803000000fd08ff0202051c01e1b803000000fd08064b616c64656e180000002d00000068080000fd08fd0804b9b301000000000000130000000000000001021e026dd7020000001e0505426572696e190000002d0000009f0900001e051e0504d0d201000000000000210000000000000001010e03d70b04000000ff08084dc3ae72656c6461200000002d00000034080000ff08ff0804e4750100000000000001010e04dd8d03000000fe080646616c77656e240000002d000000d5090000fe08fe080410e00100000000000001011e050b3100000000290504546f6d61050000002d000000060900000328052805046aca01000000000000ae000000000000000101000a";
        var (party, members) = ReadRoster(Convert.FromHexString(room));
        if (party != 931941 || members.Count != 5
            || members[0] is not (243937, "Kalden", 24, 111545, 2301)
            || members[2] is not (_, "Mîrelda", 32, 95716, _)
            || members[4] is not (12555, "Toma", 5, 117354, 1320))
            throw new Exception("Party roster not read: " + string.Join(", ", members));

        // Besides the plain room, these cover a full affix set, a second full set with a different
        // sum, a repeated slot, and a final byte of 15, which fails the last-byte limit of 14.
        if (ReadRoom(Convert.FromHexString(room)) is not (600022, null, 10)
            || ReadRoom(Convert.FromHexString(RoomHex("040000000e0000001800000022000000"))) is not (TrialMap, 16, 10)
            || ReadRoom(Convert.FromHexString(RoomHex("010000000c0000001700000022000000"))) is not (TrialMap, 10, 10)
            || ReadRoom(Convert.FromHexString(RoomHex("01000000020000001700000022000000"))) is not (TrialMap, null, 10)
            || ReadRoom(Convert.FromHexString(RoomHex("")[..^2] + "0f")) is not null)
            throw new Exception("Party room map / ordeal stage (02 97) not read");

        if (MemberCp(Convert.FromHexString("1c92e1b803000000fd0818000000000000000000000000000000f7e64a460d7fafc600a0b0452d0000000000000068080000000000000001b9b301000000000000")) is not (243937, 111545))
            throw new Exception("Member CP not read");

        if (ReadCast(Convert.FromHexString("02389a6400dba7090103009a64409da542b4560100")) is not (12826, 17410011, 3))
            throw new Exception("Cast not read");

        if (PlayerCp(Convert.FromHexString("4536ae7d000000f4cb1f9a040000130000009a0c01000000000000")) is not (16046, 68762))
            throw new Exception("Player CP not read");
        if (PlayerCp(Convert.FromHexString("4536b20500f4cb1ffa0300000d000000170000009a4002000000000000")) is not (690, 147610)
            || PlayerCp(Convert.FromHexString("4536b20500f4cb1f520400001000000001e894010000000000")) is not (690, 103656))
            throw new Exception("Player CP after extra fields not read");

        if (SelfCpUpdate(Convert.FromHexString("56369ce7000000000000b127010000000000")) != 59292
            || SelfCpUpdate(Convert.FromHexString("5636b847020000000000402d030000000000")) != 149432
            || SelfCpUpdate(Convert.FromHexString("56362f27010000000000b127010000000000")) != 75567
            || SelfCpUpdate(Convert.FromHexString("563613b400000000000013b4000000000000")) != 46099
            || SelfCpUpdate(Convert.FromHexString("5636b7673a7b915ad2f9")) is not null
            || SelfCpUpdate(Convert.FromHexString("5636b127010000000000b11f010000000000")) is not null
            || SelfCpUpdate(Convert.FromHexString("56360000000000000000b127010000000000")) is not null)
            throw new Exception("Own power update (56 36) not read");

        if (SelfCp(Convert.FromHexString("33362f27010000000000b127010000000000" + new string('1', 600) +
                "000000000000000000000000000000002f27010000000000b12701000000000005014c010200000300000400000500000501c60002000003030004000005000002010000000700000002000000010000")) != 75567
            || SelfCp(Convert.FromHexString("33362f27010000000000b127010000000000" + new string('0', 96) + "07070707")) is not null)
            throw new Exception("Own power in the 33 36 profile not read");

        const string stats = "05014c01020000030000040000050000";
        string power = "2f27010000000000b127010000000000" + stats + stats + "010100000002000000";
        // Checks the exact tail, the same tail with one byte too many, and a flag word without the
        // pair-list bit.
        if (SelfCpExact(Convert.FromHexString("3336B20C00000020" + new string('1', 40) + power)) != 75567
            || SelfCpExact(Convert.FromHexString("3336B20C00000020" + new string('1', 40) + power + "00")) is not null
            || SelfCpExact(Convert.FromHexString("3336B20C00000000" + new string('1', 40) + power)) is not null)
            throw new Exception("Own power: exact 33 36 tail not read");

        Console.WriteLine("Combat packet selftest PASSED");
    }

    /// <summary>
    /// Runs TryRead on the sample and compares each field, throwing with the packet and the hit on
    /// any difference.
    /// </summary>
    private static void Check(string hex, uint target, uint actor, uint skill, long damage, bool crit = false, bool perfect = false, int hits = 1, bool periodic = false)
    {
        if (!TryRead(Convert.FromHexString(hex), default, out var hit) || hit.Target != target || hit.Actor != actor
            || hit.Skill != skill || hit.Damage != damage || hit.Critical != crit || hit.Perfect != perfect
            || hit.Hits != hits || hit.Periodic != periodic)
            throw new Exception($"Combat packet selftest failed: {hex} -> {hit}");
    }

    /// <summary>A cursor over a packet that marks itself bad instead of throwing
    /// when a read runs past the end or a value overflows its width.</summary>
    private ref struct Wire
    {
        /// <summary>
        /// The packet, never written.
        /// </summary>
        private readonly ReadOnlySpan<byte> _b;
        /// <summary>
        /// The read position, which only moves forward.
        /// </summary>
        private int _p;
        /// <summary>
        /// Position within the current bit byte. A value of 8 means the byte is used up and the
        /// next Bit call reads a fresh one.
        /// </summary>
        private int _bit;
        /// <summary>
        /// The byte that Bit calls take their bits from.
        /// </summary>
        private byte _bits;
        /// <summary>
        /// Once set, Bad stays set and every later read returns zero, so a reader can run through
        /// all its fields and check only once at the end.
        /// </summary>
        public bool Bad;

        public Wire(ReadOnlySpan<byte> b, int p)
        {
            _b = b;
            _p = p;
            _bit = 8;
            _bits = 0;
            Bad = false;
        }

        /// <summary>
        /// Complete is true only if every read succeeded and the cursor stands exactly on the last
        /// byte.
        /// </summary>
        public readonly bool Complete => !Bad && _p == _b.Length;

        /// <summary>
        /// Every other read goes through this method, so a single end check covers them all.
        /// </summary>
        public byte U8()
        {
            if (Bad || _p >= _b.Length)
            {
                Bad = true;
                return 0;
            }
            return _b[_p++];
        }

        /// <summary>
        /// C# evaluates operands left to right, so the first byte is the low one (little-endian).
        /// </summary>
        public ushort U16() => (ushort)(U8() | U8() << 8);

        /// <summary>
        /// Built from four U8 reads, lowest byte first, like U16.
        /// </summary>
        public uint U32() => U8() | (uint)U8() << 8 | (uint)U8() << 16 | (uint)U8() << 24;

        /// <summary>
        /// A varint limited to 32 bits. A larger encoded value marks the cursor bad rather than
        /// being truncated.
        /// </summary>
        public uint Id() => (uint)Var(32);

        /// <summary>
        /// Reads seven bits per byte up to the given width. A final byte whose payload does not fit
        /// the remaining bits, or a continuation past the width, marks the cursor bad.
        /// </summary>
        public ulong Var(int bits = 64)
        {
            ulong v = 0;
            for (int s = 0; s < bits; s += 7)
            {
                byte c = U8();
                // For 32 bits, the fifth byte starts at shift 28 with four bits left, so 0x0F is
                // accepted while 0x10 is refused.
                if (Bad || s + 7 > bits && ((c & 0x7F) >> (bits - s)) != 0)
                {
                    Bad = true;
                    return 0;
                }
                v |= (ulong)(c & 0x7F) << s;
                if (c < 0x80) return v;
            }
            // Reached when the width is used up and the last byte still had its continuation bit
            // set.
            Bad = true;
            return 0;
        }

        /// <summary>
        /// A list length, refused if the list could not fit. min is the smallest size of one entry.
        /// </summary>
        public int Count(int min = 1)
        {
            ulong n = Var(32);
            // With 10 bytes left and min 4, at most 2 entries are allowed. Max guards the case
            // where nothing is left.
            if (n > (ulong)(Math.Max(0, _b.Length - _p) / min))
            {
                Bad = true;
                return 0;
            }
            return (int)n;
        }

        /// <summary>
        /// A skip past the end marks the cursor bad without moving it.
        /// </summary>
        public void Skip(int n)
        {
            if (Bad || _p + n > _b.Length)
            {
                Bad = true;
                return;
            }
            _p += n;
        }

        /// <summary>
        /// Bits are taken lowest first from a shared byte that stays open across other reads. A bad
        /// U8 yields a zero byte, so the bits read as false.
        /// </summary>
        public bool Bit()
        {
            // A new byte is read only once all eight bits of the previous one are used.
            if (_bit == 8)
            {
                _bits = U8();
                _bit = 0;
            }
            return ((_bits >> _bit++) & 1) != 0;
        }
    }

    /// <summary>Pairs the reflected damage a 05 38 and a 04 38 of the same moment
    /// both report, so that only the first of each pair is kept.</summary>
    internal sealed class ReflectPairs
    {
        /// <summary>
        /// Maps (actor, target, damage) to a signed count of unmatched copies: positive for 05 38
        /// copies and negative for 04 38 copies. A key is removed when its count returns to zero.
        /// </summary>
        private readonly Dictionary<(uint, uint, long), int> _open = new();
        /// <summary>
        /// The moment being paired. Hits are matched only against others with this exact timestamp.
        /// </summary>
        private DateTime _at;

        /// <summary>
        /// Returns whether to keep the hit. A reflected hit with damage is dropped when it cancels
        /// an opposite-side copy with the same key and moment.
        /// </summary>
        internal bool Keep(in CombatHit hit)
        {
            // A hit with a new timestamp drops every open entry. Copies of one moment that are
            // separated by a hit of another moment are therefore no longer paired.
            if (hit.At != _at)
            {
                _open.Clear();
                _at = hit.At;
            }
            // Hits that are not reflected, or have no damage, are always kept and never enter the
            // map. They still move the current moment.
            if (!hit.Reflected || hit.Damage <= 0) return true;
            var key = (hit.Actor, hit.Target, hit.Damage);
            // Periodic copies add 1 and direct copies subtract 1.
            int side = hit.Periodic ? 1 : -1;
            int open = _open.GetValueOrDefault(key);
            int next = open + side;
            // Once 512 keys are open, new keys are not stored, so their later partners are kept
            // rather than dropped. Keys already present are still updated.
            if (next == 0) _open.Remove(key);
            else if (_open.Count < 512 || _open.ContainsKey(key)) _open[key] = next;
            // The hit is kept when nothing was open for its key or when the open copies are on its
            // own side. It is dropped only when it matches a copy from the other side.
            return open == 0 || Math.Sign(open) == side;
        }
    }
}
