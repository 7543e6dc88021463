using System.Text.RegularExpressions;
using System.Xml.Linq;
using AionDropTracker.Services;
using AionDropTracker.Services.Meter;
using Xunit;

namespace AionDropTracker.Tests;

// The embedded tables load at first use; a missing or malformed resource throws there.
public class ResourcesTests
{
    [Fact]
    public void ScheduleTableLoadsAndAnUnlistedEventHasNoTime()
    {
        var now = new DateTimeOffset(2026, 10, 5, 12, 0, 0, TimeSpan.Zero);
        Assert.NotNull(GameSchedule.All);
        Assert.Null(GameSchedule.Next("missing-schedule", "eu", now));
        Assert.Empty(GameSchedule.Upcoming("unknown-region", now, TimeSpan.FromDays(1)));
    }

    [Fact]
    public void VendorPricesLoadAndAnUnknownItemIsFree()
    {
        Assert.Equal(0, new Prices().Vendor(-1));
    }

    [Fact]
    public void PvpOffMapsLoadAndMapZeroIsNeverOff()
    {
        Assert.Null(Record.Exception(() => PvpMaps.Count));
        Assert.False(PvpMaps.Off(0));
    }

    // The strings Lang.L looks up: both files parse, hold the same keys with the same {n} placeholders,
    // and every key that built code passes to L(...) whole (not as a prefix) or a window's XAML text takes by DynamicResource is there.
    [Fact]
    public void StringFilesHoldTheSameKeysWithTheSamePlaceholdersAndEveryKeyTheCodeLooksUp()
    {
        var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
        Dictionary<string, string> Read(string lang) => XDocument.Load(Path.Combine(src, "Strings", lang + ".xaml")).Root!
            .Elements().ToDictionary(e => e.Attributes().First(a => a.Name.LocalName == "Key").Value, e => e.Value);
        var en = Read("en");
        var ru = Read("ru");
        Assert.Equal(en.Keys.Order(), ru.Keys.Order());
        static string Holes(string text) => string.Join(",", Regex.Matches(text, @"\{\d+").Select(m => m.Value).Distinct().Order());
        Assert.DoesNotContain(en.Keys, k => Holes(en[k]) != Holes(ru[k]));
        Assert.DoesNotContain(en.Values, v => v.Any(c => c is >= '\u0400' and <= '\u04FF'));

        var outOfBuild = Regex.Matches(File.ReadAllText(Path.Combine(src, "Tracker.csproj")), "Compile Remove=\"([^\"]+)\"")
            .Select(m => Path.Combine(src, m.Groups[1].Value.Replace('\\', '/'))).ToHashSet();
        var used = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(f => !outOfBuild.Contains(f) && !f.Contains("/obj/") && !f.Contains("/bin/"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\bL\(""([A-Za-z][A-Za-z0-9_]*)""(?!\s*\+)").Select(m => m.Groups[1].Value))
            .Concat(Directory.EnumerateFiles(src, "*.xaml").SelectMany(f => Regex.Matches(File.ReadAllText(f),
                @"\b(?:Text|Content|Header|ToolTip|Title)=""\{DynamicResource (\w+)\}""").Select(m => m.Groups[1].Value)));
        Assert.DoesNotContain(used, k => !en.ContainsKey(k));
    }
}
