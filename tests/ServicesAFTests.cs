/*
 * Exercises the DPS meter's rules against shared fight fixtures: what it shows after a boss, how
 * it freezes a training dummy, when achievements become toasts and how long a toast lives. It then
 * covers the file-backed and text-parsing services: drop tables, webhook links, install stats,
 * kill ranking uploads and their outbox, settings loading and saved best kills. The fixtures are
 * immutable records, so each test derives variants with "with" rather than changing them. Tests
 * that touch files use unique temp paths and remove them in finally blocks. The one test that
 * changes a static switch restores it the same way.
 */
using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class ServicesAFTests
{
    /// <summary>
    /// Self is the only player marked as self. The variants below differ in party flag (true,
    /// false, null) and damage, so each filter's choice can be told apart.
    /// </summary>
    static readonly DpsPlayer Self = new(1, "Self", 4, "Ranger", true, false, 18000, 100, 0.5, 18, 0, 1000, InParty: true);
    static readonly DpsPlayer Ally = Self with { Id = 2, Name = "Ally", IsSelf = false, Damage = 9000, Dps = 50 };
    static readonly DpsPlayer Guest = Self with { Id = 3, Name = "Guest", IsSelf = false, InParty = false, Damage = 999000 };
    static readonly DpsPlayer Nearby = Self with { Id = 4, Name = "Nearby", IsSelf = false, InParty = null, Damage = 5000 };
    /// <summary>
    /// TotalDamage 1,031,000 is the sum of the four players: 18000 + 9000 + 999000 + 5000.
    /// </summary>
    static readonly DpsState Mob = new("mob-1", true, 1000, 180, new DpsTarget("Slime", 2400001, false, 80), 1_031_000,
        [Self, Ally, Guest, Nearby], 7);
    /// <summary>
    /// LiveBoss and KilledBoss reuse the mob fight under another id and target. KilledBoss is
    /// closed at 181000 ms with its target at 0 % HP.
    /// </summary>
    static readonly DpsState LiveBoss = Mob with { FightId = "boss-1", TargetId = 9, Target = Mob.Target! with { Name = "Boss", IsBoss = true } };
    static readonly DpsState KilledBoss = LiveBoss with { Active = false, StoppedAt = 181000, Target = LiveBoss.Target! with { HpPct = 0 } };
    /// <summary>
    /// Both last hits (201000 and 202000 ms) come after KilledBoss stopped at 181000 ms. Even so,
    /// the expected pick is target 7, although 8 was hit later.
    /// </summary>
    static readonly DpsTargetRow[] Rows =
    [
        new(7, Mob.Target!, false, false, 5, 1000, 1000, null, 201000),
        new(8, Mob.Target!, false, false, 5, 999000, 0, null, 202000),
    ];

    // Job: the overlay's ordinary mode shows the player's own and party damage after a boss.
    [Fact]
    public void OrdinaryModeKeepsOwnAndPartyDamageAndLeavesBossesAlone()
    {
        // Guest (InParty false) and Nearby (InParty null) are dropped. TotalDamage is recomputed
        // from the two kept players, 18000 + 9000 = 27000, while each player's Dps and the start
        // time stay as they were.
        var shown = CleanupDpsMode.OrdinaryParticipants(Mob);
        Assert.Equal([1L, 2L], shown.Players.Select(p => p.Id));
        Assert.Equal(27000, shown.TotalDamage);
        Assert.Equal((18000L, 100d), (shown.Players[0].Damage, shown.Players[0].Dps));
        Assert.Equal(Mob.StartedAt, shown.StartedAt);
        // A boss fight comes back as the very same instance, untouched.
        Assert.Same(LiveBoss, CleanupDpsMode.OrdinaryParticipants(LiveBoss));
    }

    [Fact]
    public void NextOrdinaryTargetOnlyAfterTheBossCompletedAndOnlyWithOwnDamage()
    {
        // Only a completed boss hands over to an ordinary target. The live boss yields null even
        // with qualifying rows.
        Assert.Equal(7, CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows));
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(LiveBoss, Rows));
        // A hit at 180999 ms lies before the boss stopped at 181000 ms.
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows.Take(1).Select(r => r with { LastHitAt = 180999 })));
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows.Select(r => r with { OwnDamage = 0 })));
        // An abandoned boss (closed without a death) also lets ordinary mode move on.
        Assert.True(CleanupDpsMode.Completed(LiveBoss with { Active = false, StoppedAt = 181000 }));
        // StoppedAt alone is not enough, because Completed also needs Active to be false.
        Assert.False(CleanupDpsMode.Completed(LiveBoss with { StoppedAt = 181000 }));
    }

    // Job: a training dummy fight is frozen at the user's time cap.
    [Fact]
    public void DummyFreezesAtTheCapAndStaysFrozenWhileTheFightGrows()
    {
        // A cap of 0 minutes returns the input unchanged, so nothing is frozen.
        var dummy = new CleanupDummySnapshot();
        Assert.Same(Mob, dummy.Apply(Mob, true, 0));
        // With a 3-minute cap the limit is 180 s. 179.999 s is still under it and comes back as
        // the same instance.
        var under = Mob with { DurationSec = 179.999 };
        Assert.Same(under, dummy.Apply(under, true, 3));
        Assert.False(dummy.IsFrozen);

        // At exactly 180 s the fight freezes: duration 180, total damage kept, and DPS 18000 / 180
        // = 100.
        var frozen = dummy.Apply(Mob, true, 3)!;
        Assert.True(dummy.IsFrozen);
        Assert.Equal((180d, Mob.TotalDamage, 100d), (frozen.DurationSec, frozen.TotalDamage, frozen.Players[0].Dps));
        var grown = Mob with { DurationSec = 240, Players = [Self with { Damage = 24000 }] };
        // Once frozen, later growth of the same fight (240 s, 24000 damage) is ignored and the
        // stored snapshot instance is returned.
        Assert.Same(frozen, dummy.Apply(grown, true, 3));
        Assert.Same(frozen, dummy.FrozenState);
    }

    [Fact]
    public void DummyCapChangeOffRealBossAndNewFightRestoreOrRefreeze()
    {
        var dummy = new CleanupDummySnapshot();
        var grown = Mob with { DurationSec = 240, Players = [Self with { Damage = 24000 }] };
        // This first call freezes the 240 s fight at the 3-minute cap.
        dummy.Apply(grown, true, 3);
        // 240 s is under a 5-minute cap: live data again.
        Assert.Same(grown, dummy.Apply(grown, true, 5));
        Assert.False(dummy.IsFrozen);
        // A smaller cap freezes at its own length: 24000 / 60 s.
        var oneMinute = dummy.Apply(grown, true, 1)!;
        Assert.Equal((60d, 400d), (oneMinute.DurationSec, oneMinute.Players[0].Dps));
        // A cap of 0, and a false second argument, both pass the input through unchanged.
        Assert.Same(grown, dummy.Apply(grown, true, 0));
        Assert.Same(LiveBoss, dummy.Apply(LiveBoss, false, 1));
        dummy.Apply(Mob, true, 3);
        // A null state yields null and clears the frozen snapshot.
        Assert.Null(dummy.Apply(null, true, 3));
        Assert.False(dummy.IsFrozen);
        dummy.Apply(Mob, true, 3);
        var restarted = Mob with { FightId = "another-dummy", Players = [Self with { Damage = 36000 }] };
        // A different FightId discards the old snapshot, so the result carries the new fight's
        // 36000 damage.
        Assert.Equal(36000, dummy.Apply(restarted, true, 3)!.Players[0].Damage);
        dummy.Reset();
        Assert.False(dummy.IsFrozen);
    }

    // Job: which achievement changes become a toast.
    [Fact]
    public void AchievementNoticesFollowTheChosenMode()
    {
        // In pinned mode the fifth flag notifies but the sixth alone does not. In claimable mode
        // the sixth flag notifies.
        Assert.True(AchievementNotificationPolicy.ShouldNotify("pinned", 1, 2, 50, true, false));
        Assert.False(AchievementNotificationPolicy.ShouldNotify("pinned", 1, 2, 50, false, true));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("claimable", 1, 2, 50, false, true));
        // "important": crossing a tenth of the target (14 -> 15 of 50) or coming within 5 of it.
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 14, 15, 50, false, false));
        // 15 to 16 stays in the same tenth-band (steps of 5 for a target of 50) and is still 34
        // short, so no toast is shown.
        Assert.False(AchievementNotificationPolicy.ShouldNotify("important", 15, 16, 50, false, false));
        // 44 to 45 brings the count to within 5 of the target of 50.
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 44, 45, 50, false, false));
        // No change in progress gives no toast under important, while all notifies even for 3 to
        // 3.
        Assert.False(AchievementNotificationPolicy.ShouldNotify("important", 20, 20, 50, false, false));
        // A zero target with any progress still notifies.
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 0, 1, 0, false, false));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("all", 3, 3, 50, false, false));
    }

    // Job: a toast's lifetime, paused while it is hovered or hidden.
    [Fact]
    public void NotificationLifetimeRunsOnlyWhileVisibleAndNotHovered()
    {
        // The lifetime is one second. Only the two visible, unhovered half-seconds count, so
        // expiry comes when they sum to exactly 1. The hovered and the hidden five seconds add
        // nothing.
        var life = new NotificationLifetime(1);
        Assert.False(life.Advance(0.5, true, false));
        Assert.False(life.Advance(5, true, true));
        Assert.False(life.Advance(5, false, false));
        Assert.True(life.Advance(0.5, true, false));
    }
}

public class ServicesAFServiceTests
{
    // Job: the drop tables a monster's card and the item search read.
    [Fact]
    public void DropsComeMostLikelyFirstAndSearchesGoByTableNames()
    {
        // Monster 10 links to creature c1 and has two drops. Monster 11 has an empty creature key,
        // and only item 500 has names and a quality.
        var f = new MapFilters();
        f.Creatures["c1"] = ("Kobold", "Kobold");
        f.Monsters[10] = new MapFilters.Monster(1, "c1", "i");
        f.Monsters[11] = new MapFilters.Monster(1, "", "i");
        f.Drops[10] = [new MapFilters.Drop(500, 2.5, true), new MapFilters.Drop(501, 10, false)];
        f.Drops[11] = [new MapFilters.Drop(500, 5, false)];
        f.Items[500] = ("검", "Sword", "weapon", "epic");
        var catalog = new DropCatalog(f);

        var drops = catalog.For(10);
        // Drops are sorted by chance, highest first, so 501 at 10 comes before 500 at 2.5. 501 has
        // no item entry, so its name falls back to the id as text and its quality to empty.
        Assert.Equal([(501, "501", "", false), (500, "검", "epic", true)], drops.Select(d => (d.ItemId, d.Name, d.Quality, d.IsSpecific)));
        Assert.Empty(catalog.For(99));
        // WhoDrops lists the monsters for that item by chance, highest first. Monster 11's empty
        // creature key gives it an empty name.
        Assert.Equal([(11, "", 5.0), (10, "Kobold", 2.5)], catalog.WhoDrops(500, 10));
        // The query is trimmed and matched without regard to case, so " kob " finds Kobold. A
        // blank query finds nothing.
        Assert.Equal([10], catalog.FindNpcs(" kob ", 5).Select(n => n.Id));
        // Item search also matches the item's first name field.
        Assert.Equal([500], catalog.FindItems("검", 5).Select(i => i.Id));
        Assert.Empty(catalog.FindNpcs(" ", 5));
    }

    // Job: only a Discord webhook link is posted to.
    [Theory]
    [InlineData("https://discord.com/api/webhooks/1/token", true)]
    [InlineData("https://DiscordApp.com/API/Webhooks/1/token", true)]
    [InlineData("http://discord.com/api/webhooks/1/token", false)]
    [InlineData("https://discord.com.evil.example/api/webhooks/1/token", false)]
    [InlineData("https://discord.com/api/channels/1", false)]
    [InlineData("discord.com/api/webhooks/1/token", false)]
    public void OnlyAnHttpsDiscordWebhookLinkIsValid(string url, bool valid)
    {
        // The settings property and the client's static check are expected to agree on every link.
        // Only https is accepted, the host must be exactly discord.com or discordapp.com in any
        // case, and the path must be the api/webhooks path.
        Assert.Equal(valid, new DiscordSettings { WebhookUrl = url }.ValidUrl);
        Assert.Equal(valid, DiscordWebhookClient.ValidUrl(url));
    }

    // Job: the anonymous install hello carries the id, version, first flag, language and referral tag, nothing else.
    [Fact]
    public void TheInstallHelloCarriesOnlyItsFiveFields()
    {
        // The property order i, v, f, l, src is asserted exactly, so any extra field would fail.
        using var doc = System.Text.Json.JsonDocument.Parse(AppStats.Body(new string('a', 32), true, "rank-2"));
        Assert.Equal(["i", "v", "f", "l", "src"], doc.RootElement.EnumerateObject().Select(p => p.Name));
        Assert.Equal((new string('a', 32), true, "rank-2"),
            (doc.RootElement.GetProperty("i").GetString(), doc.RootElement.GetProperty("f").GetBoolean(), doc.RootElement.GetProperty("src").GetString()));
    }

    // Job: a boss kill's ranking upload: the body as it leaves and the server's placement.
    static readonly DpsRecords.Player[] Roster = [new("Kestrin", 2301, "Elementalist", 250000, 600, true), new("Olva", 2101, "Sorcerer", null, 400, false)];

    [Fact]
    public void AKillBodyLeavesWithTheNameHiddenOnceTheSwitchIsOffAndItsPlacementIsRead()
    {
        // The roster's first player, flagged true, is the one read back as Self below.
        var body = DpsRecords.Body(2300282, 1793800000000, 61.26, 1000, Roster, "k");
        // ShowName is static and shared across tests, so its value is saved here and restored in
        // finally.
        var keep = DpsRecords.ShowName;
        try
        {
            // With the switch on, Outgoing returns the very same string instance.
            Assert.Same(body, DpsRecords.Outgoing(body));
            DpsRecords.ShowName = false;
            var node = System.Text.Json.Nodes.JsonNode.Parse(DpsRecords.Outgoing(body))!;
            // Turning the switch off rewrites the body. show becomes false and sec is rounded to
            // one decimal (61.26 becomes 61.3), while the player names remain in the list.
            Assert.Equal((false, 61.3, "Kestrin"), ((bool)node["show"]!, (double)node["sec"]!, (string)node["players"]![0]!["n"]!));
            // The second roster entry's null fourth value leaves no cp value in its JSON.
            Assert.Null(node["players"]![1]!["cp"]);
        }
        finally { DpsRecords.ShowName = keep; }

        var kill = DpsRecords.Parse("{\"place\":3,\"of\":41,\"best\":15000,\"record\":true,\"allPlace\":9,\"allOf\":120}", 2300282, "Boss", 40, 1000, Roster)!;
        // Dps(Self) divides the player's damage by the seconds passed to Parse: 600 / 40 = 15.
        Assert.Equal((3, 41, 15000L, true, 9, 120, 15L), (kill.Place, kill.Of, kill.Best, kill.Record, kill.AllPlace, kill.AllOf, kill.Dps(kill.Self)));
    }

    /// <summary>
    /// The reply gives null when place is missing, 0 or too large for an int, or when the text is
    /// not JSON or is empty.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":1}")]
    [InlineData("{\"place\":0}")]
    [InlineData("{\"place\":99999999999}")]
    [InlineData("<html>")]
    [InlineData("")]
    public void AnUnplacedOrUnreadableReplyPlacesNothing(string reply) =>
        Assert.Null(DpsRecords.Parse(reply, 1, "", 10, 1, Roster));

    [Fact]
    public void TheOutboxKeepsTheNewestFiftyInOrderAndDropsOnlyTheSentLine()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dps-outbox-test-{Guid.NewGuid():N}.jsonl");
        try
        {
            DpsRecords.Queue(path, Enumerable.Range(0, 55).Select(i => $"{{\"i\":{i}}}"));
            DpsRecords.Queue(path, ["{\"i\":\"dup\"}", "{\"i\":\"dup\"}"]);
            var queued = DpsRecords.Peek(path);
            Assert.Equal((50, "{\"i\":7}"), (queued.Length, queued[0]));
            // Drop removes only one of the two identical lines, and one copy remains at the end.
            DpsRecords.Drop(path, "{\"i\":\"dup\"}");
            Assert.Equal(["{\"i\":54}", "{\"i\":\"dup\"}"], DpsRecords.Peek(path)[^2..]);
            foreach (var line in DpsRecords.Peek(path)) DpsRecords.Drop(path, line);
            // Removing the last line deletes the file itself.
            Assert.False(File.Exists(path));
        }
        finally { File.Delete(path); }
    }

    // Job: the settings file is read with its one-time migrations, the licence key backup, and a broken copy set aside.
    [Fact]
    public void SettingsLoadMigratesLegacyValuesAndTakesTheKeyFromItsBackup()
    {
        var dir = Directory.CreateTempSubdirectory("config-test-").FullName;
        try
        {
            string config = Path.Combine(dir, "drop_tracker.json"), key = Path.Combine(dir, "licence.key");
            File.WriteAllText(config, "{\"Theme\":\"light\",\"Overlay\":{\"Shown\":{\"pets\":false},\"HidePetsAfterSeconds\":90,\"AutoResetSeconds\":75}}");
            File.WriteAllText(key, " KEY-1\n");
            // The legacy Shown pets entry becomes ShowPetsInOverlay false and is removed.
            // HidePetsAfterSeconds 90 reads back as 60, FightSummarySeconds as 60, and
            // AutoResetSeconds 75 as 0. The key file's surrounding whitespace is trimmed.
            var cfg = AppearanceConfig.LoadFixture(config, key);
            Assert.Equal(("light", "KEY-1", false, 60, 60, 0), (cfg.Theme, cfg.LicenseKey, cfg.Overlay.ShowPetsInOverlay,
                cfg.Overlay.HidePetsAfterSeconds, cfg.Overlay.FightSummarySeconds, cfg.Overlay.AutoResetSeconds));
            Assert.False(cfg.Overlay.Shown.ContainsKey("pets"));
            // The migrated settings are written back to the same file.
            Assert.StartsWith("{\"Theme\"", File.ReadAllText(config));

            File.WriteAllText(config, "{broken");
            // A config that does not parse yields the defaults: a dark theme, and an empty key
            // because there is no key file. Its text is kept beside it under a .broken suffix.
            var fresh = AppearanceConfig.LoadFixture(config, Path.Combine(dir, "none.key"));
            Assert.Equal(("dark", ""), (fresh.Theme, fresh.LicenseKey));
            Assert.Equal("{broken", File.ReadAllText(config + ".broken"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // Job: best kill times read back from bests.json.
    [Fact]
    public void ASavedKillUnderTenSecondsIsNoKill()
    {
        // A saved time of 9.9 s is not a kill while exactly 10 s is. The stored OwnDps survives
        // either way.
        var bests = FightRecords.Trusted(new() { ["Fast"] = new(9.9, 90_000, []), ["Fair"] = new(10, 500, []) });
        Assert.Equal((false, 90_000d), (FightRecords.HasKill(bests["Fast"]), bests["Fast"].OwnDps));
        Assert.True(FightRecords.HasKill(bests["Fair"]));
    }
}
