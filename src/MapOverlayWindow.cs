using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Floating map card. It owns only presentation state, so live tracker logic stays separate.</summary>
internal sealed class MapOverlayWindow : Window
{
    static readonly Brush Card = Frozen(new SolidColorBrush(Color.FromArgb(0xF2, 0x14, 0x1F, 0x36)));
    static readonly Brush Rim = Frozen(new SolidColorBrush(Color.FromArgb(0x66, 0x7A, 0x82, 0x99)));
    static readonly Brush ChipBack = Frozen(new SolidColorBrush(Color.FromRgb(0x26, 0x33, 0x4F)));
    static readonly Brush ChipLine = Frozen(new SolidColorBrush(Color.FromRgb(0x53, 0x60, 0x80)));
    static readonly Brush Soft = Frozen(new SolidColorBrush(Color.FromRgb(0xB9, 0xC5, 0xE3)));
    static readonly Brush Done = Frozen(new SolidColorBrush(Color.FromRgb(0x48, 0xBB, 0x78)));
    static readonly Geometry ChipArrow = Frozen(Geometry.Parse("M 4,0 L 8,9 L 4,7 L 0,9 Z"));
    /// <summary>
    /// Opaque black so that, under the near-zero header opacity, the strip's pixels still carry
    /// some alpha and keep receiving clicks.
    /// </summary>
    static readonly Brush Catch = Frozen(new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00)));
    readonly OverlaySettings _settings;
    readonly Action _close;
    readonly Action _save;
    readonly TextBlock _title;
    readonly TextBlock _problem;
    readonly WrapPanel _chips;
    readonly DockPanel _header;
    readonly Border _frame, _card, _grip;
    readonly TextBlock _lock, _zoomOut, _zoomIn, _auto, _eye;
    readonly TextBlock[] _buttons;
    readonly System.Windows.Threading.DispatcherTimer _pointer;
    /// <summary>
    /// About 2/255 opacity: low enough to look absent, but still above zero. A layered window
    /// passes clicks through fully transparent pixels, so the header would stop taking the mouse at
    /// zero.
    /// </summary>
    const double BareLockedOpacity = 2.0 / 255.0;
    Point? _resizeFrom;
    Size _resizeStart;
    readonly System.Windows.Threading.DispatcherTimer _saveTimer;
    string _chipKey = "";
    IntPtr _handle;
    bool _lockShown, _bare;

    internal MapOverlayWindow(Window? owner, OverlaySettings settings, MapAssets? assets,
        Action close, Action save)
    {
        _title = new()
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        _problem = new()
        {
            FontSize = 11, Foreground = Soft, TextWrapping = TextWrapping.Wrap,
            Margin = new(2, 6, 2, 0), Visibility = Visibility.Collapsed
        };
        _chips = new() { Margin = new(0, 6, 0, 0) };
        // A click-through window gets no mouse messages, so while locked or hiding its chrome the
        // card polls the cursor every 25 ms instead. ApplyLock starts this timer only in those
        // modes.
        _pointer = new(System.Windows.Threading.DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(25) };
        // Debounce for saving. Every caller does Stop then Start, so a burst of drags, zooms or
        // resizes ends in a single save 400 ms after the last one.
        _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
        View = new() { Radius = 8, Interactive = false, Pan = true, Tips = true, Follow = true };
        _settings = settings;
        _close = close;
        _save = save;
        if (owner != null) Owner = owner;
        Title = Lang.L("mapTitle"); Topmost = true; ShowActivated = false; ShowInTaskbar = false;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Transparent; SizeToContent = SizeToContent.Height;
        Width = Math.Clamp(settings.MapWidth, 240, 640);
        WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        // The default puts the right edge at 80% of the work area. For example, a 1920 wide area
        // at 0 and a 300 wide card give Left 1236.
        Left = double.IsFinite(settings.MapLeft) ? settings.MapLeft : area.Left + area.Width * 0.8 - Width;
        Top = double.IsFinite(settings.MapTop) ? settings.MapTop : area.Top + area.Height * 0.55 - 200;
        (Left, Top) = OnScreen(Left, Top, Width, new(
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight));
        View.Attach(assets);
        View.UserMoved += () =>
        {
            // Panning by hand ends Auto but keeps the zoom it had reached, so the view does not
            // jump back to the stored zoom.
            if (_settings.MapAutoZoom) { _settings.MapAutoZoom = false; _settings.MapZoom = View.Zoom; }
            _saveTimer.Stop(); _saveTimer.Start();
        };
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        var header = new DockPanel
        {
            Height = 34, Background = Brushes.Transparent
        };
        _header = header;
        header.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so the state is checked first and
            // the catch covers a release that races it.
            if (_settings.MapLocked || e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch (InvalidOperationException) { /* released outside */ }
        };
        var closeButton = Button("×", Lang.L("mapHide"), () => _close());
        closeButton.FontSize = 16; _lock = Button("", "", ToggleLock);
        _zoomIn = Button("+", Lang.L("mapZoomIn"), () => ManualZoom(0.5));
        _zoomOut = Button("−", Lang.L("mapZoomOut"), () => ManualZoom(-0.5));
        _auto = Button("A", Lang.L("mapAutoTip"), () =>
        {
            _settings.MapAutoZoom = true; View.Follow = true; View.InvalidateVisual();
            _saveTimer.Stop(); _saveTimer.Start();
        });
        _auto.FontSize = 12; _auto.FontWeight = FontWeights.SemiBold;
        _eye = Button("", "", () =>
        {
            _settings.MapHideUi = !_settings.MapHideUi; ApplyEye(); _save();
        });
        _eye.FontFamily = new("Segoe MDL2 Assets"); _eye.FontSize = 13;
        _buttons = [closeButton, _lock, _zoomIn, _zoomOut, _auto, _eye];
        // Docked Right, the first button added ends up rightmost, so close sits at the far edge.
        // The title is added after them and fills the remaining space as the last child.
        foreach (var b in _buttons) { DockPanel.SetDock(b, Dock.Right); header.Children.Add(b); }
        _pointer.Tick += (_, _) =>
        {
            if (!IsVisible) return;
            // The `|| _bare` part lets the card come back out of bare once hide mode is switched
            // off. While resizing or hovering, the chrome stays shown.
            if (_settings.MapHideUi || _bare) ApplyBare(_settings.MapHideUi && _resizeFrom == null && !CursorOver());
            // GetCursorPos reports device pixels, which is the same space ScreenRect uses for the
            // header test.
            if (GetCursorPos(out var at)) ApplyPointer(at.X, at.Y);
        };
        header.Children.Add(_title);
        _frame = new()
        {
            CornerRadius = new(8), ClipToBounds = true,
            Height = Math.Clamp(settings.MapHeight, 160, 560),
            Child = View, Margin = new(-4, 0, -4, 0)
        };
        // Each wheel event zooms by a fixed half step, whatever its delta.
        _frame.MouseWheel += (_, e) => { ManualZoom(e.Delta > 0 ? 0.5 : -0.5); e.Handled = true; };
        var stack = new StackPanel();
        stack.Children.Add(header); stack.Children.Add(_frame);
        stack.Children.Add(_problem);
        stack.Children.Add(_chips);
        _grip = new()
        {
            Width = 16, Height = 16, Background = Brushes.Transparent, Cursor = Cursors.SizeNWSE,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 2, 2), ToolTip = Lang.L("mapResize"),
            Child = new Path
            {
                Data = Geometry.Parse("M14,2 L2,14 M14,7 L7,14 M14,12 L12,14"),
                Stroke = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)), StrokeThickness = 1.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            }
        };
        _grip.MouseLeftButtonDown += (_, e) =>
        {
            // Positions are taken relative to the window. Its top-left does not move during a
            // resize, so the offset from here stays meaningful. Capture keeps moves coming once
            // the pointer leaves the 16 px grip.
            _resizeFrom = e.GetPosition(this); _resizeStart = new(Width, _frame.Height);
            _grip.CaptureMouse(); e.Handled = true;
        };
        _grip.MouseMove += (_, e) =>
        {
            if (_resizeFrom is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
            var at = e.GetPosition(this) - from;
            // Same bounds as the constructor and Update. For example, a 300 wide start dragged 500
            // to the right stops at 640.
            _settings.MapWidth = Math.Round(Math.Clamp(_resizeStart.Width + at.X, 240, 640));
            _settings.MapHeight = Math.Round(Math.Clamp(_resizeStart.Height + at.Y, 160, 560));
            Width = _settings.MapWidth; _frame.Height = _settings.MapHeight;
        };
        // Releasing capture raises LostMouseCapture, which ends the drag. That handler also runs
        // if capture is taken away, so a resize can never be left hanging.
        _grip.MouseLeftButtonUp += (_, _) => { if (_resizeFrom != null) _grip.ReleaseMouseCapture(); };
        _grip.LostMouseCapture += (_, _) =>
        {
            if (_resizeFrom == null) return;
            _resizeFrom = null; _saveTimer.Stop(); _saveTimer.Start();
        };
        _card = new()
        {
            Background = Card, BorderBrush = Rim, BorderThickness = new(1), CornerRadius = new(13),
            Padding = new(10, 0, 10, 10), Child = stack
        };
        Content = new Grid { Children = { _card, _grip } };
        SourceInitialized += (_, _) =>
        {
            _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle exists only from here on. ApplyPointer does nothing while it is zero, so
            // the lock's click-through style is applied again now.
            ApplyLock();
        };
        LocationChanged += (_, _) => SavePlacement();
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _save(); };
        Closed += (_, _) =>
        {
            _pointer.Stop();
            // Flushes a save only if one is still pending, so the last change is not lost on
            // close.
            if (!_saveTimer.IsEnabled) return;
            _saveTimer.Stop(); _save();
        };
        // Sets icons, grip and timer now. The window style waits for SourceInitialized.
        ApplyLock(); ApplyEye();
    }

    /// <summary>The inner view is exposed only so startup can self-test its pure scene mapping.</summary>
    internal MapView View { get; }
    internal OverlaySettings Settings => _settings;

    TextBlock Button(string text, string tip, Action click)
    {
        var b = new TextBlock
        {
            Text = text, FontSize = 14, Foreground = Soft, Width = 22, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = tip,
            // Without an explicit background the 22px box has no background at all, and only the
            // glyph itself takes the click, collapsing the effective hit target to ~16px.
            Background = Brushes.Transparent, FontFamily = new("Segoe UI Symbol")
        };
        // Handled stops the header's DragMove from starting on a button press.
        b.MouseLeftButtonDown += (_, e) => { e.Handled = true; click(); };
        b.MouseEnter += (_, _) => b.Foreground = Brushes.White;
        b.MouseLeave += (_, _) => b.Foreground = Soft;
        return b;
    }
    void ToggleLock()
    {
        _settings.MapLocked = !_settings.MapLocked;
        ApplyLock(); _save();
    }

    void ApplyEye()
    {
        _eye.Text = _settings.MapHideUi ? "\uED1A" /* eye struck through */ : "\uE890" /* eye */;
        _eye.ToolTip = Lang.L(_settings.MapHideUi ? "mapShowUi" : "mapHideUi");
    }

    void ManualZoom(double step)
    {
        // Adjusting while Auto is on releases Auto rather than setting a value that would vanish the
        // instant the arrow last moved. It starts from where the current frame says you are.
        double basis = _settings.MapAutoZoom ? View.Zoom : _settings.MapZoom;
        _settings.MapAutoZoom = false;
        // Rounds to the nearest half step, then clamps. For example, basis 1.3 plus 0.5 gives 1.8,
        // which becomes 2.0. The lower bound drops below -4 only when the world's own zoom is
        // lower.
        _settings.MapZoom = Math.Clamp(Math.Round((basis + step) * 2) / 2, Math.Min(-4, View.WorldZoom), 2);
        View.Zoom = _settings.MapZoom;
        View.InvalidateVisual();
        _saveTimer.Stop(); _saveTimer.Start();
    }

    internal void ApplyLock()
    {
        // What the button shows follows the setting, not the pointer: the exit door must be visible exactly
        // when it is needed, and hiding it on mouse-out took the only way back out with it.
        _lockShown = _settings.MapLocked;
        _lock.Text = _settings.MapLocked ? "🔒" : "🔓";
        _lock.ToolTip = Lang.L(_settings.MapLocked ? "mapUnlock" : "mapLock");
        _grip.Visibility = _settings.MapLocked || _bare ? Visibility.Collapsed : Visibility.Visible;
        if (_settings.MapLocked || _settings.MapHideUi) _pointer.Start(); else _pointer.Stop();
        ApplyHeaderLook();
        // When GetCursorPos fails, int.MinValue lies outside any header rectangle, so a locked
        // card goes fully click-through.
        ApplyPointer(GetCursorPos(out var at) ? at.X : int.MinValue, at.Y);
    }

    /// <summary>While the card is locked its whole surface stays click-through, so clicks in the game are
    /// never eaten by hovering it, in either hide mode. Only the header, while the pointer is actually over
    /// it, takes the mouse back: that is what makes "Click through" recoverable without a hotkey. The change
    /// is idempotent and skips redundant SetWindowLongPtr calls.</summary>
    void ApplyPointer(int x, int y)
    {
        if (_handle == 0) return;
        IntPtr style = GetWindowLongPtr(_handle, GWL_EXSTYLE);
        // NOACTIVATE keeps focus in the game when the card is clicked. TOOLWINDOW keeps it out of
        // Alt+Tab.
        IntPtr want = style | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
        want = _settings.MapLocked && !OverButton(x, y) ? want | WS_EX_TRANSPARENT : want & ~WS_EX_TRANSPARENT;
        // Unlocked it must keep the mouse even while chrome-free: that is the one way back to the lock button.
        if (want != style) SetWindowLongPtr(_handle, GWL_EXSTYLE, want);
    }

    /// <summary>The test lives where the buttons live. It used to be a count of how many the card showed,
    /// which meant hiding one was not enough: hiding just the lock moved its slot onto the next one and that
    /// one still "clicked". An empty-handed unlocked window has no exit, so its whole header takes a click.</summary>
    bool OverButton(int x, int y) => ScreenRect(_header).Contains(x, y);

    /// <summary>A locked bare card hands its header over as an almost invisible strip, because the buttons
    /// carry no background of their own. The strip is black rather than see-through so it still takes the
    /// click; an unlocked bare card hides the header entirely.</summary>
    void ApplyHeaderLook()
    {
        // Only a bare, locked card needs the faint catch strip. A bare, unlocked card shows no
        // header at all.
        bool over = _bare && _settings.MapLocked;
        _header.Background = over ? Catch : Brushes.Transparent;
        _header.Opacity = !_bare ? 1 : over ? BareLockedOpacity : 0;
    }

    /// <summary>Clamps a card back onto a monitor. Its own test, because how the width and height combine was the
    /// whole of what broke: one pixel off and you cannot see the window or reach its lock button.</summary>
    internal static (double Left, double Top) OnScreen(double left, double top, double width, Rect screen)
    {
        if (screen.Width < 1 || screen.Height < 1) return (left, top); // screens not reported yet: leave it
        // The whole width stays on screen, or the card is pinned to the left edge when it is wider
        // than the screen. At least 40 px of height stays above the bottom, enough for the 34 px
        // header. For example, 2500,1200 at width 300 on 1920x1080 becomes 1620,1040.
        return (Math.Clamp(left, screen.Left, Math.Max(screen.Left, screen.Right - Math.Min(width, screen.Width))),
            Math.Clamp(top, screen.Top, Math.Max(screen.Top, screen.Bottom - 40)));
    }

    /// <summary>Where a header button is on screen, in device pixels, for the hit test above.</summary>
    static Rect ScreenRect(FrameworkElement e)
    {
        // Before layout, or when not in a window, this returns Rect.Empty. Empty contains no
        // point, so a locked card then counts as not hovered and stays click-through.
        if (e.ActualWidth <= 0 || PresentationSource.FromVisual(e) == null) return Rect.Empty;
        return new(e.PointToScreen(new(0, 0)), e.PointToScreen(new(e.ActualWidth, e.ActualHeight)));
    }

    /// <summary>A locked card's map must reach its buttons and only its buttons. Leaving a click for the
    /// distance circle on a screen with no button was far worse than blocking it: it became the way in to a
    /// window whose own header said you could walk away from it.</summary>
    internal void AssertLockTarget()
    {
        Point Mid(FrameworkElement i) { var r = ScreenRect(i); return new(r.X + r.Width / 2, r.Y + r.Height / 2); }
        bool Through(Point at)
        {
            ApplyPointer((int)at.X, (int)at.Y);
            return (GetWindowLongPtr(_handle, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0;
        }
        bool was = _settings.MapLocked;
        // UpdateLayout makes ActualWidth and screen positions valid before the probes read them.
        _settings.MapLocked = true; ApplyLock(); UpdateLayout();
        var titleBar = ScreenRect(_header);
        bool buttonClickable = !Through(Mid(_lock));
        bool mapClickThrough = Through(Mid(_frame));
        bool titleBarClickable = !Through(new(titleBar.X + 4, titleBar.Y + titleBar.Height / 2));
        bool barBefore = _bare;
        ApplyBare(true);
        // Bare and locked keeps a faint, solid strip so the header still takes the click; bare and unlocked
        // leaves nothing of the header on screen.
        bool headerHidden = _header.Opacity > 0 && _header.Background != Brushes.Transparent && !Through(Mid(_lock));
        _settings.MapLocked = false; ApplyLock();
        bool unlockedHidden = _header.Opacity == 0;
        ApplyBare(barBefore);
        // The previous lock and bare state is restored before any throw, so a failing check leaves
        // settings as they were.
        _settings.MapLocked = was; ApplyLock();
        if (!buttonClickable || !mapClickThrough || !titleBarClickable || !headerHidden || !unlockedHidden)
            throw new Exception($"Locked map card: lock clickable={buttonClickable}, map click-through={mapClickThrough}, header={titleBarClickable}, bare={headerHidden}, bare unlocked={unlockedHidden}");
    }

    /// <summary>Bare drops the title bar, problem line, chip row and border, leaving the map. The title bar stays
    /// in place, nearly invisible, as the handle the window is moved by.</summary>
    void ApplyBare(bool bare)
    {
        // Skips repeat calls, since the pointer timer asks on every tick.
        if (bare == _bare) return;
        _bare = bare;
        // Opacity rather than Collapsed keeps their layout space, so the window height does not
        // change as the pointer comes and goes.
        _chips.Opacity = _problem.Opacity = bare ? 0 : 1;
        _card.Background = bare ? Brushes.Transparent : Card;
        _card.BorderBrush = bare ? Brushes.Transparent : Rim;
        // Re-evaluates grip visibility and header look for the new bare state.
        ApplyLock();
    }

    internal void Update(MapWorld? world, MapScene scene, MapSelf? self, string? problem)
    {
        if (_lockShown != _settings.MapLocked) ApplyLock();
        ApplyEye();
        ApplyBare(_settings.MapHideUi && _resizeFrom == null && !CursorOver());
        if (_resizeFrom == null)
        {
            // Only adopt the stored size while not dragging, because snapping back mid-drag was jarring.
            Width = Math.Clamp(_settings.MapWidth, 240, 640);
            _frame.Height = Math.Clamp(_settings.MapHeight, 160, 560);
        }
        _title.Text = world == null ? Lang.L("mapTitle") : Lang.L("mapTitleWorld", world.Name);
        _zoomIn.Visibility = _zoomOut.Visibility = _settings.MapAutoZoom ? Visibility.Collapsed : Visibility.Visible;
        _auto.Visibility = _settings.MapAutoZoom && View.Follow ? Visibility.Collapsed : Visibility.Visible;
        View.Pointer = _settings.MapPointer;
        // A missing map is recognised by comparing localized text, so the caller must pass exactly
        // that string.
        bool noMap = world == null && problem == Lang.L("mapNoMapHere");
        View.Empty = noMap ? problem! : world == null ? Lang.L("mapWaiting") : Lang.L("mapNothingTracked");
        View.EmptyHint = noMap ? null : world == null ? Lang.L("mapWaitingHint") : "";
        // Those two messages are already shown larger on the map itself; showing them below too said it twice.
        if (noMap || (world == null && problem == Lang.L("mapWaitingHint"))) problem = null;
        // Reference equality: a new world object counts as a change even if it describes the same
        // place.
        bool changed = !ReferenceEquals(View.World, world);
        View.World = world;
        View.Self = self;
        View.Markers = scene.Markers;
        View.Guides = scene.Guides;
        // A new world recentres on its middle and turns following back on.
        if (changed && world != null) { View.CenterX = world.CenterX; View.CenterY = world.CenterY; View.Follow = true; }
        // Fit you and the nearest point of each tracked place.
        if (_settings.MapAutoZoom && self is { } a)
        {
            // Places with no nearest point are left out of the fit.
            var near = scene.Guides.Select(g => MapView.Nearest(g, a)).Where(p => p != null)
                .Select(p => (p!.Value.x, p.Value.y));
            // No display size yet means the very first frame, and that frame is what sets the size a moment later,
            // so it has to ask with a placeholder and the real figure holds for every frame after it.
            double? z = MapView.AutoZoom(a, near, Math.Max(100, Width - 12), _frame.Height);
            if (z != null) View.Zoom = (double)z;
            // Only on a world with no places at all is the remembered zoom the right answer; otherwise an odd
            // frame without a fit keeps the last one.
            else if (scene.Guides.Count == 0) View.Zoom = _settings.MapZoom;
        }
        else View.Zoom = _settings.MapZoom;
        _problem.Text = problem ?? "";
        _problem.Visibility = string.IsNullOrEmpty(problem) ? Visibility.Collapsed : Visibility.Visible;
        DrawChips(_settings.MapChips ? scene.Chips : [], self);
        View.Refresh();
    }

    /// <summary>The compass bearing from you to somewhere, 0 being north and 90 east, which is what the chip
    /// arrow is rotated by.</summary>
    internal static double Bearing(double x, double y, MapSelf self)
        => Math.Atan2(x - self.X, self.Y - y) * 180 / Math.PI;

    // Chips are rebuilt only when their key changes, because recreating them every frame made the card
    // visibly repaint.
    void DrawChips(IReadOnlyList<MapChip> chips, MapSelf? self)
    {
        // Nearest first. Chips without a location sort last, and OrderBy is stable, so those keep
        // their given order.
        var rows = chips
            .Select(c =>
            {
                var at = c.Guide != null && self is { } s
                    ? MapView.Nearest(c.Guide, s) : null;
                return (c, at);
            })
            .OrderBy(x => x.at?.km ?? double.MaxValue)
            .ToList();
        // The bearing is kept in 10° buckets, so the chips rebuild only on a visible change. For
        // example, 93° gives 9 and 97° gives 10.
        var key = string.Join("|", rows.Select(x => x.c.Text + x.c.Count + x.c.Done +
            (x.at is { } at && self is { } s ? $"{MapView.Distance(at.km)}:{Math.Round(Bearing(at.x, at.y, s) / 10)}:{at.live}" : "")));
        if (key == _chipKey) return;
        _chipKey = key;
        _chips.Children.Clear();
        // Collapsing an empty row recovers its 6px margin.
        _chips.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Up to six chips are shown in full. Beyond that, five are shown plus a "+N" chip. For
        // example, 9 rows give five chips and "+4".
        foreach (var (c, at) in rows.Count <= 6 ? rows : rows.Take(5))
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            if (c.Image != null)
                inner.Children.Add(new Image
                {
                    Source = c.Image, Width = 13, Height = 13, Margin = new(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            else
                inner.Children.Add(new Border
                {
                    Width = 7, Height = 7, CornerRadius = new(4), Background = new SolidColorBrush(c.Color),
                    Margin = new(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
                });
            inner.Children.Add(new TextBlock
            {
                Text = c.Text, FontSize = 11, Foreground = Brushes.White, MaxWidth = 130,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            if (c.Count != null)
                inner.Children.Add(new TextBlock
                {
                    Text = " " + c.Count, FontSize = 11, Foreground = c.Done ? Done : Soft,
                    VerticalAlignment = VerticalAlignment.Center
                });
            if (at is { } g && self is { } me)
            {
                // The distance, and an arrow pointing there.
                inner.Children.Add(new TextBlock
                {
                    Text = " · " + MapView.Distance(g.km), FontSize = 11,
                    Foreground = g.live ? Done : Soft, VerticalAlignment = VerticalAlignment.Center
                });
                inner.Children.Add(new Path
                {
                    Data = ChipArrow, Fill = g.live ? Done : Soft, Width = 8, Height = 9,
                    Stretch = Stretch.Fill, Margin = new(5, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new(0.5, 0.5),
                    RenderTransform = new RotateTransform(Bearing(g.x, g.y, me))
                });
            }
            _chips.Children.Add(new Border
            {
                Background = ChipBack, BorderBrush = ChipLine, BorderThickness = new(1),
                CornerRadius = new(10), Padding = new(7, 1, 8, 2), Margin = new(0, 0, 4, 4),
                Child = inner
            });
        }
        if (rows.Count > 6)
            _chips.Children.Add(new Border
            {
                Background = ChipBack, BorderBrush = ChipLine, BorderThickness = new(1),
                CornerRadius = new(10), Padding = new(7, 1, 8, 2), Margin = new(0, 0, 4, 4),
                Child = new TextBlock { Text = "+" + (rows.Count - 5), FontSize = 11, Foreground = Soft }
            });
    }

    /// <summary>User-visible geometry is safe to remember. The map's render transform never changes
    /// Left/Top/ActualWidth, so there is no feedback loop from pan, zoom or marker refreshes.</summary>
    void SavePlacement()
    {
        // Guards against placement events before load and against non-finite positions being
        // stored.
        if (!IsLoaded || !double.IsFinite(Left) || !double.IsFinite(Top)) return;
        _settings.MapLeft = Left; _settings.MapTop = Top;
        _saveTimer.Stop(); _saveTimer.Start();
    }

    /// <summary>Whether the game shows its mouse cursor (a menu or Alt is up); the menu cursor check reads it.</summary>
    internal static bool GameCursorShown() => GameMenuCursor.CursorShown();

    /// <summary>Whether the pointer is on the card right now. ActualWidth rather than Width: a card that grew to
    /// its content can be wider than its setting, so testing Width loses the pointer at the right edge.</summary>
    internal bool CursorOver()
    {
        // GetCursorPos reports device pixels. Dividing by this window's DPI scale brings them into
        // the units of Left and Top.
        if (ActualWidth < 1 || !GetCursorPos(out var at)) return false;
        var dpi = VisualTreeHelper.GetDpi(this);
        double x = at.X / dpi.DpiScaleX, y = at.Y / dpi.DpiScaleY;
        return x >= Left && x <= Left + ActualWidth && y >= Top && y <= Top + ActualHeight;
    }

    internal static void SelfTest()
    {
        // North is ahead, east is ninety degrees to the right, directly behind is 180.
        var self = new MapSelf(0, 0, 0, null, true);
        if (Math.Abs(Bearing(0, -100, self)) > 0.01 || Math.Abs(Bearing(100, 0, self) - 90) > 0.01
            || Math.Abs(Math.Abs(Bearing(0, 100, self)) - 180) > 0.01) throw new Exception("Map chip bearing failed");
        // Off-screen placements come back in range; one already on screen keeps its place.
        var shown = new Rect(0, 0, 1920, 1080);
        var (fx, fy) = OnScreen(2500, 1200, 300, shown);
        // Expected values: 1920 - 300 = 1620 and 1080 - 40 = 1040.
        if (fx != 1620 || fy != 1040) throw new Exception("Map card must come back on screen");
        (fx, fy) = OnScreen(-800, -50, 300, shown);
        if (fx != 0 || fy != 0) throw new Exception("Map card must come back on screen");
        (fx, fy) = OnScreen(100, 200, 300, shown);
        if (fx != 100 || fy != 200) throw new Exception("Map card must come back on screen");
    }

    // Shared brushes are frozen once so every chip and repaint can reuse them.
    static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }

    const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// Laid out as two ints to match the Win32 POINT that GetCursorPos fills.
    /// </summary>
    struct WinPoint { public int X, Y; }

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")] static extern bool GetCursorPos(out WinPoint point);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
}
