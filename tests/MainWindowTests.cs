using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class MainWindowTests
{

    [Fact]
    public void AFinishedGoalGoesToHistoryNewestFirstAndCanBeDeleted()
    {
        var first = new FarmGoal { Kind = GoalKind.PvpAp, Target = 100 };
        var second = new FarmGoal { Kind = GoalKind.PvpAp, Target = 200, Done = true };
        Goals.Keep(first, 40, DateTime.Now);
        Goals.Keep(second, 200, DateTime.Now);

        var entry = Goals.History()[0];
        Assert.True(first.Archived && second.Archived);
        Assert.Equal((200L, 200L, true), (entry.Progress, entry.Target, entry.Done));
        Goals.Delete(entry.Id);
        Assert.DoesNotContain(Goals.History(), e => e.Id == entry.Id);
        Assert.Contains(Goals.History(), e => e.Progress == 40);
    }

    [Fact]
    public void AMonsterGoalCountsKillsOfAnNpcTheNamesTableLacks()
    {
        // FarmSession's initializers read Lang (WPF), so the session is made without them and given the
        // one map a kill writes.
        var session = (FarmSession)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(FarmSession));
        session.Kills = [];
        var names = new ClientNames();
        // The decoder's kill of NPC 509375, which the (placeholder) names table doesn't name.
        session.Apply(new LogEvent(LogEventKind.Kill, DateTime.Now, "NPC 509375", 0, 509375), names, new Prices());
        var goal = new FarmGoal { Kind = GoalKind.Mob, Subject = 509375, SubjectName = "Boss", Target = 5 };
        Assert.Equal(1, Goals.Progress(goal, session, names));
    }

    [Fact]
    public void BossRowsGoByStarsThenDueTimersThenUpcomingThenNone()
    {
        var now = DateTimeOffset.Parse("2026-10-14T10:00:00Z");
        FieldBosses.Boss Boss(int id) => new(id, 1110, "map", "Map", "Map", id, "Boss", "Boss", false);
        FieldBosses.Timer? At(int minutes) => new(now.AddMinutes(minutes), now);
        var rows = new (FieldBosses.Boss, FieldBosses.Timer?)[]
        {
            (Boss(1), At(-1)), (Boss(2), null), (Boss(3), At(10)), (Boss(4), At(-2)), (Boss(5), At(2)), (Boss(6), null),
        };

        var order = CleanupBossHistoryPolicy.OrderRows(rows, new Dictionary<int, int> { [2] = 5, [3] = 3, [4] = 3, [5] = 9 }, now);

        // Stars (9 counts as 5) lead even without a timer; equal stars go due, then upcoming, then none.
        Assert.Equal([5, 2, 4, 3, 1, 6], order.Select(r => r.Boss.Id));
        Assert.False(CleanupBossHistoryPolicy.ScheduleAlertAllowed("worldboss"));
        Assert.True(CleanupBossHistoryPolicy.ScheduleAlertAllowed("rift"));
    }
}
