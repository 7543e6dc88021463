using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Skill names in the UI language from the embedded skill tables, for the DPS tab, the overlay and
/// the own meter. Apart from DpsTab, so that the meter's names load no WPF type.
/// </summary>
internal static class SkillNames
{
    /// <summary>
    /// Missing resource or a JSON null gives an empty map; each map is read on first use only.
    /// </summary>
    private static readonly Lazy<Dictionary<long, string>> SkillsRu = new(() =>
    {
        using var stream = typeof(SkillNames).Assembly.GetManifestResourceStream("AionDropTracker.skills_ru.json");
        return stream is null
            ? new Dictionary<long, string>()
            : JsonSerializer.Deserialize<Dictionary<long, string>>(stream) ?? new Dictionary<long, string>();
    });

    // English skill name -> Russian skill name.
    private static readonly Lazy<Dictionary<string, string>> SkillNamesRu = new(() =>
    {
        using var stream = typeof(SkillNames).Assembly.GetManifestResourceStream("AionDropTracker.skills_en_ru.json");
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    });

    // Client skill names: id -> [localized, English].
    private static readonly Lazy<Dictionary<long, string[]>> ClientSkills = new(() =>
    {
        using var stream = typeof(SkillNames).Assembly.GetManifestResourceStream("AionDropTracker.skill_names.json");
        return stream is null
            ? new Dictionary<long, string[]>()
            : JsonSerializer.Deserialize<Dictionary<long, string[]>>(stream) ?? new Dictionary<long, string[]>();
    });

    /// <summary>Client name for the skill id or its skill family, when present.</summary>
    private static string? L10nSkillName(long id) =>
        ExactSkillName(id) ?? ExactSkillName(id / 10000 * 10000);

    /// <summary>
    /// Exact client name for a skill id in the UI language (null if unknown).
    /// </summary>
    internal static string? ExactSkillName(long id)
    {
        // Only entries with exactly two names match; other lengths count as unknown. An empty name
        // in the chosen language also gives null.
        if (ClientSkills.Value.GetValueOrDefault(id) is [var native, var english])
        {
            var name = Lang.Language == "en" ? english : native;
            if (name is { Length: > 0 }) return name;
        }
        return null;
    }

    /// <summary>
    /// Display name for a skill id: client name, then English; other languages
    /// fall back to the Russian name by id, by family or by English name.
    /// </summary>
    internal static string? ClientSkillName(long id)
    {
        if (L10nSkillName(id) is { } exact) return exact;
        var english = ClientNames.EnglishSkillName(id);
        if (Lang.Language == "en") return english;
        // Fallback order for non-English: Russian name by id, then by family id, then by English
        // name. If no Russian name is found the English name is returned, or null without one.
        if (SkillsRu.Value.GetValueOrDefault(id) is not { } byId)
            if (SkillsRu.Value.GetValueOrDefault(id / 10000 * 10000) is not { } family)
                return english is not null ? SkillNamesRu.Value.GetValueOrDefault(english, english) : null;
            else return family;
        return byId;
    }

    /// <summary>Best available skill name in the current UI language.</summary>
    internal static string SkillName(DpsSkill skill) =>
        L10nSkillName(skill.SkillId)
        ?? (Lang.Language == "en" ? ClientNames.EnglishSkillName(skill.SkillId) : null)
        ?? ((Lang.Language == "en" ? null
                : SkillsRu.Value.GetValueOrDefault(skill.SkillId)
                    ?? SkillsRu.Value.GetValueOrDefault(skill.SkillId / 10000 * 10000))
            ?? ((Lang.Language != "en" && skill.Name is not null
                    ? SkillNamesRu.Value.GetValueOrDefault(skill.Name) : null)
                ?? skill.Name
                ?? $"#{skill.SkillId}"));
}
