/*
 * Hosts the overlay window's global hotkeys, its construction and teardown, a native
 * window-message hook, and the entry points that feed it farm, combat, duel and DPS-service data.
 * The constructor builds the window chrome and the achievement-mode list, then subscribes to many
 * window, system and settings events. Its Loaded handler restores the saved position and size,
 * primes the panel sliders and starts the periodic timers, and its Closed handlers stop them and
 * unsubscribe again. Render, SetDuel and Use store what they are given and then redraw or toggle
 * cards. OverlayHitTest decides where clicks pass through and where the window can be resized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using AionDropTracker.Services;
using NetPackets = AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Returns false while the window has no native handle yet, which is the case before
    /// SourceInitialized. Otherwise every hotkey id is unregistered first so that registering again
    /// cannot collide with an earlier registration. With a name, the result for that one key is
    /// returned, and a name that is not in the map gives false. Without a name, the result is true
    /// only when every registration succeeded.
    /// </summary>
    public bool RebindHotkeys(string changed = null)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return false;
        foreach (int id in new[] { LockKey, ModeKey, BiggerKey, SmallerKey, ShowHideKey, ResetKey,
            SettingsKey, FightsKey, BossesKey, ShotKey, AssistKey, CopyKey, PetsKey, GroupKey })
            NativeApi.UnregisterHotKey(hwnd, id);
        var results = WatchKeys();
        return changed != null ? results.GetValueOrDefault(changed) : results.Values.All(on => on);
    }
    /// <summary>
    /// Registers each hotkey and maps its short name to whether registration worked. When the panel
    /// is locked, bigger and smaller are not registered and are reported as successful, so a locked
    /// panel does not make RebindHotkeys() fail. For example, if the panel is locked and only the
    /// lock key fails, the overall result is false because of that key alone.
    /// </summary>
    private Dictionary<string, bool> WatchKeys()
    {
        var results = new Dictionary<string, bool>
        {
            ["lock"] = Register(LockKey, "lock"), ["mode"] = Register(ModeKey, "mode"),
            ["show"] = Register(ShowHideKey, "show"), ["reset"] = Register(ResetKey, "reset"),
            ["settings"] = Register(SettingsKey, "settings"), ["fights"] = Register(FightsKey, "fights"),
            ["bosses"] = Register(BossesKey, "bosses"), ["shot"] = Register(ShotKey, "shot"),
            ["assist"] = Register(AssistKey, "assist"), ["copy"] = Register(CopyKey, "copy"),
            ["pets"] = Register(PetsKey, "pets"), ["group"] = Register(GroupKey, "group")
        };
        if (!_settings.Locked)
        {
            results["bigger"] = Register(BiggerKey, "bigger");
            results["smaller"] = Register(SmallerKey, "smaller");
        }
        else { results["bigger"] = results["smaller"] = true; }
        return results;
    }


    /// <summary>
    /// Raised at the end of the queued settings re-apply in the constructor, after the overlay has
    /// redrawn.
    /// </summary>
    public event Action Changed;
    public event Action HistoryRequested;
    public event Action ResetRequested;
    public event Action<string> EventGroupRequested;
    public event Action PvpRequested;
    public event Action ProRequested;
    internal bool CompactLayoutActive => _compactLayoutActive;


    private readonly DispatcherTimer _pointerLeaveDelay = new() { Interval = TimeSpan.FromMilliseconds(600) };


    /// <summary>
    /// Starting at MinValue means the first tick with MSQ enabled polls at once.
    /// </summary>
    private DateTime _lastMsqPoll = DateTime.MinValue;
    private readonly Dictionary<long, DpsState> _hoverRowFights = new();
    private readonly DispatcherTimer _hoverHide = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Each tick hides the toast unless the pointer is over it, in which case the check repeats on
    /// the next tick.
    /// </summary>
    private readonly DispatcherTimer _achievementToastExpiry = new() { Interval = TimeSpan.FromSeconds(6) };
    private readonly HashSet<uint> _mutedAchievements = new();
    private IReadOnlyList<AchievementNotice> _toastNotices = Array.Empty<AchievementNotice>();
    private readonly Dictionary<long, double> _rowShare = new();
    private readonly Dictionary<long, FightScore> _rowFightScores = new();
    private readonly Dictionary<(string, long), DpsPlayerDetail> _postFightDetails = new ();
    private readonly HashSet<string> _postStatsRequested = new (StringComparer.Ordinal);
    private string _segmentRunBosses = "";
    private DateTime _manualRunStart = DateTime.MinValue;
    /// <summary>
    /// Two fields are declared on this line; _combatRows is cleared whenever settings are
    /// re-applied, so rows are rebuilt afterwards.
    /// </summary>
    private readonly CleanupDummySnapshot _dummyCap = new(); readonly Dictionary<long, CombatRowVisual> _combatRows = new();
    private BossTimelineSkill[] _bossTimeline = [];
    private DpsBossCast[] _observedBossCasts = [];
    private readonly HashSet<string> _spokenTimelineCues = new();
    private bool _farmExpanded = true;
    private bool _pvpExpanded = true;
    /// <summary>
    /// Each tick stops the timer and commits the sliders once.
    /// </summary>
    private readonly DispatcherTimer _sliderDebounce = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private DateTime _startupVisibleUntil = DateTime.MinValue;
    private DateTime _pulseUntil = DateTime.MinValue;
    private DateTime _lastEventAt = DateTime.Now;
    /// <summary>
    /// Drives CheckPointer every 25 ms once the window has loaded.
    /// </summary>
    private readonly DispatcherTimer _pointerTimer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    private readonly HashSet<string> _resultNotified = new();
    private DateTime _bossQuietSince = DateTime.MinValue;
    private DateTime _summaryUntil = DateTime.MinValue;
    /// <summary>
    /// Fires once, hides the group caption, redraws and then stops itself.
    /// </summary>
    private readonly DispatcherTimer _groupCaptionTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly ConcurrentDictionary<long, DateTime> _deaths = new();
    internal IReadOnlyDictionary<int, uint> KnownInventoryCounts { get; set; } = new Dictionary<int, uint>();
    private readonly SessionDps _sessionDps = new();
    private string _runChipSignature = "";
    private readonly Dictionary<Border, Color> _brushTargets = new();
    public OverlayWindow(AppearanceConfig config, bool settingsPreview = false)
    {
        _isSettingsPreview = settingsPreview;
        _config = config;
        if (settingsPreview) config.Transient = true;   // a preview never persists
        InitializeComponent();
        // Smoke runs skip the cursor test and always hide the toast.
        _achievementToastExpiry.Tick += (_, _) =>
        {
            if (!App.Smoke && NativeApi.GetCursorPos(out NativeApi.POINT cursor)
                && OverlayLockLogic.Contains(GetScreenRect(AchievementToastHost), cursor.X, cursor.Y))
                return; // let the pointer browse
            HideAchievementToast();
        };
        // The click is marked handled so it goes no further than the toast.
        AchievementToastHost.MouseLeftButtonUp += (_, e) => { e.Handled = true; DismissAchievementToast(); };
        // A zero caption height removes the title bar, and the 7 px border keeps edge resizing
        // without glass or system caption buttons.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(7), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        AetherIcon.Source = EventIcons.Get("Icon_Item_Odenergy_A_001", "ev");
        FightAetherIcon.Source = AetherIcon.Source;
        CubeMap.Source = MapButtonIcon.Create();
        InitializeTicketLayout();
        // The hook can only be attached once the native handle exists, which SourceInitialized
        // guarantees.
        SourceInitialized += (_, _) => { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OverlayHitTest); };
        _settings = config.Overlay;
        _loadingAchievementMode = true;
        foreach (var choice in new[] { ("all", Lang.L("achNotifyAllShort")), ("important", Lang.L("achNotifyImportantShort")), ("pinned", Lang.L("achNotifyPinnedShort")), ("claimable", Lang.L("achNotifyClaimableShort")) })
            AchievementModeCombo.Items.Add(new ComboBoxItem { Content = choice.Item2, Tag = choice.Item1 });
        // FindIndex gives -1 for a mode outside the four tags, and the next check falls back to
        // the first entry, "all".
        AchievementModeCombo.SelectedIndex = Array.FindIndex(new[] { "all", "important", "pinned", "claimable" }, x => x == config.Alerts.AchievementNotifyMode);
        if (AchievementModeCombo.SelectedIndex < 0)
            AchievementModeCombo.SelectedIndex = 0;
        AchievementModeCombo.Background = OverlayBrush("#FF151D32");
        AchievementModeCombo.Foreground = OverlayBrush("#FFE8ECF8");
        AchievementModeCombo.BorderBrush = OverlayBrush("#FF526D9C");
        _loadingAchievementMode = false;
        VisibilityController = new OverlayVisibilityController(this);
        IsVisibleChanged += (_, _) => { if (RenderPolicy.LowLoad && IsLoaded && IsVisible) Draw(); };
        // Saves only when the migration changed something, and never from a smoke run or a
        // settings preview.
        if (_settings.MigrateApprovedLayout() && !App.Smoke && !_isSettingsPreview) _config.Save();
        if (App.Smoke) _settings.OnlyOverGame = false;
        ToolTipService.SetInitialShowDelay(this, 0);
        LocationChanged += (_, _) => ClampApprovedPosition();
        // Deferred through the dispatcher so the refit, clamp and layout request run after the DPI
        // change has been handled.
        DpiChanged += (_, _) => _ = Dispatcher.BeginInvoke(new Action(() => { FitTicketContent(); ClampApprovedPosition(); OverlayLayoutManager.For(this).Request(); }));
        // SystemEvents is static and holds the handler, so the next line detaches it when the
        // window closes.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
        // Must be non-null before the MsqTracker is built below and before the tick reads
        // Msq.Enabled.
        _settings.Msq ??= new MsqSettings();
        SummaryPanel.ContextMenu = new ContextMenu();
        SummaryBoss.Cursor = Cursors.Hand;
        SummaryBoss.MouseLeftButtonUp += SummaryDetails_Click;
        var menu = new MenuItem { Header = Lang.L("flShare") };
        menu.Click += (_, _) => { if (_lastBoss != null) ShareState(_lastBoss); };
        SummaryPanel.ContextMenu.Items.Add(menu);
        _msq = new MsqTracker(_settings.Msq);
        _sliderDebounce.Tick += (_, _) => { _sliderDebounce.Stop(); CommitSliders(); };
        // Marks a drag in progress on a panel slider.
        AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, e) =>
        {
            if (IsPanelSlider(e.OriginalSource)) _sliderDragging = true;
        }));
        // When a drag ends, any pending debounce is cancelled and the values are committed
        // immediately.
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, e) =>
        {
            if (!IsPanelSlider(e.OriginalSource)) return;
            _sliderDragging = false;
            _sliderDebounce.Stop();
            CommitSliders();
        }));
        SizeChanged += (_, e) =>
        {
            if (!IsLoaded || !e.HeightChanged) return;
            var work = OverlayWorkArea();
            // With GrowUp, the window moves up by the height gained so its bottom edge stays put.
            // For example, going from 300 to 360 high moves Top up by 60.
            if (!_fullSizeUserSet && _settings.GrowUp && e.PreviousSize.Height > 0)
                Top -= e.NewSize.Height - e.PreviousSize.Height;
            if (!_fullSizeUserSet && !_compactLayoutActive) _naturalFullHeight = e.NewSize.Height;
            // Math.Max keeps the clamp range valid when the window is taller or wider than the
            // work area. With a work area from 0 to 1000 and a height of 1200, the upper bound
            // becomes 0 and Top is pinned to 0.
            Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - e.NewSize.Height));
            Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - e.NewSize.Width));
            if (_fullSizeUserSet && !_compactLayoutActive)
            {
                ApplyFullCardSize(e.NewSize.Width, e.NewSize.Height);
                // Inside a native size/move loop the save is skipped, because it happens when the
                // loop exits in OverlayHitTest.
                if (!_nativeResizeActive && !_headerSizing) SaveFullPlacement();
            }
        };
        IsVisibleChanged += (_, _) => _assist?.OverlayShown(IsVisible);
        Closed += (_, _) => _assist?.Close();
        Loaded += (_, _) =>
        {
            // An unsaved (NaN) position defaults to 2% across and 34% down the primary screen.
            Left = double.IsNaN(_settings.PanelLeft) ? SystemParameters.PrimaryScreenWidth * .02 : _settings.PanelLeft;
            Top = double.IsNaN(_settings.PanelTop) ? SystemParameters.PrimaryScreenHeight * .34 : _settings.PanelTop;
            // An explicit size counts only when both saved dimensions are positive.
            _fullSizeUserSet = _settings.PanelWidth > 0 && _settings.PanelHeight > 0;
            if (_fullSizeUserSet)
            {
                // Explicit size is authoritative. Auto-sizing may report a
                // changed height on the first layout pass and rewrite it.
                SizeToContent = SizeToContent.Manual;
                MinWidth = MinimumFullWidth();
                MinHeight = MinimumFullHeight();
                var work = OverlayWorkArea();
                // MaxWidth and MaxHeight never drop below the minimums, even on a work area
                // smaller than the card.
                MaxWidth = Math.Max(MinWidth, work.Width);
                MaxHeight = Math.Max(MinHeight, work.Height);
                Width = _settings.PanelWidth;
                Height = _settings.PanelHeight;
                ApplyFullCardSize(_settings.PanelWidth, _settings.PanelHeight);
            }
            // Both sizing modes keep the saved bottom edge fixed: auto-sized
            // cards compensate after their first measured height, exactly like
            // resizable cards, instead of preserving the saved top edge.
            if (_settings.GrowUp && _settings.PanelHeight > 0 && !double.IsNaN(_settings.PanelTop))
                _ = Dispatcher.BeginInvoke(new Func<double>(() => Top = _settings.PanelTop + _settings.PanelHeight - ActualHeight),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            // _settingUp brackets the programmatic slider assignments.
            _settingUp = true;
            PanelOpacity.Value = _settings.Opacity;
            PanelScale.Value = _settings.Scale;
            PanelPlayers.Value = _settings.DpsRows;
            PanelIdle.Value = _settings.HideAfterIdleSeconds;
            PanelThreshold.Value = _settings.DropPopupMinValue;
            _settingUp = false;
            _startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
            ApplyScale();
            Watch();
            Locking();
            RefreshButtons();
            Draw();
            // Runs every 400 ms; MSQ polling is throttled to 1.2 s, which is roughly every third
            // tick.
            _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _tick.Tick += (_, _) =>
            {
                if (_settings.Msq.Enabled && (DateTime.Now - _lastMsqPoll).TotalSeconds >= 1.2)
                {
                    _lastMsqPoll = DateTime.Now;
                    PollMsq();
                }
                ApplyExpanded();
                DrawPets();
                DrawAchievements();
                // A MinValue deadline means no summary timeout is pending.
                if (_summaryUntil != DateTime.MinValue && DateTime.Now >= _summaryUntil) HideSummary();
                if (ShowInTaskbar != _settings.InTaskbar) ShowInTaskbar = _settings.InTaskbar;
                AlertToast.Size = _config.Alerts.ToastSize;
                FightHistoryWindow.Limit = _settings.HistoryLimit;
                FightHistoryWindow.MinimumSeconds = _settings.MinimumRecordSeconds;
                ApplyWindowOpacityTarget();
            };
            _tick.Start();
            _pointerTimer.Tick += (_, _) => CheckPointer();
            _pointerTimer.Start();
            _groupCaptionTimer.Tick += (_, _) => { _groupCaptionTimer.Stop(); _groupCaptionVisible = false; Draw(); };
            _topmostPulse = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // -1 = HWND_TOPMOST; 19 = SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
            _topmostPulse.Tick += (_, _) => SetWindowPos(new WindowInteropHelper(this).Handle, -1, 0, 0, 0, 0, 19u);
            // Re-asserts topmost every 5 seconds.
            _topmostPulse.Start();
        };
        // Queued through the dispatcher, and skipped if the window has closed before it runs.
        // Clearing the row and hover caches makes rows rebuild under the new settings.
        void Applied()
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_visualDisposed) return;
                Locking();
                RefreshButtons();
                ApplyExpanded();
                _combatRows.Clear();
                _hoverRowFights.Clear();
                ApplyScale();
                ApplyOpacity();
                Draw();
                Changed?.Invoke();
            }));
        }
        // SettingsChanged is static, so the Closed handler removes this subscription.
        OverlaySettingsWindow.SettingsChanged += Applied;
        Closed += (_, _) =>
        {
            // Set first so any Applied work still queued returns without touching the window.
            _visualDisposed = true;
            _hoverHide.Stop();
            _hoverCard?.Close(); _hoverCard = null;
            _tick?.Stop();
            _pointerTimer.Stop();
            _groupCaptionTimer.Stop();
            _topmostPulse?.Stop();
            _drawLater?.Stop();
            _sliderDebounce.Stop();
            OverlaySettingsWindow.SettingsChanged -= Applied;
            _msq.Dispose();
            _bossHpWindow?.Close();
            _bossHpWindow = null;
            Forget();
        };
    }

    /// <summary>
    /// Tracks the native size/move loop and, for a user-sized full card, saves placement once when
    /// the loop ends. For hit tests, the coordinates are the signed 16-bit halves of lParam, so
    /// positions on monitors left of or above the primary one come out negative. Locked, anything
    /// outside an interactive spot returns HTTRANSPARENT so clicks fall through to the window
    /// below. Unlocked, resize edges are offered only while hovered or in compact layout, within a
    /// 6 px band.
    /// </summary>
    private IntPtr OverlayHitTest(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_NCHITTEST = 0x84, WM_ENTERSIZEMOVE = 0x231, WM_EXITSIZEMOVE = 0x232;
        const int HTCLIENT = 1, HTTRANSPARENT = -1;
        if (msg == WM_ENTERSIZEMOVE)
        {
            _nativeResizeActive = true;
            return IntPtr.Zero;
        }
        if (msg == WM_EXITSIZEMOVE)
        {
            _nativeResizeActive = false;
            if (!_compactLayoutActive && _fullSizeUserSet) SaveFullPlacement();
            return IntPtr.Zero;
        }
        if (msg != WM_NCHITTEST) return IntPtr.Zero;
        int x = (short)((long)lParam & 0xFFFF);
        int y = (short)(((long)lParam >> 16) & 0xFFFF);
        if (_settings.Locked)
        {
            int hit = InteractiveAt(x, y) ? HTCLIENT : HTTRANSPARENT;
            // Hovering a transparent spot while locked also turns off locked click-through state.
            if (hit == HTTRANSPARENT) SetLockedClickThrough(false);
            handled = true;
            return new IntPtr(hit);
        }
        if (!_hover && !_compactLayoutActive) return IntPtr.Zero;
        Point local = PointFromScreen(new Point(x, y));
        int edge = OverlayLockLogic.ResizeHitTest(local.X, local.Y, ActualWidth, ActualHeight, 6, _compactLayoutActive);
        if (edge == 0) return IntPtr.Zero;
        // Reaching an edge on an auto-sized card first switches it to an explicit size.
        if (!_fullSizeUserSet) BeginFullResize();
        handled = true;
        return new IntPtr(edge);
    }

    /// <summary>
    /// Built afresh on each access. Extra is true only for the five PvP entries.
    /// </summary>
    public static (string Key, string Name, bool Extra)[] Every => new[] {
        ("session",Lang.L("cs302"),false),("online",Lang.L("cs395"),false),("kills",Lang.L("cs303"),false),("loot",Lang.L("cs396"),false),("kinah",Lang.L("cs397"),false),("xph",Lang.L("cs316"),false),("profith",Lang.L("cs398"),false),("ap",Lang.L("cs399"),false),("goal",Lang.L("cs312"),false),("drops",Lang.L("cs400"),false),
        ("pvpkills",Lang.L("cs401"),true),("pvpdeaths",Lang.L("cs402"),true),("pvpap","PvP AP",true),("pvpkd","PvP K/D",true),("pvpstreak",Lang.L("cs403"),true)
    };

    public static (string Name, string Label)[] Elements => new[]
    {
        ("element-hp", Lang.L("cs408")), ("element-name", Lang.L("cs409")), ("element-dps", Lang.L("cs410")),
        ("element-cubes", Lang.L("cs412"))
    };
    /// <summary>
    /// Without the farm entitlement the room is treated as absent and the card is hidden. The card
    /// shows only in the running, waiting or finished states. The rival is at index 1 - Side, and
    /// when there is no second player the rival's value is shown as 0. The bars are percentages of
    /// the goal clamped to 0–100; for example, a value of 30 against a target of 120 gives 25.
    /// </summary>
    public void SetDuel(DuelRoom room)
    {
        if (!MainWindow.FarmEntitled) room = null;
        DuelCard.Visibility = room is { State: "running" or "waiting" or "finished" } ? Visibility.Visible : Visibility.Collapsed;
        if (room == null) return;
        DuelOverlayTitle.Text = "♛ " + room.Name + " · " + (room.State == "running" ? Lang.L("cs204") : room.State == "finished" ? Lang.L("cs413") : Lang.L("cs414"));
        var mine = room.Players[room.Side];
        var rival = room.Players.Length > 1 ? room.Players[1 - room.Side] : null;
        DuelOverlayYou.Text = Lang.L("cs415", mine.Value, room.Goal.Target); DuelOverlayRival.Text = Lang.L("cs416", rival?.Value ?? 0L, room.Goal.Target);
        DuelOverlayYouBar.Value = Math.Clamp(mine.Value * 100.0 / room.Goal.Target, 0, 100);
        DuelOverlayRivalBar.Value = Math.Clamp((rival?.Value ?? 0L) * 100.0 / room.Goal.Target, 0, 100);
    }
    public void Render(FarmSession session, FarmGoal goal, ClientNames names, NetPackets.PacketDecoder.CombatView combat, bool stream, double? ping, bool pingFallback = false, bool usePacketTarget = false)
    {
        _session = session;
        _goal = goal;
        _names = names;
        // While this flag is set, incoming combat is replaced by an empty view that keeps only
        // name and job. The flag clears once the target differs from the baseline or own damage
        // rises above it.
        if (_ignorePacketCombatUntilDamage)
        {
            if (combat.TargetNpc != _clearBaselineTarget || combat.OwnDamage > _clearBaselineOwnDamage)
                _ignorePacketCombatUntilDamage = false;
            else
                combat = new NetPackets.PacketDecoder.CombatView { Name = combat.Name, Job = combat.Job };
        }
        _combat = combat;
        _stream = stream;
        _usePacketTarget = usePacketTarget;
        // Pulses only for a positive-DPS target that is new or has taken more own damage. The last
        // target and damage are stored afterwards for the next comparison.
        if (combat is { TargetNpc: > 0, Dps: > 0 } && (combat.TargetNpc != _lastOwnTarget || combat.OwnDamage > _lastOwnDamage))
            Pulse();
        _lastOwnTarget = combat.TargetNpc;
        _lastOwnDamage = combat.OwnDamage;
        Draw();
    }
    internal CombatAssistWindow Assist => _assist;

    /// <summary>
    /// Switching to a different service drops hover cards and per-row fight caches from the old
    /// one. The assist window is created once and then pointed at each service. The cached service
    /// state is reset so the next draw starts from the new service.
    /// </summary>
    internal void Use(DpsService service)
    {
        if (!ReferenceEquals(_service, service)) { HidePlayerHover(); _hoverCard?.Close(); _hoverCard = null; _hoverRowFights.Clear(); }
        _service = service;
        _assist ??= new CombatAssistWindow(_config, ClassIcons);
        _assist.Use(service);
        _serviceState = null; _lastServiceFight = null; _lastServiceDamage = 0; _serviceHealthy = false; _servicePing = null;
        Draw();
    }
}
