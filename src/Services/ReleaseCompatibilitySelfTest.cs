/*
 * Writes fixture data files shaped like an earlier public release into a fresh temporary folder,
 * then loads each one through the app's stores, typed System.Text.Json models or a raw
 * JsonDocument. It also checks settings migrations and the fight contribution formula against
 * fixed values. Every assertion goes through Check, which throws on the first failure, so the
 * closing success line prints only when all of them hold. The folder is deleted in the finally
 * block whether or not a check threw, and a failed delete is ignored.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AionDropTracker.Services;

internal static class ReleaseCompatibilitySelfTest
{
    internal static void Run()
    {
        // The GUID in "N" format gives each run its own folder, so concurrent runs do not share
        // fixtures and the recursive delete removes only this run's files.
        string directory = Path.Combine(Path.GetTempPath(), "TeamMate-release-compat-" + Guid.NewGuid().ToString("N"));
        // Most fixtures go in the data subfolder, while drop_tracker.json sits in the parent
        // folder; LoadFixture is later given both paths.
        string data = Path.Combine(directory, "DBAion2");
        Directory.CreateDirectory(data);
        try
        {
            // The expected licence text appears only in this file, so the key check after
            // LoadFixture shows that the key is read from the licence.key path it receives.
            File.WriteAllText(Path.Combine(data, "licence.key"), "DBA2-SYNTHETIC-PUBLIC-FIXTURE");
            File.WriteAllText(Path.Combine(data, "sessions.json"), """
            [{
              "SessionKey":"44444444-4444-4444-4444-444444444444","CharacterName":"Fixture",
              "CharacterServer":4,"Id":7,"Name":"Fixture run","Location":"Test map",
              "StartedAt":"2026-10-01T10:00:00Z","EndedAt":"2026-10-01T11:00:00Z",
              "Seconds":3600,"Experience":123,"Kinah":456,
              "Drops":[{"ItemId":930000001,"Name":"Synthetic drop","Count":2,"Listed":30,"Vendor":20}],
              "Challenge":"Synthetic goal"
            }]
            """);
            // A single snapshot for the character keyed "Fixture|4", the same name-and-server key
            // that the pet, aether and combat power fixtures use.
            File.WriteAllText(Path.Combine(data, "progress.json"),
                "[{\"Character\":\"Fixture\",\"Server\":4,\"At\":\"2026-10-01T10:00:00+00:00\","
                + "\"Cp\":12345,\"Kinah\":456,\"Engraved\":7,\"Aether\":89,\"Pets\":3}]");
            File.WriteAllText(Path.Combine(data, "pets.json"), """
            {"Version":2,"Characters":{"Fixture|4":{"1001":{"Souls":4,"Pinned":true}}},
             "Metadata":{"Fixture|4":{"SnapshotAt":"2026-10-01T10:00:00Z","ObservationAt":"2026-10-01T10:01:00Z"}}}
            """);
            // Holds the older single SelectedKey with consent not accepted; after Migrate, the
            // check expects no key to be carried into SelectedKeys.
            File.WriteAllText(Path.Combine(data, "resource-radar.json"), """
            {"SelectedKey":19,"Accepted":false,"Sound":false,"Volume":37}
            """);
            File.WriteAllText(Path.Combine(data, "field-bosses.json"),
                """{"101":{"At":"2026-10-01T10:00:00+00:00","Seen":"2026-10-01T09:00:00+00:00"}}""");
            File.WriteAllText(Path.Combine(data, "aether-history.json"),
                """{"Fixture|4":{"Samples":[{"At":"2026-10-01T10:00:00+00:00","Value":321}],"RatesPerHour":[4.5]}}""");
            File.WriteAllText(Path.Combine(data, "combat-power-v2.json"),
                """{"Fixture|4":{"Power":98765,"At":"2026-10-01T10:00:00+00:00"}}""");
            File.WriteAllText(Path.Combine(data, "fights.json"), """{"boss-1":{"Pinned":true,"Name":"Synthetic boss"}}""");
            // Several fight flags here are true and HistoryLimit is 99, yet the later checks
            // expect those features off, HistoryLimit 50 and CleanupVersion 2, while the layout
            // and meter values stay as written.
            File.WriteAllText(Path.Combine(directory, "drop_tracker.json"), """
            {"LicenseKey":"","CubeArrow":false,"Overlay":{"ApprovedLayoutVersion":3,"ReworkVersion":2,
            "Scale":117,"Locked":true,"CompactStrip":true,"LastCompactMode":true,"CompactAutoFoldIdle":true,
            "FightSummary":true,"ExpandAfterFight":true,"FightSavedToast":true,
            "ShowPace":true,"ActiveDps":true,"HistoryLimit":99,
            "Meter":{"Width":412,"RowHeight":31,"RefreshMs":375,"OwnColor":"#123456","ShowFightScore":true}}}
            """);

            var store = new SessionStore(Path.Combine(data, "sessions.json"), null);
            Check(store.All.Count == 1 && store.All[0].Kinah == 456 && store.All[0].Drops.Single().Count == 2 && store.All[0].Challenge == "Synthetic goal", "public sessions and goal fields");
            var progress = new ProgressHistory(Path.Combine(data, "progress.json"));
            Check(progress.For("Fixture|4", 3650).Single().Cp == 12345, "public progress snapshots");
            var pets = new PetKnowledge(Path.Combine(data, "pets.json"), false, true);
            pets.UseCharacter("Fixture", 4);
            Check(pets.Get(1001).Souls == 4 && pets.Get(1001).Pinned, "public pet souls and pins");
            var radar = JsonSerializer.Deserialize<GatheringSettings>(
                File.ReadAllText(Path.Combine(data, "resource-radar.json")))!;
            Check(!radar.Accepted && !radar.Sound && radar.Volume == 37, "public resource radar consent and sound settings");
            // The expected values match the first argument divided by the third when one is given
            // (3250098 / 15504000 ≈ 20.96%, 2487326 / 8208000 ≈ 30.3%), by the second when the
            // third is far below it (2252477 / 5402439 ≈ 41.7%) or null (500 / 1000 = 50%), and
            // 100 when the first equals the second.
            Check(Math.Abs(FightMath.Contribution(3250098, 15513861, 15504000) - 20.96) < 0.01 &&
                Math.Abs(FightMath.Contribution(2487326, 8967387, 8208000) - 30.3) < 0.05 &&
                Math.Abs(FightMath.Contribution(2252477, 5402439, 570000) - 41.7) < 0.05 &&
                FightMath.Contribution(2923253, 2923253, 2880000) == 100 &&
                FightMath.Contribution(500, 1000, null) == 50, "contribution like Questlog");
            var migratedSettings = new OverlaySettings();
            migratedSettings.Meter.ContributionBase = "group";
            migratedSettings.Meter.ScopeVersion = 1;
            migratedSettings.Meter.Scope = "dungeon";
            // Starting from ContributionBase "group" at ScopeVersion 1, the check expects the base
            // to become "hp" and Scope to stay "dungeon", with a second call returning false, so
            // the migration applies once.
            migratedSettings.MigrateMeterScope();
            Check(migratedSettings.Meter.ContributionBase == "hp" && migratedSettings.Meter.Scope == "dungeon" &&
                !migratedSettings.MigrateMeterScope(), "contribution moved to the boss HP once");
            var radarMigration = new GatheringSettings { SelectedKey = 19, Accepted = true };
            // An accepted single key 19 must move into a one-item SelectedKeys list with
            // SelectedKey reset to 0, while the unaccepted radar from the file must end with an
            // empty list.
            radarMigration.Migrate();
            radar.Migrate();
            Check(radarMigration.SelectedKeys is { Count: 1 } && radarMigration.SelectedKeys[0] == 19 &&
                radarMigration.SelectedKey == 0 && radar.SelectedKeys.Count == 0,
                "public resource radar selection moved to the list");
            // The JSON object keys are strings, and System.Text.Json converts them to the int
            // dictionary key, so the timer is found under 101.
            var bosses = JsonSerializer.Deserialize<Dictionary<int, FieldBosses.Timer>>(
                File.ReadAllText(Path.Combine(data, "field-bosses.json")));
            Check(bosses!.Count == 1 && bosses[101].At.Day == 1, "public field boss timers");
            using (var history = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "aether-history.json"))))
            {
                var sample = history.RootElement.GetProperty("Fixture|4").GetProperty("Samples")[0].GetProperty("Value");
                Check(sample.GetUInt32() == 321, "public aether history");
            }
            using (var power = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "combat-power-v2.json"))))
                Check(power.RootElement.GetProperty("Fixture|4").GetProperty("Power").GetInt32() == 98765,
                    "public combat power");
            using (var marks = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "fights.json"))))
                Check(marks.RootElement.GetProperty("boss-1").GetProperty("Pinned").GetBoolean(), "public fight marks");
            var config = AppearanceConfig.LoadFixture(Path.Combine(directory, "drop_tracker.json"),
                Path.Combine(data, "licence.key"));
            config.Overlay.MigrateApprovedLayout();
            Check(config.LicenseKey == "DBA2-SYNTHETIC-PUBLIC-FIXTURE", "public licence backup path and key");
            Check(!config.CubeArrow && config.Overlay.Locked && config.Overlay.Scale == 117 &&
                config.Overlay.CompactStrip && config.Overlay.LastCompactMode == true &&
                config.Overlay.CompactAutoFoldIdle && !config.Overlay.FightSummary &&
                config.Overlay.Meter.Width == 412 && config.Overlay.Meter.RowHeight == 31 &&
                config.Overlay.Meter.RefreshMs == 375 && config.Overlay.Meter.OwnColor == "#123456",
                "public overlay layout and settings");
            Check(!config.Overlay.ExpandAfterFight && !config.Overlay.FightSavedToast &&
                !config.Overlay.ShowPace && !config.Overlay.ActiveDps &&
                config.Overlay.HistoryLimit == 50 && !config.Overlay.Meter.ShowFightScore &&
                config.Overlay.CleanupVersion == 2,
                "switch-less cleanup features normalized, boss result popup off");
            // Deserialization ignores the unknown FuturePublicField, and the check expects Sound
            // true and Volume 50 for the properties absent from the JSON.
            var preservedFutureValue = JsonSerializer.Deserialize<GatheringSettings>(
                "{\"Accepted\":false,\"FuturePublicField\":\"kept by source file\"}")!;
            Check(!preservedFutureValue.Accepted && preservedFutureValue.Sound && preservedFutureValue.Volume == 50,
                "safe defaults for added settings");
            Console.WriteLine("Release compatibility PASSED: public fixture sessions/goals, progress, pet souls, licence, overlay, radar consent, field bosses, aether history, combat power and fight marks preserved");
        }
        finally { try { Directory.Delete(directory, true); } catch { } }
    }

    /// <summary>
    /// Throws InvalidDataException naming the failed subject, which ends Run at the first failing
    /// check while its finally block still deletes the folder.
    /// </summary>
    private static void Check(bool ok, string subject)
    {
        if (!ok) throw new InvalidDataException("Public 0.2.12 compatibility failed: " + subject);
    }
}
