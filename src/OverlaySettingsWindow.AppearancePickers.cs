/*
 * Builds the appearance rows of the settings window: name-effect and font tiles, colour swatches,
 * hex colour rows, multi-select pills, headings and notes, plus the per-user autostart entry in
 * the registry. Each builder appends its controls to _rows, and most end with Line(). Tile clicks
 * write the new value, call Changed(), then Show(_section), which rebuilds the section so the
 * selected tile's border follows the stored value. The palette reads and writes through PaletteGet
 * and PaletteSet, which route by _paletteTarget. Hex text boxes commit only once the text is a
 * full #RRGGBB.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input;
using System.Windows.Media; using System.Windows.Media.Effects;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow : Window
{
  /// <summary>Name colour aura. Preview uses the detected character name when available.</summary>
  private void Effects()
  {
    Switch("osFxMine", "osFxMineD", GetShowMyEffect, SetShowMyEffect);
    Slider("osFxBright", "osFxBrightD", 70, 130, 5, GetEffectBrightness, SetEffectBrightness, "%");
    var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 12, 0, 12) };
    // ColorConverter throws when the string isn't a colour, so OwnColor must hold a parseable
    // colour before this section is shown.
    var own = (Color)ColorConverter.ConvertFromString(M.OwnColor);
    var detected = _ownerOverlay?.DetectedCharacterName;
    // A blank or missing detected name falls back to the localised "osYou" text.
    var sample = string.IsNullOrWhiteSpace(detected) ? Lang.L("osYou") : detected;
    foreach (var fx in OverlayWindow.NameEffects)
    {
      // The active effect's tile gets a 2-pixel border in the Accent brush, and the others get 1
      // pixel in Line.
      var on = M.NameEffect == fx;
      var tile = new Border
      {
        Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14, 12, 14, 12),
        CornerRadius = new CornerRadius(12), Cursor = Cursors.Hand,
        BorderThickness = new Thickness(on ? 2 : 1),
        Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x22))
      };
      // A resource reference, rather than a fixed brush, lets the border follow later changes to
      // the Accent or Line resources.
      tile.SetResourceReference(Border.BorderBrushProperty, on ? "Accent" : "Line");
      var col = new StackPanel();
      var ownName = new TextBlock
      {
        Text = sample, FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(own),
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 8)
      };
      // Each preview goes through OverlayWindow.NameEffect with the current brightness, so the
      // tile shows that effect on the own colour.
      OverlayWindow.NameEffect(ownName, fx, own, M.EffectBrightness);
      col.Children.Add(ownName);
      var caption = Label(Lang.L("osFx_" + fx), 12, on ? "Ink" : "Faint");
      caption.HorizontalAlignment = HorizontalAlignment.Center;
      col.Children.Add(caption);
      tile.Child = col;
      // Rebuilding the section after the change moves the accent border to the clicked tile.
      tile.MouseLeftButtonUp += (_, _) => { M.NameEffect = fx; Changed(); Show(_section); };
      grid.Children.Add(tile);
    }
    _rows.Children.Add(grid);
    Line();
  }

  private void Heading(string key)
  {
    var heading = new TextBlock
    {
      Text = Lang.L(key), FontSize = 13, FontWeight = FontWeights.SemiBold,
      Margin = new Thickness(2, _rows.Children.Count == 0 ? 0 : 16, 0, 4)
    };
    heading.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
    _rows.Children.Add(heading);
  }

  private void Note(string key, bool warn = false)
  {
    // Warnings use orange and plain notes use teal. The background below reuses the same colour at
    // alpha 30 of 255 as a faint tint.
    var accent = warn ? Color.FromRgb(0xFF, 0xB4, 0x5A) : Color.FromRgb(0x5E, 0xE0, 0xD0);
    _rows.Children.Add(new Border
    {
      Margin = new Thickness(0, 10, 0, 10), Padding = new Thickness(12, 9, 12, 9),
      CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(3, 0, 0, 0),
      BorderBrush = new SolidColorBrush(accent),
      Background = new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B)),
      Child = new TextBlock
      {
        Text = Lang.L(key), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xEC, 0xF5))
      }
    });
  }

  /// <summary>Multi-select lead pills — "who gets 10% dealer luck" is not one answer.</summary>
  private void Multi(string title, string hint, (string v, string l)[] options, List<int> list)
  {
    var row = new DockPanel();
    var pills = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 340 };
    foreach (var (v, _) in options)
    {
      // The value half of each option must be an integer string, because int.Parse throws
      // otherwise. The label half is ignored here, and the pill text comes from "fbLead" formatted
      // with the number.
      var n = int.Parse(v);
      var pill = new ToggleButton { Content = Lang.L("fbLead", n), IsChecked = list.Contains(n), Margin = new Thickness(6, 2, 0, 2) };
      // The key joins title and option value, so two pills in the same row never share a key. The
      // setter adds the number only if it is absent, and removes it when false.
      _bindings.Add("multi:" + title + ":" + v, () => list.Contains(n), enabled =>
      {
        if (enabled) { if (!list.Contains(n)) list.Add(n); }
        else list.Remove(n);
      }, pill);
      pill.SetResourceReference(StyleProperty, "Pill");
      pill.Click += (_, _) =>
      {
        // The click handler mirrors the toggle state into the list without creating duplicates.
        if (pill.IsChecked == true) { if (!list.Contains(n)) list.Add(n); }
        else list.Remove(n);
        // Sorting keeps the list ascending whatever the click order. For example, ticking 10 and
        // then 5 leaves [5, 10].
        list.Sort();
        Changed();
      };
      pills.Children.Add(pill);
    }
    DockPanel.SetDock(pills, Dock.Right);
    // The pills are docked right and added before the text, so the text, as the last child, fills
    // the remaining width of the DockPanel.
    row.Children.Add(pills);
    row.Children.Add(Text(title, hint));
    _rows.Children.Add(row);
    Line();
  }

  /// <summary>
  /// This string variant shows each pill with its own localised label and stores the raw value.
  /// Unlike the integer variant, it keeps insertion order and does not sort.
  /// </summary>
  private void Multi(string title, string hint, (string v, string l)[] options, List<string> list)
  {
    var row = new DockPanel();
    var pills = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 420 };
    foreach (var (value, lang) in options)
    {
      var pill = new ToggleButton { Content = Lang.L(lang), IsChecked = list.Contains(value), Margin = new Thickness(6, 2, 0, 2) };
      _bindings.Add("multi:" + title + ":" + value, () => list.Contains(value), enabled =>
      {
        if (enabled) { if (!list.Contains(value)) list.Add(value); }
        else list.Remove(value);
      }, pill);
      pill.SetResourceReference(StyleProperty, "Pill");
      pill.Click += (_, _) =>
      {
        if (pill.IsChecked == true) { if (!list.Contains(value)) list.Add(value); }
        else list.Remove(value);
        Changed();
      };
      pills.Children.Add(pill);
    }
    DockPanel.SetDock(pills, Dock.Right);
    row.Children.Add(pills);
    row.Children.Add(Text(title, hint));
    _rows.Children.Add(row);
    Line();
  }

  private void ColorRow(string title, string hint, Func<string> @get, Action<string> @set,
    bool literal = false, string fallback = "#FFFFFF")
  {
    // The Tag carries a "color:" key built from the title, matching the binding key registered
    // below.
    var row = new DockPanel { Tag = "color:" + title };
    var wrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    var box = new TextBox
    {
      Text = @get(), Width = 96, Padding = new Thickness(8, 4, 8, 4), BorderThickness = new Thickness(1),
      VerticalContentAlignment = VerticalAlignment.Center
    };
    // The picker button is offered every colour from every palette as a swatch, and receives the
    // same fallback as the reset button.
    var dot = new ColorPickerButton(@get, hex => @set(hex),
      Palettes.SelectMany(p => p.Item2).Select(c => c.Item2), fallback)
    {
      Margin = new Thickness(0, 0, 8, 0)
    };
    _bindings.Add("color:" + title, @get, @set, box);
    box.SetResourceReference(Control.BackgroundProperty, "Field");
    box.SetResourceReference(Control.ForegroundProperty, "Ink");
    box.SetResourceReference(Control.BorderBrushProperty, "Line");
    box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
    // Partial typing is ignored. Only a value of exactly six hex digits is stored, and a missing
    // "#" is added first. For example, "ff8800" is stored as "#FF8800", while "#fff" stores
    // nothing.
    box.TextChanged += (_, _) =>
    {
      var t = box.Text.Trim();
      if (!t.StartsWith('#')) t = "#" + t;
      if (System.Text.RegularExpressions.Regex.IsMatch(t, "^#[0-9A-Fa-f]{6}$"))
      {
        @set(t.ToUpperInvariant());
        Changed();
      }
    };
    // Reset writes the fallback and then rebuilds the section, so the text box and dot are
    // recreated showing the new value.
    var reset = Small(Lang.L("osColDefault"), () => { @set(fallback); Show(_section); });
    wrap.Children.Add(dot);
    wrap.Children.Add(box);
    wrap.Children.Add(reset);
    DockPanel.SetDock(wrap, Dock.Right);
    row.Children.Add(wrap);
    row.Children.Add(Text(title, hint, literal));
    _rows.Children.Add(row);
    Line();
  }

  /// <summary>DPS class colours — one swatch per class, defaulting to the DPS page's own palette. Blank resets.</summary>
  private void ClassColors()
  {
    var head = Label(Lang.L("osClassColorsTitle"), 13.5);
    head.FontWeight = FontWeights.SemiBold;
    head.Margin = new Thickness(0, 12, 0, 4);
    _rows.Children.Add(head);
    foreach (var key in DpsTab.ClassKeys)
    {
      // The swatch falls back to the class's default colour, so the box never reads "#" over a grey hole.
      var fallback = ((SolidColorBrush)DpsTab.DefaultClassBrush(key)).Color.ToString();
      // The getter returns "" for a class with no override, so its box starts empty.
      ColorRow(Lang.L("osClass_" + key), null,
        () => M.ClassColorMap.GetValueOrDefault(key, ""),
        v =>
        {
          // An empty value deletes the class's entry instead of storing a blank colour.
          if (v.Length == 0) M.ClassColorMap.Remove(key);
          else M.ClassColorMap[key] = v;
          // The map is reassigned to DpsTab.ClassOverrides after every write.
          DpsTab.ClassOverrides = M.ClassColorMap;
        },
        literal: true, fallback: "#" + fallback[3..]);
    }
  }

  /// <summary>Font picker — the curated fonts that are installed, each sample rendered in itself, one tile per font.</summary>
  private void FontGallery()
  {
    // Family names are compared ignoring case, so a curated name matches an installed family
    // whatever its capitalisation.
    var installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // The live overlay paints the current character's name in its own colours and FONT — sample in that,
    // or one can't tell whether a font actually landed until the overlay happens to show you.
    var sample = string.IsNullOrWhiteSpace(_ownerOverlay?.DetectedCharacterName)
        ? Lang.L("osYou") : _ownerOverlay!.DetectedCharacterName!;
    var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 10, 0, 10) };
    // The empty string comes first and stands for the default tile. It is followed by the curated
    // fonts that are installed, in GalleryFonts order, and missing fonts get no tile.
    foreach (var font in new[] { "" }.Concat(GalleryFonts.Where(installed.Contains)))
    {
      var selected = M.FontFamily == font;
      var tile = new Border
      {
        Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 8, 10, 8),
        CornerRadius = new CornerRadius(10), Cursor = Cursors.Hand,
        BorderThickness = new Thickness(selected ? 2 : 1),
        Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x22))
      };
      tile.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Line");
      var col = new StackPanel();
      // The sample pairs the name with a number-and-rate string, so each face shows both letters
      // and digits. Long text is trimmed with an ellipsis instead of widening the tile.
      var a = new TextBlock { Text = sample + " 7 420/s", FontSize = 15, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
      // Each sample in its own face. Empty = follows the overlay.
      if (font.Length > 0) a.FontFamily = new FontFamily(font);
      col.Children.Add(a);
      var caption = Label(font.Length == 0 ? Lang.L("osFontDefault") : font, 10.5, selected ? "Ink" : "Faint");
      caption.TextTrimming = TextTrimming.CharacterEllipsis;
      col.Children.Add(caption);
      tile.Child = col;
      // Selecting the default tile stores the empty string, which matches the "" entry on the next
      // rebuild.
      tile.MouseLeftButtonUp += (_, _) => { M.FontFamily = font; Changed(); Show(_section); };
      grid.Children.Add(tile);
    }
    _rows.Children.Add(grid);
    Line();
  }

  /// <summary>
  /// The "bar" target, and any unknown target, falls through to OwnColor, the same field PaletteSet
  /// writes for "bar".
  /// </summary>
  private string PaletteGet()
  {
    switch (_paletteTarget)
    {
      case "dps": return M.DpsColor;
      case "share": return M.ShareColor;
      case "damage": return M.DamageColor;
      case "boss": return M.BossBarColor;
      default: return M.OwnColor;
    }
  }

  private void PaletteSet(string hex)
  {
    switch (_paletteTarget)
    {
      case "dps": M.DpsColor = hex; break;
      case "share": M.ShareColor = hex; break;
      case "damage": M.DamageColor = hex; break;
      case "boss": M.BossBarColor = hex; break;
      // "bar" stores the colour in OwnColor and also sets OwnColorBar to true.
      case "bar": M.OwnColor = hex; M.OwnColorBar = true; break;
      default: M.OwnColor = hex; break;
    }
  }

  private void Palette()
  {
    // Target picker — what the swatch colours. "bar" also switches the bar to the picked colour.
    Choice("osPaletteFor", "osPaletteForD", PaletteTargets, () => _paletteTarget, v =>
    {
      _paletteTarget = v;
      Show(_section);
    });

    foreach (var (title, colors) in Palettes)
    {
      var h = Label(Lang.L(title), 13.5);
      h.FontWeight = FontWeights.SemiBold;
      h.Margin = new Thickness(0, 12, 0, 6);
      _rows.Children.Add(h);
      var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
      foreach (var (name, hex) in colors)
      {
        // The case-insensitive comparison marks "#ff8800" as selected when the palette lists
        // "#FF8800".
        var selected = string.Equals(PaletteGet(), hex, StringComparison.OrdinalIgnoreCase);
        var tile = new Border
        {
          Width = 128, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(8),
          CornerRadius = new CornerRadius(10), Cursor = Cursors.Hand,
          BorderThickness = new Thickness(selected ? 2 : 1),
          Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x22))
        };
        tile.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Line");
        var col = new StackPanel();
        // BrushConverter throws on an unparseable string, so every palette entry must be a valid
        // colour.
        col.Children.Add(new Border { Height = 26, CornerRadius = new CornerRadius(6), Background = (Brush)new BrushConverter().ConvertFromString(hex)!, Margin = new Thickness(0, 0, 0, 6) });
        col.Children.Add(Label(Lang.L(name), 12));
        var hexLabel = Label(hex, 11, "Faint");
        // Same font as every number on this window.
        hexLabel.SetResourceReference(System.Windows.Controls.TextBlock.FontFamilyProperty, "NumFont");
        col.Children.Add(hexLabel);
        tile.Child = col;
        tile.MouseLeftButtonUp += (_, _) => { PaletteSet(hex); Changed(); Show(_section); }; // re-render for the new selection
        wrap.Children.Add(tile);
      }
      _rows.Children.Add(wrap);
      Line();
    }

    // Hex — apply as you type so the swatch tracks.
    var hexRow = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };
    var input = new TextBox
    {
      Text = PaletteGet(), Width = 110, Padding = new Thickness(8, 5, 8, 5),
      BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center
    };
    input.SetResourceReference(Control.BackgroundProperty, "Field");
    input.SetResourceReference(Control.ForegroundProperty, "Ink");
    input.SetResourceReference(Control.BorderBrushProperty, "Line");
    input.SetResourceReference(TextBoxBase.CaretBrushProperty, "Ink");
    var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
      Margin = new Thickness(10, 0, 0, 0),
      Background = new SolidColorBrush((DpsTab.TryColor(PaletteGet()) is { } hc) ? hc : Colors.White) };
    input.TextChanged += (_, _) =>
    {
      var t = input.Text.Trim(); if (!t.StartsWith('#')) t = "#" + t;
      if (System.Text.RegularExpressions.Regex.IsMatch(t, "^#[0-9A-Fa-f]{6}$"))
      {
        PaletteSet(t.ToUpperInvariant());
        // The dot is repainted directly and the section is not rebuilt here, so the text box being
        // typed into is not replaced while it is edited.
        dot.Background = (Brush)new BrushConverter().ConvertFromString(t)!;
        Changed();
      }
    };
    var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    bar.Children.Add(input);
    bar.Children.Add(dot);
    DockPanel.SetDock(bar, Dock.Right);
    hexRow.Children.Add(bar);
    hexRow.Children.Add(Text("osHex", "osHexD"));
    _rows.Children.Add(hexRow);
    Line();
  }

  private static bool Autostart()
  {
    // The result is true only when the Run key holds a string value under this name. A missing key
    // or value gives false, and so does any exception.
    try { return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("TeamMate") is string; }
    catch { return false; }
  }

  private static void Autostart(bool on)
  {
    try
    {
      // CreateSubKey opens the per-user Run key, or creates it if it is absent.
      using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
      // The process path is wrapped in quotes so that a path containing spaces is read as a single
      // command. Passing false to DeleteValue makes removing an absent value a no-op, and any
      // other failure is swallowed by the catch.
      if (on) key.SetValue("TeamMate", "\"" + Environment.ProcessPath + "\"");
      else key.DeleteValue("TeamMate", false);
    }
    catch { }
  }
}
