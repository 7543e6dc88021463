/*
 * Holds one character's resource snapshot as an immutable record, where a null field means that
 * value was never observed. It formats aether as text and reports whether any tracked value is
 * set. A sample is built from a hex-encoded embedded resource: the bytes are parsed by
 * ContentsResourceReader, and numeric ids from the parsed update are mapped onto the record's
 * properties. Catalog tickets without a dedicated property become dungeon rows.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

public sealed record CharacterResources
{
    public List<DungeonEntryCount> Dungeons { get; init; } = [];
    public uint? CompletionScrolls { get; init; }
    public uint? CompletionScrollsNormal { get; init; }
    public uint? CompletionScrollsHard { get; init; }
    public uint? CompletionScrollsNormalBonus { get; init; }
    public uint? CompletionScrollsHardBonus { get; init; }
    public uint? CompletionScrollsBonus { get; init; }
    public DateTimeOffset? CompletionScrollsNormalObservedAt { get; init; }
    public DateTimeOffset? CompletionScrollsHardObservedAt { get; init; }
    public DateTimeOffset? AbyssObservedAt { get; init; }
    public ResourceCount? ShugoKeys { get; init; }
    public ResourceCount? Nightmare { get; init; }
    public ResourceCount? Invasion { get; init; }
    public ResourceCount? Awakening { get; init; }
    public uint? AbyssSeconds { get; init; }
    public uint? AbyssBonusSeconds { get; init; }
    public uint? AetherBase { get; init; }
    public uint? AetherExtra { get; init; }
    public uint? AetherDelta { get; init; }
    public DateTimeOffset? AetherObservedAt { get; init; }
    public DateTimeOffset? ShugoObservedAt { get; init; }
    public DateTimeOffset? NightmareObservedAt { get; init; }
    public DateTimeOffset? InvasionObservedAt { get; init; }
    public DateTimeOffset? AwakeningObservedAt { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public string? Source { get; init; }

    /// <summary>
    /// The bonus form is used when a nonzero extra exists, or when an extra exists and base is
    /// null. For example, base 500 with extra 40 gives "500(+40)/840", and a null base with extra 0
    /// gives "—(+0)/840". Otherwise the value falls back to base, then extra, then the caller's
    /// total.
    /// </summary>
    internal string AetherDisplay(uint? total)
    {
        if (AetherExtra is { } bonus && (bonus > 0 || AetherBase is null))
            return $"{AetherBase?.ToString("N0", Lang.Culture) ?? "—"}(+{bonus.ToString("N0", Lang.Culture)})/840";
        var value = AetherBase ?? AetherExtra ?? total;
        return value is null ? "—" : $"{value.Value.ToString("N0", Lang.Culture)}/840";
    }

    /// <summary>
    /// Only these fields count, so a record holding just the split or bonus scroll fields,
    /// timestamps or Source reports false.
    /// </summary>
    public bool HasValues =>
        Dungeons.Count > 0
        || CompletionScrolls is not null
        || ShugoKeys is not null
        || Nightmare is not null
        || Invasion is not null
        || Awakening is not null
        || AbyssSeconds is not null
        || AetherBase is not null
        || AetherExtra is not null;

    internal static CharacterResources ScreenshotSample()
    {
        using var stream = typeof(CharacterResources).Assembly.GetManifestResourceStream(
            "AionDropTracker.testdata.contents-resource-2026-10-15.hex")
            ?? throw new FileNotFoundException("Resource screenshot fixture missing");
        using var reader = new StreamReader(stream);
        var bytes = Convert.FromHexString(reader.ReadToEnd().Trim());
        if (!ContentsResourceReader.TryRead(bytes, DateTimeOffset.Parse("2026-10-15T00:22:18.394+03:00"), out var update))
            throw new InvalidDataException("Resource screenshot fixture could not be parsed");
        // Both helpers yield null when the update has no entry for the id.
        uint? Base(int id) => update.Find(id)?.Base;
        uint? Bonus(int id) => update.Find(id)?.Bonus;

        // These ids are kept out of the dungeon rows because each one is mapped to a dedicated
        // property below.
        var skip = new HashSet<int> { 1, 3, 4, 8, 60000001, 80000001, 60000009, 60000010 };
        var dungeons = ContentsTicketCatalog.All.Where(x => !skip.Contains(x.Id)).Select(x =>
            new DungeonEntryCount(x.Id, x.Name, new ResourceCount(Base(x.Id), null, Bonus(x.Id)),
                x.Ru, x.En, update.ObservedAt)).ToList();
        // The total is set only when both parts are present. Adding in ulong and clamping keeps it
        // from wrapping: 4,000,000,000 + 1,000,000,000 yields 4,294,967,295.
        uint? scroll = Base(60000009) is { } normal && Base(60000010) is { } hard
            ? (uint)Math.Min(uint.MaxValue, (ulong)normal + hard) : null;
        // The bonus total exists only alongside the scroll total, and a missing bonus counts as
        // zero.
        uint? bonus = scroll is not null
            ? (uint)Math.Min(uint.MaxValue, (ulong)(Bonus(60000009) ?? 0) + (Bonus(60000010) ?? 0)) : null;
        var snapshot = new CharacterResources
        {
            Dungeons = dungeons,
            CompletionScrolls = scroll,
            CompletionScrollsNormal = Base(60000009),
            CompletionScrollsHard = Base(60000010),
            CompletionScrollsNormalBonus = Bonus(60000009),
            CompletionScrollsHardBonus = Bonus(60000010),
            CompletionScrollsBonus = bonus
        };
        // Each with-expression copies the record and changes only the listed properties, so the
        // earlier ones are kept.
        snapshot = snapshot with
        {
            ShugoKeys = new ResourceCount(Base(1), 21, Bonus(1)),
            Nightmare = new ResourceCount(Base(4), 14, Bonus(4)),
            Invasion = new ResourceCount(Base(8), null, Bonus(8)),
            Awakening = new ResourceCount(Base(80000001), null, Bonus(80000001))
        };

        return snapshot with
        {
            AbyssSeconds = Base(3),
            AbyssBonusSeconds = Bonus(3),
            AetherBase = Base(60000001),
            AetherExtra = Bonus(60000001),
            ObservedAt = update.ObservedAt,
            Source = update.Source
        };
    }
}
