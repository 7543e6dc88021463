using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The start. Only statics, so that the services that read them load without WPF; Main creates
/// the WPF Application.
/// </summary>
public static class App
{
    /// <summary>Isolated test run: no user files, no network, no capture. No start sets it: a smoke
    /// run counts as PRO (MainWindow.FarmEntitled).</summary>
    public static bool Smoke { get; private set; }

    /// <summary>Entitlement fixture mode of MainWindow.EntitlementSelfTest; makes a smoke run FREE.</summary>
    public static bool EntitlementTest { get; private set; }

    /// <summary>Use the program's own meter (DpsService.StartLocal) instead of the external meter exe.</summary>
    public static bool OwnMeter { get; private set; }

    private static int _userDataReads;

    /// <summary>How many times user data was read; tests assert it stays 0.</summary>
    public static int UserDataReads => Volatile.Read(ref _userDataReads);

    public static void RecordUserDataRead() => Interlocked.Increment(ref _userDataReads);

    private static readonly string CrashFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2", "crash.log");

    public static void CrashLog(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashFile)!);
            File.AppendAllText(CrashFile, $"{DateTime.Now:O} {ex}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    [STAThread]
    public static void Main()
    {
        var app = new Application();
        // The order is the one the code indexes: 0 the theme (Themes.Apply), 1 the theme-independent
        // styles, 2 the strings (Lang.Apply).
        foreach (var file in new[] { "Themes/Nebula.xaml", "Themes/Styles.xaml", "Strings/ru.xaml" })
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(file, UriKind.Relative) });
        var config = AppearanceConfig.Load();
        // The external meter exe is not part of this program; without it the own meter does the work.
        OwnMeter = DpsService.FindExe(config.DpsExe) == null;
        Lang.Apply(config.Language);
        Themes.Apply(config.Theme);
        // The saved software-rendering choice holds from the first window on.
        RenderPolicy.Apply(config);
        app.Run(new MainWindow());
    }
}
