/*
 * Builds and restyles parts of the always-on overlay HUD. It paints player names with a named
 * effect scaled by a brightness factor, and fills the farm panel by appending captions,
 * label/value rows and goal bars to FarmRows in call order. Click handlers flip expand flags,
 * change meter segment or metric modes, save settings, and then call Draw. ApplyExpanded and
 * RefreshButtons set which controls are shown from shared state: _hover, _settings.Locked,
 * _serviceState, _serviceHealthy and _fightEndedAt. Chat helpers turn the local player's fight
 * into one line of text and copy it to the clipboard.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace AionDropTracker;

/// <summary>Always-on stats HUD.</summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Each case sets only the properties it names, so anything it leaves out keeps its earlier
    /// value. For example, "glow" keeps the current Foreground, and "rainbow" and "sunset" keep any
    /// earlier Effect. An effect name that matches no case changes nothing.
    /// </summary>
    internal static void NameEffect(TextBlock name, string effect, Color own, int brightness = 100)
    {
        // Name colour brightness: scales every colour in this player's name paint
        // symmetrically. 100 = unchanged; the [70,130] clamp keeps a bad value from
        // washing the colour out or blacking it.
        double k = Math.Clamp(brightness, 70, 130) / 100.0;
        // Each channel is multiplied by k, then rounded and clamped to a byte. With brightness
        // 120, R=240 gives 288, which is clamped to 255. A brightness of 50 is first raised to 70,
        // so k=0.7.
        Color Shade(Color c) => Color.FromRgb(
            (byte)Math.Clamp((int)Math.Round(c.R * k), 0, 255),
            (byte)Math.Clamp((int)Math.Round(c.G * k), 0, 255),
            (byte)Math.Clamp((int)Math.Round(c.B * k), 0, 255));
        // Stops are spaced evenly along the top-left to bottom-right diagonal, and each stop is
        // shaded by k. Three stops get offsets 0, 0.5 and 1; five stops get 0, 0.25, 0.5, 0.75 and
        // 1. A single stop gets offset 0, which avoids dividing by zero.
        Brush Gradient(params string[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            for (int i = 0; i < stops.Length; i++)
                brush.GradientStops.Add(new GradientStop(
                    Shade((Color)ColorConverter.ConvertFromString(stops[i])),
                    stops.Length > 1 ? (double)i / (stops.Length - 1) : 0));
            return brush;
        }
        // Only the caller's own colour is shaded here, and only "glow" uses it. The fixed glow
        // colours in the other cases go to GlowEffect without shading, so brightness changes their
        // text gradients but not their glow.
        own = Shade(own);
        switch (effect)
        {
            case "glow":
                name.Effect = GlowEffect(own, 10);
                break;
            case "gold":
                name.Foreground = Gradient("#FFF6C8", "#F4C96A", "#C98A2E");
                name.Effect = GlowEffect(Color.FromRgb(244, 201, 106), 6);
                break;
            case "neon": // Neon Pulse
                // Neon uses a solid brush built directly, not through Gradient, so its text colour
                // does not follow brightness.
                name.Foreground = new SolidColorBrush(Color.FromRgb(155, 246, 255));
                name.Effect = GlowEffect(Color.FromRgb(46, 216, 255), 12);
                break;
            case "frost": // Frost
                name.Foreground = Gradient("#FFFFFF", "#BDE6FF", "#7FB8FF");
                name.Effect = GlowEffect(Color.FromRgb(159, 208, 255), 7);
                break;
            case "violet": // Void
                name.Foreground = Gradient("#F6D8FF", "#C792FF", "#8D63FF");
                name.Effect = GlowEffect(Color.FromRgb(169, 122, 255), 9);
                break;
            case "rainbow": // Rainbow — gradient only
                name.Foreground = Gradient("#FF8A8A", "#FFD27A", "#8DF0A0", "#7FD0FF", "#C99BFF");
                break;
            case "fire": // Fire
                name.Foreground = Gradient("#FFE08A", "#FF9A45", "#E5383B");
                name.Effect = GlowEffect(Color.FromRgb(255, 122, 69), 9);
                break;
            case "toxic": // Toxic
                name.Foreground = Gradient("#EAFFB0", "#9DFF6B", "#3FD68F");
                name.Effect = GlowEffect(Color.FromRgb(124, 255, 107), 9);
                break;
            case "ocean": // Ocean
                name.Foreground = Gradient("#CFFAFE", "#22D3EE", "#3B82F6");
                name.Effect = GlowEffect(Color.FromRgb(34, 211, 238), 7);
                break;
            case "sakura": // Sakura
                name.Foreground = Gradient("#FFE4E6", "#F9A8D4", "#F472B6");
                name.Effect = GlowEffect(Color.FromRgb(244, 114, 182), 7);
                break;
            case "sunset": // Sunset
                name.Foreground = Gradient("#FDE68A", "#FB923C", "#C084FC");
                break;
            case "outline": // Outline — pure black, so brightness can't move it
                name.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 0, Opacity = 1 };
                break;
            case "mono": // Mono — absolute white, nothing to dim
                name.Foreground = Brushes.White;
                name.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 1 };
                break;
        }
    }

    /// <summary>Opens the personal-DPS window for a player: only the id and an anchor are
    /// passed, the service resolves the rest itself.</summary>
    private Task OpenPlayerDetail(long id, int x, int y, string fight = "current")
    {
        // The detail window opens to the RIGHT of this HUD.
        var anchor = PointToScreen(new Point(ActualWidth + 8, 0));
        // With no service this returns a finished task, so callers can await it either way. The
        // anchor is a screen point 8 px past this window's right edge, truncated to whole pixels.
        return _service?.PlayerDetail(id, fight, (int)anchor.X, (int)anchor.Y) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Builds the summary from one fight snapshot. The self player's name goes to ResolveTargetName
    /// along with the target.
    /// </summary>
    private string ChatLine(DpsPlayer player, DpsState fight)
    {
        string? shortTarget = ResolveTargetName(
            fight.Target,
            fight.Players.FirstOrDefault(p => p.IsSelf)?.Name);
        // A negative duration is treated as 0. The "m:ss" format shows only the minutes part, so
        // 125 s gives "2:05", and 3725 s also gives "2:05" because the hour is dropped. DPS is
        // truncated to a whole number, a missing crit rate counts as 0, and a missing name falls
        // back to the localized "you" label.
        return FightMath.ChatLine(
            shortTarget,
            TimeSpan.FromSeconds(Math.Max(0, fight.DurationSec)).ToString(@"m\:ss"),
            player.Name ?? Lang.L("osYou"),
            (long)player.Dps,
            player.Share,
            player.CritRate ?? 0);
    }

    /// <summary>
    /// Joins the lines with the platform newline.
    /// </summary>
    private static void CopyChat(IEnumerable<string> lines)
    {
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            // The toast is reached only if SetText did not throw. Any clipboard exception skips it
            // and is swallowed.
            AlertToast.Show(Lang.L("chatCopied"));
        }
        catch { /* clipboard busy — ignore */ }
    }

    /// <summary>One line about MY fight, ready to paste into party chat.</summary>
    private void CopyMyLine()
    {
        // _serviceState is read once, so the fight and the self player both come from the same
        // snapshot even if the field is replaced meanwhile.
        var fight = _serviceState;
        var me = fight?.Players.FirstOrDefault(p => p.IsSelf);
        // Does nothing before the first state arrives or when no player is marked IsSelf.
        if (fight != null && me != null) CopyChat([ChatLine(me, fight)]);
    }

    /// <summary>Localized class label; an unknown name is shown as it is.</summary>
    private static string ClassName(string? name) => name?.ToLowerInvariant() switch
    {
        "fighter" or "templar" => Lang.L("cs448"),
        "gladiator" => Lang.L("cs449"),
        "ranger" => Lang.L("cs450"),
        "assassin" => Lang.L("cs451"),
        "chanter" => Lang.L("cs452"),
        "cleric" => Lang.L("cs453"),
        "sorcerer" => Lang.L("cs454"),
        "elementalist" or "spiritmaster" => Lang.L("cs455"),
        _ => name is { Length: > 0 } ? name : Lang.L("cs424"),
    };

    /// <summary>Class colour by job id range. Falls back to a neutral steel tone for an
    /// unknown job id.</summary>
    private static Brush ClassBrush(uint job) => (Brush)new BrushConverter().ConvertFromString(job switch
    {
        >= 5 and <= 8 => "#d6775a",
        >= 9 and <= 12 => "#519ad5",
        >= 13 and <= 16 => "#42c9b5",
        >= 17 and <= 20 => "#9864c9",
        >= 21 and <= 24 => "#4daec5",
        >= 25 and <= 28 => "#c76cba",
        >= 29 and <= 32 => "#cea448",
        >= 33 and <= 36 => "#4eae8a",
        >= 45 and <= 48 => "#c45c66",
        _ => "#77839a",
    })!;

    /// <summary>
    /// Rows and captions are stacked in FarmRows in the order these helpers are called, so the call
    /// order sets the on-screen order.
    /// </summary>
    private void AddCaption(string text)
    {
        FarmRows.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = OverlayBrush("#94FFFFFF"),
            FontSize = 10.5,
            Margin = new Thickness(4, 5, 0, 3),
        });
    }

    /// <summary>
    /// The label takes the remaining width and is clipped with an ellipsis. The value sizes to its
    /// content but is at least 72 px wide, which keeps values in a right-aligned column. The full
    /// text of both stays readable in the tooltips. The default label colour matches the caption
    /// colour.
    /// </summary>
    private void AddRow(string label, string value, Brush? colour = null)
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // label column
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                      // value column
        var left = new TextBlock
        {
            Text = label,
            Foreground = colour ?? OverlayBrush("#94FFFFFF"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            // A long label is clipped, it never grows the row.
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = label,
            Margin = new Thickness(6, 0, 0, 0),
        };
        var right = new TextBlock
        {
            Text = value,
            Foreground = OverlayBrush("#F0FFFFFF"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            MinWidth = 72,
            ToolTip = value,
            Margin = new Thickness(8, 0, 5, 0),
        };
        // The label needs no call, because a Grid child defaults to column 0.
        Grid.SetColumn(right, 1);
        row.Children.Add(left);
        row.Children.Add(right);
        // Each row is a fixed 23 px rounded strip with a 3 px gap below it.
        FarmRows.Children.Add(new Border
        {
            Height = 23,
            Margin = new Thickness(0, 0, 0, 3),
            Background = OverlayBrush("#09FFFFFF"),
            CornerRadius = new CornerRadius(8),
            Child = row,
        });
    }

    private void FarmHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the click from bubbling to parent elements.
        e.Handled = true;
        // Only the flag changes here; Draw rebuilds the panel from it.
        _farmExpanded = !_farmExpanded;
        Draw();
    }

    private void FarmReset_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        LootResetRequested?.Invoke();
    }

    private void FarmReport_Click(object sender, RoutedEventArgs e)
    {
        // The report event is raised only once a farm session exists.
        if (_session != null) FarmReportRequested?.Invoke(_session);
    }

    /// <summary>
    /// This is the same request as FarmReport_Click, reached from a mouse click on the footer.
    /// </summary>
    private void FarmReportFooter_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_session != null) FarmReportRequested?.Invoke(_session);
    }

    private void PvpHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _pvpExpanded = !_pvpExpanded;
        Draw();
    }

    private void AddGoalBar(FarmGoal goal, FarmSession session, ClientNames names)
    {
        AddCaption(Lang.L("cs456"));
        long progress = Goals.Progress(goal, session, names);
        // The fraction is clamped to 0..1. For example, 150 of 200 gives 0.75, 300 of 200 gives 1,
        // and a target of 0 or less gives 0 with no division.
        double fraction = goal.Target <= 0 ? 0 : Math.Clamp((double)progress / goal.Target, 0, 1);

        AddRow(goal.Title, $"{Count(progress)} / {Count(goal.Target)}");
        Border fill = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(3),
            Background = Themes.Brush(goal.Failed ? "Bad" : goal.Done ? "Good" : "Accent"),
            Width = 0,
        };
        Border track = new()
        {
            Height = 3,
            CornerRadius = new CornerRadius(3),
            Background = OverlayBrush("#14FFFFFF"),
            Margin = new Thickness(6, 1, 6, 4),
            Child = fill,
        };
        // The track's width is unknown until layout runs, so the fill starts at width 0 and
        // follows the track's size. The fraction is captured when the bar is built, so new
        // progress shows only after the bar is rebuilt.
        track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * fraction;
        FarmRows.Children.Add(track);
    }

    private void ApplyExpanded()
    {
        ApplyEventFooterLayout(_overlayIdle);
        // The control strip shows and takes clicks only while the mouse is over an unlocked HUD.
        bool hoveringHud = _hover && !_settings.Locked;
        GroupFilterButton.Visibility = Visibility.Hidden;
        Controls.Opacity = 1;
        ((TranslateTransform)Controls.RenderTransform).X = 0;
        Controls.IsHitTestVisible = hoveringHud;
        Controls.Visibility = hoveringHud ? Visibility.Visible : Visibility.Hidden;
        // Collapsed frees the row's layout space while a fight is active, whereas Hidden, used
        // elsewhere, keeps the space reserved.
        CurrencyRow.Visibility = _serviceState is { Active: true } ? Visibility.Collapsed : Visibility.Visible;
        LockButton.IsHitTestVisible = _hover || _settings.Locked;
        // The lock button stays visible while locked even without hover, so a locked HUD can still
        // be unlocked.
        LockButton.Visibility = _hover || _settings.Locked ? Visibility.Visible : Visibility.Hidden;
        LockButton.ToolTip = Lang.L(_settings.Locked ? "ovLockOnTip" : "ovLockOffTip");
        // This is a constant true, so every rowsVisible test below reduces to its other
        // conditions.
        bool rowsVisible = true;
        RowsPanel.Visibility = rowsVisible ? Visibility.Visible : Visibility.Hidden;
        RowsScroll.Visibility = RowsPanel.Visibility;
        ResizeGrip.Visibility = _settings.Meter.ResizeByDrag && !_settings.Locked && _hover ? Visibility.Visible : Visibility.Hidden;
        bool fightRunning = _serviceState is { Active: true };
        // The farm panel is hidden while a fight runs and also once a fight end time is recorded.
        bool keepShortInfo = fightRunning || _fightEndedAt is not null;
        FarmPanel.Visibility = rowsVisible && !keepShortInfo && MainWindow.FarmEntitled && _settings.Showing("farm")
            ? Visibility.Visible : Visibility.Hidden;
        // The HP track needs a healthy service, an active fight and a known target HP percentage,
        // besides the settings.
        HpTrack.Visibility = rowsVisible && _settings.ShowBossPanel && _settings.Showing("element-hp") && _serviceHealthy && _serviceState is { Active: true, Target.HpPct: not null }
            ? Visibility.Visible : Visibility.Hidden;
        // The target bar appears only between fights, when no fight is active but a boss is still
        // recorded.
        TargetBar.Visibility = rowsVisible && _service != null && _serviceHealthy && _settings.Showing("dps")
            && _settings.PreferCombatView
            && (_serviceState is not { Active: true }) && _serviceState?.Boss != null
            ? Visibility.Visible : Visibility.Hidden;
        OverlaySegments.Visibility = Visibility.Hidden;
        if (OwnMeterTabs)
        {
            PersonalDpsGlyph.Text = ScopeGlyph(_settings.Meter.Scope);
            // Any scope other than "solo" or "dungeon" gets the boss tooltip.
            PersonalDpsButton.ToolTip = Lang.L(_settings.Meter.Scope switch
            {
                "solo" => "ovScopeSoloTip",
                "dungeon" => "ovScopeDungeonTip",
                _ => "ovScopeBossTip",
            });
        }
        Card.CornerRadius = new CornerRadius(14);
        HeaderGlow.CornerRadius = new CornerRadius(14, 14, 0, 0);
        ApplyHoverHeader();
    }

    /// <summary>
    /// This repeats the lock-button visibility rule from ApplyExpanded, so calling either one
    /// leaves the button consistent. A locked button is dimmed to 0.72 opacity.
    /// </summary>
    private void RefreshButtons()
    {
        LockButtonText.Text = _settings.Locked ? "\uE72E" : "\uE785";
        LockButton.ToolTip = Lang.L(_settings.Locked ? "ovLockOnTip" : "ovLockOffTip");
        LockButton.Opacity = _settings.Locked ? 0.72 : 1;
        LockButton.IsHitTestVisible = _hover || _settings.Locked;
        LockButton.Visibility = _hover || _settings.Locked ? Visibility.Visible : Visibility.Hidden;
        ApplyHoverHeader();
    }

    private async void SegmentMode_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the mode string, and a sender without a string Tag is ignored.
        if (sender is not ToggleButton { Tag: string mode } button) return;
        _settings.Meter.SegmentMode = mode;
        // The mode is saved before any awaited service call, so it persists even if the calls
        // below fail.
        _config.Save();
        // Leaving a mode drops its cached state, so Draw does not show a stale past fight or run.
        if (mode != "past") _segmentHistoryState = null;
        if (mode != "run") _segmentRunState = null;
        if (mode == "past" && _service is { } service)
        {
            var menu = new ContextMenu();
            try
            {
                // At most 12 fights are listed; Take enforces this even if History returns more.
                foreach (var fight in (await service.History(12)).Take(12))
                {
                    var item = new MenuItem
                    {
                        Header = Lang.L("segFightItem", fight.Target ?? Lang.L("dpsUnknownTarget"), DateTimeOffset.FromUnixTimeSeconds((long)fight.StartedAt).ToLocalTime().ToString("g", Lang.Culture)),
                    };
                    item.Click += async (_, _) =>
                    {
                        try
                        {
                            // Picking a fight loads it, feeds it to LoadPostFightStats and then
                            // redraws. Any failure leaves the previous state and is swallowed.
                            _segmentHistoryState = await service.Fight(fight.FightId);
                            LoadPostFightStats(_segmentHistoryState);
                            Draw();
                        }
                        catch { }
                    };
                    menu.Items.Add(item);
                }
            }
            catch { }
            // If the history call failed or returned nothing, no menu opens.
            if (menu.Items.Count > 0)
            {
                button.ContextMenu = menu;
                menu.PlacementTarget = button;
                menu.IsOpen = true;
            }
        }
        // The run state is awaited before the final Draw, so the redraw can use it.
        if (mode == "run") await LoadOverlayRun();
        Draw();
    }


    /// <summary>
    /// The menu is rebuilt on every click, so its check marks show the settings at that moment.
    /// </summary>
    private void SegmentPicker_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        void addMode(string label, string mode)
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = _settings.Meter.SegmentMode == mode };
            item.Click += (_, _) => { _settings.Meter.SegmentMode = mode; _config.Save(); Draw(); };
            menu.Items.Add(item);
        }
        addMode(Lang.L("segFight"), "fight");
        addMode(Lang.L("segRun"), "run");
        addMode(Lang.L("segPast"), "past");
        menu.Items.Add(new Separator());
        var newRun = new MenuItem { Header = Lang.L("segNewRun") };
        // Starting a new run clears only in-memory state and saves nothing. Setting
        // _serviceHealthy to false hides the HP track and target bar until the service reports
        // again.
        newRun.Click += (_, _) => { _overlayIdle = false; _serviceState = null; _serviceHealthy = false; _segmentHistoryState = null; _segmentRunState = null; Draw(); };
        menu.Items.Add(newRun);
        menu.Items.Add(new Separator());
        foreach (var (label, mode) in new[] { (Lang.L("segDamage"), "damage"), (Lang.L("segHealing"), "healing"), (Lang.L("segDeaths"), "deaths") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = _settings.Meter.MetricMode == mode };
            // The metric choice is saved and redrawn straight away, separately from the segment
            // mode.
            item.Click += (_, _) => { _settings.Meter.MetricMode = mode; _config.Save(); Draw(); };
            menu.Items.Add(item);
        }
        SegmentPicker.ContextMenu = menu;
        menu.PlacementTarget = SegmentPicker;
        menu.IsOpen = true;
    }
}
