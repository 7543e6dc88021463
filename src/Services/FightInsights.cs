/*
 * Fetches boss skill timelines and DPS percentile scores from a web API, parses death-recap JSON,
 * and speaks text through the system speech synthesizer. Both fetchers share one HTTP client and
 * return an empty array or null on any failure instead of throwing. CachedScore memoizes Score
 * results per boss, class and rounded DPS. NextCastAt projects the next cast from first-cast and
 * interval values like those BossTimelineSkill holds. Tier and TierColor turn a percentile into a
 * tier name and a color string. ParseDeaths accepts several alternative key names per field
 * through the Text, Number, NestedText and FindArray helpers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.Json;

namespace AionDropTracker.Services;


internal static class FightInsights
{
    /// <summary>
    /// One client serves every request, so the three-second timeout applies to both the timeline
    /// and the percentile calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Stores the task rather than the result, so concurrent callers asking for the same key await
    /// one request. Entries are never removed, so a null result stays cached for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<FightScore?>> Scores = new();

    internal static async Task<BossTimelineSkill[]> BossTimeline(long bossId, CancellationToken token = default)
    {
        // A non-positive id, a failed status, a missing skills array or any exception, including
        // cancellation, all yield an empty array.
        if (bossId <= 0) return [];
        try {
            using var response = await Http.GetAsync("https://gamedb.example/api/boss-timelines?boss=" + bossId, token);
            if (!response.IsSuccessStatusCode) return [];
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (!document.RootElement.TryGetProperty("skills", out var skills) || skills.ValueKind != JsonValueKind.Array) return [];
            return skills.EnumerateArray().Select(x => {
                // A skill's name comes from name, else from skill, converted with ToString
                // whatever its JSON kind. A missing name becomes an empty string, and the filter
                // below then drops that entry.
                var name = x.TryGetProperty("name", out var n) ? n.ToString() : x.TryGetProperty("skill", out n) ? n.ToString() : "";
                // A missing or non-numeric first cast defaults to 0, so such a skill is still kept
                // and counts from the start of the fight.
                var first = x.TryGetProperty("firstCastSec", out var f) && f.TryGetDouble(out var fd) ? fd : 0;
                double? interval = x.TryGetProperty("intervalSec", out var i) && i.TryGetDouble(out var value) ? value : null;
                long? code = x.TryGetProperty("skillCode", out var c) && c.TryGetInt64(out var cv) ? cv : null;
                return new BossTimelineSkill(name, first, interval, code);
            }).Where(x => x.Name.Length > 0 && x.FirstCastSec >= 0).ToArray();
        } catch { return []; }
    }

    /// <summary>
    /// Matching ignores case, so "Gold" and "gold" give the same string. A null or unknown tier
    /// gives null.
    /// </summary>
    internal static string? TierColor(string? tier) => tier?.ToLowerInvariant() switch {
        "grey" => "#FF9AA0A8",
        "green" => "#FF69D08B",
        "blue" => "#FF65B6FF",
        "purple" => "#FFB58BFF",
        "orange" => "#FFFFA45B",
        "gold" => "#FFFFD76A",
        _ => null,
    };

    internal static async Task<FightScore?> Score(string boss, string className, double dps, CancellationToken token = default)
    {
        // Rejects blank names and DPS that is zero, negative, NaN or infinite before any request
        // is made.
        if (string.IsNullOrWhiteSpace(boss) || string.IsNullOrWhiteSpace(className) || !double.IsFinite(dps) || dps <= 0) return null;
        try {
            var url = "https://gamedb.example/api/fight-logs/percentile?boss=" + Uri.EscapeDataString(boss)
                + "&class=" + Uri.EscapeDataString(className)
                + "&dps=" + Uri.EscapeDataString(dps.ToString("0.###", CultureInfo.InvariantCulture))
                + "&kind=dps";
            using var response = await Http.GetAsync(url, token);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = document.RootElement;
            // The percentile has to be an integral JSON number: 87.5 fails TryGetInt32 and the
            // whole score becomes null. A missing samples field also gives null.
            if (!root.TryGetProperty("percentile", out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out var percentile)
                || !root.TryGetProperty("samples", out var s) || !s.TryGetInt32(out var samples)) return null;
            // A tier sent by the server is used as is. If the field is absent or null, the tier is
            // derived from the percentile.
            var tier = root.TryGetProperty("tier", out var t) ? t.GetString() ?? Tier(percentile) : Tier(percentile);
            return new FightScore(Math.Clamp(percentile, 0, 100), Math.Max(0, samples), tier);
        } catch { return null; }
    }

    internal static Task<FightScore?> CachedScore(string boss, string className, double dps)
        => Scores.GetOrAdd($"{boss}|{className}|{dps:0.##}", _ => Score(boss, className, dps));
    internal static async Task SayTimeline(string text, AssistSettings settings)
        => await Task.Run(() => {
            try {
                using var synth = new SpeechSynthesizer();
                synth.SetOutputToDefaultAudioDevice();
                // A configured voice name must match exactly. Without one, the first enabled voice
                // whose language is "en" is used when the UI language is "en", and "ru" is used
                // otherwise. If nothing matches, the synthesizer keeps its default voice.
                var voice = synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo)
                    .FirstOrDefault(v => settings.VoiceName.Length > 0 ? v.Name == settings.VoiceName
                        : v.Culture.TwoLetterISOLanguageName == (Lang.Language == "en" ? "en" : "ru"));
                if (voice is not null) synth.SelectVoice(voice.Name);
                synth.Volume = Math.Clamp(settings.VoiceVolume, 0, 100);
                synth.Speak(text);
            } catch { }
        });
    /// <summary>
    /// Bands: below 25 grey, 25–49 green, 50–74 blue, 75–94 purple, 95–98 orange, and 99 or more
    /// gold.
    /// </summary>
    internal static string Tier(int score) => score switch { < 25 => "grey", < 50 => "green", < 75 => "blue", < 95 => "purple", < 99 => "orange", _ => "gold" };

    // Pure timeline math. The next cast at or after elapsedSec, anchored on
    // the observed last cast when one is known, otherwise on the first cast.
    internal static double NextCastAt(double firstCastSec, double? intervalSec, double elapsedSec, double? observedLastCastSec = null)
    {
        // A NaN, infinite or negative observed cast is ignored, so anchoring falls back to the
        // first cast.
        double? observed = observedLastCastSec is { } value && double.IsFinite(value) && value >= 0 ? value : null;
        var due = Math.Max(0, observed ?? firstCastSec);
        // With first 10, interval 20 and elapsed 45, ceil(35/20)=2 gives 50. With observed 30,
        // ceil(15/20)=1 also gives 50. If the anchor is not before elapsed, or there is no
        // positive interval, it is returned unchanged, even if it is already past.
        if (intervalSec is { } interval && double.IsFinite(interval) && interval > 0 && due < elapsedSec)
            due += Math.Ceiling((elapsedSec - due) / interval) * interval;
        return due;
    }

    internal static DeathRecap[] ParseDeaths(JsonElement json)
    {
        JsonElement source = json;
        if (json.ValueKind == JsonValueKind.Object)
        {
            // A bare array is read directly. For an object, deaths is used if present, otherwise
            // events. Anything else gives an empty result.
            if (json.TryGetProperty("deaths", out var v)) source = v;
            else if (json.TryGetProperty("events", out v)) source = v;
        }
        if (source.ValueKind != JsonValueKind.Array) return [];
        return source.EnumerateArray().Select(item =>
        {
            var player = Text(item, "playerName", "victimName", "name")
                ?? (item.TryGetProperty("player", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "");
            // Fractional ids are truncated by the cast. A numeric player field is the fallback id,
            // the same way a string player field is the fallback name.
            long? playerId = Number(item, "playerId", "victimId") is { } id ? (long)id
                : item.TryGetProperty("player", out var pid) && pid.ValueKind == JsonValueKind.Number && pid.TryGetInt64(out var line) ? line
                : null;
            var cause = Text(item, "cause", "summary", "reason") ?? "";
            var at = Number(item, "at", "offsetSec", "time", "offsetMs") ?? 0d;
            // Times over 10000 are taken as milliseconds, so 12500 becomes 12.5 seconds. Smaller
            // values stay as seconds, whatever key they came from.
            if (at > 10000) at /= 1000;
            var hits = JsonElementEnumerable.EnumerateArrayOrEmpty(
                FindArray(item, "hits", "lastHits", "events")).TakeLast(10).Select(hit => {
                    // NestedText returns an empty string rather than null, so the hit source is
                    // never null.
                    var hitSource = Text(hit, "source", "sourceName", "actor", "attacker") ?? NestedText(hit, "source", "actor", "attacker");
                    var skill = Text(hit, "skill", "skillName", "name") ?? "";
                    var amount = (long)(Number(hit, "amount", "damage", "value") ?? 0);
                    double? before = Number(hit, "hpBefore", "beforeHp", "hpStart");
                    double? after = Number(hit, "hpAfter", "afterHp", "hpEnd");
                    var offset = Number(hit, "at", "offsetSec", "time", "offsetMs") ?? 0;
                    if (offset > 10000) offset /= 1000;
                    double? code = Number(hit, "skillCode", "skillId");
                    long? skillCode = code is { } c ? (long)c : null;
                    var icon = Text(hit, "icon", "skillIcon");
                    var critical = (hit.TryGetProperty("critical", out var cj) && cj.ValueKind == JsonValueKind.True)
                        || (hit.TryGetProperty("isCrit", out cj) && cj.ValueKind == JsonValueKind.True);
                    var heal = (hit.TryGetProperty("isHeal", out var hj) && hj.ValueKind == JsonValueKind.True)
                        || (Text(hit, "type", "kind") is { } kind && kind.Contains("heal", StringComparison.OrdinalIgnoreCase));
                    return new DeathHit(hitSource, skill, Math.Max(0L, amount), before, after, offset, icon, skillCode, critical, heal);
                }).ToArray();
            // With no cause given, one is built from the last hit, such as "Smash · 90", formatted
            // with the current culture's group separator.
            if (cause.Length == 0 && hits.Length != 0) cause = $"{hits[^1].Skill} · {hits[^1].Amount:N0}";
            return new DeathRecap(player, cause, at, hits, playerId,
                (long?)Number(item, "taken"), (long?)Number(item, "dot"), (long?)Number(item, "healed"),
                Number(item, "timeToDeathSec"), Text(item, "killer"), Text(item, "killerSkill"));
        }).ToArray();
    }
    private static string? Text(JsonElement e, params string[] keys)
    {
        foreach (var key in keys)
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v))
            {
                // Only strings and numbers count. A key present with another kind is skipped, and
                // the next key is tried.
                if (v.ValueKind == JsonValueKind.String) return v.GetString();
                if (v.ValueKind == JsonValueKind.Number) return v.ToString();
            }
        return null;
    }
    private static string? NestedText(JsonElement e, params string[] keys)
    {
        foreach (var key in keys)
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object)
                return Text(v, "name", "displayName", "label") ?? "";
        return "";
    }
    private static double? Number(JsonElement e, params string[] keys)
    {
        foreach (var key in keys)
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n)) return n;
        return null;
    }
    private static JsonElement FindArray(JsonElement e, params string[] keys)
    {
        foreach (var key in keys)
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array) return v;
        // Returns an undefined element when nothing matches, which EnumerateArrayOrEmpty treats as
        // empty.
        return default;
    }

    internal static void SelfTest()
    {
        // Checks tier band edges, the countdown example and the death parser on a fixed sample,
        // throwing on the first mismatch.
        if (Tier(24) != "grey" || Tier(25) != "green" || Tier(75) != "purple" || Tier(99) != "gold") throw new Exception("Fight score tier failed");
        if (NextCastAt(10, 20, 45) != 50 || NextCastAt(10, 20, 45, 30) != 50) throw new Exception("Boss timeline countdown failed");
        using var document = JsonDocument.Parse("""{"deaths":[{"playerId":42,"playerName":"A","cause":"Fell","at":12,"hits":[{"source":"Boss","skill":"Smash","icon":"ICON_GL_SKILL_001","amount":90,"hpBefore":100,"hpAfter":10,"critical":true,"isHeal":false}]}]}""");
        var death = ParseDeaths(document.RootElement).Single();
        if (death.PlayerId != 42 || death.Cause != "Fell" || death.Hits.Single() is not { Source: "Boss", Amount: 90, HpBefore: 100, HpAfter: 10, Icon: "ICON_GL_SKILL_001", Critical: true, IsHeal: false }) throw new Exception("Death recap parser failed");
    }
}

internal static class JsonElementEnumerable
{
    internal static System.Collections.Generic.IEnumerable<JsonElement> EnumerateArrayOrEmpty(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];
}
