/*
 * Handles clicks and menu actions on the overlay's meter rows, plus small helpers that build row
 * content and gradient brushes. A row click opens either a separate fight-details window or an
 * in-place player detail. The choice depends on the details-view setting and on whether the live
 * service state contains the clicked player. Menu items reuse the existing click handlers by
 * passing a throwaway ToggleButton whose Tag carries the chosen mode or scope. Closing the menu
 * window clears the menu fields, then rechecks the pointer and the window opacity.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media.Animation;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using AionDropTracker.Services.Portal;
using AionDropTracker.Services.Retention;
using AionDropTracker.Services.Scaling;
using AionDropTracker.Services.SkillMap;
using AionDropTracker.Services.Sound;
using AionDropTracker.Ui;
using AionDropTracker.Ui.Controls;
using In = System.Windows.Input;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using ListView = System.Windows.Controls.ListView;
using Point = System.Windows.Point;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Controls=AionDropTracker.Ui.Controls;

namespace AionDropTracker;

public partial class OverlayWindow
{
    private async void PlayerRow_Click(long id, AionDropTracker.Services.DpsState? fight, string? detailsView, MouseButtonEventArgs e)
    {
        // The click is marked handled before any early return, so parent elements never also
        // process it, even when no details open.
        e.Handled = true;
        if (!ShouldOpenRowDetails(e.ClickCount) || !_settings.Meter.ClickDetails) return;
        HidePlayerHover();
        var detailsService = _service;
        // Stays null when there is no service, no state yet, or no player with this id.
        var detailsPlayer = detailsService is null ? null : _serviceState?.Players.FirstOrDefault(p => p.Id == id);
        if (detailsService is not null && detailsPlayer is not null)
        {
            var position = PointToScreen(new Point(0, 0));
            if (FightDetailsRouting.UsesNewWindow(detailsView))
            {
                // The fight id falls back from the service state's id, to the clicked fight's id,
                // to "current".
                FightDetailsWindow.Open(this, detailsService, ClassIcons, detailsPlayer,
                    _serviceState.FightId ?? fight?.FightId ?? "current",
                    ResolveTargetName(_serviceState.Target, detailsPlayer.Name));
                return;
            }
            // The in-place detail opens at the window's top-left corner, converted to screen
            // coordinates.
            await OpenPlayerDetail(id, (int)position.X, (int)position.Y,
                _serviceState.FightId ?? "current");
            return;
        }
        if (FightDetailsRouting.UsesNewWindow(_settings.Meter.DetailsView) && _service is not null)
        {
            var fallback = _serviceState?.Players.FirstOrDefault(p => p.Id == id);
            if (fallback is not null)
            {
                FightDetailsWindow.Open(this, _service, ClassIcons,
                    fallback with { ClassName = DpsTab.NormalizeClass(fallback.ClassId, fallback.ClassName) },
                    _lastServiceFight ?? "current",
                    ResolveTargetName(_serviceState.Target, fallback.Name));
                return;
            }
        }
        // This last path places the detail at the click point in screen coordinates. Any exception
        // is discarded so it cannot escape the async void handler.
        var sp = PointToScreen(e.GetPosition(this));
        try { await OpenPlayerDetail(id, (int)sp.X, (int)sp.Y, fight?.FightId ?? "current"); } catch { }
    }

    /// <summary>
    /// Returns a per-player formatter that captures one fight, so every chat line is built against
    /// the same state.
    /// </summary>
    private Func<AionDropTracker.Services.DpsPlayer, string> ChatLineFor(AionDropTracker.Services.DpsState latestFight) =>
        p => ChatLine(p, latestFight);

    /// <summary>
    /// Only the player whose id equals firstId gets a copy with Damage set to 999999. Every other
    /// player is returned unchanged.
    /// </summary>
    private static AionDropTracker.Services.DpsPlayer WithTestDamage(AionDropTracker.Services.DpsPlayer player, long firstId) =>
        player.Id != firstId ? player : player with { Damage = 999999L };

    private static void RaiseRowClick(System.Windows.Controls.Border row, int count)
    {
        // Builds a synthetic left-button down event with timestamp 0, routed as
        // MouseLeftButtonDown on the row.
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = System.Windows.UIElement.MouseLeftButtonDownEvent };
        // ClickCount has no public setter, so it is set through reflection. This lets callers
        // simulate single or double clicks.
        typeof(MouseButtonEventArgs).GetProperty("ClickCount")!.SetValue(args, count);
        row.RaiseEvent(args);
    }

    private static void AddStatRow(System.Windows.Controls.StackPanel stack, string label, string value)
    {
        var dp = new DockPanel();
        // The value is docked right and added first, so the label added afterwards fills the
        // remaining width.
        var val = new TextBlock { Text = value, Foreground = Brushes.White, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = OverlayContentInset };
        DockPanel.SetDock(val, System.Windows.Controls.Dock.Right);
        dp.Children.Add(val);
        dp.Children.Add(new TextBlock { Text = label, Foreground = OverlayBrush("#AFC0E8"), FontSize = OverlayContentInset, Margin = new System.Windows.Thickness(0, 0, 16, 0) });
        stack.Children.Add(dp);
    }

    private async void RowMenu_Open(System.Windows.Controls.StackPanel stack, AionDropTracker.Services.DpsService service, AionDropTracker.Services.DpsPlayer p)
    {
        // Tag works as a once-only flag. The first open loads the skills and later opens return at
        // once, even if that first load failed.
        if (stack.Tag is not null) return;
        stack.Tag = true;
        try
        {
            // Skills always come from the "current" fight, whichever fight the row belongs to.
            var top = await service.Skills(p.Id, "current");
            stack.Children.Add(new TextBlock { Text = Lang.L("fdTopSkills"), Foreground = OverlayBrush("#AFC0E8"), FontSize = 11, Margin = new System.Windows.Thickness(0, 8, 0, 2) });
            // Shows the three highest-damage skills. Each share is formatted as a whole percent in
            // the UI culture, so 0.456 shows as about 46%.
            foreach (var s in top.OrderByDescending(x => x.Damage).Take(3))
            {
                var sp = new DockPanel { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
                var share = new TextBlock { Text = s.Share.ToString("P0", Lang.Culture), Foreground = Brushes.White, FontSize = 10.5, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                DockPanel.SetDock(share, System.Windows.Controls.Dock.Right);
                sp.Children.Add(share);
                // The icon is optional. Without ClassIcons or a resolved icon, the line shows only
                // the name and the share.
                var icon = ClassIcons is null ? null : await ClassIcons.SkillForAsync(s.SkillId, s.Name, s.Icon);
                if (icon is not null)
                    sp.Children.Add(new System.Windows.Controls.Image { Source = icon, Width = 17, Height = 17, Margin = new System.Windows.Thickness(0, 0, 5, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                sp.Children.Add(new TextBlock { Text = s.Name ?? "?", Foreground = OverlayBrush("#E8ECF8"), FontSize = 10.5, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
                stack.Children.Add(sp);
            }
        }
        catch { }
    }

    /// <summary>
    /// Scales each RGB channel by k, clamps it to 0–255 and keeps alpha. With k=1.2, R=200 becomes
    /// 240 and R=230 clamps to 255.
    /// </summary>
    private static Color AdjustColor(Color c, double k) =>
        Color.FromArgb(c.A, (byte)Math.Clamp(c.R * k, 0, 255), (byte)Math.Clamp(c.G * k, 0, 255), (byte)Math.Clamp(c.B * k, 0, 255));

    /// <summary>
    /// Stops are spaced evenly from 0 to 1, so three stops fall at 0, 0.5 and 1, and a single stop
    /// sits at 0. Angle 0 gives a horizontal gradient. Each string must be a color that
    /// ColorConverter can parse.
    /// </summary>
    private static Brush Gradient(double k, params string[] stops) => new LinearGradientBrush(new System.Windows.Media.GradientStopCollection(
        stops.Select((c, i) => new System.Windows.Media.GradientStop(AdjustColor((Color)ColorConverter.ConvertFromString(c), k), stops.Length == 1 ? 0 : (double)i / (stops.Length - 1)))), 0);

    private void AddSegmentMode(System.Windows.Controls.ContextMenu menu, string label, string mode)
    {
        // The item shows as checked when its mode matches the saved segment mode.
        var item = new System.Windows.Controls.MenuItem { Header = label, IsCheckable = true, IsChecked = _settings.Meter.SegmentMode == mode };
        // A temporary ToggleButton carries the mode in its Tag, because SegmentMode_Click reads
        // the mode from its sender.
        item.Click += (_, _) => SegmentMode_Click(new ToggleButton { Tag = mode }, new System.Windows.RoutedEventArgs());
        menu.Items.Add(item);
    }

    private void NewRunMenu_Click(object sender, RoutedEventArgs e) => NewRun_Click(this, new System.Windows.RoutedEventArgs());

    private void MetricModeMenu_Click(string mode) =>
        MetricMode_Click(new ToggleButton { Tag = mode }, new System.Windows.RoutedEventArgs());

    /// <summary>
    /// The active scope shows a fixed marker glyph in place of its own scope glyph.
    /// </summary>
    private (string Label, string Glyph, Action Click) ScopeRow(string scope, string key) =>
        (Lang.L(key), _settings.Meter.Scope == scope ? "\uE73E" : ScopeGlyph(scope),
            () => Scope_Click(new ToggleButton { Tag = scope }, new System.Windows.RoutedEventArgs()));

    /// <summary>
    /// Defers the call and captures the button and the original event args for later.
    /// </summary>
    private Action FightsAction(FrameworkElement button, MouseButtonEventArgs e) => () => Fights_Click(button, e);

    private Action ScopeResetAction(FrameworkElement button, MouseButtonEventArgs e) => () => ScopeReset_Click(button, e);

    private void MenuWindow_Closed(object? sender, EventArgs e)
    {
        // The menu fields are cleared before CheckPointer and ApplyWindowOpacityTarget run, so
        // both see the menu as closed.
        _menuOpen = false; _menuWindow = null;
        _pointerIsInside = null; CheckPointer(); ApplyWindowOpacityTarget();
    }
}
