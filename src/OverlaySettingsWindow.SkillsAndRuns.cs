/*
 * Builds pages of the overlay settings window by adding controls to _rows: the Assist Skills page
 * with class chips, an only-chosen switch, a search box and a two-column card grid; the
 * run-counter page with one row per boss; and rows of colour swatches. Each control's handler
 * writes its value into a settings object (AS, _config.Runs, O or M) and then calls Changed,
 * Refresh or Show(_section) so the page shows the new value. Static tables hold section keys,
 * personal setting names, fonts, palettes and option lists. The Get/Set pairs at the end turn
 * settings properties into the double, bool or string a control uses, inverting or splitting a
 * value where needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AionDropTracker.Services;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow : Window
{
    // The Assist Skills settings page — the in-game skill list with cooldown /
    // alert pills, filterable by class.
    private void AssistSkills()
    {
        // The first time the page opens, the chosen class is AS.Class, or "Gladiator" if AS.Class
        // is empty; after that, the class picked with a chip is kept.
        if (_assistClass.Length == 0) _assistClass = AS.Class.Length > 0 ? AS.Class : "Gladiator";
        var filters = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (string c in AssistData.Classes)
        {
            // The chip label key is built from the lower-cased class name, so "Gladiator" becomes
            // "osClass_gladiator". Only the chip that matches the current class starts checked.
            var chip = new ToggleButton { Content = L("osClass_" + c.ToLowerInvariant()), IsChecked = _assistClass == c, Margin = new Thickness(0, 0, 6, 4) };
            chip.SetResourceReference(StyleProperty, "Pill");
            // Each foreach pass captures its own c, so every chip sets its own class. Refresh and
            // then Show(_section) run so the other chips uncheck.
            chip.Click += (_, _) => { _assistClass = c; Refresh(); Show(_section); };
            filters.Children.Add(chip);
        }
        _rows.Children.Add(filters);
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var only = new CheckBox { IsChecked = _assistOnlyChosen,
            Content = Label(L("caOnlyChosen"), 12.5, "Ink"), VerticalAlignment = VerticalAlignment.Center };
        only.SetResourceReference(StyleProperty, "Switch");
        // This uses Click rather than Checked, so the handler runs only when the user clicks, not
        // when IsChecked is set in the initializer.
        only.Click += (_, _) => { _assistOnlyChosen = only.IsChecked == true; Refresh(); Show(_section); };
        DockPanel.SetDock(only, Dock.Right);
        bar.Children.Add(only);
        var search = new System.Windows.Controls.TextBox { Text = _assistSearch, Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(8, 5, 8, 5), BorderThickness = new Thickness(1), ToolTip = L("caSearch") };
        search.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Field");
        search.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Ink");
        search.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Line");
        search.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
        // Cards grid — filled by Refresh() in place, so typing keeps the
        // search box (and its focus) alone.
        var grid = _assistGrid = new UniformGrid { Columns = 2 };
        // Typing calls only Refresh, whereas the chip and switch handlers also call
        // Show(_section).
        search.TextChanged += (_, _) => { _assistSearch = search.Text; Refresh(); };
        bar.Children.Add(search);
        _rows.Children.Add(bar);
        var legend = Label(L("caLegend"), 11.5, "Faint");
        legend.TextWrapping = TextWrapping.Wrap;
        legend.Margin = new Thickness(0, 0, 0, 8);
        _rows.Children.Add(legend);
        // Refresh runs once before the grid is added to _rows, so the grid is last on the page,
        // below the legend.
        Refresh();
        _rows.Children.Add(grid);
    }

    // One skill card — accent edge, pills for the enabled features.
    private Border SkillCard(AssistData.Skill s)
    {
        // When the skill has no entry in AS.Skills, set is default. It is only read behind
        // "tracked &&", so both pills start off for such a skill.
        bool tracked = AS.Skills.TryGetValue(s.Id, out var set);
        var card = new Border { Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(3, 1, 1, 1) };
        card.SetResourceReference(Border.BackgroundProperty, "Field");
        // The thick left edge is teal for a tracked skill. Otherwise it is grey at alpha 0x40,
        // about a quarter opaque.
        card.BorderBrush = new SolidColorBrush(tracked ? Color.FromRgb(94, 224, 208) : Color.FromArgb(0x40, 127, 138, 168));
        var grid = new DockPanel();
        // The icon comes from EventIcons.Skill first and falls back to _icons?.SkillOf. If both
        // give null, no icon is added and the text column takes the full width.
        if ((EventIcons.Skill(s.Icon) ?? _icons?.SkillOf(s.Icon)) is { } img)
        {
            var icon = new Image { Source = img, Width = 36, Height = 36, Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(icon, Dock.Left);
            grid.Children.Add(icon);
        }
        var feats = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The pill setters write through AS.Settings(s.Id) rather than the set captured above,
        // because set is default for an untracked skill.
        feats.Children.Add(Pill("caCdPill", tracked && set.Cooldown, v => AS.Settings(s.Id).Cooldown = v));
        feats.Children.Add(Pill("caAlertPill", tracked && set.Alert, v => AS.Settings(s.Id).Alert = v));
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = Label(s.Name, 13, "Ink"); title.FontWeight = System.Windows.FontWeights.SemiBold; title.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(title);
        // The subtitle is the cooldown text when Cd > 0 (for example Cd 30 gives L("caCd", 30))
        // and the no-cooldown text otherwise. " · " and the stigma label are added for stigma
        // skills.
        info.Children.Add(Label((s.Cd > 0 ? L("caCd", s.Cd) : L("caNoCd")) + (s.Stigma ? " · " + L("caStigma") : ""), 11, "Faint"));
        feats.Margin = new Thickness(-6, 6, 0, 0);
        feats.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        info.Children.Add(feats);
        grid.Children.Add(info);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// The run-counter page: three global switches, then one row per boss with an on switch, a
    /// target slider, a reset button and a remove button.
    /// </summary>
    private void Runs()
    {
        var rc = _config.Runs;
        Switch("rcOn", "rcOnD", () => rc.On, v => rc.On = v);
        Switch("rcAuto", "rcAutoD", () => rc.AutoReset, v => rc.AutoReset = v);
        Switch("rcOverlay", "rcOverlayD", () => rc.OnOverlay, v => rc.OnOverlay = v);
        // With no bosses, a wrapped hint and a separator are shown and the method returns before
        // the boss loop.
        if (rc.Bosses.Count == 0)
        {
            var empty = Label(L("rcEmpty"), 12.5, "Faint");
            empty.TextWrapping = TextWrapping.Wrap;
            empty.Margin = new Thickness(0, 14, 0, 14);
            _rows.Children.Add(empty);
            Line();
            return;
        }
        foreach (var b in rc.Bosses)
        {
            var g = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var head = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var name = Label(b.Name, 13.5, "Ink");
            name.FontWeight = System.Windows.FontWeights.SemiBold;
            head.Children.Add(name);
            // The count line is built once from b.Count and b.Target when the page is drawn.
            head.Children.Add(Label(L("rcCount", b.Count, b.Target), 11.5, "Faint"));
            var on = new CheckBox { IsChecked = b.On };
            on.Content = head;
            on.SetResourceReference(StyleProperty, "Switch");
            // Only b.On and Changed are touched here. The switch already shows the new state, so
            // the page is not redrawn.
            on.Click += (_, _) => { b.On = on.IsChecked == true; Changed(); };
            g.Children.Add(on);
            // The slider snaps to whole numbers from 0 to 50. Value is set in the initializer
            // before the ValueChanged handler is attached, so building the row does not call
            // Changed.
            var target = new Slider { Minimum = 0, Maximum = 50, TickFrequency = 1, IsSnapToTickEnabled = true, Value = b.Target, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 12, 0), ToolTip = L("rcTarget") };
            // Dragging the slider updates b.Target, but the count label built above keeps its old
            // target until the page is redrawn.
            target.ValueChanged += (_, _) => { b.Target = (int)target.Value; Changed(); };
            Grid.SetColumn(target, 1);
            g.Children.Add(target);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Reset sets the count to 0 and calls Show(_section), because the count label holds
            // the old number.
            actions.Children.Add(Small(L("rcReset"), () => { b.Count = 0; Changed(); Show(_section); }));
            // The removal runs in a click handler after this loop has finished, so changing
            // rc.Bosses does not break the enumeration. Show(_section) then redraws the page
            // without the row.
            actions.Children.Add(Small("✕", () => { rc.Bosses.Remove(b); Changed(); Show(_section); }));
            Grid.SetColumn(actions, 2);
            g.Children.Add(actions);
            _rows.Children.Add(g);
            Line();
        }
    }

    // A row of colour chips bound to one colour setting.
    private void Swatches(string title, string hint, string[] colours, Func<string> get, Action<string> set)
    {
        // The chips dock on the right, and the title and hint text fill the rest of the row.
        var row = new DockPanel();
        var chips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(chips, Dock.Right);
        FillChips();
        // Redrawn on every pick, so the ring moves to the chosen colour.
        void FillChips()
        {
            chips.Children.Clear();
            foreach (var hex in colours)
            {
                // The comparison ignores case, so a stored "#a7f3d0" still marks the "#A7F3D0"
                // chip as chosen.
                var chosen = string.Equals(get(), hex, StringComparison.OrdinalIgnoreCase);
                // The chosen chip gets a 2-unit border and the Accent brush. The other chips get a
                // 1-unit border and the Line brush.
                var chip = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(chosen ? 2 : 1), Cursor = System.Windows.Input.Cursors.Hand, Background = (Brush)new BrushConverter().ConvertFromString(hex)!, ToolTip = hex };
                chip.SetResourceReference(Border.BorderBrushProperty, chosen ? "Accent" : "Line");
                // A pick saves the colour, calls Changed and rebuilds all chips, because a chip's
                // border is fixed when the chip is created.
                chip.MouseLeftButtonDown += (_, _) => { set(hex); Changed(); FillChips(); };
                chips.Children.Add(chip);
            }
        }
        row.Tag = "color:" + title;
        // The same "color:" + title key tags the row and registers the getter, setter and chip
        // panel in _bindings. Two Swatches rows with the same title would share one key.
        _bindings.Add("color:" + title, get, set, chips, null);
        row.Children.Add(chips);
        row.Children.Add(Text(title, hint, false));
        _rows.Children.Add(row);
        Line();
    }

    /// <summary>
    /// Twenty-two settings section keys.
    /// </summary>
    private static readonly string[] Sections =
    {
        "character", "bossPanel", "party", "other", "combat", "data", "colors", "panel",
        "size", "farm", "general", "optimize", "alerts", "bosses", "runs", "cubes",
        "backup", "assist", "pets", "blackMarket", "achievements", "map",
    };

    /// <summary>
    /// Twelve setting names, among them panel and map positions and sizes.
    /// </summary>
    private static readonly string[] Personal =
    {
        "Places", "PvpPlaces", "PanelLeft", "PanelTop", "PanelWidth", "PanelHeight",
        "BestBossDps", "Msq", "PvpMode", "LootPinned", "MapLeft", "MapTop",
    };

    /// <summary>
    /// Its signature matches EventHandler, so it can be attached to an event. Opacity animates from
    /// its current value to 1 over 160 ms, easing out.
    /// </summary>
    private void FadeIn(object? sender, EventArgs e) => BeginAnimation(OpacityProperty,
        new DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });

    /// <summary>
    /// Font family names offered by name.
    /// </summary>
    private static readonly string[] GalleryFonts =
    {
        "Segoe UI", "Segoe UI Variable Display", "Bahnschrift",
        "Cascadia Code", "Consolas",
        "Georgia", "Trebuchet MS", "Verdana", "Tahoma", "Calibri",
        "Candara", "Corbel", "Constantia", "Franklin Gothic Medium",
        "Palatino Linotype", "Gabriola", "Comic Sans MS", "Impact",
    };

    /// <summary>
    /// Each palette pairs a localisation key with colour entries, and each entry pairs a name key
    /// with a hex value.
    /// </summary>
    private static readonly (string Key, (string Key, string Hex)[] Colors)[] Palettes =
    {
        ("osPal_pastel", new[] {
            ("osC_mint", "#A7F3D0"), ("osC_sky", "#A6E8FD"), ("osC_lavender", "#C4B5FD"),
            ("osC_rose", "#FBCFE8"), ("osC_vanilla", "#FDE68A"),
            ("osC_peach", "#FDA674"),
            ("osC_ice", "#CCFBF1"), ("osC_sage", "#BBF7D0"), ("osC_lime", "#D9F99D"),
            ("osC_mist", "#CFFAFE"), ("osC_babyblue", "#BFDBFE"), ("osC_periwinkle", "#C7D2FE"),
            ("osC_lilac", "#DDD6FE"), ("osC_orchid", "#E9D5FF"),
            ("osC_candy", "#F9A8D4"), ("osC_pinkmilk", "#FFE4E6"), ("osC_blush", "#FECACA"),
            ("osC_apricot", "#FED7AA"), ("osC_lemon", "#FEF3C7"),
            ("osC_dew", "#DCFCE7"), ("osC_applemint", "#86EFAC"), ("osC_soda", "#99F6E4"),
            ("osC_silk", "#A5F3FC"), ("osC_fogblue", "#DBEAFE"), ("osC_indigo", "#A5B4FC"),
            ("osC_plum", "#F0ABFC"), ("osC_cherry", "#FDE2E8"), ("osC_coral", "#FDA4AF"),
            ("osC_cream", "#FEF08A"), ("osC_spring", "#BEF264"), ("osC_lagoon", "#B2F5EA"),
        }),
        ("osPal_clear", new[] {
            ("osC_water", "#22D3EE"), ("osC_blue", "#60A5FA"), ("osC_violet", "#A78BFA"),
            ("osC_rosebright", "#F472B6"), ("osC_gold", "#FACC15"), ("osC_emerald", "#34D399"),
        }),
        ("osPal_dark", new[] {
            ("osC_cyan", "#67E8F9"), ("osC_lightblue", "#38BDF8"), ("osC_indigoblue", "#818CF8"),
            ("osC_purple", "#C084FC"), ("osC_magenta", "#F0ABFC"), ("osC_amber", "#FBBF24"),
        }),
        ("osPal_status", new[] {
            ("osC_ok", "#7FE39A"), ("osC_warn", "#FFB45A"), ("osC_danger", "#FF6F6F"),
            ("osC_info", "#7FD0FF"), ("osC_white", "#FFFFFF"),
        }),
    };

    // Where each kind of colour is used.
    private static readonly (string Key, string HintKey)[] PaletteTargets =
    {
        ("name", "osPt_name"), ("dps", "osPt_dps"), ("share", "osPt_share"),
        ("damage", "osPt_damage"), ("boss", "osPt_boss"), ("bar", "osPt_bar"),
    };

    /// <summary>
    /// Fixed option lists: six lead values from 1 to 30 and seven sound names.
    /// </summary>
    private static readonly int[] LeadChoices = { 1, 3, 5, 10, 15, 30 };
    private static readonly string[] Sounds = { "chime", "bell", "ping", "default", "shugo-festival", "boss-gong", "rift-portal" };

    /// <summary>
    /// Numeric setters truncate the double with an int cast, so a slider value of 7.9 is stored as
    /// 7.
    /// </summary>
    private double GetDpsRows() => O.DpsRows;
    private void SetDpsRows(double v) => O.DpsRows = (int)v;
    /// <summary>
    /// The control shows "hide" while the setting stores "show", so both directions negate the
    /// value.
    /// </summary>
    private bool GetHideOtherPlayers() => !O.ShowOtherPlayers;
    private void SetHideOtherPlayers(bool v) => O.ShowOtherPlayers = !v;
    private bool GetPinOwnTop() => M.PinOwnTop;
    private void SetPinOwnTop(bool v) => M.PinOwnTop = v;
    private string GetNameMode() => M.NameMode;
    private void SetNameMode(string v) => M.NameMode = v;
    private bool GetShowClassIcon() => M.ShowClassIcon;
    private void SetShowClassIcon(bool v) => M.ShowClassIcon = v;
    private bool GetShowPartyCp() => O.ShowPartyCp;
    private void SetShowPartyCp(bool v) => O.ShowPartyCp = v;
    private string GetBarScale() => M.BarScale;
    private void SetBarScale(string v) => M.BarScale = v;
    private bool GetShowOwnClassIcon() => O.ShowOwnClassIcon;
    private void SetShowOwnClassIcon(bool v) => O.ShowOwnClassIcon = v;
    private bool GetShowServerLine() => O.ShowServerLine;
    private void SetShowServerLine(bool v) => O.ShowServerLine = v;
    private bool GetShowOwnClass() => O.ShowOwnClass;
    private void SetShowOwnClass(bool v) => O.ShowOwnClass = v;
    private bool GetShowNetworkBars() => O.ShowNetworkBars;
    private void SetShowNetworkBars(bool v) => O.ShowNetworkBars = v;
    private bool GetShowAetherEnergy() => O.ShowAetherEnergy;
    private void SetShowAetherEnergy(bool v) => O.ShowAetherEnergy = v;
    private bool GetShowPlayerCp() => O.ShowPlayerCp;
    private void SetShowPlayerCp(bool v) => O.ShowPlayerCp = v;
    private bool GetShowShugoKeys() => O.ShowShugoKeys;
    private void SetShowShugoKeys(bool v) => O.ShowShugoKeys = v;
    private bool GetShowHiddenCubeKeys() => O.ShowHiddenCubeKeys;
    private void SetShowHiddenCubeKeys(bool v) => O.ShowHiddenCubeKeys = v;
    /// <summary>
    /// Element toggles read through O.Showing(key) but write O.Shown[key] directly. Assigning
    /// through the dictionary indexer adds the key or replaces its value.
    /// </summary>
    private bool GetShowFieldBoss() => O.Showing("element-fieldboss");
    private void SetShowFieldBoss(bool v) => O.Shown["element-fieldboss"] = v;
    private bool GetShowRift() => O.Showing("element-rift");
    private void SetShowRift(bool v) => O.Shown["element-rift"] = v;
    private bool GetShowShugo() => O.Showing("element-shugo");
    private void SetShowShugo(bool v) => O.Shown["element-shugo"] = v;
    private bool GetShowBossPanel() => O.ShowBossPanel;
    private void SetShowBossPanel(bool v) => O.ShowBossPanel = v;
    private bool GetBossIcon() => M.BossIcon;
    private void SetBossIcon(bool v) => M.BossIcon = v;
    private bool GetBossName() => M.BossName;
    private void SetBossName(bool v) => M.BossName = v;
    private bool GetShowHp() => O.Showing("element-hp");
    private void SetShowHp(bool v) => O.Shown["element-hp"] = v;
    private bool GetBossHpNumbers() => M.BossHpNumbers;
    private void SetBossHpNumbers(bool v) => M.BossHpNumbers = v;
    private bool GetBossHpPercent() => M.BossHpPercent;
    private void SetBossHpPercent(bool v) => M.BossHpPercent = v;
    private double GetBossBarHeight() => M.BossBarHeight;
    private void SetBossBarHeight(double v) => M.BossBarHeight = (int)v;
    private bool GetBossFightTime() => M.BossFightTime;
    private void SetBossFightTime(bool v) => M.BossFightTime = v;
    private bool GetBossHpWindow() => O.BossHpWindow;
    private void SetBossHpWindow(bool v) => O.BossHpWindow = v;
    /// <summary>
    /// NeverCombatView takes precedence over PreferCombatView. "off" sets only Never, "always" sets
    /// only Prefer, and any other string clears both, which reads back as "standard".
    /// </summary>
    private string GetCombatView() => O.NeverCombatView ? "off" : (O.PreferCombatView ? "always" : "standard");
    private void SetCombatView(string v) { O.NeverCombatView = v == "off"; O.PreferCombatView = v == "always"; }
    /// <summary>
    /// Like the other numeric setters, this stores the slider value truncated to a whole number of
    /// seconds.
    /// </summary>
    private double GetFightInfoSeconds() => O.FightInfoSeconds;
    private void SetFightInfoSeconds(double v) => O.FightInfoSeconds = (int)v;
    private bool GetFightInfoAlways() => O.FightInfoAlways;
}
