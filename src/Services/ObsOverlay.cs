/*
 * Serves a small loopback web page for an OBS browser source, plus a JSON snapshot at /state that
 * the page polls every 500 ms. Start binds an HttpListener on the first port it can open and runs
 * Serve in the background until Stop cancels it. Show and ShowMeter turn card and meter data into
 * JSON strings and swap them in under one lock. Current joins those strings into the snapshot.
 * Serve refuses cross-site requests before it sends either the page or the snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SkiaSharp;
using AionDropTracker.Services;

namespace AionDropTracker.Services
{
    /// <summary>A local page for OBS browser sources. The listener is
    /// deliberately narrow: loopback only, same-origin requests only and no
    /// CORS header. OBS can show live numbers; other sites cannot read
    /// 127.0.0.1:45711 as an API.</summary>
    public class ObsOverlay
    {
        /// <summary>
        /// Null while stopped; Serve checks it on every loop.
        /// </summary>
        private HttpListener _listener;
        private CancellationTokenSource _stop;

        /// <summary>
        /// LANGUAGE and PAGE_TITLE are replaced on each request in Serve. The script escapes every
        /// value with clean before it goes into innerHTML. It turns the style percentages into CSS
        /// variables, falling back to 100 and 80. It clamps a row's portion to 0–100%, so 0.6 gives
        /// a 60% bar.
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
  #page { display: flex; flex-direction: column; align-items: flex-start; gap: calc(8px * var(--scale)); padding: 14px; }
  #cards { display: flex; flex-direction: column; gap: calc(8px * var(--scale)); }
  #meter {
    background: rgba(20, 26, 44, var(--solid));
    border: 1px solid rgba(59, 47, 115, var(--solid));
    border-radius: calc(9px * var(--scale));
    padding: calc(6px * var(--scale));
    width: calc(320px * var(--scale));
    box-sizing: border-box;
  }
  #meter[hidden] { display: none; }
  .head { display: flex; gap: calc(8px * var(--scale)); color: #fff; font-size: calc(12px * var(--scale)); font-weight: 700; padding: 0 calc(4px * var(--scale)) calc(5px * var(--scale)); }
  .head .title { flex: 1; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
  .head .meta { color: #8a93a8; font-weight: 400; }
  .row {
    position: relative; display: flex; align-items: center; gap: calc(8px * var(--scale));
    height: calc(22px * var(--scale)); padding: 0 calc(6px * var(--scale)); margin-top: calc(2px * var(--scale));
    border-radius: calc(5px * var(--scale)); overflow: hidden; background: rgba(255, 255, 255, .05);
    color: #fff; font-size: calc(11px * var(--scale));
  }
  .row .bar { position: absolute; left: 0; top: 0; bottom: 0; opacity: .45; }
  .row span { position: relative; white-space: nowrap; }
  .row .name { flex: 1; overflow: hidden; text-overflow: ellipsis; }
  .row.own .name { font-weight: 700; }
  .row .num { color: #cfd6e4; font-variant-numeric: tabular-nums; }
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
<main id="page"><section id="meter" hidden></section><div id="cards"></div></main>
<script>
const box = document.getElementById("cards");
const meter = document.getElementById("meter");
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
    const m = state.meter;
    meter.hidden = !m;
    if (m) meter.innerHTML =
      `<div class="head"><span class="title">${clean(m.title)}</span><span class="meta">${clean([m.hp, m.clock].filter(Boolean).join(" · "))}</span></div>` +
      (m.rows || []).map(r =>
        `<div class="row${r.own ? " own" : ""}"><i class="bar" style="width:${Math.min(100, Math.max(0, Number(r.portion) * 100 || 0))}%;background:${clean(r.colour)}"></i>` +
        `<span class="name">${clean(r.name)}</span>` + [r.damage, r.dps, r.share].filter(Boolean).map(t => `<span class="num">${clean(t)}</span>`).join("") + `</div>`).join("");
  } catch (_) { /* the app may have closed */ }
}
refresh();
setInterval(refresh, 500);
</script>
</body>
</html>
""";

        /// <summary>
        /// Zero until Start succeeds. Stop does not reset it, so it keeps the last bound port.
        /// </summary>
        public int Port { get; private set; }
        public bool Running => _listener?.IsListening == true;
        public string Address => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// Tries twenty ports, from `from` to `from + 19`: the default range is 45711–45730. It
        /// returns false if none can be opened. It calls Stop first so a restart never leaves a
        /// second listener running.
        /// </summary>
        public bool Start(int from = 45711)
        {
            Stop();
            for (int port = from; port < from + 20; port++)
            {
                try
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                    // Throws when the port is taken or not permitted. The empty catch then moves
                    // on to the next port.
                    listener.Start();
                    _listener = listener; Port = port;
                    _stop = new CancellationTokenSource();
                    // The task is discarded. Serve ends on its own through cancellation or a
                    // listener failure.
                    _ = Task.Run(() => Serve(_stop.Token));
                    return true;
                }
                catch { }
            }
            return false;
        }

        public void Stop()
        {
            // Each step has its own try, so a failing Cancel does not stop the listener from being
            // stopped. Stopping the listener makes a pending GetContextAsync throw, which ends
            // Serve.
            try { _stop?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null; _stop = null;
        }

        /// <summary>
        /// Opacity and scale are percentages that the page divides by 100. Serialization happens
        /// before the lock, so the lock is held only for the swap.
        /// </summary>
        public void Show(IEnumerable<(string Label, string Value)> cards, int opacity, int scale)
        {
            var style = JsonSerializer.Serialize(new { opacity, scale }, Written);
            var list = JsonSerializer.Serialize(cards.Select(c => new { label = c.Label, value = c.Value })
                                                     .ToArray(), Written);
            lock (_lock) { _style = style; _cards = list; }
        }

        private readonly object _lock = new();
        /// <summary>
        /// Defaults until the first Show: opacity 85, scale 100, no cards.
        /// </summary>
        private string _style = "{\"opacity\":85,\"scale\":100}", _cards = "[]";

        /// <summary>What the generic meter offers OBS: what the window draws,
        /// resolved once and nothing else.</summary>
        public sealed record MeterView(string Title, string Clock, string Hp,
                                       IReadOnlyList<MeterRow> Rows);
        /// <summary>
        /// Portion is the bar width as a fraction of the row. Colour is inserted as a CSS
        /// background after HTML escaping.
        /// </summary>
        public sealed record MeterRow(string Name, string Dps, string Damage,
                                      string Share, double Portion, string Colour, bool Own);

        /// <summary>Plain data in, never an object of the app: the page reads a
        /// snapshot and could not act on it even if someone wrote to the port.
        /// null hides it.</summary>
        public void ShowMeter(MeterView? meter)
        {
            // A null meter becomes the JSON literal null, which makes the page hide the meter
            // section.
            var json = meter == null ? "null" : JsonSerializer.Serialize(new
            {
                title = meter.Title, clock = meter.Clock, hp = meter.Hp,
                rows = meter.Rows.Select(r => new { name = r.Name, dps = r.Dps, damage = r.Damage,
                    share = r.Share, portion = r.Portion, colour = r.Colour, own = r.Own }).ToArray()
            }, Written);
            lock (_lock) { _meter = json; }
        }
        /// <summary>
        /// Starts as "null", so the meter stays hidden until the first ShowMeter.
        /// </summary>
        private string _meter = "null";

        /// <summary>
        /// Relaxed escaping leaves characters such as &lt; and non-ASCII text unescaped in the JSON
        /// strings. The page escapes them itself before inserting HTML.
        /// </summary>
        private static readonly JsonSerializerOptions Written =
            new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// Handles one request at a time. The loop ends on cancellation, on a null listener, or
        /// when GetContextAsync throws and the outer catch returns.
        /// </summary>
        private async Task Serve(CancellationToken until)
        {
            while (!until.IsCancellationRequested && _listener != null)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    try
                    {
                        var origin = context.Request.Headers["Origin"];
                        var fetch = context.Request.Headers["Sec-Fetch-Site"];
                        // && binds tighter than ||. A request is refused if it has an Origin other
                        // than this address, or a Sec-Fetch-Site other than same-origin or none. A
                        // request with neither header, as from OBS or a typed address, passes.
                        if (origin != null && origin != Address.TrimEnd('/') ||
                            fetch != null && fetch != "same-origin" && fetch != "none")
                        {
                            // No body is sent. The loop goes straight back to waiting for the next
                            // request.
                            context.Response.StatusCode = 403;
                            context.Response.Close();
                            continue;
                        }
                        // Every path except /state receives the page.
                        var page = context.Request.Url?.AbsolutePath ?? "/";
                        (string content, string type) answer = page == "/state"
                            ? (Current(MainWindow.FarmEntitled), "application/json; charset=utf-8")
                            : (Page.Replace("LANGUAGE", Lang.Language)
                                   .Replace("PAGE_TITLE", Lang.L("ObsTitle")),
                               "text/html; charset=utf-8");
                        // ContentLength64 must count UTF-8 bytes, not characters, or non-ASCII
                        // titles would be cut short.
                        var bytes = Encoding.UTF8.GetBytes(answer.content);
                        context.Response.ContentType = answer.type;
                        context.Response.ContentLength64 = bytes.Length;
                        // Keeps OBS from showing a cached snapshot; the page also fetches with
                        // cache "no-store".
                        context.Response.Headers["Cache-Control"] = "no-store";
                        await context.Response.OutputStream.WriteAsync(bytes, until);
                        context.Response.Close();
                    }
                    catch { /* one bad reader never takes the listener down */ }
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Builds the snapshot by splicing the already-serialized strings rather than serializing
        /// again. Without farm the cards become an empty array, while style and meter are always
        /// sent. The lock keeps all three parts from the same update.
        /// </summary>
        internal string Current(bool farm)
        {
            lock (_lock)
                return $"{{\"style\":{_style},\"cards\":{(farm ? _cards : "[]")},\"meter\":{_meter}}}";
        }

        /// <summary>Checks what a browser would see, by the same method.</summary>
        internal static void SelfTest()
        {
            // Uses an instance that is never started. Current is what Serve sends for /state, so
            // no port is needed.
            var server = new ObsOverlay();
            server.Show(new[] { ("Kills", "12") }, 85, 100);
            server.ShowMeter(new MeterView("Boss <b>", "01:05", "37.5%", new[]
            { new MeterRow("Me", "1.2K/s", "80K", "60.0%", 0.6, "#4ADE80", true) }));
            // The free snapshot must carry no cards and the farm one exactly one.
            using var free = JsonDocument.Parse(server.Current(false));
            using var pro = JsonDocument.Parse(server.Current(true));
            if (free.RootElement.GetProperty("cards").GetArrayLength() != 0 ||
                pro.RootElement.GetProperty("cards").GetArrayLength() != 1)
                throw new Exception("OBS farm cards leaked without PRO or vanished with it");
            // The meter is checked in the free snapshot. "Boss <b>" must come back as plain text,
            // since escaping is left to the page.
            var meter = free.RootElement.GetProperty("meter");
            if (meter.GetProperty("title").GetString() != "Boss <b>" ||
                meter.GetProperty("rows")[0].GetProperty("dps").GetString() != "1.2K/s")
                throw new Exception("OBS meter is not free or lost its rows");
            // A FINISHED fight must not linger on stream: ShowMeter(null) has to
            // reach the page as a real null, or OBS keeps yesterday's boss.
            server.ShowMeter(null);
            // Parsing after ShowMeter(null) shows whether the "null" string reached the snapshot
            // as a JSON null.
            using var gone = JsonDocument.Parse(server.Current(false));
            if (gone.RootElement.GetProperty("meter").ValueKind != System.Text.Json.JsonValueKind.Null)
                throw new Exception("OBS meter kept a finished fight");
        }
    }
}
