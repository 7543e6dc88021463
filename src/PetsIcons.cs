using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace AionDropTracker;

/// <summary>
/// The small stroke icons of the pet and gathering pages, drawn as line paths on a 24 x 24 grid
/// and scaled to the asked size. A name the pack does not hold gives a blank square of that size.
/// </summary>
internal static class PetsIcons
{
    static readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal)
    {
        ["flask-conical"] = "M10 2 V9 L4 20 H20 L14 9 V2 M8 2 H16 M6.5 15 H17.5",
        ["volume-2"] = "M11 5 L6 9 H2 V15 H6 L11 19 Z M15.5 8.5 A5 5 0 0 1 15.5 15.5 M19 5 A10 10 0 0 1 19 19",
        ["play"] = "M6 3 L20 12 L6 21 Z",
        ["search"] = "M3 11 A8 8 0 1 0 19 11 A8 8 0 1 0 3 11 M21 21 L16.7 16.7",
        ["check"] = "M20 6 L9 17 L4 12",
        ["pin"] = "M12 17 V22 M9 3 H15 M10 3 V10 L6 14 V17 H18 V14 L14 10 V3",
        ["star"] = "M12 2 L15 9 L22 9.3 L16.5 14 L18.5 21 L12 17 L5.5 21 L7.5 14 L2 9.3 L9 9 Z",
    };

    internal static FrameworkElement Make(string name, double size, Brush brush)
    {
        var box = new Grid { Width = 24, Height = 24 };
        if (Paths.TryGetValue(name, out var data))
            box.Children.Add(new Path
            {
                Data = Geometry.Parse(data),
                Stroke = brush,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
        return new Viewbox { Width = size, Height = size, Child = box, VerticalAlignment = VerticalAlignment.Center };
    }
}
