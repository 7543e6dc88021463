/*
 * Serializes player-detail sends so that at most one runs at a time, while newer clicks replace
 * any request still waiting. Enqueue works under a lock on the shared active, pending and running
 * fields, returns a task to its caller, and starts a background loop when none is running. That
 * loop moves the pending request into the active slot, awaits the send delegate outside the lock,
 * and completes the request's task. SelfTest drives two queues with held sends to check
 * coalescing, ordering, and that the UI dispatcher keeps running while a send is held.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace AionDropTracker.Services;

// Detail reads are serialized through this queue, which handles three correctness cases:
// starting a request must not make its caller wait on communication; two clicks can request
// the same player on different sides of a reply; and a slow old reply must not let an unsent
// selector move clobber the reader's current active player. Coalesce before the first `await`
// its caller can observe; run at most one conversation; supersede only a request that has not been sent.
internal sealed class PlayerDetailRequestQueue
{
    /// <summary>
    /// Value equality over all four members is how Enqueue spots a repeated click, and the string
    /// Fight is compared by content.
    /// </summary>
    internal readonly record struct Request(
        long PlayerId,
        string Fight,
        int X,
        int Y);

    /// <summary>
    /// Pairs a request with the one task handed to every caller that asked for it; a superseded
    /// entry's task completes successfully rather than being cancelled, so awaiting callers simply
    /// resume.
    /// </summary>
    private sealed record Pending(Request Request, TaskCompletionSource Completion);

    private readonly Func<Request, Task> _send;
    private readonly object _gate = new();
    /// <summary>
    /// Set only by the runner while its send is in flight, and guarded by _gate like the other two
    /// state fields.
    /// </summary>
    private Pending? _active;
    /// <summary>
    /// Holds at most one waiting request; a newer, different request replaces it.
    /// </summary>
    private Pending? _pending;
    /// <summary>
    /// True from the Enqueue that starts a runner until that runner finds nothing pending. Both the
    /// check and the clear happen under _gate, so a request stored while this is true is always
    /// picked up by the running loop.
    /// </summary>
    private bool _running;

    public PlayerDetailRequestQueue(Func<Request, Task> send) => _send = send;

    internal Task Enqueue(Request request)
    {
        Pending? item;
        bool startRunner;
        lock (_gate)
        {
            // When _active is null, the lifted comparison is false. Reselecting the player already
            // being fetched discards the waiting switch: with 4 active and 5 pending, clicking 4
            // again sends only 4.
            if (_active?.Request == request)
            {
                _pending?.Completion.TrySetResult();
                _pending = null;
                return _active.Completion.Task;
            }
            if (_pending?.Request == request) return _pending.Completion.Task;
            // Asynchronous continuations keep code that awaits this task from running inside
            // TrySetResult on the runner's or enqueuer's thread.
            item = new(request, new(TaskCreationOptions.RunContinuationsAsynchronously));
            _pending?.Completion.TrySetResult();
            _pending = item;
            startRunner = !_running;
            if (startRunner) _running = true;
        }
        // Started after the lock is released, so the part of ProcessAsync and of the send delegate
        // that runs before its first await does not run while _gate is held.
        if (startRunner) _ = ProcessAsync();
        return item.Completion.Task;
    }

    private async Task ProcessAsync()
    {
        while (true)
        {
            Pending item;
            lock (_gate)
            {
                if (_pending is null)
                {
                    _active = null;
                    _running = false;
                    return;
                }
                item = _pending;
                _pending = null;
                _active = item;
            }
            try
            {
                // The lock is not held across this await, so Enqueue can replace _pending while
                // this send is outstanding.
                await _send(item.Request).ConfigureAwait(false);
                item.Completion.TrySetResult();
            }
            catch (Exception error) { item.Completion.TrySetException(error); }
            finally
            {
                // Compared by reference so that only this item's own slot is cleared; from here
                // on, an identical request counts as new rather than joining this one.
                lock (_gate)
                    if (ReferenceEquals(_active, item)) _active = null;
            }
        }
    }

    /// <summary>
    /// Throws on the first failed check and prints a summary when every check passes.
    /// </summary>
    internal static async Task SelfTest()
    {
        var firstStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseFirst = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        List<long> sent = [];
        long firstStartedAt = 0, latestStartedAt = 0;
        var testClock = Stopwatch.StartNew();
        var queue = new PlayerDetailRequestQueue(async request =>
        {
            lock (sent) sent.Add(request.PlayerId);
            if (request.PlayerId == 1)
            {
                firstStartedAt = testClock.ElapsedMilliseconds;
                firstStarted.TrySetResult();
                await releaseFirst.Task.ConfigureAwait(false);
            }
            else latestStartedAt = testClock.ElapsedMilliseconds;
        });
        var enqueueClock = Stopwatch.StartNew();
        // Player 1's send blocks on releaseFirst, so the caller must get its task back long before
        // that send can finish.
        var first = queue.Enqueue(new(1, "current", 10, 10));
        if (enqueueClock.Elapsed > TimeSpan.FromMilliseconds(100))
            throw new Exception("Starting a player-detail request blocked its caller");
        await firstStarted.Task.WaitAsync(TimeSpan.FromSeconds(2));
        // With 1 active, 2 becomes pending and is at once replaced by 3, so its task is already
        // complete.
        var superseded = queue.Enqueue(new(2, "current", 10, 10));
        var latest = queue.Enqueue(new(3, "current", 10, 10));
        var sameLatest = queue.Enqueue(new(3, "current", 10, 10));
        if (!ReferenceEquals(latest, sameLatest)) throw new Exception("Repeated player-detail click created another request");
        if (!superseded.IsCompleted)
            throw new Exception("Superseded pending player-detail request was not coalesced");

        int dispatcherTicks = 0;
        var dispatcher = Application.Current?.Dispatcher;
        // Counts ticks on the UI dispatcher while player 1's send is held; with no WPF
        // application, the check is skipped.
        DispatcherTimer? heartbeat = dispatcher is null ? null : new(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
            (_, _) => dispatcherTicks++, dispatcher);
        heartbeat?.Start();
        await Task.Delay(120);
        heartbeat?.Stop();
        if (dispatcher is not null && dispatcherTicks == 0)
            throw new Exception("The UI dispatcher stopped during a delayed player-detail request");
        releaseFirst.TrySetResult();
        await Task.WhenAll(first, latest).WaitAsync(TimeSpan.FromSeconds(2));
        if (!sent.SequenceEqual([1, 3])) throw new Exception($"Player-detail requests were not coalesced in order: {string.Join(',', sent)}");
        // Player 1 is released only after the 120 ms delay, so player 3's send should start at
        // least 100 ms after player 1's.
        if (latestStartedAt - firstStartedAt < 100)
            throw new Exception("The deterministic delayed service response was not observed");

        var firstAgainStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseAgain = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        List<long> repeatSent = [];
        var repeatQueue = new PlayerDetailRequestQueue(async request =>
        {
            repeatSent.Add(request.PlayerId);
            firstAgainStarted.TrySetResult();
            await releaseAgain.Task.ConfigureAwait(false);
        });
        // Second queue: 4 is in flight and 5 is waiting; reselecting 4 must return 4's task and
        // complete 5 without sending it.
        var activeAgain = repeatQueue.Enqueue(new(4, "current", 10, 10));
        await firstAgainStarted.Task.WaitAsync(TimeSpan.FromSeconds(2));
        var staleSwitch = repeatQueue.Enqueue(new(5, "current", 10, 10));
        var reselect = repeatQueue.Enqueue(new(4, "current", 10, 10));
        if (!ReferenceEquals(activeAgain, reselect) || !staleSwitch.IsCompleted)
            throw new Exception("Returning to the active player did not discard a stale switch request");
        releaseAgain.TrySetResult();
        await activeAgain.WaitAsync(TimeSpan.FromSeconds(2));
        if (!repeatSent.SequenceEqual([4]))
            throw new Exception("A stale player switch opened after returning to the active player");
        Console.WriteLine($"Player detail queue PASSED: delayed response {latestStartedAt - firstStartedAt} ms; latest actor kept; repeated/stale requests coalesced.");
    }
}
