/*
 * Shows a borderless, always-on-top window that summarizes a dungeon run: a header with boss
 * count, elapsed span and deaths, a per-boss table, a card for the best player and a share button.
 * Open closes any window tracked in the static _open field, shows the new one, then starts Load
 * without awaiting it, so the content fills in after the window appears. Load and BuildPreview add
 * the same sequence of cards to _content through AddHeader, AddBossTable, AddBest and
 * AddShareButton. AddBest runs again whenever class icons arrive, replacing its earlier card and
 * keeping it above the share button. Sharing reloads the chosen fight's state before handing it to
 * FightLogActions.Share.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDropTracker.Services;

namespace AionDropTracker;

sealed class DungeonRunSummaryWindow : Window
{
    /// <summary>
    /// When null, the window shows no class icon and does not subscribe to ClassArrived.
    /// </summary>
    readonly Icons? _icons;
    readonly StackPanel _content = new();
    /// <summary>
    /// Set only through Open or Preview and read only by ShareRun, together with the three settings
    /// below.
    /// </summary>
    DpsService? _service;
    /// <summary>
    /// The fight that sharing sends: the run's last boss fight, else its last fight.
    /// </summary>
    DpsFight? _shareFight;
    int _server;
    bool _showNames, _confirm;
    /// <summary>
    /// The last best card and the values it was built from, kept so a late icon arrival can rebuild
    /// it.
    /// </summary>
    Border? _bestCard;
    (string Label, string Dps, string ClassName)? _bestData;

    /// <summary>
    /// The one summary tracked for replacement; Preview windows are never stored here.
    /// </summary>
    static DungeonRunSummaryWindow? _open;

    /// <summary>Shows the summary of <paramref name="run"/>, or of the most recent run when none is given.
    /// One summary is open at a time: a new one replaces it.</summary>
    internal static void Open(Window owner, DpsService service, int server = 0, bool showNames = false, bool confirm = true, Icons? icons = null, List<DpsFight>? run = null)
    {
        // A null service does nothing, and any open summary is left as it is.
        if (service is null) return;
        _open?.Close();
        var w = new DungeonRunSummaryWindow(icons) { Owner = owner, _service = service, _server = server, _showNames = showNames, _confirm = confirm };
        _open = w;
        // Clears the field only while it still points at this window, so a closed window never
        // unregisters a newer one.
        w.Closed += (_, _) => { if (_open == w) _open = null; };
        w.Show();
        // The task is discarded; Load catches its own failures and shows a message instead.
        _ = w.Load(service, run);
    }

    internal static void CloseIfOpen() => _open?.Close();

    internal static Window Preview()
    {
        var icons = new Icons(new()) { Service = DpsService.StartFake(null, null, null) };
        // Built with a fake service and a placeholder share fight, not registered in _open and not
        // shown; the caller shows it.
        var w = new DungeonRunSummaryWindow(icons) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0, _service = icons.Service, _shareFight = new DpsFight("preview", 0, 0, "preview", true, 0, 0, 0, null) };
        w.BuildPreview();
        return w;
    }

    DungeonRunSummaryWindow(Icons? icons)
    {
        _icons = icons;
        if (icons is not null)
        {
            // Posted to the window's dispatcher so the rebuild touches UI elements on their own
            // thread, whatever thread raises the event.
            Action handler = () => Dispatcher.BeginInvoke(() =>
            {
                if (_bestData is { } b) AddBest(b.Label, b.Dps, b.ClassName);
            });
            icons.ClassArrived += handler;
            // Unsubscribing on close stops the Icons instance from rebuilding a closed window.
            Closed += (_, __) => icons.ClassArrived -= handler;
        }
        Title = Lang.L("runSummaryTitle");
        Width = 720; MinWidth = 560; MinHeight = 320; MaxHeight = 720;
        // Height follows the content up to MaxHeight; the scroll viewer below is capped at 640 so
        // the title bar stays visible.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None for a transparent window; the rounded card supplies the
        // visible shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        var card = new Border
        {
            CornerRadius = new(16),
            BorderThickness = new(1),
            Padding = new(18, 14, 18, 16)
        };
        // Resource references follow theme changes while the window is open.
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var root = new DockPanel();
        card.Child = root;
        Content = card;
        // A Transparent background, unlike none, makes the empty parts of the bar hit-testable for
        // dragging.
        var titleBar = new DockPanel { Margin = new(0, 0, 0, 12), Background = Brushes.Transparent };
        WindowDrag.Attach(this, titleBar);
        var close = Text("✕", 16, "Faint");
        close.Cursor = Cursors.Hand;
        // Marking the press handled keeps it from bubbling to the draggable title bar.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        // The close glyph is docked first so the heading, as the last child, fills the rest of the
        // bar.
        DockPanel.SetDock(close, Dock.Right);
        titleBar.Children.Add(close);
        var heading = Text(Lang.L("runSummaryTitle"), 19, "Ink");
        heading.FontWeight = FontWeights.SemiBold;
        titleBar.Children.Add(heading);
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 };
        scroll.Content = _content;
        // Added last, the scroll viewer fills the space left under the title bar.
        root.Children.Add(scroll);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    void BuildPreview()
    {
        _content.Children.Clear();
        AddHeader(Lang.L("sampleDungeonName"), Lang.L("runSummaryStats", 2, "0:18:42", 3));
        var rows = new[]
        {
            (Lang.L("sampleBossBakarma"), "2:45", "0", 8420.ToString("N0", Lang.Culture), 6180.ToString("N0", Lang.Culture) + " · #2"),
            (Lang.L("sampleBossTahabata"), "3:12", "1", 6850.ToString("N0", Lang.Culture), 5420.ToString("N0", Lang.Culture) + " · #3"),
        };
        AddBossTable(rows);
        AddBest(Lang.L("runSummaryBestLabel"), 8420.ToString("N0", Lang.Culture), "Ranger");
        AddShareButton();
    }

    // Why: history stores individual fights; gather the most recent run of adjacent fights in one zone,
    // then present it boss by boss.
    async Task Load(DpsService service, List<DpsFight>? given = null)
    {
        // A loading line stands in until the fights arrive.
        _content.Children.Clear();
        _content.Children.Add(Text(Lang.L("fhLoading"), 12, "Faint"));
        try
        {
            // A given run is used as it is, newest first like the grouped one below.
            // At most 100 fights are read. They are re-sorted so the grouping below doesn't depend
            // on the order History returns.
            var all = given is { Count: > 0 } ? [] : (await service.History(100)).OrderByDescending(x => x.StartedAt).ToArray();
            if (all.Length == 0 && given is not { Count: > 0 }) { _content.Children.Clear(); _content.Children.Add(Text(Lang.L("fhEmpty"), 12, "Faint")); return; }
            var run = given is { Count: > 0 } ? given.OrderByDescending(x => x.StartedAt).ToList() : new List<DpsFight>();
            foreach (var x in all)
            {
                // Walking newest to oldest, a gap over 600 between the end of the older fight and
                // the start of the newer one ends the run; a fight at 9,000 lasting 300 ends at
                // 9,300, so a next fight starting at 10,000 leaves a gap of 700 and stops the
                // walk.
                if (run.Count > 0 && run[^1].StartedAt - (x.StartedAt + x.DurationSec) > 600) break;
                // A zone change ends the run only when both zones are non-blank; a fight with a
                // blank zone joins either side.
                if (run.Count > 0 && !string.IsNullOrWhiteSpace(run[^1].Zone) && !string.IsNullOrWhiteSpace(x.Zone) && run[^1].Zone != x.Zone) break;
                run.Add(x);
            }
            var states = new List<DpsState>();
            // A fight whose state fails to load is skipped, so its table row shows dashes and its
            // deaths and damage are not counted.
            foreach (var f in run) { try { states.Add(await service.Fight(f.FightId)); } catch { } }
            var byFight = states.ToDictionary(x => x.FightId ?? "", StringComparer.Ordinal);
            var deaths = states.Sum(x => x.Players.Sum(p => p.Deaths));
            var bosses = run.Where(x => x.IsBoss).ToArray();
            // Negative durations count as zero, and the floor of 1 keeps the DPS division below
            // from dividing by zero.
            var activeSec = Math.Max(1, run.Sum(x => Math.Max(0, x.DurationSec)));
            // Span runs from the earliest start to the latest end, never below active time: fights
            // at 0 for 60 and at 200 for 100 give active 160 and span 300.
            var spanSec = Math.Max(activeSec, run.Max(x => x.StartedAt + x.DurationSec) - run.Min(x => x.StartedAt));
            // Players are merged across fights by Id, and DPS is total damage over active time, a
            // run-wide rate: 320,000 damage over 160 seconds gives 2,000.
            var leaderboard = states.SelectMany(x => x.Players).GroupBy(x => x.Id).Select(g => new
            {
                Player = g.First(),
                Damage = g.Sum(x => x.Damage),
                Dps = g.Sum(x => x.Damage) / activeSec,
                Deaths = g.Sum(x => x.Deaths)
            }).OrderByDescending(x => x.Dps).ToArray();
            var mine = leaderboard.FirstOrDefault(x => x.Player.IsSelf);
            // The rank is one-based; 0 means the local player is not in the leaderboard.
            var selfRank = mine is null ? 0 : Array.FindIndex(leaderboard, x => x.Player.Id == mine.Player.Id) + 1;
            _shareFight = bosses.LastOrDefault() ?? run.LastOrDefault();
            _content.Children.Clear();
            // The title falls back from the first non-blank zone to the first boss target, then to
            // the sample dungeon name.
            var title = run.Select(x => x.Zone).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? bosses.FirstOrDefault()?.Target ?? Lang.L("sampleDungeonName");
            AddHeader(title, Lang.L("runSummaryStats", bosses.Length, TimeSpan.FromSeconds(spanSec).ToString(@"h\:mm\:ss"), deaths));
            var rows = bosses.Select(f =>
            {
                var state = byFight.GetValueOrDefault(f.FightId);
                var top = state?.Players.OrderByDescending(p => p.Dps).FirstOrDefault();
                var mineInFight = state?.Players.FirstOrDefault(p => p.IsSelf);
                // The per-fight rank orders by each player's own fight DPS, separate from the run
                // leaderboard.
                var myRank = state is null || mineInFight is null ? 0 : Array.FindIndex(state.Players.OrderByDescending(p => p.Dps).ToArray(), p => p.Id == mineInFight.Id) + 1;
                // Any column without data shows a dash rather than a number.
                return (f.Target ?? Lang.L("dpsUnknownTarget"), TimeSpan.FromSeconds(f.DurationSec).ToString("m\\:ss"), (state?.Players.Sum(p => p.Deaths) ?? 0).ToString("N0", Lang.Culture), top?.Dps.ToString("N0", Lang.Culture) ?? "—", mineInFight is null ? "—" : $"{mineInFight.Dps.ToString("N0", Lang.Culture)} · #{myRank}");
            }).ToArray();
            AddBossTable(rows);
            var best = leaderboard.FirstOrDefault();
            if (best is not null) AddBest(Lang.L("runSummaryBestLabel"), best.Dps.ToString("N0", Lang.Culture), best.Player.ClassName ?? "");
            if (mine is not null) _content.Children.Add(Text(Lang.L("runSummaryBest", mine.Dps.ToString("N0", Lang.Culture), selfRank > 0 ? $"#{selfRank}/{leaderboard.Length}" : "—"), 11, "Faint"));
            AddShareButton();
        }
        catch { _content.Children.Clear(); _content.Children.Add(Text(Lang.L("fhNoService"), 12, "Faint")); }
    }

    void AddHeader(string dungeon, string stats)
    {
        var card = Card();
        var p = new StackPanel();
        card.Child = p;
        var name = Text(dungeon, 17, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        p.Children.Add(name);
        p.Children.Add(Text(stats, 11.5, "Faint"));
        _content.Children.Add(card);
    }

    void AddBossTable(IEnumerable<(string Boss, string Time, string Deaths, string BestDps, string MyDps)> rows)
    {
        var card = Card();
        var grid = new Grid { Margin = new(0, 0, 0, 2) };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The boss column takes the free width; the four numeric columns size to their content.
        foreach (var _ in Enumerable.Range(0, 4)) grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        string[] head = [Lang.L("runSummaryBoss"), Lang.L("runSummaryTime"), Lang.L("runSummaryDeathsCol"), Lang.L("runSummaryBestDps"), Lang.L("runSummaryMyDps")];
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Row 0 holds the headings; boss rows start at 1.
        for (var i = 0; i < head.Length; i++) AddTableCell(grid, head[i], 0, i, true);
        var row = 1;
        foreach (var r in rows)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var values = new[] { r.Boss, r.Time, r.Deaths, r.BestDps, r.MyDps };
            for (var i = 0; i < values.Length; i++) AddTableCell(grid, values[i], row, i, false);
            row++;
        }
        card.Child = grid;
        _content.Children.Add(card);
    }

    void AddTableCell(Grid grid, string value, int row, int col, bool header)
    {
        var t = Text(value, header ? 10 : 11, header ? "Faint" : "Ink");
        t.Margin = new(7, 6, 8, 6);
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        // Every column after the boss name is numeric and right-aligned.
        if (col > 0) t.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        grid.Children.Add(t);
    }

    void AddBest(string label, string dps, string className)
    {
        _bestData = (label, dps, className);
        if (_bestCard is not null) _content.Children.Remove(_bestCard);   // remove stale card from earlier async arrival
        var card = Card();
        var row = new DockPanel();
        card.Child = row;
        var icon = _icons?.ClassOf(className);
        if (icon is not null)
        {
            var img = new Image { Source = icon, Width = 38, Height = 38, Margin = new(0, 0, 10, 0) };
            DockPanel.SetDock(img, Dock.Left);
            row.Children.Add(img);
        }
        var text = new StackPanel();
        text.Children.Add(Text(label, 11, "Faint"));
        var value = Text(dps + " DPS", 18, "Good");
        value.FontWeight = FontWeights.Bold;
        text.Children.Add(value);
        row.Children.Add(text);
        _bestCard = card;
        // The card goes before the first button, the share button, so a rebuild keeps its place;
        // on the first call the button is not yet added and the card is appended.
        var shareIndex = _content.Children.Cast<UIElement>().ToList().FindIndex(x => x is Button);
        if (shareIndex >= 0) _content.Children.Insert(shareIndex, card); else _content.Children.Add(card);
    }

    // The run's share button, below the best card (AddBest keeps the card above it).
    void AddShareButton()
    {
        var share = new Button { Content = Lang.L("flShare"), Padding = new(9, 4, 9, 4), HorizontalAlignment = HorizontalAlignment.Left };
        share.Click += Share;
        _content.Children.Add(share);
    }

    async Task ShareRun()
    {
        // Without a service or a fight there is nothing to share, and nothing is shown.
        if (_service is null || _shareFight is null) return;
        DpsState state;
        // A fresh state is fetched at click time; if the fetch fails the share quietly ends.
        try { state = await _service.Fight(_shareFight.FightId); }
        catch { return; }
        await FightLogActions.Share(this, _service, _shareFight, state, _server, _showNames, _confirm);
    }

    Border Card()
    {
        // Shared style for each section card; the bottom margin spaces the cards in the stack.
        var card = new Border { CornerRadius = new(12), Padding = new(12), Margin = new(0, 0, 0, 10), BorderThickness = new(1) };
        card.SetResourceReference(Border.BackgroundProperty, "Field");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        return card;
    }

    TextBlock Text(string value, double size, string brush)
    {
        var text = new TextBlock { Text = value, FontSize = size, Margin = new(4), TextWrapping = TextWrapping.Wrap };
        // The brush name is a resource key, resolved dynamically like the card brushes.
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    /// <summary>
    /// Adapts the button's Click event to the awaitable ShareRun.
    /// </summary>
    async void Share(object a, RoutedEventArgs b)
    {
        await ShareRun();
    }
}
