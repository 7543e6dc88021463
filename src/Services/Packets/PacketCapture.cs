using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using PacketDotNet;
using SharpPcap;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// Listens to the game's TCP traffic through Npcap and feeds the streams to <see cref="PacketDecoder"/>.
/// </summary>
public sealed class PacketCapture : IDisposable
{
    /// <summary>
    /// Round trip in ms. The game's own echo measurement is preferred; while it is only estimated,
    /// the TCP acknowledgement estimate of the last 30 s stands in.
    /// </summary>
    public double? PingMs
    {
        get
        {
            // The decoder object doubles as the lock for its state; Feed is always called under
            // it.
            lock (Decoder)
            {
                // _tcpPingAt stays default until the first TCP sample, so before then there is no
                // fallback, and a sample older than 30 s is ignored.
                var fallback = _tcpPingAt != default
                               && (DateTime.UtcNow - _tcpPingAt).TotalSeconds < 30
                    ? _tcpPingMs
                    : null;
                var gamePing = Decoder.PingMs;
                return !Decoder.PingEstimated
                    ? gamePing ?? fallback
                    // An estimated game ping only counts when no TCP measurement is at hand.
                    : fallback ?? gamePing;
            }
        }
    }

    internal LatencyReading GameLatency
    {
        get { return Latency.Current(MonotonicMs(DateTime.UtcNow)); }
    }

    internal static double MonotonicMs(DateTime packetUtc)
    {
        // Moves a capture timestamp onto the Stopwatch timescale: the current Stopwatch time minus
        // the packet's age. A packet captured 30 ms ago, with Stopwatch at 10,000 ms, maps to
        // 9,970 ms, so values from different packets can be subtracted on one scale.
        return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency
               - (DateTime.UtcNow - packetUtc.ToUniversalTime()).TotalMilliseconds;
    }

    /// <summary>
    /// True when <see cref="PingMs"/> only carries the TCP acknowledgement estimate because the
    /// game's own ping is missing or only estimated.
    /// </summary>
    public bool IsTcpFallback
    {
        get
        {
            lock (Decoder)
            {
                // PingMs takes the same lock again. Monitor locks are reentrant, so the nested
                // lock doesn't block.
                return PingMs.HasValue && (!Decoder.PingMs.HasValue || Decoder.PingEstimated);
            }
        }
    }

    public string PingDiagnosticPath => _pingLogPath;

    /// <summary>
    /// True when the last observed game connection belongs to the global client.
    /// </summary>
    public bool IsGlobalClient => _isGlobalClient;

    /// <summary>
    /// True while the game sent data less than 15 s ago.
    /// </summary>
    public bool StreamActive
    {
        get
        {
            lock (_sync)
            {
                // 15 s separates a quiet stream from one that stopped answering.
                return (DateTime.Now - _lastServerAt).TotalSeconds < 15;
            }
        }
    }

    /// <summary>
    /// True when no capture device could be opened at all, so the app cannot see the game's traffic.
    /// </summary>
    public bool NoDevices => _started && !_opened;

    private readonly List<ICaptureDevice> _devices = new();
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _reopenedAt = DateTime.UtcNow;
    private readonly object _sync = new();
    private readonly GameConnectionMonitor _gameConnections = new();
    private readonly Dictionary<string, (uint Sequence, long Stamp)> _pendingTcp = new();
    private readonly PacketDecoder _diagnosticDecoder = new();
    private readonly Queue<(DateTime At, double Ms)> _tcpSamples = new();
    private string _diagnostic = "";
    private readonly Dictionary<string, DateTime> _diagnosticLastSample = new();
    private Timer? _rescan;
    private int _ticks;
    // Keeps the 1 s timer from running Rescan twice at once.
    private int _rescanning;
    // Set once the devices were reopened under a narrow filter: from then on the capture stays wide.
    private bool _wide;
    // Client connections seen on the game's sockets; a new one is followed when the current stream is not among them.
    private readonly HashSet<string> _gameFlows = new();
    // Recent loopback payloads by length and hash, to drop copies reported on a second loopback connection.
    private readonly Dictionary<(int Length, int Hash), (DateTime At, string Key)> _loopbackPayloads = new();

    // Segments by ports, sequence and content, to decode a segment seen twice within 10 s only once.
    private readonly Dictionary<(ushort From, ushort To, uint Sequence, int Length, int Hash), DateTime> _segments = new();

    /// <summary>
    /// Capture filter applied to the open devices; empty while the capture is unfiltered.
    /// </summary>
    private string _filter = "";
    private readonly SortedSet<int> _applied = new();
    private DateTime? _narrowSince;
    /// <summary>
    /// Returns the new filter text, or null when the filter stays as it is. It mutates applied and
    /// narrowSince, so the caller must pass the same set and variable on every call.
    /// </summary>
    internal static string? NextFilter(
        SortedSet<int> applied, SortedSet<int> want, ref DateTime? narrowSince, DateTime now)
    {
        // With no wanted port the capture stays as it is. The reset also restarts the 10 s wait
        // for a later first narrowing.
        if (want.Count == 0)
        {
            narrowSince = null;
            return null;
        }

        // Only the first narrowing waits. Once a port is applied, a new one is added on the very
        // next call.
        if (applied.Count == 0)
        {
            narrowSince ??= now;
            // The first narrowing waits 10 s, so connections still coming up stay visible.
            if ((now - narrowSince.Value).TotalSeconds < 10)
                return null;
        }
        else if (want.IsSubsetOf(applied))
        {
            // The filter only changes when a new port shows up.
            return null;
        }

        // The applied set only grows: a port that closed stays in the filter, and a port that
        // comes back needs no change. Ports come out in ascending order, e.g. 7000 and 13328 give
        // "tcp port 7000 or tcp port 13328".
        applied.UnionWith(want);
        narrowSince = null;
        return string.Join(" or ", applied.Select(p => $"tcp port {p}"));
    }

    private bool DuplicateSegment(ushort from, ushort to, uint sequence, byte[] payload, DateTime at)
    {
        lock (Decoder)
            return DuplicateSegment(_segments, from, to, sequence, payload, at);
    }

    internal static bool DuplicateSegment(
        Dictionary<(ushort From, ushort To, uint Sequence, int Length, int Hash), DateTime> seen,
        ushort from,
        ushort to,
        uint sequence,
        byte[] payload,
        DateTime at)
    {
        var hash = new HashCode();
        hash.AddBytes(payload);
        // Addresses are not part of the key, so the same ports, sequence and content between other
        // addresses also count as a copy.
        var key = (from, to, sequence, payload.Length, hash.ToHashCode());
        // The same ports, sequence and content again within 10 s is a copy; an earlier timestamp is not.
        var duplicate = seen.TryGetValue(key, out var previous) && at >= previous && (at - previous).TotalSeconds <= 10;
        // The timestamp is refreshed on every sighting, so the 10 s window counts from the latest
        // copy, not the first.
        seen[key] = at;
        // Past 8,192 keys the whole map is dropped, so a copy arriving right after that is decoded
        // again.
        if (seen.Count > 8192)
            seen.Clear();
        return duplicate;
    }

    private bool LoopbackEcho(IPAddress source, IPAddress destination, string key, byte[] payload, DateTime at)
    {
        lock (Decoder)
            return LoopbackEcho(_loopbackPayloads, source, destination, key, payload, at);
    }

    internal static bool LoopbackEcho(
        Dictionary<(int Length, int Hash), (DateTime At, string Key)> seen,
        IPAddress source,
        IPAddress destination,
        string key,
        byte[] payload,
        DateTime at)
    {
        if (!IPAddress.IsLoopback(source) || !IPAddress.IsLoopback(destination))
            return false;
        var hash = new HashCode();
        hash.AddBytes(payload);
        var memory = (payload.Length, hash.ToHashCode());
        // The same payload on another loopback connection within 100 ms is a copy of the first.
        var duplicate = seen.TryGetValue(memory, out var first)
            && first.Key != key
            && at >= first.At
            && (at - first.At).TotalMilliseconds <= 100;
        // A copy doesn't refresh the entry, so the 100 ms window stays anchored at the first
        // sighting. A non-copy, including a repeat on the same connection, replaces the entry.
        if (!duplicate)
            seen[memory] = (at, key);
        // Pruning keeps entries from the last second, measured from this packet's timestamp. If
        // all 8,192 entries are younger, nothing is removed.
        if (seen.Count > 8192)
            foreach (var old in seen.Where(x => (at - x.Value.At).TotalSeconds > 1).Select(x => x.Key).ToArray())
                seen.Remove(old);
        return duplicate;
    }

    /// <summary>
    /// Runs fixed cases and throws on the first mismatch. The 60 ms case is kept because the entry
    /// still belongs to "a", and the 400 ms case because it comes 340 ms after that entry.
    /// </summary>
    internal static void LoopbackEchoSelfTest()
    {
        var lo = IPAddress.Loopback;
        var now = DateTime.UtcNow;
        var seen = new Dictionary<(int Length, int Hash), (DateTime At, string Key)>();
        var bytes = new byte[] { 0x04, 0x38, 1, 2, 3 };
        if (LoopbackEcho(seen, lo, lo, "a", bytes, now)
            || !LoopbackEcho(seen, lo, lo, "b", bytes, now.AddMilliseconds(40))
            || LoopbackEcho(seen, lo, lo, "a", bytes, now.AddMilliseconds(60))
            || LoopbackEcho(seen, lo, lo, "b", bytes, now.AddMilliseconds(400))
            || LoopbackEcho(seen, IPAddress.Parse("10.0.0.2"), lo, "c", bytes, now.AddMilliseconds(401)))
            throw new Exception("Loopback echo: a copy on another connection within 100 ms is dropped; the same connection, later or non-loopback are kept");

        var segments = new Dictionary<(ushort, ushort, uint, int, int), DateTime>();
        if (DuplicateSegment(segments, 13328, 50000, 7, bytes, now)
            || !DuplicateSegment(segments, 13328, 50000, 7, bytes, now.AddSeconds(3))
            || DuplicateSegment(segments, 13328, 50000, 8, bytes, now.AddSeconds(3))
            || DuplicateSegment(segments, 13328, 50000, 7, new byte[] { 0x04, 0x38, 9 }, now.AddSeconds(3))
            || DuplicateSegment(segments, 50000, 13328, 7, bytes, now.AddSeconds(3))
            || DuplicateSegment(segments, 13328, 50000, 7, bytes, now.AddSeconds(14)))
            throw new Exception("Duplicate segment: the same ports, sequence and content within 10 s is decoded once");

        if (GameConnectionMonitor.FilterPorts(Array.Empty<GameConnectionMonitor.GameConnection>(), Array.Empty<GameConnectionMonitor.GameConnection>()).Count != 0
            || GameConnectionMonitor.FilterPorts([new GameConnectionMonitor.GameConnection(1, "AION2", 50001, lo, 443, true)], Array.Empty<GameConnectionMonitor.GameConnection>()).Count != 0
            || !GameConnectionMonitor.FilterPorts([new GameConnectionMonitor.GameConnection(1, "AION2", 50000, lo, 8888, true), new GameConnectionMonitor.GameConnection(1, "AION2", 50001, lo, 443, true)], [new GameConnectionMonitor.GameConnection(1, "AION2", 50100, lo, 7000, true), new GameConnectionMonitor.GameConnection(1, "AION2", 50101, lo, 443, true)]).SequenceEqual([7000, 8888, 13328]))
            throw new Exception("Capture filter: the server port, the game's server ports and the booster's relay, or everything while no game server socket is known");

        var applied = new SortedSet<int>();
        DateTime? since = null;
        if (NextFilter(applied, [13328], ref since, now) is not null
            || NextFilter(applied, [13328], ref since, now.AddSeconds(9)) is not null
            || NextFilter(applied, [13328], ref since, now.AddSeconds(10)) != "tcp port 13328"
            || NextFilter(applied, [13328], ref since, now.AddSeconds(11)) is not null
            || NextFilter(applied, [], ref since, now.AddSeconds(12)) is not null
            || NextFilter(applied, [13328], ref since, now.AddSeconds(14)) is not null
            || NextFilter(applied, [7000, 13328], ref since, now.AddSeconds(25)) != "tcp port 7000 or tcp port 13328"
            || NextFilter(applied, [13328], ref since, now.AddSeconds(26)) is not null)
            throw new Exception("Capture filter changes: narrow after 10 s, a new port at once, a closed port kept");
    }

    public PacketDecoder Decoder { get; } = new();
    internal readonly GameLatencyTracker Latency = new();
    private string _echoConnection = "";
    private double _echoArrivalMs;
    private DateTime _echoArrivalUtc;
    public string Status { get; private set; } = Lang.L("NoNpcapDevices");
    private readonly ComparisonCapture? _comparison = ComparisonCapture.FromCommandLine();
    private DateTime _lastServerAt;
    private double? _tcpPingMs;
    private DateTime _tcpPingAt;

    /// <summary>
    /// Optional diagnostic: when enabled, decoded packets of interest are also written to the
    /// user profile with their timestamps for a limited time.
    /// </summary>
    private readonly bool _pingDiagnostic;
    private readonly string _pingLogPath;
    private DateTime _diagnosticUntil;
    // Whether the last observed game connection is the global client.
    private bool _isGlobalClient;

    public PacketCapture(bool pingDiagnostic = false, int diagnosticSeconds = 60, string logName = "tracker-ping.log")
    {
        _pingDiagnostic = pingDiagnostic;
        // The echo is paired with whichever packet last set _echoConnection, _echoArrivalMs and
        // _echoArrivalUtc.
        Decoder.GameEchoObserved += message => Latency.OnEcho(_echoConnection, message, _echoArrivalMs, _echoArrivalUtc);
        if (_comparison is not null)
        {
            Decoder.DecodedMessageObserved += _comparison.Message;
            Decoder.CharacterIdentityChanged += (name, server) => _comparison.Event(new
            {
                type = "identity", name, server, ownId = Decoder.OwnId,
            });
            Decoder.ContentsResourcesUpdated += resources => _comparison.Event(new
            {
                type = "resources", ownName = Decoder.OwnName, server = Decoder.ServerId, resources,
            });
        }
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _pingLogPath = Path.Combine(localAppData, "AlroDor", logName);
        if (_pingDiagnostic)
        {
            // The folder must exist before any packet is observed: the handlers below swallow file errors.
            Directory.CreateDirectory(Path.Combine(localAppData, "AlroDor"));
            // WriteAllText replaces the log of an earlier run. The end time is fixed here, so the
            // diagnostic window starts at construction, not at Start.
            File.WriteAllText(_pingLogPath, $"Diagnostics started {DateTime.Now:O}; observing packets for {diagnosticSeconds} seconds.{Environment.NewLine}");
            _diagnosticUntil = DateTime.UtcNow.AddSeconds(diagnosticSeconds);
            _diagnosticDecoder.Event += e => LogPacketDetail($"event {e.Kind} amount={e.Amount} item={e.ItemId} count={e.Count} text={e.Text}");
            _diagnosticDecoder.PacketObserved += LogProtocolPacket;
            _diagnosticDecoder.DiagnosticObserved += LogPacketDetail;
            _diagnosticDecoder.CubeObserved += LogCubeEvent;
            _diagnosticDecoder.PetObserved += observation => LogPacketDetail(
                observation.Snapshot is null
                    ? $"pet soul item={observation.SoulItem} count={observation.Count} character={observation.Character} server={observation.Server}"
                    : $"PET SNAPSHOT pets={observation.Snapshot.Length} character={observation.Character} id={observation.OwnId} server={observation.Server} at={observation.ObservedAt:O}");
            _diagnosticDecoder.CharacterIdentityChanged += (name, server) => LogPacketDetail($"IDENTITY character={name} server={server} id={_diagnosticDecoder.OwnId}");
        }
    }

    public void Start()
    {
        // The identity is restored before the first device opens, so the first decoded packets
        // already have it.
        lock (Decoder)
            Decoder.RestoreIdentity();
        _started = true;
        OpenNewDevices();
        // The first rescan comes one second after Start, then one every second.
        _rescan = new Timer(_ => Rescan(), null, 1000, 1000);
    }

    /// <summary>Updates the filter, reopens the devices after a silence and opens what is not open yet.</summary>
    private void Rescan()
    {
        // The timer fires every second whether or not the previous callback has finished. The flag
        // lets only one run through, and the finally releases it even after an early return.
        if (Interlocked.Exchange(ref _rescanning, 1) == 1) return;
        try
        {
            if (_disposed) return;
            RefreshFilter();
            // The filter is refreshed on every tick; the device work below runs only every fifth
            // tick, about every 5 s.
            if (++_ticks % 5 != 0) return;
            // _reopenedAt starts at construction, so no reopen happens in the first 20 s, and
            // afterwards at most one every 20 s. Without known game connections a silent stream
            // never triggers a reopen.
            if (!StreamActive && _gameConnections.HasConnections() && (DateTime.UtcNow - _reopenedAt).TotalSeconds > 20)
            {
                // The game is connected but nothing arrives: close everything and start over so a
                // device that died (e.g. a WiFi adapter switched off and on) is captured again.
                List<ICaptureDevice> old;
                lock (_devices) { old = _devices.ToList(); _devices.Clear(); _open.Clear(); }
                foreach (var device in old) CloseQuietly(device);
                _reopenedAt = DateTime.UtcNow;
                // The old filter's ports may not be the ones the game uses now: stay wide from here on.
                if (_applied.Count != 0) _wide = true;
                // With _wide set, RefreshFilter asks for no ports and NextFilter returns null, so
                // "tcp" stays on every device opened from here on.
                if (_wide)
                {
                    _applied.Clear();
                    _filter = "tcp";
                }
            }
            OpenNewDevices();
        }
        catch
        {
            // The device list is occasionally unavailable while Npcap updates it.
        }
        finally
        {
            _rescanning = 0;
        }
    }

    private volatile bool _disposed;
    private volatile bool _started;
    private volatile bool _opened;
    private void RefreshFilter()
    {
        // Comparison mode and a widened capture keep every port.
        var want = _comparison is not null || _wide
            ? new SortedSet<int>()
            : _gameConnections.FilterPorts();
        var filter = NextFilter(_applied, want, ref _narrowSince, DateTime.UtcNow);
        if (filter is null)
            return;
        List<ICaptureDevice> devices;
        lock (_devices) devices = _devices.ToList();
        foreach (var device in devices)
        {
            // A device that rejects the filter keeps its previous one. _filter still changes, so
            // devices opened later get the new text.
            try { device.Filter = filter; } catch { }
        }
        _filter = filter;
    }

    private void OpenNewDevices()
    {
        CaptureDeviceList devices;
        try
        {
            devices = CaptureDeviceList.New();
        }
        catch
        {
            return;
        }
        foreach (var device in devices)
        {
            // Device names compare case-insensitively. The _disposed check shares this lock with
            // Dispose, so a scan reaching this point after Dispose took its list opens nothing.
            lock (_devices)
                if (_disposed || _open.Contains(device.Name)) continue;

            try
            {
                // Handlers are attached before Open and StartCapture, so no packet arrives
                // unhandled. A stopped device leaves both sets, which lets a later scan open it
                // again.
                device.OnCaptureStopped += (_, _) =>
                {
                    lock (_devices) { _devices.Remove(device); _open.Remove(device.Name); }
                    try { device.Close(); } catch { }
                };
                device.OnPacketArrival += (_, e) =>
                {
                    try
                    {
                        var raw = e.GetPacket();
                        var packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
                        var ip = packet.Extract<IPPacket>();
                        var tcp = packet.Extract<TcpPacket>();
                        if (ip is null || tcp is null) return;
                        var source = $"{ip.SourceAddress}:{tcp.SourcePort}";
                        var destination = $"{ip.DestinationAddress}:{tcp.DestinationPort}";
                        var gameConnection = _gameConnections.Find(
                            ip.SourceAddress.ToString(),
                            tcp.SourcePort,
                            ip.DestinationAddress.ToString(),
                            tcp.DestinationPort);
                        _comparison?.Observe(raw, source, destination, gameConnection is not null);
                        var tracked = false;
                        var key = source + "->" + destination;
                        if (gameConnection is not null)
                        {
                            _isGlobalClient = gameConnection.IsGlobalClient;
                            var clientToGame = tcp.SourcePort == gameConnection.RemotePort
                                && tcp.DestinationPort == gameConnection.LocalPort;
                            lock (Decoder)
                            {
                                // The first matching connection becomes the stream. A key already
                                // seen on the game's sockets never triggers a switch again,
                                // because Add returns false, and _gameFlows never shrinks.
                                if (Decoder.Stream.Length == 0 && clientToGame)
                                    Decoder.AdoptStream(key);
                                // A further connection on the game's sockets is followed when the
                                // current stream is not one of them.
                                if (clientToGame && _gameFlows.Add(key) && Decoder.Stream.Length > 0 && !_gameFlows.Contains(Decoder.Stream))
                                    Decoder.FollowStream(key);
                                // Marks packets of the followed stream, or any matching packet
                                // while no stream has been chosen yet.
                                tracked = Decoder.Stream == key
                                    || (Decoder.Stream.Length == 0 && clientToGame);
                            }
                            ObserveTcp(gameConnection, key, ip.SourceAddress, tcp.SourcePort, ip.DestinationAddress, tcp.DestinationPort, tcp);
                            // Both directions of one connection share this key, so outgoing
                            // packets and the game's echo are matched against each other.
                            var sequenceSpace = $"{gameConnection.RemoteAddress}:{gameConnection.RemotePort}|{gameConnection.LocalPort}";
                            // Arrival time on the Stopwatch scale, so it can be compared with the
                            // outgoing times given to Latency.
                            var arrivalMs = MonotonicMs(raw.Timeval.Date);
                            if (tcp.SourcePort == gameConnection.LocalPort
                                && tcp.DestinationPort == gameConnection.RemotePort
                                && tcp.PayloadData.Length != 0)
                            {
                                Latency.OnOutgoing(sequenceSpace, tcp.SequenceNumber, arrivalMs);
                            }
                            else if (clientToGame)
                            {
                                // Remember the arrival for the game's echo decoded from this packet.
                                lock (Decoder)
                                {
                                    _echoConnection = sequenceSpace;
                                    _echoArrivalMs = arrivalMs;
                                    _echoArrivalUtc = raw.Timeval.Date;
                                }
                            }
                            if (_pingDiagnostic && DateTime.UtcNow < _diagnosticUntil
                                && tcp.PayloadData.Length is > 0 and <= 128)
                            {
                                LogTcpSample(
                                    gameConnection,
                                    ip.SourceAddress,
                                    tcp.SourcePort,
                                    ip.DestinationAddress,
                                    tcp.DestinationPort,
                                    tcp.PayloadData,
                                    raw.Timeval.Date);
                            }
                        }
                        else if (_gameConnections.FindUpstream(
                            ip.SourceAddress.ToString(),
                            tcp.SourcePort,
                            ip.DestinationAddress.ToString(),
                            tcp.DestinationPort) is { } upstreamConnection)
                        {
                            // Hops behind the game connection only feed the TCP round-trip measurement.
                            ObserveTcp(upstreamConnection, key, ip.SourceAddress, tcp.SourcePort, ip.DestinationAddress, tcp.DestinationPort, tcp);
                        }
                        var from = Decoder.Stream;
                        var serverToClient = gameConnection is not null && tcp.SourcePort == gameConnection.RemotePort;
                        // Empty segments such as bare acknowledgements don't count as activity, so
                        // StreamActive turns false when only those arrive.
                        if ((from == source + "->" + destination || serverToClient) && tcp.PayloadData.Length > 0)
                            lock (_sync) _lastServerAt = DateTime.Now;
                        // Everything below needs payload; the latency and acknowledgement work
                        // above has already used this packet.
                        if (tcp.PayloadData.Length == 0) return;
                        if (gameConnection is not null && tcp.SourcePort == gameConnection.RemotePort)
                            ServerOnline.Observe(tcp.PayloadData);
                        // The diagnostic decoder and ServerOnline see the packet before the copy
                        // checks below, so they also receive duplicates.
                        if (_pingDiagnostic && gameConnection is not null && DateTime.UtcNow < _diagnosticUntil)
                            _diagnosticDecoder.Feed(ip.SourceAddress.ToString(), tcp.SourcePort, ip.DestinationAddress.ToString(), tcp.DestinationPort, tcp.SequenceNumber, tcp.PayloadData, raw.Timeval.Date,
                                true, tcp.SourcePort == gameConnection.RemotePort ? "server->client" : "client->server", true);
                        // Once game sockets are known, other connections are not decoded.
                        if (gameConnection is null && _gameConnections.HasGameSockets()) return;
                        // A copy of the same payload on another loopback connection is dropped.
                        if (gameConnection is not null
                            && LoopbackEcho(ip.SourceAddress, ip.DestinationAddress, key, tcp.PayloadData, raw.Timeval.Date))
                            return;
                        // The same segment seen again within 10 s is decoded once.
                        if (DuplicateSegment(tcp.SourcePort, tcp.DestinationPort, tcp.SequenceNumber,
                            tcp.PayloadData, raw.Timeval.Date))
                            return;
                        // Only a packet that passed both copy checks gets here. A dropped loopback
                        // copy never entered _segments, because that check runs first.
                        lock (Decoder)
                        {
                            Decoder.Feed(ip.SourceAddress.ToString(), tcp.SourcePort, ip.DestinationAddress.ToString(), tcp.DestinationPort, tcp.SequenceNumber, tcp.PayloadData, raw.Timeval.Date,
                                tracked || serverToClient, "incoming", serverToClient);
                        }
                        if (Decoder.Stream.Length > 0)
                            Status = Lang.L("CaptureStream", device.Description, Decoder.Stream, Decoder.OwnName) + (_diagnostic.Length == 0 ? "" : "; " + _diagnostic);
                    }
                    catch
                    {
                        // A single malformed packet may not bring down the capture thread.
                    }
                };
                // A large buffer keeps bursts from being dropped; a driver that refuses it gets the default.
                try
                {
                    // 33,554,432 bytes is 32 MiB for both the user and the kernel buffer;
                    // ReadTimeout is in ms.
                    device.Open(new DeviceConfiguration
                    {
                        Mode = DeviceModes.MaxResponsiveness,
                        ReadTimeout = 10,
                        BufferSize = 33554432,
                        KernelBufferSize = 33554432,
                    });
                }
                catch
                {
                    try { device.Close(); } catch { }
                    // The failed Open is closed first. If this second Open also throws, the outer
                    // catch closes the device, and a later scan tries it again.
                    device.Open(new DeviceConfiguration { Mode = DeviceModes.MaxResponsiveness, ReadTimeout = 10 });
                }
                // A device opened after narrowing gets the current filter; while _filter is empty
                // it captures everything.
                if (_filter.Length > 0)
                {
                    try { device.Filter = _filter; } catch { }
                }
                device.StartCapture();
                lock (_devices)
                {
                    _devices.Add(device);
                    _open.Add(device.Name);
                }
                // Set by the first device that opens and never cleared, so NoDevices only reports
                // that nothing ever opened.
                _opened = true;
            }
            catch
            {
                // Close the device if it opened but the configuration failed afterwards, so
                // the capture handle isn't left open for the lifetime of the process.
                try { device.Close(); } catch { }
            }
        }
        int count;
        lock (_devices) count = _devices.Count;
        // The search status only shows before a stream is known; after that, packet arrivals write
        // the status.
        if (count > 0 && Decoder.Stream.Length == 0)
            Status = Lang.L("CaptureSearch", count);
    }

    private void LogProtocolPacket(byte op1, byte op2, int size, string direction, DateTime at)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil || size > 128) return;
        try
        {
            File.AppendAllText(
                _pingLogPath,
                $"{at:O} protocol dir={direction} opcode={op1:X2} {op2:X2} size={size}{Environment.NewLine}");
        }
        catch { }
    }

    private void LogCubeEvent(PacketDecoder.Cube cube)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil) return;
        try
        {
            File.AppendAllText(
                _pingLogPath,
                $"{cube.When:O} cube state={cube.State} entity={cube.Entity} id={cube.Id} dark={cube.Dark} large={cube.Large} " +
                $"xyz={cube.X:0.##},{cube.Y:0.##},{cube.Z:0.##} openedByUs={cube.OpenedByUs}{Environment.NewLine}");
        }
        catch { }
    }

    private void LogPacketDetail(string detail)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil) return;
        try { File.AppendAllText(_pingLogPath, $"{DateTime.Now:O} {detail}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>
    /// Writes a small game packet with its first bytes, at most once a second per direction and size.
    /// </summary>
    private void LogTcpSample(
        GameConnectionMonitor.GameConnection gameConnection,
        IPAddress source,
        ushort sourcePort,
        IPAddress destination,
        ushort destinationPort,
        byte[] payload,
        DateTime at)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil) return;
        var direction = sourcePort == gameConnection.RemotePort ? "server->client" : "client->server";
        var size = payload.Length;
        if (size > 128) return;
        var shape = $"{direction}:{size}";
        lock (_sync)
        {
            // The one-second limit uses packet timestamps: "server->client:24" is logged at most
            // once per second of capture time.
            if (_diagnosticLastSample.TryGetValue(shape, out var last) && (at - last).TotalSeconds < 1)
                return;
            _diagnosticLastSample[shape] = at;
        }
        // At most 12 bytes, written as 24 hex characters.
        var prefix = Convert.ToHexString(payload.AsSpan(0, Math.Min(payload.Length, 12)));
        try
        {
            File.AppendAllText(_pingLogPath,
                $"{at:O} tcp dir={direction} size={size} prefix={prefix} process={gameConnection.Process} ip={gameConnection.RemoteAddress} port={gameConnection.RemotePort}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Measures the round trip of a data packet: time from an outgoing packet with payload until
    /// the first acknowledgement with an equal or greater number. Only the game's connections are
    /// matched, so other traffic doesn't pollute the measurement.
    /// </summary>
    private void ObserveTcp(
        GameConnectionMonitor.GameConnection connection,
        string key,
        IPAddress source,
        ushort sourcePort,
        IPAddress destination,
        ushort destinationPort,
        TcpPacket tcp)
    {
        var clientToGame = sourcePort == connection.LocalPort
            && destinationPort == connection.RemotePort;
        // The timestamp is taken before the lock, so waiting for _sync doesn't add to the measured
        // round trip.
        var stamp = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            // The return comes before the endpoint line, so an HTTP connection never becomes the
            // reported ping endpoint.
            if (connection.RemotePort == 80 || connection.RemotePort == 443)
            {
                // HTTP ports carry no game traffic.
                return;
            }
            // _diagnostic being empty makes this run once. A booster connection never fills it, so
            // the next non-booster connection still can.
            if (_diagnostic.Length == 0 && connection.Process != "booster")
            {
                _diagnostic = $"Ping endpoint: process={connection.Process}, ip={connection.RemoteAddress}, port={connection.RemotePort}" + (connection.RemoteAddress is { } vpnAddress && IPAddress.IsLoopback(vpnAddress) ? " (local VPN/accelerator entry; ping = the game's own echo through it, not this hop)" : "");
                // The endpoint line is written once per session, also without the diagnostic flag.
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor");
                    Directory.CreateDirectory(folder);
                    // This always writes tracker-ping.log, which is the same file as _pingLogPath
                    // only while logName keeps its default.
                    File.AppendAllText(Path.Combine(folder, "tracker-ping.log"), $"{DateTime.Now:O} {_diagnostic}{Environment.NewLine}");
                }
                catch { }
                Trace.WriteLine(_diagnostic);
                Status = _diagnostic;
            }
            // A loopback endpoint only gets the endpoint line above; no round trip is measured to
            // it.
            if (connection.RemoteAddress is { } remoteAddress && IPAddress.IsLoopback(remoteAddress)) return;
            if (clientToGame && tcp.PayloadData.Length != 0)
            {
                // TCP sequence numbers wrap at 2^32, so the sum is unchecked: sequence
                // 4,294,967,290 with 10 payload bytes expects acknowledgement 4. A SYN takes up
                // one sequence number of its own, hence the extra 1.
                var expectedAcknowledgement = unchecked(tcp.SequenceNumber + (uint)tcp.PayloadData.Length + (uint)(tcp.Synchronize ? 1 : 0));
                // Only the latest outgoing payload per key is pending. A newer send overwrites the
                // older one, so the sample runs from the last send the acknowledgement covers.
                _pendingTcp[key] = (expectedAcknowledgement, stamp);
            }
            else if (!clientToGame)
            {
                var acknowledgement = tcp.AcknowledgmentNumber;
                // The pending entry was stored under the outgoing packet's key, so the
                // acknowledgement looks it up with source and destination swapped. The signed
                // difference compares modulo 2^32: expected 4,294,967,290 and acknowledgement 2
                // differ by 8 and count as covered. An acknowledgement behind the expected number
                // gives a negative difference and leaves the entry waiting.
                if (_pendingTcp.TryGetValue($"{destination}:{destinationPort}->{source}:{sourcePort}", out var pending)
                    && unchecked((int)(acknowledgement - pending.Sequence)) >= 0)
                {
                    // Stopwatch ticks become ms here: 300,000 ticks at a 10 MHz frequency are 30
                    // ms. The entry is removed whether or not the sample is kept, so each send
                    // yields at most one sample.
                    var ms = (stamp - pending.Stamp) * 1000.0 / Stopwatch.Frequency;
                    _pendingTcp.Remove($"{destination}:{destinationPort}->{source}:{sourcePort}");
                    // Only samples between 5 and 2,000 ms count.
                    if (ms >= 5 && ms <= 2000)
                    {
                        const double SmoothingSec = 10;
                        var now = DateTime.UtcNow;
                        _tcpSamples.Enqueue((now, ms));
                        // Samples older than 10 s leave the queue, and the reported value is the
                        // window's minimum. Samples of 40, 35 and 90 ms give 35, so one late
                        // acknowledgement doesn't raise it. The queue holds at least the sample
                        // just added, so Min never sees an empty sequence.
                        while (_tcpSamples.TryPeek(out var old) && (now - old.At).TotalSeconds > SmoothingSec)
                            _tcpSamples.Dequeue();
                        _tcpPingMs = Math.Round(_tcpSamples.Min(x => x.Ms));
                        _tcpPingAt = now;
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        _diagnosticDecoder.PacketObserved -= LogProtocolPacket;
        _diagnosticDecoder.DiagnosticObserved -= LogPacketDetail;
        _diagnosticDecoder.CubeObserved -= LogCubeEvent;
        // Disposing the timer doesn't wait for a callback already running; that callback sees
        // _disposed and stops opening devices.
        _rescan?.Dispose();
        List<ICaptureDevice> devices;
        lock (_devices)
        {
            // Sets _disposed: a still-running Rescan (the timer callback can't be cancelled
            // mid-flight) must not open new devices behind Dispose's back.
            _disposed = true;
            devices = _devices.ToList();
            _devices.Clear();
            _open.Clear();
        }
        foreach (var device in devices) CloseQuietly(device);
        _comparison?.Dispose();
    }

    private static void CloseQuietly(ICaptureDevice device)
    {
        // Separate try blocks, so a failing StopCapture still lets Close run.
        try { device.StopCapture(); } catch { }
        try { device.Close(); } catch { }
    }
}
