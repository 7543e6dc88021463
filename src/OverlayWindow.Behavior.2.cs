/*
 * Handles the overlay's behavior: combining recent fights into one dungeon-run summary, formatting
 * numbers, durations and theme-aware brushes, and responding to header drags, mode toggles and
 * pop-up menus. Most handlers follow the same pattern: change `_settings` or `_config`, call
 * `_config.Save()`, then redraw with `Draw` or `DrawNow`. `LoadOverlayRun` fills
 * `_segmentRunState` and `_segmentRunBosses`, and `NewRun_Click` awaits it before drawing so the
 * redraw sees the new run. Both menu builders set `_menuOpen` and pointer state before showing
 * `_menuWindow`, and their `Closed` handlers undo that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Walks fight history newest first and collects one run, then merges each player's totals
    /// across those fights into a single `DpsState`. A missing service or an empty history or run
    /// returns early and keeps the previous `_segmentRunState`; only a thrown exception clears it.
    /// </summary>
    async System.Threading.Tasks.Task LoadOverlayRun()
    {
        var service = _service;
        if (service is null)
            return;
        try
        {
            var fights = (await service.History(100)).OrderByDescending(f => f.StartedAt).ToArray();
            if (fights.Length == 0)
                return;
            // StartedAt is compared as Unix seconds, so the local manual start is converted with
            // the local offset. Without a manual start, every fight passes and the walk below
            // bounds the run.
            double cutoff = _manualRunStart == DateTime.MinValue ? double.MinValue : new DateTimeOffset(_manualRunStart).ToUnixTimeSeconds();
            var run = new System.Collections.Generic.List<DpsFight>();
            foreach (var fight in fights.Where(f => f.StartedAt >= cutoff))
            {
                // The zone is always compared with the newest fight in the run. A blank zone on
                // either side never ends the run.
                if (run.Count > 0 && !string.IsNullOrWhiteSpace(run[0].Zone) && !string.IsNullOrWhiteSpace(fight.Zone)
                    && !string.Equals(run[0].Zone, fight.Zone, StringComparison.OrdinalIgnoreCase))
                    break;
                // Compares the oldest fight collected so far with this fight's end. Example: the
                // previous fight started at 10,000 and this one started at 9,000 and lasted 300,
                // so it ended at 9,300; the gap is 700 seconds, over 600, so the walk stops.
                if (run.Count > 0 && run[^1].StartedAt - (fight.StartedAt + fight.DurationSec) > 600)
                    break;
                run.Add(fight);
            }
            if (run.Count == 0)
                return;
            var states = new System.Collections.Generic.List<DpsState>();
            foreach (var fight in run)
            {
                // A fight whose details fail to load is skipped. Its duration still counts in
                // `activeSeconds`, which is summed over `run`.
                try { states.Add(await service.Fight(fight.FightId)); }
                catch { }
            }
            if (states.Count == 0)
                return;
            double activeSeconds = run.Sum(f => Math.Max(0, f.DurationSec));
            var players = states
                .SelectMany(s => s.Players)
                .GroupBy(p => p.Id)
                .Select(g =>
                {
                    // Name and other non-summed fields come from the player's first entry, which
                    // belongs to the newest loaded fight.
                    var head = g.First();
                    long damage = g.Sum(x => x.Damage);
                    long heal = g.Sum(x => x.HealTotal);
                    return head with
                    {
                        Damage = damage,
                        HealTotal = heal,
                        Deaths = g.Sum(x => x.Deaths),
                        Hits = g.Sum(x => x.Hits),
                        Dps = damage / Math.Max(1, activeSeconds),
                        Hps = heal / Math.Max(1, activeSeconds),
                        Share = 0,
                        MaxHit = g.Max(x => x.MaxHit)
                    };
                })
                .ToArray();
            long total = players.Sum(p => p.Damage);
            // Shares are computed only after all totals exist. Example: 300 damage out of 1,200
            // gives 0.25.
            players = players.Select(p => p with { Share = total > 0 ? (double)p.Damage / total : 0 }).ToArray();
            // Picks the newest boss fight in the run, or the newest fight if none is a boss.
            var boss = run.FirstOrDefault(f => f.IsBoss) ?? run[0];
            _segmentRunBosses = string.Join(", ", run.Where(f => f.IsBoss).Select(f => f.Target)
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase));
            // The merged state is based on that fight's state, or on the first loaded state if its
            // details failed.
            var first = states.FirstOrDefault(s => s.FightId == boss.FightId) ?? states[0];
            _segmentRunState = first with { Active = true, DurationSec = activeSeconds, TotalDamage = total, Players = players };
        }
        catch
        {
            _segmentRunState = null;
        }
    }
    void RunSummary_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        DungeonRunSummaryWindow.Open(this, _service, OwnServer, FightLogShowNames, FightLogConfirmUpload, ClassIcons);
    }
    async void NewRun_Click(object sender, RoutedEventArgs e)
    {
        // Fights that started before this moment are excluded from the run from now on. The load
        // is awaited so `Draw` sees its result.
        _manualRunStart = DateTime.Now;
        _settings.Meter.SegmentMode = "run";
        _config.Save();
        await LoadOverlayRun();
        Draw();
    }
    void MetricMode_Click(object sender, RoutedEventArgs e)
    {
        // The "taken" tag never changes the metric mode here.
        if (sender is ToggleButton { Tag: string value } && value != "taken")
        {
            _settings.Meter.MetricMode = value;
            _config.Save();
            Draw();
        }
    }
    static string Count(long value) => value.ToString("#,0", Lang.Culture);
    static string MeterNumber(MeterSettings m, long value) => m.ShortNumbers ? ShortHeal(value) : Count(value);
    /// <summary>
    /// Examples: 9,999 prints as "9,999"; 12,345 prints as "12.3" plus the thousand unit; 2,500,000
    /// prints as "2.50" plus the million unit.
    /// </summary>
    internal static string ShortHeal(long value) => value < 1_000_000
        ? value < 10_000 ? Count(value) : (value / 1000.0).ToString("0.0", Lang.Culture) + Lang.L("unitThousandShort")
        : (value / 1_000_000.0).ToString("0.00", Lang.Culture) + Lang.L("unitMillionShort");
    /// <summary>Combat power in 0.1K steps; values under 1,000 stay digits.
    /// Invariant decimal: a European digit group would read as 0.909K.</summary>
    internal static string ShortCombatPower(long value) => value < 1_000 ? value.ToString("N0", Lang.Culture) : (value / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";
    static Brush OverlayBrush(string value)
    {
        // A panel colour with red above 200 is treated as a light theme, where white text colours
        // are remapped to readable theme brushes.
        if (((SolidColorBrush)Themes.Brush("Panel")).Color.R > 200)
        {
            if (value is "#F0FFFFFF" or "#C7FFFFFF") return Themes.Brush("Ink");
            if (value == "#94FFFFFF") return Themes.Brush("Faint");
            if (value == "#FFF4C96A") return Themes.Brush("Accent");
            // Any other nine-character white colour keeps its alpha byte but becomes RGB 36, 57,
            // 103. For example, "#80FFFFFF" keeps alpha 0x80.
            if (value.EndsWith("FFFFFF", StringComparison.OrdinalIgnoreCase) && value.Length == 9)
                return new SolidColorBrush(Color.FromArgb(Convert.ToByte(value[1..3], 16), 36, 57, 103));
        }
        return (Brush)new BrushConverter().ConvertFromString(value)!;
    }
    static string Clock(int seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // Example: 3,725 seconds uses the hours-and-minutes form (1 and 2); 125 seconds uses
        // minutes and seconds (2 and 5).
        return t.TotalHours >= 1 ? Lang.L("cs228", (int)t.TotalHours, t.Minutes)
            : t.TotalMinutes >= 1 ? Lang.L("cs229", t.Minutes, t.Seconds) : Lang.L("cs230", t.Seconds);
    }
    void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (_settings.Locked || e.ButtonState != MouseButtonState.Pressed) return;
        e.Handled = true;

        // WPF's `DragMove` throws `InvalidOperationException` when the left button is no longer
        // down. It returns only after the drag ends, so `Left` and `Top` below are final.
        try { DragMove(); }
        catch (InvalidOperationException) { return; }

        if (_settings.SnapToEdge)
        {
            Rect area = WindowDrag.WorkAreaOf(this);
            // Snaps to a work-area edge within 16 units. The left and top edges are checked first
            // and win over right and bottom.
            if (Math.Abs(Left - area.Left) < 16) Left = area.Left;
            else if (Math.Abs(area.Right - (Left + ActualWidth)) < 16) Left = area.Right - ActualWidth;
            if (Math.Abs(Top - area.Top) < 16) Top = area.Top;
            else if (Math.Abs(area.Bottom - (Top + ActualHeight)) < 16) Top = area.Bottom - ActualHeight;
        }

        _settings.PanelLeft = Left;
        _settings.PanelTop = Top;
        // Full-size placement is saved only after the user has set it.
        if (_fullSizeUserSet) SaveFullPlacement();
        _config.Save();
        Changed?.Invoke();
    }
    void Lock_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Lock(!_settings.Locked);
    }
    void FightCounter_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OverlaySettingsWindow.Open(_config, ClassIcons, this);
    }
    void PersonalDps_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.ShowOtherPlayers = false;
        _config.Save();
        DrawNow();
    }
    void PartyDps_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.ShowOtherPlayers = true;
        _settings.GroupOnly = false;
        _config.Save();
        DrawNow();
    }
    void ModeDps_Click(object sender, MouseButtonEventArgs e)
    {
        // With own meter tabs this opens the scope menu; otherwise it toggles between the personal
        // and party views.
        if (OwnMeterTabs) ScopeMenu(sender, e);
        else if (_settings.ShowOtherPlayers) PersonalDps_Click(sender, e);
        else PartyDps_Click(sender, e);
    }
    /// <summary>
    /// "boss" and any unknown scope share the default glyph.
    /// </summary>
    static string ScopeGlyph(string scope) => scope switch
    {
        "solo" => "\uE77B",
        "dungeon" => "\uE716",
        _ => "\uE734"
    };
    void ScopeMenu(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Clicking while the menu is visible closes it instead of opening a second one.
        if (_menuWindow?.IsVisible == true) { _menuWindow.Close(); return; }
        if (sender is not FrameworkElement button) return;
        // Marks the menu open and the pointer inside before it shows, so the opacity target stays
        // that of a hovered overlay.
        _menuOpen = true;
        SetCardPointer(true);
        ApplyWindowOpacityTarget();
        _menuWindow = new OverlayMenuWindow(this, button,
        [
            ScopeItem("solo", "ovScopeSolo"),
            ScopeItem("boss", "ovScopeBoss"),
            ScopeItem("dungeon", "ovScopeDungeon"),
            (Lang.L("ovScopeHistory"), "\uE736", () => RunSummary_Click(button, e)),
            (Lang.L("ovScopeReset"), "\uE72C", () => ResetFight_Click(button, e))
        ]);
        VisibilityController.Register(_menuWindow);
        // Clears the menu state and the cached pointer flag, then re-reads the real pointer
        // position before recomputing opacity.
        _menuWindow.Closed += (_, _) =>
        {
            _menuOpen = false;
            _menuWindow = null;
            _pointerIsInside = null;
            CheckPointer();
            ApplyWindowOpacityTarget();
        };
        _menuWindow.Show();
    }
    void OverlayMenu_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_menuWindow?.IsVisible == true) { _menuWindow.Close(); return; }
        if (sender is not FrameworkElement button) return;
        _menuOpen = true;
        SetCardPointer(true);
        ApplyWindowOpacityTarget();

        // The label and glyph name the view the click would switch to, not the current one.
        var items = new List<(string Label, string Glyph, Action Action)>
        {
            (Lang.L(_settings.PreferCombatView ? "ovViewIdle" : "ovViewCombat"),
             _settings.PreferCombatView ? "\uE7F4" : "\uE945", () =>
            {
                _settings.PreferCombatView = !_settings.PreferCombatView;
                // Preferring combat view also clears `NeverCombatView`.
                if (_settings.PreferCombatView) _settings.NeverCombatView = false;
                _config.Save();
                DrawNow();
            })
        };
        if (MainWindow.FarmEntitled && Farm is { } farm)
        {
            // Resume or start is offered when the farm is stopped or paused, pause only while it
            // is actively running, and stop whenever it is running.
            var (running, paused) = farm.FarmState;
            if (!running || paused)
                items.Add((Lang.L(running ? "ovFarmResume" : "ovFarmStart"), "\uE768",
                    () => { farm.FarmStart(); DrawNow(); }));
            if (running && !paused)
                items.Add((Lang.L("ovFarmPause"), "\uE769",
                    () => { farm.FarmPause(); DrawNow(); }));
            if (running)
                items.Add((Lang.L("ovFarmStop"), "\uE71A",
                    () => { farm.FarmStop(); DrawNow(); }));
        }
        // This toggle only saves the setting and does not redraw.
        if (MainWindow.FarmEntitled)
            items.Add((Lang.L(_settings.MapWindow ? "ovMapHide" : "ovMapShow"), "\uE707", () =>
            {
                _settings.MapWindow = !_settings.MapWindow;
                _config.Save();
            }));
        _menuWindow = new OverlayMenuWindow(this, button, items.ToArray());
        VisibilityController.Register(_menuWindow);
        _menuWindow.Closed += (_, _) =>
        {
            _menuOpen = false;
            _menuWindow = null;
            _pointerIsInside = null;
            CheckPointer();
            ApplyWindowOpacityTarget();
        };
        _menuWindow.Show();
    }
    void PetsHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        PetsRequested?.Invoke();
    }
    void AchievementsHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        AchievementsRequested?.Invoke();
    }
    void AchievementMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingAchievementMode) return;
        // Ignores changes made while the combo is being loaded and selections that match the
        // stored mode.
        if (AchievementModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string mode || _config.Alerts.AchievementNotifyMode == mode) return;
        _config.Alerts.AchievementNotifyMode = mode;
        // The setting is not saved to disk when `App.Smoke` is set.
        if (!App.Smoke) _config.Save();
    }
}
