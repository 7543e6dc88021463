/*
 * Shows a small click-through, always-on-top card beside an owner overlay window for one gathering
 * node: its icon, name, distance, a height row and an arrow turned toward it. The constructor
 * builds the layout once and keeps the changing elements in fields. Update then rewrites only
 * those elements for each new reading, so it can be called repeatedly. Once loaded, the window
 * registers itself with the owner's layout manager, and a static self-test checks the arrow and
 * card styling against fixed values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AionDropTracker.Services;
namespace AionDropTracker;
/// <summary>Gathering-theme twin of the cube radar.</summary>
internal sealed class ResourceRadarWindow : Window
{
    private readonly GatheringCatalog _catalog;
    private readonly Image _icon = new()
    {
        Width = 36,
        Height = 36,
        Margin = new Thickness(0, 0, 9, 0)
    };

    private readonly TextBlock _name = new()
    {
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    private readonly TextBlock _distance = new()
    {
        FontSize = 14,
        Margin = new Thickness(0, 3, 0, 0),
        Foreground = new SolidColorBrush(Color.FromRgb(167, 207, 255))
    };

    private readonly CubeHeightIndicator _height = new();
    private readonly RotateTransform _rotation = new();
    /// <summary>
    /// Key of the kind whose icon is shown now; Update compares against it so the catalog icon is
    /// fetched only when the kind changes.
    /// </summary>
    private int _key;

    internal ResourceRadarWindow(OverlayWindow owner, GatheringCatalog catalog)
    {
        _catalog = catalog;
        Owner = owner;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        Width = owner.AttachmentWidth;

        // Two rows by three columns. The first row holds the icon, a stretching text column and a
        // fixed 38-unit arrow column; the height indicator spans all three columns on the second
        // row.
        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        Grid.SetColumn(_icon, 0);
        grid.Children.Add(_icon);

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(_name);
        text.Children.Add(_distance);
        TextBlock.SetFontSize(_height, 13);
        TextBlock.SetForeground(_height, new SolidColorBrush(Color.FromRgb(185, 197, 227)));
        _height.Margin = new Thickness(0, 4, 0, 0);
        Grid.SetRow(_height, 1);
        Grid.SetColumnSpan(_height, 3);
        grid.Children.Add(_height);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        System.Windows.Shapes.Path arrow = CreateDirectionArrow(_rotation);
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);

        Content = CreateCard(grid);
        // The name text inherits white from here; the distance and height elements set their own
        // foreground, so they keep their colours.
        TextBlock.SetForeground((Border)Content, Brushes.White);
        SourceInitialized += (_, _) =>
        {
            // The handle exists only once the source is initialised, hence this event. Extended
            // style index -20 gains WS_EX_TRANSPARENT, WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, so
            // clicks pass through, showing the window never takes focus and it stays out of
            // Alt+Tab.
            nint handle = new WindowInteropHelper(this).Handle;
            SetWindowLongPtr(handle, -20, GetWindowLongPtr(handle, -20) | 0x20 | 0x08000000 | 0x80);
        };
        Loaded += (_, _) => OverlayLayoutManager.For(owner).Register(this, 60);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    /// <summary>
    /// The path is a notched arrowhead pointing up at angle 0, stretched from its 14 by 18 bounds
    /// to 22 by 26; the centred transform origin makes the shared rotation spin it in place.
    /// </summary>
    private static System.Windows.Shapes.Path CreateDirectionArrow(RotateTransform rotation) => new()
    {
        Data = Geometry.Parse("M 8,0 L 15,18 L 8,14 L 1,18 Z"),
        Width = 22,
        Height = 26,
        Stretch = Stretch.Fill,
        Fill = new SolidColorBrush(Color.FromRgb(194, 172, 255)),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        RenderTransformOrigin = new Point(.5, .5),
        RenderTransform = rotation
    };

    /// <summary>
    /// The left edge is thicker than the others (3 against 1), drawing an accent stripe down the
    /// card.
    /// </summary>
    private static Border CreateCard(UIElement content) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(242, 20, 31, 54)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(140, 153, 128, 201)),
        BorderThickness = new Thickness(3, 1, 1, 1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(10, 5, 10, 5),
        Child = content
    };

    internal void Update(GatheringCatalog.Kind kind, GatheringRadar.Node node, CubeMinimap.Reading at)
    {
        if (_key != kind.Key) { _key = kind.Key; _icon.Source = _catalog.Icon(kind.Key); }
        _name.Text = kind.Name;
        _distance.Text = Lang.L("cs418", at.Metres);
        _height.Update(at.HeightMetres);
        // Node coordinates pass through Z3 before Bearing; a positive angle turns the upward arrow
        // clockwise.
        _rotation.Angle = CubeNativePosition.Bearing(at, CubeMinimap.Z3(node.X), CubeMinimap.Z3(node.Y));
    }

    internal static void CleanupStyleSelfTest()
    {
        var rotation = new RotateTransform(123);
        var arrow = CreateDirectionArrow(rotation);
        var original = Geometry.Parse("M 8,0 L 15,18 L 8,14 L 1,18 Z");
        // Geometry is compared by string form because two parses yield different objects.
        // ReferenceEquals confirms the arrow uses the passed transform, which is how Update's
        // angle reaches it.
        if (arrow.Width != 22 || arrow.Height != 26 || arrow.Stretch != Stretch.Fill ||
            arrow.Fill is not SolidColorBrush arrowFill || arrowFill.Color != Color.FromRgb(194, 172, 255) ||
            arrow.Data.ToString() != original.ToString() || !ReferenceEquals(arrow.RenderTransform, rotation))
            throw new InvalidOperationException("Gathering arrow differs from the original cube arrow style/rotation");

        var card = CreateCard(new Grid());
        if (card.BorderThickness != new Thickness(3, 1, 1, 1) || card.CornerRadius != new CornerRadius(12) ||
            card.Background is not SolidColorBrush bg || bg.Color != Color.FromArgb(242, 20, 31, 54) ||
            card.BorderBrush is not SolidColorBrush border || border.Color != Color.FromArgb(140, 153, 128, 201))
            throw new InvalidOperationException("Gathering card differs from the original purple cube card style");
        // Height behaviour is checked by the indicator's own test; any failure throws before the
        // pass line is written.
        CubeHeightIndicator.SelfTest();
        Console.WriteLine("Cleanup gathering style PASSED: original cube geometry/purple/22x26, original rotation, purple card, shared height behavior");
    }
}
