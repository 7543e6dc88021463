/*
 * Holds the app's settings, stored as indented JSON beside the executable, and mirrors the licence
 * key to a per-user file. Load reads the file with retries, runs the nested settings' migrations
 * and clamps, restores an empty key from the mirror, and writes back once if a migration reported
 * a change. Save first adopts a key already on disk when its own is empty, then writes through a
 * temporary file and refreshes the mirror. The smoke flag and Transient keep test instances from
 * writing anything.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

public class AppearanceConfig
{
    static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "drop_tracker.json");
    /// <summary>
    /// One-shot switch: the first call turns software rendering on and records version 1, so every
    /// later call returns false and leaves the player's own choice untouched; true means the
    /// settings changed.
    /// </summary>
    internal bool ApplySupportRenderProfile()
    {
        if (SupportRenderProfileVersion >= 1) return false;
        SoftwareRendering = true;
        SupportRenderProfileVersion = 1;
        return true;
    }
    /// <summary>
    /// Named literals let double fields such as NaN or Infinity serialize as strings instead of
    /// making the serializer throw.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    // licence.key lives OUTSIDE the autoupdate root so an update can never wipe it
    static readonly string KeyBackupPath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DBAion2", "licence.key");

    [JsonIgnore] // test-only profile: kept in memory, never persisted
    internal bool Transient { get; set; }
    public bool SoftwareRendering { get; set; }
    public int SupportRenderProfileVersion { get; set; }
    public AlertSettings Alerts { get; set; } = new();
    public DiscordSettings Discord { get; set; } = new();
    public CommunityBossSettings CommunityBosses { get; set; } = new();
    public RadarSettings Radar { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public AssistSettings Assist { get; set; } = new();
    public List<OverlayProfile> OverlayProfiles { get; set; } = [];
    public RunCounterSettings Runs { get; set; } = new();
    public string Theme { get; set; } = "dark";
    public string Language { get; set; } = InstalledLanguage();
    static string InstalledLanguage() => "ru";
    public string DpsExe { get; set; } = "";
    public string OnlineRegion { get; set; } = "eu";
    public bool PetsHideMax { get; set; }
    public bool CubesAccepted { get; set; }
    public bool MapAccepted { get; set; }
    public bool MapTeleports { get; set; } = true;
    public bool MapVillages { get; set; } = true;
    public bool MapDungeons { get; set; } = true;
    public bool MapCubeSpots { get; set; } = true;
    public bool MapTraces { get; set; } = true;
    public bool MapAreas { get; set; } = true;
    public bool MapNeededPets { get; set; } = true;
    public List<int> MapTrackedNpcs { get; set; } = [];
    public string MapTab { get; set; } = "visible";
    public List<int> MapTrackedItems { get; set; } = [];
    public List<int> MapPetGoals { get; set; } = [];
    public string MapPetSort { get; set; } = "needed"; // the pets tab's sorting
    public List<string> MapPetTypesOff { get; set; } = [];
    public List<int> MapMobRanksOff { get; set; } = [];// filters for the mobs tab
    public List<string> MapMobTypesOff { get; set; } = [];
    public Dictionary<string, int> MapLastWorld { get; set; } = [];
    public int? GameControlMode { get; set; }
    // Home tiles toggled by the player. Absence means the tile's default visibility.
    public Dictionary<string, bool> HomeBlocks { get; set; } = [];
    /// <summary>
    /// A stored toggle always wins; otherwise the listed tiles default to hidden and any other name
    /// to shown, e.g. "profit" with no entry gives false, an unlisted name gives true.
    /// </summary>
    public bool ShowingBlock(string name) => HomeBlocks.TryGetValue(name, out var shown) ? shown
        : name is not ("location" or "exp-hour" or "kinah-hour" or "mobs-hour" or "drop-hour"
            or "profit" or "events" or "profit-hour" or "session");
    public bool CubeSound { get; set; } = true;
    public int CubeVolume { get; set; } = 100;
    public string NewsSeen { get; set; } = "";
    public string UpdateToastSeen { get; set; } = ""; // last version already announced, so it shows once
    public string LicenseKey { get; set; } = "";
    public bool RankingUpload { get; set; } = true;
    public bool RankingShowName { get; set; }
    public int OnboardingVersion { get; set; }
    /// <summary>Hours added to fight times to show them in server time.</summary>
    public double ServerClockOffset { get; set; }
    public bool TrialUsed { get; set; }
    public bool LicenseValid { get; set; }
    public long? LicenseUntil { get; set; }
    public DateTime? LicenseChecked { get; set; }
    public bool CubeArrow { get; set; } = true;
    public Dictionary<string, string> Hotkeys { get; set; } = [];
    public List<string> Pins { get; set; } = [];

    public static AppearanceConfig Load()
    {
        if (App.Smoke) return new AppearanceConfig
        {
            LicenseKey = "DBA2-XXXX-XXXX-XXXX", LicenseValid = true
        }; // test box only: premium unlocked, never a real stored key
        App.RecordUserDataRead();
        return LoadFiles(ConfigPath, KeyBackupPath, true);
    }

    internal static AppearanceConfig LoadFixture(string configPath, string keyBackupPath)
        => LoadFiles(configPath, keyBackupPath, false);

    /// <summary>
    /// Fixtures pass false, so migrations there change only the returned object and never the
    /// files.
    /// </summary>
    static AppearanceConfig LoadFiles(string configPath, string keyBackupPath, bool persistMigrations)
    {
        AppearanceConfig? cfg = null;
        // Up to three attempts; a missing file breaks out and leaves defaults. Any other
        // exception, including a JsonException on the first two attempts, sleeps 150 ms and
        // retries. A third JsonException copies the file to ".broken", overwriting an earlier
        // copy, and falls back to defaults.
        for (int i = 0; i < 3 && cfg == null; i++) // another instance may be mid-write
            try
            {
                if (!File.Exists(configPath)) break;
                cfg = JsonSerializer.Deserialize<AppearanceConfig>(File.ReadAllText(configPath), Json);
            }
            catch (JsonException) when (i == 2) // genuinely corrupt after a few tries: set it aside, start fresh
            {
                try { File.Copy(configPath, configPath + ".broken", true); } catch { }
            }
            catch { Thread.Sleep(150); } // locked, wait and go again
        cfg ??= new AppearanceConfig();
        // Both flags lead to the same single save below; Alerts is recreated if the JSON held null
        // for it.
        bool dirty = cfg.Overlay.MigrateVisibilitySettings();
        dirty |= (cfg.Alerts ??= new AlertSettings()).MigrateDefaults();
        bool geometryDirty = cfg.Overlay.MigrateApprovedLayout();
        geometryDirty |= cfg.Overlay.MigrateFieldBossTracking();
        geometryDirty |= cfg.Overlay.MigrateBossBarHeight();
        // A null profile list or null profile settings are skipped; "== true" turns the nullable
        // result into a plain flag.
        foreach (var profile in cfg.OverlayProfiles ?? new List<OverlayProfile>())
        {
            if (profile.Settings?.MigrateVisibilitySettings() == true) dirty = true;
            if (profile.Settings?.MigrateFieldBossTracking() == true) geometryDirty = true;
            if (profile.Settings?.MigrateBossBarHeight() == true) geometryDirty = true;
        }
        // The old "pets" entry in Shown moves into its own property. This and the clamps below do
        // not mark the config dirty, so they reach disk only with a later save.
        if (cfg.Overlay.Shown.Remove("pets", out bool petsVisible))
            cfg.Overlay.ShowPetsInOverlay = petsVisible;
        // Keeps the delay within 0 to 60, e.g. 90 becomes 60 and -5 becomes 0.
        cfg.Overlay.HidePetsAfterSeconds = Math.Clamp(cfg.Overlay.HidePetsAfterSeconds, 0, 60);
        // A legacy auto-reset value becomes the fight summary time, e.g. 120 gives 60, and is
        // zeroed so it never applies twice.
        if (cfg.Overlay.AutoResetSeconds > 0)
        {
            cfg.Overlay.FightSummarySeconds = Math.Clamp(cfg.Overlay.AutoResetSeconds, 0, 60);
            cfg.Overlay.AutoResetSeconds = 0;
        }
        // Trim drops a trailing newline or spaces from the mirror file; read failures leave the
        // key empty.
        if (string.IsNullOrEmpty(cfg.LicenseKey)) // survives an update wiping the folder
            try { if (File.Exists(keyBackupPath)) cfg.LicenseKey = File.ReadAllText(keyBackupPath).Trim(); } catch { }
        if (persistMigrations && (dirty || geometryDirty)) cfg.Save();
        return cfg;
    }

    public void Save()
    {
        if (!PermitSave(App.Smoke, Transient)) return; // smoke runs and transient fixtures never touch disk
        try // never clobber a freshly-saved key with a copy that was loaded before it
        {
            // Re-reads the file so that saving with an empty key adopts a stored key and its
            // validity fields rather than erasing them; read or parse failures are ignored and the
            // save goes ahead.
            if (string.IsNullOrEmpty(LicenseKey) && File.Exists(ConfigPath))
            {
                var stored = JsonSerializer.Deserialize<AppearanceConfig>(File.ReadAllText(ConfigPath), Json);
                if (stored != null && !string.IsNullOrEmpty(stored.LicenseKey))
                {
                    LicenseKey = stored.LicenseKey;
                    LicenseValid = stored.LicenseValid;
                    LicenseUntil = stored.LicenseUntil;
                    LicenseChecked = stored.LicenseChecked;
                }
            }
        }
        catch { }
        try
        {
            string tmp = ConfigPath + ".tmp"; // write-then-move so a crash never leaves a half-file
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            // Overwrite is allowed, so the finished file replaces the old one in a single move.
            File.Move(tmp, ConfigPath, true);
        }
        catch { }
        // Only a non-empty key is mirrored, and the folder is created first in case it does not
        // exist yet.
        if (!string.IsNullOrEmpty(LicenseKey))
            try { Directory.CreateDirectory(Path.GetDirectoryName(KeyBackupPath)!); File.WriteAllText(KeyBackupPath, LicenseKey); } catch { }
    }

    /// <summary>
    /// Saving is allowed only when neither the smoke flag nor the transient flag is set.
    /// </summary>
    internal static bool PermitSave(bool smoke, bool transient) => !smoke && !transient;
}
