/*
 * Builds a borderless, topmost window that shows two fights side by side in a four-column grid:
 * the metric, fight A, fight B, and the difference B minus A. Each metric row uses the self
 * player's figures from the fight's DpsState when it has them, and otherwise falls back to the
 * DpsFight summary. All cells are placed through one running index, split into row and column by
 * dividing by four, so a cell's index is always row * 4 + column. A final score row is created
 * collapsed, and LoadScoresAsync fills it in later on the window's dispatcher.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDropTracker.Services;

namespace AionDropTracker
{
    internal sealed class FightCompareWindow : Window
    {
        /// <summary>
        /// Builds a sample window from two in-memory fights, one started a day ago and one fifteen
        /// minutes ago, without touching any real data source.
        /// </summary>
        internal static Window Preview()
        {
            double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            DpsPlayer first = new(1, "Kestrin", null, "Ranger", true, false, 4_120_000, 24_970, .41, 210, .36, 9_000, null, null, 0, 0, 0, .25, null);
            DpsPlayer second = new(1, "Kestrin", null, "Ranger", true, false, 3_900_000, 18_396, .45, 190, .31, 8_700, null, null, 0, 0, 0, .19, null);
            DpsState stateFirst = new("a", false, null, 165, null, 10_030_000, new[] { first }, null, false, null, null);
            DpsState stateSecond = new("b", false, null, 212, null, 8_670_000, new[] { second }, null, false, null, null);
            return new FightCompareWindow((new DpsFight("a", now - 86_400, 165, "Bakarma", true, 10_030_000, first.Dps, first.Share, null), stateFirst), (new DpsFight("b", now - 900, 212, "Bakarma", true, 8_670_000, second.Dps, second.Share, null), stateSecond));
        }

        internal FightCompareWindow((DpsFight Fight, DpsState? State) a, (DpsFight Fight, DpsState? State) b)
        {
            Title = Lang.L("fhCompare");
            Width = 820; Height = 500; MinWidth = 680; MinHeight = 420;
            ResizeMode = ResizeMode.CanResize; WindowStyle = WindowStyle.None;
            AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(18), Background = Brush("Back"), BorderBrush = Brush("Line") };
            var panel = new DockPanel();
            root.Child = panel; Content = root;

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            WindowDrag.Attach(this, header);
            var close = new TextBlock { Text = "×", FontSize = 19, Foreground = Brush("Faint"), Cursor = Cursors.Hand, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
            close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
            header.Children.Add(new TextBlock { Text = Lang.L("fhCompare"), FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = Brush("Ink"), VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            string nameA = a.Fight.Target ?? Lang.L("cs043"), nameB = b.Fight.Target ?? Lang.L("cs043");
            string dateA = FightDate(a.Fight.StartedAt), dateB = FightDate(b.Fight.StartedAt);
            Cell(grid, 0, Lang.L("fhMetric"), true, "Ink"); Cell(grid, 1, Lang.L("fhCompareColumn", $"A · {dateA}", nameA), true, "Ink"); Cell(grid, 2, Lang.L("fhCompareColumn", $"B · {dateB}", nameB), true, "Ink"); Cell(grid, 3, Lang.L("fhDifference"), true, "Ink");
            // The self player is the first one flagged IsSelf. If State is null or no player is
            // flagged, DPS and share fall back to the fight-level SelfDps and SelfShare. Crit and
            // back rates have no fallback and show a dash.
            var ownA = a.State?.Players.FirstOrDefault(p => p.IsSelf);
            var ownB = b.State?.Players.FirstOrDefault(p => p.IsSelf);
            var rows = new[]
            {
                ("fhMyDps", ownA?.Dps ?? a.Fight.SelfDps, ownB?.Dps ?? b.Fight.SelfDps, false),
                ("fhCritPercent", ownA?.CritRate, ownB?.CritRate, false),
                ("fhBackPercent", ownA?.BackRate, ownB?.BackRate, false),
                ("fhContribution", ownA?.Share ?? a.Fight.SelfShare, ownB?.Share ?? b.Fight.SelfShare, false),
                ("fhGroupDps", a.Fight.DurationSec > 0 ? a.Fight.TotalDamage / a.Fight.DurationSec : null, b.Fight.DurationSec > 0 ? b.Fight.TotalDamage / b.Fight.DurationSec : null, false),
                ("fhDuration", a.Fight.DurationSec, b.Fight.DurationSec, true)
            };
            // Grid row 0 holds the headers, so metric r sits in grid row r + 1. For example, r = 0
            // uses cell indices 4, 5, 6 and 7.
            for (int r = 0; r < rows.Length; r++)
            {
                (string key, double? left, double? right, bool lowerBetter) = rows[r]; int row = r + 1;
                Cell(grid, row * 4, Lang.L(key), false, "Ink"); Cell(grid, row * 4 + 1, Format(key, left), false, "Ink"); Cell(grid, row * 4 + 2, Format(key, right), false, "Ink");
                // The delta is right minus left, so a positive sign means fight B is higher. Rates
                // are stored as fractions and scaled to percentage points, so 0.41 against 0.45
                // gives +4.0. A missing side gives a dash.
                string delta = left is { } l && right is { } rr ? key switch
                {
                    "fhCritPercent" or "fhBackPercent" or "fhContribution" => ((rr - l) * 100).ToString("+0.0;-0.0;0.0", Lang.Culture) + Lang.L("fhPercentagePoints"),
                    "fhDuration" => FormatDeltaDuration(rr - l),
                    _ => (rr - l).ToString("+#,##0;-#,##0;0", Lang.Culture)
                } : "—";
                // Only duration counts as better when lower. In the preview, 165 s against 212 s
                // is a 47 s increase, which is marked Bad.
                bool better = left is { } lv && right is { } rv && (lowerBetter ? rv < lv : rv > lv);
                // Equal values, including both being null, are shown in the Faint colour rather
                // than Good or Bad.
                Cell(grid, row * 4 + 3, delta, false, left == right ? "Faint" : better ? "Good" : "Bad");
            }
            // score row (filled asynchronously)
            int scoreRow = rows.Length + 1;
            // With six metrics the score row is grid row 7, which uses cell indices 28 to 31.
            _scoreLabel = Cell(grid, scoreRow * 4, Lang.L("fhFightScore"));
            _scoreA = Cell(grid, scoreRow * 4 + 1, "—");
            _scoreB = Cell(grid, scoreRow * 4 + 2, "—");
            _scoreDelta = Cell(grid, scoreRow * 4 + 3, "—");
            foreach (var sc in new[] { _scoreLabel, _scoreA, _scoreB, _scoreDelta }) sc.Visibility = Visibility.Collapsed;
            // Started without awaiting, so the window can open before the scores arrive. The score
            // cells must already exist before this call.
            _ = LoadScoresAsync(a, b);
            // Adds rows.Length + 2 fixed 54-pixel rows: the header, one for each metric, and the
            // score row.
            for (int row = 0; row <= rows.Length + 1; row++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            panel.Children.Add(new System.Windows.Controls.ScrollViewer { Content = grid });
        }

        // ---------- comparison score ----------
        private readonly Border _scoreLabel = null!;
        /// <summary>
        /// These score cells are assigned once in the constructor and later read by LoadScoresAsync
        /// to show or fill the score row.
        /// </summary>
        private readonly Border _scoreA = null!;
        private readonly Border _scoreB = null!;
        private readonly Border _scoreDelta = null!;

        /// <summary>
        /// Splits the index into a row and a column. For example, 29 maps to row 7, column 1.
        /// Header cells wrap their text, while body cells stay on one line and end in an ellipsis
        /// when cut off.
        /// </summary>
        private Border Cell(Grid grid, int index, string text, bool header = false, string color = "Ink")
        {
            int row = index / 4, col = index % 4;
            var border = new Border { Padding = new Thickness(8), Margin = new Thickness(2), CornerRadius = new CornerRadius(8), Background = header ? Brush("PanelSoft") : Brush("Field") };
            var tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontSize = header ? 12.5 : 13, FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Brush(color), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = header ? TextWrapping.Wrap : TextWrapping.NoWrap };
            border.Child = tb; Grid.SetRow(border, row); Grid.SetColumn(border, col); grid.Children.Add(border);
            return border;
        }

        private static string FightDate(double timestamp)
        {
            if (timestamp <= 0) return "—";
            // Values above 100,000,000,000 are taken as Unix milliseconds. Smaller ones are taken
            // as seconds and multiplied by 1000; a seconds timestamp near 1,700,000,000 falls in
            // this group.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(timestamp * (timestamp > 100_000_000_000 ? 1 : 1000))).ToLocalTime().ToString("dd.MM.yy HH:mm", Lang.Culture);
        }

        private static string FormatDeltaDuration(double seconds)
        {
            // The sign is handled separately, so the time is built from the magnitude.
            var time = TimeSpan.FromSeconds(Math.Abs(seconds));
            // Minutes are the whole TotalMinutes, so 47 gives "+0:47" and 3725 gives "62:05".
            // Negative values use the Unicode minus sign, and zero gets no sign.
            return $"{(seconds > 0 ? "+" : seconds < 0 ? "−" : "")}{(int)time.TotalMinutes}:{time.Seconds:00}";
        }

        /// <summary>
        /// Rates use the culture's P1 percent format, so 0.41 becomes 41.0 with a percent sign.
        /// Duration prints the minutes component and seconds, so 165 becomes 2:45. Everything else
        /// gets thousands separators with no decimals.
        /// </summary>
        private static string Format(string key, double? value) => value is not { } v ? "—" : key switch
        {
            "fhCritPercent" or "fhBackPercent" or "fhContribution" => v.ToString("P1", Lang.Culture),
            "fhDuration" => TimeSpan.FromSeconds(v).ToString(@"m\:ss"),
            _ => v.ToString("N0", Lang.Culture)
        };

        /// <summary>
        /// If the key is not found, or the resource is not a Brush, DimGray is used instead.
        /// </summary>
        private static Brush Brush(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.DimGray;

        private async Task LoadScoresAsync((DpsFight Fight, DpsState? State) a, (DpsFight Fight, DpsState? State) b)
        {
            var ownA = a.State?.Players.FirstOrDefault(p => p.IsSelf);
            var ownB = b.State?.Players.FirstOrDefault(p => p.IsSelf);
            // If neither fight has a self player, there is nothing to score and the score row
            // stays collapsed.
            if (ownA is null && ownB is null) return;

            string? classA, classB;
            FightScore?[] results;
            if (App.Smoke)
            {
                // Preview only: fills the score rows with sample values.
                _scoreLabel.Visibility = _scoreA.Visibility = _scoreB.Visibility = _scoreDelta.Visibility = Visibility.Visible;
                if (_scoreA.Child is TextBlock scoreA) { scoreA.Text = Lang.L("fightScoreLabel", 82, 24); scoreA.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FightInsights.TierColor("purple"))); }
                if (_scoreB.Child is TextBlock scoreB) { scoreB.Text = Lang.L("fightScoreLabel", 72, 26); scoreB.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FightInsights.TierColor("blue"))); }
                if (_scoreDelta.Child is TextBlock delta) { delta.Text = "−10"; delta.Foreground = Brush("Bad"); }
                return;
            }
            // The class is normalised from both the class id and the class name before it is used
            // as a lookup key.
            classA = ownA is null ? null : DpsTab.NormalizeClass(ownA.ClassId, ownA.ClassName);
            classB = ownB is null ? null : DpsTab.NormalizeClass(ownB.ClassId, ownB.ClassName);
            // The target key is the NPC id as text when the state has one, then the fight's target
            // name, then the shared fallback label.
            var taskA = ownA is null ? Task.FromResult<FightScore?>(null)
                : FightInsights.CachedScore((a.State?.Target?.NpcId)?.ToString() ?? a.Fight.Target ?? Lang.L("cs043"), classA, ownA.Dps);
            var taskB = ownB is null ? Task.FromResult<FightScore?>(null)
                : FightInsights.CachedScore((b.State?.Target?.NpcId)?.ToString() ?? b.Fight.Target ?? Lang.L("cs043"), classB, ownB.Dps);
            // Both lookups run at once. A side with no self player resolves straight away to null.
            results = await Task.WhenAll(taskA, taskB);
            // If neither lookup produced a score, the score row stays hidden.
            if (results.All(x => x is null)) return;
            // The cell updates are sent through the window's Dispatcher, so they run on its UI
            // thread wherever the await resumed.
            await Dispatcher.InvokeAsync(() =>
            {
                _scoreLabel.Visibility = Visibility.Visible;
                ApplyScoreCell(_scoreA, results[0]);
                ApplyScoreCell(_scoreB, results[1]);
                // The difference is shown only when both scores exist. It is B's percentile minus
                // A's, so 72 against 82 gives -10.
                _scoreDelta.Visibility = results[0] is not null && results[1] is not null ? Visibility.Visible : Visibility.Collapsed;
                if (_scoreDelta.Child is TextBlock d)
                    d.Text = results[0] is null || results[1] is null ? "—"
                             : (results[1]!.Percentile - results[0]!.Percentile).ToString("+#;-#;0", Lang.Culture);
            });
        }

        internal static void ApplyScoreCell(Border cell, FightScore? score)
        {
            // A null score collapses the cell. A cell whose child is not a TextBlock is made
            // visible but left unchanged.
            cell.Visibility = score is null ? Visibility.Collapsed : Visibility.Visible;
            if (score is null || cell.Child is not TextBlock tb) return;
            tb.Text = Lang.L("fightScoreLabel", score.Percentile, score.Samples);
            // When TierColor returns null, the cell keeps its current foreground.
            string? color = FightInsights.TierColor(score.Tier);
            if (color != null)
                tb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
    }
}
