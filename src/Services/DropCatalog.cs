namespace AionDropTracker.Services;

/// <summary>
/// Monster drop tables over the embedded map filters (MapFilters): what a monster drops, who drops
/// an item, and searches by name. A drop marked key in the table is the monster's own (specific)
/// drop; the others are its share of the world drops.
/// </summary>
public sealed class DropCatalog
{
    private readonly MapFilters? _filters;

    public DropCatalog() { }

    internal DropCatalog(MapFilters filters) => _filters = filters;

    // The shared filters load on first use, not when the catalog is created.
    private MapFilters Filters => _filters ?? MapFilters.Shared;

    /// <summary>The monster's drops, most likely first; empty for an unknown monster.</summary>
    public IReadOnlyList<DropItem> For(int npc) =>
        Filters.Drops.TryGetValue(npc, out var drops)
            ? drops.OrderByDescending(d => d.Chance)
                .Select(d => new DropItem(d.Item, ItemName(d.Item), Quality(d.Item), d.Chance, 1, 1, d.Key ? "" : "world")).ToList()
            : [];

    /// <summary>The table's name of a monster (its creature kind), or "" when the table has none.</summary>
    public string NameOf(int npc) =>
        Filters.Monsters.TryGetValue(npc, out var monster) && monster.Creature.Length > 0 ? Filters.CreatureName(monster.Creature) : "";

    /// <summary>Monsters with drops whose table name contains the text, shortest names first.</summary>
    public List<(int Id, string Name)> FindNpcs(string text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var needle = text.Trim();
        return Filters.Drops.Keys.Select(id => (Id: id, Name: NameOf(id)))
            .Where(x => x.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name.Length).ThenBy(x => x.Id).Take(max).ToList();
    }

    /// <summary>Items of the table whose name contains the text, shortest names first.</summary>
    public List<(int Id, string Name, string Quality)> FindItems(string text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var needle = text.Trim();
        return Filters.Items.Keys.Select(id => (Id: id, Name: ItemName(id), Quality: Quality(id)))
            .Where(x => x.Name.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name.Length).ThenBy(x => x.Id).Take(max).ToList();
    }

    /// <summary>The monsters that drop the item, highest chance first.</summary>
    public List<(int npc, string name, double chance)> WhoDrops(int item, int max) =>
        Filters.Drops.SelectMany(p => p.Value.Where(d => d.Item == item).Select(d => (npc: p.Key, name: NameOf(p.Key), chance: d.Chance)))
            .OrderByDescending(x => x.chance).ThenBy(x => x.npc).Take(max).ToList();

    private string ItemName(int item) =>
        Filters.Items.TryGetValue(item, out var names) ? (Lang.Language == "en" ? names.En : names.Ko) : item.ToString(CultureInfo.InvariantCulture);

    private string Quality(int item) => Filters.Items.TryGetValue(item, out var names) ? names.Quality : "";
}
