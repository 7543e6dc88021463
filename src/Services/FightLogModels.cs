/*
 * Records describing a fight log sent as JSON, the result of an upload, and a store of entries
 * kept for later deletion. The payload and boss records map each property to a fixed camelCase
 * JSON key, while the other types carry no such attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

internal sealed record FightLogPayload(
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("boss")] FightLogBoss Boss,
    [property: JsonPropertyName("startedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("durationSec")] double DurationSec,
    [property: JsonPropertyName("kill")] bool Kill,
    [property: JsonPropertyName("players")] FightLogPlayer[] Players,
    [property: JsonPropertyName("timeline")] FightLogTimeline Timeline,
    [property: JsonPropertyName("bossCasts")] FightLogBossCast[] BossCasts,
    [property: JsonPropertyName("client")] FightLogClient Client,
    [property: JsonPropertyName("uploadKey")] string UploadKey,
    [property: JsonPropertyName("showNames")] bool ShowNames);

internal sealed record FightLogBoss(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

internal sealed record FightLogUploadResult(string Id, string Url, string DeleteToken);

internal sealed record FightLogDeleteEntry(string Id, string Url, string DeleteToken, string FightId);

internal sealed class FightLogDeleteStore
{
    /// <summary>
    /// Starts as an empty list rather than null, so a new store can be appended to at once, and the
    /// setter lets a deserializer replace the whole list.
    /// </summary>
    public List<FightLogDeleteEntry> Logs { get; set; } = [];
}

internal sealed record FightLogSettings(bool ShowNames, bool ConfirmUpload);
