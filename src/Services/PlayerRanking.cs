/*
 * Decodes a binary ranking list message into records and posts each accepted list as JSON to a
 * series of ranking hosts. Observe is the entry point: TryRead checks and decodes the bytes with
 * the Var and Str helpers. A shared table of send times, keyed by mode, class and server, drops
 * repeats within a minute. Body builds the JSON that a background task posts to each host in turn
 * until one gives a final answer. SelfTest checks the decoder, the rejection of cut input and the
 * JSON id field against a fixed sample.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

/// Ranking list 0x55 0x8D: mode, class and the ranked rows (rank, character id,
/// name, legion, level, class, points, change and an extra JSON text), followed
/// by the ranked time and the total. Each list is posted at most once a minute
/// per mode/class/server key.
public static class PlayerRanking
{
    private const string Key = "<ranking-api-key>";
    private static readonly string[] Hosts = ["https://ranking-a.example", "https://ranking-b.example"];
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Last post time per (mode, class, server), shared by every Observe call and only touched
    /// under its lock; entries are never removed.
    /// </summary>
    private static readonly Dictionary<(int, int, int), DateTime> Sent = [];

    public sealed record Row(int Rank, ulong CharacterId, string Name, string Legion, int Level, int Class,
        long Points, int? Change, string Extra)
    {
        /// <summary>
        /// Top 16 bits of the character id, so an id of 0x0001_0000_0000_0005 gives server 1.
        /// </summary>
        public int Server => (int)(CharacterId >> 48);
    }

    public sealed record List(int Mode, int Class, Row[] Rows, long RankedAtMs, int Total);

    public static bool TryRead(ReadOnlySpan<byte> b, out List? list)
    {
        list = null;
        // Needs the two tag bytes, two zero bytes, mode, class and at least one byte for the row
        // count.
        if (b.Length < 7 || b[0] != 0x55 || b[1] != 0x8D || b[2] != 0 || b[3] != 0) return false;
        int mode = b[4], cls = b[5];
        int p = 6;
        // An empty list or one over 1000 rows is rejected, so Rows[0] always exists for Observe.
        if (!Var(b, ref p, out var count) || count is < 1 or > 1000) return false;
        var rows = new Row[count];
        for (int i = 0; i < count; i++)
        {
            // Each row opens with 12 fixed bytes: rank at offset 0 and the id in bytes 4 to 11.
            if (p + 12 > b.Length) return false;
            int rank = BinaryPrimitives.ReadInt32LittleEndian(b[p..]);
            ulong id = BinaryPrimitives.ReadUInt64LittleEndian(b[(p + 4)..]);
            p += 12;
            // After name and legion comes a 19-byte block: level at offset 2, class at 10 and
            // points in its last 8 bytes; the other bytes are skipped.
            if (!Str(b, ref p, 64, out var name) || !Str(b, ref p, 64, out var legion) || p + 11 + 8 > b.Length)
                return false;
            int level = b[p + 2], rankClass = b[p + 10];
            long points = BinaryPrimitives.ReadInt64LittleEndian(b[(p + 11)..]);
            p += 19;
            // Extra text of up to 4096 bytes, then a 16-byte block whose first 4 bytes are the
            // change and whose other 12 are skipped.
            if (!Str(b, ref p, 4096, out var extra) || p + 16 > b.Length) return false;
            int change = BinaryPrimitives.ReadInt32LittleEndian(b[p..]);
            p += 16;
            // Checked only after the whole row is read, so any bad row fails the entire list.
            if (rank < 1 || name.Length == 0 || points < 0) return false;
            // A change of int.MaxValue becomes null.
            rows[i] = new Row(rank, id, name, legion, level, rankClass, points,
                change == int.MaxValue ? null : change, extra);
        }
        // The trailer is optional: with fewer than 12 bytes left, both time and total are 0. Any
        // bytes after it are ignored.
        long time = p + 12 <= b.Length ? BinaryPrimitives.ReadInt64LittleEndian(b[p..]) : 0;
        int total = p + 12 <= b.Length ? BinaryPrimitives.ReadInt32LittleEndian(b[(p + 8)..]) : 0;
        list = new List(mode, cls, rows, time, total);
        return true;
    }

    public static void Observe(ReadOnlySpan<byte> message)
    {
        if (App.Smoke || !TryRead(message, out var list)) return;
        var key = (list.Mode, list.Class, list.Rows[0].Server);
        lock (Sent)
        {
            // The time is stored before sending, so a list whose posts all fail still blocks the
            // same key for a minute.
            if (Sent.TryGetValue(key, out var last) && (DateTime.UtcNow - last).TotalSeconds < 60) return;
            Sent[key] = DateTime.UtcNow;
        }
        string body = Body(list);
        _ = Task.Run(async () =>
        {
            foreach (string host in Hosts)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{host}/api/ranking")
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    request.Headers.Add("x-alrodor-k", Key);
                    using var response = await Http.SendAsync(request);
                    // Success, 400, 404 or 429 ends the loop; other statuses and exceptions move
                    // on to the next host, and the list is dropped once all hosts fail.
                    if (response.IsSuccessStatusCode
                        || response.StatusCode is System.Net.HttpStatusCode.BadRequest
                            or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.TooManyRequests)
                        break;
                }
                catch
                {
                    // Try the next host.
                }
            }
        });
    }

    /// <summary>
    /// The id is sent as a decimal string so the full 64-bit value survives JSON readers that hold
    /// numbers as doubles. Each row is a positional array in record order, with null for a missing
    /// change.
    /// </summary>
    internal static string Body(List list) => JsonSerializer.Serialize(new
    {
        v = 1,
        mode = list.Mode,
        @class = list.Class,
        at = list.RankedAtMs,
        total = list.Total,
        rows = list.Rows.Select(r => new object[]
        {
            r.Rank, r.CharacterId.ToString(), r.Name, r.Legion, r.Level, r.Class, r.Points,
            r.Change is { } c ? c : null!, r.Extra
        })
    });

    /// <summary>
    /// Little-endian base-128 with at most 4 bytes (28 bits): 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) =
    /// 300. A fourth byte with its high bit set fails.
    /// </summary>
    private static bool Var(ReadOnlySpan<byte> b, ref int p, out int value)
    {
        value = 0;
        for (int shift = 0; shift < 28; shift += 7)
        {
            if (p >= b.Length) return false;
            byte x = b[p++];
            value |= (x & 0x7F) << shift;
            if ((x & 0x80) == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Length-prefixed UTF-8 text; a length over max or past the end fails, and a zero length gives
    /// "".
    /// </summary>
    private static bool Str(ReadOnlySpan<byte> b, ref int p, int max, out string text)
    {
        text = "";
        if (!Var(b, ref p, out int len) || len > max || p + len > b.Length) return false;
        text = Encoding.UTF8.GetString(b[p..(p + len)]);
        p += len;
        return true;
    }

    internal static void SelfTest()
    {
        byte[] sample = Convert.FromHexString(
            "558D000001040201000000693803000000FE0806506C617965720B4E69676874426C61646573" +
            "02002D0000000000000004980A4E0000000000397B226B696C6C5F636F756E74223A373435352C2264" +
            "656174685F636F756E74223A3632362C226173736973745F636F756E74223A343535347D0000000000" +
            "000000050000000500000002000000703F03000000FE08084F70706F6E656E7405414C544634" +
            "02002D000000000000000414072B0000000000397B226B696C6C5F636F756E74223A323432322C2264" +
            "656174685F636F756E74223A3136332C226173736973745F636F756E74223A323131377D0000000000" +
            "0000000700000007000000FF0B107AA10100006A0D0000");
        if (!TryRead(sample, out var list) || list!.Mode != 1 || list.Class != 4 || list.Rows.Length != 2
            || list.Total != 3434 || list.Rows[0] is not { Rank: 1, Name: "Player", Legion: "NightBlades",
                Level: 45, Class: 4, Points: 5114520, Change: 0, Server: 2302 }
            || !list.Rows[0].Extra.Contains("\"kill_count\":7455") || list.Rows[1] is not { Rank: 2, Name: "Opponent", Server: 2302 }
            || DateTimeOffset.FromUnixTimeMilliseconds(list.RankedAtMs).UtcDateTime != new DateTime(2026, 10, 26, 21, 13, 54, 431))
            throw new Exception("Ranking list 55 8D read wrong");
        // Dropping the last 40 bytes must fail mid-row, and a count of 0 must be refused.
        if (TryRead(sample[..^40], out _) || TryRead([0x55, 0x8D, 0, 0, 1, 4, 0], out _))
            throw new Exception("Cut or empty ranking list was accepted");
        if (!Body(list).Contains($"\"{list.Rows[0].CharacterId}\""))
            throw new Exception("Ranking body lost the character id");
        Console.WriteLine("Player ranking PASSED: 55 8D rows, server from id, K/D/A JSON, ranked time and total");
    }
}
