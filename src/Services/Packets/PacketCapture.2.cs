/*
 * Captures TCP traffic on every live capture adapter, matches each packet to a game connection
 * known to GameConnectionMonitor, and feeds the chosen stream to a PacketDecoder. Start restores
 * the decoder's identity, opens the adapters, and starts a 5-second timer that picks up new
 * adapters and reopens all of them when the game stream goes quiet. Each packet callback runs on
 * its adapter's capture thread and does several things: it picks which flow to follow, measures a
 * TCP round-trip ping and records timestamps for the latency tracker, drops loopback echoes, and
 * then feeds the decoder. Three locks share the state: the Decoder instance guards decoder, echo
 * and ping fields; the _devices list guards the device list, _open and _disposed; _sync guards
 * timing and diagnostic-sampling state. An optional diagnostic mode writes packet details to a log
 * file for a fixed number of seconds.
 */
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// Owns the open capture devices and a rescan timer; Dispose stops the timer, closes every device
/// and disposes the comparison capture.
/// </summary>
public sealed class PacketCapture : IDisposable
{
    /// <summary>
    /// Devices whose capture has started; entries are added only after Open and StartCapture both
    /// succeed.
    /// </summary>
    private readonly List<ICaptureDevice> _devices = new();
    /// <summary>
    /// Names of devices already open, compared case-insensitively, so a rescan skips adapters it is
    /// already capturing on.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly GameConnectionMonitor _gameConnections = new();
    /// <summary>
    /// Keyed by "ip:port-&gt;ip:port" of the sending direction: the acknowledgment number that
    /// would cover the latest outgoing payload and the stopwatch tick when it was seen. A newer
    /// payload on the same key overwrites the older one, so only the latest is timed.
    /// </summary>
    private readonly Dictionary<string, (uint Sequence, long Sent)> _pendingTcp = new();
    /// <summary>
    /// A second decoder fed only during the diagnostic window, so its logging does not share state
    /// with Decoder.
    /// </summary>
    private readonly PacketDecoder _diagnosticDecoder = new();
    private readonly Queue<(DateTime Observed, double Millis)> _tcpSamples = new();
    /// <summary>
    /// Ping endpoint description, set once from the first qualifying connection and appended to
    /// Status afterwards.
    /// </summary>
    private string _diagnostic = "";
    /// <summary>
    /// Last logged capture time per "direction:size" key, used to log at most one sample per key
    /// per second.
    /// </summary>
    private readonly Dictionary<string, DateTime> _diagnosticLastSample = new();
    /// <summary>
    /// Keys of inbound flows seen on game connections, used to decide whether the decoder should
    /// move to a new flow.
    /// </summary>
    private readonly HashSet<string> _gameFlows = new();
    private readonly ComparisonCapture? _comparison = ComparisonCapture.FromCommandLine();
    private Timer? _rescan;
    private bool _disposed;
    /// <summary>
    /// Starts at construction time, so a forced reopen cannot happen within 20 seconds of startup.
    /// </summary>
    private DateTime _reopenedAt = DateTime.UtcNow;
    private readonly object _sync = new();
    /// <summary>
    /// Local time of the last payload from the server side; MinValue keeps StreamActive false until
    /// one arrives.
    /// </summary>
    private DateTime _lastServerAt = DateTime.MinValue;
    public PacketDecoder Decoder { get; } = new();

    internal readonly GameLatencyTracker Latency = new();
    /// <summary>
    /// Arrival of the latest inbound game packet, written under the Decoder lock earlier in the
    /// packet callback than the Decoder.Feed call, and passed to Latency when the decoder reports a
    /// game echo.
    /// </summary>
    private string _echoConnection = "";
    private double _echoArrivalMs;
    private DateTime _echoArrivalUtc;

    /// <summary>
    /// Fastest TCP round trip of the last 10 seconds; PingMs treats it as current for 30 seconds
    /// after _tcpPingAt.
    /// </summary>
    private double? _tcpPingMs;
    private DateTime _tcpPingAt = DateTime.MinValue;

    public string Status { get; private set; } = Lang.L("NoNpcapDevices");

    public PacketCapture(bool pingDiagnostic = false, int diagnosticSeconds = 60,
        string logName = "tracker-ping.log")
    {
        _pingDiagnostic = pingDiagnostic;
        // The echo handler reads the connection and arrival fields set by the capture callback
        // rather than taking a time of its own.
        Decoder.GameEchoObserved += message =>
        {
            Latency.OnEcho(_echoConnection, message, _echoArrivalMs, _echoArrivalUtc);
        };
        // When a comparison capture exists, decoded messages, identity changes and resource
        // updates are forwarded to it as events.
        if (_comparison is not null)
        {
            Decoder.DecodedMessageObserved += _comparison.Message;
            Decoder.CharacterIdentityChanged += (name, server) =>
                _comparison.Event(new { kind = "identity", name, server, own = Decoder.OwnId });
            Decoder.ContentsResourcesUpdated += resources =>
                _comparison.Event(new { kind = "resources", Decoder.OwnName, Decoder.ServerId, resources });
        }

        string dataDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2");
        _pingLogPath = Path.Combine(dataDirectory, logName);
        // Diagnostic mode truncates the log with a start line and sets the window end; every
        // logging helper checks that window on each call.
        if (_pingDiagnostic)
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(_pingLogPath,
                $"Diagnostics started {DateTime.Now:O}; observing packets for {diagnosticSeconds} seconds.{Environment.NewLine}");
            _diagnosticUntil = DateTime.UtcNow.AddSeconds(diagnosticSeconds);
            _diagnosticDecoder.Event += e =>
                LogPacketDetail($"event {e.Kind} amount={e.Amount} item={e.ItemId} count={e.Count} text={e.Text}");
            _diagnosticDecoder.PacketObserved += LogProtocolPacket;
            _diagnosticDecoder.DiagnosticObserved += LogPacketDetail;
            _diagnosticDecoder.CubeObserved += LogCubeEvent;
            _diagnosticDecoder.PetObserved += o => LogPacketDetail(o.Snapshot is not null
                ? $"PET SNAPSHOT pets={o.Snapshot.Length} character={o.Character} id={o.OwnId} server={o.Server} at={o.ObservedAt:O}"
                : $"pet soul item={o.SoulItem} count={o.Count} character={o.Character} server={o.Server}");
            _diagnosticDecoder.CharacterIdentityChanged += (name, server) =>
                LogPacketDetail($"IDENTITY character={name} server={server} id={_diagnosticDecoder.OwnId}");
        }
    }

    /// <summary>
    /// Identity is restored under the Decoder lock before any device is opened, so no packet can be
    /// fed first; the timer's first rescan runs 5 seconds later.
    /// </summary>
    public void Start()
    {
        lock (Decoder)
        {
            Decoder.RestoreIdentity();
        }

        OpenNewDevices();
        _rescan = new Timer(_ => Rescan(), null, 5000, 5000);
    }

    private void Rescan()
    {
        // Runs on a timer thread; any exception is swallowed so a failed scan does not stop the
        // next one.
        try
        {
            if (_disposed)
            {
                return;
            }
            // The game holds connections but the stream has gone quiet:
            // close every device and open the current list fresh.
            if (!StreamActive && _gameConnections.HasConnections()
                && (DateTime.UtcNow - _reopenedAt).TotalSeconds > 20)
            {
                // The list is copied and cleared under the lock and the devices are closed after
                // releasing it, because each device's OnCaptureStopped handler takes the same
                // lock. Clearing _open lets the OpenNewDevices call below reopen the same
                // adapters.
                List<ICaptureDevice> fresh;
                lock (_devices)
                {
                    fresh = _devices.ToList();
                    _devices.Clear();
                    _open.Clear();
                }

                foreach (ICaptureDevice device in fresh)
                {
                    CloseQuietly(device);
                }

                // Resetting the time spaces forced reopens at least 20 seconds apart; a reopen at
                // 30 s allows the next one only after 50 s.
                _reopenedAt = DateTime.UtcNow;
            }

            OpenNewDevices();
        }
        catch
        {
        }
    }

    // The same payload seen on another loopback connection within
    // 100 ms is an echo and is fed only once.
    private readonly Dictionary<(int Length, int Hash), (DateTime At, string Connection)> _loopbackPayloads = new();

    /// <summary>
    /// The payload dictionary is shared by the capture threads of all devices, so it is checked
    /// under the Decoder lock.
    /// </summary>
    private bool LoopbackEcho(IPAddress source, IPAddress destination, string key, byte[] payload, DateTime at)
    {
        lock (Decoder)
        {
            return LoopbackEcho(_loopbackPayloads, source, destination, key, payload, at);
        }
    }

    /// <summary>
    /// Only packets with both ends on loopback are considered. The fingerprint is the length plus a
    /// HashCode of the bytes, which is seeded per process and so only holds within one run. A copy
    /// counts as an echo when the same fingerprint came from a different key at most 100 ms
    /// earlier. An echo does not refresh the entry, so the window is measured from the first copy.
    /// </summary>
    internal static bool LoopbackEcho(Dictionary<(int Length, int Hash), (DateTime At, string Connection)> seen,
        IPAddress source, IPAddress destination, string key, byte[] payload, DateTime at)
    {
        if (!IPAddress.IsLoopback(source) || !IPAddress.IsLoopback(destination))
        {
            return false;
        }

        HashCode hash = default;
        hash.AddBytes(payload);
        (int Length, int Hash) fingerprint = (payload.Length, hash.ToHashCode());
        // A timestamp earlier than the stored one is not an echo and replaces the entry, as does
        // any copy on the same key.
        bool echo = seen.TryGetValue(fingerprint, out var earlier)
            && earlier.Connection != key
            && at >= earlier.At
            && (at - earlier.At).TotalMilliseconds <= 100;
        if (!echo)
        {
            seen[fingerprint] = (at, key);
        }

        // Above 8192 entries, those more than one second older than this packet are removed;
        // pruning runs again on each later call while the count stays above the limit.
        if (seen.Count > 8192)
        {
            foreach (var stale in seen.Where(x => (at - x.Value.At).TotalSeconds > 1).Select(x => x.Key).ToArray())
            {
                seen.Remove(stale);
            }
        }

        return echo;
    }

    // Maps a packet's capture time onto the stopwatch's millisecond
    // timebase the latency tracker uses.
    internal static double MonotonicMs(DateTime packetUtc) =>
        (Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency)
        - (DateTime.UtcNow - packetUtc.ToUniversalTime()).TotalMilliseconds;

    /// <summary>
    /// True when a ping is available and the decoder's own value is missing or marked as estimated.
    /// </summary>
    public bool IsTcpFallback
    {
        get
        {
            lock (Decoder)
            {
                return PingMs is not null && (Decoder.PingMs is null || Decoder.PingEstimated);
            }
        }
    }

    /// <summary>
    /// Evaluated at "now" on the same stopwatch-based timebase that MonotonicMs gives to packet
    /// times.
    /// </summary>
    internal LatencyReading GameLatency => Latency.Current(MonotonicMs(DateTime.UtcNow));

    public double? PingMs
    {
        get
        {
            lock (Decoder)
            {
                // Example: the decoder gives an estimated 48 and TCP gave 35 ten seconds ago, so
                // the result is 35. If the TCP value were 40 seconds old, the result would be 48.
                // A non-estimated decoder value wins over TCP.
                double? tcp = _tcpPingAt != DateTime.MinValue
                    && (DateTime.UtcNow - _tcpPingAt).TotalSeconds < 30
                    ? _tcpPingMs : null;
                return Decoder.PingEstimated ? tcp ?? Decoder.PingMs : Decoder.PingMs ?? tcp;
            }
        }
    }

    public string PingDiagnosticPath => _pingLogPath;
    private readonly bool _pingDiagnostic;
    private readonly string _pingLogPath;
    private DateTime _diagnosticUntil;

    /// <summary>
    /// Copied from the last matched game connection by the capture callback.
    /// </summary>
    private bool _isGlobalClient;
    public bool IsGlobalClient => _isGlobalClient;

    /// <summary>
    /// Compares local time with local time, matching how _lastServerAt is written.
    /// </summary>
    public bool StreamActive { get { lock (_sync) return (DateTime.Now - _lastServerAt).TotalSeconds < 15; } }

    /// <summary>
    /// When listing devices fails, the method returns and leaves Status as it was. Each device not
    /// yet open gets its handlers and is then opened and started, and is recorded only once that
    /// succeeds.
    /// </summary>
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

        foreach (ILiveDevice device in devices)
        {
            lock (_devices)
            {
                if (_disposed || _open.Contains(device.Name))
                {
                    continue;
                }
            }

            try
            {
                // When capture stops, the device is removed from both collections so a later
                // rescan can open it again.
                device.OnCaptureStopped += (_, _) =>
                {
                    lock (_devices)
                    {
                        _devices.Remove(device);
                        _open.Remove(device.Name);
                    }

                    try
                    {
                        device.Close();
                    }
                    catch
                    {
                        // Already detached.
                    }
                };

                // Runs on this device's capture thread; several devices can run it at once, hence
                // the locks around shared state.
                device.OnPacketArrival += (_, evt) =>
                {
                    try
                    {
                        RawCapture raw = evt.GetPacket();
                        Packet parsed = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
                        // Frames that are not IP with a TCP segment are ignored.
                        if (parsed.Extract<IPPacket>() is not { } ip
                            || parsed.Extract<TcpPacket>() is not { } tcp)
                        {
                            return;
                        }

                        string source = $"{ip.SourceAddress}:{tcp.SourcePort}";
                        string destination = $"{ip.DestinationAddress}:{tcp.DestinationPort}";
                        // Both endpoints are given to Find; the direction is worked out below from
                        // the connection's local and remote ports.
                        GameConnectionMonitor.GameConnection? captureGame = _gameConnections.Find(
                            ip.SourceAddress.ToString(), tcp.SourcePort,
                            ip.DestinationAddress.ToString(), tcp.DestinationPort);
                        // The comparison capture sees every TCP packet, with a flag saying whether
                        // it matched a game connection.
                        _comparison?.Observe(raw, source, destination, captureGame is not null);
                        bool monitoredGame = false;
                        // The same "ip:port->ip:port" form is used by Decoder.Stream, _gameFlows
                        // and _pendingTcp.
                        string key = source + "->" + destination;
                        if (captureGame is not null)
                        {
                            _isGlobalClient = captureGame.IsGlobalClient;
                            bool inbound = tcp.SourcePort == captureGame.RemotePort
                                && tcp.DestinationPort == captureGame.LocalPort;
                            lock (Decoder)
                            {
                                // With no stream chosen yet, the first inbound game flow is
                                // adopted.
                                if (Decoder.Stream.Length == 0 && inbound)
                                {
                                    Decoder.AdoptStream(key);
                                }

                                // Add is true only the first time a key is seen. The decoder
                                // switches to the new flow only when its current stream was never
                                // recorded as an inbound game flow; once a game flow is followed,
                                // later new game flows do not replace it.
                                if (inbound && _gameFlows.Add(key)
                                    && Decoder.Stream.Length > 0
                                    && !_gameFlows.Contains(Decoder.Stream))
                                {
                                    Decoder.FollowStream(key);
                                }

                                // The packet is decoded as game traffic when it is on the followed
                                // stream, or when it is inbound and no stream has been chosen yet.
                                monitoredGame = Decoder.Stream == key
                                    || (Decoder.Stream.Length == 0 && inbound);
                            }

                            ObserveTcp(captureGame, key, ip.SourceAddress, tcp.SourcePort,
                                ip.DestinationAddress, tcp.DestinationPort, tcp);

                            // The latency key leaves out the local address, so both directions of
                            // one connection share it.
                            string latencyConnection =
                                $"{captureGame.RemoteAddress}:{captureGame.RemotePort}|{captureGame.LocalPort}";
                            double latencyNowMs = MonotonicMs(raw.Timeval.Date);
                            // Outgoing payloads register their sequence number with Latency. Every
                            // inbound packet, even one without payload, updates the echo arrival
                            // fields.
                            if (tcp.SourcePort == captureGame.LocalPort
                                && tcp.DestinationPort == captureGame.RemotePort
                                && tcp.PayloadData.Length != 0)
                            {
                                Latency.OnOutgoing(latencyConnection, tcp.SequenceNumber, latencyNowMs);
                            }
                            else if (inbound)
                            {
                                lock (Decoder)
                                {
                                    _echoConnection = latencyConnection;
                                    _echoArrivalMs = latencyNowMs;
                                    _echoArrivalUtc = raw.Timeval.Date;
                                }
                            }

                            if (_pingDiagnostic && DateTime.UtcNow < _diagnosticUntil)
                            {
                                int payloadLength = tcp.PayloadData.Length;
                                // Only payloads of 1 to 128 bytes are sampled into the log.
                                if (payloadLength > 0 && payloadLength <= 128)
                                {
                                    LogTcpSample(
                                        captureGame,
                                        ip.SourceAddress,
                                        tcp.SourcePort,
                                        ip.DestinationAddress,
                                        tcp.DestinationPort,
                                        tcp.PayloadData,
                                        raw.Timeval.Date);
                                }
                            }
                        }
                        else
                        {
                            // Traffic that is not on a game connection but matches FindUpstream is
                            // used only for ping measurement here.
                            GameConnectionMonitor.GameConnection? upstream =
                                _gameConnections.FindUpstream(ip.SourceAddress.ToString(),
                                    tcp.SourcePort, ip.DestinationAddress.ToString(),
                                    tcp.DestinationPort);
                            if (upstream is not null)
                            {
                                ObserveTcp(upstream, key, ip.SourceAddress, tcp.SourcePort,
                                    ip.DestinationAddress, tcp.DestinationPort, tcp);
                            }
                        }

                        string stream = Decoder.Stream;

                        // Any payload from the game server's port, or a payload on the followed
                        // stream in this direction, counts as stream activity for StreamActive and
                        // Rescan.
                        bool gameServerPacket = captureGame is not null
                            && tcp.SourcePort == captureGame.RemotePort;
                        if ((stream == source + "->" + destination || gameServerPacket)
                            && tcp.PayloadData.Length != 0)
                        {
                            lock (_sync)
                            {
                                _lastServerAt = DateTime.Now;
                            }
                        }

                        // Packets with no payload stop here, after they have served the ping and
                        // latency measurements.
                        if (tcp.PayloadData.Length == 0)
                        {
                            return;
                        }

                        if (captureGame is not null && tcp.SourcePort == captureGame.RemotePort)
                        {
                            ServerOnline.Observe(tcp.PayloadData);
                        }

                        if (_pingDiagnostic && captureGame is not null
                            && DateTime.UtcNow < _diagnosticUntil)
                        {
                            // The diagnostic decoder gets both directions of game traffic,
                            // labelled by whether the source port is the server's.
                            _diagnosticDecoder.Feed(ip.SourceAddress.ToString(), tcp.SourcePort,
                                ip.DestinationAddress.ToString(), tcp.DestinationPort,
                                tcp.SequenceNumber, tcp.PayloadData, raw.Timeval.Date, enabled: true,
                                tcp.SourcePort == captureGame.RemotePort ? "server->client" : "client->server",
                                forward: true);
                        }

                        // Once game sockets are known, traffic on other connections is not fed;
                        // with none known, it is fed below with enabled false.
                        if (captureGame is null && _gameConnections.HasGameSockets())
                        {
                            return;
                        }

                        // Echo filtering applies only to game connections, so non-game loopback
                        // traffic never enters the shared dictionary.
                        if (captureGame is not null
                            && LoopbackEcho(ip.SourceAddress, ip.DestinationAddress, key, tcp.PayloadData, raw.Timeval.Date))
                        {
                            return;
                        }

                        lock (Decoder)
                        {
                            // Decoding is enabled for the followed stream or server packets, and
                            // forward is set only for server packets; the direction label is
                            // always "incoming".
                            Decoder.Feed(ip.SourceAddress.ToString(), tcp.SourcePort,
                                ip.DestinationAddress.ToString(), tcp.DestinationPort,
                                tcp.SequenceNumber, tcp.PayloadData, raw.Timeval.Date,
                                enabled: monitoredGame || gameServerPacket, "incoming",
                                forward: gameServerPacket);
                        }

                        if (Decoder.Stream.Length > 0)
                        {
                            Status = Lang.L("CaptureStream", 
                                device.Description, Decoder.Stream, Decoder.OwnName) +
                                (_diagnostic.Length == 0 ? "" : "; " + _diagnostic);
                        }
                    }
                    catch
                    {
                        // A damaged frame cannot take the capture down.
                    }
                };

                // Opened in promiscuous mode with a 10 ms read timeout. If Open or StartCapture
                // throws, the device never enters _open, so the next rescan tries it again.
                device.Open(new DeviceConfiguration
                {
                    Mode = DeviceModes.Promiscuous | DeviceModes.MaxResponsiveness,
                    ReadTimeout = 10
                });
                device.StartCapture();
                lock (_devices)
                {
                    _devices.Add(device);
                    _open.Add(device.Name);
                }
            }
            catch
            {
                // Another owner, or the adapter left; try next scan.
                try
                {
                    device.Close();
                }
                catch
                {
                }
            }
        }

        int total;
        lock (_devices)
        {
            total = _devices.Count;
        }

        // The search message is shown only while no stream has been chosen, so it does not
        // overwrite the stream status.
        if (total > 0 && Decoder.Stream.Length == 0)
        {
            Status = Lang.L("CaptureSearch", total);
        }
    }

    /// <summary>
    /// Logs packets of at most 128 bytes, with both opcode bytes in hex, only within the diagnostic
    /// window.
    /// </summary>
    private void LogProtocolPacket(byte op1, byte op2, int size, string direction, DateTime at)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil || size > 128)
        {
            return;
        }

        try
        {
            File.AppendAllText(_pingLogPath,
                $"{at:O} protocol dir={direction} opcode={op1:X2} {op2:X2} size={size}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics cannot affect tracker capture.
        }
    }

    /// <summary>
    /// Window-checked on each call because decoder events can arrive after the diagnostic period
    /// ends.
    /// </summary>
    private void LogCubeEvent(PacketDecoder.Cube cube)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil)
        {
            return;
        }

        try
        {
            File.AppendAllText(_pingLogPath,
                $"{cube.When:O} cube state={cube.State} entity={cube.Entity} id={cube.Id} dark={cube.Dark} " +
                $"xyz={cube.X:0.##},{cube.Y:0.##},{cube.Z:0.##} openedByUs={cube.OpenedByUs}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics cannot affect tracker capture.
        }
    }

    private void LogPacketDetail(string detail)
    {
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil)
        {
            return;
        }

        try
        {
            // Uses the local write time rather than a capture time; write failures are swallowed.
            File.AppendAllText(
                _pingLogPath,
                $"{DateTime.Now:O} {detail}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics cannot affect tracker capture.
        }
    }

    /// <summary>
    /// Logs one sample per direction and payload size per second of capture time, with the first 12
    /// payload bytes in hex. Example: 40-byte server packets at 0.0, 0.5 and 1.2 s log the first
    /// and the third.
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
        if (!_pingDiagnostic || DateTime.UtcNow >= _diagnosticUntil)
        {
            return;
        }

        string direction = sourcePort == gameConnection.RemotePort
            ? "server->client"
            : "client->server";
        int total = payload.Length;
        if (total > 128)
        {
            return;
        }

        string sampleKey = $"{direction}:{total}";
        lock (_sync)
        {
            if (_diagnosticLastSample.TryGetValue(sampleKey, out DateTime lastAt)
                && (at - lastAt).TotalSeconds < 1)
            {
                return;
            }

            _diagnosticLastSample[sampleKey] = at;
        }

        string prefix = Convert.ToHexString(payload.AsSpan(0, Math.Min(payload.Length, 12)));
        try
        {
            File.AppendAllText(_pingLogPath,
                $"{at:O} tcp dir={direction} size={total} prefix={prefix} " +
                $"process={gameConnection.Process} ip={gameConnection.RemoteAddress} " +
                $"port={gameConnection.RemotePort}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics cannot affect tracker capture.
        }
    }

    // Round trip from an outgoing payload to the acknowledgment that
    // covers it, measured on the stopwatch; the fastest sample of the
    // last 10 seconds is the TCP ping.
    private void ObserveTcp(GameConnectionMonitor.GameConnection connection, string key,
        IPAddress source, ushort sourcePort, IPAddress destination, ushort destinationPort,
        TcpPacket tcp)
    {
        // Outgoing means the packet goes from the connection's local port to its remote port;
        // every other packet is treated as possibly acknowledging.
        bool localToRemote = sourcePort == connection.LocalPort
            && destinationPort == connection.RemotePort;
        // The timestamp is taken before waiting for the lock, so contention does not inflate the
        // round trip.
        long now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            // Connections to remote ports 80 or 443 are skipped entirely, including the endpoint
            // description.
            if ((connection.RemotePort == 80 || connection.RemotePort == 443))
            {
                return;
            }

            // The first connection whose process is not "booster" sets the description. It always
            // appends to tracker-ping.log in the data folder, whatever logName was given, and it
            // also replaces Status.
            if (_diagnostic.Length == 0 && connection.Process != "booster")
            {
                _diagnostic = $"Ping endpoint: process={connection.Process}, " +
                    $"ip={connection.RemoteAddress}, port={connection.RemotePort}" +
                    (connection.RemoteAddress is not null
                        && IPAddress.IsLoopback(connection.RemoteAddress)
                        ? " (local VPN/accelerator entry; ping = the game's own echo through it, not this hop)"
                        : "");
                try
                {
                    string directory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DBAion2");
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, "tracker-ping.log"),
                        $"{DateTime.Now:O} {_diagnostic}{Environment.NewLine}");
                }
                catch
                {
                }

                System.Diagnostics.Trace.WriteLine(_diagnostic);
                Status = _diagnostic;
            }
            // For a loopback remote, no TCP round trip is measured; ping then comes only from the
            // decoder.
            if (connection.RemoteAddress is not null
                && IPAddress.IsLoopback(connection.RemoteAddress))
            {
                return;
            }

            if (localToRemote && tcp.PayloadData.Length != 0)
            {
                // Example: sequence 1000 with 200 payload bytes expects acknowledgment 1200; a SYN
                // adds one. The uint addition wraps past 2^32.
                uint expected = tcp.SequenceNumber + (uint)tcp.PayloadData.Length +
                    (tcp.Synchronize ? 1u : 0u);
                _pendingTcp[key] = (expected, now);
            }
            else if (!localToRemote)
            {
                uint acknowledgment = tcp.AcknowledgmentNumber;
                // The reply is matched by the reversed key. The signed difference accepts
                // acknowledgments at or past the expected number across wraparound; expected
                // 4294967290 and acknowledgment 5 differ by 11.
                if (_pendingTcp.TryGetValue($"{destination}:{destinationPort}->{source}:{sourcePort}",
                        out var sent) && (int)(acknowledgment - sent.Sequence) >= 0)
                {
                    double millis = (now - sent.Sent) * 1000.0 / Stopwatch.Frequency;
                    // The pending entry is removed even when the sample is rejected, so each
                    // payload yields at most one sample.
                    _pendingTcp.Remove($"{destination}:{destinationPort}->{source}:{sourcePort}");
                    // Round trips under 5 ms or over 2000 ms are discarded.
                    if (millis >= 5 && millis <= 2000)
                    {
                        DateTime observed = DateTime.UtcNow;
                        _tcpSamples.Enqueue((observed, millis));
                        // Samples older than 10 seconds are dropped before taking the minimum.
                        // Samples of 42.3, 38.7 and 51 ms give a ping of 39.
                        while (_tcpSamples.TryPeek(out var sample)
                            && (observed - sample.Observed).TotalSeconds > 10)
                        {
                            _tcpSamples.Dequeue();
                        }

                        _tcpPingMs = Math.Round(_tcpSamples.Min(x => x.Millis));
                        _tcpPingAt = observed;
                    }
                }
            }
        }
    }

    /// <summary>
    /// _disposed is set under the device lock, so later rescans and device openings skip work.
    /// Devices are closed after releasing the lock, and the comparison capture is disposed last.
    /// </summary>
    public void Dispose()
    {
        _diagnosticDecoder.PacketObserved -= LogProtocolPacket;
        _diagnosticDecoder.DiagnosticObserved -= LogPacketDetail;
        _diagnosticDecoder.CubeObserved -= LogCubeEvent;
        _rescan?.Dispose();
        List<ICaptureDevice> devices;
        lock (_devices)
        {
            _disposed = true;
            devices = _devices.ToList();
            _devices.Clear();
            _open.Clear();
        }

        foreach (ICaptureDevice device in devices)
        {
            CloseQuietly(device);
        }

        _comparison?.Dispose();
    }

    /// <summary>
    /// Stop and close are attempted separately, so a failure to stop does not prevent the close.
    /// </summary>
    private static void CloseQuietly(ICaptureDevice device)
    {
        try
        {
            device.StopCapture();
        }
        catch
        {
        }

        try
        {
            device.Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses its own dictionary, so instance state is untouched; any mismatch throws with the
    /// expected rules in the message.
    /// </summary>
    internal static void LoopbackEchoSelfTest()
    {
        var seen = new Dictionary<(int Length, int Hash), (DateTime At, string Connection)>();
        IPAddress loopback = IPAddress.Loopback;
        DateTime now = DateTime.UtcNow;
        byte[] payload = [0x04, 0x38, 1, 2, 3];
        // First copy recorded (not an echo), second (different
        // connection, 40 ms) recognized, same connection free.
        if (LoopbackEcho(seen, loopback, loopback, "a", payload, now)
            || !LoopbackEcho(seen, loopback, loopback, "b", payload, now.AddMilliseconds(40))
            || LoopbackEcho(seen, loopback, loopback, "a", payload, now.AddMilliseconds(60))
            // Past the 100 ms window, kept.
            || LoopbackEcho(seen, loopback, loopback, "b", payload, now.AddMilliseconds(400))
            // Not loopback, never treated as internal.
            || LoopbackEcho(seen, IPAddress.Parse("10.0.0.2"), loopback, "c", payload,
                now.AddMilliseconds(401)))
        {
            throw new Exception("Loopback echo: a copy on another connection within 100 ms is dropped; the same connection, later or non-loopback are kept");
        }
    }
}
