using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AionDropTracker.Services;
using WpfButton = System.Windows.Controls.Button;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>Schedule-event group -> the cat colour its chips and pins take.</summary>
    private static readonly Dictionary<string, string> GroupBrush = new()
    {
        ["shugo"] = "CatShugo", ["rift"] = "CatRift", ["raid"] = "CatRaid",
        ["worldboss"] = "CatBoss", ["artifact"] = "CatArtifact",
        ["shop"] = "CatShugo", ["reset"] = "CatReset", ["other"] = "CatReset",
    };

    /// <summary>
    /// An empty _lootDrawn means the card isn't drawn for the current state, and only then is it
    /// rebuilt.
    /// </summary>
    private void LootLeft()
    {
        if (_lootDrawn.Length == 0) ShowLootCard(_session);
    }

    private void NotifyLootChanged(int itemId)
    {
        // A redraw is forced only when the changed item is already in this session's loot and a
        // card is on screen. A null session never triggers it.
        if (_session?.Loot.Any(l => l.ItemId == itemId) == true && _lootDrawn.Length > 0)
        {
            _lootDrawn = ""; // the sort has to follow the numbers
            // Background priority lets input and rendering go first. The queued draw happens only
            // if nothing has set _lootDrawn again by then.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (_lootDrawn.Length == 0) ShowLootCard(_session);
            });
        }

        if (!IsLoaded) return; // the tray ticker stays alive while the window is hidden
        ShowLoot();
        _chest.RefreshIcons();
        if (PageDetails.Visibility == Visibility.Visible) ShowDetails(_showing);
    }
}
