using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace AionDropTracker.Services;

/// <summary>Loads marker icons from the application's assets. The .png under assets/{folder} is tried
/// first; a .webp of the same name is the fallback. WPF cannot decode WebP, so it goes through SkiaSharp.</summary>
internal static class EventIcons
{
    static readonly Dictionary<string, ImageSource?> Cache = new();

    /// <summary>A skill icon by its icon name; null when the name is empty or not a plain identifier.</summary>
    internal static ImageSource? Skill(string? icon) =>
        !string.IsNullOrEmpty(icon) && icon.All(c => char.IsLetterOrDigit(c) || c == '_') ? Get(icon, "skills") : null;

    /// <summary>An NPC icon (assets/npc), by name.</summary>
    internal static ImageSource? Npc(string? icon) =>
        !string.IsNullOrEmpty(icon) && icon.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_') ? Get(icon, "npc") : null;

    /// <summary>An icon by name and folder; null when it cannot be loaded.</summary>
    internal static ImageSource? Get(string name, string folder = "ev")
    {
        // The folder is part of the key, so the same name in different folders is cached
        // separately.
        var key = folder + "/" + name;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        ImageSource? src = null;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri($"pack://application:,,,/assets/{folder}/{name}.png");
            // OnLoad decodes at EndInit, so a missing PNG throws inside this try and falls through
            // to the WebP path.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the shared cached image read-only and usable from any thread.
            bmp.Freeze();
            src = bmp;
        }
        catch { }
        if (src == null)
        {
            try
            {
                using var stream = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/assets/{folder}/{name}.webp"))?.Stream;
                if (stream != null)
                {
                    using var decoded = SKBitmap.Decode(stream);
                    // Copying to Bgra8888 gives a byte layout that matches the WPF Bgra32 and
                    // Pbgra32 formats.
                    using var bgra = decoded?.Copy(SKColorType.Bgra8888);
                    if (bgra != null)
                    {
                        // WPF must be told whether the color channels are already multiplied by
                        // alpha, or edges render too dark or too bright.
                        var pf = bgra.AlphaType == SKAlphaType.Premul ? PixelFormats.Pbgra32 : PixelFormats.Bgra32;
                        var bmp = BitmapSource.Create(bgra.Width, bgra.Height, 96, 96, pf, null, bgra.Bytes, bgra.RowBytes);
                        bmp.Freeze();
                        src = bmp;
                    }
                }
            }
            catch { }
        }
        // Failed loads are cached as null too, so a missing icon is looked up only once and never
        // retried.
        return Cache[key] = src;
    }

    /// <summary>The faint corner symbol a map overlay tells apart categories with; plain categories have none.</summary>
    internal static ImageSource? Overlay(string group) => group switch
    {
        "power" => Get("CombatPower", "ev"),
        "shugo" => Get("ShugoFestivalEsc", "ev"),
        "shugokey" => Get("Icon_Currency_Treasure_Key_Legend_004", "ev"),
        "cubekey" => Get("Icon_Item_Currency_Treasure_Key_A_s_001", "ev"),
        _ => For(group),
    };

    /// <summary>One category's icon; custom handmade markers bring their own, so they get none.</summary>
    internal static ImageSource? For(string group) => group == "custom" ? null : Get(group switch
    {
        "aether" => "Icon_Item_Odenergy_A_001",
        "shugo" => "Icon_ACC_ER_Shugo_02",
        "rift" => "UT_Marker_Rift",
        "worldboss" or "fieldboss" => "UT_Marker_Monster_Boss",
        "artifact" => "UT_Icon_AbyssArtifact",
        "shop" => "UT_Marker_Shop",
        "raid" => "UT_FieldEvent_Icon_Beritra",
        "kinah" => "Icon_Currency_Coin_GoldNonbinding",
        "engraved" => "Icon_Currency_Coin_GoldBinding",
        // anything else: the generic monster skull.
        _ => "UT_Marker_Monster_Boss",
    });
}
