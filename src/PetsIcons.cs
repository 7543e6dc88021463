using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AionDropTracker;

/// <summary>
/// The small icons of the pet and gathering pages, asked for by name. The icon art is not in this
/// tree, so every name gives a blank square of the asked size (a placeholder).
/// </summary>
internal static class PetsIcons
{
    internal static FrameworkElement Make(string name, double size, Brush brush) =>
        new Border { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
}
