/*
 * Records describe a catalog of level values and pet definitions with their NPC sources, while
 * mutable classes hold progress and cache metadata for each entry, nested under a string key and
 * then an int key.
 */
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed record PetLevelCatalog(int Obtain, int ToLevel2, int ToLevel3);
internal sealed record PetCatalog(PetLevelCatalog Levels, PetDefinition[] Pets)
{
    /// <summary>
    /// These forward to Levels, so callers can read the level values straight off the catalog.
    /// </summary>
    internal int Obtain => Levels.Obtain;
    internal int ToLevel2 => Levels.ToLevel2;
    internal int ToLevel3 => Levels.ToLevel3;
}
internal sealed record PetSourcePlace(string Kind, string Slug, string Name);
internal sealed record PetNpc(
    int Id,
    string Ru,
    string En,
    int Level,
    string[] Maps,
    string Grade,
    PetSourcePlace[] Places)
{
    /// <summary>Where the NPC is found is known: it has a source place or a map.</summary>
    internal bool Known => Places.Length > 0 || Maps.Length > 0;
}

internal sealed class PetState
{
    public int Souls { get; set; }
    public bool Pinned { get; set; }
    public long PinnedAt { get; set; }
    public bool Favorite { get; set; }
}

internal sealed class PetCacheMetadata
{
    public DateTime? SnapshotAt { get; set; }
    public DateTime? ObservationAt { get; set; }
}

internal sealed class PetCacheDocument
{
    /// <summary>
    /// A new document starts at 2; a deserialized value replaces it.
    /// </summary>
    public int Version { get; set; } = 2;
    /// <summary>
    /// Both maps start empty, so a newly built document can be filled without null checks.
    /// </summary>
    public Dictionary<string, Dictionary<int, PetState>> Characters { get; set; } =
        new();
    public Dictionary<string, PetCacheMetadata> Metadata { get; set; } =
        new();
}
