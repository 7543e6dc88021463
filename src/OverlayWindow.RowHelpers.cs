/*
 * Row-level helpers for the overlay window. They route a click on a meter row to a player detail
 * view, build detail and top-skill lines for a panel, and merge per-player totals across grouped
 * entries and compute their shares. There is also a brightness-scaled gradient brush, plus small
 * lambdas and menu adapters that forward to the window's existing handlers. Row_Click prefers the
 * live service state when a service exists and it lists the clicked player; otherwise it falls
 * back to the cursor position and the row's fight. Menu adapters reuse toggle-button handlers by
 * passing a new ToggleButton whose Tag carries the mode or scope.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private async void Row_Click(long id, string? detailsView, DpsFight? fight, MouseButtonEventArgs e)
    {
        // Marked handled before any early return, so the click is consumed even when no details
        // open.
        e.Handled = true;
        // Also exits when the ClickDetails setting is off; ShouldOpenRowDetails judges the click
        // count.
        if (!ShouldOpenRowDetails(e.ClickCount) || !_settings.Meter.ClickDetails)
        {
            return;
        }

        HidePlayerHover();
        if (_service is { } service)
        {
            // Only a player with the clicked id in the live state takes this path; if none is
            // found, the code moves on to the later branches.
            if (_serviceState?.Players.FirstOrDefault(p => p.Id == id) is { } clicked)
            {
                // Window's top-left corner in screen coordinates, so an in-place detail opens
                // anchored to the window rather than the cursor.
                var origin = PointToScreen(new Point(0, 0));
                if (FightDetailsRouting.UsesNewWindow(detailsView))
                {
                    // Fight id precedence is the live state's FightId, then the row's fight, then
                    // "current".
                    FightDetailsWindow.Open(this, service, ClassIcons, clicked, _serviceState!.FightId ?? fight?.FightId ?? "current", ResolveTargetName(_serviceState.Target, clicked.Name));
                    return;
                }

                // Failures are swallowed, since an exception leaving an async void handler would
                // be raised on the dispatcher.
                try
                {
                    await OpenPlayerDetail(id, (int)origin.X, (int)origin.Y, _serviceState!.FightId ?? "current");
                }
                catch
                {
                }
                return;
            }
        }

        if (FightDetailsRouting.UsesNewWindow(_settings.Meter.DetailsView) && _service != null)
        {
            if (_serviceState?.Players.FirstOrDefault(p => p.Id == id) is { } local)
            {
                // Hands over a copy of the player whose ClassName is normalized from ClassId and
                // ClassName; the fight id comes from _lastServiceFight or "current".
                FightDetailsWindow.Open(this, _service, ClassIcons, local with { ClassName = DpsTab.NormalizeClass(local.ClassId, local.ClassName) }, _lastServiceFight ?? "current", ResolveTargetName(_serviceState!.Target, local.Name));
                return;
            }
        }

        // Fallback anchors the detail at the cursor's screen position and uses the row's own fight
        // id.
        var at = PointToScreen(e.GetPosition(this));
        try
        {
            await OpenPlayerDetail(id, (int)at.X, (int)at.Y, fight?.FightId ?? "current");
        }
        catch
        {
        }
    }

    private Func<DpsPlayer, string> ChatLines(DpsState latestFight) => p => ChatLine(p, latestFight);

    /// <summary>
    /// Only the player with firstId gets Damage 999999; every other player is returned unchanged.
    /// </summary>
    private static Func<DpsPlayer, DpsPlayer> BoostFirstPlayer(long firstId) =>
        player => player.Id != firstId ? player : player with { Damage = 999999L };

    private static void SimulateRowClick(Border row, int count)
    {
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonDownEvent,
        };
        // ClickCount has no public setter, so it is set by reflection; the count decides whether
        // ShouldOpenRowDetails accepts the click.
        typeof(MouseButtonEventArgs).GetProperty("ClickCount")!.SetValue(args, count);
        row.RaiseEvent(args);
    }

    private static Func<DpsPlayer, bool> PlayerWithId(long id) => player => player.Id == id;

    private static void AddDetailLine(StackPanel stack, string label, string value)
    {
        var line = new DockPanel();
        var text = new TextBlock
        {
            Text = value,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = OverlayContentInset,
        };
        // The value is docked right and added first, so the label, as the DockPanel's last child,
        // fills the remaining width on the left.
        DockPanel.SetDock(text, Dock.Right);
        line.Children.Add(text);
        line.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = OverlayBrush("#AFC0E8"),
            FontSize = OverlayContentInset,
            Margin = new Thickness(0, 0, 16, 0),
        });
        stack.Children.Add(line);
    }

    private async void LoadTopSkills(StackPanel stack, DpsService service, DpsPlayer p)
    {
        // Loaded once per panel.
        if (stack.Tag != null)
        {
            return;
        }

        stack.Tag = true;
        try
        {
            // Always queries the "current" fight, whatever fight the panel shows.
            var skills = await service.Skills(p.Id, "current");
            stack.Children.Add(new TextBlock
            {
                Text = Lang.L("fdTopSkills"),
                Foreground = OverlayBrush("#AFC0E8"),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 2),
            });

            // At most three skills, highest damage first; fewer rows appear when fewer skills
            // exist.
            foreach (var skill in skills.OrderByDescending(x => x.Damage).Take(3))
            {
                var line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var share = new TextBlock
                {
                    Text = skill.Share.ToString("P0", Lang.Culture),
                    Foreground = Brushes.White,
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(share, Dock.Right);
                line.Children.Add(share);

                ImageSource? icon = null;
                if (ClassIcons != null)
                {
                    // Icons are awaited one skill at a time, so lines are appended in rank order.
                    icon = await ClassIcons.SkillForAsync(skill.SkillId, skill.Name, skill.Icon);
                }

                if (icon != null)
                {
                    line.Children.Add(new Image
                    {
                        Source = icon,
                        Width = 17,
                        Height = 17,
                        Margin = new Thickness(0, 0, 5, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }

                line.Children.Add(new TextBlock
                {
                    Text = skill.Name ?? "?",
                    Foreground = OverlayBrush("#E8ECF8"),
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                stack.Children.Add(line);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scales each RGB channel by k, clamped to 0–255, with alpha kept; for example R 230 at k 1.2
    /// gives 276, clamped to 255. Stops are spaced evenly, so three stops sit at 0, 0.5 and 1, and
    /// a single stop sits at 0. Angle 0 makes the gradient horizontal.
    /// </summary>
    private static Brush ScaledGradient(double k, params string[] stops)
    {
        Color Scale(Color c) => Color.FromArgb(
            c.A,
            (byte)Math.Clamp(c.R * k, 0, 255),
            (byte)Math.Clamp(c.G * k, 0, 255),
            (byte)Math.Clamp(c.B * k, 0, 255));

        return new LinearGradientBrush(
            new GradientStopCollection(stops.Select((c, i) => new GradientStop(
                Scale((Color)ColorConverter.ConvertFromString(c)),
                stops.Length == 1 ? 0 : (double)i / (stops.Length - 1)))),
            0);
    }

    private void AddSegmentItem(ContextMenu menu, string label, string mode)
    {
        var item = new MenuItem
        {
            Header = label,
            IsCheckable = true,
            IsChecked = _settings.Meter.SegmentMode == mode,
        };
        item.Click += (_, _) => SegmentMode_Click(new ToggleButton { Tag = mode }, new RoutedEventArgs());
        menu.Items.Add(item);
    }

    private void NewRunMenu_Click(object sender, RoutedEventArgs e) => NewRun_Click(this, new RoutedEventArgs());

    private void MetricModeItem_Click(string mode) => MetricMode_Click(new ToggleButton { Tag = mode }, new RoutedEventArgs());

    /// <summary>
    /// Inclusive cutoff: a fight starting exactly at cutoff passes.
    /// </summary>
    private static Func<DpsFight, bool> StartedSince(double cutoff) => f => f.StartedAt >= cutoff;

    /// <summary>
    /// Sums damage, heals, deaths, hits and contribution across the group, with contribution
    /// falling back to Damage when it is null. MaxHit takes the group maximum, and other fields
    /// come from the first entry. Rates divide by at least one second, so 3000 damage over 0.5 s
    /// gives a Dps of 3000. Share is reset for WithShare to fill in.
    /// </summary>
    private static DpsPlayer MergePlayer(IGrouping<long, DpsPlayer> g, double activeSeconds)
    {
        var first = g.First();
        long damage = g.Sum(x => x.Damage);
        long heal = g.Sum(x => x.HealTotal);
        return first with
        {
            Damage = damage,
            HealTotal = heal,
            Deaths = g.Sum(x => x.Deaths),
            Hits = g.Sum(x => x.Hits),
            Dps = damage / Math.Max(1d, activeSeconds),
            Hps = heal / Math.Max(1d, activeSeconds),
            Share = 0,
            MaxHit = g.Max(x => x.MaxHit),
            ContributionDamage = g.Sum(x => x.ContributionDamage ?? x.Damage),
        };
    }

    /// <summary>
    /// Share is the player's contribution, or its damage when that is null, divided by counted; 250
    /// of 1000 gives 0.25, and a counted of zero or less gives 0.
    /// </summary>
    private static DpsPlayer WithShare(DpsPlayer p, long counted) =>
        p with { Share = counted <= 0 ? 0 : (double)(p.ContributionDamage ?? p.Damage) / counted };

    private static Func<DpsState, bool> SameFight(DpsFight boss) => s => s.FightId == boss.FightId;

    /// <summary>
    /// The active scope shows a fixed glyph, while other scopes use ScopeGlyph; Run forwards to
    /// Scope_Click with the scope in Tag.
    /// </summary>
    private (string Label, string Glyph, Action Run) ScopeEntry(string scope, string key) =>
        (Lang.L(key),
         _settings.Meter.Scope == scope ? "\uE73E" : ScopeGlyph(scope),
         () => Scope_Click(new ToggleButton { Tag = scope }, new RoutedEventArgs()));

    private void ShowFightsFrom(FrameworkElement button, MouseButtonEventArgs e) => Fights_Click(button, e);

    private void RequestPvp() => PvpRequested?.Invoke();

    private void ResetScopeFrom(FrameworkElement button, MouseButtonEventArgs e) => ScopeReset_Click(button, e);
}
