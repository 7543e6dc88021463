/*
 * Shows a patch comment with its web links turned into clickable links that open in the system
 * browser. Each change of Text rebuilds the whole document: the regex splits the string into plain
 * runs and hyperlinks, and a handler on the control opens any clicked link.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace AionDropTracker;

/// <summary>
/// Комментарий к патчу с кликабельными ссылками. Сделан на RichTextBox, потому что TextBlock сам по
/// себе не умеет Inline-ссылки: всё остальное у вёрстки — TextBlock, а эта ячейка — единственная
/// интерактивная, и от ссылок ей не отказаться. Стилизуем под фон: только курсор и подчёркнут цвет.
/// </summary>
sealed partial class NewsText : RichTextBox
{
    /// <summary>
    /// The change callback runs Build, so setting Text is all it takes to refresh what is shown.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(NewsText),
        new PropertyMetadata(null, (d, _) => ((NewsText)d).Build()));

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Matches http or https links up to whitespace, a comma, a semicolon, guillemets or a double
    /// quote. It also matches three bare host names written without a scheme, but only when no word
    /// character or dot comes right before them.
    /// </summary>
    [GeneratedRegex(@"(https?://[^\s,;«»""]+|(?<![\w.])(?:t\.me|dbaion2\.(?:ru|online))/[^\s,;«»""]*)")]
    private static partial Regex Link();

    public NewsText()
    {
        IsReadOnly = true;
        IsDocumentEnabled = true;
        IsTabStop = false;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Ссылки открываются в браузере.
        AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler((_, e) =>
        {
            // Failures to open the browser are swallowed. Handled stops the control from trying to
            // navigate on its own.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        }));
    }

    /// <summary>
    /// Base is not called, so the wheel event stays unhandled here instead of scrolling the text.
    /// </summary>
    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // блокируем внутренний скролл
    }

    private void Build()
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        string text = Text ?? "";
        int position = 0;
        foreach (Match match in Link().Matches(text))
        {
            string url = match.Value.TrimEnd('.', ')', '!', '?', ':');
            if (match.Index > position)
                paragraph.Inlines.Add(new Run(text.Substring(position, match.Index - position)));
            if (Uri.TryCreate(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url, UriKind.Absolute, out var uri))
            {
                var link = new Hyperlink(new Run(url))
                {
                    NavigateUri = uri,
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // A resource reference rather than a fixed brush, so a theme change recolours
                // existing links.
                link.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Accent");
                paragraph.Inlines.Add(link);
            }
            else paragraph.Inlines.Add(new Run(url));
            position = match.Index + url.Length;
        }
        if (position < text.Length) paragraph.Inlines.Add(new Run(text[position..]));
        Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
    }
}
