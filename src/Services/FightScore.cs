namespace AionDropTracker.Services;

/// <summary>Comparative outcome of one attempt: its standing against the same encounter's other attempts.</summary>
internal sealed record FightScore(int Percentile, int Samples, string Tier);
