/*
 * Holds the current PRO grant as a key, a deadline on a monotonic elapsed-time clock and an epoch
 * number. Apply turns each server answer into a new grant or clears it, under a lock, while the
 * properties read the grant through volatile reads. A still-live grant refreshed for the same key
 * keeps its epoch. A refusal, a renewal after expiry or a key change advances it, so work tagged
 * with an epoch can tell that its authority was replaced.
 */
using System;
using System.Threading;

namespace AionDropTracker.Services;

/// <summary>
/// Runtime PRO entitlement. A licence refusal yields no grant, and an
/// unreachable server only keeps access until the verified deadline.
/// Startup never trusts persisted settings as an entitlement.
/// </summary>
internal sealed class ProAccessSession
{
    /// <summary>
    /// The shared instance measures time from stopwatch timestamp zero, so deadlines follow the
    /// monotonic high-resolution counter rather than wall-clock time.
    /// </summary>
    internal static ProAccessSession Current { get; } = new(() => System.Diagnostics.Stopwatch.GetElapsedTime(0));
    private readonly Func<TimeSpan> elapsed;
    /// <summary>
    /// Grants are immutable and swapped whole, so a reader never pairs one grant's key with
    /// another's deadline or epoch.
    /// </summary>
    private sealed record Grant(string Key, TimeSpan Deadline, long Epoch);
    private Grant? _grant;
    private long _epoch;
    private readonly object _gate = new();

    // An elapsed-time clock deliberately cannot be affected by DateTime
    // manipulation.
    public ProAccessSession(Func<TimeSpan> elapsed) => this.elapsed = elapsed;

    internal bool Allowed
    {
        // The comparison is strict, so at exactly the deadline access is already denied.
        get { var grant = Volatile.Read(ref _grant); return grant is not null && elapsed() < grant.Deadline; }
    }
    // The generation is bumped when authority is destroyed or replaced.
    // Same-grant reconnect refreshes keep queued/running rowing uninterrupted.
    internal long Epoch => Volatile.Read(ref _grant)?.Epoch ?? Interlocked.Read(ref _epoch);
    internal string Key => Volatile.Read(ref _grant)?.Key ?? "";
    internal TimeSpan Remaining
    {
        get { var grant = Volatile.Read(ref _grant); return grant is null ? TimeSpan.Zero : TimeSpan.FromTicks(Math.Max(0, (grant.Deadline - elapsed()).Ticks)); }
    }

    // Called after a server answer. The deadline is capped by the offline
    // grace; a refresh of the same live key keeps its epoch.
    internal void Apply(string key, License.Answer answer)
    {
        lock (_gate)
        {
            // Without an Until the full offline grace applies. Otherwise the server's remaining
            // time is measured against ServerNow, or the local clock when ServerNow is absent, and
            // clamped to zero through the grace. For example, an Until of 101000 against a
            // ServerNow of 100000 gives 1000 ms when the grace is longer.
            var deadline = License.OfflineGrace; if (answer.Until is { } until) deadline = TimeSpan.FromMilliseconds(Math.Max(0, Math.Min(License.OfflineGrace.TotalMilliseconds, until - (answer.ServerNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))));
            if (!answer.Valid || string.IsNullOrWhiteSpace(key) || deadline <= TimeSpan.Zero)
            {
                // Clearing the grant makes Epoch fall back to the counter, and the increment gives
                // it a value no earlier grant carried.
                Volatile.Write(ref _grant, null); Interlocked.Increment(ref _epoch); return;
            }
            var current = _grant;
            // An expired grant takes a new epoch even for the same key, and so does any different
            // key.
            var epoch = current is not null && elapsed() < current.Deadline && string.Equals(current.Key, key, StringComparison.OrdinalIgnoreCase) ? current.Epoch : Interlocked.Increment(ref _epoch);
            Volatile.Write(ref _grant, new Grant(key, elapsed() + deadline, epoch));
        }
    }

    internal static void SelfTest()
    {
        var now = TimeSpan.Zero;
        // The closure captures the local now, so each later assignment moves the session's clock.
        var session = new ProAccessSession(() => now);
        void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        Check(!session.Allowed, "A fresh session trusted unsigned cached settings");
        session.Apply("key", new License.Answer(false, null, null, "revoked", null, false, null, null));
        Check(!session.Allowed, "A refused key enabled PRO");
        session.Apply("key", new License.Answer(true, 101000, null, null, null, false, null, 100000));
        var verified = session.Epoch; Check(session.Allowed, "Server validation did not enable PRO");
        now = TimeSpan.FromMilliseconds(999); Check(session.Allowed, "Grant expired before its deadline");
        now = TimeSpan.FromMilliseconds(1000); Check(!session.Allowed, "Grant continued at its expiry deadline");
        // The grant expired at 1000 ms, so renewing the same key must not reuse its epoch.
        session.Apply("key", new License.Answer(true, null, null, null, null, false, null, null)); Check(session.Epoch != verified, "Expired queue generation was reused");
        var stable = session.Epoch; session.Apply("key", new License.Answer(true, null, null, null, null, false, null, null)); Check(session.Epoch == stable, "Routine successful refresh invalidated current operations");
        // With no Until, the grant lasted exactly one grace from 1000 ms, so this lands on its
        // deadline.
        now += License.OfflineGrace; Check(!session.Allowed, "Offline grace never expired");
        session.Apply("other", new License.Answer(true, null, null, null, null, false, null, null)); Check(session.Allowed && session.Epoch != stable, "New key reused old authorization");
        session.Apply("other", new License.Answer(false, null, null, "revoked", null, false, null, null)); Check(!session.Allowed, "Revocation retained a live grant");
        Console.WriteLine("PRO session PASSED: unsigned startup denied; server grant, exact expiry, offline grace and queue epochs verified.");
    }
}
