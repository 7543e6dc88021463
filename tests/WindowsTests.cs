using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class WindowsTests
{
    static DpsFight Fight(string id, double start, double seconds, string? zone) =>
        new(id, start, seconds, "Boss", true, 1, 1, 1, zone);

    static string[][] Ids(List<List<DpsFight>> groups) => groups.Select(g => g.Select(f => f.FightId).ToArray()).ToArray();

    // The fight history's by-dungeon view: newest first, runs keyed by zone, 600 s apart at most.
    [Fact]
    public void HistoryRunsSplitOnALongGapOrAnotherZone()
    {
        DpsFight[] newestFirst =
        [
            Fight("a", 5000, 100, "Z1"),
            Fight("b", 4500, 100, null),   // no zone: stays in the run
            Fight("c", 3900, 60, "Z1"),    // 540 s quiet: same run
            Fight("d", 3000, 60, "Z1"),    // 840 s quiet: new run
            Fight("e", 2900, 60, "Z2"),    // another zone: new run
        ];
        var groups = FightGroups.Split(newestFirst, f => f, f => f.Zone ?? "", 600);
        Assert.Equal([["a", "b", "c"], ["d"], ["e"]], Ids(groups));
    }

    [Fact]
    public void AGapOfExactlyTheLimitOrAnOverlapKeepsThePull()
    {
        DpsFight[] newestFirst = [Fight("a", 1000, 10, "Z"), Fight("b", 960, 10, "Z"), Fight("c", 955, 20, "Z"), Fight("d", 900, 24, "Z")];
        // a-b: 30 s gap (the limit); b-c: overlap; c-d: 31 s, one over the limit.
        Assert.Equal([["a", "b", "c"], ["d"]], Ids(FightGroups.Split(newestFirst, f => f, f => f.Zone!, 30)));
    }

    [Fact]
    public void ABlankKeyDoesNotClearThePullsKey()
    {
        DpsFight[] newestFirst = [Fight("a", 300, 10, "X"), Fight("b", 280, 10, " "), Fight("c", 260, 10, "Y")];
        // b joins a's pull; c is still compared with X and splits.
        Assert.Equal([["a", "b"], ["c"]], Ids(FightGroups.Split(newestFirst, f => f, f => f.Zone!, 600)));
    }
}
