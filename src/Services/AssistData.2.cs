/*
 * Loads the skill records from an embedded JSON resource once, when the type is first used, and
 * indexes them by id. The class then answers lookups by packet code or by class, and fills a
 * caller's assist settings with defaults.
 */
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

/// Скиллы/ауры классов для ассиста: коды, фракционные пары (10000), уровневые цепочки (100).
internal static class AssistData
{
    internal sealed record Skill(int Id, string Class, string Ru, string En, string Icon, double Cd,
        bool Stigma)
    {
        /// <summary>
        /// Any language other than "en" gives the Russian name.
        /// </summary>
        public string Name => Lang.Language == "en" ? En : Ru;
    }

    internal static readonly IReadOnlyList<Skill> All = Load();
    /// <summary>
    /// Duplicate ids in the resource make ToDictionary throw while the type initializes.
    /// </summary>
    private static readonly Dictionary<int, Skill> ById = All.ToDictionary(s => s.Id);
    // Порядок как в игре.
    internal static readonly string[] Classes =
        { "Gladiator", "Templar", "Ranger", "Assassin", "Sorcerer", "Elementalist", "Cleric", "Chanter" };

    private static List<Skill> Load()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(AionDropTracker)}.assist_skills.json");
        // A missing resource yields no skills, so Of returns null and ForClass returns nothing.
        if (s == null) return new List<Skill>();
        return (JsonSerializer.Deserialize<List<JsonElement>>(s) ?? new List<JsonElement>()).Select(x => new Skill(
            x.GetProperty("id").GetInt32(), x.GetProperty("c").GetString()!,
            x.GetProperty("ru").GetString()!, x.GetProperty("en").GetString()!,
            x.GetProperty("i").GetString()!, x.GetProperty("cd").GetDouble(),
            x.GetProperty("st").GetBoolean())).ToList();
    }

    /// Скилл для кода реплей-пакета. Фракция — code%10000, ранг — code%100.
    internal static Skill? Of(long code) =>
        ById.GetValueOrDefault((int)code)
        ?? ById.GetValueOrDefault((int)(code - code % 10000))
        ?? ById.GetValueOrDefault((int)(code - code % 100));

    internal static IEnumerable<Skill> ForClass(string cls) =>
        All.Where(s => s.Class == cls);

    /// Рекомендованный набор: длинные откаты.
    internal static void Recommend(AssistSettings a)
    {
        // Only skills with a cooldown of at least 8 are set, replacing any existing entry. For
        // example, cooldown 12 without stigma gives Cooldown true and Alert false.
        foreach (var sk in ForClass(a.Class).Where(s => s.Cd >= 8))
            a.Skills[sk.Id] = new AssistSkill { Cooldown = true, Alert = sk.Cd >= 30 || sk.Stigma };
    }
}
