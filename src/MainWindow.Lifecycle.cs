/*
 * On close, ends the farm session unless replaying and stops timers, the overlay and the meter. It
 * waits up to three seconds, ignoring errors, for the meter to shut down before disposing capture
 * and other services.
 */
using System;
using System.Windows;

namespace AionDropTracker;

public partial class MainWindow
{
    protected override void OnClosed(System.EventArgs e)
    {
        if(!_replaying) CompleteFarmSession(false);
        foreach(var timer in _lifetimeTimers)
            timer.Stop();
        _lifetimeTimers.Clear();
        _expiryTimer?.Stop();
        _overlay?.Close();
        CloseNavigation(true);
        StopDps();
        try { _dpsShutdown.Wait(TimeSpan.FromSeconds(3)); } catch { }
        _capture.Dispose(); _discord.Dispose();
        _bossShare.Dispose();
        base.OnClosed(e);
        if (!App.Smoke) Application.Current.Shutdown();
    }
}
