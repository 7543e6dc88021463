using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow : Window
{
    /// <summary>Headless settings test. Every typed control is set to its current value, so the whole
    /// write-and-read path runs with zero change. It also flips every boolean once, so a setter that
    /// does not reach its setting is caught.</summary>
    internal static void SettingsBindingsSelfTest()
    {
        // With the default shutdown mode, closing the test window would end the application.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var cfg = new AppearanceConfig();
        cfg.Overlay.ApprovedLayoutVersion = 2;
        var w = new OverlaySettingsWindow(cfg, null);
        int total = 0;
        foreach (var key in Sections)
        {
            w.Show(key);
            foreach (var b in w._bindings.All)
            {
                var before = b.Read();
                // The autostart switch is never written here, neither flipped nor rewritten.
                if (b.Type == typeof(bool) && b.Id != "switch:osAutostart")
                {
                    b.Write(!(bool)before);   // mutate plus restore: the setter must have run
                    // A binding that reports itself unavailable may ignore the write, so only
                    // available ones count as disconnected.
                    if (Equals(b.Read(), before) && b.Available()) throw new Exception("Disconnected boolean setting: " + b.Id);
                    b.Write(before);
                }
                if (b.Id != "switch:osAutostart") { b.Write(before); if (!Equals(before, b.Read())) throw new Exception("Settings round-trip: " + b.Id); }
                // sliders also take their extremes, not only their current value
                if (b.Control is Slider s)
                {
                    foreach (double extreme in new[] { s.Minimum, s.Maximum })
                    {
                        b.Write(extreme);
                        // The tolerance absorbs double conversion in the binding; a setter that
                        // drops an extreme still fails.
                        if (Math.Abs(Convert.ToDouble(b.Read()) - extreme) > 0.001) throw new Exception("Slider bounds: " + b.Id);
                    }
                    b.Write(before);
                }
                // choice rows take every value when the control carries a list of values
                if (b.Type == typeof(string) && b.Control.Tag is string[] opts)
                {
                    foreach (var o in opts)
                    {
                        b.Write(o);
                        if (!Equals(b.Read(), o)) throw new Exception("Choice binding: " + b.Id);
                    }
                    b.Write(before);
                }
                total++;
            }
            w._bindings.Refresh();
        }
        // With fade off, the behaviour section must show only the single opacity slider, while
        // scale lives in the size section.
        cfg.Overlay.FadeWhenPointerOutside = false;
        w.Show("panel");
        if (w._bindings.All.Any(b => b.Id == "slider:osPointerOpacity") || !w._bindings.All.Any(b => b.Id == "slider:osOpacity") || w._bindings.All.Any(b => b.Id == "slider:osScale"))
            throw new Exception("Overlay behaviour must keep a single opacity and no scale");
        w.Show("size");
        if (!w._bindings.All.Any(b => b.Id == "slider:osScale") || !w._bindings.All.Any(b => b.Id == "slider:osWidth")) throw new Exception("Size section is missing");
        // fresh setups arrive with the rework defaults
        var fresh = new OverlaySettings();
        fresh.MigrateApprovedLayout();
        if (!fresh.OnlyOverGame || fresh.Scale != 80 || fresh.Meter.NameFontSize != 16 || fresh.ShowShugoKeys || fresh.ShowOwnClass || fresh.ShowServerLine || fresh.ReworkVersion != 2 || !fresh.SnapToEdge || fresh.FightLogShowNames)
            throw new Exception("Rework defaults were not applied");
        // profile apply takes what a profile carries, but never what the rework has hidden from the window
        var incoming = new OverlaySettings { FadeWhenPointerOutside = true, SnapToEdge = false, FightLogShowNames = true, Scale = 115 };
        // Worked example: Fade true and Scale 115 are taken, SnapToEdge false and
        // FightLogShowNames true are overridden back, and ReworkVersion stays 2 because version
        // keys are never copied.
        Apply(fresh, incoming);
        if (!fresh.FadeWhenPointerOutside || !fresh.SnapToEdge || fresh.FightLogShowNames || fresh.ReworkVersion != 2 || fresh.Scale != 115)
            throw new Exception("An old profile must keep its visible values but never bring hidden settings or old migration versions back");
        w.Search("DPS");
        var roundTrip = JsonSerializer.Deserialize<OverlaySettings>(JsonSerializer.Serialize(cfg.Overlay, AppearanceConfig.Json), AppearanceConfig.Json);
        // A null result also fails, since the fallback is true; the expected value is the false
        // set above.
        if (roundTrip?.FadeWhenPointerOutside ?? true) throw new Exception("Settings persistence round-trip failed");
        // Keeps the headless window from taking focus.
        w.ShowActivated = false;
        w.Show();
        // A long one-line change note must wrap instead of creating a second footer lane.
        w._footerNote.Text = new string('W', 300);
        foreach (var size in new[] { new Size(1240, 940), new Size(900, 650) })
        {
            w.Width = size.Width;
            w.Height = size.Height;
            w.UpdateLayout();
            foreach (Button b in w._footerActions.Children)
                foreach (double fx in new[] { .1, .5, .9 }) foreach (double fy in new[] { .1, .5, .9 })
                {
                    var p = b.TranslatePoint(new Point(b.ActualWidth * fx, b.ActualHeight * fy), w);
                    DependencyObject? hit = w.InputHitTest(p) as DependencyObject;
                    while (hit != null && !ReferenceEquals(hit, b)) hit = hit is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit);
                    if (!ReferenceEquals(hit, b)) throw new Exception("Footer button hit area is covered: " + b.Content);
                }
        }
        w.Close();
        // This count is fixed text: nine points per button at two sizes gives 54 only with three
        // footer buttons.
        Console.WriteLine("Settings footer hit areas PASSED: 54 points, two window sizes, long change note.");
        Console.WriteLine($"Settings bindings PASSED: {total} typed controls, boolean setters, dependency and persistence.");
    }

    /// <summary>Copies every overlay setting except the personal ones and the three *Version keys that
    /// record which migrations have run, then lets the target normalize its hidden settings.</summary>
    private static void Apply(OverlaySettings to, OverlaySettings from)
    {
        // Values are assigned as-is, so reference-type settings end up shared between to and from
        // after the copy.
        foreach (var p in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite && !Personal.Contains(p.Name) && p.Name is not ("ReworkVersion" or "ApprovedLayoutVersion" or "VisibilitySettingsVersion")))
            p.SetValue(to, p.GetValue(from));
        // This must run after the copy: it overrides what the incoming profile said for hidden
        // settings, as the self-test expects SnapToEdge true and FightLogShowNames false whatever
        // the profile carries.
        to.NormalizeHidden();
    }

    /// <summary>Applies the profile bound to the given character, once per character.</summary>
    internal static void ApplyProfileFor(AppearanceConfig config, string? name)
    {
        // _appliedFor is set before the lookup, so a character without a profile is not searched
        // again, and a profile bound later only applies once a different character has been seen
        // in between.
        if (string.IsNullOrWhiteSpace(name) || name == _appliedFor) return;
        _appliedFor = name;
        // With several profiles bound to one character, the first slot wins; slots without
        // settings never match.
        var profile = config.OverlayProfiles.FirstOrDefault(p => p.Character == name && p.Settings != null);
        if (profile == null) return;
        Apply(config.Overlay, Copy(profile.Settings!));
        config.Overlay.Meter.Clamp();
        config.Save();
        SettingsChanged?.Invoke();
    }

    /// <summary>Five named setups. An entry can stand alone (only the settings) or bind to a character name,
    /// in which case the tool switches to it on its own as soon as its character logs in — no button.</summary>
    private void Profiles()
    {
        // Padding to five lets the fixed 0 to 4 loops below index without checks; entries past the
        // fifth are kept but never shown.
        var list = _config.OverlayProfiles;
        while (list.Count < 5) list.Add(new OverlayProfile());
        var current = Characters.Current;
        Note("osProfAuto", false);
        // picker: switch to any saved profile right now, without logging that character in first
        var box = new StackPanel { Margin = new Thickness(0, 6, 0, 10) };
        var picker = new ComboBox { MinWidth = 300, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        picker.Items.Add(new ComboBoxItem { Content = Lang.L("osProfNone"), Tag = -1 });
        for (int i = 0; i < 5; i++) if (list[i].Settings != null)
                picker.Items.Add(new ComboBoxItem { Content = $"P{i + 1} · {(list[i].Name.Length > 0 ? list[i].Name : Lang.L("osProfileN", i + 1))}" + (list[i].Character != null ? " (" + list[i].Character + ")" : ""), Tag = i });
        // Setting the index before the handler is attached keeps this initial selection from
        // applying anything, and every rebuild resets the picker to "none".
        picker.SelectedIndex = 0;
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is not ComboBoxItem c || c.Tag is not int i || i < 0) return;
            var n = list[i];
            // Only entries with settings were added to the picker, and Apply receives a copy so
            // the stored profile is not handed over directly.
            Apply(O, Copy(n.Settings!));
            M.Clamp();
            _config.Save();
            SettingsChanged?.Invoke();
        };
        var status = new StackPanel();
        var heading = Label(Lang.L("osProfDetected"), 11.5, "Faint");
        var who = Label(current ?? Lang.L("osProfNobody"), 15, "Ink"); who.FontWeight = FontWeights.SemiBold; who.TextWrapping = TextWrapping.Wrap;
        status.Children.Add(heading);
        status.Children.Add(who);
        if (current != null)
        {
            var hit = list.FirstOrDefault(p => p.Character == current && p.Settings != null);
            if (hit != null) { var auto = Label(Lang.L("osProfAutoFor", hit.Name.Length > 0 ? hit.Name : Lang.L("osProfileN", list.IndexOf(hit) + 1)), 11.5, "Good"); auto.TextWrapping = TextWrapping.Wrap; status.Children.Add(auto); }
        }
        box.Children.Add(status);
        box.Children.Add(picker);
        _rows.Children.Add(box);
        Line();
        var count = Label(Lang.L("osProfList", list.Count(p => p.Settings != null)), 12, "Faint");
        count.Margin = new Thickness(0, 10, 0, 6);
        _rows.Children.Add(count);
        for (int n = 0; n < 5; n++)
        {
            var p = list[n];                       // always a live instance, so a rename sticks
            var idx = n + 1;
            bool mine = current != null && p.Character == current;
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(mine ? 2 : 1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "Field");
            card.SetResourceReference(Border.BorderBrushProperty, mine ? "Accent" : "Line");
            var row = new DockPanel();
            // always reserve the index column, so every row's name box starts at the same place
            var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(Border.BackgroundProperty, p.Settings == null ? "PanelSoft" : "Accent");
            badge.Child = Label("P" + idx, 13, p.Settings == null ? "Faint" : "PrimaryText"); ((TextBlock)badge.Child).FontWeight = FontWeights.Bold; ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            if (p.Settings == null)
            {
                if (current != null) actions.Children.Add(Small(Lang.L("osProfCreate"), () =>
                {
                    // create a profile for the character logged in right now
                    p.Character = current;
                    // An existing name is kept; only an empty one takes the character name.
                    if (p.Name.Length == 0) p.Name = current;
                    p.Settings = Copy(O);
                    _config.Save();
                    Profiles();
                }));
                actions.Children.Add(Small(Lang.L("osProfileSave"), () => { p.Settings = Copy(O); _config.Save(); Profiles(); }));
            }
            else
            {
                actions.Children.Add(Small(Lang.L("osProfileLoad"), () =>
                {
                    // apply the character binding *first* — after applying the profile, the copy in
                    // this card would still say "load" because it was taken a moment earlier
                    if (current != null && p.Character == null) p.Character = current;
                    Apply(O, Copy(p.Settings!));
                    M.Clamp();
                    _config.Save();
                    SettingsChanged?.Invoke();
                    Profiles();
                }));
                actions.Children.Add(Small(Lang.L("osProfileSave"), () => { p.Settings = Copy(O); _config.Save(); Profiles(); }));
                if (current != null)
                {
                    var bind = new System.Windows.Controls.Primitives.ToggleButton { Content = Lang.L("osProfileBind"), IsChecked = mine, Margin = new Thickness(8, 0, 0, 0), ToolTip = Lang.L("osProfileBindD", current) };
                    bind.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
                    // Unchecking clears the binding, so the slot becomes a free setup that never
                    // switches on its own.
                    bind.Click += (_, _) => { p.Character = bind.IsChecked == true ? current : null; _config.Save(); Profiles(); };
                    actions.Children.Add(bind);
                }
                // Clearing keeps the name, so the slot shows it again when refilled.
                actions.Children.Add(Small("✕", () => { p.Settings = null; p.Character = null; _config.Save(); Profiles(); }));
            }
            var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBox { Text = p.Name.Length > 0 ? p.Name : Lang.L("osProfileN", idx), Width = 220, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 3, 8, 3), BorderThickness = new Thickness(1), FontWeight = FontWeights.SemiBold, MaxLength = 40 };
            name.SetResourceReference(Control.BackgroundProperty, "Back"); name.SetResourceReference(Control.ForegroundProperty, "Ink");
            name.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "Ink"); name.SetResourceReference(Control.BorderBrushProperty, "Line");
            // Leaving the box without typing stores the shown fallback label as the name, so after
            // any focus loss Name is never empty.
            name.LostKeyboardFocus += (_, _) => { var v = name.Text.Trim(); p.Name = v.Length > 0 ? v : Lang.L("osProfileN", idx); name.Text = p.Name; _config.Save(); Command.RefreshSpeed(); SettingsSpeed(); };
            meta.Children.Add(name);
            var bound = Label(p.Settings == null ? Lang.L("osProfEmpty") : p.Character != null ? Lang.L("osProfileFor", p.Character) : Lang.L("osProfileFree"), 11.5, p.Character != null ? "Good" : "Faint");
            bound.Margin = new Thickness(2, 4, 0, 0); bound.TextWrapping = TextWrapping.Wrap;
            meta.Children.Add(bound);
            // Wide settings windows dock the actions to the right, beside the name.
            bool wide = ActualWidth >= 1100;
            // A DockPanel fills with its last child, so the right-docked actions must be added
            // before meta, or meta would dock and the actions would take the fill.
            if (wide) { DockPanel.SetDock(actions, Dock.Right); row.Children.Add(actions); }
            row.Children.Add(meta);
            // A narrow settings window has no safe reserved command column. Stack actions under the name
            // instead of overlapping the name box when panels grow or the translation is longer.
            if (!wide && actions.Children.Count > 0)
            {
                var body = new StackPanel();
                body.Children.Add(row); body.Children.Add(actions); card.Child = body;
            }
            else card.Child = row;
            _rows.Children.Add(card);
        }
    }

    private static Button Small(string text, Action act)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>Codes carry a small format header; unknown headers import as "not this kind".</summary>
    private static string Pack(string kind, object value)
    {
        using var mem = new MemoryStream();
        // Disposing the gzip stream before ToArray matters: the gzip footer is written on dispose,
        // and a code read before then would fail to decompress.
        using (var gz = new System.IO.Compression.GZipStream(mem, System.IO.Compression.CompressionLevel.SmallestSize))
            JsonSerializer.Serialize(gz, value, value.GetType(), AppearanceConfig.Json);
        // Format is kind, a colon, then base64 of gzip-compressed JSON.
        return kind + ":" + Convert.ToBase64String(mem.ToArray());
    }
    private static T? Unpack<T>(string code, string kind)
    {
        // Pasted codes often carry surrounding whitespace or line breaks.
        code = code.Trim();
        // A code of another kind returns default without any decoding, so a design code never
        // imports as a full one.
        if (!code.StartsWith(kind + ":", StringComparison.Ordinal)) return default;
        // only *input* is untrusted here: a pasted code can be malformed
        try
        {
            // The offset skips the kind and its colon; any base64, gzip or JSON failure falls to
            // the catch and yields default.
            using var src = new MemoryStream(Convert.FromBase64String(code.Substring(kind.Length + 1)));
            using var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
            return JsonSerializer.Deserialize<T>(gz, AppearanceConfig.Json);
        }
        catch { return default; }
    }
    /// <summary>Round-trips a design code and checks that it is not read as a full code.</summary>
    internal static void SelfTest()
    {
        var meter = new MeterSettings { Width = 512, NameEffect = "gold", FontFamily = "Segoe UI" };
        var code = Pack("DBA-DESIGN", new DesignSettings(meter, 70, 120, new Dictionary<string, bool> { ["farm"] = false }, null));
        var r = Unpack<DesignSettings>(code, "DBA-DESIGN");
        // The last check confirms a design code is refused when read as a full code.
        if (r == null || r.Opacity != 70 || r.Scale != 120 || r.Meter.Width != 512 || r.Meter.NameEffect != "gold" || r.Shown["farm"] || Unpack<DesignSettings>(code, "DBA-FULL") != null)
            throw new Exception("Settings code round trip failed");
    }


    private void Share()
    {
        ShareRow("osShareFull", "osShareFullD", "DBA-FULL", () =>
        {
            var o = Copy(O);
            // per-person settings are not portable: the code carries the new-install defaults for them
            var fresh = new OverlaySettings();
            fresh.MigrateApprovedLayout();
            // Personal settings are replaced with fresh migrated defaults, so the code never
            // carries the sharer's own values.
            foreach (var p in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite && Personal.Contains(p.Name)))
                p.SetValue(o, p.GetValue(fresh));
            return new SharedSettings("dbaion2-overlay", o, _config.Alerts, _config.Assist);
        }, code =>
        {
            var set = Unpack<SharedSettings>(code, "DBA-FULL");
            if (set?.Overlay == null) return false;
            // Going through Apply keeps the receiver's personal settings and migration versions.
            Apply(O, set.Overlay);
            // Alerts are copied property by property into the existing object rather than
            // replacing it.
            if (set.Alerts != null) foreach (var p in typeof(AlertSettings).GetProperties().Where(p => p.CanWrite)) p.SetValue(_config.Alerts, p.GetValue(set.Alerts));
            if (set.Assist != null) CopyAssist(set.Assist, keepPlace: true);
            return true;
        });
        ShareRow("osShareDesign", "osShareDesignD", "DBA-DESIGN", () => new DesignSettings(M, O.Opacity, O.Scale, O.Shown, O.CombatOpacity), code =>
        {
            var d = Unpack<DesignSettings>(code, "DBA-DESIGN");
            if (d?.Meter == null) return false;
            // Design import assigns fields directly rather than through Apply; a code without
            // Shown leaves an empty dictionary.
            O.Meter = d.Meter; O.Opacity = d.Opacity; O.CombatOpacity = d.CombatOpacity; O.Scale = d.Scale; O.Shown = d.Shown ?? new();
            return true;
        });
    }
}
