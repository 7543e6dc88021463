using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Asks before the recommended skill set replaces the chosen class's skill entries.</summary>
internal static class AssistRecommend
{
    /// <summary>True when the player confirms; nothing is asked while no class is chosen.</summary>
    internal static bool Ask(Window owner, string cls)
        => cls.Length > 0 && ConfirmWindow.Ask(owner, Lang.L("caRecommendTitle"), Lang.L("caRecommendAsk", Lang.L("class_" + cls)));
}
