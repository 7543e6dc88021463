using System;
using System.Collections.Generic;
using AionDropTracker.Services;

namespace AionDropTracker;

/// Splits a list sorted by start time into runs ("pulls"). A new pull begins once the gap
/// to the previous fight is longer than gapSec or once the boss changes.
internal static class FightGroups
{
    internal static List<List<T>> Split<T>(IEnumerable<T> sorted, Func<T, DpsFight> row,
                                           Func<T, string> key, double gapSec)
    {
        var groups = new List<List<T>>();
        string? lastKey = null;
        foreach (var item in sorted)
        {
            var fight = row(item);
            var itemKey = string.IsNullOrWhiteSpace(key(item)) ? null : key(item);
            var samePull = false;
            if (groups.Count > 0)
            {
                var last = groups[^1][^1];
                // The gap is the previous item's start minus this fight's end. With gapSec 30, a
                // start of 1000 and an end of 960 give a gap of 40, which starts a new pull.
                // Overlaps and gaps of exactly gapSec stay in the pull.
                var quietEnough = !(row(last).StartedAt - (fight.StartedAt + fight.DurationSec) > gapSec);
                // A blank key matches any boss.
                var sameBoss = itemKey == null || lastKey == null || lastKey == itemKey;
                samePull = quietEnough && sameBoss;
            }
            if (!samePull)
            {
                groups.Add(new List<T>());
                lastKey = null;
            }
            groups[^1].Add(item);
            // Keeps the last non-blank key, so blank items don't clear the pull's boss.
            lastKey = itemKey ?? lastKey;
        }
        return groups;
    }
}
