/*
 * DrawNow rebuilds the whole overlay in one pass from the current fields. It first settles which
 * combat state to show: live service state, then segment substitutes, the never-combat switch and
 * the dummy cap. From that state it derives the header text, the idle flag, the HP and pace lines,
 * the boss chip, the meter rows, and the farm and PvP panels. Per-fight caches (_combatRows,
 * _hoverRowFights) are cleared only when the fight key changes, while RowsPanel, _obsRows and
 * _rowShare are rebuilt on every draw. Layout helpers run last so they act on the content just
 * set.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using AionDropTracker.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Redraws everything from current fields; each step reads the `state` chosen at the top, so
    /// the state steps must stay ahead of the UI steps.
    /// </summary>
    private void DrawNow()
    {
        _lastDraw = DateTime.Now;
        // Read once, so every later use in this draw sees the same session reference.
        var session = _session;
        DrawMsq();
        // Live state counts only while the service is healthy and reports an active fight.
        var state = _serviceHealthy && _serviceState is { Active: true }
            ? _serviceState : null;
        // Outside Ordinary, only fights against a boss target keep the live state.
        if (!Ordinary && state?.Target?.IsBoss != true) state = null;
        // These two run before the segment overrides below, so they see the live state (or null),
        // never segment history.
        EnsureCleanupCombatWidth(state);
        UpdateBossHpWindow(state);
        // "past" replaces whatever was chosen whenever history exists; "run" replaces only when
        // there is no active state, so a live fight still wins in run mode.
        if (_settings.Meter.SegmentMode == "past" && _segmentHistoryState != null) state = _segmentHistoryState;
        if (_settings.Meter.SegmentMode == "run" && _segmentRunState != null && (state == null || !state.Active))
            state = _segmentRunState;
        // The live clock is applied only to the untouched service state. It is skipped for segment
        // substitutes, after the fight has ended, and in PvP scope.
        if (state != null && ReferenceEquals(state, _serviceState) && _fightEndedAt == null && !PvpScope)
            state = WithLiveClock(state, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // This nulls the state before the dummy cap, so Apply below receives null.
        if (_settings.NeverCombatView) state = null;
        #region dummy-cap
        // The target counts as a dummy when its name contains any of the semicolon-separated
        // localized words, ignoring case.
        var windowDummy = state?.Target?.Name is { } dummyName
            && Lang.L("fhDummyWords").Split(';').Any(w =>
                dummyName.Contains(w, StringComparison.OrdinalIgnoreCase));
        state = _dummyCap.Apply(state, windowDummy, _settings.DummyCapMinutes);
        #endregion dummy-cap
        // Three-way status colour: one for a shown state, one while _stream is set without a
        // state, one otherwise.
        StatusDot.Fill = OverlayBrush(state != null ? "#4ADE80" : _stream ? "#FACC15" : "#57FFFFFF");
        // Header fallback: the NPC name by id, or "NPC {id}" when no name is known. With no target
        // but own damage dealt, a localized label is used; otherwise null.
        var npc = _combat.TargetNpc != 0
            ? _names?.NpcName((int)_combat.TargetNpc) ?? $"NPC {_combat.TargetNpc}"
            : _combat.OwnDamage > 0 ? Lang.L("cs043") : null;
        // Prefers the NPC name by id. Otherwise it uses the target name, unless that equals the
        // self name (case-insensitive), so hitting yourself yields no fight name.
        var fightName = state?.Target is { } fightTarget
            ? (fightTarget.NpcId is { } npcId ? _names?.NpcName((int)npcId) : null)
                ?? (string.Equals(fightTarget.Name, state.Players.FirstOrDefault(p => p.IsSelf)?.Name ?? DetectedCharacterName, StringComparison.OrdinalIgnoreCase) ? null
                    : fightTarget.Name)
            : null;
        var boss = SelectFightTarget(fightName, npc, state?.Players.FirstOrDefault(p => p.IsSelf)?.Name ?? DetectedCharacterName);
        // Inside a fight the header is never empty; the unknown-target label fills in.
        if (state != null && boss == null) boss = Lang.L("dpsUnknownTarget");
        // NPC equals fight target -> floor number as trial stage
        if (state != null && boss == fightName && state.Target?.Stage is { } flr)
            boss = boss + " (" + Lang.L("trialStage", flr) + ")";
        // Outside a fight no target is shown, whatever SelectFightTarget returned.
        if (state == null) boss = null;
        // Since boss is null whenever state is null, idle here means no state and PreferCombatView
        // off.
        bool idle = boss == null && state == null && !_settings.PreferCombatView;
        // Opacity is reapplied asynchronously only on a change; _overlayIdle is written
        // afterwards, so the comparison sees the previous draw's value.
        if (_overlayIdle != idle)
            Dispatcher.BeginInvoke(ApplyWindowOpacityTarget);
        _overlayIdle = idle;
        #region packet-self
        // Taken from the raw service state, not the chosen `state`, so the own player is found
        // even when the fight view is suppressed.
        var self = _serviceState?.Players.FirstOrDefault(p => p.IsSelf);
        #endregion packet-self
        var character = DetectedCharacterName;
        bool hasCharacter = !string.IsNullOrWhiteSpace(character);
        // Job ids in blocks of four map to localized class labels, and 45–48 reuses the 9–12
        // label. Ids outside all ranges (such as 37–44 or 0) give "" and fall back to the packet
        // self class below.
        var ownJob = _combat.Job switch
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
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(ownJob) && self != null)
            ownJob = ClassName(self.ClassName);
        // Header falls back from target to character name to a fixed text.
        TargetText.Text = boss ?? (hasCharacter ? character : "TeamMate");
        // The own class suffix is shown only in the idle header.
        if (idle && hasCharacter && _settings.ShowOwnClass && !string.IsNullOrWhiteSpace(ownJob))
            TargetText.Text += " · " + ownJob;
        TargetText.ToolTip = TargetText.Text;
        // A null state that is not idle implies PreferCombatView is on; only then is the own
        // combat power drawn into the header.
        if (state == null && !idle && hasCharacter && _settings.ShowPlayerCp
            && OwnCombatPowerInfo is { Value: { } cp } cpInfo)
        {
            ApplyPlayerName(TargetText, TargetText.Text, cp, false);
            // Any status other than Live counts as saved; the last inline, when it is a Run, is
            // dimmed.
            bool saved = cpInfo.Status != CombatPowerStatus.Live;
            if (saved && TargetText.Inlines.LastInline is Run cpRun)
                cpRun.Foreground = OverlayBrush("#6F7E92");
            // A saved value with a timestamp shows its local time as "dd.MM HH:mm". A saved value
            // without a timestamp gets the live tooltip.
            TargetText.ToolTip = saved && cpInfo.ObservedAtUtc is { } observedAt
                ? Lang.L("cpSavedTip", ShortCombatPower(cp), observedAt.ToLocalTime().ToString("dd.MM HH:mm", Lang.Culture))
                : Lang.L("cpLiveTip", cp.ToString("N0", Lang.Culture));
        }
        else if (state == null && !idle && hasCharacter && _settings.ShowPlayerCp && OwnCombatPowerInfo.Status == CombatPowerStatus.Pending)
        {
            // Appended after the existing header text with an en space, at one point smaller but
            // never below 9.
            TargetText.Inlines.Add(new Run("\u2002" + Lang.L("cpPending"))
            { Foreground = OverlayBrush("#6F7E92"),
                FontSize = Math.Max(9d, TargetText.FontSize - 1d) });
            TargetText.ToolTip = Lang.L("cpPendingTip");
        }
        // The portrait needs an NpcId from 1 to int.MaxValue, so the int cast cannot overflow.
        ImageSource? npcPortrait = state?.Target?.NpcId is { } portraitId and > 0 and <= int.MaxValue
            ? EventIcons.Npc(_names?.NpcIconName((int)portraitId)) : null;
        TargetPortrait.Source = npcPortrait;
        // Portrait and status dot take the same spot, so exactly one of them is visible.
        TargetPortrait.Visibility = npcPortrait == null ? Visibility.Collapsed : Visibility.Visible;
        StatusDot.Visibility = npcPortrait == null ? Visibility.Visible : Visibility.Collapsed;
        TargetHeaderSurface.Visibility = state != null ? Visibility.Visible : Visibility.Collapsed;
        CharacterStatus.Text = Lang.L(CharacterHintKey(NoCapture, _stream));
        CharacterStatus.Visibility = idle && !hasCharacter ? Visibility.Visible : Visibility.Collapsed;
        BrandLine.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        // While idle, the top row is fixed at 26 so the brand line has room; otherwise it sizes to
        // its content.
        HeaderGrid.RowDefinitions[0].Height = idle ? new GridLength(26) : GridLength.Auto;
        HeaderGrid.RowDefinitions[2].Height = GridLength.Auto;
        ApplyEventFooterLayout(idle);
        Grid.SetRow(FightMeta, 1);
        Grid.SetRow(TargetText, 2);
        Grid.SetRow(StatusDot, 2);
        Grid.SetRow(HpHeader, 2);
        // When idle, the lock button and controls move up into the top row.
        Grid.SetRow(LockButton, idle ? 0 : 1);
        Grid.SetRow(Controls, idle ? 0 : 1);
        DrawIdleInfo(idle);
        TargetText.Visibility = idle || _settings.Showing("element-name") ? Visibility.Visible : Visibility.Collapsed;

        FightMeta.Visibility = state != null ? Visibility.Visible : Visibility.Collapsed;
        FightAetherIcon.Visibility = state != null && _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        // The text is filled whenever the setting is on, even when the next line hides it for lack
        // of a state.
        FightAetherText.Text = !_settings.ShowAetherEnergy ? "" : OverlayPresentation.Aether(ResourceValues, AetherEnergy);
        FightAetherText.Visibility = state != null && _settings.ShowAetherEnergy ? Visibility.Visible : Visibility.Collapsed;
        var latency = NetworkLatency;
        var latencyMs = latency.Milliseconds;
        FightPingText.Text = latencyMs is { } pingMs ? pingMs.ToString("0", Lang.Culture) + " ms" : "";
        // Thresholds: below 80 ms, up to 150 ms, and above, so 120 ms takes the middle colour. A
        // null latency falls to the last colour, but the text is empty and hidden.
        FightPingText.Foreground = OverlayBrush(latencyMs switch { < 80 => "#4ADE80", <= 150 => "#FACC15", _ => "#F87171" });
        FightPingText.Visibility = state != null && latencyMs != null && _settings.ShowNetworkBars ? Visibility.Visible : Visibility.Collapsed;
        FightCounterText.Visibility = Visibility.Collapsed;
        // The percentage is blanked while _usePacketTarget is set.
        HpText.Text = _usePacketTarget ? "" : state?.Target?.HpPct is { } hp ? hp.ToString("0.#", Lang.Culture) + "%" : "";
        HpText.Visibility = _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        // Against a capped dummy the clock shows "m:ss / cap", e.g. 95 s with a 5-minute cap gives
        // "1:35 / 5:00". Otherwise it is "mm:ss", e.g. "01:35". Negative durations clamp to 0.
        var fightClock = state == null
            ? ""
            : windowDummy && _settings.DummyCapMinutes > 0
                ? $"{TimeSpan.FromSeconds(Math.Max(0, state.DurationSec)):m\\:ss} / {TimeSpan.FromMinutes(_settings.DummyCapMinutes):m\\:ss}"
                : $"{TimeSpan.FromSeconds(Math.Max(0, state.DurationSec)):mm\\:ss}";
        FightTimerText.Text = state == null ? "" : Lang.L("ovFightTimer", fightClock);
        // Each missing HP value shows as a dash on its own.
        HpNumbersText.Text = state?.Target is { } ht
            ? $"{ht.Hp?.ToString("N0", Lang.Culture) ?? "—"} / {ht.MaxHp?.ToString("N0", Lang.Culture) ?? "—"}"
            : "— / —";
        HpNumbersText.Visibility = _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        #region hp-uncertain
        // The HP bar is hidden when the percentage is unknown, not drawn as empty.
        HpTrack.Visibility = _settings.Showing("element-hp") && state?.Target?.HpPct is not null
                             ? Visibility.Visible : Visibility.Collapsed;
        #endregion hp-uncertain
        if (state?.Target?.HpPct is { } hpPct)
            HpFill.Width = (_settings.Meter.Width - 24) * Math.Clamp(hpPct, 0, 100) / 100;
        // Pace needs ShowPace, a boss target with a name, and a stored record for that name that
        // HasKill accepts.
        if (_settings.ShowPace && state is { Target.IsBoss: true } ps
            && ps.Target!.Name is { } prName
            && AionDropTracker.Services.FightRecords.Load() is var prHistory
            && prHistory.TryGetValue(prName, out var prRecord)
            && AionDropTracker.Services.FightRecords.HasKill(prRecord))
        {
            double prPct = ps.Target!.HpPct ?? 0;
            // Linear projection: remaining = elapsed × hp% / (100 − hp%); 60 s at 75% left gives
            // 60×75/25 = 180, so 240 s projected. The divisor is kept at least 1, so 100% does not
            // divide by zero.
            double prRemaining = ps.DurationSec * prPct / Math.Max(1, 100 - prPct);
            // With no HP known, prPct is 0, remaining is 0, and only the record time is shown.
            double prProjected = prRemaining > 0 ? ps.DurationSec + prRemaining : 0;
            double prDelta = prProjected > 0
                ? AionDropTracker.Services.FightRecords.PaceDelta(prProjected, prRecord.KillSeconds) : 0;
            // A non-negative delta picks the "faster" text and a negative one the "slower" text;
            // the absolute delta is shown either way.
            PaceText.Text = prProjected <= 0
                ? Lang.L("paceRecordOnly", TimeSpan.FromSeconds(prRecord.KillSeconds).ToString("m\\:ss"))
                : Lang.L(prDelta >= 0 ? "paceRecordFaster" : "paceRecordSlower",
                    TimeSpan.FromSeconds(prRecord.KillSeconds).ToString("m\\:ss"), Math.Abs(prDelta));
            PaceText.Visibility = Visibility.Visible;
        }
        else PaceText.Visibility = Visibility.Collapsed;

        Card.Width = _settings.Meter.Width;
        // The card border appears only while idle.
        Card.BorderThickness = idle ? new Thickness(1) : new Thickness(0);
        Card.BorderBrush = idle ? OverlayBrush("#667A8299") : Brushes.Transparent;
        ApplyMeterLayout();
        #region boss-pin
        var retBoss = _serviceHealthy ? _serviceState?.Boss : null;
        if (state != null && state.Target?.IsBoss != true) retBoss = null;  // old boss of a new fight must not stick
        // Pinned only when a local pin exists and the service also reports it.
        bool bcPinned = _pinnedTarget != null && _serviceState?.Pinned == true;
        #endregion boss-pin
        var bcDisplayedBoss = retBoss?.Target is { } bp
            ? ResolveTargetName(bp, _serviceState?.Players.FirstOrDefault(p => p.IsSelf)?.Name)
            : "";
        // The chip shows only outside a fight view, when a healthy service still reports a boss.
        BossChip.Visibility = state == null && retBoss != null ? Visibility.Visible : Visibility.Collapsed;
        BossChipText.Text = bcPinned ? $"★ {bcDisplayedBoss} · {Lang.L("ui229")}  ×"
            : Lang.L("ui226") + ": " + bcDisplayedBoss;
        BossChipText.ToolTip = BossChipText.Text;
        BossChip.Background = OverlayBrush(bcPinned ? "#40FCD34D" : "#1AFCD34D");
        GroupFilterButton.ToolTip = Lang.L(_settings.GroupOnly ? "ovGroupOnTip" : "ovGroupOffTip");
        GroupFilterButton.Background = _settings.GroupOnly ? OverlayBrush("#665B3CC2") : Brushes.Transparent;
        GroupFilterButton.BorderBrush = _settings.GroupOnly ? OverlayBrush("#FFB58BFF") : OverlayBrush("#557A8299");
        GroupFilterGlyph.Text = _settings.GroupOnly ? "\uE902" : "\uE77B";
        GroupFilterGlyph.Foreground = _settings.GroupOnly ? OverlayBrush("#FFD9C7FF") : OverlayBrush("#99FFFFFF");
        GroupCaption.Text = Lang.L(_settings.GroupOnly ? "ovGroupCaptionOn" : "ovGroupCaptionOff");
        GroupCaption.Visibility = _groupCaptionVisible ? Visibility.Visible : Visibility.Collapsed;
        SegmentFight.IsChecked = _settings.Meter.SegmentMode == "fight";
        SegmentRun.IsChecked = _settings.Meter.SegmentMode == "run";
        SegmentPast.IsChecked = _settings.Meter.SegmentMode == "past";
        #region segment-past
        SegmentPast.Visibility = Visibility.Collapsed;
        #endregion segment-past
        #region segment-run-info
        SegmentRunInfo.Text = _settings.Meter.SegmentMode == "run" && _segmentRunState != null
            ? Lang.L("segRunSummary", TimeSpan.FromSeconds(_segmentRunState.DurationSec).ToString("m\\:ss"),
                _segmentRunBosses.Length > 0 ? _segmentRunBosses : _segmentRunState.Target?.Name ?? Lang.L("dpsUnknownTarget"))
            : "";
        SegmentRunInfo.Visibility = Visibility.Collapsed;
        #endregion segment-run-info
        DrawBossTimeline(state);
        MetricDamage.IsChecked = _settings.Meter.MetricMode == "damage";
        MetricHealing.IsChecked = _settings.Meter.MetricMode == "healing";
        MetricDeaths.IsChecked = _settings.Meter.MetricMode == "deaths";
        // The fight key is "packet" without a state; row caches reset only when this key changes.
        var combatFight = state?.FightId ?? "packet";
        if (!string.Equals(_combatRowsFight, combatFight, StringComparison.Ordinal))
        {
            _combatRows.Clear();
            _hoverRowFights.Clear();
            _combatRowsFight = combatFight;
        }
        RowsPanel.Children.Clear();
        _obsRows = new();
        // A total DPS line appears only in Ordinary, non-segment scope, during an active non-boss
        // fight with a session DPS value.
        if (Ordinary && !SegmentScope && state != null && state.Active
            && state.Target?.IsBoss != true
            && _sessionDps.Dps is { } totalDps)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = Lang.L("ovTotalDps", Count((long)totalDps), Clock((int)_sessionDps.FightSeconds)),
                ToolTip = Lang.L("ovTotalDpsTip"),
                Foreground = OverlayBrush("#CFC0FA"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 3),
            });
        }
        if (_settings.Showing("dps") && _settings.Showing("element-dps"))
        {
            #region pvp-meter
            // PvP rows keep the incoming player order, at most DpsRows clamped to 1–10.
            if (state != null && PvpScope)
            {
                int pvpPos = 0;
                foreach (var p in state.Players.Take(Math.Clamp(_settings.DpsRows, 1, 10)))
                {
                    var cls = DpsTab.NormalizeClass(p.ClassId, p.ClassName) ?? "";
                    var name = _settings.Meter.NameMode switch
                    {
                        "class" => ClassName(cls),
                        "anon" => Lang.L("osAnon", pvpPos + 1),
                        "hide" => "",
                        _ => p.Name ?? ClassName(cls)
                    };
                    // Counts every row, so anonymous numbers follow the row position.
                    pvpPos++;
                    // A marker is added only at exactly 0 HP; a null HP adds nothing.
                    if (p.HpPct == 0) name = "† " + name;
                    if (p.Takedowns is > 0) name += $" ×{p.Takedowns}";
                    // The default branch shows damage taken, with null counted as 0.
                    var metricText = _settings.Meter.PvpMetric switch
                    {
                        "dps" => Lang.L("dpsPerSecond", MeterNumber(_settings.Meter, (long)p.Dps)),
                        "hits" => ((long)p.Hits).ToString(Lang.Culture),
                        "crit" => ((((p.CritRate ?? 0) * 100)).ToString("0", Lang.Culture)) + "%",
                        _ => MeterNumber(_settings.Meter, p.Taken ?? 0),
                    };
                    // The bar fills with the player's HP fraction. The tuple's flag is true only
                    // for the default taken metric.
                    AddCombatRow(name,
                        p.Dps,
                        p.HpPct,
                        (p.HpPct ?? 0) / 100,
                        DpsTab.ClassBrush(cls),
                        false,
                        cls,
                        p.Id, null, p.Damage, null, state, null,
                        (MeterNumber(_settings.Meter, p.Damage), metricText, _settings.Meter.PvpMetric is not ("dps" or "hits" or "crit")),
                        false);
                }
            }
            else if (state != null)
            {
                // Picks one own row: the self entry first, else the highest-damage entry Mine
                // accepts.
                var own = state.Players
                    .Where(Mine)
                    .OrderByDescending(p => p.IsSelf)
                    .ThenByDescending(p => p.Damage)
                    .FirstOrDefault();
                // Keeps every non-Mine player plus that one own row; any further entries Mine
                // accepts are dropped.
                var others = state.Players.Where(p => !Mine(p) || p == own).ToArray();
                var npcTarget = state.Target?.NpcId;
                // In the open world, other players are never listed, whatever ShowOtherPlayers
                // says.
                var openField = FieldBosses.IsOpenWorld(npcTarget);
                var rows = OverlayPresentation.MetricRows(
                    others, _settings.Meter.MetricMode, Mine,
                    !openField && _settings.ShowOtherPlayers,
                    _settings.Meter.PinOwnTop, _settings.ShowHealerHps,
                    _settings.ShowTotalHealing, Math.Clamp(_settings.DpsRows, 1, 10));
                var metric = _settings.Meter.MetricMode;
                // At least 1, and 1 for an empty list, so the bar division below is always
                // defined.
                var barMax = Math.Max(1, rows.Select(RowBarValue).DefaultIfEmpty(1).Max());
                // GroupShare divides by the visible rows only, otherwise by every kept player; the
                // result is at least 1.
                var shareRows = _settings.GroupShare ? rows : others;
                var share = Math.Max(1, shareRows.Sum(RowContributionSource));
                // The HP-based contribution always uses every kept player, not only visible rows.
                var fullHpShare = others.Sum(RowContributionSource);
                _rowShare.Clear();
                int coopPos = 0;
                foreach (var p0 in rows)
                {
                    var p = p0 with { ClassName = DpsTab.NormalizeClass(p0.ClassId, p0.ClassName) };
                    // With ActiveDps on, the own row divides damage by the active seconds derived
                    // from cast offsets, once the timeline has more than one cast.
                    double metricValue = metric switch
                    {
                        "healing" => p.Hps,
                        "deaths" => p.Deaths,
                        _ => _settings.ActiveDps && Mine(p) && _activeTimeline is { Casts.Length: > 1 } tl
                            ? FightMath.Dps(p.Damage, FightMath.ActiveSeconds(tl.Casts.Select(c => c.OffsetMs / 1000.0)))
                            : p.Dps,
                    };
                    // Example: 30,000 of a 120,000 share gives 25.
                    double amount = share > 0 ? RowContributionSource(p) / share * 100 : 0;
                    long? bossMaxHp = SegmentScope ? null : state.Target?.MaxHp;
                    // Non-damage metrics use amount. For damage, HP-based Contribution applies
                    // when ContributionBase is "hp" or in the open world; otherwise amount is
                    // used. Open world without a max HP gives null, and segment scope never passes
                    // max HP.
                    double? damagePct = metric != "damage" ? amount
                        : !openField || bossMaxHp is > 0
                        ? _settings.Meter.ContributionBase == "hp" || openField ? FightMath.Contribution(RowContributionSource(p), fullHpShare, bossMaxHp) : amount : (double?)null;
                    double barDamagePct = damagePct ?? amount;
                    // Only known percentages are cached, stored as a fraction (25 → 0.25).
                    if (damagePct is { } dmgPct) _rowShare[p.Id] = dmgPct / 100d;
                    // The own row uses the combat name when one is set. Anonymous numbering
                    // pre-increments only for rows reaching that branch, so such an own row uses
                    // no number.
                    string name = Mine(p) && !string.IsNullOrWhiteSpace(_combat.Name)
                        ? _combat.Name
                        : _settings.Meter.NameMode switch
                        {
                            "class" => ClassName(p.ClassName),
                            "anon" => Lang.L("osAnon", ++coopPos),
                            "hide" => "",
                            _ => !string.IsNullOrWhiteSpace(p.Name) && p.Name != Lang.L("cs424")
                                ? p.Name : ClassName(p.ClassName)
                        };
                    // "share" scales bars by contribution (25% → 0.25). Otherwise bars are
                    // relative to the top row: 30k against 60k gives 0.5.
                    AddCombatRow(name,
                        metricValue, damagePct,
                        _settings.Meter.BarScale == "share" ? Math.Clamp(barDamagePct / 100, 0, 1) : (double)RowBarValue(p) / barMax,
                        DpsTab.ClassBrush(p.ClassName), Mine(p), p.ClassName, p.Id, p.ClassIcon,
                        metric == "healing" ? p.HealTotal : p.Damage, p, state, amount,
                        pvp: default,
                        count: metric == "deaths");
                    // The score is requested once per fight id; the id is stored before the call,
                    // so later draws skip it. Smoke runs never request it.
                    if (_settings.Meter.ShowFightScore && Mine(p) && state.Target?.IsBoss == true
                        && _scoreRequestedFight != state.FightId && !App.Smoke)
                    { _scoreRequestedFight = state.FightId;
                        UpdateOverlayScore(state.FightId, state.Target.NpcId?.ToString() ?? state.Target.Name!, p); }
                }
            }
            else if (!_serviceHealthy)
            {
                // Service-unhealthy text appears only when not idle, chosen by whether a service
                // object exists.
                if (!idle)
                    RowsPanel.Children.Add(new TextBlock { Text = _service == null ? Lang.L("cs425") : Lang.L("cs426"),
                        Foreground = OverlayBrush("#94FFFFFF"), FontSize = 10.5, Margin = new Thickness(6, 0, 0, 3) });
            }
            else if (_lastFight != null)
                RowsPanel.Children.Add(new TextBlock { Text = Lang.L("cs427", _lastFight.TotalDamage, TimeSpan.FromSeconds(_lastFight.DurationSec).ToString("mm\\:ss")),
                    Foreground = OverlayBrush("#94FFFFFF"), FontSize = 11, Margin = new Thickness(6, 1, 0, 4) });
        }
        // _obsRows starts empty above and is checked only here, so ObsMeter stays null unless
        // something in between filled it.
        ObsMeter = state != null && _obsRows.Count > 0
            ? new(_settings.Showing("element-name") ? boss ?? "" : "",
                fightClock,
                _settings.Showing("element-hp") ? HpText.Text : "", _obsRows)
            : null;
        FarmPanel.Visibility = MainWindow.FarmEntitled && _settings.Showing("farm") ? Visibility.Visible : Visibility.Collapsed;
        DrawPets();
        // One chained assignment shows or hides all four loot parts together.
        FarmScroll.Visibility = LootTop.Visibility = LootBottom.Visibility = FarmRows.Visibility = _farmExpanded && session is not null ? Visibility.Visible : Visibility.Collapsed;
        var lootSeconds = session?.LootSeconds ?? 0;
        FarmHeader.Text = lootSeconds > 0
            ? Lang.L(_farmExpanded ? "farmHeadOpen" : "farmHeadClosed",
                LootView.Clock(lootSeconds))
            : _farmExpanded ? Lang.L("cs428") : Lang.L("cs429");
        FarmResetButton.Visibility = session != null ? Visibility.Visible : Visibility.Collapsed;
        if (_names != null)
        {
            // Created once names are loaded. The price lambda reads LootPrice on each call, so a
            // later assignment takes effect; without it, FarmSession.ValueOf is used.
            _lootView ??= new LootView(_settings, _names, ClassIcons, id => (LootPrice ?? FarmSession.ValueOf)(id), _config.Save);
            // The view is attached again only when the host holds something else, keeping its Top
            // and Bottom parts in step.
            if (!ReferenceEquals(LootHost.Child, _lootView))
            {
                LootHost.Child = _lootView;
                LootTop.Child = _lootView.Top;
                LootBottom.Child = _lootView.Bottom;
            }
            _lootView.Update(session, HeldItems, HeldLogins);
        }
        // Counts as empty when there is no session or no loot view yet.
        bool lootEmpty = session is null || (_lootView?.Empty ?? true);
        FarmHint.Visibility = _farmExpanded && lootEmpty ? Visibility.Visible : Visibility.Collapsed;
        FarmHint.Text = session == null ? Lang.L("lootNoSession") : Lang.L("lootEmpty");
        FarmHint.ToolTip = session == null ? null : Lang.L("lootEmptyHint");
        FarmRows.Children.Clear();
        // The goal bar is rebuilt each draw, after FarmRows is cleared.
        if (session != null && _goal != null && _names != null) AddGoalBar(_goal, session, _names);
        // The PvP panel needs entitlement, plus either PvP mode or any PvP in the session.
        PvpPanel.Visibility = MainWindow.FarmEntitled && (_settings.PvpMode || session?.AnyPvp == true) ? Visibility.Visible : Visibility.Collapsed;
        PvpHeader.Text = _pvpExpanded ? "PVP ▾" : "PVP ▸";
        PvpRows.Visibility = _pvpExpanded ? Visibility.Visible : Visibility.Collapsed;
        PvpRows.Children.Clear();
        if (session != null)
        {
            PvpRows.Children.Add(new TextBlock { Text = Lang.L("cs433", Count(session.PersonalKills), Count(session.PvpAp), Count(session.Deaths)),
                Foreground = OverlayBrush("#F0FFFFFF"), FontSize = 11, Margin = new Thickness(8, 2, 0, 2) });
            PvpRows.Children.Add(new TextBlock { Text = Lang.L("cs434"),
                Foreground = OverlayBrush("#94FFFFFF"), FontSize = 10.5, Margin = new Thickness(8, 0, 0, 2) });
        }
        // Layout passes run after all content is set; ApplyApprovedLayout gets the final state and
        // idle flag.
        RefreshButtons();
        ApplyOpacity();
        LimitFarmHeight();
        ApplyExpanded();
        FitTicketContent();
        ApplyApprovedLayout(state, idle);
    }
    #endregion
}
