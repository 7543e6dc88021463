/*
 * Gives the app one meter client with three backends behind it. The first is an external service
 * process, started on a free loopback port and sent a random token header. The second is an
 * in-process LocalDps meter that answers the same routes as JSON text. The third is a test server,
 * an HttpListener with a raw TcpListener fallback, that serves built-in sample bodies. Every read
 * goes through Get with shared web-style JSON options, where a null boolean reads as false, and
 * boss-only reads pass through BossState. Dispose stops an owned process in the background, and
 * StopAsync returns that work as ShutdownCompletion.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using File = System.IO.File;
using AionDropTracker.Services.Meter;

namespace AionDropTracker.Services;

/// <summary>Loopback HTTP client for the bundled DBAion2 DPS service.</summary>
internal sealed class DpsService : IDisposable
{
    /// <summary>
    /// Static switch read by SampleBody. When set, player 16450's skills, detail and buffs routes
    /// answer with generated Ranger data instead of the fixed sample text.
    /// </summary>
    internal static bool RichSample;
    /// <summary>
    /// Static switch read by FakeBody. When set, every test-server body has the sample npc id and
    /// its closing hpPct text rewritten, and the new hpPct text also carries a maxHp field.
    /// </summary>
    internal static bool WorldBossSample;
    /// <summary>
    /// Body served for /v1/state once the test server has accepted a reset: no fight id, inactive,
    /// zero damage and no players.
    /// </summary>
    private const string Empty = """{"fightId":"","active":false,"startedAt":null,"durationSec":0,"target":null,"totalDamage":0,"players":[]}""";
    /// <summary>
    /// Sample fight served for /v1/state and /v1/history/demo: a boss target at 37.5% and three
    /// players, one outside the party. SampleBody later swaps the literal "Player", "Ally" and
    /// "Guest" strings for localized text.
    /// </summary>
    private const string StateJson = """{"fightId":"demo","active":true,"startedAt":1790000000,"durationSec":42.5,"target":{"name":"Player","npcId":2701528,"isBoss":true,"hpPct":37.5},"totalDamage":131233,"targetId":7001,"pinned":false,"boss":{"id":7001,"target":{"name":"Player","npcId":2701528,"isBoss":true,"hpPct":37.5}},"players":[{"id":16450,"name":"Player","classId":2,"className":"Gladiator","classIcon":"aion2/class/gladiator.png","isSelf":true,"inParty":true,"isSummonOwner":false,"damage":34567,"dps":812.3,"share":0.2634,"hits":140,"critRate":0.31,"maxHit":5120,"cp":3412},{"id":16451,"name":"Ally","classId":4,"className":"Ranger","classIcon":"aion2/class/gladiator.png","isSelf":false,"inParty":true,"isSummonOwner":false,"damage":88889,"dps":2091.5,"share":0.6774,"hits":210,"critRate":0.22,"maxHit":7100,"healTotal":18400,"hps":435},{"id":16452,"name":"Guest","classId":6,"className":"Sorcerer","classIcon":"aion2/class/gladiator.png","isSelf":false,"inParty":false,"isSummonOwner":false,"damage":7777,"dps":183,"share":0.0593,"hits":20,"critRate":0.18,"maxHit":900}]}""";
    /// <summary>
    /// Written only by the test servers' detail callback, with the playerId read from the last
    /// posted player-detail body. A service or local client never sets it.
    /// </summary>
    internal long? LastPlayerDetailId { get; private set; }
    /// <summary>
    /// Fight id of the last player-detail post that got a success status; written only by
    /// SendPlayerDetailAsync.
    /// </summary>
    internal string? LastPlayerDetailFight { get; private set; }
    /// <summary>
    /// _http carries every read, reset and quit with a 2-second timeout. _uiHttp carries only
    /// player-detail posts with 6 seconds, so a reply that is slow on purpose (2.5 s in
    /// SlowDetailSelfTest) does not time out.
    /// </summary>
    private readonly HttpClient _http, _uiHttp;
    /// <summary>
    /// Set only by Start and by ShutdownSelfTest. When present, Dispose hands it and _http to
    /// StopOwnedProcessAsync, which disposes both.
    /// </summary>
    private readonly Process? _process;
    /// <summary>
    /// HttpListener used by StartFake when it can start; Dispose stops it only while it is
    /// listening, then closes it.
    /// </summary>
    private readonly HttpListener? _fake;
    /// <summary>
    /// TcpListener used when the HttpListener cannot start, and by SlowDetailSelfTest; stopping it
    /// ends ServeFakeTcp's accept loop.
    /// </summary>
    private readonly TcpListener? _fakeTcp;
    /// <summary>
    /// When set, Get answers every read from this meter without HTTP, and reset, PvP and watch
    /// calls go to it directly.
    /// </summary>
    private readonly LocalDps? _local;
    /// <summary>
    /// Built over SendPlayerDetailAsync; PlayerDetail hands requests to it rather than posting them
    /// itself.
    /// </summary>
    private readonly PlayerDetailRequestQueue _playerDetailRequests;
    /// <summary>
    /// Set once by Dispose. It turns a second Dispose into a no-op and makes Exited report true.
    /// </summary>
    private bool _disposed;
    /// <summary>The service process has exited.</summary>
    internal bool Exited
    {
        get
        {
            // A disposed client reports exited even while its process may still be stopping in the
            // background task.
            if (_disposed) return true;
            // A client with no owned process (local or test) reads false here until it is
            // disposed. HasExited throws InvalidOperationException when no process is associated,
            // and that case counts as exited.
            try { return _process?.HasExited ?? false; }
            catch (InvalidOperationException) { return true; }
        }
    }

    /// <summary>
    /// Every factory ends here. Port and token only build the base address and header, so a local
    /// client's port is never contacted for reads: Get, Asset and the write calls return before
    /// using HTTP.
    /// </summary>
    private DpsService(int port, string token, Process? process = null,
        HttpListener? fake = null, TcpListener? fakeTcp = null, LocalDps? local = null)
    {
        _local = local;
        // Sets the process-wide FightDetailsRouting.OwnMeter flag as soon as a local meter is
        // wrapped.
        if (local != null) FightDetailsRouting.OwnMeter = true;
        _process = process;
        _fake = fake;
        _fakeTcp = fakeTcp;
        _http = new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}/"),
                                 Timeout = TimeSpan.FromSeconds(2) };
        // Both test servers answer 403 when this header is missing or differs, so the two clients
        // must carry the same token.
        _http.DefaultRequestHeaders.Add("x-dbaion2-token", token);
        _uiHttp = new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromSeconds(6) };
        _uiHttp.DefaultRequestHeaders.Add("x-dbaion2-token", token);
        _playerDetailRequests = new(SendPlayerDetailAsync);
    }

    /// <summary>Newest paired service version bundled in this build's dps folder, if any.</summary>
    internal static string? LatestBundled()
    {
        // Each subfolder of dps whose name parses as a Version and holds the executable is a
        // candidate, and the highest version wins. Example: folders 1.9.0, 1.10.0 and beta give
        // 1.10.0, since Version compares numerically and "beta" fails to parse. The result is null
        // when dps is missing or no folder qualifies.
        var root = Path.Combine(AppContext.BaseDirectory, "dps");
        if (!Directory.Exists(root)) return null;
        return Directory.GetDirectories(root)
            .Select(d => (Dir: d, Ok: Version.TryParse(Path.GetFileName(d), out var v), Ver: v))
            .Where(x => x.Ok && File.Exists(Path.Combine(x.Dir, "DBAion2 DPS.exe")))
            .OrderByDescending(x => x.Ver).Select(x => Path.Combine(x.Dir, "DBAion2 DPS.exe")).FirstOrDefault();
    }

    /// <summary>The paired in-assembly service: the newest bundled version, else the
    /// copy beside this app. A chosen path never overrides it.</summary>
    internal static string? FindExe(string? chosen)
    {
        string legacy = Path.Combine(AppContext.BaseDirectory, "DBAion2 DPS.exe");
        // With nothing bundled, latest names a path under dps/_ that is then checked like any
        // other path. The copy beside the app is tried only when that check fails. The chosen
        // argument plays no part in the result.
        string latest = LatestBundled() ?? Path.Combine(AppContext.BaseDirectory, "dps", "_", "DBAion2 DPS.exe");
        string exe = File.Exists(latest) ? latest : legacy;
        // Null when neither the bundled nor the adjacent executable exists; callers must handle
        // that before Start.
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The listener is stopped at once so the
    /// service or a fake server can bind that port next.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Starts the DPS service on a free loopback port with a random token,
    /// after stopping orphaned copies of it.</summary>
    internal static DpsService Start(string exe)
    {
        int port = FreePort();
        // 32 hex characters from a cryptographic generator. The same value goes on the command
        // line and into both clients' headers.
        string token = RandomNumberGenerator.GetHexString(32);
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // The service receives its port, token, the UI language and this process's id; the same id
        // is also set as an environment variable below.
        foreach (var a in new[] { "--service", "--no-overlay", "--port", port.ToString(),
                                  "--token", token, "--lang", Lang.Language,
                                  "--parent", Environment.ProcessId.ToString() })
            psi.ArgumentList.Add(a);
        psi.Environment["DBAION2_PARENT_PID"] = Environment.ProcessId.ToString();
        // Runs before Process.Start, so the child about to be started does not yet exist when
        // earlier copies of this executable are looked for.
        ChildProcessJob.StopOrphans(exe);
        // Process.Start can return null when no new process was started, and that case becomes an
        // InvalidOperationException with a localized message.
        var p = Process.Start(psi) ?? throw new InvalidOperationException(Lang.L("DpsStartFailed"));
        ChildProcessJob.Attach(p);
        return new(port, token, p);
    }

    /// <summary>Test-only server. Without a state it answers from the sample; a given
    /// state is served for /v1/state, and target rows and per-target states for their routes.</summary>
    internal static DpsService StartFake(DpsState? state = null,
        Dictionary<long, DpsState>? targetStates = null,
        DpsTargetRow[]? targetRows = null)
    {
        int port = FreePort();
        string token = RandomNumberGenerator.GetHexString(32);
        // Serialized once with the shared options. Null means /v1/state falls back to the replay
        // or the sample in FakeBody.
        string? body = state is null ? null : JsonSerializer.Serialize(state, Json);
        // Answers the exact "/v1/targets" with the given rows, and "/v1/state?target=N" with the
        // state stored for N. Any other request, an id that fails to parse (such as target=all),
        // or an unknown id yields null, and the sample answers instead. Example:
        // "/v1/state?target=7001" with 7001 in targetStates serializes that state.
        string? TargetBody(string request) => request == "/v1/targets" && targetRows is not null
            ? JsonSerializer.Serialize(targetRows, Json)
            : request.StartsWith("/v1/state?target=", StringComparison.Ordinal)
                && long.TryParse(request["/v1/state?target=".Length..], out var targetId)
                && targetStates is not null && targetStates.TryGetValue(targetId, out var targetState)
            ? JsonSerializer.Serialize(targetState, Json) : null;
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        // HttpListener is tried first. If Start throws HttpListenerException, the listener is
        // closed and a plain TcpListener serves the same routes on the same port.
        try
        {
            http.Start();
            var service = new DpsService(port, token, fake: http);
            // The server loop runs unawaited for the life of the listener. Its detail callback
            // writes LastPlayerDetailId on the client returned here.
            _ = ServeFake(http, token, id => service.LastPlayerDetailId = id, body, TargetBody);
            return service;
        }
        catch (HttpListenerException)
        {
            http.Close();
            var tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            var service = new DpsService(port, token, fakeTcp: tcp);
            // The TCP server gets no detail delay here, so it answers player-detail posts at once.
            _ = ServeFakeTcp(tcp, token, id => service.LastPlayerDetailId = id, body, bodyForRequest: TargetBody);
            return service;
        }
    }

    /// <summary>Our own meter behind the unchanged client interface; reads are
    /// answered in-process by the meter in the service's wire format.</summary>
    internal static DpsService StartLocal(LocalDps local)
        => new(FreePort(), RandomNumberGenerator.GetHexString(32), local: local);

    /// <summary>Whether this client holds our own meter in-process.</summary>
    internal bool Local => _local != null;

    /// <summary>
    /// A local meter returns text for the path, or null for a route it does not serve. Null becomes
    /// HttpRequestException, so callers such as GetPlayerHistoryAsync handle both backends with one
    /// catch. Paths have no leading slash, so they resolve under the base address. Over HTTP a
    /// non-success status throws before any body is read.
    /// </summary>
    private async Task<T> Get<T>(string path, CancellationToken cancellationToken = default)
    {
        if (_local != null) return JsonSerializer.Deserialize<T>(
            _local.Body(path) ?? throw new HttpRequestException("Not served by the own meter: " + path), Json)!;
        using var reply = await _http.GetAsync(path, cancellationToken);
        reply.EnsureSuccessStatusCode();
        return (await reply.Content.ReadFromJsonAsync<T>(Json, cancellationToken))!;
    }
    internal async Task<DpsHealth> Health()
    {
        // Each health read also passes its Self value to the shared OwnCombatPowerStore before
        // returning.
        var health = await Get<DpsHealth>("v1/health");
        OwnCombatPowerStore.Shared.Observe(health.Self);
        return health;
    }
    /// <summary>
    /// A local meter fails with HttpRequestException instead of reaching HTTP; over HTTP the path
    /// is appended to v1/assets/ unescaped.
    /// </summary>
    internal Task<byte[]> Asset(string path)
        => _local == null ? _http.GetByteArrayAsync("v1/assets/" + path)
            : Task.FromException<byte[]>(new HttpRequestException("own meter: icons come from the site"));
    /// <summary>
    /// Both State overloads pass through BossState, so a non-boss target reads as the empty
    /// inactive state. StateAll and StateScope return the meter's answer unfiltered.
    /// </summary>
    internal async Task<DpsState> State() => BossState(await Get<DpsState>("v1/state"));
    internal async Task<DpsState> State(long targetId)
        => BossState(await Get<DpsState>($"v1/state?target={targetId}"));
    /// <summary>The fight accumulating across target switches.</summary>
    internal async Task<DpsState> StateAll() => await Get<DpsState>("v1/state?target=all");
    /// <summary>Current fight for an explicit scope ("all" or an id), unfiltered.</summary>
    internal Task<DpsState> StateScope(string scope)
        => Get<DpsState>("v1/state?target=" + scope);
    /// <summary>Resets one scope of our own meter; a service client has nothing to reset here.</summary>
    internal void ResetScope(string scope) { if (_local != null) _local.Reset(scope); }
    /// <summary>Reads one overlay sample. A non-ordinary read is boss-only. An ordinary
    /// read of the current target follows the next ordinary target once a boss fight
    /// has completed, and returns that boss as completed beside the participants.</summary>
    internal async Task<DpsOverlaySample> OverlaySample(
        bool ordinary = false, long? targetId = default)
    {
        // Boss-only path: the state for the given id, or for the current target, passes through
        // BossState, and no completed boss is reported.
        if (!ordinary)
        {
            var current = targetId is { } nonboss ? await State(nonboss) : await State();
            return new(current, null);
        }
        // Ordinary reads skip BossState so that non-boss targets keep their data.
        var body = await Get<DpsState>(targetId is { } id ? $"v1/state?target={id}" : "v1/state");
        var state = body;
        long ordinaryId = default;
        DpsState? completedBoss = null;
        // A switch happens only for a current-target read (no explicit id). That target must be a
        // boss that CleanupDpsMode reports completed, and a next ordinary target must exist among
        // all target rows. The completed boss is kept as a copy with Active false, and the
        // ordinary target's state is then read by id.
        if (targetId is null && (state.Target?.IsBoss ?? false) && CleanupDpsMode.Completed(state)
            && CleanupDpsMode.NextOrdinaryTarget(state, await TargetsAll()) is { } next)
        {
            completedBoss = state with { Active = false };
            ordinaryId = next;
            state = await Get<DpsState>($"v1/state?target={ordinaryId}");
        }
        // OrdinaryParticipants runs on whichever state was read last: the switched ordinary
        // target, or the original state.
        return new(CleanupDpsMode.OrdinaryParticipants(state), completedBoss);
    }
    /// <summary>
    /// Keeps boss rows only; TargetsAll returns every row from the same route.
    /// </summary>
    internal async Task<DpsTargetRow[]> Targets()
        => (await Get<DpsTargetRow[]>("v1/targets")).Where(t => t.IsBoss).ToArray();
    internal Task<DpsTargetRow[]> TargetsAll() => Get<DpsTargetRow[]>("v1/targets");
    /// <summary>The party's members.</summary>
    internal Task<DpsParty> Party() => Get<DpsParty>("v1/party");
    /// <summary>One player's totals over the latest stored fights: the fights they were in, their
    /// damage, and their DPS over those fights' time. A fight that fails to load is skipped.</summary>
    internal async Task<DpsPlayerHistory> GetPlayerHistoryAsync(long playerId, int limit = 30)
    {
        // Example: fights of 40 s and 20 s where the player dealt 6000 and 3000 give count 2,
        // damage 9000 and DPS 9000 / 60 = 150. A negative duration counts as zero, and zero total
        // seconds gives DPS 0 instead of a division by zero. AllFights clamps the limit, so a
        // limit under 10 still reads 10 fights.
        long count = 0, damage = 0;
        double seconds = 0;
        foreach (var fight in await AllFights(limit))
        {
            DpsState state;
            // Fights load one after another. Only HttpRequestException skips a fight, which covers
            // failed HTTP calls and routes the local meter does not serve; other exceptions
            // propagate.
            try { state = await Fight(fight.FightId); }
            catch (HttpRequestException) { continue; }
            // A player absent from a fight is not counted. Over the service this includes every
            // non-boss fight, because Fight empties those through BossState.
            if (state.Players.FirstOrDefault(p => p.Id == playerId) is not { } player) continue;
            count++;
            damage += player.Damage;
            seconds += Math.Max(0, state.DurationSec);
        }
        return new(count, damage, seconds > 0 ? damage / seconds : 0);
    }
    internal async Task<DpsState> Fight(string id, CancellationToken cancellationToken = default)
    {
        // The id is escaped as a single path segment, so characters such as '/' or '?' stay inside
        // the id.
        var fight = await Get<DpsState>("v1/history/" + Uri.EscapeDataString(id), cancellationToken);
        // Service history entries pass through BossState, while local meter fights are returned as
        // stored, non-boss fights included.
        return _local != null ? fight : BossState(fight);
    }
    internal Task<DpsSkill[]> Skills(long id, string fight)
        => Get<DpsSkill[]>($"v1/players/{id}/skills?fight={Uri.EscapeDataString(fight)}");
    internal Task<DpsPlayerDetail> Player(long id, string fight)
        => Get<DpsPlayerDetail>($"v1/players/{id}?fight={Uri.EscapeDataString(fight)}");
    internal Task<DpsBuffs> Buffs(long id, string fight)
        => Get<DpsBuffs>($"v1/players/{id}/buffs?fight={Uri.EscapeDataString(fight)}");
    internal Task<DpsTimeline> Timeline(string fight, long player)
        => Get<DpsTimeline>($"v1/fights/{Uri.EscapeDataString(fight)}/timeline?player={player}");
    /// <summary>
    /// Deaths and FightBuffs return a raw JsonElement that callers parse themselves.
    /// </summary>
    internal Task<JsonElement> Deaths(string fight)
        => Get<JsonElement>($"v1/fights/{Uri.EscapeDataString(fight)}/deaths");
    internal Task<JsonElement> FightBuffs(string fight)
        => Get<JsonElement>($"v1/fights/{Uri.EscapeDataString(fight)}/buffs");
    internal Task<DpsBossCast[]> BossCasts(string fight)
        => Get<DpsBossCast[]>($"v1/fights/{Uri.EscapeDataString(fight)}/boss-casts");
    internal Task<DpsPvp> Pvp() => Get<DpsPvp>("v1/pvp");
    /// <summary>Emitted live combat-power observations for the own summary.</summary>
    internal Task<DpsLive> Live() => Get<DpsLive>("v1/live");
    internal Task<DpsWatch> Watch() => Get<DpsWatch>("v1/pvp/watch");

    internal async Task ClearPvp()
    {
        // A local meter clears its own PvP data; otherwise a POST with no body must return a
        // success status or this throws.
        if (_local != null) { _local.ClearPvp(); return; }
        using var reply = await _http.PostAsync("v1/pvp/clear", null);
        reply.EnsureSuccessStatusCode();
    }

    internal async Task WatchName(string name, bool add)
    {
        if (_local != null) { _local.WatchName(name, add); return; }
        // Adding a name posts and removing it deletes on the same route, both with the JSON body
        // {"name": ...}.
        using var request = new HttpRequestMessage(add ? HttpMethod.Post : HttpMethod.Delete, "v1/pvp/watch")
            { Content = JsonContent.Create(new { name }) };
        using var reply = await _http.SendAsync(request);
        reply.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Over HTTP the request goes to the queue, and the task returned is the queue's. The post
    /// itself happens later in SendPlayerDetailAsync, with id, fight, x and y passed on unchanged.
    /// </summary>
    internal Task PlayerDetail(long id, string fight, int x = 0, int y = 0)
        => _local != null
            // Our own meter has no native UI to open; fail as an unsupported
            // request instead of reporting success.
            ? throw new NotSupportedException("own meter: open FightDetailsWindow")
            : _playerDetailRequests.Enqueue(new PlayerDetailRequestQueue.Request(id, fight, x, y));

    /// <summary>
    /// Posts on _uiHttp with its 6-second timeout. The early return keeps the queue from posting if
    /// it is ever reached with a local meter. LastPlayerDetailFight changes only after the status
    /// check succeeds.
    /// </summary>
    private async Task SendPlayerDetailAsync(PlayerDetailRequestQueue.Request request)
    {
        if (_local != null) return;
        using var reply = await _uiHttp.PostAsJsonAsync("v1/ui/player-detail", new
        {
            playerId = request.PlayerId, fight = request.Fight, x = request.X, y = request.Y
        });
        reply.EnsureSuccessStatusCode();
        LastPlayerDetailFight = request.Fight;
    }
    /// <summary>Boss encounters only, cancellable from the history window; with
    /// <paramref name="includeRows"/> the fights of every target.</summary>
    internal async Task<DpsFight[]> History(
        int limit = 30, CancellationToken cancellationToken = default, bool includeRows = false)
        => (await AllFights(_local != null ? 500 : limit, cancellationToken))
            .Where(f => includeRows || f.IsBoss).Take(limit).ToArray();
    /// <summary>
    /// The limit is clamped to 10..500 before it goes on the query string, so 5 asks for 10 fights
    /// and 1000 asks for 500. History asks for 500 when the meter is local, and only then filters
    /// to bosses and takes its limit.
    /// </summary>
    internal async Task<DpsFight[]> AllFights(
        int limit = 100, CancellationToken cancellationToken = default)
        => await Get<DpsFight[]>($"v1/history?limit={Math.Clamp(limit, 10, 500)}",
            cancellationToken);
    /// <summary>One boss, exactly as the game reported it.
    ///     Non-boss encounters have no DPS record.</summary>
    internal static DpsState BossState(DpsState state) =>
        state.Target?.IsBoss == true
            ? state
            : new(null, false, null, 0, null, 0, [], null, false, null, null);

    /// <summary>
    /// Runs the overlay's clock self-test first. It then checks that a non-boss state, and one with
    /// no target, comes back inactive with zero damage and no fight id.
    /// </summary>
    internal static void BossStateSelfTest()
    {
        OverlayWindow.FightClockSelfTest();
        var nonBoss = new DpsState("mob", true, 1, 2,
            new("Mob", 123, false, 50, null, false, false, null), 300, [], null, false, null, null);
        if (BossState(nonBoss).Active || BossState(nonBoss).TotalDamage != 0 ||
            BossState(nonBoss).FightId != null || BossState(nonBoss with { Target = null }).Active)
            throw new("Non-boss target leaked into DPS");
        // with builds a copy whose target has IsBoss true; ReferenceEquals then requires BossState
        // to return that same instance, not a rebuilt one.
        var boss = nonBoss with { Target = nonBoss.Target! with { IsBoss = true } };
        if (!ReferenceEquals(BossState(boss), boss)) throw new("Boss-only filter changed boss data");
    }

    internal async Task Reset()
    {
        // A local reset passes null as the scope; over HTTP, a POST with no body that must return
        // a success status.
        if (_local != null) { _local.Reset(null); return; }
        using var r = await _http.PostAsync("v1/reset", null); r.EnsureSuccessStatusCode();
    }
    /// <summary>Resets the meter view from a menu; a failed reset is left for the next poll to show.</summary>
    internal static void ResetView(DpsService service) =>
        _ = service.Reset().ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    /// <summary>The newest death of a player, or null when none is recorded.</summary>
    internal async Task<DeathRecap?> LastDeath(long player)
        => FightInsights.ParseDeaths(await Get<JsonElement>($"v1/deaths/latest?player={player}")).FirstOrDefault();
    /// <summary>Whether a PvP fight is running and no own PvE fight is open; only our own meter knows.</summary>
    internal bool PvpFighting() => _local?.PvpAutoShown() ?? false;
    internal Task<PvpSessionList> PvpSessions() => Get<PvpSessionList>("v1/pvp/sessions");
    internal Task<PvpSessionRow> PvpSession(string id) => Get<PvpSessionRow>("v1/pvp/sessions/" + Uri.EscapeDataString(id));
    /// <summary>
    /// Pinning and deleting PvP sessions exist only on the local meter; a service or test client
    /// returns false.
    /// </summary>
    internal bool PinPvp(string id, bool on) => _local?.PinPvp(id, on) ?? false;
    internal bool DeletePvp(string id) => _local?.DeletePvp(id) ?? false;
    /// <summary>
    /// Completed until Dispose starts stopping an owned process, after which it is that stop task.
    /// Clients without a process keep the completed task.
    /// </summary>
    internal Task ShutdownCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>Disposes this client and returns the task that stops an owned
    /// service process.</summary>
    internal Task StopAsync()
    {
        // Dispose is a no-op after the first call, so a second StopAsync returns the same
        // ShutdownCompletion task.
        Dispose();
        return ShutdownCompletion;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _uiHttp.Dispose();
        // With an owned process, _http stays alive so the quit post can still be sent; the
        // background task disposes it afterwards. Without a process, _http is disposed right here.
        if (_process != null)
        {
            var ownedProcess = _process;
            // Task.Run keeps Dispose from waiting through the stop sequence, which can take up to
            // three 500 ms waits.
            ShutdownCompletion = Task.Run(() => StopOwnedProcessAsync(ownedProcess, _http));
        }
        else
            _http.Dispose();
        // Stopping an HttpListener that is not listening throws.
        if (_fake is { IsListening: true }) _fake.Stop();
        // Close follows Stop in either case, so the HttpListener is released even if it had
        // already stopped listening.
        _fake?.Close();
        // Stopping the TcpListener makes AcceptTcpClientAsync throw, which ends ServeFakeTcp's
        // loop.
        _fakeTcp?.Stop();
    }

    /// <summary>Asks the owned service to quit, then waits for it and kills it if
    /// needed, each within a bounded timeout; releases the process and client after.</summary>
    private static async Task StopOwnedProcessAsync(Process process, HttpClient http)
    {
        // The quit post, the wait for exit, and the wait after Kill are each bounded at 500 ms.
        try
        {
            // A process that has already exited skips straight to the finally block.
            if (!process.HasExited)
            {
                using var quitTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                try
                {
                    // The reply is disposed unread; only sending the request matters, and any
                    // failure falls through to the timed wait.
                    using var reply = await http.PostAsync("v1/quit", null,
                        quitTimeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A frozen service must never pin the exit worker.
                    // The timed wait and final 500 ms kill bound this path.
                }
                // A service that quit during the post skips the wait and the kill.
                if (!process.HasExited)
                {
                    using var exitTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    // Only the timeout leads to Kill. A failing Kill is ignored, and the last wait
                    // is bounded again, so the process need not be gone when this returns.
                    try { await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        try { process.Kill(); } catch { }
                        using var killTimeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                        try { await process.WaitForExitAsync(killTimeout.Token).ConfigureAwait(false); }
                        catch { }
                    }
                }
            }
        }
        catch
        {
            // The process may have exited during the timed wait. Shutdown
            // must still release the service client and handle below.
        }
        finally
        {
            // finally runs on every path, so the process handle and the client are both released
            // even after an unexpected exception.
            process.Dispose();
            http.Dispose();
        }
    }

    /// <summary>
    /// Windows only. Starts a child that sleeps for 30 s and hands it to a client on port 1. The
    /// child is not the service and ignores the quit post, so only the timed wait and Kill can stop
    /// it.
    /// </summary>
    internal static async Task ShutdownSelfTest()
    {
        if (!OperatingSystem.IsWindows()) return;
        var child = Process.Start(new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell",
            "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", "Start-Sleep -Seconds 30" },
        }) ?? throw new("Could not start the self-owned shutdown test child");
        // Capture identity before the bounded stop disposes this owning Process.
        int childPid = child.Id;
        // The start time is kept together with the id because process ids can be reused. A process
        // later found with the same id but a different start time is a different process.
        long childStart = child.StartTime.ToUniversalTime().Ticks;
        var timer = Stopwatch.StartNew();
        var owned = new DpsService(
            port: 1, token: "selftest-owned-shutdown",
            process: child);
        // Calling StopAsync twice checks that the second call returns the already running task
        // rather than starting another stop.
        await owned.StopAsync();
        await owned.StopAsync();
        if (!owned.Exited || !owned.ShutdownCompletion.IsCompleted)
            throw new("Awaitable shutdown did not complete");
        // The 2-second bound covers the three 500 ms waits with some margin.
        if (timer.Elapsed > TimeSpan.FromSeconds(2))
            throw new($"Self-owned child shutdown exceeded the bound: {timer.Elapsed.TotalMilliseconds:0} ms");
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and that counts
            // as a pass.
            using var current = Process.GetProcessById(childPid);
            if (current.StartTime.ToUniversalTime().Ticks == childStart)
                throw new("Self-owned child survived shutdown");
        }
        catch (ArgumentException) { }
        Console.WriteLine($"Owned child shutdown PASSED: {timer.Elapsed.TotalMilliseconds:0} ms; exact self-started test process exited.");
    }

    /// <summary>PNG stand-in for the class and skill icons the sample names, so a
    /// strip has something to draw where the asset cache is empty in tests.</summary>
    private static byte[]? FakeAsset(string path) => path switch
    {
        "/v1/assets/aion2/class/gladiator.png" or "/v1/assets/aion2/skill/1101.png"
            => Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVQIHWP4z8DwHwAFgAI/ScL/nwAAAABJRU5ErkJggg=="),
        _ => null,
    };

    /// <summary>A loaded combat replay the test server answers from before the sample.</summary>
    internal static AionDropTracker.Services.Packets.CombatReplay? ReplayData { get; set; }

    /// <summary>The test server's answer for a route: the given state for /v1/state,
    /// else the replay, else the sample.</summary>
    private static string? FakeBody(string path, bool reset, string? stateJson)
    {
        // The given state is used only for /v1/state before any reset. Other routes, and every
        // route after a reset, come from the loaded replay first and then from the sample; a reset
        // bypasses the replay.
        if (reset || path != "/v1/state" || stateJson == null)
            stateJson = (reset ? null : ReplayData?.Body(path))
                        ?? SampleBody(path, reset);
        // The rewrite is plain text replacement: only bodies that contain the exact npc id digits
        // or the exact closing hpPct text change.
        return !WorldBossSample ? stateJson
            : stateJson?.Replace("2701528", "2400141")
                        .Replace("\"hpPct\":37.5}", "\"hpPct\":82.4,\"maxHp\":160000000}");
    }

    /// <summary>Sample answers for the test server. The rich flag swaps in a Ranger's
    /// skills, detail and buffs for visual checks.</summary>
    private static string SampleBody(string path, bool reset)
    {
        // Up to nine non-stigma Ranger skills, with damage falling by 700 and share by 0.02 per
        // rank: the first has 9000 and 0.25, the ninth 3400 and 0.09. The buffs route takes up to
        // six skills with a cooldown; uptime starts at 0.23 and rises by 0.1, and cdr is 38 times
        // the uptime, so the first shows 8.74.
        if (RichSample && path == "/v1/players/16450/skills")
            return JsonSerializer.Serialize(AssistData.ForClass("Ranger")
                .Where(x => !x.Stigma).Take(9).Select((x, i) =>
                    new { id = x.Id, name = x.Name, icon = x.Icon, damage = 9000 - i * 700,
                          hits = 17 - i, critRate = .12, perfectRate = .18, doubleRate = .06,
                          frontRate = 0, backRate = 0, parryRate = 0, multiRate = .5,
                          multiDamage = 390, minHit = 531, maxHit = 930, share = .25 - i * .02 }));
        // Matching uses the path without its query. ServeFake passes AbsolutePath and ServeFakeTcp
        // the part before '?', so the ?fight=... the client adds does not stop a match.
        if (RichSample && path == "/v1/players/16450")
            return JsonSerializer.Serialize(new { id = 16450, name = "Veyra", classId = 13,
                className = "Ranger", isSelf = true, damage = 46400, hits = 26796, cp = 3353,
                dps = 7.9, fightSec = 35, critRate = .057, backRate = 0, frontRate = 0,
                doubleRate = .057, perfectRate = .171, parryRate = 0, multiRate = .629 });
        // Sample buff registry (skill id, uptime, cooldown reduction) from the class data.
        if (RichSample && path == "/v1/players/16450/buffs")
            return JsonSerializer.Serialize(new
            {
                player = AssistData.ForClass("Ranger").Where(x => x.Cd > 0).Take(6)
                    .Select((x, i) => new { id = x.Id, name = x.Name, icon = x.Icon,
                                            uptime = .23 + i * .1, cdr = 38.0 * (.23 + i * .1),
                                            source = "sample" }),
                boss = Array.Empty<object>(),
            });
        // Unlisted routes, including the reset, quit and detail posts, answer an empty JSON
        // object. After a reset only state and targets switch to empty forms; history and player
        // routes keep their samples.
        string body = path switch
        {
            "/v1/health" => """{"version":"selftest","capture":"ok","message":"","game":true,"pingMs":42}""",
            "/v1/party" => """{"members":[16450,16451],"updatedAt":1790000000000}""",
            "/v1/state" => reset ? Empty : StateJson,
            "/v1/targets" => reset
                ? "[]"
                : """[{"id":7001,"target":{"name":"Player","npcId":2701528,"isBoss":true,"hpPct":37.5},"isBoss":true,"current":true,"durationSec":42.5,"totalDamage":123456,"ownDamage":34567},{"id":7002,"target":{"name":"Слизень","npcId":2400001,"isBoss":false,"hpPct":0},"isBoss":false,"current":false,"durationSec":6.1,"totalDamage":4100,"ownDamage":4100}]""",
            "/v1/history" => """[{"fightId":"demo","startedAt":1790000000,"durationSec":42.5,"target":"Player","isBoss":true,"totalDamage":123456,"selfDps":812.3,"selfShare":0.28}]""",
            "/v1/history/demo" => StateJson,
            "/v1/players/16450/skills" => """[{"skillId":11020,"name":"Точный удар","icon":"aion2/skill/1101.png","spec":[1,3],"damage":1234,"hits":12,"critRate":0.25,"perfectRate":0.2,"doubleRate":0.1,"frontRate":0.4,"backRate":0.3,"parryRate":0.05,"multiRate":0.1,"multiDamage":100,"minHit":10,"avgHit":102.8,"maxHit":300,"share":0.12}]""",
            "/v1/players/16450" => """{"id":16450,"name":"Игрок","classId":2,"className":"Гладиатор","isSelf":true,"damage":34567,"dps":812.3,"fightSec":42.5,"hits":140,"critRate":0.31,"backRate":0.2,"frontRate":0.3,"doubleRate":0.1,"perfectRate":0.1,"parryRate":0.05,"multiRate":0.15}""",
            "/v1/players/16450/buffs" => """{"player":[{"id":11020,"name":"Усиление","icon":"ICON_AS_SKILL_001","uptime":0.8,"source":"Игрок"}],"boss":[]}""",
            "/v1/fights/demo/deaths" => """{"deaths":[{"playerName":"Player","cause":"Heavy Strike","at":12,"hits":[{"source":"Boss","skill":"Heavy Strike","amount":1200,"hpBefore":35,"hpAfter":0}]}]}""",
            "/v1/fights/demo/buffs" => """{"players":[{"name":"Player","buffs":[{"name":"Усиление","uptime":0.8}]},{"name":"Ally","buffs":[{"name":"Сила","uptime":0.5}]}]}""",
            "/v1/fights/demo/boss-casts" => """[{"offsetMs":12000,"skillCode":7001,"name":"Тяжёлый удар"}]""",
            "/v1/pvp" => """{"players":[{"name":"Соперник","serverId":1,"classId":2,"damage":1234,"kills":2,"assists":1,"deaths":1}],"damageDealt":[{"playerName":"Соперник","totalDamage":1234,"playerClass":"Gladiator"}],"damageTaken":[{"actorName":"Соперник","totalDamage":432,"actorClass":"Gladiator"}]}""",
            "/v1/pvp/watch" => """{"names":["Соперник"],"players":[{"name":"Соперник","actorId":1,"actorName":"Соперник","classId":2,"currentHp":500,"maxHp":1000,"hpPct":50}]}""",
            "/v1/pvp/clear" or "/v1/ui/player-detail" => "{}",
            "/v1/reset" or "/v1/quit" => "{}",
            _ => "{}",
        };
        // The sample target gets the localized training-dummy name first. This step must come
        // before the next one, which would otherwise turn that same "Player" into the player's
        // name.
        body = body.Replace("\"name\":\"Player\",\"npcId\":2701528",
            $"\"name\":{JsonSerializer.Serialize(Lang.L("sampleTrainingDummy"))},\"npcId\":2701528");
        // Names are replaced as whole JSON string literals, quotes included, so the serialized
        // localized text keeps the body valid JSON even with quotes or non-ASCII characters.
        body = body.Replace("\"Player\"", JsonSerializer.Serialize(Lang.L("samplePlayer")))
                   .Replace("\"Ally\"", JsonSerializer.Serialize(Lang.L("sampleAlly")))
                   .Replace("\"Guest\"", JsonSerializer.Serialize(Lang.L("sampleGuest")));
        // For English, the remaining sample and class-data literals are replaced by English names;
        // other languages keep the text as it stands.
        return Lang.Language != "en" ? body : body
            .Replace("Тренировочная цель", "Training Dummy").Replace("Слизень", "Slime")
            .Replace("Точный удар", "Precision Strike").Replace("Гладиатор", "Gladiator")
            .Replace("Усиление", "Enhancement").Replace("Соратник", "Ally")
            .Replace("Соперник", "Opponent").Replace("Игрок", "Player")
            .Replace("Скоростная стрельба", "Rapid Fire").Replace("Шквал стрел", "Arrow Storm")
            .Replace("Стрела грифона", "Griffon Arrow").Replace("Помечающий выстрел", "Marking Shot")
            .Replace("Поражающая стрела", "Penetrating Arrow").Replace("Меткий выстрел", "Accurate Shot")
            .Replace("Шквальный огонь", "Barrage").Replace("Стрельба вблизи", "Close-Range Shot")
            .Replace("Беглый огонь", "Quick Fire").Replace("Пронзающая стрела", "Piercing Arrow")
            .Replace("Сила Байзела", "Blessing of Baizel");
    }

    /// <summary>
    /// Handles one request at a time until the listener stops or is disposed, or until a successful
    /// POST to /v1/quit has been answered.
    /// </summary>
    private static async Task ServeFake(HttpListener listener, string token,
        Action<long> detail, string? stateJson,
        Func<string, string?>? bodyForRequest = null)
    {
        bool reset = false;
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            // AbsolutePath drops the query, so FakeBody and the status rules ignore ?target= and
            // ?fight=; only the per-request hook below sees PathAndQuery.
            string path = ctx.Request.Url?.AbsolutePath ?? "";
            // A player-detail post with the right token reports its playerId through the callback.
            // A malformed body is ignored, and the request still gets a reply.
            if (path == "/v1/ui/player-detail" && ctx.Request.HttpMethod == "POST" &&
                ctx.Request.Headers["x-dbaion2-token"] == token)
            {
                try
                {
                    using var json = await JsonDocument.ParseAsync(ctx.Request.InputStream);
                    detail(json.RootElement.GetProperty("playerId").GetInt64());
                }
                catch { }
            }
            // Once reset, the sample answers with its empty state.
            string? body = reset
                ? FakeBody(path, reset, stateJson)
                : bodyForRequest?.Invoke(ctx.Request.Url?.PathAndQuery ?? path)
                    ?? FakeBody(path, reset, stateJson);
            // Mirror the service: a missing token is refused, and reset and quit
            // require POST.
            ctx.Response.StatusCode = ctx.Request.Headers["x-dbaion2-token"] != token ? 403
                : path is "/v1/reset" or "/v1/quit" && ctx.Request.HttpMethod != "POST" ? 405 : 200;
            // Only an authorized POST to /v1/reset sets the flag, and it stays set for the life of
            // this loop.
            if (ctx.Response.StatusCode == 200 && path == "/v1/reset") reset = true;
            // Icon bytes from FakeAsset take priority over the JSON body for the two known icon
            // paths.
            var bytes = ctx.Response.StatusCode == 200 ? FakeAsset(path) : null;
            // A refused request gets {} whatever the route.
            byte[] b = bytes ?? Encoding.UTF8.GetBytes(ctx.Response.StatusCode == 200 ? body! : "{}");
            ctx.Response.ContentType = path.StartsWith("/v1/assets/")
                ? "image/png" : "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            await ctx.Response.OutputStream.WriteAsync(b);
            ctx.Response.Close();
            // The quit reply is written and closed before the loop stops.
            if (ctx.Response.StatusCode == 200 && path == "/v1/quit") break;
        }
    }

    /// <summary>Self-test of the bounded shared UI read: a deliberately delayed
    /// detail reply is accepted, and separately started polling still completes
    /// after that slow write.</summary>
    internal static async Task SlowDetailSelfTest()
    {
        // Uses the TCP server with a 2500 ms delay after reading the detail body. That is longer
        // than _http's 2-second timeout but within _uiHttp's 6 seconds.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        long selected = 0;
        var server = ServeFakeTcp(tcp, "slow-detail-test", id => selected = id, null, 2500);
        using (var service = new DpsService(port, "slow-detail-test", fakeTcp: tcp))
        {
            var sw = Stopwatch.StartNew();
            await service.PlayerDetail(16450, "current", 80, 80);
            // An elapsed time under 2.4 s would mean the reply did not wait for the server's
            // delay.
            if (selected != 16450 || sw.ElapsedMilliseconds < 2400)
                throw new("Delayed detail request did not complete correctly");
            // A health read afterwards checks that the short-timeout client still works against
            // the same server.
            var health = await service.Health();
            if (health == null || health.Capture != "ok")
                throw new("Service polling failed after delayed detail request");
            Console.WriteLine("Slow detail HTTP PASSED: 2.5 s response accepted; state polling remains available.");
        }
        // Disposing the client stops the listener and ends the accept loop; the wait for that is
        // bounded at 2 seconds.
        await server.WaitAsync(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Skipped when no paired binary exists. Otherwise FindExe must return the same path for null,
    /// the adjacent copy, several standard install paths and this process's own path, which shows
    /// the argument never changes the result.
    /// </summary>
    internal static void BundledPolicySelfTest()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "DBAion2 DPS.exe");
        var chosen = LatestBundled() ?? bundled;
        if (!File.Exists(chosen))
        {
            Console.WriteLine("Bundled service policy SKIPPED: no paired binary");
            return;
        }
        if (FindExe(null) != chosen)
            throw new("Default service ignored the paired binary");
        if (File.Exists(bundled) && FindExe(bundled) != chosen)
            throw new("Legacy bundled setting pinned an older service");
        foreach (var root in new[] {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.LocalApplicationData })
            foreach (var standard in new[] { @"TeamMate DPS\DBAion2 DPS.exe",
                @"DBAion2\DBAion2 DPS.exe", @"DBAion2 DPS\DBAion2 DPS.exe" })
                if (FindExe(Path.Combine(Environment.GetFolderPath(root), standard)) != chosen)
                    throw new("Standard installation overrode the paired service");
        var processPath = Environment.ProcessPath;
        if (processPath != null && FindExe(processPath) != chosen)
            throw new("Support build selected a service outside its own package");
        Console.WriteLine("Bundled service policy PASSED: support build uses only its paired service.");
    }

    /// <summary>
    /// A minimal HTTP/1.1 server that reads one request per connection and replies with Connection:
    /// close. It recognises the token, Content-Length and chunked Transfer-Encoding headers
    /// case-insensitively.
    /// </summary>
    private static async Task ServeFakeTcp(TcpListener listener, string token, Action<long> detail, string? stateJson, int detailDelayMs = 0, Func<string, string?>? bodyForRequest = null)
    {
        bool reset = false;
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (SocketException) { break; }
            catch (ObjectDisposedException) { break; }
            using (client)
            {
                var stream = client.GetStream();
                // The reader buffers ahead, so any request body must be read through it, not
                // through the stream. leaveOpen keeps the stream usable for the raw response
                // writes.
                using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
                string? first = await reader.ReadLineAsync();
                string request = first ?? "";
                bool authorized = false;
                int contentLength = 0; bool chunked = false;
                string? header;
                // Headers are read until the first empty line, which ends the header block; a
                // connection closed early ends it too.
                while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync()))
                {
                    if (header.StartsWith("x-dbaion2-token:", StringComparison.OrdinalIgnoreCase))
                        authorized = header[16..].Trim() == token;
                    if (header.StartsWith("content-length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(header[15..].Trim(), out contentLength);
                    if (header.StartsWith("transfer-encoding:", StringComparison.OrdinalIgnoreCase))
                        chunked = header.Contains("chunked", StringComparison.OrdinalIgnoreCase);
                }
                // The request line "GET /v1/state?target=7001 HTTP/1.1" gives method GET,
                // requestPath /v1/state?target=7001 and path /v1/state.
                var method = request.Split(' ')[0];
                var requestPath = request.Split(' ').ElementAtOrDefault(1) ?? "";
                var path = requestPath.Split('?')[0];
                if (authorized && method == "POST" && path == "/v1/ui/player-detail")
                {
                    try
                    {
                        // For a chunked body only the first chunk's hex size line is read; for
                        // example "2a" gives 42 characters to read.
                        if (chunked)
                        {
                            first = await reader.ReadLineAsync();
                            contentLength = Convert.ToInt32(first!.Split(';')[0], 16);
                        }
                        var chars = new char[contentLength];
                        int read = 0;
                        // ReadAsync may return fewer characters than asked for, so the loop
                        // continues until the length is filled or the stream ends.
                        while (read < chars.Length)
                        {
                            int n = await reader.ReadAsync(chars.AsMemory(read));
                            if (n == 0) break;
                            read += n;
                        }
                        using var json = JsonDocument.Parse(new string(chars));
                        detail(json.RootElement.GetProperty("playerId").GetInt64());
                        // The delay comes after the callback, so the detail is recorded before the
                        // reply is held back.
                        if (detailDelayMs > 0) await Task.Delay(detailDelayMs);
                    }
                    catch { }
                }
                // Same rules as ServeFake: a missing or wrong token is 403, and a non-POST reset
                // or quit is 405.
                int status = !authorized ? 403
                    : path is "/v1/reset" or "/v1/quit" && method != "POST" ? 405 : 200;
                if (status == 200 && path == "/v1/reset") reset = true;
                string? body = reset
                    ? FakeBody(path, reset, stateJson)
                    : bodyForRequest?.Invoke(requestPath) ?? FakeBody(path, reset, stateJson);
                var bytes = status == 200 ? FakeAsset(path) : null;
                byte[] content = bytes ?? Encoding.UTF8.GetBytes(status == 200 ? body! : "{}");
                // The reason phrase is "OK" for 200 and "Forbidden" for anything else;
                // HttpClient's success check reads the status code, not the phrase.
                var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Forbidden")}\r\nContent-Type: {(path.StartsWith("/v1/assets/") ? "image/png" : "application/json; charset=utf-8")}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(response);
                await stream.WriteAsync(content);
                // A successful quit is answered before the accept loop ends.
                if (status == 200 && path == "/v1/quit") break;
            }
        }
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names and number reading from
    /// strings. These options serve client reads and the fake servers' serialization alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // The service posts `pinned:null`/`isSelf:null` as often as `false`;
        // they mean "no" either way, so a rejected null must not fail the read.
        Converters = { new NullFalse() }
    };

    /// <summary>
    /// Reads true only for a JSON true token, so null and false both read as false. HandleNull
    /// makes the serializer pass null to this converter instead of rejecting it for a non-nullable
    /// bool.
    /// </summary>
    private sealed class NullFalse : JsonConverter<bool>
    {
        public override bool HandleNull => true;
        public override bool Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.True;
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
            => writer.WriteBooleanValue(value);
    }
}

/// <summary>
/// Result of GetPlayerHistoryAsync: fights counted, summed damage, and damage per second over the
/// summed fight durations.
/// </summary>
internal sealed record DpsPlayerHistory(long LifetimeCount, long LifetimeDamage, double LifetimeDps);
