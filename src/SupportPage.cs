/*
 * Builds a support page in code: a themed, scrollable card holding a title, three clickable
 * contact rows and a diagnostics block. Each contact row comes from Contact, which puts an icon
 * and two text lines in a Card border and opens its URL through the shell when clicked. The
 * diagnostics button runs SupportDiagnostics.Export on a worker thread. It reports progress, the
 * resulting path or the error through the one shared _zipState block via Show. Colours are bound
 * by resource key with SetResourceReference, so they follow whatever brushes the merged
 * dictionaries and palette supply at run time.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDropTracker.Services;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

/// <summary>Support &amp; contact page: Telegram group, email, Discord, diagnostic bundle.</summary>
internal sealed class SupportPage : UserControl
{
    internal const string TelegramUrl = "https://t.me/alrodor";
    internal const string Mail = "info@alrodor.example";
    internal const string DiscordUrl = "https://discord.gg/EXAMPLE";
    /// <summary>
    /// One status line shared by every export run; it stays collapsed until Show first writes to
    /// it, and each later message overwrites the previous one.
    /// </summary>
    private readonly TextBlock _zipState = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

    internal SupportPage()
    {
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/PageKit.xaml", UriKind.Relative) });
        PagePalette.Apply(this);
        var stack = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        var card = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack },
        };
        // Resource references are dynamic, so a brush replaced later under the same key repaints
        // the card without rebuilding the page.
        card.SetResourceReference(Border.BackgroundProperty, "PageBg");
        card.SetResourceReference(Border.BorderBrushProperty, "PageLine");

        Content = card;
        stack.Children.Add(Text(L("supportTitle"), 26, "Ink", FontWeights.Bold));
        stack.Children.Add(Text(L("supportLead"), 14, "Dim").Also(t => t.Margin = new Thickness(0, 6, 0, 14)));
        stack.Children.Add(Contact(TelegramIcon(), "Telegram", L("supportTelegramD"), TelegramUrl));
        stack.Children.Add(Contact(MailIcon(), L("supportMail"), Mail, $"mailto:{Mail}"));
        stack.Children.Add(Contact(DiscordIcon(34), "Discord", L("supportDiscordD"), DiscordUrl));

        var diag = Card();
        var diagStack = new StackPanel();
        var zipButton = new Button { Content = L("supportZip"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 6, 14, 6), FontSize = 13 };
        zipButton.Click += async (_, _) =>
        {
            // The button stays disabled for the whole run, so a second click cannot start an
            // overlapping export; the finally block re-enables it after both success and failure.
            zipButton.IsEnabled = false;
            Show(L("supportZipBusy"), "Dim");
            try
            {
                // Export runs on the thread pool to keep the window responsive; after the await,
                // execution resumes on the UI thread, so Show can update _zipState directly.
                var path = await Task.Run(() => SupportDiagnostics.Export(null, null, null));
                Show(L("supportZipDone", path), "Ink");
                // The /select argument asks Explorer to open the containing folder with the file
                // highlighted; an error here is ignored, so the done message stays in place.
                try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); } catch { }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, in the Gold brush, rather than the full
                // exception.
                Show(L("supportZipFailed", ex.Message), "Gold");
            }
            finally { zipButton.IsEnabled = true; }
        };
        diagStack.Children.Add(zipButton);
        diagStack.Children.Add(Text(L("supportZipD"), 12, "Faint").Also(t => t.Margin = new Thickness(0, 8, 0, 0)));
        diagStack.Children.Add(_zipState);
        diag.Child = diagStack;
        diag.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(diag);
    }

    /// <summary>
    /// The brush argument is a resource key, not a colour: "Dim" while busy, "Ink" on success and
    /// "Gold" on failure.
    /// </summary>
    private void Show(string text, string brush)
    {
        _zipState.Text = text;
        _zipState.Visibility = Visibility.Visible;
        _zipState.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    /// <summary>
    /// A null weight falls back to Normal, and wrapping is always on, so long localized strings
    /// break inside the 720px column.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, FontWeight? weight = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// Base tile for the contact rows and the diagnostics block; callers adjust it afterwards, as
    /// the diagnostics block replaces the bottom margin with a top margin of 10.
    /// </summary>
    private static Border Card()
    {
        var border = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 8),
        };
        border.SetResourceReference(Border.BackgroundProperty, "PagePanel");
        border.SetResourceReference(Border.BorderBrushProperty, "PageLine");
        return border;
    }

    private static Border Contact(FrameworkElement icon, string name, string detail, string url)
    {
        var card = Card();
        card.Cursor = Cursors.Hand;
        // For a mail link the tooltip drops the 7-character "mailto:" prefix, so "mailto:a@b"
        // shows "a@b"; other URLs are shown unchanged.
        card.ToolTip = url.StartsWith("mailto:", StringComparison.Ordinal) ? url[7..] : url;
        var dock = new DockPanel();
        icon.Margin = new Thickness(0, 0, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The icon is docked left and added first, so the text stack, added last, fills the
        // remaining width under DockPanel's default LastChildFill.
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Text(name, 15, "Ink", FontWeights.SemiBold));
        texts.Children.Add(Text(detail, 12.5, "Dim"));
        dock.Children.Add(texts);
        card.Child = dock;
        // Hover switches the background key, and leaving restores PagePanel, the same key that
        // Card set.
        card.MouseEnter += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "PageRowHover");
        card.MouseLeave += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "PagePanel");
        card.MouseLeftButtonUp += (_, _) =>
        {
            // The URL is opened through the shell, so the default browser or mail client handles
            // it; any failure is swallowed and the click then has no effect.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        };
        return card;
    }

    /// <summary>Telegram's paper-plane mark, drawn as a 34px tile.</summary>
    private static FrameworkElement TelegramIcon()
    {
        // A corner radius of 17 is half the 34px side, which turns the square tile into a circle.
        var tile = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = new LinearGradientBrush(Color.FromRgb(42, 171, 238), Color.FromRgb(34, 158, 217), 45),
        };
        // Stretch.Uniform scales the path's small coordinate space to fit 18x18 without
        // distortion; the right margin nudges the centred shape slightly to the left.
        var plane = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 2,6 L 12,2 L 9.4,12 L 6.4,9 L 5.1,10.3 L 5.4,7.9 Z M 6.4,9 L 10.4,4.2 L 5.4,7.9"),
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tile.Child = plane;
        return tile;
    }

    /// <summary>Segoe MDL2 envelope glyph on the accent tile.</summary>
    private static FrameworkElement MailIcon()
    {
        // Same circular 34px tile as the Telegram icon, but its background comes from the Accent
        // resource key.
        var tile = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(17) };
        tile.SetResourceReference(Border.BackgroundProperty, "Accent");
        tile.Child = new TextBlock
        {
            Text = "\uE715",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return tile;
    }

    /// <summary>Discord mark: blurple face with the two eye cut-outs.</summary>
    internal static FrameworkElement DiscordIcon(double size)
    {
        var blurple = new SolidColorBrush(Color.FromRgb(88, 101, 242));
        // Drawn on a fixed 24x24 canvas and scaled by the Viewbox, so a size of 34 enlarges every
        // shape by 34/24, about 1.42.
        var host = new Canvas { Width = 24, Height = 24 };
        host.Children.Add(new Ellipse { Width = 24, Height = 24, Fill = blurple });
        host.Children.Add(new System.Windows.Shapes.Path
        {
            Fill = Brushes.White,
            Data = Geometry.Parse("M 7,7 C 8.6,6.2 10.2,5.9 12,5.9 C 13.8,5.9 15.4,6.2 17,7 C 18.6,9.3 19.3,11.8 19.1,15.6 C 18,16.5 16.8,17.1 15.6,17.5 L 14.8,16.2 C 13,16.7 11,16.7 9.2,16.2 L 8.4,17.5 C 7.2,17.1 6,16.5 4.9,15.6 C 4.7,11.8 5.4,9.3 7,7 Z"),
        });
        // The eyes are blurple ellipses laid over the white face, so they read as holes; the two
        // left offsets place one on each side of the 12px centre line.
        foreach (var left in new double[] { 8.2, 13 })
        {
            var eye = new Ellipse { Width = 2.8, Height = 3.2, Fill = blurple };
            Canvas.SetLeft(eye, left);
            Canvas.SetTop(eye, 10.4);
            host.Children.Add(eye);
        }
        return new Viewbox { Width = size, Height = size, Child = host };
    }
}
