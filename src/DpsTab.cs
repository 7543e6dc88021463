/*
 * A WPF tab that shows a live meter of damage, healing or deaths per player, fed by a DPS service.
 * A 250 ms timer calls Poll. Poll reads health and state from a shared snapshot coordinator when
 * one is set, and from the service otherwise. It then picks the state to show from the run
 * segment, the pinned target or the grouped target chips, and redraws the player rows, fight
 * metrics and target chips. Clicking a row opens player details, and ShowSkills loads skills,
 * totals and buffs, using a ticket counter to drop stale replies. Clearing records the live fight
 * and its damage so the view stays blank until that fight grows or a new one starts. Use must
 * supply a service before polling does anything, and Configure supplies the config that the group
 * filter and share mode read.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using static AionDropTracker.SkillNames;

namespace AionDropTracker;

public partial class DpsTab : UserControl
{
    /// <summary>
    /// Process start time in Unix seconds. Poll compares it with a history entry's StartedAt, so
    /// the restart fallback only restores fights that began after this launch.
    /// </summary>
    private static readonly double LaunchedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>User class-color overrides: class key to hex, from config.</summary>
    internal static Dictionary<string, string> ClassOverrides { get; set; } = [];

    /// <summary>
    /// The eight canonical lowercase class keys. ClassKey falls back to matching the localized
    /// "osClass_" + key text against these, and ClassOverrides is looked up by the same keys.
    /// </summary>
    internal static readonly string[] ClassKeys =
        ["gladiator", "templar", "ranger", "assassin", "sorcerer", "elementalist", "cleric", "chanter"];

    /// <summary>
    /// Drives Poll every 250 ms while running. Resume starts it and Pause stops it, and Poll's
    /// error path restarts it when the tab is visible.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private AionDropTracker.Services.DpsService? _service;
    /// <summary>
    /// _state is what DrawState last showed. _lastFight holds the latest active live state that had
    /// players, and it stays on screen after that fight ends.
    /// </summary>
    private DpsState? _state, _lastFight;     // last non-empty live fight
    /// <summary>
    /// Poll tries the history lookup only when more than five seconds have passed since this time.
    /// </summary>
    private DateTime _savedFightCheckedAt;    // throttles the history fallback lookup
    private bool _savedFightOff;               // manual Clear: do not auto-restore the last fight
    /// <summary>
    /// The last target list from the service. The more/less chip redraws from this cache without a
    /// new request.
    /// </summary>
    private AionDropTracker.Services.DpsTargetRow[] _targets = [];
    /// <summary>
    /// _segment is "fight" or "run". _metric is "damage", "healing" or "deaths". The segment
    /// buttons set one or the other, and DrawState sorts, totals and sizes bars by _metric.
    /// </summary>
    private string _segment = "fight", _metric = "damage";
    /// <summary>
    /// Non-null while a saved fight chosen through ShowFight is shown. Poll then skips the live
    /// refresh, and the skills, player and buff requests use this id instead of "current".
    /// </summary>
    private string? _selectedFight;
    private long? _pinnedTarget;   // null: auto, -1: all targets, ID: single target
    /// <summary>
    /// Sentinel stored in _pinnedTarget to ask for the all-targets state.
    /// </summary>
    private const long AllTargets = -1;
    /// <summary>
    /// Set by ClearDpsAsync with the fight id and total damage seen at clear time. Example: cleared
    /// at 50,000 damage in fight A. A later live state of fight A at 50,000 is still replaced by an
    /// empty state, while 50,001 damage or a different fight id unhides it and resets the flag.
    /// </summary>
    private bool _ignoreLiveUntilDamage;
    private string? _clearFight;
    private long _clearDamage;
    // After a clear, the live fight stays hidden until new damage arrives.
    private long? _selectedPlayer;
    /// <summary>
    /// Stops overlapping polls. Timer ticks and many click handlers call Poll without awaiting it.
    /// </summary>
    private bool _busy;
    private AppearanceConfig? _config;
    /// <summary>
    /// True when the last drawn state has any player whose InParty is set. It only changes the
    /// group button tooltip.
    /// </summary>
    private bool _partyKnown;
    /// <summary>
    /// When false, only the first three target groups get chips and a "more" chip follows.
    /// </summary>
    private bool _targetsExpanded;
    /// <summary>
    /// Ids behind a chip that groups several same-named targets. When more than one id is set, Poll
    /// fetches each target state and merges them.
    /// </summary>
    private long[]? _selectedTargetIds;
    /// <summary>
    /// The fight id whose score request was already started. Used with _scorePanel so the score is
    /// requested once per fight and re-added on later redraws.
    /// </summary>
    private string? _scoreAddedFight;
    /// <summary>
    /// The arrived score row. DrawState clears FightMetrics on every draw, so this panel is added
    /// back each time.
    /// </summary>
    private DockPanel? _scorePanel;
    /// <summary>
    /// Static, so the open or closed state of the two buff sections survives skill reloads and
    /// other tab instances.
    /// </summary>
    private static bool _playerBuffsOpen, _bossBuffsOpen;
    /// <summary>
    /// Incremented by each ShowSkills call. A reply whose ticket no longer matches belongs to an
    /// older request and is dropped.
    /// </summary>
    private int _skillsTicket;

    /// <summary>
    /// Seven brushes, indexed in the same order as the seven rates in SkillRow and ShowSkills:
    /// crit, perfect, double, front, back, parry, multi. Front and back share one color.
    /// </summary>
    private static readonly Brush[] RateBrushes =
        new[] { "#FF7A85", "#6EE7A0", "#F2C66D", "#67C8FF", "#67C8FF", "#AEB4DA", "#FF8FB8" }
            .Select(c => (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)))
            .ToArray();
    /// <summary>
    /// Gold used for filled spec dots, the DPS tile and skill total text.
    /// </summary>
    private static readonly Brush SpecOn = new SolidColorBrush(Color.FromRgb(242, 198, 109));
    /// <summary>
    /// The same gold at alpha 85, used as the skill damage bar fill.
    /// </summary>
    private static readonly Brush TotalBar = new SolidColorBrush(Color.FromArgb(85, 242, 198, 109));

    /// <summary>Shared live snapshot source; null makes the tab poll the service itself.</summary>
    internal DpsSnapshotCoordinator? SnapshotCoordinator { get; set; }

    /// <summary>
    /// Without a config, DrawState treats group-only and group share as off and Group_Click does
    /// nothing.
    /// </summary>
    internal void Configure(AppearanceConfig config)
    {
        // DrawState reads GroupOnly, GroupShare and ShowFightScore from this object at draw time.
        _config = config;
        // Syncs the toggle with the stored setting without raising Group_Click.
        GroupButton.IsChecked = config.Overlay.GroupOnly;
        UpdateGroupTooltip();
    }

    /// <summary>NPC template name for a fight's target (null if unknown).</summary>
    public Func<int, string?>? NpcName { get; set; }
    /// <summary>True while the connected server is Global (English-only).</summary>
    public Func<bool>? IsGlobalClient { get; set; }

    /// <summary>Class and skill icons.</summary>
    internal Icons? ClassIcons { get; set; }
    /// <summary>Details presentation mode.</summary>
    internal Func<string>? DetailsView { get; set; }
    /// <summary>
    /// Raised by History_Click when past fights are not entitled.
    /// </summary>
    internal event Action? ProRequested;
    /// <summary>Settings for sharing a fight log.</summary>
    internal int FightLogServer { get; set; }
    /// <summary>
    /// This flag and the next are passed as-is to FightLogActions.Share from the row menu.
    /// </summary>
    internal bool FightLogShowNames { get; set; }
    internal bool FightLogConfirm { get; set; } = true;

    /// <summary>
    /// Re-renders the shown fight and the open skill breakdown, e.g. after a locale change.
    /// </summary>
    internal void RefreshClasses()
    {
        // Before Use there is no service, so the waiting card is shown again in the current
        // language. When an error card is up, a poll is retried.
        if (_service is null) Problem(Lang.L("cs030"), Lang.L("cs031"));
        else if (ProblemCard.IsVisible) _ = Poll();
        // Redrawing re-resolves target names and class names through Lang and NpcName.
        if (_state is not null) DrawState(_state);
        // The skill card is reloaded only if the selected player is still present in the shown
        // state.
        if (_selectedPlayer is { } id)
        {
            var player = _state?.Players.FirstOrDefault(p => p.Id == id);
            if (player is not null) _ = ShowSkills(player);
        }
    }

    public DpsTab()
    {
        // The wide layout is the default until the first resize.
        InitializeComponent();
        // Responsive layout. Below 920 DIPs the side column shrinks to zero and the fight card
        // moves under the player rows in a second auto row. At 920 or more the fight card sits in
        // a 300-DIP right column.
        SizeChanged += (_, _) =>
        {
            var markup = ActualWidth < 920;
            FightLayout.ColumnDefinitions[1].Width = markup
                ? new GridLength(0) : new GridLength(300);
            // Rows are cleared on every resize so repeated size changes do not stack rows. The
            // wide layout has no row definitions, so both cards share the single implicit row.
            FightLayout.RowDefinitions.Clear();
            if (markup)
            {
                FightLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                FightLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetColumn(FightCard, markup ? 0 : 1);
            Grid.SetRow(FightCard, markup ? 1 : 0);
            Grid.SetColumn(PlayerRows, 0);
            Grid.SetRow(PlayerRows, 0);
            FightCard.Margin = markup ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        };
        // Poll catches its own exceptions, so the async lambda does not surface failures to the
        // dispatcher.
        _timer.Tick += async (_, _) => await Poll();
        // Buttons are built once here and rebuilt after each segment click.
        DrawSegmentControls();
        // The tab starts on the waiting card until Use supplies a service.
        Problem(Lang.L("cs030"), Lang.L("cs031"));
    }

    /// <summary>
    /// Hides the content and shows the error card. A later successful poll reverses both.
    /// </summary>
    internal void Problem(string title, string detail)
    {
        ProblemTitle.Text = title;
        ProblemDetail.Text = detail;
        ProblemCard.Visibility = Visibility.Visible;
        ContentScroll.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces the current service and shows a connecting card until the first good poll hides it.
    /// </summary>
    internal void Use(AionDropTracker.Services.DpsService service)
    {
        _service = service;
        Problem(Lang.L("cs032"), Lang.L("cs033"));
        Resume();
    }

    internal void Resume()
    {
        if (_service is null) return;
        // In smoke mode no timer runs. SmokeCheck drives every call itself.
        if (App.Smoke) return;
        _timer.Start();
        // The first poll runs at once instead of waiting for the first tick.
        _ = Poll();
    }

    internal void Pause() => _timer.Stop();

    /// <summary>
    /// One refresh cycle. It checks capture health, chooses and draws the state, and refreshes the
    /// target chips. Any failure ends on the error card.
    /// </summary>
    private async Task Poll()
    {
        // A hidden tab never fetches. Polls also skip while another is still running or before Use
        // has set a service.
        if (_busy || _service is null || !IsVisible) return;
        _busy = true;
        try
        {
            try
            {
                // With a coordinator, its cached snapshot is used. Only when it has none yet is
                // the coordinator asked to poll once.
                DpsViewSnapshot? coordinated = null;
                if (SnapshotCoordinator is not null)
                {
                    coordinated = SnapshotCoordinator.Current;
                    if (coordinated is null)
                    {
                        await SnapshotCoordinator.PollAsync();
                        coordinated = SnapshotCoordinator.Current;
                    }
                }
                // Without a coordinator snapshot, health comes straight from the service.
                var health = coordinated?.Health ?? await _service.Health();
                // Any capture value other than "ok" ends the cycle on the error card. Two known
                // codes get their own titles, and anything else gets a general one.
                if (health.Capture != "ok")
                {
                    var title = health.Capture switch
                    {
                        "no-driver" => Lang.L("cs034"),
                        "no-admin" => Lang.L("cs035"),
                        _ => Lang.L("cs032")
                    };
                    Problem(title, health.Message ?? Lang.L("cs036"));
                    return;
                }

                // One of two status texts, chosen by the game flag in the health reply.
                HealthText.Text = health.Game ? Lang.L("cs038") : Lang.L("cs039");

                // While a saved fight is shown, the whole live branch is skipped. The cycle only
                // hides the error card.
                if (_selectedFight is null)
                {
                    DpsState? live;
                    // The run segment shows dungeon-scope totals and ignores any pinned or grouped
                    // target.
                    var run = _segment == "run";
                    if (run)
                    {
                        live = await _service.StateScope("dungeon");
                    }
                    else if (_selectedTargetIds is { Length: > 1 })
                    {
                        // Each grouped target is fetched concurrently, and the results are merged
                        // into one view.
                        var group = await Task.WhenAll(_selectedTargetIds.Select(_service.State));
                        live = MergeTargetStates(group);
                    }
                    else if (_pinnedTarget == AllTargets)
                    {
                        // A pinned -1 asks for the all-targets state.
                        live = await _service.StateAll();
                    }
                    else
                    {
                        // Order of choice: a pinned single target, then the coordinator's state
                        // (an empty inactive state if the snapshot has none), then the service's
                        // default state.
                        live = _pinnedTarget is { } target
                            ? await _service.State(target)
                            : coordinated is not null ? coordinated.State ?? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null)
                            : await _service.State();
                    }
                    // Applies the post-clear suppression described at _ignoreLiveUntilDamage.
                    if (_ignoreLiveUntilDamage)
                    {
                        // The flag is reset only by an active state with a new fight id or more
                        // damage than at clear time.
                        if (live.Active && (live.FightId != _clearFight || live.TotalDamage > _clearDamage))
                            _ignoreLiveUntilDamage = false;
                        else
                            live = new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
                    }
                    // Run totals never feed _lastFight, so switching back to fight still shows the
                    // last fight.
                    if (!run)
                    {
                        // Any active fight with players becomes the fallback, and it re-enables
                        // restoring after a manual clear.
                        if (live.Active && live.Players.Length > 0) { _lastFight = live; _savedFightOff = false; }
                        else if (!live.Active && !_savedFightOff && _selectedTargetIds is null && _pinnedTarget is null && coordinated is null
                                 && DateTime.Now - _savedFightCheckedAt > TimeSpan.FromSeconds(5))
                        {
                            // Restart fallback: the newest fight from this launch.
                            _savedFightCheckedAt = DateTime.Now;
                            // Reads up to ten history entries and uses the first one. That fight
                            // is restored only if it began after launch, differs from the stored
                            // last fight and is not the cleared fight. It is then fetched in full
                            // and marked inactive.
                            var latest = (await _service.History(10, CancellationToken.None)).FirstOrDefault();
                            if (latest is not null && latest.StartedAt >= LaunchedAt
                                && latest.FightId != _lastFight?.FightId && latest.FightId != _clearFight)
                                _lastFight = (await _service.Fight(latest.FightId, CancellationToken.None)) with
                                { Active = false };
                        }
                    }
                    // Run totals, pinned targets and grouped targets always show the live
                    // result; otherwise the last fight stays on screen once the live one ends.
                    var bufferable = run || _pinnedTarget is not null || _selectedTargetIds is not null;
                    // Example: live inactive in plain fight mode gives _lastFight when there is
                    // one, or else the empty live state. An active live state, or any run, pinned
                    // or grouped view, shows live as-is.
                    _state = !live.Active && !bufferable ? _lastFight ?? live : live;

                    // The party reply itself is not used; only its success matters. A failed HTTP
                    // request sets _partyKnown to false, and other exceptions reach the outer
                    // catch.
                    try { await _service.Party(); _partyKnown = _state?.Players.Any(p => p.InParty is not null) ?? false; }
                    catch (HttpRequestException) { _partyKnown = false; }
                    if (_state is not null) DrawState(_state);
                    // Chips are rebuilt after the state is drawn, from a fresh target list each
                    // cycle.
                    _targets = await _service.Targets();
                    DrawTargets(_targets);
                }
                // Reaching here means the cycle succeeded, including the saved-fight case.
                ProblemCard.Visibility = Visibility.Collapsed;
                ContentScroll.Visibility = Visibility.Visible;
            }
            catch (Exception exception)
            {
                // Shows the error text and keeps the timer going while visible. The busy flag is
                // still reset by the finally block below.
                Problem(Lang.L("cs041"), exception.Message);
                if (IsVisible) _timer.Start();
            }
        }
        finally
        {
            // Always released, so the next tick can poll again.
            _busy = false;
        }
    }

    /// <summary>
    /// Runs one poll on demand outside the timer.
    /// </summary>
    internal Task Preview() => Poll();

    /// <summary>
    /// Polls, then opens the skill breakdown of the first player in the new state, if there is one.
    /// </summary>
    internal async Task PreviewSkills()
    {
        await Poll();
        if (_state?.Players.FirstOrDefault() is { } player) await ShowSkills(player);
    }

    /// <summary>
    /// Rebuilds every chip. The first two are fixed: auto (null target) and all targets (-1).
    /// </summary>
    private void DrawTargets(DpsTargetRow[] targets)
    {
        TargetChips.Children.Clear();
        TargetChips.Visibility = Visibility.Visible;
        TargetChips.Children.Add(Chip(Lang.L("ui232"), null, false, _pinnedTarget is null));
        TargetChips.Children.Add(Chip(Lang.L("dpsGroupTotal"), AllTargets, false, _pinnedTarget == AllTargets));
        // Bosses are sorted first, then rows are grouped by resolved name. Several targets with
        // the same name collapse into one chip that carries all their ids, and groups keep the
        // order of their first row.
        var all = targets.OrderByDescending(t => t.IsBoss).GroupBy(t => ResolveTargetName(t.Target))
            .Select(g => new { Name = g.Key, Rows = g.ToArray() }).ToArray();
        // Only the first three groups are shown unless the list is expanded.
        foreach (var entry in _targetsExpanded ? all : all.Take(3))
        {
            var first = entry.Rows[0];
            // A grouped chip shows its count. A single chip shows its duration as mm:ss, for
            // example 95 seconds as "01:35".
            var age = entry.Rows.Length > 1
                ? Lang.L("dpsTargetCount", entry.Rows.Length)
                : "  ·  " + TimeSpan.FromSeconds(first.DurationSec).ToString(@"mm\:ss");
            // The chip pins its first row's id and is highlighted when any of its ids is pinned.
            // All ids are passed so a click can group them.
            TargetChips.Children.Add(Chip((first.IsBoss ? "★ " : "") + entry.Name + age,
                first.Id, first.IsBoss, entry.Rows.Any(x => _pinnedTarget == x.Id),
                entry.Rows.Select(x => x.Id).ToArray()));
        }
        // Example: five groups collapsed shows three chips plus "more" with 2.
        if (all.Length > 3) TargetChips.Children.Add(MoreTargetsChip(all.Length - 3));
    }

    /// <summary>
    /// One row of toggles mixes two separate choices: fight/run for _segment and
    /// damage/healing/deaths for _metric. Rebuilding it keeps each button's checked state in step
    /// with both.
    /// </summary>
    private void DrawSegmentControls()
    {
        SegmentControls.Children.Clear();
        (string Id, string Key)[] items =
        [
            ("fight", "segFight"),
            ("run", "segRun"),
            ("damage", "segDamage"),
            ("healing", "segHealing"),
            ("deaths", "segDeaths")
        ];
        // Toggles are not grouped, so the checked states come only from the fields on the next
        // rebuild.
        foreach (var (id, key) in items)
        {
            var button = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = Lang.L(key),
                IsChecked = _segment == id || _metric == id,
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(10, 4, 10, 4)
            };
            button.SetResourceReference(StyleProperty, "Pill");
            // A click leaves any saved fight, polls, and rebuilds the buttons so the checks move.
            button.Click += (_, _) =>
            {
                if (id is "fight" or "run") _segment = id; else _metric = id;
                _selectedFight = null;
                _ = Poll();
                DrawSegmentControls();
            };
            SegmentControls.Children.Add(button);
        }
        // The reset button exists only in the run segment.
        if (_segment == "run")
        {
            var reset = new Button
            {
                Content = Lang.L("segNewRun"),
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(10, 4, 10, 4)
            };
            reset.Click += (_, _) =>
            {
                // Asks the service to reset the dungeon scope. The poll right after it shows the
                // result.
                _service?.ResetScope("dungeon");
                _ = Poll();
            };
            SegmentControls.Children.Add(reset);
        }
    }

    /// <summary>
    /// The "more"/"less" chip. Clicking it flips _targetsExpanded and redraws from the cached
    /// _targets without a request.
    /// </summary>
    private Border MoreTargetsChip(int remaining)
    {
        var border = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(10),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#33FFFFFF")!,
            Background = (Brush)new BrushConverter().ConvertFrom("#0DFFFFFF")!
        };
        border.Child = new TextBlock
        {
            Text = _targetsExpanded ? Lang.L("dpsLessTargets") : Lang.L("dpsMoreTargets", remaining),
            FontSize = 12,
            Foreground = (Brush)FindResource("Faint")
        };
        border.MouseLeftButtonDown += (_, e) =>
        {
            // Marks the click handled so it does not reach parent handlers.
            e.Handled = true;
            _targetsExpanded = !_targetsExpanded;
            DrawTargets(_targets);
        };
        return border;
    }

    /// <summary>
    /// target null means auto, AllTargets means all targets, and any other value is a target id.
    /// targetIds carries every id of a grouped chip.
    /// </summary>
    private Border Chip(string text, long? target, bool boss, bool on, long[]? targetIds = null)
    {
        var border = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(10),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1)
        };
        // Boss chips get gold borders and text. A selected chip gets a stronger background.
        border.BorderBrush = (Brush)new BrushConverter().ConvertFrom(boss ? "#66FCD34D" : "#33FFFFFF")!;
        border.Background = (Brush)new BrushConverter().ConvertFrom(
            on ? (boss ? "#40FCD34D" : "#33FFFFFF") : "#0DFFFFFF")!;
        // Tooltips are set only for auto, all-targets and boss chips. Other chips have none.
        border.ToolTip = target is null
            ? Lang.L("ui230")
            : target == AllTargets
                ? Lang.L("dpsGroupTotalD")
                : boss ? Lang.L("ui228") : null;
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = (Brush)new BrushConverter().ConvertFrom(boss ? "#FCD34D" : "#DDE3F3")!
        };
        // Selecting a chip sets the pin and grouping, leaves any saved fight, and polls.
        border.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (_service is null) return;
            // A chip with one id clears any earlier grouping, so Poll falls back to the
            // pinned-target branch.
            _selectedTargetIds = targetIds is { Length: > 1 } ? targetIds : null;
            _pinnedTarget = target;
            _selectedFight = null;
            // Run totals ignore targets, so choosing a target switches back to the fight segment.
            if (_segment == "run")
            {
                _segment = "fight";
                DrawSegmentControls();
            }
            _ = Poll();
        };
        return border;
    }

    /// <summary>Sums several live target states into one view.</summary>
    private static DpsState MergeTargetStates(DpsState[] states)
    {
        // An empty input gives the same empty inactive state used elsewhere.
        if (states.Length == 0)
            return new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
        // Players with the same Id across states become one entry. Damage, DPS, hits, healing and
        // HPS are summed, MaxHit takes the maximum, and all other fields come from the first
        // occurrence. ContributionDamage stays null unless some entry has one; then entries
        // without it count their Damage. Example: self damage D in both states, one with
        // contribution D−100, gives 2D−100.
        var players = states
            .SelectMany(s => s.Players)
            .GroupBy(p => p.Id)
            .Select(group => group.First() with
            {
                Damage = group.Sum(p => p.Damage),
                Dps = group.Sum(p => p.Dps),
                Hits = group.Sum(p => p.Hits),
                MaxHit = group.Max(p => p.MaxHit),
                HealTotal = group.Sum(p => p.HealTotal),
                Hps = group.Sum(p => p.Hps),
                ContributionDamage = group.Any(p => p.ContributionDamage is not null)
                    ? group.Sum(p => p.ContributionDamage ?? p.Damage) : null
            })
            .ToArray();
        // Fight-level fields come from the first state. The merge is active if any state is
        // active, starts at the earliest known start, lasts as long as the longest state, and
        // totals the merged players' damage.
        var first = states[0];
        return first with
        {
            Active = states.Any(s => s.Active),
            StartedAt = states.Where(s => s.StartedAt.HasValue).Min(s => s.StartedAt),
            DurationSec = states.Max(s => s.DurationSec),
            TotalDamage = players.Sum(p => p.Damage),
            Players = players
        };
    }

    /// <summary>
    /// Redraws the fight card, the metric list and one row per shown player for the current metric.
    /// It also closes the skill card if the selected player is no longer shown.
    /// </summary>
    private void DrawState(DpsState state)
    {
        // The resolved name is reused for the header, the copied chat line and the shared log.
        var targetName = ResolveTargetName(state.Target);
        TargetText.Text = targetName;
        // The boss status uses the "killed" text only when HpPct is exactly 0.
        FightStatus.Text = state.Target?.IsBoss is true
            ? Lang.L("dpsBossStatus", state.Target.HpPct is { } hp && hp == 0 ? Lang.L("dpsKilled") : Lang.L("dpsAlive"))
            : Lang.L("dpsTargetStatus");
        // The HP bar is clamped to 0–100 and hidden when the target's HP percent is unknown.
        FightHp.Value = Math.Clamp(state.Target?.HpPct ?? 0, 0, 100);
        FightHp.Visibility = state.Target?.HpPct is null ? Visibility.Collapsed : Visibility.Visible;
        FightClassIcon.Source = state.Target?.IsBoss == true ? ClassIcons?.ClassOf("gladiator") : null;
        PlayerRows.Children.Clear();
        // In open world only the local player is listed. Otherwise group-only keeps self plus
        // players whose InParty is true.
        var openWorld = FieldBosses.IsOpenWorld(state.Target?.NpcId);
        // Rows are sorted descending by the current metric, with deaths widened to long.
        var players = state.Players
            .Where(p => p.IsSelf || (!openWorld && (_config?.Overlay.GroupOnly != true || p.InParty == true)))
            .OrderByDescending(p => _metric == "healing" ? p.HealTotal : _metric == "deaths" ? (long)p.Deaths : p.Damage)
            .ToArray();
        // Total of the shown players for the chosen metric.
        var counted = players.Sum(p => _metric == "healing" ? p.HealTotal
                                       : _metric == "deaths" ? (long)p.Deaths : p.Damage);
        // Denominator for shares and the own-result percent. Unlike counted, it prefers
        // ContributionDamage when present.
        var shownCounted = players.Sum(p => _metric == "healing" ? p.HealTotal
                                            : _metric == "deaths" ? (long)p.Deaths
                                            : p.ContributionDamage ?? p.Damage);
        // Numerator matching shownCounted, so self's percent and group shares use the same basis.
        long ValueOf(DpsPlayer p) => _metric == "healing" ? p.HealTotal
            : _metric == "deaths" ? (long)p.Deaths : p.ContributionDamage ?? p.Damage;
        // Open world: share is measured against the monster's max HP.
        if (openWorld && state.Target?.MaxHp is { } worldHp && worldHp > 0)
            players = [.. players.Select(p => p with
            {
                Share = (p.ContributionDamage ?? p.Damage) / (double)worldHp
            })];
        // Group share: shares are counted among the shown players only.
        else if (_config?.Overlay.GroupShare == true && shownCounted > 0)
            players = [.. players.Select(p => p with { Share = (double)ValueOf(p) / shownCounted })];
        // The filtered view with its recomputed total and resolved target name. The share menu
        // item sends this view rather than the raw state.
        var displayState = state with
        {
            Players = players,
            TotalDamage = counted,
            Target = state.Target is null ? null : state.Target with { Name = targetName }
        };
        // The largest metric value, kept at least 1, so bar widths never divide by zero even with
        // no players.
        var top = Math.Max(1, players.Select(p =>
            _metric == "healing" ? p.HealTotal : _metric == "deaths" ? (long)p.Deaths : p.Damage)
            .DefaultIfEmpty(1).Max());
        // Metrics are rebuilt from scratch on each draw.
        FightMetrics.Children.Clear();
        AddFightMetric(Lang.L("dpsDuration"),
            TimeSpan.FromSeconds(state.DurationSec).ToString(@"m\:ss"));
        // The title follows the metric. The value is counted, the raw sum of the shown players.
        AddFightMetric(Lang.L(_metric == "healing" ? "segHealing" : _metric == "deaths" ? "segDeaths" : "dpsTotalDamage"), counted.ToString("N0", Lang.Culture));
        // Sums HPS for healing and DPS for the other two metrics.
        AddFightMetric(Lang.L(_metric == "healing" ? "segHps" : _metric == "deaths" ? "segDeaths" : "dpsGroupDps"),
            (_metric == "healing" ? players.Sum(p => p.Hps) : players.Sum(p => p.Dps)).ToString("N0", Lang.Culture));
        // The leader is the first row in the current sort, but the value shown is always its DPS.
        var leader = players.FirstOrDefault();
        AddFightMetric(Lang.L("dpsBestDps"),
            leader is null
                ? "—"
                : (leader.Name ?? Lang.L("cs046")) + " · " + leader.Dps.ToString("N0", Lang.Culture));
        // Rank is self's 1-based position in the sorted, filtered list. Example: self second with
        // 200 of a shown total of 800 gives "#2 · 25.0%".
        var self = players.FirstOrDefault(p => p.IsSelf);
        var rank = self is null ? 0 : Array.IndexOf(players, self) + 1;
        var yourResult = Lang.L("dpsYourResult");
        AddFightMetric(yourResult,
            self is null
                ? "—"
                : $"#{rank} · {(shownCounted > 0 ? (double)ValueOf(self) / shownCounted : 0).ToString("P1", Lang.Culture)}",
            true);
        // Fight score of my run against history: boss fights only, once per fight,
        // appended when it arrives.
        if (_config?.Overlay.Meter.ShowFightScore == true
            && state.Target?.IsBoss == true && self is not null
            && !App.Smoke
            && _scoreAddedFight != state.FightId)
        {
            // The score request starts once per fight id. Clearing the old panel stops the
            // previous fight's score being re-added. The boss key is the NPC id as text, or the
            // resolved name when there is no id.
            _scoreAddedFight = state.FightId;
            _scorePanel = null;
            _ = AddScoreMetric(state.FightId,
                state.Target.NpcId?.ToString() ?? targetName, NormalizeClass(self.ClassId, self.ClassName) ?? "", self.Dps);
        }
        else if (_scorePanel is not null && _scoreAddedFight == state.FightId
                 && _config?.Overlay.Meter.ShowFightScore == true)
            FightMetrics.Children.Add(_scorePanel);

        // Only the metric panels carry fight details here.
        FightText.Text = "";

        var rankNumber = 0;
        foreach (var p in players)
        {
            rankNumber++;
            var row = new Grid { Height = 40, Margin = new Thickness(0, 0, 0, 5), Cursor = Cursors.Hand };
            var value = _metric == "healing" ? p.HealTotal : _metric == "deaths" ? (long)p.Deaths : p.Damage;
            // The bar fraction is value / top, clamped to 0.02–1. Example: 50,000 against a top of
            // 200,000 gives 0.25.
            var width = Math.Clamp(value / (double)top, 0.02, 1);
            var cls = NormalizeClass(p.ClassId, p.ClassName);
            // The class color feeds a left-to-right gradient at alpha 102, 33 and 8. Gray is used
            // if the brush is not a solid color.
            var clsBrush = ClassBrush(cls) as SolidColorBrush;
            var clsColor = clsBrush?.Color ?? Color.FromRgb(110, 120, 150);
            // Bar width is max(90, (ActualWidth − 330) × fraction), fixed at draw time. Example: a
            // 1230-wide tab at 0.25 gives 225 DIPs, and tiny values still get 90.
            var bar = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(102, clsColor.R, clsColor.G, clsColor.B), 0.0),
                        new GradientStop(Color.FromArgb(33, clsColor.R, clsColor.G, clsColor.B), 0.65),
                        new GradientStop(Color.FromArgb(8, clsColor.R, clsColor.G, clsColor.B), 1.0)
                    }
                },
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(90, (ActualWidth - 330) * width),
                IsHitTestVisible = false
            };
            row.Children.Add(bar);
            // A transparent-white layer over the bar. The local player gets the highlighted
            // border.
            var outline = new Border
            {
                BorderBrush = p.IsSelf ? (Brush)FindResource("Chosen") : (Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF))
            };
            row.Children.Add(outline);
            // The hover background is slightly brighter; leaving restores alpha 16, the same as
            // 0x10 above.
            row.MouseEnter += (_, _) => outline.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            row.MouseLeave += (_, _) => outline.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
            // A left click opens details at the click point, measured relative to this tab.
            row.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                await OpenDetails(p, e.GetPosition(this));
            };
            var inner = new Grid { Margin = new Thickness(12, 0, 12, 0) };
            // Six columns: rank, icon, name (star, min 35), value, per-second rate and share.
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // rank
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // icon
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 35 });  // name
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // value
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // dps
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // share
            inner.Children.Add(new TextBlock
            {
                Text = rankNumber.ToString(),
                Foreground = (Brush)FindResource("Faint"),
                Opacity = 0.65, FontSize = 11, Width = 18,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The icon goes in column 1 only when it exists. The rank stays in the default column
            // 0.
            var icon = ClassIcons?.ClassOf(cls, p.ClassIcon);
            if (icon is not null)
            {
                inner.Children.Add(new Image
                { Source = icon, Width = 26, Height = 26, Margin = new Thickness(3, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(inner.Children[^1], 1);
            }
            var nameText = new TextBlock
            {
                Text = p.Name ?? Lang.L("cs046"),
                Foreground = (Brush)FindResource("Ink"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 2);
            inner.Children.Add(nameText);
            var valueText = Cell(value.ToString("N0", Lang.Culture), (Brush)FindResource("Faint"));
            Grid.SetColumn(valueText, 3);
            inner.Children.Add(valueText);
            // Shows HPS for healing and DPS for damage and deaths.
            var dpsText = Cell(Lang.L("dpsPerSecond", (_metric == "healing" ? p.Hps : p.Dps).ToString("N0", Lang.Culture)), (Brush)FindResource("Ink"), true);
            Grid.SetColumn(dpsText, 4);
            inner.Children.Add(dpsText);
            // Share is the service value unless open-world or group share replaced it above.
            var shareText = Cell(p.Share.ToString("P1", Lang.Culture), (Brush)FindResource("Accent"));
            Grid.SetColumn(shareText, 5);
            inner.Children.Add(shareText);
            row.Children.Add(inner);
            // Copies a one-line summary of this player. Any exception from building the line or
            // from the clipboard is ignored, and then no toast appears.
            var copyItem = new MenuItem { Header = Lang.L("chatCopyPlayer") };
            copyItem.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(FightMath.ChatLine(targetName,
                        TimeSpan.FromSeconds(state.DurationSec).ToString(@"m\:ss"),
                        p.Name ?? Lang.L("cs046"), (long)p.Dps, p.Share, p.CritRate ?? 0));
                    AlertToast.Show(Lang.L("chatCopied"));
                }
                catch { }
            };
            var detailsItem = new MenuItem { Header = Lang.L("chatDetails") };
            detailsItem.Click += async (_, _) => await OpenDetails(p, Mouse.GetPosition(this));
            var shareItem = new MenuItem { Header = Lang.L("flShare") };
            // Shares displayState, so the log matches the filtered rows and the shown total.
            shareItem.Click += async (_, _) =>
            {
                if (_service is not null)
                    await FightLogActions.Share(Window.GetWindow(this), _service, FightLogs.FromState(displayState),
                        displayState, FightLogServer, FightLogShowNames, FightLogConfirm);
            };
            var armoryItem = new MenuItem { Header = Lang.L("dpsArmory") };
            // Only players with a name get a link. The name is URL-escaped into the query, and
            // shell execute opens the default browser.
            armoryItem.Click += (_, _) =>
            {
                if (!string.IsNullOrWhiteSpace(p.Name))
                    Process.Start(new ProcessStartInfo(
                        MainWindow.SiteBase + "/armory/?q=" + Uri.EscapeDataString(p.Name))
                    { UseShellExecute = true });
            };
            row.ContextMenu = new ContextMenu
            {
                Items =
                {
                    copyItem,
                    detailsItem,
                    shareItem,
                    new Separator(),
                    armoryItem
                }
            };
            PlayerRows.Children.Add(row);
        }
        // If the selected player is no longer among the shown rows, because of a filter or a new
        // fight, the skill card closes.
        if (_selectedPlayer is { } id)
        {
            if (!players.Any(p => p.Id == id))
            {
                _selectedPlayer = null;
                SkillCard.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Maps a class name to a canonical key. The input is trimmed and lowercased, English names map
    /// directly, and "fighter" and "spiritmaster" are aliases. Anything else is compared, ignoring
    /// case, with each key's localized name. It returns null when nothing matches or the input is
    /// null.
    /// </summary>
    internal static string? ClassKey(string? name)
    {
        var raw = name?.Trim();
        if (raw is null) return null;
        return raw.ToLowerInvariant() switch
        {
            "gladiator" => "gladiator",
            "fighter" or "templar" => "templar",
            "ranger" => "ranger",
            "assassin" => "assassin",
            "chanter" => "chanter",
            "cleric" => "cleric",
            "sorcerer" => "sorcerer",
            "elementalist" or "spiritmaster" => "elementalist",
            _ => ClassKeys.FirstOrDefault(k =>
                raw.Equals(Lang.L("osClass_" + k), StringComparison.OrdinalIgnoreCase))
        };
    }

    /// <summary>Ranking line of my run against history, added when it arrives.</summary>
    private async Task AddScoreMetric(string fightId, string boss, string className, double dps)
    {
        // The result is dropped when there is no score, when the shown fight changed while
        // waiting, or when the tab is unloaded.
        var score = await FightInsights.CachedScore(boss, className, dps);
        if (score is null || _state?.FightId != fightId || !IsLoaded) return;
        // The row is built on the UI thread and kept in _scorePanel, so later redraws of the same
        // fight can add it back.
        await Dispatcher.InvokeAsync(() =>
        {
            // The tier gives a hex color, or null for the default ink brush.
            var tier = FightInsights.TierColor(score.Tier);
            var panel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(new TextBlock { Text = Lang.L("fightScore"), Foreground = (Brush)FindResource("Faint"), FontSize = 12 });
            var value = new TextBlock
            {
                Text = Lang.L("fightScoreLabel", score.Percentile, score.Samples),
                Foreground = tier is null ? (Brush)FindResource("Ink") : new SolidColorBrush((Color)ColorConverter.ConvertFromString(tier)),
                FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right
            };
            DockPanel.SetDock(value, Dock.Right);
            panel.Children.Add(value);
            _scorePanel = panel;
            FightMetrics.Children.Add(panel);
        });
    }

    /// <summary>
    /// Returns a localized class name, or null. Class ids 1–9 map first (1 and 3 both give
    /// templar); otherwise the service name goes through ClassKey and then the ranger name checks.
    /// ClassBrush later maps this localized name back to its key through ClassKey's localized
    /// fallback.
    /// </summary>
    internal static string? NormalizeClass(int? classId, string? serviceName)
    {
        var key = classId switch
        {
            1 => "templar",
            2 => "gladiator",
            3 => "templar",
            4 => "ranger",
            5 => "assassin",
            6 => "sorcerer",
            7 => "elementalist",
            8 => "cleric",
            9 => "chanter",
            _ => null
        } ?? ClassKey(serviceName);
        // Two extra names are also accepted as ranger when nothing else matched.
        if (key is null
            && (string.Equals(serviceName, Lang.L("dpsLegacyRangerName"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(serviceName, Lang.L("dpsLegacyRangerNameEn"), StringComparison.OrdinalIgnoreCase)))
            key = "ranger";
        if (key is null
            && string.Equals(serviceName, Lang.L("osClass_ranger"), StringComparison.OrdinalIgnoreCase))
            key = "ranger";
        return key is null ? null : Lang.L("osClass_" + key);
    }

    /// <summary>
    /// The localized class name for the packet decoder's job number (the own meter's
    /// LocalDps.ClassOfJob). An unknown job gives "".
    /// </summary>
    internal static string NormalizeClass(int job)
    {
        // The job number is passed as unsigned. An empty key gives an empty name instead of a
        // lookup.
        var key = Services.Meter.LocalDps.ClassOfJob((uint)job);
        return key.Length == 0 ? "" : Lang.L("osClass_" + key.ToLowerInvariant());
    }

    /// <summary>
    /// An NPC-name lookup by id wins. Next comes the target name from the service, unless it equals
    /// the local player's name ignoring case. Otherwise the unknown-target text is used.
    /// </summary>
    private string ResolveTargetName(DpsTarget? target)
    {
        if (target?.NpcId is { } id && NpcName?.Invoke((int)id) is { Length: > 0 } name) return name;
        if (!string.IsNullOrWhiteSpace(target?.Name)
            && !string.Equals(target.Name, _state?.Players.FirstOrDefault(p => p.IsSelf)?.Name,
                              StringComparison.OrdinalIgnoreCase))
            return target.Name;
        return Lang.L("dpsUnknownTarget");
    }

    /// <summary>
    /// One label/value line with the value docked right. accent marks the own-result line.
    /// </summary>
    private void AddFightMetric(string title, string value, bool accent = false)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(new TextBlock { Text = title, Foreground = (Brush)FindResource("Faint"), FontSize = 12 });
        var valueBlock = new TextBlock
        {
            Text = value,
            Foreground = (Brush)FindResource(accent ? "Accent" : "Ink"),
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(valueBlock, Dock.Right);
        panel.Children.Add(valueBlock);
        FightMetrics.Children.Add(panel);
    }

    /// <summary>Group checkbox: confine displays to the in-game party.</summary>
    private void Group_Click(object sender, RoutedEventArgs e)
    {
        // The group toggle needs a config. It saves the choice and redraws the current state at
        // once, without polling.
        if (_config is null) return;
        _config.Overlay.GroupOnly = GroupButton.IsChecked == true;
        _config.Save();
        UpdateGroupTooltip();
        if (_state is not null) DrawState(_state);
    }

    /// <summary>
    /// The unknown-party tooltip appears only while group-only is on and no shown player has party
    /// info.
    /// </summary>
    private void UpdateGroupTooltip() => GroupButton.ToolTip =
        _config?.Overlay.GroupOnly == true && !_partyKnown
            ? Lang.L("dpsGroupUnknown")
            : Lang.L("dpsGroupTip");

    private async Task OpenDetails(DpsPlayer player, System.Windows.Point point)
    {
        if (_service is null) return;
        // The fight id is the saved fight, then the shown state's id, then "current".
        var fightId = _selectedFight ?? _state?.FightId ?? "current";
        if (FightDetailsRouting.UsesNewWindow(DetailsView?.Invoke()))
        {
            // The window mode passes the player with a normalized class name and the resolved
            // target name.
            FightDetailsWindow.Open(Window.GetWindow(this), _service, ClassIcons,
                player with { ClassName = NormalizeClass(player.ClassId, player.ClassName) },
                fightId, ResolveTargetName(_state?.Target));
            return;
        }
        // Otherwise the service is asked for details at screen coordinates, truncated to int. Any
        // failure is ignored.
        var screenPoint = PointToScreen(point);
        try { await _service.PlayerDetail(player.Id, fightId, (int)screenPoint.X, (int)screenPoint.Y); }
        catch { }
    }

    internal static Brush ClassBrush(string? name)
    {
        // An override is used only when the name maps to a key, the key has an entry and the hex
        // parses. Anything else gets the built-in color. A new brush is made on every call.
        if (ClassKey(name) is { } key && ClassOverrides.TryGetValue(key, out var hex) && TryColor(hex) is { } custom)
            return new SolidColorBrush(custom);
        return DefaultClassBrush(name);
    }

    /// <summary>Parsed color, or null when the text is empty or invalid; bad config cannot break rendering.</summary>
    internal static Color? TryColor(string? hex)
    {
        try
        {
            // ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" and named colors.
            return string.IsNullOrWhiteSpace(hex) ? null : (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { return null; }   // hand-edited / malformed value: keep the default
    }

    /// <summary>Built-in class colors (no user overrides).</summary>
    internal static Brush DefaultClassBrush(string? name) => new SolidColorBrush(ClassKey(name) switch
    {
        "templar" => Color.FromRgb(248, 113, 113),
        "gladiator" => Color.FromRgb(251, 146, 60),
        "ranger" => Color.FromRgb(66, 201, 181),
        "assassin" => Color.FromRgb(168, 85, 247),
        "chanter" => Color.FromRgb(52, 211, 153),
        "cleric" => Color.FromRgb(251, 191, 36),
        "sorcerer" => Color.FromRgb(232, 121, 249),
        "elementalist" => Color.FromRgb(34, 211, 238),
        _ => Color.FromRgb(148, 163, 184)
    });

    /// <summary>
    /// This button and the next two do nothing unless the tab is inside a MainWindow.
    /// </summary>
    private void Overlay_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.ToggleOverlay("dps");

    private void Shot_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.OverlayScreenshot();

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        // The label follows the pin state that TogglePin returns.
        if (Window.GetWindow(this) is MainWindow main)
            PinButton.Content = main.TogglePin() ? Lang.L("uiUnpin") : Lang.L("uiPin");
    }

    /// <summary>
    /// Builds the 15 skill-table columns from SkillColumns. The header and every skill row use this
    /// same layout so their columns line up.
    /// </summary>
    private static Grid SkillGrid()
    {
        var grid = new Grid();
        foreach (var (_, width) in SkillColumns)
            grid.ColumnDefinitions.Add(width == 0
                ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 140 }
                : new ColumnDefinition { Width = new GridLength(width) });
        return grid;
    }

    // (key, width in DIPs); width 0 means the star-sized skill-name column.
    private static readonly (string Key, double Width)[] SkillColumns =
    [
        ("dpsHSkill", 0), ("dpsHSpec", 50), ("dpsHHits", 46), ("dpsHCrit", 54), ("dpsHPerfect", 56),
        ("dpsHDouble", 56), ("dpsHFront", 52), ("dpsHBack", 54), ("dpsHParry", 56), ("dpsHMulti", 56),
        ("dpsHMultiDmg", 48), ("dpsHMin", 54), ("dpsHMax", 56), ("dpsHAvg", 56), ("dpsHTotal", 150)
    ];

    /// <summary>
    /// Column 0 cells are left-aligned with an 8-DIP gap, and the others are right-aligned with 6.
    /// The column is set on the cell before it is returned.
    /// </summary>
    private TextBlock Cell(string text, int column, Brush? brush = null, double size = 12.5)
    {
        var block = new TextBlock
        {
            Text = text,
            Foreground = brush ?? (Brush)FindResource("Ink"),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, column == 0 ? 8 : 6, 0)
        };
        Grid.SetColumn(block, column);
        return block;
    }

    /// <summary>Value cell of a player row.</summary>
    internal static TextBlock Cell(string text, Brush brush, bool bold = false) => new()
    {
        Text = text,
        Foreground = brush,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 0, 0),
        FontSize = 12
    };

    /// <summary>
    /// A summary tile: the label is uppercased with the UI culture above a larger bold value. The
    /// value uses the given brush or ink.
    /// </summary>
    private Border Tile(string label, string value, Brush? brush = null)
    {
        var tile = new Border
        {
            Padding = new Thickness(10, 7, 10, 8),
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("Line"),
            Background = (Brush)FindResource("PanelSoft")
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = label.ToUpper(Lang.Culture),
            Foreground = (Brush)FindResource("Faint"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            Foreground = brush ?? (Brush)FindResource("Ink"),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 3, 0, 0)
        });
        tile.Child = stack;
        return tile;
    }

    /// <summary>
    /// Copies the column widths from a fresh SkillGrid, then adds one header cell per column at
    /// 10.5 points.
    /// </summary>
    private void DrawSkillHeader()
    {
        if (SkillHeader.Children.Count > 0) return;      // static: draw once
        foreach (var def in SkillGrid().ColumnDefinitions)
            SkillHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = def.Width, MinWidth = def.MinWidth });
        for (var column = 0; column < SkillColumns.Length; column++)
        {
            var header = Cell(Lang.L(SkillColumns[column].Key), column,
                (Brush)FindResource("Faint"), 10.5);
            header.FontWeight = FontWeights.SemiBold;
            // Multi-word headers wrap and sit at the bottom of their cell.
            header.TextWrapping = TextWrapping.Wrap;
            header.TextTrimming = TextTrimming.None;
            header.VerticalAlignment = VerticalAlignment.Bottom;
            SkillHeader.Children.Add(header);
        }
    }

    /// <summary>
    /// One table row for a skill. Its damage bar is scaled against top, the largest damage in the
    /// list.
    /// </summary>
    private Border SkillRow(DpsSkill skill, long top)
    {
        var grid = SkillGrid();
        var nameStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var icon = ClassIcons?.SkillOf(skill.Icon);
        if (icon is not null)
            nameStack.Children.Add(new Image { Source = icon, Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 0) });
        // The name cell sits inside the icon stack in column 0.
        var nameCell = Cell(SkillName(skill), 0, size: 12.5);
        nameCell.FontWeight = FontWeights.SemiBold;
        nameStack.Children.Add(nameCell);
        grid.Children.Add(nameStack);
        var spec = new StackPanel
        { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
        spec.HorizontalAlignment = HorizontalAlignment.Right;
        spec.VerticalAlignment = VerticalAlignment.Center;
        // Five spec dots for levels 1–5. A dot is filled when its level is in skill.Spec.
        for (var level = 1; level <= 5; level++)
        {
            var on = skill.Spec?.Contains(level) == true;
            spec.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6, Margin = new Thickness(1.5, 0, 1.5, 0),
                Fill = on ? SpecOn : Brushes.Transparent,
                Stroke = on ? SpecOn : (Brush)FindResource("Faint"), StrokeThickness = 1
            });
        }
        Grid.SetColumn(spec, 1);
        grid.Children.Add(spec);
        grid.Children.Add(Cell(skill.Hits.ToString("N0", Lang.Culture), 2, size: 12.5));
        // Seven rates go to columns 3–9 in RateBrushes order. A rate is colored only when above
        // zero, and faint otherwise, including null.
        var rates = new[] { skill.CritRate, skill.PerfectRate, skill.DoubleRate, skill.FrontRate,
                            skill.BackRate, skill.ParryRate, skill.MultiRate };
        for (var column = 0; column < rates.Length; column++)
            grid.Children.Add(Cell(Rate(rates[column]), 3 + column,
                rates[column] is > 0 ? RateBrushes[column] : (Brush)FindResource("Faint")));
        // Multi damage shows a dash when missing or zero, and min and average show one when
        // missing.
        grid.Children.Add(Cell(skill.MultiDamage is > 0 ? skill.MultiDamage.Value.ToString("N0", Lang.Culture) : "—", 10, size: 12.5));
        grid.Children.Add(Cell(skill.MinHit?.ToString("N0", Lang.Culture) ?? "—", 11, size: 12.5));
        grid.Children.Add(Cell(skill.MaxHit.ToString("N0", Lang.Culture), 12, size: 12.5));
        grid.Children.Add(Cell(skill.AvgHit?.ToString("N0", Lang.Culture) ?? "—", 13, size: 12.5));
        var bar = new Grid { Margin = new Thickness(6, 3, 0, 3) };
        // Two star columns split the cell by damage / top. Example: 0.4 gives 0.4* filled and 0.6*
        // empty. Each is kept at least 0.001, and the top skill fills almost all of it.
        var width = top > 0 ? Math.Clamp(skill.Damage / (double)top, 0, 1) : 0;
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(width, 0.001), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - width, 0.001), GridUnitType.Star) });
        bar.Children.Add(new Border { Background = TotalBar, CornerRadius = new CornerRadius(3) });
        var totalText = new TextBlock
        {
            Text = skill.Damage.ToString("N0", Lang.Culture) + " (" + skill.Share.ToString("P1", Lang.Culture) + ")",
            Foreground = SpecOn, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 4, 2)
        };
        // The total text spans both bar columns, so it sits at the right edge whatever the fill.
        Grid.SetColumnSpan(totalText, 2);
        bar.Children.Add(totalText);
        Grid.SetColumn(bar, 14);
        grid.Children.Add(bar);
        var row = new Border { Child = grid, Padding = new Thickness(0, 5, 0, 5),
                               BorderThickness = new Thickness(0, 0, 0, 1),
                               BorderBrush = (Brush)FindResource("Line") };
        return row;
    }

    /// <summary>
    /// A collapsible buff list: a header bar with a count and an arrow, then a body of lines.
    /// remember gets each new open state so the static flags persist.
    /// </summary>
    private void AddBuffSection(string title, DpsBuff[] buffs, bool open, Action<bool> remember)
    {
        var body = new StackPanel { Margin = new Thickness(12, 4, 0, 6), Visibility = open ? Visibility.Visible : Visibility.Collapsed };
        foreach (var buff in buffs)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var icon = ClassIcons?.SkillOf(buff.Icon);
            if (icon is not null)
                line.Children.Add(new Image { Source = icon, Width = 20, Height = 20, Margin = new Thickness(0, 0, 7, 0) });
            // Buffs without a name are shown by their id.
            line.Children.Add(new TextBlock { Text = buff.Name ?? $"#{buff.Id}", Foreground = (Brush)FindResource("Ink"), VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = "  " + buff.Uptime.ToString("P0", Lang.Culture), Foreground = SpecOn, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(buff.Source))
                line.Children.Add(new TextBlock { Text = "  · " + buff.Source, Foreground = (Brush)FindResource("Faint"), VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(line);
        }
        // An empty list shows a single dash.
        if (buffs.Length == 0) body.Children.Add(new TextBlock { Text = "—", Foreground = (Brush)FindResource("Faint") });
        var arrow = new TextBlock { Text = open ? "▴" : "▾", Foreground = (Brush)FindResource("Faint") };
        DockPanel.SetDock(arrow, Dock.Right);
        var header = new DockPanel();
        header.Children.Add(arrow);
        header.Children.Add(new TextBlock { Text = $"{title} ({buffs.Length})", Foreground = (Brush)FindResource("Ink"), FontWeight = FontWeights.SemiBold });
        var bar = new Border
        {
            Cursor = Cursors.Hand, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1), BorderBrush = (Brush)FindResource("Line"),
            Background = (Brush)FindResource("PanelSoft"), Margin = new Thickness(0, 6, 0, 0),
            Child = header
        };
        // The click reads the current visibility instead of the open argument, so repeated clicks
        // keep toggling.
        bar.MouseLeftButtonUp += (_, _) =>
        {
            var show = body.Visibility != Visibility.Visible;
            body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            arrow.Text = show ? "▴" : "▾";
            remember(show);
        };
        BuffRows.Children.Add(bar);
        BuffRows.Children.Add(body);
    }

    /// <summary>
    /// Loads the selected player's skill table, summary tiles and buffs, for a saved fight or
    /// "current". Each await is followed by a ticket check, so a newer call wins.
    /// </summary>
    private async Task ShowSkills(DpsPlayer player)
    {
        if (_service is null || _state is null) return;
        _selectedPlayer = player.Id;
        SkillTitle.Text = player.Name ?? Lang.L("cs046");
        SkillClassIcon.Source = ClassIcons?.ClassOf(player.ClassName, player.ClassIcon);
        SkillBadgeText.Text = _selectedFight is null ? Lang.L("dpsLive") : Lang.L("dpsSaved");
        // The header is built only on the first call.
        DrawSkillHeader();
        var ticket = ++_skillsTicket;
        try
        {
            var skills = await _service.Skills(player.Id, _selectedFight ?? "current");
            if (ticket != _skillsTicket) return;
            // The panels are cleared only after the first reply, so a stale call leaves the newer
            // content alone.
            SkillRows.Children.Clear();
            PlayerSummary.Children.Clear();
            PlayerRates.Children.Clear();
            BuffRows.Children.Clear();
            // Skills with the same LocalDps.ReportSkill id merge, while single entries stay
            // unchanged. Merged entries sum damage, hits, multi damage and share, take max and min
            // hits, join spec levels and weight rates by hits. The average is recomputed: 3 hits
            // for 3000 plus 1 hit for 1000 gives 4000 / 4 = 1000.
            var combined = skills
                .GroupBy(s => Services.Meter.LocalDps.ReportSkill((uint)s.SkillId))
                .Select(group => group.Count() == 1 ? group.First() : group.First() with
                {
                    SkillId = group.Key,
                    Damage = group.Sum(s => s.Damage),
                    Hits = group.Sum(s => s.Hits),
                    MaxHit = group.Max(s => s.MaxHit),
                    MinHit = group.Min(s => s.MinHit),
                    AvgHit = group.Sum(s => s.Hits) > 0 ? group.Sum(s => s.Damage) / (double)group.Sum(s => s.Hits) : group.First().AvgHit,
                    MultiDamage = group.Sum(s => s.MultiDamage ?? 0),
                    Share = group.Sum(s => s.Share),
                    Spec = group.SelectMany(s => s.Spec ?? Array.Empty<int>()).Distinct().ToArray(),
                    CritRate = Weighted(group, s => s.CritRate),
                    PerfectRate = Weighted(group, s => s.PerfectRate),
                    DoubleRate = Weighted(group, s => s.DoubleRate),
                    FrontRate = Weighted(group, s => s.FrontRate),
                    BackRate = Weighted(group, s => s.BackRate),
                    ParryRate = Weighted(group, s => s.ParryRate),
                    MultiRate = Weighted(group, s => s.MultiRate)
                })
                .OrderByDescending(s => s.Damage)
                .ToArray();
            // Zero when there are no skills, so SkillRow draws empty bars.
            var top = combined.Length == 0 ? 0 : combined.Max(s => s.Damage);
            foreach (var skill in combined)
                SkillRows.Children.Add(SkillRow(skill, top));
            try
            {
                // A failed HTTP request here only skips the tiles. Other exceptions reach the
                // outer catch.
                var details = await _service.Player(player.Id, _selectedFight ?? "current");
                if (ticket != _skillsTicket) return;
                PlayerSummary.Children.Add(Tile(Lang.L("cs058"), details.Damage.ToString("N0", Lang.Culture)));
                PlayerSummary.Children.Add(Tile("DPS", details.Dps.ToString("N0", Lang.Culture), SpecOn));
                PlayerSummary.Children.Add(Tile(Lang.L("cs059"), details.FightSec is { } fight ? Lang.L("cs060", fight) : "—"));
                PlayerSummary.Children.Add(Tile(Lang.L("cs061"), details.Hits.ToString("N0", Lang.Culture)));
                var rates = new[] { details.CritRate, details.PerfectRate, details.DoubleRate, details.FrontRate,
                                    details.BackRate, details.ParryRate, details.MultiRate };
                // Titles pair by index with the rates and with RateBrushes.
                string[] titles = [Lang.L("cs062"), Lang.L("cs066"), Lang.L("cs065"), Lang.L("cs064"), Lang.L("cs063"), Lang.L("cs067"), Lang.L("cs068")];
                for (var i = 0; i < rates.Length; i++)
                    PlayerRates.Children.Add(Tile(titles[i], Rate(rates[i]), RateBrushes[i]));
            }
            catch (HttpRequestException) { }
            try
            {
                var buffs = await _service.Buffs(player.Id, _selectedFight ?? "current");
                if (ticket != _skillsTicket) return;
                AddBuffSection(Lang.L("cs069"), buffs.Player, _playerBuffsOpen, v => _playerBuffsOpen = v);
                AddBuffSection(Lang.L("cs070"), buffs.Boss, _bossBuffsOpen, v => _bossBuffsOpen = v);
            }
            catch (HttpRequestException) { }
            // A call that returned early as stale does not show the card.
            SkillCard.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            Problem(Lang.L("cs071"), exception.Message);
        }
    }

    /// <summary>
    /// A null rate shows a dash. Other rates show as a percent with one decimal.
    /// </summary>
    private static string Rate(double? rate) => rate is { } value ? value.ToString("P1", Lang.Culture) : "—";

    /// <summary>Hit-weighted mean of a per-skill rate, ignoring skills without one.</summary>
    private static double? Weighted(IEnumerable<DpsSkill> skills, Func<DpsSkill, double?> value)
    {
        var rated = skills.Where(x => value(x) is not null && x.Hits > 0).ToArray();
        var hits = rated.Sum(x => x.Hits);
        return hits == 0 ? null : rated.Sum(x => value(x)!.Value * x.Hits) / hits;
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Past fights are a paid feature.
        if (!MainWindow.FarmEntitled) { ProRequested?.Invoke(); return; }
        // Entitled users get the history window. Otherwise ProRequested is raised.
        FightHistoryWindow.Open(Window.GetWindow(this), _service, ClassIcons);
    }

    // Opens the PvP report window.
    private void Pvp_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a service is set.
        if (_service is not null) PvpWindow.Open(Window.GetWindow(this), _service,
            ClassIcons);
    }

    /// <summary>
    /// Shows a stored fight by id. Setting _selectedFight stops Poll replacing _state until a live
    /// view is chosen again.
    /// </summary>
    private async Task ShowFight(string id)
    {
        if (_service is null) return;
        try
        {
            _selectedFight = id;
            _selectedTargetIds = null;
            // The selection is dropped so the skill card does not show a player from the previous
            // view.
            _selectedPlayer = null;
            _state = await _service.Fight(id, CancellationToken.None);
            CurrentView.Visibility = Visibility.Visible;
            SkillCard.Visibility = Visibility.Collapsed;
            DrawState(_state);
        }
        catch (Exception exception)
        {
            Problem(Lang.L("cs074"), exception.Message);
        }
    }

    private void Current_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the automatic live view: no pin, no grouping, no saved fight, no selected
        // player.
        _selectedTargetIds = null;
        _pinnedTarget = null;
        _selectedFight = null;
        _selectedPlayer = null;
        CurrentView.Visibility = Visibility.Visible;
        SkillCard.Visibility = Visibility.Collapsed;
        _ = Poll();
    }

    /// <summary>
    /// An async void click handler, so every exception is caught here and shown on the error card.
    /// </summary>
    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_service is null) return;
        try { await ClearDpsAsync(); }
        catch (Exception exception) { Problem(Lang.L("cs075"), exception.Message); }
    }

    /// <summary>Clears this tab's view of the live fight and leaves the tab blank.</summary>
    internal async Task ClearDpsAsync()
    {
        // Without a service there is nothing to clear.
        if (_service is null)
            return;
        // Take the live state from the shared snapshot when there is one, so the
        // clear matches what is on screen.
        var snapshot = SnapshotCoordinator?.Current;
        // The state that was on screen; falls back to _state when the source gives null. Its fight
        // id and total set the thresholds, and suppression is turned on only if that fight was
        // active.
        var before = (snapshot is not null ? snapshot.State : await _service.State()) ?? _state;
        _clearFight = before?.FightId;
        _clearDamage = before?.TotalDamage ?? 0;
        _ignoreLiveUntilDamage = before?.Active == true;
        _lastFight = null;          // drop the stored last non-empty fight
        _savedFightOff = true;      // do not recreate it from the restart fallback
        _selectedFight = null;
        _selectedPlayer = null;
        _selectedTargetIds = null;
        _pinnedTarget = null;
        CurrentView.Visibility = Visibility.Visible;       // leave the skills page
        SkillCard.Visibility = Visibility.Collapsed;
        // A fresh read after the clear, through the same source Poll uses.
        if (SnapshotCoordinator is not null)
        {
            await SnapshotCoordinator.PollAsync();
            _state = SnapshotCoordinator.Current?.State
                ?? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
        }
        else
        {
            _state = await _service.State();
        }
        // Example: cleared at 50,000 in fight A. If fight A is still at 50,000 the tab goes blank.
        // If it is higher, or a new fight is active, the live state shows and suppression ends.
        if (_ignoreLiveUntilDamage && _state.Active
            && _state.FightId == _clearFight && _state.TotalDamage <= _clearDamage)
            _state = new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
        else if (_ignoreLiveUntilDamage && _state.Active)
            _ignoreLiveUntilDamage = false;
        // Redraws from the chosen state so the rows match what the next poll will show.
        DrawState(_state);                                 // redraw blank from the same snapshot
    }

    private void Link_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Opens the tracker page under the site base in the default browser.
        Process.Start(new ProcessStartInfo(MainWindow.SiteBase + "/tracker/") { UseShellExecute = true });
    }

    /// <summary>
    /// A self-test against a fake service. Each check throws when its expectation fails, and the
    /// group-only setting is restored at the end.
    /// </summary>
    internal async Task SmokeCheck()
    {
        if (_service is null) throw new Exception("DPS fake service absent");
        // An empty state must draw no rows.
        DrawState(new DpsState(null, false, null, 0, null, 0, [], null, false, null, null));
        if (PlayerRows.Children.Count != 0)
            throw new Exception("Empty DPS state produced player rows");
        // Group-only is turned off so every fake player is drawn during the checks.
        var priorGroupOnly = _config?.Overlay.GroupOnly ?? false;
        if (_config is not null) { _config.Overlay.GroupOnly = false; GroupButton.IsChecked = false; }
        var health = await _service.Health();
        var party = await _service.Party();
        var state = await _service.State();
        // The fake is expected to report ok capture, a party timestamp and three players.
        if (health.Capture != "ok" || party.UpdatedAt is null || state.Players.Length != 3)
            throw new Exception("DPS fake state or party missing");
        // Merging a state with itself must double the total and self's damage while keeping the
        // player count.
        var merged = MergeTargetStates([state, state]);
        if (merged.TotalDamage != state.TotalDamage * 2
            || merged.Players.Length != state.Players.Length
            || merged.Players.Single(p => p.IsSelf).Damage != state.Players.Single(p => p.IsSelf).Damage * 2)
            throw new Exception("Grouped target aggregation failed");
        var selfDamage = state.Players.Single(p => p.IsSelf).Damage;
        // A copy where self's contribution is 100 below its damage. Merging checks that missing
        // contributions count as Damage and that other players stay null.
        var duplicateView = state with
        {Players = state.Players.Select(p => p.IsSelf ? p with
        { ContributionDamage = selfDamage - 100 } : p).ToArray()};
        var contributionMerged = MergeTargetStates([state, duplicateView]);
        if (contributionMerged.Players.Single(p => p.IsSelf).ContributionDamage != selfDamage * 2 - 100
            || contributionMerged.Players.Any(p => !p.IsSelf && p.ContributionDamage.HasValue))
            throw new Exception("Grouped target contribution aggregation failed");
        // The first player's icon path must be the expected asset, and fetching it must return
        // more than 40 bytes.
        if (state.Players[0].ClassIcon != "aion2/class/gladiator.png"
            || await _service.Asset(state.Players[0].ClassIcon!) is not { Length: > 40 })
            throw new Exception("DPS class asset missing");
        DrawState(state);
        if (_config is not null)
        {
            _config.Overlay.GroupOnly = true;
            DrawState(state);
            if (PlayerRows.Children.Count != 2)       // one player is not in the party: filtered out
                throw new Exception("DPS party filter did not remove a non-party player");
            _config.Overlay.GroupOnly = false;
            DrawState(state);
        }
        _state = state;
        await ShowSkills(state.Players[0]);
        // Polls up to 100 times at 10 ms for the skill rows. The fake's skills must combine into
        // exactly one row.
        for (var attempt = 0; SkillRows.Children.Count == 0 && attempt < 100; attempt++)
            await Task.Delay(10);
        if (SkillRows.Children.Count != 1)
            throw new Exception($"DPS skill breakdown missing: {SkillRows.Children.Count}; {ProblemTitle.Text}; {ProblemDetail.Text}; fight={_selectedFight}");
        var history = await _service.History(30);
        // The first history fight must draw all three players.
        await ShowFight(history[0].FightId);
        if (PlayerRows.Children.Count != 3) throw new Exception("DPS history fight missing");
        // Clearing must blank this tab while the service still reports three players.
        await ClearDpsAsync();
        // Clearing blanks only this tab; the shared live service data must survive.
        var failed = _state?.Players.Length != 0 || PlayerRows.Children.Count != 0;
        if (!failed)
        {
            var after = await _service.State();
            failed = after.Players.Length != 3;
        }
        if (failed)
            throw new Exception("DPS tab clear changed its own view or destroyed shared live service data");
        if (_config is not null)
        {
            _config.Overlay.GroupOnly = priorGroupOnly;
            GroupButton.IsChecked = priorGroupOnly;
        }
    }
}
