using System.Text.Json;

namespace AionDropTracker.Services;

public class OverlaySettings
{
    public MeterSettings Meter { get; set; } = new();
    /// <summary>
    /// 0 means no layout migration has run yet. 3 is the current layout.
    /// </summary>
    public int ApprovedLayoutVersion { get; set; }
    /// <summary>
    /// Runs every step in a fixed order and reports whether any step changed a value.
    /// </summary>
    public bool MigrateApprovedLayout()
    {
        var core = MigrateApprovedLayoutCore();
        var rework = MigrateRework();
        var cleanup = MigrateCleanup();
        var nickname = MigrateNicknameFont();
        var fieldBoss = MigrateFieldBossTracking();
        var barHeight = MigrateBossBarHeight();
        var scopeMode = MigrateMeterScope();
        // Uses non-short-circuit | so every step runs even after an earlier one reports a change;
        // || would skip the later migrations.
        return core | rework | cleanup | nickname | fieldBoss | barHeight | scopeMode;
    }
    public bool MigrateMeterScope()
    {
        // v70: the scope and metric are separate choices. v1 settings predate
        // that — "dungeon" then named the whole raid. They meant damage in a
        // raid, so the mode outranks the scope it was stored under.
        if (Meter.ScopeVersion >= 2) return false;
        // The reset below applies only to installs with no scope version. v1 settings keep their
        // modes and only get the new contribution base.
        if (Meter.ScopeVersion < 1)
        {
            if (Meter.Scope == "dungeon") { Meter.Scope = "boss"; ShowOtherPlayers = true; }
            // A v1 install lands on a whole-fight damage meter.
            Meter.SegmentMode = "fight";
            Meter.MetricMode = "damage";
            ShowNetworkBars = true;
        }
        Meter.ContributionBase = "hp";
        Meter.ScopeVersion = 2;
        return true;
    }
    public bool MigrateNicknameFont()
    {
        // v60: the saved font sizes were the install's own defaults, not a
        // choice, so move to the readable size.
        if (NicknameFontVersion >= 4) return false;
        Meter.FontSize = 16;
        Meter.NameFontSize = 16;
        IdleInfoFontSize = 14;
        NicknameFontVersion = 4;
        return true;
    }
    public int NicknameFontVersion { get; set; }
    public int CleanupVersion { get; set; }
    public bool MigrateCleanup()
    {
        // Some off-game messages stay behind at the overlay edge. Reset these
        // hide options once so an upgrade does not leave the clutter in place.
        if (CleanupVersion >= 2) return false;
        // Only installs with no cleanup version get the full reset. v1 ones only lose the fight
        // summary.
        if (CleanupVersion < 1) NormalizeCleanupHidden();
        // The brief fight summary was one of the edge messages that are hidden.
        FightSummary = false;
        CleanupVersion = 2;
        return true;
    }
    public void NormalizeCleanupHidden()
    {
        FightSavedToast = false;
        HistoryLimit = 50;
        ShowPace = false;
        ActiveDps = false;
        Meter.ShowFightScore = false;
        ExpandAfterFight = false;
    }
    public bool ShowHiddenCubeKeys { get; set; }
    public int? TrackedFieldBossId { get; set; }
    public int FieldBossTrackingVersion { get; set; }
    public bool MigrateFieldBossTracking()
    {
        // Runs before the version check so a list read back as null is replaced even on settings
        // that are already migrated.
        TrackedFieldBossIds ??= [];
        if (FieldBossTrackingVersion >= 1) return false;
        // Skips the old id when it is already in the list, so the list never holds it twice.
        if (TrackedFieldBossId is int oldId && !TrackedFieldBossIds.Contains(oldId)) TrackedFieldBossIds.Add(oldId);
        TrackedFieldBossId = null;
        FieldBossTrackingVersion = 1;
        return true;
    }

    public int BossBarHeightVersion { get; set; }
    public bool MigrateBossBarHeight()
    {
        // v67: the old 3 px and 7 px boss gauge heights move to 12 px, and every
        // stored height is kept within the supported range.
        if (BossBarHeightVersion >= 1) return false;
        // Checked before the clamp because 3 would otherwise only be raised to 4, not 12.
        if (Meter.BossBarHeight is 3 or 7) Meter.BossBarHeight = 12;
        // Any other stored height is kept within 4–24, e.g. 2 becomes 4 and 30 becomes 24.
        Meter.BossBarHeight = Math.Clamp(Meter.BossBarHeight, 4, 24);
        BossBarHeightVersion = 1;
        return true;
    }
    public int ReworkVersion { get; set; }
    public bool MigrateRework()
    {
        if (ReworkVersion >= 2) return false;
        // ReworkV1 already calls NormalizeHidden, so a v0 install runs it twice. That is harmless
        // because a second pass changes nothing.
        if (ReworkVersion < 1) ReworkV1();
        NormalizeHidden();
        ReworkVersion = 2;
        return true;
    }
    void ReworkV1()
    {
        OnlyOverGame = true;
        Scale = 80;
        Meter.NameFontSize = 16;
        ShowShugoKeys = false;
        FightSavedToast = false;
        ShowOwnClass = false;
        ShowServerLine = false;
        NormalizeHidden();
        ReworkVersion = 1;
    }
    public void NormalizeHidden()
    {
        NormalizeCleanupHidden();
        // v47: the top label and element column were hidden in the UI but
        // their settings survived on installs that had them on, so each was
        // still drawn.
        Shown.Remove("element-name");
        Shown.Remove("element-dps");
        FadeWhenPointerOutside = true;
        ShowSystemLoad = false;
        Meter.FixedRows = 0;
        SettingsWindowOpacity = 100;
        LowContributionHighlight = false;
        ShowTodaySummary = false;
        SnapToEdge = true;
        MinimumRecordSeconds = 20;
        FightLogShowNames = false;
        FightLogConfirmUpload = true;
        Meter.BossBarBottom = false;
        // v66: the single text shadow switch becomes a per-token set; each token
        // that had the shadow moves into that set, so the saved look is kept.
        if (Meter.TextShadow)
        {
            foreach (var token in new[] { "name", "damage", "dps", "share" })
                if (!Meter.Shadows.Contains(token)) Meter.Shadows.Add(token);
            Meter.TextShadow = false;
        }
        if (Meter.SegmentMode == "past") Meter.SegmentMode = "fight";
    }

    bool MigrateApprovedLayoutCore()
    {
        if (ApprovedLayoutVersion >= 3) return false;
        // v2 saved a 43 px row height and a 552 px meter. That layout was too
        // large at a normal 100% presentation, so reduce only the absolute
        // geometry.
        if (ApprovedLayoutVersion >= 2)
        {
            if (PanelWidth <= 0 && Meter.Width == 552) { Meter.Width = 390; if (Scale == 85) Scale = 100; }
            if (Meter.RowHeight == 43) Meter.RowHeight = 29;
            if (Meter.FontSize == 20) Meter.FontSize = 16;
            if (Meter.NameFontSize == 20) Meter.NameFontSize = 16;
            ApprovedLayoutVersion = 3;
            return true;
        }
        // v1 was the first installed layout and wore wider bars: Bahnschrift,
        // rounded bars, a transparent fill track and the approved gauge.
        if (ApprovedLayoutVersion < 1)
        {
            Meter.Width = 552; Meter.RowHeight = 43; Meter.FontSize = 20; Meter.NameFontSize = 20; Meter.FontFamily = "Bahnschrift"; Meter.RowBackground = 0; Meter.RoundedBars = true; Meter.BossBarColor = ""; Meter.OwnColor = "#EEF2FF"; Meter.GaugeOpacity = 55; Meter.FontWeight = 600;
        }
        // Clamping before the 0.85 step keeps a bad stored scale from carrying into the result.
        Scale = Math.Clamp(Scale, 50, 200);
        ShowPlayerCp = true;
        // Shrinks the already clamped scale by 15%, e.g. 100 becomes 85, and clamps again because
        // rounding a value near 50 can fall below it.
        Scale = (int)Math.Clamp(Math.Round(Scale * 0.85), 50, 200);
        // Only the part past the first 12 px is scaled, e.g. 412 becomes 12 + 400 × 0.85 = 352. A
        // zero or negative width means no custom size and stays as it is.
        if (PanelWidth > 0) PanelWidth = 12 + ((PanelWidth - 12) * 0.85);
        if (PanelHeight > 0) PanelHeight = 12 + ((PanelHeight - 12) * 0.85);
        // Works the meter width back from the panel width at the new scale, e.g. (352 − 12) / 0.85
        // = 400, kept within 280–800.
        if (PanelWidth > 0) Meter.Width = (int)Math.Clamp((PanelWidth - 12) / (Scale / 100.0), 280, 800);
        // Without a custom panel width the meter always ends at 390, whatever the v1 block set.
        Meter.Width = PanelWidth > 0 ? Meter.Width : 390;
        Meter.RowHeight = 29; Meter.FontSize = 16; Meter.NameFontSize = 16;
        // Without a custom panel size the 85 from the shrink is put back to 100, so the 390 px
        // meter is drawn at full size.
        if (PanelWidth <= 0 && Scale == 85) Scale = 100;
        ApprovedLayoutVersion = 3;
        return true;
    }
    public bool OnlyOverGame { get; set; }
    public bool Locked { get; set; }
    public bool PvpMode { get; set; }
    public int Opacity { get; set; } = 100;
    public int Scale { get; set; } = 100;
    // Own panel opacity while a fight is running. Null keeps the visibility
    // defaults.
    public int? CombatOpacity { get; set; }
    public int? VisibilitySettingsVersion { get; set; }
    public bool OrdinaryMode { get; set; }
    public bool MigrateVisibilitySettings()
    {
        if (VisibilitySettingsVersion >= 2) return false;
        // A missing version counts as 0. A null version also fails the ">= 2" check, so it is
        // migrated.
        if ((VisibilitySettingsVersion ?? 0) < 1)
        {
            Opacity = 95;
            PointerOutsideOpacity = 70;
        }
        // Every pre-v2 install ends with the fade on at 70%, whatever it stored before.
        FadeWhenPointerOutside = true;
        PointerOutsideOpacity = 70;
        VisibilitySettingsVersion = 2;
        return true;
    }
    /// <summary>
    /// A card that is not listed in Shown counts as visible. Pets and achievements use their own
    /// flags and ignore Shown.
    /// </summary>
    public bool Showing(string card) => card switch
    {
        "pets" => ShowPetsInOverlay,
        "achievements" => ShowAchievementsInOverlay,
        _ => !Shown.TryGetValue(card, out var shown) || shown
    };
    public int DpsRows { get; set; } = 6;
    public bool ShowOtherPlayers { get; set; } = true;
    public bool GroupShare { get; set; } = true;
    public bool GroupOnly { get; set; }
    public bool LowContributionHighlight { get; set; }
    public int LowContributionAfterLostPct { get; set; } = 50;
    public int LowContributionPct { get; set; } = 3;
    public bool BossHpWindow { get; set; }
    public double MapLeft { get; set; } = double.NaN;
    public double MapTop { get; set; } = double.NaN;
    public double MapWidth { get; set; } = 340;
    public double MapHeight { get; set; } = 320;
    public bool MapAutoZoom { get; set; } = true;
    public double MapZoom { get; set; } = -2;
    public bool MapWindow { get; set; }
    public bool MapLocked { get; set; }
    public bool MapNearOnly { get; set; }
    public double MapNearRange { get; set; } = 75;
    public bool MapShowTeleports { get; set; }
    public bool MapShowVillages { get; set; }
    public bool MapShowDungeons { get; set; }
    public bool MapShowPets { get; set; } = true;
    public bool MapShowResources { get; set; } = true;
    public bool MapShowCubes { get; set; } = true;
    public bool MapChips { get; set; } = true;
    public bool MapHideUi { get; set; }
    public bool MapOverMenus { get; set; }
    public bool MapPointer { get; set; } = true;
    public bool ShowTodaySummary { get; set; }
    public double BossHpLeft { get; set; } = double.NaN;
    public double BossHpTop { get; set; } = double.NaN;
    public bool BlackMarketList { get; set; } = true;
    public bool BlackMarketCards { get; set; } = true;
    public bool BlackMarketHideMaxed { get; set; }
    public bool BlackMarketHideOwned { get; set; }
    public int BlackMarketGameUi { get; set; } = 1; // off / map only / map and settings / any UI
    public double BlackMarketLeft { get; set; } = double.NaN;
    public double BlackMarketTop { get; set; } = double.NaN;
    public string LootLayout { get; set; } = "rows";
    public string LootGroup { get; set; } = "source";
    public bool LootPerHour { get; set; } = true;
    public List<int> LootPinned { get; set; } = new();
    public bool LootGatherOnly { get; set; }
    public double BossHpWidth { get; set; } = 300;
    public double BossHpHeight { get; set; } = 92;
    public bool ShowNetworkBars { get; set; }
    public bool ShowShugoKeys { get; set; } = true;
    public int FightInfoSeconds { get; set; } = 12;
    public bool FightInfoAlways { get; set; }
    public bool FightSavedToast { get; set; }
    public bool ShowBossPanel { get; set; } = true;
    public bool FadeWhenPointerOutside { get; set; } = true;
    public int PointerOutsideOpacity { get; set; } = 70;
    public Dictionary<string, bool> Shown { get; set; } = new();
    public Dictionary<string, string> Places { get; set; } = new();
    public Dictionary<string, string> PvpPlaces { get; set; } = new();
    public double PanelLeft { get; set; } = double.NaN;
    public double PanelTop { get; set; } = double.NaN;
    public bool SnapToEdge { get; set; } = true;
    public bool GrowUp { get; set; }
    // Show in the Windows taskbar and allow Alt+Tab. Off by default.
    public bool InTaskbar { get; set; }
    public bool PreferCombatView { get; set; }
    public bool NeverCombatView { get; set; }
    public int HistoryLimit { get; set; } = 50;
    public bool ExpandAfterFight { get; set; }
    public int MinimumRecordSeconds { get; set; } = 20;
    public bool HideInBossFight { get; set; }
    public int AutoResetSeconds { get; set; }
    public double CompactLeft { get; set; } = double.NaN;
    public double CompactTop { get; set; } = double.NaN;
    public double CompactWidth { get; set; } = 560;
    public double PanelWidth { get; set; }
    public double PanelHeight { get; set; }
    public bool Folded { get; set; }
    public bool CompactStrip { get; set; }
    public bool? LastCompactMode { get; set; }
    public bool CompactAutoFoldIdle { get; set; }
    public bool ShowOwnClass { get; set; }
    public bool ShowOwnClassIcon { get; set; }
    public bool ShowPace { get; set; }
    public bool ShowHealerHps { get; set; }
    public bool ShowTotalHealing { get; set; }
    public bool ShowPlayerCp { get; set; } = true;
    public bool ShowPartyCp { get; set; } = true;
    public bool ShowAetherEnergy { get; set; } = true;
    public bool FightLogShowNames { get; set; }
    public bool FightLogConfirmUpload { get; set; } = true;
    public bool ShowPets { get; set; }
    public bool ShowPetsInOverlay { get; set; } = true;
    public int HidePetsAfterSeconds { get; set; } = 5;
    public int DummyCapMinutes { get; set; }
    public bool ActiveDps { get; set; }
    public bool DropPopup { get; set; } = true;
    public long DropPopupMinValue { get; set; } = 5000;
    public int TopDropRows { get; set; } = 5;
    public int HideAfterIdleSeconds { get; set; }
    public bool ShowServerLine { get; set; }
    public bool ShowSystemLoad { get; set; }
    public int FightEndIdleSeconds { get; set; } = 6;
    public bool FightSummary { get; set; }
    public int FightSummarySeconds { get; set; } = 12;
    public Dictionary<int, double> BestBossDps { get; set; } = new();
    public bool FarmSummary { get; set; } = true;
    public bool ShowAchievementsInOverlay { get; set; }
    public double IdleInfoFontSize { get; set; } = 14;
    public List<int> TrackedFieldBossIds { get; set; } = new();
    public MsqSettings Msq { get; set; } = new();
    public int SettingsWindowOpacity { get; set; } = 100;
    // Fade the meter out while the game shows a menu cursor; optionally keep it during a fight.
    public bool HideInGameMenus { get; set; }
    public bool MenusKeepInCombat { get; set; } = true;
    // Seconds of steady hover over a locked meter before it takes clicks; 0 turns this off.
    public int HoverUnlockSeconds { get; set; }
    // Header buttons ("scope", "menu", "settings", "close") that stay clickable while locked.
    public List<string> LockedAllow { get; set; } = [];
    // Armory page a player row opens, the player id appended; empty uses the site's armory.
    public string ArmoryUrl { get; set; } = "";
}
public sealed class MsqSettings
{
    public bool Enabled { get; set; }
    public double Left { get; set; } = 0.82;
    public double Top { get; set; } = 0.20;
    public double Width { get; set; } = 0.17;
    public double Height { get; set; } = 0.42;
    public int Confirmations { get; set; } = 2;
    public string Race { get; set; } = "";
    /// <summary>
    /// These are the same values the property initializers use, then run through Clamp.
    /// </summary>
    public void Reset() { Left = .82; Top = .20; Width = .17; Height = .42; Clamp(); }
    /// <summary>
    /// Left and Top are clamped first because they set the upper bounds for Width and Height.
    /// Capping Left at 0.95 keeps 1 − Left at 0.05 or more, so the Width range is never empty. At
    /// the default Left of 0.82 the width can reach at most 0.18. Capping Top at 0.9 keeps 1 − Top
    /// above the least Height of 0.08 in the same way.
    /// </summary>
    public void Clamp() { Left = Math.Clamp(Left, 0, .95); Top = Math.Clamp(Top, 0, .9); Width = Math.Clamp(Width, .05, 1 - Left); Height = Math.Clamp(Height, .08, 1 - Top); Confirmations = Math.Clamp(Confirmations, 2, 4); }
}
