/*
 * Shows a topmost, borderless WPF window listing recent fights from a DpsService as cards. The
 * cards are split into win, try, dummy and archive tabs and can be filtered by target. Open allows
 * a single instance: it shows the window, then Load fetches the history list and each fight's
 * details, keeps the eligible ones and calls Draw. Draw rebuilds the tabs and then DrawRows, which
 * rebuilds the cards. Per-fight archive and hide marks live in a static Marks object shared by
 * every instance and persisted as JSON in local app data. Each card offers screenshot, delete,
 * archive, compare selection and per-player detail actions.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed class FightHistoryWindow : Window
{
    /// <summary>
    /// Number of fights requested from DpsService.History; the header hint text also shows it.
    /// </summary>
    internal static int Limit { get; set; } = 50;
    /// <summary>
    /// Passed to FightRecordPolicy.Eligible in Load when deciding which loaded fights to keep.
    /// </summary>
    internal static int MinimumSeconds { get; set; } = 20;
    private static readonly string MarksPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "fights.json");
    /// <summary>
    /// Loaded once per process when the type initializes; every window then reads and mutates this
    /// same instance.
    /// </summary>
    private static Marks _marks = LoadMarks();

    /// <summary>
    /// JSON shape of the marks file. Hidden ids are excluded from every tab, while archived ids
    /// appear only in the archive tab.
    /// </summary>
    private sealed class Marks
    {
        public HashSet<string> Archived { get; set; } = [];
        public HashSet<string> Hidden { get; set; } = [];
    }

    /// <summary>
    /// With live state, the overlay's target-name resolver is tried first, then the state's own
    /// target name. Without state, a fight whose stored target equals the player's own character
    /// name (case-insensitive) is shown as unknown. A null name also falls back to the unknown
    /// label.
    /// </summary>
    private string SafeTarget(DpsFight fight, DpsState? state = null)
    {
        if (state?.Target is not null)
        {
            var name = (Owner as OverlayWindow)?.ResolveTargetName(
                state.Target, state.Players.FirstOrDefault(p => p.IsSelf)?.Name);
            return name ?? state.Target.Name ?? Lang.L("dpsUnknownTarget");
        }
        var unknown = string.Equals(fight.Target, (Owner as OverlayWindow)?.OwnCharacterName, StringComparison.OrdinalIgnoreCase);
        return unknown ? Lang.L("dpsUnknownTarget") : fight.Target ?? Lang.L("dpsUnknownTarget");
    }
    /// <summary>
    /// These three settings are read from the owning overlay and forwarded to the run-summary
    /// window. Without an overlay owner they default to server 0, names hidden and upload
    /// confirmation on.
    /// </summary>
    internal int LogServer => (Owner as OverlayWindow)?.OwnServer ?? 0;
    internal bool LogShowNames => (Owner as OverlayWindow)?.FightLogShowNames ?? false;
    internal bool LogConfirm => (Owner as OverlayWindow)?.FightLogConfirmUpload ?? true;
    /// <summary>
    /// In smoke mode the disk is never touched. A missing, unreadable or malformed file, or a JSON
    /// null, yields empty marks instead of an error.
    /// </summary>
    private static Marks LoadMarks()
    {
        if (App.Smoke) return new();
        App.RecordUserDataRead();
        try { return JsonSerializer.Deserialize<Marks>(File.ReadAllText(MarksPath)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so a failed write leaves the
    /// previous file intact. Any I/O error is swallowed, and the in-memory marks stay changed
    /// either way.
    /// </summary>
    private static void SaveMarks()
    {
        if (App.Smoke) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarksPath)!);
            var temp = MarksPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_marks));
            File.Move(temp, MarksPath, true);
        }
        catch { }
    }

    /// <summary>
    /// A fight counts as a dummy when its target name contains, case-insensitively, any entry of
    /// the localized semicolon-separated word list. Empty entries are skipped so that a trailing
    /// ';' cannot match every name.
    /// </summary>
    private static bool Dummy(DpsFight f) =>
        f.Target is { } t && Lang.L("fhDummyWords").Split(';').Any(w => w.Length > 0 && t.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a standalone window with three sample fights assigned straight to _fights and drawn
    /// immediately, bypassing Open and Load, so no service is attached. Fight b leaves its target
    /// at 23.5 % HP, so it lands in the try tab; a and c end at 0 % and count as wins.
    /// </summary>
    internal static Window Preview()
    {
        // DPS is derived as damage over seconds; for example 4,120,000 over 165 s gives about
        // 24,970.
        static DpsPlayer P(long id, string name, string cls, bool self, long damage, double share, double sec) =>
            new(id, name, null, cls, self, false, damage, damage / sec, share, 0, null, 0, null, null, 0, 0, 0, null, null);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var a = SampleState("a", "Bakarma", 0, 165, P(1, "Ainura", "Ranger", true, 4_120_000, .41, 165), P(2, "Kestrel", "Gladiator", false, 3_310_000, .33, 165), P(3, "Mirelle", "Sorcerer", false, 2_600_000, .26, 165));
        var b = SampleState("b", "Bakarma", 23.5, 212, P(1, "Ainura", "Ranger", true, 3_900_000, .45, 212), P(2, "Kestrel", "Gladiator", false, 4_770_000, .55, 212));
        var c = SampleState("c", "Tahabata", 0, 96, P(1, "Ainura", "Ranger", true, 2_050_000, 1, 96));
        var window = new FightHistoryWindow(null!)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0,
            Top = 0,
            _fights = [(new DpsFight("a", now - 600, 165, "Bakarma", true, a.TotalDamage, 4_120_000 / 165.0, 0.41, null), a), (new DpsFight("b", now - 1500, 212, "Bakarma", true, b.TotalDamage, 3_900_000 / 212.0, 0.45, null), b), (new DpsFight("c", now - 7200, 96, "Tahabata", true, c.TotalDamage, 2_050_000 / 96.0, 1.0, null), c)]
        };
        window.Draw();
        return window;
    }

    /// <summary>
    /// The state's total damage is the sum of its players' damage, so 4.12M + 3.31M + 2.6M gives
    /// 10.03M for sample a.
    /// </summary>
    internal static DpsState SampleState(string id, string target, double hp, double sec, params DpsPlayer[] players) =>
        new(id, false, null, sec, new DpsTarget(target, null, true, hp, null, false, false, null), players.Sum(p => p.Damage), players, null, false, null, null);

    /// <summary>
    /// A fight is a win when the target's HP percentage ended at or below 0.5; missing state or HP
    /// counts as a try. For example 0 is a win and 23.5 is a try.
    /// </summary>
    private static bool Won(DpsFight f, DpsState? state) =>
        state?.Target?.HpPct is <= 0.5;

    /// <summary>
    /// Regular means neither a dummy nor archived; these fights feed the win and try tabs.
    /// </summary>
    internal static bool IsRegular(DpsFight f, DpsState s) => !Dummy(f) && !_marks.Archived.Contains(f.FightId);
    private readonly StackPanel _rows = new();
    private readonly WrapPanel _tabs = new() { Margin = new Thickness(0, 0, 0, 10) };
    private readonly ComboBox _target = new() { Width = 220, Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Ids of cards currently showing all players rather than only the top four.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _expanded = [];
    /// <summary>
    /// Cancelled when the window closes, which stops the pending history and detail requests in
    /// Load.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _loadCancellation = new();
    private readonly TextBlock _status = new()
    {
        FontSize = 12.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 20, 2, 0),
        HorizontalAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Its Tag holds the ids of the rows currently listed, so clearing hides exactly what the
    /// active tab and filter show.
    /// </summary>
    private readonly TextBlock _clear = new();

    /// <summary>
    /// Builds the layout once: a draggable header with close and run-summary controls, the hint,
    /// the tab strip, a bar with the target filter and clear/compare links, and a scrolling body of
    /// rows plus a status line. No fights are shown until Draw runs.
    /// </summary>
    private FightHistoryWindow(Services.Icons icons)
    {
        _icons = icons;
        Title = Lang.L("fhTitle"); Width = 620; Height = 760; MinWidth = 440; MinHeight = 420;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(18, 14, 18, 16) };
        root.SetResourceReference(Border.BackgroundProperty, "Back");
        root.SetResourceReference(Border.BorderBrushProperty, "Line");
        var dock = new DockPanel();
        root.Child = dock; Content = root;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var head = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 4) };
        WindowDrag.Attach(this, head);

        var close = Text("✕", 16, "Faint"); close.Cursor = Cursors.Hand;
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var t = Text(Lang.L("fhTitle"), 19, "Ink"); t.FontWeight = FontWeights.SemiBold;

        var summaries = new Button { Content = Lang.L("runSummaryOpen"), Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // _service is only assigned after Show in Open, so this relies on the button not being
        // clicked before Open finishes.
        summaries.Click += (_, _) => DungeonRunSummaryWindow.Open(this, _service!, LogServer, LogShowNames, LogConfirm, _icons);
        DockPanel.SetDock(summaries, Dock.Right);
        head.Children.Add(summaries);
        head.Children.Add(t);
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);

        var hint = Text(Lang.L("fhHint2", Limit), 11.5, "Faint");
        hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(hint, Dock.Top);
        dock.Children.Add(hint);

        var bar = new DockPanel();
        // Redraws only on user-driven changes, so setting ItemsSource and SelectedIndex inside
        // Draw does not trigger an extra row rebuild.
        _target.SelectionChanged += (_, _) => { if (_target.IsDropDownOpen || _target.IsKeyboardFocusWithin) DrawRows(); };
        DockPanel.SetDock(_target, Dock.Right);
        bar.Children.Add(_target);
        _clear.Cursor = Cursors.Hand; _clear.Margin = new Thickness(0, 0, 14, 10); _clear.VerticalAlignment = VerticalAlignment.Center;
        _clear.FontSize = 12; _clear.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        _clear.Text = Lang.L("fhClearTab");
        _clear.MouseLeftButtonDown += (_, e) => { e.Handled = true;
            // After confirmation, every listed fight is added to Hidden, the marks are saved, and
            // the whole window redraws so the tab counts update.
            if (_clear.Tag is List<string> ids && ids.Count > 0 && ConfirmWindow.Ask(this, Lang.L("fhDelete"), Lang.L("fhClearConfirm", ids.Count)))
            { foreach (var id in ids) _marks.Hidden.Add(id); SaveMarks(); Draw(); } };
        DockPanel.SetDock(_tabs, Dock.Top);
        dock.Children.Add(_tabs);
        bar.Children.Add(_clear);
        _compareButton.Text = Lang.L("fhCompare");
        _compareButton.Cursor = Cursors.Hand; _compareButton.Margin = new Thickness(0, 0, 12, 10);
        _compareButton.VerticalAlignment = VerticalAlignment.Center;
        _compareButton.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        _compareButton.MouseLeftButtonDown += (_, e) => { e.Handled = true; OpenCompare(); };
        bar.Children.Add(_compareButton);
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        var body = new StackPanel();
        body.Children.Add(_rows);
        body.Children.Add(_status);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        _status.Text = Lang.L("fhLoading");
    }

    /// <summary>
    /// Does nothing unless farm features are entitled. A second call while a window is open just
    /// activates it.
    /// </summary>
    internal static void Open(Window owner, Services.DpsService service, Services.Icons icons)
    {
        if (!MainWindow.FarmEntitled) return;
        if (_open is not null) { _open.Activate(); return; }
        _open = new FightHistoryWindow(icons) { Owner = owner };
        // On close, _closed is flagged and loading is cancelled so Load will not touch the window
        // afterwards. Clearing _open lets the next Open create a fresh window.
        _open.Closed += (_, _) => { _open._closed = true; _open._loadCancellation.Cancel(); _open = null; };
        _open.Show();
        _open._service = service;
        _ = _open.Load(service, _open._loadCancellation.Token);
    }

    private static FightHistoryWindow? _open;
    private readonly Services.Icons _icons;
    private Services.DpsService? _service;
    private List<(DpsFight Fight, DpsState State)> _fights = [];
    private string _tab = "win";
    private readonly HashSet<string> _compareSelected = [];
    private readonly TextBlock _compareButton = new();
    private bool _closed;

    /// <summary>
    /// Fetches up to Limit fights, then their details with at most eight requests in flight. A
    /// detail call that fails yields null and that fight is dropped. The eligible pairs are saved
    /// through FightRecords before drawing.
    /// </summary>
    private async Task Load(Services.DpsService? service, CancellationToken cancellationToken)
    {
        if (service is null)
        {
            _status.Text = Lang.L("fhNoService");
            return;
        }
        try
        {
            var fights = await service.History(Limit, cancellationToken);
            using var gate = new SemaphoreSlim(8);
            var details = await Task.WhenAll(fights.Select(async f =>
            {
                // A cancellation here throws outside the inner try, so it reaches the outer catch,
                // which then returns quietly because the token is cancelled.
                await gate.WaitAsync(cancellationToken);
                try { return await service.Fight(f.FightId, cancellationToken); }
                catch { return null; }
                finally { gate.Release(); }
            }));
            // The awaits may finish after the window has closed; returning here avoids drawing
            // into a closed window.
            if (_closed || cancellationToken.IsCancellationRequested) return;
            // Zip pairs each summary with the detail at the same position, which matches because
            // Task.WhenAll preserves input order.
            _fights = fights.Zip(details, (f, s) => (f, s!))
                .Where(x => x.Item2 is not null && FightRecordPolicy.Eligible(x.Item2, MinimumSeconds))
                .ToList();
            FightRecords.Save(_fights);
        }
        catch
        {
            if (_closed || cancellationToken.IsCancellationRequested) return;
            _status.Text = Lang.L("fhNoService"); return;
        }
        Draw();
    }

    /// <summary>
    /// Rebuilds the target list, which always resets the filter to "all targets". It then recreates
    /// one radio button per tab, with counts that use the same rules as DrawRows but ignore the
    /// target filter, and finally draws the rows.
    /// </summary>
    private void Draw()
    {
        var names = _fights.Select(x => SafeTarget(x.Fight, x.State)).Distinct().OrderBy(x => x).ToList();
        _target.ItemsSource = new[] { Lang.L("fhAllTargets") }.Concat(names).ToList();
        _target.SelectedIndex = 0;
        _tabs.Children.Clear();
        var visible = _fights.Where(x => !_marks.Hidden.Contains(x.Fight.FightId)).ToList();
        (string key, int count)[] tabs =
        {
            ("win", visible.Count(x => IsRegular(x.Fight, x.State) && Won(x.Fight, x.State))),
            ("try", visible.Count(x => IsRegular(x.Fight, x.State) && !Won(x.Fight, x.State))),
            ("dummy", visible.Count(x => Dummy(x.Fight) && !_marks.Archived.Contains(x.Fight.FightId))),
            ("archive", visible.Count(x => _marks.Archived.Contains(x.Fight.FightId)))
        };
        foreach (var (key, count) in tabs)
        {
            var b = new RadioButton { Content = Lang.L("fhTab_" + key, count), GroupName = "fhTabs", IsChecked = key == _tab };
            b.SetResourceReference(StyleProperty, "Seg");
            // Each button captures its own key, so checking it switches _tab and redraws only the
            // rows, leaving the tab counts as they were.
            b.Checked += (_, _) => { _tab = key; DrawRows(); };
            _tabs.Children.Add(b);
        }
        DrawRows();
    }

    /// <summary>
    /// Lists non-hidden fights for the current tab and target, newest first. The dummy check comes
    /// before the win/try split, so a dummy never appears in win or try. It also refreshes the
    /// status text, the clear link's id list and the compare counter.
    /// </summary>
    private void DrawRows()
    {
        var target = _target.SelectedIndex > 0 ? _target.SelectedItem as string : null;
        var rows = _fights.Where(x => !_marks.Hidden.Contains(x.Fight.FightId))
            .Where(x => _tab switch
            {
                "archive" => _marks.Archived.Contains(x.Fight.FightId),
                "dummy" => Dummy(x.Fight) && !_marks.Archived.Contains(x.Fight.FightId),
                _ => !Dummy(x.Fight) && !_marks.Archived.Contains(x.Fight.FightId) && Won(x.Fight, x.State) == (_tab == "win")
            })
            .Where(x => target is null || SafeTarget(x.Fight, x.State) == target)
            .OrderByDescending(x => x.Fight.StartedAt)
            .ToList();
        _rows.Children.Clear();
        foreach (var (fight, state) in rows) _rows.Children.Add(Card(fight, state, Won(fight, state)));
        // Distinguishes "no fights at all" from "nothing in this tab or filter".
        _status.Text = rows.Count == 0 ? Lang.L(_fights.Count == 0 ? "fhEmpty" : "fhEmptyTab") : "";
        _status.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _clear.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _clear.Tag = rows.Select(x => x.Fight.FightId).ToList();
        _compareButton.Text = Lang.L("fhCompare") + (_compareSelected.Count > 0 ? $" · {_compareSelected.Count}/2" : "");
        // Compare can only be used with exactly two fights picked.
        _compareButton.IsEnabled = _compareSelected.Count == 2;
    }

    /// <summary>
    /// Builds one fight card: a header with the compare box, action icons, a result badge and the
    /// target, then summary chips and bars for the top players. The left border stripe is teal for
    /// dummies, green for wins and orange for tries.
    /// </summary>
    private Border Card(DpsFight fight, DpsState? state, bool won)
    {
        var type = Dummy(fight) ? Color.FromRgb(94, 224, 208) : won ? Color.FromRgb(111, 216, 139) : Color.FromRgb(255, 176, 90);
        var card = new Border
        {
            Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(4, 1, 1, 1),
            Cursor = Cursors.Hand
        };
        card.SetResourceReference(Border.BackgroundProperty, "Field");
        // The gradient is solid in the accent colour for the first 2 % and then switches to a
        // faint grey, so only the thick 4 px left edge looks coloured.
        card.BorderBrush = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(type, 0), new GradientStop(type, .02),
            new GradientStop(Color.FromArgb(64, 127, 138, 168), .021), new GradientStop(Color.FromArgb(64, 127, 138, 168), 1)
        }, 0);
        var stack = new StackPanel();
        var head = new DockPanel();
        var compare = new System.Windows.Controls.CheckBox
        {
            IsChecked = _compareSelected.Contains(fight.FightId),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = Lang.L("fhComparePick")
        };
        compare.Checked += (_, _) =>
        {
            // With two fights already picked, one existing pick (the first one the set enumerates)
            // is dropped, so the selection never exceeds two.
            if (_compareSelected.Count == 2) _compareSelected.Remove(_compareSelected.First());
            _compareSelected.Add(fight.FightId);
            DrawRows();
        };
        compare.Unchecked += (_, _) => { _compareSelected.Remove(fight.FightId); DrawRows(); };
        DockPanel.SetDock(compare, Dock.Left);
        head.Children.Add(compare);
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(won ? Color.FromArgb(51, 111, 216, 139) : Color.FromArgb(51, 255, 176, 90))
        };
        // Tries append the target's remaining HP, for example " · 23.5%".
        var strType = Lang.L(won ? "fhWin" : "fhTry") + (!won && state?.Target?.HpPct is { } h ? " · " + h.ToString("0.#", Lang.Culture) + "%" : "");
        var typeText = Text(strType, 11.5, won ? "Good" : "Warn");
        typeText.FontWeight = FontWeights.SemiBold;
        badge.Child = typeText;
        DockPanel.SetDock(badge, Dock.Right);
        var archived = _marks.Archived.Contains(fight.FightId);
        // When an upload record exists, the share slot becomes a delete-from-site action.
        var uploaded = FightLogs.Find(fight.FightId);
        foreach (var (icon, title, act) in new (string Icon, string Title, Action Act)[]
        {
            ("\uE722", Lang.L("fhShot"), () => Shot(card)),
            ("\uE74D", Lang.L("fhDelete"), () => { if (ConfirmWindow.Ask(this, Lang.L("fhDelete"), Lang.L("fhDeleteConfirm", SafeTarget(fight, state)))) { _marks.Hidden.Add(fight.FightId); SaveMarks(); Draw(); } }),
            (archived ? "\uE7A7" : "\uE7B8", Lang.L(archived ? "fhUnarchive" : "fhArchive"), () => { if (!_marks.Archived.Remove(fight.FightId)) _marks.Archived.Add(fight.FightId); SaveMarks(); Draw(); }),
            ("\uE72A", Lang.L(uploaded is null ? "flShare" : "flDeleteSite"), () => { if (uploaded is not null) _ = DeleteSite(uploaded); else if (_service is not null) _ = ShareFight(fight, state!); })
        })
        {
            // The share/delete glyph is only added when FightLogs has an upload record for the
            // fight.
            if (icon == "\uE72A" && uploaded is null) continue;
            var b = Text(icon, 13, "Faint");
            b.FontFamily = new FontFamily("Segoe MDL2 Assets");
            b.Cursor = Cursors.Hand; b.ToolTip = title; b.Margin = new Thickness(10, 0, 0, 0);
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; act(); };
            DockPanel.SetDock(b, Dock.Right);
            head.Children.Add(b);
        }
        head.Children.Add(badge);
        var name = Text((fight.IsBoss ? "★ " : "") + SafeTarget(fight, state), 15, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        head.Children.Add(name);
        stack.Children.Add(head);

        // Values above 1e11 are treated as milliseconds and smaller ones as seconds. For example
        // 1.7e9 is multiplied by 1000, while 1.7e12 is used unchanged.
        var time = DateTimeOffset.FromUnixTimeMilliseconds((long)(fight.StartedAt * (fight.StartedAt > 1e11 ? 1 : 1000))).ToLocalTime();
        // Party DPS is total damage over duration, with 0 for a zero-length fight to avoid
        // dividing by zero.
        var party = fight.DurationSec > 0 ? fight.TotalDamage / fight.DurationSec : 0;
        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        void Chip(string label, string value)
        {
            var t = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 0, 14, 2) };
            t.Inlines.Add(new System.Windows.Documents.Run(label + " ") { Foreground = (Brush)FindResource("Faint") });
            t.Inlines.Add(new System.Windows.Documents.Run(value) { Foreground = (Brush)FindResource("Ink"), FontWeight = FontWeights.SemiBold });
            chips.Children.Add(t);
        }
        Chip(Lang.L("fhSaved"), time.ToString("dd.MM HH:mm", Lang.Culture));
        Chip(Lang.L("fhFight"), TimeSpan.FromSeconds(fight.DurationSec).ToString("m\\:ss"));
        Chip(Lang.L("fhTotal"), Short(fight.TotalDamage));
        Chip(Lang.L("fhPartyDps"), Short((long)party));
        Chip(Lang.L("fhMembers"), Lang.L("fhMembersN", Math.Max(1, state?.Players.Length ?? 1)));
        stack.Children.Add(chips);

        // Bars are scaled against the top damage dealer, so the top player fills the row. In
        // sample a, 3,310,000 / 4,120,000 ≈ 0.80 of the width.
        var players = (state?.Players ?? []).OrderByDescending(p => p.Damage).ToList();
        var expanded = _expanded.Contains(fight.FightId);
        foreach (var p in expanded ? players : players.Take(4))
        {
            var row = PlayerRow(p, players.Count > 0 ? (double)p.Damage / players[0].Damage : 0);
            row.Cursor = Cursors.Hand; row.ToolTip = Lang.L("fhDetails");
            row.MouseLeftButtonUp += async (_, e) =>
            {
                // Marking the event handled stops it bubbling to the card, where it would toggle
                // expansion.
                e.Handled = true;
                if (_service is null) return;
                // Depending on the user's details-window choice, this either opens the in-app
                // details window with a normalized class name or asks the service to show player
                // detail at the clicked screen position; errors from the latter are ignored.
                if (FightDetailsRouting.UsesNewWindow(MainWindow.NewFightDetailsSelected?.Invoke() ?? false ? "new" : "classic"))
                {
                    FightDetailsWindow.Open(this, _service, _icons, p with
                    {
                        ClassName = DpsTab.NormalizeClass(p.ClassId, p.ClassName)
                    }, fight.FightId, SafeTarget(fight, state));
                    return;
                }
                var at = PointToScreen(e.GetPosition(this));
                try { await _service.PlayerDetail(p.Id, fight.FightId, (int)at.X, (int)at.Y); } catch { }
            };
            stack.Children.Add(row);
        }
        if (players.Count > 4)
        {
            var more = Text(expanded ? Lang.L("fhLess") : Lang.L("fhMore", players.Count - 4), 11.5, "Accent");
            more.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(more);
            // Only cards with more than four players get the expand toggle, and clicking anywhere
            // on such a card that is not handled elsewhere flips it.
            card.MouseLeftButtonUp += (_, _) => { if (!_expanded.Remove(fight.FightId)) _expanded.Add(fight.FightId); DrawRows(); };
        }
        card.Child = stack;
        // A score badge is fetched only for boss fights where the own player is present, and never
        // in smoke mode.
        if (fight.IsBoss && state?.Players.FirstOrDefault(p => p.IsSelf) is { } self && !App.Smoke)
            _ = AddScoreBadge(card, stack, fight, self);
        return card;
    }
    /// <summary>
    /// Looks up a cached percentile score for the player's class and DPS against this target. The
    /// badge is skipped if there is no score or the window has been unloaded meanwhile.
    /// </summary>
    private async Task AddScoreBadge(Border card, StackPanel stack, DpsFight fight, DpsPlayer self)
    {
        var score = await FightInsights.CachedScore(
            fight.Target, DpsTab.NormalizeClass(self.ClassId, self.ClassName), self.Dps);
        if (score is null || !IsLoaded) return;
        await Dispatcher.InvokeAsync(() =>
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 7)
            };
            var tier = FightInsights.TierColor(score.Tier);
            // A known tier tints the badge with its colour at low alpha (36 of 255); otherwise the
            // badge has no background.
            if (tier is not null)
                badge.Background = new SolidColorBrush(Color.FromArgb(36,
                    ((Color)ColorConverter.ConvertFromString(tier)).R,
                    ((Color)ColorConverter.ConvertFromString(tier)).G,
                    ((Color)ColorConverter.ConvertFromString(tier)).B));
            badge.Child = Text(Lang.L("fightScoreLabel",
                score.Percentile, score.Samples), 11.5, "Ink");
            // Index 2 places the badge after the header and chips, above the player bars.
            stack.Children.Insert(2, badge);
        });
    }

    /// <summary>
    /// Before sharing, the resolved target name is written into both the fight and the state, so
    /// the uploaded log uses the same name as the card. The rows are redrawn afterwards so the card
    /// can show the new upload state.
    /// </summary>
    private async Task ShareFight(DpsFight fight, DpsState state)
    {
        if (_service is null) return;
        var owner = Owner as OverlayWindow;
        if (state?.Target is not null)
            state = state with { Target = state.Target with { Name = SafeTarget(fight, state) } };
        await FightLogActions.Share(
            this, _service, fight with { Target = SafeTarget(fight, state) }, state,
            owner?.OwnServer ?? 0, owner?.FightLogShowNames ?? false,
            owner?.FightLogConfirmUpload ?? true);
        DrawRows();
    }

    private async Task DeleteSite(FightLogDeleteEntry uploaded)
    {
        await FightLogActions.Delete(this, uploaded);
        DrawRows();
    }

    /// <summary>
    /// Picks the selected fights in list order; the compare window opens only when both are still
    /// present in _fights.
    /// </summary>
    private void OpenCompare()
    {
        var chosen = _fights.Where(x => _compareSelected.Contains(x.Fight.FightId)).Take(2).ToArray();
        if (chosen.Length == 2) new FightCompareWindow(chosen[0], chosen[1]) { Owner = this }.Show();
    }

    /// <summary>
    /// Compact number format: 4,120,000 → 4.12M, 12,345,678 → 12.3M, 45,600 → 45.6K, 250,000 →
    /// 250K. Values below 10,000 are printed with group separators.
    /// </summary>
    private static string Short(long v) => v >= 1_000_000 ? (v / 1e6).ToString(v >= 10_000_000 ? "0.#" : "0.##", Lang.Culture) + "M" : v >= 10_000 ? (v / 1000.0).ToString(v >= 100_000 ? "0" : "0.#", Lang.Culture) + "K" : v.ToString("N0", Lang.Culture);

    /// <summary>
    /// Renders the card onto the window background at the display's DPI and copies it to the
    /// clipboard. For example, 500 DIP at 1.5 scale gives 750 px. Any rendering or clipboard error
    /// is swallowed and no toast is shown.
    /// </summary>
    private void Shot(Border card)
    {
        try
        {
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(card);
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(card.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(card.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var c = drawing.RenderOpen())
            {
                c.DrawRectangle((Brush)FindResource("Back"), null, new Rect(0, 0, card.ActualWidth, card.ActualHeight));
                c.DrawRectangle(new VisualBrush(card), null, new Rect(0, 0, card.ActualWidth, card.ActualHeight));
            }
            bmp.Render(drawing);
            Clipboard.SetImage(bmp);
            AlertToast.Show(Lang.L("fhShotDone"));
        }
        catch { }
    }

    /// <summary>
    /// The fill width follows the grid's actual width times the portion, and is recalculated on
    /// each resize because the width is unknown when the row is built. The own player's bar is
    /// drawn more opaque.
    /// </summary>
    private Grid PlayerRow(DpsPlayer p, double portion)
    {
        var grid = new Grid { Height = 24, Margin = new Thickness(0, 0, 0, 3) };
        var fillBrush = DpsTab.ClassBrush(p.ClassName);
        var fill = new Border { CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, Opacity = p.IsSelf ? .55 : .35, Background = fillBrush };
        grid.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * portion);
        grid.Children.Add(fill);
        var dock = new DockPanel { Margin = new Thickness(6, 0, 8, 0) };
        var nums = Text($"{p.Dps.ToString("N0", Lang.Culture)}/{Lang.L("fhSec")}   {p.Share.ToString("P0", Lang.Culture)}", 12, "Ink");
        nums.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        DockPanel.SetDock(nums, Dock.Right);
        dock.Children.Add(nums);
        var icon = _icons?.ClassOf(p.ClassName, p.ClassIcon);
        if (icon is not null) dock.Children.Add(new System.Windows.Controls.Image { Source = icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0) });
        var name = Text(p.Name ?? "?", 12.5, "Ink");
        if (p.IsSelf) name.FontWeight = FontWeights.SemiBold;
        dock.Children.Add(name);
        grid.Children.Add(dock);
        return grid;
    }

    /// <summary>
    /// Shared label factory: centered vertically, trimmed with an ellipsis, and bound to a theme
    /// brush resource so it follows theme changes.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush)
    { var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }; t.SetResourceReference(TextBlock.ForegroundProperty, brush); return t; }
}
