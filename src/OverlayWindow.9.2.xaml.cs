/*
 * Handles the overlay's own buttons, clears and resets its fight state, and exposes internal
 * preview and diagnostic entry points that force a particular view, render it to PNG or report
 * layout. Click handlers mark the mouse event handled, change `_settings`, save `_config`, then
 * redraw with `Draw`/`DrawNow` or fetch fresh data with `PollService`. `ResetFightView` and
 * `ClearDpsAsync` share the fight-tracking fields: both bump `_dpsClearEpoch` and drop the cached
 * service state. `ClearDpsAsync` also records baselines and sets the ignore flags before redrawing
 * and polling. The preview methods set fields directly and then draw, so they depend on the same
 * drawing routines as live use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

/// <summary>Transparent, always-on-top, draggable overlay for in-game use.</summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Captures the card at device resolution, copies it to the clipboard, saves it as a
    /// timestamped PNG under a subfolder of the user's Pictures folder, and reports the outcome
    /// with a toast; e.g. a 300 DIP wide card at 150% scaling gives ceiling(450) = 450 pixels.
    /// </summary>
    internal void TakeShot()
    {
        // Controls/hover glow are hidden for the frame (and screenshots want the card without them).
        var previous = Controls.Visibility;
        // Hidden rather than Collapsed keeps the controls' layout space, so the card's size, and
        // therefore the bitmap size, does not change for the shot.
        Controls.Visibility = Visibility.Hidden;
        // Forces a layout pass so the hidden state is applied before the card is measured and
        // rendered.
        Card.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(Card);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(Card.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(Card.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(Card);
        // Visibility is restored right after rendering and before any file work, so a failing
        // clipboard or disk write cannot leave the controls hidden.
        Controls.Visibility = previous;
        try
        {
            // The clipboard goes first: if it throws, no file is written and the catch shows the
            // failure toast instead.
            Clipboard.SetImage(bmp);
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlroDor");
            Directory.CreateDirectory(dir);
            // The name has one-second resolution, so two shots in the same second share a file
            // name and File.Create overwrites the earlier one.
            var file = Path.Combine(dir, $"meter-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var stream = File.Create(file)) encoder.Save(stream);
            AlertToast.Show(Lang.L("ovShotDone", Path.GetFileName(file)), null);
        }
        catch { AlertToast.Show(Lang.L("ovShotFail"), null); }
    }

    /// <summary>Today's abyss gain as a chip under the card. Hidden during a fight so the overlay isn't cluttered.</summary>
    private void DrawRunChips(bool idle)
    {
        // With no session the gain counts as zero, which hides the chip and leaves an empty chip
        // panel.
        var abyss = _session?.Abyss ?? 0L;
        // Matches the card's width minus the chips' own margins, clamped at zero while the card
        // has no measured width yet.
        RunChips.Width = Math.Max(0, Card.ActualWidth - RunChips.Margin.Left - RunChips.Margin.Right);
        // Visibility is updated on every call, even when the rebuild below is skipped.
        RunChips.Visibility = idle && abyss > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Everything that changes the chip's content goes into the key, e.g. "en|True|1500"; any
        // difference in language, idle state or amount forces a rebuild.
        var key = $"{Lang.Language}|{idle}|{abyss}";
        if (key == _runChipSignature) return;          // nothing changed — keep existing chips
        _runChipSignature = key;
        RunChips.Children.Clear();
        if (abyss > 0)
        {
            // Lang.Language participates in the key above so this alone refreshes chips on a language switch,
            // including while chips are hidden (active fight) — DrawNow() repopulates them as soon as you go idle.
            var chipText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = OverlayBrush("#FFD9F2") };
            chipText.Inlines.Add(new Run(Lang.L("ovAbyssToday") + " ") { Foreground = OverlayBrush("#E8B6FF") });
            chipText.Inlines.Add(new Run("+" + Count(abyss)) { FontWeight = FontWeights.SemiBold });
            RunChips.Children.Add(new Border
            {
                Padding = new Thickness(7, 3, 8, 3), Margin = new Thickness(0, 0, 5, 4), CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1), BorderBrush = OverlayBrush("#55C77DFF"), Background = OverlayBrush("#1AC77DFF"),
                Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
                {
                    new Image { Source = EventIcons.For("artifact"), Width = 20, Height = 20, Margin = new Thickness(0, 0, 5, 0) },
                    chipText
                } }
            });
        }
    }

    /// <summary>
    /// Opens fight history only when `MainWindow.FarmEntitled` is set; otherwise it raises
    /// `ProRequested` and opens nothing.
    /// </summary>
    private void Fights_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!MainWindow.FarmEntitled) { ProRequested?.Invoke(); return; }
        FightHistoryWindow.Open(this, _service, ClassIcons);
    }

    private void GroupFilter_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.GroupOnly = !_settings.GroupOnly;
        // Stop then Start restarts the caption timer's full interval, so repeated clicks keep the
        // caption visible.
        _groupCaptionVisible = true; _groupCaptionTimer.Stop(); _groupCaptionTimer.Start();
        _config.Save();
        Draw();
    }

    private void Reset_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Only raises `ResetRequested`; this window changes none of its own state here.
        ResetRequested?.Invoke();
    }

    private void BossChip_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // keep the click from starting a window drag
        if (_service == null || _serviceState?.Boss is not { } boss) return; // chip is display-only without a data service
        // For example, with nothing pinned and boss 7 shown, the first click pins 7 and a second
        // click on the same boss sets it back to null.
        _pinnedTarget = _pinnedTarget == boss.Id ? null : boss.Id; // click again to hand the DPS view back to combat
        // The poll is not awaited, so the handler returns at once and the view updates when the
        // poll finishes.
        _ = PollService();
    }

    private async void Scope_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The scope name comes from the button's Tag; a button without a string Tag is ignored.
        if (sender is not System.Windows.Controls.Primitives.ToggleButton { Tag: string scope }) return;
        _settings.Meter.Scope = scope;
        _settings.ShowOtherPlayers = scope != "solo";  // keep the 'Others' setting in sync
        _config.Save();
        // The fight view is reset before polling so rows from the previous scope are not drawn
        // next to data from the new one.
        ResetFightView();
        await PollService();
    }

    private async void ScopeReset_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await ClearDpsAsync();
    }

    // Renders the real overlay for one scope into a PNG file.
    internal async Task TabShot(DpsService service, string scope, string file)
    {
        // Binds the service first so the poll below reads from it. The settings and the fixed
        // latency reading then make the scope, combat view and ping text predictable for the
        // capture.
        Use(service);
        _settings.Meter.Scope = scope;
        _settings.ShowOtherPlayers = scope != "solo";
        _settings.PreferCombatView = true;
        NetworkLatency = new LatencyReading(42, DateTime.UtcNow, LatencySource.MatchedGameTimestamp, 1);
        ResetFightView();
        await PollService();
        DrawNow();
        // Awaiting an empty delegate at ApplicationIdle lets queued layout and render work at
        // higher priorities run before the window is measured.
        await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        UpdateLayout();
        // RenderTargetBitmap needs a positive size, so an unmeasured window still yields a 1×1
        // image.
        var width = Math.Max(1, (int)Math.Ceiling(ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(ActualHeight));
        // At 96 DPI one bitmap pixel equals one DIP, so the image size matches the window's
        // ActualWidth/ActualHeight.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        // The window is transparent, so an opaque rectangle is rendered into the same target
        // first; rendering the window afterwards composites it over that background.
        var underlay = new System.Windows.Media.DrawingVisual();
        using (var context = underlay.RenderOpen())
            context.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0x2C, 0x28)), null, new System.Windows.Rect(0, 0, width, height));
        target.Render(underlay);
        target.Render(this);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        using (var stream = System.IO.File.Create(file)) encoder.Save(stream);
        // Lets the harness verify fight scope really changed before trusting the tab screenshot.
        Console.WriteLine($"tab {scope}: fight={_serviceState?.FightId} sec={_serviceState?.DurationSec:0} started={_serviceState?.StartedAt:0} stopped={_serviceState?.StoppedAt:0} active={_serviceState?.Active} ended={_fightEndedAt} rows={RowsPanel.Children.Count} target={TargetText.Text} ping={FightPingText.Text}");
    }

    /// <summary>Returns the overlay to a fresh fight view: no pinned target, no previous fight or rows.</summary>
    private void ResetFightView()
    {
        // Unlike a full clear, this reset leaves the clear baselines and ignore flags alone and
        // only drops per-fight caches.
        _dpsClearEpoch++;
        _pinnedTarget = null; _wasActive = false; _serviceDamageAt = null;
        _damageClockFight = null; _ignoreServiceUntilDamage = false;
        _serviceState = null; _lastFight = null; _lastBoss = null;
        _fightEndedAt = null; _finishedFightId = null;
        _lastServiceFight = null; _lastServiceDamage = 0;
        _activeTimeline = null; _timelineProbeFight = null;
        _combatRows.Clear(); _hoverRowFights.Clear(); _combatRowsFight = null; _rowCpColumn = 0;
        _dummyCap.Reset();
        // The hover card and summary are hidden before the redraw so it does not show them with
        // the state just cleared.
        HidePlayerHover(); HideSummary(); DrawNow();
    }

    private async void DpsClear_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await ClearDpsAsync();
    }

    /// <summary>Clears the displayed DPS data; damage-derived values stay frozen until new damage proves
    /// combat is live again.</summary>
    internal async Task ClearDpsAsync()
    {
        // The service is read once, so every later step, including the null check after the clear,
        // works on the same instance.
        var service = _service;
        // In segment scope the service resets that scope itself, and the local baselines, flags
        // and saved settings are not touched.
        if (SegmentScope)
        {
            service?.ResetScope(_settings.Meter.Scope);
            ResetFightView();
            await PollService();
            return;
        }
        if (OwnMeterTabs) await service!.Reset();
        // Only the player's name and class survive the clear.
        var cleanCombat = new PacketDecoder.CombatView { Name = _combat.Name, Job = _combat.Job };
        _sessionDps.Reset();
        // Baselines are taken from `_serviceState` before it is set to null below; swapping this
        // order would record null and zero.
        _clearBaselineFight = _serviceState?.FightId;
        _clearBaselineDamage = _serviceState?.TotalDamage ?? 0;
        _clearBaselineTarget = _combat.TargetNpc;
        _clearBaselineOwnDamage = _combat.OwnDamage;
        _ignorePacketCombatUntilDamage = true;
        _ignoreServiceUntilDamage = true;
        _dpsClearEpoch++;
        _pinnedTarget = null; _wasActive = false; _serviceDamageAt = null;
        _damageClockFight = null; _serviceState = null; _lastFight = null; _lastBoss = null; _summaryFight = null;
        _segmentRunState = null; _segmentRunBosses = ""; _manualRunStart = DateTime.MinValue;
        // A clear also leaves run and history segments and goes back to per-fight mode with no
        // history fight selected, which the save below persists.
        _segmentHistoryState = null; _settings.Meter.SegmentMode = "fight";
        _settings.Meter.SelectedHistoryFight = "";
        // Clear means a fresh combat reference, not permission to keep the last visible boss.
        _activeTimeline = null; _bossTimeline = Array.Empty<BossTimelineSkill>();
        _observedBossCasts = Array.Empty<DpsBossCast>(); _spokenTimelineCues.Clear();
        _timelineProbeFight = null; _dummyCap.Reset();
        _ordinaryConsumedBoss = null;
        _scoreRequestedFight = null; _previewScore = false;
        _postFightDetails.Clear();
        _postStatsRequested.Clear();
        _combatRows.Clear(); _hoverRowFights.Clear(); _rowFightScores.Clear(); HidePlayerHover();
        _combatRowsFight = null;
        // Only name and class carry over, the same reduction that `ClearCombatMeasurements`
        // applies.
        _combat = cleanCombat;
        _lastServiceFight = null;
        _lastServiceDamage = 0; _fightEndedAt = null;
        // Let equal counts from the next fight toast again.
        _shownKillId = null; _shownQuietId = null;
        _config.Save();
        HideSummary(); DrawNow();
        // Without a service the local view is still cleared, but the failure toast is shown and no
        // poll follows.
        if (service == null)
        {
            AlertToast.Show(Lang.L("dpsClearFailed"), "aether");
            return;
        }
        await PollService();
    }

    private void ClearCombatMeasurements()
    {
        _combat = new PacketDecoder.CombatView { Name = _combat.Name, Job = _combat.Job };
    }

    private void Close_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    private void Settings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A separate, bigger window rather than squeezing every control into the meter's own width.
        OverlaySettingsWindow.Open(_config, ClassIcons, this);
    }

    /// <summary>Rebuilds the visibility toggles from the current settings.</summary>
    private void SyncElements()
    {
        // `_settingUp` is true only while the toggle list is replaced, so anything that reads it
        // during the assignment sees a programmatic update rather than a user change.
        _settingUp = true;
        ElementToggles.ItemsSource = Elements.Select(e => new ElementToggle(e.Id, e.Label, _settings.Showing(e.Id))).ToArray();
        _settingUp = false;
    }

    /// <summary>Copies the saved values into the panel and shows it.</summary>
    internal void PreviewSettings()
    {
        SettingsPanel.Visibility = Visibility.Visible;
        _settingUp = true;
        PanelOpacity.Value = _settings.Opacity;
        PanelScale.Value = _settings.Scale;
        PanelPlayers.Value = _settings.DpsRows;
        PanelIdle.Value = _settings.HideAfterIdleSeconds;
        // Only the slider's display is capped; a saved value of 250 000 shows as 100 000 and stays
        // unchanged in settings.
        PanelThreshold.Value = Math.Min(_settings.DropPopupMinValue, 100_000);
        ShowFarm.IsChecked = _settings.Showing("farm");
        ShowDps.IsChecked = _settings.Showing("dps");
        ShowOthers.IsChecked = _settings.ShowOtherPlayers;
        ShowDrops.IsChecked = _settings.Showing("drops");
        ShowMsq.IsChecked = _settings.Msq.Enabled;
        ShowCubes.IsChecked = CubesEnabled?.Invoke() ?? false;
        FarmSummaryToggle.IsChecked = _settings.FarmSummary;
        CubeSound.IsChecked = _config.CubeSound;
        SyncElements();
        MsqLabels();
        // `SettingLabels` runs after the guard is cleared, unlike the value assignments above.
        _settingUp = false;
        SettingLabels();
    }

    /// <summary>Element toggle captions that the settings panel would cut off at the current width.</summary>
    internal string[] SettingsElementLabelsThatDoNotFit()
    {
        // Measures each toggle's caption with FormattedText in the check box's own font and
        // compares it with its content presenter's width. Items whose container, check box or
        // presenter is not yet generated are skipped, and a 0.5 DIP tolerance absorbs rounding:
        // e.g. text 121.0 wide against a 120.4 presenter is listed, because 121.0 > 120.9.
        ElementToggles.UpdateLayout();
        var misfits = new List<string>();
        foreach (var item in ElementToggles.Items)
        {
            var container = ElementToggles.ItemContainerGenerator.ContainerFromItem(item);
            if (container == null) continue;
            var check = FindVisualChild<CheckBox>(container);
            if (check == null) continue;
            check.ApplyTemplate();
            check.UpdateLayout();
            var presenter = FindVisualChild<ContentPresenter>(check);
            if (presenter == null) continue;
            var text = (check.Content)?.ToString() ?? "";
            var typeface = new Typeface(check.FontFamily, check.FontStyle, check.FontWeight, check.FontStretch);
            var measured = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, check.FlowDirection,
                typeface, check.FontSize, check.Foreground, VisualTreeHelper.GetDpi(check).PixelsPerDip);
            if (measured.WidthIncludingTrailingWhitespace > presenter.ActualWidth + 0.5) misfits.Add(text);
        }
        return misfits.ToArray();
    }

    /// <summary>
    /// Depth-first search that tests each child before its descendants and returns the first match
    /// in child order, or null when none exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) return typed;
            var deeper = FindVisualChild<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    internal void PreviewScale(int scale)
    {
        PanelScale.Value = scale;
        // Goes through `CommitSliders`, the same commit path as moving the scale slider.
        CommitSliders();
    }

    /// <summary>Opens PET LOG with recent fights.</summary>
    internal void PreviewPets()
    {
        _settings.ShowPetsInOverlay = true;
        Pets?.PreviewRecent();
        DrawNow();
    }

    /// <summary>Opens the ACHIEVEMENTS log in the overlay.</summary>
    internal void PreviewAchievements()
    {
        _settings.ShowAchievementsInOverlay = true;
        DrawAchievements();
        UpdateLayout();
    }

    /// <summary>Shows the upper-right toast with sample achievement entries.</summary>
    internal void PreviewAchievementToasts()
    {
        var samples = AchievementNotifications.PreviewNotices();
        // Only "en" gets the English detail line; every other language gets the Russian one.
        ShowAchievementNotifications(samples, Lang.Language == "en" ? "Daeva Pass · +30 EXP" : "Пропуск даэва · +30 опыта");
    }

    /// <summary>Shows the log-feed body with sample entries in the toast host, then runs the feed hover
    /// geometry check.</summary>
    internal void PreviewAchievementFeedHover()
    {
        var detail = Lang.Language == "en" ? "Daeva Pass · +30 EXP" : "Пропуск даэва · +30 опыта";
        var feed = AchievementNotifications.BuildFeed(AchievementNotifications.PreviewNotices(), detail, true, null);
        AchievementToastHost.Child = feed;
        AchievementToastHost.Visibility = Visibility.Visible;
        UpdateLayout();
        AchievementNotifications.VerifyFeedHoverLayout(feed);
    }

    /// <summary>Moves the window to the requested edge of its work area ('left', 'right', 'top', 'bottom'),
    /// then applies the usual position clamp.</summary>
    internal void PreviewToastEdge(string edge)
    {
        // An unknown edge leaves both coordinates as they are; "right" and "bottom" subtract the
        // window's actual size so its far edge meets the work area's edge.
        var area = WindowDrag.WorkAreaOf(this);
        Left = edge switch { "left" => area.Left, "right" => area.Right - ActualWidth, _ => Left };
        Top = edge switch { "top" => area.Top, "bottom" => area.Bottom - ActualHeight, _ => Top };
        ClampApprovedPosition();
        UpdateLayout();
    }

    /// <summary>Sets the card width, clamped to the slider's range.</summary>
    internal void PreviewWidth(int width)
    {
        // Values outside the range are pulled in, e.g. 1000 becomes 800 and 100 becomes 280, and
        // the saved value matches the card.
        _settings.Meter.Width = Math.Clamp(width, 280, 800);
        Card.Width = _settings.Meter.Width;
    }

    /// <summary>Sizes and visibility of the overlay's main parts, for layout checks.</summary>
    internal string LayoutDiagnostics()
    {
        return $"Overlay layout: window={ActualWidth:0.0}x{ActualHeight:0.0} DIP at {Left:0.0},{Top:0.0}; toast={AchievementToastHost.Visibility}/{AchievementToastHost.ActualHeight:0.0} DIP; card={Card.ActualWidth:0.0}x{Card.ActualHeight:0.0} DIP; rows={RowsPanel.Children.Count}; portrait={TargetPortrait.Visibility}/{TargetPortrait.ActualWidth:0.0}x{TargetPortrait.ActualHeight:0.0}; actions={Controls.Visibility}/{Controls.ActualWidth:0.0}x{Controls.ActualHeight:0.0}; idleFooter={ResourceFooter.Visibility}/{ResourceFooter.ActualHeight:0.0} DIP";
    }

    internal void PreviewBossTimeline()
    {
        _settings.Meter.BossTimelineEnabled = true;
        _timelineBossId = 2701528;
        _bossTimeline = new[] { new BossTimelineSkill(Lang.L("sampleHeavyStrike"), 48, 32, 7001), new BossTimelineSkill(Lang.L("sampleWarCry"), 64, null, 7002) };
        _observedBossCasts = new[] { new DpsBossCast(12000, 7001, Lang.L("sampleHeavyStrike"), null) };
        // A hand-built state with one sample target and no players, drawn only by the timeline
        // routine.
        _serviceState = new DpsState("demo", true, null, 43,
            new DpsTarget(Lang.L("sampleBossBakarma"), 2701528, true, 42, null, false, false, null),
            1000, Array.Empty<DpsPlayer>(), null, false, null, null);
        DrawBossTimeline(_serviceState);
    }

    internal void PreviewFightScore() => _previewScore = true;

    internal void PreviewHover() => PreviewPointer(true);

    internal void PreviewStartupVisibility()
    {
        // Opens the startup visibility window from now, and `ApplyOpacity` then applies it at
        // once.
        _startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        ApplyOpacity();
    }

    internal void PreviewTooltip()
    {
        DrawNow();
        var player = _serviceState?.Players.FirstOrDefault(p => p.IsSelf);
        // The hover is shown only when the state has a self player and at least one row border
        // exists; otherwise nothing happens.
        if (player != null && RowsPanel.Children.OfType<Border>().FirstOrDefault() is { } row)
            ShowPlayerHover(player.Id, row, _serviceState);
    }

    /// <summary>Builds the floating player card as a standalone Window without showing it, for pixel
    /// comparison. Returns the open hover card when there is one.</summary>
    internal Window PreviewTooltipCard()
    {
        // An open hover card is returned as it is, without building a new one.
        if (_hoverCard != null) return _hoverCard;
        // Prefers the self player, then the first player, then a built-in sample player, so a card
        // can be built even with no service state.
        var player = _serviceState?.Players.FirstOrDefault(p => p.IsSelf)
            ?? _serviceState?.Players.FirstOrDefault()
            ?? new DpsPlayer(16450, "Elyra", 13, "Ranger", true, false, 34567, 3307, .2634,
                140, .31, 5120, null, 46400, 0, 0, 0, .20, null);
        var shell = new Border
        {
            Background = OverlayBrush("#F2141826"),
            BorderBrush = OverlayBrush("#557FA8FF"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(OverlayContentInset), Padding = new Thickness(OverlayContentInset),
            Child = RowTipContent(player, true)
        };
        // The window is created but not shown; the caller decides whether to show, measure or
        // close it.
        return new Window
        {
            Width = 280, SizeToContent = SizeToContent.Height, MinHeight = 160, MaxHeight = 360,
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, Content = shell
        };
    }

}
