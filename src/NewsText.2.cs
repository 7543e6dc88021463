/*
 * A read-only, borderless rich text box that shows plain news text with web addresses turned into
 * clickable links. Setting Text rebuilds the whole document through Build. Build walks the regex
 * matches in order, emitting the text between matches as plain runs and each match as a hyperlink
 * coloured by the Accent resource. Clicking a link is caught by the handler added in the
 * constructor, which opens the address through the shell.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace AionDropTracker;

internal sealed partial class NewsText : RichTextBox {
    /// <summary>
    /// The change callback ignores the old value and rebuilds from the current Text, so every
    /// assignment replaces the entire document.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(NewsText), new PropertyMetadata(null, (d, _) => ((NewsText)d).Build()));
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    /// <summary>
    /// Matches explicit http or https addresses, or bare addresses on the two listed hosts when not
    /// preceded by a word character or dot. Matches stop at whitespace, commas, semicolons,
    /// guillemets and double quotes.
    /// </summary>
    [GeneratedRegex(@"(https?://[^\s,;«»""]+|(?<![\w.])(?:t\.me|news\.example)/[^\s,;«»""]*)")]
    private static partial Regex Link();

    public NewsText() {
        IsReadOnly = true;
        IsDocumentEnabled = true;
        IsTabStop = false;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler((_, e) => {
            // Any exception from starting the process is swallowed, and the event is marked
            // handled either way.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        }));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) {
        // Leave wheel scrolling entirely to the parent page.
    }

    private void Build() {
        var para = new Paragraph { Margin = new Thickness(0) };
        var s = Text ?? "";
        int last = 0;
        foreach (Match m in Link().Matches(s)) {
            // Trailing sentence punctuation is trimmed from the link. Because last advances only
            // by the trimmed length, for "see t.me/x." the link is "t.me/x" and the "." goes into
            // the following plain run.
            string raw = m.Value.TrimEnd('.', ')', '!', '?', ':');
            if (m.Index > last) para.Inlines.Add(new Run(s[last..m.Index]));
            string uri = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? raw : "https://" + raw;
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) {
                var link = new Hyperlink(new Run(raw)) { NavigateUri = parsed, Cursor = Cursors.Hand };
                link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
                para.Inlines.Add(link);
            } else para.Inlines.Add(new Run(raw));
            last = m.Index + raw.Length;
        }
        if (last < s.Length) para.Inlines.Add(new Run(s[last..]));
        Document = new FlowDocument(para) { PagePadding = new Thickness(0) };
    }
}
