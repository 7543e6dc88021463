using AionDropTracker.Models;

namespace AionDropTracker.Services.Meter;

/// <summary>Running hit totals for one actor or one of its skills; per-skill totals nest in <see cref="Skills"/>.</summary>
internal sealed class HitStats
{
	internal long Damage, Hits, Ticks, Crits, Perfects, Hards;
	internal long Multi, Backs, Fronts;
	internal long Max;
	/// <summary>
	/// Starts at MaxValue so the first hit sets it. It stays MaxValue when only ticks were counted.
	/// </summary>
	internal long Min = long.MaxValue;
	internal readonly Dictionary<uint, HitStats> Skills = new();
	internal long Parries, Blocks;

	internal void Merge(HitStats o)
	{
		Damage += o.Damage; Hits += o.Hits; Ticks += o.Ticks;
		Crits += o.Crits; Perfects += o.Perfects; Hards += o.Hards;
		Parries += o.Parries; Blocks += o.Blocks;
		Multi += o.Multi; Backs += o.Backs; Fronts += o.Fronts;
		Max = Math.Max(Max, o.Max);
		Min = Math.Min(Min, o.Min);
		foreach (var (skill, s) in o.Skills)
		{
			if (!Skills.TryGetValue(skill, out var t)) Skills[skill] = t = new();
			t.Merge(s);
		}
	}

	internal void Add(in CombatHit hit)
	{
		Damage += hit.Damage;
		if (hit.Periodic) { Ticks++; return; } // DoT tick: counts toward damage only
		Hits++;
		if (hit.Critical) Crits++;
		if (hit.Perfect) Perfects++;
		if (hit.Hard) Hards++;
		// Flags bit 2 counts a parry and bit 1 a block; both can be set on one hit.
		if ((hit.Flags & 2) != 0) Parries++;
		if ((hit.Flags & 1) != 0) Blocks++;
		if (hit.Hits > 1) Multi++;
		if (hit.Position == 1) Backs++;
		if (hit.Position == 2) Fronts++;
		Max = Math.Max(Max, hit.Damage);
		Min = Math.Min(Min, hit.Damage);
	}
}

/// <summary>One buff application on one character, held open in <see cref="LocalMeter.OpenBuffs"/> until a new instance or an explicit break cuts it.</summary>
internal sealed class BuffSpan
{
	public BuffSpan(uint target, uint buff, uint caster, DateTime start, DateTime end) { Target = target; Buff = buff; Caster = caster; Start = start; End = end; }
	internal uint Target { get; }
	internal uint Buff { get; }
	internal uint Caster { get; }
	internal DateTime Start { get; }
	/// <summary>MaxValue when the duration is unknown; cut short by a new instance or an explicit break.</summary>
	internal DateTime End { get; set; }
	internal bool Permanent => End == DateTime.MaxValue;
}

/// <summary>One combat: everything dealt to one NPC between its first hit and its death / idle timeout, totaled per actor.</summary>
internal sealed class Fight
{
	internal const double MinDpsSec = 3;
	public Fight(uint target, DateTime first) { Target = target; First = first; Last = first; }
	internal uint Target { get; }
	internal DateTime First { get; }
	internal DateTime Last { get; set; }
	internal long Damage { get; set; }
	internal uint Npc { get; set; }
	/// <summary>Set by NPC_DIED, back-dated to a preceding HP 0 report no more than 5 s earlier; a hit more than <see cref="LocalMeter.DeathGraceSec"/> after it starts a new fight.</summary>
	internal DateTime? DiedAt { get; set; }
	/// <summary>The latest HP 0 report, held until NPC_DIED confirms the death, see <see cref="DiedAt"/>.</summary>
	internal DateTime? ZeroHpAt { get; set; }
	/// <summary>Active hit time: <see cref="Seconds"/> minus the idle gaps that inflated it. Null = no gap was accounted for, DPS divides by wall-clock <see cref="Seconds"/>.</summary>
	internal double? CombatSeconds { get; set; }
	/// <summary>
	/// Death caps the span only when it comes before the last hit. Example: First 30 s, hits to 32
	/// s, died at 31 s gives max(1, 31 − 30) = 1 s.
	/// </summary>
	internal double Seconds => Math.Max(1, CombatSeconds ?? ((DiedAt is { } d && d < Last ? d : Last) - First).TotalSeconds);
	/// <summary>DPS denominator: <see cref="Seconds"/> floored at <see cref="MinDpsSec"/>; <see cref="Seconds"/> itself keeps its 1 s floor.</summary>
	internal double DpsSeconds => Math.Max(MinDpsSec, Seconds);
	internal readonly Dictionary<uint, HitStats> Actors = new();
	/// <summary>Every hit counted, with its actor set to the credited owner.</summary>
	internal readonly List<CombatHit> Hits = new();
}

internal sealed class LocalMeter
{
	private Func<uint, uint> _ownerOf;
	private Func<uint, bool> _isBoss;
	public LocalMeter(Func<uint, uint> ownerOf = null, Func<uint, bool> isBoss = null) { _ownerOf = ownerOf; _isBoss = isBoss; }
	internal const double FightGapSec = 15, BossGapSec = 90, DeathGraceSec = 2;
	private readonly Dictionary<uint, Fight> _open = new();
	internal List<Fight> Closed { get; } = new();
	internal List<Fight> JustClosed { get; } = new();
	internal const int KeepFights = 500;

	/// <summary>
	/// ??= keeps the first reported death. An HP 0 report at or before the death and at most 5 s
	/// earlier moves the death back to it. Example: HP 0 at 9.5 s, died at 10 s gives DiedAt 9.5 s.
	/// HP 0 at 1 s, died at 12 s is 11 s apart, so DiedAt stays 12 s.
	/// </summary>
	internal void Died(uint target, DateTime at) { if (_open.TryGetValue(target, out var f)) f.DiedAt ??= f.ZeroHpAt is { } z && z <= at && (at - z).TotalSeconds <= 5 ? z : at; }
	internal void HpZero(uint target, DateTime at) { if (_open.TryGetValue(target, out var f)) f.ZeroHpAt = at; }
	internal IEnumerable<Fight> Open => _open.Values;
	/// <summary>Heals recorded by owner, see <see cref="AddHeal"/>. Not reset on fight boundaries; trimmed by <see cref="Prune"/>.</summary>
	internal List<HealHit> Heals { get; } = new();
	/// <summary>Credits a heal to its actor's owner; a summon refilling itself is dropped, see <see cref="SummonRefill"/>.</summary>
	internal void AddHeal(in HealHit heal)
	{
		if (heal.Amount <= 0 || heal.Actor == 0) return;
		// With no resolver, or an owner of 0, the actor keeps the heal itself.
		var owner = _ownerOf?.Invoke(heal.Actor) is { } o && o != 0 ? o : heal.Actor;
		if (SummonRefill(in heal, owner)) return;
		Heals.Add(heal with { Actor = owner });
	}

	/// <summary>Every buff span recorded, trimmed by <see cref="Prune"/>.</summary>
	internal List<BuffSpan> Buffs { get; } = new();
	/// <summary>Open span per (target, uid), at most one per slot.</summary>
	private readonly Dictionary<(uint Target, uint Uid), BuffSpan> _buffOpen = new();

	/// <summary>A break closes the open span of its (target, uid); an apply of the same buff while that span still runs renews it; any other apply cuts the old span and opens a new one. Duration 0 is taken as indefinite.</summary>
	internal void AddBuff(in BuffHit buff)
	{
		var key = (buff.Target, buff.Uid);
		// A break only ever shortens a span. A break with no open span is ignored.
		if (buff.End) { if (_buffOpen.Remove(key, out var ended) && buff.At < ended.End) ended.End = buff.At; return; }
		var end = buff.DurationMs > 0 ? buff.At.AddMilliseconds(buff.DurationMs) : DateTime.MaxValue;
		// A renewal needs the same buff id and a span that has not ended yet. A permanent span
		// always qualifies. The new end replaces the old one even when it is earlier.
		if (_buffOpen.TryGetValue(key, out var open) && open.Buff == buff.Buff && open.End >= buff.At) { open.End = end; return; } // renewal
		// Instance change mid-span: cut the old one at the new one's apply.
		if (open != null && open.End > buff.At) open.End = buff.At;
		var caster = _ownerOf?.Invoke(buff.Caster) is { } o && o != 0 ? o : buff.Caster;
		_buffOpen[key] = open = new(buff.Target, buff.Buff, caster, buff.At, end);
		Buffs.Add(open);
	}
	internal IEnumerable<BuffSpan> OpenBuffs => _buffOpen.Values;

	/// <summary>Per buff id seen on this actor in the fight, uptime fraction and caster of its last recorded instance: any span reaching into the fight counts, including ones still open at the end. <paramref name="keep"/> filters spans before uptime accounting.</summary>
	internal Dictionary<uint, (double Uptime, uint Caster)> UptimeOn(Fight fight, uint entity, Func<BuffSpan, bool> keep = null)
	{
		var result = new Dictionary<uint, (double, uint)>();
		foreach (var g in Buffs.Where(s => s.Target == entity && s.Start <= fight.Last && s.End >= fight.First && (keep?.Invoke(s) ?? true)).GroupBy(s => s.Buff))
		{
			double covered = 0;
			var cursor = fight.First;
			foreach (var s in g.OrderBy(s => s.Start))
			{
				// The cursor keeps overlapping spans of the same buff from being counted twice, so
				// spans must be visited in Start order.
				var a = s.Start > cursor ? s.Start : cursor;
				var b = s.End < fight.Last ? s.End : fight.Last;
				if (b > a) { covered += (b - a).TotalSeconds; cursor = b; }
			}
			// Seconds may be CombatSeconds, which can be shorter than the covered wall time, so
			// the fraction is capped at 1. g.Last() follows the order in Buffs, which is insertion
			// order.
			result[g.Key] = (Math.Min(1, covered / fight.Seconds), g.Last().Caster);
		}
		return result;
	}

	/// <summary>A heal credited to another owner whose target is its own actor: a summon refilling itself, not counted.</summary>
	internal static bool SummonRefill(in HealHit heal, uint owner) => owner != heal.Actor && heal.Target == heal.Actor;
	/// <summary>Healing per owner within this fight's span; walks back from the newest heal and stops 60 s before the fight's start.</summary>
	internal Dictionary<uint, long> HealsIn(Fight fight)
	{
		var result = new Dictionary<uint, long>();
		var from = fight.First.AddSeconds(-60);
		// The walk stops at the first heal older than 60 s before the start, so any older heals
		// recorded after it are never reached.
		for (var i = Heals.Count - 1; i >= 0 && Heals[i].At >= from; i--)
		{
			var h = Heals[i];
			if (h.At >= fight.First && h.At <= fight.Last) result[h.Actor] = result.GetValueOrDefault(h.Actor) + h.Amount;
		}
		return result;
	}

	internal Fight Add(in CombatHit hit)
	{
		// Zero or negative damage and actor 0 are dropped.
		if (hit.Damage <= 0 || hit.Actor == 0 || hit.Actor == hit.Target) return null; // No self-hits.
		var actor = _ownerOf?.Invoke(hit.Actor) is { } o && o != 0 ? o : hit.Actor; // Summon damage counts as the owner's.
		if (actor == hit.Target) return null; // A summon hitting its own owner.
		// Closes when the hit comes at least the gap (15 s, or 90 s for a boss) after the last
		// hit, or more than DeathGraceSec after the death. A hit inside the grace still joins the
		// dying fight.
		if (_open.TryGetValue(hit.Target, out var f) && (((hit.At - f.Last).TotalSeconds) >= Gap(hit.Target) || f.DiedAt?.AddSeconds(DeathGraceSec) is { } dd && hit.At > dd))
		{
			Closed.Add(f); JustClosed.Add(f);
			f = null;
		}
		// Runs when no fight was open or one was just closed; the new fight replaces the old one
		// in _open.
		f ??= _open[hit.Target] = new(hit.Target, hit.At);
		Count(f, in hit, actor);
		return f;
	}

	internal static void Count(Fight fight, in CombatHit hit, uint actor)
	{
		if (hit.At > fight.Last) fight.Last = hit.At; // Max, not plain assignment: hits can arrive out of order.
		fight.Damage += hit.Damage;
		fight.Hits.Add(hit with { Actor = actor });
		if (!fight.Actors.TryGetValue(actor, out var stats)) fight.Actors[actor] = stats = new();
		stats.Add(in hit);
		if (!stats.Skills.TryGetValue(hit.Skill, out var s)) stats.Skills[hit.Skill] = s = new();
		s.Add(in hit);
	}

	internal static Fight Grow(Fight segment, in CombatHit hit, uint actor, double idleSec = double.MaxValue)
	{
		// A new segment starts at CombatSeconds 0, so its first gap is 0 and adds nothing.
		if (segment == null || (hit.At - segment.Last).TotalSeconds > idleSec) { segment = new(0, hit.At) { CombatSeconds = 0 }; }
		var gap = (hit.At - segment.Last).TotalSeconds; // Only gaps shorter than FightGapSec count as combat time.
		// The regular FightGapSec applies even to boss targets. Example: hits at 0, 10, 40, 45 s
		// give 10 + 5 = 15 s, and the 30 s gap is left out.
		if (gap > 0 && gap < FightGapSec) segment.CombatSeconds += gap;
		Count(segment, in hit, actor);
		return segment;
	}

	/// <summary>Drops expired open buff spans, closes fights idle past their gap or past <see cref="DeathGraceSec"/> after death, then prunes.</summary>
	internal void CloseIdle(DateTime now)
	{
		// Expired spans leave only the open index; they stay in Buffs for uptime.
		foreach (var k in _buffOpen.Where(b => b.Value.End < now).Select(b => b.Key).ToArray()) _buffOpen.Remove(k);
		// Idle past the gap, or past the grace after death.
		foreach (var f in _open.Values.Where(f => (now - f.Last).TotalSeconds >= Gap(f.Target) || f.DiedAt?.AddSeconds(DeathGraceSec) is { } d && now > d).ToArray()) { Closed.Add(f); JustClosed.Add(f); _open.Remove(f.Target); }
		Prune();
	}
	/// <summary>The closed fights (at most <see cref="KeepFights"/> after pruning) followed by the open ones.</summary>
	internal IEnumerable<Fight> All() => Closed.Concat(_open.Values);

	/// <summary>All fights merged into one, with the union of their spans as combat time.</summary>
	internal Fight Session()
	{
		var all = All().OrderBy(f => f.First).ToArray();
		if (all.Length == 0) return null;
		double secs = 0; var end = DateTime.MinValue;
		// Overlap is counted once. Example: fights [0, 10] and [5, 20] add 10 + 10 = 20 s, not 25.
		foreach (var f in all) { var s = f.First > end ? f.First : end; if (f.Last > s) secs += (f.Last - s).TotalSeconds; if (f.Last > end) end = f.Last; }
		// Only damage and per-actor totals are merged; Hits stays empty and Target is 0.
		var merged = new Fight(0, all[0].First) { Last = all.Max(f => f.Last), CombatSeconds = secs };
		foreach (var f in all)
		{
			merged.Damage += f.Damage;
			foreach (var (actor, s) in f.Actors)
			{
				if (!merged.Actors.TryGetValue(actor, out var t)) merged.Actors[actor] = t = new();
				t.Merge(s);
			}
		}
		return merged;
	}

	// Caps Buffs and Heals; once more than KeepFights are closed, drops the oldest fights and the heals and buffs that predate every kept fight.
	internal void Prune()
	{
		// Trimming down to 200000 once past 300000 means the copy runs only now and then, not on
		// every call.
		if (Buffs.Count > 300000) Buffs.RemoveRange(0, Buffs.Count - 200000);
		if (Heals.Count > 300000) Heals.RemoveRange(0, Heals.Count - 200000);
		if (Closed.Count <= KeepFights) return;
		Closed.RemoveRange(0, Closed.Count - KeepFights);
		// All() is non-empty here because KeepFights closed fights remain. Permanent buff spans
		// never fall below oldest, so they survive this trim.
		var oldest = All().Min(f => f.First);
		Heals.RemoveAll(h => h.At < oldest);
		Buffs.RemoveAll(b => b.End < oldest);
	}

	/// <summary>
	/// With no boss check, every target uses FightGapSec.
	/// </summary>
	private double Gap(uint target) => _isBoss?.Invoke(target) == true ? BossGapSec : FightGapSec;

	// No game log needed: synthetic hits check fight splitting, owner credit, heal windows, death and HP 0 closes, buff uptime and segment growth.
	internal static void SelfTest()
	{
		var t0 = new DateTime(2026, 10, 27, 13, 0, 0, DateTimeKind.Utc);
		var meter = new LocalMeter(ownerOf: id => id == 50 ? 7u : 0u); // 50 = the owner's pet
		meter.Add(Hit(0, 7, 1000));
		meter.Add(Hit(5, 50, 500));						// pet hit: credited to owner
		meter.Add(Hit(6, 100, 425));						// self-hit: dropped
		meter.Add(Hit(10, 7, 200, dot: true));
		meter.Add(Hit(30, 7, 300));						// > 15 s idle: second fight
		meter.AddHeal(new(t0.AddSeconds(4), 7, 50, 2, 80));   // counted for actor 7
		meter.AddHeal(new(t0.AddSeconds(20), 7, 7, 2, 999));  // after the first fight: not counted for it
		meter.AddHeal(new(t0.AddSeconds(5), 50, 50, 2, 5000)); // pet refilling itself: dropped
		var fights = meter.All().ToArray();
		// The 80 heal at 4 s falls in [0, 10] s. The 999 heal at 20 s lies outside it, and the
		// 5000 self-refill was dropped.
		if (meter.HealsIn(fights[0]).GetValueOrDefault(7u) != 80) throw new Exception("Local meter heal selftest failed");
		// Death: a hit inside the grace still counts, the fight closes after it and ends at the death.
		meter.Died(100, t0.AddSeconds(31));
		meter.Add(Hit(32, 7, 50));
		meter.CloseIdle(t0.AddSeconds(34));
		// The hit at 32 s lies inside the 2 s grace after the 31 s death. CloseIdle at 34 s is
		// past 33 s and closes the fight.
		if (meter.Open.Any() || meter.Closed[^1].Damage != 350 || meter.Closed[^1].Seconds != 1) throw new Exception("Local meter death selftest failed");
		// HP 0: too long before NPC_DIED it is ignored, shortly before it the death is back-dated to it.
		var late = new LocalMeter(); late.Add(Hit(0, 7, 10)); late.HpZero(100, t0.AddSeconds(1)); late.Add(Hit(8, 7, 10)); late.Died(100, t0.AddSeconds(12));
		var alone = new LocalMeter();
		alone.Add(Hit(0, 7, 10)); alone.Add(Hit(9, 7, 10)); alone.HpZero(100, t0.AddSeconds(9.5)); alone.Add(Hit(9.8, 7, 10)); alone.Died(100, t0.AddSeconds(10));
		if (late.Open.Single().Seconds != 8 || Math.Abs(alone.Open.Single().Seconds - 9.5) > 1e-9) throw new Exception("Local meter HP 0 selftest failed");
		meter.AddBuff(new(t0.AddSeconds(2), 7, 1, 500, 7, 3000));
		meter.AddBuff(new(t0.AddSeconds(4), 7, 1, 500, 7, 3000));	// renewal: same span
		meter.AddBuff(new(t0.AddSeconds(6), 7, 1, 0, 0, 0, End: true));
		// The span from 2 s, renewed to end at 7 s and broken at 6 s, covers 4 s of a 10 s fight,
		// so uptime is 0.4.
		if (Math.Abs(meter.UptimeOn(fights[0], 7)[500].Uptime - 0.4) > 1e-9) throw new Exception("Local meter buff selftest failed");
		// Fight 0 is 1000 + 500 + 200 = 1700 over 0–10 s, with 2 hits and 1 tick. Fight 1 is 300 +
		// 50 = 350.
		if (fights.Length != 2 || fights[0].Damage != 1700 || fights[0].Seconds != 10 || fights[0].Actors[7].Hits != 2 || fights[0].Actors[7].Ticks != 1 || fights[1].Damage != 350)
			throw new Exception("Local meter selftest failed");

		// Segments: gaps of FightGapSec or more don't count as combat time, a new segment starts past idleSec.
		Fight seg = null;
		foreach (var (t, d) in new[] { (0.0, 100L), (10, 100), (40, 100), (45, 100) })
			seg = Grow(seg, Hit(t, 7, d), 7, idleSec: 5 * 60);
		if (seg.Damage != 400 || seg.Seconds != LocalMeter.FightGapSec || seg.Actors[7].Hits != 4) throw new Exception($"Local meter segment selftest failed: {seg.Damage} {seg.Seconds}");
		// 400 − 45 s exceeds the 300 s idle limit, so a new segment holds only the 5.
		if (Grow(seg, Hit(400, 7, 5), 7, idleSec: 5 * 60).Damage != 5) throw new Exception("Local meter segment idle selftest failed");
		Console.WriteLine("Local meter selftest PASSED");
		CombatHit Hit(double s, uint actor, long dmg, bool dot = false) => new(t0.AddSeconds(s), 100, actor, 1, 1, dmg, dot, false, false, false, 1, 2, 0);
	}
}
