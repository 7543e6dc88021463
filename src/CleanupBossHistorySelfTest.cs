/*
 * Exercises boss-row ordering and the session history store against real files, and throws on the
 * first failed expectation. It runs only in Smoke mode, in a fresh GUID folder under the temp path
 * that the finally block deletes. The history checks are ordered: later stores reopen the same
 * sessions.json, checkpoint and backup files that earlier steps wrote, so each check depends on
 * the sessions saved before it.
 */
using System.IO;
namespace AionDropTracker;

static class CleanupBossHistorySelfTest
{
    internal static void Run()
    {
        if (!App.Smoke) throw new InvalidOperationException("Farm history fixtures require Smoke");
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TeamMate-CleanupBossHistory", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            var d0 = DateTimeOffset.Parse("2026-10-14T10:00:00Z");
            var b = Enumerable.Range(1, 6).Select(i => new AionDropTracker.Services.FieldBosses.Boss(i, 1110, "map", "Карта", "Map", i, "Босс", "Boss", false)).ToArray();
            // Six bosses have ids 1 to 6. Bosses 2 and 6 have no timer, and the dictionary gives
            // id 2 five stars and ids 3 and 4 three stars each.
            var rows = CleanupBossHistoryPolicy.OrderRows(new[]{
                (b[0], new AionDropTracker.Services.FieldBosses.Timer(d0.AddMinutes(-1), d0)),
                (b[1], null!),(b[2], new AionDropTracker.Services.FieldBosses.Timer(d0.AddMinutes(10), d0)),
                (b[3], new AionDropTracker.Services.FieldBosses.Timer(d0.AddMinutes(-2), d0)),
                (b[4], new AionDropTracker.Services.FieldBosses.Timer(d0.AddMinutes(2), d0)),(b[5], null!)},
                new Dictionary<int,int>{[2]=5,[3]=3,[4]=3}, d0);
            // The expected order is 2,4,3,1,5,6. Boss 2 leads on stars despite having no timer.
            // Boss 4 beats 3 because its timer is 2 minutes before d0 against 10 after. The
            // unstarred 1 (-1 min), 5 (+2 min) and 6 (no timer) follow by time, with the timerless
            // one last.
            Check(rows.Select(r => r.Item1.Id).SequenceEqual(new[]{2,4,3,1,5,6}), "Star priority and equal-star timer ordering");
            Check(!CleanupBossHistoryPolicy.ScheduleAlertAllowed("worldboss") && CleanupBossHistoryPolicy.ScheduleAlertAllowed("rift"), "Generic world boss alert suppression");
            string file = System.IO.Path.Combine(dir, "sessions.json");
            var store = new AionDropTracker.Services.SessionStore(file);
            var ended = new AionDropTracker.Services.FarmSession { Name = "No goal", StartedAt = d0.DateTime, EndedAt = d0.AddMinutes(1).DateTime, Seconds = 60, Kinah = 5000 };
            var saved = ended;
            // saved and ended are the same object, so the second Keep sees an identical session
            // and must not add a second entry.
            Check(store.Keep(saved) && store.Keep(saved) && store.All.Count == 1, "Finalization must be idempotent without a goal");
            // The store must hold its own copy, so mutating the caller's object after Keep leaves
            // the stored kinah at 5000.
            saved.Kinah = 999999;
            Check(store.All.Single().Kinah == 5000, "Saved entry must be a frozen snapshot");
            var restarted = new AionDropTracker.Services.SessionStore(file);
            Check(restarted.All.Count == 1 && restarted.All.Single().Seconds == 60 && restarted.All.Single().Kinah == 5000, "History must survive restart");
            var interrupted = new AionDropTracker.Services.FarmSession { Name = "Interrupted", StartedAt = d0.DateTime, Seconds = 30, Experience = 100 };
            var observed = d0.DateTime.AddSeconds(30);
            // The checkpoint has no EndedAt. On reload it is expected to become a history entry
            // that ends at the checkpoint time, not at the time of loading.
            Check(restarted.SaveCheckpoint(interrupted, observed), "Autosave checkpoint");
            var recovered = new AionDropTracker.Services.SessionStore(file);
            Check(recovered.All.Count == 2 && recovered.All.Last().EndedAt == observed && recovered.All.Last().Seconds == 30, "Recover only observed checkpoint time");
            Check(new AionDropTracker.Services.SessionStore(file).All.Count == 2, "Recovered session must not duplicate on second restart");
            // Rewrites the .active checkpoint with a session that is already in history, as after
            // a crash between commit and checkpoint removal. Loading must still end with two
            // entries.
            File.WriteAllText(file + ".active", System.Text.Json.JsonSerializer.Serialize(new { Session = recovered.All.Last(), CheckpointAt = observed }));
            Check(new AionDropTracker.Services.SessionStore(file).All.Count == 2, "Commit/checkpoint cleanup crash window");

            string legacy = System.IO.Path.Combine(dir, "legacy.json"), original = "[{\"Id\":42,\"Name\":\"Old\",\"Kinah\":77}]";
            File.WriteAllText(legacy, original);
            string beforeMigration = File.ReadAllText(legacy);
            string migrated = System.IO.Path.Combine(dir, "migrated.json");
            // The second argument names a legacy file to import from. The test expects the legacy
            // entries to be read without changing that file, and new sessions to be written only
            // to migrated.json.
            var migration = new AionDropTracker.Services.SessionStore(migrated, legacy);
            Check(migration.All.Single().Id == 42 && migration.Keep(new AionDropTracker.Services.FarmSession { Kinah = 1 }), "Read-only legacy migration and continuing IDs");
            Check(File.ReadAllText(legacy) == beforeMigration && new AionDropTracker.Services.SessionStore(migrated).All.Count == 2, "Original legacy file retained");

            // A plain file named blocked makes blocked/sessions.json unwritable, because its
            // parent is not a directory.
            string blocked = System.IO.Path.Combine(dir, "blocked"); File.WriteAllText(blocked, "not a directory");
            var failed = new AionDropTracker.Services.SessionStore(System.IO.Path.Combine(blocked, "sessions.json"));
            // A failed write must return false, leave All empty and set LastError rather than keep
            // the session only in memory.
            Check(!failed.Keep(new AionDropTracker.Services.FarmSession { Kinah = 1 }) && failed.All.Count == 0 && failed.LastError != null, "Failed write must not pretend to save");
            string corrupt = System.IO.Path.Combine(dir, "corrupt.json"); File.WriteAllText(corrupt, "broken");
            var damaged = new AionDropTracker.Services.SessionStore(corrupt);
            // An unreadable history must not be replaced by a file holding only the new session:
            // Keep fails and the bytes stay as they were.
            Check(!damaged.Keep(new AionDropTracker.Services.FarmSession { Kinah = 1 }) && File.ReadAllText(corrupt) == "broken", "Corrupt history must not be overwritten");
            // Corrupts the main history. The next store must fall back to the backup left by an
            // earlier write, which still holds the single 5000-kinah session.
            File.WriteAllText(file, "broken");
            var backup = new AionDropTracker.Services.SessionStore(file);
            Check(backup.All.Count == 1 && backup.All.Single().Kinah == 5000, "Recover previous atomic backup");

            string lockedPath = System.IO.Path.Combine(dir, "locked-recovery.json");
            var lockedStore = new AionDropTracker.Services.SessionStore(lockedPath);
            Check(lockedStore.Keep(new AionDropTracker.Services.FarmSession { Name = "Existing", Kinah = 1 }), "Locked recovery history setup");
            var interruptedPending = new AionDropTracker.Services.FarmSession { Name = "Interrupted", Kinah = 5 };
            Check(lockedStore.SaveCheckpoint(interruptedPending, observed), "Locked recovery checkpoint setup");
            string pendingBeforeFailure = File.ReadAllText(lockedPath + ".active");
            var nextPending = new AionDropTracker.Services.FarmSession { Name = "New session", Kinah = 10 };
            AionDropTracker.Services.SessionStore blockedRecovery;
            // A read handle shared only for reading lets the store load lockedPath but makes
            // committing the recovered checkpoint fail.
            using (new FileStream(lockedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                blockedRecovery = new AionDropTracker.Services.SessionStore(lockedPath);
                Check(blockedRecovery.All.Count == 1 && blockedRecovery.LastError != null, "Real FileShare.Read lock must block recovery commit");
                Check(!blockedRecovery.SaveCheckpoint(nextPending), "Pending recovered session must block a new checkpoint while commit fails");
                Check(!blockedRecovery.Keep(nextPending), "Pending recovery must block a new final commit while storage fails");
                // Clearing while the recovered session is still uncommitted must leave the .active
                // file in place, or the interrupted session would be lost.
                blockedRecovery.ClearCheckpoint();
                Check(File.ReadAllText(lockedPath + ".active") == pendingBeforeFailure && blockedRecovery.All.Count == 1, "Failed recovery/reset must preserve the original checkpoint and committed history");
            }
            // Once the handle is released, the same instance must first commit the pending
            // interrupted session, ending at observed, and only then write the new checkpoint.
            Check(blockedRecovery.SaveCheckpoint(nextPending), "Unlocked storage must retry pending recovery before writing the new checkpoint");
            bool recoveryCommitted = blockedRecovery.All.Count == 2 && blockedRecovery.All.Last().SessionKey == interruptedPending.SessionKey && blockedRecovery.All.Last().EndedAt == observed;
            Check(recoveryCommitted, "Retry must durably commit the pending recovered snapshot first");
            var reloadedRecovery = new AionDropTracker.Services.SessionStore(lockedPath);
            // The three entries are Existing, the recovered Interrupted session, and New session,
            // which is restored from its checkpoint on reload.
            Check(reloadedRecovery.All.Count == 3
                && reloadedRecovery.All.Any(s => s.SessionKey == interruptedPending.SessionKey)
                && reloadedRecovery.All.Any(s => s.SessionKey == nextPending.SessionKey),
                "Restart must retain both interrupted and subsequent sessions");
            Check(new AionDropTracker.Services.SessionStore(lockedPath).All.Count == 3, "Retried recovery must remain exactly once");

            // Item/item-id and Kinah currency must stay distinct.
            var names = new AionDropTracker.Services.ClientNames(); var prices = new AionDropTracker.Services.Prices();
            var session = new AionDropTracker.Services.FarmSession();
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.Kinah, d0.DateTime, "", 100000, 0, 1), names, prices);
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.PickedUp, d0.DateTime, "", 0, 930100031, 100000), names, prices);
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.PickedUp, d0.DateTime, "", 0, 930100001, 999999), names, prices);
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.PickedUp, d0.DateTime, "", 0, 210660021, 2), names, prices);
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.PickedUp, d0.DateTime, "", 0, 210660021, 3), names, prices);
            session.Apply(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.PickedUp, d0.DateTime, "", 0, 210660021, -5), names, prices);
            // Kinah comes only from the Kinah event (100000). Of the pickups, only the 2 and 3 of
            // item 210660021 count, giving DropCount 5 in one Drops entry; the -5 pickup and the
            // other two item ids add neither drops nor kinah.
            Check(session.DropCount == 5 && session.Drops.Count == 1 && session.Kinah == 100000, "Items and currency units; independent repeated pickups remain valid");

            // A session is non-empty when only Deaths or Sold is set; only a default session is
            // Empty.
            Check(!new AionDropTracker.Services.FarmSession { Deaths = 1 }.Empty && !new AionDropTracker.Services.FarmSession { Sold = 1 }.Empty && new AionDropTracker.Services.FarmSession().Empty, "Recorded non-loot activity retained");

            // The parameterless store must keep, checkpoint and clear without raising the
            // user-data read counter.
            int before = App.UserDataReads;
            var memory = new AionDropTracker.Services.SessionStore();
            memory.Keep(new AionDropTracker.Services.FarmSession { Kinah = 1 });
            memory.SaveCheckpoint(new AionDropTracker.Services.FarmSession { Kinah = 2 });
            memory.ClearCheckpoint();
            Check(App.UserDataReads == before, "Default Smoke storage must never read user data");
        }
        finally { System.IO.Directory.Delete(dir, true); }
    }
    /// <summary>
    /// Every failure throws with a shared prefix, so the first unmet expectation stops the run.
    /// </summary>
    static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException("Cleanup boss/history: " + message); }
}
