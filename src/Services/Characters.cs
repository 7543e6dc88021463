/*
 * Keeps a per-character ledger of currencies and timed resource counts in a JSON file, loaded once
 * into the shared list `All` when the class is first used, with duplicate rows merged and the
 * result written back. `Update` records currency readings and can turn an unknown server (0) into
 * a confirmed one, either from a single remembered server or by adopting a provisional server-0
 * row. `ObserveResources` merges timestamped readings into a `CharacterResources` record, judging
 * staleness separately for each resource kind, then saves and logs. Every read or change of `All`
 * happens under `lock(All)`, and each change is followed by `Save`, which replaces the file as a
 * whole.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

/// <summary>Per-character ledger stored under <c>%LOCALAPPDATA%\DBAion2\</c>. An equal name on another server is a different identity; <see cref="Current"/> is the last character name seen.</summary>
internal static class Characters
{
    /// <summary>
    /// Ids compared against incoming entry ids in `ObserveResources`; the abyss id is also tested
    /// there as the literal 3.
    /// </summary>
    private const int ShugoId = 1;
    private const int AbyssId = 3;
    private const int ExpeditionId = 4;
    private const int InvasionId = 8;
    private const int AetherId = 60000001;
    private const int CompletionScrollsNormalId = 60000009;
    private const int CompletionScrollsHardId = 60000010;
    private const int AwakeningId = 80000001;

    /// <summary>
    /// Set by `Activate` and `Update` and never cleared here; it is not part of the saved file.
    /// </summary>
    internal static string Current { get; set; }
    internal sealed class Entry
    {
        public string Name { get; set; } = "";
        public int Server { get; set; }
        /// <summary>
        /// Built from the exact stored name, so "2301|Ainura" and "2301|ainura" are different keys.
        /// </summary>
        public string Key => $"{Server}|{Name}";
        /// <summary>
        /// A null value means unknown and stays distinct from a known zero; the self-test checks
        /// that unknown values are never turned into 0.
        /// </summary>
        public uint? Kinah { get; set; }
        public uint? Engraved { get; set; }
        public uint? Aether { get; set; }
        public CharacterResources? Resources { get; set; }
        /// <summary>
        /// Base and bonus are the parts `ObserveResources` adds up to recompute `Aether`;
        /// `AetherSeen` decides which duplicate row's aether values win at load.
        /// </summary>
        public uint? AetherBase { get; set; }
        public uint? AetherBonus { get; set; }
        public System.DateTimeOffset? AetherSeen { get; set; }
        /// <summary>
        /// The newest `Seen` picks the surviving row among duplicates in `Read`, `Find` and
        /// `Update`.
        /// </summary>
        public System.DateTimeOffset Seen { get; set; }
        public bool Pinned { get; set; }
        public int Order { get; set; }
        public string Memo { get; set; } = "";
    }
    private static readonly string FilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DBAion2", "characters.json");

    /// <summary>
    /// Runs `Read` once on first use of the class; all later access goes through this same list
    /// instance.
    /// </summary>
    internal static readonly List<Entry> All = Read();

    private static List<Entry> Read()
    {
        // In smoke mode nothing is loaded, and `Save` likewise writes nothing.
        if (App.Smoke) return [];
        App.RecordUserDataRead();
        try
        {
            // A missing or unparsable file throws into the outer catch, and a JSON `null` yields
            // an empty list.
            var loaded = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
            // Rows whose name fails `CleanName` are dropped, and rows with the same case-sensitive
            // name and server collapse into one; for example, rows seen at 10:00 and 11:00 keep
            // the 11:00 row and fill its gaps from the other.
            var all = loaded.Where(e => PacketDecoder.CleanName(e.Name))
                .GroupBy(e => (e.Name, e.Server)).Select(g =>
                {
                    var entry = g.OrderByDescending(e => e.Seen).First();
                    // The four aether fields are copied together from the row with the latest
                    // `AetherSeen`, so the base, bonus and total always come from one reading.
                    var latestAether = g.Where(e => e.AetherSeen.HasValue).OrderByDescending(e => e.AetherSeen!.Value).FirstOrDefault();
                    if (latestAether is not null)
                    {
                        entry.Aether = latestAether.Aether;
                        entry.AetherBase = latestAether.AetherBase;
                        entry.AetherBonus = latestAether.AetherBonus;
                        entry.AetherSeen = latestAether.AetherSeen;
                    }
                    // Kinah and Engraved are kept "first non-null in arrival order".
                    entry.Resources ??= g.Where(e => e.Resources is not null).OrderByDescending(e => e.Resources!.AetherObservedAt ?? e.Resources.ObservedAt).Select(e => e.Resources!).FirstOrDefault();
                    entry.Kinah ??= g.Select(e => e.Kinah).FirstOrDefault(x => x is not null);
                    entry.Engraved ??= g.Select(e => e.Engraved).FirstOrDefault(x => x is not null);
                    // Pinned if any duplicate was pinned, ordered by the smallest `Order`, and
                    // keeping the first non-empty memo.
                    entry.Pinned |= g.Any(e => e.Pinned);
                    entry.Order = g.Min(e => e.Order);
                    if (string.IsNullOrEmpty(entry.Memo)) entry.Memo = g.Select(e => e.Memo).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
                    return entry;
                }).ToList();
            // Writes the merged list back so the file matches memory; a failed write is ignored
            // and the merged list is still returned.
            try { WriteAtomic(all); } catch { }
            return all;
        }
        catch
        {
            // Any load failure keeps a copy as `.broken`, replacing an earlier copy, and starts
            // with an empty list that the next `Save` writes over the original file.
            try { if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".broken", true); } catch { }
            return [];
        }
    }
    /// <summary>
    /// Serializing under the lock keeps other threads from changing the list mid-write; errors are
    /// swallowed, so memory can be ahead of disk.
    /// </summary>
    internal static void Save() { if (App.Smoke) return; lock (All) try { WriteAtomic(All); } catch { } }
    private static void WriteAtomic(List<Entry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous `characters.json` whole.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(entries));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>Selects a character by name without creating an entry.</summary>
    internal static void Activate(string name) { if (!string.IsNullOrWhiteSpace(name)) Current = name; }

    /// <summary>Finds the exact (name, server) identity without ever collapsing duplicate names. Server 0 is matched only by entries with server 0, not as a wildcard.</summary>
    internal static Entry? Find(string name, int server)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The name match ignores case, and among duplicates the most recently seen row wins.
        lock (All) return All.Where(e => string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase) && (server > 0 ? e.Server == server : e.Server == 0))
            .OrderByDescending(e => e.Seen).FirstOrDefault();
    }

    /// <summary>
    /// Returns a positive server unchanged; for 0 it returns the only positive server that carries
    /// the name (ignoring case), otherwise 0. Rows on 2302 alone give 2302, while rows on 2301 and
    /// 2302 give 0. `Take(2)` is enough to tell one server from several.
    /// </summary>
    internal static int ResolveServer(string name, int server)
    {
        if (server > 0) return server;
        if (string.IsNullOrWhiteSpace(name)) return 0;
        lock (All)
        {
            var servers = All.Where(e => string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase) && e.Server > 0)
                .Select(e => e.Server).Distinct().Take(2).ToArray();
            return servers.Length == 1 ? servers[0] : 0;
        }
    }

    internal static void Update(string name, int server, uint? kinah, uint? engraved, uint? aether = null)
    {
        if (!PacketDecoder.CleanName(name)) return;
        // The name becomes current even when the call stores nothing.
        Current = name;
        server = ResolveServer(name, server);
        // A call with no values only selects the character and creates no row.
        if (kinah is null && engraved is null && aether is null) return;
        lock (All)
        {
            // Here the name must match case-sensitively, unlike in `Find`.
            var e = All.Where(e => e.Name == name && e.Server == server).OrderByDescending(e => e.Seen).FirstOrDefault();
            // A confirmed server adopts a provisional server-0 row only when no confirmed row carries the name.
            if (e is null && server > 0 && !All.Any(x => x.Name == name && x.Server > 0))
                e = All.Where(x => x.Name == name && x.Server == 0).OrderByDescending(x => x.Seen).FirstOrDefault();
            // A new row keeps server 0 until the next line confirms it.
            if (e is null) All.Add(e = new Entry { Name = name });
            if (server > 0) e.Server = server;
            if (kinah is not null) e.Kinah = kinah;
            if (engraved is not null) e.Engraved = engraved;
            if (aether is not null) e.Aether = aether;
            // Currency readings are stamped with the current time, unlike resource readings, which
            // carry their own observation time.
            if (aether is not null) e.AetherSeen = System.DateTimeOffset.UtcNow;
            e.Seen = System.DateTimeOffset.UtcNow;
        }
        // Called outside the lock because `Save` takes the lock itself.
        Save();
    }

    /// <summary>
    /// Returns true only when something was stored.
    /// </summary>
    internal static bool ObserveResources(string name, int server, ContentsResourceReader.Update observation)
    {
        // Rejects names that fail `CleanName`, server 0 (resources never create provisional rows),
        // and readings stamped more than one minute in the future.
        if (!PacketDecoder.CleanName(name) || server <= 0 || observation.ObservedAt > System.DateTimeOffset.UtcNow.AddMinutes(1)) return false;
        // A reading with no known id carrying a base or bonus stops here, before any row is
        // created.
        if (!observation.Entries.Any(item => (item.Base.HasValue || item.Bonus.HasValue) && ContentsTicketCatalog.IsKnown(item.Id))) return false;
        bool changed = false;
        lock (All)
        {
            // Matches the name ignoring case and takes the first matching row.
            var character = All.FirstOrDefault(e => string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase) && e.Server == server);
            if (character is null) All.Add(character = new Entry { Name = name, Server = server });
            // Changes build new copies with `with`; the character receives the final copy only
            // when something changed.
            var resources = character.Resources ?? new CharacterResources();
            // Existing dungeon counts are keyed by id, with a null id mapped to -1.
            var dungeons = resources.Dungeons.ToDictionary(x => x.DungeonId ?? -1);
            foreach (var item in observation.Entries)
            {
                // `IsNewer` accepts an equal timestamp, so repeating a reading with the same time
                // overwrites it.
                if (item.Id == 3 && (item.Base.HasValue || item.Bonus.HasValue)
                    && IsNewer(resources.AbyssObservedAt, observation))
                {
                    resources = resources with
                    {
                        AbyssSeconds = item.Base ?? resources.AbyssSeconds,
                        AbyssBonusSeconds = item.Bonus ?? resources.AbyssBonusSeconds,
                        AbyssObservedAt = observation.ObservedAt,
                        ObservedAt = observation.ObservedAt,
                        Source = observation.Source
                    };
                    changed = true;
                    continue;
                }
                // Any aether reading with a base is handled here and skipped only when strictly
                // older. The total is the base plus a bonus (this one, the character's earlier
                // one, the stored extra, or 0), capped at `uint.MaxValue`; a bonus of 25 followed
                // by a base of 45 gives 70.
                if (item.Id == AetherId && item.Base is uint rawTotal)
                {
                    if (resources.AetherObservedAt.HasValue && observation.ObservedAt < resources.AetherObservedAt.Value) continue;
                    character.AetherBase = rawTotal;
                    if (item.Bonus.HasValue) character.AetherBonus = item.Bonus;
                    character.Aether = (uint)System.Math.Min(uint.MaxValue, (ulong)rawTotal + (character.AetherBonus ?? resources.AetherExtra ?? 0));
                    character.AetherSeen = observation.ObservedAt;
                    resources = resources with
                    {
                        AetherBase = rawTotal,
                        AetherExtra = item.Bonus ?? resources.AetherExtra,
                        AetherDelta = observation.Delta,
                        AetherObservedAt = observation.ObservedAt,
                        ObservedAt = observation.ObservedAt,
                        Source = observation.Source
                    };
                    changed = true;
                    continue;
                }
                switch (item.Id)
                {
                    // Only a bonus-only aether reading reaches this case, because readings with a
                    // base continued above.
                    case AetherId when (item.Base.HasValue || item.Bonus.HasValue) && IsNewer(resources.AetherObservedAt, observation):
                        if (item.Base.HasValue) character.AetherBase = item.Base;
                        if (item.Bonus.HasValue) character.AetherBonus = item.Bonus;
                        // The total is recomputed only when a base is already known, so a first
                        // bonus-only reading leaves `Aether` null.
                        if (character.AetherBase is uint aetherBase)
                        {
                            character.Aether = (uint)System.Math.Min(uint.MaxValue, (ulong)aetherBase + (character.AetherBonus ?? resources.AetherExtra ?? 0));
                            character.AetherSeen = observation.ObservedAt;
                        }
                        resources = resources with { AetherBase = character.AetherBase ?? resources.AetherBase, AetherExtra = character.AetherBonus ?? resources.AetherExtra, AetherDelta = observation.Delta, AetherObservedAt = observation.ObservedAt, ObservedAt = observation.ObservedAt, Source = observation.Source };
                        changed = true;
                        break;
                    // Each kind has its own timestamp, so a reading can be stale for one kind and
                    // fresh for another in the same update.
                    case ShugoId when (item.Base.HasValue || item.Bonus.HasValue) && IsNewer(resources.ShugoObservedAt, observation):
                        resources = resources with { ShugoKeys = MergeCount(resources.ShugoKeys, item), ShugoObservedAt = observation.ObservedAt,
                            ObservedAt = observation.ObservedAt, Source = observation.Source };
                        changed = true;
                        break;
                    case ExpeditionId when (item.Base.HasValue || item.Bonus.HasValue) && IsNewer(resources.NightmareObservedAt, observation):
                        resources = resources with { Nightmare = MergeCount(resources.Nightmare, item), NightmareObservedAt = observation.ObservedAt,
                            ObservedAt = observation.ObservedAt, Source = observation.Source };
                        changed = true;
                        break;
                    case InvasionId when (item.Base.HasValue || item.Bonus.HasValue) && IsNewer(resources.InvasionObservedAt, observation):
                        resources = resources with { Invasion = MergeCount(resources.Invasion, item), InvasionObservedAt = observation.ObservedAt,
                            ObservedAt = observation.ObservedAt, Source = observation.Source };
                        changed = true;
                        break;
                    // The staleness check sits inside the case, so a stale reading still matches
                    // here and is dropped rather than reaching `default`.
                    case AwakeningId when (item.Base.HasValue || item.Bonus.HasValue):
                        if (IsNewer(resources.AwakeningObservedAt, observation))
                        {
                            resources = resources with { Awakening = MergeCount(resources.Awakening, item), AwakeningObservedAt = observation.ObservedAt,
                                ObservedAt = observation.ObservedAt, Source = observation.Source };
                            changed = true;
                        }
                        break;
                    case CompletionScrollsNormalId when (item.Base.HasValue || item.Bonus.HasValue):
                        if (IsNewer(resources.CompletionScrollsNormalObservedAt, observation))
                        {
                            resources = resources with { CompletionScrollsNormal = item.Base ?? resources.CompletionScrollsNormal,
                                CompletionScrollsNormalBonus = item.Bonus ?? resources.CompletionScrollsNormalBonus,
                                CompletionScrollsNormalObservedAt = observation.ObservedAt, ObservedAt = observation.ObservedAt,
                                Source = observation.Source };
                            changed = true;
                        }
                        break;
                    case CompletionScrollsHardId when (item.Base.HasValue || item.Bonus.HasValue):
                        if (IsNewer(resources.CompletionScrollsHardObservedAt, observation))
                        {
                            resources = resources with { CompletionScrollsHard = item.Base ?? resources.CompletionScrollsHard,
                                CompletionScrollsHardBonus = item.Bonus ?? resources.CompletionScrollsHardBonus,
                                CompletionScrollsHardObservedAt = observation.ObservedAt, ObservedAt = observation.ObservedAt,
                                Source = observation.Source };
                            changed = true;
                        }
                        break;
                    default:
                        // Known ids that failed their case guard (no value, or stale, including
                        // the abyss id) end here and are never stored as dungeon counts.
                        if (item.Id is ShugoId or ExpeditionId or InvasionId
                            or AwakeningId or CompletionScrollsNormalId
                            or CompletionScrollsHardId or AetherId or AbyssId)
                            break;
                        if ((!item.Base.HasValue && !item.Bonus.HasValue) || !ContentsTicketCatalog.IsKnown(item.Id)) break;
                        // Skipped only when strictly older than that dungeon's stored time; a
                        // stored count without a time is always replaced.
                        if (dungeons.TryGetValue(item.Id, out var existing) && existing.ObservedAt is {} existingTime && observation.ObservedAt < existingTime) break;
                        var catalog = ContentsTicketCatalog.Find(item.Id);
                        // The name and translations come from the catalog, and the count merges
                        // with the earlier one.
                        dungeons[item.Id] = new DungeonEntryCount(item.Id, catalog.Name, MergeCount(existing?.Count, item), catalog.Ru, catalog.En, observation.ObservedAt);
                        changed = true;
                        break;
                }
            }
            // The dungeon list is rebuilt, sorted by id, only when something changed.
            if (changed) resources = resources with { Dungeons = [.. dungeons.Values.OrderBy(x => x.DungeonId)] };
            // The combined field is the saturating total of normal and hard scrolls; either one unknown leaves it unknown.
            CharacterResources display = resources with
            {
                CompletionScrolls = resources.CompletionScrollsNormal is uint normal && resources.CompletionScrollsHard is uint hard
                    ? (uint)System.Math.Min(uint.MaxValue, (ulong)normal + hard)
                    : null,
                CompletionScrollsBonus = resources.CompletionScrollsNormal is null || resources.CompletionScrollsHard is null
                    ? null
                    : (uint)System.Math.Min(uint.MaxValue, (ulong)(resources.CompletionScrollsNormalBonus ?? 0) + (resources.CompletionScrollsHardBonus ?? 0))
            };
            resources = display;
            // The combined fields are computed on every call but stored only together with a real
            // change.
            if (changed)
            {
                character.Resources = resources;
                // `Seen` takes the observation's own time, not the current clock time.
                character.Seen = observation.ObservedAt;
            }
        }
        if (changed)
        {
            // Saving and logging happen outside the lock; `Find` takes the lock again to read what
            // was stored.
            Save();
            var saved = Find(name, server);
            ResourceDiagnostics.Write($"stored server={server} changed=True aether={saved?.Resources?.AetherDisplay(saved.Aether) ?? "unknown"} source={observation.Source}");
        }
        return changed;
    }

    private static bool IsNewer(System.DateTimeOffset? prior, ContentsResourceReader.Update incoming)
        => !prior.HasValue || incoming.ObservedAt >= prior.Value;
    private static ResourceCount? MergeCount(ResourceCount? old, ContentsResourceReader.Entry incoming)
        => new(incoming.Base ?? old?.Current, null, incoming.Bonus ?? old?.Bonus);

    /// <summary>
    /// Runs the identity and merge scenarios against an emptied `All` and throws on the first
    /// failed expectation; the earlier contents are restored in `finally`.
    /// </summary>
    internal static void ResourceIdentitySelfTest()
    {
        List<Entry> saved;
        // The contents are copied before clearing, so the restore puts back the same entries.
        lock (All) { saved = All.ToList(); All.Clear(); }
        try
        {
            var seen = System.DateTimeOffset.UtcNow.AddSeconds(-2);
            All.Add(new Entry { Name = "UniqueServer", Server = 2302, Seen = seen });
            if (ResolveServer("UniqueServer", 0) != 2302 || ResolveServer("UniqueServer", 2301) != 2301)
                throw new System.Exception("Current identity did not resolve its unique remembered server or overrode a confirmed server");
            All.Add(new Entry { Name = "UniqueServer", Server = 2301, Seen = seen });
            if (ResolveServer("UniqueServer", 0) != 0)
                throw new System.Exception("Ambiguous remembered servers invented a current identity");
            // Kinah must land on a new server-0 row, because two remembered servers leave the
            // identity unresolved.
            Update("UniqueServer", 0, 999u, null);
            if (Find("UniqueServer", 0)?.Kinah is not 999u || Find("UniqueServer", 2301)?.Kinah is not null || Find("UniqueServer", 2302)?.Kinah is not null)
                throw new System.Exception("Unknown currency identity overwrote an arbitrary confirmed server");
            Update("Fresh", 0, 100u, null);
            Update("Fresh", 2301, 200u, null);
            if (All.Count(e => e.Name == "Fresh") != 1 || Find("Fresh", 2301)?.Kinah is not 200u)
                throw new System.Exception("Provisional character row stayed a twin");
            // An update with no entries must be rejected and must not create a row.
            var unsafe1 = new ContentsResourceReader.Update(12, 97, seen, [], null, "contents-ticket-update");
            if (ObserveResources("EmptyWallet", 2302, unsafe1) || Find("EmptyWallet", 2302) is not null)
                throw new System.Exception("Unknown wallet update created an empty character with a fictitious timestamp");
            lock (All)
            {
                All.Add(new Entry { Name = "SameName", Server = 2301, Aether = 385, AetherSeen = seen, Seen = seen });
                All.Add(new Entry { Name = "SameName", Server = 2302, Aether = 650, AetherSeen = seen.AddSeconds(1), Seen = seen.AddSeconds(1) });
            }
            if (Find("SameName", 2301)?.Aether is not 385u || Find("SameName", 2302)?.Aether is not 650u || Find("SameName", 2303) is not null)
                throw new System.Exception("Aether restore crossed server identity or invented an unknown character value");
            // A reading of zero must be stored as a known 0, not as unknown.
            var first = new ContentsResourceReader.Update(12, 97, seen, [new(ShugoId, 0, 0)], 0, "self-test");
            if (!ObserveResources("Ainura", 2301, first) || Find("Ainura", 2301)?.Resources?.ShugoKeys?.Current is not 0u || Find("Ainura", 2302) is not null)
                throw new System.Exception("Known zero or server-scoped resource identity failed");
            // A reading one second older than the stored one must be ignored.
            var stale = first with { ObservedAt = seen.AddSeconds(-1), Entries = [new(ShugoId, 5, 0)] };
            if (ObserveResources("Ainura", 2301, stale) || Find("Ainura", 2301)?.Resources?.ShugoKeys?.Current is not 0u)
                throw new System.Exception("Stale resource update overwrote a newer known zero");
            if (Find("Ainura", 2301)?.Resources?.Nightmare is not null)
                throw new System.Exception("Unknown resource was converted to zero");
            // A bonus-only reading has no invented base, and a later base-only reading keeps that known bonus.
            var bonusFirst = first with { Entries = [new(ExpeditionId, null, 5), new(AetherId, null, 25)] };
            if (!ObserveResources("Partial", 2301, bonusFirst) || Find("Partial", 2301) is not { Aether: null, AetherBase: null, AetherBonus: 25 }
                || Find("Partial", 2301)?.Resources is not { Nightmare: { Current: null, Bonus: 5 } })
                throw new System.Exception("Bonus-only resources fabricated an unknown base or lost their known bonus");
            // The later base-only reading must keep the earlier bonus, which gives an aether total
            // of 45 + 25 = 70.
            var baseObserved = first with { ObservedAt = seen.AddSeconds(1), Entries = [new(ExpeditionId, 14, null), new(AetherId, 45, null)] };
            if (!ObserveResources("Partial", 2301, baseObserved) || Find("Partial", 2301) is not { Aether: 70, AetherBase: 45, AetherBonus: 25 }
                || Find("Partial", 2301)?.Resources is not { Nightmare: { Current: 14, Bonus: 5 } })
                throw new System.Exception("Partial resource merge lost known base/bonus values");
        }
        finally
        {
            // Runs even when a check throws, so the real list is never left replaced by test rows.
            lock (All) { All.Clear(); All.AddRange(saved); }
        }
    }

    internal static void Remove(Entry entry)
    {
        // `Entry` does not override equality, so only that exact instance is removed; an entry not
        // in the list changes nothing, but the list is still saved.
        lock (All) All.Remove(entry);
        Save();
    }
}
