using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// The game's skill data, reduced to the fields the tracker actually uses, plus the potions.
/// Loaded from the embedded copies of assist_skills.json and assist_potions.json.
/// </summary>
internal static class AssistData
{
    internal static readonly IReadOnlyList<Skill> All = Load();

    /// <summary>
    /// Declared after All, which it reads during static initialization. A duplicate id in the skill
    /// file makes ToDictionary throw, and the class then fails to load.
    /// </summary>
    private static readonly Dictionary<int, Skill> ById = All.ToDictionary(s => s.Id);

    /// <summary>Skills whose buffs on the own character the live strip shows in its first row
    /// (LocalDps.Live), the row CombatAssist reads: the assist's skills, as in Overlay.</summary>
    internal static HashSet<long> Nibelweave => Overlay;

    /// <summary>Skills whose buffs the live strip shows during the own fight: the assist's skills.</summary>
    internal static readonly HashSet<long> Overlay = [.. All.Select(s => (long)s.Id)];

    internal static readonly string[] Classes =
    {
        "Gladiator", "Templar", "Ranger", "Assassin",
        "Sorcerer", "Elementalist", "Cleric", "Chanter",
    };

    private static List<Skill> Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AionDropTracker.assist_skills.json");
        // Without the embedded resource the list is empty and every lookup returns null.
        if (stream is null) return new List<Skill>();
        // A missing field makes GetProperty throw, while a JSON null document gives an empty list.
        return (JsonSerializer.Deserialize<List<JsonElement>>(stream) ?? new List<JsonElement>())
            .Select(x => new Skill(
                x.GetProperty("id").GetInt32(),
                x.GetProperty("c").GetString()!,
                x.GetProperty("ru").GetString()!,
                x.GetProperty("en").GetString()!,
                x.GetProperty("i").GetString()!,
                x.GetProperty("cd").GetDouble(),
                x.GetProperty("st").GetBoolean()))
            .ToList();
    }

    /// <param name="Id">skill id</param>
    /// <param name="Class">class key (Gladiator/Templar/...; Potion for potions)</param>
    /// <param name="Ru">RU name</param>
    /// <param name="En">EN name</param>
    /// <param name="Icon">icon file name</param>
    /// <param name="Cd">cooldown, sec</param>
    /// <param name="Stigma">the game's stigmaResolve flag</param>
    internal sealed record Skill(int Id, string Class, string Ru, string En,
                                 string Icon, double Cd, bool Stigma)
    {
        /// <summary>
        /// Read on every access, so it follows a language switch.
        /// </summary>
        public string Name => Lang.Language == "en" ? En : Ru;
    }

    /// <summary>Potions are classless and live in their own list: <c>assist_potions.json</c>
    /// with <c>id|ru|en|i|cd</c> and the group code <c>g</c>. Cd is in seconds.</summary>
    internal const string PotionClass = "Potion";

    internal static IReadOnlyList<Skill> Potions => PotionData.Items;

    /// <summary>
    /// PotionData must stay above PotionById, because static fields initialize in textual order and
    /// PotionById reads it.
    /// </summary>
    private static readonly (List<Skill> Items, Dictionary<int, string> Groups) PotionData = LoadPotions();

    private static readonly Dictionary<int, Skill> PotionById = PotionData.Items.ToDictionary(s => s.Id);

    private static (List<Skill>, Dictionary<int, string>) LoadPotions()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AionDropTracker.assist_potions.json");
        if (stream is null) return (new(), new());
        var arr = JsonSerializer.Deserialize<List<JsonElement>>(stream) ?? new List<JsonElement>();
        // Both results are keyed by the same ids, so every potion has a group. A duplicate id
        // throws.
        return (arr.Select(x => new Skill(
                    x.GetProperty("id").GetInt32(), PotionClass,
                    x.GetProperty("ru").GetString()!, x.GetProperty("en").GetString()!,
                    x.GetProperty("i").GetString()!, x.GetProperty("cd").GetDouble(), false))
                .ToList(),
                arr.ToDictionary(x => x.GetProperty("id").GetInt32(),
                                 x => x.GetProperty("g").GetString()!));
    }

    /// <summary>Skill by cast code: the exact id first, else the id with the last four digits
    /// dropped, else the id with the last two digits dropped. null if unknown.</summary>
    internal static Skill? Of(long code) =>
        ById.GetValueOrDefault((int)code) ??
        ById.GetValueOrDefault((int)(code - code % 10_000)) ??
        ById.GetValueOrDefault((int)(code - code % 100));

    /// <summary>Potion by cast code, falling back to the code with a trailing zero dropped
    /// for codes of eight digits and more.</summary>
    internal static Skill? Potion(long code) =>
        PotionById.GetValueOrDefault((int)code) ??
        (code >= 10_000_000 && code % 10 == 0 ? PotionById.GetValueOrDefault((int)(code / 10)) : null);

    /// <summary>Skill or potion.</summary>
    internal static Skill? Find(long code) => Of(code) ?? Potion(code);

    /// <summary>Skills sharing the cooldown of s (its potion group); just s itself for class skills,
    /// which track per id.</summary>
    internal static IEnumerable<Skill> SharingCooldown(Skill s) =>
        s.Class == PotionClass
            ? Potions.Where(p => PotionData.Groups[p.Id] == PotionData.Groups[s.Id])
            : new[] { s };

    /// <summary>
    /// An unknown class key yields nothing.
    /// </summary>
    internal static IEnumerable<Skill> ForClass(string cls) =>
        cls == PotionClass ? Potions : All.Where(s => s.Class == cls);

    /// <summary>Default selection: the class's long cooldowns (8 s and up);
    /// a cooldown alert for 30 s and up or a Stigma cooldown.</summary>
    internal static void Recommend(AssistSettings a)
    {
        // Overwrites the entries for matching ids and leaves other entries untouched. An 8 s
        // cooldown is tracked without an alert, and a 30 s one gets an alert.
        foreach (var s in ForClass(a.Class).Where(s => s.Cd >= 8))
            a.Skills[s.Id] = new() { Cooldown = true, Alert = s.Cd >= 30 || s.Stigma };
    }
}
