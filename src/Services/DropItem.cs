/*
 * Holds one drop table entry and formats its quantity and chance for display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

public record DropItem(int ItemId, string Name, string Quality,
    double Chance, int Min, int Max, string Group = "")
{
    public bool IsSpecific => Group.Length == 0;

    /// <summary>
    /// Example: 2–5 gives " ×2–5", 3–3 gives " ×3", 1–1 gives nothing.
    /// </summary>
    public string Amount =>
        Min != Max ? $" ×{Min}–{Max}" : Min != 1 ? $" ×{Min}" : "";

    /// <summary>
    /// Smaller chances keep more decimals.
    /// </summary>
    public string ChanceText =>
        Chance < 1 ? Chance < 0.01 ? $"{Chance:0.####}%" : $"{Chance:0.###}%"
                    : $"{Chance:0.##}%";

    public override string ToString() => $"{Chance,6:0.##}%  {Name}{Amount}";
}
