using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// Duels: create a room, trade keys, race a shared goal against the rival.
/// Plain HTTP polling against the backend.
/// </summary>
public sealed class DuelClient : IDisposable
{
    // Failover across the domains the duels backend is reachable on: the
    // client remembers the last endpoint that answered and tries the other
    // ones first if it stops responding.
    private readonly HttpClient _http;
    private readonly string[] _bases;
    private string _base;
    private string _token;
    public DuelRoom? Room { get; private set; }

    internal void Preview(DuelRoom room) => Room = room;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private async Task<Reply> Send(string route, object? body = null)
    {
        // Leaving is exempt so a player downgraded mid-duel can still get out.
        bool leaving = route.EndsWith("/leave", StringComparison.Ordinal);
        if (!leaving && !MainWindow.FarmEntitled)
        {
            throw new InvalidOperationException(Lang.L("uiProLockTitle"));
        }
        // Captured once so the later checks can see if access was reissued while endpoints are
        // being tried.
        long proEpoch = ProAccessSession.Current.Epoch;
        Exception? lastError = null;
        // Remembered endpoint first, then the rest.
        var order = _base.Length == 0 ? _bases : new[] { _base }.Concat(_bases.Where(b => b != _base)).ToArray();
        foreach (var root in order)
        {
            try
            {
                // Smoke mode sends a fake license/device pair on every call, so
                // the base must be loopback right where those credentials go out.
                if (App.Smoke)
                {
                    bool loopback = Uri.TryCreate(root, UriKind.Absolute, out var smokeUri)
                        && (smokeUri.Host is "127.0.0.1" or "::1");
                    if (!loopback)
                    {
                        throw new InvalidOperationException("Smoke duel requests require a loopback endpoint");
                    }
                }
                // Request-time re-check: revoked/expired access must stop every
                // duel request. Leave stays exempt.
                if (!leaving && (!MainWindow.FarmEntitled || proEpoch != ProAccessSession.Current.Epoch))
                {
                    throw new InvalidOperationException(Lang.L("uiProLockTitle"));
                }
                using var request = new HttpRequestMessage(
                    body == null ? HttpMethod.Get : HttpMethod.Post,
                    root + route);
                if (_token.Length > 0)
                {
                    request.Headers.Add("x-duel-token", _token);
                }
                // Leave sends no license or device headers, matching its exemption from the access
                // gate.
                if (!leaving)
                {
                    request.Headers.Add("x-alrodor-license", App.Smoke ? "DBA2-TEST-TEST-TEST" : ProAccessSession.Current.Key);
                    request.Headers.Add("x-alrodor-device", App.Smoke ? new string('a', 64) : License.Hwid());
                }
                if (body != null)
                {
                    request.Content = JsonContent.Create(body, options: Json);
                }
                using var response = await _http.SendAsync(request);
                // A 5xx always moves on to the next endpoint. A 404 does too, except on the last
                // base, where the server's error body is read instead. With a single override
                // base, a 404 is never retried.
                if ((int)response.StatusCode >= 500
                    || (response.StatusCode == HttpStatusCode.NotFound && root != _bases[^1]))
                {
                    lastError = new HttpRequestException($"HTTP {(int)response.StatusCode}");
                    continue;
                }
                using var payload = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
                // A rejection from a reachable server is thrown, not failed over. Only HTTP and
                // timeout errors try the next endpoint.
                if (!response.IsSuccessStatusCode)
                {
                    var e = payload.RootElement.TryGetProperty("error", out var p) ? p.GetString() : $"HTTP {(int)response.StatusCode}";
                    throw new InvalidOperationException(e == "pro-required"
                        ? Lang.L("uiProLockTitle") : e);
                }
                var reply = payload.RootElement.Deserialize<Reply>(Json)
                    ?? throw new InvalidOperationException(Lang.L("cs470"));
                // A downgrade mid-call must not resurrect a polling loop from a
                // late reply. Leave skips this exactly like the request gate.
                if (!leaving && (!MainWindow.FarmEntitled || proEpoch != ProAccessSession.Current.Epoch))
                {
                    throw new InvalidOperationException(Lang.L("uiProLockTitle"));
                }
                // Only a fully accepted reply updates the remembered endpoint.
                _base = root;
                // A reply without a token keeps the one already held.
                if (reply.Token is { Length: > 0 })
                {
                    _token = reply.Token;
                }
                Room = reply.Room;
                return reply;
            }
            catch (HttpRequestException ex)
            {
                lastError = ex;
            }
            catch (TaskCanceledException ex)
            {
                lastError = ex;
            }
        }
        // Reached only when every endpoint failed. The last failure is kept as the inner
        // exception.
        throw new InvalidOperationException(Lang.L("cs471"), lastError);
    }

    private sealed record Reply(DuelRoom Room, string Token);

    public DuelClient()
    {
        // The timeout applies per attempt, so with two bases one call can take about 10 seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var env = Environment.GetEnvironmentVariable("DUELS_URL");
        // Trailing slashes are trimmed because routes are appended starting with "/" or empty.
        _bases = env is { Length: > 0 }
            ? [env.TrimEnd('/')]
            : ["https://duels-primary.example/api/duels", "https://duels-mirror.example/api/duels"];
        _base = "";
        _token = "";
    }

    public async Task<DuelRoom> Create(string name, string title, DuelGoal goal) =>
        (await Send("", new { name, title, goal })).Room;

    /// <summary>
    /// Upper-cased so a key typed in any case reaches the same room.
    /// </summary>
    public async Task<DuelRoom> Join(string key, string name) =>
        (await Send($"/{key.ToUpperInvariant()}/join", new { name })).Room;

    /// <summary>Asks the server for the room state newer than the cached
    /// version.</summary>
    public async Task<DuelRoom> Refresh() =>
        (await Send($"/{Room!.Key}?wait=1&since={Room.Version}")).Room;

    public async Task<DuelRoom> Ready() =>
        (await Send($"/{Room!.Key}/ready", new { })).Room;

    /// <summary>Push the local goal progress, HMAC-signed with the room token
    /// over a (timestamp, value) pair.</summary>
    public async Task<DuelRoom> Progress(long value)
    {
        // For ts 1000 and value 42 the signed text is "1000:42", keyed by the UTF-8 token, giving
        // 64 lowercase hex characters.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var mac = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(_token),
            System.Text.Encoding.UTF8.GetBytes($"{ts}:{value}"))).ToLowerInvariant();
        return (await Send($"/{Room!.Key}/progress", new { value, ts, mac })).Room;
    }

    public async Task<DuelRoom> Leave() =>
        (await Send($"/{Room!.Key}/leave", new { })).Room;

    public void Dispose() => _http.Dispose();
}
