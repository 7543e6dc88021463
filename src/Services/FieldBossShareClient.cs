/*
 * Queues field boss spawn or death times and posts each one as JSON to a remote service from a
 * background loop. Enqueue turns each boss and time pair into a payload and stamps it with the
 * current access epoch. The worker started in the constructor takes one item at a time, discards
 * it if entitlement is gone or the epoch has changed, and retries failed posts with a growing
 * delay. A 404 reply sets a flag that halts further queuing and sending. Dispose cancels the loop
 * and releases the token source once the worker ends.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace AionDropTracker.Services;

internal sealed class FieldBossShareClient : IDisposable
{
    /// <summary>
    /// Each item keeps the access epoch seen when it was queued, so the worker can drop items from
    /// an earlier session.
    /// </summary>
    private readonly ConcurrentQueue<(Payload Payload, long Epoch)> _queue = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private readonly CommunityBossSettings _settings;
    /// <summary>
    /// Set by a 404 reply and never cleared; after that, Enqueue ignores input and the worker only
    /// idles.
    /// </summary>
    private bool _notLive;
    internal FieldBossShareClient(CommunityBossSettings settings)
    { _settings=settings; _worker=Task.Run(Pump); }

    internal void Enqueue(int map, IReadOnlyList<(int Boss,DateTimeOffset At)> times, int serverId)
    {
        if (App.Smoke||!_settings.Enabled||_notLive||!MainWindow.FarmEntitled||times.Count==0) return;
        string key=FightLogs.UploadKey();
        // A non-positive id becomes "unknown", and an id without a known name falls back to its
        // digits, so 2301 with no name gives "2301".
        string server=serverId<=0?"unknown":ServerNames.Name(serverId)??serverId.ToString();
        DateTimeOffset now=DateTimeOffset.UtcNow;
        foreach (var (boss,at) in times)
        {
            // A time later than now is sent as SpawnTime and any other time as DeathTime, so a
            // time equal to now counts as a death.
            bool future=at>now;
            _queue.Enqueue((new Payload(serverId,server,map,boss,future?at:null,future?null:at,typeof(App).Assembly.GetName().Version?.ToString()??"unknown",key),ProAccessSession.Current.Epoch));
        }
    }

    private async Task Pump()
    {
        while (!_stop.IsCancellationRequested)
        {
            // When sending is off or the queue is empty, the worker waits 500 ms and then checks
            // again; a stop request during the wait ends the worker.
            if (_notLive||!_settings.Enabled||!_queue.TryDequeue(out var queued))
            { try { await Task.Delay(500,_stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; } continue; }
            // Stale or unentitled items are discarded here rather than requeued.
            if (!MainWindow.FarmEntitled||queued.Epoch!=ProAccessSession.Current.Epoch)
                continue;
            var (payload,observedAccess)=queued;
            for (int attempt=1;!_stop.IsCancellationRequested&&!_notLive;attempt++)
            {
                if (!MainWindow.FarmEntitled||observedAccess!=ProAccessSession.Current.Epoch) break;
                // If sharing is switched off between retries, the item goes back to the tail of
                // the queue and waits until sharing is enabled again.
                if (!_settings.Enabled){_queue.Enqueue(queued);break;}
                try
                {
                    string value=JsonSerializer.Serialize(payload,new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    // Entitlement and epoch are checked again after serialization so that a
                    // session change between retries drops the item before it is posted.
                    if (!MainWindow.FarmEntitled||observedAccess!=ProAccessSession.Current.Epoch) break;
                    using var response=await _http.PostAsync("https://bossboard.example/api/field-bosses",new StringContent(value,Encoding.UTF8,"application/json"),_stop.Token).ConfigureAwait(false);
                    // A 404 marks the endpoint as not live and drops this item, and the outer loop
                    // then stops taking new items.
                    if (response.StatusCode==HttpStatusCode.NotFound){_notLive=true;break;}
                    if (response.IsSuccessStatusCode) break;
                    if ((int)response.StatusCode is >=400 and <500 and not (408 or 429)) break;
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch {}
                // The retry delay is 2^attempt seconds, capped at 2^8 = 256 s, so attempt 1 waits
                // 2 s and attempt 9 waits 256 s. A client error other than 408 or 429 drops the item
                // instead of retrying.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(300,Math.Pow(2,Math.Min(attempt,8)))),_stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
            }
        }
    }

    /// <summary>
    /// Disposing the token source waits for the worker to finish, because the worker still reads
    /// the token while it unwinds.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _http.Dispose();_worker.ContinueWith(_=>_stop.Dispose(),TaskScheduler.Default); }
    internal sealed record Payload(
        int ServerId,
        string Server,
        int MapId,
        int BossId,
        DateTimeOffset? SpawnTime,
        DateTimeOffset? DeathTime,
        string ClientVersion,
        string InstallKey);
    internal static Payload SamplePayload()=>new(2301,"Sample",1110,271001,DateTimeOffset.UnixEpoch,null,"1.0.0","sample-install-key");
    /// <summary>
    /// Web defaults give camelCase names, so the check looks for keys like "serverId" rather than
    /// "ServerId".
    /// </summary>
    internal static void SelfTest()
    {
        string value=JsonSerializer.Serialize(SamplePayload(),new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (!value.Contains("serverId")||!value.Contains("spawnTime")||!value.Contains("installKey")) throw new InvalidOperationException("Field boss payload shape failed");
    }
}
