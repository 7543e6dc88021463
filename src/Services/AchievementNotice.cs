namespace AionDropTracker.Services;

/// <summary>
/// One achievement progress toast: step title with its roman numeral, goal text, progress
/// (Count of Target), the gain since the last notice, and the rewards shown on completion.
/// Notices with the same non-zero Id merge by summing Delta (MainWindow.AddAchievementNotice).
/// </summary>
internal sealed record AchievementNotice(
    string Title,
    string Roman,
    string Goal,
    uint Count,
    int Target,
    int Delta,
    DateTime TimeUtc,
    string Icon,
    bool Completed,
    uint Id,
    string[]? Rewards = null,
    string[]? RewardIconKeys = null);
