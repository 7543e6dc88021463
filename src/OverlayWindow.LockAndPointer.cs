/*
 * Holds the overlay window's settings-panel handlers, the scale and background-fade code, and the
 * lock and click-through logic driven by polling the pointer. Panel handlers write the checked or
 * slider values into _settings, save _config, repaint and raise Changed; _settingUp is raised
 * whenever code itself sets a control, so those handlers ignore the echo. On each poll
 * CheckPointer reads the window rectangle and cursor position through native calls, updates the
 * game-menu hide, then ApplyPointerPosition works out hover, hover-unlock and whether the pointer
 * is inside the card. While locked, SetLockedClickThrough sets or clears WS_EX_TRANSPARENT
 * depending on whether the pointer is over a surface that InteractiveAt treats as clickable.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using AionDropTracker.Services;
using static AionDropTracker.Services.NativeApi;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Fills the overlay with a fixed demo fight and paints it at once. playerCount picks how many
    /// roster rows are shown, knownHp decides whether the target's HP figures exist, and a
    /// non-blank ownName replaces the first row's name and the combat name.
    /// </summary>
    internal void PreviewFightState(int playerCount = 3, bool knownHp = true, string? ownName = null)
    {
        AetherEnergy = 650;
        // A null, empty or whitespace ownName leaves the current combat name in place; otherwise a
        // copy of _combat is taken with only Name replaced.
        if (!string.IsNullOrWhiteSpace(ownName)) _combat = _combat with { Name = ownName };
        DpsPlayer[] roster =
        [
            new(16450, ownName ?? Lang.L("samplePlayer"), 2, "Gladiator", true, false, 34_567, 3_307, 0.2634, 140, 0.31, 5_120, "aion2/class/gladiator.png", 46_400, 0, 0, 0, 0.20),
            new(16451, "Ally", 4, "Ranger", false, false, 88_889, 2_091.5, 0.6774, 210, 0.22, 7_100, "aion2/class/ranger.png", 138_900, 0, 0, 0, 0.42),
            new(16452, "Guest", 6, "Sorcerer", false, false, 7_777, 183.0, 0.0593, 20, 0.18, 900, "aion2/class/sorcerer.png", 98_200, 0, 0, 0, null),
            new(16453, "Aurelia", 10, "Assassin", false, false, 41_300, 990.0, 0.21, 110, 0.25, 4_200, "aion2/class/assassin.png", 101_500, 0, 0, 0, null),
            new(16454, "Boreas", 22, "Cleric", false, false, 28_100, 670.0, 0.14, 98, 0.19, 2_800, "aion2/class/cleric.png", 88_200, 0, 0, 0, null),
            new(16455, "Cyrene", 18, "Sorcerer", false, false, 20_400, 486.0, 0.10, 80, 0.29, 3_600, "aion2/class/sorcerer.png", null, 0, 0, 0, null)
        ];
        // The count is clamped to 1..6, so 0 shows only the first row and 10 shows all six.
        DpsPlayer[] players = roster.Take(Math.Clamp(playerCount, 1, roster.Length)).ToArray();
        // With knownHp false, the precise percentage, the maximum HP and the current HP passed
        // below are all null.
        double? preciseHp = knownHp ? 30.37 : null;
        // The current HP is always worked out from 15,504,000, even when the world-boss sample
        // picks a different maximum: 15,504,000 × 30.37 / 100 = 4,708,564.8, which rounds to
        // 4,708,565.
        _serviceState = new DpsState("demo", true, null, 38, new DpsTarget(
            Lang.L("sampleBossBakarma"), DpsService.WorldBossSample ? 2_400_141 : 2_701_528, true, preciseHp,
            knownHp ? DpsService.WorldBossSample ? 160_000_000 : 15_504_000 : null,
            false, false, knownHp ? (long)Math.Round(15_504_000 * (preciseHp ?? 0) / 100) : null),
            131_233, players, null, false, null);
        // Marks the service healthy and stamps the damage clock under the same "demo" fight id, so
        // the demo state is treated as a fresh fight.
        _serviceHealthy = true;
        _lastFight = _serviceState;
        _serviceDamageAt = DateTime.Now;
        _damageClockFight = "demo";
        DrawNow();
    }

    /// <summary>
    /// Sets GroupOnly in memory without saving the config, shows the group caption and paints at
    /// once.
    /// </summary>
    internal void PreviewGroupFilter(bool group)
    {
        _settings.GroupOnly = group;
        _groupCaptionVisible = true;
        DrawNow();
    }

    /// <summary>A panel checkbox changed; its Tag names the Shown dictionary key.</summary>
    private void Element_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while code is setting controls, and when the sender is not a checkbox or its Tag
        // is not a string.
        if (!_settingUp && sender is CheckBox box && box.Tag is string key)
        {
            // IsChecked is nullable, so an indeterminate checkbox is stored as false.
            _settings.Shown[key] = box.IsChecked == true;
            _config.Save();
            Draw();
            Changed?.Invoke();
        }
    }

    /// Cube receiver state and toggle; the toggle returns whether the receiver actually runs.
    public Func<bool>? CubesEnabled { get; set; }
    /// <summary>
    /// Gets the requested state and returns the state the receiver actually ended up in.
    /// </summary>
    public Func<bool, bool>? CubesToggle { get; set; }

    private void Cubes_Changed(object sender, RoutedEventArgs e)
    {
        // Stops early while the control field is still null or while code is setting the checkbox.
        if (_settingUp || ShowCubes is null) return;
        var wanted = ShowCubes.IsChecked == true;
        // With no toggle delegate attached, the result counts as false; a request to enable then
        // resets the checkbox to unchecked.
        var actual = CubesToggle?.Invoke(wanted) ?? false;
        if (actual != wanted)
        {
            // Reflect reality instead of leaving a switch that lies.
            _settingUp = true;
            // The _settingUp guard keeps this programmatic change from running the handler again.
            ShowCubes.IsChecked = actual;
            _settingUp = false;
        }
    }

    // Shown is a dictionary, so these aren't bound to settings directly — read them on change.
    private void OverlaySetting_Changed(object sender, RoutedEventArgs e)
    {
        // Every checkbox is read on each change, whichever one raised the event.
        if (_settingUp || PanelOpacity is null || ShowFarm is null) return;
        _settings.Shown["farm"] = ShowFarm.IsChecked == true;
        _settings.Shown["dps"] = ShowDps.IsChecked == true;
        _settings.ShowOtherPlayers = ShowOthers.IsChecked == true;
        _settings.Shown["drops"] = ShowDrops.IsChecked == true;
        // The quest toggle is also written by MsqSetting_Changed; either handler leaves the same
        // value.
        _settings.Msq.Enabled = ShowMsq.IsChecked == true;
        _settings.FarmSummary = FarmSummaryToggle.IsChecked == true;
        // The cube sound flag lives on _config rather than on the per-overlay _settings.
        _config.CubeSound = CubeSound.IsChecked == true;
        _config.Save();
        Draw();
        Changed?.Invoke();
    }

    /// <summary>Quest tracker toggled — persist, then repaint the card.</summary>
    private void MsqSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingUp || ShowMsq is null) return;
        _settings.Msq.Enabled = ShowMsq.IsChecked == true;
        _config.Save();
        Draw();
        Changed?.Invoke();
    }

    /// Resets the quest tracker area to its default calibration.
    private void MsqCalibrate_Click(object sender, RoutedEventArgs e)
    {
        // Save comes before relabelling, so the labels show the calibration that has just been
        // stored.
        _msq.CalibrateToDefault();
        _config.Save();
        MsqLabels();
        Draw();
    }

    // While a slider moves only the value labels update; the commit runs on a short debounce.
    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored until the window is loaded, so slider events raised during construction change
        // nothing.
        if (_settingUp || PanelOpacity is null || !IsLoaded) return;
        // Only the labels change here; values are cut to whole numbers, so 72.8 shows as 72.
        OpacityLabel.Text = Lang.L("cs457", (int)PanelOpacity.Value);
        ScaleLabel.Text = Lang.L("cs458", (int)PanelScale.Value);
        PlayersLabel.Text = Lang.L("cs459", (int)PanelPlayers.Value);
        IdleLabel.Text = Lang.L("cs460", (int)PanelIdle.Value);
        ThresholdLabel.Text = Lang.L("cs461", Count((long)PanelThreshold.Value));
        // Slider ticks fire several times per drag second; the commit (apply + save + repaint)
        // settles on a short debounce.
        if (_sliderDragging) return;
        // Stopping and then starting restarts the timer's interval, so a quick run of ticks leads
        // to one commit after the last one.
        _sliderDebounce.Stop();
        _sliderDebounce.Start();
    }

    /// <summary>Applies the panel sliders and saves — debounced while dragging, then again on release.</summary>
    private void CommitSliders()
    {
        if (_settingUp || PanelOpacity is null) return;
        _settings.Opacity = (int)PanelOpacity.Value;
        _settings.Scale = (int)PanelScale.Value;
        _settings.DpsRows = (int)PanelPlayers.Value;
        _settings.HideAfterIdleSeconds = (int)PanelIdle.Value;
        _settings.DropPopupMinValue = (long)PanelThreshold.Value;
        // With App.Smoke set, settings are applied and painted but not written to the config.
        if (!App.Smoke) _config.Save();
        // Labels are rebuilt from the stored whole-number values, so they match what was saved.
        SettingLabels();
        ApplyScale();
        Draw();
        Changed?.Invoke();
    }

    /// <summary>Refreshes the slider value labels from the saved settings.</summary>
    private void SettingLabels()
    {
        OpacityLabel.Text = Lang.L("cs457", _settings.Opacity);
        ScaleLabel.Text = Lang.L("cs458", _settings.Scale);
        PlayersLabel.Text = Lang.L("cs459", _settings.DpsRows);
        IdleLabel.Text = Lang.L("cs460", _settings.HideAfterIdleSeconds);
        ThresholdLabel.Text = Lang.L("cs461", Count(_settings.DropPopupMinValue));
        MsqLabels();
    }

    /// <summary>Quest tracker area and catalog labels.</summary>
    private void MsqLabels()
    {
        // Area fractions are shown as truncated percentages; a Left of 0.257 shows as 25.
        MsqAreaLabel.Text = Lang.L("msqArea", (int)(_settings.Msq.Left * 100), (int)(_settings.Msq.Top * 100),
            (int)(_settings.Msq.Width * 100), (int)(_settings.Msq.Height * 100));
        MsqCatalogLabel.Text = Lang.L("msqCatalog", _msq.CatalogCount);
    }

    private void Copy_Click(object sender, MouseButtonEventArgs e)
    {
        // With no active session the click is swallowed and nothing is copied.
        e.Handled = true; // the header doubles as the drag handle; don't start a move
        var session = _session;
        if (session is null) return;
        Clipboard.SetText(Lang.L("cs462", _combat.Name, Clock(session.Seconds), session.KillCount, Count(session.Experience), Count(session.Kinah), Count(session.VendorTotal)));
    }

    /// <summary>
    /// Each click changes scale by 10 percentage points, clamped inside Resize.
    /// </summary>
    private void Bigger_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Resize(10); }
    private void Smaller_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Resize(-10); }

    /// <summary>
    /// In App.Smoke mode hover never changes the card pointer state.
    /// </summary>
    private void Panel_MouseEnter(object sender, MouseEventArgs e) { if (!App.Smoke) SetCardPointer(true); }

    private void Panel_MouseLeave(object sender, MouseEventArgs e) { if (!App.Smoke) SetCardPointer(false); }

    /// <summary>
    /// Clears any hover peek and its timer, so a newly applied lock starts fully locked; then
    /// saves, applies the native style and refreshes buttons and layout.
    /// </summary>
    public void Lock(bool locked)
    {
        _settings.Locked = locked;
        _hoverUnlocked = false;
        _lockedHoverSince = null;
        _config.Save();
        Locking();
        RefreshButtons();
        ApplyExpanded();
    }

    private void Locking()
    {
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Without a window handle yet, no native style is applied.
        if (handle == IntPtr.Zero) return;
        int style = NativeApi.GetWindowLong(handle, GWL_EXSTYLE);
        // No-activate and layered are always set, so clicks on the overlay do not take focus from
        // the game.
        style |= WS_EX_NOACTIVATE | WS_EX_LAYERED;
        // Tool-window style keeps the overlay off the taskbar; InTaskbar removes it.
        style = _settings.InTaskbar ? style & ~WS_EX_TOOLWINDOW : style | WS_EX_TOOLWINDOW;
        // Locked adds WS_EX_TRANSPARENT, so mouse input passes through to the windows underneath.
        NativeApi.SetWindowLong(handle, GWL_EXSTYLE, _settings.Locked ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT);
        SyncKeys(true);
    }

    /// True for the panel's own settings sliders — their presses belong to the element's visual
    /// tree, not the card, and must pass through to the slider instead of starting a window drag.
    private bool IsPanelSlider(object? source)
    {
        // Walks up the visual tree from the event source. The first Slider found settles the
        // answer, true only for the five panel sliders, and any other slider returns false
        // straight away.
        for (DependencyObject? at = source as DependencyObject; at is not null; at = VisualTreeHelper.GetParent(at))
            if (at is Slider slider)
                return ReferenceEquals(slider, PanelOpacity) || ReferenceEquals(slider, PanelScale) || ReferenceEquals(slider, PanelPlayers) || ReferenceEquals(slider, PanelIdle) || ReferenceEquals(slider, PanelThreshold);
        return false;
    }

    /// <summary>Steps scale ±10% and saves.</summary>
    private void Resize(int by)
    {
        // Clamped to 50..200, so 195 + 10 gives 200 and 55 − 10 gives 50.
        _settings.Scale = Math.Clamp(_settings.Scale + by, 50, 200);
        // Guarded so moving the slider to match does not run Slider_Changed.
        _settingUp = true;
        PanelScale.Value = _settings.Scale;
        _settingUp = false;
        _config.Save();
        ApplyScale();
        Changed?.Invoke();
    }

    private void ApplyScale()
    {
        // A stored scale of 125 gives a factor of 1.25; values outside 50..200 are clamped first.
        var scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        Scaler.LayoutTransform = new ScaleTransform(scale, scale);
        // Below 1 the loot footer gets the inverse scale, so its net size stays at 1 (0.5 × 2).
        LootBottom.LayoutTransform = scale < 1
            ? new ScaleTransform(1 / scale, 1 / scale)
            : Transform.Identity;
        LimitFarmHeight();
        FitTicketContent();
    }

    /// <summary>
    /// Caps the farm list's own height so it scrolls before the card runs off the work area. The
    /// budget is measured in screen units, then divided back into the scaled card's own units.
    /// </summary>
    private void LimitFarmHeight()
    {
        double scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        // Height of the card content other than the farm list, or zero when the farm list is
        // hidden.
        double otherTabs = FarmScroll.IsVisible ? CardContent.ActualHeight - FarmScroll.ActualHeight : 0;
        // With no cap on the card scroller, the budget is the work-area height in card units: 1040
        // / 1.3 = 800.
        double screenBudget = double.IsInfinity(CardScroll.MaxHeight) ? WindowDrag.WorkAreaOf(this).Height / scale : CardScroll.MaxHeight;
        // The result stays between 80 and LootMaxHeight; a budget of 800 with 300 used elsewhere
        // gives min(LootMaxHeight, 500).
        FarmScroll.MaxHeight = Math.Min(LootMaxHeight, Math.Max(80, screenBudget - otherTabs));
    }

    private void ApplyOpacity()
    {
        // Notification time is clamped to 3..30 seconds, so 60 becomes 30.
        AlertToast.DurationSeconds = Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30);
        var panel = ((SolidColorBrush)FindResource("Panel")).Color;
        // The card background is fully opaque only while _overlayIdle is set; otherwise it fades
        // to zero alpha.
        AnimatePanelBrush(Card, Color.FromArgb(_overlayIdle ? (byte)255 : (byte)0, panel.R, panel.G, panel.B));
        // Settings is an attached menu; keep it opaque.
        AnimatePanelBrush(SettingsPanel, Color.FromRgb(panel.R, panel.G, panel.B));
        // These surfaces get a fixed colour with alpha 218, unaffected by the panel resource.
        AnimatePanelBrush(TargetHeaderSurface, Color.FromArgb(218, 20, 31, 54));
        AnimatePanelBrush(SummaryPanel, Color.FromArgb(218, 20, 31, 54));
        AnimatePanelBrush(CubeStrip, Color.FromArgb(218, 20, 31, 54));
    }

    /// <summary>Fades a panel's background to the target color; skipped when that target is already set.</summary>
    private void AnimatePanelBrush(Border panel, Color target)
    {
        // Remembers the last target per panel, so repeated requests for the same colour neither
        // restart the fade nor count as a brush change.
        if (_brushTargets.TryGetValue(panel, out var current) && current == target) return;
        _brushTargets[panel] = target;
        RenderDiagnostics.BrushChanges++;
        var brush = panel.Background as SolidColorBrush;
        // Frozen brushes cannot be animated, so a new brush replaces them.
        if (brush is null || brush.IsFrozen)
        {
            brush = new SolidColorBrush(target);
            panel.Background = brush;
        }
        if (App.Smoke || RenderPolicy.LowLoad)
        {
            // Passing null removes any running fade, so the direct assignment below takes effect
            // at once.
            brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            brush.Color = target;
            return;
        }
        // HoldEnd keeps the target colour once the 160 ms fade finishes.
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(brush.Color, target, TimeSpan.FromMilliseconds(160)) { FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// True only for a visible window whose native rectangle, widened by margin, holds the point;
    /// right and bottom edges are exclusive.
    /// </summary>
    private static bool WindowContainsScreen(Window? window, int x, int y, double margin = 0) =>
        window?.IsVisible == true && GetWindowRect(new System.Windows.Interop.WindowInteropHelper(window).Handle, out var rect)
        && x >= rect.Left - margin && x < rect.Right + margin && y >= rect.Top - margin && y < rect.Bottom + margin;

    /// <summary>
    /// True when the pointer is over a surface that must stay clickable while the overlay is locked.
    /// </summary>
    private bool InteractiveAt(int x, int y)
    {
        // Checks the lock button, achievement toast, summary buttons, meter rows and control
        // buttons in that order, and stops at the first hit.
        if (LockButton.IsVisible && OverlayLockLogic.Contains(GetScreenRect(LockButton), x, y)) return true;
        if (AchievementToastHost.IsVisible && OverlayLockLogic.Contains(GetScreenRect(AchievementToastHost), x, y)) return true;
        if (SummaryPanel.IsVisible && new FrameworkElement[] { SummaryDetailsButton, SummaryBoss, SummaryCloseButton }
            .Any(element => OverlayLockLogic.Contains(GetScreenRect(element), x, y))) return true;
        // Meter rows count as clickable only when ClickDetails is on, and only rows that are
        // visible.
        if (_settings.Meter.ClickDetails && RowsPanel.IsVisible && RowsPanel.Children.OfType<FrameworkElement>()
            .Any(element => element.IsVisible && OverlayLockLogic.Contains(GetScreenRect(element), x, y))) return true;
        // Control buttons are tested only when the Controls border's child is a Panel.
        if (Controls.IsVisible && Controls.Child is Panel panel && panel.Children.OfType<FrameworkElement>()
            .Any(element => element.IsVisible && OverlayLockLogic.Contains(GetScreenRect(element), x, y))) return true;
        return false;
    }

    /// <summary>
    /// Locked in the settings and not currently opened by a hover peek.
    /// </summary>
    private bool LockedNow => _settings.Locked && !_hoverUnlocked;

    private void CheckPointer()
    {
        RenderDiagnostics.PointerPolls++;
        // Skips the poll in App.Smoke mode, while the window is hidden, or when either native call
        // fails.
        if (App.Smoke || !IsVisible || !GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).Handle, out var rect)
            || !NativeApi.GetCursorPos(out var point)) return;
        CheckGameMenu();
        ApplyPointerPosition(rect, point.X, point.Y);
    }

    /// Hides the overlay while the game shows its menu cursor; a visual-only hide.
    private void CheckGameMenu()
    {
        // Step applies hysteresis to the menu-cursor reading using the tick count.
        bool menuOpen = _settings.HideInGameMenus
            && GameMenuCursor.Step(ref _menuHysteresis, GameMenuCursor.MenuOpen(_config.GameControlMode), Environment.TickCount64);
        // Turning the option off resets the hysteresis, so turning it on again starts clean.
        if (!_settings.HideInGameMenus) _menuHysteresis = default;
        // Opacity is recomputed only when the menu-hidden state changes.
        if (menuOpen == _menuHidden) return;
        _menuHidden = menuOpen;
        ApplyWindowOpacityTarget();
    }

    private void ApplyPointerPosition(OverlayRect rect, int x, int y)
    {
        // Virtual key 0x01 is the left mouse button; bit 0x8000 means it is down at this moment.
        _menuWindow?.CheckOutside(x, y, (NativeApi.GetAsyncKeyState(0x01) & 0x8000) != 0);
        CheckPlayerHover(x, y);
        // Right and bottom edges are exclusive.
        bool over = x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;
        // Driven by raw geometry: WPF's IsMouseOver is not realized while the window is click-through.
        if (over != _pointerOverRect) { _pointerOverRect = over; ApplyWindowOpacityTarget(); }
        bool overCard;
        if (_settings.Locked)
        {
            // A peek counts only when hover unlock is enabled, the pointer is over the window and
            // the cursor is visible.
            bool hoveringVisibleLock = _settings.HoverUnlockSeconds > 0 && over && GameMenuCursor.CursorShown();
            if (!hoveringVisibleLock) _lockedHoverSince = null;
            else _lockedHoverSince ??= DateTime.UtcNow;
            // When not hovering, the elapsed time passed is zero.
            bool unlockedNow = OverlayLockLogic.HoverUnlocked(_settings.Locked, over, hoveringVisibleLock,
                DateTime.UtcNow - (_lockedHoverSince ?? DateTime.UtcNow), _settings.HoverUnlockSeconds);
            if (unlockedNow != _hoverUnlocked) { _hoverUnlocked = unlockedNow; RefreshButtons(); ApplyExpanded(); }
            // Hover peeking widens the clickable surface while the window is otherwise clear to the game.
            bool hitOnCard = _hoverUnlocked || InteractiveAt(x, y);
            SetLockedClickThrough(hitOnCard);
            overCard = over;
        }
        else overCard = over;
        // The pointer also counts as inside when it is over an owned window other than the map
        // overlay, over the hover card, or over a window registered for this overlay in
        // OverlayLayoutManager.
        overCard |= OwnedWindows.Cast<Window>()
            .Any(window => window is not MapOverlayWindow && (window.IsMouseOver || (window.Topmost && WindowContainsScreen(window, x, y))))
            || WindowContainsScreen(_hoverCard, x, y)
            || OverlayLayoutManager.Owners.TryGetValue(this, out var owned) && owned.Windows.Any(window => WindowContainsScreen(window, x, y));
        // Only changes between inside and outside go further.
        if (overCard == _pointerIsInside) return;
        _pointerIsInside = overCard;
        // Leaving after a hover pause restarts the fight-summary clock from now; entering sets the
        // pause flag.
        if (_fightEndedAt is not null && !overCard && _fightSummaryHoverPaused) { _fightEndedAt = DateTime.Now; _fightSummaryHoverPaused = false; }
        if (_fightEndedAt is not null && overCard) _fightSummaryHoverPaused = true;
        SetCardPointer(overCard);
    }

    /// <summary>
    /// Clears WS_EX_TRANSPARENT while locked and the pointer is over a clickable surface. A locked
    /// pointer anywhere else restores it; unlocked, the window is never click-through.
    /// </summary>
    private void SetLockedClickThrough(bool pointerOverLock)
    {
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        int style = NativeApi.GetWindowLong(handle, GWL_EXSTYLE);
        // Locked with the pointer off every clickable surface adds WS_EX_TRANSPARENT; every other
        // case removes it.
        int expected = _settings.Locked && !pointerOverLock ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT;
        // The style is written only when it differs, since this runs on every poll.
        if (style != expected) NativeApi.SetWindowLong(handle, GWL_EXSTYLE, expected);
    }

    private void LockTarget_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the lock target while locked puts the window back to click-through.
        if (_settings.Locked) SetLockedClickThrough(false);
    }

    /// <summary>Screen bounds for an already-rendered element; Empty when it is not laid out.</summary>
    private static Rect GetScreenRect(FrameworkElement element)
    {
        // Rect.Empty is returned when the element has no presentation source or no size, since
        // PointToScreen needs a connected source.
        if (PresentationSource.FromVisual(element)?.CompositionTarget is null || element.ActualWidth <= 0 || element.ActualHeight <= 0) return Rect.Empty;
        Point origin = element.PointToScreen(new(0, 0));
        Point extent = element.PointToScreen(new(element.ActualWidth, element.ActualHeight));
        // Both corners are in screen pixels, so the rectangle lines up with cursor coordinates.
        return new Rect(origin, extent);
    }

    /// <summary>
    /// Self-check of native click-through: locks, shows the pointer state, and tests WM_NCHITTEST
    /// and the transparent bit, throwing on the first mismatch. Earlier lock and hover state is put
    /// back only if every check passes.
    /// </summary>
    internal void AssertNativeLockTarget(string context)
    {
        // Packs x into the low 16 bits and y into the high 16 bits; (300, 200) gives 200 × 65,536
        // + 300 = 13,107,500.
        static nint Pack(Point p) => new((ushort)(int)p.X | (long)(ushort)(int)p.Y << 16);
        var wasLocked = _settings.Locked;
        var wasHovering = _hover;
        Lock(true);
        PreviewPointer(true);
        UpdateLayout();
        FrameworkElement target = LockButton;
        // The lock button must be visible and 24 × 24 device-independent pixels, within 0.1.
        if (!target.IsVisible || Math.Abs(target.ActualWidth - 24) > .1 || Math.Abs(target.ActualHeight - 24) > .1)
            throw new Exception(context + ": expected one visible 24-DIP lock target for the active mode");
        Rect bounds = GetScreenRect(target);
        Point inside = new(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        // A point 2 pixels left of the button and 10 below it, which must pass through.
        Point outside = new(bounds.Left - 2, bounds.Bottom + 10);
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int Hit(Point p) => NativeApi.SendMessage(handle, NativeApi.WM_NCHITTEST, IntPtr.Zero, Pack(p)).ToInt32();
        // While locked the transparent bit must be set, the button's centre must report HTCLIENT
        // and the outside point HTTRANSPARENT.
        if ((NativeApi.GetWindowLong(handle, GWL_EXSTYLE) & WS_EX_TRANSPARENT) == 0 || Hit(inside) != HTCLIENT || Hit(outside) != HTTRANSPARENT)
            throw new Exception(context + ": HWND did not keep game pass-through outside the lock target");
        SetLockedClickThrough(true);
        if ((NativeApi.GetWindowLong(handle, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0)
            throw new Exception(context + ": pointer on lock did not clear WS_EX_TRANSPARENT");
        SetLockedClickThrough(false);
        if ((NativeApi.GetWindowLong(handle, GWL_EXSTYLE) & WS_EX_TRANSPARENT) == 0)
            throw new Exception(context + ": pointer leaving lock did not restore WS_EX_TRANSPARENT");
        // Restores the earlier lock through Lock, which also saves it to the config.
        Lock(wasLocked);
        _hover = wasHovering;
        RefreshButtons();
        ApplyExpanded();
        Console.WriteLine("Overlay lock HWND passed: " + context + "; 24x24 DIP target=HTCLIENT, outside=HTTRANSPARENT; pointer leave restores WS_EX_TRANSPARENT.");
    }
}
