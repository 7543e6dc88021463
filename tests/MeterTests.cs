using System.Net;
using AionDropTracker.Services.Meter;
using AionDropTracker.Services.Packets;
using Xunit;
using System.Text.Json;
using AionDropTracker.Services;
using K4os.Compression.LZ4;

namespace AionDropTracker.Tests;

/// <summary>
/// Capture filter, decoder and own meter. The decoder and meter tests feed traffic built by hand
/// (varint-framed messages, see the packets map §B) through PacketDecoder.Feed as PacketCapture
/// feeds a server-to-client segment, and read the meter through DpsService.StartLocal.
/// </summary>
public class MeterTests
{
    static readonly IPAddress Lo = IPAddress.Loopback;
    static GameConnectionMonitor.GameConnection Socket(ushort remotePort) => new(1, "game", 50000, Lo, remotePort, true);

    [Fact]
    public void CaptureFilterTakesTheGameAndUpstreamPortsOnlyOnceAGameServerSocketIsKnown()
    {
        Assert.Empty(GameConnectionMonitor.FilterPorts([], [Socket(7000)]));
        Assert.Empty(GameConnectionMonitor.FilterPorts([Socket(443), Socket(80)], [Socket(7000)]));
        Assert.Equal([7000, 8888, 13328], GameConnectionMonitor.FilterPorts([Socket(8888), Socket(443)], [Socket(7000), Socket(80)]));
    }

    [Fact]
    public void AFightClosesAfterItsSilenceGapWhichIsLongerForABossOrRightAfterADeath()
    {
        var t0 = new DateTime(2026, 11, 19, 20, 0, 0, DateTimeKind.Utc);
        var meter = new LocalMeter(isBoss: id => id == 2);
        CombatHit On(uint target, double sec) => new(t0.AddSeconds(sec), target, 7, 11020000, 0, 100, false, false, false, false);
        meter.Add(On(1, 0));
        meter.Add(On(2, 0));
        meter.Add(On(3, 0));
        meter.Died(3, t0.AddSeconds(1));
        meter.CloseIdle(t0.AddSeconds(14));
        Assert.Equal([3u], meter.Closed.Select(f => f.Target));
        meter.CloseIdle(t0.AddSeconds(60));
        Assert.Equal([3u, 1u], meter.Closed.Select(f => f.Target));
        meter.CloseIdle(t0.AddSeconds(90));
        Assert.Equal([3u, 1u, 2u], meter.Closed.Select(f => f.Target));
    }

    // Own profile: id 7585 (varint A1 3B), name "Nova", server 2302, job 16.
    const string Profile = "3336A13B5E81C12837044E6F7661FE0810000000";
    // Spawn of entity 30442 (EA ED 01) as NPC 509375 (BF C5 07, a listed boss) at 570,000 / 570,000 HP.
    const string BossSpawn = "4136eaed010d2200bfc5070000029b1ee245a72321c500507345832a894315c30190e52290e52264000000";
    // Direct hit by 7585 on 30442: skill 14800007, 3,938 damage.
    const string Hit = "0438eaed010600a13b87d4e1000b02040002c8043758010000009e55e21e0100";
    // Death of 30442, cause 3 (a kill).
    const string Death = "4236eaed010003";
    static readonly DateTime T0 = new(2026, 11, 19, 20, 0, 0, DateTimeKind.Utc);

    static byte[] Frame(byte[] message)
    {
        var frame = new List<byte>();
        for (uint n = (uint)message.Length + 4; ; n >>= 7)
        {
            frame.Add((byte)(n < 0x80 ? n : (n & 0x7F) | 0x80));
            if (n < 0x80) break;
        }
        return [.. frame, .. message];
    }

    static byte[] Frames(params string[] messages) => [.. messages.SelectMany(m => Frame(Convert.FromHexString(m)))];

    // Ten bytes: 00 36 and the sender's clock, the heartbeat that marks the game stream.
    static string Heartbeat(DateTime at) => "0036" + Convert.ToHexString(BitConverter.GetBytes(new DateTimeOffset(at).ToUnixTimeMilliseconds()));

    sealed class Wire(PacketDecoder decoder)
    {
        uint _seq = 1000;
        // Server to client, with PacketCapture's flags for that direction.
        internal void Send(byte[] payload, DateTime at, uint? seq = null)
        {
            decoder.Feed("10.0.0.1", 13328, "192.168.0.2", 50000, seq ?? _seq, payload, at, true, "incoming", true);
            if (seq is null) _seq += (uint)payload.Length;
        }
        internal uint Next => _seq;
        internal void Skip(int bytes) => _seq += (uint)bytes;
    }

    static (PacketDecoder Decoder, Wire Wire, List<LogEvent> Events) Game()
    {
        var decoder = new PacketDecoder();
        var events = new List<LogEvent>();
        decoder.Event += events.Add;
        var wire = new Wire(decoder);
        wire.Send(Frames(Heartbeat(T0), Profile), T0);
        return (decoder, wire, events);
    }

    static JsonElement Body(LocalDps meter, string path) => JsonDocument.Parse(meter.Body(path)).RootElement;

    [Fact]
    public void AKillWithItsDropReachesTheDecodersEvent()
    {
        var (decoder, wire, events) = Game();
        // Drop table of mob 30442: object 77 is item 182400001 × 3.
        var drop = "1e5601" + "ea760000" + new string('0', 56) + "4d000000" + "0134df0a" + "03000000";
        wire.Send(Frames(BossSpawn, Hit, drop, Death), T0.AddSeconds(1));

        Assert.Equal(7585u, decoder.OwnId);
        Assert.Contains(events, e => e.Kind == LogEventKind.Kill && e.ItemId == 509375);
        Assert.Contains(events, e => e.Kind == LogEventKind.Dropped && e.ItemId == 182400001 && e.Count == 3);
    }

    [Fact]
    public async Task BossHitsGiveTotalsAndDpsAndTheKillClosesAFightIntoHistory()
    {
        var (decoder, wire, _) = Game();
        var meter = new LocalDps(decoder, new ClientNames()) { PacketClock = true };
        var service = DpsService.StartLocal(meter);
        wire.Send(Frames(BossSpawn, Hit), T0.AddSeconds(1));
        wire.Send(Frames(Hit), T0.AddSeconds(11));

        var state = await service.State(30442);
        Assert.Equal(7876, state.TotalDamage);
        var self = Assert.Single(state.Players, p => p.IsSelf);
        Assert.Equal((7876, 787.6), (self.Damage, Math.Round(self.Dps, 1)));

        wire.Send(Frames(Death), T0.AddSeconds(12));
        wire.Send(Frames(Heartbeat(T0.AddMinutes(5))), T0.AddMinutes(5));
        var fight = Assert.Single(await service.AllFights());
        Assert.Equal((7876L, true), (fight.TotalDamage, fight.IsBoss));
    }

    [Fact]
    public void SpawnAndHpRecordsReachTheMeterThroughTheDecodersEvents()
    {
        var (decoder, wire, _) = Game();
        var hp = new List<(uint, long, long)>();
        var spawned = new List<(uint, uint)>();
        decoder.EntityHp += (id, cur, max) => hp.Add((id, cur, max));
        decoder.FullHpSpawn += (id, npc) => spawned.Add((id, npc));
        // HP record of 30442: flags 2, one 9-byte entry, kind 0, 400,000 HP.
        wire.Send(Frames(BossSpawn, "008deaed010201" + "00" + "801a060000000000"), T0.AddSeconds(1));

        Assert.Equal([(30442u, 509375u)], spawned);
        Assert.Equal([(30442u, 400_000L, 570_000L)], hp);
        Assert.True(decoder.MaxRead(30442));
        Assert.False(decoder.MaxRead(30443));
    }

    [Fact]
    public async Task AHitOnARosterPlayerReachesPvp()
    {
        var (decoder, wire, _) = Game();
        var meter = new LocalDps(decoder, new ClientNames()) { PacketClock = true };
        var service = DpsService.StartLocal(meter);
        // Player 9 "Foe", then a hit by us on 9.
        wire.Send(Frames("4536090000000703466F6501", Hit.Replace("0438eaed01", "043809")), T0.AddSeconds(1));

        var pvp = await service.StateScope("pvp");
        Assert.Equal(3938, pvp.TotalDamage);
        Assert.Contains(pvp.Players, p => p.Name == "Foe");
        Assert.Equal("Foe", Body(meter, "v1/pvp/sessions").GetProperty("sessions")[0].GetProperty("opponents")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task AnAssistSkillsBuffOnUsReachesTheCombatAssist()
    {
        var (decoder, wire, _) = Game();
        var service = DpsService.StartLocal(new LocalDps(decoder, new ClientNames()));
        // Buff 11020000 (uid 1, 60 s) on us (7585), cast by us; the assist's skills list it, as a skill table would.
        AssistData.Overlay.Add(11020000);
        try
        {
            wire.Send(Frames("2b38a13b0001" + "e026a800" + "60ea0000" + new string('0', 24) + "a13b"), DateTime.UtcNow);
            var snap = await new CombatAssist(new AssistSettings()).Poll(service);
            Assert.Equal(11020000, Assert.Single(snap!.Buffs).Key);
        }
        finally { AssistData.Overlay.Remove(11020000); }
    }

    [Fact]
    public void APlayersDeathKeepsTheHitsThatKilledIt()
    {
        var (decoder, wire, _) = Game();
        var meter = new LocalDps(decoder, new ClientNames()) { PacketClock = true };
        // Player 9 "Foe" hits us (7585) for 3,938, then our death: skill 2, killer 9 "Foe".
        var taken = Hit.Replace("0438eaed010600a13b", "0438a13b060009");
        wire.Send(Frames("4536090000000703466F6501", taken, "048DA13B020000000900000346" + "6F65"), T0.AddSeconds(1));

        var death = Body(meter, "v1/deaths/latest?player=7585").GetProperty("deaths")[0];
        Assert.Equal(("Nova", "Foe", 3938), (death.GetProperty("playerName").GetString(), death.GetProperty("killer").GetString(),
            death.GetProperty("taken").GetInt64()));
        Assert.Equal(0, Body(meter, "v1/deaths/latest?player=9").GetProperty("deaths").GetArrayLength());
    }

    [Fact]
    public void AFrameSplitAcrossSegmentsAndAnLz4FrameDecodeOnce()
    {
        var (decoder, wire, events) = Game();
        var inner = Frames(BossSpawn, Hit, Death);
        var packed = new byte[LZ4Codec.MaximumOutputSize(inner.Length)];
        var length = LZ4Codec.Encode(inner, packed, LZ4Level.L00_FAST);
        var lz4 = Frame([0xFF, 0xFF, .. BitConverter.GetBytes(inner.Length), .. packed[..length]]);
        wire.Send(lz4[..7], T0.AddSeconds(1));
        wire.Send(lz4[7..], T0.AddSeconds(1));
        Assert.Single(events, e => e.Kind == LogEventKind.Kill);
    }

    [Fact]
    public void AfterASequenceHoleDecodingResumesAtTheNextFrame()
    {
        var (decoder, wire, events) = Game();
        var lost = Frames(BossSpawn);
        wire.Skip(lost.Length);
        // Held until 5 s of packet time have passed, then resynced on verified frames.
        wire.Send(Frames(Hit, Hit, Death), T0.AddSeconds(1));
        Assert.DoesNotContain(events, e => e.Kind == LogEventKind.Kill);
        wire.Send(Frames(Heartbeat(T0.AddSeconds(7)), Heartbeat(T0.AddSeconds(7))), T0.AddSeconds(7), wire.Next + 200);
        Assert.Single(events, e => e.Kind == LogEventKind.Kill);
    }

    [Fact]
    public void AnOversizeOrMalformedFrameIsSkippedWithoutLosingTheNext()
    {
        var (decoder, wire, events) = Game();
        var sizes = new List<int>();
        decoder.PacketObserved += (_, _, length, _, _) => sizes.Add(length);
        // A 70,000-byte message outside the 55 8D family, then two bytes that frame nothing.
        byte[] oversize = [0xF4, 0xA2, 0x04, 0x99, 0x99, .. new byte[69_998]];
        wire.Send([.. oversize, 0x05, 0x02, .. Frames(BossSpawn, Hit, Death)], T0.AddSeconds(1));
        Assert.Single(events, e => e.Kind == LogEventKind.Kill && e.ItemId == 509375);
        Assert.DoesNotContain(sizes, n => n > 65_535);
    }
    // Job: the capture narrows its filter to the game's ports and decodes each segment once.
    [Fact]
    public void TheFilterNarrowsAfterTenSecondsThenGrowsAtOnceAndNeverShrinks()
    {
        var applied = new SortedSet<int>();
        DateTime? since = null;
        Assert.Null(PacketCapture.NextFilter(applied, [13328], ref since, T0));
        Assert.Null(PacketCapture.NextFilter(applied, [13328], ref since, T0.AddSeconds(9.9)));
        Assert.Equal("tcp port 13328", PacketCapture.NextFilter(applied, [13328], ref since, T0.AddSeconds(10)));
        Assert.Null(PacketCapture.NextFilter(applied, [], ref since, T0.AddSeconds(11)));
        Assert.Equal("tcp port 7000 or tcp port 13328", PacketCapture.NextFilter(applied, [7000], ref since, T0.AddSeconds(12)));
        Assert.Null(PacketCapture.NextFilter(applied, [13328], ref since, T0.AddSeconds(13)));
    }

    [Fact]
    public void ASegmentSeenAgainWithinTenSecondsOrEchoedOnAnotherLoopbackSocketIsACopy()
    {
        var segments = new Dictionary<(ushort, ushort, uint, int, int), DateTime>();
        byte[] bytes = [0x04, 0x38, 1, 2, 3];
        Assert.False(PacketCapture.DuplicateSegment(segments, 13328, 50000, 7, bytes, T0));
        Assert.True(PacketCapture.DuplicateSegment(segments, 13328, 50000, 7, bytes, T0.AddSeconds(10)));
        Assert.False(PacketCapture.DuplicateSegment(segments, 50000, 13328, 7, bytes, T0.AddSeconds(10)));
        Assert.False(PacketCapture.DuplicateSegment(segments, 13328, 50000, 7, [0x04, 0x38, 9], T0.AddSeconds(10)));
        Assert.False(PacketCapture.DuplicateSegment(segments, 13328, 50000, 7, bytes, T0.AddSeconds(20.1)));

        var echoes = new Dictionary<(int, int), (DateTime, string)>();
        Assert.False(PacketCapture.LoopbackEcho(echoes, Lo, Lo, "a", bytes, T0));
        Assert.True(PacketCapture.LoopbackEcho(echoes, Lo, Lo, "b", bytes, T0.AddMilliseconds(100)));
        Assert.False(PacketCapture.LoopbackEcho(echoes, Lo, Lo, "a", bytes, T0.AddMilliseconds(60)));
        Assert.False(PacketCapture.LoopbackEcho(echoes, Lo, Lo, "b", bytes, T0.AddMilliseconds(400)));
        Assert.False(PacketCapture.LoopbackEcho(echoes, IPAddress.Parse("10.0.0.2"), Lo, "c", bytes, T0.AddMilliseconds(401)));
    }
}
