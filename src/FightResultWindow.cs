/*
 * Builds a borderless, topmost popup that shows one player's result from a finished fight. It
 * shows the outcome and duration, a title, a grid of stats including the player's damage rank, a
 * skill line and a details button. Width follows the owner overlay's attachment width and height
 * follows the content. A 250 ms timer passes elapsed time, visibility and hover to a
 * NotificationLifetime, and the window closes itself when that returns true. The timer starts on
 * Loaded and stops on Closed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed class FightResultWindow : Window
{
    private readonly DispatcherTimer _timer;
    internal string FightId { get; }
    internal Button DetailsButton { get; private set; } = null!;

    internal FightResultWindow(OverlayWindow owner, DpsState fight, DpsPlayer player,
        string title, string? skill, bool defeated, int duration, Action<Point> details)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        FightId = fight.FightId;
        Owner = owner;
        // Showing the popup does not take keyboard focus from the window the user is working in.
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        // WPF only allows a transparent window when WindowStyle is None, which is set just above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Width = owner.AttachmentWidth;
        SizeToContent = SizeToContent.Height;

        var root = new StackPanel();

        // Close button (top-right).
        var header = new DockPanel();
        var close = new Button
        {
            Content = "×", Width = 24, Height = 24, MinWidth = 0, MinHeight = 0,
            Template = OverlayButtonTemplate.Create(), Background = Brushes.Transparent,
            Foreground = Brushes.White, Padding = new Thickness(0),
            FontSize = 17
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // The outcome text is chosen by defeated, and the duration is formatted as minutes and
        // seconds, so 95 seconds shows 01:35.
        header.Children.Add(Label($"{Lang.L(defeated ? "cs422" : "cs441")} · {TimeSpan.FromSeconds(fight.DurationSec):mm\\:ss}", 11, "#A7C4FF"));
        root.Children.Add(header);
        root.Children.Add(new TextBlock { Text = title, ToolTip = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        var stats = new UniformGridWithMargin();
        // Players are ranked by damage, highest first, and the place is the index plus one, so the
        // third of five shows "3 / 5". If the player's Id is not found, FindIndex gives -1 and the
        // place reads "0 / n".
        var sorted = fight.Players.OrderByDescending(p => p.Damage).ToArray();
        foreach (var stat in new (string Key, string Value)[]
        {
            ("fdDps", player.Dps.ToString("N0", Lang.Culture)),
            ("fdDamage", player.Damage.ToString("N0", Lang.Culture)),
            ("fdShare", player.Share.ToString("P1", Lang.Culture)),
            ("hoverPlace", $"{Array.FindIndex(sorted, p => p.Id == player.Id) + 1} / {sorted.Length}"),
            ("fdCrit", player.CritRate?.ToString("P1", Lang.Culture) ?? "—")
        })
        {
            var item = new StackPanel { Margin = new Thickness(0, 3, 6, 0) };
            item.Children.Add(Label(Lang.L(stat.Key), 10, "#B5C2DA"));
            // Only the DPS value gets the larger font and the violet colour.
            item.Children.Add(Label(stat.Value, stat.Key == "fdDps" ? 20 : 15, stat.Key == "fdDps" ? "#C2ACFF" : "#F0D8A6"));
            stats.Children.Add(item);
        }
        root.Children.Add(stats);
        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var detailsButton = new Button { Content = Lang.L("chatDetails"), Padding = new Thickness(9, 5, 9, 5), FontSize = 12 };
        DetailsButton = detailsButton;
        // The callback gets the screen position 12,12 px inside this window's top-left corner.
        detailsButton.Click += (_, _) => details(PointToScreen(new Point(12, 12)));
        DockPanel.SetDock(detailsButton, Dock.Right);
        footer.Children.Add(detailsButton);
        footer.Children.Add(new TextBlock { Text = skill ?? "", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(188, 198, 222)), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(footer);

        Content = new Border
        {
            Padding = new Thickness(10, 6, 10, 8),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(107, 119, 166)),
            Background = new SolidColorBrush(Color.FromArgb(218, 20, 31, 54)),
            Child = root
        };

        var lifetime = new NotificationLifetime(duration);
        var last = DateTime.UtcNow;
        // Elapsed time is measured between actual ticks rather than assumed to be 250 ms, since
        // dispatcher ticks can arrive late. The lifetime is told whether the popup is visibly
        // shown (opacity above .01) and whether the mouse is over it.
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - last).TotalSeconds;
            last = now;
            if (lifetime.Advance(elapsed, IsVisible && Opacity > .01, IsMouseOver))
                Close();
        };
        // last is reset here so that time before the window loaded is not counted.
        Loaded += (_, _) => { last = DateTime.UtcNow; _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Parses a colour string such as "#A7C4FF" into a new brush on each call. Long text is trimmed
    /// with an ellipsis.
    /// </summary>
    private static TextBlock Label(string text, double size, string color)
        => new()
        {
            Text = text, FontSize = size, Foreground = (Brush)new BrushConverter().ConvertFromString(color)!,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    private sealed class UniformGridWithMargin : UniformGrid
    {
        internal UniformGridWithMargin()
        {
            // Three columns, so the five stats fill one full row and two cells of a second row.
            Columns = 3;
        }
    }
}
