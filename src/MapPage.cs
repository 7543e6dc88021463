/*
 * Builds and refreshes the map window's content: a zoomable MapView with a world picker, follow,
 * fit and focus buttons and a status line on the left, and on the right a scrolling panel with the
 * consent switch, a disclosure with its accept box, category tabs and the current tab's lists. The
 * host drives the page through Update, which pushes the world, markers, own position and status
 * into the view. Update rebuilds the lists only when ListsKey changes, or when the thirty-second
 * tick moves on while the player is neither typing nor dragging. Chips, check boxes and track
 * buttons write to the shared config, save it and call Redraw, which rebuilds the lists and
 * records the new key so the next Update doesn't rebuild them again. The search box and the result
 * panel are single instances moved between parents on each draw, and typing rebuilds only the
 * result rows through DrawResults. Item rows whose icon is missing wait in _waitingIcons until the
 * icon source raises Arrived.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>The inside of the map window. Left: the zoomable map with the world
/// picker and the status line. Right: the window switch, the consent and the
/// category lists.</summary>
sealed class MapPage : UserControl
{
    /// <summary>
    /// Cap on result rows per list. The pets tab splits it between tracked and needed pets, and
    /// More adds a note with the total when a list has more than this.
    /// </summary>
    const int MaxRows = 60;
    /// <summary>
    /// How long after the last keystroke the periodic list rebuild is held off while the search box
    /// has keyboard focus; see the typing check in Update.
    /// </summary>
    static readonly TimeSpan RebuildWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Tab keys in button order; each key also forms a language key, so "pets" gives "mapTabPets".
    /// The stored MapTab is used only when it matches one of these.
    /// </summary>
    static readonly string[] Tabs = ["pets", "mobs", "gather", "items", "traces", "layers"];
    /// <summary>
    /// Pet and creature types in display order. PetResults and MobsHead sort by the index here, so
    /// a type missing from this array gets -1 and sorts before all listed ones.
    /// </summary>
    static readonly string[] Genera = ["Intellect", "Feral", "Nature", "Trans", "Special"];
    /// <summary>
    /// Indexed by monster rank clamped to 0..3, so every rank above 3 takes the last colour and a
    /// negative rank takes the first.
    /// </summary>
    static readonly Color[] RankColors =
        [Color.FromRgb(0xA3, 0xB1, 0xC6), MapScene.EliteColor, MapScene.BossColor, Color.FromRgb(0xFF, 0x5A, 0x69)];
    /// <summary>
    /// Red backing of the count badge on the tab buttons, shared by all badges.
    /// </summary>
    static readonly Brush BadgeBrush = Frozen(Color.FromRgb(0xEF, 0x44, 0x44));

    readonly MapPageHost _host;
    readonly MapAssets _assets;
    readonly ComboBox _worlds;
    readonly ToggleButton _follow;
    readonly Button _fit;
    readonly Button _focus;
    /// <summary>
    /// Focus whose world has been asked for but not framed yet; Update frames it once the world's
    /// content has arrived and the view has a real size.
    /// </summary>
    MapFocus? _pendingFocus;
    /// <summary>
    /// Focus last put on the focus button; Update compares against it so the button is only rebuilt
    /// when the focus changes.
    /// </summary>
    MapFocus? _shownFocus;
    readonly TextBlock _status;
    readonly Border _statusBox;
    readonly StackPanel _panel;
    readonly WrapPanel _tabs;
    readonly StackPanel _lists;
    readonly TextBox _search;
    readonly StackPanel _results;
    /// <summary>
    /// Item id to the row images still waiting for that icon. ItemRow adds to it, the Arrived
    /// handler empties an id's entry, and DrawResults clears it all before rebuilding the rows.
    /// </summary>
    readonly Dictionary<int, List<Image>> _waitingIcons = [];
    /// <summary>
    /// Selected item category code; empty means all categories. ItemsHead resets it to empty when
    /// the shown world has no item of that category.
    /// </summary>
    string _itemCategory = "";
    bool? _bossesOpen;  // user's last choice this run; null = follow tracked
    /// <summary>
    /// Set while Update selects the shown world in the combo box, so the SelectionChanged handler
    /// doesn't take that as the player's pick and call Pick.
    /// </summary>
    bool _picking;
    string _listsKey = "";   // what the category lists were built for
    long _listsTick;         // refreshed this often even when nothing changed
    /// <summary>When the search text changed last. The list waits
    /// <see cref="RebuildWait"/> past it, so typing never moves a row away
    /// from under the cursor.</summary>
    DateTime _typedAt;

    /// <summary>
    /// Any stored value outside Tabs, an empty one included, shows the pets tab.
    /// </summary>
    private string Tab => Array.IndexOf(Tabs, _host.Config.MapTab) >= 0 ? _host.Config.MapTab : "pets";

    /// <summary>
    /// A frozen brush can't be changed afterwards and can be shared between elements and threads,
    /// which the static badge brush needs.
    /// </summary>
    static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Consent accept box and the disclosure it sits in; both stay assigned after construction, and
    /// Update re-syncs them from the config on each call.
    /// </summary>
    readonly CheckBox? _accept;
    readonly Border? _warn;

    /// <summary>The title switch's overlay box, kept in step with the
    /// settings.</summary>
    readonly CheckBox? _inOverlay;

    /// <summary>The map canvas.</summary>
    internal MapView View { get; }

    /// <summary>World picked from the menu; null when showing the one the player
    /// is standing in.</summary>
    internal MapWorld? Picked { get; private set; }

    /// <summary>
    /// Builds the whole tree once. The left grid stacks the framed view, the top control row and
    /// the bottom status box in one cell; the right column is a bordered scroll panel. The tab and
    /// list panels are added empty and get their content from the first DrawLists.
    /// </summary>
    internal MapPage(MapPageHost host, MapAssets assets)
    {
        _host = host;
        _assets = assets;
        // Loads the shared filter tables off the UI thread.
        Task.Run(() => MapFilters.Shared);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Fant);
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("Themes/PageKit.xaml", UriKind.Relative),
        });
        PagePalette.Apply(this);
        // The view starts out following the player with areas shown; ShowAreas is later replaced
        // by the saved setting near the end of the constructor.
        View = new MapView { Radius = 12, Interactive = true, Follow = true, ShowAreas = true, Bounded = true };
        View.Attach(assets);

        _worlds = new ComboBox { Width = 250, Height = 30, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        _follow = new ToggleButton { Height = 30, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0), FontSize = 12.5 };
        _fit = new Button { Height = 30, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0), FontSize = 12.5 };
        _focus = new Button { Height = 30, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12.5, MaxWidth = 300, Visibility = Visibility.Collapsed };
        _status = new TextBlock { FontSize = 12, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        _panel = new StackPanel();
        _tabs = new WrapPanel { Margin = new Thickness(0, 12, 0, 2) };
        _lists = new StackPanel();
        _search = new TextBox { Height = 28, FontSize = 12.5, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 4, 0, 6) };
        _results = new StackPanel();
        var config = _host.Config;

        // Item icons that arrive after their row was drawn fill in the
        // images waiting for them.
        var overlay = config.Overlay;
        // Arrived may be raised off the UI thread, so the images are set through the dispatcher.
        // Removing the entry before filling means each waiting set is filled once and then
        // forgotten.
        Action<int> arrived = id => Dispatcher.BeginInvoke(() =>
        {
            if (_waitingIcons.Remove(id, out var cells))
                foreach (var cell in cells) cell.Source = _host.Icons.Of(id);
        });
        // Removing before adding keeps a single subscription when the page is loaded again after
        // having been unloaded.
        Loaded += (_, _) => { host.Icons.Arrived -= arrived; host.Icons.Arrived += arrived; };
        Unloaded += (_, _) => host.Icons.Arrived -= arrived;
        // The map column takes whatever width is left; the panel column is fixed at 360.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        Content = body;

        var left = new Grid();
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = View,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "PageLine");
        left.Children.Add(frame);
        var overlayRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Worlds grouped by region in the regions' order, by name within one.
        foreach (var group in MapWorlds.All.GroupBy(w => w.Group)
                                             .OrderBy(g => Array.IndexOf(MapWorlds.GroupOrder, g.Key)))
            foreach (var world in group.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase))
                _worlds.Items.Add(new ComboBoxItem { Content = world.Name, Tag = world });
        // SelectionChanged also fires when Update sets SelectedItem; _picking filters those out,
        // so only the player's choices reach Pick.
        _worlds.SelectionChanged += (_, _) =>
        {
            if (!_picking && _worlds.SelectedItem is ComboBoxItem item && item.Tag is MapWorld w) Pick(w);
        };
        _follow.Content = "◎ " + Lang.L("mapFollow");
        _follow.IsChecked = true;
        _follow.Click += (_, _) =>
        {
            // The view's follow flag is taken from the toggle; turning it on drops the menu pick
            // so the shown world goes back to the player's own.
            View.Follow = _follow.IsChecked == true;
            if (View.Follow)
            {
                Picked = null;
                // Turning follow on zooms back in only when far out: a zoom of -4 becomes -1,
                // while -1.5 is left as it is.
                if (View.Zoom < -2) View.Zoom = -1;
            }
            _host.Changed();
        };
        _fit.Content = "⤢ " + Lang.L("mapWholeWorld");
        // Fitting the whole world takes the camera away from the player, so both the view's follow
        // flag and the toggle go off before Fit.
        _fit.Click += (_, _) => { View.Follow = false; _follow.IsChecked = false; View.Fit(); View.InvalidateVisual(); };
        // Dragging takes the camera; the toggle has to stop claiming otherwise
        View.UserMoved += () => { if (!View.Follow) _follow.IsChecked = false; };
        // Bounds need the view's real size, known from the first layout on
        View.Loaded += (_, _) => { if (View.World != null && View.Zoom <= -5) View.Fit(); };
        _focus.ToolTip = Lang.L("mapFocusClear");
        // The button only asks the host to clear the focus; it hides itself in a later Update that
        // gets no focus.
        _focus.Click += (_, _) => _host.ClearFocus?.Invoke();
        overlayRow.Children.Add(_worlds);
        overlayRow.Children.Add(_follow);
        overlayRow.Children.Add(_fit);
        overlayRow.Children.Add(_focus);
        left.Children.Add(overlayRow);
        // Hidden until Update receives a non-empty problem text.
        _statusBox = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 6, 10, 7),
            Margin = new Thickness(12),
            MaxWidth = 460,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x0E, 0x18, 0x2E)),
            Visibility = Visibility.Collapsed,
            Child = _status,
        };
        left.Children.Add(_statusBox);
        body.Children.Add(left);

        var panel = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 10, 12),
            Margin = new Thickness(12, 0, 0, 0),
        };
        panel.SetResourceReference(Border.BackgroundProperty, "PagePanel");
        panel.SetResourceReference(Border.BorderBrushProperty, "PageLine");
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _panel,
            Padding = new Thickness(0, 0, 4, 0),
        };
        panel.Child = scroll;
        Grid.SetColumn(panel, 1);
        body.Children.Add(panel);

        // The switch saves the map window setting combined with the farm entitlement, so without
        // the entitlement it is saved as off whatever the switch shows; the host is then told the
        // overlay changed.
        var consent = PageTitleSwitch.Build(Lang.L("mapTitle"), overlay.MapWindow,
            on => { overlay.MapWindow = MainWindow.FarmEntitled & on; config.Save(); _host.OverlayChanged(); }, Brush,
            MainWindow.FarmEntitled,
            Lang.L("mapInOverlay"));
        // The in-overlay check box is the first CheckBox child of the switch when the switch is a
        // Panel; otherwise it stays null and Update skips it.
        _inOverlay = consent as Panel is { } p ? p.Children.OfType<CheckBox>().FirstOrDefault() : null;
        _panel.Children.Add(consent);

        // The disclosure under the switch, shown until accepted
        var warn = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 10, 0, 4),
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFC, 0xD3, 0x4D)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x5A, 0xFC, 0xD3, 0x4D)),
            BorderThickness = new Thickness(1),
            Visibility = config.MapAccepted ? Visibility.Collapsed : Visibility.Visible,
        };
        var warnStack = new StackPanel();
        warnStack.Children.Add(Text(Lang.L("mapConsentText"), 12, "Ink"));
        // Disabled without the entitlement; Update re-reads both the entitlement and the accepted
        // flag on each call.
        var accept = new CheckBox
        {
            Content = new TextBlock { Text = Lang.L("mapConsent"), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 12.5,
            IsEnabled = MainWindow.FarmEntitled,
        };
        _accept = accept;
        accept.SetResourceReference(Control.ForegroundProperty, "Ink");
        accept.Click += (_, _) =>
        {
            // Unticking saves false but leaves the disclosure hidden here; the next Update shows
            // it again from the saved flag.
            config.MapAccepted = accept.IsChecked == true;
            config.Save();
            if (config.MapAccepted) warn.Visibility = Visibility.Collapsed;
            _host.Changed();
        };
        warnStack.Children.Add(accept);
        warn.Child = warnStack;
        _warn = warn;
        _panel.Children.Add(warn);

        // Areas follow the saved setting rather than the true set in the initializer above.
        View.ShowAreas = config.MapAreas;
        // Each keystroke rebuilds only the result rows, not the tabs or filters, and stamps the
        // time the periodic rebuild in Update waits on.
        _search.TextChanged += (_, _) => { _typedAt = DateTime.UtcNow; DrawResults(); };

        _panel.Children.Add(_tabs);

        _panel.Children.Add(_lists);
    }

    /// <summary>
    /// Looks up a theme brush by key through the element's resources, which include the merged
    /// PageKit dictionary.
    /// </summary>
    Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Squared distance, enough for comparing and taking a minimum; Distance takes the root
    /// afterwards. Example: a spot at (300, 400) with the player at (0, 0) gives 250000.
    /// </summary>
    static double Dist2(MapPoint p, MapSelf s) => Math.Pow(p.X - s.X, 2) + Math.Pow(p.Y - s.Y, 2);

    /// <summary>
    /// Spawn points of every NPC that carries the pet and is present in this world's content; NPCs
    /// absent here are filtered out before the dictionary lookup.
    /// </summary>
    static IEnumerable<MapPoint> Spawns(PetDefinition pet, MapContent content)
        => pet.Npcs.Where(content.Npcs.ContainsKey).SelectMany(n => content.Npcs[n].Spawns);

    /// <summary>
    /// The foreground is a resource reference, so the text follows the theme's brush for that key
    /// instead of a fixed colour.
    /// </summary>
    static TextBlock Text(string text, double size, string brush, FontWeight? weight = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = weight ?? FontWeights.Normal,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// Section heading in the Ink brush with space above, its text taken from the given language
    /// key.
    /// </summary>
    void Heading(string key, Panel into)
    {
        into.Children.Add(new TextBlock
        {
            Text = Lang.L(key),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4),
        }.Also(t => t.SetResourceReference(TextBlock.ForegroundProperty, "Ink")));
    }

    /// <summary>A setting's check box: saves and redraws on every click.</summary>
    void Toggle(string key, Func<bool> get, Action<bool> set, Panel into)
    {
        // get is read once when the box is built; the box reflects later changes only because each
        // click's Redraw builds it anew.
        var box = new CheckBox
        {
            Content = new TextBlock { Text = Lang.L(key), TextWrapping = TextWrapping.Wrap },
            IsChecked = get(),
            FontSize = 12.5,
            Margin = new Thickness(0, 3, 0, 3),
        };
        box.SetResourceReference(Control.ForegroundProperty, "Ink");
        box.Click += (_, _) => { set(box.IsChecked == true); _host.Config.Save(); Redraw(); };
        into.Children.Add(box);
    }

    /// <summary>A filter chip, with an optional colour dot before its text.</summary>
    ToggleButton Chip(string text, bool on, Color? dot, Action change)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // A chip given a colour gets a small round dot before its text, with its own frozen brush.
        if (dot is { } color)
            stack.Children.Add(new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Frozen(color),
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        stack.Children.Add(new TextBlock { Text = text });
        var chip = new ToggleButton
        {
            Content = stack,
            IsChecked = on,
            FontSize = 11.5,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 5, 5),
        };
        // change flips the setting, then Save and Redraw rebuild the chips. The callers' lambdas
        // decide from the on value captured at build time, which stays current because every click
        // rebuilds the chip.
        chip.Click += (_, _) => { change(); _host.Config.Save(); Redraw(); };
        return chip;
    }

    /// <summary>
    /// Rows take their look from the PageRowBorder style in the merged resources; the hand cursor
    /// marks them as clickable, since PanOnClick pans to them.
    /// </summary>
    Border Card() => new()
    {
        Style = (Style)FindResource("PageRowBorder"),
        Padding = new Thickness(8, 6, 8, 6),
        Margin = new Thickness(0, 3, 0, 3),
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Text and highlight show the tracked state at build time; after toggle the Redraw replaces
    /// the button with one for the new state.
    /// </summary>
    Button TrackButton(bool on, Action toggle)
    {
        var button = new Button
        {
            Content = Lang.L(on ? "mapUntrack" : "mapTrack"),
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 0, 0, 0),
        };
        if (on) button.SetResourceReference(Control.BorderBrushProperty, "PageActive");
        // Handled, so the row under the button doesn't pan as well
        button.Click += (_, e) => { e.Handled = true; toggle(); _host.Config.Save(); Redraw(); };
        return button;
    }

    /// <summary>A click on the row pans to the nearest spot, or the first one
    /// while the player's position is unknown.</summary>
    void PanOnClick(Border row, IEnumerable<MapPoint> spots)
    {
        row.MouseLeftButtonUp += (_, _) =>
        {
            // spots is enumerated at click time. With a position the nearest spot by squared
            // distance wins, without one the first; an empty set gives no spot and the click does
            // nothing.
            var spot = View.Self is { } self ? spots.MinBy(s => Dist2(s, self)) : spots.FirstOrDefault();
            if (spot == null) return;
            // Panning takes the camera from the player, so follow and its toggle go off before the
            // centre moves.
            _follow.IsChecked = false;
            View.Follow = false;
            View.CenterX = spot.X;
            View.CenterY = spot.Y;
            // The pan zooms in only when far out: below -1.5 jumps to -1, closer zooms are kept.
            if (View.Zoom < -1.5) View.Zoom = -1;
            View.InvalidateVisual();
        };
    }

    /// <summary>Distance to the nearest spot; null without a position or spots.</summary>
    string? Distance(IEnumerable<MapPoint> spots)
    {
        if (View.Self is not { } self) return null;
        // -1 marks an empty set, since real squared distances are never negative. Example: a
        // nearest squared distance of 250000 has a root of 500, which goes to MapView.Distance as
        // 5 after the division by 100.
        var nearest = spots.Select(s => Dist2(s, self)).DefaultIfEmpty(-1).Min();
        return nearest < 0 ? null : MapView.Distance(Math.Sqrt(nearest) / 100);
    }

    DockPanel Title(string text, string? distance, Brush? color = null)
    {
        var line = new DockPanel();
        // The distance is added first and docked right because a DockPanel's last child fills the
        // rest; the title then takes the remaining width and wraps.
        if (distance != null)
            line.Children.Add(Text(distance, 11, "Faint").Also(t =>
            {
                DockPanel.SetDock(t, Dock.Right);
                t.Margin = new Thickness(6, 1, 0, 0);
            }));
        line.Children.Add(Text(text, 12.5, "Ink", FontWeights.SemiBold).Also(t =>
        {
            // A given colour replaces the Ink reference for this title only, as item rows do with
            // their grade colour.
            if (color != null) t.Foreground = color;
        }));
        return line;
    }

    void Section(string text, bool show)
    {
        // Adds a small dim heading to the result rows only when show is true.
        if (show)
            _results.Children.Add(Text(text, 12, "Dim").Also(t => t.Margin = new Thickness(0, 8, 0, 2)));
    }

    void More(int total)
    {
        // Example: 75 matches with MaxRows at 60 add a note built from 60 and 75; 60 or fewer add
        // nothing.
        if (total > MaxRows)
            _results.Children.Add(Text(Lang.L("mapMore", MaxRows, total), 11.5, "Faint")
                .Also(t => t.Margin = new Thickness(0, 4, 0, 0)));
    }

    void Pick(MapWorld w)
    {
        // A user pick: Picked keeps the world until follow is turned on again, follow goes off,
        // and the world is shown fitted whole.
        Picked = w;
        _follow.IsChecked = false;
        View.Follow = false;
        View.Show(w, true);
        View.Fit();
        _host.Changed();
    }

    internal void Search(string text) => _search.Text = text;

    /// <summary>Shows the focus's world; the camera frames it once the world's
    /// content is there.</summary>
    internal void ShowFocus(MapFocus focus, bool current)
    {
        // A focus in the player's current world leaves Picked null, so it isn't kept as a menu
        // pick.
        Picked = current ? null : focus.World;
        _follow.IsChecked = false;
        View.Follow = false;
        View.Show(focus.World, true);
        // Framing is left to Update, since the world's content may still be loading and the view
        // may not have its size yet.
        _pendingFocus = focus;
    }

    /// <summary>Camera on what the focus covers: its spawn points, and every
    /// spawn of an NPC it names.</summary>
    void FrameFocus(MapFocus focus, MapContent content)
    {
        // The focus's own points plus all spawns of the NPCs it names that exist in this content,
        // as plain coordinate pairs; unknown NPC ids add nothing.
        List<(double X, double Y)> points = focus.Points.Concat(focus.Npcs.Where(content.Npcs.ContainsKey)
                                                   .SelectMany(id => content.Npcs[id].Spawns)
                                                   .Select(p => (p.X, p.Y))).ToList();
        // Nothing to frame without points, or while the view has no real width yet.
        if (points.Count == 0 || View.ActualWidth < 10) return;
        var left = points.Min(p => p.X); var right = points.Max(p => p.X);
        var bottom = points.Min(p => p.Y); var top = points.Max(p => p.Y);
        View.CenterX = (left + right) / 2; View.CenterY = (bottom + top) / 2;
        // The spans are at least 1, so a single point doesn't divide by zero. Example: spans of
        // 400 by 400 in an 800 by 600 view give 1.4 and 1.05, so fit is 1.05; the 0.7 leaves a
        // margin round the group.
        var fit = Math.Min(View.ActualWidth * 0.7 / Math.Max(right - left, 1),
                           View.ActualHeight * 0.7 / Math.Max(top - bottom, 1));
        // The zoom is floored to quarter steps, capped at -1 so a tight group never zooms in past
        // that, and kept no lower than View.Lowest.
        View.Zoom = Math.Max(View.Lowest, Math.Min(-1, Math.Floor(Math.Log2(fit / 0.01003921568627451) * 4) / 4));
        View.InvalidateVisual();
    }

    /// <summary>World, markers, status and lists for the current state.
    /// The lists are rebuilt when what they show changed, or every thirty
    /// seconds while the player is neither typing nor dragging: replacing the
    /// rows under the cursor loses the scroll and the click.</summary>
    internal void Update(MapWorld? current, MapWorld? shown, MapContent? content, MapScene scene,
                         MapSelf? self, string? problem, MapFocus? focus = null)
    {
        if (View.World != shown)
        {
            // A new world is fitted whole unless the view follows a known position, in which case
            // the camera stays with the player.
            View.Show(shown, true);
            if (shown is { } w && (self is null || !View.Follow))
                View.Fit();
        }
        _picking = true;
        // No item matches when shown is null, which clears the combo box selection.
        _worlds.SelectedItem = _worlds.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag == shown);
        _picking = false;
        // The position belongs to the current world, so it is dropped while another world is
        // shown.
        View.Self = shown == current ? self : null;
        View.Markers = scene.Markers;
        View.Guides = scene.Guides;
        View.Areas = content?.Areas ?? [];
        // The waiting texts appear only while no world is known.
        View.Empty = shown == null ? Lang.L("mapWaiting") : null;
        View.EmptyHint = shown == null ? Lang.L("mapWaitingHint") : null;

        // The consent controls follow the settings, which change elsewhere too.
        if (_accept != null)
        {
            // Consent state can change outside this page, so the controls are re-synced from the
            // settings each time.
            _accept.IsEnabled = MainWindow.FarmEntitled;
            _accept.IsChecked = _host.Config.MapAccepted;
        }
        if (_warn != null)
            _warn.Visibility = _host.Config.MapAccepted ? Visibility.Collapsed : Visibility.Visible;
        if (_inOverlay != null)
        {
            _inOverlay.IsEnabled = MainWindow.FarmEntitled;
            _inOverlay.IsChecked = _host.Config.Overlay.MapWindow;
        }

        // A cleared focus drops a framing that hasn't happened yet.
        if (focus == null && _shownFocus != null) _pendingFocus = null;
        // The framing runs only once content for the focused world itself has arrived and the view
        // has real width; until then it stays pending across updates.
        if (_pendingFocus is { } pending && content != null && content.World == pending.World && View.ActualWidth > 10)
        {
            _pendingFocus = null;
            FrameFocus(pending, content);
        }
        // Compared by reference: a new focus object rebuilds the button even with the same title.
        if (focus != _shownFocus)
        {
            _shownFocus = focus;
            _focus.Visibility = focus == null ? Visibility.Collapsed : Visibility.Visible;
            _focus.Content = focus == null ? null : new TextBlock { Text = "📍 " + focus.Title + "  ×", TextTrimming = TextTrimming.CharacterEllipsis };
        }

        // A null or empty problem hides the status box; any other text shows it.
        _status.Text = problem ?? "";
        _statusBox.Visibility = string.IsNullOrEmpty(problem) ? Visibility.Collapsed : Visibility.Visible;
        View.Refresh();

        _world = shown;
        _content = content;
        var key = ListsKey();
        // Thirty-second bucket of Unix time: seconds 1000000019 and 1000000020 both give 33333333,
        // and the value moves on every thirty seconds.
        var tick = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        // Typing means the search box holds keyboard focus and the last keystroke is less than
        // RebuildWait old.
        var typing = _search.IsKeyboardFocusWithin && DateTime.UtcNow - _typedAt < RebuildWait;
        // A changed key always rebuilds; the periodic rebuild is skipped while typing or while the
        // mouse is captured, as during a drag on the map.
        if (key != _listsKey || (tick != _listsTick && !typing && Mouse.Captured == null))
        {
            _listsKey = key;
            _listsTick = tick;
            DrawLists();
        }
    }

    /// <summary>
    /// Last world and content given to Update, read by the list drawing and ListsKey between
    /// updates.
    /// </summary>
    MapWorld? _world;
    MapContent? _content;

    /// <summary>Everything the category lists depend on. Whether the player's
    /// position is known is on it, because the distances are.</summary>
    string ListsKey()
    {
        // A change in any part forces a rebuild. The content enters through its NPC count, -1 when
        // there is none; pet souls enter as one sum, so a soul gained on any pet redraws. The
        // final booleans run together without separators.
        var appearance = _host.Config;
        return _world?.Key + "|" + (_content?.Npcs.Count ?? -1) + "|" + Tab + "|"
             + string.Join(",", _host.Gather?.SelectedKeys ?? []) + "|"
             + string.Join(",", appearance.Overlay.TrackedFieldBossIds) + "|"
             + string.Join(",", appearance.MapTrackedNpcs) + "|"
             + string.Join(",", appearance.MapTrackedItems) + "|"
             + string.Join(",", _host.Pets.Catalog.Pets.Where(p => _host.Pets.Get(p.Id).Pinned).Select(p => p.Id)) + "|"
             + Lang.Language + "|" + MainWindow.FarmEntitled + "|" + (_host.Gather?.Accepted ?? false)
             + "|" + _host.Pets.Catalog.Pets.Sum(p => _host.Pets.Get(p.Id).Souls)
             + "|" + appearance.MapNeededPets + appearance.MapTraces + appearance.MapCubeSpots
             + appearance.MapAccepted + View.Self.HasValue;
    }

    /// <summary>Filters changed: same lists, without touching the box the
    /// player is typing in.</summary>
    void Redraw()
    {
        // The key and tick are recorded after drawing, so the next Update finds nothing new and
        // doesn't rebuild a second time.
        DrawLists();
        _listsKey = ListsKey();
        _listsTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        _host.Changed();
    }

    void DrawLists()
    {
        // Taking the search box out of its parent during the rebuild loses its keyboard focus;
        // focus and caret are restored only when the tab put the box back.
        var focused = _search.IsKeyboardFocused;
        var caret = _search.CaretIndex;
        DrawPanel();
        if (focused && _search.Parent != null) { _search.Focus(); _search.CaretIndex = caret; }
    }

    /// <summary>Category tabs, and the current one's filters over the
    /// objects it found.</summary>
    void DrawPanel()
    {
        // Tabs are rebuilt on every draw so their badges and the checked tab follow the settings.
        DrawTabs();
        _lists.Children.Clear();
        // The search box and the result rows are built once and moved
        // between panels: the lists replace their parent's children, and
        // from the second draw on, building them there threw
        // "already a logical child".
        if (_search.Parent is Panel oldHost) oldHost.Children.Remove(_search);
        if (_results.Parent is Panel oldRows) oldRows.Children.Remove(_results);
        var config = _host.Config;
        // The layers tab holds only setting toggles, with no search box or result rows.
        if (Tab == "layers")
        {
            Toggle("mapLayerTeleports", () => config.MapTeleports, v => config.MapTeleports = v, _lists);
            Toggle("mapLayerVillages", () => config.MapVillages, v => config.MapVillages = v, _lists);
            Toggle("mapLayerDungeons", () => config.MapDungeons, v => config.MapDungeons = v, _lists);
            Toggle("mapLayerAreas", () => config.MapAreas, v => { config.MapAreas = v; View.ShowAreas = v; }, _lists);
            if (config.MapAccepted)  // own position is gated, so is its switch
                Toggle("mapOwnPosition", () => config.MapAccepted, v => config.MapAccepted = v, _lists);
            return;
        }

        // The other tabs need a shown world and its content; until then nothing appears below the
        // tabs.
        if (_world is not { } world || _content is not { } content) return;
        string? prompt = null;
        switch (Tab)
        {
            case "pets":
                PetsHead(content);
                prompt = "mapPetsSearch";
                break;
            case "mobs":
                MobsHead(world, content);
                prompt = "mapNpcSearch";
                break;
            case "gather":
                GatherHead(content);
                prompt = "mapGatherSearch";
                break;
            case "items":
                ItemsHead(content);
                prompt = "mapItemsSearch";
                break;
            case "traces":
                TracesHead(world, content);
                break;
        }
        // The traces tab sets no prompt, so it gets no search box or result rows.
        if (prompt == null) return;
        _search.ToolTip = Lang.L(prompt);
        _lists.Children.Add(Text(Lang.L(prompt), 12, "Dim").Also(t => t.Margin = new Thickness(0, 8, 0, 0)));
        _lists.Children.Add(_search);
        _lists.Children.Add(_results);
        // Rows are drawn after their head, which may have changed filters the rows read.
        DrawResults();
    }

    void DrawTabs()
    {
        var config = _host.Config;
        _tabs.Children.Clear();
        foreach (var tab in Tabs)
        {
            // Badge counts: pinned pets; tracked NPCs present in this content plus tracked field
            // bosses on this world's maps; selected gather kinds while gathering is on, plus one
            // for cube spots; tracked items; one while traces are on.
            var count = tab switch
            {
                "pets" => _host.Pets.Catalog.Pets.Count(p => _host.Pets.Get(p.Id).Pinned),
                "mobs" => config.MapTrackedNpcs.Count(id => _content?.Npcs.ContainsKey(id) ?? false)
                        + config.Overlay.TrackedFieldBossIds.Count(id => FieldBosses.All.Any(b => b.Id == id
                              && _world is { } w && w.MapIds.Contains(b.Map))),
                "gather" => (GatherOn ? _host.Gather!.SelectedKeys.Count : 0) + (config.MapCubeSpots ? 1 : 0),
                "items" => config.MapTrackedItems.Count,
                "traces" => config.MapTraces ? 1 : 0,
                _ => 0,
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock
            {
                Text = Lang.L("mapTab" + char.ToUpperInvariant(tab[0]) + tab[1..]),
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (count > 0)
                stack.Children.Add(new Border
                {
                    Background = BadgeBrush,
                    CornerRadius = new CornerRadius(7),
                    MinWidth = 15, Height = 15, Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(5, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = count.ToString(Lang.Culture), FontSize = 10, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                });
            var button = new ToggleButton
            {
                Content = stack,
                IsChecked = tab == Tab,
                FontSize = 12,
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 5, 5),
            };
            // Changing tab clears the search, whose TextChanged redraws the rows when it had text,
            // before Redraw rebuilds everything.
            button.Click += (_, _) => { config.MapTab = tab; config.Save(); _search.Text = ""; Redraw(); };
            _tabs.Children.Add(button);
        }
    }

    /// <summary>Result rows: tracked first, then whatever matched. The search
    /// box is persistent (rebuilding it each refresh would steal focus and
    /// the caret), so the rows live in their own panel instead.</summary>
    void DrawResults()
    {
        _results.Children.Clear();
        // The rows are rebuilt from zero here, so this is the only place
        // the deferred icon callbacks need dropping, otherwise each redraw
        // adds one more set per missing icon.
        _waitingIcons.Clear();
        // Without content every row list stays empty.
        if (_content == null) return;
        var query = _search.Text.Trim();
        // Traces and layers have no result rows.
        switch (Tab)
        {
            case "pets": PetResults(_content, query); break;
            case "mobs": MobResults(_content, query); break;
            case "gather": GatherResults(_content, query); break;
            case "items": ItemResults(_content, query); break;
        }
    }

    // ---------------------------------------------------------------- pets

    /// <summary>Pets with a spawn in this world, less the black cloud's.</summary>
    List<PetDefinition> PetsHere(MapContent content)
        => _host.Pets.Catalog.Pets.Where(p => !PetCollectionPage.BlackCloudOnly.Contains(p.Id)
            && p.Npcs.Any(content.Npcs.ContainsKey)).ToList();

    /// <summary>A pet below level three whose next level is one of the ticked
    /// goals, or any pet when no goal is ticked.</summary>
    internal static bool NeedsGoal(int level, IReadOnlyCollection<int> goals) => goals.Count == 0 || level < 3 && goals.Contains(level + 1);

    /// <summary>Goal filter and sort order. The goal is the player's own
    /// progress (how many souls in or for this pet), not a requirement list.</summary>
    void PetsHead(MapContent content)
    {
        var config = _host.Config;
        // The goal counts below are over the pets found here, not the whole catalog.
        var here = PetsHere(content);
        Toggle("mapPetsHint", () => config.MapNeededPets, v => config.MapNeededPets = v, _lists);

        // Goal filter, multiple choice same as pet type: tick any of the
        // three levels, or none for all pets. The chips show how many this
        // character has reached so far.
        var goal = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        goal.Children.Add(Text(Lang.L("mapGoal"), 12, "Dim").Also(t =>
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(0, 0, 8, 5);
        }));
        for (var level = 1; level <= 3; level++)
        {
            // reached counts pets here at or past this level, shown on the chip against the total
            // here.
            var reached = here.Count(p => PetKnowledge.Progress(_host.Pets.Get(p.Id).Souls).Level >= level);
            // The for variable is shared by all iterations, so the closure needs this copy;
            // without it every chip would act on the final value 4.
            var level1 = level;
            var on = config.MapPetGoals.Contains(level);
            goal.Children.Add(Chip(Lang.L("mapGoalLevel", level, reached, here.Count), on, null, () =>
            {
                // Ticking adds the level to the goals, unticking removes it; the captured on
                // decides which.
                if (on) config.MapPetGoals.Remove(level1); else config.MapPetGoals.Add(level1);
            }));
        }
        _lists.Children.Add(goal);

        // Only types with a pet in this world get a chip, in Genera order.
        var present = Genera.Where(type => here.Any(p => p.Type == type)).ToList();
        var genus = new WrapPanel();
        foreach (var type in present)
        {
            // A type chip is on unless listed in MapPetTypesOff; an empty list shows every type.
            var on = !config.MapPetTypesOff.Contains(type);
            // The chip's label is taken from the first pet of that type here.
            genus.Children.Add(Chip(MapScene.PetType(here.First(p => p.Type == type)), on,
                                    MapScene.Genus(type), () =>
            {
                if (on) config.MapPetTypesOff.Add(type); else config.MapPetTypesOff.Remove(type);
            }));
        }
        _lists.Children.Add(genus);

        var sort = new ComboBox { Height = 28, FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0) };
        foreach (var key in new[] { "Near", "Type", "Done", "Name" })
            sort.Items.Add(new ComboBoxItem { Content = Lang.L("mapSort" + key), Tag = key.ToLowerInvariant() });
        // Falls back to the first entry, the nearest sort, when the stored sort matches none.
        sort.SelectedItem = sort.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == config.MapPetSort)
                            ?? sort.Items[0];
        sort.SelectionChanged += (_, _) =>
        {
            // Changing the sort redraws only the result rows; the goal and type chips stay as they
            // are.
            if (sort.SelectedItem is ComboBoxItem i && i.Tag is string key)
            { config.MapPetSort = key; config.Save(); DrawResults(); }
        };
        _lists.Children.Add(sort);
    }

    void PetResults(MapContent content, string q)
    {
        var config = _host.Config;
        var self = View.Self;
        // A query matches the pet's own name or the name of any NPC here that carries it; hidden
        // types drop out before sorting.
        var here = PetsHere(content).Where(p => !config.MapPetTypesOff.Contains(p.Type)
            && (q.Length == 0 || MapScene.PetName(p).Contains(q, StringComparison.CurrentCultureIgnoreCase)
                              || p.Npcs.Any(n => content.Npcs.TryGetValue(n, out var mob) && mob.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))).ToList();
        // The default is nearest first: with a position, by nearest spawn, pets without spawns
        // last through MaxValue; without one, by most spawns first through the negated count.
        IOrderedEnumerable<PetDefinition> order = config.MapPetSort switch
        {
            "type" => here.OrderBy(p => Array.IndexOf(Genera, p.Type)).ThenBy(MapScene.PetName, StringComparer.CurrentCultureIgnoreCase),
            "done" => here.OrderByDescending(p => _host.Pets.Get(p.Id).Souls).ThenBy(MapScene.PetName, StringComparer.CurrentCultureIgnoreCase),
            "name" => here.OrderBy(MapScene.PetName, StringComparer.CurrentCultureIgnoreCase),
            _ => here.OrderBy(p => self is { } me
                ? Spawns(p, content).Select(s => Dist2(s, me)).DefaultIfEmpty(double.MaxValue).Min()
                : -Spawns(p, content).Count()),
        };
        var sorted = order.ToList();
        // Pinned pets come first whatever the goals; the rest are listed only when NeedsGoal holds
        // for their current level.
        var wanted = sorted.Where(p => _host.Pets.Get(p.Id).Pinned).ToList();
        var goal = sorted.Where(p => !_host.Pets.Get(p.Id).Pinned
            && NeedsGoal(PetKnowledge.Progress(_host.Pets.Get(p.Id).Souls).Level, config.MapPetGoals)).ToList();
        Section(Lang.L("mapTrackedN", wanted.Count), wanted.Count > 0);
        foreach (var pet in wanted.Take(MaxRows))
            _results.Children.Add(PetRow(pet, content, true));
        // This heading is shown even when the count is zero, so the empty-state text below sits
        // under it.
        Section(Lang.L("mapPetsNeededN", goal.Count), true);
        // The second list gets what remains of MaxRows: 45 tracked pets leave room for 15 needed
        // ones.
        foreach (var pet in goal.Take(Math.Max(0, MaxRows - wanted.Count)))
            _results.Children.Add(PetRow(pet, content, false));
        More(wanted.Count + goal.Count);
        if (goal.Count == 0)
            _results.Children.Add(Text(Lang.L(here.Count == 0 ? "mapNpcNone" : "mapPetsAllDone"), 12, "Faint"));
    }

    FrameworkElement PetRow(PetDefinition pet, MapContent content, bool pinned)
    {
        var progress = PetKnowledge.Progress(_host.Pets.Get(pet.Id).Souls);
        var genus = MapScene.Genus(pet.Type);
        var spawns = Spawns(pet, content).ToList();
        var card = Card();
        var stack = new DockPanel();
        // Pin is called with the opposite of the state the row was drawn in.
        var track = TrackButton(pinned, () => _host.Pets.Pin(pet.Id, !pinned));
        DockPanel.SetDock(track, Dock.Right);
        stack.Children.Add(track);
        var icon = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2), BorderBrush = Frozen(genus),
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            Background = EventIcons.Get(pet.Icon, "pets") is { } got ? new ImageBrush(got) { Stretch = Stretch.UniformToFill } : null,
        };
        DockPanel.SetDock(icon, Dock.Left);
        stack.Children.Add(icon);
        var body = new StackPanel();
        body.Children.Add(Title(MapScene.PetName(pet), Distance(spawns)));
        // Level 2 draws ◆◆◇ followed by the souls toward level 3; level 3 draws ◆◆◆ and the done
        // text.
        body.Children.Add(Text(
            new string('◆', progress.Level) + new string('◇', 3 - progress.Level) + "  " +
            (progress.Level >= 3 ? Lang.L("mapPetDone") : Lang.L("mapPetSouls", progress.Into, progress.Need, progress.Level + 1)),
            11, "Dim"));
        body.Children.Add(new ProgressBar
        {
            Maximum = progress.Need, Value = progress.Into,
            Height = 4, Margin = new Thickness(0, 3, 0, 3), Foreground = Frozen(genus),
        });
        // Up to three distinct names of NPCs in this world that carry the pet.
        var mobs = string.Join(", ", pet.Npcs.Where(content.Npcs.ContainsKey).Select(n => content.Npcs[n].Name).Distinct().Take(3));
        body.Children.Add(Text(Lang.L("mapPetMobs", mobs) + " · " + Lang.L("mapSpawns", spawns.Count), 11, "Faint"));
        stack.Children.Add(body);
        card.Child = stack;
        PanOnClick(card, spawns);
        return card;
    }

    void MobsHead(MapWorld world, MapContent content)
    {
        var config = _host.Config;
        var filters = MapFilters.Shared;
        // Field bosses on one of this world's maps whose NPC is present in the loaded content.
        var field = FieldBosses.All.Where(b => world.MapIds.Contains(b.Map)
                                            && content.Npcs.ContainsKey(b.Npc)).ToList();
        if (field.Count > 0)
        {
            var stack = new StackPanel();
            var tracked = config.Overlay.TrackedFieldBossIds;
            // Open while any of them is tracked, until the player opens or
            // closes it.
            var expander = new Expander
            {
                IsExpanded = _bossesOpen ??= field.Any(b => tracked.Contains(b.Id)),
                Header = Text(Lang.L("mapBosses") + " · " + field.Count, 14, "Ink", FontWeights.SemiBold),
                Content = stack,
                Margin = new Thickness(0, 10, 0, 0),
            };
            expander.Expanded += (_, _) => _bossesOpen = true;
            expander.Collapsed += (_, _) => _bossesOpen = false;
            _lists.Children.Add(expander);
            foreach (var boss in field)
            {
                var ids = tracked;
                var box = new CheckBox { IsChecked = ids.Contains(boss.Id), Margin = new Thickness(0, 2, 0, 2) };
                var line = new StackPanel();
                line.Children.Add(Text(boss.Name, 12.5, "Ink"));
                line.Children.Add(Text(MapScene.BossStatus(boss, DateTimeOffset.UtcNow, out _), 11.5, "Faint"));
                box.Content = line;
                // The boss's tracked state is flipped through TrackedFieldBossClock on the overlay
                // list, which is what the mobs tab badge counts.
                box.Click += (_, _) => { TrackedFieldBossClock.Toggle(ids, boss.Id); config.Save(); Redraw(); };
                stack.Children.Add(box);
            }
        }
        Heading("mapNpc", _lists);
        // Only NPCs known to the monster table feed the rank and type chips.
        var here = content.Npcs.Keys.Where(filters.Monsters.ContainsKey)
            .Select(id => filters.Monsters[id]).ToList();
        var ranks = here.Select(m => m.Rank).Distinct().Order().ToList();
        var rankWrap = new WrapPanel();
        foreach (var rank in ranks)
        {
            var on = !config.MapMobRanksOff.Contains(rank);
            // The rank clamped to 0..3 picks both the label key and the dot colour, so the colour
            // lookup stays inside RankColors.
            rankWrap.Children.Add(Chip(Lang.L("mapRank" + Math.Clamp(rank, 0, 3)), on, RankColors[Math.Clamp(rank, 0, 3)], () =>
            { if (on) config.MapMobRanksOff.Add(rank); else config.MapMobRanksOff.Remove(rank); }));
        }
        _lists.Children.Add(rankWrap);
        // Empty creature types get no chip; the rest follow Genera order.
        var creatures = here
            .Select(m => m.Creature).Where(t => t.Length > 0).Distinct()
            .OrderBy(t => Array.IndexOf(Genera, t)).ToList();
        var genus = new WrapPanel();
        foreach (var type in creatures)
        {
            var on = !config.MapMobTypesOff.Contains(type);
            genus.Children.Add(Chip(filters.CreatureName(type), on, MapScene.Genus(type), () =>
            { if (on) config.MapMobTypesOff.Add(type); else config.MapMobTypesOff.Remove(type); }));
        }
        _lists.Children.Add(genus);
    }

    void MobResults(MapContent content, string q)
    {
        var config = _host.Config;
        var filters = MapFilters.Shared;
        var tracked = config.MapTrackedNpcs;
        var here = content.Npcs.Values
            .Where(n => tracked.Contains(n.Id) || (filters.Monsters.TryGetValue(n.Id, out var m)
                ? !config.MapMobRanksOff.Contains(m.Rank)
                  && !config.MapMobTypesOff.Contains(m.Creature)
                  && (q.Length == 0 || n.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                : q.Length >= 2 && n.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            // NPCs outside the monster table show only for a search of two
            // letters or more
            .OrderByDescending(n => tracked.Contains(n.Id))
            .ThenByDescending(n => n.Spawns.Length).ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (here.Count == 0)
        {
            _results.Children.Add(Text(Lang.L("mapNpcNone"), 12, "Faint"));
            return;
        }
        foreach (var npc in here.Take(MaxRows))
            _results.Children.Add(MobRow(npc, tracked.Contains(npc.Id)));
        More(here.Count);
    }

    FrameworkElement MobRow(MapNpc npc, bool on)
    {
        var filters = MapFilters.Shared;
        // detail stays null for NPCs outside the monster table; they get the normal icon and no
        // rank or type text.
        filters.Monsters.TryGetValue(npc.Id, out var detail);
        var card = Card();
        var stack = new DockPanel();
        var track = TrackButton(on, () =>
        {
            var list = _host.Config.MapTrackedNpcs;
            // Tracking adds the id only once; untracking removes it.
            if (on) list.Remove(npc.Id); else if (!list.Contains(npc.Id)) list.Add(npc.Id);
        });
        DockPanel.SetDock(track, Dock.Right);
        stack.Children.Add(track);
        var icon = new Image
        {
            Source = _assets.Icon(detail?.Rank >= 2 ? "UT_Marker_Monster_Boss_Aggressive"
                                  : detail?.Rank == 1 ? "UT_HUD_Minimap_Monster_Elite_Sprite"
                                  : "UT_HUD_Minimap_Monster_Normal_Sprite"),
            Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(icon, Dock.Left);
        stack.Children.Add(icon);
        var body = new StackPanel();
        body.Children.Add(Title(npc.Name, Distance(npc.Spawns)));
        var bits = new List<string> { Lang.L("mapLevel", npc.Level) };
        if (detail is { } d)
        {
            bits.Add(Lang.L("mapRankOne" + Math.Clamp(d.Rank, 0, 3)));
            if (d.Creature.Length > 0) bits.Add(filters.CreatureName(d.Creature));
        }
        bits.Add(Lang.L("mapSpawns", npc.Spawns.Length));
        body.Children.Add(Text(string.Join(" · ", bits), 11, "Faint"));
        // Pets whose souls this NPC carries.
        var pets = _host.Pets.Catalog.Pets.Where(p => p.Npcs.Contains(npc.Id) && !PetCollectionPage.BlackCloudOnly.Contains(p.Id))
            .Select(MapScene.PetName).ToList();
        if (pets.Count > 0)
            body.Children.Add(Text(Lang.L("mapMobSouls", string.Join(", ", pets)), 11, "Dim"));
        stack.Children.Add(body);
        card.Child = stack;
        PanOnClick(card, npc.Spawns);
        return card;
    }

    // ------------------------------------------------------------ gathering

    bool GatherOn => (_host.Gather?.Accepted ?? false) && MainWindow.FarmEntitled;

    void GatherHead(MapContent content)
    {
        var config = _host.Config;
        // With gathering off, a hint and a button to the resources page come first; the resource
        // kinds are still listed, but disabled.
        if (!GatherOn)
        {
            // Gathering is switched on from the resources page.
            var open = new Button
            {
                Content = Lang.L("mapResourcesOpen"), HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 4, 0, 4),
            };
            open.Click += (_, _) => _host.OpenResources();
            _lists.Children.Add(Text(Lang.L("mapResourcesOff"), 12, "Faint"));
            _lists.Children.Add(open);
        }
        // The hidden-cube switch appears only when this world's hidden-cube layer has points.
        var cube = content.Layer("hidden-cube");
        if (cube?.Points is { Length: > 0 })
        {
            var hiddenBox = new CheckBox { IsChecked = config.MapCubeSpots, Margin = new Thickness(0, 6, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new Image { Source = _assets.Icon("P_Img_HiddenCube_01_V04"), Width = 20, Height = 20, Margin = new Thickness(0, 0, 6, 0) });
            stack.Children.Add(Text(Lang.L("mapLayerCubes"), 12.5, "Ink"));
            stack.Children.Add(Text("  " + Lang.L("mapSpawns", cube.Points.Length), 11.5, "Faint"));
            hiddenBox.Content = stack;
            hiddenBox.Click += (_, _) => { config.MapCubeSpots = hiddenBox.IsChecked == true; config.Save(); Redraw(); };
            _lists.Children.Add(hiddenBox);
        }
    }

    void GatherResults(MapContent content, string q)
    {
        var catalog = _host.Catalog;
        // Without a resource catalog no rows are drawn.
        if (catalog == null) return;
        var enabled = GatherOn;
        var shown = 0;
        // Resource layers carry the "res-" id prefix and are listed by name.
        foreach (var layer in content.Layers.Where(l => l.Id.StartsWith("res-", StringComparison.Ordinal))
                                            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A layer is matched to a catalog kind by its Russian or English name, ignoring case;
            // a layer with no match is skipped and not counted.
            var kind = catalog.All.FirstOrDefault(k => string.Equals(k.Ru, layer.Name, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(k.En, layer.Name, StringComparison.OrdinalIgnoreCase));
            if (kind == null) continue;
            // The query is matched against the kind's display name, not the layer name.
            if (q.Length > 0 && !kind.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)) continue;
            shown++;
            var box = new CheckBox
            {
                IsChecked = _host.Gather?.SelectedKeys.Contains(kind.Key) ?? false,
                IsEnabled = enabled,
                Margin = new Thickness(0, 2, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new Image { Source = catalog.Icon(kind.Key), Width = 20, Height = 20, Margin = new Thickness(0, 0, 6, 0) });
            stack.Children.Add(Text(kind.Name, 12.5, "Ink"));
            stack.Children.Add(Text("  " + Lang.L("mapSpawns", layer.Points.Length), 11.5, "Faint"));
            box.Content = stack;
            box.Click += (_, _) =>
            {
                var gather = _host.Gather;
                if (gather == null) return;
                // Checking adds the key once, unchecking removes it; the gather selection is saved
                // through its own Save, not with the page config.
                if (box.IsChecked == true) { if (!gather.SelectedKeys.Contains(kind.Key)) gather.SelectedKeys.Add(kind.Key); }
                else gather.SelectedKeys.Remove(kind.Key);
                gather.Save();
                Redraw();
            };
            _results.Children.Add(box);
        }
        if (shown == 0)
            _results.Children.Add(Text(Lang.L(q.Length > 0 ? "mapNpcNone" : "mapNoneHere"), 12, "Faint"));
    }

    // ---------------------------------------------------------------- items

    /// <summary>Category picker over the item categories found in this
    /// world.</summary>
    void ItemsHead(MapContent content)
    {
        var filters = MapFilters.Shared;
        // Categories of items with a source in this world, sorted by display name; ids missing
        // from the item table add no category.
        var present = filters.Sources(content).Keys
            .Select(id => filters.Items.TryGetValue(id, out var i) ? i.Category : null)
            .OfType<string>().Distinct()
            .Select(code => (code, name: filters.CategoryName(code)))
            .OrderBy(c => c.name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A category not found in this world falls back to all.
        if (_itemCategory.Length > 0 && present.All(c => c.code != _itemCategory)) _itemCategory = "";
        var combo = new ComboBox { Height = 28, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) };
        // The first entry, with an empty tag, stands for all categories.
        combo.Items.Add(new ComboBoxItem { Content = Lang.L("mapItemsAll"), Tag = "" });
        foreach (var (code, name) in present)
            combo.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>()
                                  .FirstOrDefault(i => (string?)i.Tag == _itemCategory) ?? combo.Items[0];
        combo.SelectionChanged += (_, _) =>
        {
            // The category is held only in this page, not saved, and a change redraws only the
            // rows.
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string code)
            { _itemCategory = code; DrawResults(); }
        };
        _lists.Children.Add(combo);
    }

    void ItemResults(MapContent content, string q)
    {
        var filters = MapFilters.Shared;
        var tracked = _host.Config.MapTrackedItems;
        var sources = filters.Sources(content);
        // Tracked items are listed first whatever the category or query, including ones with no
        // source in this world.
        Section(Lang.L("mapTrackedN", tracked.Count), tracked.Count > 0);
        foreach (var id in tracked)
            _results.Children.Add(ItemRow(id, sources.GetValueOrDefault(id), true));
        // With neither a category nor a query of two letters, only the hint is drawn below the
        // tracked rows.
        if (q.Length < 2 && _itemCategory.Length == 0)
        {
            _results.Children.Add(Text(Lang.L("mapItemsHint"), 12, "Faint").Also(t => t.Margin = new Thickness(0, 6, 0, 0)));
            return;
        }
        // Found leaves out tracked items and items outside the chosen category, drops ids without
        // a name, and with a query of two letters or more requires a name match. With "fla", names
        // starting with it sort before names only containing it, since false sorts first; then by
        // name.
        var found = sources
            .Where(s => !tracked.Contains(s.Key)
                && (_itemCategory.Length == 0
                    || (filters.Items.TryGetValue(s.Key, out var item) && item.Category == _itemCategory)))
            .Select(s => (id: s.Key, name: _host.Names.ItemName(s.Key), source: s.Value))
            .Where(x => x.name != null && (q.Length < 2 || x.name!.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(x => q.Length >= 2 && !x.name!.StartsWith(q, StringComparison.CurrentCultureIgnoreCase))
            .ThenBy(x => x.name!, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Section(Lang.L("mapFoundN", found.Count), true);
        foreach (var (id, _, source) in found.Take(MaxRows))
            _results.Children.Add(ItemRow(id, source, false));
        More(found.Count);
        if (found.Count == 0)
            _results.Children.Add(Text(Lang.L("mapNpcNone"), 12, "Faint"));
    }

    FrameworkElement ItemRow(int id, MapFilters.Source? source, bool on)
    {
        // Quality from the names source, falling back to the item table's when that is empty.
        var grade = _host.Names.Quality(id);
        if (grade.Length == 0 && MapFilters.Shared.Items.TryGetValue(id, out var item)) grade = item.Quality;
        var gradeBrush = DropWindow.GradeBrush(grade);
        var card = Card();
        var stack = new DockPanel();
        var track = TrackButton(on, () =>
        {
            var list = _host.Config.MapTrackedItems;
            if (on) list.Remove(id); else if (!list.Contains(id)) list.Add(id);
        });
        DockPanel.SetDock(track, Dock.Right);
        stack.Children.Add(track);
        var icon = new Image { Source = _host.Icons.Of(id), Width = 30, Height = 30 };
        // An image without its icon yet is registered under the item id so the Arrived handler can
        // fill it later.
        if (icon.Source == null)
        {
            if (!_waitingIcons.TryGetValue(id, out var cells))
                _waitingIcons[id] = cells = [];
            cells.Add(icon);
        }
        var border = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1.5),
            BorderBrush = gradeBrush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = icon,
        };
        DockPanel.SetDock(border, Dock.Left);
        stack.Children.Add(border);
        // An item with no source here has no spots, so the row shows no distance and a click
        // doesn't pan.
        var spots = source == null ? Array.Empty<MapPoint>()
            : source.Spots.Select(t => t.Point);
        var body = new StackPanel();
        body.Children.Add(Title(_host.Names.ItemName(id) ?? id.ToString(Lang.Culture), Distance(spots), gradeBrush));
        // Parts for NPC sources and for the total spot count across layers; with neither, the row
        // says the item isn't found here.
        var bits = source == null ? [] : new[]
        {
            source.Npcs.Count > 0 ? Lang.L("mapItemMobs", source.Npcs.Count) : null,
            source.Layers.Count > 0 ? Lang.L("mapItemSpots", source.Layers.Sum(l => l.Points.Length)) : null,
        }.OfType<string>().ToArray();
        body.Children.Add(Text(bits.Length == 0 ? Lang.L("mapItemNotHere") : string.Join(" · ", bits), 11, "Faint"));
        stack.Children.Add(body);
        card.Child = stack;
        PanOnClick(card, spots);
        return card;
    }

    // --------------------------------------------------------------- traces

    void TracesHead(MapWorld world, MapContent content)
    {
        var config = _host.Config;
        // Tracking traces is a saved setting; the traces tab badge shows one while it is on.
        Toggle("mapTracesTrack", () => config.MapTraces, v => config.MapTraces = v, _lists);
        var lord = content.Layer("lord-trace");
        // The shown world's lord-trace layer gives the name and count; an absent or empty layer
        // gives the none text.
        _lists.Children.Add(Text(lord is { Points.Length: > 0 }
            ? Lang.L("mapTracesHere", lord.Name, lord.Points.Length)
            : Lang.L("mapTracesNone"), 12.5, "Ink").Also(t => t.Margin = new Thickness(0, 6, 0, 2)));
        _lists.Children.Add(Text(Lang.L("mapTracesNote"), 11.5, "Faint"));
        Heading("mapTracesWorlds", _lists);
        // Worlds with a slug, the shown world first, then region order and name.
        foreach (var w in MapWorlds.All.Where(w => w.Slug != null)
                                      .OrderByDescending(w => w == world)
                                      .ThenBy(w => Array.IndexOf(MapWorlds.GroupOrder, w.Group))
                                      .ThenBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Each world's content is requested here; loaded content gives its lord-trace count
            // right away.
            var task = _assets.Content(w);
            // A world still loading shows an ellipsis; once it arrives the
            // list key is reset on the UI thread, so the next update redraws.
            var count = task.IsCompleted
                ? task.IsCompletedSuccessfully && task.Result is { } loaded
                    ? (loaded.Layer("lord-trace")?.Points.Length ?? 0).ToString(Lang.Culture)
                    : Lang.L("mapTracesUnknown")
                : "…";
            if (!task.IsCompleted)
                _ = task.ContinueWith(_ => Dispatcher.BeginInvoke(() => _listsKey = ""), TaskScheduler.Default);
            // The shown world's name is drawn bold in Ink, the others dim.
            var at = w == world;
            var card = Card();
            card.Padding = new Thickness(8, 5, 8, 5);
            var grid = new DockPanel();
            grid.Children.Add(Text(count, 12, "Dim").Also(t => DockPanel.SetDock(t, Dock.Right)));
            grid.Children.Add(Text(w.Name, 12.5, at ? "Ink" : "Dim",
                at ? FontWeights.SemiBold : null));
            card.Child = grid;
            // Clicking another world picks it as from the menu; clicking the shown one does
            // nothing.
            card.MouseLeftButtonUp += (_, _) => { if (View.World != w) Pick(w); };
            _lists.Children.Add(card);
        }
    }
}
