/*
 * Serves a small overlay for an OBS browser source from a local HTTP listener on 127.0.0.1. Start
 * binds the first free port and runs Serve on a background task. Show turns the cards into a JSON
 * string under a lock. Each /state request returns that string through Current, and the page
 * script fetches /state every 500 ms to rebuild the cards. Stop cancels the token and stops the
 * listener, which ends the serve loop. A WPF button template with a neutral hover tint is also
 * built here from XAML.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>Tiny local page for OBS Browser Source: it is refreshed by the app's own timer, never polls erratically.</summary>
public class ObsOverlay
{
    private HttpListener? _listener;
    private CancellationTokenSource? _stop;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the JSON until Show is first called; it has no style, so the page falls back to scale
    /// 100 and opacity 80.
    /// </summary>
    private string _json = "{\"cards\":[]}";

    public int Port { get; private set; }
    public bool Running => _listener?.IsListening == true;
    public string Address => $"http://127.0.0.1:{Port}/";

    public bool Start(int from = 45711)
    {
        // Stops any earlier listener first, so a restart never leaves two loops serving.
        Stop();
        // Tries 20 ports: with the default 45711 that is 45711 to 45730. If every bind throws,
        // Start returns false and Port keeps its previous value.
        for (var port = from; port < from + 20; port++)
        {
            try
            {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                _listener = listener;
                Port = port;
                // Each start gets its own token, and Stop cancels it to end this Serve loop.
                _stop = new CancellationTokenSource();
                _ = Task.Run(() => Serve(_stop.Token));
                return true;
            }
            catch { }   // port taken: try the next
        }
        return false;
    }

    public void Stop()
    {
        // Shutdown errors are ignored, so both fields are always cleared afterwards.
        try { _stop?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _stop = null;
    }

    /// <summary>
    /// Opacity and scale are percentages that the page divides by 100. For example, scale 125
    /// becomes --scale 1.25, which multiplies every size in the stylesheet.
    /// </summary>
    public void Show(IEnumerable<(string Label, string Value)> cards, int opacity, int scale)
    {
        var json = JsonSerializer.Serialize(new
        {
            style = new { opacity, scale },   // card opacity and overall size, set from the app
            cards = cards.Select(c => new { label = c.Label, value = c.Value }).ToArray()
        }, new JsonSerializerOptions
        {
            // Keep non-ASCII text readable in OBS; values are HTML-escaped in the page before DOM insertion.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        // Only the reference is swapped under the lock, so Current always returns a whole string.
        lock (_lock) _json = json;
    }

    private async Task Serve(CancellationToken until)
    {
        // The loop also ends through the outer catch, because GetContextAsync throws once the
        // listener is stopped.
        while (!until.IsCancellationRequested && _listener != null)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // This inner try drops a failed response and keeps the loop serving later
                // requests.
                try
                {
                    // Only /state returns JSON. Any other path gets the HTML page, with LANGUAGE
                    // and PAGE_TITLE filled in on each request.
                    var path = context.Request.Url?.AbsolutePath ?? "/";
                    var (body, type) = path == "/state"
                        ? (Current(), "application/json; charset=utf-8")
                        : (Page.Replace("LANGUAGE", Lang.Language).Replace("PAGE_TITLE", Lang.L("ObsTitle")), "text/html; charset=utf-8");
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = type;
                    context.Response.ContentLength64 = bytes.Length;
                    // no-store makes OBS fetch fresh data on every poll.
                    context.Response.Headers["Cache-Control"] = "no-store";
                    await context.Response.OutputStream.WriteAsync(bytes, until);
                    context.Response.Close();
                }
                catch { }
            }
            catch { break; }
        }
    }

    private string Current()
    {
        // Without FarmEntitled this returns a fixed default style with no cards, so the overlay
        // stays empty whatever Show stored.
        if (!MainWindow.FarmEntitled)
            return "{\"style\":{\"opacity\":85,\"scale\":100},\"cards\":[]}";

        lock (_lock) return _json;
    }

    /// <summary>
    /// The script HTML-escapes label and value before setting innerHTML. A failed or non-OK fetch
    /// leaves the last cards on screen.
    /// </summary>
    private const string Page = """
        <!doctype html>
        <html lang="LANGUAGE">
        <head>
        <meta charset="utf-8">
        <title>PAGE_TITLE</title>
        <style>
          :root { --scale: 1; --solid: 0.8; }
          body { margin: 0; background: transparent; font-family: "Segoe UI", Arial, sans-serif; }
          #cards { display: flex; flex-direction: column; gap: calc(8px * var(--scale)); padding: 14px; }
          .card {
            background: rgba(20, 26, 44, var(--solid));
            border: 1px solid rgba(59, 47, 115, var(--solid));
            border-radius: calc(9px * var(--scale));
            padding: calc(7px * var(--scale)) calc(14px * var(--scale)) calc(8px * var(--scale)) calc(12px * var(--scale));
            min-width: calc(150px * var(--scale));
            width: fit-content;
          }
          .label { color: #8a93a8; font-size: calc(9px * var(--scale)); letter-spacing: .04em; }
          .value { color: #fff; font-size: calc(16px * var(--scale)); font-weight: 700; margin-top: calc(2px * var(--scale)); }
        </style>
        </head>
        <body>
        <main id="cards"></main>
        <script>
        const box = document.getElementById("cards");
        const clean = t => String(t ?? "").replace(/[&<>"']/g, c =>
          ({ "&":"&amp;", "<":"&lt;", ">":"&gt;", '"':"&quot;", "'":"&#39;" }[c]));

        async function refresh() {
          try {
            const answer = await fetch("/state", { cache: "no-store" });
            if (!answer.ok) return;
            const state = await answer.json();
            document.documentElement.style.setProperty("--scale", (state.style?.scale ?? 100) / 100);
            document.documentElement.style.setProperty("--solid", (state.style?.opacity ?? 80) / 100);
            box.innerHTML = (state.cards || []).map(c =>
              `<section class="card"><div class="label">${clean(c.label)}</div><div class="value">${clean(c.value)}</div></section>`).join("");
          } catch (_) { /* the app may have closed */ }
        }
        refresh();
        setInterval(refresh, 500);
        </script>
        </body>
        </html>
        """;
}

/// <summary>
/// Rounded button template whose mouse-over lands on a LIGHT shell tint
/// instead of an accent colour, so a toggle button reads "hover", NOT "on".
/// </summary>
internal static class OverlayButtonTemplate
{
    /// <summary>
    /// Each call parses the XAML again and returns a new template. The Border uses the button's
    /// Background until mouse-over, when it switches to #354460.
    /// </summary>
    internal static System.Windows.Controls.ControlTemplate Create() =>
        (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                             TargetType="Button">
              <Border x:Name="Surface" Background="{TemplateBinding Background}" Padding="{TemplateBinding Padding}" CornerRadius="7">
                <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="Center"/>
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Surface" Property="Background" Value="#354460"/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
}
