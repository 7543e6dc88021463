using System.Text.Json;
using System.Windows.Media;

namespace AionDropTracker.Services;

/// <summary>
/// Buff metadata (Russian and English names, icon) loaded from the embedded
/// buff_metadata.json resource, keyed by buff id.
/// </summary>
internal static class BuffMetadata
{
    /// <summary>
    /// Lowercase parameter names match the JSON property names, since System.Text.Json matches
    /// names case-sensitively by default.
    /// </summary>
    internal sealed record Info(string ru, string en, string icon);

    /// <summary>
    /// Loaded once on first use; malformed JSON surfaces as a TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, Info> Records = Load();

    private static Dictionary<string, Info> Load()
    {
        using var s = typeof(App).Assembly.GetManifestResourceStream("AionDropTracker.buff_metadata.json");
        // A missing resource or null JSON gives an empty map, so lookups return null rather than
        // throw.
        return s is null ? new() : JsonSerializer.Deserialize<Dictionary<string, Info>>(s) ?? new();
    }

    /// <summary>Metadata record for buff <paramref name="id"/>, if there is one.</summary>
    internal static Info? Of(long id)
        => Records.GetValueOrDefault(id.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Localized buff name for display, or null when there is no record.</summary>
    internal static string? Name(long id)
        => Of(id) is { } m ? (Lang.Language == "en" ? m.en : m.ru) : null;

    /// <summary>Buff icon for buff <paramref name="id"/>, or null when unknown.</summary>
    internal static ImageSource? Image(long id)
        => Of(id) is { icon: { Length: > 0 } } m ? EventIcons.Get(m.icon, "buffs") : null;
}
