/*
 * Lets the user build a FarmGoal and hands it back through Result. Clicking a kind row calls Pick,
 * which clears any chosen subject, shows or hides the search panels, sets that kind's default
 * amount and refreshes the summary through Told. Item, mob, resource and recipe goals need a
 * subject: typing fills the choice list from the recipe, NPC or item lookups, and clicking a
 * choice stores its id and name. Ok_Click stops until a subject is chosen, then asks for the
 * amount in an AmountWindow and sets Result only if that dialog is confirmed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Picks a farm goal: its kind, the thing it counts where the kind
/// needs one, and the amount to reach.
/// </summary>
public partial class GoalWindow : Window
{
    private readonly ClientNames _names;
    private readonly DropCatalog  _drops;
    private readonly Prices       _prices;
    private readonly Recipes      _recipes;
    /// <summary>
    /// Zero means no subject is chosen yet, and Ok_Click relies on that.
    /// </summary>
    private int     _subject;

    public GoalWindow(ClientNames names, DropCatalog drops, Prices prices, Recipes recipes)
    {
        InitializeComponent();
        WindowDrag.Attach(this, Content as UIElement ?? this);
        _names  = names;
        _drops  = drops;
        _prices = prices;
        _recipes = recipes;
        ShowKinds();
        // Gives the window its first panels, height, amount and summary, because the field
        // defaults alone set none of these.
        Pick(GoalKind.Kills);
    }

    /// <summary>
    /// Null on cancel.
    /// </summary>
    public FarmGoal? Result { get; private set; }

    GoalKind _kind = GoalKind.Kills;
    string   _subjectName = "";
    long     _amount      = 100;

    // the live Themes brushes, not frozen copies
    static Brush Chosen => Themes.Brush("ActiveBrush");
    static Brush Plain  => Themes.Brush("ActionBrush");

    /// <summary>
    /// A new array is built on each read, so the names come from Lang at that moment, and the order
    /// here is the row order.
    /// </summary>
    static (string Name, GoalKind Kind)[] Every => new[]
    {
        (Lang.L("cs091"), GoalKind.Item),
        (Lang.L("cs092"), GoalKind.Kills),
        (Lang.L("cs093"), GoalKind.Mob),
        (Lang.L("cs094"), GoalKind.Kinah),
        (Lang.L("cs095"), GoalKind.Experience),
        (Lang.L("cs096"), GoalKind.PvpKills),
        (Lang.L("cs097"), GoalKind.Abyss),
        (Lang.L("cs098"), GoalKind.Time)
    };

    // without it the time kind is not offered
    bool _allowTime = true;
    public bool AllowTime
    {
        get => _allowTime;
        // Rebuilds the rows only once the Kinds list exists, so setting this early does not touch
        // a missing control.
        set { _allowTime = value; if (Kinds is not null) ShowKinds(); }
    }

    /// <summary>
    /// The whole list is rebuilt on every pick so the highlight moves: the current kind gets the
    /// Chosen brush and every other row gets Plain.
    /// </summary>
    void ShowKinds() => Kinds.ItemsSource = Every
        .Where(k => AllowTime || k.Kind != GoalKind.Time)
        .Select(k => new KindRow(k.Name, k.Kind, k.Kind == _kind ? Chosen : Plain)).ToList();

    // the preview harness: open the window already on a kind
    internal void PreviewItemSearch()
    {
        Pick(GoalKind.Item);
        // a search in the window's own language
        PickInput.Text = Lang.Language == "en" ? "Ludra" : "рудры";
    }

    // the harness opens the window on a stopwatch
    internal void PreviewTime() => Pick(GoalKind.Time);

    void Kind_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement f && f.DataContext is KindRow k) Pick(k.Kind);
    }

    // countable things resolve to an id before they count;
    // the other kinds need none
    void Pick(GoalKind kind)
    {
        _kind = kind;
        // Clears the subject so an id picked under one kind, such as a mob id, is not reused under
        // another.
        _subject = 0;
        _subjectName = "";
        ShowKinds();

        bool subject = kind is GoalKind.Item or GoalKind.Mob or GoalKind.Resource
                            or GoalKind.Recipe;
        PickPanel.Visibility     = subject ? Visibility.Visible : Visibility.Collapsed;
        ChoicesPanel.Visibility  = subject ? Visibility.Visible : Visibility.Collapsed;
        // The time kind has no search panels, so the window shrinks to 260 instead of 550.
        Height = kind == GoalKind.Time ? 260 : 550;
        ChoiceColumnTitle.Text = kind == GoalKind.Item ? Lang.L("cs099") : "ID";
        // Drops results left over from the previous kind's search.
        Choices.ItemsSource = null;

        PickHint.Text = kind switch
        {
            GoalKind.Item     => Lang.L("cs100"),
            GoalKind.Mob      => Lang.L("cs101"),
            GoalKind.Resource => Lang.L("cs102"),
            GoalKind.Recipe   => Lang.L("cs103"),
            _ => ""
        };

        // the default amount of each kind
        _amount = kind switch
        {
            GoalKind.Time       => 30,         // minutes
            GoalKind.Kinah      => 1_000_000,
            GoalKind.Loot       => 5_000_000,
            GoalKind.Experience => 10_000_000,
            GoalKind.Abyss      => 1_000,
            GoalKind.Item or GoalKind.Resource => 100,
            GoalKind.Recipe     => 10,
            GoalKind.PvpKills   => 10,
            GoalKind.PvpAp      => 5_000,
            _                   => 100
        };

        // a kind without a subject clears the search
        if (!subject) PickInput.Text = "";
        TimePresets.Visibility = kind == GoalKind.Time ? Visibility.Visible : Visibility.Collapsed;
        Told();
    }

    void TimePreset_Click(object sender, RoutedEventArgs e)
    {
        // Only a numeric Tag counts: a Tag of "60" sets the amount to 60 minutes and updates the
        // summary, and any other Tag is ignored.
        if (sender is Button b && b.Tag is string t && long.TryParse(t, out var minutes))
        {
            _amount = minutes; Told();
        }
    }

    void Pick_Changed(object sender, TextChangedEventArgs e)
    {
        var q = PickInput.Text.Trim();
        // A query shorter than two characters after trimming empties the list and skips the
        // lookups.
        if (q.Length < 2) { Choices.ItemsSource = null; return; }

        var found = new List<Choice>();
        if (_kind == GoalKind.Recipe)
        {
            // Each recipe row notes how many entries the recipe needs, and falls back to the bare
            // id when the item has no name.
            foreach (var (iid, r) in _recipes.Find(q, _names, 40))
                found.Add(new(_names.ItemName(iid) ?? $"{iid}",
                              Lang.L("cs104", r.Needs.Count), DropWindow.GradeBrush(_names.Quality(iid)), iid));
        }
        else if (_kind == GoalKind.Mob)
        {
            // a known number resolves directly, as the item side does
            if (int.TryParse(q, out var exact))
            {
                var named = _names.NpcName(exact);
                if (named is not null)
                    found.Add(new(named, $"{exact}", Themes.Brush("Ink"), exact));
            }
            foreach (var (nid, name) in _drops.FindNpcs(q, 20))
                found.Add(new(_names.NpcName(nid) ?? name, $"{nid}", Themes.Brush("Ink"), nid));
        }
        else
        {
            // Item and resource goals both search items here.
            if (int.TryParse(q, out var exact))
            {
                var named = _names.ItemName(exact);
                if (named is not null)
                    found.Add(new(named, $"{exact}",
                                  DropWindow.GradeBrush(_names.Quality(exact)), exact));
            }
            // The note shows the vendor price with group separators before the id when it is above
            // zero, for example "1,500 · 123".
            foreach (var iid in _names.FindItems(q, 25))
                found.Add(new(_names.ItemName(iid) ?? $"{iid}",
                    _prices.Vendor(iid) > 0 ? $"{_prices.Vendor(iid):N0} · {iid}" : $"{iid}",
                    DropWindow.GradeBrush(_names.Quality(iid)), iid));
        }

        // DistinctBy keeps the first row for each id, so an exact numeric match added earlier wins
        // over the same id found by search; at most 40 rows are shown.
        Choices.ItemsSource = found.DistinctBy(c => c.Id).Take(40).ToList();
    }

    void Choice_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement f && f.DataContext is Choice c)
        {
            // Choosing only records the subject and refreshes the summary; the window stays open
            // until OK.
            _subject = c.Id; _subjectName = c.Name; Told();
        }
    }

    void Told()
    {
        bool subject = _kind is GoalKind.Item or GoalKind.Mob or GoalKind.Resource
                            or GoalKind.Recipe;
        // Subject kinds show a placeholder until something is chosen, and the other kinds show
        // their own display name.
        ChosenText.Text = subject
            ? (_subject == 0 ? Lang.L("cs105") : _subjectName)
            : Every.First(k => k.Kind == _kind).Name;
        AmountText.Text = Lang.L("cs106", _amount) + (_kind == GoalKind.Time ? Lang.L("cs107") : "") + Lang.L("cs108");
    }

    void Ok_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        bool subject = _kind is GoalKind.Item or GoalKind.Mob or GoalKind.Resource
                            or GoalKind.Recipe;
        if (subject && _subject == 0) return;       // nothing chosen yet

        // the amount is asked before the goal is made
        var ask = new AmountWindow(_kind == GoalKind.Time ? Lang.L("cs109") : Lang.L("cs110"),
                                   ChosenText.Text, _amount) { Owner = this };
        // Cancelling the amount dialog returns to the picker with the kind and subject still set.
        if (ask.ShowDialog() != true) return;       // back to the picker

        // The target comes from the amount dialog, not from _amount, and a goal without a subject
        // takes the kind's display name shown in ChosenText.
        Result = new FarmGoal
        {
            Kind        = _kind,
            Target      = ask.Value,
            Subject     = _subject,
            SubjectName = _subjectName.Length > 0 ? _subjectName : ChosenText.Text
        };
        DialogResult = true;
        Close();
    }

    void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Result stays null, which callers read as a cancel.
        DialogResult = false;
        Close();
    }

    void Window_Drag(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    record KindRow(string Name, GoalKind Kind, Brush Back);
    record Choice(string Name, string Note, Brush Colour, int Id);
}
