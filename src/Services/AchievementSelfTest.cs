/*
 * Runs a chain of self-checks over the achievement pipeline and the settings migrations around it,
 * and throws an Exception at the first mismatch. Along the way it writes PASSED lines to the
 * console. Checks run in order: notice muting, settings upgrades, catalog lookup, the embedded
 * bulk snapshot, single progress packets and decoder events, the on-disk store, a replayed dungeon
 * capture, then gating, notification modes, goal text and icons. The catalog built partway through
 * is shared by every later check. Stores write to temp JSON files named with a fresh GUID, so
 * parallel or repeated runs never share state.
 */
namespace AionDropTracker.Services;

internal static class AchievementSelfTest
{
    /// <summary>
    /// Returns normally only when every check passes. Any failure surfaces as the thrown
    /// Exception's message, which names the check that broke.
    /// </summary>
    internal static void Run()
    {
        // Muting id 5 must drop only the unfinished id-5 notice and keep the finished id-5 notice
        // and the id-6 notice, so exactly two survive.
        var muted = OverlayWindow.MuteFilter(new List<AchievementNotice> { Notice("muted", 5, false),
            Notice("done", 5, true), Notice("other", 6, false) }, new HashSet<uint> { 5 });
        if (muted.Count != 2 || muted.Any(n => n.Title == "muted"))
            throw new Exception("Dismissed achievement toast mute failed");
        // Simulates a settings file saved before the defaults marker existed, so the migration
        // treats every switch as an old default.
        var alerts = System.Text.Json.JsonSerializer.Deserialize<AlertSettings>(
            "{\"Shugo\":false,\"Rift\":false,\"WorldBoss\":true,\"Artifact\":true,\"Leads\":[10,5],\"AtStart\":true,\"FieldBoss\":true,\"AetherAlerts\":true}");
        // MigrateDefaults must report true on the first call and false on the second, which makes
        // it idempotent. The list pattern `is not [5]` requires Leads to be exactly one element
        // equal to 5, not just to contain 5.
        if (!alerts.MigrateDefaults() || !alerts.Shugo || !alerts.Rift
            || alerts.WorldBoss || alerts.Artifact || alerts.FieldBoss || alerts.AtStart || alerts.AetherAlerts
            || alerts.Leads is not [5] || alerts.MigrateDefaults())
            throw new Exception("Saved alerts were not moved to the 24.10 defaults exactly once");
        // Upgrading: sounds reset to the polished defaults, alert configuration untouched.
        var upgraded = System.Text.Json.JsonSerializer.Deserialize<AlertSettings>(
            "{\"DefaultsVersion\":1,\"Shugo\":true,\"Raid\":true,\"GroupSounds\":{\"shugo\":\"chime\"},\"GroupVolumes\":{\"rift\":55}}")!;
        // VolumeFor("rift") equal to the global Volume means the saved per-group 55 override was
        // dropped. Raid staying true shows that only sound settings are reset.
        if (!upgraded.MigrateDefaults() || upgraded.SoundFor("shugo") != "shugo-festival"
            || upgraded.SoundFor("rift") != "rift-portal" || upgraded.VolumeFor("rift") != upgraded.Volume
            || !upgraded.Raid)
            throw new Exception("Event sounds were not reset to the published defaults (alert switches must stay)");

        // Upgrade 0.3.1 -> 0.3.2: overlay font sizes 16/16/14 applied once, users keep what they set.
        var legacy = new OverlaySettings { ApprovedLayoutVersion = 3, ReworkVersion = 2, CleanupVersion = 2, NicknameFontVersion = 2 };
        // 15 stands for the old nickname default, which the migration is expected to raise to 16.
        legacy.Meter.NameFontSize = 15;
        // Only the side effects are checked here; the bool result is asserted in the next
        // scenario.
        legacy.MigrateApprovedLayout();
        if (legacy.Meter.NameFontSize != 16 || legacy.Meter.FontSize != 16 || legacy.IdleInfoFontSize != 14)
            throw new Exception("0.3.2 font sizes 16/16/14 were not applied once");
        if (new OverlaySettings().Meter.NameFontSize != 16)
            throw new Exception("Fresh overlay nickname font default is not 16");
        // Leaving NicknameFontVersion at its default marks this as a profile that never ran the
        // nickname step. The migration must then return true and rewrite 15 to 16.
        legacy = new OverlaySettings { ApprovedLayoutVersion = 3, ReworkVersion = 2, CleanupVersion = 2 };
        legacy.Meter.NameFontSize = 15;
        if (!legacy.MigrateApprovedLayout() || legacy.Meter.NameFontSize != 16)
            throw new Exception("Old nickname default was not migrated");
        // NicknameFontVersion 4 marks the nickname step as already done, so a user's 12 must
        // survive MigrateApprovedLayout.
        var manuallyConfigured = new OverlaySettings { ApprovedLayoutVersion = 3, ReworkVersion = 2, CleanupVersion = 2, NicknameFontVersion = 4 };
        manuallyConfigured.Meter.NameFontSize = 12;
        manuallyConfigured.MigrateApprovedLayout();
        if (manuallyConfigured.Meter.NameFontSize != 12)
            throw new Exception("Custom nickname font was overwritten by migration");
        OverlaySettingsWindow.AchievementSettingsSelfTest();

        var catalog = new AchievementCatalog();
        // Step indices are zero-based: index 3 yields the fourth step, whose title ends in Ⅳ and
        // whose target Count is 100. Later checks reuse that 100 as the claim threshold for id
        // 420101100.
        var step = AchievementCatalog.Current(catalog.Find(420101100) ?? throw new Exception("Catalog id missing"), 3);
        if (step?.Count != 100 || step.Title.Ru != "На крыльях ветра Ⅳ")
            throw new Exception("Catalog step IV lookup failed");

        // Full 8.3 opcode-0x8356 snapshot: 2337 achievements, no false completions.
        {
            // Loaded from the assembly's embedded resources by full manifest name; a missing
            // resource yields null and throws here.
            using var fixtureStream = typeof(AchievementCatalog).Assembly.GetManifestResourceStream(
                "AionDropTracker.testdata.achievement-bulk-8356.hex") ?? throw new Exception("Bulk fixture missing");
            using var reader = new StreamReader(fixtureStream);
            // Trim strips the trailing newline, because Convert.FromHexString throws on any
            // non-hex character.
            var rawSnapshot = Convert.FromHexString(reader.ReadToEnd().Trim());
            // The fixture holds the payload only. Prefixing the two opcode bytes gives TrySnapshot
            // the same buffer shape the decoder sees on the wire.
            var wireSnapshot = new byte[rawSnapshot.Length + 2];
            wireSnapshot[0] = 0x83;
            wireSnapshot[1] = 0x56;
            rawSnapshot.CopyTo(wireSnapshot, 2);
            // Besides the 2337 records, exactly 130 bytes must be left over as Tail; the
            // truncation check below relies on that length.
            if (!AchievementCatalog.TrySnapshot(wireSnapshot, DateTime.UtcNow, 1, out var bulk)
                || bulk.Records.Length != 2337 || bulk.Tail.Length != 130)
                throw new Exception("83 56 snapshot parse/count/tail failed");
            // Keeps only records whose id is in the catalog, is classed as an achievement and
            // belongs to the Dark race. These are the rows the store later reports as tracked.
            var darkRows = bulk.Records.Where(r => catalog.Find(r.Id) is { } d
                && AchievementCatalog.IsAchievement(d) && d.Race == "Dark").ToArray();
            // Sums finished steps per row. StepIndex counts steps already passed, plus one more if
            // the active step's counter has reached its target, capped at the definition's step
            // count.
            var darkCompleted = darkRows.Sum(r =>
            {
                var definition = catalog.Find(r.Id);
                var active = AchievementCatalog.Current(definition, r.StepIndex);
                // Example: StepIndex 5 with an active target of 300 and Count 300 gives 6. With
                // Count 287 it gives 5. A 5-step definition caps 6 back to 5, and a null active
                // step adds nothing.
                var terminalStep = Math.Min(definition.Steps.Length, r.StepIndex + (active is not null && r.Count >= active.Count ? 1 : 0));
                return terminalStep;
            });
            // 329 and 490 are the same totals the store must reproduce from the same snapshot
            // further down.
            if (darkRows.Length != 329 || darkCompleted != 490)
                throw new Exception($"Bulk fixture race summary mismatch: tracked={darkRows.Length}, completed={darkCompleted}");
            // Known rows: counters above one byte and stored step indices.
            foreach (var expected in new[] {
                (444100700u, 287u, (byte)5), (444100800u, 300u, (byte)7),
                (431100200u, 8u, (byte)3), (411100200u, 6093u, (byte)6),
                (420101200u, 287u, (byte)5) })
                if (!darkRows.Any(r => r.Id == expected.Item1 && r.Count == expected.Item2 && r.StepIndex == expected.Item3))
                    throw new Exception($"Bulk example missing: {expected.Item1}");
            // A payload that does not end on a valid entry boundary must be rejected.
            if (AchievementCatalog.TrySnapshot(wireSnapshot.AsSpan(0, wireSnapshot.Length - bulk.Tail.Length - 1), DateTime.UtcNow, 1, out _))
                throw new Exception("Truncated 83 56 accepted");
            // A separate decoder, so the snapshot's events cannot mix with the single-packet
            // events checked later.
            var snapDecoder = new AionDropTracker.Services.Packets.PacketDecoder();
            var snapProgress = new List<AchievementPacket>();
            var snapshots = new List<AchievementSnapshot>();
            snapDecoder.AchievementProgressed += snapProgress.Add;
            snapDecoder.AchievementSynchronized += snapshots.Add;
            // Sets the replay identity before decoding, so the snapshot is attributed to a known
            // own id and character.
            snapDecoder.SetReplayIdentity(71, "Alpha", 13);
            // A null time is passed here. The snapshot must still be accepted, since the check
            // only needs the records, not a timestamp.
            snapDecoder.DecodeMessageForTest(wireSnapshot, null, true);
            // The snapshot event is expected only after this flush. The bulk message must raise no
            // AchievementProgressed at all, so syncing never produces toasts.
            snapDecoder.FlushAchievementSnapshot();
            if (snapProgress.Count != 0 || snapshots.Count != 1 || snapshots[0].Records.Length != 2337)
                throw new Exception("Snapshot produced a progress toast/event");
            var bulkPath = Path.Combine(Path.GetTempPath(), $"ach-bulk-{Guid.NewGuid():N}.json");
            try
            {
                // UseCharacter must follow construction, because progress is read and written per
                // character and server.
                var bulkStore = new AchievementStore(catalog, bulkPath, true);
                bulkStore.UseCharacter("Alpha", 1001);
                // A record copy via `with` that only adds the identity; the parsed records are
                // reused unchanged.
                var alpha = bulk with { Character = "Alpha", Server = 1001, OwnId = 71 };
                // TotalRaceSteps of 1229 counts every step of the 329 tracked definitions,
                // completed or not.
                if (!bulkStore.ApplySnapshot(alpha) || bulkStore.TrackedCount != 329 || bulkStore.CompletedRaceSteps != 490
                    || bulkStore.TotalRaceSteps != 1229)
                    throw new Exception($"Snapshot store summary mismatch {bulkStore.TrackedCount}/{bulkStore.CompletedRaceSteps}/{bulkStore.TotalRaceSteps}");
                var alphaValue = bulkStore.Progress[444100700].Count;
                // Applying the same records under a second character must fill that character's
                // own bucket with 287. Switching back must leave the first character's value
                // untouched.
                bulkStore.UseCharacter("Beta", 1001);
                if (!bulkStore.ApplySnapshot(alpha with { Character = "Beta", OwnId = 72 })
                    || bulkStore.Progress.GetValueOrDefault(444100700u)?.Count != 287)
                    throw new Exception("Other-character snapshot was not isolated");
                bulkStore.UseCharacter("Alpha", 1001);
                if (bulkStore.Progress[444100700].Count != alphaValue)
                    throw new Exception("Other-character snapshot changed current character");

                // A live packet stamped 3 s after the snapshot, followed by a snapshot copy
                // stamped at +2 s. The store must compare timestamps rather than arrival order and
                // keep 301.
                var laterTime = alpha.ReceivedUtc.AddSeconds(3);
                bulkStore.Apply(new AchievementPacket(444100700, 301, laterTime, 5));
                bulkStore.ApplySnapshot(alpha with { ReceivedUtc = alpha.ReceivedUtc.AddSeconds(2) });
                if (bulkStore.Progress[444100700].Count != 301)
                    throw new Exception("Stale snapshot overwrote later progress");
            }
            finally { if (File.Exists(bulkPath)) File.Delete(bulkPath); }
            Console.WriteLine("Bulk achievement fixture PASSED: 2337 rows, 329 tracked, 490/1229, identity isolation, no toasts, truncated payload rejected");
        }
        string[] hex =
        {
            "845601EC3B0A195200000088DA193BA101000003",
            "845601183D0A192F00000070F7193BA101000002",
            "845601EC3B0A1953000000106B1A3BA101000003",
            "845601183D0A1930000000D1E11A3BA101000002",
        };
        // Expected counts and zero-based step indices for the four fixtures in order. The ids
        // alternate, even positions 420101100 and odd positions 420101400.
        uint[] expectedCounts = { 82, 47, 83, 48 };
        byte[] steps = { 3, 2, 3, 2 };
        for (int i = 0; i < hex.Length; i++)
        {
            if (!AchievementCatalog.TryPacket(Convert.FromHexString(hex[i]), out var p)
                || p.Count != expectedCounts[i] || p.StepIndex != steps[i] || p.Id != (i % 2 == 0 ? 420101100u : 420101400u))
                throw new Exception("Achievement packet fixture failed");
        }
        var decoder = new AionDropTracker.Services.Packets.PacketDecoder();
        var events = new List<AchievementPacket>();
        decoder.AchievementProgressed += events.Add;
        // Each fixture goes through the full decoder; each is expected to raise one
        // AchievementProgressed.
        foreach (var fixture in hex) decoder.DecodeMessageForTest(Convert.FromHexString(fixture), DateTime.UtcNow, true);
        // Builds a 20-byte message with the same three leading bytes as the fixtures but id
        // uint.MaxValue, written little-endian after those bytes. It must be filtered out because
        // the catalog has no such id.
        var unknownId = new byte[20];
        unknownId[0] = 0x84; unknownId[1] = 0x56; unknownId[2] = 0x01;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(unknownId.AsSpan(3), uint.MaxValue);
        decoder.DecodeMessageForTest(unknownId, DateTime.UtcNow, true);
        // events[2] is the third fixture, so its count must be 83 if ordering is kept.
        if (events.Count != 4 || events[2].Count != 83) throw new Exception("Achievement decoder event or unknown-id filtering failed");


        var path = Path.Combine(Path.GetTempPath(), $"ach-{Guid.NewGuid():N}.json");
        try
        {
            var store = new AchievementStore(catalog, path, true);
            store.UseCharacter("Test", 1);
            var time = DateTime.UtcNow;
            // The second packet raises the count to 83. The third sends 82 with a later timestamp
            // and must be ignored, because the counter only moves forward within a step.
            store.Apply(new AchievementPacket(420101100, 82, time, 3));
            store.Apply(new AchievementPacket(420101100, 83, time.AddSeconds(1), 3));
            store.Apply(new AchievementPacket(420101100, 82, time.AddSeconds(2), 3));
            if (store.Progress[420101100].Count != 83 || store.ClaimableCount != 0)
                throw new Exception("Achievement monotonic store failed");
            // 100 meets the step target found earlier, so exactly one entry becomes claimable.
            store.Apply(new AchievementPacket(420101100, 100, time.AddSeconds(3), 3));
            if (store.ClaimableCount != 1) throw new Exception("Claimable state failed");
            // A fresh store on the same path must read back the saved count and claimable state
            // for the same character.
            var reloaded = new AchievementStore(catalog, path, true);
            reloaded.UseCharacter("Test", 1);
            if (reloaded.Progress[420101100].Count != 100 || reloaded.ClaimableCount != 1)
                throw new Exception("Achievement persistence failed");
        }
        finally { if (File.Exists(path)) File.Delete(path); }

        // Dungeon re-entry capture: Draupnir 8/10, daeva battle-pass level 63, event battle-pass 51,
        // duplicates are no-ops, and 125010555 is an internal counter rather than a claimable achievement.
        var replayResource = typeof(AchievementCatalog).Assembly.GetManifestResourceNames()
            .SingleOrDefault(x => x.EndsWith("achievement-dungeon-packets.txt", StringComparison.OrdinalIgnoreCase));
        // Both a missing resource name and a null stream end in the same exception.
        Stream replayStream = replayResource is not null
            ? typeof(AchievementCatalog).Assembly.GetManifestResourceStream(replayResource) ?? throw new Exception("Dungeon fixture missing")
            : throw new Exception("Dungeon fixture missing");
        using (replayStream)
        using (var reader = new StreamReader(replayStream))
        {
            var replayPath = Path.Combine(Path.GetTempPath(), $"ach-replay-{Guid.NewGuid():N}.json");
            var replay = new AchievementStore(catalog, replayPath, true);
            replay.UseCharacter("Replay", 2302);
            var packets = new List<AchievementPacket>();
            // Only lines carrying a "hex=" marker are used; the rest of each such line after the
            // marker is the packet bytes. Packets TryPacket rejects are silently skipped and not
            // counted.
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                if (!line.Contains("hex=", StringComparison.Ordinal)) continue;
                var value = line[(line.IndexOf("hex=", StringComparison.Ordinal) + 4)..].Trim();
                if (AchievementCatalog.TryPacket(Convert.FromHexString(value), out var p)) packets.Add(p);
            }
            // Applies every packet in capture order and counts how many the store reported as
            // changing state.
            var accepted = packets.Count(replay.Apply);
            // Re-applying every packet for id 431100200 after the full replay must return false
            // each time.
            foreach (var repeated in packets.Where(p => p.Id == 431100200).ToArray())
                if (replay.Apply(repeated)) throw new Exception("Dungeon resend produced a duplicate achievement update");
            // Groups on id, count, step and timestamp together, so only true resends count as
            // duplicates.
            var exactDuplicates = packets.GroupBy(p => (p.Id, p.Count, p.StepIndex, p.TimeUtc)).Where(g => g.Count() > 1).SelectMany(g => g).ToArray();
            // Guards against a fixture without duplicates, which would make the next loop pass
            // without testing anything.
            if (exactDuplicates.Length == 0) throw new Exception("Dungeon capture did not exercise same-time duplicate packets");
            foreach (var repeated in exactDuplicates)
                if (replay.Apply(repeated)) throw new Exception($"Repeated packet {repeated.Id}/{repeated.Count} created another update");
            if (packets.Count != 81) throw new Exception($"Dungeon fixture expected 81 valid packets; got {packets.Count}");
            replay.Progress.TryGetValue(431100200, out var draupnir);
            // Count 8 at zero-based step 3; the message shows the step target via Current for
            // diagnosis.
            if (draupnir is null || draupnir.Count != 8 || draupnir.StepIndex != 3)
                throw new Exception($"Dungeon replay expected Draupnir 8/10 step IV; got {draupnir?.Count}/{AchievementCatalog.Current(catalog.Find(431100200), draupnir?.StepIndex ?? 0)?.Count}");
            // Id 125010555 must never enter Progress, and nothing in the capture may become
            // claimable.
            if (replay.Progress.ContainsKey(125010555) || replay.ClaimableCount != 0)
                throw new Exception("Untitled internal counter or pass mission was counted as claimable");
            // Zero-based StepIndex 62 and 50 correspond to levels 63 and 51.
            if (!replay.Progress.TryGetValue(820433000, out var daevaPass) || daevaPass.StepIndex != 62
                || !replay.Progress.TryGetValue(820435000, out var eventPass) || eventPass.StepIndex != 50)
                throw new Exception("Battle pass level fixture mismatch");
            var daevaDefinition = catalog.Find(820433000);
            // No mission of the daeva pass whose counter reached its first step target may also be
            // classed as an achievement.
            if (catalog.PassMissions(daevaDefinition).Any(d => replay.Progress.TryGetValue((uint)d.Id, out var p) && p.Count >= d.Steps[0].Count && AchievementCatalog.IsAchievement(d)))
                throw new Exception("Pass mission was misclassified as claimable achievement");
            // A completed pass mission that resets to 0 stays completed without becoming claimable;
            // its next change clears the completion marker.
            var missionId = 920430700u;
            // The indexer throws if the replay never stored this mission, which also fails the
            // test.
            var current = replay.Progress[missionId];
            // Offsets from the stored packet time keep each synthetic packet newer, so the store
            // cannot drop them as stale.
            var completedTime = current.PacketTimeUtc.AddSeconds(2);
            replay.Apply(new AchievementPacket(missionId, 10, completedTime, current.StepIndex));
            replay.Apply(new AchievementPacket(missionId, 0, completedTime.AddSeconds(1), current.StepIndex));
            if (replay.Progress[missionId].Count != 0 || replay.Progress[missionId].MissionCompletedAtUtc is null
                || replay.ClaimableCount != 0) throw new Exception("Completed pass mission reset did not remain completed without becoming claimable");
            // Any later change, here a count of 1, must clear MissionCompletedAtUtc.
            replay.Apply(new AchievementPacket(missionId, 1, completedTime.AddSeconds(2), current.StepIndex));
            if (replay.Progress[missionId].MissionCompletedAtUtc is not null)
                throw new Exception("Pass mission completion marker was not cleared on the next change");
            Console.WriteLine($"Achievement dungeon fixture PASSED: {packets.Count} packets, {accepted} accepted, Draupnir 8/10 IV, daeva pass 63, event pass 51, duplicate resend ignored");
            if (File.Exists(replayPath)) File.Delete(replayPath);
        }

        // FREE gate: overlays, rows and toasts stay off.
        if (AchievementGate.Overlay(false, true) || AchievementGate.Rows(false) || AchievementGate.Toast(false, true)
            || !AchievementGate.Rows(true))
            throw new Exception("FREE achievement gate failed");

        // Notification modes: all notifies every recorded change (276→277→278 gives two rows),
        // important stays silent on those steps, pinned and claimable only notify their own.
        if (!AchievementNotificationPolicy.ShouldNotify("all", 276, 277, 300, false, false)
            || !AchievementNotificationPolicy.ShouldNotify("all", 277, 278, 300, false, false)
            || AchievementNotificationPolicy.ShouldNotify("important", 276, 277, 300, false, false)
            || AchievementNotificationPolicy.ShouldNotify("important", 277, 278, 300, false, false)
            || !AchievementNotificationPolicy.ShouldNotify("pinned", 276, 277, 300, true, false)
            || AchievementNotificationPolicy.ShouldNotify("pinned", 276, 277, 300, false, false)
            || !AchievementNotificationPolicy.ShouldNotify("claimable", 299, 300, 300, false, true)
            || AchievementNotificationPolicy.ShouldNotify("claimable", 276, 277, 300, false, false))
            throw new Exception("Achievement notification mode self-test failed (all two gathers, important quiet, pinned and ready modes)");
        Console.WriteLine("Achievement notification modes PASSED: all=2 rows at 276→277→278, important=0, pinned and ready filtering");

        // The stripper runs over the whole catalog.
        var textStrips = AchievementGoalText.SelfTest(catalog);
        // 4916 is 2 × 2458, one Russian and one English description per goal.
        if (textStrips.Goals != 4916)
            throw new Exception($"Expected 2,458 RU+EN achievement goals; got {textStrips.Goals}");
        Console.WriteLine($"Achievement goal-text stripper PASSED: {textStrips.Goals} RU+EN descriptions, target counts stripped only, other numbers and ё retained ({textStrips.Remaining} remaining digits)");
        // Returns how many achievement ids resolved to an embedded image; it is only printed, not
        // compared.
        var visuals = AchievementVisuals.SelfTest(catalog);
        Console.WriteLine($"Achievement per-id icons PASSED: {visuals} achievement IDs resolve to embedded images; 420100700 uses the feather.");
        Console.WriteLine("Achievement decoder/catalog/store self-test PASSED");
    }

    /// <summary>
    /// Builds a notice whose only varying fields are title, completion flag and id, which are all
    /// MuteFilter needs in the first check.
    /// </summary>
    internal static AchievementNotice Notice(string title, uint id, bool done) =>
        new(title, "I", "", 1, 10, 1, DateTime.UtcNow, "", done, id);
}
