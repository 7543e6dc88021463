/*
 * Samples a DPS service's health and, when capture reports "ok", its fight state, then publishes
 * the pair as one immutable snapshot that every reader of Current receives by reference. A
 * generation counter and an identity key, guarded by one lock, are read when a poll starts.
 * SetIdentity and Invalidate bump the generation and drop the snapshot, so Publish rejects any
 * response that began before the change. An interlocked flag makes a poll that overlaps a running
 * one return at once instead of queueing. ValidateState filters the state before it is published,
 * and SelfTest checks these rules.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AionDropTracker.Services
{
    internal sealed record DpsCast(
        double OffsetMs,
        long SkillCode,
        long Damage,
        bool Crit);

    internal sealed record DpsBuffInterval(
        double StartOffsetMs,
        double EndOffsetMs,
        long SkillCode,
        long SourceId);

    internal sealed record DpsBossCast(
        double OffsetMs,
        long SkillCode,
        string? Name = null,
        long? SourceId = null);

    /// <summary>One complete health+state sample, shared by the bar and its popup.</summary>
    internal sealed record DpsViewSnapshot(
        long Generation,
        DateTimeOffset ObservedAt,
        DpsHealth Health,
        DpsState? State,
        string IdentityKey);

    /// <summary>
    /// Single bounded DPS sampler. An already-running sample collapses duplicate
    /// polls, and the prior immutable pair stays visible until a new pair has been
    /// observed.
    /// </summary>
    internal sealed class DpsSnapshotCoordinator
    {
        /// <summary>
        /// Guards _generation, _identityKey and _current together, so Publish's check and its
        /// replacement of _current happen as one step.
        /// </summary>
        private readonly object _gate = new();
        private readonly DpsService? _service;
        private readonly Func<int, string?>? _npcName;
        private long _generation;
        /// <summary>
        /// 0 while idle and 1 while a poll runs; it is set by Interlocked.Exchange and cleared in
        /// PollAsync's finally block.
        /// </summary>
        private int _polling;
        /// <summary>
        /// The empty start value never equals a built key, which always contains "|", so the first
        /// SetIdentity call always bumps the generation.
        /// </summary>
        private string _identityKey = "";
        private DpsViewSnapshot? _current;

        public DpsSnapshotCoordinator(DpsService? service, Func<int, string?>? npcName = null)
        {
            _service = service;
            _npcName = npcName;
        }

        internal DpsViewSnapshot? Current
        {
            get { lock (_gate) return _current; }
        }

        private long Generation { get { lock (_gate) return _generation; } }
        private string IdentityKey { get { lock (_gate) return _identityKey; } }

        internal void SetIdentity(string? name, int server)
        {
            // Example: name " self " on server 33 gives "33|SELF", and a null name gives "33|"; an
            // unchanged key returns early, leaving the generation and the snapshot alone.
            var key = $"{server}|{(name ?? "").Trim().ToUpperInvariant()}";
            lock (_gate)
            {
                if (string.Equals(key, _identityKey, StringComparison.Ordinal)) return;
                _identityKey = key;
                _generation++;
                _current = null;
            }
        }

        /// <summary>A local collection clear is the one immediate exception to the shared cadence.</summary>
        internal void Invalidate()
        {
            lock (_gate) { _generation++; _current = null; }
        }

        internal async Task PollAsync()
        {
            // Exchange returns the previous flag, so a nonzero value means another poll is
            // running; this call then returns without sampling and without awaiting that poll.
            if (Interlocked.Exchange(ref _polling, 1) != 0) return;
            long generation; string identity;
            // Captured before any await so Publish can tell whether a clear or an identity change
            // happened while the service calls were in flight.
            lock (_gate) { generation = _generation; identity = _identityKey; }
            try
            {
                var health = await _service!.Health().ConfigureAwait(false);
                // State is requested only when Capture is exactly "ok"; any other status publishes
                // health with a null state.
                var state = health.Capture == "ok"
                    ? await _service.State().ConfigureAwait(false)
                    : null;
                state = ValidateState(state, _npcName);
                Publish(generation, identity, new DpsViewSnapshot(
                    generation, DateTimeOffset.UtcNow, health, state, identity));
            }
            catch
            {
                // Any exception from the service calls or from validation replaces the snapshot
                // with an "unavailable" health and no state instead of keeping old data, still
                // subject to the generation check.
                Publish(generation, identity, new DpsViewSnapshot(
                    generation, DateTimeOffset.UtcNow,
                    new DpsHealth(null, "unavailable", null, false, null, null), null, identity));
            }
            finally
            {
                // Released only after Publish, so a new poll cannot start until this one's result
                // is either stored or dropped.
                Volatile.Write(ref _polling, 0);
            }
        }

        /// <summary>
        /// Example: a poll reads generation 3, then Invalidate raises it to 4; the late response
        /// then fails the comparison, returns false and leaves _current null.
        /// </summary>
        private bool Publish(long generation, string identity, DpsViewSnapshot snapshot)
        {
            lock (_gate)
            {
                if (_generation != generation || !string.Equals(_identityKey, identity, StringComparison.Ordinal))
                    return false;
                _current = snapshot;
                return true;
            }
        }

        /// <summary>
        /// An active state needs a target and own or party damage. A target without a known name is
        /// renamed through the npcName lookup by NpcId. The state is dropped only when the name is
        /// still unknown and there is no positive NpcId.
        /// </summary>
        private static DpsState? ValidateState(DpsState? state, Func<int, string?>? npcName)
        {
            if (state == null) return null;
            if (state.Active)
            {
                // Re-check the actual values at the display boundary so a stale or
                // unexpected frame can never become a party record.
                if (state.Target == null || !FightRecordPolicy.HasOwnOrPartyDamage(state))
                    return null;
            }
            var target = state.Target;
            if (target == null) return state;
            var name = target.Name;
            if (!FightRecordPolicy.KnownTarget(name) &&
                target.NpcId is > 0 && npcName != null)
                name = npcName((int)Math.Clamp(target.NpcId.Value, 0, int.MaxValue)) ?? name;
            if (!FightRecordPolicy.KnownTarget(name) && target.NpcId is not > 0)
                return null;
            // Returns a copy built with with-expressions, so the service's record is not modified.
            return state with { Target = target with { Name = name } };
        }

        internal static void SelfTest()
        {
            // A null service works here because SelfTest never calls PollAsync.
            var c = new DpsSnapshotCoordinator(null);
            c.SetIdentity("Self", 33);
            var state = new DpsState("fight-one", true, null, 5d,
                new DpsTarget("Target", 1, false, null, null, false, false, null), 10L,
                new DpsPlayer[]
                {
                    new(1, "Self", 1, "Gladiator", true, false, 10L, 2d, 1d, 1L,
                        null, 10L, null, null, 0L, 0L, 0d, null, null),
                }, null, false, null, null);
            // A stale party-origin frame must not overwrite display state after
            // the user disables nearby damage. Rebuilt state cannot satisfy the
            // coordinator's independent HasOwnOrPartyDamage boundary check.
            var nearbyOnly = state with
            {
                Players = new DpsPlayer[]
                {
                    state.Players[0] with { IsSelf = false, InParty = false },
                },
                FightId = "nearby-only",
            };
            if (ValidateState(state, null)?.FightId != "fight-one" ||
                ValidateState(nearbyOnly, null) != null)
                throw new Exception("Coordinator accepted nearby-only damage or rejected own damage");
            // Reads the live generation and key so this Publish call passes the staleness check.
            var generation = c.Generation;
            var identity = c.IdentityKey;
            var snapshot = new DpsViewSnapshot(generation, DateTimeOffset.UtcNow,
                new DpsHealth("test", "ok", null, true, null, null), state, identity);
            if (!c.Publish(generation, identity, snapshot) || !ReferenceEquals(c.Current, snapshot))
                throw new Exception("Coordinator did not publish the shared immutable live snapshot");
            var firstView = c.Current;
            var secondView = c.Current;
            if (!ReferenceEquals(firstView, secondView))
                throw new Exception("DPS views do not share one snapshot instance");
            // Invalidate moves the generation past the captured one, so republishing the old
            // snapshot must fail.
            c.Invalidate();
            if (c.Current != null ||
                c.Publish(generation, identity, snapshot with { State = state with { FightId = "old-response" } }))
                throw new Exception("Late service response crossed the clear generation");
            // Changing the server from 33 to 34 turns the key "33|SELF" into "34|SELF", which must
            // clear the snapshot.
            c.SetIdentity("Self", 34);
            if (c.Current != null)
                throw new Exception("Identity/server change retained the previous snapshot");
            var nextGeneration = c.Generation;
            var nextIdentity = c.IdentityKey;
            var next = state with { FightId = "fight-two", TotalDamage = 1,
                Players = new DpsPlayer[] { state.Players[0] with { Damage = 1, Dps = 1 } } };
            if (!c.Publish(nextGeneration, nextIdentity,
                    snapshot with { Generation = nextGeneration, IdentityKey = nextIdentity, State = next })
                || c.Current?.State?.FightId != "fight-two")
                throw new Exception("New fight after identity/server change was not accepted");
        }
    }
}
