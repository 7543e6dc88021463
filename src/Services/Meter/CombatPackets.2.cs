using System.Text;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// Maintained combat event reader for current AION 2 captures.
/// </summary>
internal static class CombatPackets
{
    const byte Area = 0x38, BuffRefresh = 0x2a, Buffs = 0x2b, BuffList = 0x2c;

    /// <summary>
    /// The second byte must be Area for hits and heals; the first byte picks the reader: 0x04
    /// direct, 0x05 periodic. A message that runs out mid-read throws and is reported as no hit,
    /// never as a partial one.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit)
    {
        hit = default;
        if (b.Length < 4 || b[1] != Area)
            return false;

        try
        {
            return b[0] switch
            {
                0x04 => Direct(b, at, out hit, out var _),
                0x05 => Periodic(b, at, out hit, out var _),
                _ => false
            };
        }
        catch (IndexOutOfRangeException) { return false; }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>
    /// When a hit or tick also carried a heal value, that value is set for the
    /// heal meter with the hit itself kept.
    /// </summary>
    internal static bool TryReadHeal(ReadOnlySpan<byte> b, DateTime at, out HealHit heal)
    {
        heal = default;
        if (b.Length < 4 || b[1] != Area) return false;
        try
        {
            // The return values are ignored on purpose, since Direct and Periodic return false
            // whenever they produce a heal. Success is judged by the heal amount alone, so a zero
            // heal counts as none.
            if (b[0] == 0x04) Direct(b, at, out _, out heal);
            else if (b[0] == 0x05) Periodic(b, at, out _, out heal);
            return heal.Amount > 0;
        }
        catch (IndexOutOfRangeException) { return false; }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>
    /// Returns true only for a damage hit. A heal found instead comes back through heal with false
    /// returned. A drain sets both.
    /// </summary>
    static bool Direct(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit, out HealHit heal)
    {
        hit = default; heal = default;
        int p = 2;
        var target = (uint)Var(b, ref p);
        var flag = b[p];
        // Skips the flag byte and the byte after it.
        p += 2;
        var actor = (uint)Var(b, ref p);
        var skill = U32(b, ref p);
        // Swing is the second of the two bytes after the skill being 3.
        bool swing = b[p + 1] == 3;
        p += 2;

        int special = 0;
        byte aux = 0;
        if ((flag & 0x02) != 0)
        {
            special = b[p++];
            Var(b, ref p);
            aux = b[p++];
        }

        // the effect id, then four bytes and a number ahead of the damage
        var effect = U32(b, ref p);
        p += 4;
        Var(b, ref p);

        // Without flag 0x04 there is no damage field. Such messages are never hits, as the
        // self-test's damage-free message checks.
        if ((flag & 0x04) == 0) return false;
        long damage = (long)Var(b, ref p);
        // Effects listed as 'H' in the table are heals. Any other listed kind is neither a hit nor
        // a heal, and only unlisted effects count as damage.
        if (DirectKind(effect) == 'H') { heal = new HealHit(at, target, actor, skill, damage); return false; }
        if (DirectKind(effect) != '\0') return false;
        int hits = 1;

        // Bit 0x10 with 0x02 clear adds one byte before the extra-hit count.
        if ((flag & 0x12) == 0x10) p++;

        if ((flag & 0x20) != 0)
        {
            // Flag 0x20 carries a count of further hits, each followed by a number. Those numbers
            // are skipped, so damage stays the first hit's value while hits becomes 1 + count.
            int extra = (int)Var(b, ref p);
            for (int i = 0; i < extra; i++) Var(b, ref p);
            hits += extra;
        }

        // a separate heal for the caster, sent in the same message
        if (p + 2 < b.Length && b[p + 1] == 0x00)
        {
            p += 2;
            try { heal = new HealHit(at, actor, actor, skill, (long)Var(b, ref p)); } catch (IndexOutOfRangeException) { }
        }

        // The 0x04 and 0x08 bits of the special byte are passed as two separate flags, and the
        // whole byte is passed again last. Without flag 0x02 all three are zero.
        hit = new CombatHit(at, target, actor, skill, effect, damage, false, swing, (special & 0x04) != 0, (special & 0x08) != 0, hits, aux, (byte)special);
        return true;
    }

    static bool Periodic(ReadOnlySpan<byte> b, DateTime at, out CombatHit hit, out HealHit heal)
    {
        hit = default; heal = default;
        int p = 2;
        var target = (uint)Var(b, ref p);
        // Flag bits: 0x01 adds a number and rules out damage, 0x02 carries the value, and 0x08
        // carries an explicit skill word.
        byte flag = b[p++];
        var caster = (uint)Var(b, ref p);
        Var(b, ref p);
        var effect = U32(b, ref p);

        uint skill;
        if ((flag & 0x01) != 0) { Var(b, ref p); }
        if ((flag & 0x02) == 0) return false;
        long value = (long)Var(b, ref p);

        // the skill word is used when present and otherwise derived from the effect id
        skill = (flag & 0x08) != 0 ? U32(b, ref p) : effect / 100;
        // The heal check comes before the 0x01 test, so a tick flagged 0x01 can still be a heal,
        // though never damage.
        if (PeriodicKind(effect) == 'H') { heal = new HealHit(at, target, caster, skill, value); return false; }
        // Unlisted effects count as damage only while UnknownPeriodicIsDamage is set.
        if ((flag & 0x01) != 0 || !PeriodicDamage(effect)) return false;

        hit = new CombatHit(at, target, caster, skill, effect, value, true, false, false, false, 1, 0, 0);
        return true;
    }
    internal static void ReadBuffs(ReadOnlySpan<byte> b, DateTime at, List<BuffHit> into)
    {
        if (b.Length < 4 || b[1] != Area || (b[0] is not (Buffs or BuffRefresh or BuffList))) return;
        try
        {
            int p = 2;
            uint target = (uint)Var(b, ref p);

            // one message can carry several removals
            if (b[0] == BuffList)
            {
                // The removal count is one byte, so a message holds at most 255 removals. Removals
                // added before a truncated entry stay in the list, because the exception is caught
                // after they are added.
                int count = b[p++];
                for (int i = 0; i < count; i++)
                {
                    byte sub = b[p++];
                    uint buff = (uint)Var(b, ref p);
                    p++;
                    // A non-zero sub byte brings a number and eight more bytes, which are skipped.
                    if (sub != 0)
                    {
                        Var(b, ref p); p += 8;
                    }
                    into.Add(new BuffHit(at, target, buff, 0, 0, 0, true));
                }
                return;
            }
            // A refresh is read only when its first byte is 0x01. After that it is laid out like a
            // grant.
            if (b[0] == BuffRefresh) { if (b[p++] != 0x01) return; }
            p++;
            uint uid = (uint)Var(b, ref p);
            uint grant = U32(b, ref p);
            // This is the duration in milliseconds, going by the self-test's DurationMs.
            int duration = (int)U32(b, ref p);
            // Twelve bytes are skipped between the duration and the caster number.
            p += 12;
            into.Add(new BuffHit(at, target, uid,
                grant, (uint)Var(b, ref p), duration, false));
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentOutOfRangeException) { }
    }

    /// <summary>
    /// The party list of 02 97. Each name is preceded by its length and followed by
    /// class, count and index words; the member's id sits eight bytes ahead of the name,
    /// and the running CP follows the index behind a repeated position and a 04 marker.
    /// </summary>
    internal static (uint Group, List<(uint Uid, string Name, uint Class, long Cp, int Index)> Members) ReadRoster(ReadOnlySpan<byte> b)
    {
        var members = new List<(uint, string, uint, long, int)>();
        if (b.Length < 20 || b[0] != 0x02 || b[1] != 0x97) return (0, members);
        var strict = new UTF8Encoding(false, true);

        // The scan starts at 10 so that the id eight bytes before the length byte lies after the
        // group word at offset 2.
        for (int p = 10; p + 14 < b.Length; p++)
        {
            int len = b[p];
            int q = p + 1 + len;
            // A candidate name must be 2 to 48 bytes long and leave room for the three words after
            // it.
            if (len < 2 || len > 48 || q + 12 > b.Length) continue;

            uint cls = ReadU32(b, q), count = ReadU32(b, q + 4), index = ReadU32(b, q + 8);
            // These ranges on class, count and index reject bytes that only look like a length
            // prefix.
            if (cls < 1 || cls > 48 || count < 1 || count > 99 || index > 100000) continue;

            string name;
            // A strict decoder throws on invalid UTF-8, which rejects false matches. Non-ASCII
            // names decode normally.
            try { name = strict.GetString(b.Slice(p + 1, len)); }
            catch (ArgumentException) { continue; }
            if (name.Any(char.IsControl)) continue;

            long cp = 0;
            int slot = 0;
            // The marker is searched for at up to four offsets past the index word. The slot is
            // the repeated 16-bit little-endian value. A member without the marker is still added,
            // with CP 0 and slot 0.
            for (int o = q + 12; o <= q + 15 && o + 9 <= b.Length; o++)
                if (b[o] == b[o + 2] && b[o + 1] == b[o + 3] && b[o + 4] == 0x04)
                {
                    cp = ReadU32(b, o + 5);
                    slot = b[o] | (b[o + 1] << 8);
                    break;
                }

            members.Add((ReadU32(b, p - 8), name, cls, cp, slot));
            // The loop's p++ then lands on the first byte after the index word.
            p = q + 11;   // clear of the words that follow the name
        }
        return (ReadU32(b, 2), members);
    }

    /// <summary>
    /// The running CP of a party member, sent by 1c 92. A 01 ten bytes from the end
    /// marks the CP in the last bytes as present.
    /// </summary>
    internal static (uint Uid, long Cp)? MemberCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x1c || b[1] != 0x92)
            return null;
        // b[^10] is ten bytes from the end. The CP is the four bytes after it, and the last five
        // bytes are not read.
        if (b[^10] != 0x01) return null;
        return (ReadU32(b, 2), ReadU32(b, b.Length - 9));
    }

    /// <summary>
    /// Begins with 02 38 and is sent once per skill use: the caster, the skill and its stage.
    /// </summary>
    internal static (uint Caster, uint Skill, byte Stage)? ReadCast(ReadOnlySpan<byte> b)
    {
        if (b.Length < 9 || b[0] != 0x02 || b[1] != 0x38) return null;
        try
        {
            int p = 2;
            uint caster = (uint)Var(b, ref p);
            // One byte between the caster and the skill is skipped. The stage is the byte right
            // after the skill.
            p++;
            uint skill = U32(b, ref p);
            return (caster, skill, b[p]);
        }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    static readonly byte[] PowerPairStart = { 0xf4, 0xcb, 0x1f };
    static readonly int[] CpProbe = { 11, 12, 15 };

    /// <summary>
    /// The running CP of a player not yet seen in combat, sent by 45 36.
    /// </summary>
    internal static (uint Uid, long Cp)? PlayerCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x45 || b[1] != 0x36) return null;

        // Only the last marker in the message is used.
        int head = b.LastIndexOf(PowerPairStart);
        if (head < 0) return null;

        // the running CP follows the last marker at one of a few distances
        int p = 2;
        try
        {
            uint uid = (uint)Var(b, ref p);
            // The distances are tried in order, and the first value from 1000 to 10,000,000 wins.
            // A match at 11 hides any match at 12 or 15.
            foreach (int d in CpProbe)
            {
                if (head + d + 4 > b.Length) continue;
                uint value = ReadU32(b, head + d);
                if (value < 1000 || value > 10_000_000) continue;
                return (uid, value);
            }
        }
        catch (IndexOutOfRangeException) { }
        return null;
    }

    /// <summary>
    /// The player's own running CP from the 33 36 profile: the exact reading first,
    /// otherwise the last CP pair that is followed by two stat blocks.
    /// </summary>
    internal static long? SelfCp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 20 || b[0] != 0x33 || b[1] != 0x36) return null;
        var exact = SelfCpExact(b);
        if (exact is long c) return c;
        // The scan runs from the end backwards, so the pair nearest the end that is followed by
        // two valid stat blocks wins.
        for (int head = b.Length - 16; head >= 2; head--)
        {
            var cp = PowerPair(b, head);
            if (cp is not long value) continue;
            var end = StatBlockEnd(b, head + 16);
            if (end is not int after) continue;
            var terminator = StatBlockEnd(b, after);
            if (terminator is not int last) continue;
            return value;
        }
        return null;
    }

    /// <summary>
    /// A CP pair followed by two stat blocks and the pair lists the header's flags
    /// announce, which together must end exactly at the end of the message.
    /// </summary>
    internal static long? SelfCpExact(ReadOnlySpan<byte> b)
    {
        try
        {
            int p = 2;
            Var(b, ref p);
            if (p + 4 > b.Length) return null;
            // The header word after the id. Bits 0x10000000 and 0x20000000 each announce one pair
            // list after the stat blocks.
            uint load = ReadU32(b, p);
            // The scan stays past the header word and moves backwards. Only a layout that ends
            // exactly at the message length is accepted, so one trailing byte gives null.
            for (int head = b.Length - 16; head > p + 4; head--)
            {
                if (PowerPair(b, head) is not long cp) continue;
                if (StatBlockEnd(b, head + 16) is not int a) continue;
                if (StatBlockEnd(b, a) is not int terminator) continue;
                int after = terminator;

                if ((load & 0x1000_0000) != 0)
                {
                    if (PairListEnd(b, after) is not int next) continue;
                    after = next;
                }
                if ((load & 0x2000_0000) != 0)
                {
                    if (PairListEnd(b, after) is not int next) continue;
                    after = next;
                }
                if (after == b.Length) return cp;
            }
        }
        catch (IndexOutOfRangeException) { }
        return null;
    }

    static int? PairListEnd(ReadOnlySpan<byte> b, int at)
    {
        if (at >= b.Length) return null;
        ulong n = Var(b, ref at);
        if (n > 1000) return null;
        // This is a count followed by that many eight-byte pairs, capped at 1000. For example, a
        // count of 2 ends 16 bytes past the count.
        return at + (int)n * 8;
    }

    /// <summary>
    /// 18 bytes, header 56 36, then the running CP and its maximum as two
    /// little-endian 64-bit words.
    /// </summary>
    internal static long? SelfCpUpdate(ReadOnlySpan<byte> b)
    {
        // Two bytes of header plus two eight-byte words make exactly 18. Any other length is
        // rejected.
        if (b.Length != 18 || b[0] != 0x56 || b[1] != 0x36) return null;
        return PowerPair(b, 2);
    }

    // two little-endian 64-bit words, the CP and its maximum, both in range
    // and the maximum not below the CP
    static long? PowerPair(ReadOnlySpan<byte> b, int at)
    {
        var cp = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);
        var max = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b[(at + 8)..]);
        // Both words must be 1 to 10,000,000 and the maximum must not be below the CP, so zero CP
        // or a maximum below the CP gives null.
        if (cp < 1 || cp > 10_000_000 || max < 1 || max > 10_000_000 || max < cp) return null;
        return (long)cp;
    }

    /// <summary>
    /// One byte of stat count, then that many three-byte records, each beginning with
    /// a number counting up from one.
    /// </summary>
    static int? StatBlockEnd(ReadOnlySpan<byte> b, int at)
    {
        if (at >= b.Length) return null;
        int count = b[at];
        // For example, a count of 3 ends at at + 10, and its records must start with 1, 2 and 3.
        int end = at + 1 + count * 3;
        if (count is < 1 or > 10 || end > b.Length) return null;
        for (int i = 0; i < count; i++)
            if (b[at + 1 + i * 3] != i + 1) return null;
        return end;
    }

    static uint ReadU32(ReadOnlySpan<byte> b, int p)
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
    internal static char PeriodicKind(uint effect)
        => Effects.Value.Periodic.GetValueOrDefault(effect);

    internal static char DirectKind(uint effect)
        => Effects.Value.Direct.GetValueOrDefault(effect);

    /// <summary>
    /// Kind D is damage; ids missing from the table follow UnknownPeriodicIsDamage.
    /// </summary>
    static bool PeriodicDamage(uint effect)
        => PeriodicKind(effect) switch { 'D' => true, '\0' => UnknownPeriodicIsDamage, _ => false };

    /// <summary>
    /// Unknown periodic ids count as damage. Set 0 to disable.
    /// </summary>
    internal static bool UnknownPeriodicIsDamage =
        Environment.GetEnvironmentVariable("DBAION2_METER_UNKNOWN_DOT") != "0";

    /// <summary>
    /// Loaded on the first lookup. Each line is kind, id and a letter, separated by tabs. "P" fills
    /// the periodic table and any other kind fills the direct one. Later lines overwrite earlier
    /// ones with the same id, and lines without three fields or with a non-numeric id are skipped.
    /// </summary>
    static readonly Lazy<(Dictionary<uint, char> Periodic, Dictionary<uint, char> Direct)> Effects =
        new(() =>
        {
            var p = new Dictionary<uint, char>(); var d = new Dictionary<uint, char>();
            using var stream = typeof(CombatPackets).Assembly.GetManifestResourceStream("AionDropTracker.meter_effects.txt")!;
            using var r = new StreamReader(stream);
            for (string? line; (line = r.ReadLine()) != null;)
            {
                var t = line.Split('\t');
                if (t.Length == 3 && uint.TryParse(t[1], out uint id))
                    (t[0] == "P" ? p : d)[id] = t[2][0];
            }
            return (p, d);
        });

    /// <summary>Variable-width number: the low bits first, 128 marking continuation.</summary>
    static ulong Var(ReadOnlySpan<byte> b, ref int p)
    {
        ulong v = 0;
        // This reads at most ten bytes. For example, 0x96 0x01 gives 0x16 + (1 << 7) = 150.
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte c = b[p++];
            v |= (ulong)(c & 0x7f) << shift;
            if (c < 0x80) return v;
        }
        // A tenth byte that still has the continuation bit set throws the same exception as
        // truncation, so callers treat it as a short message.
        throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// A fixed little-endian word, unlike the variable forms around it.
    /// </summary>
    static uint U32(ReadOnlySpan<byte> b, ref int p) { var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[p..]); p += 4; return v; }

    /// <summary>
    /// Throws on the first reading that does not match and prints a line only when all of them
    /// pass.
    /// </summary>
    internal static void SelfTest()
    {
        // (raw packet, target, actor, skill, damage, critical, perfect, hits, periodic)
        Check("0438eaed012600a13b2ceed50003030000022be29053010000009e55d41701430100", 30442, 7585, 14020140, 3028, crit: true, hits: 2);
        Check("0438eaed010600a13b87d4e1000b02040002c8043758010000009e55e21e0100", 30442, 7585, 14800007, 3938, perfect: true);
        Check("0438eaed010600a13b87d4e1008003040002c804375801000000e268f23b0100", 30442, 7585, 14800007, 7666, crit: true, perfect: true);
        Check("0438eaed012600a13b22d0da008a020400024326795501000000e268800f042a2a2a2a0100", 30442, 7585, 14340130, 1920, perfect: true, hits: 5);
        Check("0438c1774600fbd3017ab91200110220cd0102b373500701000000904e980f0173d3d4670100", 15297, 27131, 1227130, 1944);
        Check("0538eaed010aa13b1a5be3cd53a203f489d600", 30442, 7585, 14060020, 418, periodic: true);

        // a periodic pool refill is not a tick
        var refill = Convert.FromHexString("0538c1770bc177bd015fb2fc0b920da403ddaf1e00");
        if (TryRead(refill, default, out _)) throw new Exception("A periodic pool refill was read as a tick");

        // a direct message without damage is not a hit
        var miss = Convert.FromHexString("0438eaed010000a13bf489d60009025ce3cd53010000009e550100");
        if (TryRead(miss, default, out _)) throw new Exception("A direct message without damage was read as a hit");

        // a summon's spawn names its owner
        var spawn = Convert.FromHexString("4136e781031d1000c78e2c00080209f70ac6b92630c317ac5e45e4cbf2425456fbc77bc4ad41ce4498fb7fc301be84019785010b0d00000b0d00000000000000000000000000003870020064000000f04902000100000000000000a086010000000000dc720a0001011101443a9a09ffffffffffffffff8075d52abb030000d21c0f022385d0c50850a1c52cde75450901520e000003cd00880f0000d0009c010000d600c40900002d000000e51d030000");
        if (Packets.PacketDecoder.SpawnOwner(spawn, 0x05) != 3666) throw new Exception("Summon owner was not read from the spawn");

        // a heal tick is read as a heal, not as damage
        var healTick = Convert.FromHexString("05389a640b9a6471fb7bdd65b92fb1035cc60401");
        if (!TryReadHeal(healTick, default, out var healTickHit) || healTickHit.Amount != 433 || healTickHit.Skill != 17090140)
            throw new Exception($"Heal tick not read: {healTickHit}");

        // a direct heal
        var healSelf = Convert.FromHexString("04389a640400820cd67d1401e702f3f0006c01000000e25ed6120100");
        if (!TryReadHeal(healSelf, default, out var healDirect) || healDirect.Amount != 2390 || healDirect.Target != 12826)
            throw new Exception($"Direct heal not read: {healDirect}");

        // a drain damages the target and heals the caster in the same message
        var drain = Convert.FromHexString("043887e7011604f869da08e500190384000033757759010000008256c90b0100d107");
        if (!TryReadHeal(drain, default, out var drained) || drained.Amount != 977 || drained.Target != 13560)
            throw new Exception($"Drain not read: {drained}");

        // a multi-hit drain reports both its hits and its heal
        var combo = Convert.FromHexString("043897c601340486705c63d6000f02fbcfbe5301000000b25fda32010489058905890589050100ef05");
        if (TryRead(combo, default, out var comboHit) && comboHit.Hits == 5
            && TryReadHeal(combo, default, out var comboDrain) && comboDrain.Amount == 751)
        { }
        else throw new Exception($"Multi-hit drain not read: {comboHit}");

        if (Packets.PacketDecoder.StatHp(Convert.FromHexString("008d820c0302017f0d000003781b01000100a12e000000000000")) is not (1538, 11937))
            throw new Exception("HP update not read");

        if (Packets.PacketDecoder.SpawnHp(Convert.FromHexString("4136fbd3010d22009619230000029b1ee245a72321c500507345832a894315c30190e52290e52264000000"), 0x05) is not (570000, 570000))
            throw new Exception("Spawn HP not read");

        var grants = new List<BuffHit>();
        ReadBuffs(Convert.FromHexString("2b38820c13357b94d70a6009000000000000b9aea57da1010000820c14d98e150102f7e64e460d7fabc60038b045"), default, grants);   // a single grant
        ReadBuffs(Convert.FromHexString("2c38c17701003401"), default, grants);                                                                              // a list of one removal
        ReadBuffs(Convert.FromHexString("2c38d21c0407bf010bd21ce2b7f8005dd4276107b4010bd21ce2b7f8005dd4276107b1010bd21ce2b7f8005dd4276107ad010bd21ce2b7f8005dd42761"), default, grants);   // a list of four removals
        if (grants.Count != 6 || grants[0] is not { Target: 1538, Uid: 53, Buff: 181900411, Caster: 1538, DurationMs: 2400 } || grants[1].Uid != 52 || !grants[1].End || grants[5].Uid != 173)
            throw new Exception("Buffs not read: " + string.Join(", ", grants));

        var party = ReadRoster(Convert.FromHexString("029765380e00043131302b05d62709000003e1b803000000fd08ff0202051c01e1b803000000fd080644616c6d6f72180000002d00000068080000fd08fd0804b9b301000000000000130000000000000001021e026dd7020000001e050550696c6b61190000002d0000009f0900001e051e0504d0d201000000000000210000000000000001010e03d70b04000000ff08084272c3a26c697361200000002d00000034080000ff08ff0804e4750100000000000001010e04dd8d03000000fe080654657376696e240000002d000000d5090000fe08fe080410e00100000000000001011e050b31000000002905044d69726b050000002d000000060900000328052805046aca01000000000000ae000000000000000101000a"));
        if (party.Group != 931941 || party.Members.Count != 5
            || party.Members[0] is not (243937, "Dalmor", 24, 111545, 2301)
            || party.Members[2] is not (_, "Brâlisa", 32, 95716, _)
            || party.Members[4] is not (12555, "Mirk", 5, 117354, 1320))
            throw new Exception("Party roster not read: " + string.Join(", ", party.Members));

        if (MemberCp(Convert.FromHexString("1c92e1b803000000fd0818000000000000000000000000000000f7e64a460d7fafc600a0b0452d0000000000000068080000000000000001b9b301000000000000")) is not (243937, 111545))
            throw new Exception("Member CP not read");

        if (ReadCast(Convert.FromHexString("02389a6400dba7090103009a64409da542b4560100")) is not (12826, 17410011, 3))
            throw new Exception("Cast not read");

        if (PlayerCp(Convert.FromHexString("4536ae7d000000f4cb1f9a040000130000009a0c01000000000000")) is not (16046, 68762))
            throw new Exception("Player CP not read");
        if (PlayerCp(Convert.FromHexString("4536b20500f4cb1ffa0300000d000000170000009a4002000000000000")) is not (690, 147610)
            || PlayerCp(Convert.FromHexString("4536b20500f4cb1f520400001000000001e894010000000000")) is not (690, 103656))
            throw new Exception("Player CP after extra fields not read");

        if (SelfCpUpdate(Convert.FromHexString("56369ce7000000000000b127010000000000")) is not 59292
            || SelfCpUpdate(Convert.FromHexString("5636b847020000000000402d030000000000")) is not 149432
            || SelfCpUpdate(Convert.FromHexString("56362f27010000000000b127010000000000")) is not 75567
            || SelfCpUpdate(Convert.FromHexString("563613b400000000000013b4000000000000")) is not 46099
            || SelfCpUpdate(Convert.FromHexString("5636b7673a7b915ad2f9")) is not null
            || SelfCpUpdate(Convert.FromHexString("5636b127010000000000b11f010000000000")) is not null
            || SelfCpUpdate(Convert.FromHexString("56360000000000000000b127010000000000")) is not null)
            throw new Exception("Own power update (56 36) not read");

        if (SelfCp(Convert.FromHexString("33362f27010000000000b127010000000000" + new string('1', 600) + "000000000000000000000000000000002f27010000000000b12701000000000005014c010200000300000400000500000501c60002000003030004000005000002010000000700000002000000010000")) is not 75567
            || SelfCp(Convert.FromHexString("33362f27010000000000b127010000000000" + new string('0', 96) + "07070707")) is not null)
            throw new Exception("Own power in the 33 36 profile not read");

        const string statsV3 = "05014c01020000030000040000050000";
        const string abilitiesV3 = "2f27010000000000b127010000000000" + statsV3 + statsV3 + "010100000002000000";
        if (SelfCpExact(Convert.FromHexString("3336B20C00000020" + new string('1', 40) + abilitiesV3)) is not 75567
            || SelfCpExact(Convert.FromHexString("3336B20C00000020" + new string('1', 40) + abilitiesV3 + "00")) is not null
            || SelfCpExact(Convert.FromHexString("3336B20C00000000" + new string('1', 40) + abilitiesV3)) is not null)
            throw new Exception("Own power: exact 33 36 tail not read");
        Console.WriteLine("Combat packet selftest PASSED");
    }

    static void Check(string hex, uint target, uint actor, uint skill, long damage,
        bool crit = false, bool perfect = false, int hits = 1, bool periodic = false)
    {
        if (!TryRead(Convert.FromHexString(hex), default, out var h) ||
            h.Target != target || h.Actor != actor || h.Skill != skill || h.Damage != damage
            || h.Critical != crit || h.Perfect != perfect || h.Hits != hits || h.Periodic != periodic)
            throw new Exception($"Combat packet selftest failed: {hex} -> {h}");
    }
}
