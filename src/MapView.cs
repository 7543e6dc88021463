using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;
using static AionDropTracker.Services.FieldBosses;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

/// <summary>The map. Tiles, areas and markers paint once into a scene that
/// slides with the camera; the player's own mark and the live overlay paint on
/// layers of their own.</summary>
internal sealed class MapView : FrameworkElement
{
    /// <summary>Screen units per world unit at zoom 0. Anchored to pixels rather
    /// than to the control so a resize cannot change scale.</summary>
    internal const double Base = 0.01003921568627451;

    internal const double MinZoom = -5, MaxZoom = 3;

    /// <summary>How far past the card the scene paints, so a slide uncovers
    /// painting already done.</summary>
    internal const double Slack = 128;

    private readonly VisualCollection _layers;
    private readonly DrawingVisual _scene = new(),
        _self = new(), _live = new();
    private readonly TranslateTransform _shift = new(),
        _place = new();
    private readonly RotateTransform _turn = new();

    /// <summary>
    /// NaN never equals a scale, so until the first full paint Offset returns none and every slide
    /// asks for a repaint.
    /// </summary>
    private double _anchorX, _anchorY, _anchorScale = double.NaN;
    private int _sceneKey, _liveKey;
    private (bool turn, bool find)? _selfLook;
    private readonly Dictionary<(string text, bool give), Geometry> _labels = [];
    private double _labelsDip;
    private readonly Dictionary<Color, (Brush fill, Pen edge)> _brushes = [];
    /// <summary>
    /// Filled only by the per-marker path of DrawMarkers, in scene coordinates. Markers without a
    /// title are never added.
    /// </summary>
    private readonly List<(MapMarker marker, Point place, double reach)> _hits = [];
    private Point? _dragFrom;
    private Point? _mouse;
    private MapMarker? _hover;

    internal static int Renders;
    internal static double RenderMs;

    /// <summary>The markers painted into the scene.</summary>
    internal IReadOnlyList<MapMarker> Markers { get; set; } = [];
    internal MapAssets? Assets { get; set; }
    internal MapWorld? World { get; set; }
    /// <summary>Point arrows at the card's edge toward the guides.</summary>
    internal bool ShowGuides { get; set; } = true;
    internal IReadOnlyList<MapGuide> Guides { get; set; } = [];
    internal IReadOnlyList<MapArea> Areas { get; set; } = [];
    internal bool ShowAreas { get; set; }
    internal MapSelf? Self { get; set; }
    /// <summary>Keep the player in the middle.</summary>
    internal bool Follow { get; set; } = true;
    /// <summary>Wheel zoom, drag and double-click zoom.</summary>
    internal bool Interactive { get; set; }
    /// <summary>Drag on the small map. Unlike <see cref="Interactive"/> it does
    /// not take the wheel: on a mini map the wheel belongs to scrolling the page.</summary>
    internal bool Pan { get; set; }
    /// <summary>Name a marker under the pointer on the small map, where there is
    /// no label list beside the picture.</summary>
    internal bool Tips { get; set; }
    /// <summary>Keep the camera inside the world and no further out than the
    /// zoom at which the world fits the card.</summary>
    internal bool Bounded { get; set; }
    /// <summary>Draw the player as an arrow when a heading is known.</summary>
    internal bool Pointer { get; set; } = true;
    internal double CenterX { get; set; }
    internal double CenterY { get; set; }
    internal double Zoom { get; set; } = -2;
    internal Color Back { get; set; } = Color.FromRgb(11, 20, 40);
    internal double Radius { get; set; } = 8;
    internal string? Empty { get; set; }
    internal string? EmptyHint { get; set; }

    internal event Action? UserMoved;

    internal MapView()
    {
        ClipToBounds = true;
        Focusable = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);

        foreach (var v in new[] { _scene, _self, _live })
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.NearestNeighbor);
        _scene.Transform = _shift;
        // The scene is kept as a bitmap, so a slide through _shift moves the cached picture
        // instead of replaying its drawing.
        _scene.CacheMode = new BitmapCache { SnapsToDevicePixels = true };
        // A TransformGroup applies its children in order, so the mark turns about its own origin
        // before it moves to the player.
        _self.Transform = new TransformGroup { Children = { _turn, _place } };
        // Order sets stacking: scene at the bottom, the player's mark above it, the live overlay
        // on top.
        _layers = new VisualCollection(this) { _scene, _self, _live };
    }

    protected override int VisualChildrenCount => _layers.Count;
    protected override Visual GetVisualChild(int index) => _layers[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Clip = Frozen(new RectangleGeometry(new Rect(info.NewSize), Radius, Radius));
    }

    internal double Scale => Base * Math.Pow(2, Zoom);

    /// <summary>Fitted zooms snap to quarter steps.</summary>
    private const int LowestSteps = 4;

    /// <summary>The lowest zoom of a bounded map: the quarter step at which the
    /// whole world fits the card.</summary>
    internal double Lowest =>
        Bounded && World is not null && ActualWidth > 10 && ActualHeight > 10
            ? Math.Clamp(
                Math.Floor(Math.Log2(Math.Min(ActualWidth / (World.WidthUnits * Base),
                    ActualHeight / (World.HeightUnits * Base))) * LowestSteps) / LowestSteps,
                MinZoom, MaxZoom)
            : MinZoom;

    /// <summary>The quarter step at which the whole world fits the card, never
    /// below -8.</summary>
    internal double WorldZoom
    {
        get
        {
            if (World is null || ActualWidth <= 10 || ActualHeight <= 10) return MinZoom;
            var scale = Math.Min(ActualWidth / (World.WidthUnits * Base),
                ActualHeight / (World.HeightUnits * Base));
            // Example: on a 400×300 card a 100000×50000 world gives min(0.398, 0.598). log2(0.398)
            // = −1.33, which floors to −1.5. Unlike Lowest and Fit, this is not held to MinZoom.
            return Math.Max(-8, Math.Floor(Math.Log2(scale) * LowestSteps) / LowestSteps);
        }
    }

    /// <summary>Keep the view inside the continent's own pixels (never off the
    /// image) and above the lowest zoom. An axis the continent does not use is
    /// centred rather than walked along.</summary>
    private void Clamp(MapWorld world, double w, double h)
    {
        // Zoom is raised first, because the half spans below depend on Scale.
        Zoom = Math.Max(Zoom, Lowest);
        var halfX = w / 2 / Scale;
        var halfY = h / 2 / Scale;
        // The width test also keeps Math.Clamp's bounds in order; with min above max it would
        // throw.
        CenterX = world.WidthUnits <= 2 * halfX ? world.CenterX
            : Math.Clamp(CenterX, world.Sx + halfX, world.Sx + world.WidthUnits - halfX);
        CenterY = world.HeightUnits <= 2 * halfY ? world.CenterY
            : Math.Clamp(CenterY, world.Sy + halfY, world.Sy + world.HeightUnits - halfY);
    }

    internal void Attach(MapAssets assets)
    {
        Assets = assets;
        // Arrivals come from another thread and must be able to raise again.
        Loaded += (_, _) =>
        {
            // Removing first keeps a single subscription however often Loaded fires.
            assets.Arrived -= InvalidateVisual;
            assets.Arrived += InvalidateVisual;
            InvalidateVisual();
        };
        Unloaded += (_, _) => assets.Arrived -= InvalidateVisual;
        // An already loaded element gets no Loaded event, so it subscribes here.
        if (IsLoaded) assets.Arrived += InvalidateVisual;
    }

    internal void Show(MapWorld? world, bool center)
    {
        // Null to null counts as the same world.
        var other = World?.Key != world?.Key;
        World = world;
        if (world is not null && (other || center))
        {
            CenterX = world.CenterX;
            CenterY = world.CenterY;
        }

        // Fit does nothing on a card under 10 pixels, which leaves the centre set above.
        if (other && world is not null && center) Fit();
        InvalidateVisual();
    }

    /// <summary>Spread the whole world across the card, whatever its aspect.</summary>
    internal void Fit()
    {
        if (World is null || ActualWidth < 10 || ActualHeight < 10) return;
        var fit = Math.Min(ActualWidth / (World.WidthUnits * Base),
            ActualHeight / (World.HeightUnits * Base));
        Zoom = Math.Clamp(Math.Floor(Math.Log2(fit) * 4) / 4, MinZoom, MaxZoom);
        CenterX = World.CenterX;
        CenterY = World.CenterY;
    }

    /// <summary>The quarter step that puts the nearest target within 40% of the
    /// card's shorter side, between -4 and 0; none when there is no target or it
    /// is less than a pixel away.</summary>
    internal static double? AutoZoom(MapSelf self,
        IEnumerable<(double x, double y)> targets, double width, double height)
    {
        // Example: a target 30000 units away is 301.2 pixels at zoom 0. On a 340×320 card, 40% of
        // 320 is 128; log2(128/301.2) = −1.23, which floors to the quarter step −1.25.
        var nearest = double.MaxValue;
        foreach (var (x, y) in targets)
            nearest = Math.Min(nearest,
                Math.Sqrt(Math.Pow(x - self.X, 2) + Math.Pow(y - self.Y, 2)) * Base);
        // An empty target list leaves MaxValue. Under 1 means less than one pixel at zoom 0.
        if (nearest == double.MaxValue || nearest < 1) return null;
        return Math.Clamp(Math.Floor(Math.Log2(Math.Min(width, height) * 0.4 / nearest) * 4) / 4,
            -4, 0);
    }

    internal Point ToScreen(double x, double y) => new(
        (x - CenterX) * Scale + ActualWidth / 2,
        (y - CenterY) * Scale + ActualHeight / 2);

    internal (double x, double y) ToWorld(Point p) => (
        (p.X - ActualWidth / 2) / Scale + CenterX,
        (p.Y - ActualHeight / 2) / Scale + CenterY);

    protected override void OnRender(DrawingContext dc)
    {
        var began = Stopwatch.GetTimestamp();
        var w = ActualWidth;
        var h = ActualHeight;
        // Painted on the element itself, which lies beneath all three layers.
        if (w >= 2 && h >= 2)
            dc.DrawRectangle(Frozen(new SolidColorBrush(Back)), null, new Rect(0, 0, w, h));
        Settle(w, h);
        DrawScene(w, h);
        PlaceSelf();
        // Forced, so whatever the live key leaves out, such as the DPI used for text, is picked up
        // on a full paint.
        DrawLive(true);
        // Totals across every map, not per instance.
        Renders++;
        RenderMs += Stopwatch.GetElapsedTime(began).TotalMilliseconds;
    }

    /// <summary>Repaint the scene only when what it depends on changed;
    /// otherwise slide it and repaint the overlays.</summary>
    internal void Refresh()
    {
        if (SceneKey() != _sceneKey) { InvalidateVisual(); return; }
        Slide();
    }

    internal void MoveSelf(MapSelf self)
    {
        if (Self == self) return;
        Self = self;
        Slide();
    }

    /// <summary>Centre on the player while following, and keep a bounded map
    /// inside its world.</summary>
    private void Settle(double w, double h)
    {
        if (World is not null && Follow && Self is { } self
            && World.Contains(self.X, self.Y, World.Unit))
        { CenterX = self.X; CenterY = self.Y; }
        if (Bounded && w >= 2 && h >= 2 && World is not null) Clamp(World, w, h);
    }

    /// <summary>The distance to slide the finished picture, in device-aligned
    /// pixels; none when it cannot be reused.</summary>
    internal static (double x, double y)? Offset(double anchorX, double anchorY,
        double anchorScale, double x, double y, double scale, double dpi)
    {
        // Scales are compared exactly, so any zoom change, however small, repaints. dx is anchor
        // minus centre: when the camera moves right, the picture moves left.
        if (scale != anchorScale || dpi <= 0) return null;
        var dx = (anchorX - x) * scale;
        var dy = (anchorY - y) * scale;
        // 112 stays under the 128 of Slack, so a reused scene still covers the card with 16 pixels
        // to spare. At a device scale of 1.25 a step of 10.3 becomes 12.875 device pixels, rounds
        // to 13 and gives back 10.4.
        return Math.Abs(dx) > 112 || Math.Abs(dy) > 112
            ? null
            : (Math.Round(dx * dpi) / dpi, Math.Round(dy * dpi) / dpi);
    }

    private void Slide()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (World is null || w < 2 || h < 2) { InvalidateVisual(); return; }
        // Settled first, so a following map measures the slide to the player's position.
        Settle(w, h);
        if (Offset(_anchorX, _anchorY, _anchorScale,
                CenterX, CenterY, Scale, VisualTreeHelper.GetDpi(this).DpiScaleX) is not { } shift)
        { InvalidateVisual(); return; }
        if (_shift.X != shift.x) _shift.X = shift.x;
        if (_shift.Y != shift.y) _shift.Y = shift.y;
        PlaceSelf();
        DrawLive(false);
    }

    /// <summary>Everything the painted scene depends on; markers count by their
    /// whole-pixel position.</summary>
    internal int SceneKey()
    {
        var key = new HashCode();
        var scale = Scale;
        key.Add(World?.Key);
        key.Add(Zoom);
        key.Add(ActualWidth);
        key.Add(ActualHeight);
        key.Add(Back);
        key.Add(ShowAreas);
        key.Add(Areas.Count);
        // Areas enter the key only by their count and their first entry.
        if (Areas.Count > 0) key.Add(Areas[0]);
        foreach (var m in Markers)
        {
            // Markers count by their rounded screen position, so drift under half a pixel keeps
            // the scene. At any zoom, a move of 3/scale world units is a 3-pixel change.
            key.Add(Math.Round(m.X * scale));
            key.Add(Math.Round(m.Y * scale));
            key.Add(m.Kind);
            key.Add(m.Color);
            key.Add(m.Icon);
            key.Add(m.Image);
            key.Add(m.Size);
            key.Add(m.Opacity);
            key.Add(m.IconZoom);
            key.Add(m.Bare);
            key.Add(m.Order);
            key.Add(m.Title);
            // The tip reads Sub from the marker held in the hit list, so a changed Sub must
            // repaint to replace that marker. A boss tip shows live status instead, so its Sub is
            // left out.
            if (m.Tag is not Boss)
                key.Add(m.Sub);
        }
        return key.ToHashCode();
    }

    private void DrawScene(double w, double h)
    {
        // The anchor becomes the centre painted around, and the shift goes back to zero, since
        // later slides are measured from here.
        _hits.Clear();
        _anchorX = CenterX;
        _anchorY = CenterY;
        _anchorScale = Scale;
        _shift.X = _shift.Y = 0;
        // The key is taken before painting, so a Refresh compares against exactly what this paint
        // used.
        _sceneKey = SceneKey();
        using var dc = _scene.RenderOpen();
        // The scene has already been reopened, so an early return leaves it empty rather than
        // showing the old picture.
        if (World is null || w < 2 || h < 2) return;
        // The clip reaches past the card, so a move small enough to reuse the
        // scene never leaves a crack at the edge.
        dc.PushClip(new RectangleGeometry(new Rect(-Slack, -Slack, w + 2 * Slack, h + 2 * Slack)));
        DrawTiles(dc, World, w, h);
        if (ShowAreas) DrawAreas(dc, w, h);
        DrawMarkers(dc, w, h);
        dc.Pop();
    }

    private void PlaceSelf()
    {
        // The mark is redrawn only when its shape changes: arrow or square, fresh or stale.
        // Position and heading go through the transforms below.
        var self = World is null ? null : Self;
        (bool turn, bool live)? mine = self is { } v ? (Pointer && v.Heading is not null, v.Fresh) : null;
        if (mine != _selfLook)
        {
            _selfLook = mine;
            using var dc = _self.RenderOpen();
            if (mine is { } pose)
            {
                var (turned, live) = pose;
                var fill = live ? ArrowFill : StaleFill;
                if (turned)
                {
                    // The drawing context applies the last pushed transform first. The shift puts
                    // the arrow's point (8,10) on the origin, so it turns about that point, and
                    // the arrow is then enlarged.
                    dc.PushTransform(new ScaleTransform(1.35, 1.35));
                    dc.PushTransform(new TranslateTransform(-8, -10));
                    dc.DrawGeometry(fill, SelfPen, Arrow);
                    dc.Pop();
                    dc.Pop();
                }
                else
                {
                    dc.DrawRoundedRectangle(fill, White2, new Rect(-7, -7, 14, 14), 2, 2);
                }
            }
        }

        if (self is not { } me) return;
        var at = ToScreen(me.X, me.Y);
        // Without a heading the 14-pixel square is turned 45 degrees and shows as a diamond.
        var heading = mine?.turn == true && me.Heading is { } ahead ? ahead : 45;
        // Moves under a quarter pixel and turns under half a degree leave the transforms
        // untouched.
        if (Math.Abs(_place.X - at.X) >= 0.25 || Math.Abs(_place.Y - at.Y) >= 0.25)
        {
            _place.X = at.X;
            _place.Y = at.Y;
        }

        if (Math.Abs(_turn.Angle - heading) >= 0.5) _turn.Angle = heading;
    }

    private void DrawLive(bool force)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        var edges =
            World is not null && ShowGuides && Self is { } self && w >= 2 && h >= 2
            ? Edges(self, w, h)
            : [];

        // The idle note shows Empty, not the hint. The hint only appears in the centred text used
        // when there is no world.
        var idle = EmptyHint is not null && Markers.Count == 0 && Guides.Count == 0
            && !string.IsNullOrEmpty(Empty);
        var key = new HashCode();
        key.Add(w);
        key.Add(h);
        key.Add(World is null);
        key.Add(Empty);
        key.Add(EmptyHint);
        key.Add(idle);
        key.Add(_hover);
        // The pointer counts only while a marker is hovered, so moving over empty map never
        // redraws the overlay.
        key.Add(_hover is null ? null : _mouse);
        // The status text depends on the time, so a change in it redraws the tip.
        if (_hover?.Tag is Boss b)
            key.Add(MapScene.BossStatus(b, DateTimeOffset.UtcNow, out _));
        foreach (var (colour, arrow, angle) in edges)
        {
            key.Add(colour);
            key.Add(Math.Round(arrow.X));
            key.Add(Math.Round(arrow.Y));
            key.Add(Math.Round(angle));
        }
        var build = key.ToHashCode();
        if (!force && build == _liveKey) return;
        _liveKey = build;

        using var dc = _live.RenderOpen();
        if (w < 2 || h < 2) return;
        if (World is null)
        {
            Centered(dc, Empty ?? "", EmptyHint, w, h);
            return;
        }

        foreach (var (colour, arrow, angle) in edges)
        {
            dc.PushTransform(new TranslateTransform(arrow.X, arrow.Y));
            dc.PushTransform(new RotateTransform(angle));
            // Edge is 12 by 12 with its tip at (12,6) pointing along +x. Centring it first makes
            // the rotation turn it about its middle toward the target.
            dc.PushTransform(new TranslateTransform(-6, -6));
            dc.DrawGeometry(Paint(colour).fill, Black15, Edge);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        if (_hover is not null && _mouse is { } at) DrawTip(dc, _hover, at, w);
        if (idle) BottomNote(dc, Empty!, w, h);
    }

    private void DrawTiles(DrawingContext dc, MapWorld world, double w, double h)
    {
        // The first level giving at least 80% of the screen scale is used, so a level may be
        // stretched up to 1.25 times. When none reaches it, the finest level is used.
        var level = world.MaxZ;
        for (var i = 0; i <= world.MaxZ; i++)
            if (world.PixelsAt(i) >= Scale * 0.8) { level = i; break; }

        var width = 512.0 / world.PixelsAt(level);
        var (left, top) = ToWorld(new Point(-Slack, -Slack));
        var (right, bottom) = ToWorld(new Point(w + Slack, h + Slack));
        var x0 = Math.Max(0, (int)Math.Floor((left - world.Sx) / width));
        var x1 = Math.Min(world.TilesAcross(level) - 1, (int)Math.Floor((right - world.Sx) / width));
        var y0 = Math.Max(0, (int)Math.Floor((top - world.Sy) / width));
        // The tile range includes the slack band and is held to the grid of that level.
        var y1 = Math.Min(world.TilesDown(level) - 1, (int)Math.Floor((bottom - world.Sy) / width));
        // A huge count is a malformed world file; drawing nothing beats stalling.
        if (Assets is null || x1 - x0 > 26 || y1 - y0 > 26) return;

        for (var ty = y0; ty <= y1; ty++)
            for (var tx = x0; tx <= x1; tx++)
            {
                // Printed art carries an antialiased seam on every edge, so the
                // tiles must meet at their shared edge: snap both ends rather
                // than sizing the tile once and adding it to the position.
                var a = ToScreen(world.Sx + tx * width, world.Sy + ty * width);
                var b = ToScreen(world.Sx + (tx + 1) * width, world.Sy + (ty + 1) * width);
                var target = new Rect(new Point(Math.Floor(a.X), Math.Floor(a.Y)),
                    new Point(Math.Ceiling(b.X), Math.Ceiling(b.Y)));

                // The wanted tile once it has arrived; until then the nearest
                // coarser level that has, clipped to this cell.
                if (Assets.Tile(world, level, tx, ty, true) is { } medium)
                {
                    dc.DrawImage(medium, target);
                    continue;
                }
                for (var above = level - 1; above >= 0; above--)
                {
                    // Each coarser level halves the grid. Example: at level 3 drawn from level 1,
                    // step is 4, and tile 9 falls in parent 2.
                    var step = 1 << (level - above);
                    if (Assets.Tile(world, above, tx / step, ty / step, false)
                        is not { } under) continue;
                    var cell = width * step;
                    var origin = ToScreen(world.Sx + tx / step * cell, world.Sy + ty / step * cell);
                    var beyond = ToScreen(world.Sx + (tx / step + 1) * cell,
                        world.Sy + (ty / step + 1) * cell);
                    // Each cell draws only its own part of the parent, so neighbouring cells
                    // together rebuild the whole parent tile.
                    dc.PushClip(new RectangleGeometry(target));
                    dc.DrawImage(under, new Rect(origin, beyond));
                    dc.Pop();
                    break;
                }
            }
    }

    /// <summary>Region and village names over the tiles.</summary>
    private void DrawAreas(DrawingContext dc, double w, double h)
    {
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var area in Areas)
        {
            // Villages keep their name as written; regions are upper-cased in the app's language
            // and drawn larger and bold.
            var waymark = area.Type == "Village";
            // Villages show from a closer zoom than regions.
            if (Zoom < (waymark ? -2.25 : -3.25)) continue;
            var at = ToScreen(area.X, area.Y);
            if (at.X < -228 || at.Y < -148 || at.X > w + 100 + Slack || at.Y > h + 20 + Slack)
                continue;
            dc.PushTransform(new TranslateTransform(at.X, at.Y));
            var text = Label(waymark ? area.Name : area.Name.ToUpper(Lang.Culture), waymark, dip);
            dc.DrawGeometry(null, LabelPen, text);
            dc.DrawGeometry(waymark ? Brushes.Khaki : Brushes.WhiteSmoke, null, text);
            dc.Pop();
        }
    }

    /// <summary>Outlined text is a geometry, and a geometry must be rebuilt when
    /// the scale of its screen transform changes. Kept by text and style so the
    /// same names are not rebuilt on every slide of the camera.</summary>
    private Geometry Label(string text, bool village, double dip)
    {
        // Geometry is built for one DPI, so a DPI change empties the cache.
        if (dip != _labelsDip) { _labels.Clear(); _labelsDip = dip; }
        if (_labels.TryGetValue((text, village), out var built)) return built;
        var ruling = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            village ? Face : Bold, village ? 11 : 12, Brushes.White, dip);
        // The origin sits half a width and half a height back, so the text centres on the area
        // point.
        return _labels[(text, village)] = Frozen(ruling.BuildGeometry(
            new Point(-ruling.Width / 2, -ruling.Height / 2)));
    }

    private (Brush fill, Pen edge) Paint(Color color)
    {
        if (_brushes.TryGetValue(color, out var ready)) return ready;
        return _brushes[color] = (
            Frozen(new SolidColorBrush(color)),
            Frozen(new Pen(new SolidColorBrush(color), 2)));
    }

    /// <summary>
    /// The size factor is 0.75 at zoom −2 and 0.99 at zoom 0. It reaches the 1.15 cap just past
    /// zoom 1 and the 0.55 floor just below zoom −3.6.
    /// </summary>
    private void DrawMarkers(DrawingContext dc, double w, double h)
    {
        // The dot grows as you zoom in and is capped, so a pin that was a
        // recognisable target on screen does not need more pixels afterwards.
        var size = Math.Clamp(0.75 + 0.12 * (Zoom + 2), 0.55, 1.15);

        // Only markers near this view are kept, with their screen points.
        var visible = new List<(MapMarker marker, Point at)>();
        var onScreen = 0;
        foreach (var m in Markers)
        {
            var at = ToScreen(m.X, m.Y);
            if (at.X < -148 || at.Y < -148 || at.X > w + 20 + Slack || at.Y > h + 20 + Slack)
                continue;
            visible.Add((m, at));
            // Only markers within 20 pixels of the card count toward the batching threshold; the
            // slack band does not.
            if (at.X >= -20 && at.Y >= -20 && at.X <= w + 20 && at.Y <= h + 20) onScreen++;
        }

        // Where many points are on screen, one ellipse each costs a
        // tessellation per point; one batched geometry per colour costs a few
        // calls however many points it holds.
        if (onScreen > 700)
        {
            foreach (var group in visible.GroupBy(v => v.marker.Color))
            {
                var figures = new StreamGeometry();
                using (var g = figures.Open())
                    foreach (var (_, at) in group)
                    {
                        // Two half arcs of radius 2.5. A single arc cannot close a circle, since
                        // its start and end would coincide.
                        g.BeginFigure(new Point(at.X - 2.5, at.Y), true, true);
                        g.ArcTo(new Point(at.X + 2.5, at.Y), new Size(2.5, 2.5), 0, false,
                            SweepDirection.Clockwise, true, false);
                        g.ArcTo(new Point(at.X - 2.5, at.Y), new Size(2.5, 2.5), 0, false,
                            SweepDirection.Clockwise, true, false);
                    }
                figures.Freeze();
                dc.DrawGeometry(Paint(group.Key).fill, null, figures);
            }
            // The batched path draws plain dots only: no icons, order, opacity or hit points, so
            // no tips either.
            return;
        }

        // Drawn in marker order, so a higher order lands on top.
        foreach (var (m, at) in visible.OrderBy(v => v.marker.Order))
        {
            var (fill, edge) = Paint(m.Color);
            // Opacity is pushed only below full, which saves a layer for most markers.
            var dim = m.Opacity < 0.999;
            if (dim) dc.PushOpacity(m.Opacity);

            // An icon below its own zoom is drawn as a plain dot.
            var shown = m.Kind == MarkerKind.Icon && Zoom < m.IconZoom
                ? MarkerKind.Dot
                : m.Kind;
            double reach;
            switch (shown)
            {
                case MarkerKind.Icon:
                {
                    var art = m.Image ?? Assets?.Icon(m.Icon);
                    // Bare icons follow their own size curve with the zoom.
                    var icon = 26 * m.Size * (m.Bare ? Math.Clamp(0.95 + 0.08 * (Zoom + 2), 0.8, 1.2) : size);
                    // Reach uses the size before rounding.
                    reach = icon / 2 + 2;
                    if (art is null)
                    {
                        dc.DrawEllipse(fill, Black2, at, 6 * m.Size * size, 6 * m.Size * size);
                        break;
                    }
                    // A whole size, or the art is resampled against its
                    // neighbours and shimmers while it stands still.
                    icon = Math.Round(icon);
                    // Position is rounded as well as size, so the art lands on whole pixels.
                    var where = new Rect(Math.Round(at.X - icon / 2), Math.Round(at.Y - icon / 2),
                        icon, icon);
                    if (!m.Bare)
                        dc.DrawRoundedRectangle(Plate, edge,
                            new Rect(where.X - 2, where.Y - 2, icon + 4, icon + 4), 7 * size, 7 * size);
                    dc.DrawImage(art, where);
                    break;
                }
                case MarkerKind.Live:
                {
                    var pulse = Frozen(new Pen(new SolidColorBrush(
                        Color.FromArgb(112, m.Color.R, m.Color.G, m.Color.B)), 4));
                    var art = m.Image ?? Assets?.Icon(m.Icon);
                    if (art is not null)
                    {
                        var icon = Math.Round(24 * m.Size * size);
                        var where = new Rect(Math.Round(at.X - icon / 2), Math.Round(at.Y - icon / 2),
                            icon, icon);
                        reach = icon / 2 + 3;
                        dc.DrawEllipse(null, pulse, at, reach + 1, reach + 1);
                        if (!m.Bare) dc.DrawEllipse(Plate, edge, at, icon / 2 + 2, icon / 2 + 2);
                        dc.DrawImage(art, where);
                        break;
                    }
                    reach = 6 * m.Size;
                    dc.DrawEllipse(null, pulse, at, reach + 2, reach + 2);
                    dc.DrawEllipse(fill, White2, at, reach, reach);
                    break;
                }
                default:
                    // A plain dot with a dark outline.
                    reach = 5.5 * m.Size * size;
                    dc.DrawEllipse(fill, Black2, at, reach, reach);
                    break;
            }

            if (dim) dc.Pop();
            // The hit radius is at least 7, and the pointer test adds 3 more, so small dots can
            // still be pointed at.
            if (!string.IsNullOrEmpty(m.Title))
                _hits.Add((m, at, Math.Max(reach, 7)));
        }
    }

    private static readonly Geometry Arrow =
        Geometry.Parse("M 8,0 L 15,18 L 8,14 L 1,18 Z");
    private static readonly Geometry Edge =
        Geometry.Parse("M 0,0 L 12,6 L 0,12 L 3,6 Z");
    private static readonly Brush ArrowFill =
        Frozen(new SolidColorBrush(Color.FromRgb(194, 172, 255)));
    private static readonly Brush StaleFill =
        Frozen(new SolidColorBrush(Color.FromRgb(107, 107, 117)));
    private static readonly Pen White2 = Frozen(new Pen(Brushes.White, 2));
    private static readonly Pen Black15 =
        Frozen(new Pen(new SolidColorBrush(Color.FromArgb(224, 0, 0, 0)), 1.5));
    private static readonly Pen Black2 =
        Frozen(new Pen(new SolidColorBrush(Color.FromArgb(208, 0, 0, 0)), 2));
    private static readonly Brush Plate =
        Frozen(new SolidColorBrush(Color.FromRgb(20, 31, 54)));
    private static readonly Brush Pill =
        Frozen(new SolidColorBrush(Color.FromArgb(235, 14, 24, 46)));
    private static readonly Brush Muted =
        Frozen(new SolidColorBrush(Color.FromRgb(185, 197, 227)));
    private static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);
    private static readonly Pen SelfPen = Frozen(new Pen(Brushes.White, 1.2) { LineJoin = PenLineJoin.Round });
    private static readonly Pen LabelPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 3) { LineJoin = PenLineJoin.Round });

    /// <summary>
    /// Example: 1530 becomes "1.5" in the kilometre text.
    /// </summary>
    internal static string Distance(double metres) => metres < 1000
        ? L("mapMetres", Math.Round(metres))
        : L("mapKilometres", (metres / 1000).ToString("0.0", Lang.Culture));

    /// <summary>The nearest point of a guide, a live one before any static one.
    /// A static point under 50 away is passed over while the guide has others.
    /// The last element is the distance divided by 100.</summary>
    internal static (double x, double y, double? z, bool live, double km)? Nearest(
        MapGuide guide, MapSelf self)
    {
        (double x, double y, double? z, bool live, double km)? best = null;
        // Live points are tried first, and the first pass that finds anything returns. A live
        // point therefore wins even when a static one is nearer.
        foreach (var want in new[] { true, false })
        {
            foreach (var (x, y, z, live) in guide.Points.Where(p => p.Item4 == want))
            {
                var km = Math.Sqrt(Math.Pow(x - self.X, 2) + Math.Pow(y - self.Y, 2)) / 100;
                // The skip applies only to static points and only when the guide has more than one
                // point.
                if (!want && km < 50 && guide.Points.Count > 1) continue;
                if (best is null || km < best.Value.km)
                    best = (x, y, z, want, km);
            }
            if (best is not null) return best;
        }
        // A guide with several points, all of them static and under 50 away, gives no nearest.
        if (guide.Points.Count != 1) return null;
        var (x0, y0, z0, live0) = guide.Points[0];
        return (x0, y0, z0, live0,
            Math.Sqrt(Math.Pow(x0 - self.X, 2) + Math.Pow(y0 - self.Y, 2)) / 100);
    }

    /// <summary>Distance to the nearest point of a guide: a colour can repeat at
    /// several places, and the caption names the closest of those.</summary>
    internal static double? Closest(MapGuide guide, MapSelf self)
    {
        if (guide.Points.Count == 0) return null;
        // Unlike Nearest, no point is skipped and live and static count alike.
        var distance = guide.Points.Min(p =>
            Math.Sqrt(Math.Pow(p.Item1 - self.X, 2) + Math.Pow(p.Item2 - self.Y, 2)));
        return distance / 100;
    }

    private List<(Color colour, Point arrow, double angle)> Edges(MapSelf self,
        double w, double h)
    {
        var found = new List<(Color, Point, double)>();
        foreach (var guide in Guides)
        {
            // km is the distance over 100; at 50 or under a guide gets no arrow. An arrow is also
            // dropped when any of the guide's points is on the card, even one that is not the
            // nearest.
            if (Nearest(guide, self) is not { } near || near.km <= 50) continue;
            // A guide with a point on the card needs no arrow at its edge.
            if (guide.Points.Any(p => { var at = ToScreen(p.Item1, p.Item2);
                    return at.X >= 0 && at.Y >= 0 && at.X <= w && at.Y <= h; })) continue;
            var target = ToScreen(near.x, near.y);
            var dx = target.X - w / 2;
            var dy = target.Y - h / 2;
            // At the centre there is no bearing.
            if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) continue;
            // The nearer edge decides, so the arrow stays inside the card.
            var divide = Math.Min((w / 2 - 12) / Math.Max(Math.Abs(dx), 0.01),
                (h / 2 - 12) / Math.Max(Math.Abs(dy), 0.01));
            // Example: card 400×300, target at dx=1000, dy=100. The factors are 188/1000=0.188 and
            // 138/100=1.38. The smaller one puts the arrow at (388, 168.8), 12 pixels inside the
            // right edge.
            found.Add((guide.Color,
                new Point(w / 2 + dx * divide, h / 2 + dy * divide),
                Math.Atan2(dy, dx) * 180 / Math.PI));
        }
        return found;
    }

    private void DrawTip(DrawingContext dc, MapMarker m, Point mouse, double w)
    {
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var title = new FormattedText(m.Title, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Bold, 12.5, Brushes.White, dip)
        { MaxTextWidth = 280, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };
        // A boss shows its live status instead of the fixed line.
        var sub = m.Tag is Boss boss
            ? MapScene.BossStatus(boss, DateTimeOffset.UtcNow, out _)
            : m.Sub;
        FormattedText? note = string.IsNullOrEmpty(sub) ? null : new(sub,
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Face, 11, Muted, dip)
        { MaxTextWidth = 280, MaxLineCount = 3, Trimming = TextTrimming.CharacterEllipsis };
        var wide = Math.Max(title.Width, note?.Width ?? 0) + 18;
        var tall = title.Height + (note is null ? 0 : note.Height + 2) + 12;
        // Above and to the right of the pointer, pulled back in at the edges.
        var left = Math.Min(mouse.X + 14, w - wide - 4);
        var top = Math.Max(4, mouse.Y - tall - 10);
        dc.DrawRoundedRectangle(Pill,
            Frozen(new Pen(new SolidColorBrush(Color.FromArgb(96, 166, 182, 254)), 1)),
            new Rect(left, top, wide, tall), 8, 8);
        dc.DrawText(title, new Point(left + 9, top + 6));
        if (note is not null)
            dc.DrawText(note, new Point(left + 9, top + 8 + title.Height));
    }

    /// <summary>Empty states are written across the middle of the map.</summary>
    private void Centered(DrawingContext dc, string text, string? hint, double w, double h)
    {
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var head = new FormattedText(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Bold, 13, Brushes.White, dip)
        { MaxTextWidth = Math.Max(40, w - 32), TextAlignment = TextAlignment.Center };
        FormattedText? line = hint is null ? null : new(hint, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Face, 11.5, Muted, dip)
        { MaxTextWidth = Math.Max(40, w - 32), TextAlignment = TextAlignment.Center };
        var height = head.Height + (line is null ? 0 : line.Height + 6);
        dc.DrawText(head, new Point(16, (h - height) / 2));
        if (line is not null)
            dc.DrawText(line, new Point(16, (h - height) / 2 + head.Height + 6));
    }

    private void BottomNote(DrawingContext dc, string text, double w, double h)
    {
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var line = new FormattedText(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Face, 11, Muted, dip)
        { MaxTextWidth = Math.Max(40, w - 40), TextAlignment = TextAlignment.Center };
        dc.DrawRoundedRectangle(Pill, null,
            new Rect(12, h - line.Height - 20, w - 24, line.Height + 10), 8, 8);
        dc.DrawText(line, new Point(20, h - line.Height - 15));
    }

    // Dragging pans on an interactive map and on one that allows panning.
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!Interactive && !Pan) return;
        _dragFrom = e.GetPosition(this);
        // Capture keeps the drag going after the pointer leaves the card.
        CaptureMouse();
        e.Handled = true;
        // A double-click zooms in one step at the pointer, on an interactive
        // map only.
        if (Interactive && e.ClickCount == 2)
        {
            ZoomAt(e.GetPosition(this), 1);
            // A double-click zooms instead of starting a drag.
            _dragFrom = null;
            ReleaseMouseCapture();
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!Interactive && !Pan) return;
        _dragFrom = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A drag pans; otherwise the marker under the pointer is named.
        if (!Interactive && !Tips && !Pan) return;
        var at = e.GetPosition(this);
        _mouse = at;

        if ((Interactive || Pan) && _dragFrom is { } from && e.LeftButton == MouseButtonState.Pressed)
        {
            var delta = at - from;
            // While following, a move under 4 pixels is not yet a drag.
            if (delta.Length >= 4 || !Follow)
            {
                CenterX -= delta.X / Scale;
                CenterY -= delta.Y / Scale;
                // Moving the start forward makes each later delta count only the new motion.
                _dragFrom = at;
                // The first real drag stops following and tells listeners.
                if (Follow)
                {
                    Follow = false;
                    UserMoved?.Invoke();
                }
                Slide();
            }
            return;
        }

        // Hit points were stored in scene coordinates at the last full paint, so the pointer is
        // moved back by the current slide before it is compared with them.
        var local = new Point(at.X - _shift.X, at.Y - _shift.Y);
        var boss = _hits
            .Where(h => (h.place - local).Length <= h.reach + 3)
            .OrderBy(h => (h.place - local).Length)
            .Select(h => h.marker)
            .FirstOrDefault();
        _hover = boss;
        DrawLive(false);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _mouse = null;
        if (_hover is not null) { _hover = null; DrawLive(false); }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!Interactive) return;
        // Each notch is half a step, whatever the size of the wheel delta.
        ZoomAt(e.GetPosition(this), e.Delta > 0 ? 0.5 : -0.5);
        e.Handled = true;
    }

    internal void ZoomAt(Point at, double step)
    {
        // The pointed world point is read before the zoom changes it.
        var (worldX, worldY) = ToWorld(at);
        Zoom = Math.Clamp(Zoom + step, Lowest, MaxZoom);
        // While following, the centre stays on the player, so zoom pivots on the player rather
        // than the pointer.
        if (!Follow)
        {
            CenterX = worldX - (at.X - ActualWidth / 2) / Scale;
            CenterY = worldY - (at.Y - ActualHeight / 2) / Scale;
        }
        // Raised on every zoom, following or not.
        UserMoved?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// A frozen object can no longer change and can be shared between drawings.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    { freezable.Freeze(); return freezable; }

    /// <summary>Checks of the map's arithmetic that need no window.</summary>
    internal static void SelfTest()
    {
        static MapMarker Mark(double by) => new()
        {
            X = by, Y = 0, Title = "a", Color = Colors.Gold,
        };

        // Pet goal levels.
        if (!MapPage.NeedsGoal(0, [1, 3])
            || MapPage.NeedsGoal(1, [1, 3])
            || !MapPage.NeedsGoal(2, [1, 3])
            || MapPage.NeedsGoal(3, [1, 2, 3])
            || MapPage.NeedsGoal(0, []))
            throw new Exception("Map pet goal levels failed");

        // One static point at 2000 (20 after the division by 100), one at 9000 (90), and a live
        // one at 20000 (200).
        var self = new MapSelf(0, 0, 0, 90, true);
        // A far target zooms out to fit; one closer than a pixel gives no zoom.
        if (AutoZoom(self, [(30000, 0)], 340, 320) != -1.25
            || AutoZoom(self, [(10, 0)], 340, 320) is not null)
            throw new Exception("Map autozoom failed");

        // A live point wins over static ones, and a static point under 50 is
        // passed over while the guide has others.
        var guide = new MapGuide
        {
            Points =
            [
                (2000, 0, null, false), (9000, 0, null, false), (20000, 0, null, true),
            ],
        };
        if (Nearest(guide, self) is not { } runner || !runner.live || runner.km != 200)
            throw new Exception("Map guide must prefer a live target");
        guide.Points.RemoveAt(2);
        if (Nearest(guide, self) is not { } clear || clear.x != 9000)
            throw new Exception("Map guide must skip a static spawn under 50 m");

        // Screen and world stay inverses, whatever the zoom.
        var view = new MapView { Width = 400, Height = 300 };
        // Measure and Arrange give the view an actual size without a window.
        view.Measure(new Size(400, 300));
        view.Arrange(new Rect(0, 0, 400, 300));
        view.CenterX = 1000;
        view.CenterY = -500;
        view.Zoom = 0;
        var projected = view.ToScreen(2000, -500);
        var restored = view.ToWorld(projected);
        // Expected X is 200 + 1000 × Base, about 210.04.
        if (Math.Abs(projected.X - (400 / 2 + 1000 * Base)) > 0.001
            || Math.Abs(restored.Item1 - 2000) > 0.001 || Math.Abs(restored.Item2 + 500) > 0.001)
            throw new Exception("Map screen transform failed");

        // Cases: 50/scale world units slide exactly 50 pixels. −10.3/scale at a device scale of
        // 1.25 gives 10.4. 200 pixels is past 112. A doubled scale cannot reuse the scene.
        var scale = view.Scale;
        // A whole-pixel step slides; at 125% the step snaps to device pixels;
        // a long move or a new scale repaints.
        if (Offset(1000, 0, scale, 1000 - 50 / scale, 0, scale, 1) is not (50, 0)
            || Offset(0, 0, scale, 0, (-10.3) / scale, scale, 1.25) is not { } snapped
            || Math.Abs(snapped.y - 10.4) > 1e-9
            || Offset(0, 0, scale, 200 / scale, 0, scale, 1) is not null
            || Offset(0, 0, scale, 0, 0, scale * 2, 1) is not null)
            throw new Exception("Map slide offset failed");

        // A fresh list of the same markers keeps the scene; a marker moved by
        // whole pixels repaints it.
        view.Markers = [Mark(0)];
        var settled = view.SceneKey();
        view.Markers = [Mark(0)];
        if (view.SceneKey() != settled) throw new Exception("Map scene key must not change for the same markers");
        // A move of 3/scale units is a 3-pixel change, so the key must differ.
        view.Markers = [Mark(3 / scale)];
        if (view.SceneKey() == settled) throw new Exception("Map scene key must change for a moved marker");
    }
}
