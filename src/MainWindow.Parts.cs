/*
 * Runs the periodic farm tick and the session buttons. Tick drains the queued cubes and log
 * events. With no session, while paused or without entitlement, events still reach Discord, pet
 * tracking and the overlay but are not counted. Otherwise the elapsed whole seconds go into the
 * session, and each event is applied to the PvP and session totals, added to the recent-event list
 * and sent on before the views refresh. Start, pause and stop share the _session, _paused and
 * _countingSince state, and events queued while counting is off are thrown away when counting
 * resumes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow
{
    private void TopSite_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so that it does not also reach handlers on parent elements.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: TopLine { ItemId: var id } }) OpenSite($"items/{id}");
    }
    private void EventSite_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: Happening { HasLink: true } row }) OpenSite(row.Link);
    }
    private void DetailSite_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: LinkedRow { Id: > 0 } row }) OpenSite($"{row.Section}/{row.Id}");
    }
    private void Tick()
    {
        RenderDiagnostics.Mark("tick");
        Attach();
        if (!_capture.StreamActive) _pets.InvalidateConfirmation();
        if (!FarmEntitled && _licensed) LicenceExpired();
        while (_incomingCubes.TryDequeue(out var cube)) ReceiveCube(cube);
        // MinValue means no cube timer is pending. Once the deadline passes, it is reset first so
        // that the alert shows only once.
        if (_cubeOpenedUntil != DateTime.MinValue && DateTime.Now >= _cubeOpenedUntil)
        { _cubeOpenedUntil = DateTime.MinValue; ShowCubeAlert(true); }
        if (_session == null || _paused || !FarmEntitled)
        {
            while (_incoming.TryDequeue(out var skipped))
            {
                if (skipped.Kind == LogEventKind.Drop) NotifyDiscordDrop(skipped);
                TrackPetSoul(skipped);
                NotifyOverlay(skipped);
            }
            return;
        }
        // Adds only whole seconds and moves _countingSince forward by the same amount, so
        // fractions carry over: after 2.7 s, 2 is added and 0.7 s stays for the next tick.
        var moved = (int)(DateTime.Now - _countingSince).TotalSeconds;
        _session.Seconds += moved; _countingSince = _countingSince.AddSeconds(moved);
        while (_incoming.TryDequeue(out var value))
        {
            if (value.Kind == LogEventKind.Drop) NotifyDiscordDrop(value);
            TrackPetSoul(value);
            _pvp.Apply(value, _session); _session.Apply(value, _names, _prices);
            Remember(value); NotifyOverlay(value);
        }
        CheckpointFarm(false);
        ShowTiles(); ShowLoot(); ShowGoal();
        FeedOverlay(); FeedObs();
        // The PvP page is only redrawn while it is visible.
        if (PagePvp.Visibility == Visibility.Visible) ShowPvp();
    }
    private void TrackPetSoul(LogEvent what)
    {
        if (what.Kind == LogEventKind.Kill) _pets.KilledNpc(what.ItemId);
    }
    private void Remember(LogEvent what)
    {
        // Kinds that are not listed give an empty text and are skipped. A kill looks up the NPC
        // name only when its id is positive and falls back to the event text.
        var text = what.Kind switch
        {
            LogEventKind.Kill => Lang.L("cs186", what.ItemId > 0 ? _names.NpcName(what.ItemId) ?? what.Text : what.Text),
            LogEventKind.Xp => Lang.L("cs187", Count(what.Amount)),
            LogEventKind.Kinah => Lang.L("cs188", Count(what.Amount)),
            LogEventKind.Ap => Lang.L("cs189", Count(what.Amount)),
            LogEventKind.Drop => Lang.L("cs190", _names.ItemName(what.ItemId) ?? Lang.L("cs016", what.ItemId)) + (what.Count > 1 ? $" ×{what.Count}" : ""),
            LogEventKind.Dropped => Lang.L("cs191", _names.ItemName(what.ItemId) ?? Lang.L("cs016", what.ItemId), what.Count),
            LogEventKind.PickedUp => Lang.L("cs192", _names.ItemName(what.ItemId) ?? Lang.L("cs016", what.ItemId), what.Count),
            LogEventKind.UsedItem => Lang.L("cs193", what.Text),
            LogEventKind.Location => Lang.L("cs149", what.Text),
            _ => "",
        };
        if (text.Length == 0) return;
        // Kills link to npcs and the three item kinds link to items. Any other kind, or an id of
        // zero or less, gets no link.
        var link = what.ItemId <= 0 ? ""
            : what.Kind == LogEventKind.Kill ? $"npcs/{what.ItemId}"
            : what.Kind is LogEventKind.Drop or LogEventKind.Dropped or LogEventKind.PickedUp
                ? $"items/{what.ItemId}" : "";
        // Newest entries go first. The 41st entry pushes the oldest one off the end, so the list
        // never holds more than 40.
        _events.Insert(0, new(what.When.ToString("HH:mm:ss"), text, link));
        if (_events.Count > 40) _events.RemoveAt(_events.Count - 1);
        // Clearing ItemsSource first makes the control re-read the same list object.
        Events.ItemsSource = null; Events.ItemsSource = _events;
    }
    private void Start_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!FarmEntitled) return;
        if (_session != null) // после паузы
        {
            // When resuming from a pause, the events queued during the pause are discarded.
            if (_paused) while(_incoming.TryDequeue(out _)){}
            _paused = false; _countingSince = DateTime.Now;
            ShowCaptureStatus(); Buttons(); ShowTiles();
            return;
        }
        // With an empty capture stream and no replay, only the status is refreshed and no session
        // starts.
        if (_capture.Decoder.Stream.Length == 0 && !_replaying) { ShowCaptureStatus(); return; }
        while(_incoming.TryDequeue(out _)){}   // то, что шло до старта, учитывать не надо
        string place, owner; int server;
        // The three values are read under a lock on the decoder so that they come from one
        // consistent state.
        lock (_capture.Decoder) { place = _capture.Decoder.Location; owner = _capture.Decoder.OwnName; server = _capture.Decoder.ServerId; }
        _session = new FarmSession
        {
            StartedAt = DateTime.Now, CharacterName = owner, CharacterServer = server,
            Name = _pendingName ?? Lang.L("cs194", DateTime.Now),
            Location = place.Length > 0 ? place : Lang.L("cs195"),
        };
        _pendingName = null;
        _paused = false; _countingSince = DateTime.Now; _events.Clear(); Events.ItemsSource = null;
        ShowCaptureStatus(); Buttons(); ShowTiles(); ShowLoot();
        CheckpointFarm(true);
    }
    private void Pause_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_session == null) return;
        // Pausing rounds the elapsed time instead of truncating it as Tick does: 1.6 s adds 2.
        // Resuming restarts the clock and drops the queued events.
        if (!_paused) _session.Seconds += (int)Math.Round((DateTime.Now - _countingSince).TotalSeconds);
        else { _countingSince = DateTime.Now; while(_incoming.TryDequeue(out _)){} } // пока стояли — не идет
        _paused = !_paused;
        CheckpointFarm(true);
        ShowCaptureStatus(); Buttons(); ShowTiles();
    }
    /// <summary>
    /// Both parameters may be null so that code can call this too. When CompleteFarmSession returns
    /// false, nothing is redrawn.
    /// </summary>
    private void Stop_Click(object? sender, MouseButtonEventArgs? e)
    {
        if (e != null) e.Handled = true;
        if (!CompleteFarmSession(true)) return;
        ShowCaptureStatus(); Buttons(); ShowTiles(); ShowLoot(); ShowHistory(); ShowGoal();
    }
    private void Rename_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Prefills the editor with the session name, then the pending name, then an empty string.
        SessionNameEdit.Text = _session?.Name ?? _pendingName ?? "";
        SessionNameDisplay.Visibility = Visibility.Collapsed;
        SessionNameEdit.Visibility = Visibility.Visible;
        SessionNameEdit.Focus(); SessionNameEdit.SelectAll();
    }
}
