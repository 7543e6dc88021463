/*
 * Declares the Win32 imports, state fields, hotkey ids and named elements for the overlay window,
 * plus a self-test, width and position helpers and two event handlers. ApprovedMinimumWidth
 * measures the visible event links, the header line and the combat rows currently shown, takes the
 * largest, scales it by the clamped Scale percent and caps it to the work area.
 * ClampApprovedPosition keeps the whole window inside its owner's work area, using
 * _clampingPosition as a re-entrancy guard. DisplaySettingsChanged defers content fitting,
 * clamping and a layout request to the dispatcher. The self-test drives RenderSettingsPreview with
 * changing settings and inspects the rendered controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Media = System.Windows.Media;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// GetWindowRect writes a native RECT, so OverlayRect must have that layout for the out
    /// parameter to be filled correctly.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out OverlayRect rect);
    /// <summary>
    /// SetLastError lets a failed call's error code be read afterwards through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
    /// <summary>
    /// Set while ClampApprovedPosition assigns Left or Top, so a nested call made during those
    /// assignments returns at once instead of recursing.
    /// </summary>
    private bool _clampingPosition;
    private bool _idleGlyphAlignment;
    private bool _glyphAlignmentAttached;
    private bool _headerSizing;
    private bool _visualDisposed;
    private double _headerHeightReduction;
    /// <summary>
    /// Lower bound applied to the event-link width in ApprovedMinimumWidth, but only while
    /// _overlayIdle is set.
    /// </summary>
    private double _idleInfoMinimumWidth;
    /// <summary>
    /// ApprovedMinimumWidth adds this once to the scaled width and subtracts it from the work-area
    /// width before the cap, so the result never exceeds the work-area width.
    /// </summary>
    private const double OverlayContentInset = 12;
    private const double HoverHeaderHeight = 28;
    private const double InfoRowVerticalInset = 4;
    private readonly AppearanceConfig _config;
    private readonly OverlaySettings _settings;
    private readonly MsqTracker _msq;
    private FarmSession? _session;
    private FarmGoal? _goal; private ClientNames _names = new(); private PacketDecoder.CombatView? _combat;
    private uint _lastOwnTarget; private long _lastOwnDamage;
    private bool _usePacketTarget;
    private DpsService? _service;
    private long? _pinnedTarget;
    private PlayerHoverWindow? _hoverCard;
    private long? _hoverPlayer;
    private DpsState? _hoverFight;
    private FrameworkElement? _hoverAnchor;
    private bool _passMuted, _toastHasPass;
    /// <summary>
    /// True when a boss HP window exists, and also whenever the config is not transient, even if no
    /// window has been created.
    /// </summary>
    internal bool PreviewCreatedRealBossWindow
        => _bossHpWindow is not null || !_config.Transient;
    private string? _combatRowsFight;
    private DpsState? _serviceState;
    private DpsState? _segmentHistoryState;
    private DpsState? _segmentRunState;
    private string? _ordinaryConsumedBoss;
    private string? _lastServiceFight;
    private long _lastServiceDamage;
    private int _dpsClearEpoch;
    private bool _ignoreServiceUntilDamage;
    private string? _clearBaselineFight;
    private long _clearBaselineDamage;
    private uint _clearBaselineTarget;
    private long _clearBaselineOwnDamage;
    private bool _ignorePacketCombatUntilDamage;
    private DpsState? _lastFight;
    private double? _servicePing;
    private bool _serviceHealthy;
    private string? _timelineProbeFight;
    private DpsTimeline? _activeTimeline;
    private int _timelineBossId;
    private string? _scoreRequestedFight;
    private bool _previewScore, _polling;
    private bool _sliderDragging;
    private bool _fullSizeUserSet, _nativeResizeActive;
    private double _naturalFullHeight;
    private bool _overlayIdle, _stream;
    private bool _settingUp;
    private CubePlaces.Point? _cubePlace;
    private bool _hover;
    internal const int StartupVisibilitySeconds = 8;
    private DispatcherTimer _tick;

    private bool? _pointerIsInside;
    private double? _lastOpacityTarget;
    private DispatcherTimer? _topmostPulse;
    private DropPopupWindow? _dropPopup;
    private DpsState? _summaryFight;
    private bool _menuOpen;
    private OverlayMenuWindow? _menuWindow;
    private BossHpWindow? _bossHpWindow;
    private LootView? _lootView;
    private DpsState? _lastBoss;
    private long _bossDamage;
    private string? _shownKillId, _shownQuietId;
    private bool _summaryDefeated;
    private DateTime? _fightEndedAt;
    private bool _fightSummaryHoverPaused;

    // Hotkey ids.
    const int LockKey = 0xBEE1;
    const int ModeKey = 0xBEE2;
    const int BiggerKey = 0xBEE3;
    const int SmallerKey = 0xBEE4;
    const int ShowHideKey = 0xBEE5;
    const int ResetKey = 0xBEE6;
    const int SettingsKey = 0xBEE7;
    const int FightsKey = 0xBEE8;
    const int BossesKey = 0xBEE9;
    const int ShotKey = 0xBEEA;
    const int AssistKey = 0xBEEB;
    const int CopyKey = 0xBEEC;
    const int PetsKey = 0xBEEE;
    const int GroupKey = 0xBEEF;
    private readonly bool _isSettingsPreview;
    private bool _loadingAchievementMode;
    private OwnCombatPowerValue? _settingsPreviewPower;
    private CombatAssistWindow? _assist;
    private bool _wasActive;
    private DateTime? _serviceDamageAt;
    private string? _damageClockFight;
    private string? _finishedFightId;
    private long _finishedParticipantDamage;
    private bool _groupCaptionVisible;
    private string? _warnedFight, _countedFight;
    // Close the boss HP window only after the boss has been down this long.
    internal const int BossAbandonSeconds = 90;

    private bool _userHidden;
    private DateTime _lastDraw;
    private DispatcherTimer? _drawLater;
    private string? _aetherSummary;
    private double _rowCpColumn;
    private const double LootMaxHeight = 400;

    private bool _pointerOverRect;
    private HwndSource? _hook;

    internal StackPanel OverlayStack;
    internal Border CubeStrip;
    internal DockPanel CubeAlert;
    internal Image CubeMap;
    internal System.Windows.Shapes.Path CubeArrowShape;
    internal RotateTransform CubeArrowRotation;
    internal TextBlock CubeDirectionText;
    internal CubeHeightIndicator CubeHeight;
    internal TextBlock CubeAlertText;
    internal Border Scaler;
    internal Border Card;
    internal Border HeaderGlow;
    internal ScrollViewer CardScroll;
    internal StackPanel CardContent;
    internal Grid HeaderGrid;
    internal StackPanel OverlayBrand;
    internal TextBlock OverlayBrandText;
    internal TextBlock BrandLine;
    internal Run BrandVersion;
    internal Border TargetHeaderSurface;
    internal Ellipse StatusDot;
    internal Image TargetPortrait;
    internal TextBlock TargetText;
    internal TextBlock ServerLine;
    internal TextBlock FightTimerText;
    internal Image FightAetherIcon;
    internal TextBlock FightAetherText;
    internal TextBlock FightPingText;
    internal Border HpTrack;
    internal Border HpBackground;
    internal Border HpFill;
    internal TextBlock HpNumbersText;
    internal TextBlock HpText;
    internal StackPanel HpHeader;
    internal StackPanel FightMeta;
    internal TextBlock FightCounterText;
    internal Button SegmentPicker;
    internal Border GroupFilterButton;
    internal TextBlock GroupFilterGlyph;
    internal Border CurrencyRow;
    internal StackPanel IdlePowerPanel;
    internal Image IdleCpIcon;
    internal TextBlock IdleCpText;
    internal Image AetherIcon;
    internal TextBlock EnergyText;
    internal StackPanel NetBars;
    internal Border NetBar1;
    internal Border NetBar2;
    internal Border NetBar3;
    internal TextBlock NetworkPingText;
    internal Image ShugoKeysIcon;
    internal TextBlock ShugoKeysText;
    internal Image HiddenCubeKeysIcon;
    internal TextBlock HiddenCubeKeysText;
    internal Border Controls;
    internal Border PersonalDpsButton;
    internal TextBlock PersonalDpsGlyph;
    internal Border LockButton;
    internal TextBlock LockButtonText;
    internal TextBlock CharacterStatus;
    internal WrapPanel RunChips;
    internal TextBlock PaceText;
    internal DockPanel TargetBar;
    internal Border BossChip;
    internal TextBlock BossChipText;
    internal TextBlock DpsClear;
    internal WrapPanel OverlaySegments;
    internal ToggleButton SegmentFight;
    internal ToggleButton SegmentRun;
    internal ToggleButton SegmentPast;
    internal Button NewRunButton;
    internal ToggleButton MetricDamage;
    internal ToggleButton MetricHealing;
    internal ToggleButton MetricDeaths;
    internal TextBlock SegmentRunInfo;
    internal Border BossTimelinePanel;
    internal ToggleButton BossTimelineEnabledToggle;
    internal ToggleButton BossTimelineToggle;
    internal StackPanel BossTimelineRows;
    internal Border MsqPanel;
    internal TextBlock MsqTitleText;
    internal TextBlock MsqStatus;
    internal TextBlock MsqQuestText;
    internal TextBlock MsqObjectiveText;
    internal TextBlock MsqRegionText;
    internal Border MsqNoteBox;
    internal TextBlock MsqNoteText;
    internal TextBlock MsqNextText;
    internal Border SummaryPanel;
    internal TextBlock SummaryOutcome;
    internal TextBlock SummaryCloseButton;
    internal TextBlock SummaryBoss;
    internal Grid SummaryMetrics;
    internal TextBlock SummaryDps;
    internal UniformGrid SummaryNumbers;
    internal TextBlock SummaryDamage;
    internal TextBlock SummaryShare;
    internal TextBlock SummaryRank;
    internal TextBlock SummaryCrit;
    internal TextBlock SummaryScore;
    internal TextBlock SummaryBest;
    internal Button SummaryDetailsButton;
    internal TextBlock SummarySkills;
    internal Border DuelCard;
    internal TextBlock DuelOverlayTitle;
    internal TextBlock DuelOverlayYou;
    internal ProgressBar DuelOverlayYouBar;
    internal TextBlock DuelOverlayRival;
    internal ProgressBar DuelOverlayRivalBar;
    internal TextBlock GroupCaption;
    internal ScrollViewer RowsScroll;
    internal StackPanel RowsPanel;
    internal Border ResourceFooter;
    internal Grid InfoBar;
    internal UniformGrid EventLinks;
    internal Border FieldBossLink;
    internal Image FieldBossIcon;
    internal TextBlock FieldBossText;
    internal TextBlock FieldBossTimerText;
    internal Border RiftLink;
    internal Image RiftIcon;
    internal TextBlock RiftText;
    internal Border ShugoLink;
    internal Image ShugoIcon;
    internal TextBlock ShugoText;
    internal StackPanel FarmPanel;
    internal Border FarmResetButton;
    internal TextBlock FarmHeader;
    internal TextBlock FarmHint;
    internal Border LootTop;
    internal ScrollViewer FarmScroll;
    internal Border LootHost;
    internal Border LootBottom;
    internal StackPanel FarmRows;
    internal StackPanel FarmReportPanel;
    internal StackPanel PvpPanel;
    internal TextBlock PvpHeader;
    internal StackPanel PvpRows;
    internal Thumb ResizeGrip;
    internal Border AchievementToastHost;
    internal StackPanel PetsPanel;
    internal StackPanel PetsRows;
    internal StackPanel AchievementsPanel;
    internal ComboBox AchievementModeCombo;
    internal TextBlock AchievementsHeader;
    internal StackPanel AchievementsRows;
    internal Border SettingsPanel;
    internal TextBlock OpacityLabel;
    internal Slider PanelOpacity;
    internal TextBlock ScaleLabel;
    internal Slider PanelScale;
    internal TextBlock PlayersLabel;
    internal Slider PanelPlayers;
    internal TextBlock IdleLabel;
    internal Slider PanelIdle;
    internal TextBlock ThresholdLabel;
    internal Slider PanelThreshold;
    internal CheckBox ShowFarm;
    internal CheckBox ShowDps;
    internal CheckBox ShowOthers;
    internal CheckBox ShowDrops;
    internal CheckBox ShowCubes;
    internal CheckBox ShowMsq;
    internal TextBlock MsqAreaLabel;
    internal Button MsqCalibrate;
    internal TextBlock MsqCatalogLabel;
    internal ItemsControl ElementToggles;
    internal CheckBox FarmSummaryToggle;
    internal CheckBox CubeSound;

    /// <summary>
    /// First throws InvalidOperationException when no rendered row is marked own, so a preview
    /// containing the own row must have been rendered before this is called.
    /// </summary>
    internal double PreviewOwnBarWidth()
        => _combatRows.Values.First(v => v.IsOwn).Fill.Width;

    /// <summary>
    /// Builds an overlay with healer HPS and total healing enabled, renders previews under several
    /// settings and throws on the first mismatch; reaching the console line means every check
    /// passed.
    /// </summary>
    internal static async Task CleanupRenderedRowsSelfTest()
    {
        var config = new AppearanceConfig();
        config.Overlay.MigrateApprovedLayout();
        config.Overlay.ShowHealerHps = config.Overlay.ShowTotalHealing = true;
        var overlay = new OverlayWindow(config, true);
        try
        {
            // Cells are found by Uid rather than by column, so the checks hold wherever the row
            // lays its cells out.
            static bool HasCell(Grid grid, string uid)
                => grid.Children.OfType<TextBlock>().Any(t => t.Uid == uid);

            overlay.RenderSettingsPreview(config.Overlay, false, true, "Self", "ranger");
            // Picks the first row whose grid has an HPS cell; if none has one, First throws, which
            // also fails the test.
            var healerRow = (Grid)overlay._combatRows.Values
                .First(row => HasCell((Grid)row.Border.Child, "row-hps")).Border.Child;
            if (!HasCell(healerRow, "row-hps") || !HasCell(healerRow, "row-healing"))
                throw new Exception("Healing metrics are missing from the common row");
            // The expected count is DpsRows clamped to 1..10, so for example DpsRows 0 expects one
            // row and 15 expects ten.
            if (overlay.RowsPanel.Children.Count != Math.Clamp(config.Overlay.DpsRows, 1, 10))
                throw new Exception("DPS row limit was not applied");

            config.Overlay.ShowBossPanel = false;
            overlay.RenderSettingsPreview(config.Overlay, false, true, "Self", "ranger");
            // With the boss panel off, a render with the first flag false must collapse both the
            // target name and the HP track.
            if (overlay.TargetText.Visibility != Visibility.Collapsed || overlay.HpTrack.Visibility != Visibility.Collapsed)
                throw new Exception("Boss panel off still draws boss data");
            // ApplyExpanded runs after that render to check that expanding the layout does not
            // bring the disabled HP bar back.
            overlay.ApplyExpanded();
            if (overlay.HpTrack.Visibility != Visibility.Collapsed)
                throw new Exception("Timer-equivalent expansion restored a disabled boss HP bar");
            // A render with the first flag true must still show the "Self" name even though the
            // boss panel is off.
            overlay.RenderSettingsPreview(config.Overlay, true, true, "Self", "ranger");
            if (overlay.TargetText.Visibility != Visibility.Visible || overlay.TargetText.Text != "Self")
                throw new Exception("Hidden boss panel hid idle nickname");

            config.Overlay.ShowOwnClass = true;
            overlay.RenderSettingsPreview(config.Overlay, true, true, "Self", "ranger");
            // "Self · " is seven characters, so the length check requires at least two more
            // characters of class text after the separator.
            if (!overlay.TargetText.Text.StartsWith("Self · ") || overlay.TargetText.Text.Length < 9)
                throw new Exception("Own class suffix did not render");

            config.Overlay.ShowOwnClass = false;
            config.Overlay.ShowBossPanel = true;
            config.Overlay.Meter.BossIcon = false;
            config.Overlay.Meter.BossHpNumbers = false;
            config.Overlay.Meter.BossHpPercent = false;
            config.Overlay.Meter.BossFightTime = false;
            // The test expects a BossBarHeight setting of 9 to render both the HP fill and the HP
            // background 13 units tall.
            config.Overlay.Meter.BossBarHeight = 9;
            overlay.RenderSettingsPreview(config.Overlay, false, true, "Self", "ranger");
            if (overlay.TargetPortrait.Visibility != Visibility.Collapsed
                || overlay.HpNumbersText.Visibility != Visibility.Collapsed
                || overlay.HpText.Visibility != Visibility.Collapsed
                || overlay.FightTimerText.Visibility != Visibility.Collapsed
                || overlay.HpFill.Height != 13 || overlay.HpBackground.Height != 13)
                throw new Exception("Boss panel individual switches are disconnected");

            // Renders once with the first flag true, then narrows the meter to 280 with 20-point
            // fonts and damage shown before rendering with it false, to stress clipping.
            overlay.RenderSettingsPreview(config.Overlay, true, true, "Self", "ranger");
            config.Overlay.Meter.Width = 280;
            config.Overlay.Meter.FontSize = config.Overlay.Meter.NameFontSize = 20;
            config.Overlay.Meter.ShowDamage = true;
            overlay.RenderSettingsPreview(config.Overlay, false, true, "Self", "ranger");
            // Only rows actually in RowsPanel are checked, since _combatRows can hold rows that
            // are not currently displayed.
            foreach (var row in overlay._combatRows.Values.Where(v => overlay.RowsPanel.Children.Contains(v.Border)))
            {
                var grid = (Grid)row.Border.Child;
                foreach (var cell in grid.Children.OfType<TextBlock>().Where(t => Grid.GetColumn(t) > 0))
                {
                    // Bounds come from ActualWidth and ActualHeight, so they reflect the last
                    // layout pass, and the half-unit tolerance absorbs rounding.
                    var bounds = cell.TransformToAncestor(grid)
                        .TransformBounds(new Rect(0, 0, cell.ActualWidth, cell.ActualHeight));
                    if (bounds.Right > grid.ActualWidth + 0.5)
                        throw new Exception("Enabled combat/healing numbers clip at narrow large-font width");
                }
            }

            await Task.Yield();
            Console.WriteLine("Cleanup row/boss controls PASSED: HPS/total inline, row limit, panel restore, individual fields and HP thickness");
        }
        finally
        {
            // Closing in finally ensures the test window is closed whether a check throws or all
            // of them pass.
            overlay.Close();
        }
    }

    internal FrameworkElement AttachmentSurface => OverlayStack;

    /// <summary>
    /// Card's laid-out width multiplied by the same clamped scale factor that ApprovedMinimumWidth
    /// uses.
    /// </summary>
    internal double AttachmentWidth => Card.ActualWidth * AttachmentScale;

    /// <summary>
    /// Scale is a percentage clamped to 50..200, so 150 gives 1.5 and 300 is limited to 2.0.
    /// </summary>
    internal double AttachmentScale => Math.Clamp(_settings.Scale, 50, 200) / 100d;

    /// <summary>
    /// Returns the smallest on-screen width that fits the current content, including the inset, so
    /// the overlay is never narrower than its links, header or visible rows.
    /// </summary>
    private double ApprovedMinimumWidth()
    {
        double width = 0;
        int visibleLinks = EventLinks.Children.OfType<FrameworkElement>()
            .Count(link => link.Visibility == Visibility.Visible);

        // Returns zero for a hidden or empty block, otherwise measures the text with the block's
        // own typeface, size and the window's DPI, including trailing spaces.
        double TextWidth(TextBlock text)
        {
            if (text.Visibility != Visibility.Visible || text.Text.Length == 0)
                return 0;
            return new FormattedText(text.Text, Lang.Culture, FlowDirection,
                new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                text.FontSize, text.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip)
                .WidthIncludingTrailingWhitespace;
        }

        // Each visible link is measured against an equal share of the meter width minus 20; for
        // width 300 and three links each gets about 93.3, and the desired widths are summed.
        foreach (FrameworkElement link in EventLinks.Children)
        {
            if (link.Visibility != Visibility.Visible) continue;
            link.Measure(new Size(Math.Max(1, _settings.Meter.Width - 20) / Math.Max(1, visibleLinks), double.PositiveInfinity));
            width += link.DesiredSize.Width;
        }

        // Space reserved for the control buttons, used only when idle: 144 if they are visible, 24
        // if not; a non-idle header reserves 98 instead.
        double controlsWidth = Controls.Visibility == Visibility.Visible ? 144 : 24;
        if (_overlayIdle)
            width = Math.Max(width, _idleInfoMinimumWidth);
        // The header estimate is the name, capped at 164, plus 44 for a visible portrait, the
        // control reserve and 24 padding; idle with a 200-wide name, a portrait and controls gives
        // 164+44+144+24 = 376, compared against the link total plus 20.
        width = Math.Max(width + 20,
            Math.Min(164, TextWidth(TargetText))
            + (TargetPortrait.Visibility == Visibility.Visible ? 44 : 0)
            + (_overlayIdle ? controlsWidth : 98)
            + 24);

        if (RowsPanel.Visibility == Visibility.Visible)
        {
            // Each displayed row needs its name, capped at 128, plus its DPS and share text when
            // present, plus 70; the widest row wins.
            foreach (var row in _combatRows.Values.Where(r => RowsPanel.Children.Contains(r.Border)))
            {
                width = Math.Max(width, Math.Min(128, TextWidth(row.Name))
                    + (row.Dps is null ? 0 : TextWidth(row.Dps))
                    + (row.Share is null ? 0 : TextWidth(row.Share))
                    + 70);
            }
        }

        // The unscaled width is multiplied by the clamped scale and capped; for 300 at scale 150
        // the result is 450, and with a 400-wide work area this gives min(388, 450) + 12 = 400.
        return OverlayContentInset + Math.Min(OverlayWorkArea().Width - OverlayContentInset,
            width * Math.Clamp(_settings.Scale, 50, 200) / 100d);
    }

    /// <summary>
    /// Does nothing until the window is loaded and has a size, because the clamp needs ActualWidth
    /// and ActualHeight.
    /// </summary>
    private void ClampApprovedPosition()
    {
        if (_clampingPosition || !IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        _clampingPosition = true;
        try
        {
            Rect area = WindowDrag.OwnerWorkArea(this);
            // Math.Max keeps the clamp range valid when the window is wider or taller than the
            // area, in which case it pins the window to the left or top edge.
            double left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
            double top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
            // Writes only on moves larger than half a unit, which avoids setting the position
            // again for rounding-level differences.
            if (Math.Abs(Left - left) > 0.5)
                Left = left;
            if (Math.Abs(Top - top) > 0.5)
                Top = top;
        }
        finally
        {
            _clampingPosition = false;
        }
    }

    /// <summary>
    /// Marshals the work to the window's dispatcher and skips it once shutdown has begun, because
    /// queuing onto a closing dispatcher would fail.
    /// </summary>
    private void DisplaySettingsChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted)
            return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Content is fitted first so the clamp below uses the new size, and the layout request
            // comes last, after both.
            FitTicketContent();
            ClampApprovedPosition();
            OverlayLayoutManager.For(this).Request();
        }));
    }

    /// <summary>
    /// Marks the routed click handled so it stops here, then reuses the mouse handler by giving it
    /// synthesized left-button-up arguments with timestamp 0.
    /// </summary>
    private void SummaryButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        SummaryDetails_Click(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = MouseLeftButtonUpEvent
        });
    }
}
