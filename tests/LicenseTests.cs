using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class LicenseTests
{
    [Fact]
    public void RetryBacksOffOnTransientFailuresAndResetsOnAReply()
    {
        var schedule = new LicenseRetrySchedule();
        Assert.Equal([15, 30, 60, 120, 300, 300], Enumerable.Range(0, 6).Select(_ => (int)schedule.Next(true).TotalSeconds));
        Assert.Equal(TimeSpan.FromHours(6), schedule.Next(false));
        Assert.Equal(TimeSpan.FromSeconds(15), schedule.Next(true));
    }
}
