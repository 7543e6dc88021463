/*
 * Renders the current farm session's loot as a WPF panel. It shows what each item gained above its
 * base count, grouped by source or merged per item, with pinned items showing bag counts and
 * currencies in a separate footer under a kinah value row. Update stores the session, bag counts
 * and login counter, then calls Draw. Draw builds lines with Items, passes them to TrackGains to
 * find increases since the last tick, splits them with Groups and builds a signature string. It
 * rebuilds every child only when that signature changes or a redraw is forced. Only _list is a
 * child of this panel; the value row and footer are handed to the host through Top and Bottom. Pin
 * clicks and icon arrivals force redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using AionDropTracker.Services;

namespace AionDropTracker
{
    internal sealed class LootView : StackPanel
    {
        /// <summary>
        /// How long a "+N" stays fully visible, and the window in which further increases for the
        /// same key add into one figure; after it the label fades over FadeSeconds.
        /// </summary>
        private const double GainSeconds = 4;
        /// <summary>
        /// Entries older than GainSeconds plus this are no longer shown and are pruned in
        /// TrackGains.
        /// </summary>
        private const double FadeSeconds = 1.0;
        private const double RowHeight = 26;
        private const double IconSize = 22;
        private const double NameSize = 14;
        private const double MetaSize = 11.5;
        private const double CountSize = 15;
        private const double CaptionSize = 11;
        private const double ValueSize = 14;
        private const double CurrencyIcon = 20;
        private const double CurrencySize = 14;
        /// <summary>
        /// Side of each grid-layout tile, and of the icon inside it.
        /// </summary>
        private const double CellSize = 36;

        private readonly OverlaySettings _settings;
        private readonly Action _save;
        private readonly ClientNames _names;
        private readonly Icons? _icons;
        /// <summary>
        /// Kinah price of one unit by item id; Items multiplies it by the gained count.
        /// </summary>
        private readonly Func<int, long> _price;
        private FarmSession? _session;
        /// <summary>
        /// Bag quantities by item id; null before the first Update.
        /// </summary>
        private IReadOnlyDictionary<int, long>? _owned;
        /// <summary>
        /// Identity of session, loot start and gather-only filter that the gain counters belong to;
        /// when it changes TrackGains resets them all.
        /// </summary>
        private string _baseline = "";
        /// <summary>
        /// Per-item gained count at the previous tick, summed across sources, used to compute
        /// deltas.
        /// </summary>
        private readonly Dictionary<int, long> _last = [];
        /// <summary>
        /// Owned count of each pinned item at the previous tick; an item missing here records a
        /// count but reports no gain.
        /// </summary>
        private readonly Dictionary<int, long> _lastOwned = [];
        /// <summary>
        /// Keys are "i" plus id for loot counts and "p" plus id for pinned bag counts. Gain is the
        /// amount accumulated, Seq a unique number from _gainId, and At the time of the latest
        /// increase.
        /// </summary>
        private readonly Dictionary<string, (long Gain, int Seq, DateTime At)> _gains = [];
        /// <summary>
        /// Seq numbers whose shine already played, so later rebuilds don't replay it.
        /// </summary>
        private readonly HashSet<int> _shone = [];
        private int _gainId;
        /// <summary>
        /// Login counter passed to Update; a change means the bag belongs to another login, so old
        /// pinned counts are discarded.
        /// </summary>
        private int _logins;
        /// <summary>
        /// LastChildFill is off so the per-hour text, added last with Dock.Right, stays at the
        /// right edge instead of taking the remaining space.
        /// </summary>
        private readonly DockPanel _valueRow = new() { Margin = new Thickness(2, 0, 2, 6), LastChildFill = false };
        private readonly StackPanel _list = new();
        private readonly WrapPanel _footer = new() { Margin = new Thickness(2, 6, 0, 0) };
        private readonly Border _footerBox = new() { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 4, 0, 0) };
        /// <summary>
        /// Collapses a burst of icon arrivals into one queued redraw.
        /// </summary>
        private bool _iconRedrawQueued;
        /// <summary>
        /// Signature of the state last rendered; Draw skips rebuilding when it matches, and
        /// clearing it makes the next Draw rebuild.
        /// </summary>
        private string _drawn = "";
        /// <summary>
        /// Login counter that _lastOwned was recorded under; it starts at -1 so it differs from the
        /// default logins of 0 on the first comparison.
        /// </summary>
        private int _ownedLogins = -1;

        /// <summary>
        /// True until a draw finds any item, currency or pin.
        /// </summary>
        internal bool Empty { get; private set; } = true;
        /// <summary>The kinah value the value row shows, as of the last rebuild.</summary>
        internal long Value { get; private set; }

        /// <summary>
        /// The handler is attached on Loaded and detached on Unloaded, so icons only reach the view
        /// while it is in the visual tree.
        /// </summary>
        internal LootView(OverlaySettings settings, ClientNames names, Icons? icons, Func<int, long> price, Action save)
        {
            _settings = settings;
            _names = names;
            _icons = icons;
            _price = price;
            _save = save;
            Children.Add(_list);
            _footerBox.Child = _footer;
            // A resource reference follows theme changes, unlike a brush copied once.
            _footerBox.SetResourceReference(Border.BorderBrushProperty, "Line");
            if (_icons is not null)
            {
                Loaded += (_, _) => _icons.Arrived += IconArrived;
                Unloaded += (_, _) => _icons.Arrived -= IconArrived;
            }
        }

        private void IconArrived(int id)
        {
            // Icons for items that are neither pinned nor in the session loot are ignored, as are
            // arrivals while a redraw is already queued.
            if (_iconRedrawQueued || (!_settings.LootPinned.Contains(id) && _session?.Loot.Any(l => l.ItemId == id) != true)) return;
            _iconRedrawQueued = true;
            // Background priority lets further arrivals land before the one redraw runs. Force is
            // needed because icons are not part of the signature, so an unforced draw would be
            // skipped.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _iconRedrawQueued = false;
                // The view may have been unloaded before the queued work runs.
                if (IsLoaded) Draw(force: true);
            });
        }

        /// <summary>
        /// Draws at once; logins lets TrackGains tell a switched account from a real change in bag
        /// counts.
        /// </summary>
        internal void Update(FarmSession? session, IReadOnlyDictionary<int, long> owned, int logins = 0)
        {
            _session = session;
            _owned = owned;
            _logins = logins;
            Draw();
        }

        /// <summary>
        /// Does not draw; the next Update rebuilds even if nothing changed.
        /// </summary>
        internal void Invalidate() => _drawn = "";

        /// <summary>
        /// Neither element is a child of this panel; the host places them.
        /// </summary>
        internal FrameworkElement Top => _valueRow;
        internal FrameworkElement Bottom => _footerBox;

        /// <summary>
        /// Counts children by element type. Grid children are list-layout rows, pinned rows
        /// included. DockPanel children are the captions. The WrapPanels of the grid layout count
        /// in neither. Cells counts the currency footer.
        /// </summary>
        internal (int Items, int Pinned, int Cells, bool Empty) Shown =>
            (_list.Children.OfType<Grid>().Count(), _list.Children.OfType<DockPanel>().Count(), _footer.Children.Count, Empty);

        private static bool IsCurrency(int id) => FarmSession.IsCurrency(id);

        /// <summary>
        /// Null until LootSeconds reaches 60, so per-hour figures appear only after a minute; for
        /// example 1800 s gives 0.5 h.
        /// </summary>
        private double? Hours => _session is { LootSeconds: >= 60 } s ? s.LootSeconds / 3600.0 : null;

        /// <summary>
        /// One line per loot entry for the amount above its Base. Entries at or below Base, ids
        /// rejected by IsLootItem and, with gather-only on, non-gather sources are dropped.
        /// Example: Count 50, Base 20, price 100 over 0.5 h gives Count 30, Value 3000, PerHour 60.
        /// The same item can yield one line per source, and lines are sorted by count, largest
        /// first.
        /// </summary>
        private List<Line> Items()
        {
            if (_session is null) return [];
            var hours = Hours;
            return _session.Loot
                .Where(l => l.Count > l.Base && FarmSession.IsLootItem(l.ItemId) && (!_settings.LootGatherOnly || l.Source == "gather"))
                .Select(l => new { l, Count = l.Count - l.Base })
                .Select(l => new Line(l.l.ItemId, l.l.Source, l.Count, _price(l.l.ItemId) * l.Count, hours is > 0 ? l.Count / hours : null))
                .OrderByDescending(l => l.Count)
                .ToList();
        }

        /// <summary>
        /// Block order in grouped mode; lines whose source is not listed here are not shown in that
        /// mode.
        /// </summary>
        private static readonly string[] Sources = ["gather", "drop", "box", "quest", "other"];

        /// Every item falls into exactly one block; pinned ones have left.
        private List<(string Source, List<Line> Items)> Groups(List<Line> items)
        {
            // Pinned items are drawn in their own section, so they are left out of every block.
            var rest = items.Where(i => !_settings.LootPinned.Contains(i.Item)).ToList();
            // With grouping off, an item's lines are merged: counts and values summed, the first
            // line's source kept (it picks the bar tint), and per-hour summed only when every part
            // has one.
            if (_settings.LootGroup == "none")
            {
                var all = rest.GroupBy(i => i.Item)
                    .Select(g => new Line(g.Key, g.First().Source, g.Sum(x => x.Count), g.Sum(x => x.Value),
                        g.All(x => x.PerHour is not null) ? g.Sum(x => x.PerHour) : null))
                    .OrderByDescending(l => l.Count).ToList();
                // A single "all" block, which Draw shows without a caption.
                return all.Count > 0 ? [("all", all)] : [];
            }
            // One block per source in Sources order, with empty blocks dropped; lines keep the
            // count order from Items.
            return Sources.Select(s => (s, rest.Where(i => i.Source == s).ToList())).Where(g => g.Item2.Count > 0).ToList();
        }

        /// What came in since the last tick; a fresh session's income is first,
        /// where there is no baseline yet, so it waits for the next one.
        private void TrackGains(List<Line> items)
        {
            // A change of session, loot start or gather filter makes old counts incomparable, so
            // this key starts a new baseline.
            var key = $"{_session?.SessionKey}|{_session?.LootFrom}|{_settings.LootGatherOnly}";
            // Counts are summed over sources, so gains are tracked per item rather than per line.
            var counts = items.GroupBy(i => i.Item).ToDictionary(g => g.Key, g => g.Sum(x => x.Count));
            // Bag counts of pinned ids, 0 for ids not in the bag; empty when there is no bag data.
            var own = _owned is null ? [] : _settings.LootPinned.ToDictionary(id => id, id => _owned.GetValueOrDefault(id));
            var now = DateTime.UtcNow;
            // Adds a positive delta to a gain still inside GainSeconds, or else starts a new
            // figure, with a new Seq either way. Example: +3 at 0 s then +2 at 2 s shows +5; +2 at
            // 5 s shows +2.
            void Note(string key, long delta)
            {
                if (delta <= 0) return;
                var had = _gains.TryGetValue(key, out var g) && (now - g.At).TotalSeconds < GainSeconds ? g.Gain : 0;
                _gains[key] = (had + delta, ++_gainId, now);
            }
            // On a new baseline, current counts are only recorded, so totals already present are
            // not shown as income.
            if (key != _baseline)
            {
                _baseline = key;
                _gains.Clear();
                _shone.Clear();
                _last.Clear();
                foreach (var (id, n) in counts) _last[id] = n;
                _lastOwned.Clear();
                foreach (var (id, n) in own) _lastOwned[id] = n;
                return;
            }
            // Note ignores zero and drops, but _last still takes the new value so a later rise
            // counts from it.
            foreach (var (id, n) in counts)
            {
                Note("i" + id, n - _last.GetValueOrDefault(id));
                _last[id] = n;
            }
            // Without bag data or after a login change, old pinned counts are dropped; the loop
            // below then only records, and the next tick compares.
            if (_owned is null || _ownedLogins != _logins)
            {
                _lastOwned.Clear(); // a different account's bag, not a gain
                _ownedLogins = _logins;
            }
            foreach (var (id, n) in own)
            {
                if (_lastOwned.TryGetValue(id, out var before)) Note("p" + id, n - before);
                _lastOwned[id] = n;
            }
            // Prunes entries past hold plus fade; the keys are copied to an array first because
            // removing while enumerating the dictionary would throw.
            foreach (var k in _gains.Where(g => (now - g.Value.At).TotalSeconds >= FadeSeconds + GainSeconds).Select(g => g.Key).ToArray())
                _gains.Remove(k);
        }

        /// <summary>
        /// Computes everything first, then rebuilds the value row, the list and the footer from
        /// scratch unless the signature is unchanged.
        /// </summary>
        private void Draw(bool force = false)
        {
            var items = Items();
            TrackGains(items);
            var groups = Groups(items);
            // Every pinned id gets an entry whether or not it dropped; Count and Value sum its
            // filtered lines over sources, and Owned is null without bag data.
            var pinned = _settings.LootPinned.Select(id =>
            {
                var own = items.Where(i => i.Item == id).ToList();
                return (Item: id, Owned: _owned?.GetValueOrDefault(id), Count: own.Sum(l => l.Count), Value: own.Sum(l => l.Value));
            }).ToList();
            // Read from the raw session loot rather than Items, so the gather-only filter does not
            // apply; amounts above Base are summed over sources per id.
            var currency = (_session?.Loot ?? [])
                .Where(l => IsCurrency(l.ItemId) && l.Count > l.Base)
                .GroupBy(l => l.ItemId)
                .Select(g => (Item: g.Key, Count: g.Sum(x => x.Count - x.Base)))
                .OrderByDescending(c => c.Count).ToList();
            // Includes pinned items' lines, which Groups leaves out of the blocks.
            var grand = items.Sum(i => i.Value);
            // Signature of everything rendered. Gain Seq numbers make each new gain force a
            // rebuild. The loot time is rounded to minutes, so rate text refreshes about once a
            // minute rather than on every tick.
            var sheet = string.Join(";", items.Select(i => $"{i.Item}:{i.Source}:{i.Count}:{i.Value}:{_owned?.GetValueOrDefault(i.Item)}"))
                        + "|" + string.Join(",", pinned.Select(p => $"{p.Item}:{p.Owned}:{p.Count}"))
                        + "|" + string.Join(",", currency.Select(c => $"{c.Item}:{c.Count}"))
                        + "|" + string.Join(",", _gains.Select(g => $"{g.Key}:{g.Value.Seq}"))
                        + $"|{_settings.LootLayout}|{_settings.LootGroup}|{_settings.LootPerHour}|{_settings.LootGatherOnly}|{(Hours is { } hrs ? System.Math.Round(hrs * 60) : -1)}|{_session is not null}";
            // Forced draws come from icon arrivals and pin toggles, whose effects the signature
            // does not capture.
            if (!force && sheet == _drawn) return;
            _drawn = sheet;
            var empty = Empty = items.Count == 0 && currency.Count == 0 && pinned.Count == 0;
            Value = grand;

            _valueRow.Children.Clear();
            // Hidden when there is nothing to show or the total is zero, as when no gained item
            // has a price.
            _valueRow.Visibility = !empty && grand > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (grand > 0)
            {
                var big = new Run(Short(grand)) { FontWeight = FontWeights.Bold };
                big.SetResourceReference(TextElement.ForegroundProperty, "Ink");
                var value = new TextBlock { FontSize = ValueSize, ToolTip = Lang.L("lootValueHint") };
                value.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
                value.Inlines.Add("≈ "); value.Inlines.Add(big); value.Inlines.Add(" " + Lang.L("lootKinah"));
                _valueRow.Children.Add(value);
                // The hourly value only appears after a minute of loot time.
                if (Hours is { } h)
                {
                    // Example: 120,000 over 0.5 h gives 240,000 per hour, shown through Short.
                    var rate = Text(Lang.L("lootPerHourValue", Short((long)(grand / h))), 13, "Dim");
                    DockPanel.SetDock(rate, Dock.Right);
                    _valueRow.Children.Add(rate);
                }
            }

            _list.Children.Clear();
            // "grid" shows tiles; any other layout value shows rows.
            var grid = _settings.LootLayout == "grid";
            if (pinned.Count > 0)
            {
                // The "Pinned" caption is only added when other blocks follow; it is always first,
                // so it has no top margin.
                if (groups.Count > 0) _list.Children.Add(Caption(Lang.L("lootPinned"), null, true));
                if (grid)
                {
                    var w = Cells();
                    // Tiles show the bag count, or a dash without bag data; the tooltip adds the
                    // session's hourly gain.
                    foreach (var p in pinned) w.Children.Add(Cell(p.Item, p.Owned?.ToString("N0", Lang.Culture) ?? "—", Gained("p" + p.Item), Tip(p.Item, PinRate(p.Count))));
                    _list.Children.Add(w);
                }
                else foreach (var p in pinned)
                        _list.Children.Add(Row(p.Item, "pin", 0.0, PinRate(p.Count), p.Owned?.ToString("N0", Lang.Culture) ?? "—", Gained("p" + p.Item)));
            }
            // Bars are scaled to the largest unpinned count, with a floor of 1; counts 46 and 31
            // give fills of 1.0 and about 0.67.
            var max = Math.Max(1L, groups.SelectMany(g => g.Items).Select(i => i.Count).DefaultIfEmpty(1).Max());
            foreach (var (source, items2) in groups)
            {
                if (source != "all")
                {
                    var n = items2.Sum(l => l.Count).ToString("N0", Lang.Culture);
                    var v = items2.Sum(l => l.Value);
                    // Caption text is the source label, the block's total count and, when above
                    // zero, its value; it gets no top margin only when nothing precedes it.
                    _list.Children.Add(Caption(Lang.L("lootSrc" + source), n + (v > 0 ? " · " + Short(v) : ""), _list.Children.Count == 0));
                }
                if (grid)
                {
                    var w = Cells();
                    foreach (var l in items2)
                        w.Children.Add(Cell(l.Item, l.Count.ToString("N0", Lang.Culture), Gained("i" + l.Item), Tip(l.Item, PerHour(l.PerHour))));
                    _list.Children.Add(w);
                }
                else foreach (var l in items2)
                        _list.Children.Add(Row(l.Item, l.Source, (double)l.Count / max, PerHour(l.PerHour), l.Count.ToString("N0", Lang.Culture), Gained("i" + l.Item)));
            }

            _footer.Children.Clear();
            // The footer border and cells are hidden when there is no currency.
            _footerBox.Visibility = currency.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (item, count) in currency)
            {
                var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 2), ToolTip = ItemName(item) };
                // An icon not yet loaded is skipped; when it arrives, IconArrived forces a redraw,
                // since currency ids are in the session loot.
                if (Icon(item) is { } src) cell.Children.Add(new Image { Source = src, Width = CurrencyIcon, Height = CurrencyIcon, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                var n = Text(count.ToString("N0", Lang.Culture), 14, "Ink");
                n.FontWeight = FontWeights.Bold;
                n.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
                cell.Children.Add(n);
                _footer.Children.Add(cell);
            }
        }

        /// <summary>
        /// Returns the gain, its Seq and its age in seconds while within hold plus fade, and null
        /// afterwards even if the entry is not yet pruned.
        /// </summary>
        private (long Gain, int Id, double Age)? Gained(string key) =>
            _gains.TryGetValue(key, out var g) && (DateTime.UtcNow - g.At).TotalSeconds < GainSeconds + FadeSeconds
                ? (g.Gain, g.Seq, (DateTime.UtcNow - g.At).TotalSeconds) : null;

        /// <summary>
        /// Empty when per-hour display is off or the rate is missing or not above zero.
        /// </summary>
        private string PerHour(double? rate) => _settings.LootPerHour && rate is > 0 ? Lang.L("lootPerHourValue", Short(rate.Value)) : "";

        /// <summary>
        /// Session gain of a pinned item per hour; empty before the first minute or with no gain.
        /// </summary>
        private string PinRate(long count) => PerHour(Hours is { } h && count > 0 ? count / h : null);

        private string Tip(int item, string rate) => rate.Length > 0 ? ItemName(item) + " · " + rate : ItemName(item);

        /// <summary>
        /// The right-side text is added first so the label, added last, fills the space left of it.
        /// </summary>
        private FrameworkElement Caption(string text, string? right, bool first)
        {
            var panel = new DockPanel { Margin = new Thickness(3, first ? 0 : 7, 3, 3) };
            if (right is not null)
            {
                var r = Text(right, CaptionSize, "Faint");
                DockPanel.SetDock(r, Dock.Right);
                panel.Children.Add(r);
            }
            var l = Text(text.ToUpper(Lang.Culture), CaptionSize, "Faint");
            l.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(l);
            return panel;
        }

        /// <summary>
        /// Layers, back to front: rounded background, proportional bar, optional one-time shine,
        /// and a four-column grid of icon, name with gain, rate and count.
        /// </summary>
        private FrameworkElement Row(int item, string source, double fill, string meta, string count, (long Gain, int Id, double Age)? gain)
        {
            var row = new Grid { Height = RowHeight, Margin = new Thickness(0, 0, 0, 2) };
            var back = new Border { CornerRadius = new CornerRadius(5) };
            back.SetResourceReference(Border.BackgroundProperty, "Field");
            row.Children.Add(back);

            // Gathered items get the Good tint; every other source, pins included, gets Accent.
            var tint = Tint(source == "gather" ? "Good" : "Accent");
            if (fill > 0)
            {
                var fillPanel = new Grid { ClipToBounds = true };
                // Star columns split the width fill to 1 minus fill, so a fill of 0.67 gives a bar
                // two thirds of the row wide.
                fillPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(fill, 0, 1), GridUnitType.Star) });
                fillPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - Math.Clamp(fill, 0, 1), GridUnitType.Star) });
                // Right corners are rounded only at 0.99 or more, where the bar meets the row's
                // rounded edge; a 2 px full-tint right border marks the bar's end over a gradient
                // from alpha 48 to 102.
                var bar = new Border
                {
                    CornerRadius = new CornerRadius(5, fill >= 0.99 ? 5 : 0, fill >= 0.99 ? 5 : 0, 5),
                    BorderThickness = new Thickness(0, 0, 2, 0),
                    BorderBrush = new SolidColorBrush(tint),
                    Background = new LinearGradientBrush(Color.FromArgb(48, tint.R, tint.G, tint.B), Color.FromArgb(102, tint.R, tint.G, tint.B), 0),
                };
                fillPanel.Children.Add(bar);
                row.Children.Add(fillPanel);
            }

            // Shines only for a gain under 0.7 s old, once per Seq, and only when system
            // animations are on; the Seq is marked before the animation check.
            if (gain is { } gg && gg.Age < 0.7 && _shone.Add(gg.Id) && SystemParameters.ClientAreaAnimation)
                row.Children.Add(Shine());

            var grid = new Grid { Margin = new Thickness(2, 0, 7, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconSize) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var pin = PinIcon(item, IconSize);
            grid.Children.Add(pin);

            var name = new DockPanel { Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            var label = new TextBlock { Text = ItemName(item), FontSize = NameSize, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Grade(item) };
            label.ToolTip = label.Text;
            // The gain is docked right before the label is added, so a long name trims with an
            // ellipsis while the "+N" stays visible.
            if (gain is { } gd) { var plus = Plus(gd, 12.5, new Thickness(5, 0, 0, 0)); DockPanel.SetDock(plus, Dock.Right); name.Children.Add(plus); }
            name.Children.Add(label);
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var perHour = Text(meta, MetaSize, "Dim");
            perHour.Margin = new Thickness(0, 0, 6, 0);
            perHour.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(perHour, 2);
            grid.Children.Add(perHour);

            var num = Text(count, CountSize, "Ink");
            num.FontWeight = FontWeights.Bold;
            // A minimum width keeps short counts lined up at the right.
            num.MinWidth = 24;
            num.TextAlignment = TextAlignment.Right;
            num.VerticalAlignment = VerticalAlignment.Center;
            num.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
            Grid.SetColumn(num, 3);
            grid.Children.Add(num);
            row.Children.Add(grid);
            return row;
        }

        private static WrapPanel Cells() => new() { Margin = new Thickness(0, 0, 0, 2) };

        private FrameworkElement Cell(int item, string count, (long Gain, int Id, double Age)? gain, string tip)
        {
            var cell = new Grid { Width = CellSize, Height = CellSize, Margin = new Thickness(0, 0, 4, 4), ToolTip = tip };
            var box = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
            // The border takes the grade colour at half alpha; it gets no border colour when the
            // grade brush is not a solid colour.
            box.BorderBrush = Grade(item) is SolidColorBrush b ? new SolidColorBrush(Color.FromArgb(128, b.Color.R, b.Color.G, b.Color.B)) : null;
            box.SetResourceReference(Border.BackgroundProperty, "Field");
            cell.Children.Add(box);
            cell.Children.Add(PinIcon(item, CellSize));
            // One shadow is shared by the gain and count text so both stay readable over the icon.
            var shadow = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 2, ShadowDepth = 1, Color = Colors.Black, Opacity = 1 };
            if (gain is { } gg)
            {
                var plus = Plus(gg, 12, new Thickness(2, -3, 0, 0));
                plus.HorizontalAlignment = HorizontalAlignment.Left;
                plus.VerticalAlignment = VerticalAlignment.Top;
                plus.Effect = shadow;
                // Overlaid text ignores the mouse, so hover and clicks reach the pin icon beneath.
                plus.IsHitTestVisible = false;
                cell.Children.Add(plus);
            }
            var n = new TextBlock
            {
                Text = count, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 1, -1), Effect = shadow, IsHitTestVisible = false,
            };
            cell.Children.Add(n);
            return cell;
        }

        /// The icon swaps for a pin on hover; a click flips the item and saves.
        private FrameworkElement PinIcon(int item, double size)
        {
            // Glyph and tooltip reflect the pin state at draw time; the forced redraw after a
            // click builds them anew.
            var pinned = _settings.LootPinned.Contains(item);
            var hit = new Grid
            {
                Width = size, Height = size, Cursor = Cursors.Hand, Background = Brushes.Transparent,
                ToolTip = pinned ? Lang.L("lootUnpin") : Lang.L("lootPin"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var image = new Image { Source = Icon(item), Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var glyph = Glyph(pinned ? "\uE77A" : "\uE718");
            glyph.FontSize = Math.Round(size * 0.6);
            glyph.Opacity = 0;
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            hit.Children.Add(image);
            hit.Children.Add(glyph);
            // Hover dims the item icon to 0.25 and reveals the glyph.
            hit.MouseEnter += (_, _) => { image.Opacity = 0.25; glyph.Opacity = 1; };
            hit.MouseLeave += (_, _) => { image.Opacity = 1; glyph.Opacity = 0; };
            hit.MouseLeftButtonDown += (_, e) =>
            {
                // Marks the click handled so it does not bubble to parent elements.
                e.Handled = true;
                // Unpinning forgets the remembered bag count. Pinning puts the item first and
                // records its current bag count, so the bag already held is not shown as a gain.
                if (_settings.LootPinned.Remove(item)) _lastOwned.Remove(item);
                else
                {
                    _settings.LootPinned.Insert(0, item);
                    if (_owned is not null) _lastOwned[item] = _owned.GetValueOrDefault(item);
                }
                _save?.Invoke();
                Draw(force: true);
            };
            return hit;
        }

        /// The amount just gained, held for a while and then faded out.
        private TextBlock Plus((long Gain, int Id, double Age) gain, double size, Thickness margin)
        {
            var t = Text("+" + gain.Gain.ToString("N0", Lang.Culture), size, "Good");
            t.FontWeight = FontWeights.Bold;
            t.Margin = margin;
            t.VerticalAlignment = VerticalAlignment.Center;
            // Time left in the hold; because every draw rebuilds the text, age lets a fade resume
            // where it was. Age 1 starts a 1 s fade after 3 s. Age 4.5 starts at opacity 0.5 and
            // fades over 0.5 s at once.
            var begin = GainSeconds - gain.Age;
            if (begin <= 0) t.Opacity = Math.Clamp(1 - (gain.Age - GainSeconds) / FadeSeconds, 0, 1);
            var from = t.Opacity;
            t.BeginAnimation(OpacityProperty, new DoubleAnimation(from, 0, TimeSpan.FromSeconds(FadeSeconds * from))
            { BeginTime = TimeSpan.FromSeconds(Math.Max(0, begin)) });
            return t;
        }

        /// A light band that sweeps once across a row that just gained.
        private static FrameworkElement Shine()
        {
            // Clips the band to the row and lets clicks pass through.
            var host = new Canvas { ClipToBounds = true, IsHitTestVisible = false };
            var sweep = new Rectangle
            {
                Height = RowHeight,
                Fill = new LinearGradientBrush(new GradientStopCollection
                {
                    new(Colors.Transparent, 0), new(Color.FromArgb(0x40, 0xff, 0xff, 0xff), 0.5), new(Colors.Transparent, 1),
                }, 0),
            };
            var move = new TranslateTransform();
            sweep.RenderTransform = move;
            host.Children.Add(sweep);
            // The row's width is known only after layout. A band a third of that width then slides
            // in 0.7 s, easing out, from fully left of the row to past its right edge.
            host.Loaded += (_, _) =>
            {
                var width = host.ActualWidth / 3;
                sweep.Width = width;
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-width, host.ActualWidth, TimeSpan.FromSeconds(0.7))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                });
            };
            return host;
        }

        private static TextBlock Glyph(string text)
        {
            // Icon font glyph in the Faint colour; PinIcon switches it to Ink.
            var g = new TextBlock { Text = text, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            g.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
            return g;
        }

        private static TextBlock Text(string text, double size, string brush)
        {
            var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        /// A theme colour as an opaque colour, for tinting; a light blue
        /// where no such brush is found.
        private static Color Tint(string key) =>
            Application.Current?.TryFindResource(key) is not SolidColorBrush b
                ? Color.FromRgb(0x9f, 0xc0, 0xff) : b.Color;

        /// The item's grade colour, common where none is known.
        private Brush Grade(int item)
        {
            var q = _names.Quality(item);
            return DropWindow.GradeBrush(q is { Length: > 0 } ? q : "common");
        }

        /// <summary>
        /// Without a client name, the fallback text is formatted with the item id.
        /// </summary>
        private string ItemName(int item) => _names.ItemName(item) ?? Lang.L("cs386", item);
        private ImageSource? Icon(int item) => _icons?.Of(item);

        /// <summary>
        /// Under an hour as m:ss, e.g. 125 gives "2:05"; otherwise h:mm:ss, e.g. 3725 gives
        /// "1:02:05".
        /// </summary>
        internal static string Clock(int seconds) => seconds < 3600
            ? TimeSpan.FromSeconds(seconds).ToString(@"m\:ss") : TimeSpan.FromSeconds(seconds).ToString(@"h\:mm\:ss");

        /// <summary>
        /// Rounds first, then abbreviates with one decimal below 100 units of the suffix: 1,234,567
        /// gives "1.2" plus the million suffix, 12,345 gives "12.3" plus the thousand suffix,
        /// 250,000 gives "250" plus the thousand suffix, and values under 1000 use group
        /// separators.
        /// </summary>
        internal static string Short(double value)
        {
            var n = (long)Math.Round(value);
            if (n >= 1_000_000) return (n / 1e6).ToString(n >= 100_000_000 ? "0" : "0.#", Lang.Culture) + Lang.L("unitMillionShort");
            if (n >= 1000) return (n / 1000.0).ToString(n >= 100_000 ? "0" : "0.#", Lang.Culture) + Lang.L("unitThousandShort");
            return n.ToString("N0", Lang.Culture);
        }

        /// <summary>
        /// One source's gained amount of an item; Value is in kinah, and PerHour is null before a
        /// minute of loot time.
        /// </summary>
        private sealed record Line(int Item, string Source, long Count, long Value, double? PerHour);

        /// A small fixed set of what sits in the window during a capture, for the stills.
        internal static IEnumerable<LootRow> SampleLoot() => new (int Id, string Source, long Count)[]
        {
            (610620013, "gather", 46), (610650011, "gather", 31), (610620014, "gather", 9), (610650013, "gather", 4), (610620015, "gather", 1),
            (611800004, "drop", 7), (533840010, "drop", 2), (210360022, "drop", 1), (534660003, "drop", 2), (610620013, "drop", 3),
            (503700000, "box", 1), (503700033, "quest", 1),
            (930100031, "drop", 48_250), (930100031, "box", 12_000), (930100003, "quest", 1_200), (930100001, "box", 3_000),
        }.Select(x => new LootRow { ItemId = x.Id, Source = x.Source, Count = x.Count });

        /// <summary>
        /// Bag counts for some of the sample ids, so pinned items in the stills show figures.
        /// </summary>
        internal static Dictionary<int, long> SampleOwned() => new()
        {
            [610620013] = 312, [610650011] = 188, [610620014] = 57, [610620015] = 6, [611800004] = 140, [930100031] = 18_450_200,
        };
    }
}
