/*
 * Parses three black-market packet payloads from raw bytes into records. Each Try method checks
 * the two-byte opcode first and returns false, rather than throwing, on any mismatch. The tab
 * reader walks fixed 34-byte goods records, while a shared BitCursor tracks a flag byte that sits
 * between records and is reused across them, so records must be read strictly in order. The
 * purchase and skin readers stand alone, and SelfTest runs hex fixtures through all three and
 * throws on the first mismatch.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// Black market tab, read from the 91 56 page reply seen as the black market opened:
///
/// [0]      91 56              BlackMarketInfo notify
/// [2]      tab                category id (pets = 204)
/// [3]      goods count        then 34-byte records:
///            +0  slot  +4 item  +8 quantity  +16 stage  +17 currency
///            +18 base price +26 price, then TWO bit-packed flag bits
///            (Discounted, SoldOut — 8 bits/byte, LSB first)
/// [..+12]  refresh time (unix ms) · user refresh count
///
/// 95 56 is the purchase reply: 2 zero bytes + category + slot. 5B 8D lists the
/// player's skin ids, 4 bytes each in 8-byte records.
/// </summary>
internal static class BlackMarketReader
{
    /// <summary>
    /// One 34-byte record, fields in wire order; the two flags come from the packed flag byte, not
    /// from the record itself.
    /// </summary>
    internal readonly record struct Goods(int Slot, int Item, long Quantity,
        byte Stage, byte Currency, long BasePrice, long Price,
        bool Discounted, bool SoldOut);

    internal readonly record struct Tab(byte Category, Goods[] Entries,
        long RefreshAtMs, int UserRefreshCount);

    internal static bool TryReadInfo(ReadOnlySpan<byte> b, out Tab tab)
    {
        // On any failure the caller gets a default Tab, whose Entries is null.
        tab = default;
        if (b.Length < 4 || b[0] != 0x91 || b[1] != 0x56) { return false; }

        // Starting at bit 8 forces the first ReadBit to claim a fresh flag byte, so bitAt -1 is
        // never used as an index.
        var pos = 2; var bit = new BitCursor { bit = 8, bitAt = -1 };
        var cat = b[pos++]; var n = b[pos++];
        // A count above 64 fails the frame, which also caps the array allocated below.
        if (n > 64) { return false; }
        var entries = new Goods[n];
        for (var i = 0; i < n; ++i)
        {
            // Bit is always even here (8, 2, 4 or 6) because each record takes two flags, so the
            // extra byte is reserved only at 8, when the next ReadBit opens a new flag byte.
            if (pos + 34 + (bit.bit >= 7 ? 1 : 0) > b.Length) { return false; }   // fixed record + flag byte
            int slot = I32(b, pos), item = I32(b, pos + 4);
            long qty = I64(b, pos + 8);
            byte stage = b[pos + 16], cur = b[pos + 17];
            long basePrice = I64(b, pos + 18), price = I64(b, pos + 26);
            // A flag byte sits right after the record that opened it: with ten goods, records 1, 5
            // and 9 each carry one, giving 4 header + 340 + 3 + 12 tail = 359 bytes.
            pos += 34;
            var discounted = ReadBit(b, ref pos, ref bit);
            var soldOut = ReadBit(b, ref pos, ref bit);
            // Zero or over a million quantity, a negative price, or a price above its base fails
            // the whole tab, not just this entry.
            if (qty is <= 0 or > 1_000_000 || price < 0 || basePrice < price) { return false; }
            entries[i] = new Goods(slot, item, qty, stage, cur, basePrice, price,
                discounted, soldOut);
        }

        // Records have no length prefix, so an exact end is the only proof that every offset lined
        // up.
        if (pos + 12 != b.Length) { return false; }                    // strict: nothing after refresh+count
        tab = new Tab(cat, entries, I64(b, pos), I32(b, pos + 8));
        return true;
    }

    internal static bool TryReadPurchase(ReadOnlySpan<byte> b, out byte category, out int slot)
    {
        category = 0; slot = 0;
        // Only a 9-byte frame with zero bytes 2 and 3 is accepted; both outs stay zero on failure.
        if (b.Length != 9 || b[0] != 0x95 || b[1] != 0x56 || b[2] != 0 || b[3] != 0) { return false; }
        category = b[4]; slot = I32(b, 5);
        return true;
    }

    /// <summary>5B 8D: count(varint) + 8-byte records, each starting with a 4-byte skin id.</summary>
    internal static bool TryReadSkins(ReadOnlySpan<byte> b, out int[] skins)
    {
        skins = [];
        if (b.Length < 3 || b[0] != 0x5B || b[1] != 0x8D) { return false; }
        // The count is a little-endian base-128 varint: seven bits per byte, with the high bit
        // meaning more bytes follow.
        var pos = 2; int n = 0, shift = 0;
        while (true)
        {
            // A shift above 28 stops the loop after five bytes.
            if (pos >= b.Length || shift > 28) { return false; }
            var v = b[pos++];
            n |= (v & 0x7F) << shift;
            if ((v & 0x80) == 0) { break; }
            shift += 7;
        }
        // A fifth byte can push n negative, which is rejected, and the long product keeps 8*n from
        // overflowing; bytes after the last record are allowed.
        if (n < 0 || pos + 8 * (long)n > b.Length) { return false; }
        skins = new int[n];
        for (var i = 0; i < n; ++i) { skins[i] = I32(b, pos + 8 * i); }
        // Any id outside the exclusive range 1,000,000 to 100,000,000 fails the call, although
        // skins stays filled; an empty list passes.
        return skins.All(static x => x is > 1_000_000 and < 100_000_000);
    }

    /// <summary>
    /// Slice throws past the end; callers check lengths first so this never happens on accepted
    /// frames.
    /// </summary>
    private static int I32(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadInt32LittleEndian(b.Slice(p, 4));
    private static long I64(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadInt64LittleEndian(b.Slice(p, 8));

    /// <summary>Packed bit: 8 per byte, LSB first, one byte consumed per 8 flags.</summary>
    private static bool ReadBit(ReadOnlySpan<byte> s, ref int pos, ref BitCursor a)
    {
        // Once all eight bits are used, the byte at pos becomes the new flag byte and pos moves
        // past it.
        if (a.bit >= 8) { a.bitAt = pos++; a.bit = 0; }
        return ((s[a.bitAt] >> a.bit++) & 1) != 0;
    }

    /// <summary>
    /// Passed by ref so the flag byte and bit position carry over from one record to the next.
    /// </summary>
    private struct BitCursor
    {
        public int bit, bitAt;
    }

#pragma warning disable CA1305
    /// <summary>
    /// Throws a plain Exception at the first field that differs and prints the pass line only when
    /// every check holds.
    /// </summary>
    internal static void SelfTest()
    {
        // A pets tab page reply (91 56) with ten goods.
        const string infoHex = "9156CC0A765B03005ACADF1F0100000000000000025DA0860100000000007011010000000000559C5B03" +
            "0080CADF1F0100000000000000035DA08601000000000050C3000000000000705B03" +
            "0050CADF1F0100000000000000015DA0860100000000008038010000000000E45B03" +
            "00EECADF1F0100000000000000025DA0860100000000007011010000000000A85B03" +
            "008ECADF1F0100000000000000005DA086010000000000905F010000000000556D5B03" +
            "004DCADF1F0100000000000000025DA0860100000000007011010000000000995B03" +
            "007DCADF1F0100000000000000005DA086010000000000905F010000000000F05B03" +
            "00B2CADF1F0100000000000000005DA086010000000000905F0100000000000E5C03" +
            "00CDCADF1F0100000000000000015DA086010000000000803801000000000005B55B03" +
            "009CCADF1F0100000000000000015DA08601000000000080380100000000008050037AA101000000000000";
        var bytes = Convert.FromHexString(infoHex);
        // The length check pins the fixture, so an edited hex string fails here before any field
        // comparison.
        if (bytes.Length != 359 || !TryReadInfo(bytes, out var tab) ||
            tab.Category != 204 || tab.Entries.Length != 10)
        {
            throw new Exception("Black market 91 56 pets fixture did not decode");
        }
        var first = tab.Entries[0];
        if (first.Slot != 220022 || first.Item != 534760026 || first.Quantity != 1 || first.Stage != 2 ||
            first.BasePrice != 100000 || first.Price != 70000 || !first.Discounted || first.SoldOut)
        {
            throw new Exception("Black market entry 0 (first byte of the packed flags) did not decode");
        }
        var last = tab.Entries[1]; if (last.Slot != 220060 || last.Price != 50000 || last.Stage != 3) { throw new Exception("Black market entry 1 did not decode"); }
        var fresh = tab.Entries[9]; if (fresh.Slot != 220085 || fresh.Price != 80000) { throw new Exception("Black market entry 9 did not decode"); }
        if (DateTimeOffset.FromUnixTimeMilliseconds(tab.RefreshAtMs) != DateTimeOffset.Parse("2026-10-26T21:00:00Z")) { throw new Exception("Black market refresh time did not decode"); }
        // No goods in this fixture are sold out, so any true SoldOut means the bit order is off.
        if (tab.Entries.Any(static x => x.SoldOut)) { throw new Exception("Black market sold-out flags are wrong"); }

        // A byte removed or added changes the record offsets — the whole frame must be rejected.
        if (TryReadInfo(bytes[..^1], out _) || TryReadInfo([.. bytes, 0], out _))
        {
            throw new Exception("Black market frame with wrong length accepted");
        }

        const string purchaseHex = "95560000CCE45B0300";                              // purchase of slot 220132
        // The second frame has a nonzero byte 2 and must be rejected.
        if (!TryReadPurchase(Convert.FromHexString(purchaseHex), out var purchasedCat, out var purchasedSlot) ||
            purchasedCat != 204 || purchasedSlot != 220132 ||
            TryReadPurchase(Convert.FromHexString("95560100CCE45B0300"), out _, out _))
        {
            throw new Exception("Black market 95 56 purchase reply did not decode");
        }

        const string skinsHex = "5B8D02CD9A980001000000CE9A980001000000FF";              // count, then 2 ids
        // The trailing FF after two records must be tolerated, while a count of 3 with only one
        // record must fail the length check.
        if (!TryReadSkins(Convert.FromHexString(skinsHex), out var skins) ||
            !skins.SequenceEqual([10001101, 10001102]) ||
            TryReadSkins(Convert.FromHexString("5B8D03CD9A980001000000"), out _))
        {
            throw new Exception("Black market 5B 8D skin list did not decode");
        }
        Console.WriteLine("Black market PASSED: 91 56 pets tab 10 goods (bit-packed flags), refresh 21:00Z; 95 56 purchase; 5B 8D skins");
    }
#pragma warning restore CA1305
}
