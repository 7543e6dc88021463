using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

public static partial class App
{
    static partial void Run(Application app)
    {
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
