using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AionDropTracker;

public partial class OverlayWindow
{
    internal void TakeShot()
    {
        // Clean look: hide the control row while rendering, then put it back
        // so the eye button stays usable afterwards.
        var prev = Controls.Visibility;
        // Hidden rather than Collapsed keeps the row's layout slot, so the card keeps the size it
        // has on screen.
        Controls.Visibility = Visibility.Hidden;
        // Forces a layout pass so the hidden row is already applied when Render runs below.
        Card.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(Card);
        // The bitmap is sized in device pixels rather than DIPs, so a 300x120 DIP card at 150%
        // scaling renders as 450x180 px. Math.Ceiling keeps a fractional last pixel row from being
        // cut off.
        var bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(Card.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(Card.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(Card);
        // Restored before the clipboard and file work, so the row comes back even when that work
        // throws.
        Controls.Visibility = prev;
        try
        {
            // The clipboard is set first, so a later failure to write the file still leaves the
            // image on the clipboard, and the failure toast is shown anyway.
            Clipboard.SetImage(bmp);
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "DBAion2");
            System.IO.Directory.CreateDirectory(dir);
            // The name has one-second resolution, and File.Create overwrites an existing file, so
            // two shots in the same second leave only the later one.
            var file = System.IO.Path.Combine(dir, $"meter-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = System.IO.File.Create(file)) encoder.Save(fs);
            AlertToast.Show(Lang.L("ovShotDone", System.IO.Path.GetFileName(file)));
        }
        catch { AlertToast.Show(Lang.L("ovShotFail")); }
    }

    // Compact "today's activity" chip beside the idle footer. Only while the meter
    // is idle (a live fight needs the row below). Shows today's Abyss gain.
    // Rebuilt only on change, so the 100 ms tick doesn't churn the tree.
    private void DrawRunChips(bool idle)
    {
        long abyss = _session?.Abyss ?? 0;
        // Width and visibility are applied on every tick, before the signature check, so the chip
        // follows card resizes even when its content has not changed.
        RunChips.Width = Math.Max(0, Card.ActualWidth - RunChips.Margin.Left - RunChips.Margin.Right);
        RunChips.Visibility = idle && abyss > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Language is part of the signature so a language switch rebuilds the label text. A change
        // in idle state alone also forces a rebuild.
        var sig = $"{Lang.Language}|{idle}|{abyss}";
        if (sig == _runChipSignature) return;
        _runChipSignature = sig;
        RunChips.Children.Clear();
        // The signature is stored before this check, so a zero or negative gain clears the
        // children once and then stays empty without rebuilding.
        if (!(abyss > 0)) return;
        var am = new TextBlock
        {
            FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Foreground = OverlayBrush("#FFD9F2")
        };
        am.Inlines.Add(new Run($"{Lang.L("ovAbyssToday")} ") { Foreground = OverlayBrush("#E8B6FF") });
        am.Inlines.Add(new Run("+" + Count(abyss)) { FontWeight = FontWeights.SemiBold });
        RunChips.Children.Add(new Border
        {
            Padding = new Thickness(7, 3, 8, 3), Margin = new Thickness(0, 0, 5, 4),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            BorderBrush = OverlayBrush("#55C77DFF"), Background = OverlayBrush("#1AC77DFF"),
            Child = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new Image
                    {
                        Source = EventIcons.For("artifact"), Width = 20, Height = 20,
                        Margin = new Thickness(0, 0, 5, 0)
                    },
                    am
                }
            }
        });
    }

    private void Fights_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        FightHistoryWindow.Open(this, _service, ClassIcons);
    }

    private void GroupFilter_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.GroupOnly = !_settings.GroupOnly;
        _groupCaptionVisible = true;
        // Stop then Start restarts the interval, so repeated clicks keep the caption visible for a
        // full period after the last click.
        _groupCaptionTimer.Stop();
        _groupCaptionTimer.Start();
        _config.Save();
        Draw();
    }

    private void Reset_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ResetRequested?.Invoke();
    }

    private void BossChip_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_service == null || _serviceState?.Boss is not { } b) return;
        // Clicking the boss that is already pinned unpins it. Clicking any other boss pins that
        // one.
        _pinnedTarget = _pinnedTarget == b.Id ? null : b.Id;
        _ = PollService();
    }

    private async void Scope_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string scope }) return;
        _settings.Meter.Scope = scope;
        _settings.ShowOtherPlayers = scope != "solo";
        _config.Save();
        // Fight state is dropped before the poll, so the new scope never draws on top of the
        // previous scope's fight.
        ResetFightView();
        await PollService();
    }

    // Right-click the eye/scope badge to drop the accumulated segment/today window.
    private async void ScopeReset_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await ClearDpsAsync();
    }

    // Renders this overlay for one meter tab toward a PNG. Lives in the
    // overlay because the live render path (_serviceState, _lastFight, the
    // Draw* methods and the mutated controls) is private to it. Resets the
    // whole card, feeds the current tab once, lets WPF realise the meter the
    // way the live window shows it, then renders to a bitmap - no real window,
    // no screen grab. Debug/validation machinery, not product behaviour.
    internal async Task TabShot(DpsService service, string scope, string file)
    {
        Use(service);
        _settings.Meter.Scope = scope;
        _settings.ShowOtherPlayers = scope != "solo";
        _settings.PreferCombatView = true;
        // The badge only renders while the count is known; a fake value keeps
        // the full header in the baseline image.
        NetworkLatency = new LatencyReading(42, DateTime.UtcNow, LatencySource.MatchedGameTimestamp, 1);
        ResetFightView();
        await PollService();
        DrawNow();
        // Yields until the dispatcher is idle, so queued layout and render work from the poll and
        // DrawNow finishes before the bitmap is taken.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        UpdateLayout();

        // RenderTargetBitmap needs a positive size, so an unmeasured window still gets 1x1. At 96
        // DPI one DIP is one pixel.
        int w = Math.Max(1, (int)Math.Ceiling(ActualWidth));
        int h = Math.Max(1, (int)Math.Ceiling(ActualHeight));
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        // Neutral backing so anti-aliased corners read against it rather than
        // against a random desktop pixel.
        var bg = new DrawingVisual();
        using (var ctx = bg.RenderOpen())
            ctx.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 44, 40)), null,
                new Rect(0, 0, w, h));
        // The backing is rendered first, so the window composites over it.
        bmp.Render(bg);
        bmp.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using (var fs = System.IO.File.Create(file)) encoder.Save(fs);
        Console.WriteLine($"tab {scope}: fight={_serviceState?.FightId} sec={_serviceState?.DurationSec:0} " +
                          $"started={_serviceState?.StartedAt:0} stopped={_serviceState?.StoppedAt:0} " +
                          $"active={_serviceState?.Active} ended={_fightEndedAt} rows={RowsPanel.Children.Count} " +
                          $"target={TargetText.Text} ping={FightPingText.Text}");
    }

    private void ResetFightView()
    {
        _dpsClearEpoch++;
        _pinnedTarget = null;
        _wasActive = false;
        _serviceDamageAt = null;
        _damageClockFight = null;
        _ignoreServiceUntilDamage = false;
        _serviceState = null;
        _lastFight = null; _lastBoss = null; _fightEndedAt = null; _finishedFightId = null;
        _lastServiceFight = null; _lastServiceDamage = 0;
        _activeTimeline = null;
        _timelineProbeFight = null;
        _combatRows.Clear();
        _hoverRowFights.Clear();
        _combatRowsFight = null;
        _rowCpColumn = 0;
        _dummyCap.Reset();
        HidePlayerHover();
        HideSummary();
        DrawNow();
    }

    private async void DpsClear_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await ClearDpsAsync();
    }

    internal async Task ClearDpsAsync()
    {
        // Read once, so the awaits below and the null check at the end all use the same service
        // instance.
        var svc = _service;
        // Segment is a running window over many fights: clearing only this
        // capture's accumulator (the legacy path) left the window - and the
        // mitigation loss folded into it - in place. Reset the scope itself;
        // the baseline path is for today's silent clear.
        if (SegmentScope)
        {
            // Synchronous on the capture thread (TieTicks), so the very next
            // poll already sees the cleared window and folds no pre-clear
            // high-water into the loss meter.
            svc?.ResetScope(MeterScope);
            // The local view is reset after the scope reset, so the following poll repaints from
            // the cleared window.
            ResetFightView();
            await PollService();
            return;
        }
        // Today with own meter tabs: reset the overlay-side accumulator, then
        // the capture thread's today window, so the next poll does not fold the
        // old high-water into the loss meter. Legacy shared-accumulator mode
        // (no tabs) must NOT touch today: that window is the shared one the
        // farm session reads for Abyss/EXP/honor, so the Clear
        // there only wipes the per-fight display.
        if (OwnMeterTabs && svc != null) await svc.Reset();
        // Kept only so the fresh view can carry over the player's name and job.
        var cleared = _combat;
        _sessionDps.Reset();
        // The baselines are read from _serviceState and _combat before both are replaced further
        // down. Moving these lines below those resets would record a null fight and zero damage.
        _clearBaselineFight = _serviceState?.FightId;
        _clearBaselineDamage = _serviceState?.TotalDamage ?? 0;
        _clearBaselineTarget = _combat.TargetNpc;
        _clearBaselineOwnDamage = _combat.OwnDamage;
        _ignorePacketCombatUntilDamage = true;
        _ignoreServiceUntilDamage = true;
        _dpsClearEpoch++;
        _pinnedTarget = null;
        _wasActive = false;
        _serviceDamageAt = null;
        _damageClockFight = null;
        _serviceState = null;
        _lastFight = null;
        _lastBoss = null;
        _summaryFight = null;
        _segmentRunState = null;
        _segmentRunBosses = "";
        _manualRunStart = DateTime.MinValue;
        _segmentHistoryState = null;
        // The meter is forced back to live fight mode with no history fight selected, and this
        // choice is persisted by the Save below.
        _settings.Meter.SegmentMode = "fight";
        _settings.Meter.SelectedHistoryFight = "";
        _activeTimeline = null;
        _bossTimeline = [];
        _observedBossCasts = [];
        _spokenTimelineCues.Clear();
        _timelineProbeFight = null;
        _dummyCap.Reset();
        // Let the already consumed live fight still become eligible for a
        // post-fight score if it reaches the same threshold again.
        _ordinaryConsumedBoss = null;
        _scoreRequestedFight = null;
        _previewScore = false;
        _postFightDetails.Clear();
        _postStatsRequested.Clear();
        _combatRows.Clear();
        _hoverRowFights.Clear();
        _rowFightScores.Clear();
        HidePlayerHover();
        _combatRowsFight = null;
        _combat = new PacketDecoder.CombatView { Name = cleared.Name, Job = cleared.Job };
        _lastServiceFight = null;
        _lastServiceDamage = 0;
        _fightEndedAt = null;
        _shownKillId = null; _shownQuietId = null;
        _config.Save();
        HideSummary();
        DrawNow();
        // The local view is cleared even without a service. Only the poll is skipped, and the user
        // is told the clear did not reach the capture side.
        if (svc == null)
        {
            AlertToast.Show(Lang.L("dpsClearFailed"), "aether");
            return;
        }
        await PollService();
    }

    private void ClearCombatMeasurements()
    {
        // Drops all measurements but keeps the player's identity, the same way a clear does.
        _combat = new PacketDecoder.CombatView { Name = _combat.Name, Job = _combat.Job };
    }

    private void Close_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    private void Settings_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OverlaySettingsWindow.Open(_config, ClassIcons, this);
    }

    private void SyncElements()
    {
        // _settingUp stays true while toggles are filled from settings, so handlers that check it
        // can tell these assignments from user edits.
        _settingUp = true;
        ElementToggles.ItemsSource = Elements.Select(e =>
            new ElementToggle(e.Item1, e.Item2, _settings.Showing(e.Item1))).ToArray();
        _settingUp = false;
    }

    internal void PreviewSettings()
    {
        SettingsPanel.Visibility = Visibility.Visible;
        _settingUp = true;
        PanelOpacity.Value = _settings.Opacity;
        PanelScale.Value = _settings.Scale;
        PanelPlayers.Value = _settings.DpsRows;
        PanelIdle.Value = _settings.HideAfterIdleSeconds;
        // The slider shows at most 100000, even when the stored threshold is higher.
        PanelThreshold.Value = Math.Min(_settings.DropPopupMinValue, 100000);
        ShowFarm.IsChecked = _settings.Showing("farm");
        ShowDps.IsChecked = _settings.Showing("dps");
        ShowOthers.IsChecked = _settings.ShowOtherPlayers;
        ShowDrops.IsChecked = _settings.Showing("drops");
        ShowMsq.IsChecked = _settings.Msq.Enabled;
        // The cubes toggle opens with the receiver's state.
        ShowCubes.IsChecked = CubesEnabled?.Invoke() ?? false;
        FarmSummaryToggle.IsChecked = _settings.FarmSummary;
        CubeSound.IsChecked = _config.CubeSound;
        SyncElements();
        MsqLabels(); _settingUp = false;
        // Runs after _settingUp is lowered.
        SettingLabels(); // slider values right after layout, not on first hover
    }

    internal string[] SettingsElementLabelsThatDoNotFit()
    {
        // The settings list column is narrow at 2 group columns, so "Valor
        // today" ellipsized with nothing but a tooltip behind.
        // The panel is collapsed (Visibility.Collapsed, not Hidden) so the units
        // keep no layout until PreviewSettings un-collapses them.
        ElementToggles.UpdateLayout();
        var clipped = new List<string>();
        foreach (var item in ElementToggles.Items)
        {
            var row = ElementToggles.ItemContainerGenerator.ContainerFromItem(item);
            // Containers exist only for items that have been generated. Items without one are
            // skipped, not reported.
            if (row == null) continue;
            var cb = FindVisualChild<CheckBox>(row);
            if (cb == null) continue;
            cb.ApplyTemplate(); // text-only CheckBox builds its layout lazily
            cb.UpdateLayout();
            var content = FindVisualChild<ContentPresenter>(cb);
            if (content == null) continue;
            var text = cb.Content?.ToString() ?? "";
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                cb.FlowDirection, new Typeface(cb.FontFamily, cb.FontStyle,
                    cb.FontWeight, cb.FontStretch), cb.FontSize, cb.Foreground,
                VisualTreeHelper.GetDpi(cb).PixelsPerDip);
            // A 0.5 DIP tolerance absorbs layout rounding, so text that fits exactly is not
            // reported as clipped.
            if (ft.WidthIncludingTrailingWhitespace > content.ActualWidth + 0.5) clipped.Add(text);
        }
        return [.. clipped];
    }

    /// <summary>
    /// Searches depth-first in child order and returns the first match, which can be a nested one.
    /// Returns null when no descendant matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindVisualChild<T>(child) is { } found) return found;
        }
        return null;
    }

    internal void PreviewScale(int scale) { PanelScale.Value = scale; CommitSliders(); }

    internal void PreviewPets()
    {
        _settings.ShowPetsInOverlay = true;
        Pets?.PreviewRecent();
        DrawNow();
    }

    internal void PreviewAchievements()
    {
        _settings.ShowAchievementsInOverlay = true;
        DrawAchievements();
        UpdateLayout();
    }
    internal void PreviewAchievementToasts()
    {
        ShowAchievementNotifications(AchievementNotifications.PreviewNotices(),
            Lang.Language == "en" ? "Daeva Pass · +30 EXP" : "Пропуск даэва · +30 опыта");
    }
    internal void PreviewAchievementFeedHover()
    {
        var feed = AchievementNotifications.BuildFeed(AchievementNotifications.PreviewNotices(),
            Lang.Language == "en" ? "Daeva Pass · +30 EXP" : "Пропуск даэва · +30 опыта", true);
        AchievementToastHost.Child = feed;
        AchievementToastHost.Visibility = Visibility.Visible;
        UpdateLayout();
        AchievementNotifications.VerifyFeedHoverLayout(feed);
    }
    internal void PreviewToastEdge(string edge)
    {
        var r = WindowDrag.WorkAreaOf(this);
        // An edge name that does not match keeps the current coordinate on that axis. The clamp
        // then keeps the window inside approved bounds.
        Left = edge == "left" ? r.Left : edge == "right" ? r.Right - ActualWidth : Left;
        Top = edge == "top" ? r.Top : edge == "bottom" ? r.Bottom - ActualHeight : Top;
        ClampApprovedPosition();
        UpdateLayout();
    }
    internal void PreviewWidth(int width)
    { _settings.Meter.Width = Math.Clamp(width, 280, 800); Card.Width = _settings.Meter.Width; }
    internal string LayoutDiagnostics() =>
        $"Overlay layout: window={ActualWidth:0.0}x{ActualHeight:0.0} DIP at {Left:0.0},{Top:0.0}; " +
        $"toast={AchievementToastHost.Visibility}/{AchievementToastHost.ActualHeight:0.0} DIP; " +
        $"card={Card.ActualWidth:0.0}x{Card.ActualHeight:0.0} DIP; rows={RowsPanel.Children.Count}; " +
        $"portrait={TargetPortrait.Visibility}/{TargetPortrait.ActualWidth:0.0}x{TargetPortrait.ActualHeight:0.0}; " +
        $"actions={Controls.Visibility}/{Controls.ActualWidth:0.0}x{Controls.ActualHeight:0.0}; " +
        $"idleFooter={ResourceFooter.Visibility}/{ResourceFooter.ActualHeight:0.0} DIP";

    internal void PreviewBossTimeline()
    {
        _settings.Meter.BossTimelineEnabled = true;
        _timelineBossId = 2701528;
        _bossTimeline =
        [
            new(Lang.L("sampleHeavyStrike"), 48d, 32d, 7001),
            new(Lang.L("sampleWarCry"), 64d, null, 7002)
        ];
        // The cast carries id 7001, the same id as the first timeline entry.
        var casts = new DpsBossCast[] { new(12000, 7001, Lang.L("sampleHeavyStrike"), null) };
        _observedBossCasts = casts;
        _serviceState = new DpsState("demo", true, null, 43,
            new DpsTarget(Lang.L("sampleBossBakarma"), 2701528, true, 42, null, false, false, null, null),
            1_000, [], null, false, null, null);
        DrawBossTimeline(_serviceState);
    }

    internal void PreviewFightScore()
    {
        _previewScore = true;
    }

    internal void PreviewHover() => PreviewPointer(true);
    internal void PreviewStartupVisibility()
    {
        _startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        ApplyOpacity();
    }

    internal void PreviewTooltip()
    {
        DrawNow();
        var player = _serviceState?.Players.FirstOrDefault(p => p.IsSelf);
        if (player == null) return;
        var row = RowsPanel.Children.OfType<Border>().FirstOrDefault();
        if (row == null) return;
        ShowPlayerHover(player.Id, row, _serviceState);
    }

    internal Window PreviewTooltipCard()
    {
        // An open hover card is returned as is. Otherwise the player is the local one, then the
        // first listed, then a fixed sample.
        if (_hoverCard != null) return _hoverCard;
        var player = _serviceState?.Players.FirstOrDefault(p => p.IsSelf)
            ?? _serviceState?.Players.FirstOrDefault()
            ?? new DpsPlayer(16450, "Ainura", 13, "Ranger", true, false, 34567, 3307, 0.2634, 140, 0.31,
                5120, null, 46400, 0, 0, 0, 0.2, null, null, null, null, false, null);
        var panel = new Border
        {
            Background = OverlayBrush("#F2141826"),
            BorderBrush = OverlayBrush("#557FA8FF"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(OverlayContentInset),
            Padding = new Thickness(OverlayContentInset),
            Child = RowTipContent(player, true)
        };
        return new Window
        {
            Width = 280, SizeToContent = SizeToContent.Height, MinHeight = 160, MaxHeight = 360,
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, Content = panel
        };
    }
}
