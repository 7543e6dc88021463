/*
 * Runs the overlay cleanup checks in order: settings migration and defaults, several component
 * self-tests, the settings window and rendered rows, then a shown overlay. Any failure throws
 * before the success line prints.
 */
namespace AionDropTracker;

static class CleanupOverlaySelfTest
{
    internal static async Task Run()
    {
        var settings = new AionDropTracker.Services.OverlaySettings();
        settings.MigrateApprovedLayout();
        OverlaySettingsWindow.ResetAppearanceSelfTest();
        AionDropTracker.Services.Characters.ResourceIdentitySelfTest();
        AionDropTracker.Services.SessionDps.SelfTest();
        // After migration, every listed option must be off and the history limit must be 50.
        if (settings.FightSummary || settings.ExpandAfterFight || settings.FightSavedToast || settings.ShowPace || settings.ActiveDps || settings.Meter.ShowFightScore || settings.HistoryLimit != 50 || settings.ShowOwnClassIcon) throw new Exception("Cleanup defaults retained hidden options or enabled result notification");
        settings.FightSummary = true;
        // A second migration must keep a FightSummary set after the first one.
        settings.MigrateApprovedLayout();
        if (!settings.FightSummary) throw new Exception("Cleanup migration overwrote an explicit later result preference");
        await OverlaySettingsWindow.CleanupSettingsSelfTest();
        await OverlayWindow.CleanupRenderedRowsSelfTest();
        var overlay = new OverlayWindow(new AionDropTracker.Services.AppearanceConfig());
        // Waiting for ApplicationIdle lets the shown window finish layout before the DPS test
        // runs, and the window closes even on failure.
        try { overlay.Show(); await overlay.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); await overlay.CleanupDpsIntegrationSelfTest(); }
        finally { overlay.Close(); }
        Console.WriteLine("Cleanup overlay PASSED: hidden defaults, actual preview, inline healing, boss switches, ordinary display and dummy snapshot");
    }
}
