/*
 * Loads a gzip-compressed JSON route of main-quest chains per race, shows quest text in Russian or
 * English depending on Lang.Language, and maps chat lines to a quest and step. Match first treats
 * each chat line, and each pair of adjacent lines, as a possible quest title scored against every
 * quest of the race. Near-ties are broken by how well the following lines match quest steps, then
 * by Idx distance from the last position. If no title matches, it looks for a step among quests
 * near the last position. RoutePosition.Key links a position to user notes that MsqNotes keeps in
 * a JSON file, loaded lazily once and rewritten whole on each change.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace AionDropTracker.Services;

/// Полный MSQ в виде пошагового маршрута.
public record RouteQuest(
    int Id, int Idx, int Level, string Race,
    string NameRu, string NameEn, string RegionRu, string RegionEn,
    string[] NotesRu, string[] NotesEn, RouteStep[] Steps)
{
    /// <summary>
    /// The English name is used only when the language is "en" and the English name is non-empty;
    /// otherwise the Russian one is used.
    /// </summary>
    public string Name => Lang.Language == "en" && NameEn.Length > 0 ? NameEn : NameRu;
    public string Region => Lang.Language == "en" && RegionEn.Length > 0 ? RegionEn : RegionRu;
    /// <summary>
    /// Unlike Name and Region, there is no fallback here, so empty English notes stay empty.
    /// </summary>
    public string[] Notes => Lang.Language == "en" ? NotesEn : NotesRu;
}

/// Где ты сейчас: текущий квест и на каком его шаге. Key — ключ заметки.
public record RoutePosition(RouteQuest Quest, int Step, int Total)
{
    /// <summary>
    /// A Step outside the steps array, such as -1 when Match found no step, gives null.
    /// </summary>
    public RouteStep? Current => Step >= 0 && Step < Quest.Steps.Length ? Quest.Steps[Step] : null;
    /// <summary>
    /// For example, race "r", Id 12 and a current step with Order 3 give "r:12:3"; without a
    /// current step the last part is 0.
    /// </summary>
    public string Key => $"{Quest.Race}:{Quest.Id}:{Current?.Order ?? 0}";
}

public sealed class MsqRoute
{
    /// <summary>
    /// Each race maps to its quests in file order; proximity in Match uses Idx, not array position.
    /// </summary>
    private readonly Dictionary<string, RouteQuest[]> _races;
    public string Credit { get; }
    private MsqRoute(Dictionary<string, RouteQuest[]> races, string credit)
    { _races = races; Credit = credit; }

    /// Квесты расы по порядку прохождения.
    public IReadOnlyList<RouteQuest> Of(string race) =>
        _races.TryGetValue(race, out var q) ? q : Array.Empty<RouteQuest>();
    public int Count => _races.Values.Sum(x => x.Length);

    public static MsqRoute Load(string? file = null)
    {
        // By default the file is read from next to the executable.
        file ??= Path.Combine(AppContext.BaseDirectory, "msq_route.json.gz");
        var races = new Dictionary<string, RouteQuest[]>();
        try
        {
            using var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            using var doc = JsonDocument.Parse(gz);
            // GetProperty throws on any missing field, and the catch below then keeps the races
            // already stored before the failure but drops the credit.
            foreach (var race in doc.RootElement.GetProperty("races").EnumerateObject())
                races[race.Name] = race.Value.EnumerateArray().Select(q => new RouteQuest(
                    q.GetProperty("id").GetInt32(),
                    q.GetProperty("idx").GetInt32(),
                    q.GetProperty("level").GetInt32(),
                    race.Name,
                    L(q.GetProperty("name"), "ru"), L(q.GetProperty("name"), "en"),
                    L(q.GetProperty("region"), "ru"), L(q.GetProperty("region"), "en"),
                    S(q.GetProperty("notes").GetProperty("ru")), S(q.GetProperty("notes").GetProperty("en")),
                    q.GetProperty("steps").EnumerateArray().Select(s => new RouteStep(
                        s.GetProperty("order").GetInt32(),
                        L(s.GetProperty("text"), "ru"), L(s.GetProperty("text"), "en"),
                        S(s.GetProperty("goals").GetProperty("ru")), S(s.GetProperty("goals").GetProperty("en")),
                        S(s.GetProperty("notes").GetProperty("ru")), S(s.GetProperty("notes").GetProperty("en")))).ToArray())).ToArray();
            // The credit is optional and becomes "" when absent or null.
            return new MsqRoute(races, doc.RootElement.TryGetProperty("credit", out var c) ? c.GetString() ?? "" : "");
        }
        catch { return new MsqRoute(races, ""); }
    }

    /// <summary>
    /// A non-array value gives an empty array, and null items become "".
    /// </summary>
    internal static string[] S(JsonElement e) => e.ValueKind == JsonValueKind.Array
        ? e.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>();
    /// <summary>
    /// A missing key or a null value gives "".
    /// </summary>
    internal static string L(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";

    /// Сначала — угадать квест по названию в строках чата (одна строка или две подряд).
    /// Без названия — по тексту шагов квестов рядом с прошлой позицией.
    public RoutePosition? Match(IReadOnlyList<string> lines, string race, RoutePosition? last)
    {
        // Indices below refer to this filtered array, so a "pair" is two adjacent kept lines, not
        // necessarily adjacent input lines.
        var l = lines.Select(l => l.Trim()).Where(l => MsqCatalog.Normalize(l).Length >= 4).ToArray();
        for (int i = 0; i < l.Length; i++)
        {
            // The joined pair catches a title wrapped over two chat lines.
            var titles = new[] { MsqCatalog.Title(l[i]),
                i + 1 < l.Length ? MsqCatalog.Title(l[i] + " " + l[i + 1]) : ("", false) };
            titles = titles.Where(t => t.Item1.Length >= 4).ToArray();
            if (titles.Length == 0) continue;
            // An empty race searches quests of every race.
            var cands = _races
                .Where(r => race.Length == 0 || r.Key == race)
                .SelectMany(r => r.Value)
                .Select(q => (q, best: titles.Max(t => Math.Max(
                    MsqCatalog.TitleScore(t.Item1, t.Item2, q.NameRu),
                    MsqCatalog.TitleScore(t.Item1, t.Item2, q.NameEn)))))
                .Where(x => x.best >= 0.78).ToArray();
            if (cands.Length == 0) continue;
            // Среди имён в пределах 0.05 от лучшего побеждает тот, чьи шаги совпали
            // с репликами ниже; при равенстве — ближайший по Idx к прошлой позиции.
            double best = cands.Max(x => x.best);
            // Up to six lines after the title line are matched against each candidate's steps.
            var below = l.Skip(i + 1).Take(6).ToArray();
            // With a best score of 0.95, a candidate at 0.91 stays in (difference 0.04) and one at
            // 0.89 is dropped; with no last position, the Idx tie-break is 0 for all, and other
            // races get 1000.
            var (quest, (step, stepSim)) = cands.Where(x => best - x.best < 0.05)
                .Select(x => (x.q, s: StepOf(x.q, below)))
                .OrderByDescending(x => x.s.sim)
                .ThenBy(x => last == null ? 0 : x.q.Race == last.Quest.Race ? Math.Abs(x.q.Idx - last.Quest.Idx) : 1000)
                .First();
            // The step can be -1 when no following line matched, which leaves Current null.
            return new RoutePosition(quest, step, _races[quest.Race].Length);
        }
        // Названия не нашлось — ищем шаг среди квестов рядом с прошлой позицией.
        if (last == null) return null;
        // The window is Idx from one before to three after the last quest.
        var near = _races[last.Quest.Race].Where(q => q.Idx >= last.Quest.Idx - 1 && q.Idx <= last.Quest.Idx + 3);
        (RouteQuest q, int step, double sim) cand = default;
        foreach (var q in near)
        {
            var (st, sim) = StepOf(q, l);
            // The strict comparison keeps the first quest on equal similarity.
            if (st >= 0 && sim > cand.sim) cand = (q, st, sim);
        }
        // This path needs 0.85, a stricter bar than the 0.78 used for titles.
        return cand.sim >= 0.85 ? new RoutePosition(cand.q, cand.step, _races[cand.q.Race].Length) : null;
    }

    /// <summary>
    /// Returns (-1, 0) when no pairing of goal or text with a line reaches 0.78; the strict
    /// comparison makes the earliest step win ties.
    /// </summary>
    private static (int step, double sim) StepOf(RouteQuest quest, string[] lines)
    {
        int best = -1; double sim = 0;
        for (int s = 0; s < quest.Steps.Length; s++)
            foreach (var g in quest.Steps[s].GoalsRu.Concat(quest.Steps[s].GoalsEn).Append(quest.Steps[s].TextRu).Append(quest.Steps[s].TextEn))
                foreach (var line in lines)
                {
                    var t = MsqCatalog.Similarity(MsqCatalog.Normalize(line), MsqCatalog.Normalize(g));
                    if (t >= 0.78 && t > sim) { sim = t; best = s; }
                }
        return (best, sim);
    }
}

public static class MsqNotes
{
    private static readonly string File_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlroDor", "msq-notes.json");
    private static Dictionary<string, string>? _notes;
    private static bool _unreadable;
    /// <summary>
    /// In smoke mode the disk is never read and notes live only in memory.
    /// </summary>
    private static Dictionary<string, string> Notes => App.Smoke ? (_notes ??= []) : _notes ??= Load() ?? [];
    private static Dictionary<string, string>? Load()
    {
        App.RecordUserDataRead();
        // A missing file gives null and then an empty dictionary; a parse failure also sets
        // _unreadable, which makes Set skip writing, so that file stays as it is.
        try { return File.Exists(File_) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(File_)) : null; }
        catch { _unreadable = true; return null; }
    }

    /// <summary>
    /// An empty stored text counts as no note.
    /// </summary>
    public static string? Get(string key) => Notes.TryGetValue(key, out var t) && t.Length > 0 ? t : null;
    public static void Set(string key, string? text)
    {
        if (App.Smoke) return;
        // Blank text deletes the note; other text is stored trimmed.
        if (string.IsNullOrWhiteSpace(text)) Notes.Remove(key); else Notes[key] = text.Trim();
        // Every change rewrites the whole file unless it could not be read, and write errors are ignored.
        if (_unreadable) return;
        // The folder is created first because it may not exist yet.
        try { Directory.CreateDirectory(Path.GetDirectoryName(File_)!); File.WriteAllText(File_, JsonSerializer.Serialize(Notes, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    /// Ручная заметка шага подменяет заметки шага и квеста.
    public static string For(RoutePosition position) =>
        Get(position.Key) is string mine ? mine
            : string.Join("\n", position.Current?.Notes is { Length: > 0 } s ? s.Distinct() : position.Quest.Notes.Distinct());
}
