/*
 * Extracts server population rows from raw packet bytes by finding "LIVE_" name markers and
 * checking the bytes around each one. Observe uploads the largest single-region set of rows to two
 * hosts in turn, in the background and throttled through shared static state. Totals reads
 * per-region player totals back.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

public static class ServerOnline
{
    static readonly byte[] Live = "LIVE_"u8.ToArray();

    public sealed record Row(int Id, int Tags, int Capacity, int Players);

    public static List<Row> Parse(ReadOnlySpan<byte> p)
    {
        var rows = new List<Row>();
        for (var at = p.IndexOf(Live); at >= 0; at = Next(p, at))
        {
            // Before each marker come an id copy (16-bit little-endian), a side byte of 1 or 2,
            // the id, two zero bytes and the name length; both ids must match and lie in
            // 1101–2599, and side 1 needs "LIVE_Light_", side 2 "LIVE_Dark_".
            if (at < 8) continue;
            int length = p[at - 1];
            if (length is < 13 or > 20 || p[at - 2] != 0 || p[at - 3] != 0 ||
                at + length + 9 > p.Length) continue;
            var sequence = p[at - 5] | (p[at - 4] << 8);
            var gameRegion = p[at - 6];
            var nextSequence = p[at - 8] | (p[at - 7] << 8);
            if (sequence != nextSequence || gameRegion is not (1 or 2)) continue;
            if (sequence is < 1101 or > 2599) continue;
            var side = Encoding.ASCII.GetString(p.Slice(at, length));
            if (!side.StartsWith(gameRegion == 1 ? "LIVE_Light_" : "LIVE_Dark_",
                StringComparison.Ordinal)) continue;
            // The numeric tail may start right after the name or one byte later; the first
            // position whose tags, 16-bit capacity and 32-bit player count pass the range checks
            // yields the row. With capacity 7500, players may be at most 7500 * 3 / 2 = 11250.
            for (var tail = at + length; tail <= at + length + 1 && tail + 7 <= p.Length; tail++)
            {
                var tags = p[tail];
                var capacity = p[tail + 1] | (p[tail + 2] << 8);
                var players = BinaryPrimitives.ReadInt32LittleEndian(p.Slice(tail + 3, 4));
                if (tags > 15 || capacity is < 500 or > 30_000 ||
                    players is < 0 || players > capacity * 3 / 2)
                    continue;
                rows.Add(new(sequence, tags, capacity, players));
                break;
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns the next marker strictly after from, or -1, which ends the scan loop.
    /// </summary>
    static int Next(ReadOnlySpan<byte> p, int from)
    {
        var next = p[(from + 1)..].IndexOf(Live);
        return next >= 0 ? from + 1 + next : -1;
    }

    static readonly string[] Hosts = ["https://stats-one.example", "https://stats-two.example"];
    const string Key = "<service-key>";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static DateTime _lastSent;

    public static readonly (string Code, string Name)[] Regions =
        [("eu", "EU"), ("nae", "NA East"), ("naw", "NA West"), ("la", "SA"), ("as", "Asia")];

    public static void Observe(ReadOnlySpan<byte> payload)
    {
        if (payload.IndexOf(Live) < 0) return;
        // Rows are grouped by the id's hundreds digit; among tied groups the first one met wins.
        var best = Parse(payload).GroupBy(r => r.Id / 100 % 10)
            .OrderByDescending(g => g.Count()).FirstOrDefault();
        // An upload needs at least two rows from one region and 20 seconds since the last attempt;
        // the time is stamped before sending, so failed uploads throttle too.
        if (best is null || best.Count() < 2 || (DateTime.UtcNow - _lastSent).TotalSeconds < 20) return;
        _lastSent = DateTime.UtcNow;
        var body = JsonSerializer.Serialize(new bv<int, IEnumerable<int[]>>(
            1, best.Select(r => new[] { r.Id, r.Tags, r.Capacity, r.Players })));
        _ = Task.Run(async () =>
        {
            foreach (var origin in Hosts)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/servers")
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json"),
                    };
                    request.Headers.Add("x-alrodor-k", Key);
                    using var response = await Http.SendAsync(request);
                    // Success, 400 or 429 ends the loop; other statuses and exceptions move on to
                    // the next host.
                    if (response.IsSuccessStatusCode || (int)response.StatusCode is 400 or 429) break;
                }
                catch { }
            }
        });
    }

    public static async Task<Dictionary<string, int>?> Totals()
    {
        foreach (var origin in Hosts)
        {
            try
            {
                // The first host that returns parseable JSON wins, even without "regions", which
                // gives an empty map. Any failure, including a players value too large for an int,
                // tries the next host; null means every host failed.
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(origin + "/api/servers?brief=1"));
                var result = new Dictionary<string, int>();
                if (doc.RootElement.TryGetProperty("regions", out var regions))
                    foreach (var region in regions.EnumerateObject())
                        if (region.Value.TryGetProperty("players", out var n) && n.ValueKind == JsonValueKind.Number)
                            result[region.Name] = n.GetInt32();
                return result;
            }
            catch { }
        }
        return null;
    }
    internal static void SelfTest(string sampleHex)
    {
        var rows = Parse(Convert.FromHexString(sampleHex));
        var first = rows.FirstOrDefault(r => r.Id == 1301);
        var lso = rows.FirstOrDefault(r => r.Id == 2301);
        if (rows.Count != 18 || first is null || first.Tags != 4 || first.Capacity != 7500 ||
            first.Players != 3089 || lso is null || lso.Tags != 4 || lso.Capacity != 7500 ||
            lso.Players != 3597 ||
            rows.Single(r => r.Id == 1305).Tags != 0 || rows.Single(r => r.Id == 1309).Players != 1006 ||
            rows.Single(r => r.Id == 2308) is not { Tags: 2, Players: 2983 })
            throw new Exception($"Server list parser failed: {rows.Count} rows");
    }
}

/// <summary>The upload body of /api/servers: format version and the rows, as {"v":1,"rows":[[id,tags,capacity,players],…]}
/// like the ranking upload's.</summary>
internal sealed record bv<TVersion, TRows>(TVersion v, TRows rows);
