/*
 * Resolves icon keys for achievements, categories and reward items from three JSON maps embedded
 * in the assembly. It also turns a key into a frozen WPF image decoded from a WebP application
 * resource. Icon prefers a per-id entry and otherwise falls back through the localized category
 * name to CategoryIcon, which tries the category map, an English-to-Russian alias table, the
 * objType group mapping and a fixed table. Decoded images, and failures stored as null, are cached
 * by key under a lock; Badge and PinMark build small UI elements. SelfTest checks that each
 * achievement's icon decodes and that certain objTypes avoid given badges.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace AionDropTracker.Services;

internal static class AchievementVisuals
{
    /// <summary>
    /// The maps are parsed once during static initialization, so a missing resource surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly JsonDocument Map = Load("AionDropTracker.achievement-icons.json");
    private static readonly JsonDocument CategoryMap = Load("AionDropTracker.achievement-objtype-icons.json");
    private static readonly JsonDocument Rewards = Load("AionDropTracker.achievement-reward-icons.json");
    /// <summary>
    /// Keys are compared case-insensitively, so keys that differ only in case share one cache
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    private static JsonDocument Load(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Missing achievement icon map: " + name);
        return JsonDocument.Parse(stream);
    }

    internal static string ObjTypeIcon(AchievementDefinition definition)
    {
        // An objType missing from the "objTypes" table gets the generic achievement box icon.
        if (!CategoryMap.RootElement.GetProperty("objTypes").TryGetProperty(definition.ObjType, out var row))
            return "Icon_Currency_Box_AchievementGroup_step_4";

        var icon = row.GetProperty("icon").GetString() ?? "Icon_Currency_Box_AchievementGroup_step_4";
        // Keywords are tested in a fixed order and the first hit wins, so "wood" and "food"
        // resolve to Tree and Food before the later "od" substring test can see them.
        if (definition.ObjType.StartsWith("Gather", StringComparison.Ordinal))
        {
            var haystack = string.Join(' ', definition.ObjValues).ToLowerInvariant();
            var skill = haystack.Contains("herb") || haystack.Contains("plant") ? "Herb"
                : haystack.Contains("metal") || haystack.Contains("ore") ? "Metal"
                : haystack.Contains("tree") || haystack.Contains("wood") ? "Tree"
                : haystack.Contains("jewel") || haystack.Contains("gem") ? "Jewelry"
                : haystack.Contains("food") || haystack.Contains("fish") ? "Food"
                : haystack.Contains("od") ? "Od" : null;
            // If no keyword matches, the objType's mapped icon is kept.
            if (skill is not null)
                icon = "GatherSkill_" + skill + "_01";
        }
        return icon;
    }

    internal static string Icon(AchievementDefinition definition)
    {
        var map = Map.RootElement;
        // A per-id entry wins; its value may carry an extension, which is dropped to form the
        // asset key, e.g. "badge.png" becomes "badge".
        if (map.TryGetProperty(definition.Id.ToString(), out var value) && value.TryGetProperty("icon", out var icon))
        {
            var name = icon.GetString();
            if (!string.IsNullOrEmpty(name)) return Path.GetFileNameWithoutExtension(name);
        }
        return CategoryIcon(LocalCategory(definition.Category));
    }

    internal static int SelfTest(AchievementCatalog catalog)
    {
        var achievements = catalog.ById.Values.Where(AchievementCatalog.IsAchievement).ToArray();
        foreach (var definition in achievements)
        {
            // Image returns null on any failure, so a missing or undecodable asset surfaces here
            // as an exception naming the achievement id.
            if (Image(Icon(definition)) is null)
                throw new InvalidDataException($"Achievement icon missing for id {definition.Id}: {Icon(definition)}");
        }

        // Combat, death and PvP tasks must not inherit a boss challenge or solo arena badge.
        string[] combatTypes = ["KillNpcAll", "KillNpcByCritical", "DieFromNPC", "DieFromPC", "KillPC"];
        // Each objType in this list is rejected if its resolved icon is one of the two ranking
        // badges.
        foreach (var combat in achievements.Where(d => combatTypes.Contains(d.ObjType, StringComparer.Ordinal)))
        {
            var icon = Icon(combat);
            if (icon is "ICON_Abnormal_RankingReward_BossChallenge" or "ICON_Abnormal_RankingReward_ArenaSingle")
                throw new InvalidDataException($"Combat/death/PvP achievement {combat.Id} still uses a SOLO dungeon badge.");
        }
        foreach (var monolith in achievements.Where(d => d.ObjType == "MonolithLevel"))
        {
            // The feather should only be the Trace object's icon, not every location-based
            // monolith row.
            if (Icon(monolith) == "Icon_WingB_006")
                throw new InvalidDataException($"Monolith achievement {monolith.Id} still uses a feather.");
        }

        // The one achievement expected to carry the feather is looked up by id and must exist in
        // the catalog.
        var trace = catalog.Find(420100700u) ?? throw new InvalidDataException("Trace achievement 420100700 missing");
        if (Icon(trace) != "Icon_WingB_006")
            throw new InvalidDataException("Trace achievement icon mismatch: " + Icon(trace));

        // Returns how many achievements were checked.
        return achievements.Length;
    }

    private static string? LocalCategory(AchievementText category) => AchievementCatalog.Local(category);

    internal static string CategoryIcon(string category)
    {
        // The localized name is tried first; an English name is then mapped to its Russian key,
        // and anything else falls back to the generic box icon.
        if (!CategoryMap.RootElement.GetProperty("categories").TryGetProperty(category, out var name))
        {
            var alias = category switch { "Growth" or "Progress" => "Рост", "Challenge" => "Испытание", "Exploration" or "Dungeon" => "Исследование",
                "Conflict" or "PvP" => "Столкновение", "Resource" or "Resources" => "Ресурсы", "Achievements" => "Достижения", "Passes" => "Пропуски", _ => null };
            if (alias is null || !CategoryMap.RootElement.GetProperty("categories").TryGetProperty(alias, out name))
                return "Icon_Currency_Box_AchievementGroup_step_4";
        }
        // The category's value names a group; the first objType entry with that group lends its
        // icon, and the fixed table below is used only when none does.
        var key = name.GetString() ?? "achievement";
        var objMappings = CategoryMap.RootElement.GetProperty("objTypes").EnumerateObject().Select(x => x.Value).FirstOrDefault(v => v.GetProperty("group").GetString() == key);
        if (objMappings.ValueKind == JsonValueKind.Object) return objMappings.GetProperty("icon").GetString() ?? "Icon_Currency_Box_AchievementGroup_step_4";
        return key switch
        {
            "achievement" => "Icon_Currency_Box_AchievementGroup_step_4",
            "pass" => "icon_battlepass",
            "trial" => "ICON_Abnormal_RankingReward_BossChallenge",
            "resources" => "GatherSkill_Common_01",
            _ => "Icon_Currency_Box_AchievementGroup_step_4"
        };
    }

    internal static string TabIcon(bool passes) => passes ? "icon_battlepass" : "Icon_Currency_Box_AchievementGroup_step_4";
    /// <summary>
    /// Item ids are looked up as decimal strings; an id with no entry yields null.
    /// </summary>
    internal static string? RewardIcon(int itemId) => Rewards.RootElement.GetProperty("items").TryGetProperty(itemId.ToString(), out var value) ? value.GetString() : null;

    internal static ImageSource? Image(string key)
    {
        // Blank keys return null without touching the cache.
        if (string.IsNullOrWhiteSpace(key)) return null;
        // A single lock around lookup and decode keeps concurrent callers from decoding the same
        // key twice, at the cost of serializing all decodes.
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // Any failure, whether a missing resource, a bad WebP or a conversion error, is cached
            // as null, so that key is never retried.
            try
            {
                using var stream = (Application.GetResourceStream(new Uri("pack://application:,,,/assets/achievements/" + key + ".webp", UriKind.Absolute))
                    ?? throw new FileNotFoundException(key)).Stream;
                using var source = SKBitmap.Decode(stream) ?? throw new InvalidDataException(key);
                // Pixels are converted to BGRA, or copied if already BGRA premultiplied, so the
                // byte layout matches the Pbgra32 format used below.
                using var premul = source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Premul ? source.Copy() : source.Copy(SKColorType.Bgra8888);
                if (premul is null) throw new InvalidDataException(key);
                // At 96 DPI one pixel equals one device-independent unit, so the image's natural
                // size equals its pixel size.
                var bitmap = BitmapSource.Create(premul.Width, premul.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, premul.Bytes, premul.RowBytes);
                // Freezing makes the bitmap read-only and usable from any thread, which is
                // required because one cached instance is shared.
                bitmap.Freeze();
                return Cache[key] = bitmap;
            }
            catch { return Cache[key] = null; }
        }
    }

    /// <summary>
    /// Round badge: the corner radius is half the size, and the image is inset by 6 (padding 2 plus
    /// border 1 on each side), so size 28 gives a 22-unit image. With no image, the empty circle is
    /// still shown.
    /// </summary>
    internal static FrameworkElement Badge(string key, double size = 28, string? tooltip = null)
    {
        var source = Image(key);
        var border = new Border
        {
            Width = size, Height = size, Padding = new Thickness(2),
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(Color.FromArgb(32, 145, 164, 218)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(110, 145, 164, 218)),
            BorderThickness = new Thickness(1),
            ToolTip = tooltip
        };
        if (source is not null) border.Child = new Image { Source = source, Width = size - 6, Height = size - 6, Stretch = Stretch.Uniform };
        return border;
    }

    /// <summary>
    /// Pinned shows a filled violet star and unpinned an outline blue-grey star, sized by font size
    /// instead of a fixed box.
    /// </summary>
    internal static FrameworkElement PinMark(double size = 16, bool pinned = false) => new TextBlock
    {
        // Keep both states as the same star glyph.
        Text = pinned ? "★" : "☆", FontSize = size,
        Foreground = pinned ? new SolidColorBrush(Color.FromRgb(173, 142, 255)) : new SolidColorBrush(Color.FromRgb(174, 194, 244)),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };
}
