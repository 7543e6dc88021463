/*
 * Turns incoming game messages, raised by a PacketDecoder, into per-target fights held in a
 * LocalMeter. Around those fights it keeps tables for deaths, the party roster, Combat Power, boss
 * casts, buffs and PvP scores, and it answers request paths with JSON built from them. Feed runs
 * on the decoder's event, sorts each message by its two leading bytes and changes shared state
 * only under _gate. Body is the read entry point: it closes idle fights, saves any just-closed
 * ones as pre-rendered route bodies in MeterHistory, and then answers from that archive or renders
 * live state. Two running segments, solo and dungeon, collect hits across fights in parallel with
 * the per-target meter.
 */
using AionDropTracker.Services.Packets;
using System.Buffers.Binary;
using System.Text.Json;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// Written from the decoder's packet thread through Feed and the event handlers, and read from
/// request handlers through Body, CpByName, PartyNames, BossCastCounts and Reset. The readers that
/// need decoder state lock the decoder first and then _gate, always in that order.
/// </summary>
internal sealed class LocalDps
{
    /// <summary>
    /// Reported as the version field of the /v1/health answer.
    /// </summary>
    internal const string Version = "own-meter-0.1";

    private readonly PacketDecoder _decoder;
    private readonly ClientNames _names;
    /// <summary>
    /// Not readonly because Reset swaps in a fresh meter after it archives the open fights.
    /// </summary>
    private LocalMeter _meter;
    private readonly MeterHistory _history;
    /// <summary>
    /// The entity the local player is treated as fighting, kept sticky by OwnTarget; 0 means none
    /// yet.
    /// </summary>
    private uint _lastOwnTarget;
    private DateTime _lastOwnTargetHit;
    /// <summary>
    /// Roster id from the last multi-member roster; a leave notice carrying this id clears the
    /// party.
    /// </summary>
    private uint _partyId;
    /// <summary>
    /// Time of the last roster change, including clears; /v1/party reports it in Unix milliseconds.
    /// </summary>
    private DateTime? _partyAt;
    /// <summary>
    /// Own Combat Power, the character name it was read for and the time it was read; SelfCpNow
    /// uses all three.
    /// </summary>
    private long? _selfCp;
    private string? _selfCpName;
    private DateTime _selfCpAt;
    /// <summary>
    /// Seconds a fresh own CP value must have existed before SelfCpNow hands it out.
    /// </summary>
    private const double SelfCpSettleSec = 3;
    /// <summary>
    /// Timestamp of the last incoming message. It serves as the clock when PacketClock is set, and
    /// it dates death events that come without their own time.
    /// </summary>
    private DateTime _lastAt;
    // Segment'ы по сценариям.
    internal const double DungeonIdleSec = 300;
    /// <summary>
    /// Solo segment: only the local player's own hits, with no idle limit passed to Grow.
    /// </summary>
    private Fight? _solo;
    /// <summary>
    /// Dungeon segment: every counted hit, with DungeonIdleSec as its idle limit; it is dropped
    /// when the world string changes.
    /// </summary>
    private Fight? _dungeon;
    // Свой CP отдаём, только если он пришёл для текущего персонажа и пролежал не меньше SelfCpSettleSec.
    private long? SelfCpNow => _selfCpName is { } n && n == _decoder.OwnName && (Now - _selfCpAt ).TotalSeconds >= SelfCpSettleSec ? _selfCp : null;
    // Источник времени: live — настенные часы, запись — метка последнего пакета.
    internal bool PacketClock { get; init; }
    /// <summary>
    /// When PacketClock is set and no message has arrived yet, this returns default(DateTime).
    /// </summary>
    private DateTime Now => PacketClock ? _lastAt : DateTime.UtcNow;
    // Пайплайн packet thread → scan thread → HTTP handler: collections редактируем только под _gate.
    private readonly object _gate = new ();

    /// <summary>
    /// Hits flagged with bit 0 on a player target; the player detail view counts them within the
    /// fight window.
    /// </summary>
    private readonly List<(DateTime At, uint Target)> _blocks = [];
    // When each non-player entity died; hits landing on it well after that are dropped.
    private readonly Dictionary<uint, DateTime> _dead = [];
    // Each player's recent incoming hits, oldest first, reported on their death: what killed them.
    private readonly Dictionary<uint, Queue<(DateTime At, uint Actor, uint Skill, long Amount, bool Crit, bool Heal)>> _taken = [];
    /// <summary>
    /// Own skill id mapped to the time of its last direct hit and the number of such hits; periodic
    /// ticks are not counted.
    /// </summary>
    private readonly Dictionary<uint, (DateTime At, int N)> _ownCasts = [];
    // NPC entity id → its real NPC id, remembered from the hits it dealt.
    private readonly Dictionary<uint, uint> _npcSeen = [];
    /// <summary>
    /// One entry per player death, holding the victim, the resolved killer, the skill and up to ten
    /// recent hits and heals for the death recap.
    /// </summary>
    readonly List<(DateTime At, uint Player, uint Killer, uint Skill, (DateTime At, uint Actor, uint Skill, long Amount, bool Crit, bool Heal)[] Hits)> _deaths = [];
    // The current party as the server broadcasts it (entity id → name), and each member's Combat Power where it
    // sends one; members are matched to fight rows by name. Broadcast roster of the last party seen, 0 while none.
    private readonly Dictionary<uint, string> _party = [];
    /// <summary>
    /// Combat Power by member name from roster and member-update messages; it is cleared whenever
    /// the party is cleared.
    /// </summary>
    private readonly Dictionary<string, long> _cp = [];
    /// <summary>
    /// Server number by player name, taken from rosters and sent with records; it is never cleared.
    /// </summary>
    private readonly Dictionary<string, int> _servers = [];
    /// <summary>
    /// Combat Power by entity id from per-entity CP messages; it is used when no name-based value
    /// exists.
    /// </summary>
    private readonly Dictionary<uint, long> _entityCp = [];
    /// <summary>
    /// Log of boss casts that changed the boss's cast, read back per fight window and counted per
    /// boss.
    /// </summary>
    readonly List<(DateTime At, uint Target, uint Skill)> _bossCasts = [];
    /// <summary>
    /// Last cast type and skill per boss entity, so a repeated report of the same cast is not
    /// logged twice.
    /// </summary>
    private readonly Dictionary<uint, (byte Cast, uint Skill)> _lastCast = [];

    // PvP accounting
    private readonly Dictionary<(string A, string B), long> _pvpDamage = [];
    /// <summary>
    /// Per-name PvP tallies: kills, assists and deaths.
    /// </summary>
    private readonly Dictionary<string, (long K, long As, long D)> _pvpScore = [];
    // Last job seen per player name — where the class is known gives PvP spec icons the assets don't carry.
    readonly Dictionary<string, uint> _jobs = [];
    // Players being watched on the PvP Watch tab — empty hides the subpanel.
    readonly HashSet<string> _watch = new (StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Last non-empty world string; an empty string here means none has been seen yet.
    /// </summary>
    private string _world = "";

    // Имена, уже виденные по entity id: id живут на сессию, а имя нужно и после того, как игрок пропал.
    private readonly Dictionary<uint, string> _nameSeen = [];

    /// <summary>
    /// Subscribes to decoder events as soon as it is built, so callers should expect Feed to start
    /// running right away. historyFile is passed straight to MeterHistory.
    /// </summary>
    internal LocalDps(PacketDecoder decoder, ClientNames names, string? historyFile = null)
    {
        _decoder = decoder;
        _names = names;
        // NewMeter captures lambdas that call back into this instance, so the decoder fields must
        // already be assigned here.
        _meter = NewMeter();
        _history = new MeterHistory(historyFile);
        decoder.DecodedMessageObserved += Feed;
        decoder.CharacterIdentityChanged += (name, _) =>
        {
            lock (_gate)
            {
                // After an identity change, a CP value read less than 30 seconds earlier is moved
                // over to the new name. An older value keeps its old name, so SelfCpNow hides it
                // until a fresh CP message arrives.
                if (_selfCpName != name && (Now - _selfCpAt).TotalSeconds < 30) _selfCpName = name;
            }
        };
        decoder.EntityDied += id =>
        {
            lock (_gate)
            {
                // Before any message has been fed, _lastAt is default, so the wall clock is used
                // instead.
                var at = _lastAt == default ? DateTime.UtcNow : _lastAt;
                _meter.Died(id, at);
                // Only non-players are marked dead, because the late-hit filter in Feed must never
                // drop hits on players.
                if (!IsPlayer(id)) _dead[id] = at;
            }
        };
        // HP reaching zero is only passed to the meter; it does not mark the entity dead for the
        // late-hit filter.
        decoder.EntityHpZero += id => { lock (_gate) _meter.HpZero(id, _lastAt == default ? DateTime.UtcNow : _lastAt); };
        decoder.WorldArrived += (stream, _) =>
        {
            // Строку мира шлют при каждой загрузке. Смена сервера с открытым боссом — смена карты:
            // его сегмент мёртв, счёт не переносим.
            lock (_gate)
            {
                // Empty world strings are ignored, which leaves both the dungeon segment and
                // _world as they were.
                if (stream.Length == 0) return;
                // The first world string only records itself. A later, different one drops the
                // dungeon segment without archiving it, while the solo segment survives.
                if (_world.Length > 0 && stream != _world)
                    _dungeon = null;
                _world = stream;
            }
        };
    }

    // Игрок — свой персонаж или тот, кого декодер знает как игрока.
    private bool IsPlayer(uint id) => id != 0 && (id == _decoder.OwnId || _decoder.PlayerOf(id) is not null);

    /// <summary>
    /// Keeps each player's last 40 incoming hits and heals, oldest first, for the death recap. A
    /// damaging actor's NPC id is also remembered so it can still be named after the decoder
    /// forgets it.
    /// </summary>
    private void Took(uint player, DateTime at, uint actor, uint skill, long amount, bool crit, bool heal)
    {
        if (!_taken.TryGetValue(player, out var q)) _taken[player] = q = new ();
        q.Enqueue((at, actor, skill, amount, crit, heal));
        while (q.Count > 40) q.Dequeue();
        if (!heal)
        {
            var npc = NpcOf(actor);
            if (npc != 0) _npcSeen[actor] = npc;
        }
    }

    /// <summary>
    /// Sorts each decoded message by its two kind bytes and either updates a side table or, for hit
    /// and heal messages, the meter and segments. Every branch returns once handled. Parser
    /// failures end in the empty catch, so one malformed message only skips itself.
    /// </summary>
    internal void Feed(byte a, byte b, byte[] body, string direction, DateTime at)
    {
        try
        {
            if (direction != "incoming") return;
            // Set before any branch runs, so even ignored incoming messages move the packet clock
            // forward.
            _lastAt = at;
            // When the body starts with a well-formed varint entity id, that id is removed from
            // _dead, so later hits on it are no longer dropped.
            if (a == 0x41 && b == 0x36) { if (Varint(body) is { } alive) lock (_gate) _dead.Remove(alive); return; }
            if (a == 0x04 && b == 0x8D) { Death(body, at); return; }
            if (((a == 0x02 || a == 0x1B) && b == 0x97) || (a == 0x1C && b == 0x92))
            {
                // The kind bytes are put back in front of the body because the CombatPackets
                // readers parse whole messages with the two-byte header.
                Party(a, [a, b, .. body], at);
                return;
            }
            if (a == 0x45 && b == 0x36)
            {
                var p = CombatPackets.PlayerCp([0x45, 0x36, .. body]);
                if (p is { } cp) lock (_gate) _entityCp[cp.Ent] = cp.Cp;
                return;
            }
            if (a == 0x33 && b == 0x36)
            {
                // Both self-CP messages store the value under the name the decoder currently
                // reports, stamped with the message time so the settle delay counts from here.
                if (CombatPackets.SelfCp([0x33, 0x36, .. body]) is { } cp) lock (_gate)
                    { _selfCp = cp; _selfCpName = _decoder.OwnName; _selfCpAt = at; }
                return;
            }
            if (a == 0x56 && b == 0x36)
            {
                if (CombatPackets.SelfCpUpdate([0x56, 0x36, .. body]) is { } cp) lock (_gate)
                    { _selfCp = cp; _selfCpName = _decoder.OwnName; _selfCpAt = at; }
                return;
            }
            if (a == 0x02 && b == 0x38
                && CombatPackets.ReadCast([0x02, 0x38, .. body]) is { } cast)
            {
                // Касты запоминаем только для боссов, и только когда каст сменился.
                if (IsBoss(NpcOf(cast.Target))) lock (_gate)
                {
                    // A target with no earlier cast gives (0, 0) here, so its first cast is logged
                    // unless both its type and its skill are 0.
                    var prev = _lastCast.GetValueOrDefault(cast.Target);
                    // The cast is logged when either the cast type or the skill differs from the
                    // last one seen for this boss.
                    if (prev.Cast != cast.Type || prev.Skill != cast.Skill)
                    {
                        _lastCast[cast.Target] = (cast.Type, cast.Skill);
                        _bossCasts.Add((at, cast.Target, cast.Skill));
                    }
                }
                return;
            }
            // Every remaining kind has 0x38 as its second byte; other messages are not used.
            if (b != 0x38) return;
            if (a is 0x2A or 0x2B or 0x2C)
            {
                // A buff message may carry several spans, so they are parsed outside the lock and
                // added to the meter under it.
                var buffs = new List<BuffHit>();
                CombatPackets.ReadBuffs([a, b, .. body], at, buffs);
                lock (_gate) foreach (var bf in buffs) _meter.AddBuff(in bf);
                return;
            }
            if (a is not (0x04 or 0x05)) return;
            // Builds the same header-prefixed message as the spread form above, by explicit copy.
            var body8 = new byte[2 + body.Length];
            body8[0] = a; body8[1] = b;
            Array.Copy(body, 0, body8, 2, body.Length);
            // Both parsers run on the same bytes, so one message can count as a hit, a heal, both,
            // or neither. Neither ends processing here.
            var parsedHit = CombatPackets.TryRead(body8, at, out var h);
            var parsedHeal = CombatPackets.TryReadHeal(body8, at, out var heal);
            if (!parsedHit && !parsedHeal) return;
            lock (_gate)
            {
                if (parsedHeal)
                {
                    _meter.AddHeal(in heal);
                    // Heals on players go into their incoming queue, where the death recap keeps
                    // up to three of them.
                    if (IsPlayer(heal.Target)) Took(heal.Target, at, heal.Actor, heal.Skill, heal.Amount, false, true);
                }
                if (parsedHit && IsPlayer(h.Target)) Took(h.Target, at, h.Actor, h.Skill, h.Damage, h.Critical, false);
                // A hit with flag bit 0 set on a player is stored as a block for the detail view.
                if (parsedHit && (h.Flags & 1) != 0 && IsPlayer(h.Target)) _blocks.Add((at, h.Target));
                // From here on only damage hits continue; heal-only messages have already been
                // counted.
                if (!parsedHit) return;
                var own = Own(h.Actor);
                // Direct own hits, including pet hits via Own, raise the per-skill counter and
                // refresh its time. The first hit gives N = 0 + 1 = 1.
                if (own && !h.Periodic) _ownCasts[h.Skill] = (h.At, (_ownCasts.GetValueOrDefault(h.Skill).N) + 1);
                // Hits on players never reach the meter or segments; they only feed the PvP damage
                // table.
                if (IsPlayer(h.Target)) { PvpHit(in h); return; }
                if (_decoder.OwnerOf(h.Target) != 0) return; // удары по питомцам не считаем
                // Удар NPC по тому, кто не NPC, — не наш бой.
                if (NpcOf(h.Target) == 0 && NpcOf(h.Actor) != 0) return;
                // Поздние удары после гибели моба идут на тот же entity id — их отбрасываем.
                if (_dead.TryGetValue(h.Target, out var diedAt) && h.At > diedAt.AddSeconds(2)) return;
                // The meter may return null, and then the hit is not added to either segment.
                var f = _meter.Add(in h);
                // The fight's NPC id is filled in from the decoder when the meter left it at 0.
                if (f is { Npc: 0 }) f.Npc = NpcOf(h.Target);
                if (f is not null) Segments(in h, own);
                // Archives any fights the meter has put into JustClosed, so closings found while
                // adding hits are saved without waiting for a read.
                SaveClosed();
                // Only direct own hits can move the sticky own target.
                if (own && !h.Periodic) OwnTarget(h.Target, h.At);
            }
        }
        catch (Exception)
        {
        }
    }

    // Сегменты: соло — только свои удары, подземелье — все удары, закрывается после DungeonIdleSec тишины.
    // Удары питомцев и слуг идут на их хозяина.
    private void Segments(in CombatHit hit, bool own)
    {
        // Pet and servant hits are folded to their owner, and the owner's name is cached under
        // that id so rows keep a name after the decoder forgets the player.
        var actor = Folded(hit.Actor);
        if (_decoder.PlayerOf(actor) is { } pl)
            _nameSeen[actor] = pl.Name;
        else if (own && _decoder.OwnName.Length > 0)
            _nameSeen[_decoder.OwnId] = _decoder.OwnName;
        // Solo always files the hit under the own id, while dungeon files it under the folded
        // actor.
        if (own) _solo = LocalMeter.Grow(_solo, in hit, _decoder.OwnId, double.MaxValue);
        _dungeon = LocalMeter.Grow(_dungeon, in hit, actor, DungeonIdleSec);
    }

    // Своя цель: удар по другой цели её не перебивает, пока прежний бой открыт и с последнего удара по ней
    // не прошло 10 секунд.
    private void OwnTarget(uint target, DateTime at)
    {
        // The target is kept when all three hold: a target already exists, it was hit within the
        // last 10 seconds, and an open fight on it remains. Example: our target A was hit 4 s ago
        // and A's fight is open, so a hit on B is ignored; 11 s later, B takes over.
        if (target != _lastOwnTarget && _lastOwnTarget != 0
            && (at - _lastOwnTargetHit).TotalSeconds < 10
            && _meter.Open.Any(f => f.Target == _lastOwnTarget))
            { return; }
        _lastOwnTarget = target;
        _lastOwnTargetHit = at;
    }

    /// <summary>
    /// Reads an unsigned varint in 7-bit groups, least significant first, from at most five bytes.
    /// Example: 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150. It returns null when no byte below
    /// 0x80 ends the value.
    /// </summary>
    private static uint? Varint(byte[] b)
    {
        uint v = 0;
        for (int i = 0, s = 0; i < b.Length && s < 35; i++, s += 7) { v |= (uint)(b[i] & 0x7F) << s; if (b[i] < 0x80) return v; }
        return null;
    }

    /// <summary>
    /// Reads the death message as a varint victim, then a 4-byte little-endian skill, then a varint
    /// killer. The meter is told about every death, and a player's death also builds the PvP tally
    /// and a recap entry.
    /// </summary>
    private void Death(byte[] body, DateTime at)
    {
        int p = 0; uint victim = 0;
        for (int s = 0; p < body.Length && s < 35; s += 7) { byte x = body[p++]; victim |= (uint)(x & 0x7F) << s; if (x < 0x80) break; }
        // The body must reach beyond the four skill bytes, so a message that ends right after the
        // skill is ignored.
        if (p + 4 >= body.Length) return;
        // Read in little-endian order whatever the machine's byte order is.
        var skill = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(p));
        p += 4;
        uint killer = 0;
        for (int s = 0; p < body.Length && s < 35; s += 7) { byte x = body[p++]; killer |= (uint)(x & 0x7F) << s; if (x < 0x80) break; }
        lock (_gate)
        {
            // The meter learns of every death, player or not, before the player check.
            _meter.Died(victim, at);
            if (!IsPlayer(victim)) return;
            // The victim's queue is removed, so the next life starts empty. Only entries within 15
            // seconds before the death go into the recap.
            var hits = _taken.Remove(victim, out var q)
                ? [.. q.Where(h => (at - h.At).TotalSeconds <= 15)] : Array.Empty<(DateTime At, uint Actor, uint Skill, long Amount, bool Crit, bool Heal)>();
            if (killer == 0)
            {
                // Без убийцы в пакете — последний удар тем же навыком, иначе просто последний удар.
                var bySkill = hits.LastOrDefault(h => !h.Heal && h.Skill == skill).Actor;
                // Example: the message names skill 500 and no killer. The last damaging hit with
                // skill 500 gives the killer; with no such hit, the last damaging hit does; with
                // no damage at all, the killer stays 0 and PvpDeath drops the kill.
                killer = bySkill != 0 ? bySkill : hits.LastOrDefault(h => !h.Heal).Actor;
            }
            // The killer and hitters are folded to their owners, so a pet's kill counts for its
            // owner.
            PvpDeath(victim, Folded(killer), hits.Where(h => !h.Heal).Select(h => Folded(h.Actor)));
            // The recap keeps the last seven damaging hits and the last three heals, sorted back
            // into time order. The killer stored here is not folded.
            _deaths.Add((at, victim, killer, skill, [.. hits.Where(h => !h.Heal).TakeLast(7).Concat(hits.Where(h => h.Heal).TakeLast(3)).OrderBy(h => h.At)]));
        }
    }

    // Питомец и слуга наносят урон от своего хозяина.
    private uint Folded(uint actor) { var o = _decoder.OwnerOf(actor); return o != 0 ? o : actor; }

    // Состав группы — только этот пакет, не список видимых игроков.
    // A roster with one entry means the party is gone; a notice carrying the current party id right after the
    // header clears it as well.
    private void Party(byte a, byte[] message, DateTime at)
    {
        // The whole roster update runs under _gate because request threads read _party and _cp.
        lock (_gate)
        {
        if (a == 0x02)
        {
            // A roster message lists entity, name, job, CP and server for each member.
            var (id, members) = CombatPackets.ReadRoster(message);
            // No members means the message was not a roster, so state stays as it was.
            if (members.Count == 0) return; // не объект состава
            // A single-member roster clears the party, roster id and CP table, so InParty returns
            // null again.
            if (members.Count == 1) { _party.Clear(); _cp.Clear(); _partyId = 0; _partyAt = at; return; }
            // A fresh roster replaces the previous one completely. Jobs and servers are kept by
            // name outside it and survive the clear.
            _partyId = id; _partyAt = at;
            _party.Clear(); _cp.Clear();
            foreach (var (ent, name, job, cp, server) in members)
            {
                _party[ent] = name;
                _jobs[name] = job;
                // Zero or negative CP and server values are not stored, so an earlier known value
                // is never overwritten by one.
                if (cp > 0) _cp[name] = cp;
                if (server > 0) _servers[name] = server;
            }
        }
        else if (a == 0x1C)
        {
            // CP участника обновляется без нового списка состава: принимаем только для тех, кто уже в группе.
            if (CombatPackets.MemberCp(message) is { } m
                && _party.TryGetValue(m.Ent, out var mName)
                && m.Cp > 0)
                _cp[mName] = m.Cp;
        }
        else if (message.Length >= 6 && BitConverter.ToUInt32(message, 2) == _partyId)
        { _party.Clear(); _cp.Clear(); _partyId = 0; _partyAt = at; }
        }
    }

    // Мы всегда в нашей группе; id чужого бывает повторно использован незнакомцем.
    private bool? InParty(uint id)
        => _party.Count == 0 ? null
            : id == _decoder.OwnId ? true
            : NameOf(id) is { } name && _party.ContainsValue(name);

    /// <summary>
    /// Own CP is tried first, and only once settled. Then comes the roster CP by the id's name,
    /// then the per-entity CP. Null means none is known.
    /// </summary>
    private long? CpOf(uint id)
        => id == _decoder.OwnId && SelfCpNow is { } self ? self
           : NameOf(id) is { } name && _cp.TryGetValue(name, out var v) ? v
           : _entityCp.TryGetValue(id, out var direct) ? direct : null;

    /// <summary>
    /// Records player-versus-player damage by name pair. Self-hits and hits where either side has
    /// no known name are skipped.
    /// </summary>
    private void PvpHit(in CombatHit hit)
    {
        var actor = Folded(hit.Actor);
        if (actor == hit.Target || NameOf(actor) is not { } from || NameOf(hit.Target) is not { } to) return;
        // The job of each side is stored by name so the PvP views can show a class.
        Remember(actor);
        Remember(hit.Target);
        // Damage adds up per ordered pair (from, to), so A hitting B and B hitting A stay separate
        // entries.
        _pvpDamage[(from, to)] = _pvpDamage.GetValueOrDefault((from, to)) + hit.Damage;
    }

    /// <summary>
    /// A suicide or a death without a named victim and killer changes no score.
    /// </summary>
    private void PvpDeath(uint victim, uint killer, IEnumerable<uint> hitters)
    {
        if (killer == victim || NameOf(victim) is not { } dead || NameOf(killer) is not { } by) return;
        Score(dead, deaths: 1);
        Score(by, kills: 1);
        // Each other named hitter from the recap window gets one assist per death, however often
        // they hit.
        foreach (var name in hitters.Where(h => h != killer && h != victim).Select(NameOf).OfType<string>().Distinct())
            Score(name, assists: 1);
    }

    /// <summary>
    /// A name not yet scored starts from (0, 0, 0).
    /// </summary>
    private void Score(string name, long kills = 0, long assists = 0, long deaths = 0)
    {
        var s = _pvpScore.GetValueOrDefault(name);
        _pvpScore[name] = (s.K + kills, s.As + assists, s.D + deaths);
    }

    /// <summary>
    /// Stores the job of a known player, or of the own character when the decoder no longer lists
    /// it as a player.
    /// </summary>
    private void Remember(uint id)
    {
        if (_decoder.PlayerOf(id) is { } p)
        {
            var (name, job) = p;
            _jobs[name] = job;
            return;
        }
        if (id == _decoder.OwnId && _decoder.OwnName.Length > 0) _jobs[_decoder.OwnName] = _decoder.OwnJob;
    }

    /// <summary>
    /// A name with no stored job gives null; a stored job outside the known ranges gives "".
    /// </summary>
    private string? ClassByName(string name) => _jobs.TryGetValue(name, out var job) ? ClassOfJob(job) : null;

    /// <summary>
    /// Builds three lists. The scoreboard covers every name seen in damage or score, sorted by
    /// kills and then damage dealt. The other two show damage the local player dealt and damage the
    /// local player took, each largest first.
    /// </summary>
    private DpsPvp Pvp()
    {
        var self = NameOf(_decoder.OwnId);
        return new DpsPvp(
            [.. _pvpDamage.Keys.SelectMany(k => new[] { k.A, k.B }).Concat(_pvpScore.Keys).Distinct()
                .Select(n => (Name: n, Score: _pvpScore.GetValueOrDefault(n), Damage: _pvpDamage.Where(d => d.Key.A == n).Sum(d => d.Value)))
                .OrderByDescending(x => x.Score.K).ThenByDescending(x => x.Damage)
                .Select(x => new DpsPvpPlayer(x.Name, null, PvpClassId(ClassByName(x.Name)), x.Damage, x.Score.K, x.Score.As, x.Score.D))],
            [.. _pvpDamage.Where(d => d.Key.A == self).OrderByDescending(d => d.Value)
                .Select(d => new DpsPvpDamage(d.Key.B, null, d.Value, ClassByName(d.Key.B), null))],
            [.. _pvpDamage.Where(d => d.Key.B == self).OrderByDescending(d => d.Value)
                .Select(d => new DpsPvpDamage(null, d.Key.A, d.Value, null, ClassByName(d.Key.A)))]);
    }

    /// <summary>
    /// Unknown, null or empty class names give null.
    /// </summary>
    private static int? PvpClassId(string? cls) => cls switch
    {
        "Gladiator" => 2,
        "Templar" => 3,
        "Ranger" => 4,
        "Assassin" => 5,
        "Elementalist" => 6,
        "Sorcerer" => 7,
        "Cleric" => 8,
        "Chanter" => 9,
        _ => null,
    };

    /// <summary>
    /// HP percent is computed only when the decoder has HP with a positive maximum. A watched name
    /// with no known entity id gets null id, entity name and HP.
    /// </summary>
    private DpsWatch Watch() => new([.. _watch], [.. _watch.Select(name =>
    {
        var id = _decoder.PlayerIdByName(name);
        var hp = id != 0 ? _decoder.HpOf(id) : null;
        return new DpsWatchPlayer(name, id != 0 ? id : null, id == 0 ? null : name, PvpClassId(ClassByName(name)),
            hp?.Item1, hp?.Item2, hp is { } h && h.Item2 > 0 ? 100d * h.Item1 / h.Item2 : null);
    })]);

    // Вся таблица CP, которую мы успели увидеть: UI не должен знать, по какому сообщению именно.
    internal Dictionary<string, long> CpByName()
    {
        // Locks the decoder and then _gate, the same order as Body and Reset.
        lock (_decoder) lock (_gate)
        {
            // Later sources overwrite earlier ones for the same name: entity CP first, then roster
            // CP, then the settled own CP.
            var names = new Dictionary<string, long>();
            foreach (var (id, value) in _entityCp)
                if (NameOf(id) is { } name) names[name] = value;
            foreach (var (name, value) in _cp) names[name] = value;
            if (SelfCpNow is { } own && NameOf(_decoder.OwnId) is { } ownName) names[ownName] = own;
            return names;
        }
    }

    /// <summary>
    /// Copies the roster names under both locks so the caller gets a snapshot.
    /// </summary>
    internal string[] PartyNames() { lock (_decoder) lock (_gate) return [.. _party.Values]; }

    // Число запомненных кастов по каждому боссу.
    internal Dictionary<uint, int> BossCastCounts() { lock (_gate) return _bossCasts.GroupBy(c => c.Target).ToDictionary(g => g.Key, g => g.Count()); }

    /// <summary>
    /// The watch set ignores letter case, so adding "Abc" and then removing "abc" leaves it empty.
    /// </summary>
    internal void WatchName(string name, bool add) { lock (_gate) { if (add) _watch.Add(name); else _watch.Remove(name); } }
    /// <summary>
    /// Only PvP damage and scores are cleared; jobs and the watch list stay.
    /// </summary>
    internal void ClearPvp() { lock (_gate) { _pvpDamage.Clear(); _pvpScore.Clear(); } }

    /// <summary>
    /// Boss casts that fall between the fight's first hit and two seconds after its last hit, with
    /// times in milliseconds from the fight start.
    /// </summary>
    private DpsBossCast[] BossCasts(Fight f) => [.. _bossCasts
        .Where(c => c.Target == f.Target && c.At >= f.First && c.At <= f.Last.AddSeconds(2))
        .Select(c => new DpsBossCast(TotalMs: (c.At - f.First).TotalMilliseconds, Skill: c.Skill, SkillName: SkillName(c.Skill), NpcId: c.Target))];

    // Сводка по своей текущей цели: активные эффекты, свои касты и полоса цели.
    private DpsLive Live(DateTime now)
    {
        // Looks up the open fight on the sticky own target and the buffs active at now that have a
        // resolvable name. Permanent buffs are left out.
        var self = _decoder.OwnId;
        var fight = _lastOwnTarget != 0 ? _meter.Open.FirstOrDefault(f => f.Target == _lastOwnTarget) : null;
        var buffs = _meter.OpenBuffs.Where(s => s.Start <= now && s.End > now && !s.Permanent && BuffName(s.Buff) is not null).ToArray();
        // Times are given in Unix milliseconds. Target effects are only the buffs the local player
        // cast on the target.
        return new DpsLive(
            At: Unix(now) * 1000,
            Self: self,
            Effects: [.. buffs.Where(s => s.Target == self).Select(LiveEffect)],
            TargetEffects: fight is null ? [] : [.. buffs.Where(s => s.Target == fight.Target && s.Caster == self).Select(LiveEffect)],
            Casts: [.. _ownCasts.Select(c => new DpsLiveCast((long)c.Key, SkillName(c.Key), AssistData.Of(c.Key)?.Icon, Unix(c.Value.At) * 1000, c.Value.N))],
            Target: fight is null ? null : new DpsLiveTarget(fight.Target, TargetOf(fight).Name, TargetOf(fight).HpPct, IsBoss(fight.Npc)));
    }

    // Смерти боя. Раскрыть все строки каждого игрока — по клику из сводки.
    private object Deaths(Fight f)
    {
        // Healing totals for the fight let a pure healer's deaths count as part of it.
        var heals = _meter.HealsIn(f);
        return new { Rows = DeathRows(f, heals) };
    }

    /// <summary>
    /// A death is shown when it lies within the fight window plus two seconds and the victim dealt
    /// damage, healed, was killed by the fight's target, or was hit by it.
    /// </summary>
    private object[] DeathRows(Fight f, Dictionary<uint, long> heals) => [.. _deaths
        .Where(d => d.At >= f.First && d.At <= f.Last.AddSeconds(2)
            && (f.Actors.ContainsKey(d.Player) || heals.ContainsKey(d.Player) || d.Killer == f.Target || d.Hits.Any(h => h.Actor == f.Target)))
        .Select(d => (object)new { player = d.Player, name = NameOf(d.Player) ?? "", body = ActorName(d.Killer) + ": " + SkillName(d.Skill),
            t = (d.At - f.First).TotalSeconds, hits = d.Hits.Select(h => new
            {
                who = ActorName(h.Actor), skill = SkillName(h.Skill), skillId = h.Skill, amount = h.Amount,
                t = (h.At - f.First).TotalSeconds, crit = h.Crit, heal = h.Heal,
            }).ToArray() })];

    // Сколько раз этот игрок погиб за время боя.
    private int DeathCount(Fight f, uint id) => _deaths.Count(d => d.Player == id && d.At >= f.First && d.At <= f.Last.AddSeconds(2));

    /// <summary>
    /// Names in this order: a known player name, then the decoder's NPC id or the remembered one
    /// from _npcSeen, then "#id".
    /// </summary>
    private string ActorName(uint id)
    {
        if (NameOf(id) is { } n) return n;
        var npc = NpcOf(id) is var t && t != 0 ? t : _npcSeen.GetValueOrDefault(id);
        return (npc != 0 ? _names.NpcName((int)npc) : null) ?? $"#{id}";
    }

    /// <summary>
    /// Names in this order: assist data, the bundled NPC skill table, the client skill table, then
    /// "#id".
    /// </summary>
    private static string SkillName(uint skill)
    {
        if (AssistData.Of(skill)?.Name is { } name) return name;
        if (NpcSkill(skill) is { } npc) return npc;
        if (DpsTab.ClientSkillName(skill) is { } client) return client;
        return $"#{skill}";
    }

    /// <summary>
    /// Russian text is used when the UI language is "ru"; every other language gets the English
    /// column.
    /// </summary>
    private static string? NpcSkill(uint skill) => NpcSkills.Value.TryGetValue(skill, out var t) ? Lang.Language == "ru" ? t.ru : t.en : null;

    /// <summary>
    /// The meter gets the decoder's owner lookup and a real-boss test that leaves training dummies
    /// out.
    /// </summary>
    private LocalMeter NewMeter() => new (id => _decoder.OwnerOf(id), target => IsRealBoss(NpcOf(target)));

    // Сценарий: сброс одного сегмента или всех сразу.
    internal void Reset(string? scope = null)
    {
        // A "solo" or "dungeon" scope only forgets that segment, with nothing archived. Any other
        // scope archives the open fights and starts over.
        lock (_decoder) lock (_gate)
        {
            if (scope == "solo") { _solo = null; return; }
            if (scope == "dungeon") { _dungeon = null; return; }
            // Открытые бои сначала закрываем и сохраняем, потом начинаем заново.
            _meter.CloseIdle(DateTime.MaxValue.AddDays(-1));
            SaveClosed();
            // The segments, party, CP, PvP, name and job tables are not cleared by a full reset.
            _meter = NewMeter(); _lastOwnTarget = 0;
            _blocks.Clear(); _dead.Clear();
            _deaths.Clear(); _taken.Clear(); _npcSeen.Clear(); _ownCasts.Clear(); _bossCasts.Clear(); _lastCast.Clear();
        }
    }

    /// <summary>
    /// False while the own id is 0, so nothing counts as own before the character is known.
    /// </summary>
    private bool Own(uint actor) => _decoder.OwnId != 0 && (actor == _decoder.OwnId || _decoder.OwnerOf(actor) == _decoder.OwnId);
    private uint NpcOf(uint target) => _decoder.NpcIdOf(target);
    // Манекены считаются боссами для показа, но не для записей.
    private static bool IsRealBoss(uint npc) => Bosses.Value.ContainsKey(npc) && !Dummies.Contains(npc);
    /// <summary>
    /// The public check also treats the two training dummies as bosses.
    /// </summary>
    internal static bool IsBossNpc(uint npc) => IsBoss(npc);
    private static bool IsBoss(uint npc) => Bosses.Value.ContainsKey(npc) || Dummies.Contains(npc);
    /// <summary>
    /// Reads the embedded NPC list line by line, one id and one name per tab-separated line.
    /// Malformed lines are skipped, and a repeated id keeps its last name.
    /// </summary>
    private static Dictionary<uint, string> LoadBosses()
    {
        var m = new Dictionary<uint, string>();
        using var s = typeof(LocalDps).Assembly.GetManifestResourceStream("AionDropTracker.meter_npcs.txt")!;
        using var r = new StreamReader(s);
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            var p = line.Split('\t');
            if (p.Length == 2 && uint.TryParse(p[0], out var id)) m[id] = p[1];
        }
        return m;
    }

    /// <summary>
    /// Read entry for request handlers. Idle fights are closed and archived first, so a fight that
    /// just went quiet is served from its saved bodies.
    /// </summary>
    internal string? Body(string requestPath)
    {
        lock (_decoder)
        lock (_gate)
        {
            _meter.CloseIdle(Now);
            SaveClosed();
            // The archive answers first. A null from it means the route is rendered from the live
            // model.
            return FromHistory(requestPath) ?? Render(requestPath);
        }
    }

    // Закрытый бой — его JSON из записи, а не из модели.
    private string? FromHistory(string requestPath)
    {
        // Strips leading slashes and the query part. Example: "v1/state?target=solo" becomes
        // "/v1/state".
        var path = "/" + requestPath.TrimStart('/').Split('?')[0];
        var q = System.Web.HttpUtility.ParseQueryString(requestPath.Contains('?') ? requestPath[(requestPath.IndexOf('?') + 1)..] : "");
        string? id = null;
        string? what = null;
        // Turns the route into a fight id and a body key matching what SaveClosed stored. Example:
        // "/v1/players/42/skills?fight=X" gives id X and key "skills/42", and
        // "/v1/fights/X/timeline?player=42" gives "timeline/42".
        if (path.StartsWith("/v1/history/")) { id = path["/v1/history/".Length..]; what = "state"; }
        else if (path.StartsWith("/v1/fights/") && path["/v1/fights/".Length..].Split('/') is [var fightId, var tail])
        {
            id = Uri.UnescapeDataString(fightId);
            what = tail == "timeline" ? "timeline/" + q["player"] : tail;
        }
        else if (path.StartsWith("/v1/players/") && path["/v1/players/".Length..].Split('/') is [var player, .. var parts])
        {
            id = q["fight"];
            what = $"{(parts.Length > 0 ? parts[0] : "player")}/{player}";
        }
        // A missing, empty or "current" id always goes to live rendering.
        if (id is not (null or "" or "current"))
        {
            // An archived fight still open in the meter is served live. Otherwise the saved body
            // is used, and it may be null when that key was never stored.
            var open = FightById(id);
            // Открытый бой отдаём из модели.
            if (open is null || !IsOpen(open))
                if (_history.Get(id) is { } saved) return saved.Bodies.GetValueOrDefault(what!);
        }
        return null;
    }

    // Убитый босс уходит в записи рекордов.
    private void ReportKill(Fight f)
    {
        // Only a fight against a real boss that died, lasted at least 10 seconds and has a known
        // server id is sent to the records.
        if (f.DiedAt is null || !IsRealBoss(f.Npc) || f.Seconds < 10 || _decoder.ServerId <= 0) return;
        // Только игроки с именем, классом и уроном, не больше 12.
        var players = StateOf(f).Players.Where(p => p.Name is { Length: > 0 } && p.ClassName is { Length: > 0 } && p.Damage > 0)
            .Take(12).Select(p => new DpsRecords.Player(p.Name!, p.IsSelf ? _decoder.ServerId : _servers.GetValueOrDefault(p.Name!), p.ClassName!, p.Cp, p.Damage, p.IsSelf)).ToArray();
        // Без своей строки бой — не наш.
        if (players.Count(p => p.Self) == 1)
            DpsRecords.Send(f.Npc, _names.NpcName((int)f.Npc) ?? $"#{f.Npc}",
                new DateTimeOffset(f.First.ToUniversalTime()).ToUnixTimeMilliseconds(), f.Seconds, f.Damage, players);
    }

    /// <summary>
    /// Moves each just-closed fight with damage into history as a row plus pre-rendered bodies for
    /// every route a viewer may ask for later. JustClosed is cleared at the end, including fights
    /// skipped here.
    /// </summary>
    private void SaveClosed()
    {
        if (_meter.JustClosed.Count == 0) return;
        // The list is copied first, because rendering below works on the meter while the loop
        // runs.
        foreach (var f in _meter.JustClosed.Where(f => f.Damage > 0).ToArray())
        {
            // Records are sent only when history is persistent, and before the Worth check, so an
            // unsaved fight can still be reported.
            if (_history.Persistent) ReportKill(f);
            if (!Worth(f)) continue;
            var id = IdOf(f);
            var bodies = new Dictionary<string, string>();
            // A route whose render comes back null gets no body. FromHistory then returns null for
            // that key.
            void Put(string key, string route) { if (Render(route) is { } b) bodies[key] = b; }
            Put("state", "/v1/history/" + id);
            // One player, skills, buffs and timeline body per player row, keyed by entity id.
            foreach (var p in StateOf(f).Players)
            {
                Put($"player/{p.Id}", $"/v1/players/{p.Id}?fight={id}");
                Put($"skills/{p.Id}", $"/v1/players/{p.Id}/skills?fight={id}");
                Put($"buffs/{p.Id}", $"/v1/players/{p.Id}/buffs?fight={id}");
                Put($"timeline/{p.Id}", $"/v1/fights/{id}/timeline?player={p.Id}");
            }
            // The fight-wide views are stored under their route tail as key.
            foreach (var kind in new[] { "boss-casts", "deaths", "buffs" })
                Put(kind, "/v1/fights/" + id + "/" + kind);
            _history.Add(new (Row(f), bodies));
        }
        _meter.JustClosed.Clear();
    }

    // А не любой чужой открытый мир: только бой с боссом — или где был я.
    private bool Worth(Fight f)
    {
        // An NPC whose client name starts with "N_" is never saved.
        var npc = _names.NpcName((int)f.Npc);
        if (npc is not null && npc.StartsWith("N_", StringComparison.Ordinal)) return false;       // Мишень
        // A fight needs at least one player row with damage before it is saved.
        if (!f.Actors.Any(a => IsPlayerRow(a.Key) && a.Value.Damage > 0)) return false;
        // Kept when the local player dealt damage or healed in it, or when the target is a real
        // boss.
        return (_decoder.OwnId != 0 && (f.Actors.ContainsKey(_decoder.OwnId) || _meter.HealsIn(f).ContainsKey(_decoder.OwnId))) || IsRealBoss(f.Npc);
    }

    // ---------------------------------------------------------------- reader

    private string? Render(string requestPath)
    {
        // Matches the normalised path against the routes. Unmatched paths give null and so no
        // body.
        var path = "/" + requestPath.TrimStart('/').Split('?')[0];
        var q = System.Web.HttpUtility.ParseQueryString(requestPath.Contains('?') ? requestPath[(requestPath.IndexOf('?') + 1)..] : "");
        object? result = path switch
        {
            "/v1/health" => new DpsHealth(Version, "ok", null, _decoder.OwnId != 0, null,
                _decoder.OwnId == 0 ? null : new DpsSelf(_decoder.OwnId, NameOf(_decoder.OwnId),
                    _decoder.ServerId > 0 ? _decoder.ServerId.ToString() : null,
                    SelfCpNow, SelfCpNow is { } ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : null)),
            "/v1/state" => State(q["target"]),
            "/v1/pvp" => Pvp(),
            "/v1/pvp/watch" => Watch(),
            "/v1/targets" => Targets(),
            "/v1/party" => new { Party = PartyIds(), At = _partyAt is { } t ? Unix(t) * 1000 : (double?)null },
            "/v1/history" => History(int.TryParse(q["limit"], out var limit) ? limit : 30),
            "/v1/live" => Live(DateTime.UtcNow),
            _ when path.StartsWith("/v1/history/") => FightById(path["/v1/history/".Length..]) is { } hf ? StateOf(hf) : null,
            _ when path.StartsWith("/v1/fights/") && path.EndsWith("/timeline") => FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/timeline".Length])) is { } tf &&
                uint.TryParse(q["player"], out var tp) ? Timeline(tf, tp) : new DpsTimeline(0, [], [], []),
            _ when path.StartsWith("/v1/fights/") && path.EndsWith("/boss-casts") => FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/boss-casts".Length])) is { } cf ? BossCasts(cf) : Array.Empty<DpsBossCast>(),
            _ when path.StartsWith("/v1/fights/") && path.EndsWith("/deaths") => FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/deaths".Length])) is { } df ? Deaths(df) : null,
            _ when path.StartsWith("/v1/fights/") && path.EndsWith("/buffs") => FightById(Uri.UnescapeDataString(path["/v1/fights/".Length..^"/buffs".Length])) is { } gf ? GroupBuffs(gf) : null,
            _ when path.StartsWith("/v1/fights/") => Array.Empty<object>(),
            _ when path.StartsWith("/v1/players/") => Player(path["/v1/players/".Length..], q["fight"]),
            _ => null,
        };
        // Serialised by runtime type with web defaults, so anonymous and record types keep all
        // their properties in camelCase.
        return result is null ? null : JsonSerializer.Serialize(result, result.GetType(), Json);
    }

    // Состав группы: entity id участников, найденных по имени.
    private uint[] PartyIds() => [.. _party.Values.Select(_decoder.PlayerIdByName).Where(id => id != 0)];

    /// <summary>
    /// Example: target 5001 whose first hit has Ticks 638000000000000000 gives
    /// "5001-638000000000000000".
    /// </summary>
    private static string IdOf(Fight f) => $"{f.Target}-{f.First.Ticks}";

    /// <summary>
    /// Seconds since the Unix epoch as a fraction. Callers multiply by 1000 where the JSON wants
    /// milliseconds.
    /// </summary>
    private static double Unix(DateTime at) => (at - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// A fight with target 0 counts as open whenever any meter fight is open.
    /// </summary>
    private bool IsOpen(Fight f) => f.Target != 0 ? _meter.Open.Contains(f) : _meter.Open.Any();

    /// <summary>
    /// Null, empty and "current" give the current fight; segment ids match only the segment as it
    /// exists now; anything else is searched among the meter's fights by IdOf.
    /// </summary>
    private Fight? FightById(string? id)
    {
        if (id is null or "current" or "") return Current();
        if (_solo is not null && id == SegmentId("solo", _solo)) return _solo;
        if (_dungeon is not null && id == SegmentId("dungeon", _dungeon)) return _dungeon;
        return _meter.All().FirstOrDefault(f => IdOf(f) == id);
    }

    /// <summary>
    /// A segment's id changes when the segment is replaced, so an old segment id no longer
    /// resolves.
    /// </summary>
    private static string SegmentId(string scope, Fight segment) => $"{scope}-{segment.First.Ticks}";

    /// <summary>
    /// Builds the state of a segment. This rewrites the segment's own rows: solo folds every
    /// foreign row into the own id, and rows sharing one name are merged.
    /// </summary>
    private DpsState Segment(string scope)
    {
        var segment = scope == "solo" ? _solo : _dungeon;
        // A segment not yet started gives an empty, inactive state.
        if (segment is null) return new(null, false, null, 0, null, 0, [], null, false, null, null);
        // Соло — только свои удары: всё, что записано под другими id, переносим на свой.
        if (scope == "solo" && _decoder.OwnId != 0)
            foreach (var id in segment.Actors.Keys.Where(id => id != _decoder.OwnId).ToArray()) Move(segment, id, _decoder.OwnId);
        // Одно имя — один игрок: строки с тем же именем сливаем, оставляя свой id, затем известного игрока,
        // затем строку с наибольшим уроном.
        foreach (var o in segment.Actors.Keys.Where(id => NameOf(id) is not null)
                .GroupBy(id => NameOf(id)!).Where(g => g.Count() > 1).ToArray())
        {
            // Keeps our own id first, then an id the decoder still knows as a player, then the row
            // with most damage. The other rows are merged into it.
            var keep = o.OrderByDescending(id => id == _decoder.OwnId)
                        .ThenByDescending(id => _decoder.PlayerOf(id) is not null)
                        .ThenByDescending(id => segment.Actors[id].Damage).First();
            foreach (var id in o.Where(id => id != keep)) Move(segment, id, keep);
        }
        // Сегмент активен, пока идёт наш бой и с последнего удара не прошло DungeonIdleSec.
        var active = _meter.Open.Any(f => scope == "solo" ? f.Actors.ContainsKey(_decoder.OwnId) : Ours(f))
            && (Now - segment.Last).TotalSeconds < DungeonIdleSec;
        var fight = Current();
        // The target shown is the current fight's, with the boss flag always cleared for segments.
        var target = fight is null ? new DpsTarget(null, null, false, null, null, false, false, null) : TargetOf(fight) with { IsBoss = false };
        var state = StateOf(segment);
        // In dungeon mode, rows with the same name or "#id" are collapsed to the first one. Only
        // healing and HPS are summed, since damage rows were already merged above.
        return state with { FightId = SegmentId(scope, segment), Active = active, Target = target, TargetId = fight?.Target,
            StoppedAt = null, Players = scope == "solo" ? [.. state.Players.Where(p => p.IsSelf)]
            : [.. state.Players.GroupBy(p => p.Name ?? $"#{p.Id}").Select(g => g.First() with { HealTotal = g.Sum(p => p.HealTotal), Hps = g.Sum(p => p.Hps) })] };
    }

    /// <summary>
    /// Moves a row to another id, merging when the target row exists. A missing source row changes
    /// nothing.
    /// </summary>
    private static void Move(Fight f, uint from, uint to)
    {
        if (!f.Actors.Remove(from, out var moved)) return;
        if (f.Actors.TryGetValue(to, out var into)) into.Merge(moved);
        else f.Actors[to] = moved;
    }

    // Строки питомцев и слуг переносим на хозяина.
    private void Refold(Fight f)
    {
        // Copies the keys first because Move changes the dictionary during the loop.
        foreach (var id in f.Actors.Keys.ToArray())
        {
            var owner = _decoder.OwnerOf(id);
            if (owner != 0 && owner != id) Move(f, id, owner);
        }
    }

    /// <summary>
    /// True for the own id, or for any id with a known or cached name.
    /// </summary>
    private bool IsPlayerRow(uint id) => id != 0 && (id == _decoder.OwnId || NameOf(id) is not null);

    /// <summary>
    /// Counts as ours when the local player or a known party member has a row.
    /// </summary>
    private bool Ours(Fight f) => f.Actors.Keys.Any(id => id == _decoder.OwnId || InParty(id) == true);

    /// <summary>
    /// Most recently hit fight on that entity from all of the meter's fights, or null when none
    /// exists.
    /// </summary>
    private Fight? Latest(uint target) => _meter.All().Where(f => f.Target == target).MaxBy(f => f.Last);

    /// <summary>
    /// Prefers an open boss fight of ours, the sticky target first and then the most recent. Then
    /// comes the latest fight on the sticky target, then the most recent fight of all.
    /// </summary>
    private Fight? Current()
        => _meter.Open.Where(f => IsBoss(f.Npc) && Ours(f))
               .OrderByDescending(f => f.Target == _lastOwnTarget).ThenByDescending(f => f.Last).FirstOrDefault()
           ?? (_lastOwnTarget != 0 ? Latest(_lastOwnTarget) : null)
           ?? _meter.All().MaxBy(f => f.Last);

    /// <summary>
    /// The target is "solo", "dungeon", "all", null for the current fight, or a numeric entity id.
    /// Any other string gives the empty state.
    /// </summary>
    private DpsState State(string? target)
    {
        if (target is "solo" or "dungeon") return Segment(target);
        // A numeric target is cast to uint, so a value above uint.MaxValue wraps around before the
        // lookup.
        var fight = target == "all" ? _meter.Session() : target is null ? Current() : long.TryParse(target, out var id) ? Latest((uint)id) : null;
        var state = fight is null
            ? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null)
            : StateOf(fight) with { Pinned = target is not (null or "all") };
        // Adds the most recent boss fight as a reference, even when the chosen state is for
        // another target.
        var boss = _meter.All().Where(f => IsBoss(f.Npc)).MaxBy(f => f.Last);
        return boss is null ? state : state with { Boss = new DpsBossRef(boss.Target, TargetOf(boss)) };
    }

    /// <summary>
    /// HP percent is computed only when the decoder reports a positive maximum. A fight with NPC 0
    /// has null name and id.
    /// </summary>
    private DpsTarget TargetOf(Fight f)
    {
        var npc = f.Npc;
        var hp = _decoder.HpOf(f.Target);
        return new DpsTarget(npc == 0 ? null : _names.NpcName((int)npc), npc != 0 ? npc : null, IsBoss(npc),
            hp is { } h && h.Item2 > 0 ? 100d * h.Item1 / h.Item2 : null, hp?.Item2, false, false, hp?.Item1);
    }

    /// <summary>
    /// Calls Refold first, so pet rows are moved onto their owners inside the fight itself before
    /// the rows are read.
    /// </summary>
    private DpsState StateOf(Fight f)
    {
        Refold(f);
        var heals = _meter.HealsIn(f);
        // Healers without damage rows are included, and rows that are not players are dropped.
        var ids = f.Actors.Keys.Union(heals.Keys).Where(IsPlayerRow);
        return new DpsState(IdOf(f), IsOpen(f), Unix(f.First) * 1000, f.Seconds, TargetOf(f), f.Damage,
            [.. ids.Select(id => PlayerOf(f, id, f.Actors.GetValueOrDefault(id) ?? new HitStats(), heals.GetValueOrDefault(id)))
                .OrderByDescending(p => p.Damage).ThenByDescending(p => p.HealTotal)],
            f.Target, false, null, IsOpen(f) ? null : Unix(f.Last) * 1000);
    }

    /// <summary>
    /// Builds one player row. Rates are null when the player has no direct hits, and damage share
    /// is 0 for a fight with no damage.
    /// </summary>
    private DpsPlayer PlayerOf(Fight f, uint id, HitStats s, long heal = 0)
    {
        var self = id == _decoder.OwnId && id != 0;
        // When our own name is known, the decoder's player record is skipped and our own name and
        // job are used.
        var player = self && _decoder.OwnName.Length > 0 ? null : _decoder.PlayerOf(id);
        var name = player?.Item1 ?? (self ? _decoder.OwnName : _nameSeen.GetValueOrDefault(id));
        var cls = player is { } p ? ClassOfJob(p.Item2)
            : self ? ClassOfJob(_decoder.OwnJob)
            : name is not null ? ClassByName(name) : null;
        return new DpsPlayer(id, name, null, cls, self, false, s.Damage, s.Damage / f.DpsSeconds,
            f.Damage == 0 ? 0 : (double)s.Damage / f.Damage, s.Hits, Rate(s.Crits, s.Hits), s.Max, null, CpOf(id),
            DeathCount(f, id), heal, heal / f.DpsSeconds, Rate(s.Backs, s.Hits), InParty(id));
    }

    /// <summary>
    /// Example: 3 crits over 12 hits give 0.25, and 0 hits give null.
    /// </summary>
    private static double? Rate(long marked, long hits) => hits != 0 ? (double)marked / hits : null;

    /// <summary>
    /// One row per target, for its latest fight, with bosses first and then the most recent.
    /// </summary>
    private DpsTargetRow[] Targets() => [.. _meter.All().GroupBy(f => f.Target).Select(g => g.MaxBy(f => f.Last)!)
        .OrderByDescending(f => IsBoss(f.Npc)).ThenByDescending(f => f.Last).Select(TargetRow)];

    /// <summary>
    /// Closed fights in memory use their archived row when one exists. Persisted rows with other
    /// ids are added, newest first, and the limit is clamped to 10..500.
    /// </summary>
    private DpsFight[] History(int limit)
    {
        var rows = _meter.Closed.Select(f => _history.Get(IdOf(f))?.Row ?? Row(f)).ToList();
        var ids = rows.Select(r => r.FightId).ToHashSet();
        return [.. rows.Concat(_history.All.Where(s => !ids.Contains(s.Row.FightId)).Select(s => s.Row))
            .OrderByDescending(r => r.StartedAt).Take(Math.Clamp(limit, 10, 500))];
    }

    /// <summary>
    /// Own DPS uses the fight's DpsSeconds. The location is the decoder's current one when the row
    /// is built.
    /// </summary>
    private DpsFight Row(Fight f)
    {
        var own = f.Actors.GetValueOrDefault(_decoder.OwnId)?.Damage ?? 0;
        return new DpsFight(IdOf(f), Unix(f.First), f.Seconds, TargetOf(f).Name, IsBoss(f.Npc), f.Damage,
            own / f.DpsSeconds, f.Damage == 0 ? 0 : (double)own / f.Damage, _decoder.Location.Length > 0 ? _decoder.Location : null);
    }

    /// <summary>
    /// The rest of the path is "id", "id/skills" or "id/buffs". An unparsable id or an unknown
    /// fight gives null.
    /// </summary>
    private object? Player(string rest, string? fightId)
    {
        var parts = rest.Split('/');
        if (!uint.TryParse(parts[0], out var id) || FightById(fightId) is not { } f) return null;
        var heal = _meter.HealsIn(f).GetValueOrDefault(id);
        if (!f.Actors.TryGetValue(id, out var s))
        {
            // A player with no damage row but some healing gets empty hit stats; one with neither
            // gives null.
            if (heal == 0) return null;
            s = new HitStats();
        }
        if (parts.Length > 1 && parts[1] == "buffs")
            return new DpsBuffs(BuffRows(f, _meter.UptimeOn(f, id, Shown)),
                BuffRows(f, _meter.UptimeOn(f, f.Target, m => m.Caster == id && Shown(m))));
        if (parts.Length > 1 && parts[1] == "skills")
        {
            // Навыки с одним названием складываем в одну строку под id самого сильного из них.
            return s.Skills.GroupBy(k => SkillName(k.Key))
                .Select(g =>
                {
                    var merged = new HitStats();
                    foreach (var k in g) merged.Merge(k.Value);
                    return new KeyValuePair<uint, HitStats>(g.MaxBy(k => k.Value.Damage).Key, merged);
                })
                .OrderByDescending(k => k.Value.Damage)
                .Select(k => new DpsSkill(k.Key, SkillName(k.Key), k.Value.Damage, k.Value.Hits + k.Value.Ticks,
                    Rate(k.Value.Crits, k.Value.Hits), k.Value.Max,
                    s.Damage == 0 ? 0 : (double)k.Value.Damage / s.Damage, AssistData.Of(k.Key)?.Icon, null,
                    Rate(k.Value.Perfects, k.Value.Hits), Rate(k.Value.Hards, k.Value.Hits), Rate(k.Value.Fronts, k.Value.Hits),
                    Rate(k.Value.Backs, k.Value.Hits), Rate(k.Value.Parries, k.Value.Hits), Rate(k.Value.Multi, k.Value.Hits), null,
                    k.Value.Hits != 0 ? k.Value.Min : null,
                    k.Value.Hits + k.Value.Ticks != 0 ? (double)k.Value.Damage / (k.Value.Hits + k.Value.Ticks) : null))
                .ToArray();
        }
        var p = PlayerOf(f, id, s, heal);
        return new DpsPlayerDetail(id, p.Name, null, p.ClassName, p.IsSelf, s.Damage, p.Dps, f.Seconds, s.Hits, p.CritRate,
            Rate(s.Backs, s.Hits), Rate(s.Fronts, s.Hits), Rate(s.Hards, s.Hits), Rate(s.Perfects, s.Hits),
            Rate(s.Parries, s.Hits), Rate(s.Multi, s.Hits), p.Cp, p.Deaths, heal, p.Hps, null,
            _blocks.Count(b => b.Target == id && b.At >= f.First && b.At <= f.Last));
    }

    /// <summary>
    /// Splits the fight into one-second buckets of group and player damage, lists the player's
    /// direct casts and clips their buff spans to the fight.
    /// </summary>
    private DpsTimeline Timeline(Fight f, uint player)
    {
        // Example: a 12.3-second fight gives 13 buckets starting at 0, 1000, …, 12000 ms.
        var seconds = new DpsSecond[(int)Math.Ceiling(f.Seconds)];
        for (var i = 0; i < seconds.Length; i++) seconds[i] = new DpsSecond(i * 1000d, 0, 0);
        var casts = new List<DpsCast>();
        foreach (var h in f.Hits)
        {
            var ms = (h.At - f.First).TotalMilliseconds;
            // Clamped, so a hit at 12 500 ms in that fight lands in bucket 12. With zero buckets
            // this clamp would have a maximum of -1.
            var i = Math.Clamp((int)(ms / 1000), 0, seconds.Length - 1);
            var mine = h.Actor == player;
            seconds[i] = seconds[i] with { GroupDamage = seconds[i].GroupDamage + h.Damage, PlayerDamage = seconds[i].PlayerDamage + (mine ? h.Damage : 0) };
            if (mine && !h.Periodic) casts.Add(new DpsCast(ms, h.Skill, h.Damage, h.Critical));
        }
        // Only spans on the player that overlap the fight and are shown and named are kept. Their
        // start and end are clipped to 0 and to the fight length in milliseconds.
        var buffs = _meter.Buffs
            .Where(s => s.Target == player && s.Start <= f.Last && s.End >= f.First && Shown(s) && BuffName(s.Buff) is not null)
            .Select(s => new DpsBuffInterval(Math.Max(0, (s.Start - f.First).TotalMilliseconds),
                Math.Min(f.Seconds * 1000, (s.End - f.First).TotalMilliseconds), SkillOfBuff(s.Buff), s.Caster))
            .ToArray();
        return new DpsTimeline(f.Seconds * 1000, seconds, casts.ToArray(), buffs);
    }

    /// <summary>
    /// Ids from 100000000 up are divided by ten. Example: 123456789 gives 12345678, while smaller
    /// ids are kept as they are.
    /// </summary>
    private static uint SkillOfBuff(uint buff) => buff < 100000000 ? buff : buff / 10;

    /// <summary>
    /// A buff with neither an assist-data name nor a client name gets null and is hidden from every
    /// list.
    /// </summary>
    private static string? BuffName(uint buff) => AssistData.Of(SkillOfBuff(buff))?.Name ?? DpsTab.ClientSkillName(SkillOfBuff(buff));

    /// <summary>
    /// Buff rows by uptime, largest first. Active time is uptime times fight seconds, and the
    /// caster name is null when unknown.
    /// </summary>
    private DpsBuff[] BuffRows(Fight f, Dictionary<uint, (double Uptime, uint Caster)> uptime) => [.. uptime
        .Select(u => (Buff: u, Name: BuffName(u.Key)))
        .Where(x => x.Name is not null)
        .OrderByDescending(x => x.Buff.Value.Uptime)
        .Select(x => new DpsBuff(SkillOfBuff(x.Buff.Key), x.Name!, AssistData.Of(SkillOfBuff(x.Buff.Key))?.Icon,
            x.Buff.Value.Uptime, NameOf(x.Buff.Value.Caster), x.Buff.Value.Uptime * f.Seconds))];

    /// <summary>
    /// Non-permanent spans are always shown; a permanent one only when its skill has assist data.
    /// </summary>
    private static bool Shown(BuffSpan s) => !s.Permanent || AssistData.Of(SkillOfBuff(s.Buff)) is not null;

    /// <summary>
    /// The own name wins for the own id. Otherwise the decoder's player name is used, then the
    /// cached name; null when none is known.
    /// </summary>
    private string? NameOf(uint id)
        => id == _decoder.OwnId && _decoder.OwnName.Length > 0 ? _decoder.OwnName
           : _decoder.PlayerOf(id)?.Item1 ?? _nameSeen.GetValueOrDefault(id);

    /// <summary>
    /// Per-player buff uptimes for the fight. Unlike StateOf it keeps only ids that are ours or
    /// known to the decoder right now.
    /// </summary>
    private object GroupBuffs(Fight f)
    {
        var heals = _meter.HealsIn(f);
        return new
        {
            Players = f.Actors.Keys.Union(heals.Keys)
                .Where(id => id == _decoder.OwnId || _decoder.PlayerOf(id) is not null)
                .Select(id =>
                {
                    var p = PlayerOf(f, id, f.Actors.GetValueOrDefault(id) ?? new HitStats(), heals.GetValueOrDefault(id));
                    return new
                    {
                        p.Name,
                        p.ClassName,
                        Buffs = BuffRows(f, _meter.UptimeOn(f, id, Shown)).Select(b => new { b.Id, b.Name, b.Uptime }),
                    };
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// Each class spans four job values. Example: job 14 gives "Ranger" and job 37 gives "".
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

    /// <summary>
    /// Row for the targets list, flagging whether this fight's target is the sticky own target.
    /// </summary>
    private DpsTargetRow TargetRow(Fight f)
    {
        var own = f.Actors.GetValueOrDefault(_decoder.OwnId);
        return new DpsTargetRow(f.Target, TargetOf(f), IsBoss(f.Npc), f.Target == _lastOwnTarget, f.Seconds, f.Damage,
            own?.Damage, IsOpen(f), Unix(f.Last) * 1000);
    }

    internal static readonly HashSet<uint> Dummies = [2400032, 2400035];
    /// <summary>
    /// Built on first use from the embedded resource; a missing resource fails at that moment.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, string>> Bosses = new(LoadBosses);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Embedded table of id, Russian name and English name per tab-separated line. Lines without
    /// exactly three fields or with an unparsable id are skipped.
    /// </summary>
    private static readonly Lazy<Dictionary<uint, (string ru, string en)>> NpcSkills = new(() =>
    {
        var m = new Dictionary<uint, (string ru, string en)>();
        using var s = typeof(LocalDps).Assembly.GetManifestResourceStream("AionDropTracker.meter_npc_skills.txt")!;
        using var r = new StreamReader(s);
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            var f = line.Split('\t');
            if (f is { Length: 3 } && uint.TryParse(f[0], out var id)) m[id] = (f[1], f[2]);
        }
        return m;
    });
}
