using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AionDropTracker.Services
{
    internal static class DpsRecords
    {
        internal sealed record Player(string Name, int Server, string Class, long? Cp, long Damage, bool Self);

        /// <summary>
        /// Self throws when no player is marked self. Dps divides by at least one second, so 600
        /// damage over 40 seconds gives 15.
        /// </summary>
        internal sealed record Kill(uint Npc, string Boss, double Seconds, long Total, Player[] Players, int Place, int Of, long Best, bool Record, int AllPlace, int AllOf)
        {
            // The entry the body marks as self.
            internal Player Self => Players.First(p => p.Self);
            // Damage per second over the fight, counting at least one second.
            internal long Dps(Player p) => (long)Math.Round(p.Damage / Math.Max(1.0, Seconds));
        }

        // Tried in order until one of them answers.
        private static readonly string[] Hosts = ["https://ranking.example", "https://ranking-mirror.example"];

        private const string Key = "RANKING_KEY_PLACEHOLDER";

        // When off, the bodies that leave this machine carry show false.
        internal static bool ShowName { get; set; } = true;

        private static string OutboxPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "dps-outbox.jsonl");
        // Most kills the outbox keeps; the oldest go first.
        private const int OutboxMax = 50;
        // How many queued kills one retry pass sends at most.
        private const int RetryMax = 10;
        /// <summary>
        /// Set to 1 while a retry pass runs and to 0 otherwise.
        /// </summary>
        private static int _retrying;
        private static readonly object OutboxLock = new();

        internal static bool Upload
        {
            get => _upload;
            set
            {
                // Outside the smoke run, switching off also deletes the outbox file. A failed
                // delete is ignored.
                _upload = value;
                // Turning the upload off discards what was queued. Skipped under the smoke run, which switches the upload off and on and must not delete the real queue.
                if (!value && !App.Smoke)
                    lock (OutboxLock)
                    {
                        try { File.Delete(OutboxPath); } catch { }
                    }
            }
        }
        private static bool _upload = true;

        // The timeout covers the whole request, reply body included.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        // Raised with the completed record when the server's reply places the kill.
        internal static event Action<Kill>? Placed;

        // The body the server reads. The version sent is the assembly's own, to three parts, or 0 when it has none.
        internal static string Body(uint npc, long startedAtMs, double seconds, long total, IEnumerable<Player> players, string key)
            => JsonSerializer.Serialize(new
            {
                v = 1,
                ver = typeof(DpsRecords).Assembly.GetName().Version?.ToString(3) ?? "0",
                key,
                npc,
                startedAt = startedAtMs,
                sec = Math.Round(seconds, 1),
                total,
                show = ShowName,
                players = players.Select(p => new { n = p.Name, s = p.Server, c = p.Class, cp = p.Cp, d = p.Damage, self = p.Self })
            }, (JsonSerializerOptions?)null);

        // Reads the server's placement reply: place/of/best for the boss's board, record when the kill set it, and allPlace/allOf for the overall board. null when the kill was not placed or the reply is not JSON.
        internal static Kill? Parse(string json, uint npc, string boss, double seconds, long total, Player[] players)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                // Missing or non-numeric fields read as 0. A number that does not fit an int
                // throws and lands in the catch, which returns null.
                int I(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
                // A place of 0 or below, or no place at all, means the kill was not placed.
                if (I("place") <= 0) return null;
                return new(npc, boss, seconds, total, players, I("place"), I("of"),
                    r.TryGetProperty("best", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : 0,
                    r.TryGetProperty("record", out var rec) && rec.ValueKind == JsonValueKind.True, I("allPlace"), I("allOf"));
            }
            catch (Exception) { return null; }
        }

        // Posts the kill in the background; false when the upload is switched off. A kill that could not be delivered is queued for a later retry.
        internal static bool Send(uint npc, string boss, long startedAtMs, double seconds, long total, Player[] players)
        {
            if (!Upload) return false;
            // The smoke run reports a send without building or posting anything.
            if (App.Smoke) return true;
            var body = Body(npc, startedAtMs, seconds, total, players, FightLogs.UploadKey());
            _ = Task.Run(async () =>
            {
                var reply = await Post(body);
                // A failed post is queued only if the upload is still on when the post ends. A
                // switch turned off mid-flight keeps the body out of the outbox.
                if (reply is not null)
                {
                    if (Parse(reply, npc, boss, seconds, total, players) is { } kill)
                    {
                        // A throwing handler is ignored, so the retry below still runs.
                        try { Placed?.Invoke(kill); } catch { }
                    }
                    // the server answered, so anything left in the queue gets another chance now
                    Retry();
                }
                else if (Upload) Queue(OutboxPath, [body]);
            });
            return true;
        }

        // Sends queued kills oldest-first, one pass at a time; each delivered kill is removed on its own.
        internal static void Retry()
        {
            // The exchange lets only one pass run at a time. A call made while a pass runs returns
            // at once and does not start another.
            if (App.Smoke || !Upload || Interlocked.Exchange(ref _retrying, 1) == 1) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Peek gives a snapshot. Lines added after it wait for the next pass, and at
                    // most RetryMax are tried per pass.
                    foreach (var body in Peek(OutboxPath).Take(RetryMax))
                    {
                        // Rechecked before every post: turning the upload off stops the pass.
                        if (!Upload || await Post(body) is null) break;
                        // The line is removed by its content, not by position, so kills queued
                        // during the pass stay in the file.
                        Drop(OutboxPath, body);
                    }
                }
                finally
                {
                    _retrying = 0;
                }
            });
        }

        // Applies the show switch to a body as it leaves, queued bodies included.
        internal static string Outgoing(string body)
        {
            // This runs at post time, so bodies queued while the name was shown go out hidden once
            // the switch is off.
            if (ShowName) return body; // the common case parses no JSON at all
            try
            {
                var o = System.Text.Json.Nodes.JsonNode.Parse(body)!.AsObject();
                o["show"] = false;
                return o.ToJsonString();
            }
            catch { return body; } // a body that cannot be parsed is sent as stored
        }

        // null asks for the body to be queued: a server error, the rate limit or no connection. Any other answer, even a refusal, counts as delivered.
        private static async Task<string?> Post(string body)
        {
            var later = false;
            foreach (var host in Hosts)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, host + "/api/dps-records");
                    request.Content = new StringContent(Outgoing(body), Encoding.UTF8, "application/json");
                    request.Headers.Add("x-alrodor-k", Key);
                    using var response = await Http.SendAsync(request);
                    if (response.IsSuccessStatusCode) return await response.Content.ReadAsStringAsync();
                    // a refusal or the rate limit: the other host would give the same answer
                    later |= response.StatusCode is >= System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.TooManyRequests;
                    // 400, 404, 413 and 429 stop the loop without trying the next host. Of these,
                    // only 429 leaves the body queued.
                    if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound
                        or System.Net.HttpStatusCode.RequestEntityTooLarge or System.Net.HttpStatusCode.TooManyRequests) break;
                }
                catch { later = true; }
            }
            // An empty string means delivered with no placement. Parse fails on it and returns
            // null, so Placed is not raised, but the sender still treats the post as answered.
            // null is returned when any host threw or returned 5xx or 429, even if a later host
            // refused the body.
            return later ? null : "";
        }

        // The queue is capped at OutboxMax from the oldest end; Drop removes a single sent line.
        internal static void Queue(string path, IEnumerable<string> bodies) => Rewrite(path, lines => lines.Concat(bodies).TakeLast(OutboxMax));
        /// <summary>
        /// List.Remove takes only the first equal line. A duplicate body keeps its other copies.
        /// </summary>
        internal static void Drop(string path, string sent) => Rewrite(path, lines => { var rest = lines.ToList(); rest.Remove(sent); return rest; });
        private static void Rewrite(string path, Func<IEnumerable<string>, IEnumerable<string>> change)
        {
            lock (OutboxLock)
            {
                try
                {
                    // Blank lines are skipped both here and in the result, so an empty body is
                    // never kept.
                    var lines = (File.Exists(path) ? File.ReadAllLines(path) : []).Where(l => l.Length > 0);
                    var rest = change(lines).Where(l => l.Length > 0).ToArray();
                    // An empty result deletes the file rather than leaving an empty one. The new
                    // lines go to a .tmp file first and replace the old file in one move, so a
                    // failed write leaves the previous queue whole. Errors leave the queue
                    // unchanged.
                    if (rest.Length == 0) File.Delete(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllLines(path + ".tmp", rest); File.Move(path + ".tmp", path, true); }
                }
                catch { }
            }
        }
        // The queued bodies oldest-first, so Retry sends in the order the kills were made. An unreadable file reads as empty, the same as no file.
        internal static string[] Peek(string path)
        {
            lock (OutboxLock)
            {
                try
                {
                    return File.Exists(path) ? [.. File.ReadAllLines(path).Where(l => l.Length > 0)] : [];
                }
                catch
                {
                    return [];
                }
            }
        }

        // Checks the body, the reply parsing, the upload and show switches and the outbox. The outbox part writes its own file into %TEMP% and removes it again.
        internal static void SelfTest()
        {
            var me = new Player("Kestrin", 2301, "Elementalist", 250000, 600, true);
            var roster = new[] { me, new Player("Olva", 2101, "Sorcerer", null, 400, false) };
            // 61.26 seconds is sent as 61.3, and a null Cp is sent as JSON null.
            var body = Body(2300282, 1793800000000, 61.26, 1000, roster, new string('a', 32));
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (r.GetProperty("v").GetInt32() != 1 || r.GetProperty("npc").GetInt64() != 2300282
                || r.GetProperty("sec").GetDouble() != 61.3 || r.GetProperty("players").GetArrayLength() != 2
                || r.GetProperty("players")[0].GetProperty("s").GetInt32() != 2301
                || !r.GetProperty("players")[0].GetProperty("self").GetBoolean()
                || r.GetProperty("players")[1].GetProperty("cp").ValueKind != JsonValueKind.Null)
                throw new Exception("DPS record body changed: " + body);

            // A placed kill yields its place and dps, an unplaced reply yields none, and a body that is not JSON cannot raise.
            var placed = Parse("{\"ok\":1,\"place\":3,\"of\":41,\"best\":15000,\"record\":true,\"allPlace\":9,\"allOf\":120}", 2300282, "Boss", 40.0, 1000, roster);
            // 600 damage by self over 40 seconds is 15 dps.
            if (placed is null || placed.Place != 3 || placed.Of != 41 || placed.Best != 15000 || !placed.Record
                || placed.AllPlace != 9 || placed.AllOf != 120 || placed.Self.Name != "Kestrin" || placed.Dps(placed.Self) != 15)
                throw new Exception("DPS record reply parse changed");
            if (Parse("{\"ok\":1}", 1, "", 10.0, 1, roster) is not null || Parse("<html>", 1, "", 10.0, 1, roster) is not null)
                throw new Exception("DPS record reply parse changed");

            // The switches are put back whatever a check throws.
            var keepUpload = Upload;
            var keepShow = ShowName;
            try
            {
                // Outside the smoke run, this also deletes the real outbox.
                Upload = false;
                if (Send(1, "", 0, 20, 1, roster)) throw new Exception("A kill was sent with the ranking upload off");
                Upload = true;
                if (!Send(1, "", 0, 20, 1, roster)) throw new Exception("A kill was not sent with the ranking upload on");
                ShowName = true;
                var fresh = Body(1, 0, 20, 1, roster, "k");
                if (Outgoing(fresh) != fresh) throw new Exception("A queued kill changed with the name shown");
                ShowName = false;
                using (var o = JsonDocument.Parse(Outgoing(fresh)))
                    if (o.RootElement.GetProperty("show").GetBoolean()
                        || o.RootElement.GetProperty("players").EnumerateArray().First().GetProperty("n").GetString() != "Kestrin")
                        throw new Exception("A kill queued with the name shown still goes out with it after the switch was turned off");
            }
            finally
            {
                Upload = keepUpload;
                ShowName = keepShow;
            }

            // The outbox itself, over its own temp file: order kept (the oldest dropped first), the single-entry removal, and the file gone once it empties.
            var path = Path.Combine(Path.GetTempPath(), $"dps-outbox-selftest-{Guid.NewGuid():N}.jsonl");
            try
            {
                Queue(path, Enumerable.Range(0, OutboxMax + 5).Select(i => $"{{\"i\":{i}}}"));
                Queue(path, ["{\"i\":\"last\"}"]);
                var q = Peek(path);
                // 55 numbered lines plus one give 50 lines, from i 6 to last.
                if (q.Length != OutboxMax || q[0] != "{\"i\":6}" || q[^1] != "{\"i\":\"last\"}" || Peek(path).Length != OutboxMax)
                    throw new Exception("DPS record outbox lost order or cap: " + string.Join(",", q.Take(3)));

                // A kill queued between two removals must survive them, and an empty batch changes nothing.
                Drop(path, q[0]);
                Queue(path, ["{\"i\":\"new\"}"]);
                Drop(path, q[1]);
                Queue(path, []);
                var after = Peek(path);
                // Dropping 6, adding new and dropping 7 leaves 49 lines, from 8 through last and
                // then new.
                if (after.Length != OutboxMax - 1 || after[0] != "{\"i\":8}" || after[^2] != "{\"i\":\"last\"}" || after[^1] != "{\"i\":\"new\"}" || Peek(path).Length != OutboxMax - 1)
                    throw new Exception("DPS record outbox did not keep the unsent kills: " + string.Join(",", Peek(path).Take(3)));
                // Removing every line must delete the file.
                foreach (var line in Peek(path)) Drop(path, line);
                if (File.Exists(path)) throw new Exception("DPS record outbox not removed when empty");
            }
            finally
            {
                // Removes the temp file even when a check throws.
                try { File.Delete(path); } catch { }
            }
        }
    }
}
