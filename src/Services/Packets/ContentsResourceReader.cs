/*
 * Parses one binary message into an Update of ticket entries. It accepts two shapes: a list form
 * with a varint entry count, and a single-entry update form that has a header flag byte, a trailer
 * byte and an optional signed delta. A cursor p moves through the span via TryVar and Skip. At
 * each stage a reason string is set, so a failed read reports where it stopped. Every entry is
 * parsed to keep the cursor aligned, but only ids that ContentsTicketCatalog knows are kept, and
 * the whole message must be consumed exactly.
 */
namespace AionDropTracker.Services.Packets;

internal static class ContentsResourceReader
{
    internal const int AetherId = 60_000_001;
    internal const int ShugoId = 1;
    internal const int NightmareId = 4;
    internal const int InvasionId = 8;
    internal const int AwakeningId = 80_000_001;

    private const byte CountFlag = 0x04;
    private const byte BonusFlag = 0x08;

    /// <summary>
    /// Convenience overload for callers that do not need the failure reason.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> message, DateTimeOffset observedAt, out Update update)
        => TryRead(message, observedAt, out update, out _);

    internal static bool TryRead(
        ReadOnlySpan<byte> message,
        DateTimeOffset observedAt,
        out Update update,
        out string reason)
    {
        update = default;
        reason = "opcode-or-short-header";
        if (message.Length < 3 || message[0] is not (0x0b or 0x0c) || message[1] != 0x61)
            return false;

        // Opcode 0x0b selects the list form; 0x0c selects the single update, which carries a flags
        // byte instead of a count.
        bool list = message[0] == 0x0b;
        var p = 2;
        byte flags = 0;
        uint count;
        if (list)
        {
            reason = "list-count-or-size";
            // Each entry needs at least 5 bytes (flag plus 4-byte id), so a count above
            // remaining/5 cannot fit. This rejects oversized counts before the list is allocated.
            if (!TryVar(message, ref p, out count) || count > 1024 || count > (uint)((message.Length - p) / 5))
                return false;
        }
        else
        {
            reason = "update-header-flags";
            if (p >= message.Length) return false;
            flags = message[p++];
            count = 1;
        }

        var entries = new List<Entry>((int)count);
        for (var c = 0; c < count; c++)
        {
            reason = $"entry-{c}-flags-or-id";
            if (p >= message.Length) return false;
            byte efl = message[p++];
            if (p + 4 > message.Length) return false;
            int id = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(p, 4));
            p += 4;
            bool known = ContentsTicketCatalog.IsKnown(id);

            reason = $"entry-{c}-optional-fields";
            // Flags 0x01 and 0x02 each mark an 8-byte field that is skipped unread.
            if ((efl & 0x01) != 0 && !Skip(message, ref p, 8)) return false;
            if ((efl & 0x02) != 0 && !Skip(message, ref p, 8)) return false;
            // Absent base or bonus become 0, not null, so entries built here never hold null.
            uint? @base = 0, bonus = 0;
            if ((efl & CountFlag) != 0)
            {
                reason = $"entry-{c}-base";
                if (!TryVar(message, ref p, out uint b)) return false;
                @base = b;
            }
            if ((efl & BonusFlag) != 0)
            {
                reason = $"entry-{c}-bonus";
                if (!TryVar(message, ref p, out uint b)) return false;
                bonus = b;
            }
            // Unknown ids are still parsed above so that p lands on the next entry; they are only
            // dropped from the result.
            if (known)
                entries.Add(new Entry(id, @base, bonus));
        }

        uint? delta = null;
        if (!list)
        {
            reason = "update-trailer-or-delta";
            if (p >= message.Length) return false;
            // In the update form, one trailer byte is passed over without being read.
            p++;
            if ((flags & 0x01) != 0)
            {
                if (p + 4 > message.Length) return false;
                int d = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.Slice(p, 4));
                // A negative delta is treated as absent and leaves Delta null.
                if (d >= 0) delta = (uint)d;
                p += 4;
            }
        }
        // On success this is overwritten; on failure it records how many bytes were left over.
        reason = $"trailing-bytes-{message.Length - p}";
        if (p != message.Length) return false;

        update = new Update(
            message[0],
            message[1],
            observedAt,
            entries.ToArray(),
            delta,
            list ? "contents-ticket-list" : "contents-ticket-update");
        reason = "accepted";
        return true;
    }

    internal static void SelfTest()
    {
        var at = DateTimeOffset.UtcNow;
        // An update of the aether entry with only a bonus (40), no delta.
        if (!TryRead(Convert.FromHexString("0C610008018793032801"), at, out var bonus)
            || bonus.Find(AetherId) is not { Base: 0, Bonus: 40 } || bonus.Delta is not null || bonus.Source != "contents-ticket-update")
            throw new Exception("Contents resource update (bonus only) not read");
        // Base 640, bonus 10 and a delta of 10 (flag 0x01).
        if (!TryRead(Convert.FromHexString("0C61010C0187930380050A010A000000"), at, out var full)
            || full.Find(AetherId) is not { Base: 640, Bonus: 10 } || full.Delta != 10)
            throw new Exception("Contents resource update (base, bonus, delta) not read");
        // A byte left over rejects the message; another opcode is not read at all.
        if (TryRead(Convert.FromHexString("0C61000801879303280100"), at, out _, out var reason) || reason != "trailing-bytes-1"
            || TryRead(Convert.FromHexString("0D610008018793032801"), at, out _))
            throw new Exception("Contents resource reader accepted a malformed message");
    }

    private static bool Skip(ReadOnlySpan<byte> data, ref int p, int count)
    {
        // Comparing p with data.Length - count avoids the overflow that p + count could cause.
        if (count < 0 || p > data.Length - count) return false;
        p += count;
        return true;
    }

    /// <summary>
    /// Reads a little-endian base-128 varint of at most 5 bytes: the low 7 bits of each byte are
    /// data and the high bit means another byte follows. For example, 0xAC 0x02 gives 0x2C | (2
    /// &lt;&lt; 7) = 300.
    /// </summary>
    private static bool TryVar(ReadOnlySpan<byte> data, ref int p, out uint value)
    {
        value = 0;
        for (var i = 0; i < 5; i++)
        {
            if (p >= data.Length) return false;
            var b = data[p++];
            // The fifth byte supplies bits 28 and up, so only its low 4 bits fit in a uint; any
            // higher bit is rejected as overflow.
            if (i == 4 && (b & 0xf0) != 0) return false;
            value |= (uint)(b & 0x7f) << (7 * i);
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }

    internal readonly record struct Entry(int Id, uint? Base, uint? Bonus);

    internal readonly record struct Update(
        byte OpcodeHigh,
        byte OpcodeLow,
        DateTimeOffset ObservedAt,
        Entry[] Entries,
        uint? Delta,
        string Source)
    {
        /// <summary>
        /// FirstOrDefault returns a zeroed Entry when nothing matches, so Any tells a real match
        /// from that default. Absent ids give null, and with duplicate ids the first one wins.
        /// </summary>
        internal Entry? Find(int id) => Entries.FirstOrDefault(x => x.Id == id) is var result && Entries.Any(x => x.Id == id)
            ? result
            : null;
    }
}
