/*
 * Immutable records hold PvP totals per player and per player–actor pair, each with an optional
 * WPF class icon.
 */
using System.Windows.Media;

namespace AionDropTracker.Services;

internal sealed record DpsPvpPlayer(
    string Name,
    long? ServerId,
    int? ClassId,
    long Damage,
    long Kills,
    long Assists,
    long Deaths)
{
    /// <summary>
    /// Set through an object initializer rather than the constructor, yet it still counts in record
    /// equality.
    /// </summary>
    public ImageSource? ClassIconSource { get; init; }
}

internal sealed record DpsPvpDamage(
    string PlayerName,
    string ActorName,
    long TotalDamage,
    string PlayerClass,
    string ActorClass)
{
    public ImageSource? ClassIconSource { get; init; }
}
