using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Drops of the monster being viewed, in its own small window — the chest opens
/// the list, and the window stays where it is placed.
/// </summary>
public partial class DropWindow
{
    const int PerPage = 10;
    readonly DropCatalog? _drops;
    readonly KnowledgeBase _kb;
    readonly AppearanceConfig _config;
    readonly RadarSettings _settings;
    readonly ClientNames? _names;
    readonly Action _knowledgeArrived;
    bool _worldTab;                  // which table the tabs point at
    nint _shownFor;
    int _kind, _page;
    int _pinned;
    bool _hideNewer = true;
    public Icons? Pictures { get; set; }

    /// <summary>
    /// Redraws from scratch. Repainting the shown page only changed labels, so an
    /// icon that failed the first time kept its square until the window reopened;
    /// rebuilding takes the art that arrived since, without losing the open list.
    /// </summary>
    public void RefreshIcons()
    {
        if (IsLoaded && IsVisible) ShowPage();
    }

    IReadOnlyList<DropItem> _all = [];
    IReadOnlyList<DropItem> _current = [];
    string _name = "";

    public DropWindow(DropCatalog drops, KnowledgeBase kb, ClientNames names, AppearanceConfig config)
    {
        InitializeComponent();
        ChestIcon.Source = EventIcons.Get("Icon_Item_Box_Content_Normal_001", "ev");
        _drops = drops;
        _kb = kb;
        _names = names;
        _config = config;
        _settings = config.Radar;

        // anywhere on it while unpinned — the buttons handle their own clicks
        WindowDrag.Attach(this, (Content as UIElement) ?? this, () => !_settings.DropPinned);
        // the press is claimed by a button, so where it is let go is all that tells a drag happened
        MouseLeftButtonUp += (_, _) => { if (!_settings.DropPinned) Remember(); };

        // When the knowledge base learns more, the table, the name and the levels follow.
        _knowledgeArrived = () => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Nothing has been opened yet, so there is no table to refresh.
            if (_all.Count == 0) return;
            // keepPlace keeps the page the user is on and the current tab labels while new
            // knowledge refilters the rows.
            Pick(keepPlace: true);
            Title();
            ShowPage();
        }));
        // This is removed again in OnClosed.
        _kb.Arrived += _knowledgeArrived;

        // where it was left, when that is still on a screen
        if (!double.IsNaN(_settings.DropLeft) && !double.IsNaN(_settings.DropTop)
            && WindowDrag.IsVisibleOnAnyMonitor(new Rect(_settings.DropLeft, _settings.DropTop,
                Math.Max(240, Width), Math.Max(180, Height))))
        {
            // Manual is what makes Left and Top apply. The saved spot is used only if a box of at
            // least 240 by 180 placed there would show on some monitor.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _settings.DropLeft;
            Top = _settings.DropTop;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowPinned();
        Follow();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // This is the first point where the window has a handle, so no-activate is set before the
        // window is first shown.
        Activatable(false);
    }

    /// <summary>
    /// Lets the window take focus only while it is searching, so the game keeps the
    /// keyboard otherwise; it stays a tool window either way.
    /// </summary>
    void Activatable(bool allowed)
    {
        // These are the Win32 extended-style index and the no-activate and tool-window flags.
        const int GwlExStyle = -20, NoActivate = 0x08000000, ToolWindow = 0x80;
        nint handle = new WindowInteropHelper(this).Handle;
        // Before OnSourceInitialized there is no handle yet, and the call does nothing.
        if (handle == IntPtr.Zero) return;
        int style = NativeApi.GetWindowLong(handle, GwlExStyle);
        NativeApi.SetWindowLong(handle, GwlExStyle,
            allowed ? (style & ~NoActivate) | ToolWindow : style | NoActivate | ToolWindow);
    }

    void Follow()
    {
    }

    /// <summary>Clears the table and shows why there is nothing in it.</summary>
    void Empty(string why)
    {
        _all = [];
        _current = [];
        ChestIcon.Opacity = 0.35;
        ChestButton.ToolTip = why;
        CountBadge.Visibility = Visibility.Collapsed;
        TitleText.Text = why;
        DropList.ItemsSource = null;
        Pick(false);
        PageText.Text = "";
    }

    // Frozen once, so every row that asks for a grade gets the same instance.
    static readonly Dictionary<string, Brush> Grades = new(StringComparer.OrdinalIgnoreCase)
    {
        ["junk"] = Frozen(0x80, 0x80, 0x80),
        ["common"] = Frozen(0xFF, 0xFF, 0xFF),
        ["rare"] = Frozen(0x66, 0xD9, 0x5C),
        ["legend"] = Frozen(0x4C, 0xCF, 0xFF),
        ["unique"] = Frozen(0xFF, 0xC1, 0x03),
        ["epic"] = Frozen(0xFF, 0x80, 0x33),
        ["mythic"] = Frozen(0xFF, 0x5A, 0x69),
        ["special"] = Frozen(0x14, 0xB8, 0xAD),
        ["finality"] = Frozen(0x9B, 0x9B, 0x9B),
    };

    /// <summary>Whether a grade word has a colour of its own.</summary>
    public static bool KnowsGrade(string quality) => Grades.ContainsKey(quality);

    /// <summary>The colour a grade word maps to — common reads as Ink, junk and finality
    /// as Dim, and anything unrecognised falls back to Ink.</summary>
    public static Brush GradeBrush(string quality) =>
        quality.Equals("common", StringComparison.OrdinalIgnoreCase) ? Themes.Brush("Ink")
        : quality.Equals("junk", StringComparison.OrdinalIgnoreCase)
          || quality.Equals("finality", StringComparison.OrdinalIgnoreCase) ? Themes.Brush("Dim")
        : Grades.TryGetValue(quality, out var colour) ? colour : Themes.Brush("Ink");

    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Handed to the monster card.</summary>
    readonly Spawns _spawns = new();

    readonly Dictionary<int, ImageSource?> _iconCache = [];

    /// <summary>The icon of an item by its id — the owner's pictures first, then the
    /// file the knowledge base has for it.</summary>
    public ImageSource? Icon(int itemId)
    {
        // The owner's pictures are never cached here, so a picture that arrives there later is
        // used on the next call.
        if (Pictures is { } mine && mine.Of(itemId) is { } ours) return ours;
        if (_iconCache.TryGetValue(itemId, out var cached)) return cached;
        var path = _kb.IconPath(itemId);
        if (path is null) return null;
        ImageSource? image = null;
        try
        {
            var art = new System.Windows.Media.Imaging.BitmapImage();
            art.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the image does not keep reading
            // from the path after this.
            art.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            art.UriSource = new Uri(path);
            art.EndInit();
            // The .gfx frames come with their own padding, and a row grows to its height —
            // which differs from one item to the next and pushed the lines apart.
            image = Trim(art);
            // A frozen image can be shared by every row that shows this item.
            image.Freeze();
        }
        catch { }
        // Missing art is not cached, so it is asked for again next time.
        if (image is not null) _iconCache[itemId] = image;
        return image;
    }

    /// <summary>
    /// Cropped to what is drawn in it. .gfx frames are square with different blank
    /// space around the symbol in each one, so the ship icon was the height of the
    /// whole box. Aspect is kept, and a fully transparent frame is left alone.
    /// </summary>
    static ImageSource Trim(System.Windows.Media.Imaging.BitmapSource source)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // The frame is converted to Bgra32 so every pixel is four bytes in blue, green, red, alpha
        // order and a row is exactly width * 4 bytes long. Alpha is never compared, so only colour
        // decides what counts as background.
        var pixels = new byte[width * height * 4];
        new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);

        // the bottom-right corner gives the background colour
        int Corner(int channel) => pixels[((height - 1) * width + width - 1) * 4 + channel];
        var (blue, green, red) = (Corner(0), Corner(1), Corner(2));
        // A pixel is background when its three channel differences from the corner add up to 60 or
        // less. For example, a corner of (10, 10, 10) and a pixel of (40, 30, 20) differ by 30 +
        // 20 + 10 = 60 and still count as background.
        bool Background(int at) =>
            Math.Abs(pixels[at] - blue) + Math.Abs(pixels[at + 1] - green) + Math.Abs(pixels[at + 2] - red) <= 0x3C;
        // If anything in the right-hand column differs from the corner, the symbol touches that
        // edge, and the frame is returned uncropped.
        for (int row = 0; row < height; row++)
            if (!Background((row * width + width - 1) * 4)) return source;  // says the edge is part of it

        // These stay 0 when every pixel matches the background. The side then works out as 1, and
        // the check below keeps such a frame whole.
        int farRight = 0, farDown = 0;
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                if (!Background((row * width + col) * 4))
                {
                    if (col > farRight) farRight = col;
                    if (row > farDown) farDown = row;
                }
        // The crop is always a square anchored at the top-left. Its side reaches the furthest
        // drawn column or row, whichever is larger. For example, with drawing up to column 39 and
        // row 31 in a 64-pixel frame, the side is 40 and the crop is 40 by 40.
        var side = Math.Max(farRight, farDown) + 1;
        // A side under 16 would shrink a nearly empty frame to a speck. A side of the full width
        // means nothing would be removed. In both cases the source is kept.
        if (side < 16 || side >= width) return source;
        return new System.Windows.Media.Imaging.CroppedBitmap(source, new Int32Rect(0, 0, side, Math.Min(side, height)));
    }

    /// <summary>
    /// Swaps the drop list for the search panel — closing it brings the list back.
    /// Activation is turned on so a click inside registers, and off again afterwards
    /// so the game keeps the keyboard.
    /// </summary>
    void Search_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        bool turningOn = SearchPanel.Visibility != Visibility.Visible;
        Searching(turningOn);
    }

    /// <summary>Shared by the search tab, Enter in the box and the drop tabs.</summary>
    void Searching(bool on)
    {
        SearchPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        DropList.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // ShowPage rewrites the pager text that the named list had taken over.
        if (!on && _namedPage >= 0)
        {
            _namedPage = -1;    // closing must leave the table showing what is looked at
            ShowPage();
        }
        SearchText.Opacity = on ? 1 : 0.6;
        SearchTab.Background = Tab(on);
        Activatable(on);
        if (on) { Activate(); SearchInput.Focus(); Keyboard.Focus(SearchInput); }
    }

    void SearchInput_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Searching(false);
    }

    // ----- Named bosses -----
    int _namedPage = -1;                 // -1 while the table is showing, 0 up while named is

    void Named_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (Named().Count == 0)
        {
            SearchHint.Text = Lang.L("cs078");
            return;
        }
        _namedPage = 0;
        ShowNamedPage();
    }

    void ShowNamedPage()
    {
        var named = Named();
        // The page count rounds up here too, and the clamp keeps Prev and Next within the list.
        int pages = Math.Max(1, (named.Count + PerPage - 1) / PerPage);
        _namedPage = Math.Clamp(_namedPage, 0, pages - 1);

        SearchResults.ItemsSource = named
            .Skip(_namedPage * PerPage).Take(PerPage)
            .Select(n => new Found("",
                EventIcons.Get("UT_Marker_Monster_Boss", "ev"), n.Name, n.Id.ToString(),
                Themes.Brush("Ink"), n.Id, 0)).ToList();

        SearchHint.Text = Lang.L("cs079", named.Count);
        PageText.Text = $"{_namedPage + 1} / {pages}";
        PrevButton.Opacity = _namedPage > 0 ? 1 : 0.25;
        NextButton.Opacity = _namedPage < pages - 1 ? 1 : 0.25;
    }

    /// <summary>(npcId, name), read once.</summary>
    static List<(int Id, string Name)>? _named;
    // the card the title opens, beside this window
    ItemCardWindow? _monsterCard;

    static List<(int Id, string Name)> Named()
    {
        // The list is static and read once per run. If reading fails, the list stays empty and the
        // file is not read again.
        if (_named is not null) return _named;
        _named = [];
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "named.txt");
            if (!File.Exists(path)) return _named;
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                // Each line is a tab-separated id and name. Lines whose first cell is not a number
                // are skipped, and extra cells are ignored.
                if (cells.Length >= 2 && int.TryParse(cells[0], out var id)) _named.Add((id, cells[1]));
            }
        }
        catch { }
        return _named;
    }

    /// <summary>
    /// Matches monster and item names — the client's names first, the drop table
    /// after — and lists each id once.
    /// </summary>
    void SearchInput_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Typing leaves the named-boss list and puts the current drop page back under the pager.
        if (_namedPage >= 0)
        {
            _namedPage = -1;
            ShowPage();
        }
        var typed = SearchInput.Text;
        var found = new List<Found>();
        var seenNpcs = new HashSet<int>();
        var seenItems = new HashSet<int>();

        // Only monsters which drop something are listed — a name read from spawns has no rates,
        // so matching them by name alone filled the table with mobs who drop nothing.
        void Monster(int id, string name)
        {
            // An id already listed from the client's names is skipped, and so is any monster with
            // no drops.
            if (!seenNpcs.Add(id) || _drops!.For(id).Count == 0) return;
            found.Add(new Found("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"), _names?.NpcName(id) ?? name,
                id.ToString(), Themes.Brush("Ink"), id, 0));
        }

        void Thing(int id, string name, string quality)
        {
            if (!seenItems.Add(id)) return;
            var art = Icon(id);
            found.Add(new Found(art is null ? "▪" : "", art, _names?.ItemName(id) ?? name, id.ToString(),
                Grades.TryGetValue(quality, out var q) ? q : Themes.Brush("Ink"), 0, id));
        }

        // The client's names are searched first, so when the same id turns up in both, the
        // client's name is the one shown.
        foreach (var id in _names?.FindNpcs(typed, 20) ?? [])
            Monster(id, "");
        foreach (var (id, name) in _drops!.FindNpcs(typed, 6))
            Monster(id, name);
        foreach (var id in _names?.FindItems(typed, PerPage) ?? [])
            Thing(id, "", "");
        foreach (var (id, name, quality) in _drops.FindItems(typed, 8))
            Thing(id, name, quality);

        SearchResults.ItemsSource = found;
        // The "no match" hint appears only when something other than spaces was typed.
        SearchHint.Text = found.Count == 0 && typed.Trim().Length > 0 ? Lang.L("cs080") : Lang.L("cs081");
    }

    /// <summary>A monster opens its drops; an item lists the monsters that drop it.</summary>
    void Found_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not Found row) return;
        // Monster rows carry Npc and item rows carry Item, with the other left at 0.
        if (row.Npc != 0)
        {
            Pin(row.Npc);
            return;
        }
        // Each row it produces is a monster row, so clicking one of them pins that monster.
        var who = _drops!.WhoDrops(row.Item, 20);
        SearchResults.ItemsSource = who.Select(((int Npc, string Name, double Chance) d) =>
            new Found("", EventIcons.Get("UT_Marker_Monster_Boss", "ev"),
                d.Name, $"{d.Chance:0.##}%", Themes.Brush("Ink"), d.Npc, 0)).ToList();
        SearchHint.Text = who.Count == 0 ? Lang.L("cs082") : Lang.L("cs083", row.Title, who.Count);
    }

    /// <summary>A monster line, opened from the search results.</summary>
    void Pin(int npcId)
    {
        _pinned = npcId;
        _shownFor = IntPtr.Zero;
        _kind = npcId;
        _name = _names?.NpcName(npcId) ?? _drops!.NameOf(npcId);
        _all = _drops!.For(npcId);
        // the specific tab, unless there is nothing but world drops
        _worldTab = _all.All(d => !d.IsSpecific);
        Pick();
        Title();
        ShowPage();
        // Harvest is asked for only once per monster the knowledge base has not harvested yet.
        if (!_kb.Harvested(_kind)) _kb.Harvest(_kind);

        // _namedPage was reset while the search was typed, so closing the panel here does not
        // redraw the page a second time.
        Searching(false);
        ChestIcon.Opacity = 1;
        CountBadge.Visibility = _all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = _all.Count.ToString();
        ListPanel.Visibility = Visibility.Visible;
    }

    /// <summary>What an opener gives, or a single line saying its contents are not known yet.</summary>
    IReadOnlyList<string> Opened(int itemId)
    {
        var details = _kb.Details(itemId);
        return details.Count > 0 ? details : [Lang.L("cs084")];
    }

    // The title opens the monster's card beside this window; a second click hides it.
    void Title_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_kind == 0) return;
        if (_monsterCard is { IsVisible: true })
        {
            _monsterCard.Hide();
            return;
        }
        // The card is built once and then reused. Only the first time is it placed.
        if (_monsterCard is null)
        {
            _monsterCard = new ItemCardWindow(_names!, _kb, _spawns) { Owner = this, WindowStartupLocation = WindowStartupLocation.Manual };
            // left of this window, or to its right when that runs off the screen
            _monsterCard.Left = Left - _monsterCard.Width - 6;
            _monsterCard.Top = Top;
            // For example, with this window at Left 100 and a card 300 wide, the card would start
            // at -206, so it moves to this window's right edge plus 6.
            if (_monsterCard.Left < 0) _monsterCard.Left = Left + Width + 6;
        }
        _monsterCard.ShowNpc(_kind, $"{_name} · {_kind}");
    }

    /// <summary>Opens the monster's page on the site.</summary>
    void NpcSite_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_kind > 0) Process.Start(new ProcessStartInfo($"{MainWindow.SiteBase}/npcs/{_kind}/") { UseShellExecute = true });
    }

    /// <summary>Shows the item's tooltip while the row is hovered.</summary>
    void Item_Enter(object sender, MouseEventArgs e)
    {
        if (Pictures is null || sender is not System.Windows.FrameworkElement el || el.DataContext is not Row row) return;
        ItemTooltip.Show(el, Pictures, row.ItemId, row.Name);
    }

    /// <summary>Opens the item's page on the site.</summary>
    void ItemSite_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not Row itemRow) return;
        Process.Start(new ProcessStartInfo($"{MainWindow.SiteBase}/items/{itemRow.ItemId}/") { UseShellExecute = true });
    }

    /// <summary>Hides items this client does not name, and those the monster's known
    /// drop list leaves out.</summary>
    bool Exists(DropItem item)
    {
        if (!_hideNewer) return true;
        // The client filter applies only once the client has loaded item names.
        if (_names is not null && _names.ItemCount > 0 && _names.ItemName(item.ItemId) is null) return false;
        var known = _kb.DropsOf(_kind);
        // When there is no known drop list, or it is empty, nothing is hidden by it.
        return known is null || known.Count == 0 || known.Contains(item.ItemId);
    }

    /// <summary>Filters the open tab; keepPlace leaves the page and the tab labels as they are.</summary>
    void Pick(bool keepPlace = false)
    {
        // _worldTab false keeps the specific drops, and true keeps the world drops.
        _current = [.. _all.Where(d => d.IsSpecific != _worldTab).Where(Exists)];
        if (keepPlace) return;
        _page = 0;

        // The tab counts go through the same Exists filter, so each label matches the rows its tab
        // shows.
        var specific = _all.Count(d => d.IsSpecific && Exists(d));
        var world = _all.Count(d => !d.IsSpecific && Exists(d));
        SpecificText.Text = Lang.L("cs085", specific);
        WorldText.Text = Lang.L("cs086", world);
        SpecificTab.Background = Tab(!_worldTab);
        WorldTab.Background = Tab(_worldTab);
        SpecificText.Opacity = _worldTab ? 0.6 : 1;
        WorldText.Opacity = _worldTab ? 1 : 0.6;
    }

    static Brush Tab(bool chosen) => Themes.Brush(chosen ? "ActiveBrush" : "ActionBrush");

    /// <summary>Frozen too.</summary>
    static Brush Frozen(byte r, byte g, byte b, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
        brush.Freeze();
        return brush;
    }

    void Specific_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _worldTab = false;
        Searching(false);
        Pick();
        ShowPage();
    }

    void World_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _worldTab = true;
        Searching(false);
        Pick();
        ShowPage();
    }

    void Title()
    {
        var facts = _kb.Facts(_kind);
        var gov = _drops!.NameOf(_kind);
        var parts = new List<string> { _name };
        if (facts is { Level: > 0 }) parts.Add(Lang.L("cs087", facts.Level));
        if (facts is { Hp: > 0 }) parts.Add(Lang.L("cs088", facts.Hp).Replace('\u00A0', ' '));
        // The drop table's name is added only when it differs from the shown name.
        if (gov.Length > 0 && gov != _name) parts.Add(gov);
        parts.Add(_kind.ToString());
        TitleText.Text = string.Join(" · ", parts);
        ChestButton.ToolTip = TitleText.Text;
    }

    void ShowPage()
    {
        // The page count rounds up and is never below 1. For example, 23 rows make 3 pages, and 0
        // rows still show "1 / 1".
        int pages = Math.Max(1, (_current.Count + PerPage - 1) / PerPage);
        // The clamp is what bounds Prev and Next: they step _page freely, and it is pulled back
        // into range here.
        _page = Math.Clamp(_page, 0, pages - 1);
        var onPage = _current.Skip(_page * PerPage).Take(PerPage).ToList();
        // names from the client first, then what the knowledge base has learnt
        DropList.ItemsSource = onPage
            .Select(d => new Row(d.ItemId, d.ChanceText, _names?.ItemName(d.ItemId) ?? _kb.ItemName(d.ItemId) ?? d.Name,
                d.Amount, Icon(d.ItemId),
                Grades.TryGetValue(d.Quality, out var q) ? q : Themes.Brush("Ink"),
                [])).ToList();
        // names first, then the icons, for the items on this page
        var ids = onPage.Select(d => d.ItemId).ToList();
        // The icon fetch starts only after the name fetch has finished, and only for the ids on
        // this page.
        _ = _kb.FetchNames(ids).ContinueWith(_ => _kb.FetchIcons(ids, null));

        PageText.Text = $"{_page + 1} / {pages}";
        PrevButton.Opacity = _page > 0 ? 1 : 0.25;
        NextButton.Opacity = _page < pages - 1 ? 1 : 0.25;
    }

    void Chest_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!_settings.DropPinned)
        {
            var before = (Left, Top);
            // DragMove returns only when the button is released.
            DragMove();
            // A move of more than 2 pixels counts as a drag and is remembered. A smaller move is
            // taken as a click that toggles the list.
            if (Math.Abs(Left - before.Left) > 2 || Math.Abs(Top - before.Top) > 2) { Remember(); return; }
        }
        ListPanel.Visibility = ListPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        if (ListPanel.Visibility == Visibility.Visible) ShowPage();
    }

    // ----- placement and pinning --------------------------------------------

    void Remember()
    {
        _settings.DropLeft = Left; _settings.DropTop = Top;
        _config.Save();
    }

    void Prev_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // While the named list is open, the pager steps through it instead of the drops.
        if (_namedPage >= 0) { _namedPage--; ShowNamedPage(); return; }
        _page--; ShowPage();
    }

    void Next_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_namedPage >= 0) { _namedPage++; ShowNamedPage(); return; }
        _page++; ShowPage();
    }

    void Pin_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _settings.DropPinned = !_settings.DropPinned;
        _config.Save();
        ShowPinned();
    }

    void ShowPinned()
    {
        PinIcon.Opacity = _settings.DropPinned ? 1 : 0.35;
        PinIcon.ToolTip = _settings.DropPinned ? Lang.L("cs089") : Lang.L("cs090");
        ChestButton.Cursor = _settings.DropPinned ? Cursors.Hand : Cursors.SizeAll;
    }

    /// <summary>Anywhere on the window while unpinned, except the buttons which handle their own clicks.</summary>
    void Window_Drag(object sender, MouseButtonEventArgs e)
    {
        // Only a press starts a drag. A pinned window ignores it and lets the click through.
        if (e.ButtonState != MouseButtonState.Pressed || _settings.DropPinned) return;
        e.Handled = true;
        DragMove();
        Remember();
    }

    protected override void OnClosed(EventArgs e)
    {
        // the knowledge base outlives this window, so its handler must come out with it
        _kb.Arrived -= _knowledgeArrived;
        _monsterCard?.Close();
        // The position is saved on close whether or not the window is pinned.
        Remember();
        base.OnClosed(e);
    }

    private record Row(int ItemId, string Chance, string Name, string Amount, ImageSource? Icon,
        Brush Colour, IReadOnlyList<string> Details);

    private record Found(string Mark, ImageSource? Icon, string Title, string Note, Brush Colour,
        int Npc, int Item);
}
