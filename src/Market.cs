using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Market prices the player has read in the game and typed in (the craft page's shopping list),
/// kept in market.json beside the config. A price read here wins over the listed price.
/// </summary>
internal sealed class Market
{
    public sealed record Entry(long Price, DateTime At);

    static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "market.json");
    readonly Dictionary<int, Entry> _prices;

    public Market()
    {
        _prices = new();
        if (App.Smoke) return;
        try
        {
            if (File.Exists(FilePath))
                _prices = JsonSerializer.Deserialize<Dictionary<int, Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>The last price read for the item, or null.</summary>
    public Entry? Of(int item)
    {
        lock (_prices) return _prices.GetValueOrDefault(item);
    }

    /// <summary>Stores a price read now.</summary>
    public void Saw(int item, long price)
    {
        string json;
        lock (_prices)
        {
            _prices[item] = new Entry(price, DateTime.Now);
            json = JsonSerializer.Serialize(_prices);
        }
        if (App.Smoke) return;
        try { File.WriteAllText(FilePath, json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// What a shopping list costs: read prices first, then listed ones. Read counts the items
    /// priced from the market, missing those with no price at all, oldest is the date of the
    /// oldest read price.
    /// </summary>
    public (long Total, int Read, int Missing, string Oldest) Value(IEnumerable<(int Item, long Count)> shop, Prices prices)
    {
        long total = 0;
        int read = 0, missing = 0;
        DateTime? oldest = null;
        foreach (var (item, count) in shop)
        {
            if (Of(item) is { } seen)
            {
                total += seen.Price * count;
                read++;
                if (oldest is null || seen.At < oldest) oldest = seen.At;
                continue;
            }
            var listed = prices.Listed(item);
            if (listed <= 0) missing++;
            total += listed * count;
        }
        return (total, read, missing, oldest?.ToString("d", Lang.Culture) ?? "");
    }
}
