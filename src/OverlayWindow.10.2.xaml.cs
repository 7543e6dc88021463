using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow
{
    internal void PreviewFightState(int playerCount = 3, bool knownHp = true, string? ownName = null)
    {
        AetherEnergy = 650;
        // A null or empty name leaves the current name unchanged.
        if (ownName is { Length: > 0 }) _combat.Name = ownName;
        // The roster is cut to 1..6 rows: 0 gives one row, 9 gives six.
        var players = new[]
        {
            new DpsPlayer(16450, ownName ?? Lang.L("samplePlayer"), 2, "Gladiator", true, false, 34_567, 3307, .2634, 140, .31, 5120, "aion2/class/gladiator.png", 46_400, 0, 0, 0, 0.20, true),
            new DpsPlayer(16451, "Ally", 4, "Ranger", false, false, 88_889, 2091.5, .6774, 210, .22, 7100, "aion2/class/ranger.png", 138_900, 0, 0, 0, 0.42, true),
            new DpsPlayer(16452, "Guest", 6, "Sorcerer", false, false, 7_777, 183, .0593, 20, .18, 900, "aion2/class/sorcerer.png", 98_200),
            new DpsPlayer(16453, "Aurelia", 10, "Assassin", false, false, 41_300, 990, .21, 110, .25, 4200, "aion2/class/assassin.png", 101_500),
            new DpsPlayer(16454, "Boreas", 22, "Cleric", false, false, 28_100, 670, .14, 98, .19, 2800, "aion2/class/cleric.png", 88_200),
            new DpsPlayer(16455, "Cyrene", 18, "Sorcerer", false, false, 20_400, 486, .10, 80, .29, 3600, "aion2/class/sorcerer.png", null),
        }.Take(System.Math.Clamp(playerCount, 1, 6)).ToArray();
        var hp = knownHp ? 30.40 : (double?)null;
        // Demo fight. With a known HP of 30.40 %, the remaining value is 15,504,000 × 30.40 / 100
        // = 4,713,216. Without it, HP, maximum and remaining are all null.
        _serviceState = new DpsState("demo", true, null, 38, new DpsTarget(Lang.L("sampleBossBakarma"),
            DpsService.WorldBossSample ? 2_400_141 : 2_701_528, true, hp, knownHp ? (DpsService.WorldBossSample ? 160_000_000 : 15_504_000) : null,
            false, false, knownHp ? (long)System.Math.Round(15_504_000 * (hp ?? 0) / 100) : null), 131233, players);
        _serviceHealthy = true;
        _lastFight = _serviceState;
        _serviceDamageAt = System.DateTime.Now;
        // Matches the demo state's id "demo".
        _damageClockFight = "demo";
        DrawNow();
    }
    internal void PreviewGroupFilter(bool group)
    {
        _settings.GroupOnly = group;
        _groupCaptionVisible = true;
        DrawNow();
    }
    // Settings checkboxes: reload the panel from the rebuilt state.
    private void Element_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while the panel is being filled from settings. The checkbox Tag is the key into
        // Shown.
        if (_settingUp || sender is not CheckBox checkBox || checkBox.Tag is not string key) return;
        _settings.Shown[key] = checkBox.IsChecked == true;
        _config.Save();
        Draw();
        Changed?.Invoke();
    }

    // Cube automation: only on when the player says so. The toggle returns whether it is
    // really running; when it was refused, the checkbox is turned back off.
    public System.Func<bool>? CubesEnabled { get; set; }
    public System.Func<bool, bool>? CubesToggle { get; set; }

    private void Cubes_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingUp || ShowCubes is null) return;
        bool wanted = ShowCubes.IsChecked == true;
        // With no toggle set the result counts as false, so the checkbox falls back to off.
        bool actual = CubesToggle?.Invoke(wanted) == true;
        // _settingUp stops the programmatic reset from re-entering this handler and calling the
        // toggle again.
        if (actual != wanted) { _settingUp = true; ShowCubes.IsChecked = actual; _settingUp = false; }
    }
    // The panel's own switches (they live in the panel now, not the Settings page).
    private void OverlaySetting_Changed(object sender, RoutedEventArgs e)
    {
        // Reads every panel switch at once and saves a single time.
        if (_settingUp || PanelOpacity is null || ShowFarm is null) return;
        _settings.Shown["farm"] = ShowFarm.IsChecked == true;
        _settings.Shown["dps"] = ShowDps.IsChecked == true;
        _settings.ShowOtherPlayers = ShowOthers.IsChecked == true;
        _settings.Shown["drops"] = ShowDrops.IsChecked == true;
        _settings.Msq.Enabled = ShowMsq.IsChecked == true;
        _settings.FarmSummary = FarmSummaryToggle.IsChecked == true;
        _config.CubeSound = CubeSound.IsChecked == true;
        _config.Save();
        Draw();
        Changed?.Invoke();
    }
    private void MsqSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingUp || ShowMsq is null) return;
        _settings.Msq.Enabled = ShowMsq.IsChecked == true;
        _config.Save();
        Draw();
        Changed?.Invoke();
    }
    private void MsqCalibrate_Click(object sender, RoutedEventArgs e)
    {
        _msq.CalibrateToDefault();
        _config.Save();
        MsqLabels();
        Draw();
    }
    // Any slider: update the panel's own printouts at once, re-draw on release.

    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_settingUp || PanelOpacity is null || !IsLoaded) return;
        OpacityLabel.Text = Lang.L("cs457", (int)PanelOpacity.Value);
        ScaleLabel.Text = Lang.L("cs458", (int)PanelScale.Value);
        PlayersLabel.Text = Lang.L("cs459", (int)PanelPlayers.Value);
        IdleLabel.Text = Lang.L("cs460", (int)PanelIdle.Value);
        ThresholdLabel.Text = Lang.L("cs461", Count((long)PanelThreshold.Value));
        // While a drag is under way only the labels follow. Otherwise each change restarts the
        // debounce, so only the last change of a burst reaches CommitSliders.
        if (_sliderDragging) return;
        _sliderDebounce.Stop();
        _sliderDebounce.Start();
    }
    private void CommitSliders()
    {
        if (_settingUp || PanelOpacity is null) return;
        _settings.Opacity = (int)PanelOpacity.Value;
        _settings.Scale = (int)PanelScale.Value;
        _settings.DpsRows = (int)PanelPlayers.Value;
        _settings.HideAfterIdleSeconds = (int)PanelIdle.Value;
        _settings.DropPopupMinValue = (long)PanelThreshold.Value;
        // Harness runs preview sliders but never rewrite the user's saved configuration.
        if (!App.Smoke)
        {
            _config.Save();
        }
        SettingLabels();
        ApplyScale();
        Draw();
        Changed?.Invoke();
    }
    private void SettingLabels()
    {
        OpacityLabel.Text = Lang.L("cs457", _settings.Opacity);
        ScaleLabel.Text = Lang.L("cs458", _settings.Scale);
        PlayersLabel.Text = Lang.L("cs459", _settings.DpsRows);
        IdleLabel.Text = Lang.L("cs460", _settings.HideAfterIdleSeconds);
        ThresholdLabel.Text = Lang.L("cs461", Count(_settings.DropPopupMinValue));
        MsqLabels();
    }
    private void MsqLabels()
    {
        MsqAreaLabel.Text = Lang.L("msqArea",
            (int)(_settings.Msq.Left * 100), (int)(_settings.Msq.Top * 100),
            (int)(_settings.Msq.Width * 100), (int)(_settings.Msq.Height * 100));
        MsqCatalogLabel.Text = Lang.L("msqCatalog", _msq.CatalogCount);
    }
    // The copy button: farm stats as text, for a chat or a spreadsheet.

    private void Copy_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var session = _session; // Draw() may null it
        if (session is null) return;
        Clipboard.SetText(Lang.L("cs462",
            _combat.Name, Clock(session.Seconds),
            session.KillCount, Count(session.Experience), Count(session.Kinah), Count(session.VendorTotal)));
    }
    // Local and cloud analysis are Pro. The button itself remains a one-click upgrade path.

    private void Pvp_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!MainWindow.FarmEntitled) { ProRequested?.Invoke(); return; } // not signed in / signed out
        _settings.PvpMode = true;
        _config.Save();
        Draw();
        PvpRequested?.Invoke();
    }

    // The size buttons, the same path as the hotkeys.
    private void Bigger_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Resize(10); }
    private void Smaller_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Resize(-10); }

    private void Panel_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!App.Smoke) SetCardPointer(true);
    }
    private void Panel_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!App.Smoke) SetCardPointer(false);
    }

    // The mode itself. Locked: clicks pass through to the game. Unlocked: the editing layout.
    public void Lock(bool locked)
    {
        _settings.Locked = locked;
        _config.Save();
        Locking();
        RefreshButtons();
        ApplyExpanded();
    }

    private void Locking()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // No handle exists before the window is shown; the styles and hotkeys are set later.
        if (h == IntPtr.Zero) return;
        // Never activated by a click, and layered.
        int style = NativeApi.GetWindowLong(h,
            NativeApi.GWL_EXSTYLE) | NativeApi.WS_EX_NOACTIVATE | 0x00080000; // WS_EX_LAYERED
        // InTaskbar is a user choice.
        style = _settings.InTaskbar ? style & ~NativeApi.WS_EX_TOOLWINDOW
                                    : style | NativeApi.WS_EX_TOOLWINDOW;
        // Click-through when locked: Aion gets the clicks.
        NativeApi.SetWindowLong(h, NativeApi.GWL_EXSTYLE,
            _settings.Locked ? style | NativeApi.WS_EX_TRANSPARENT : style & ~NativeApi.WS_EX_TRANSPARENT);
        // Locked: the resize chords go back to the game. Unlocked: they are ours again.
        if (_settings.Locked)
        {
            // Locked, these hotkey ids are released.
            NativeApi.UnregisterHotKey(h, BiggerKey);
            NativeApi.UnregisterHotKey(h, SmallerKey);
        }
        else
        {
            Register(BiggerKey, "bigger"); Register(SmallerKey, "smaller");
        }
    }

    private bool IsPanelSlider(object source)
    {
        // Walks up from the event source; the first Slider found decides, and it must be one of
        // the panel's five.
        for (var current = source as DependencyObject; current is not null;
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is not Slider slider) continue;
            return ReferenceEquals(slider, PanelOpacity) || ReferenceEquals(slider, PanelScale)
                || ReferenceEquals(slider, PanelPlayers) || ReferenceEquals(slider, PanelIdle)
                || ReferenceEquals(slider, PanelThreshold);
        }
        return false;
    }

    // The buttons and the hotkeys: one resize path for both.

    private void Resize(int by)
    {
        // Scale stays within 50..200. _settingUp is set while the slider moves, so Slider_Changed
        // does not schedule a second, debounced commit of the same value.
        _settings.Scale = Math.Clamp(_settings.Scale + by, 50, 200);
        _settingUp = true;
        PanelScale.Value = _settings.Scale;
        _settingUp = false;
        _config.Save();
        ApplyScale();
        Changed?.Invoke();
    }

    private void ApplyScale()
    {
        // LayoutTransform, not RenderTransform, so the layout follows the scaled size.
        var factor = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        Scaler.LayoutTransform = new ScaleTransform(factor, factor);
        // The bottom strip never scales below its designed size.
        LootBottom.LayoutTransform = factor < 1 ? new ScaleTransform(1.0 / factor, 1.0 / factor)
                                                : System.Windows.Media.Transform.Identity;
        LimitFarmHeight();
        FitTicketContent();
    }

    private void LimitFarmHeight()
    {
        var factor = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        // The height of everything in the card except the farm list; 0 while the list is hidden.
        var summaryHeight = FarmScroll.IsVisible ? CardContent.ActualHeight - FarmScroll.ActualHeight : 0;
        // With no cap on the card scroller, the work area height is used in the card's own units.
        // Example: a 1000 px work area at scale 200 gives 500.
        var logicalLimit = double.IsInfinity(CardScroll.MaxHeight)
            ? WindowDrag.WorkAreaOf(this).Height / factor : CardScroll.MaxHeight;
        // The farm list gets what is left, never less than 80 and never more than LootMaxHeight.
        FarmScroll.MaxHeight = Math.Min(LootMaxHeight, Math.Max(80, logicalLimit - summaryHeight));
    }
    // The panel glides from one shade to the other.

    private void ApplyOpacity()
    {
        AlertToast.DurationSeconds = Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30);
        var panel = ((SolidColorBrush)FindResource("Panel")).Color;
        // The card's own background is opaque while idle and fully transparent otherwise.
        AnimatePanelBrush(Card, Color.FromArgb(_overlayIdle ? (byte)255 : (byte)0,
                                               panel.R, panel.G, panel.B));
        AnimatePanelBrush(SettingsPanel, Color.FromRgb(panel.R, panel.G, panel.B));
        // The header, summary and cube strip keep their own translucent surface.
        AnimatePanelBrush(TargetHeaderSurface, Color.FromArgb(218, 20, 31, 54));
        AnimatePanelBrush(SummaryPanel, Color.FromArgb(218, 20, 31, 54));
        AnimatePanelBrush(CubeStrip, Color.FromArgb(218, 20, 31, 54));
    }

    private void AnimatePanelBrush(Border panel, Color target)
    {
        // An unchanged target returns early, so repeated opacity passes do not restart a running
        // fade or count as a change.
        if (_brushTargets.TryGetValue(panel, out var current) && current == target) return;
        _brushTargets[panel] = target;
        RenderDiagnostics.BrushChanges++;
        var brush = panel.Background as SolidColorBrush;
        // A frozen brush cannot be animated or changed, so it is replaced by a new one.
        if (brush is null || brush.IsFrozen)
        {
            brush = new SolidColorBrush(target);
            panel.Background = brush;
        }
        if (App.Smoke || RenderPolicy.LowLoad)
        {
            // The running animation is removed first; with HoldEnd it would otherwise keep
            // overriding the plain Color set below.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            brush.Color = target;
            return;
        }
        // Fades from the brush's present colour over 160 ms and holds the end colour afterwards.
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(brush.Color, target, TimeSpan.FromMilliseconds(160))
            { FillBehavior = FillBehavior.HoldEnd });
    }

    // Is a screen point inside a visible window's rect (widened by the margin)?
    private static bool WindowContainsScreen(Window window, int x, int y, double margin = 0) =>
        window?.IsVisible == true &&
        GetWindowRect(new System.Windows.Interop.WindowInteropHelper(window).Handle, out var rect) &&
        x >= rect.Left - margin && x < rect.Right + margin && y >= rect.Top - margin && y < rect.Bottom + margin;

    // Is a screen point over one of the locked card's clickable parts?
    private bool InteractiveAt(int x, int y)
    {
        // Each part counts only while visible. Rows count only when row click details are on.
        var locked = LockButton.IsVisible && OverlayLockLogic.Contains(GetScreenRect(LockButton), x, y);
        var achievement = AchievementToastHost.IsVisible &&
            OverlayLockLogic.Contains(GetScreenRect(AchievementToastHost), x, y);
        var summary = SummaryPanel.IsVisible && new FrameworkElement[]
        { SummaryDetailsButton, SummaryBoss, SummaryCloseButton }.Any(element =>
            OverlayLockLogic.Contains(GetScreenRect(element), x, y));
        var targetRow = _settings.Meter.ClickDetails && RowsPanel.IsVisible &&
            RowsPanel.Children.OfType<FrameworkElement>().Any(element =>
                element.IsVisible && OverlayLockLogic.Contains(GetScreenRect(element), x, y));
        var bars = Controls.IsVisible && Controls.Child is Panel bar &&
            bar.Children.OfType<FrameworkElement>().Any(element =>
                element.IsVisible && OverlayLockLogic.Contains(GetScreenRect(element), x, y));
        return locked || achievement || summary || targetRow || bars;
    }

    // Polled by the pointer timer: where is the cursor relative to the card?
    private void CheckPointer()
    { RenderDiagnostics.PointerPolls++;
        // Smoke runs never read the real cursor, so the pointer state stays as the tests set it.
        if (App.Smoke || !IsVisible || !GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).Handle,
            out var rect) || !NativeApi.GetCursorPos(out var cursor)) return;
        ApplyPointerPosition(rect, cursor.X, cursor.Y);
    }

    private void ApplyPointerPosition(OverlayRect rect, int x, int y)
    {
        // A click outside the menu closes it. WM_ACTIVATE does not fire for background
        // clicks, so the pointer poll notices.
        _menuWindow?.CheckOutside(x, y,
            (NativeApi.GetAsyncKeyState(NativeApi.VK_LBUTTON) & 0x8000) != 0);
        CheckPlayerHover(x, y);
        // Right and bottom edges are excluded, the same as in WindowContainsScreen.
        var over = x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;
        if (over != _pointerOverRect) { _pointerOverRect = over; ApplyWindowOpacityTarget(); }
        var inside = over;
        // Locked: the clickable parts take the clicks, everything else passes through.
        if (_settings.Locked) SetLockedClickThrough(InteractiveAt(x, y));
        // The overlay's own windows count as inside too.
        inside |= OwnedWindows
                .Cast<Window>().Any(window => window is not MapOverlayWindow &&
                    (window.IsMouseOver || (window.Topmost && WindowContainsScreen(window, x, y))))
            || WindowContainsScreen(_hoverCard, x, y)
            || (OverlayLayoutManager.Owners.TryGetValue(this, out var layout) &&
                layout.Windows.Any(window => WindowContainsScreen(window, x, y)));
        // Past this point the code runs only when the pointer crosses in or out, not on every
        // poll.
        if (inside == _pointerIsInside) return;
        _pointerIsInside = inside;
        // Leaving after a pause resets the end time to now, so the summary gets a fresh countdown.
        if (_fightEndedAt is not null && !inside && _fightSummaryHoverPaused)
        { _fightEndedAt = DateTime.Now; _fightSummaryHoverPaused = false; }
        // Entering while a fight summary is up marks the countdown as paused.
        if (_fightEndedAt is not null && inside) _fightSummaryHoverPaused = true;
        // While the pointer is inside, the fight summary's clock waits; it restarts on leave.
        SetCardPointer(inside);
    }

    // Locked: clicks pass through the window except while the pointer is over a clickable part.
    private void SetLockedClickThrough(bool pointerOverLock)
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == IntPtr.Zero) return;
        var style = NativeApi.GetWindowLong(h, NativeApi.GWL_EXSTYLE);
        // Click-through only when locked and the pointer is off every clickable part.
        var wanted = _settings.Locked && !pointerOverLock
            ? style | NativeApi.WS_EX_TRANSPARENT : style & ~NativeApi.WS_EX_TRANSPARENT;
        // Written only on a real change, since this runs on every pointer poll.
        if (style != wanted) NativeApi.SetWindowLong(h, NativeApi.GWL_EXSTYLE, wanted);
    }

    private void LockTarget_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the lock button makes the locked window click-through again at once, without
        // waiting for the next poll.
        if (_settings.Locked) SetLockedClickThrough(false);
    }

    // An element's bounds in screen coordinates; empty while it is not shown.
    private static Rect GetScreenRect(FrameworkElement element)
    {
        // PointToScreen needs the element to be attached to a presentation source; unattached or
        // zero-size elements give Rect.Empty, which contains no point.
        if (PresentationSource.FromVisual(element)?.CompositionTarget is null ||
            element.ActualWidth <= 0 || element.ActualHeight <= 0) return Rect.Empty;
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new Rect(topLeft, bottomRight);
    }

    // A self-test on the real window: WM_NCHITTEST inside and outside the lock target, and the
    // click-through style as the pointer enters and leaves it. Restores the lock and hover
    // state before reporting success.
    internal void AssertNativeLockTarget(string context)
    {
        // Packs the point as WM_NCHITTEST expects, x in the low word and y in the high word. Each
        // is cut to 16 bits, so a negative coordinate keeps its two's-complement low word.
        // Example: (100, 200) becomes 0x00C80064.
        static nint Pack(Point point) =>
            new IntPtr((ushort)(int)point.X | (long)(ushort)(int)point.Y << 16);
        var wasLocked = _settings.Locked;
        var wasHover = _hover;
        Lock(true);
        PreviewPointer(true);
        UpdateLayout();

        var lockTarget = LockButton;
        // The button must be visible and 24×24 within 0.1 DIP, otherwise the pixel checks below
        // prove nothing.
        if (!lockTarget.IsVisible || Math.Abs(lockTarget.ActualWidth - 24) > .1 ||
            Math.Abs(lockTarget.ActualHeight - 24) > .1)
            throw new Exception($"{context}: expected one visible 24-DIP lock target for the active mode");
        var rect = GetScreenRect(lockTarget);
        var inside = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        // 2 px left of the button and 10 px below it, so the point lies outside the button but
        // near it.
        var outside = new Point(rect.Left - 2, rect.Bottom + 10);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Sends WM_NCHITTEST straight to this window and returns its hit-test code.
        int Hit(Point point) => NativeApi.SendMessage(hwnd, NativeApi.WM_NCHITTEST, IntPtr.Zero, Pack(point)).ToInt32();
        // Locked, the window must start click-through. The centre of the lock button must hit as
        // client area, and a point just outside it as transparent.
        if ((NativeApi.GetWindowLong(hwnd, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) == 0 ||
            Hit(inside) != NativeApi.HTCLIENT || Hit(outside) != NativeApi.HTTRANSPARENT)
            throw new Exception($"{context}: HWND did not keep game pass-through outside the lock target");
        SetLockedClickThrough(true);
        if ((NativeApi.GetWindowLong(hwnd, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) != 0)
            throw new Exception($"{context}: pointer on lock did not clear WS_EX_TRANSPARENT");
        SetLockedClickThrough(false);
        if ((NativeApi.GetWindowLong(hwnd, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) == 0)
            throw new Exception($"{context}: pointer leaving lock did not restore WS_EX_TRANSPARENT");

        // The test left the window locked and hovered; the saved lock and hover state go back
        // before success is printed.
        Lock(wasLocked);
        _hover = wasHover;
        RefreshButtons();
        ApplyExpanded();
        Console.WriteLine($"Overlay lock HWND passed: {context}; 24x24 DIP target=HTCLIENT, outside=HTTRANSPARENT; pointer leave restores WS_EX_TRANSPARENT.");
    }

    // The opacity rule, exposed so the self-tests check the function itself.
    internal bool IdleView => _overlayIdle;
    /// <summary>
    /// Hovered means fully opaque; otherwise the setting is clamped to 0..100 percent. Example: 40
    /// gives 0.4 and 150 gives 1.0.
    /// </summary>
    internal static double BackgroundOpacityTarget(bool hovered, int opacity) =>
        hovered ? 1 : Math.Clamp(opacity, 0, 100) / 100.0;

    // The window's opacity: hidden in a boss fight, after the idle time, or while the game is not
    // in front; otherwise full under the pointer and the chosen background opacity elsewhere.
    private void ApplyWindowOpacityTarget()
    {
        var bossFight = _settings.HideInBossFight && _serviceState?.Active == true
            && _serviceState.Target?.IsBoss == true && _fightEndedAt is null && !_hover;
        // Idle hiding is off when the idle time is 0. Hover, the pointer over the window, an open
        // menu or an active fight all keep the overlay shown.
        var idle = _settings.HideAfterIdleSeconds > 0 && !_hover && !_pointerOverRect &&
            !_menuOpen && _serviceState?.Active != true &&
            (DateTime.Now - _lastEventAt).TotalSeconds > _settings.HideAfterIdleSeconds;
        // From here on bossFight also covers idle; either one sets the target to 0.
        bossFight |= idle;
        // Outside the idle view, CombatOpacity is used and falls back to Opacity when unset.
        var target = bossFight || (_settings.OnlyOverGame && !MsqTracker.GameInFront(true)) ? 0
            : BackgroundOpacityTarget(_hover || _menuOpen || SettingsPanel.Visibility == Visibility.Visible ||
                                      DateTime.Now < _startupVisibleUntil,
                _overlayIdle ? _settings.Opacity : _settings.CombatOpacity ?? _settings.Opacity);
        foreach (Window owned in OwnedWindows) VisibilityController.Register(owned);
        // Read before Apply, so a change from hidden to shown can be seen below.
        bool wasHidden = VisibilityController.Target <= 0;
        ApplyOpacity();
        _lastOpacityTarget = target;
        VisibilityController.Apply(target);
        // In low-load mode nothing is drawn while hidden, so draw once when shown again.
        if (RenderPolicy.LowLoad && wasHidden && target > 0 && IsLoaded) Draw();
        // While hidden the window takes no hits, unless boss-fight hiding is on.
        IsHitTestVisible = target > 0 || _settings.HideInBossFight;
    }
    // WM_HOTKEY.

    private void Watch()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == IntPtr.Zero) return;
        _hook = System.Windows.Interop.HwndSource.FromHwnd(h);
        // The hook is added only when an HwndSource exists for the handle.
        _hook?.AddHook(Heard);
        WatchKeys();
    }

    private void Forget()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Every hotkey id is released, whatever the lock state.
        if (h != IntPtr.Zero) foreach (var key in new[] { LockKey, ModeKey, BiggerKey, SmallerKey, ShowHideKey,
            ResetKey, SettingsKey, FightsKey, BossesKey, ShotKey, AssistKey, CopyKey, PetsKey, GroupKey })
            NativeApi.UnregisterHotKey(h, key);
        _hook?.RemoveHook(Heard);
        // Stop the timers so none ticks into a closed overlay.
        _tick?.Stop(); _pointerTimer.Stop(); _topmostPulse?.Stop(); _sliderDebounce.Stop();
        _drawLater?.Stop(); _dropPopup?.Close();
    }
}
