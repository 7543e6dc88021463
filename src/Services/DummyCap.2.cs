namespace AionDropTracker.Services;

// Pure terminus rules for the dummy-grinder cap, so they are testable without WPF.
internal static class DummyCap
{
    // Capture = ending the fight + letting the wall-clock runner idle out.
    internal static bool Reached(bool dummy, int capMinutes, double elapsedSeconds) =>
        dummy && capMinutes > 0 && elapsedSeconds >= capMinutes * 60;

    // Frozen/booked clock value for the timer-capped fight.
    internal static double FrozenSeconds(int capMinutes, double elapsedSeconds) =>
        capMinutes > 0 ? System.Math.Min(elapsedSeconds, capMinutes * 60) : elapsedSeconds;

    // Cap picker choices, minutes ("No cap" = 0).
    internal static readonly int[] Choices = { 0, 1, 2, 3, 5 };
}
