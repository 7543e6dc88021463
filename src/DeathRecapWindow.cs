/*
 * Builds a borderless, always-on-top popup that recaps the local player's latest death: damage,
 * damage-over-time and healing totals, the killer, the last heal, and a card of the final hits.
 * Show fetches the recap from the service, closes any recap already open and shows the new one
 * next to the overlay. A static field holds the single open instance. A 250 ms timer passes
 * measured elapsed time, visibility and hover state to a NotificationLifetime, which decides when
 * the window closes. A click anywhere also closes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Last-minute recap shown automatically when the local player dies.</summary>
internal sealed class DeathRecapWindow : Window
{
    /// <summary>
    /// Closed clears this field only if it still points at this window, so closing an older recap
    /// never drops a newer one.
    /// </summary>
    private static DeathRecapWindow? _open;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private DeathRecapWindow(DeathRecap death, Icons? icons, int seconds)
    {
        // The window opens without being activated, so it does not take focus when it appears.
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency when WindowStyle is None, which is why WindowStyle
        // is set first.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Width = 380;
        SizeToContent = SizeToContent.Height;

        var panel = new StackPanel();
        var title = new DockPanel();
        var close = new Button
        {
            Content = "×",
            ToolTip = Lang.L("drClose"),
            Width = 24,
            Height = 24,
            MinWidth = 0,
            MinHeight = 0,
            Template = OverlayButtonTemplate.Create(),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            FontSize = 17
        };
        // Resource references rather than fixed brushes, so theme changes restyle the window while
        // it is open.
        close.SetResourceReference(Control.ForegroundProperty, "Ink");
        close.Click += (_, _) => Close();
        // The close button is added before the title because a DockPanel stretches its last child
        // to fill the remaining space.
        DockPanel.SetDock(close, Dock.Right);
        title.Children.Add(close);
        title.Children.Add(Line(Lang.L("drTitle"), 15, "Ink", FontWeights.SemiBold));
        panel.Children.Add(title);

        // Number shows missing totals as zero, so a null Dot still reads "0".
        var summary = Lang.L("drSummary", Number(death.Taken), Number(death.Dot), Number(death.Healed));
        if (death.TimeToDeath is { } span)
            summary += " · " + Lang.L("drTimeToDeath", span.ToString("0.0", Lang.Culture));
        panel.Children.Add(Line(summary, 12, "Ink"));
        if (!string.IsNullOrEmpty(death.Killer))
            panel.Children.Add(Line(Lang.L("drKiller", death.Killer, death.KillerSkill ?? ""), 12, "Bad"));
        // The most recent heal in hit order; Abs makes the gap positive, e.g. a heal At -2.4
        // against a death At 0 shows "2.4".
        if (death.Hits.LastOrDefault(h => h.IsHeal) is { } lastHeal)
        {
            var ago = Math.Abs(lastHeal.At - death.At);
            panel.Children.Add(Line(
                Lang.L("drLastHeal", lastHeal.Source, Number(lastHeal.Amount), ago.ToString("0.0", Lang.Culture)),
                11.5, "Faint"));
        }
        var lastHits = FightDetailsWindow.DeathCard(death, icons, death.Player, false);
        lastHits.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(lastHits);

        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 10),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        border.SetResourceReference(Border.BackgroundProperty, "Panel");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = border;

        MouseLeftButtonUp += (_, _) => Close();

        var lifetime = new NotificationLifetime(seconds);
        // Reset again on Loaded so the time spent building the window is not counted against the
        // lifetime.
        var last = DateTime.UtcNow;
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            // Elapsed time comes from the clock rather than the tick count, so late ticks still
            // advance the lifetime correctly.
            var delta = (now - last).TotalSeconds;
            last = now;
            if (lifetime.Advance(delta, IsVisible, IsMouseOver))
                Close();
        };
        Loaded += (_, _) => { last = DateTime.UtcNow; _timer.Start(); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_open == this) _open = null;
        };
    }

    /// <summary>Fetch and show the most recent death for <paramref name="player"/>. No-op if there
    /// is none. Replaces any open recap.</summary>
    internal static async Task Show(OverlayWindow overlay, DpsService service, long player, int seconds)
    {
        DeathRecap? death;
        // Any failure while fetching ends the call quietly, and no window is shown.
        try { death = await service.LastDeath(player); } catch { return; }
        if (death is null) return;
        _open?.Close();
        // The display time is clamped to 3–60 seconds: 1 becomes 3 and 120 becomes 60.
        _open = new DeathRecapWindow(death, overlay.ClassIcons, Math.Clamp(seconds, 3, 60))
        {
            Owner = overlay,
            Width = Math.Max(360, overlay.AttachmentWidth)
        };
        OverlayLayoutManager.For(overlay).Register(_open, 45);
        _open.Show();
    }

    /// <summary>Static sample death recap used for previews.</summary>
    internal static Window Preview() => new DeathRecapWindow(new DeathRecap(
        "Selvane",
        "",
        0,
        [
            new DeathHit(Lang.L("sampleBossBakarma"), Lang.L("sampleGriffonArrow"), 18400, 100, 81, -6.2, "ICON_RA_SKILL_006", null, true, false),
            new DeathHit("Tovrin", Lang.L("sampleHealingLight"), 9200, 58, 70, -2.4, "ICON_CL_SKILL_006", null, false, true),
            new DeathHit(Lang.L("sampleBossBakarma"), Lang.L("sampleGriffonArrow"), 31900, 64, 34, -1.1, "ICON_RA_SKILL_006", null, true, false),
            new DeathHit(Lang.L("sampleBossBakarma"), Lang.L("sampleGriffonArrow"), 31900, 34, 0, -0.1, "ICON_RA_SKILL_006", null, false, false)
        ],
        1,
        82200,
        0,
        9200,
        3.4,
        Lang.L("sampleBossBakarma"),
        Lang.L("sampleGriffonArrow")), null, 60)
    {
        // Manual placement at the origin, leaving the caller to position the preview.
        WindowStartupLocation = WindowStartupLocation.Manual,
        Left = 0,
        Top = 0
    };

    /// <summary>
    /// Formats with group separators in Lang.Culture, e.g. 82200 becomes "82,200" in an English
    /// culture.
    /// </summary>
    private static string Number(long? value) => (value ?? 0).ToString("N0", Lang.Culture);

    /// <summary>
    /// Wrapping text with its foreground tied to the named theme resource; the weight defaults to
    /// Normal.
    /// </summary>
    private static TextBlock Line(string text, double size, string brush, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }
}
