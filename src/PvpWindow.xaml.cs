/*
 * Shows PvP data fetched from a DpsService in a WPF window: current kills, damage dealt and taken
 * per player, a watch list, and recorded PvP sessions with per-opponent skill tables, a per-second
 * damage chart and a filterable hit log. A one-second DispatcherTimer drives Poll, which refreshes
 * each list in turn and reloads the selected session only when it is running or differs from the
 * one already shown. Selection flows downward: the session list fills the opponent list, and the
 * selected opponent fills the skill grids, chart and hits. Open keeps at most one instance in the
 * static Current and re-shows it instead of creating another.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Meter;

namespace AionDropTracker;

public partial class PvpWindow : Window
{
    /// <summary>
    /// Set by Open and cleared by the Closed handler Open adds, but only while it still refers to
    /// the window that closed.
    /// </summary>
    internal static PvpWindow? Current { get; private set; }

    private readonly DpsService _service;
    private readonly Icons? _icons;
    private readonly ObservableCollection<DpsPvpPlayer> _players = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Keeps Poll from running twice at once, since timer ticks, icon arrivals and button clicks
    /// can all start it while an earlier call is still awaiting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last unfiltered session list, so Search_Changed can refilter without fetching again.
    /// </summary>
    private PvpSessionRow[] _sessions = Array.Empty<PvpSessionRow>();
    /// <summary>
    /// Session whose details are on screen; setting it to null makes the next Poll fetch the
    /// selected session again.
    /// </summary>
    private PvpSessionRow? _shown;
    private bool _pvpOff;

    internal PvpWindow(DpsService service, Icons? icons = null)
    {
        InitializeComponent();
        WindowDrag.Attach(this, TitleRow);
        _service = service;
        _icons = icons;
        if (_icons is not null) _icons.ClassArrived += RefreshIcons;
        Kills.ItemsSource = _players;
        // Poll checks _timer.IsEnabled after each await, so once Closed stops the timer, responses
        // that arrive later are dropped instead of written into a closed window.
        _timer.Tick += async (_, _) => await Poll();
        // The timer has to start before the first Poll, or that Poll would see it disabled after
        // its first await and return without filling anything.
        Loaded += async (_, _) => { _timer.Start(); await Poll(); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            // Unsubscribes so the Icons object no longer calls into a closed window.
            if (_icons is not null) _icons.ClassArrived -= RefreshIcons;
        };
    }

    internal static void Open(Window owner, DpsService service, Icons? icons)
    {
        // Does nothing unless MainWindow.FarmEntitled is set (the gate of the left-out .2 version).
        if (!MainWindow.FarmEntitled) return;
        if (Current is not null)
        {
            // A reused window is re-parented only when the new owner is an OverlayWindow; other
            // owners leave its current owner in place.
            if (owner is OverlayWindow && !ReferenceEquals(Current.Owner, owner))
                Current.Owner = owner;
            if (Current.WindowState == WindowState.Minimized)
                Current.WindowState = WindowState.Normal;
            Current.Show();
            Current.Activate();
            return;
        }
        var window = new PvpWindow(service, icons) { Owner = owner };
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(Current, window)) Current = null;
        };
        Current = window;
        window.Show();
    }

    internal static void CloseOpen() => Current?.Close();

    /// <summary>
    /// The returned task is discarded; Poll catches its own errors and redraws every list so the
    /// new icons appear.
    /// </summary>
    private void RefreshIcons() => _ = Poll();

    /// <summary>
    /// Maps the numeric class id on kill rows to the class name that ClassOf takes; unknown or null
    /// ids give null, which is passed on as is.
    /// </summary>
    private static string? ClassName(int? id) => id switch
    {
        2 => "Gladiator",
        3 => "Templar",
        4 => "Ranger",
        5 => "Assassin",
        6 => "Elementalist",
        7 => "Sorcerer",
        8 => "Cleric",
        9 => "Chanter",
        12 => "Fighter",
        _ => null,
    };

    private async Task Poll()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var pvp = await _service.Pvp();
            if (!_timer.IsEnabled) return;
            _players.Clear();
            foreach (var player in pvp.Players)
                _players.Add(player with { ClassIconSource = _icons?.ClassOf(ClassName(player.ClassId), null) });
            Dealt.ItemsSource = pvp.DamageDealt
                .Select(p => p with { ClassIconSource = _icons?.ClassOf(p.PlayerClass, null) })
                .ToArray();
            Taken.ItemsSource = pvp.DamageTaken
                .Select(p => p with { ClassIconSource = _icons?.ClassOf(p.ActorClass, null) })
                .ToArray();
            var watch = await _service.Watch();
            if (!_timer.IsEnabled) return;
            Watched.ItemsSource = watch.Players;
            Status.Text = "";

            // An HTTP failure here becomes an empty list with PvpOff false, so the kill and damage
            // tables above stay filled; any other exception goes to the outer catch.
            PvpSessionList sessions;
            try { sessions = await _service.PvpSessions(); }
            catch (HttpRequestException) { sessions = new PvpSessionList(Array.Empty<PvpSessionRow>(), false); }
            if (!_timer.IsEnabled) return;
            _pvpOff = sessions.PvpOff;
            ShowSessions(sessions.Sessions);
            if (Sessions.SelectedItem is SessionItem picked)
            {
                var row = picked.Row;
                // Refetches when the session is running, when a different session is shown, or
                // when the shown one is null or running (null counts as active through ?? true); a
                // finished session already on screen is not fetched every second.
                if (row.Active || _shown?.Id != row.Id || (_shown?.Active ?? true))
                    await ShowSession(row.Id);
            }
            if (_pvpOff) Status.Text = Lang.L("pvpMapOff");
        }
        catch (Exception)
        {
            Status.Text = Lang.L("cs463");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Takes seconds since the Unix epoch, fractions included, and formats local time; for example
    /// 1.5 becomes 1500 ms.
    /// </summary>
    private static string Clock(double unix) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime.ToString("HH:mm:ss");

    private void ShowSessions(PvpSessionRow[] sessions)
    {
        _sessions = sessions;
        var search = Search.Text.Trim();
        var visible = sessions
            .Where(s => search.Length == 0 || s.Opponents.Any(o => o.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .Select(s =>
            {
                var pin = s.Pinned ? "★ " : "";
                var foes = s.Active ? Lang.L("pvpRunning") : string.Join(", ", s.Opponents.Take(3).Select(o => o.Name));
                return new SessionItem(
                    $"{pin}{DateTimeOffset.FromUnixTimeSeconds((long)s.StartedAt).LocalDateTime:dd.MM HH:mm} · {TimeSpan.FromSeconds(s.DurationSec):m\\:ss} · {s.Kills}/{s.Deaths}/{s.Assists} · {foes}",
                    s);
            })
            .ToArray();
        // Skips rebinding when every row's id, running flag and label match what is listed, so the
        // selection is not reset on each tick.
        if (Sessions.Items.OfType<SessionItem>()
            .Select(i => (i.Row.Id, i.Row.Active, i.Label))
            .SequenceEqual(visible.Select(i => (i.Row.Id, i.Row.Active, i.Label))))
            return;
        // The previous selection is restored by id after rebinding; if that session is no longer
        // visible, the first row is selected.
        var picked = (Sessions.SelectedItem as SessionItem)?.Row.Id;
        Sessions.ItemsSource = visible;
        Sessions.SelectedItem = visible.FirstOrDefault(i => i.Row.Id == picked) ?? visible.FirstOrDefault();
        // Clears the detail pane explicitly when the filtered list is empty.
        if (visible.Length == 0) ShowRow(null);
    }

    private async Task ShowSession(string id)
    {
        PvpSessionRow? row;
        try { row = await _service.PvpSession(id); }
        catch (HttpRequestException) { row = null; }
        // The fetch may finish after the user picked another session, so the result is shown only
        // if the same id is still selected; a failed fetch shows null, which clears the pane.
        if ((Sessions.SelectedItem as SessionItem)?.Row.Id == id) ShowRow(row);
    }

    private void ShowRow(PvpSessionRow? s)
    {
        _shown = s;
        // Pin and delete are enabled only for a finished session and only when _service.Local is
        // set.
        PinButton.IsEnabled = DeleteButton.IsEnabled = s is not null && !s.Active && _service.Local;
        PinButton.Content = Lang.L(s?.Pinned == true ? "pvpUnpin" : "pvpPin");
        if (s is null)
        {
            SessionSummary.Text = "";
            Opponents.ItemsSource = null;
            // Called directly with a null event argument, which it never reads, so the skill
            // grids, chart and hits clear together.
            Opponents_Changed(this, null!);
            return;
        }
        // Keeps the selected opponent by id, so reloading the same session does not jump back to
        // the first opponent.
        var picked = (Opponents.SelectedItem as OpponentItem)?.Row.Id;
        SessionSummary.Text = Lang.L("pvpSummary",
            TimeSpan.FromSeconds(s.DurationSec).ToString(@"m\:ss"),
            Lang.L("dpsPerSecond", s.Dps.ToString("N0", Lang.Culture)),
            s.Dealt.ToString("N0", Lang.Culture), s.Taken.ToString("N0", Lang.Culture),
            s.Kills, s.Deaths, s.Assists);
        var opponents = s.Opponents
            .Select(o => new OpponentItem(o, _icons?.ClassOf(o.ClassName, null)))
            .ToArray();
        Opponents.ItemsSource = opponents;
        Opponents.SelectedItem = opponents.FirstOrDefault(o => o.Row.Id == picked) ?? opponents.FirstOrDefault();
    }

    private async void Sessions_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Sessions.SelectedItem is SessionItem picked)
        {
            var row = picked.Row;
            // Fetches only when a different session was picked; refreshing a running session is
            // left to Poll.
            if (_shown?.Id != row.Id) await ShowSession(row.Id);
        }
        else if (Sessions.Items.Count == 0)
        {
            ShowRow(null);
        }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ShowSessions(_sessions);

    private void Opponents_Changed(object sender, SelectionChangedEventArgs e)
    {
        var o = (Opponents.SelectedItem as OpponentItem)?.Row;
        YourSkills.ItemsSource = o?.DealtSkills;
        TheirSkills.ItemsSource = o?.TakenSkills;
        DrawChart(o);
        ShowHits(o);
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised before the window has loaded.
        if (IsLoaded) ShowHits((Opponents.SelectedItem as OpponentItem)?.Row);
    }

    private void ShowHits(PvpOpponentRow? o)
    {
        var recent = o?.Recent;
        if (recent is null)
        {
            Hits.ItemsSource = null;
            return;
        }
        // Names come from both skill tables; grouping by skill id keeps the first name when a
        // skill is in both, so ToDictionary sees no duplicate keys. Skills without a name show as
        // "#" plus the id.
        var names = o!.DealtSkills.Concat(o.TakenSkills).GroupBy(s => s.Skill)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // true keeps only outgoing hits, false only incoming, and null, when neither filter is
        // checked, keeps both.
        bool? side = FilterOut.IsChecked == true ? true : FilterIn.IsChecked == true ? false : null;
        // Reverse lists Recent back to front. Flags bit 1 marks a block and bit 2 a parry;
        // OfType<string> drops the null marks before joining.
        Hits.ItemsSource = recent
            .Where(h => side is null || h.Out == side.Value)
            .Reverse()
            .Select(h => new HitItem(
                Clock(h.At), h.Out ? "↑" : "↓",
                names.GetValueOrDefault(h.Skill) ?? "#" + h.Skill,
                h.Damage,
                string.Join(" ", new[]
                {
                    h.Crit ? Lang.L("pvpMarkCrit") : null,
                    h.Dot ? Lang.L("pvpMarkDot") : null,
                    (h.Flags & 1) != 0 ? Lang.L("pvpMarkBlock") : null,
                    (h.Flags & 2) != 0 ? Lang.L("pvpMarkParry") : null,
                    h.Evaded ? Lang.L("pvpMarkEvade") : null,
                }.OfType<string>())))
            .ToArray();
    }

    // One bar per second: green out, red in.
    private void DrawChart(PvpOpponentRow? o)
    {
        Chart.Children.Clear();
        ChartStart.Text = ChartEnd.Text = "";
        if (o is null) return;
        var bars = PvpSession.Chart(o);
        // top is the largest single value and at least 1, so an all-zero chart does not divide by
        // zero. Bars scale to 78 pixels: with top 2000, a value of 500 gives 19.5.
        var top = Math.Max(1, bars.Max(b => Math.Max(b.Dealt, b.Taken)));
        // start is 30 seconds before the opponent's last hit, and bar i is labelled start + i in
        // its tooltip.
        var start = o.LastHitAt - 30;
        var dealt = new SolidColorBrush(Color.FromRgb(127, 227, 154));
        var taken = new SolidColorBrush(Color.FromRgb(240, 114, 114));
        for (var i = 0; i < bars.Length; i++)
        {
            // A transparent background, unlike a null one, makes the whole column hit-testable, so
            // the tooltip shows over empty space too.
            var column = new Grid
            {
                Background = Brushes.Transparent,
                ToolTip = Lang.L("pvpChartTip", Clock(start + i),
                    bars[i].Dealt.ToString("N0", Lang.Culture), bars[i].Taken.ToString("N0", Lang.Culture)),
            };
            column.ColumnDefinitions.Add(new());
            column.ColumnDefinitions.Add(new());
            column.Children.Add(Bar(bars[i].Dealt, dealt, 0));
            column.Children.Add(Bar(bars[i].Taken, taken, 1));
            Chart.Children.Add(column);
        }
        ChartStart.Text = Clock(start);
        ChartEnd.Text = Clock(o.LastHitAt);

        Rectangle Bar(long value, Brush brush, int column)
        {
            var bar = new Rectangle
            {
                Fill = brush,
                Height = 78d * value / top,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0.5, 0, 0.5, 0),
            };
            Grid.SetColumn(bar, column);
            return bar;
        }
    }

    private async void Pin_Click(object sender, RoutedEventArgs e)
    {
        // Only a finished session can be pinned. PinPvp is not awaited; clearing _shown makes Poll
        // refetch the session so the pin state and button text update.
        if (_shown is not { Active: false } s) return;
        _service.PinPvp(s.Id, !s.Pinned);
        _shown = null;
        await Poll();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Same rule as pinning: only a finished session, and only after the user confirms.
        if (_shown is not { Active: false } s) return;
        if (!ConfirmWindow.Ask(this, Lang.L("pvpDelete"), Lang.L("pvpDeleteAsk"))) return;
        _service.DeletePvp(s.Id);
        _shown = null;
        await Poll();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _service.ClearPvp();
            await Poll();
        }
        catch
        {
            // Poll handles its own errors, so this message reports failures of ClearPvp.
            Status.Text = Lang.L("cs464");
        }
    }

    private void Close_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so elements further up do not also act on this mouse press.
        e.Handled = true;
        Close();
    }

    private async void Watch_Click(object sender, RoutedEventArgs e)
    {
        var name = WatchName.Text.Trim();
        if (name.Length == 0) return;
        try
        {
            // The input box is cleared only after the name was added successfully.
            await _service.WatchName(name, true);
            WatchName.Clear();
            await Poll();
        }
        catch
        {
            Status.Text = Lang.L("cs465");
        }
    }

    /// <summary>
    /// Self-test run against a service that returns a fixed data set: it starts the timer so Poll
    /// keeps its results, waits for any running Poll, then checks item counts, the outgoing-hit
    /// filter, the session search and the list rebuild when a session ends; any mismatch throws.
    /// </summary>
    internal async Task SmokeCheck()
    {
        _timer.Start();
        while (_busy) await Task.Delay(10);
        await Poll();
        if (Kills.Items.Count != 1 || Dealt.Items.Count != 1 || Taken.Items.Count != 1 || Watched.Items.Count != 1)
            throw new Exception("PvP service view missing");
        if (Sessions.Items.Count != 1 || Opponents.Items.Count != 1 || Hits.Items.Count != 3 || Chart.Children.Count != 30 || ChartEnd.Text.Length == 0)
            throw new Exception($"PvP sessions view missing: {Sessions.Items.Count} {Opponents.Items.Count} {Hits.Items.Count} {Chart.Children.Count}");
        FilterOut.IsChecked = true;
        if (Hits.Items.Count != 2) throw new Exception("PvP hit filter failed");
        FilterAll.IsChecked = true;
        Search.Text = "zz-nobody";
        if (Sessions.Items.Count != 0) throw new Exception("PvP session search failed");
        Search.Text = "";
        // A session that ends must drop the running badge on its list row.
        var running = (SessionItem)Sessions.Items[0]!;
        // Flips Active and adds a kill so both the flag and the label change, checking that the
        // equality test in ShowSessions notices the change and rebuilds the row.
        ShowSessions(new[] { running.Row with { Active = !running.Row.Active, Kills = running.Row.Kills + 1 } });
        if (Sessions.Items[0] is not SessionItem { Row: not null } stopped || stopped.Row.Active == running.Row.Active || stopped.Label == running.Label)
            throw new Exception("An ended PvP session kept its running list item");
    }

    /// <summary>
    /// ToString returns Label, so the list shows it when no item template is used.
    /// </summary>
    private sealed record SessionItem(string Label, PvpSessionRow Row)
    {
        public override string ToString() => Label;
    }

    private sealed record OpponentItem(PvpOpponentRow Row, ImageSource? ClassIconSource)
    {
        /// <summary>
        /// Shows kills, assists and deaths in that order; Hour shows HourKills plus HourAssists and
        /// is empty when their sum is zero.
        /// </summary>
        public string Kad => $"{Row.Kills} / {Row.Assists} / {Row.Deaths}";
        public string Hour => Row.HourKills + Row.HourAssists > 0 ? $"{Row.HourKills} + {Row.HourAssists}" : "";
    }

    private sealed record HitItem(string Time, string Arrow, string Skill, long Damage, string Marks);
}
