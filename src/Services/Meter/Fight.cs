using System;
using System.Collections.Generic;

namespace AionDropTracker.Services.Meter
{
    /// <summary>
    /// One encounter against a single Target, with outgoing and incoming stats kept per actor id.
    /// </summary>
    internal sealed class Fight
    {
        internal readonly Dictionary<uint, HitStats> Actors;
        internal readonly Dictionary<uint, Defence> Incoming;
        internal readonly List<CombatHit> Hits;
        // minimum fight duration for DPS - below this the multiplier explodes on instant kills
        internal const double MinDpsSec = 1.0;
        /// <summary>
        /// Last starts equal to First, so a fight with a single packet has zero raw length and
        /// reports the 1s floor.
        /// </summary>
        public Fight(uint target, DateTime first)
        {
            Target = target;
            First = first;
            Last = first;
            Actors = new Dictionary<uint, HitStats>();
            Incoming = new Dictionary<uint, Defence>();
            Hits = new List<CombatHit>();
        }

        internal uint Target { get; }
        internal DateTime First { get; }
        internal DateTime Last { get; set; }
        internal long Damage { get; set; }
        internal uint Npc { get; set; }
        internal DateTime? DiedAt { get; set; }
        internal DateTime? ZeroHpAt { get; set; }
        internal DateTime? PhaseAt { get; set; }
        internal double PauseSec { get; set; }

        // Fight length: measured combat time if known, else first packet -> kill (or last packet
        // when no earlier kill), minus pauses; floored at 1s for the DPS divisor.
        internal double Seconds
        {
            get
            {
                // The ?? binds looser than the minus, so PauseSec is taken off the envelope only,
                // never off CombatSeconds. Example: First 10:00:00, DiedAt 10:00:12, Last
                // 10:00:15, PauseSec 2 gives 10s.
                double raw = CombatSeconds ?? ((DiedAt is { } k && k < Last ? k : Last) - First).TotalSeconds - PauseSec;
                return Math.Max(MinDpsSec, raw);
            }
        }
        internal double DpsSeconds => Math.Max(MinDpsSec, Seconds);
        // exact combat duration when known; null = use envelope above
        internal double? CombatSeconds { get; set; }
        internal long LastHp { get; set; }
        internal long MaxHp { get; set; }

        internal long LowHp { get; set; }
        internal long LostHp { get; set; }

        internal long PoolMax { get; set; }
        internal DateTime? FullHpAt { get; set; }
        internal DateTime? ToggleAt { get; set; }

        internal DateTime? EndedAt { get; set; }
        internal uint Self { get; set; }
        internal string Zone { get; set; }
        internal int Map { get; set; }
        internal int? Stage { get; set; }
    }
}
