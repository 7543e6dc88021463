/*
 * Exercises the pet soul-count logic on synthetic inputs and embedded captures, throwing at the
 * first failed check. It drives PetObservationProcessor over a PetKnowledge to test sequence and
 * timestamp ordering, rejection of duplicates and stale snapshots, and isolation by identity,
 * epoch and server. It then checks that UseCharacter keeps storage separate per character and that
 * events whose server is still 0 are buffered. PacketDecoder is fed embedded hex messages and
 * hand-built bodies to confirm that snapshots wait for a flush or a profile and that bad entries
 * are filtered. Finally it round-trips a JSON cache file through fresh PetKnowledge instances,
 * forces write failures and times dispatcher round-trips.
 */
using AionDropTracker.Services.Packets;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace AionDropTracker.Services;

// Transport-free tests of the protected pet-count authority. They run on synthetic data only.
internal static class PetSynchronizationSelfTest
{
    /// <summary>
    /// The checks share the same knowledge and processor, so their order matters: each expected
    /// soul count builds on the previous steps.
    /// </summary>
    internal static async Task Run()
    {
        var knowledge = new PetKnowledge(null, false, false);
        var pet = knowledge.Catalog.Pets.First();
        var processor = new PetObservationProcessor(knowledge);
        var start = DateTime.UtcNow;

        // The parameter order of this helper differs from the PetObservation constructor: epoch
        // and server come after the name and id here, but epoch sits second in the constructor.
        PetObservation Pickup(long sequence, DateTime when, string name = "Alpha", uint id = 71, long epoch = 1, int server = 1001)
            => new(sequence, epoch, name, id, server, when, pet.Soul, 1, null);
        // A snapshot observation carries no soul and count, only one entry for the test pet at
        // level 1 with the given inside count.
        PetObservation Snapshot(long sequence, DateTime when, int inside)
            => new(sequence, 1, "Alpha", 71, 1001, when, 0, 0, [new(pet.Id, 1, inside)]);
        // Every push is judged against the same current identity, Alpha/71 on server 1001 at epoch
        // 1.
        bool Push(PetObservation item) => processor.Apply(item, "Alpha", 71, 1001, epoch:1);

        Check(Push(Pickup(1, start)), "First pickup rejected");
        Check(Push(Snapshot(2, start.AddMilliseconds(1), 1)), "Snapshot rejected");
        // The snapshot (level 1, 1 inside) resolves to 6 souls in this catalog, and the pickup
        // received before it must not be added on top.
        Check(knowledge.Get(pet.Id).Souls == 6, "Pickup before snapshot counted twice");
        // A pickup with a later sequence and timestamp than the snapshot adds one: 6 becomes 7.
        Check(Push(Pickup(3, start.AddMilliseconds(2))) && knowledge.Get(pet.Id).Souls == 7, "Pickup after snapshot lost");
        Check(!Push(Pickup(3, start.AddMilliseconds(2))) && knowledge.Get(pet.Id).Souls == 7, "Duplicate sequence counted");
        // The sequence is new, but the timestamp is older than the last pickup, so the snapshot
        // must be refused even though it would reset the count.
        Check(!Push(Snapshot(4, start.AddMilliseconds(1), 0)) && knowledge.Get(pet.Id).Souls == 7, "Old snapshot overwrote recent pickup");
        // The current identity is Bravo/72 at epoch 2, so an Alpha observation from epoch 1 is
        // refused.
        Check(!processor.Apply(Pickup(5, start.AddMilliseconds(3), "Alpha", 71, 1, 1001), "Bravo", 72, 1001, epoch:2), "Prior-character pickup accepted");
        // Only the epoch differs (0 against 1), which isolates the session check.
        Check(!Push(Pickup(6, start.AddMilliseconds(3), "Alpha", 71, 0, 1001)), "Prior-session pickup accepted");
        Check(!Push(Pickup(7, start.AddMilliseconds(3), "Alpha", 71, 1, 2001)), "Other-server pickup accepted");

        int changes = 0;
        knowledge.Changed += () => changes++;
        // One switch must raise Changed exactly once and clear the labels tied to the previous
        // character.
        knowledge.UseCharacter("Bravo", 1001);
        Check(changes == 1 && knowledge.LastSync is null && knowledge.LastSoulChangeAt is null && knowledge.LastKilledPetId is null,
            "Character switch retained labels/recent pet");
        knowledge.UseCharacter("Alpha", 1001);
        // Alpha's 7 souls come back from per-character storage, and the status must use the cached
        // wording with the local time of the last observation, not a live confirmation.
        Check(knowledge.Get(pet.Id).Souls == 7 &&
              knowledge.SyncStatus == Lang.L("petSyncCached", knowledge.LastObservation!.Value.ToLocalTime().ToString("dd.MM HH:mm:ss")),
            "Character return falsely confirmed cache");

        // An unknown identity may provisionally hold a snapshot, but its resolution must have clean
        // storage. Switching away must not bring the provisional object into the shared cache.
        knowledge.UseCharacter("Pending", 0);
        // The value 3 is set while the server is still 0, then the identity resolves to 1001 and
        // gets a pickup; returning to server 0 must still read 3, which shows the two stores are
        // not the same dictionary.
        knowledge.Set(pet.Id, 3);
        knowledge.UseCharacter("Pending", 1001);
        knowledge.AddSouls(pet.Soul, 1);
        knowledge.UseCharacter("Pending", 0);
        Check(knowledge.Get(pet.Id).Souls == 3, "Provisional server shared mutable dictionary");
        // An empty name with id 0 and server 0 is never accepted as a current identity.
        Check(!new PetObservationProcessor(knowledge).Apply(Pickup(8, start), "", 0, 0, 1), "Unknown identity accepted");

        // Server 0 may receive events while identity is unresolved; the buffered events are
        // resolved only when the known server arrives.
        var pendingKnowledge = new PetKnowledge(null, false, false);
        pendingKnowledge.UseCharacter("Alpha", 1001);
        pendingKnowledge.Set(pet.Id, 18);
        var pending = new PetObservationProcessor(pendingKnowledge);
        // An event with server 0 is not applied yet but held: Apply returns false and the buffer
        // holds one item.
        Check(!pending.Apply(Pickup(1, start, "Alpha", 71, 1, 0), "Alpha", 71, 0, epoch:1) && pending.PendingCount == 1,
            "Unknown-server event was guessed or lost");
        pending.IdentityChanged("Alpha", 71, 1001, epoch:1);
        // Once the server becomes 1001 the buffered pickup is replayed: 18 becomes 19 and the
        // buffer empties.
        Check(pendingKnowledge.Get(pet.Id).Souls == 19 && pending.PendingCount == 0,
            "Pending event lost after known-server profile selected");
        pending.Apply(Pickup(2, start.AddMilliseconds(2), "Alpha", 71, 1, 0), "Alpha", 71, 0, epoch:1);
        pending.IdentityChanged("Bravo", 72, 1001, epoch:2);
        // After a switch to a different character and epoch the buffered pickup is dropped, and
        // the read must show 0 rather than Alpha's count.
        Check(pending.PendingCount == 0 && pendingKnowledge.Get(pet.Id).Souls == 0,
            "Prior-session pending events leaked");

        // Snapshot promotion must not discard the timestamps already recorded.
        var liveKnowledge = new PetKnowledge(null, false, false);
        liveKnowledge.UseCharacter("Alpha", 0);
        // With server 0 the sync and pickup land in provisional storage; moving to 1001 promotes
        // them.
        liveKnowledge.ApplyAuthoritativeSync([new(pet.Id, 1, 1)], start);
        liveKnowledge.AddSouls(pet.Soul, 1, start.AddMilliseconds(1));
        liveKnowledge.UseCharacter("Alpha", 1001);
        Check(liveKnowledge.LastSync == start && liveKnowledge.LastObservation == start.AddMilliseconds(1),
            "Promotion lost observation metadata");
        liveKnowledge.ApplyAuthoritativeSync([new(pet.Id, 1, 0)], start);
        // This snapshot is not newer than the promoted pickup, so it is refused and the count
        // stays at 6 plus 1.
        Check(liveKnowledge.Get(pet.Id).Souls == 7, "Old snapshot overwrote promoted pickup");

        // A level-0 pet in a snapshot still carries souls, and pets missing from the snapshot
        // must not keep a previously set value.
        var level0Knowledge = new PetKnowledge(null, false, false);
        level0Knowledge.UseCharacter("Zero", 1001);
        var firstPrefetch = level0Knowledge.Catalog.Pets[0];
        var ignoredPrefetch = level0Knowledge.Catalog.Pets[1];
        level0Knowledge.Set(ignoredPrefetch.Id, 3);
        // Only the first pet is in this snapshot, at level 0 with 2 inside; the second pet's
        // earlier value of 3 must be cleared to 0.
        level0Knowledge.ApplyAuthoritativeSync([new(firstPrefetch.Id, 0, 2)], start.AddMinutes(5));
        Check(level0Knowledge.Get(firstPrefetch.Id).Souls == 2 &&
              level0Knowledge.Get(ignoredPrefetch.Id).Souls == 0,
              "Level-0 souls from the snapshot were not applied");

        // A captured login message run through the real decoder.
        using var fixture = typeof(App).Assembly.GetManifestResourceStream("AionDropTracker.testdata.pet-sync-0090.hex")!;
        using var reader = new StreamReader(fixture);
        var capture = new PacketDecoder();
        // The decoder is given a fixed replay identity so that observations can be built without a
        // live session.
        capture.SetReplayIdentity(71, "Alpha", 1);
        var captured = new List<PetObservation>();
        capture.PetObserved += captured.Add;
        capture.DecodeMessageForTest(Convert.FromHexString(reader.ReadToEnd().Trim()));
        // Decoding the login message alone must emit nothing; the snapshot is held until
        // FlushPetSnapshot.
        Check(captured.Count == 0, "A login snapshot must wait for the profile of this login");
        capture.FlushPetSnapshot();
        Check(captured.Count == 1 && captured[0].Snapshot.Length == 102 &&
              captured[0].Snapshot.Count(v => v.Level == 0) == 20,
            "Captured snapshot did not reach ordered path");

        // Sizes stored as 7-bit varints must not merge entries into one poisoned row.
        using (var varint = typeof(App).Assembly.GetManifestResourceStream("AionDropTracker.testdata.pet-sync-0090-varint.hex")!)
        using (var varintReader = new StreamReader(varint))
        {
            // A separate decoder keeps this capture's state apart from the one used for the
            // inventory checks below.
            var renamed = new PacketDecoder();
            renamed.SetReplayIdentity(71, "rwnd", 13);
            var renamedCaptured = new List<PetObservation>();
            renamed.PetObserved += renamedCaptured.Add;
            renamed.DecodeMessageForTest(Convert.FromHexString(varintReader.ReadToEnd().Trim()));
            renamed.DecodeMessageForTest(Convert.FromHexString("3336B20C5E81C128370472776E64FE0810000000022D000000FF050000FF0500002D000000"));
            // Both messages together must give exactly one observation. Its OwnId of 1586 differs
            // from the replay id 71, so it has to come from the second message, which shows the
            // held snapshot took the later profile.
            Check(renamedCaptured.Count == 1 && renamedCaptured[0].Snapshot.Length == 141 &&
                  renamedCaptured[0].Snapshot.Contains(new(1002, 0, 2)) && renamedCaptured[0].OwnId == 1586 &&
                  renamedCaptured[0].Epoch == renamed.PetIdentityEpoch && renamedCaptured[0].Server == 2302,
                $"Login snapshot before the profile: {renamedCaptured.Count} {renamedCaptured.FirstOrDefault()?.Snapshot?.Length} id={renamedCaptured.FirstOrDefault()?.OwnId}");
        }

        // An unknown pet or level must not invalidate the known entries of the same snapshot.
        List<byte> unknownRank = [0, 0x90, 0x13, 5, 0, 0, 2];
        foreach (uint value in new uint[] { 1002, 1002, 2, 1500, 1500, 4 })
            unknownRank.AddRange(BitConverter.GetBytes(value));
        unknownRank.Add(1);
        unknownRank.AddRange(BitConverter.GetBytes(1002u));
        unknownRank.AddRange(BitConverter.GetBytes(40u));
        Check(PacketDecoder.TryPetKnowledgeSync(unknownRank.ToArray(), out var cleaned) && cleaned.Length == 2 &&
              cleaned.Any(v => v.PetId == 1500 && v.Level == 4),
              "A future pet or level rejected the whole snapshot");
        // A body that shares the leading bytes but does not fit the expected layout must be
        // refused outright.
        Check(!PacketDecoder.TryPetKnowledgeSync(Convert.FromHexString("00900102030402E9030000EA030000010000000300000000"), out _),
            "A foreign 00 90 passed as a pet snapshot");

        // A 21-byte message: three leading bytes, a ushort at offset 10, the soul id at offset 13
        // and a uint count of 1 at offset 17.
        var bodyBytes = new byte[17 + 4]; bodyBytes[0] = 0x1B; bodyBytes[1] = 0x56; bodyBytes[2] = 1;
        BitConverter.GetBytes((ushort)12).CopyTo(bodyBytes, 10);
        BitConverter.GetBytes(pet.Soul).CopyTo(bodyBytes, 13);
        BitConverter.GetBytes(1u).CopyTo(bodyBytes, 17);
        capture.DecodeMessageForTest(bodyBytes);
        capture.DecodeMessageForTest(bodyBytes);
        // The identical body is decoded twice, but only one pickup may follow the flushed
        // snapshot, with a higher sequence and a count of 1.
        Check(captured.Count == 2 && captured[1].Sequence > captured[0].Sequence &&
              captured[1].Count == 1, "Inventory duplicate/order handling failed");

        // A unique folder under the app directory keeps this run's cache files apart from other
        // runs.
        var folder = Path.Combine(AppContext.BaseDirectory, "pet-fixtures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "pets.json");
        // The cache is written in the flat layout keyed by "name|server" so that loading it tests
        // the migration path.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
            new Dictionary<string, Dictionary<int, PetState>> { ["Alpha|1001"] = new() { [pet.Id] = new() { Souls = 18, Pinned = true } } }));
        var restarted = new PetKnowledge(path, false, true);
        restarted.UseCharacter("Alpha", 1001);
        Check(restarted.Get(pet.Id).Souls == 18 && restarted.Get(pet.Id).Pinned, "Legacy cache migration failed");
        restarted.ApplyAuthoritativeSync(new[] { new PacketDecoder.PetKnowledgeValue(pet.Id, 1, 14) }, start);
        restarted.AddSouls(pet.Soul, 1, start.AddMilliseconds(1));
        var afterRestart = new PetKnowledge(path, false, true);
        afterRestart.UseCharacter("Alpha", 1001);
        // A level-1 sync with 14 inside gives 19 (just as 1 inside gave 6 earlier), and the pickup
        // makes 20; both values and both timestamps must survive a reload.
        Check(afterRestart.Get(pet.Id).Souls == 20 && afterRestart.LastSync == start &&
              afterRestart.LastObservation == start.AddMilliseconds(1), "Restart lost values/timestamps");
        // Only the text before the colon is compared, because the cached label ends with a
        // timestamp.
        Check(afterRestart.SyncStatus.StartsWith(Lang.L("petSyncCached","").Split(':')[0]), "Restart claims live confirmation");
        foreach (var earlierPin in afterRestart.Catalog.Pets.Take(3)) afterRestart.Pin(earlierPin.Id, true);
        // The pause makes the last pin's time differ from the earlier ones, so the overlay order
        // reflects the newest pin.
        Thread.Sleep(20);
        var lastPin = afterRestart.Catalog.Pets.Last(); afterRestart.Pin(lastPin.Id, true);
        // The overlay lists the most recently pinned pet first.
        Check(afterRestart.OverlayPets().FirstOrDefault()?.Id == lastPin.Id,
            "A newly pinned pet did not reach the overlay");
        var reloadedPins = new PetKnowledge(path, false, true);
        reloadedPins.UseCharacter("Alpha", 1001);
        Check(reloadedPins.Get(lastPin.Id).Pinned && reloadedPins.OverlayPets().FirstOrDefault()?.Id == lastPin.Id,
            "Pin order lost on restart");

        // Save failure is NOT reported as saved: point the cache at a directory path.
        var writeFailure = new PetKnowledge(folder, false, true);
        writeFailure.UseCharacter("Alpha", 1001); writeFailure.Set(pet.Id, 1);
        Check(writeFailure.CacheWriteFailed, "Failed persistence reported as saved");
        var corrupt = Path.Combine(folder, "corrupt.json"); File.WriteAllText(corrupt, "not-json");
        var preserving = new PetKnowledge(corrupt, false, true);
        preserving.UseCharacter("Alpha", 1001); preserving.Set(pet.Id, 1);
        // A cache that cannot be parsed is reported as a write failure and left unchanged on disk
        // rather than replaced.
        Check(preserving.CacheWriteFailed && File.ReadAllText(corrupt) == "not-json", "Unreadable cache overwritten");

        // Each step measures how long an empty item queued at Normal priority takes to run; the
        // await only completes while the calling thread's dispatcher is processing its queue.
        var times = new List<double>();
        for (int i=0;i<50;i++)
        {
            var clock = Stopwatch.StartNew();
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => times.Add(clock.Elapsed.TotalMilliseconds), DispatcherPriority.Normal);
        }
        // With 50 samples the median is the 26th sorted value, at index 25.
        Console.WriteLine($"Pet synchronization PASS: ordering, duplicates, stale snapshots, identity/session/server isolation, switching, decoder capture/inventory, cache migration/restart/write failure. UI dispatch n={times.Count} medianMs={times.Order().ElementAt(times.Count/2):F3} maxMs={times.Max():F3}");
        Console.WriteLine("Fixture directory (synthetic data only): " + folder);
    }
    /// <summary>
    /// Throwing ends Run at the first failed check, and the message names the broken rule.
    /// </summary>
    internal static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
}
