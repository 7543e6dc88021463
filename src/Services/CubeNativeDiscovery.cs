/*
 * Scans a module's readable memory in bounded slices to find object-registry headers, then live
 * context/controller pairs tied to them. Each call to Step does a limited amount of work and saves
 * its position, so the caller keeps calling it until Complete is true. The first phase collects up
 * to seven validated registries, searching outward from a window around
 * CubeNativeLayout.Baseline.Chunks. The second phase rescans every readable range once per
 * registry, near Baseline.Context, for pairs that WeakPair accepts and that the caller's accept
 * callback approves. The search succeeds only if exactly one distinct layout is accepted;
 * otherwise Reason records why it stopped.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace AionDropTracker.Services;

internal sealed class CubeNativeDiscovery
{
    /// <summary>
    /// Offsets are relative to the module base; every read goes to _module plus an offset.
    /// </summary>
    internal readonly record struct Region(ulong Offset, ulong Length);
    private readonly ulong _module;
    private readonly uint _size;
    private readonly Region[] _readable;
    private readonly int _byteBudget;
    private readonly int _readBudget;
    private readonly int _milliseconds;
    /// <summary>
    /// Holds one scan buffer: up to 64 KiB of core bytes plus a 32-byte tail, so a window that
    /// starts near the end of the core can still be inspected whole.
    /// </summary>
    private readonly byte[] _page = new byte[0x10000 + 32];
    private Region[] _ranges;
    private readonly List<CubeNativeLayout.Layout> _registries = [];
    private readonly HashSet<CubeNativeLayout.Layout> _accepted = [];
    /// <summary>
    /// Caches reads made during one candidate's validation, keyed by address and length. Failed
    /// reads are cached too, so a validation cut short by the time limit can be replayed without
    /// spending the read budget again.
    /// </summary>
    private readonly Dictionary<(ulong Address, int Length), (bool Success, byte[] Bytes)> _metadata = [];
    /// <summary>
    /// The (phase, registry, cursor) state the cache belongs to; once this changes, the cache is
    /// cleared.
    /// </summary>
    private (bool Contexts, int RegistryIndex, ulong Cursor)? _metadataCandidate;
    private int _rangeIndex;
    private int _registryIndex;
    private ulong _cursor;
    /// <summary>
    /// Load state of the current buffer. 0 means plan it, 1 means read the full core and tail, 2
    /// means read to the page end plus tail, 3 means read the page core only, and 4 means loaded.
    /// It persists across Step calls because a read can end the slice partway through a load.
    /// </summary>
    private int _loadMode;
    private int _bufferCore;
    private int _bufferLength;
    private ulong _bufferStart;
    /// <summary>
    /// Makes sure a buffer's core bytes are counted once, even when its scan resumes in a later
    /// Step.
    /// </summary>
    private bool _bufferAccounted;
    private bool _contexts;
    /// <summary>
    /// Thrown by the budgeted reads and the time checks to unwind out of Step from any depth; Step
    /// catches it and keeps all progress.
    /// </summary>
    private sealed class SliceEnded : Exception;
    internal bool Complete { get; private set; }
    internal string Reason { get; private set; } = "searching-object-registry";
    internal int Registries => _registries.Count;
    internal int HeaderHits { get; private set; }
    internal int RegistryRejections { get; private set; }
    internal int ReadFailures { get; private set; }
    internal int WeakPairs { get; private set; }
    internal int Accepted => _accepted.Count;
    internal int RegionCount => _readable.Length;
    internal long ScannedBytes { get; private set; }
    internal int LastStepBytes { get; private set; }
    internal int LastStepReads { get; private set; }

    internal CubeNativeDiscovery(ulong module, uint size,
        IEnumerable<Region> readable, int byteBudget = 8 * 1_048_576,
        int readBudget = 4096, int milliseconds = 35)
    {
        // The module size must be between 1 byte and 512 MiB, and base plus size must not
        // overflow.
        if (size == 0 || size > 512u * 1_048_576 || module > ulong.MaxValue - size)
            throw new ArgumentOutOfRangeException(nameof(size));
        if (byteBudget < 0x1000 || readBudget < 128 || milliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(byteBudget));
        _module = module;
        _size = size;
        _byteBudget = byteBudget;
        _readBudget = readBudget;
        _milliseconds = milliseconds;
        // Regions that are empty, start past the module end, or would overflow are dropped; the
        // rest are clipped to the module size and sorted.
        var ordered = readable.Where(r =>
                r.Length > 0 && r.Offset < size && r.Length <= ulong.MaxValue - r.Offset)
            .Select(r => new Region(r.Offset, Math.Min(r.Length, size - r.Offset)))
            .OrderBy(r => r.Offset).ToArray();
        var merged = new List<Region>();
        foreach (var r in ordered)
        {
            // Regions that overlap or merely touch are joined: (0, 0x1000) followed by (0x1000,
            // 0x800) becomes (0, 0x1800).
            if (merged.Count > 0 && r.Offset <= merged[^1].Offset + merged[^1].Length)
            {
                var last = merged[^1];
                merged[^1] = last with
                {
                    Length = Math.Max(last.Offset + last.Length,
                        r.Offset + r.Length) - last.Offset
                };
            }
            else merged.Add(r);
        }
        _readable = [.. merged];
        _ranges = Prioritize(_readable, CubeNativeLayout.Baseline.Chunks);
    }

    /// <summary>
    /// Puts the parts of each region within 512 KiB of the given offset first; the window start is
    /// rounded down to 4 KiB. For example, with around = 0x200000 the window is 0x180000 to
    /// 0x280000. Region (0x100000, 0x400000) then gives hot (0x17FFE8, 0x100030), cold (0x100000,
    /// 0x80018) and cold (0x27FFE8, 0x280018).
    /// </summary>
    private static Region[] Prioritize(Region[] regions, ulong around)
    {
        var start = around > 512 * 1024ul
            ? around - 512 * 1024ul & ~0xffful : 0;
        var end = around + 512 * 1024ul;
        var hot = new List<Region>();
        var cold = new List<Region>();
        foreach (var r in regions)
        {
            var regionEnd = r.Offset + r.Length;
            var s = Math.Max(r.Offset, start);
            var e = Math.Min(regionEnd, end);
            if (s >= e)
            {
                cold.Add(r);
                continue;
            }
            // Hot and cold pieces overlap by 24 bytes, so a 32-byte window that straddles a cut is
            // still scanned whole in one of them.
            var hs = Math.Max(r.Offset, s >= 24 ? s - 24 : 0);
            var he = Math.Min(regionEnd, e + 24);
            hot.Add(new(hs, he - hs));
            if (r.Offset < s) cold.Add(new(r.Offset,
                Math.Min(regionEnd, s + 24) - r.Offset));
            if (e < regionEnd)
            {
                var cs = Math.Max(r.Offset, e >= 24 ? e - 24 : 0);
                cold.Add(new(cs, regionEnd - cs));
            }
        }
        return [.. hot, .. cold];
    }

    internal CubeNativeLayout.Layout? Step(CubeNativeLayout.MemoryRead source,
        Func<CubeNativeLayout.Layout, bool> accept)
    {
        return Step(source, (candidate, _) => accept(candidate));
    }

    internal CubeNativeLayout.Layout? Step(CubeNativeLayout.MemoryRead source,
        Func<CubeNativeLayout.Layout, CubeNativeLayout.MemoryRead, bool> accept)
    {
        // After completion, every call returns the same result without reading.
        if (Complete) return _accepted.Count == 1 ? _accepted.Single() : null;
        var watch = Stopwatch.StartNew();
        LastStepReads = LastStepBytes = 0;
        // Every read, cached or not, first checks the per-step read count and the time limit.
        bool Read(ulong address, Span<byte> target)
        {
            if (LastStepReads >= _readBudget
                || watch.ElapsedMilliseconds >= _milliseconds)
                throw new SliceEnded();
            ++LastStepReads;
            var ok = source(address, target);
            if (!ok) ++ReadFailures;
            return ok;
        }
        void ClearMetadataIfChanged()
        {
            var state = (_contexts, _registryIndex, _cursor);
            if (_metadataCandidate == state) return;
            _metadata.Clear();
            _metadataCandidate = state;
        }
        // Read used during candidate validation. Cache hits still check the time but cost no read
        // budget. Only reads of up to 8 KiB are stored, with at most 4096 entries.
        bool ReadStable(ulong address, Span<byte> target)
        {
            if (watch.ElapsedMilliseconds >= _milliseconds) throw new SliceEnded();
            var key = (address, target.Length);
            if (_metadata.TryGetValue(key, out var cached))
            {
                if (cached.Success) cached.Bytes.CopyTo(target);
                return cached.Success;
            }
            var ok = Read(address, target);
            if (target.Length <= 0x2000 && _metadata.Count < 4096)
                _metadata.Add(key, (ok, ok ? target.ToArray() : []));
            return ok;
        }
        try
        {
            while (!Complete && LastStepBytes < _byteBudget
                && watch.ElapsedMilliseconds < _milliseconds)
            {
                if (_rangeIndex >= _ranges.Length)
                {
                    // Once all ranges are exhausted in the registry phase, the scan switches to
                    // the context phase. It restarts at the first registry, with ranges
                    // reprioritized around Baseline.Context.
                    if (!_contexts)
                    {
                        if (_registries.Count == 0)
                        {
                            Finish("no-object-registry-in-readable-module");
                            break;
                        }
                        _contexts = true;
                        _registryIndex = 0;
                        _ranges = Prioritize(_readable,
                            CubeNativeLayout.Baseline.Context);
                        _rangeIndex = 0;
                        _cursor = 0;
                        Reason = "searching-context-controller-pair";
                    }
                    else if (++_registryIndex < _registries.Count)
                    {
                        _rangeIndex = 0;
                        _cursor = 0;
                    }
                    else
                    {
                        // The reason reflects how many distinct layouts were accepted, and, when
                        // none were, whether any pair passed WeakPair at all.
                        Finish(_accepted.Count == 1 ? "candidate-found"
                            : _accepted.Count > 1
                                ? "ambiguous-player-camera-layout"
                                : WeakPairs == 0
                                    ? "no-live-context-controller-pair"
                                    : "player-camera-field-proof-rejected");
                        break;
                    }
                    continue;
                }
                var region = _ranges[_rangeIndex];
                var limit = region.Offset + region.Length;
                // Registry headers are inspected as 32-byte windows and context candidates as
                // 16-byte windows.
                var required = _contexts ? 16 : 32;
                // The cursor is reset to 0 on each range change, so here it is set to the range
                // start rounded up to 8 bytes.
                if (_cursor < region.Offset) _cursor = region.Offset + 7 & ~7ul;
                if (_cursor >= limit || limit - _cursor < (ulong)required)
                {
                    ++_rangeIndex;
                    _cursor = 0;
                    _loadMode = 0;
                    continue;
                }
                if (_loadMode == 0)
                {
                    _bufferStart = _cursor;
                    _bufferCore = (int)Math.Min(
                        Math.Min((ulong)0x10000, limit - _bufferStart),
                        (ulong)(_byteBudget - LastStepBytes));
                    // The byte budget left for this step cannot hold one window, so the step ends
                    // here and the same buffer is planned again in the next call.
                    if (_bufferCore < required) break;
                    _bufferLength = (int)Math.Min((ulong)_bufferCore + 32,
                        limit - _bufferStart);
                    _bufferAccounted = false;
                    _loadMode = 1;
                }
                if (_loadMode == 1)
                {
                    if (Read(_module + _bufferStart,
                        _page.AsSpan(0, _bufferLength))) _loadMode = 4;
                    else
                    {
                        // When the full read fails, the core is shrunk to the end of the current 4
                        // KiB page. A buffer at 0xFE8 then keeps only 0x18 core bytes.
                        _bufferCore = (int)Math.Min((ulong)_bufferCore,
                            0x1000 - (_bufferStart & 0xfff));
                        _bufferLength = (int)Math.Min((ulong)_bufferCore + 32,
                            limit - _bufferStart);
                        _loadMode = 2;
                    }
                }
                if (_loadMode == 2)
                {
                    if (Read(_module + _bufferStart,
                        _page.AsSpan(0, _bufferLength))) _loadMode = 4;
                    else
                    {
                        // Drops the tail, since the following page may be the unreadable part.
                        _bufferLength = _bufferCore;
                        _loadMode = 3;
                    }
                }
                if (_loadMode == 3)
                {
                    if (_bufferLength < required
                        || !Read(_module + _bufferStart,
                            _page.AsSpan(0, _bufferLength)))
                    {
                        // An unreadable or too-short core is skipped, but its bytes still count as
                        // scanned, so the budget and the cursor still move forward.
                        _cursor = _bufferStart + (ulong)_bufferCore;
                        LastStepBytes += _bufferCore;
                        ScannedBytes += _bufferCore;
                        _loadMode = 0;
                        continue;
                    }
                    _loadMode = 4;
                }
                if (!_bufferAccounted)
                {
                    LastStepBytes += _bufferCore;
                    ScannedBytes += _bufferCore;
                    _bufferAccounted = true;
                }
                var start = _bufferStart;
                var core = _bufferCore;
                var length = _bufferLength;
                for (var localCursor = (int)(_cursor - start);
                    localCursor < core && localCursor + required <= length;
                    localCursor += 8)
                {
                    if (watch.ElapsedMilliseconds >= _milliseconds)
                        throw new SliceEnded();
                    // The cursor is saved before validation. If the slice ends mid-validation, the
                    // next Step resumes at this same candidate, and its metadata cache still
                    // matches.
                    _cursor = start + (ulong)localCursor;
                    var span = _page.AsSpan(localCursor,
                        Math.Min(32, length - localCursor));
                    if (!_contexts)
                    {
                        if (CubeNativeLayout.Header(span))
                        {
                            ++HeaderHits;
                            ClearMetadataIfChanged();
                            if (CubeNativeLayout.Registry(
                                    _module, _size, ReadStable, _cursor))
                            {
                                // The 24-byte overlaps between ranges can find the same header
                                // twice; duplicates are ignored by address.
                                if (!_registries.Any(r => r.Chunks == _cursor))
                                    _registries.Add(new(_cursor, _cursor + 20, 0, 0));
                                if (_registries.Count >= 8)
                                {
                                    Finish("too-many-object-registries");
                                    return null;
                                }
                            }
                            else ++RegistryRejections;
                        }
                    }
                    else
                    {
                        var backingCount = BinaryPrimitives.ReadInt32LittleEndian(span);
                        var weakCount = BinaryPrimitives.ReadInt32LittleEndian(span[8..]);
                        // A quick filter before the costly WeakPair check. The values at offsets 0
                        // and 8 must be distinct counts from 0 to 2,000,000, and the values at 4
                        // and 12 must be positive.
                        if (backingCount >= 0 && weakCount >= 0
                            && backingCount != weakCount
                            && backingCount <= 2_000_000 && weakCount <= 2_000_000
                            && BinaryPrimitives.ReadInt32LittleEndian(span[4..]) > 0
                            && BinaryPrimitives.ReadInt32LittleEndian(span[12..]) > 0)
                        {
                            ClearMetadataIfChanged();
                            if (CubeNativeLayout.WeakPair(
                                    _module, ReadStable,
                                    _registries[_registryIndex], _cursor))
                            {
                                ++WeakPairs;
                                var registry = _registries[_registryIndex] with
                                {
                                    Context = _cursor,
                                    Controller = _cursor + 8
                                };
                                // A candidate records the context at the cursor and the controller
                                // 8 bytes after it. Because _accepted is a set, the same layout
                                // found twice counts once.
                                if (accept(registry,
                                        ReadStable)) _accepted.Add(registry);
                            }
                        }
                    }
                    _cursor = start + (ulong)localCursor + 8;
                }
                // With a full tail, every offset below core was scanned, so the next buffer starts
                // at core. Otherwise the next buffer starts at the first unscanned 8-aligned
                // offset, and at least 8 bytes on. For example, with core = length = 0x1000 and
                // required = 32, the last offset checked is 0xFE0, so the next buffer starts at
                // 0xFE8.
                _cursor = start + (ulong)(length >= core + required - 8
                    ? core : Math.Max(8, length - required + 8 & ~7));
                _loadMode = 0;
            }
        }
        catch (SliceEnded) { }
        // A layout is returned only when the whole search has ended with exactly one accepted
        // layout.
        return Complete && _accepted.Count == 1 ? _accepted.Single() : null;
    }

    private void Finish(string reason)
    {
        Complete = true;
        Reason = reason;
    }
}
