using System;
using System.Collections.Generic;
using System.Linq;

namespace AionDropTracker.Services;

// Batches pet soul progress notifications that arrive within a short window.
internal sealed class PetSoulToastThrottle
{
    /// <summary>
    /// Keyed by pet id, so a later notice for the same pet in one window replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, (string Ru, int Count, int Need)> _pending = new();
    private DateTime? _windowStarted;

    internal bool HasPending => _pending.Count > 0;
    internal DateTime? FlushAt => _windowStarted is { } w ? w.AddSeconds(3) : null;

    // Returns false when a new window starts (the toast is shown now); true when the entry was queued.
    internal bool Add(int petId, string name, int count, int need, DateTime at)
    {
        if (_windowStarted is not { } started || !PetValue.ShouldThrottle(started, at, System.TimeSpan.FromSeconds(3)))
        {
            // Entries still queued from an earlier window are dropped here unless flushed first.
            _pending.Clear();
            _windowStarted = at;
            return false; // Show the toast now
        }
        _pending[petId] = (name, count, need);
        return true; // Inside the window: queued for the next flush
    }

    internal void Remove(int petId) => _pending.Remove(petId);

    internal string Flush()
    {
        // Remaining souls never go below zero: Need 10, Count 12 gives 0.
        var text = string.Join(" · ", _pending.Values.Select(x =>
            Lang.L("petSoulEntry", x.Ru, x.Count, x.Need, Math.Max(0, x.Need - x.Count))));
        _pending.Clear();
        // With no window open, the next Add shows its toast at once.
        _windowStarted = null;
        return text;
    }
}
