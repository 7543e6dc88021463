/*
 * Builds a borderless, always-on-top WPF window that shows one saved character's resources. It
 * shows an Aether gauge card, a wrap of entry-resource chips, and, for the character being played,
 * ticket and bag rows from the live inventory plus remaining Abyss time. Open passes the HUD's
 * values to the shared Characters roster, builds the window, places it beside the anchor and shows
 * it. The constructor picks which roster key to show, builds a header with a character picker and
 * calls Draw. A one-second timer and icon arrivals call Draw again, and it reads Characters.All
 * under that list's lock each time. ResolveKey and SelectCharacter hold the key-matching rules
 * that the two self-tests check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

// Per-character resource panel opened from the HUD: the Aether gauge, entry
// tickets and, for the character being played, inventory tickets and bags.
internal sealed class CurrencyWindow : Window
{
    /// <summary>
    /// The instance created by Open. Open closes it before making a new one, and the window's
    /// Closed handler sets it back to null, so Open keeps at most one of its windows alive.
    /// </summary>
    static CurrencyWindow? _open;

    /// <summary>
    /// The rows Draw rebuilds; its children are cleared on every draw, so nothing added here
    /// outlives the next tick.
    /// </summary>
    readonly StackPanel _list = new();
    /// <summary>
    /// The width and margin set here are replaced in the constructor by an automatic width of 80 to
    /// 150 pixels.
    /// </summary>
    readonly ComboBox _characterPicker = new()
    {
        Width = 235,
        Margin = new Thickness(0, 0, 12, 0),
    };
    readonly UniformGrid _totals = new()
    {
        Columns = 3,
        Margin = new Thickness(0, 0, 0, 10),
    };
    /// <summary>
    /// Name of the character being played. Together with _currentServer it forms the "server|name"
    /// string that Draw compares with _selectedKey to decide whether live inventory rows belong on
    /// screen.
    /// </summary>
    readonly string _current;
    /// <summary>
    /// Server id of the played character. When the caller passes 0 or less, the constructor may
    /// take it from the resolved roster key.
    /// </summary>
    readonly int _currentServer;
    /// <summary>
    /// Roster key of the character on display. The picker changes it, and RefreshCharacterPicker
    /// re-resolves it when no roster entry carries it any more.
    /// </summary>
    string _selectedKey;
    string _sort = "total";
    /// <summary>
    /// Started on Loaded unless App.Smoke is set, and stopped when the window closes.
    /// </summary>
    readonly DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    readonly uint? _aether;
    readonly string? _aetherSummary;
    /// <summary>
    /// Item id to count. It is replaced on every Draw when _inventoryProvider is set, and is
    /// otherwise the snapshot given at construction.
    /// </summary>
    IReadOnlyDictionary<int, uint> _inventory;
    readonly Func<IReadOnlyDictionary<int, uint>?>? _inventoryProvider;
    readonly ClientNames? _names;
    readonly Icons? _icons;
    /// <summary>
    /// Set while a redraw for an arrived icon is queued on the dispatcher, so a burst of arrivals
    /// produces one redraw instead of one per icon.
    /// </summary>
    bool _redrawQueued;

    // Opens beside the HUD panel that was clicked: to its right when there is
    // room, else to its left, and below it or else above it. A previous
    // instance is closed first.
    internal static void Open(Window anchor, string name, int server, uint? kinah,
        uint? engraved, FarmSession session, uint? aether = null, string? aetherSummary = null,
        IReadOnlyDictionary<int, uint> inventory = null, ClientNames names = null,
        Icons icons = null, CharacterResources resources = null,
        Func<IReadOnlyDictionary<int, uint>?>? inventoryProvider = null)
    {
        _open?.Close();
        // Runs before the constructor, so the roster the constructor resolves its key from already
        // includes whatever this call records.
        Characters.Update(name, server, kinah, engraved, aether);
        // Resources are stored only when they report values and a roster entry exists for this
        // name and server. An empty snapshot leaves the saved resources in place, and the roster
        // is saved only in that case.
        if (resources is { HasValues: true } && Characters.Find(name, server) is { } character)
        {
            character.Resources = resources;
            Characters.Save();
        }
        _open = new CurrencyWindow(name, session, aether, aetherSummary, inventory, names, icons, server, inventoryProvider);
        _open.Closed += (_, _) => _open = null;
        var area = WindowDrag.WorkAreaOf(anchor);
        // Example: with anchor Left 100, width 200, window width 300 and work-area right edge
        // 1920, the test is 100 + 200 + 8 + 300 = 608, which is within 1920, so left becomes 308.
        // Without room on the right, left becomes 100 − 308 = −208, and the check below catches
        // that.
        double left = anchor.Left + anchor.ActualWidth + 8 + _open.Width <= area.Right
            ? anchor.Left + anchor.ActualWidth + 8
            : anchor.Left - _open.Width - 8;
        // Neither side fits: fall back to the anchor's own left edge, kept on
        // the work area.
        if (left < area.Left)
            left = Math.Clamp(anchor.Left, area.Left, Math.Max(area.Left, area.Right - _open.Width));
        // The first choice is 8 pixels below the anchor's bottom edge.
        double top = anchor.Top + anchor.ActualHeight + 8;
        // Height is unset while the window sizes to content, so the content is measured instead.
        var content = (UIElement)_open.Content;
        // Measuring against MaxHeight bounds the reported height, so a long list yields at most
        // the capped height rather than its full length.
        content.Measure(new Size(_open.Width, _open.MaxHeight));
        double height = content.DesiredSize.Height;
        // If the window would run past the bottom of the work area, it moves to 8 pixels above the
        // anchor instead.
        if (top + height > area.Bottom)
            top = anchor.Top - height - 8;
        // Math.Max keeps the clamp's upper bound at or above its lower bound; Math.Clamp throws
        // when max is less than min, which would happen if the window were wider than the work
        // area.
        _open.Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - _open.Width));
        _open.Top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - height));
        _open.Show();
    }

    // The window fed a made-up roster, for screenshots.
    internal static Window Preview()
    {
        // Replaces the shared roster's contents in place under its lock. The previous entries are
        // not restored here.
        lock (Characters.All)
        {
            Characters.All.Clear();
            Characters.All.Add(new() { Name = "Ainura", Server = 2301, Kinah = 18_450_200, Engraved = 2_310_000, Aether = 730, Resources = CharacterResources.ScreenshotSample(), Seen = DateTimeOffset.UtcNow, Pinned = true });
            Characters.All.Add(new() { Name = "Kestrel", Server = 2302, Kinah = 6_120_900, Engraved = 845_000, Aether = 510, Seen = DateTimeOffset.UtcNow.AddHours(-5) });
            Characters.All.Add(new() { Name = "Mirelle", Server = 1301, Kinah = 940_350, Engraved = 12_000, Seen = DateTimeOffset.UtcNow.AddDays(-2) });
        }
        // Built with no session, inventory, names or icons. Server 2301 matches the first sample
        // entry, so ResolveKey returns that entry's exact key.
        var window = new CurrencyWindow("Ainura", null, 730, null, null, null, null, 2301)
        {
            Left = 40,
            Top = 40,
        };
        // Waits for Loaded so the logical tree is complete before it is searched for tagged
        // expanders.
        window.Loaded += (_, _) => ExpandResourceExtras(window);
        return window;
    }

    // Opens every expander tagged as resource extras anywhere below root.
    static void ExpandResourceExtras(DependencyObject root)
    {
        // The property pattern matches only an Expander whose Tag equals the string
        // "resource-extras".
        if (root is Expander
            {
                Tag: "resource-extras",
            } expander)
        {
            expander.IsExpanded = true;
        }
        // Logical children can include plain strings or other content that is not a
        // DependencyObject; those are skipped and only elements are searched further.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependency)
                ExpandResourceExtras(dependency);
        }
    }

    CurrencyWindow(string current, FarmSession session, uint? aether = null,
        string? aetherSummary = null, IReadOnlyDictionary<int, uint> inventory = null,
        ClientNames names = null, Icons icons = null, int currentServer = 0,
        Func<IReadOnlyDictionary<int, uint>?>? inventoryProvider = null)
    {
        _current = current;
        _currentServer = currentServer;
        // The roster is shared with other code, so it is read under its own lock.
        lock (Characters.All)
            _selectedKey = ResolveKey(Characters.All, current, currentServer);
        // With no known server, the window adopts the server from the resolved key, but only when
        // the key names the same character, ignoring case. Example: current "Rowan", server 0, and
        // a roster holding "1510|Rowan" resolves to that key, so _currentServer becomes 1510.
        // Draw's live-inventory check can then match.
        if (currentServer <= 0 && _selectedKey.Split('|', 2) is [var lookupKeyServer, var lookupKeyName]
            && string.Equals(lookupKeyName, current, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(lookupKeyServer, out var lookupServerId))
            _currentServer = lookupServerId;
        _aether = aether;
        _aetherSummary = aetherSummary;
        // An empty dictionary stands in for no inventory, so Draw can enumerate it without a null
        // check.
        _inventory = inventory ?? new Dictionary<int, uint>();
        _inventoryProvider = inventoryProvider;
        _names = names;
        _icons = icons;
        _refreshTimer.Tick += (_, _) =>
        {
            // Skip the redraw while something in the list has keyboard focus,
            // so it isn't rebuilt underneath the user.
            if (!_list.IsKeyboardFocusWithin)
                Draw();
        };
        Loaded += (_, _) => { if (!App.Smoke) _refreshTimer.Start(); };
        Closed += (_, _) => _refreshTimer.Stop();
        // Icons raises Arrived for each icon that finishes loading. The handler is removed on
        // Closed so the icon source holds no reference to a closed window.
        if (_icons is not null)
            _icons.Arrived += ResourceIconsArrived;
        Closed += (_, _) =>
        {
            if (_icons is not null)
                _icons.Arrived -= ResourceIconsArrived;
        };
        Title = Lang.L("cwTitle");
        Width = 300;
        SizeToContent = SizeToContent.Height;
        // The height is capped at 680 pixels or 40 less than the primary work area, whichever is
        // smaller; the ScrollViewer takes over beyond that.
        MaxHeight = Math.Min(680, SystemParameters.WorkArea.Height - 40);
        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle.None, which is set just above; the
        // rounded Border then draws the visible shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var root = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
        };
        // Resource references follow theme changes at runtime instead of copying the brushes once.
        root.SetResourceReference(Border.BackgroundProperty, "Back");
        root.SetResourceReference(Border.BorderBrushProperty, "Line");
        var dock = new DockPanel();
        root.Child = dock;
        Content = root;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        WindowDrag.Attach(this, header);
        // The handler marks the press as handled so it does not bubble to the header, which
        // WindowDrag.Attach has taken over.
        var close = Text("✕", 14, "Faint");
        close.Cursor = Cursors.Hand;
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // A local alias for the picker, used while it is filled and wired.
        var sort = _characterPicker;
        sort.ToolTip = Lang.L("cwSelectCharacter");
        lock (Characters.All)
        {
            // The selected character comes first, then the most recently seen.
            // RefreshCharacterPicker rebuilds the items whenever their key order differs from the
            // order it computes.
            foreach (var entry in Characters.All
                .OrderByDescending(c => c.Key == _selectedKey)
                .ThenByDescending(c => c.Seen))
            {
                sort.Items.Add(PickerItem(entry));
            }
        }
        // Left null when no item carries the key, for example when the roster is empty.
        sort.SelectedItem = sort.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == _selectedKey);
        sort.SelectionChanged += (_, _) =>
        {
            // Items.Clear in RefreshCharacterPicker also raises this event with no selection; the
            // pattern fails in that case and the event is ignored.
            if (sort.SelectedItem is ComboBoxItem { Tag: string key })
            {
                _selectedKey = key;
                Draw();
            }
        };
        DockPanel.SetDock(sort, Dock.Right);
        header.Children.Add(sort);
        // Replaces the fixed initial width with an automatic one between 80 and 150 pixels, so a
        // long name is trimmed rather than pushing the title away.
        _characterPicker.Width = double.NaN;
        _characterPicker.MinWidth = 80;
        _characterPicker.MaxWidth = 150;
        _characterPicker.Margin = new Thickness(0, 0, 8, 0);
        _characterPicker.FontSize = 12;
        _characterPicker.VerticalAlignment = VerticalAlignment.Center;
        var title = Text(Lang.L("cwTitle"), 14, "Ink");
        title.FontWeight = FontWeights.SemiBold;
        // The title is added last, so the DockPanel's default last-child fill gives it the width
        // left between the docked controls.
        header.Children.Add(title);
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scroll.Content = _list;
        // Added last, the scroller fills the area under the header, and the window's MaxHeight
        // decides when a scrollbar appears.
        dock.Children.Add(scroll);
        // The first draw happens inside the constructor, so Open can measure the finished content
        // before it positions the window.
        Draw();
    }

    // Rebuilds the list for the selected character; runs on open, when the
    // picker changes and on each refresh tick.
    void Draw()
    {
        // Pull the latest inventory when a live source is attached.
        if (_inventoryProvider is not null)
            _inventory = _inventoryProvider() ?? new Dictionary<int, uint>();
        // The picker is checked first because it may replace _selectedKey, and the selection just
        // below must use the corrected key.
        RefreshCharacterPicker();
        List<Characters.Entry> chosen;
        // SelectCharacter returns zero or one entry, so the loop below adds at most one card and
        // one chip row.
        lock (Characters.All)
            chosen = SelectCharacter(Characters.All, _selectedKey);
        _list.Children.Clear();
        foreach (var chosenEntry in chosen)
        {
            AddResourceRows(_list, chosenEntry.Resources, chosenEntry.Aether);
        }
        // Tickets and bags come from the live inventory, which only belongs to
        // the character being played.
        if (_selectedKey == $"{_currentServer}|{_current}")
        {
            // Keeps items with a positive count whose id is listed in EntryTicketIds or passes
            // IsBagKey, in ascending id order, so the rows keep a stable order between ticks.
            foreach (var (id, count) in _inventory.Where(i => i.Value > 0
                && (EntryTicketIds.Contains(i.Key) || IsBagKey(i.Key)))
                .OrderBy(i => i.Key))
            {
                // Rows without a client name are skipped; a bare id means
                // nothing to the player.
                if (_names?.ItemName(id) is { Length: > 0 } itemName)
                    _list.Children.Add(ListLine(
                        _icons?.Of(id), itemName, count.ToString("N0", Lang.Culture)));
            }
        }
        // Remaining Abyss time, base plus bonus, in whole hours or minutes.
        if (chosen.FirstOrDefault()?.Resources?.AbyssSeconds is { } abyss
            && abyss + (chosen[0].Resources!.AbyssBonusSeconds ?? 0) > 0)
        {
            // Integer division truncates. For example, 5,400 seconds plus 1,800 bonus seconds is
            // 7,200, which shows as "2h", while 3,599 seconds shows as "59m". A total of 0 is
            // excluded by the condition above.
            ulong value = abyss + (chosen[0].Resources!.AbyssBonusSeconds ?? 0);
            _list.Children.Add(ListLine(AbyssIcon(), Lang.L("resourceAbyssTime"),
                value >= 3600 ? $"{value / 3600}h" : $"{value / 60}m"));
        }
        // With no roster entry for the key, only this message is shown. The Abyss check above also
        // finds nothing, because FirstOrDefault returns null.
        if (chosen.Count == 0)
        {
            var waiting = Text(Lang.L("cwWaitingSnapshot"), 13, "Dim");
            waiting.TextWrapping = TextWrapping.Wrap;
            _list.Children.Add(waiting);
        }
    }

    void RefreshCharacterPicker()
    {
        List<Characters.Entry> entries;
        // The roster is copied under its lock, and the rest of the method works on that copy.
        lock (Characters.All)
            entries = Characters.All.ToList();
        // Key matching here ignores case, as SelectCharacter does. A key that has vanished, for
        // example after the roster is replaced, is resolved again from the played character's name
        // and server.
        if (!entries.Any(entry => string.Equals(entry.Key, _selectedKey, StringComparison.OrdinalIgnoreCase)))
            _selectedKey = ResolveKey(entries, _current, _currentServer);
        var ordered = entries
            .OrderByDescending(entry => string.Equals(entry.Key, _selectedKey, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(entry => entry.Seen)
            .ToList();
        // A refresh must not close an open dropdown or churn every item while the user
        // is choosing; only rebuild when roster membership or the active key changes.
        if (_characterPicker.IsDropDownOpen || ordered.Select(entry => entry.Key).SequenceEqual(_characterPicker.Items.Cast<ComboBoxItem>().Select(item => (string)item.Tag)))
            return;
        // The items are rebuilt only when the roster or the leading key has changed.
        _characterPicker.Items.Clear();
        foreach (var entry in ordered)
            _characterPicker.Items.Add(PickerItem(entry));
        // Setting SelectedItem raises SelectionChanged, which calls Draw again. That nested call
        // finds the items already in order, returns from here at once and rebuilds the list before
        // the outer Draw continues.
        _characterPicker.SelectedItem = _characterPicker.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals((string)item.Tag, _selectedKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Arrivals for ids that Draw never shows as ticket or bag rows are ignored. The first relevant
    /// arrival queues one Background-priority redraw and later ones wait for it.
    /// </summary>
    void ResourceIconsArrived(int id)
    {
        if ((!EntryTicketIds.Contains(id) && !IsBagKey(id)) || _redrawQueued)
            return;
        _redrawQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                _redrawQueued = false;
                // The queued redraw is dropped if the window has closed or has not loaded by the
                // time it runs.
                if (IsLoaded)
                    Draw();
            }));
    }

    /// <summary>
    /// The hundred-millions digit must be 6 and the four digits above the thousands must read 0900.
    /// For example, 600_900_123 / 1000 = 600_900, and 600_900 % 10_000 = 900, so it matches;
    /// 601_900_000 leaves 1_900, so it does not.
    /// </summary>
    internal static bool IsBagKey(int id) => id / 100_000_000 == 6 && id / 1000 % 10_000 == 900;
    /// <summary>
    /// The Tag carries the roster key that the picker logic matches on. The tooltip shows a dash
    /// when ServerNames has no name for the server.
    /// </summary>
    private static ComboBoxItem PickerItem(Characters.Entry entry) =>
        new()
        {
            Content = entry.Name,
            Tag = entry.Key,
            ToolTip = $"{entry.Name} · {ServerNames.Name(entry.Server) ?? "—"}",
        };

    // The Abyss region icon, cropped to its centre.
    static ImageSource? AbyssIcon() =>
        EventIcons.Get("AbyssRegionReference", "ev") is BitmapSource source
            ? new CroppedBitmap(source, new Int32Rect(22, 20, 30, 30))
            : null;

    // The Aether gauge, then one chip per entry resource.
    void AddResourceRows(StackPanel parent,
        CharacterResources resources, uint? aether)
    {
        // A bonus without a base leaves the base unknown rather than taking
        // the HUD total in its place.
        uint? aetherBase = resources?.AetherBase
            ?? (resources?.AetherExtra is null ? aether : null);
        // A bonus of 0 counts as no bonus, so no "(+0)" appears on the gauge.
        uint? aetherBonus = resources?.AetherExtra is { } extra && extra > 0 ? extra : null;
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1),
            ToolTip = Lang.L("cwAether"),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Field");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var stack = new StackPanel();
        var header = new DockPanel();
        var glyph = new Image
        {
            Source = EventIcons.Get("Icon_Item_Odenergy_A_001", "ev"),
            Width = 32, Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
        };
        DockPanel.SetDock(glyph, Dock.Left);
        header.Children.Add(glyph);
        // A lifted comparison: an unknown base is never treated as full.
        if (aetherBase >= 840)
        {
            var full = Text(Lang.L("cwFull"), 11, "Good");
            full.FontWeight = FontWeights.SemiBold;
            DockPanel.SetDock(full, Dock.Right);
            header.Children.Add(full);
        }
        // The text is marked unknown, with a tooltip, only when both base and bonus are missing.
        header.Children.Add(Amount(aetherBase, aetherBonus, 840, 18, 14,
            aetherBase is null && aetherBonus is null));
        stack.Children.Add(header);
        // The fill is the base's share of 840. A base of 420 gives 0.5, an unknown base draws an
        // empty bar, and values above 840 clamp to a full bar.
        double fill = Math.Clamp((aetherBase ?? 0) / 840d, 0, 1);
        var gauge = new Grid { Height = 6, Margin = new Thickness(0, 6, 0, 0) };
        // Two star columns split the width in proportion fill to 1 − fill. The accent bar sits
        // only in the first column while the track spans both.
        gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fill, GridUnitType.Star) });
        gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fill, GridUnitType.Star) });
        var track = new Border { CornerRadius = new CornerRadius(3) };
        track.SetResourceReference(Border.BackgroundProperty, "Line");
        Grid.SetColumnSpan(track, 2);
        gauge.Children.Add(track);
        var bar = new Border { CornerRadius = new CornerRadius(3) };
        bar.SetResourceReference(Border.BackgroundProperty, "Accent");
        gauge.Children.Add(bar);
        stack.Children.Add(gauge);
        card.Child = stack;
        parent.Children.Add(card);

        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };

        // Adds one rounded chip. The caller's cap is used only when the count has no Maximum; a
        // bonus appears only above 0; a missing Current shows a dash and marks the value unknown.
        void Chip(string label, ImageSource icon,
            ResourceCount count, uint? cap)
        {
            var frame = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(4, 2, 8, 2),
                Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(1),
                ToolTip = label,
            };
            frame.SetResourceReference(Border.BackgroundProperty, "Field");
            frame.SetResourceReference(Border.BorderBrushProperty, "Line");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Image
            {
                Source = icon,
                Width = 20, Height = 20,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(Amount(count?.Current,
                count?.Bonus is { } bonus && bonus > 0 ? bonus : null,
                count?.Maximum ?? cap, 12, 12, count?.Current is null));
            frame.Child = panel;
            chips.Children.Add(frame);
        }

        // Prefers the packaged icon and falls back to the client's skill icon.
        ImageSource SkillChipIcon(string site, string? packaged = null)
        {
            // An icon found through EventIcons wins. Otherwise the client skill icon from _icons
            // is used, and it is null when no icon source was given.
            if (packaged is not null && EventIcons.Get(packaged, "ev") is { } enlarged)
                return enlarged;
            return _icons?.SkillOf(site);
        }

        // The numeric caps passed to Chip are fallbacks, used only when the stored count has no
        // Maximum of its own.
        Chip(Lang.L("resourceNightmare"), SkillChipIcon(
                "Icon_Ticket_Entrance_BossChallenge_001",
                "Icon_Ticket_Entrance_BossChallenge_001"),
            resources?.Nightmare, 14);
        // Only the Daevanion page reports the exact daily Abyss entry count.
        if (resources?.Dungeons.FirstOrDefault(d => d.DungeonId == 101) is { } abyssEntry)
            Chip(abyssEntry.DisplayName, SkillChipIcon(
                    "Icon_Ticket_Entrance_DailyDungeon_001",
                    "Icon_Ticket_Entrance_DailyDungeon_001"),
                abyssEntry.Count, 14);
        Chip(Lang.L("resourceAwakening"), SkillChipIcon(
                "Icon_Ticket_Entrance_Awaken_001",
                "AscensionTrial"),
             resources?.Awakening, 3);
        Chip(Lang.L("ticketsShugo"), SkillChipIcon(
                "Icon_Currency_Treasure_Key_Legend_004",
                "Icon_Currency_Treasure_Key_Legend_004"),
             resources?.ShugoKeys, 21);
        Chip(Lang.L("resourceInvasion"), SkillChipIcon(
                "Icon_Item_Currency_Treasure_Key_A_s_001",
                "Icon_Item_Currency_Treasure_Key_A_s_001"),
             resources?.Invasion, 7);
        // No fallback cap is passed, so unless a maximum is known the chip shows only the count
        // and any bonus.
        if (resources?.CompletionScrolls is { } scrolls)
            Chip(Lang.L("ticketsScrolls"), SkillChipIcon(
                    "Icon_Item_Dungeon_Reward_Tickt_A_02",
                    "Icon_Item_Dungeon_Reward_Tickt_A_02"),
                new ResourceCount(scrolls, null,
                    resources.CompletionScrollsBonus), null);
        parent.Children.Add(chips);
    }

    // Text form of a resource: an unknown amount or cap shows as a dash rather
    // than zero, and a known bonus is appended.
    static string FormatResource(ResourceCount count, uint? confirmedLimit = null)
    {
        // Example from the self-test: Current null, no Maximum, Bonus 5 and a limit of 14 give
        // "—/14 (+5)". Unlike Amount, a bonus of 0 still shows, as "(+0)".
        var current = count?.Current?.ToString("N0", Lang.Culture) ?? "—";
        var limit = (count?.Maximum ?? confirmedLimit)?.ToString("N0", Lang.Culture) ?? "—";
        string text = current + "/" + limit;
        return count?.Bonus is { } bonus ? $"{text} (+{bonus:N0})" : text;
    }

    // Resource panel self-test: the selected character follows the picker, server identity,
    // and a sole unnamed fallback; none of those states invents another character.
    internal static void ResourceSelectionSelfTest()
    {
        // Each check throws on the first mismatch, so the method either returns normally or names
        // the rule that failed.
        if (FormatResource(new ResourceCount(null, null, 5), 14) != "—/14 (+5)")
            throw new Exception("Resource panel lost a known bonus or converted an unknown base to zero");
        if (FormatResource(new ResourceCount(0, null, 0), 14) != "0/14 (+0)")
            throw new Exception("Resource panel hid a confirmed zero resource");
        if (new CharacterResources { AetherExtra = 5 }.AetherDisplay(null) != "—(+5)/840")
            throw new Exception("Resource panel converted an unknown Aether base to zero");
        var characters = new[]
        {
            new Characters.Entry { Name = "SameName", Server = 0, Kinah = 100 },
            new Characters.Entry { Name = "SameName", Server = 2301, Kinah = 200 },
            new Characters.Entry { Name = "SameName", Server = 2302, Kinah = 300 },
        };
        // Key matching ignores case, so "samename" still selects only the 2302 entry.
        var chosen = SelectCharacter(characters, "2302|samename");
        if (chosen.Count != 1 || chosen[0].Kinah != 300)
            throw new Exception("Resource panel duplicated a character or crossed server identity");
        // No roster entry carries server 2303, and SelectCharacter must return nothing rather than
        // fall back to a same-named entry.
        if (SelectCharacter(characters, "2303|SameName").Count != 0)
            throw new Exception("Resource panel inferred a server from a character name");
        // With server 0, the expected key is the first same-named entry after a stable sort by
        // Seen; here all Seen values are equal, so it is the first in the array.
        if (ResolveKey(characters, "SameName", 0) != characters
            .OrderByDescending(c => c.Seen).First(c => c.Name == "SameName").Key)
            throw new Exception("Resource panel must find the character while the server or the name is still unknown");
        // An empty name skips the name step in ResolveKey, which then falls back to the newest
        // roster entry and never builds "0|".
        if (ResolveKey(characters, "", 0) == "0|")
            throw new Exception("Resource panel composed a key from an unknown character name");
    }

    // Live refresh check: with the window open, a changed Aether bonus must
    // show on the next tick without reopening.
    internal static async Task ResourceLiveSelfTest()
    {
        // The live roster is copied here and restored in the finally block, because the test
        // clears and refills the shared list.
        var saved = Characters.All.ToList();
        var entry = new Characters.Entry
        {
            Name = "Rowan", Server = 1510, Aether = 165,
            Resources = new CharacterResources { AetherBase = 135, AetherExtra = 30 },
            Seen = DateTimeOffset.UtcNow,
        };
        CurrencyWindow? window = null;
        try
        {
            Characters.All.Clear();
            // The window is built against an empty roster, so the first check proves the picker
            // starts with no items.
            window = new CurrencyWindow("Rowan", null, null, null, null, null, null, 1510);
            if (window._characterPicker.Items.Count != 0)
                throw new Exception("Fresh resource window invented a saved character");
            Characters.All.Add(entry);
            // This Draw runs RefreshCharacterPicker, which sees the roster grow from none to one
            // entry and rebuilds the picker, selecting "1510|Rowan".
            window.Draw();
            if (window._characterPicker.Items.Count != 1 || window._characterPicker.SelectedItem is not ComboBoxItem { Tag: "1510|Rowan" })
                throw new Exception("Open resource window did not populate its character picker after the first resource packet");
            // Contains joins the Runs that Amount builds, "135" + " (+30)" + " /840", into one
            // string before it compares.
            if (!Contains(window._list, "135 (+30) /840"))
                throw new Exception("Resource window initial Aether is incorrect");
            window._refreshTimer.Start();
            entry.Aether = 175;
            entry.Resources = entry.Resources! with { AetherExtra = 40 };
            // The wait is longer than the one-second timer interval, so a tick can redraw with the
            // new bonus before the check.
            await Task.Delay(1300);
            if (!Contains(window._list, "135 (+40) /840"))
                throw new Exception("Open resource window did not refresh a changed bonus");
            window._refreshTimer.Stop();
            Console.WriteLine("Live Resources window PASSED: 135(+30) -> 135(+40) without reopening");
        }
        finally
        {
            window?._refreshTimer.Stop();
            window?.Close();
            Characters.All.Clear();
            Characters.All.AddRange(saved);
        }
    }
    /// <summary>
    /// Items whose positive counts Draw lists as ticket rows. The same list also filters which icon
    /// arrivals trigger a redraw.
    /// </summary>
    static readonly int[] EntryTicketIds =
    [
        512000016, 512000017, 503700033, 503700034, 503700036,
        532000002,532000003,532000004,532000005,532000006,
        532000007,532000008,532000009,
    ];

    /// <summary>
    /// A depth-first search of the logical tree. A TextBlock matches on its Text or on the joined
    /// text of its Runs, since Amount fills its text only through Runs.
    /// </summary>
    internal static bool Contains(DependencyObject node, string expected)
    {
        if (node is TextBlock { } text)
        {
            if (text.Text == expected
                || string.Concat(text.Inlines.OfType<Run>().Select(r => r.Text)) == expected)
                return true;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dependency && Contains(dependency, expected))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Example: current 135, bonus 30 and max 840 produce the Runs "135", " (+30)" and " /840". A
    /// null bonus or max drops that part, and a null current shows a dash.
    /// </summary>
    static TextBlock Amount(uint? current, uint? bonus, uint? max,
        double size, double restSize, bool unknown)
    {
        var text = new TextBlock
        {
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = unknown ? Lang.L("ticketsUnknown") : null,
        };
        text.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");

        void Part(string part, string brush, double partSize, bool bold = false)
        {
            var run = new Run(part)
            {
                FontSize = partSize,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            };
            run.SetResourceReference(TextElement.ForegroundProperty, brush);
            text.Inlines.Add(run);
        }

        // The current amount stands out; bonus and cap follow smaller, each in
        // its own colour.
        Part(current?.ToString("N0", Lang.Culture) ?? "—", "Ink", size, true);
        if (bonus is { } extra)
            Part(" (+" + extra.ToString("N0", Lang.Culture) + ")", "Accent", restSize);
        if (max is { } cap)
            Part(" /" + cap.ToString("N0", Lang.Culture), "Faint", restSize);
        return text;
    }

    // A name-and-count row with its icon.
    static FrameworkElement ListLine(ImageSource icon, string name, string value)
    {
        // The count is docked right and the icon left, and the name fills the remaining width; the
        // tooltip shows the full name when it is trimmed.
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1), ToolTip = name };
        var count = Text(value, 12, "Ink");
        count.FontWeight = FontWeights.SemiBold;
        count.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        count.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(count, Dock.Right);
        row.Children.Add(count);
        var glyph = new Image
        {
            Source = icon,
            Width = 18, Height = 18,
            Margin = new Thickness(0, 0, 6, 0),
        };
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        row.Children.Add(Text(name, 12, "Dim"));
        return row;
    }

    /// <summary>
    /// A right-aligned number with an optional 20-pixel icon; an unknown value shows a dash.
    /// </summary>
    static FrameworkElement Money(ImageSource? icon, uint? value, string brush)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (icon is not null)
        {
            row.Children.Add(new Image
            {
                Source = icon,
                Width = 20, Height = 20,
                Margin = new Thickness(0, 0, 5, 0),
            });
        }
        var text = Text(value?.ToString("N0", Lang.Culture) ?? "—", 14, brush);
        text.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// A bordered box with an optional icon and caption over the number; an unknown value shows a
    /// dash.
    /// </summary>
    static FrameworkElement Tile(ImageSource icon, string label, ulong? value, string brush)
    {
        var box = new Border
        {
            Padding = new Thickness(8, 5, 8, 6),
            Margin = new Thickness(0, 0, 5, 0),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
        };
        box.SetResourceReference(Border.BackgroundProperty, "Field");
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        var stack = new StackPanel();
        var caption = new DockPanel { Height = 18 };
        if (icon is not null)
        {
            var glyph = new Image
            {
                Source = icon,
                Width = 18, Height = 18,
                Margin = new Thickness(0, 0, 5, 0),
            };
            DockPanel.SetDock(glyph, Dock.Left);
            caption.Children.Add(glyph);
        }
        caption.Children.Add(Text(label, 11, "Faint"));
        stack.Children.Add(caption);
        var number = Text(value?.ToString("N0", Lang.Culture) ?? "—", 15, brush);
        number.FontWeight = FontWeights.SemiBold;
        number.Margin = new Thickness(0, 2, 0, 0);
        number.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        stack.Children.Add(number);
        box.Child = stack;
        return box;
    }

    // A tile with an icon and label header, the current Aether over its 840
    // cap and, when known, a short summary below.
    static FrameworkElement AetherTile(uint energy, string? summary)
    {
        var box = new Border
        {
            Padding = new Thickness(10, 7, 10, 8),
            Margin = new Thickness(0, 0, 6, 0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        box.SetResourceReference(Border.BackgroundProperty, "Field");
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        var stack = new StackPanel();
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(new Image
        {
            Source = EventIcons.Get("Icon_Item_Odenergy_A_001", "ev"),
            Width = 28, Height = 28,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(Text(Lang.L("cwAether"), 13, "Faint"));
        stack.Children.Add(header);
        // The value is always shown over 840, with no clamping, so an amount above the cap prints
        // as it is.
        stack.Children.Add(Text(energy.ToString("N0", Lang.Culture) + "/840", 22, "Accent"));
        if (!string.IsNullOrWhiteSpace(summary))
        {
            var detail = Text(summary, 10.5, "Faint");
            detail.MaxWidth = 125;
            detail.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(detail);
        }
        box.Child = stack;
        return box;
    }

    /// <summary>
    /// A label filling the row, with a right-docked number.
    /// </summary>
    static FrameworkElement Pair(string label, string value)
    {
        var row = new DockPanel { Margin = new Thickness(2, 2, 2, 2) };
        var number = Text(value, 13, "Ink");
        number.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number);
        row.Children.Add(Text(label, 12, "Dim"));
        return row;
    }

    /// <summary>
    /// Every text made here is trimmed with an ellipsis and repeats its full text as a tooltip. The
    /// brush argument is a resource key, resolved dynamically.
    /// </summary>
    static TextBlock Text(string text, double size, string brush)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = text,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    // Keys by server and name when that character is known; otherwise the
    // newest entry with the name, then the newest entry of all.
    internal static string ResolveKey(IEnumerable<Characters.Entry> entries, string name, int server)
    {
        // Example: the name "Rowan" with server 1510 first looks for "1510|Rowan", ignoring case.
        // With server 0 and no "0|Rowan" entry, the newest entry named "Rowan" wins, and with no
        // such name the newest entry overall wins. The composed key is returned only when the
        // roster is empty.
        var serverKey = $"{server}|{name}";
        var snapshot = entries.ToList();
        if (snapshot.Any(c => string.Equals(c.Key, serverKey, StringComparison.OrdinalIgnoreCase)))
            return serverKey;

        return snapshot.Where(c => !string.IsNullOrWhiteSpace(name)
                && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Seen).FirstOrDefault()?.Key
            ?? snapshot.OrderByDescending(c => c.Seen).FirstOrDefault()?.Key
            ?? serverKey;
    }

    /// <summary>
    /// Matches the key ignoring case, newest first, and keeps at most one entry, so entries whose
    /// keys differ only in letter case appear once.
    /// </summary>
    internal static List<Characters.Entry> SelectCharacter(IEnumerable<Characters.Entry> entries, string key) =>
        entries.Where(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Seen).Take(1).ToList();
}
