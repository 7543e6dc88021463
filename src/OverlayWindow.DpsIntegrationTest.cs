/*
 * Runs a smoke-mode self-test of the overlay's DPS pipeline. It drives real polls, rendering,
 * hover lookups, result notifications and clears through scripted fight snapshots served by fake
 * DpsService instances. The test first saves the overlay's settings, fields and timer states,
 * stops the timers and waits out any poll already running. It then checks each step with Require,
 * which throws on the first failure, and restores everything in a finally block whether the checks
 * pass or not. PollFakeService, VisibleRowIds, TargetRowFor and WaitForResultNotification let each
 * check read back what the renderer actually produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Must run on the UI thread of a loaded, visible overlay, because checks read laid-out row
    /// borders, TextBlock texts and notification visibility. It mutates live state, so the saves at
    /// the start and the restores in finally have to cover every field it touches.
    /// </summary>
    internal async Task CleanupDpsIntegrationSelfTest()
    {
        // Rendering and UpdateLayout only give meaningful rows on a shown window, so any other
        // caller gets an exception before any state is changed.
        if (!App.Smoke || !IsLoaded || !IsVisible)
            throw new InvalidOperationException("Cleanup DPS integration requires a visible loaded Smoke overlay");
        int checks = 0;
        // A JSON round-trip gives a deep copy, so the edits to _settings and _settings.Meter below
        // do not alter the saved values that finally copies back.
        var settings = System.Text.Json.JsonSerializer.Deserialize<OverlaySettings>(
            System.Text.Json.JsonSerializer.Serialize(_settings, AppearanceConfig.Json),
            AppearanceConfig.Json)!;
        var originalService = _service;
        var originalCoordinator = SnapshotCoordinator;
        var originalServiceState = _serviceState;
        var originalLastFight = _lastFight;
        var originalLastBoss = _lastBoss;
        var originalCombat = _combat;
        var originalHealthy = _serviceHealthy;
        var originalSummaryFight = _summaryFight;
        // These fields are captured as one tuple and restored by a single deconstruction in
        // finally, so both lists must keep the same order.
        var originalDpsPersistence = (_pinnedTarget, _lastServiceFight, _lastServiceDamage, _dpsClearEpoch,
            _wasActive, _fightEndedAt, _serviceDamageAt, _damageClockFight, _finishedFightId,
            _finishedParticipantDamage, _countedFight, _ordinaryConsumedBoss,
            _ignoreServiceUntilDamage, _ignorePacketCombatUntilDamage);
        var originalResult = LastResultNotification;
        // Copied to an array because _resultNotified is cleared and refilled from this snapshot in
        // finally.
        var notifiedFights = _resultNotified.ToArray();
        // Only timers that were running before the test are restarted in finally.
        var wasTick = _tick?.IsEnabled == true;
        var wasPointer = _pointerTimer.IsEnabled;
        _tick?.Stop();
        _pointerTimer.Stop();
        _drawLater?.Stop();
        while (_polling) await Task.Delay(10);
        // Fixed ids in ascending order, so the sorted party check below expects exactly [selfId,
        // allyId].
        const long selfId = 16450L;
        const long allyId = 16451L;
        const long guestId = 16452L;

        // The own player, 18,000 damage at 1,800 DPS; ally and guest are derived from it with
        // with-expressions, and only guest has InParty false.
        var self = new DpsPlayer(selfId, "CleanupSelf", 4, "Ranger", true, false, 18_000L, 1_800d, 0.5, 18L,
            0d, 1000L, null, null, 0L, 0L, 0d, null, true);
        var ally = self with { Id = allyId, Name = "CleanupAlly", IsSelf = false, Damage = 9_000, Dps = 900 };
        var guest = self with
        {
            Id = guestId, Name = "CleanupGuest", IsSelf = false, InParty = false, Damage = 99_000, Dps = 9_900
        };

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A non-boss fight whose total 126,000 is 18,000 + 9,000 + 99,000 across all three
        // players.
        var mob = new DpsState("cleanup-integration-mob", true, nowMs - 10_000, 10,
            new DpsTarget("Cleanup Slime", 2_400_001L, false, 80, null, false, false, null),
            126_000, [self, ally, guest], 7002, false, null, null);

        try
        {
            SnapshotCoordinator = null;
            // Settings are pinned to fixed values so the checks below do not depend on the user's
            // configuration; finally copies the saved values back.
            _settings.OnlyOverGame = _settings.HideInBossFight = _settings.PreferCombatView = false;
            _settings.OrdinaryMode = true;
            _settings.ShowOtherPlayers = true;
            _settings.GroupOnly = false;
            _settings.DpsRows = 10;
            _settings.DummyCapMinutes = 0;
            _settings.FightSummarySeconds = 12;
            _settings.FightSummary = true;
            _settings.ShowPace = _settings.ActiveDps = _settings.FightSavedToast = false;
            _settings.Meter.SegmentMode = "fight";
            _settings.Meter.MetricMode = "damage";
            _settings.Meter.ShowDamage = _settings.Meter.ShowDps = _settings.Meter.HoverTip = true;
            _settings.Meter.PostFightStats = false;
            _settings.Meter.NameMode = "name";
            _settings.Meter.BossTimelineEnabled = false;
            _settings.Shown["dps"] = _settings.Shown["element-dps"] = true;
            _combat = originalCombat with { Name = self.Name };
            _pinnedTarget = null;
            _lastFight = _lastBoss = null;
            _wasActive = false;
            _ordinaryConsumedBoss = null;
            _finishedFightId = _damageClockFight = _countedFight = null;
            _fightEndedAt = null;
            _ignoreServiceUntilDamage = false;
            // Session totals and the dummy cap start from zero so later checks on OwnDamage and
            // IsFrozen reflect only this test.
            _sessionDps.Reset();
            _dummyCap.Reset();

            // The fake serves the mob with one target row; each using disposes its fake when the
            // method exits.
            using var first = DpsService.StartFake(mob, null, [TargetRowFor(mob, nowMs)]);
            await PollFakeService(first);
            checks++;
            // With ShowOtherPlayers on and GroupOnly off, the non-party guest must still be
            // dropped from an ordinary fight; Order() makes the check independent of the service's
            // player order.
            Require(_serviceState is { Target.IsBoss: false }
                && _serviceState.Players.Select(player => player.Id).Order().SequenceEqual([selfId, allyId]),
                "Integrated ordinary poll did not retain own and confirmed party only");
            Require(VisibleRowIds().SequenceEqual([selfId, allyId]),
                "Actual ordinary renderer omitted party or displayed a nearby guest");
            // Expected total 27,000 is self 18,000 plus ally 9,000, with the guest's 99,000
            // removed from the projection.
            Require(_serviceState!.Players.First(player => player.IsSelf).Damage == self.Damage
                && _serviceState.TotalDamage == 27_000, "Integrated ordinary projection changed damage totals");

            // Same fake, mode off: the check passes when the state is null, has no target, or is a
            // boss, and no rows are drawn.
            _settings.OrdinaryMode = false;
            await PollFakeService(first);
            checks++;
            Require(_serviceState?.Target?.IsBoss != false
                && VisibleRowIds().Length == 0, "Turning ordinary mode off retained a mob result/rows");

            // Hover is pointed straight at the mob, so LatestHover must refuse an encounter the
            // mode no longer shows.
            _hoverPlayer = self.Id; _hoverFight = mob;
            Require(LatestHover() is null, "Mode-off hover retained a hidden normal encounter");

            _settings.OrdinaryMode = true;
            // Boss over 30 s with self at 60,000 damage and 2,000 DPS (60,000 / 30); total 168,000
            // is 60,000 + 9,000 + 99,000, and the guest stays because boss fights keep all three
            // players.
            var boss = mob with
            {
                FightId = "cleanup-integration-boss",
                TargetId = 7001,
                StartedAt = nowMs - 30_000,
                DurationSec = 30,
                Target = new DpsTarget("Cleanup Boss", 2_701_528L, true, 25, null, false, false, null),
                Players = [self with { Damage = 60_000, Dps = 2_000 }, ally, guest],
                TotalDamage = 168_000
            };
            // The mob's row is hit 1 ms after the boss's, yet the live boss must still be the
            // displayed fight.
            using var second = DpsService.StartFake(boss, null,
                [TargetRowFor(boss, nowMs), TargetRowFor(mob, nowMs + 1)]);
            await PollFakeService(second);
            checks++;
            Require(_serviceState?.FightId == boss.FightId
                && _serviceState.Target?.IsBoss == true
                && _serviceState.Players.Length == 3,
                "Ordinary mode or add rows displaced/filtered a live boss");
            Require(_serviceState!.TotalDamage == boss.TotalDamage
                && VisibleRowIds().Length == 3, "Integrated ordinary setting changed existing boss damage/participant rendering");

            // HpPct 0 marks the stopped boss as killed; the dictionary lets the fake answer for
            // target 7003 with the next mob, whose total 100,500 is 1,000 + 500 + 99,000.
            var stopped = boss with { Active = false, StoppedAt = nowMs,
                Target = boss.Target! with { HpPct = 0 } };
            var next = mob with
            {
                FightId = "cleanup-integration-next-mob", TargetId = 7003, StartedAt = nowMs, DurationSec = 1,
                Players = [self with { Damage = 1000, Dps = 1000 },
                    ally with { Damage = 500, Dps = 500 }, guest],
                TotalDamage = 100_500
            };
            using var third = DpsService.StartFake(stopped, new Dictionary<long, DpsState> { [7003] = next },
                [TargetRowFor(stopped, nowMs), TargetRowFor(next, nowMs + 1000)]);
            await PollFakeService(third);
            // Waits up to 2 s, so the notification checks below see the shown window.
            await WaitForResultNotification(stopped.FightId);
            checks++;
            Require(_serviceState?.FightId == next.FightId
                && VisibleRowIds().SequenceEqual([selfId, allyId]),
                "Completed boss prevented actual new ordinary rows");
            // The new mob becomes the live state while _lastBoss must keep the boss's 60,000
            // damage and 30 s.
            Require(_lastBoss is { Active: false } && _lastBoss.FightId == stopped.FightId
                && _lastBoss.Players.First(player => player.IsSelf).Damage == 60_000
                && _lastBoss.DurationSec == 30, "New mob replaced or altered the completed boss result");
            Require(_countedFight == stopped.FightId && _ordinaryConsumedBoss == stopped.FightId,
                "Integrated boss-to-mob transition failed completion bookkeeping");
            var firstResult = LastResultNotification;
            Require(_resultNotified.Contains(stopped.FightId) && firstResult?.IsVisible == true,
                "Integrated boss-to-mob transition lost the enabled final result notification");
            // Polling the same stopped sample again must reuse the existing notification object
            // rather than open a second one.
            await PollFakeService(third);
            Require(ReferenceEquals(firstResult, LastResultNotification)
                && _lastBoss?.FightId == stopped.FightId,
                "Repeated completed-boss sample duplicated/replaced result notification");
            // The click is raised in code; the loop then waits up to 80 × 25 ms for the fake to
            // record which fight's details were requested.
            firstResult!.DetailsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            for (var attempts = 0; attempts < 80 && third.LastPlayerDetailFight != stopped.FightId; attempts++)
                await Task.Delay(25);
            Require(third.LastPlayerDetailFight == stopped.FightId,
                "Result details click selected the subsequent mob instead of displayed boss");
            firstResult.Close();

            // Same stop, but the target keeps the boss's 25 % HP, so it is consumed without
            // replacing _countedFight.
            var abandoned = stopped with { FightId = "cleanup-integration-abandoned", Target = boss.Target };
            using var fourth = DpsService.StartFake(abandoned, new Dictionary<long, DpsState> { [7003] = next },
                [TargetRowFor(abandoned, nowMs), TargetRowFor(next, nowMs + 1000)]);
            await PollFakeService(fourth);
            checks++;
            Require(_ordinaryConsumedBoss == abandoned.FightId && _countedFight == stopped.FightId,
                "Abandoned stop was not consumed once or counted as a boss kill");
            // A sentinel value: if another finalization ran during the next poll it would
            // overwrite this field.
            _finishedFightId = "cleanup-no-second-finalization";
            await PollFakeService(fourth);
            Require(_finishedFightId == "cleanup-no-second-finalization"
                && _serviceState?.FightId == next.FightId,
                "Non-kill completed boss was finalized again during a live mob poll");

            // A training-dummy fight with no start time, 180 s and 18,000 damage at 100 DPS
            // (18,000 / 180).
            var dummy = boss with {
                FightId = "cleanup-integration-dummy", StartedAt = null, DurationSec = 180,
                Target = boss.Target! with { Name = Lang.L("sampleTrainingDummy"), HpPct = 80 },
                Players = [self with { Damage = 18_000, Dps = 100 }],
                TotalDamage = 18_000 };
            // State is set directly instead of polled, so only drawing and the dummy cap act on
            // it.
            _serviceHealthy = true; _serviceState = dummy; _fightEndedAt = null; _lastFight = dummy;
            // A 3-minute cap is 180 s, equal to the fight's duration, so the snapshot freezes at
            // 180 s / 18,000.
            _settings.DummyCapMinutes = 3; _dummyCap.Reset();
            DrawNow(); UpdateLayout();
            _hoverPlayer = self.Id; _hoverFight = dummy;
            var frozen = LatestHover();
            Require(_dummyCap.IsFrozen && frozen is { Fight.DurationSec: 180, Player.Damage: 18_000 },
                "Integrated dummy threshold/hover did not freeze at configured cap");
            // Expected texts are built with the same MeterNumber and Lang formatting the renderer
            // uses.
            Require(_combatRows[self.Id].Damage?.Text == MeterNumber(_settings.Meter, 18_000)
                && _combatRows[self.Id].Dps?.Text == Lang.L("dpsPerSecond", MeterNumber(_settings.Meter, 100)),
                "Dummy visible row did not show the capped snapshot");
            // The fight grows to 240 s and 24,000 damage; the frozen hover and row must stay at
            // 180 s / 18,000.
            _serviceState = dummy with { DurationSec = 240,
                Players = [self with { Damage = 24_000, Dps = 100 }], TotalDamage = 24_000 };
            DrawNow(); UpdateLayout();
            Require(LatestHover() is { Fight.DurationSec: 180, Player.Damage: 18_000, Player.Dps: 100 }
                && _combatRows[self.Id].Damage?.Text == MeterNumber(_settings.Meter, 18_000),
                "Frozen dummy hover drifted from the actual visible row");
            // A 5-minute cap is 300 s, above 240 s, so the freeze lifts and the live 24,000 shows.
            _settings.DummyCapMinutes = 5; DrawNow(); UpdateLayout();
            Require(!_dummyCap.IsFrozen && LatestHover() is { Fight.DurationSec: 240, Player.Damage: 24_000 }
                && _combatRows[self.Id].Damage?.Text == MeterNumber(_settings.Meter, 24_000),
                "Changing 3-to-5 minute cap retained old frozen row/hover");
            // A 1-minute cap shows 60 s, and the expected 400 DPS is 24,000 / 60.
            _settings.DummyCapMinutes = 1; DrawNow();
            Require(_dummyCap.IsFrozen && LatestHover() is { Fight.DurationSec: 60, Player.Dps: 400 },
                "Changing cap to one minute failed common displayed clock/DPS");
            // Zero disables the cap, returning to the uncapped 240 s at 100 DPS.
            _settings.DummyCapMinutes = 0; DrawNow();
            Require(!_dummyCap.IsFrozen && LatestHover() is { Fight.DurationSec: 240, Player.Dps: 100 },
                "Disabling dummy cap did not restore actual row/hover snapshot");
            // Each fixture call must leave the overlay cleared; the call passing true is checked
            // against the mode-off expectation.
            await CleanupClearEpochIntegrationFixture(mob, TargetRowFor(mob, nowMs), 1, false);
            Require(_serviceState is null && _lastBoss is null && _sessionDps.OwnDamage == 0,
                "Late ordinary target response repopulated the cleared overlay/session");
            Require(_ordinaryConsumedBoss is null && !_dummyCap.IsFrozen,
                "Actual local clear retained consumed-boss/dummy state");
            await CleanupClearEpochIntegrationFixture(mob, TargetRowFor(mob, nowMs), 2, false);
            Require(_serviceState is null && _lastFight is null && _lastBoss is null && !_wasActive,
                "Late second target response repopulated the cleared displayed fight");
            await CleanupClearEpochIntegrationFixture(mob, TargetRowFor(mob, nowMs), 2, true);
            DrawNow();
            Require(_serviceState?.Target?.IsBoss != false && _lastFight is null && !_wasActive,
                "Late second target response restored ordinary rows after switching the mode off");
            // Packet combat at 60,000 own damage, then a DPS clear followed by a packet with the
            // same damage, so there is no new damage after the clear.
            _combat = new(self.Name, 4, 7001, 60_000, 90_000, 900, DateTime.Now);
            _serviceState = stopped;
            _lastFight = stopped;
            _serviceHealthy = true;
            await ClearDpsAsync();
            Render(null, null, new ClientNames(), new(self.Name, 4, 7001, 60_000, 90_000, 900, DateTime.Now),
                true, 0, false, false);
            DrawNow(); UpdateLayout();
            Require(DetectedCharacterName == self.Name
                && TargetText.Text != Lang.L("osNoCharacter"),
                "DPS clear plus a no-damage packet lost the character header");
            // Until new damage arrives the rows panel must stay empty even though the character
            // header remains.
            Require(_lastFight is null && _serviceState is null && RowsPanel.Children.Count == 0,
                "DPS clear showed the previous fight before new damage");
            // 60,001 is one more than before the clear, the first post-clear damage, which must
            // clear _ignorePacketCombatUntilDamage.
            Render(null, null, new ClientNames(), new(self.Name, 4, 7001, 60_001, 90_001, 901, DateTime.Now),
                true, 0, false, false);
            DrawNow(); UpdateLayout();
            Require(!_ignorePacketCombatUntilDamage && _combat.OwnDamage == 60_001
                && DetectedCharacterName == self.Name,
                "First post-clear damage did not resume the packet combat view");
            // Simulates a zone change: damage drops to zero while character name and job 4 must
            // survive ClearCombatMeasurements.
            _combat = new(self.Name, 4, 0, 0, 0, 0, DateTime.Now);
            ClearCombatMeasurements();
            Require(DetectedCharacterName == self.Name && _combat.Job == 4 && _combat.OwnDamage == 0,
                "Zone-change combat reset discarded character identity or retained old damage");

            // checks is incremented once per poll-driven stage, five times, not once per Require.
            Console.WriteLine(
                $"Cleanup DPS OVERLAY integration PASSED: {checks} actual poll/render/hover/result/clear checks; ordinary and boss transitions, dummy choices, one result, displayed fight detail, delayed clear generation.");
        }
        finally
        {
            // A notification opened during the test is closed before the saved reference is put
            // back.
            if (!ReferenceEquals(LastResultNotification, originalResult)) LastResultNotification?.Close();
            LastResultNotification = originalResult;
            _resultNotified.Clear();
            foreach (var notified in notifiedFights) _resultNotified.Add(notified);
            // Copies each writable property from the JSON copy onto the live object, so code
            // holding the _settings reference sees restored values.
            foreach (var property in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite))
                property.SetValue(_settings, property.GetValue(settings));
            SnapshotCoordinator = originalCoordinator;
            // Reinstalls the original service in place of the last fake.
            Use(originalService);
            _combat = originalCombat; _serviceState = originalServiceState; _lastFight = originalLastFight;
            _lastBoss = originalLastBoss; _serviceHealthy = originalHealthy; _summaryFight = originalSummaryFight;
            _sessionDps.Reset();
            _dummyCap.Reset();
            (_pinnedTarget, _lastServiceFight, _lastServiceDamage, _dpsClearEpoch, _wasActive, _fightEndedAt,
                _serviceDamageAt, _damageClockFight, _finishedFightId, _finishedParticipantDamage,
                _countedFight, _ordinaryConsumedBoss, _ignoreServiceUntilDamage,
                _ignorePacketCombatUntilDamage) = originalDpsPersistence;
            // Hover fields are cleared rather than restored, so no test fight stays hovered.
            _hoverPlayer = null; _hoverFight = null;
            DrawNow();
            // Timers restart after DrawNow, so the first live tick runs on restored state.
            if (wasTick) _tick?.Start();
            if (wasPointer) _pointerTimer.Start();
        }
    }

    /// <summary>
    /// Throws a plain Exception carrying the failure text; the first failing check aborts the test,
    /// and the caller's finally still restores state.
    /// </summary>
    private static void Require(bool ok, string failure)
    {
        if (!ok) throw new Exception(failure);
    }

    // The service's target row for a fake fight, last hit at the given Unix milliseconds.
    private static DpsTargetRow TargetRowFor(DpsState state, long lastHitMs) => new(
        FightTargetId(state) ?? 0, state.Target!, state.Target!.IsBoss, state.Active, state.DurationSec, state.TotalDamage,
        state.Players.FirstOrDefault(p => p.IsSelf)?.Damage, state.Active, lastHitMs);

    // One real poll against a fake service, then drawn and laid out as the live timer does.
    private async Task PollFakeService(DpsService fake)
    {
        // The fake must be installed before PollService so the poll reads its scripted fight.
        Use(fake);
        await PollService();
        DrawNow();
        UpdateLayout();
    }

    // Ids of the meter rows the renderer placed in the rows panel, top to bottom.
    private long[] VisibleRowIds() => RowsPanel.Children.OfType<FrameworkElement>()
        .Select(e => e as System.Windows.Controls.Border ?? (e as System.Windows.Controls.Panel)?.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault())
        .Select(b => _combatRows.Values.FirstOrDefault(r => ReferenceEquals(r.Border, b))?.Key)
        .OfType<long>().ToArray();

    // Waits up to 2 s for the result notification of the fight to be shown.
    private async Task WaitForResultNotification(string? fightId)
    {
        // Polls in 25 ms steps for at most 80 tries; a null fightId never satisfies the condition,
        // so it waits the full 2 s and returns without throwing.
        for (var i = 0; i < 80 && !(fightId != null && _resultNotified.Contains(fightId) && LastResultNotification?.IsVisible == true); i++)
            await Task.Delay(25);
    }
}
