using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>A gathering resource and the places it grows in one world.</summary>
public sealed record Resource(string Name, string Skill, List<(double X, double Y)> Points, string World, int MapId);

/// <summary>
/// The resource spots (marks.json beside the program: <c>[{"name","skill","world","mapId",
/// "points":[[x,y],…]}]</c>) that the marks page turns into in-game map markers. Absent data
/// gives an empty list.
/// </summary>
public sealed class Marks
{
    /// <summary>The game takes this many markers at once.</summary>
    internal const int PackSize = 50;

    public IReadOnlyList<Resource> All { get; }

    public Marks()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "marks.json");
        var all = new List<Resource>();
        try
        {
            if (File.Exists(file))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var r in doc.RootElement.EnumerateArray())
                {
                    var points = r.GetProperty("points").EnumerateArray()
                        .Select(p => (p[0].GetDouble(), p[1].GetDouble())).ToList();
                    all.Add(new Resource(r.GetProperty("name").GetString() ?? "", r.GetProperty("skill").GetString() ?? "",
                        points, r.GetProperty("world").GetString() ?? "", r.TryGetProperty("mapId", out var id) ? id.GetInt32() : 0));
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or KeyNotFoundException) { all.Clear(); }
        All = all;
    }

    /// <summary>The worlds that have resources, in name order.</summary>
    public List<string> Worlds() => All.Select(r => r.World).Distinct().OrderBy(w => w, StringComparer.Ordinal).ToList();

    /// <summary>The resources of one world whose name or skill contains the search text.</summary>
    public IEnumerable<Resource> In(string world, string search) => All
        .Where(r => r.World == world && (search.Trim().Length == 0
            || r.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || r.Skill.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)))
        .OrderBy(r => r.Name, StringComparer.CurrentCulture);

    /// <summary>The resource's spots as marker text to paste into the game, 50 to a pack.</summary>
    public static IEnumerable<string> Packs(Resource r) => r.Points.Chunk(PackSize)
        .Select(pack => string.Join(" ", pack.Select(p => $"[pos:{r.Name}; {r.MapId} {p.X:0.0} {p.Y:0.0} 0.0 0]")));
}
