/*
 * Checks the overlay's pure rules: when a locked meter unlocks on hover, which resize code a point
 * near the window edge gets, and how meter and quest panel settings are clamped.
 */
using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class OverlayTests
{
    [Fact]
    public void LockedMeterUnlocksOnlyAfterASteadyHoverOfTheSetSeconds()
    {
        // The hover threshold is inclusive, so exactly 3 s unlocks while 2.9 s does not.
        var three = TimeSpan.FromSeconds(3);
        Assert.True(OverlayLockLogic.HoverUnlocked(true, true, true, three, 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, true, three - TimeSpan.FromMilliseconds(100), 3));
        // Zero seconds turns the peek off, however long the hover.
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, true, TimeSpan.FromMinutes(5), 0));
        // Leaving the window, a hidden cursor or an unlocked meter give no peek.
        Assert.False(OverlayLockLogic.HoverUnlocked(true, false, true, three, 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, false, three, 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(false, true, true, three, 3));
    }

    [Fact]
    public void ResizeEdgesMapToTheirDirectionsAndCompactKeepsOnlyTheSides()
    {
        // Width 360, height 240, edge 7: corners win over edges, the middle is no resize.
        Assert.Equal(13, OverlayLockLogic.ResizeHitTest(2, 2, 360, 240, 7, false));
        Assert.Equal(17, OverlayLockLogic.ResizeHitTest(358, 238, 360, 240, 7, false));
        // The edge band includes its inner limit. x 353 is exactly 7 from the right edge at 360
        // and resizes, while 352.9 falls in the middle.
        Assert.Equal(11, OverlayLockLogic.ResizeHitTest(353, 120, 360, 240, 7, false));
        Assert.Equal(0, OverlayLockLogic.ResizeHitTest(352.9, 120, 360, 240, 7, false));
        // In compact mode the top-left corner point reports 10 instead of the corner code 13. A
        // point on the top edge alone reports 0.
        Assert.Equal(10, OverlayLockLogic.ResizeHitTest(2, 2, 360, 240, 7, true));
        Assert.Equal(0, OverlayLockLogic.ResizeHitTest(180, 2, 360, 240, 7, true));
    }

    [Fact]
    public void AnUnknownBarStyleIsSavedAsTheGradientAndAKnownOneIsKept()
    {
        var unknown = new MeterSettings { BarStyle = "nope" };
        var known = new MeterSettings { BarStyle = "stripes" };
        // Clamp replaces a style it does not know with "gradient" and leaves a listed one
        // unchanged. The list holds eight distinct names.
        unknown.Clamp();
        known.Clamp();
        Assert.Equal("gradient", unknown.BarStyle);
        Assert.Equal("stripes", known.BarStyle);
        Assert.Equal(8, MeterSettings.BarStyles.Distinct().Count());
    }

    [Fact]
    public void AQuestPanelLowOnTheScreenKeepsRoomForItsLeastHeight()
    {
        var msq = new MsqSettings { Top = .95 };
        // Top is pulled back so that Top plus Height stays within 1: 0.95 becomes 0.9, with Height
        // at 0.1.
        msq.Clamp();
        Assert.Equal(.9, msq.Top, 6);
        Assert.Equal(.1, msq.Height, 6);
    }
}
