/*
 * Runs a chain of assertions over the fake HTTP service, the ordinary-target rules in
 * CleanupDpsMode and the stateful CleanupDummySnapshot, and prints the number of passed checks.
 * One non-boss state with four players is built, and every other scenario is derived from it with
 * `with` copies. Because those copies share the original Players array, the mutation checks
 * compare against that one array. The dummy section depends on call order, since the snapshot
 * keeps its frozen state between Apply calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AionDropTracker.Services;

/// <summary>Local safeguards for the ordinary-damage and training-dummy boundaries on the live HTTP path.</summary>
internal static class CleanupDpsModeSelfTest
{
    internal static async Task Run()
    {
        // The counter rises before the condition is tested, so the final count covers every check
        // that ran. The first false condition throws its message, and the checks after it never
        // run.
        int checks = 0; void Check(bool condition, string message) { checks++; if (!condition) throw new Exception(message); }
        var self = new DpsPlayer(1, "Self", 4, "Ranger", true, false, 18000, 100, 0.5, 18, 0, 1000, null, null, 0, 0, 0, null, true);
        var ally = self with { Id = 2, Name = "Ally", IsSelf = false, Damage = 9000, Dps = 50 };
        // Guest is outside the party and carries a very large damage value, so any leak of
        // non-party damage would show up in the totals checked below.
        var guest = self with { Id = 3, Name = "Guest", IsSelf = false, InParty = false, Damage = 999000 };
        // Nearby has no name or class, which covers a player seen with no identity data.
        var nearby = guest with { Id = 4, Name = null, ClassId = null, ClassName = null };
        var target = new DpsTarget("Slime", 2400001, false, 80, null, false, false, null);
        var boss = new DpsState("mob-1000", true, 1000, 180, target, 1035000, new[] { self, ally, guest, nearby }, 7, false, null, null);
        // With the default filter, this non-boss encounter must come back without a target.
        Check(DpsService.BossState(boss).Target is null, "Default boss filter leaked a mob");
        using (var defaultFake = DpsService.StartFake(boss))
        {
            Check((await defaultFake.State()).Players.Length == 0, "Default HTTP API stopped filtering ordinary targets");
            Check((await defaultFake.OverlaySample()).DisplayState.Players.Length == 0, "Disabled ordinary mode displayed ordinary damage");
            var sample = await defaultFake.OverlaySample(true);
            // Only ids 1 and 2 (self and the party ally) may remain. Guest and nearby are dropped
            // even though guest dealt the most damage.
            Check(sample.DisplayState.TargetId == 7 && sample.DisplayState.Players.Select(p => p.Id).SequenceEqual(new long[] { 1, 2 }), "Ordinary mode did not show only own and confirmed party damage");
            // The expected 27000 is 18000 + 9000, so the total is recomputed from the kept rows.
            // Self's own damage, DPS and start time must stay as given.
            Check(sample.DisplayState.TotalDamage == 27000 && sample.DisplayState.Players[0].Damage == 18000 && sample.DisplayState.Players[0].Dps == 100 && sample.DisplayState.StartedAt == boss.StartedAt, "Ordinary mode changed packet damage or encounter timing");
            Check(sample.CompletedBoss is null, "Ordinary encounter created a completed boss result");
            await defaultFake.PlayerDetail(1, boss.FightId);
            Check(defaultFake.LastPlayerDetailId == 1 && defaultFake.LastPlayerDetailFight == boss.FightId, "Detail request lost selected actor or displayed fight ID");
            Check((await defaultFake.History()).All(f => f.IsBoss) && (await defaultFake.Fight("demo")).Target?.IsBoss == true, "Ordinary mode changed archived boss APIs");
            // A later call without the flag must show no players again, so enabling ordinary mode
            // in one request does not persist.
            Check((await defaultFake.OverlaySample()).DisplayState.Players.Length == 0, "Mode toggle retained ordinary data in boss-only mode");
        }

        var liveMob = boss with
        {
            FightId = "boss-1000",
            TargetId = 9,
            Target = boss.Target! with { Name = "Boss", IsBoss = true },
        };
        // For a boss target the policy must return the same instance rather than a filtered copy.
        Check(ReferenceEquals(CleanupDpsMode.OrdinaryParticipants(liveMob), liveMob), "Ordinary policy changed boss participants");
        var rows = new[]
        {
            new DpsTargetRow(7, boss.Target!, false, false, 5, 1000, 1000, null, 201000),
            new DpsTargetRow(8, boss.Target!, false, false, 5, 999000, 0, null, 202000),
        };
        // The boss is still active, so no ordinary row may take over, whatever its damage.
        Check(CleanupDpsMode.NextOrdinaryTarget(liveMob, rows) is null, "Add damage replaced a live boss");

        var completedBoss = liveMob with
        {
            Active = false,
            StoppedAt = 181000,
            Target = liveMob.Target! with { HpPct = 0 },
        };
        // Once the boss is inactive, row 7 is chosen over row 8, which has no own damage.
        Check(CleanupDpsMode.NextOrdinaryTarget(completedBoss, rows) == 7, "Completed boss blocked a later own ordinary encounter");
        // A last hit one millisecond before StoppedAt (180999 against 181000) counts as old damage
        // and must not replace the finished boss.
        Check(CleanupDpsMode.NextOrdinaryTarget(completedBoss, rows.Take(1).Select(r => r with { LastHitAt = 180999 })) is null,
            "Old add damage replaced the completed boss result");
        // With own damage zeroed on every row, no target qualifies: fights seen only from nearby
        // players never enter ordinary mode.
        Check(CleanupDpsMode.NextOrdinaryTarget(completedBoss, rows.Select(r => r with { OwnDamage = 0 })) is null,
            "Nearby-only fights entered ordinary mode");

        // completedBoss shares its Players array with boss through the `with` copies, so filtering
        // boss must leave these values unchanged.
        var before = completedBoss.Players.Select(p => (p.Id, p.Damage, p.Dps)).ToArray();
        _ = CleanupDpsMode.OrdinaryParticipants(boss);
        Check(completedBoss.FightId == "boss-1000" && completedBoss.DurationSec == 180 &&
            completedBoss.Players.Select(p => (p.Id, p.Damage, p.Dps)).SequenceEqual(before), "Mob transition mutated completed boss snapshot");
        // The fake gets the current completed boss, states for targets 7 and 9, and the candidate
        // rows.
        using (var transitionFake = DpsService.StartFake(completedBoss, new() { [7] = boss, [9] = completedBoss }, rows))
        {
            var transition = await transitionFake.OverlaySample(true);
            Check(transition.DisplayState.TargetId == 7 && transition.DisplayState.Players.Length == 2 &&
                transition.CompletedBoss is { Active: false, Target.IsBoss: true, FightId: "boss-1000" },
                "HTTP boss-to-mob transition lost either mob party rows or completed boss");
            Check(transition.CompletedBoss.Players.Length == completedBoss.Players.Length &&
                transition.CompletedBoss.DurationSec == completedBoss.DurationSec,
                "Transition changed completed boss metrics");
            // The second argument pins target 9, and that pin wins over the ordinary switch.
            var pinned = await transitionFake.OverlaySample(true, 9);
            Check(pinned.DisplayState.TargetId == 9 && pinned.CompletedBoss is null,
                "Ordinary mode overrode the user's explicit boss pin");
            // Without the ordinary flag, the display returns to the completed boss, target 9.
            Check((await transitionFake.OverlaySample()).DisplayState.TargetId == 9,
                "Disabling ordinary mode did not restore the original completed boss selection");
        }
        using (var liveBossFake = DpsService.StartFake(liveMob))
        {
            var liveMode = (await liveBossFake.OverlaySample(true)).DisplayState;
            Check(liveMode.Players.Length == liveMob.Players.Length && liveMode.TotalDamage == liveMob.TotalDamage &&
                liveMode.DurationSec == liveMob.DurationSec, "Enabled ordinary mode changed a live boss encounter");
        }

        var dummy = new CleanupDummySnapshot();
        // A cap of 0 disables freezing and returns the input instance unchanged.
        Check(ReferenceEquals(dummy.Apply(boss, true, 0), boss) && !dummy.IsFrozen, "Disabled dummy cap froze data");
        // A 3-minute cap is 180 s, so 179.999 s stays live.
        Check(dummy.Apply(boss with { DurationSec = 179.999 }, true, 3).Players == boss.Players && !dummy.IsFrozen,
            "Dummy cap froze before its configured threshold");
        var frozen = dummy.Apply(boss, true, 3);
        Check(dummy.IsFrozen && frozen.DurationSec == 180 && frozen.TotalDamage == boss.TotalDamage, "Dummy cap did not freeze at threshold");
        var grown = boss with { DurationSec = 240, TotalDamage = 2_000_000, Players = new[] { self with { Damage = 24000, Dps = 100 } } };
        // Once frozen, later larger states return the frozen instance itself.
        Check(ReferenceEquals(dummy.Apply(grown, true, 3), frozen), "Dummy frozen totals continued growing");
        Check(ReferenceEquals(dummy.Apply(grown, true, 0), grown) && !dummy.IsFrozen,
            "Disabling an elapsed cap did not restore live data");
        dummy.Apply(grown, true, 3);
        // Raising the cap to 5 minutes (300 s) while the fight is at 240 s releases the freeze.
        Check(ReferenceEquals(dummy.Apply(grown, true, 5), grown) && !dummy.IsFrozen,
            "Changing 3-minute cap to 5 retained the old frozen fight");
        // 99.667 is 30000 / 301. The frozen result expects 300 s and a DPS of 100 (30000 / 300),
        // so DPS is recomputed over the cap duration.
        var nonExact = grown with { DurationSec = 301, Players = new[] { self with { Damage = 30000, Dps = 99.66777408637874 } } };
        var smallCap = dummy.Apply(nonExact, true, 5);
        Check(smallCap.DurationSec == 300 && smallCap.Players[0].Dps == 100,
            "Frozen DPS disagreed with the configured common encounter duration");
        // Lowering the cap to 1 minute gives 60 s and 30000 / 60 = 500.
        var smaller = dummy.Apply(nonExact, true, 1);
        Check(smaller.DurationSec == 60 && smaller.Players[0].Dps == 500,
            "Smaller dummy cap retained the previous threshold");
        // False as the second argument marks a real boss, which passes through untouched and
        // clears the freeze.
        Check(ReferenceEquals(dummy.Apply(liveMob, false, 1), liveMob) && !dummy.IsFrozen, "Dummy cap affected a real boss");
        dummy.Apply(boss, true, 3);
        Check(dummy.Apply(null, true, 3) is null && !dummy.IsFrozen, "Cleared fight retained dummy frozen state");
        dummy.Apply(boss, true, 3);
        // A different FightId at the threshold must freeze its own damage of 36000, not the
        // previous fight's values.
        var restarted = boss with { FightId = "another-dummy", Players = new[] { self with { Damage = 36000 } } };
        Check(dummy.Apply(restarted, true, 3).Players[0].Damage == 36000, "A new dummy fight reused the prior frozen damage");
        dummy.Reset();
        Check(!dummy.IsFrozen, "Local reset retained dummy cap state");
        Console.WriteLine($"Cleanup DPS mode/dummy PASSED: {checks} checks; fake HTTP only; boss APIs, damage and history preserved.");
    }
}
