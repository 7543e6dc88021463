/*
 * Drives three pages of the main window: the drop list for a chosen NPC, the crafting planner, and
 * the piece-by-piece lookup that shows who drops an item and where it spawns. The pages share
 * state fields such as _chosen, _world, _quality, _craft, _craftName, _craftCount, _craftTrail,
 * _folded, _smartItemName, _smartNpc, _pinned and _peeking. Each handler changes those fields and
 * then calls ShowDrops, ShowCraft or DrawSmart, which rebuild their lists and drawings from
 * scratch. Hover handlers all pass through Peek to show tooltips. Card builds one ItemCardWindow
 * and reuses it, and its OpenCraft callback jumps into the craft page.
 */
using System.Windows;
using System.Windows.Controls;
using AionDropTracker.Services;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Imaging = System.Windows.Media.Imaging;
using IO = System.IO;
using Input = System.Windows.Input;
namespace AionDropTracker;
public partial class MainWindow
{


    /// <summary>The page you are on.</summary>
    private void ShowDrops()
    {
        // A value of 0 means no NPC is chosen, so the lists keep whatever they showed before.
        if (_chosen == 0) return;
        // The name from the name table wins, and the name stored with the drop data is the
        // fallback.
        var name = _names.NpcName(_chosen) ?? _drops.NameOf(_chosen);
        ChosenText.Text = $"{name} · {_chosen}";
        var all = _drops.For(_chosen);
        // When _world is true this keeps only rows where IsSpecific is false, so the world tab
        // shows shared drops. The tab counts below use the unfiltered list, so both tabs keep
        // their totals whichever one is active.
        var shown = all.Where(d => d.IsSpecific != _world).ToList();
        // This builds one chip per grade. The grade with an empty key takes the Ink brush, and
        // choosing it turns off the quality filter below.
        Qualities.ItemsSource = Grades.Select(g => new QualityChip(
            g.Label, g.Key,
            g.Key == _quality ? Chosen : Dull,
            g.Key.Length == 0 ? Themes.Brush("Ink") : DropWindow.GradeBrush(g.Key))).ToList();
        // The comparison ignores case and uses Grade, which can differ from the quality stored on
        // the drop.
        if (_quality.Length > 0)
            shown = shown.Where(d => Grade(d).Equals(_quality, StringComparison.OrdinalIgnoreCase)).ToList();
        TabOwn.Background = _world ? Dull : Chosen; TabWorld.Background = _world ? Chosen : Dull;
        TabOwnText.Opacity = _world ? 0.6 : 1;
        TabWorldText.Opacity = _world ? 1 : 0.6;
        TabOwnText.Text = Lang.L("cs085", all.Count(d => d.IsSpecific));
        TabWorldText.Text = Lang.L("cs086", all.Count(d => !d.IsSpecific));
        // Rows are ordered by highest chance first, and each row resolves its own name, icon and
        // grade colour.
        DropList.ItemsSource = shown.OrderByDescending(d => d.Chance).Select(d => new Line(
        d.ChanceText, _names.ItemName(d.ItemId) ?? d.Name, d.Amount,
        Picture(d.ItemId), DropWindow.GradeBrush(Grade(d)),
        d.ItemId)).ToList();
    }
    /// <summary>
    /// FindResource runs on every access and throws if the key is absent from the resources.
    /// </summary>
    private Media.Brush Chosen => (Media.Brush)FindResource("ActiveBrush");
    private Media.Brush Dull => (Media.Brush)FindResource("ActionBrush");
    private string Grade(DropItem drop)
    {
        // A non-empty quality from the name table overrides the drop's own quality.
        var q = _names.Quality(drop.ItemId);
        return q.Length > 0 ? q : drop.Quality;
    }
    /// <summary>About this mob.</summary>
    private void RowGoal_Click(object sender, Input.MouseButtonEventArgs e)
    {
        // Marking the event handled keeps the click from also reaching handlers on the row's
        // ancestors.
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: Line line }) return;
        var ask = new AmountWindow(Lang.L("cs110"), line.Name) { Owner = this };
        if (ask.ShowDialog() != true) return;
        // Added to a goal of several items, or the start of a new one.
        var goal = _goal is { IsMulti: true } ? _goal : new FarmGoal { Kind = GoalKind.Item };
        // Entries are tab-separated as id, name and amount. Removing by the "id" plus tab prefix
        // keeps one entry per item, so adding the same item again replaces its amount. The
        // trailing tab stops id 12 from matching 123.
        goal.Several.RemoveAll(p => p.StartsWith($"{line.ItemId}\t"));
        goal.Several.Add($"{line.ItemId}\t{line.Name}\t{ask.Value}");
        // The target is recomputed as the sum of Need over all parts, so it stays in step after a
        // replacement.
        goal.Target = goal.Parts().Sum(p => p.Need);
        SetGoal(goal);
        ChosenText.Text = Lang.L("cs352", ChosenText.Text, line.Name);
    }
    private void Chosen_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_chosen != 0)
            Card().ShowNpc(_chosen, _names.NpcName(_chosen) ?? _drops.NameOf(_chosen));
    }
    private ItemCardWindow Card()
    {
        // The card is reused while it is loaded. A card that was only hidden is still loaded, and
        // a closed one is rebuilt here.
        if (_card is { IsLoaded: true }) return _card;
        _card = new ItemCardWindow(_names, _knowledge, _spawns)
            { Book = _recipes, Owner = this, OpenCraft = (item, name) =>
            {
                // These two steps run before the page switch: peeking is cleared, and the trail is
                // emptied so the Back button hides for this new start.
                _peeking = false;
                _craftTrail.Clear();
                Page(9);
                ShowCraft(item, name);
            } };
        // However the card is closed, it is no longer pinned once it hides.
        _card.IsVisibleChanged += (_, _) => { if (!_card.IsVisible) _pinned = false; };
        return _card;
    }
    /// <summary>Real tooltip under the pointer.</summary>
    private void Peek(int item, string name, Media.Brush colour)
    {
        // Item 0 means there is no item, and while the card is pinned no hover tooltip is shown.
        if (item == 0 || _pinned) return;
        if (Input.Mouse.DirectlyOver is System.Windows.FrameworkElement anchor)
            ItemTooltip.Show(anchor, _icons, item, name);
    }
    private void Card_Leave(object sender, Input.MouseEventArgs e)
    {
        // This only hides a card that was opened by peeking and is not pinned. A card that is not
        // loaded is left alone.
        if (!_peeking || _pinned || _card is not { IsLoaded: true }) return;
        _peeking = false;
        _card.Hide();
    }
    /// <summary>Click to pin: the card stays and the mouse is free again.</summary>
    private void Keep() { _peeking = false; _pinned = true; }
    private void CraftFound_Enter(object sender, Input.MouseEventArgs e)
    { if (sender is System.Windows.FrameworkElement { DataContext: CraftFind f }) Peek(f.Id, f.Name, f.Colour); }
    private void CraftStep_Enter(object sender, Input.MouseEventArgs e)
    { if (sender is System.Windows.FrameworkElement { DataContext: CraftStep f }) Peek(f.Item, f.Name, f.Colour); }
    private void Row_Enter(object sender, Input.MouseEventArgs e)
    { if (sender is System.Windows.FrameworkElement { DataContext: Line f }) Peek(f.ItemId, f.Name, f.Colour); }
    private void SmartItem_Enter(object sender, Input.MouseEventArgs e)
    { if (sender is System.Windows.FrameworkElement { DataContext: SmartItem f }) Peek(f.Id, f.Name, f.Colour); }
    private void Shop_Enter(object sender, Input.MouseEventArgs e)
    { if (sender is System.Windows.FrameworkElement { DataContext: ShopRow f }) Peek(f.Item, f.Name, f.Colour); }
    private void Shop_Price(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: ShopRow f }) return;
        // The price dialog starts from the last seen market price, falling back to the listed
        // price.
        var currentPrice = _market.Of(f.Item)?.Price ?? _prices.Listed(f.Item);
        var ask = new AmountWindow(Lang.L("cs353"), Lang.L("cs354", f.Name), currentPrice) { Owner = this };
        if (ask.ShowDialog() != true) return;
        // The craft page is redrawn after recording the price so its cost line uses the new value.
        _market.Saw(f.Item, ask.Value);
        if (_craft != 0) ShowCraft(_craft, _craftName);
    }
    // ---------------- 9  Craft ----------------
    private void Craft_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var said = CraftInput.Text.Trim();
        // Fewer than two characters clears the results instead of searching.
        if (said.Length < 2) { CraftFound.ItemsSource = null; return; }
        // This fetches up to 40 matches. Each subtitle shows the trade, the point and the number
        // of needs, plus a crit note or the batch size when Made is greater than 1. DistinctBy
        // keeps the first recipe for each item.
        var found = _recipes.Find(said, _names, 40)
            .Select(p => new CraftFind(_names.ItemName(p.item) ?? $"{p.item}",
                Lang.L("cs355", Recipes.Trade(p.recipe.Skill), p.recipe.Point, p.recipe.Needs.Count) +
                (Recipes.ByCrit(p.recipe, p.item) ? Lang.L("cs356") : p.recipe.Made > 1 ? Lang.L("cs357", p.recipe.Made) : ""),
                DropWindow.GradeBrush(_names.Quality(p.item)),
                Picture(p.item), p.item))
            .DistinctBy(f => f.Id).ToList();
        CraftFound.ItemsSource = found;
        // Up to 12 results without an icon are passed to _knowledge.Harvest.
        foreach (var f in found.Where(f => f.Icon is null).Take(12))
            _knowledge.Harvest(f.Id);
    }
    private void CraftFound_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Pinning first means a card opened by hovering stays open after the click.
        Keep();
        if (sender is not System.Windows.FrameworkElement { DataContext: CraftFind f }) return;
        // Choosing from the search starts a fresh trail, so there is nothing to go back to.
        _craftTrail.Clear();
        ShowCraft(f.Id, f.Name);
    }
    // How many of each, by button or your own number.
    private void CraftCount_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: CountChip c }) return;
        // A chip value of 0 is the custom chip, and the dialog opens with the current count.
        if (c.Value == 0)
        {
            var ask = new AmountWindow(Lang.L("cs005"), _craftName, _craftCount) { Owner = this };
            if (ask.ShowDialog() != true) return;
            _craftCount = ask.Value;
        }
        else _craftCount = c.Value;
        // With no item chosen, only the count chips need redrawing.
        if (_craft != 0) ShowCraft(_craft, _craftName); else ShowCounts();
    }
    private void ShowCounts()
    {
        // The last chip shows "…" when the count is a preset. Otherwise it shows the custom count
        // and is highlighted; for example, a count of 7 leaves all presets dull and shows a chosen
        // "×7" chip.
        var offered = new[] { 1L, 2, 3, 5, 10 };
        CraftCounts.ItemsSource = offered.Select(n => new CountChip(
                $"×{n}", n, n == _craftCount ? Chosen : Dull))
            .Append(new CountChip(offered.Contains(_craftCount) ? "…" : $"×{_craftCount}", 0,
                offered.Contains(_craftCount) ? Dull : Chosen)).ToList();
    }
    private void ShowCraft(int item, string name)
    {
        // The fields are set first because ShowCounts, the price handler and the fold handler all
        // redraw from them.
        _craft = item; _craftName = name;
        ShowCounts();
        var recipe = _recipes.Best(item);
        CraftTitle.Text = $"{name} × {_craftCount}";
        CraftBack.Visibility = _craftTrail.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (recipe == null)
        {
            CraftRecipe.Text = Lang.L("cs358");
            CraftTree.ItemsSource = null; CraftShopping.ItemsSource = null; CraftCost.Text = "";
            return;
        }
        // A recipe makes so many at once, so twenty-three of a three-at-a-time craft is eight treks.
        var times = (_craftCount + recipe.Made - 1) / Math.Max(1, recipe.Made);
        CraftRecipe.Text = Lang.L("cs359", Recipes.Trade(recipe.Skill), recipe.Point, recipe.Made)
                         + Lang.L("cs360", times) + (times == 1 ? Lang.L("cs014") : Lang.L("cs015"));
        // The recipe is unfolded up to 6 levels. The first step is the item itself, so the loop
        // skips it.
        var steps = _recipes.Unfold(item, _craftCount, 6);
        var rows = new List<CraftStep>();
        // The value of hide is the depth of the last folded craftable row. Deeper rows are skipped
        // until a row at that depth or shallower resets it. For example, folding at depth 2 hides
        // the depth 3 and 4 rows below it until the next depth 2 row.
        var hide = int.MaxValue;
        foreach (var s in steps.Skip(1))
        {
            if (s.Depth > hide) continue;
            hide = int.MaxValue;
            var folded = _folded.Contains(s.Item);
            if (s.Craftable && folded) hide = s.Depth;
            // Each level beyond the first indents by 18 pixels. Non-craftable rows get a source
            // hint from Whence, and only craftable rows get the accent colour and a hand cursor on
            // the arrow.
            rows.Add(new CraftStep(
                s.Craftable ? (folded ? "▸" : "▾") : "·",
                (_names.ItemName(s.Item) ?? Lang.L("cs016", s.Item)) + (s.Craftable ? "" : Whence(s.Item)),
                "×" + Count(s.Count),
                Picture(s.Item), DropWindow.GradeBrush(_names.Quality(s.Item)),
                new System.Windows.Thickness(18 * (s.Depth - 1), 0, 0, 0),
                Input.Cursors.Hand, s.Item, s.Craftable,
                s.Craftable ? Themes.Brush("Accent") : Themes.Brush("Dim"),
                s.Craftable ? Input.Cursors.Hand : Input.Cursors.Arrow));
        }
        CraftTree.ItemsSource = rows;
        // The shopping list uses the same depth limit, and _market.Value prices it, returning the
        // total, how many prices were read, how many are missing and the oldest.
        var shop = _recipes.Shopping(item, _craftCount, 6);
        CraftShopping.ItemsSource = shop
            .Select(p => new ShopRow(_names.ItemName(p.Item) ?? Lang.L("cs016", p.Item), "×" + Count(p.Count), Picture(p.Item), DropWindow.GradeBrush(_names.Quality(p.Item)), p.Item)).ToList();
        var (total, read, missing, oldest) = _market.Value(shop, _prices);
        CraftCost.Text = Lang.L("cs361", shop.Count, Count(total)) + (read > 0 ? Lang.L("cs362", read, missing, oldest) : Lang.L("cs363"));
    }
    private string Whence(int item)
    {
        // Droppers take precedence. Failing that, a mark whose name matches the item's name
        // ignoring case gives the second hint. Otherwise the hint is empty, and an item with no
        // name skips the mark check.
        var nw = _drops.WhoDrops(item, 60).Count;
        if (nw > 0) return Lang.L("cs364", nw);
        var name = _names.ItemName(item) ?? "";
        if (name.Length > 0 && _marks.All.Any(r =>
                r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Lang.L("cs365");
        return "";
    }
    private void CraftArrow_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: CraftStep st } || !st.Craftable) return;
        // Remove returns false when the item was not folded, so this one line toggles the fold.
        if (!_folded.Remove(st.Item)) _folded.Add(st.Item);
        ShowCraft(_craft, _craftName);
    }
    private void CraftStep_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: CraftStep st }) return;
        var called = _names.ItemName(st.Item) ?? Lang.L("cs016", st.Item);
        // This opens a separate, non-modal craft window for the clicked step, using the current
        // count. Its hovers reuse Peek.
        new CraftWindow(_names, _recipes, _prices, _icons, st.Item, called, _craftCount)
        {
            Owner = this, ShowItem = (i, n, _) => { }, PeekItem = Peek, Drops = _drops,
            Where = _marks
        }.Show();
    }
    private void CraftBack_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_craftTrail.Count == 0) return;
        // The trail works as a stack: the last entry is popped and shown.
        var (item, name) = _craftTrail[^1];
        _craftTrail.RemoveAt(_craftTrail.Count - 1);
        ShowCraft(item, name);
    }
    private void CraftGoal_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_craft == 0) return;
        // This records a recipe goal for the current item and count, then switches to page 1.
        SetGoal(new FarmGoal
        {
            Kind = GoalKind.Recipe, Subject = _craft, SubjectName = _craftName,
            Target = _craftCount,
        });
        Page(1);
    }
    // ---------------- 8  Piece by piece ----------------
    private void Smart_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var said = SmartInput.Text.Trim();
        if (said.Length < 2) { SmartItems.ItemsSource = null; return; }
        var found = new List<SmartItem>();
        // Numeric input is also tried as an item code. It is added first, so DistinctBy keeps it
        // ahead of any name match with the same id.
        if (int.TryParse(said, out var exact))
        {
            var byCode = _names.ItemName(exact);
            if (byCode != null) found.Add(new SmartItem(byCode, $"{exact}", DropWindow.GradeBrush(_names.Quality(exact)), exact));
        }
        foreach (var code in _names.FindItems(said, 40))
            found.Add(new SmartItem(_names.ItemName(code) ?? $"{code}", $"{code}",
                DropWindow.GradeBrush(_names.Quality(code)), code));
        // The cap of 40 is applied after removing duplicates.
        SmartItems.ItemsSource = found.DistinctBy(i => i.Id).Take(40).ToList();
    }
    private void SmartItem_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: SmartItem hit }) return;
        _smartItem = hit.Id; _smartItemName = hit.Name;
        var who = _drops.WhoDrops(hit.Id, 60);
        // The chance is formatted with at most two decimal places.
        SmartWho.ItemsSource = who.Select(c => new SmartWhoRow(
            _names.NpcName(c.npc) ?? c.name, Where(c.npc), $"{c.chance:0.##}%", c.npc)).ToList();
        SmartWhoTitle.Text = Lang.L("cs366", who.Count);
        SmartNpcText.Text = who.Count == 0 ? Lang.L("cs367") : Lang.L("cs368");
    }
    /// <summary>Where this mob goes, in a word or two.</summary>
    private string Where(int npc)
    {
        var places = _spawns.Places(npc);
        if (places.Count == 0) return Lang.L("cs369");
        // Zone names are made distinct, the first two are shown, and the total count of spawn
        // points follows them.
        var zones = places.Select(p => Spawns.ZoneName(p.World)).Distinct().ToList();
        return Lang.L("cs370", string.Join(", ", zones.Take(2)), places.Count);
    }
    private void SmartWho_Click(object sender, Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not System.Windows.FrameworkElement { DataContext: SmartWhoRow w }) return;
        _smartNpc = w.Npc;
        SmartNpcText.Text = Lang.L("cs371", w.Name, w.Npc, w.Where, _smartItemName, w.Chance);
        DrawSmart();
    }
    /// <summary>
    /// Dot positions depend on the canvas size, so every resize redraws them.
    /// </summary>
    private void SmartMap_Sized(object sender, SizeChangedEventArgs e) => DrawSmart();
    /// <summary>Its known spawns, dotted over the map of the zone of its first spawn.</summary>
    private void DrawSmart()
    {
        SmartMap.Children.Clear();
        // Clearing first means redraws never stack dots. A canvas narrower than 10 pixels is left
        // empty.
        if (_smartNpc == 0 || SmartMap.ActualWidth < 10) return;
        var places = _spawns.Places(_smartNpc);
        if (places.Count == 0) { SmartMap.Background = null; return; }
        // Only the first spawn's world is mapped, and spawns in other worlds are not drawn.
        var world = places[0].World;
        var path = _spawns.MapPath(world);
        SmartMap.Background = path is null ? null : new Media.ImageBrush(new Imaging.BitmapImage(new Uri(path)))
            { Stretch = Media.Stretch.UniformToFill };
        // Dots sit in a centred square, with Across and Along scaled by its side. For example, on
        // a 400×300 canvas the side is 300, left is 50 and top is 0, so Across 0.5 puts the dot at
        // 50+150−3 = 197.
        var side = Math.Min(SmartMap.ActualWidth, SmartMap.ActualHeight);
        var left = (SmartMap.ActualWidth - side) / 2;
        var top = (SmartMap.ActualHeight - side) / 2;
        foreach (var p in places.Where(p => p.World == world))
        {
            var dot = new Shapes.Ellipse { Width = 6, Height = 6,
                Fill = new Media.SolidColorBrush(Media.Color.FromArgb(0xdd, 0x8f, 0xd6, 0x94)),
                Stroke = Themes.Brush("Ink"), StrokeThickness = 0.6 };
            // Subtracting 3 centres the 6-pixel dot on its point.
            Canvas.SetLeft(dot, left + p.Across * side - 3);
            Canvas.SetTop(dot, top + p.Along * side - 3);
            SmartMap.Children.Add(dot);
        }
    }

}
