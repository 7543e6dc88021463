/*
 * Counts kills per boss name in the saved config. It adds a row for each new name and can wrap the
 * count at its target with a toast.
 */
namespace AionDropTracker.Services;

public sealed class RunBoss
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public int Target { get; set; } = 10;
    public bool On { get; set; } = true;
}

public sealed class RunCounterSettings
{
    public bool On { get; set; } = true;
    public bool AutoReset { get; set; } = true;
    public bool OnOverlay { get; set; } = true;
    public List<RunBoss> Bosses { get; set; } = [];
}

internal static class RunCounter
{
    internal static event Action? Changed;

    internal static void Killed(AppearanceConfig config, string name)
    {
        var settings = config.Runs;
        if (!settings.On || string.IsNullOrWhiteSpace(name)) return;
        // Names match exactly and case-sensitively; a new row starts enabled with a target of 10.
        var row = settings.Bosses.FirstOrDefault(b => b.Name == name);
        if (row is null)
            settings.Bosses.Add(row = new() { Name = name });
        if (!row.On) return;
        row.Count++;
        // With a target of 10, the tenth kill shows the toast and sets the count back to 0; a
        // target of 0 never resets.
        if (settings.AutoReset && row.Target > 0 && row.Count >= row.Target)
        {
            AlertToast.Show(Lang.L("rcDone", row.Name, row.Target), "fieldboss");
            row.Count = 0;
        }
        config.Save();
        Changed?.Invoke();
    }
    internal static void SelfTest()
    {
        var c = new AppearanceConfig();
        c.Runs.AutoReset = false;
        Killed(c, "A"); Killed(c, "A"); Killed(c, "B");
        if (c.Runs.Bosses.Count != 2 || c.Runs.Bosses[0].Count != 2) throw new Exception("Run counter failed");
    }
}
