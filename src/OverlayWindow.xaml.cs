/*
 * Keeps a WPF overlay window inside its monitor's work area and works out how narrow it may get
 * from the header text, event links and visible combat rows, scaled by the user's percentage. When
 * display settings change, it queues content fitting, position clamping and a layout request
 * together on the dispatcher. It also has a self-test that renders the settings preview under
 * several option combinations and throws on the first check that fails. A summary button forwards
 * its click to the summary details handler as a synthesized left-button release.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using PacketDecoder = AionDropTracker.Services.Packets.PacketDecoder;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Set while ClampApprovedPosition assigns Left and Top, so any nested call made during those
    /// assignments returns at once instead of clamping again.
    /// </summary>
    private bool _clampingPosition;
    private bool _idleGlyphAlignment;
    private bool _glyphAlignmentAttached;
    private bool _headerSizing;
    private bool _visualDisposed;
    private double _headerHeightReduction;
    private double _idleInfoMinimumWidth;
    /// <summary>
    /// Added once, unscaled, to the scaled minimum width, and also subtracted from the work-area
    /// width when that width caps the result.
    /// </summary>
    private const double OverlayContentInset = 12;
    private const double HoverHeaderHeight = 28;
    private const double InfoRowVerticalInset = 4;
    private readonly AppearanceConfig _config;
    private readonly OverlaySettings _settings;
    private readonly MsqTracker _msq;
    private FarmSession _session;
    private FarmGoal _goal;
    private ClientNames _names;
    private PacketDecoder.CombatView _combat;
    private uint _lastOwnTarget;
    private long _lastOwnDamage;
    private bool _usePacketTarget;
    private DpsService _service;
    private long? _pinnedTarget;
    private PlayerHoverWindow _hoverCard;
    private long? _hoverPlayer;
    private DpsState _hoverFight;
    private FrameworkElement _hoverAnchor;
    private bool _passMuted;
    private bool _toastHasPass;
    private string _combatRowsFight;
    private DpsState _serviceState;
    private DpsState _segmentHistoryState;
    private DpsState _segmentRunState;
    private string _ordinaryConsumedBoss;
    private string _lastServiceFight;
    private long _lastServiceDamage;
    private int _dpsClearEpoch;
    private bool _ignoreServiceUntilDamage;
    private string _clearBaselineFight;
    private long _clearBaselineDamage;
    private uint _clearBaselineTarget;
    private long _clearBaselineOwnDamage;
    private bool _ignorePacketCombatUntilDamage;
    private DpsState _lastFight;
    private double? _servicePing;
    private bool _serviceHealthy;
    private string _timelineProbeFight;
    private DpsTimeline _activeTimeline;
    private int _timelineBossId;
    private string _scoreRequestedFight;
    private bool _previewScore;
    private bool _polling;
    private bool _sliderDragging;
    private bool _fullSizeUserSet;
    private bool _nativeResizeActive;
    private double _naturalFullHeight;
    private bool _overlayIdle;
    private bool _stream;
    private bool _settingUp;
    private CubePlaces.Point? _cubePlace;
    private bool _hover;
    internal const int StartupVisibilitySeconds = 8;
    private DispatcherTimer _tick;
    private bool? _pointerIsInside;
    private double? _lastOpacityTarget;
    private DispatcherTimer _topmostPulse;
    private DropPopupWindow _dropPopup;
    private DpsState _summaryFight;
    private bool _menuOpen;
    private OverlayMenuWindow _menuWindow;
    private BossHpWindow _bossHpWindow;
    private LootView _lootView;
    private DpsState _lastBoss;
    private long _bossDamage;
    private string _shownKillId;
    private string _shownQuietId;
    private bool _summaryDefeated;
    private DateTime? _fightEndedAt;
    private bool _fightSummaryHoverPaused;
    private const int LockKey = 48865;
    private const int ModeKey = 48866;
    private const int BiggerKey = 48867;
    private const int SmallerKey = 48868;
    private const int ShowHideKey = 48869;
    private const int ResetKey = 48870;
    private const int SettingsKey = 48871;
    private const int FightsKey = 48872;
    private const int BossesKey = 48873;
    private const int ShotKey = 48874;
    private const int AssistKey = 48875;
    private const int CopyKey = 48876;
    private const int PetsKey = 48878;
    private const int GroupKey = 48879;
    private bool _keysHeld;
    private bool _resizeKeysHeld;
    private readonly bool _isSettingsPreview;
    private bool _loadingAchievementMode;
    private OwnCombatPowerValue _settingsPreviewPower;
    private CombatAssistWindow _assist;
    private bool _wasActive;
    private DateTime? _serviceDamageAt;
    private string _damageClockFight;
    private string _finishedFightId;
    private long _finishedParticipantDamage;
    private bool _groupCaptionVisible;
    private string _warnedFight;
    private string _countedFight;
    internal const int BossAbandonSeconds = 90;
    private bool _pvpAuto;
    private bool _userHidden;
    private DateTime _lastDraw;
    private DispatcherTimer _drawLater;
    private string _aetherSummary;
    private double _rowCpColumn;
    private const double LootMaxHeight = 400;
    private bool _pointerOverRect;
    private bool _hoverUnlocked;
    private DateTime? _lockedHoverSince;
    private GameMenuCursor.Hysteresis _menuHysteresis;
    private bool _menuHidden;
    private HwndSource _hook;

    /// <summary>
    /// Raw Win32 window placement and bounds calls, used directly on the overlay's handle rather
    /// than through WPF properties.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint hwnd, out OverlayRect rect);
    /// <summary>
    /// SetLastError is on, so after a false return Marshal.GetLastWin32Error reports why this call
    /// failed.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

    private void ClampApprovedPosition()
    {
        // Before loading, or while either size is zero, the window's extent is unknown and the
        // clamp range would be meaningless.
        if (_clampingPosition || !IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Fixed-header growth and DPI changes cannot move a Left-attached overlay off-screen.
        _clampingPosition = true;
        try
        {
            var work = WindowDrag.OwnerWorkArea(this);
            // The Math.Max keeps the upper bound at or above the lower one, because Math.Clamp
            // throws when min exceeds max. Example: work area 0–1920 and width 2000 give a bound
            // of max(0, -80) = 0, so Left is pinned to 0.
            var left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - ActualWidth));
            var top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - ActualHeight));
            // Only moves when off by more than half a unit, so DPI rounding noise doesn't cause
            // repeated tiny repositioning.
            if (Math.Abs(Left - left) > .5) Left = left;
            if (Math.Abs(Top - top) > .5) Top = top;
        }
        finally
        {
            // Resetting in finally keeps the guard from staying stuck if the work-area lookup
            // throws.
            _clampingPosition = false;
        }
    }
    // Blocker lock starts an outside window; Windows Forms owns the trial's menu ActivationObserver.
    internal static async Task CleanupRenderedRowsSelfTest()
    {
        var settings = new AppearanceConfig();
        settings.Overlay.MigrateApprovedLayout(); settings.Overlay.ShowHealerHps = settings.Overlay.ShowTotalHealing = true;
        var overlay = new OverlayWindow(settings, true);
        try
        {
            overlay.RenderSettingsPreview(settings.Overlay, false, true, "Self", "ranger");
            // First throws if no rendered row contains a "row-hps" text block at all, so the test
            // fails early when healing columns never appear.
            var first = (Grid)overlay._combatRows.Values.First(row => ((Grid)row.Border.Child).Children.OfType<TextBlock>().Any(t => t.Uid == "row-hps")).Border.Child;
            if (!first.Children.OfType<TextBlock>().Any(t => t.Uid == "row-hps") || !first.Children.OfType<TextBlock>().Any(t => t.Uid == "row-healing")) throw new Exception("Healing metrics are missing from the common row");
            // The row count must equal the DpsRows setting clamped to 1–10; a setting of 0 expects
            // one row and 15 expects ten.
            if (overlay.RowsPanel.Children.Count != Math.Clamp(settings.Overlay.DpsRows, 1, 10)) throw new Exception("DPS row limit was not applied");
            settings.Overlay.ShowBossPanel = false; overlay.RenderSettingsPreview(settings.Overlay, false, true, "Self", "ranger");
            if (overlay.TargetText.Visibility != Visibility.Collapsed || overlay.HpTrack.Visibility != Visibility.Collapsed) throw new Exception("Boss panel off still draws boss data");
            overlay.ApplyExpanded();
            if (overlay.HpTrack.Visibility != Visibility.Collapsed) throw new Exception("Timer-equivalent expansion restored a disabled boss HP bar");
            overlay.RenderSettingsPreview(settings.Overlay, true, true, "Self", "ranger");
            if (overlay.TargetText.Visibility != Visibility.Visible || overlay.TargetText.Text != "Self") throw new Exception("Hidden boss panel hid idle nickname");
            settings.Overlay.ShowOwnClass = true; overlay.RenderSettingsPreview(settings.Overlay, true, true, "Self", "ranger");
            // "Self · " is 7 characters, so a length of at least 9 requires at least two class
            // characters after the separator.
            if (!overlay.TargetText.Text.StartsWith("Self · ") || overlay.TargetText.Text.Length < 9) throw new Exception("Own class suffix did not render");
            settings.Overlay.ShowOwnClass = false; settings.Overlay.ShowBossPanel = true; settings.Overlay.Meter.BossIcon = settings.Overlay.Meter.BossHpNumbers = settings.Overlay.Meter.BossHpPercent = settings.Overlay.Meter.BossFightTime = false; settings.Overlay.Meter.BossBarHeight = 9;
            overlay.RenderSettingsPreview(settings.Overlay, false, true, "Self", "ranger");
            // With every boss field turned off, each field must collapse, and a configured bar
            // height of 9 is expected to render the fill and its background at 13.
            if (overlay.TargetPortrait.Visibility != Visibility.Collapsed || overlay.HpNumbersText.Visibility != Visibility.Collapsed || overlay.HpText.Visibility != Visibility.Collapsed || overlay.FightTimerText.Visibility != Visibility.Collapsed || overlay.HpFill.Height != 13 || overlay.HpBackground.Height != 13)
                throw new Exception("Boss panel individual switches are disconnected");
            // The idle render comes first, then width 280 and font size 20 are set with damage
            // shown, so the next active render tests the narrow, large-font case.
            overlay.RenderSettingsPreview(settings.Overlay, true, true, "Self", "ranger"); settings.Overlay.Meter.Width = 280; settings.Overlay.Meter.FontSize = settings.Overlay.Meter.NameFontSize = 20; settings.Overlay.Meter.ShowDamage = true;
            overlay.RenderSettingsPreview(settings.Overlay, false, true, "Self", "ranger");
            foreach (var row in overlay._combatRows.Values.Where(v => overlay.RowsPanel.Children.Contains(v.Border)))
            {
                var g = (Grid)row.Border.Child;
                // Columns after the first are the numeric ones; each is mapped into grid
                // coordinates and may overshoot the grid's right edge by at most half a unit.
                foreach (var t in g.Children.OfType<TextBlock>().Where(t => Grid.GetColumn(t) > 0))
                    if (t.TransformToAncestor(g).TransformBounds(new Rect(0, 0, t.ActualWidth, t.ActualHeight)).Right > g.ActualWidth + .5)
                        throw new Exception("Enabled combat/healing numbers clip at narrow large-font width");
            }
            // Yielding lets the method finish asynchronously after all checks have passed.
            await Task.Yield();
            Console.WriteLine("Cleanup row/boss controls PASSED: HPS/total inline, row limit, panel restore, individual fields and HP thickness");
        }
        finally { overlay.Close(); }
    }
    /// <summary>
    /// True when a boss HP window exists or the config is not transient.
    /// </summary>
    internal bool PreviewCreatedRealBossWindow => _bossHpWindow != null || !_config.Transient;
    /// <summary>
    /// Reads the fill width of the first row marked as own; First throws if no such row exists.
    /// </summary>
    internal double PreviewOwnBarWidth() => ((FrameworkElement)_combatRows.Values.First(v => v.IsOwn).Fill).Width;
    internal FrameworkElement AttachmentSurface => OverlayStack;
    internal double AttachmentWidth => Card.ActualWidth * AttachmentScale;
    /// <summary>
    /// The scale percentage is clamped to 50–200 and turned into a factor, so 250 gives 2.0 and 30
    /// gives 0.5.
    /// </summary>
    internal double AttachmentScale => Math.Clamp(_settings.Scale, 50, 200) / 100.0;
    private double ApprovedMinimumWidth()
    {
        double eventsWidth = 0; var visibleLinks = EventLinks.Children.OfType<FrameworkElement>().Count(link => link.Visibility == Visibility.Visible);
        // Measures the text as rendered with the text block's own font and the window's DPI;
        // hidden or empty text counts as zero width.
        double HeaderTextWidth(TextBlock text) => text.Visibility != Visibility.Visible || text.Text.Length == 0 ? 0 : new FormattedText(text.Text, Lang.Culture, FlowDirection,
            new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch), text.FontSize, text.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
        foreach (FrameworkElement link in EventLinks.Children)
            if (link.Visibility == Visibility.Visible)
            {
                // Each visible link gets an equal share of the meter width minus 20, never below
                // 1. Example: width 280 with two visible links measures each against 130.
                link.Measure(new Size(Math.Max(1, _settings.Meter.Width - 20) / Math.Max(1, visibleLinks), double.PositiveInfinity));
                eventsWidth += link.DesiredSize.Width;
            }
        // Only used when idle: 144 leaves room for the visible control glyphs and 24 for none;
        // active layouts reserve 98 instead.
        var glyphSpace = Controls.Visibility == Visibility.Visible ? 144.0 : 24.0;
        if (_overlayIdle) eventsWidth = Math.Max(eventsWidth, _idleInfoMinimumWidth);
        // The header needs whichever is wider: the links plus 20, or the target name (capped at
        // 164) plus 44 for a visible portrait, the glyph space and 24.
        var stacked = Math.Max(eventsWidth + 20, Math.Min(164, HeaderTextWidth(TargetText))
            + (TargetPortrait.Visibility == Visibility.Visible ? 44 : 0) + (_overlayIdle ? glyphSpace : 98.0) + 24);
        // Each visible row needs its name (capped at 128), its DPS and share text, plus 70; the
        // widest row or header wins.
        if (RowsPanel.Visibility == Visibility.Visible)
            foreach (var row in _combatRows.Values.Where(row => RowsPanel.Children.Contains(row.Border))) stacked = Math.Max(stacked,
                Math.Min(128, HeaderTextWidth(row.Name)) + (row.Dps == null ? 0 : HeaderTextWidth(row.Dps)) + (row.Share == null ? 0 : HeaderTextWidth(row.Share)) + 70);
        // Scales the content width, caps it at the work area minus the inset, then adds the inset.
        // Example: 300 at 150% gives 450, plus 12 is 462.
        return OverlayContentInset + Math.Min(OverlayWorkArea().Width - OverlayContentInset, stacked * Math.Clamp(_settings.Scale, 50, 200) / 100);
    }
    private void DisplaySettingsChanged(object sender, EventArgs e)
    {
        // Once the dispatcher is shutting down, queued work would never run, so nothing is
        // scheduled.
        if (Dispatcher.HasShutdownStarted) return;
        // Scale and approved width must be known before DWM/WPF reports the new monitor work area.
        Dispatcher.BeginInvoke(() => { FitTicketContent(); ClampApprovedPosition(); AionDropTracker.Services.OverlayLayoutManager.For(this).Request(); });
    }
    private void SummaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not also bubble to parent handlers.
        e.Handled = true;
        // Reuses the summary details handler by passing synthesized left-button-up arguments with
        // timestamp 0 and the routed event set.
        SummaryDetails_Click(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
    }
}
