/*
 * Rebuilds the whole overlay in one pass from the current combat, service, settings and loot
 * state. DrawNow first settles which fight state to show (the live service state, a past or run
 * segment, or none) and derives an idle flag from it. That state and flag then drive the header,
 * portrait, HP bar, timer, pace line, boss chip, group and segment controls, damage rows, farm and
 * PvP panels, and the closing layout helpers. The order matters: later steps read `dps` only after
 * every substitution and cap has been applied. The row cache is reset whenever the shown fight id
 * changes, before any row is added.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private void DrawNow()
    {
        _lastDraw = DateTime.Now;
        // Read once into a local so the farm, loot and PvP sections later in this pass all use the
        // same reference.
        var session = _session;
        DrawMsq();
        // Live state counts only when the service is healthy and its state is active; otherwise
        // `dps` starts as null.
        var dps = _serviceHealthy && _serviceState?.Active == true ? _serviceState : null;
        // Outside Ordinary mode only boss fights are kept; the pattern also matches a null target,
        // so a state with no target is dropped too.
        if (!Ordinary && dps?.Target is not { IsBoss: true }) dps = null;
        // The width and boss HP window are fed the live choice before the segment substitutions
        // below, so they never see history or run states.
        EnsureCleanupCombatWidth(dps);
        UpdateBossHpWindow(dps);
        if (_settings.Meter.SegmentMode == "past" && _segmentHistoryState != null)
            dps = _segmentHistoryState;
        // Run mode yields to an active fight: the run aggregate replaces `dps` only when nothing
        // active is chosen, e.g. once the fight ends or when `dps` is null.
        if (_settings.Meter.SegmentMode == "run" && _segmentRunState != null
            && dps?.Active != true)
            dps = _segmentRunState;
        // Only the untouched live state gets its clock extended to now, and only while no fight
        // end is recorded; segment states keep their stored duration.
        if (dps != null && ReferenceEquals(dps, _serviceState) && !_fightEndedAt.HasValue)
            dps = WithLiveClock(dps, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Applied after the substitutions, so this setting hides every fight view regardless of
        // segment mode.
        if (_settings.NeverCombatView) dps = null;
        string? dummyName = dps?.Target?.Name;
        // A target counts as a dummy when its name contains any entry of the `;`-separated
        // localized list, trimmed and compared case-insensitively.
        bool dummyFight = dummyName != null && Lang.L("fhDummyWords").Split(';')
            .Any(w => dummyName.Contains(w.Trim(), StringComparison.OrdinalIgnoreCase));
        dps = _dummyCap.Apply(dps, dummyFight, _settings.DummyCapMinutes);
        // Three states: a fight is shown, else the stream flag is set, else neither.
        StatusDot.Fill = OverlayBrush(dps != null ? "#4ADE80" : _stream ? "#FACC15" : "#57FFFFFF");
        // Packet-side target: with no NPC id it is a localized label only if own damage was
        // recorded, else null; otherwise the name lookup falls back to "NPC <id>".
        string? target = _combat.TargetNpc == 0
            ? (_combat.OwnDamage > 0 ? Lang.L("cs043") : null)
            : _names?.NpcName((int)_combat.TargetNpc) ?? $"NPC {_combat.TargetNpc}";
        var activeTarget = dps?.Target;
        // Prefers the name looked up by NPC id; without one it uses the target's own name, unless
        // that equals the own player's (or detected character's) name case-insensitively, which
        // yields null.
        string? activeTargetName = activeTarget == null
            ? null
            : (activeTarget.NpcId is long targetId ? _names?.NpcName((int)targetId) : null)
              ?? (string.Equals(activeTarget.Name,
                      dps!.Players.FirstOrDefault(p => p.IsMine)?.Name ?? DetectedCharacterName,
                      StringComparison.OrdinalIgnoreCase)
                  ? null
                  : activeTarget.Name);
        string? fightTarget = SelectFightTarget(activeTargetName,
            target,
            dps?.Players.FirstOrDefault(p => p.IsMine)?.Name ?? DetectedCharacterName);
        // With a fight shown the header is never empty; without one the fight target is always
        // cleared, whatever SelectFightTarget returned.
        if (dps != null && fightTarget == null) fightTarget = Lang.L("dpsUnknownTarget");
        if (dps == null) fightTarget = null;
        // Idle means no fight is shown and the user has not asked to prefer the combat view.
        bool idle = fightTarget == null && dps == null && !_settings.PreferCombatView;
        // The opacity update is posted only when idle flips, not on every draw; the field is
        // written after the comparison for that reason.
        if (_overlayIdle != idle)
            Dispatcher.BeginInvoke(new Action(ApplyWindowOpacityTarget));
        _overlayIdle = idle;
        // Taken from the live service state rather than `dps`, so the own class can still be found
        // in idle or segment views.
        var ownDps = _serviceState?.Players.FirstOrDefault(p => p.IsMine);
        string? detectedName = DetectedCharacterName;
        bool hasDetectedName = !string.IsNullOrWhiteSpace(detectedName);
        // Job ids map in blocks of four to class labels; 45–48 share the label of 9–12. Any other
        // id gives an empty string, and the own live row's class name is used instead.
        string content = _combat.Job switch
        {
            >= 5 and <= 8 => Lang.L("cs449"),
            >= 9 and <= 12 => Lang.L("cs448"),
            >= 13 and <= 16 => Lang.L("cs450"),
            >= 17 and <= 20 => Lang.L("cs451"),
            >= 21 and <= 24 => Lang.L("cs455"),
            >= 25 and <= 28 => Lang.L("cs454"),
            >= 29 and <= 32 => Lang.L("cs453"),
            >= 33 and <= 36 => Lang.L("cs452"),
            >= 45 and <= 48 => Lang.L("cs448"),
            _ => ""
        };
        if (string.IsNullOrWhiteSpace(content) && ownDps != null)
            content = ClassName(ownDps.ClassName);
        // Fallback chain: fight target, then the detected character name, then a fixed
        // placeholder.
        TargetText.Text = fightTarget ?? (hasDetectedName ? detectedName : "TeamMate");
        // The class suffix is added only in the idle view.
        if (idle && hasDetectedName && _settings.ShowOwnClass && !string.IsNullOrWhiteSpace(content))
            TargetText.Text += " · " + content;
        // The combat power branches below replace this tooltip.
        ToolTipService.SetToolTip(TargetText, TargetText.Text);
        // S — show own combat power next to the name (live or last saved; dimmed when saved).
        if (dps == null && !idle && hasDetectedName && _settings.ShowPlayerCp
            && OwnCombatPowerInfo is { Value: { } own } cp)
        {
            // Dimming the saved value assumes ApplyPlayerName ends with a Run; if the last inline
            // is anything else, the color is left unchanged.
            ApplyPlayerName(TargetText, TargetText.Text, own, false);
            // Any status other than Live is treated as a saved value.
            bool saved = cp.Status != CombatPowerStatus.Live;
            if (saved && TargetText.Inlines.LastInline is Run cpRun)
                cpRun.Foreground = OverlayBrush("#6F7E92");
            TargetText.ToolTip = saved && cp.ObservedAtUtc is { } observedAt
                ? Lang.L("cpSavedTip", ShortCombatPower(own),
                    observedAt.ToLocalTime().ToString("dd.MM HH:mm", Lang.Culture))
                : Lang.L("cpLiveTip", own.ToString("N0", Lang.Culture));
        }
        else if (dps == null && !idle && hasDetectedName && _settings.ShowPlayerCp
            && OwnCombatPowerInfo.Status == CombatPowerStatus.Pending)
        {
            // K — combat power pending; explain instead of showing nothing.
            TargetText.Inlines.Add(new Run("\u2002" + Lang.L("cpPending")) { Foreground = OverlayBrush("#6F7E92"), FontSize = Math.Max(9, TargetText.FontSize - 1) });
            TargetText.ToolTip = Lang.L("cpPendingTip");
        }
        long? portraitNpcId = dps?.Target?.NpcId;
        // A portrait is looked up only for ids from 1 to int.MaxValue, since the icon lookup takes
        // an int; for any other id the portrait is hidden and the status dot shows in its place.
        var portrait = portraitNpcId is > 0 and <= int.MaxValue
            ? EventIcons.Npc(_names?.NpcIconName((int)portraitNpcId.Value))
            : null;
        TargetPortrait.Source = portrait;
        TargetPortrait.Visibility = portrait == null ? Visibility.Collapsed : Visibility.Visible;
        StatusDot.Visibility = portrait == null ? Visibility.Visible : Visibility.Collapsed;
        TargetHeaderSurface.Visibility = dps != null ? Visibility.Visible : Visibility.Collapsed;
        CharacterStatus.Text = Lang.L("osNoCharacter");
        CharacterStatus.Visibility = idle && !hasDetectedName ? Visibility.Visible : Visibility.Collapsed;
        BrandLine.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        // The idle view uses a fixed 26-pixel first row; otherwise both rows size to their
        // content.
        HeaderGrid.RowDefinitions[0].Height = idle ? new GridLength(26) : GridLength.Auto;
        HeaderGrid.RowDefinitions[2].Height = GridLength.Auto;
        ApplyEventFooterLayout(idle);
        Grid.SetRow(FightMeta, 1);
        Grid.SetRow(TargetText, 2);
        Grid.SetRow(StatusDot, 2);
        Grid.SetRow(HpHeader, 2);
        // Lock button and controls move up to row 0 when idle and sit in row 1 during a fight.
        Grid.SetRow(LockButton, idle ? 0 : 1);
        Grid.SetRow(Controls, idle ? 0 : 1);
        DrawIdleInfo(idle);
        TargetText.Visibility = idle || _settings.Showing("element-name") ? Visibility.Visible : Visibility.Collapsed;
        FightMeta.Visibility = dps != null ? Visibility.Visible : Visibility.Collapsed;
        FightAetherIcon.Visibility = dps != null && _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        // The aether text is filled whenever the setting is on, even while no fight makes it
        // visible.
        FightAetherText.Text = _settings.ShowAetherEnergy ? OverlayPresentation.Aether(ResourceValues, AetherEnergy) : "";
        FightAetherText.Visibility = dps != null && _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        double? ping = NetworkLatency.Milliseconds;
        FightPingText.Text = ping is double pingMs ? pingMs.ToString("0", Lang.Culture) + " ms" : "";
        // Thresholds: under 80 ms, up to 150 ms, above that. A null ping fails both comparisons
        // and gets the third color, though the text is also hidden then.
        FightPingText.Foreground = OverlayBrush(ping is < 80 ? "#4ADE80" : ping <= 150 ? "#FACC15" : "#F87171");
        FightPingText.Visibility = dps != null && ping.HasValue && _settings.ShowNetworkBars
            ? Visibility.Visible : Visibility.Collapsed;
        FightCounterText.Visibility = Visibility.Collapsed;
        // Hidden while the packet target is in use; e.g. 42.26 formats as "42.3%".
        HpText.Text = !_usePacketTarget && dps?.Target?.HpPct is { } fightHp
            ? fightHp.ToString("0.#", Lang.Culture) + "%" : "";
        HpText.Visibility = _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        // A capped dummy fight shows elapsed over cap, e.g. 95 s with a 3-minute cap gives "1:35 /
        // 3:00"; otherwise "01:35". Negative durations clamp to zero.
        string timer = dps == null
            ? ""
            : dummyFight && _settings.DummyCapMinutes > 0
                ? TimeSpan.FromSeconds(Math.Max(0, dps.DurationSec)).ToString(@"m\:ss") + " / " +
                  TimeSpan.FromMinutes(_settings.DummyCapMinutes).ToString(@"m\:ss")
                : TimeSpan.FromSeconds(Math.Max(0, dps.DurationSec)).ToString(@"mm\:ss");
        FightTimerText.Text = dps == null ? "" : Lang.L("ovFightTimer", timer);
        // A missing current or max HP is shown as a dash on its side.
        HpNumbersText.Text = dps?.Target is { } target2
            ? $"{target2.Hp?.ToString("N0", Lang.Culture) ?? "—"} / {target2.MaxHp?.ToString("N0", Lang.Culture) ?? "—"}"
            : "— / —";
        HpNumbersText.Visibility = _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        HpTrack.Visibility = _settings.Showing("element-hp") && dps?.Target?.HpPct is double
            ? Visibility.Visible : Visibility.Collapsed;
        // Meter width minus 24 scaled by the clamped percent, e.g. width 324 at 50% gives 150.
        // Without a percent the fill keeps its last width while the track is hidden.
        if (dps?.Target?.HpPct is { } hp) HpFill.Width = (_settings.Meter.Width - 24) * Math.Clamp(hp, 0, 100) / 100;
        if (_settings.ShowPace && dps is { Target.IsBoss: true })
        {
            string? pb = dps.Target.Name;
            // A pace line appears only for a named boss whose stored record includes a kill.
            if (pb != null && FightRecords.Load().TryGetValue(pb, out var record) && FightRecords.HasKill(record))
            {
                double goalHp = dps.Target.HpPct is { } currentHp ? currentHp : 0;
                // Remaining time is extrapolated linearly from HP lost so far: 60 s elapsed with
                // 75% left gives 60·75/25 = 180 s, and 240 s total is compared with the record.
                // With no HP percent, goalHp is 0, projected is 0, and only the record is shown.
                double projected = dps.DurationSec * goalHp / Math.Max(1, 100 - goalHp);
                // The sign of the delta picks the faster or slower text; the magnitude is shown in
                // both.
                double paceDelta = projected > 0 ? FightRecords.PaceDelta(dps.DurationSec + projected, record.KillSeconds) : 0;
                PaceText.Text = projected <= 0
                    ? Lang.L("paceRecordOnly", TimeSpan.FromSeconds(record.KillSeconds).ToString(@"m\:ss"))
                    : paceDelta >= 0
                        ? Lang.L("paceRecordFaster", TimeSpan.FromSeconds(record.KillSeconds).ToString(@"m\:ss"), Math.Abs(paceDelta))
                        : Lang.L("paceRecordSlower", TimeSpan.FromSeconds(record.KillSeconds).ToString(@"m\:ss"), Math.Abs(paceDelta));
                PaceText.Visibility = Visibility.Visible;
            }
            else PaceText.Visibility = Visibility.Collapsed;
        }
        else PaceText.Visibility = Visibility.Collapsed;
        Card.Width = _settings.Meter.Width;
        Card.BorderThickness = idle ? new Thickness(1) : new Thickness(0);
        Card.BorderBrush = idle ? OverlayBrush("#667A8299") : Brushes.Transparent;
        ApplyMeterLayout();
        // The boss chip comes from live service data only when the service is healthy, and is
        // dropped when a non-boss fight is on screen; it shows only when no fight is displayed.
        var boss = _serviceHealthy ? _serviceState?.Boss : null;
        if (dps != null && dps.Target?.IsBoss != true) boss = null;
        // Pinned needs both a local pinned target and the service confirming the pin.
        bool pinned = _pinnedTarget.HasValue && _serviceState?.Pinned == true;
        var bossTarget = boss?.Target;
        string bossName = bossTarget is null
            ? ""
            : ResolveTargetName(bossTarget, _serviceState?.Players.FirstOrDefault(p => p.IsMine)?.Name);
        BossChip.Visibility = dps == null && boss != null ? Visibility.Visible : Visibility.Collapsed;
        BossChipText.Text = pinned
            ? $"★ {bossName} · {Lang.L("ui229")}  ×"
            : Lang.L("ui226") + ": " + bossName;
        ToolTipService.SetToolTip(BossChipText, BossChipText.Text);
        BossChip.Background = OverlayBrush(pinned ? "#40FCD34D" : "#1AFCD34D");
        ToolTipService.SetToolTip(GroupFilterButton,
            Lang.L(_settings.GroupOnly ? "ovGroupOnTip" : "ovGroupOffTip"));
        GroupFilterButton.Background = _settings.GroupOnly
            ? OverlayBrush("#665B3CC2") : Brushes.Transparent;
        GroupFilterButton.BorderBrush = _settings.GroupOnly
            ? OverlayBrush("#FFB58BFF") : OverlayBrush("#557A8299");
        GroupFilterGlyph.Text = _settings.GroupOnly ? "\uE902" : "\uE77B";
        GroupFilterGlyph.Foreground = _settings.GroupOnly
            ? OverlayBrush("#FFD9C7FF") : OverlayBrush("#99FFFFFF");
        GroupCaption.Text = Lang.L(_settings.GroupOnly ? "ovGroupCaptionOn" : "ovGroupCaptionOff");
        GroupCaption.Visibility = _groupCaptionVisible ? Visibility.Visible : Visibility.Collapsed;
        SegmentFight.IsChecked = _settings.Meter.SegmentMode == "fight";
        SegmentRun.IsChecked = _settings.Meter.SegmentMode == "run";
        SegmentPast.IsChecked = _settings.Meter.SegmentMode == "past";
        SegmentPast.Visibility = Visibility.Collapsed;
        SegmentRunInfo.Text = _settings.Meter.SegmentMode == "run" && _segmentRunState is not null
            ? Lang.L("segRunSummary", TimeSpan.FromSeconds(_segmentRunState.DurationSec).ToString(@"m\:ss"),
                _segmentRunBosses.Length > 0
                    ? _segmentRunBosses
                    : _segmentRunState.Target?.Name ?? Lang.L("dpsUnknownTarget"))
            : "";
        SegmentRunInfo.Visibility = Visibility.Collapsed;
        DrawBossTimeline(dps);
        MetricDamage.IsChecked = _settings.Meter.MetricMode == "damage";
        MetricHealing.IsChecked = _settings.Meter.MetricMode == "healing";
        MetricDeaths.IsChecked = _settings.Meter.MetricMode == "deaths";
        // Rows are cached per fight id, with "packet" when no fight is shown. Switching fights
        // clears the cached rows and hover mappings so entries from the previous fight are not
        // reused.
        string rowsFight = dps?.FightId ?? "packet";
        if (!string.Equals(_combatRowsFight, rowsFight, StringComparison.Ordinal))
        {
            _combatRows.Clear();
            _hoverRowFights.Clear();
            _combatRowsFight = rowsFight;
        }
        // The panel is rebuilt from scratch on every draw.
        RowsPanel.Children.Clear();
        // Total DPS = the whole session (closed fights + this one), not just the open fight.
        if (Ordinary && !SegmentScope && dps?.Active == true && dps.Target?.IsBoss != true
            && _sessionDps.Dps is double sessionDps)
            RowsPanel.Children.Add(new TextBlock
            {
                Text = Lang.L("ovTotalDps", Count((long)sessionDps), Clock((int)_sessionDps.FightSeconds)),
                ToolTip = Lang.L("ovTotalDpsTip"),
                Foreground = OverlayBrush("#CFC0FA"), FontSize = 11, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 3)
            });
        if (_settings.Showing("dps") && _settings.Showing("element-dps"))
        {
            if (dps != null)
            {
                // The group anchor prefers the own row, then the highest damage among rows that
                // match Mine.
                var mine = dps.Players.Where(Mine)
                    .OrderByDescending(p => p.IsMine).ThenByDescending(p => p.Damage).FirstOrDefault();
                bool openWorld = FieldBosses.IsOpenWorld(dps.Target?.NpcId);
                var allRows = dps.Players.Where(p => !_settings.GroupOnly || SameGroup(p, mine)).ToArray();
                // Pets are dropped except in open-world fights; own rows come first, then by
                // damage, and the row count is clamped to 1–10.
                var rows = allRows.Where(p => openWorld || !p.IsPet).OrderByDescending(p => Mine(p))
                                    .ThenByDescending(p => p.Damage).Take(Math.Clamp(_settings.DpsRows, 1, 10)).ToArray();
                // Floored at 1 so the damage-relative bar ratio never divides by zero.
                double max = Math.Max(1, rows.MaxBy(p => p.Damage)?.Damage ?? 1);
                int players = 0;
                // GroupShare switches the denominator to the shown rows only; the floor of 1 keeps
                // `total` positive.
                double total = Math.Max(1, (_settings.GroupShare ? rows : allRows).Sum(p => p.Damage));
                // Unlike `total`, always summed over all group-filtered rows, including rows cut
                // by the pet filter or row limit.
                double groupDamage = allRows.Sum(p => (double)p.Damage);
                // Rebuilt each draw; only rows with a contribution value get an entry, stored as a
                // 0–1 fraction.
                _rowShare.Clear();
                foreach (var unfiltered in rows)
                {
                    var player = unfiltered with { ClassName = DpsTab.NormalizeClass(unfiltered.ClassId, unfiltered.ClassName) };
                    // Active DPS applies only to own rows and needs at least two casts in the
                    // timeline; otherwise the reported DPS is used.
                    double activeDps = _settings.ActiveDps && Mine(player) && _activeTimeline?.Casts is { Length: > 1 } casts
                        ? FightMath.Dps(player.Damage,
                            FightMath.ActiveSeconds(casts.Select(cast => cast.RelativeSec))) : player.Dps;
                    // E.g. 3000 damage out of 12000 gives 25.
                    double sharePct = total > 0 ? player.Damage / total * 100 : 0;
                    // Segment views pass no max HP to the contribution math.
                    long? maxHp = SegmentScope ? null : dps.Target?.MaxHp;
                    // Outside the open world a contribution is always computed; in the open world
                    // only when max HP is positive, otherwise it is null and the bar falls back to
                    // the plain share.
                    double? consequentialPct = !openWorld || maxHp > 0
                        ? _settings.Meter.ContributionBase == "hp" || openWorld
                            ? FightMath.Contribution(player.Damage, groupDamage, maxHp)
                            : sharePct
                        : null;
                    double barPct = consequentialPct ?? sharePct;
                    if (consequentialPct is { } share) _rowShare[player.Id] = share / 100;
                    // The own row uses the live character name when known. Every other unresolved
                    // row takes the next index, so anonymous numbering starts at 1.
                    string? name = Mine(player) && !string.IsNullOrWhiteSpace(_combat.Name) ? _combat.Name : null;
                    if (name == null)
                    {
                        int playerIndex = players++;
                        // The default mode falls back to the class name when the reported name is
                        // blank or equals a localized placeholder.
                        name = _settings.Meter.NameMode switch
                        {
                            "class" => ClassName(player.ClassName),
                            "anon" => Lang.L("osAnon", playerIndex + 1),
                            "hide" => "",
                            _ => string.IsNullOrWhiteSpace(player.Name) || player.Name == Lang.L("cs424")
                                ? ClassName(player.ClassName)
                                : player.Name
                        };
                    }
                    // In share mode the bar is the clamped percentage; otherwise damage relative
                    // to the top row, which therefore fills completely.
                    AddCombatRow(name,
                        activeDps, consequentialPct,
                        _settings.Meter.BarScale == "share" ? Math.Clamp(barPct / 100, 0, 1) : player.Damage / max,
                        DpsTab.ClassBrush(player.ClassName), Mine(player), player.ClassName, player.Id, player.ClassIcon,
                        player.Damage, player, dps, sharePct);
                    if (_settings.Meter.ShowFightScore && Mine(player))
                    {
                        // The score is requested once per boss fight id; the field is set before
                        // the call so later draws of the same fight skip it, and smoke runs never
                        // request one.
                        if (dps.Target?.IsBoss == true && _scoreRequestedFight != dps.FightId && !App.Smoke)
                        {
                            _scoreRequestedFight = dps.FightId;
                            UpdateOverlayScore(dps.FightId,
                                dps.Target.NpcId?.ToString() ?? dps.Target.Name, player);
                        }
                    }
                }
            }
            else if (!_serviceHealthy)
            {
                // The service-status message is suppressed while idle; its text depends on whether
                // a service object exists at all.
                if (!idle)
                    RowsPanel.Children.Add(new TextBlock
                    {
                        Text = _service == null ? Lang.L("cs425") : Lang.L("cs426"),
                        Foreground = OverlayBrush("#94FFFFFF"), FontSize = 10.5, Margin = new Thickness(6, 0, 0, 3)
                    });
            }
            else if (_lastFight != null)
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = Lang.L("cs427", _lastFight.TotalDamage, TimeSpan.FromSeconds(_lastFight.DurationSec).ToString(@"mm\:ss")),
                    Foreground = OverlayBrush("#94FFFFFF"), FontSize = 11, Margin = new Thickness(6, 1, 0, 4)
                });
        }
        // The farm panel requires entitlement as well as the setting.
        FarmPanel.Visibility = MainWindow.FarmEntitled && _settings.Showing("farm") ? Visibility.Visible : Visibility.Collapsed;
        DrawPets();
        // One chained assignment gives all four loot elements the same visibility.
        FarmScroll.Visibility = LootTop.Visibility = LootBottom.Visibility = FarmRows.Visibility = _farmExpanded && session != null ? Visibility.Visible : Visibility.Collapsed;
        int shownSeconds = session?.LootSeconds ?? 0;
        // With recorded loot time the header shows a clock; otherwise a fixed open or closed
        // label.
        FarmHeader.Text = shownSeconds > 0 ? Lang.L(_farmExpanded ? "farmHeadOpen" : "farmHeadClosed", LootView.Clock(shownSeconds)) : _farmExpanded ? Lang.L("cs428") : Lang.L("cs429");
        FarmResetButton.Visibility = session != null ? Visibility.Visible : Visibility.Collapsed;
        if (_names != null)
        {
            // The loot view is created lazily once names exist and reattached only when the host
            // holds something else, so repeat draws reuse the same instance.
            _lootView ??= new LootView(_settings, _names, ClassIcons, iconName => GameIconCache.KeyOf(iconName), _config.Save);
            if (!ReferenceEquals(LootHost.Child, _lootView))
            {
                LootHost.Child = _lootView;
                LootTop.Child = _lootView.Top;
                LootBottom.Child = _lootView.Bottom;
            }
            _lootView.Update(session, HeldItems, HeldLogins);
        }
        // Also true when the loot view has not been created, because a null `Empty` is not equal
        // to false.
        bool emptyLoot = session == null || _lootView?.Empty != false;
        FarmHint.Visibility = _farmExpanded && emptyLoot
            ? Visibility.Visible : Visibility.Collapsed;
        FarmHint.Text = session == null ? Lang.L("lootNoSession") : Lang.L("lootEmpty");
        ToolTipService.SetToolTip(FarmHint, session == null ? null : Lang.L("lootEmptyHint"));
        FarmRows.Children.Clear();
        // The goal bar is re-added after the clear, so FarmRows holds at most this one entry.
        if (session != null && _goal != null && _names != null) AddGoalBar(_goal, session, _names);
        // PvP shows with entitlement when PvP mode is on or the session has any PvP activity.
        PvpPanel.Visibility = MainWindow.FarmEntitled && (_settings.PvpMode || session?.AnyPvp == true) ? Visibility.Visible : Visibility.Collapsed;
        PvpHeader.Text = _pvpExpanded ? "PVP ▾" : "PVP ▸";
        PvpRows.Visibility = _pvpExpanded ? Visibility.Visible : Visibility.Collapsed;
        PvpRows.Children.Clear();
        if (session != null)
        {
            PvpRows.Children.Add(new TextBlock
            {
                Text = Lang.L("cs433", Count(session.PersonalKills), Count(session.PvpAp), Count(session.Deaths)),
                Foreground = OverlayBrush("#F0FFFFFF"), FontSize = 11, Margin = new Thickness(8, 2, 0, 2)
            });
            PvpRows.Children.Add(new TextBlock
            {
                Text = Lang.L("cs434"), Foreground = OverlayBrush("#94FFFFFF"), FontSize = 10.5,
                Margin = new Thickness(8, 0, 0, 2)
            });
        }
        // The closing layout helpers run last, once every element above has its final content and
        // visibility.
        RefreshButtons();
        ApplyOpacity();
        LimitFarmHeight();
        ApplyExpanded();
        FitTicketContent();
        // Receives the final `dps` and idle flag, after segment, cap and NeverCombatView
        // adjustments.
        ApplyApprovedLayout(dps, idle);
    }
}
