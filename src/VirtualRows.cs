using System.Windows;
using System.Windows.Controls;

namespace AionDropTracker;

/// <summary>
/// The achievements page's scrolling row list. The page builds each row itself and adds it to
/// Children; a virtualising panel lays out and draws only the rows in view, so a long list of
/// achievements scrolls without measuring every card.
/// </summary>
internal sealed class VirtualRows : ItemsControl
{
    internal VirtualRows()
    {
        Focusable = false;
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        // A row is its own container, so the panel can only virtualise when it scrolls itself.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        scroll.SetValue(FocusableProperty, false);
        scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        Template = new ControlTemplate(typeof(ItemsControl)) { VisualTree = scroll };
        VirtualizingPanel.SetIsVirtualizing(this, true);
        // Pixel steps: rows differ in height (pass cards, headers), and item steps would jump.
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
    }

    /// <summary>The rows, top to bottom.</summary>
    internal ItemCollection Children => Items;
}
