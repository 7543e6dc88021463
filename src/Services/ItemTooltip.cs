/*
 * Builds a hover card for one item at once, using the caller's fallback title and any item picture
 * already cached. Once the item data task completes, it fills in the name, grade colour, meta
 * line, stats and source. The card closes when the mouse leaves the row, and the leave handler
 * then unhooks itself. The update is skipped if the mouse has gone or another card has replaced
 * this one meanwhile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AionDropTracker.Services;

/// Small hover card for one dbaion2.ru item.
public static class ItemTooltip
{
    /// <summary>
    /// Callers can't await this. A failed data task is caught below and ends the method silently.
    /// </summary>
    public static async void Show(FrameworkElement row, Icons icons, int id, string fallback)
    {
        if (id <= 0) return;
        // FindResource throws if one of these brush keys can't be found from the row.
        var ink = (System.Windows.Media.Brush)row.FindResource("Ink")!;
        var faint = (System.Windows.Media.Brush)row.FindResource("Faint")!;
        var panel = (System.Windows.Media.Brush)row.FindResource("PanelSoft")!;
        var line = (System.Windows.Media.Brush)row.FindResource("Line")!;
        var content = new StackPanel { Width = 255 };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // icons.Of also starts the item request, so the data awaited below is usually in flight
        // already.
        var picture = new Image { Width = 32, Height = 32, Stretch = System.Windows.Media.Stretch.UniformToFill, Margin = new Thickness(0, 0, 7, 0), Source = icons.Of(id) };
        var title = new TextBlock { Text = fallback, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, Foreground = ink, Width = 210 };
        header.Children.Add(picture); header.Children.Add(title); content.Children.Add(header);
        var body = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(body);
        content.Children.Add(new TextBlock { Text = "dbaion2.ru", Foreground = faint, FontSize = 10, Margin = new Thickness(0, 7, 0, 0) });
        // IsOpen shows the card immediately at the mouse, offset 14 right and 8 down.
        var tip = new ToolTip { PlacementTarget = row, Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse, HorizontalOffset = 14, VerticalOffset = 8, Content = new Border { Background = panel, BorderBrush = line, BorderThickness = new Thickness(1), Padding = new Thickness(9), Child = content }, HasDropShadow = true, IsOpen = true };
        row.ToolTip = tip;
        MouseEventHandler? leave = null;
        // The handler removes itself, so repeated hovers don't pile handlers up on the row.
        leave = (_, _) => { tip.IsOpen = false; row.MouseLeave -= leave; };
        row.MouseLeave += leave;
        ItemData? item;
        try { item = await icons.Data(id); } catch { return; }
        // After the await the mouse may have left, or a newer Show call may have put its own
        // tooltip on the row.
        if (!row.IsMouseOver || !ReferenceEquals(row.ToolTip, tip) || item is null) return;
        // The request began with the tooltip, so its picture is nearly always cached now.
        picture.Source = icons.Of(id);
        title.Text = string.IsNullOrWhiteSpace(item.Name) ? fallback : item.Name;
        title.Foreground = DropWindow.GradeBrush(item.Grade);
        // Joins the non-blank parts with a middle dot; the level appears only when it is above
        // zero.
        var meta = string.Join(" · ", new[] { item.GradeName, item.Category, item.Level > 0 ? Lang.L("cs478", item.Level) : "" }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (meta.Length > 0) Add(body, meta, faint);
        foreach (var stat in item.Stats) Add(body, stat, ink);
        if (!string.IsNullOrWhiteSpace(item.Source)) Add(body, Lang.L("cs479") + item.Source, faint);
    }

    static void Add(Panel panel, string value, System.Windows.Media.Brush colour)
        => panel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = colour, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
}
