/*
 * Filters pet observations by order and character identity before writing them into PetKnowledge.
 * Apply rejects repeated or older sequence numbers and observations from another epoch, id, name
 * or server. Otherwise it applies the value, or queues it while no server is known.
 * IdentityChanged resets the queue and confirmation when epoch or id change, and drains the queue
 * once a server is known, applying only entries that still match. LastOutcome keeps the result of
 * the latest step for diagnostics.
 */
using System;
using System.Collections.Generic;

namespace AionDropTracker.Services
{
    internal sealed class PetObservationProcessor
    {
        private PetKnowledge pets;
        /// <summary>
        /// Highest sequence seen. It advances even for observations later rejected on identity, so
        /// they cannot be replayed.
        /// </summary>
        private long _lastSequence;
        private readonly Queue<PetObservation> _pending = new();
        /// <summary>
        /// Starts at -1, so the first call with a non-negative epoch resets state.
        /// </summary>
        private long _epoch = -1;
        private uint _ownId;
        internal string LastOutcome { get; private set; } = "none";
        internal int PendingCount => _pending.Count;
        internal int DroppedPending { get; private set; }

        public PetObservationProcessor(PetKnowledge pets) => this.pets = pets;
        internal void IdentityChanged(string name, uint id, int server, long epoch)
        {
            if (_epoch != epoch || _ownId != id)
            {
                _pending.Clear();
                pets.InvalidateConfirmation();
                _epoch = epoch;
                _ownId = id;
            }
            pets.UseCharacter(name, server);
            if (server <= 0)
            {
                return;
            }
            // Entries queued for another identity are discarded, not requeued.
            while (_pending.TryDequeue(out var item))
            {
                if (item.Epoch != epoch || item.OwnId != id ||
                    !string.Equals(item.Character, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ApplyValue(item, name, server);
                PetSyncDiagnostics.Record(item, "deferred-" + LastOutcome, _pending.Count);
            }
        }
        internal bool Apply(PetObservation observation, string currentName, uint currentId,
            int currentServer, long epoch)
        {
            if (observation.Sequence <= _lastSequence)
            {
                LastOutcome = "duplicate";
                return false;
            }
            _lastSequence = observation.Sequence;
            // Server differences count only when both sides know a server, i.e. both are positive.
            if (observation.Epoch != epoch || observation.OwnId != currentId ||
                !string.Equals(observation.Character, currentName, StringComparison.OrdinalIgnoreCase) ||
                (observation.Server > 0 && currentServer > 0 && observation.Server != currentServer))
            {
                LastOutcome = "identity-mismatch";
                return false;
            }
            int server = currentServer > 0 ? currentServer : observation.Server;
            // Runs before this observation is applied, so queued older observations are applied
            // first and keep their order.
            IdentityChanged(currentName, currentId, server, epoch);
            if (server <= 0)
            {
                // The queue holds at most 512 entries; a 513th pushes out the oldest and counts it
                // in DroppedPending.
                bool overflow = _pending.Count >= 512;
                if (overflow)
                {
                    _pending.Dequeue();
                    DroppedPending++;
                }
                _pending.Enqueue(observation);
                LastOutcome = overflow ? "pending-overflow" : "awaiting-server";
                return false;
            }
            return ApplyValue(observation, currentName, server);
        }

        private bool ApplyValue(PetObservation observation, string name, int server)
        {
            pets.UseCharacter(name, server);
            // Anything timestamped before the last applied observation is refused, snapshot or
            // pickup.
            if (pets.LastObservation.HasValue && observation.ObservedAt < pets.LastObservation)
            {
                LastOutcome = "stale";
                return false;
            }
            if (observation.Snapshot != null)
            {
                pets.ApplyAuthoritativeSync(observation.Snapshot, observation.ObservedAt);
            }
            else if (!pets.AddSouls(observation.SoulItem, observation.Count, observation.ObservedAt))
            {
                LastOutcome = "ignored-item";
                return false;
            }
            LastOutcome = "applied";
            return true;
        }
    }
}
