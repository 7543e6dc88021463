using System.IO;
using AionDropTracker.Services.Packets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services.Meter;

// Counts every skill hit Aion tells the client about, the player's own and the group's.
// Closed fights stay in a session that writes completed records to disk, so the board
// accumulates over days instead of forgetting the boss that just died.
internal sealed partial class LocalDps
{

    internal const string Version = "own-meter-0.1"; // you change it each time its numbers change

    // Boss names. NPC ids repeat across levels and re-spawns add suffixes, so this is a
    // fallback when the client's own data is not at hand, not the primary source.
    readonly static Dictionary<uint, (string Name, int Stage)> Bosses = new()
    {
        // Sanctuary and Abyss test dungeons (Battlefield, the inspectors below the Sanctuary gate).
        // Aion never names these in its data, so the names and the stages they head are the
        // published mechanics rather than a client lookup.
        { 509375, ("Gazteriro", 1) }, { 509376, ("Brunnerk", 1) }, { 509377, ("Cember", 1) },
        { 509387, ("Bosses", 2) }, { 509388, ("Magyff", 2) }, { 509389, ("Prezalless", 2) },
        { 509390, ("Milhit", 2) }, { 509378, ("Erera", 3) }, { 509385, ("Kitza", 4) },
        { 509386, ("Yggel", 4) }, { 509399, ("Skelnir", 4) }, { 509409, ("Adbar", 5) },
        // Pumptu's adds (spotted if a different region numbers its level-8 Battlefield differently).
        { 219544, ("Choru Mephob", 6) }, { 219546, ("Miragia", 6) }, { 219547, ("Progon", 6) },
        // Kavorun (the second Abyss test opens it when Theostone enters Rezebra's lab).
        { 272000, ("Disciple of Olyn", 1) }, { 271943, ("Kelles", 3) }, { 271944, ("Maria", 4) },
        { 271945, ("Supreme Commander Zorlancal", 5) }, { 271946, ("First Legion Leader Zerakel", 5) },
        { 271947, ("Naos", 8) },
        // Tauran Ruins XI, his wing and Theostone's lab (the mapping was verified boss by boss).
        // His name was retired from the third-floor fight, so the NPC carries no record to map.
        { 271993, ("Theostone's Reality Error", 1) }, { 271942, ("Noxis Poella", 2) },
        { 272470, ("Lhusilump", 7) }, { 272471, ("Pandion Gaylen", 9) },
        { 272472, ("Lepharist Archpriest Irudrius", 10) },
        { 272473, ("Jamenet", 10) }, { 272474, ("Theostone", 10) },
        // The Mimic Castellan's respawn has a different id, and Aion still names this
        // one; the mapping for it is "falls back to Aion's own data".
        { 211291, ("Oversize Parasite", 0) }, { 212701, ("Belly-Gobbeler", 0) },
        // Sealed Lair. The backdrop clash is the stage; his last quarter ends early and
        // his next HP step is delivered at 18 %, so the fight still ends below his
        // regular penalty threshold.
        { 791501, ("Ugobos the Rebirth, Sealed", 2) },
        // Hurzhuv's Duke Sanctum (Cradle Legion, polyphony stages at 93/75/50/25 %).
        { 270422, ("Daibur, Legion Battlecaller", 2) },
        { 270664, ("Setarn, Kronn Battlecaller", 3) },
        { 270665, ("Tensei, Aenes Battlecaller", 4) },
        { 270666, ("Hardim, Wingless Slayer", 5) },
        { 270668, ("Broodhopper Lubak", 8) },
        { 270667, ("Boarvaine", 6) },
        { 270669, ("Hurzhuv, Cradlemaster", 9) },
        // Vimal's Seal's wing trial (stages at 75/50/25 % like Theostone's; the flame-knight
        // adds are deliberately not listed, as the trial's earlier rooms do).
        { 276000, ("Nadmerus, Bug War Commander", 4) },
        { 277002, ("Skadiz, the Big Cheese", 5) },
        { 276002, ("Gridate, the Gelatinous Bull", 6) },
        { 276001, ("Hpolik, Queen of Parasites", 7) },
        { 276003, ("Hemtharus, the Steel Monument", 9) },
        { 276004, ("Zdavus, the Battle Frame", 10) },
        { 276005, ("Vimal, the Seal", 11) },
        // Vimal's lair beyond Pandaemonium's gate (Nio's Workshop wing), named by the client.
        { 279002, ("Bottlehead, Cargo Master M", 6) },
        { 279003, ("Belknot, Shock Commander M", 7) },
        { 279005, ("Vug, Cyclone Carrier M", 9) },
        { 279010, ("Assassin King, Motrha", 10) },
        { 279007, ("Vintolf, Head of Arts", 11) },
        { 279008, ("Golstus, Runsmith Vice Guildmaster", 12) },
        { 279011, ("Zdantus, Battledevice", 13) },
        { 279013, ("Revelation Shadow, Vimal", 14) },
        { 279000, ("Vovo, Chatty Chef", 8) },
        // Tempestrix's Nest, every boss and the final boss's six manifestations (the
        // names were retired, these follow the client's English wording). The helper
        // summons named in the same data are anonymous and skipped.
        // Second-floor boss Ballbus: the id in the data is a billboard fixture (no role),
        // the floor-opening boss entity carries the name.
        { 278844, ("Ballbus", 4) }, { 278845, ("Ballbus", 4) },
        { 278846, ("Protoheld Gallow", 5) }, { 278847, ("Radramus", 6) },
        { 278848, ("Grabber Cotton", 7) }, { 278849, ("Sten the Cursed", 8) },
        { 278850, ("Borloc", 9) }, { 278851, ("Ikelnis", 10) },
        { 278852, ("Fire and Ice, Eddy of Eternity", 11) }, { 278853, ("Genesis Steam", 12) },
        { 278856, ("Rain Cloud of the Primal Era", 13) },
        { 278871, ("Thunder Cloud of the Primal Era", 14) },
        { 278861, ("Mystery Cloud of the Primal Era", 15) },
        { 278854, ("Liftium", 16) }, { 278855, ("Tempestrix", 17) },
        { 278859, ("Egg of the Primal Era", 14) }, { 278886, ("Alien of the Primal Era", 14) },
        { 278879, ("Ectoplasm of the Primal Era", 14) }, { 278877, ("Larva of the Primal Era", 14) },
        { 278888, ("Teared-up Fish of the Primal Era", 14) }, { 278878, ("Poison Germ of the Primal Era", 14) },
        { 300000, ("First Protector Divushuva", 4) }, { 300001, ("Second Protector Elketoh", 5) },
        { 300002, ("Third Protector Anamu", 6) },
        { 279001, ("Senior Librarian Targon", 8) },
        // Mirror of Limited Space's trial (the published wave mechanics, both sides'
        // final bosses plus the swapped Daibur/Setarn).
        { 277010, ("Nivolac, Battlespace", 3) },
        { 277561, ("Gazuaul, Scourge of Battlespace", 4) },
        { 279657, ("Daibur, Scourge of Battlespace", 5) },
        { 277527, ("Zitirunerk, Scourge of Battlespace", 6) },
        { 277017, ("Setarn, Scourge of Battlespace", 7) },
        { 277018, ("Lands of Lands, the First Rule Dragon", 8) },
        // Shell Revelation Chamber stage 3 (the same files serve both languages, so the
        // English strings are the data's own).
        { 902333, ("Paruma, Supreme Protect Priest", 0) },
        { 902341, ("Harahen, Supreme Protect Priest", 0) },
        { 902350, ("Arias Aterman, Wingless Slayer", 0) },
    };

    // Test Battlefield support units and the boss-spawned adds: named like their boss
    // but a fraction of the boss's life, so the top boss plate picked them over it.
    internal readonly static HashSet<uint> Dummies = new()
    {
        509394,319263,219360,350114,531266,561284,561285,561286,561287,561288,580000,
        270663,  // Erera's spawned pack (the fight has four practice dummies for it)
        271994,271995,271996,279006,300003,300005,300006,300007,300008,300009,  // the test adds
        279009,279012,279014,  // the Mimic Castellan boss summons
        529173,529174,529175,  // the Hidden Monastery dummies
    };

    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
    readonly AionDropTracker.Services.Packets.PacketDecoder _decoder;
    readonly ClientNames _names;
    LocalMeter _meter;
    readonly MeterHistory _history;
    uint _lastOwnTarget;
    DateTime _lastOwnTargetHit;
    (DateTime Now, byte Fight) _side;
    // Everything a recap shows (damage, attempts, defence) is kept this long so an open
    // recap keeps refreshing after the fight it reports has closed.
    internal const double RecapSec = 30;
    uint _partyId;
    DateTime? _partyAt;
    int? _trialStage; // from the entry/stage inventory: 10XXXX (fort) or 26XXXX (oriel)

    readonly PvpSession _pvp;
    int _mapId;
    DateTime _lastAt;

    internal const double OwnerGuessSec = 20;
    internal const uint ReflectedSkill = uint.MaxValue;
    internal const double DungeonIdleSec = 300;
    internal event Action<uint, bool>? PlayerDown;  // the player's hit points reached zero, evading or stepping down clears
    Fight? _solo, _dungeon; // recently closed, for the late hits direct strikes lose by seconds
    readonly object _gate = new();
    readonly List<(DateTime At, uint Target)> _blocks = new();
    // Evaded attempts per defender, so a target's avoidance can be read
    // as a percentage.
    readonly List<(DateTime At, uint Player)> _evades = new();
    readonly Dictionary<uint, DateTime> _dead = new(); // last damage while one of these is down is AoE, not the player
    readonly CombatPackets.ReflectPairs _reflects = new();
    // The player's very recent hits on targets: when one of them is the last interesting hit
    // on an NPC, that NPC is almost certainly a summon attack (bodyguard, totem, summon turret).
    readonly Dictionary<uint, DateTime> _playerHitAt = new();
    readonly Dictionary<uint, uint> _guessedOwner = new(); // NPC -> owner, retracted when that proves wrong

    /// <summary>
    /// Russian when the UI language is "ru", English otherwise.
    /// </summary>
    static string ReflectedName => Lang.Language == "ru" ? "Отражение" : "Reflected";

    /// <summary>
    /// Loaded from the embedded resource on first use only.
    /// </summary>
    static readonly Lazy<Dictionary<uint, uint>> Reports = new(() => Data<Dictionary<uint, uint>>.Raw("AionDropTracker.Data.explain_cast.json"));

    static readonly Lazy<Dictionary<uint, (string ru, string en)>> NpcSkills = new(() => Data<Dictionary<uint, (string ru, string en)>>.Raw("AionDropTracker.Data.explain_npc_skill.json"));
    // The party report shows at most this many people in it.
    internal const int SavedPlayers = 12;

    // The trial bosses the client's identity data has no record for: their
    // stage is the one named when their entries and advances confirmed it.
    readonly static HashSet<uint> TrialBosses = new() { 779045, 779048, 779049, 272470, 272471, 272472, 272473, 272474, 272475, 279000, 279002, 279003, 279005, 279007, 279008, 279010, 279011, 279013, 278844, 278845, 278846, 278847, 278848, 278849, 278850, 278851, 278852, 278853, 278854, 278855, 278856, 278859, 278861, 278871, 278877, 278878, 278879, 278886, 278888, 300000, 300001, 300002, 276000, 276002, 276003, 276004, 276005, 272000, 271942, 271943, 271944, 271945, 271946, 271947, 271993, 279001, 277010, 277017, 277018, 277527, 277561, 279657, 902333, 902341, 902350 };

    // Theostone's labs by region (the stage 3/4 target).
    readonly static HashSet<int> TheostoneMaps = new() { 400020000, 600020000 };

    internal bool PacketClock { get; init; }
    /// <summary>
    /// With PacketClock, time is the last packet's time, so replays age recaps by their own clock.
    /// </summary>
    DateTime Now => PacketClock ? _lastAt : DateTime.UtcNow;
    long? _selfCp;
    string? _selfCpName;
    DateTime _selfCpAt;
    const double SelfCpSettleSec = 3;
    /// <summary>
    /// Null until 3 s after the latest CP reading, and null whenever the reading belongs to another
    /// name than the current OwnName.
    /// </summary>
    long? SelfCpNow => _selfCpName != null && _selfCpName == _decoder.OwnName
        && (Now - _selfCpAt).TotalSeconds >= SelfCpSettleSec ? _selfCp : null;
    readonly Dictionary<uint, string> _party = new();
    readonly Dictionary<string, long> _cp = new();
    readonly Dictionary<string, int> _servers = new();
    readonly Dictionary<uint, long> _entityCp = new();
    readonly HashSet<string> _watch = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<(string Attacker, string Target), long> _pvpDamage = new();
    readonly Dictionary<string, (long Kills, long Assists, long Deaths)> _pvpScore = new();
    readonly Dictionary<string, uint> _jobs = new();
    readonly Dictionary<ulong, (int Kills, int Deaths, int Rank)> _board = new();
    readonly Dictionary<string, byte[]> _appear = new();
    readonly MapLive _map = new();
    string _world = "";
    readonly List<(DateTime T, uint Target, uint Skill)> _bossCasts = new();
    readonly Dictionary<uint, (byte Position, uint Skill)> _lastCast = new();
    readonly Dictionary<uint, uint> _npcSeen = new();
    readonly List<DeathEntry> _deaths = new();
    readonly Dictionary<uint, DateTime> _downAt = new(); // a player's hp reached zero, for the stand up packet
    readonly Dictionary<uint, List<TakenHit>> _taken = new();
    readonly Dictionary<uint, (DateTime At, int Casts)> _ownCasts = new(); // own skills seen firing, and how often
    readonly Dictionary<uint, string> _nameSeen = new();
    readonly HashSet<uint> _notSummon = new();

    internal LocalDps(AionDropTracker.Services.Packets.PacketDecoder decoder, ClientNames names, string? historyFile = null,
        Func<int>? pvpLimit = null)
    {
        _decoder = decoder; _names = names; _meter = NewMeter();
        _history = new(historyFile);
        _history.MigrateInBackground();
        // Without a history file, PvpSession gets a null path. Otherwise its file sits beside the
        // history file.
        _pvp = new(historyFile == null ? null : Path.Combine(Path.GetDirectoryName(historyFile)!, "pvp-history.jsonl"),
            id => { var n = NameOf(id); return (n, n != null ? ClassByName(n) : null); },
            SkillName, id => { var v = _decoder.HpOf(id); return v == null ? null : (v.Value.Hp, v.Value.Max); }, () => _decoder.OwnName,
            pvpLimit);
        // Bout boundary: zone change or 180 s of silence (see PvpSession.Tick).
        _map.MapEntered += (map, _, at) =>
        {
            lock (_gate)
            {
                // Staying on the same map keeps the PvP bout open.
                if (map != _mapId) _pvp.End(at);
                _mapId = map;
            }
        };
        decoder.DecodedMessageObserved += Feed;
        // The character select reply's selected character. A different name swaps the card
        // mid-session; the recap stays bound to its own bout's spelling.
        decoder.CharacterIdentityChanged += (name, _) =>
        {
            // The new name replaces the CP owner only within RecapSec of the last CP reading.
            // SelfCpNow still returns null until that name matches OwnName again.
            lock (_gate) if (_selfCpName != name && (Now - _selfCpAt).TotalSeconds < RecapSec) _selfCpName = name;
        };
        // A death report hands the meter the target's death, which closes fights whose boss
        // never returned a final hp.
        decoder.EntityDied += id => { lock (_gate) { var t = _lastAt == default ? DateTime.UtcNow : _lastAt; _meter.Died(id, t); if (!IsPlayer(id)) _dead[id] = t; } };
        // A zero-hp record names the same dead instances as the death packet.
        decoder.EntityHpZero += id => { lock (_gate) { var t = _lastAt == default ? DateTime.UtcNow : _lastAt; _meter.HpZero(id, t); if (IsPlayer(id)) _downAt.TryAdd(id, t); } };
        // Before the first packet, _lastAt is default, so the wall clock stamps the event.
        decoder.EntityHp += (id, hp, max) => { lock (_gate) { var t = _lastAt == default ? DateTime.UtcNow : _lastAt; _meter.Hp(id, hp, max, t); if (IsPlayer(id)) PlayerHp(id, hp, max, t); } };
        // A full-hp spawn takes over the replaced entity's meter: the hits moved targets.
        decoder.FullHpSpawn += (fresh, old) => { lock (_gate) _meter.Replaced(old, fresh, _lastAt == default ? DateTime.UtcNow : _lastAt); };
        // A different session stream id than the one before means the character moved
        // (instance, dungeon, war); recent fights stop matching into what they closed in.
        decoder.WorldArrived += (stream, _) => { lock (_gate) {
            // An empty stream id is ignored and keeps the current world.
            if (stream.Length == 0) return;
            // The first stream only records itself. A later, different stream closes every fight
            // and the PvP bout, and clears scores, appearances and down marks.
            if (_world.Length > 0 && stream != _world)
            {
                _dungeon = null; _meter.CloseAll(); _pvp.End(Now);
                _board.Clear(); _appear.Clear(); _downAt.Clear();
            }
            _world = stream; } };
    }

    /// <summary>
    /// Id 0 is never a player.
    /// </summary>
    bool IsPlayer(uint id) => id != 0 && (id == _decoder.OwnId || _decoder.PlayerOf(id) != null);

    void Took(uint player, DateTime at, uint actor, uint skill, long amount, bool crit, bool heal, bool dot = false)
    {
        if (!_taken.TryGetValue(player, out var list))
        {
            // At 256 tracked players, those with no entries or whose newest entry is older than
            // RecapSec are dropped first. If every player is still recent, the map grows past 256.
            if (_taken.Count >= 256)
                foreach (var k in _taken.Where(t => t.Value.Count == 0 || (at - t.Value[^1].At).TotalSeconds > RecapSec).Select(t => t.Key).ToArray())
                    _taken.Remove(k);
            _taken[player] = list = new();
        }
        // Drops entries older than RecapSec from the front, and also keeps dropping while 400 or
        // more would remain, so after the add a list never holds more than 400. With 400 recent
        // entries, one is removed and the new hit makes 400 again.
        int i = 0; while (i < list.Count && ((at - list[i].At).TotalSeconds > RecapSec || list.Count - i >= 400)) i++;
        list.RemoveRange(0, i);
        // HpAfter starts empty and is filled by the next HP record for this player.
        list.Add(new(at, actor, skill, amount, crit, heal, dot, HpPct(_decoder.HpOf(player)), null));
        // Remembers which NPC type the damaging actor was.
        if (!heal) { var npc = NpcOf(actor); if (npc != 0) _npcSeen[actor] = npc; }
    }
    /// <summary>
    /// Null when max is 0 or below. For example, 3000 of 12000 gives 25.
    /// </summary>
    static double? HpPct((long Hp, long Max)? hp) => hp is { Max: > 0 } v ? 100.0 * v.Hp / v.Max : null;

    void PlayerHp(uint id, long hp, long max, DateTime at)
    {
        // A positive HP record clears the down mark only 0.5 s after the zero. An HP update in the
        // same burst as the death does not stand the player back up.
        if (hp > 0 && _downAt.TryGetValue(id, out var d) && at > d.AddSeconds(0.5)) _downAt.Remove(id);
        if (max <= 0 || !_taken.TryGetValue(id, out var list)) return;
        // The entity record for a hit's damage packet arrives after it; the first one after
        // a hit is that hit's resulting HP (later ones also cover over-time damage).
        for (int i = list.Count - 1; i >= 0 && (!list[i].HpAfter.HasValue && (at - list[i].At).TotalSeconds <= 1); i--)
            list[i] = list[i] with { HpAfter = 100.0 * hp / max };
    }
    void Acted(uint actor, uint target, DateTime at)
    {
        // Acting on someone else, 3 s or more after going down, ends the down state. A self-target
        // or an action right after the zero does not.
        if (actor != target && _downAt.TryGetValue(actor, out var d) && at >= d.AddSeconds(3)) _downAt.Remove(actor);
    }

    internal void Feed(byte a, byte b, byte[] body, string direction, DateTime at)
    {
        // A bad message is logged and skipped, so one failure never stops the decoder's event
        // chain.
        try { FeedCore(a, b, body, direction, at); } catch (Exception ex) { Log.Warn("meter feed (" + a + " " + b + ", " + body.Length + " bytes, incoming): " + ex.Message); }
    }
    void FeedCore(byte a, byte b, byte[] body, string direction, DateTime at)
    {
        // Only incoming messages are counted.
        if (direction != "incoming") return;
        _lastAt = at; // packet time, so recap expiry works while the replay speeds
        if (a == 65 && b == 54)
        {
            if (Varint(body) is uint who)
                lock (_gate)
                {
                    // This id starts over: its death time, guessed owner and not-summon mark are
                    // cleared, so later hits on it are counted again.
                    _dead.Remove(who); _guessedOwner.Remove(who); _notSummon.Remove(who);
                }
            return;
        }
        if (a == 4 && b == 141) { Death(body, at); return; }
        // A stand up report ends a downed player's kneel.
        if (a == 38 && b == 141 && Varint(body) is uint rise) lock (_gate) _downAt.Remove(rise);
        // A fight ends on the battle end control message.
        if (a == 33 && b == 141)
        {
            // The CombatPackets readers take the message with its two leading bytes, so a and b
            // are put back in front of the body.
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            if (CombatPackets.BattleEnd(withLen) is uint cid)
                lock (_gate) _meter.BattleEnd(cid, at);
            return;
        }
        if ((a is 2 or 27 && b == 151) || (a == 28 && b == 146))
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            Party(a, withLen, at); return;
        }
        // No return here: the b != 56 check below ends this message after the map sees it.
        if (a == 33 && b == 54)
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            _map.Observe(withLen, "world", at);
        }
        if (a == 38 && b == 227)
        {
            lock (_gate)
                foreach (var kv in CombatPackets.ReadScores(body)) _board[kv.Key] = kv.Value;
            return;
        }
        if (a == 69 && b == 54)
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            if (CombatPackets.PlayerCp(withLen) is (uint entity, long power))
                lock (_gate) _entityCp[entity] = power;
            // This message carries both a player's CP and appearance, so both readers run on it.
            if (Varint(body) is uint cid)
                if (_decoder.PlayerOf(cid) is { } who)
                    lock (_gate) Appeared(who.Item1, body);
            return;
        }
        if (a == 51 && b == 54)
        {
            lock (_gate) if (_decoder.OwnName.Length > 0) Appeared(_decoder.OwnName, body);
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            if (CombatPackets.SelfCp(withLen) is long cp)
                lock (_gate) (_selfCp, _selfCpName, _selfCpAt) = (cp, _decoder.OwnName, at);
            return;
        }
        if (a == 86 && b == 54)
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            if (CombatPackets.SelfCpUpdate(withLen) is long cp)
                lock (_gate) (_selfCp, _selfCpName, _selfCpAt) = (cp, _decoder.OwnName, at);
            return;
        }
        if (a == 2 && b == 56)
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            if (CombatPackets.ReadCast(withLen) is (uint actor, uint skill, byte position))
                lock (_gate)
                {
                    Acted(actor, 0, at);
                    // Only skills AssistData knows are counted as own casts, and an actor id of 0
                    // is never the player.
                    if (actor == _decoder.OwnId && actor != 0 && AssistData.Find(skill) != null)
                        _ownCasts[skill] = (at, (_ownCasts.GetValueOrDefault(skill)).Casts + 1);
                    // A boss starting its next skill: same caster and same skill twice is a re-cast (the repeat guard), a new one is the timeline to learn from.
                    if (IsBoss(NpcOf(actor)))
                    {
                        var last = _lastCast.GetValueOrDefault(actor);
                        // The first cast seen from a boss is recorded, since the default (0, 0)
                        // differs from any real cast.
                        if (last.Position != position || last.Skill != skill)
                        {
                            _lastCast[actor] = (position, skill);
                            _bossCasts.Add((at, actor, skill));
                        }
                    }
                }
            return;
        }
        // Only the b == 56 family remains. Below, a 42–44 are buffs, and a 4 or 5 are hits and
        // heals.
        if (b != 56) return;
        if (a is >= 42 and <= 44)
        {
            var withLen = new byte[2 + body.Length]; withLen[0] = a; withLen[1] = b; body.CopyTo(withLen, 2);
            var buffs = new List<BuffHit>();
            CombatPackets.ReadBuffs(withLen, at, buffs);
            lock (_gate) foreach (var o in buffs) _meter.AddBuff(o);
            return;
        }
        if (a is not (4 or 5)) return;
        var withLen2 = new byte[2 + body.Length]; withLen2[0] = a; withLen2[1] = b; body.CopyTo(withLen2, 2);
        var bodyWithLen = withLen2;
        // Keep runs only when TryRead succeeded, because && short-circuits. The same message is
        // then read again as a heal, so one message can count as both a hit and a heal.
        bool ok = CombatPackets.TryRead(withLen2, at, out var hit) && _reflects.Keep(hit);
        bool isHeal = CombatPackets.TryReadHeal(bodyWithLen, at, out var heal);
        if (!ok && !isHeal) return;
        lock (_gate)
        {
            // Only a == 4 messages count as a player acting for the down state.
            if (a == 4 && ok) Acted(hit.Actor, hit.Target, at);
            if (a == 4 && isHeal) Acted(heal.Actor, heal.Target, at);
            if (isHeal) _meter.AddHeal(heal);
            if (isHeal && IsPlayer(heal.Target)) Took(heal.Target, at, heal.Actor, heal.Skill, heal.Amount, false, true);
            if (ok && hit.Damage > 0 && IsPlayer(hit.Target)) Took(hit.Target, at, hit.Actor, hit.Skill, hit.Damage, hit.Critical, false, hit.Periodic);
            if (ok && (hit.Flags & 1) != 0 && IsPlayer(hit.Target))
                _blocks.Add((at, hit.Target));
            // Defence counts only hits on a player from an actor that is neither a player nor
            // owned by one.
            if (ok && IsPlayer(hit.Target) && !IsPlayer(hit.Actor) && !IsPlayer(_decoder.OwnerOf(hit.Actor)))
            {
                _meter.Defend(hit);
            }
            if (!ok) return;
            // A zero-damage hit is a miss. It counts as an attempt on an NPC or as an evade on a
            // player, and adds no damage anywhere.
            if (hit.Damage == 0)
            {
                if (!IsPlayer(hit.Target)) _meter.Attempt(hit, Folded(hit.Actor));
                else if (hit.Evaded) _evades.Add((at, hit.Target));
                return;
            }
            // All reflected damage shares the skill id uint.MaxValue, and no owner is guessed from
            // it.
            if (hit.Reflected) hit = hit with { Skill = ReflectedSkill };
            if (!hit.Reflected) GuessOwner(hit);
            bool own = Own(hit.Actor);
            // Over-time ticks are not counted as casts.
            if (own && !hit.Periodic)
                _ownCasts[hit.Skill] = (hit.At, (_ownCasts.GetValueOrDefault(hit.Skill)).Casts + 1);
            // Damage on a player goes to the PvP session only, never into an NPC fight.
            if (IsPlayer(hit.Target))
            {
                PvpHit(hit);
                return;
            }
            // Hits on owned entities (summons) are not metered. Neither are hits from an NPC on
            // something that is not an NPC.
            if (_decoder.OwnerOf(hit.Target) != 0 || (NpcOf(hit.Target) == 0 && NpcOf(hit.Actor) != 0)) return;
            // Hits that land more than 2 s after a recorded NPC death are dropped. Within 2 s they
            // still count as the last hits in flight.
            if (_dead.TryGetValue(hit.Target, out var diedAt) && hit.At > diedAt.AddSeconds(2)) return;
            var f = _meter.Add(hit);
            // The NPC type is filled once, from the first hit that finds it missing.
            if (f != null && f.Npc == 0) f.Npc = NpcOf(hit.Target);
            // Self is set when the fight has none, or switched to the player when the player's own
            // hit lands.
            if (f != null && _decoder.OwnId != 0 && (f.Self == 0 || own)) f.Self = _decoder.OwnId;
            // An empty location leaves the last known zone in place.
            if (f != null && _decoder.Location.Length > 0) f.Zone = _decoder.Location;
            // The trial stage is written once, only for listed trial bosses, and only while the
            // fight has none yet.
            if (f != null) { f.Map = _mapId; if (f.Stage is null && TrialBosses.Contains(f.Npc)) f.Stage = _trialStage; }
            if (f != null       ) Segments(hit, own);
            // Runs after every metered hit, so fights closed by this hit are saved right away.
            SaveClosed();
            // A player's focus target: non-periodic own damage.
            if (own && !hit.Periodic) OwnTarget(hit.Target, hit.At);
            // Side damage this session: the player's own non-periodic hit on the focus
            // target from position 1 or 2.
            if (hit.Actor == _decoder.OwnId && !hit.Periodic && !hit.Reflected && hit.Position is 1 or 2
                && hit.Target == _lastOwnTarget && !CombatAssist.NoSideNpcs.Contains(NpcOf(hit.Target)))
                _side = (hit.At, hit.Position);
        }
    }
}
