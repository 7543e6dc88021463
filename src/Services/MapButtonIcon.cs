using System.Windows.Media;

namespace AionDropTracker.Services;

/// <summary>The small corner map used as the in-app floating map button's icon — vector, so it stays crisp at any size. The folded map is a <c>DrawingImage</c> built in code, with no asset files or pack URIs. Beside it a pushpin marks the spot, so the button reads as a map without a glyph font or an artwork file. Geometry cut to the icon's own box, not scaled.</summary>
internal static class MapButtonIcon
{
    internal static ImageSource Create()
    {
        // Children draw in insertion order, so later paths cover earlier ones: the pin over the
        // map, the dot over the pin head.
        DrawingGroup g = new();

        // ── the folded map ───────────────────────────────────────────────
        // The page, its two creases, and a pencilled route, stroked in the dark map inks
        Map("M2,10 L8,8 14,10 21,8 21,25 14,27 8,25 2,27 Z", "#E4D5AE", "#28332F");
        // The fill is always converted, so outline-only paths pass Transparent rather than null.
        Map("M8,9 L8,25 M14,10 L14,26", "Transparent", "#6E735D");
        Map("M4,21 L7,17 10,20 13,16 17,19 19,15", "Transparent", "#4D605B", 1.4);

        // ── the pin to the map's upper right ─────────────────────────────
        // A pushpin rising from the corner: a round head, narrowing to a point just above the hinge
        Map("M19,1 C14,1 12,5 13,9 C14,12 19,17 19,17 C19,17 24,12 25,9 C26,5 24,1 19,1 Z", "#E4D5AE", "#28332F", 1.3);
        // Two half-arcs of radius 3 between x 16 and x 22 close into a circle centred at 19,6.
        Map("M22,6 A3,3 0 1 1 16,6 A3,3 0 1 1 22,6 Z", "#28332F"); // the dot in the head's hole, in the dark map ink

        // Freezing makes the drawing immutable, so it can be shared across threads.
        g.Freeze();
        return new DrawingImage(g);

        // Parses one path and adds it with the given fill (and an optional outline) onto the group.
        void Map(string path, string fill, string? stroke = null, double thickness = 1)
        {
            Brush f = (Brush)new BrushConverter().ConvertFromString(fill)!;
            Pen? p = stroke is null ? null : new Pen((Brush)new BrushConverter().ConvertFromString(stroke)!, thickness);
            g.Children.Add(new GeometryDrawing(f, p, Geometry.Parse(path)));
        }
    }
}
