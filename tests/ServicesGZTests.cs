/*
 * Covers the byte-level and stateful services. These parse captured server list and ranking
 * packets for upload, sum session DPS across fights, keep the player's own combat power, queue
 * player detail requests one at a time, build installer arguments, guard progress history, follow
 * the live map from captured records, read cached prices, and build the local page state, map drop
 * sources, map tiles and PRO grant epochs. A second class drives the licence client against a
 * local HTTP listener by swapping the client's private static send delegate. Fixtures are hex
 * captures read with Convert.FromHexString or rows built byte by byte. File tests use temp paths
 * that are cleaned up in finally.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class ServicesGZTests
{
    // ---------------------------------------------------------------- server population upload

    [Fact]
    public void ServerListCaptureReadsEveryServerRow()
    {
        // The captured sample yields 18 rows, and two of them are checked field by field.
        var rows = ServerOnline.Parse(Convert.FromHexString(ServerListSample.Hex));
        Assert.Equal(18, rows.Count);
        Assert.Equal(new ServerOnline.Row(1301, 4, 7500, 3089), rows.Single(r => r.Id == 1301));
        Assert.Equal(new ServerOnline.Row(2308, 2, 7000, 2983), rows.Single(r => r.Id == 2308));
    }

    // id, region byte, id again, two zero bytes, name length, name, tags, capacity, players, two spare bytes
    static byte[] ServerRow(int id, byte region, string name, int capacity, int players)
    {
        // Ids and capacity are written low byte first, and BitConverter writes players in the
        // machine's byte order. The name length must fit in one byte.
        var bytes = new List<byte> { (byte)id, (byte)(id >> 8), region, (byte)id, (byte)(id >> 8), 0, 0, (byte)name.Length };
        bytes.AddRange(Encoding.ASCII.GetBytes(name));
        bytes.AddRange([1, (byte)capacity, (byte)(capacity >> 8)]);
        bytes.AddRange(BitConverter.GetBytes(players));
        bytes.AddRange([0, 0]);
        return [.. bytes];
    }

    [Theory]
    [InlineData(1301, 1, "LIVE_Light_001", 7500, 11250, true)]   // up to 1.5 x capacity
    [InlineData(1301, 1, "LIVE_Light_001", 7500, 11251, false)]  // more players than that
    [InlineData(1301, 2, "LIVE_Light_001", 7500, 3000, false)]   // region byte of the other side
    [InlineData(2600, 2, "LIVE_Dark_001", 7500, 3000, false)]    // id outside the server range
    [InlineData(1301, 1, "LIVE_Light_001", 400, 300, false)]     // capacity below 500
    public void ServerRowsOutsideTheLimitsAreSkipped(int id, byte region, string name, int capacity, int players, bool kept)
    {
        // Each case builds a single row, so the count is 1 when the row is kept and 0 when it is
        // skipped. The player limit is inclusive: 7500 × 1.5 = 11250 passes and 11251 does not.
        Assert.Equal(kept ? 1 : 0, ServerOnline.Parse(ServerRow(id, region, name, capacity, players)).Count);
    }

    // ---------------------------------------------------------------- ranking upload

    static readonly byte[] RankingSample = Convert.FromHexString(
        "558D000001040201000000693803000000FE0806506C617965720B4E69676874426C61646573" +
        "02002D0000000000000004980A4E0000000000397B226B696C6C5F636F756E74223A373435352C2264" +
        "656174685F636F756E74223A3632362C226173736973745F636F756E74223A343535347D0000000000" +
        "000000050000000500000002000000703F03000000FE08084F70706F6E656E7405414C544634" +
        "02002D000000000000000414072B0000000000397B226B696C6C5F636F756E74223A323432322C2264" +
        "656174685F636F756E74223A3136332C226173736973745F636F756E74223A323131377D0000000000" +
        "0000000700000007000000FF0B107AA10100006A0D0000");

    [Fact]
    public void RankingListIsReadAndUploadedWithTheIdAsText()
    {
        // The sample holds two rows of a list with mode 1, class 4 and total 3434. The character
        // id must appear quoted, as a JSON string, in the upload body.
        Assert.True(PlayerRanking.TryRead(RankingSample, out var list));
        Assert.Equal((1, 4, 2, 3434), (list!.Mode, list.Class, list.Rows.Length, list.Total));
        Assert.Equal(("Player", "NightBlades", 45, 5114520L, 2302), (list.Rows[0].Name, list.Rows[0].Legion, list.Rows[0].Level, (long)list.Rows[0].Points, list.Rows[0].Server));
        Assert.Contains($"\"{list.Rows[0].CharacterId}\"", PlayerRanking.Body(list));
    }

    [Fact]
    public void CutOrEmptyRankingListIsRejected()
    {
        // Cutting the last 40 bytes, or sending only a short header, both make TryRead return
        // false.
        Assert.False(PlayerRanking.TryRead(RankingSample[..^40], out _));
        Assert.False(PlayerRanking.TryRead([0x55, 0x8D, 0, 0, 1, 4, 0], out _));
    }

    // ---------------------------------------------------------------- session DPS

    [Fact]
    public void SessionDpsCountsOverlappingFightsOnceAndSkipsBosses()
    {
        // Fights 1 (0 to 10 s) and 2 (5 to 15 s) overlap and count as 15 s, and fight 3 adds 10 s,
        // for 25 s in all. The boss fight is left out, giving 60000 / 25 = 2400.
        var session = new SessionDps();
        session.Observe([SessionDps.Fight(1, 0, 10, 10000), SessionDps.Fight(2, 5000, 10, 20000), SessionDps.Fight(3, 75000, 10, 30000), SessionDps.Fight(9, 0, 100, 900000, true)]);
        Assert.Equal(60000, session.OwnDamage);
        Assert.Equal(25, session.FightSeconds, 2);
        Assert.Equal(2400, session.Dps!.Value, 1);
    }

    [Fact]
    public void SessionDpsStartsANewPassAfterTenIdleMinutes()
    {
        var session = new SessionDps();
        // The earlier pass ends at 87 s (75 s + 12 s). Fight 4 starts at 747 s, 660 s or 11
        // minutes later, so the totals restart with its 5000 damage and 5 s.
        session.Observe([SessionDps.Fight(1, 0, 10, 10000), SessionDps.Fight(3, 75000, 12, 36000)]);
        session.Observe([SessionDps.Fight(4, 747000, 5, 5000)]);
        Assert.Equal(5000, session.OwnDamage);
        Assert.Equal(5, session.FightSeconds, 2);
    }

    // ---------------------------------------------------------------- own combat power

    [Fact]
    public void OwnCombatPowerIsLiveThenSavedAfterARestart()
    {
        var file = Path.Combine(Path.GetTempPath(), $"cp-test-{Guid.NewGuid():N}.json");
        try
        {
            // A second store on the same file reads the value back as Saved rather than Live.
            var store = new OwnCombatPowerStore(file);
            store.Observe(new DpsSelf(4510, "rwnd", "2302", 75567, 1791641254000));
            // The name match ignores case, and the text server "2302" matches the number 2302.
            Assert.Equal((75567L, CombatPowerStatus.Live), (store.For("RWND", 2302).Value, store.For("RWND", 2302).Status));
            var restarted = new OwnCombatPowerStore(file).For("rwnd", 2302);
            Assert.Equal((75567L, CombatPowerStatus.Saved), (restarted.Value, restarted.Status));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void OwnCombatPowerKeepsNoUnstampedValueAndNeverMixesCharacters()
    {
        var store = new OwnCombatPowerStore(null);
        // An observation without a timestamp is not kept, so the status stays Pending.
        store.Observe(new DpsSelf(4510, "rwnd", "2302", 75567, null));
        Assert.Equal(CombatPowerStatus.Pending, store.For("rwnd", 2302).Status);
        store.Observe(new DpsSelf(4510, "rwnd", "2302", 75600, 1791641300000));
        Assert.Equal(75600, store.For("rwnd", 0).Value);          // unknown server: same name
        Assert.Null(store.For("xrwnd", 0).Value);                 // the name is matched whole
        // The same name on a different known server gives Pending, not the other server's value. A
        // blank name gives Unknown.
        Assert.Equal(CombatPowerStatus.Pending, store.For("rwnd", 2301).Status);
        Assert.Equal(CombatPowerStatus.Unknown, store.For(" ", 2302).Status);
    }

    [Fact]
    public void OwnCombatPowerSurvivesABrokenFile()
    {
        var file = Path.Combine(Path.GetTempPath(), $"cp-test-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(file, "{broken");
            // A file that does not parse is treated as having no value, and nothing throws.
            Assert.Equal(CombatPowerStatus.Pending, new OwnCombatPowerStore(file).For("rwnd", 2302).Status);
        }
        finally { File.Delete(file); }
    }

    // ---------------------------------------------------------------- player detail requests

    [Fact]
    public async Task PlayerDetailRequestsRunOneAtATimeAndSupersedeUnsentOnes()
    {
        // RunContinuationsAsynchronously keeps SetResult from running the queue's continuations
        // inline on the test thread.
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        List<long> sent = [];
        // The sender records each id. Request 1 signals that it has started and then waits for
        // release, which keeps the queue busy.
        var queue = new PlayerDetailRequestQueue(async r =>
        {
            lock (sent) sent.Add(r.PlayerId);
            if (r.PlayerId == 1) { started.TrySetResult(); await release.Task; }
        });
        var first = queue.Enqueue(new(1, "current", 10, 10));
        // Waiting for started makes sure request 1 is in flight before the others are queued. The
        // five-second limits turn a hang into a failure.
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // While 1 is in flight, 3 replaces the unsent 2, whose task completes successfully without
        // being sent. An identical 3 gets back the same pending task.
        var superseded = queue.Enqueue(new(2, "current", 10, 10));
        var latest = queue.Enqueue(new(3, "current", 10, 10));
        Assert.Same(latest, queue.Enqueue(new(3, "current", 10, 10)));
        Assert.True(superseded.IsCompletedSuccessfully);
        release.SetResult();
        await Task.WhenAll(first, latest).WaitAsync(TimeSpan.FromSeconds(5));
        // Only 1 and 3 ever reached the sender.
        Assert.Equal([1L, 3L], sent);
    }

    [Fact]
    public async Task ClickingThePlayerInFlightDropsTheUnsentSwitch()
    {
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        List<long> sent = [];
        var queue = new PlayerDetailRequestQueue(async r =>
        {
            lock (sent) sent.Add(r.PlayerId);
            if (r.PlayerId == 1) { started.TrySetResult(); await release.Task; }
        });
        var first = queue.Enqueue(new(1, "current", 10, 10));
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        _ = queue.Enqueue(new(2, "current", 10, 10));
        // Asking again for the player already in flight returns that request's task and discards
        // the unsent request for 2.
        Assert.Same(first, queue.Enqueue(new(1, "current", 10, 10)));
        release.SetResult();
        await first.WaitAsync(TimeSpan.FromSeconds(5));
        // The short delay gives the queue a chance to send 2, if it were still pending.
        await Task.Delay(50);
        Assert.Equal([1L], sent);
    }

    [Fact]
    public async Task AFailedPlayerDetailSendFaultsOnlyItsOwnRequest()
    {
        // The sender's exception surfaces on request 1's task only, and request 2 still runs
        // afterwards.
        var queue = new PlayerDetailRequestQueue(r => r.PlayerId == 1 ? Task.FromException(new IOException("gone")) : Task.CompletedTask);
        await Assert.ThrowsAsync<IOException>(() => queue.Enqueue(new(1, "current", 0, 0)));
        await queue.Enqueue(new(2, "current", 0, 0)).WaitAsync(TimeSpan.FromSeconds(5));
    }

    // ---------------------------------------------------------------- update install

    [Theory]
    [InlineData("en", "/LANG=en")]
    [InlineData("de", "/LANG=ru")]
    public void InstallerArgumentsQuoteTheFolderWithoutItsTrailingSeparator(string language, string lang)
    {
        // The folder ends with a separator, which the arguments must strip before quoting.
        var folder = Path.Combine(Path.GetTempPath(), "Tracker") + Path.DirectorySeparatorChar;
        var args = UpdateInstall.Arguments(folder, "update log.txt", 123, language);
        Assert.StartsWith("/VERYSILENT ", args);
        Assert.Contains($"/DIR=\"{folder.TrimEnd(Path.DirectorySeparatorChar)}\" ", args);
        Assert.Contains("/LOG=\"update log.txt\" /WAITFORPID=123 ", args);
        // en maps to /LANG=en, while de is expected to give /LANG=ru.
        Assert.EndsWith(lang, args);
    }

    // ---------------------------------------------------------------- progress history

    [Fact]
    public void AnUnreadableProgressFileIsNotOverwritten()
    {
        // The file holds cut-off JSON, and Snapshot must leave it exactly as it was.
        var path = Path.Combine(Directory.CreateTempSubdirectory("progress-").FullName, "progress.json");
        File.WriteAllText(path, "[{\"Character\":");
        new ProgressHistory(path).Snapshot("Rowan", 1510, 100, 20, 2, 50, 3);
        Assert.Equal("[{\"Character\":", File.ReadAllText(path));
    }

    // ---------------------------------------------------------------- live map (captured 21 36, 41 36, 1A 37)

    const string Enter = "21360100000056040000FA0D9A0000000000D9C0D8C73B0EB3C70065214770C29C430000000000000000000000000000";
    const string NpcPlain = "41368DD0010520001F9F240000023E04BDC7A6E0E7C700B401470C4DA943C9F00132326400000064000000000000000000000000000000000000000000000000000000010000000000000000000000000000000000000006000201000100000070C0309F00";
    const string Stop = "1A378DD001000035FBBCC72CE4E7C700B40147D2F0";

    [Fact]
    public void LiveMapFollowsTheEnteredMapAndMovesItsNpcs()
    {
        // A fixed UTC time gives each record a known timestamp.
        var t0 = new DateTime(2026, 10, 5, 19, 49, 46, DateTimeKind.Utc);
        var map = new MapLive();
        int entered = 0;
        map.MapEntered += (id, _, _) => entered = id;
        // Records are fed in capture order: the enter record, the NPC record, and then the stop
        // record two seconds later.
        map.Observe(Convert.FromHexString(Enter), "b", t0);
        map.Observe(Convert.FromHexString(NpcPlain), "b", t0);
        map.Observe(Convert.FromHexString(Stop), "b", t0.AddSeconds(2));
        Assert.Equal((1110, 1110), (map.MapId, entered));
        var npc = Assert.Single(map.Npcs());
        // The NPC is reported with entity 26637 and NPC id 2400031, and its At is the stop
        // record's time. X is checked to within half a unit.
        Assert.Equal((26637u, 2400031, t0.AddSeconds(2)), (npc.Entity, npc.NpcId, npc.At));
        Assert.Equal(-96758.4f, npc.X, 0.5f);

        map.Observe(Convert.FromHexString(Enter), "b", t0.AddSeconds(3));
        Assert.Single(map.Npcs());                       // the same map again keeps its NPCs
        var other = Convert.FromHexString(Enter);
        // Changing byte 6 of the enter record gives map 1111, and entering that other map clears
        // the tracked NPCs.
        other[6] = 87;
        map.Observe(other, "b", t0.AddSeconds(4));
        Assert.Equal(1111, map.MapId);
        Assert.Empty(map.Npcs());                        // another map starts empty
    }

    [Fact]
    public void LiveMapRejectsCutAndNaNMapRecords()
    {
        var map = new MapLive();
        // A record one byte short is ignored.
        map.Observe(Convert.FromHexString(Enter)[..^1], "b", DateTime.UtcNow);
        var nan = Convert.FromHexString(Enter);
        // Four bytes set to 255 form the NaN value named in the test, which must also be rejected,
        // so MapId stays at its initial 0.
        nan[18] = nan[19] = nan[20] = nan[21] = 255;
        map.Observe(nan, "b", DateTime.UtcNow);
        Assert.Equal(0, map.MapId);
    }

    // ---------------------------------------------------------------- listed prices

    [Fact]
    public void ListedPricesComeFromTheCacheNextToTheApp()
    {
        // Prices reads prices.gz from the application's base folder, so the test writes the file
        // there and deletes it afterwards.
        var path = Path.Combine(AppContext.BaseDirectory, "prices.gz");
        try
        {
            // The header line comes first. Each later line is an id and a price separated by a
            // tab.
            WriteGz(path, "aion-prices 1\n100\t2500\nbad line\n200\tx\n100\t2600\n");
            var prices = new Prices();
            Assert.Equal(2600, prices.Listed(100));   // a repeated id keeps its last price
            Assert.Equal(0, prices.Listed(200));      // malformed lines are skipped
            Assert.Equal(0, prices.Listed(999));

            WriteGz(path, "100\t2500\n");
            Assert.Equal(0, new Prices().Listed(100)); // without the header the file is ignored
        }
        finally { File.Delete(path); }
    }

    static void WriteGz(string path, string text)
    {
        // The using declarations dispose in reverse order, so the gzip stream is finished before
        // the file closes.
        using var file = File.Create(path);
        using var gz = new GZipStream(file, CompressionLevel.Fastest);
        gz.Write(Encoding.UTF8.GetBytes(text));
    }

    // ---------------------------------------------------------------- OBS page state

    // Job: what the local OBS page reads at /state (its listener names MainWindow, a WPF type, so the state is read directly).
    [Fact]
    public void ObsStateGivesFarmCardsOnlyWithProTheMeterToEveryoneAndNullOnceTheFightEnds()
    {
        var obs = new ObsOverlay();
        // A fresh overlay has opacity 85, scale 100, no cards and a null meter, in exactly this
        // JSON text.
        Assert.Equal("{\"style\":{\"opacity\":85,\"scale\":100},\"cards\":[],\"meter\":null}", obs.Current(true));
        // Show sets the cards together with opacity 70 and scale 120.
        obs.Show([("Kills", "12")], 70, 120);
        obs.ShowMeter(new ObsOverlay.MeterView("Boss <b>", "01:05", "37.5%", [new ObsOverlay.MeterRow("Me", "1.2K/s", "80K", "60.0%", 0.6, "#4ADE80", true)]));
        using var free = System.Text.Json.JsonDocument.Parse(obs.Current(false));
        using var pro = System.Text.Json.JsonDocument.Parse(obs.Current(true));
        // Cards reach only the PRO form of the state, while style and meter go to both forms.
        Assert.Equal((0, 1), (free.RootElement.GetProperty("cards").GetArrayLength(), pro.RootElement.GetProperty("cards").GetArrayLength()));
        Assert.Equal((70, 120), (free.RootElement.GetProperty("style").GetProperty("opacity").GetInt32(), free.RootElement.GetProperty("style").GetProperty("scale").GetInt32()));
        Assert.Equal(("Boss <b>", "1.2K/s"), (free.RootElement.GetProperty("meter").GetProperty("title").GetString(),
            free.RootElement.GetProperty("meter").GetProperty("rows")[0].GetProperty("dps").GetString()));
        // Passing null clears the meter back to JSON null.
        obs.ShowMeter(null!);
        Assert.EndsWith("\"meter\":null}", obs.Current(false));
    }

    // ---------------------------------------------------------------- map drop sources

    static readonly MapWorld World = new("w", "W", [1], "Мир", "World", "other", 100, 200, 5, 3, 1000, 1024, 3, "w");

    // Job: the map lights up where an item can be had: spawns of monsters that drop it and "res-" layers that list it.
    [Fact]
    public void AnItemsSourcesAreTheSpawnsOfItsDroppersAndTheResourceLayersListingIt()
    {
        // Monster 10 drops 500 and 501, and monster 11 drops 500. Only Kobold (10) and Bee (12)
        // have spawns in the content.
        var filters = new MapFilters();
        filters.Drops[10] = [new MapFilters.Drop(500, 2.5, true), new MapFilters.Drop(501, 1, false)];
        filters.Drops[11] = [new MapFilters.Drop(500, 5, false)];
        var content = new MapContent
        {
            World = World,
            Npcs = new Dictionary<int, MapNpc> { [10] = new(10, "Kobold", 5, [new(1, 1), new(2, 2)]), [12] = new(12, "Bee", 5, [new(3, 3)]) },
            Layers = [new("res-ore", "g", "Ore", "i", [new(5, 5)], [500, 7]), new("pins", "g", "Pins", "i", [new(6, 6)], [500])],
        };
        // The keys follow the drop tables first (500, 501) and then the items found only in layers
        // (7). The pins layer lists 500 but is ignored, because only res- layers count.
        var sources = filters.Sources(content);
        Assert.Equal([500, 501, 7], sources.Keys);
        // Monster 11 drops 500 but has no spawn on this map, so only 10 is listed.
        Assert.Equal([10], sources[500].NpcIds);
        Assert.Equal(["res-ore"], sources[500].Layers.Select(l => l.Id));
        // Item 500's spots are Kobold's two spawns plus the res-ore point, 3 in all.
        Assert.Equal(3, sources[500].Spots.Length);
        Assert.Equal(((double X, double Y))(5, 5), (sources[7].Spots.Single().Point.X, sources[7].Spots.Single().Point.Y));
        Assert.Empty(sources[7].Npcs);
        // A second call with the same content returns the same cached dictionary.
        Assert.Same(sources, filters.Sources(content));
    }

    // Job: the map's tile grid and world frame.
    [Fact]
    public void TilesHalveAtEachLevelBelowTheDeepestAndRoundUp()
    {
        // Level 3 is the deepest, at 10 × 6 tiles. Each level up halves the count and rounds up
        // (10, 5, 3, 2 and 6, 3, 2, 1), while PixelsAt halves exactly, from 1.024 down to 0.128.
        Assert.Equal((10, 6), (World.TilesAcross(3), World.TilesDown(3)));
        Assert.Equal((2, 1), (World.TilesAcross(0), World.TilesDown(0)));
        Assert.Equal((1.024, 0.128), (World.PixelsAt(3), World.PixelsAt(0)));
        // The far edge at (5100, 3200) counts as inside and 5100.1 does not. A margin of 1 admits
        // (99, 199), one unit before the near corner at (100, 200).
        Assert.True(World.Contains(5100, 3200));
        Assert.False(World.Contains(5100.1, 3200));
        Assert.True(World.Contains(99, 199, margin: 1));
    }

    // ---------------------------------------------------------------- PRO grant generations

    // Queued paid work carries the grant's epoch: only a refresh of the same live key keeps it.
    [Fact]
    public void ARefreshOfTheSameLiveKeyKeepsItsGenerationAndAnythingElseStartsANewOne()
    {
        var now = TimeSpan.Zero;
        // The session reads the time from the supplied function, so the test moves the clock by
        // setting now.
        var session = new ProAccessSession(() => now);
        // With until at 101000 and the server's now at 100000, the grant lasts 1 s, measured on
        // the server's clock.
        session.Apply("key", new License.Answer(true, 101_000, null, null, ServerNow: 100_000));
        var first = session.Epoch;
        Assert.Equal(TimeSpan.FromSeconds(1), session.Remaining);
        // The same key in another case, still valid, keeps the epoch.
        session.Apply("KEY", new License.Answer(true, null, null, null));
        Assert.Equal(first, session.Epoch);
        session.Apply("other", new License.Answer(true, null, null, null));
        var second = session.Epoch;
        Assert.NotEqual(first, second);
        // At OfflineGrace the earlier grant has run out, so even the same key starts a new epoch.
        now = License.OfflineGrace;
        session.Apply("other", new License.Answer(true, null, null, null));
        Assert.NotEqual(second, session.Epoch);
        var third = session.Epoch;
        // A refusal clears the grant and the key and also moves the epoch on.
        session.Apply("other", new License.Answer(false, null, null, "revoked"));
        Assert.Equal((false, "", TimeSpan.Zero), (session.Allowed, session.Key, session.Remaining));
        Assert.NotEqual(third, session.Epoch);
    }

    // ---------------------------------------------------------------- pet level posts

    // Job: the Discord "pet" post goes out for each pet a batch raised a level (0-4 locked, 5 level 1, 30 level 2, 105 max), not for souls within a level.
    [Fact]
    public void APetGetsALevelPostOnlyWhenItsSoulsCrossALevel()
    {
        PetDefinition Pet(int id) => new(id, id, "", "", "", "", "", "", 5, []);
        var before = new Dictionary<int, int> { [1] = 4, [2] = 5, [3] = 29, [4] = 104 };
        var after = new Dictionary<int, int> { [1] = 5, [2] = 29, [3] = 105, [4] = 104 };
        Assert.Equal([1, 3], PetValue.NewlyLeveled([Pet(1), Pet(2), Pet(3), Pet(4)], id => before[id], id => after[id]));
    }
}

// The licence client against a local listener, reached through the client's own transport seam.
public sealed class LicenceClientTests : IDisposable
{
    /// <summary>
    /// Send is a private static delegate on License. Each test swaps it for one that routes to
    /// local ports and puts the saved value back in Dispose, and xUnit builds a fresh instance,
    /// with its own listener, for every test.
    /// </summary>
    static readonly FieldInfo SendField = typeof(License).GetField("Send", BindingFlags.NonPublic | BindingFlags.Static)!;
    readonly object? _original = SendField.GetValue(null);
    readonly HttpListener _listener = new();
    readonly HttpClient _http = new();
    readonly string _local, _closed;
    readonly List<string> _hosts = [], _bodies = [];
    Func<int, (int Status, string Body)> _answer = _ => (200, "");

    public LicenceClientTests()
    {
        // Nothing is started on _closed, so a request sent there fails to connect.
        _local = $"http://127.0.0.1:{FreePort()}/";
        _closed = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(_local);
        _listener.Start();
        _ = Serve();
        // The primary host goes to a closed local port, the mirror to the listener.
        Func<string, string, Task<HttpResponseMessage>> send = (url, body) =>
        {
            var uri = new Uri(url);
            _hosts.Add(uri.Host);
            // Only the first request of a test goes to the closed port, and only when _primaryDown
            // is set. Every later request reaches the listener on the original path.
            return _http.PostAsync((_hosts.Count == 1 && _primaryDown ? _closed : _local) + uri.AbsolutePath.TrimStart('/'), new StringContent(body));
        };
        SendField.SetValue(null, send);
    }

    bool _primaryDown;

    static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { c = await _listener.GetContextAsync(); } catch { return; }
            _bodies.Add(await new StreamReader(c.Request.InputStream).ReadToEndAsync());
            // _answer receives the 1-based count of requests so far, so a test can answer the
            // first host differently from the second.
            var (status, body) = _answer(_bodies.Count);
            c.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await c.Response.OutputStream.WriteAsync(bytes);
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        // Restoring the original delegate keeps the swap from reaching other tests.
        SendField.SetValue(null, _original);
        _listener.Close();
    }

    // Job: a saved key is checked, and the answer becomes (or ends) the PRO grant, as ApplyLicence joins them.
    [Fact]
    public async Task AValidAnswerFromTheMirrorGrantsAtMostTheOfflineGraceAndARefusalEndsIt()
    {
        _primaryDown = true;
        _answer = _ => (200, "{\"valid\":true,\"until\":99999999999999,\"plan\":\"month\"}");
        // The key is trimmed and upper-cased before it is sent. With the primary down, the mirror
        // answers.
        var answer = await License.Check(" abcd-1 ");
        Assert.Equal((true, "month"), (answer!.Valid, answer.Plan));
        Assert.Equal(["license.example", "license-mirror.example"], _hosts);
        Assert.Contains("\"key\":\"ABCD-1\"", _bodies.Single());

        var now = TimeSpan.Zero;
        var session = new ProAccessSession(() => now);
        session.Apply("ABCD-1", answer);
        // A far-future until is capped, so Remaining equals OfflineGrace.
        Assert.Equal(License.OfflineGrace, session.Remaining);
        now = License.OfflineGrace;
        // Once the clock reaches OfflineGrace, the grant has lapsed.
        Assert.False(session.Allowed);

        session.Apply("ABCD-1", answer);
        _answer = _ => (200, "{\"valid\":false,\"reason\":\"revoked\"}");
        // A fresh refusal from the server ends the renewed grant.
        session.Apply("ABCD-1", (await License.Check("ABCD-1"))!);
        Assert.False(session.Allowed);
    }

    [Fact]
    public async Task AGrantEndsAtTheServersUntilMeasuredOnTheServersClock()
    {
        // The listener's Date header is the server's clock: an "until" in its past grants nothing.
        _answer = _ => (200, $"{{\"valid\":true,\"until\":{DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds()}}}");
        var session = new ProAccessSession(() => TimeSpan.Zero);
        session.Apply("K", (await License.Check("K"))!);
        Assert.False(session.Allowed);
    }

    [Theory]
    [InlineData(200, "<html>blocked</html>")]
    [InlineData(200, "{\"plan\":\"x\"}")]
    [InlineData(200, "{\"valid\":\"true\"}")]
    [InlineData(200, "{\"valid\":true,\"until\":1.5}")]
    [InlineData(503, "{\"valid\":true}")]
    public async Task AMalformedOrFailedAnswerFromEveryHostGrantsNothing(int status, string body)
    {
        _answer = _ => (status, body);
        // Each failure case is tried on both hosts, two bodies in all, before Check gives up with
        // null.
        Assert.Null(await License.Check("K"));
        Assert.Equal(2, _bodies.Count);
    }

    [Fact]
    public async Task BusyStopsAtTheFirstHost()
    {
        _answer = _ => (429, "");
        var answer = await License.Check("K");
        // A 429 status becomes an invalid answer with reason busy, and the mirror is never asked.
        Assert.Equal((false, "busy", 1), (answer!.Valid, answer.Reason, _bodies.Count));
    }

    [Fact]
    public async Task RestoreTellsNoLicenceApartFromAnOutageAndWantsAKeyWithAValidAnswer()
    {
        _answer = _ => (200, "{\"valid\":false,\"reason\":\"unknown\"}");
        // An unknown-licence refusal is a clear no: null, with RestoreUnavailable false.
        Assert.Null(await License.Restore());
        Assert.False(License.RestoreUnavailable);

        _answer = _ => (200, "{\"valid\":true,\"until\":99999999999999}");
        // A valid answer without a key gives null and sets RestoreUnavailable.
        Assert.Null(await License.Restore());
        Assert.True(License.RestoreUnavailable);

        // Clearing the bodies resets the request count, so n == 1 below means the first host of
        // this call.
        _bodies.Clear();
        _answer = n => n == 1 ? (500, "") : (200, "{\"valid\":true,\"key\":\"R-1\"}");
        // The first host's 500 falls through to the mirror, whose key is returned.
        Assert.Equal("R-1", (await License.Restore())?.Key);
    }

    [Fact]
    public async Task TrialGivesTheKeyOrTheServersReasonAndNullWhenNoHostAnswers()
    {
        _answer = _ => (200, "{\"key\":\"\",\"reason\":\"trial-ip\"}");
        var refused = await License.Trial();
        // An empty key comes back as null along with the server's reason. When every host fails,
        // both are null.
        Assert.Equal((null, "trial-ip"), (refused.Key, refused.Reason));
        _answer = _ => (500, "");
        var unanswered = await License.Trial();
        Assert.Equal((null, null), (unanswered.Key, unanswered.Reason));
    }
}
