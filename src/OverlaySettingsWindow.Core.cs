/*
 * Hosts the overlay settings window. Open keeps a single instance, and Show switches sections by
 * clearing the shared row pane and bindings, checking the nav item and calling Build. Build lays
 * out the section's rows with helpers such as Switch, Slider and Choice, each given a getter and a
 * setter on the config. Writes go through Changed, and SettingsChanged tells the overlays to
 * redraw. Snapshots taken at open time are what Cancel restores. The static test entry points
 * build windows over a separate config, and the self-test checks that both preview modes are
 * rendered by a hidden overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AionDropTracker.Services;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

/// <summary>
/// The core the section files share: opening the window, the section switch, the preview pane
/// and the state every part reads.
/// </summary>
internal sealed partial class OverlaySettingsWindow
{
    /// <summary>
    /// Raised after a settings change is saved, so the overlays redraw with the new values.
    /// </summary>
    internal static event Action? SettingsChanged;
    /// <summary>
    /// The character whose profile was applied last; ApplyProfileFor skips it.
    /// </summary>
    private static string? _appliedFor;
    /// <summary>
    /// The open settings window; a second Open brings it to the front instead of opening another.
    /// </summary>
    private static OverlaySettingsWindow? _open;

    /// <summary>
    /// The shared config every section reads and writes; the getters and setters passed to the row
    /// helpers all go through it.
    /// </summary>
    private readonly AppearanceConfig _config;
    /// <summary>
    /// May be null: the render check and the self-test construct the window with null! for the
    /// icons.
    /// </summary>
    private readonly Icons? _icons;
    /// <summary>
    /// The overlay the window was opened from; null when opened from the main window.
    /// </summary>
    private OverlayWindow? _ownerOverlay;
    /// <summary>
    /// O and M are read through _config on every access, so they always follow whatever Overlay and
    /// Meter objects the config currently holds.
    /// </summary>
    private OverlaySettings O => _config.Overlay;
    private MeterSettings M => O.Meter;
    /// <summary>
    /// The trimmed text of the search box; empty shows the chosen section.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// The preview pane beside the section column; UpdatePreviewBox sets its width from the layout
    /// mode.
    /// </summary>
    private readonly Border _previewBox;
    /// <summary>
    /// _previewIdle picks the idle preview over the fight preview; SetPreviewIdle changes it and
    /// redraws at once.
    /// </summary>
    private bool _previewIdle, _previewAway;
    /// <summary>
    /// A hidden overlay that renders the preview image; closed with the window.
    /// </summary>
    private OverlayWindow? _actualPreview;
    // Snapshots taken when the window opens, restored by Cancel.
    private readonly string _snapshot, _alertsSnapshot, _runsSnapshot, _assistSnapshot;
    private readonly bool _cubeSound;
    private readonly Panel _footerActions;
    /// <summary>
    /// When true, Refresh keeps only skills that already have an entry in AS.Skills.
    /// </summary>
    private bool _assistOnlyChosen;
    /// <summary>
    /// The skill-card grid of the assist skills tab, refilled in place by Refresh.
    /// </summary>
    private UniformGrid? _assistGrid;

    /// <summary>Opens the settings window, or activates it when it is already open.</summary>
    internal static void Open(AppearanceConfig config, Icons? icons, Window owner)
    {
        // A window is already open: it is brought back instead of a second one being created, so
        // the window stays a single instance.
        if (_open is { } open)
        {
            // A minimized window is restored first, so the activated window is actually visible.
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        // The cast gives null when the owner is not an overlay, for example when the main window
        // opens the settings. The null-forgiving icons! only silences the nullability check, so a
        // null still reaches the constructor.
        var window = new OverlaySettingsWindow(config, icons!) { _ownerOverlay = owner as OverlayWindow };
        // The constructor drew the first section without the overlay; drawn again, the name
        // effects and the preview use the detected character.
        if (window._ownerOverlay is not null) window.Show(window._section);
        // The slot is filled before Show, so an Open call that arrives while the window is showing
        // finds this window.
        _open = window;
        // The slot is cleared only if it still holds this window, so a late Closed event never
        // wipes out a different window held there.
        window.Closed += (_, _) => { if (ReferenceEquals(_open, window)) _open = null; };
        window.Show();
        window.Activate();
    }

    /// <summary>Tells the overlays that settings changed outside this window.</summary>
    internal static void NotifyChanged() => SettingsChanged?.Invoke();

    /// <summary>A settings window over the given config for the render check; the caller places and shows it.</summary>
    internal static Window RenderTestWindow(AppearanceConfig config)
        => new OverlaySettingsWindow(config, null!) { WindowStartupLocation = WindowStartupLocation.Manual, ShowActivated = false };

    /// <summary>Checks that the preview is the real overlay rendered in both preview modes; throws on a blank one.</summary>
    internal static async Task CleanupSettingsSelfTest()
    {
        var window = new OverlaySettingsWindow(new AppearanceConfig { Transient = true }, null!) { ShowActivated = false };
        try
        {
            window.Show();
            // Awaiting an empty action at ApplicationIdle lets the layout and rendering queued by
            // Show run first; checking earlier could find an empty preview.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            // Both modes are checked in turn: false is the fight preview, true the idle one.
            foreach (var idle in new[] { false, true })
            {
                window.SetPreviewIdle(idle);
                // The check fails when no hidden preview overlay exists, or when the first Image
                // in the preview pane has no bitmap source with positive width and height.
                if (window._actualPreview is null
                    || window._preview.Children.OfType<Image>().FirstOrDefault()?.Source is not BitmapSource { PixelWidth: > 0, PixelHeight: > 0 })
                    throw new Exception($"Settings preview is not the rendered overlay (idle={idle})");
            }
        }
        finally { window.Close(); }
        // This line runs only when both modes passed; a throw still closes the window through
        // finally and then propagates to the caller.
        Console.WriteLine("Settings preview PASSED: fight and idle previews are rendered by the overlay");
    }

    /// <summary>
    /// Shows one section: its title, its rows built afresh, its nav item checked and the preview
    /// redrawn.
    /// </summary>
    private void Show(string section)
    {
        // The old bindings and rows are dropped before the new section is built, so no binding
        // from the previous section stays attached.
        _section = section;
        _bindings.Clear();
        _rows.Children.Clear();
        // Nav buttons carry their section key in Uid; with no match, the title falls back to the
        // raw section key and the subtitle is empty.
        var item = _nav.Children.OfType<RadioButton>().FirstOrDefault(r => r.Uid == section);
        _title.Text = item?.Content as string ?? section;
        // The subtitle names the nav group the section belongs to: the last heading above its
        // item.
        _subtitle.Text = item is null ? "" : _nav.Children.Cast<UIElement>().TakeWhile(e => e != item).OfType<TextBlock>().LastOrDefault()?.Text ?? "";
        // Build appends to _rows, which was emptied above, so the pane holds only this section's
        // rows.
        Build(section);
        // Checking the item from code does not rebuild: Nav's handler sees the section shown.
        if (item is { IsChecked: not true }) item.IsChecked = true;
        // The preview is drawn last so it reflects the state of the section just built.
        DrawPreview();
    }

    /// <summary>Builds the rows of one section into the section pane.</summary>
    private void Build(string section)
    {
        // A section name that matches no case leaves the row pane empty apart from the title.
        switch (section)
        {
            case "general":
                // Autostart is passed as both getter and setter; each parameter's delegate type
                // picks the matching overload.
                Switch("osAutostart", "osAutostartD", Autostart, Autostart);
                Switch("osDpsShown", "osDpsShownD", GetDpsShown, SetDpsShown);
                Switch("osFarmShown", "osFarmShownD", GetFarmShown, SetFarmShown);
                Switch("osOrdinaryMode", "osOrdinaryModeD", GetOrdinaryMode, SetOrdinaryMode);
                break;
            case "profiles":
                Profiles();
                break;
            case "backup":
                Share();
                break;
            case "optimize":
                Switch("osSoftwareRendering", "osSoftwareRenderingD", GetSoftwareRendering, SetSoftwareRendering);
                Switch("osLowSpec", "osLowSpecD", GetLowSpec, SetLowSpec);
                // Slider takes the minimum, maximum, step, getter, setter and the unit shown after
                // the value: here 100 to 1000 ms in steps of 50.
                Slider("osRefreshMs", "osRefreshMsD", 100, 1000, 50, GetRefreshMs, SetRefreshMs, L("osMs"));
                break;
            case "character":
                Effects();
                // The colour swatches are the first eight hex values across all palettes, in
                // palette order.
                Swatches("osOwnColor", "osOwnColorD", Palettes.SelectMany(p => p.Colors).Select(c => c.Hex).Take(8).ToArray(), GetOwnColor, SetOwnColor);
                Switch("osOwnColorBar", "osOwnColorBarD", GetOwnColorBar, SetOwnColorBar);
                FontGallery();
                FontPicker();
                Heading("osIdleChips");
                Switch("osShowOwnClassIcon", "osShowOwnClassIconD", GetShowOwnClassIcon, SetShowOwnClassIcon);
                Switch("osShowOwnClass", "osShowOwnClassD", GetShowOwnClass, SetShowOwnClass);
                Switch("osShowServerLine", "osShowServerLineD", GetShowServerLine, SetShowServerLine);
                Switch("osShowPlayerCp", "osShowPlayerCpD", GetShowPlayerCp, SetShowPlayerCp);
                Switch("osShowAetherEnergy", "osShowAetherEnergyD", GetShowAetherEnergy, SetShowAetherEnergy);
                Switch("osShowNetworkBars", "osShowNetworkBarsD", GetShowNetworkBars, SetShowNetworkBars);
                Switch("osShowShugoKeys", "osShowShugoKeysD", GetShowShugoKeys, SetShowShugoKeys);
                Switch("osShowHiddenCubeKeys", "osShowHiddenCubeKeysD", GetShowHiddenCubeKeys, SetShowHiddenCubeKeys);
                Switch("osShowFieldBoss", "osShowFieldBossD", GetShowFieldBoss, SetShowFieldBoss);
                Switch("osShowRift", "osShowRiftD", GetShowRift, SetShowRift);
                Switch("osShowShugo", "osShowShugoD", GetShowShugo, SetShowShugo);
                break;
            case "panel":
                // Choice takes (key, label) pairs; the key is what the getter and setter exchange,
                // the label is only shown.
                Choice("osVisibility", "osVisibilityD", [("game", L("osVisGame")), ("always", L("osVisAlways"))], GetVisibilityMode, SetVisibilityMode);
                Switch("osInTaskbar", "osInTaskbarD", GetInTaskbar, SetInTaskbar);
                Switch("osLocked", "osLockedD", GetLocked, SetLocked);
                Switch("osGrowUp", "osGrowUpD", GetGrowUp, SetGrowUp);
                Switch("osResizeByDrag", "osResizeByDragD", GetResizeByDrag, SetResizeByDrag);
                Slider("osOpacity", "osOpacityD", 20, 100, 5, GetOpacity, SetOpacity, "%");
                Slider("osCombatOpacity", "osCombatOpacityD", 20, 100, 5, GetCombatOpacity, SetCombatOpacity, "%");
                // The pointer opacity only means something while fading is on, so the section is
                // rebuilt when the switch flips.
                Switch("osFadePointer", "osFadePointerD", () => O.FadeWhenPointerOutside, v => { O.FadeWhenPointerOutside = v; Dispatcher.BeginInvoke(new Action(() => Show(_section))); });
                // The pointer opacity slider appears only while fading is on. The switch above
                // rebuilds the section, so the slider is added or dropped as soon as it is
                // flipped.
                if (O.FadeWhenPointerOutside)
                    Slider("osPointerOpacity", "osPointerOpacityD", 0, 100, 5, () => O.PointerOutsideOpacity, v => O.PointerOutsideOpacity = (int)v, "%");
                Slider("osHideAfterIdle", "osHideAfterIdleD", 0, 600, 10, GetHideAfterIdleSeconds, SetHideAfterIdleSeconds, L("osSec"));
                Switch("osHideInBossFight", "osHideInBossFightD", GetHideInBossFight, SetHideInBossFight);
                break;
            case "size":
                Slider("osScale", "osScaleD", 50, 200, 5, GetScale, SetScale, "%");
                Slider("osWidth", "osWidthD", 280, 800, 10, GetMeterWidth, SetMeterWidth, " px");
                Slider("osRowHeight", "osRowHeightD", 16, 60, 1, GetRowHeight, SetRowHeight, " px");
                Slider("osFontSize", "osFontSizeD", 10, 30, 1, GetFontSize, SetFontSize, " px");
                Slider("osNameFontSize", "osNameFontSizeD", 10, 30, 1, GetNameFontSize, SetNameFontSize, " px");
                Slider("osIdleInfoFontSize", "osIdleInfoFontSizeD", 10, 24, 1, GetIdleInfoFontSize, SetIdleInfoFontSize, " px");
                // Font weights are stored as the strings "400" to "700", not as numbers.
                Choice("osFontWeight", "osFontWeightD", [("400", L("osFw_400")), ("500", L("osFw_500")), ("600", L("osFw_600")), ("700", L("osFw_700"))], GetFontWeight, SetFontWeight);
                Choice("osSmoothing", "osSmoothingD", [("soft", L("osSm_soft")), ("clear", L("osSm_clear")), ("sharp", L("osSm_sharp"))], GetSmoothing, SetSmoothing);
                break;
            case "colors":
                Palette();
                Switch("osClassColors", "osClassColorsD", GetClassColors, SetClassColors);
                ClassColors();
                Choice("osBarStyle", "osBarStyleD", [("gradient", L("osBs_gradient")), ("solid", L("osBs_solid")), ("glass", L("osBs_glass"))], GetBarStyle, SetBarStyle);
                Switch("osRoundedBars", "osRoundedBarsD", GetRoundedBars, SetRoundedBars);
                Switch("osBoldNumbers", "osBoldNumbersD", GetBoldNumbers, SetBoldNumbers);
                Slider("osGaugeOpacity", "osGaugeOpacityD", 0, 100, 5, GetGaugeOpacity, SetGaugeOpacity, "%");
                Slider("osIconOpacity", "osIconOpacityD", 20, 100, 5, GetIconOpacity, SetIconOpacity, "%");
                break;
            case "bossPanel":
                Switch("osShowBossPanel", "osShowBossPanelD", GetShowBossPanel, SetShowBossPanel);
                Switch("osBossIcon", "osBossIconD", GetBossIcon, SetBossIcon);
                Switch("osBossName", "osBossNameD", GetBossName, SetBossName);
                Switch("osShowHp", "osShowHpD", GetShowHp, SetShowHp);
                Switch("osBossHpNumbers", "osBossHpNumbersD", GetBossHpNumbers, SetBossHpNumbers);
                Switch("osBossHpPercent", "osBossHpPercentD", GetBossHpPercent, SetBossHpPercent);
                Slider("osBossBarHeight", "osBossBarHeightD", 4, 30, 1, GetBossBarHeight, SetBossBarHeight, " px");
                Switch("osBossFightTime", "osBossFightTimeD", GetBossFightTime, SetBossFightTime);
                Switch("bossHpWindowSetting", "bossHpWindowSettingD", GetBossHpWindow, SetBossHpWindow);
                break;
            case "data":
                Switch("osFightSummary", "osFightSummaryD", GetFightSummary, SetFightSummary);
                Switch("dpsPostStats", "dpsPostStatsD", GetPostFightStats, SetPostFightStats);
                Switch("dpsPostStatsOnlyMe", "dpsPostStatsOnlyMeD", GetPostStatsOnlyMe, SetPostStatsOnlyMe);
                Switch("dpsPostStatsFrontBack", "dpsPostStatsFrontBackD", GetPostStatsFrontBack, SetPostStatsFrontBack);
                Switch("dpsPostStatsPower", "dpsPostStatsPowerD", GetPostStatsPower, SetPostStatsPower);
                Switch("dpsPostStatsPerfect", "dpsPostStatsPerfectD", GetPostStatsPerfect, SetPostStatsPerfect);
                Switch("dpsPostStatsCrit", "dpsPostStatsCritD", GetPostStatsCrit, SetPostStatsCrit);
                Switch("dpsPostStatsParry", "dpsPostStatsParryD", GetPostStatsParry, SetPostStatsParry);
                Switch("timelineSetting", "timelineSettingD", GetBossTimelineEnabled, SetBossTimelineEnabled);
                Switch("timelineVoiceSetting", "timelineVoiceSettingD", GetBossTimelineVoice, SetBossTimelineVoice);
                // The minute caps are string keys, and "0" is the one shown as Off.
                Choice("osDummyCap", "osDummyCapD", [("0", L("osOff")), ("1", "1"), ("3", "3"), ("5", "5"), ("10", "10")], GetDummyCapMinutes, SetDummyCapMinutes);
                break;
            case "party":
                Switch("osHideOtherPlayers", "osHideOtherPlayersD", GetHideOtherPlayers, SetHideOtherPlayers);
                Switch("osPinOwnTop", "osPinOwnTopD", GetPinOwnTop, SetPinOwnTop);
                Choice("osNameMode", "osNameModeD", [("name", L("osNm_name")), ("class", L("osNm_class")), ("anon", L("osNm_anon")), ("hide", L("osNm_hide"))], GetNameMode, SetNameMode);
                Switch("osShowClassIcon", "osShowClassIconD", GetShowClassIcon, SetShowClassIcon);
                Switch("osShowPartyCp", "osShowPartyCpD", GetShowPartyCp, SetShowPartyCp);
                // An empty unit shows the number of rows alone, from 1 to 12.
                Slider("osDpsRows", "osDpsRowsD", 1, 12, 1, GetDpsRows, SetDpsRows, "");
                Switch("osGroupShare", "osGroupShareD", GetGroupShare, SetGroupShare);
                Switch("osShowHealerHps", "osShowHealerHpsD", GetShowHealerHps, SetShowHealerHps);
                Switch("osShowTotalHealing", "osShowTotalHealingD", GetShowTotalHealing, SetShowTotalHealing);
                break;
            case "other":
                Switch("osShowDps", "osShowDpsD", GetShowDps, SetShowDps);
                Switch("osShowShare", "osShowShareD", GetShowShare, SetShowShare);
                Switch("osShowDamage", "osShowDamageD", GetShowDamage, SetShowDamage);
                Switch("osShortNumbers", "osShortNumbersD", GetShortNumbers, SetShortNumbers);
                Choice("osContributionBase", "osContributionBaseD", [("hp", L("osCb_hp")), ("group", L("osCb_group"))], GetContributionBase, SetContributionBase);
                Choice("osBarScale", "osBarScaleD", [("top", L("osBsc_top")), ("share", L("osBsc_share"))], GetBarScale, SetBarScale);
                Switch("osClickDetails", "osClickDetailsD", GetClickDetails, SetClickDetails);
                Choice("osDetailsView", "osDetailsViewD", [("classic", L("osDv_classic")), ("new", L("osDv_new"))], GetDetailsView, SetDetailsView);
                Switch("osHoverTip", "osHoverTipD", GetHoverTip, SetHoverTip);
                break;
            case "combat":
                Choice("osCombatView", "osCombatViewD", [("off", L("osCv_off")), ("standard", L("osCv_standard")), ("always", L("osCv_always"))], GetCombatView, SetCombatView);
                Switch("osFightInfoAlways", "osFightInfoAlwaysD", GetFightInfoAlways, SetFightInfoAlways);
                Slider("osFightInfo", "osFightInfoD", 3, 60, 1, GetFightInfoSeconds, SetFightInfoSeconds, L("osSec"));
                break;
            case "farm":
                Switch("osDropPopup", "osDropPopupD", GetDropPopup, SetDropPopup);
                // The minimum popup value runs from 0 to 100000 in steps of 1000, with no unit.
                Slider("osDropMin", "osDropMinD", 0, 100000, 1000, GetDropPopupMinValue, SetDropPopupMinValue, "");
                Switch("osFarmSummary", "osFarmSummaryD", GetFarmSummary, SetFarmSummary);
                Choice("lootLayout", "lootLayoutD", [("rows", L("lootLayoutRows")), ("grid", L("lootLayoutGrid"))], GetLootLayout, SetLootLayout);
                Choice("lootGroup", "lootGroupD", [("source", L("lootGroupSource")), ("none", L("lootGroupNone"))], GetLootGroup, SetLootGroup);
                Switch("lootPerHour", "lootPerHourD", GetLootPerHour, SetLootPerHour);
                Switch("lootGatherOnly", "lootGatherOnlyD", GetLootGatherOnly, SetLootGatherOnly);
                break;
            case "runs":
                Runs();
                break;
            case "assist":
                AssistSection();
                break;
            case "pets":
                Switch("osShowPets", "osShowPetsD", GetShowPetsInOverlay, SetShowPetsInOverlay);
                Slider("osHidePetsAfter", "osHidePetsAfterD", 0, 60, 1, GetHidePetsAfterSeconds, SetHidePetsAfterSeconds, L("osSec"));
                break;
            case "blackMarket":
                Switch("bmListSetting", "bmListSettingD", GetBlackMarketList, SetBlackMarketList);
                // These two switches are given null! as their description key.
                Switch("bmHideMaxed", null!, GetBlackMarketHideMaxed, SetBlackMarketHideMaxed);
                Switch("bmHideOwned", null!, GetBlackMarketHideOwned, SetBlackMarketHideOwned);
                Switch("bmCardsSetting", "bmCardsSettingD", GetBlackMarketCards, SetBlackMarketCards);
                Slider("bmUiSize", "bmUiSizeD", 1, 5, 1, GetBlackMarketGameUi, SetBlackMarketGameUi, "");
                break;
            case "achievements":
                Switch("achOverlaySetting", "achOverlaySettingD", GetShowAchievementsInOverlay, SetShowAchievementsInOverlay);
                Switch("achShowPassesSetting", "achShowPassesSettingD", GetShowBattlePasses, SetShowBattlePasses);
                Switch("achAlertsSetting", "achAlertsSettingD", GetAchievementAlerts, SetAchievementAlerts);
                Switch("achPassAlertsSetting", "achPassAlertsSettingD", GetBattlePassAlerts, SetBattlePassAlerts);
                AchievementNotifyMode();
                break;
            case "cubes":
                Switch("ui180", "ui180D", GetCubesAccepted, SetCubesAccepted);
                Switch("ui181", "ui181D", GetCubeSound, SetCubeSound);
                Slider("uiCubeVolume", "uiCubeVolumeD", 0, 100, 5, GetCubeVolume, SetCubeVolume, "%");
                Switch("ui182", "ui182D", GetCubeArrow, SetCubeArrow);
                // The cube actions sit in their own wrap panel, added straight to the row pane
                // after the switches.
                var cubeActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
                // The test button calls the existing click handler directly, passing this window
                // and fresh event arguments.
                cubeActions.Children.Add(Small("▶ " + L("osCubeTest"), () => OnTestCubeSound(this, new RoutedEventArgs())));
                cubeActions.Children.Add(Small(L("osCubeClear"), () => OnClearCubeHistory(this, new RoutedEventArgs())));
                _rows.Children.Add(cubeActions);
                break;
            case "map":
                Switch("osMapWindow", "osMapWindowD", GetMapWindow, SetMapWindow);
                Switch("osMapLocked", "osMapLockedD", GetMapLocked, SetMapLocked);
                Switch("osMapHideUi", "osMapHideUiD", GetMapHideUi, SetMapHideUi);
                Slider("osMapWidth", "osMapWidthD", 200, 800, 10, GetMapWidth, SetMapWidth, " px");
                Slider("osMapHeight", "osMapHeightD", 200, 800, 10, GetMapHeight, SetMapHeight, " px");
                Switch("osMapAutoZoom", "osMapAutoZoomD", GetMapAutoZoom, SetMapAutoZoom);
                // Zoom runs from -5 to 5; negative values are allowed here, unlike the other
                // sliders.
                Slider("osMapZoom", "osMapZoomD", -5, 5, 1, GetMapZoom, SetMapZoom, "");
                Switch("osMapPointer", "osMapPointerD", GetMapPointer, SetMapPointer);
                Switch("osMapOverMenus", "osMapOverMenusD", GetMapOverMenus, SetMapOverMenus);
                Switch("osMapShowCubes", "osMapShowCubesD", GetMapShowCubes, SetMapShowCubes);
                Switch("osMapShowResources", "osMapShowResourcesD", GetMapShowResources, SetMapShowResources);
                Switch("osMapShowPets", "osMapShowPetsD", GetMapShowPets, SetMapShowPets);
                Switch("osMapNeededPets", "osMapNeededPetsD", GetMapNeededPets, SetMapNeededPets);
                Switch("osMapShowTeleports", "osMapShowTeleportsD", GetMapShowTeleports, SetMapShowTeleports);
                Switch("osMapShowVillages", "osMapShowVillagesD", GetMapShowVillages, SetMapShowVillages);
                Switch("osMapShowDungeons", "osMapShowDungeonsD", GetMapShowDungeons, SetMapShowDungeons);
                Switch("osMapChips", "osMapChipsD", GetMapChips, SetMapChips);
                Switch("osMapNearOnly", "osMapNearOnlyD", GetMapNearOnly, SetMapNearOnly);
                Slider("osMapNearRange", "osMapNearRangeD", 25, 300, 5, GetMapNearRange, SetMapNearRange, " m");
                break;
            case "alerts":
                Alerts();
                break;
            case "bosses":
                Bosses();
                break;
        }
    }

    /// <summary>
    /// The achievement notification mode: a plain drop-down row, in the combo order the overlay
    /// uses (all, important, pinned, claimable).
    /// </summary>
    private void AchievementNotifyMode()
    {
        // The order of modes must match the order of the labels added below, because a combo index
        // is used directly as an index into this array.
        string[] modes = ["all", "important", "pinned", "claimable"];
        var box = new ComboBox { Width = 250, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 8) };
        foreach (var key in new[] { "achNotifyAllShort", "achNotifyImportantShort", "achNotifyPinnedShort", "achNotifyClaimableShort" })
            box.Items.Add(L(key));
        // A stored mode missing from the list gives IndexOf -1, and Math.Max turns that into 0, so
        // the box shows "all".
        box.SelectedIndex = Math.Max(0, Array.IndexOf(modes, _config.Alerts.AchievementNotifyMode));
        box.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared; returning avoids indexing modes
            // with -1.
            if (box.SelectedIndex < 0) return;
            _config.Alerts.AchievementNotifyMode = modes[box.SelectedIndex];
            Changed();
        };
        // Order in the pane: the title and description row, then the box, then a separator from
        // Line.
        _rows.Children.Add(Text("achNotifyModeSetting", "achNotifyModeSettingD"));
        _rows.Children.Add(box);
        Line();
    }

    /// <summary>
    /// While a search is typed, any redraw shows the search results again instead of falling back
    /// to the chosen section.
    /// </summary>
    private void RefreshSearch()
    {
        if (_search.Length > 0) Search(_search);
        else Show(_section);
    }

    private void SetPreviewIdle(bool idle)
    {
        _previewIdle = idle;
        // The preview is redrawn at once, which lets the self-test check each mode right after the
        // call.
        DrawPreview();
    }

    /// <summary>
    /// One step widens or narrows the preview card by px pixels, between 50 % and 200 %; the label
    /// shows the zoom in percent.
    /// </summary>
    private void ScaleZoomPx(int px, TextBlock label)
    {
        // An unset Width is NaN, and NaN > 0 is false, so until the card has a width the meter
        // width is used.
        var width = _previewCard.Width > 0 ? _previewCard.Width : M.Width;
        // The step in pixels becomes a fraction of the width. For example, px 20 on a 400 px card
        // adds 0.05, taking zoom 1.0 to 1.05. Math.Max keeps a zero width from dividing by zero,
        // and Clamp holds the result between 0.5 and 2.0.
        _previewZoom = Math.Clamp(_previewZoom + px / Math.Max(1, width), 0.5, 2.0);
        // A LayoutTransform, unlike a render transform, makes the surrounding layout reserve the
        // scaled size.
        _previewCard.LayoutTransform = new ScaleTransform(_previewZoom, _previewZoom);
        // The "0%" format multiplies by 100, so 1.05 shows as "105%"; the invariant culture keeps
        // the format the same in every language.
        label.Text = _previewZoom.ToString("0%", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A window too narrow for the wide layout gets a slimmer preview pane, so the section column
    /// keeps room for its rows.
    /// </summary>
    private void UpdatePreviewBox() => _previewBox.Width = _previewWide ? 380 : 280;

    /// <summary>
    /// Runs once the window's content has rendered and hands straight to FadeIn with the same
    /// arguments.
    /// </summary>
    private void OnContentRendered(object? sender, EventArgs e) => FadeIn(sender, e);

    /// <summary>The footer names the setting just changed, found by the heading of its row.</summary>
    private void Note(FrameworkElement? changed)
    {
        // With no element, or no heading found for it, the footer shows the generic saved note
        // instead of naming a setting.
        var title = changed is null ? null : FindTitle(changed);
        _footerNote.Text = title is null ? L("osSavedNote") : L("osChangedNote", title);
    }

    /// <summary>
    /// The plain label overload uses the "Ink" brush key.
    /// </summary>
    private static TextBlock Label(string text, double size) => Label(text, size, "Ink");

    /// <summary>A feature pill of a skill card; the cards are redrawn after a write.</summary>
    private ToggleButton Pill(string key, bool on, Action<bool> set)
    {
        var pill = new ToggleButton { Content = L(key), IsChecked = on, Margin = new Thickness(6, 0, 0, 0) };
        // Style comes from the "Pill" resource by reference, so a theme change restyles the pill.
        pill.SetResourceReference(StyleProperty, "Pill");
        // On Click, IsChecked already holds the new state. The value is written first, then saved
        // through Changed, then the cards are refilled so every card shows the new state.
        pill.Click += (_, _) => { set(pill.IsChecked == true); Changed(); Refresh(); };
        return pill;
    }

    /// <summary>
    /// Refills the assist skill cards: the chosen class, only tracked skills when asked, and the
    /// search text in the skill name.
    /// </summary>
    private void Refresh()
    {
        // The grid exists only once the assist skills tab has been built; until then there is
        // nothing to refill.
        if (_assistGrid is null) return;
        // The cards are rebuilt from scratch rather than updated, so each SkillCard reads the
        // current state.
        _assistGrid.Children.Clear();
        // The filters run in order: class, then the tracked-only switch, then a case-insensitive
        // name match. An empty search keeps every skill.
        foreach (var skill in AssistData.ForClass(_assistClass)
                     .Where(s => !_assistOnlyChosen || AS.Skills.ContainsKey(s.Id))
                     .Where(s => _assistSearch.Length == 0 || s.Name.Contains(_assistSearch, StringComparison.OrdinalIgnoreCase)))
            _assistGrid.Children.Add(SkillCard(skill));
    }

    /// <summary>Renames the entries of the profile quick-switch picker after a profile was renamed.</summary>
    private void SettingsSpeed()
    {
        // Only items tagged with an index inside this list are renamed; tags out of range are left
        // as they are.
        var list = _config.OverlayProfiles;
        // Only combo boxes that sit directly inside a StackPanel directly in the row pane are
        // searched.
        foreach (var picker in _rows.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<ComboBox>()))
            foreach (var item in picker.Items.OfType<ComboBoxItem>())
                if (item.Tag is int i && i >= 0 && i < list.Count)
                    item.Content = $"P{i + 1} · {(list[i].Name.Length > 0 ? list[i].Name : L("osProfileN", i + 1))}" + (list[i].Character != null ? " (" + list[i].Character + ")" : "");
    }

    /// <summary>Commands other windows follow.</summary>
    private static class Command
    {
        /// <summary>Profile names changed: the overlays redraw what they show of them.</summary>
        internal static void RefreshSpeed() => SettingsChanged?.Invoke();
    }

    /// <summary>Opens the folder of the recorded alerts, one file per day.</summary>
    private static void OpenAlertHistory()
    {
        try
        {
            // The folder is created first, so the shell opens an empty folder rather than failing
            // on a missing path; this does nothing if the folder already exists.
            Directory.CreateDirectory(AlertHistory.Folder);
            // UseShellExecute opens the folder path in the system's file browser rather than
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(AlertHistory.Folder) { UseShellExecute = true });
        }
        catch { }
    }
}
