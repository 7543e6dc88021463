/*
 * Runs an end-to-end check of paid-feature gating in fixture mode, and holds the routine that
 * tears paid state down. EntitlementSelfTest drives the real window: it switches licence answers
 * through ApplyLicence, feeds kills and cubes through Tick and ReceiveCube, and throws on the
 * first failed expectation. RevokePaidFeatures is what the licence paths call when entitlement is
 * lost; it pauses farm counting, drops cube and gathering state, closes paid windows and refreshes
 * the overlay and OBS feeds.
 */
using System.Windows;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow {
    internal async System.Threading.Tasks.Task EntitlementSelfTest() {
        if (!App.EntitlementTest) throw new System.InvalidOperationException("Entitlement fixture mode required");
        // Lifetime timers are stopped so nothing runs between the scripted steps; every Tick below
        // is called by hand.
        foreach (var timer in _lifetimeTimers) timer.Stop();
        await VerifyGatheringFreeForTest();
        // The fixture config claims a valid licence, so this passes only if that stored flag alone
        // leaves FarmEntitled false.
        if (!_config.LicenseValid || FarmEntitled) throw new System.Exception("Forged valid settings granted PRO");
        // Without entitlement, each page in this list must show the ProLock panel, and each page
        // in the next list must hide it.
        foreach (int free in new[] { 1, 2, 3, 6, 7, 12 }) {
            Page(free);
            if (ProLock.Visibility != Visibility.Visible) throw new System.Exception($"FREE page {free} omitted its lock");
        }
        foreach (int paid in new[] { 8, 11, 13, 14, 16 }) {
            Page(paid);
            if (ProLock.Visibility == Visibility.Visible) throw new System.Exception($"FREE page {paid} was locked");
        }
        // Consent is set on, so a cube received without entitlement must still leave _cubes empty
        // and CubesAccepted true.
        _config.CubeSound = false; _config.CubesAccepted = true; CubesAccept.IsChecked = true;
        var cube = new PacketDecoder.Cube(900001, 1200001, true, 0, 0, 0, "near", System.DateTime.Now, false);
        ReceiveCube(cube);
        if (_cubes.Count != 0 || !_config.CubesAccepted) throw new System.Exception("FREE cubes worked or saved consent was lost");
        _session = new AionDropTracker.Services.FarmSession { Name = "Entitlement fixture" }; _paused = false;
        // Counting is backdated two seconds, so any counting that ran during Tick would leave
        // Seconds above zero.
        _countingSince = System.DateTime.Now.AddSeconds(-2);
        _incoming.Enqueue(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.Kill, System.DateTime.Now, "Fixture", 0, 0, 1));
        Tick();
        if (_session.Seconds != 0 || _session.KillCount != 0) throw new System.Exception("FREE farm counters continued");
        // A valid answer with no end date grants access, and the same session must now count the
        // queued kill once.
        ApplyLicence(new AionDropTracker.Services.License.Answer(true, null, "test", null));
        _paused = false;
        _incoming.Enqueue(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.Kill, System.DateTime.Now, "Fixture", 0, 0, 1));
        Tick();
        if (!FarmEntitled || _session.KillCount != 1) throw new System.Exception("Authorized farm did not work");
        ReceiveCube(cube);
        if (_cubes.Count != 1) throw new System.Exception("PRO cube pipeline stopped working");
        StartDps();
        if (_dps == null) throw new System.Exception("Fake DPS service missing");
        // The PvP window is opened here only so the revocation below can be checked for closing
        // it.
        var open = new PvpWindow(_dps, _icons) { Owner = this }; open.Show();
        VerifyGatheringProWindowsForTest();
        // Revocation must close the PvP window and gathering UI, pause counting, drop cubes and
        // keep saved consent, while the DPS meter keeps running.
        ApplyLicence(new AionDropTracker.Services.License.Answer(false, null, null, "revoked"));
        if (_gatherMenu != null || _gatherCard != null) throw new System.Exception("Revocation left gathering arrows/menu open");
        _incoming.Enqueue(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.Kill, System.DateTime.Now, "Fixture", 0, 0, 1));
        Tick();
        if (FarmEntitled || !_paused || open.IsVisible || _session.KillCount != 1 || _cubes.Count != 0 || !_config.CubesAccepted) throw new System.Exception("Revocation left a paid window or farm counter running");
        if ((await _dps.State()).TotalDamage <= 0) throw new System.Exception("FREE DPS stopped after PRO revocation");
        // The grant below ends 250 ms from now and the wait is 300 ms, so by the time OBS state is
        // fetched the grant has lapsed and no cards may be listed.
        long expiry = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!_obs.Start(45711)) throw new System.Exception("Isolated OBS listener could not start");
        ApplyLicence(new AionDropTracker.Services.License.Answer(true, expiry + 250, "test", null, null, false, null, expiry));
        _obs.Show(new[] { ("Fixture", "Paid value") }, 85, 100); _paused = false;
        await System.Threading.Tasks.Task.Delay(300);
        using (var http = new System.Net.Http.HttpClient()) using (var state = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(new System.Uri(new System.Uri(_obs.Address), "state")))) {
            if (state.RootElement.GetProperty("cards").GetArrayLength() != 0) throw new System.Exception("OBS exposed paid cards after grant expiry");
        }
        _obs.Stop();
        _incoming.Enqueue(new AionDropTracker.Services.LogEvent(AionDropTracker.Services.LogEventKind.Kill, System.DateTime.Now, "Fixture", 0, 0, 1));
        Tick();
        if (FarmEntitled || !_paused || _session.KillCount != 1) throw new System.Exception("Expired farm kept counting");
        await VerifyGatheringFreeForTest();
        System.Console.WriteLine("Entitlement integration PASSED: FREE/PRO navigation, forged config, counters, cubes/consent, revoke/expiry, PvP close, OBS expiry and FREE DPS verified.");
    }

    /// <summary>
    /// Pausing and moving _countingSince to now stops the farm counters, and any time measured from
    /// it restarts at the revocation.
    /// </summary>
    private void RevokePaidFeatures() {
        _paused = true;
        _countingSince = System.DateTime.Now;
        _incomingCubes.Clear(); _cubes.Clear(); _cubeNotes.Clear(); _cubeOpenedUntil = System.DateTime.MinValue;
        _overlay?.SetCubeAlert(null); _overlay?.SetCubeDirection(null, null, 0, 0); _overlay?.SetDuel(null);
        _arrowCube = null; _lastArrow = null; CloseNavigation(false); CloseGatheringCard(); CloseGatherMenu();
        _gatherRadar?.Reset(); _gatherNotified.Clear(); _gatherPrevious = null; _gatherPid = 0; _gatherLostPosition = true;
        // The window list is copied first because closing a window removes it from
        // Application.Current.Windows during the loop.
        foreach (Window w in System.Linq.Enumerable.ToArray(System.Windows.Application.Current.Windows.Cast<Window>())) {
            if (w is PvpWindow or FightHistoryWindow or FightCompareWindow
                || w is ProgressWindow or TodaySummaryWindow or CombatAssistWindow or GoalWindow) w.Close();
        }
        // The switch is disabled and both feeds are pushed so the overlay and OBS drop what was
        // just cleared.
        FarmOverlaySwitch.IsEnabled = false; FeedOverlay(); FeedObs();
    }
}
