/*
 * Runs one poll of the local combat service and turns its replies into the meter's display state,
 * the fight-end decision and the boss-summary timing. The user's settings are captured before the
 * first await. After every await, PollStillCurrent compares that captured view with the current
 * one, and the poll stops if a clear or a mode change happened meanwhile. The chosen state then
 * passes through filters that may null it out: a missing target, no own or party damage, an
 * unknown name, a pending clear, or an already finished fight. Local clocks then decide when a
 * live fight ends, and a finished fight is kept on screen for a limited, hover-pausable window.
 * Draw runs in the finally block, so it runs after every poll, including polls that stop early.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using AionDropTracker.Models;
using AionDropTracker.Services;
using UI = AionDropTracker.Rendering.OverlayUi;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>Polls the local combat service once and updates the meter state.</summary>
    private async Task PollOnce()
    {
        // The _polling flag stops overlapping polls, because a timer tick can arrive while an
        // earlier poll is still awaiting the service.
        if (_polling || _service == null) return;
        // These values are copied before any await so later checks compare against the settings
        // this poll started with. SegmentScope is copied but is not part of the PollStillCurrent
        // check.
        int pollClearEpoch = _dpsClearEpoch;
        bool pollOrdinary = Ordinary;
        bool pollSegmentScope = SegmentScope;
        long? pollPinnedTarget = _pinnedTarget;
        _polling = true;
        try
        {
            DpsViewSnapshot? snapshot = SnapshotCoordinator?.Current;
            // A coordinator that has no snapshot yet is polled once. With no coordinator at all,
            // every read below falls through to a direct service call.
            if (SnapshotCoordinator is not null && snapshot is null)
            {
                await SnapshotCoordinator.PollAsync();
                snapshot = SnapshotCoordinator.Current;
            }

            DpsHealth health = snapshot?.Health ?? await _service.Health();
            if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;
            // Only a Capture value of exactly "ok" counts as healthy. Ping is reported only while
            // healthy.
            _serviceHealthy = health.Capture == "ok";
            _servicePing = _serviceHealthy ? health.PingMs : null;

            // Session DPS accumulates over all retained encounters.
            if (_serviceHealthy && pollOrdinary && !pollSegmentScope)
            {
                try
                {
                    DpsTargetRow[] allTargets = await _service.TargetsAll();
                    if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;
                    // A failed session fetch is swallowed so that session totals simply miss one
                    // sample and the rest of the poll still runs.
                    _sessionDps.Observe(allTargets);
                }
                catch (HttpRequestException) { }
            }

            // An enriched whole-encounter sample carries both the display state
            // and any boss kill that completed since the last poll.
            DpsOverlaySample? poll = _serviceHealthy && pollOrdinary && !pollSegmentScope
                                     ? await _service.OverlaySample(true, pollPinnedTarget)
                                     : null;
            // The sample is requested only in ordinary whole-encounter mode. In segment scope it
            // stays null and cannot report a completed boss.
            if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;

            // Register each completed boss once, even when a newer encounter
            // has already become current.
            if (poll?.CompletedBoss is { } completedBoss && completedBoss.FightId != _ordinaryConsumedBoss)
            {
                // _ordinaryConsumedBoss remembers the last registered fight id, so a boss the
                // service keeps reporting across polls is registered once.
                _ordinaryConsumedBoss = completedBoss.FightId;
                _lastFight = completedBoss;
                _lastServiceFight = completedBoss.FightId;
                _lastBoss = completedBoss;
                _fightEndedAt = DateTime.Now;
                FightEnded();
                RegisterCompletedBossKill(completedBoss);
            }

            // The meter state comes from the scope the user chose.
            DpsState? state = !_serviceHealthy
                              ? null
                              : pollSegmentScope
                                ? await _service.StateScope(_settings.Meter.Scope)
                                : poll is not null
                                  ? poll.DisplayState
                                  : _pinnedTarget is { } pinned
                                    ? await _service.State(pinned)
                                    : snapshot is not null
                                      ? snapshot.State
                                      : await _service.State();

            // A segment total without a real NPC target is labelled with the
            // scope name.
            if (pollSegmentScope && state?.Target is { } activeScopeTarget &&
                activeScopeTarget.NpcId is null or <= 0)
            {
                // Only the "solo" scope gets the solo label. Any other scope value falls back to
                // the dungeon label.
                string label = _settings.Meter.Scope == "solo"
                    ? "ovScopeSolo" : "ovScopeDungeon";
                state = state with
                {
                    Target = activeScopeTarget with { Name = Lang.L(label) }
                };
            }
            // A state with no target, or with damage from neither the player nor the party, is
            // treated as nothing to show.
            if (state is not null &&
                (state.Target is null || !FightRecordPolicy.HasOwnOrPartyDamage(state)))
                state = null;
            DpsTarget? target = state?.Target;
            if (target is not null)
            {
                // The self player's current name is passed to ResolveTargetName along with the
                // target.
                string? previous = state!.Players
                    .FirstOrDefault(p => p.IsSelf)?.Name;
                string? resolved = ResolveTargetName(target, previous);
                // A target is dropped only when both checks fail: the resolved name is not known
                // and there is no positive NPC id. For example, NpcId 0 with an unknown name
                // yields null, while NpcId 5 keeps the state.
                if (!FightRecordPolicy.KnownTarget(resolved) && target.NpcId is null or <= 0)
                {
                    state = null;
                }
                else
                {
                    state = state with { Target = target with { Name = resolved } };
                }
            }

            if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;
            // After a clear, service data stays hidden until an active fight shows either a
            // different fight id or more total damage than the baseline recorded at the clear.
            if (_ignoreServiceUntilDamage)
            {
                if (state is { Active: true } &&
                    (state.FightId != _clearBaselineFight || state.TotalDamage > _clearBaselineDamage))
                    _ignoreServiceUntilDamage = false;
                else state = null;
            }

            // Suppress a finished fight that the service still reports until
            // new own or party damage arrives.
            if (state is not null && state.FightId == _finishedFightId &&
                ParticipantDamage(state) <= _finishedParticipantDamage)
                state = null;

            // The filtered state is published here. The sections below may still replace it with a
            // settled end state or a retained copy.
            _serviceState = state;

            // --- Timeline probe + poll, for the active boss fight -------------
            if (_serviceState is { Active: true } boss &&
                boss.Target is { IsBoss: true } eliteTarget &&
                eliteTarget.NpcId is { } npc &&
                _settings.Meter.BossTimelineEnabled && !App.Smoke)
            {
                // Bind this request to the encounter's game NPC id.
                int nextTimelineBoss = (int)Math.Clamp(npc, 0L, int.MaxValue);
                // The timeline is reloaded when the boss NPC changes or the fight differs from
                // _timelineProbeFight. That field is set later in the boss-report probe, so a
                // fight loads once and is not reloaded on following polls. Clamping keeps the cast
                // safe: an NPC id above int.MaxValue becomes int.MaxValue, and a negative id
                // becomes 0.
                if (_timelineBossId != nextTimelineBoss ||
                    _timelineProbeFight != boss.FightId)
                {
                    _timelineBossId = nextTimelineBoss;
                    // Old timeline data is cleared before the await so a draw during the fetch
                    // never pairs a new boss with the previous boss's cues.
                    _bossTimeline = [];
                    _observedBossCasts = [];
                    _spokenTimelineCues.Clear();
                    BossTimelineSkill[] bossTimeline = await FightInsights.BossTimeline(npc);
                    if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget))
                        return;
                    _bossTimeline = bossTimeline;
                    try
                    {
                        // "current" is passed when the fight has no id.
                        DpsBossCast[] casts = await _service.BossCasts(boss.FightId ?? "current");
                        if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget))
                            return;
                        _observedBossCasts = casts;
                    }
                    catch { /* observed casts are a live decoration only */ }
                }
            }

            // --- Fight leg: local monotonic boundaries ------------------------
            if (_serviceState is { Active: true } live)
            {
                // fighting starts as the live state and is replaced with a stopped copy if the
                // fight is judged over.
                DpsState fighting = live;
                DateTime now = DateTime.Now;

                // A new fight restarts the local damage clock; otherwise the
                // clock moves whenever participant damage changes.
                if (!string.Equals(_damageClockFight, fighting.FightId, StringComparison.Ordinal))
                {
                    // The first poll of a new fight restarts the damage clock and drops any
                    // ended-fight result or hover pause left from the previous one.
                    _damageClockFight = fighting.FightId;
                    _serviceDamageAt = now;
                    _fightEndedAt = null;
                    _fightSummaryHoverPaused = false;
                    _lastFight = null;
                }
                else if (_lastFight is not { } prior ||
                         ParticipantDamage(prior) != ParticipantDamage(fighting))
                {
                    // Here _lastFight is the previous poll's copy of this fight, so the clock
                    // moves only when participant damage changed between polls.
                    _serviceDamageAt = now;
                }

                // When the target last took a hit, from the service's target rows.
                double? targetDeadSec = null;
                try
                {
                    // Boss fights read the current target rows, and other fights read all rows.
                    // Only boss fights fall back to the row marked current when no row matches the
                    // fight id.
                    IReadOnlyList<DpsTargetRow> targetRows = fighting.Target?.IsBoss == true
                        ? await _service.Targets()
                        : await _service.TargetsAll();
                    if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;
                    DpsTargetRow? targetRow = targetRows.FirstOrDefault(t => t.FightId == fighting.FightId)
                               ?? (fighting.Target?.IsBoss == true
                                   ? targetRows.FirstOrDefault(t => t.Current)
                                   : null);
                    targetDeadSec = targetRow?.LastHitAt;
                }
                catch (HttpRequestException) { }
                if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;

                bool bossDead = TargetDied(fighting);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Segment-scope views never end a fight locally. They show whatever the service
                // reports.
                if (!pollSegmentScope)
                {
                    bool isBoss = fighting.Target?.IsBoss ?? false;
                    // Idleness can come from either source: the service's last-hit time, or the
                    // local clock of the last participant-damage change.
                    bool idleStop = ShouldEndFight(fighting.Active, fighting.Target?.HpPct, targetDeadSec, nowMs,
                                        _settings.FightEndIdleSeconds) ||
                                    ShouldEndFightFromLocalDamage(fighting.Active, fighting.Target?.HpPct,
                                        _serviceDamageAt, now, _settings.FightEndIdleSeconds);
                    // Abandonment uses a per-NPC threshold measured from the local damage clock.
                    bool abandoned = _serviceDamageAt is { } damageAt &&
                        (now - damageAt).TotalSeconds >= BossAbandonAfter(fighting.Target?.NpcId);
                    if (ShouldEndFightNow(isBoss, bossDead, idleStop, abandoned))
                    {
                        // The end instant uses the first of these that is available: the service's
                        // stop time, the recorded death time of the fight target, start plus
                        // duration, or now. For example, StartedAt 1,000,000 ms with DurationSec
                        // 42.5 gives 1,042,500.
                        double endAt = fighting.StoppedAt
                                       ?? (FightTargetId(fighting) is { } fightTarget
                                           && _deaths.TryGetValue(fightTarget, out DateTime died)
                                           ? new DateTimeOffset(died).ToUnixTimeMilliseconds()
                                           : fighting.StartedAt is { } started ? started + fighting.DurationSec * 1000
                                           : nowMs);
                        fighting = WithLiveClock(fighting with { StoppedAt = endAt }, nowMs);
                        // The finished fight id and its participant damage feed the suppression
                        // check earlier in later polls. The fight stays hidden until more
                        // participant damage arrives.
                        _finishedFightId = fighting.FightId;
                        _finishedParticipantDamage = ParticipantDamage(fighting);
                        // Settled terminal snapshot: keep the exact end instant.
                        _serviceState = fighting with { Active = false };
                        _lastFight = _serviceState;
                    }
                }
            }

            // --- Boss-report probe --------------------------------------------
            // _timelineProbeFight gates one probe per fight.
            if (_serviceState is { Active: true } ctx &&
                ctx.FightId is { } fid && fid != _timelineProbeFight)
            {
                // The probe field is set before the request, so each fight id is probed at most
                // once. After a non-404 failure, TimelineSupported stays null for that fight.
                _timelineProbeFight = fid;
                TimelineSupported = null;
                _activeTimeline = null;
                long? selfId = ctx.Players.FirstOrDefault(p => p.IsSelf)?.Id;
                if (selfId is { } sp)
                {
                    try
                    {
                        DpsTimeline timeline = await _service.Timeline(fid, sp);
                        if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget))
                            return;
                        _activeTimeline = timeline;
                        TimelineSupported = true;
                    }
                    catch (HttpRequestException ex)
                        when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // 404: no timeline for this fight.
                        if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget))
                            return;
                        // A 404 means the service has no timeline for this fight. Other errors
                        // fall to the empty catch.
                        TimelineSupported = false;
                    }
                    catch { /* Transient failure. */ }
                }
            }

            if (!PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget)) return;
            // Because && binds tighter than ||, a pulse fires on a new active fight id or on
            // growth of an active fight's total damage.
            if (_serviceState is { Active: true } tracked && tracked.FightId != _lastServiceFight ||
                _serviceState is { Active: true } grown && grown.TotalDamage > _lastServiceDamage)
                Pulse();
            _lastServiceFight = _serviceState?.FightId;
            _lastServiceDamage = _serviceState?.TotalDamage ?? 0;

            // Per-boss summary: hold the report until the boss stops taking damage.
            if (_serviceState is { Active: true } bossState &&
                bossState.Target is { IsBoss: true })
            {
                // A boss fight id different from the last boss starts a fresh summary cycle. The
                // shown-ids are cleared so this fight can summarise.
                if (_lastBoss?.FightId != bossState.FightId)
                {
                    // A new boss fight has begun.
                    HideSummary();
                    _shownKillId = null; // allow this fresh fight to summarise
                    _shownQuietId = null;
                    _bossQuietSince = DateTime.Now;
                }
                else if (bossState.TotalDamage > _bossDamage)
                {
                    // Re-arm the "fight ended" delay on every fresh hit so the
                    // summary only shows once the boss has stopped taking damage.
                    _bossQuietSince = DateTime.Now;
                    // A new hit hides a visible summary only if it is not a defeat summary.
                    if (!_summaryDefeated && SummaryPanel.Visibility == Visibility.Visible)
                    {
                        HideSummary();
                        _shownQuietId = null;
                    }
                }
                // _bossDamage is the baseline for the next poll's hit detection.
                _bossDamage = bossState.TotalDamage;
                _lastBoss = bossState;
                BossWarning(bossState);
            }
            else if (_lastBoss is not null &&
                     _shownKillId != _lastBoss.FightId && _shownQuietId != _lastBoss.FightId &&
                     _bossQuietSince == DateTime.MinValue && SummaryPanel.Visibility != Visibility.Visible)
            {
                // Quiet window for a boss fight that ended without a summary yet.
                _bossQuietSince = DateTime.Now;
            }

            // Retain the last fight briefly after the service stops reporting it.
            if (_serviceState is { Active: true })
            {
                // While active, _lastFight follows the live state and any end time is cleared. An
                // inactive state replaces it only when it is the same fight.
                _lastFight = _serviceState;
                _fightEndedAt = null;
            }
            else if (_serviceState is { Active: false } endedState &&
                     endedState.FightId == _lastFight?.FightId)
            {
                _lastFight = endedState;
            }
            bool serverFightActive = _serviceState?.Active == true;
            bool wasFightActive = _wasActive;
            // FightEnded runs on the active-to-inactive transition, unless an end time was already
            // set, for example by a completed boss kill.
            if (wasFightActive && !serverFightActive && _fightEndedAt is null)
                FightEnded();

            // Hovering pauses the result retention clock.
            bool hoverPause = _hover || _pointerIsInside == true;
            // A pause applies only once a result exists to retain.
            bool pausedFightResult = hoverPause &&
                _fightEndedAt is not null;
            if (pausedFightResult)
            {
                _fightSummaryHoverPaused = true;
            }
            else if (_fightSummaryHoverPaused && !hoverPause)
            {
                // Leaving the overlay restarts the retention window from now, so the full display
                // time counts after the hover ends.
                _fightEndedAt = DateTime.Now;
                _fightSummaryHoverPaused = false;
            }

            // Keep a stopped encounter's rows for the whole display window,
            // then drop it once that window elapses.
            bool keepFightRows = KeepFightRows(_settings.NeverCombatView,
                _settings.FightInfoAlways, _fightEndedAt, DateTime.Now,
                hoverPause, _settings.FightInfoSeconds);
            // While rows are kept, the last fight is shown marked active so it keeps drawing like
            // a live fight. Outside ordinary mode, only boss fights are retained.
            if (!serverFightActive && _lastFight is not null &&
                (Ordinary || _lastFight.Target?.IsBoss == true) && keepFightRows)
            {
                _serviceState = _lastFight with { Active = true };
            }
            else if (_fightEndedAt is not null && !_settings.FightInfoAlways &&
                     !KeepFightResult(_fightEndedAt, DateTime.Now, false,
                         _settings.FightInfoSeconds))
            {
                // Once the result window lapses, and results are not set to show always, all
                // retained fight data is dropped together.
                _serviceState = null;
                _lastFight = null;
                _fightEndedAt = null;
            }

            // Completion is judged from the live fight before the retained
            // copy above was substituted.
            _wasActive = state is { Active: true } && _fightEndedAt is null;
        }
        catch
        {
            // A failure is recorded as unhealthy only if this poll is still current, so a stale
            // poll cannot wipe newer state.
            if (PollStillCurrent(pollClearEpoch, pollOrdinary, pollPinnedTarget))
            {
                _serviceHealthy = false;
                _serviceState = null;
                _servicePing = null;
            }
        }
        finally
        {
            // The flag is released and the overlay redrawn on every exit path, including the early
            // returns.
            _polling = false;
            if (IsVisible) Draw();
        }
    }
}
