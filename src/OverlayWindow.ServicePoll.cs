/*
 * Polls the combat service once per call and turns its answer into the overlay's fight state. It
 * picks a state source from the meter mode, filters it, runs fight-end detection, then updates
 * boss summaries, timeline data and how long the last fight stays on screen. Mode values are
 * captured before the first await, and each later await is followed by a PollStillCurrent check so
 * a poll that has gone stale stops before writing results. The _polling flag keeps polls from
 * overlapping, and the finally block always releases it and redraws.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker
{
    public partial class OverlayWindow
    {
        internal async Task PollService()
        {
            // Returning while _polling is set keeps a slow poll from running alongside the next
            // timer tick.
            if (_polling || _service == null) return;
            // PvP auto-show is requested only when this window owns the meter tabs, the setting is
            // on, the scope is not already pvp and the service reports PvP combat.
            _pvpAuto = OwnMeterTabs && _settings.Meter.PvpAutoShow && _settings.Meter.Scope != "pvp" && _service.PvpFighting();
            // These values are captured once so every later PollStillCurrent check compares
            // against what this poll started with.
            var epoch = _dpsClearEpoch;
            var ordinary = Ordinary;
            var segment = SegmentScope;
            var pvp = PvpScope;
            var pinTarget = _pinnedTarget; 
            _polling = true; try {
                var snap = SnapshotCoordinator?.Current;
                // A coordinator that exists but has no snapshot yet is polled once; without a
                // coordinator, or if it still yields nothing, health comes straight from the
                // service.
                if (SnapshotCoordinator != null && snap == null)
                {
                    await SnapshotCoordinator.PollAsync();
                    snap = SnapshotCoordinator.Current;
                }
                var health = snap?.Health;
                if (health == null)
                    health = await _service.Health();
                if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                _serviceHealthy = health.Capture == "ok";
                // Ping is kept only while capture reports "ok", so an unhealthy service shows no
                // stale latency.
                _servicePing = _serviceHealthy ? health.PingMs : null;
                // Session DPS is fed only in ordinary, non-segment mode; a network error here is
                // swallowed so the rest of the poll still runs.
                if (_serviceHealthy && ordinary && !segment)
                    try
                    {
                        var allTargets = await _service.TargetsAll();
                        if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                        _sessionDps.Observe(allTargets);
                    }
                    catch (HttpRequestException) { }

                DpsOverlaySample? sample = _serviceHealthy && ordinary && !segment
                    ? await _service.OverlaySample(true, pinTarget)
                    : null;
                if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                var completedBoss = sample?.CompletedBoss;
                // A completed boss is handled once per FightId: _ordinaryConsumedBoss stops the
                // same sample from ending the fight and registering the kill again on later polls.
                if (completedBoss != null && completedBoss.FightId != _ordinaryConsumedBoss)
                {
                    _ordinaryConsumedBoss = completedBoss.FightId;
                    _lastFight = completedBoss;
                    _lastServiceFight = completedBoss.FightId;
                    _lastBoss = completedBoss;
                    _fightEndedAt = DateTime.Now;
                    FightEnded();
                    RegisterCompletedBossKill(completedBoss);
                }
                // Source order: unhealthy gives null, segment scopes ask for the scope state, then
                // the overlay sample, then a pinned target, then the snapshot, and only last a
                // fresh State call.
                var state = _serviceHealthy
                    ? segment
                        ? await _service.StateScope(MeterScope)
                        : sample != null
                            ? sample.DisplayState
                            : _pinnedTarget is long exact
                                ? await _service.State(exact)
                                : snap != null ? snap.State : await _service.State()
                    : null;
                // Segment scopes without an npc target are labelled with the scope's own name.
                if (segment && !pvp && state?.Target is { } scopeTarget && scopeTarget.NpcId is not > 0L)
                    state = state with { Target = scopeTarget with { Name = Lang.L(_settings.Meter.Scope == "solo" ? "ovScopeSolo" : "ovScopeDungeon") } };
                // A state with no target is dropped, and outside PvP so is one where neither the
                // player nor the party did damage.
                if (state != null && (state.Target == null || !pvp && !FightRecordPolicy.HasOwnOrPartyDamage(state)))
                    state = null;
                if (!pvp)
                {
                    var cur = state?.Target;
                    if (cur != null)
                    {
                        // The target name is resolved with the self player's name; an unknown name
                        // is kept only when the target has a positive NpcId.
                        var displayTarget = ResolveTargetName(cur, state.Players.FirstOrDefault(p => p.IsSelf)?.Name);
                        if (!FightRecordPolicy.KnownTarget(displayTarget) && cur.NpcId is not > 0L)
                            state = null;
                        else
                            state = state with { Target = cur with { Name = displayTarget } };
                    }
                }
                if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                // After a clear, service data stays hidden until an active fight shows a different
                // FightId or more total damage than the recorded baseline, and then the flag is
                // dropped.
                if (_ignoreServiceUntilDamage)
                {
                    if (state?.Active == true && (state.FightId != _clearBaselineFight || state.TotalDamage > _clearBaselineDamage))
                        _ignoreServiceUntilDamage = false;
                    else
                        state = null;
                }
                // A fight that was already finished locally stays hidden unless its participant
                // damage grows past the amount recorded when it ended.
                if (state != null && state.FightId == _finishedFightId && ParticipantDamage(state) <= _finishedParticipantDamage)
                    state = null;
                _serviceState = state;

                if (state?.Active == true && state.Target is { IsBoss: true } bossNow && bossNow.NpcId is long npcNow
                    && _settings.Meter.BossTimelineEnabled && !App.Smoke)
                {
                    // The npc id is clamped into int range, so a negative id becomes 0 and one
                    // above int.MaxValue becomes int.MaxValue.
                    var bid = (int)Math.Clamp(npcNow, 0, int.MaxValue);
                    if (_timelineBossId != bid || _timelineProbeFight != state.FightId)
                    {
                        // Timeline, casts and spoken cues are reset before the fetch, so a stale
                        // poll that returns early leaves empty data rather than the previous
                        // boss's.
                        _timelineBossId = bid;
                        _bossTimeline = [];
                        _observedBossCasts = [];
                        _spokenTimelineCues.Clear();
                        var bossTimeline = await FightInsights.BossTimeline(npcNow);
                        if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                        _bossTimeline = bossTimeline;
                        try
                        {
                            // A fight without an id asks for "current"; any failure leaves the
                            // cast list empty.
                            var bossCasts = await _service.BossCasts(state.FightId ?? "current");
                            if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                            _observedBossCasts = bossCasts;
                        }
                        catch { }
                    }
                }
                if (state is { Active: true })
                {
                    var fighting = state;
                    var now = DateTime.Now;
                    // A new FightId restarts the damage clock and clears end time, hover pause and
                    // last fight; for the same fight the clock moves only when participant damage
                    // changed.
                    if (!string.Equals(_damageClockFight, fighting.FightId, StringComparison.Ordinal))
                    {
                        _damageClockFight = fighting.FightId;
                        _serviceDamageAt = now;
                        _fightEndedAt = null;
                        _fightSummaryHoverPaused = false;
                        _lastFight = null;
                    }
                    else if (_lastFight is not { } damaged || ParticipantDamage(damaged) != ParticipantDamage(fighting))
                        _serviceDamageAt = now;
                    double? serverHitSeen = null;
                    try
                    {
                        // Boss fights search Targets and fall back to the row marked Current;
                        // other fights search TargetsAll by target id. The row's LastHitAt feeds
                        // the idle check below.
                        var hunts = fighting.Target?.IsBoss == true
                            ? await _service.Targets()
                            : await _service.TargetsAll();
                        if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                        var hotTarget = hunts.FirstOrDefault(TargetMatches);
                        if (hotTarget == null && fighting.Target?.IsBoss == true)
                            hotTarget = hunts.FirstOrDefault(t => t.Current);
                        serverHitSeen = hotTarget?.LastHitAt;
                    }
                    catch (HttpRequestException) { }
                    if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;

                    var died = TargetDied(fighting);
                    var observedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Segment scopes never end a fight here; otherwise the end comes from idle
                    // time since the server hit or local damage, from the target dying, or from
                    // boss abandonment after BossAbandonAfter seconds without new damage.
                    if (!segment)
                    {
                        if (ShouldEndFightNow(fighting.Target?.IsBoss ?? false, died,
                                ShouldEndFight(fighting.Active, fighting.Target?.HpPct, serverHitSeen, observedMs,
                                               _settings.FightEndIdleSeconds)
                                || ShouldEndFightFromLocalDamage(fighting.Active, fighting.Target?.HpPct,
                                               _serviceDamageAt, now, _settings.FightEndIdleSeconds),
                                _serviceDamageAt is { } dAt
                                    && (now - dAt).TotalSeconds >= BossAbandonAfter(fighting.Target?.NpcId)))
                        {
                            // End time falls back from StoppedAt to the recorded death time to
                            // start plus duration, e.g. StartedAt 1,000,000 with DurationSec 42.5
                            // gives 1,042,500, and finally to the current time.
                            var endedMs = fighting.StoppedAt ?? (FightTargetId(fighting) is long fid && _deaths.TryGetValue(fid, out var when)
                                ? new DateTimeOffset(when).ToUnixTimeMilliseconds()
                                : fighting.StartedAt is double sm ? sm + fighting.DurationSec * 1000d : observedMs);
                            fighting = WithLiveClock(fighting with { StoppedAt = endedMs }, observedMs);
                            // The finished id and damage recorded here are what the suppression
                            // check above compares against on later polls.
                            _finishedFightId = fighting.FightId;
                            _finishedParticipantDamage = ParticipantDamage(fighting);
                            _serviceState = fighting with { Active = false };
                            _lastFight = _serviceState;
                        }
                    }
                }

                // Timeline support is probed once per active FightId: a 404 marks it unsupported,
                // other failures or a missing self player leave it null.
                if (_serviceState is { Active: true } timelineFight && timelineFight.FightId is { } timelineFightId
                    && timelineFightId != _timelineProbeFight)
                {
                    _timelineProbeFight = timelineFightId;
                    TimelineSupported = null;
                    _activeTimeline = null;
                    var meId = timelineFight.Players.FirstOrDefault(p => p.IsSelf)?.Id;
                    if (meId is long me)
                        try
                        {
                            var activeTimeline = await _service.Timeline(timelineFightId, me);
                            if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                            _activeTimeline = activeTimeline;
                            TimelineSupported = true;
                        }
                        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                            TimelineSupported = false;
                        }
                        catch { }
                }
                if (!PollStillCurrent(epoch, ordinary, pinTarget)) return;
                // Pulse fires only for an active fight that is new or whose total damage rose
                // since the last poll.
                if (_serviceState?.Active == true && (_serviceState.FightId != _lastServiceFight || _serviceState.TotalDamage > _lastServiceDamage))
                    Pulse();
                _lastServiceFight = _serviceState?.FightId;
                _lastServiceDamage = _serviceState?.TotalDamage ?? 0;
                if (_serviceState is { Active: true, Target.IsBoss: true })
                {
                    // A new boss fight hides the summary and resets shown ids; more damage on the
                    // same boss restarts the quiet timer and hides a visible summary unless it
                    // shows a defeat.
                    if (_lastBoss?.FightId != _serviceState.FightId)
                    {
                        HideSummary();
                        _shownKillId = null; _shownQuietId = null;
                        _bossQuietSince = DateTime.Now;
                    }
                    else if (_serviceState.TotalDamage > _bossDamage)
                    {
                        _bossQuietSince = DateTime.Now;
                        if (!_summaryDefeated && SummaryPanel.Visibility == Visibility.Visible) { HideSummary(); _shownQuietId = null; }
                    }
                    _bossDamage = _serviceState.TotalDamage;
                    _lastBoss = _serviceState;
                    BossWarning(_serviceState);
                }
                else if (_lastBoss is not null && _shownKillId != _lastBoss.FightId && _shownQuietId != _lastBoss.FightId
                                && _bossQuietSince == DateTime.MinValue && SummaryPanel.Visibility != Visibility.Visible)
                    _bossQuietSince = DateTime.Now;
                if (_serviceState?.Active == true)
                {
                    _lastFight = _serviceState;
                    _fightEndedAt = null;
                }
                else if (_serviceState is { Active: false } ended && ended.FightId == _lastFight?.FightId)
                {
                    _lastFight = ended;
                }
                var active = _serviceState?.Active == true;
                // The active-to-inactive edge without a recorded end time is treated as the fight
                // ending.
                if (_wasActive && !active && _fightEndedAt == null) FightEnded();
                var hovered = _hover || (_pointerIsInside ?? false);
                // While the pointer is over the overlay the summary countdown is paused, and
                // leaving restarts the end time from that moment.
                if (_fightEndedAt != null && hovered) _fightSummaryHoverPaused = true;
                else if (_fightSummaryHoverPaused && !hovered)
                {
                    _fightEndedAt = DateTime.Now;
                    _fightSummaryHoverPaused = false;
                }
                var keep = KeepFightRows(_settings.NeverCombatView, _settings.FightInfoAlways, _fightEndedAt, DateTime.Now, hovered, _settings.FightInfoSeconds);
                // A kept last fight is shown as active so its rows stay drawn, but only in
                // ordinary mode or for boss fights; an expired result clears state, last fight and
                // end time.
                if (!active && _lastFight is not null && (Ordinary || _lastFight.Target?.IsBoss == true) && keep)
                    _serviceState = _lastFight with { Active = true };
                else if (_fightEndedAt != null && !_settings.FightInfoAlways
                         && !KeepFightResult(_fightEndedAt, DateTime.Now, false, _settings.FightInfoSeconds))
                {
                    _serviceState = null; _lastFight = null; _fightEndedAt = null;
                }
                // This uses the filtered state from before end detection, so the next poll can see
                // the transition to inactive.
                _wasActive = state is { Active: true } && _fightEndedAt is null;
            } catch { if (PollStillCurrent(epoch, ordinary, pinTarget)) { _serviceHealthy = false; _serviceState = null; _servicePing = null; } }
            finally { _polling = false; if (IsVisible) Draw(); }
        }
        // The service's target row for the fight being polled, matched by its target id.
        private bool TargetMatches(DpsTargetRow t) => _serviceState is { } fight && FightTargetId(fight) == t.Id;
    }
}
