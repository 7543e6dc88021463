/*
 * Tracks collected pet souls for each character and saves them to a local JSON cache. The
 * constructor loads the embedded pet and NPC catalogs, then reads the cache in one of three
 * layouts into a map keyed by "name|server"; _states is the current character's dictionary inside
 * that map. UseCharacter switches that dictionary, authoritative snapshots overwrite every catalog
 * pet, and pickups add souls, with observation timestamps rejecting data older than what is
 * already stored. Most mutators end in Save, which writes the whole cache through a temp file and
 * raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

/// <summary>Characterized pet metadata & per-character offline soul progress.</summary>
// Souls = bucket-native count: 0–4 Level-0, 5–29 Lvl1(+5), 30–104 Lvl2(+30), ≥105 Max.
// Authoritative snapshots place SoulsInsideLevel inside the current bucket
// (Lv0 = inside, Lvl1 = 5 + inside, Lvl2 = 30 + inside); missing rows reset to 0.
internal sealed class PetKnowledge {
    private readonly string _file;
    private readonly bool _logSoulChanges;
    private readonly bool _fixtureStorage;
    /// <summary>
    /// True only after an authoritative snapshot in the current session; manual edits and character
    /// switches clear it.
    /// </summary>
    private bool _confirmedThisSession;
    /// <summary>
    /// Set when an existing cache could not be parsed, so Save refuses to overwrite that file.
    /// </summary>
    private bool _cacheReadFailed;
    private readonly Dictionary<int, PetNpc> _npcs;
    /// <summary>
    /// The same dictionary object is stored in _characters under _characterKey, so edits here reach
    /// the cache without copying.
    /// </summary>
    private Dictionary<int, PetState> _states = new Dictionary<int, PetState>();
    private readonly Dictionary<string, Dictionary<int, PetState>> _characters = new Dictionary<string, Dictionary<int, PetState>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A key ending in "|0" means the server is not yet known; SyncStatus reports that state as
    /// pending.
    /// </summary>
    private string _characterKey = "unknown|0";
    private readonly Dictionary<string, PetCacheMetadata> _metadata = new Dictionary<string, PetCacheMetadata>(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    internal bool CacheWriteFailed { get; private set; }

    /// <summary>
    /// Null when the current character has no metadata yet, which lets the first snapshot or pickup
    /// always pass the age checks.
    /// </summary>
    internal DateTime? LastObservation => _metadata.GetValueOrDefault(_characterKey)?.ObservationAt;

    internal string SyncStatus {
        get {
            // Precedence is: pending server, then confirmed this session, then cached observation
            // time, then whether any legacy rows exist.
            if (_characterKey.EndsWith("|0", StringComparison.Ordinal)) return Lang.L("petSyncServerPending");
            if (_confirmedThisSession) return Lang.L("petSyncConfirmed", LastSync?.ToLocalTime().ToString("HH:mm:ss") ?? "");
            if (LastObservation is DateTime observed) return Lang.L("petSyncCached", observed.ToLocalTime().ToString("dd.MM HH:mm:ss"));
            return _states.Count > 0 ? Lang.L("petSyncLegacy") : Lang.L("petNotSynced");
        }
    }

    internal DateTime? LastSoulChangeAt { get; private set; }

    internal void PreviewRecent() {
        LastSoulChangeAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A change stamped in the future is hidden; a non-positive hideAfterSeconds shows it
    /// indefinitely. Example: changed 3 s ago with the default 5 gives true, and 5 s ago gives
    /// false.
    /// </summary>
    internal static bool ShowRecent(DateTime changed, DateTime now, int hideAfterSeconds = 5) {
        if (now < changed) return false;
        return hideAfterSeconds <= 0 || (now - changed).TotalSeconds < hideAfterSeconds;
    }

    internal DateTime? LastSync { get; private set; }

    internal PetCatalog Catalog { get; }

    internal PetNpc Npc(int id) => _npcs.GetValueOrDefault(id);

    internal int SourceCount => _npcs.Count;

    internal event Action Changed;

    internal IReadOnlyDictionary<int, PetState> States => _states;

    internal int? LastKilledPetId { get; private set; }

    /// <summary>
    /// Maps a killed NPC to the first catalog pet listing it; an unmatched NPC leaves the previous
    /// value in place.
    /// </summary>
    internal void KilledNpc(int npcId) {
        var pet = Catalog.Pets.FirstOrDefault(p => p.Npcs.Contains(npcId));
        if (pet != null) LastKilledPetId = pet.Id;
    }

    /// <summary>
    /// True only when the NPC sources have dungeon or instance places and none of kind "map"; a pet
    /// with no classified places returns false.
    /// </summary>
    internal bool DungeonOnly(PetDefinition pet) {
        var kinds = pet.Npcs.Where(_npcs.ContainsKey)
            .SelectMany(id => _npcs[id].Places)
            .Select(place => place.Kind)
            .Where(kind => kind == "map" || kind == "dungeon" || kind == "instance")
            .ToArray();
        return kinds.Length != 0 && !kinds.Contains("map");
    }

    /// <summary>
    /// Pinned pets come first, newest pin first by PinnedAt ticks, then the last killed pet;
    /// duplicates are dropped and at most three are returned. Calling Get here adds an empty state
    /// for every catalog pet that lacks one.
    /// </summary>
    internal IReadOnlyList<PetDefinition> OverlayPets() {
        return Catalog.Pets.Where(p => Get(p.Id).Pinned)
            .OrderByDescending(p => Get(p.Id).PinnedAt)
            .Concat(Catalog.Pets.Where(p => p.Id == LastKilledPetId))
            .DistinctBy(p => p.Id)
            .Take(3)
            .ToArray();
    }

    internal PetKnowledge(string file = null, bool logSoulChanges = true, bool fixtureStorage = false) {
        _fixtureStorage = fixtureStorage;
        if (fixtureStorage && string.IsNullOrWhiteSpace(file))
            throw new ArgumentException("Fixture storage requires an explicit isolated path");
        // Soul logging is turned off in smoke runs whatever the argument says.
        _logSoulChanges = logSoulChanges && !App.Smoke;

        static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

        // Both catalogs come from embedded resources, and a missing or unparsable resource throws,
        // so construction fails rather than running without catalogs.
        using (var catalog = typeof(PetKnowledge).Assembly.GetManifestResourceStream("AionDropTracker.pets.json") ?? throw new InvalidDataException("Pet catalog missing")) {
            Catalog = JsonSerializer.Deserialize<PetCatalog>(catalog, Json) ?? throw new InvalidDataException("Invalid pet catalog");
        }
        using (var sources = typeof(PetKnowledge).Assembly.GetManifestResourceStream("AionDropTracker.pet-npcs.json") ?? throw new InvalidDataException("Pet source catalog missing")) {
            var raw = JsonSerializer.Deserialize<Dictionary<int, JsonElement>>(sources, Json) ?? new Dictionary<int, JsonElement>();
            _npcs = raw.ToDictionary(pair => pair.Key, pair => new PetNpc(
                pair.Key,
                Text(pair.Value, "ru"),
                Text(pair.Value, "en"),
                pair.Value.TryGetProperty("lv", out var level) ? level.GetInt32() : 0,
                pair.Value.TryGetProperty("maps", out var maps)
                    ? maps.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                    : Array.Empty<string>(),
                Text(pair.Value, "grade"),
                pair.Value.TryGetProperty("places", out var places)
                    ? places.EnumerateArray().Select(x => new PetSourcePlace(Text(x, "kind"), Text(x, "slug"), Text(x, "name"))).ToArray()
                    : Array.Empty<PetSourcePlace>()));
        }

        // In smoke runs with no explicit path the file name is empty, and the branch below keeps
        // everything in memory.
        _file = file ?? (App.Smoke ? "" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "pets.json"));
        if (App.Smoke && !fixtureStorage) {
            _characters[_characterKey] = _states;
            return;
        }

        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(_file));
            var root = doc.RootElement;
            // Version 2 is the current document with per-character states and metadata.
            if (root.TryGetProperty("Version", out var version) && version.GetInt32() == 2) {
                var cache = JsonSerializer.Deserialize<PetCacheDocument>(root.GetRawText(), Json);
                foreach (var pair in cache.Characters) _characters[pair.Key] = pair.Value;
                foreach (var pair in cache.Metadata) _metadata[pair.Key] = pair.Value;
            } else if (root.ValueKind == JsonValueKind.Object && root.EnumerateObject().Any(x => int.TryParse(x.Name, out _))) {
                _states = JsonSerializer.Deserialize<Dictionary<int, PetState>>(root.GetRawText(), Json) ?? new Dictionary<int, PetState>();
                _characters["unknown|0"] = _states;
            } else {
                // Any other layout is read as a map from character key to pet states, with no
                // metadata.
                var characters = JsonSerializer.Deserialize<Dictionary<string, Dictionary<int, PetState>>>(root.GetRawText(), Json) ?? new Dictionary<string, Dictionary<int, PetState>>();
                foreach (var pair in characters) _characters[pair.Key] = pair.Value;
            }
        } catch (FileNotFoundException) {
        } catch (DirectoryNotFoundException) {
        } catch {
            _cacheReadFailed = true;
            CacheWriteFailed = true;
        }

        // Ensures _states exists and is registered under the starting key even when the cache had
        // no entry for it.
        if (!_characters.TryGetValue(_characterKey, out _states))
            _characters[_characterKey] = _states = new Dictionary<int, PetState>();
    }

    internal void UseCharacter(string name, int server) {
        if (!PacketDecoder.CleanName(name)) return;
        // A negative server is treated as 0, the pending marker.
        var key = $"{name}|{Math.Max(server, 0)}";
        if (string.Equals(key, _characterKey, StringComparison.OrdinalIgnoreCase)) return;
        _characterKey = key;

        // When a known server appears for a name that was tracked under "|0", its states are
        // copied into new PetState objects so the two keys do not share rows; metadata timestamps
        // are copied too. An existing entry for the new key is never overwritten.
        if (!_characters.ContainsKey(_characterKey) && server > 0 && _characters.TryGetValue(name + "|0", out var pending)) {
            _characters[_characterKey] = pending.ToDictionary(x => x.Key, x => new PetState {
                Souls = x.Value.Souls,
                Pinned = x.Value.Pinned,
                PinnedAt = x.Value.PinnedAt,
                Favorite = x.Value.Favorite
            });
            if (_metadata.TryGetValue(name + "|0", out var metadata))
                _metadata[_characterKey] = new PetCacheMetadata { SnapshotAt = metadata.SnapshotAt, ObservationAt = metadata.ObservationAt };
        }

        if (!_characters.TryGetValue(_characterKey, out _states))
            _characters[_characterKey] = _states = new Dictionary<int, PetState>();

        // Switching character clears the confirmation and per-session markers and raises Changed
        // without saving.
        _confirmedThisSession = false;
        LastSync = _metadata.GetValueOrDefault(_characterKey)?.SnapshotAt;
        LastKilledPetId = null;
        LastSoulChangeAt = null;
        Changed?.Invoke();
    }

    internal void InvalidateConfirmation() {
        if (!_confirmedThisSession) return;
        _confirmedThisSession = false;
        Changed?.Invoke();
    }

    internal void ApplyAuthoritativeSync(IReadOnlyList<PacketDecoder.PetKnowledgeValue> values, DateTime when) {
        when = when.ToUniversalTime();
        // A snapshot older than the last observation for this character is ignored, so stale data
        // cannot undo newer pickups.
        if (LastObservation is DateTime observed && when < observed) return;

        // ToDictionary throws if the snapshot repeats a PetId.
        var byPet = values.ToDictionary(x => x.PetId);
        foreach (var pet in Catalog.Pets) {
            var state = Get(pet.Id);
            if (byPet.TryGetValue(pet.Id, out var value)) {
                // Converts level plus souls inside the level to the cumulative count. Example:
                // level 1 with 12 inside gives 17; level 2 with 80 inside clamps to 105; any other
                // level gives 105.
                state.Souls = value.Level switch {
                    0 => Math.Clamp(value.SoulsInsideLevel, 0, Catalog.Obtain - 1),
                    1 => Math.Clamp(5 + value.SoulsInsideLevel, 5, 30),
                    2 => Math.Clamp(30 + value.SoulsInsideLevel, 30, 105),
                    _ => 105
                };
            } else {
                // A catalog pet absent from the snapshot is reset to zero souls.
                state.Souls = 0;
            }
        }

        LastSync = when;
        _confirmedThisSession = true;
        var metadata = Metadata();
        metadata.SnapshotAt = when;
        metadata.ObservationAt = when;
        Save();
    }

    /// <summary>
    /// Clamps the souls inside to the width of each level's bucket (4, 25, 75); any other level,
    /// including negative ones, becomes max. Example: (1, 40) gives (1, 25).
    /// </summary>
    internal static (int, int) ManualSouls(int level, int inside) {
        return level switch {
            0 => (0, Math.Clamp(inside, 0, 4)),
            1 => (1, Math.Clamp(inside, 0, 25)),
            2 => (2, Math.Clamp(inside, 0, 75)),
            _ => (3, 75)
        };
    }

    internal void SetLevel(int petId, int level, int inside) {
        _confirmedThisSession = false;
        var (manualLevel, manualInside) = ManualSouls(level, inside);
        // Example: level 1 with 25 inside stores 30; level 2 with 75 inside stores 105.
        Get(petId).Souls = manualLevel switch {
            0 => manualInside,
            1 => 5 + manualInside,
            2 => 30 + manualInside,
            _ => 105
        };
        Save();
    }

    internal bool AddSouls(int soulId, int count, DateTime? observedAt = null) {
        var pet = soulId > 0 ? Catalog.Pets.FirstOrDefault(p => p.Soul == soulId) : null;
        // Returns false for an unknown soul id, a non-positive count or an observation older than
        // the last one.
        if (pet == null || count <= 0) return false;

        var observed = (observedAt ?? DateTime.UtcNow).ToUniversalTime();
        if (LastObservation is DateTime last && observed < last) return false;
        Metadata().ObservationAt = observed;

        var state = Get(pet.Id);
        var before = state.Souls;
        LastKilledPetId = pet.Id;
        LastSoulChangeAt = DateTime.UtcNow;
        // The sum is done in long, so a very large count cannot overflow before the clamp to the
        // catalog's total.
        state.Souls = (int)Math.Clamp((long)state.Souls + count, 0L, (long)(Catalog.Obtain + Catalog.ToLevel2 + Catalog.ToLevel3));

        if (_logSoulChanges && state.Souls > before) {
            try {
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "pets.log");
                // Writes one line per soul gained. Example: going from 3 to 6 logs the values 4, 5
                // and 6. Log write errors are ignored.
                var lines = Enumerable.Range(before + 1, state.Souls - before)
                    .Select(value => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {pet.En} | {value}{Environment.NewLine}");
                File.AppendAllText(log, string.Concat(lines));
            } catch {
            }
        }

        Save();
        return true;
    }

    /// <summary>
    /// Creates and stores an empty state on first access, so callers always get an object they can
    /// mutate.
    /// </summary>
    internal PetState Get(int petId) {
        if (!_states.TryGetValue(petId, out var state))
            return _states[petId] = new PetState();
        return state;
    }

    internal void Set(int petId, int souls) {
        // Unlike AddSouls, this caps at a fixed 105 rather than at the catalog total.
        Get(petId).Souls = Math.Clamp(souls, 0, 105);
        _confirmedThisSession = false;
        Save();
    }

    internal void Favorite(int petId, bool favorite) {
        Get(petId).Favorite = favorite;
        Save();
    }

    internal void Pin(int petId, bool pinned) {
        var state = Get(petId);
        state.Pinned = pinned;
        // Ticks of the pin time order pinned pets in OverlayPets; unpinning resets the value to 0.
        state.PinnedAt = pinned ? DateTime.UtcNow.Ticks : 0L;
        Save();
    }

    /// <summary>
    /// Returns the level, souls into it, the bucket size and how many remain. Example: 17 souls
    /// gives (1, 12, 25, 13) and 40 gives (2, 10, 75, 65); 105 or more gives (3, 75, 75, 0).
    /// </summary>
    internal static (int Level, int Into, int Need, int Remaining) Progress(int souls) {
        souls = Math.Clamp(souls, 0, 105);
        if (souls < 5) return (0, souls, 5, 5 - souls);
        if (souls >= 105) return (3, 75, 75, 0);
        if (souls >= 30) return (2, souls - 30, 75, 75 - (souls - 30));
        return (1, Math.Max(0, souls - 5), 25, 25 - (souls - 5));
    }

    internal static string StateText(int souls) {
        // Below 5 souls the pet is shown as not obtained, with the count held and the count still
        // missing.
        if (souls < 5)
            return Lang.L("petNotObtained", Math.Clamp(souls, 0, 5), Math.Max(0, 5 - souls));
        var progress = Progress(souls);
        if (progress.Item1 == 3) return Lang.L("petMax");
        return Lang.L("petLevelProgress", progress.Item1, progress.Item2, progress.Item3, progress.Item4);
    }

    private void Save() {
        if (App.Smoke && !_fixtureStorage) {
            Changed?.Invoke();
            return;
        }
        // Once reading failed, saving is skipped so the unreadable file stays as it was, and the
        // failure flag stays set.
        if (_cacheReadFailed) {
            CacheWriteFailed = true;
            Changed?.Invoke();
            return;
        }
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var temp = _file + ".tmp";
            // Registers the current dictionary again before serializing, in case _states was
            // replaced.
            _characters[_characterKey] = _states;
            File.WriteAllText(temp, JsonSerializer.Serialize(new PetCacheDocument { Characters = _characters, Metadata = _metadata }, Json));
            // The new content is written to a temp file first, then swapped in with File.Replace,
            // or moved into place when no cache exists yet.
            if (File.Exists(_file)) File.Replace(temp, _file, null);
            else File.Move(temp, _file);
            CacheWriteFailed = false;
        } catch {
            CacheWriteFailed = true;
        }
        // Changed is raised whether the write succeeded or failed, so listeners can read
        // CacheWriteFailed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Creates the metadata entry for the current character on first use.
    /// </summary>
    private PetCacheMetadata Metadata() {
        if (!_metadata.TryGetValue(_characterKey, out var metadata))
            _metadata[_characterKey] = metadata = new PetCacheMetadata();
        return metadata;
    }
}
