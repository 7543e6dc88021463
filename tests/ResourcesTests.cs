using AionDropTracker.Services;
using AionDropTracker.Services.Meter;
using Xunit;

namespace AionDropTracker.Tests;

// The embedded tables load at first use; a missing or malformed resource throws there.
public class ResourcesTests
{
    [Fact]
    public void ScheduleTableLoadsAndAnUnlistedEventHasNoTime()
    {
        var now = new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.Zero);
        Assert.NotNull(GameSchedule.All);
        Assert.Null(GameSchedule.Next("missing-schedule", "eu", now));
        Assert.Empty(GameSchedule.Upcoming("unknown-region", now, TimeSpan.FromDays(1)));
    }

    [Fact]
    public void VendorPricesLoadAndAnUnknownItemIsFree()
    {
        Assert.Equal(0, new Prices().Vendor(-1));
    }

    [Fact]
    public void PvpOffMapsLoadAndMapZeroIsNeverOff()
    {
        Assert.Null(Record.Exception(() => PvpMaps.Count));
        Assert.False(PvpMaps.Off(0));
    }
}
