/*
 * Works out how to craft one item in a chosen quantity. It shows quantity chips, a line about the
 * best recipe, and either an indented ingredient tree or numbered crafting stages, then a shopping
 * count priced from listed prices. A change of quantity, view, fold state or an arriving icon all
 * call Draw, which rebuilds every list from scratch. An item with no recipe goes to Gathered,
 * which lists who drops it and where it spawns. Clicking a step opens another window of this kind
 * for that item, with the same services, callbacks and quantity.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class CraftWindow : Window
{
    private readonly ClientNames _names;
    private readonly Recipes _recipes;
    private readonly Prices _prices;
    private readonly Icons _icons;
    private readonly int _item;
    private readonly string _name;
    /// <summary>
    /// The constructor clamps it to at least 1. Chips and the amount dialog then replace it.
    /// </summary>
    private long _howMany;
    private bool _byStages;

    /// <summary>
    /// Neither callback is invoked here; both are only handed on to windows opened from steps.
    /// </summary>
    public Action<int, string, Brush>? ShowItem { get; set; }
    public Action<int, string, Brush>? PeekItem { get; set; }
    /// <summary>
    /// These are ids of craftable items whose ingredients are collapsed in the tree view. Because
    /// they are keyed by id, every place the same item appears folds together.
    /// </summary>
    private readonly HashSet<int> _folded = new();

    public CraftWindow(ClientNames names, Recipes recipes, Prices prices, Icons icons,
                       int item, string name, long howMany)
    {
        InitializeComponent();
        WindowDrag.Attach(this, TitleBar, null);
        _names = names;
        _recipes = recipes;
        _prices = prices;
        _icons = icons;
        _icons.Arrived += IconArrived;
        // Unsubscribing on close stops the shared Icons object from calling, and holding on to, a
        // closed window.
        Closed += (_, _) => _icons.Arrived -= IconArrived;
        _item = item;
        _name = name;
        // A request of 0 or a negative number becomes 1.
        _howMany = Math.Max(1, howMany);
        Picture.Source = _icons.Of(item);
        Draw();
    }

    private void IconArrived(int id)
    {
        // Icons that arrive before loading are ignored, because the constructor's Draw has already
        // used whatever Of returned.
        if (!IsLoaded) return;
        if (id == _item) Picture.Source = _icons.Of(id);
        Draw();                                   // recipe trees carry their icons too
    }

    private static Brush Chosen => Themes.Brush("ActiveBrush");
    private static Brush Dull   => Themes.Brush("ActionBrush");

    private record CountChip(string Label, long Value, Brush Back);
    private record Step(string Mark, string Name, string Count, ImageSource? Icon,
                        Brush Colour, Thickness Indent, Cursor Cursor,
                        int Item, bool Craftable, Brush ArrowColour, Cursor ArrowCursor);

    private static readonly Brush DimGreen = Frozen(156, 140, 224);
    private static readonly Brush DimGrey = Frozen(93, 104, 128);
    private static readonly Brush Grainy = Frozen(199, 206, 222);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Freezing makes the brush immutable, so one static instance can be shared by every window
        // and row.
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b)); b2.Freeze(); return b2;
    }

    private void Count_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CountChip chip }) return;
        // Value 0 marks the last chip, which asks for a typed amount instead of setting one.
        if (chip.Value == 0)
        {
            var popup = new AmountWindow(Lang.L("cs005"), _name, _howMany) { Owner = this };
            if (popup.ShowDialog() != true) return;
            _howMany = popup.Value;
        }
        else _howMany = chip.Value;
        Draw();
    }

    private void Draw()
    {
        TitleText.Text = $"{_name} × {_howMany}";
        TitleText.Foreground = DropWindow.GradeBrush(_names.Quality(_item));
        long[] chips = [1, 2, 3, 5, 10];
        // With a quantity of 3, the ×3 chip is highlighted and the last chip reads "…". With 7, no
        // preset is highlighted and the last chip reads "×7", highlighted.
        Counts.ItemsSource = chips.Select(n => new CountChip($"×{n}", n,
            n == _howMany ? Chosen : Dull)).ToList()
            .Append(new CountChip(chips.Contains(_howMany) ? "…" : $"×{_howMany}", 0,
                chips.Contains(_howMany) ? Dull : Chosen)).ToList();   // anything else, typed

        var recipe = _recipes.Best(_item);
        // A null recipe means nothing crafts this item, so the window lists drops and spawns
        // instead.
        if (recipe == null) { Gathered(); return; }

        int yield = Recipes.Yield(recipe, _item);
        long runs = Recipes.Runs(_howMany, yield);
        // When ByCrit holds, the text names the recipe's product, or its id if it has no name,
        // along with the run count. Otherwise it gives the yield per run and the runs.
        RecipeText.Text = Recipes.ByCrit(recipe, _item)
            ? Lang.L("cs006", Recipes.Trade(recipe.Skill), recipe.Point) + "«" + (_names.ItemName(recipe.Product) ?? Lang.L("cs007") + recipe.Product) + "» — " + Lang.L("cs008", runs) + (runs == 1 ? Lang.L("cs009") : Lang.L("cs010")) + Lang.L("cs011")
            : Lang.L("cs012", Recipes.Trade(recipe.Skill), recipe.Point) + Lang.L("cs013", yield, runs) + (runs == 1 ? Lang.L("cs014") : Lang.L("cs015"));

        if (_byStages) { ByStages(recipe); return; }

        var lines = new List<Step>();
        // Take a folded craftable at depth 2. Its entries at depth 3 and 4 are skipped. The next
        // entry at depth 2 or 1 resets the limit, and it may set it again if it is folded too.
        int hidden = int.MaxValue;                       // deeper than a folded craftable: hidden
        foreach (var s in _recipes.Unfold(_item, _howMany, 6).Skip(1))
        {
            if (s.Depth > hidden) continue;
            hidden = int.MaxValue;                       // siblings below: shown again
            bool folded = _folded.Contains(s.Item);
            if (s.Craftable && folded) hidden = s.Depth; // and none of what it is made of
            lines.Add(new Step(s.Craftable ? (folded ? "▸" : "▾") : "·",
                _names.ItemName(s.Item) ?? Lang.L("cs016", s.Item), $"×{s.Count:#,0}",
                _icons.Of(s.Item), DropWindow.GradeBrush(_names.Quality(s.Item)),
                new Thickness((s.Depth - 1) * 18, 0, 0, 0), Cursors.Hand, s.Item, s.Craftable,
                s.Craftable ? DimGreen : DimGrey,
                s.Craftable ? Cursors.Hand : Cursors.Arrow));
        }
        Tree.ItemsSource = lines;

        var plan = _recipes.Shopping(_item, _howMany, 6);
        // The total is each shopping item's listed price times its count. When the total is 0, the
        // price part of the text is left out.
        long shopping = plan.Sum(p => _prices.Listed(p.Item) * p.Count);
        CostText.Text = Lang.L("cs017", plan.Count) + (shopping > 0 ? Lang.L("cs018", shopping) : "");
    }

    public DropCatalog? Drops { get; set; }
    public Marks? Where { get; set; }

    private void AsTree_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _byStages = false; AsTree.Background = Chosen; AsSteps.Background = Dull; Draw();
    }

    private void AsSteps_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _byStages = true; AsTree.Background = Dull; AsSteps.Background = Chosen; Draw();
    }

    private void ByStages(Recipe recipe)
    {
        var lines = new List<Step>();
        // Stages unfold up to 8 levels, while the tree and the shopping list stop at 6.
        var stages = _recipes.Stages(_item, _howMany, 8);
        foreach (var s in stages)
        {
            string name = _names.ItemName(s.Item) ?? Lang.L("cs016", s.Item);
            var made = _recipes.Best(s.Item);                        // plainly what it will be made by
            // A stage gets an extra note when its own best recipe is a ByCrit one.
            if (made != null && Recipes.ByCrit(made, s.Item)) name += Lang.L("cs019");
            lines.Add(new Step($"{s.Order}", name, $"×{s.Make:#,0}",
                _icons.Of(s.Item), DropWindow.GradeBrush(_names.Quality(s.Item)),
                new Thickness(0), Cursors.Hand, s.Item, true, DimGreen, Cursors.Arrow));
            lines.Add(Told(Lang.L("cs020", Recipes.Trade(s.Skill), s.Point), ""));
            foreach (var (item, need) in s.Needs)
                lines.Add(new Step("·", _names.ItemName(item) ?? Lang.L("cs016", item), $"×{need:#,0}",
                    _icons.Of(item), DropWindow.GradeBrush(_names.Quality(item)),
                    new Thickness(22, 0, 0, 0), Cursors.Hand, item, false, DimGrey, Cursors.Arrow));
        }
        // Stage rows come first, then a blank separator, a heading and the shopping items. The
        // heading is added only when something needs buying.
        var plan = _recipes.Shopping(_item, _howMany, 6);
        if (plan.Count > 0)
        {
            lines.Add(Told("", ""));
            lines.Add(Told(Lang.L("cs021"), Lang.L("cs022", plan.Count)));
            foreach (var (item, need) in plan)
                lines.Add(new Step("·", _names.ItemName(item) ?? Lang.L("cs016", item), $"×{need:#,0}",
                    _icons.Of(item), DropWindow.GradeBrush(_names.Quality(item)),
                    new Thickness(22, 0, 0, 0), Cursors.Hand, item, false, DimGrey, Cursors.Arrow));
        }
        Tree.ItemsSource = lines;
        long shopping = plan.Sum(p => _prices.Listed(p.Item) * p.Count);
        CostText.Text = Lang.L("cs023", stages.Count, plan.Count) + (shopping > 0 ? Lang.L("cs018", shopping) : "");
    }

    /// Nothing is learnt for it: where it drops, and where on the minimap it is found.
    private void Gathered()
    {
        var lines = new List<Step>();
        // At most 25 droppers are listed. With no catalog set, the list is empty.
        var drops = Drops?.WhoDrops(_item, 25) ?? [];
        foreach (var (npc, drop_npc, rate) in drops)
            lines.Add(Told(_names.NpcName(npc) ?? drop_npc, $"{rate:0.##}%"));
        // Spawn records are matched on the item's display name, ignoring case, and at most 8 are
        // kept.
        var spawns = Where?.All.Where(r => r.Name.Equals(_name, StringComparison.OrdinalIgnoreCase)).Take(8).ToList()
                     ?? [];
        foreach (var s in spawns)
                lines.Add(Told(Lang.L("cs024", Spawns.ZoneName(s.World)), Lang.L("cs025", s.Points.Count)));
        // There are three outcomes: nothing found, drop sources found, or only spawn places found.
        RecipeText.Text = lines.Count == 0 ? Lang.L("cs026") : drops.Count > 0 ? Lang.L("cs027") : Lang.L("cs028");
        Tree.ItemsSource = lines;
        CostText.Text = _prices.Listed(_item) > 0 ? Lang.L("cs029", _prices.Listed(_item)) : "";
    }

    /// <summary>
    /// An information row has item id 0, so Step_Click ignores it. It is not craftable, so
    /// Arrow_Click ignores it too.
    /// </summary>
    private static Step Told(string what, string note) =>
        new("·", what, note, null, Grainy, new Thickness(0), Cursors.Arrow, 0, false, DimGrey, Cursors.Arrow);

    /// The arrow folds what it holds away; the step itself opens a window for that item.
    private void Arrow_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: Step { Craftable: true } s }) return;
        // Remove returns false when the id was not folded, so the same click adds it instead. The
        // arrow therefore toggles.
        if (!_folded.Remove(s.Item)) _folded.Add(s.Item);
        Draw();
    }

    private void Step_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: Step { Item: not 0 } s }) return;
        // A new window is owned by this window's owner when there is one, so a chain of windows
        // shares one owner. It keeps the current quantity and opens 34 pixels down and right.
        var next = new CraftWindow(_names, _recipes, _prices, _icons, s.Item, s.Name, _howMany)
        {
            Owner = Owner ?? this, ShowItem = ShowItem, PeekItem = PeekItem, Drops = Drops, Where = Where,
            Left = Left + 34, Top = Top + 34,                       // opens a little below and right
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        next.Show();
    }

    private void Step_Enter(object sender, MouseEventArgs e)
    {
        // Hovering any row shows the tooltip for its item id and shown name.
        if (sender is FrameworkElement { DataContext: Step s })
            ItemTooltip.Show((FrameworkElement)sender, _icons, s.Item, s.Name);
    }
    private void Close_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Close(); }
}
