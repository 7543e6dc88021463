using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media;
using Shape = System.Windows.Shapes.Shape;
using Brushes = System.Windows.Media.Brushes;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The window that opens when you click an item or a monster.
///
/// It shows the item's or monster's card, filled by <see cref="Services.ClientNames.Card"/> in
/// the client's own wording and colours. For a monster it also shows where it stands on the
/// client's map and how long it takes to come back. It never takes focus, so it can sit over
/// the game while you play.
/// </summary>
public partial class ItemCardWindow : Window
{
    readonly ClientNames _names;
    readonly KnowledgeBase _kb;
    readonly Spawns _spawns;

    public ItemCardWindow(ClientNames names, KnowledgeBase kb, Spawns spawns)
    {
        InitializeComponent();
        // It has no title bar, so anywhere that isn't a button is how you move it.
        WindowDrag.Attach(this, Content as UIElement ?? this);
        _names = names;
        _kb = kb;
        _spawns = spawns;
    }

    // ---------------------------------------------------------- the map's size
    //
    // The card sits over the game, so it has to be possible to have it small and out of the way
    // and to have it large while the map is what you want to read.
    const double SmallMapSide = 226, LargeMapSide = 600;
    const double ZoomStep = 0.5;
    const double MapBorderPx = 2, MinZoomSliderPx = 120, ZoomSliderInsetPx = 30;
    const double BesideMrk = 48, CardWidthDip = 250;
    const double OtherMarkPx = 4, ChosenCrossHalfPx = 6, ChosenCrossWidthPx = 2;
    const double ZoomDetailThreshold = 1.75;
    const double RegionLabelPx = 10, TownLabelPx = 7.5, LabelShadowBlurPx = 3;

    double _mapSide = SmallMapSide;
    double _zoom = 1;

    void Zoom_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it bubbling up to Window_Drag, which would otherwise
        // start dragging the window.
        e.Handled = true;
        bool grow = _mapSide < LargeMapSide;
        _mapSide = grow ? LargeMapSide : SmallMapSide;
        ZoomText.Text = grow ? "−" : "+";
        // The glyph you see already says which way it goes; the tooltip says what it does.
        ZoomButton.ToolTip = grow ? Lang.L("cs111") : Lang.L("cs112");
        // The canvas is resized before the redraw, because every mark is placed from _mapSide.
        Measure();
        DrawPlaces();
    }

    void Closer_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ZoomSlider.Value = Math.Min(ZoomSlider.Maximum, ZoomSlider.Value + ZoomStep);
    }

    void Further_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, ZoomSlider.Value - ZoomStep);
    }

    void Zoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _zoom = e.NewValue;
        // The zoom is kept while the page is hidden, and Standing(true) draws with it when the
        // page opens.
        if (PlacePanel.Visibility == Visibility.Visible) DrawPlaces();
    }

    /// <summary>
    /// Sizes the map square, its frame and the zoom slider from the map's side, and the
    /// window's width from which page is open.
    /// </summary>
    void Measure()
    {
        MapCanvas.Width = MapCanvas.Height = _mapSide;
        // The frame's 1-pixel border on each side adds 2, so 226 sits in 228.
        MapFrame.Width = MapFrame.Height = _mapSide + MapBorderPx;
        // 226 - 30 gives the XAML's 196; at 600 it gives 570, and never less than 120.
        ZoomSlider.Height = Math.Max(MinZoomSliderPx, _mapSide - ZoomSliderInsetPx);
        // The card is a 250-wide column, and widens to the map only while the places page is
        // open at the large size.
        bool wide = PlacePanel.Visibility == Visibility.Visible && _mapSide > SmallMapSide;
        // The large map gives 600 + 48 = 648, room for the slider beside it.
        Width = wide ? _mapSide + BesideMrk : CardWidthDip;
    }

    // Stats is the card's lines; Place is where to go, on its own page rather than a section
    // below the stats. The card's size belongs to which one is open.
    void Stats_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Standing(false); }
    void Place_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Standing(true); }

    void Standing(bool where)
    {
        PlacePanel.Visibility = where ? Visibility.Visible : Visibility.Collapsed;
        Lines.Visibility = where ? Visibility.Collapsed : Visibility.Visible;
        // Mark the tab you're on.
        StatsTab.Background = TabColour(!where);
        PlaceTab.Background = TabColour(where);
        StatsText.Opacity = where ? 0.6 : 1;
        PlaceText.Opacity = where ? 1 : 0.6;
        // This runs after the visibility change, because the width depends on whether the places
        // page is open.
        Measure();
        if (where) DrawPlaces();
    }

    static Brush TabColour(bool chosen) => Themes.Brush(chosen ? "ActiveBrush" : "ActionBrush");

    // ---------------------------------------------------------------- PLACEMENT ---->

    /// <summary>
    /// What the card last put up: a monster, whose places the map shows, or an item, whose
    /// page the site link opens; and which of the monster's places is chosen.
    /// </summary>
    private int _npc, _siteItem, _chosen;

    void DrawPlaces()
    {
        var known = _spawns.Places(_npc);
        int wait = _spawns.Respawn(_npc);
        RespawnText.Text = wait > 0 ? Lang.L("cs113", Wait(wait)) : Lang.L("cs114");
        if (known.Count == 0)
        {
            PlaceHint.Text = Lang.L("cs115");
            PlaceList.ItemsSource = null;
            MapCanvas.Children.Clear();
            return;
        }
        // The list names every place; the map is the world of the chosen one.
        var worlds = known.Select(p => p.World).Distinct().ToList();
        PlaceHint.Text = worlds.Count == 1
            ? Lang.L("cs116", known.Count, Spawns.ZoneName(worlds[0]))
            : Lang.L("cs117", known.Count, worlds.Count);
        // The list index is the index into known, and Point_Click reads it back to pick the map's
        // place.
        PlaceList.ItemsSource = known.Select((p, i) => new Place(
            $"{i + 1}. {Spawns.ZoneName(p.World)} · {p.X:0}, {p.Y:0}",
            i == _chosen ? Chosen : Plain, i)).ToList();
        // The index is clamped in case _chosen belongs to a longer list; ShowNpc resets it to 0.
        var spawn = known[Math.Clamp(_chosen, 0, known.Count - 1)];
        string? world = _spawns.MapPath(spawn.World);
        MapCanvas.Background = world != null
            ? new ImageBrush(Picture(world)!) { Stretch = Stretch.Fill } : null;
        // Zoomed, the chosen place is brought to the middle, but the map is never scrolled
        // past its own edge.
        double zoom = _zoom;
        // Places and labels are fractions of the side scaled to pixels, so the same spot stays put
        // when the map changes between 226 and 600.
        double x = spawn.Across * _mapSide, y = spawn.Along * _mapSide;
        // The offset is kept between side - side*zoom and 0, so the scaled map always covers the
        // frame. With side 226 and zoom 2 the range is -226 to 0, and a place at x 20 would give
        // 113 - 40 = 73, so it is held at 0. At zoom 1 the range is 0 to 0 and the map never
        // moves.
        double shift = Math.Clamp(_mapSide / 2 - x * zoom, _mapSide - _mapSide * zoom, 0);
        double tilt  = Math.Clamp(_mapSide / 2 - y * zoom, _mapSide - _mapSide * zoom, 0);
        // Scale comes before translate, so the shift is in screen pixels; in the other order the
        // shift would be scaled by the zoom as well.
        MapCanvas.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(zoom, zoom), new TranslateTransform(shift, tilt) },
        };
        MapCanvas.Children.Clear();
        // Labels go in first and marks after, so the dots and cross are drawn over the names; the
        // chosen place also gets a dot under its cross.
        DrawLabels(spawn.World);
        // The world's other places as faint dots, the chosen one as a cross.
        foreach (var p in known.Where(p => p.World == spawn.World))
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = OtherMarkPx / zoom, Height = OtherMarkPx / zoom,
                Fill = new SolidColorBrush(Color.FromArgb(102, 159, 180, 210)),   // an unchosen standing
            };
            Canvas.SetLeft(dot, p.Across * _mapSide - OtherMarkPx / zoom / 2);
            Canvas.SetTop (dot, p.Along  * _mapSide - OtherMarkPx / zoom / 2);
            MapCanvas.Children.Add(dot);
        }
        // Dividing by the zoom undoes the canvas scale.
        double Arm = ChosenCrossHalfPx / zoom;   // the same size on screen at any zoom
        foreach (var (x0, y0, x1, y1) in new[] { (x - Arm, y - Arm, x + Arm, y + Arm),
                                                 (x - Arm, y + Arm, x + Arm, y - Arm) })
        {
            MapCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x0, Y1 = y0, X2 = x1, Y2 = y1,
                Stroke = Chosen, StrokeThickness = ChosenCrossWidthPx / zoom,
            });
        }
    }

    /// <summary>
    /// Names pinned to where the client pins them (<see cref="Services.Spawns.Labels"/>). Words
    /// crowd an overview, so at the small size only the main names are drawn until zoomed to
    /// 1.75x or the map is made large.
    /// </summary>
    void DrawLabels(string world)
    {
        bool detail = _mapSide > SmallMapSide || _zoom >= ZoomDetailThreshold;
        // Larger on the large map, and shrunk against the zoom so a name keeps its size on screen.
        double size = (_mapSide > SmallMapSide ? RegionLabelPx : TownLabelPx) / _zoom;
        foreach (var m in _spawns.Labels(world))
        {
            if (!(m.Main || detail)) continue;
            var label = new System.Windows.Controls.TextBlock
            {
                Text = m.Name, FontSize = size, Foreground = Themes.Brush("Ink"),
                IsHitTestVisible = false,
                // A shadow is what keeps a name legible over pale water and dark cliff both.
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = LabelShadowBlurPx / _zoom, ShadowDepth = 0, Opacity = 0.95 },
            };
            // The label is measured before it is placed, because DesiredSize is 0 until measured
            // and the name could not be centred on its pin.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, m.Across * _mapSide - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, m.Along * _mapSide - label.DesiredSize.Height / 2);
            MapCanvas.Children.Add(label);
        }
    }

    static string Wait(int seconds)
    {
        var bits = new List<string>();
        // 86400 is a day and 3600 an hour; each unit takes the remainder of the larger one.
        int days = seconds / 86400, hours = seconds % 86400 / 3600;
        int mins = seconds % 3600 / 60, secs = seconds % 60;
        if (days > 0) bits.Add(Lang.L("cs118", days));
        if (hours > 0) bits.Add(Lang.L("cs119", hours));
        if (mins > 0) bits.Add(Lang.L("cs120", mins));
        // Seconds are shown only under an hour. 3725 gives 1 h 2 min and drops the 5 s, and 45
        // gives only seconds; 0 falls through to cs122.
        if (secs > 0 && days == 0 && hours == 0) bits.Add(Lang.L("cs121", secs));
        return bits.Count > 0 ? string.Join(" ", bits) : Lang.L("cs122");
    }

    void Point_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: Place place }) _chosen = place.Index;
        DrawPlaces();
    }
    // <---------------------------------------------------------------- PLACEMENT

    /// <summary>
    /// Set while the main window is up: the tracker's own recipe book, and the action that
    /// puts one on screen. The card only reaches the book when something has invited it to,
    /// so it keeps working standing alone.
    /// </summary>
    public Recipes? Book { get; set; }
    public Action<int, string>? OpenCraft { get; set; }

    /// <summary>The item the recipe on the card makes; the craft button opens it.</summary>
    int _teaches;

    /// <summary>
    /// Puts up an item: its name in its quality colour, its card, and the recipe it goes into
    /// when one is known.
    /// </summary>
    public void Show(int itemId, string? name, Brush colour, Func<int, ImageSource?> icon)
    {
        _siteItem = itemId;
        _npc = 0;
        // An item has no places page, so the tabs go and the card opens on its lines.
        Tabs.Visibility = Visibility.Collapsed;
        Standing(false);
        Show(name, colour, null, _names.Card(itemId), Lang.L("cs123"));

        Recipe? recipe = null;
        _teaches = recipe?.Product ?? 0;
        RecipePanel.Visibility = recipe == null ? Visibility.Collapsed : Visibility.Visible;
        if (recipe == null) return;
        string made = _names.ItemName(recipe.Product) ?? Lang.L("cs016", recipe.Product);
        RecipeMakes.Text = Lang.L("cs124", made)
            + (recipe.Made > 1 ? Lang.L("cs125", recipe.Made) : "")
            + Lang.L("cs126", Recipes.Trade(recipe.Skill), recipe.Point)
            + Lang.L("cs127", recipe.Needs.Count);
    }

    void Craft_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // 0 means the card shows no recipe, so there is nothing to open.
        if (_teaches == 0) return;
        OpenCraft?.Invoke(_teaches, _names.ItemName(_teaches) ?? Lang.L("cs016", _teaches));
    }

    /// <summary>Puts up a monster: its name, its body, and its rank, level and class.</summary>
    public void ShowNpc(int npcId, string? name)
    {
        _siteItem = 0;
        _npc = npcId;
        _chosen = 0;
        Tabs.Visibility = Visibility.Visible;
        Standing(false);
        Show(name, Themes.Brush("Ink"), null, _names.NpcCard(npcId), Lang.L("cs128"));
    }

    void OpenSite_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // At most one of _siteItem and _npc is set at a time, because Show and ShowNpc each clear
        // the other; 0 means none.
        string? url = _siteItem != 0 ? $"{MainWindow.SiteBase}/items/{_siteItem}/"
                    : _npc != 0      ? $"{MainWindow.SiteBase}/npcs/{_npc}/"
                    : null;
        // UseShellExecute is needed on .NET for a URL to open in the default browser.
        if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    static ImageSource? Picture(string? path)
    {
        if (path == null) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file at EndInit; Freeze makes the image read-only and
            // shareable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;  // the file isn't held open
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    // The card is one box under a title, and what differs between an item and a monster is
    // which lines fill it — so both go through here.
    void Show(string? name, Brush colour, ImageSource? icon,
              IReadOnlyList<ClientNames.CardLine> card, string whenEmpty)
    {
        NameText.Text = name;
        NameText.Foreground = colour;
        IconImage.Source = icon;
        Lines.ItemsSource = card.Select(l => new Line(l.Heading, l.Value,
            l.IsWarning ? Warning : l.IsNote ? Words : Plain, l.LabelWidth)).ToList();
        EmptyText.Text = whenEmpty;
        EmptyText.Visibility = card.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A call while the card is up refills it in place.
        if (!IsVisible) base.Show();
    }

    /// <summary>
    /// These are the Win32 GWL_EXSTYLE index and the WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW flags.
    /// </summary>
    const int GwlExStyle = -20, WsExNoActivate = 0x08000000, WsExToolWindow = 0x80;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Never takes focus from the game, and stays off the taskbar and Alt+Tab.
        var handle = new WindowInteropHelper(this).Handle;
        // The current extended style is read and ORed, so the bits WPF set stay. The handle exists
        // only from OnSourceInitialized on, before the window is first shown.
        int style = NativeApi.GetWindowLong(handle, GwlExStyle);
        NativeApi.SetWindowLong(handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
    }

    /// <summary>The card's text colours. Reused rather than allocated per line, so
    /// re-rendering doesn't churn brushes.</summary>
    static readonly Brush Plain = Freeze(0xD6, 0xDC, 0xEA), Warning = Freeze(0xD8, 0x7A, 0x7A);

    /// <summary>A line of the card: its label, its value, its colour and the label's width.</summary>
    private record Line(string Label, string? Value, Brush Colour, double LabelWidth);

    /// <summary>The colour of the card's note lines.</summary>
    static readonly Brush Words = Freeze(0x9F, 0xB4, 0xD2);

    /// <summary>One place the card could stand you at, its colour, and which one it is — the
    /// place list above the map is how you move between a monster's places.</summary>
    record Place(string Text, Brush Colour, int Index);

    static readonly Brush Chosen = Freeze(0xFF, 0xC0, 0x50);   // the chosen place, in the list and on the map

    void Window_Drag(object sender, MouseButtonEventArgs e)
    { e.Handled = true; if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Close_Click(object sender, MouseButtonEventArgs e)      { e.Handled = true; Hide(); }

    /// <summary>
    /// Frozen brushes are read-only, so one static instance can be shared by every card and line.
    /// </summary>
    static Brush Freeze(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
}
