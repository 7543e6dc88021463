/*
 * Drives the overlay's secondary displays from shared settings and live combat data: a separate
 * boss HP window, a countdown timeline of upcoming boss skills with an optional spoken cue,
 * network latency bars, and the idle card's server, currency and event-countdown footer. Toggle
 * handlers write the change into `_settings`, persist it with `_config.Save()` and then call
 * `Draw()`, so the redraw always sees the saved value. The footer methods work in two steps:
 * `DrawIdleInfo` sets which event links are visible and fills their text, and
 * `ApplyEventFooterLayout` then sizes icons and fonts from how many links are visible. Reads of
 * `FieldBosses.Timers` are taken under a lock on that collection.
 */
using System.Windows; using System.Windows.Controls; using AionDropTracker.Services; using AionDropTracker.Services.Packets;
namespace AionDropTracker;
public partial class OverlayWindow : Window
{
    /// <summary>
    /// Does nothing during a settings preview. When the setting is off, it closes and forgets any
    /// open window. Otherwise it keeps a single instance and feeds it the fight target and
    /// duration, using 0 seconds when there is no fight.
    /// </summary>
    void UpdateBossHpWindow(DpsState? active)
    {
        if (_isSettingsPreview) return;
        if (!_settings.BossHpWindow)
        {
            if (_bossHpWindow is not null)
            {
                _bossHpWindow.Close();
                _bossHpWindow = null;
            }
            return;
        }
        // The close callback turns the setting off before closing the window. Without that, the
        // next update would recreate the window straight away through `??=`.
        _bossHpWindow ??= new BossHpWindow(_settings, () =>
        {
            _settings.BossHpWindow = false;
            _config.Save();
            _bossHpWindow?.Close();
            _bossHpWindow = null;
        }, _config.Save);
        _bossHpWindow.Update(active?.Target, active?.DurationSec ?? 0);
    }
    /// <summary>
    /// Rebuilds the rows from scratch on every call, so rows never pile up between redraws.
    /// </summary>
    void DrawBossTimeline(DpsState? fight)
    {
        BossTimelineRows.Children.Clear();
        // The panel is shown only for a boss target with an NPC id, with the feature on and a
        // non-empty timeline loaded.
        if (!_settings.Meter.BossTimelineEnabled || fight is null || fight.Target?.IsBoss != true ||
            fight.Target.NpcId is not { } bossId || _bossTimeline.Length == 0)
        {
            BossTimelinePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // A boss with no entry in `BossTimelineOn` counts as enabled. The id is clamped into int
        // range to use it as the key, so 3,000,000,000 becomes int.MaxValue and a negative id
        // becomes 0.
        bool enabled = !_settings.Meter.BossTimelineOn.TryGetValue((int)Math.Clamp(bossId, 0L, int.MaxValue), out var on) || on;
        BossTimelinePanel.Visibility = Visibility.Visible;
        BossTimelineToggle.IsChecked = _settings.Meter.BossTimelineVoice;
        BossTimelineEnabledToggle.IsChecked = enabled;
        if (!enabled)
        {
            BossTimelineRows.Visibility = Visibility.Collapsed;
            return;
        }
        BossTimelineRows.Visibility = Visibility.Visible;
        double elapsed = Math.Max(0, fight.DurationSec);
        // For each skill, the next cast time is projected and the skill kept only if it falls due
        // within the next 0–45 s. The soonest four are shown.
        var upcoming = _bossTimeline
            .Select(skill =>
            {
                // Takes the latest observed cast of this skill code, in seconds; casts at 12000 ms
                // and 42000 ms give 42.0. If the skill has no code or no cast was seen, the -1
                // sentinel becomes null for `NextCastAt`.
                double lastSeen = skill.SkillCode is { } code
                    ? _observedBossCasts.Where(c => c.SkillCode == code)
                        .Select(c => c.OffsetMs / 1000d).DefaultIfEmpty(-1).Max()
                    : -1;
                double at = FightInsights.NextCastAt(skill.FirstCastSec, skill.IntervalSec, elapsed,
                    lastSeen >= 0 ? lastSeen : (double?)null);
                return (Skill: skill, At: at, Due: at - elapsed);
            })
            .Where(x => x.Due >= 0 && x.Due <= 45)
            .OrderBy(x => x.Due)
            .Take(4);
        foreach (var cue in upcoming)
        {
            // Rounds the time left up to whole seconds, for the voice check only. Both 4.2 s and
            // 5.0 s give 5, while 5.01 s gives 6.
            int seconds = (int)Math.Ceiling(cue.Due);
            var row = new StackPanel { Margin = new Thickness(0, 2, 0, 3) };
            var header = new DockPanel();
            var countdown = new TextBlock
            {
                Text = cue.Due.ToString("0.0", Lang.Culture) + " " + Lang.L("unitSecondsShort"),
                FontSize = 10.5,
                Foreground = OverlayBrush("#FFE7EAF5"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            DockPanel.SetDock(countdown, Dock.Right);
            header.Children.Add(countdown);
            var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            string? iconKey = cue.Skill.SkillCode is { } skillCode ? AssistData.Of(skillCode)?.Icon : null;
            var icon = EventIcons.Skill(iconKey) ?? ClassIcons?.SkillOf(iconKey);
            if (icon is not null)
                title.Children.Add(new Image { Source = icon, Width = 18, Height = 18, Margin = new Thickness(0, 0, 5, 0) });
            title.Children.Add(new TextBlock
            {
                Text = cue.Skill.Name,
                FontSize = 10.5,
                Foreground = OverlayBrush("#FFF0E8FF"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            header.Children.Add(title);
            // The bar's full length is the skill's positive interval, or else the larger of its
            // first-cast time and 20 s. With a 30 s interval and 12 s left, fill is 0.4 and the
            // bar is 100 of 250 px wide, never less than 2 px.
            double span = cue.Skill.IntervalSec is > 0
                ? cue.Skill.IntervalSec.Value
                : Math.Max(cue.Skill.FirstCastSec, 20);
            double fill = Math.Clamp(cue.Due / span, 0, 1);
            // The bar takes one of three colours, for 5 s or less, 12 s or less, and anything
            // longer.
            string color = cue.Due <= 5 ? "#FFFF6176" : cue.Due <= 12 ? "#FFFFC45C" : "#FF47CBB4";
            var bar = new Grid { Height = 5, Margin = new Thickness(0, 3, 0, 0), ClipToBounds = true };
            bar.Children.Add(new Border { Background = OverlayBrush("#332D3448"), CornerRadius = new CornerRadius(3) });
            bar.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(2, 250 * fill),
                Background = OverlayBrush(color),
                CornerRadius = new CornerRadius(3)
            });
            row.Children.Add(header);
            row.Children.Add(bar);
            BossTimelineRows.Children.Add(row);
            // The key joins the fight, the skill name and the projected cast time to one decimal
            // place. The cue is spoken only when `Add` reports a new key, so each projected cast
            // is announced at most once even though many redraws land on second 5.
            string cueKey = $"{fight.FightId}:{cue.Skill.Name}:{cue.At:0.0}";
            if (_settings.Meter.BossTimelineVoice && seconds == 5 && _spokenTimelineCues.Add(cueKey))
                FightInsights.SayTimeline(Lang.L("timelineVoice", 5, cue.Skill.Name), _config.Assist);
        }
    }
    /// <summary>
    /// Saves the voice setting and then redraws, so the checkbox and the saved value stay the same.
    /// </summary>
    void BossTimelineToggle_Click(object sender, RoutedEventArgs e)
    {
        _settings.Meter.BossTimelineVoice = BossTimelineToggle.IsChecked == true;
        _config.Save();
        Draw();
    }
    void BossTimelineEnabledToggle_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click when no timeline boss id is set. Otherwise it stores an explicit on or
        // off for that boss, which replaces the default of enabled.
        if (_timelineBossId <= 0) return;
        _settings.Meter.BossTimelineOn[_timelineBossId] = BossTimelineEnabledToggle.IsChecked == true;
        _config.Save();
        Draw();
    }
    public MsqUiState MsqState => _msq.State;
    internal MsqTracker Msq => _msq;
    /// <summary>
    /// Polls using this window's native handle and the UI language. The redraw is marshalled
    /// through the Dispatcher and skipped while the overlay is hidden.
    /// </summary>
    async Task PollMsq()
    {
        await _msq.PollAsync(new System.Windows.Interop.WindowInteropHelper(this).Handle, Lang.Language);
        if (IsVisible) Dispatcher.Invoke(DrawMsq);
    }
    internal int OwnServer { get; set; }
    internal string? OwnCharacterName => DetectedCharacterName;
    /// <summary>
    /// Picks a name in this order: the name table's non-empty name for the NPC id, then the
    /// target's own name unless it matches the player's name case-insensitively, then a localized
    /// unknown label. A target named like the player therefore never shows that name.
    /// </summary>
    internal string ResolveTargetName(DpsTarget? target, string? selfName = null)
    {
        if (target?.NpcId is { } npcId && _names?.NpcName((int)npcId) is { Length: > 0 } npcName) return npcName;
        var self = selfName ?? DetectedCharacterName;
        if (!string.IsNullOrWhiteSpace(target?.Name) &&
            !string.Equals(target.Name, self, StringComparison.OrdinalIgnoreCase)) return target.Name!;
        return Lang.L("dpsUnknownTarget");
    }
    internal uint? Kinah { get; set; }
    internal uint? Engraved { get; set; }
    internal uint? AetherEnergy { get; set; }
    internal bool GlobalClient { get; set; }
    /// <summary>
    /// Keeps the summary for the aether tooltip. The redraw waits until the window is loaded.
    /// </summary>
    internal void SetAetherSummary(string? summary)
    {
        _aetherSummary = summary;
        if (IsLoaded) Draw();
    }
    internal DateTimeOffset? CurrencySavedAt { get; set; }
    internal bool AetherFromSavedCharacter { get; set; }
    internal LatencyReading NetworkLatency { get; set; }
    internal MainWindow? Farm { get; set; }
    /// <summary>
    /// Job codes 5–36 map in consecutive groups of four to a class key, so job 14 gives "templar".
    /// Any other code falls back to the self entry in the service's player list, normalized by
    /// `DpsTab`, and returns null if there is none.
    /// </summary>
    internal string? OwnClassKey
    {
        get
        {
            string? key = _combat.Job switch
            {
                5 or 6 or 7 or 8 => "gladiator",
                9 or 10 or 11 or 12 => "templar",
                13 or 14 or 15 or 16 => "ranger",
                17 or 18 or 19 or 20 => "assassin",
                21 or 22 or 23 or 24 => "elementalist",
                25 or 26 or 27 or 28 => "sorcerer",
                29 or 30 or 31 or 32 => "cleric",
                33 or 34 or 35 or 36 => "chanter",
                _ => null
            };
            if (key is not null) return key;
            var player = _serviceState?.Players.FirstOrDefault(p => p.IsSelf);
            return player is null ? null : DpsTab.NormalizeClass(player.ClassId, player.ClassName);
        }
    }
    void DrawNetworkBars()
    {
        var latency = NetworkLatency;
        // Maps latency to lit bars: under 80 ms lights 3, 80–150 ms lights 2, above 150 ms lights
        // 1, and no reading lights none. For example, 120 ms lights two bars.
        int quality = latency.Milliseconds is { } ms
            ? ms < 80 ? 3 : ms <= 150 ? 2 : 1
            : 0;
        var accent = Themes.Brush("Accent");
        var muted = Themes.Brush("Line");
        NetBar1.Background = quality >= 1 ? accent : muted;
        NetBar2.Background = quality >= 2 ? accent : muted;
        NetBar3.Background = quality >= 3 ? accent : muted;
        NetworkPingText.Text = latency.Milliseconds is { } value
            ? value.ToString("0", Lang.Culture) + " ms"
            : "—";
        NetworkPingText.Foreground = accent;
        NetworkPingText.FontSize = _settings.IdleInfoFontSize;
        NetworkPingText.FontFamily = TargetText.FontFamily;
        NetworkPingText.FontWeight = IdleCpText.FontWeight;
        // The tooltip separates a reading matched to a game timestamp from an estimate.
        NetBars.ToolTip = latency.Milliseconds is { } tip
            ? latency.Source == LatencySource.MatchedGameTimestamp
                ? Lang.L("netTipMeasured", tip.ToString("0", Lang.Culture))
                : Lang.L("netTipEstimate", tip.ToString("0", Lang.Culture))
            : Lang.L("netTipNone");
    }
    void DrawIdleInfo(bool idle)
    {
        FarmReportPanel.Visibility = Visibility.Collapsed;
        // In-game server line on the idle card.
        string? server = OwnServer > 0 ? ServerNames.Name(OwnServer) : null;
        ServerLine.Text = server is null ? "" : ServerNames.Region(OwnServer) + " · " + server;
        ServerLine.Visibility = idle && server is not null && _settings.ShowServerLine
            ? Visibility.Visible : Visibility.Collapsed;
        // Shows three version components. A missing assembly version gives " v (Global)" because
        // the null-conditional yields null inside the concatenation.
        BrandVersion.Text = " v" + typeof(OverlayWindow).Assembly.GetName().Version
            ?.ToString(3) + " (Global)";
        InfoBar.Width = double.NaN;
        var infoIdle = idle;
        // Footer event links, hidden when disabled.
        FieldBossLink.Visibility = _settings.Showing("element-fieldboss")
            ? Visibility.Visible : Visibility.Collapsed;
        RiftLink.Visibility      = _settings.Showing("element-rift")
            ? Visibility.Visible : Visibility.Collapsed;
        ShugoLink.Visibility     = _settings.Showing("element-shugo")
            ? Visibility.Visible : Visibility.Collapsed;
        DrawRunChips(infoIdle);
        // `Hidden` rather than `Collapsed` keeps the row's space while the service is active, so
        // the layout does not jump.
        CurrencyRow.Visibility = (_serviceState?.Active == true) ? Visibility.Hidden : Visibility.Visible;
        EnergyText.Text = OverlayPresentation.Aether(ResourceValues, AetherEnergy);
        EnergyText.Visibility = _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        AetherIcon.Visibility = _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip is chosen in this order: saved-character data with its save time, saved data
        // without a time, no aether value, then the estimate summary or a no-estimate label.
        var aetherToolTip = AetherFromSavedCharacter && CurrencySavedAt is { } aetherSavedAt
            ? Lang.L("ovAetherLastSaved", aetherSavedAt.LocalDateTime.ToString("HH:mm", Lang.Culture))
            : AetherFromSavedCharacter
                ? Lang.L("ovAetherLastSavedNoTime")
                : (AetherEnergy is null
                    ? Lang.L("ovAetherUnavailable")
                    : _aetherSummary ?? Lang.L("ovAetherNoEstimate"));
        EnergyText.ToolTip = CurrencyRow.ToolTip = aetherToolTip;
        EnergyText.Opacity = 1;
        // Event-state icons.
        FieldBossIcon.Source ??= EventIcons.For("fieldboss");
        RiftIcon.Source ??= EventIcons.For("rift");
        ShugoIcon.Source ??= EventIcons.For("shugo");
        var now = GameSchedule.UtcNow;
        // Formats each countdown against the single `now` taken above, so all chips agree. The key
        // argument is not used.
        string Chip(string key, DateTimeOffset? at) =>
            at is { } t ? Span(t - now) : "—";
        // The nearest field-boss window (up to 2 h back, so a boss still up
        // after the window reads as imminent).
        (FieldBosses.Boss Boss, FieldBosses.Timer Timer)? nextBoss = null;
        // Picks the timer nearest to now in either direction and skips any more than 2 h past.
        // With one timer 30 min ago and one in 50 min, the 30-minute-old timer wins.
        lock (FieldBosses.Timers)
        {
            foreach (var b in FieldBosses.All)
            {
                if (!FieldBosses.Timers.TryGetValue(b.Id, out var t) ||
                    t.At <= now.AddHours(-2)) continue;
                if (nextBoss is null || Math.Abs((t.At - now).Ticks) <
                    Math.Abs((nextBoss.Value.Timer.At - now).Ticks))
                    nextBoss = (b, t);
            }
        }
        FieldBossText.Text = Lang.L("overlayBossesShort");
        // Prefers the region of the character's server and falls back to the configured online
        // region.
        var region = OwnServer > 0 ? ServerNames.RegionCode(OwnServer) : null;
        region ??= _config.OnlineRegion;
        var shugo = GameSchedule.Next("shugo", region, now);
        var rift = GameSchedule.NextRift(region, now);
        DateTimeOffset? riftAt = rift?.Item2;
        RiftText.Text = Chip("evTabRift", riftAt);
        ShugoText.Text = Chip("evTabShugo", shugo);
        RiftLink.ToolTip = riftAt is null
            ? Lang.L("ovScheduleUnknown")
            : RiftText.Text;
        ShugoLink.ToolTip = shugo is null
            ? Lang.L("ovScheduleUnknown")
            : ShugoText.Text;
        FieldBossLink.ToolTip = Lang.L("ticketsBossTip");
    }

    /// <summary>
    /// Must run after link visibility is set, because the layout depends on how many links are
    /// visible.
    /// </summary>
    void ApplyEventFooterLayout(bool idle)
    {
        ResourceFooter.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        InfoBar.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        // Split the footer width between the enabled event links.
        int enabled = Math.Max(1, EventLinks.Children.OfType<FrameworkElement>()
            .Count(link => link.Visibility == Visibility.Visible));
        double cellWidth = (_settings.Meter.Width - 24) / enabled;
        bool dense = cellWidth < 128;
        // Dense cells (under 128 px) get 24 px icons instead of 36 px.
        foreach (var (link, icon) in new[] { (FieldBossLink, FieldBossIcon), (RiftLink, RiftIcon), (ShugoLink, ShugoIcon) })
        {
            icon.Width = icon.Height = dense ? 24 : 36;
            // Collects text blocks that are direct children of the link's content, or that sit one
            // panel deep.
            var labels = LogicalTreeHelper.GetChildren(link.Child).OfType<object>()
                .SelectMany(child => child switch
                {
                    Panel panel => panel.Children.OfType<TextBlock>(),
                    TextBlock text => new[] { text },
                    _ => Array.Empty<TextBlock>()
                });
            foreach (var label in labels)
            {
                // Countdown labels are named explicitly, and every other text block counts as a
                // title.
                bool title = !(label.Name == nameof(RiftText) ||
                               label.Name == nameof(ShugoText) ||
                               label.Name == nameof(FieldBossTimerText));
                label.FontSize = title
                    ? (dense ? 13 : 16)
                    : (dense ? 11 : 13);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                // In dense cells, titles stay on one line, except the field boss title, which may
                // wrap unless the cell is under 95 px.
                if (title)
                    label.TextWrapping = dense && (label != FieldBossText || cellWidth < 95)
                        ? TextWrapping.NoWrap : TextWrapping.Wrap;
            }
        }
    }
    /// <summary>
    /// Zero or negative time shows "00:00". One hour or more shows h:mm:ss, so 1 h 5 m 3 s gives
    /// "1:05:03". Anything shorter shows mm:ss.
    /// </summary>
    static string Span(TimeSpan t) => t <= TimeSpan.Zero ? "00:00"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes:00}:{t.Seconds:00}";
    void FieldBosses_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;                       // the card's drag-to-move doesn't eat it
        FieldBossWindow.Open(this, _config, OwnServer);   // follow the character's server
    }
    void RiftLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks the click handled, as the field boss link does, then asks listeners to open the
        // rift event group.
        e.Handled = true;
        EventGroupRequested?.Invoke("rift");
    }
    void ShugoLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        EventGroupRequested?.Invoke("shugo");
    }
    /// <summary>Redraw from the current data immediately.</summary>
    internal void Flush() => DrawNow();

    /// <summary>
    /// Settings custom-size preview: resizes the card and its fixed layout together,
    /// saves the placement, then steps the window through probe sizes.
    /// </summary>
    internal void PreviewFullSize(double width, double height)
    {
        BeginFullResize();
        Width = Math.Max(MinWidth, width);
        Height = Math.Max(MinHeight, height);
        ApplyFullCardSize(Width, Height);
        UpdateLayout();
        DrawNow();
        SaveFullPlacement();
        // Probe heights stay at least 60 px above the minimum. The window steps between the probe
        // height and the minimum in both modes and finally returns to the measured height.
        double measured = Height, min = MinHeight;
        double probeH = Math.Max(measured, min + 60);
        ResizePreviewWindow(probeH, false);
        ResizePreviewWindow(min, false);
        ResizePreviewWindow(probeH, true);
        ResizePreviewWindow(min, true);
        ResizePreviewWindow(measured, false);
    }

    /// <summary>
    /// Counts a player as the user's own when flagged as self, or when the name exactly matches a
    /// non-blank combat name.
    /// </summary>
    bool Mine(DpsPlayer p) => p.IsSelf ||
        (!string.IsNullOrWhiteSpace(_combat.Name) && p.Name == _combat.Name);
}
