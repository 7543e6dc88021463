/*
 * Builds the gathering settings page as a borderless window, or as content for a surrounding page
 * when embedded: a header, a risk note with an accept switch, sound controls, a search box and a
 * scrollable list of catalog resources. Every control handler writes straight into the shared
 * GatheringSettings and then calls Save, which persists the settings and fires the caller's change
 * callback. Draw rebuilds the resource list from scratch each time it runs. It also enables or
 * dims the gated panels according to the Accepted flag, so it must run only after the constructor
 * has filled _page and _gated. RowsFor drives the same search path and reports how many rows
 * remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;
namespace AionDropTracker;
/// <summary>The gathering settings page: a header, the risk note with its accept switch,
/// the sound settings, a search field and the list of selectable resources. Each panel
/// sits on its own raised card with a quiet border.</summary>
internal sealed class ResourceSelectionWindow : Window
{
    private readonly GatheringCatalog _catalog;
    private readonly GatheringSettings _settings;
    private readonly Action _changed;
    /// <summary>
    /// The 31-pixel left padding leaves room for the search glyph, which is laid over the box at a
    /// 10-pixel margin rather than placed beside it.
    /// </summary>
    private readonly TextBox _search = new()
    {
        Height = 36, Padding = new Thickness(31, 0, 9, 0), BorderThickness = new Thickness(0),
        VerticalContentAlignment = VerticalAlignment.Center, FontSize = 12, Background = Brushes.Transparent,
    };
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Panels that stay disabled and dimmed while the risk note is not accepted. The risk card
    /// itself is never added, so its switch always stays usable.
    /// </summary>
    private readonly List<FrameworkElement> _gated = [];
    /// <summary>
    /// Kept so Draw can resolve row button brushes from the page's resources.
    /// </summary>
    private readonly Grid _page;

    /// <summary>A single-line caption whose colour is resolved live from the given brush
    /// resource.</summary>
    private static TextBlock Text(string text, double size, string brush,
        Thickness? margin = null, FontWeight? weight = null)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, Margin = margin ?? new Thickness(0),
            FontWeight = weight ?? FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A resource reference rather than a fixed brush: the colour is looked up through the
        // element's ancestors and follows later changes to that resource.
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>A raised card with rounded corners and a quiet border.</summary>
    private static Border Box(UIElement child, Thickness padding, Thickness margin)
    {
        var border = new Border
        {
            Child = child, Padding = padding, Margin = margin,
            CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
        };
        // Draw later replaces these two references on row cards so their colours show the
        // selection state.
        border.SetResourceReference(Border.BackgroundProperty, "PcPanel");
        border.SetResourceReference(Border.BorderBrushProperty, "PcBorder");
        return border;
    }

    /// <summary>A stroke glyph from the pet icon pack in the given brush.</summary>
    private FrameworkElement Icon(FrameworkElement scope, string name, double size, string brush) =>
        PetsIcons.Make(name, size, (Brush)scope.FindResource(brush));

    /// <summary>
    /// With embedded set to true, the page has no outer margin and no own background, so it blends
    /// into whatever hosts it.
    /// </summary>
    internal ResourceSelectionWindow(GatheringCatalog catalog, GatheringSettings settings, Action changed,
        bool embedded = false)
    {
        _catalog = catalog;
        _settings = settings;
        _changed = changed;
        Title = Lang.L("gatheringTitle");
        Width = 900;
        Height = 740;
        MinWidth = 420;
        MinHeight = 360;
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Embedded: the surrounding page provides the outer margin.
        var page = _page = new Grid { Margin = embedded ? new Thickness(0) : new Thickness(16, 16, 10, 10) };
        // The page's dictionaries must hold every brush key before the Icon and PageButton calls
        // below, because FindResource throws when a key is missing.
        page.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/PageKit.xaml", UriKind.Relative) });
        PagePalette.Apply(page);
        PetCollectionPage.ApplyTokens(page); // the shared hierarchy/accent tokens
        if (!embedded)
            page.SetResourceReference(Control.BackgroundProperty, "PageBg");
        // Read once from the page dictionary, so the window background does not follow later
        // resource changes. It is null if the entry is missing or is not a Brush.
        Background = page.Resources["PageBg"] as Brush;
        // Five rows: header, risk note, sound, search and list. Only the last one is star-sized,
        // so the ScrollViewer gets a bounded height and can scroll.
        for (var row = 0; row < 5; row++)
            page.RowDefinitions.Add(new RowDefinition { Height = row == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        Content = page;

        // Header and subtitle
        var title = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        // Reuses the window Title so header and title bar show the same localised text.
        var titleText = new TextBlock { Text = Title };
        titleText.SetResourceReference(StyleProperty, "PageTitle");
        title.Children.Add(titleText);
        title.Children.Add(Text(Lang.L("gatheringSubtitle"), 12, "PcMuted", new Thickness(0, 4, 0, 0)));
        page.Children.Add(title);

        // The risk note gets a raised card like each setting row.
        var riskNote = new StackPanel();
        var riskHeader = new StackPanel { Orientation = Orientation.Horizontal };
        riskHeader.Children.Add(Icon(page, "flask-conical", 15, "PcAccent"));
        riskHeader.Children.Add(Text(Lang.L("ui178"), 13, "PcText", new Thickness(8, 0, 0, 0), FontWeights.Medium));
        riskNote.Children.Add(riskHeader);
        var riskText = Text(Lang.L("gatheringRisk"), 12, "PcSoft", new Thickness(0, 7, 0, 0));
        riskText.TextWrapping = TextWrapping.Wrap;
        riskText.LineHeight = 18;
        riskNote.Children.Add(riskText);
        // The transparent background makes the empty parts of the row hit-testable, so a click
        // anywhere on it reaches the MouseLeftButtonUp handler below.
        var acceptRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0), Background = Brushes.Transparent,
            Cursor = Cursors.Hand };
        var accept = new PetCollectionPage.MiniSwitch(settings.Accepted, on =>
        {
            settings.Accepted = on;
            // Turning acceptance off empties the selection, so accepting again starts with nothing
            // selected. Save runs before Draw, so the cleared state is persisted and reported
            // before the panels are dimmed and the list emptied.
            if (!on) settings.SelectedKeys.Clear();
            Save();
            Draw();
        });
        DockPanel.SetDock(accept, Dock.Right);
        acceptRow.Children.Add(accept);
        acceptRow.Children.Add(Text(Lang.L("ui180"), 12, "PcText"));
        // Lets the label area toggle the switch too. The switch then reports the new state through
        // the callback above.
        acceptRow.MouseLeftButtonUp += delegate { accept.Toggle(); };
        riskNote.Children.Add(acceptRow);
        var riskBox = Box(riskNote, new Thickness(14, 12, 14, 12), new Thickness(0, 0, 0, 10));
        Grid.SetRow(riskBox, 1);
        page.Children.Add(riskBox);

        // Sound
        var sound = new StackPanel();
        var soundRow = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.Hand };
        var soundSwitch = new PetCollectionPage.MiniSwitch(settings.Sound, on =>
        {
            settings.Sound = on;
            Save();
        });
        DockPanel.SetDock(soundSwitch, Dock.Right);
        soundRow.Children.Add(soundSwitch);
        var soundLabel = new StackPanel { Orientation = Orientation.Horizontal };
        soundLabel.Children.Add(Icon(page, "volume-2", 15, "PcSoft"));
        soundLabel.Children.Add(Text(Lang.L("gatheringSound"), 12, "PcText", new Thickness(8, 0, 0, 0), null));
        soundRow.Children.Add(soundLabel);
        soundRow.MouseLeftButtonUp += delegate { soundSwitch.Toggle(); };
        sound.Children.Add(soundRow);
        var levelRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        levelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        levelRow.ColumnDefinitions.Add(new ColumnDefinition());
        levelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        levelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        levelRow.Children.Add(Text(Lang.L("gatheringVolume"), 12, "PcSoft", new Thickness(0, 0, 12, 0)));
        // Snapping to 5-step ticks keeps the value on 0, 5, …, 100. A drag that lands near 47
        // becomes 45, so the int cast at the ValueChanged handler loses nothing.
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = settings.Volume, IsSnapToTickEnabled = true,
            TickFrequency = 5, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(slider, 1);
        levelRow.Children.Add(slider);
        var percent = Text($"{settings.Volume}%", 12, "PcSoft");
        percent.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(percent, 2);
        levelRow.Children.Add(percent);
        // This handler runs on every snapped step while dragging, so Save, and with it the change
        // callback, can fire many times during one drag.
        slider.ValueChanged += delegate
        {
            settings.Volume = (int)slider.Value;
            percent.Text = $"{settings.Volume}%";
            Save();
        };
        var play = PageButton(Lang.L("gatheringSoundTest"), "play", page, false);
        // Reads the volume at click time, so the test tone uses the current slider position.
        play.Click += delegate { GatheringSound.Play(settings.Volume); };
        Grid.SetColumn(play, 3);
        levelRow.Children.Add(play);
        sound.Children.Add(levelRow);
        var soundBox = Box(sound, new Thickness(14, 10, 14, 10), new Thickness(0, 0, 0, 10));
        Grid.SetRow(soundBox, 2);
        page.Children.Add(soundBox);
        // The sound card is gated: while acceptance is off it cannot be changed, but its stored
        // values are kept.
        _gated.Add(soundBox);

        // Search
        _search.SetResourceReference(Control.ForegroundProperty, "PcText");
        _search.SetResourceReference(TextBoxBase.CaretBrushProperty, "PcText");
        _search.ToolTip = Lang.L("gatheringSearch");
        // Any edit to the query rebuilds the list.
        _search.TextChanged += delegate { Draw(); };
        var searchWrap = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        var dim = new Border
        {
            Child = _search, CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
        };
        dim.SetResourceReference(Border.BorderBrushProperty, "PcBorder");
        searchWrap.Children.Add(dim);
        var searchIcon = Icon(page, "search", 14, "PcMuted");
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.Margin = new Thickness(10, 0, 0, 0);
        // The glyph and the hint sit on top of the text box, so they must let clicks through to
        // it.
        searchIcon.IsHitTestVisible = false;
        searchWrap.Children.Add(searchIcon);
        var hint = Text(Lang.L("gatheringSearch"), 12, "PcMuted",
            new Thickness(32, 0, 0, 0));
        hint.IsHitTestVisible = false;
        // A second TextChanged handler shows the placeholder only while the box is empty. It
        // starts visible because the box starts empty.
        _search.TextChanged += delegate { hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
        searchWrap.Children.Add(hint);
        Grid.SetRow(searchWrap, 3);
        page.Children.Add(searchWrap);
        _gated.Add(searchWrap);

        // The rows
        var scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 4);
        page.Children.Add(scroll);
        // The first build runs last, once _page, _gated and the scroll host all exist.
        Draw();
    }

    /// <summary>A text button in the page's own style: the selected state in the accent,
    /// everything else the neutral panel chrome.</summary>
    private static Button PageButton(string text, string icon, FrameworkElement scope, bool on)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // An empty icon name means no glyph, and the caption then gets no left gap. Unselected row
        // buttons use this.
        if (icon.Length > 0)
            content.Children.Add(PetsIcons.Make(icon, 13, (Brush)scope.FindResource(on ? "PcAccent" : "PcSoft")));
        content.Children.Add(Text(text, 12, on ? "PcAccent" : "PcText",
            new Thickness(icon.Length > 0 ? 6 : 0, 0, 0, 0), FontWeights.Medium));
        var button = new Button
        {
            Content = content, MinWidth = 96, Height = 32, Padding = new Thickness(11, 0, 11, 0),
            Cursor = Cursors.Hand, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
        };
        button.SetResourceReference(Control.BackgroundProperty, on ? "PcSelected" : "PcPanel");
        button.SetResourceReference(Control.BorderBrushProperty, on ? "PcAccent" : "PcBorder");
        // A plain rounded template that takes its colours from the button itself.
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        chrome.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(presenter);
        button.Template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
        return button;
    }

    private void Save()
    {
        // The settings are written first, and only then does the caller's callback run.
        _settings.Save();
        _changed();
    }

    /// <summary>The number of rows the given search leaves.</summary>
    internal int RowsFor(string query)
    {
        // Setting Text normally raises TextChanged, which already redraws. The direct Draw still
        // makes sure the count comes from a fresh rebuild.
        _search.Text = query;
        Draw();
        return _rows.Children.Count;
    }

    private void Draw()
    {
        // Every call throws away all row cards and their click handlers and builds new ones from
        // current settings, so no row keeps stale state.
        _rows.Children.Clear();
        // Trimmed, so a query of "  ore " matches like "ore". An all-blank query counts as empty
        // and lists the whole catalog.
        var query = _search.Text.Trim();
        foreach (var element in _gated)
        {
            element.IsEnabled = _settings.Accepted;
            // Gated panels are dimmed to 45% opacity while acceptance is off.
            element.Opacity = _settings.Accepted ? 1 : 0.45;
        }

        // Without acceptance the list stays empty, so RowsFor then returns 0 for any query.
        if (!_settings.Accepted) return;
        // A resource matches when either its Ru or its En text contains the query, ignoring case
        // under the current culture. Rows are ordered and labelled by Name.
        foreach (var kind in _catalog.All.Where(kind => query.Length == 0
                     || kind.Ru.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                     || kind.En.Contains(query, StringComparison.CurrentCultureIgnoreCase)).OrderBy(kind => kind.Name))
        {
            var selected = _settings.SelectedKeys.Contains(kind.Key);
            var button = PageButton(Lang.L(selected ? "gatheringSelected" : "gatheringSelect"),
                selected ? "check" : "", _page, selected);
            button.Click += delegate
            {
                // Remove returns false when the key was absent, so one click toggles: a selected
                // key is removed, an unselected one is added. Draw then rebuilds the list so the
                // label and colours match.
                if (!_settings.SelectedKeys.Remove(kind.Key)) _settings.SelectedKeys.Add(kind.Key);
                Save();
                Draw();
            };
            var content = new DockPanel();
            DockPanel.SetDock(button, Dock.Right);
            content.Children.Add(button);
            content.Children.Add(new Image
            {
                Source = _catalog.Icon(kind.Key), Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(Text(kind.Name, 13, "PcText"));
            var row = Box(content, new Thickness(11, 0, 11, 0), new Thickness(0, 0, 8, 5));
            // A fixed height keeps every card the same size around the 34-pixel icon and the
            // 32-pixel button.
            row.Height = 56;
            // These references override the ones Box set. Unselected cards use the PcQuiet border
            // rather than PcBorder, and selected cards use the accent pair.
            row.SetResourceReference(Border.BackgroundProperty, selected ? "PcSelected" : "PcPanel");
            row.SetResourceReference(Border.BorderBrushProperty, selected ? "PcAccent" : "PcQuiet");
            _rows.Children.Add(row);
        }
    }
}
