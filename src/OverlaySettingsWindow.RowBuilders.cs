/*
 * Builds the overlay settings rows in code. Each row builder adds its controls to _rows and then a
 * divider from Line(), and registers a get/set pair with _bindings under a prefixed id such as
 * "switch:", "slider:" or "choice:". Editing a control writes through the setter and calls
 * Changed(). Group and Nav fill the side navigation, whose radio items call Show to rebuild the
 * chosen section. ShareRow moves settings in and out as a text code, ResetAll and ResetAppearance
 * restore defaults while keeping overlay activation and placement, and two static self-tests check
 * these contracts by driving the controls directly.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Modern settings sheet for overlay visibility and appearance, grouped with the side-nav.</summary>
internal sealed partial class OverlaySettingsWindow : Window
{
    /// <summary>
    /// Adds a titled row with a code box and Export/Import buttons. Export passes kind and the
    /// export() result through Pack into the box and tries the clipboard. Import hands the trimmed
    /// text to the import delegate, whose false result means the code was rejected and nothing was
    /// applied.
    /// </summary>
    private void ShareRow(string title, string hint, string kind, Func<object> export, Func<string, bool> import)
    {
        var block = new StackPanel { Margin = new(0, 10, 0, 10) };
        block.Children.Add(Text(title, hint));
        var row = new DockPanel { Margin = new(0, 2, 0, 0) };
        var status = Label("", 11.5, "Faint");
        // NoWrap keeps a long code on a single line inside the box rather than growing the row's
        // height.
        var code = new TextBox { Padding = new(8, 5, 8, 5), BorderThickness = new(1), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 11.5, TextWrapping = TextWrapping.NoWrap, ToolTip = Lang.L("osCodeTip") };
        code.SetResourceReference(BackgroundProperty, "Field");
        code.SetResourceReference(ForegroundProperty, "Ink");
        code.SetResourceReference(BorderBrushProperty, "Line");
        code.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Small(Lang.L("osExport"), () =>
        {
            code.Text = Pack(kind, export());
            // If clipboard access throws, the packed code is still in the box, and the status says
            // it is ready rather than copied.
            try { Clipboard.SetText(code.Text); status.Text = Lang.L("osCodeCopied"); }
            catch { status.Text = Lang.L("osCodeReady"); }
        }));
        buttons.Children.Add(Small(Lang.L("osImport"), () =>
        {
            var value = code.Text.Trim();
            // A blank box falls back to the clipboard text and echoes it into the box. If reading
            // the clipboard throws, value stays empty and the empty string still reaches import.
            if (value.Length == 0) try { value = Clipboard.GetText().Trim(); code.Text = value; } catch { }
            if (!import(value)) { status.Text = Lang.L("osImportBad"); return; }
            // After a successful import, Changed() runs and Show(_section) rebuilds the current
            // section so every control reads the imported values.
            Changed();
            Show(_section);
        }));
        // The buttons are docked right and added before the code box, so the box is the
        // DockPanel's last child and fills the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(code);
        block.Children.Add(row);
        status.Margin = new(2, 5, 0, 0);
        block.Children.Add(status);
        _rows.Children.Add(block);
        Line();
    }

    /// <summary>
    /// Does nothing unless the confirmation dialog is accepted. Otherwise it resets the appearance
    /// of O, resets copy-assist from a fresh instance, restores the fixed cube defaults, saves
    /// through Changed() and redraws the section.
    /// </summary>
    private void ResetAll()
    {
        if (!ConfirmWindow.Ask(this, Lang.L("osResetAll"), Lang.L("settingsResetConfirm"))) return;
        ResetAppearance(O);
        CopyAssist(new(), true);
        _config.CubesAccepted = false;
        _config.CubeSound = true; _config.CubeVolume = 50; _config.CubeArrow = true;
        Changed();
        Show(_section);
    }

    /// <summary>"Reset to defaults" must not deactivate the tracker overlays: the farm and dps visibility,
    /// declared placement, panel bounds, PvP/ordinary mode and loot pin carry over; every other
    /// writable property returns to its default.</summary>
    internal static void ResetAppearance(OverlaySettings settings)
    {
        // Shown is not on the keep list, so the farm and dps flags are read first and written into
        // the defaults before the copy, which carries them back over.
        bool farmShown = settings.Showing("farm");
        bool dpsShown = settings.Showing("dps");
        // Entries are matched against reflected property names. A property renamed without
        // updating this list would start being reset.
        string[] keep = ["Places", "PvpPlaces", "PanelLeft", "PanelTop", "PanelWidth", "PanelHeight", "BestBossDps", "Msq", "Locked", "PvpMode", "OrdinaryMode",
            "LootPinned"];
        var defaults = new OverlaySettings();
        // The fresh instance goes through MigrateApprovedLayout before any value is copied, so
        // settings receives the migrated form of the defaults.
        defaults.MigrateApprovedLayout();
        defaults.Shown["farm"] = farmShown;
        defaults.Shown["dps"] = dpsShown;
        // Only properties with a setter that are not kept are overwritten. For example, PanelLeft
        // 123 survives, while ShowHiddenCubeKeys true takes the default from the fresh instance.
        foreach (var property in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite && !keep.Contains(p.Name)))
            property.SetValue(settings, property.GetValue(defaults));
    }

    /// <summary>Offline contract proof for the achievement settings switches and the reward hover block.</summary>
    internal static void AchievementSettingsSelfTest()
    {
        var config = new AppearanceConfig { Transient = true };
        // The window is built but never shown, and it is closed in the finally block even when an
        // assertion throws.
        var settings = new OverlaySettingsWindow(config, null);
        try
        {
            // The loop below treats every binding as an achievement switch, so the test relies on
            // _bindings holding only this section's controls after Show.
            settings.Show("achievements");
            if (config.Overlay.ShowAchievementsInOverlay || config.Alerts.ShowBattlePasses
                || !config.Alerts.AchievementAlerts || !config.Alerts.BattlePassAlerts || config.Alerts.AchievementNotifyMode != "all")
                throw new Exception("Achievement overlay settings defaults changed from the current behaviour");
            string[] requiredSwitches =
            [
                "switch:achOverlaySetting", "switch:achShowPassesSetting",
                "switch:achAlertsSetting", "switch:achPassAlertsSetting"
            ];
            foreach (var id in requiredSwitches)
                if (!settings._bindings.All.Any(binding => binding.Id == id)) throw new Exception($"Achievement settings switch missing: {id}");
            // Setting IsChecked alone does not raise Click, and Switch writes through set only in
            // its Click handler. So each switch is flipped and then clicked, after which Read must
            // report the negated value.
            foreach (var binding in settings._bindings.All)
            {
                bool before = (bool)binding.Read()!;
                if (binding.Control is not CheckBox switchControl) throw new Exception($"Achievement switch is not a checkbox: {binding.Id}");
                switchControl.IsChecked = !before;
                switchControl.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (!Equals(binding.Read(), !before)) throw new Exception($"Achievement setting is not wired: {binding.Id}");
            }
            // Single throws if _rows holds no ComboBox or more than one directly, so the section
            // must keep exactly one notification-mode combo.
            var notificationMode = settings._rows.Children.OfType<ComboBox>().Single();
            // The test expects index 3 of that combo to write "claimable" through its selection
            // handler.
            notificationMode.SelectedIndex = 3;
            if (config.Alerts.AchievementNotifyMode != "claimable") throw new Exception("Achievement notification mode is disconnected");
            // Round-trips the config through JSON with AppearanceConfig.Json. After the flips, the
            // expected values are overlay true, passes true, alerts false, pass alerts false and
            // mode "claimable", each the inverse of the checked defaults.
            var reloaded = JsonSerializer.Deserialize<AppearanceConfig>(
                JsonSerializer.Serialize(config, AppearanceConfig.Json), AppearanceConfig.Json)
                ?? throw new Exception("Achievement settings did not reload");
            if (!reloaded.Overlay.ShowAchievementsInOverlay || !reloaded.Alerts.ShowBattlePasses || reloaded.Alerts.AchievementAlerts || reloaded.Alerts.BattlePassAlerts || reloaded.Alerts.AchievementNotifyMode != "claimable")
                throw new Exception($"Achievement settings persistence round-trip failed: overlay={reloaded.Overlay.ShowAchievementsInOverlay}, passes={reloaded.Alerts.ShowBattlePasses}, alerts={reloaded.Alerts.AchievementAlerts}, passAlerts={reloaded.Alerts.BattlePassAlerts}, mode={reloaded.Alerts.AchievementNotifyMode}");
            var target = new Border();
            var hover = AchievementNotifications.AttachRewardHover(target, "Test goal", ["Reward ×2"]);
            // The hover must be installed as the target's tooltip, anchored to it below, and hold
            // a Border whose StackPanel shows the reward text.
            if (!ReferenceEquals(target.ToolTip, hover) || !ReferenceEquals(hover.PlacementTarget, target) || hover.Placement != PlacementMode.Bottom
                || hover.Content is not Border hoverBlock || hoverBlock.Child is not StackPanel blockContent
                || !blockContent.Children.OfType<TextBlock>().Any(text => text.Text.Contains("Reward ×2", StringComparison.Ordinal)))
                throw new Exception("Achievement reward hover block content/placement failed");
            var workArea = SystemParameters.WorkArea;
            // The host sits five pixels inside the work area's bottom-right corner, so the opened
            // hover has to cope with the screen edge.
            var host = new Window { Width = 120, Height = 42, WindowStyle = WindowStyle.None, ShowInTaskbar = false, Left = workArea.Right - 125, Top = workArea.Bottom - 48, Content = target };
            host.Show();
            host.UpdateLayout();
            double anchorWidth = target.ActualWidth, anchorHeight = target.ActualHeight;
            hover.IsOpen = true;
            // Let the popup's own layout pass complete; measured dimensions must retain the row's bounds.
            host.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate { }));
            // Passes only if the popup is still open, the anchor kept its measured size within
            // half a pixel, and the hover's size is positive and no larger than the work area.
            if (!hover.IsOpen || Math.Abs(target.ActualWidth - anchorWidth) > .5 || Math.Abs(target.ActualHeight - anchorHeight) > .5
                || hover.ActualWidth <= 0 || hover.ActualWidth > workArea.Width || hover.ActualHeight <= 0 || hover.ActualHeight > workArea.Height)
                throw new Exception("Achievement reward hover exceeded available bounds or changed its anchor row");
            hover.IsOpen = false;
            host.Close();
            Console.WriteLine("Achievement overlay settings and reward hover PASSED: four persisted switches, notification mode, stable row bounds and screen-sized hover block");
        }
        finally
        {
            settings.Close();
        }
    }

    /// <summary>Headless assertion of the reset contract over every combination of the farm, dps and
    /// ordinary-mode decisions.</summary>
    internal static void ResetAppearanceSelfTest()
    {
        // Three nested loops cover all eight combinations of farm, dps and ordinary-mode values.
        foreach (bool farm in new[] { false, true }) foreach (bool dps in new[] { false, true }) foreach (bool ordinary in new[] { false, true })
        {
            // Each pass sets a known position and deliberately non-default visuals, so a reset
            // that misses either one is detected.
            var before = new OverlaySettings { PanelLeft = 123, PanelTop = 456, OrdinaryMode = ordinary };
            before.Shown["farm"] = farm; before.Shown["dps"] = dps; before.ShowHiddenCubeKeys = true;
            before.Meter.NameFontSize = 20;
            ResetAppearance(before);
            // Visibility, ordinary mode and PanelLeft/PanelTop must come through unchanged. The
            // visuals must land on the expected defaults: hidden cube keys off, meter fonts 16 and
            // idle info font 14.
            if (before.Showing("farm") != farm || before.Showing("dps") != dps || before.OrdinaryMode != ordinary
                || before.ShowHiddenCubeKeys
                || before.Meter.NameFontSize != 16 || before.Meter.FontSize != 16
                || before.IdleInfoFontSize != 14 || before.PanelLeft != 123 || before.PanelTop != 456)
                throw new Exception("Appearance reset changed overlay activation/placement or missed new defaults");
        }
        Console.WriteLine("Appearance reset PASSED: activation and placement remain unchanged; model visual defaults applied");
    }

    private static TextBlock Label(string text, double size, string brush)
    {
        var label = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        // A resource reference rather than a fixed brush, so the colour follows later changes to
        // the named theme resource.
        label.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return label;
    }

    private static Border Card(Thickness padding)
    {
        var card = new Border { CornerRadius = new(13), BorderThickness = new(1), Padding = padding };
        card.SetResourceReference(Border.BackgroundProperty, "PanelSoft");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        return card;
    }

    /// <summary>Side-nav group heading; the farm group is highlighted.</summary>
    private void Group(string key)
    {
        // Only the "settingsFarmGroup" key gets the larger, semibold accent heading. Every other
        // group uses the faint 11-point style.
        bool farm = key == "settingsFarmGroup";
        var heading = Label(Lang.L(key), farm ? 12 : 11, farm ? "Accent" : "Faint");
        if (farm) heading.FontWeight = FontWeights.SemiBold;
        // The first heading in an empty nav gets a 6-pixel top margin, and later ones get 12 to
        // separate the groups.
        heading.Margin = new(10, _nav.Children.Count == 0 ? 6 : 12, 0, 4);
        _nav.Children.Add(heading);
    }

    private void Nav(string section, string glyph, string key)
    {
        // All items share one GroupName, so checking one unchecks the rest. Uid carries the
        // section id that the Checked handler passes to Show.
        var item = new RadioButton { Uid = section, Tag = glyph, Content = Lang.L(key), GroupName = "OverlaySettingsNav" };
        item.SetResourceReference(StyleProperty, "SideItem");
        if (section is "pets" or "cubes")
        {
            item.SetResourceReference(ForegroundProperty, "Accent");
            item.FontWeight = FontWeights.SemiBold;
        }
        // Checking the item of the section already displayed does not call Show again, so the
        // section is not rebuilt twice.
        item.Checked += delegate { if (_section != section) Show(section); };
        _nav.Children.Add(item);
    }

    /// <summary>Title (localized unless literal) with an optional fainter hint below it.</summary>
    private FrameworkElement Text(string title, string? hint, bool literal = false)
    {
        // Rows with a hint get 12-pixel vertical margins, and title-only rows get 9.
        var block = new StackPanel { Margin = new(0, hint == null ? 9 : 12, 0, hint == null ? 9 : 12), VerticalAlignment = VerticalAlignment.Center };
        var head = Label(literal ? title : Lang.L(title), 13.5, "Ink");
        head.FontWeight = FontWeights.SemiBold;
        head.TextWrapping = TextWrapping.Wrap;
        block.Children.Add(head);
        if (hint == null) return block;
        var sub = Label(Lang.L(hint), 11.5, "Faint");
        sub.Margin = new(0, 2, 0, 0);
        sub.TextWrapping = TextWrapping.Wrap;
        block.Children.Add(sub);
        return block;
    }

    private void Line()
    {
        var line = new Border { Height = 1, Opacity = 0.5 };
        line.SetResourceReference(Border.BackgroundProperty, "Line");
        _rows.Children.Add(line);
    }

    /// <summary>Switch with the same title (top) + fainter hint (below) pattern as the labels.</summary>
    private void Switch(string title, string hint, Func<bool> get, Action<bool> set, bool literal = false)
    {
        // Both the Tag and the binding id are "switch:" plus the raw title key. The achievement
        // self-test looks switches up by exactly these ids.
        var toggle = new CheckBox { IsChecked = get(), Content = Text(title, hint, literal), Tag = "switch:" + title };
        _bindings.Add("switch:" + title, get, set, toggle, () => Available(title));
        toggle.SetResourceReference(StyleProperty, "Switch");
        // Pixel-size the track and the on/off label once the template is applied.
        toggle.Loaded += delegate
        {
            toggle.ApplyTemplate();
            if (toggle.Template.FindName("Track", toggle) is FrameworkElement track) track.Width = 54;
            if (toggle.Template.FindName("OnOff", toggle) is TextBlock onOff) onOff.Width = 26;
        };
        // The value is written only on Click, so changing IsChecked from code updates the look
        // without calling set.
        toggle.Click += delegate { set(toggle.IsChecked == true); Changed(); };
        _rows.Children.Add(toggle);
        Line();
    }

    /// <summary>Labelled slider snapping to its step, with the current value shown in a well.</summary>
    private void Slider(string title, string hint, double min, double max, double step, Func<double> get, Action<double> set, string unit)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(250) });
        grid.ColumnDefinitions.Add(new() { Width = new(78) });
        grid.Children.Add(Text(title, hint));
        // The initial value is clamped and assigned before ValueChanged is subscribed. A stored
        // 300 with max 200 shows 200 but leaves the stored value untouched until the user moves
        // the slider.
        var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = step, IsSnapToTickEnabled = true, Value = Math.Clamp(get(), min, max), VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 0, 12, 0) };
        Grid.SetColumn(slider, 1);
        var well = new Border { CornerRadius = new(9), Padding = new(8, 5, 8, 5), BorderThickness = new(1), VerticalAlignment = VerticalAlignment.Center };
        well.SetResourceReference(BackgroundProperty, "Field");
        well.SetResourceReference(BorderBrushProperty, "Line");
        var number = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 14 };
        number.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        number.SetResourceReference(ForegroundProperty, "Ink");
        ShowValue();
        // The well shows the value rounded to a whole number with the unit appended, such as
        // "12px" for a value of 12.
        void ShowValue() => number.Text = $"{slider.Value:0}{unit}";
        well.Child = number; Grid.SetColumn(well, 2);
        slider.ValueChanged += delegate
        {
            ShowValue();
            // Snaps to a multiple of step before writing. With step 5 and a slider value of 12.4,
            // 12.4/5 is 2.48, which rounds to 2, so 10 is saved.
            var value = Math.Round(slider.Value / step) * step;
            set(value);
            Changed();
        };
        grid.Children.Add(slider); grid.Children.Add(well);
        grid.Tag = "slider:" + title;
        _bindings.Add("slider:" + title, get, set, slider, () => Available(title));
        _rows.Children.Add(grid);
        Line();
    }

    /// <summary>Pill picker for a small fixed option set.</summary>
    private void Choice(string title, string hint, (string Key, string Label)[] options, Func<string> get, Action<string> set)
    {
        var grid = new DockPanel();
        var pills = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 380 };

        // Rebuilds every pill from get(), so the highlight always reflects the stored value. A key
        // that matches no option leaves every pill unhighlighted.
        void Draw()
        {
            pills.Children.Clear();
            var current = get();
            foreach (var (key, label) in options)
            {
                var chosen = key == current;
                var pill = new Border { CornerRadius = new(11), Margin = new(3, 0, 0, 0), Padding = new(12, 5, 12, 5), Cursor = System.Windows.Input.Cursors.Hand };
                pill.SetResourceReference(BackgroundProperty, chosen ? "AccentSoft" : "Field");
                pill.SetResourceReference(BorderBrushProperty, chosen ? "Accent" : "Line");
                pill.BorderThickness = new(1);
                var text = new TextBlock { Text = Lang.L(label), FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold };
                text.SetResourceReference(TextBlock.ForegroundProperty, chosen ? "Accent" : "Muted");
                pill.Child = text;
                pill.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking the pill that is already selected does nothing. Any other pill sets its
                // key, saves, and redraws so the highlight moves.
                pill.MouseLeftButtonDown += delegate { if (get() == key) return; set(key); Changed(); Draw(); };
                pills.Children.Add(pill);
            }
        }

        Draw();
        // The panel's Tag keeps the option keys in display order next to the pills.
        pills.Tag = options.Select(option => option.Key).ToArray();
        DockPanel.SetDock(pills, Dock.Right);
        grid.Children.Add(pills);
        grid.Children.Add(Text(title, hint));
        grid.Tag = "choice:" + title;
        _bindings.Add("choice:" + title, get, set, pills, () => Available(title));
        _rows.Children.Add(grid);
        Line();
    }

    /// <summary>True when the family's first face with glyph data draws Russian letters and digits.</summary>
    internal static bool DrawsCyrillicAndDigits(System.Windows.Media.FontFamily family)
    {
        try
        {
            // Only the first typeface that yields a glyph typeface is tested, and faces without
            // one are skipped. A family with no usable face, or any exception while reading glyph
            // data, gives false.
            foreach (var face in family.GetTypefaces())
                if (face.TryGetGlyphTypeface(out var glyphs))
                    return "АБВЖЯабвжя0123456789".All(c => glyphs.CharacterToGlyphMap.ContainsKey(c));
        }
        catch { }
        return false;
    }

    /// <summary>Font picker bound to MeterSettings.FontFamily: empty means "app default". System font families
    /// are filtered to those whose regular face actually draws Cyrillic — the overlays show Russian item names.</summary>
    private void FontPicker()
    {
        var panel = new DockPanel();
        var box = new ComboBox { Width = 250, VerticalAlignment = VerticalAlignment.Center, MaxDropDownHeight = 420 };
        // The empty entry comes first and stands for the app default. The remaining names must
        // pass the glyph check, must not contain "Symbol", "MDL2" or "Emoji", and are sorted.
        var names = new[] { "" }
            .Concat(System.Windows.Media.Fonts.SystemFontFamilies.Where(DrawsCyrillicAndDigits)
                .Select(x => x.Source).Where(x => !x.Contains("Symbol") && !x.Contains("MDL2") && !x.Contains("Emoji")).OrderBy(x => x))
            .ToList();
        foreach (var name in names)
        {
            var item = new ComboBoxItem
            {
                Content = name.Length == 0 ? Lang.L("osFontDefault") : name,
                Tag = name,
                FontFamily = name.Length == 0 ? FontFamily : new System.Windows.Media.FontFamily(name)
            };
            box.Items.Add(item);
        }

        // IndexOf returns -1 for a saved family that is absent from the filtered list, so Max
        // falls back to the default entry. Because this runs before SelectionChanged is
        // subscribed, the saved value is not overwritten.
        box.SelectedIndex = Math.Max(0, names.IndexOf(M.FontFamily));
        // The null availability predicate is passed where the other builders pass
        // Available(title).
        _bindings.Add("font:family",
            () => M.FontFamily,
            value => M.FontFamily = value,
            box, null);
        box.SelectionChanged += delegate
        {
            // Writes the selected item's Tag, which holds the family name or the empty default,
            // rather than its displayed text.
            if (box.SelectedItem is ComboBoxItem item && item.Tag is string name)
            {
                M.FontFamily = name;
                Changed();
            }
        };
        DockPanel.SetDock(box, Dock.Right);
        panel.Children.Add(box);
        panel.Children.Add(Text("osFontFamily", "osFontFamilyD"));
        _rows.Children.Add(panel);
        Line();
    }
}
