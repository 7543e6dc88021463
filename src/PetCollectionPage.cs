using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The pets page MainWindow hosts: every pet of the catalog with its souls, level and progress, a
/// search, hide-maxed switch, pin (the overlay and map track pinned pets) and favourite. The free
/// mode shows the collection count and the way to Pro instead of the list.
/// </summary>
internal sealed class PetCollectionPage : UserControl
{
    /// <summary>Pets sold only by the Black Cloud merchant: the map and the needed-pets lists leave
    /// them out. No such ids are known, so the set is empty.</summary>
    internal static readonly HashSet<int> BlackCloudOnly = [];

    readonly PetKnowledge _pets;
    readonly AppearanceConfig _config;
    readonly Action _openPro;
    readonly Action? _onChanged;
    readonly Action? _onProgress;
    readonly int? _focus;
    FrameworkElement? _focusRow;
    readonly Grid _page = new() { Margin = new Thickness(0) };
    readonly StackPanel _list = new();
    readonly TextBlock _summary = new() { FontSize = 12, Margin = new Thickness(0, 4, 0, 10) };
    readonly TextBox _search = new() { Width = 240, Margin = new Thickness(0, 0, 12, 0) };

    internal bool IsFree { get; }

    internal PetCollectionPage(PetKnowledge pets, AppearanceConfig config, bool free, Action openPro,
        int? current = null, string? preview = null, Action? onChanged = null, Action? onProgress = null)
    {
        _pets = pets;
        _config = config;
        IsFree = free;
        _openPro = openPro;
        _onChanged = onChanged;
        _onProgress = onProgress;
        // A screenshot preview (preview = its page name) draws like the real page.
        _focus = current;
        _page.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/PageKit.xaml", UriKind.Relative) });
        PagePalette.Apply(_page);
        ApplyTokens(_page);
        _page.SetResourceReference(Panel.BackgroundProperty, "PageBg");
        _page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Content = _page;

        var head = new StackPanel();
        string title = Lang.Language == "en" ? "Pets" : "Питомцы";
        head.Children.Add(PageTitleSwitch.Build(title, config.Overlay.ShowPetsInOverlay, on =>
        {
            config.Overlay.ShowPetsInOverlay = on;
            config.Save();
            _onChanged?.Invoke();
        }, Brush, !free));
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "PcMuted");
        head.Children.Add(_summary);
        _page.Children.Add(head);

        var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = false };
        _search.SetResourceReference(StyleProperty, "SearchTextBox");
        _search.TextChanged += (_, _) => Draw();
        controls.Children.Add(PetsIcons.Make("search", 14, Brush("PcMuted")));
        controls.Children.Add(_search);
        var hide = new MiniSwitch(config.PetsHideMax, on => { config.PetsHideMax = on; config.Save(); Draw(); });
        controls.Children.Add(hide);
        controls.Children.Add(Text(Lang.Language == "en" ? "Hide maxed" : "Скрыть максимальных", 12, "PcText", new Thickness(8, 0, 0, 0)));
        Grid.SetRow(controls, 1);
        if (!free) _page.Children.Add(controls);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
        Grid.SetRow(scroll, 2);
        _page.Children.Add(scroll);

        // The page follows soul changes while it is shown.
        Action changed = () => Dispatcher.BeginInvoke(() => { Draw(); _onProgress?.Invoke(); });
        // The pet the page was opened on scrolls into view.
        Loaded += (_, _) => { _pets.Changed += changed; Draw(); _focusRow?.BringIntoView(); };
        Unloaded += (_, _) => _pets.Changed -= changed;
        Draw();
    }

    /// <summary>Writes the page's hierarchy and accent brushes (Pc*) for the active theme, so the
    /// pages that share them (pets, gathering) look alike.</summary>
    internal static void ApplyTokens(FrameworkElement page)
    {
        bool light = Themes.IsLight;
        page.Resources["PcPanel"] = PagePalette.Brush(light ? "#FFFFFF" : "#07152E");
        page.Resources["PcBorder"] = PagePalette.Brush(light ? "#C7D3EA" : "#26375A");
        page.Resources["PcText"] = PagePalette.Brush(light ? "#243967" : "#E0E7F3");
        page.Resources["PcSoft"] = PagePalette.Brush(light ? "#526994" : "#B6C3DA");
        page.Resources["PcMuted"] = PagePalette.Brush(light ? "#6074A1" : "#77809A");
        page.Resources["PcAccent"] = PagePalette.Brush(light ? "#3F63BB" : "#66B2F4");
        page.Resources["PcSelected"] = PagePalette.Brush(light ? "#E8EEFC" : "#0D1F3D");
        page.Resources["PcQuiet"] = PagePalette.Brush(light ? "#EEF2FA" : "#05132A");
    }

    void Draw()
    {
        _list.Children.Clear();
        var all = _pets.Catalog.Pets;
        int owned = all.Count(p => _pets.Get(p.Id).Souls >= _pets.Catalog.Obtain);
        _summary.Text = (Lang.Language == "en" ? $"Collected {owned} of {all.Length}" : $"Собрано {owned} из {all.Length}")
                        + " · " + _pets.SyncStatus;
        if (IsFree)
        {
            var openPro = new Button { Content = Lang.L("achOpenPro"), Padding = new Thickness(18, 9, 18, 9), HorizontalAlignment = HorizontalAlignment.Left };
            openPro.Click += (_, _) => _openPro();
            _list.Children.Add(openPro);
            return;
        }
        var query = _search.Text.Trim();
        // Pinned first, then favourites, then the nearest to the next level.
        var shown = all
            .Where(p => query.Length == 0 || MapScene.PetName(p).Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                          || MapScene.PetType(p).Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Where(p => !_config.PetsHideMax || PetKnowledge.Progress(_pets.Get(p.Id).Souls).Item1 < 3)
            .OrderByDescending(p => _pets.Get(p.Id).Pinned)
            .ThenByDescending(p => _pets.Get(p.Id).Favorite)
            .ThenBy(p => PetKnowledge.Progress(_pets.Get(p.Id).Souls).Item4 == 0 ? int.MaxValue : PetKnowledge.Progress(_pets.Get(p.Id).Souls).Item4)
            .ThenBy(p => MapScene.PetName(p), StringComparer.CurrentCulture);
        foreach (var pet in shown)
        {
            var row = Row(pet);
            _list.Children.Add(row);
            if (pet.Id == _focus) _focusRow = row;
        }
    }

    FrameworkElement Row(PetDefinition pet)
    {
        var state = _pets.Get(pet.Id);
        var (level, inside, size, _) = PetKnowledge.Progress(state.Souls);
        var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6) };
        card.SetResourceReference(Border.BackgroundProperty, pet.Id == _focus ? "PcSelected" : "PcPanel");
        card.SetResourceReference(Border.BorderBrushProperty, "PcBorder");
        var row = new DockPanel();
        card.Child = row;

        var pin = Toggle("pin", state.Pinned, on => _pets.Pin(pet.Id, on));
        var star = Toggle("star", state.Favorite, on => _pets.Favorite(pet.Id, on));
        DockPanel.SetDock(pin, Dock.Right);
        DockPanel.SetDock(star, Dock.Right);
        row.Children.Add(pin);
        row.Children.Add(star);

        var body = new StackPanel();
        var name = Text(MapScene.PetName(pet), 13, "PcText");
        name.FontWeight = FontWeights.SemiBold;
        body.Children.Add(name);
        body.Children.Add(Text(MapScene.PetType(pet) + " · " + PetKnowledge.StateText(state.Souls), 11, "PcSoft"));
        // The bar fills with the souls inside the current step; a maxed pet shows a full bar.
        var bar = new Grid { Height = 4, Margin = new Thickness(0, 5, 0, 0) };
        bar.SetResourceReference(Panel.BackgroundProperty, "PcQuiet");
        var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
        fill.SetResourceReference(Border.BackgroundProperty, "PcAccent");
        double share = level == 3 ? 1 : size == 0 ? 0 : Math.Clamp((double)inside / size, 0, 1);
        bar.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * share;
        bar.Children.Add(fill);
        body.Children.Add(bar);
        row.Children.Add(body);
        return card;
    }

    Button Toggle(string icon, bool on, Action<bool> set)
    {
        var button = new Button
        {
            Content = PetsIcons.Make(icon, 15, Brush(on ? "PcAccent" : "PcMuted")),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
        };
        button.Click += (_, _) =>
        {
            set(!on);
            _onChanged?.Invoke();
            Draw();
        };
        return button;
    }

    Brush Brush(string key) => _page.TryFindResource(key) as Brush ?? Brushes.Gray;

    static TextBlock Text(string text, double size, string brush, Thickness? margin = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, Margin = margin ?? new Thickness(0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>A small on/off switch in the page tokens: a track in the accent when on, the knob
    /// on the right. A click, or Toggle from a row around it, flips it and reports the new state.</summary>
    internal sealed class MiniSwitch : Border
    {
        readonly Action<bool> _changed;
        readonly Border _knob = new() { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Margin = new Thickness(3, 0, 3, 0) };
        bool _on;

        internal MiniSwitch(bool on, Action<bool> changed)
        {
            _on = on;
            _changed = changed;
            Width = 38;
            Height = 20;
            CornerRadius = new CornerRadius(10);
            BorderThickness = new Thickness(1);
            Cursor = Cursors.Hand;
            VerticalAlignment = VerticalAlignment.Center;
            _knob.VerticalAlignment = VerticalAlignment.Center;
            Child = _knob;
            Show();
            // Handled, so a row that also toggles on click does not flip it back.
            MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(); };
        }

        internal void Toggle()
        {
            _on = !_on;
            Show();
            _changed(_on);
        }

        void Show()
        {
            SetResourceReference(BackgroundProperty, _on ? "PcAccent" : "PcQuiet");
            SetResourceReference(BorderBrushProperty, _on ? "PcAccent" : "PcBorder");
            _knob.SetResourceReference(BackgroundProperty, _on ? "PcPanel" : "PcMuted");
            _knob.HorizontalAlignment = _on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
    }
}
