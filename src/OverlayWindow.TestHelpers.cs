using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private sealed record CombatRowVisual(
        Border Border,
        Border Fill,
        TextBlock Name,
        TextBlock Damage,
        TextBlock Dps,
        TextBlock Share,
        TextBlock Score,
        bool IsOwn,
        long Key,
        string Layout);

    private record ElementToggle(string Key, string Label, bool On);

    /// <summary>
    /// A row counts when its border sits directly in RowsPanel or inside one wrapper placed in
    /// RowsPanel.
    /// </summary>
    private int CountActualCombatRows() => _combatRows.Values.Count(row =>
        row.Border.Parent == RowsPanel ||
        (row.Border.Parent is FrameworkElement { Parent: StackPanel parent } && parent == RowsPanel));

    private Rect GetBoundsRelative(FrameworkElement element) => element.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

    private int NativeHitTest(Point clientPoint)
    {
        Point screen = PointToScreen(clientPoint);
        int x = (int)Math.Round(screen.X), y = (int)Math.Round(screen.Y);
        // WM_NCHITTEST expects screen x in the low 16 bits and y in the high 16 bits. The ushort
        // casts keep negative coordinates from other monitors in their 16-bit form, so x = -10
        // becomes 0xFFF6.
        IntPtr lp = new(unchecked((ushort)y << 16 | (ushort)x));
        bool handled = false;
        IntPtr result = OverlayHitTest(new WindowInteropHelper(this).Handle, NativeApi.WM_NCHITTEST, IntPtr.Zero, lp, ref handled);
        // A result of 0 means the hook left the message unhandled, and callers treat that as no
        // resize region.
        return handled ? unchecked((int)result.ToInt64()) : 0;
    }

    private void ActivateFooterEventLink(Border link)
    {
        MouseButtonEventArgs e = new(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent, Source = link };
        link.RaiseEvent(e);
        if (!e.Handled)
        {
            throw new Exception($"Footer event link did not handle click: {link.Name}");
        }

        Point center = link.TransformToAncestor(this).Transform(new Point(link.ActualWidth / 2, link.ActualHeight / 2));
        int staticHit = OverlayLockLogic.ResizeHitTest(center.X, center.Y, ActualWidth, ActualHeight, 6, false);
        int nativeHit = NativeHitTest(center);
        // The link centre must miss both the 6-pixel resize border and the live hook. Otherwise a
        // real click there would start a resize instead of opening the link.
        if (staticHit != 0 || nativeHit != 0)
        {
            throw new Exception($"Footer event link center fell inside a resize hit region: {link.Name} at {center}, size={ActualWidth:0.0}x{ActualHeight:0.0}, static={staticHit}, native={nativeHit}");
        }
    }

    private async Task RunBossCompletionRegressionAsync(DpsState begin, DpsState end)
    {
        // Fight tracking is cleared first so the begin state counts as a new fight. Activity is
        // then confirmed before the end state is fed in.
        _lastFight = null;
        _wasActive = false;
        _finishedFightId = null;
        _damageClockFight = null;
        _fightEndedAt = null;
        using DpsService activeService = DpsService.StartFake(begin);
        Use(activeService);
        await PollService();
        if (!_wasActive)
        {
            throw new Exception("Boss completion regression did not enter its active state");
        }

        using DpsService completedService = DpsService.StartFake(end);
        Use(completedService);
        await PollService();
    }

    /// <summary>
    /// Fractional coordinates are truncated here, not rounded.
    /// </summary>
    internal static IntPtr PointLParam(Point p) => new IntPtr((ushort)(int)p.X | (long)(ushort)(int)p.Y << 16);

    internal static void ClickButton(Border button)
    {
        MouseButtonEventArgs e = new(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent, Source = button };
        button.RaiseEvent(e);
    }

    /// <summary>
    /// A row is either the border itself or a panel whose first Border child is the row. Anything
    /// else yields null.
    /// </summary>
    internal static Border? UnpinBorder(UIElement row) => row switch { Border border => border, Panel panel => panel.Children.OfType<Border>().FirstOrDefault(), _ => null };

    internal static bool ContainsText(DependencyObject? root, string expected)
    {
        if (root is TextBlock text && text.Text.Contains(expected, StringComparison.Ordinal)) return true;
        if (root == null) return false;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) if (ContainsText(System.Windows.Media.VisualTreeHelper.GetChild(root, i), expected)) return true;
        return false;
    }

    // Out of the build: these take a decompiler leftover type (mh) that exists in no file, and nothing
    // calls them. Define MH_LEFTOVER to build them.
#if MH_LEFTOVER
    private static Effect? OverlayEffect(string element, ref mh context)
    {
        // LowLoad always disables the shadow. Otherwise the element needs the global text shadow
        // or its own entry.
        if (RenderPolicy.LowLoad || (!context.m.TextShadow && !context.m.Shadows.Contains(element))) return null;
        return new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.85 };
    }

    private static TextBlock MakeCell(string text, int column, Color fg, double size, FontWeight weight, Thickness margin, ref mh context)
    {
        // The first column is left-aligned and the rest are right-aligned. Long text is trimmed
        // with an ellipsis.
        TextBlock t = new() { Uid = "row-" + context.current, Text = text, Foreground = new SolidColorBrush(fg), FontSize = size, FontWeight = weight, Effect = OverlayEffect(context.current, ref context), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right, Margin = margin, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(t, column);
        context.row.Children.Add(t);
        return t;
    }
#endif

    /// <summary>
    /// A zero depth centres the shadow, so it reads as a glow.
    /// </summary>
    internal static Effect Glow(Color c, double blur = 10) => new DropShadowEffect { Color = c, BlurRadius = blur, ShadowDepth = 0, Opacity = 0.95 };
}
