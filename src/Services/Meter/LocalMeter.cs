using System;
using System.Collections.Generic;
using System.Linq;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

internal sealed class LocalMeter
{
    internal const double FightGapSec = 15;
    internal const double BossGapSec = 90;
    internal const double FieldBossGapSec = 30;
    /// <summary>
    /// Hits up to this long after a death still count; later ones start a new fight.
    /// </summary>
    internal const double DeathGraceSec = 2;
    /// <summary>
    /// This is also the window in which an HP-zero report dates a death.
    /// </summary>
    internal const double ResetQuietSec = 5;
    /// <summary>
    /// Refills, battle ends and replacements are ignored on a fight younger than this.
    /// </summary>
    internal const double ResetMinAgeSec = 1.5;
    /// <summary>
    /// A battle end and a refill must fall within this of each other to end a fight.
    /// </summary>
    internal const double ToggleWindowSec = 30;
    internal const double ReplaceQuietSec = 3;

    /// <summary>
    /// When a callback is null, every actor is its own owner, and without isBoss there is no HP,
    /// battle end or replacement handling.
    /// </summary>
    private readonly Func<uint, uint> _ownerOf;
    private readonly Func<uint, bool> _isBoss;
    private readonly Func<uint, bool> _isFieldBoss;
    private readonly Dictionary<uint, Fight> _open = new();
    private readonly Dictionary<(uint Target, uint Uid), BuffSpan> _buffOpen = new();

    // Segment totals stay exact past the cap: only the replayable hit history is trimmed.
    internal const int SegmentHitsMax = 200_000;
    internal const int SegmentHitsKeep = 150_000;
    internal const int KeepFights = 500;

    public LocalMeter(Func<uint, uint> ownerOf = null, Func<uint, bool> isBoss = null, Func<uint, bool> isFieldBoss = null)
    {
        _ownerOf = ownerOf;
        _isBoss = isBoss;
        _isFieldBoss = isFieldBoss;
    }

    internal void Hp(uint target, long hp, long max, DateTime at)
    {
        // HP is tracked only for bosses that already have a fight open.
        if (!_open.TryGetValue(target, out var fight) || _isBoss?.Invoke(target) != true || max <= 0) return;
        var before = fight.LastHp;
        fight.LastHp = hp;
        fight.MaxHp = max;
        // The bar coming back after an HP-zero report without a death: a phase break.
        if (hp > 0 && before == 0 && fight.ZeroHpAt is { } zero && fight.DiedAt == null)
            fight.PhaseAt ??= zero;
        // Only drops add and a refill never subtracts, so LostHp spans every phase. HP 1.5M, 0.1M,
        // 0.9M, 0.1M, 0.9M, 0.1M gives 1.4M + 0.8M + 0.8M = 3.0M, and with 0.1M left a 3,100,000
        // pool.
        if (hp < before) fight.LostHp += before - hp;
        // The bar may not be full at the first hit: anchor on what the HP has
        // provably been lost from.
        fight.PoolMax = Math.Max(fight.PoolMax, Pool(hp, max, Math.Max(fight.LostHp, fight.Damage)));
        if (hp > 0)
            if (fight.LowHp == 0 || hp < fight.LowHp) fight.LowHp = hp;
        // Any HP below full cancels a pending reset, and HP lost without reaching 0 also cancels a
        // remembered battle end. Full HP is a reset only if the bar was hurt but above 0 before,
        // the mob is alive and the fight is at least ResetMinAgeSec old. A refill from 0 is a
        // phase, not a reset.
        if (hp < max) { fight.FullHpAt = null; if (hp > 0) fight.ToggleAt = null; }
        else if (before > 0 && before < max && fight.DiedAt == null
            && (at - fight.First).TotalSeconds >= ResetMinAgeSec)
        {
            // The bar refilled to full: a reset. Shortly after a battle end it ends the fight.
            fight.FullHpAt ??= at;
            // The battle end must be at most ToggleWindowSec before the refill.
            if (fight.ToggleAt is { } t && (at - t).TotalSeconds <= ToggleWindowSec)
                fight.EndedAt ??= at;
        }
    }

    // The reported bar may be smaller than the boss's real HP pool: the pool is
    // estimated from the HP left plus what was lost, rounded. 0 when the bar is
    // (nearly) full or the estimate is not clearly above the bar.
    internal static long Pool(long hp, long max, long lost)
    {
        // A bar within max(1,000,000, max/200) of full gives no estimate. At max 2,000,000, any HP
        // of 1,500,000 or more returns 0.
        if (hp <= 0 || max <= 0 || hp >= max - Math.Max(1_000_000L, max / 200)) return 0;
        var raw = hp + lost;
        // Above 10,000,000 the pool rounds to the nearest 50,000, above 1,000,000 to the nearest
        // 10,000: 3,104,999 becomes 3,100,000 and 3,105,000 becomes 3,110,000. It must then exceed
        // max plus max(1,000,000, max/20), so on a 2,000,000 bar anything up to 3,000,000 is 0.
        var pool = raw >= 10_000_000 ? (raw + 25_000) / 50_000 * 50_000
            : raw >= 1_000_000 ? (raw + 5_000) / 10_000 * 10_000 : raw;
        // Within the slack above the bar it is no pool.
        return pool <= max + Math.Max(1_000_000L, max / 20) ? 0 : pool;
    }

    internal void CloseAll()
    {
        foreach (var fight in _open.Values) { Closed.Add(fight); JustClosed.Add(fight); }
        // Buffs stay open, and both lists receive the same fight objects.
        _open.Clear();
    }

    // Battle end on a boss: right after a full-HP reset it ends the fight,
    // otherwise it is remembered for a reset that follows.
    internal void BattleEnd(uint target, DateTime at)
    {
        // This ignores non-bosses, a null isBoss, and a living fight younger than ResetMinAgeSec.
        if (!_open.TryGetValue(target, out var fight) || _isBoss?.Invoke(target) != true
            || fight.DiedAt == null && (at - fight.First).TotalSeconds < ResetMinAgeSec) return;
        if (fight.FullHpAt is { } full && (at - full).TotalSeconds <= ToggleWindowSec)
            fight.EndedAt ??= at;
        else if (fight.LastHp > 0) fight.ToggleAt = at;
    }

    // The body was replaced: the predecessor's fight ends once it has been
    // silent for a few seconds.
    internal void Replaced(uint npc, uint entity, DateTime at)
    {
        // Only a hurt, living boss fight is ended here. It must be on the same npc (npc 0 never
        // matches), under a different entity, at least ResetMinAgeSec old and silent for
        // ReplaceQuietSec. The next hit or CloseIdle then closes it.
        foreach (var previous in _open.Values)
            if (npc != 0 && previous.Npc == npc && previous.Target != entity && _isBoss?.Invoke(previous.Target) == true
                && previous.DiedAt == null && previous.LastHp > 0 && previous.LastHp < previous.MaxHp
                && (at - previous.First).TotalSeconds >= ResetMinAgeSec && (at - previous.Last).TotalSeconds >= ReplaceQuietSec)
                previous.EndedAt ??= at;
    }

    internal void Died(uint target, DateTime at)
    {
        // Deaths on mobs without an open fight are ignored, and the first death report wins.
        if (!_open.TryGetValue(target, out var fight)) return;
        // Not the packet arrival: an HP-zero report shortly before dates the death.
        fight.DiedAt ??= fight.ZeroHpAt is { } zero && zero <= at && (at - zero).TotalSeconds <= ResetQuietSec ? zero : at;
        // HP 0 followed by a death is a kill, not a phase. The pending break is dropped so no
        // pause is added.
        fight.PhaseAt = null;
    }

    // HP reported as 0.
    internal void HpZero(uint target, DateTime at)
    {
        // The latest report overwrites earlier ones.
        if (_open.TryGetValue(target, out var fight)) fight.ZeroHpAt = at;
    }

    internal List<Fight> Closed { get; } = new();
    internal List<Fight> JustClosed { get; } = new();
    internal IEnumerable<Fight> Open => _open.Values;

    // Healing; a clone's heal is credited to its owner.
    internal List<HealHit> Heals { get; } = new();

    internal void AddHeal(in HealHit heal)
    {
        if (heal.Amount <= 0 || heal.Actor == 0) return;
        // An owner of 0 means none, so the actor stands.
        var actor = _ownerOf?.Invoke(heal.Actor) is > 0 and var o ? o : heal.Actor;
        // A clone refilling its own bar is not its owner's healing.
        if (SummonRefill(in heal, actor)) return;
        // Only Actor is rewritten; Target stays raw and HealsIn resolves it.
        Heals.Add(heal with { Actor = actor });
    }

    // Buffs on mobs. Clones map to their owner, like damage and healing.
    internal List<BuffSpan> Buffs { get; } = new();
    internal IEnumerable<BuffSpan> OpenBuffs => _buffOpen.Values;

    internal void AddBuff(in BuffHit buff)
    {
        // Keyed by target and buff instance: a repeat of the same buff extends the open span.
        var key = (buff.Target, buff.Uid);
        if (buff.End)
        {
            // An end for an unknown key is ignored, and it never lengthens a span.
            if (_buffOpen.Remove(key, out var closed) && buff.At < closed.End) closed.End = buff.At;
            return;
        }
        // A duration of 0 or less stays open until an end packet or a recast.
        var end = buff.DurationMs <= 0 ? DateTime.MaxValue : buff.At.AddMilliseconds(buff.DurationMs);
        // While the same buff is still running, only End moves. Start and Caster stay from the
        // first application.
        if (_buffOpen.TryGetValue(key, out var open) && open.Buff == buff.Buff && open.End >= buff.At) { open.End = end; return; }
        // A recast: the old application is over, even if no buff end packet arrives.
        if (open != null && open.End > buff.At) open.End = buff.At;
        var caster = _ownerOf?.Invoke(buff.Caster) is > 0 and var o ? o : buff.Caster;
        // The replaced span stays in Buffs; only the open map points to the new one.
        _buffOpen[key] = open = new BuffSpan(buff.Target, buff.Buff, caster, buff.At, end);
        Buffs.Add(open);
    }

    // How much of the fight the buff was there for, and who cast it.
    internal Dictionary<uint, (double Uptime, uint Caster)> UptimeOn(Fight fight, uint entity,
                                                                      Func<BuffSpan, bool> keep = null)
    {
        var result = new Dictionary<uint, (double, uint)>();
        foreach (var spans in Buffs.Where(s => s.Target == entity && s.Start <= fight.Last && s.End >= fight.First
                                               && (keep?.Invoke(s) ?? true)).GroupBy(s => s.Buff))
        {
            double on = 0;
            var since = fight.First;
            foreach (var span in spans.OrderBy(s => s.Start))
            {
                // Each span is clipped to the fight and to what earlier spans already covered, so
                // overlaps count once. A span from 2 to 6 s in a 0 to 10 s fight gives 4 s.
                var a = span.Start > since ? span.Start : since;
                var b = span.End < fight.Last ? span.End : fight.Last;
                if (b > a) { on += (b - a).TotalSeconds; since = b; }
            }
            // Uptime is capped at 1, and the caster is that of the span added to Buffs last.
            result[spans.Key] = (Math.Min(1, on / fight.Seconds), spans.Last().Caster);
        }
        return result;
    }

    // A clone healing itself: its actor is not the owner and the heal lands on the actor.
    internal static bool SummonRefill(in HealHit heal, uint owner)
        => owner != heal.Actor && heal.Target == heal.Actor;

    // Heals during the fight, by actor: in a segment (no target) all of them,
    // otherwise those on a player who is in the fight.
    internal Dictionary<uint, long> HealsIn(Fight fight)
    {
        var result = new Dictionary<uint, long>();
        // Heals arrive roughly in time order: scan back from the newest, with a minute of slack.
        var from = fight.First.AddSeconds(-60);
        for (int i = Heals.Count - 1; i >= 0 && Heals[i].At >= from; i--)
        {
            var h = Heals[i];
            // The target is resolved to its owner, so a heal on a clone counts when its owner is
            // in the fight.
            var target = _ownerOf?.Invoke(h.Target) is > 0 and var owner ? owner : h.Target;
            if (h.At >= fight.First && h.At <= fight.Last && (fight.Target == 0 || fight.Actors.ContainsKey(target)))
                result[h.Actor] = result.GetValueOrDefault(h.Actor) + h.Amount;
        }
        return result;
    }

    // Returns the fight when the hit attaches to one, null otherwise.
    internal Fight Add(in CombatHit hit)
    {
        // Zero or negative damage, actor 0 and self-hits never open a fight.
        if (hit.Damage <= 0 || hit.Actor == 0 || hit.Actor == hit.Target) return null;
        var actor = _ownerOf?.Invoke(hit.Actor) is > 0 and var owner ? owner : hit.Actor;
        // A clone hitting its own owner is dropped as well.
        if (actor == hit.Target) return null;

        // A hit closes the old fight on the same rules as CloseIdle, measured at the hit's own
        // time.
        if (_open.TryGetValue(hit.Target, out var fight))
            if ((hit.At - fight.Last).TotalSeconds >= Gap(hit.Target)
                || fight.DiedAt is { } died && hit.At > died.AddSeconds(DeathGraceSec)
                || fight.EndedAt is { } ended && hit.At >= ended
                || fight.FullHpAt is { } full && (hit.At - full).TotalSeconds >= ResetQuietSec)
            { Closed.Add(fight); JustClosed.Add(fight); fight = null; }

        // The indexer overwrites the closed fight's slot, and the new fight starts at this hit.
        fight ??= _open[hit.Target] = new Fight(hit.Target, hit.At);

        Count(fight, in hit, actor);
        return fight;
    }

    // An attempt on a mob with an open fight, for an actor already in it.
    // It does not move the fight clock.
    internal void Attempt(in CombatHit hit, uint actor)
    {
        // No fight is opened, and Last, Damage and Hits stay as they were. The actor is taken as
        // already attributed.
        if (!_open.TryGetValue(hit.Target, out var fight)
            || (hit.At - fight.Last).TotalSeconds >= Gap(hit.Target)
            || !fight.Actors.TryGetValue(actor, out var stats)) return;

        stats.Add(in hit);
        if (!stats.Skills.TryGetValue(hit.Skill, out var skill)) stats.Skills[hit.Skill] = skill = new HitStats();
        skill.Add(in hit);
    }

    // A hit against a player: their defence record on an open fight that is not idle.
    // Incoming damage never touches the fight's own damage or clock.
    internal void Defend(in CombatHit hit)
    {
        var at = hit.At;
        var player = hit.Target;
        // the attacker's own fight; else the latest one the player is in
        var fight = _open.GetValueOrDefault(hit.Actor)
            ?? _open.Values.Where(f => f.Actors.ContainsKey(player)).MaxBy(f => f.Last);
        // An idle fight gets no incoming record.
        if (fight == null || (at - fight.Last).TotalSeconds >= Gap(fight.Target)) return;
        if (!fight.Incoming.TryGetValue(player, out var stats)) fight.Incoming[player] = stats = new Defence();

        // flag bits 1 and 2: block, 2: parry
        var negated = !hit.Periodic && (hit.Flags & 3) != 0;
        // Ticks never count as hits. A zero-damage hit that was neither blocked nor parried is not
        // counted either.
        var counted = !hit.Periodic && (hit.Damage > 0 || negated);
        // Damage always adds, ticks included.
        stats.Damage += hit.Damage;
        if (counted)
        {
            stats.Hits++;
            if (negated) stats.Blocks++;
            if ((hit.Flags & 2) != 0) stats.Parries++;
            // Blocked with no damage at all.
            if (negated && hit.Damage == 0) stats.FullBlocks++;
        }
        else if (hit.Damage == 0 && hit.Evaded) stats.Evades++;

        // This holds damage and counted hits per attacker. In the self-test, attacker 100 gives 50
        // + 20 + 0 + 0 = 70 over 3 counted hits, with the evade left out.
        var (d, c) = stats.Sources.GetValueOrDefault(hit.Actor);
        stats.Sources[hit.Actor] = (d + hit.Damage, c + (counted ? 1 : 0));
    }

    // Credits one already attributed hit to a fight: damage, hits and skill stats.
    // Fight.Last moves forward only.
    internal static void Count(Fight fight, in CombatHit hit, uint actor)
    {
        // The first hit after a phase break closes it; the break counts as pause
        // (hit.At, not fight.Last: a DOT tick between the two must not cover it).
        if (fight.PhaseAt is { } phase)
        {
            fight.PhaseAt = null;
            // The pause runs from the later of the last hit and the phase start to this hit. HP 0
            // at 6 s, last hit at 5 s and next hit at 26 s add 20 s. After a death the break adds
            // nothing.
            if (fight.DiedAt == null) fight.PauseSec += Math.Max(0, (hit.At - (fight.Last > phase ? fight.Last : phase)).TotalSeconds);
        }
        // Any dealt hit cancels a remembered battle end and a pending reset.
        fight.ToggleAt = null;
        // Late hits still count, but they never move Last back.
        if (hit.At > fight.Last) fight.Last = hit.At;
        fight.FullHpAt = null;
        fight.Damage += hit.Damage;
        fight.Hits.Add(hit with { Actor = actor });
        if (!fight.Actors.TryGetValue(actor, out var stats)) fight.Actors[actor] = stats = new HitStats();
        stats.Add(in hit);
        if (!stats.Skills.TryGetValue(hit.Skill, out var skill)) stats.Skills[hit.Skill] = skill = new HitStats();
        skill.Add(in hit);
    }

    // One hit into a running combat segment; a pause longer than idleSec starts a
    // new one. Combat seconds add up the gaps between hits shorter than FightGapSec.
    internal static Fight Grow(Fight segment, in CombatHit hit, uint actor,
                               double idleSec = double.MaxValue)
    {
        // A null segment or a pause over idleSec starts a fresh one with no target. With the
        // default idleSec it never splits.
        if (segment == null || (hit.At - segment.Last).TotalSeconds > idleSec)
            segment = new Fight(0, hit.At) { CombatSeconds = 0 };
        var pause = (hit.At - segment.Last).TotalSeconds;
        // Only pauses strictly between 0 and FightGapSec count, and a null CombatSeconds stays
        // null. Hits at 0, 10, 40 and 45 s give 10 + 5 = 15 s.
        if (pause is > 0 and < FightGapSec) segment.CombatSeconds = segment.CombatSeconds is { } sec ? sec + pause : null;
        Count(segment, in hit, actor);
        // Trimming to SegmentHitsKeep lets another 50,001 hits pass before the next trim. Damage
        // and Actors are untouched.
        if (segment.Hits.Count > SegmentHitsMax) segment.Hits.RemoveRange(0, segment.Hits.Count - SegmentHitsKeep);
        return segment;
    }

    internal void CloseIdle(DateTime now)
    {
        // A buff nobody ends or refreshes ends by its own duration.
        foreach (var key in _buffOpen.Where(b => b.Value.End < now).Select(b => b.Key).ToArray()) _buffOpen.Remove(key);
        // Fights that went idle, died, were reset or ended are closed.
        foreach (var f in _open.Values.Where(f => (now - f.Last).TotalSeconds >= Gap(f.Target)
            || f.DiedAt is { } d && now > d.AddSeconds(DeathGraceSec)
            || f.FullHpAt is { } full && (now - full).TotalSeconds >= ResetQuietSec
            || f.EndedAt is { } ended && now >= ended).ToArray())
        { Closed.Add(f); JustClosed.Add(f); _open.Remove(f.Target); }
        Prune();
    }

    internal IEnumerable<Fight> All() => Closed.Concat(_open.Values);

    // Everything from the first fight to the last, as one fight: its clock does
    // not count the rests between fights.
    internal Fight Session()
    {
        // This covers closed and open fights, oldest start first, and returns null when there are
        // none.
        var pulls = All().OrderBy(f => f.First).ToArray();
        if (pulls.Length == 0) return null;
        // Overlapping pulls are summed once, not twice.
        double combat = 0;
        var covered = DateTime.MinValue;
        foreach (var f in pulls)
        {
            // covered is the latest end seen so far. Fights from 0 to 10 s and 5 to 20 s give 10 +
            // 10 = 20 s, not 25.
            var start = f.First > covered ? f.First : covered;
            if (f.Last > start) combat += (f.Last - start).TotalSeconds;
            if (f.Last > covered) covered = f.Last;
        }
        // Only Damage and Actors are merged; hits, pauses and incoming records are not.
        var session = new Fight(0, pulls[0].First) { Last = pulls.Max(f => f.Last), CombatSeconds = combat };
        foreach (var f in pulls)
        {
            session.Damage += f.Damage;
            foreach (var (actor, stats) in f.Actors)
            {
                if (!session.Actors.TryGetValue(actor, out var merged)) session.Actors[actor] = merged = new HitStats();
                merged.Merge(stats);
            }
        }
        return session;
    }

    internal void Prune()
    {
        // Past 300,000 entries, the newest SegmentHitsMax are kept.
        if (Buffs.Count > 300_000) Buffs.RemoveRange(0, Buffs.Count - SegmentHitsMax);
        if (Heals.Count > 300_000) Heals.RemoveRange(0, Heals.Count - SegmentHitsMax);
        if (Closed.Count <= KeepFights) return;
        // Closed is in closing order, so the oldest entries go first.
        Closed.RemoveRange(0, Closed.Count - KeepFights);
        // Heals before the oldest kept fight and buffs that ended before it go with it.
        var oldest = All().Min(f => f.First);
        Heals.RemoveAll(h => h.At < oldest);
        Buffs.RemoveAll(b => b.End < oldest);
    }

    // Idle gap that closes a fight: 30 s field boss / 90 s boss / 15 s other mob.
    private double Gap(uint target) => _isFieldBoss?.Invoke(target) == true
        ? FieldBossGapSec : _isBoss?.Invoke(target) == true ? BossGapSec : FightGapSec;

    // Fights, heal and buff clocks through the whole public surface.
    internal static void SelfTest()
    {
        // A fixed UTC start keeps every time in the test independent of the clock.
        var t0 = new DateTime(2026, 10, 27, 13, 0, 0, DateTimeKind.Utc);
        var m = new LocalMeter(ownerOf: id => id == 50 ? 7u : 0u);
        m.Add(Dealt(0, 7, 1000));
        m.Add(Dealt(5, 50, 500)); // clone, owner 7
        m.Add(Dealt(6, 100, 425)); // the mob itself: ignored
        m.Add(Dealt(10, 7, 200, true));
        m.Add(Dealt(30, 7, 300)); // > 15 s gap
        m.AddHeal(new(t0.AddSeconds(4), 7, 50, 2, 80)); // clone, owner 7
        m.AddHeal(new(t0.AddSeconds(20), 7, 7, 2, 999)); // out of the window
        m.AddHeal(new(t0.AddSeconds(5), 50, 50, 2, 5000)); // a clone refilling itself
        m.AddHeal(new(t0.AddSeconds(3), 9, 9, 2, 700)); // a player outside the fight
        m.AddHeal(new(t0.AddSeconds(3), 9, 7, 2, 60));
        // These are the fight from 0 to 10 s (1000 + 500 + 200) and the open one from 30 s.
        var closed = m.All().ToArray();
        if (m.HealsIn(closed[0]).GetValueOrDefault(7u) != 80 || m.HealsIn(closed[0]).ContainsKey(9)) throw new Exception("Local meter heal selftest failed");
        var segment = LocalMeter.Grow(null, Dealt(0, 7, 10), 7);
        segment = LocalMeter.Grow(segment, Dealt(10, 7, 10), 7);
        if (m.HealsIn(segment).GetValueOrDefault(7u) != 140 || m.HealsIn(segment).GetValueOrDefault(9u) != 700) throw new Exception("Local meter segment heal selftest failed");

        // A death closes the fight after the grace period; a hit inside it still counts.
        m.Died(100u, t0.AddSeconds(31));
        m.Add(Dealt(32, 7, 50));
        m.CloseIdle(t0.AddSeconds(34));
        if (m.Open.Any() || m.Closed[^1].Damage != 350 || m.Closed[^1].Seconds != 1) throw new Exception("Local meter death selftest failed");
        // An HP-zero report long before the death does not date it; one just before does.
        var grace = new LocalMeter();
        grace.Add(Dealt(0, 7, 10));
        grace.HpZero(100u, t0.AddSeconds(1));
        grace.Add(Dealt(8, 7, 10));
        grace.Died(100u, t0.AddSeconds(12));
        var earliest = new LocalMeter();
        earliest.Add(Dealt(0, 7, 10));
        earliest.Add(Dealt(9, 7, 10));
        earliest.HpZero(100u, t0.AddSeconds(9.5));
        earliest.Add(Dealt(9.8, 7, 10));
        earliest.Died(100u, t0.AddSeconds(10));
        // In grace, HP 0 at 1 s is 11 s before the death, so the death stays at 12 s and the fight
        // lasts 8 s. In earliest, HP 0 at 9.5 s dates the death, giving 9.5 s even with a hit at
        // 9.8 s.
        if (grace.Open.Single().Seconds != 8 || Math.Abs(earliest.Open.Single().Seconds - 9.5) > 1e-9) throw new Exception("Local meter HP 0 selftest failed");

        var buffs = m;
        buffs.AddBuff(new(t0.AddSeconds(2), 7, 1, 500, 7, 3000));
        buffs.AddBuff(new(t0.AddSeconds(4), 7, 1, 500, 7, 3000)); // refreshed
        buffs.AddBuff(new(t0.AddSeconds(6), 7, 1, 0, 0, 0, End: true));
        // A span from 2 to 6 s over the 10 s fight gives 0.4.
        if (Math.Abs(buffs.UptimeOn(closed[0], 7)[500].Uptime - 0.4) > 1e-9) throw new Exception("Local meter buff selftest failed");

        if (closed.Length != 2 || closed[0].Damage != 1700 || closed[0].Seconds != 10
            || closed[0].Actors[7].Hits != 2 || closed[0].Actors[7].Ticks != 1
            || closed[1].Damage != 350) throw new Exception("Local meter selftest failed");

        // Farming: gaps under 15 s count as combat, longer ones do not;
        // past idleSec a new segment starts.
        Fight farming = null;
        foreach (var (at, damage) in new[] { (0.0, 100L), (10.0, 100L), (40.0, 100L), (45.0, 100L) })
            farming = LocalMeter.Grow(farming, Dealt(at, 7, damage), 7, idleSec: 300);
        if (farming.Damage != 400 || farming.Seconds != LocalMeter.FightGapSec || farming.Actors[7].Hits != 4)
            throw new Exception($"Local meter segment selftest failed: {farming.Damage} {farming.Seconds}");
        var idle = LocalMeter.Grow(farming, Dealt(400, 7, 5), 7, idleSec: 300);
        if (idle.Damage != 5) throw new Exception("Local meter segment idle selftest failed");
        Fight pruned = null;
        for (int i = 0; i <= LocalMeter.SegmentHitsMax; i++)
            pruned = LocalMeter.Grow(pruned, Dealt(i * 0.01, 7, 1), 7);
        // 200,001 hits trip the cap once, leaving 150,000 stored while the totals keep all
        // 200,001.
        if (pruned.Hits.Count != LocalMeter.SegmentHitsKeep || pruned.Damage != 200_001 || pruned.Actors[7].Hits != 200_001)
            throw new Exception($"Local meter segment hit cap selftest failed: {pruned.Hits.Count} {pruned.Damage}");

        // Boss reset: a bar refilled to full closes the fight after ResetQuietSec.
        // A hit in between, a refill from 0, a non-boss and a field boss inside
        // its 30 s gap keep it open.
        var handoff = new LocalMeter(null, IsBoss);
        handoff.Add(Dealt(0, 7, 10)); handoff.Hp(100, 400, 1000, t0.AddSeconds(1));
        handoff.Add(Dealt(8, 7, 10)); handoff.Hp(100, 1000, 1000, t0.AddSeconds(12));
        handoff.CloseIdle(t0.AddSeconds(17 - 0.1)); // reset at 12 s: closed 5 s later
        var stillOpen = handoff.Open.Any();
        handoff.CloseIdle(t0.AddSeconds(17 + 0.1));
        var reset = new LocalMeter(null, IsBoss);
        reset.Add(Dealt(0, 7, 10)); reset.Hp(100, 400, 1000, t0.AddSeconds(1));
        reset.Hp(100, 1000, 1000, t0.AddSeconds(5));
        reset.Add(Dealt(7, 7, 10));
        reset.CloseIdle(t0.AddSeconds(20));
        var fromZero = new LocalMeter(null, IsBoss);
        fromZero.Add(Dealt(0, 7, 10));
        fromZero.Hp(100, 400, 1000, t0.AddSeconds(1));
        fromZero.Hp(100, 0, 1000, t0.AddSeconds(2));
        fromZero.Hp(100, 1000, 1000, t0.AddSeconds(3));
        fromZero.CloseIdle(t0.AddSeconds(20));
        var notBoss = new LocalMeter();
        notBoss.Add(Dealt(0, 7, 10));
        notBoss.Hp(100, 400, 1000, t0.AddSeconds(1));
        notBoss.Hp(100, 1000, 1000, t0.AddSeconds(2));
        notBoss.CloseIdle(t0.AddSeconds(10));
        var fieldBoss = new LocalMeter(null, IsBoss, IsBoss);
        fieldBoss.Add(Dealt(0, 7, 10));
        fieldBoss.CloseIdle(t0.AddSeconds(29));
        var gapLeft = fieldBoss.Open.Any();
        fieldBoss.CloseIdle(t0.AddSeconds(31));
        if (!stillOpen || handoff.Open.Any() || handoff.JustClosed.Single().LowHp != 400
            || !reset.Open.Any() || !fromZero.Open.Any() || !notBoss.Open.Any() || !gapLeft || fieldBoss.Open.Any())
            throw new Exception("Local meter wipe (full HP reset) / field boss gap selftest failed");

        // Battle end and replaced bodies.
        var toggled = ReplaceBoss();
        toggled.BattleEnd(100, t0.AddSeconds(8));
        toggled.Hp(100, 1000, 1000, t0.AddSeconds(12)); // refill after the battle end: the fight is over
        toggled.CloseIdle(t0.AddSeconds(12));
        var fullFirst = ReplaceBoss();
        fullFirst.Hp(100, 1000, 1000, t0.AddSeconds(5));
        fullFirst.BattleEnd(100, t0.AddSeconds(6)); // battle end right after the refill
        fullFirst.CloseIdle(t0.AddSeconds(6));
        var hurtAgain = ReplaceBoss();
        hurtAgain.BattleEnd(100, t0.AddSeconds(2));
        hurtAgain.Hp(100, 300, 1000, t0.AddSeconds(3)); // losing HP again clears the battle end
        hurtAgain.Hp(100, 1000, 1000, t0.AddSeconds(10));
        hurtAgain.CloseIdle(t0.AddSeconds(10));
        var lateRefill = ReplaceBoss();
        lateRefill.BattleEnd(100, t0.AddSeconds(2));
        lateRefill.Hp(100, 1000, 1000, t0.AddSeconds(40)); // outside the toggle window
        lateRefill.CloseIdle(t0.AddSeconds(40));
        var spawn = ReplaceBoss();
        spawn.Replaced(5, 100, t0.AddSeconds(3)); // the same body
        spawn.Replaced(6, 101, t0.AddSeconds(3)); // wrong NPC
        spawn.CloseIdle(t0.AddSeconds(3));
        var stillLive = spawn.Open.Any();
        spawn.Replaced(5, 101, t0.AddSeconds(4));
        spawn.CloseIdle(t0.AddSeconds(4));
        var recent = ReplaceBoss();
        recent.Add(Dealt(2, 7, 10));
        recent.Replaced(5, 101, t0.AddSeconds(4)); // not quiet long enough
        var revived = ReplaceBoss();
        revived.Replaced(5, 101, t0.AddSeconds(4));
        revived.Add(Dealt(5, 7, 10)); // a hit after the end starts a new fight
        var refilled = ReplaceBoss();
        refilled.Hp(100, 1000, 1000, t0.AddSeconds(5));
        refilled.Add(Dealt(11, 7, 10)); // past ResetQuietSec after the refill: a new fight
        var hitAfterEnd = ReplaceBoss();
        hitAfterEnd.BattleEnd(100, t0.AddSeconds(2));
        hitAfterEnd.Add(Dealt(3, 7, 10)); // a hit clears the battle end
        hitAfterEnd.Hp(100, 1000, 1000, t0.AddSeconds(10));
        hitAfterEnd.CloseIdle(t0.AddSeconds(10));
        if (toggled.Open.Any() || fullFirst.Open.Any() || !hurtAgain.Open.Any() || !lateRefill.Open.Any()
            || !stillLive || spawn.Open.Any() || toggled.Closed.Single().Seconds != 1
            || recent.Open.Single().EndedAt != null
            || revived.Closed.Count != 1 || revived.Open.Single().First != t0.AddSeconds(5)
            || refilled.Closed.Count != 1 || refilled.Open.Single().First != t0.AddSeconds(11)
            || !hitAfterEnd.Open.Any())
            throw new Exception("Local meter battle end / replacement spawn selftest failed");

        // Two phases: the bar hits 0, refills, and the fight goes on; the break is
        // no combat time.
        var phase = new LocalMeter(null, IsBoss);
        phase.Add(Dealt(0, 7, 10));
        phase.Hp(100, 400, 1000, t0.AddSeconds(1));
        phase.Add(Dealt(5, 7, 10));
        phase.Hp(100, 0, 1000, t0.AddSeconds(6));
        phase.HpZero(100, t0.AddSeconds(6));
        phase.Hp(100, 1000, 1000, t0.AddSeconds(20));
        phase.Add(Dealt(26, 7, 10));
        phase.Add(Dealt(30, 7, 10));
        phase.CloseIdle(t0.AddSeconds(40));
        // A death right after the HP-zero report: no phase break, no pause.
        var lag = new LocalMeter(null, IsBoss);
        lag.Add(Dealt(0, 7, 10));
        lag.Hp(100, 400, 1000, t0.AddSeconds(1));
        lag.Hp(100, 0, 1000, t0.AddSeconds(6));
        lag.HpZero(100, t0.AddSeconds(6));
        lag.Hp(100, 500, 1000, t0.AddSeconds(6.02)); // the late tick, after HpZero
        lag.Died(100, t0.AddSeconds(6.05));
        lag.Add(Dealt(6.5, 7, 10)); // inside DeathGraceSec
        // PauseSec is 20 from HP 0 at 6 s to the hit at 26 s, and 30 s minus 20 s leaves 10.
        if (phase.Open.Single() is not { } boss || boss.Damage != 40 || boss.PauseSec != 20 || boss.Seconds != 10
            || boss.FullHpAt != null || lag.Open.Single().PauseSec != 0)
            throw new Exception("Local meter two-phase boss selftest failed");

        // Attempts count only for an actor already in an open fight on that mob.
        var attempts = new LocalMeter();
        attempts.Add(Dealt(0, 7, 10));
        attempts.Attempt(Dealt(4, 7, 0) with { Evaded = true }, 7);
        attempts.Attempt(Dealt(5, 8, 0), 8); // not in the fight
        attempts.Attempt(Dealt(5, 7, 0) with { Target = 101 }, 7); // no fight on that mob
        var fight = attempts.Open.Single();
        if (attempts.Open.Count() != 1 || fight.Damage != 10 || fight.Last != t0 || fight.Actors.Count != 1
            || fight.Actors[7] is not { } own || own.Hits != 1 || own.Attempts != 1 || own.Evaded != 1
            || fight.Actors[7].Skills[1].Attempts != 1)
            throw new Exception("Local meter attempt selftest failed");

        var hits = new[] { Taken(1, 100, 50), Taken(2, 100, 20, 1), Taken(3, 100, 0, 1), Taken(4, 300, 30, 2), Taken(5, 100, 0, evaded: true), Taken(6, 300, 5, dot: true) };
        foreach (var hit in hits) attempts.Defend(hit);
        attempts.Defend(Taken(7, 100, 9) with { Target = 8 });
        var defence = fight.Incoming[7];
        if (defence == null || defence.Hits != 4 || defence.Damage != 105 || defence.Blocks != 3 || defence.FullBlocks != 1
            || defence.Parries != 1 || defence.Evades != 1
            || defence.Sources[100] != (70, 3) || defence.Sources[300] != (35, 1)
            || fight.Incoming[8].Damage != 9
            || fight.Damage != 10 || fight.Last != t0) // incoming damage never touches the dealing rate
            throw new Exception("Local meter defence selftest failed");

        // Boss HP pool: HP left plus what was lost, when clearly above the reported bar.
        var grown = new LocalMeter(null, IsBoss);
        grown.Add(Dealt(0, 7, 10));
        foreach (var (at, hp) in new[] { (1.0, 1_500_000L), (2.0, 100_000L), (3.0, 900_000L), (4.0, 100_000L), (5.0, 900_000L), (6.0, 100_000L) })
            grown.Hp(100, hp, 2_000_000, t0.AddSeconds(at));
        var end = new LocalMeter(null, IsBoss);
        end.Add(Dealt(0, 7, 3_500_000)); // damage dealt beyond the HP drops counts as lost
        end.Hp(100, 100_000, 2_000_000, t0.AddSeconds(1));
        if (grown.Open.Single() is not { } g || g.LostHp != 3_000_000 || g.PoolMax != 3_100_000
            || end.Open.Single().PoolMax != 3_600_000 || LocalMeter.Pool(1_500_000, 2_000_000, 9_000_000) != 0 // a bar that is nearly full
            || LocalMeter.Pool(100_000, 2_000_000, 2_000_000) != 0) // within the slack above the bar
            throw new Exception("Local meter boss HP pool selftest failed");
        Console.WriteLine("Local meter selftest PASSED");

        // Every hit targets mob 100.
        CombatHit Dealt(double s, uint actor, long dmg, bool dot = false)
            => new(t0.AddSeconds(s), 100, actor, 1, 1, dmg, dot, false, false, false, 1, 2, 0);

        static bool IsBoss(uint id) => id == 100;

        LocalMeter ReplaceBoss()
        {
            var meter = new LocalMeter(null, IsBoss);
            meter.Add(Dealt(0, 7, 10));
            // Npc is set by hand so Replaced can match the body.
            meter.Open.Single().Npc = 5;
            meter.Hp(100, 400, 1000, t0.AddSeconds(1));
            return meter;
        }

        CombatHit Taken(double s, uint from, long dmg, byte flags = 0, bool evaded = false, bool dot = false)
            => Dealt(s, from, dmg, dot) with { Target = 7, Flags = flags, Evaded = evaded };
    }
}
