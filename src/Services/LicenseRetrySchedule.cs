namespace AionDropTracker.Services;

/// <summary>How long the client waits before asking a licensing server again. A definite answer restores the normal renewal interval; failures that can be transient back off quickly so a paying player does not stay locked out for long.</summary>
internal sealed class LicenseRetrySchedule
{
    private int _failures;

    internal TimeSpan Next(bool transient)
    {
        if (!transient)
        {
            // A definite reply resets the count, so the next transient failure waits 15 seconds
            // again.
            _failures = 0;
            return TimeSpan.FromHours(6);
        }
        int[] progression = [15, 30, 60, 120, 300];
        // Indexed by the failure count before this call; from the fifth failure on, the clamp
        // holds 300 seconds.
        return TimeSpan.FromSeconds(progression[Math.Min(_failures++, progression.Length - 1)]);
    }

    internal static void SelfTest()
    {
        LicenseRetrySchedule schedule = new();
        foreach (int seconds in new[] { 15, 30, 60, 120, 300, 300 })
            if (schedule.Next(true) != TimeSpan.FromSeconds(seconds)) throw new Exception("License recovery backoff differs");
        if (schedule.Next(false) != TimeSpan.FromHours(6) || schedule.Next(true) != TimeSpan.FromSeconds(15))
            throw new Exception("License recovery was not reset after a server reply");
    }
}
