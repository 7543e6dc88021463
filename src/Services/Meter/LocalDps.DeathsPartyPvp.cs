using System.Buffers.Binary;
using System.Text;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services.Meter;

internal sealed partial class LocalDps
{
    private void Segments(in CombatHit hit, bool own)
    {
        var actor = Folded(hit.Actor);
        if (_decoder.PlayerOf(actor) is { } a) _nameSeen[actor] = a.Name;
        else if (own && _decoder.OwnName.Length > 0)
        {
            // own skill before the appearance or name packet has arrived — credit the player directly
            _nameSeen[_decoder.OwnId] = _decoder.OwnName;
            if (_decoder.OwnJob != 0) _jobs[_decoder.OwnName] = _decoder.OwnJob;
        }
        if (own)
            (_solo = LocalMeter.Grow(_solo, in hit, _decoder.OwnId, double.MaxValue)).Map = _mapId;
        (_dungeon = LocalMeter.Grow(_dungeon, in hit, actor, DungeonIdleSec)).Map = _mapId;
    }

    private void OwnTarget(uint target, DateTime at)
    {
        // a switch within 10s while the old target's fight is still open keeps the old target
        var declined = target != _lastOwnTarget && _lastOwnTarget != 0
            && (at - _lastOwnTargetHit).TotalSeconds < 10
            && _meter.Open.Any(f => f.Target == _lastOwnTarget);
        // A declined switch leaves the kept target in place. It does not refresh the hit time
        // either, so the switch goes through once 10s pass without a hit on the kept target.
        if (!declined) _lastOwnTarget = target;
        // The hit time refreshes only for the target that is kept.
        if (_lastOwnTarget == target) _lastOwnTargetHit = at;
    }

    /// <summary>A varint read off the front of the array.</summary>
    private static uint? Varint(byte[] b)
    {
        uint v = 0;
        for (int i = 0, s = 0; i < b.Length && s < 35; i++, s += 7)
        {
            // Seven bits per byte, lowest group first. For example, 0x96 0x01 gives 0x16 | (1 <<
            // 7) = 150. At most five bytes are read. An array that ends, or a fifth byte with the
            // high bit still set, yields null.
            v |= (b[i] & 0x7Fu) << s;
            if (b[i] < 0x80) return v;
        }
        return null;
    }

    /// <summary>A death notice: the dead entity's id, the killing skill and the killer's id. When the killer id is
    /// missing, the killer's name and then the recent hits taken fill it in.</summary>
    private void Death(byte[] body, DateTime at)
    {
        int p = 0;
        uint died = 0;
        for (int s = 0; p < body.Length && s < 35; s += 7)
        {
            byte b = body[p++];
            died |= (uint)(b & 0x7F) << s;
            if (b < 0x80) break;
        }
        // The bounds check also demands at least one byte after the four-byte skill code, so a
        // body that ends right after the skill is dropped.
        if (p + 4 >= body.Length) return;
        uint skill = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(p));
        p += 4;
        uint killer = 0;
        for (int s = 0; p < body.Length && s < 35; s += 7)
        {
            byte b = body[p++];
            killer |= (uint)(b & 0x7F) << s;
            if (b < 0x80) break;
        }
        var killName = CombatPackets.KillerOf(body, p).Name;
        lock (_gate)
        {
            _meter.Died(died, at);
            // Every death reaches the meter. Only player deaths get a log and PvP credit.
            if (!IsPlayer(died)) return;
            _downAt[died] = at;
            // the hits taken inside RecapSec leave the log with the death
            var hits = _taken.Remove(died, out var l) ? l.Where(h => (at - h.At).TotalSeconds <= RecapSec).ToArray() : [];
            // The window is cut from the RecapSec hits, so a RecapSec under 15 also shortens it.
            var window = hits.Where(h => (at - h.At).TotalSeconds <= 15).ToArray();
            if (killer == 0 && killName.Length > 0) killer = _decoder.PlayerIdByName(killName);
            if (killer == 0)
            {
                // A damaging hit with the killing skill wins. Otherwise the last damaging hit in
                // the window counts. With neither, the killer stays 0.
                var bySkill = window.LastOrDefault(h => !h.Heal && h.Skill == skill).Actor;
                killer = bySkill != 0 ? bySkill : window.LastOrDefault(h => !h.Heal).Actor;
            }
            if (!PvpMaps.Off(_mapId))
            {
                // Folding sends a summon's kill and assist credit to its owner.
                PvpDeath(died, Folded(killer), window.Where(h => !h.Heal).Select(h => Folded(h.Actor)));
                var self = _decoder.OwnName;
                var killerName = NameOf(Folded(killer)) ?? killName;
                _pvp.Died(at, died, self.Length > 0 && NameOf(died) == self,
                    killer != 0 && self.Length > 0 && killerName == self,
                    killerName.Length > 0 ? killerName : null);
            }
            // the last SavedPlayers damaging hits and the last 4 heals, in time order
            var sub = hits.Where(h => !h.Heal).TakeLast(SavedPlayers).Concat(hits.Where(h => h.Heal).TakeLast(4))
                .OrderBy(h => h.At).ToArray();
            // the last moment the player still stood at 70 or more
            int peak = Array.FindLastIndex(hits, h => Math.Max(h.HpBefore ?? 0, h.HpAfter ?? 0) >= 70);
            _deaths.Add(new DeathEntry(at, died, killer, skill, sub, hits.Where(h => !h.Heal).Sum(h => h.Amount),
                hits.Where(h => h.Dot).Sum(h => h.Amount), hits.Where(h => h.Heal).Sum(h => h.Amount),
                peak >= 0 ? (at - hits[peak].At).TotalSeconds : null));
            // Raised while still holding _gate.
            PlayerDown?.Invoke(died, died == _decoder.OwnId);
        }
    }

    /// <summary>Follows an actor's owner chain for up to four steps, so a summon's hit lands on the one who summoned it.</summary>
    private uint Folded(uint actor)
    {
        // Four steps cap the walk, so a cycle longer than a self-loop still ends.
        for (int i = 0; i < 4; i++)
        {
            uint next = _decoder.OwnerOf(actor);
            if (next == 0 || next == actor) break;
            actor = next;
        }
        return actor;
    }

    /// <summary>The player a summon serves — the decoder's owner first, the guessed owner when the decoder names none.</summary>
    private uint OwnerOf(uint id) => _decoder.OwnerOf(id) is { } p && p != 0 ? p : _guessedOwner.GetValueOrDefault(id);

    /// <summary>Deduces summon → owner from the class tag of its skill and the players hit inside OwnerGuessSec —
    /// one matching candidate yields a guess, a second yields nothing.</summary>
    private void GuessOwner(in CombatHit hit)
    {
        if (IsPlayer(hit.Actor)) { _playerHitAt[hit.Actor] = hit.At; return; }
        if (_decoder.OwnerOf(hit.Actor) != 0 || NpcOf(hit.Actor) != 0 || _notSummon.Contains(hit.Actor)) return;
        string? cls = SummonClass(hit.Skill);
        if (cls is null)
        { if (!hit.Periodic && _notSummon.Add(hit.Actor)) _guessedOwner.Remove(hit.Actor); return; }
        uint match = 0;
        foreach (var (p, at) in _playerHitAt)
        {
            // The own player never becomes a guessed owner. A player hit newer than this hit or
            // older than OwnerGuessSec is skipped.
            if (p == _decoder.OwnId || at > hit.At || (hit.At - at).TotalSeconds > OwnerGuessSec || ClassOf(p) != cls) continue;
            if (match != 0) return;   // a second candidate — no guess
            match = p;
        }
        if (match != 0) _guessedOwner[hit.Actor] = match;
    }

    /// <summary>Class tag of a skill code, for summon ownership matching; spirit skills count as the Elementalist's.</summary>
    private static string? SummonClass(uint skill)
    {
        if (CombatPackets.SpiritSkill(skill)) return "Elementalist";
        // For example, skill 14170123 / 10000 = 1417 gives Ranger.
        return (skill / 10000) switch
        {
            1417 or 1418 => "Ranger",
            1520 or 1528 or 1539 => "Sorcerer",
            1715 => "Cleric",
            _ => null,
        };
    }

    private string? ClassOf(uint player)
        => player == _decoder.OwnId ? ClassOfJob(_decoder.OwnJob)
         : _decoder.PlayerOf(player) is { } p ? ClassOfJob(p.Job) : null;

    /// <summary>Party traffic: room and roster on 0x02, a member's combat power on 0x1C, a leave notice otherwise.</summary>
    private void Party(byte a, byte[] message, DateTime at)
    {
        lock (_gate)
        {
            if (a == 0x02)
            {
                if (CombatPackets.ReadRoom(message) is { } room)
                {
                    // the trial stage counts only in instance 600074, outside its phases 6, 8, 11 and 12
                    _trialStage = room.Instance == 600074 && room.Phase is not (6 or 8 or 11 or 12) ? room.Stage : null;
                }
                var (party, members) = CombatPackets.ReadRoster(message);
                // a roster of one means the party is gone
                if (members.Count == 1) { _party.Clear(); _cp.Clear(); _partyId = 0; _partyAt = at; }
                else if (members.Count > 1)
                {
                    _partyId = party; _partyAt = at;
                    // Each roster replaces party and CP outright, so members who left fall out.
                    // Jobs and servers stay.
                    _party.Clear(); _cp.Clear();
                    foreach (var (id, name, job, cp, server) in members)
                    {
                        _party[id] = name; _jobs[name] = job;
                        // A CP of 0 is not stored, so CpOf falls through to the entity's figure.
                        if (cp > 0) _cp[name] = cp;
                        if (server > 0) _servers[name] = server;
                    }
                }
            }
            else if (a == 0x1C)
            {
                // keyed by name, like the roster
                if (CombatPackets.MemberCp(message) is (var member, var memberCp)
                    && _party.TryGetValue(member, out var memberName) && memberCp > 0)
                    _cp[memberName] = memberCp;
            }
            // any other message naming the tracked party at offset 2 means the party was left
            else if (message.Length >= 6 && BitConverter.ToUInt32(message, 2) == _partyId)
            { _party.Clear(); _cp.Clear(); _partyId = 0; _partyAt = at; _trialStage = null; }
        }
    }

    /// <summary>True/false when the party list is still known, null while it's empty.</summary>
    private bool? InParty(uint id)
        => _party.Count == 0 ? null : id == _decoder.OwnId || NameOf(id) is { } n && _party.ContainsValue(n);

    /// <summary>A player's combat power: the own live figure, then the party's by name, then the one read off the entity.</summary>
    private long? CpOf(uint id)
        => id == _decoder.OwnId && SelfCpNow is { } own ? own
         : NameOf(id) is { } name && _cp.TryGetValue(name, out var cp) ? cp
         : _entityCp.TryGetValue(id, out var ecp) ? ecp : null;

    private void PvpHit(in CombatHit hit)
    {
        if (PvpMaps.Off(_mapId)) return;
        var actor = Folded(hit.Actor);
        // The guessed owner is used only when folding did not reach a player.
        if (!IsPlayer(actor) && _guessedOwner.TryGetValue(actor, out var owner)) actor = owner;
        // Self-hits and hits where either side has no name are not tallied.
        if (actor == hit.Target || NameOf(actor) is not { } a || NameOf(hit.Target) is not { } t) return;
        Remember(actor); Remember(hit.Target);
        _pvpDamage[(a, t)] = _pvpDamage.GetValueOrDefault((a, t)) + hit.Damage;
        if (_decoder.OwnName.Length == 0) return;
        // With no party known, InParty is null and the hit still counts. Only a known party member
        // is left out.
        if (a == _decoder.OwnName && InParty(hit.Target) != true) _pvp.Hit(hit, hit.Target, outgoing: true);
        else if (t == _decoder.OwnName && InParty(actor) != true) _pvp.Hit(hit, actor, outgoing: false);
    }

    /// <summary>Keeps the last appearance body per player name; past 1000 names the store starts over.</summary>
    private void Appeared(string name, byte[] body)
    {
        // The store clears only when a new name would be added past 1000. A known name is just
        // overwritten.
        if (_appear.Count >= 1000 && !_appear.ContainsKey(name)) _appear.Clear();
        _appear[name] = body;
    }

    /// <summary>Kill credit: a death for the victim, a kill for the killer and an assist for every other named player
    /// who hit the victim.</summary>
    private void PvpDeath(uint victim, uint killer, IEnumerable<uint> hitters)
    {
        if (killer == victim || NameOf(victim) is not { } v || NameOf(killer) is not { } k) return;
        Score(v, deaths: 1);
        Score(k, kills: 1);
        // Assists count once per name. The killer and the victim are excluded after folding.
        foreach (var name in hitters.Where(h => h != killer && h != victim).Select(NameOf).OfType<string>().Distinct())
            Score(name, assists: 1);
    }

    private void Score(string name, long kills = 0, long assists = 0, long deaths = 0)
    {
        var s = _pvpScore.GetValueOrDefault(name);
        _pvpScore[name] = (s.Kills + kills, s.Assists + assists, s.Deaths + deaths);
    }

    private void Remember(uint id) { if (_decoder.PlayerOf(id) is { } p) _jobs[p.Name] = p.Job; else if (id == _decoder.OwnId && _decoder.OwnName.Length > 0) _jobs[_decoder.OwnName] = _decoder.OwnJob; }

    private string? ClassByName(string name) => _jobs.TryGetValue(name, out var job) ? ClassOfJob(job) : null;

    private DpsPvp Pvp()
    {
        var self = NameOf(_decoder.OwnId);
        // where the scoreboard was seen, its fields stand in for the counted score
        var board = Board();

        var players = _pvpDamage.Keys.SelectMany(k => new[] { k.Attacker, k.Target })
            .Concat(_pvpScore.Keys).Concat(board.Keys).Distinct()
            .Select(n => (Name: n,
                Score: board.TryGetValue(n, out var b) ? ((long)b.Time, (long)b.Contribution, (long)b.Battle) : _pvpScore.GetValueOrDefault(n),
                Dealt: _pvpDamage.Where(d => d.Key.Attacker == n).Sum(d => d.Value)))
            .OrderByDescending(x => x.Score.Item1).ThenByDescending(x => x.Dealt)
            .Select(x => new DpsPvpPlayer(x.Name, null, PvpClassId(ClassByName(x.Name)), x.Dealt, x.Score.Item1, x.Score.Item2, x.Score.Item3)).ToArray();
        return new DpsPvp(players,
            _pvpDamage.Where(d => d.Key.Attacker == self).OrderByDescending(d => d.Value)
                .Select(d => new DpsPvpDamage(d.Key.Target, null, d.Value, ClassByName(d.Key.Target), null)).ToArray(),
            _pvpDamage.Where(d => d.Key.Target == self).OrderByDescending(d => d.Value)
                .Select(d => new DpsPvpDamage(null, d.Key.Attacker, d.Value, null, ClassByName(d.Key.Attacker))).ToArray());
    }

    /// <summary>Scoreboard fields keyed by player name.</summary>
    private Dictionary<string, (int Time, int Battle, int Contribution)> Board()
    {
        var d = new Dictionary<string, (int Time, int Battle, int Contribution)>();
        foreach (var (order, fields) in _board)
        {
            // GetBytes uses the machine's byte order. The name comes from the first appearance in
            // the store's enumeration that holds those four bytes anywhere.
            var bytes = BitConverter.GetBytes(order);
            // the first stored appearance that contains the order id names its player
            if (_appear.FirstOrDefault(p => p.Value.AsSpan().IndexOf(bytes.AsSpan()) >= 0).Key is { } name)
            {
                d[name] = fields;
            }
        }
        return d;
    }
}
