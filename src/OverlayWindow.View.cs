/*
 * Builds the overlay window's whole control tree in code and keeps a reference to each named part
 * in an internal field, so other code in the partial class can update controls directly.
 * InitializeComponent creates each control, wires its handlers, nests it into panels and finally
 * sets the window content, so the fields stay null until it has run. Heard is a window-message
 * hook that turns registered hotkey ids into actions on the shared _settings and _config, saving
 * and redrawing where a setting changes. SelfTargetRow turns fight state into a target row, and
 * BoundsInHeader measures a header child in the header's coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Eight seconds as a TimeSpan, created once for the type and shared by every window instance.
    /// </summary>
    private static readonly TimeSpan StartupVisibilityInterval = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Ids are looked up through a HashSet, so a lookup costs the same however many ids are listed,
    /// and a repeated id in the initializer would simply not be added twice.
    /// </summary>
    private static readonly HashSet<long> AwakenedAteron = new HashSet<long>
    {
        2701374, 2921327, 2921328, 2921329, 2921330, 2921331, 2921334, 2921335, 2921336, 2921337, 2921338,
        2921339, 2921340, 2980280, 2980281, 2980282, 2980283, 2980284, 2980285, 2980286, 2980287, 2980288,
        2980289
    };

    /// <summary>
    /// The effect names are plain lowercase strings in a fixed order, so an index into this array
    /// maps to exactly one name.
    /// </summary>
    internal static readonly string[] NameEffects =
    {
        "none", "glow", "gold", "neon", "frost", "violet", "rainbow", "fire", "toxic", "ocean", "sakura",
        "sunset", "outline", "mono"
    };

    /// <summary>
    /// These fields are assigned only by InitializeComponent and are kept so code can reach each
    /// control without searching the visual tree.
    /// </summary>
    internal StackPanel OverlayStack;
    internal Border CubeStrip;
    internal DockPanel CubeAlert;
    internal Image CubeMap;
    internal System.Windows.Shapes.Path CubeArrowShape;
    /// <summary>
    /// Set as the arrow shape's RenderTransform, so changing its Angle turns the arrow without a
    /// new layout pass.
    /// </summary>
    internal RotateTransform CubeArrowRotation;
    internal TextBlock CubeDirectionText;
    internal CubeHeightIndicator CubeHeight;
    internal TextBlock CubeAlertText;
    /// <summary>
    /// Wraps Card, and sits below the cube strip in OverlayStack.
    /// </summary>
    internal Border Scaler;
    internal Border Card;
    internal Border HeaderGlow;
    /// <summary>
    /// CardContent scrolls here as one stack, so every panel in the card shares a single scroll
    /// position.
    /// </summary>
    internal ScrollViewer CardScroll;
    internal StackPanel CardContent;
    internal Grid HeaderGrid;
    internal StackPanel OverlayBrand;
    internal TextBlock OverlayBrandText;
    internal TextBlock BrandLine;
    /// <summary>
    /// A Run inside BrandLine's inlines, so the version text can change on its own without
    /// rebuilding the line.
    /// </summary>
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
    /// <summary>
    /// Drawn above HpBackground in the same grid cell, with HpNumbersText drawn above both.
    /// </summary>
    internal Border HpFill;
    internal TextBlock HpNumbersText;
    internal TextBlock HpText;
    internal StackPanel HpHeader;
    /// <summary>
    /// Placed in the same header cell as ServerLine, row 1 column 2, and added after it, so it
    /// draws over ServerLine where they overlap.
    /// </summary>
    internal StackPanel FightMeta;
    internal TextBlock FightCounterText;
    internal Button SegmentPicker;
    internal Border GroupFilterButton;
    internal TextBlock GroupFilterGlyph;
    /// <summary>
    /// Spans all three columns of header row 1, so it overlaps the portrait and name cells of that
    /// row.
    /// </summary>
    internal Border CurrencyRow;
    internal StackPanel IdlePowerPanel;
    internal Image IdleCpIcon;
    internal TextBlock IdleCpText;
    internal Image AetherIcon;
    internal TextBlock EnergyText;
    internal StackPanel NetBars;
    /// <summary>
    /// The three bars sit side by side in this order inside NetBars.
    /// </summary>
    internal Border NetBar1;
    internal Border NetBar2;
    internal Border NetBar3;
    internal TextBlock NetworkPingText;
    internal Image ShugoKeysIcon;
    internal TextBlock ShugoKeysText;
    internal Image HiddenCubeKeysIcon;
    internal TextBlock HiddenCubeKeysText;
    /// <summary>
    /// Carries a TranslateTransform as its RenderTransform, so it can be shifted on screen without
    /// a new layout pass.
    /// </summary>
    internal Border Controls;
    internal Border PersonalDpsButton;
    internal Border OverlayMenuButton;
    internal Border SettingsButton;
    internal Border CloseButton;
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
    /// <summary>
    /// The three segment buttons share SegmentMode_Click and differ only by their Tag strings; the
    /// metric buttons do the same with MetricMode_Click.
    /// </summary>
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
    /// <summary>
    /// Nested inside CardScroll, so the player rows get a scroll area of their own within the
    /// card's scroll area.
    /// </summary>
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
    /// <summary>
    /// LootTop and LootBottom share FarmScroll's grid cell and are added after it, so they draw
    /// over the scrolled rows.
    /// </summary>
    internal Border LootTop;
    internal ScrollViewer FarmScroll;
    internal Border LootHost;
    internal Border LootBottom;
    internal StackPanel FarmRows;
    internal StackPanel FarmReportPanel;
    internal StackPanel PvpPanel;
    internal TextBlock PvpHeader;
    internal StackPanel PvpRows;
    /// <summary>
    /// A Thumb raises DragDelta repeatedly while it is dragged and DragCompleted once when it is
    /// released.
    /// </summary>
    internal Thumb ResizeGrip;
    internal Border AchievementToastHost;
    internal StackPanel PetsPanel;
    internal StackPanel PetsRows;
    internal StackPanel AchievementsPanel;
    internal ComboBox AchievementModeCombo;
    internal TextBlock AchievementsHeader;
    internal StackPanel AchievementsRows;
    /// <summary>
    /// Its child stack holds the labels, sliders, checkboxes and element toggles in the order they
    /// appear on screen.
    /// </summary>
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
    /// <summary>
    /// The template builds one CheckBox per item and wires Element_Changed for both Checked and
    /// Unchecked, so toggles created later for new items get the handler too.
    /// </summary>
    internal ItemsControl ElementToggles;
    internal CheckBox FarmSummaryToggle;
    internal CheckBox CubeSound;

    /// <summary>
    /// Builds the visual tree in code. The order of the arguments to Fill sets the child order. In
    /// the stacks that is top-to-bottom order. In a Grid, later children draw over earlier ones in
    /// the same cell. In Card, HeaderGlow sits behind the scroll area, and the resize grip and
    /// achievement toast sit on top. Each control is created before it is passed to a parent, and
    /// its handlers are attached right after it is created.
    /// </summary>
    public void InitializeComponent()
    {
        static TPanel Fill<TPanel>(TPanel panel, params UIElement[] children) where TPanel : Panel
        {
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        static T Place<T>(T element, int row, int column, int columnSpan = 1) where T : UIElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, columnSpan);
            return element;
        }

        // A transparent topmost overlay. WPF allows transparency only with WindowStyle None. The
        // window sizes to its content until the user sizes it (BeginFullResize).
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        SetResourceReference(ForegroundProperty, "Ink");

        MouseEnter += Panel_MouseEnter;
        MouseLeave += Panel_MouseLeave;

        // The cube alert and its map stay collapsed until SetCubeAlert.
        CubeMap = new Image { Visibility = Visibility.Collapsed };
        CubeMap.MouseLeftButtonDown += CubeMap_Click;
        CubeArrowRotation = new RotateTransform();
        CubeArrowShape = new System.Windows.Shapes.Path { RenderTransform = CubeArrowRotation };
        CubeDirectionText = new TextBlock();
        CubeHeight = new CubeHeightIndicator();
        CubeAlertText = new TextBlock();
        CubeAlert = Fill(new DockPanel { Visibility = Visibility.Collapsed }, CubeMap, CubeArrowShape, CubeDirectionText, CubeHeight, CubeAlertText);
        CubeStrip = new Border { Child = CubeAlert };

        OverlayBrandText = new TextBlock();
        BrandVersion = new Run();
        BrandLine = new TextBlock();
        BrandLine.Inlines.Add(BrandVersion);
        OverlayBrand = Fill(new StackPanel(), OverlayBrandText, BrandLine);

        StatusDot = new Ellipse();
        TargetPortrait = new Image();
        TargetText = new TextBlock();
        ServerLine = new TextBlock();
        FightTimerText = new TextBlock();
        FightAetherIcon = new Image();
        FightAetherText = new TextBlock();
        FightPingText = new TextBlock();

        HpBackground = new Border();
        HpFill = new Border();
        HpNumbersText = new TextBlock();
        HpTrack = new Border { Child = Fill(new Grid(), HpBackground, HpFill, HpNumbersText) };
        HpText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        HpHeader = new StackPanel();

        FightCounterText = new TextBlock();
        FightCounterText.MouseLeftButtonDown += FightCounter_Click;
        SegmentPicker = new Button();
        SegmentPicker.Click += SegmentPicker_Click;
        GroupFilterGlyph = new TextBlock();
        GroupFilterButton = new Border { Child = GroupFilterGlyph };
        GroupFilterButton.MouseLeftButtonDown += GroupFilter_Click;
        FightMeta = Fill(new StackPanel(), FightCounterText, SegmentPicker, GroupFilterButton);

        IdleCpIcon = new Image();
        IdleCpText = new TextBlock();
        IdlePowerPanel = Fill(new StackPanel { Orientation = Orientation.Horizontal }, IdleCpIcon, IdleCpText);
        AetherIcon = new Image();
        EnergyText = new TextBlock();
        NetBar1 = new Border();
        NetBar2 = new Border();
        NetBar3 = new Border();
        NetBars = Fill(new StackPanel { Orientation = Orientation.Horizontal }, NetBar1, NetBar2, NetBar3);
        NetworkPingText = new TextBlock();
        ShugoKeysIcon = new Image();
        ShugoKeysText = new TextBlock();
        HiddenCubeKeysIcon = new Image();
        HiddenCubeKeysText = new TextBlock();
        CurrencyRow = new Border
        {
            // One row: the idle glyphs are aligned on a shared baseline.
            Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, IdlePowerPanel, AetherIcon, EnergyText, NetBars, NetworkPingText,
                ShugoKeysIcon, ShugoKeysText, HiddenCubeKeysIcon, HiddenCubeKeysText)
        };
        CurrencyRow.MouseLeftButtonDown += Currency_Click;

        // The fight header's background; the header content sits in HeaderGrid's cells.
        TargetHeaderSurface = new Border();
        var fightResources = Fill(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right },
            FightAetherIcon, FightAetherText, FightPingText);

        // The header actions are Segoe MDL2 glyphs (the code sets the scope and lock code points);
        // a transparent background lets the whole button take the click.
        static TextBlock Glyph(string text = "") => new() { Text = text, FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new(3) };
        PersonalDpsGlyph = Glyph();
        PersonalDpsButton = new Border { Child = PersonalDpsGlyph, Background = Brushes.Transparent };
        PersonalDpsButton.MouseLeftButtonDown += ModeDps_Click;
        OverlayMenuButton = new Border { Child = Glyph("\uE700"), Background = Brushes.Transparent };
        OverlayMenuButton.MouseLeftButtonDown += OverlayMenu_Click;
        SettingsButton = new Border { Child = Glyph("\uE713"), Background = Brushes.Transparent };
        SettingsButton.MouseLeftButtonDown += Settings_Click;
        CloseButton = new Border { Child = Glyph("\uE711"), Background = Brushes.Transparent };
        CloseButton.MouseLeftButtonDown += Close_Click;
        LockButtonText = Glyph();
        LockButton = new Border { Child = LockButtonText, Background = Brushes.Transparent };
        LockButton.MouseLeftButtonDown += Lock_Click;
        LockButton.MouseLeave += LockTarget_MouseLeave;
        Controls = new Border
        {
            RenderTransform = new TranslateTransform(),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, PersonalDpsButton, OverlayMenuButton, SettingsButton, CloseButton, LockButton)
        };

        // Rows: 0 the hover bar (brand, actions), 1 the name line (portrait, name, server, the idle
        // resources), 2 fight timer and Aether, 3 the boss HP bar, 4 the HP header. Columns: portrait,
        // name, right side. The draw code resizes rows 0-2 and columns 0 and 2 and moves cells.
        HeaderGrid = Fill(new Grid(), Place(TargetHeaderSurface, 0, 1), Place(OverlayBrand, 0, 0, 2), StatusDot,
            Place(TargetPortrait, 1, 0), Place(TargetText, 1, 1), Place(ServerLine, 1, 2), Place(FightMeta, 1, 2),
            Place(CurrencyRow, 1, 0, 3), Place(FightTimerText, 2, 1, 2), Place(fightResources, 2, 2),
            Place(HpTrack, 3, 0, 3), Place(HpText, 3, 0, 3), Place(HpHeader, 4, 0, 3), Place(Controls, 0, 2));
        foreach (var height in new[] { new GridLength(24), GridLength.Auto, new GridLength(5), GridLength.Auto, GridLength.Auto })
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = height });
        foreach (var width in new[] { new GridLength(32), new GridLength(1, GridUnitType.Star), new GridLength(140) })
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        HeaderGrid.MouseLeftButtonDown += Header_Drag;

        CharacterStatus = new TextBlock();
        RunChips = new WrapPanel();
        PaceText = new TextBlock();

        BossChipText = new TextBlock();
        BossChip = new Border { Child = BossChipText };
        BossChip.MouseLeftButtonDown += BossChip_Click;
        DpsClear = new TextBlock();
        DpsClear.MouseLeftButtonDown += DpsClear_Click;
        TargetBar = Fill(new DockPanel(), BossChip, DpsClear);

        SegmentFight = new ToggleButton { Tag = "fight" };
        SegmentFight.Click += SegmentMode_Click;
        SegmentRun = new ToggleButton { Tag = "run" };
        SegmentRun.Click += SegmentMode_Click;
        SegmentPast = new ToggleButton { Tag = "past" };
        SegmentPast.Click += SegmentMode_Click;
        NewRunButton = new Button();
        NewRunButton.Click += NewRun_Click;
        MetricDamage = new ToggleButton { Tag = "damage" };
        MetricDamage.Click += MetricMode_Click;
        MetricHealing = new ToggleButton { Tag = "healing" };
        MetricHealing.Click += MetricMode_Click;
        MetricDeaths = new ToggleButton { Tag = "deaths" };
        MetricDeaths.Click += MetricMode_Click;
        OverlaySegments = Fill(new WrapPanel(), SegmentFight, SegmentRun, SegmentPast, NewRunButton,
            MetricDamage, MetricHealing, MetricDeaths);
        SegmentRunInfo = new TextBlock();
        SegmentRunInfo.MouseLeftButtonUp += RunSummary_Click;

        BossTimelineEnabledToggle = new ToggleButton();
        BossTimelineEnabledToggle.Click += BossTimelineEnabledToggle_Click;
        BossTimelineToggle = new ToggleButton();
        BossTimelineToggle.Click += BossTimelineToggle_Click;
        BossTimelineRows = new StackPanel();
        BossTimelinePanel = new Border
        {
            Child = Fill(new StackPanel(), Fill(new DockPanel(), BossTimelineEnabledToggle, BossTimelineToggle),
                BossTimelineRows)
        };

        MsqTitleText = new TextBlock();
        MsqStatus = new TextBlock();
        MsqQuestText = new TextBlock();
        MsqObjectiveText = new TextBlock();
        MsqRegionText = new TextBlock();
        MsqNoteText = new TextBlock();
        MsqNoteBox = new Border { Child = MsqNoteText };
        MsqNextText = new TextBlock();
        MsqPanel = new Border
        {
            Child = Fill(new StackPanel(), MsqTitleText, MsqStatus, MsqQuestText, MsqObjectiveText, MsqRegionText,
                MsqNoteBox, MsqNextText)
        };

        SummaryOutcome = new TextBlock();
        SummaryCloseButton = new TextBlock();
        SummaryCloseButton.MouseLeftButtonDown += SummaryClose_Click;
        SummaryBoss = new TextBlock();
        SummaryDps = new TextBlock();
        SummaryDamage = new TextBlock();
        SummaryShare = new TextBlock();
        SummaryRank = new TextBlock();
        SummaryCrit = new TextBlock();
        SummaryScore = new TextBlock();
        SummaryBest = new TextBlock();
        SummaryNumbers = Fill(new UniformGrid(), SummaryDamage, SummaryShare, SummaryRank, SummaryCrit,
            SummaryScore, SummaryBest);
        SummaryMetrics = Fill(new Grid(), SummaryDps, SummaryNumbers);
        SummaryDetailsButton = new Button();
        SummaryDetailsButton.Click += SummaryButton_Click;
        SummarySkills = new TextBlock();
        // The summary, duel and settings panels stay collapsed until ShowSummary, SetDuel and
        // PreviewSettings.
        SummaryPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Fill(new StackPanel(), Fill(new DockPanel(), SummaryOutcome, SummaryCloseButton), SummaryBoss,
                SummaryMetrics, SummaryDetailsButton, SummarySkills)
        };

        DuelOverlayTitle = new TextBlock();
        DuelOverlayYou = new TextBlock();
        DuelOverlayYouBar = new ProgressBar();
        DuelOverlayRival = new TextBlock();
        DuelOverlayRivalBar = new ProgressBar();
        DuelCard = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Fill(new StackPanel(), DuelOverlayTitle, DuelOverlayYou, DuelOverlayYouBar, DuelOverlayRival,
                DuelOverlayRivalBar)
        };

        GroupCaption = new TextBlock();
        RowsPanel = new StackPanel();
        RowsScroll = new ScrollViewer { Content = RowsPanel };

        FieldBossIcon = new Image();
        FieldBossText = new TextBlock();
        // ApplyEventFooterLayout tells the timer texts by these names.
        FieldBossTimerText = new TextBlock { Name = "FieldBossTimerText" };
        FieldBossLink = new Border
        {
            Child = Fill(new StackPanel(), FieldBossIcon, FieldBossText, FieldBossTimerText)
        };
        FieldBossLink.MouseLeftButtonDown += FieldBosses_Click;
        RiftIcon = new Image();
        RiftText = new TextBlock { Name = "RiftText" };
        RiftLink = new Border { Child = Fill(new StackPanel(), RiftIcon, RiftText) };
        RiftLink.MouseLeftButtonDown += RiftLink_Click;
        ShugoIcon = new Image();
        ShugoText = new TextBlock { Name = "ShugoText" };
        ShugoLink = new Border { Child = Fill(new StackPanel(), ShugoIcon, ShugoText) };
        ShugoLink.MouseLeftButtonDown += ShugoLink_Click;
        EventLinks = Fill(new UniformGrid(), FieldBossLink, RiftLink, ShugoLink);
        InfoBar = Fill(new Grid(), EventLinks);
        ResourceFooter = new Border { Child = InfoBar };

        FarmResetButton = new Border();
        FarmResetButton.MouseLeftButtonDown += FarmReset_Click;
        FarmHeader = new TextBlock();
        FarmHeader.MouseLeftButtonDown += FarmHeader_Click;
        FarmHint = new TextBlock();
        LootTop = new Border();
        LootBottom = new Border();
        FarmRows = new StackPanel();
        LootHost = new Border { Child = FarmRows };
        FarmScroll = new ScrollViewer { Content = LootHost };
        FarmReportPanel = new StackPanel();
        FarmPanel = Fill(new StackPanel(), FarmResetButton, FarmHeader, FarmHint,
            Fill(new Grid(), FarmScroll, LootTop, LootBottom), FarmReportPanel);

        PvpHeader = new TextBlock();
        PvpHeader.MouseLeftButtonDown += PvpHeader_Click;
        PvpRows = new StackPanel();
        PvpPanel = Fill(new StackPanel(), PvpHeader, PvpRows);

        ResizeGrip = new Thumb();
        ResizeGrip.DragDelta += ResizeGrip_DragDelta;
        ResizeGrip.DragCompleted += ResizeGrip_DragCompleted;
        AchievementToastHost = new Border();

        var petsHeader = new TextBlock();
        petsHeader.MouseLeftButtonDown += PetsHeader_Click;
        PetsRows = new StackPanel();
        PetsPanel = Fill(new StackPanel(), petsHeader, PetsRows);

        AchievementModeCombo = new ComboBox();
        AchievementModeCombo.SelectionChanged += AchievementMode_SelectionChanged;
        AchievementsHeader = new TextBlock();
        var achievementsTitle = Fill(new StackPanel(), AchievementsHeader);
        achievementsTitle.MouseLeftButtonDown += AchievementsHeader_Click;
        AchievementsRows = new StackPanel();
        AchievementsPanel = Fill(new StackPanel(), Fill(new DockPanel(), AchievementModeCombo, achievementsTitle),
            AchievementsRows);

        OpacityLabel = new TextBlock();
        PanelOpacity = new Slider();
        PanelOpacity.ValueChanged += Slider_Changed;
        ScaleLabel = new TextBlock();
        PanelScale = new Slider();
        PanelScale.ValueChanged += Slider_Changed;
        PlayersLabel = new TextBlock();
        PanelPlayers = new Slider();
        PanelPlayers.ValueChanged += Slider_Changed;
        IdleLabel = new TextBlock();
        PanelIdle = new Slider();
        PanelIdle.ValueChanged += Slider_Changed;
        ThresholdLabel = new TextBlock();
        PanelThreshold = new Slider();
        PanelThreshold.ValueChanged += Slider_Changed;

        ShowFarm = new CheckBox();
        ShowFarm.Checked += OverlaySetting_Changed;
        ShowFarm.Unchecked += OverlaySetting_Changed;
        ShowDps = new CheckBox();
        ShowDps.Checked += OverlaySetting_Changed;
        ShowDps.Unchecked += OverlaySetting_Changed;
        ShowOthers = new CheckBox();
        ShowOthers.Checked += OverlaySetting_Changed;
        ShowOthers.Unchecked += OverlaySetting_Changed;
        ShowDrops = new CheckBox();
        ShowDrops.Checked += OverlaySetting_Changed;
        ShowDrops.Unchecked += OverlaySetting_Changed;
        ShowCubes = new CheckBox();
        ShowCubes.Checked += Cubes_Changed;
        ShowCubes.Unchecked += Cubes_Changed;
        ShowMsq = new CheckBox();
        ShowMsq.Checked += MsqSetting_Changed;
        ShowMsq.Unchecked += MsqSetting_Changed;
        MsqAreaLabel = new TextBlock();
        MsqCalibrate = new Button();
        MsqCalibrate.Click += MsqCalibrate_Click;
        MsqCatalogLabel = new TextBlock();

        var elementToggle = new FrameworkElementFactory(typeof(CheckBox));
        elementToggle.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(Element_Changed));
        elementToggle.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(Element_Changed));
        ElementToggles = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = elementToggle } };

        FarmSummaryToggle = new CheckBox();
        FarmSummaryToggle.Checked += OverlaySetting_Changed;
        FarmSummaryToggle.Unchecked += OverlaySetting_Changed;
        CubeSound = new CheckBox();
        CubeSound.Checked += OverlaySetting_Changed;
        CubeSound.Unchecked += OverlaySetting_Changed;

        SettingsPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Fill(new StackPanel(), OpacityLabel, PanelOpacity, ScaleLabel, PanelScale, PlayersLabel,
                PanelPlayers, IdleLabel, PanelIdle, ThresholdLabel, PanelThreshold, ShowFarm, ShowDps, ShowOthers,
                ShowDrops, ShowCubes, ShowMsq, MsqAreaLabel, MsqCalibrate, MsqCatalogLabel, ElementToggles,
                FarmSummaryToggle, CubeSound)
        };

        CardContent = Fill(new StackPanel(), HeaderGrid, CharacterStatus, RunChips, PaceText, TargetBar,
            OverlaySegments, SegmentRunInfo, BossTimelinePanel, MsqPanel, SummaryPanel, DuelCard, GroupCaption,
            RowsScroll, ResourceFooter, FarmPanel, PvpPanel, PetsPanel, AchievementsPanel, SettingsPanel);
        CardScroll = new ScrollViewer { Content = CardContent };
        HeaderGlow = new Border();
        Card = new Border { Child = Fill(new Grid(), HeaderGlow, CardScroll, ResizeGrip, AchievementToastHost) };
        Scaler = new Border { Child = Card };

        OverlayStack = Fill(new StackPanel(), CubeStrip, Scaler);
        Content = OverlayStack;
    }

    /// <summary>
    /// Window message hook. Only WM_HOTKEY messages carrying one of the ids below are marked
    /// handled. Everything else returns zero with handled left false, so WPF and any later hooks
    /// still process it.
    /// </summary>
    private nint Heard(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        // Non-hotkey messages leave here without touching handled.
        if (message != NativeApi.WM_HOTKEY)
            return nint.Zero;

        // wParam holds the id the hotkey was registered with. Ids with no case here go to default
        // and stay unhandled.
        switch (w.ToInt32())
        {
            case LockKey:
                // Lock receives the opposite of the stored flag, so each press flips the lock
                // state.
                Lock(!_settings.Locked);
                break;
            case ModeKey:
                // Gated hotkeys raise ProRequested and change nothing else when the user is not
                // entitled. The key press still counts as handled.
                if (!MainWindow.FarmEntitled)
                {
                    ProRequested?.Invoke();
                    break;
                }
                // The setting is flipped in memory, then saved, then redrawn, so the saved config
                // matches what is shown.
                _settings.PvpMode = !_settings.PvpMode;
                _config.Save();
                Draw();
                break;
            case BiggerKey:
                // The hotkeys change the size in steps of ±10 per press.
                Resize(+10);
                break;
            case SmallerKey:
                Resize(-10);
                break;
            case ShowHideKey:
                // The show/hide toggle follows actual visibility, not _userHidden. _userHidden is
                // set after hiding and cleared before showing, so it records that the user chose
                // to hide the window.
                if (IsVisible)
                {
                    Hide();
                    _userHidden = true;
                }
                else
                {
                    _userHidden = false;
                    Show();
                    // Stamping the last-event time on show restarts any idle timing from this
                    // moment, not from the last real event.
                    _lastEventAt = DateTime.Now;
                }

                break;
            case ResetKey:
                // The reset itself belongs to whoever subscribes; with no subscriber the
                // null-conditional call does nothing, yet the key is still marked handled.
                ResetRequested?.Invoke();
                break;
            case SettingsKey:
                // The settings window gets the shared config and this window, so edits land in the
                // same _config this overlay reads.
                OverlaySettingsWindow.Open(_config, ClassIcons, this);
                break;
            case FightsKey:
                if (!MainWindow.FarmEntitled)
                {
                    ProRequested?.Invoke();
                    break;
                }
                // Reached only when entitled, because the check above breaks out first otherwise.
                FightHistoryWindow.Open(this, _service, ClassIcons);
                break;
            case BossesKey:
                FieldBossWindow.Open(this, _config);
                break;
            case ShotKey:
                TakeShot();
                break;
            case AssistKey:
                if (!MainWindow.FarmEntitled)
                {
                    ProRequested?.Invoke();
                    break;
                }
                // Unlike PvpMode, this flag lives on _config rather than _settings and is saved
                // without a redraw.
                _config.Assist.Enabled = !_config.Assist.Enabled;
                _config.Save();
                break;
            case CopyKey:
                CopyMyLine();
                break;
            case PetsKey:
                PetsRequested?.Invoke();
                break;
            case GroupKey:
                // Toggling other players always clears GroupOnly, so the group filter never stays
                // on after the list is switched.
                _settings.ShowOtherPlayers = !_settings.ShowOtherPlayers;
                _settings.GroupOnly = false;
                _config.Save();
                DrawNow();
                break;
            default:
                // Returning here skips the handled = true below, so an unknown id passes on to
                // later hooks.
                return nint.Zero;
        }

        // Every case that ends in break reaches this line, including gated hotkeys that only
        // raised ProRequested.
        handled = true;
        return nint.Zero;
    }

    /// <summary>
    /// Builds a row from the current target and the fight-wide duration and total damage, taking
    /// only the damage figure from the self player; last is passed through unchanged as the final
    /// argument.
    /// </summary>
    internal static DpsTargetRow SelfTargetRow(DpsState state, double last)
    {
        // Preconditions: state.TargetId must have a value and Players must contain an entry with
        // IsSelf set. Otherwise Nullable.Value or First throws InvalidOperationException.
        // state.Target must not be null.
        return new DpsTargetRow(state.TargetId.Value, state.Target, state.Target.IsBoss, true, state.DurationSec,
            state.TotalDamage, state.Players.First(p => p.IsSelf).Damage, state.Active, last);
    }

    /// <summary>
    /// Measuring from new Rect(RenderSize) starts at the element's own origin, so the ancestor
    /// transform alone supplies its offset within the header.
    /// </summary>
    private Rect BoundsInHeader(FrameworkElement element)
    {
        // Returns the element's rendered rectangle in HeaderGrid coordinates, including any
        // transforms between them. The element must be a visual descendant of HeaderGrid, or
        // TransformToAncestor throws. Before the first layout, RenderSize is 0×0 and the result is
        // an empty rectangle at the element's offset.
        return element.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(element.RenderSize));
    }
}
