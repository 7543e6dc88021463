/*
 * Polls a region of the game window: it captures a frame, runs OCR on it, and decides which quest
 * is on screen by trying the route first and the catalog second. A result is confirmed only after
 * the same key repeats across polls: Confirmations times in general, or once for a route match
 * with a known step. Route changes are appended to a history capped at 300 entries. One counter,
 * _candidateCount, serves both the route and catalog candidates; _busy blocks overlapping polls;
 * and Note writes a throttled diagnostic log.
 */
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AionDropTracker.Services;

public sealed class MsqTracker : IDisposable
{
    readonly MsqSettings _settings;
    readonly MsqCatalog _catalog;
    readonly MsqRoute _route = MsqRoute.Load();
    readonly List<(DateTime Time, RoutePosition Place)> _history = new();
    readonly MsqOcr _ocr = new();
    public MsqUiState State => _confirmed;
    public int CatalogCount => _catalog.Count;
    public MsqRoute Route => _route;

    /// <summary>Confirmed route positions, oldest first.</summary>
    public IReadOnlyList<(DateTime Time, RoutePosition Place)> History => _history;
    MsqUiState _confirmed = MsqUiState.Waiting;
    DesktopCapture? _capture;
    MsqMatch? _candidate;
    RoutePosition? _routeCandidate;
    int _candidateCount;
    DateTime _routeSeenAt;
    bool _busy;
    DateTime _noted = DateTime.MinValue;

    public MsqTracker(MsqSettings settings)
    {
        _settings = settings;
        _settings.Clamp();
        _catalog = MsqCatalog.Load();
    }

    public async Task PollAsync(IntPtr window, string language)
    {
        // Skips when a poll is already running, tracking is off, or the game is not in the
        // foreground.
        if (_busy || !_settings.Enabled || !GameInFront()) return;
        _busy = true;
        try
        {
            _capture ??= DesktopCapture.Open(window);
            if (_capture is null) { Note("capture unavailable: " + DesktopCapture.LastError); return; }
            var area = _capture.Desktop;
            // Settings are fractions of the desktop area: with a width of 1920, Left 0.7 and Width
            // 0.25 give x offset 1344 and width 480; Math.Max keeps the size at least 1 pixel.
            var width = Math.Max(1, (int)(area.Width * _settings.Width));
            var height = Math.Max(1, (int)(area.Height * _settings.Height));
            var left = area.Left + (int)(area.Width * _settings.Left);
            var top = area.Top + (int)(area.Height * _settings.Top);
            using var frame = _capture.Frame(left, top, width, height);
            if (frame is null) { Note($"no frame: area {left},{top} {width}x{height} of screen {area}"); return; }
            var lines = await _ocr.ReadAsync(frame, language);

            var route = _route.Match(lines, _settings.Race ?? "", _confirmed.Route);
            // A match with no known step for the already confirmed quest is replaced by the
            // confirmed route, so its step is kept.
            if (route is not null && route.Step < 0 && _confirmed.Route is { } confirmed && confirmed.Quest.Id == route.Quest.Id) route = confirmed;

            if (route is not null)
            {
                Note($"area {left},{top} {width}x{height}; ocr {lines.Count} lines: {string.Join(" | ", lines.Take(10))}; route: {route.Quest.Race} #{route.Quest.Idx} {route.Quest.Name} / step {route.Step + 1}");
                _routeSeenAt = DateTime.Now;
                if (_routeCandidate?.Key == route.Key) _candidateCount++;
                else { _routeCandidate = route; _candidateCount = 1; }
                // A route with a known step is accepted on first sighting; one without a step
                // needs Confirmations repeats.
                if (_candidateCount < (route.Step >= 0 ? 1 : _settings.Confirmations)) return;

                // History grows only when the route key changes, and once over 300 entries the
                // oldest is removed.
                if (_confirmed.Route?.Key != route.Key) _history.Add((DateTime.Now, route));
                if (_history.Count > 300) _history.RemoveAt(0);
                _confirmed = new MsqUiState(route.Quest.Name, route.Current?.Text, route.Quest.Region, true, Lang.L("msqConfirmed"), route);
                return;
            }

            // A route seen within the last twenty seconds is kept while its title cannot be read.
            if (_confirmed.Route is not null && (DateTime.Now - _routeSeenAt).TotalSeconds < 20)
            {
                Note("route title unreadable, keeping it; ocr: " + string.Join(" | ", lines.Take(8)));
                return;
            }

            var match = _catalog.Match(lines);

            Note($"area {left},{top} {width}x{height}; ocr {lines.Count} lines: {string.Join(" | ", lines.Take(10))}; match: {match?.Quest.Name ?? "-"} / {match?.Objective}");
            if (match is null) return;

            // A repeat means the same quest id and the same normalized objective; anything else
            // restarts the count at 1.
            if (_candidate?.Quest.Id == match.Quest.Id
                && MsqCatalog.Normalize(_candidate.Objective!) == MsqCatalog.Normalize(match.Objective!)) _candidateCount++;
            else { _candidate = match; _candidateCount = 1; }
            if (_candidateCount < _settings.Confirmations) return;
            // A catalog confirmation carries no route, so the next poll has no confirmed route to
            // pass to the route match.
            _confirmed = new MsqUiState(match.Quest.Name, match.Objective, match.Quest.Region, true, Lang.L("msqConfirmed"), null);
        }
        catch (Exception ex) { Note("error: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// At most one entry per five seconds is written; notes in between are dropped.
    /// </summary>
    void Note(string text)
    {
        if (App.Smoke) return;
        if ((DateTime.Now - _noted).TotalSeconds < 5) return;
        _noted = DateTime.Now;
        try
        {
            App.RecordUserDataRead();
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "quests.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Keeps the last 300 lines plus the new one, so the log holds at most 301 lines.
            var lines = File.Exists(path) ? File.ReadAllLines(path).TakeLast(300).ToList() : new List<string>();
            lines.Add($"{DateTime.Now:HH:mm:ss} {text}");
            File.WriteAllLines(path, lines);
        }
        catch { }
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    /// <summary>
    /// True when the foreground window belongs to a process named AION2, or, with orOurs, to this
    /// process; any failure gives false.
    /// </summary>
    internal static bool GameInFront(bool orOurs = false)
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
            if (orOurs && pid == Environment.ProcessId) return true;
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName.Equals("AION2", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public void CalibrateToDefault() => _settings.Reset();

    /// <summary>
    /// Setting the capture to null lets the next poll open a fresh one.
    /// </summary>
    public void Dispose() { _capture?.Dispose(); _capture = null; }
}
