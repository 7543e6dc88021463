using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace AionDropTracker.Services;

// Recurring world events that never appear in the tracker's metric state but do
// change what the player should expect right now. Schedule times are given in the
// region's server clock and are converted to exact instants using that region's
// DST-aware zone.
internal static class GameSchedule
{
    /// <summary>
    /// The keys are the supported regions, matched case-insensitively. Every entry point returns
    /// null or nothing for any other region.
    /// </summary>
    internal static readonly Dictionary<string, string> RegionTimeZone =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["eu"] = "W. Europe Standard Time",
            ["nae"] = "Eastern Standard Time",
            ["naw"] = "Pacific Standard Time",
            ["la"] = "E. South America Standard Time",
            ["as"] = "Singapore Standard Time"
        };

    private static readonly JsonDocument Data = Load();
    /// <summary>
    /// Static initializers run in text order, so Data must stay declared above this field. A
    /// missing or non-string property throws here and makes the whole class unusable through a
    /// TypeInitializationException. Clone lets each schedule element stand apart from the document.
    /// </summary>
    private static readonly ScheduledEvent[] Events =
        Data.RootElement.EnumerateArray().Select(item => new ScheduledEvent(
            item.GetProperty("key").GetString()!,
            item.GetProperty("category").GetString()!,
            item.GetProperty("ru").GetString()!,
            item.GetProperty("en").GetString()!,
            item.GetProperty("icon").GetString()!,
            item.GetProperty("schedule").Clone())).ToArray();

    // UTC by default. Tests must be able to move the clock without mutating
    // process-wide time zone state, and may also use a fixed offset instead of
    // the region's DST-aware zone.
    internal static TimeSpan? OffsetOverride { get; set; }
    internal static DateTimeOffset? NowOverride { get; set; }
    internal static DateTimeOffset UtcNow => (NowOverride ?? DateTimeOffset.UtcNow).ToUniversalTime();
    // All scheduled events.
    internal static IEnumerable<ScheduledEvent> All => Events;

    internal sealed record ScheduledEvent(string Key, string Category, string Ru, string En, string Icon, JsonElement Schedule);
    private readonly record struct Clock(TimeZoneInfo Zone, TimeSpan? Offset);

    private static JsonDocument Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AionDropTracker.game_schedule.json")
            ?? throw new InvalidOperationException("Embedded game schedule is missing");
        return JsonDocument.Parse(stream);
    }

    /// <summary>
    /// Unknown regions fall back to the EU zone. Only OffsetAt can reach this with such a region,
    /// since the other entry points reject them first.
    /// </summary>
    private static TimeZoneInfo Zone(string region) =>
        TimeZoneInfo.FindSystemTimeZoneById(RegionTimeZone.TryGetValue(region, out var id) ? id : RegionTimeZone["eu"]);

    internal static TimeSpan OffsetAt(string region, DateTimeOffset instantUtc)
        => OffsetOverride ?? Zone(region).GetUtcOffset(instantUtc.ToUniversalTime());

    private static Clock ClockOf(ScheduledEvent ev, string region)
    {
        // A missing, null or "server" timezone follows the region. Any other value is taken as a
        // system zone id, and an id the host lacks throws.
        if (!ev.Schedule.TryGetProperty("timezone", out var zoneProp) || zoneProp.GetString() is not { } id || id == "server")
            return new Clock(Zone(region), OffsetOverride);
        // An event pinned to its own zone ignores the region and any offset override.
        return new Clock(TimeZoneInfo.FindSystemTimeZoneById(id), null);
    }

    // All internal schedule walking lives in the server clock; conversion to an
    // exact instant happens exactly once per occurrence.
    private static DateTime ServerNow(DateTimeOffset nowUtc, Clock clock)
    {
        var now = nowUtc.ToUniversalTime();
        // Fixed offset example: 03:30 UTC with +03:00 reads as 06:30 server time.
        if (clock.Offset is { } offset) return DateTime.SpecifyKind((now + offset).DateTime, DateTimeKind.Unspecified);
        return TimeZoneInfo.ConvertTime(now, clock.Zone).DateTime;
    }

    private static DateTimeOffset ToUtc(DateTime serverLocal, Clock clock)
    {
        // DateTimeOffset rejects a Utc or Local kind whose offset disagrees. The zone checks below
        // read an Unspecified value as wall time in that zone.
        serverLocal = DateTime.SpecifyKind(serverLocal, DateTimeKind.Unspecified);
        if (clock.Offset is { } offset) return new DateTimeOffset(serverLocal, offset).ToUniversalTime();
        // Gap example: EU 02:30 on 29 Mar 2026 does not exist and is stepped to 03:00 +02:00,
        // which is 01:00 UTC. Stepping stops after 180 minutes.
        var zone = clock.Zone;
        // DST transition day: jump a nonexistent time to the moment the clock
        // actually reaches it.
        for (var i = 0; zone.IsInvalidTime(serverLocal) && i < 180; i++)
            serverLocal = serverLocal.AddMinutes(1);
        // A repeated hour on the day daylight saving ends resolves to its first pass, because the
        // larger offset gives the earlier instant. For example, EU 02:30 on 25 Oct 2026 takes
        // +02:00, so it is 00:30 UTC rather than 01:30.
        var resolved = zone.IsAmbiguousTime(serverLocal)
            ? zone.GetAmbiguousTimeOffsets(serverLocal).Max()
            : zone.GetUtcOffset(serverLocal);
        return new DateTimeOffset(serverLocal, resolved).ToUniversalTime();
    }

    internal static DateTimeOffset? Next(string key, string region, DateTimeOffset nowUtc)
    {
        if (!RegionTimeZone.ContainsKey(region)) return null;
        // Keys match ordinally and case-sensitively; if a key is duplicated, the first entry wins.
        var ev = Events.FirstOrDefault(x => x.Key == key);
        return ev is null ? null : Next(ev, region, nowUtc);
    }

    internal static (ScheduledEvent Event, DateTimeOffset At)? NextRift(string region, DateTimeOffset nowUtc)
    {
        if (!RegionTimeZone.ContainsKey(region)) return null;
        (ScheduledEvent Event, DateTimeOffset At)? best = null;
        // Ties keep the earlier rift in file order, since only a strictly earlier instant replaces
        // the current best.
        foreach (var ev in Events.Where(x => x.Key.StartsWith("rift-", StringComparison.Ordinal)))
            if (Next(ev, region, nowUtc) is { } at && (best is null || at < best.Value.At))
                best = (ev, at);
        return best;
    }

    private static DateTimeOffset? Next(ScheduledEvent ev, string region, DateTimeOffset nowUtc)
    {
        var schedule = ev.Schedule;
        var type = schedule.GetProperty("type").GetString();
        var clock = ClockOf(ev, region);
        var localNow = ServerNow(nowUtc, clock);
        var day = schedule.TryGetProperty("dayOfMonth", out var d) ? d.GetInt32() : 0;
        var times = schedule.TryGetProperty("times", out var arr)
            ? arr.EnumerateArray().Select(x => ParseTime(x.GetString()!)).ToArray() : [];
        // Stored days count from Monday (0); shift them onto DayOfWeek, where
        // Sunday is 0.
        var days = schedule.TryGetProperty("days", out var dayArr)
            ? dayArr.EnumerateArray().Select(x => (x.GetInt32() + 1) % 7).ToArray() : [];
        int? interval = schedule.TryGetProperty("intervalMin", out var iv) ? iv.GetInt32() : null;

        DateTimeOffset? best = null;
        // Scanning day -1 does no harm because past instants are dropped below. 8 days ahead
        // covers any weekday and 32 days covers a month. If nothing falls in range, the result is
        // null.
        for (var dayOffset = -1; dayOffset <= (type == "monthly" ? 32 : 8); dayOffset++)
        {
            var date = localNow.Date.AddDays(dayOffset);
            if (type == "weekly" && !days.Contains((int)date.DayOfWeek)) continue;
            if (type == "monthly" && date.Day != day) continue;
            if (times.Length == 0) continue;
            // An interval chain restarts each day at the first listed time and ignores any other
            // times. For example, 03:00 every 180 minutes gives 03:00, 06:00 … 21:00, and the
            // eighth step (24:00) is dropped.
            var candidates = interval is > 0
                ? Enumerable.Range(0, (int)Math.Ceiling(1440d / interval.Value))
                    .Select(i => times[0] + TimeSpan.FromMinutes(i * interval.Value))
                    .Where(t => t < TimeSpan.FromDays(1))
                : times.AsEnumerable();
            foreach (var time in candidates)
            {
                var utc = ToUtc(date.Add(time), clock);
                // An occurrence exactly at now counts as next. Upcoming relies on this when it
                // steps its cursor.
                if (utc < nowUtc.ToUniversalTime()) continue;
                if (best is null || utc < best.Value) best = utc;
            }
        }
        return best;
    }

    /// <summary>
    /// Only the part before a '-' is read, so a range yields its start. Hours and minutes must be
    /// two digits; anything else throws FormatException.
    /// </summary>
    private static TimeSpan ParseTime(string value)
        => TimeSpan.ParseExact(value.Split('-', 2)[0], @"hh\:mm", CultureInfo.InvariantCulture);

    internal static IEnumerable<(ScheduledEvent Ev, DateTimeOffset Occurrence)> Upcoming(string region, DateTimeOffset nowUtc, TimeSpan window)
    {
        // Because this is an iterator, the region check runs only when enumeration starts.
        if (!RegionTimeZone.ContainsKey(region)) yield break;
        var end = nowUtc.ToUniversalTime() + window;
        foreach (var ev in Events)
        {
            var cursor = nowUtc.ToUniversalTime();
            // Results come grouped per event in file order, not sorted by time. The window end is
            // inclusive.
            while (Next(ev, region, cursor) is { } at && at <= end)
            {
                yield return (ev, at);
                // Moving one tick past the returned occurrence stops it being found again; without
                // this the loop never ends.
                cursor = at.AddTicks(1);
            }
        }
    }

    // Scheduled activities whose start..end window contains the given instant,
    // i.e. things the player can actually be in now.
    internal static IEnumerable<(ScheduledEvent Ev, DateTimeOffset Occurrence, DateTimeOffset WindowEnd)> ScheduledWindows(string region, DateTimeOffset nowUtc)
    {
        if (!RegionTimeZone.ContainsKey(region)) yield break;
        foreach (var ev in Events)
        {
            var schedule = ev.Schedule;
            var clock = ClockOf(ev, region);
            var localNow = ServerNow(nowUtc, clock);
            int? duration = schedule.TryGetProperty("durationMin", out var dur) ? dur.GetInt32() : null;
            var values = schedule.TryGetProperty("times", out var arr) ? arr.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];
            if (values.Length == 0) continue;
            // Without a duration only explicit "HH:mm-HH:mm" ranges give a
            // window; no length is invented.
            if ((duration is null or <= 0) && !values.Any(x => x.Contains('-', StringComparison.Ordinal))) continue;
            var type = schedule.GetProperty("type").GetString();
            var days = schedule.TryGetProperty("days", out var dayArr) ? dayArr.EnumerateArray().Select(x => (x.GetInt32() + 1) % 7).ToArray() : [];
            int? interval = schedule.TryGetProperty("intervalMin", out var iv) ? iv.GetInt32() : null;
            var day = schedule.TryGetProperty("dayOfMonth", out var d) ? d.GetInt32() : 0;
            // Only dates up to today are scanned, since a window containing now must already have
            // started. Looking eight days back catches ranges that began up to a week earlier and
            // are still running.
            for (var dayOffset = -8; dayOffset <= 0; dayOffset++)
            {
                var date = localNow.Date.AddDays(dayOffset);
                if (type == "weekly" && !days.Contains((int)date.DayOfWeek)) continue;
                if (type == "monthly" && date.Day != day) continue;
                var timesForDay = interval is > 0
                    ? Enumerable.Range(0, (int)Math.Ceiling(1440d / interval.Value))
                        .Select(i => ParseTime(values[0]) + TimeSpan.FromMinutes(i * interval.Value))
                        .Where(t => t < TimeSpan.FromDays(1)).Select(t => t.ToString(@"hh\:mm", CultureInfo.InvariantCulture))
                    : values.AsEnumerable();
                foreach (var value in timesForDay)
                {
                    var split = value.Split('-', 2);
                    var localStart = date + TimeSpan.ParseExact(split[0], @"hh\:mm", CultureInfo.InvariantCulture);
                    var start = ToUtc(localStart, clock);
                    DateTime localEnd;
                    if (split.Length == 2)
                    {
                        localEnd = date + TimeSpan.ParseExact(split[1], @"hh\:mm", CultureInfo.InvariantCulture);
                        // A range may wrap past midnight: an end at or before
                        // its own start belongs to the next day.
                        if (localEnd <= localStart) localEnd = localEnd.AddDays(1);
                    }
                    else
                    {
                        localEnd = localStart.AddMinutes(duration!.Value);
                    }
                    var end = ToUtc(localEnd, clock);
                    // Start is inclusive and end exclusive, so at 12:00 a 09:00–12:00 window is
                    // already over.
                    if (nowUtc.ToUniversalTime() >= start && nowUtc.ToUniversalTime() < end)
                        yield return (ev, start, end);
                }
            }
        }
    }

    /// <summary>
    /// Throws on the first mismatch. The expected instants depend on the embedded schedule data and
    /// on the host's time zone database.
    /// </summary>
    internal static void SelfTest()
    {
        var utc = new DateTimeOffset(2026, 10, 5, 3, 30, 0, TimeSpan.Zero);
        // 03:30 UTC is 05:30 in EU summer time (+02:00), so the next hour is 06:00 local, which is
        // 04:00 UTC.
        var shugo = Next("shugo", "eu", utc);
        if (shugo != new DateTimeOffset(2026, 10, 5, 4, 0, 0, TimeSpan.Zero))
            throw new Exception($"Shugo next hour failed: {shugo:O}");

        // Just before midnight, both the hourly event and the nearest rift roll
        // over to midnight.
        var beforeMidnight = new DateTimeOffset(2026, 10, 5, 23, 59, 0, TimeSpan.Zero);
        var nextShugo = Next("shugo", "eu", beforeMidnight);
        var nextRift = NextRift("eu", beforeMidnight);
        if (nextShugo != new DateTimeOffset(2026, 10, 6, 0, 0, 0, TimeSpan.Zero)
            || nextRift is not { } night || night.At != new DateTimeOffset(2026, 10, 6, 0, 0, 0, TimeSpan.Zero))
            throw new Exception($"Midnight schedule boundary failed: shugo={nextShugo:O}, rift={nextRift?.At:O}");
        // An unknown/unlisted event must be explicitly unknown, never defaulted to
        // some guessed timer.
        if (Next("missing-schedule", "eu", utc) is not null)
            throw new Exception("Unknown schedules or unsupported active windows were presented as known");

        // An unknown region yields no times, and hourly events and rifts have no
        // active window.
        if (Next("shugo", "unknown-region", utc) is not null
            || Upcoming("unknown-region", utc, TimeSpan.FromDays(1)).Any()
            || Events.Where(x => x.Key == "shugo" || x.Key.StartsWith("rift-", StringComparison.Ordinal))
                .Any(x => x.Schedule.TryGetProperty("durationMin", out _)))
            throw new Exception("Unknown schedules or unsupported active windows were presented as known");

        // A rotating activity whose start has passed is live until its duration
        // elapses, and contributes nothing outside that window.
        var live = ScheduledWindows("eu", new DateTimeOffset(2026, 10, 5, 9, 30, 0, TimeSpan.Zero))
            .FirstOrDefault(x => x.Ev.Key == "rotation-arena-of-tactics");
        if (live.Ev is null
            || live.Occurrence != new DateTimeOffset(2026, 10, 5, 9, 0, 0, TimeSpan.Zero)
            || live.WindowEnd != new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.Zero)
            || ScheduledWindows("eu", new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.Zero))
                .Any(x => x.Ev.Key == "rotation-arena-of-tactics"))
            throw new Exception("Static schedule active-window or end-boundary calculation failed");

        var rift = Next("rift-altgard", "eu", new DateTimeOffset(2026, 10, 5, 13, 30, 0, TimeSpan.Zero));
        if (rift != new DateTimeOffset(2026, 10, 5, 15, 0, 0, TimeSpan.Zero)
            || OffsetAt("eu", rift!.Value) != TimeSpan.FromHours(2)
            || OffsetAt("naw", rift.Value) != TimeSpan.FromHours(-7))
            throw new Exception($"Rift schedule or server offset conversion failed: {rift:O}");

        // Server clocks go through the game zones, not the host time zone.
        var artifact = Next("artifact-war", "eu", new DateTimeOffset(2026, 10, 4, 20, 0, 0, TimeSpan.Zero));
        if (artifact != new DateTimeOffset(2026, 10, 8, 19, 0, 0, TimeSpan.Zero))
            throw new Exception($"Weekly artifact weekday failed: {artifact:O}");
        var eu = Next("reset-daily-kinah", "eu", utc);
        var na = Next("reset-daily-kinah", "naw", utc);
        // The daily reset is the same instant for every region.
        if (eu != new DateTimeOffset(2026, 10, 5, 7, 0, 0, TimeSpan.Zero)
            || na != eu) throw new Exception($"Daily reset failed: {eu:O} / {na:O}");

        // Attendance resets with the daily reset; the weekly/monthly reset falls
        // on the following Monday.
        var attendance = Next("reset-daily-attendance", "eu", new DateTimeOffset(2026, 11, 10, 1, 0, 0, TimeSpan.Zero));
        // In November Pacific time is UTC−8, so 00:00 there is 08:00 UTC.
        if (attendance != new DateTimeOffset(2026, 11, 10, 8, 0, 0, TimeSpan.Zero))
            throw new Exception($"Attendance (00:00 Pacific) failed: {attendance:O}");
        var weeklyMonthly = Next("reset-weekly-monthly", "eu", new DateTimeOffset(2026, 11, 10, 12, 0, 0, TimeSpan.Zero));
        if (weeklyMonthly != new DateTimeOffset(2026, 11, 16, 7, 0, 0, TimeSpan.Zero))
            throw new Exception($"Monthly reset failed: {weeklyMonthly:O}");

        // Boss spawns: a fixed daily spawn and a repeating interval chain.
        var king = Next("worldboss-lower-spirit-king", "eu", new DateTimeOffset(2026, 11, 10, 10, 0, 0, TimeSpan.Zero));
        var canyon = Next("worldboss-lower-interval", "eu", new DateTimeOffset(2026, 11, 10, 0, 30, 0, TimeSpan.Zero));
        if (king != new DateTimeOffset(2026, 11, 10, 21, 30, 0, TimeSpan.Zero)
            || canyon != new DateTimeOffset(2026, 11, 10, 3, 0, 0, TimeSpan.Zero))
            throw new Exception($"Boss spawn schedule failed: king={king:O}, cycle={canyon:O}");

        // A fixed UTC offset (e.g. server clocks given as UTC+3) replaces the
        // region's zone, moving the UTC instant of each occurrence.
        OffsetOverride = TimeSpan.FromHours(3);
        // The override is static, so it is cleared in finally even when a check throws.
        try
        {
            var shifted = Next("artifact-war", "eu", new DateTimeOffset(2026, 10, 8, 0, 0, 0, TimeSpan.Zero));
            var shiftedDaily = Next("reset-daily-kinah", "eu", new DateTimeOffset(2026, 10, 5, 1, 0, 0, TimeSpan.Zero));
            // With +03:00, a 21:00 server-time start (19:00 UTC under summer +02:00) moves to
            // 18:00 UTC. The pinned daily reset stays at 07:00 UTC because ClockOf exempts pinned
            // zones from the override.
            if (shifted != new DateTimeOffset(2026, 10, 8, 18, 0, 0, TimeSpan.Zero)
                || shiftedDaily != new DateTimeOffset(2026, 10, 5, 7, 0, 0, TimeSpan.Zero))
                throw new Exception($"Offset override failed: {shifted:O} / {shiftedDaily:O}");
        }
        finally { OffsetOverride = null; }

        // On the day daylight saving ends, the next spawn is converted with the
        // new offset.
        var afterDstChange = Next("worldboss-lower-spirit-king", "eu", new DateTimeOffset(2026, 10, 25, 1, 30, 0, TimeSpan.Zero));
        // After the change EU runs at +01:00, so this 09:30 UTC spawn is 10:30 server time.
        if (afterDstChange != new DateTimeOffset(2026, 10, 25, 9, 30, 0, TimeSpan.Zero))
            throw new Exception($"DST change day failed: {afterDstChange:O}");
    }
}
