using System.Buffers.Binary;
using System.Text;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// What the character owns, kept from its own inventory packets.
///
/// The server sends the whole inventory at login (opcode 0x1156) and then an
/// update batch (0x1B56) each time stacks are added, changed or removed. Each
/// update carries a reason byte, which is what says where a gain came from;
/// only gains with a known source are reported.
/// </summary>
sealed class ItemLedger
{
    // One item id can be spread over several stacks; what is owned is their sum.
    // Kinah is one such stack too.
    private readonly Dictionary<long, (int Item, long Count, byte Bag)> _held = new();
    /// <summary>
    /// Any list that reads exactly sets this; only a login list sets the bag flag below it.
    /// </summary>
    private bool _seen;
    private bool _bagValid;

    /// <summary>Login lists seen.</summary>
    internal int Logins { get; private set; }

    /// <summary>
    /// What the character carries across all inventories; null before the first list.
    /// </summary>
    internal Dictionary<int, long> Owned()
    {
        if (!_seen) return null;
        var sum = new Dictionary<int, long>();
        // Kinah and split stacks of one item add up to a single total here.
        foreach (var (item, count, _) in _held.Values) sum[item] = sum.GetValueOrDefault(item) + count;
        return sum;
    }

    /// <summary>What one bag holds; null until a login list has been read end to end.</summary>
    internal Dictionary<int, long> InBag(byte bag = 1) => _bagValid
        ? _held.Values.Where(s => s.Bag == bag).GroupBy(s => s.Item).ToDictionary(g => g.Key, g => g.Sum(s => s.Count))
        : null;

    /// <summary>
    /// Empty the ledger, as on a character switch; owned items are unknown again
    /// until the next list arrives.
    /// </summary>
    internal void Reset()
    {
        _held.Clear();
        _seen = false;
    }

    /// <summary>The login list: all the stacks the character owns, in every inventory.</summary>
    internal bool ApplySnapshot(ReadOnlySpan<byte> b)
    {
        if (b.Length < 5 || b[0] != 0x11 || b[1] != 0x56) return false; // SM_INVENTORY_INFO
        var r = new Reader(b, 2);
        r.U16();                 // header
        uint n = r.List();
        // The capacity is capped so that a large count cannot preallocate a huge list before the
        // reads have shown it is real.
        var snap = new List<Entry>((int)Math.Min(n, 4096));
        for (uint i = 0; i < n && !r.Bad; i++)
        {
            var e = r.Item(0);
            if (!r.Bad) snap.Add(e);
        }
        // six trailing bytes after the list
        for (int i = 0; i < 6; i++) r.U8();
        // The six trailing bytes must end the packet exactly, or nothing from the list is applied.
        if (!r.Exact)
        {
            // An unreadable login list disarms the bag rather than leave the
            // previous character's in place.
            if (b[2] == 0x10 && b[3] == 2) _bagValid = false;
            return false;
        }
        // Only a list whose third and fourth bytes are 0x10 and 2 replaces the ledger, counts as a
        // login and shows the bag. Any other list that reads exactly is merged over the stacks
        // already held.
        if (b[2] == 0x10 && b[3] == 2)
        {
            _held.Clear();
            Logins++;
            _bagValid = true;
        }
        foreach (var e in snap) _held[e.Uid] = (e.Item, e.Count, e.Bag);
        _seen = true;
        return true;
    }

    /// <summary>
    /// The update batch: additions, changes, and removals, each with its reason.
    /// A gain is only counted when the reason names a known way to get it.
    /// </summary>
    internal List<Gain> ApplyUpdates(ReadOnlySpan<byte> b)
    {
        var gains = new List<Gain>();
        if (b.Length < 5 || b[0] != 0x1B || b[1] != 0x56) return gains; // SM_UPDATE_ITEM_BULK
        var r = new Reader(b, 2);
        uint n = r.List();
        var list = new List<(byte Type, Entry E)>((int)Math.Min(n, 256));
        for (uint i = 0; i < n && !r.Bad; i++)
        {
            byte type = r.U8();
            var e = r.Item(type);
            byte inc = r.U8();
            r.U8();
            r.U8();
            // The reason byte is carried as Increase. The two bytes after it are read only to keep
            // the position right.
            list.Add((type, e with { Increase = inc }));
        }
        // Parse the whole message before applying any of it, the same shape as
        // ApplySnapshot: a batch that does not read exactly to its end is dropped whole.
        if (!r.Exact) return gains;
        foreach (var (type, e) in list)
        {
            // A changed stack not seen before the first login list has no known
            // prior count, so it earns nothing.
            long? prior = _held.TryGetValue(e.Uid, out var p) ? p.Count
                : (type != 0 && !_seen ? null : 0L);
            bool removedAll = type == 2;
            // A count of zero or less drops the stack as well, so the ledger never holds empty
            // stacks.
            if (type == 2 || e.Count <= 0) _held.Remove(e.Uid);
            else _held[e.Uid] = (e.Item, e.Count, e.Bag);

            // A removal counts as zero whatever count it carries, so it can never look like a
            // gain.
            long now = removedAll ? 0 : e.Count;
            if (prior is long was && now > was)
            {
                string s = Source(e.Increase);
                // Abyss points from a PvP exchange (reason 62) count on their own;
                // other items on that reason do not.
                if (s is null && e.Increase == 62 && e.Item == 930100003) s = "pvp";
                // A reason that Source does not list adds no gain, though the stack is still
                // updated above.
                if (s is not null) gains.Add(new(e.Item, now - was, s));
            }
        }
        return gains;
    }

    // Reasons not listed here earn nothing.
    internal static string Source(byte reason) => reason switch
    {
        41 => "gather",
        5 or 11 or 12 or 43 or 55 or 56 or 57 or 77 or 82 => "drop",
        31 or 35 or 76 => "box",
        24 or 25 => "quest",
        58 or 74 or 75 or 85 or 86 or 93 => "other",
        _ => null,
    };

    /// <summary>
    /// Checks the decoding and the gain rules against crafted login lists and
    /// update batches, and against one recorded login list.
    /// </summary>
    internal static void SelfTest()
    {
        // Entry bytes built by hand in the reader's field order.
        static List<byte> E(long uid, int item, long count, byte bag, bool bitByte)
        {
            // A mask of zero skips the equipment tail, so the entry is fixed length.
            var e = new List<byte> { 0 }; // mask: no equipment tail
            e.AddRange(BitConverter.GetBytes(uid));
            e.AddRange(BitConverter.GetBytes(item));
            e.AddRange(BitConverter.GetBytes(count));
            e.Add(bag);
            e.AddRange(BitConverter.GetBytes(7));
            if (bitByte) e.Add(0); // byte holding the packed flags
            e.Add(0);             // empty name
            e.AddRange(BitConverter.GetBytes(0L)); // timestamp
            return e;
        }
        static byte[] U(params (byte Type, long Uid, int Item, long Count, byte Reason)[] list)
        {
            // The count is written as a single byte, which reads as a varint only for fewer than
            // 128 entries.
            var u = new List<byte> { 0x1B, 0x56, (byte)list.Length };
            for (int i = 0; i < list.Length; i++)
            {
                u.Add(list[i].Type);
                // Each entry reads two packed flags, so one flag byte serves four entries. Only
                // entries 0, 4, 8 and so on carry that byte.
                u.AddRange(E(list[i].Uid, list[i].Item, list[i].Count, 1, i % 4 == 0));
                u.AddRange(new byte[] { list[i].Reason, 0, 0 });
            }
            return [.. u];
        }

        var one = U((1, 271579375199746L, 610620013, 5, 56));
        // The 43 bytes are the opcode (2), count (1), type (1), entry (36) and reason with two
        // more bytes (3).
        if (one.Length != 43)
            throw new Exception($"Loot entry layout drifted: {one.Length} bytes");

        var led = new ItemLedger();
        // Owned() is unknown until the first login list names the character's stacks.
        if (led.Owned() is not null) throw new Exception("Owned items must be unknown before the login list");
        // This is a changed stack seen before any list, so it has no prior count.
        if (led.ApplyUpdates(U((1, 10, 610620013, 4, 41))).Count != 0)
            throw new Exception("An unknown stack before the login list invented a gain");

        var login = new List<byte> { 0x11, 0x56, 0x10, 2, 2 };
        login.AddRange(E(10, 610620013, 4, 1, true));
        login.AddRange(E(11, 930100031, 1000, 3, false)); // kinah is one stack too
        login.AddRange(new byte[6]);
        if (!led.ApplySnapshot(login.ToArray())
            || led.Owned() is not { } owned0 || owned0[610620013] != 4 || owned0[930100031] != 1000)
            throw new Exception("The login list was not read");

        // +5 gathered, +250 and +1 dropped, then +50 for a reason that earns nothing
        var ga = led.ApplyUpdates(U(
            (1, 10, 610620013, 9, 41), (1, 11, 930100031, 1250, 82), (0, 12, 534660003, 1, 5), (1, 11, 930100031, 1300, 20)));
        // Gains come out in batch order, one per entry whose count rose and whose reason is known.
        if (ga.Count != 3
            || ga[0] != new Gain(610620013, 5, "gather")
            || ga[1] != new Gain(930100031, 250, "drop")
            || ga[2] != new Gain(534660003, 1, "drop"))
            throw new Exception("Loot gains or their sources are wrong: " + string.Join(", ", ga));
        // The stack moves to 1300 even though reason 20 earns no gain. The ledger follows every
        // change, whatever its reason.
        if (led.Owned()![930100031] != 1300) throw new Exception("A shop sale did not move the owned kinah");
        // using an item is fewer, which is not a gain
        if (led.ApplyUpdates(U((1, 10, 610620013, 3, 14))).Count != 0) throw new Exception("Using items counted as loot");

        // a box produces, and a quest hands out
        var box = led.ApplyUpdates(U((0, 13, 610650011, 2, 31), (0, 14, 503700033, 1, 24)));
        if (box is not { Count: 2 } || box[0].Source != "box" || box[1].Source != "quest")
            throw new Exception("Box and quest rewards were not told apart");
        // a whole stack taken
        if (led.ApplyUpdates(U((2, 10, 610620013, 0, 0))).Count != 0 || led.Owned().ContainsKey(610620013))
            throw new Exception("A removed stack stayed owned");
        // a cut batch is rejected whole
        if (led.ApplyUpdates(U((1, 11, 930100031, 9999, 82))[..30]).Count != 0)
            throw new Exception("A cut message counted a gain");
        // reasons outside the loot list earn nothing
        if (Source(62) is not null || Source(20) is not null || Source(41) != "gather")
            throw new Exception("Loot reasons drifted");
        // a batch with even one byte left unread is not applied
        var oneExtra = U((1, 11, 930100031, 9999, 82));
        if (led.ApplyUpdates([.. oneExtra, 0]).Count != 0
            || led.Owned()[930100031] != 1300) throw new Exception("A batch with bytes left over was applied");

        // Abyss points from a PvP exchange count; another item on the same reason does not.
        var pvp = led.ApplyUpdates(U((0, 15, 930100003, 300, 62), (0, 16, 610620013, 1, 62)));
        if (pvp is not { Count: 1 } || pvp[0] is not { Item: 930100003, Count: 300, Source: "pvp" })
            throw new Exception("PvP Abyss points were lost, or a PvP reward item counted as loot");

        if (led.Logins != 1) throw new Exception("Login lists are not counted");

        // A bag is visible after a readable login list, and hidden again after an unreadable one.
        if (led.InBag() is null || led.ApplySnapshot(login.ToArray()[..^1]) || led.InBag() is not null)
            throw new Exception("An unreadable login list kept the previous character's bag");

        using var f = typeof(ItemLedger).Assembly.GetManifestResourceStream("AionDropTracker.testdata.hidden-keys-1156-2026-10-24.hex")
            ?? throw new Exception("Login list fixture missing");
        var even = new ItemLedger();
        if (!even.ApplySnapshot(Convert.FromHexString(new StreamReader(f).ReadToEnd().Trim()))
            || even.Owned() is not { } eo)
            throw new Exception("The real login list was not read to its end");
        long keys = eo.Where(x => x.Key is 610900001 or 630900003 or 660900003).Sum(x => x.Value);
        if (keys != 19 || eo.GetValueOrDefault(930100031) != 3923909)
            throw new Exception($"Real login list: keys {keys}, kinah {eo.GetValueOrDefault(930100031)}");
    }

    private readonly record struct Entry(
        byte Type, long Uid, int Item, long Count, byte Bag, byte Increase);

    internal readonly record struct Gain(int Item, long Count, string Source);

    // Bit-packed flags share one byte: a new byte is taken only when none is in
    // hand, and the next one once all eight bits are used.
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _b;
        private int _pos, _bitAt, _bit;
        internal bool Bad;

        /// <summary>
        /// The packet is exact only if it is read to its last byte with no read running past the
        /// end.
        /// </summary>
        internal readonly bool Exact => !Bad && _pos == _b.Length;

        internal Reader(ReadOnlySpan<byte> b, int pos) { _b = b; _pos = pos; _bitAt = -1; _bit = 0; Bad = false; }

        private int Take(int n)
        {
            // Once bad, every later read returns zero and leaves the position where it was.
            if (Bad || _pos + n > _b.Length) { Bad = true; return -1; }
            int at = _pos;
            _pos += n;
            return at;
        }
        internal byte U8() { int i = Take(1); return i < 0 ? (byte)0 : _b[i]; }
        internal ushort U16() { int i = Take(2); return i < 0 ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(_b[i..]); }
        internal int I32() { int i = Take(4); return i < 0 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(_b[i..]); }
        internal long I64() { int i = Take(8); return i < 0 ? 0 : BinaryPrimitives.ReadInt64LittleEndian(_b[i..]); }

        // Unsigned LEB128, five bytes at most; a longer one marks the reader bad.
        internal uint V32()
        {
            uint v = 0;
            for (int shift = 0; !Bad; shift += 7)
            {
                // Shifts run 0, 7, 14, 21 and 28, so a fifth byte that still has its continuation
                // bit set marks the reader bad.
                if (_pos >= _b.Length || shift > 28) { Bad = true; break; }
                byte x = _b[_pos++];
                v |= (uint)(x & 0x7F) << shift;
                if ((x & 0x80) == 0) return v;
            }
            // A bad varint reads as zero, which List and Str then treat as empty.
            return 0;
        }

        internal bool Bool()
        {
            if (Bad) return false;
            if (_bitAt < 0)
            {
                // no flag byte in hand: take the next one
                if (_pos >= _b.Length) { Bad = true; return false; }
                _bitAt = _pos++;
                _bit = 0;
            }
            bool v = (_b[_bitAt] & (1 << _bit)) != 0;
            // After the eighth flag the byte is let go, so the next Bool takes a fresh byte at the
            // current position.
            if (++_bit > 7) { _bitAt = -1; _bit = 0; }
            return v;
        }

        // varint-length string, skipped
        internal void Str()
        {
            uint len = V32();
            // The length is checked against the bytes left before the cast. That keeps a length
            // over int.MaxValue from turning negative inside Take.
            if (!Bad && len > _b.Length - _pos) { Bad = true; return; }
            Take((int)len);
        }

        // A list count in varint. A count larger than the remaining packet can hold
        // cannot be real, so it marks the reader bad instead of starting a huge loop.
        internal uint List()
        {
            uint n = V32();
            // The limit is counted in bits, because packed flags can fit eight to a byte, plus 64
            // of slack. For example, 10 bytes left allows a count of at most 144.
            if (!Bad && n > (_b.Length - _pos) * 8L + 64) Bad = true;
            return Bad ? 0 : n;
        }

        // One inventory item, with its equipment tail when the mask says so.
        internal Entry Item(byte type)
        {
            byte mask = U8();
            long uid = I64();
            int item = I32();
            long count = I64();
            byte bag = U8();
            I32();
            Bool();
            Str();
            I64();
            Bool();
            if ((mask & 1) != 0) Equipment();
            return new Entry(type, uid, item, count, bag, 0);
        }

        // The equipment tail, read only to get past it: it is variable length.
        private void Equipment()
        {
            U8();
            I32();
            I32();
            U8();
            I32();
            I32();
            Bool();
            U8();
            for (uint r = 0, n = List(); r < n && !Bad; r++) { I32(); U16(); U8(); }
            I64();
            U8();
            for (uint r = 0, n = List(); r < n && !Bad; r++) I32();
            for (int t = 0; t < 3; t++) for (uint r = 0, n = List(); r < n && !Bad; r++) { U16(); I32(); }
            for (int t = 0; t < 2; t++) for (uint r = 0, n = List(); r < n && !Bad; r++) { I32(); U8(); }
            for (uint r = 0, n = List(); r < n && !Bad; r++) { U16(); I32(); }
            for (uint r = 0, n = List(); r < n && !Bad; r++) { I32(); U8(); }
            U8();
        }
    }
}
