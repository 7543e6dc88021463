using System.Windows;

namespace AionDropTracker;

/// <summary>One-button lock geometry and resize policy used by the native overlay hit-test.</summary>
internal static class OverlayLockLogic {
    /// <summary>
    /// Win32 WM_NCHITTEST result codes.
    /// </summary>
    private const int HTNOWHERE = 0, HTCLIENT = 1, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
        HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

    /// <summary>
    /// Half-open: left and top are inclusive, right and bottom exclusive. An empty rect never
    /// contains a point. With rect (120,240,24,24), x 143.9 is inside and x 144 is not.
    /// </summary>
    internal static bool Contains(Rect screenRect, double x, double y)
        => !screenRect.IsEmpty && x >= screenRect.Left && x < screenRect.Right && y >= screenRect.Top && y < screenRect.Bottom;

    /// <summary>Client hit inside the lock button, -1 everywhere else.</summary>
    internal static int LockedHitTest(Rect screenRect, double x, double y)
        => !Contains(screenRect, x, y) ? -1 : HTCLIENT;

    /// <summary>
    /// x and y must be in the same units as width and height. Corners win over edges. Compact mode
    /// offers only left and right, so corners collapse to those sides. With edge 7 and width 360, x
    /// ≥ 353 is right.
    /// </summary>
    internal static int ResizeHitTest(double x, double y, double width, double height, double edge, bool compact) {
        bool left = x < edge, right = x >= width - edge, top = y < edge, bottom = y >= height - edge;
        if (compact) return left ? HTLEFT : right ? HTRIGHT : HTNOWHERE;
        if (left) return top ? HTTOPLEFT : bottom ? HTBOTTOMLEFT : HTLEFT;
        if (right) return top ? HTTOPRIGHT : bottom ? HTBOTTOMRIGHT : HTRIGHT;
        return top ? HTTOP : bottom ? HTBOTTOM : HTNOWHERE;
    }

    /// <summary>
    /// A locked overlay opens for clicks while the pointer, with the cursor shown, has stayed over
    /// it for the given seconds without a break; 0 seconds turns hover unlocking off. Leaving the
    /// overlay ends it at once.
    /// </summary>
    internal static bool HoverUnlocked(bool locked, bool over, bool hovering, TimeSpan hoveredFor, double seconds)
        => locked && over && hovering && seconds > 0 && hoveredFor.TotalSeconds >= seconds;

    /// <summary>Checks the lock-button and resize-edge hit-test mapping; throws on a mismatch.</summary>
    internal static void SelfTest() {
        var button = new Rect(120, 240, 24, 24);
        if (!Contains(button, 120, 240) || !Contains(button, 143.9, 263.9) || Contains(button, 144, 250)
            || Contains(button, 130, 264) || LockedHitTest(button, 130, 250) != HTCLIENT
            || LockedHitTest(button, 119.9, 250) != -1 || LockedHitTest(Rect.Empty, 130, 250) != -1)
            throw new Exception("Overlay single-button native hit-test policy failed");
        // Input is given in device pixels and scaled back to DIPs. A point 2 pixels from an edge
        // must still hit that edge at 100%, 125% and 150%.
        foreach (double dpiScale in new[] { 1.0, 1.25, 1.5 }) {
            double width = 360, height = 240, edge = 7;
            int TestHit(double dx, double dy) => ResizeHitTest(dx / dpiScale, dy / dpiScale, width, height, edge, false);
            if (TestHit(2, 2) != HTTOPLEFT || TestHit(width * dpiScale - 2, 2) != HTTOPRIGHT || TestHit(2, height * dpiScale - 2) != HTBOTTOMLEFT
                || TestHit(width * dpiScale - 2, height * dpiScale - 2) != HTBOTTOMRIGHT || TestHit(width * dpiScale / 2, 2) != HTTOP
                || TestHit(width * dpiScale / 2, height * dpiScale - 2) != HTBOTTOM || ResizeHitTest(width / 2, height / 2, width, height, edge, false) != HTNOWHERE
                || ResizeHitTest(20, height - 20, width, height, edge, false) != HTNOWHERE || ResizeHitTest(2, 2, width, height, edge, true) != HTLEFT
                || ResizeHitTest(width - 2, height - 2, width, height, edge, true) != HTRIGHT)
                throw new Exception($"Overlay resize hit-test mapping failed at DPI {dpiScale:0.##}");
        }
    }
}
