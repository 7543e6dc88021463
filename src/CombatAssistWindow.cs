using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Skill cooldowns and buff timers in one overlay, redrawn on its own tick from the combat watcher. The frame pulses red (with an optional beep) when the player is on the wrong side. Click lock turns the window click-through.</summary>
sealed class CombatAssistWindow : Window
{
    readonly AppearanceConfig _config; readonly Icons _icons; readonly CombatAssist _engine;
    /// <summary>
    /// Read through on every use, so settings changes take effect on the next tick.
    /// </summary>
    AssistSettings A => _config.Assist;
    static readonly SolidColorBrush SideBrush = new(Color.FromRgb(0xFF, 0x4D, 0x5E));
    static readonly Color Green = Color.FromRgb(0x7F, 0xE3, 0x9A), Gold = Color.FromRgb(0xF4, 0xC9, 0x6A);
    DateTime _pulseUntil = DateTime.MinValue, _beepAt = DateTime.MinValue;
    readonly WrapPanel _buffs = new(), _cds = new();
    readonly StackPanel _root = new();
    readonly TextBlock _hint = new() { FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xDD, 0xE6, 0xFF)), Margin = new Thickness(2, 0, 2, 4) };
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly Border _frame = new() { Padding = new Thickness(2), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), BorderBrush = Brushes.Transparent };
    DpsService? _service;
    bool _overlayShown = true;

    internal CombatAssistWindow(AppearanceConfig config, Icons icons)
    {
        _config = config; _icons = icons; _engine = new CombatAssist(config.Assist);
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        _root.Children.Add(_hint); _root.Children.Add(_buffs); _root.Children.Add(_cds);
        _frame.Child = _root; Content = _frame;

        WindowDrag.Attach(this, _root, () => !A.Locked);
        // Saves the place after a drag, only while unlocked.
        MouseLeftButtonUp += (_, _) => { if (!A.Locked) { A.Left = Left; A.Top = Top; _config.Save(); } };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // First placement puts the window about centred across the work area and 62% of the
            // way down. A NaN position means none has been saved.
            Left = double.IsNaN(A.Left) ? wa.Left + wa.Width / 2 - 150 : A.Left;
            Top = double.IsNaN(A.Top) ? wa.Top + wa.Height * 0.62 : A.Top;
            // Keeps the window sized to its content, so it grows or shrinks with the tile count on
            // later ticks.
            SizeToContent = SizeToContent.WidthAndHeight;
            ApplyLock();
        };
        // A failed poll or draw is swallowed, so one bad tick neither reaches the dispatcher nor
        // stops later ticks.
        _timer.Tick += async (_, _) => { try { await Tick(); } catch { } };
        _timer.Start();
        // The flag is set before the timer stops so a tick already queued returns at once.
        Closed += (_, _) => { _closed = true; _timer.Stop(); _engine.Dispose(); };
    }

    internal void Use(DpsService service) => _service = service;

    /// <summary>Whether the meter overlay is showing; this window follows it unless set to stay when it is hidden.</summary>
    internal void OverlayShown(bool shown) => _overlayShown = shown;

    /// <summary>The watcher behind this window.</summary>
    internal CombatAssist Engine => _engine;

    internal void ApplyLock()
    {
        // The handle is zero until the window has been shown once. Loaded and each Show call this
        // again.
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle; if (h == IntPtr.Zero) return;
        var ex = NativeApi.GetWindowLong(h, NativeApi.GWL_EXSTYLE);
        // WS_EX_TRANSPARENT lets mouse input fall through to the window below. Clearing it makes
        // the overlay draggable again.
        NativeApi.SetWindowLong(h, NativeApi.GWL_EXSTYLE, A.Locked ? (ex | NativeApi.WS_EX_TRANSPARENT) : (ex & ~NativeApi.WS_EX_TRANSPARENT));
        Cursor = A.Locked ? null : System.Windows.Input.Cursors.SizeAll;
    }

    internal void ResetPlace() { A.Left = A.Top = double.NaN; var wa = SystemParameters.WorkArea; Left = wa.Left + wa.Width / 2 - ActualWidth / 2; Top = wa.Top + wa.Height * 0.62; _config.Save(); }

    bool _closed;
    /// <summary>One pass: poll the watcher, decide whether the window shows, then draw the lists and the wrong-side pulse.</summary>
    async Task Tick()
    {
        if (_closed) return; // the timer can fire once more after the window closed
        if (!A.Enabled || _service is null) { if (IsVisible) Hide(); return; }
        var snap = await _engine.Poll(_service);
        // The window can close while the poll is awaited, so the flag is checked again before
        // drawing.
        if (snap is null || _closed) return;
        // Shows only in a fight when OnlyInFight is set, and only while the meter overlay shows
        // unless StayWhenHidden is set.
        var show = (!A.OnlyInFight || snap.Fighting) && (A.StayWhenHidden || _overlayShown);
        // "cds" drops buffs and "buffs" drops cooldowns; any other mode keeps both.
        IReadOnlyList<CombatAssist.Item> buffs = A.Mode is "cds" ? [] : snap.Buffs;
        var cds = A.Mode is "buffs" ? new List<CombatAssist.Item>()
            : [.. snap.Cooldowns.Where(c => !A.OnlyWhenActive || c.Remaining > 0)];
        // With OnlyWhenActive and nothing running, the window hides rather than showing an empty
        // frame.
        if (A.OnlyWhenActive && buffs.Count == 0 && cds.Count == 0) show = false;
        if (!show) { if (IsVisible) Hide(); return; }
        Draw(buffs, cds, snap.Live);
        Pulse(snap.WrongSide);
        // Reapplied on every Show so the click-through style matches the current lock.
        if (!IsVisible) { Show(); ApplyLock(); }
    }

    /// <summary>Pulses the frame red (with a beep at most every two seconds); once the bit clears the pulse just times out on its own, so the alert does not hang around forever.</summary>
    void Pulse(bool wrong)
    {
        var now = DateTime.UtcNow;
        if (wrong)
        {
            // Each wrong-side tick extends the pulse by 0.6 s. At the 250 ms tick the frame stays
            // red while the bit holds and clears within 0.6 s after.
            _pulseUntil = now.AddSeconds(0.6);
            // Beeps at most once every 2 s. Volume 0–100 maps to 0–1, e.g. 75 → 0.75.
            if (A.SideSound && (now - _beepAt).TotalSeconds >= 2) { _beepAt = now; AlertSound.Play("warning-double", Math.Clamp(A.VoiceVolume, 0, 100) / 100.0); }
        }
        _frame.BorderBrush = now < _pulseUntil ? SideBrush : Brushes.Transparent;
    }

    internal void Draw(IReadOnlyList<CombatAssist.Item> buffs, IReadOnlyList<CombatAssist.Item> cds, bool live)
    {
        // Size is a percent clamped to 60–200, e.g. 150 → 1.5×.
        var scale = Math.Clamp(A.Size, 60, 200) / 100.0;
        _root.LayoutTransform = new ScaleTransform(scale, scale);
        // The bars theme always stacks vertically, whatever Horizontal says.
        var horiz = A.Horizontal || A.Theme is "bars";
        _buffs.Orientation = _cds.Orientation = horiz && A.Theme is not "bars" ? Orientation.Horizontal : Orientation.Vertical;
        _root.Orientation = horiz ? Orientation.Vertical : Orientation.Horizontal;
        _hint.Text = A.Locked ? "" : Lang.L("caDragHint");
        _hint.Visibility = A.Locked ? Visibility.Collapsed : Visibility.Visible;

        // In the split theme a buff whose skill also has a cooldown tile is drawn onto that tile
        // instead of on its own row.
        var paired = A.Theme is "split"
            ? buffs.Where(b => cds.Any(c => c.Key == Resolve(b))).GroupBy(Resolve).ToDictionary(g => g.Key, g => g.MaxBy(b => b.Remaining)!)
            : new Dictionary<int, CombatAssist.Item>();
        _buffs.Children.Clear();
        // Buffs paired onto a cooldown tile are left out of the buff row so they are not drawn
        // twice.
        foreach (var b in buffs) if (!paired.ContainsKey(Resolve(b))) if (Tile(b) is { } v) _buffs.Children.Add(v);
        _cds.Children.Clear();
        foreach (var c in cds) if (Tile(c, paired.GetValueOrDefault(c.Key)) is { } v) _cds.Children.Add(v);
        _buffs.Margin = new Thickness(0, 0, horiz ? 0 : 6, horiz && _buffs.Children.Count > 0 ? 4 : 0);
    }

    FrameworkElement? Tile(CombatAssist.Item item, CombatAssist.Item? buff = null) => A.Theme switch
    {
        "bars" => Bar(item),
        "ring" => Ring(item),
        _ => Icon(item, buff),
    };

    /// <summary>The item's own icon, then the data file's icon for its skill, then the game icon set.</summary>
    ImageSource? Picture(CombatAssist.Item item) => EventIcons.Skill(item.Icon) ?? EventIcons.Skill(AssistData.Find(item.Key)?.Icon) ?? _icons?.SkillOf(item.Icon);

    /// <summary>
    /// Returns null when timers are off or nothing is left. 75 s → "1:15", 42.3 → "42", 7.34 →
    /// "7.3". With TimeFont 150 a 14 pt base becomes 21 pt.
    /// </summary>
    TextBlock? Seconds(double secs, double font, HorizontalAlignment h, VerticalAlignment v)
        => A.ShowTimers && secs > 0 ? new TextBlock
        {
            Text = secs >= 60 ? $"{(int)secs / 60}:{(int)secs % 60:00}" : secs >= 10 ? $"{secs:0}" : $"{secs:0.0}",
            Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = font * Math.Clamp(A.TimeFont, 50, 150) / 100, HorizontalAlignment = h, VerticalAlignment = v,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 0, Opacity = 1 },
        }
        : null;

    FrameworkElement? Icon(CombatAssist.Item item, CombatAssist.Item? buff = null)
    {
        var g = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 4, 4), Opacity = Math.Clamp(A.IconOpacity, 20, 100) / 100.0, ToolTip = item.Name };
        var src = Picture(item);
        // An item with no picture gets no tile at all, in every theme.
        if (src is null) return null;
        var running = !item.Buff && item.Remaining > 0;
        // Invert flips which state is dimmed: ready skills instead of cooling ones.
        var dim = A.Invert ? !running : running;
        var img = new Image { Source = src, Width = 40, Height = 40, Stretch = Stretch.Uniform };
        // A paired tile is never dimmed; its two halves show the state instead.
        if (dim && buff is null) img.Opacity = 0.35;
        g.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = img });
        if (buff is not null)
        {
            // A buff paired with its skill: a green upper-left half, a dark lower-right half while the skill
            // cools down, the buff time in the top corner and the cooldown in the bottom one.
            var win = new Canvas { Clip = new RectangleGeometry(new Rect(0, 0, 40, 40), 8, 8) };
            win.Children.Add(new System.Windows.Shapes.Polygon { Points = [new(0, 0), new(40, 0), new(0, 40)], Fill = new SolidColorBrush(Color.FromArgb(0x55, Green.R, Green.G, Green.B)) });
            if (running) win.Children.Add(new System.Windows.Shapes.Polygon { Points = [new(40, 0), new(40, 40), new(0, 40)], Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) });
            g.Children.Add(win);
            g.Children.Add(new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Green) });
            if (Seconds(buff.Remaining, 11, HorizontalAlignment.Left, VerticalAlignment.Top) is { } bs) { bs.Margin = new Thickness(3, 1, 0, 0); g.Children.Add(bs); }
            if (Seconds(item.Remaining, 11, HorizontalAlignment.Right, VerticalAlignment.Bottom) is { } cs) { cs.Margin = new Thickness(0, 0, 3, 1); g.Children.Add(cs); }
            return g;
        }
        // The dark overlay rises from the bottom in proportion to time left, e.g. 6 of 20 s → 12
        // px.
        if (running && item.Total > 0)
            g.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Bottom, Height = 40 * Math.Clamp(item.Remaining / item.Total, 0, 1), CornerRadius = new CornerRadius(0, 0, 8, 8), Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)) });
        if (item.Buff && item.Total > 0)
        {
            // A buff shows its time left as a thin green bar along the bottom.
            g.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Height = 3, Margin = new Thickness(2, 0, 2, 2), Width = 36 * Math.Clamp(item.Remaining / item.Total, 0, 1), Background = new SolidColorBrush(Green), CornerRadius = new CornerRadius(2) });
        }
        g.Children.Add(new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(item.Buff ? 2 : 1), BorderBrush = new SolidColorBrush(item.Buff ? Green : running ? Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF) : Gold) });
        if (Seconds(item.Remaining, 14, HorizontalAlignment.Center, VerticalAlignment.Center) is { } t) g.Children.Add(t);
        return g;
    }

    FrameworkElement? Ring(CombatAssist.Item item)
    {
        var src = Picture(item); if (src is null) return null;
        // A zero total gives a zero share, so neither wedge nor arc is drawn.
        var running = !item.Buff && item.Remaining > 0; var share = item.Total > 0 ? Math.Clamp(item.Remaining / item.Total, 0, 1) : 0;
        var g = new Grid { Width = 40, Height = 40, Margin = new Thickness(0, 0, 4, 4), Opacity = Math.Clamp(A.IconOpacity, 20, 100) / 100.0, ToolTip = item.Name };
        var img = new Image { Source = src, Width = 40, Height = 40, Stretch = Stretch.Uniform, Clip = new EllipseGeometry(new Point(20, 20), 18, 18) };
        if (A.Invert ? !running : running) img.Opacity = 0.35;
        g.Children.Add(img);
        // A running cooldown darkens a wedge from 12 o'clock for the share still left.
        if (running && share > 0) g.Children.Add(new System.Windows.Shapes.Path { Data = Sweep(40, 18, share, pie: true), Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) });
        // The outline ring, with a green arc over it for a buff's time left.
        g.Children.Add(new System.Windows.Shapes.Ellipse { StrokeThickness = 1.5, Stroke = new SolidColorBrush(item.Buff ? Color.FromArgb(0x55, Green.R, Green.G, Green.B) : running ? Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF) : Gold), Margin = new Thickness(1) });
        if (item.Buff && share > 0 && Sweep(40, 18.5, share, pie: false) is { } geom) g.Children.Add(new System.Windows.Shapes.Path { Data = geom, Stroke = new SolidColorBrush(Green), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        if (Seconds(item.Remaining, 14, HorizontalAlignment.Center, VerticalAlignment.Center) is { } t) g.Children.Add(t);
        return g;
    }

    /// <summary>A filled wedge starting at 12 o'clock and running clockwise over the given share, or (given pie is false) just its arc; a full share is a whole circle.</summary>
    static Geometry Sweep(double size, double r, double share, bool pie)
    {
        var c = new Point(size / 2, size / 2);
        // An arc whose end point equals its start draws nothing, so a share this close to full is
        // drawn as a whole circle instead.
        if (share >= 0.999) return new EllipseGeometry(c, r, r);
        var angle = share * 2 * Math.PI;
        var start = new Point(c.X, c.Y - r);
        var fig = new PathFigure { StartPoint = pie ? c : start, IsClosed = pie, IsFilled = pie };
        // This edge from the centre to the top is not stroked, so a wedge shows no radius line.
        if (pie) fig.Segments.Add(new LineSegment(start, false));
        // The end point runs clockwise from 12 o'clock. With share 0.25 the angle is π/2, so the
        // end is (c.X + r, c.Y), at 3 o'clock. The large-arc flag must be set past half a turn or
        // WPF takes the short way round.
        fig.Segments.Add(new ArcSegment(new Point(c.X + r * Math.Sin(angle), c.Y - r * Math.Cos(angle)), new Size(r, r), 0, share > 0.5, SweepDirection.Clockwise, true));
        return new PathGeometry([fig]);
    }

    FrameworkElement? Bar(CombatAssist.Item item)
    {
        var src = Picture(item); if (src is null) return null;
        var running = !item.Buff && item.Remaining > 0; var share = item.Total > 0 ? Math.Clamp(item.Remaining / item.Total, 0, 1) : 0;
        var g = new Grid { Height = 24, Margin = new Thickness(0, 0, 0, 3), Opacity = Math.Clamp(A.IconOpacity, 20, 100) / 100.0, ToolTip = item.Name };
        // Icon, name-with-fill and timer columns, 230 px in all.
        foreach (var w in new double[] { 24, 166, 40 }) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        var back = new Border { Background = new SolidColorBrush(Color.FromArgb(0xA0, 0x10, 0x14, 0x22)), CornerRadius = new CornerRadius(5) }; Grid.SetColumnSpan(back, 3); g.Children.Add(back);
        var img = new Image { Source = src, Width = 24, Height = 24, Stretch = Stretch.Uniform };
        if (A.Invert ? !running : running) img.Opacity = 0.35;
        g.Children.Add(new Border { CornerRadius = new CornerRadius(5, 0, 0, 5), ClipToBounds = true, Child = img });
        var col = item.Buff ? Green : Gold;
        // Fill width follows the share left, e.g. 0.5 → 83 of 166 px. A ready cooldown gets no
        // fill.
        if (share > 0 && (item.Buff || running)) { var fill = new Border { Width = 166 * share, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Color.FromArgb(0x80, col.R, col.G, col.B)) }; Grid.SetColumn(fill, 1); g.Children.Add(fill); }
        var name = new TextBlock { Text = item.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = item.Buff || running ? Brushes.White : new SolidColorBrush(Gold), Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 0, Opacity = 1 } }; Grid.SetColumn(name, 1); g.Children.Add(name);
        if (Seconds(item.Remaining, 12, HorizontalAlignment.Right, VerticalAlignment.Center) is { } t) { t.Margin = new Thickness(0, 0, 6, 0); Grid.SetColumn(t, 2); g.Children.Add(t); }
        return g;
    }

    /// <summary>A sample window in the given theme, drawn with Ranger cooldowns, two buffs and a potion, optionally with the wrong-side frame pulsing.</summary>
    internal static Window Preview(string theme = "icons", bool wrongSide = false)
    {
        // Icons is null here; Picture skips the game icon set in that case.
        var w = new CombatAssistWindow(new AppearanceConfig { Assist = { Enabled = true, Class = "Ranger", Theme = theme } }, null) { Left = 40, Top = 40 };
        // With no service attached, a tick would hide the window, so the timer is stopped to keep
        // the sample drawing on screen.
        w._timer.Stop();
        var cds = AssistData.ForClass("Ranger").Where(s => s.Cd > 0).Take(6).ToList();
        var buffs = AssistData.ForClass("Ranger").Where(s => s.Stigma).Take(2).ToList();
        // Even slots run at 40% of their cooldown, odd ones are ready, so both looks appear.
        var demo = cds.Select((s, i) => new CombatAssist.Item(s.Id, s.Name, s.Icon, i % 2 == 0 ? s.Cd * 0.4 : 0, s.Cd, false)).ToList();
        // The split theme pairs a buff tile with the skill slot it reminds you about, so give it a slot of its own to sit in.
        if (theme is "split" && !demo.Any(c => c.Key == buffs[0].Id)) demo.Insert(0, new CombatAssist.Item(buffs[0].Id, buffs[0].Name, buffs[0].Icon, 21, 30, false));
        // One potion goes in too, part way through its cooldown.
        if (AssistData.Potions.FirstOrDefault() is { } potion) demo.Add(new CombatAssist.Item(potion.Id, potion.Name, potion.Icon, potion.Cd * 0.6, potion.Cd, false));
        // Needs at least two stigma skills for the class, or indexing the buff list throws.
        w.Draw([new CombatAssist.Item(buffs[0].Id, buffs[0].Name, buffs[0].Icon, 11.4, 15, true), new CombatAssist.Item(buffs[1].Id, buffs[1].Name, buffs[1].Icon, 4.2, 10, true)], demo, true);
        if (wrongSide) w.Pulse(true);
        return w;
    }

    /// <summary>Builds the preview in every theme and checks the tile counts, the measured size, the orientation and the wrong-side frame.</summary>
    internal static void SelfTest()
    {
        foreach (var theme in new[] { "icons", "ring", "bars", "split" })
        {
            var w = (CombatAssistWindow)(object)Preview(theme, theme is "icons");
            try
            {
                // Measuring without showing gives a desired size to check.
                w._frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Split expects one buff row tile because the other buff is drawn onto its skill's
                // cooldown tile. Only the icons preview pulses, so only it may have the red frame.
                if (w._cds.Children.Count < 2 || w._buffs.Children.Count != (theme is "split" ? 1 : 2) || w._frame.DesiredSize.Width < 40 || (theme is "bars" && w._cds.Orientation != Orientation.Vertical) || ((theme is "icons") != (w._frame.BorderBrush == (Brush)SideBrush)))
                    throw new Exception($"Assist theme {theme}: {w._buffs.Children.Count} buffs, {w._cds.Children.Count} cooldowns, {w._frame.DesiredSize}");
            }
            finally { w.Close(); }
        }
    }

    /// <summary>The skill a buff belongs to, or its own key when the data file does not know it.</summary>
    internal static int Resolve(CombatAssist.Item b) => AssistData.Of(b.Key)?.Id ?? b.Key;
}
