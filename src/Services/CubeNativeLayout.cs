/*
 * Searches a fixed window around baseline module offsets for a relocated object registry and
 * context pair, reading memory only through the caller's reader. Find first collects registry
 * offsets whose 32-byte header passes Header and whose sampled entries pass Registry. For each
 * registry, it then scans around the context baseline for 16-byte index/serial pairs that WeakPair
 * resolves through Item in that registry. A layout is returned only when exactly one candidate
 * passes the caller's accept callback; otherwise the Report says why. SelfTest builds an in-memory
 * module and checks the success, rejection, ambiguity, stale-serial, flagged-entry and unreadable
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDropTracker.Services;

/// <summary>
/// Bounded search for the object registry and player context globals of the client module when
/// they have been relocated. Registry candidates are checked against live object entries; context
/// candidates must form a live weak context/controller pair and pass the caller's validation.
/// </summary>
internal static class CubeNativeLayout
{
    /// <summary>
    /// Returns false when the span cannot be filled from the address; Find counts each such failure
    /// in Report.ReadFailures.
    /// </summary>
    internal delegate bool MemoryRead(ulong address, Span<byte> bytes);
    /// <summary>
    /// All four fields are offsets relative to the module base; Find always sets Count to Chunks +
    /// 20 and Controller to Context + 8.
    /// </summary>
    internal readonly record struct Layout(ulong Chunks, ulong Count, ulong Context, ulong Controller);
    internal readonly record struct Report(string Reason, int Registries, int WeakPairs, int Accepted, int ReadFailures);

    /// <summary>
    /// Centre of both search windows and the first offsets tried.
    /// </summary>
    internal static readonly Layout Baseline = new(0xEC789A0, 0xEC789B4, 0xF2F1F88, 0xF2F1F90);
    internal static readonly Layout CurrentGlobal = new(0xEC839A0, 0xEC839B4, 0xF2FD148, 0xF2FD150);
    /// <summary>
    /// Half-width of each window, so each window spans 0x100000 bytes, about 256 pages of 4 KiB.
    /// </summary>
    private const ulong Radius = 0x80000;

    internal static Layout? Find(ulong module, uint size, MemoryRead read,
        Func<Layout, bool> accept) => Find(module, size, read, accept, out _);

    internal static Layout? Find(ulong module, uint size, MemoryRead read,
        Func<Layout, bool> accept, out Report report)
    {
        int readFailures = 0, weakPairs = 0;
        MemoryRead source = read;
        // The wrapper calls the saved source rather than read, because the lambda captures the
        // variable read and would call itself once reassigned. Every later read, including those
        // inside Registry, WeakPair and Item, goes through it, so all failures are counted.
        read = (address, bytes) =>
        {
            bool ok = source(address, bytes);
            if (!ok) readFailures++;
            return ok;
        };
        var registries = new List<Layout>();
        void addRegistry(ulong offset)
        {
            // Collection stops at eight; reaching that cap makes Find refuse the result as too
            // many registries.
            if (registries.Count == 8 || !Registry(module, size, read, offset)) return;
            registries.Add(new Layout(offset, offset + 20, 0, 0));
        }
        // The baseline is tried directly, without the scan's module-size bound, and is skipped
        // inside the loop so it is not added twice.
        addRegistry(Baseline.Chunks);
        // The 32 extra bytes let a 32-byte header or 16-byte pair starting at the last 8-aligned
        // slot (0xFF8) be read whole from one buffer.
        byte[] page = new byte[0x1000 + 32];
        // The start is rounded down to a 4 KiB boundary, so every page read is aligned even though
        // the baseline is not.
        for (ulong address = (Baseline.Chunks - Radius) & ~0xFFFUL;
             address < Baseline.Chunks + Radius; address += 0x1000)
        {
            // Pages that would run past the module size, or that fail to read, are skipped; only
            // the failure counter records them.
            if (address + (ulong)page.Length > size || !read(module + address, page)) continue;
            for (int i = 0; i < 0x1000; i += 8)
            {
                ulong offset = address + (uint)i;
                // Header is a cheap check on bytes already buffered; Registry then re-reads the
                // header and follows live entries.
                if (offset == Baseline.Chunks || !Header(page.AsSpan(i, 32))) continue;
                addRegistry(offset);
            }
        }
        // A count of eight means the cap was hit and other registries may have been dropped, so no
        // choice is made.
        if (registries.Count == 0 || registries.Count >= 8)
        {
            report = new(registries.Count == 0 ? "no-object-registry-in-bounded-range" : "too-many-object-registries",
                registries.Count, 0, 0, readFailures);
            return null;
        }

        var results = new HashSet<Layout>();
        foreach (var registry in registries)
        {
            void test(ulong offset)
            {
                if (!WeakPair(module, read, registry, offset)) return;
                weakPairs++;
                var candidate = registry with { Context = offset, Controller = offset + 8 };
                if (accept(candidate)) results.Add(candidate);
            }
            test(Baseline.Context);
            // The context window is rescanned for every registry because WeakPair resolves the
            // indices against that registry.
            for (ulong address = (Baseline.Context - Radius) & ~0xFFFUL;
                 address < Baseline.Context + Radius; address += 0x1000)
            {
                if (address + (ulong)page.Length > size || !read(module + address, page)) continue;
                for (int i = 0; i < 0x1000; i += 8)
                {
                    ulong offset = address + (uint)i;
                    if (offset == Baseline.Context) continue;
                    var bytes = page.AsSpan(i, 16);
                    // Slot layout: object index at 0, its serial at 4, controller index at 8, its
                    // serial at 12.
                    int weakObjectIndex = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes);
                    int controllerIndex = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[8..]);
                    int serial = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
                    int controllerSerial = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[12..]);
                    // This repeats WeakPair's index checks and adds a 2,000,000 bound and positive
                    // serials, using no further reads, so most slots are dropped cheaply.
                    if (weakObjectIndex < 0 || controllerIndex < 0 || weakObjectIndex == controllerIndex
                        || weakObjectIndex > 2_000_000 || controllerIndex > 2_000_000
                        || serial <= 0 || controllerSerial <= 0) continue;
                    test(offset);
                }
            }
        }
        // Exactly one accepted candidate wins and more than one is ambiguous. With none, the
        // reason depends on whether any live pair was seen at all.
        report = new(results.Count == 1 ? "candidate-found"
            : results.Count > 1 ? "ambiguous-player-camera-layout"
            : weakPairs == 0 ? "no-live-context-controller-pair" : "player-camera-field-proof-rejected",
            registries.Count, weakPairs, results.Count, readFailures);
        return results.Count == 1 ? results.Single() : null;
    }

    /// <summary>
    /// Reads a pointer at +0 and ints at +16, +20, +24 and +28. Example from SelfTest: +20 = 2000
    /// gives (2000 + 65535) / 65536 = 1 for +28; +24 = 1 lies within 1..0x99; +16 = 65536 is at
    /// least 2000 and at most 1 × 0x10000, so the header passes.
    /// </summary>
    internal static bool Header(ReadOnlySpan<byte> data)
    {
        ulong chunks = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(data);
        int max = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[16..]);
        int cap = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[20..]);
        int used = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[24..]);
        int expected = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[28..]);
        return Pointer(chunks) && cap >= 1024 && cap <= 2_000_000 && max >= cap && max <= 10_000_000
            && expected == (cap + 65535) / 65536 && used >= expected && used <= 0x99
            && max <= used * 0x10000;
    }

    internal static bool Registry(ulong module, uint size, MemoryRead read, ulong offset)
    {
        Span<byte> header = stackalloc byte[32];
        if (!read(module + offset, header) || !Header(header)) return false;
        // The int at +20 serves as the entry count, the same field Item reads through
        // Layout.Count.
        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
        var layout = new Layout(offset, offset + 0x14, 0, 0);
        int matches = 0;
        Span<byte> reference = stackalloc byte[24];
        // Samples the thirds and midpoint, the first 64, the last 16 and 16 evenly spaced indices,
        // with overlaps removed. Header guarantees a count of at least 1024, so every range is
        // non-negative. For a count of 2000, the first five are 0, 666, 1000, 1333 and 1999.
        var indices = new[] { 0, count / 3, count / 2, count * 2 / 3, count - 1, }
            .Concat(Enumerable.Range(0, Math.Min(count, 64)))
            .Concat(Enumerable.Range(Math.Max(0, count - 16), Math.Min(count, 16)))
            .Concat(Enumerable.Range(1, 16).Select(i => (int)((long)(count - 1) * i / 17)))
            .Distinct();
        foreach (int index in indices)
        {
            // An entry counts only if its object's 24 bytes are readable and the int at +12
            // repeats the entry's own index.
            if (!Item(module, read, layout, index, out ulong obj, out int serial)
                || serial <= 0 || !read(obj, reference)
                || System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(reference[12..]) != index) continue;
            ulong actorInfo = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(reference);
            ulong root = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(reference[16..]);
            // The pointer at +0 must fall inside the module and the one at +16 must pass Pointer;
            // the third such match ends the search early.
            if (actorInfo >= module && actorInfo < module + size && Pointer(root) && ++matches >= 3) return true;
        }
        return matches >= 3;
    }

    /// <summary>
    /// Both (index, serial) pairs must resolve through Item in the given registry, each with a
    /// positive serial equal to the stored one. A serial changed from 7 to 8, as in SelfTest,
    /// fails.
    /// </summary>
    internal static bool WeakPair(ulong module, MemoryRead read, Layout layout, ulong offset)
    {
        Span<byte> first = stackalloc byte[16];
        if (!read(module + offset, first)) return false;
        int weakObjectIndex = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(first);
        int controllerIndex = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(first[8..]);
        if (weakObjectIndex < 0 || controllerIndex < 0 || weakObjectIndex == controllerIndex) return false;
        return Item(module, read, layout, weakObjectIndex, out _, out int objectSerial)
            && objectSerial > 0
            && objectSerial == System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(first[4..])
            && Item(module, read, layout, controllerIndex, out _, out int controllerSerial)
            && controllerSerial > 0
            && controllerSerial == System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(first[12..]);
    }

    /// <summary>
    /// Two-level lookup: index &gt;&gt; 16 selects an 8-byte chunk pointer, and index &amp; 0xFFFF
    /// selects a 24-byte entry within that chunk. For index 1200, this is chunk 0 at byte 28800.
    /// Each entry holds the object pointer at +0, flags at +8 and a serial at +16.
    /// </summary>
    private static bool Item(ulong module, MemoryRead read, Layout layout, int index,
        out ulong obj, out int serial)
    {
        obj = 0; serial = 0;
        Span<byte> buffer = stackalloc byte[24];
        // The count is re-read on every call, so bounds follow the live value; counts above
        // 2,000,000 are rejected.
        if (!read(module + layout.Count, buffer[..4])) return false;
        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(buffer);
        if (index < 0 || index >= count || count > 2_000_000 || !read(module + layout.Chunks, buffer[..8])) return false;
        ulong chunks = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(buffer);
        if (!Pointer(chunks) || !read(chunks + (ulong)(index >> 16) * 8, buffer[..8])) return false;
        ulong chunk = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(buffer);
        if (!Pointer(chunk) || !read(chunk + (ulong)(index & 0xFFFF) * 24, buffer)) return false;
        obj = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(buffer);
        serial = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(buffer[16..]);
        // Any of flag bits 21, 28 or 29 rejects the entry; SelfTest sets each in turn.
        return Pointer(obj)
            && (System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(buffer[8..]) & 0x3020_0000) == 0;
    }

    /// <summary>
    /// Plausibility range: rejects zero and small values, and anything at or above
    /// 0x8000_0000_0000.
    /// </summary>
    private static bool Pointer(ulong value) => value >= 0x1_0000 && value < 0x8000_0000_0000;

    internal static void SelfTest()
    {
        var regions = new Dictionary<ulong, byte[]>();
        // A read succeeds only if the whole span lies inside one region, so spans that cross a
        // region edge fail like unreadable memory.
        bool Read(ulong address, Span<byte> target)
        {
            foreach (var (start, data) in regions)
                if (address >= start && address - start + (ulong)target.Length <= (ulong)data.Length)
                { data.AsSpan((int)(address - start), target.Length).CopyTo(target); return true; }
            return false;
        }

        // Both shifts are well inside Radius and differ from each other, so the registry and
        // context are found independently.
        ulong chunks = Baseline.Chunks + 0x20000, context = Baseline.Context + 0x21000;
        // At 0x2000 bytes, the 0x1020-byte scan read from pageBase fits, while the read starting
        // at pageBase + 0x1000 fails.
        byte[] page = new byte[0x2000];
        ulong pageBase = chunks & ~0xFFFUL;
        int pageOffset = (int)(chunks - pageBase);
        BitConverter.GetBytes(0x20_0000_0000UL).CopyTo(page, pageOffset);
        BitConverter.GetBytes(0x1_0000).CopyTo(page, pageOffset + 16);
        BitConverter.GetBytes(0x7D0).CopyTo(page, pageOffset + 20);
        BitConverter.GetBytes(1).CopyTo(page, pageOffset + 24);
        BitConverter.GetBytes(1).CopyTo(page, pageOffset + 28);
        // The module base is 5 << 30 = 0x1_4000_0000, and pageBase stays below 2^30, so the OR
        // equals an addition.
        regions[5UL << 30 | pageBase] = page;
        regions[0x20_0000_0000UL] = BitConverter.GetBytes(0x20_0001_0000UL);
        // 48000 bytes hold 2000 entries of 24 bytes, matching the count 0x7D0 in the header.
        var chunk = new byte[48000];
        regions[0x20_0001_0000UL] = chunk;
        // The first five indices are Registry's fixed sample points for a count of 2000; the last
        // two are the pair used at the context offset.
        foreach (int i in new[] { 0, 0x29A, 0x3E8, 0x535, 0x7CF, 0x4B0, 0x5DC })
        {
            ulong obj = 0x30_0000_0000UL + (uint)i * 0x100;
            BitConverter.GetBytes(obj).CopyTo(chunk, i * 24);
            BitConverter.GetBytes(7).CopyTo(chunk, i * 24 + 16);
            var item = new byte[24];
            // Points at module + 0x10000, so the inside-module check in Registry passes.
            BitConverter.GetBytes((5UL << 30) + 0x1_0000UL).CopyTo(item, 0);
            BitConverter.GetBytes(i).CopyTo(item, 12);
            BitConverter.GetBytes(0x30_0009_0000UL).CopyTo(item, 16);   // Valid distinct root
            regions[obj] = item;
        }
        page = new byte[0x2000];
        pageBase = context & ~0xFFFUL;
        pageOffset = (int)(context - pageBase);
        BitConverter.GetBytes(0x4B0).CopyTo(page, pageOffset);
        BitConverter.GetBytes(7).CopyTo(page, pageOffset + 4);
        BitConverter.GetBytes(0x5DC).CopyTo(page, pageOffset + 8);
        BitConverter.GetBytes(7).CopyTo(page, pageOffset + 12);
        regions[5UL << 30 | pageBase] = page;
        var expected = new Layout(chunks, chunks + 20, context, context + 8);
        // A size of 0x1979A000 covers both search windows.
        var discovered = Find(5UL << 30, 0x1979A000, Read, layout => layout == expected);
        if (discovered != expected) throw new Exception("Native layout discovery did not find independently shifted registry and context");
        var rejectedField = Find(5UL << 30, 0x1979A000, Read, _ => false, out var rejected);
        if (rejectedField != null || rejected.Reason != "player-camera-field-proof-rejected")
            throw new Exception("Unverified player/camera layout was exposed");
        // Duplicating the pair 32 bytes later creates a second live pair, and since both are
        // accepted the result is ambiguous.
        page.AsSpan(pageOffset, 16).CopyTo(page.AsSpan(pageOffset + 32));
        var ambiguous = Find(5UL << 30, 0x1979A000, Read, _ => true, out var ambiguousReport);
        if (ambiguous != null || ambiguousReport.Reason != "ambiguous-player-camera-layout")
            throw new Exception("Ambiguous native context was accepted");
        page.AsSpan(pageOffset + 32, 16).Clear();
        // Serial 8 passes the scan's cheap check but no longer matches entry serial 7, so WeakPair
        // finds no live pair.
        BitConverter.GetBytes(8).CopyTo(page, pageOffset + 4);
        var stale = Find(5UL << 30, 0x1979A000, Read, _ => true, out var staleReport);
        if (stale != null || staleReport.Reason != "no-live-context-controller-pair")
            throw new Exception("Stale weak-reference serial was accepted by layout discovery");
        BitConverter.GetBytes(7).CopyTo(page, pageOffset + 4);
        foreach (uint flags in new uint[] { 1U << 21, 1U << 28, 1U << 29 })
        {
            // Flags are written on entry 1200, the object half of the pair.
            BitConverter.GetBytes(flags).CopyTo(chunk, 1200 * 24 + 8);
            if (Find(5UL << 30, 0x1979A000, Read, _ => true) != null)
                throw new Exception("Destroyed/unreachable/pending-kill object accepted in layout discovery");
        }
        BitConverter.GetBytes(0u).CopyTo(chunk, 1200 * 24 + 8);
        // With no regions, every read fails, so even the baseline registry cannot be read.
        regions.Clear();
        var unavailable = Find(5UL << 30, 0x1979A000, Read, _ => true, out var unavailableReport);
        if (unavailable != null || unavailableReport.Reason != "no-object-registry-in-bounded-range" || unavailableReport.ReadFailures == 0)
            throw new Exception("Unavailable registry did not produce a distinct diagnostic");
        Console.WriteLine("Native layout discovery PASSED: relocated globals, bounded search, rejected sample and stale serial");
    }
}
