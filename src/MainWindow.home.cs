/*
 * Drives the home view of the main window: inline renaming of the farm session, the
 * start/pause/stop controls, the stat tiles, the top-drops list and the loot card with its grid of
 * loot sources. It reads shared window state: `_session` (null when nothing is recorded),
 * `_paused`, `_lootExpanded`, `_cancelRename`, `_pendingName` and `_lootDrawn`, the last drawn
 * loot signature. The tray menu reaches the same actions through `FarmStart`, `FarmPause` and
 * `FarmStop`, which call the window's click handlers. `ShowLoot` redraws the loot card through
 * `ShowLootCard`. The card rebuilds its header facts on every call but its source grid only when a
 * signature built from the session, layout, elapsed minutes, pins and item counts changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>
    /// Escape discards the edited text and Return keeps it; both mark the key handled so it goes no
    /// further.
    /// </summary>
    private void SessionNameEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Set before `FinishRename`, which reads the flag and then resets it.
            _cancelRename = true;
            FinishRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            FinishRename();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing focus commits like Return. After Escape or Return the editor is already collapsed, so
    /// this later call stops at the visibility check.
    /// </summary>
    private void SessionNameEdit_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => FinishRename();

    private void FinishRename()
    {
        // Makes repeated calls harmless: only the first call after the editor opens does any work.
        if (SessionNameEdit.Visibility != System.Windows.Visibility.Visible) return;
        // Blank or whitespace-only text leaves the old name in place.
        if (!_cancelRename && !string.IsNullOrWhiteSpace(SessionNameEdit.Text))
        {
            if (_session != null)
            {
                _session.Name = SessionNameEdit.Text.Trim();
                ShowCaptureStatus();
            }
            else
            {
                // With no session yet, the name is held in `_pendingName` and shown on the home
                // header.
                _pendingName = SessionNameEdit.Text.Trim();
                HomeSessionName.Text = _pendingName;
            }
        }
        // Cleared so the next edit starts uncancelled, whichever branch ran.
        _cancelRename = false;
        SessionNameEdit.Visibility = System.Windows.Visibility.Collapsed;
        SessionNameDisplay.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Derives every control state from `_session` and `_paused`. With no session, Start is full
    /// and Pause/Stop dimmed. While recording, Start is dimmed. While paused, Start's tooltip
    /// offers resume.
    /// </summary>
    private void Buttons()
    {
        var active = _session != null;
        StartButton.ToolTip = Lang.L(active && _paused ? "farmResumeTip" : "farmStartTip");
        PauseButton.ToolTip = Lang.L(_paused ? "farmResumeTip" : "farmPauseTip");
        PauseGlyph.Text = _paused ? "\uE768" : "\uE769";            // play / pause
        StartButton.Opacity = active && !_paused ? 0.45 : 1;      // nothing to start while recording
        PauseButton.Opacity = active ? 1 : 0.45;
        StopButton.Opacity = active ? 1 : 0.45;
        LootChipText.Text = Lang.L(_paused ? "lootPaused" : "lootCurrent");
        // A resource reference, so the text follows theme changes. The badge brush below is a new
        // brush built from the colour current at this call.
        LootChipText.SetResourceReference(TextBlock.ForegroundProperty, _paused ? "Gold" : "Good");
        // The tint of the badge keeps the same hue with the new text colour.
        if (TryFindResource(_paused ? "Gold" : "Good") is SolidColorBrush chip)
            LootChip.Background = new SolidColorBrush(chip.Color) { Opacity = 0.2 };
    }

    /// <summary>The farm/pause state the tray menu shows when it opens.</summary>
    internal (bool Active, bool Paused) FarmState => (_session != null, _paused);

    /// <summary>A left-button press, as the in-window buttons receive it.</summary>
    private static MouseButtonEventArgs MenuClick() => new(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent };

    // The tray menu's entries — same actions as the buttons beside the title.
    internal void FarmStart()
    {
        // A synthetic left click drives the same handler as the button. If still no session exists
        // afterwards, the start did not happen and a toast says so.
        Start_Click(this, MenuClick());
        if (_session == null) AlertToast.Show(Lang.L("farmNoStream"));
    }
    internal void FarmPause() => Pause_Click(this, MenuClick());
    internal void FarmStop() => Stop_Click(this, null);

    private void ShowTiles()
    {
        var s = _session;
        // Key is what the config filters on, Icon names the png under /assets/stat-icons. With no
        // session, numbers fall back to 0 and the location to "—".
        var all = new (string Key, string Icon, string Title, string Value, string Note)[]
            {
            ("time",        "session-time",     Lang.L("cs175"), Clock(s?.Seconds ?? 0),
                      s == null ? Lang.L("cs202") : _paused ? Lang.L("cs203") : Lang.L("cs204")),
            ("mobs",        "mobs-killed",      Lang.L("cs205"),     Count(s?.KillCount ?? 0),        Lang.L("cs206")),
            ("kinah",       "kinah",            Lang.L("cs207"),        Count(s?.Kinah ?? 0),            Lang.L("cs208")),
            ("drop",        "drop-value",       Lang.L("cs209"),   Count(s?.VendorTotal ?? 0),      Lang.L("cs208")),
            ("exp",         "exp",              Lang.L("cs210"),   Count(s?.Experience ?? 0),       Lang.L("cs211")),
            ("ap",          "ap",               Lang.L("cs212"),    Count(s?.Abyss ?? 0),            Lang.L("cs213")),
            ("players",     "players-killed",   Lang.L("cs214"),Count(s?.PersonalKills ?? 0),    Lang.L("cs215")),
            ("deaths",      "deaths",           Lang.L("cs216"),     Count(s?.Deaths ?? 0),           Lang.L("cs217")),
            ("location",    "location",         Lang.L("cs218"),     s?.Location ?? "—",              ""),
            ("kinah-hour",  "kinah-per-hour",   Lang.L("cs219"),Count(s?.PerHour(s.Kinah) ?? 0),        Lang.L("cs220")),
            ("mobs-hour",   "mobs-per-hour",    Lang.L("cs221"), Count(s?.PerHour(s.KillCount) ?? 0),    Lang.L("cs222")),
            ("exp-hour",    "exp-per-hour",     Lang.L("cs223"),  Count(s?.PerHour(s.Experience) ?? 0),  Lang.L("cs224")),
            ("profit",      "profit",           Lang.L("cs225"),        Count(s?.Profit ?? 0),           Lang.L("cs208")),
            ("profit-hour", "profit-per-hour",  Lang.L("cs226"), Count(s?.PerHour(s.Profit) ?? 0),       Lang.L("cs220")),
            ("drop-hour",   "drop-per-hour",    Lang.L("cs227"),   Count(s?.PerHour(s.VendorTotal) ?? 0),   Lang.L("cs220"))
                };
        // `Where` keeps array order, so the array's order is the tile order on screen.
        Tiles.ItemsSource = all.Where(c => _config.ShowingBlock(c.Key))
            .Select(c => new Tile($"/assets/stat-icons/{c.Icon}.png", c.Title, c.Value, c.Note)).ToList();
    }

    private void ShowLoot()
    {
        var s = _session;
        ShowLootCard(s);
        // No session: clear the list and show the empty hint.
        if (s == null) { TopDrops.ItemsSource = null; TopDropsEmpty.Visibility = System.Windows.Visibility.Visible; return; }
        // Prefers `LootItems` grouped by item, worth `ValueOf(id)` times the summed count. Only
        // when that is empty does it fall back to `Drops` with their own totals and names. For
        // example, rows of item 5 with counts 3 and 2 at `ValueOf` 100 give Count 5, Total 500.
        // The six largest totals are kept, ties going to the larger count.
        var top = (s.LootItems.Any()
            ? s.LootItems.GroupBy(l => l.ItemId).Select(g => (Id: g.Key, Count: g.Sum(l => l.Count), Total: FarmSession.ValueOf(g.Key) * g.Sum(l => l.Count), Name: ""))
            : s.Drops.Select(d => (Id: d.ItemId, Count: (long)d.Count, d.Total, d.Name)))
            .OrderByDescending(d => d.Total).ThenByDescending(d => d.Count).Take(6)
            .ToList();
        // The loot path carries an empty name, so the name comes from `_names` with the row's own
        // name as fallback. The long count is clamped into int range.
        TopDrops.ItemsSource = top.Select(d => new TopLine(
            _names.ItemName(d.Id) ?? d.Name, (int)Math.Min(int.MaxValue, d.Count), Count(d.Total), DropWindow.GradeBrush(_names.Quality(d.Id)), d.Id)).ToList();
        TopDropsEmpty.Visibility = top.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    // ----- Loot sources ------------------

    private void LootExpand_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;                                        // do not reach the title bar (drags the window)
        _lootExpanded = !_lootExpanded;
        ShowLootSpread();
    }

    /// <summary>
    /// Expanded, the loot card spans the body and the tiles and the side column are hidden.
    /// Collapsed, the loot goes back into its own cell.
    /// </summary>
    private void ShowLootSpread()
    {
        // Expanded, the card moves to row 1 and spans two rows and two columns; collapsed, it sits
        // in row 2 in one cell.
        var open = _lootExpanded;
        Grid.SetRow(BlockLoot, open ? 1 : 2);
        Grid.SetRowSpan(BlockLoot, open ? 2 : 1);
        Grid.SetColumnSpan(BlockLoot, open ? 2 : 1);
        BlockLoot.Margin = open ? new Thickness(0, 13, 0, 0) : new Thickness(0, 3, 14, 0);
        // `Hidden` rather than `Collapsed` keeps their layout space, so the grid's rows and
        // columns do not resize.
        Tiles.Visibility = HomeSide.Visibility = open ? Visibility.Hidden : Visibility.Visible;
        LootExpandGlyph.Text = open ? "\uE73F" : "\uE740";       // collapse / expand
        LootExpandButton.ToolTip = Lang.L(open ? "lootCollapse" : "lootExpand");
    }

    // A wider loot cell holds more sources in a row; redraw with the new column count.
    private void LootSources_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width affects the column count, so height changes are ignored.
        if (e.WidthChanged) ShowLootCard(_session);
    }

    /// <summary>
    /// `brush` is a resource key, bound by reference so theme changes recolour the text.
    /// </summary>
    private static TextBlock LootText(string text, double size, string brush, bool bold = false)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    private void ShowLootCard(AionDropTracker.Services.FarmSession s)
    {
        // An empty list when there is no session lets the code below run without null checks on
        // items.
        var items = s != null ? s.LootItems.ToList() : new List<AionDropTracker.Services.LootRow>();
        // Null until a minute has passed, so per-hour figures stay hidden early on. For example,
        // 90 seconds gives 0.025 hours.
        var hours = s != null && s.Seconds >= 60 ? s.Seconds / 3600d : (double?)null;

        LootHead.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
        // Header facts are rebuilt on every call, unlike the source grid below, which is skipped
        // when unchanged.
        LootFacts.Children.Clear();
        if (s != null)
        {
            LootSince.Text = Lang.L("lootSince", s.StartedAt);
            LootFacts.Children.Add(LootText(Lang.L("lootActive", Clock(s.Seconds)), 12, "Dim"));
            LootFacts.Children.Add(LootText(Lang.L("lootItemsCount", items.Sum(l => l.Count).ToString("N0", Lang.Culture)), 12, "Dim"));
            // The loot's worth at the vendor's price (ValueOf), and per hour once a minute has passed.
            var vendor = items.Sum(l => FarmSession.ValueOf(l.ItemId) * l.Count);
            // A zero value adds no worth line at all.
            if (vendor > 0)
            {
                var kinah = LootText("≈ ", 12, "Dim");
                kinah.ToolTip = Lang.L("lootValueHint");
                var run = new System.Windows.Documents.Run(LootView.Short(vendor)) { FontWeight = FontWeights.SemiBold };
                run.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Ink");
                kinah.Inlines.Add(run);
                kinah.Inlines.Add(" " + Lang.L("lootKinah"));
                // For example, 12000 kinah of loot after half an hour shows 24000 per hour.
                if (hours is double hour) kinah.Inlines.Add(" · " + Lang.L("lootPerHourValue", LootView.Short((double)vendor / hour)));
                LootFacts.Children.Add(kinah);
            }
            // Currencies picked up, largest amount first.
            foreach (var c in s.Loot.Where(l => FarmSession.IsCurrency(l.ItemId))
                                    .GroupBy(l => l.ItemId).Select(g => (Id: g.Key, Count: g.Sum(l => l.Count))).OrderByDescending(c => c.Count))
            {
                var fact = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = _names.ItemName(c.Id) };
                fact.Children.Add(new Image { Source = Picture(c.Id), Width = 15, Height = 15, Margin = new Thickness(0, 0, 4, 0) });
                fact.Children.Add(LootText(c.Count.ToString("N0", Lang.Culture), 12, "Ink"));
                LootFacts.Children.Add(fact);
            }
            // The location is added only when non-empty.
            if (s.Location.Length > 0) LootFacts.Children.Add(LootText(s.Location, 12, "Faint"));
        }

        // No point redrawing (and the item tiles flashing) on a later tick of the same state.
        var groups = LootOrder.Select(src => (Src: src, Items: items.Where(l => l.Source == src).ToList()))
                              .Where(g => g.Items.Count > 0).ToList();
        var width = LootSources.ActualWidth > 0 ? LootSources.ActualWidth : 680;   // only just after start, before the first layout
        const double col = 232;              // the width of one column
        // Fits 232-unit columns into the width, clamped to between 1 and the number of groups. The
        // +12 matches the right margin the last column lacks. For example, width 680 gives 692 /
        // 232 = 2.98, so 2 columns; with one group, 1.
        var columns = Math.Max(1, Math.Min(Math.Max(1, groups.Count), (int)((width + 12) / col)));
        // Elapsed time enters the signature as whole minutes, or -1 before the first minute, so
        // the per-hour chips refresh at most once a minute. Width changes redraw only when the
        // column count changes.
        var key = $"{s?.SessionKey}|{columns}|{(hours.HasValue ? Math.Round((double)hours * 60) : -1)}|{string.Join(",", _config.Overlay.LootPinned)}|" +
                  string.Join(";", items.Select(l => $"{l.ItemId}:{l.Source}:{l.Count}"));
        if (key == _lootDrawn) return;
        _lootDrawn = key;

        // All three collections are cleared so no stale rows or columns survive a change in group
        // count.
        LootSources.Children.Clear();
        LootSources.RowDefinitions.Clear();
        LootSources.ColumnDefinitions.Clear();
        // With nothing to show, a single centred message replaces the grid, worded by whether a
        // session exists.
        if (groups.Count == 0)
        {
            var empty = LootText(s == null ? Lang.L("lootNoSession") : Lang.L("lootEmpty"), 12.5, "Dim");
            empty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 24, 0, 0);
            empty.TextWrapping = TextWrapping.Wrap;
            LootSources.Children.Add(empty);
            return;
        }
        for (var c = 0; c < columns; c++) LootSources.ColumnDefinitions.Add(new ColumnDefinition());
        // Ceiling division: 5 groups in 2 columns gives (5 + 1) / 2 = 3 rows.
        for (var r = 0; r < (groups.Count + columns - 1) / columns; r++) LootSources.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < groups.Count; i++)
        {
            var (src, g) = groups[i];
            // Every column but the last gets a 12-unit gap on its right; each cell gets 14 below.
            var cell = new StackPanel { Margin = new Thickness(0, 0, (i % columns) < columns - 1 ? 12 : 0, 14) };
            // Fills row by row: with 2 columns, group 3 lands in column 1 of row 1.
            Grid.SetColumn(cell, i % columns);
            Grid.SetRow(cell, i / columns);
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            var total = g.Sum(l => l.Count);
            var vendor = g.Sum(l => FarmSession.ValueOf(l.ItemId) * l.Count);
            var sum = LootText(total.ToString("N0", Lang.Culture) + (vendor > 0 ? " · " + LootView.Short(vendor) : ""), 11, "Dim");
            // Docked right and added first, so the title added next fills the remaining left space
            // as the panel's last child.
            DockPanel.SetDock(sum, Dock.Right);
            head.Children.Add(sum);
            head.Children.Add(LootText(Lang.L("lootSrc" + src).ToUpper(Lang.Culture), 11, "Faint", true));
            cell.Children.Add(head);
            var wrap = new WrapPanel();
            // `hours` is passed on so each chip can show its per-hour figure once a minute has
            // passed.
            foreach (var l in g) wrap.Children.Add(LootItemChip(l.ItemId, l.Count, hours));
            cell.Children.Add(wrap);
            LootSources.Children.Add(cell);
        }
    }
}
