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

        private record SmartItem(string Name, string Note, System.Windows.Media.Brush Colour, int Id);
        private record SmartWhoRow(string Name, string Where, string Chance, int Npc);

        private record MarkRow(string Name, string Note, Resource Resource);

        private record PackRow(string Label, string Text);
    }
}
