namespace AionDropTracker.Services;

/// <summary>
/// Training dummies never die, so the user picks a time cap in minutes
/// for dummy fights.
/// </summary>
internal static class DummyCap
{
    /// <summary>
    /// Minutes, with 0 meaning no cap. With 2, Reached turns true at 120 s, and FrozenSeconds turns
    /// 131.5 s into 120.
    /// </summary>
    internal static readonly int[] Choices = [0, 1, 2, 3, 5]; // minutes, 0 = unlimited

    /// <summary>Gated on <paramref name="dummy"/>: only dummies truncate, bosses run to their HP.</summary>
    internal static bool Reached(bool dummy, int capMinutes, double elapsedSeconds) =>
        dummy && capMinutes > 0 && elapsedSeconds >= capMinutes * 60;

    /// <summary>The elapsed time to freeze at: the cap moment if the tallier crossed it.</summary>
    internal static double FrozenSeconds(int capMinutes, double elapsedSeconds) =>
        capMinutes <= 0 ? elapsedSeconds : Math.Min(elapsedSeconds, capMinutes * 60.0);
}
