using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The pet texts the black-market list and the card plates share: the genus label, the verdict
/// line and the note on where else the pet can be had.
/// </summary>
internal sealed partial class BlackMarketWindow : Window
{
    /// <summary>The pet's type in its genus colour, at the given font size.</summary>
    internal static FrameworkElement Genus(PetDefinition pet, double size) => new TextBlock
    {
        Text = MapScene.PetType(pet), FontSize = size, FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(MapScene.Genus(pet.Type)),
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>The verdict line and its #RRGGBB colour; null when the row has nothing to advise.</summary>
    internal static (string Text, string Color)? Verdict(BlackMarket.Row row) => row.Verdict switch
    {
        BlackMarket.Verdict.Recommended => (Lang.L("bmVerdictRecommended"), "#FACC15"),
        BlackMarket.Verdict.Unlock => (Lang.L("bmVerdictUnlock"), "#7FE39A"),
        BlackMarket.Verdict.LevelUp => (Lang.L("bmVerdictLevelUp"), "#7FD0FF"),
        BlackMarket.Verdict.CompletesSet => (Lang.L("bmVerdictCompletesSet"), "#F472B6"),
        BlackMarket.Verdict.Missing => (Lang.L("bmVerdictMissing"), "#C084FC"),
        _ => null,
    };

    /// <summary>
    /// Where else the pet comes from, for a pet still worth buying: only in dungeons, only in this
    /// shop, or in few NPCs. The wide form, for the list, also gives the NPC count.
    /// </summary>
    internal static string? Note(BlackMarket.Row row, bool wide)
    {
        if (row.Pet is null || row.Maxed) return null;
        if (row.DungeonOnly) return Lang.L("bmNoteDungeonOnly");
        if (row.ShopOnly) return Lang.L("bmNoteShopOnly");
        // The same 1–8 NPC range that makes a stage-2 lot Recommended; 0 is shop-only above.
        if (row.Spawns is >= 1 and <= 8) return wide ? Lang.L("bmNoteFewSpawnsN", row.Spawns) : Lang.L("bmNoteFewSpawns");
        return null;
    }
}
