/*
 * Decides whether a change in achievement progress should raise a notification under a named mode,
 * and throttles the resulting toasts. Callers pass each message to Offer. Messages that arrive
 * within three seconds of the last one shown are queued and come back only through Flush.
 */
using System;

namespace AionDropTracker.Services
{
    internal static class AchievementNotificationPolicy
    {
        /// <summary>
        /// An unknown mode notifies on every call. Important mode notifies for pinned or completed
        /// entries, or for an increase that crosses a tenth of the target or ends within five of
        /// it. For example, target 50 going from 4 to 5 moves from 0 to 1 tenths and notifies.
        /// Max(1, target) avoids division by zero.
        /// </summary>
        internal static bool ShouldNotify(string mode, uint oldCount, uint count, int target, bool pinned, bool completed)
        {
            if (mode == "pinned")
                return pinned;
            if (mode == "claimable")
                return completed;
            if (mode == "important")
            {
                if (pinned || completed)
                    return true;
                if (count <= oldCount)
                    return false;
                var safeTarget = Math.Max(1, target);
                return (long)count * 10 / safeTarget > (long)oldCount * 10 / safeTarget ||
                       target - count <= 5;
            }
            return true;
        }
    }

    internal sealed class AchievementToastCoalescer
    {
        private readonly System.Collections.Generic.List<string> _pending = new();
        private DateTime _lastImmediate;

        internal string? Offer(string message, DateTime whenUtc)
        {
            whenUtc = whenUtc.ToUniversalTime();
            // Only messages shown right away reset the three-second window, and queued ones do not
            // extend it.
            if (_lastImmediate == default || (whenUtc - _lastImmediate).TotalSeconds >= 3)
            {
                _lastImmediate = whenUtc;
                return message;
            }
            _pending.Add(message);
            return null;
        }

        internal string? Flush()
        {
            if (_pending.Count == 0)
                return null;
            var message = string.Join(" · ", _pending);
            _pending.Clear();
            return message;
        }
    }
}
