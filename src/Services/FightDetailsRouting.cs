/*
 * Decides whether a fight-details launch opens the new window: always when OwnMeter is set,
 * otherwise only for the selection "new" in any letter case.
 */
namespace AionDropTracker.Services;

/// <summary>Client-fixed routing for a direct native fight-details launch.</summary>
internal static class FightDetailsRouting
{
    internal static bool OwnMeter { get; set; }
    internal static bool UsesNewWindow(string? selection)
        => OwnMeter||string.Equals(selection,"new",StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries both OwnMeter settings, then restores its earlier value before failing.
    /// </summary>
    internal static void SelfTest()
    {
        bool was=OwnMeter;
        OwnMeter=false;
        bool wrong=!UsesNewWindow("new")||UsesNewWindow("classic")||UsesNewWindow(null);
        OwnMeter=true;
        wrong|=!UsesNewWindow("classic");
        OwnMeter=was;
        if (wrong) throw new Exception("Fight details window routing failed");
    }
}
