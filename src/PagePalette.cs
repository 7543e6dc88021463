/*
 * Writes one brush per fixed key into the given page's own resources, choosing the light or dark
 * hex value from Themes.IsLight at call time. Elements that use resource references, like
 * NewsText's Accent link colour, pick up the new brushes when Apply runs again after a theme
 * change.
 */
using System.Windows;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Sets a page's palette resource keys for the active light or dark theme.</summary>
internal static class PagePalette {
    internal static void Apply(FrameworkElement page) {
        bool light = Themes.IsLight;
        page.Resources["Ink"] = Brush(light ? "#243967" : "#E0E7F3");
        page.Resources["Dim"] = Brush(light ? "#526994" : "#B6C3DA");
        page.Resources["Faint"] = Brush(light ? "#536A98" : "#A6B6FE");
        page.Resources["Accent"] = Brush(light ? "#3F63BB" : "#66B2F4");
        page.Resources["Gold"] = Brush(light ? "#94620C" : "#F4C268");
        page.Resources["Field"] = Brush(light ? "#EEF2FA" : "#05132A");
        page.Resources["Line"] = Brush(light ? "#C7D3EA" : "#26375A");
        page.Resources["PanelSoft"] = Brush(light ? "#FFFFFF" : "#07152E");
        page.Resources["PageBg"] = Brush(light ? "#F3F6FF" : "#05132A");
        page.Resources["PagePanel"] = Brush(light ? "#FFFFFF" : "#07152E");
        page.Resources["PageRow"] = Brush(light ? "#FFFFFF" : "#05132A");
        page.Resources["PageRowHover"] = Brush(light ? "#E8EEFC" : "#0D1F3D");
        page.Resources["PageLine"] = Brush(light ? "#C7D3EA" : "#26375A");
        page.Resources["PageMuted"] = Brush(light ? "#6074A1" : "#77809A");
        // The only key with the same colour in both themes.
        page.Resources["PageSelectedText"] = Brush("#15182C");
        // Angle 0 runs the gradient horizontally, left to right.
        page.Resources["PageActive"] = new LinearGradientBrush(Color(light ? "#B8CCFF" : "#A6B6FE"), Color(light ? "#D0C5FF" : "#9A8FF9"), 0);
        page.Resources["CardBrush"] = Brush(light ? "#FFFFFF" : "#07152E");
    }
    /// <summary>
    /// ConvertFromString throws on text it cannot parse, and every caller here passes literal hex
    /// strings.
    /// </summary>
    internal static Color Color(string value) => (Color)ColorConverter.ConvertFromString(value);
    /// <summary>
    /// Creates a new brush on each call, so each key gets its own instance.
    /// </summary>
    internal static SolidColorBrush Brush(string value) => new(Color(value));
}
