/*
 * Item names and the known-item count come from a ClientNames instance. The other instance members
 * return fixed values: null, true, 0, an empty list or an already completed task. The two static
 * helpers classify item ids and names.
 */
using System.Text.Json;

namespace AionDropTracker.Services;

public record NpcFact(int Level, int Hp, int Exp);

public sealed class KnowledgeBase
{
    private readonly ClientNames _names = new();

    public int KnownItems => _names.ItemCount;
    public event Action? Arrived;
    /// <summary>Name of an item from the client.</summary>
    public string? ItemName(int itemId) => _names.ItemName(itemId);
    public NpcFact? Facts(int npcId) => null;
    public bool Harvested(int npcId) => true;
    public Task Harvest(int npcId) => Task.CompletedTask;
    public IReadOnlySet<int> DropsOf(int npcId) => null!;
    public string? NpcIconPath(int npcId) => null;
    public int Level(int itemId) => 0;
    /// <summary>
    /// Integer division keeps the millions part. For example, 110000123 / 1000000 = 110, which is
    /// inside 100–125, so that id counts as gear, while 99000000 gives 99 and does not.
    /// </summary>
    public static bool IsGear(int itemId) => itemId / 1000000 is >= 100 and <= 125;
    /// <summary>
    /// Ё and ё lie outside the А–я block, so they are listed separately.
    /// </summary>
    public static bool LooksRussian(string name) => name.Any(c => c is >= '\u0410' and <= '\u044F' or '\u0401' or '\u0451');

    public IReadOnlyList<string> Details(int itemId) => [];

    public Task FetchNames(IEnumerable<int> itemIds) => Task.CompletedTask;

    public string? IconPath(int itemId) => null;

    public System.Func<int, string?>? IconGuess { get; set; }

    public Task FetchIcons(IEnumerable<int> itemIds, string? also = null) => Task.CompletedTask;
}
