/*
 * Shows a damage meter tab. A 250 ms timer polls a DPS service, or a shared snapshot coordinator,
 * while the tab is visible, and picks one state to show: the live fight, a pinned target, several
 * merged targets, the last saved fight, or a stored fight. DrawState then rebuilds the player rows
 * and fight metrics from that state. Target chips, segment toggles and history buttons only change
 * the selection fields and then poll or redraw, so those fields are the state shared between the
 * handlers and Poll. Use must supply a service before any polling happens, and Configure supplies
 * the appearance settings that drive group filtering and shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class DpsTab : UserControl
{
    /// <summary>
    /// Each tick runs Poll. Poll returns at once while an earlier poll is still running or the tab
    /// is hidden, so slow requests never pile up.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// Skill id to non-English skill name, read from an embedded JSON resource on first use. A
    /// missing resource or a JSON null gives an empty map, not an exception.
    /// </summary>
    private static readonly Lazy<Dictionary<long, string>> SkillsRu = new(() =>
    {
        using var stream = typeof(DpsTab).Assembly.GetManifestResourceStream("AionDropTracker.skills_ru.json");
        return stream == null
            ? new Dictionary<long, string>()
            : JsonSerializer.Deserialize<Dictionary<long, string>>(stream) ?? [];
    });
    /// <summary>
    /// English skill name to non-English name. ClientSkillName and SkillName use it when only the
    /// English name of a skill is known.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> SkillNamesRu = new(() =>
    {
        using var stream = typeof(DpsTab).Assembly.GetManifestResourceStream("AionDropTracker.skills_en_ru.json");
        return stream == null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    });
    /// <summary>
    /// Skill id to a name pair. L10nSkillName reads index 1 when the language is English and index
    /// 0 otherwise, and ignores arrays that do not have exactly two entries.
    /// </summary>
    private static readonly Lazy<Dictionary<long, string[]>> ClientSkills = new(() =>
    {
        using var stream = typeof(DpsTab).Assembly.GetManifestResourceStream("AionDropTracker.skill_names.json");
        return stream == null
            ? new Dictionary<long, string[]>()
            : JsonSerializer.Deserialize<Dictionary<long, string[]>>(stream) ?? [];
    });

    // class key → custom colour hex
    internal static Dictionary<string, string> ClassOverrides { get; set; } = [];
    /// <summary>
    /// The canonical class keys. ClassKey falls back to comparing a name against the localized text
    /// "osClass_" plus each key, in this order.
    /// </summary>
    internal static readonly string[] ClassKeys = ["gladiator", "templar", "ranger", "assassin", "sorcerer", "elementalist", "cleric", "chanter"];
    private AionDropTracker.Services.DpsService? _service;
    private AionDropTracker.Services.DpsState? _state;
    /// <summary>
    /// The last live fight that had players, or a saved fight fetched when nothing is live. Poll
    /// shows it whenever the live state is inactive and no target is selected.
    /// </summary>
    private AionDropTracker.Services.DpsState? _lastFight;
    /// <summary>
    /// When the saved-fight lookup in Poll last ran; used to space those lookups at least 5 seconds
    /// apart.
    /// </summary>
    private DateTime _savedFightCheckedAt;
    /// <summary>
    /// Set by a clear so that no saved fight is brought back. Poll resets it only when a live fight
    /// with players arrives.
    /// </summary>
    private bool _savedFightOff;
    /// <summary>
    /// Either "fight", "run" or "past". It decides whether DrawState sums a run of stored fights
    /// and which extra buttons DrawSegmentControls adds.
    /// </summary>
    private string _segment = "fight";
    /// <summary>
    /// Id of the stored fight on screen. While it is set, Poll leaves _state alone, and the detail,
    /// skill and buff requests use this id instead of "current".
    /// </summary>
    private string? _selectedFight;
    /// <summary>
    /// Null means the service's default state, AllTargets (-1) means StateAll, and any other value
    /// is one target id passed to State.
    /// </summary>
    private long? _pinnedTarget;
    private const long AllTargets = -1;
    /// <summary>
    /// The next three fields hold what ClearDpsAsync hid. While this flag is set, a live state for
    /// the same fight id with no more damage than _clearDamage is replaced by an empty state.
    /// </summary>
    private bool _ignoreLiveUntilDamage;
    private string? _clearFight;
    private long _clearDamage;
    // Set by "New run"; until then the newest fight starts the run.
    private DateTime _manualRunStarted = DateTime.MinValue;
    /// <summary>
    /// Id of the player whose skill card is open. DrawState resets it and hides the card once that
    /// player is no longer listed.
    /// </summary>
    private long? _selectedPlayer;
    /// <summary>
    /// Guards Poll against running twice at once. It is cleared in Poll's finally block.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while past fights are being viewed. Poll then skips the live fetch, so the stored fight
    /// on screen is not overwritten.
    /// </summary>
    private bool _history;
    private AppearanceConfig? _config;
    /// <summary>
    /// Whether any player in the current state carries party information. It chooses the group
    /// button tooltip.
    /// </summary>
    private bool _partyKnown;
    private bool _targetsExpanded;
    /// <summary>
    /// Set only when a chip stands for more than one target id. Poll then fetches each id and
    /// merges the results.
    /// </summary>
    private long[]? _selectedTargetIds;
    /// <summary>
    /// Either "damage", "healing" or "deaths". It picks which player value DrawState sorts, sums,
    /// shares and draws bars for.
    /// </summary>
    private string _metric = "damage";
    internal bool FightLogConfirm { get; set; } = true;
    /// <summary>
    /// Fight id that already has a score request, so DrawState asks for the community score only
    /// once per fight.
    /// </summary>
    private string? _scoreAddedFight;
    /// <summary>
    /// Score card built for _scoreAddedFight. DrawState adds it again after each redraw, because
    /// the redraw clears FightMetrics.
    /// </summary>
    private UIElement? _scoreCard;
    /// <summary>
    /// Raised before each skills fetch. A reply whose ticket no longer matches belongs to a player
    /// who is no longer selected and is dropped.
    /// </summary>
    private int _skillsTicket;
    /// <summary>
    /// Last target list from the service. MoreTargetsChip redraws the chips from it without making
    /// a new request.
    /// </summary>
    private DpsTargetRow[] _targets = [];

    /// <summary>
    /// Recent fights from AllFights(100), refreshed by Poll at most every 10 seconds. It feeds the
    /// run sums, the past-fight menu and ShowPastFight.
    /// </summary>
    private DpsFight[] _historyFights = [];
    /// <summary>
    /// Full fight states keyed by fight id, loaded while the run segment is active. DrawState adds
    /// up the players of those fights to build the run totals.
    /// </summary>
    private readonly Dictionary<string, DpsState> _fightStates = new();
    /// <summary>
    /// Set to MinValue to force a history reload on the next poll, as choosing the run segment
    /// does.
    /// </summary>
    private DateTime _historyLoadedAt = DateTime.MinValue;

    /// <summary>
    /// Raised when past fights are opened without the paid entitlement.
    /// </summary>
    internal event Action? ProRequested;
    /// <summary>
    /// When set, Poll reads health and the default live state from its Current snapshot instead of
    /// asking the service directly.
    /// </summary>
    internal DpsSnapshotCoordinator? SnapshotCoordinator { get; set; }
    internal Icons? ClassIcons { get; set; }
    /// <summary>
    /// Returns a view setting that FightDetailsRouting.UsesNewWindow reads to choose between a
    /// details window and the service's own detail display.
    /// </summary>
    internal Func<string>? DetailsView { get; set; }
    internal int FightLogServer { get; set; }
    internal bool FightLogShowNames { get; set; }

    /// <summary>
    /// True when no full state for this fight is cached yet; Poll uses it to pick which fights to
    /// fetch.
    /// </summary>
    private bool NotLoaded(DpsFight f) => !_fightStates.ContainsKey(f.FightId);

    /// <summary>
    /// Builds the right-hand text cells of a player row, such as the total, the per-second value
    /// and the share.
    /// </summary>
    internal static TextBlock Metric(string text, System.Windows.Media.Brush brush, bool bold = false) => new()
    {
        Text = text,
        Foreground = brush,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Margin = new(12, 0, 0, 0),
        FontSize = 12
    };

    // Skill, Spec, Hits, then rates and amounts; width 0 stretches.
    private static readonly (string Key, double Width)[] SkillColumns =
    [
        ("dpsHSkill", 0), ("dpsHSpec", 50), ("dpsHHits", 46), ("dpsHCrit", 54), ("dpsHPerfect", 56), ("dpsHDouble", 56),
        ("dpsHFront", 52), ("dpsHBack", 54), ("dpsHParry", 56),
        ("dpsHMulti", 56), ("dpsHMultiDmg", 48), ("dpsHMin", 54), ("dpsHMax", 56), ("dpsHAvg", 56), ("dpsHTotal", 150)
    ];
    /// <summary>
    /// One brush per rate, in the order crit, perfect, double, front, back, parry, multi. Index i
    /// must match the rate arrays in SkillRow and ShowSkills.
    /// </summary>
    private static readonly System.Windows.Media.Brush[] RateBrushes =
        new[] { "#FF7A85", "#6EE7A0", "#F2C66D", "#67C8FF", "#67C8FF", "#AEB4DA", "#FF8FB8" }
            .Select(c => (System.Windows.Media.Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(c))).ToArray();
    private static readonly SolidColorBrush SpecOn = new(Color.FromRgb(242, 198, 109));
    private static readonly SolidColorBrush TotalBar = new(Color.FromArgb(85, 242, 198, 109));

    /// <summary>
    /// Stores the settings and syncs the group toggle and its tooltip. Group_Click and DrawState do
    /// nothing with the settings until this has run.
    /// </summary>
    internal void Configure(AppearanceConfig config)
    {
        _config = config;
        GroupButton.IsChecked = config.Overlay.GroupOnly;
        UpdateGroupTooltip();
    }

    /// <summary>
    /// Redraws after the class settings change. Without a service it shows the waiting card again;
    /// if an error card is up, it polls to clear it. An open skill card is refreshed for the same
    /// player.
    /// </summary>
    internal void RefreshClasses()
    {
        if (_service == null) Problem(Lang.L("cs030"), Lang.L("cs031"));
        else if (ProblemCard.IsVisible) _ = Poll();
        if (_state != null) DrawState(_state);
        if (_selectedPlayer is { } id && _state?.Players.FirstOrDefault(p => p.Id == id) is { } player)
            _ = ShowSkills(player);
    }

    /// <summary>
    /// Tries the exact skill id, then the id rounded down to a multiple of 10,000. For example,
    /// 12,345,678 / 10,000 = 1,234, and 1,234 × 10,000 = 12,340,000. Returns null when neither id
    /// has a non-empty name for the current language.
    /// </summary>
    private static string? L10nSkillName(long id)
    {
        var names = ClientSkills.Value.GetValueOrDefault(id) ?? ClientSkills.Value.GetValueOrDefault(id / 10000 * 10000);
        if (names is { Length: 2 })
        {
            var name = Lang.Language == "en" ? names[1] : names[0];
            if (!string.IsNullOrEmpty(name)) return name;
        }
        return null;
    }

    /// <summary>
    /// Looks up names in this order: the client table, then the English client name when the
    /// language is English. Otherwise it tries the id table (exact id, then rounded id), then a
    /// translation of the English name, and finally the English name itself.
    /// </summary>
    internal static string? ClientSkillName(long id)
    {
        if (L10nSkillName(id) is { } localized) return localized;
        var english = ClientNames.EnglishSkillName(id);
        if (Lang.Language == "en") return english;
        return SkillsRu.Value.GetValueOrDefault(id)
            ?? SkillsRu.Value.GetValueOrDefault(id / 10000 * 10000)
            ?? (english == null ? null : SkillNamesRu.Value.GetValueOrDefault(english) ?? english);
    }

    /// <summary>
    /// Same lookup order as ClientSkillName, but for a non-English language it never returns the
    /// English client name. It may return the skill's own name and finally "#" plus the id, so it
    /// never returns null.
    /// </summary>
    internal static string SkillName(DpsSkill skill)
    {
        var english = Lang.Language == "en";
        return L10nSkillName(skill.SkillId)
            ?? (english ? ClientNames.EnglishSkillName(skill.SkillId) : null)
            ?? (!english ? SkillsRu.Value.GetValueOrDefault(skill.SkillId) ?? SkillsRu.Value.GetValueOrDefault(skill.SkillId / 10000 * 10000) : null)
            ?? (!english && skill.Name != null ? SkillNamesRu.Value.GetValueOrDefault(skill.Name) : null)
            ?? skill.Name ?? $"#{skill.SkillId}";
    }

    public DpsTab()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
        {
            // Below 920 px the fight card moves under the player rows and the side column shrinks
            // to zero; otherwise the side column is 300 px wide.
            var stacked = ActualWidth < 920;
            FightLayout.ColumnDefinitions[1].Width = stacked ? new(0) : new(300);
            // The rows are rebuilt on every resize. In wide mode the grid has no row definitions,
            // so both elements share one implicit row.
            FightLayout.RowDefinitions.Clear();
            if (stacked)
            {
                FightLayout.RowDefinitions.Add(new() { Height = GridLength.Auto });
                FightLayout.RowDefinitions.Add(new() { Height = GridLength.Auto });
            }
            Grid.SetColumn(FightCard, stacked ? 0 : 1);
            Grid.SetRow(FightCard, stacked ? 1 : 0);
            Grid.SetColumn(PlayerRows, 0); Grid.SetRow(PlayerRows, 0);
            FightCard.Margin = stacked ? new(0, 10, 0, 0) : new(0);
        };
        // The ticks only repeat while the timer runs: Resume starts it, Pause stops it, and the
        // catch in Poll starts it again.
        _timer.Tick += async (_, _) => await Poll();
        DrawSegmentControls();
        // The waiting card stays up until Use supplies a service and a poll succeeds.
        Problem(Lang.L("cs030"), Lang.L("cs031"));
    }

    /// <summary>
    /// Shows an error card in place of the content. A later successful Poll hides the card again.
    /// </summary>
    internal void Problem(string title, string detail)
    {
        ProblemTitle.Text = title;
        ProblemDetail.Text = detail;
        ProblemCard.Visibility = System.Windows.Visibility.Visible;
        ContentScroll.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Stores the service, shows the connecting card and starts polling right away.
    /// </summary>
    internal void Use(AionDropTracker.Services.DpsService service)
    {
        _service = service;
        Problem(Lang.L("cs032"), Lang.L("cs033"));
        Resume();
    }

    /// <summary>
    /// Does nothing without a service or when App.Smoke is set. Otherwise it starts the timer and
    /// polls at once instead of waiting for the first tick.
    /// </summary>
    internal void Resume()
    {
        if (_service == null || App.Smoke) return;
        _timer.Start();
        _ = Poll();
    }

    internal void Pause()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Runs a single poll on demand.
    /// </summary>
    internal Task Preview() => Poll();

    /// <summary>
    /// Polls once, then opens the skill card for the first listed player, if there is one.
    /// </summary>
    internal async Task PreviewSkills()
    {
        await Poll();
        var first = _state?.Players.FirstOrDefault();
        if (first != null) await ShowSkills(first);
    }

    // Clears this tab's view; the service keeps its data.
    internal async Task ClearDpsAsync()
    {
        if (_service == null) return;
        // The coordinator snapshot is preferred, so the amount hidden matches what the overlay
        // last saw.
        var current = SnapshotCoordinator?.Current;
        // Remember what was cleared so its leftover damage stays hidden.
        var cleared = (current != null ? current.State : await _service.State()) ?? _state;
        // For example, if fight f1 is live with 50,000 damage when cleared, later polls of f1 at
        // 50,000 stay blank. Polls at 50,001, or with a new fight id, show the fight again.
        _clearFight = cleared?.FightId;
        _clearDamage = cleared?.TotalDamage ?? 0;
        _ignoreLiveUntilDamage = cleared?.Active == true;
        // Drops every selection and the saved fallback, and returns to the live view with the
        // skill card hidden.
        _lastFight = null;
        _savedFightOff = true;                                 // no saved fight comes back until a new live fight
        _selectedFight = null;
        _selectedPlayer = null;
        _selectedTargetIds = null;
        _pinnedTarget = null;
        _history = false;
        HistoryView.Visibility = System.Windows.Visibility.Collapsed;
        CurrentView.Visibility = System.Windows.Visibility.Visible;
        SkillCard.Visibility = System.Windows.Visibility.Collapsed;
        AionDropTracker.Services.DpsState state;
        // Fetches a fresh state after the reset so that the drawing reflects the clear at once.
        if (SnapshotCoordinator != null)
        {
            await SnapshotCoordinator.PollAsync();
            // The empty DpsState has no fight id, is inactive and has no players; DrawState then
            // draws no rows.
            state = SnapshotCoordinator.Current?.State ?? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
        }
        else state = await _service.State();
        // The same suppression rule as in Poll, applied to the first state after the clear.
        if (_ignoreLiveUntilDamage && state.Active && state.FightId == _clearFight && state.TotalDamage <= _clearDamage)
            state = new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
        else if (_ignoreLiveUntilDamage && state.Active) _ignoreLiveUntilDamage = false;
        _state = state;
        DrawState(_state);
    }

    private async Task Poll()
    {
        // Busy or not on screen: no overlapping requests, no repaint under another tab.
        if (_busy || _service == null || !IsVisible) return;
        // Released in the finally block, so an exception never leaves polling blocked.
        _busy = true;
        try
        {
            // Uses the coordinator's current snapshot, and asks it to poll only when it has none
            // yet.
            DpsViewSnapshot? snap = null;
            if (SnapshotCoordinator != null)
            {
                snap = SnapshotCoordinator.Current;
                if (snap == null)
                {
                    await SnapshotCoordinator.PollAsync();
                    snap = SnapshotCoordinator.Current;
                }
            }
            var health = snap?.Health ?? await _service.Health();
            // Any capture status other than "ok" shows a matching localized card and returns
            // early; the finally block still clears _busy.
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
            HealthText.Text = health.Game ? Lang.L("cs038") : Lang.L("cs039");

            // Only the live view fetches state. In history mode, or with a stored fight selected,
            // Poll checks health and shows the content, leaving the stored fight drawn.
            if (!_history && _selectedFight == null)
            {
                // One or several named bosses: sum only named targets, never other monsters.
                var live = _selectedTargetIds is { Length: > 1 }
                    ? DpsTab.MergeTargetStates(await Task.WhenAll(_selectedTargetIds.Select(_service.State)))
                    : _pinnedTarget == AllTargets
                        ? await _service.StateAll()
                        : _pinnedTarget is { } pinned
                        ? await _service.State(pinned)
                        : snap != null
                        ? snap.State ?? new DpsState(null, false, null, 0, null, 0, [], null, false, null, null)
                        : await _service.State();
                // After a clear, the same fight stays blank until its damage rises past the
                // cleared total or another fight id becomes active.
                if (_ignoreLiveUntilDamage)
                {
                    if (live.Active && (live.FightId != _clearFight || live.TotalDamage > _clearDamage))
                        _ignoreLiveUntilDamage = false; // new damage after the clear
                    else live = new DpsState(null, false, null, 0, null, 0, [], null, false, null, null);
                }
                // Only an active fight with players becomes the fallback, and it lifts the block
                // set by a clear.
                if (live.Active && live.Players.Length > 0)
                {
                    _lastFight = live;
                    _savedFightOff = false;
                }
                else if (!live.Active && !_savedFightOff && _selectedTargetIds == null && _pinnedTarget == null
                    && snap == null
                    && DateTime.Now - _savedFightCheckedAt > TimeSpan.FromSeconds(5))
                {
                    _savedFightCheckedAt = DateTime.Now;
                    // Nothing live: front the last saved hunt, marked ended so its duration stays.
                    var latest = (await _service.History(10)).FirstOrDefault();
                    if (latest is not null && latest.FightId != _lastFight?.FightId && latest.FightId != _clearFight)
                    {
                        var saved = await _service.Fight(latest.FightId);
                        // Marked inactive so DrawState treats it as an ended fight.
                        _lastFight = saved with { Active = false };
                    }
                }
                // Target selections always show their own state, even when inactive. Otherwise an
                // inactive live state gives way to the fallback fight.
                _state = live.Active || _pinnedTarget != null || _selectedTargetIds != null ? live : _lastFight ?? live;
                try
                {
                    // The returned party is not read here. A request error marks party membership
                    // as unknown; otherwise it is known when any player has an InParty value.
                    await _service.Party();
                    _partyKnown = _state?.Players.Any(p => p.InParty.HasValue) == true;
                }
                catch (HttpRequestException) { _partyKnown = false; }
                if (_state != null) DrawState(_state);
                // The target chips are redrawn on every live poll from a fresh list.
                _targets = await _service.Targets();
                DrawTargets(_targets);

                try
                {
                    // History is refreshed at most every 10 seconds. In the run segment, up to 30
                    // fights not yet cached are fetched per refresh, and a failure on one fight
                    // skips only that fight.
                    if (DateTime.Now - _historyLoadedAt > TimeSpan.FromSeconds(10))
                    {
                        var fights = await _service.AllFights(100);
                        _historyFights = fights;
                        _historyLoadedAt = DateTime.Now;
                        if (_segment == "run")
                        foreach (var fight in _historyFights.Where(NotLoaded).Take(30))
                        {
                            try
                            {
                                var map = _fightStates; var key = fight.FightId;
                                map[key] = await _service.Fight(fight.FightId);
                            }
                            catch { }
                        }
                    }
                }
                catch { _historyFights = []; }
            }
            // Reached after any poll that did not stop on a health problem, so a recovered service
            // hides the error card.
            ProblemCard.Visibility = System.Windows.Visibility.Collapsed;
            ContentScroll.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception error)
        {
            Problem(Lang.L("cs041"), error.Message);
            // The timer is restarted only while the tab is visible.
            if (IsVisible) _timer.Start();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Two fixed chips come first: default and all targets. Targets are then grouped by resolved
    /// name with bosses ordered first (true sorts before false), and only the first 3 groups appear
    /// unless expanded.
    /// </summary>
    private void DrawTargets(DpsTargetRow[] targets)
    {
        TargetChips.Children.Clear();
        TargetChips.Visibility = System.Windows.Visibility.Visible;
        TargetChips.Children.Add(Chip(Lang.L("ui232"), null, false, _pinnedTarget == null));
        TargetChips.Children.Add(Chip(Lang.L("dpsGroupTotal"), AllTargets, false, _pinnedTarget == AllTargets));
        var groups = targets
            .OrderByDescending(t => t.IsBoss)
            .GroupBy(t => ResolveTargetName(t.Target))
            .Select(g => new
            {
                Name = g.Key,
                Rows = g.ToArray()
            })
            .ToArray();
        foreach (var group in _targetsExpanded ? groups : groups.Take(3).ToArray())
        {
            var first = group.Rows[0];
            // A group of several rows shows its count. A single row shows its duration, for
            // example 95 seconds as "01:35".
            var suffix = group.Rows.Length > 1
                ? Lang.L("dpsTargetCount", group.Rows.Length)
                : $"  ·  {TimeSpan.FromSeconds(first.DurationSec):mm\\:ss}";
            // The chip pins the first id of the group but carries every id. It appears selected
            // when the pinned id is any of them.
            TargetChips.Children.Add(Chip((first.IsBoss ? "★ " : "") + group.Name + suffix, first.Id, first.IsBoss, group.Rows.Select(x => x.Id).Any(id => _pinnedTarget == id), group.Rows.Select(x => x.Id).ToArray()));
        }
        if (groups.Length > 3)
            TargetChips.Children.Add(MoreTargetsChip(groups.Length - 3));
    }

    /// <summary>
    /// Rebuilt in full after every click, so both toggle groups, segment and metric, show the
    /// current values and the extra buttons match the segment.
    /// </summary>
    private void DrawSegmentControls()
    {
        SegmentControls.Children.Clear();
        foreach (var (id, key) in new[] { ("fight", "segFight"), ("run", "segRun"), ("past", "segPast"), ("damage", "segDamage"), ("healing", "segHealing"), ("deaths", "segDeaths") })
        {
            var button = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = Lang.L(key),
                IsChecked = _segment == id || _metric == id,
                Margin = new(0, 0, 6, 4),
                Padding = new(10, 4, 10, 4)
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
            button.Click += (_, _) =>
            {
                // Segment ids set _segment, and "past" also sets _history. Metric ids only change
                // _metric.
                if (id is "fight" or "run" or "past") { _segment = id; _history = id == "past"; }
                else _metric = id;
                // Forces a history reload on the next poll, so the run segment starts caching
                // fight states at once.
                if (id == "run") _historyLoadedAt = DateTime.MinValue;
                // "past" shows the newest cached fight. Any other choice drops the stored fight
                // and polls the live view.
                if (id == "past") ShowPastFight(); else { _selectedFight = null; _ = Poll(); }
                DrawSegmentControls();
            };
            SegmentControls.Children.Add(button);
        }
        // The recent menu lists up to 12 cached fights. Start times are unix seconds turned into a
        // DateTimeOffset with offset zero and shown in the "g" format.
        if (_segment == "past")
        {
            var past = new Button { Content = Lang.L("segRecent"), Margin = new(0, 0, 6, 4), Padding = new(10, 4, 10, 4) };
            var context = new ContextMenu();
            foreach (var fight in _historyFights.Take(12))
            {
                var zone = string.IsNullOrWhiteSpace(fight.Zone) ? "" : fight.Zone + " · ";
                var item = new MenuItem { Header = $"{zone}{fight.Target ?? Lang.L("dpsUnknownTarget")} · {DateTimeOffset.FromUnixTimeSeconds((long)fight.StartedAt):g}" };
                // Selecting a fight loads it, and _history keeps Poll from replacing it.
                item.Click += (_, _) => { _selectedFight = fight.FightId; _history = true; _ = LoadSelectedFight(fight.FightId); };
                context.Items.Add(item);
            }
            past.ContextMenu = context;
            past.Click += (_, _) => context.IsOpen = true;
            SegmentControls.Children.Add(past);
        }
        if (_segment == "run")
        {
            var reset = new Button
            {
                Content = Lang.L("segNewRun"),
                Margin = new(0, 0, 6, 4),
                Padding = new(10, 4, 10, 4)
            };
            // Starts a new run now. DrawState then uses this time as the run cutoff instead of the
            // newest fight's start.
            reset.Click += (_, _) =>
            {
                _manualRunStarted = DateTime.Now;
                _ = Poll();
            };
            SegmentControls.Children.Add(reset);
        }
    }


    // Loads a stored fight and draws it.
    private async Task LoadSelectedFight(string fight)
    {
        // Errors are swallowed, so a failed load leaves the previous drawing on screen.
        if (_service == null) return;
        try
        {
            var done = await _service.Fight(fight);
            _state = done;
            DrawState(_state);
        }
        catch { }
    }

    private void ShowPastFight()
    {
        // The first entry of the cached history is taken as the newest; with no history nothing
        // changes.
        var last = _historyFights.FirstOrDefault();
        if (last is not null)
        {
            _selectedFight = last.FightId;
            _ = LoadSelectedFight(last.FightId);
        }
    }

    private Border MoreTargetsChip(int remaining)
    {
        var chip = new Border
        {
            Padding = new(10, 4, 10, 4),
            Margin = new(0, 0, 6, 6),
            CornerRadius = new(10),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new(1),
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#33FFFFFF")!,
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#0DFFFFFF")!,
            Child = new TextBlock
            {
                Text = _targetsExpanded ? Lang.L("dpsLessTargets") : Lang.L("dpsMoreTargets", remaining),
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("Faint")
            }
        };
        // Toggles between the top three groups and all groups, redrawing from the cached target
        // list.
        chip.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _targetsExpanded = !_targetsExpanded;
            DrawTargets(_targets);
        };
        return chip;
    }

    /// <summary>
    /// A null target is the default chip and AllTargets is the combined chip. The `on` flag only
    /// decides the highlight colours.
    /// </summary>
    private Border Chip(string text, long? target, bool boss, bool on, long[]? targetIds = null)
    {
        var chip = new Border
        {
            Padding = new(10, 4, 10, 4),
            Margin = new(0, 0, 6, 6),
            CornerRadius = new(10),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new(1),
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFrom(boss ? "#66FCD34D" : "#33FFFFFF")!,
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFrom(on ? boss ? "#40FCD34D" : "#33FFFFFF" : "#0DFFFFFF")!,
            ToolTip = target is null ? Lang.L("ui230") :
                target == AllTargets ? Lang.L("dpsGroupTotalD") :
                boss ? Lang.L("ui228") :
                null,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFrom(boss ? "#FCD34D" : "#DDE3F3")!
            }
        };
        chip.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // Clicking leaves history and any stored fight, stores the new target selection and
            // polls at once.
            if (_service == null) return;
            // One or several named bosses: sum only those targets, never other monsters in the fight.
            _selectedTargetIds = targetIds is { Length: > 1 } ? targetIds : null;
            _pinnedTarget = target;
            _selectedFight = null;
            _history = false;
            _ = Poll();
        };
        return chip;
    }

    /// <summary>
    /// Players are merged by id: damage, DPS, hits, healing and HPS are summed, the largest max hit
    /// is kept, and other fields come from the first occurrence. The result is states[0] with
    /// Active if any state is active, the earliest known start, the longest duration and
    /// TotalDamage recomputed from the merged players. For example, self 1,000 + 1,500 gives 2,500.
    /// </summary>
    private static DpsState MergeTargetStates(DpsState[] states)
    {
        // With no states the result is the empty state.
        if (states.Length == 0) return new(null, false, null, 0, null, 0, [], null, false, null, null);
        var players = states.SelectMany(s => s.Players)
            .GroupBy(p => p.Id)
            .Select(group => group.First() with
            {
                Damage = group.Sum(p => p.Damage),
                Dps = group.Sum(p => p.Dps),
                Hits = group.Sum(p => p.Hits),
                MaxHit = group.Max(p => p.MaxHit),
                HealTotal = group.Sum(p => p.HealTotal),
                Hps = group.Sum(p => p.Hps)
            })
            .ToArray();
        return states[0] with
        {
            Active = states.Any(s => s.Active),
            StartedAt = states.Where(s => s.StartedAt != null).Min(s => s.StartedAt),
            DurationSec = states.Max(s => s.DurationSec),
            TotalDamage = players.Sum(p => p.Damage),
            Players = players
        };
    }

    private void DrawState(AionDropTracker.Services.DpsState state)
    {
        // The run segment replaces the fight totals with sums over a run of cached stored fights.
        if (_segment == "run" && _historyFights.Length > 0)
        {
            // With no manual start, the cutoff is the newest fight's start, so only fights
            // starting at that same second qualify.
            var cutoff = _manualRunStarted == DateTime.MinValue
                ? _historyFights.OrderByDescending(f => f.StartedAt).First().StartedAt
                : new DateTimeOffset(_manualRunStarted).ToUnixTimeSeconds();
            var recent = new List<AionDropTracker.Services.DpsFight>();
                // Walks newest first and stops at a zone change (both zones set and different,
                // ignoring case). It also stops at a gap of more than 600 s between the last kept
                // fight's start and this fight's end. For example, a kept start at 10,000 and a
                // fight from 9,000 lasting 300 s gives 10,000 − 9,300 = 700, so it stops.
                foreach (var item in _historyFights.Where(f => f.StartedAt >= cutoff).OrderByDescending(f => f.StartedAt))
                {
                    if (recent.Count > 0 && !string.IsNullOrWhiteSpace(recent[0].Zone)
                        && !string.IsNullOrWhiteSpace(item.Zone)
                        && !string.Equals(recent[0].Zone, item.Zone, StringComparison.OrdinalIgnoreCase)) break;
                    if (recent.Count > 0 && recent[^1].StartedAt - (item.StartedAt + item.DurationSec) > 600) break;
                    recent.Add(item);
                }
            var run = recent.ToArray();
            if (run.Length > 0)
            {
                var newest = run.OrderByDescending(f => f.StartedAt).First();
                // Current players are seeded with zero totals, so they are listed even if no fight
                // of the run is cached yet.
                var players = state.Players.Select(p => p with { Damage=0,Dps=0,HealTotal=0,Hps=0,Deaths=0 }).ToDictionary(p=>p.Id);
                foreach (var fight in run)
                {
                    // Fights without a cached state add nothing.
                    if (!_fightStates.TryGetValue(fight.FightId, out var fightState)) continue;
                    foreach (var row in fightState.Players)
                    {
                        // A player first seen in a stored fight starts from that fight's row, with
                        // DPS and HPS cleared for the recompute below.
                        if (!players.TryGetValue(row.Id, out var total)) { players[row.Id] = row with { Dps=0, Hps=0 }; continue; }
                        players[row.Id] = total with
                        {
                            Damage = total.Damage + row.Damage,
                            HealTotal = total.HealTotal + row.HealTotal,
                            Deaths = total.Deaths + row.Deaths
                        };
                    }
                }
                // Negative durations count as zero.
                var activeSeconds = run.Sum(f=>Math.Max(0,f.DurationSec));
                var bosses = run.Where(f => f.IsBoss).Select(f => f.Target).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                FightText.Text = bosses.Length == 0 ? "" : Lang.L("segBossesKilled", string.Join(", ", bosses));
                // Rates are recomputed over the summed duration, with a floor of 1 second. For
                // example, 120,000 damage over 60 s gives 2,000 DPS.
                state = state with
                {
                    Active = false, Target = state.Target is null ? null : state.Target with { Name = newest.Target },
                    DurationSec = activeSeconds, TotalDamage = run.Sum(f => f.TotalDamage),
                    Players = players.Values.Select(p => p with { Dps = p.Damage / Math.Max(1, activeSeconds), Hps = p.HealTotal / Math.Max(1, activeSeconds) }).ToArray()
                };
            }
        }
        var targetName = ResolveTargetName(state.Target);
        TargetText.Text = targetName;
        // A boss with an HpPct of exactly 0 reads as killed; any other value reads as alive.
        FightStatus.Text = state.Target?.IsBoss == true ? Lang.L("dpsBossStatus", state.Target.HpPct is { } hp && hp == 0 ? Lang.L("dpsKilled") : Lang.L("dpsAlive")) : Lang.L("dpsTargetStatus");
        // The HP bar is clamped to the range 0 to 100 and hidden when the target reports no HP
        // percentage.
        FightHp.Value = Math.Clamp(state.Target?.HpPct ?? 0, 0, 100);
        FightHp.Visibility = state.Target?.HpPct != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        FightClassIcon.Source = state.Target?.IsBoss == true ? ClassIcons?.ClassOf("gladiator", null) : null;
        PlayerRows.Children.Clear();
        // Open-world bosses: only my own row; elsewhere the group filter applies.
        var openWorld = FieldBosses.IsOpenWorld(state.Target?.NpcId);
        // Your own row always stays. On open-world bosses it is the only row. Elsewhere,
        // group-only keeps just players with InParty true. Rows are sorted by the selected metric.
        var all = state.Players
            .Where(p => p.IsSelf || (!openWorld && (_config?.Overlay.GroupOnly != true || p.InParty == true)))
            .OrderByDescending(p => _metric == "healing" ? p.HealTotal : _metric == "deaths" ? p.Deaths : p.Damage).ToArray();
        // Open-world bosses share against their max HP; otherwise optionally against the shown total.
        long shownDamage = all.Sum(p => _metric == "healing" ? p.HealTotal : _metric == "deaths" ? p.Deaths : p.Damage);
        // For example, 250,000 damage against a 1,000,000 max HP gives a 25% share. With neither
        // branch taken, the service's own share is kept.
        if (openWorld && state.Target?.MaxHp is { } worldHp && worldHp > 0)
            all = all.Select(p => p with { Share = (double)p.Damage / worldHp }).ToArray();
        else if (_config?.Overlay.GroupShare == true && shownDamage > 0)
            all = all.Select(p => p with { Share = (double)(_metric == "healing" ? p.HealTotal : _metric == "deaths" ? p.Deaths : p.Damage) / shownDamage }).ToArray();
        // Filtered copy with the shown total and resolved target name, used by the share menu
        // action.
        var displayState = state with { Players = all, TotalDamage = shownDamage, Target = state.Target == null ? null : state.Target with { Name = targetName } };
        // At least 1, so the bar fraction below never divides by zero, even with no players.
        var peak = Math.Max(1, all.Select(p => _metric == "healing" ? p.HealTotal : _metric == "deaths" ? p.Deaths : p.Damage).DefaultIfEmpty(1).Max());
        FightMetrics.Children.Clear();
        AddFightMetric(Lang.L("dpsDuration"), TimeSpan.FromSeconds(state.DurationSec).ToString("m\\:ss"));
        AddFightMetric(Lang.L(_metric == "healing" ? "segHealing" : _metric == "deaths" ? "segDeaths" : "dpsTotalDamage"), shownDamage.ToString("N0", Lang.Culture));
        AddFightMetric(Lang.L(_metric == "healing" ? "segHps" : _metric == "deaths" ? "segDeaths" : "dpsGroupDps"), (_metric == "healing" ? all.Sum(p => p.Hps) : all.Sum(p => p.Dps)).ToString("N0", Lang.Culture));
        // Best is the first row in metric order, but the value shown is always its DPS.
        var best = all.FirstOrDefault();
        AddFightMetric(Lang.L("dpsBestDps"), best == null ? "—" : $"{best.Name ?? Lang.L("cs046")} · {best.Dps.ToString("N0", Lang.Culture)}");
        var me = all.FirstOrDefault(p => p.IsSelf);
        // Rank is 1-based in the sorted, filtered list; 0 when your own row is not shown.
        var myRank = me == null ? 0 : Array.IndexOf(all, me) + 1;
        AddFightMetric(Lang.L("dpsYourResult"), me == null ? "—" : $"#{myRank} · {(shownDamage > 0 ? (double)(_metric == "healing" ? me.HealTotal : _metric == "deaths" ? me.Deaths : me.Damage) / shownDamage : 0).ToString("P1", Lang.Culture)}", true);

        // Community score for my row on a boss, once per fight.
        if (_config?.Overlay.Meter.ShowFightScore == true &&
            state.Target?.IsBoss == true && me != null && !App.Smoke &&
            _scoreAddedFight != state.FightId)
        {
            // The card is fetched in the background and appended when it arrives. Until then the
            // slot stays empty.
            _scoreAddedFight = state.FightId;
            _scoreCard = null;
            _ = AddScoreMetric(state.FightId, state.Target.NpcId?.ToString() ?? targetName,
                NormalizeClass(me.ClassId, me.ClassName) ?? "", me.Dps);
        }
        else if (_scoreCard != null && _scoreAddedFight == state.FightId && _config?.Overlay.Meter.ShowFightScore == true)
            FightMetrics.Children.Add(_scoreCard);
        FightText.Text = "";
        int rank = 0;
        foreach (var player in all)
        {
            rank += 1;
            var row = new Grid { Height = 40, Margin = new(0, 0, 0, 5), Cursor = System.Windows.Input.Cursors.Hand };
            var metric = _metric == "healing" ? player.HealTotal : _metric == "deaths" ? player.Deaths : player.Damage;
            // Bar fraction with a 2% floor. For example, 10,000 against a 1,000,000 peak is 0.01,
            // which becomes 0.02.
            var width = Math.Clamp(metric / (double)peak, .02, 1);
            // Custom class colours tint the lane too.
            var classKeyNorm = NormalizeClass(player.ClassId, player.ClassName);
            var classColor = ClassBrush(classKeyNorm) is SolidColorBrush cb ? cb.Color : Color.FromRgb(110, 120, 150);
            var lane = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection(
                    [
                        new GradientStop(Color.FromArgb(102, classColor.R, classColor.G, classColor.B), 0.0),
                        new GradientStop(Color.FromArgb(33, classColor.R, classColor.G, classColor.B), 0.65),
                        new GradientStop(Color.FromArgb(8, classColor.R, classColor.G, classColor.B), 1.0)
                    ]))
                    { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5) },
                CornerRadius = new(11),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = Math.Max(90, (ActualWidth - 330) * width),
                IsHitTestVisible = false
            };
            row.Children.Add(lane);
            var outline = new Border
            {
                BorderBrush = player.IsSelf ? (System.Windows.Media.Brush)FindResource("Chosen") : (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new(1),
                CornerRadius = new(11),
                Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255))
            };
            row.Children.Add(outline);
            var content = new Grid { Margin = new(12, 0, 12, 0) };
            // Columns, in order: rank, class icon, name (stretches), total, per-second value,
            // share.
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 35 });
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            content.Children.Add(new TextBlock
            {
                Text = rank.ToString(),
                Foreground = (System.Windows.Media.Brush)FindResource("Faint"),
                Opacity = .65,
                FontSize = 11,
                Width = 18,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            if (ClassIcons?.ClassOf(classKeyNorm, player.ClassIcon) is { } classIcon)
                content.Children.Add(new Image { Source = classIcon, Width = 26, Height = 26, Margin = new(3, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var children = content.Children; Grid.SetColumn(children[children.Count - 1], 1);
            var nameText = new TextBlock
            {
                Text = player.Name ?? Lang.L("cs046"),
                Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 2);
            content.Children.Add(nameText);
            var total = Metric(metric.ToString("N0", Lang.Culture), (System.Windows.Media.Brush)FindResource("Faint"));
            Grid.SetColumn(total, 3); content.Children.Add(total);
            var perSecond = Metric(Lang.L("dpsPerSecond", (_metric == "healing" ? player.Hps : player.Dps).ToString("N0", Lang.Culture)), (System.Windows.Media.Brush)FindResource("Ink"), true);
            Grid.SetColumn(perSecond, 4); content.Children.Add(perSecond);
            var share = Metric(player.Share.ToString("P1", Lang.Culture), (System.Windows.Media.Brush)FindResource("Accent"));
            Grid.SetColumn(share, 5); content.Children.Add(share);
            row.Children.Add(content);
            row.MouseEnter += (_, _) => outline.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            row.MouseLeave += (_, _) => outline.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
            // Left click opens the details view for this player.
            row.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                await OpenDetails(player, e.GetPosition(this));
            };
            var menu = new ContextMenu();
            var copy = new MenuItem { Header = Lang.L("chatCopyPlayer") };
            // Copies a chat line for this player. Clipboard errors are ignored, and no toast is
            // shown then.
            copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText(AionDropTracker.Services.FightMath.ChatLine(targetName, TimeSpan.FromSeconds(state.DurationSec).ToString("m\\:ss"), player.Name ?? Lang.L("cs046"), (long)player.Dps, player.Share, player.CritRate ?? 0)); AlertToast.Show(Lang.L("chatCopied")); } catch { } };
            var details = new MenuItem { Header = Lang.L("chatDetails") };
            details.Click += async (_, _) => await OpenDetails(player, System.Windows.Input.Mouse.GetPosition(this));
            var share2 = new MenuItem { Header = Lang.L("flShare") };
            share2.Click += async (_, _) =>
            {
                if (_service == null) return;
                await FightLogActions.Share(System.Windows.Window.GetWindow(this), _service, AionDropTracker.Services.FightLogs.FromState(displayState), displayState, FightLogServer, FightLogShowNames, FightLogConfirm);
            };
            var armory = new MenuItem { Header = Lang.L("dpsArmory") };
            armory.Click += (_, _) =>
            {
                // Opens the site's armory search with the escaped player name; rows without a name
                // do nothing.
                if (!string.IsNullOrWhiteSpace(player.Name))
                    Process.Start(new ProcessStartInfo($"{MainWindow.SiteBase}/armory/?q={Uri.EscapeDataString(player.Name)}") { UseShellExecute = true });
            };
            menu.Items.Add(copy);
            menu.Items.Add(details);
            menu.Items.Add(new Separator());
            menu.Items.Add(armory);
            row.ContextMenu = menu;
            PlayerRows.Children.Add(row);
        }
        // Closes the skill card when its player is no longer among the shown rows.
        if (_selectedPlayer != null && !all.Any(p => p.Id == _selectedPlayer))
        {
            _selectedPlayer = null;
            SkillCard.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    // class display name → canonical class key (gladiator/templar/ranger/assassin/chanter/cleric/sorcerer/elementalist).
    internal static string? ClassKey(string? name)
    {
        // Trims the name, then maps known English names; "fighter" also maps to templar and
        // "spiritmaster" to elementalist. If that fails, it matches the localized class names, and
        // returns null when nothing matches.
        var value = name?.Trim();
        if (value == null) return null;
        string? key = value.ToLowerInvariant() switch
        {
            "fighter" or "templar" => "templar",
            "gladiator" => "gladiator",
            "ranger" => "ranger",
            "assassin" => "assassin",
            "chanter" => "chanter",
            "cleric" => "cleric",
            "sorcerer" => "sorcerer",
            "elementalist" or "spiritmaster" => "elementalist",
            _ => null
        };
        key ??= ClassKeys.FirstOrDefault(k => string.Equals(value, Lang.L("osClass_" + k), StringComparison.OrdinalIgnoreCase));
        return key;
    }

    private async Task AddScoreMetric(string fightId, string boss, string className, double dps)
    {
        var score = await FightInsights.CachedScore(boss, className, dps);
        // After the await, the fight on screen may have changed or the control may be unloaded;
        // the score is then dropped.
        if (score is null || _state?.FightId != fightId || !IsLoaded) return; // fight already replaced
        await Dispatcher.InvokeAsync(() =>
        {
            var tint = FightInsights.TierColor(score.Tier);
            var card = new DockPanel { Margin = new(0, 6, 0, 0) };
            card.Children.Add(new TextBlock
            {
                Text = Lang.L("fightScore"),
                Foreground = (System.Windows.Media.Brush)FindResource("Faint"),
                FontSize = 12
            });
            var value = new TextBlock
            {
                Text = Lang.L("fightScoreLabel", score.Percentile, score.Samples),
                Foreground = tint is null ? (System.Windows.Media.Brush)FindResource("Ink") :
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString(tint)),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            DockPanel.SetDock(value, System.Windows.Controls.Dock.Right);
            card.Children.Add(value);
            // Kept so later redraws of the same fight can add the card again.
            _scoreCard = card;
            FightMetrics.Children.Add(card);
        });
    }

    // Class from the class id or the service's display name, returned as localized text.
    internal static string? NormalizeClass(int? classId, string? serviceName)
    {
        // Class id is tried first (1 and 3 both mean templar), then the display name, then the
        // localized ranger names. The result is localized text, not a key. ClassKey still maps it
        // back through its localized fallback: id 4 → "ranger" → text for "osClass_ranger" →
        // "ranger".
        var key = classId switch
        {
            2 => "gladiator",
            1 or 3 => "templar",
            4 => "ranger",
            5 => "assassin",
            6 => "sorcerer",
            7 => "elementalist",
            8 => "cleric",
            9 => "chanter",
            _ => null
        };
        key ??= ClassKey(serviceName);
        if (key == null && (string.Equals(serviceName, Lang.L("dpsLegacyRangerName"), StringComparison.OrdinalIgnoreCase)
            || string.Equals(serviceName, Lang.L("dpsLegacyRangerNameEn"), StringComparison.OrdinalIgnoreCase)))
            key = "ranger";
        if (key == null && string.Equals(serviceName, Lang.L("osClass_ranger"), StringComparison.OrdinalIgnoreCase)) key = "ranger";
        return key != null ? Lang.L("osClass_" + key) : null; // canonical text, localized
    }

    private string ResolveTargetName(DpsTarget? target)
    {
        // The NpcName callback wins when it gives a non-empty name. A target named like your own
        // character falls through to the unknown label.
        if (target?.NpcId is { } id && NpcName?.Invoke((int)id) is { Length: > 0 } name) return name;
        if (!string.IsNullOrWhiteSpace(target?.Name) &&
            !string.Equals(target.Name, _state?.Players.FirstOrDefault(p => p.IsSelf)?.Name, StringComparison.OrdinalIgnoreCase))
            return target.Name;
        return Lang.L("dpsUnknownTarget");
    }

    public Func<int, string?>? NpcName { get; set; }
    public Func<bool>? IsGlobalClient { get; set; }


    /// <summary>
    /// Adds one title and right-docked value line to the fight card.
    /// </summary>
    private void AddFightMetric(string title, string value, bool accent = false)
    {
        var item = new DockPanel { Margin = new(0, 6, 0, 0) };
        item.Children.Add(new TextBlock { Text = title, Foreground = (System.Windows.Media.Brush)FindResource("Faint"), FontSize = 12 });
        var text = new TextBlock
        {
            Text = value,
            Foreground = (System.Windows.Media.Brush)FindResource(accent ? "Accent" : "Ink"),
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        DockPanel.SetDock(text, System.Windows.Controls.Dock.Right);
        item.Children.Add(text);
        FightMetrics.Children.Add(item);
    }

    /// <summary>
    /// Saves the group-only setting at once and redraws the current state with the new filter.
    /// </summary>
    private void Group_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_config == null) return;
        _config.Overlay.GroupOnly = GroupButton.IsChecked == true;
        _config.Save();
        UpdateGroupTooltip();
        if (_state != null) DrawState(_state);
    }

    private void UpdateGroupTooltip()
    {
        // The warning tooltip shows only when group-only is on but no party data was seen.
        GroupButton.ToolTip = _config?.Overlay.GroupOnly == true && !_partyKnown ? Lang.L("dpsGroupUnknown") : Lang.L("dpsGroupTip");
    }

    private async Task OpenDetails(AionDropTracker.Services.DpsPlayer player, System.Windows.Point point)
    {
        if (_service == null) return;
        // Uses the selected stored fight, else the state's fight id, else "current".
        var fight = _selectedFight ?? _state?.FightId ?? "current";
        if (FightDetailsRouting.UsesNewWindow(DetailsView?.Invoke()))
        {
            // The window gets the player with a normalized class name and the resolved target
            // name.
            FightDetailsWindow.Open(System.Windows.Window.GetWindow(this), _service, ClassIcons, player with { ClassName = NormalizeClass(player.ClassId, player.ClassName) }, fight, ResolveTargetName(_state?.Target));
            return;
        }
        var screen = PointToScreen(point);
        // Sends screen coordinates so the service can place its own detail display; errors are
        // ignored.
        try { await _service.PlayerDetail(player.Id, fight, (int)screen.X, (int)screen.Y); } catch { }
    }

    // class key → the user's chosen accent (if any), else the built-in one
    internal static System.Windows.Media.Brush ClassBrush(string? name)
    {
        // A valid custom colour for the class key wins. An unknown class or an unreadable colour
        // falls back to the built-in colour.
        var key = ClassKey(name);
        if (key != null && ClassOverrides.TryGetValue(key, out var hex) && TryColor(hex) is { } c) return new SolidColorBrush(c);
        return DefaultClassBrush(name);
    }
    internal static Color? TryColor(string hex)
    {
        // Returns null for blank or unparsable text instead of throwing.
        try { return string.IsNullOrWhiteSpace(hex) ? null : (Color)ColorConverter.ConvertFromString(hex); } catch { return null; }
    }
    // built-in accents per class
    internal static System.Windows.Media.Brush DefaultClassBrush(string? name) => new SolidColorBrush(ClassKey(name) switch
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

    private void Overlay_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (System.Windows.Window.GetWindow(this) as MainWindow)?.ToggleOverlay("dps");
    }

    private void Shot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (System.Windows.Window.GetWindow(this) as MainWindow)?.OverlayScreenshot();
    }

    private void Pin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is MainWindow w)
            PinButton.Content = w.TogglePin() ? Lang.L("uiUnpin") : Lang.L("uiPin");
    }

    /// <summary>
    /// One column per SkillColumns entry: width 0 becomes a star column at least 140 px wide, and
    /// any other width is fixed.
    /// </summary>
    private static Grid SkillGrid()
    {
        var grid = new Grid();
        foreach (var (_, width) in SkillColumns)
            grid.ColumnDefinitions.Add(width == 0 ? new() { Width = new(1, GridUnitType.Star), MinWidth = 140 } : new() { Width = new(width) });
        return grid;
    }

    /// <summary>
    /// Column 0 is left-aligned with a wider right margin; all other columns are right-aligned
    /// numbers.
    /// </summary>
    private TextBlock Cell(string text, int column, System.Windows.Media.Brush? brush = null, double size = 12.5)
    {
        var cell = new TextBlock
        {
            Text = text,
            Foreground = brush ?? (System.Windows.Media.Brush)FindResource("Ink"),
            FontSize = size,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = column == 0 ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new(0, 0, column == 0 ? 8 : 6, 0)
        };
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Summary tile with an upper-cased label over a bold value, used for player totals and rates.
    /// </summary>
    private Border Tile(string label, string value, System.Windows.Media.Brush? brush = null)
    {
        return new()
        {
            Padding = new(10, 7, 10, 8),
            Margin = new(0, 0, 6, 6),
            CornerRadius = new(8),
            BorderThickness = new(1),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
            Background = (System.Windows.Media.Brush)FindResource("PanelSoft"),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = label.ToUpper(Lang.Culture),
                        Foreground = (System.Windows.Media.Brush)FindResource("Faint"),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    new TextBlock
                    {
                        Text = value,
                        Foreground = brush ?? (System.Windows.Media.Brush)FindResource("Ink"),
                        FontSize = 15,
                        FontWeight = FontWeights.Bold,
                        Margin = new(0, 3, 0, 0)
                    }
                }
            }
        };
    }

    private void DrawSkillHeader()
    {
        // Built only once; later calls return because the header already has children.
        if (SkillHeader.Children.Count > 0) return;
        foreach (var column in SkillGrid().ColumnDefinitions)
            SkillHeader.ColumnDefinitions.Add(new() { Width = column.Width, MinWidth = column.MinWidth });
        for (int i = 0; i < SkillColumns.Length; i += 1)
        {
            var label = Cell(Lang.L(SkillColumns[i].Key), i, (System.Windows.Media.Brush)FindResource("Faint"), 10.5);
            label.FontWeight = FontWeights.SemiBold;
            label.TextWrapping = TextWrapping.Wrap;
            label.TextTrimming = TextTrimming.None;
            label.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            SkillHeader.Children.Add(label);
        }
    }

    /// <summary>
    /// Cells by column: 0 name, 1 spec pips, 2 hits, 3 to 9 rates, 10 multi damage, 11 min, 12 max,
    /// 13 average, 14 total bar.
    /// </summary>
    private Border SkillRow(DpsSkill skill, long top)
    {
        var grid = SkillGrid();
        var name = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (ClassIcons?.SkillOf(skill.Icon) is { } skillIcon)
            name.Children.Add(new Image { Source = skillIcon, Width = 22, Height = 22, Margin = new(0, 0, 7, 0) });
        var title = Cell(SkillName(skill), 0);
        title.FontWeight = FontWeights.SemiBold;
        name.Children.Add(title);
        grid.Children.Add(name);
        // Spec pips for slots 1 to 5
        var pips = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new(0, 0, 6, 0)
        };
        // A slot is filled when the skill's Spec list contains its number; otherwise it is an
        // outlined circle.
        for (int slot = 1; slot <= 5; slot += 1)
        {
            var on = skill.Spec?.Contains(slot) == true;
            pips.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6, Margin = new(1.5, 0, 1.5, 0),
                Fill = on ? SpecOn : System.Windows.Media.Brushes.Transparent,
                Stroke = on ? SpecOn : (System.Windows.Media.Brush)FindResource("Faint"), StrokeThickness = 1
            });
        }
        Grid.SetColumn(pips, 1);
        grid.Children.Add(pips);
        grid.Children.Add(Cell(skill.Hits.ToString("N0", Lang.Culture), 2));
        var rates = new[] { skill.CritRate, skill.PerfectRate, skill.DoubleRate, skill.FrontRate, skill.BackRate, skill.ParryRate, skill.MultiRate };
        for (int i = 0; i < rates.Length; i += 1)
            grid.Children.Add(Cell(Rate(rates[i]), 3 + i, rates[i] is > 0 ? RateBrushes[i] : (System.Windows.Media.Brush)FindResource("Faint")));
        if (skill.MultiDamage is { } multiDamage && multiDamage > 0) grid.Children.Add(Cell(multiDamage.ToString("N0", Lang.Culture), 10));
        else grid.Children.Add(Cell("—", 10));
        grid.Children.Add(Cell(skill.MinHit?.ToString("N0", Lang.Culture) ?? "—", 11));
        grid.Children.Add(Cell(skill.MaxHit.ToString("N0", Lang.Culture), 12));
        grid.Children.Add(Cell(skill.AvgHit?.ToString("N0", Lang.Culture) ?? "—", 13));
        var totalGrid = new Grid { Margin = new(6, 3, 0, 3) };
        // Share of the top skill, never zero-width so the damage number can still sit on top.
        double fraction = top > 0 ? Math.Clamp((double)skill.Damage / top, 0, 1) : 0;
        totalGrid.ColumnDefinitions.Add(new() { Width = new(Math.Max(fraction, 0.001), GridUnitType.Star) });
        totalGrid.ColumnDefinitions.Add(new() { Width = new(Math.Max(1 - fraction, 0.001), GridUnitType.Star) });
        totalGrid.Children.Add(new Border { Background = TotalBar, CornerRadius = new(3) });
        var total = new TextBlock
        {
            Text = skill.Damage.ToString("N0", Lang.Culture) + " (" + skill.Share.ToString("P1", Lang.Culture) + ")",
            Foreground = SpecOn,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new(0, 2, 4, 2)
        };
        Grid.SetColumnSpan(total, 2);
        totalGrid.Children.Add(total);
        Grid.SetColumn(totalGrid, 14);
        grid.Children.Add(totalGrid);
        return new()
        {
            Child = grid,
            Padding = new(0, 5, 0, 5),
            BorderThickness = new(0, 0, 0, 1),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line")
        };
    }

    /// <summary>
    /// Formats a rate as a percentage, or a dash when it is missing.
    /// </summary>
    private static string Rate(double? rate) => rate?.ToString("P1", Lang.Culture) ?? "—";

    // Hit-count weighted mean.
    private static double? Weighted(IEnumerable<DpsSkill> skills, Func<DpsSkill, double?> value)
    {
        // Skills with no value or zero hits are left out. For example, 0.5 over 10 hits and 0.2
        // over 30 hits gives (5 + 6) / 40 = 0.275. Returns null when nothing is left.
        var set = skills.Where(x => value(x).HasValue && x.Hits > 0).ToArray();
        var weight = set.Sum(x => x.Hits);
        return weight == 0 ? null : set.Sum(x => value(x)!.Value * x.Hits) / weight;
    }

    private async void History_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Past fights are a paid feature.
        if (!MainWindow.FarmEntitled) { ProRequested?.Invoke(); return; }
        if (_service == null) return;
        // Switches to the history list and drops any multi-target selection.
        _history = true; _selectedTargetIds = null;
        CurrentView.Visibility = System.Windows.Visibility.Collapsed; HistoryView.Visibility = System.Windows.Visibility.Visible;
        HistoryRows.Children.Clear();
        try
        {
            foreach (var fight in await _service.AllFights(100))
            {
                // a target named like my own character is shown as unknown
                var selfName = _state?.Players.FirstOrDefault(p => p.IsSelf)?.Name;
                // Lists up to 100 fights, one button each; clicking a button loads that fight.
                var target = string.Equals(fight.Target, selfName, StringComparison.OrdinalIgnoreCase)
                    ? Lang.L("dpsUnknownTarget")
                    : fight.Target ?? Lang.L("dpsUnknownTarget");
                var button = new Button
                {
                    Content = Lang.L("cs072", fight.IsBoss ? "★ " : "", target, TimeSpan.FromSeconds(fight.DurationSec), fight.TotalDamage, fight.SelfDps),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new(0, 0, 0, 6)
                };
                button.Click += async (_, _) => await ShowFight(fight.FightId);
                HistoryRows.Children.Add(button);
            }
        }
        catch (Exception error) { Problem(Lang.L("cs073"), error.Message); }
    }

    private async Task ShowFight(string id)
    {
        if (_service == null) return;
        try
        {
            // Selecting a fight id before the fetch keeps Poll from replacing the state with live
            // data.
            _selectedFight = id; _selectedTargetIds = null; _selectedPlayer = null;
            var done = await _service.Fight(id);
            _state = done;
            _history = false;
            HistoryView.Visibility = System.Windows.Visibility.Collapsed; CurrentView.Visibility = System.Windows.Visibility.Visible;
            SkillCard.Visibility = System.Windows.Visibility.Collapsed;
            // The stored fight is drawn in the normal view with the skill card closed.
            DrawState(_state);
        }
        catch (Exception error) { Problem(Lang.L("cs074"), error.Message); }
    }

    /// <summary>
    /// Returns to the live view by clearing every selection, then polls at once.
    /// </summary>
    private void Current_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _selectedTargetIds = null; _pinnedTarget = null;
        _selectedFight = null;
        _selectedPlayer = null; _history = false;
        HistoryView.Visibility = System.Windows.Visibility.Collapsed;
        CurrentView.Visibility = System.Windows.Visibility.Visible;
        SkillCard.Visibility = System.Windows.Visibility.Collapsed;
        _ = Poll();
    }

    private async void Reset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_service == null) return;
        // Errors during the clear show a card instead of escaping the async void handler.
        try { await ClearDpsAsync(); }
        catch (Exception error) { Problem(Lang.L("cs075"), error.Message); }
    }

    private async Task ShowSkills(DpsPlayer player)
    {
        // Needs both a service and a drawn state. Skills, summary and buffs come from the selected
        // stored fight or "current".
        if (_service == null || _state == null) return;
        _selectedPlayer = player.Id;
        SkillTitle.Text = player.Name ?? Lang.L("cs046");
        SkillClassIcon.Source = ClassIcons?.ClassOf(player.ClassName, player.ClassIcon);
        SkillBadgeText.Text = _selectedFight == null ? Lang.L("dpsLive") : Lang.L("dpsSaved");
        DrawSkillHeader();
        // Every later await is followed by a ticket check, so a reply meant for another player
        // never reaches the card.
        var ticket = ++_skillsTicket;
        try
        {
            var skillsRaw = await _service.Skills(player.Id, _selectedFight ?? "current");
            if (ticket != _skillsTicket) return; // member switched during fetch: stale reply
            SkillRows.Children.Clear();
            PlayerSummary.Children.Clear();
            PlayerRates.Children.Clear();
            BuffRows.Children.Clear();
            // Rows that resolve to the same display name are merged. Sums and maxima combine, the
            // average becomes total damage over total hits, and rates use Weighted. For example,
            // damage 1,000 and 5,000 over hits 10 and 30 gives an average of 150.
            var skills = skillsRaw
                .GroupBy(SkillName)
                .Select(group => group.Count() == 1 ? group.First() : group.First() with
                {
                    Name = group.Key,
                    Damage = group.Sum(x => x.Damage),
                    Hits = group.Sum(x => x.Hits),
                    MaxHit = group.Max(x => x.MaxHit),
                    MinHit = group.Min(x => x.MinHit),
                    AvgHit = group.Sum(x => x.Hits) > 0 ? (double?)group.Sum(x => x.Damage) / group.Sum(x => x.Hits) : group.First().AvgHit,
                    MultiDamage = group.Sum(x => x.MultiDamage ?? 0),
                    Share = group.Sum(x => x.Share),
                    Spec = group.SelectMany(x => x.Spec ?? []).Distinct().ToArray(),
                    CritRate = Weighted(group, x => x.CritRate),
                    PerfectRate = Weighted(group, x => x.PerfectRate),
                    DoubleRate = Weighted(group, x => x.DoubleRate),
                    FrontRate = Weighted(group, x => x.FrontRate),
                    BackRate = Weighted(group, x => x.BackRate),
                    ParryRate = Weighted(group, x => x.ParryRate),
                    MultiRate = Weighted(group, x => x.MultiRate)
                })
                .OrderByDescending(x => x.Damage)
                .ToArray();
            // The largest skill damage sets the bar scale; it is 0 with no skills.
            var top = skills.Length == 0 ? 0 : skills.Max(x => x.Damage);
            foreach (var skill in skills)
                SkillRows.Children.Add(SkillRow(skill, top));
            try
            {
                // Only a request error is ignored here. Any other error reaches the outer catch
                // and shows a card.
                var player_detail = await _service.Player(player.Id, _selectedFight ?? "current");
                if (ticket != _skillsTicket) return;
                PlayerSummary.Children.Add(Tile(Lang.L("cs058"), player_detail.Damage.ToString("N0", Lang.Culture)));
                PlayerSummary.Children.Add(Tile("DPS", player_detail.Dps.ToString("N0", Lang.Culture), SpecOn));
                PlayerSummary.Children.Add(Tile(Lang.L("cs059"), player_detail.FightSec is { } s ? Lang.L("cs060", s) : "—"));
                PlayerSummary.Children.Add(Tile(Lang.L("cs061"), player_detail.Hits.ToString("N0", Lang.Culture)));
                // Same order as RateBrushes, so each tile gets its matching colour.
                double?[] playerRates = { player_detail.CritRate, player_detail.PerfectRate, player_detail.DoubleRate, player_detail.FrontRate, player_detail.BackRate, player_detail.ParryRate, player_detail.MultiRate };
                var playerRateNames = new[] { Lang.L("cs062"), Lang.L("cs066"), Lang.L("cs065"), Lang.L("cs064"), Lang.L("cs063"), Lang.L("cs067"), Lang.L("cs068") };
                for (int i = 0; i < playerRates.Length; i += 1)
                    PlayerRates.Children.Add(Tile(playerRateNames[i], Rate(playerRates[i]), RateBrushes[i]));
            }
            catch (HttpRequestException) { } // player summary not available
            try
            {
                var buffs = await _service.Buffs(player.Id, _selectedFight ?? "current");
                if (ticket != _skillsTicket) return;
                // Each section opens or closes according to the shared static flag, and a click
                // stores the new choice.
                AddBuffSection(Lang.L("cs069"), buffs.Player, _playerBuffsOpen, o => _playerBuffsOpen = o);
                AddBuffSection(Lang.L("cs070"), buffs.Boss, _bossBuffsOpen, o => _bossBuffsOpen = o);
            }
            catch (HttpRequestException) { } // buff summary not available yet
            // The card opens even when the summary or buff requests failed.
            SkillCard.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception error) { Problem(Lang.L("cs071"), error.Message); }
    }

    // Buff sections start closed; the open state is shared across players.
    private static bool _playerBuffsOpen, _bossBuffsOpen;

    private void AddBuffSection(string title, DpsBuff[] buffs, bool open, Action<bool> remember)
    {
        // The body's first visibility comes from the remembered flag. The header click flips it
        // and reports the new value through `remember`.
        var body = new StackPanel { Margin = new(12, 4, 0, 6), Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed };
        foreach (var buff in buffs)
        {
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(0, 3, 0, 3) };
            // Skill icon beside the name.
            if (ClassIcons?.SkillOf(buff.Icon) is { } badgeIcon)
                line.Children.Add(new Image { Source = badgeIcon, Width = 20, Height = 20, Margin = new(0, 0, 7, 0) });
            line.Children.Add(new TextBlock { Text = buff.Name ?? $"#{buff.Id}", Foreground = (System.Windows.Media.Brush)FindResource("Ink"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = "  " + buff.Uptime.ToString("P0", Lang.Culture), Foreground = SpecOn, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(buff.Source))
                line.Children.Add(new TextBlock { Text = "  · " + buff.Source, Foreground = (System.Windows.Media.Brush)FindResource("Faint"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            body.Children.Add(line);
        }
        // An empty list shows a dash; the header still shows a count of 0.
        if (buffs.Length == 0)
            body.Children.Add(new TextBlock { Text = "—", Foreground = (System.Windows.Media.Brush)FindResource("Faint") });
        var arrow = new TextBlock { Text = open ? "▴" : "▾", Foreground = (System.Windows.Media.Brush)FindResource("Faint") };
        DockPanel.SetDock(arrow, System.Windows.Controls.Dock.Right);
        var header = new DockPanel();
        header.Children.Add(arrow);
        header.Children.Add(new TextBlock { Text = $"{title} ({buffs.Length})", Foreground = (System.Windows.Media.Brush)FindResource("Ink"), FontWeight = FontWeights.SemiBold });
        var headerBorder = new Border
        {
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new(12, 9, 12, 9), CornerRadius = new(8),
            BorderThickness = new(1), BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
            Background = (System.Windows.Media.Brush)FindResource("PanelSoft"), Margin = new(0, 6, 0, 0),
            Child = header
        };
        headerBorder.MouseLeftButtonUp += (_, _) =>
        {
            var show = body.Visibility != System.Windows.Visibility.Visible;
            body.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            arrow.Text = show ? "▴" : "▾";
            remember(show);
        };
        BuffRows.Children.Add(headerBorder);
        BuffRows.Children.Add(body);
    }

    private void Link_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Opens the site's tracker page in the default browser.
        Process.Start(new ProcessStartInfo($"{MainWindow.SiteBase}/tracker/") { UseShellExecute = true });
    }

    internal async Task SmokeCheck()
    {
        if (_service == null) throw new Exception("DPS fake service absent");
        DrawState(new(null, false, null, 0, null, 0, [], null, false, null, null));
        if (PlayerRows.Children.Count != 0) throw new Exception("Empty DPS state produced player rows");
        var priorGroupOnly = _config?.Overlay.GroupOnly == true;
        // Group-only is turned off for the checks and restored at the end.
        if (_config != null) { _config.Overlay.GroupOnly = false; GroupButton.IsChecked = false; }
        var health = await _service.Health();
        var party = await _service.Party();
        var state = await _service.State();
        if (health.Capture != "ok" || party.UpdatedAt == null || state.Players.Length != 3) throw new Exception("DPS fake state or party missing");
        var grouped = DpsTab.MergeTargetStates([state, state]);
        // Merging a state with itself must double the total and your own damage, without adding
        // players.
        if (grouped.TotalDamage != state.TotalDamage * 2 || grouped.Players.Length != state.Players.Length || grouped.Players.Single(p => p.IsSelf).Damage != state.Players.Single(p => p.IsSelf).Damage * 2)
            throw new Exception("Grouped target aggregation failed");
        // The first player's icon path must be the expected gladiator asset, and the asset must be
        // longer than 40 bytes.
        if (state.Players[0].ClassIcon != "aion2/class/gladiator.png" || (await _service.Asset(state.Players[0].ClassIcon!)) is not { Length: > 40 })
            throw new Exception("DPS class asset missing");
        DrawState(state);
        if (_config != null)
        {
            _config.Overlay.GroupOnly = true;
            DrawState(state);
            // With group-only on, one non-party player must disappear, leaving 2 rows.
            if (PlayerRows.Children.Count != 2) throw new Exception("DPS party filter did not remove a non-party player");
            _config.Overlay.GroupOnly = false;
            DrawState(state);
        }
        _state = state;
        await ShowSkills(state.Players[0]);
        // Give the skill rows a moment to appear.
        for (int attempt = 0; SkillRows.Children.Count == 0 && attempt < 100; attempt += 1)
        {
            await Task.Delay(10);
        }
        // Waits for at most 100 × 10 ms for the skill rows before checking that exactly one row
        // was drawn.
        if (SkillRows.Children.Count != 1)
            throw new Exception($"DPS skill breakdown missing: {SkillRows.Children.Count}; {ProblemTitle.Text}; {ProblemDetail.Text}; fight={_selectedFight}");
        var fights = await _service.History(30);
        await ShowFight(fights[0].FightId);
        if (PlayerRows.Children.Count != 3) throw new Exception("DPS history fight missing");
        await ClearDpsAsync();
        // After the clear, the tab shows no players, yet the service still returns its three.
        if (_state?.Players.Length != 0 || PlayerRows.Children.Count != 0
            || (await _service.State()).Players.Length != 3)
            throw new Exception("DPS tab clear changed its own view or destroyed shared live service data");
        if (_config != null)
        {
            _config.Overlay.GroupOnly = priorGroupOnly;
            GroupButton.IsChecked = priorGroupOnly;
        }
    }
}
