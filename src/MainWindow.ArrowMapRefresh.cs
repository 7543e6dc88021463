/*
 * Refreshes the cube-direction arrow, the map page and overlay, and the server status dot, and
 * supplies a static ordering policy for boss rows. Each refresh method sets its own busy flag
 * before its first await and clears it in finally, so a call that arrives mid-run returns at once.
 * The arrow and map refreshes both read through ReadNavigationAsync and then call
 * ReleaseNavigationIfUnused. The arrow refresh stores its reading in _lastArrow and pushes it to
 * the overlay before DrawCubeFinder, while the map refresh keeps the last self position as a stale
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AionDropTracker.Services;
using static AionDropTracker.Services.FieldBosses;
using MBrush = System.Windows.Media.Brush;
using Timer = AionDropTracker.Services.FieldBosses.Timer;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    async Task RefreshCubeStatusAsync()
    {
        if (_arrowBusy) return;
        if (!FarmEntitled || !_config.CubesAccepted || !_config.CubeArrow)
        {
            // With the feature off or not entitled, the arrow and overlay direction are cleared
            // and redrawn so no stale arrow stays on screen.
            ReleaseNavigationIfUnused();
            _lastArrow = null;
            _overlay?.SetCubeDirection(null);
            DrawCubeFinder();
            return;
        }
        _arrowBusy = true;
        // The epoch is captured before the await and compared afterwards, so a reading that
        // started under an earlier access session is thrown away.
        long epoch = ProAccessSession.Current.Epoch;
        try
        {
            var cube = _arrowCube;
            NavigationSample navigation = await ReadNavigationAsync(cube?.X, cube?.Y);
            CubeNativePosition.Identity identity = navigation.Identity;
            CubeNativePosition.Position? position = navigation.Position;
            CubeNativePosition.NetworkFix? network;
            bool same;
            // The decoder is locked so OwnId, OwnName and ServerId are read together; if they
            // don't match the native identity, both the native position and the network fix are
            // discarded.
            lock (_capture.Decoder)
                same = CubeNativeProof.Same(identity, new CubeNativePosition.Identity(_capture.Decoder.OwnId,
                    _capture.Decoder.OwnName, _capture.Decoder.ServerId));
            if (!same) position = null;
            network = same ? navigation.Fix : null;
            // Entitlement and settings are checked again because they may have changed while
            // navigation was being read.
            if (!FarmEntitled || epoch != ProAccessSession.Current.Epoch || !_config.CubesAccepted || !_config.CubeArrow)
            {
                _lastArrow = null;
                _overlay?.SetCubeDirection(null);
                DrawCubeFinder();
                return;
            }
            // While ShowCubeAlert(false) runs, _lastArrow holds a reading toward 0,0, preferring
            // the native position over the network fix; it is then replaced with a reading toward
            // the target.
            _lastArrow = position?.Towards(0, 0) ?? CubeNetworkPosition.TryReading(network, identity,
                0, 0, null, DateTimeOffset.UtcNow);
            ShowCubeAlert(false);
            // No target cube gives null; otherwise the native position is used, falling back to
            // the network fix timed at the current UTC moment.
            _lastArrow = _arrowCube is not { } target ? null
                : position is { } at ? at.Towards(target.X, target.Y, target.Z)
                : CubeNetworkPosition.TryReading(network, identity, target.X, target.Y, target.Z,
                    DateTimeOffset.UtcNow);
            // Problem text is produced only when there is no native position; the flag marks a
            // network reading that exists but has no direction.
            string? problem = position is null
                ? CubeArrowStatus.Text(navigation.Status, _lastArrow is { HasDirection: false }) : null;
            _cubeArrowProblem = problem;
            if (_arrowCube is { } c)
                _overlay?.SetCubeDirection(_lastArrow, problem, CubeMinimap.Z3(c.X), CubeMinimap.Z3(c.Y));
            else _overlay?.SetCubeDirection(null);
            DrawCubeFinder();
            CubeLog(position is null
                ? $"native arrow: {navigation.Error}"
                : $"native arrow: ok (PID {navigation.ProcessId}, camera)", true);
        }
        catch (Exception ex)
        {
            // Anything must never be able to crash the capture timer.
            _lastArrow = null;
            _overlay?.SetCubeDirection(null);
            // A failure is reported to the user as the Unavailable state.
            _cubeArrowProblem = CubeArrowStatus.Text(CubeArrowState.Unavailable, false);
            DrawCubeFinder();
            CubeLog($"native arrow: {ex.Message}", true);
        }
        finally
        {
            _arrowBusy = false;
            // Runs on every exit path, including the early return after the epoch check.
            ReleaseNavigationIfUnused();
        }
    }
    private async Task RefreshMapAsync()
    {
        if (_mapBusy || _mapClosed) return;
        // Both flags are read once so the whole pass works from one consistent snapshot.
        bool page = MapPageOpen, overlay = MapOverlayWanted;
        if (!overlay) CloseMapOverlay();
        if (!page && !overlay) return;
        _mapBusy = true;
        try
        {
            var now = DateTime.UtcNow;
            MapSelf? me = null;
            string? why = null;
            if (!FarmEntitled) why = Lang.L("mapPro");
            else if (!_config.MapAccepted) why = Lang.L("mapConsentNeeded");
            else
            {
                NavigationSample navigation = await ReadNavigationAsync(null, null);
                // If the map closed during the await the pass stops here; finally still clears the
                // busy flag.
                if (_mapClosed) return;
                if (navigation.Position is { } p)
                    me = new MapSelf(p.X, p.Y, p.Z,
                        CubeNativePosition.Normalize(p.CameraYaw + 90), true);
                else
                {
                    // A network fix is used only when fresh and carries no heading.
                    if (CubeNativePosition.FreshFix(navigation.Fix, DateTimeOffset.UtcNow) &&
                        navigation.Fix is { } f)
                        me = new MapSelf(f.X, f.Y, f.Z, null, true);
                    why = navigation.Error == "Game not running" && me is null ? Lang.L("mapWaitingHint")
                        : CubeArrowStatus.Text(navigation.Status, me is not null);
                }
            }
            // A missing position reuses the last one for up to 30 seconds, marked not fresh: last
            // seen 20 s ago is reused, 31 s ago is dropped.
            if (me is not null) { _mapSelf = me; _mapSelfAt = now; }
            else if (_mapSelf is { } last && now - _mapSelfAt < TimeSpan.FromSeconds(30) &&
                _config.MapAccepted && FarmEntitled) me = last with { Fresh = false };

            MapWorld? world = MapWorldNow(me, out string worldWhy);
            why ??= worldWhy;
            // A position outside the world, allowing half a unit of margin, is dropped and the
            // waiting hint shown.
            if (world is not null && me is { } own && !world.Contains(own.X, own.Y, world.Unit / 2))
            {
                me = null;
                why ??= Lang.L("mapWaitingHint");
            }
            _mapWorldNow = world;
            if (_mapFocus is { } held)
            {
                // Focus ends once MapFocusFor elapses, or, for a focus with no NPCs, when a fresh
                // self in that same world is within one unit (larger of the X and Y gaps) of any
                // point. With Unit 100, self (500,500) and point (560,430), the gap is 70, so
                // focus is cleared.
                if (now - held.at > MapFocusFor ||
                    held.point.Npcs.Length == 0 && me is { Fresh: true } self &&
                    ReferenceEquals(held.point.World, world) &&
                    held.point.Points.Any(h => Math.Max(Math.Abs(self.X - h.Item1), Math.Abs(self.Y - h.Item2)) <=
                        world!.Unit))
                    _mapFocus = null;
            }

            if (page && _mapPage is not null)
            {
                // The page shows the picked world, else the current world, else a browse world;
                // self is drawn only when the picked world is the current one.
                var picked = _mapPage.Picked ?? world ?? MapBrowseWorld();
                var content = picked is null ? null : MapContentNow(picked);
                var scene = MapScene.Build(MapInput(content, ReferenceEquals(picked, world) ? me : null, false));
                string? pageWhy = world is null && why == Lang.L("mapWaitingHint") ? Lang.L("mapBrowseHint") : why;
                if (picked is not null && content is null && _mapAssets.ContentFailed(picked))
                    pageWhy = Lang.L("mapNoData");
                _mapPage.Update(world, picked, content, scene, me, pageWhy, _mapFocus?.point);
            }

            if (overlay)
            {
                var content = world is null ? null : MapContentNow(world);
                if (world is not null && content is null && _mapAssets.ContentFailed(world))
                    why = Lang.L("mapNoData");
                var scene = MapScene.Build(MapInput(content, me, true));
                ShowMapOverlay(world, scene, me, why);
            }
        }
        catch (Exception ex) { CubeLog($"map: {ex.Message}", true); }
        finally { _mapBusy = false; ReleaseNavigationIfUnused(); }
    }
    private async Task UpdateServer()
    {
        if (_serverChecking) return;
        _serverChecking = true;
        try
        {
            var dh = _dps is null ? null : await _dps.Health();
            // The server counts as online if the DPS health reports the game or the capture stream
            // is active.
            bool ok = (dh?.Game ?? false) || _capture.StreamActive;
            OnlineBox.ToolTip = ok ? Lang.L("cs129") : Lang.L("cs130");
            ServerDot.Fill = (MBrush)FindResource(ok ? "Good" : "Bad");
            HeaderPing.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // On failure the status falls back to the stream state alone.
            OnlineBox.ToolTip = _capture.StreamActive ? Lang.L("cs129") : Lang.L("cs130");
            ServerDot.Fill = (MBrush)FindResource(_capture.StreamActive ? "Good" : "Bad");
            HeaderPingDot.Fill = (MBrush)FindResource("Faint");
        }
        finally { _serverChecking = false; }
    }
}
static class CleanupBossHistoryPolicy
{
    /// <summary>
    /// Schedule alerts are allowed for every group except "worldboss".
    /// </summary>
    internal static bool ScheduleAlertAllowed(string group) => group != "worldboss";

    /// <summary>
    /// Rows sort by stars clamped to 0..5, highest first, then by timers already due, then future
    /// timers, then rows with no timer, then by distance from now. Two 3-star bosses, one due 10 s
    /// ago and one due in 5 s: the overdue one comes first.
    /// </summary>
    internal static IEnumerable<(Boss Boss, Timer? Timer)> OrderRows(
        IEnumerable<(Boss Boss, Timer? Timer)> rows, IReadOnlyDictionary<int, int> stars, DateTimeOffset now) =>
        rows.OrderByDescending(r => Math.Clamp(stars.GetValueOrDefault(r.Boss.Id), 0, 5))
            .ThenBy(r => r.Timer == null ? 2 : r.Timer.At <= now ? 0 : 1)
            .ThenBy(r => r.Timer == null ? 0 : Math.Abs((r.Timer.At - now).TotalSeconds));
}
