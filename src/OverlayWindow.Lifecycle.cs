/*
 * Sets up the overlay window and tears it down again. The constructor wires the window chrome, the
 * achievement toast, the sliders, size and DPI handling, and a static settings-changed hook. The
 * Loaded handler restores the saved position and size and starts three timers: a 400 ms
 * housekeeping tick, a 25 ms pointer check, and a 5 s topmost re-assertion. The Closed handlers
 * stop those timers and detach the static events. Hotkeys are held only while KeysWanted is true,
 * and SyncKeys runs on every tick to rebind them when that state or the lock state changes.
 * OverlayHitTest is a native window hook that tracks native resizing and turns hit-testing into
 * click-through or resize zones, while Render and Use take new data from callers and redraw.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Microsoft.Win32;

namespace AionDropTracker;

/// <summary>Startup, durable user settings, DPI repair, and final disposal.</summary>
public partial class OverlayWindow
{
    /// <summary>Re-register every overlay hotkey; reports whether <paramref name="changed"/> (or all keys) took.</summary>
    public bool RebindHotkeys(string? changed = null)
    {
        // The handle is zero until the native window exists, so a call made before that point
        // reports failure and touches no registrations.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return false;
        // All fourteen ids are released first so WatchKeys starts from a clean slate and can
        // register only the keys the current state calls for.
        foreach (var id in new[] { LockKey, ModeKey, BiggerKey, SmallerKey, ShowHideKey, ResetKey,
                     SettingsKey, FightsKey, BossesKey, ShotKey, AssistKey, CopyKey, PetsKey, GroupKey })
            NativeApi.UnregisterHotKey(handle, id);
        var results = WatchKeys();
        // GetValueOrDefault yields false for a name that is not a key of the result dictionary, so
        // an unknown name reads as a failed bind.
        if (changed != null) return results.GetValueOrDefault(changed);
        // This is also true when keys are not wanted, because every entry then counts as success
        // without registering anything.
        return results.Values.All(on => on);
    }

    private Dictionary<string, bool> WatchKeys()
    {
        // While keys are not held, R reports success without registering, so only real
        // registration failures show up as false.
        bool R(int id, string key) => !_keysHeld || Register(id, key);
        _keysHeld = KeysWanted();
        // The two resize keys are held only while the overlay is unlocked, so locking frees them
        // even when the game is in front.
        _resizeKeysHeld = _keysHeld && !_settings.Locked;
        return new Dictionary<string, bool>
        {
            ["lock"] = R(LockKey, "lock"),
            ["mode"] = R(ModeKey, "mode"),
            ["show"] = R(ShowHideKey, "show"),
            ["reset"] = R(ResetKey, "reset"),
            ["settings"] = R(SettingsKey, "settings"),
            ["fights"] = R(FightsKey, "fights"),
            ["bosses"] = R(BossesKey, "bosses"),
            ["shot"] = R(ShotKey, "shot"),
            ["assist"] = R(AssistKey, "assist"),
            ["copy"] = R(CopyKey, "copy"),
            ["pets"] = R(PetsKey, "pets"),
            ["group"] = R(GroupKey, "group"),
            ["bigger"] = !_resizeKeysHeld || Register(BiggerKey, "bigger"),
            ["smaller"] = !_resizeKeysHeld || Register(SmallerKey, "smaller")
        };
    }

    /// <summary>
    /// Keys are wanted in smoke mode, or whenever MsqTracker.GameInFront(true) returns true.
    /// </summary>
    private static bool KeysWanted() => App.Smoke || MsqTracker.GameInFront(true);

    private void SyncKeys(bool force = false)
    {
        bool wanted = KeysWanted();
        // Rebinding happens only on a change. For example, if keys are held and KeysWanted turns
        // false, all ids are released and WatchKeys then records _keysHeld as false.
        if (force || wanted != _keysHeld || (wanted && !_settings.Locked) != _resizeKeysHeld)
            RebindHotkeys();
    }

    public event Action? Changed;
    public event Action? HistoryRequested;
    public event Action? ResetRequested;
    public event Action<string>? EventGroupRequested;
    public event Action? PvpRequested;
    public event Action? ProRequested;

    internal bool CompactLayoutActive => _compactLayoutActive;

    /// <summary>
    /// The four DispatcherTimer fields below run on the UI thread, with intervals of 600 ms
    /// (pointer leave), 120 ms (hover hide), 6 s (toast expiry), 200 ms (slider debounce), 25 ms
    /// (pointer poll) and 2 s (group caption).
    /// </summary>
    private readonly DispatcherTimer _pointerLeaveDelay = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private DateTime _lastMsqPoll = DateTime.MinValue;
    private List<ObsOverlay.MeterRow> _obsRows = [];
    private readonly Dictionary<long, DpsState> _hoverRowFights = [];
    private readonly DispatcherTimer _hoverHide = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer _achievementToastExpiry = new()
    { Interval = TimeSpan.FromSeconds(6) };
    private readonly HashSet<uint> _mutedAchievements = [];
    private IReadOnlyList<AchievementNotice> _toastNotices = [];
    private readonly Dictionary<long, CombatRowVisual> _combatRows = [];
    private readonly Dictionary<long, double> _rowShare = [];
    private readonly Dictionary<long, FightScore> _rowFightScores = [];
    private readonly Dictionary<(string, long), DpsPlayerDetail> _postFightDetails = [];
    /// <summary>
    /// Ordinal comparison makes request keys match exactly by character, ignoring culture and case
    /// rules.
    /// </summary>
    private readonly HashSet<string> _postStatsRequested = new(StringComparer.Ordinal);
    private string _segmentRunBosses = "";
    private DateTime _manualRunStart = DateTime.MinValue;
    private readonly CleanupDummySnapshot _dummyCap = new();
    private BossTimelineSkill[] _bossTimeline = [];
    private DpsBossCast[] _observedBossCasts = [];
    private readonly HashSet<string> _spokenTimelineCues = [];
    private bool _farmExpanded = true;
    private bool _pvpExpanded = true;
    private readonly DispatcherTimer _sliderDebounce = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private DateTime _startupVisibleUntil = DateTime.MinValue;
    private DateTime _pulseUntil = DateTime.MinValue;
    private DateTime _lastEventAt = DateTime.Now;
    private readonly DispatcherTimer _pointerTimer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    private readonly HashSet<string> _resultNotified = [];
    private DateTime _bossQuietSince = DateTime.MinValue;
    private DateTime _summaryUntil = DateTime.MinValue;
    private readonly DispatcherTimer _groupCaptionTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// A ConcurrentDictionary, unlike the plain collections around it, allows death times to be
    /// read and written without an external lock.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTime> _deaths = new();

    internal IReadOnlyDictionary<int, uint> KnownInventoryCounts { get; set; } = new Dictionary<int, uint>();

    private readonly SessionDps _sessionDps = new();
    private string _runChipSignature = "";
    private readonly Dictionary<Border, Color> _brushTargets = [];

    public OverlayWindow(AppearanceConfig config, bool settingsPreview = false)
    {
        // A settings preview marks its config Transient, and the preview flag also stops the
        // layout migration below from saving.
        _isSettingsPreview = settingsPreview;
        _config = config;
        if (settingsPreview) config.Transient = true;
        InitializeComponent();

        // The timer keeps ticking while the cursor rests on the toast, so the hover check repeats
        // every 6 s until the cursor leaves.
        _achievementToastExpiry.Tick += (_, _) =>
        {
            // Keep the toast while the cursor rests on it.
            if (!App.Smoke && NativeApi.GetCursorPos(out var cursor)
                && OverlayLockLogic.Contains(GetScreenRect(AchievementToastHost), cursor.X, cursor.Y))
                return;
            HideAchievementToast();
        };
        AchievementToastHost.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the click handled keeps it from reaching the window's own mouse handlers.
            e.Handled = true;
            DismissAchievementToast();
        };

        // A zero caption height removes the chrome's drag area, and the 7 px resize border gives
        // the borderless window native resize edges.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false
        });
        AetherIcon.Source = EventIcons.Get("Icon_Item_Odenergy_A_001", "ev");
        FightAetherIcon.Source = AetherIcon.Source;
        CubeMap.Source = MapButtonIcon.Create();
        InitializeTicketLayout();
        // The hook is attached at SourceInitialized because the HWND first exists at that point,
        // and OverlayHitTest needs every message from then on.
        SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OverlayHitTest);

        _settings = config.Overlay;
        // The flag brackets the programmatic fill and selection of the combo, so code that checks
        // it can tell these changes from user choices.
        _loadingAchievementMode = true;
        foreach (var (mode, label) in new[]
                 {
                     ("all", Lang.L("achNotifyAllShort")),
                     ("important", Lang.L("achNotifyImportantShort")),
                     ("pinned", Lang.L("achNotifyPinnedShort")),
                     ("claimable", Lang.L("achNotifyClaimableShort"))
                 })
            AchievementModeCombo.Items.Add(new ComboBoxItem { Content = label, Tag = mode });
        // FindIndex returns -1 for a stored mode that is not one of the four, and the next line
        // then falls back to the first entry, "all".
        AchievementModeCombo.SelectedIndex = Array.FindIndex(
            new[] { "all", "important", "pinned", "claimable" },
            x => x == config.Alerts.AchievementNotifyMode);
        if (AchievementModeCombo.SelectedIndex < 0) AchievementModeCombo.SelectedIndex = 0;
        AchievementModeCombo.Background = OverlayBrush("#FF151D32");
        AchievementModeCombo.Foreground = OverlayBrush("#FFE8ECF8");
        AchievementModeCombo.BorderBrush = OverlayBrush("#FF526D9C");
        _loadingAchievementMode = false;

        VisibilityController = new OverlayVisibilityController(this);
        IsVisibleChanged += (_, _) =>
        {
            if (RenderPolicy.LowLoad && IsLoaded && IsVisible) Draw();
        };
        // The migrated layout is saved only for a real overlay, never in smoke mode or for a
        // settings preview.
        if (_settings.MigrateApprovedLayout() && !App.Smoke && !_isSettingsPreview) _config.Save();
        // Smoke runs turn off OnlyOverGame so the overlay can show without the game running.
        if (App.Smoke) _settings.OnlyOverGame = false;
        ToolTipService.SetInitialShowDelay(this, 0);

        LocationChanged += (_, _) => ClampApprovedPosition();
        // The refit is queued with BeginInvoke so it runs after the DPI change has been handled,
        // when sizes reflect the new scale.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            FitTicketContent();
            ClampApprovedPosition();
            OverlayLayoutManager.For(this).Request();
        }));
        // SystemEvents is static and would keep this window reachable, so the handler is removed
        // on Closed.
        SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;

        _settings.Msq ??= new MsqSettings();

        SummaryPanel.ContextMenu = new ContextMenu();
        SummaryBoss.Cursor = Cursors.Hand;
        SummaryBoss.MouseLeftButtonUp += SummaryDetails_Click;
        var share = new MenuItem { Header = Lang.L("flShare") };
        share.Click += (_, _) =>
        {
            if (_lastBoss != null) ShareState(_lastBoss);
        };
        SummaryPanel.ContextMenu.Items.Add(share);

        _msq = new MsqTracker(_settings.Msq);

        // The debounce commits once, 200 ms after the last restart, and then stops so it does not
        // repeat.
        _sliderDebounce.Tick += (_, _) =>
        {
            _sliderDebounce.Stop();
            CommitSliders();
        };
        // Only drags on the panel sliders count, so other thumbs such as scrollbars leave the
        // dragging flag alone.
        AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, e) =>
        {
            if (IsPanelSlider(e.OriginalSource)) _sliderDragging = true;
        }));
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, e) =>
        {
            // Ending a slider drag commits at once and cancels any pending debounced commit, so
            // the values are written a single time.
            if (!IsPanelSlider(e.OriginalSource)) return;
            _sliderDragging = false;
            _sliderDebounce.Stop();
            CommitSliders();
        }));

        SizeChanged += (_, e) =>
        {
            if (!IsLoaded || !e.HeightChanged) return;
            var area = OverlayWorkArea();
            // GrowUp keeps the bottom edge fixed. If the height goes from 300 to 350, Top moves up
            // by 50, for example from 500 to 450.
            if (!_fullSizeUserSet && _settings.GrowUp)
            {
                if (e.PreviousSize.Height > 0)
                    Top -= e.NewSize.Height - e.PreviousSize.Height;
            }
            if (!_fullSizeUserSet && !_compactLayoutActive)
                _naturalFullHeight = e.NewSize.Height;
            // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws
            // when min exceeds max. With an area from 0 to 1040 and a height of 1100, the bound is
            // 0 and Top becomes 0.
            Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - e.NewSize.Height));
            Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - e.NewSize.Width));
            if (_fullSizeUserSet && !_compactLayoutActive)
            {
                ApplyFullCardSize(e.NewSize.Width, e.NewSize.Height);
                // During a native drag or a header resize the save is held back; a native drag
                // saves once on WM_EXITSIZEMOVE instead.
                if (!_nativeResizeActive && !_headerSizing) SaveFullPlacement();
            }
        };
        IsVisibleChanged += (_, _) => _assist?.OverlayShown(IsVisible);
        Closed += (_, _) => _assist?.Close();

        Loaded += (_, _) =>
        {
            // NaN means no saved position. The default sits 2% in from the left and 34% down, so
            // on a 1920×1080 primary screen Left is 38.4 and Top is 367.2.
            Left = double.IsNaN(_settings.PanelLeft) ? SystemParameters.PrimaryScreenWidth * 0.02 : _settings.PanelLeft;
            Top = double.IsNaN(_settings.PanelTop) ? SystemParameters.PrimaryScreenHeight * 0.34 : _settings.PanelTop;
            // A user size counts only when both saved dimensions are positive; otherwise the
            // window keeps sizing to its content.
            _fullSizeUserSet = _settings.PanelWidth > 0 && _settings.PanelHeight > 0;
            if (_fullSizeUserSet)
            {
                SizeToContent = SizeToContent.Manual;
                MinWidth = MinimumFullWidth();
                MinHeight = MinimumFullHeight();
                var area = OverlayWorkArea();
                MaxWidth = Math.Max(MinWidth, area.Width);
                MaxHeight = Math.Max(MinHeight, area.Height);
                Width = _settings.PanelWidth;
                Height = _settings.PanelHeight;
                ApplyFullCardSize(_settings.PanelWidth, _settings.PanelHeight);
            }
            // This runs at Loaded priority so ActualHeight has been measured, and it puts the
            // bottom edge back at the saved top plus the saved height.
            if (_settings.GrowUp && _settings.PanelHeight > 0 && !double.IsNaN(_settings.PanelTop))
                Dispatcher.BeginInvoke(new Action(() =>
                    Top = _settings.PanelTop + _settings.PanelHeight - ActualHeight), DispatcherPriority.Loaded);

            // _settingUp brackets the slider assignments so code that checks it can skip treating
            // them as user edits.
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

            _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _tick.Tick += (_, _) =>
            {
                if (_settings.Msq.Enabled)
                {
                    // With a 400 ms tick and a 1.2 s gap, MSQ is polled about once every third
                    // tick while it is enabled.
                    if ((DateTime.Now - _lastMsqPoll).TotalSeconds >= 1.2)
                    {
                        _lastMsqPoll = DateTime.Now;
                        PollMsq();
                    }
                }
                ApplyExpanded();
                DrawPets();
                DrawAchievements();
                if (_summaryUntil != DateTime.MinValue && DateTime.Now >= _summaryUntil) HideSummary();
                if (ShowInTaskbar != _settings.InTaskbar) ShowInTaskbar = _settings.InTaskbar;
                AlertToast.Size = _config.Alerts.ToastSize;
                // The history limit is clamped to 10..500, so a saved value of 5 becomes 10 and
                // 900 becomes 500.
                FightHistoryWindow.Limit = Math.Clamp(_settings.HistoryLimit, 10, 500);
                FightHistoryWindow.MinimumSeconds = _settings.MinimumRecordSeconds;
                ApplyWindowOpacityTarget();
                // Calling SyncKeys every tick is what rebinds hotkeys when the game gains or loses
                // focus or the lock state flips.
                SyncKeys();
            };
            _tick.Start();

            _pointerTimer.Tick += (_, _) => CheckPointer();
            _pointerTimer.Start();

            _groupCaptionTimer.Tick += (_, _) =>
            {
                _groupCaptionTimer.Stop();
                _groupCaptionVisible = false;
                Draw();
            };

            // Re-assert topmost (HWND_TOPMOST; no move, no size, no activate).
            _topmostPulse = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _topmostPulse.Tick += (_, _) =>
                SetWindowPos(new WindowInteropHelper(this).Handle, -1, 0, 0, 0, 0, 19u);
            _topmostPulse.Start();
        };

        // SettingsChanged is static, so the work is queued onto this window's dispatcher and
        // skipped once the visuals are disposed. Clearing the row caches makes rows rebuild with
        // the new settings.
        Action applied = () => Dispatcher.BeginInvoke(new Action(() =>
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
        // The handler is removed again on Closed, so a static event does not keep a closed window
        // alive.
        OverlaySettingsWindow.SettingsChanged += applied;
        Closed += (_, _) =>
        {
            // The flag is set first so any queued applied callback that runs later returns early.
            _visualDisposed = true;
            _hoverHide.Stop();
            _hoverCard?.Close();
            _hoverCard = null;
            _tick?.Stop();
            _pointerTimer.Stop();
            _groupCaptionTimer.Stop();
            _topmostPulse?.Stop();
            _drawLater?.Stop();
            _sliderDebounce.Stop();
            OverlaySettingsWindow.SettingsChanged -= applied;
            _msq.Dispose();
            _bossHpWindow?.Close();
            _bossHpWindow = null;
            Forget();
        };
    }

    private nint OverlayHitTest(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // WM_ENTERSIZEMOVE marks a native move or resize as active, which holds back the
        // SizeChanged save until the drag ends.
        if (message == 0x0231) // WM_ENTERSIZEMOVE
        {
            _nativeResizeActive = true;
            return IntPtr.Zero;
        }
        if (message == 0x0232) // WM_EXITSIZEMOVE
        {
            _nativeResizeActive = false;
            // The full placement is saved once at the end of a native drag, and only for a
            // user-sized window that is not in compact layout.
            if (!_compactLayoutActive && _fullSizeUserSet) SaveFullPlacement();
            return IntPtr.Zero;
        }
        if (message != NativeApi.WM_NCHITTEST) return IntPtr.Zero;

        // Casting to short keeps the sign, so monitors left of or above the primary screen give
        // negative coordinates. For example, 0xFFF6 becomes -10.
        int x = (short)(lParam & 0xFFFF);
        int y = (short)(((long)lParam >> 16) & 0xFFFF);
        if (LockedNow)
        {
            // HTCLIENT over interactive parts, HTTRANSPARENT elsewhere.
            int hit = InteractiveAt(x, y) ? 1 : -1;
            if (hit == -1) SetLockedClickThrough(false);
            handled = true;
            return new IntPtr(hit);
        }
        // Returning zero unhandled lets default processing decide the hit, so resize zones appear
        // only while hovered or in compact layout.
        if (!_hover && !_compactLayoutActive) return IntPtr.Zero;
        var point = PointFromScreen(new Point(x, y));
        // Zones are taken from a 6 px band along the edges of the window in its own coordinates,
        // and zero means the point is inside.
        int zone = OverlayLockLogic.ResizeHitTest(point.X, point.Y, ActualWidth, ActualHeight, 6, _compactLayoutActive);
        if (zone == 0) return IntPtr.Zero;
        // The first edge grab on a content-sized window switches it to a user-set size before
        // native resizing begins.
        if (!_fullSizeUserSet) BeginFullResize();
        handled = true;
        return new IntPtr(zone);
    }

    /// <summary>Selectable stat chips: key, label, PvP-only.</summary>
    public static (string, string, bool)[] Every =>
    [
        ("session", Lang.L("cs302"), false),
        ("online", Lang.L("cs395"), false),
        ("kills", Lang.L("cs303"), false),
        ("loot", Lang.L("cs396"), false),
        ("kinah", Lang.L("cs397"), false),
        ("xph", Lang.L("cs316"), false),
        ("profith", Lang.L("cs398"), false),
        ("ap", Lang.L("cs399"), false),
        ("goal", Lang.L("cs312"), false),
        ("drops", Lang.L("cs400"), false),
        ("pvpkills", Lang.L("cs401"), true),
        ("pvpdeaths", Lang.L("cs402"), true),
        ("pvpap", "PvP AP", true),
        ("pvpkd", "PvP K/D", true),
        ("pvpstreak", Lang.L("cs403"), true)
    ];

    /// <summary>Toggleable overlay elements: key, label.</summary>
    public static (string, string)[] Elements =>
    [
        ("element-hp", Lang.L("cs408")),
        ("element-name", Lang.L("cs409")),
        ("element-dps", Lang.L("cs410")),
        ("element-cubes", Lang.L("cs412"))
    ];

    public void SetDuel(DuelRoom? room)
    {
        // Without the farm entitlement the room is treated as absent, which hides the card.
        if (!MainWindow.FarmEntitled) room = null;
        // The card shows only for the running, waiting and finished states; any other state, or
        // null, collapses it.
        DuelCard.Visibility = room?.State is "running" or "waiting" or "finished"
            ? Visibility.Visible : Visibility.Collapsed;
        if (room == null) return;
        var status = room.State switch
        {
            "running" => Lang.L("cs204"),
            "finished" => Lang.L("cs413"),
            _ => Lang.L("cs414")
        };
        DuelOverlayTitle.Text = "♛ " + room.Name + " · " + status;
        var you = room.Players[room.Side];
        // The rival is the other player of a two-slot array. With one player the rival is null,
        // and its value shows as 0.
        var rival = room.Players.Length > 1 ? room.Players[1 - room.Side] : null;
        DuelOverlayYou.Text = Lang.L("cs415", you.Value, room.Goal.Target);
        DuelOverlayRival.Text = Lang.L("cs416", rival?.Value ?? 0L, room.Goal.Target);
        // Progress is a percentage of the goal target clamped to 0..100; a value of 30 against a
        // target of 120 gives 25.
        DuelOverlayYouBar.Value = Math.Clamp(you.Value * 100d / room.Goal.Target, 0, 100);
        DuelOverlayRivalBar.Value = Math.Clamp((rival?.Value ?? 0L) * 100d / room.Goal.Target, 0, 100);
    }

    public void Render(FarmSession session, FarmGoal goal, ClientNames names, PacketDecoder.CombatView combat,
        bool stream, double? ping, bool pingFallback = false, bool usePacketTarget = false)
    {
        _session = session;
        _goal = goal;
        _names = names;
        // After a clear, incoming combat is blanked down to name and job until the target changes
        // or own damage rises above the recorded baseline.
        if (_ignorePacketCombatUntilDamage)
        {
            if (combat.TargetNpc != _clearBaselineTarget || combat.OwnDamage > _clearBaselineOwnDamage)
                _ignorePacketCombatUntilDamage = false;
            else
                combat = new PacketDecoder.CombatView { Name = combat.Name, Job = combat.Job };
        }
        _combat = combat;
        _stream = stream;
        _usePacketTarget = usePacketTarget;
        // Pulse fires only while dealing damage, and only on a new target or on more damage than
        // the last frame showed.
        if (combat.TargetNpc != 0 && combat.Dps > 0)
        {
            if (combat.TargetNpc != _lastOwnTarget || combat.OwnDamage > _lastOwnDamage)
                Pulse();
        }
        // These are stored after the comparison so the next Render compares against this frame.
        _lastOwnTarget = combat.TargetNpc;
        _lastOwnDamage = combat.OwnDamage;
        Draw();
    }

    internal CombatAssistWindow? Assist => _assist;

    internal void Use(DpsService service)
    {
        // Switching to a different service drops hover state tied to the old one; passing the same
        // instance keeps it.
        if (!ReferenceEquals(_service, service))
        {
            HidePlayerHover();
            _hoverCard?.Close();
            _hoverCard = null;
            _hoverRowFights.Clear();
        }
        _service = service;
        // The assist window is created once and reused, and each Use call only points it at the
        // new service.
        _assist ??= new CombatAssistWindow(_config, ClassIcons);
        _assist.Use(service);
        // The cached service readings are reset so the next Draw does not show state from before
        // this call.
        _serviceState = null;
        _lastServiceFight = null;
        _lastServiceDamage = 0;
        _serviceHealthy = false;
        _servicePing = null;
        Draw();
    }
}
