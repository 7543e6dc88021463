/*
 * Builds the overlay's drawn pieces: bar fills for each bar style, coloured name effects, class
 * labels and colours, and the farm panel's caption, label/value and goal-progress rows, which are
 * appended to FarmRows in call order. BarBrushSelfTest paints every style to a bitmap and compares
 * pixel hashes to prove that the styles look different and that an unknown style falls back to the
 * plain gradient. ApplyExpanded and RefreshButtons set visibility and hit-testing of the header
 * controls from the hover, lock and fight-state fields shared across this partial class. The click
 * handlers flip expansion flags or raise requests and then redraw. The segment handler saves the
 * chosen mode, clears state left from other modes, and for "past" builds a menu of recent fights
 * from the service before the final Draw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Button = System.Windows.Controls.Button;
using File = System.IO.File;
using ComboBox = System.Windows.Controls.ComboBox;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>A bar's gradient/fill, by BarStyle. Frozen, shared.</summary>
    internal static Brush BarBrush(string style, Color tint, byte strong, byte weak)
    {
        // Headroom is how much brighter the highlight is than the base: it is added to alpha to
        // make lit and passed as Tone's channel lift. For example, strong 128 gives lit 168, and
        // strong 230 caps at 255.
        const int headroom = 40;
        byte lit = (byte)Math.Min(255, strong + headroom);
        // The tint at the given alpha, each channel lifted by lift and capped at 255.
        Color Tone(byte alpha, int lift) => Color.FromArgb(alpha, (byte)Math.Min(255, tint.R + lift), (byte)Math.Min(255, tint.G + lift), (byte)Math.Min(255, tint.B + lift));
        // An angle of 90 runs top to bottom and 0 runs left to right. Stripes and metal use
        // Absolute mapping with Repeat, so their bands repeat every 6 and every 2 pixels whatever
        // the bar's width. Crystal uses relative corners, so its crease scales with the bar. Any
        // other name, "gradient" included, takes the two-stop horizontal default arm.
        Brush brush = style switch
        {
            "solid" => new SolidColorBrush(Tone(strong, 0)),
            "glass" => new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Tone(lit, headroom), 0.0),
                new GradientStop(Tone(strong, 0), 0.5),
                new GradientStop(Tone(weak, 0), 1.0)
            }, 90),
            "stripes" => new LinearGradientBrush(new GradientStopCollection
            { // hard diagonal split: body, then a brighter band
                new GradientStop(Tone(strong, 0), 0.0),
                new GradientStop(Tone(strong, 0), 0.6),
                new GradientStop(Tone(lit, headroom + 15), 0.6),
                new GradientStop(Tone(lit, headroom + 15), 1.0)
            }, new Point(0, 0), new Point(6, 6))
            { MappingMode = BrushMappingMode.Absolute, SpreadMethod = GradientSpreadMethod.Repeat },
            "satin" => new LinearGradientBrush(new GradientStopCollection
            { // a single flat sheen top-to-bottom, fading to the base tone, no lit edge
                new GradientStop(Tone(lit, headroom + 30), 0.0),
                new GradientStop(Tone(strong, 20), 0.30),
                new GradientStop(Tone(strong, 0), 0.55),
                new GradientStop(Tone(weak, 0), 1.0)
            }, 90),
            "metal" => new LinearGradientBrush(new GradientStopCollection
            { // two-pixel bands, repeated: bright, then base
                new GradientStop(Tone(strong, headroom - 5), 0.0),
                new GradientStop(Tone(strong, headroom - 5), 0.5),
                new GradientStop(Tone(strong, 0), 0.5),
                new GradientStop(Tone(strong, 0), 1.0)
            }, new Point(0, 0), new Point(0, 2))
            { MappingMode = BrushMappingMode.Absolute, SpreadMethod = GradientSpreadMethod.Repeat },
            "crystal" => new LinearGradientBrush(new GradientStopCollection
            { // lit along the diagonal, a single crisp highlight crease, deep tail
                new GradientStop(Tone(lit, headroom + 20), 0.0),
                new GradientStop(Tone(lit, headroom - 10), 0.45),
                new GradientStop(Tone(strong, 0), 0.45),
                new GradientStop(Tone(strong, 15), 0.7),
                new GradientStop(Tone(weak, 0), 0.7),
                new GradientStop(Tone(weak, 0), 1.0)
            }, new Point(0, 0), new Point(1, 1)),
            "edge" => new LinearGradientBrush(new GradientStopCollection
            { // dark body, with one bright crisp edge on the right
                new GradientStop(Tone(weak, 0), 0.0),
                new GradientStop(Tone(weak, 0), 0.96),
                new GradientStop(Tone(lit, 80), 0.96),
                new GradientStop(Tone(lit, 80), 1.0)
            }, 0),
            _ => new LinearGradientBrush(Tone(strong, 0), Tone(weak, 0), 0)
        };
        // A frozen brush is immutable, so one instance can be shared by many rows and used from
        // other threads; the self-test checks IsFrozen.
        brush.Freeze();
        return brush;
    }

    /// Draws every style and throws unless each is distinct and frozen.
    internal static void BarBrushSelfTest()
    {
        // Draw the styles into PNGs so they can be looked at.
        string previews = Path.Combine(AppContext.BaseDirectory, "visual-previews");
        Directory.CreateDirectory(previews);
        // Every style gets the same fixed tint and the alphas 128 and 36, so any difference
        // between two renders comes only from the style.
        Color tint = Color.FromRgb(91, 141, 239);
        // Holds the pixel hashes seen so far; a false return from Add means a style painted
        // exactly like an earlier one.
        var seen = new HashSet<string>();
        // Paints the brush on a 120×20 bitmap, saves it as PNG when a file is given, and returns
        // the pixels' hash, so two brushes that paint alike give the same text.
        static string Render(Brush brush, string? file)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) dc.DrawRectangle(brush, null, new Rect(0, 0, 120, 20));
            // At 96 dpi one unit is one pixel, so the 120×20 rectangle fills the bitmap exactly.
            // Pbgra32 uses four bytes per pixel, which sets the buffer size and the stride of
            // 120*4 below.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(120, 20, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var pixels = new byte[120 * 20 * 4];
            bitmap.CopyPixels(pixels, 120 * 4, 0);
            if (file != null)
            {
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = File.Create(file);
                png.Save(stream);
            }
            // The hash covers only the raw pixels, so two brushes built differently but painting
            // identically still collide.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels));
        }
        // The count check below expects these styles to give exactly 8 distinct hashes.
        foreach (string style in MeterSettings.BarStyles)
        {
            Brush brush = BarBrush(style, tint, 128, 36);
            if (!brush.IsFrozen || !seen.Add(Render(brush, Path.Combine(previews, "bar-" + style + ".png"))))
                throw new Exception("Bar style not frozen or looks like another: " + style);
        }
        // An unknown style must draw as the gradient AND say so when saved.
        var bad = new MeterSettings { BarStyle = "nope" };
        // Clamp is expected to rewrite the unrecognised "nope" to "gradient"; the check below
        // fails if it does not.
        bad.Clamp();
        // Three conditions must all hold: 8 distinct hashes, "nope" rendering pixel-for-pixel like
        // "gradient" (both reach the switch's default arm), and the clamped setting reading
        // "gradient".
        if (seen.Count != 8 || Render(BarBrush("nope", tint, 128, 36), null) != Render(BarBrush("gradient", tint, 128, 36), null) || bad.BarStyle != "gradient")
            throw new Exception("An unknown bar style must draw and save as the gradient");
        Console.WriteLine("Bar styles PASSED: 8 frozen, all different (visual-previews/bar-*.png), unknown = gradient");
    }

    /// <summary>
    /// Sets Foreground and/or Effect on the TextBlock for a named effect; an unrecognised name
    /// leaves it unchanged. Brightness is clamped to 70..130 and divided by 100. For example, 150
    /// becomes 1.3, so a channel of 200 scales to 260 and is capped at 255.
    /// </summary>
    internal static void NameEffect(TextBlock name, string effect, Color own, int brightness = 100)
    {
        double k = Math.Clamp(brightness, 70, 130) / 100.0;
        Color Tone(Color c) => Color.FromRgb(
            (byte)Math.Clamp((int)Math.Round(c.R * k), 0, 255),
            (byte)Math.Clamp((int)Math.Round(c.G * k), 0, 255),
            (byte)Math.Clamp((int)Math.Round(c.B * k), 0, 255));
        // Only the caller's own colour is scaled. Only "glow" uses it, and the other effects keep
        // their fixed colours at any brightness.
        // Stops spread evenly along the diagonal, each scaled like the own colour.
        Brush Forge(params string[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            // Stop i sits at i/(n-1): three stops land at 0, 0.5 and 1, and the five rainbow stops
            // at 0, 0.25, 0.5, 0.75 and 1. A single stop goes at 0, which avoids dividing by zero.
            for (int i = 0; i < stops.Length; i++)
                brush.GradientStops.Add(new GradientStop(Tone((Color)ColorConverter.ConvertFromString(stops[i])), stops.Length > 1 ? (double)i / (stops.Length - 1) : 0));
            return brush;
        }
        // Passes a colour and blur radius straight to Glow. The glow colours written in the cases
        // below are used as given and are not passed through Tone.
        System.Windows.Media.Effects.Effect Effect(Color c, double blur) => Glow(c, blur);
        // The own colour is scaled once before the switch, so "glow" uses the brightened colour.
        own = Tone(own);
        // Nothing here clears earlier values. "glow" and "outline" set only Effect and keep the
        // current Foreground, while "rainbow" and "sunset" set only Foreground and keep any Effect
        // already applied.
        switch (effect)
        {
            case "glow": name.Effect = Effect(own, 10); break;
            case "gold":
                name.Foreground = Forge("#FFF6C8", "#F4C96A", "#C98A2E");
                name.Effect = Effect(Color.FromRgb(244, 201, 106), 6); break;
            case "neon":
                name.Foreground = new SolidColorBrush(Color.FromRgb(155, 246, 255));
                name.Effect = Effect(Color.FromRgb(46, 216, 255), 12); break;
            case "frost":
                name.Foreground = Forge("#FFFFFF", "#BDE6FF", "#7FB8FF");
                name.Effect = Effect(Color.FromRgb(159, 208, 255), 7); break;
            case "violet":
                name.Foreground = Forge("#F6D8FF", "#C792FF", "#8D63FF");
                name.Effect = Effect(Color.FromRgb(169, 122, 255), 9); break;
            case "rainbow":
                name.Foreground = Forge("#FF8A8A", "#FFD27A", "#8DF0A0", "#7FD0FF", "#C99BFF"); break;
            case "fire":
                name.Foreground = Forge("#FFE08A", "#FF9A45", "#E5383B");
                name.Effect = Effect(Color.FromRgb(255, 122, 69), 9); break;
            case "toxic":
                name.Foreground = Forge("#EAFFB0", "#9DFF6B", "#3FD68F");
                name.Effect = Effect(Color.FromRgb(124, 255, 107), 9); break;
            case "ocean":
                name.Foreground = Forge("#CFFAFE", "#22D3EE", "#3B82F6");
                name.Effect = Effect(Color.FromRgb(34, 211, 238), 7); break;
            case "sakura":
                name.Foreground = Forge("#FFE4E6", "#F9A8D4", "#F472B6");
                name.Effect = Effect(Color.FromRgb(244, 114, 182), 7); break;
            case "sunset":
                name.Foreground = Forge("#FDE68A", "#FB923C", "#C084FC"); break;
            case "outline":
                // A shadow depth of 0 with a 2-pixel blur draws a black halo around the glyphs
                // instead of an offset shadow.
                name.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 2.0, ShadowDepth = 0, Opacity = 1.0 }; break;
            case "mono":
                name.Foreground = System.Windows.Media.Brushes.White;
                name.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 4.0, ShadowDepth = 1, Opacity = 1.0 }; break;
        }
    }

    /// <summary>
    /// The detail is anchored 8 units past the overlay's right edge at its top, converted to screen
    /// pixels. With no service the method returns an already completed task.
    /// </summary>
    Task OpenPlayerDetail(long id, int x, int y, string fight = "current")
    {
        var windowPoint = this.PointToScreen(new Point(ActualWidth + 8, 0));
        return _service?.PlayerDetail(id, fight, (int)windowPoint.X, (int)windowPoint.Y) ?? Task.CompletedTask;
    }

    /// <summary>
    /// The target name is resolved together with the self player's name, or null when there is no
    /// self player. Negative durations clamp to 0, and 125.4 s formats as "2:05". A missing name
    /// uses the localized "you" text, Dps is truncated to a whole number, and a null crit rate
    /// becomes 0.
    /// </summary>
    string ChatLine(DpsPlayer player, DpsState fight)
        => FightMath.ChatLine(ResolveTargetName(fight.Target, fight.Players.FirstOrDefault(p => p.IsSelf)?.Name),
            TimeSpan.FromSeconds(Math.Max(0, fight.DurationSec)).ToString(@"m\:ss"),
            player.Name ?? Lang.L("osYou"), (long)player.Dps, player.Share, player.CritRate ?? 0);

    static void CopyChat(IEnumerable<string> lines)
    {
        // The lines are joined with newlines. If SetText throws, the catch swallows it and no
        // toast is shown.
        try { System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines)); AlertToast.Show(Lang.L("chatCopied")); }
        catch { }
    }

    void CopyMyLine()
    {
        // _serviceState is read once into a local, so the null checks and ChatLine see the same
        // snapshot.
        var fight = _serviceState; var me = fight?.Players.FirstOrDefault(p => p.IsSelf);
        if (fight is not null && me is not null) CopyChat([ChatLine(me, fight)]);
    }

    /// <summary>
    /// Matching ignores case, and paired names share one label. A null name reaches the default arm
    /// through the null switch value; null or empty falls back to a generic label, and any other
    /// unknown name is returned unchanged.
    /// </summary>
    static string ClassName(string name) => name?.ToLowerInvariant() switch
    {
        "fighter" or "templar" => Lang.L("cs448"),
        "gladiator" => Lang.L("cs449"),
        "ranger" => Lang.L("cs450"),
        "assassin" => Lang.L("cs451"),
        "chanter" => Lang.L("cs452"),
        "cleric" => Lang.L("cs453"),
        "sorcerer" => Lang.L("cs454"),
        "elementalist" or "spiritmaster" => Lang.L("cs455"),
        _ => name is { Length: > 0 } ? name : Lang.L("cs424")
    };

    /// <summary>
    /// Job ids in blocks of four map to fixed colours. Ids outside the listed blocks, including 37
    /// to 44, get the grey default.
    /// </summary>
    static Brush ClassBrush(uint job) => (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(job switch
    {
        >= 5 and <= 8 => "#d6775a",
        >= 9 and <= 12 => "#519ad5",
        >= 13 and <= 16 => "#42c9b5",
        >= 17 and <= 20 => "#9864c9",
        >= 21 and <= 24 => "#4daec5",
        >= 25 and <= 28 => "#c76cba",
        >= 29 and <= 32 => "#cea448",
        >= 33 and <= 36 => "#4eae8a",
        >= 45 and <= 48 => "#c45c66",
        _ => "#77839a"
    })!;

    void AddCaption(string text) => FarmRows.Children.Add(new TextBlock { Text = text, Foreground = OverlayBrush("#94FFFFFF"), FontSize = 10.5, Margin = new Thickness(4, 5, 0, 3) });

    /// <summary>
    /// The label fills the star column and trims with an ellipsis, while the value sits in the auto
    /// column with a minimum width of 72 so values line up right. Tooltips show the full text when
    /// it is trimmed. A null colour gives the dim default label brush.
    /// </summary>
    void AddRow(string label, string value, Brush colour = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new TextBlock { Text = label, Foreground = colour ?? OverlayBrush("#94FFFFFF"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label, Margin = new Thickness(6, 0, 0, 0) };
        var right = new TextBlock { Text = value, Foreground = OverlayBrush("#F0FFFFFF"), FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, TextAlignment = System.Windows.TextAlignment.Right, MinWidth = 72, ToolTip = value, Margin = new Thickness(8, 0, 5, 0) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(left); grid.Children.Add(right);
        // Each row is 23 high plus a 3-unit gap below it.
        FarmRows.Children.Add(new Border { Height = 23, Margin = new Thickness(0, 0, 0, 3), Background = OverlayBrush("#09FFFFFF"), CornerRadius = new CornerRadius(8), Child = grid });
    }

    /// <summary>
    /// Marking the event handled keeps parent elements from also acting on the click. Draw then
    /// rebuilds the panel with the flipped flag.
    /// </summary>
    void FarmHeader_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; _farmExpanded = !_farmExpanded; Draw(); }
    void FarmReset_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; LootResetRequested?.Invoke(); }
    /// <summary>
    /// This routed-event variant does not set Handled. Both report handlers do nothing until a
    /// session exists.
    /// </summary>
    void FarmReport_Click(object sender, RoutedEventArgs e) { if (_session is not null) FarmReportRequested?.Invoke(_session); }
    void FarmReportFooter_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; if (_session is not null) FarmReportRequested?.Invoke(_session); }
    void PvpHeader_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; _pvpExpanded = !_pvpExpanded; Draw(); }

    void AddGoalBar(FarmGoal goal, FarmSession session, ClientNames names)
    {
        AddCaption(Lang.L("cs456"));
        long have = Goals.Progress(goal, session, names);
        // A target of 0 or less gives 0 and avoids dividing by zero. For example, have 30 of 120
        // gives 0.25, and overshooting caps at 1.
        double fraction = goal.Target <= 0 ? 0 : Math.Clamp(have / (double)goal.Target, 0, 1);
        AddRow(goal.Title, Count(have) + " / " + Count(goal.Target));
        // Failed takes precedence over Done, which takes precedence over the accent colour. The
        // width starts at 0 until layout runs.
        var fill = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, CornerRadius = new CornerRadius(3), Background = Themes.Brush(goal.Failed ? "Bad" : goal.Done ? "Good" : "Accent"), Width = 0 };
        var track = new Border { Height = 3, CornerRadius = new CornerRadius(3), Background = OverlayBrush("#14FFFFFF"), Margin = new Thickness(6, 1, 6, 4), Child = fill };
        // The track's width is only known after layout, so the fill follows each size change and
        // keeps the captured fraction as the panel resizes.
        track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * fraction;
        FarmRows.Children.Add(track);
    }

    void ApplyExpanded()
    {
        ApplyEventFooterLayout(_overlayIdle);
        bool locked = LockedNow;
        var allowed = _settings.LockedAllow ?? [];
        // Header controls appear only while hovered; when locked, they also need at least one
        // allowed key.
        bool revealed = _hover && (!locked || allowed.Count > 0);
        // Unlocked, all four buttons show; locked, only those whose key is in LockedAllow.
        foreach (var (button, key) in new[] { (PersonalDpsButton, "scope"), (OverlayMenuButton, "menu"), (SettingsButton, "settings"), (CloseButton, "close") })
            button.Visibility = !locked || allowed.Contains(key) ? Visibility.Visible : Visibility.Collapsed;
        GroupFilterButton.Visibility = Visibility.Collapsed;
        Controls.Opacity = 1.0;
        ((TranslateTransform)Controls.RenderTransform).X = 0;
        Controls.IsHitTestVisible = revealed;
        Controls.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        // Hidden, unlike Collapsed, keeps the row's layout space while a fight is active.
        CurrencyRow.Visibility = _serviceState?.Active == true ? Visibility.Hidden : Visibility.Visible;
        // This uses the saved Locked setting rather than LockedNow, so the button stays reachable
        // without hover whenever that setting is on.
        LockButton.IsHitTestVisible = _hover || _settings.Locked;
        LockButton.Visibility = _hover || _settings.Locked ? Visibility.Visible : Visibility.Collapsed;
        LockButton.ToolTip = Lang.L(locked ? "ovLockOnTip" : "ovLockOffTip");
        RowsPanel.Visibility = Visibility.Visible;
        RowsScroll.Visibility = RowsPanel.Visibility;
        ResizeGrip.Visibility = _settings.Meter.ResizeByDrag && !locked && _hover ? Visibility.Visible : Visibility.Collapsed;
        bool inOrAfterFight = _serviceState?.Active == true || _fightEndedAt.HasValue;
        // The farm panel shows only when no fight is active and _fightEndedAt is empty, for
        // entitled users who show "farm".
        FarmPanel.Visibility = !inOrAfterFight && MainWindow.FarmEntitled && _settings.Showing("farm") ? Visibility.Visible : Visibility.Collapsed;
        // Every condition must hold: the boss panel setting, the element shown, a healthy service,
        // an active fight and a target with an HP percent.
        HpTrack.Visibility = _settings.ShowBossPanel && _settings.Showing("element-hp") && _serviceHealthy && _serviceState?.Active == true && _serviceState.Target?.HpPct.HasValue == true ? Visibility.Visible : Visibility.Collapsed;
        // The target bar shows only between fights, when a boss is still known and the combat view
        // is preferred.
        TargetBar.Visibility = _service is not null && _serviceHealthy && _settings.Showing("dps") && _settings.PreferCombatView && (_serviceState?.Active != true && _serviceState?.Boss is not null) ? Visibility.Visible : Visibility.Collapsed;
        OverlaySegments.Visibility = Visibility.Collapsed;
        if (OwnMeterTabs) PersonalDpsGlyph.Text = ScopeGlyph(MeterScope);
        // Any scope not listed gets the boss tooltip.
        if (OwnMeterTabs) PersonalDpsButton.ToolTip = Lang.L(MeterScope switch { "solo" => "ovScopeSoloTip", "dungeon" => "ovScopeDungeonTip", "pvp" => "ovScopePvpTip", _ => "ovScopeBossTip" });
        Card.CornerRadius = new CornerRadius(14);
        HeaderGlow.CornerRadius = new CornerRadius(14, 14, 0, 0);
        // Runs last so it sees the visibilities set above.
        ApplyHoverHeader();
    }

    void RefreshButtons()
    {
        // The icon, tooltip and opacity all follow LockedNow; 0.72 dims the button while locked.
        LockButtonText.Text = LockedNow ? "\uE72E" : "\uE785";
        LockButton.ToolTip = Lang.L(LockedNow ? "ovLockOnTip" : "ovLockOffTip");
        LockButton.Opacity = LockedNow ? 0.72 : 1;
        LockButton.IsHitTestVisible = _hover || _settings.Locked;
        LockButton.Visibility = _hover || _settings.Locked ? Visibility.Visible : Visibility.Collapsed;
        ApplyHoverHeader();
    }

    async void SegmentMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton button
            || button.Tag is not string mode) return;
        // The mode is read from the toggle's Tag and saved at once. State held for modes other
        // than the new one is dropped below.
        _settings.Meter.SegmentMode = mode; _config.Save();
        if (mode != "past") _segmentHistoryState = null;
        if (mode != "run") _segmentRunState = null;
        if (mode == "past" && _service is { } service)
        {
            var menu = new ContextMenu();
            try
            {
                // Asks for 12 fights, and Take caps the list at 12 whatever the service returns.
                // Start times are Unix seconds, shown in local time in the culture's short "g"
                // format.
                foreach (var fight in (await service.History(12)).Take(12))
                {
                    var item = new MenuItem { Header = Lang.L("segFightItem", fight.Target ?? Lang.L("dpsUnknownTarget"), DateTimeOffset.FromUnixTimeSeconds((long)fight.StartedAt).ToLocalTime().ToString("g", Lang.Culture)) };
                    // Each item loads its own fight into _segmentHistoryState, refreshes
                    // post-fight stats and redraws; failures leave the view as it was.
                    item.Click += async (_, _) =>
                    {
                        try
                        {
                            _segmentHistoryState = await service.Fight(fight.FightId);
                            LoadPostFightStats(_segmentHistoryState);
                            Draw();
                        }
                        catch { }
                    };
                    menu.Items.Add(item);
                }
            }
            catch { }
            // The menu opens only if at least one fight was listed. On an empty list or a failed
            // call no menu appears, but Draw below still runs.
            if (menu.Items.Count > 0) { button.ContextMenu = menu; menu.PlacementTarget = button; menu.IsOpen = true; }
        }
        // Run mode loads its state before the final Draw so the first draw shows it.
        if (mode == "run") await LoadOverlayRun();
        Draw();
    }

    // Reloads the chosen segment through the segment buttons' own handler.
    private Task ApplySegmentAsync()
    {
        var mode = _settings.Meter.SegmentMode;
        // Picks the toggle that matches the saved mode, with the fight button for any other value.
        // The handler reads the mode from that button's Tag, not from settings.
        SegmentMode_Click(mode == "run" ? SegmentRun : mode == "past" ? SegmentPast : SegmentFight, new RoutedEventArgs());
        return Task.CompletedTask;
    }
}
