using AionDropTracker.Services;
using Xunit;

namespace AionDropTracker.Tests;

public class ServicesAFTests
{
    static readonly DpsPlayer Self = new(1, "Self", 4, "Ranger", true, false, 18000, 100, 0.5, 18, 0, 1000, InParty: true);
    static readonly DpsPlayer Ally = Self with { Id = 2, Name = "Ally", IsSelf = false, Damage = 9000, Dps = 50 };
    static readonly DpsPlayer Guest = Self with { Id = 3, Name = "Guest", IsSelf = false, InParty = false, Damage = 999000 };
    static readonly DpsPlayer Nearby = Self with { Id = 4, Name = "Nearby", IsSelf = false, InParty = null, Damage = 5000 };
    static readonly DpsState Mob = new("mob-1", true, 1000, 180, new DpsTarget("Slime", 2400001, false, 80), 1_031_000,
        [Self, Ally, Guest, Nearby], 7);
    static readonly DpsState LiveBoss = Mob with { FightId = "boss-1", TargetId = 9, Target = Mob.Target! with { Name = "Boss", IsBoss = true } };
    static readonly DpsState KilledBoss = LiveBoss with { Active = false, StoppedAt = 181000, Target = LiveBoss.Target! with { HpPct = 0 } };
    static readonly DpsTargetRow[] Rows =
    [
        new(7, Mob.Target!, false, false, 5, 1000, 1000, null, 201000),
        new(8, Mob.Target!, false, false, 5, 999000, 0, null, 202000),
    ];

    // Job: the overlay's ordinary mode shows the player's own and party damage after a boss.
    [Fact]
    public void OrdinaryModeKeepsOwnAndPartyDamageAndLeavesBossesAlone()
    {
        var shown = CleanupDpsMode.OrdinaryParticipants(Mob);
        Assert.Equal([1L, 2L], shown.Players.Select(p => p.Id));
        Assert.Equal(27000, shown.TotalDamage);
        Assert.Equal((18000L, 100d), (shown.Players[0].Damage, shown.Players[0].Dps));
        Assert.Equal(Mob.StartedAt, shown.StartedAt);
        Assert.Same(LiveBoss, CleanupDpsMode.OrdinaryParticipants(LiveBoss));
    }

    [Fact]
    public void NextOrdinaryTargetOnlyAfterTheBossCompletedAndOnlyWithOwnDamage()
    {
        Assert.Equal(7, CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows));
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(LiveBoss, Rows));
        // A hit at 180999 ms lies before the boss stopped at 181000 ms.
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows.Take(1).Select(r => r with { LastHitAt = 180999 })));
        Assert.Null(CleanupDpsMode.NextOrdinaryTarget(KilledBoss, Rows.Select(r => r with { OwnDamage = 0 })));
        // An abandoned boss (closed without a death) also lets ordinary mode move on.
        Assert.True(CleanupDpsMode.Completed(LiveBoss with { Active = false, StoppedAt = 181000 }));
        Assert.False(CleanupDpsMode.Completed(LiveBoss with { StoppedAt = 181000 }));
    }

    // Job: a training dummy fight is frozen at the user's time cap.
    [Fact]
    public void DummyFreezesAtTheCapAndStaysFrozenWhileTheFightGrows()
    {
        var dummy = new CleanupDummySnapshot();
        Assert.Same(Mob, dummy.Apply(Mob, true, 0));
        var under = Mob with { DurationSec = 179.999 };
        Assert.Same(under, dummy.Apply(under, true, 3));
        Assert.False(dummy.IsFrozen);

        var frozen = dummy.Apply(Mob, true, 3)!;
        Assert.True(dummy.IsFrozen);
        Assert.Equal((180d, Mob.TotalDamage, 100d), (frozen.DurationSec, frozen.TotalDamage, frozen.Players[0].Dps));
        var grown = Mob with { DurationSec = 240, Players = [Self with { Damage = 24000 }] };
        Assert.Same(frozen, dummy.Apply(grown, true, 3));
        Assert.Same(frozen, dummy.FrozenState);
    }

    [Fact]
    public void DummyCapChangeOffRealBossAndNewFightRestoreOrRefreeze()
    {
        var dummy = new CleanupDummySnapshot();
        var grown = Mob with { DurationSec = 240, Players = [Self with { Damage = 24000 }] };
        dummy.Apply(grown, true, 3);
        // 240 s is under a 5-minute cap: live data again.
        Assert.Same(grown, dummy.Apply(grown, true, 5));
        Assert.False(dummy.IsFrozen);
        // A smaller cap freezes at its own length: 24000 / 60 s.
        var oneMinute = dummy.Apply(grown, true, 1)!;
        Assert.Equal((60d, 400d), (oneMinute.DurationSec, oneMinute.Players[0].Dps));
        Assert.Same(grown, dummy.Apply(grown, true, 0));
        Assert.Same(LiveBoss, dummy.Apply(LiveBoss, false, 1));
        dummy.Apply(Mob, true, 3);
        Assert.Null(dummy.Apply(null, true, 3));
        Assert.False(dummy.IsFrozen);
        dummy.Apply(Mob, true, 3);
        var restarted = Mob with { FightId = "another-dummy", Players = [Self with { Damage = 36000 }] };
        Assert.Equal(36000, dummy.Apply(restarted, true, 3)!.Players[0].Damage);
        dummy.Reset();
        Assert.False(dummy.IsFrozen);
    }

    // Job: which achievement changes become a toast.
    [Fact]
    public void AchievementNoticesFollowTheChosenMode()
    {
        Assert.True(AchievementNotificationPolicy.ShouldNotify("pinned", 1, 2, 50, true, false));
        Assert.False(AchievementNotificationPolicy.ShouldNotify("pinned", 1, 2, 50, false, true));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("claimable", 1, 2, 50, false, true));
        // "important": crossing a tenth of the target (14 -> 15 of 50) or coming within 5 of it.
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 14, 15, 50, false, false));
        Assert.False(AchievementNotificationPolicy.ShouldNotify("important", 15, 16, 50, false, false));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 44, 45, 50, false, false));
        Assert.False(AchievementNotificationPolicy.ShouldNotify("important", 20, 20, 50, false, false));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("important", 0, 1, 0, false, false));
        Assert.True(AchievementNotificationPolicy.ShouldNotify("all", 3, 3, 50, false, false));
    }

    // Job: a toast's lifetime, paused while it is hovered or hidden.
    [Fact]
    public void NotificationLifetimeRunsOnlyWhileVisibleAndNotHovered()
    {
        var life = new NotificationLifetime(1);
        Assert.False(life.Advance(0.5, true, false));
        Assert.False(life.Advance(5, true, true));
        Assert.False(life.Advance(5, false, false));
        Assert.True(life.Advance(0.5, true, false));
    }
}
