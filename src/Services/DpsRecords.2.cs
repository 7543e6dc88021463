using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

// Hands an already-computed fight result to the server's ranking without exposing
// any packet state. The constant is an anti-spam speed bump sent with every request.
internal static class DpsRecords
{
    private const string Key = "<rank-api-key>";
    private static readonly string[] Hosts = ["https://records.example", "https://records-mirror.example"];
    /// <summary>
    /// One client is shared by every send. The 20 s limit applies per attempt, so one record can
    /// take up to 40 s across both hosts.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    internal sealed record Player(string Name, int Server, string Class, long? Cp, long Damage, bool Self);
    // `Place`/`Of` is the rank within this boss's column; `AllPlace`/`AllOf` that same rank
    // lined up against kills at EVERY boss.
    internal sealed record Kill(uint Npc, string Boss, double Seconds, long Total,
        Player[] Players, int Place, int Of, long Best, bool Record, int AllPlace, int AllOf)
    {
        /// <summary>
        /// This throws when no player is marked Self. If several are marked, the first one wins.
        /// </summary>
        internal Player Self => Players.First(p => p.Self);
        /// <summary>
        /// The divisor is at least 3 seconds, so a very short fight cannot inflate the figure. For
        /// example, 600 damage over 40 s gives 15, while over 1 s it gives 200 rather than 600.
        /// </summary>
        internal long Dps(Player p) => (long)Math.Round(p.Damage / Math.Max(3.0, Seconds));
    }

    // Fires once per record the server accepted, with the rank the server computed.
    // Fired on the background task, so a subscriber must get back on the UI thread
    // itself before touching a window.
    internal static event Action<Kill>? Placed;

    // Whether to submit DPS attached to a character name rather than a bare figure. ON by
    // default.
    internal static bool ShowName { get; set; } = true;

    // Serialized from an anonymous type. `cp` is written as `null` rather than omitted
    // when the character's Combat Power isn't known.
    internal static string Body(uint npc, long startedAtMs, double seconds, long total,
        IEnumerable<Player> players, string key) =>
        JsonSerializer.Serialize(new
        {
            v = 1,
            app = typeof(DpsRecords).Assembly.GetName().Version?.ToString(3) ?? "0",
            key,
            npc,
            sAtMs = startedAtMs,
            sec = Math.Round(seconds, 1),
            total,
            showName = ShowName,
            players = players.Select(p => new { n = p.Name, s = p.Server, c = p.Class, cp = p.Cp, d = p.Damage, self = p.Self })
        });

    // Reads the rank off a 2xx reply. Returns null when the server gave no place or the
    // reply isn't JSON.
    internal static Kill? Parse(string json, uint npc, string boss, double seconds, long total, Player[] players)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            // A missing or non-numeric field reads as 0. A number that does not fit an int makes
            // GetInt32 throw, and the catch below turns that into null.
            int I(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
            var place = I("place");
            if (place <= 0) return null;    // `{ok,place:0}` is the server declining to count this, not a reply we can show
            return new Kill(npc, boss, seconds, total, players, place, I("of"),
                r.TryGetProperty("best", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : 0,
                r.TryGetProperty("record", out var rec) && rec.ValueKind == JsonValueKind.True,
                I("allPlace"), I("allOf"));
        }
        catch { return null; }
    }

    internal static void Send(uint npc, string boss, long startedAtMs, double seconds, long total, Player[] players)
    {
        // In smoke mode nothing is sent and Placed never fires.
        if (App.Smoke) return;

        // The body is built once, before the task starts. Every host therefore gets the same
        // bytes, with ShowName and the upload key as they were at this call.
        var body = Body(npc, startedAtMs, seconds, total, players, FightLogs.UploadKey());
        _ = Task.Run(async () =>
        {
            foreach (var h in Hosts)
            {
                try
                {
                    // Each host needs a fresh request, because an HttpRequestMessage cannot be
                    // sent twice.
                    using var req = new HttpRequestMessage(HttpMethod.Post, h + "/api/dps-records");
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    req.Headers.Add("x-alrodor-k", Key);
                    // A timeout or network failure throws here. The empty catch then moves on to
                    // the next host.
                    using var r = await Http.SendAsync(req);

                    // A subscriber that throws must not turn an accepted record into a retry.
                    if (r.IsSuccessStatusCode)
                    {
                        if (Parse(await r.Content.ReadAsStringAsync(), npc, boss, seconds, total, players) is { } kill)
                            try { Placed?.Invoke(kill); } catch { }
                        // Any 2xx reply ends the walk, even when Parse returned null, so the
                        // mirror is never asked again.
                        break;
                    }

                    // 400, 404 and 429 are final on the FIRST try: walking to the mirror
                    // would re-ask a question already answered. Any other status falls
                    // through to the next mirror.
                    if (r.StatusCode is System.Net.HttpStatusCode.BadRequest or
                        System.Net.HttpStatusCode.NotFound or
                        System.Net.HttpStatusCode.TooManyRequests)
                        break;
                }
                catch { }
            }
        });
    }

    // Launch verification of the request body and of reading the server's reply.
    internal static void SelfTest()
    {
        var players = new[] { new Player("Kerin", 2301, "Elementalist", 250000, 600, true),
                              new Player("Velo", 2101, "Sorcerer",      null,   400, false) };
        // 61.26 must come back as 61.3 after rounding to one decimal.
        var body = Body(2300282, 1793800000000, 61.26, 1000, players, new string('a', 32));
        using var d = JsonDocument.Parse(body);
        var r = d.RootElement;
        if (r.GetProperty("v").GetInt32() != 1 || r.GetProperty("npc").GetInt64() != 2300282
         || r.GetProperty("sec").GetDouble() != 61.3 || r.GetProperty("players").GetArrayLength() != 2
         || r.GetProperty("players")[0].GetProperty("s").GetInt32() != 2301   // numeric
         || !r.GetProperty("players")[0].GetProperty("self").GetBoolean()
         || r.GetProperty("players")[1].GetProperty("cp").ValueKind != JsonValueKind.Null)
            throw new Exception("DPS record body changed: " + body);

        var k = Parse("""{"ok":1,"place":3,"of":41,"best":15000,"record":true,"allPlace":9,"allOf":120}""",
                      2300282, "Boss", 40, 1000, players);
        if (k is null || k.Place != 3 || k.Of != 41 || k.Best != 15000 || !k.Record || k.AllPlace != 9
         || k.AllOf != 120 || k.Self.Name != "Kerin" || k.Dps(k.Self) != 15)   // 600 dmg / 40 s
            throw new Exception("DPS record reply parse changed");

        // The server declines without a place - that must read as "no rank", never `#0`
        if (Parse("""{"ok":1}""", 1, "", 10, 1, players) is not null) throw new Exception("DPS record reply parse changed");
        // A non-JSON reply throws inside Parse and must surface as null.
        if (Parse("<html>", 1, "", 10, 1, players) is not null) throw new Exception("DPS record reply parse changed");
    }
}
