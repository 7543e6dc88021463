/*
 * Builds a borderless, transparent, resizable settings window entirely in code. It has a title bar
 * with close, minimise and search; a left column of grouped section links; a middle area with a
 * heading and scrolling setting rows; a right-hand overlay preview with fight/idle, zoom and fade
 * controls; and a footer with reset, cancel and save. Before any edits, the overlay, alert,
 * run-counter, assist and cube settings are serialized to JSON strings. Cancel copies those values
 * back onto the live config, calls Changed and closes, while Save calls _config.Save and closes.
 * The constructor ends by calling Show("character"), and closing the window also closes
 * _actualPreview.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;
/// <summary>
/// Okno ustawień overlaya: nawigacja sekcji po lewej, panel ustawień wybranej sekcji w środku
/// i podgląd overlaya po prawej.
/// </summary>
sealed partial class OverlaySettingsWindow : Window
{
    /// <summary>
    /// Holds the setting rows of the current section and is placed inside the scrolling middle
    /// card.
    /// </summary>
    readonly StackPanel _rows = new();
    readonly StackPanel _preview = new();
    /// <summary>
    /// Wraps _preview and sits inside a Viewbox that can only shrink it, capped at 350 wide.
    /// </summary>
    readonly Border _previewCard = new();
    readonly TextBlock _title = new(), _subtitle = new();
    readonly StackPanel _nav = new();
    readonly AionDropTracker.Services.SettingsControlRegistry _bindings = new();
    /// <summary>
    /// Starts at "character", the same key the constructor passes to Show at the end.
    /// </summary>
    string _section = "character";
    /// <summary>
    /// Recomputed on every size change of the middle grid and then applied by UpdatePreviewBox.
    /// </summary>
    bool _previewWide = true;
    readonly TextBlock _footerNote = new();
    double _previewZoom = 1.0;
    /// <summary>
    /// Replaced in the constructor by the serialized cube settings, which the Cancel action reads
    /// back.
    /// </summary>
    string _cubeSnapshot = "{}";
    string _paletteTarget = "name";
    string _assistTab = "start";
    string _assistClass = "", _assistSearch = "";

    /// <summary>
    /// The constructor is not public, so instances can only be created from inside this class. The
    /// config is changed before anything is captured: Meter is created if missing and
    /// MigrateApprovedLayout runs first. The snapshots taken further down therefore hold the
    /// migrated layout, and Cancel restores that state rather than the pre-migration one.
    /// </summary>
    OverlaySettingsWindow(AionDropTracker.Services.AppearanceConfig config, AionDropTracker.Services.Icons icons)
    {
        _config = config;
        _icons = icons;
        // Meter must exist before migration and before the overlay snapshot is serialized.
        if (config.Overlay.Meter == null) config.Overlay.Meter = new();
        config.Overlay.MigrateApprovedLayout();
        Title = L("osTitle"); Opacity = 1.0; ToolTipService.SetInitialShowDelay(this, 0);
        FocusVisualStyle = null;
        var wa = SystemParameters.WorkArea;
        // Size is clamped to the work area minus 40 px. A 1366×728 work area gives 1240×688. A
        // 1024×600 work area gives 984×560, but MinHeight 600 overrides the height.
        Width = Math.Min(1240, wa.Width - 40); Height = Math.Min(940, wa.Height - 40);
        MinWidth = 860; MinHeight = 600;
        // WPF throws if AllowsTransparency is true while WindowStyle is anything but None, so both
        // are set together here.
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        // With no system border, the resize grip is the only built-in way to resize the window.
        ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Okno pokazuje się dopiero po wyrenderowaniu szablonu motywu.
        if (!App.Smoke) { Opacity = 0; ContentRendered += OnContentRendered; }

        // This rounded card is the visible frame on the transparent window. Resource references
        // keep its brushes following theme changes.
        var card = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        // Row 0 holds the title bar, row 1 the three columns, and row 3 the footer.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.Child = grid; Content = card;

        // pasek okna: zamknij · minimalizuj · szukajka ustawien · ✦ Ustawienia overlaya
        var top = new DockPanel { Margin = new Thickness(22, 16, 16, 10), Background = System.Windows.Media.Brushes.Transparent };
        // The transparent background makes the empty parts of the bar hit-testable, so they
        // receive mouse input for the handler attached through WindowDrag.
        AionDropTracker.Services.WindowDrag.Attach(this, top, null);
        var closeBtn = Label("✕", 16, "Faint"); closeBtn.Cursor = Cursors.Hand;
        // Marking the press handled stops it bubbling up to the title bar that was passed to
        // WindowDrag.Attach.
        closeBtn.MouseLeftButtonDown += new MouseButtonEventHandler(delegate(System.Object _T0, MouseButtonEventArgs e) {
               ((RoutedEventArgs)(e)).Handled = true;
               Close();
               return;
           });
        // Right-docked children stack from the right edge in the order they are added: close, then
        // minimise, then search. The undocked star and title fill the remaining space from the
        // left.
        DockPanel.SetDock(closeBtn, Dock.Right); top.Children.Add(closeBtn);
        var minBtn = Label("—", 16, "Faint"); minBtn.Cursor = Cursors.Hand;
        minBtn.Margin = new Thickness(0, 0, 12, 0);
        minBtn.MouseLeftButtonDown += new MouseButtonEventHandler(delegate(System.Object _T0, MouseButtonEventArgs e) {
               ((RoutedEventArgs)(e)).Handled = true;
               WindowState = WindowState.Minimized;
               return;
           });
        DockPanel.SetDock(minBtn, Dock.Right); top.Children.Add(minBtn);
        // The icon and hint are layered over the TextBox in one grid cell. Both ignore hit testing
        // so clicks reach the TextBox, and the 30 px left padding keeps typed text clear of the
        // icon at margin 11.
        var search_box = new Grid { Width = 280, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
        var search_text = new TextBox { Padding = new Thickness(30, 6, 10, 6), BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center };
        search_text.SetResourceReference(Control.BackgroundProperty, "Field"); search_text.SetResourceReference(Control.ForegroundProperty, "Ink");
        search_text.SetResourceReference(Control.BorderBrushProperty, "Line"); search_text.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
        var search_icon = Label("\uE721", 12, "Faint"); search_icon.FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"); search_icon.Margin = new Thickness(11, 0, 0, 0); search_icon.IsHitTestVisible = false;
        var search_hint = Label(L("osSearch"), 12.5, "Faint"); search_hint.Margin = new Thickness(31, 0, 0, 0); search_hint.IsHitTestVisible = false;
        search_text.TextChanged += new System.Windows.Controls.TextChangedEventHandler(delegate(System.Object _T0, System.Windows.Controls.TextChangedEventArgs _) {
               // _search is trimmed but the hint uses the raw length. Typing only spaces therefore
               // hides the hint while _search stays empty.
               _search = search_text.Text.Trim();
               search_hint.Visibility = search_text.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
               RefreshSearch();
               return;
           });
        search_box.Children.Add(search_text); search_box.Children.Add(search_icon); search_box.Children.Add(search_hint);
        DockPanel.SetDock(search_box, Dock.Right); top.Children.Add(search_box);
        var sg = Label("✦", 20, "Accent"); sg.Margin = new Thickness(0, 0, 10, 0);
        top.Children.Add(sg);
        var st = Label(L("osTitle"), 15, "Ink"); st.FontWeight = FontWeights.SemiBold; st.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(st);
        grid.Children.Add(top);

        // środek: skroty po lewej · ustawienia i podglad po prawej
        var cols = new Grid { Margin = new Thickness(16, 0, 16, 0) };
        // Columns are a fixed 220 for navigation, the remaining width for settings, and Auto for
        // the preview border.
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(cols, 1); grid.Children.Add(cols);
        // lewy: skroty
        var nav = Card(new Thickness(8, 6, 8, 8));
        nav.VerticalAlignment = VerticalAlignment.Top;
        // Only the link list scrolls. The nav card is top-aligned, so it grows only as tall as its
        // content.
        var navScroll = new ScrollViewer { Content = _nav };
        navScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        nav.Child = navScroll;
        cols.Children.Add(nav);
        // Group and Nav calls run in display order. The first argument of Nav is the section key,
        // the second an icon glyph and the third a text key.
        Group("settingsGeneralGroup");
        Nav("general", "\uE713", "osGeneral"); Nav("profiles", "\uE77B", "osProfiles"); Nav("backup", "\uE8C8", "osBackup"); Nav("optimize", "\uE9E9", "osOptimize");
        Group("settingsOverlayGroup");
        Nav("character", "\uE77B", "osCharacter"); Nav("panel", "\uE80F", "settingsOverlayBehavior"); Nav("size", "\uE740", "osSize"); Nav("colors", "\uE790", "osColors");
        Group("settingsDpsGroup");
        Nav("bossPanel", "\uE8D4", "osBossPanel");
        Nav("data", "\uE9D2", "osData");
        Nav("party", "\uE8A1", "osParty"); Nav("other", "\uE713", "osOther"); Nav("combat", "\uE945", "osCombat");
        Group("settingsFarmGroup");
        Nav("farm", "\uE9D9", "settingsFarmTitle"); Nav("runs", "\uE9D9", "osRuns"); Nav("assist", "\uE945", "caTitle"); Nav("pets", "\uE8D7", "osPets"); Nav("blackMarket", "\uE719", "osBlackMarket"); Nav("achievements", "\uE734", "achTitle"); Nav("cubes", "\uE8B7", "ui073"); Nav("map", "\uE707", "ui063");
        Group("settingsEventsGroup");
        Nav("alerts", "\uEA8F", "osAlerts"); Nav("bosses", "\uE7C1", "osBosses");
        // prawo: ustawienia wybranej grupy
        var right = new Grid { Margin = new Thickness(14, 0, 0, 0) };
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition());
        Grid.SetColumn(right, 1); cols.Children.Add(right);
        var head = new StackPanel { Margin = new Thickness(4, 0, 0, 12) };
        _title.FontFamily = new System.Windows.Media.FontFamily("Bahnschrift"); _title.FontSize = 26; _title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        _subtitle.FontSize = 12.5; _subtitle.TextWrapping = TextWrapping.Wrap; _subtitle.Margin = new Thickness(0, 4, 0, 0); _subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        head.Children.Add(_title); head.Children.Add(_subtitle);
        right.Children.Add(head);
        var sectionScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The whole settings card, including _rows, scrolls as one piece under the fixed heading.
        var sectionCard = Card(new Thickness(20, 6, 20, 10)); sectionCard.Child = _rows; sectionScroll.Content = sectionCard;
        Grid.SetRow(sectionScroll, 1); right.Children.Add(sectionScroll);

        // prawy: podgląd overlaya
        var preview = new Border { Margin = new Thickness(14, 0, 0, 0), CornerRadius = new CornerRadius(13), Padding = new Thickness(14, 12, 14, 14), Width = 380 };
        // Kept so UpdatePreviewBox can adjust this border when _previewWide changes.
        _previewBox = preview;
        preview.SetResourceReference(Border.BackgroundProperty, "PanelSoft"); preview.SetResourceReference(Border.BorderBrushProperty, "Line"); preview.BorderThickness = new Thickness(1);
        var prH = Label(L("osPreview"), 11.5, "Faint");
        var prSeg = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        (bool Idle, string Key)[] prSegs = { (false, "osPreviewFight"), (true, "osPreviewIdle") };
        // The flag is copied into the local idle so each handler captures its own value. A closure
        // over pi would read 2 after the loop and index past the array. The Checked handler is
        // attached after IsChecked is set in the initializer, so creating the "fight" button does
        // not call SetPreviewIdle.
        for (int pi = 0; pi < prSegs.Length; pi++) { bool idle = prSegs[pi].Idle; var b = new System.Windows.Controls.RadioButton { Content = L(prSegs[pi].Key), GroupName = "osPreviewMode", IsChecked = !idle }; b.SetResourceReference(FrameworkElement.StyleProperty, "Seg"); b.Checked += new RoutedEventHandler(delegate(System.Object _T0, RoutedEventArgs _) {
               SetPreviewIdle(idle);
               return;
           }); prSeg.Children.Add(b); }
        // powiększenie podglądu: − · procent · +
        var zoom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        // A fixed 44 px width keeps the − and + buttons from shifting when the percentage text
        // changes length.
        var zoomText = Label("100%", 12, "Ink"); zoomText.Width = 44; zoomText.TextAlignment = TextAlignment.Center;
        // Each button calls ScaleZoomPx with a step of −20 or +20 and the label to show the
        // result.
        zoom.Children.Add(Small("−", () => ScaleZoomPx(-20, zoomText))); zoom.Children.Add(zoomText); zoom.Children.Add(Small("+", () => ScaleZoomPx(+20, zoomText)));
        var previewBody = new StackPanel();
        prH.TextWrapping = TextWrapping.Wrap; previewBody.Children.Add(prH);
        var seg = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        prSeg.Margin = new Thickness(0, 0, 10, 6); seg.Children.Add(prSeg);
        zoom.Margin = new Thickness(0, 0, 0, 6); seg.Children.Add(zoom);
        var peek = new CheckBox { Content = L("osPreviewFade"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 6) };
        peek.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
        // Checked and Unchecked both update _previewAway and reapply the preview opacity, so the
        // flag always matches the switch.
        peek.Checked += new RoutedEventHandler(delegate(System.Object _T0, RoutedEventArgs _) {
               _previewAway = true;
               ApplyPreviewOpacity();
               return;
           }); peek.Unchecked += new RoutedEventHandler(delegate(System.Object _T0, RoutedEventArgs _) {
               _previewAway = false;
               ApplyPreviewOpacity();
               return;
           }); seg.Children.Add(peek);
        previewBody.Children.Add(seg);
        _previewCard.CornerRadius = new CornerRadius(12);
        _previewCard.Padding = new Thickness(8, 8, 8, 5); _previewCard.Margin = new Thickness(0, 8, 0, 0); _previewCard.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _previewCard.SetResourceReference(Border.BackgroundProperty, "Panel"); _previewCard.SetResourceReference(Border.BorderBrushProperty, "Line"); _previewCard.BorderThickness = new Thickness(1);
        _previewCard.Child = _preview;
        _previewCard.Margin = new Thickness(0, 12, 0, 0);
        // DownOnly shrinks the card but never enlarges it. A card 420 wide renders at 350/420 ≈
        // 83%, while a 300-wide card stays at full size.
        previewBody.Children.Add(new Viewbox { Child = _previewCard, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MaxWidth = 350 });
        preview.Child = new ScrollViewer { Content = previewBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(preview, 2);
        // migawki stanu do przywrócenia przy Anuluj
        _snapshot = System.Text.Json.JsonSerializer.Serialize(config.Overlay, AionDropTracker.Services.AppearanceConfig.Json);
        _alertsSnapshot = System.Text.Json.JsonSerializer.Serialize(config.Alerts, AionDropTracker.Services.AppearanceConfig.Json);
        _runsSnapshot = System.Text.Json.JsonSerializer.Serialize(config.Runs, AionDropTracker.Services.AppearanceConfig.Json);
        _assistSnapshot = System.Text.Json.JsonSerializer.Serialize(config.Assist, AionDropTracker.Services.AppearanceConfig.Json);
        _cubeSound = config.CubeSound;
        // Cube settings are separate fields on the config, so they are packed into one
        // CubeSettingsSnapshot to be stored as a single string.
        _cubeSnapshot = System.Text.Json.JsonSerializer.Serialize(new CubeSettingsSnapshot(config.CubesAccepted, config.CubeSound, config.CubeVolume, config.CubeArrow));

        // Dół: akcje po prawej, notka po lewej.
        var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(16, 12, 16, 16) };
        // Kept so the footer button row can be reached after construction.
        _footerActions = bottom;
        var footer = new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(footer, 3); grid.Children.Add(footer);
        Grid.SetColumn(bottom, 1); footer.Children.Add(bottom);
        // The note is truncated with an ellipsis instead of wrapping, and ignores hit testing, so
        // it never pushes or blocks the buttons.
        _footerNote.Margin = new Thickness(24, 12, 0, 16); _footerNote.VerticalAlignment = VerticalAlignment.Center; _footerNote.FontSize = 12; _footerNote.SetResourceReference(TextBlock.ForegroundProperty, "Faint"); _footerNote.IsHitTestVisible = false; _footerNote.TextTrimming = TextTrimming.CharacterEllipsis;
        footer.Children.Add(_footerNote);
        bottom.Children.Add(Action(L("osResetAll"), ResetAll));
        // Restore(_snapshot) handles the overlay. The other settings below are restored in place
        // on the existing config objects.
        bottom.Children.Add(Action(L("osCancel"), () => { Restore(_snapshot);
            // Pełny cancel obejmuje też alerty, licznik przejść, asystenta i kostki, nie tylko Ustawienia overlaya.
            var oldAlerts = System.Text.Json.JsonSerializer.Deserialize<AionDropTracker.Services.AlertSettings>(_alertsSnapshot, AionDropTracker.Services.AppearanceConfig.Json);
            // Every writable public property of the deserialized copy is assigned onto the
            // existing _config.Alerts. The object stays the same instance, so other holders of
            // that reference see the restored values.
            if (oldAlerts!=null) foreach (var p in typeof(AionDropTracker.Services.AlertSettings).GetProperties().Where(p=>p.CanWrite)) p.SetValue(_config.Alerts,p.GetValue(oldAlerts));
            var oldRuns = System.Text.Json.JsonSerializer.Deserialize<AionDropTracker.Services.RunCounterSettings>(_runsSnapshot, AionDropTracker.Services.AppearanceConfig.Json);
            if (oldRuns!=null) foreach (var p in typeof(AionDropTracker.Services.RunCounterSettings).GetProperties().Where(p=>p.CanWrite)) p.SetValue(_config.Runs,p.GetValue(oldRuns));
            var oldAssist = System.Text.Json.JsonSerializer.Deserialize<AionDropTracker.Services.AssistSettings>(_assistSnapshot, AionDropTracker.Services.AppearanceConfig.Json);
            // Assist settings go through CopyAssist with false instead of the reflection loop.
            if (oldAssist!=null) CopyAssist(oldAssist,false);
            var oldCube = System.Text.Json.JsonSerializer.Deserialize<CubeSettingsSnapshot>(_cubeSnapshot, AionDropTracker.Services.AppearanceConfig.Json);
            // The `is { }` pattern skips the restore when deserialization returns null.
            if (oldCube is { }) { _config.CubesAccepted=oldCube.Enabled; _config.CubeSound=oldCube.Sound; _config.CubeVolume=oldCube.Volume; _config.CubeArrow=oldCube.Arrow; }
            // Changed runs after all values are restored and before the window closes.
            Changed(); Close(); }));
        // Save persists the current in-memory config. Nothing is restored on this path.
        bottom.Children.Add(Action(L("osSave"), () => { _config.Save(); Close(); }));

        cols.Children.Add(preview);
        cols.SizeChanged += new SizeChangedEventHandler(delegate(System.Object _T0, SizeChangedEventArgs e) {
               // For example, a 1240 px window leaves roughly 1200 px for this grid, which counts
               // as wide, while a 980 px grid does not.
               _previewWide = e.NewSize.Width >= 1000;
               UpdatePreviewBox();
               return;
           });

        // Opens the window on the "character" section.
        Show("character");
        Closed += new System.EventHandler(delegate(System.Object _T0, System.EventArgs _) {
               // Nulling the field after Close prevents a later close from reaching the same
               // preview window again.
               _actualPreview?.Close(); _actualPreview = null;
               return;
           });
        // Esc zamyka okno bez zapisania.
        KeyDown += new KeyEventHandler(delegate(System.Object _T0, KeyEventArgs e) {
                       // Esc only calls Close. Neither the snapshots are restored nor _config.Save
                       // called here.
                       if(e.Key==Key.Escape) Close();
                       return;
                   } );
    }
}
