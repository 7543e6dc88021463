using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace AionDropTracker.Services;

// The shared visibility follower: fades every registered overlay to a single shared target opacity.
// Pure presentation: no window is hidden, behind or parked.

internal sealed class OverlayVisibilityController
{
    private readonly HashSet<Window> _windows;

    public OverlayVisibilityController(Window anchor)
    {
        // A WeakReference list would look tidier and would garbage-collect HUDs mid-session here.
        _windows = [anchor];
        // New overlays start fully opaque until Apply lowers the shared target.
        Target = 1.0;
    }

    // The opacity every window is following.
    internal double Target { get; private set; }

    // A window that opens later (a popup HUD, the pet-nest window) joins at once, so a narrowed HUD
    // never reappears at full strength next to the faded ones. The settings window is exempt: it is
    // the picker, and fading it would make the picker fade itself.
    internal void Register(Window window)
    {
        // Add returns false for a window already held, so a repeat call attaches no second Closed
        // handler.
        if (window is OverlaySettingsWindow || !_windows.Add(window)) return;
        window.Closed += (_, _) => _windows.Remove(window);
        Set(window, Target);
    }

    internal void Apply(double opacity)
    {
        Target = Math.Clamp(opacity, 0, 1);
        // A copy is iterated so a Closed handler removing a window cannot break the loop.
        foreach (var window in _windows.ToArray()) Set(window, Target);
    }

    private static void Set(Window window, double target)
    {
        // No animation when the window already sits at the target.
        if (Math.Abs(window.Opacity - target) < 0.001) return;

        if (App.Smoke)
        {
            // Smoke runs set the value directly instead of animating it.
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = target;
            return;
        }

        window.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(target, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            });
    }
}
