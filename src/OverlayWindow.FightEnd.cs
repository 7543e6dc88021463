/*
 * Decides when a tracked fight is over and what follows: end rules based on quiet time, target HP
 * and recorded deaths; a clock that recomputes each player's DPS from start and stop times;
 * boss-kill counting guarded by fight id; and how long fight rows stay visible. FightEnded ties
 * these together. It freezes the last fight's clock, counts a confirmed boss death once through
 * RegisterCompletedBossKill, fetches per-player details and raises the saved toast and summary.
 * The same file also drives the cube alert display, the pulse that keeps the overlay expanded, the
 * drop popup and the throttled redraw. Fields such as _deaths, _countedFight and _lastBoss are
 * shared across these methods.
 */
using System.Linq;
using AionDropTracker.Services;
using Wpf = System.Windows;

namespace AionDropTracker;

public partial class OverlayWindow : Wpf.Window
{
    /// <summary>
    /// Sums the damage of the local player and of party members only. Players whose InParty is null
    /// or false are left out. FightEnded stores the result as _finishedParticipantDamage.
    /// </summary>
    private static long ParticipantDamage(DpsState state) => state.Players.Where(p => p.IsSelf || p.InParty == true).Sum(p => p.Damage);

    private void BossWarning(DpsState boss)
    {
        var alerts = _config.Alerts;
        // Warns at most once per fight id, and only when boss warnings are on, the target's HP is
        // known and at or below the threshold, and at least two players are listed.
        if (!alerts.BossWarn || boss.Target?.HpPct is not { } hp || hp > alerts.BossWarnHp || _warnedFight == boss.FightId || boss.Players.Length < 2) return;
        _warnedFight = boss.FightId;
        // Share is a fraction, so multiplying by 100 compares it with ShareWarn as a percentage;
        // for example, Share 0.04 becomes 4.0 and is listed when ShareWarn is 5. Players for whom
        // Mine is true are skipped, and a missing name falls back to the class name.
        var tanks = boss.Players.Where(p => !Mine(p) && p.Share * 100 <= alerts.ShareWarn).Select(p => $"{p.Name ?? ClassName(p.ClassName)} ({p.Share * 100:0.0}%)").ToList();
        // _warnedFight is already set at this point, so a fight with no low-share players is not
        // checked again.
        if (tanks.Count == 0) return;
        Pulse();
        AlertToast.Show(Lang.L("bwToast", alerts.BossWarnHp, string.Join(", ", tanks)), "worldboss");
    }

    // A fight is over when the target's HP reaches zero, or when no hit has landed
    // for the quiet window (clamped to 3-30 s).
    internal static bool ShouldEndFight(bool active, double? hpPct, double? lastHitAt, long nowMs, int quietSeconds)
    {
        if (!active) return false;
        // HP at or below zero ends the fight even without a hit time; a null HP does not match
        // this pattern.
        if (hpPct is <= 0) return true;
        if (lastHitAt is not { } last) return false;
        // Hit times are in milliseconds. With quietSeconds 60, the clamp gives 30, so the fight
        // ends once 30000 ms have passed since the last hit; a value of 1 becomes 3 s.
        return nowMs - last >= Math.Clamp(quietSeconds, 3, 30) * 1000D;
    }

    // Same rule, measured against the last locally seen damage.
    internal static bool ShouldEndFightFromLocalDamage(bool active, double? hpPct, DateTime? lastDamageAt, DateTime now, int quietSeconds)
    {
        if (!active) return false;
        if (hpPct is <= 0) return true;
        if (lastDamageAt is not { } last) return false;
        // Works on DateTime values, so the clamped seconds are compared with TotalSeconds instead
        // of milliseconds.
        return (now - last).TotalSeconds >= Math.Clamp(quietSeconds, 3, 30);
    }

    // Prefers the service's target unless it names our own player; the packet target is the fallback.
    internal static string? SelectFightTarget(string? serviceTarget, string? packetTarget, string? ownName)
    {
        // A blank service target, or one equal to ownName ignoring case, falls back to the packet
        // target; for example, serviceTarget "Self" with ownName "self" selects packetTarget.
        var target = !string.IsNullOrWhiteSpace(serviceTarget) && !string.Equals(serviceTarget, ownName, StringComparison.OrdinalIgnoreCase) ? serviceTarget : packetTarget;
        // Even the chosen name becomes null unless FightRecordPolicy.KnownTarget accepts it.
        return FightRecordPolicy.KnownTarget(target) ? target : null;
    }

    /// <summary>
    /// A stopped fight is measured up to StoppedAt, so its duration freezes; a running fight keeps
    /// its reported DurationSec as the divisor. Without StartedAt, or when the span is non-finite,
    /// negative or more than an hour beyond DurationSec, the state comes back unchanged. The
    /// divisor is at least one second. Trace: start 70000 and stop 82000 give 12 s, so 600000
    /// damage gives 50000 DPS.
    /// </summary>
    internal static DpsState WithLiveClock(DpsState fight, long nowMs)
    {
        if (fight.StartedAt is not { } started) return fight;
        var seconds = ((fight.StoppedAt ?? nowMs) - started) / 1000D;
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > fight.DurationSec + 3600) return fight;
        var ended = fight.StoppedAt is not null;
        var denominator = ended ? seconds : fight.DurationSec;
        return fight with { DurationSec = denominator, Players = fight.Players.Select(p => p with { Dps = p.Damage / Math.Max(1D, denominator) }).ToArray() };
    }

/// <summary>
/// Throws when the fight clock, row retention or abandon-delay rules give unexpected results;
/// otherwise prints a pass line.
/// </summary>
internal static void FightClockSelfTest()
{
    var me = new DpsPlayer(1, "Self", 13, "Ranger", true, false, 600000, 30000, 1, 10, null, 100000, null, null, 0, 0, 0, null, null, null, null, null, false, null);
    var running = new DpsState("1-70000", true, 70000, 20, new DpsTarget("Boss", 1, true, 30), 600000, [me]);
    var active = WithLiveClock(running, 100000);
    // The duration is frozen at 12 s whatever the now value, which is why applying the clock again
    // at 200000 must still give 12.
    var ended = WithLiveClock(running with { StoppedAt = 82000 }, 160000);
    // Active false without StoppedAt still uses the reported duration, so 20 s and 30000 DPS are
    // kept.
    var paused = WithLiveClock(running with { Active = false }, 160000);
    var belowOneSecond = WithLiveClock(running with { StartedAt = 99500, DurationSec = 0, Players = new[] { me with { Damage = 100 } } }, 100000);
    if (active.DurationSec != 20 || active.Players[0].Dps != 30000 ||
        ended.DurationSec != 12 || ended.Players[0].Dps != 50000 || WithLiveClock(ended, 200000).DurationSec != 12 ||
        paused.DurationSec != 20 || paused.Players[0].Dps != 30000 ||
        belowOneSecond.DurationSec != 0 || belowOneSecond.Players[0].Dps != 100)
        throw new Exception("Common fight clock/death freeze/one-second denominator failed");
    var retentionNow = new DateTime(2026, 10, 19, 12, 0, 0);
    // Expected results: 11 s after the end with a 12 s window keeps rows, and 12 s drops them. A 0
    // s window drops them. always keeps them, even without an end time. neverCombat overrides
    // everything. Hovering keeps them past the window, and 99 is clamped to 60.
    if (!KeepFightRows(false, false, retentionNow, retentionNow.AddSeconds(11), false, 12) || KeepFightRows(false, false, retentionNow, retentionNow.AddSeconds(12), false, 12) ||
        KeepFightRows(false, false, retentionNow, retentionNow.AddSeconds(1), false, 0) || !KeepFightRows(false, true, retentionNow, retentionNow.AddHours(3), false, 0) ||
        !KeepFightRows(false, true, null, retentionNow, false, 0) || KeepFightRows(true, true, retentionNow, retentionNow, true, 60) ||
        !KeepFightRows(false, false, retentionNow, retentionNow.AddSeconds(59), false, 60) || KeepFightRows(false, false, retentionNow, retentionNow.AddSeconds(61), false, 99) ||
        !KeepFightRows(false, false, retentionNow, retentionNow.AddMinutes(5), true, 5))
        throw new Exception("Fight rows retention (0..60 s / always / off / hover) failed");
    if (BossAbandonAfter(2921327) != 30 || BossAbandonAfter(2701528) != BossAbandonSeconds || BossAbandonAfter(null) != BossAbandonSeconds)
        throw new Exception("Boss abandon delay (Ateron 30 s, others 90 s) failed");
    Console.WriteLine("Fight clock PASSED: running pauses, confirmed stoppedAt freeze, inactive duration, common one-second minimum, rows retention, Ateron 30 s");
}

/// <summary>
/// Boss fights end only on a seen death or abandonment; other fights end on the quiet-or-dead
/// signal alone.
/// </summary>
internal static bool ShouldEndFightNow(bool boss, bool died, bool quietOrDead, bool abandoned = false) => boss ? died || abandoned : quietOrDead;

// Awakened Ateron variants are given up after 30 s; every other boss after BossAbandonSeconds.
internal static int BossAbandonAfter(long? npcId) => npcId is { } id && AwakenedAteron.Contains(id) ? 30 : BossAbandonSeconds;

// Remembers when an actor died; entries older than 5 minutes are pruned once the map passes 512.
internal void ObserveDeath(uint id)
{
    var now = DateTime.UtcNow;
    _deaths[id] = now;
    if (_deaths.Count <= 512) return;
    // Stale entries are copied to a list before removal. If every entry is younger than 5 minutes,
    // the map stays above 512.
    foreach (var stale in _deaths.Where(d => (now - d.Value).TotalMinutes > 5).ToList()) _deaths.TryRemove(stale.Key, out _);
}

/// <summary>
/// Uses TargetId when present; otherwise it parses the part of FightId before the first hyphen. For
/// example, "1-70000" gives 1, and a non-numeric prefix gives null.
/// </summary>
internal static long? FightTargetId(DpsState state)
    => state.TargetId ?? (state.FightId?.Split('-')[0] is var prefix && long.TryParse(prefix, out var id) ? id : (long?)null);

// The client did see the boss die (death flag or 0% HP).
private bool TargetDied(DpsState state)
    => state.Target?.HpPct is <= 0
        || (FightTargetId(state) is { } id && _deaths.TryGetValue(id, out var at)
            && (DateTime.UtcNow - at).TotalSeconds < 120
            && (state.StartedAt is not { } started || new DateTimeOffset(at).ToUnixTimeMilliseconds() >= started));

/// <summary>
/// Rows are never kept when there was no combat. always keeps them; otherwise KeepFightResult
/// decides.
/// </summary>
internal static bool KeepFightRows(bool neverCombat, bool always, DateTime? endedAt, DateTime now, bool hovering, int seconds)
    => !neverCombat && (always || KeepFightResult(endedAt, now, hovering, seconds));

/// <summary>
/// An end time is required. Hovering keeps the result indefinitely; otherwise it lasts for seconds
/// clamped to 0–60, so 0 hides it at once.
/// </summary>
internal static bool KeepFightResult(DateTime? endedAt, DateTime now, bool hovering, int seconds)
    => endedAt is { } ended && (hovering || (now - ended).TotalSeconds < Math.Clamp(seconds, 0, 60));

/// <summary>
/// Drives boss states through RunBossCompletionRegressionAsync: active to dead, then abandoned,
/// then unknown-HP stops. It checks that only the confirmed death is counted. The summary duration
/// is zeroed during the run. The finally block restores it, clears fight state and switches back to
/// the original service.
/// </summary>
private async Task VerifyBossCompletionTransition(DpsService original)
{
    var summarySeconds = _settings.FightSummarySeconds;
    _settings.FightSummarySeconds = 0;
    try
    {
        var started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 20000;
        var live = new DpsState("completion-death", true, started, 20, new DpsTarget("Completion boss", 2701528, true, 20), 1000,
            new[] { new DpsPlayer(1, "Self", 13, "Ranger", true, false, 1000, 50, 1, 1, null, 1000, null, null, 0, 0, 0, null, null, null, null, null, false, null) }, 1);
        _countedFight = null;
        var dead = live with { Active = false, StoppedAt = started + 20000, Target = live.Target with { HpPct = 0 } };
        await RunBossCompletionRegressionAsync(live, dead);
        if (_countedFight != dead.FightId || _shownKillId != dead.FightId || _lastBoss is not { Active: false, DurationSec: 20 })
            throw new Exception("Native active-to-inactive stoppedAt/HP-zero completion lost boss kill actions");
        // A second registration of the same completed state must return false, because
        // _countedFight already holds its id.
        if (RegisterCompletedBossKill(dead))
            throw new Exception("Repeated completed boss state counted the same kill twice");
        var counted = _countedFight;
        var abandoned = live with { FightId = "completion-abandon" };
        await RunBossCompletionRegressionAsync(abandoned, abandoned with { Active = false, StoppedAt = started + 20000 });
        var unknown = live with { FightId = "completion-unknown", Target = live.Target with { HpPct = null } };
        await RunBossCompletionRegressionAsync(unknown, unknown with { Active = false, StoppedAt = started + 20000 });
        // The abandoned and unknown stops have StoppedAt but no 0% HP, so _countedFight must still
        // name the dead fight.
        if (_countedFight != counted)
            throw new Exception("StoppedAt without confirmed death counted an abandoned/unknown boss");
        Console.WriteLine("Boss completion integration PASSED: native active-to-inactive HP0/stoppedAt dispatches kill actions; abandoned/unknown stops do not");
    }
    finally
    {
        _settings.FightSummarySeconds = summarySeconds;
        _lastFight = _lastBoss = null; _wasActive = false; _shownKillId = _countedFight = _damageClockFight = _finishedFightId = null; _fightEndedAt = null;
        _lastServiceFight = null;
        Use(original);
    }
}

/// <summary>
/// Counts a kill only for an inactive boss whose death TargetDied confirms and whose non-empty
/// fight id differs from _countedFight, so repeated calls for one fight do nothing. ShowFight gets
/// 0 when the NPC id is missing and a duration truncated to whole seconds. The run counter is
/// skipped when App.Smoke is set.
/// </summary>
private bool RegisterCompletedBossKill(DpsState completed)
{
    if (completed.Active || completed.Target?.IsBoss != true || !TargetDied(completed)
        || string.IsNullOrEmpty(completed.FightId) || _countedFight == completed.FightId) return false;
    _countedFight = completed.FightId;
    _lastBoss = completed;
    ShowFight((int)(completed.Target.NpcId ?? 0), (int)completed.DurationSec, _session?.VendorTotal ?? 0);
    if (!App.Smoke) RunCounter.Killed(_config, completed.Target.Name);
    return true;
}

// The fight just closed: freeze its clock, count a confirmed boss kill and show the summary.
private void FightEnded()
{
    if (_lastFight is { } last)
    {
        // The end time prefers StoppedAt, then the target's recorded death time, then start plus
        // reported duration, then the current time; for example, a start of 70000 with 20 s and no
        // death gives 90000.
        var endedAt = last.StoppedAt ?? (FightTargetId(last) is { } id && _deaths.TryGetValue(id, out var at) ? new DateTimeOffset(at).ToUnixTimeMilliseconds()
            : last.StartedAt is { } started ? started + last.DurationSec * 1000D : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Passing the end time as now freezes the clock at that moment; Active is then forced to
        // false.
        _lastFight = WithLiveClock(last with { StoppedAt = endedAt }, (long)endedAt) with { Active = false };
        // Keeps _lastBoss pointing at the frozen copy, so the kill count and summary use the final
        // numbers.
        if (_lastBoss?.FightId == _lastFight.FightId) _lastBoss = _lastFight;
    }
    // Only a boss whose death is confirmed triggers the expanded view, kill counting, post-fight
    // stats and the summary.
    var isBoss = _lastFight?.Target is { IsBoss: true } && TargetDied(_lastFight);
    if (_settings.ExpandAfterFight && isBoss) _pulseUntil = DateTime.Now.AddSeconds(20);
    _fightEndedAt = DateTime.Now;
    if (_lastFight is not null)
    {
        _finishedFightId = _lastFight.FightId;
        _finishedParticipantDamage = ParticipantDamage(_lastFight);
        if (isBoss)
        {
            RegisterCompletedBossKill(_lastFight);
            LoadPostFightStats(_lastFight);
        }
        var winner = ResolveTargetName(_lastFight.Target, _lastFight.Players.FirstOrDefault(p => p.IsSelf)?.Name) ?? "-";
        // The saved toast is skipped for segment scopes and for fights that
        // FightRecordPolicy.Eligible rejects against the minimum record length.
        if (_settings.FightSavedToast && !SegmentScope && FightRecordPolicy.Eligible(_lastFight, _settings.MinimumRecordSeconds))
            AlertToast.Show(Lang.L("fightSavedToast", TimeSpan.FromSeconds(_lastFight.DurationSec).ToString(@"m\:ss"), winner));
    }
    // The summary appears only when this boss fight matches the last fight id seen from the
    // service.
    if (_settings.FightSummarySeconds > 0 && isBoss && _lastBoss is { } boss && _lastServiceFight == boss.FightId)
        ShowSummary(boss, true);
}

private async Task LoadPostFightStats(DpsState fight)
{
    // Adding to _postStatsRequested fetches each fight id once; a repeated call for the same fight
    // returns immediately.
    if (_service is not { } service || string.IsNullOrEmpty(fight.FightId) || !_postStatsRequested.Add(fight.FightId)) return;
    // Requests every player's details concurrently; null results are dropped, and the rest are
    // cached by fight and player id.
    var details = await Task.WhenAll(fight.Players.Select(async player =>
    {
        var detail = await service.Player(player.Id, fight.FightId);
        return (player.Id, detail);
    }));
    foreach (var (playerId, detail) in details)
        if (detail is not null) _postFightDetails[(fight.FightId, playerId)] = detail;
    // Redraws only if the window is loaded and the service still reports the same fight.
    if (IsLoaded && _serviceState?.FightId == fight.FightId)
        await Dispatcher.InvokeAsync(DrawNow);
}

    /// <summary>
    /// A poll result applies only if the overlay is not disposed and the clear epoch, data mode and
    /// pinned target are unchanged since the poll began.
    /// </summary>
    private bool PollStillCurrent(int epoch, bool ordinary, long? target)
        => !_visualDisposed && epoch == _dpsClearEpoch && ordinary == Ordinary && target == _pinnedTarget;

private bool OwnMeterTabs => _service?.Local == true;
    /// <summary>
    /// Automatic PvP forces the "pvp" scope over the configured one; own tabs exist only for a
    /// local service.
    /// </summary>
    private string MeterScope => _pvpAuto ? "pvp" : _settings.Meter.Scope;
private bool PvpScope => OwnMeterTabs && MeterScope == "pvp";
/// <summary>
/// Segment scopes are "solo", "dungeon" and "pvp", and they count only with the meter's own tabs.
/// </summary>
private bool SegmentScope => OwnMeterTabs && MeterScope is "solo" or "dungeon" or "pvp";

// Data mode: with the meter's own tabs every scope but "boss" is ordinary; otherwise the setting decides.
    private bool Ordinary => OwnMeterTabs ? MeterScope != "boss" : _settings.OrdinaryMode;

    // Cube alert, optionally with a place on the map.
    internal void SetCubeAlert(string? text, CubePlaces.Point? place = null)
    {
        // Pulses only for a new, different text that will actually be shown.
        if (text is not null && text != CubeAlertText.Text && MainWindow.FarmEntitled && _settings.Showing("element-cubes")) Pulse();
        CubeAlert.Visibility = text is null || !MainWindow.FarmEntitled || !_settings.Showing("element-cubes") ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
        CubeAlertText.Text = text ?? "";
        // Clearing the alert also clears the direction readout.
        if (text is null) SetCubeDirection(null);
        _cubePlace = place;
        CubeMap.Visibility = place is null ? Wpf.Visibility.Collapsed : Wpf.Visibility.Visible;
    }
    internal void SetCubeDirection(CubeMinimap.Reading? reading, string? problem = null, double cubeX = 0, double cubeY = 0)
    {
        CubeArrowShape.Visibility = reading is { HasDirection: true } ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        CubeHeight.Update(reading?.HeightMetres);
        // Distances under 5 m use one message, and larger ones another that includes the metres;
        // without a reading, the problem text (or empty) is shown.
        CubeDirectionText.Text = reading is { } value
            ? value.Metres < 5 ? Lang.L("cs417") : Lang.L("cs418", value.Metres)
            : problem ?? "";
        // When a reading has no direction, the problem is appended after a separator.
        if (reading is { } current && !current.HasDirection && !string.IsNullOrWhiteSpace(problem)) CubeDirectionText.Text += " · " + problem;
        // The arrow angle changes only when a direction exists; otherwise it keeps its last value.
        if (reading is { } direction && direction.HasDirection)
            CubeArrowRotation.Angle = CubeNativePosition.Bearing(direction, cubeX, cubeY);
    }

    private void CubeMap_Click(object sender, Wpf.Input.MouseButtonEventArgs e)
    {
        if (_cubePlace is not { } place) return;
        e.Handled = true;
        MainWindow.ShowCubeOnMap(place);
    }

    // Pulse: show the overlay and keep it expanded for ~3 s after the latest event.
    public void Pulse()
    {
        _lastEventAt = DateTime.Now;
        _pulseUntil = DateTime.Now.AddSeconds(3);
        // The overlay is not reopened when the user hid it.
        if (!IsVisible && !_userHidden) Show();
        ApplyExpanded();
    }

    // Drop pickup popup.
    public void ShowDrop(string name, int count, long value, string grade)
    {
        // Drops are ignored without farm entitlement, with popups off, or below the minimum value.
        if (!MainWindow.FarmEntitled || !_settings.DropPopup || value < _settings.DropPopupMinValue) return;
        Pulse();
        _dropPopup = new DropPopupWindow { Owner = this };
        AlertHistory.Record("drop", name + " ×" + count);
        // Places the popup at the overlay's left edge, just below it.
        _dropPopup.Announce(name, count, value, grade, Left, Top + ActualHeight);
    }

    public void RefreshAchievements() => DrawAchievements();

    public void Refresh()
    {
        // Resets cached combat rows, hover fights and the loot view so the next draw rebuilds
        // them.
        _combatRows.Clear(); _hoverRowFights.Clear(); _lootView?.Invalidate();
        // Keep an open settings panel in sync with the current settings.
        if (SettingsPanel.Visibility == Wpf.Visibility.Visible)
        {
            SyncElements();
            _settingUp = true;
            FarmSummaryToggle.IsChecked = _settings.FarmSummary;
            CubeSound.IsChecked = _config.CubeSound;
            _settingUp = false;
        }
        ApplyScale();
        Draw();
        CubeAlert.Visibility = MainWindow.FarmEntitled && _settings.Showing("element-cubes") && CubeAlertText.Text.Length > 0
            ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
    }

    private void Draw()
    {
        // In low-load mode, drawing is skipped while the loaded overlay is hidden or its
        // visibility target is zero, unless ObsFeeding is set.
        if (RenderPolicy.LowLoad && !ObsFeeding && IsLoaded && (!IsVisible || VisibilityController.Target <= 0)) return;
        RenderDiagnostics.OverlayDraws++;
        // Throttle repaints to the refresh interval so we don't redraw every poll.
        var meter = _settings.Meter;
        // Low-spec mode waits at least 500 ms. For example, RefreshMs 250 with the last draw 100
        // ms ago gives a 400 ms wait in low-spec mode and 150 ms otherwise.
        var wait = TimeSpan.FromMilliseconds(meter.LowSpec ? Math.Max(500, meter.RefreshMs) : meter.RefreshMs) - (DateTime.Now - _lastDraw);
        if (wait > TimeSpan.Zero)
        {
            if (_drawLater is null)
            {
                _drawLater = new System.Windows.Threading.DispatcherTimer();
                _drawLater.Tick += (_, _) => { _drawLater.Stop(); DrawNow(); };
            }
            // A running timer is left untouched, so repeated calls within the wait collapse into
            // one deferred draw.
            if (!_drawLater.IsEnabled) { _drawLater.Interval = wait; _drawLater.Start(); }
            return;
        }
        // A due draw cancels any pending timer and paints immediately.
        _drawLater?.Stop(); DrawNow();
    }
}
