/*
 * Sends notices as embeds to a Discord webhook. Enqueue checks the event key and settings, then
 * queues a notice stamped with the current ProAccessSession epoch. The Pump task started in the
 * constructor drains the queue, retries failed posts with growing delays and reports failures it
 * gives up on through the optional callback. Test posts one message directly. Every post from any
 * instance goes through Post, which lets one send run at a time, keeps sends at least three
 * seconds apart and throws when the epoch no longer matches.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed class DiscordWebhookClient : IDisposable
{
    /// <summary>
    /// Epoch ties the notice to the session it was queued in, so a notice from an earlier session
    /// is never posted.
    /// </summary>
    private sealed record Notice(string Title, string Description, int Color, long Epoch);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// These fields are static, so the gate and the three-second spacing apply across all instances
    /// and Test calls together.
    /// </summary>
    private static readonly SemaphoreSlim SendGate = new(1, 1);
    private static DateTimeOffset _lastSendAt;
    private readonly ConcurrentQueue<Notice> _queue = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly DiscordSettings _settings;
    private readonly Action? _networkError;
    private readonly Task _worker;

    internal DiscordWebhookClient(DiscordSettings settings, Action? networkError = null)
    {
        _settings = settings;
        _networkError = networkError;
        // The worker starts at once and runs until Dispose cancels _stop.
        _worker = Task.Run(Pump);
    }

    internal bool Enqueue(string eventKey, string title, string description,
        string? playerNames = null)
    {
        // False means nothing was queued; an event key that Enabled does not list counts as
        // disabled.
        if (App.Smoke || !MainWindow.FarmEntitled || !Enabled(eventKey) || !_settings.ValidUrl)
            return false;
        var body = description;
        if (_settings.ShowNames && !string.IsNullOrWhiteSpace(playerNames))
            body += "\n" + playerNames;
        // Title and body are cut separately, each to at most 1800 characters.
        _queue.Enqueue(new Notice(Limit(title), Limit(body), 0x9F78D4,
            ProAccessSession.Current.Epoch));
        return true;
    }

    internal static async Task<bool> Test(string url,
        CancellationToken token = default)
    {
        if (App.Smoke || !MainWindow.FarmEntitled || !ValidUrl(url))
            return false;
        // The epoch is read before waiting, so Post can refuse the send if the session changes
        // while it waits for the gate or the spacing delay.
        var epoch = ProAccessSession.Current.Epoch;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                embeds = new[]
                {
                    new
                    {
                        title = "DBAion2",
                        description = Lang.L("discordTestMessage"),
                        color = 0x9F78D4,
                    },
                },
            });
            using var response = await Post(url,
                new StringContent(payload, Encoding.UTF8, "application/json"), token,
                epoch);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Timeouts, cancellation and serialization errors all become false instead of an
            // exception.
            return false;
        }
    }

    internal static bool ValidUrl(string value)
    {
        // Only absolute https URLs on discord.com or discordapp.com whose path starts with
        // /api/webhooks/ pass; the host and path checks ignore case.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("discordapp.com", StringComparison.OrdinalIgnoreCase))
            && uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.OrdinalIgnoreCase);
    }

    private bool Enabled(string key) =>
        key switch
        {
            "boss" => _settings.BossKill,
            "drop" => _settings.RareDrop,
            "cube" => _settings.HiddenCube,
            "record" => _settings.PersonalRecord,
            "pet" => _settings.PetLevelUp,
            _ => false,
        };

    private async Task Pump()
    {
        while (!_stop.IsCancellationRequested)
        {
            if (!_queue.TryDequeue(out var notice))
            {
                // An empty queue is polled every 300 ms; cancelling during the wait ends the loop.
                try { await Task.Delay(300, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                continue;
            }
            var sent = false;
            // A stale notice is dropped without calling the error callback.
            if (!MainWindow.FarmEntitled || notice.Epoch != ProAccessSession.Current.Epoch)
                continue;
            // At most four attempts; after each failed one the wait is 2^attempt seconds, so 1, 2,
            // 4 and then 8 seconds.
            for (var attempt = 0; attempt < 4 && !_stop.IsCancellationRequested; attempt++)
            {
                try
                {
                    var payload = JsonSerializer.Serialize(new
                    {
                        embeds = new[]
                        {
                            new
                            {
                                title = notice.Title,
                                description = notice.Description,
                                color = notice.Color,
                            },
                        },
                    });
                    if (!MainWindow.FarmEntitled || notice.Epoch != ProAccessSession.Current.Epoch)
                        break;
                    // If Post throws because the epoch changed, the exception filter below does
                    // not match unless stopping, so the general catch takes it and the check above
                    // ends the next attempt.
                    using var response = await Post(_settings.WebhookUrl,
                            new StringContent(payload, Encoding.UTF8, "application/json"),
                            _stop.Token, notice.Epoch)
                        .ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        sent = true;
                        break;
                    }
                    // Client errors are not retried; other failures are.
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                        break;
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch { /* retry below */ }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                        _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
            }
            // The callback fires only when the notice is still current, so failures from a session
            // that ended are not reported.
            if (!sent && MainWindow.FarmEntitled && notice.Epoch == ProAccessSession.Current.Epoch)
                _networkError?.Invoke();
        }
    }

    private static async Task<HttpResponseMessage> Post(string url, HttpContent content,
        CancellationToken token, long epoch)
    {
        await SendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Example: if the last send was 1.2 seconds ago, this waits 1.8 seconds.
            var wait = TimeSpan.FromSeconds(3) - (DateTimeOffset.UtcNow - _lastSendAt);
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token).ConfigureAwait(false);
            if (App.Smoke || !MainWindow.FarmEntitled
                || epoch != ProAccessSession.Current.Epoch)
                throw new OperationCanceledException(
                    "PRO authorization ended before send");
            // The timestamp is set before the request, so failed requests also count toward the
            // spacing.
            _lastSendAt = DateTimeOffset.UtcNow;
            return await Http.PostAsync(url, content, token).ConfigureAwait(false);
        }
        finally
        {
            SendGate.Release();
        }
    }

    private static string Limit(string value) =>
        value.Length <= 1800 ? value : value[..1800];

    public void Dispose()
    {
        _stop.Cancel();
        // The token source is disposed only after the worker finishes, so Pump never uses a
        // disposed token.
        _ = _worker.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }

    internal static void SelfTest()
    {
        // Throws unless the two https Discord hosts pass and both the plain http URL and the other
        // host fail.
        if (!ValidUrl("https://discord.com/api/webhooks/1/token")
            || !ValidUrl("https://discordapp.com/api/webhooks/1/token")
            || ValidUrl("http://discord.com/api/webhooks/1/token")
            || ValidUrl("https://evil.example/api/webhooks/1/token"))
            throw new InvalidOperationException("Discord webhook URL validation failed");
    }
}
