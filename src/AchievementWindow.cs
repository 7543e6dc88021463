/*
 * Builds the achievement page as a WPF user control entirely in code: a header with stats, tabs,
 * search, sort, a filter panel and category and subcategory chips, a list of rows, and a
 * notification footer. Each filter control stores its choice in a field and then calls Draw, which
 * clears and rebuilds every row by filtering and sorting the store's entries, or takes the
 * DrawPasses path on the passes tab. Store changes go through RequestDraw, which defers work while
 * the control is hidden and merges bursts into one background dispatcher call.
 * RefreshFilterOptions must run whenever the category changes so the subcategory and location
 * lists match it, and it uses _buildingFilters to suppress its own selection events. A free mode
 * shows a static teaser, and preview fields with fixed ids and numbers support staged pages
 * through PreparePreview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker
{
    /// <summary>
    /// All filter and tab state lives in the fields below and is read fresh by Draw on every
    /// rebuild, so changing one of these fields without calling Draw or RequestDraw leaves the
    /// screen stale.
    /// </summary>
    internal sealed class AchievementWindow : UserControl
    {
        private readonly AchievementStore _store;
        private readonly AchievementCatalog _catalog;
        /// <summary>
        /// The left padding of 30 leaves room for the search glyph and the placeholder text, which
        /// the constructor overlays in the same Grid cell as this box.
        /// </summary>
        private readonly TextBox _search = new TextBox { Height = 34, Padding = new Thickness(30, 0, 8, 0), Width = 280, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ComboBox _category = new ComboBox { Height = 34, MinWidth = 130, Padding = new Thickness(6, 3, 6, 3) };
        private readonly ComboBox _sort = new ComboBox { Height = 34, Width = 180, Padding = new Thickness(8, 0, 8, 0), FontSize = 14 };
        /// <summary>
        /// When checked, Draw keeps only entries whose progress is pinned; Checked and Unchecked
        /// both trigger a redraw.
        /// </summary>
        private readonly CheckBox _onlyPinned = new CheckBox { Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Item positions carry meaning: 0 any status, 1 in progress, 2 ready to claim, 3
        /// completed. Both the status switch in Draw and PreparePreview rely on these indexes, so
        /// items must not be reordered.
        /// </summary>
        private readonly ComboBox _status = new ComboBox { Height = 36, MinWidth = 160, Padding = new Thickness(6, 3, 6, 3), FontSize = 13 };
        /// <summary>
        /// Never shown on screen; it only holds the compact-layout flag. ViewButton sets IsChecked,
        /// its Checked and Unchecked handlers call Draw, and Row reads the flag to pick the compact
        /// or full card.
        /// </summary>
        private readonly CheckBox _compact = new CheckBox();
        private readonly Border _filterPanel = new Border();
        private readonly ComboBox _subcategory = new ComboBox { Height = 32, MinWidth = 150, Padding = new Thickness(5, 2, 5, 2) };
        private readonly ComboBox _location = new ComboBox { Height = 32, MinWidth = 150, Padding = new Thickness(5, 2, 5, 2) };
        /// <summary>
        /// Configured in the constructor and BuildFilterPanel, but filled with items and made
        /// visible only by PreparePreview for the "achievements-f1" page.
        /// </summary>
        private readonly ListBox _subcategoryPreviewList = new ListBox { Height = 132, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Empty means no subcategory filter. It is set by the subcategory combo or the subcategory
        /// chips, and RefreshFilterOptions resets it to empty.
        /// </summary>
        private string _selectedSubcategory = "";
        private readonly WrapPanel _subChips = new WrapPanel { Visibility = Visibility.Collapsed };
        /// <summary>
        /// Matched case-insensitively as a substring of step title, step description and objective
        /// values. Draw skips the location filter whenever the combo's index is 0 or below,
        /// whatever this string holds.
        /// </summary>
        private string _selectedLocation = "";
        private TextBlock _filterTitle;
        /// <summary>
        /// True while code changes combo items or selections itself, so the subcategory and
        /// location SelectionChanged handlers return early instead of overwriting the stored choice
        /// and redrawing halfway through a rebuild.
        /// </summary>
        private bool _buildingFilters;
        /// <summary>
        /// Draw clears and refills these children on every call; DrawFree adds the teaser here
        /// instead.
        /// </summary>
        private readonly VirtualRows _rows = new VirtualRows();
        private readonly WrapPanel _controls = new WrapPanel();
        private readonly WrapPanel _categoryChips = new WrapPanel();
        private readonly StackPanel _tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        /// <summary>
        /// Visible only on the passes tab; its state mirrors _showPasses and is written back
        /// through _setPassesEnabled.
        /// </summary>
        private readonly CheckBox _showPassesToggle = new CheckBox { FontSize = 12, Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        private readonly TextBlock _summary = new TextBlock();
        private readonly StackPanel _viewToggle = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Emptied and refilled by AddStat on every Draw, so the three header figures always
        /// reflect the latest data.
        /// </summary>
        private readonly StackPanel _stats = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private Border _statCard;
        private Button _achievementTabButton;
        private Button _passesTabButton;
        private readonly ComboBox _notifyMode = new ComboBox { Height = 28, MinWidth = 150, Padding = new Thickness(5, 2, 5, 2) };
        private readonly CheckBox _notifyPinned = new CheckBox { Width = 40, Height = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        /// <summary>
        /// Set once; when true the constructor shows the teaser and returns before the first Draw
        /// and before subscribing to store changes.
        /// </summary>
        private readonly bool _free;
        private readonly Action _openPro;
        /// <summary>
        /// Defaults to a delegate returning false when no callback is given, which keeps the passes
        /// content behind the "turn on" hint.
        /// </summary>
        private readonly Func<bool> _passesEnabled;
        private readonly Action<bool> _setPassesEnabled;
        /// <summary>
        /// Defaults to a delegate returning "all", so with no callback the notify combo starts on
        /// its first item and the pinned checkbox starts unchecked.
        /// </summary>
        private readonly Func<string> _getNotifyMode;
        private readonly Action<string> _setNotifyMode;
        /// <summary>
        /// Chooses what Draw renders: false for the achievement list, true for the pass tracks.
        /// </summary>
        private bool _passesTab;
        /// <summary>
        /// Whether the passes tab shows tracks; when false, Draw shows a hint row instead of
        /// calling DrawPasses.
        /// </summary>
        private bool _showPasses;
        /// <summary>
        /// A localized category name as returned by Categories(), compared against
        /// AchievementCatalog.Local(definition.Category); empty means all categories.
        /// </summary>
        private string _selectedCategory = "";
        /// <summary>
        /// When not null, Draw keeps only these ids and orders rows by their position here,
        /// CategoryChip shows fixed counts, and Row treats the entry at index 3 as featured.
        /// </summary>
        private IReadOnlyList<uint> _previewOrder;
        /// <summary>
        /// Makes Draw use fixed totals and counts instead of store values, and lets _readyPreviewId
        /// narrow the ready-to-claim list to one row.
        /// </summary>
        private readonly bool _screenshotPreview;
        /// <summary>
        /// Set by PreparePreview("achievements-ready") to the first claimable progress id, or null
        /// when none matches.
        /// </summary>
        private uint? _readyPreviewId;
        /// <summary>
        /// Set when a redraw is requested while the control is hidden; the IsVisibleChanged handler
        /// clears it and draws once the control becomes visible again.
        /// </summary>
        private bool _drawDirty;
        /// <summary>
        /// True while a background Draw is already queued, so further RequestDraw calls in the same
        /// burst add nothing.
        /// </summary>
        private bool _drawQueued;

        /// <summary>
        /// Raised with "notifications" by the footer gear button and with "cube" by the hidden-cube
        /// button on matching rows; what happens next is up to the subscriber.
        /// </summary>
        internal event Action<string> SmartLinkRequested;

        internal bool IsFree => _free;

        /// <summary>
        /// The theme dictionary is merged and the palette applied before any control is built,
        /// because Brush() resolves resource keys at the moment each control is created; optional
        /// delegates left null simply turn their feature off.
        /// </summary>
        internal AchievementWindow(AchievementStore store, AchievementCatalog catalog, bool free = false, Action openPro = null, Func<bool> passesEnabled = null, Action<bool> setPassesEnabled = null, bool passesTab = false, Func<string> notifyModeGet = null, Action<string> onNotifyMode = null, IReadOnlyList<uint> previewOrder = null, bool screenshotPreview = false, Func<bool> overlayGet = null, Action<bool> overlaySet = null)
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/PageKit.xaml", UriKind.Relative) });
            PagePalette.Apply(this);
            _store = store;
            _catalog = catalog;
            _free = free;
            _openPro = openPro;
            // Missing getters are replaced with fixed defaults so later code can call
            // _passesEnabled and _getNotifyMode without null checks; setters stay nullable and are
            // always called with ?.Invoke.
            _passesEnabled = passesEnabled ?? (() => false);
            _setPassesEnabled = setPassesEnabled;
            _getNotifyMode = notifyModeGet ?? (() => "all");
            _setNotifyMode = onNotifyMode;
            // Read once here; from then on only the passes checkbox changes _showPasses.
            _showPasses = _passesEnabled();
            _passesTab = passesTab;
            _previewOrder = previewOrder;
            _screenshotPreview = screenshotPreview;
            _stats.VerticalAlignment = VerticalAlignment.Center;

            // The frame holds a three-row grid: the header takes its natural height, the rows fill
            // the remaining space, and the footer takes its natural height.
            var frame = new Border { Padding = new Thickness(16), Background = Brush("PageBg"), BorderBrush = Brush("PageLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = frame;
            frame.Child = layout;

            var header = new StackPanel();
            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The stat card is docked right and added before the title block, so the DockPanel
            // sizes it first and the title fills what is left.
            _statCard = new Border { Padding = new Thickness(6, 0, 6, 0), MinWidth = 360, Height = 50, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Brush("Line"), Background = Brush("PanelSoft"), Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = _stats };
            DockPanel.SetDock(_statCard, Dock.Right);
            titleRow.Children.Add(_statCard);
            var titleBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleBlock.Children.Add(PageTitleSwitch.Build(Lang.L("achTitle"), overlayGet?.Invoke() ?? true, on => overlaySet?.Invoke(on), Brush, !free && overlaySet != null, null));
            titleBlock.Children.Add(new TextBlock { Text = Lang.Language == "en" ? "Track achievements, progress, and available rewards." : "Отслеживайте достижения, прогресс и доступные награды.", FontSize = 12, Foreground = Brush("Dim"), TextTrimming = TextTrimming.CharacterEllipsis });
            titleRow.Children.Add(titleBlock);
            header.Children.Add(titleRow);

            _summary.Foreground = Brush("Faint");
            _summary.FontSize = 12;
            _summary.VerticalAlignment = VerticalAlignment.Center;
            _summary.TextTrimming = TextTrimming.CharacterEllipsis;

            _achievementTabButton = Tab(Lang.L("achievementsTab"), false);
            _passesTabButton = Tab(Lang.L("achPassesTab"), true);
            _tabs.Children.Add(_achievementTabButton);
            _tabs.Children.Add(_passesTabButton);
            header.Children.Add(_tabs);
            // Tab clicks only flip _passesTab and redraw; Draw calls UpdateTabVisuals, which
            // restyles both buttons.
            _achievementTabButton.Click += (_, _) => { _passesTab = false; Draw(); };
            _passesTabButton.Click += (_, _) => { _passesTab = true; Draw(); };
            _showPassesToggle.Foreground = Brush("Ink");
            // IsChecked is set before the Checked and Unchecked handlers are attached, so the
            // initial value does not call _setPassesEnabled or Draw.
            _showPassesToggle.IsChecked = _showPasses;
            _tabs.Children.Add(_showPassesToggle);
            // Persists the new setting through the callback, then redraws so the passes tab
            // switches between the "turn on" hint and the track list.
            _showPassesToggle.Checked += (_, _) =>
            {
                _showPasses = true;
                _setPassesEnabled?.Invoke(true);
                Draw();
            };
            _showPassesToggle.Unchecked += (_, _) =>
            {
                _showPasses = false;
                _setPassesEnabled?.Invoke(false);
                Draw();
            };
            _showPassesToggle.Content = Lang.L("achShowPassesSetting");

            _controls.Margin = new Thickness(0);
            _controls.VerticalAlignment = VerticalAlignment.Center;
            _search.Background = Brush("Field");
            _search.Foreground = Brush("Ink");
            _search.BorderBrush = Brush("Line");
            // SetResourceReference keeps following the "SearchTextBox" key, so the style is
            // resolved from the merged dictionaries rather than copied once.
            _search.SetResourceReference(StyleProperty, "SearchTextBox");
            _search.ToolTip = Lang.L("achSearch");
            var searchBox = new Grid { Height = 34, Width = 280, Margin = new Thickness(0, 0, 8, 6) };
            searchBox.Children.Add(_search);
            // The placeholder ignores hit tests so clicks pass through to the TextBox underneath;
            // UpdatePlaceholder shows it only while the box is empty.
            var placeholder = new TextBlock { Text = Lang.L("achSearch"), Margin = new Thickness(31, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Faint"), IsHitTestVisible = false, FontSize = 14 };
            searchBox.Children.Add(new TextBlock { Text = "⌕", FontSize = 17, Margin = new Thickness(10, 0, 0, 2), VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("Faint"), IsHitTestVisible = false });
            void UpdatePlaceholder() => placeholder.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            // This TextChanged handler only toggles the placeholder; a second handler attached
            // further down triggers the redraw.
            _search.TextChanged += (_, _) => UpdatePlaceholder();
            UpdatePlaceholder();
            searchBox.Children.Add(placeholder);
            _controls.Children.Add(searchBox);

            _category.Background = Brush("Field");
            _category.Foreground = Brush("Ink");
            _category.BorderBrush = Brush("Line");
            _category.Margin = new Thickness(0, 0, 3, 4);
            _sort.Background = Brush("Field");
            _sort.Foreground = Brush("Ink");
            _sort.BorderBrush = Brush("Line");
            _sort.Margin = new Thickness(0, 0, 8, 6);
            // Children are added in this order, so the wrap panel lays out search, sort, the
            // Filters button, then the pinned-only row.
            _controls.Children.Add(_sort);
            header.Children.Add(_controls);

            _onlyPinned.Content = Lang.Language == "en" ? "Pinned only" : "Только закреплённые";
            _onlyPinned.Foreground = Brush("Ink");
            _onlyPinned.FontSize = 12;
            _status.Background = Brush("Field");
            _status.Foreground = Brush("Ink");
            _status.BorderBrush = Brush("Line");
            _status.Margin = new Thickness(3, 0, 3, 4);
            // Labels are added in a fixed order that gives them the index meanings relied on in
            // Draw; SelectedIndex is set before any SelectionChanged handler exists, so no Draw
            // runs here.
            foreach (string status in Lang.Language == "en"
                ? new[] { "Any status", "In progress", "Ready to claim", "Completed" }
                : new[] { "Все", "В процессе", "Готово к получению", "Выполненные" })
            {
                _status.Items.Add(status);
            }
            _status.SelectedIndex = 0;
            _compact.Visibility = Visibility.Collapsed;

            var filtersButton = new Button
            {
                Content = Lang.Language == "en" ? "⚙  Filters" : "⚙  Фильтры",
                Height = 34,
                FontSize = 14,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 14, 6),
                Background = Brush("Field"),
                Foreground = Brush("Ink"),
                BorderBrush = Brush("Line")
            };
            // Toggles the filter panel between Visible and Collapsed; the × button in
            // BuildFilterPanel can only collapse it.
            filtersButton.Click += (_, _) => _filterPanel.Visibility = _filterPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            _controls.Children.Add(filtersButton);
            var pinnedRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 34, Margin = new Thickness(0, 0, 0, 6) };
            pinnedRow.Children.Add(_onlyPinned);
            _controls.Children.Add(pinnedRow);

            _categoryChips.Margin = new Thickness(0);
            header.Children.Add(_categoryChips);
            header.Children.Add(_subChips);
            var summaryRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The view toggle is docked right and added before the summary text, so the summary
            // fills the remaining width and trims with an ellipsis.
            DockPanel.SetDock(_viewToggle, Dock.Right);
            summaryRow.Children.Add(_viewToggle);
            summaryRow.Children.Add(_summary);
            header.Children.Add(summaryRow);
            // The first button turns compact mode off and the second turns it on; both only set
            // _compact.IsChecked, whose handlers redraw.
            _viewToggle.Children.Add(ViewButton("☷", false));
            _viewToggle.Children.Add(ViewButton("☰", true));

            // Item positions give the sort modes: 0 closest to completion, 1 most recent packet
            // time, 2 by title, matching the switch in Draw.
            _sort.Items.Add(Lang.L("achSortNear"));
            _sort.Items.Add(Lang.L("achSortRecent"));
            _sort.Items.Add(Lang.L("achSortName"));
            // Selecting index 0 before the SelectionChanged handler is attached below avoids an
            // early Draw.
            _sort.SelectedIndex = 0;

            _search.TextChanged += (_, _) => Draw();
            _sort.SelectionChanged += (_, _) => Draw();
            _status.SelectionChanged += (_, _) => Draw();
            // Index 0 is the "All subcategories" item, so only a real choice is stored;
            // programmatic changes made while _buildingFilters is set are ignored.
            _subcategory.SelectionChanged += (_, _) =>
            {
                if (_buildingFilters)
                    return;
                _selectedSubcategory = _subcategory.SelectedIndex > 0 ? Convert.ToString(_subcategory.SelectedItem) ?? "" : "";
                Draw();
            };
            // Same pattern as the subcategory combo: index 0 clears the location filter, and
            // rebuilds done under _buildingFilters are ignored.
            _location.SelectionChanged += (_, _) =>
            {
                if (_buildingFilters)
                    return;
                _selectedLocation = _location.SelectedIndex > 0 ? Convert.ToString(_location.SelectedItem) ?? "" : "";
                Draw();
            };
            _onlyPinned.Checked += (_, _) => Draw();
            _onlyPinned.Unchecked += (_, _) => Draw();
            _compact.Checked += (_, _) => Draw();
            _compact.Unchecked += (_, _) => Draw();

            // BuildFilterPanel ends in RefreshFilterOptions, which raises the new SelectionChanged
            // handlers; _buildingFilters makes them return without drawing.
            BuildFilterPanel();
            _filterPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
            _filterPanel.Margin = new Thickness(0, 0, 0, 6);
            // The filter panel is inserted just before the summary row, so it opens between the
            // category chips and the result count.
            header.Children.Insert(header.Children.IndexOf(summaryRow), _filterPanel);

            _subcategoryPreviewList.Width = 156;
            _subcategoryPreviewList.Height = 108;
            _subcategoryPreviewList.HorizontalAlignment = HorizontalAlignment.Right;
            _subcategoryPreviewList.VerticalAlignment = VerticalAlignment.Top;
            _subcategoryPreviewList.Margin = new Thickness(0, 240, 332, 0);
            // Spans both layout rows and sits at a raised Z index, so if it is placed in the
            // layout grid it floats over the header and the rows.
            Grid.SetRowSpan(_subcategoryPreviewList, 2);
            Panel.SetZIndex(_subcategoryPreviewList, 6);

            Grid.SetRow(header, 0);
            layout.Children.Add(header);
            Grid.SetRow(_rows, 1);
            layout.Children.Add(_rows);

            // LastChildFill is off, so each footer item keeps its natural width instead of the
            // last one stretching.
            var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0), Height = 28, LastChildFill = false };
            Grid.SetRow(footer, 2);
            var notifySettings = new Button
            {
                Content = "⚙",
                Padding = new Thickness(5, 2, 7, 2),
                Background = Brush("PanelSoft"),
                Foreground = Brush("Dim"),
                BorderBrush = Brush("Line"),
                ToolTip = Lang.Language == "en" ? "Notification settings" : "Настройки уведомлений"
            };
            notifySettings.Click += (_, _) => SmartLinkRequested?.Invoke("notifications");
            footer.Children.Add(notifySettings);
            string pinnedLabel = Lang.Language == "en" ? "Notifications: pinned only" : "Уведомления: только закреплённые";
            var notifyRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 7, 0) };
            notifyRow.Children.Add(new TextBlock { Text = pinnedLabel, FontSize = 14, Foreground = Brush("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = pinnedLabel });
            notifyRow.Children.Add(_notifyPinned);
            footer.Children.Add(notifyRow);

            // Each item's Tag holds the mode string that is passed back through _setNotifyMode,
            // while Content holds only the display label.
            foreach (var (mode, label) in new[]
            {
                ("all", Lang.L("achNotifyAllShort")),
                ("important", Lang.L("achNotifyImportantShort")),
                ("pinned", Lang.L("achNotifyPinnedShort")),
                ("claimable", Lang.L("achNotifyClaimableShort"))
            })
            {
                _notifyMode.Items.Add(new ComboBoxItem { Content = label, Tag = mode });
            }
            _notifyMode.Background = Brush("Field");
            _notifyMode.Foreground = Brush("Ink");
            _notifyMode.BorderBrush = Brush("Line");
            // Looks up the current mode among the four known strings; an unknown value gives -1,
            // and the next line falls back to the first item.
            _notifyMode.SelectedIndex = Array.FindIndex(new[] { "all", "important", "pinned", "claimable" }, x => x == _getNotifyMode());
            if (_notifyMode.SelectedIndex < 0)
                _notifyMode.SelectedIndex = 0;
            // Selection changes write back only when the item carries a string Tag, which every
            // item added above does.
            _notifyMode.SelectionChanged += (_, _) =>
            {
                if (_notifyMode.SelectedItem is ComboBoxItem item && item.Tag is string mode)
                    _setNotifyMode?.Invoke(mode);
            };
            _notifyMode.Visibility = Visibility.Collapsed;
            // Checked only when the current mode is exactly "pinned"; it is set before its
            // handlers exist, so construction writes nothing back. Unchecking always writes "all",
            // whatever the mode was before.
            _notifyPinned.IsChecked = _getNotifyMode() == "pinned";
            _notifyPinned.Checked += (_, _) => _setNotifyMode?.Invoke("pinned");
            _notifyPinned.Unchecked += (_, _) => _setNotifyMode?.Invoke("all");

            // In free mode the page stays static: the teaser is drawn once and the code that draws
            // rows and listens for store changes is skipped.
            if (_free)
            {
                DrawFree();
                return;
            }
            Draw();
            _store.Changed += OnChanged;
            // Unsubscribing on Unloaded stops the store from calling into this control after it
            // leaves the visual tree.
            Unloaded += (_, _) => _store.Changed -= OnChanged;
            // The constructor has already subscribed, so removing the handler first keeps exactly
            // one subscription on the first load and restores it after an unload; RequestDraw then
            // picks up any changes missed while unloaded.
            Loaded += (_, _) =>
            {
                _store.Changed -= OnChanged;
                _store.Changed += OnChanged;
                RequestDraw();
            };
            // Pays off a redraw that RequestDraw deferred while the control was hidden; without
            // this the first view after being hidden would show stale rows.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible && _drawDirty)
                {
                    _drawDirty = false;
                    Draw();
                }
            };
        }

        /// <summary>
        /// These names must equal AchievementCatalog.Local(definition.Category) exactly for the
        /// chip counts and the category filter to match, and their order sets the order of the
        /// chips.
        /// </summary>
        private IEnumerable<string> Categories()
        {
            if (Lang.Language != "en")
                return new[] { "Рост", "Испытание", "Исследование", "Столкновение", "Ресурсы" };
            return new[] { "Progress", "Challenge", "Exploration", "Dungeon", "Resource" };
        }

        /// <summary>
        /// Store notifications are routed through RequestDraw rather than Draw, so bursts of
        /// changes cost one rebuild.
        /// </summary>
        private void OnChanged()
        {
            RequestDraw();
        }

        /// <summary>
        /// Two guards: while hidden, a dirty flag is set and nothing is rebuilt; while visible,
        /// only one background call is queued. For example, three Changed events arriving in one
        /// dispatcher turn produce a single Draw.
        /// </summary>
        private void RequestDraw()
        {
            if (!IsVisible)
            {
                _drawDirty = true;
                return;
            }
            if (_drawQueued)
                return;
            _drawQueued = true;
            // Background priority runs after input and render work queued at higher priority, so
            // the rebuild does not hold up the UI thread's more urgent work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before Draw runs, so a request made during or after this
                // Draw queues a fresh one instead of being lost.
                _drawQueued = false;
                Draw();
            }));
        }

        /// <summary>
        /// Builds a header row with a close button and a title, above a two-column grid with labels
        /// in row 0 and the subcategory and location combos in row 1.
        /// </summary>
        private void BuildFilterPanel()
        {
            var close = new Button
            {
                Content = "×",
                Width = 28,
                Height = 26,
                Padding = new Thickness(0),
                Background = Brush("Field"),
                Foreground = Brush("Ink"),
                BorderBrush = Brush("Line"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Only collapses the panel; the stored subcategory and location choices remain in
            // effect.
            close.Click += (_, _) => _filterPanel.Visibility = Visibility.Collapsed;
            _filterTitle = new TextBlock { Text = Lang.Language == "en" ? "Filters · all" : "Фильтры · все", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brush("Ink"), VerticalAlignment = VerticalAlignment.Center };
            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(close, Dock.Right);
            headerRow.Children.Add(close);
            headerRow.Children.Add(_filterTitle);

            _subcategory.Background = Brush("Field");
            _subcategory.Foreground = Brush("Ink");
            _subcategory.BorderBrush = Brush("Line");
            _subcategory.HorizontalAlignment = HorizontalAlignment.Stretch;
            _location.Background = Brush("Field");
            _location.Foreground = Brush("Ink");
            _location.BorderBrush = Brush("Line");

            // NaN means auto width, so the panel stretches with the header instead of keeping a
            // fixed size.
            _filterPanel.Width = double.NaN;
            _filterPanel.Padding = new Thickness(12);
            _filterPanel.Background = Brush("PanelSoft");
            _filterPanel.BorderBrush = Brush("Line");
            _filterPanel.BorderThickness = new Thickness(1);
            _filterPanel.CornerRadius = new CornerRadius(9);
            _filterPanel.Visibility = Visibility.Collapsed;
            _subcategoryPreviewList.Background = Brush("Field");
            _subcategoryPreviewList.Foreground = Brush("Ink");
            _subcategoryPreviewList.BorderBrush = Brush("Line");

            var content = new StackPanel();
            content.Children.Add(headerRow);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = Lang.Language == "en" ? "Subcategory" : "Подкатегория", Foreground = Brush("Dim"), FontSize = 12, Margin = new Thickness(0, 0, 4, 3) });
            var locationLabel = new TextBlock { Text = Lang.Language == "en" ? "Location" : "Локация", Foreground = Brush("Dim"), FontSize = 12, Margin = new Thickness(4, 0, 0, 3) };
            Grid.SetColumn(locationLabel, 1);
            grid.Children.Add(locationLabel);
            _subcategory.Width = double.NaN;
            _subcategory.MinWidth = 0;
            _subcategory.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetRow(_subcategory, 1);
            grid.Children.Add(_subcategory);
            _location.Width = double.NaN;
            _location.MinWidth = 0;
            _location.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(_location, 1);
            Grid.SetRow(_location, 1);
            grid.Children.Add(_location);
            // The combo heights are set after their earlier construction values to keep both at 34
            // inside the panel.
            _subcategory.Height = _location.Height = 34;
            content.Children.Add(grid);
            _filterPanel.Child = content;
            // Fills the combos for the current category as the final step, once both combos are in
            // the grid.
            RefreshFilterOptions();
        }

        /// <summary>
        /// Rebuilds both filter combos for _selectedCategory and resets both selections to "all".
        /// Draw has to be called afterwards; this method does not redraw.
        /// </summary>
        private void RefreshFilterOptions()
        {
            // Items.Clear and SelectedIndex below raise SelectionChanged; with this flag set the
            // handlers return, and the two fields are reset explicitly at the end instead.
            _buildingFilters = true;
            if (_filterTitle != null)
            {
                // The English title keeps the category's case, while the Russian title lowercases
                // it; an empty category shows the word for "all".
                _filterTitle.Text = Lang.Language == "en"
                    ? "Filters · " + (_selectedCategory.Length == 0 ? "all" : _selectedCategory)
                    : "Фильтры · " + (_selectedCategory.Length == 0 ? "все" : _selectedCategory.ToLowerInvariant());
            }
            string category = _selectedCategory;
            // Subcategories come from the whole catalog, not only tracked entries: every
            // achievement in the chosen category, or in every category when none is chosen, with
            // empty names dropped and duplicates removed.
            string[] subcategories = _catalog.ById.Values
                .Where(d => AchievementCatalog.IsAchievement(d) && (category.Length == 0 || AchievementCatalog.Local(d.Category) == category))
                .Select(d => AchievementCatalog.Subcategory(d))
                .Where(x => x.Length > 0)
                .Distinct()
                .ToArray();
            _subcategory.Items.Clear();
            _subcategory.Items.Add(Lang.Language == "en" ? "All subcategories" : "Все подкатегории");
            foreach (string subcategory in subcategories)
                _subcategory.Items.Add(subcategory);
            _subcategory.SelectedIndex = 0;

            // A fixed list of location names per language; only those that actually occur in the
            // category's definitions are offered below.
            string[] locations = Lang.Language == "en"
                ? new[] { "Altgard", "Verteron", "Reshanta", "Krao Cave", "Draupnir", "Urugugu Canyon", "Fire Temple", "Bakron" }
                : new[] { "Альтгард", "Бертрон", "Бездна", "Пещера Крао", "Драупнир", "Каньон Уругу", "Храм огня", "Бакрон" };
            AchievementDefinition[] inCategory = _catalog.ById.Values
                .Where(d => AchievementCatalog.IsAchievement(d) && (category.Length == 0 || AchievementCatalog.Local(d.Category) == category))
                .ToArray();
            _location.Items.Clear();
            _location.Items.Add(Lang.Language == "en" ? "All locations" : "Все локации");
            // A location is offered when any definition in the category mentions it,
            // case-insensitively, in an objective value, a step description or a step title. For
            // example, if no definition mentions "Bakron", that item never appears.
            foreach (string location in locations.Where(n => inCategory.Any(d =>
                d.ObjValues.Any(v => v.Contains(n, StringComparison.CurrentCultureIgnoreCase))
                || d.Steps.Any(st => AchievementCatalog.Local(st.Desc).Contains(n, StringComparison.CurrentCultureIgnoreCase)
                    || AchievementCatalog.Local(st.Title).Contains(n, StringComparison.CurrentCultureIgnoreCase)))))
            {
                _location.Items.Add(location);
            }
            // Both selections and their stored strings are reset, so changing category always
            // clears the subcategory and location filters.
            _location.SelectedIndex = 0;
            _selectedLocation = "";
            _selectedSubcategory = "";
            _buildingFilters = false;
        }

        /// <summary>
        /// Free mode hides the stat card, tabs, chips and controls, shows the tracked and claimable
        /// counts in the summary, and puts a teaser with an open button into the row area.
        /// </summary>
        private void DrawFree()
        {
            if (_statCard != null)
                _statCard.Visibility = Visibility.Collapsed;
            _summary.Text = Lang.L("achTracked", _store.TrackedCount, _store.ClaimableCount);
            _tabs.Visibility = Visibility.Collapsed;
            _categoryChips.Visibility = Visibility.Collapsed;
            _controls.Visibility = Visibility.Collapsed;
            var openPro = new Button
            {
                Content = Lang.L("achOpenPro"),
                Padding = new Thickness(18, 9, 18, 9),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The button does nothing when no openPro callback was given.
            openPro.Click += (_, _) => _openPro?.Invoke();
            var teaser = new Border
            {
                Margin = new Thickness(0, 35, 0, 0),
                Padding = new Thickness(24),
                CornerRadius = new CornerRadius(14),
                Background = Brush("PanelSoft"),
                BorderBrush = Brush("Line"),
                BorderThickness = new Thickness(1)
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = Lang.L("achProTeaser", _store.TrackedCount),
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("Ink"),
                Margin = new Thickness(0, 0, 0, 16)
            });
            content.Children.Add(openPro);
            teaser.Child = content;
            _rows.Children.Add(teaser);
        }

        /// <summary>
        /// Puts the page into a fixed state for a named preview page; an unrecognized page value
        /// changes nothing.
        /// </summary>
        internal void PreparePreview(string page)
        {
            // This branch has no return, so the later checks still run, but none of them match the
            // same page value.
            if (page == "achievements-f1")
            {
                _filterPanel.Visibility = Visibility.Visible;
                if (_filterPanel.Child is StackPanel panel)
                {
                    // Trims the filter panel's content to at most its first three children.
                    while (panel.Children.Count > 3)
                        panel.Children.RemoveAt(panel.Children.Count - 1);
                }
                if (_filterTitle != null)
                    _filterTitle.Text = Lang.Language == "en" ? "Exploration filters" : "Фильтры исследования";
                _subcategoryPreviewList.Items.Clear();
                foreach (string item in Lang.Language == "en"
                    ? new[] { "Combat zones", "Kibelysks", "Shugo Festival", "Garrisons" }
                    : new[] { "Боевые локации", "Кибелиски", "Фестиваль Шиго", "Гарнизоны" })
                {
                    _subcategoryPreviewList.Items.Add(item);
                }
                _subcategoryPreviewList.Visibility = Visibility.Visible;
                _subcategoryPreviewList.SelectedIndex = 0;
                Draw();
            }
            // Sets the category directly, bypassing the chip click, so RefreshFilterOptions is
            // called here to bring the combos in line before the redraw.
            if (page == "achievements-filter")
            {
                _selectedCategory = Lang.Language == "en" ? "Exploration" : "Исследование";
                RefreshFilterOptions();
                _filterPanel.Visibility = Visibility.Visible;
                Draw();
                return;
            }
            if (page == "achievements-expanded")
            {
                Draw();
                // Runs after the current dispatcher work. It walks card, Grid, StackPanel, then
                // Border, looking for the first reward block whose heading starts with "Rewards ("
                // or "Награды (", which matches the nesting built in Row; changing Row's structure
                // or that heading makes this lookup find nothing.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var rewards = _rows.Children.OfType<Border>()
                        .SelectMany(card => (card.Child as Grid)?.Children.OfType<StackPanel>() ?? Array.Empty<StackPanel>())
                        .SelectMany(stack => stack.Children.OfType<Border>())
                        .FirstOrDefault(box => box.Child is StackPanel content
                            && content.Children.OfType<TextBlock>().Any(t => t.Text.StartsWith(Lang.Language == "en" ? "Rewards (" : "Награды (", StringComparison.Ordinal)));
                    if (rewards != null)
                        rewards.Visibility = Visibility.Visible;
                }));
                return;
            }
            // Checking _compact fires its Checked handler, which redraws in the compact layout.
            if (page == "achievements-compact")
            {
                _compact.IsChecked = true;
                return;
            }
            if (page == "achievements-ready")
            {
                // Uses the same claimable test as Draw: a known definition of the store's race,
                // not on its last step, with the count at or above the current step's target. With
                // no match the result is null.
                _readyPreviewId = _store.Progress
                    .Where(x =>
                    {
                        var definition = _catalog.Find(x.Key);
                        if (definition != null && definition.Race == _store.Race && AchievementCatalog.IsAchievement(definition) && x.Value.StepIndex < definition.Steps.Length - 1)
                        {
                            var step = AchievementCatalog.Current(definition, x.Value.StepIndex);
                            if (step != null)
                                return x.Value.Count >= step.Count;
                        }
                        return false;
                    })
                    .Select(x => (uint?)x.Key)
                    .FirstOrDefault();
                // Changing the index raises SelectionChanged and so Draw, which in screenshot mode
                // narrows the list to _readyPreviewId; if the index is already 2, no event fires
                // and no redraw happens.
                _status.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Rebuilds the whole page from current state: header stats, tab styling, chips, then
        /// either the passes view or the filtered and sorted achievement rows.
        /// </summary>
        private void Draw()
        {
            // When the gate check returns false, Draw returns before touching anything, leaving
            // the previous rows and stats on screen.
            if (!AchievementGate.Rows(!_free))
                return;
            _rows.Children.Clear();
            // The summary is cleared first and overwritten later in the method: with a relog hint
            // while progress isn't loaded, or with the result count.
            _summary.Text = _passesTab ? Lang.L("achPassesSummary") : "";

            // Counts catalog achievements of the store's race only when the race is "Light" or
            // "Dark" and screenshot mode is off; otherwise the fixed value is shown.
            int total = !_screenshotPreview && (_store.Race == "Light" || _store.Race == "Dark")
                ? _catalog.ById.Values.Count(d => AchievementCatalog.IsAchievement(d) && d.Race == _store.Race)
                : 329;
            // An entry counts as claimable when its definition exists, matches the race, is an
            // achievement, and is not on its last step while its count has reached that step's
            // target. For example, with three steps, StepIndex 1 and Count 10 of 10 is claimable,
            // but StepIndex 2 is the final step and is not.
            int claimable = _screenshotPreview ? 1 : _store.Progress.Count(x =>
            {
                var definition = _catalog.Find(x.Key);
                if (definition != null && definition.Race == _store.Race && AchievementCatalog.IsAchievement(definition) && x.Value.StepIndex < definition.Steps.Length - 1)
                {
                    var step = AchievementCatalog.Current(definition, x.Value.StepIndex);
                    if (step != null)
                        return x.Value.Count >= step.Count;
                }
                return false;
            });
            // Claimable entries are subtracted from the store's completed steps and the result is
            // floored at zero; for example, 50 completed with 3 claimable shows 47.
            int completedSteps = _screenshotPreview ? 490 : Math.Max(0, _store.CompletedRaceSteps - claimable);
            int totalSteps = _screenshotPreview ? 1229 : _store.TotalRaceSteps;

            _stats.Children.Clear();
            AddStat("🏆", Lang.Language == "en" ? "Achievements" : "Достижения", total.ToString("N0", Lang.Culture));
            AddStat("🎁", Lang.Language == "en" ? "Reward available" : "Награда доступна", claimable.ToString("N0", Lang.Culture));
            bool loaded = _screenshotPreview || _store.ProgressLoaded;
            // Until progress has loaded, the done figure is shown as a dash next to the total.
            AddStat("◷", Lang.Language == "en" ? "Overall progress" : "Общий прогресс", loaded ? $"{completedSteps:N0} / {totalSteps:N0}" : $"— / {totalSteps:N0}");
            if (!loaded && !_passesTab)
                _summary.Text = Lang.L("achProgressRelog");

            UpdateTabVisuals();
            // The search controls and category chips are hidden on the passes tab, and the
            // show-passes checkbox appears only there.
            _controls.Visibility = _passesTab ? Visibility.Collapsed : Visibility.Visible;
            _categoryChips.Visibility = _passesTab ? Visibility.Collapsed : Visibility.Visible;
            _showPassesToggle.Visibility = _passesTab ? Visibility.Visible : Visibility.Collapsed;
            // With passes switched off, the passes tab shows just the hint row and skips the chips
            // and the pass list.
            if (_passesTab && !_showPasses)
            {
                _rows.Children.Add(new TextBlock { Text = Lang.L("achPassTurnOn"), FontSize = 14, Foreground = Brush("Faint"), Margin = new Thickness(12, 18, 12, 0), TextWrapping = TextWrapping.Wrap });
                return;
            }

            // Chips are rebuilt on every Draw, so their counts and selected styling follow the
            // current data and _selectedCategory.
            _categoryChips.Children.Clear();
            if (!_passesTab)
            {
                _categoryChips.Children.Add(CategoryChip(Lang.L("achAllCategories"), ""));
                foreach (string category in Categories())
                    _categoryChips.Children.Add(CategoryChip(category, category));
            }
            DrawSubcategoryChips();

            // The search text is trimmed once and shared by the achievement filters and
            // DrawPasses.
            string search = _search.Text.Trim();
            string selectedCategory = _selectedCategory;
            if (_passesTab)
            {
                DrawPasses(search);
                return;
            }

            // Each Where below must pass: preview ids, category, search text in the step title or
            // description, pinned-only, subcategory, location, status, and in screenshot mode the
            // single ready preview id. Entries with Item1 as definition, Item2 as progress and
            // Item3 as step are unpacked into named fields first.
            var entries = _store.Entries(false)
                .Select(x => (Id: (uint)x.Item1.Id, Progress: x.Item2, Definition: x.Item1, Step: x.Item3))
                .Where(x => _previewOrder == null || _previewOrder.Contains(x.Id))
                .Where(x => selectedCategory.Length == 0 || selectedCategory == Lang.L("achAllCategories") || AchievementCatalog.Local(x.Definition.Category) == selectedCategory)
                .Where(x => search.Length == 0
                    || AchievementCatalog.Local(x.Step.Title).Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || AchievementCatalog.Local(x.Step.Desc).Contains(search, StringComparison.CurrentCultureIgnoreCase))
                .Where(x => _onlyPinned.IsChecked != true || x.Progress.Pinned)
                .Where(x => _selectedSubcategory.Length == 0 || AchievementCatalog.Subcategory(x.Definition) == _selectedSubcategory)
                .Where(x => _location.SelectedIndex <= 0
                    || AchievementCatalog.Local(x.Step.Desc).Contains(_selectedLocation, StringComparison.CurrentCultureIgnoreCase)
                    || AchievementCatalog.Local(x.Step.Title).Contains(_selectedLocation, StringComparison.CurrentCultureIgnoreCase)
                    || x.Definition.ObjValues.Any(v => v.Contains(_selectedLocation, StringComparison.CurrentCultureIgnoreCase)))
                .Where(x => _status.SelectedIndex switch
                {
                    1 => x.Progress.Count < x.Step.Count,
                    2 => x.Progress.Count >= x.Step.Count && x.Progress.StepIndex < x.Definition.Steps.Length - 1,
                    3 => x.Progress.Count >= x.Step.Count && !(x.Progress.StepIndex < x.Definition.Steps.Length - 1),
                    _ => true
                })
                .Where(x => !(_screenshotPreview && _status.SelectedIndex == 2 && _readyPreviewId.HasValue) || x.Id == _readyPreviewId.Value)
                .ToList();

            // In preview mode rows follow _previewOrder; an id missing from that list gets
            // int.MaxValue and sorts last.
            if (_previewOrder != null)
            {
                entries = entries.OrderBy(x =>
                {
                    int index = Array.IndexOf(_previewOrder.ToArray(), (uint)x.Definition.Id);
                    return index >= 0 ? index : int.MaxValue;
                }).ToList();
            }
            else
            {
                // Default sort "closest to completion": rows that have not reached their target
                // come first, then by the fraction still missing, then by title. For example, 90
                // of 100 leaves 0.1 and sorts before 5 of 10, which leaves 0.5; Math.Max(1, …)
                // keeps a zero target from dividing by zero.
                entries = _sort.SelectedIndex switch
                {
                    1 => entries.OrderByDescending(x => x.Progress.PacketTimeUtc).ToList(),
                    2 => entries.OrderBy(x => AchievementCatalog.Local(x.Step.Title)).ToList(),
                    _ => entries
                        .OrderBy(x => x.Progress.Count >= x.Step.Count ? 1 : 0)
                        .ThenBy(x => (double)Math.Max(0, x.Step.Count - (int)x.Progress.Count) / Math.Max(1, x.Step.Count))
                        .ThenBy(x => AchievementCatalog.Local(x.Step.Title))
                        .ToList()
                };
            }

            string found = Lang.Language == "en" ? "Achievements found" : "Найдено достижений";
            _summary.Text = $"{found}: {entries.Count}";
            // With no matches, the message depends on whether anything is tracked at all: an
            // empty-store hint, or a no-results hint when filters hide everything.
            if (entries.Count == 0)
            {
                _rows.Children.Add(new TextBlock
                {
                    Text = _store.TrackedCount == 0 ? Lang.L("achEmpty") : Lang.L("achNoResults"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush("Faint"),
                    Margin = new Thickness(12, 24, 12, 0),
                    FontSize = 14
                });
                return;
            }
            foreach (var entry in entries)
                _rows.Children.Add(Row(entry.Definition, entry.Progress, entry.Step));
        }

        /// <summary>
        /// Adds one header figure: a round icon badge spanning two rows, with the label above and
        /// the bold value below in the second column.
        /// </summary>
        private void AddStat(string icon, string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(2, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var badge = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = Brush("Field"),
                BorderBrush = Brush("Line"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = icon, FontSize = 13, Foreground = Brush("Accent"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            Grid.SetRowSpan(badge, 2);
            grid.Children.Add(badge);
            var labelText = new TextBlock { Text = label, FontSize = 11, Foreground = Brush("Dim"), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(labelText, 1);
            grid.Children.Add(labelText);
            var valueText = new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brush("Ink") };
            Grid.SetColumn(valueText, 1);
            Grid.SetRow(valueText, 1);
            grid.Children.Add(valueText);
            _stats.Children.Add(grid);
        }

        /// <summary>
        /// The pass flag only picks the tab icon; click handling and active styling are attached by
        /// the constructor and SetTabActive.
        /// </summary>
        private Button Tab(string text, bool pass)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(AchievementVisuals.Badge(AchievementVisuals.TabIcon(pass), 18, null));
            content.Children.Add(new TextBlock { Text = text, FontSize = 14, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return new Button
            {
                Content = content,
                MinWidth = 150,
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Background = Brush("Field"),
                Foreground = Brush("Ink"),
                BorderBrush = Brush("Line"),
                ToolTip = text
            };
        }

        /// <summary>
        /// Exactly one of the two tab buttons is styled active, following _passesTab.
        /// </summary>
        private void UpdateTabVisuals()
        {
            SetTabActive(_achievementTabButton, !_passesTab);
            SetTabActive(_passesTabButton, _passesTab);
        }

        /// <summary>
        /// Both view buttons only set _compact.IsChecked; clicking the button for the mode already
        /// active raises no Checked or Unchecked event, so no redraw happens.
        /// </summary>
        private Button ViewButton(string icon, bool compact)
        {
            var button = new Button
            {
                Content = icon,
                Width = 30,
                Height = 28,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 15,
                Background = Brush("Field"),
                Foreground = Brush("Ink"),
                BorderBrush = Brush("Line"),
                ToolTip = compact
                    ? (Lang.Language == "en" ? "Compact view" : "Компактный вид")
                    : (Lang.Language == "en" ? "List view" : "Список")
            };
            button.Click += (_, _) => _compact.IsChecked = compact;
            return button;
        }

        /// <summary>
        /// Builds one category chip. An empty value is the "all" chip, whose label is replaced by
        /// the word for "All"; the chip is styled selected when its value equals _selectedCategory.
        /// </summary>
        private Button CategoryChip(string text, string value)
        {
            if (value.Length == 0)
                text = Lang.Language == "en" ? "All" : "Все";
            // Preview mode shows fixed per-category counts; otherwise the count is the number of
            // tracked entries whose localized category equals the value, and every entry when the
            // value is empty.
            int count = _previewOrder != null
                ? value switch
                {
                    "" => 8,
                    "Рост" or "Progress" => 0,
                    "Испытание" or "Challenge" => 2,
                    "Исследование" or "Exploration" => 3,
                    "Столкновение" or "Dungeon" => 1,
                    "Resource" or "Ресурсы" => 2,
                    _ => 0
                }
                : _store.Entries(false).Count(x => value.Length == 0 || AchievementCatalog.Local(x.Item1.Category) == value);
            // The "all" chip asks for the icon of a fixed category name instead of an empty
            // string, although it draws a glyph and uses only the badge icon for real categories.
            string icon = AchievementVisuals.CategoryIcon(value.Length == 0 ? "Достижения" : value);
            bool selected = value == _selectedCategory;
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (value.Length == 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "▦",
                    FontSize = 16,
                    Foreground = selected ? new SolidColorBrush(Color.FromRgb(21, 24, 44)) : Brush("Faint"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            else
            {
                content.Children.Add(AchievementVisuals.Badge(icon, 18, null));
            }
            // Label and count are separated by three spaces and share one TextBlock, so a long
            // name trims both with a single ellipsis.
            string label = $"{text}   {count}";
            content.Children.Add(new TextBlock { Text = label, FontSize = 14, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label });
            var chip = new Button
            {
                Content = content,
                Height = 32,
                Padding = new Thickness(10, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = 14,
                Background = selected ? Brush("PageActive") : Brush("Field"),
                Foreground = selected ? new SolidColorBrush(Color.FromRgb(21, 24, 44)) : Brush("Ink"),
                BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(166, 182, 254)) : Brush("Line")
            };
            // Picking a category refreshes the filter combos, which resets subcategory and
            // location, before redrawing.
            chip.Click += (_, _) =>
            {
                _selectedCategory = value;
                RefreshFilterOptions();
                Draw();
            };
            return chip;
        }

        /// <summary>
        /// Shows one chip per subcategory of the selected category among tracked entries, plus an
        /// "All" chip; hidden on the passes tab, when no category is selected, or when fewer than
        /// two named subcategories exist.
        /// </summary>
        private void DrawSubcategoryChips()
        {
            _subChips.Children.Clear();
            if (_passesTab || _selectedCategory.Length == 0)
            {
                _subChips.Visibility = Visibility.Collapsed;
                return;
            }
            string[] subcategories = _store.Entries(false)
                .Where(x => AchievementCatalog.Local(x.Item1.Category) == _selectedCategory)
                .Select(x => AchievementCatalog.Subcategory(x.Item1))
                .ToArray();
            // Groups only non-empty names. For entries with subcategories A, A, B and empty, the
            // chips are All 4, A 2 and B 1, since the "All" count uses every entry including the
            // unnamed one.
            var groups = subcategories
                .Where(x => x.Length > 0)
                .GroupBy(x => x)
                .Select(g => (Name: g.Key, Count: g.Count()))
                .ToArray();
            if (groups.Length < 2)
            {
                _subChips.Visibility = Visibility.Collapsed;
                return;
            }
            _subChips.Visibility = Visibility.Visible;
            AddSubcategoryChip(Lang.Language == "en" ? "All" : "Все", "", subcategories.Length);
            foreach (var (name, count) in groups)
                AddSubcategoryChip(name, name, count);
        }

        /// <summary>
        /// Draws, for each pass track of the store's race, a title with the season, the level line,
        /// a progress bar, next-level reward chips, and the track's mission rows filtered by the
        /// search text.
        /// </summary>
        private void DrawPasses(string search)
        {
            AchievementDefinition[] tracks = _catalog.PassTracks(_store.Race).ToArray();
            if (tracks.Length == 0)
            {
                _rows.Children.Add(new TextBlock { Text = Lang.L("achPassEmpty"), FontSize = 14, Foreground = Brush("Faint"), Margin = new Thickness(12, 18, 12, 0) });
                return;
            }
            foreach (var track in tracks)
            {
                // Tracks with no stored progress, or whose current step can't be resolved, are
                // skipped without a placeholder.
                var progress = _store.Progress.GetValueOrDefault((uint)track.Id);
                if (progress == null)
                    continue;
                var step = AchievementCatalog.Current(track, progress.StepIndex);
                if (step == null)
                    continue;

                // Takes the digits between "_S" and "_" in the set name; for a set containing
                // "_S3_" the season is "3", and with no match the group is empty and a dash is
                // shown.
                string season = Regex.Match(track.Set, "_S(\\d+)_").Groups[1].Value;
                // Sets containing "EventPass" in any case use the event pass name, and all others
                // use the Daeva pass name.
                string name = Lang.L(track.Set.Contains("EventPass", StringComparison.OrdinalIgnoreCase) ? "achEventPassName" : "achDaevaPassName", season.Length == 0 ? "—" : season);
                var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 3) };
                title.Children.Add(AchievementVisuals.Badge("icon_battlepass", 28, null));
                title.Children.Add(new TextBlock { Text = name, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brush("Ink"), Margin = new Thickness(0, 0, 0, 3), VerticalAlignment = VerticalAlignment.Center });
                _rows.Children.Add(title);

                _rows.Children.Add(new TextBlock
                {
                    Text = Lang.L("achPassLevelInfo", progress.StepIndex + 1, progress.Count, step.Count),
                    FontSize = 13,
                    Foreground = Brush("Dim")
                });
                // Maximum is at least 1 so a zero target still makes a valid bar, and Value is
                // capped at the target so an overshooting count shows a full bar.
                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = Math.Max(1, step.Count),
                    Value = Math.Min((long)step.Count, progress.Count),
                    Height = 6,
                    Margin = new Thickness(0, 5, 0, 5)
                };
                bar.SetResourceReference(ForegroundProperty, "Accent");
                _rows.Children.Add(bar);

                var rewards = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
                // Rewards whose localized name is empty or whitespace are skipped; counts above 1
                // get a "×N" suffix.
                foreach (var reward in step.Rewards.Where(r => !string.IsNullOrWhiteSpace(AchievementCatalog.Local(new AchievementText(r.Ru, r.En)))))
                {
                    string label = AchievementCatalog.Local(new AchievementText(reward.Ru, reward.En)) + (reward.Count > 1 ? $" ×{reward.Count}" : "");
                    var chip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    var image = AchievementVisuals.Image(AchievementVisuals.RewardIcon(reward.Id));
                    if (image != null)
                        chip.Children.Add(new Image { Source = image, Width = 18, Height = 18, Margin = new Thickness(0, 0, 4, 0) });
                    chip.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = GoldBrush(), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 240, ToolTip = label });
                    rewards.Children.Add(new Border
                    {
                        Background = Brush("PanelSoft"),
                        BorderBrush = GoldBrush(),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(7),
                        Padding = new Thickness(5, 2, 6, 2),
                        Margin = new Thickness(0, 0, 4, 4),
                        Child = chip
                    });
                }
                // The "next level rewards" heading and chips are added only when at least one
                // reward survived the filter.
                if (rewards.Children.Count > 0)
                {
                    _rows.Children.Add(new TextBlock { Text = Lang.Language == "en" ? "Next level rewards" : "Награды следующего уровня", FontSize = 13, Foreground = GoldBrush() });
                    _rows.Children.Add(rewards);
                }

                // Each mission uses its first step as its goal; missions without progress or
                // without a step are dropped, and the search text matches the step title or
                // description.
                var missions = _catalog.PassMissions(track)
                    .Select(d => (Definition: d, Progress: _store.Progress.GetValueOrDefault((uint)d.Id), Step: d.Steps.FirstOrDefault()))
                    .Where(x => x.Progress != null && x.Step != null && (search.Length == 0
                        || AchievementCatalog.Local(x.Step.Title).Contains(search, StringComparison.CurrentCultureIgnoreCase)
                        || AchievementCatalog.Local(x.Step.Desc).Contains(search, StringComparison.CurrentCultureIgnoreCase)))
                    .ToArray();
                foreach (var mission in missions)
                    _rows.Children.Add(PassMission(mission.Definition, mission.Progress, mission.Step));
            }
        }

        /// <summary>
        /// Renders one pass mission as a three-column card: icon, text with goal and bar, and a
        /// state column showing either the completion time or the count with the amount left.
        /// </summary>
        private Border PassMission(AchievementDefinition d, AchievementProgress p, AchievementStep s)
        {
            bool done = p.MissionCompletedAtUtc.HasValue;
            string title = AchievementCatalog.Local(s.Title);
            string description = AchievementCatalog.Local(s.Desc);
            // The title is hidden when it's empty or equals the description after trimming and
            // ignoring case, so the same text is not shown twice.
            if (title.Length == 0 || string.Equals(title.Trim(), description.Trim(), StringComparison.CurrentCultureIgnoreCase))
                title = "";
            string goal = AchievementGoalText.WithoutCount(description, s.Count);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.Children.Add(AchievementVisuals.Badge(AchievementVisuals.Icon(d), 26, null));

            var text = new StackPanel { Margin = new Thickness(7, 0, 8, 0) };
            if (title.Length > 0)
                text.Children.Add(new TextBlock { Text = title, FontSize = 13.5, Foreground = Brush("Ink"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = title });
            text.Children.Add(new TextBlock { Text = goal, FontSize = 13, Foreground = Brush("Dim"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = description });
            text.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = Math.Max(1, s.Count),
                Value = Math.Min((long)s.Count, p.Count),
                Height = 4,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = done ? GoldBrush() : Brush("Accent"),
                Background = Brush("PanelSoft")
            });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var state = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // A mission counts as done only when it has a completion time, which is shown in local
            // time as hours and minutes.
            if (done)
            {
                state.Children.Add(new TextBlock { Text = "✓", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = GoldBrush(), HorizontalAlignment = HorizontalAlignment.Right });
                state.Children.Add(new TextBlock
                {
                    Text = p.MissionCompletedAtUtc.Value.ToLocalTime().ToString("HH:mm"),
                    FontSize = 13,
                    Foreground = GoldBrush(),
                    HorizontalAlignment = HorizontalAlignment.Right
                });
            }
            else
            {
                // The remaining amount is floored at zero; for example, a target of 10 with a
                // count of 12 shows 0 left rather than a negative number.
                string left = AchievementGoalText.Number(Math.Max(0, s.Count - (int)p.Count));
                state.Children.Add(new TextBlock { Text = AchievementGoalText.Number(p.Count) + " / " + AchievementGoalText.Number(s.Count), FontSize = 13, Foreground = Brush("Dim"), HorizontalAlignment = HorizontalAlignment.Right });
                state.Children.Add(new TextBlock { Text = Lang.Language == "en" ? left + " left" : "ещё " + left, FontSize = 13, Foreground = Brush("Dim"), HorizontalAlignment = HorizontalAlignment.Right });
            }
            Grid.SetColumn(state, 2);
            grid.Children.Add(state);

            return new Border
            {
                MinHeight = 60,
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(8),
                Background = Brush(done ? "PanelSoft" : "CardBrush"),
                BorderBrush = done ? GoldBrush() : Brush("Line"),
                BorderThickness = new Thickness(1),
                Child = grid
            };
        }

        /// <summary>
        /// Builds one achievement card, compact or full depending on _compact. The gold styling is
        /// keyed to claimable, which needs stored progress, a reached target and a step that is not
        /// the last.
        /// </summary>
        private Border Row(AchievementDefinition d, AchievementProgress p, AchievementStep s)
        {
            // The tracked flag comes from the store's progress map and drives whether a login hint
            // or real progress is shown.
            bool tracked = _store.Progress.ContainsKey((uint)d.Id);
            bool reached = tracked && p.Count >= s.Count;
            bool claimable = reached && p.StepIndex < d.Steps.Length - 1;
            string title = AchievementGoalText.WithStep(AchievementCatalog.Local(s.Title), s.Step);
            var titleText = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = claimable ? GoldBrush() : Brush("Ink"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = title };
            string loginHint = Lang.Language == "en" ? "Progress appears after login" : "Прогресс появится после входа в игру";

            if (_compact.IsChecked == true)
            {
                var compactGrid = new Grid();
                compactGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
                compactGrid.ColumnDefinitions.Add(new ColumnDefinition());
                compactGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
                compactGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                compactGrid.Children.Add(AchievementVisuals.Badge(AchievementVisuals.Icon(d), 30, null));
                Grid.SetColumn(titleText, 1);
                compactGrid.Children.Add(titleText);
                var counter = new TextBlock
                {
                    Text = tracked ? AchievementGoalText.Number(p.Count) + " / " + AchievementGoalText.Number(s.Count) : loginHint,
                    FontSize = tracked ? 13 : 10,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = claimable ? GoldBrush() : Brush("Dim"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(counter, 2);
                compactGrid.Children.Add(counter);
                var compactPin = new Button
                {
                    Content = AchievementVisuals.PinMark(14, p.Pinned),
                    Width = 27,
                    Height = 24,
                    Padding = new Thickness(0),
                    Background = Brush("PanelSoft"),
                    BorderBrush = Brush("Line"),
                    ToolTip = Lang.L("achPin")
                };
                // The pin button only toggles the pin in the store; this row is not rebuilt here.
                compactPin.Click += (_, _) => _store.TogglePin((uint)d.Id);
                Grid.SetColumn(compactPin, 3);
                compactGrid.Children.Add(compactPin);
                return new Border
                {
                    MinHeight = 43,
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 0, 3),
                    CornerRadius = new CornerRadius(8),
                    Background = Brush(claimable ? "PanelSoft" : "CardBrush"),
                    BorderBrush = claimable ? GoldBrush() : Brush("Line"),
                    BorderThickness = new Thickness(1),
                    Child = compactGrid
                };
            }

            var statusColumn = new StackPanel { Width = 150, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // The remaining amount is floored at zero, so overshooting counts show 0.
            string remaining = AchievementGoalText.Number(Math.Max(0, s.Count - (int)p.Count));
            string status = claimable
                ? (Lang.Language == "en" ? "Reward available in game" : "Награда доступна в игре")
                : (Lang.Language == "en" ? remaining + " remaining" : "Осталось " + remaining);
            // Untracked entries show the login hint in place of the status line.
            if (tracked)
                statusColumn.Children.Add(new TextBlock { Text = status, FontSize = 12, Foreground = claimable ? GoldBrush() : Brush("Dim"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = status });
            else
                statusColumn.Children.Add(new TextBlock { Text = loginHint, FontSize = 12, Foreground = Brush("Dim"), TextWrapping = TextWrapping.Wrap });

            var titleDock = new DockPanel();
            titleDock.Children.Add(titleText);
            string goal = AchievementGoalText.WithoutCount(AchievementCatalog.Local(s.Desc), s.Count);
            var goalText = new TextBlock { Text = goal, FontSize = 12, Foreground = Brush("Dim"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = AchievementCatalog.Local(s.Desc) };
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = Math.Max(1, s.Count),
                Value = Math.Min((long)s.Count, p.Count),
                Height = 5,
                MaxWidth = 320,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = claimable ? GoldBrush() : new SolidColorBrush(Color.FromRgb(102, 178, 244)),
                Background = new SolidColorBrush(Color.FromRgb(35, 58, 98))
            };

            var rewardChips = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // In preview mode the entry whose id sits at index 3 of _previewOrder is featured;
            // with fewer than four ids, ElementAtOrDefault yields 0 and is compared against the id
            // instead.
            bool featured = _previewOrder != null && d.Id == (int)_previewOrder.ElementAtOrDefault(3);
            // A featured row shows one fixed reward chip in place of its real rewards, and it
            // starts expanded further down.
            if (featured)
            {
                var kinah = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                kinah.Children.Add(new TextBlock { Text = "◉", FontSize = 17, Foreground = GoldBrush(), Margin = new Thickness(0, 0, 5, 0) });
                kinah.Children.Add(new TextBlock { Text = Lang.Language == "en" ? "Kinah × 2,000" : "Кинары × 2 000", FontSize = 13, Foreground = GoldBrush() });
                rewardChips.Children.Add(new Border
                {
                    Background = Brush("PanelSoft"),
                    BorderBrush = GoldBrush(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(6, 2, 8, 2),
                    Child = kinah
                });
            }
            // Rewards with no text in the current language are skipped; featured rows iterate
            // nothing here.
            foreach (var reward in (featured ? Enumerable.Empty<AchievementReward>() : s.Rewards)
                .Where(r => !string.IsNullOrWhiteSpace(Lang.Language == "en" ? r.En : r.Ru)))
            {
                string label = (Lang.Language == "en" ? reward.En : reward.Ru) + (reward.Count > 1 ? $" ×{reward.Count}" : "");
                string icon = AchievementVisuals.RewardIcon(reward.Id);
                var chip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var image = AchievementVisuals.Image(icon);
                if (image != null)
                    chip.Children.Add(new Image { Source = image, Width = 18, Height = 18, Margin = new Thickness(0, 0, 4, 0) });
                chip.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = GoldBrush(), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360, ToolTip = label });
                rewardChips.Children.Add(new Border
                {
                    Background = Brush("PanelSoft"),
                    BorderBrush = GoldBrush(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(5, 2, 6, 2),
                    Margin = new Thickness(0, 0, 4, 0),
                    Child = chip
                });
            }

            var textColumn = new StackPanel();
            textColumn.Children.Add(titleDock);
            textColumn.Children.Add(goalText);
            if (!tracked)
                textColumn.Children.Add(new TextBlock { Text = loginHint, FontSize = 12, Foreground = Brush("Dim"), Margin = new Thickness(0, 3, 0, 0) });

            var progressColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            progressColumn.Margin = new Thickness(8, 0, 16, 0);
            progressColumn.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The count line is shown even for untracked entries, while the bar below is added
            // only when progress is tracked.
            progressColumn.Children.Add(new TextBlock
            {
                Text = AchievementGoalText.Number(p.Count) + " / " + AchievementGoalText.Number(s.Count),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = claimable ? GoldBrush() : Brush("Faint")
            });
            if (tracked)
                progressColumn.Children.Add(bar);

            var pin = new Button
            {
                Content = AchievementVisuals.PinMark(22, p.Pinned),
                Width = 30,
                Height = 30,
                MinWidth = 30,
                MinHeight = 30,
                Padding = new Thickness(0),
                Background = Brush("PageBg"),
                BorderThickness = new Thickness(0),
                ToolTip = Lang.L("achPin")
            };
            pin.Click += (_, _) => _store.TogglePin((uint)d.Id);

            var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            // Seven columns: badge, text, progress, a flexible spacer that gets no child, status,
            // pin and expand. The star columns carry min and max widths so text and progress keep
            // readable sizes on very narrow or very wide windows.
            foreach (var (width, min, max) in new[]
            {
                (new GridLength(46), 0d, double.PositiveInfinity),
                (new GridLength(2, GridUnitType.Star), 160d, 460d),
                (new GridLength(1.6, GridUnitType.Star), 150d, 344d),
                (new GridLength(1, GridUnitType.Star), 0d, double.PositiveInfinity),
                (new GridLength(150), 0d, double.PositiveInfinity),
                (new GridLength(32), 0d, double.PositiveInfinity),
                (new GridLength(32), 0d, double.PositiveInfinity)
            })
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width, MinWidth = min, MaxWidth = max });
            }
            var badge = AchievementVisuals.Badge(AchievementVisuals.Icon(d), 36, null);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(badge);
            textColumn.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(textColumn, 1);
            grid.Children.Add(textColumn);
            Grid.SetColumn(progressColumn, 2);
            grid.Children.Add(progressColumn);
            Grid.SetColumn(statusColumn, 4);
            grid.Children.Add(statusColumn);
            Grid.SetColumn(pin, 5);
            grid.Children.Add(pin);

            // The heading counts the chips actually built, so a featured row reports 1 for its
            // fixed chip.
            string rewardsTitle = Lang.Language == "en" ? $"Rewards ({rewardChips.Children.Count})" : $"Награды ({rewardChips.Children.Count})";
            var details = new StackPanel();
            details.Children.Add(new TextBlock { Text = AchievementCatalog.Local(s.Desc), FontSize = 14, Foreground = Brush("Ink"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            details.Children.Add(new TextBlock { Text = rewardsTitle, FontSize = 13, Foreground = Brush("Dim"), Margin = new Thickness(0, 0, 0, 3) });
            details.Children.Add(rewardChips);
            // The condition and reward block starts collapsed, and PreparePreview looks for it by
            // this nesting.
            var rewards = new Border { Child = details, Margin = new Thickness(46, 4, 0, 6), Visibility = Visibility.Collapsed };

            var expandButton = new Button
            {
                Content = "⌄",
                Width = 30,
                Height = 30,
                MinWidth = 30,
                MinHeight = 30,
                Padding = new Thickness(0),
                FontSize = 22,
                Background = Brush("PageBg"),
                BorderThickness = new Thickness(0),
                Foreground = Brush("Dim"),
                ToolTip = Lang.Language == "en" ? "Condition and rewards" : "Условие и награды"
            };
            Grid.SetColumn(expandButton, 6);
            grid.Children.Add(expandButton);
            // Toggles the block and swaps the arrow glyph so it always reflects the current state.
            expandButton.Click += (_, _) =>
            {
                rewards.Visibility = rewards.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                expandButton.Content = rewards.Visibility == Visibility.Visible ? "⌃" : "⌄";
            };
            if (featured)
            {
                rewards.Visibility = Visibility.Visible;
                expandButton.Content = "⌃";
            }

            var body = new StackPanel();
            body.Children.Add(grid);
            body.Children.Add(rewards);
            // Only rows whose objective type is "UseEnvObj" and whose objective values mention
            // "HiddenCube" get the button that raises SmartLinkRequested with "cube".
            if (d.ObjType == "UseEnvObj" && d.ObjValues.Any(v => v.Contains("HiddenCube", StringComparison.OrdinalIgnoreCase)))
            {
                var cubeButton = new Button
                {
                    Content = Lang.L("achCubeArrow"),
                    Padding = new Thickness(9, 5, 9, 5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                cubeButton.Click += (_, _) => SmartLinkRequested?.Invoke("cube");
                body.Children.Add(cubeButton);
            }

            // The body is wrapped in an extra Grid, which is the card.Child that PreparePreview
            // casts to Grid when it searches for the reward block.
            var container = new Grid();
            container.Children.Add(body);
            return new Border
            {
                MinHeight = 56,
                Padding = new Thickness(10, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(8),
                Background = Brush(claimable ? "PageRowHover" : "PageRow"),
                BorderBrush = claimable ? GoldBrush() : Brush("PageLine"),
                BorderThickness = new Thickness(1),
                Child = container
            };
        }

        /// <summary>
        /// External refreshes go through RequestDraw, so they get the same hidden-state deferral
        /// and merging as store events.
        /// </summary>
        internal void RefreshProgress()
        {
            RequestDraw();
        }

        private System.Windows.Media.Brush Brush(string key)
        {
            // An unknown key, or a resource that isn't a Brush, falls back to white instead of
            // null.
            return TryFindResource(key) as System.Windows.Media.Brush ?? Brushes.White;
        }

        private static System.Windows.Media.Brush GoldBrush()
        {
            // Returns a new brush on every call, so each control gets its own instance.
            return new SolidColorBrush(Color.FromRgb(224, 174, 67));
        }

        private void SetTabActive(Button button, bool active)
        {
            // Tolerates a null button, which covers any call made before the tab buttons exist.
            if (button == null)
                return;
            button.Background = active ? Brush("PageActive") : Brush("Field");
            button.Foreground = active ? new SolidColorBrush(Color.FromRgb(21, 24, 44)) : Brush("Ink");
            button.BorderBrush = active ? new SolidColorBrush(Color.FromRgb(166, 182, 254)) : Brush("Line");
        }

        /// <summary>
        /// Adds one subcategory chip showing its count; it is styled selected when its value equals
        /// _selectedSubcategory, so the "All" chip with an empty value is selected when no
        /// subcategory is chosen.
        /// </summary>
        private void AddSubcategoryChip(string text, string value, int count)
        {
            bool selected = value == _selectedSubcategory;
            var chip = new Button
            {
                Content = new TextBlock { Text = $"{text}   {count}", FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
                Height = 28,
                Padding = new Thickness(10, 0, 12, 0),
                Margin = new Thickness(0, 0, 6, 6),
                Background = selected ? Brush("PageActive") : Brush("Field"),
                Foreground = selected ? new SolidColorBrush(Color.FromRgb(21, 24, 44)) : Brush("Ink"),
                BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(166, 182, 254)) : Brush("Line")
            };
            chip.Click += (_, _) =>
            {
                _selectedSubcategory = value;
                // The combo is synced under _buildingFilters so its handler doesn't overwrite the
                // value set just above; an empty value selects the "All subcategories" item at
                // index 0.
                _buildingFilters = true;
                _subcategory.SelectedItem = value.Length == 0 ? _subcategory.Items[0] : value;
                _buildingFilters = false;
                Draw();
            };
            _subChips.Children.Add(chip);
        }
    }
}
