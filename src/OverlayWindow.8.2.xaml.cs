/*
 * Builds the overlay's achievement and pet panels as WPF element trees made in code, and each draw
 * clears and rebuilds its panel from scratch. It also shows achievement toasts on a timer and
 * keeps a mute set: DismissAchievementToast records the ids and pass line on screen, and later
 * ShowAchievementNotifications calls filter them out through MuteFilter. The sizing helpers
 * convert between window pixels and the scaled content size (Scaler, Card). BeginFullResize
 * switches the window once from content-sized to manual resizing. SaveFullPlacement clamps the
 * window into the work area before it persists the placement through _config.Save.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;
using AionDropTracker.Models;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private void DrawAchievements()
    {
        if (AchievementsRows == null) return;
        // Clearing first means rows from an earlier draw never pile up, because every pinned goal
        // is rebuilt on each call.
        AchievementsRows.Children.Clear();
        var pinned = Achievements?.Pinned() ?? [];
        var rows = pinned.ToArray();
        // The panel shows only when the gate allows it and at least one goal is pinned. Rows are
        // still built while the panel is collapsed.
        AchievementsPanel.Visibility = AchievementGate.Overlay(MainWindow.FarmEntitled, _settings.ShowAchievementsInOverlay) && rows.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (AchievementsHeader != null) AchievementsHeader.Text = Lang.L("achOverlayGoals", pinned.Count);
        if (AchievementModeCombo != null)
        {
            // Maps the notify mode to a combo index: "important" gives 1, "pinned" gives 2,
            // "claimable" gives 3, and any other value, null included, gives 0.
            var index = _config.Alerts.AchievementNotifyMode == "important" ? 1 : _config.Alerts.AchievementNotifyMode == "pinned" ? 2 : _config.Alerts.AchievementNotifyMode == "claimable" ? 3 : 0;
            if (AchievementModeCombo.SelectedIndex != index) AchievementModeCombo.SelectedIndex = index;
        }
        foreach (var (def, prog, step) in rows)
        {
            // A step counts as done once progress reaches or passes its target, so 10 / 10 and 12
            // / 10 both switch the row to the gold brushes.
            var done = prog.Count >= step.Count;
            var title = AchievementCatalog.Local(step.Title);
            title = AchievementGoalText.WithStep(title, step.Step);
            var detail = AchievementGoalText.WithoutCount(AchievementCatalog.Local(step.Desc), step.Count);
            // Rewards whose localized name is blank or whitespace are dropped. A count suffix is
            // added only above one, so three of an item reads "name ×3". The query is deferred, so
            // both Any and Join below enumerate it again.
            var rewardTips = step.Rewards.Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru)).Select(r => (Lang.Language == "en" ? r.En : r.Ru) + (r.Count > 1 ? $" ×{r.Count}" : ""));
            // The tooltip holds the title, the description with its count removed, the progress,
            // and the rewards joined by " · ". It is moved to the whole row further down.
            var text = new TextBlock { Text = title, Foreground = done ? OverlayBrush("#FFFFD76A") : OverlayBrush("#FFE8ECF8"), FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), ToolTip = $"{title}\n{detail}\n{AchievementGoalText.Number(prog.Count)} / {AchievementGoalText.Number(step.Count)}" + (rewardTips.Any() ? "\n" + string.Join(" · ", rewardTips) : "") };
            var count = new TextBlock { Text = AchievementGoalText.Number(prog.Count) + " / " + AchievementGoalText.Number(step.Count), Foreground = done ? OverlayBrush("#FFFFD76A") : OverlayBrush("#FFE8ECF8"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var content = new Grid();
            // The four columns are a fixed 24-pixel badge, a star-sized title, the auto-sized
            // count, and an auto-sized slot for the recent-progress badge.
            content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(24) });
            content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(AchievementVisuals.Badge(AchievementVisuals.Icon(def), 22));
            Grid.SetColumn(text, 1); content.Children.Add(text);
            Grid.SetColumn(count, 2); content.Children.Add(count);
            // The "+1" badge appears only when the progress packet arrived within 3 seconds of
            // this draw. It stays until the next redraw, since nothing here removes it on a timer.
            if (DateTime.UtcNow - prog.PacketTimeUtc <= TimeSpan.FromSeconds(3)) { var delta = new Border { Background = OverlayBrush("#665E68B7"), CornerRadius = new CornerRadius(5), Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "+1", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = OverlayBrush("#FFE8ECFF") } }; Grid.SetColumn(delta, 3); content.Children.Add(delta); }
            var capsule = new Border { Background = done ? OverlayBrush("#332E2410") : OverlayBrush("#A3141F36"), BorderBrush = done ? OverlayBrush("#FFD4AA55") : OverlayBrush("#44536D9C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 4, 8, 4), Child = content };
            // The reward tray is limited to 24 pixels high and clips its content, so chips that
            // wrap past the first line are cut off rather than growing the row.
            var tray = new WrapPanel { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, MaxHeight = 24, ClipToBounds = true };
            var rewards = step.Rewards.Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru)).ToArray();
            // At most five reward chips are drawn. With seven rewards, five chips show and a "+2"
            // chip follows.
            int visible = Math.Min(rewards.Length, 5);
            for (var r = 0; r < visible; r++)
            {
                var reward = rewards[r];
                var body = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var icon = AchievementVisuals.Image(AchievementVisuals.RewardIcon(reward.Id));
                if (icon != null) body.Children.Add(new Image { Source = icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 4, 0) });
                var label = (Lang.Language == "en" ? reward.En : reward.Ru) + (reward.Count > 1 ? $" ×{reward.Count}" : "");
                body.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = OverlayBrush("#FFFFD76A"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230 });
                tray.Children.Add(new Border { Background = OverlayBrush("#FF252B37"), BorderBrush = OverlayBrush("#FF6F582B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 1, 5, 1), Margin = new Thickness(0, 0, 4, 3), Child = body });
            }
            if (rewards.Length > visible) tray.Children.Add(new Border { Background = OverlayBrush("#FF252B37"), BorderBrush = OverlayBrush("#FF6F582B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 1, 5, 1), Child = new TextBlock { Text = $"+{rewards.Length - visible}", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = OverlayBrush("#FFFFD76A") } });
            // The hover layer reuses the capsule's border brush, so done goals keep their gold
            // outline while the rewards are shown.
            var hover = new Border { Background = OverlayBrush("#FF171D2C"), BorderBrush = capsule.BorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 3, 6, 1), Child = tray, Visibility = Visibility.Collapsed };
            var composite = new Grid();
            composite.Children.Add(capsule);
            // Z-index 1 draws the hover layer over the capsule in the same grid cell. It is added
            // only when rewards exist, so rows without rewards do nothing on hover.
            Panel.SetZIndex(hover, 1);
            if (rewards.Length > 0) composite.Children.Add(hover);
            // The row is transparent rather than null-backed so it receives mouse events over its
            // whole area. It takes the title's tooltip, which is then cleared so only one tooltip
            // shows.
            var borderedRow = new Border { Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 4), Child = composite, Cursor = Cursors.Help, ToolTip = text.ToolTip };
            text.ToolTip = null;
            // Each lambda captures this row's own hover layer, so entering one row never reveals
            // another row's rewards.
            borderedRow.MouseEnter += (_, _) => hover.Visibility = Visibility.Visible;
            borderedRow.MouseLeave += (_, _) => hover.Visibility = Visibility.Collapsed;
            AchievementsRows.Children.Add(borderedRow);
        }
    }

    /// <summary>
    /// Shows a feed of achievement notices and an optional pass line as a toast, which hides itself
    /// when _achievementToastExpiry fires.
    /// </summary>
    internal void ShowAchievementNotifications(IReadOnlyList<AchievementNotice> notices, string? passLine = null)
    {
        if (!IsVisible) return;
        // When the toast gate is closed, only the notices are emptied. The pass line can still
        // show on its own.
        if (!AchievementGate.Toast(MainWindow.FarmEntitled, _config.Alerts.AchievementAlerts)) notices = [];
        notices = MuteFilter(notices, _mutedAchievements);
        if (_passMuted) passLine = null;
        // Nothing is drawn when both the filtered notices and the pass line are empty. In that
        // case the toast already on screen and its timer are left untouched.
        if (notices.Count == 0 && string.IsNullOrWhiteSpace(passLine)) return;
        var rendered = AchievementNotifications.BuildFeed(notices, passLine, false);
        // Remembers what is on screen so that a dismissal can mute exactly these notices and the
        // pass line.
        _toastNotices = notices; _toastHasPass = !string.IsNullOrWhiteSpace(passLine);
        AchievementToastHost.Child = rendered;
        AchievementToastHost.Visibility = Visibility.Visible;
        // Forces layout so the new toast's size is known before the window position is clamped to
        // the screen.
        UpdateLayout();
        ClampApprovedPosition();
        // Any completed notice keeps the toast for 10 seconds; otherwise it stays 6 seconds.
        _achievementToastExpiry.Interval = notices.Any(n => n.Completed) ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(6);
        // Stopping before starting restarts the countdown, so each new batch gets its full
        // interval.
        _achievementToastExpiry.Stop();
        _achievementToastExpiry.Start();
    }

    private void HideAchievementToast()
    {
        _achievementToastExpiry.Stop();
        AchievementToastHost.Child = null;
        AchievementToastHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Mutes every shown notice with a nonzero id. The pass mute is joined with |=, so once set it
    /// stays set.
    /// </summary>
    private void DismissAchievementToast()
    { foreach (var n in _toastNotices) if (n.Id != 0) _mutedAchievements.Add(n.Id); _passMuted |= _toastHasPass; _toastNotices = []; _toastHasPass = false; HideAchievementToast(); }

    /// <summary>
    /// Completed notices always pass, even when muted. An empty mute set returns the same list
    /// unfiltered.
    /// </summary>
    internal static IReadOnlyList<AchievementNotice> MuteFilter(IReadOnlyList<AchievementNotice> notices, IReadOnlySet<uint> muted)
        => muted.Count == 0 ? notices : notices.Where(n => n.Completed || !muted.Contains(n.Id)).ToArray();

    private void DrawPets()
    {
        PetsRows.Children.Clear();
        var shown = Pets?.OverlayPets() ?? [];
        // Hidden unless the user is entitled, the setting is on, there is at least one pet, and
        // the last soul change is recent enough for PetKnowledge.ShowRecent. A null change time
        // hides the panel.
        PetsPanel.Visibility = MainWindow.FarmEntitled && _settings.ShowPetsInOverlay && shown.Count > 0
            && Pets?.LastSoulChangeAt is DateTime last && PetKnowledge.ShowRecent(last, DateTime.UtcNow, _settings.HidePetsAfterSeconds)
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var pet in shown)
        {
            // Pets cannot be null here: a null Pets gives an empty list, so the loop body never
            // runs.
            var state = Pets!.Get(pet.Id);
            var (level, inLevel, needed, remain) = PetKnowledge.Progress(state.Souls);
            var row = new Grid { Height = 48, Margin = new Thickness(2, 0, 2, 1), Cursor = Cursors.Hand, ToolTip = Lang.L("petOpenCard"), Background = Brushes.Transparent };
            // The id is copied to a local so the click handler keeps this pet's id.
            var petId = pet.Id;
            // Marking the event handled stops the click from bubbling to parent elements after the
            // pet card is requested.
            row.MouseLeftButtonDown += (_, e) => { e.Handled = true; PetSelected?.Invoke(petId); };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(46) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            // The three rows hold the name (20 pixels), the progress text (17) and the progress
            // bar (8). The icon and the remaining-souls text span all three.
            row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(17) });
            row.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            var icon = new Image { Width = 42, Height = 42, Source = new BitmapImage(new Uri("pack://application:,,,/assets/pets/" + pet.Icon + ".png")), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            var iconFrame = new Border { Width = 43, Height = 43, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(0), BorderBrush = Brushes.Transparent, Child = icon, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRowSpan(iconFrame, 3);
            row.Children.Add(iconFrame);
            var name = new TextBlock { Text = Lang.Language == "en" ? pet.En : pet.Ru, Foreground = OverlayBrush("#E8ECF8"), FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            // Level 0 means the pet is not obtained yet and level 3 is shown as max; any other
            // level shows level, in-level souls and souls needed.
            var qty = new TextBlock { Text = level == 0 ? Lang.L("petNotObtainedShort", inLevel) : level == 3 ? Lang.L("petMax") : Lang.L("petLevelCompact", level, inLevel, needed), Foreground = OverlayBrush("#94FFFFFF"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(qty, 1); Grid.SetColumn(qty, 1);
            row.Children.Add(qty);
            var track = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            // Resource references keep the track and fill brushes following the theme resources
            // instead of fixed colors.
            track.SetResourceReference(Panel.BackgroundProperty, "Line");
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3) };
            fill.SetResourceReference(Border.BackgroundProperty, "ActiveBrush");
            // The fill width is the track width times inLevel divided by needed. For example, 30
            // of 60 on a 150-pixel track gives 75 pixels. The Max guard keeps a zero need from
            // dividing by zero.
            track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * inLevel / Math.Max(1, needed);
            Grid.SetRow(track, 2); Grid.SetColumn(track, 1); track.Children.Add(fill); row.Children.Add(track);
            var sub = new TextBlock
            {
                Text = Lang.L(level == 0 ? "petRemainingShort" : "petRemaining", remain),
                Foreground = OverlayBrush("#94FFFFFF"),
                FontSize = 12, FontWeight = FontWeights.Bold,
                MinWidth = 76,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right
            };
            Grid.SetColumn(sub, 2); Grid.SetRowSpan(sub, 3); row.Children.Add(sub);
            PetsRows.Children.Add(new Border { Background = OverlayBrush("#A3141F36"), CornerRadius = new CornerRadius(10), Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 1), Child = row });
        }
    }

    /// <summary>
    /// Converts a window size into unscaled content size. A scale clamped to 50–200 percent becomes
    /// 0.5–2.0. For example, 600 pixels of usable width at 150 percent gives a content width of
    /// 400, never below 280.
    /// </summary>
    private void ApplyFullCardSize(double windowWidth, double windowHeight)
    {
        var scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        Scaler.Width = Math.Max(280, (windowWidth - OverlayContentInset) / scale);
        // The rounded content width is written back to the meter settings, which MinimumFullHeight
        // later uses as its measuring width.
        _settings.Meter.Width = (int)Math.Round(Scaler.Width);
        Scaler.Height = Math.Max(1, (windowHeight - OverlayContentInset) / scale);
        Card.Width = Scaler.Width;
    }

    /// <summary>
    /// Switches the full layout once from content sizing to manual resizing with a grip. Compact
    /// mode, or a size already set by the user, skips it.
    /// </summary>
    private void BeginFullResize()
    {
        if (_compactLayoutActive || _fullSizeUserSet) return;
        var width = ActualWidth;
        var height = ActualHeight;
        // The natural content height is captured only the first time, before manual sizing can
        // change it.
        if (_naturalFullHeight <= 0) _naturalFullHeight = height;
        _fullSizeUserSet = true;
        // Manual sizing must be set before Width and Height, or SizeToContent would keep
        // overriding them.
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = Math.Max(MinimumFullWidth(), width);
        Height = Math.Max(MinimumFullHeight(), height);
        MinWidth = MinimumFullWidth();
        MinHeight = MinimumFullHeight();
        var area = OverlayWorkArea();
        // The maximum never drops below the minimum, even when the work area is smaller than the
        // content needs.
        MaxWidth = Math.Max(MinWidth, area.Width);
        MaxHeight = Math.Max(MinHeight, area.Height);
        ApplyFullCardSize(Width, Height);
    }

    private void SaveFullPlacement()
    {
        // Saving is skipped before load, in compact mode, or while the window has no measured
        // size.
        if (!IsLoaded || _compactLayoutActive || ActualWidth <= 0 || ActualHeight <= 0) return;
        var area = OverlayWorkArea();
        var minimumHeight = MinimumFullHeight();
        var minimumWidth = MinimumFullWidth();
        // The upper bound never falls below the area's left edge, so Math.Clamp does not throw for
        // a window wider than the work area.
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Math.Max(minimumWidth, ActualWidth)));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Math.Max(minimumHeight, ActualHeight)));
        _settings.PanelLeft = Left;
        _settings.PanelTop = Top;
        _settings.PanelWidth = ActualWidth;
        // The stored height adds back _headerHeightReduction, so the saved value is larger than
        // the window's current actual height.
        _settings.PanelHeight = ActualHeight + _headerHeightReduction;
        _config.Save();
    }

    private double MinimumFullWidth() => ApprovedMinimumWidth();

    /// <summary>
    /// Adds card padding, border and the desired heights of the visible sections, and scales that
    /// sum. It then adds the cube and pet strips unscaled from their actual heights, and caps the
    /// result at the work area height.
    /// </summary>
    private double MinimumFullHeight()
    {
        var scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        var outer = Card.Padding.Top + Card.Padding.Bottom + Card.BorderThickness.Top + Card.BorderThickness.Bottom;
        foreach (FrameworkElement element in new FrameworkElement[] { HeaderGrid, ResourceFooter, SummaryPanel, FarmPanel })
        {
            if (element.Visibility != Visibility.Visible) continue;
            // Measuring against an infinite height returns each section's natural height at the
            // meter width less 24 pixels.
            element.Measure(new Size(Math.Max(1, _settings.Meter.Width - 24), double.PositiveInfinity));
            outer += element.DesiredSize.Height;
        }
        if (RowsPanel.Visibility == Visibility.Visible && RowsPanel.Children.Count > 0)
        {
            RowsPanel.Measure(new Size(Math.Max(1, _settings.Meter.Width - 24), double.PositiveInfinity));
            outer += RowsPanel.DesiredSize.Height;
        }
        var stripHeight = (CubeStrip.Visibility == Visibility.Visible ? CubeStrip.ActualHeight : 0)
            + (PetsPanel.Visibility == Visibility.Visible ? PetsPanel.ActualHeight : 0);
        return Math.Min(OverlayWorkArea().Height, OverlayContentInset + scale * outer + stripHeight);
    }

    /// <summary>
    /// Both clicks are marked handled so they do not reach the overlay's parent elements.
    /// </summary>
    void History_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; HistoryRequested?.Invoke(); }
    void Shot_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; TakeShot(); }
}
