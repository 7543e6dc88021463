namespace AionDropTracker.Services;

/// <summary>What a navigation read is for: the character, the network fix it may lean on and the
/// entitlement epoch it was asked under.</summary>
internal sealed record NavigationRequest(CubeNativePosition.Identity Identity, CubeNativePosition.NetworkFix? Fix, long Epoch);

/// <summary>One read of the player's position from the game process, with its state.</summary>
internal sealed record NavigationSample(CubeNativePosition.Identity Identity, CubeNativePosition.Position? Position,
    CubeNativePosition.NetworkFix? Fix, CubeArrowState Status, string? Error, int ProcessId);

/// <summary>
/// Shares one native position reader between the cube arrow, the gathering radar and the map.
/// Reads run off the UI thread one at a time; a read asked for the same request within the
/// minimum interval gets the last sample back. Release frees the reader (and its process
/// handles) until the next read; Dispose ends it for good.
/// </summary>
internal sealed class NativeNavigationSampler : IDisposable
{
    readonly Func<INativeNavigationSource> _open;
    readonly TimeSpan _interval;
    readonly Func<DateTime> _clock;
    readonly SemaphoreSlim _gate = new(1, 1);
    INativeNavigationSource? _source;
    NavigationSample? _last;
    NavigationRequest? _lastFor;
    (double?, double?) _lastNear;
    DateTime _lastAt;
    bool _disposed;

    /// <param name="open">Creates the reader (default: one reader per game process).</param>
    /// <param name="interval">Reads closer than this reuse the last sample (default 30 ms).</param>
    /// <param name="clock">UTC clock (default DateTime.UtcNow).</param>
    public NativeNavigationSampler(Func<INativeNavigationSource>? open, TimeSpan? interval, Func<DateTime>? clock)
    {
        _open = open ?? (() => new ClientsSource());
        _interval = interval ?? TimeSpan.FromMilliseconds(30);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public async Task<NavigationSample> ReadAsync(NavigationRequest request, double? nearX, double? nearY)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return Rejected(request, "Navigation closed");
            var now = _clock();
            if (_last is not null && _lastFor is not null && Same(_lastFor, request) && _lastNear == (nearX, nearY)
                && now - _lastAt < _interval)
                return _last;
            var source = _source ??= _open();
            var position = await Task.Run(() => source.TryRead(nearX, nearY, request.Fix, request.Identity)).ConfigureAwait(false);
            _last = new NavigationSample(request.Identity, position, request.Fix, source.Status, source.Error, source.ProcessId);
            _lastFor = request;
            _lastNear = (nearX, nearY);
            _lastAt = now;
            return _last;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Frees the reader; the next read opens a new one.</summary>
    public void Release()
    {
        _gate.Wait();
        try { Close(); }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        _gate.Wait();
        try { _disposed = true; Close(); }
        finally { _gate.Release(); }
    }

    void Close()
    {
        _source?.Dispose();
        _source = null;
        _last = null;
        _lastFor = null;
    }

    /// <summary>A sample that carries no position, only why.</summary>
    public static NavigationSample Rejected(NavigationRequest request, string why) =>
        new(request.Identity, null, request.Fix, CubeArrowState.Unavailable, why, 0);

    /// <summary>Same character, same network fix and same entitlement epoch.</summary>
    public static bool Same(NavigationRequest a, NavigationRequest b) =>
        a.Identity == b.Identity && Equals(a.Fix, b.Fix) && a.Epoch == b.Epoch;

    /// <summary>The default reader: one native reader per running game process.</summary>
    sealed class ClientsSource : INativeNavigationSource
    {
        readonly CubeNativeClients _clients = new();
        public int ProcessId => _clients.ProcessId;
        public CubeArrowState Status => _clients.Status;
        public string? Error => _clients.Error;
        public CubeNativePosition.Position? TryRead(double? nearX, double? nearY,
            CubeNativePosition.NetworkFix? fix, CubeNativePosition.Identity? identity) =>
            _clients.TryRead(nearX, nearY, fix, identity);
        public void Dispose() => _clients.Dispose();
    }
}
