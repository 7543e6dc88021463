/*
 * Sets WPF to software-only or default rendering from SoftwareRendering and, while that low-load
 * mode is on, coerces every FrameworkElement's Effect to null. The first Apply installs the coerce
 * callback and a Loaded class handler that re-coerces each newly loaded window's tree. Any Apply
 * that changes the mode re-coerces the open windows, raises Changed and logs the policy.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AionDropTracker.Services;

/// <summary>Renderer selection and the measured safe-mode treatment. The persisted setting means
/// software mode from process start; this class applies the same policy while the app is running.</summary>
internal static class RenderPolicy
{
    private static bool _initialized;

    internal static bool LowLoad { get; private set; }

    internal static event Action? Changed;

    internal static void Apply(AppearanceConfig config)
    {
        // The first call always counts as a change, so the initial mode is applied to the windows
        // and logged.
        bool changed = !_initialized || LowLoad != config.SoftwareRendering;
        LowLoad = config.SoftwareRendering;
        RenderOptions.ProcessRenderMode = LowLoad ? RenderMode.SoftwareOnly : RenderMode.Default;
        if (!_initialized)
        {
            // Coercion leaves the element's own Effect value in place, so re-coercing after low
            // load ends brings the effect back.
            FrameworkElement.EffectProperty.OverrideMetadata(typeof(FrameworkElement),
                new UIPropertyMetadata(null, null,
                    (_, effect) => LowLoad ? null : effect));
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, args) =>
                {
                    if (ReferenceEquals(sender, args.OriginalSource) && sender is Window window)
                        ApplyWindow(window);
                }));
            _initialized = true;
        }
        if (!changed) return;

        foreach (Window window in Application.Current.Windows) ApplyWindow(window);

        Changed?.Invoke();
        RenderDiagnostics.RecordPolicy();
    }

    internal static void ApplyWindow(Window window) => ApplyNode(window);

    internal static void ApplyNode(DependencyObject node)
    {
        if (node is FrameworkElement)
            node.CoerceValue(FrameworkElement.EffectProperty);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            ApplyNode(VisualTreeHelper.GetChild(node, i));
    }
}
