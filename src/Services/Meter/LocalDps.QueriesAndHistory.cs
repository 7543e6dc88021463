/*
 * Answers the meter's read-side queries and keeps the history of closed fights. Body takes both
 * locks, closes idle fights and saves each newly closed one. SaveClosed renders every route a
 * client may later ask for into a history entry. FromHistory then serves a request from that entry
 * when it names a closed, saved fight, and Render handles it otherwise. The other members build
 * the PvP overlay, the live panel, death rows, CP and party lookups and display names, and Reset
 * saves and drops meter state; where both locks are taken, _decoder is locked before _gate.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PacketDotNet;
using PacketDotNet.Utils;
using SharpPcap;

namespace AionDropTracker.Services.Meter;

internal sealed partial class LocalDps
{
    private DpsState PvpState()
    {
        // When the overlay yields nothing, the result is an empty state with no target and no
        // opponents.
        if (_pvp.Overlay(Now) is not (var pvp, var opp))
            return new DpsState(null, false, null, 0, null, 0, []);
        // The combo suffix appears only from two in a row upward.
        var combo = pvp.Combo > 1 ? $" ×{pvp.Combo}" : "";
        // Opponent HP is 0 when dead and null when MaxHp is unknown; Hp 300 of MaxHp 1200 gives
        // 25.
        return new DpsState(
            pvp.Id,
            pvp.Active,
            pvp.StartedAt * 1000.0,
            pvp.DurationSec,
            new DpsTarget($"PvP {pvp.Kills} / {pvp.Deaths} / {pvp.Assists}" + combo, null, false, null),
            pvp.Dealt,
            opp.Select(o => new DpsPlayer(
                o.Id, o.Name, PvpClassId(o.ClassName), o.ClassName, false, false,
                o.Dealt, o.Dps, 0, o.DealtHits,
                o.DealtHits > 0 ? (double)o.DealtCrits / o.DealtHits : null,
                0, null,
                Cp: null, Deaths: o.Deaths, Taken: o.Taken,
                HpPct: o.Dead ? 0 : o.MaxHp > 0 ? 100.0 * o.Hp / o.MaxHp : null,
                Takedowns: o.HourKills + o.HourAssists)).ToArray());
    }

    internal void Flush()
    {
        // Locks in the same order as Body, CpByName and Reset, so two threads cannot each hold one
        // lock while waiting for the other.
        lock (_decoder)
            lock (_gate)
                _pvp.End(Now);
    }

    internal bool PinPvp(string id, bool on)
    {
        lock (_gate) return _pvp.Pin(id, on);
    }

    internal bool DeletePvp(string id)
    {
        lock (_gate) return _pvp.Delete(id);
    }

    internal bool PvpAutoShown()
    {
        // A PvE fight that includes the own character suppresses the automatic PvP view even while
        // PvP is active.
        lock (_gate) return _pvp.Fighting(Now) && !_meter.Open.Any(f => f.Actors.ContainsKey(_decoder.OwnId));
    }

    /// <summary>
    /// Unknown or null class names map to null rather than a default id.
    /// </summary>
    private static int? PvpClassId(string? cls) => cls switch
    {
        "Gladiator" => 2, "Templar" => 3, "Ranger" => 4, "Assassin" => 5,
        "Elementalist" => 6, "Sorcerer" => 7, "Cleric" => 8, "Chanter" => 9,
        _ => null,
    };

    private DpsWatch Watch() => new(
        _watch.ToArray(),
        _watch.Select(name =>
        {
            // An id of 0 means the name is not resolved yet, so id, display name and HP stay null.
            var id = _decoder.PlayerIdByName(name);
            var hp = id != 0 ? _decoder.HpOf(id) : null;
            return new DpsWatchPlayer(name, id != 0 ? id : null, id == 0 ? null : name, PvpClassId(ClassByName(name)),
                hp?.Hp, hp?.Max, hp is { Max: > 0 } h ? 100.0 * h.Hp / h.Max : null);
        }).ToArray());

    internal Dictionary<string, long> CpByName()
    {
        lock (_decoder)
        lock (_gate)
        {
            // Later sources overwrite earlier ones for the same name: per-entity CP first, then
            // the name-keyed table, then the own character's current CP.
            var m = new Dictionary<string, long>();
            foreach (var (id, v) in _entityCp)
                if (NameOf(id) is { } n) m[n] = v;
            foreach (var (n, v) in _cp) m[n] = v;
            if (SelfCpNow is { } self && NameOf(_decoder.OwnId) is { } me) m[me] = self;
            return m;
        }
    }

    internal string[] PartyNames()
    {
        lock (_decoder)
        lock (_gate)
            return [.. _party.Values];
    }

    internal Dictionary<uint, int> BossCastCounts()
    {
        // Counts cover every recorded cast per target, not only those of one fight.
        lock (_gate)
            return _bossCasts.GroupBy(c => c.Target).ToDictionary(g => g.Key, g => g.Count());
    }

    internal void WatchName(string name, bool add)
    { lock (_gate) if (add) _watch.Add(name); else _watch.Remove(name); }

    internal void ClearPvp()
    { lock (_gate) { _pvpDamage.Clear(); _pvpScore.Clear(); _board.Clear(); } }

    /// <summary>
    /// Keeps casts on the fight's target from its start to 2 seconds after its last event, with
    /// offsets in milliseconds from the start; a cast 12.5 s in gives 12500.
    /// </summary>
    private DpsBossCast[] BossCasts(Fight f) => _bossCasts
        .Where(c => c.Target == f.Target && c.T >= f.First && c.T <= f.Last.AddSeconds(2))
        .Select(c => new DpsBossCast((c.T - f.First).TotalMilliseconds, c.Skill, SkillName(c.Skill), c.Target)).ToArray();

    private DpsLive Live(DateTime now)
    {
        var self = _decoder.OwnId;
        // The open fight is looked up only once the own character has had a target, and the first
        // open fight containing self wins.
        var fight = _lastOwnTarget != 0
            ? _meter.Open.FirstOrDefault(f => f.Actors.ContainsKey(self))
            : null;
        var openBuffs = _meter.OpenBuffs.Where(b => b.Target == self).ToArray();
        // Nibelweave buffs are listed even outside a fight, while overlay buffs need a fight, and
        // the side timestamp is 0 when no side fight is set.
        return new DpsLive(
            Unix(now) * 1000,
            self,
            [.. openBuffs.Where(b => AssistData.Nibelweave.Contains(SkillOfBuff(b.Buff))).Select(LiveEffect)],
            fight == null ? [] : [.. openBuffs.Where(b => AssistData.Overlay.Contains(SkillOfBuff(b.Buff))).Select(LiveEffect)],
            _ownCasts.Select(t => new DpsLiveCast(t.Key, SkillName(t.Key), AssistData.Of(t.Key)?.Icon!, Unix(t.Value.At) * 1000, t.Value.Casts)).ToArray(),
            fight == null ? null : new DpsLiveTarget(fight.Target, TargetOf(fight).Name, TargetOf(fight).HpPct, IsBoss(fight.Npc)),
            _side.Fight, _side.Fight == 0 ? 0 : Unix(_side.Now) * 1000);
    }
    private DpsLiveEffect LiveEffect(BuffSpan s) => new(SkillOfBuff(s.Buff), BuffName(s.Buff)!, AssistData.Of(SkillOfBuff(s.Buff))?.Icon,
        s.Caster, s.Caster == _decoder.OwnId, Unix(s.Start) * 1000, Unix(s.End) * 1000, (s.End - s.Start).TotalMilliseconds);

    private object Deaths(Fight f)
    {
        var heals = _meter.HealsIn(f);
        return new { deaths = DeathRows(f, heals) };
    }

    /// <summary>
    /// A death in the fight window counts if the victim was an actor or was healed in the fight, or
    /// the fight's target killed them or hit them.
    /// </summary>
    private object[] DeathRows(Fight f, Dictionary<uint, long> heals) =>
        _deaths.Where(d => d.At >= f.First && d.At <= f.Last.AddSeconds(2) &&
                        (f.Actors.ContainsKey(d.Victim) || heals.ContainsKey(d.Victim) || d.Killer == f.Target ||
                         d.Hits.Any(h => h.Actor == f.Target)))
            .Select(d => DeathRow(d, f.First)).ToArray();

    /// <summary>
    /// All offsets are seconds from the given zero, which callers pass as the fight's first event.
    /// </summary>
    private object DeathRow(DeathEntry d, DateTime zero) =>
        new
        {
            playerId = d.Victim,
            playerName = NameOf(d.Victim) ?? "",
            cause = $"{ActorName(d.Killer)}: {SkillName(d.Skill)}",
            killer = ActorName(d.Killer),
            killerSkill = SkillName(d.Skill),
            offsetSec = (d.At - zero).TotalSeconds,
            taken = d.Taken,
            dot = d.Dot,
            healed = d.Healed,
            timeToDeathSec = d.TimeToDeath,
            hits = d.Hits.Select(h => new
            {
                source = ActorName(h.Actor),
                skill = SkillName(h.Skill),
                skillCode = h.Skill,
                amount = h.Amount,
                offsetSec = (h.At - zero).TotalSeconds,
                critical = h.Crit,
                isHeal = h.Heal,
                hpBefore = h.HpBefore,
                hpAfter = h.HpAfter,
            }),
        };

    /// <summary>
    /// Uses the same window as DeathRows, ending 2 seconds after the fight's last event.
    /// </summary>
    private int DeathCount(Fight f, uint id) => _deaths.Count(d => d.Victim == id && d.At >= f.First && d.At <= f.Last.AddSeconds(2));

    private string ActorName(uint id)
    {
        if (NameOf(id) is { } name) return name;
        // The decoder's NPC id is tried first, then an id remembered from earlier sightings, so
        // despawned NPCs keep their names.
        var npc = NpcOf(id) is var n && n != 0 ? n : _npcSeen.GetValueOrDefault(id);
        return (npc != 0 ? _names.NpcName((int)npc) : null) ?? $"#{id}";
    }

    /// <summary>
    /// Lookup order is assist data, then the NPC skill table, then client skill names; null when
    /// none knows the id.
    /// </summary>
    private static string? KnownSkillName(uint skill) =>
        AssistData.Of(skill)?.Name ?? NpcSkill(skill) ?? SkillNames.ClientSkillName(skill);

    /// <summary>
    /// The reflected-damage skill gets a fixed name, and unknown skills show as "#id".
    /// </summary>
    private static string SkillName(uint skill) =>
        skill != ReflectedSkill ? KnownSkillName(skill) ?? $"#{skill}" : ReflectedName;

    internal static uint ReportSkill(uint id) => Reports.Value.GetValueOrDefault(id, id);

    internal static int[]? Traits(uint id)
    {
        var min = id % 10000;
        // Accepts ids 11,000,000 to 19,999,999 whose last four digits are nonzero and end in 0.
        if (id is < 11_000_000 or > 19_999_999 || min == 0 || min % 10 != 0) return null;
        var d = new List<int>();
        // Inserting at the front keeps the digits most significant first: 1240 becomes 124 and
        // then [1, 2, 4].
        for (uint n = min / 10; n > 0; n /= 10) d.Insert(0, (int)(n % 10));
        // ступени 1–5, строго по возрастанию
        for (var i = 0; i < d.Count; i++)
            if (d[i] is < 1 or > 5 || i > 0 && d[i] <= d[i - 1]) return null;
        // For example 11001240 returns [1, 2, 4], while 11001320 fails on the descent from 3 to 2
        // and returns null.
        return d.ToArray();
    }

    private static string? NpcSkill(uint skill) =>
        NpcSkills.Value.TryGetValue(skill, out var s) ? (Lang.Language == "ru" ? s.ru : s.en) : null;

    /// <summary>
    /// The new meter resolves owners, real bosses and open-world bosses through the decoder's
    /// current NPC mapping.
    /// </summary>
    private LocalMeter NewMeter() => new(
        id => _decoder.OwnerOf(id),
        target => IsRealBoss(NpcOf(target)),
        target => FieldBosses.IsOpenWorld(NpcOf(target)));

    internal void Reset(string? scope = null)
    {
        lock (_decoder)
        lock (_gate)
        {
            // The solo, dungeon and pvp scopes reset only their own view and leave the meter and
            // event tables intact.
            if (scope == "solo") { _solo = null; return; }
            if (scope == "dungeon") { _dungeon = null; return; }
            if (scope == "pvp") { _pvp.Clear(Now); return; }
            // A cutoff near DateTime.MaxValue treats every open fight as idle, so SaveClosed
            // stores them all before the meter is replaced.
            _meter.CloseIdle(DateTime.MaxValue.AddDays(-1));
            SaveClosed();
            _meter = NewMeter();
            _lastOwnTarget = 0;
            _side = default;
            _blocks.Clear();
            _evades.Clear();
            _dead.Clear();
            _deaths.Clear();
            _taken.Clear();
            _downAt.Clear();
            _npcSeen.Clear();
            _ownCasts.Clear();
            _bossCasts.Clear();
            _lastCast.Clear();
        }
    }

    /// <summary>
    /// False while the own id is unknown (0); otherwise true for self and for anything the decoder
    /// says self owns.
    /// </summary>
    private bool Own(uint actor) => _decoder.OwnId != 0 && (actor == _decoder.OwnId || _decoder.OwnerOf(actor) == _decoder.OwnId);

    private uint NpcOf(uint target) => _decoder.NpcIdOf(target);

    /// <summary>
    /// Training dummies count as bosses for display but never as real bosses for kill reports or
    /// history.
    /// </summary>
    private static bool IsRealBoss(uint npc) => Bosses.ContainsKey(npc) && !Dummies.Contains(npc);

    internal static bool IsBossNpc(uint npc) => IsBoss(npc);

    private static bool IsBoss(uint npc) => Bosses.ContainsKey(npc) || Dummies.Contains(npc);

    // Enrage timers come from meter_npcs.txt; the names and stages above carry none.
    static readonly Lazy<Dictionary<uint, (string Name, int Enrage)>> Enrages = new(LoadBosses);
    /// <summary>
    /// Null when the NPC has no entry or its enrage value is 0.
    /// </summary>
    internal static int? EnrageSec(uint npc) => Enrages.Value.TryGetValue(npc, out var b) && b.Enrage > 0 ? b.Enrage : null;

    private static Dictionary<uint, (string Name, int Enrage)> LoadBosses()
    {
        var b = new Dictionary<uint, (string Name, int Enrage)>();
        using var s = typeof(LocalDps).Assembly.GetManifestResourceStream("AionDropTracker.meter_npcs.txt")!;
        using var r = new StreamReader(s);
        // Lines need a numeric id and a name after a tab; a missing or non-numeric third field
        // gives enrage 0, and a later duplicate id overwrites an earlier one.
        for (string? l; (l = r.ReadLine()) != null;)
            if (l.Split('\t') is { Length: >= 2 } p && uint.TryParse(p[0], out var npc))
                b[npc] = (p[1], p is [_, _, var e, ..] && int.TryParse(e, out var en) ? en : 0);
        return b;
    }

    internal string Body(string requestPath)
    {
        lock (_decoder)
        lock (_gate)
        {
            // Closing and saving first lets a fight that just went idle be served from history on
            // this same request.
            _meter.CloseIdle(Now);
            SaveClosed();
            return FromHistory(requestPath) ?? Render(requestPath);
        }
    }

    private string? FromHistory(string requestPath)
    {
        // Paths map as /v1/history/{id} to "state", /v1/fights/{id}/{sub} to sub or
        // "timeline/{player}", and /v1/players/{pid}[/x]?fight= to "player/{pid}" or "x/{pid}";
        // these keys match those SaveClosed writes.
        var url = "/" + requestPath.TrimStart('/').Split('?')[0];
        var q = System.Web.HttpUtility.ParseQueryString(
            requestPath.Contains('?') ? requestPath[(requestPath.IndexOf('?') + 1)..] : "");

        string? fight = null;
        string? route = null;
        if (url.StartsWith("/v1/history/")) { fight = url["/v1/history/".Length..]; route = "state"; }
        else if (url.StartsWith("/v1/fights/") && url["/v1/fights/".Length..].Split('/') is [var fid, var sub])
            { fight = Uri.UnescapeDataString(fid); route = sub == "timeline" ? $"timeline/{q["player"]}" : sub; }
        else if (url.StartsWith("/v1/players/") && url["/v1/players/".Length..].Split('/') is [var pid, .. var rest])
            { fight = q["fight"]; route = rest is [] ? $"player/{pid}" : $"{rest[0]}/{pid}"; }

        // An unmatched path leaves fight null and counts as open, so it falls through to Render.
        var open = fight is null or "" or "current" || FightById(fight) is { } cur && IsOpen(cur);
        if (open || !_history.Has(fight!)) return null;
        return _history.Body(fight!, route);
    }

    private void ReportKill(Fight f)
    {
        // Kills are reported only for real bosses that died after at least 10 seconds with a known
        // server id.
        if (f.DiedAt == null || !IsRealBoss(f.Npc) || f.Seconds < 10 || _decoder.ServerId <= 0) return;
        var players = StateOf(f).Players.Where(p => p.Name?.Length > 0 && p.ClassName?.Length > 0 && p.Damage > 0).Take(SavedPlayers)
            .Select(p => new DpsRecords.Player(p.Name!, p.IsSelf ? _decoder.ServerId : _servers.GetValueOrDefault(p.Name!), p.ClassName!, p.Cp, p.Damage, p.IsSelf))
            .ToArray();
        // Nothing is sent unless exactly one listed player is self.
        if (players.Count(p => p.Self) != 1) return;
        DpsRecords.Send(f.Npc, _names.NpcName((int)f.Npc) ?? $"#{f.Npc}",
            new DateTimeOffset(f.First.ToUniversalTime()).ToUnixTimeMilliseconds(), f.Seconds, f.Damage, players);
    }

    private void SaveClosed()
    {
        if (_meter.JustClosed.Count == 0) return;
        // Iterates a snapshot of the fights with damage; kill reports come before the Worth
        // filter, so unsaved fights can still be reported.
        foreach (var f in _meter.JustClosed.ToArray().Where(f => f.Damage > 0))
        {
            if (_history.Persistent) ReportKill(f);
            if (!Worth(f)) continue;
            var id = IdOf(f);
            var bodies = new Dictionary<string, string>();
            // A null render is skipped, so that route is left out of the entry.
            void Put(string key, string route) { var b = Render(route); if (b != null) bodies[key] = b; }
            Put("state", $"/v1/history/{id}");
            var players = DetailedPlayers(StateOf(f).Players);
            foreach (var p in players)
            {
                Put(  $"player/{p.Id}",   $"/v1/players/{p.Id}?fight={id}");
                Put( $"skills/{p.Id}",   $"/v1/players/{p.Id}/skills?fight={id}");
                Put(  $"buffs/{p.Id}",   $"/v1/players/{p.Id}/buffs?fight={id}");
                Put($"timeline/{p.Id}", $"/v1/fights/{id}/timeline?player={p.Id}");
            }
            foreach (var r in new[] { "boss-casts", "deaths", "buffs" }) Put(r, $"/v1/fights/{id}/{r}");
            _history.Add(new(Row(f), bodies, MeterHistory.CurrentVersion));
        }
        // Clearing afterward keeps a fight from being saved twice by the next Body or Reset.
        _meter.JustClosed.Clear();
    }

    /// <summary>
    /// Requires a non-internal NPC name and a player with damage, plus either own participation
    /// (acting or healed) or a real boss outside the open world.
    /// </summary>
    private bool Worth(Fight f) =>
        !ClientNames.Internal(_names.NpcName((int)f.Npc)) &&
        f.Actors.Any(a => IsPlayerRow(a.Key) && a.Value.Damage > 0) &&
        (SelfOf(f) is var me && me != 0 && (f.Actors.ContainsKey(me) || _meter.HealsIn(f).ContainsKey(me)) ||
         IsRealBoss(f.Npc) && !FieldBosses.IsOpenWorld(f.Npc));

    /// <summary>
    /// Keeps the top SavedPlayers by damage and adds self and party members ranked lower; with
    /// SavedPlayers 3 and self ranked fifth, four players are kept.
    /// </summary>
    internal static IEnumerable<DpsPlayer> DetailedPlayers(IEnumerable<DpsPlayer> players) =>
        players.OrderByDescending(p => p.Damage)
            .Select((p, i) => (p, i))
            .Where(x => x.i < SavedPlayers || x.p.IsSelf || x.p.InParty == true)
            .Select(x => x.p);
}
