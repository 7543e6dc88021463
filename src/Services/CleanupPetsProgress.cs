/*
 * Filters and orders pets by localized name, type and soul-derived level, resolves
 * "character|server" keys to a list and an active entry, turns a period index into local calendar
 * bounds, and picks the snapshots that fall in those bounds. Keys flow from CharacterKeys into
 * ActiveIndex and SelectSnapshots, all parsed through Identity, while Range supplies the half-open
 * start/end that SelectSnapshots compares against. SelfTest runs these rules on fixed data and
 * throws on the first mismatch.
 */
using System.Globalization;

namespace AionDropTracker.Services;

/// <summary>Pure, UI-independent rules for the settled Pets list and period identity.</summary>
internal static class CleanupPetsProgress
{
    /// <summary>
    /// Each pet's level tuple comes from PetKnowledge.Progress applied to souls(pet.Id); language
    /// "en" selects the English name and type fields, and any other value selects the Russian ones.
    /// </summary>
    internal static PetDefinition[] SelectPets(IEnumerable<PetDefinition> pets, Func<int,int> souls,
        string search, string? type, int sort, bool hideMax, string language)
    {
        // The search is trimmed and matched case-insensitively, so an empty or blank search keeps
        // every pet; hideMax drops pets whose level has reached 3.
        var rows = pets.Select(p => (Pet:p, Level:PetKnowledge.Progress(souls(p.Id))))
            .Where(x => (language == "en" ? x.Pet.En : x.Pet.Ru)
                .Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .Where(x => type is null || (language == "en" ? x.Pet.TypeEn : x.Pet.TypeRu) == type)
            .Where(x => !hideMax || x.Level.Level < 3);
        // Sort 1 orders by type then name, 2 by ascending level then fill fraction within the
        // level, 3 by the reverse of that, and any other value by name alone.
        IOrderedEnumerable<(PetDefinition Pet,(int Level,int Into,int Overall,int Percent) Level)> ordered =
            sort switch
            {
                1 => rows.OrderBy(x => language == "en" ? x.Pet.TypeEn : x.Pet.TypeRu)
                         .ThenBy(x => language == "en" ? x.Pet.En : x.Pet.Ru),
                2 => rows.OrderBy(x => x.Level.Level).ThenBy(x => (double)x.Level.Into / x.Level.Need)
                         .ThenBy(x => language == "en" ? x.Pet.En : x.Pet.Ru),
                3 => rows.OrderByDescending(x => x.Level.Level).ThenByDescending(x => (double)x.Level.Into / x.Level.Need)
                         .ThenBy(x => language == "en" ? x.Pet.En : x.Pet.Ru),
                _ => rows.OrderBy(x => language == "en" ? x.Pet.En : x.Pet.Ru)
            };
        // The trailing order by Id gives pets with equal keys a stable, repeatable position.
        return ordered.ThenBy(x => x.Pet.Id).Select(x => x.Pet).ToArray();
    }

    /// <summary>
    /// Splits at the last '|', so "Hero|2302" gives ("Hero", 2302), while "Hero" or "a|b"
    /// (non-numeric suffix) come back whole with server 0.
    /// </summary>
    internal static (string Character,int Server) Identity(string key)
    {
        int separator = key.LastIndexOf('|');
        return separator >= 0 && int.TryParse(key[(separator + 1)..], out int server)
            ? (key[..separator], server) : (key, 0);
    }

    internal static string[] CharacterKeys(IEnumerable<string> keys, string? activeName, int activeServer)
    {
        // Keys with a blank character part are dropped, and duplicates differing only in case keep
        // their first spelling.
        var result = keys.Where(x => !string.IsNullOrWhiteSpace(Identity(x).Character))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!string.IsNullOrWhiteSpace(activeName))
        {
            // The active key is built as trimmed name plus server, with a negative server clamped
            // to 0, and added only if not already listed.
            string active = $"{activeName.Trim()}|{Math.Max(0, activeServer)}";
            if (!result.Contains(active, StringComparer.OrdinalIgnoreCase)) result.Add(active);
        }
        // A server-0 key is removed when the same character also has a real server; in the
        // self-test "Hero|0" goes because "Hero|2301" exists, leaving three keys sorted by
        // character then server.
        return result.Where(key => Identity(key).Server > 0 || !result.Any(other =>
                Identity(other).Server > 0 && string.Equals(Identity(other).Character, Identity(key).Character,
                    StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => Identity(x).Character, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => Identity(x).Server).ToArray();
    }

    internal static int ActiveIndex(string[] keys, string name, int server)
    {
        // Without a name the first key is chosen, or -1 for an empty list.
        if (string.IsNullOrWhiteSpace(name)) return keys.Length == 0 ? -1 : 0;
        int exact = Array.FindIndex(keys, x => string.Equals(x,
            $"{name.Trim()}|{Math.Max(0, server)}", StringComparison.OrdinalIgnoreCase));
        // A known server that has no exact key yields -1 instead of falling back to another entry
        // of the same character.
        if (exact >= 0 || server > 0) return exact;
        // With server 0, a character is picked only when exactly one key carries it; "Hero" with
        // 2301 and 2302 gives -1.
        var candidates = keys.Select((key, index) => new { key, index })
            .Where(x => string.Equals(Identity(x.key).Character, name.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return candidates.Length == 1 ? candidates[0].index : -1;
    }

    internal static (DateTimeOffset Start,DateTimeOffset End) Range(int selectedIndex, DateTimeOffset now,
        TimeZoneInfo zone)
    {
        // Local midnight is moved forward minute by minute past any skipped (gap) time, and an
        // ambiguous time takes the larger offset, which is the earlier instant.
        DateTimeOffset Boundary(DateTime day)
        {
            day = DateTime.SpecifyKind(day, DateTimeKind.Unspecified);
            for (; zone.IsInvalidTime(day); day = day.AddMinutes(1)) { }
            return new(day, zone.IsAmbiguousTime(day)
                ? zone.GetAmbiguousTimeOffsets(day).Max() : zone.GetUtcOffset(day));
        }
        // Index 1 spans yesterday to today's midnight, 2 the last 7 days and 3 the last 30
        // including today, any other value today only; in a +3 zone at 00:30 on 14 October, today
        // starts at 13 October 21:00 UTC.
        DateTime todayDate = TimeZoneInfo.ConvertTime(now, zone).Date, start = selectedIndex switch
        {
            1 => todayDate.AddDays(-1), 2 => todayDate.AddDays(-6), 3 => todayDate.AddDays(-29),
            _ => todayDate
        }, end = selectedIndex == 1 ? todayDate : todayDate.AddDays(1);
        return (Boundary(start), Boundary(end));
    }

    /// <summary>
    /// Rows must match the server exactly and the name case-insensitively; the range is half-open,
    /// and the baseline is the latest row strictly before start, put first.
    /// </summary>
    internal static IReadOnlyList<ProgressSnapshot> SelectSnapshots(IEnumerable<ProgressSnapshot> source,
        string key, DateTimeOffset start, DateTimeOffset end, bool includeBaseline)
    {
        (string character,int server) = Identity(key);
        var rows = source.Where(x => x.Server == server && string.Equals(x.Character, character,
            StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.At).ToArray();
        var inside = rows.Where(x => x.At >= start && x.At < end);
        var baseline = includeBaseline ? rows.LastOrDefault(x => x.At < start) : null;
        return baseline is null ? inside.ToArray() : [baseline, .. inside];
    }

    internal static void SelfTest()
    {
        void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        // All pets share one type, so the type filters in the query checks never exclude a pet.
        var pets = Enumerable.Range(1, 7).Select(id => new PetDefinition(id,id,"Питомец "+id,"Pet "+id,"A","Тип","Type","unused",0,[])).ToArray();
        int[] souls = [0,29,5,104,30,105,4];
        Require(SelectPets(pets,id => souls[id-1],"",null,2,false,"en").Select(p=>p.Id).SequenceEqual([1,7,3,2,5,4,6]),
            "Pet ascending level/fill regression");
        Require(SelectPets(pets,id => souls[id-1],"",null,3,false,"ru").Select(p=>p.Id).SequenceEqual([6,4,5,2,3,7,1]),
            "Pet descending level/fill regression");
        for (int sort=0; sort<4; sort++) Require(SelectPets(pets,id => souls[id-1],"",null,sort,true,"ru")
            .All(p => p.Id != 6),"Max filter lost on sorting");
        Require(SelectPets(pets,id => souls[id-1]," ПИТОМЕЦ 2 ","Тип",0,false,"ru").Single().Id == 2,
            "RU pet query regression");
        Require(SelectPets(pets,id => souls[id-1]," pet 3 ","Type",0,false,"en").Single().Id == 3,
            "EN pet query regression");
        var keys = CharacterKeys(new[]{"Other|1","Hero|0","Hero|2301","hero|2302","Hero|2302"},"Hero",2302);
        Require(keys.Length == 3 && keys.All(x => x != "Hero|0") && Identity(keys[ActiveIndex(keys,"Hero",2302)]).Server == 2302,
            "Exact active identity/provisional duplicate regression");
        Require(ActiveIndex(keys,"Hero",0) == -1, "Ambiguous server incorrectly selected");
        var absent=CharacterKeys(["Other|1"],"Hero",2303);
        Require(absent[ActiveIndex(absent,"Hero",2303)]=="Hero|2303","Missing active history fell back to another character");
        var zone=TimeZoneInfo.CreateCustomTimeZone("fixture-msk",TimeSpan.FromHours(3),"fixture-msk","fixture-msk");
        var now=new DateTimeOffset(2026,10,14,0,30,0,TimeSpan.FromHours(3));
        var today=Range(0,now,zone); var yesterday=Range(1,now,zone);
        Require(today.Start == new DateTimeOffset(2026,10,13,21,0,0,TimeSpan.Zero) && yesterday.End == today.Start,
            "Local calendar boundary regression");
        Require((Range(2,now,zone).End-Range(2,now,zone).Start).TotalDays==7 && (Range(3,now,zone).End-Range(3,now,zone).Start).TotalDays==30,
            "Calendar range width regression");
        // The rows sit one tick before today, at its start, one tick before its end and at its
        // end, plus one on server 2301; today therefore yields two rows, yesterday only the first,
        // and adding the baseline gives three.
        var history=new[]{Row(today.Start.AddTicks(-1)),Row(today.Start),Row(today.End.AddTicks(-1)),Row(today.End),
            Row(today.Start,2301)};
        Require(SelectSnapshots(history,"hero|2302",today.Start,today.End,false).Count==2,"Exclusive day boundary/server isolation regression");
        Require(SelectSnapshots(history,"Hero|2302",yesterday.Start,yesterday.End,false).Single().At==today.Start.AddTicks(-1),
            "Yesterday boundary regression");
        Require(SelectSnapshots(history,"Hero|2302",today.Start,today.End,true).Count==3,"Range baseline regression");
        Console.WriteLine("Cleanup pets/progress queries PASSED: RU/EN search, level/fill, persistent max filtering, exact identity, calendar boundaries and baseline");
    }

    /// <summary>
    /// Every fixture snapshot belongs to "Hero" with fixed counter values; only the time and server
    /// vary.
    /// </summary>
    internal static ProgressSnapshot Row(DateTimeOffset at,int server=2302) => new("Hero",server,at,1,2,3,4,5);
}
