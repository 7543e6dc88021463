/*
 * Immutable record types hold boss spawn coordinates and labelled map positions.
 */
namespace AionDropTracker.Services;

public record SpawnPoint(string World, double X, double Y, double Z)
{
    /// <summary>
    /// Set only through object initializers, not the positional constructor.
    /// </summary>
    public double Across { get; init; }
    public double Along { get; init; }
}
public record MapLabel(string Name, double Across, double Along, bool Main);
