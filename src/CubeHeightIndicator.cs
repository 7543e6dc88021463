/*
 * Shows a horizontal WPF strip with a localized label, a 16×16 arrow or equals glyph and a rounded
 * height number. Update classifies each height in metres with hysteresis against the previous
 * direction. It then restyles the one reused glyph Path and refreshes the text, tooltip and
 * automation name only when something visible has changed. Null or non-finite input collapses and
 * clears the strip and resets the direction to Level. SelfTest checks the thresholds, glyph reuse,
 * rotation, the fixed slot size and the clearing.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>One element whose stable geometry slot carries a direction plus number.</summary>
public sealed class CubeHeightIndicator : StackPanel
{
    internal enum Direction { Below = -1, Level = 0, Above = 1 }

    /// <summary>
    /// The arrow points up inside a 16×16 box, and Below reuses it turned 180 degrees instead of
    /// having its own geometry.
    /// </summary>
    private static readonly Geometry Arrow = Geometry.Parse("M 1,8 L 8,1 L 15,8 L 11,8 L 11,15 L 5,15 L 5,8 Z");
    private static readonly Geometry Equal = Geometry.Parse("M 2,5 L 14,5 L 14,8 L 2,8 Z M 2,11 L 14,11 L 14,14 L 2,14 Z");
    private static readonly Brush AboveBrush = FrozenBrush(121, 191, 255);
    private static readonly Brush BelowBrush = FrozenBrush(255, 128, 134);
    private static readonly Brush LevelBrush = FrozenBrush(222, 213, 142);
    private readonly Path _glyph;
    private readonly RotateTransform _rotation;
    private readonly TextBlock _value;
    /// <summary>
    /// These cached values are what Update compares against to skip redundant rebuilds, and
    /// _direction also feeds the hysteresis.
    /// </summary>
    private Direction _direction;
    private double? _rounded;
    private string? _language;

    public CubeHeightIndicator()
    {
        // Stretch.None keeps the geometry at its own coordinates so the slot stays 16×16, and the
        // centre origin makes the rotation turn the glyph in place.
        _glyph = new Path { Width = 16, Height = 16, Stretch = Stretch.None,
            RenderTransformOrigin = new Point(.5, .5) };
        _rotation = new RotateTransform();
        // The fixed width keeps the layout from shifting as the number of digits changes.
        _value = new TextBlock { Width = 62, VerticalAlignment = VerticalAlignment.Center };
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Height = 22;
        // The strip stays hidden until the first finite height arrives.
        Visibility = Visibility.Collapsed;
        var label = new TextBlock { Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center };
        // A resource reference lets the label text follow later changes to that resource.
        label.SetResourceReference(TextBlock.TextProperty, "cubeHeightLabel");
        Children.Add(label);
        _glyph.RenderTransform = _rotation;
        Children.Add(new Border { Width = 22, Height = 20, Child = _glyph });
        Children.Add(_value);
    }

    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes these shared static brushes unmodifiable.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A direction is entered at ±2 m but kept down to ±1.5 m, so 1.6 stays Above after Above yet
    /// gives Level after Level. The absolute checks come first, so -3 after Above gives Below.
    /// </summary>
    internal static Direction Classify(double metres, Direction previous)
    {
        if (metres >= 2) return Direction.Above;
        if (metres <= -2) return Direction.Below;
        if (previous == Direction.Above && metres >= 1.5) return Direction.Above;
        if (previous == Direction.Below && metres <= -1.5) return Direction.Below;
        return Direction.Level;
    }

    internal void Update(double? metres)
    {
        // Resetting _direction to Level here means the hysteresis starts fresh after a gap in the
        // data.
        if (metres is not { } m || !double.IsFinite(m))
        {
            Visibility = Visibility.Collapsed;
            _direction = Direction.Level;
            _rounded = null;
            _value.Text = "";
            _glyph.Data = null;                   // no stale icon behind a collapsed slot
            AutomationProperties.SetName(this, ""); // nor a stale accessible name
            ToolTip = null;                       // no leftover height description
            return;
        }

        // The stored direction is passed in, so the result depends on the previous valid update.
        var direction = Classify(m, _direction);
        // Only the magnitude is shown, because the sign is carried by the glyph; for example -2.5
        // becomes 3 and 2.4 becomes 2.
        var rounded = Math.Round(Math.Abs(m), MidpointRounding.AwayFromZero);
        // Rebuild only on a genuine change.
        if (Visibility == Visibility.Visible && direction == _direction
            && rounded == _rounded && _language == Lang.Language)
            return;
        _direction = direction;
        _rounded = rounded;
        // Recording the language makes a later language switch force a rebuild even when the
        // height is unchanged.
        _language = Lang.Language;
        _glyph.Data = direction == Direction.Level ? Equal : Arrow;
        _rotation.Angle = direction == Direction.Below ? 180 : 0;
        _glyph.Fill = direction switch
        {
            Direction.Below => BelowBrush,
            Direction.Above => AboveBrush,
            _ => LevelBrush,
        };
        _value.Text = Lang.L("cs418", rounded);
        string state = direction switch
        {
            Direction.Below => "cubeHeightBelow",
            Direction.Above => "cubeHeightAbove",
            _ => "cubeHeightLevel",
        };
        // The same localized sentence serves as both the screen-reader name and the tooltip.
        var accessible = Lang.L(state, rounded);
        AutomationProperties.SetName(this, accessible);
        ToolTip = accessible;
        Visibility = Visibility.Visible;
    }

    internal static void SelfTest()
    {
        // These cases cover both exact thresholds and both sides of each hysteresis band.
        if (Classify(2, Direction.Level) != Direction.Above || Classify(-2, Direction.Level) != Direction.Below
            || Classify(1.9, Direction.Level) != Direction.Level || Classify(1.6, Direction.Above) != Direction.Above
            || Classify(1.4, Direction.Above) != Direction.Level || Classify(-1.6, Direction.Below) != Direction.Below
            || Classify(-1.4, Direction.Below) != Direction.Level || Classify(-3, Direction.Above) != Direction.Below)
            throw new Exception("Height threshold/hysteresis failed");
        var indicator = new CubeHeightIndicator();
        var glyph = indicator._glyph;
        // The sequence returns to earlier states to show that the same Path and three children are
        // reused.
        foreach (var metres in new[] { 12.0, -8.0, 0, 12, -8 })
        {
            indicator.Update(metres);
            if (!ReferenceEquals(glyph, indicator._glyph) || indicator.Children.Count != 3
                || indicator.Visibility != Visibility.Visible || indicator._glyph.Data is null
                || indicator._rotation.Angle != (metres < -2.0 ? 180 : 0))
                throw new Exception("Height indicator duplicated or wrong direction");
            // Measure and Arrange with unbounded space force a layout pass, so ActualWidth and
            // ActualHeight are computed without a window.
            indicator.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            indicator.Arrange(new Rect(indicator.DesiredSize));
            if (indicator._glyph.ActualWidth != 16 || indicator._glyph.ActualHeight != 16)
                throw new Exception("Height glyph slot changed size");
        }
        indicator.Update(null);
        if (indicator.Visibility != Visibility.Collapsed || indicator._glyph.Data is not null
            || indicator._value.Text.Length != 0)
            throw new Exception("Stale height indicator retained");
        // NaN must collapse the strip just like null.
        indicator.Update(double.NaN);
        if (indicator.Visibility != Visibility.Collapsed) throw new Exception("Invalid height accepted");
        Console.WriteLine("Cube height indicator PASSED: one glyph, blue/red/equal states, stable slot, hysteresis, missing data");
    }
}
