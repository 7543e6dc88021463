using AionDropTracker.Services;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AionDropTracker;

/// <summary>All fights the meter keeps, with filters - bosses, dummies, archive.</summary>
internal sealed class FightHistoryWindow : Window
{
    /// <summary>Fights asked for from the service / shown in the list - configurable, default 50.</summary>
    internal static int Limit { get; set; } = 50;

    /// <summary>Shortest fight the record policy lists, in seconds - configurable, default 15 s.</summary>
    internal static int MinimumSeconds { get; set; } = 15;

    private static readonly string MarksPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "fights.json");

    private static FightHistoryWindow? _open;
    private readonly StackPanel _rows = new();
    private readonly WrapPanel _tabs = new() { Margin = new(0, 0, 0, 10) };
    private readonly ComboBox _target = new() { Width = 220, Margin = new(0, 0, 0, 10) };
    private readonly TextBlock _status = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new(2, 20, 2, 0), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Icons? _icons;
    private readonly TextBlock _clear = new();
    private List<(DpsFight Fight, DpsState State)> _fights = [];
    private string _tab = "win";    // "win" | "try" | "dummy" | "archive"
    private readonly HashSet<string> _expanded = [];
    private DpsService? _service;
    /// <summary>
    /// Cancelled once, on close; every load and refresh uses its token.
    /// </summary>
    private readonly CancellationTokenSource _loadCancellation = new();
    private bool _closed;
    private readonly HashSet<string> _compareSelected = [];
    private readonly TextBlock _compareButton = new();
    private bool _loading;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(3) };
    private string? _newestRow;   // newest fight id of the last fetch
    private string? _newestShown; // jump once per fight, not every refresh

    /// <summary>Fetched once per fight - later loads only fetch what is not cached.</summary>
    private readonly Dictionary<string, DpsState?> _states = [];

    /// <summary>The target a fight was filed under. The own character is never shown as a target.</summary>
    string SafeTarget(DpsFight fight, DpsState? state = null)
    {
        // With a state, the overlay resolves the name against the own player's name. Without an
        // overlay owner, the raw target name is used.
        if (state?.Target != null)
        {
            OverlayWindow? overlay = Owner as OverlayWindow;
            DpsPlayer? me = state.Players.FirstOrDefault(p => p.IsSelf);
            return overlay?.ResolveTargetName(state.Target, me?.Name) ?? state.Target.Name ?? Lang.L("dpsUnknownTarget");
        }
        // Without a state, the stored target is used unless it equals the own character's name in
        // any letter case.
        return string.Equals(fight.Target, (Owner as OverlayWindow)?.OwnCharacterName, StringComparison.OrdinalIgnoreCase)
            ? Lang.L("dpsUnknownTarget")
            : fight.Target ?? Lang.L("dpsUnknownTarget");
    }

    /// <summary>
    /// Without an overlay owner these fall back to server 0, names hidden and upload confirmation
    /// on.
    /// </summary>
    internal int LogServer => (Owner as OverlayWindow)?.OwnServer ?? 0;
    internal bool LogShowNames => (Owner as OverlayWindow)?.FightLogShowNames ?? false;
    internal bool LogConfirm => (Owner as OverlayWindow)?.FightLogConfirmUpload ?? true;

    private static Marks _marks = LoadMarks();

    /// <summary>Marks are read and written from MeterService's background thread.</summary>
    private static volatile Marks _kept = Snapshot();

    /// <summary>A copy of the archive and hidden marks for readers on other threads.</summary>
    private static Marks Snapshot() => new()
    {
        Archived = [.. _marks.Archived],
        Hidden = [.. _marks.Hidden],
    };

    /// <summary>The history rank of a fight: -1 when hidden, 4 when archived, null otherwise.</summary>
    internal static int? HistoryRank(string id)
    {
        // The volatile field is read once, so both checks see the same snapshot even if SaveMarks
        // swaps it in between. Hidden is checked first, so a fight that is both hidden and
        // archived ranks -1.
        Marks kept = _kept;
        return kept.Hidden.Contains(id) ? -1 : kept.Archived.Contains(id) ? 4 : null;
    }

    /// <summary>Reads fights.json - a missing or broken file gives empty marks.</summary>
    private static Marks LoadMarks()
    {
        // Smoke runs never touch the user's file.
        if (App.Smoke) return new();
        App.RecordUserDataRead();
        // Any read or parse failure yields empty marks, and the next SaveMarks writes those over
        // the file.
        try { return JsonSerializer.Deserialize<Marks>(File.ReadAllText(MarksPath)) ?? new(); }
        catch { return new(); }
    }
    /// <summary>
    /// There is one flag for all cards, static like _marks. Every SaveMarks clears it, whatever
    /// triggered the save.
    /// </summary>
    private static bool _notesDirty;
    private static void SaveMarks()
    {
        // The snapshot is replaced before the file write. Readers on other threads see the new
        // marks even in smoke mode or when the write fails.
        _kept = Snapshot();
        _notesDirty = false;
        if (App.Smoke) return;
        // Write errors are ignored; the in-memory marks and the snapshot stay as they are.
        try { SessionStore.AtomicWrite(MarksPath, JsonSerializer.Serialize(_marks), true); }
        catch { }
    }

    /// <summary>A training dummy, by the localized dummy words.</summary>
    private static bool Dummy(DpsFight f) =>
        f.Target is { } t && Lang.L("fhDummyWords").Split(';').Any(w => w.Length > 0 && t.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>The newest limit bosses, the newest limit dummies and every archived fight.</summary>
    internal static DpsFight[] Pick(DpsFight[] all, int limit, IReadOnlyCollection<string> archived) =>
        all.Where(f => !Dummy(f)).Take(limit).Concat(all.Where(Dummy).Take(limit))
            .Concat(all.Where(f => archived.Contains(f.FightId)))
            .DistinctBy(f => f.FightId).ToArray();

    /// <summary>
    /// Checks the history's pieces without a meter or session: the fight pick, the 600 s grouping, the marks file
    /// and that a deleted fight never reappears in the archive or anywhere else.
    /// </summary>
    internal static void SelfTest()
    {
        string dummy = Lang.L("sampleTrainingDummy");

        // The request shape: Limit of the newest bosses, Limit of the newest dummies - and every archived fight, so an
        // archived one can never be cut out of the history by the cap and vanish until a restart.
        DpsFight[] picked = Pick(
            Enumerable.Range(0, 30).Select(i => new DpsFight($"b{i}", 1000 - i, 60, "Boss", true, 1, 1, 1, null))
                .Concat(Enumerable.Range(0, 30).Select(i => new DpsFight($"d{i}", 900 - i, 60, dummy, true, 1, 1, 1))).ToArray(),
            limit: 10, new HashSet<string> { "b25", "b3" });
        // b15 is neither among the newest ten bosses nor archived, so it must be gone.
        if (picked.Length != 21 || picked.Count(Dummy) != 10 || !picked.Any(f => f.FightId == "b25") || picked.Any(f => f.FightId == "b15"))
            throw new Exception("Fight history must show Limit bosses, Limit dummies and every archived fight");

        // Six dummy hits 300 s apart stay one series; moving the last three 460 s back splits it.
        List<DpsFight> bosses = Enumerable.Range(1, 6).Select(i => new DpsFight($"d{i}", 10000 - 300 * i, 60, dummy, true, 1, 1, 1)).ToList();
        DpsFight[] runs =
        [
            new("z1", 9000, 60, "A", true, 1, 1, 1, "Z1"), new("z2", 8700, 60, "B", true, 1, 1, 1),
            new("z3", 8400, 60, "C", true, 1, 1, 1, "Z2"), new("z4", 7640, 60, "D", true, 1, 1, 1, "Z2"),
        ];
        // z2 has no zone yet stays with z1, so a missing zone does not cut a run. z3 and z4 share
        // Z2 but start 760 s apart, so they split.
        List<List<DpsFight>>? raids = FightGroups.Split(runs, f => f, f => f.Zone, 600);
        if (FightGroups.Split(bosses, f => f, f => f.Target, 600).Count != 1 ||
            FightGroups.Split(bosses.Select((f, i) => i >= 3 ? f with { StartedAt = f.StartedAt - 460 } : f), f => f, f => f.Target, 600).Count != 2 ||
            raids is null || raids.Count != 3 ||
            raids[0] is not [{ FightId: "z1" }, { FightId: "z2" }] ||
            raids[1] is not [{ FightId: "z3" }] || raids[2] is not [{ FightId: "z4" }])
            throw new Exception("Fight groups must split runs and series by key and a gap over 600 s");

        // fights.json without the Notes/Flat fields reads back exactly and a first write adds them - no second notes file.
        Marks? marks = JsonSerializer.Deserialize<Marks>(
            JsonSerializer.Serialize(new Marks { Archived = ["a"], Notes = new() { ["a"] = "pull 2" }, Flat = true }));
        Marks? old = JsonSerializer.Deserialize<Marks>("""{"Archived":["a"],"Hidden":["h"]}""");
        if (marks is not { Flat: true } || marks.Notes.GetValueOrDefault("a") != "pull 2" || !marks.Archived.Contains("a") ||
            old is null || old.Flat || old.Notes is not { Count: 0 } || !old.Archived.Contains("a") || !old.Hidden.Contains("h"))
            throw new Exception("Fight marks must keep notes and archive marks through fights.json");

        // A hidden fight ranks -1 even when it was archived, an archived one 4, every other none.
        Marks before = _kept;
        try
        {
            _kept = new() { Archived = ["a", "ah"], Hidden = ["ah", "h"] };
            if (HistoryRank("a") != 4 || HistoryRank("ah") != -1 || HistoryRank("h") != -1 || HistoryRank("x") is not null)
                throw new Exception("A deleted fight must leave the meter history first, also when it was archived");
        }
        finally { _kept = before; }

        // Two kills and an attempt in between, within 600 s: the kills tab shows them as one run.
        FightHistoryWindow window = (FightHistoryWindow)Preview();
        DpsState a = window._fights.First(x => x.Fight.FightId == "a").State;
        DpsState b = window._fights.First(x => x.Fight.FightId == "b").State;
        // k1 and k2 start 800 s apart, more than the 600 s gap. With t between them each step is
        // 400 s, so the kills tab must show one run header.
        window._fights = [(new DpsFight("k2", 1800, 60, "Boss", true, 1, 1, 1), a),
                          (new DpsFight("t", 1400, 60, "Boss", true, 1, 1, 1), b),
                          (new DpsFight("k1", 1000, 60, "Boss", true, 1, 1, 1), a)];
        window._tab = "win";
        window.DrawRows();
        window.Close();
        if (window._rows.Children.OfType<FrameworkElement>().Count(e => e.Tag as string == "group") != 1)
            throw new Exception("A dungeon run must hold its kills and attempts together");
    }

    internal static void Open(Window owner, DpsService service, Icons icons)
    {
        // Does nothing unless MainWindow.FarmEntitled is set (the gate of the left-out .2 version).
        if (!MainWindow.FarmEntitled) return;
        // Only one history window exists. Opening again brings it back, restores a minimized one
        // and takes over a new overlay owner; other owners do not replace it.
        if (_open is { } shown)
        {
            if (owner is OverlayWindow && !ReferenceEquals(shown.Owner, owner)) shown.Owner = owner;
            if (shown.WindowState == WindowState.Minimized) shown.WindowState = WindowState.Normal;
            shown.Show();
            shown.Activate();
            return;
        }

        _open = new FightHistoryWindow(icons) { Owner = owner };
        // Close order matters. Unsaved notes are written first. Then _closed is set, so a Load
        // still awaiting returns without drawing. Then the state cache is dropped, refresh stopped
        // and loads cancelled. _open goes null last, so the next Open builds a fresh window.
        _open.Closed += (_, _) =>
        {
            // Notes not yet saved must reach fights.json even when the window closes first.
            if (_notesDirty) SaveMarks();
            _open._closed = true;
            _open._states.Clear();
            _open._refresh.Stop();
            _open._loadCancellation.Cancel();
            _open = null;
        };
        // The service is set and the first load started only after Show; until then the list shows
        // the loading text. Load is not awaited, but it sets _loading before its first await, so a
        // tick cannot start a second load alongside it.
        _open.Show();
        _open._service = service;
        FightHistoryWindow window = _open;
        window._refresh.Tick += async (_, _) => await window.Refresh();
        window._refresh.Start();
        window.Load(service, window._loadCancellation.Token);
    }

    /// <summary>Layout fixture for review - sample rows, no meter state.</summary>
    internal static Window Preview()
    {
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        DpsState last = SampleState("a", "Bakarma", 0, 165, SamplePlayer(1, "Ainura", "Ranger", true, 4_120_000, 0.41, 165), SamplePlayer(2, "Kestrel", "Gladiator", false, 3_310_000, 0.33, 165), SamplePlayer(3, "Mirelle", "Sorcerer", false, 2_600_000, 0.26, 165));
        DpsState best = SampleState("b", "Bakarma", 23.5, 212, SamplePlayer(1, "Ainura", "Ranger", true, 3_900_000, 0.45, 212), SamplePlayer(2, "Kestrel", "Gladiator", false, 4_770_000, 0.55, 212));
        DpsState dummy = SampleState("c", "Tahabata", 0, 96, SamplePlayer(1, "Ainura", "Ranger", true, 2_050_000, 1, 96));
        var window = new FightHistoryWindow(null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0,
            Top = 0,
        };
        // The dummy name is localized, the same words Dummy matches.
        string dummyName = Lang.L("sampleTrainingDummy");
        window._fights =
        [
            (new DpsFight("b", now - 60, 212, "Bakarma", true, best.TotalDamage, 1_8396.22641509434, 0.45), best),
            .. Enumerable.Range(1, 6).Select(i => (
                new DpsFight($"d{i}", now - 300 * i, 60, dummyName, true, 840_000 + 30_000 * (i % 3),  14000 + 500 * (i % 3), 1),
                SampleState($"d{i}", dummyName, 80, 60, SamplePlayer(1, "Ainura", "Ranger", true, 840_000 + 30_000 * (i % 3), 1, 60)))),
            (new DpsFight("a", now - 2400, 165, "Bakarma", true, last.TotalDamage, 2_4969.696969696968, 0.41, Lang.L("sampleDungeonName")), last),
            (new DpsFight("c", now - 7200, 96, "Tahabata", true, dummy.TotalDamage, 2_1354.166666666668, 1), dummy),
        ];
        // The newest fight, "b", stands at 23.5 % hp, which is an attempt, so the tab must be
        // "try".
        window.JumpToNewest();   // the tab opens with the newest fight - an attempt on a boss
        window.Draw();
        if (window._tab != "try") throw new Exception("The fight history must open on the tab of the newest fight");
        // Kills group by run, dummy hits by series.
        int BossWindow(string tab) { window._tab = tab; window.DrawRows(); return window._rows.Children.OfType<FrameworkElement>().Count(e => e.Tag as string == "group"); }
        // Kills "a" and "c" start 4800 s apart in different zones, so win shows two runs; the six
        // dummy hits make one series.
        if (BossWindow("win") != 2 || BossWindow("dummy") != 1)
            throw new Exception("The fight history must group kills by run and dummy hits by series");
        window._tab = "try";
        window.Draw();
        return window;
    }

    internal static DpsPlayer SamplePlayer(long id, string name, string cls, bool self, long damage, double share, double sec) =>
        new(id, name, null, cls, self, false, damage, damage / sec, share, 0, null, 0, null, null, 0, 0, 0, null, null, null, null, null, false, null);

    internal static DpsState SampleState(string id, string target, double hp, double sec, params DpsPlayer[] players) =>
        new(id, false, null, sec, new DpsTarget(target, null, true, hp, null, false, false, null, null), players.Sum(p => p.Damage), players, null, false, null, null);

    private FightHistoryWindow(Icons? icons)
    {
        _icons = icons;
        Title = Lang.L("fhTitle");
        Width = 620;
        Height = 760;
        MinWidth = 440;
        MinHeight = 420;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var container = new Border
        {
            CornerRadius = new(16),
            BorderThickness = new(1),
            Padding = new(18, 14, 18, 16),
        };
        container.SetResourceReference(Border.BackgroundProperty, "Back");
        container.SetResourceReference(Border.BorderBrushProperty, "Line");

        var root = new DockPanel();
        container.Child = root;
        Content = container;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var header = new DockPanel { Background = Brushes.Transparent, Margin = new(0, 0, 0, 4) };
        WindowDrag.Attach(this, header);

        var close = Text("✕", 16, "Faint");
        close.Cursor = Cursors.Hand;
        // Marked handled so the press does not also reach the draggable header.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);

        var title = Text(Lang.L("fhTitle"), 19, "Ink");
        title.FontWeight = FontWeights.SemiBold;

        // By-dungeon / flat list switch, shown beside the tabs.
        foreach (bool flat in new[] { false, true })
        {
            var segment = new RadioButton
            {
                Content = Lang.L(flat ? "fhFlatList" : "fhByDungeon"),
                GroupName = "fhView",
                IsChecked = _marks.Flat == flat,
            };
            segment.SetResourceReference(StyleProperty, "Seg");
            // IsChecked is set before this handler is attached, so building the switch never
            // saves. The guard skips a save when the value did not change.
            segment.Checked += (_, _) =>
            {
                if (_marks.Flat != flat)
                {
                    _marks.Flat = flat;
                    SaveMarks();
                    DrawRows();
                }
            };
            // _view comes from a field initializer, so it exists before this constructor body
            // runs.
            _view.Children.Add(segment);
        }

        var runDetails = new Button { Content = Lang.L("runSummaryOpen"), Padding = new(9, 4, 9, 4), Margin = new(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        runDetails.Click += (_, _) => DungeonRunSummaryWindow.Open(this, _service!, LogServer, LogShowNames, LogConfirm, _icons);
        DockPanel.SetDock(runDetails, Dock.Right);
        header.Children.Add(runDetails);
        header.Children.Add(title);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var hint = Text(Lang.L("fhHint2", Limit), 11.5, "Faint");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new(0, 0, 0, 12);
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);

        var filter = new DockPanel();
        // Only user picks redraw here. Draw and JumpToNewest set the index while the box is
        // normally closed and unfocused, so their changes do not cause a second DrawRows.
        _target.SelectionChanged += (_, _) => { if (_target.IsDropDownOpen || _target.IsKeyboardFocusWithin) DrawRows(); };
        DockPanel.SetDock(_target, Dock.Right);
        filter.Children.Add(_target);

        _clear.Cursor = Cursors.Hand;
        _clear.Margin = new(0, 0, 14, 10);
        _clear.VerticalAlignment = VerticalAlignment.Center;
        _clear.FontSize = 12;
        _clear.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        _clear.Text = Lang.L("fhClearTab");
        _clear.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (_clear.Tag is not List<string> ids || ids.Count == 0) return;
            if (!ConfirmWindow.Ask(this, Lang.L("fhDelete"), Lang.L("fhClearConfirm", ids.Count))) return;
            // Cleared fights also leave the archive, so Pick no longer keeps them past the cap.
            foreach (string id in ids) { _marks.Hidden.Add(id); _marks.Archived.Remove(id); }
            SaveMarks();
            Draw();
        };

        DockPanel.SetDock(_tabs, Dock.Top);
        root.Children.Add(_tabs);
        filter.Children.Add(_clear);

        // Two picked fights, side by side, one row per stat
        _compareButton.Text = Lang.L("fhCompare");
        _compareButton.Cursor = Cursors.Hand;
        _compareButton.Margin = new(0, 0, 12, 10);
        _compareButton.VerticalAlignment = VerticalAlignment.Center;
        _compareButton.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        _compareButton.MouseLeftButtonDown += (_, e) => { e.Handled = true; OpenCompare(); };
        filter.Children.Add(_compareButton);
        DockPanel.SetDock(filter, Dock.Top);
        root.Children.Add(filter);

        _status.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        var content = new StackPanel();
        content.Children.Add(_rows);
        content.Children.Add(_status);
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content,
        });

        _status.Text = Lang.L("fhLoading");
    }

    /// <summary>
    /// Reloads when the service's newest fight is not the one this list last loaded - one history call per tick.
    /// </summary>
    private async Task Refresh()
    {
        // No reload while a note is being typed - it would lose the text.
        if (_loading || _closed || _service is null ||
            (IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox)) return;
        try
        {
            // Asks only for the newest fight and reloads when its id differs from the first row of
            // the last full load. Errors are dropped, and the next tick tries again.
            string? first = (await _service.History(1, _loadCancellation.Token, false)).FirstOrDefault()?.FightId;
            if (first != null && first != _newestRow) await Load(_service, _loadCancellation.Token);
        }
        catch { }
    }

    /// <summary>Loads fights of every target so the list always reaches the newest pages. Target selection only hides others.</summary>
    private async Task Load(DpsService? service, CancellationToken cancellationToken)
    {
        if (service is null) { _status.Text = Lang.L("fhNoService"); return; }

        _loading = true;
        try
        {
            DpsFight[] all = await service.History(500, cancellationToken, true);
            _newestRow = all.FirstOrDefault()?.FightId;
            // Dummies get their own Limit so long dummy series do not push bosses out; archived fights are always kept.
            DpsFight[] fights = Pick(all, Limit, _marks.Archived);
            var listed = fights.Select(f => f.FightId).ToHashSet();

            // Drop cached states of fights no longer listed; fetch the missing ones, eight at a time.
            foreach (string removed in _states.Keys.Where(id => !listed.Contains(id)).ToArray())
                _states.Remove(removed);
            // Timing and heap growth of the load go to the diagnostics log.
            long started = Stopwatch.GetTimestamp(); long heap = GC.GetTotalMemory(false); int fetched = 0;
            // At most eight Fight calls run at once. Load runs on the dispatcher thread, so the
            // continuations resume there and _states is only touched on that thread. The semaphore
            // is disposed only after WhenAll is done with it.
            using var gate = new SemaphoreSlim(8);
            DpsState?[] newest = await Task.WhenAll(fights.Select(async f =>
            {
                await gate.WaitAsync(cancellationToken);
                // A cached entry is reused without a call, even a null one the service returned. A
                // failed or cancelled fetch returns null without being cached, so the next load
                // tries it again.
                try { if (_states.TryGetValue(f.FightId, out DpsState? cached)) return cached;
                    Interlocked.Increment(ref fetched);
                    return _states[f.FightId] = await service.Fight(f.FightId, cancellationToken); }
                catch { return null; }
                finally { gate.Release(); }
            }));
            // The window may have closed while the fetches ran; nothing is drawn then.
            if (_closed || cancellationToken.IsCancellationRequested) return;
            // Only fights with a state that the record policy keeps.
            _fights = fights.Zip(newest, (f, s) => (f, s!))
                .Where(x => x.Item2 is not null && FightRecordPolicy.Eligible(x.Item2!, MinimumSeconds)).ToList();

            FightRecords.Save(_fights);
            RenderDiagnostics.Write(FormattableString.Invariant($"fight-history load rows={all.Length} listed={fights.Length} fetched={fetched} ms={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} gc_heap_mb_delta={(GC.GetTotalMemory(false) - heap) / 1048576.0:F1}"));

            // The tab is picked before Draw, because Draw builds the tab buttons from _tab.
            JumpToNewest();
        }
        catch
        {
            // A cancelled or closed load ends quietly. Any other failure shows the no-service
            // text, and the previous rows stay on screen.
            if (_closed || cancellationToken.IsCancellationRequested) return;
            _status.Text = Lang.L("fhNoService");
            return;
        }
        finally { _loading = false; }
        // Reached only when the load finished; the early returns skip drawing.
        Draw();
    }

    /// <summary>
    /// A kill is a target left at 0.5 % hp or less, so the preview's 23.5 is an attempt and 0 is a
    /// kill. A fight without a state or target hp always counts as an attempt.
    /// </summary>
    private static bool Won((DpsFight Fight, DpsState? State) x) => x.Item2?.Target?.HpPct is { } hp && hp <= 0.5;

    /// <summary>A boss fight that is not archived.</summary>
    internal static bool Live((DpsFight Fight, DpsState? State) x) => !Dummy(x.Item1) && !_marks.Archived.Contains(x.Item1.FightId);

    /// <summary>
    /// The tab holding the newest fight - dummy, boss killed (hp ≤ 0.5) or attempt.
    /// Jumps once per new fight, not on every refresh.
    /// </summary>
    private void JumpToNewest()
    {
        (DpsFight Fight, DpsState State) newest = _fights
            .Where(x => !_marks.Hidden.Contains(x.Item1.FightId))
            .OrderByDescending(x => x.Item1.StartedAt).FirstOrDefault();
        // An empty list gives a default tuple with a null fight. A fight already jumped to leaves
        // the user's tab alone on later refreshes.
        if (newest.Item1 is null || newest.Item1.FightId == _newestShown) return;
        _newestShown = newest.Item1.FightId;
        _tab = Dummy(newest.Item1) ? "dummy" : Won(newest) ? "win" : "try";
        // The selector starts at 0 ("All") and DrawRows keeps the selection, so without a reset the jump lands
        // on the new tab but filtered to a target that was never on screen - an empty window for a boss pull.
        _target.SelectedIndex = 0;
    }

    private void Draw()
    {
        // Targets are matched by display name, so a selection survives a redraw while its name is
        // still listed. A vanished name gives IndexOf -1, which becomes index 0 ("All").
        List<string> targets = [.. _fights.Select(x => SafeTarget(x.Item1, x.Item2)).Distinct().OrderBy(x => x)];
        string? picked = _target.SelectedIndex > 0 ? _target.SelectedItem as string : null;
        _target.ItemsSource = new[] { Lang.L("fhAllTargets") }.Concat(targets).ToList();
        _target.SelectedIndex = picked is null ? 0 : targets.IndexOf(picked) + 1;

        _tabs.Children.Clear();
        // Hidden rows stay in _fights so that Limit keeps counting them - the window holds fewer rows than the cap.
        var visible = _fights.Where(x => !_marks.Hidden.Contains(x.Item1.FightId)).ToList();
        // Archived fights, dummies included, count only under archive, and the other three tabs
        // leave archived ones out. Each visible fight therefore falls in exactly one tab.
        foreach ((string key, int count) in new (string Key, int Count)[]
        {
            ("win", visible.Count(x => Live(x) && Won(x))),
            ("try", visible.Count(x => Live(x) && !Won(x))),
            ("dummy", visible.Count(x => Dummy(x.Item1) && !_marks.Archived.Contains(x.Item1.FightId))),
            ("archive", visible.Count(x => _marks.Archived.Contains(x.Item1.FightId))),
        })
        {
            var tab = new RadioButton
            {
                Content = Lang.L("fhTab_" + key, count),
                GroupName = "fhTabs",
                IsChecked = key == _tab,
            };
            tab.SetResourceReference(StyleProperty, "Seg");
            tab.Checked += (_, _) => { _tab = key; DrawRows(); };
            _tabs.Children.Add(tab);
        }
        // Clear detached the shared _view panel, so it is added again after the tabs on every
        // Draw.
        _tabs.Children.Add(_view);

        DrawRows();
    }

    /// <summary>Own DPS in a fight - from its state, else from the fight record.</summary>
    private static double OwnDps((DpsFight Fight, DpsState? State) x) =>
        x.Item2?.Players.FirstOrDefault(p => p.IsSelf)?.Dps ?? x.Item1.SelfDps;

    private void DrawRows()
    {
        string? target = _target.SelectedIndex > 0 ? _target.SelectedItem as string : null;
        // Rows of the picked tab and target, newest first.
        var rows = _fights
            .Where(x => !_marks.Hidden.Contains(x.Item1.FightId))
            .Where(x => _tab switch
            {
                "archive" => _marks.Archived.Contains(x.Item1.FightId),
                "dummy" => Dummy(x.Item1) && !_marks.Archived.Contains(x.Item1.FightId),
                _ => !Dummy(x.Item1) && !_marks.Archived.Contains(x.Item1.FightId) && Won(x) == (_tab == "win"),
            })
            .Where(x => target is null || SafeTarget(x.Item1, x.Item2) == target)
            .OrderByDescending(x => x.Item1.StartedAt).ToList();

        _rows.Children.Clear();
        // The is-pattern binds before &&. By-run grouping applies only to win and try, and only
        // while the flat view is off.
        bool train = _tab == "dummy", byRun = _tab is "win" or "try" && !_marks.Flat;
        _view.Visibility = _tab is "win" or "try" ? Visibility.Visible : Visibility.Collapsed;
        // Runs may hold fights of the other tab; only the rows of this tab are shown
        var rowIds = rows.Select(x => x.Item1.FightId).ToHashSet();
        // Runs are split over every visible boss fight (kills, attempts and archived alike) and
        // only then narrowed to this tab's rows. That way an attempt between two kills still ties
        // them into one run. Dummy series are split over the tab's own rows, keyed by target. The
        // flat view is one group with no header.
        var groups = train ? FightGroups.Split(rows, x => x.Item1, x => SafeTarget(x.Item1, x.Item2), 600)
            : byRun ? FightGroups.Split(_fights.Where(x => !Dummy(x.Item1) && !_marks.Hidden.Contains(x.Item1.FightId)).OrderByDescending(x => x.Item1.StartedAt),
                x => x.Item1, x => x.Item1.Zone, 600)
            : [rows];
        foreach (List<(DpsFight Fight, DpsState State)> group in groups)
        {
            List<(DpsFight Fight, DpsState State)> shown = [.. group.Where(x => rowIds.Contains(x.Item1.FightId))];
            if (shown.Count == 0) continue;
            // The fold key is the id of the group's last entry. Groups are newest first, so that
            // is its earliest fight. The key therefore stays the same while newer pulls join the
            // run, and a folded header stays folded across refreshes.
            string latest = group[^1].Item1.FightId;
            // Own DPS is compared only within a series of at least two hits; a best of 0 turns the
            // per-card comparison off.
            double best = train && shown.Count > 1 ? shown.Max(OwnDps) : 0;
            if (train)
            {
                // A dummy series: its time span, pulls, best and average own DPS.
                DateTimeOffset first = When(shown[^1].Item1), last = When(shown[0].Item1).AddSeconds(shown[0].Item1.DurationSec);
                _rows.Children.Add(Header(Lang.L("fhSeriesHeader", first.ToString("dd.MM HH:mm", Lang.Culture) + "–" + last.ToString("HH:mm", Lang.Culture),
                    shown.Count, shown.Max(OwnDps).ToString("N0", Lang.Culture), shown.Average(OwnDps).ToString("N0", Lang.Culture)), latest, null));
            }
            else if (byRun)
            {
                // The group is a dungeon run - kills and attempts of the same zone within 600 seconds belong together
                double spanned = group[0].Item1.StartedAt + group[0].Item1.DurationSec - group[^1].Item1.StartedAt;
                string zone = group.Select(x => x.Item1.Zone).FirstOrDefault(z => !string.IsNullOrWhiteSpace(z)) ?? Lang.L("fhRunNoZone");
                _rows.Children.Add(Header(Lang.L("fhRunHeader", zone, When(group[^1].Item1).ToString("dd.MM HH:mm", Lang.Culture),
                    shown.Count, TimeSpan.FromSeconds(Math.Max(0, spanned)).ToString(@"h\:mm\:ss"), group.Sum(x => x.Item2?.Players.Sum(p => p.Deaths) ?? 0)), latest, group.Select(x => x.Item1).ToList()));
            }
            // Folding applies only to series and runs; the flat list always shows its cards.
            if (!_collapsedRuns.Contains(latest) || !(train | byRun)) foreach ((DpsFight f, DpsState s) in shown)
                _rows.Children.Add(Card(f, s, Won((f, s)), best));
        }

        _status.Text = rows.Count > 0 ? "" : Lang.L(_fights.Count == 0 ? "fhEmpty" : "fhEmptyTab");
        _status.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        _clear.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The clear link hides exactly the rows on screen for this tab and target.
        _clear.Tag = rows.Select(x => x.Item1.FightId).ToList();
        _compareButton.Text = Lang.L("fhCompare") + (_compareSelected.Count > 0 ? $" · {_compareSelected.Count}/2" : "");
        _compareButton.IsEnabled = _compareSelected.Count == 2;
    }

    /// <summary>
    /// StartedAt above 100_000_000_000 is taken as Unix milliseconds and anything else as seconds.
    /// 1_700_000_000 becomes 1_700_000_000_000 ms, while 1_700_000_000_000 is used as it stands.
    /// Sample starts such as 1000 therefore read as seconds after the epoch.
    /// </summary>
    private static DateTimeOffset When(DpsFight fight) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(fight.StartedAt * (fight.StartedAt > 100_000_000_000 ? 1 : 1000))).ToLocalTime();

    /// <summary>Run and series headers whose rows are folded away - clicking a header toggles it.</summary>
    private readonly HashSet<string> _collapsedRuns = [];

    /// <summary>The by-dungeon / flat list switch.</summary>
    private readonly StackPanel _view = new() { Orientation = Orientation.Horizontal, Margin = new(16, 0, 0, 0) };

    private DockPanel Header(string text, string key, List<DpsFight>? run)
    {
        var head = new DockPanel { Margin = new(2, 6, 2, 6), Background = Brushes.Transparent, Cursor = Cursors.Hand, Tag = "group" };
        if (run is not null)
        {
            var details = Text(Lang.L("runSummaryOpen"), 12, "Accent");
            details.Margin = new(10, 0, 0, 0);
            // Marked handled so opening the run summary does not also fold the header.
            details.MouseLeftButtonUp += (_, e) => { e.Handled = true; DungeonRunSummaryWindow.Open(this, _service!, LogServer, LogShowNames, LogConfirm, _icons, run); };
            DockPanel.SetDock(details, Dock.Right);
            head.Children.Add(details);
        }
        var label = Text((_collapsedRuns.Contains(key) ? "▸ " : "▾ ") + text, 12.5, "Ink");
        label.FontWeight = FontWeights.SemiBold;
        label.ToolTip = text;
        head.Children.Add(label);
        head.MouseLeftButtonUp += (_, _) =>
        {
            // Remove returns false when the header was not folded, so one call toggles it.
            if (!_collapsedRuns.Remove(key)) _collapsedRuns.Add(key);
            DrawRows();
        };
        return head;
    }

    private FrameworkElement Card(DpsFight fight, DpsState? state, bool won, double seriesBest = 0d)
    {
        Color tone = Dummy(fight) ? Color.FromRgb(94, 224, 208) : won ? Color.FromRgb(111, 216, 139) : Color.FromRgb(255, 176, 90);
        var card = new Border
        {
            Padding = new(14, 10, 14, 12),
            Margin = new(0, 0, 0, 8),
            CornerRadius = new(12),
            BorderThickness = new(4, 1, 1, 1),
            Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Field");
        card.BorderBrush = new LinearGradientBrush(new GradientStopCollection
        {
            new(tone, 0), new(tone, 0.02),
            new(Color.FromArgb(64, 127, 138, 168), 0.021), new(Color.FromArgb(64, 127, 138, 168), 1),
        }, 0);

        var stack = new StackPanel();
        var head = new DockPanel();

        // Pick a pull for the compare - independent of the card's expand click.
        var pick = new CheckBox
        {
            IsChecked = _compareSelected.Contains(fight.FightId),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 8, 0),
            ToolTip = Lang.L("fhComparePick"),
        };
        pick.Checked += (_, _) =>
        {
            if (_compareSelected.Count == 2) _compareSelected.Remove(_compareSelected.First()); // oldest of the two
            _compareSelected.Add(fight.FightId);
            DrawRows();
        };
        pick.Unchecked += (_, _) => { _compareSelected.Remove(fight.FightId); DrawRows(); };
        DockPanel.SetDock(pick, Dock.Left);
        head.Children.Add(pick);

        var verdict = new Border
        {
            CornerRadius = new(8),
            Padding = new(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(won ? Color.FromArgb(51, 111, 216, 139) : Color.FromArgb(51, 255, 176, 90)),
        };
        string word = Lang.L(won ? "fhWin" : "fhTry");
        // The reached hp is shown only on attempts.
        string reached = !won && state?.Target?.HpPct is { } hp ? " · " + hp.ToString("0.#", Lang.Culture) + "%" : "";
        var verdictLabel = Text(word + reached, 11.5, won ? "Good" : "Warn");
        verdictLabel.FontWeight = FontWeights.SemiBold;
        verdict.Child = verdictLabel;
        DockPanel.SetDock(verdict, Dock.Right);

        bool archived = _marks.Archived.Contains(fight.FightId);

        // A fight already uploaded can be taken off the site again.
        var uploaded = FightLogs.Find(fight.FightId);
        // Dock.Right stacks from the edge inward, so the first entry (screenshot) sits rightmost.
        // The verdict added afterwards lands left of the buttons, and the name fills the rest.
        foreach ((string glyph, string hint, Action action) in new (string, string, Action)[]
        {
            ("\uE722", Lang.L("fhShot"), () => Shot(card)),
            ("\uE74D", Lang.L("fhDelete"), () =>
            {
                if (!ConfirmWindow.Ask(this, Lang.L("fhDelete"), Lang.L("fhDeleteConfirm", SafeTarget(fight, state)))) return;
                _marks.Hidden.Add(fight.FightId);
                _marks.Archived.Remove(fight.FightId);
                SaveMarks();
                Draw();
            }),
            archived
                ? ("\uE7A7", Lang.L("fhUnarchive"), () => { _marks.Archived.Remove(fight.FightId); SaveMarks(); Draw(); })
                : ("\uE7B8", Lang.L("fhArchive"), () => { _marks.Archived.Add(fight.FightId); SaveMarks(); Draw(); }),
            ("\uE72A",
                Lang.L(uploaded is null ? "flShare" : "flDeleteSite"),
                () => { if (uploaded != null) DeleteSite(uploaded); else if (_service != null) ShareFight(fight, state); }),
        })
        {
            // The site button appears only for fights already uploaded.
            if (glyph == "\uE72A" && uploaded is null) continue;

            var button = Text(glyph, 13, "Faint");
            button.FontFamily = new("Segoe MDL2 Assets");
            button.Cursor = Cursors.Hand;
            button.ToolTip = hint;
            button.Margin = new(10, 0, 0, 0);
            button.MouseLeftButtonUp += (_, e) => { e.Handled = true; action(); };
            DockPanel.SetDock(button, Dock.Right);
            head.Children.Add(button);
        }

        head.Children.Add(verdict);

        var name = Text((fight.IsBoss ? "★ " : "") + SafeTarget(fight, state), 15, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        head.Children.Add(name);
        stack.Children.Add(head);

        DateTimeOffset when = When(fight);
        // A zero duration gives 0 party DPS instead of an infinite value.
        double perSec = fight.DurationSec > 0 ? fight.TotalDamage / fight.DurationSec : 0;

        // The facts wrap instead of being cut off on a narrow window
        var chips = new WrapPanel { Margin = new(0, 4, 0, 8) };
        void line(string label, string value)
        {
            var text = new TextBlock { FontSize = 11.5, Margin = new(0, 0, 14, 2) };
            text.Inlines.Add(new Run(label + " ") { Foreground = (Brush)FindResource("Faint") });
            text.Inlines.Add(new Run(value) { Foreground = (Brush)FindResource("Ink"), FontWeight = FontWeights.SemiBold });
            chips.Children.Add(text);
        }
        line(Lang.L("fhSaved"), when.ToString("dd.MM HH:mm", Lang.Culture));
        line(Lang.L("fhFight"), TimeSpan.FromSeconds(fight.DurationSec).ToString("m\\:ss"));
        line(Lang.L("fhTotal"), Short(fight.TotalDamage));
        line(Lang.L("fhPartyDps"), Short((long)perSec));
        int members = Math.Max(1, state?.Players.Length ?? 1);
        line(Lang.L("fhMembers"), Lang.L("fhMembersN", members));
        // How this pull compares with the best of its series.
        if (seriesBest > 0)
        {
            double own = OwnDps((fight, state));
            if (own >= seriesBest) line(Lang.L("fhSeriesTop"), "");
            else line(Lang.L("fhSeriesDelta"), ((own - seriesBest) / seriesBest).ToString("+0.0%;-0.0%", Lang.Culture));
        }
        stack.Children.Add(chips);

        var playerRows = (state?.Players ?? []).OrderByDescending(p => p.Damage).ToList();
        bool more = _expanded.Contains(fight.FightId);
        foreach (DpsPlayer p in more ? playerRows : playerRows.Take(4))
        {
            // Bars scale to the top damage in the fight. The first row is full width, and a player
            // with half its damage gets half.
            Grid playerRow = PlayerRow(p, playerRows.Count > 0 ? (double)p.Damage / playerRows[0].Damage : 0);
            playerRow.Cursor = Cursors.Hand;
            playerRow.ToolTip = Lang.L("fhDetails");
            playerRow.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                if (_service is null) return;
                if (FightDetailsRouting.UsesNewWindow(MainWindow.NewFightDetailsSelected?.Invoke() ?? false ? "new" : "classic"))
                {
                    FightDetailsWindow.Open(this, _service, _icons!, p with { ClassName = DpsTab.NormalizeClass(p.ClassId, p.ClassName) }, fight.FightId, SafeTarget(fight, state));
                    return;
                }
                System.Windows.Point at = PointToScreen(e.GetPosition(this));
                try { await _service.PlayerDetail(p.Id, fight.FightId, (int)at.X, (int)at.Y); } catch { }
            };
            stack.Children.Add(playerRow);
        }
        if (playerRows.Count > 4)
        {
            var more2 = Text(more ? Lang.L("fhLess") : Lang.L("fhMore", playerRows.Count - 4), 11.5, "Accent");
            more2.Margin = new(0, 4, 0, 0);
            stack.Children.Add(more2);
            // A click elsewhere on the card toggles the full player list, and only cards with more
            // than four players get this handler. The icon buttons, player rows and note box mark
            // their clicks handled, so they do not toggle it.
            card.MouseLeftButtonUp += (_, _) => { if (!_expanded.Remove(fight.FightId)) _expanded.Add(fight.FightId); DrawRows(); };
        }

        // Notes are saved when the box loses focus or the window closes, not on every keystroke.
        var note = new TextBox { Text = _marks.Notes.GetValueOrDefault(fight.FightId) ?? "", MaxLength = 200, FontSize = 12, Padding = new(7, 3, 7, 3), TextWrapping = TextWrapping.Wrap, ToolTip = Lang.L("fhNoteHint") };
        // Placeholder shown while the note is empty.
        var noteHint = Text(Lang.L("fhNote"), 12, "Faint");
        // Clicks pass through the placeholder to the box.
        noteHint.IsHitTestVisible = false;
        noteHint.Margin = new(9, 0, 0, 0);
        noteHint.Visibility = note.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        note.TextChanged += (_, _) =>
        {
            noteHint.Visibility = note.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            string? text = note.Text.Trim();
            // The text is trimmed before it is stored, and a blank note removes the entry instead
            // of storing an empty string.
            if (text is { Length: > 0 }) _marks.Notes[fight.FightId] = text; else _marks.Notes.Remove(fight.FightId);
            _notesDirty = true; // written on focus loss or close instead of once per typed character
        };
        note.LostKeyboardFocus += (_, _) => { if (_notesDirty) SaveMarks(); };
        note.MouseLeftButtonUp += (_, e) => e.Handled = true;   // typing must not expand the row underneath
        var noteHost = new Grid { Margin = new(0, 6, 0, 0), Tag = "note" };
        noteHost.Children.Add(note);
        noteHost.Children.Add(noteHint);
        stack.Children.Add(noteHost);
        card.Child = stack;

        // The score badge loads in the background and is not awaited; smoke runs skip it.
        if (fight.IsBoss && state?.Players.FirstOrDefault(p => p.IsSelf) is { } self && !App.Smoke)
            _ = AddScoreBadge(card, stack, fight, self);

        return card;
    }

    private async Task AddScoreBadge(Border card, StackPanel stack, DpsFight fight, DpsPlayer self)
    {
        FightScore? s = await FightInsights.CachedScore(fight.Target, DpsTab.NormalizeClass(self.ClassId, self.ClassName), self.Dps);
        // IsLoaded is false once the window has closed, and the badge is then dropped.
        if (s is null || !IsLoaded) return;   // no global yet for this boss/class, or the window already closed
        await Dispatcher.InvokeAsync(() =>
        {
            var badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 7) };
            string? tint = FightInsights.TierColor(s.Tier);
            // The tier colour at alpha 36 of 255 only tints the badge.
            if (tint != null) badge.Background = new SolidColorBrush(Color.FromArgb(36, ((Color)ColorConverter.ConvertFromString(tint)).R, ((Color)ColorConverter.ConvertFromString(tint)).G, ((Color)ColorConverter.ConvertFromString(tint)).B));
            badge.Child = Text(Lang.L("fightScoreLabel", s.Percentile, s.Samples), 11.5, "Ink");
            // Right below the name row and the chips.
            stack.Children.Insert(2, badge);
        });
    }

    /// <summary>Uploads the fight log under the target name this list shows.</summary>
    private async Task ShareFight(DpsFight fight, DpsState? state)
    {
        if (_service is null) return;
        OverlayWindow? overlay = Owner as OverlayWindow;
        if (state?.Target is { } t) state = state with { Target = t with { Name = SafeTarget(fight, state) } };
        await FightLogActions.Share(this, _service, fight with { Target = SafeTarget(fight, state) }, state,
            overlay?.OwnServer ?? 0, overlay?.FightLogShowNames ?? false, overlay?.FightLogConfirmUpload ?? true);
        DrawRows();
    }

    private async Task DeleteSite(FightLogDeleteEntry uploaded)
    {
        await FightLogActions.Delete(this, uploaded);
        DrawRows();
    }

    /// <summary>Opens the comparison for the two picked pulls.</summary>
    private void OpenCompare()
    {
        // The two come in list order (newest first), not in pick order. If a picked fight is no
        // longer listed, nothing opens.
        var picked = _fights.Where(x => _compareSelected.Contains(x.Item1.FightId)).Take(2).ToArray();
        if (picked.Length == 2) new FightCompareWindow(picked[0], picked[1]) { Owner = this }.Show();
    }

    /// <summary>
    /// Examples (separators follow Lang.Culture): 9,999 stays "9,999", 45,300 gives "45.3K",
    /// 250,000 gives "250K", 4,120,000 gives "4.12M" and 12,340,000 gives "12.3M".
    /// </summary>
    private static string Short(long v) => v switch
    {
        < 10_000 => v.ToString("N0", Lang.Culture),
        < 1_000_000 => (v / 1000.0).ToString(v >= 100_000 ? "0" : "0.#", Lang.Culture) + "K",
        _ => (v / 1000000.0).ToString(v >= 10_000_000 ? "0.#" : "0.##", Lang.Culture) + "M",
    };

    /// <summary>Copies one fight - name, chips and player rows - to the clipboard, so it can be pasted into chat or a report.</summary>
    private void Shot(Border card)
    {
        // The note box is left out of the picture only
        var noteRow = (card.Child as Panel)?.Children.OfType<FrameworkElement>().FirstOrDefault(e => e.Tag as string == "note");
        try
        {
            // The note row is collapsed and the layout forced first, so ActualHeight and the
            // bitmap leave it out. The finally shows it again even when the copy fails.
            if (noteRow is not null) { noteRow.Visibility = Visibility.Collapsed; card.UpdateLayout(); }
            DpiScale dpi = VisualTreeHelper.GetDpi(card);
            // The pixel size follows the monitor scale: a 560 × 200 card at 150 % renders 840 ×
            // 300 px. The matching DPI makes it paste at its on-screen size.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(card.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(card.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // The window background behind the card, so the picture has no transparent corners
                ctx.DrawRectangle((Brush)FindResource("Back"), null, new(0, 0, card.ActualWidth, card.ActualHeight));
                ctx.DrawRectangle(new VisualBrush(card), null, new(0, 0, card.ActualWidth, card.ActualHeight));
            }
            bitmap.Render(visual);
            Clipboard.SetImage(bitmap);
            AlertToast.Show(Lang.L("fhShotDone"));
        }
        catch { }
        finally { if (noteRow is not null) noteRow.Visibility = Visibility.Visible; }
    }

    private Grid PlayerRow(DpsPlayer p, double portion)
    {
        var row = new Grid { Height = 24, Margin = new(0, 0, 0, 3) };
        Brush color = DpsTab.ClassBrush(p.ClassName);
        var fill = new Border
        {
            CornerRadius = new(5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Opacity = p.IsSelf ? 0.55 : 0.35,
            Background = color,
        };
        // The bar width is set on size changes because the row's width is not known when it is
        // built.
        row.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * portion);
        row.Children.Add(fill);

        var stats = new DockPanel { Margin = new(6, 0, 8, 0) };
        var damage = Text($"{p.Dps.ToString("N0", Lang.Culture)}/{Lang.L("fhSec")}   {p.Share.ToString("P0", Lang.Culture)}", 12, "Ink");
        damage.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        DockPanel.SetDock(damage, Dock.Right);
        stats.Children.Add(damage);

        ImageSource? icon = _icons?.ClassOf(p.ClassName, p.ClassIcon);
        if (icon != null) stats.Children.Add(new Image { Source = icon, Width = 16, Height = 16, Margin = new(0, 0, 6, 0) });
        var name = Text(p.Name ?? "?", 12.5, "Ink");
        if (p.IsSelf) name.FontWeight = FontWeights.SemiBold;
        stats.Children.Add(name);
        row.Children.Add(stats);
        return row;
    }

    private static TextBlock Text(string text, double size, string brush)
    {
        var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    /// <summary>Archive, hidden and note marks and the list view, kept in fights.json.</summary>
    private sealed class Marks { public bool Flat { get; set; } public HashSet<string> Archived { get; set; } = []; public HashSet<string> Hidden { get; set; } = []; public Dictionary<string, string> Notes { get; set; } = []; }
}
