/*
 * Keeps a position reader for each running AION2 process and chooses which reader's result to
 * report. CubeNativeClients refreshes the process list at most once a second, disposes readers of
 * exited PIDs and adds readers for new ones. It then reads them all and keeps the one nearest a
 * hint point, or else the previous choice. CubeNativeProbeGate throttles discovery probes: a probe
 * runs on a new identity, on a clearly separate arrival, or once the failure backoff has expired.
 */
namespace AionDropTracker.Services;

internal sealed class CubeNativeProbeGate
{
    /// <summary>
    /// Last fix seen from a new identity or a newer arrival. Arrival gaps are measured from this
    /// fix, not from the last probe.
    /// </summary>
    private CubeNativePosition.NetworkFix? _observed;
    private long _nextMs;
    private int _failures;
    internal bool TryBegin(CubeNativePosition.NetworkFix fix, long nowMs)
    {
        // True for the first fix and for any change of character or server. A null _observed
        // short-circuits here, so the gap test below never reads it.
        bool identity = _observed == null || !CubeNativeProof.SameKnownServer(_observed.Character, fix.Character);
        bool arrival = _observed == null || fix.At > _observed.At;
        // A newer fix counts as a new arrival only when it is more than 3 s after the last
        // observed one. Fixes 1 s apart never pass, while a fix at 9 s after one at 5 s does.
        bool due = identity || (arrival && fix.At - _observed.At > TimeSpan.FromSeconds(3)) || nowMs >= _nextMs;
        if (identity || arrival) { _observed = fix; }
        return due;
    }
    internal int Failed(long nowMs)
    {
        // The failure count carries across identity changes until Reset. In the self-test the
        // first three failures give delays of 15, 30 and 45 s.
        int delay = CubeNativePosition.ProbeDelaySeconds(++_failures);
        _nextMs = nowMs + delay * 1000L;
        return delay;
    }
    internal void Reset()
    {
        _observed = null;
        _nextMs = 0;
        _failures = 0;
    }
    internal static void SelfTest()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var identity = new CubeNativePosition.Identity(71, "Player", 1510);
        var fix = new CubeNativePosition.NetworkFix(100, 200, 300, now, identity);
        var gate = new CubeNativeProbeGate();
        if (!gate.TryBegin(fix, 0) || gate.Failed(0) != 15 || gate.TryBegin(fix, 1000))
        { throw new Exception("Repeated anchor bypassed discovery backoff"); }
        for (int i = 1; i <= 5; i++)
        {
            if (gate.TryBegin(fix with { X = 20000 * i, At = now.AddSeconds(i) }, i * 1000))
            { throw new Exception("Continuing same-arrival burst caused one-second rescans"); }
        }
        var arrival = fix with { At = now.AddSeconds(9), X = 50000 };
        if (!gate.TryBegin(arrival, 9000) || gate.Failed(9000) != 30 || gate.TryBegin(arrival, 9200)
            || gate.TryBegin(arrival with { At = now.AddSeconds(10) }, 10000))
        { throw new Exception("New arrival did not receive exactly one immediate discovery attempt"); }
        if (!gate.TryBegin(arrival with { At = now.AddSeconds(10), Character = identity with { OwnId = 72 } }, 10000))
        { throw new Exception("Character change was delayed by prior client's backoff"); }
        gate.Failed(10000);
        if (gate.TryBegin(arrival with { At = now.AddSeconds(10), Character = identity with { OwnId = 72 } }, 54999)
            || !gate.TryBegin(arrival with { At = now.AddSeconds(10), Character = identity with { OwnId = 72 } }, 55000))
        { throw new Exception("Scheduled discovery retry did not respect capped backoff"); }
        gate.Reset();
        if (!gate.TryBegin(fix, 0) || gate.Failed(0) != 15)
        { throw new Exception("New process attachment retained old discovery backoff"); }
        Console.WriteLine("Native probe schedule PASSED: new arrival/identity retry, repeated/burst debounce, monotonic delay and reset");
    }
}

/// <summary>Keeps one native reader per AION 2 process. The PID is only a locator.</summary>
internal sealed class CubeNativeClients : IDisposable
{
    private readonly Dictionary<int, CubeNativePosition> _clients = [];
    private int[] _running = [];
    private long _runningAt = NeverListed;
    /// <summary>
    /// PID of the last chosen reader, or 0 when no reader yielded a position.
    /// </summary>
    private int _chosen;
    /// <summary>
    /// Far enough in the past that ListDue is true on the first call.
    /// </summary>
    internal const long NeverListed = -1_000_000;
    internal static bool ListDue(long now, long listedAt) => now - listedAt >= 1000;
    internal string? Error { get; private set; }
    internal int ProcessId => _chosen;
    internal CubeArrowState Status { get; private set; }

    internal CubeNativePosition.Position? TryRead(double? nearX = null, double? nearY = null,
        CubeNativePosition.NetworkFix? fix = null,
        CubeNativePosition.Identity? identity = null)
    {
        long now = Environment.TickCount64;
        if (ListDue(now, _runningAt)) { _running = CubeNativePosition.GameProcesses(); _runningAt = now; }
        // After the removals and additions, every key in _clients is a running PID and every
        // running PID has a reader. This keeps _clients non-empty below whenever _running is.
        foreach (int dead in _clients.Keys.Except(_running).ToArray())
        {
            _clients[dead].Dispose();
            _clients.Remove(dead);
        }
        foreach (int pid in _running) { if (!_clients.ContainsKey(pid)) { _clients[pid] = new CubeNativePosition(pid); } }
        if (_running.Length == 0)
        {
            Status = CubeArrowState.Unavailable;
            Error = "Game not running";
            _chosen = 0;
            return null;
        }
        int best = 0;
        CubeNativePosition.Position? bestPosition = null;
        double bestDistance = double.MaxValue;
        var reads = new List<string>();
        foreach (var (pid, client) in _clients)
        {
            CubeNativePosition.Position? at = client.TryRead(fix, identity);
            if (at == null) { reads.Add($"PID {pid}: {client.Error}"); continue; }
            // Without a hint point, the previous choice scores 0 and the others 1, so selection
            // stays on one process. With a hint, the squared distance picks the nearest. Strict
            // less-than keeps the first of equal scores.
            double distance = nearX == null || nearY == null
                ? pid == _chosen ? 0 : 1
                : Math.Pow(at.Value.X - nearX.Value, 2) + Math.Pow(at.Value.Y - nearY.Value, 2);
            if (distance < bestDistance) { best = pid; bestPosition = at; bestDistance = distance; }
        }
        _chosen = best;
        Error = bestPosition == null
            ? $"{_running.Length} AION2 process(es): {string.Join(" | ", reads)}" : null;
        // When there is no position, report the lowest-ranked reader status, so a reader that is
        // still validating outranks one that is waiting or unsupported.
        Status = bestPosition != null
            ? CubeArrowState.Ready
            : _clients.Values.Select(c => c.Status).OrderBy(s => s switch
            {
                CubeArrowState.UnvalidatedLayout => 0,
                CubeArrowState.Confirming or CubeArrowState.NeedArrival => 1,
                CubeArrowState.IdentityMismatch => 2,
                CubeArrowState.WaitingPosition => 3,
                CubeArrowState.Unsupported => 4,
                _ => 5,
            }).First();
        return bestPosition;
    }

    public void Dispose()
    {
        foreach (var client in _clients.Values) { client.Dispose(); }
        _clients.Clear();
    }
}
