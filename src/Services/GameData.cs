using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// A resource count. Every part is independent: "Current", "Max" and "Bonus"
/// can each be absent on their own.
/// </summary>
public sealed record ResourceCount(uint? Current, uint? Maximum = null, uint? Bonus = null)
{
    /// <summary>"Current/Max" — or whatever single number is known, or "—" when nothing is.</summary>
    public string Display => Maximum is { } max && Current is { } cur
        ? $"{cur}/{max}"
        : Current?.ToString("N0", Lang.Culture) ?? "—";

    /// <summary>
    /// "Current + Bonus". Falls back to <see cref="Display"/> when there's no bonus
    /// to break out.
    /// </summary>
    public string BaseBonusDisplay => Bonus is { } bonus
        ? $"{Current?.ToString("N0", Lang.Culture) ?? "—"} + {bonus:N0}"
        : Display;
}

/// <summary>
/// Instanced dungeon entry count with its Russian and English names.
/// </summary>
public sealed record DungeonEntryCount(
    int? DungeonId,
    string NameKey,
    ResourceCount Count,
    string? NameRu = null,
    string? NameEn = null,
    DateTimeOffset? ObservedAt = null)
{
    /// <summary>Name in the current language, falling back to the localized name key.</summary>
    public string DisplayName => Lang.Language == "en"
        ? NameEn ?? Lang.L(NameKey)
        : NameRu ?? Lang.L(NameKey);
}
