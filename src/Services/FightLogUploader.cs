/*
 * Declares the record types for a fight log's JSON form. Each positional property carries an
 * explicit JsonPropertyName, so System.Text.Json reads and writes exactly the listed camelCase
 * keys whatever the C# name. A player record nests its per-skill rows as an array.
 */
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

/// <summary>
/// One skill's totals. Damage and hits are long, so sums can pass int's 2,147,483,647 limit. No
/// range is enforced on critRate here.
/// </summary>
internal sealed record FightLogSkill(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("damage")] long Damage,
    [property: JsonPropertyName("hits")] long Hits,
    [property: JsonPropertyName("critRate")] double CritRate);

/// <summary>
/// Class is written under the lowercase key "class". Nothing here checks that Share or the rates
/// fall within any range.
/// </summary>
internal sealed record FightLogPlayer(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("class")] string Class,
    [property: JsonPropertyName("isUploader")] bool IsUploader,
    [property: JsonPropertyName("damage")] long Damage,
    [property: JsonPropertyName("dps")] double Dps,
    [property: JsonPropertyName("share")] double Share,
    [property: JsonPropertyName("critRate")] double CritRate,
    [property: JsonPropertyName("backRate")] double BackRate,
    [property: JsonPropertyName("hits")] long Hits,
    [property: JsonPropertyName("maxHit")] long MaxHit,
    [property: JsonPropertyName("healTotal")] long HealTotal,
    [property: JsonPropertyName("hps")] double Hps,
    [property: JsonPropertyName("cp")] long Cp,
    [property: JsonPropertyName("deaths")] long Deaths,
    [property: JsonPropertyName("skills")] FightLogSkill[] Skills);

// groupDps is the other players' combined DPS per second; myDps is this client's
// own DPS over the same seconds.
internal sealed record FightLogTimeline(
    [property: JsonPropertyName("groupDps")] double[] GroupDps,
    [property: JsonPropertyName("myDps")] double[] MyDps);

// One boss cast; `at` is the time of the cast in seconds.
internal sealed record FightLogBossCast(
    [property: JsonPropertyName("skill")] string Skill,
    [property: JsonPropertyName("at")] double At);

/// <summary>
/// Identifies the sending app and its version as plain strings, with no format check.
/// </summary>
internal sealed record FightLogClient(
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("version")] string Version);
