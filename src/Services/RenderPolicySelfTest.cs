using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AionDropTracker.Services;

/// <summary>Renders the real overlay and settings window, reads every animation state from the visual tree,
/// and samples this process while clicking the actual safe-mode checkbox. If low load does not remove every
/// decorative running clock within one redraw, this test fails instead of claiming a slowness improvement.</summary>
internal static class RenderPolicySelfTest
{
    internal static async Task Run()
    {
        Lang.Apply("en");
        var defaultConfig = new AppearanceConfig();
        // A new install must start in software mode.
        if (!defaultConfig.SoftwareRendering) throw new Exception("Fresh support build renderer is not software");

        // Older release files have no support-profile version and move to software once. A later opt-out must survive.
        var migrationTarget = JsonSerializer.Deserialize<AppearanceConfig>("""
            {"SoftwareRendering":false,"Language":"en"}
            """, AppearanceConfig.Json)!;
        // The first call must switch to software, return true and keep the language. After an
        // opt-out, a second call must return false and leave software off.
        if (!migrationTarget.ApplySupportRenderProfile() ||
            !migrationTarget.SoftwareRendering || migrationTarget.Language != "en")
            throw new Exception("Support renderer migration failed or overwrote the language preference");
        migrationTarget.SoftwareRendering = false;
        if (migrationTarget.ApplySupportRenderProfile() || migrationTarget.SoftwareRendering)
            throw new Exception("Explicit opt-out did not survive migration");

        // Version 1 marks the profile as applied, so the test starts outside low load.
        var config = new AppearanceConfig { SoftwareRendering = false, SupportRenderProfileVersion = 1 };
        // Set before Start, which otherwise returns during smoke runs, so the log goes to a temp
        // file.
        RenderDiagnostics.TestPath = Path.Combine(Path.GetTempPath(),
            "TeamMate-render-check-" + Guid.NewGuid().ToString("N"), "render.log");
        RenderPolicy.Apply(config);
        RenderDiagnostics.Start();

        // Render the actual player surfaces, including config and measurement. This test must not read customer data.
        var main = new MainWindow { Left = 20, Top = 20 };
        var settings = OverlaySettingsWindow.RenderTestWindow(config);
        settings.Left = 100; settings.Top = 60;
        var overlay = new OverlayWindow(config, false)
        {
            Left = 20,
            Top = 420
        };
        main.Show();
        overlay.Show();
        settings.Show();
        try
        {
            await Task.Delay(1800); // includes RenderSize, theme DynamicResource and window transition updates.
            var baselineMain = Inspect(main);
            // Without animations and effects at baseline, the zero counts later would prove
            // nothing.
            if (baselineMain.Animated == 0 || baselineMain.Effects == 0)
                throw new Exception("Baseline actual main window did not contain animated decorations/effects");
            Console.WriteLine($"Render baseline main: animated_objects={baselineMain.Animated} effects={baselineMain.Effects}; {RenderDiagnostics.PolicySummary}");
            await Measure("baseline", 5000);

            // This is the user path. Toggle from the configured (non-low) state to low load.
            var clicked = Stopwatch.StartNew();
            // Runs the real checkbox handler. The renderer must have switched by the time it
            // returns.
            settings.ClickRenderModeForTest(true);
            if (RenderOptions.ProcessRenderMode != RenderMode.SoftwareOnly || !RenderPolicy.LowLoad)
                throw new Exception("Settings click did not switch renderer immediately");
            Console.WriteLine($"Settings software switch immediate elapsed_ms={clicked.Elapsed.TotalMilliseconds:F1}");
            // Allows one redraw before the tree is inspected again.
            await Task.Delay(500);
            var low = Inspect(main);
            if (low.Animated != 0 || low.Effects != 0)
                throw new Exception($"Low-load main still animated/effected: {low}");
            var lowSettings = Inspect(settings);
            if (lowSettings.Effects != 0) throw new Exception("Low-load settings retained effects");
            Console.WriteLine($"Low-load actual main: animated_objects={low.Animated} effects={low.Effects}; settings_effects={lowSettings.Effects}; {RenderDiagnostics.PolicySummary}");
            // Snapshotted before the repeated pointer calls and the idle measurement, so any brush
            // or preview update during them fails the test.
            long brushes = RenderDiagnostics.BrushChanges, previews = RenderDiagnostics.PreviewDraws;
            // Core also raises a host Leave after its own leave event. Repeated notifications for an
            // unchanged target must not restart the panel brush transition. A real device/target change still does.
            overlay.PreviewPointer(false); overlay.PreviewPointer(false);
            await Measure("low-load", 5000);
            if (RenderDiagnostics.BrushChanges != brushes) throw new Exception("Unchanged panel target restarted brush changes");
            if (RenderDiagnostics.PreviewDraws != previews) throw new Exception("Idle settings preview redraws periodically");

            // A hidden layered owner must stop Rendered invalidation and not consume the queued dirty state,
            // so showing it triggers the first fresh update immediately.
            overlay.Hide();
            // Twenty refreshes while hidden must draw nothing. Showing must draw within 600 ms
            // because the queued dirty state was kept.
            long hiddenDraws = RenderDiagnostics.OverlayDraws;
            for (int i = 0; i < 20; i++) overlay.Refresh();
            await Task.Delay(600);
            if (RenderDiagnostics.OverlayDraws != hiddenDraws) throw new Exception("Hidden overlay continued rendering");
            overlay.Show();
            await Task.Delay(600);
            if (RenderDiagnostics.OverlayDraws <= hiddenDraws) throw new Exception("Overlay did not refresh on showing");

            // Forces a sample so the log holds an own_cpu_percent line before it is read.
            RenderDiagnostics.Sample();
            string log = File.ReadAllText(RenderDiagnostics.TestPath!);
            if (!log.Contains("process_mode=SoftwareOnly low_load=True") ||
                !log.Contains("own_cpu_percent=") || !log.Contains("gpu_not_measured=True"))
                throw new Exception("Own process render evidence missing from log");
            Console.WriteLine("Render diagnostic test log: " + RenderDiagnostics.TestPath);

            // Return the live app to the same default as a newly installed build.
            settings.ClickRenderModeForTest(false);
            if (RenderOptions.ProcessRenderMode != RenderMode.Default || RenderPolicy.LowLoad)
                throw new Exception("Settings opt-out did not restore default renderer immediately");
            await Task.Delay(500);
            var restored = Inspect(main);
            // Coercion kept the base values, so opting out must bring the animations and effects
            // back.
            if (restored.Animated == 0 || restored.Effects == 0)
                throw new Exception("Opt-out did not restore decorative clocks and bound effects");
            if (App.UserDataReads != 0) throw new Exception("Render test read customer data");

            Console.WriteLine("Render self-test PASSED: actual settings clicks, migration, decoration removal/restoration, unchanged brushes, event-driven idle preview, hidden overlay suppression/reshow; GPU usage not measured.");
        }
        finally { settings.Close(); overlay.Close(); main.Close(); }
    }

    private static async Task Measure(string label, int milliseconds)
    {
        using var own = Process.GetCurrentProcess();
        // Same formula as RenderDiagnostics.Sample: CPU seconds over wall seconds, divided by the
        // core count.
        var cpu = own.TotalProcessorTime;
        var clock = Stopwatch.StartNew();
        long draws = RenderDiagnostics.OverlayDraws, previews = RenderDiagnostics.PreviewDraws, brush = RenderDiagnostics.BrushChanges;
        await Task.Delay(milliseconds);
        Console.WriteLine(FormattableString.Invariant($"Render own-window {label}: elapsed_s={clock.Elapsed.TotalSeconds:F2} own_cpu_percent={100 * (own.TotalProcessorTime - cpu).TotalSeconds / clock.Elapsed.TotalSeconds / Environment.ProcessorCount:F3} overlay_updates={RenderDiagnostics.OverlayDraws - draws} preview_updates={RenderDiagnostics.PreviewDraws - previews} brush_changes={RenderDiagnostics.BrushChanges - brush}"));
    }

    private static (int Animated, int Effects) Inspect(DependencyObject root)
    {
        // The seen set counts a shared object, such as one brush used by many elements, only once
        // and stops cycles.
        var state = (seen: new HashSet<DependencyObject>(), animated: 0, effects: 0);
        Add(root, ref state);
        return (state.animated, state.effects);
    }

    private static void Add(DependencyObject node, ref (HashSet<DependencyObject> seen, int animated, int effects) state)
    {
        if (!state.seen.Add(node)) return;
        // Counts objects with at least one animated property, not individual clocks.
        if (node is IAnimatable { HasAnimatedProperties: true }) state.animated++;
        if (node is UIElement element && element.Effect is not null)
        {
            state.effects++;
            if (RenderPolicy.LowLoad)
                Console.WriteLine($"Unexpected effect: {node.GetType().Name} name={(node as FrameworkElement)?.Name} loaded={(node as FrameworkElement)?.IsLoaded} visible={element.IsVisible} source={PresentationSource.FromVisual(element) is not null}");
        }
        // Local values reach brushes, transforms and effects outside the visual tree, where
        // animations can live.
        var enumerator = node.GetLocalValueEnumerator();
        while (enumerator.MoveNext())
            if (enumerator.Current.Value is DependencyObject value) Add(value, ref state);
        // Only Visual nodes have visual children. Other objects are reached through local values.
        if (node is Visual)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Add(VisualTreeHelper.GetChild(node, i), ref state);
    }
}
