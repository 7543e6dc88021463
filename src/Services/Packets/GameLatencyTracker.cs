using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDropTracker.Services.Packets;

// Turns the passive echo stamp into a round-trip number the HUD can show.
//
// The echo message carries at least 12 bytes: the opcode bytes 03 36, two zero
// bytes, then an 8-byte stamp. Only positive stamps are used, and each stamp is
// counted once per connection.
//
// Outgoing packets are recorded per connection with the instant they were sent.
// For every echo, each outgoing packet sent no later than the echo arrived and at
// most one second before it yields a candidate offset (stamp minus send instant).
// The offset is locked only when exactly one candidate is supported by at least
// two of the recent echoes within a millisecond. Once locked, the nearest
// candidate within three milliseconds follows the offset; three misses in a row
// clear the lock. The round trip is the arrival instant minus the matched send
// instant.
sealed class GameLatencyTracker
{
    private readonly object _gate = new();
    private readonly Dictionary<string, State> _states = new();
    private LinkedList<(double Mono, uint Sequence)> _outgoing = new();

    const double WindowMs = 1_000;
    const double LockToleranceMs = 1;
    const double TrackToleranceMs = 3;
    const double KeepOutgoingMs = 30_000;
    const double StaleAfterMs = 30_000;
    const int MaxOutgoing = 4096;
    const int LockSupport = 2;
    const int MissesBeforeRelock = 3;
    const int RecentEchoes = 5;

    long _generation;

    /// <summary>
    /// Records one outgoing packet. Calls must come in rising time per connection for Trim to age
    /// out correctly.
    /// </summary>
    internal void OnOutgoing(string connection, uint sequence, double monotonicMs)
    {
        lock (_gate)
        {
            var s = For(connection, monotonicMs);
            // A sequence still held in history is a retransmit and is ignored.
            if (!s.OutgoingSeq.Add(sequence)) return;
            s.Outgoing.AddLast((monotonicMs, sequence));
            Trim(s, monotonicMs);
        }
    }

    internal void OnEcho(string connection, ReadOnlySpan<byte> message,
        double arrivalMonotonicMs, DateTime arrivalUtc)
    {
        if (message.Length < 12 || message[0] != 0x03 || message[1] != 0x36
            || message[2] != 0 || message[3] != 0) return;
        // Read in the machine's byte order, which is little-endian on the usual platforms.
        var stamp = BitConverter.ToInt64(message.Slice(4, 8));
        if (stamp <= 0) return;
        lock (_gate)
        {
            var s = For(connection, arrivalMonotonicMs);
            if (!s.Echoes.Add(stamp)) return;
            // Clearing bounds the set at 256 stamps, but afterwards a stamp seen before the clear
            // counts as new again.
            if (s.Echoes.Count > 256) s.Echoes.Clear();
            Trim(s, arrivalMonotonicMs);

            var candidates = new List<(double Offset, double Send)>();
            foreach (var o in s.Outgoing)
            {
                var send = o.Mono;
                if (send > arrivalMonotonicMs) continue;
                if (arrivalMonotonicMs - send > WindowMs) continue;
                candidates.Add((stamp - send, send));
            }

            double? send_ = null;
            if (s.Offset is { } known)
            {
                // NaN stands in for "no candidate" so an empty window falls through to the miss
                // branch.
                var best = candidates.Count == 0 ? (Offset: double.NaN, Send: double.NaN)
                    : candidates.MinBy(c => Math.Abs(c.Offset - known));
                if (!double.IsNaN(best.Offset) && Math.Abs(best.Offset - known) <= TrackToleranceMs)
                {
                    s.Offset = best.Offset;
                    send_ = best.Send;
                    s.Misses = 0;
                }
                else if (++s.Misses >= MissesBeforeRelock)
                {
                    s.Offset = null;
                    s.Recent.Clear();
                }
            }

            if (s.Offset is null)
            {
                // Support counts earlier echoes in Recent that have any candidate within 1 ms.
                // This echo joins Recent only after scoring, so the earliest lock is on the third
                // agreeing echo.
                var rounded = candidates
                    .Select(c => (C: c, Support: s.Recent.Count(old => old.Any(o => Math.Abs(o.Offset - c.Offset) <= LockToleranceMs))))
                    .ToList();
                var top = rounded.Count == 0 ? 0 : rounded.Max(x => x.Support);
                var winners = rounded.Where(x => x.Support == top).ToList();
                // A tie for top support locks nothing, so no offset is picked arbitrarily.
                if (top >= LockSupport && winners.Count == 1)
                {
                    s.Offset = winners[0].C.Offset;
                    send_ = winners[0].C.Send;
                    s.Misses = 0;
                }
                s.Recent.Add(candidates);
                if (s.Recent.Count > RecentEchoes) s.Recent.RemoveAt(0);
            }

            if (send_ is { } sentAt)
            {
                // Rounded to whole milliseconds, e.g. sent at 30000 and echoed at 30056 gives 56.
                s.Last = new LatencyReading(Math.Round(arrivalMonotonicMs - sentAt), DateTime.UtcNow,
                    LatencySource.MatchedGameTimestamp, s.Generation);
                s.LastAtMonotonic = arrivalMonotonicMs;
            }
        }
    }

    /// <summary>
    /// Returns the newest reading from any connection that is under 30 s old, otherwise an empty
    /// reading with the latest generation.
    /// </summary>
    internal LatencyReading Current(double nowMonotonicMs)
    {
        lock (_gate)
        {
            State? best = null;
            foreach (var s in _states.Values)
            {
                if (double.IsNaN(s.LastAtMonotonic)) continue;
                // For example, a reading taken at 50061.5 is stale when queried at 80062, because
                // 30000.5 exceeds 30000.
                if (nowMonotonicMs - s.LastAtMonotonic > StaleAfterMs) continue;
                if (best is null || s.LastAtMonotonic > best.LastAtMonotonic) best = s;
            }
            return best?.Last ?? LatencyReading.None(_generation);
        }
    }

    sealed class State
    {
        public double? Offset;
        public int Misses;
        public readonly LinkedList<(double Mono, uint Sequence)> Outgoing = new();
        public readonly HashSet<uint> OutgoingSeq = new();
        public readonly HashSet<long> Echoes = new();
        public readonly List<List<(double Offset, double Send)>> Recent = new();
        public LatencyReading Last;
        /// <summary>
        /// NaN until the first matched echo, so Current skips connections with no reading.
        /// </summary>
        public double LastAtMonotonic = double.NaN;
        /// <summary>
        /// Refreshed on every touch and used for 60 s eviction.
        /// </summary>
        public double SeenAtMonotonic;
        public long Generation;
    }

    State For(string connection, double now)
    {
        if (!_states.TryGetValue(connection, out var s))
        {
            // Connections unseen for 60 s are evicted only when a new connection first appears.
            foreach (var dead in _states.Where(x => now - x.Value.SeenAtMonotonic > 60_000)
                                        .Select(x => x.Key).ToArray())
                _states.Remove(dead);
            // Each new connection gets a fresh generation, and its placeholder reading carries it.
            _states[connection] = s = new State { Generation = ++_generation, Last = LatencyReading.None(_generation) };
        }
        s.SeenAtMonotonic = now;
        // Always points at the Outgoing list of the connection touched last; SelfTest reads it to
        // check the cap.
        _outgoing = s.Outgoing;
        return s;
    }

    static void Trim(State state, double now)
    {
        // Assumes entries were appended in rising time. Age trimming stops at the first unexpired
        // entry, while the 4096 cap always holds.
        while (state.Outgoing.First is { } first &&
               (now - first.Value.Mono > KeepOutgoingMs || state.Outgoing.Count > MaxOutgoing))
        {
            // Keeps OutgoingSeq in step so a trimmed sequence number is accepted again later.
            state.OutgoingSeq.Remove(first.Value.Sequence);
            state.Outgoing.RemoveFirst();
        }
    }

    // Synthetic rounds: 30 noise packets around each request, then the request and
    // its echo, all under the same 12-byte echo layout.
    internal static void SelfTest()
    {
        static byte[] Echo(long stamp)
        {
            var m = new byte[20]; m[0] = 0x03; m[1] = 0x36;
            BitConverter.GetBytes(stamp).CopyTo(m, 4);
            return m;
        }
        var utc = new DateTime(2026, 10, 20, 12, 0, 0, DateTimeKind.Utc);

        var t = new GameLatencyTracker();
        uint seq = 0;
        // Each round surrounds the request with other outgoing packets in the second
        // before it and up to the echo's arrival.
        double? Round(GameLatencyTracker tracker, string connection, double send, double rtt, double noiseStep)
        {
            // Seeded, so each round's noise is repeatable.
            var rng = new Random((int)noiseStep);
            for (var i = 0; i < 30; i++)
            {
                var marked = send - 950 + rng.NextDouble() * (950 + rtt);
                // Noise within 3 ms of the request is dropped so it cannot compete within the
                // tracking tolerance.
                if (Math.Abs(marked - send) > 3) tracker.OnOutgoing(connection, ++seq, marked);
            }
            tracker.OnOutgoing(connection, ++seq, send);
            tracker.OnEcho(connection, Echo((long)send + 0x075BC_D15), send + rtt, utc);
            return tracker.Current(send + rtt).Milliseconds;
        }
        var locks = new[]
        {
            Round(t, "a", 10_000, 57, 37), Round(t, "a", 20_000, 58, 41),
            Round(t, "a", 30_000, 56, 43),
        };
        // The first two rounds cannot lock, because a lock needs two earlier supporting echoes.
        if (locks[0] is not null || locks[1] is not null || locks[2] != 56)
            throw new Exception("latency: lock after three echoes (" + string.Join(",", locks) + ")");
        if (Round(t, "a", 40_000, 95, 39) != 95) throw new Exception("latency: spike");
        // Truncating the 1.5 ms send moves the offset by 0.5 ms, which stays within tracking
        // tolerance.
        if (Round(t, "a", 50_001.5, 60, 47) != 60) throw new Exception("latency: drift not followed");

        // A repeated echo must not change the reading.
        t.OnEcho("a", Echo(0x075C_9066), 50_500, utc);
        if (t.Current(50_500).Milliseconds != 60) throw new Exception("latency: duplicate echo");

        // An outgoing packet on another connection must not erase this one's reading.
        t.OnOutgoing("b", 1, 50_600);
        if (t.Current(50_600).Milliseconds != 60) throw new Exception("latency: another connection wiped the ping");

        // A reading older than the stale limit is not shown.
        if (t.Current(80_062).Source != LatencySource.Unavailable) throw new Exception("latency: stale value shown");

        // A fresh tracker locks once enough echoes agree.
        var d = new GameLatencyTracker();
        double? eq = null;
        for (var i = 0; i < 4; i++) eq = Round(d, "k", 1_000_000 + i * 10_000, 70, 29 + i * 4);
        if (eq != 70) throw new Exception("latency: skew-independent lock");
        // A message shorter than 12 bytes is ignored.
        d.OnEcho("k", new byte[] { 0x03, 0x36, 0, 0 }, 1_100_000, utc);
        // A nonzero result byte is rejected.
        var notice = Echo(5); notice[2] = 1;
        d.OnEcho("k", notice, 1_100_000, utc);
        // A negative stamp is rejected.
        d.OnEcho("k", Echo(-1), 1_100_000, utc);
        if (d.Current(1_030_070).Milliseconds != 70) throw new Exception("latency: invalid echo accepted");

        // The outgoing history has to cap, not grow with the capture.
        var many = new GameLatencyTracker();
        for (uint i = 0; i < 10_000; i++) many.OnOutgoing("m", i, i);
        if (many._outgoing.Count > 4096) throw new Exception("latency: outgoing buffer unbounded");
    }
}
