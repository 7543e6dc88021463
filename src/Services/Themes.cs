/*
 * Switches the app's look by putting the chosen theme's XAML in place of the first merged resource
 * dictionary, and remembers whether it is light.
 */
using System.Windows;
using System.Windows.Media;

namespace AionDropTracker.Services;

public static class Themes
{
    public record Theme(string Name, string Key);

    public static readonly Theme[] Every =
    [
        new("Nebula", "nebula"),
        new("Nebula Light", "nebula-light"),
    ];

    public static bool IsLight { get; private set; }

    public static void Apply(string key)
    {
        IsLight = key == "nebula-light";
        string file = key == "nebula-light" ? "NebulaLight.xaml" : "Nebula.xaml";

        var dicts = Application.Current.Resources.MergedDictionaries;
        // Replaces slot 0 in place, so that slot must already hold the theme dictionary; any
        // unknown key loads the dark Nebula file.
        dicts[0] = new ResourceDictionary { Source = new Uri($"Themes/{file}", UriKind.Relative) };
    }

    public static string NameOf(string key) =>
        Array.Find(Every, t => t.Key == key)?.Name ?? Every[0].Name;

    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
}
