/*
 * Holds one item's ID, count, base value and source label.
 */
namespace AionDropTracker.Services;

public class LootRow
{
    public int ItemId { get; set; }
    public long Count { get; set; }
    public long Base { get; set; }
    public string Source { get; set; } = "";
}
