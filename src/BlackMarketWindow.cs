using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// The Black Cloud stock list: a small always-on-top window with the goods of the open shop
/// tab, their discount and pet state, and the time to the next refresh. Its place is kept in
/// the overlay settings; closing it hides this stock until a new one opens.
/// </summary>
internal sealed partial class BlackMarketWindow : Window
{
    readonly OverlaySettings _settings;
    readonly Icons _icons;
    readonly StackPanel _rows = new();
    readonly TextBlock _head = new() { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };

    internal BlackMarketWindow(OverlaySettings settings, Icons icons, Action save, Action closed)
    {
        _settings = settings;
        _icons = icons;
        Title = Lang.L("bmTitle");
        Width = 320;
        SizeToContent = SizeToContent.Height;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        SetResourceReference(BackgroundProperty, "Back");
        SetResourceReference(ForegroundProperty, "Ink");
        if (!double.IsNaN(settings.BlackMarketLeft) && !double.IsNaN(settings.BlackMarketTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = settings.BlackMarketLeft;
            Top = settings.BlackMarketTop;
        }
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(_head);
        root.Children.Add(_rows);
        Content = root;
        LocationChanged += (_, _) => { settings.BlackMarketLeft = Left; settings.BlackMarketTop = Top; };
        Deactivated += (_, _) => save();
        // Closing by the user only hides the list; MainWindow remembers which stock was closed.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            Hide();
            save();
            closed();
        };
    }

    /// <summary>Redraws the list for the stock; rows the settings hide are left out.</summary>
    internal void Draw(BlackMarket.Stock stock, IReadOnlyList<BlackMarket.Row> rows, DateTimeOffset now)
    {
        var left = stock.RefreshAt - now;
        _head.Text = Lang.L("bmRefreshIn", $"{Math.Max(0, (int)left.TotalHours)}:{Math.Max(0, left.Minutes):00}");
        _rows.Children.Clear();
        foreach (var row in rows)
        {
            if (_settings.BlackMarketHideMaxed && row.Maxed) continue;
            if (_settings.BlackMarketHideOwned && row.Skin is { Owned: true }) continue;
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2), Opacity = row.Goods.SoldOut || row.Maxed ? 0.5 : 1 };
            var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 0), Source = _icons.Of(row.Goods.Item) };
            DockPanel.SetDock(icon, Dock.Left);
            line.Children.Add(icon);
            if (row.Discount > 0)
            {
                var off = new TextBlock { Text = $"−{row.Discount}%", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                off.SetResourceReference(TextBlock.ForegroundProperty, "Good");
                DockPanel.SetDock(off, Dock.Right);
                line.Children.Add(off);
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = row.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            var state = row.Maxed ? Lang.L("bmMaxed") : row.Pet is not null ? $"{row.Souls}" : "";
            if (state.Length > 0)
            {
                var note = new TextBlock { Text = state, FontSize = 11 };
                note.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
                text.Children.Add(note);
            }
            line.Children.Add(text);
            _rows.Children.Add(line);
        }
    }
}
