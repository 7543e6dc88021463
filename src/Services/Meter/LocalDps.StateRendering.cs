using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

/// <summary>The client's own meter, fed by the packet parser.</summary>
internal sealed partial class LocalDps
{
    string Render(string requestPath)
    {
        // Drop any query string.
        var path = "/" + requestPath.TrimStart('/').Split('?', 2)[0];
        // Only the text after the first '?' is parsed; without one, every query lookup reads null.
        var query = HttpUtility.ParseQueryString(requestPath.Contains('?')
            ? requestPath[(requestPath.IndexOf('?') + 1)..] : "");
        // Arm order matters: each "/v1/fights/" suffix arm must come before the bare "/v1/fights/"
        // arm, which catches everything else under that prefix. A "/v1/history/" id that finds no
        // fight falls through every later arm to null.
        object? body = path switch
        {
            "/v1/state" => State(query["target"]),
            "/v1/targets" => Targets(),
            "/v1/party" => new { members = PartyIds(), updatedAt = _partyAt is { } at ? Unix(at) * 1000 : (double?)null },
            "/v1/pvp" => Pvp(),
            "/v1/pvp/watch" => Watch(),
            "/v1/pvp/sessions" => _pvp.List(Now, PvpMaps.Off(_mapId)),
            "/v1/live" => Live(DateTime.UtcNow),
            "/v1/history" => History(
                int.TryParse(query["limit"], out var limit) ? limit : 30, query["boss"] == "1", query["archived"] == "1"),
            _ when path.StartsWith("/v1/pvp/sessions/", StringComparison.Ordinal) =>
                _pvp.Get(Uri.UnescapeDataString(path["/v1/pvp/sessions/".Length..]), Now),
            "/v1/deaths/latest" => uint.TryParse(query["player"], out var dead)
                && _deaths.FindLastIndex(e => e.Victim == dead) is var i and >= 0
                // One object, not a bare array.
                ? new { deaths = new object[] { DeathRow(_deaths[i], _deaths[i].At) } }
                : new { deaths = Array.Empty<object>() },
            "/v1/health" => new DpsHealth(Version, "ok", null,
                _decoder.OwnId != 0, null,
                _decoder.OwnId == 0 ? null : new DpsSelf(_decoder.OwnId, NameOf(_decoder.OwnId),
                    // The client's own cast-progress counter, stamped with the time it was read.
                    _decoder.ServerId > 0 ? $"{_decoder.ServerId}" : null, SelfCpNow,
                    SelfCpNow is null ? null : (long?)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())),
            _ when path.StartsWith("/v1/history/", StringComparison.Ordinal)
                && FightById(path["/v1/history/".Length..]) is { } h => StateOf(h),
            _ when path.StartsWith("/v1/fights/", StringComparison.Ordinal) && path.EndsWith("/timeline", StringComparison.Ordinal) =>
                FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/timeline".Length])) is { } f
                    && uint.TryParse(query["player"], out var pid) ? Timeline(f, pid)
                    : new DpsTimeline(0, [], [], []),
            _ when path.StartsWith("/v1/fights/", StringComparison.Ordinal) && path.EndsWith("/boss-casts", StringComparison.Ordinal) =>
                FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/boss-casts".Length])) is { } f
                    ? BossCasts(f) : Array.Empty<DpsBossCast>(),
            _ when path.StartsWith("/v1/fights/", StringComparison.Ordinal) && path.EndsWith("/deaths", StringComparison.Ordinal) =>
                FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/deaths".Length])) is { } m ? Deaths(m) : null,
            _ when path.StartsWith("/v1/fights/", StringComparison.Ordinal) && path.EndsWith("/buffs", StringComparison.Ordinal) =>
                FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/buffs".Length])) is { } n ? GroupBuffs(n) : null,
            _ when path.StartsWith("/v1/fights/", StringComparison.Ordinal) => Array.Empty<object>(),
            _ when path.StartsWith("/v1/players/", StringComparison.Ordinal) =>
                Player(path["/v1/players/".Length..], query["fight"]),
            _ => null,
        };
        // Serializing by runtime type keeps every member of the anonymous objects. An unknown path
        // yields null rather than a body.
        return body == null ? null : JsonSerializer.Serialize(body, body.GetType(), Json);
    }

    /// <summary>
    /// Party names that resolve to no id (0) are dropped.
    /// </summary>
    uint[] PartyIds() => _party.Values.Select(_decoder.PlayerIdByName).Where(id => id != 0).ToArray();

    /// <summary>
    /// Including the start ticks keeps two fights on the same target apart.
    /// </summary>
    static string IdOf(Fight f) => $"{f.Target}-{f.First.Ticks}";
    static double Unix(DateTime at) => (at - DateTime.UnixEpoch).TotalSeconds;
    bool IsOpen(Fight f) => f.Target != 0 ? _meter.Open.Contains(f) : _meter.Open.Any();
    /// <summary>
    /// A null, empty or "current" id means the current fight. Segment ids are tried before the
    /// meter's fights.
    /// </summary>
    Fight? FightById(string id) => id is null or "current" or "" ? Current()
        : _solo is not null && id == SegmentId("solo", _solo) ? _solo
        : _dungeon is not null && id == SegmentId("dungeon", _dungeon) ? _dungeon
        : _meter.All().FirstOrDefault(f => IdOf(f) == id);
    static string SegmentId(string scope, Fight segment) => $"{scope}-{segment.First.Ticks}";

    // --- read side ---

    DpsState? Segment(string scope)
    {
        // Any scope other than "solo" reads the dungeon segment.
        var segment = scope == "solo" ? _solo : _dungeon;
        if (segment is null) return new(null, false, null, 0, null, 0, [], null, false, null, null);
        // The character as it stands — renames and cross-server logins are whatever the client settled on.
        if (scope == "solo" && _decoder.OwnId != 0)
            foreach (var id in segment.Actors.Keys.Where(id => id != _decoder.OwnId).ToArray()) Move(segment, id, _decoder.OwnId);
        // The same name behind two object ids reads as two fighters; fold them into one row.
        foreach (var named in segment.Actors.Keys.Where(id => NameOf(id) is not null).GroupBy(NameOf).Where(g => g.Count() > 1))
        {
            // The id kept is our own id first, then one the decoder resolves to a player, then the
            // one with the most damage.
            var keep = named.OrderByDescending(id => id == _decoder.OwnId).ThenByDescending(id => _decoder.PlayerOf(id) is not null)
                .ThenByDescending(id => segment.Actors[id].Damage).First();
            foreach (var id in named.Where(id => id != keep)) Move(segment, id, keep);
        }
        // Open while one of our fights is still open and the segment has not gone idle.
        var open = _meter.Open.Any(f => scope == "solo" ? f.Actors.ContainsKey(_decoder.OwnId) : Ours(f)) && (Now - segment.Last).TotalSeconds < DungeonIdleSec;
        var own = Current();
        // A segment's target never reports as a boss, even when the current fight's target is one.
        var target = own is null ? new DpsTarget(null, null, false, null, null, false, false, null, null) : TargetOf(own) with { IsBoss = false };
        var whole = StateOf(segment);
        var state = whole with
        {
            FightId = SegmentId(scope, segment), Active = open,
            Target = target, TargetId = own?.Target is { } t ? t : null, StoppedAt = null,
            Players = scope == "solo"
                ? whole.Players.Where(p => p.IsSelf).Select(p => p with { IsDead = open && p.IsDead }).ToArray()
                : whole.Players.GroupBy(p => p.Name ?? $"#{p.Id}").Select(g => g.OrderBy(p => p.Id == _decoder.OwnId ? 0 : 1).First() with
                {
                    // The character's own healing, summed over every id the name was seen under.
                    HealTotal = g.Sum(p => p.HealTotal), Hps = g.Sum(p => p.Hps),
                    IsDead = open && g.Any(p => p.IsDead),
                }).ToArray(),
        };
        return state;
    }

    // Folds one row into another: the same character can appear under more than one id.
    static void Move(Fight f, uint from, uint to)
    {
        // An id with no row leaves the fight unchanged.
        if (!f.Actors.Remove(from, out var stats)) return;
        if (f.Actors.TryGetValue(to, out var target)) target.Merge(stats); else f.Actors[to] = stats;
    }

    /// <summary>Re-applies ownership to a fight's accumulated rows: a pet that now resolves to its owner folds into
    /// the owner's row rather than sitting beside it as a second combatant.</summary>
    void Refold(Fight f)
    {
        // Keys are copied first because Move removes and adds rows during the loop.
        foreach (var id in f.Actors.Keys.ToArray())
            if (OwnerOf(id) is var owner && owner != 0 && owner != id) Move(f, id, owner);
    }

    /// <summary>
    /// Id 0 never counts as a player row.
    /// </summary>
    bool IsPlayerRow(uint id) => id != 0 && (id == _decoder.OwnId || NameOf(id) is not null);

    /// <summary>The player a fight measures. Fight.Self is 0 for a fight that opened before our own id resolved;
    /// such a fight falls back to our current id.</summary>
    uint SelfOf(Fight f) => f.Self == 0 ? _decoder.OwnId : f.Self;

    /// <summary>
    /// InParty may return null; only a definite true counts as party.
    /// </summary>
    bool Ours(Fight f) => f.Actors.Keys.Any(id => id == _decoder.OwnId || InParty(id) == true);
    Fight? Latest(uint target) => _meter.All().Where(f => f.Target == target).MaxBy(f => f.Last);

    /// <summary>
    /// Open boss fights involving us or the party win, with the last own target first. Otherwise
    /// the newest fight on that target, then the newest fight of all.
    /// </summary>
    Fight? Current() => _meter.Open.Where(f => IsBoss(f.Npc) && Ours(f)).OrderByDescending(f => f.Target == _lastOwnTarget)
        .ThenByDescending(f => f.Last).FirstOrDefault() ?? (_lastOwnTarget != 0 ? Latest(_lastOwnTarget) : null) ?? _meter.All().MaxBy(f => f.Last);

    DpsState State(string? target)
    {
        // Segment and PvP names are checked before the numeric parse, so they never read as target
        // ids.
        if (target is "solo" or "dungeon") return Segment(target);
        if (target == "pvp") return PvpState();
        // Any other non-numeric target finds no fight and returns the empty state.
        var f = target == "all" ? _meter.Session()
            : target is null ? Current()
            : long.TryParse(target, out var one) ? Latest((uint)one) : null;
        // Pinned is set only when one specific target was asked for.
        var state = f is null ? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null) : StateOf(f) with { Pinned = target is not null and not "all" };
        // The boss row follows the newest boss fight, whatever the player rows are about.
        var main = _meter.All().Where(f => IsBoss(f.Npc)).MaxBy(f => f.Last);
        return main is null ? state : state with { Boss = new(main.Target, TargetOf(main)) };
    }

    DpsTarget TargetOf(Fight f)
    {
        var npc = f.Npc;
        var name = npc == 0 ? null : _names.NpcName((int)npc);
        var hp = _decoder.HpOf(f.Target);
        // The pool's known maximum wins over a smaller total when the client never read a maximum of its own.
        if (hp is { } h && f.PoolMax > h.Max && !_decoder.MaxRead(f.Target) && !FightRecordPolicy.Dummy(name))
            hp = (h.Hp, f.PoolMax);
        var bar = ShownHp(f, hp, !IsOpen(f));
        var named = ClientNames.Internal(name) ? null : name;  // internal ids are not names
        // The percent is null when there is no bar or its total is 0. A bar of 250 out of 1,000
        // gives 25.0.
        return new(named, npc is 0 ? null : (long)npc, IsBoss(npc),
            bar is { total: > 0 } b ? 100.0 * b.hp / b.total : null, bar?.total, false, false, bar?.hp, f.Stage);
    }

    /// <summary>Exact client skill ids that never belong in a player's number: summon-stone and jump damage, and on
    /// Theostone's maps its vehicle shots. Longer ids are cut down to their leading digits first.</summary>
    internal static bool NoContribution(uint skill, int map)
    {
        var casting = skill;
        while (casting > 99_999_999) casting /= 10;
        // The loop cuts the id to at most eight digits. For example, 1,680,012,345 becomes
        // 16,800,123, and 16,800,123 / 10,000 = 1680 matches.
        if (casting / 10_000 == 1680 || casting == 1_093_901) return true;
        // Theostone's vehicle shots fall in the 3,000,000s once cut to seven digits.
        if (!TheostoneMaps.Contains(map)) return false;
        while (casting >= 10_000_000) casting /= 10;
        // After a second cut to seven digits, the uncounted window here is 3,000,000 to 3,099,999.
        return casting >= 3_000_000 && casting < 3_100_000;
    }

    /// <summary>Damage minus the skills that never belong in the number (<see cref="NoContribution"/>) — what
    /// the client shows as contribution and DPS.</summary>
    static long Counted(HitStats s, int map) => s.Damage - s.Skills.Where(k => NoContribution(k.Key, map)).Sum(k => k.Value.Damage);

    /// <summary>Contribution share over the fight's contribution total.</summary>
    static double ShareOf(Fight f, HitStats? s)
    {
        // The fight's damage less every row's uncounted skills.
        var total = f.Damage - f.Actors.Values.Sum(a => a.Damage - Counted(a, f.Map));
        // For a fight of 1,000 damage where rows carry 200 uncounted, the total is 800. A row
        // counting 400 gets 0.5. A missing row or a non-positive total gives 0.
        return s is not null && total > 0 ? (double)Counted(s, f.Map) / total : 0;
    }

    DpsState StateOf(Fight f)
    {
        // Attribution answers arrive while the fight runs; their effects belong where the damage lives.
        Refold(f);
        var heals = _meter.HealsIn(f);
        // Everyone who dealt damage or healed.
        var rows = f.Actors.Keys.Union(heals.Keys).Where(IsPlayerRow);
        // The stop time stays null while the fight is open. Rows sort by damage, then by healing.
        return new(IdOf(f), IsOpen(f), Unix(f.First) * 1000, f.Seconds, TargetOf(f), f.Damage,
            [.. rows.Select(id => PlayerOf(f, id, f.Actors.GetValueOrDefault(id) ?? new(), heals.GetValueOrDefault(id)))
                .OrderByDescending(p => p.Damage).ThenByDescending(p => p.HealTotal)],
            f.Target, false, null, IsOpen(f) ? null : Unix(f.Last) * 1000);
    }

    DpsPlayer PlayerOf(Fight f, uint id, HitStats s, long heal = 0)
    {
        // Id 0 is never marked as ourselves.
        var self = id == SelfOf(f) && id != 0;
        // Our own row is named and classed from what the client told us about itself — matched by id, or by the
        // name this process saw on it.
        var own = self && (id == _decoder.OwnId || _decoder.OwnName.Length > 0 && _nameSeen.GetValueOrDefault(id) == _decoder.OwnName);
        // With our own name known, the decoder's player record is skipped so the client's own name
        // and class win.
        var who = own && _decoder.OwnName.Length > 0 ? null : _decoder.PlayerOf(id);
        var name = who?.Name ?? (own ? _decoder.OwnName : _nameSeen.GetValueOrDefault(id));
        var job = who is { } w ? ClassOfJob(w.Job) : own ? ClassOfJob(_decoder.OwnJob) : name is not null ? ClassByName(name) : null;
        // Skills are only a last guess; when they give nothing, the earlier value stays.
        if (string.IsNullOrEmpty(job)) job = ClassBySkills(s) ?? job;
        return new(id, name, null, job, self, false, s.Damage, s.Damage / f.DpsSeconds,
            ShareOf(f, s), s.Hits, Rate(s.Crits, s.Hits), s.Max, null,
            CpOf(id), DeathCount(f, id),
            heal, heal / f.DpsSeconds, Rate(s.Backs, s.Hits), InParty(id),
            null, null, null, IsOpen(f) && _downAt.ContainsKey(id), Counted(s, f.Map));
    }

    /// <summary>
    /// No hits gives null rather than 0. For example, 3 crits over 12 hits gives 0.25.
    /// </summary>
    static double? Rate(long marked, long hits) => hits == 0 ? null : (double)marked / hits;

    /// <summary>
    /// Gives one row per target, taken from its newest fight, with our last target listed first.
    /// </summary>
    DpsTargetRow[] Targets() => [.. _meter.All().GroupBy(f => f.Target).Select(g => g.MaxBy(f => f.Last)!)
        .OrderByDescending(f => f.Target == _lastOwnTarget).ThenByDescending(f => f.Last).Select(TargetRow)];

    DpsFight[] History(int limit, bool boss, bool archived)
    {
        // A closed fight prefers its stored history row, matched by fight id.
        var finished = _meter.Closed.Select(f => _history.Row(IdOf(f)) ?? Row(f)).ToList();
        var seen = finished.Select(r => r.FightId).ToHashSet();
        // Kept history entries that are not among this session's closed fights.
        var lines = _history.All.Where(s => !seen.Contains(s.Row.FightId)).Select(s => s.Row);
        return Newest([.. finished, .. lines], limit, boss, archived ? id => MeterHistory.Mark(id) == 4 : null);
    }

    /// <summary>The shown HP pair for one fight: the lowest pool seen while the fight ran, kept above half a
    /// percent of the total.</summary>
    internal static (long hp, long total)? ShownHp(Fight f, (long hp, long total)? now, bool closed = false)
    {
        // A dead target, or a read without a total, is shown as read.
        if (f.DiedAt is not null || now is not { total: > 0 } hp)
            return now;
        // A low counts as known only once full HP was seen and a positive low was recorded.
        var known = f.FullHpAt is not null && f.LowHp > 0;
        var max = known ? f.LowHp : hp.hp;
        // Without a known low, only a closed fight that never reached zero is estimated.
        if (!known && (!closed || f.ZeroHpAt is not null)) return now;
        // The floor is total/200 + 1, so the bar never shows below half a percent. For a total of
        // 1,000,000 the floor is 5,001, and a lower low of 3,000 shows as 5,001.
        return (Math.Max(max, hp.total / 200 + 1), hp.total);
    }
}
