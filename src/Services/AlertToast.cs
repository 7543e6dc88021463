/*
 * Builds and shows borderless, top-most, non-activating notification windows. There are four
 * kinds: a plain alert tinted by its event group, and cards whose button opens a URL, runs a
 * caller's action, or opens a folder in Explorer. Each method records the text in AlertHistory,
 * builds a bordered card, then on Loaded either hands the window to OverlayLayoutManager for the
 * anchor window or pins it to the bottom-right of the work area. A 250 ms DispatcherTimer feeds a
 * NotificationLifetime until it reports expiry, then closes the toast. The shared _current field
 * points at the most recently shown toast.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AionDropTracker.Services;

/// Transient top-most notification card. When an anchor window is visible the card is
/// placed by the overlay layout manager; otherwise it sits at the bottom-right of the work area.
internal static class AlertToast
{
    /// <summary>
    /// Set to each new toast just before it is shown. The Closed handlers clear it only while it
    /// still refers to that same window, so closing an older toast never clears the reference to a
    /// newer one.
    /// </summary>
    private static Window? _current;
    internal static Window? Current => _current;
    /// When supplied, toasts are placed relative to this window instead of the
    /// primary screen's work area.
    internal static Func<Window?>? Anchor { get; set; }

    /// <summary>
    /// Default lifetime in seconds. Show uses it when no seconds argument is given, ShowLink and
    /// ShowOpenFolder always use it, and ShowAction raises it to at least 15.
    /// </summary>
    internal static int DurationSeconds { get; set; } = 10;
    /// <summary>
    /// Compared against "small", "wide" and "large" in Show; any other value gets the default font
    /// size and width.
    /// </summary>
    internal static string Size { get; set; } = "default";

    /// <summary>
    /// Shows a plain toast. group picks the accent colour, the icon badge and the value passed to
    /// Register; seconds overrides DurationSeconds for this toast only.
    /// </summary>
    internal static void Show(string text, string? group = null, int? seconds = null)
    {
        // Recorded before any UI is built; a null group is stored as "notification".
        AlertHistory.Record(group ?? "notification", text);
        var app = Application.Current;
        // Unknown and null groups fall through to the blue default; both boss groups share one
        // colour.
        var accent = group switch
        {
            "shugo" => Color.FromRgb(255, 210, 122),
            "rift" => Color.FromRgb(229, 140, 255),
            "raid" => Color.FromRgb(255, 154, 138),
            "worldboss" or "fieldboss" => Color.FromRgb(255, 111, 134),
            "artifact" => Color.FromRgb(127, 224, 255),
            _ => Color.FromRgb(159, 192, 255),
        };
        var inner = new DockPanel();
        // A group with a known icon gets an image badge. "custom" without an icon gets a flag
        // glyph. Any other group without an icon gets no badge, and the text fills the panel
        // alone.
        if (group != null)
        {
            var icon = EventIcons.For(group);
            if (icon != null)
            {
                // The circle fill reuses the accent at alpha 51 of 255, about 20%, so the badge
                // reads as a tint behind the icon.
                var iconBorder = new Border
                {
                    Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                    Margin = new Thickness(0, 0, 12, 0),
                    Background = new SolidColorBrush(Color.FromArgb(51, accent.R, accent.G, accent.B)),
                    BorderBrush = new SolidColorBrush(accent), BorderThickness = new Thickness(1),
                    Child = new System.Windows.Controls.Image { Source = icon, Width = 28, Height = 28 },
                };
                inner.Children.Add(iconBorder);
            }
            else if (group == "custom")
            {
                var circle = new Border
                {
                    Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                    Margin = new Thickness(0, 0, 12, 0),
                    Background = new SolidColorBrush(Color.FromArgb(51, accent.R, accent.G, accent.B)),
                    BorderBrush = new SolidColorBrush(accent), BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = "\uE823", // Flag — custom event alert
                        FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
                        Foreground = new SolidColorBrush(accent),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    },
                };
                inner.Children.Add(circle);
            }
        }
        // Font size follows Size: "small" gives 12.5, "large" gives 17, and everything else,
        // "wide" included, gives 14.5.
        inner.Children.Add(new TextBlock
        {
            Text = text, FontSize = Size == "small" ? 12.5 : Size == "large" ? 17 : 14.5,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = app.TryFindResource("Ink") as Brush ?? Brushes.White,
        });
        // The card border uses the accent at alpha 170, and a zero-depth shadow in the accent
        // gives an even glow on all sides.
        var card = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(242, 16, 22, 44), Color.FromArgb(242, 26, 20, 48), 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(170, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 9, 16, 9), Child = inner,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = accent, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.35 },
        };
        // The anchor is resolved once here. Both the width choice and the Loaded placement use
        // this captured window, not a later call to Anchor.
        var anchor = Anchor?.Invoke();
        var area = WindowDrag.WorkAreaOf(anchor);
        // Width rule: "small" 250, "wide" 440, "large" 400, otherwise the anchor's width with a
        // floor of 260 when it is visible, else 360. An anchor 220 wide gives 260; one 500 wide
        // gives 500. SizeToContent only adjusts height.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
            Width = Size == "small" ? 250 : Size == "wide" ? 440 : Size == "large" ? 400
                  : (anchor is { IsVisible: true } mw ? Math.Max(260, mw.ActualWidth) : 360), Content = card,
            Opacity = 1,
        };
        // Placement waits for Loaded because ActualHeight depends on the wrapped text and is known
        // only after layout.
        w.Loaded += (_, _) =>
        {
            if (anchor is { IsVisible: true })
            {
                var owner = anchor;
                // Boss groups are registered with 40, shugo with 30 and all others with 20;
                // ShowLink, ShowAction and ShowOpenFolder always pass 30.
                OverlayLayoutManager.For(owner).Register(w, group is "fieldboss" or "worldboss" ? 40 : group == "shugo" ? 30 : 20);
                return;
            }
            // Fallback when no anchor is visible: the card's corner is inset 24 px from the right
            // and bottom edges of the work area.
            w.Left = area.Right - w.ActualWidth - 24;
            w.Top = area.Bottom - w.ActualHeight - 24;
        };
        w.MouseLeftButtonUp += (_, _) => w.Close(); // click to dismiss early
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DurationSeconds) };
        var lifetime = new NotificationLifetime(seconds ?? DurationSeconds); // hover-pause
        // The tick interval here replaces the one set at construction. The 0.25 passed to Advance
        // must match this 250 ms period for the lifetime to count real seconds.
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) =>
        {
            // Each tick reports whether the toast is visible and not faded out, and whether the
            // pointer is over it; a true result from Advance ends the toast.
            if (lifetime.Advance(0.25, w.IsVisible && w.Opacity > 0.01, w.IsMouseOver))
            { timer.Stop(); w.Close(); }
        };
        // Stopping the timer here also covers early closes by click, so no ticks reach a closed
        // window.
        w.Closed += (_, _) => { timer.Stop(); if (ReferenceEquals(_current, w)) _current = null; };
        // _current is set before Show so that it is in place when Loaded runs.
        _current = w;
        w.Show();
        timer.Start();
    }

    /// Toast the user can act on with one click: opens the given URL.
    internal static void ShowLink(string text, string url)
    {
        AlertHistory.Record("link", text);
        var app = Application.Current;
        var inner = new DockPanel();
        inner.Children.Add(new TextBlock
        {
            Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = app.TryFindResource("Ink") as Brush ?? Brushes.White,
        });
        var linkBtn = new System.Windows.Controls.Button
        {
            Content = Lang.L("flOpenLink", Array.Empty<object?>()), Padding = new Thickness(11, 5, 11, 5),
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // The URL is handed to the shell with UseShellExecute so the system's default handler
        // opens it; any launch failure is swallowed and the toast stays open.
        linkBtn.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        // The button is docked right and added before the text would be if it came first, but here
        // the text was added first. DockPanel's last child fills, so the button is the filler
        // docked right.
        DockPanel.SetDock(linkBtn, Dock.Right);
        inner.Children.Add(linkBtn);
        var card = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(242, 16, 22, 44), Color.FromArgb(242, 26, 20, 48), 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(170, 159, 192, 255)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 9, 12, 9), Child = inner,
        };
        var anchor = Anchor?.Invoke();
        var area = WindowDrag.WorkAreaOf(anchor);
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
            Width = 390, Content = card,
        };
        // Same placement flow as Show, except the fixed width of 390 is used for the horizontal
        // fallback instead of ActualWidth.
        w.Loaded += (_, _) =>
        {
            if (anchor is { IsVisible: true })
            {
                OverlayLayoutManager.For(anchor).Register(w, 30);
                return;
            }
            w.Left = area.Right - w.Width - 24;
            // Fallback: 24px above the bottom edge, or just below the anchor window when it's visible.
            w.Top = anchor is { IsVisible: true }
                ? Math.Min(anchor.Top + anchor.ActualHeight + 6, area.Bottom - w.ActualHeight - 6)
                : area.Bottom - w.ActualHeight - 24;
        };
        // ShowLink, ShowAction and ShowOpenFolder attach separate Closed handlers, one for
        // _current and one for stopping the timer, and start the timer only after Show.
        w.Closed += (_, _) => { if (ReferenceEquals(_current, w)) _current = null; };
        _current = w;
        w.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DurationSeconds) };
        var lifetime = new NotificationLifetime(DurationSeconds); // hover-pause
        // 250 ms period paired with the 0.25 passed to Advance, as in Show.
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) =>
        {
            if (lifetime.Advance(0.25, w.IsVisible && w.Opacity > 0.01, w.IsMouseOver))
            { timer.Stop(); w.Close(); }
        };
        w.Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// Toast the user can act on with one click: runs the given action.
    internal static void ShowAction(string text, string label, Action action, string? sub = null)
    {
        AlertHistory.Record("action", text);
        // The button is docked right and added first so the text stack added after it fills the
        // remaining width.
        var actionBtn = new System.Windows.Controls.Button
        {
            Content = label, Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var inner = new DockPanel();
        DockPanel.SetDock(actionBtn, Dock.Right);
        inner.Children.Add(actionBtn);
        var body = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        body.Children.Add(new TextBlock
        {
            Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = Application.Current.TryFindResource("Ink") as Brush ?? Brushes.White,
        });
        // The optional second line uses the "Dim" brush, falling back to light grey, and sits 2 px
        // below the main text.
        if (sub != null)
            body.Children.Add(new TextBlock
            {
                Text = sub, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = Application.Current.TryFindResource("Dim") as Brush ?? Brushes.LightGray,
            });
        inner.Children.Add(body);
        // The gold border at alpha 204 is stronger than the blue one used by the other button
        // cards, marking this as the toast with a caller-supplied action.
        var card = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(242, 16, 22, 44), Color.FromArgb(242, 26, 20, 48), 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(204, 255, 210, 122)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 9, 12, 9), Child = inner,
        };
        var anchor = Anchor?.Invoke();
        var area = WindowDrag.WorkAreaOf(anchor);
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
            Width = 410, Content = card,
        };
        // The window closes before the action runs, so the toast is gone even if the action
        // throws; exceptions from the action are swallowed.
        actionBtn.Click += (_, _) => { w.Close(); try { action(); } catch (Exception) { } };
        w.Loaded += (_, _) =>
        {
            if (anchor is { IsVisible: true })
            {
                OverlayLayoutManager.For(anchor).Register(w, 30);
                return;
            }
            w.Left = area.Right - w.Width - 24;
            w.Top = area.Bottom - w.ActualHeight - 24;
        };
        w.Closed += (_, _) => { if (ReferenceEquals(_current, w)) _current = null; };
        _current = w;
        w.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Action toasts stay up at least 15 seconds: with DurationSeconds 10 the lifetime is 15,
        // with 20 it is 20.
        var lifetime = new NotificationLifetime(Math.Max(DurationSeconds, 15)); // hover-pause
        timer.Tick += (_, _) =>
        {
            if (lifetime.Advance(0.25, w.IsVisible && w.Opacity > 0.01, w.IsMouseOver))
            { timer.Stop(); w.Close(); }
        };
        w.Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// Toast with an "open folder" button that shows the given folder in Explorer.
    internal static void ShowOpenFolder(string text, string folder)
    {
        // Records under "folder", then builds a card with the same layout as ShowAction but a
        // fixed localized button label.
        AlertHistory.Record("folder", text);
        var btn = new System.Windows.Controls.Button
        {
            Content = Lang.L("reportOpenFolder", Array.Empty<object?>()), Padding = new Thickness(11, 5, 11, 5),
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // explorer.exe receives the folder path as its argument; any launch failure is swallowed.
        btn.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true }); } catch { } };
        var inner = new DockPanel();
        DockPanel.SetDock(btn, Dock.Right);
        inner.Children.Add(btn);
        inner.Children.Add(new TextBlock
        {
            Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Application.Current.TryFindResource("Ink") as Brush ?? Brushes.White,
        });
        var card = new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(242, 16, 22, 44), Color.FromArgb(242, 26, 20, 48), 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(170, 159, 192, 255)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 9, 12, 9), Child = inner,
        };
        var anchor = Anchor?.Invoke();
        var area = WindowDrag.WorkAreaOf(anchor);
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowActivated = false, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
            Width = 410, Content = card,
        };
        // Same placement as ShowLink, with a 410 px width for the right-edge inset.
        w.Loaded += (_, _) =>
        {
            if (anchor is { IsVisible: true })
            {
                OverlayLayoutManager.For(anchor).Register(w, 30);
                return;
            }
            w.Left = area.Right - w.Width - 24;
            // Fallback: 24px above the bottom edge, or just below the anchor window when it's visible.
            w.Top = anchor is { IsVisible: true }
                ? Math.Min(anchor.Top + anchor.ActualHeight + 6, area.Bottom - w.ActualHeight - 24)
                : area.Bottom - w.ActualHeight - 24;
        };
        w.Closed += (_, _) => { if (ReferenceEquals(_current, w)) _current = null; };
        _current = w;
        w.Show();
        // As in the other methods, the 250 ms interval set below replaces the one given here.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DurationSeconds) };
        var lifetime = new NotificationLifetime(DurationSeconds); // hover-pause
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) =>
        {
            if (lifetime.Advance(0.25, w.IsVisible && w.Opacity > 0.01, w.IsMouseOver))
            { timer.Stop(); w.Close(); }
        };
        w.Closed += (_, _) => timer.Stop();
        timer.Start();
    }
}
