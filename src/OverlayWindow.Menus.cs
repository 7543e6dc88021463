/*
 * Builds the overlay's menus and handles its header clicks, and holds the number, time and colour
 * formatting helpers they rely on. Each handler changes `_settings`, persists it with
 * `_config.Save()` and then redraws with `Draw` or `DrawNow`. The scope menu and the overlay menu
 * share one `_menuWindow`. While that window is open `_menuOpen` is set, and its Closed handler
 * clears both. `LoadOverlayRun` fetches recent fights from the service and stores one merged run
 * in `_segmentRunState` for the run segment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private void SegmentPicker_Click(object sender, RoutedEventArgs e)
    {
        // A fresh menu is built on every click, so the checked metric reflects the settings at
        // that moment.
        var menu = new ContextMenu();
        void AddSegment(string label, string mode)
        {
            var action = new MenuItem { Header = label };
            action.Click += (_, _) =>
            {
                // Only the fight mode detaches this menu from the picker and closes an open run
                // summary window. The run and past modes leave both alone.
                if (mode == "fight") { SegmentPicker.ContextMenu = null; DungeonRunSummaryWindow.CloseIfOpen(); }
                _settings.Meter.SegmentMode = mode;
                _config.Save();
                // The segment is applied without awaiting, so the menu click returns at once.
                _ = ApplySegmentAsync();
            };
            menu.Items.Add(action);
        }
        AddSegment(Lang.L("segFight"), "fight");
        AddSegment(Lang.L("segRun"), "run");
        AddSegment(Lang.L("segPast"), "past");
        menu.Items.Add(new Separator());
        var reset = new MenuItem { Header = Lang.L("segNewRun") };
        reset.Click += async (_, _) =>
        {
            // The current time becomes the cutoff that `LoadOverlayRun` applies. These are the
            // same steps as `NewRun_Click`.
            _manualRunStart = DateTime.Now;
            _settings.Meter.SegmentMode = "run";
            _config.Save();
            await LoadOverlayRun();
            Draw();
        };
        menu.Items.Add(reset);
        menu.Items.Add(new Separator());
        foreach (var (label, mode) in new[] { (Lang.L("segDamage"), "damage"), (Lang.L("segHealing"), "healing"), (Lang.L("segDeaths"), "deaths") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = _settings.Meter.MetricMode == mode };
            item.Click += (_, _) => { _settings.Meter.MetricMode = mode; _config.Save(); Draw(); };
            menu.Items.Add(item);
        }
        SegmentPicker.ContextMenu = menu;
        menu.PlacementTarget = SegmentPicker;
        menu.IsOpen = true;
    }

    /// Joins the fights since the cutoff into one run. A different zone or a gap of more
    /// than ten minutes between two fights ends the run.
    private async Task LoadOverlayRun()
    {
        var service = _service;
        if (service is null) { return; }
        try
        {
            var fights = (await service.History(100)).OrderByDescending(f => f.StartedAt).ToArray();
            if (fights.Length == 0) { return; }
            // A cutoff of 0 admits every fetched fight. Otherwise the local start time is turned
            // into Unix seconds to match `StartedAt`.
            var cutoff = _manualRunStart == DateTime.MinValue ? 0 : new DateTimeOffset(_manualRunStart).ToUnixTimeSeconds();
            var run = new List<DpsFight>();
            // Fights with a single player (the own share is all of the damage) are never joined into a run.
            foreach (var fight in fights.Where(f => f.StartedAt >= cutoff && f.SelfShare < 1))
            {
                // The zone is compared with the newest fight of the run. A blank zone on either
                // side never ends the run.
                if (run.Count > 0 && !string.IsNullOrWhiteSpace(run[0].Zone) && !string.IsNullOrWhiteSpace(fight.Zone) && !string.Equals(run[0].Zone, fight.Zone, StringComparison.OrdinalIgnoreCase)) { break; }
                // The gap runs from this fight's end to the start of the fight added just before
                // it. For example, a start of 10000 against an end of 9000+300=9300 gives 700 >
                // 600, which breaks. After a break no older fight is looked at.
                if (run.Count > 0 && run[^1].StartedAt - (fight.StartedAt + fight.DurationSec) > 600) { break; }
                run.Add(fight);
            }
            if (run.Count == 0) { return; }
            var states = new List<DpsState>();
            // A fight whose state fails to load is skipped silently, so `states` can hold fewer
            // entries than `run`.
            foreach (var fight in run) { try { states.Add(await service.Fight(fight.FightId)); } catch { } }
            if (states.Count == 0) { return; }
            // Active time is the sum of the fight durations, so the gaps between fights do not
            // lower the rates.
            var active = run.Sum(f => f.DurationSec);
            // Players are merged across fights by Id with MergePlayer, which sums the numbers, the
            // contribution damage among them, and works the rates out over the active time. The
            // name prefers one not starting with "#", and the class is the first known one.
            var players = states.SelectMany(s => s.Players).GroupBy(p => p.Id).Select(g =>
            {
                var head = g.FirstOrDefault(p => !p.Name.StartsWith("#", StringComparison.Ordinal)) ?? g.First();
                return MergePlayer(g, active) with
                {
                    Name = head.Name,
                    ClassId = g.FirstOrDefault(p => p.ClassId >= 0)?.ClassId ?? head.ClassId,
                    ClassName = head.ClassName,
                    Taken = g.Sum(p => p.Taken ?? 0),
                };
            }).ToArray();
            // The total uses plain damage. The share base uses contribution damage and falls back
            // to plain damage where it is null.
            var total = players.Sum(p => p.Damage);
            // The share is each player's part of the summed contribution damage.
            var counted = players.Sum(p => p.ContributionDamage ?? p.Damage);
            players = players.Select(p => WithShare(p, counted)).ToArray();
            // The fights are newest first, so this takes the newest boss fight, or the newest
            // fight if the run holds no boss.
            var latest = run.FirstOrDefault(f => f.IsBoss) ?? run[0];
            // Lists each distinct boss target of the run once, ignoring case.
            _segmentRunBosses = string.Join(", ", run.Where(f => f.IsBoss).Select(f => f.Target).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
            // If the chosen fight's state failed to load, the first loaded state serves as the
            // base. Its players, totals and duration are replaced by the run's.
            var state = states.FirstOrDefault(s => s.FightId == latest.FightId) ?? states[0];
            _segmentRunState = state with
            {
                Active = true,
                DurationSec = active,
                TotalDamage = total,
                Players = players,
            };
        }
        catch { _segmentRunState = null; }
    }

    private void RunSummary_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so parent elements do not act on it as well.
        e.Handled = true;
        DungeonRunSummaryWindow.Open(this, _service, OwnServer, FightLogShowNames, FightLogConfirmUpload, ClassIcons);
    }

    private async void NewRun_Click(object sender, RoutedEventArgs e)
    {
        // Same steps as the "new run" item of the segment picker menu.
        _manualRunStart = DateTime.Now;
        _settings.Meter.SegmentMode = "run";
        _config.Save();
        await LoadOverlayRun();
        Draw();
    }

    private void MetricMode_Click(object sender, RoutedEventArgs e)
    {
        // The toggle's Tag carries the mode. Senders that are not toggles, tags that are not
        // strings, and the "taken" tag all change nothing.
        if ((sender as ToggleButton)?.Tag is not string mode || mode == "taken") { return; }
        _settings.Meter.MetricMode = mode;
        _config.Save();
        Draw();
    }
    private static string Count(long value) => value.ToString("#,0", Lang.Culture);
    private static string MeterNumber(MeterSettings m, long value) => m.ShortNumbers ? ShortNumber(value) : Count(value);
    /// <summary>
    /// The value is truncated to a whole number (1234.9 gives 1234). It is then shown as a plain
    /// count, or as per-second text in the meter's number style.
    /// </summary>
    private static string RateText(MeterSettings m, double value, bool count) => count ? Count((long)value) : Lang.L("dpsPerSecond", MeterNumber(m, (long)value));
    internal static string ShortNumber(long value)
    {
        // Worked examples: 9999 gives the grouped count, 12345 gives "12.3" plus the thousands
        // unit, and 2500000 gives "2.50" plus the millions unit. Any value under 10,000, negatives
        // included, stays a plain count.
        if (value < 1_000_000)
        {
            return value < 10_000 ? Count(value) : (value / 1000.0).ToString("0.0", Lang.Culture) + Lang.L("unitThousandShort");
        }
        return (value / 1_000_000.0).ToString("0.00", Lang.Culture) + Lang.L("unitMillionShort");
    }

    /// Below a thousand the value stays a whole number; from there on it is shown in
    /// thousands with a K.
    internal static string ShortCombatPower(long value)
    {
        if (value < 1_000) { return value.ToString("N0", Lang.Culture); }
        // Above a thousand the invariant culture is used, so the decimal point is always "." (1240
        // gives "1.2K", 1000 gives "1K"). Smaller values use the UI culture.
        return (value / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";
    }

    private static Brush OverlayBrush(string value)
    {
        // A red channel above 200 in the Panel brush marks a light theme. The Panel brush must be
        // a SolidColorBrush for this cast. On a dark panel every value falls through unchanged.
        if (((SolidColorBrush)Themes.Brush("Panel")).Color.R > 200)
        {
            if (value is "#F0FFFFFF" or "#C7FFFFFF") { return Themes.Brush("Ink"); }
            if (value == "#94FFFFFF") { return Themes.Brush("Faint"); }
            if (value == "#FFF4C96A") { return Themes.Brush("Accent"); }
            // Length 9 means "#AARRGGBB" with a white RGB part. The alpha is read as hex from the
            // two characters after "#".
            if (value.EndsWith("FFFFFF", StringComparison.OrdinalIgnoreCase) && value.Length == 9)
            {
                // A translucent white meant for a dark panel keeps its alpha but turns dark blue on a light one.
                return new SolidColorBrush(Color.FromArgb(Convert.ToByte(value[1..3], 16), 0x24, 0x39, 0x67));
            }
        }
        // Any other value is parsed as a colour string by WPF's BrushConverter.
        return (Brush)new BrushConverter().ConvertFromString(value)!;
    }
    private static string Clock(int seconds)
    {
        var time = TimeSpan.FromSeconds(seconds);
        // For example, 3725 s passes hours 1 and minutes 2 to the first text, and 95 s passes
        // minutes 1 and seconds 35 to the second.
        return time.TotalHours >= 1 ? Lang.L("cs228", (int)time.TotalHours, time.Minutes)
            : time.TotalMinutes >= 1 ? Lang.L("cs229", time.Minutes, time.Seconds)
            : Lang.L("cs230", time.Seconds);
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (LockedNow || e.ButtonState != MouseButtonState.Pressed) { return; }
        e.Handled = true;
        try
        {
            // DragMove returns once the button is released. If it throws because the button is no
            // longer down, nothing is snapped or saved.
            DragMove();
        }
        catch (InvalidOperationException) { return; }
        if (_settings.SnapToEdge)
        {
            var work = WindowDrag.WorkAreaOf(this);
            // An edge within 16 units of the work area snaps to it. Left is checked before right
            // and top before bottom, so only one edge per axis snaps.
            if (Math.Abs(Left - work.Left) < 16) { Left = work.Left; }
            else if (Math.Abs(work.Right - (Left + ActualWidth)) < 16) { Left = work.Right - ActualWidth; }
            if (Math.Abs(Top - work.Top) < 16) { Top = work.Top; }
            else if (Math.Abs(work.Bottom - (Top + ActualHeight)) < 16) { Top = work.Bottom - ActualHeight; }
        }
        // The position is saved after snapping, so the snapped place is what is restored.
        _settings.PanelLeft = Left;
        _settings.PanelTop = Top;
        if (_fullSizeUserSet) { SaveFullPlacement(); }
        _config.Save();
        // Notifies listeners after the new position is saved.
        Changed?.Invoke();
    }

    private void Lock_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Passes true when the window is hover-unlocked or not locked, and false only when it is
        // locked and not hover-unlocked.
        Lock(_hoverUnlocked || !_settings.Locked);
    }

    private void FightCounter_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OverlaySettingsWindow.Open(_config, ClassIcons, this);
    }
    private void PersonalDps_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.ShowOtherPlayers = false;
        _config.Save();
        DrawNow();
    }
    private void PartyDps_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.ShowOtherPlayers = true;
        // The party view also clears GroupOnly, so the full list is shown.
        _settings.GroupOnly = false;
        _config.Save();
        DrawNow();
    }
    /// With its own meter tabs the scope icon opens the scope menu; otherwise it toggles
    /// between the personal and the party list.
    private void ModeDps_Click(object sender, MouseButtonEventArgs e)
    {
        if (OwnMeterTabs) { ScopeMenu(sender, e); return; }
        // These are called directly, so they still mark the event handled.
        if (_settings.ShowOtherPlayers) { PersonalDps_Click(sender, e); return; }
        PartyDps_Click(sender, e);
    }

    /// <summary>
    /// Any scope not listed, "boss" included, gets the same glyph as the boss menu item.
    /// </summary>
    private static string ScopeGlyph(string scope) => scope switch
    {
        "solo" => "\uE77B",
        "dungeon" => "\uE716",
        "pvp" => "\uEA18",
        _ => "\uE734",
    };

    private void ScopeMenu(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A second click on the icon while a menu shows closes that menu instead of opening
        // another. The same applies to `OverlayMenu_Click`.
        if (_menuWindow?.IsVisible == true)
        {
            _menuWindow.Close();
            return;
        }
        if (sender is not FrameworkElement button) { return; }
        _menuOpen = true;
        SetCardPointer(true);
        ApplyWindowOpacityTarget();
        _menuWindow = new OverlayMenuWindow(this, button, ScopeMenuItems(button, e));
        VisibilityController.Register(_menuWindow);
        // On close the menu flags are cleared and `_pointerIsInside` is reset to null.
        // `CheckPointer` then works it out again before the opacity is reapplied.
        _menuWindow.Closed += (_, _) => { _menuOpen = false; _menuWindow = null; _pointerIsInside = null; CheckPointer(); ApplyWindowOpacityTarget(); };
        _menuWindow.Show();
    }

    private (string Label, string Glyph, Action Run)[] ScopeMenuItems(FrameworkElement button, MouseButtonEventArgs e) =>
    [
        Item("solo", "ovScopeSolo", "\uE77B", button, e),
        Item("boss", "ovScopeBoss", "\uE734", button, e),
        Item("dungeon", "ovScopeDungeon", "\uE716", button, e),
        Item("pvp", "ovScopePvp", "\uEA18", button, e),
        (Lang.L("ovScopeHistory"), "\uE736", () =>
        {
            DungeonRunSummaryWindow.Open(this, _service!, OwnServer, FightLogShowNames, FightLogConfirmUpload, ClassIcons);
        }),
        (Lang.L("ovScopePvpWindow"), "\uE8A7", () =>
        {
            _settings.ShowOtherPlayers = true;
            _settings.GroupOnly = false;
            // The PvP window entry sets the pvp scope and then calls `RequestPvp` rather than
            // polling.
            _settings.Meter.Scope = "pvp";
            _config.Save();
            RequestPvp();
        }),
        (Lang.L("ovScopeReset"), "\uE72C", () =>
        {
            // The view is reset only when a service exists, but the redraw happens either way.
            if (_service is not null) { DpsService.ResetView(_service); }
            DrawNow();
        }),
    ];

    private (string Label, string Glyph, Action Run) Item(string scope, string labelKey, string glyph, FrameworkElement button, MouseButtonEventArgs e) => (Lang.L(labelKey), glyph, () =>
    {
        // Choosing any scope also switches to the full party list.
        _settings.ShowOtherPlayers = true;
        _settings.GroupOnly = false;
        _settings.Meter.Scope = scope;
        _config.Save();
        // The previous scope's fight is dropped before the poll, as Scope_Click does.
        ResetFightView();
        // The poll runs without awaiting, so the menu closes at once.
        _ = PollService();
    });
    private void OverlayMenu_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_menuWindow?.IsVisible == true)
        {
            _menuWindow.Close();
            return;
        }
        if (sender is not FrameworkElement button) { return; }
        _menuOpen = true;
        SetCardPointer(true);
        ApplyWindowOpacityTarget();
        var menu = new List<(string Label, string Glyph, Action Run)>
        {
            (Lang.L(_settings.PreferCombatView ? "ovViewIdle" : "ovViewCombat"), _settings.PreferCombatView ? "\uE7F4" : "\uE945", () =>
            {
                _settings.PreferCombatView = !_settings.PreferCombatView;
                // Turning the combat preference on clears `NeverCombatView`, so the two are never
                // both set by this item.
                if (_settings.PreferCombatView) { _settings.NeverCombatView = false; }
                _config.Save();
                DrawNow();
            }),
        };
        // Farm entries need the entitlement and a Farm object. Off shows Start. On and paused
        // shows Resume and Stop. On and running shows Pause and Stop.
        if (MainWindow.FarmEntitled && Farm is { } farm)
        {
            var (farmOn, farmPaused) = farm.FarmState;
            if (!farmOn || farmPaused)
            {
                menu.Add((Lang.L(farmOn ? "ovFarmResume" : "ovFarmStart"), "\uE768", () =>
                {
                    farm.FarmStart();
                    DrawNow();
                }));
            }
            if (farmOn && !farmPaused)
            {
                menu.Add((Lang.L("ovFarmPause"), "\uE769", () =>
                {
                    farm.FarmPause();
                    DrawNow();
                }));
            }
            if (farmOn)
            {
                menu.Add((Lang.L("ovFarmStop"), "\uE71A", () =>
                {
                    farm.FarmStop();
                    DrawNow();
                }));
            }
        }
        // The map toggle needs only the entitlement and flips `MapWindow` without a redraw.
        if (MainWindow.FarmEntitled)
        {
            menu.Add((Lang.L(_settings.MapWindow ? "ovMapHide" : "ovMapShow"), "\uE707", () =>
            {
                _settings.MapWindow = !_settings.MapWindow;
                _config.Save();
            }));
        }
        // Unlock appears only while the map is shown and locked. This menu has no entry to lock it
        // again.
        if (MainWindow.FarmEntitled && _settings.MapWindow && _settings.MapLocked)
        {
            menu.Add((Lang.L("ovMapUnlock"), "\uE785", () =>
            {
                _settings.MapLocked = false;
                _config.Save();
            }));
        }
        _menuWindow = new OverlayMenuWindow(this, button, [.. menu]);
        VisibilityController.Register(_menuWindow);
        _menuWindow.Closed += (_, _) => { _menuOpen = false; _menuWindow = null; _pointerIsInside = null; CheckPointer(); ApplyWindowOpacityTarget(); };
        _menuWindow.Show();
    }

    private void PetsHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Marks the click handled and then raises `PetsRequested`.
        PetsRequested?.Invoke();
    }

    private void AchievementsHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        AchievementsRequested?.Invoke();
    }

    private void AchievementMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selections made while `_loadingAchievementMode` is set are ignored, as are items without
        // a string Tag and a mode equal to the stored one. None of these cause a save.
        if (_loadingAchievementMode || AchievementModeCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem item || item.Tag is not string mode || _config.Alerts.AchievementNotifyMode == mode) { return; }
        _config.Alerts.AchievementNotifyMode = mode;
        // In smoke mode the new mode stays in memory and is not written.
        if (!App.Smoke) { _config.Save(); }
    }
}
