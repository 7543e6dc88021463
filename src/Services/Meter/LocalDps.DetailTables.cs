using System.Text.Json;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// Local meter sessions: the DPS tab's tables, built from our own packet stream.
/// </summary>
internal sealed partial class LocalDps
{
    /// <summary>The main table row per skill group: damage, crit rate, share of the fight.</summary>
    internal static DpsSkill[] SkillRows(HitStats s) => s.Skills
        .GroupBy(k => ReportSkill(k.Key))
        .Select(g =>
        {
            var h = new HitStats();
            foreach (var x in g) h.Merge(x.Value);
            /// Name and icon fall back to the variant that did the most damage.
            var primary = g.MaxBy(k => k.Value.Damage).Key;
            // The row id is the reported group, not the variant with the most damage.
            var id = g.Key;
            var name = SkillNames.ExactSkillName(g.Key) ?? KnownSkillName(g.Key) ?? SkillName(primary);
            // The hit count includes ticks, but the crit rate is over direct hits only.
            var dd = h.Damage; var hits = h.Hits + h.Ticks; var crit = Rate(h.Crits, h.Hits);
            // A fight with no damage gives a share of 0 instead of dividing by zero.
            var max = h.Max; var share = s.Damage == 0 ? 0 : 1.0 * h.Damage / s.Damage;
            var icon = AssistData.Of(g.Key)?.Icon ?? AssistData.Of(primary)?.Icon;
            /// Traits of the most used variant that has any.
            var baseTraits = g.OrderByDescending(k => k.Value.Hits + k.Value.Ticks)
                .Select(k => Traits(k.Key)).FirstOrDefault(t => t != null);
            var perfect = Rate(h.Perfects, h.Hits);
            var multi = Rate(h.Multi, h.Hits);
            var hard = Rate(h.Hards, h.Hits);
            var parry = Rate(h.Parries, h.Hits);
            var front = Rate(h.Fronts, h.Hits);
            var back = Rate(h.Backs, h.Hits);
            // A group that only ticked has no minimum.
            var min = h.Hits == 0 ? (long?)null : h.Min;
            // The average spreads damage over hits and ticks, e.g. 1,000 damage from 3 hits and 2
            // ticks averages 200.
            var avg = h.Hits + h.Ticks == 0 ? (double?)null : 1.0 * h.Damage / (h.Hits + h.Ticks);
            return new DpsSkill(id, name, dd, hits, crit, max, share, icon,
                baseTraits, perfect, hard, front, back, parry, multi, null, min, avg);
        })
        .OrderByDescending(r => r.Damage).ToArray();

    /// <summary>Reads one fight's timeline from the hits it kept.</summary>
    private DpsTimeline Timeline(Fight f, uint player)
    {
        // A fight with a target, with no hits, or whose first hit is not after First starts at
        // First; otherwise the timeline starts at the first kept hit.
        var t0 = f.Target != 0 || f.Hits.Count == 0 || f.Hits[0].At <= f.First ? f.First : f.Hits[0].At;
        var secs = (int)Math.Ceiling(f.Seconds);
        var seconds = new DpsSecond[secs];
        for (var i = 0; i < secs; i++) seconds[i] = new DpsSecond(i * 1000.0, 0, 0);
        var casts = new List<DpsCast>();
        foreach (var h in f.Hits)
        {
            var ms = (h.At - t0).TotalMilliseconds;
            // Hits outside the timeline fold into the first or last second, so none of their
            // damage is dropped.
            var sec = Math.Clamp((int)(ms / 1000.0), 0, secs - 1);
            var self = h.Actor == player;
            // Group damage counts every actor, while player damage counts only our own hits.
            seconds[sec] = seconds[sec] with { GroupDamage = seconds[sec].GroupDamage + h.Damage, PlayerDamage = seconds[sec].PlayerDamage + (self ? h.Damage : 0) };
            /// Ticks are periodic follow-through, not separately pressed casts: they stay in the
            /// per-second damage line but never draw as ticks on the skill bars.
            if (self && !h.Periodic) casts.Add(new DpsCast(ms, h.Skill, h.Damage, h.Critical));
        }
        /// Buffs whose window the fight saw, in milliseconds from the fight's start.
        var intervals = _meter.Buffs.Where(s => s.Target == player && s.Start <= f.Last && s.End >= f.First && Shown(s) && BuffName(s.Buff) != null)
            .Select(s => new DpsBuffInterval(Math.Max(0, (s.Start - f.First).TotalMilliseconds),
                Math.Min(f.Seconds * 1000.0, (s.End - f.First).TotalMilliseconds), SkillOfBuff(s.Buff), s.Caster))
            .ToArray();
        return new DpsTimeline(f.Seconds * 1000.0, seconds, casts.ToArray(), intervals);
    }

    /// <summary>Buff ids from 100,000,000 up carry one extra trailing digit; collapse those to the skill.</summary>
    private static uint SkillOfBuff(uint buff) => buff >= 100_000_000 ? buff / 10 : buff;
    private static string BuffName(uint buff) => AssistData.Of(SkillOfBuff(buff))?.Name ?? SkillNames.ClientSkillName(SkillOfBuff(buff));
    private DpsBuff[] BuffRows(Fight f, Dictionary<uint, (double Uptime, uint Caster)> uptime) =>
        uptime.Select(k => (Id: k.Key, Name: BuffName(k.Key), k.Value.Uptime, k.Value.Caster)).Where(x => x.Name != null)
            .OrderByDescending(x => x.Uptime)
            .Select(x => new DpsBuff(x.Id, x.Name!, AssistData.Of(SkillOfBuff(x.Id))?.Icon!, Math.Min(1, x.Uptime), NameOf(x.Caster) ?? "", x.Uptime * f.Seconds)).ToArray();
    /// <summary>Permanent spans count only for buffs the assist data knows.</summary>
    private static bool Shown(BuffSpan s) => !s.Permanent || AssistData.Of(SkillOfBuff(s.Buff)) != null;

    /// <summary>
    /// Our own name wins only when it is non-empty; after that comes the known player, then any
    /// name seen, and the result can be null.
    /// </summary>
    private string NameOf(uint id) => id == _decoder.OwnId && _decoder.OwnName.Length > 0 ? _decoder.OwnName
        : _decoder.PlayerOf(id)?.Name ?? (_nameSeen.GetValueOrDefault(id));

    /// <summary>Buff uptimes per group member of the fight.</summary>
    private object GroupBuffs(Fight f)
    {
        /// Members are ourselves and known players who dealt damage or healed in the fight.
        var heals = _meter.HealsIn(f);
        // Union keeps a member who both dealt damage and healed to a single entry.
        var ids = f.Actors.Keys.Union(heals.Keys).Where(id => id == SelfOf(f) || _decoder.PlayerOf(id) != null);
        return new
        {
            players = ids.Select(id =>
            {
                // A member who only healed gets empty hit stats.
                var p = PlayerOf(f, id, f.Actors.GetValueOrDefault(id) ?? new(), heals.GetValueOrDefault(id));
                return new
                {
                    name = p.Name, className = p.ClassName,
                    buffs = BuffRows(f, _meter.UptimeOn(f, id, Shown)).Select(b => new { id = b.Id, name = b.Name, uptime = b.Uptime })
                };
            }).ToArray()
        };
    }

    /// <summary>Class by the skill ids used most: the class code is the id's leading two digits.</summary>
    internal static string? ClassBySkills(HitStats s) => s.Skills
        .Where(k => k.Value.Hits > 0)
        .Select(k =>
        {
            // Both id ranges reduce to a two-digit class code, e.g. 13,450,000 / 1,000,000 = 13
            // (Assassin) and 150,200,000 / 10,000,000 = 15 (Sorcerer); ids outside them become 0
            // and give no class.
            var cls = (k.Key is >= 11_000_000 and <= 19_999_999 ? k.Key / 1_000_000
                : k.Key is >= 110_000_000 and <= 190_999_999 ? k.Key / 10_000_000 : 0) switch
            {
                11 => "Gladiator", 12 => "Templar", 13 => "Assassin", 14 => "Ranger", 15 => "Sorcerer",
                16 => "Elementalist", 17 => "Cleric", 18 => "Chanter", _ => null,
            };
            // Classes are ranked by direct hits, so a skill that only ticks never decides; no
            // matching skill yields null.
            return (cls, hits: k.Value.Hits);
        })
        .Where(x => x.cls != null)
        .GroupBy(x => x.cls!, StringComparer.Ordinal)
        .MaxBy(g => g.Sum(x => x.hits))?.Key;
    /// <summary>
    /// Each class spans four job ids, and the order differs from the skill codes: job 13–16 is
    /// Ranger while skill code 13 is Assassin. Any other job gives an empty string.
    /// </summary>
    internal static string ClassOfJob(uint job) => job switch
    {
        >= 5 and <= 8 => "Gladiator",
        >= 9 and <= 12 => "Templar",
        >= 13 and <= 16 => "Ranger",
        >= 17 and <= 20 => "Assassin",
        >= 21 and <= 24 => "Elementalist",
        >= 25 and <= 28 => "Sorcerer",
        >= 29 and <= 32 => "Cleric",
        >= 33 and <= 36 => "Chanter",
        _ => "",
    };

    private DpsTargetRow TargetRow(Fight f)
    {
        var target = f.Target;
        var t = TargetOf(f);
        var boss = IsBoss(f.Npc);
        var chosen = f.Target == _lastOwnTarget;
        var sec = f.Seconds;
        var dmg = f.Damage;
        var me = f.Actors.GetValueOrDefault(SelfOf(f));
        var myDmg = me?.Damage;
        var open = IsOpen(f);
        var last = Unix(f.Last) * 1000;
        return new DpsTargetRow(target, t, boss, chosen, sec, dmg, myDmg, open, last);
    }
    /// <summary>
    /// hp must be present and Max nonzero; (250, 1000) gives 25.
    /// </summary>
    internal static double HpPercent((long Current, long Max)? hp) => 100.0 * hp.Value.Current / hp.Value.Max;
    /// The map sync frame: map id, padding, then the affix codes.
    internal static string PartySyncFrame(string map, string affixes)
        => "010000000001" + map + new string('0', 28) + $"04{affixes}0a";

    /// <summary>A synthetic auto-attack hit, sec seconds after t0.</summary>
    private static CombatHit Hit(uint actor, uint target, long damage, double sec, ref DateTime t0) =>
        new(t0.AddSeconds(sec), target, actor, 11020000, 0, damage, false, false, false, false);

    /// <summary>The sync packet for a map, without its first two bytes.</summary>
    internal static byte[] MapSyncPacket(string map) =>
        Convert.FromHexString("21360100000056040000FA0D9A0000000000D9C0D8C73B0EB3C70065214770C29C430000000000000000000000000000".Replace("56040000", map))[2..];

    /// <summary>One line for the PvP sessions the local api reports: "active:name dealt/taken,..." per session.</summary>
    private static string PvpSessions(Func<string, string> body)
    {
        using var doc = JsonDocument.Parse(body("v1/pvp/sessions"));
        var line = string.Join(";", doc.RootElement.GetProperty("sessions").EnumerateArray().Select(s =>
            $"{s.GetProperty("active").GetBoolean()}:" + string.Join(",", s.GetProperty("opponents").EnumerateArray()
                .Select(o => $"{o.GetProperty("name").GetString()} {o.GetProperty("dealt").GetInt64()}/{o.GetProperty("taken").GetInt64()}"))));
        // " off" is added only when pvpOff is present and true.
        return line + (doc.RootElement.TryGetProperty("pvpOff", out var off) && off.GetBoolean() ? " off" : "");
    }

    private readonly record struct TakenHit(DateTime At, uint Actor, uint Skill, long Amount, bool Crit, bool Heal, bool Dot,
        double? HpBefore, double? HpAfter = null);
    private readonly record struct DeathEntry(DateTime At, uint Victim, uint Killer, uint Skill, TakenHit[] Hits, long Taken, long Dot, long Healed, double? TimeToDeath);
}
