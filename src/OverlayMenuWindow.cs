/*
 * A borderless, topmost pop-up menu owned by an overlay window that shows a close button and one
 * row per action. Once loaded, it measures itself and places itself beside the triggering button
 * inside the owner's work area, converting device pixels to device-independent units. It closes
 * when the close button or any action is clicked, or when CheckOutside sees a new mouse press
 * outside its bounds. CheckOutside detects presses by comparing each call with the previous one,
 * so it has to be called repeatedly with the current pointer state.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Owner-attached in-game action menu; it owns its single ordinary top-level mouse surface.</summary>
internal sealed class OverlayMenuWindow : Window {
    /// <summary>
    /// -1 is the Win32 HWND_TOPMOST insert-after value for SetWindowPos.
    /// </summary>
    private static readonly nint HwndTopmost = -1;
    /// <summary>
    /// Starting at true means the first call must see a release before a press counts as a new
    /// click.
    /// </summary>
    private bool _lastPressed = true; // ignore a click already down when opened
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Right of and below the button; flipped to the left or above when the work area has no room.</summary>
    internal static Rect Placement(Rect button, Size size, Rect work) {
        // Capping to the work area keeps the clamp bounds ordered. Example: button
        // (1776,100,24,24), size 200×150, work 1920×1080: left 1802 overflows to 2002, so it flips
        // to 1776−200−2 = 1574, and top stays at 126.
        double width = Math.Min(size.Width, work.Width), height = Math.Min(size.Height, work.Height);
        double left = button.Right + 2;
        if (left + width > work.Right) left = button.Left - width - 2;
        double top = button.Bottom + 2;
        if (top + height > work.Bottom) top = button.Top - height - 2;
        // Math.Max keeps min no greater than max, which Math.Clamp requires to avoid throwing.
        return new Rect(Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - width)),
            Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - height)), width, height);
    }

    internal OverlayMenuWindow(OverlayWindow owner, FrameworkElement button, (string Text, string Icon, Action Run)[] actions) {
        Owner = owner; Topmost = true; ShowActivated = false; ShowInTaskbar = false;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        var panel = new StackPanel();
        var close = new Button { Content = "×", Padding = new Thickness(0), Width = 26, Height = 26, MinWidth = 0, MinHeight = 0, Template = OverlayButtonTemplate.Create(), Background = Brushes.Transparent, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, FontSize = 18 };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        foreach (var (text, icon, run) in actions) {
            var content = new DockPanel();
            content.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 28, FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var item = new Button { Content = content, MinWidth = 0, MinHeight = 0, Template = OverlayButtonTemplate.Create(), Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 2, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // The menu closes before the action runs.
            item.Click += (_, _) => { Close(); run(); };
            panel.Children.Add(item);
        }
        Content = new Border { Padding = new Thickness(8), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(104, 118, 160)), Background = new SolidColorBrush(Color.FromArgb(245, 14, 23, 45)), Child = panel };
        Loaded += (_, _) => {
            // Forces a layout pass so ActualWidth and ActualHeight already reflect SizeToContent
            // when passed to Placement.
            UpdateLayout();
            var work = WindowDrag.OwnerWorkArea(owner);
            var topLeft = button.PointToScreen(new Point(0, 0));
            var bottomRight = button.PointToScreen(new Point(button.ActualWidth, button.ActualHeight));
            // PointToScreen returns device pixels. TransformFromDevice converts them to the units
            // used by Left and Top, falling back to identity when the owner has no presentation
            // source.
            var dpi = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var placed = Placement(new Rect(dpi.Transform(topLeft), dpi.Transform(bottomRight)), new Size(ActualWidth, ActualHeight), work);
            Left = placed.Left; Top = placed.Top;
            var hwnd = new WindowInteropHelper(this).Handle;
            // The flags are SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE, so this only re-asserts
            // topmost z-order without stealing focus or moving the window.
            SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, 0x0010 | 0x0003);
        };
    }

    internal void CheckOutside(int x, int y, bool pressed) {
        if (pressed && !_lastPressed && IsVisible) {
            // x and y are screen device pixels and are converted to device-independent units
            // before being compared with the window bounds.
            var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity; var point = dpi.Transform(new Point(x, y));
            if (!new Rect(Left, Top, ActualWidth, ActualHeight).Contains(point)) Close();
        }
        // Stored on every call, visible or not, so only a released-to-pressed transition triggers
        // the outside check.
        _lastPressed = pressed;
    }
}
