/*
 * Shows PvP data from a DpsService in this window and refreshes it once per second while the
 * window is open. Poll fetches the PvP snapshot, rebuilds the kill list and the damage dealt and
 * taken lists with class icons, then fetches the watch list. The _busy flag keeps polls from
 * overlapping. Button handlers call the service and then poll again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class PvpWindow : Window
{
    private readonly DpsService _service;
    private readonly Icons? _icons;
    private readonly ObservableCollection<DpsPvpPlayer> _players = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while a Poll is in flight, so that timer ticks, icon arrivals and clicks do not start a
    /// second overlapping fetch.
    /// </summary>
    private bool _busy;

    internal PvpWindow(DpsService service, Icons? icons = null)
    {
        InitializeComponent();
        WindowDrag.Attach(this, TitleRow);
        _service = service;
        _icons = icons;
        if (_icons is not null) _icons.ClassArrived += RefreshIcons;
        Kills.ItemsSource = _players;
        _timer.Tick += async (_, _) => await Poll();
        Loaded += async (_, _) => { _timer.Start(); await Poll(); };
        // Unsubscribing on close stops the icon source from keeping this window alive and from
        // triggering polls after close.
        Closed += (_, _) => { _timer.Stop(); if (_icons is not null) _icons.ClassArrived -= RefreshIcons; };
    }

    private void RefreshIcons() => _ = Poll();

    /// <summary>
    /// Maps a kill entry's numeric class id to the name passed to ClassOf, for example 7 gives
    /// "Sorcerer"; any unlisted id gives null.
    /// </summary>
    private static string? ClassName(int? id) => id switch
    {
        2 => "Gladiator", 3 => "Templar", 4 => "Ranger", 5 => "Assassin",
        6 => "Elementalist", 7 => "Sorcerer", 8 => "Cleric", 9 => "Chanter",
        12 => "Fighter", _ => null,
    };

    private async System.Threading.Tasks.Task Poll()
    {
        if (_busy || !MainWindow.FarmEntitled) return;
        _busy = true;
        try
        {
            var pvp = await _service.Pvp();
            // After each await, entitlement and the timer are checked again; Closed stops the
            // timer, so late results are dropped instead of being written into a closed window.
            if (!MainWindow.FarmEntitled || !_timer.IsEnabled) return;
            _players.Clear();
            foreach (var p in pvp.Players)
                _players.Add(p with { ClassIconSource = _icons?.ClassOf(ClassName(p.ClassId)) });
            Dealt.ItemsSource = pvp.DamageDealt.Select(p => p with { ClassIconSource = _icons?.ClassOf(p.PlayerClass) }).ToArray();
            Taken.ItemsSource = pvp.DamageTaken.Select(p => p with { ClassIconSource = _icons?.ClassOf(p.ActorClass) }).ToArray();
            var watch = await _service.Watch();
            if (!MainWindow.FarmEntitled || !_timer.IsEnabled) return;
            Watched.ItemsSource = watch.Players;
            Status.Text = "";
        }
        catch (Exception)
        {
            Status.Text = Lang.L("cs463");
        }
        finally
        {
            // Cleared even on failure or early return, so that later ticks can poll again.
            _busy = false;
        }
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (!MainWindow.FarmEntitled) return;
        try { await _service.ClearPvp(); await Poll(); }
        catch { Status.Text = Lang.L("cs464"); }
    }

    private void Close_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Close(); }

    private async void Watch_Click(object sender, RoutedEventArgs e)
    {
        if (!MainWindow.FarmEntitled) return;
        var name = WatchName.Text.Trim();
        if (name.Length == 0) return;
        try
        {
            await _service.WatchName(name);
            WatchName.Clear();
            await Poll();
        }
        catch
        {
            Status.Text = Lang.L("cs465");
        }
    }

    internal async System.Threading.Tasks.Task SmokeCheck()
    {
        while (_busy) await System.Threading.Tasks.Task.Delay(10);
        await Poll();
        if (Kills.Items.Count != 1 || Dealt.Items.Count != 1 || Taken.Items.Count != 1 || Watched.Items.Count != 1)
            throw new Exception("PvP service view missing");
    }
}
