/*
 * Turns a finished DPS fight into a size-limited upload payload, posts it to a fight-log web API,
 * and keeps a local JSON list of uploaded logs with their delete tokens so they can later be found
 * or deleted. Upload fetches per-player skills, the own player's timeline and boss casts from
 * DpsService under one shared ten-second budget. Build then clamps every count, string and number,
 * and Validate rejects anything still over the API limits. A random 32-hex-digit upload key is
 * created once and reused from a file in the local application data folder. The key file and the
 * log store are both written to a temp file that is then moved over the target.
 */
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

internal static class FightLogs
{
    private const string Endpoint = "https://fightlogs.example/api/fight-logs";
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor");
    private static readonly string KeyPath = Path.Combine(Root, "logs-key.txt");
    private static readonly string StorePath = Path.Combine(Root, "logs.json");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null members such as a
    /// missing timeline or boss-cast list are left out of the request body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// One client is shared by all uploads and deletes, and its timeout matches the ten-second
    /// token that Upload passes in.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    internal static FightLogSettings Settings { get; set; } = new(false, true);

    /// <summary>
    /// A missing fight id becomes "current" and a missing start becomes now in Unix seconds. DPS is
    /// total damage over duration, or 0 when the duration is 0. Self share is the self player's
    /// damage over the total, so 2,500 of 10,000 gives 0.25; no self player or no damage gives 0.
    /// </summary>
    internal static DpsFight FromState(DpsState state) => new(state.FightId ?? "current", state.StartedAt ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(), state.DurationSec, state.Target?.Name, state.Target?.IsBoss == true, state.TotalDamage, state.DurationSec > 0 ? state.TotalDamage / state.DurationSec : 0, state.TotalDamage > 0 ? (double)(state.Players.FirstOrDefault(p => p.IsSelf)?.Damage ?? 0) / state.TotalDamage : 0, null);

    /// <summary>
    /// If any file step fails, a fresh key is returned without being saved, so each later call gets
    /// a different key.
    /// </summary>
    internal static string UploadKey()
    {
        // In smoke mode a fixed key is returned and the disk is not touched.
        if (App.Smoke) return "00000000000000000000000000000000";
        App.RecordUserDataRead();
        try
        {
            Directory.CreateDirectory(Root);
            if (File.Exists(KeyPath))
            {
                var existing = File.ReadAllText(KeyPath).Trim();
                // A stored key is reused only if it is exactly 32 hex digits after trimming.
                // Anything else is replaced by a fresh key.
                if (existing.Length == 32 && existing.All(Uri.IsHexDigit)) return existing.ToLowerInvariant();
            }
            // 16 random bytes give 32 lowercase hex digits, the length Validate requires.
            var key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var tmp = KeyPath + ".tmp";
            File.WriteAllText(tmp, key);
            // The key is written to a temp file first and then moved over the target, so a
            // half-written key file never takes the target's place.
            File.Move(tmp, KeyPath, true);
            return key;
        }
        catch { return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); }
    }
    internal static FightLogDeleteEntry[] Uploaded()
    {
        if (App.Smoke) return [];
        // An empty array is returned when the store cannot be read or parsed.
        try { return ReadStore().Logs.ToArray(); } catch { return []; }
    }
    /// <summary>
    /// When several stored entries share a fight id, the one added last wins.
    /// </summary>
    internal static FightLogDeleteEntry? Find(string fightId) => Uploaded().LastOrDefault(x => x.FightId == fightId);
    /// <summary>
    /// Caps the upload at 12 players with 40 skills each, 1200 timeline seconds and 300 boss casts,
    /// the same limits Validate checks. Rates stored as fractions are scaled to percentages. Any
    /// double that is NaN or infinite is replaced by its lower bound.
    /// </summary>
    internal static FightLogPayload Build(DpsState state, DpsFight fight, int serverId, DpsTimeline? timeline, IReadOnlyDictionary<long, DpsSkill[]> skills, string uploadKey, bool showNames, DpsBossCast[]? bossCasts = null)
    {
        var players = state.Players.Take(12).Select(p => new FightLogPlayer(
            (p.Name ?? "").Trim()[..Math.Min(40, (p.Name ?? "").Trim().Length)],
            LimitText(p.ClassName, 40, "Unknown"),
            p.IsSelf,
            Math.Clamp(p.Damage, 0L, 1_000_000_000_000L),
            FiniteClamp(p.Dps, 0, 100_000_000),
            FiniteClamp(p.Share * 100, 0, 100),
            FiniteClamp((p.CritRate ?? 0) * 100, 0, 100),
            FiniteClamp((p.BackRate ?? 0) * 100, 0, 100),
            Math.Clamp(p.Hits, 0L, 10_000_000L),
            Math.Clamp(p.MaxHit, 0L, 1_000_000_000_000L),
            Math.Clamp(p.HealTotal, 0L, 1_000_000_000_000L),
            FiniteClamp(p.Hps, 0, 100_000_000),
            Math.Clamp(p.Cp ?? 0, 0L, 10_000_000L),
            Math.Clamp(p.Deaths, 0L, 100_000L),
            skills.GetValueOrDefault(p.Id, []).Take(40).Select(s => new FightLogSkill(s.SkillId.ToString(CultureInfo.InvariantCulture), (s.Name ?? "").Trim()[..Math.Min(100, (s.Name ?? "").Trim().Length)], Math.Clamp(s.Damage, 0L, 1_000_000_000_000L), Math.Clamp(s.Hits, 0L, 10_000_000L), FiniteClamp((s.CritRate ?? 0) * 100, 0, 100))).ToArray())).ToArray();
        // A server id of 0 or less gives no server name and the region "Global". An unknown id
        // gives empty strings.
        var s = serverId <= 0 ? "" : ServerNames.Name(serverId) ?? "";
        var region = serverId <= 0 ? "Global" : ServerNames.Region(serverId) ?? "";
        var ms = fight.StartedAt;
        DateTimeOffset utc;
        // StartedAt may be in Unix seconds or milliseconds. Values above 100,000,000,000 are taken
        // as milliseconds; smaller ones are multiplied by 1000, so 1,700,000,000 becomes
        // 1,700,000,000,000 ms. An out-of-range value falls back to now.
        try { utc = DateTimeOffset.FromUnixTimeMilliseconds((long)(ms * (ms > 100_000_000_000 ? 1 : 1000))); }
        catch { utc = DateTimeOffset.UtcNow; }
        // Group and own damage for each second are clamped to 0..1e9 and taken from the same first
        // 1200 entries, so the two arrays stay aligned by index.
        var tl = timeline is null ? null : new FightLogTimeline(timeline.DamagePerSecond.Take(1200).Select(x => (double)Math.Clamp(x.GroupDamage, 0L, 1_000_000_000L)).ToArray(), timeline.DamagePerSecond.Take(1200).Select(x => (double)Math.Clamp(x.PlayerDamage, 0L, 1_000_000_000L)).ToArray());
        // Cast offsets are converted from ms to seconds and kept within the fight length, with a
        // minimum of 1 second. A cast with no name is labelled by its skill code.
        var casts = bossCasts?.Take(300).Select(c => new FightLogBossCast(LimitText(c.Name, 100, $"#{c.SkillCode}"), FiniteClamp(c.OffsetMs / 1000, 0, Math.Max(1, fight.DurationSec)))).ToArray();
        // The boss name prefers the fight's target, then the live target, then "Unknown". It is
        // trimmed and cut to 100 characters.
        var boss = new FightLogBoss(state.TargetId?.ToString(CultureInfo.InvariantCulture), (fight.Target ?? state.Target?.Name ?? "Unknown").Trim()[..Math.Min(100, (fight.Target ?? state.Target?.Name ?? "Unknown").Trim().Length)]);
        // The kill flag is true only when HpPct (0..100) is known and at most 0.5 %. Duration is
        // clamped to 1..7200 seconds.
        return new(region[..Math.Min(40, region.Length)], s[..Math.Min(60, s.Length)], boss, utc, FiniteClamp(fight.DurationSec, 1, 7200), state.Target?.HpPct is <= .5, players, tl, casts, new("TeamMate", typeof(FightLogs).Assembly.GetName().Version?.ToString() ?? "0"), uploadKey, showNames);
    }
    /// <summary>
    /// Trims the value, substitutes the fallback when it is null or blank, then cuts it to the
    /// limit; "  " with fallback "Unknown" gives "Unknown".
    /// </summary>
    private static string LimitText(string? value, int limit, string fallback)
    {
        var s = (value ?? "").Trim();
        if (s.Length == 0) s = fallback;
        return s[..Math.Min(limit, s.Length)];
    }

    /// <summary>
    /// Non-finite input maps to min, so a NaN DPS becomes 0.
    /// </summary>
    private static double FiniteClamp(double v, double min, double max) => double.IsFinite(v) ? Math.Clamp(v, min, max) : min;

    internal static void Validate(FightLogPayload payload)
    {
        // A null timeline or cast list passes, because the lifted length comparisons are then
        // false.
        if (payload.Players.Length < 1 || payload.Players.Length > 12 || payload.Players.Any(p => p.Skills.Length > 40) || payload.Timeline?.GroupDps.Length > 1200 || payload.Timeline?.MyDps.Length > 1200 || payload.BossCasts?.Length > 300 || payload.UploadKey.Length != 32 || payload.UploadKey.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Fight log payload exceeds API limits");
    }

    /// <summary>
    /// One ten-second token covers every fetch and the final post, so the whole sequence must
    /// finish within it.
    /// </summary>
    internal static async Task<FightLogUploadResult> Upload(DpsService service, DpsFight fight, DpsState state, int serverId, bool showNames)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Starts one skill request for each of the first 12 players, all running at once.
        var tasks = state.Players.Take(12).ToDictionary(p => p.Id, p => service.Skills(p.Id, fight.FightId));
        var skills = new Dictionary<long, DpsSkill[]>();
        // A skill request that fails for any reason other than the shared timeout leaves that
        // player with an empty list. If the timeout fired, the throw after WhenAll aborts the
        // upload.
        await Task.WhenAll(tasks.Select(async x => { try { skills[x.Key] = await x.Value.WaitAsync(timeout.Token); } catch (OperationCanceledException) when (timeout.IsCancellationRequested) { } catch { skills[x.Key] = []; } })); timeout.Token.ThrowIfCancellationRequested();
        DpsTimeline? timeline = null;
        var playerId = state.Players.FirstOrDefault(p => p.IsSelf)?.Id ?? 0;
        // A timeline failure leaves it null, but the shared timeout is rethrown.
        if (playerId != 0) { try { timeline = await service.Timeline(fight.FightId, playerId).WaitAsync(timeout.Token); } catch (OperationCanceledException) when (timeout.IsCancellationRequested) { throw; } catch { timeline = null; } }
        DpsBossCast[]? bossCasts = null;
        // Boss-cast errors are ignored, leaving null so the payload has no casts.
        try { bossCasts = await service.BossCasts(fight.FightId).WaitAsync(timeout.Token); } catch (OperationCanceledException) when (timeout.IsCancellationRequested) { throw; } catch { }
        // Validation runs before the post, so an over-limit payload is never sent.
        var payload = Build(state, fight, serverId, timeline, skills, UploadKey(), showNames, bossCasts); Validate(payload);
        using var response = await Http.PostAsJsonAsync(Endpoint, payload, Json, timeout.Token);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The message defaults to the status code and is replaced by the body's "error" string
            // when the body is JSON with that property.
            var message = "HTTP " + (int)response.StatusCode;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var error)) message = error.GetString() ?? message;
            }
            catch { }
            throw new HttpRequestException(message);
        }
        // A null deserialized result is treated as an invalid response.
        var result = JsonSerializer.Deserialize<FightLogUploadResult>(body, Json) ?? throw new InvalidDataException("Invalid response");
        // A relative URL from the server is resolved against the service's base address, so the
        // stored and returned link is always absolute.
        var publicUrl = Uri.TryCreate(result.Url, UriKind.Absolute, out var absolute) ? absolute.ToString() : new Uri(new Uri("https://fightlogs.example"), result.Url).ToString();
        result = result with { Url = publicUrl };
        // Any entry with the same log id is removed before adding, so the store keeps one entry
        // per id. The local fight id is recorded so Find can look the log up.
        var store = ReadStore(); store.Logs.RemoveAll(x => x.Id == result.Id); store.Logs.Add(new(result.Id, publicUrl, result.DeleteToken, fight.FightId)); SaveStore(store);
        return result;
    }
    /// <summary>
    /// Both the id and the delete token are URL-escaped. The local entry is removed only after a
    /// success status, so a failed delete keeps it in the store.
    /// </summary>
    internal static async Task Delete(FightLogDeleteEntry log)
    {
        using var response = await Http.DeleteAsync("https://fightlogs.example/api/fight-logs/" + Uri.EscapeDataString(log.Id) + "?t=" + Uri.EscapeDataString(log.DeleteToken));
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var message = "HTTP " + (int)response.StatusCode;
            try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("error", out var err)) message = err.GetString() ?? message; }
            catch { }
            throw new HttpRequestException(message);
        }
        var store = ReadStore(); store.Logs.RemoveAll(x => x.Id == log.Id); SaveStore(store);
    }
    private static FightLogDeleteStore ReadStore()
    {
        App.RecordUserDataRead();
        // A missing file or a JSON null gives an empty store; parse errors propagate to the
        // caller.
        return File.Exists(StorePath) ? JsonSerializer.Deserialize<FightLogDeleteStore>(File.ReadAllText(StorePath), Json) ?? new() : new();
    }
    private static void SaveStore(FightLogDeleteStore store)
    {
        Directory.CreateDirectory(Root);
        // Uses the same temp-then-move write as the key file.
        var tmp = StorePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(store, Json));
        File.Move(tmp, StorePath, true);
    }
}
