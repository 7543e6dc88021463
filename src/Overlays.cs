/*
 * Two topmost, borderless, transparent WPF overlays. BossHpWindow shows a boss's name, HP
 * percentage, bar and fight time, and hides itself whenever the target is not a boss with a finite
 * HP value. It writes its position and size into OverlaySettings and calls the save callback 350
 * ms after the last move or resize, plus once more on close. BlackMarketCardsWindow is a
 * click-through window laid over the game's client area, with a plate above each card slot, scaled
 * from a 1123-pixel-tall reference layout. Its static Game method finds the game window
 * (rescanning at most every 2 s) and reports the client rectangle in screen pixels, which is the
 * unit Draw takes, along with cursor state and close-key presses.
 */
using System.Runtime.InteropServices;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
#nullable enable

namespace AionDropTracker;

internal sealed class BossHpWindow : Window
{
    private readonly OverlaySettings _settings;
    private readonly bool _preview;
    private readonly Action _close;
    private readonly Action? _save;
    private readonly TextBlock _name;
    private readonly TextBlock _percent;
    private readonly TextBlock _time;
    private readonly ProgressBar _bar;
    private readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// Passes no target and 0 seconds, so the Update call at the end of construction hides the
    /// window; it first appears when Update receives a boss target.
    /// </summary>
    internal BossHpWindow(OverlaySettings settings, Action close, Action? save = null) : this(
        settings, close, save, null, 0, false)
    {
    }
    /// <summary>
    /// Preview mode stops Update from hiding or showing the window and stops SavePlacement from
    /// writing settings, so a preview instance never disturbs the saved layout.
    /// </summary>
    private BossHpWindow(
        OverlaySettings settings, Action close, Action? save,
        DpsTarget? target, double seconds, bool preview = false)
    {
        _name = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _percent = new TextBlock { FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _time = new TextBlock { FontSize = 10.5, Margin = new Thickness(0, 4, 0, 0) };
        _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 7, 0, 0) };
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _preview = preview;
        _settings = settings;
        _close = close;
        _save = save;
        Title = Lang.L("bossHpTitle");
        // The clamps match MinWidth/MaxWidth and MinHeight/MaxHeight, so an out-of-range saved
        // size such as 900 wide opens at 600.
        Width = Math.Clamp(settings.BossHpWidth, 220, 600);
        Height = Math.Clamp(settings.BossHpHeight, 70, 220);
        MinWidth = 220;
        MinHeight = 70;
        MaxWidth = 600;
        MaxHeight = 220;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // A non-finite saved coordinate means there is no usable position, so the window is
        // centred instead.
        WindowStartupLocation = double.IsFinite(settings.BossHpLeft) && double.IsFinite(settings.BossHpTop)
            ? WindowStartupLocation.Manual
            : WindowStartupLocation.CenterScreen;
        if (WindowStartupLocation == WindowStartupLocation.Manual)
        {
            Left = settings.BossHpLeft;
            Top = settings.BossHpTop;
        }
        Border card = new()
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 9)
        };
        // Resource references are resolved from application resources and follow later changes to
        // them, so a theme switch recolours the card without rebuilding it.
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        StackPanel panel = new();
        card.Child = panel;
        Content = card;
        DockPanel header = new() { Cursor = settings.Locked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll };
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (!_settings.Locked && e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        TextBlock closeButton = new()
        {
            Text = "×", FontSize = 16, Margin = new Thickness(8, -3, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        closeButton.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        // Marking the press handled keeps it from bubbling to the header, where it would start
        // DragMove instead of closing.
        closeButton.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _close();
        };
        // The close button is docked right first, then the name docks left by default. _percent is
        // the last child, so it fills the remaining space, right-aligned next to the ×.
        DockPanel.SetDock(closeButton, Dock.Right);
        header.Children.Add(closeButton);
        _name.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        header.Children.Add(_name);
        _percent.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        DockPanel.SetDock(_percent, Dock.Right);
        header.Children.Add(_percent);
        panel.Children.Add(header);
        _bar.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Accent");
        panel.Children.Add(_bar);
        _time.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        panel.Children.Add(_time);
        // Each move or resize restarts the timer, so a drag that fires dozens of events produces
        // one save 350 ms after it stops.
        LocationChanged += (_, _) => SavePlacement();
        SizeChanged += (_, _) => SavePlacement();
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            _save?.Invoke();
        };
        // Flushes immediately, so a change made within the last 350 ms is not lost when the window
        // closes.
        Closed += (_, _) =>
        {
            _saveTimer.Stop();
            _save?.Invoke();
        };
        Update(target, seconds);
    }

    /// <summary>
    /// Requires IsBoss and a non-null, finite HpPct. For example, HpPct 42.8 with 132 seconds shows
    /// "42.8%", a bar at 42.8 and "2:12"; 120 would show "120%" with the bar capped at 100. The
    /// m:ss format uses only the minutes component, so 3725 s shows "2:05", and negative seconds
    /// show "0:00".
    /// </summary>
    internal void Update(DpsTarget? target, double seconds)
    {
        if (target is not { IsBoss: true, HpPct: double percent } ||
            !double.IsFinite(percent))
        {
            if (!_preview) Hide();
            return;
        }
        // A null name falls back to a localized label; the tooltip repeats the text because long
        // names are trimmed with an ellipsis.
        _name.Text = target.Name ?? Lang.L("cs419");
        _name.ToolTip = _name.Text;
        _percent.Text = percent.ToString("0.#", Lang.Culture) + "%";
        _bar.Value = Math.Clamp(percent, 0, 100);
        _time.Text = Lang.L("bossHpFightTime",
            TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString("m\\:ss"));
        // Re-read on every update so toggling Locked takes effect without recreating the window;
        // the header cursor is set only in the constructor.
        ResizeMode = _settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        if (!_preview && !IsVisible) Show();
    }

    /// <summary>
    /// Skipped before load because the constructor's Width, Height, Left and Top assignments raise
    /// LocationChanged and SizeChanged before the window exists on screen. Actual sizes are stored
    /// so the next construction restores exactly what is shown.
    /// </summary>
    private void SavePlacement()
    {
        if (_preview || !IsLoaded || !double.IsFinite(Left) || !double.IsFinite(Top)) return;
        _settings.BossHpLeft = Left;
        _settings.BossHpTop = Top;
        _settings.BossHpWidth = ActualWidth;
        _settings.BossHpHeight = ActualHeight;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Builds a preview window that is never shown, then lays out and arranges its card by hand at
    /// the window size. Rendering at 96 DPI makes one bitmap pixel equal one device-independent
    /// unit, with sizes truncated, so 250.7 becomes 250. Freezing makes the bitmap usable from
    /// other threads, and finally closes the window even if rendering throws.
    /// </summary>
    internal static BitmapSource RenderPreview(
        OverlaySettings settings, DpsTarget target, double seconds)
    {
        BossHpWindow window = new(settings, () => { }, null, target, seconds, true);
        try
        {
            FrameworkElement card = (FrameworkElement)window.Content!;
            card.Measure(new Size(window.Width, window.Height));
            card.Arrange(new Rect(0, 0, window.Width, window.Height));
            card.UpdateLayout();
            RenderTargetBitmap bitmap = new(
                (int)window.Width, (int)window.Height,
                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(card);
            bitmap.Freeze();
            return bitmap;
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Not in preview mode, so the constructor's Update call shows this window at 100,100 right
    /// away. Placement changes go only into the throwaway settings object, since there is no save
    /// callback.
    /// </summary>
    internal static Window Preview()
    {
        OverlaySettings settings = new() { BossHpLeft = 100, BossHpTop = 100 };
        Action close = () => { };
        return new BossHpWindow(settings, close, null,
            new DpsTarget(Lang.L("sampleDungeonName"), 2_400_017, true, 42.8),
            132, false) { ShowActivated = false };
    }
}

internal sealed class BlackMarketCardsWindow : Window
{
    private delegate bool EnumProc(nint window, nint data);

    /// <summary>
    /// Extended window style bits OR-ed in at SourceInitialized: never activate, let mouse input
    /// pass through, keep the window out of the taskbar and Alt+Tab, and make it layered.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    /// <summary>
    /// GetAsyncKeyState sets the high bit while a key is down and the low bit when it was pressed
    /// since the previous query.
    /// </summary>
    private const int KeyDown = 0x8000;
    private const int KeyPressed = 1;
    private const int CursorShowing = 1;

    /// <summary>
    /// Static cache shared by every call to Game: the last window found (possibly zero) and when
    /// the scan ran.
    /// </summary>
    private static nint _gameWindow;
    private static DateTime _gameFoundAt;
    // Esc, W, A, S, D.
    private static readonly int[] CloseKeys = [0x1B, 0x57, 0x41, 0x53, 0x44];
    /// <summary>
    /// Last seen down state for each entry of CloseKeys, by the same index, used for edge
    /// detection.
    /// </summary>
    private static readonly bool[] _closeKeyDown = new bool[CloseKeys.Length];

    /// <summary>
    /// Ten card slots in reference pixels, with the horizontal centre at 1000 and a height of 1123.
    /// The first six are anchored by their bottom line and the last four by their top line.
    /// </summary>
    private static readonly (double Left, double Bottom, double Top)[] Cards = [
        (272, 257, 500), // row 1
        (528, 315, 558), (783, 335, 580), (1039, 335, 580), (1294, 315, 558),
        (1550, 257, 500),
        (321, 577, 820), (577, 622, 866), // row 2
        (1245, 622, 866), (1501, 577, 820)];

    /// <summary>
    /// uiSize 1 to 5 selects a scale; 85 gives factor 1, so uiSize 3 matches the reference layout.
    /// </summary>
    private static readonly int[] UiSizes = [75, 80, 85, 90, 100];

    private readonly Canvas _canvas = new();

    internal BlackMarketCardsWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        IsHitTestVisible = false; // transparent canvas, clicks have to reach the game
        UseLayoutRounding = true;
        Content = _canvas;
        // The window handle exists only from SourceInitialized, so the extended styles are applied
        // here, before the window is first shown.
        SourceInitialized += (_, _) =>
        {
            nint window = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            NativeApi.SetWindowLong(window, GwlExStyle,
                NativeApi.GetWindowLong(window, GwlExStyle) | WsExNoActivate |
                    WsExTransparent | WsExToolWindow | WsExLayered);
        };
    }

    /// <summary>
    /// gamePixels are physical pixels; dividing by this window's DPI scale converts them to WPF
    /// units. At 150% a 2560×1440 client area becomes about 1706.7×960.
    /// </summary>
    internal void Draw(Rect gamePixels, BlackMarket.Row[] rows, int uiSize)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double width = gamePixels.Width / dpi.DpiScaleX;
        double height = gamePixels.Height / dpi.DpiScaleY;
        Left = gamePixels.Left / dpi.DpiScaleX;
        Top = gamePixels.Top / dpi.DpiScaleY;
        Width = width;
        Height = height;
        Place(_canvas, width, height, rows, uiSize);
    }

    // Scale from the centre line at the size the game reports.
    internal static void Place(Canvas canvas, double w, double h, BlackMarket.Row[] rows, int uiSize)
    {
        // Out-of-range sizes clamp, so 0 acts as 1 (75) and 9 acts as 5 (100).
        double size = UiSizes[Math.Clamp(uiSize, 1, UiSizes.Length) - 1];
        double k = size / 85.0;
        // Y maps a reference row to canvas height and then stretches it away from the vertical
        // centre by k. With h = 1080 and k = 1, Y(257) ≈ 247.2; at uiSize 5 (k ≈ 1.176) the same
        // row moves up to ≈ 195.5.
        double Y(double reference) => h / 2 + (reference * h / 1123.0 - h / 2) * k;

        // One scale factor for both axes, taken from height, so horizontal spacing does not depend
        // on the window's aspect ratio. At h = 1080 and k = 1, dk ≈ 0.9617, plates are 168 wide,
        // and slot 0's left edge is w/2 − 700.
        double dk = h / 1123.0 * k;

        canvas.Children.Clear();
        // Row i always maps to slot i; extra rows are ignored, and skipped plates leave their slot
        // empty.
        for (int slot = 0; slot < Math.Min(rows.Length, Cards.Length); slot++)
        {
            Border? plate = Plate(rows[slot], dk);
            if (plate is null) continue;
            (double left, double bottom, double top) = Cards[slot];
            bool first = slot < 6;
            plate.Width = Math.Round(175 * dk);
            Canvas.SetLeft(plate, Math.Round(w / 2 + (left - 1000) * dk));
            // The bottom offset puts a first-row plate's lower edge 4 scaled reference pixels
            // above the card's bottom line; second-row plates start 4 below the top line.
            if (first) Canvas.SetBottom(plate, Math.Round(h - Y(bottom) + 4 * dk)); // 4 reference px
            else Canvas.SetTop(plate, Math.Round(Y(top) + 4 * dk));
            canvas.Children.Add(plate);
        }
    }

    // Null for a sold-out card or one without a pet.
    private static Border? Plate(BlackMarket.Row row, double k)
    {
        BlackMarketReader.Goods goods = row.Goods;
        if (goods.SoldOut || row.Pet is null) return null;

        // Rounds to half points with a floor of 9: size 12 at k 0.9617 gives 11.5, and at k 0.5
        // gives 9.
        double Font(double size) => Math.Max(9, Math.Round(size * k * 2) / 2);
        Thickness Inset(double l, double t, double r, double b) =>
            new(l * k, t * k, r * k, b * k);
        (int Level, int Souls, int Cap, int UntilNext) progress = PetKnowledge.Progress(row.Souls);
        // Level 0 or a maxed row means no progress is shown; the state then reads the maxed label
        // or the not-owned label.
        bool collecting = progress.Level > 0 && !row.Maxed;
        StackPanel panel = new();

        DockPanel header = new() { LastChildFill = false };
        if (collecting)
        {
            Border level = new()
            {
                CornerRadius = new CornerRadius(4 * k),
                Padding = Inset(5, 1, 5, 1),
                Margin = Inset(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Lang.L("bmLevel", progress.Level).ToUpper(Lang.Culture),
                    FontSize = Font(10), FontWeight = FontWeights.ExtraBold,
                    Foreground = Brushes.White
                }
            };
            level.SetResourceReference(Border.BackgroundProperty, "Accent");
            header.Children.Add(level);
        }
        header.Children.Add(BlackMarketWindow.Genus(row.Pet!, Font(12)));
        TextBlock state = new()
        {
            Text = row.Maxed ? Lang.L("bmMaxed") : collecting
                ? progress.Souls + "/" + progress.Cap : Lang.L("bmNotOwned"),
            FontSize = Font(12), FontWeight = FontWeights.Bold,
            Margin = Inset(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        state.SetResourceReference(TextBlock.ForegroundProperty, row.Maxed ? "Faint" : "Ink");
        DockPanel.SetDock(state, Dock.Right);
        header.Children.Add(state);
        panel.Children.Add(header);

        if (collecting)
        {
            Grid bar = new() { Height = Math.Max(3, Math.Round(4 * k)), Margin = Inset(0, 6, 0, 0) };
            Border track = new() { CornerRadius = new CornerRadius(2), Opacity = 0.15 };
            track.SetResourceReference(Border.BackgroundProperty, "Ink");
            Border fill = new() { CornerRadius = new CornerRadius(2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            fill.SetResourceReference(Border.BackgroundProperty, "Accent");
            // Track and fill share one grid cell. The fill is left-aligned, and its width can only
            // be computed once the grid has a measured width. Math.Max keeps a zero cap from
            // dividing by zero.
            bar.Children.Add(track);
            bar.Children.Add(fill);
            // Fill width: track width times souls within the level over the level size.
            bar.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * progress.Souls / Math.Max(1, progress.Cap);
            panel.Children.Add(bar);
        }

        if (BlackMarketWindow.Verdict(row) is (string verdict, string color))
            panel.Children.Add(new TextBlock
            {
                Text = verdict.ToUpper(Lang.Culture), FontSize = Font(10.5), FontWeight = FontWeights.ExtraBold,
                Margin = Inset(0, 6, 0, 0), Foreground = (Brush)new BrushConverter().ConvertFromString(color)!
            });
        if (BlackMarketWindow.Note(row, false) is { } note)
            panel.Children.Add(new TextBlock
            {
                Text = note, FontSize = Font(10.5), Margin = Inset(0, 3, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(227, 165, 72))
            });
        // Border thickness stays 1 pixel at every scale. Layout rounding, pixel snapping and
        // display text mode keep small scaled text sharp, and maxed rows are dimmed to 75%.
        Border plate = new() { Padding = Inset(9, 6, 9, 7), CornerRadius = new CornerRadius(9 * k), BorderThickness = new Thickness(1), Child = panel };
        plate.Opacity = row.Maxed ? 0.75 : 1;
        plate.UseLayoutRounding = true;
        plate.SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(plate, TextFormattingMode.Display);
        plate.SetResourceReference(Border.BackgroundProperty, "Back");
        plate.SetResourceReference(Border.BorderBrushProperty, "Line");

        return plate;
    }

    // Game client area in screen pixels, null while there is none.
    internal static (Rect Frame, bool? Hand, bool CloseKey)?
        Game(nint ourList)
    {
        // && binds tighter than ||, so a rescan happens when a cached handle has died or 2 s have
        // passed. A zero result is therefore also cached for 2 s, and the first call always scans
        // because _gameFoundAt starts at its minimum.
        if (_gameWindow != IntPtr.Zero && !IsWindow(_gameWindow) ||
            DateTime.UtcNow - _gameFoundAt > TimeSpan.FromSeconds(2))
        {
            // Each Process object is disposed right after its Id is read.
            HashSet<uint> game = System.Diagnostics.Process.GetProcessesByName("AION2")
                .Select(p => { using (p) return (uint)p.Id; }).ToHashSet();
            nint found = IntPtr.Zero;
            // Takes the first visible top-level window of those processes whose client area is at
            // least 200 high; returning false stops the enumeration.
            EnumWindows((window, _) =>
            {
                if (!IsWindowVisible(window) ||
                    GetWindowThreadProcessId(window, out uint id) == 0 || !game.Contains(id))
                    return true;
                if (!GetClientRect(window, out WinRect rect) || rect.Bottom - rect.Top < 200)
                    return true;
                found = window;
                return false;
            }, IntPtr.Zero);
            _gameWindow = found;
            _gameFoundAt = DateTime.UtcNow;
        }
        nint game_ = _gameWindow;
        // Minimized or too-small clients yield null, so the caller has no frame to draw over.
        if (game_ == IntPtr.Zero || IsIconic(game_) ||
            !GetClientRect(game_, out WinRect client) ||
            client.Bottom - client.Top < 200)
            return null;
        // Converting the client point (0,0) gives the client area's top-left corner in screen
        // pixels.
        WinPoint origin = default;
        if (!ClientToScreen(game_, ref origin))
            return null;
        // Hand stays null unless the game is in the foreground and cursor info is read, or the
        // list window passed as ourList is in the foreground. When the game is active it is true
        // only if the cursor is showing with a handle other than 0 and −1.
        bool? hand = null;
        nint foreground = GetForegroundWindow();
        // The foreground counts as the game when it belongs to the same process.
        GetWindowThreadProcessId(game_, out uint owner);
        GetWindowThreadProcessId(foreground, out uint foreOwner);
        bool closeKey =
            CloseKeyPressed();
        bool active = foreground != IntPtr.Zero && (foreground == game_ ||
            (owner != 0 && foreOwner == owner));
        if (active)
        {
            CursorInfo cursor = new()
                { Size = Marshal.SizeOf<CursorInfo>() };
            if (GetCursorInfo(ref cursor))
                hand = (cursor.Flags & CursorShowing) != 0 &&
                    cursor.Cursor != IntPtr.Zero && cursor.Cursor != (nint)(-1);
        }
        else if (foreground != IntPtr.Zero && foreground == ourList) // list focused right now
            hand = true;
        return (new Rect(origin.X, origin.Y, client.Right - client.Left, client.Bottom - client.Top), hand,
            active && closeKey);
    }

    // Any close key, only on the press edge — held ones never fire on their own.
    private static bool CloseKeyPressed()
    {
        bool pressed = false;
        for (int i = 0; i < CloseKeys.Length; i++)
        {
            short state = NativeApi.GetAsyncKeyState(CloseKeys[i]);
            bool down = (state & KeyDown) != 0;
            pressed |= down ? !_closeKeyDown[i] : (state & KeyPressed) != 0;
            _closeKeyDown[i] = down;
        }
        return pressed;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, System.Text.StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out WinRect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint window, ref WinPoint point);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);

    /// <summary>
    /// Mirrors the Win32 cursor info layout; Size must hold the struct size before GetCursorInfo,
    /// which the caller sets.
    /// </summary>
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public WinPoint Position;
    }

    private struct WinPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Client rectangles start at 0,0, so Right and Bottom alone give the size, though the code
    /// subtracts Left and Top anyway.
    /// </summary>
    private struct WinRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
