using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace AionDropTracker;

/// <summary>
/// A round swatch showing a colour setting; a click opens a panel of quick swatches, and picking
/// one writes it. An empty or unreadable setting shows the fallback colour.
/// </summary>
internal sealed class ColorPickerButton : Button
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly string _fallback;
    private readonly Border _dot = new() { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
    private readonly Popup _popup = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };

    internal ColorPickerButton(Func<string> get, Action<string> set, IEnumerable<string> swatches, string fallback)
    {
        _get = get;
        _set = set;
        _fallback = fallback;
        Padding = new Thickness(0);
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;
        VerticalAlignment = VerticalAlignment.Center;
        _dot.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = _dot;
        // Eight swatches a row; the same colour listed twice is offered once.
        var grid = new UniformGrid { Columns = 8 };
        foreach (var hex in swatches.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Parse(hex) is not { } color) continue;
            var chip = new Border { Width = 20, Height = 20, Margin = new Thickness(3), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(color), ToolTip = hex, Cursor = Cursors.Hand };
            chip.MouseLeftButtonUp += (_, _) => { _set(hex.ToUpperInvariant()); _popup.IsOpen = false; Draw(); };
            grid.Children.Add(chip);
        }
        var card = new Border { Padding = new Thickness(6), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = grid };
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        _popup.Child = card;
        _popup.PlacementTarget = this;
        Click += (_, _) => _popup.IsOpen = !_popup.IsOpen;
        // The setting can change from the text box beside the swatch, so it is read again each
        // time the swatch is shown or the panel opens.
        Loaded += (_, _) => Draw();
        _popup.Opened += (_, _) => Draw();
        Draw();
    }

    private void Draw() => _dot.Background = new SolidColorBrush(Parse(_get()) ?? Parse(_fallback) ?? Colors.White);

    private static Color? Parse(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try { return (Color)ColorConverter.ConvertFromString(hex.Trim()); }
        catch (FormatException) { return null; }
    }
}
