/*
 * Reads the own character's ground position and camera yaw from the running game process, using
 * only bounded read-only memory reads, so that a direction arrow can be drawn. TryRead is the
 * single entry point and is meant to be polled. On each call it checks that the process is still
 * alive and attaches if needed. While attaching it hashes the executable on disk, which selects a
 * fixed layout or marks the build for discovery. For discovery builds a layout comes from the
 * on-disk cache, from a baseline probe matched against a fresh network fix, or from an incremental
 * scan of readable module regions. Each sample must then pass CubeNativeProof before Status
 * becomes Ready, and failures go through a trust window or candidate recovery with back-off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace AionDropTracker.Services;

/// <summary>Bounded, read-only native position and camera reader for the own character; a failing read only disables the arrow.</summary>
internal sealed partial class CubeNativePosition : IDisposable
{
    /// <summary>
    /// Compared ordinally with the upper-case hex SHA-256 of the executable file; this hash alone
    /// selects the baseline layout, whatever the module size.
    /// </summary>
    const string SupportedHash = "3842FC511A09121D3B3F2567002994D5C2CFDBA0CF762D035C8AE21872ABA953";
    /// <summary>
    /// The current global hash selects its layout only together with CurrentGlobalSize; the
    /// customer hash never selects a fixed layout, so that build always goes through discovery.
    /// </summary>
    const string CurrentGlobalHash = "699F42CD268DAD447DC560162358D0C5EA1A4C27A36BE3F66AC5557047DDAFD8", CustomerHash = "AFEE3C7731CD743CFC53BC5B2426D16C9A0067467CAE66DEA618A57F7C9065FA";
    /// <summary>
    /// Access rights passed to OpenProcess: VmRead for ReadProcessMemory, and the query rights for
    /// the exit-code check and, on discovery builds, VirtualQueryEx.
    /// </summary>
    const uint VmRead = 0x10, QueryLimited = 0x1000, QueryInformation = 0x0400;
    const uint CurrentGlobalSize = 427_352_064;
    /// <summary>
    /// Values tested against VirtualQueryEx results: a region counts only if committed, not
    /// guard-paged, and sharing at least one bit with the readable protection mask.
    /// </summary>
    const uint MemCommit = 0x1000, PageGuard = 0x100, PageReadable = 0xEE;
    /// <summary>A trusted cached layout is dropped after this long of continuous proof failures and must be proven strictly again.</summary>
    const long TrustedFailWindowMs = 120_000;
    uint _moduleSize;
    /// <summary>
    /// _customer marks a build needing discovery; _layoutFound means a candidate is in use;
    /// _layoutVerified means a proof passed since the last reset; _trusted gives the proof its
    /// lenient path; _followingCamera is set by ReadSample and makes TryRead withhold the network
    /// fix from the proof.
    /// </summary>
    bool _customer, _layoutFound, _layoutVerified, _trusted, _followingCamera;
    /// <summary>
    /// Stopwatch milliseconds of the first failure in the current unbroken run of trusted failures;
    /// null while proofs pass.
    /// </summary>
    long? _trustedFailSince;
    CubeNativeDiscovery? _discovery;
    /// <summary>
    /// Stopwatch milliseconds of the earliest next discovery start, and of the last progress log,
    /// which limits progress logging to once every 5 s.
    /// </summary>
    long _nextDiscoveryMs, _discoveryLogMs;
    /// <summary>
    /// _read carries VmRead access and _query the query rights; both are null while detached.
    /// </summary>
    SafeProcessHandle? _read, _query;
    /// <summary>
    /// _testRead replaces ReadProcessMemory in the offline self-test; while _discoveryRead is set,
    /// every Read goes through that bounded probe reader instead.
    /// </summary>
    CubeNativeLayout.MemoryRead? _testRead, _discoveryRead;
    ulong _base;
    readonly int _wantPid;
    /// <summary>
    /// Attach reports Unsupported with _rejectedReason for a process id equal to _rejectedPid.
    /// </summary>
    int _pid, _rejectedPid;
    /// <summary>
    /// Stopwatch ticks before which Attach returns false at once; each attempt pushes it one second
    /// ahead.
    /// </summary>
    long _nextAttach;
    string? _rejectedReason;
    CubeNativeLayout.Layout _layout = CubeNativeLayout.Baseline;
    readonly CubeNativeProof _proof = new();
    readonly CubeNativeProbeGate _probeGate = new();
    readonly CubeNativeCandidateRecovery _candidateRecovery = new();
    /// <summary>
    /// Arrival time of the last network fix used for a published-layout probe, so each arrival is
    /// probed at most once.
    /// </summary>
    DateTimeOffset _lastPublishedProbeFix;
    /// <summary>
    /// Learnt offset between camera height and feet; it is set to NaN whenever the layout or its
    /// proof restarts, so it is learnt again.
    /// </summary>
    double _cameraToFeet = double.NaN;
    /// <summary>
    /// Discovery sample rejections counted per message, capped by CountRejection and cleared before
    /// each new discovery run.
    /// </summary>
    readonly Dictionary<string, int> _discoveryErrors = [];
    /// <summary>
    /// SHA-256 hex of the attached executable and the key of the on-disk layout cache; it is empty
    /// before the first attach.
    /// </summary>
    string _hash = "";

    /// <summary>Current character identity.</summary>
    internal sealed record Identity(uint OwnId, string Name, int Server);
    /// <summary>
    /// Network-reported position with its arrival time and optional identity; TryRead uses it as
    /// the anchor that proves a layout.
    /// </summary>
    internal sealed record NetworkFix(double X, double Y, double Z, DateTimeOffset At, Identity? Character = null);
    /// <summary>
    /// A fix is fresh when it is 0 to 3 s old by the caller's clock and every coordinate is finite
    /// and under 2,000,000 in magnitude; a future timestamp fails. MatchesFix adds a squared XY
    /// distance of at most 1,000,000, which is 1000 units, and a Z gap of at most 300. For example,
    /// Z 190 against 300 passes, while Z 1000 fails.
    /// </summary>
    internal static bool FreshFix(NetworkFix? fix, DateTimeOffset now) => fix is not null && now >= fix.At && now - fix.At <= TimeSpan.FromSeconds(3)
        && double.IsFinite(fix.X) && double.IsFinite(fix.Y) && double.IsFinite(fix.Z) && double.Abs(fix.X) < 2_000_000d && double.Abs(fix.Y) < 2_000_000d && double.Abs(fix.Z) < 2_000_000d;
    /// <summary>Network position match; XY must lie within 10 m, Z only gets a loose sanity bound.</summary>
    internal static bool MatchesFix(Position at, NetworkFix fix, DateTimeOffset now) => FreshFix(fix, now)
        && Math.Pow(at.X - fix.X, 2) + Math.Pow(at.Y - fix.Y, 2) <= 1_000_000d && double.Abs(at.Z - fix.Z) <= 300;

    /// <summary>
    /// Turns a capsule centre height into the feet height by subtracting scale × half height. Scale
    /// must lie in (0, 100] and half height in (0, 10000], otherwise it throws. Example: centre
    /// 1220, scale 2, half height 110 gives 1220 − 220 = 1000.
    /// </summary>
    internal static double FeetZ(double centreZ, double scaleZ, double halfHeight)
    {
        if (!double.IsFinite(scaleZ) || scaleZ <= 0 || scaleZ > 100 || !double.IsFinite(halfHeight) || halfHeight <= 0 || halfHeight > 10_000)
            throw new InvalidDataException("Character capsule unavailable");
        double feet = centreZ - scaleZ * halfHeight;
        // The feet height must also pass ValidCoordinate, so a finite but huge centre is still
        // rejected.
        if (!ValidCoordinate(feet)) throw new InvalidDataException("Character height unavailable");
        return feet;
    }
    /// <summary>
    /// Maps an angle into [0, 360): −30 gives (−30 + 360) % 360 = 330, and 725 gives 5. NaN stays
    /// NaN.
    /// </summary>
    internal static double Normalize(double angle) => (angle % 360 + 360) % 360;
    /// <summary>
    /// Atan2 of the X difference against the reversed Y difference gives an absolute angle in
    /// degrees, and the reading's heading is subtracted from it. With heading 90 and a target
    /// straight along +X, Atan2 gives 90 and the bearing is 0. A reading without direction yields
    /// NaN.
    /// </summary>
    internal static double Bearing(CubeMinimap.Reading at, double cubeX, double cubeY)
        => Normalize(at.HasDirection ? Math.Atan2(cubeX - at.X, at.Y - cubeY) * 180 / Math.PI - at.Heading : double.NaN);

    /// <summary>
    /// True only for the customer hash with exactly this module size; one byte more already fails.
    /// </summary>
    internal static bool CustomerBuild(string hash, uint size) => hash == CustomerHash && size == 427_401_216;
    /// <summary>
    /// Returns Baseline for the supported hash, CurrentGlobal only for its hash with the exact
    /// size, and null otherwise; null is what marks a build for discovery.
    /// </summary>
    internal static CubeNativeLayout.Layout? GlobalLayout(string hash, uint size) => hash == SupportedHash ? CubeNativeLayout.Baseline
        : hash == CurrentGlobalHash && size == CurrentGlobalSize ? CubeNativeLayout.CurrentGlobal
        : null;

    /// <summary>
    /// Only records the wanted process id; no handle is opened until TryRead calls Attach.
    /// </summary>
    internal CubeNativePosition(int pid) => _wantPid = pid;
    internal static int[] GameProcesses()
    {
        var all = Process.GetProcessesByName("AION2");
        // The ids are copied out before the finally disposes every Process object, so the array
        // holds no handles.
        try { return all.Select(static p => p.Id).ToArray(); } finally { foreach (var p in all) p.Dispose(); }
    }
    /// <summary>
    /// Text of the last failure; TryRead clears it after a successful read.
    /// </summary>
    internal string? Error { get; private set; }
    internal CubeArrowState Status { get; private set; }
    internal int ProcessId => _pid;
    internal static bool SupportedBuild(string hash, uint size) => GlobalLayout(hash, size) is not null || CustomerBuild(hash, size);
    /// <summary>
    /// True for every build without a fixed global layout, including the customer build and unknown
    /// hashes. With the default size 0, the current global hash always needs discovery.
    /// </summary>
    internal static bool NeedsDiscovery(string hash, uint size = 0) => GlobalLayout(hash, size) is null;
    /// <summary>
    /// Failures are clamped to 1..4 and multiplied by 15 seconds: 0 or 1 gives 15, 2 gives 30, 3
    /// gives 45, and 4 or more gives 60.
    /// </summary>
    internal static int ProbeDelaySeconds(int failures) => Math.Min(60, 15 * Math.Max(1, Math.Min(failures, 4)));

    internal const string NotRunning = "Game not running";

    /// <summary>
    /// Returns the position or null and sets Status and Error on every call. The listed I/O, data,
    /// Win32, argument and overflow errors become Unavailable instead of propagating. Discovery
    /// advances one bounded step per call, so callers poll repeatedly.
    /// </summary>
    internal Position? TryRead(NetworkFix? fix = null, Identity? identity = null)
    {
        try
        {
            // A dead or unqueryable process is closed first, so the next line attaches again,
            // subject to the one-second throttle.
            if (_read is not null && (_query is null || !GetExitCodeProcess(_query, out uint code) || code != 259)) CloseProcess(); // 259 = STILL_ACTIVE
            if (_read is null && !Attach()) return null;
            // Fast path: the baseline layout is accepted when it reads exactly the fresh network position of the own character.
            if (_customer && !_layoutFound && TryPublishedLayout(fix, identity)) { _layoutFound = true; _layoutVerified = false; _cameraToFeet = double.NaN; _proof.Reset(); _candidateRecovery.Reset(); _discovery = null; ResourceDiagnostics.Write("arrow PURPLE published layout matched fresh own position; confirming live camera"); }
            // Discovery runs only when the cache, Attach or the fast path above has not already
            // provided a candidate.
            if (_customer && !_layoutFound)
            {
                // Stopwatch ticks converted to milliseconds, the clock used by the gate, the
                // back-off and the logs.
                long now = (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
                // Discovery needs a full identity (non-zero id, non-empty name, positive server),
                // because the proof compares against the own character.
                if (identity is null || identity.OwnId == 0 || identity.Name.Length == 0 || identity.Server <= 0)
                { Status = CubeArrowState.WaitingPosition; Error = "Waiting for current character identity before PURPLE discovery"; return null; }
                if (_discovery is null)
                {
                    // A fresh network position of the same server may start discovery before the back-off ends.
                    bool seedReady = FreshFix(fix, DateTimeOffset.UtcNow) && CubeNativeProof.SameKnownServer(fix!.Character, identity) && _probeGate.TryBegin(fix, now);
                    // Without such a seed, nothing is scanned while the back-off is still running.
                    if (now < _nextDiscoveryMs && !seedReady) { Status = CubeArrowState.UnvalidatedLayout; Error = "PURPLE native discovery pending retry"; return null; }
                    // Rejection counts belong to one run, so they are cleared before each new
                    // discovery object is built.
                    _discoveryErrors.Clear();
                    // The region inventory is taken once per run, and the slice size and time
                    // budget bound the work of each Step call.
                    _discovery = new CubeNativeDiscovery(_base, _moduleSize, ReadableModuleRegions(), 8 * 1024 * 1024, 4096, 35);
                    ResourceDiagnostics.Write($"arrow PURPLE discovery started regions={_discovery.RegionCount} module-size={_moduleSize} slice-bytes=8388608 slice-ms=35");
                }
                // Each candidate is checked with a full ReadSample through the bounded reader that
                // Step supplies. Errors only add to the rejection counts. The finally clears
                // _discoveryRead, so later live reads go straight to ReadRaw.
                var found = _discovery.Step(ReadForProbe, (candidate, bounded) =>
                {
                    _layout = candidate;
                    _discoveryRead = bounded;
                    try { ReadSample(out _, out _, out _); return true; }
                    catch (Exception x) when (x is IOException or InvalidDataException or Win32Exception or ArgumentException or OverflowException) { CountRejection(x.Message); return false; }
                    finally { _discoveryRead = null; }
                });
                // Progress is logged when the run completes, or otherwise at most once every 5 s.
                if (_discovery.Complete || now - _discoveryLogMs >= 5_000)
                {
                    _discoveryLogMs = now;
                    ResourceDiagnostics.Write($"arrow PURPLE discovery reason={_discovery.Reason} registries={_discovery.Registries} header-hits={_discovery.HeaderHits} registry-rejections={_discovery.RegistryRejections} weak-pairs={_discovery.WeakPairs} accepted={_discovery.Accepted} read-failures={_discovery.ReadFailures} scanned-bytes={_discovery.ScannedBytes} step-reads={_discovery.LastStepReads} sample-rejections={string.Join("; ", _discoveryErrors.Select(static x => x.Key + "=" + x.Value))}");
                }
                // An unfinished run reports Confirming; the next TryRead resumes the same
                // _discovery object.
                if (!_discovery.Complete)
                {
                    Status = CubeArrowState.Confirming;
                    Error = "Preparing PURPLE native arrow (" + _discovery.Reason + ")";
                    return null;
                }
                if (found is null)
                {
                    // A completed run with no candidate waits the gate's failure delay in seconds.
                    // Clearing _discovery forces a new region inventory for the next run.
                    int failed = _probeGate.Failed(now);
                    _nextDiscoveryMs = now + failed * 1000L;
                    Status = CubeArrowState.UnvalidatedLayout;
                    Error = "PURPLE player/camera layout not validated (" + _discovery.Reason + ")";
                    _discovery = null;
                    return null;
                }
                // A found candidate still needs a proof pass, so verification, the camera offset
                // and the recovery state restart for it.
                _layout = found.Value;
                _layoutFound = true;
                _layoutVerified = false;
                _cameraToFeet = double.NaN;
                _proof.Reset();
                _candidateRecovery.Reset();
                _discovery = null;
                ResourceDiagnostics.Write($"arrow Asia layout candidate chunks={_layout.Chunks:X} count={_layout.Count:X} context={_layout.Context:X} controller={_layout.Controller:X}");
            }
            // ReadSample follows the current layout and throws on unreadable or implausible
            // fields; those errors land in the catch below.
            var at = ReadSample(out ulong playerPointer, out ulong cameraPointer, out float halfHeight);
            // No proof runs on non-discovery builds. While the camera is being followed, the
            // network fix is withheld from the proof.
            if (_customer && !_proof.Accept(at, _followingCamera ? null : fix, identity, playerPointer, cameraPointer, halfHeight, (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency), DateTimeOffset.UtcNow, _trusted))
            {
                // A proof that lacks a fresh network position means waiting, not a layout problem.
                Status = _proof.Reason == "no-fresh-network-position" ? CubeArrowState.WaitingPosition : CubeArrowState.Confirming;
                Error = "Confirming Asia player position, identity and live camera (" + _proof.Reason + ")";
                // Trusted layouts tolerate failures for the failure window; untrusted candidates
                // are judged by candidate recovery and may be discarded.
                if (_trusted) TrustedFailure(_proof.Reason);
                else RecoverUnconfirmedCandidate(_proof.Reason, fix, identity);
                return null;
            }
            // The cache is written only on the first pass after _layoutVerified was cleared, not
            // on every read.
            if (_customer && !_layoutVerified) SaveCachedLayout(_hash, _layout);
            if (_customer) // a passed proof read certifies the current layout.
            {
                _layoutVerified = true;
                _trusted = true;
                _trustedFailSince = null;
                _candidateRecovery.Reset();
            }
            Error = null;
            Status = CubeArrowState.Ready;
            return at;
        }
        catch (Exception x) when (x is IOException or InvalidDataException or Win32Exception or ArgumentException or OverflowException)
        {
            // Any field error restarts the proof streak on discovery builds.
            if (_customer) _proof.Reset();
            Error = x.Message;
            Status = CubeArrowState.Unavailable;
            // The world-not-loaded reason is not in TrustedFailure's list, so a loading screen
            // never starts the trust timer; every other error counts as field-read-failed.
            if (_trusted) TrustedFailure(x.Message.StartsWith("Game world not loaded", StringComparison.Ordinal) ? "world-not-loaded" : "field-read-failed");
            else RecoverUnconfirmedCandidate("field-read-failed", fix, identity);
            return null;
        }
    }

    /// <summary>Tries the baseline layout with a bounded number of reads against a fresh network position of the own character.</summary>
    bool TryPublishedLayout(NetworkFix? fix, Identity? identity)
    {
        // Needs a fresh fix from the same known server that arrived strictly later than the last
        // probed one; the stamp is taken before reading, so a rejected arrival is not retried.
        if (!FreshFix(fix, DateTimeOffset.UtcNow) || !CubeNativeProof.SameKnownServer(fix!.Character, identity) || fix.At <= _lastPublishedProbeFix) return false;
        _lastPublishedProbeFix = fix.At; // keep one arrival from being repeatedly rejected by every later poll.
        // The current layout is kept so it can be restored if the baseline does not match.
        var rejected = _layout;
        _layout = CubeNativeLayout.Baseline;
        var watch = Stopwatch.StartNew();
        int reads = 0;
        // Caps each probe at 128 reads and 35 ms of wall time. Going past either makes Read throw
        // "Discovery field unavailable", which rejects the probe.
        _discoveryRead = (address, bytes) =>
        {
            if (reads >= 128 || watch.ElapsedMilliseconds >= 35) return false;
            reads++;
            return ReadForProbe(address, bytes);
        };
        // Baseline is accepted only if the sample lies within 1000 units in XY and 300 in Z of the
        // fix.
        try { if (MatchesFix(ReadSample(out _, out _, out _), fix, DateTimeOffset.UtcNow)) return true; ResourceDiagnostics.Write($"arrow PURPLE published layout rejected reason=position-mismatch-or-anchor-expired reads={reads}"); }
        catch (Exception x) when (x is IOException or InvalidDataException or Win32Exception or ArgumentException or OverflowException) { ResourceDiagnostics.Write($"arrow PURPLE published layout rejected reason={x.Message} reads={reads}"); }
        finally { _discoveryRead = null; }
        _layout = rejected;
        return false;
    }

    /// <summary>Drops trust in a cached layout only after the failure window of continuous mismatches or read failures.</summary>
    void TrustedFailure(string reason)
    {
        // Only these reasons count toward the window; any other reason returns without starting or
        // extending it.
        if (!_customer || reason is not ("field-read-failed" or "network-position-mismatch" or "fresh-network-position-mismatch" or "camera-cache-stopped")) return;
        long now = (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
        // The start time is kept across calls, so the window measures continuous failure. Example:
        // failing from 10,000 ms to 130,000 ms spans 120,000 ms and drops trust.
        _trustedFailSince ??= now;
        if (now - _trustedFailSince.Value < TrustedFailWindowMs) return;
        // Dropping trust keeps the layout itself; the next proof must succeed strictly, and the
        // camera offset is relearnt.
        _trusted = false;
        _trustedFailSince = null;
        _layoutVerified = false;
        _cameraToFeet = double.NaN;
        _proof.Reset();
        _candidateRecovery.Reset();
        ResourceDiagnostics.Write($"arrow trusted layout dropped after {TrustedFailWindowMs / 1000}s of {reason}; strict proof again");
    }

    void RecoverUnconfirmedCandidate(string reason, NetworkFix? fix, Identity? identity)
    {
        if (!_customer || !_layoutFound || _layoutVerified) return; // trusted caches have a separate timeout path.
        long now = (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
        // Candidate recovery decides when enough rejections have built up; until it returns true
        // the candidate is kept and retried.
        if (!_candidateRecovery.Reject(reason, now)) return;
        // A usable fix is offered to the probe gate first, so the following Failed call can take
        // it into account.
        if (FreshFix(fix, DateTimeOffset.UtcNow) && CubeNativeProof.SameKnownServer(fix!.Character, identity)) _probeGate.TryBegin(fix, now);
        int wait = _probeGate.Failed(now);
        // Clearing _layoutFound sends TryRead back into discovery once this wait has passed.
        _nextDiscoveryMs = now + wait * 1000L;
        _layoutFound = false;
        _layoutVerified = false;
        _cameraToFeet = double.NaN;
        _discovery = null;
        _proof.Reset();
        _candidateRecovery.Reset();
        Status = CubeArrowState.UnvalidatedLayout;
        Error = "PURPLE unconfirmed candidate rejected; bounded retry pending";
        ResourceDiagnostics.Write($"arrow PURPLE unconfirmed candidate invalidated reason={reason} retry-seconds={wait}");
    }

    /// <summary>
    /// Turns read errors into false, so discovery and bounded probes can skip unreadable addresses
    /// without exceptions.
    /// </summary>
    bool ReadForProbe(ulong address, Span<byte> bytes)
    {
        try { ReadRaw(address, bytes); return true; }
        catch (Exception x) when (x is IOException or InvalidDataException or Win32Exception or ArgumentException or OverflowException) { return false; }
    }
    /// <summary>
    /// Coordinates must be finite and under 2,000,000 in magnitude, the same bound FreshFix applies
    /// to fixes.
    /// </summary>
    static bool ValidCoordinate(double value) => double.IsFinite(value) && double.Abs(value) < 2_000_000;

    bool Attach()
    {
        var now = Stopwatch.GetTimestamp();
        if (now < _nextAttach) return false;
        // Stopwatch.Frequency ticks make one second, so a failed or ongoing attach is retried at
        // most once per second.
        _nextAttach = now + Stopwatch.Frequency;
        var pid = _wantPid;
        // The wanted id must still belong to a process named AION2; otherwise the status is
        // Unavailable without an exception.
        if (!GameProcesses().Contains(pid)) { Status = CubeArrowState.Unavailable; Error = NotRunning; return false; }
        if (pid == _rejectedPid) { Status = CubeArrowState.Unsupported; Error = _rejectedReason!; return false; }
        using SafeFileHandle mods = CreateToolhelp32Snapshot(0x18, (uint)pid); // module and 32-bit module snapshot.
        // Errors thrown from Attach reach TryRead's catch and make the status Unavailable.
        if (mods.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Game module snapshot unavailable");
        // The size field must be set before Module32FirstW reads into the structure.
        var module = new ModuleEntry { Size = (uint)Marshal.SizeOf<ModuleEntry>() };
        var present = Module32FirstW(mods, ref module);
        while (present && !string.Equals(module.Name, "AION2.exe", StringComparison.OrdinalIgnoreCase)) present = Module32NextW(mods, ref module);
        if (!present) throw new InvalidDataException("Game executable module not found");
        // The executable file on disk identifies the client build.
        string hash;
        // The whole file is hashed once per attach; the upper-case hex output is what the build
        // constants are compared with.
        using (var image = File.OpenRead(module.Path)) hash = Convert.ToHexString(SHA256.HashData(image));
        _customer = NeedsDiscovery(hash, module.ModuleSize);
        _hash = hash;
        ResourceDiagnostics.Write($"arrow client sha256={hash} module-size={module.ModuleSize} known={SupportedBuild(hash, module.ModuleSize)} discovery={_customer}");
        var read = OpenProcess(VmRead, false, (uint)pid);
        if (read.IsInvalid) { read.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error(), "Game read access unavailable"); }
        // Discovery builds also ask for full query rights, which the page inventory through
        // VirtualQueryEx uses.
        var query = OpenProcess(_customer ? QueryLimited | QueryInformation : QueryLimited, false, (uint)pid);
        if (query.IsInvalid) { query.Dispose(); query = OpenProcess(QueryLimited, false, (uint)pid); } // fall back to limited query access.
        // Both handles are disposed before throwing, so a failed status open leaves no read handle
        // open.
        if (query.IsInvalid) { var error = Marshal.GetLastWin32Error(); query.Dispose(); read.Dispose(); throw new Win32Exception(error, "Game status access unavailable"); }
        // Handles and per-process state are stored only after both opens succeeded.
        _read = read; _query = query;
        _base = (ulong)module.Base;
        _pid = pid;
        _moduleSize = module.ModuleSize;
        // Discovery builds start from Baseline, which the cache, the fast path or discovery
        // replaces.
        _layout = GlobalLayout(hash, module.ModuleSize) ?? CubeNativeLayout.Baseline;
        _layoutVerified = _layoutFound = !_customer; // known global builds need no discovery.
        _proof.Reset();
        // All per-process discovery, probe and proof state starts over for the new process.
        _probeGate.Reset();
        _candidateRecovery.Reset();
        _discovery = null;
        _nextDiscoveryMs = _discoveryLogMs = 0;
        _lastPublishedProbeFix = default;
        _discoveryErrors.Clear();
        _trusted = false;
        _trustedFailSince = null;
        // A cached layout for this exact hash is trusted at once and skips discovery, but it is
        // still proven against live reads.
        if (_customer && LoadCachedLayout(_hash) is { } cached)
        {
            _layout = cached;
            _layoutFound = true;
            _layoutVerified = false;
            _cameraToFeet = double.NaN;
            _trusted = true;
            ResourceDiagnostics.Write($"arrow cached layout for this client build context={cached.Context:X} controller={cached.Controller:X}; trusted, confirming live camera");
        }
        return true;
    }

    // The discovered layout is remembered per client hash so later runs skip discovery.
    static string LayoutCachePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "arrow-layout.json");
    /// <summary>
    /// One layout with the hash it belongs to, serialized as JSON; the single file holds one build
    /// at a time.
    /// </summary>
    sealed record CachedLayout(string Hash, ulong Chunks, ulong Count, ulong Context, ulong Controller);
    static CubeNativeLayout.Layout? LoadCachedLayout(string hash)
    {
        // Returns null in smoke mode, on read or parse errors, and when the stored hash differs
        // from the current one.
        if (App.Smoke) return null;
        try
        {
            var cached = System.Text.Json.JsonSerializer.Deserialize<CachedLayout>(File.ReadAllText(LayoutCachePath));
            return cached is not null && cached.Hash == hash ? new CubeNativeLayout.Layout(cached.Chunks, cached.Count, cached.Context, cached.Controller) : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
    static void SaveCachedLayout(string hash, CubeNativeLayout.Layout layout)
    {
        // Skipped in smoke mode and when no hash is known; write errors are swallowed so the cache
        // never affects the arrow.
        if (App.Smoke || hash.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutCachePath)!);
            // Overwrites the whole file, replacing any layout stored for another build.
            File.WriteAllText(LayoutCachePath, System.Text.Json.JsonSerializer.Serialize(new CachedLayout(hash, layout.Chunks, layout.Count, layout.Context, layout.Controller)));
            ResourceDiagnostics.Write("arrow layout remembered for this client build");
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Readable committed ranges of the module image, bounded in query count and time; the whole module is used when the inventory is unavailable or incomplete.</summary>
    IReadOnlyList<CubeNativeDiscovery.Region> ReadableModuleRegions()
    {
        var found = new List<CubeNativeDiscovery.Region>();
        // Walks the module range from its base, one VirtualQueryEx region at a time.
        ulong address = _base, end = _base + _moduleSize;
        var watch = Stopwatch.StartNew();
        // Stops after 8192 queries or 100 ms; stopping early leaves address below end and triggers
        // the fallback below.
        for (int queries = 0; address < end && queries < 8192 && watch.ElapsedMilliseconds < 100; queries++)
        {
            // A failed query, a zero-size region or a wrapping end address abandons the inventory
            // and returns the whole module as one region at offset 0.
            if (VirtualQueryEx(_query!, (nint)address, out var info, (nuint)Marshal.SizeOf<MemoryInformation>()) == 0 || info.RegionSize == 0 || info.BaseAddress > ulong.MaxValue - info.RegionSize)
            { ResourceDiagnostics.Write("arrow PURPLE page query unavailable; using bounded module/page fallback"); return [new(0, _moduleSize)]; }
            ulong next = info.BaseAddress + info.RegionSize;
            // A region that does not advance ends the loop, and the completeness check below then
            // falls back.
            if (next <= address) break;
            // Regions are clipped to the module and stored as offsets from the base. Example: base
            // 0x140000000 and a region at 0x13FFF0000 of 0x20000 bytes give first 0x140000000 and
            // last 0x140010000, stored as (0, 0x10000).
            ulong first = Math.Max(_base, info.BaseAddress), last = Math.Min(end, next);
            if (last > first && info.State == MemCommit && (info.Protect & PageGuard) == 0 && (info.Protect & PageReadable) != 0) found.Add(new(first - _base, last - first));
            address = next;
        }
        if (address < end) // an incomplete inventory never replaces discovery with a partial region set.
        {
            ResourceDiagnostics.Write("arrow PURPLE page query incomplete; using bounded module/page fallback");
            return [new(0, _moduleSize)];
        }
        return found;
    }

    /// <summary>
    /// Resolves an 8-byte reference (32-bit index, 32-bit serial) through the chunked object table
    /// to an object pointer. It throws on an empty table, an out-of-range index, a non-positive
    /// serial, a stale slot, or a reference that changed during the read.
    /// </summary>
    ulong Weak(ulong address) // the serial check rejects stale or reused weak references.
    {
        Span<byte> reference = stackalloc byte[8];
        Read(address, reference);
        int index = BitConverter.ToInt32(reference[..4]), serial = BitConverter.ToInt32(reference[4..]);
        Span<byte> countBytes = stackalloc byte[4];
        // The object count is read from the module at the layout's Count offset.
        Read(_base + _layout.Count, countBytes);
        int count = BitConverter.ToInt32(countBytes);
        // Labels the diagnostics by whether the reference came from the context, the controller or
        // an actor.
        string where() => (address == _base + _layout.Context ? "context" : address == _base + _layout.Controller ? "controller" : "actor") + $" index={index} serial={serial} count={count}";
        // The "Game world not loaded" prefix is what TryRead maps to world-not-loaded.
        if (count == 0) throw new InvalidDataException("Game world not loaded (objects=0)");
        if (index < 0 || index >= count || count > 10_000_000 || serial <= 0) throw new InvalidDataException("Player reference unavailable (" + where() + ")");
        // The index splits into a row, index >> 16, and a slot, index & 0xFFFF. For example, 70000
        // gives row 1 and slot 4464, read at the row pointer plus 4464 × 24.
        ulong chunk = Pointer(Pointer(_base + _layout.Chunks) + (ulong)(index >> 16) * 8);
        Span<byte> chunkSlot = stackalloc byte[24];
        Read(chunk + (ulong)(index & 0xFFFF) * 24, chunkSlot);
        ulong value = BitConverter.ToUInt64(chunkSlot[..8]);
        // Each 24-byte slot holds the object pointer at 0, the flags at 8 and the stored serial at
        // 16.
        uint flags = BitConverter.ToUInt32(chunkSlot.Slice(8, 4));
        int stored = BitConverter.ToInt32(chunkSlot.Slice(16, 4));
        if (!ValidObject(serial, stored, flags, value)) throw new InvalidDataException($"Stale player reference ({where()} stored={stored} flags={flags:X8} pointer={value:X})");
        Read(address, reference);
        // Reading the reference again detects it being rewritten while the table was walked.
        if (BitConverter.ToInt32(reference[..4]) != index || BitConverter.ToInt32(reference[4..]) != serial) throw new InvalidDataException("Player reference changed during read");
        return value;
    }
    /// <summary>
    /// The slot must hold the same positive serial as the reference, none of the 0x30200000 flag
    /// bits, and a pointer in range. The self-test rejects bits 21, 28 and 29 one at a time.
    /// </summary>
    static bool ValidObject(int expected, int stored, uint flags, ulong pointer) => expected > 0 && stored == expected && (flags & 0x30200000) == 0 && ValidPointer(pointer);
    /// <summary>
    /// Accepts addresses from 0x10000 up to, but not including, 0x0000800000000000; null and low
    /// addresses fail.
    /// </summary>
    static bool ValidPointer(ulong pointer) => pointer >= 0x10000 && pointer < 0x0000800000000000;
    /// <summary>
    /// Reads an 8-byte pointer and throws unless it passes ValidPointer.
    /// </summary>
    ulong Pointer(ulong address) { Span<byte> slot = stackalloc byte[8]; Read(address, slot); ulong value = BitConverter.ToUInt64(slot); return ValidPointer(value) ? value : throw new InvalidDataException("Player pointer unavailable"); }
    void Read(ulong address, Span<byte> bytes)
    {
        // While a bounded reader is installed, every read goes through it and a refusal becomes an
        // InvalidDataException.
        if (_discoveryRead is { } discovery) { if (!discovery(address, bytes)) throw new InvalidDataException("Discovery field unavailable"); return; }
        ReadRaw(address, bytes);
    }
    void ReadRaw(ulong address, Span<byte> bytes)
    {
        // The offline reader applies the same pointer check as live reads.
        if (_testRead is not null) { if (!ValidPointer(address) || !_testRead(address, bytes)) throw new InvalidDataException("Offline sample unavailable"); return; }
        if (!ValidPointer(address) || _read is null) throw new InvalidDataException("Game address unavailable");
        // A short read counts as a failure, and the Win32 error code is put into the message.
        unsafe { fixed (byte* destination = bytes) { if (!ReadProcessMemory(_read, (nint)address, destination, (nuint)bytes.Length, out var actual) || actual != (nuint)bytes.Length) throw new InvalidDataException("Game sample unavailable (" + Marshal.GetLastWin32Error() + ")"); } }
    }

    void CloseProcess()
    {
        // Releases both handles and clears every per-process value; _layout is left alone, since
        // Attach always picks it again.
        _read?.Dispose();
        _query?.Dispose();
        _read = _query = null;
        _pid = 0; _base = 0; _moduleSize = 0;
        // Clearing _layoutFound makes the next attach choose between the cache, the fast path and
        // discovery again.
        _layoutFound = false;
        _cameraToFeet = double.NaN;
        _proof.Reset();
        _discovery = null;
        _discoveryErrors.Clear();
        _nextDiscoveryMs = _discoveryLogMs = 0;
        _lastPublishedProbeFix = default;
        _probeGate.Reset();
        _candidateRecovery.Reset();
        _layoutVerified = false;
        // _trusted survives a game restart; TrustedFailure drops it after the failure window.
    }

    /// <summary>Counts discovery sample rejections per message, folding new messages into one bucket beyond eight.</summary>
    void CountRejection(string reason)
    {
        // Example: with eight messages already counted, a ninth new message goes into the
        // other-field-rejections bucket, which then counts as a key itself.
        if (!_discoveryErrors.ContainsKey(reason) && _discoveryErrors.Count >= 8) reason = "other-field-rejections";
        _discoveryErrors[reason] = _discoveryErrors.GetValueOrDefault(reason) + 1;
    }

    /// <summary>
    /// Only releases handles and resets process state; a later TryRead can attach again.
    /// </summary>
    public void Dispose() => CloseProcess();

    /// <summary>
    /// Builds a fake address space and checks that ReadSample follows the baseline chain, that each
    /// corrupted field gives its named error, and the rules for following the camera.
    /// </summary>
    static void FieldProofSelfTest() // offline only: a fake bounded reader is never used by the live process.
    {
        var regions = new Dictionary<ulong, byte[]>();
        CubeNativePosition? sample = null;
        // Stores a block at an address; writing the same address again replaces it.
        void put(ulong address, byte[] bytes) => regions[address] = bytes;
        // Succeeds only when one stored block fully contains the requested range, so a partial
        // overlap fails like an unreadable page.
        bool read(ulong address, Span<byte> target)
        {
            foreach (var (regionAddress, bytes) in regions)
            {
                if (address >= regionAddress && address + (ulong)target.Length <= regionAddress + (ulong)bytes.Length)
                { bytes.AsSpan((int)(address - regionAddress), target.Length).CopyTo(target); return true; }
            }
            return false;
        }
        // Passes only when ReadSample throws an InvalidDataException whose message contains the
        // text; a success or any other message fails the test.
        void expect(string part)
        {
            try { sample!.ReadSample(out _, out _, out _); }
            catch (InvalidDataException x) when (x.Message.Contains(part, StringComparison.Ordinal)) { return; }
            throw new Exception("Invalid field proof accepted: " + part);
        }
        // Every fake reference carries serial 7, the same serial written into each chunk slot at
        // offset 16.
        static byte[] weak(int index) { var bytes = new byte[8]; BitConverter.GetBytes(index).CopyTo(bytes, 0); BitConverter.GetBytes(7).CopyTo(bytes, 4); return bytes; }
        const ulong module = 0x1_4000_0000, chunkTable = 0x20_0000_0000, chunkRow = 0x20_0001_0000;
        const ulong context = 0x30_0000_0000, pawn = 0x30_0003_0000, controller = 0x30_0006_0000, camera = 0x30_0007_0000;
        const ulong contextLink = 0x30_0001_0000, pawnLink = 0x30_0002_0000, root = 0x30_0004_0000, capsule = 0x30_0005_0000;
        // A count of 2000 makes indices 1 to 3 valid, and all of them fall into chunk row 0
        // because they are below 65536.
        put(module + CubeNativeLayout.Baseline.Context, weak(1)); put(module + CubeNativeLayout.Baseline.Controller, weak(3)); put(module + CubeNativeLayout.Baseline.Count, BitConverter.GetBytes(2000));
        put(module + CubeNativeLayout.Baseline.Chunks, BitConverter.GetBytes(chunkTable)); put(chunkTable, BitConverter.GetBytes(chunkRow));
        foreach (var (index, pointer) in new[] { (1, context), (2, pawn), (3, controller) })
        {
            // Each slot gets its object pointer at offset 0 and serial 7 at offset 16, which is
            // what Weak checks.
            byte[] row = new byte[24]; BitConverter.GetBytes(pointer).CopyTo(row, 0); BitConverter.GetBytes(7).CopyTo(row, 16); put(chunkRow + (ulong)index * 24, row);
        }
        put(context + 0x430, BitConverter.GetBytes(contextLink));
        put(contextLink + 0x38, BitConverter.GetBytes(pawnLink));
        put(pawnLink + 0x48, weak(2));
        put(pawn + 0x1C0, BitConverter.GetBytes(root));
        // The expected Z of 300 is the stored 410 less the 110 written to the capsule below.
        var transform = new byte[56]; BitConverter.GetBytes(1.0).CopyTo(transform, 24); BitConverter.GetBytes(100.0).CopyTo(transform, 32); BitConverter.GetBytes(200.0).CopyTo(transform, 40); BitConverter.GetBytes(410.0).CopyTo(transform, 48);
        put(root + 0x270, transform);
        put(pawn + 0x3D0, BitConverter.GetBytes(capsule));
        put(capsule + 0x2C0, BitConverter.GetBytes(1.0));
        put(capsule + 0x5D8, BitConverter.GetBytes(110f));
        put(controller + 0xA48, new byte[1]);
        put(controller + 0x3F8, BitConverter.GetBytes(camera));
        put(camera + 0x1A70, BitConverter.GetBytes(10f));
        var rotation = new byte[24]; BitConverter.GetBytes(45.0).CopyTo(rotation, 8); put(camera + 0x1A98, rotation);
        var actorLink = new byte[768]; BitConverter.GetBytes(pawn).CopyTo(actorLink, 32); put(controller + 0x200, actorLink);
        var cameraLocation = new byte[24]; BitConverter.GetBytes(100.0).CopyTo(cameraLocation, 0); BitConverter.GetBytes(200.0).CopyTo(cameraLocation, 8); BitConverter.GetBytes(410.0).CopyTo(cameraLocation, 16);
        put(camera + 0x1A80, cameraLocation);
        // The initializer sets private fields directly: _base points at the fake module and
        // _testRead routes ReadRaw to the fake memory.
        sample = new CubeNativePosition(0) { _base = module, _customer = true, _testRead = read };
        try
        {
            // The halfHeight out value is expected to be 10, the float written at the camera's
            // 0x1A70 slot.
            if (sample.ReadSample(out var playerPointer, out var cameraPointer, out float halfHeight) != new Position(100.0, 200.0, 300.0, 45.0)
                || playerPointer != pawn || cameraPointer != camera || halfHeight != 10) throw new Exception("Offline native field proof read incorrect player/camera/capsule fields");
            var identity = new Identity(71, "Tester", 1510);
            var lagged = new NetworkFix(100, 200, 300, DateTimeOffset.UtcNow, identity);
            // The first probe for a new arrival must match; repeating the same arrival must be
            // refused.
            if (!sample.TryPublishedLayout(lagged, identity) || sample._layout != CubeNativeLayout.Baseline || sample.TryPublishedLayout(lagged, identity)) throw new Exception("Published PURPLE chain was not matched or repeated the same arrival probe");
            // Resetting the stamp lets the following probes reach the other checks.
            sample._lastPublishedProbeFix = default;
            // Each must fail: 19,900 units off in X, 4 s old, and server 0.
            if (sample.TryPublishedLayout(lagged with { X = 20000, At = DateTimeOffset.UtcNow }, identity) || sample.TryPublishedLayout(lagged with { At = DateTimeOffset.UtcNow.AddSeconds(-4) }, identity) || sample.TryPublishedLayout(lagged with { At = DateTimeOffset.UtcNow }, identity with { Server = 0 }))
                throw new Exception("Published PURPLE chain accepted another position, stale arrival or unknown server");
            // Each corruption is undone right after its check, so every check starts from a valid
            // chain.
            put(controller + 0xA48, [1]); expect("Alternate camera");
            put(controller + 0xA48, new byte[1]);
            BitConverter.GetBytes(2.0).CopyTo(transform, 24); expect("Player transform");
            BitConverter.GetBytes(1.0).CopyTo(transform, 24);
            BitConverter.GetBytes(double.NaN).CopyTo(rotation, 8); expect("Camera rotation");
            BitConverter.GetBytes(45.0).CopyTo(rotation, 8);
            actorLink.AsSpan().Clear(); expect("not linked");
            BitConverter.GetBytes(pawn).CopyTo(actorLink, 32);
            BitConverter.GetBytes(20000.0).CopyTo(cameraLocation, 0); expect("not near");
            sample._layoutVerified = true;
            BitConverter.GetBytes(100.0).CopyTo(cameraLocation, 0);
            sample.ReadSample(out _, out _, out _);
            BitConverter.GetBytes(20000.0).CopyTo(cameraLocation, 0);
            // With a verified discovery layout, a camera at X 20000, far from the player at 100,
            // is followed and its X is reported.
            if (sample.ReadSample(out _, out _, out _) != new Position(20000, 200, 300, 45) || !sample._followingCamera) throw new Exception("Verified PURPLE layout did not follow the far live camera");
            BitConverter.GetBytes(2100.0).CopyTo(cameraLocation, 0);
            // A camera at 2100 is not followed, and the offset stays at −110, the feet at 300 less
            // the camera at 410.
            if (sample.ReadSample(out _, out _, out _) != new Position(100, 200, 300, 45) || sample._followingCamera || sample._cameraToFeet != -110) throw new Exception("Verified PURPLE layout followed or re-learnt height from a mid-range camera");
            sample._layoutVerified = false;
            BitConverter.GetBytes(100.0).CopyTo(cameraLocation, 0);
            // A zero in the camera cache slot is rejected while the layout is unverified.
            put(camera + 0x1A70, BitConverter.GetBytes(0f)); expect("Camera cache");
            sample._customer = false;
            // The remaining checks run on the non-discovery path with the current global hash.
            sample._hash = CurrentGlobalHash;
            put(camera + 0x1A70, BitConverter.GetBytes(10f));
            if (sample.ReadSample(out _, out _, out _) != new Position(100, 200, 300, 45)) throw new Exception("Verified global field proof failed");
            actorLink.AsSpan().Clear(); expect("not linked");
            BitConverter.GetBytes(pawn).CopyTo(actorLink, 32);
            sample._layoutVerified = true;
            // Without discovery, a far camera still fails as "not near" even when verified;
            // following the camera applies only to discovery builds.
            BitConverter.GetBytes(20000.0).CopyTo(cameraLocation, 0); expect("not near");
            BitConverter.GetBytes(100.0).CopyTo(cameraLocation, 0);
            sample._layoutVerified = false;
            Console.WriteLine("Native field proof PASSED with offline fake reader: capsule feet, alternate camera, quaternion, yaw, actor link, camera proximity and cache timestamp");
        }
        finally { sample?.Dispose(); }
    }

    /// <summary>Offline deterministic vector checks; never used by the live process.</summary>
    internal static void SelfTest()
    {
        // Places the character at a fixed point with a given yaw and checks the bearing to an
        // offset target within 1e-7 degrees, modulo 360, and its distance as the planar length
        // divided by 100.
        static void Check(double yaw, double x, double y, double expected)
        {
            var at = new Position(12000, -34000, 0, yaw);
            var cube = at.Towards(12000 + x, -34000 + y);
            double direction = Bearing(cube, CubeMinimap.Z3(12000 + x), CubeMinimap.Z3(-34000 + y));
            if (Math.Abs(Math.IEEERemainder(direction - expected, 360)) > 1e-7) throw new Exception($"Camera-relative bearing: {yaw}/{x}/{y}: {direction} != {expected}");
            if (Math.Abs(cube.Metres - Math.Sqrt(x * x + y * y) / 100) > 1e-9) throw new Exception("Cube distance failed");
        }
        // The component self-tests run first; any of them throws on failure.
        CubeNativeLayout.SelfTest();
        CubeNativeProof.SelfTest();
        CubeNativeCandidateRecovery.SelfTest();
        CubeNetworkPosition.SelfTest();
        CubeNativeProbeGate.SelfTest();
        FieldProofSelfTest();
        // A lower-case hash fails because comparisons are ordinal, and a size one byte off fails
        // for both size-bound builds.
        if (!CustomerBuild(CustomerHash, 427_401_216) || CustomerBuild(CustomerHash, 427_401_217) || SupportedBuild("unknown", 427_401_216)
            || SupportedBuild(CustomerHash.ToLowerInvariant(), 427_401_216) || !SupportedBuild(SupportedHash, 0) || NeedsDiscovery(SupportedHash) || !NeedsDiscovery(CustomerHash)
            || !NeedsDiscovery(CurrentGlobalHash) || NeedsDiscovery(CurrentGlobalHash, CurrentGlobalSize) || !NeedsDiscovery(CurrentGlobalHash, CurrentGlobalSize + 1)
            || !NeedsDiscovery(CurrentGlobalHash.ToLowerInvariant(), CurrentGlobalSize) || GlobalLayout(CurrentGlobalHash, CurrentGlobalSize) != CubeNativeLayout.CurrentGlobal || !SupportedBuild(CurrentGlobalHash, CurrentGlobalSize) || SupportedBuild(CurrentGlobalHash, CurrentGlobalSize + 1)
            || ProbeDelaySeconds(1) != 15 || ProbeDelaySeconds(2) != 30 || ProbeDelaySeconds(100) != 60)
            throw new Exception("Build identity or bounded discovery backoff guard failed");
        var fix = new NetworkFix(100, 200, 300, DateTimeOffset.UtcNow);
        // Z 190 against 300 matches, while a 19,900-unit X offset, Z 1000, a 4 s old fix and a
        // future fix must all fail.
        if (!MatchesFix(new Position(100, 200, 190, 0), fix, fix.At) || MatchesFix(new Position(20000, 200, 300, 0), fix, fix.At) || MatchesFix(new Position(100, 200, 1000, 0), fix, fix.At)
            || MatchesFix(new Position(100, 200, 300, 0), fix, fix.At.AddSeconds(4)) || MatchesFix(new Position(100, 200, 300, 0), fix, fix.At.AddSeconds(-1)) || MatchesFix(new Position(double.NaN, 200, 300, 0), fix, fix.At))
            throw new Exception("Unrelated, stale or invalid native position matched a network fix");
        // Yaw 0 gives heading 90, so +X maps to 0°, +Y to 90°, −X to 180° and −Y to 270°.
        Check(0, 1000, 0, 0);
        Check(0, 0, 1000, 90);
        Check(0, -1000, 0, 180);
        Check(0, 0, -1000, 270);
        Check(90, 0, 1000, 0);
        Check(90, -1000, 0, 90);
        Check(-90, 0, -1000, 0);
        // Yaw 179 toward −X expects 1°, and yaw −179 expects 359°, checking the wrap through
        // Normalize.
        Check(179, -1000, 0, 1);
        Check(-179, -1000, 0, 359);
        Check(45, 1000, 1000, 0);
        Check(0, 1, 0, 0);
        // A planar 300 by 400 offset and a height of 1200 give √(250,000 + 1,440,000) = 1300
        // units, which is 13 m with 12 m of height; a target 1200 units straight down gives 12 m
        // and −12.
        var elevated = new Position(0, 0, 1000, 0).Towards(300, 400, 2200);
        var buried = new Position(0, 0, 1000, 0).Towards(0, 0, -200);
        if (Math.Abs(elevated.Metres - 13) > 1e-9 || elevated.HeightMetres != 12 || buried.Metres != 12 || buried.HeightMetres != -12
            || FeetZ(1110, 1, 110) != 1000 || FeetZ(1220, 2, 110) != 1000 || new Position(0, 0, 1000, 0).Towards(0, 0, 2200).Metres < 5)
            throw new Exception("3D distance, signed height or capsule correction failed");
        // A matching serial, clear flags and a pointer of 0x10000 pass; a wrong serial, any masked
        // flag bit or a null pointer fail.
        if (!ValidObject(7, 7, 0, 0x10000) || ValidObject(7, 8, 0, 0x10000) || ValidObject(7, 7, 1 << 21, 0x10000)
            || ValidObject(7, 7, 1 << 28, 0x10000) || ValidObject(7, 7, 1 << 29, 0x10000) || ValidObject(7, 7, 0, 0)
            || ValidCoordinate(double.NaN) || ValidCoordinate(double.PositiveInfinity))
            throw new Exception("Stale object or invalid position accepted");
        Console.WriteLine("Native cube arrow PASSED: camera axes, angle wrap, exact distance, stale reference rejection");
    }

    /// <summary>
    /// Builds the same 8-byte reference as the field test's local helper: the index followed by
    /// serial 7.
    /// </summary>
    internal static byte[] WeakValue(int index) { var bytes = new byte[8]; BitConverter.GetBytes(index).CopyTo(bytes, 0); BitConverter.GetBytes(7).CopyTo(bytes, 4); return bytes; }

    /// <summary>
    /// X, Y and Z in game units, and the camera yaw in degrees.
    /// </summary>
    internal readonly record struct Position(double X, double Y, double Z, double CameraYaw)
    {
        /// <summary>Direction and distance in cube space; the heading follows the camera yaw.</summary>
        internal CubeMinimap.Reading Towards(double cubeX, double cubeY, double? cubeZ = null)
        {
            // Screen coordinates come from CubeMinimap.Z3, while distances below use the raw game
            // units.
            double x = CubeMinimap.Z3(X), y = CubeMinimap.Z3(Y);
            // Adding 90 puts yaw 0 at heading 90, the frame in which Bearing reports a target
            // along +X as 0.
            double heading = CubeNativePosition.Normalize(CameraYaw + 90);
            double discrete = 1;
            var planar = Math.Pow(cubeX - X, 2) + Math.Pow(cubeY - Y, 2);
            var height = cubeZ is { } z ? Math.Pow(z - Z, 2) : 0;
            // Distance in game units divided by 100 gives metres, including height only when a
            // target Z is passed.
            double metres = Math.Sqrt(planar + height) / 100.0;
            // The signed height difference in metres, or null when no target Z was given.
            double? vertical = cubeZ is { } z2 ? (z2 - Z) / 100.0 : null;
            return new(x, y, heading, discrete, metres, vertical, true);
        }
    }

    /// <summary>
    /// The exit code 259 means the process is still running; TryRead closes on any other code or on
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    /// <summary>
    /// A return of 0 means the query failed, which makes ReadableModuleRegions fall back to the
    /// whole module.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nuint VirtualQueryEx(SafeProcessHandle handle, nint address, out MemoryInformation information, nuint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern unsafe bool ReadProcessMemory(SafeProcessHandle handle, nint address, byte* buffer, nuint size, out nuint read);
    /// <summary>
    /// The handle is checked with IsInvalid and disposed by the using in Attach.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Module32FirstW(SafeFileHandle snapshot, ref ModuleEntry module);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool Module32NextW(SafeFileHandle snapshot, ref ModuleEntry module);
    /// <summary>
    /// Fields in native order with fixed-size Unicode strings; Size must hold the marshalled size
    /// of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ModuleEntry { public uint Size, ModuleId, ProcessId, GlobalUsage, ProcessUsage; public nint Base; public uint ModuleSize; public nint Module; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Path; }
    /// <summary>
    /// Sequential layout pads four bytes after AllocationProtect, so RegionSize starts on an 8-byte
    /// boundary.
    /// </summary>
    struct MemoryInformation
    {
        public ulong BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public ulong RegionSize;
        public uint State, Protect, Type;
    }
}
