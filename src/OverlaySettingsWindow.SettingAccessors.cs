/*
 * Getter and setter pairs move values between the types the settings window works with (bool,
 * double and string) and the stored fields on O, M, AS, _config and _config.Alerts. Doubles are
 * cut to int or long where the stored field takes whole numbers, strings are parsed or mapped onto
 * flags, and two setters also depend on MainWindow.FarmEntitled. Most setters only assign. A few
 * also queue a rebuild of the current section through Show(_section), and the cube-history and
 * assist-recommendation methods call Changed() and then Show. One getter also writes, filling in a
 * default.
 */
using System;
using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

sealed partial class OverlaySettingsWindow : Window
{
    /// <summary>
    /// Storing the flag is not all this setter does: it also queues a rebuild of the section on
    /// display.
    /// </summary>
    void SetFightInfoAlways(bool v)
    {
        O.FightInfoAlways = v;
        // BeginInvoke queues Show(_section) on the window's dispatcher instead of calling it
        // inline. The rebuild then runs after this setter and its caller have returned, when
        // FightInfoAlways already holds the new value.
        Dispatcher.BeginInvoke(new Action(() => Show(_section)));
    }

    bool GetHideInBossFight() => O.HideInBossFight;
    void SetHideInBossFight(bool v) => O.HideInBossFight = v;

    bool GetClickDetails() => M.ClickDetails;
    void SetClickDetails(bool v) => M.ClickDetails = v;

    string GetDetailsView() => M.DetailsView;
    void SetDetailsView(string v) => M.DetailsView = v;

    bool GetOrdinaryMode() => O.OrdinaryMode;
    void SetOrdinaryMode(bool v) => O.OrdinaryMode = v;

    string GetDummyCapMinutes() => O.DummyCapMinutes.ToString();
    /// <summary>
    /// TryParse turns text that is not a whole number into 0. For example, "15" stores 15 and "-3"
    /// stores -3, while "abc" or "2.5" store 0.
    /// </summary>
    void SetDummyCapMinutes(string v) => O.DummyCapMinutes = int.TryParse(v, out var minutes) ? minutes : 0;

    bool GetFightSummary() => O.FightSummary;
    void SetFightSummary(bool v) => O.FightSummary = v;

    bool GetPostFightStats() => M.PostFightStats;
    void SetPostFightStats(bool v)
    {
        M.PostFightStats = v;
        // This uses the same deferred rebuild as SetFightInfoAlways, so the section redraws after
        // PostFightStats has been stored.
        Dispatcher.BeginInvoke(new Action(() => Show(_section)));
    }

    bool GetPostStatsOnlyMe() => M.PostStatsOnlyMe;
    void SetPostStatsOnlyMe(bool v) => M.PostStatsOnlyMe = v;

    bool GetPostStatsFrontBack() => M.PostStatsFrontBack;
    void SetPostStatsFrontBack(bool v) => M.PostStatsFrontBack = v;

    bool GetPostStatsPower() => M.PostStatsPower;
    void SetPostStatsPower(bool v) => M.PostStatsPower = v;

    bool GetPostStatsPerfect() => M.PostStatsPerfect;
    void SetPostStatsPerfect(bool v) => M.PostStatsPerfect = v;

    bool GetPostStatsCrit() => M.PostStatsCrit;
    void SetPostStatsCrit(bool v) => M.PostStatsCrit = v;

    bool GetPostStatsParry() => M.PostStatsParry;
    void SetPostStatsParry(bool v) => M.PostStatsParry = v;

    bool GetBossTimelineEnabled() => M.BossTimelineEnabled;
    void SetBossTimelineEnabled(bool v) => M.BossTimelineEnabled = v;

    bool GetBossTimelineVoice() => M.BossTimelineVoice;
    void SetBossTimelineVoice(bool v) => M.BossTimelineVoice = v;

    bool GetHoverTip() => M.HoverTip;
    void SetHoverTip(bool v) => M.HoverTip = v;

    double GetScale() => O.Scale;
    /// <summary>
    /// The cast truncates toward zero rather than rounding, so a slider value of 99.8 stores 99.
    /// Every setter below that casts to int cuts fractions the same way.
    /// </summary>
    void SetScale(double v) => O.Scale = (int)v;

    double GetMeterWidth() => M.Width;
    void SetMeterWidth(double v) => M.Width = (int)v;

    double GetRowHeight() => M.RowHeight;
    void SetRowHeight(double v) => M.RowHeight = (int)v;

    bool GetResizeByDrag() => M.ResizeByDrag;
    void SetResizeByDrag(bool v) => M.ResizeByDrag = v;

    /// <summary>
    /// Reads go through O.Showing with the key, while the setter writes the O.Shown entry under the
    /// same key. Both must use the identical string for a toggle to read back what it stored.
    /// </summary>
    bool GetDpsShown() => O.Showing("dps");
    void SetDpsShown(bool v) => O.Shown["dps"] = v;

    bool GetShowDamage() => M.ShowDamage;
    void SetShowDamage(bool v) => M.ShowDamage = v;

    bool GetShortNumbers() => M.ShortNumbers;
    void SetShortNumbers(bool v) => M.ShortNumbers = v;

    bool GetShowDps() => M.ShowDps;
    void SetShowDps(bool v) => M.ShowDps = v;

    bool GetShowShare() => M.ShowShare;
    void SetShowShare(bool v) => M.ShowShare = v;

    string GetContributionBase() => M.ContributionBase;
    void SetContributionBase(string v) => M.ContributionBase = v;

    bool GetGroupShare() => O.GroupShare;
    void SetGroupShare(bool v) => O.GroupShare = v;

    bool GetShowHealerHps() => O.ShowHealerHps;
    void SetShowHealerHps(bool v) => O.ShowHealerHps = v;

    bool GetShowTotalHealing() => O.ShowTotalHealing;
    void SetShowTotalHealing(bool v) => O.ShowTotalHealing = v;

    double GetFontSize() => M.FontSize;
    void SetFontSize(double v) => M.FontSize = v;

    double GetNameFontSize() => M.NameFontSize;
    void SetNameFontSize(double v) => M.NameFontSize = v;

    double GetIdleInfoFontSize() => O.IdleInfoFontSize;
    void SetIdleInfoFontSize(double v) => O.IdleInfoFontSize = v;

    /// <summary>
    /// The weight travels as text, so a stored 600 is handed out as "600".
    /// </summary>
    string GetFontWeight() => M.FontWeight.ToString();
    /// <summary>
    /// int.Parse throws a FormatException for text that is not a whole number and an
    /// OverflowException outside int range. SetDummyCapMinutes instead falls back to 0.
    /// </summary>
    void SetFontWeight(string v) => M.FontWeight = int.Parse(v);

    string GetSmoothing() => M.Smoothing;
    void SetSmoothing(string v) => M.Smoothing = v;

    bool GetClassColors() => M.ClassColors;
    void SetClassColors(bool v) => M.ClassColors = v;

    string GetOwnColor() => M.OwnColor;
    void SetOwnColor(string v) => M.OwnColor = v;

    bool GetOwnColorBar() => M.OwnColorBar;
    void SetOwnColorBar(bool v) => M.OwnColorBar = v;

    double GetGaugeOpacity() => M.GaugeOpacity;
    void SetGaugeOpacity(double v) => M.GaugeOpacity = (int)v;

    bool GetBoldNumbers() => M.BoldNumbers;
    void SetBoldNumbers(bool v) => M.BoldNumbers = v;

    string GetBarStyle() => M.BarStyle;
    void SetBarStyle(string v) => M.BarStyle = v;

    bool GetRoundedBars() => M.RoundedBars;
    void SetRoundedBars(bool v) => M.RoundedBars = v;

    double GetIconOpacity() => M.IconOpacity;
    void SetIconOpacity(double v) => M.IconOpacity = (int)v;

    string GetDpsColor() => M.DpsColor;
    void SetDpsColor(string v) => M.DpsColor = v;

    string GetShareColor() => M.ShareColor;
    void SetShareColor(string v) => M.ShareColor = v;

    string GetDamageColor() => M.DamageColor;
    void SetDamageColor(string v) => M.DamageColor = v;

    string GetBossBarColor() => M.BossBarColor;
    void SetBossBarColor(string v) => M.BossBarColor = v;

    /// <summary>
    /// Only the OnlyOverGame flag is stored, so the mode is derived on each read: true gives "game"
    /// and false gives "always".
    /// </summary>
    string GetVisibilityMode() => O.OnlyOverGame ? "game" : "always";
    /// <summary>
    /// Any string other than exactly "game" turns the flag off, including "always" and unknown
    /// values, and the comparison is case-sensitive.
    /// </summary>
    void SetVisibilityMode(string v) => O.OnlyOverGame = v == "game";

    bool GetInTaskbar() => O.InTaskbar;
    void SetInTaskbar(bool v) => O.InTaskbar = v;

    bool GetLocked() => O.Locked;
    void SetLocked(bool v) => O.Locked = v;

    bool GetGrowUp() => O.GrowUp;
    void SetGrowUp(bool v) => O.GrowUp = v;

    double GetOpacity() => O.Opacity;
    void SetOpacity(double v) => O.Opacity = (int)v;

    /// <summary>
    /// The ??= operator makes this getter write as well as read. With Opacity 70 and no combat
    /// value, it returns 70 and sets CombatOpacity to 70, which then stays 70 even if Opacity
    /// changes later.
    /// </summary>
    double GetCombatOpacity() => O.CombatOpacity ??= O.Opacity;
    void SetCombatOpacity(double v) => O.CombatOpacity = (int)v;

    double GetHideAfterIdleSeconds() => O.HideAfterIdleSeconds;
    void SetHideAfterIdleSeconds(double v) => O.HideAfterIdleSeconds = (int)v;

    /// <summary>
    /// Software rendering, and the cube settings further down, are stored on _config itself rather
    /// than on O or M.
    /// </summary>
    bool GetSoftwareRendering() => _config.SoftwareRendering;
    void SetSoftwareRendering(bool v) => _config.SoftwareRendering = v;

    bool GetLowSpec() => M.LowSpec;
    void SetLowSpec(bool v) => M.LowSpec = v;

    double GetRefreshMs() => M.RefreshMs;
    void SetRefreshMs(double v) => M.RefreshMs = (int)v;

    bool GetCubesAccepted() => _config.CubesAccepted;
    /// <summary>
    /// The non-short-circuit &amp; stores true only when MainWindow.FarmEntitled and v are both
    /// true. Without entitlement, ticking the box stores false, and the getter reads back false.
    /// </summary>
    void SetCubesAccepted(bool v) => _config.CubesAccepted = MainWindow.FarmEntitled & v;

    bool GetCubeSound() => _config.CubeSound;
    void SetCubeSound(bool v) => _config.CubeSound = v;

    double GetCubeVolume() => _config.CubeVolume;
    void SetCubeVolume(double v) => _config.CubeVolume = (int)v;

    /// <summary>
    /// The test plays at the volume already stored in _config.CubeVolume, so it reflects the slider
    /// only once SetCubeVolume has run.
    /// </summary>
    void OnTestCubeSound(object sender, RoutedEventArgs e) => MainWindow.PlayChime(_config.CubeVolume);

    bool GetCubeArrow() => _config.CubeArrow;
    void SetCubeArrow(bool v) => _config.CubeArrow = v;

    void OnClearCubeHistory(object sender, RoutedEventArgs e)
    {
        // If either the owner overlay or its ClearCubeHistory delegate is null, nothing is
        // cleared, yet Changed() and the redraw below still run.
        _ownerOverlay?.ClearCubeHistory?.Invoke();
        Changed();
        // The "cubes" section is shown by name instead of _section, so the window lands on the
        // cube settings after clearing.
        Show("cubes");
    }

    bool GetMapWindow() => O.MapWindow;
    /// <summary>
    /// The map window is gated the same way as SetCubesAccepted: it stays off unless
    /// MainWindow.FarmEntitled is true.
    /// </summary>
    void SetMapWindow(bool v) => O.MapWindow = MainWindow.FarmEntitled & v;

    bool GetMapLocked() => O.MapLocked;
    void SetMapLocked(bool v) => O.MapLocked = v;

    bool GetMapHideUi() => O.MapHideUi;
    void SetMapHideUi(bool v) => O.MapHideUi = v;

    /// <summary>
    /// Map width, height, zoom and near range are stored exactly as given, fractions included,
    /// unlike the sliders that truncate to int.
    /// </summary>
    double GetMapWidth() => O.MapWidth;
    void SetMapWidth(double v) => O.MapWidth = v;

    double GetMapHeight() => O.MapHeight;
    void SetMapHeight(double v) => O.MapHeight = v;

    bool GetMapAutoZoom() => O.MapAutoZoom;
    void SetMapAutoZoom(bool v) => O.MapAutoZoom = v;

    double GetMapZoom() => O.MapZoom;
    void SetMapZoom(double v) => O.MapZoom = v;

    bool GetMapPointer() => O.MapPointer;
    void SetMapPointer(bool v) => O.MapPointer = v;

    bool GetMapOverMenus() => O.MapOverMenus;
    void SetMapOverMenus(bool v) => O.MapOverMenus = v;

    bool GetMapShowCubes() => O.MapShowCubes;
    void SetMapShowCubes(bool v) => O.MapShowCubes = v;

    bool GetMapShowResources() => O.MapShowResources;
    void SetMapShowResources(bool v) => O.MapShowResources = v;

    bool GetMapShowPets() => O.MapShowPets;
    void SetMapShowPets(bool v) => O.MapShowPets = v;

    bool GetMapShowTeleports() => O.MapShowTeleports;
    void SetMapShowTeleports(bool v) => O.MapShowTeleports = v;

    bool GetMapShowVillages() => O.MapShowVillages;
    void SetMapShowVillages(bool v) => O.MapShowVillages = v;

    bool GetMapShowDungeons() => O.MapShowDungeons;
    void SetMapShowDungeons(bool v) => O.MapShowDungeons = v;

    bool GetMapNeededPets() => _config.MapNeededPets;
    void SetMapNeededPets(bool v) => _config.MapNeededPets = v;

    bool GetMapChips() => O.MapChips;
    void SetMapChips(bool v) => O.MapChips = v;

    bool GetMapNearOnly() => O.MapNearOnly;
    void SetMapNearOnly(bool v) => O.MapNearOnly = v;

    double GetMapNearRange() => O.MapNearRange;
    void SetMapNearRange(double v) => O.MapNearRange = v;

    bool GetDropPopup() => O.DropPopup;
    void SetDropPopup(bool v) => O.DropPopup = v;

    double GetDropPopupMinValue() => O.DropPopupMinValue;
    /// <summary>
    /// The cast to long truncates fractions too, so 2500.9 stores 2500.
    /// </summary>
    void SetDropPopupMinValue(double v) => O.DropPopupMinValue = (long)v;

    bool GetFarmSummary() => O.FarmSummary;
    void SetFarmSummary(bool v) => O.FarmSummary = v;

    string GetLootLayout() => O.LootLayout;
    void SetLootLayout(string v) => O.LootLayout = v;

    string GetLootGroup() => O.LootGroup;
    void SetLootGroup(string v) => O.LootGroup = v;

    bool GetLootPerHour() => O.LootPerHour;
    void SetLootPerHour(bool v) => O.LootPerHour = v;

    bool GetLootGatherOnly() => O.LootGatherOnly;
    void SetLootGatherOnly(bool v) => O.LootGatherOnly = v;

    /// <summary>
    /// This uses the same Showing/Shown key pattern as the dps toggle, with the key "farm".
    /// </summary>
    bool GetFarmShown() => O.Showing("farm");
    void SetFarmShown(bool v) => O.Shown["farm"] = v;

    bool GetShowPetsInOverlay() => O.ShowPetsInOverlay;
    void SetShowPetsInOverlay(bool v) => O.ShowPetsInOverlay = v;

    double GetHidePetsAfterSeconds() => O.HidePetsAfterSeconds;
    /// <summary>
    /// A value of 4.9 seconds stores 4, following the int truncation used by the other whole-number
    /// sliders.
    /// </summary>
    void SetHidePetsAfterSeconds(double v) => O.HidePetsAfterSeconds = (int)v;

    bool GetBlackMarketList() => O.BlackMarketList;
    void SetBlackMarketList(bool v) => O.BlackMarketList = v;

    bool GetBlackMarketHideMaxed() => O.BlackMarketHideMaxed;
    void SetBlackMarketHideMaxed(bool v) => O.BlackMarketHideMaxed = v;

    bool GetBlackMarketHideOwned() => O.BlackMarketHideOwned;
    void SetBlackMarketHideOwned(bool v) => O.BlackMarketHideOwned = v;

    bool GetBlackMarketCards() => O.BlackMarketCards;
    void SetBlackMarketCards(bool v) => O.BlackMarketCards = v;

    double GetBlackMarketGameUi() => O.BlackMarketGameUi;
    void SetBlackMarketGameUi(double v) => O.BlackMarketGameUi = (int)v;

    bool GetShowAchievementsInOverlay() => O.ShowAchievementsInOverlay;
    void SetShowAchievementsInOverlay(bool v) => O.ShowAchievementsInOverlay = v;

    /// <summary>
    /// Alert options are stored one level deeper, on _config.Alerts.
    /// </summary>
    bool GetShowBattlePasses() => _config.Alerts.ShowBattlePasses;
    void SetShowBattlePasses(bool v) => _config.Alerts.ShowBattlePasses = v;

    bool GetAchievementAlerts() => _config.Alerts.AchievementAlerts;
    void SetAchievementAlerts(bool v) => _config.Alerts.AchievementAlerts = v;

    bool GetBattlePassAlerts() => _config.Alerts.BattlePassAlerts;
    void SetBattlePassAlerts(bool v) => _config.Alerts.BattlePassAlerts = v;

    bool GetShowMyEffect() => M.ShowMyEffect;
    void SetShowMyEffect(bool v) => M.ShowMyEffect = v;

    double GetEffectBrightness() => M.EffectBrightness;
    void SetEffectBrightness(double v) => M.EffectBrightness = (int)v;

    bool GetAssistEnabled() => AS.Enabled;
    void SetAssistEnabled(bool v) => AS.Enabled = v;

    string GetAssistClass() => AS.Class;
    /// <summary>
    /// Each call writes the same string to both AS.Class and the _assistClass field, keeping them
    /// in step.
    /// </summary>
    void SetAssistClass(string v)
    {
        AS.Class = v;
        _assistClass = v;
    }

    /// <summary>
    /// Fills AS from AssistData.Recommend for the chosen class, marks the settings as changed, and
    /// redraws the current section with the skills tab selected.
    /// </summary>
    void RecommendAssist()
    {
        // An empty class means none is chosen yet, so the method returns without recommending,
        // marking or redrawing anything.
        if (AS.Class.Length == 0) return;
        AssistData.Recommend(AS);
        Changed();
        // _assistTab is assigned before Show runs, so the new tab value is already in place when
        // the section is rebuilt.
        _assistTab = "skills";
        Show(_section);
    }

    bool GetAssistOnlyInFight() => AS.OnlyInFight;
    void SetAssistOnlyInFight(bool v) => AS.OnlyInFight = v;

    bool GetAssistOnlyWhenActive() => AS.OnlyWhenActive;
    void SetAssistOnlyWhenActive(bool v) => AS.OnlyWhenActive = v;

    bool GetAssistOthersBuffs() => AS.OthersBuffs;
    void SetAssistOthersBuffs(bool v) => AS.OthersBuffs = v;

    bool GetAssistStayWhenHidden() => AS.StayWhenHidden;
    void SetAssistStayWhenHidden(bool v) => AS.StayWhenHidden = v;

    bool GetAssistVoice() => AS.Voice;
    void SetAssistVoice(bool v) => AS.Voice = v;

    string GetAssistVoiceStyle() => AS.VoiceStyle;
    void SetAssistVoiceStyle(string v) => AS.VoiceStyle = v;

    bool GetAssistSayRemaining() => AS.SayRemaining;
    void SetAssistSayRemaining(bool v) => AS.SayRemaining = v;

    double GetAssistVoiceVolume() => AS.VoiceVolume;
    void SetAssistVoiceVolume(double v) => AS.VoiceVolume = (int)v;

    bool GetAssistPopup() => AS.Popup;
    void SetAssistPopup(bool v) => AS.Popup = v;

    /// <summary>
    /// The cooldown and buff warning values are truncated to int like the other sliders, so 2.7
    /// stores 2.
    /// </summary>
    double GetAssistCdWarn() => AS.CdWarn;
    void SetAssistCdWarn(double v) => AS.CdWarn = (int)v;

    double GetAssistBuffWarn() => AS.BuffWarn;
    void SetAssistBuffWarn(double v) => AS.BuffWarn = (int)v;

    string GetAssistMode() => AS.Mode;
    void SetAssistMode(string v) => AS.Mode = v;

    double GetAssistSize() => AS.Size;
    void SetAssistSize(double v) => AS.Size = (int)v;

    /// <summary>
    /// Orientation is stored as the Horizontal bool and handed out as "h" or "v".
    /// </summary>
    string GetAssistOrientation() => AS.Horizontal ? "h" : "v";
    /// <summary>
    /// Only exactly "h" selects horizontal, and "v" or any other string stores vertical.
    /// </summary>
    void SetAssistOrientation(string v) => AS.Horizontal = v == "h";

    bool GetAssistShowTimers() => AS.ShowTimers;
    void SetAssistShowTimers(bool v) => AS.ShowTimers = v;
}
