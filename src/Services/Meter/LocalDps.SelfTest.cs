using System.Text.Json;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

internal sealed partial class LocalDps
{
    internal static DpsFight[] Newest(IEnumerable<DpsFight> rows, int limit, bool boss, Func<string, bool>? kept = null)
        => rows.Where(r => !boss || r.IsBoss && FightRecordPolicy.KnownTarget(r.Target))
            .OrderByDescending(r => r.StartedAt)
            .Where((r, i) => i < Math.Clamp(limit, 10, 500) || (kept?.Invoke(r.FightId) ?? false))
            .ToArray();

    // Out of the build: this self-test checks another generation's data (meter_npcs.txt enrage
    // timers, 14 training dummies; this version hard-codes 28) and its fixture helpers (TestFight,
    // Pv, Pr, Pt, Pk, Pd, PvpSummary, ...) exist in no file. Define LOCALDPS_SELFTEST to build it.
#if LOCALDPS_SELFTEST
    internal static void SelfTest()
    {
        var rows = Enumerable.Range(0, 600).Select(TestFight)
            .Append(new DpsFight("boss", 1000, 60, "Boss", true, 1, 1, 1, null))
            .Append(new DpsFight("invisible", 3000, 60, null, true, 1, 1, 1, null));
        if (Newest(rows, 500, true) is not [{ FightId: "boss" }] || Newest(rows, 500, false).Length != 500
            || Newest(rows, 500, false).Any(IsInvisible))
            throw new Exception("Local meter history must pick bosses before the limit");
        var kept = Newest(rows, 500, false, KeptOld);
        if (kept is not { Length: 501 } || kept[^2].FightId != "t101" || kept[^1].FightId != "t0"
            || Newest(rows, 500, true, KeptAny) is not [{ FightId: "boss" }])
            throw new Exception("Local meter history must list archived fights past the limit");

        if (EnrageSec(2300582u) != 210 || EnrageSec(2090719u) != 600 || EnrageSec(2400032u) != null
            || !IsBossNpc(2300229u) || IsRealBoss(2090773u) || !IsRealBoss(2090719u) || Dummies.Count != 14)
            throw new Exception($"Meter NPC data selftest failed: {Dummies.Count} dummies");

        if (ClassBySkills(new HitStats
            {
                Skills =
                {
                    [16110004u] = new HitStats { Hits = 3 },
                    [161100040u] = new HitStats { Hits = 1 },
                    [11000010u] = new HitStats { Hits = 2 },
                    [0u] = new HitStats { Hits = 9 },
                    [14000001u] = new HitStats { Ticks = 9 },
                },
            }) != "Elementalist" || ClassBySkills(new HitStats()) != null)
            throw new Exception("Local meter class from skill family selftest failed");

        var detailed = DetailedPlayers(Enumerable.Range(1, 30).Select(TestPlayer).ToArray()).Select(PlayerId).ToHashSet();
        if (detailed.Count != 14 || !detailed.Contains(1) || !detailed.Contains(12) || detailed.Contains(13)
            || !detailed.Contains(20) || !detailed.Contains(25))
            throw new Exception("Saved fight details must cover the top 12, self and party");

        if (ReportSkill(16152400u) != 16152100u || ReportSkill(16290151u) != 16110000u || ReportSkill(13010040u) != 13010000u
            || ReportSkill(3000019u) != 3000019u || Traits(14340130u) is not [1, 3] || Traits(11013450u) is not [3, 4, 5]
            || Traits(14050008u) != null || Traits(16152400u) != null || Traits(30010020u) != null)
            throw new Exception("Skill report code / specialisation selftest failed");

        var skills = SkillRows(new HitStats
        {
            Damage = 10,
            Skills =
            {
                [11040000u] = new HitStats { Damage = 4, Hits = 1 },
                [11350000u] = new HitStats { Damage = 3, Hits = 1 },
                [11060010u] = new HitStats { Damage = 1, Hits = 1 },
                [11060030u] = new HitStats { Damage = 2, Hits = 3 },
            },
        });
        if (skills.Length != 3 || skills.Sum(SkillDamage) != 10 || skills.SingleOrDefault(IsMergedSkill) is not { Hits: 4, Spec: [3] })
            throw new Exception("Skill rows by report code failed: " + string.Join(", ", skills.Select(SkillText)));

        if (SkillRows(new HitStats { Damage = 5, Skills = { [16152400u] = new HitStats { Damage = 5, Hits = 1 } } })
                is not [{ SkillId: 16152100, Name: { } name }] || name != SkillNames.ExactSkillName(16152100))
            throw new Exception("Skill row must carry the client name of its report code");

        var now = DateTime.UtcNow;
        if (Percent(ShownHp(new Fight(1u, now) { LowHp = 3, FullHpAt = now }, (1000, 1000), false)) <= 0.5
            || Percent(ShownHp(new Fight(1u, now) { LowHp = 400, FullHpAt = now }, (1000, 1000), false)) != 40
            || Percent(ShownHp(new Fight(1u, now) { LowHp = 400 }, (1000, 1000), false)) != 100
            || Percent(ShownHp(new Fight(1u, now), (3, 1000), true)) <= 0.5
            || Percent(ShownHp(new Fight(1u, now) { ZeroHpAt = now }, (0, 1000), true)) != 0
            || Percent(ShownHp(new Fight(1u, now), (3, 1000), false)) != 0.3)
            throw new Exception("Local meter wipe at low HP must stay an attempt");

        var decoder = new PacketDecoder();
        decoder.EnableReplayWithoutIdentityForTest();
        var meter = new LocalDps(decoder, new ClientNames(), null, null) { PacketClock = true };
        meter.Feed(5, 56, Convert.FromHexString("eaed0142a13b1a5be3cd53e807f489d600"), "incoming", now);
        meter.Feed(4, 56, Convert.FromHexString("eaed010400a13b0000000000095ce3cd53010000009e55e8070100"), "incoming", now);
        using var state = JsonDocument.Parse(meter.Body("v1/state?target=30442"));
        if (state.RootElement.GetProperty("totalDamage").GetInt64() != 1000
            || meter._meter.Open.Single().Actors.Keys.Single() != 7585u
            || meter._meter.Open.Single().Actors[7585u].Damage != 1000
            || meter._meter.Open.Single().Actors[7585u].Skills.Keys.Single() != ReflectedSkill
            || SkillName(ReflectedSkill) != ReflectedName)
            throw new Exception("Reflected damage must be the reflecting player's, one skill of its own: " + state.RootElement);

        var fight = new Fight(1u, now) { Damage = 4000, Self = 1u };
        fight.Actors[1u] = new HitStats { Damage = 1000 };
        fight.Actors[1u].Skills[16800001u] = new HitStats { Damage = 300 };
        fight.Actors[1u].Skills[16110004u] = new HitStats { Damage = 700 };
        fight.Actors[2u] = new HitStats { Damage = 3000 };
        fight.Actors[2u].Skills[11020000u] = new HitStats { Damage = 2000 };
        fight.Actors[2u].Skills[30000171u] = new HitStats { Damage = 1000 };
        var before = (meter.PlayerOf(fight, 1u, fight.Actors[1u], 0), meter.PlayerOf(fight, 2u, fight.Actors[2u], 0));
        fight.Map = 610010;
        var after = (meter.PlayerOf(fight, 1u, fight.Actors[1u], 0), meter.PlayerOf(fight, 2u, fight.Actors[2u], 0));
        if (before.Item1 is not { Damage: 1000, ContributionDamage: 700 } || Math.Abs(before.Item1.Share - 0.1891891891891892) > 1e-9
            || before.Item2.ContributionDamage != 3000 || after.Item2.ContributionDamage != 2000
            || Math.Abs(after.Item1.Share - 0.25925925925925924) > 1e-9
            || Math.Abs(meter.Row(fight).SelfShare - 0.25925925925925924) > 1e-9
            || !NoContribution(168000001u, 0) || !NoContribution(1093901u, 0) || NoContribution(16110004u, 610010)
            || !NoContribution(3000017u, 600132) || NoContribution(3000017u, 600022) || NoContribution(ReflectedSkill, 610010))
            throw new Exception("Contribution exclusions failed");

        meter.Feed(2, 151, Convert.FromHexString(Packet("0a280900", "040000000e0000001800000022000000")), "incoming", now);
        var stage = meter._trialStage;
        meter.Feed(2, 151, Convert.FromHexString(Packet("d6270900", "040000000e0000001800000022000000")), "incoming", now);
        if (stage != 16 || meter._trialStage != null
            || meter.TargetOf(new Fight(5u, now) { Npc = 2300582u, Stage = 16 }).Stage != 16)
            throw new Exception($"Ordeal stage failed: {stage} {meter._trialStage}");

        var spirits = new PacketDecoder();
        spirits.EnableReplayWithoutIdentityForTest();
        spirits.SetReplayIdentity(7585u, "Me", 21u);
        var owner = new LocalDps(spirits, new ClientNames(), null, null) { PacketClock = true };
        owner.Feed(4, 56, Convert.FromHexString("eaed010400a13b87d4e10000022be29053010000009e55640100"), "incoming", now);
        owner.Feed(4, 56, Convert.FromHexString("eaed010400e707a4aaf50000022be29053010000009e55e8070100"), "incoming", now.AddSeconds(5));
        owner.Feed(4, 56, Convert.FromHexString("eaed010400e707a4aaf50000022be29053010000009e55e8070100"), "incoming", now.AddSeconds(12));
        owner.Feed(4, 56, Convert.FromHexString("eaed010400e607a4aaf50000022be29053010000009e55320100"), "incoming", now.AddSeconds(21));
        using var owned = JsonDocument.Parse(owner.Body("v1/state?target=30442"));
        var players = owned.RootElement.GetProperty("players");
        if (owned.RootElement.GetProperty("totalDamage").GetInt64() != 2150 || players.GetArrayLength() != 1
            || players[0].GetProperty("damage").GetInt64() != 100)
            throw new Exception("Ownerless spirit owner guess failed: " + owned.RootElement);

        owner.Feed(4, 56, Convert.FromHexString("eaed010600a13b87d4e10000020000022be29053010000009e55640100"), "incoming", now.AddSeconds(22));
        owner.Feed(2, 56, Convert.FromHexString("a13b00ddaf1e0001"), "incoming", now.AddSeconds(22));
        using (var live = JsonDocument.Parse(owner.Body("v1/live")))
        {
            if (live.RootElement.GetProperty("side").GetInt32() != 2
                || Math.Abs(live.RootElement.GetProperty("sideMs").GetDouble() - Unix(now.AddSeconds(22)) * 1000) > 1
                || !live.RootElement.GetProperty("casts").EnumerateArray().Any(IsOwnPotion))
                throw new Exception("Live hit side / own potion cast failed: " + live.RootElement);
        }

        var pvpDecoder = new PacketDecoder();
        pvpDecoder.EnableReplayWithoutIdentityForTest();
        pvpDecoder.SetReplayIdentity(7585u, "Me", 21u);
        pvpDecoder.DecodeMessageForTest(Convert.FromHexString("4536090000000703466F6501"), null, true);
        var pvp = new LocalDps(pvpDecoder, new ClientNames(), null, null);
        var t0 = DateTime.UtcNow;
        lock (pvp._gate)
        {
            pvp._guessedOwner[50u] = 9u;
            pvp.PvpHit(PvpHitAt(7585u, 9u, 40000, -20));
            pvp.PvpHit(PvpHitAt(50u, 7585u, 30000, -2));
            pvp._party[1u] = "Foe";
            pvp._party[2u] = "Me";
            pvp.PvpHit(PvpHitAt(7585u, 9u, 999, -1));
            pvp._party.Clear();
        }
        var opened = PvpSummary();
        pvp.Feed(33, 54, PvpPacket("56040000"), "incoming", t0);
        pvp.Feed(33, 54, PvpPacket(""), "incoming", t0);
        lock (pvp._gate)
            pvp.PvpHit(PvpHitAt(7585u, 9u, 40000, 1));
        if (opened != "True:Foe 40000/30000" || PvpSummary() != "False:Foe 40000/30000 off")
            throw new Exception("Local PvP sessions failed: " + opened + " | " + PvpSummary());
        DeathSelfTest();
    }

    private static void DeathSelfTest()
    {
        var dd = new PacketDecoder();
        dd.EnableReplayWithoutIdentityForTest();
        dd.SetReplayIdentity(7585u, "Me", 21u);
        var dm = new LocalDps(dd, new ClientNames(), null, null) { PacketClock = true };
        var down = new List<bool>();
        dm.PlayerDown += (_, dead) => down.Add(dead);
        var t = DateTime.UtcNow;

        byte[] real = Convert.FromHexString("eaed010400a13b87d4e10000022be29053010000009e55640100");
        byte[] raw = Convert.FromHexString("a13b0400eaed0187d4e10000022be29053010000009e55640100");
        Pv(1000, 7); Pr(-35, 4, 56, raw); Pv(950, 0); Pr(-20, 4, 56, raw); Pv(650, 0); Pr(-1, 4, 56, raw);
        Pv(0, 0); Pr(-0.5, 4, 56, real); Pt(0);

        var a = JsonDocument.Parse(dm.Body("v1/deaths/latest?player=7585"));
        try
        {
            var recap = FightInsights.ParseDeaths(a.RootElement) is [{ Taken: 200, TimeToDeath: 20, Killer: "#30442" } x] ? x : null;
            if (recap is not { Hits: [{ HpBefore: 95, HpAfter: 65, At: -20 }, { HpBefore: 65, HpAfter: 0 }] }
                || down is not [true] || !Pk())
                throw new Exception("Death recap of the last 30 s failed: " + a.RootElement);
        }
        finally
        {
            a.Dispose();
        }

        var armed = new List<bool>();
        Pd(0.3); Pv(50, 0); armed.Add(Pk());
        Pd(2); Pv(500, 0); armed.Add(Pk());
        Pt(3); Pr(4, 4, 56, real); armed.Add(Pk());
        Pr(7.5, 4, 56, real); armed.Add(Pk());
        Pt(8); Pr(9, 38, 141, new byte[] { 0xa1, 0x3b }); armed.Add(Pk());
        Pt(10); Pd(200); armed.Add(Pk());
        if (armed is not [true, false, true, false, false, false])
            throw new Exception("Death mark failed: " + string.Join(",", armed));
    }
#endif

    private DpsFight Row(Fight f)
    {
        var self = f.Actors.GetValueOrDefault(SelfOf(f));
        return new DpsFight(IdOf(f), Unix(f.First), f.Seconds, TargetOf(f).Name, IsBoss(f.Npc), f.Damage,
            (self?.Damage ?? 0) / f.DpsSeconds, ShareOf(f, self),
            f.Zone ?? (_decoder.Location.Length > 0 ? _decoder.Location : null));
    }

    private object? Player(string rest, string fightId)
    {
        var parts = rest.Split('/');
        if (!uint.TryParse(parts[0], out var id) || FightById(fightId) is not { } f)
            return null;
        var heals = _meter.HealsIn(f).GetValueOrDefault(id);
        if (!f.Actors.TryGetValue(id, out var stats))
        {
            if (heals == 0)
                return null;
            stats = new HitStats();
        }
        if (parts.Length > 1 && parts[1] == "buffs")
            return new DpsBuffs(BuffRows(f, _meter.UptimeOn(f, id, Shown)),
                BuffRows(f, _meter.UptimeOn(f, f.Target, s => s.Caster == id && Shown(s))));
        if (parts.Length > 1 && parts[1] == "skills")
            return SkillRows(stats);
        var player = PlayerOf(f, id, stats, heals);
        return new DpsPlayerDetail(id, player.Name, null, player.ClassName, player.IsSelf, stats.Damage, player.Dps, f.Seconds,
            stats.Hits, player.CritRate, Rate(stats.Backs, stats.Hits), Rate(stats.Fronts, stats.Hits), Rate(stats.Hards, stats.Hits),
            Rate(stats.Perfects, stats.Hits), Rate(stats.Parries, stats.Hits), Rate(stats.Multi, stats.Hits), player.Cp,
            player.Deaths, heals, player.Hps, Rate(stats.Evaded, stats.Hits + stats.Attempts),
            _blocks.Count(b => b.Item2 == id && b.Item1 >= f.First && b.Item1 <= f.Last),
            stats.Attempts,
            _evades.Count(e => e.Item2 == id && e.Item1 >= f.First && e.Item1 <= f.Last),
            stats.Evaded,
            f.Incoming.TryGetValue(id, out var h)
                ? new DpsDefence(h.Hits, h.Damage, h.Blocks, h.FullBlocks, h.Parries, h.Evades, Rate(h.Blocks, h.Hits),
                    h.Sources.OrderByDescending(x => x.Value.Item1).Select(x =>
                    {
                        var npc = NpcOf(x.Key);
                        var seen = npc != 0 ? npc : _npcSeen.GetValueOrDefault(x.Key);
                        return new DpsDefenceSource(x.Key, ActorName(x.Key), seen == 0 ? null : seen, x.Value.Item1, x.Value.Item2);
                    }).ToArray())
                : null);
    }
}
