/*
 * Builds the overlay's pinned-achievement rows, achievement toast feed and pet soul-progress rows
 * as WPF elements in code, and sizes, bounds and saves the full overlay window. Both draw methods
 * clear their container and rebuild every row from current data, and show their section only when
 * entitlement, settings and available data allow. A toast is filtered through the gate and the
 * mute set, shown, and closed by a restartable timer. Dismissing it adds the shown ids to that
 * mute set, so later calls drop them. Resizing switches the window to manual sizing once, then
 * converts window pixels into an unscaled card size that is saved to settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Rebuilds all goal rows on each call; returns before touching anything while the rows
    /// container does not exist yet.
    /// </summary>
    void DrawAchievements()
    {
        if (AchievementsRows == null) return;
        AchievementsRows.Children.Clear();
        var pinned = Achievements?.Pinned() ?? [];
        var n = pinned.ToArray();
        // The panel needs both the gate to allow the overlay and at least one pinned goal; with
        // zero pinned it collapses even when enabled.
        AchievementsPanel.Visibility = AchievementGate.Overlay(
            MainWindow.FarmEntitled, _settings.ShowAchievementsInOverlay) && n.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (AchievementsHeader != null) AchievementsHeader.Text = Lang.L("achOverlayGoals", pinned.Count);
        if (AchievementModeCombo != null)
        {
            var m = _config.Alerts.AchievementNotifyMode;
            // Maps the notify mode to a combo index: "important" is 1, "pinned" is 2, "claimable"
            // is 3, and any other value, null included, is 0. The index is only assigned when it
            // differs.
            var idx = m == "important" ? 1 : m == "pinned" ? 2 : m == "claimable" ? 3 : 0;
            if (AchievementModeCombo.SelectedIndex != idx) AchievementModeCombo.SelectedIndex = idx;
        }
        foreach (var (def, p, s) in n)
        {
            // A step counts as done once progress reaches its target; 5 of 5 or 6 of 5 both switch
            // the row to the gold colours.
            var done = p.Count >= s.Count;
            var label = AchievementGoalText.WithStep(AchievementCatalog.Local(s.Title), s.Step);
            var help = AchievementGoalText.WithoutCount(AchievementCatalog.Local(s.Desc), s.Count);
            // Lazy query that keeps rewards with a name in the current language; a count above 1
            // adds a suffix, so a count of 3 gives "name ×3". It is enumerated twice below, once
            // by Any and once by Join.
            var rewards = s.Rewards.Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru))
                .Select(r => (Lang.Language == "en" ? r.En : r.Ru) + (r.Count > 1 ? " ×" + r.Count : ""));
            var title = new TextBlock
            {
                Text = label,
                Foreground = done ? OverlayBrush("#FFFFD76A") : OverlayBrush("#FFE8ECF8"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
                ToolTip = $"{label}\n{help}\n{AchievementGoalText.Number(p.Count)} / {AchievementGoalText.Number(s.Count)}" + (rewards.Any() ? "\n" + string.Join(" · ", rewards) : "")
            };
            var body = new TextBlock
            {
                Text = AchievementGoalText.Number(p.Count) + " / " + AchievementGoalText.Number(s.Count),
                Foreground = done ? OverlayBrush("#FFFFD76A") : OverlayBrush("#FFE8ECF8"),
                FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            };
            // Four columns: a fixed 24 px badge, a star-sized title that trims, the auto-sized
            // count, and an auto-sized lane for the "+1" chip.
            var compactLayout = new Grid();
            compactLayout.ColumnDefinitions.Add(new() { Width = new GridLength(24) });
            compactLayout.ColumnDefinitions.Add(new());
            compactLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            compactLayout.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            compactLayout.Children.Add(AchievementVisuals.Badge(AchievementVisuals.Icon(def), 22));
            Grid.SetColumn(title, 1); compactLayout.Children.Add(title);
            Grid.SetColumn(body, 2); compactLayout.Children.Add(body);
            // A "+1" chip marks progress from a packet in the last 3 seconds; the chip is only
            // added or dropped when this method runs again.
            if (DateTime.UtcNow - p.PacketTimeUtc <= TimeSpan.FromSeconds(3))
            {
                var gain = new Border { Background = OverlayBrush("#665E68B7"), CornerRadius = new CornerRadius(5), Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "+1", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = OverlayBrush("#FFE8ECFF") } };
                Grid.SetColumn(gain, 3); compactLayout.Children.Add(gain);
            }
            var btn = new Border { Background = done ? OverlayBrush("#332E2410") : OverlayBrush("#A3141F36"), BorderBrush = done ? OverlayBrush("#FFD4AA55") : OverlayBrush("#44536D9C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 4, 8, 4), Child = compactLayout };
            var rewardPanel = new WrapPanel { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, MaxHeight = 24, ClipToBounds = true };
            // Same filter as above, materialised so the loop can index it and compare its length.
            var rewardList = s.Rewards.Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru)).ToArray();
            // Keep the hover card to one clipped summary row; the tooltip retains every reward.
            var shown = Math.Min(rewardList.Length, 5);
            // With 7 rewards, 5 chips are built here and the check below adds a "+2" chip.
            for (var ri = 0; ri < shown; ri++)
            {
                var r = rewardList[ri];
                var reward = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var icon = AchievementVisuals.Image(AchievementVisuals.RewardIcon(r.Id));
                // When no image is resolved for the reward id, the chip shows only its label.
                if (icon != null) reward.Children.Add(new Image { Source = icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 4, 0) });
                var rewardLabel = (Lang.Language == "en" ? r.En : r.Ru) + (r.Count > 1 ? " ×" + r.Count : "");
                reward.Children.Add(new TextBlock { Text = rewardLabel, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = OverlayBrush("#FFFFD76A"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230 });
                rewardPanel.Children.Add(new Border { Background = OverlayBrush("#FF252B37"), BorderBrush = OverlayBrush("#FF6F582B"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 1, 5, 1), Margin = new Thickness(0, 0, 4, 3), Child = reward });
            }
            if (rewardList.Length > shown) rewardPanel.Children.Add(new Border
            {
                Background = OverlayBrush("#FF252B37"), BorderBrush = OverlayBrush("#FF6F582B"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 1, 5, 1),
                Child = new TextBlock { Text = $"+{rewardList.Length - shown}", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = OverlayBrush("#FFFFD76A") }
            });
            // The reward card reuses the row's border brush so done and pending goals keep their
            // colour, and it starts collapsed until hovered.
            var rewardCard = new Border
            {
                Background = OverlayBrush("#FF171D2C"), BorderBrush = btn.BorderBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(6, 3, 6, 1), Child = rewardPanel, Visibility = Visibility.Collapsed
            };
            // Both the row and the reward card sit in the same grid cell; z-index 1 draws the card
            // over the compact row while the mouse is on it.
            var host = new Grid();
            host.Children.Add(btn);
            Panel.SetZIndex(rewardCard, 1);
            // Goals without rewards get no card, so their hover handlers only toggle an element
            // that is never shown.
            if (rewardList.Length > 0)
                host.Children.Add(rewardCard);
            // The tooltip lives on the outer card so hovering anywhere on the row shows it;
            // clearing the title's copy prevents a second tooltip.
            var achievementCard = new Border { Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 4), Child = host, Cursor = Cursors.Help, ToolTip = title.ToolTip };
            title.ToolTip = null;
            achievementCard.MouseEnter += (_, _) => rewardCard.Visibility = Visibility.Visible;
            achievementCard.MouseLeave += (_, _) => rewardCard.Visibility = Visibility.Collapsed;
            AchievementsRows.Children.Add(achievementCard);
        }
    }

    /// <summary>
    /// Does nothing while the overlay is hidden; with the gate off the notices are emptied but a
    /// pass line can still be shown.
    /// </summary>
    internal void ShowAchievementNotifications(IReadOnlyList<AchievementNotice> notices, string? passLine = null)
    {
        if (!IsVisible) return;
        if (!AchievementGate.Toast(MainWindow.FarmEntitled, _config.Alerts.AchievementAlerts))
            notices = [];
        // Muted entries stay hidden; completions always show.
        notices = MuteFilter(notices, _mutedAchievements);
        // Once the pass line has been dismissed, it stays suppressed for later calls.
        if (_passMuted) passLine = null;
        if (notices.Count == 0 && string.IsNullOrWhiteSpace(passLine)) return;
        var stack = AchievementNotifications.BuildFeed(notices, passLine);
        // Remembers exactly what is on screen so a dismissal mutes only these entries.
        _toastNotices = notices;
        _toastHasPass = !string.IsNullOrWhiteSpace(passLine);
        AchievementToastHost.Child = stack;
        AchievementToastHost.Visibility = Visibility.Visible;
        // Forces a layout pass so the position clamp works with the window size that includes the
        // new feed.
        UpdateLayout();
        ClampApprovedPosition();
        // Feeds with a completion stay 10 seconds, others 6; stopping before starting restarts the
        // countdown so each new feed gets the full interval.
        _achievementToastExpiry.Interval = notices.Any(n => n.Completed)
            ? TimeSpan.FromSeconds(10)
            : TimeSpan.FromSeconds(6);
        _achievementToastExpiry.Stop();
        _achievementToastExpiry.Start();
    }

    void HideAchievementToast()
    {
        _achievementToastExpiry.Stop();
        AchievementToastHost.Child = null;
        AchievementToastHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Mutes every shown notice except id 0, mutes the pass line if one was shown, then forgets the
    /// shown set and hides the feed.
    /// </summary>
    void DismissAchievementToast()
    {
        foreach (var n in _toastNotices)
            if (n.Id != 0) _mutedAchievements.Add(n.Id);
        _passMuted |= _toastHasPass;
        _toastNotices = Array.Empty<AchievementNotice>();
        _toastHasPass = false;
        HideAchievementToast();
    }

    /// <summary>
    /// Returns the same list when nothing is muted; otherwise builds a new one. With muted {7}, a
    /// progress notice for 7 is dropped while a completion for 7 is kept.
    /// </summary>
    internal static IReadOnlyList<AchievementNotice> MuteFilter(
        IReadOnlyList<AchievementNotice> notices, IReadOnlySet<uint> muted)
    {
        if (muted.Count == 0) return notices;
        return [.. notices.Where(n => n.Completed || !muted.Contains(n.Id))];
    }


    /// <summary>
    /// Rebuilds the pet rows; unlike the achievement rows this assumes the container already
    /// exists.
    /// </summary>
    void DrawPets()
    {
        PetsRows.Children.Clear();
        var pets = Pets?.OverlayPets() ?? [];
        // The section is shown only for a short while after soul progress changes.
        PetsPanel.Visibility = MainWindow.FarmEntitled
            && _settings.ShowPetsInOverlay
            && pets.Count > 0
            && (Pets?.LastSoulChangeAt is DateTime changedAt)
            && PetKnowledge.ShowRecent(changedAt, DateTime.UtcNow, _settings.HidePetsAfterSeconds)
                ? Visibility.Visible : Visibility.Collapsed;
        foreach (var pet in pets)
        {
            // Pets cannot be null here, since a null Pets yields an empty list and the loop body
            // never runs.
            var state = Pets!.Get(pet.Id);
            var (level, current, required, remaining) = PetKnowledge.Progress(state.Souls);
            var row = new Grid { Height = 48, Margin = new Thickness(2, 0, 2, 1), Cursor = Cursors.Hand, ToolTip = Lang.L("petOpenCard"), Background = Brushes.Transparent };
            var petId = pet.Id;
            // The id is copied into a local for the closure; marking the click handled keeps
            // parent handlers from also reacting to it.
            row.MouseLeftButtonDown += (_, e) => { e.Handled = true; PetSelected?.Invoke(petId); };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(46) });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.RowDefinitions.Add(new() { Height = new GridLength(20) });
            row.RowDefinitions.Add(new() { Height = new GridLength(17) });
            // Three rows of 20, 17 and 8 px give 45 px of content inside the 48 px row.
            row.RowDefinitions.Add(new() { Height = new GridLength(8) }); // dedicated bar lane, no text overlap
            var icon = new Image { Width = 42, Height = 42,
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/assets/pets/" + pet.Icon + ".png")),
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            var iconBorder = new Border { Width = 43, Height = 43, CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(0), BorderBrush = Brushes.Transparent, Child = icon,
                VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRowSpan(iconBorder, 3); row.Children.Add(iconBorder);
            var name = new TextBlock { Text = Lang.Language == "en" ? pet.En : pet.Ru, Foreground = OverlayBrush("#E8ECF8"), FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1); row.Children.Add(name);
            // Level 0 is shown as not obtained with the current souls, level 3 as maximum, and
            // levels 1 and 2 as level with current over required.
            var soulsText = level == 0
                ? Lang.L("petNotObtainedShort", current)
                : level == 3 ? Lang.L("petMax")
                : Lang.L("petLevelCompact", level, current, required);
            var souls = new TextBlock { Text = soulsText, Foreground = OverlayBrush("#94FFFFFF"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(souls, 1); Grid.SetColumn(souls, 1); row.Children.Add(souls);
            var bar = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            bar.SetResourceReference(Panel.BackgroundProperty, "Line");
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3) };
            fill.SetResourceReference(Border.BackgroundProperty, "ActiveBrush");
            // The fill tracks the bar's width in proportion to progress: a 200 px bar with 30 of
            // 120 souls gets 50 px. Math.Max(1, required) prevents a divide by zero, and the fill
            // only updates when the bar resizes.
            bar.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * current / Math.Max(1, required);
            Grid.SetRow(bar, 2); Grid.SetColumn(bar, 1); bar.Children.Add(fill); row.Children.Add(bar);
            var remainingText = new TextBlock { Text = Lang.L(level == 0 ? "petRemainingShort" : "petRemaining", remaining), Foreground = OverlayBrush("#94FFFFFF"), FontSize = 12, FontWeight = FontWeights.Bold, MinWidth = 76, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Center };
            Grid.SetColumn(remainingText, 2); Grid.SetRowSpan(remainingText, 3); row.Children.Add(remainingText);
            PetsRows.Children.Add(new Border { Background = OverlayBrush("#A3141F36"), CornerRadius = new CornerRadius(10), Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 1), Child = row });
        }
    }
    /// <summary>
    /// Scale is a percentage clamped to 50–200. At 150%, 600 px left after the inset becomes 400
    /// unscaled px, with a floor of 280 for width and 1 for height.
    /// </summary>
    void ApplyFullCardSize(double windowWidth, double windowHeight)
    {
        double scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        // The scaled card fills the window minus the content inset; the unscaled budget is that divided by scale.
        Scaler.Width = Math.Max(280, (windowWidth - OverlayContentInset) / scale);
        // Persist the unscaled layout budget so the next full overlay open reproduces this size.
        _settings.Meter.Width = (int)Math.Round(Scaler.Width);
        Scaler.Height = Math.Max(1, (windowHeight - OverlayContentInset) / scale);
        Card.Width = Scaler.Width;
    }
    /// <summary>
    /// Runs once per full layout, and never in compact layout; the first window height seen is kept
    /// as the natural height.
    /// </summary>
    void BeginFullResize()
    {
        if (_compactLayoutActive || _fullSizeUserSet) return;
        double currentWidth = ActualWidth;
        double currentHeight = ActualHeight;
        if (_naturalFullHeight <= 0) _naturalFullHeight = currentHeight;
        _fullSizeUserSet = true;
        // From here onward the user owns both dimensions.
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResize;
        // Current size is raised to the minimums, and the maximum is the work area but never below
        // the minimum, so the limits cannot cross.
        Width = Math.Max(MinimumFullWidth(), currentWidth); Height = Math.Max(MinimumFullHeight(), currentHeight);
        MinWidth = MinimumFullWidth(); MinHeight = MinimumFullHeight();
        var available = OverlayWorkArea(); MaxWidth = Math.Max(MinWidth, available.Width); MaxHeight = Math.Max(MinHeight, available.Height);
        ApplyFullCardSize(Width, Height);
    }
    void SaveFullPlacement()
    {
        // Skips saving before load, in compact layout, or before the window has a real size.
        if (!IsLoaded || _compactLayoutActive || ActualWidth <= 0 || ActualHeight <= 0) return;
        var available = OverlayWorkArea();
        var requiredHeight = MinimumFullHeight();
        var requiredWidth = MinimumFullWidth();
        // Keeps the window, at least its required width, inside the work area; when it cannot fit,
        // Math.Max pins it to the left edge instead of throwing on an inverted range.
        Left = Math.Clamp(Left, available.Left, Math.Max(available.Left, available.Right - Math.Max(requiredWidth, ActualWidth)));
        Top = Math.Clamp(Top, available.Top, Math.Max(available.Top, available.Bottom - Math.Max(requiredHeight, ActualHeight)));
        _settings.PanelLeft = Left; _settings.PanelTop = Top; _settings.PanelWidth = ActualWidth;
        // Add back the header reduction so the saved height includes it.
        _settings.PanelHeight = ActualHeight + _headerHeightReduction;
        _config.Save();
    }
    double MinimumFullWidth()
    {
        return ApprovedMinimumWidth();
    }
    double MinimumFullHeight()
    {
        // Adds card padding and borders to the desired heights of visible sections, each measured
        // at the saved meter width minus 24 with unlimited height.
        double scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        double unscaled = Card.Padding.Top + Card.Padding.Bottom + Card.BorderThickness.Top + Card.BorderThickness.Bottom;
        foreach (var section in new FrameworkElement[] { HeaderGrid, ResourceFooter, SummaryPanel, FarmPanel })
            if (section.Visibility == Visibility.Visible) { section.Measure(new Size(Math.Max(1, _settings.Meter.Width - 24), double.PositiveInfinity)); unscaled += section.DesiredSize.Height; }
        // The rows panel counts only when it is visible and has children, so an empty list adds no
        // height.
        if (RowsPanel.Visibility == Visibility.Visible && RowsPanel.Children.Count > 0) { RowsPanel.Measure(new Size(Math.Max(1, _settings.Meter.Width - 24), double.PositiveInfinity)); unscaled += RowsPanel.DesiredSize.Height; }
        // The special strips are counted at their rendered height, outside the scaled sum.
        double specialStrips = (CubeStrip.Visibility == Visibility.Visible ? CubeStrip.ActualHeight : 0)
            + (PetsPanel.Visibility == Visibility.Visible ? PetsPanel.ActualHeight : 0);
        // The result never exceeds the work-area height, even when the content would need more.
        return Math.Min(OverlayWorkArea().Height, OverlayContentInset + scale * unscaled + specialStrips);
    }
    private void History_Click(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled before the event is raised so parent elements do not also
        // react to it.
        e.Handled = true;
        HistoryRequested?.Invoke();
    }
    private void Shot_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled first for the same reason, then the screenshot is taken directly in this window.
        e.Handled = true;
        TakeShot();
    }
}
