using AionDropTracker;
using Xunit;

namespace AionDropTracker.Tests;

public class SettingsTests
{
    // Win32 WM_NCHITTEST codes the overlay answers with.
    private const int Nowhere = 0, Left = 10, Right = 11, Top = 12, TopLeft = 13, TopRight = 14, Bottom = 15, BottomLeft = 16, BottomRight = 17;

    [Fact]
    public void LockedOverlayOpensOnlyAfterAnUnbrokenHoverOfTheSetTime()
    {
        Assert.True(OverlayLockLogic.HoverUnlocked(true, true, true, TimeSpan.FromSeconds(3), 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, true, TimeSpan.FromSeconds(2.9), 3));
        // Leaving the overlay, a hidden cursor or a 0-second setting keeps it closed.
        Assert.False(OverlayLockLogic.HoverUnlocked(true, false, true, TimeSpan.FromSeconds(9), 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, false, TimeSpan.FromSeconds(9), 3));
        Assert.False(OverlayLockLogic.HoverUnlocked(true, true, true, TimeSpan.FromSeconds(9), 0));
    }

    [Fact]
    public void ResizeEdgesPickCornersFirstAndCompactOnlyLeftOrRight()
    {
        double w = 360, h = 240, edge = 7;
        Assert.Equal(TopLeft, OverlayLockLogic.ResizeHitTest(2, 2, w, h, edge, false));
        Assert.Equal(BottomRight, OverlayLockLogic.ResizeHitTest(w - 2, h - 2, w, h, edge, false));
        Assert.Equal(TopRight, OverlayLockLogic.ResizeHitTest(w - edge, 0, w, h, edge, false));
        Assert.Equal(BottomLeft, OverlayLockLogic.ResizeHitTest(0, h - edge, w, h, edge, false));
        Assert.Equal(Top, OverlayLockLogic.ResizeHitTest(w / 2, 6.9, w, h, edge, false));
        Assert.Equal(Bottom, OverlayLockLogic.ResizeHitTest(w / 2, h - 1, w, h, edge, false));
        Assert.Equal(Nowhere, OverlayLockLogic.ResizeHitTest(w / 2, h / 2, w, h, edge, false));
        // Compact mode collapses corners to their side and has no top or bottom edge.
        Assert.Equal(Left, OverlayLockLogic.ResizeHitTest(2, 2, w, h, edge, true));
        Assert.Equal(Right, OverlayLockLogic.ResizeHitTest(w - 2, h - 2, w, h, edge, true));
        Assert.Equal(Nowhere, OverlayLockLogic.ResizeHitTest(w / 2, 2, w, h, edge, true));
    }
}
