/*
 * Holds the user-adjustable settings for the damage-meter overlay, timer alerts, custom alarms and
 * named overlay profiles, as get/set property bags whose defaults sit in the initializers.
 * MeterSettings.Clamp forces some modes to fixed values and pulls numeric fields back into range.
 * AlertSettings.MigrateDefaults applies a versioned set of defaults once. Both change the object
 * in place, so a caller runs them after the properties are filled and before the values are used.
 * TextAlpha, VolumeFor and SoundFor look up per-key dictionaries and fall back to a general value
 * when there is no override.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AionDropTracker.Services;

public sealed class MeterSettings
{
    public int ScopeVersion { get; set; }
    public string SegmentMode { get; set; } = "fight";
    public string Scope { get; set; } = "boss";
    public string MetricMode { get; set; } = "damage";
    public bool PostFightStats { get; set; }
    public bool PostStatsOnlyMe { get; set; }
    public bool ShowFightScore { get; set; }
    public string ContributionBase { get; set; } = "hp";
    public bool PostStatsFrontBack { get; set; } = true;
    public bool PostStatsPower { get; set; } = true;
    public bool PostStatsPerfect { get; set; } = true;
    public bool PostStatsCrit { get; set; } = true;
    public bool PostStatsParry { get; set; } = true;
    public bool BossTimelineEnabled { get; set; } = true;
    public bool BossTimelineVoice { get; set; } = true;
    public Dictionary<int, bool> BossTimelineOn { get; set; } = new();
    public string SelectedHistoryFight { get; set; } = "";
    public int Width { get; set; } = 320;
    public int RowHeight { get; set; } = 23;
    public double FontSize { get; set; } = 16;
    public bool ShowDps { get; set; } = true;
    public bool ShowShare { get; set; } = true;
    public bool ShowDamage { get; set; }
    public bool ShortNumbers { get; set; } = true;
    public bool BossIcon { get; set; } = true;
    public bool BossName { get; set; } = true;
    public bool BossHpNumbers { get; set; } = true;
    public bool BossHpPercent { get; set; } = true;
    public bool BossFightTime { get; set; } = true;
    public bool ShowClassIcon { get; set; } = true;
    public bool ClassColors { get; set; } = true;
    public string OwnColor { get; set; } = "#F4C96A";
    public bool OwnColorBar { get; set; }
    public int GaugeOpacity { get; set; } = 50;
    public bool TextShadow { get; set; }
    public bool BoldNumbers { get; set; } = true;
    public bool LowSpec { get; set; }
    public int RefreshMs { get; set; } = 250;
    public string NameMode { get; set; } = "name";
    public string FontFamily { get; set; } = "";
    public int FontWeight { get; set; } = 500;
    public string Smoothing { get; set; } = "soft";
    public double NameFontSize { get; set; } = 16;
    public string NameEffect { get; set; } = "none";
    public int EffectBrightness { get; set; } = 100;
    public bool ShowMyEffect { get; set; } = true;
    public int IdleOpacity { get; set; } = 100;
    public int FixedRows { get; set; }
    public int BossBarHeight { get; set; } = 12;
    public string BarScale { get; set; } = "top";
    public bool BossBarBottom { get; set; }
    public bool HoverTip { get; set; } = true;
    public string HoverMode { get; set; } = "extended";
    public bool ClickDetails { get; set; } = true;
    public string DetailsView { get; set; } = "classic";
    public bool ResizeByDrag { get; set; } = true;
    public string DpsColor { get; set; } = "";
    public string ShareColor { get; set; } = "";
    public string DamageColor { get; set; } = "";
    public string BossBarColor { get; set; } = "";
    public List<string> Shadows { get; set; } = [];
    public string BarStyle { get; set; } = "gradient";
    public bool RoundedBars { get; set; } = true;
    public int IconOpacity { get; set; } = 100;
    public bool PinOwnTop { get; set; } = false;
    public bool HideOthers { get; set; } = false;
    public int RowBackground { get; set; } = 4;
    public Dictionary<string, string> ClassColorMap { get; set; } = new();
    // Healing columns: "all", "self" or "healers"; positive-only hides rows whose own value is 0.
    public string HealScope { get; set; } = "all";
    public bool HealPositiveOnly { get; set; }
    public string HealColor { get; set; } = "";
    public bool ShowDeathMark { get; set; } = true;
    // Opacity in percent per text token (e.g. "cp"); a token not listed is drawn opaque.
    public Dictionary<string, int> TextAlphas { get; set; } = new();
    /// <summary>
    /// The stored percent is clamped before it is scaled. For example, 40 gives 0.4, 150 is clamped
    /// to 100 and gives 1.0, and -5 gives 0.
    /// </summary>
    public double TextAlpha(string token) => TextAlphas.TryGetValue(token, out var alpha) ? Math.Clamp(alpha, 0, 100) / 100.0 : 1;
    public bool PvpAutoShow { get; set; } = true;
    // Second PvP column: "dps", "hits", "crit", else damage taken.
    public string PvpMetric { get; set; } = "taken";
    /// <summary>
    /// Clamp uses this list to reject unknown BarStyle values.
    /// </summary>
    public static readonly string[] BarStyles = ["gradient", "solid", "glass", "stripes", "satin", "metal", "crystal", "edge"];

    /// <summary>
    /// Repairs the settings in place and returns nothing. Only the fields named below are touched;
    /// ScopeVersion, the colour strings and the dictionaries are left as they are.
    /// </summary>
    public void Clamp()
    {
        // These two assignments always overwrite whatever was stored, so only "fight" and "damage"
        // remain in effect after Clamp.
        SegmentMode = "fight";
        MetricMode = "damage";
        // Hiding others while in name mode is rewritten as class mode with HideOthers cleared.
        // This check runs first, so the result is the same however the two values were stored.
        if (HideOthers && NameMode == "name") { NameMode = "class"; HideOthers = false; }
        // Each value is brought into its range. For example, Width 900 becomes 800, RefreshMs 50
        // becomes 100 and FixedRows -3 becomes 0; a value already in range is kept.
        IdleOpacity = Math.Clamp(IdleOpacity, 20, 100);
        FontWeight = Math.Clamp(FontWeight, 300, 800);
        Width = Math.Clamp(Width, 280, 800);
        RowHeight = Math.Clamp(RowHeight, 18, 80);
        FixedRows = Math.Clamp(FixedRows, 0, 10);
        BossBarHeight = Math.Clamp(BossBarHeight, 4, 24);
        FontSize = Math.Clamp(FontSize, 10, 20);
        GaugeOpacity = Math.Clamp(GaugeOpacity, 10, 100);
        RefreshMs = Math.Clamp(RefreshMs, 100, 1000);
        // Any style missing from BarStyles, including an empty string, falls back to "gradient".
        if (!BarStyles.Contains(BarStyle)) BarStyle = "gradient";
    }
}

/// <summary>
/// Alert switches, lead times, sounds and volumes. Many members have no initializer, so they keep
/// the type default (false, 0 or null) until they are assigned.
/// </summary>
public sealed class AlertSettings
{
    public bool Shugo { get; set; }
    public bool Rift { get; set; }
    public bool Raid { get; set; }
    public bool WorldBoss { get; set; }
    public bool Artifact { get; set; }
    public bool BlackCloud { get; set; }
    public List<int> BlackCloudLeads { get; set; } = new();
    public bool BlackCloudAtRefresh { get; set; }
    public int DefaultsVersion { get; set; }

    /// <summary>Значения по умолчанию согласовали заново. Версия фиксирует, какой набор уже применён,
    /// чтобы прежний сохранённый выбор не затирался на каждом запуске. Возвращает true, если нужно сохранить.</summary>
    public bool MigrateDefaults()
    {
        // When version 2 or later is already recorded, nothing changes and false tells the caller
        // there is nothing to save.
        if (DefaultsVersion >= 2)
            return false;
        // Only a version below 1 gets the full reset: Shugo and Rift on, the other groups off, and
        // a single lead time of 5. A version-1 object skips this and keeps its choices.
        if (DefaultsVersion < 1)
        {
            Shugo = Rift = true;
            Raid = WorldBoss = Artifact = BlackCloud = FieldBoss = false;
            AtStart = AetherAlerts = false;
            Leads = [5];
        }
        // Every version below 2 has its per-group sound and volume overrides cleared before the
        // version is raised to 2.
        GroupSounds.Clear();
        GroupVolumes.Clear();
        DefaultsVersion = 2;
        return true;
    }
    public int LeadMinutes { get; set; }
    /// <summary>
    /// With no initializer this list stays null until it is assigned, for example by the first-run
    /// branch of MigrateDefaults.
    /// </summary>
    public List<int> Leads { get; set; }
    public List<CustomAlarm> Custom { get; set; } = new();
    public bool AtStart { get; set; }
    public bool OnlyWhenGameRunning { get; set; }
    public string Sound { get; set; }
    public int Volume { get; set; }

    public bool FieldBoss { get; set; }
    public List<int> FieldBossLeads { get; set; }

    public Dictionary<int, int> BossStars { get; set; }
    public int NotificationSeconds { get; set; }
    public string ToastSize { get; set; }
    /// <summary>
    /// Per-group overrides; empty until the player picks one. VolumeFor, SoundFor and
    /// MigrateDefaults read them without a null check.
    /// </summary>
    public Dictionary<string, string> GroupSounds { get; set; } = new();
    public Dictionary<string, int> GroupVolumes { get; set; } = new();
    /// <summary>
    /// A group override is clamped to 0–100. Without an override, the general Volume is returned as
    /// stored, with no clamping.
    /// </summary>
    public int VolumeFor(string group) => GroupVolumes.TryGetValue(group, out var v) ? Math.Clamp(v, 0, 100) : Volume;
    /// <summary>
    /// An empty override string counts as absent. The fallback then depends on the group: shugo and
    /// rift each get their own sound, raid, worldboss and fieldboss share "boss-gong", and any
    /// other group uses the general Sound.
    /// </summary>
    public string SoundFor(string group) => GroupSounds.TryGetValue(group, out var s) && s.Length > 0 ? s : group switch { "shugo" => "shugo-festival", "rift" => "rift-portal", "raid" or "worldboss" or "fieldboss" => "boss-gong", _ => Sound };
    public bool BossWarn { get; set; }
    public int BossWarnHp { get; set; }
    public int ShareWarn { get; set; }
    public bool AetherAlerts { get; set; }
    public bool AchievementAlerts { get; set; }
    public string AchievementNotifyMode { get; set; }
    public bool ShowBattlePasses { get; set; }
    public bool BattlePassAlerts { get; set; }
    public int AetherThresholdPercent { get; set; }
    public bool PetSoulAlerts { get; set; }
    public bool PetLevelAlerts { get; set; }
}

/// <summary>
/// A user-defined alarm with a name, a time string, an integer Days value, an on/off flag, a note,
/// an id and its own lead list. None of these has an initializer.
/// </summary>
public sealed class CustomAlarm
{
    public string Name { get; set; }
    public string Time { get; set; }
    public int Days { get; set; }
    public bool On { get; set; }
    public string Note { get; set; }
    public string Id { get; set; }
    public List<int> Leads { get; set; }
}

/// <summary>
/// Ties a profile name and a character to an OverlaySettings instance. Only Name has a default, the
/// empty string.
/// </summary>
public sealed class OverlayProfile
{
    public string Name { get; set; } = "";
    public string Character { get; set; }
    public OverlaySettings Settings { get; set; }
}
