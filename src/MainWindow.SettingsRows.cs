/*
 * Declares small immutable record types that the main window's item lists bind to. They cover
 * shop, smart-item, mark and pack rows, plus the settings and details rows: card, element, theme,
 * language and hotkey toggles, figures and luck rows. Records compare by value, so two rows built
 * from equal values count as equal.
 */
using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Icon may be null here as well.
        /// </summary>
        private record ShopRow(string Name, string Count, System.Windows.Media.ImageSource? Icon,
            System.Windows.Media.Brush Colour, int Item);

        /// <summary>
        /// SmartItem and SmartWhoRow keep their display text as ready-made strings; the trailing
        /// int carries the item or NPC id the text was built from.
        /// </summary>
        private record SmartItem(string Name, string Note, System.Windows.Media.Brush Colour, int Id);
        private record SmartWhoRow(string Name, string Where, string Chance, int Npc);

        /// <summary>
        /// MarkRow carries the Resource it describes next to its display text.
        /// </summary>
        private record MarkRow(string Name, string Note, Resource Resource);

        private record PackRow(string Label, string Text);

        // Settings and details rows (their ItemsControls in MainWindow.xaml bind these names).
        private record CardToggle(string Label, string Key, System.Windows.Media.Brush Back);
        private record ElementToggle(string Key, string Label, bool On);
        /// <summary>
        /// ThemeRow, LanguageRow and CardToggle each carry a Back brush beside their key, so every
        /// row is painted with its own background.
        /// </summary>
        private record ThemeRow(string Name, string Key, System.Windows.Media.Brush Back);
        private record LanguageRow(string Label, string Key, System.Windows.Media.Brush Back);
        private record HotkeyRow(string Key, string Label, string Combo);
        private record Figure(string Label, string Value);
        private record LuckRow(string Name, string Text, System.Windows.Media.Brush Colour, double Short);
    }
}
