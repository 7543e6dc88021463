/*
 * Shows a character's tracked progress as a stack of small line charts, one each for CP, kinah,
 * engraved, aether energy and pets. The constructor builds a frameless window with a character
 * picker and a range picker, and either picker's SelectionChanged reruns Draw. Draw reads
 * snapshots from ProgressHistory, works out each series' change across the range, and hands points
 * to AddChart. AddChart repaints its canvas whenever the canvas is resized. The Preview methods
 * and CleanupSelfTest build the window over fixture histories.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Is a standalone window that can also be built embedded, in which case it has no drag handle and
/// no close glyph.
/// </summary>
internal sealed class ProgressWindow : Window
{
    private readonly ProgressHistory _history;
    /// <summary>
    /// Holds character keys in the same order as the character combo's items, so a combo index maps
    /// straight to a key here.
    /// </summary>
    private readonly string[] _characterKeys;
    private readonly ComboBox _character = new() { MinWidth = 260, Margin = new Thickness(0, 0, 8, 8) };
    private readonly ComboBox _range = new() { MinWidth = 110, Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _charts = new();

    internal ProgressWindow(ProgressHistory history, IReadOnlyList<FarmSession>? sessions = null,
        FarmSession? active = null, string? activeName = null, int activeServer = 0,
        bool embedded = false)
    {
        _history = history;
        // When no name is passed, the active session's name and server are used, so the picker can
        // preselect the character being farmed.
        if (string.IsNullOrWhiteSpace(activeName) && active is not null)
        {
            activeName = active.CharacterName;
            activeServer = active.CharacterServer;
        }
        _characterKeys = CleanupPetsProgress.CharacterKeys(history.Characters, activeName, activeServer);
        Title = Lang.L("progressTitle");
        Width = 760; Height = 660; MinWidth = 600; MinHeight = 480;
        // Is a borderless, transparent window, so the rounded Border below draws the whole visible
        // frame and background.
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ResizeMode = ResizeMode.CanResizeWithGrip;
        Border shell = new()
        {
            CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 12, 18, 14)
        };
        shell.SetResourceReference(Border.BackgroundProperty, "Back");
        shell.SetResourceReference(Border.BorderBrushProperty, "Line");
        DockPanel content = new(); shell.Child = content; Content = shell;

        DockPanel titleBar = new() { Margin = new Thickness(0, 0, 0, 12), LastChildFill = false };
        if (!embedded)
        {
            WindowDrag.Attach(this, titleBar);
        }
        var close = new TextBlock { Text = "✕", FontSize = 15, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        close.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        // Marks the click as handled before closing, so the title bar's drag handler does not also
        // act on it.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right); if (!embedded) titleBar.Children.Add(close);
        titleBar.Children.Add(new TextBlock
        {
            Text = Lang.L("progressTitle"),
            FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Brush("Ink")
        });
        DockPanel.SetDock(titleBar, Dock.Top); content.Children.Add(titleBar);

        StackPanel filters = new() { Orientation = Orientation.Horizontal };
        _character.ItemsSource = _characterKeys.Select(key =>
        {
            (string name, int server) = CleanupPetsProgress.Identity(key);
            // Shows "name · server" using the known server name, falling back to the raw number,
            // and shows only the name when the server is zero or less.
            return name + (server > 0 ? " · " + (ServerNames.Name(server) ?? server.ToString()) : "");
        }).ToArray();
        // With no keys, a placeholder item is shown and the combo is disabled. Index 0 is then out
        // of range for _characterKeys, so Draw falls through to the empty state.
        if (_characterKeys.Length == 0)
        {
            _character.ItemsSource = new[] { Lang.L("progressCharacterWaiting") };
            _character.IsEnabled = false;
        }
        // The index is set before SelectionChanged is hooked, so this assignment does not trigger
        // a draw. The explicit Draw at the end of the constructor does the first render.
        _character.SelectedIndex = _characterKeys.Length == 0 ? 0
            : CleanupPetsProgress.ActiveIndex(_characterKeys, activeName, activeServer);
        _character.SelectionChanged += (_, _) => Draw();
        _character.SetResourceReference(Control.BackgroundProperty, "Field");
        _character.SetResourceReference(Control.ForegroundProperty, "Ink");
        filters.Children.Add(_character);
        // Range indices are 0 for today, 1 for yesterday, 2 for the last 7 days and 3 for the last
        // 30 days. Draw passes the index to CleanupPetsProgress.Range and uses it to decide on
        // daily grouping.
        _range.ItemsSource = new[] { Lang.L("progressRangeToday"), Lang.L("progressRangeYesterday"), Lang.L("progressLast7"), Lang.L("progressLast30") };
        _range.SelectedIndex = 0;
        _range.SelectionChanged += (_, _) => Draw();
        _range.SetResourceReference(Control.BackgroundProperty, "Field");
        _range.SetResourceReference(Control.ForegroundProperty, "Ink");
        filters.Children.Add(_range);
        DockPanel.SetDock(filters, Dock.Top); content.Children.Add(filters);

        content.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _charts });
        Draw();
    }

    /// <summary>
    /// Resolves the brush once when it is called, so elements coloured this way keep their brush if
    /// the theme changes later. Missing keys fall back to dim gray.
    /// </summary>
    private static Brush Brush(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.DimGray;

    /// <summary>
    /// Rebuilds every chart card from scratch. It runs on each picker change, so _charts must be
    /// cleared first or cards would pile up.
    /// </summary>
    private void Draw()
    {
        _charts.Children.Clear();
        if (_character.SelectedIndex < 0 || _character.SelectedIndex >= _characterKeys.Length)
        {
            EmptyState(); return;
        }
        string key = _characterKeys[_character.SelectedIndex];
        (DateTimeOffset start, DateTimeOffset end) = CleanupPetsProgress.Range(
            _range.SelectedIndex, DateTimeOffset.Now, TimeZoneInfo.Local);
        IReadOnlyList<ProgressSnapshot> values = _history.ForBetween(key, start, end);
        if (values.Count == 0)
        {
            EmptyState(); return;
        }
        // The baseline query can also return snapshots from before the range. The first one
        // earlier than start serves as the "before" value for the change figure.
        ProgressSnapshot? previous = _history.ForBetween(key, start, end, includeBaseline: true)
            .FirstOrDefault(x => x.At < start);
        void AddFor(string title, Func<ProgressSnapshot, double> select)
        {
            // Works out the change as the last value in range minus the baseline, or minus the
            // first in-range value when there is no baseline. For example, a CP baseline of 3100
            // and a last value of 3268 gives +168.
            double todayChange = select(values[^1]) - select(previous ?? values[0]);
            // For the 7- and 30-day ranges, keeps only the last snapshot of each local calendar
            // day, giving one point per day. Today and yesterday plot every snapshot.
            PointValue[] points = (_range.SelectedIndex > 1
                ? values.GroupBy(x => x.At.LocalDateTime.Date).Select(g => g.Last())
                : values).Select(x => new PointValue(x.At.LocalDateTime, select(x))).ToArray();
            AddChart(title, points, todayChange);
        }
        AddFor(Lang.L("progressCp"), x => x.Cp);
        AddFor(Lang.L("progressKinah"), x => x.Kinah);
        AddFor(Lang.L("progressEngraved"), x => x.Engraved);
        AddFor(Lang.L("aetherEnergy"), x => x.Aether);
        AddFor(Lang.L("progressPets"), x => x.Pets);
    }

    /// <summary>
    /// Places a single explanatory card in the chart stack. It is used both when no character is
    /// selected and when the range holds no snapshots.
    /// </summary>
    private void EmptyState()
    {
        Border card = new()
        {
            CornerRadius = new CornerRadius(13), Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(0, 4, 0, 8), BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelSoft");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        StackPanel text = new();
        text.Children.Add(new TextBlock
        {
            Text = Lang.L("progressEmpty"), Foreground = Brush("Ink"), FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = Lang.L("progressTracked"),
            Foreground = Brush("Faint"), FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        card.Child = text;
        _charts.Children.Add(card);
    }

    private void AddChart(string title, PointValue[] points, double todayChange)
    {
        Border card = new()
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 0, 5), BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelSoft");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        // Uses a fixed 185-pixel label column, and the chart canvas takes the remaining width.
        Grid grid = new(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(185) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.Child = grid;
        StackPanel labels = new() { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = title, Foreground = Brush("Dim"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        labels.Children.Add(new TextBlock
        {
            Text = Lang.L("progressRangeChange", todayChange.ToString("+#,0;-#,0;0", Lang.Culture)), Foreground = Brush("Faint"),
            FontSize = 11, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        grid.Children.Add(labels);
        Canvas canvas = new() { Height = 58, ClipToBounds = true };
        Grid.SetColumn(canvas, 1);
        grid.Children.Add(canvas);
        // ActualWidth is still zero before layout, so the first Paint usually exits early. The
        // SizeChanged handler draws the chart once a real width is known and redraws it on every
        // resize.
        canvas.SizeChanged += (_, _) => Paint(canvas, points);
        Paint(canvas, points);
        _charts.Children.Add(card);
    }

    /// <summary>
    /// Shortens axis values, so 2,340,000 becomes "2.3M", 15,400 becomes "15.4k" and 950 stays
    /// "950".
    /// </summary>
    private static string FormatAxis(double value) =>
        Math.Abs(value) >= 1_000_000 ? (value / 1_000_000).ToString("0.#", Lang.Culture) + "M"
        : Math.Abs(value) >= 1_000 ? (value / 1_000).ToString("0.#", Lang.Culture) + "k"
        : value.ToString("0", Lang.Culture);

    private static void Paint(Canvas canvas, PointValue[] points)
    {
        canvas.Children.Clear();
        double width = canvas.ActualWidth;
        // Below 100 pixels there is no room for axis labels plus a plot, so the canvas is left
        // blank.
        if (width < 100) return;
        if (points.Length == 0)
        {
            TextBlock empty = new() { Text = Lang.L("progressNoData"), Foreground = Brush("Faint"), FontSize = 11 };
            Canvas.SetLeft(empty, 48); Canvas.SetTop(empty, 26); canvas.Children.Add(empty);
            return;
        }
        // The left margin leaves room for the value labels and the bottom margin for the date
        // labels. With the 58-pixel canvas, the plot is 34 pixels tall.
        double left = 39, right = 5, top = 5, bottom = 19;
        double plotWidth = Math.Max(1, width - left - right);
        double plotHeight = canvas.Height - top - bottom;
        double min = points.Min(x => x.Value), max = points.Max(x => x.Value);
        // A flat series would make max - min zero and divide by zero below. It is widened by 8% of
        // its magnitude, at least 1, so a constant 3100 spans 2852 to 3348.
        if (Math.Abs(max - min) < .001)
        {
            double padding = Math.Max(1, Math.Abs(max) * .08);
            min -= padding; max += padding;
        }
        else
        {
            // Other series get 12% headroom on each side, so a range of 3100 to 3268 is padded by
            // 20.16 and points do not touch the edges.
            double padding = (max - min) * .12;
            min -= padding; max += padding;
        }
        Brush brush = Brush("Accent");
        // Draws three grid lines at the top, middle and bottom of the plot, at y = 5, 22 and 39.
        // Each is labelled max, midpoint and min, since canvas y grows downward.
        for (int i = 0; i < 3; i++)
        {
            double ratio = i / 2.0;
            double y = top + ratio * plotHeight;
            Line gridLine = new() { X1 = left, X2 = width - right, Y1 = y, Y2 = y, Stroke = Brush("Line"), StrokeThickness = 1, Opacity = .7 };
            canvas.Children.Add(gridLine);
            double value = max - ratio * (max - min);
            TextBlock label = new() { Text = FormatAxis(value), Foreground = Brush("Faint"), FontSize = 9 };
            Canvas.SetLeft(label, 0); Canvas.SetTop(label, y - 7);
            canvas.Children.Add(label);
        }
        PointCollection line = new();
        for (int i = 0; i < points.Length; i++)
        {
            // Spreads points evenly across the plot width by index, not by timestamp. A single
            // point is centred.
            double x = points.Length == 1 ? left + plotWidth / 2 : left + plotWidth * i / (points.Length - 1.0);
            double y = top + plotHeight * (max - points[i].Value) / (max - min);
            line.Add(new Point(x, y));
        }
        // Closes the line into a polygon by dropping to the plot bottom at the last and first x,
        // giving the shaded area under the curve.
        PointCollection area = new(line) { new Point(line[^1].X, top + plotHeight), new Point(line[0].X, top + plotHeight) };
        Polygon fill = new() { Points = area, Fill = brush, Opacity = .17, StrokeThickness = 0 };
        canvas.Children.Add(fill);
        canvas.Children.Add(new Polyline { Points = line, Stroke = brush, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round });
        int labels = Math.Min(5, points.Length);
        for (int i = 0; i < labels; i++)
        {
            // Picks up to five evenly spaced indices, using Math.Round's round-half-to-even rule.
            // For seven points, i * 6 / 4 gives 0, 1.5, 3, 4.5 and 6, which become indices 0, 2,
            // 3, 4 and 6.
            int index = labels == 1 ? 0 : (int)Math.Round(i * (points.Length - 1.0) / (labels - 1));
            double x = points.Length == 1 ? left + plotWidth / 2 : left + plotWidth * index / (points.Length - 1.0);
            // When every point falls on one date, the labels show times. Otherwise they show day
            // and month.
            bool sameDay = points[0].Date.Date == points[^1].Date.Date;
            TextBlock label = new()
            {
                Text = points[index].Date.ToString(sameDay ? "HH:mm" : "dd.MM", Lang.Culture),
                Foreground = Brush("Faint"), FontSize = 9
            };
            // Clamps the label so it neither overlaps the value-label margin nor runs past the
            // right edge.
            Canvas.SetLeft(label, Math.Clamp(x - 15, left, width - 35));
            Canvas.SetTop(label, top + plotHeight + 2); canvas.Children.Add(label);
        }
        // Dots are added last so they sit above the line and fill. The 3.5 offset centres each
        // 7-pixel dot on its point.
        for (int i = 0; i < points.Length; i++)
        {
            Point point = line[i];
            Ellipse dot = new()
            {
                Width = 7, Height = 7, Fill = brush, Stroke = Brush("Back"), StrokeThickness = 1,
                ToolTip = points[i].Date.ToString("g", Lang.Culture) + "\n" + points[i].Value.ToString("N0", Lang.Culture)
            };
            Canvas.SetLeft(dot, point.X - 3.5); Canvas.SetTop(dot, point.Y - 3.5);
            canvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Preview builds a ProgressWindow, so the cast back from Window always succeeds.
    /// </summary>
    internal static ProgressWindow PreviewEmbedded() => (ProgressWindow)Preview(embedded: true);

    internal static Window Preview(bool embedded = false)
    {
        ProgressHistory history = ProgressHistory.Fixture([]);
        // Writes one snapshot per day from six days ago up to now, oldest first, with values that
        // rise each day, so the 7-day range shows a rising line.
        for (int day = 6; day >= 0; day--)
        {
            history.Snapshot("Ainura", 2302, 3100 + (6 - day) * 28,
                1_000_000 + (uint)(6 - day) * 25_000u, 120_000 + (uint)(6 - day) * 500u,
                640 + (uint)(6 - day) * 15, 24 - day, DateTimeOffset.Now.AddDays(-day));
        }
        return new ProgressWindow(history, activeName: "Ainura", activeServer: 2302, embedded: embedded) { ShowActivated = false };
    }

    internal static Window PreviewEmpty() =>
        new ProgressWindow(ProgressHistory.Fixture([]))
        {
            ShowActivated = false
        };

    /// <summary>
    /// Builds a window over four fixture rows for one name: server 0, server 2301, and server 2302
    /// both just after today's start and one hour before it. It throws if the rendered state
    /// differs from what it expects.
    /// </summary>
    internal static void CleanupSelfTest()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        DateTimeOffset today = CleanupPetsProgress.Range(0, now, TimeZoneInfo.Local).Start;
        ProgressWindow window = new(ProgressHistory.Fixture([
            new("Rew", 0, today.AddMinutes(1), 0, 0, 0, 0, 0),
            new("Rew", 2301, today.AddMinutes(1), 100, 10, 1, 1, 1),
            new("Rew", 2302, today.AddMinutes(1), 200, 20, 2, 2, 2),
            new("Rew", 2302, today.AddHours(-1), 190, 18, 2, 2, 2)
        ]), activeName: "Rew", activeServer: 2302);
        try
        {
            // Expects exactly two character keys, so the server-0 row gets no key of its own. It
            // also expects the exact active key preselected, the Today range, four range options
            // and five chart cards.
            if (window._characterKeys.Length != 2
                || window._characterKeys[window._character.SelectedIndex] != "Rew|2302"
                || window._range.SelectedIndex != 0 || window._range.Items.Count != 4
                || window._charts.Children.Count != 5)
            {
                throw new InvalidOperationException("Progress default character/server/today regression");
            }
            // Setting SelectedIndex raises SelectionChanged and redraws at once. The 2302 snapshot
            // from an hour before today's start should then fill yesterday's charts.
            window._range.SelectedIndex = 1;
            if (window._charts.Children.Count != 5)
            {
                throw new InvalidOperationException("Yesterday progress was not loaded");
            }
            window._range.SelectedIndex = 0;
            window._character.SelectedIndex = Array.IndexOf(window._characterKeys, "Rew|2301");
            if (window._charts.Children.Count != 5)
            {
                throw new InvalidOperationException("Confirmed different-server profile was lost");
            }
            Console.WriteLine("Cleanup progress view PASSED: exact active server selected, provisional duplicate hidden, default Today, four ranges, yesterday retained");
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Date holds local time taken from the snapshot's timestamp, and it drives both axis labels
    /// and tooltips.
    /// </summary>
    private sealed record PointValue(DateTime Date, double Value);
}
