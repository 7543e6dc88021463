/*
 * Decides when an overlay fight ends, recomputes each fight's duration and per-player DPS, and
 * runs the end-of-fight steps: it freezes the fight, counts a boss kill, and shows toasts, a
 * summary and per-player details. Deaths recorded by ObserveDeath go into _deaths, and TargetDied,
 * FightEnded and RegisterCompletedBossKill read that map, so a kill can be recognized from a death
 * event as well as from target HP reaching zero. FightEnded freezes _lastFight with WithLiveClock
 * first and then registers the kill, which records the fight id in _countedFight so the same fight
 * id is not counted twice in a row. The cube alert methods set the visibility of the alert, arrow
 * and map button. Draw limits rendering to the configured refresh interval through one reused
 * DispatcherTimer.
 */
using System.Windows;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Adds up damage from the local player and from players with InParty exactly true. For
    /// example, self 600, party member 400 and an outsider 1000 give 1000.
    /// </summary>
    private static long ParticipantDamage(DpsState state) => state.Players.Where(p => p.IsSelf || p.InParty == true).Sum(p => p.Damage);

    /// <summary>
    /// Lists the players who are not covered by Mine and whose share, as a percentage, is at or
    /// below ShareWarn. For example, a Share of 0.04 becomes "Name (4.0%)" against a threshold of
    /// 5. The target's HP must be known and at or below BossWarnHp, and at least two players must
    /// be present.
    /// </summary>
    private void BossWarning(DpsState boss)
    {
        var alert = _config.Alerts;
        if (!alert.BossWarn ||
            boss.Target?.HpPct is not { } hp || hp > alert.BossWarnHp ||
            _warnedFight == boss.FightId || boss.Players.Length < 2)
            return;
        // The fight is marked as warned before the list is built, so a fight with no low
        // contributors is not checked again on later updates.
        _warnedFight = boss.FightId;
        var low = boss.Players
            .Where(p => !Mine(p) && p.Share * 100 <= alert.ShareWarn)
            .Select(p => $"{p.Name ?? ClassName(p.ClassName)} ({p.Share * 100:0.0}%)")
            .ToList();
        if (low.Count == 0) return;
        Pulse();
        AlertToast.Show(Lang.L("bwToast", alert.BossWarnHp, string.Join(", ", low)), "worldboss");
    }

    /// <summary>
    /// Returns true only for an active fight whose HP is at or below zero, or whose last hit is
    /// older than the quiet window clamped to 3..30 s. For example, quietSeconds 60 becomes 30 s,
    /// and now 100000 with a last hit at 69000 gives 31000 ≥ 30000, so the result is true. A null
    /// HP or a null last hit never satisfies its own test.
    /// </summary>
    internal static bool ShouldEndFight(bool active, double? hpPct, double? lastHitAt, long nowMs, int quietSeconds) =>
        active is true
            ? (hpPct is <= 0 || (lastHitAt is { } last && nowMs - last >= Math.Clamp(quietSeconds, 3, 30) * 1000))
            : false;

    /// <summary>
    /// Applies the same rule as ShouldEndFight, but to DateTime timestamps of local damage instead
    /// of millisecond hit times.
    /// </summary>
    internal static bool ShouldEndFightFromLocalDamage(bool active, double? hpPct, DateTime? lastDamageAt, DateTime now, int quietSeconds) =>
        active is true
            ? (hpPct is <= 0 || (lastDamageAt is { } last && (now - last).TotalSeconds >= Math.Clamp(quietSeconds, 3, 30)))
            : false;

    /// <summary>
    /// Uses the service target unless it is blank or equal to the player's own name
    /// (case-insensitive), and otherwise uses the packet target. Only the chosen candidate goes to
    /// KnownTarget, and a rejected candidate yields null.
    /// </summary>
    internal static string? SelectFightTarget(string? serviceTarget, string? packetTarget, string ownName)
    {
        var target = !string.IsNullOrWhiteSpace(serviceTarget) && !string.Equals(serviceTarget, ownName, StringComparison.OrdinalIgnoreCase)
            ? serviceTarget : packetTarget;
        return FightRecordPolicy.KnownTarget(target) ? target : null;
    }

    /// <summary>
    /// Returns the fight unchanged when it has no start time, or when the computed span is
    /// non-finite, negative, or more than an hour past DurationSec. A running fight keeps its
    /// reported DurationSec, so the clock pauses between updates, but DPS is still recomputed. A
    /// stopped fight takes StoppedAt minus StartedAt. The DPS divisor is at least one second.
    /// </summary>
    internal static DpsState WithLiveClock(DpsState fight, long nowMs)
    {
        if (fight.StartedAt is not { } startedAt) return fight;
        var seconds = ((fight.StoppedAt ?? nowMs) - startedAt) / 1000.0;
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > fight.DurationSec + 3600) return fight;
        var duration = fight.StoppedAt is null ? fight.DurationSec : seconds;
        return fight with { DurationSec = duration, Players = fight.Players
            .Select(p => p with { Dps = p.Damage / Math.Max(1.0, duration) })
            .ToArray() };
    }

    /// <summary>
    /// Checks the clock, retention and abandon helpers against fixed values and throws on the first
    /// mismatch.
    /// </summary>
    internal static void FightClockSelfTest()
    {
        DpsPlayer self = new(1, "Self", 13, "Ranger", IsSelf: true, InParty: false, Damage: 600000, Dps: 30000, Share: 1,
            FirstSeenMs: 10, LastSeenMs: 100000);
        DpsState active = new("1-70000", true, 70000, 20, new DpsTarget("Boss", 1, true, 30),
            LastHitAt: 600000, [self]);
        // At now 100000 the fight has no StoppedAt, so its duration stays at 20 and DPS is 600000
        // / 20 = 30000.
        DpsState running = WithLiveClock(active, 100000);
        // 82000 − 70000 gives 12 s and 600000 / 12 = 50000. Applying it again later still gives 12
        // because StoppedAt is fixed.
        DpsState stopped = WithLiveClock(active with { StoppedAt = 82000 }, 160000);
        // An inactive fight without StoppedAt is handled like a running one and keeps 20 s.
        DpsState unknownInactive = WithLiveClock(active with { Active = false }, 160000);
        // The span is 0.5 s and the reported duration is 0, so the divisor floor of one second
        // gives 100 / 1 = 100.
        DpsState future = WithLiveClock(active with { StartedAt = 99500, DurationSec = 0, Players = [self with { Damage = 100 }] }, 100000);
        if (running.DurationSec != 20 || running.Players[0].Dps != 30000 ||
            stopped.DurationSec != 12 || stopped.Players[0].Dps != 50000 ||
            WithLiveClock(stopped, 200000).DurationSec != 12 ||
            unknownInactive.DurationSec != 20 || unknownInactive.Players[0].Dps != 30000 ||
            future.DurationSec != 0 || future.Players[0].Dps != 100)
            throw new Exception("Common fight clock/death freeze/one-second denominator failed");

        // A fixed base time keeps the retention comparisons deterministic.
        var now = new DateTime(2026, 10, 19, 12, 0, 0);
        // A value of 99 clamps to 60, so the rows are gone at 61 s. With 12 s the rows are kept at
        // 11 s and dropped at exactly 12 s.
        if (!KeepFightRows(false, false, now, now.AddSeconds(11), false, 12) ||
            KeepFightRows(false, false, now, now.AddSeconds(12), false, 12) ||   // closed boundary: vanish at exactly N s
            KeepFightRows(false, false, now, now.AddSeconds(1), false, 0) ||     // 0 s = vanish at once
            !KeepFightRows(false, true, now, now.AddHours(3), false, 0) ||       // always = kept indefinitely
            !KeepFightRows(false, true, null, now, false, 0) ||
            KeepFightRows(true, true, now, now, true, 60) ||                     // never in combat
            !KeepFightRows(false, false, now, now.AddSeconds(59), false, 60) ||  // 60 s = last value, 1 min
            KeepFightRows(false, false, now, now.AddSeconds(61), false, 99) ||   // 99 rejected → vanish at 60 s
            !KeepFightRows(false, false, now, now.AddMinutes(5), true, 5))       // hover holds the disappearance
            throw new Exception("Fight rows retention (0..60 s / always / off / hover) failed");
        // Checks that ids in AwakenedAteron give 30 and that other or null ids give
        // BossAbandonSeconds.
        if (BossAbandonAfter(2921327) != 30 || BossAbandonAfter(2701528) != BossAbandonSeconds || BossAbandonAfter(null) != BossAbandonSeconds)
            throw new Exception("Boss abandon delay (Ateron 30 s, others 90 s) failed");
        Console.WriteLine("Fight clock PASSED: running pauses, confirmed stoppedAt freeze, inactive duration, common one-second minimum, rows retention, Ateron 30 s");
    }

    /// <summary>A boss fight ends on target death or abandonment; any other fight ends on quiet or death.</summary>
    internal static bool ShouldEndFightNow(bool boss, bool died, bool quietOrDead, bool abandoned = false) =>
        boss ? died || abandoned : quietOrDead;

    /// <summary>
    /// Returns 30 seconds for ids in AwakenedAteron, and BossAbandonSeconds for any other id or for
    /// null.
    /// </summary>
    internal static int BossAbandonAfter(long? npcId) => npcId is { } id && AwakenedAteron.Contains(id) ? 30 : BossAbandonSeconds;

    /// <summary>Records when an entity died; once the map grows large, entries older than five minutes are pruned.</summary>
    internal void ObserveDeath(uint id)
    {
        // Stores UTC time because TargetDied compares it with UtcNow and converts it to Unix
        // milliseconds.
        var now = DateTime.UtcNow;
        _deaths[id] = now;
        // Pruning runs only above 512 entries and removes only entries older than five minutes, so
        // the map can stay above 512 when all its entries are recent.
        if (_deaths.Count > 512)
            foreach (var old in _deaths.Where(d => (now - d.Value).TotalMinutes > 5).ToList())
                _deaths.TryRemove(old.Key, out _);
    }

    /// <summary>Kills are counted by the target's entity id — constant for the fight while the HUD instance id
    /// rotates and the name may be masked. Falls back to instanceId "npcId-ms".</summary>
    internal static long? FightTargetId(DpsState state) =>
        state.TargetId ?? (state.FightId?.Split('-') is [{ } first, ..] && long.TryParse(first, out var id) ? id : null);

    /// <summary>
    /// Without HP ≤ 0, the fight needs a death recorded for its target id within the last 120 s and
    /// no earlier than the fight's start. This keeps a death from an earlier fight against the same
    /// entity from counting. A null StartedAt compares against 0 and accepts any time.
    /// </summary>
    private bool TargetDied(DpsState state) =>
        state.Target?.HpPct is <= 0 ||
        (FightTargetId(state) is { } tid &&
         _deaths.TryGetValue(tid, out var at) &&
         (DateTime.UtcNow - at).TotalSeconds < 120 &&
         new DateTimeOffset(at).ToUnixTimeMilliseconds() >= (state.StartedAt ?? 0));

    /// <summary>Rows return to the indicator only when a combat segment has actually ended.
    /// Every nonzero value is a timed visible window. Zero disappears immediately; always keeps
    /// the rows; hovering holds them while the fight result is kept.</summary>
    internal static bool KeepFightRows(bool neverCombat, bool always, DateTime? endedAt, DateTime now, bool hovering, int seconds) =>
        !neverCombat && (always || KeepFightResult(endedAt, now, hovering, seconds));
    /// <summary>
    /// Requires an end time. Hovering keeps the result indefinitely; otherwise it is kept while the
    /// elapsed time is under seconds clamped to 0..60. A value of 0 keeps nothing, because no
    /// elapsed time is below zero.
    /// </summary>
    internal static bool KeepFightResult(DateTime? endedAt, DateTime now, bool hovering, int seconds) =>
        endedAt is { } end && (hovering || (now - end).TotalSeconds < Math.Clamp(seconds, 0, 60));

    /// <summary>Feeds fake active-to-inactive transitions through the update path: a confirmed death counts once,
    /// stops without a confirmed death do not count.</summary>
    private async Task VerifyBossCompletionTransition(DpsService original)
    {
        // Setting this to zero stops ShowSummary from firing for the injected fights. The finally
        // block restores the value.
        var savedSummary = _settings.FightSummarySeconds;
        _settings.FightSummarySeconds = 0;
        try
        {
            // The start is set 20 s in the past so the fake fight passes TargetDied's start-time
            // check and has a plausible span.
            long started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 20_000;
            DpsState live = new("completion-death", true, started, 20, new DpsTarget("Completion boss", 2701528, true, 20), 1000,
                [new DpsPlayer(1, "Self", 13, "Ranger", IsSelf: true, InParty: false, Damage: 1000, Dps: 50, Share: 1, FirstSeenMs: 1, LastSeenMs: 1000)], TargetId: 1);
            // Clears the counter so the first injected kill can register.
            _countedFight = null;
            DpsState dead = live with { Active = false, StoppedAt = started + 20_000, Target = live.Target with { HpPct = 0 } };
            // Passes the live state and then its ended form with HP 0 to DpsCupdated.
            await DpsCupdated(live, dead);
            if (_countedFight != dead.FightId || _shownKillId != dead.FightId || _lastBoss is not { Active: false, DurationSec: 20 })
                throw new Exception("Native active-to-inactive stoppedAt/HP-zero completion lost boss kill actions");
            // Calling again with the same fight id must return false, because _countedFight
            // already holds that id.
            if (RegisterCompletedBossKill(dead)) throw new Exception("Repeated completed boss state counted the same kill twice");
            var counted = _countedFight;

            // HP stays at 20 and no death is supplied, so this stop must not count.
            DpsState abandoned = live with { FightId = "completion-abandon" };
            await DpsCupdated(abandoned, abandoned with { Active = false, StoppedAt = started + 20_000 });
            // HP is unknown and no death is supplied, so this stop must not count either.
            DpsState unknown = live with { FightId = "completion-unknown", Target = live.Target with { HpPct = null } };
            await DpsCupdated(unknown, unknown with { Active = false, StoppedAt = started + 20_000 });
            if (_countedFight != counted)
                throw new Exception("StoppedAt without confirmed death counted an abandoned/unknown boss");
            Console.WriteLine("Boss completion integration PASSED: native active-to-inactive HP0/stoppedAt dispatches kill actions; abandoned/unknown stops do not");
        }
        finally
        {
            // Restores the setting and clears every fight field the test touched, so the fake
            // fights do not show up afterwards. The original service is then passed back to Use.
            _settings.FightSummarySeconds = savedSummary;
            _lastFight = _lastBoss = null;
            _wasActive = false;
            _shownKillId = _finishedFightId = _countedFight = _damageClockFight = null;
            _fightEndedAt = null;
            _lastServiceFight = null;
            Use(original);
        }
    }

    /// <summary>
    /// Counts the kill only for an ended boss fight whose target died, that has a non-empty id, and
    /// whose id differs from _countedFight. It returns true only on that first registration.
    /// </summary>
    private bool RegisterCompletedBossKill(DpsState completed)
    {
        if (completed.Active || completed.Target?.IsBoss != true || !TargetDied(completed) ||
            string.IsNullOrEmpty(completed.FightId) || _countedFight == completed.FightId) return false;
        _countedFight = completed.FightId;
        _lastBoss = completed;
        // A null NpcId is passed to ShowFight as 0.
        ShowFight((int)(completed.Target.NpcId ?? 0), (int)completed.DurationSec, 0);
        if (!App.Smoke) RunCounter.Killed(_config, completed.Target.Name);  // smoke builds run repeatedly; keep it from polluting the real ledger
        return true;
    }

    /// <summary>Called when the fight clock stops: freezes the last fight, counts a boss kill once,
    /// shows the fight-saved toast and, when configured, the summary.</summary>
    private void FightEnded()
    {
        if (_lastFight is { } last)
        {
            // The stop time comes from the fight's own StoppedAt, then from the recorded death
            // time of the target, then from StartedAt plus the duration. When StartedAt is null
            // the sum is null, and the current time is used.
            var stoppedAt = last.StoppedAt
                ?? (FightTargetId(last) is { } tid && _deaths.TryGetValue(tid, out var at)
                    ? new DateTimeOffset(at).ToUnixTimeMilliseconds()
                    : last.StartedAt + last.DurationSec * 1000.0 ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Using the stop time as "now" freezes the duration at the stop time minus the start
            // time. The fight is then marked inactive.
            _lastFight = WithLiveClock(last with { StoppedAt = stoppedAt }, (long)stoppedAt) with { Active = false };
            // Keeps _lastBoss pointing at the frozen copy when both refer to the same fight.
            if (_lastBoss?.FightId == _lastFight.FightId) _lastBoss = _lastFight;
        }
        bool killed = _lastFight?.Target is { IsBoss: true } && TargetDied(_lastFight);
        if (_settings.ExpandAfterFight && killed)
            _pulseUntil = DateTime.Now.AddSeconds(20);  // after a boss kill: expand for post-fight work
        // This timestamp starts the retention window that KeepFightResult measures.
        _fightEndedAt = DateTime.Now;
        if (_lastFight is { } Fight)
        {
            _finishedFightId = Fight.FightId;
            _finishedParticipantDamage = ParticipantDamage(Fight);
            if (killed)
            {
                // The return value is ignored because the method itself refuses a second count for
                // the same id.
                RegisterCompletedBossKill(Fight);
                // Per-player details, off the UI thread and joined by entity ID.
                _ = LoadPostFightStats(Fight);
            }
            var displayName = ResolveTargetName(Fight.Target, Fight.Players.FirstOrDefault(p => p.IsSelf)?.Name);
            // The duration is formatted as m:ss, so 75 s shows as "1:15".
            if (_settings.FightSavedToast && !SegmentScope && FightRecordPolicy.Eligible(Fight, _settings.MinimumRecordSeconds))
                AlertToast.Show(Lang.L("fightSavedToast", TimeSpan.FromSeconds(Fight.DurationSec).ToString(@"m\:ss"), displayName));
        }
        // The summary appears only when summary seconds are above zero, the boss was killed, and
        // _lastBoss is the fight the service last reported.
        if (_settings.FightSummarySeconds > 0 && killed && _lastBoss is { } fightEnd && _lastServiceFight == fightEnd.FightId)
            ShowSummary(fightEnd, show: true);
    }

    /// <summary>After a boss kill, fetches each player's detail off the UI thread and keys it by fight and entity ID.</summary>
    private async Task LoadPostFightStats(DpsState fight)
    {
        // Adding to _postStatsRequested makes the fetch run once per fight id. Without a service
        // or a fight id, nothing is requested.
        if (_service is not { } service || string.IsNullOrEmpty(fight.FightId) || !_postStatsRequested.Add(fight.FightId)) return;
        // Requests every player's detail at once and waits for all of them.
        var results = await Task.WhenAll(fight.Players.Select(async player =>
            (id: player.EntityId,
             detail: await service.TargetDetailAsync(player.EntityId))));
        // Null replies are skipped, so those players have no stored detail.
        foreach (var (id, detail) in results)
            if (detail != null) _postFightDetails[(fight.FightId, id)] = detail;
        // Repaint now that the replies landed.
        if (IsLoaded && _serviceState?.FightId == fight.FightId)
            await Dispatcher.InvokeAsync(DrawNow);
    }

    /// <summary>A delayed poll may apply only while the window lives and the clear epoch, mode and pinned target are unchanged.</summary>
    private bool PollStillCurrent(int epoch, bool ordinary, long? target) =>
        !_visualDisposed && epoch == _dpsClearEpoch && ordinary == Ordinary && target == _pinnedTarget;

    /// <summary>True when the service is the local meter, which owns the scope tabs.</summary>
    private bool OwnMeterTabs => _service is { Local: true };
    /// <summary>Solo and dungeon tabs scope the meter to a segment. Ordinary follows the boss tab on the local meter,
    /// otherwise the ordinary-mode setting.</summary>
    private bool SegmentScope => OwnMeterTabs && _settings.Meter.Scope is "solo" or "dungeon";
    /// <summary>
    /// On the local meter, every scope except "boss" is ordinary. Otherwise the ordinary-mode
    /// setting decides.
    /// </summary>
    private bool Ordinary => OwnMeterTabs
        ? _settings.Meter.Scope != "boss"
        : _settings.OrdinaryMode;

    // ---- periodic work ----

    internal void SetCubeAlert(string? text, Services.CubePlaces.Point? place = null)
    {
        // Pulses only when the text changes and the alert is allowed to show.
        if (text != null && text != CubeAlertText.Text && MainWindow.FarmEntitled && _settings.Showing("element-cubes")) Pulse();
        CubeAlert.Visibility = text is null || !MainWindow.FarmEntitled || !_settings.Showing("element-cubes") ? Visibility.Collapsed : Visibility.Visible;
        CubeAlertText.Text = text ?? "";
        // Clearing the alert clears the direction readout too.
        if (text is null) SetCubeDirection(null);
        _cubePlace = place;
        // The map button depends only on whether a place was given, not on entitlement.
        CubeMap.Visibility = place is null ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void SetCubeDirection(Services.CubeMinimap.Reading? reading, string? problem = null, double cubeX = 0, double cubeY = 0)
    {
        // The arrow is visible only when the reading has a direction.
        CubeArrowShape.Visibility = reading is { HasDirection: true } ? Visibility.Visible : Visibility.Collapsed;
        CubeHeight.Update(reading?.HeightMetres);
        // Under 5 m one fixed string is shown; otherwise the distance goes into the cs418 string.
        // With no reading, the problem text or an empty string is shown.
        CubeDirectionText.Text = reading is { } known ? known.Metres < 5 ? Lang.L("cs417") : Lang.L("cs418", known.Metres) : problem ?? "";
        if (reading is { HasDirection: false } && !string.IsNullOrWhiteSpace(problem)) CubeDirectionText.Text += " · " + problem;
        // The angle changes only when a direction exists, so a hidden arrow keeps its previous
        // angle.
        if (reading is { } direction && direction.HasDirection)
            CubeArrowRotation.Angle = Services.CubeNativePosition.Bearing(direction, cubeX, cubeY);
    }

    private void CubeMap_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Without a place the click is left unhandled.
        if (_cubePlace is not { } place) return;
        e.Handled = true;
        MainWindow.ShowCubeOnMap(place);
    }

    /// <summary>
    /// Opens a 3-second expanded window and brings the overlay back unless the user hid it.
    /// </summary>
    public void Pulse()
    {
        _lastEventAt = DateTime.Now;
        _pulseUntil = DateTime.Now.AddSeconds(3);
        if (!IsVisible && !_userHidden) Show();
        ApplyExpanded();
    }

    public void ShowDrop(string name, int count, long value, string grade)
    {
        if (!MainWindow.FarmEntitled || !_settings.DropPopup || value < _settings.DropPopupMinValue) return;
        Pulse();
        // Each drop creates a new popup and replaces the reference. Owner ties the popup to the
        // overlay.
        _dropPopup = new DropPopupWindow { Owner = this };
        AlertHistory.Record("drop", name + " ×" + count);
        // Places the popup at the overlay's left edge, just below its bottom.
        _dropPopup.Announce(name, count, value, grade, Left, Top + ActualHeight);
    }

    public void RefreshAchievements() => DrawAchievements();

    /// <summary>
    /// Clears cached rows and the loot view so the next draw rebuilds them.
    /// </summary>
    public void Refresh()
    {
        _combatRows.Clear();
        _hoverRowFights.Clear();
        _lootView?.Invalidate();
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            SyncElements();
            // _settingUp is raised only while these checkbox values are assigned in code.
            _settingUp = true;
            FarmSummaryToggle.IsChecked = _settings.FarmSummary;
            CubeSound.IsChecked = _config.CubeSound;
            _settingUp = false;
        }
        ApplyScale();
        Draw();
        // Recomputes the cube alert's visibility with the same gates as SetCubeAlert, using the
        // text already shown.
        CubeAlert.Visibility = MainWindow.FarmEntitled && _settings.Showing("element-cubes") && CubeAlertText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Draws now, or once the refresh interval since the last draw has passed.</summary>
    private void Draw()
    {
        // In low-load mode a hidden or fully faded overlay skips the draw without scheduling a
        // later one.
        if (RenderPolicy.LowLoad && IsLoaded && (!IsVisible || VisibilityController.Target <= 0))
        {
            return;
        }

        RenderDiagnostics.OverlayDraws++;

        var meter = _settings.Meter;
        // The wait is the interval minus the time since the last draw, and low-spec mode raises
        // the interval to at least 500 ms. For example, RefreshMs 200 in low-spec mode becomes
        // 500, and a last draw 120 ms ago leaves a 380 ms wait.
        var wait = TimeSpan.FromMilliseconds(meter.LowSpec ? Math.Max(500, meter.RefreshMs) : meter.RefreshMs) - (DateTime.Now - _lastDraw);
        if (wait > TimeSpan.Zero)
        {
            if (_drawLater is null)
            {
                // The timer is created once and reused. Each tick stops it before drawing, so it
                // fires only once per scheduling.
                _drawLater = new DispatcherTimer();
                _drawLater.Tick += (_, _) => { _drawLater.Stop(); DrawNow(); };
            }
            // A pending timer is not rescheduled, so repeated calls within the wait merge into one
            // draw.
            if (!_drawLater.IsEnabled) { _drawLater.Interval = wait; _drawLater.Start(); }
            return;
        }
        // Stops any pending timer so an immediate draw is not followed by a duplicate.
        _drawLater?.Stop();
        DrawNow();
    }
}
