/*
 * Settings-page and drop-search handlers of the main window: they redraw the settings controls
 * from the config, record hotkeys, swap live capture for a recording replay, reset sessions and
 * card layouts, run the OBS feed, and search and pin monsters and items. Most handlers change
 * `_config`, call `_config.Save()`, then refresh the overlay and re-run `ShowSettings` or
 * `ShowDrops` so the screen follows the saved state. `_settingUp` is raised around code-driven
 * control assignments so the change handlers skip them. The drop panel is driven by the shared
 * `_chosen`, `_world` and `_quality` fields, which `ShowDrops` reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every settings list from the current config and is called again after most changes,
    /// so it is the one place that recolors the chosen/dull rows.
    /// </summary>
    private void ShowSettings()
    {
        LoadAlertSettings();
        ShowSettingsSection();
        // During a replay this shows a fixed label instead of the live capture status.
        SettingsLogPath.Text = _replaying ? Lang.L("cs138") : _capture.Status;
        // Assigning slider values raises `Opacity_Changed` and `Scale_Changed`; the flag makes
        // them return early so redrawing does not save the config again.
        _settingUp = true;
        OpacitySlider.Value = _config.Overlay.Opacity;
        ScaleSlider.Value = _config.Overlay.Scale;
        _settingUp = false;
        OpacityText.Text = $"{_config.Overlay.Opacity}%";
        ScaleText.Text = $"{_config.Overlay.Scale}%";
        // Overlay entries are (key, name, pvp) tuples, so `Item2` is the label and `Item1` the
        // key.
        CardToggles.ItemsSource = OverlayWindow.Every.Select(c => new CardToggle(c.Item2, c.Item1, _config.Overlay.Showing(c.Item1) ? Chosen : Dull)).ToList();
        ElementToggles.ItemsSource = OverlayWindow.Elements.Select(c => new ElementToggle(c.Item1, c.Item2, _config.Overlay.Showing(c.Item1))).ToList();
        // Same guard as above: setting `IsChecked` raises `SummarySetting_Changed`.
        _settingUp = true;
        FarmSummarySetting.IsChecked = _config.Overlay.FarmSummary;
        CubeSoundSetting.IsChecked = _config.CubeSound;
        _settingUp = false;
        ThemeList.ItemsSource = Themes.Every.Select(t => new ThemeRow(t.Name, t.Key, t.Key == _config.Theme ? Chosen : Dull)).ToList();
        // The row whose code matches `Lang.Language` gets the Chosen brush.
        LanguageList.ItemsSource = new[]
        {
            (Lang.L("cs322"), "ru"),
            ("English", "en")
        }.Select(l => new LanguageRow(l.Item1, l.Item2, l.Item2 == Lang.Language ? Chosen : Dull)).ToList();
        BlockToggles.ItemsSource = Blocks.Select(b => new CardToggle(b.Item2, b.Item1, _config.ShowingBlock(b.Item1) ? Chosen : Dull)).ToList();
        // Each row shows the combo that `OverlayWindow.Combo` resolves for that action.
        HotkeyRows.ItemsSource = OverlayWindow.Hotkeys
            .Select(h => new HotkeyRow(h.Item1, h.Item2, OverlayWindow.Combo(_config, h.Item1))).ToList();
        SettingsFigures.ItemsSource = new[]
        {
            new Figure(Lang.L("cs323"), Count(_names.ItemCount)),
            new Figure("NPC AION 2", Count(_names.NpcCount))
        };
    }

    /// <summary>
    /// Opens a modal dialog that records one key combo into `chosen`, which the key handler writes
    /// and the code after `ShowDialog` reads.
    /// </summary>
    private void Hotkey_Change(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: HotkeyRow row }) return;
        string? chosen = null;
        var dialog = new Window
        {
            Owner = this,
            Title = row.Label,
            Width = 370,
            Height = 130,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.ToolWindow,
            Content = new TextBlock
            {
                Text = Lang.L("cs324"),
                Margin = new Thickness(20),
                Foreground = Themes.Brush("Ink"),
                VerticalAlignment = VerticalAlignment.Center
            },
            Background = Themes.Brush("Back")
        };
        dialog.PreviewKeyDown += (_, key) =>
        {
            // Escape closes the dialog with `chosen` still null, so the method returns without
            // changes.
            if (key.Key == Key.Escape) { dialog.Close(); return; }
            // While Alt is held, WPF reports `Key.System` and puts the real key in `SystemKey`.
            var pressed = key.Key == Key.System ? key.SystemKey : key.Key;
            // A bare modifier press is ignored so the dialog keeps waiting for the main key.
            if (pressed is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift) return;
            var mods = Keyboard.Modifiers;
            // A combo needs Ctrl or Alt; Shift alone or no modifier is ignored.
            if ((mods & (ModifierKeys.Control | ModifierKeys.Alt)) == 0) return;
            // Modifiers are written in the order Ctrl, Alt, Shift; for example Ctrl+Shift with the
            // minus key gives "Ctrl+Shift+Minus", and Alt with F5 gives "Alt+F5".
            chosen = (mods.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "")
                   + (mods.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
                   + (mods.HasFlag(ModifierKeys.Shift) ? "Shift+" : "")
                   + (pressed switch { Key.OemMinus => "Minus", Key.OemPlus => "Plus", _ => pressed.ToString() });
            key.Handled = true;
            dialog.Close();
        };
        dialog.ShowDialog();
        if (chosen == null) return;
        // A combo already resolved for a different action is refused with a message, and nothing
        // is saved.
        if (OverlayWindow.Hotkeys.Any(h => h.Item1 != row.Key && OverlayWindow.Combo(_config, h.Item1) == chosen))
        {
            ConfirmWindow.Tell(this, Lang.L("cs325"), Lang.L("cs326"));
            return;
        }
        // The previous combo is kept so a failed registration can be rolled back.
        var wasCombo = OverlayWindow.Combo(_config, row.Key);
        _config.Hotkeys[row.Key] = chosen;
        _config.Save();
        // If the overlay cannot register the new combo, the old one is restored, saved and
        // re-registered, and the user is told; with no overlay open the new combo is only saved.
        if (_overlay != null && !_overlay.RebindHotkeys(row.Key))
        {
            _config.Hotkeys[row.Key] = wasCombo;
            _config.Save();
            _overlay.RebindHotkeys(row.Key);
            ConfirmWindow.Tell(this, Lang.L("cs325"), Lang.L("cs327"));
        }
        ShowSettings();
    }

    private void Hotkeys_Reset(object sender, RoutedEventArgs e)
    {
        // Empties every stored combo, then asks the overlay to rebind with a null key; a false
        // result only produces a message.
        _config.Hotkeys.Clear();
        _config.Save();
        if (_overlay != null && !_overlay.RebindHotkeys(null))
            ConfirmWindow.Tell(this, Lang.L("cs325"), Lang.L("cs328"));
        ShowSettings();
    }

    /// <summary>How many field maps ship next to the exe.</summary>
    private static int Maps()
    {
        var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "maps");
        // `GetFiles` searches the top folder only, so maps in subfolders are not counted; a
        // missing folder gives 0.
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jpg").Length : 0;
    }

    /// <summary>Switch to reading a packet recording instead of the live game.</summary>
    private void PickLog_Click(object sender, MouseButtonEventArgs? e)
    {
        // `e` is null when this is called from code rather than a click.
        if (e != null) e.Handled = true;
        var open = new Microsoft.Win32.OpenFileDialog
        {
            Title = Lang.L("cs329"),
            Filter = "AETHERPC (*.aetherpc)|*.aetherpc"
        };
        if (open.ShowDialog() != true) return;

        // An open session is ticked and stopped first; if `_session` is still set after
        // `Stop_Click`, the stop did not happen and the recording is not loaded.
        if (_session != null)
        {
            Tick();
            Stop_Click(this, e);
            if (_session != null) return;
        }
        // Live capture is disposed and both queues drained so packets still waiting from the game
        // are not mixed into the replay.
        _capture.Dispose();
        while (_incoming.TryDequeue(out _)) { }
        while (_incomingCubes.TryDequeue(out _)) { }
        _cubes.Clear();
        _cubeNotes.Clear();
        // Cube state and the overlay's cube alert are cleared so nothing from the live session
        // carries over.
        _cubeOpenedUntil = DateTime.MinValue;
        _overlay?.SetCubeAlert(null, null);
        _session = new FarmSession { StartedAt = DateTime.Now, Name = System.IO.Path.GetFileName(open.FileName) };
        _replaying = true;
        var reader = new PacketDecoder();
        // Every decoded event is applied to the new session and remembered, the same way as in the
        // live path.
        reader.Event += what =>
        {
            _session.Apply(what, _names, _prices, null);
            Remember(what);
        };
        reader.CubeEvent += ReceiveCube;
        try { PacketDecoder.Replay(open.FileName, reader, false); }
        catch (Exception ex) { SettingsSaid.Text = HomeStatus.Text = ex.Message; Page(1); return; }
        _replayName = reader.OwnName;
        // A recording is a reading, not a game, so the clock stands still until asked.
        _paused = true;
        Page(1);
        ShowTiles(); ShowLoot(); ShowGoal(); ShowCaptureStatus(); ShowSettings();
        // Reports the replayed kill and drop counts from the finished session.
        SettingsSaid.Text = Lang.L("cs330", _session.KillCount, _session.DropCount);
    }

    /// <summary>
    /// Marks the click handled and delegates to `ResetSession`.
    /// </summary>
    private void ResetSession_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; ResetSession(); }

    private void ResetSession()
    {
        // A running hunt that has time on it has to be paused first.
        if (_session is { Seconds: > 0 } && !_paused)
        {
            SettingsSaid.Text = Lang.L("cs331");
            return;
        }
        // A session with no seconds, or one already paused, passes the check; the checkpoint,
        // session, pause flag and event list are then cleared before the views redraw.
        _history.ClearCheckpoint();
        _session = null;
        _paused = false;
        _events.Clear();
        Events.ItemsSource = null;
        ShowCaptureStatus(); Buttons(); ShowTiles(); ShowLoot();
        SettingsSaid.Text = Lang.L("cs332");
    }

    private void ResetOverlaySession()
    {
        // The async clear is started and not awaited, so this returns at once; nothing happens
        // with no overlay.
        _overlay?.ClearDpsAsync();
    }

    private void ResetCards_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Saved card positions are cleared for both the normal and the PvP layout.
        _config.Overlay.Places.Clear();
        _config.Overlay.PvpPlaces.Clear();
        _config.Save();
        _overlay?.Refresh();
        SettingsSaid.Text = Lang.L("cs333");
    }

    private void Obs_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // One button toggles the feed: a running server is stopped and its address cleared.
        if (_obs.Running)
        {
            _obs.Stop();
            ObsText.Text = Lang.L("cs334");
            ObsAddress.Text = "";
            return;
        }
        // If the server does not start on port 45711, only a message is shown and the button text
        // stays unchanged.
        if (!_obs.Start(45711))
        {
            ObsAddress.Text = Lang.L("cs335");
            return;
        }
        ObsText.Text = Lang.L("cs336");
        ObsAddress.Text = Lang.L("cs337", _obs.Address) + Lang.L("cs338");
        // Pushes the current cards at once so the page has content before the next update.
        FeedObs();
    }

    private void ObsCopy_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Without a running server there is no address to copy.
        if (!_obs.Running) return;
        try
        {
            System.Windows.Clipboard.SetText(_obs.Address);
            ObsAddress.Text = Lang.L("cs339", _obs.Address);
        }
        catch { /* clipboard may be busy for a moment; the address stays on the screen */ }
    }

    /// <summary>Push the cards you chose on the live feed, without the window's controls, so what you
    /// arranged on your own screen is exactly what the broadcast page draws.</summary>
    private void FeedObs()
    {
        if (!_obs.Running) return;
        // Without `FarmEntitled` an empty card list is still sent, so the page keeps the opacity
        // and scale but draws no cards.
        if (!FarmEntitled) { _obs.Show(Array.Empty<(string, string)>(), _config.Overlay.Opacity, _config.Overlay.Scale); return; }
        var s = _session;
        var cards = new List<(string Name, string Value)>();
        // Only cards shown in the overlay for the current PvP mode are sent, in
        // `OverlayWindow.Every` order.
        foreach (var (key, name, pvp) in OverlayWindow.Every)
        {
            if (pvp != _config.Overlay.PvpMode || !_config.Overlay.Showing(key)) continue;
            // Each key maps to its display text; with no session the numbers read 0 and `pvpkd`
            // reads "0.00", and an unknown key sends an empty value. The goal card reads, for
            // example, "1,200 / 5,000" when a goal and a session exist.
            cards.Add((name, key switch
            {
                "session" => Clock(s?.Seconds ?? 0),
                "online" => OnlineChip.Text.Replace(Lang.L("cs340"), "").Replace(Lang.L("cs341"), ""),
                "kills" => Count(s?.KillCount ?? 0),
                "loot" => Count(s?.Profit ?? 0L),
                "kinah" => Count(s?.Kinah ?? 0L),
                "xph" => Count(s?.PerHour(s.Experience) ?? 0L),
                "profith" => Count(s?.PerHour(s.Profit) ?? 0L),
                "ap" => Count(s?.Abyss ?? 0L),
                "drops" => s == null || s.Drops.Count == 0 ? Lang.L("cs342") : Lang.L("cs343", s.Drops.Count, Count(s.VendorTotal)),
                "goal" => _goal == null || s == null ? Lang.L("cs344") : $"{Count(Goals.Progress(_goal, s, _names))} / {Count(_goal.Target)}",
                "pvpkills" => Count(s?.PersonalKills ?? 0),
                "pvpdeaths" => Count(s?.Deaths ?? 0),
                "pvpap" => Count(s?.PvpAp ?? 0L),
                "pvpkd" => s?.Kd ?? "0.00",
                "pvpstreak" => $"{s?.Streak ?? 0} / {s?.BestStreak ?? 0}",
                _ => ""
            }));
        }
        _obs.Show(cards, _config.Overlay.Opacity, _config.Overlay.Scale);
    }

    /// <summary>Opacity of overlay cards and panels. Only under the mouse is bolder.</summary>
    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_settingUp || OpacityText == null) return; // fires while XAML builds the slider
        // The slider value is rounded to a whole percent, so 72.6 is stored as 73.
        _config.Overlay.Opacity = (int)Math.Round(e.NewValue);
        _config.Save();
        OpacityText.Text = $"{_config.Overlay.Opacity}%";
        _overlay?.Refresh();
    }

    /// <summary>Scales all overlay cards and panels. Takes effect immediately since panels are built fresh each time.</summary>
    private void Scale_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_settingUp || ScaleText == null) return; // fires while XAML builds the slider
        // Rounded the same way as opacity, then the overlay redraws at the new size.
        _config.Overlay.Scale = (int)Math.Round(e.NewValue);
        _config.Save();
        ScaleText.Text = $"{_config.Overlay.Scale}%";
        _overlay?.Refresh();
    }

    private void Card_Toggle(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CardToggle card }) return;
        // Writes the opposite of the current visibility into `Shown`, then redraws the settings
        // lists so the row recolors.
        _config.Overlay.Shown[card.Key] = !_config.Overlay.Showing(card.Key);
        _config.Save();
        ShowSettings();
        _overlay?.Refresh();
    }

    /// The two on/off switches in OVERLAY.
    private void SummarySetting_Changed(object sender, RoutedEventArgs e)
    {
        // Both switches are read and written together, whichever one raised the event.
        if (_settingUp || FarmSummarySetting == null || CubeSoundSetting == null) return;
        _config.Overlay.FarmSummary = FarmSummarySetting.IsChecked == true;
        _config.CubeSound = CubeSoundSetting.IsChecked == true;
        // Mirrors the cube-sound setting onto the other checkbox bound to the same value.
        CubesSound.IsChecked = _config.CubeSound;
        _config.Save();
        _overlay?.Refresh();
    }

    /// The sheet's own checkboxes. Same fields the cards' toggles write, so both show one truth.
    private void Element_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox's `Tag` carries the overlay key it controls.
        if (_settingUp || sender is not CheckBox c || c.Tag is not string key) return;
        _config.Overlay.Shown[key] = c.IsChecked == true;
        _config.Save();
        _overlay?.Refresh();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        var query = SearchInput.Text.Trim();
        // An empty query falls back to the named-monster list.
        if (query.Length == 0) { Named_Click(this, null); return; }
        var hits = new List<Hit>();

        // A number is an id: look it up directly as a monster and as an item.
        if (int.TryParse(query, out var number))
        {
            // An id hit as a monster sets `Npc` and leaves `Item` 0; an item hit does the reverse,
            // which is how `Found_Click` tells them apart.
            if (_names.NpcName(number) is { } asNpc)
                hits.Add(new Hit("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"), asNpc, $"{number}", Themes.Brush("Ink"), number, 0));
            if (_names.ItemName(number) is { } asItem)
            {
                var pic = Picture(number);
                // With no picture, a small square glyph stands in as the icon text.
                hits.Add(new Hit(pic == null ? "▪" : "", pic, asItem, $"{number}", DropWindow.GradeBrush(_names.Quality(number)), 0, number));
            }
        }
        // Up to 12 monster name matches and 12 item name matches are added after the id hits.
        foreach (var (npc, name) in _drops.FindNpcs(query, 12))
            hits.Add(new Hit("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"), _names.NpcName(npc) ?? name, $"{npc}", Themes.Brush("Ink"), npc, 0));
        foreach (var item in _names.FindItems(query, 12))
        {
            var pic = Picture(item);
            hits.Add(new Hit(pic == null ? "▪" : "", pic, _names.ItemName(item) ?? $"{item}", "", DropWindow.GradeBrush(_names.Quality(item)), 0, item));
        }
        // Duplicates with the same monster, item and title are dropped, so a row found by id and
        // by name appears once; at most 30 rows are shown.
        Found.ItemsSource = hits.DistinctBy(h => (h.Npc, h.Item, h.Title)).Take(30).ToList();
    }

    /// <summary>The named monsters the client ships, so empty is never the screen you see.</summary>
    private void Named_Click(object sender, MouseButtonEventArgs? e)
    {
        if (e != null) e.Handled = true;
        // Lists the named monsters as monster hits, the same shape as search results.
        Found.ItemsSource = Named().Select(n => new Hit("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"), n.Item2, $"{n.Item1}", Themes.Brush("Ink"), n.Item1, 0)).ToList();
    }

    private void Found_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: Hit hit }) return;
        // A monster hit opens its drops; an item hit replaces the list with up to 25 monsters that
        // drop it, with the chance as a percent formatted so that 12.5 shows "12.5%" and 3 shows
        // "3%".
        if (hit.Npc != 0) { Choose(hit.Npc); return; }
        // An item shows the monsters that drop it.
        Found.ItemsSource = _drops.WhoDrops(hit.Item, 25).Select(c => new Hit("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"),
            _names.NpcName(c.Item1) ?? c.Item2, $"{c.Item3:0.##}%", Themes.Brush("Ink"), c.Item1, 0)).ToList();
        // Those new rows carry `Npc`, so clicking one chooses that monster.
        if (sender is FrameworkElement f) ItemTooltip.Show(f, _icons, hit.Item, hit.Title);
    }

    private void Choose(int npc)
    {
        // Choosing a monster switches to its own drops tab, harvests its knowledge, then redraws.
        _chosen = npc;
        _world = false;
        _knowledge.Harvest(npc);
        ShowDrops();
    }

    private void Pin_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Nothing is pinned until a monster is chosen.
        if (_chosen == 0) return;
        // Pins are stored as "id<tab>name"; the name falls back to the drop data when the name
        // table has none.
        var name = _names.NpcName(_chosen) ?? _drops.NameOf(_chosen);
        // A monster is pinned only once.
        if (_config.Pins.Any(p => p.StartsWith($"{_chosen}\t"))) return;
        // New pins go to the front and the list is cut to three, so pinning a fourth monster drops
        // the oldest.
        _config.Pins.Insert(0, $"{_chosen}\t{name}");
        while (_config.Pins.Count > 3) _config.Pins.RemoveAt(_config.Pins.Count - 1);
        _config.Save();
        ShowPins();
    }

    private void ShowPins()
    {
        // Entries that do not split into a number and a name are skipped, and the current name
        // from the table is preferred over the stored one.
        Pinned.ItemsSource = _config.Pins.Select(p => p.Split('\t'))
            .Where(p => p.Length == 2 && int.TryParse(p[0], out _))
            .Select(p => new PinRow(_names.NpcName(int.Parse(p[0])) ?? p[1], int.Parse(p[0]))).ToList();
    }

    private void Pinned_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: PinRow pin }) Choose(pin.Npc);
    }

    /// The ✕ on a pin unpins only that one; the window and its other pins are untouched.
    private void Pinned_Remove(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: PinRow pin }) return;
        // Removes by id prefix, so every stored entry for that monster goes.
        _config.Pins.RemoveAll(p => p.StartsWith($"{pin.Npc}\t"));
        _config.Save();
        ShowPins();
    }

    /// <summary>Switch between the chosen monster's drops and every monster's. No separate panel,
    /// just the panel that is here.</summary>
    private void TabOwn_Click(object sender, MouseButtonEventArgs e)
    { e.Handled = true; _world = false; ShowDrops(); }

    /// <summary>
    /// Shows every monster's drops in the same panel.
    /// </summary>
    private void TabWorld_Click(object sender, MouseButtonEventArgs e)
    { e.Handled = true; _world = true; ShowDrops(); }

    /// <summary>
    /// Built on each read, so labels follow the current language; the first entry has an empty key.
    /// </summary>
    private static (string Key, string Label)[] Grades => new[]
    {
        ("", Lang.L("cs345")), ("common", Lang.L("cs346")), ("rare", Lang.L("cs347")),
        ("legend", Lang.L("cs348")), ("unique", Lang.L("cs349")), ("epic", Lang.L("cs350")), ("mythic", Lang.L("cs351"))
    };

    private void Quality_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: QualityChip chip }) return;
        // `ShowDrops` reads `_quality` to filter the panel by the chosen grade.
        _quality = chip.Key;
        ShowDrops();
    }
}
