/*
 * Appends development timing lines to a render log. Start records a CPU-time and timestamp
 * baseline and logs the render policy; after that, a 30-second background timer, a final sample at
 * exit and a watchdog thread feed the log. Other code increments the four public counters, and
 * Sample logs how much they changed since the previous sample before making the current values the
 * new baseline. Write rotates the log by size, and both Write and Sample swallow their own
 * exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace AionDropTracker.Services;

/// <summary>Development-only render timing and counters. It never includes screenshots or inventory data.</summary>
internal static class RenderDiagnostics
{
    internal static long OverlayDraws, PreviewDraws, PointerPolls, BrushChanges;
    private static DispatcherTimer? _timer;
    private static TimeSpan _lastCpu;
    private static long _lastStamp, _lastDraws, _lastPreviews, _lastPointers, _lastBrushes;
    internal static string? TestPath { get; set; }

    /// <summary>
    /// Volatile because Mark writes it on the calling thread while the watchdog thread reads it.
    /// </summary>
    private static volatile string _step = "start";

    /// <summary>Record where startup is, so a watchdog report names the slow step.</summary>
    internal static void Mark(string step) => _step = step + " @" + DateTime.UtcNow.ToString("HH:mm:ss",
        System.Globalization.CultureInfo.InvariantCulture);
    internal static void Start()
    {
        // In smoke runs nothing starts unless TestPath redirects the log; the next check keeps
        // repeated calls from adding another timer, exit handler and watchdog.
        if (App.Smoke && TestPath is null) return;
        if (_timer is not null) return;
        using Process process = Process.GetCurrentProcess();
        _lastCpu = process.TotalProcessorTime;
        _lastStamp = Stopwatch.GetTimestamp();
        RecordPolicy();
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) => Sample();
        _timer.Start();
        // The exit handler takes one last sample so that the partial interval before shutdown is
        // logged.
        Application.Current.Exit += (_, _) => { Sample(); _timer.Stop(); };

        StartWatchdog(Application.Current.Dispatcher);
    }

    /// <summary>Independently watch the UI thread. A completed measurement can miss an ongoing stall,
    /// so this thread reports one while it happens.</summary>
    private static void StartWatchdog(Dispatcher dispatcher)
    {
        new Thread(() => {
            try
            {
                while (!dispatcher.HasShutdownStarted)
                {
                    Thread.Sleep(5000);
                    var sentAt = DateTime.UtcNow;
                    // Send is the highest dispatcher priority and Background a low one. If the
                    // Background probe is still pending after 20 seconds, a pending Send probe
                    // means the UI thread itself is blocked (ui-stall); otherwise the thread is
                    // running but has a queue of work (ui-backlog).
                    var normal = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Send);
                    var low = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    if (low.Wait(TimeSpan.FromSeconds(20)) == DispatcherOperationStatus.Pending)
                    {
                        string kind = normal.Status == DispatcherOperationStatus.Pending ? "ui-stall" : "ui-backlog";
                        Write(kind + " begin step=" + _step);
                        low.Wait();
                        // The seconds on the end line count from when the probes were posted, so
                        // they include the 20-second wait.
                        Write(FormattableString.Invariant($"{kind} end seconds={(DateTime.UtcNow - sentAt).TotalSeconds:F0} step={_step}"));
                    }
                }
            }
            catch { /* the measurement thread must never affect the app */ }
        })
        { IsBackground = true, Name = "ui-watchdog", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>The portion of the protocol that can be collected without changing another customer PC.</summary>
    internal static string PolicySummary =>
        $"tier={System.Windows.Media.RenderCapability.Tier >> 16} process_mode={RenderOptions.ProcessRenderMode} low_load={RenderPolicy.LowLoad} cpu_logical_processors={Environment.ProcessorCount}";

    internal static void RecordPolicy()
        => Write("policy " + PolicySummary + " gpu_not_measured=True");

    internal static void Sample()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            long now = Stopwatch.GetTimestamp();
            double elapsed = (now - _lastStamp) / (double)Stopwatch.Frequency;
            // An interval under 0.1 s returns without resetting the baselines, so the next sample
            // covers the longer span.
            if (elapsed < 0.1) return;
            // For example, 0.6 s of CPU in a 30 s interval on 4 logical processors gives 100 × 0.6
            // / 30 / 4 = 0.5 percent.
            double ownCpu = 100 * (process.TotalProcessorTime - _lastCpu).TotalSeconds / elapsed / Environment.ProcessorCount;
            int windows = Application.Current.Windows.Cast<Window>().Count(w => w.IsVisible && w.WindowState != WindowState.Minimized);
            Write(FormattableString.Invariant($"sample elapsed_s={elapsed:F1} own_cpu_percent={ownCpu:F3} working_set_mb={process.WorkingSet64 / 1_048_576.0:F1} visible_windows={windows} overlay_updates={OverlayDraws - _lastDraws} preview_updates={PreviewDraws - _lastPreviews} pointer_polls={PointerPolls - _lastPointers} brush_changes={BrushChanges - _lastBrushes} {PolicySummary}"));
            _lastCpu = process.TotalProcessorTime;
            _lastStamp = now;
            _lastDraws = OverlayDraws;
            _lastPreviews = PreviewDraws;
            _lastPointers = PointerPolls;
            _lastBrushes = BrushChanges;
        }
        catch { }
    }

    internal static void Write(string message)
    {
        if (App.Smoke && TestPath is null) return;
        try
        {
            string path = TestPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "render.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Above 512 KiB the log moves to render.log.1, replacing any earlier backup, so at
            // most two files remain.
            if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                File.Move(path, path + ".1", true);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {message}\n");
        }
        catch { }
    }
}
