/*
 * Works out the overlay's target opacity from boss fights, idle time, game focus and game menus,
 * and passes it to VisibilityController. Two self-checks drive the lock and menu-fade paths
 * through real window messages and throw on any mismatch. Each self-check saves the fields and
 * settings it touches and restores them in its finally block, then reapplies them. Watch hooks
 * window messages and hotkeys once a handle exists, and Forget removes the hotkeys and hook and
 * stops the timers.
 */
using AionDropTracker.Services;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using static AionDropTracker.Services.NativeApi;

namespace AionDropTracker;

public partial class OverlayWindow
{
    internal void AssertLockedOptions()
    {
        // Packs a point as an lParam, with X in the low 16 bits and Y in the next 16. Each value
        // is cut to ushort, so negative coordinates keep their two's-complement low word; for
        // example, -20000 becomes 45536, which is read back as a signed short.
        static nint Pack(Point q) => new(unchecked((ushort)(int)q.X | (long)(ushort)(int)q.Y << 16));
        static Point Centre(FrameworkElement element)
        {
            var r = GetScreenRect(element);
            return new(r.Left + r.Width / 2, r.Top + r.Height / 2);
        }
        var previous = _settings.LockedAllow;
        var wasLocked = _settings.Locked;
        var saw = _hover;
        var hold = _settings.HoverUnlockSeconds;
        var hwnd = new WindowInteropHelper(this).Handle;
        // Sends a real WM_NCHITTEST to this window, so the result comes from the window's own
        // hit-test handling.
        int Hit(Point r) => SendMessage(hwnd, WM_NCHITTEST, IntPtr.Zero, Pack(r)).ToInt32();
        bool Transparent() => (GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0;

        try
        {
            // With only "settings" allowed, the settings button centre must hit as client, close
            // must stay collapsed, and a point far off screen must pass through.
            _settings.LockedAllow = ["settings"];
            Lock(true);
            PreviewPointer(true);
            if (SettingsButton.Visibility != Visibility.Visible || CloseButton.Visibility != Visibility.Collapsed
                || !Controls.IsVisible
                || Hit(Centre(SettingsButton)) != HTCLIENT || Hit(new(-20000, -20000)) != HTTRANSPARENT)
                throw new Exception("Locked overlay: an allowed button must take clicks, the others stay hidden, the rest pass through");
            // An empty allow list must hide the header controls entirely.
            _settings.LockedAllow = [];
            ApplyExpanded();
            UpdateLayout();
            if (Controls.IsVisible) throw new Exception("A locked overlay without allowed buttons must hide its header buttons as before");

            // Simulates a hover unlock: even when click-through is requested, the window must not
            // gain WS_EX_TRANSPARENT and must show the open-lock glyph.
            _settings.HoverUnlockSeconds = 3;
            _hoverUnlocked = true;
            RefreshButtons();
            ApplyExpanded();
            UpdateLayout();
            SetLockedClickThrough(true);
            if (Transparent() || Hit(Centre(Card)) == HTTRANSPARENT || LockButtonText.Text != "\uE785"
                || !Controls.IsVisible)
                throw new Exception("A hover-unlocked meter must take clicks inside and show the open lock");
            GetWindowRect(hwnd, out var before);
            // A pointer 50 px up and left of the window rect counts as leaving, which must clear
            // the hover unlock and restore transparency while staying locked.
            ApplyPointerPosition(before, before.Left - 50, before.Top - 50);
            if (_hoverUnlocked || !Transparent() || !_settings.Locked)
                throw new Exception("Leaving a hover-unlocked meter must give clicks back to the game, still locked");

            // Round-trips the two lock options through the app's JSON options.
            var saved = new OverlaySettings { LockedAllow = ["close"], HoverUnlockSeconds = 5 };
            var round = JsonSerializer.Deserialize<OverlaySettings>(
                JsonSerializer.Serialize(saved, AppearanceConfig.Json), AppearanceConfig.Json);
            if (round?.LockedAllow.SequenceEqual(["close"]) != true || round.HoverUnlockSeconds != 5)
                throw new Exception("Locked overlay options do not survive the saved config");
        }
        finally
        {
            // Settings are restored before Lock and PreviewPointer, so those calls reapply the
            // original values.
            _settings.LockedAllow = previous;
            _settings.HoverUnlockSeconds = hold;
            Lock(wasLocked);
            PreviewPointer(saw);
        }
        Console.WriteLine("Overlay locked options PASSED: allowed settings button clickable, close hidden, hover unlock in and out");
    }
    internal bool IdleView => _overlayIdle;
    /// <summary>
    /// A hovered window is always fully opaque. Otherwise the percent is clamped to 0..100 and
    /// scaled: 40 gives 0.4, 150 gives 1.0 and -5 gives 0.
    /// </summary>
    internal static double BackgroundOpacityTarget(bool hovered, int opacity)
    {
        if (!hovered) return Math.Clamp(opacity, 0, 100) / 100.0;
        return 1.0;
    }
    private void ApplyWindowOpacityTarget()
    {
        // Hides during an active boss target until the fight ends, unless the pointer hovers.
        var engagement = _settings.HideInBossFight && _serviceState is { Active: true } engaged
            && engaged.Target is { IsBoss: true } && _fightEndedAt is null && !_hover;
        // Counts as idle only when the timeout is positive, nothing is interacting, no service is
        // active and the time since the last event exceeds the timeout.
        var idle = _settings.HideAfterIdleSeconds > 0 && !_hover && !_pointerOverRect && !_menuOpen
            && (_serviceState is not { Active: true })
            && (DateTime.Now - _lastEventAt).TotalSeconds > _settings.HideAfterIdleSeconds;
        engagement |= idle;
        // && binds tighter than ||, so the overlay is hidden when it is set to show only over the
        // game and the game is not in front, or when engaged or idle.
        var visible = !(_settings.OnlyOverGame && !MsqTracker.GameInFront(true) || engagement);
        // Hover, an open menu, the settings panel or the startup grace period force full opacity.
        // Otherwise idle uses Opacity, and combat uses CombatOpacity, falling back to Opacity.
        var background = visible
            ? BackgroundOpacityTarget(_hover || _menuOpen || SettingsPanel.Visibility == Visibility.Visible ||
                                      DateTime.Now < _startupVisibleUntil,
                _overlayIdle ? _settings.Opacity : _settings.CombatOpacity ?? _settings.Opacity)
            : 0;
        // MenusKeepInCombat blocks the menu fade only while a service state is active.
        var menuFade = _settings.HideInGameMenus && _menuHidden && !_hover && !_pointerOverRect && !_menuOpen
                       && (!_settings.MenusKeepInCombat || _serviceState is not { Active: true });
        var target = menuFade ? 0 : background;
        foreach (Window window in OwnedWindows) VisibilityController.Register(window);
        // Records whether the controller was at zero before this update, so low-load mode redraws
        // once when the overlay reappears.
        var withheld = VisibilityController.Target <= 0;
        ApplyOpacity();
        _lastOpacityTarget = target;
        // The self-check below expects the death recap to keep its opacity while the meter fades
        // for a menu.
        VisibilityController.Apply(target,
            menuFade ? window => window is MapOverlayWindow or DeathRecapWindow : null, background);
        if (RenderPolicy.LowLoad && withheld && target > 0 && IsLoaded) Draw();
        // Hit-testing stays on at zero opacity when HideInBossFight is set.
        IsHitTestVisible = target > 0 || _settings.HideInBossFight;
    }
    internal void AssertGameMenuHide()
    {
        var hover = _hover;
        var pointer = _pointerOverRect;
        var hide = _settings.HideInGameMenus;
        var keep = _settings.MenusKeepInCombat;
        var onlyOverGame = _settings.OnlyOverGame;
        var state = _serviceState;
        var recap = DeathRecapWindow.Preview();
        try
        {
            _hover = false; _pointerOverRect = false;
            _settings.HideInGameMenus = true; _menuHidden = true;
            _serviceState = null; _settings.OnlyOverGame = false;
            VisibilityController.Register(recap);
            ApplyWindowOpacityTarget();
            if (VisibilityController.Target != 0) throw new Exception("Game menu: the meter did not fade out");
            if (recap.Opacity <= 0) throw new Exception("Game menu: the death recap faded with the meter");
            // An active service state, which with MenusKeepInCombat must keep the meter visible.
            _serviceState = new("menu-selftest", true, null, 1, null, 0, [], null, false, null, null);
            _settings.MenusKeepInCombat = true;
            ApplyWindowOpacityTarget();
            if (VisibilityController.Target <= 0) throw new Exception("Game menu: «keep in combat» did not keep the meter");
            // The pointer over the meter alone must override the menu fade.
            _serviceState = null; _pointerOverRect = true;
            ApplyWindowOpacityTarget();
            if (VisibilityController.Target <= 0) throw new Exception("Game menu: the pointer over the meter did not bring it back");
        }
        finally
        {
            _hover = hover; _pointerOverRect = pointer;
            _settings.HideInGameMenus = hide; _settings.MenusKeepInCombat = keep;
            _settings.OnlyOverGame = onlyOverGame; _menuHidden = false;
            _serviceState = state;
            // Closes the preview recap and reapplies opacity from the restored state.
            recap.Close();
            ApplyWindowOpacityTarget();
        }
        Console.WriteLine("Overlay game-menu fade PASSED: hidden in a menu, kept in combat and under the pointer");
    }
    private void Watch()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Without a handle nothing is hooked, so this must run after the window's source exists.
        if (handle == IntPtr.Zero) return;
        _hook = HwndSource.FromHwnd(handle);
        _hook?.AddHook(Heard);
        WatchKeys();
    }
    private void Forget()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Unregisters every hotkey id; this is skipped once the handle is gone.
        if (handle != IntPtr.Zero)
            foreach (var id in new[] { LockKey, ModeKey, BiggerKey, SmallerKey, ShowHideKey, ResetKey, SettingsKey, FightsKey, BossesKey, ShotKey, AssistKey, CopyKey, PetsKey, GroupKey })
                UnregisterHotKey(handle, id);
        _hook?.RemoveHook(Heard);
        _tick?.Stop();
        _pointerTimer.Stop();
        _topmostPulse?.Stop();
        _sliderDebounce.Stop();
        _drawLater?.Stop();
        _dropPopup?.Close();
    }
}
