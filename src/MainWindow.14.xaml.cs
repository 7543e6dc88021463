/*
 * Builds the dashboard window's controls and connects each one's input events to the window's
 * handler methods. Every control field is created by its own initializer, and these run before any
 * constructor body, so the controls exist by the time InitializeComponent runs. The four control
 * arrays start out as empty slots, and only InitializeComponent creates and wires the buttons and
 * menu items in them. Many controls share one handler, which has to use the sender to tell them
 * apart. Controls that are not buttons, such as Borders and TextBlocks, act as buttons through
 * mouse-press events.
 */
namespace AionDropTracker;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

// Controls of the dashboard window and the handlers they raise.
public partial class MainWindow : Window
{
    // Header
    internal Canvas Sky = new();
    /// <summary>
    /// Only the title bar's left-button press reaches Window_Drag, so dragging works only where
    /// this grid itself is hit.
    /// </summary>
    private readonly Grid TitleBar = new();
    private readonly StackPanel Brand = new();
    /// <summary>
    /// Checked and Unchecked of this switch and of DpsOverlaySwitch all go to
    /// OverlaySwitch_Changed, so one method receives four kinds of change. Only the sender and its
    /// IsChecked tell them apart. Both events also fire when IsChecked is set from code, not just
    /// when the user clicks.
    /// </summary>
    internal CheckBox FarmOverlaySwitch = new();
    internal CheckBox DpsOverlaySwitch = new();
    internal Ellipse ChatDot = new();
    internal TextBlock ChatChip = new();
    internal Ellipse GameDot = new();
    internal TextBlock GameChip = new();
    /// <summary>
    /// The press is caught on the box, not on OnlineChip. A Border is hit only where it draws a
    /// Background or has a child, so a transparent gap in it takes no click.
    /// </summary>
    internal Border OnlineBox = new();
    internal Ellipse ServerDot = new();
    internal TextBlock OnlineChip = new();
    internal Ellipse HeaderPingDot = new();
    internal TextBlock HeaderPing = new();
    /// <summary>
    /// This orb and the three window buttons below are TextBlocks, which have no Click event. Their
    /// actions run on MouseLeftButtonDown, which is on press, not on release as a Button would.
    /// </summary>
    private readonly TextBlock ThemeOrb = new();
    private readonly TextBlock MinimiseButton = new();
    private readonly TextBlock MaximiseButton = new();
    private readonly TextBlock CloseButton = new();
    internal Ellipse StatusDot = new();
    internal TextBlock StatusText = new();
    internal TextBlock ProUntilText = new();
    internal Menu MainMenu = new();
    private readonly MenuItem MenuRoot = new();
    /// <summary>
    /// Holds eleven null slots until InitializeComponent fills each with a new MenuItem wired to
    /// SiteMenu_Click. The loop runs to Length, so changing this size changes how many items are
    /// made. Reading a slot earlier yields null.
    /// </summary>
    private readonly MenuItem[] SiteMenuItems = new MenuItem[11];
    private readonly MenuItem PickLogMenuItem = new();

    // Side navigation
    internal StackPanel SideNav = new();
    /// <summary>
    /// Fourteen null slots, filled and wired to Nav_Click by InitializeComponent. With NewsNav,
    /// fifteen buttons raise Nav_Click.
    /// </summary>
    private readonly Button[] NavButtons = new Button[14];
    /// <summary>
    /// Unlike the array buttons, these two each have their own handler rather than Nav_Click.
    /// </summary>
    private readonly Button GatheringNavButton = new();
    private readonly Button MapNavButton = new();
    internal Button NewsNav = new();

    // Hosted pages
    internal Grid PageAchievements = new();
    internal ContentControl AchievementPageHost = new();
    internal Grid PagePets = new();
    internal ContentControl PetPageHost = new();
    internal Grid PageHosted = new();
    internal ContentControl HostedPageContent = new();

    // Goals page
    internal Grid PageGoals = new();
    internal TextBlock GoalsPageTitle = new();
    internal TextBlock GoalsPageProgress = new();
    /// <summary>
    /// The Set, Challenge and Reset borders here share Goal_Set, Goal_Challenge and Goal_Reset with
    /// GoalSetButton, ChallengeButton and GoalResetButton on the home page. A press on either page
    /// therefore runs the same method.
    /// </summary>
    private readonly Border GoalsPageSet = new();
    internal Border GoalsPageChallenge = new();
    private readonly Border GoalsPageReset = new();
    internal ItemsControl GoalHistory = new();

    // Home page
    internal Grid PageHome = new();
    /// <summary>
    /// Both this button and the SessionName text start a rename through Rename_Click.
    /// </summary>
    private readonly Border RenameButton = new();
    internal StackPanel SessionNameDisplay = new();
    internal TextBlock HomeSessionName = new();
    /// <summary>
    /// An edit can end through a key press or through loss of keyboard focus. Both events can
    /// arrive for the same edit.
    /// </summary>
    internal TextBox SessionNameEdit = new();
    internal TextBlock HomeStatus = new();
    internal TextBlock CaptureWarning = new();
    internal Button HomeReportButton = new();
    internal ItemsControl Tiles = new();
    internal Border BlockLoot = new();
    internal Border LootExpandButton = new();
    internal TextBlock LootExpandGlyph = new();
    internal StackPanel LootHead = new();
    internal Border LootChip = new();
    internal TextBlock LootChipText = new();
    internal TextBlock LootSince = new();
    internal WrapPanel LootFacts = new();
    internal ScrollViewer LootScroll = new();
    /// <summary>
    /// SizeChanged fires after every layout pass that changes this grid's size, including the first
    /// time it is measured.
    /// </summary>
    internal Grid LootSources = new();
    internal ScrollViewer HomeSide = new();
    internal Border BlockTop = new();
    internal ItemsControl TopDrops = new();
    internal TextBlock TopDropsEmpty = new();
    internal Border BlockGoal = new();
    internal TextBlock GoalText = new();
    internal TextBlock GoalPercent = new();
    internal TextBlock GoalProgress = new();
    internal Border GoalTrack = new();
    internal Border GoalBar = new();
    internal ItemsControl GoalParts = new();
    private readonly Border GoalSetButton = new();
    internal Border ChallengeButton = new();
    internal TextBlock ChallengeText = new();
    private readonly Border GoalResetButton = new();
    internal Border BlockEvents = new();
    internal ItemsControl Events = new();
    internal Border BlockSession = new();
    internal TextBlock SessionName = new();
    internal TextBlock SessionWhere = new();
    /// <summary>
    /// Both overlay buttons share Overlay_Click, so the sender decides which overlay is meant.
    /// </summary>
    internal Border DpsOverlayButton = new();
    internal Border FarmOverlayButton = new();
    internal Border LockButton = new();
    internal TextBlock LockText = new();
    internal Border StartButton = new();
    internal Border PauseButton = new();
    internal TextBlock PauseGlyph = new();
    internal Border StopButton = new();
    internal Border ChestButton = new();
    internal TextBlock ChestText = new();

    // Drops page
    internal Grid PageDrops = new();
    /// <summary>
    /// TextChanged fires on every keystroke and also when Text is set from code.
    /// </summary>
    internal TextBox SearchInput = new();
    internal Border NamedBar = new();
    internal ItemsControl Found = new();
    internal TextBlock ChosenText = new();
    private readonly Border PinButton = new();
    internal ItemsControl Pinned = new();
    internal Border TabOwn = new();
    internal TextBlock TabOwnText = new();
    internal Border TabWorld = new();
    internal TextBlock TabWorldText = new();
    internal ItemsControl Qualities = new();
    internal ItemsControl DropList = new();

    // History page
    internal Grid PageHistory = new();
    internal TextBlock HistoryHint = new();
    internal TextBlock HistoryTotals = new();
    private readonly Border ExportButton = new();
    internal ItemsControl HistoryList = new();

    // Details page
    internal Grid PageDetails = new();
    internal TextBlock DetailsTitle = new();
    internal TextBlock DetailsHint = new();
    internal ItemsControl DetailsTiles = new();
    internal ItemsControl DetailsDrops = new();
    internal ItemsControl DetailsKills = new();
    internal ItemsControl DetailsUsed = new();
    internal TextBlock LuckText = new();
    internal ItemsControl DetailsLuck = new();

    // Settings page
    internal Grid PageSettings = new();
    internal TextBlock SettingsSearchHint = new();
    internal TextBox SettingsSearch = new();
    internal StackPanel SettingsNav = new();
    /// <summary>
    /// Six null slots, filled with RadioButtons by InitializeComponent. Only Checked is wired, so
    /// the handler hears about the tab being selected, and the tab being unchecked raises nothing.
    /// </summary>
    private readonly RadioButton[] SettingsNavTabs = new RadioButton[6];
    internal ScrollViewer SettingsScroll = new();
    internal StackPanel SettingsCards = new();
    internal TextBlock SettingsNothing = new();
    internal Border ProCard = new();
    internal TextBlock ProStatus = new();
    internal Button ProActivate = new();
    internal TextBox ProKey = new();
    internal TextBlock ProHint = new();
    /// <summary>
    /// Shares ProBuy_Click with ProBuyButton on the Pro lock, just as ProTrial shares
    /// ProTrial_Click with ProTrialBar.
    /// </summary>
    internal Button ProBuySettings = new();
    internal Button ProTrial = new();
    internal TextBlock DpsExePath = new();
    /// <summary>
    /// DpsPickMissing on the DPS page also raises DpsChoose_Click.
    /// </summary>
    private readonly Button DpsChooseButton = new();
    internal ItemsControl LanguageList = new();
    internal ItemsControl ThemeList = new();
    internal ItemsControl BlockToggles = new();
    internal Border RankCard = new();
    /// <summary>
    /// Wired to Click, not to Checked or Unchecked. Click comes from the user toggling the box, so
    /// setting IsChecked in code does not reach the handler.
    /// </summary>
    internal CheckBox RankShowName = new();
    private readonly Button RankOpenButton = new();
    private readonly Button OverlaySettingsButton = new();
    /// <summary>
    /// ValueChanged fires for each step while the thumb is dragged, not once per drag.
    /// </summary>
    internal Slider OpacitySlider = new();
    internal TextBlock OpacityText = new();
    internal Slider ScaleSlider = new();
    internal TextBlock ScaleText = new();
    internal ItemsControl CardToggles = new();
    internal ItemsControl ElementToggles = new();
    /// <summary>
    /// This box and CubeSoundSetting send both Checked and Unchecked to SummarySetting_Changed.
    /// Unlike the Click-wired boxes, this handler also runs when IsChecked is set in code.
    /// </summary>
    internal CheckBox FarmSummarySetting = new();
    internal CheckBox CubeSoundSetting = new();
    internal ItemsControl HotkeyRows = new();
    private readonly Button HotkeysResetButton = new();
    internal TextBlock SettingsLogPath = new();
    private readonly Border PickLogButton = new();
    private readonly Border ResetSessionButton = new();
    private readonly Border ResetCardsButton = new();
    internal TextBlock SettingsSaid = new();
    private readonly Border ObsButton = new();
    internal TextBlock ObsText = new();
    private readonly Border ObsCopyButton = new();
    internal TextBlock ObsAddress = new();
    internal ItemsControl SettingsFigures = new();
    /// <summary>
    /// The eight event checkboxes and EvSound all go to EvSetting_Click. The ComboBox's
    /// SelectionChanged can use that same method because SelectionChangedEventArgs derives from
    /// RoutedEventArgs.
    /// </summary>
    internal CheckBox EvShugo = new();
    internal CheckBox EvRift = new();
    internal CheckBox EvRaid = new();
    internal CheckBox EvWorldBoss = new();
    internal CheckBox EvArtifact = new();
    internal CheckBox EvShop = new();
    internal WrapPanel EvLeads = new();
    internal CheckBox EvAtStart = new();
    internal CheckBox EvOnlyGame = new();
    internal ComboBox EvSound = new();
    /// <summary>
    /// Volume has its own ValueChanged handler, EvVolume_Changed, rather than EvSetting_Click.
    /// </summary>
    internal Slider EvVolume = new();
    private readonly Button EvTestButton = new();
    internal StackPanel EvGroupVolumes = new();
    internal StackPanel EvCustom = new();
    internal CheckBox AetherAlertsToggle = new();
    /// <summary>
    /// Only LostFocus is wired, so the threshold is handled when focus leaves the box, not while
    /// the user types.
    /// </summary>
    internal TextBox AetherThresholdBox = new();
    internal ComboBox AetherSound = new();
    internal CheckBox ShareBossTimersToggle = new();
    internal Button DiscordTestButton = new();
    /// <summary>
    /// Wired to both TextChanged and LostFocus, so each keystroke and each exit from the box reach
    /// a handler.
    /// </summary>
    internal TextBox DiscordWebhookBox = new();
    internal TextBlock DiscordStatus = new();
    /// <summary>
    /// The six Discord checkboxes share DiscordSetting_Click through Click, so code that sets them
    /// does not trigger it.
    /// </summary>
    internal CheckBox DiscordShowNames = new();
    internal CheckBox DiscordBoss = new();
    internal CheckBox DiscordDrop = new();
    internal CheckBox DiscordCube = new();
    internal CheckBox DiscordRecord = new();
    internal CheckBox DiscordPet = new();

    // Craft page
    internal Grid PageCraft = new();
    internal TextBox CraftInput = new();
    internal ItemsControl CraftCounts = new();
    internal ItemsControl CraftFound = new();
    internal TextBlock CraftTitle = new();
    internal Border CraftBack = new();
    internal TextBlock CraftRecipe = new();
    internal ItemsControl CraftTree = new();
    internal TextBlock CraftCost = new();
    internal ItemsControl CraftShopping = new();
    private readonly Border CraftGoalButton = new();

    // Smart search page
    internal Grid PageSmart = new();
    internal TextBox SmartInput = new();
    internal ItemsControl SmartItems = new();
    internal TextBlock SmartWhoTitle = new();
    internal ItemsControl SmartWho = new();
    internal TextBlock SmartNpcTitle = new();
    internal TextBlock SmartNpcText = new();
    /// <summary>
    /// A Canvas places its children at fixed coordinates and does not rescale them. SmartMap_Sized
    /// is raised on each resize.
    /// </summary>
    internal Canvas SmartMap = new();
    private readonly Border SmartGoalButton = new();
    private readonly Border SmartMarksButton = new();

    // Marks page
    internal Grid PageMarks = new();
    internal ComboBox MarkZone = new();
    internal TextBox MarkSearch = new();
    internal ItemsControl MarkList = new();
    internal TextBlock MarkTitle = new();
    /// <summary>
    /// Resizing raises MarkMap_Sized, in the same way as SmartMap.
    /// </summary>
    internal Canvas MarkMap = new();
    internal ItemsControl MarkPacks = new();
    internal TextBlock MarkCopied = new();

    // PvP page
    internal Grid PagePvp = new();
    internal ItemsControl PvpTiles = new();
    internal TextBlock PartyList = new();
    internal TextBox PartyInput = new();
    private readonly Border PartyAddButton = new();
    private readonly Border PartyClearButton = new();
    internal ItemsControl PvpLog = new();

    // DPS page
    internal Grid PageDps = new();
    internal DpsTab DpsView = new();
    internal Button DpsPickMissing = new();

    // Cubes page
    internal Grid PageCubes = new();
    internal Grid CubeFinderCard = new();
    internal System.Windows.Shapes.Path CubeFinderArrow = new();
    /// <summary>
    /// A RotateTransform turns its target by Angle degrees clockwise about CenterX and CenterY.
    /// </summary>
    internal RotateTransform CubeFinderArrowRotation = new();
    internal TextBlock CubeFinderName = new();
    internal TextBlock CubeFinderState = new();
    internal TextBlock CubeFinderDistance = new();
    internal CubeHeightIndicator CubeFinderHeight = new();
    internal TextBlock CubeFinderEmpty = new();
    internal Button CubeFinderMap = new();
    internal CheckBox CubesAccept = new();
    internal CheckBox CubesSound = new();
    /// <summary>
    /// ValueChanged fires for each step, while PreviewMouseLeftButtonUp fires once when the button
    /// is released. The preview event tunnels through the slider before its thumb handles the
    /// release, so the slider still sees it after a drag.
    /// </summary>
    internal Slider CubesVolume = new();
    internal TextBlock CubesVolumeText = new();
    internal CheckBox CubesArrow = new();
    internal TextBlock CubesStatus = new();
    internal StackPanel CubesResults = new();
    internal TextBlock CubesEmpty = new();
    internal StackPanel CubesList = new();
    private readonly Button ClearCubesButton = new();

    // Quests page
    internal ScrollViewer PageQuests = new();
    internal TextBlock QuestsTitle = new();
    internal Button QuestsBack = new();
    internal Button QuestsForward = new();
    internal Button QuestsLive = new();
    internal TextBlock QuestsStatus = new();
    internal TextBlock QuestsName = new();
    internal TextBlock QuestsObjective = new();
    internal TextBlock QuestsRegion = new();
    internal Border QuestsNoteBox = new();
    internal TextBlock QuestsNote = new();
    internal TextBlock QuestsNext = new();
    internal StackPanel QuestsEditor = new();
    internal TextBox QuestsEditText = new();
    private readonly Button QuestsSaveButton = new();
    private readonly Button QuestsCancelButton = new();
    private readonly Button QuestsRestoreButton = new();
    internal Button QuestsEdit = new();
    /// <summary>
    /// Both Checked and Unchecked go to QuestsEnabled_Changed, including when IsChecked is set in
    /// code.
    /// </summary>
    internal CheckBox QuestsEnabled = new();
    internal ComboBox QuestsRace = new();
    internal TextBlock QuestsArea = new();
    private readonly Button QuestsCalibrateButton = new();
    internal TextBlock QuestsCatalog = new();
    internal StackPanel QuestsHistory = new();
    internal ComboBox QuestsRouteList = new();
    internal StackPanel QuestsRouteSteps = new();
    internal TextBlock QuestsCredit = new();

    // Events page
    internal ScrollViewer PageEvents = new();
    internal TextBlock EvCharName = new();
    internal TextBlock EvCharWhere = new();
    internal TextBlock EvCharHint = new();
    internal TextBlock EvKinah = new();
    internal TextBlock EvEngraved = new();
    internal TextBlock EvTotal = new();
    internal Border EvNextCard = new();
    internal Border EvNextBar = new();
    internal TextBlock EvNextName = new();
    internal TextBlock EvNextSub = new();
    internal TextBlock EvNextCount = new();
    internal TextBlock EvNextAt = new();
    private readonly Button FieldBossesButton = new();
    internal CheckBox EvTabAlert = new();
    internal WrapPanel EvTabs = new();
    /// <summary>
    /// Seven null slots, turned into RadioButtons by InitializeComponent, and only their Checked
    /// events reach EvTab_Checked.
    /// </summary>
    private readonly RadioButton[] EvTabButtons = new RadioButton[7];
    internal ItemsControl EvList = new();
    /// <summary>
    /// This link reacts on MouseLeftButtonUp, which is on release, unlike the press-driven borders
    /// and TextBlocks elsewhere.
    /// </summary>
    private readonly TextBlock EvOpenAlertsLink = new();

    // Buy page
    internal ScrollViewer PageBuy = new();
    internal Border BuyPausedNote = new();
    internal UniformGrid BuyCards = new();

    // News page
    internal ScrollViewer PageNews = new();
    internal Border NewsUpdate = new();
    private readonly Button NewsDownloadButton = new();
    internal TextBlock NewsUpdateText = new();
    internal ItemsControl NewsList = new();

    // Pro lock
    internal Border ProLock = new();
    /// <summary>
    /// Shares ProTrial_Click with the ProTrial button in settings.
    /// </summary>
    internal Button ProTrialBar = new();
    internal Button ProEnterKeyButton = new();
    internal Button ProBuyButton = new();
    internal Button ProLockClose = new();
    internal TextBlock ProLockTitle = new();
    internal TextBlock ProLockText = new();

    // Duel page
    internal ScrollViewer PageSoon = new();
    internal Border DuelSetupCard = new();
    internal TextBox DuelNameInput = new();
    internal TextBox DuelTitleInput = new();
    internal Button DuelGoalButton = new();
    internal TextBlock DuelGoalText = new();
    internal Button DuelCreateButton = new();
    internal TextBox DuelJoinKey = new();
    private readonly Button DuelJoinButton = new();
    internal Border DuelRoomCard = new();
    internal TextBlock DuelRoomTitle = new();
    internal TextBlock DuelRoomGoal = new();
    internal TextBlock DuelRoomKey = new();
    internal TextBlock DuelStatus = new();
    internal Button DuelReadyButton = new();
    private readonly Button DuelLeaveButton = new();
    internal TextBlock DuelYou = new();
    internal ProgressBar DuelYouBar = new();
    internal TextBlock DuelRival = new();
    internal ProgressBar DuelRivalBar = new();
    internal Border DuelResultCard = new();
    internal TextBlock DuelResultText = new();
    private readonly Button DuelCopyButton = new();

    // Footer and update toast
    private readonly TextBlock FooterLink = new();
    private readonly TextBlock MirrorLink = new();
    /// <summary>
    /// Besides Telegram_Click on press, MouseEnter and MouseLeave go to their own handlers, so the
    /// link reacts when the pointer enters or leaves it.
    /// </summary>
    internal Border TelegramLink = new();
    internal Border TelegramIcon = new();
    internal Border DiscordLink = new();
    internal ContentControl DiscordIconHost = new();
    internal TextBlock VersionText = new();
    internal Border UpdateToast = new();
    /// <summary>
    /// This close control is a TextBlock, so it acts on mouse press, while the two toast buttons
    /// beside it use Click.
    /// </summary>
    private readonly TextBlock UpdateCloseButton = new();
    internal TextBlock UpdateToastText = new();
    private readonly Button UpdateDownloadButton = new();
    private readonly Button UpdateNewsButton = new();

    /// <summary>
    /// Must run once, before anything reads the four control arrays. Each run adds one more
    /// subscription to every named control, so a second call makes each handler fire twice per
    /// event. A second call also replaces every array slot with a fresh control.
    /// </summary>
    private void InitializeComponent()
    {
        // Header
        this.TitleBar.MouseLeftButtonDown += this.Window_Drag;
        this.Brand.MouseLeftButtonDown += this.Brand_Click;
        this.FarmOverlaySwitch.Checked += this.OverlaySwitch_Changed;
        this.FarmOverlaySwitch.Unchecked += this.OverlaySwitch_Changed;
        this.DpsOverlaySwitch.Checked += this.OverlaySwitch_Changed;
        this.DpsOverlaySwitch.Unchecked += this.OverlaySwitch_Changed;
        this.OnlineBox.MouseLeftButtonDown += this.OnlineChip_Click;
        this.ThemeOrb.MouseLeftButtonDown += this.ThemeOrb_Click;
        this.MinimiseButton.MouseLeftButtonDown += this.Minimise_Click;
        this.MaximiseButton.MouseLeftButtonDown += this.Maximise_Click;
        this.CloseButton.MouseLeftButtonDown += this.Close_Click;
        this.MenuRoot.Click += this.Menu_Click;
        for (var i = 0; i < this.SiteMenuItems.Length; i++)
        {
            this.SiteMenuItems[i] = new MenuItem();
            this.SiteMenuItems[i].Click += this.SiteMenu_Click;
        }
        this.PickLogMenuItem.Click += this.PickLog_MenuClick;

        // Side navigation
        for (var i = 0; i < this.NavButtons.Length; i++)
        {
            this.NavButtons[i] = new Button();
            this.NavButtons[i].Click += this.Nav_Click;
        }
        this.GatheringNavButton.Click += this.Gathering_MenuClick;
        this.MapNavButton.Click += this.Map_MenuClick;
        this.NewsNav.Click += this.Nav_Click;

        // Goals page
        this.GoalsPageSet.MouseLeftButtonDown += this.Goal_Set;
        this.GoalsPageChallenge.MouseLeftButtonDown += this.Goal_Challenge;
        this.GoalsPageReset.MouseLeftButtonDown += this.Goal_Reset;

        // Home page
        this.RenameButton.MouseLeftButtonDown += this.Rename_Click;
        this.SessionNameEdit.KeyDown += this.SessionNameEdit_KeyDown;
        this.SessionNameEdit.LostKeyboardFocus += this.SessionNameEdit_LostFocus;
        this.HomeReportButton.Click += this.FarmReport_Click;
        this.LootExpandButton.MouseLeftButtonDown += this.LootExpand_Click;
        this.LootSources.SizeChanged += this.LootSources_SizeChanged;
        this.GoalSetButton.MouseLeftButtonDown += this.Goal_Set;
        this.ChallengeButton.MouseLeftButtonDown += this.Goal_Challenge;
        this.GoalResetButton.MouseLeftButtonDown += this.Goal_Reset;
        this.SessionName.MouseLeftButtonDown += this.Rename_Click;
        this.DpsOverlayButton.MouseLeftButtonDown += this.Overlay_Click;
        this.FarmOverlayButton.MouseLeftButtonDown += this.Overlay_Click;
        this.LockButton.MouseLeftButtonDown += this.Lock_Click;
        this.StartButton.MouseLeftButtonDown += this.Start_Click;
        this.PauseButton.MouseLeftButtonDown += this.Pause_Click;
        this.StopButton.MouseLeftButtonDown += this.Stop_Click;
        this.ChestButton.MouseLeftButtonDown += this.Chest_Click;

        // Drops page
        this.SearchInput.TextChanged += this.Search_Changed;
        this.NamedBar.MouseLeftButtonDown += this.Named_Click;
        this.ChosenText.MouseLeftButtonDown += this.Chosen_Click;
        this.PinButton.MouseLeftButtonDown += this.Pin_Click;
        this.TabOwn.MouseLeftButtonDown += this.TabOwn_Click;
        this.TabWorld.MouseLeftButtonDown += this.TabWorld_Click;

        // History page
        this.ExportButton.MouseLeftButtonDown += this.Export_Click;

        // Settings page
        this.SettingsSearch.TextChanged += this.SettingsSearch_Changed;
        for (var i = 0; i < this.SettingsNavTabs.Length; i++)
        {
            this.SettingsNavTabs[i] = new RadioButton();
            this.SettingsNavTabs[i].Checked += this.SettingsNav_Checked;
        }
        this.ProActivate.Click += this.ProActivate_Click;
        this.ProBuySettings.Click += this.ProBuy_Click;
        this.ProTrial.Click += this.ProTrial_Click;
        this.DpsChooseButton.Click += this.DpsChoose_Click;
        this.RankShowName.Click += this.RankShowName_Click;
        this.RankOpenButton.Click += this.RankOpen_Click;
        this.OverlaySettingsButton.Click += this.OverlaySettings_Click;
        this.OpacitySlider.ValueChanged += this.Opacity_Changed;
        this.ScaleSlider.ValueChanged += this.Scale_Changed;
        this.FarmSummarySetting.Checked += this.SummarySetting_Changed;
        this.FarmSummarySetting.Unchecked += this.SummarySetting_Changed;
        this.CubeSoundSetting.Checked += this.SummarySetting_Changed;
        this.CubeSoundSetting.Unchecked += this.SummarySetting_Changed;
        this.HotkeysResetButton.Click += this.Hotkeys_Reset;
        this.PickLogButton.MouseLeftButtonDown += this.PickLog_Click;
        this.ResetSessionButton.MouseLeftButtonDown += this.ResetSession_Click;
        this.ResetCardsButton.MouseLeftButtonDown += this.ResetCards_Click;
        this.ObsButton.MouseLeftButtonDown += this.Obs_Click;
        this.ObsCopyButton.MouseLeftButtonDown += this.ObsCopy_Click;
        this.EvShugo.Click += this.EvSetting_Click;
        this.EvRift.Click += this.EvSetting_Click;
        this.EvRaid.Click += this.EvSetting_Click;
        this.EvWorldBoss.Click += this.EvSetting_Click;
        this.EvArtifact.Click += this.EvSetting_Click;
        this.EvShop.Click += this.EvSetting_Click;
        this.EvAtStart.Click += this.EvSetting_Click;
        this.EvOnlyGame.Click += this.EvSetting_Click;
        this.EvSound.SelectionChanged += this.EvSetting_Click;
        this.EvVolume.ValueChanged += this.EvVolume_Changed;
        this.EvTestButton.Click += this.EvTest_Click;
        this.AetherAlertsToggle.Click += this.AetherSettings_Click;
        this.AetherThresholdBox.LostFocus += this.AetherThreshold_Changed;
        this.AetherSound.SelectionChanged += this.AetherSound_Changed;
        this.ShareBossTimersToggle.Click += this.ShareBossTimers_Click;
        this.DiscordTestButton.Click += this.DiscordTest_Click;
        this.DiscordWebhookBox.TextChanged += this.DiscordWebhook_Changed;
        this.DiscordWebhookBox.LostFocus += this.DiscordWebhook_LostFocus;
        this.DiscordShowNames.Click += this.DiscordSetting_Click;
        this.DiscordBoss.Click += this.DiscordSetting_Click;
        this.DiscordDrop.Click += this.DiscordSetting_Click;
        this.DiscordCube.Click += this.DiscordSetting_Click;
        this.DiscordRecord.Click += this.DiscordSetting_Click;
        this.DiscordPet.Click += this.DiscordSetting_Click;

        // Craft page
        this.CraftInput.TextChanged += this.Craft_Changed;
        this.CraftBack.MouseLeftButtonDown += this.CraftBack_Click;
        this.CraftGoalButton.MouseLeftButtonDown += this.CraftGoal_Click;

        // Smart search page
        this.SmartInput.TextChanged += this.Smart_Changed;
        this.SmartMap.SizeChanged += this.SmartMap_Sized;
        this.SmartGoalButton.MouseLeftButtonDown += this.SmartGoal_Click;
        this.SmartMarksButton.MouseLeftButtonDown += this.SmartMarks_Click;

        // Marks page
        this.MarkZone.SelectionChanged += this.MarkZone_Changed;
        this.MarkSearch.TextChanged += this.MarkSearch_Changed;
        this.MarkMap.SizeChanged += this.MarkMap_Sized;

        // PvP page
        this.PartyAddButton.MouseLeftButtonDown += this.Party_Add;
        this.PartyClearButton.MouseLeftButtonDown += this.Party_Clear;

        // DPS page
        this.DpsPickMissing.Click += this.DpsChoose_Click;

        // Cubes page
        this.CubesAccept.Checked += this.CubesAccept_Changed;
        this.CubesAccept.Unchecked += this.CubesAccept_Changed;
        this.CubesSound.Checked += this.CubesSound_Changed;
        this.CubesSound.Unchecked += this.CubesSound_Changed;
        this.CubesVolume.ValueChanged += this.CubesVolume_Changed;
        this.CubesVolume.PreviewMouseLeftButtonUp += this.CubesVolume_Test;
        this.CubesArrow.Checked += this.CubesArrow_Changed;
        this.CubesArrow.Unchecked += this.CubesArrow_Changed;
        this.ClearCubesButton.Click += this.ClearCubes_Click;

        // Quests page
        this.QuestsBack.Click += this.QuestsBack_Click;
        this.QuestsForward.Click += this.QuestsForward_Click;
        this.QuestsLive.Click += this.QuestsLive_Click;
        this.QuestsSaveButton.Click += this.QuestsSave_Click;
        this.QuestsCancelButton.Click += this.QuestsCancel_Click;
        this.QuestsRestoreButton.Click += this.QuestsRestore_Click;
        this.QuestsEdit.Click += this.QuestsEdit_Click;
        this.QuestsEnabled.Checked += this.QuestsEnabled_Changed;
        this.QuestsEnabled.Unchecked += this.QuestsEnabled_Changed;
        this.QuestsRace.SelectionChanged += this.QuestsRace_Changed;
        this.QuestsCalibrateButton.Click += this.QuestsCalibrate_Click;
        this.QuestsRouteList.SelectionChanged += this.QuestsRouteList_Changed;

        // Events page
        this.FieldBossesButton.Click += this.FieldBosses_Click;
        this.EvTabAlert.Click += this.EvTabAlert_Click;
        for (var i = 0; i < this.EvTabButtons.Length; i++)
        {
            this.EvTabButtons[i] = new RadioButton();
            this.EvTabButtons[i].Checked += this.EvTab_Checked;
        }
        this.EvOpenAlertsLink.MouseLeftButtonUp += this.EvOpenAlerts_Click;

        // News page
        this.NewsDownloadButton.Click += this.NewsDownload_Click;

        // Pro lock
        this.ProTrialBar.Click += this.ProTrial_Click;
        this.ProEnterKeyButton.Click += this.ProEnterKey_Click;
        this.ProBuyButton.Click += this.ProBuy_Click;
        this.ProLockClose.Click += this.ProLockClose_Click;

        // Duel page
        this.DuelGoalButton.Click += this.DuelGoal_Click;
        this.DuelCreateButton.Click += this.DuelCreate_Click;
        this.DuelJoinButton.Click += this.DuelJoin_Click;
        this.DuelReadyButton.Click += this.DuelReady_Click;
        this.DuelLeaveButton.Click += this.DuelLeave_Click;
        this.DuelCopyButton.Click += this.DuelCopy_Click;

        // Footer and update toast
        this.FooterLink.MouseLeftButtonDown += this.Footer_Click;
        this.MirrorLink.MouseLeftButtonDown += this.Mirror_Click;
        this.TelegramLink.MouseLeftButtonDown += this.Telegram_Click;
        this.TelegramLink.MouseEnter += this.TelegramLink_MouseEnter;
        this.TelegramLink.MouseLeave += this.TelegramLink_MouseLeave;
        this.DiscordLink.MouseLeftButtonDown += this.Discord_Click;
        this.UpdateCloseButton.MouseLeftButtonDown += this.UpdateClose_Click;
        this.UpdateDownloadButton.Click += this.UpdateDownload_Click;
        this.UpdateNewsButton.Click += this.UpdateNews_Click;
    }
}
