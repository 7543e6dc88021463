/*
 * Fades a set of overlay windows toward one shared opacity, while an optional predicate lets
 * chosen windows hold a separate opacity. The anchor is tracked from the start, other windows join
 * through Register and leave when closed, and each Apply recomputes every tracked window.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace AionDropTracker.Services;

internal sealed class OverlayVisibilityController(Window anchor)
{
    private readonly HashSet<Window> _windows = [anchor];
    private Func<Window, bool> _keep;
    private double _kept = 1;
    internal double Target { get; private set; } = 1;

    internal void Register(Window window)
    {
        // Settings windows are never faded, and a window already tracked returns here, so its
        // Closed handler is attached once.
        if (window is OverlaySettingsWindow || !_windows.Add(window)) return;
        window.Closed += (_, _) => _windows.Remove(window);
        Set(window, For(window));
    }

    internal void Apply(double opacity, Func<Window, bool> keep = null, double kept = 1)
    {
        Target = Math.Clamp(opacity, 0, 1);
        _keep = keep;
        _kept = Math.Clamp(kept, 0, 1);
        foreach (var window in _windows.ToArray()) Set(window, For(window));
    }

    /// <summary>
    /// Apply without a predicate clears it, so a kept window goes back to Target on the next plain
    /// Apply (.8, then .5 in the self-test).
    /// </summary>
    private double For(Window window) => _keep?.Invoke(window) == true ? _kept : Target;

    private static void Set(Window window, double target)
    {
        if (Math.Abs(window.Opacity - target) < 0.001) return;
        if (App.Smoke)
        {
            // The held animation is cleared first because an animated value would otherwise
            // override the local Opacity.
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = target;
            return;
        }
        window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(target,
            TimeSpan.FromMilliseconds(160))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
    }

    internal static void SelfTest()
    {
        Window Layered() => new() { AllowsTransparency = true, WindowStyle = WindowStyle.None, ShowInTaskbar = false };
        var anchor = Layered();
        var map = Layered();
        var controller = new OverlayVisibilityController(anchor);
        controller.Register(map);
        controller.Apply(0, keep: window => window == map, kept: .8);
        var keepsPeers = anchor.Opacity == 0 && map.Opacity == .8 && controller.Target == 0;
        controller.Apply(.5);
        if (!keepsPeers || anchor.Opacity != .5 || map.Opacity != .5)
            throw new Exception("Overlay visibility: a kept window must hold its opacity only while asked");
    }
}
