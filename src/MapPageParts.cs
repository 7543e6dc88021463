using System.Windows.Media;

namespace AionDropTracker;

/// <summary>One pin on the map.</summary>
internal sealed class MapMarker
{
    internal double X, Y;
    /// <summary>
    /// Z may be absent, unlike X and Y, so readers must handle null.
    /// </summary>
    internal double? Z;
    internal MarkerKind Kind;
    /// <summary>
    /// The null-forgiving default silences the compiler's null check, so every creator must assign
    /// Icon.
    /// </summary>
    internal string Icon = null!;
    internal ImageSource? Image;
    internal string? Sub;
    internal bool Bare;
    internal int Order;
    internal object? Tag;
    internal Color Color = Colors.White;
    internal string Title = "";
    internal double Size = 1.0;
    internal double Opacity = 1.0;
    internal double IconZoom = -5;
}

/// <summary>A polyline across the ground.</summary>
internal sealed class MapGuide
{
    internal string Name = "";
    internal Color Color = Colors.White;
    internal List<(double X, double Y, double? Z, bool Guide)> Points = new();
}

/// <summary>The player's own position as the page reads it.</summary>
internal record struct MapSelf(double X, double Y, double Z, double? Heading, bool Fresh);
