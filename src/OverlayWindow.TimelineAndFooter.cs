/*
 * Part of the overlay window that draws the boss skill timeline, the boss HP side window, the
 * network ping bars and the idle footer with server, currency and event countdown chips, and that
 * holds character and connection values other code assigns. The draw methods read `_settings`,
 * `_config` and the tracked fight state and rebuild their controls on every call. The toggle
 * handlers write a setting, save the config and call `Draw()`, so the next pass reflects the
 * change. `ApplyEventFooterLayout` sizes the event links based on which ones `DrawIdleInfo` has
 * made visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Keeps the side window in step with the setting. It is created lazily while the setting is on
    /// and closed and released when it is off, and nothing happens during a settings preview. With
    /// no fight it is updated with a null target and 0 seconds.
    /// </summary>
    private void UpdateBossHpWindow(DpsState? active)
    {
        if (_isSettingsPreview) return;
        if (!_settings.BossHpWindow)
        {
            if (_bossHpWindow is not null) { _bossHpWindow.Close(); _bossHpWindow = null; }
            return;
        }
        // The first callback switches the setting off, saves, then closes and forgets the window,
        // so the next call does not reopen it. The second callback only saves the config.
        _bossHpWindow ??= new BossHpWindow(_settings, () =>
        {
            _settings.BossHpWindow = false;
            _config.Save();
            _bossHpWindow?.Close();
            _bossHpWindow = null;
        }, _config.Save);
        _bossHpWindow.Update(active?.Target, active?.DurationSec ?? 0);
    }

    private void DrawBossTimeline(DpsState? fight)
    {
        // Rows are rebuilt from scratch on every call. The panel stays collapsed unless the
        // feature is on, the target is a boss with an NpcId and timeline data exists.
        BossTimelineRows.Children.Clear();
        if (!_settings.Meter.BossTimelineEnabled || fight?.Target?.IsBoss != true || fight.Target.NpcId is not { } rawBossId || _bossTimeline.Length == 0)
        {
            BossTimelinePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Narrows the long id to an int: negatives become 0 and values above int.MaxValue are
        // capped.
        int bossId = (int)Math.Clamp(rawBossId, 0, int.MaxValue);
        // A boss missing from the map counts as enabled, so only an explicit false hides its rows.
        bool enabled = !_settings.Meter.BossTimelineOn.TryGetValue(bossId, out bool on) || on;
        BossTimelinePanel.Visibility = Visibility.Visible;
        BossTimelineToggle.IsChecked = _settings.Meter.BossTimelineVoice;
        BossTimelineEnabledToggle.IsChecked = enabled;
        if (!enabled) { BossTimelineRows.Visibility = Visibility.Collapsed; return; }
        BossTimelineRows.Visibility = Visibility.Visible;
        double elapsed = Math.Max(0, fight.DurationSec);
        var rows = _bossTimeline
            .Select(skill =>
            {
                long? code = skill.SkillCode;
                // Uses the latest observed cast offset in seconds for this skill code. It is -1
                // when there were no casts or the skill has no code, and -1 is passed to
                // NextCastAt as null.
                double observed = code is { } observedCode
                    ? _observedBossCasts.Where(c => c.SkillCode == observedCode).Select(c => c.OffsetMs / 1000d).DefaultIfEmpty(-1).Max()
                    : -1;
                // Example: elapsed 100 and next 112 give inXs 12, which is kept by the filter
                // below. A next of 150 gives 50, which is past the 45-second window and dropped.
                double next = FightInsights.NextCastAt(skill.FirstCastSec, skill.IntervalSec, elapsed, observed >= 0 ? observed : null);
                return (skill, next, inXs: next - elapsed);
            })
            .Where(x => x.inXs >= 0 && x.inXs <= 45)
            .OrderBy(x => x.inXs)
            .Take(4);
        foreach (var (skill, next, inXs) in rows)
        {
            // Rounds up, so any inXs above 4 and up to 5 lands in bucket 5, the bucket that
            // triggers the voice cue.
            int bucketSec = (int)Math.Ceiling(inXs);
            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 3) };
            var top = new DockPanel();
            var time = new TextBlock { Text = inXs.ToString("0.0", Lang.Culture) + " " + Lang.L("unitSecondsShort"), FontSize = 10.5, Foreground = OverlayBrush("#FFE7EAF5"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(time, Dock.Right);
            top.Children.Add(time);
            var name = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            string? iconKey = skill.SkillCode is { } code ? AssistData.Of(code)?.Icon : null;
            var icon = EventIcons.Skill(iconKey) ?? ClassIcons?.SkillOf(iconKey);
            if (icon is not null) name.Children.Add(new System.Windows.Controls.Image { Source = icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 5, 0) });
            name.Children.Add(new TextBlock { Text = skill.Name, FontSize = 10.5, Foreground = OverlayBrush("#FFF0E8FF"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            top.Children.Add(name);
            // Scales the bar by the repeat interval when positive, else by the first cast time
            // with a 20-second floor. Example: interval 30 and inXs 12 give ratio 0.4, a 100-pixel
            // fill of 250. The fill never drops below 2 pixels.
            double span = skill.IntervalSec is > 0 ? skill.IntervalSec.Value : Math.Max(skill.FirstCastSec, 20);
            double ratio = Math.Clamp(inXs / span, 0, 1);
            // Uses one color up to 5 seconds, a second up to OverlayContentInset seconds, and a
            // third beyond that.
            string hex = inXs <= 5 ? "#FFFF6176" : inXs <= OverlayContentInset ? "#FFFFC45C" : "#FF47CBB4";
            var track = new Grid { Height = 5, Margin = new Thickness(0, 3, 0, 0), ClipToBounds = true };
            track.Children.Add(new System.Windows.Controls.Border { Background = OverlayBrush("#332D3448"), CornerRadius = new CornerRadius(3) });
            track.Children.Add(new System.Windows.Controls.Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = Math.Max(2, 250 * ratio), Background = OverlayBrush(hex), CornerRadius = new CornerRadius(3) });
            panel.Children.Add(top);
            panel.Children.Add(track);
            BossTimelineRows.Children.Add(panel);
            // The key combines the fight, the skill and the predicted cast time at one decimal.
            // Speech happens only when adding it to _spokenTimelineCues reports a new entry, so
            // each predicted cast is announced once.
            string cue = $"{fight.FightId}:{skill.Name}:{next:0.0}";
            if (_settings.Meter.BossTimelineVoice && bucketSec == 5 && _spokenTimelineCues.Add(cue))
                FightInsights.SayTimeline(Lang.L("timelineVoice", 5, skill.Name), _config.Assist);
        }
    }
    private void BossTimelineToggle_Click(object sender, RoutedEventArgs e)
    {
        // Stores the voice setting from the checkbox, saves and redraws.
        _settings.Meter.BossTimelineVoice = BossTimelineToggle.IsChecked == true; _config.Save(); Draw();
    }
    private void BossTimelineEnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while _timelineBossId is not positive. Otherwise it stores an explicit
        // on or off for that boss, which overrides the default-on rule in DrawBossTimeline.
        if (_timelineBossId <= 0) return;
        _settings.Meter.BossTimelineOn[_timelineBossId] = BossTimelineEnabledToggle.IsChecked == true;
        _config.Save(); Draw();
    }

    /// <summary>
    /// A player counts as the user's when flagged as self, or when its name equals the combat name
    /// and that name is not blank.
    /// </summary>
    private bool Mine(DpsPlayer p) => p.IsSelf || (!string.IsNullOrWhiteSpace(_combat.Name) && p.Name == _combat.Name);

    internal MsqUiState MsqState => _msq.State;
    internal MsqTracker Msq => _msq;
    private DispatcherTimer? _msqRefreshTimer;
    /// <summary>
    /// Polls with this window's handle and the current language, then redraws synchronously on the
    /// UI thread, but only while the window is visible.
    /// </summary>
    private async Task PollMsq()
    {
        await _msq.PollAsync(new System.Windows.Interop.WindowInteropHelper(this).Handle, Lang.Language);
        if (IsVisible)
            Dispatcher.Invoke(DrawMsq);
    }

    // Account's own game-server instance; 0 = unknown.
    internal int OwnServer { get; set; }
    internal string? OwnCharacterName => DetectedCharacterName;
    /// <summary>
    /// Prefers the catalog name for the target's NpcId. Otherwise it uses the target's own name
    /// unless that is blank or matches the player's name case-insensitively, falling back to the
    /// unknown-target label.
    /// </summary>
    internal string ResolveTargetName(DpsTarget? target, string? selfName = null)
    {
        if (target?.NpcId is { } npcId && _names?.NpcName((int)npcId) is { Length: > 0 } catalogName) return catalogName;
        var self = selfName ?? DetectedCharacterName;
        return !string.IsNullOrWhiteSpace(target?.Name) && !string.Equals(target.Name, self, StringComparison.OrdinalIgnoreCase) ? target.Name : Lang.L("dpsUnknownTarget");
    }
    // Live account Kinah; null = unknown.
    internal uint? Kinah { get; set; }
    // Engraved item points; null = unknown.
    internal uint? Engraved { get; set; }
    // Aether Energy; numeric like Kinah.
    internal uint? AetherEnergy { get; set; }
    // Summary shown in the Aether row's tooltip.
    internal void SetAetherSummary(string? summary)
    {
        _aetherSummary = summary;
        if (IsLoaded) Draw();
    }

    // When the shown currency came from the saved snapshot; null when unknown.
    internal DateTimeOffset? CurrencySavedAt { get; set; }

    // True when row values came from the saved snapshot, not a live packet.
    internal bool AetherFromSavedCharacter { get; set; }
    internal bool GlobalClient { get; set; }
    // No packet capture available (Npcap not installed).
    internal bool NoCapture { get; set; }
    /// <summary>
    /// A missing capture takes precedence over the stream flag when choosing the hint key.
    /// </summary>
    internal static string CharacterHintKey(bool noCapture, bool stream)
        => noCapture ? "osNpcapMissing" : stream ? "osNoCharacter" : "osWaitingGame";
    // Live game connection quality (ping to the game server); unknown when
    // no reading is available.
    internal LatencyReading NetworkLatency { get; set; } = LatencyReading.None(0);
    // Back-link to the main window.
    internal MainWindow? Farm { get; set; }
    internal string? OwnClassKey
    {
        get
        {
            // Job codes map in blocks of four, from 5–8 gladiator through 33–36 chanter. Any other
            // code falls through to the self player's class, or null when none is known.
            string? key = _combat.Job switch
            {
                5u or 6u or 7u or 8u => "gladiator",
                9u or 10u or 11u or 12u => "templar",
                13u or 14u or 15u or 16u => "ranger",
                17u or 18u or 19u or 20u => "assassin",
                21u or 22u or 23u or 24u => "elementalist",
                25u or 26u or 27u or 28u => "sorcerer",
                29u or 30u or 31u or 32u => "cleric",
                33u or 34u or 35u or 36u => "chanter",
                _ => null
            };
            if (key is not null) return key;
            var self = _serviceState?.Players.FirstOrDefault(p => p.IsSelf);
            return self is null ? null : DpsTab.NormalizeClass(self.ClassId, self.ClassName);
        }
    }
    private void DrawNetworkBars()
    {
        // Lights no bars when the ping is unknown, 3 below 80 ms, 2 from 80 to 150 ms and 1 above
        // that. Example: 120 ms lights 2 bars.
        double? ms = NetworkLatency.Milliseconds; int lit = ms switch { null => 0, < 80 => 3, <= 150 => 2, _ => 1 };
        var accent = Themes.Brush("Accent"); var line = Themes.Brush("Line");
        NetBar1.Background = lit >= 1 ? accent : line; NetBar2.Background = lit >= 2 ? accent : line; NetBar3.Background = lit >= 3 ? accent : line;
        NetworkPingText.Text = ms is { } v ? v.ToString("0", Lang.Culture) + " ms" : "—";
        NetworkPingText.Foreground = accent;
        NetworkPingText.FontSize = _settings.IdleInfoFontSize;
        NetworkPingText.FontFamily = TargetText.FontFamily;
        NetworkPingText.FontWeight = IdleCpText.FontWeight;
        // The tooltip calls the value measured only when it came from a matched game timestamp,
        // and an estimate otherwise.
        NetBars.ToolTip = ms is { } t
            ? Lang.L(NetworkLatency.Source == LatencySource.MatchedGameTimestamp ? "netTipMeasured" : "netTipEstimate", t.ToString("0", Lang.Culture))
            : Lang.L("netTipNone");
    }
    private void DrawIdleInfo(bool idle)
    {
        // The server line shows only when idle, when the server name is known and when the setting
        // allows it.
        FarmReportPanel.Visibility = Visibility.Collapsed;
        string? serverName = OwnServer > 0 ? ServerNames.Name(OwnServer) : null;
        ServerLine.Text = serverName is null ? "" : ServerNames.Region(OwnServer) + " · " + serverName;
        ServerLine.Visibility = idle && serverName is not null && _settings.ShowServerLine
            ? Visibility.Visible : Visibility.Collapsed;
        InfoBar.Width = double.NaN;
        bool ticketsRow = idle;
        FieldBossLink.Visibility = _settings.Showing("element-fieldboss") ? Visibility.Visible : Visibility.Collapsed;
        RiftLink.Visibility      = _settings.Showing("element-rift")      ? Visibility.Visible : Visibility.Collapsed;
        ShugoLink.Visibility     = _settings.Showing("element-shugo")     ? Visibility.Visible : Visibility.Collapsed;
        DrawRunChips(ticketsRow);
        BrandVersion.Text = " v" + typeof(OverlayWindow).Assembly.GetName().Version?.ToString(3) + " (Global)";
        // Hidden rather than Collapsed, so the currency row keeps its space while the meter is
        // active.
        CurrencyRow.Visibility = _serviceState is { Active: true } ? Visibility.Hidden : Visibility.Visible;

        EnergyText.Text = OverlayPresentation.Aether(ResourceValues, AetherEnergy);
        EnergyText.Visibility = _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        AetherIcon.Visibility = _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        // Tooltip names the source: "last saved HH:MM" vs a live packet.
        string energyTip = !AetherFromSavedCharacter
            ? (AetherEnergy is not null ? _aetherSummary ?? Lang.L("ovAetherNoEstimate") : Lang.L("ovAetherUnavailable"))
            : CurrencySavedAt is { } saved
                ? Lang.L("ovAetherLastSaved", saved.LocalDateTime.ToString("HH:mm", Lang.Culture))
                : Lang.L("ovAetherLastSavedNoTime");
        EnergyText.ToolTip = CurrencyRow.ToolTip = energyTip;
        EnergyText.Opacity = 1;
        FieldBossIcon.Source ??= EventIcons.For("fieldboss");
        RiftIcon.Source ??= EventIcons.For("rift");
        ShugoIcon.Source ??= EventIcons.For("shugo");
        var now = GameSchedule.UtcNow;
        // The key argument is not used. The chip shows a dash for an unknown time and otherwise
        // the remaining time via Span.
        string Chip(string key, DateTimeOffset? at) => at is null ? "—" : Span(at.Value - now);
        FieldBossText.Text = Lang.L("overlayBossesShort");
        string gcode = OwnServer > 0 // game server instance → region; fallback = user's configured region
            ? ServerNames.RegionCode(OwnServer) ?? _config.OnlineRegion
            : _config.OnlineRegion;
        var nextShugo = GameSchedule.Next("shugo", gcode, now);
        var nextRift = GameSchedule.NextRift(gcode, now);
        DateTimeOffset? rift = nextRift?.At;
        RiftText.Text = Chip("evTabRift", rift);
        ShugoText.Text = Chip("evTabShugo", nextShugo);
        RiftLink.ToolTip = rift is null ? Lang.L("ovScheduleUnknown") : RiftText.Text;
        ShugoLink.ToolTip = nextShugo is null ? Lang.L("ovScheduleUnknown") : ShugoText.Text;
        FieldBossLink.ToolTip = Lang.L("ticketsBossTip");
    }

    private void ApplyEventFooterLayout(bool idle)
    {
        // Footer and info bar show only when idle.
        ResourceFooter.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        InfoBar.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        // Each visible link gets an equal share of the width.
        int visibleLinks = Math.Max(1, EventLinks.Children.OfType<FrameworkElement>().Count(link => link.Visibility == Visibility.Visible));
        double linkWidth = (_settings.Meter.Width - OverlayContentInset * 2) / visibleLinks;
        // Example: width 420 and inset 20 give 380 / 3 = 126.7 per link, which is below 128 and so
        // compact.
        bool compact = linkWidth < 128;
        foreach (var (link, icon) in new[] { (FieldBossLink, FieldBossIcon), (RiftLink, RiftIcon), (ShugoLink, ShugoIcon) })
        {
            icon.Width = icon.Height = compact ? 24 : 36;
            // Collects TextBlocks that are the link's direct child or sit in a panel under it.
            foreach (var text in System.Linq.Enumerable.OfType<object>(LogicalTreeHelper.GetChildren(link.Child))
                .SelectMany(child => child
                    switch { System.Windows.Controls.Panel panel => panel.Children.OfType<TextBlock>(),
                             TextBlock single => [single], _ => Array.Empty<TextBlock>() }))
            {
                // Timer texts are secondary. Sizes are 13/11 in compact mode and 16/13 otherwise,
                // primary/secondary.
                bool primary = text.Name is not ("RiftText" or "ShugoText" or "FieldBossTimerText");
                text.FontSize = compact ? primary ? 13 : 11 : primary ? 16 : 13;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                if (primary)
                    text.TextWrapping = compact && (text != FieldBossText || linkWidth < 95) ? TextWrapping.NoWrap : TextWrapping.Wrap;
            }
        }
    }

    /// <summary>
    /// Non-positive spans show 00:00. An hour or more uses total hours, so 1 h 5 m 3 s gives
    /// "1:05:03". Shorter spans use minutes and seconds, so 90 s gives "01:30".
    /// </summary>
    private static string Span(TimeSpan t) => t <= TimeSpan.Zero ? "00:00"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    /// <summary>
    /// Marks the click handled so it does not bubble to the window, then opens the field boss
    /// window for the account's server.
    /// </summary>
    private void FieldBosses_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; FieldBossWindow.Open(this, _config, OwnServer); }
    private void RiftLink_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; EventGroupRequested?.Invoke("rift"); }
    private void ShugoLink_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; EventGroupRequested?.Invoke("shugo"); }

    // Render current state now.
    internal void Flush() { DrawNow(); }
    // Applies a full-layout preview size, then steps the window through a
    // taller and a minimum height before returning to the normal one.
    internal void PreviewFullSize(double width, double height)
    {
        // Clamps to the minimum size, lays out, draws and saves the placement before stepping.
        BeginFullResize();
        Width = Math.Max(MinWidth, width);
        Height = Math.Max(MinHeight, height);
        ApplyFullCardSize(Width, Height);
        UpdateLayout();
        DrawNow();
        SaveFullPlacement();
        // Captures the settled height first, so the last step returns to it. The taller step is at
        // least 60 above the minimum height.
        double normal = Height;
        double taller = Math.Max(normal, MinHeight + 60);
        ResizePreviewWindow(taller, false);
        ResizePreviewWindow(MinHeight, false);
        ResizePreviewWindow(taller, true);
        ResizePreviewWindow(MinHeight, true);
        ResizePreviewWindow(normal, false);
    }

}
