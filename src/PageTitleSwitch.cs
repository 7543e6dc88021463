/*
 * Builds a horizontal row with a bold page title followed by a checkbox that reports its state
 * through the set callback. Colours come from the caller's brush lookup by key, and the default
 * label and tooltip are English when Lang.Language is "en" and Russian otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>Page title with an overlay-visibility checkbox to its right.</summary>
internal static class PageTitleSwitch {
    internal static FrameworkElement Build(string title, bool on, Action<bool> set, Func<string, Brush> brush, bool enabled = true, string? label = null) {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = brush("Ink"), VerticalAlignment = VerticalAlignment.Center });
        var toggle = new CheckBox {
            Content = label ?? (Lang.Language == "en" ? "Show progress in overlay" : "Отображать прогресс в оверлее"),
            IsChecked = on, IsEnabled = enabled, FontSize = 12, Foreground = brush("Ink"), Margin = new Thickness(16, 3, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Lang.Language == "en" ? "Show this block in the overlay" : "Показывать этот блок в оверлее" };
        // Click fires only on user interaction, not when IsChecked is set in code. A null checked
        // state is reported as false.
        toggle.Click += (_, _) => set(toggle.IsChecked == true);
        row.Children.Add(toggle);
        return row;
    }
}
