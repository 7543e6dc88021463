/*
 * Reassembles captured TCP segments into length-prefixed game records and decodes them into
 * identity, position, combat, loot, currency, cube, pet, achievement and resource state, which it
 * reports through events. Feed orders each flow's segments by sequence number, holds out-of-order
 * data until GapWait or GapBytes runs out, and then restarts at a frame boundary found by Resync.
 * Records cuts the bytes into frames, inflates LZ4-wrapped frames recursively and passes each
 * record to Parse, which dispatches on the first two bytes. Until a profile record supplies the
 * own id and name, most records are buffered and then replayed in order, while pet, achievement
 * and resource snapshots are held briefly so they bind to the right character. The static
 * self-test methods feed crafted bytes through the same paths and throw on any mismatch, and
 * Replay drives a recording file through Feed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using K4os.Compression.LZ4;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// Reassembles captured game TCP payloads into records and decodes identity, combat,
/// loot, currency, cube and resource events from them.
/// </summary>
public sealed class PacketDecoder
{
    /// <summary>
    /// Byte budget for held out-of-order segments: once they total 512 × 1024 = 524,288 bytes, Feed
    /// stops waiting for the missing segment even before GapWait has passed.
    /// </summary>
    private const int GapBytes = 512 * 1024;
    /// <summary>
    /// Only spawn records whose three-byte object id is in this set are tracked as cubes; ids at or
    /// above 1,300,000 are marked Dark when the Cube is built in Parse.
    /// </summary>
    private static readonly HashSet<int> CubeIds = new() { 1200036, 1200037, 1200039, 1200040, 1200041, 1200667, 1201502, 1201503, 1201504, 1201505, 1300081, 1300082, 1300754, 1301199, 1301200, 1301242, 1301243, 1301244, 1301245 };
    /// <summary>
    /// How long, in capture time, a flow with a hole waits for the missing segment before decoding
    /// resumes past it.
    /// </summary>
    private static readonly TimeSpan GapWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Built once, on first use, and shared by every decoder instance; Parse forwards achievement
    /// progress only for ids this catalog contains.
    /// </summary>
    private static readonly Lazy<AchievementCatalog> AchievementCatalogCache = new(() => new AchievementCatalog());
    /// <summary>
    /// Before any stream is followed, a flow that has not been seen yet is admitted only if its
    /// payload contains this byte run, unless the caller passes allowInitialFlow.
    /// </summary>
    private static readonly byte[] Heartbeat = [0x0E, 0x00, 0x36];
    /// <summary>
    /// A pre-profile inventory snapshot binds only if the own profile arrives within 15 seconds
    /// after it; held key updates also expire after this span.
    /// </summary>
    private static readonly TimeSpan HiddenCubeKeyProfileWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Entity the own character is fighting; set by direct (04 38) own hits and cleared when that
    /// entity dies. Combat reads it together with the fight start and the last own hit time.
    /// </summary>
    private uint _activeTarget;
    private DateTime _fightStarted;
    private DateTime _lastDirectOwnHitAt;
    private DateTime _lastOwnHitAt;
    /// <summary>
    /// Null until a currency record names kinah, so Balance reports 0 while Kinah reports null; the
    /// kinah gain event needs a known earlier value.
    /// </summary>
    private uint? _balance;
    /// <summary>
    /// Capture time of the latest profile binding; key records stamped earlier than this are
    /// ignored so an old snapshot cannot be rebound.
    /// </summary>
    private DateTime _hiddenCubeKeyIdentitySince;
    /// <summary>
    /// Achievement snapshot waiting for a known identity, or for 3 seconds of packet time, before
    /// AchievementSynchronized fires.
    /// </summary>
    private (AchievementSnapshot Snapshot, DateTime When)? _pendingAchievementSnapshot;
    /// <summary>
    /// Raised before each PetObserved so subscribers can order observations.
    /// </summary>
    private long _petSequence;
    /// <summary>
    /// Base and bonus are kept apart because a resource record may carry only one of them;
    /// AetherEnergy is their sum once the base is known.
    /// </summary>
    private uint? _aetherBase;
    private uint? _aetherBonus;
    public event Action<Cube>? CubeEvent;
    /// <summary>
    /// Cubes by entity id. State moves from near to opening to opened, or to out of range;
    /// ClearCubes reports removed entries as gone.
    /// </summary>
    private readonly Dictionary<uint, Cube> _cubes = new();
    /// <summary>
    /// Stream key of the latest incoming own position; a different key means a new world, so all
    /// cubes are cleared.
    /// </summary>
    private string _cubeWorldStream = "";
    /// <summary>
    /// Cube entities the client asked to open (outgoing 34 38). Lets a completion count as ours
    /// while OwnId is still 0.
    /// </summary>
    private readonly HashSet<uint> _ownCubeRequests = new();
    /// <summary>
    /// Reassembly state per "source:port-&gt;destination:port" key.
    /// </summary>
    private readonly Dictionary<string, Flow> _flows = new();
    internal int ParseFailures { get; private set; }
    internal string LastParseFailure { get; private set; } = "";
    public uint Balance => _balance ?? 0;
    public uint? Engraved { get; private set; }
    public uint? Kinah => _balance;
    /// <summary>
    /// Entity id to NPC id, filled from spawn rows and removed on death or when the entity appears
    /// in the player roster.
    /// </summary>
    private readonly Dictionary<uint, uint> _npcs = new();
    private readonly Spawns _spawns = new();
    /// <summary>
    /// The last 12 zones named by spawned NPCs; a zone with at least three of these votes becomes
    /// the Location.
    /// </summary>
    private readonly Queue<string> _recentZones = new();
    public string Location { get; private set; } = "";
    /// <summary>
    /// Summon entity to owner entity, so summon damage and kills are credited to the owner.
    /// </summary>
    private readonly Dictionary<uint, uint> _summonOwners = new();
    private readonly Dictionary<uint, (string Name, uint Job)> _players = new();
    /// <summary>
    /// Latest HP and the highest maximum seen per entity.
    /// </summary>
    private readonly Dictionary<uint, (long Hp, long Max)> _hp = new();
    private readonly HashSet<uint> _hurt = new();
    /// <summary>
    /// Entities the own character or its summons damaged; a later death with cause 3 of one of
    /// these counts as our kill.
    /// </summary>
    private readonly HashSet<uint> _mine = new();
    /// <summary>Recent hits that landed on each player, used to credit a kill when the
    /// death record names no killer.</summary>
    private readonly Dictionary<uint, List<(DateTime When, uint From, uint Skill)>> _playerHits = new();

    /// <summary>
    /// Read under a lock on the decoder instance.
    /// </summary>
    public IReadOnlyDictionary<int, long> HeldItems
    {
        get
        {
            lock (this)
            {
                return _items.Owned();
            }
        }
    }

    public int HeldLogins
    {
        get
        {
            lock (this)
            {
                return _items.Logins;
            }
        }
    }

    private readonly ItemLedger _items = new();

    /// <summary>
    /// Bag 1 in the item ledger takes precedence: the counts of every item the key reader
    /// recognizes are summed and capped at uint.MaxValue. Without that bag, the reader's own value
    /// is returned, which is null while no snapshot is bound.
    /// </summary>
    public uint? HiddenCubeKeys
    {
        get
        {
            lock (this)
            {
                var bag = _items.InBag(1);
                return bag is not null
                    ? (uint)Math.Min(uint.MaxValue, bag.Where(x => HiddenCubeKeyReader.IsKey(x.Key)).Sum(x => x.Value))
                    : _hiddenCubeKeys.Value;
            }
        }
    }

    public event Action? CurrencyChanged;
    internal event Action<AchievementPacket>? AchievementProgressed;
    internal event Action<AchievementSnapshot>? AchievementSynchronized;

    /// <summary>
    /// From the ledger's bag 1 when present, with counts clamped to uint; otherwise the slot
    /// fallback is grouped by item id and summed with saturation. Two slots holding 3 and 5 of item
    /// 42 give 42 → 8.
    /// </summary>
    public IReadOnlyDictionary<int, uint> InventoryCounts
    {
        get
        {
            lock (this)
            {
                var bag = _items.InBag(1);
                return bag is not null
                    ? bag.ToDictionary(x => x.Key, x => (uint)Math.Clamp(x.Value, 0, uint.MaxValue))
                    : _slots.Values.GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => g.Aggregate(0u, (sum, slot) => (uint)Math.Min(uint.MaxValue, (ulong)sum + slot.Count)));
            }
        }
    }

    public event Action<IReadOnlyList<PetKnowledgeValue>>? PetKnowledgeSynchronized;
    internal event Action<byte[]>? GameEchoObserved;
    internal event Action<uint>? EntityDied;
    internal event Action<uint>? EntityHpZero;
    /// <summary>An HP record (00 8D): entity, current HP and the highest maximum known.</summary>
    internal event Action<uint, long, long>? EntityHp;
    /// <summary>A spawn (41 36) at full HP: entity and its NPC id.</summary>
    internal event Action<uint, uint>? FullHpSpawn;
    internal event Action<PetObservation>? PetObserved;
    internal event Action<BlackMarketReader.Tab>? BlackMarketTab;
    internal event Action<byte, int>? BlackMarketPurchase;
    internal event Action<int>? ControlModeSeen;
    internal event Action<int[]>? SkinsObserved;
    /// <summary>
    /// Unbound key inventory: entry 0 is the 11 56 snapshot, and any later 1B 56 updates follow it
    /// in arrival order, up to 64 entries.
    /// </summary>
    private readonly List<(byte[] Message, DateTime When)> _pendingHiddenCubeKeys = new();
    /// <summary>
    /// Total damage per target from every actor; own damage, including summons, is also kept in
    /// _ownDamage.
    /// </summary>
    private readonly Dictionary<uint, long> _damage = new();
    private readonly Dictionary<uint, long> _ownDamage = new();
    /// <summary>
    /// Own hits of the last 10 seconds; Combat trims this queue and sums it for DPS.
    /// </summary>
    private readonly Queue<(DateTime When, uint Target, uint Amount)> _recentOwnDamage = new();
    /// <summary>
    /// Dropped objects by object id. Claimed is set by a claim record, Landed by a matching
    /// inventory gain and Closed by a close record. ConfirmPickup emits a pickup only when the
    /// object is claimed and landed and its mob is a confirmed own kill.
    /// </summary>
    private readonly Dictionary<uint, (uint Mob, int ItemId, int Count, bool Claimed, bool Landed, bool Closed)> _objects = new();
    /// <summary>
    /// Entities whose death was credited to us; a new spawn of the same entity removes it.
    /// </summary>
    private readonly HashSet<uint> _confirmedMobs = new();
    /// <summary>
    /// Slot-level inventory used for count deltas and as the fallback for InventoryCounts.
    /// </summary>
    private readonly Dictionary<int, (int ItemId, uint Count)> _slots = new();
    /// <summary>
    /// Server id votes from nearby-player records, used while the server is unknown.
    /// </summary>
    private readonly Dictionary<int, int> _servers = new();
    /// <summary>
    /// Drops waiting for their mob's death; they are reported only if that death is an own kill.
    /// </summary>
    private readonly List<(uint Mob, int ItemId, int Count, DateTime When)> _drops = new();
    private readonly HiddenCubeKeyReader _hiddenCubeKeys = new();
    /// <summary>
    /// Resource updates seen before the identity was known, at most 32, flushed once it is known.
    /// </summary>
    private readonly Queue<ContentsResourceReader.Update> _pendingContentsResources = new();
    private readonly List<ContentsResourceReader.Update> _pendingResourceList = new();
    /// <summary>
    /// Time the latest full resource list was held: it is applied a moment later
    /// (or with the next list), so records arriving right behind it bind first.
    /// </summary>
    private DateTime _pendingResourceListAt;
    public string OwnName { get; private set; } = "";
    public string Stream { get; private set; } = "";
    /// <summary>
    /// Votes for the own entity id from 00 8D records; _ownSamples counts them.
    /// </summary>
    private readonly Dictionary<uint, int> _ownCandidates = new();
    /// <summary>
    /// Records held until the own profile arrives, with their original arguments, so replay
    /// reproduces capture time, direction and stream.
    /// </summary>
    private readonly List<(byte[] Payload, DateTime When, bool Incoming, bool KeysSelectedStream, string Stream)> _beforeIdentity = new();
    private int _beforeIdentityBytes;
    public int ServerId { get; private set; }
    /// <summary>
    /// Set when the server came from the own profile; nearby-player votes are ignored from then on.
    /// </summary>
    private bool _ownServerFromProfile;
    /// <summary>
    /// Raised whenever the own id or name changes; pet and achievement observations carry it so old
    /// data can be told apart.
    /// </summary>
    internal long PetIdentityEpoch { get; private set; }
    public event Action<string, int>? CharacterIdentityChanged;
    public uint? AetherEnergy { get; private set; }
    internal (uint Base, uint Bonus)? LiveAether { get; private set; }
    public event Action<uint, bool>? AetherChanged;
    internal event Action<ContentsResourceReader.Update>? ContentsResourcesUpdated;
    private (PetKnowledgeValue[] Values, DateTime When)? _pendingPetSnapshot;
    internal const int KinahItem = 930_100_031;
    /// <summary>The engraved kinah item, reported next to the regular amount.</summary>
    internal const int EngravedKinahItem = 930_100_001;
    private int _ownSamples;
    private bool _identityPacketSeen;

    /// <summary>
    /// Resets only on an actual name change: keys, server votes, the server and aether. The
    /// pre-identity resource queue is dropped only when a name was already set, so observations
    /// held before the first login still bind to it.
    /// </summary>
    private void ChangeOwnName(string name)
    {
        if (name != OwnName)
        {
            _hiddenCubeKeys.Reset();
            PetIdentityEpoch++;
            _servers.Clear();
            ServerId = 0;
            _ownServerFromProfile = false;
            _aetherBase = _aetherBonus = null;
            AetherEnergy = null;
            if (OwnName.Length > 0)
                _pendingContentsResources.Clear();
        }
        OwnName = name;
    }

    /// <summary>Aether and key balances belong to one character on one server: a switch
    /// away from a known server drops them until the new identity's own snapshot arrives.</summary>
    private bool ChangeServer(int server)
    {
        // Returns false when nothing changes. Balances are dropped only when switching away from a
        // known server; resolving the first server from 0 keeps the aether learned in this
        // session.
        if (ServerId == server) return false;
        if (ServerId > 0) _hiddenCubeKeys.Reset();
        if (ServerId > 0) _aetherBase = _aetherBonus = null;
        if (ServerId > 0) AetherEnergy = null;
        ServerId = server;
        return true;
    }

    /// <summary>
    /// The server comes from the own profile; nearby players' records only vote
    /// while the server is still unknown.
    /// </summary>
    internal static void OwnServerFromProfileSelfTest()
    {
        // A profile record alone must set the name, id and server.
        PacketDecoder decoder = new();
        decoder.Parse(Convert.FromHexString("3336B20C5E81C12837044E6F7661FE0810000000022D000000FF050000FF0500002D000000"), DateTime.Now);
        if (decoder.OwnName != "Nova" || decoder.OwnId != 1586 || decoder.ServerId != 2302)
            throw new Exception($"Own server from the profile: {decoder.OwnName}/{decoder.OwnId}/{decoder.ServerId}");
        const string foreignPeer = "338A8963000300000000E5080A4C61436F6672616469610200";
        // Five nearby-player records must not replace a server taken from the profile.
        for (int i = 0; i < 5; i++) decoder.Parse(Convert.FromHexString(foreignPeer), DateTime.Now);
        if (decoder.ServerId != 2302)
            throw new Exception("Nearby players overrode the server from the own profile");

        // Server set directly while the profile flag stays false: the non-zero ServerId alone
        // makes Parse skip the votes.
        PacketDecoder restored = new();
        restored.SetReplayIdentity(5393, "Nova", 16);
        restored.ServerId = 2302;
        for (int i = 0; i < 5; i++) restored.Parse(Convert.FromHexString(foreignPeer), DateTime.Now);

        // With no server known, the same nearby-player records decide it.
        PacketDecoder unknown = new();
        unknown.SetReplayIdentity(5393, "Nova", 16);
        for (int i = 0; i < 5; i++) unknown.Parse(Convert.FromHexString(foreignPeer), DateTime.Now);
        if (restored.ServerId != 2302 || unknown.ServerId != 2277)
            throw new Exception($"Nearby vote: restored {restored.ServerId}, unknown {unknown.ServerId} votes={unknown._servers.Count} name={unknown.OwnName}");
    }

    /// <summary>A changed holder keeps nothing from the one it replaced: the old balance
    /// would sit under a name and label the new identity's unset state.</summary>
    internal static void AetherIdentityScopeSelfTest()
    {
        // A name change clears both the aether balance and the server.
        PacketDecoder switched = new() { OwnName = "First", ServerId = 1001, AetherEnergy = 650 };
        switched.ChangeOwnName("Second");
        if (switched.AetherEnergy != null || switched.ServerId != 0)
            throw new Exception("Character switch retained the prior aether balance");

        // Switching from one known server to another must drop the balance.
        switched.AetherEnergy = 650;
        switched.ServerId = 1001;
        if (!switched.ChangeServer(1002) || switched.AetherEnergy != null)
            throw new Exception("Known server switch retained the prior aether balance");

        // Resolving the first server from 0 must keep the balance.
        switched.AetherEnergy = 650;
        switched.ServerId = 0;
        if (!switched.ChangeServer(1002) || switched.AetherEnergy != 650)
            throw new Exception("Initial server resolution cleared the current-session aether balance");
    }
    public event Action<int, IReadOnlyList<(int Id, DateTimeOffset Time)>>? FieldBossTimes;
    public uint OwnId { get; private set; }
    public uint WorldId { get; private set; }
    public event Action<float, float, float>? OwnArrived;
    internal event Action<float, float, float, DateTime, uint, string?, int>? OwnPositionObserved;
    internal event WorldMessageObserver? WorldMessageObserved;
    internal event Action<string, DateTime>? WorldArrived;
    public uint OwnJob { get; private set; }
    internal void EnableReplayWithoutIdentityForTest() => _skipIdentityForTest = true;

    private bool _cubeDetectionEnabled = true;

    public bool CubeDetectionEnabled
    {
        get => _cubeDetectionEnabled;
        set
        {
            if (_cubeDetectionEnabled == value) return;
            _cubeDetectionEnabled = value;
            if (!value) ClearCubes(DateTime.UtcNow);
        }
    }
    internal event Action<byte, byte, int, string, DateTime>? PacketObserved;
    internal event Action<byte, byte, byte[], string, DateTime>? DecodedMessageObserved;
    internal event Action<string>? DiagnosticObserved;
    public event Action<Cube>? CubeObserved;
    public bool PingEstimated { get; private set; }
    /// <summary>
    /// Reported only while fresh: a measured sample expires after 30 seconds, an estimated one
    /// after 120.
    /// </summary>
    public double? PingMs => _pingAt != default && (DateTime.UtcNow - _pingAt).TotalSeconds < (PingEstimated ? 120 : 30) ? _pingMs : null;
    /// <summary>Latest own ping sample, regardless of its age.</summary>
    public double? LastPingMs => _pingAt != default ? _pingMs : null;
    private double _pingMs;
    private DateTime _pingAt;
    public event Action<LogEvent>? Event;
    internal event Action<uint, uint, uint, uint, DateTime, bool>? DamageObserved;
    internal uint NpcIdOf(uint entity) => _npcs.GetValueOrDefault(entity);
    internal (string Name, uint Job)? PlayerOf(uint entity) => _players.TryGetValue(entity, out var p) ? p : null;
    /// <summary>
    /// The own name maps to OwnId exactly; other names are matched case-insensitively in the
    /// roster, and 0 is returned when there is no match.
    /// </summary>
    internal uint PlayerIdByName(string? name) => name == OwnName && OwnId != 0 ? OwnId :
        _players.FirstOrDefault(p => string.Equals(p.Value.Name, name, StringComparison.OrdinalIgnoreCase)).Key;
    internal (long Hp, long Max)? HpOf(uint entity) => _hp.TryGetValue(entity, out var h) ? h : null;
    // Entities whose maximum HP the client itself reported (a spawn HP block), not only the highest current seen.
    private readonly HashSet<uint> _maxRead = new();
    internal bool MaxRead(uint entity) => _maxRead.Contains(entity);
    internal uint OwnerOf(uint summon) => _summonOwners.GetValueOrDefault(summon);
    /// <summary>
    /// The first caller fixes the stream; later calls only report whether their key matches it.
    /// </summary>
    internal bool AdoptStream(string key)
    {
        if (Stream.Length == 0) Stream = key;
        return Stream == key;
    }
    /// <summary>Stick to the chosen stream; a segment arriving first on another stream
    /// must not switch it.</summary>
    internal void FollowStream(string key) => Stream = key;
    /// <summary>Replay sets the identity the live capture would have learned at login.</summary>
    internal void SetReplayIdentity(uint id, string name, uint job)
    {
        // OwnId and WorldId both take the given id. The flush with no packet time anchors the
        // 15-second freshness check at the current wall clock.
        OwnId = WorldId = id;
        ChangeOwnName(name);
        OwnJob = job;
        FlushPendingContentsResources(null);
    }
    /// <summary>
    /// Returns an empty view when there is no target or no own hit for 6 seconds; otherwise it
    /// gives the own and total damage on the target and DPS over the 10-second window.
    /// </summary>
    public CombatView Combat(DateTime now)
    {
        while (_recentOwnDamage.TryPeek(out var hit) && (now - hit.When).TotalSeconds > 10) _recentOwnDamage.Dequeue();
        // Older own hits were trimmed just above, so the sum below covers at most 10 seconds.
        if (_activeTarget == 0 || (now - _lastOwnHitAt).TotalSeconds >= 6) return new(OwnName ?? "", OwnJob, 0, 0, 0, 0, DateTime.MinValue);
        var own = _recentOwnDamage.Where(x => x.Target == _activeTarget).Sum(x => (long)x.Amount);
        // The divisor is the fight age clamped to 1..10 seconds: 3,000 damage half a second in
        // gives 3,000 DPS, and after a 40-second fight only the last 10 seconds' hits are divided
        // by 10.
        var dps = own / Math.Clamp((now - _fightStarted).TotalSeconds, 1, 10);
        return new(OwnName ?? "", OwnJob, _npcs.GetValueOrDefault(_activeTarget), _ownDamage.GetValueOrDefault(_activeTarget), _damage.GetValueOrDefault(_activeTarget), dps, _fightStarted);
    }
    public readonly record struct CombatView(string Name, uint Job, uint TargetNpc, long OwnDamage, long TotalDamage, double Dps, DateTime Started);

    /// <summary>
    /// Returns null when the block runs short or the HP pair is not plausible (maximum 0 or current
    /// above maximum).
    /// </summary>
    internal static (long Hp, long Max)? SpawnHp(ReadOnlySpan<byte> b, int p)
    {
        if (p + 3 >= b.Length) return null;
        // Fixed property block [1], then kind block [2]. Kind 1 is 4-byte level +
        // 12-byte name; identity-only templates omit it. Then a mask holds the
        // optional block whose first varint pair is current/maximum HP.
        int a = p + 3 + (b[p + 2] == 1 ? 1 + b[p + 3] : 0);
        // Worked example: with kind 1 and a length byte of 16, a = p + 3 + 17 = p + 20.
        if (a + 5 >= b.Length) return null;
        // Skips 25 fixed bytes, plus 12 more when bit 3 of the mask byte at a + 4 is set, to reach
        // the HP varint pair.
        a += 25 + ((b[a + 4] & 8) != 0 ? 12 : 0);
        if (!Var(b, ref a, out var hp) || !Var(b, ref a, out var max) || max <= 0 || hp > max) return null;
        return (hp, max);
    }

    /// <summary>
    /// Reads the HP stat of an 00 8D record: an entity varint, then a flags byte.
    /// </summary>
    internal static (uint Entity, long Hp)? StatHp(ReadOnlySpan<byte> b)
    {
        int p = 2;
        if (!Var(b, ref p, out var entity) || p >= b.Length) return null;
        byte flags = b[p++];
        // Flag bit 1 introduces a counted list of 5-byte entries that are skipped; count 2 skips 1
        // + 10 bytes.
        if ((flags & 1) != 0) { if (p >= b.Length) return null; p += 1 + 5 * b[p]; }
        // Flag bit 2 introduces the stat list; without it there is no HP.
        if ((flags & 2) == 0 || p >= b.Length) return null;
        int count = b[p++];
        // Each stat entry is a type byte and a little-endian uint64; type 0 is HP.
        for (int i = 0; i < count && p + 9 <= b.Length; i++, p += 9)
            if (b[p] == 0) return (entity, (long)BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 1)..]));
        return null;
    }

    /// <summary>The summoner's entity id, read after the FF×8 sentinel run, its marker
    /// pair and the fixed entity tail, behind the owner mask.</summary>
    internal static uint? SpawnOwner(ReadOnlySpan<byte> b, int p)
    {
        // Everything before the first run of eight 0xFF bytes is ignored.
        int start = b[p..].IndexOf(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255 });
        if (start < 0) return null;
        p += start + 16; // 8 sentinel bytes plus the marker pair
        if (!Var(b, ref p, out _) || p + 15 >= b.Length) return null;
        p += 14; // fixed entity tail
        byte flags = b[p++];
        // Only masks 7, 8 and 9 are accepted. Each of bits 1..3 that is set skips one byte: 9
        // skips 1, 8 skips 1 and 7 skips 2.
        if (flags is not (>= 7 and <= 9)) return null;
        p += System.Numerics.BitOperations.PopCount((uint)(flags & 0x0E));
        if (p + 4 > b.Length) return null;
        return BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
    }

    /// <summary>Fallback owner read: behind a valid sentinel header, scan for an owner mask
    /// and return the first id it names that belongs to a player.</summary>
    internal static uint? SpawnOwnerScan(ReadOnlySpan<byte> b, int p, Func<uint, bool> isPlayer)
    {
        int start = b[p..].IndexOf(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255 });
        if (start < 0) return null;
        int p2 = p + start + 16; // 8 sentinel bytes plus the marker pair
        // The header counts as valid only with 0x13 at the end of the fixed entity tail.
        if (!Var(b, ref p2, out _) || p2 + 14 >= b.Length || b[p2 + 14] != 0x13) return null;
        // Every byte from just after the sentinel that looks like a mask is tried; the first id
        // the predicate accepts as a player wins.
        for (int q = p + start + 8; q + 7 < b.Length; q++)
            if (b[q] is >= 7 and <= 9)
            {
                int at = q + 1 + System.Numerics.BitOperations.PopCount((uint)(b[q] & 0x0E));
                if (at + 4 > b.Length) break;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);
                if (isPlayer(id)) return id;
            }
        return null;
    }
    /// <summary>
    /// Unsigned LEB128, low 7 bits first, at most five bytes. The fifth byte may use only its low
    /// four bits so the value fits 32 bits. 0xAC 0x02 reads 0x2C + (2 &lt;&lt; 7) = 300. False
    /// means the bytes ran out or the encoding was too long; p has then moved past what was read,
    /// which Records uses to tell the two apart.
    /// </summary>
    private static bool Var(ReadOnlySpan<byte> b, ref int p, out uint value)
    {
        value = 0;
        for (int shift = 0; shift < 5 && p < b.Length; shift++)
        {
            var x = b[p++];
            // A fifth byte with any of its high four bits set would overflow 32 bits.
            if (shift == 4 && (x & 0xF0) != 0) return false;
            value |= (uint)(x & 0x7F) << (7 * shift);
            if ((x & 0x80) == 0) return true;
        }
        return false;
    }

    /// <summary>Aether total (base plus bonus) named by a resource message, if it carries a base.</summary>
    internal static uint? AetherAfterRefill(ReadOnlySpan<byte> message)
    {
        // The current time is used only as the observation stamp required by the reader.
        if (!ContentsResourceReader.TryRead(message, DateTimeOffset.UtcNow, out var update)) return null;
        if (update.Find(60_000_001) is not { Base: uint aetherBase } entry) return null;
        // Bonus defaults to 0, and a sum above uint.MaxValue gives null rather than a wrapped
        // value.
        var total = (ulong)aetherBase + entry.Bonus.GetValueOrDefault();
        return total > uint.MaxValue ? null : (uint)total;
    }

    /// <summary>Hit skill from 04/05 damage records.</summary>
    internal static uint ReadDamageSkill(ReadOnlySpan<byte> b)
    {
        // Walks the same layout as ReadDamage up to the four-byte skill field; returns 0 for other
        // opcodes or short records.
        int p = 2;
        uint actor;
        if (b[0] == 4)
        {
            // The 04 form may begin with an optional 01 00 pair and has four varints before the
            // skill.
            if (p + 1 < b.Length && b[p] == 1 && b[p + 1] == 0) p += 2;
            if (!Var(b, ref p, out _) || !Var(b, ref p, out _) || !Var(b, ref p, out _) || !Var(b, ref p, out _)) return 0;
        }
        else if (b[0] == 5)
        {
            // The 05 form has the target, one flag byte, then the actor and one more varint.
            if (!Var(b, ref p, out _) || p >= b.Length) return 0;
            p++;
            if (!Var(b, ref p, out actor) || !Var(b, ref p, out _)) return 0;
        }
        else return 0;
        return p + 4 <= b.Length ? BinaryPrimitives.ReadUInt32LittleEndian(b[p..]) : 0;
    }

    /// <summary>
    /// Decodes target, actor and amount for 04 38 and 05 38 records; false for anything else or for
    /// a malformed record.
    /// </summary>
    internal static bool ReadDamage(ReadOnlySpan<byte> b, out uint target, out uint actor, out uint amount)
    {
        target = actor = amount = 0;
        int p = 2;
        if (b[1] != 0x38) return false;
        if (b[0] == 5)
        {
            if (!Var(b, ref p, out target) || p >= b.Length) return false;
            // The 05 form carries damage only when bit 1 of the flag byte is set.
            if ((b[p++] & 2) == 0) return false;
            if (!Var(b, ref p, out actor) || !Var(b, ref p, out _) || p + 4 > b.Length) return false;
            // A four-byte field between the actor block and the amount is skipped.
            p += 4;
            return Var(b, ref p, out amount) && actor != 0;
        }
        if (b[0] != 4) return false;
        if (p + 1 < b.Length && b[p] == 1 && b[p + 1] == 0) p += 2;
        // The low nibble of the kind varint gives the actor kind; only kinds 4..7 are damage.
        if (!Var(b, ref p, out target) || !Var(b, ref p, out var kind)) return false;
        var actorKind = kind & 0x0F;
        if (actorKind is < 4 or > 7) return false;
        if (!Var(b, ref p, out _) || !Var(b, ref p, out actor) || actor == 0 || p + 5 > b.Length) return false;
        // Five fixed bytes follow the actor, then one varint.
        p += 5;
        if (!Var(b, ref p, out _)) return false;
        // The fixed block before the effect count depends on the actor kind.
        p += actorKind switch { 5 => 12, 6 => 10, 7 => 14, _ => 8 };
        // Effect count, then the amount.
        if (!Var(b, ref p, out var effects) || !Var(b, ref p, out amount)) return false;
        int q = p;
        // With no effects, a positive varint followed by an effect type of 1..25 replaces the
        // amount read above.
        if (effects == 0 && Var(b, ref q, out var bonuses) && bonuses > 0 && Var(b, ref q, out var effectType) && effectType is >= 1 and <= 25)
            amount = bonuses;
        // Amounts above 99,999,999 are rejected.
        return amount <= 99_999_999;
    }

    /// <summary>
    /// Saved identity file under the user's local application data folder.
    /// </summary>
    private static string IdentityPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "identity.json");

    /// <summary>
    /// Returns the id and UTC start ticks of the first game process, found by name, whose start
    /// time can be read. Processes that throw on that read are skipped, and each Process object is
    /// disposed.
    /// </summary>
    private static (int Pid, long Started)? GameProcess()
    {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("AION2"))
        using (process)
        {
            try { return (process.Id, process.StartTime.ToUniversalTime().Ticks); }
            catch
            {
                continue;
            }
        }
        return null;
    }

    // Saved with the game's pid and start time, since pids get reused: the identity
    // is restored only into the same game process.
    private bool _saveIdentity;

    /// <summary>
    /// Does nothing until RestoreIdentity has enabled saving, or when no game process is found. The
    /// temp file is moved over the target so the saved file is replaced whole; any error is
    /// swallowed.
    /// </summary>
    private void SaveIdentity()
    {
        if (!_saveIdentity) return;
        try
        {
            if (GameProcess() is not { } game) return;
            var file = IdentityPath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            // Stores the exported key stacks with the identity, so keys survive a restart inside
            // the same game process.
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(new SavedIdentity(game.Pid, game.Started, OwnName, OwnId, OwnJob, ServerId, _hiddenCubeKeys.Export())));
            File.Move(temp, file, true);
        }
        catch { }
    }

    /// <summary>
    /// Enables saving and then restores only when the saved pid and start ticks match the running
    /// game and the name passes CleanName. Fields are set directly rather than through
    /// ChangeOwnName, so no balances are reset and the epoch does not change.
    /// </summary>
    public void RestoreIdentity()
    {
        // In the smoke mode flagged on App, nothing is read and saving stays off.
        if (App.Smoke) return;
        App.RecordUserDataRead();
        _saveIdentity = true;
        // A live identity learned before the restore outranks the saved one.
        if (OwnName.Length > 0) return;
        try
        {
            if (!File.Exists(IdentityPath) || GameProcess() is not { } game) return;
            var identity = System.Text.Json.JsonSerializer.Deserialize<SavedIdentity>(File.ReadAllText(IdentityPath));
            if (identity is null || identity.Pid != game.Pid || identity.Started != game.Started || !CleanName(identity.Name))
                return;
            OwnName = identity.Name;
            OwnId = identity.Id;
            WorldId = identity.Id;
            OwnJob = identity.Job;
            ServerId = identity.Server;
            if (identity.Keys is not null) _hiddenCubeKeys.Import(identity.Keys);
            // Subscribers learn the restored identity right away; the server may still be 0 if it
            // was unknown when saved.
            CharacterIdentityChanged?.Invoke(OwnName, ServerId);
        }
        catch { }
    }
    /// <summary>
    /// Server and Keys have defaults so older files without them still deserialize.
    /// </summary>
    private sealed record SavedIdentity(int Pid, long Started, string Name, uint Id, uint Job, int Server = 0, HiddenCubeKeyReader.SavedStack[]? Keys = null);

    /// <summary>
    /// Length is counted in UTF-16 units: 2..16 letters or digits, or one single letter. "A"
    /// passes, "1" fails, and an emoji fails because its surrogate halves are not letters.
    /// </summary>
    internal static bool CleanName(string name)
    {
        int length = name.Length;
        return (length is >= 2 and <= 16 || name.Length == 1 && char.IsLetter(name[0]))
            && name.All(char.IsLetterOrDigit);
    }

    /// <summary>Profile names are 2..16 letters or digits (one letter also allowed),
    /// including precomposed Korean syllables.</summary>
    internal static void KoreanNameSelfTest()
    {
        // Single syllables, Latin, Cyrillic and mixed names must pass; empty, a lone digit, the
        // replacement character, an emoji, a trailing space and 17 characters must fail.
        foreach (var name in new[] { "범", "가", "힣", "범범", "Nova", "A", "Я" })
            if (!CleanName(name)) throw new Exception("Valid Korean/profile name rejected: " + name);
        foreach (var name in new[] { "", "1", "\uFFFD", "😀", "범 ", new string('b', 17) })
            if (CleanName(name)) throw new Exception("Invalid/unsupported name accepted: " + name);
        foreach (var server in new[] { 1010, 1110, 1210, 1310, 1410, 1510 })
        {
            var name = Encoding.UTF8.GetBytes("범");
            // The name bytes are followed by the server as a little-endian uint16 and then more
            // fixed bytes, so a one-letter name is accepted only with a server in 1001..9999
            // behind it.
            var message = Convert.FromHexString("3336B20C5E81C12837").Concat([(byte)name.Length]).Concat(name).Concat<byte>([(byte)server, (byte)(server >> 8), 0x10, 0, 0, 0]).ToArray();
            PacketDecoder decoder = new();
            string? observed = null;
            decoder.CharacterIdentityChanged += (value, _) => observed = value;
            decoder.Parse(message, DateTime.Now);
            if (decoder.OwnName != "범" || decoder.OwnId != 1586 || decoder.WorldId != 1586 || decoder.ServerId != server || observed != "범")
                throw new Exception($"Korean own profile not recognized on Nania {server}: {decoder.OwnName}/{decoder.OwnId}/{decoder.ServerId}");
            // A later profile with another name must switch the character and server.
            decoder.Parse(Convert.FromHexString("3336B20C5E81C12837044E6F7661FE0810000000"), DateTime.Now);
            if (decoder.OwnName != "Nova" || decoder.ServerId != 2302) throw new Exception("Character switch after Korean profile regressed");
        }
    }

    /// <summary>A position record buffered while the identity is unknown keeps its
    /// capture timestamp when it is replayed after the own profile.</summary>
    internal static void PositionTimestampSelfTest()
    {
        // The position record is stamped 10 seconds before the profile.
        var after = DateTime.UtcNow;
        var before = after.AddSeconds(-10);
        DateTime? observed = null;
        PacketDecoder decoder = new();
        decoder.OwnPositionObserved += (_, _, _, when, _, _, _) => observed = when;
        var position = new byte[31];
        position[0] = 0x2A;
        position[1] = 0x38;
        position[2] = 0xB2;
        position[3] = 0x0C;
        BitConverter.GetBytes(100f).CopyTo(position, 19);
        BitConverter.GetBytes(200f).CopyTo(position, 23);
        BitConverter.GetBytes(300f).CopyTo(position, 27);

        // Its id matches the profile's id, so once buffered it is replayed after identity.
        decoder.Parse(position, before);
        // Without an identity the record is buffered, so no position may be reported yet.
        if (observed != null) throw new Exception("Unbound network position was exposed before identity");
        decoder.Parse(Convert.FromHexString("3336B20C5E81C12837044E6F7661FE0810000000"), DateTime.UtcNow);
        if (observed != before) throw new Exception("Buffered network position lost original capture timestamp");
    }

    /// <summary>Death records: victim, skill, killer and an optional killer name.</summary>
    internal static void DeathSelfTest()
    {
        // A roster entry registers the opponent first; a kill of a player emits PvpKill, the
        // monster kill emits nothing, and the two own deaths emit PvpDeath with and without a
        // killer name.
        PacketDecoder decoder = new();
        decoder.SetReplayIdentity(7, "Self", 13);
        var seen = new List<string>();
        decoder.Event += e => { if (e.Kind is LogEventKind.PvpKill or LogEventKind.PvpDeath) seen.Add($"{e.Kind}:{e.Text}"); };
        decoder.DecodeMessageForTest(Convert.FromHexString("4536090000000703466F6501")); // roster: player 9 named Foe
        decoder.DecodeMessageForTest(Convert.FromHexString("048D0901000000070000000000")); // killed a player
        decoder.DecodeMessageForTest(Convert.FromHexString("048D0A01000000070000000000")); // killed a monster
        decoder.DecodeMessageForTest(Convert.FromHexString("048D070200000009000003466F65")); // died to a player
        decoder.DecodeMessageForTest(Convert.FromHexString("048D0702000000210000000000")); // died to a monster
        if (string.Join(",", seen) != "PvpKill:Foe,PvpDeath:Foe,PvpDeath:")
            throw new Exception("CharDie events: " + string.Join(",", seen));
        Console.WriteLine("CharDie PASSED: own kill of a player, own deaths by a player and by a monster");
    }

    /// <summary>
    /// Record byte 2 is 7, the id set by SetReplayIdentity, so each record reaches the own-position
    /// branch.
    /// </summary>
    internal static void InvalidArrivalSelfTest()
    {
        PacketDecoder decoder = new();
        decoder.SetReplayIdentity(7, "Self", 13);
        int own = 0, world = 0, position = 0;
        decoder.OwnArrived += (_, _, _) => own++;
        decoder.WorldArrived += (_, _) => world++;
        decoder.OwnPositionObserved += (_, _, _, _, _, _, _) => position++;
        var message = new byte[31];
        message[0] = 0x2A;
        message[1] = 0x38;
        message[2] = 0x07;
        // NaN, infinity and 3,000,000 (beyond the 2,000,000 bound on x) must all be rejected
        // before any callback.
        foreach (float value in new[] { float.NaN, float.PositiveInfinity, 3_000_000 })
        {
            BitConverter.GetBytes(value).CopyTo(message, 19);
            decoder.DecodeMessageForTest(message);
        }
        if (own != 0 || world != 0 || position != 0) throw new Exception("Invalid arrival escaped coordinate guards");
        // A finite x of 100 must reach all three callbacks exactly once.
        BitConverter.GetBytes(100f).CopyTo(message, 19);
        decoder.DecodeMessageForTest(message);
        if (own != 1 || world != 1 || position != 1) throw new Exception("Valid own arrival lost an integration callback");
        Console.WriteLine("Invalid arrival integration PASSED: all callbacks share finite/bounded coordinate guard");
    }
    public readonly record struct PetKnowledgeValue(int PetId, int Level, int SoulsInsideLevel);
    /// <summary>
    /// Reads an 00 90 pet knowledge record starting at offset 6: a count of 12-byte level entries,
    /// then a count of 8-byte soul entries. Any out-of-range or duplicate entry rejects the whole
    /// record.
    /// </summary>
    internal static bool TryPetKnowledgeSync(ReadOnlySpan<byte> b, out PetKnowledgeValue[] values)
    {
        values = [];
        if (b.Length < 7 || b[0] != 0 || b[1] != 0x90) return false;
        int p = 6;
        // Counts are capped at 5,000, and the whole list must fit before any entry is read.
        if (!Var(b, ref p, out var lc) || lc > 5000 || p + lc * 12 + 1 > b.Length) return false;
        var levels = new Dictionary<int, int>(checked((int)lc));
        for (uint n = 0; n < lc; n++, p += 12)
        {
            var petId = U32(b, p); var index = U32(b, p + 4); var level = U32(b, p + 8);
            // Each level entry repeats the pet id in its second field; pet ids must be 1000..9999
            // and levels 1..9.
            if (petId is < 1000 or > 9999 || index != petId || level is < 1 or > 9 || !levels.TryAdd((int)petId, (int)level)) return false;
        }
        if (!Var(b, ref p, out var rc) || rc > 5000 || p + rc * 8 > b.Length) return false;
        var inside = new Dictionary<int, int>(checked((int)rc));
        for (uint n = 0; n < rc; n++, p += 8)
        {
            var petId = U32(b, p); var souls = U32(b, p + 4);
            // Soul counts are limited to 0..9999 per pet.
            if (petId is < 1000 or > 9999 || souls > 9999 || !inside.TryAdd((int)petId, (int)souls)) return false;
        }
        // Pets from both lists are merged: for levels {1001:3} and souls {1001:5, 1002:2} the
        // result is (1001,3,5) and (1002,0,2).
        values = levels.Select(x => new PetKnowledgeValue(x.Key, x.Value, inside.GetValueOrDefault(x.Key)))
            .Concat(inside.Where(x => !levels.ContainsKey(x.Key)).Select(x => new PetKnowledgeValue(x.Key, 0, x.Value))).ToArray();
        return true;
    }
    private static uint U32(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p, 4));
    private static ushort U16(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(p, 2));
    private static ulong U64(ReadOnlySpan<byte> b, int p) => BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(p, 8));
    /// <summary>
    /// Entry point for captured TCP segments. The payload is trimmed against data already consumed,
    /// held if it arrives early, and otherwise appended to the flow's unconsumed bytes and cut into
    /// records. Held segments that continue the stream are then consumed in turn.
    /// </summary>
    public void Feed(string source, ushort sourcePort, string destination, ushort destinationPort, uint sequence, ReadOnlySpan<byte> payload, DateTime when, bool allowInitialFlow = false, string direction = "incoming", bool allowMultipleFlows = false)
    {
        if (payload.IsEmpty) return;
        var key = $"{source}:{sourcePort}->{destination}:{destinationPort}";
        // Once a stream is chosen, segments with other keys are dropped unless several flows are
        // allowed.
        if (!allowMultipleFlows && Stream.Length != 0 && key != Stream)
        {
            return; // one followed stream only
        }

        // Before any stream is chosen, an unknown flow must show the heartbeat pattern to be
        // tracked.
        if (Stream.Length == 0 && !_flows.ContainsKey(key) && !allowInitialFlow &&
            payload.IndexOf(Heartbeat) < 0) return;
        if (!_flows.TryGetValue(key, out var flow)) _flows[key] = flow = new Flow();
        // The first segment of a flow defines where the stream starts.
        flow.Next ??= sequence;
        // Signed difference, so sequence wraparound at 2^32 still orders correctly. With Next
        // 1000, a 30-byte segment at 990 loses its first 10 bytes and is treated as starting at
        // 1000; a segment of 10 bytes or fewer lies wholly behind and is dropped.
        if (unchecked((int)(sequence - flow.Next.Value)) < 0)
        {
            var skip = flow.Next.Value - sequence;
            if (skip >= (uint)payload.Length) return;
            payload = payload[(int)skip..];
            sequence = flow.Next.Value;
        }

        // Out-of-order segments are held until the stream continues; when the wait
        // gives up, decoding resumes at a verified frame boundary. Two segments can
        // share a sequence number, so deduplication keeps the longer copy.
        if (sequence != flow.Next.Value)
        {
            // Two segments at the same sequence keep the longer copy.
            if (!flow.Pending.TryGetValue(sequence, out var held) || held.Length < payload.Length)
                flow.Pending[sequence] = payload.ToArray();
            // The wait is measured from the first segment held behind this hole, in capture time.
            flow.StuckSince ??= when;
            // Keeps waiting until GapWait has passed or the held bytes reach GapBytes.
            if (when - flow.StuckSince.Value < GapWait && flow.Pending.Sum(x => (long)x.Value.Length) < GapBytes) return;
            var pos = flow.Next.Value;
            // The unsigned distance from Next picks the held segment nearest ahead of the hole,
            // even across wraparound.
            var first = flow.Pending.MinBy(x => x.Key - pos);
            flow.Pending.Remove(first.Key);
            var sequential = new List<byte>(first.Value);
            uint end = first.Key + (uint)first.Value.Length;
            // Contiguous held segments are chained, up to 64 KB, so Resync can see a run of whole
            // frames.
            while (sequential.Count < 64 * 1024 && flow.Pending.TryGetValue(end, out var next))
            {
                sequential.AddRange(next);
                end += (uint)next.Length;
            }
            int at = Resync(CollectionsMarshal.AsSpan(sequential));
            // An offset beyond the first segment, or 0 when no boundary was found, makes decoding
            // start at the segment's first byte.
            if (at >= first.Value.Length) at = 0;
            flow.Next = (uint)(first.Key + at);
            // A partial frame from before the hole can never be completed, so it is discarded.
            flow.Buffer = [];
            payload = first.Value.AsSpan(at);
        }

        // Reached only when the segment lines up with Next, either directly or after giving up on
        // a hole.
        flow.StuckSince = null;
        while (true)
        {
            // Next moves past the payload first, so the floor below is the end of everything
            // received in order.
            flow.Next = (uint)((flow.Next ?? 0) + payload.Length);
            var bytes = new byte[flow.Buffer.Length + payload.Length];
            flow.Buffer.CopyTo(bytes, 0);
            payload.CopyTo(bytes.AsSpan(flow.Buffer.Length));
            // Records returns how many bytes formed whole frames; the rest stays buffered as the
            // start of the next frame.
            var consumed = Records(bytes, key, flow, when, 0, direction, allowMultipleFlows);
            flow.Buffer = bytes[consumed..];
            var floor = flow.Next ?? 0;
            // A held segment starting at the floor, or straddling it, continues the stream: with
            // floor 1200, a 50-byte segment at 1190 resumes 10 bytes in.
            var held = flow.Pending.FirstOrDefault(x => x.Key == floor || unchecked((int)(x.Key - floor)) < 0 && floor - x.Key < x.Value.Length);
            if (held.Value is null)
            {
                // Copies that lie wholly behind the floor would never be consumed.
                foreach (var old in flow.Pending.Where(x => unchecked((int)(x.Key - floor)) < 0 && floor - x.Key >= x.Value.Length).Select(x => x.Key).ToList())
                    flow.Pending.Remove(old);
                break;
            }
            flow.Pending.Remove(held.Key);
            // Offset of the floor inside the held segment, as in the example above.
            payload = held.Value.AsSpan((int)(floor - held.Key));
        }
    }

    /// <summary>Offset of the first frame boundary followed by at least two consecutive
    /// frames; a lone match may be bytes inside a payload that merely look like a frame.
    /// 0 = not found.</summary>
    internal static int Resync(ReadOnlySpan<byte> b)
    {
        // Each position records how many chained frames follow it, so every byte is
        // walked only once.
        var next = new int[b.Length];
        // Positions visited by the current walk, labelled in reverse once the walk ends.
        var walk = new List<int>();
        // next[i] ends up as the number of frames chained from i to the end of the buffer, or -1
        // when the chain meets a byte that is not a frame start or a frame that overruns the
        // buffer.
        for (int start = 0; start < b.Length; start++)
        {
            walk.Clear();
            int at = start, after;
            while (true)
            {
                // Reaching the end exactly (trailing zero bytes are skipped) ends the chain with 0
                // more frames.
                if (at >= b.Length) { after = 0; break; }
                // A position labelled by an earlier walk is reused, so every byte is labelled
                // once.
                if (next[at] != 0) { after = next[at]; break; }
                walk.Add(at);
                var end = FrameEnd(b, at);
                // A broken chain marks every position in this walk -1, so none of them can be
                // chosen.
                if (end < 0 || end > b.Length) { after = -1; break; }
                at = end;
                while (at < b.Length && b[at] == 0) at++;
            }

            for (int i = walk.Count - 1; i >= 0; i--)
            {
                // Counting back from the end: two frames ending the buffer label their starts 2
                // and 1.
                if (after >= 0) after++;
                next[walk[i]] = after;
            }
            // In the framing self-test, c[2..] followed by e and d returns 2, the start of e.
            if (next[start] >= 2) return start;
        }

        return 0;
    }

    /// <summary>End offset of the frame whose varint length prefix starts at p, under
    /// the same size rules as Records; -1 when the bytes there are not a frame start.</summary>
    private static int FrameEnd(ReadOnlySpan<byte> b, int p)
    {
        // A zero byte is padding, never a length prefix.
        if (p >= b.Length || b[p] == 0) return -1;
        int at = p;
        if (!Var(b, ref at, out var length)) return -1;
        // The length counts 4 bytes beyond the frame, and the varint prefix itself is part of the
        // frame: a 3-byte message has length 7, a one-byte prefix and body 1 + 7 − 4 = 4.
        long body = length + (at - p) - 4;
        // A byte in F0..FE before the opcode is a marker, and the opcode follows it.
        int type = at + (at < b.Length && b[at] is >= 0xF0 and < 0xFF ? 1 : 0);
        bool compressed = type + 2 <= b.Length && b[type] == 0x55 && b[type + 1] == 0x8D;
        // Bodies up to 65,535 bytes, or 256 KB for the 55 8D family, and large enough to hold the
        // two opcode bytes.
        if (body <= 0 || body > (compressed ? 256 * 1024 : 65_535) || type + 2 > p + body) return -1;
        return (int)(p + body);
    }

    /// <summary>
    /// Returns how far it could decode whole frames; the caller keeps the rest. depth counts nested
    /// LZ4 frames.
    /// </summary>
    private int Records(ReadOnlySpan<byte> bytes, string key, Flow flow, DateTime when, int depth = 0, string direction = "incoming", bool allowMultipleFlows = false)
    {
        int at = 0;
        while (at < bytes.Length)
        {
            // Zero bytes between frames are padding.
            if (bytes[at] == 0) { at++; continue; }

            int p = at;
            if (!Var(bytes, ref p, out var length))
            {
                // An incomplete prefix waits for more data; a malformed one is skipped.
                if (p - at < 5) break;
                // A malformed prefix is skipped one byte at a time, looking for the next frame.
                at++;
                continue;
            }

            // Frame size in bytes, prefix included, by the same rule as in FrameEnd.
            long body = length + (p - at) - 4;
            // A length below 4 gives no body and is not a frame start.
            if (body <= 0) { at++; continue; }

            // Opcode position, after an optional F0..FE marker byte.
            int type = p + (p < bytes.Length && bytes[p] is >= 0xF0 and < 0xFF ? 1 : 0);
            if (body > 65_535)
            {
                // The opcode is not here yet, so the size cannot be judged; wait for more data.
                if (type + 2 > bytes.Length) break;
                // Only the 55 8D family may exceed 64 KB, up to 256 KB.
                if (body > 256 * 1024 || bytes[type] != 0x55 || bytes[type + 1] != 0x8D) { at++; continue; }
            }

            // Oversize frames of other families were skipped above, so the size fits an int here.
            int total = (int)body;
            // A frame too short to hold its own opcode is not a real frame start.
            if (type + 2 > at + total) { at++; continue; }
            if (type + 2 > bytes.Length) break;
            // An incomplete frame stays in the buffer until more data arrives.
            if (at + total > bytes.Length) break;
            // An FF FF frame wraps an LZ4 block whose inflated records are decoded in turn.
            bool compressed = bytes[type] == 0xFF && bytes[type + 1] == 0xFF;
            // Nesting is limited to three levels. The inflated size is a uint32 right after FF FF,
            // and the compressed block runs to the end of the frame.
            if (compressed && depth < 3 && type + 6 <= at + total)
            {
                int inflated = (int)U32(bytes, type + 2);
                // Sizes of 0, sizes over 5,000,000 and sizes that are negative as int are ignored.
                if (inflated is > 0 and <= 5_000_000)
                {
                    var inner = new byte[inflated];
                    int start = type + 6;
                    // Output is decoded only when LZ4 produces exactly the stated size; inner
                    // records share the outer key, flow and direction, and inner bytes left after
                    // the last whole frame are discarded.
                    if (LZ4Codec.Decode(bytes.Slice(start, at + total - start).ToArray(), inner) == inflated)
                        Records(inner, key, flow, when, depth + 1, direction, allowMultipleFlows);
                }
            }
            else if (type + 2 <= at + total)
            {
                // The record starts at the opcode, without the length prefix or marker byte.
                int start = type;
                var record = bytes.Slice(start, at + total - start);
                try
                {
                    // Every record is counted here, whether or not it decodes.
                    if (record.Length >= 2)
                    {
                        // Diagnostic subscribers see records from every flow, before stream
                        // selection.
                        PacketObserved?.Invoke(record[0], record[1], record.Length, direction, when);
                        DecodedMessageObserved?.Invoke(record[0], record[1], record[2..].ToArray(), direction, when);
                    }

                    // A 10-byte 00 36 record is the heartbeat: it marks the flow and picks the
                    // stream if none was chosen.
                    if (record.Length == 10 && record[0] == 0 && record[1] == 0x36)
                    {
                        flow.Heartbeat = true;
                        if (Stream.Length == 0) Stream = key;
                    }

                    // Only the followed stream is decoded, unless several flows are allowed.
                    if (key == Stream || allowMultipleFlows)
                    {
                        // Only incoming records reach the world observer; its exceptions are
                        // swallowed so decoding continues.
                        var world = direction == "incoming" ? WorldMessageObserved : null;
                        if (world is not null)
                        {
                            try { world(record, key, when); }
                            catch { }
                        }
                        // Key records count only on the followed stream, which is what the
                        // hiddenKeysSelectedStream argument carries.
                        Parse(record, when, direction == "incoming", key == Stream, key);
                    }
                }
                catch (Exception e)
                {
                    // One bad record must not cost the records after it.
                    ParseFailures++;
                    // Keeps the opcode pair and the message of the latest failure.
                    LastParseFailure = $"{record[0]:X2} {(record.Length > 1 ? record[1] : 0):X2}: {e.Message}";
                }
            }

            // The whole frame is consumed even when its LZ4 body failed to inflate.
            at += total;
        }

        return at;
    }
    /// <summary>
    /// A soul pickup is also recorded as a pet observation.
    /// </summary>
    private void Emit(LogEventKind kind, DateTime when, string text = "", long amount = 0, int item = 0, int count = 1)
    {
        if (kind == LogEventKind.PickedUp && FarmSession.IsSoul(item)) ObservePet(when, item, count, null);
        Event?.Invoke(new LogEvent(kind, when, text, amount, item, count));
    }
    /// <summary>
    /// The held list is copied and cleared before any update is applied, then applied in arrival
    /// order.
    /// </summary>
    internal void FlushResourceList()
    {
        if (_pendingResourceList.Count is 0) return;
        var updates = _pendingResourceList.ToArray();
        _pendingResourceList.Clear();
        foreach (var resources in updates) ApplyContentsResourceObservation(resources);
    }

    /// <summary>
    /// No-op when nothing is held; ObservePet still drops it while the identity is unknown.
    /// </summary>
    internal void FlushPetSnapshot()
    {
        if (_pendingPetSnapshot is not { } pending) return;
        _pendingPetSnapshot = null;
        ObservePet(pending.When, 0, 0, pending.Values);
    }

    /// <summary>
    /// The snapshot is discarded, not kept, when no valid identity is known at flush time.
    /// </summary>
    internal void FlushAchievementSnapshot()
    {
        if (_pendingAchievementSnapshot is not { } pending) return;
        _pendingAchievementSnapshot = null;
        if (OwnId == 0 || !CleanName(OwnName)) return;
        // The snapshot is stamped with the current identity and epoch, not those of its arrival.
        AchievementSynchronized?.Invoke(pending.Snapshot with { IdentityEpoch = PetIdentityEpoch, Character = OwnName, Server = ServerId, OwnId = OwnId });
    }

    /// <summary>
    /// Requires a known id and a valid name; each observation gets the next sequence number and a
    /// UTC time.
    /// </summary>
    private void ObservePet(DateTime when, int soul, int count, PetKnowledgeValue[]? snapshot)
    {
        if (OwnId == 0 || !CleanName(OwnName)) return;
        PetObserved?.Invoke(new(++_petSequence, PetIdentityEpoch, OwnName, OwnId, ServerId, when.ToUniversalTime(), soul, count, snapshot));
    }
    /// <summary>
    /// Decodes one record (opcode pair first). incoming, hiddenKeysSelectedStream and worldStream
    /// come from Records, or from the buffer when earlier records are replayed.
    /// </summary>
    private void Parse(ReadOnlySpan<byte> b, DateTime when, bool incoming = true, bool hiddenKeysSelectedStream = true, string worldStream = "")
    {
        // Records shorter than three bytes carry nothing to decode.
        if (b.Length < 3) return;

        ResourceDiagnostics.Packet(b, when, incoming, OwnId, ServerId);
        // Key records are taken here, before buffering, so replayed records skip this step and are
        // not applied twice.
        if (incoming && hiddenKeysSelectedStream && !_drainingIdentity) ObserveHiddenCubeKeys(b, when);

        // DumpAll logs every record up to DumpLimit bytes; otherwise only the listed opcode
        // families are logged, up to 48 bytes.
        if (DumpAll) DiagnosticObserved?.Invoke($"packet opcode={b[0]:X2} {b[1]:X2} size={b.Length} hex={Convert.ToHexString(b[..Math.Min(DumpLimit, b.Length)])}");
        else if ((b[0] is 0x1B or 0x1E or 0x1F or 0x21 && b[1] is 0x56) || (b[0] is 0x04 or 0x05 && b[1] is 0x38) || (b[0] is 0x00 && b[1] is 0x8D) ||
                 (b[0] is 0x33 or 0x34 or 0x35 or 0x3A or 0x41 or 0x42 && b[1] is 0x36))
            DiagnosticObserved?.Invoke($"packet opcode={b[0]:X2} {b[1]:X2} size={b.Length} hex={Convert.ToHexString(b[..Math.Min(48, b.Length)])}");

        // 0B 61 and 0C 61 are resource records, which are decoded even before identity.
        var isEvents = b[0] is 0x0B or 0x0C && b[1] == 0x61;
        int cursor = 2;
        // A 3A 36 naming a cube we asked to open counts as a receipt as well.
        var movement = b[0] == 0x3A && b[1] == 0x36 && Var(b, ref cursor, out var moved) && _ownCubeRequests.Contains(moved);
        // Cube spawn, state and request records bypass buffering so cubes are tracked before
        // login.
        var receipt = b[0] is 0x34 or 0x35 && b[1] is 0x36 or 0x38 || movement;
        // Without a known own id and name, records are held for replay after the profile.
        if (!_skipIdentityForTest && !_drainingIdentity && (OwnId == 0 || OwnName.Length == 0))
        {
            // Before the own profile, records are buffered and replayed once the
            // identity is known; only identity records decode right away.
            if (!isEvents && !receipt)
            {
                _beforeIdentity.Add((b.ToArray(), when, incoming, hiddenKeysSelectedStream, worldStream));
                _beforeIdentityBytes += b.Length;
                // The buffer is capped at 16,000,000 bytes by dropping the oldest records.
                while (_beforeIdentityBytes > 16_000_000)
                {
                    _beforeIdentityBytes -= _beforeIdentity[0].Payload.Length;
                    _beforeIdentity.RemoveAt(0);
                }
            }
            // Only HP, join and profile records continue to decode now; these are buffered as
            // well, so they are decoded again on replay.
            if (!isEvents && !receipt && !(b[0] == 0x00 && b[1] == 0x8D || b[0] == 0x1E && b[1] == 0x37 || b[0] == 0x33 && b[1] == 0x36)) return;
        }
        // Resource lists and updates: a full list is held a moment so records
        // arriving right behind it bind with it.
        if (incoming && ContentsResourceReader.TryRead(b, new DateTimeOffset(when.ToUniversalTime()), out var resources))
        {
            // Live aether follows every record at once, whoever is logged in; a list (opcode high
            // byte 11) without the aether entry clears it.
            if (resources.Find(60_000_001) is { } live) LiveAether = (live.Base.GetValueOrDefault(), live.Bonus.GetValueOrDefault());
            else if (resources.OpcodeHigh == 11) LiveAether = null;
            // A new full list first applies the list held before, then is held itself, with its
            // time, for records arriving right behind it.
            if (OwnId != 0 && OwnName.Length > 0 && resources.OpcodeHigh == 0x0B)
            {
                FlushResourceList();
                _pendingResourceList.Add(resources);
                _pendingResourceListAt = when;
            }
            else if (_pendingResourceList.Count > 0) _pendingResourceList.Add(resources);
            else if (OwnId != 0 && OwnName.Length > 0) ApplyContentsResourceObservation(resources);
            else
            {
                while (_pendingContentsResources.Count >= 32) _pendingContentsResources.Dequeue();
                // Before identity, updates wait in a queue of at most 32, oldest dropped first.
                _pendingContentsResources.Enqueue(resources);
            }
        }

        // Held snapshots are released after 3 seconds of packet time; without further records
        // nothing is released.
        if (_pendingPetSnapshot is { } stalePet && (when - stalePet.When).TotalSeconds > 3) FlushPetSnapshot();
        if (_pendingResourceList.Count > 0 && (when - _pendingResourceListAt).TotalSeconds > 3) FlushResourceList();
        if (_pendingAchievementSnapshot is { } staleAchievement && (when - staleAchievement.When).TotalSeconds > 3) FlushAchievementSnapshot();
        // The pet sync event fires at once, while the pet observation waits until the snapshot is
        // flushed.
        if (incoming && TryPetKnowledgeSync(b, out var petSnapshot))
        {
            _pendingPetSnapshot = (petSnapshot, when);
            PetKnowledgeSynchronized?.Invoke(petSnapshot);
        }
        // An achievement snapshot is held and ends decoding of this record.
        if (incoming && AchievementCatalog.TrySnapshot(b, when, PetIdentityEpoch, out var achievementSnapshot))
        {
            _pendingAchievementSnapshot = (achievementSnapshot, when);
            DiagnosticObserved?.Invoke($"achievement snapshot opcode=83 56 records={achievementSnapshot.Records.Length} tail={Convert.ToHexString(achievementSnapshot.Tail)}");
            return;
        }

        // Shared cursor for all the cases below, starting just after the opcode pair.
        int achievementCursor = 2;
        // Progress is forwarded only for achievement ids in the catalog, and it ends decoding of
        // this record.
        if (incoming && AchievementCatalog.TryPacket(b, out var access) && AchievementCatalogCache.Value.Contains(access.Id))
        {
            AchievementProgressed?.Invoke(access);
            return;
        }

        switch ((b[0], b[1]))
        {
            case (0x44, 0x8D):
                // An 11-byte 44 8D record with 1 or 2 in its last byte reports the control mode.
                if (incoming && b.Length == 11 && b[10] is 1 or 2) ControlModeSeen?.Invoke(b[10]);
                break;
            case (0x91, 0x56):
                if (incoming && BlackMarketReader.TryReadInfo(b, out var marketTab)) BlackMarketTab?.Invoke(marketTab);
                break;
            case (0x95, 0x56):
                if (incoming && BlackMarketReader.TryReadPurchase(b, out var marketRow, out var marketPrice)) BlackMarketPurchase?.Invoke(marketRow, marketPrice);
                break;
            case (0x55, 0x8D):
                if (incoming) PlayerRanking.Observe(b);
                break;
            case (0x5B, 0x8D):
                if (incoming && BlackMarketReader.TryReadSkins(b, out var skins)) SkinsObserved?.Invoke(skins);
                break;
            case (0x34, 0x36):
            {
                // Layout: entity varint, then 04 00, a three-byte cube id, one skipped byte and
                // three floats for x, y and z. In the self-test, entity 1 sits at offset 2, the id
                // at 5..7 and the floats at 9, 13 and 17.
                if (!CubeDetectionEnabled || !Var(b, ref achievementCursor, out var cubeEntity) || achievementCursor + 18 > b.Length || b[achievementCursor] != 4 || b[achievementCursor + 1] != 0) break;
                var cube = b[achievementCursor + 2] | (b[achievementCursor + 3] << 8) | (b[achievementCursor + 4] << 16);
                // A repeated spawn of a cube already opened with the same id is ignored, so a
                // finished cube does not show up again.
                if (!CubeIds.Contains(cube) || _cubes.TryGetValue(cubeEntity, out var known) && known.State == "opened" && known.Id == cube) break;
                // Dark is true for ids from 1,300,000 up.
                var observed = new Cube(cubeEntity, cube, cube >= 1300000, BitConverter.ToSingle(b.Slice(achievementCursor + 6, 4)), BitConverter.ToSingle(b.Slice(achievementCursor + 10, 4)), BitConverter.ToSingle(b.Slice(achievementCursor + 14, 4)), "near", when);
                _cubes[cubeEntity] = observed;
                CubeEvent?.Invoke(observed);
                CubeObserved?.Invoke(observed);
                break;
            }
            // A nearby cube's state update: its tail marks leaving range or being opened.
            case (0x35, 0x36):
            {
                // Only cubes already tracked are updated.
                if (!CubeDetectionEnabled || !Var(b, ref achievementCursor, out var movedCube) || !_cubes.TryGetValue(movedCube, out var nearby) || b.Length < achievementCursor + 3) break;
                // A tail of 01 01 00 means out of range and 04 03 00 means opened; any other tail
                // is ignored.
                var nearbyState = b[^3] == 1 && b[^2] == 1 && b[^1] == 0
                    ? "out of range"
                    : b[^3] == 4 && b[^2] == 3 && b[^1] == 0 ? "opened" : null;
                // Opened is final: no later state replaces it.
                if (nearbyState is null || nearby.State == nearbyState || nearby.State == "opened") break;
                _cubes[movedCube] = nearby with { State = nearbyState };
                CubeEvent?.Invoke(_cubes[movedCube]);
                CubeObserved?.Invoke(_cubes[movedCube]);
                break;
            }
            case (0x35, 0x38):
                // Valid only when the cube varint is followed by exactly two zero bytes.
                if (Var(b, ref achievementCursor, out var openingCube) && achievementCursor + 2 == b.Length && b[achievementCursor] == 0 && b[achievementCursor + 1] == 0)
                    Opening(openingCube);
                break;
            case (0x34, 0x38):
            {
                // Three zero bytes, then a varint that must end exactly at the record end.
                if (b.Length < 6 || b[2] != 0 || b[3] != 0 || b[4] != 0) break;
                int z = 5;
                if (!Var(b, ref z, out var bag) || z != b.Length) break;
                // An outgoing request for a tracked cube is remembered, so its completion is ours
                // even before OwnId is known.
                if (!incoming && _cubes.ContainsKey(bag)) _ownCubeRequests.Add(bag);
                Opening(bag);
                break;
            }
            case (0x3A, 0x36):
            {
                // A completion names the cube and the completing entity; untracked cubes are
                // ignored.
                if (!CubeDetectionEnabled || !Var(b, ref achievementCursor, out var openedCube) || !Var(b, ref achievementCursor, out var by) || !_cubes.TryGetValue(openedCube, out var existing)) break;
                // Ours when the actor is the own id, or, while OwnId is 0, when we requested this
                // cube.
                bool ownCompletion = (OwnId != 0 && by == OwnId) || (OwnId == 0 && _ownCubeRequests.Contains(openedCube));
                // An own completion can upgrade a cube already marked opened by a state update, as
                // the cube self-test checks.
                if (ownCompletion && !existing.OpenedByUs)
                {
                    _cubes[openedCube] = existing with { State = "opened", OpenedByUs = true };
                    _ownCubeRequests.Remove(openedCube);
                }
                else if (existing.State != "opened" && !_ownCubeRequests.Contains(openedCube) && (OwnId == 0 || by != OwnId))
                    _cubes[openedCube] = existing with { State = "opened" };
                else break;
                // Only a changed state is reported; otherwise the branch above leaves the switch.
                CubeEvent?.Invoke(_cubes[openedCube]);
                CubeObserved?.Invoke(_cubes[openedCube]);
                break;
            }
            case (0x03, 0x36):
            {
                // Echo of a timestamped request: the client's own clock gives the ping.
                DiagnosticObserved?.Invoke($"echo opcode=03 36 size={b.Length} hex={Convert.ToHexString(b)}");
                // Subscribers get their own copy of the echo.
                if (incoming) GameEchoObserved?.Invoke(b.ToArray());

                // Capture times in local time are converted so they compare with UTC ticks.
                var stamp = when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : when;
                // The uint64 at offset 4 is scaled by 10,000 into ticks; the skew below is the
                // difference in milliseconds.
                var ms = b.Length >= 12 ? (long)U64(b, 4) * 10_000 : 0L; // the client's own clock, in ticks
                var skew1 = (stamp.Ticks - ms) / 10000.0;
                // Only differences from 1 to 2,000 ms are taken: a gap of 450,000 ticks gives a
                // ping of 45 ms.
                if (ms <= 0 || skew1 is < 1 or > 2000) break;
                _pingMs = Math.Round(skew1);
                _pingAt = stamp;
                // A measured sample replaces any estimate, and PingMs then applies the 30-second
                // freshness.
                PingEstimated = false;
                break;
            }
            case (0x2A, 0x38):
            {
                // Own position: three floats at the end of the record.
                if (WorldId == 0 || b.Length < 31 || !Var(b, ref achievementCursor, out var who) || who != WorldId) break;
                // x, y and z are the last 12 bytes, as little-endian floats.
                var (px, py, pz) = (
                    BinaryPrimitives.ReadSingleLittleEndian(b[^12..]),
                    BinaryPrimitives.ReadSingleLittleEndian(b[^8..]),
                    BinaryPrimitives.ReadSingleLittleEndian(b[^4..]));
                // Non-finite values and coordinates beyond ±2,000,000 horizontally or ±500,000
                // vertically are rejected before any callback.
                if (!float.IsFinite(px) || !float.IsFinite(py) || !float.IsFinite(pz) || Math.Abs(px) >= 2_000_000 || Math.Abs(py) >= 2_000_000 || Math.Abs(pz) >= 500_000)
                    break;
                if (incoming)
                {
                    try { WorldArrived?.Invoke(worldStream, when); }
                    catch { }
                }
                if (incoming)
                {
                    // A position on a new stream key means a new world: all cubes go.
                    if (worldStream.Length > 0 && worldStream != _cubeWorldStream)
                    {
                        // The first world seen only records its key.
                        if (_cubeWorldStream.Length > 0) ClearCubes(when);
                        _cubeWorldStream = worldStream;
                    }
                    else ClearCubes(when, c => (c.X != 0 || c.Y != 0) && Math.Pow(c.X - px, 2) + Math.Pow(c.Y - py, 2) > 900_000_000);
                }
                // Fires for both directions; the observation with capture time below is incoming
                // only.
                OwnArrived?.Invoke(px, py, pz);
                if (!incoming) break;
                OwnPositionObserved?.Invoke(px, py, pz, when, OwnId, OwnName, ServerId);
                break;
            }
            case (0x33, 0x36):
            {
                // Own profile: entity id, then a length-prefixed UTF-8 name at one of
                // several offsets, followed by the server id and the job.
                if (_skipIdentityForTest || !Var(b, ref achievementCursor, out var profileId) || b.Length <= 10) break;
                // Name length offsets tried nearest 9 first; the first candidate giving a clean
                // name wins.
                foreach (var cls in new[] { 9, 8, 10, 7, 11, 6, 12, 5, 13, 4, 14, 15, 16 })
                {
                    // At least the length byte and one name byte must fit.
                    if (cls >= b.Length - 2) continue;
                    var len = b[cls];
                    // Lengths of 1..32 bytes that fit the record.
                    if (len is < 1 or > 32 || cls + 1 + len > b.Length) continue;
                    var name = Encoding.UTF8.GetString(b.Slice(cls + 1, len));
                    // single-character names only with a valid server id behind them
                    if (!CleanName(name) || name.Length == 1
                        && (cls + 3 + len > b.Length || BinaryPrimitives.ReadUInt16LittleEndian(b[(cls + 1 + len)..]) is < 1001 or > 9999))
                        continue;
                    // A new own id invalidates the key inventory, the pet epoch and the own-id
                    // votes.
                    if (OwnId != profileId) _hiddenCubeKeys.Reset();
                    if (OwnId != profileId) PetIdentityEpoch++;
                    if (OwnId != profileId) { _ownCandidates.Clear(); _ownSamples = 0; }
                    // OwnId and WorldId both take the profile id.
                    OwnId = WorldId = profileId;
                    _identityPacketSeen = true;
                    ChangeOwnName(name);
                    // The job is a uint32 two bytes after the name, behind the server field.
                    if (cls + 3 + len + 4 <= b.Length) OwnJob = BinaryPrimitives.ReadUInt32LittleEndian(b[(cls + 3 + len)..]);
                    if (cls + 3 + len <= b.Length)
                    {
                        // The server is a uint16 right after the name; only 1001..9999 counts, and
                        // it then blocks nearby-player votes.
                        var server = BinaryPrimitives.ReadUInt16LittleEndian(b[(cls + 1 + len)..]);
                        if (server is >= 1001 and <= 9999) { ChangeServer(server); _ownServerFromProfile = true; }
                    }
                    // Save and notify first, then release held snapshots, which now bind to this
                    // identity.
                    SaveIdentity();
                    CharacterIdentityChanged?.Invoke(OwnName, ServerId);
                    FlushPetSnapshot();
                    FlushResourceList();
                    FlushAchievementSnapshot();
                    // The profile is the binding instant for the held key inventory.
                    if (incoming && hiddenKeysSelectedStream && !_drainingIdentity) BindHiddenCubeKeys(when);
                    break;
                }
                break;
            }
            case (0x00, 0x8D):
            {
                // The HP stat updates every entity, not only the own one.
                if (StatHp(b) is { } stat)
                {
                    // A missing entry reads as HP 0 and maximum 0, so no earlier maximum is lost.
                    var wasAlive = _hp.TryGetValue(stat.Entity, out var was) && was.Hp > 0;
                    _hp[stat.Entity] = (stat.Hp, Math.Max(stat.Hp, was.Max));
                    EntityHp?.Invoke(stat.Entity, stat.Hp, _hp[stat.Entity].Max);
                    // HpZero fires only when HP goes from positive to 0.
                    if (wasAlive && stat.Hp == 0) EntityHpZero?.Invoke(stat.Entity);
                }

                // Own id disambiguation: records whose tail starts with 01 01 name the
                // own entity; a clear majority over at least five samples wins.
                if (_drainingIdentity || !Var(b, ref achievementCursor, out var candidate) || candidate == 0 || achievementCursor + 1 >= b.Length || b[achievementCursor] != 1 || b[achievementCursor + 1] != 1) break;
                // An 00 8D record whose entity is followed by 01 01 votes for that entity as the
                // own id; these votes are skipped while buffered records are replayed.
                _ownCandidates[candidate] = _ownCandidates.GetValueOrDefault(candidate) + 1;
                _ownSamples++;
                // No decision before five samples.
                if (_ownSamples < 5) break;
                var best = _ownCandidates.MaxBy(x => x.Value);
                // At least 80 % of the samples: 4 of 5 for id 20 gives 20 × 5 = 100 ≥ 5 × 4 × ...
                // that is 4 × 5 = 20 ≥ 5 × 4 = 20, so 20 is adopted.
                if (best.Value * 5 >= _ownSamples * 4 && OwnId != best.Key)
                {
                    DiagnosticObserved?.Invoke($"own id {OwnId} -> {best.Key} (00 8D own form)");
                    OwnId = best.Key;
                }
                // After 200 samples the count restarts, so a later character switch can win.
                if (_ownSamples > 200) { _ownCandidates.Clear(); _ownSamples = 0; }
                break;
            }
            case (0x1E, 0x37):
                // Only while the own id is unknown: a 33-byte 1E 37 record with 11 02 after the
                // entity names it.
                if (OwnId == 0 && Var(b, ref achievementCursor, out var join) && b.Length == 33 && b[achievementCursor] == 0x11 && b[achievementCursor + 1] == 2)
                    OwnId = join;
                break;
            case (0x41, 0x36):
            {
                // Spawn record: entity, HP block, optional owner, then the NPC id
                // row whose zone votes for the current location.
                if (!Var(b, ref achievementCursor, out var spawn)) break;
                // A spawned entity is treated as a non-player until the roster says otherwise.
                _players.Remove(spawn);
                var spawnHp = SpawnHp(b, achievementCursor);
                if (spawnHp is { } hpBlock)
                {
                    // The HP block from the spawn is a client-reported maximum, which MaxRead
                    // reports.
                    _hp[spawn] = hpBlock;
                    if (hpBlock.Max > 0) _maxRead.Add(spawn);
                }
                var exact = SpawnOwner(b, achievementCursor);
                // The exact layout is tried first; the scan only accepts ids that are the own id
                // or known players.
                var owner = exact ?? SpawnOwnerScan(b, achievementCursor, id => id == OwnId || _players.ContainsKey(id));
                if (owner is not null) _summonOwners[spawn] = owner.Value;
                else _summonOwners.Remove(spawn);
                // The NPC row is found by a 00, then 00 or 40, then 02 marker; the three bytes
                // before the marker hold the NPC id.
                for (int at = achievementCursor + 3; at + 2 < b.Length; at++)
                    if (b[at] == 0 && (b[at + 1] is 0x00 or 0x40) && b[at + 2] == 0x02)
                    {
                        // A new spawn of an entity is not yet a confirmed kill.
                        _confirmedMobs.Remove(spawn);
                        var npcId = b[at - 3] | ((uint)b[at - 2] << 8) | ((uint)b[at - 1] << 16);
                        _npcs[spawn] = npcId;
                        // FullHpSpawn needs a known maximum and current HP at or above it.
                        if (spawnHp is { Max: > 0 } full && full.Hp >= full.Max) FullHpSpawn?.Invoke(spawn, npcId);
                        // NPCs without a known zone stop here without voting.
                        if (_spawns.NpcZone((int)npcId) is not { } inZone) break;
                        _recentZones.Enqueue(inZone);
                        if (_recentZones.Count > 12) _recentZones.Dequeue();
                        // The zone named by at least three of the last 12 spawns becomes the
                        // location: A, A, B, A makes A the location if it was not already.
                        if (_recentZones.GroupBy(x => x).OrderByDescending(x => x.Count()).First() is { } fed && fed.Count() >= 3 && fed.Key != Location)
                        {
                            Location = fed.Key;
                            // A location change clears every cube.
                            ClearCubes(when);
                            Emit(LogEventKind.Location, when, Location);
                        }

                        break;
                    }

                break;
            }
            case (0x04, 0x38):
            case (0x05, 0x38):
            {
                // Only incoming damage counts.
                if (!incoming || !ReadDamage(b, out var hurt, out var dealer, out var hit)) break;
                DiagnosticObserved?.Invoke($"damage opcode={b[0]:X2} {b[1]:X2} target={hurt} actor={dealer} amount={hit} size={b.Length}");
                // Zero hits are not tallied but still reach DamageObserved below.
                if (hit > 0)
                {
                    _damage[hurt] = _damage.GetValueOrDefault(hurt) + hit;
                    // Own damage includes hits by summons whose owner is the own id.
                    if (OwnId != 0 && (dealer == OwnId || dealer == WorldId || _summonOwners.GetValueOrDefault(dealer) == OwnId))
                    {
                        _mine.Add(hurt);
                        _ownDamage[hurt] = _ownDamage.GetValueOrDefault(hurt) + hit;
                        _recentOwnDamage.Enqueue((when, hurt, hit));
                        _lastOwnHitAt = when;
                        // Only direct 04 hits pick the target: when there is none, or when no
                        // direct own hit came in the last 10 seconds.
                        if (b[0] == 4 && (_activeTarget == 0 || when - _lastDirectOwnHitAt > TimeSpan.FromSeconds(10)))
                        {
                            _activeTarget = hurt;
                            _fightStarted = when;
                            DiagnosticObserved?.Invoke($"target fallback direct-hit entity={hurt} actor={dealer} opcode={b[0]:X2} {b[1]:X2} time={when:O}");
                        }
                        if (b[0] == 4) _lastDirectOwnHitAt = when;
                    }
                }

                // Hits on players are kept for a short while to credit a later kill.
                if ((_players.ContainsKey(hurt) || (hurt is not 0 && (hurt == OwnId || hurt == WorldId))))
                {
                    // Up to the last 16 hits on each player, or on ourselves, for crediting a
                    // later death.
                    if (!_playerHits.TryGetValue(hurt, out var gap)) _playerHits[hurt] = gap = new();
                    gap.Add((when, dealer, ReadDamageSkill(b)));
                    if (gap.Count > 16) gap.RemoveAt(0);
                }

                // The skill is read again from the record for this event.
                DamageObserved?.Invoke(hurt, dealer, hit, ReadDamageSkill(b), when,
                    OwnId != 0 && (dealer == OwnId || dealer == WorldId || _summonOwners.GetValueOrDefault(dealer) == OwnId));
                break;
            }
            case (0x45, 0x36):
            {
                // Player roster entry: entity, then a 07 marker, name length, name and job.
                if (!Var(b, ref achievementCursor, out var ru)) break;
                // Two bytes after the entity are skipped, then a varint, then the marker byte,
                // which matches 07 or 17.
                achievementCursor += 2;
                if (achievementCursor >= b.Length || !Var(b, ref achievementCursor, out _) || achievementCursor + 2 >= b.Length || (b[achievementCursor] & 0xEF) != 0x07) break;
                var nameLength = b[achievementCursor + 1];
                // Names must be 1..63 bytes and followed by a job byte.
                if (nameLength <= 0 || nameLength >= 64 || achievementCursor + 2 + nameLength >= b.Length) break;
                // A roster entry turns the entity into a player: its NPC id and summon owner are
                // dropped.
                _players[ru] = (Encoding.UTF8.GetString(b.Slice(achievementCursor + 2, nameLength)), b[achievementCursor + 2 + nameLength]);
                _npcs.Remove(ru);
                _summonOwners.Remove(ru);
                break;
            }
            case (0x42, 0x36):
            {
                // Entity, one skipped varint, then the cause.
                if (!Var(b, ref achievementCursor, out var dead) || !Var(b, ref achievementCursor, out _) || !Var(b, ref achievementCursor, out var cause)) break;
                if (incoming) EntityDied?.Invoke(dead);
                // Cause 3 for a non-player we damaged is an own kill; any other death discards
                // that mob's pending drops and objects.
                if (cause == 3 && !_players.ContainsKey(dead) && _mine.Remove(dead))
                {
                    _confirmedMobs.Add(dead);
                    var pve = _npcs.GetValueOrDefault(dead);
                    // The item field carries the NPC id, and the text falls back to the entity id
                    // when the NPC is unknown.
                    Emit(LogEventKind.Kill, when, pve == 0 ? $"NPC {dead}" : $"NPC {pve}", 0, (int)pve);
                    // FightEnd reports own damage and the fight length in whole seconds, at least
                    // 1.
                    if (_activeTarget == dead) Emit(LogEventKind.FightEnd, when, amount: _ownDamage.GetValueOrDefault(dead), item: (int)pve, count: Math.Max(1, (int)(when - _fightStarted).TotalSeconds));
                    // Drops are reported with the time they appeared, not the time of death.
                    foreach (var drop in _drops.Where(d => d.Mob == dead).ToArray())
                    {
                        Emit(LogEventKind.Dropped, drop.When, item: drop.ItemId, count: drop.Count);
                        _drops.Remove(drop);
                    }

                    // Objects of this mob that were already claimed and landed become pickups now.
                    foreach (var o in _objects.Where(o => o.Value.Mob == dead).ToArray()) ConfirmPickup(o.Key, when);
                }
                else
                {
                    _drops.RemoveAll(d => d.Mob == dead);
                    foreach (var o in _objects.Where(o => o.Value.Mob == dead).Select(o => o.Key).ToArray()) _objects.Remove(o);
                }

                // Per-entity combat state goes with the death; the active target is cleared only
                // if it was this entity.
                _hurt.Remove(dead);
                _damage.Remove(dead);
                _npcs.Remove(dead);
                _ownDamage.Remove(dead);
                if (_activeTarget != dead) break;
                _activeTarget = 0;
                break;
            }
            case (0x04, 0x8D):
            {
                // Character death: victim, skill, killer and an optional killer name.
                // A missing killer is taken from the recent hits on the victim.
                bool IsOwn(uint id) => id != 0 && (id == OwnId || id == WorldId);
                // Own deaths and kills need a known own id.
                if (!incoming || OwnId == 0 || !Var(b, ref achievementCursor, out var victim) || achievementCursor + 4 > b.Length) break;
                var skill = U32(b, achievementCursor);
                achievementCursor += 4;
                if (!Var(b, ref achievementCursor, out var killer)) break;
                var killerName = "";
                // Two bytes after the killer are skipped before the optional name length.
                achievementCursor += 2;
                if (achievementCursor < b.Length && Var(b, ref achievementCursor, out var killerNameLength) && killerNameLength is > 0 and < 64 && achievementCursor + killerNameLength <= b.Length)
                    killerName = Encoding.UTF8.GetString(b.Slice(achievementCursor, (int)killerNameLength));
                // The victim's recent hits are taken and removed; only those within 15 seconds
                // count.
                var hits = _playerHits.Remove(victim, out var recent)
                    ? recent.Where(h => (when - h.When).TotalSeconds <= 15).ToList()
                    : new List<(DateTime When, uint From, uint Skill)>();
                if (killer == 0 && hits.Count > 0)
                {
                    // Prefer the latest hit with the fatal skill, else the latest hit: hits by A
                    // with skill 5 then B with skill 7, and skill 5 at death, credit A.
                    var bySkill = hits.LastOrDefault(h => h.Skill == skill).From;
                    killer = bySkill != 0 ? bySkill : hits[^1].From;
                }
                // A summon's kill is credited to its owner.
                var summoner = _summonOwners.GetValueOrDefault(killer);
                var credited = summoner != 0 ? summoner : killer;
                if (IsOwn(victim))
                {
                    // The name from the record comes first, then the roster name of the credited
                    // entity, else an empty name.
                    Emit(LogEventKind.PvpDeath, when, killerName.Length > 0 ? killerName : _players.TryGetValue(credited, out var foe) ? foe.Name : "");
                    break;
                }
                // A kill counts only when the victim is in the player roster.
                if (IsOwn(credited) && _players.TryGetValue(victim, out var victimPlayer))
                    Emit(LogEventKind.PvpKill, when, victimPlayer.Name);
                break;
            }
            case (0x07, 0x8D):
                if (b.Length < 18) break;
                // The XP amount is the uint64 at offset 10.
                Emit(LogEventKind.Xp, when, amount: (long)U64(b, 10));
                break;
            case (0x33, 0x8A):
            {
                // Nearby players' records vote for the server while it is unknown.
                if (b.Length < 12) break;
                // The server id is the uint16 at offset 10 and must be 1001..9999.
                var port = U16(b, 10);
                // Only while no server is known and none came from the profile.
                if (port is < 1001 or > 9999 || ServerId != 0 || _ownServerFromProfile) break;
                _servers[port] = _servers.GetValueOrDefault(port) + 1;
                // ServerId is 0 here and 0 never gets votes, so the first valid record's server is
                // adopted at once; after that the check above ignores further records until a name
                // change resets the server.
                if (ServerId != port && _servers[port] > _servers.GetValueOrDefault(ServerId))
                {
                    ChangeServer(port);
                    if (OwnName.Length > 0)
                    {
                        CharacterIdentityChanged?.Invoke(OwnName, ServerId);
                    }
                }
                break;
            }
            case (0x01, 0x91):
                // Boss times are forwarded only when at least one entry was read.
                if (FieldBosses(b) is { } bosses) FieldBossTimes?.Invoke(bosses.Zone, bosses.Known);
                break;
            case (0x11, 0x56):
            {
                // Inventory snapshot, carrying the kinah and engraved kinah amounts.
                if (incoming) _items.ApplySnapshot(b);
                // Currencies are read in both directions, but only incoming records update the
                // item ledger.
                var (balance, engraved) = Currencies(b);
                if (balance is not null) _balance = balance.Value;
                if (engraved is not null) Engraved = engraved.Value;
                // One notification when either currency was present.
                if ((balance ?? engraved) is not null) CurrencyChanged?.Invoke();
                break;
            }
            case (0x1B, 0x56):
            {
                // Inventory update: slot, item id and the new count.
                if (!incoming || b.Length < 21) break;
                // Ledger gains are reported as loot with their source text, with counts capped at
                // int.MaxValue.
                foreach (var gain in _items.ApplyUpdates(b))
                    Emit(LogEventKind.Looted, when, gain.Source, item: gain.Item, count: (int)Math.Min(int.MaxValue, gain.Count));
                // Slot at offset 10, item id at 13 and the new count at 17.
                var slot = U16(b, 10);
                var itemId = (int)U32(b, 13);
                var count = U32(b, 17);
                // Currency rows update balances and never touch slots.
                if (itemId == EngravedKinahItem)
                {
                    Engraved = count;
                    CurrencyChanged?.Invoke();
                    break;
                }

                if (itemId == KinahItem)
                {
                    // Only an increase over a known balance is a kinah gain: 1,000 then 1,250
                    // emits 250, and the first amount seen emits nothing.
                    if (_balance is uint old && count > old) Emit(LogEventKind.Kinah, when, amount: count - old);
                    _balance = count;
                    CurrencyChanged?.Invoke();
                    break;
                }

                _slots.TryGetValue(slot, out var previousSlot);
                // A slot that held another item counts as empty, so the whole new count is the
                // gain.
                var previous = previousSlot.ItemId == itemId ? previousSlot.Count : 0;
                var delta = count > previous ? count - previous : 0;
                // A soul gain (byte 2 equal to 1) is a pickup even without a matching drop.
                if (delta > 0 && b[2] == 1 && FarmSession.IsSoul(itemId))
                {
                    // Souls never occupy a bag slot for long: the inventory row names
                    // which soul; its drop is matched to a kill of ours where possible.
                    var closest = _objects.Where(o => o.Value.ItemId == itemId && !o.Value.Landed)
                        .OrderByDescending(o => _confirmedMobs.Contains(o.Value.Mob) || _ownDamage.ContainsKey(o.Value.Mob)).FirstOrDefault();
                    // Objects whose mob is a confirmed kill or took own damage are preferred; the
                    // matched object is removed so it is not counted again.
                    if (closest.Value.ItemId == itemId) _objects.Remove(closest.Key);
                    DiagnosticObserved?.Invoke($"soul inventory item={itemId} previous={previousSlot.ItemId}:{previousSlot.Count} current={count} delta={delta}");
                    Emit(LogEventKind.PickedUp, when, item: itemId, count: (int)Math.Min(int.MaxValue, delta));
                }
                else if (delta > 0 && !FarmSession.IsSoul(itemId))
                {
                    var ours = _objects.FirstOrDefault(o => o.Value.ItemId == itemId && !o.Value.Landed);
                    // The first unlanded object with this item is marked claimed and landed, and
                    // becomes a pickup if its mob is a confirmed kill.
                    if (ours.Value.ItemId == itemId)
                    {
                        _objects[ours.Key] = ours.Value with { Claimed = true, Landed = true };
                        ConfirmPickup(ours.Key, when);
                    }
                }

                // The slot now holds the new count, so the next update gives a delta from it.
                _slots[slot] = (itemId, count);
                break;
            }
            case (0x1E, 0x56):
            {
                // Drop table: mob entity at +3, object id +35, item id +39, count +43.
                if (b.Length < 47 || b[2] != 0x01) break;
                // Mob entity at +3, object id +35, item id +39, count +43; byte 2 must be 01.
                var entity = U32(b, 3);
                var objectId = U32(b, 35);
                var item = (int)U32(b, 39);
                var quantity = (int)U32(b, 43);
                // A new object starts unclaimed, unlanded and open; a reused object id replaces
                // the old entry.
                _objects[objectId] = (entity, item, quantity, false, false, false);
                _drops.Add((entity, item, quantity, when));
                break;
            }
            case (0x21, 0x56):
            {
                // Loot claim on a dropped object.
                if (b.Length < 12 || !_objects.TryGetValue(U32(b, 8), out var claimed)) break;
                // The claimed object id is the uint32 at offset 8.
                var ended = U32(b, 8);
                _objects[ended] = claimed with { Claimed = true };
                ConfirmPickup(ended, when);
                break;
            }
            case (0x1F, 0x56):
                // The dropped object was closed.
                if (b.Length >= 15 && _objects.TryGetValue(U32(b, 11), out var doomed))
                    _objects[U32(b, 11)] = doomed with { Closed = true };
                // Closed is recorded on the object and nothing else changes.
                break;
        }
        // As soon as an identity is known, held records are replayed in capture order; the flag
        // keeps them from being held again or replayed recursively, and it is cleared even if a
        // record throws.
        if (!_drainingIdentity && OwnId != 0 && OwnName.Length > 0 && _beforeIdentity.Count > 0)
        {
            var pending = _beforeIdentity.ToArray();
            _beforeIdentity.Clear();
            _beforeIdentityBytes = 0;
            _drainingIdentity = true;
            try
            {
                foreach (var earlier in pending) Parse(earlier.Payload, earlier.When, earlier.Incoming, earlier.KeysSelectedStream, earlier.Stream);
            }
            finally { _drainingIdentity = false; }
        }

        // Queued resource observations bind at packet time, after the replay.
        if (!_drainingIdentity && OwnId != 0 && OwnName.Length > 0)
            FlushPendingContentsResources(when);
    }
    private void ObserveHiddenCubeKeys(ReadOnlySpan<byte> message, DateTime when)
    {
        // Only 11 56 snapshots and 1B 56 updates concern keys.
        if ((message[0] != 0x11 && message[0] != 0x1B) || message[1] != 0x56) return;
        // Records from before the latest profile binding are ignored, so a stale snapshot cannot
        // bind to a later identity.
        if (_hiddenCubeKeyIdentitySince != default && when < _hiddenCubeKeyIdentitySince) return;
        if (message[0] == 0x11)
        {
            // An inventory snapshot restarts the held key inventory; it is bound
            // only when the own profile follows.
            _hiddenCubeKeys.Reset();
            // Only the newest snapshot and its later updates are held.
            _pendingHiddenCubeKeys.Clear();
            _pendingHiddenCubeKeys.Add((message.ToArray(), when));
            return;
        }

        // Updates after an unbound snapshot are held with it until the own profile
        // names the character.
        if (_pendingHiddenCubeKeys.Count > 0)
        {
            // Held data expires 15 seconds after the snapshot or at 64 entries, and the key value
            // becomes unknown.
            if (when - _pendingHiddenCubeKeys[0].When > HiddenCubeKeyProfileWindow || _pendingHiddenCubeKeys.Count >= 64)
            {
                _pendingHiddenCubeKeys.Clear();
                _hiddenCubeKeys.Reset();
                DiagnosticObserved?.Invoke("hidden_cube_keys outcome=unconfirmed reason=profile-not-bound");
            }
            else
            {
                _pendingHiddenCubeKeys.Add((message.ToArray(), when));
            }
        }
        else if (OwnId != 0 && CleanName(OwnName))
        {
            // Once bound, updates apply directly, and a changed value is saved with the identity.
            var before = _hiddenCubeKeys.Value;
            if (!_hiddenCubeKeys.ApplyUpdates(message))
            {
                DiagnosticObserved?.Invoke($"hidden_cube_keys opcode=1B56 outcome=unconfirmed size={message.Length}");
            }
            if (_hiddenCubeKeys.Value != before) SaveIdentity();
        }
    }

    private void BindHiddenCubeKeys(DateTime when)
    {
        // The snapshot binds only if the profile came 0..15 seconds after it and the reader
        // accepts it.
        if (_pendingHiddenCubeKeys.Count > 0)
        {
            var pending = _pendingHiddenCubeKeys[0];
            if (when < pending.When || when - pending.When > HiddenCubeKeyProfileWindow ||
                !_hiddenCubeKeys.ApplySnapshot(pending.Message))
            {
                _hiddenCubeKeys.Reset();
                DiagnosticObserved?.Invoke($"hidden_cube_keys opcode=1156 outcome=unconfirmed reason=stale-or-unsupported size={pending.Message.Length}");
            }
            else
            {
                // Apply the held updates in order, stopping at the first that fails.
                foreach (var update in _pendingHiddenCubeKeys.Skip(1))
                {
                    // Later updates depend on earlier ones, so a failure stops the chain.
                    if (!_hiddenCubeKeys.ApplyUpdates(update.Message)) break;
                }
                DiagnosticObserved?.Invoke($"hidden_cube_keys opcode=1156 outcome=bound character={OwnName} server={ServerId} balance={(_hiddenCubeKeys.Value?.ToString() ?? "unknown")}");
                SaveIdentity();
            }
            _pendingHiddenCubeKeys.Clear();
        }
        // From now on, key records stamped earlier than this profile are ignored.
        _hiddenCubeKeyIdentitySince = when;
    }

    internal static void HiddenCubeKeySelfTest()
    {
        HiddenCubeKeyReader.SelfTest();
        ItemLedger.SelfTest();
        PacketDecoder decoder = new();
        var now = DateTime.UtcNow;
        var keys = Convert.FromHexString("02E62F0000F7000023C59A250B00000000000000013700000000000000000000000000");
        // An unbound login list means nothing until the own profile binds it.
        var loginList = new byte[6 + keys.Length]; Convert.FromHexString("115610020100").CopyTo(loginList, 0); keys.CopyTo(loginList, 6);
        var profile = Convert.FromHexString("3336B20C5E81C12837044E6F7661FE0810000000022D000000FF050000FF0500002D000000");
        // The snapshot arrives before any profile, so nothing may be exposed yet.
        decoder.Parse(loginList, now);
        if (decoder.HiddenCubeKeys is not null) throw new Exception("Unbound login key inventory was exposed");
        decoder.Parse(profile, now.AddMilliseconds(10));
        if (decoder.HiddenCubeKeys != 11) throw new Exception("Fresh own-profile key binding failed");
        var addKey = Convert.FromHexString("1B56010100").Concat(keys).Concat(new byte[] { 0x38, 0, 0 }).ToArray();
        // Key records from outgoing or foreign streams must not change the balance.
        BinaryPrimitives.WriteUInt64LittleEndian(addKey.AsSpan(17), 10);
        // Outgoing, then incoming but off the selected stream: neither may apply.
        decoder.Parse(addKey, now.AddMilliseconds(20), false);
        decoder.Parse(addKey, now.AddMilliseconds(20), true, false);
        if (decoder.HiddenCubeKeys != 11) throw new Exception("Outgoing/foreign-stream key record changed the held balance");
        decoder.Parse(addKey, now.AddMilliseconds(20));
        if (decoder.HiddenCubeKeys != 10) throw new Exception("Incoming key count did not update");

        // Captured login list, then keys moved to and taken back from the warehouse.
        using (var stream = typeof(PacketDecoder).Assembly.GetManifestResourceStream("AionDropTracker.testdata.hidden-keys-1156-2026-10-24.hex") ?? throw new Exception("Hidden key fixture missing"))
        {
            // The captured snapshot must yield 19 keys once the profile binds it; the two updates
            // move them out of bag 1 and back.
            var capture = Convert.FromHexString(new StreamReader(stream).ReadToEnd().Trim());
            PacketDecoder realKeys = new();
            realKeys.Parse(capture, now);
            realKeys.Parse(profile, now.AddSeconds(5));
            if (realKeys.HiddenCubeKeys != 19) throw new Exception($"Real 24.10 login list gave {realKeys.HiddenCubeKeys?.ToString() ?? "unknown"} keys, game shows 19");
            realKeys.Parse(Convert.FromHexString("1B560101003DD314000010010023C59A2513000000000000000F5800000000000000000000000000000000"), now.AddSeconds(20));
            if (realKeys.HiddenCubeKeys != 0) throw new Exception("Keys moved to the warehouse still counted");
            realKeys.Parse(Convert.FromHexString("1B560101003DD314000010010023C59A251300000000000000013100000000000000000000000000000000"), now.AddSeconds(22));
            if (realKeys.HiddenCubeKeys != 19) throw new Exception("Keys taken back from the warehouse were not counted");
        }
        // A server switch from a known server clears the key balance.
        decoder.ChangeServer(2303);
        if (decoder.HiddenCubeKeys is not null) throw new Exception("Server switch retained another identity's keys");
        decoder.Parse(loginList, now.AddSeconds(1));
        decoder.Parse(profile, now.AddSeconds(1.01));
        decoder.ChangeOwnName("Other");
        if (decoder.HiddenCubeKeys is not null) throw new Exception("Character switch retained the key balance");
        // This snapshot is stamped before the latest binding, so it is ignored and the balance
        // stays unknown.
        decoder.Parse(loginList, now);
        decoder.Parse(profile, now.AddSeconds(2));
        if (decoder.HiddenCubeKeys is not null) throw new Exception("Old snapshot was rebound to the current identity");

        PacketDecoder lateDecoder = new();
        lateDecoder.Parse(loginList, now);
        // The profile arrives 16 seconds later, past the 15-second window.
        lateDecoder.Parse(profile, now.AddSeconds(16));
        if (lateDecoder.HiddenCubeKeys is not null) throw new Exception("Expired pre-profile key snapshot was accepted");
    }

    /// <summary>
    /// Drains the whole pre-identity queue: observations older than 15 seconds before the anchor
    /// are dropped. With a packet at 12:00:20, one observed at 12:00:04 is dropped and one at
    /// 12:00:06 is applied.
    /// </summary>
    private void FlushPendingContentsResources(DateTime? packetWhen = null)
    {
        if (OwnId == 0 || OwnName.Length == 0)
            return;
        // Held observations older than 15 seconds before the packet time are
        // dropped; packet time keeps recordings independent of the wall clock.
        var anchor = new DateTimeOffset((packetWhen ?? DateTime.UtcNow).ToUniversalTime());
        while (_pendingContentsResources.TryDequeue(out var resources))
            if (resources.ObservedAt >= anchor.AddSeconds(-15))
                ApplyContentsResourceObservation(resources);
    }
    /// <summary>
    /// Every update reaches subscribers; aether changes only when the entry carries a base or a
    /// bonus.
    /// </summary>
    private void ApplyContentsResourceObservation(ContentsResourceReader.Update resources)
    {
        ResourceDiagnostics.Write($"bind utc={resources.ObservedAt:O} own={OwnId} server={ServerId} entries={resources.Entries.Length}");
        ContentsResourcesUpdated?.Invoke(resources);
        if (resources.Find(60_000_001) is not {} resource || resource.Base is null && resource.Bonus is null) return;
        if (resource.Base is uint aetherBase) _aetherBase = aetherBase;
        if (resource.Bonus is uint aetherBonus) _aetherBonus = aetherBonus;
        // Without a known base the total stays unknown rather than wrong.
        if (_aetherBase is not {} liveBase) { ResourceDiagnostics.Write("aether base=unknown bonus=" + ResourceDiagnostics.Number(_aetherBonus) + " total=unknown"); return; }
        // The stored bonus defaults to 0, and a sum above uint.MaxValue leaves AetherEnergy
        // unchanged.
        var total = (ulong)liveBase + _aetherBonus.GetValueOrDefault();
        if (total > uint.MaxValue) return;
        AetherEnergy = (uint)total;
        ResourceDiagnostics.Write($"aether base={liveBase} bonus={ResourceDiagnostics.Number(_aetherBonus)} total={total}");
        // The flag passed with the total is always false on this path.
        AetherChanged?.Invoke((uint)total, false);
        CurrencyChanged?.Invoke();
    }
    internal void ParseForSelfTest(byte[] message) => Parse(message, DateTime.UtcNow);

    /// <summary>Resource observations bind only to the identity they arrived under, and a
    /// malformed resource frame does not suppress a following cube spawn.</summary>
    internal static void ResourceCubeIsolationSelfTest()
    {
        // The framing and comparison self-tests run first.
        FramingSelfTest();
        ComparisonCapture.SelfTest();
        const string aetherList = "0C61010C0187930380050A010A000000";
        const string profile = "3336B20C5E81C12837044E6F7661FE0810000000022D000000FF050000FF0500002D000000";
        PacketDecoder decoder = new();
        List<ContentsResourceReader.Update> updates = [];
        decoder.ContentsResourcesUpdated += updates.Add;
        // A resource list before any identity must stay queued.
        decoder.ParseForSelfTest(Convert.FromHexString(aetherList));
        if (updates.Count != 0 || decoder.AetherEnergy is not null)
            throw new Exception("Pre-identity resource snapshot was exposed before character binding");
        // SetReplayIdentity flushes the queue, so the held list binds now.
        decoder.SetReplayIdentity(71, "Corvin", 13);
        if (updates.Count != 1 || decoder.AetherEnergy != 650 || updates[0].Find(60_000_001) is not { Base: 640, Bonus: 10 })
            throw new Exception("Pre-identity aether snapshot was not bound after identity redetection");

        // Recorded three days ago: freshness must be judged by packet time, not the wall clock.
        var offline = DateTime.UtcNow.AddDays(-3);
        PacketDecoder packetTime = new();
        packetTime.Parse(Convert.FromHexString(aetherList), offline);
        packetTime.Parse(Convert.FromHexString(profile), offline.AddMilliseconds(10));
        if (packetTime.AetherEnergy != 650)
            throw new Exception("Offline pre-profile resource binding used wall time instead of packet time");

        // 16 seconds between the list and the profile exceeds the 15-second window.
        PacketDecoder expired = new();
        expired.Parse(Convert.FromHexString(aetherList), offline);
        expired.Parse(Convert.FromHexString(profile), offline.AddSeconds(16));
        if (expired.AetherEnergy is not null)
            throw new Exception("Expired pre-profile resource observation was rebound");

        // A list held under one character, followed by an update and then a profile naming another
        // character, must bind to the profile's character; live aether follows each record at
        // once.
        PacketDecoder twin = new();
        twin.SetReplayIdentity(9, "Main", 1);
        List<string> landed = [];
        twin.AetherChanged += (value, _) => landed.Add($"{twin.OwnName}={value}");
        twin.Parse(new byte[] { 0x0B, 0x61, 0x01, 0x0C, 0x01, 0x87, 0x93, 0x03, 0x80, 0x05, 0x0A }, offline);
        if (twin.LiveAether is not (640, 10))
            throw new Exception($"Live aether must follow the list at once, whoever is logged in: {twin.LiveAether}");
        twin.Parse(Convert.FromHexString("0C61010C01879303810514010A000000"), offline.AddMilliseconds(5));
        twin.Parse(Convert.FromHexString(profile), offline.AddMilliseconds(10));
        if (twin.AetherEnergy != 661 || twin.LiveAether is not (641, 20) || landed.Any(x => x.StartsWith("Main=")))
            throw new Exception($"Twin aether went to the previous character: {string.Join(", ", landed)} now {twin.AetherEnergy}");

        PacketDecoder cubes = new();
        cubes.SetReplayIdentity(1, "Test", 1);
        List<Cube> events = [];
        cubes.CubeEvent += events.Add;
        // A truncated resource record must not stop the next record from decoding.
        cubes.ParseForSelfTest([0x0C, 0x61, 0x01, 0x0C, 0x01]);
        var spawn = new byte[21];
        int cube = 1200036;
        spawn[0] = 0x34;
        spawn[1] = 0x36;
        spawn[2] = 1;
        spawn[3] = 4;
        spawn[4] = 0;
        spawn[5] = (byte)cube;
        spawn[6] = (byte)(cube >> 8);
        spawn[7] = (byte)(cube >> 16);
        BitConverter.GetBytes(100f).CopyTo(spawn, 9);
        BitConverter.GetBytes(200f).CopyTo(spawn, 13);
        BitConverter.GetBytes(300f).CopyTo(spawn, 17);
        cubes.ParseForSelfTest(spawn);
        if (events.Count != 1 || events[0].Id != cube || events[0].State != "near")
            throw new Exception("Malformed contents frame suppressed a following cube spawn");
    }

    /// <summary>Own-stream framing and resync checks.</summary>
    internal static void FramingSelfTest()
    {
        // Encodes the frame length (message + 4) as a varint, low 7 bits first: a 3-byte message
        // gets prefix 0x07, and a total of 128 needs two bytes, 0x80 0x01.
        static byte[] Frame(byte[] message)
        {
            uint length = (uint)(message.Length + 4);
            var at = new List<byte>();
            do { var b = (byte)(length & 0x7F); length >>= 7; at.Add((byte)(b | (length > 0 ? 0x80 : 0))); } while (length > 0);
            at.AddRange(message);
            return at.ToArray();
        }

        // Varint boundaries: 127/128 and 16,383/16,384 serialize in one/two bytes;
        // frames split at the prefix, opcode, payload and tail must decode once whole.
        var sentinel = Frame([0x7D, 0x6E, 0x01]);
        // 127 and 16,383 are the largest totals for one- and two-byte prefixes; 128 and 16,384
        // need one byte more.
        foreach (var total in new[] { 127, 128, 16_383, 16_384 })
        {
            var valid = new byte[total - 4];
            valid[0] = 0x7C; valid[1] = 0x6E; valid[^1] = 0x5A;
            var message = Frame(valid);
            // Splits inside the prefix, at the opcode and before the last byte.
            foreach (int split in new[] { 1, 2, 3, message.Length - 1 })
            {
                PacketDecoder decoder = new();
                var seen = new List<(byte Type, byte[] Body)>();
                decoder.DecodedMessageObserved += (type, _, body, _, _) => seen.Add((type, body));
                // The first part alone must never yield a record.
                decoder.Feed("server", 13328, "client", 1, 100, message[..split], DateTime.UtcNow, true);
                if (seen.Count != 0) throw new Exception($"Incomplete frame decoded early: encoded={total}, split={split}");
                // A short sentinel frame follows, so both records must appear exactly once.
                decoder.Feed("server", 13328, "client", 1, (uint)(100 + split), message[split..].Concat(sentinel).ToArray(), DateTime.UtcNow, true);
                if (seen.Count != 2 || seen[0].Type != 0x7C || seen[0].Body.Length != valid.Length - 2 || seen[0].Body[^1] != 0x5A || seen[1].Type != 0x7D)
                    throw new Exception($"Varint framing boundary/split failed: encoded={total}, split={split}, records={seen.Count}");
            }
        }

        // A body over 64 KB is accepted only for the 55 8D family.
        foreach (var flag in new byte[] { 0x55, 0x7C })
        {
            // A 70,000-byte body, fed in two segments, must decode only for 55 8D.
            var valid = new byte[70_000];
            valid[0] = flag; valid[1] = flag == 0x55 ? (byte)0x8D : (byte)0x6E; valid[^1] = 0x5A;
            PacketDecoder decoder = new();
            int whole = 0;
            decoder.DecodedMessageObserved += (_, _, body, _, _) =>
            { if (body.Length == valid.Length - 2 && body[^1] == 0x5A) whole++; };
            var message = Frame(valid);
            decoder.Feed("server", 13328, "client", 1, 100, message[..30_000], DateTime.UtcNow, true);
            decoder.Feed("server", 13328, "client", 1, 30_100, message[30_000..], DateTime.UtcNow, true);
            if (whole != (flag == 0x55 ? 1 : 0)) throw new Exception($"64 KB framing exception wrong for {flag:X2}: {whole}");
        }

        // A compressed record decodes its child and keeps the following record.
        var valid124 = Frame([.. new byte[] { 0x7C, 0x6E }, .. Enumerable.Repeat((byte)0x5A, 123)]);
        // A frame is compressed with LZ4 and wrapped in an FF FF frame with its inflated size.
        var compressed = new byte[LZ4Codec.MaximumOutputSize(valid124.Length)];
        int lz4Length = LZ4Codec.Encode(valid124, compressed, LZ4Level.L00_FAST);
        var wrapped = Frame([.. new byte[] { 0xFF, 0xFF }, .. BitConverter.GetBytes(valid124.Length), .. compressed.Take(lz4Length)]);
        PacketDecoder lz4 = new();
        var opcodes = new List<byte>();
        lz4.DecodedMessageObserved += (type, _, _, _, _) => opcodes.Add(type);
        // The child and the following sentinel must both decode, in order.
        lz4.Feed("server", 13328, "client", 1, 0, [.. wrapped, .. sentinel], DateTime.UtcNow, true);
        if (!opcodes.SequenceEqual<byte>([0x7C, 0x7D])) throw new Exception("Compressed record stole following packet or truncated child");

        // Gap: one segment is lost; after the wait the stream resumes.
        var a = Frame([0x71, 0x6E, 0x01]);
        var ailProbe = Frame([0x72, 0x6E, 0x02]);
        var c = Frame([0x73, 0x6E, 0x03]);
        var e = Frame([0x74, 0x6E, 0x04]);
        // A fixed capture time makes the wait deterministic.
        var t0 = new DateTime(2026, 11, 12, 12, 0, 0, DateTimeKind.Utc);
        PacketDecoder gap = new();
        var got = new List<byte>();
        gap.DecodedMessageObserved += (type, _, _, _, _) => got.Add(type);
        uint aSeq = 100, bSeq = aSeq + (uint)a.Length, cSeq = bSeq + (uint)ailProbe.Length, dSeq = cSeq + (uint)c.Length;
        gap.Feed("server", 13328, "client", 1, aSeq, a, t0, true);
        gap.Feed("server", 13328, "client", 1, cSeq, c, t0.AddMilliseconds(10), true);
        if (!got.SequenceEqual<byte>([0x71])) throw new Exception("Gap: decoded past a hole too early");
        // Six seconds after the hole, beyond GapWait, the held segment and this one decode.
        gap.Feed("server", 13328, "client", 1, dSeq, e, t0.AddSeconds(6), true);
        if (!got.SequenceEqual<byte>([0x71, 0x73, 0x74])) throw new Exception($"Gap: stream stayed deaf after a lost segment: {Convert.ToHexString(got.ToArray())}");

        // Out-of-order within the wait.
        PacketDecoder reorder = new();
        // The missing segment arrives 30 ms late, within the wait, so all three decode in order.
        var order = new List<byte>();
        reorder.DecodedMessageObserved += (type, _, _, _, _) => order.Add(type);
        reorder.Feed("server", 13328, "client", 1, aSeq, a, t0, true);
        reorder.Feed("server", 13328, "client", 1, cSeq, c, t0.AddMilliseconds(5), true);
        reorder.Feed("server", 13328, "client", 1, bSeq, ailProbe, t0.AddMilliseconds(30), true);
        if (!order.SequenceEqual<byte>([0x71, 0x72, 0x73])) throw new Exception($"Gap: reordered segments lost: {Convert.ToHexString(order.ToArray())}");

        // Parse exception on one record never starves the records after it.
        PacketDecoder throwing = new();
        var after = new List<byte>(); var thrown = false;
        // The subscriber throws once on the second record; the third must still decode and one
        // failure be counted.
        throwing.DecodedMessageObserved += (type, _, _, _, _) => { if (type == 0x72 && !thrown) { thrown = true; throw new InvalidOperationException("subscriber"); } after.Add(type); };
        throwing.Feed("server", 13328, "client", 1, aSeq, [.. a, .. ailProbe, .. c], t0, true);
        if (!after.SequenceEqual<byte>([0x71, 0x73]) || throwing.ParseFailures != 1) throw new Exception("A throwing subscriber cost the rest of the segment");

        // A segment starting inside a record resumes at the next frame boundary.
        var d = Frame([0x75, 0x6E, 0x05]);
        // The segment after the hole begins two bytes into a frame, so decoding must resume at the
        // next frame, not inside it.
        PacketDecoder resume = new();
        var resumed = new List<byte>();
        resume.DecodedMessageObserved += (type, _, _, _, _) => resumed.Add(type);
        resume.Feed("server", 13328, "client", 1, aSeq, a, t0, true);
        resume.Feed("server", 13328, "client", 1, cSeq + (uint)2, [.. c[2..], .. e], t0.AddMilliseconds(10), true);
        resume.Feed("server", 13328, "client", 1, dSeq + (uint)e.Length, d, t0.AddSeconds(6), true);
        if (!resumed.SequenceEqual<byte>([0x71, 0x74, 0x75])) throw new Exception($"Gap: resumed inside a record: {Convert.ToHexString(resumed.ToArray())}");

        // A long record after the hole, split across two segments.
        var longFrame = Frame([0x76, 0x6E, .. new byte[2000]]);
        // The first part of a 2,000-byte frame sits behind the hole, and its rest arrives after
        // the wait; both parts must form one record.
        PacketDecoder longGap = new();
        var longSeen = new List<byte>();
        longGap.DecodedMessageObserved += (type, _, _, _, _) => longSeen.Add(type);
        longGap.Feed("server", 13328, "client", 1, aSeq, a, t0, true);
        longGap.Feed("server", 13328, "client", 1, cSeq, longFrame[..1400], t0.AddMilliseconds(10), true);
        longGap.Feed("server", 13328, "client", 1, cSeq + 1400, longFrame[1400..], t0.AddSeconds(6), true);
        if (!longSeen.SequenceEqual<byte>([0x71, 0x76])) throw new Exception($"Gap: a long record after a hole was lost: {Convert.ToHexString(longSeen.ToArray())}");

        // A lone frame start is not enough for a resync.
        if (Resync(longFrame[..1400]) != 0) throw new Exception("Resync left the start of a long record");

        // Resync stays linear on a 64 KB run of frame-like bytes.
        byte[] haystack = Enumerable.Range(0, 65_536).Select(k => (byte)(6 + k % 60)).ToArray();
        // A 64 KB buffer of frame-like bytes, timed together with a short chain that must resync
        // at offset 2.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Resync(haystack);
        byte[] realistic = [.. c[2..], .. e, .. d];
        if (Resync(realistic) != 2 || clock.ElapsedMilliseconds > 1000)
            throw new Exception($"Resync chain/linear check failed ({clock.ElapsedMilliseconds} ms)");
        Console.WriteLine("WPF framing PASSED: encoded 127/128/16383/16384, split prefixes/opcodes/payloads, compressed child + following record, lost segment skip, resync mid-record + long record, reorder, throwing subscriber");
    }

    internal void DecodeMessageForTest(ReadOnlySpan<byte> message, DateTime? when = null, bool incoming = true)
    {
        // Marking a replay makes the record decode without identity, skips key observation and
        // own-id votes, and never buffers.
        _drainingIdentity = true;
        try { Parse(message, when ?? DateTime.UtcNow, incoming); }
        finally { _drainingIdentity = false; }
    }

    /// <summary>Field boss times: zone id at +4, entry count at +8, then per entry a
    /// skipped byte, the boss id as a varint and, within the next 25 bytes, a Unix
    /// millisecond timestamp.</summary>
    internal static (int Zone, List<(int Id, DateTimeOffset Time)> Known)? FieldBosses(ReadOnlySpan<byte> b)
    {
        // Zone at offset 4 and entry count at offset 8; shorter records give null.
        if (b.Length < 21) return null;
        int zone = (int)U32(b, 4);
        int count = b[8], at = 9;
        var times = new List<(int Id, DateTimeOffset Time)>();
        for (int i = 0; i < count && at < b.Length; i++)
        {
            // The byte before each boss id is skipped.
            at++;
            if (!Var(b, ref at, out var id)) break;
            int found = -1;
            // The timestamp is searched within 25 bytes after the id; only values between the two
            // bounds below are taken as timestamps.
            for (int k = at; k + 8 <= b.Length && k <= at + 24; k++)
            {
                long ms = (long)U64(b, k);
                if (ms > 1_735_689_600_000L && ms < 2_082_758_400_000L)
                {
                    found = k;
                    break;
                }
            }
            // Reading stops at the first entry without a timestamp, keeping the entries before it.
            if (found < 0) break;
            times.Add(((int)id, DateTimeOffset.FromUnixTimeMilliseconds((long)U64(b, found))));
            // The next entry starts right after the timestamp.
            at = found + 8;
        }
        return times.Count > 0 ? (zone, times) : null;
    }

    /// <summary>Kinah and engraved kinah amounts: records of a four-byte item id and an
    /// eight-byte amount anywhere in the message.</summary>
    internal static (uint? Kinah, uint? Engraved) Currencies(ReadOnlySpan<byte> b)
    {
        uint? kinah = null, engraved = null;
        // Every offset is tried, so records may sit at any alignment.
        for (int p = 2; p + 12 <= b.Length; p++)
        {
            var id = (int)BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
            if (id is not (EngravedKinahItem or KinahItem)) continue;
            var amount = BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 4)..]);
            // Amounts above uint.MaxValue are skipped rather than truncated.
            if (amount > uint.MaxValue) continue;
            if (id == KinahItem) kinah = (uint)amount;
            else engraved = (uint)amount;
            // Together with the loop step this skips the 12-byte record; a later match overrides
            // an earlier one.
            p += 11;
        }
        return (kinah, engraved);
    }
    private void Opening(uint entity)
    {
        // Only a cube that is still near can become opening.
        if (_cubes.TryGetValue(entity, out var cube) && cube.State == "near")
        {
            _cubes[entity] = cube with { State = "opening" };
            CubeEvent?.Invoke(_cubes[entity]);
            CubeObserved?.Invoke(_cubes[entity]);
        }
    }

    /// <summary>Removes the cubes matched by the filter (all without one), reporting each as gone.</summary>
    private void ClearCubes(DateTime when, Func<Cube, bool>? only = null)
    {
        // Iterates over a copy, so entries can be removed inside the loop.
        foreach (var (entity, cube) in _cubes.ToArray())
        {
            if (only is null || only(cube))
            {
                Cube gone = cube with { State = "gone", When = when };
                _cubes.Remove(entity);
                _ownCubeRequests.Remove(entity);
                CubeEvent?.Invoke(gone);
                CubeObserved?.Invoke(gone);
            }
        }

        // A full clear also drops requests for cubes that were never tracked.
        if (only is null) _ownCubeRequests.Clear();
    }

    internal static void CubeCompletionSelfTest()
    {
        PacketDecoder decoder = new();
        List<Cube> events = [];
        decoder.CubeEvent += events.Add;
        int cube = CubeIds.First();
        // Kind byte 04 precedes the cube id.
        var spawn = new byte[21];
        spawn[0] = 0x34;
        spawn[1] = 0x36;
        spawn[2] = 0x01;
        spawn[3] = 4;
        spawn[5] = (byte)cube;
        spawn[6] = (byte)(cube >> 8);
        spawn[7] = (byte)(cube >> 16);
        // Entity 1 at offset 2, kind 4 and the first known cube id: a near cube.
        decoder.ParseForSelfTest(spawn);
        // An outgoing request for entity 1 makes the cube opening and ours.
        decoder.DecodeMessageForTest(new byte[] { 0x34, 0x38, 0, 0, 0, 1 }, incoming: false);
        if (events[^1].State != "opening") throw new Exception("Cube request must remain visible until completion");
        // Completion by entity 9 while OwnId is 0: it counts as ours only through the request.
        decoder.ParseForSelfTest([0x3A, 0x36, 0x01, 0x09]);
        if (events[^1].State != "opened" || !events[^1].OpenedByUs) throw new Exception("Own cube completion before identity was lost");

        int length = events.Count;
        decoder.ParseForSelfTest(spawn);
        // A repeated spawn and an out-of-range tail must not reopen a finished cube.
        decoder.ParseForSelfTest([0x35, 0x36, 0x01, 1, 1, 0]);
        if (events.Count != length) throw new Exception("Completed cube resurfaced from duplicate spawn/range update");
        decoder.ClearCubes(DateTime.UtcNow);
        decoder.ParseForSelfTest(spawn);
        if (events[^1].State != "near") throw new Exception("Zone reset must permit a new cube lifecycle");
        // With OwnId 9, a generic opened state followed by our completion must turn into
        // OpenedByUs.
        decoder.OwnId = 9;
        decoder.ParseForSelfTest([0x35, 0x36, 0x01, 4, 3, 0]);
        decoder.DecodeMessageForTest([0x3A, 0x36, 0x01, 0x09], incoming: true);
        if (!events[^1].OpenedByUs) throw new Exception("Own completion after generic opened state did not update history");
        decoder.ClearCubes(DateTime.UtcNow);
        decoder.ParseForSelfTest(spawn);
        length = events.Count;
        // Completion by entity 10 marks the cube opened, not ours.
        decoder.DecodeMessageForTest([0x3A, 0x36, 0x01, 0x0A], incoming: true);
        if (events.Count != length + 1 || events[^1].State != "opened" || events[^1].OpenedByUs)
            throw new Exception("Another player's completion must close the cube without marking it ours");

        // A relogged profile sets the own id even after other ids were sampled.
        PacketDecoder relog = new();
        // Six own-form HP records vote for entity 9 before any profile.
        for (int i = 0; i < 6; i++)
            relog.DecodeMessageForTest([0x00, 0x8D, 0x09, 1, 1, 3, 0, 0, 0]);
        // The profile names entity 20; later votes must not bring back the earlier id.
        relog.DecodeMessageForTest([0x33, 0x36, 0x14, 0, 0, 0, 0, 0, 0, 4, 0x4E, 0x6F, 0x76, 0x61, 0xFE, 0x08, 0, 0, 0, 0]);
        for (int i = 0; i < 5; i++)
            relog.DecodeMessageForTest([0x00, 0x8D, 0x14, 1, 1, 3, 0, 0, 0]);
        if (relog.OwnId != 20) throw new Exception($"Own id after relog went back to {relog.OwnId}");
    }

    private void ConfirmPickup(uint objectId, DateTime when)
    {
        // Emits a pickup only once the object is claimed, landed and from a confirmed own kill,
        // then forgets it.
        if (_objects.TryGetValue(objectId, out var o) && o.Claimed && o.Landed && _confirmedMobs.Contains(o.Mob))
        {
            Emit(LogEventKind.PickedUp, when, item: o.ItemId, count: o.Count);
            _objects.Remove(objectId);
        }
    }

    /// <summary>Replays a binary recording (AETHERPC v1: a 12-byte header, then per packet
    /// a double Unix timestamp, 4+4 address bytes, two uint16 ports, sequence, length
    /// and payload) through the live decoding path.</summary>
    public static PacketDecoder Replay(string path, PacketDecoder decoder = null!, bool skipIdentityForTest = false)
    {
        // A new decoder is created when none is passed.
        decoder ??= new PacketDecoder();
        decoder._skipIdentityForTest = skipIdentityForTest;
        using FileStream file = File.OpenRead(path);
        using BinaryReader reader = new(file);
        // The header is 12 bytes: the 8-byte signature, version 1, and a uint16 that is skipped.
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "AETHERPC" || reader.ReadUInt16() != 1)
            throw new InvalidDataException("Invalid AETHERPC recording");
        reader.ReadUInt16();
        // Each packet header is 28 bytes: 8 timestamp, 4 + 4 address, 2 + 2 port, 4 sequence and 4
        // length.
        while (file.Position + 28 <= file.Length)
        {
            var timestamp = reader.ReadDouble();
            // IPv4 bytes are joined as dotted decimal for the flow key.
            var source = string.Join('.', reader.ReadBytes(4));
            var destination = string.Join('.', reader.ReadBytes(4));
            var srcPort = reader.ReadUInt16();
            var dstPort = reader.ReadUInt16();
            var seq = reader.ReadUInt32();
            var length = reader.ReadUInt32();
            // Reading stops at a payload over 1 MB or one cut off by the end of the file.
            if (length > 1_048_576 || file.Position + length > file.Length) break;
            byte[] payload = reader.ReadBytes((int)length);
            // Timestamps are seconds since the Unix epoch in UTC; default arguments mean incoming
            // data and a heartbeat before a stream is chosen.
            decoder.Feed(source, srcPort, destination, dstPort, seq, payload, DateTime.UnixEpoch.AddSeconds(timestamp));
        }

        return decoder;
    }

    /// <summary>
    /// True while held records are replayed or a test decodes directly; it suppresses buffering,
    /// key observation and own-id votes.
    /// </summary>
    private bool _drainingIdentity;
    private bool _skipIdentityForTest;
    /// <summary>
    /// When set, every record is logged up to DumpLimit bytes instead of only the selected
    /// families.
    /// </summary>
    internal static bool DumpAll;
    internal static int DumpLimit = 96;

    /// <summary>
    /// Position and state of one cube; records are replaced with a new state, never mutated.
    /// </summary>
    public readonly record struct Cube(uint Entity, int Id, bool Dark, float X, float Y, float Z, string State, DateTime When, bool OpenedByUs = false, bool Large = false);

    /// <summary>
    /// Per-flow reassembly state: Next is the sequence expected next, Pending holds early segments
    /// sorted by sequence, Buffer holds bytes of an incomplete frame, and StuckSince marks when
    /// waiting on a hole began.
    /// </summary>
    private sealed class Flow
    {
        public uint? Next;
        public bool Heartbeat;
        public DateTime? StuckSince;
        public readonly SortedDictionary<uint, byte[]> Pending = new();
        public byte[] Buffer = [];
    }

    /// <summary>
    /// Takes a span so observers read the record without a copy; the span is valid only during the
    /// call.
    /// </summary>
    internal delegate void WorldMessageObserver(ReadOnlySpan<byte> message, string stream, DateTime when);
}
