/*
 * Helpers for the overlay window: they build a live target row from the current DPS state, count
 * the combat rows shown in the rows panel, measure elements relative to the header grid, and run
 * the window's own hit-test handler on a point without a real mouse message.
 */
using AionDropTracker.Services;
using System.Media;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;

namespace AionDropTracker;

public partial class OverlayWindow
{
    private static readonly TimeSpan StartupVisibilityInterval = TimeSpan.FromSeconds(8);
    private static readonly HashSet<long> AwakenedAteron = new() { 2701374, 2921327, 2921328, 2921329, 2921330, 2921331, 2921334, 2921335, 2921336, 2921337, 2921338, 2921339, 2921340, 2980280, 2980281, 2980282, 2980283, 2980284, 2980285, 2980286, 2980287, 2980288, 2980289 };
    internal static readonly string[] NameEffects = ["none", "glow", "gold", "neon", "frost", "violet", "rainbow", "fire", "toxic", "ocean", "sakura", "sunset", "outline", "mono"];

    /// <summary>
    /// Requires a non-null TargetId and at least one player marked IsSelf, otherwise First throws.
    /// </summary>
    internal static DpsTargetRow SessionTargetRow(DpsState state, double last)
        => new(
            state.TargetId!.Value,
            state.Target,
            state.Target.IsBoss,
            IsLive: true,
            state.DurationSec,
            state.TotalDamage,
            state.Players.First(p => p.IsSelf).Damage,
            state.Active,
            last);

    private System.Windows.Rect OverlayBounds(System.Windows.FrameworkElement element)
        => element.TransformToAncestor(HeaderGrid).TransformBounds(new System.Windows.Rect(element.RenderSize));

    /// <summary>
    /// Counts a row when its border sits directly in RowsPanel or inside a wrapper placed directly
    /// in RowsPanel; detached or deeper-nested rows are skipped.
    /// </summary>
    private int CombatRowCount()
        => _combatRows.Values.Count(row => row.Border.Parent == RowsPanel
            || (row.Border.Parent is System.Windows.FrameworkElement container && container.Parent == RowsPanel));

    /// <summary>
    /// Unlike OverlayBounds, this uses the last arranged ActualWidth/ActualHeight rather than
    /// RenderSize.
    /// </summary>
    private System.Windows.Rect ActualBounds(System.Windows.FrameworkElement element)
        => element.TransformToAncestor(HeaderGrid)
            .TransformBounds(new System.Windows.Rect(0, 0, element.ActualWidth, element.ActualHeight));

    /// <summary>
    /// Converts a client point to screen coordinates and runs the overlay's
    /// WM_NCHITTEST handler on it; returns 0 when the handler does not handle it.
    /// </summary>
    private int NativeCaptionHitTest(System.Windows.Point clientPoint)
    {
        var screen = PointToScreen(clientPoint);
        var x = (int)Math.Round(screen.X);
        var y = (int)Math.Round(screen.Y);
        // Packs the point as an lParam, with x in the low word and y in the high word; for
        // example, x = -5 keeps only 0xFFFB.
        var point = new IntPtr(((y & 0xffff) << 16) | (x & 0xffff));
        var handled = false;
        // The handler sets handled only when it claims the point, so its result is used only then.
        var hit = OverlayHitTest(new WindowInteropHelper(this).Handle, 132, IntPtr.Zero, point, ref handled);
        return handled ? (int)hit.ToInt64() : 0;
    }
}
