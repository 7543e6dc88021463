/*
 * Keeps one shared DPS snapshot built by polling the DPS service for health and then state.
 * SetIdentity and Invalidate advance a generation counter and clear the snapshot. PollAsync
 * records the generation and identity before its awaits, and Publish stores the result only if
 * both still match, so a response begun before a clear or identity change is dropped. A poll that
 * overlaps one already running returns at once. ValidateState filters the state before it is
 * published, and SelfTest checks these rules.
 */
using System.Threading;

namespace AionDropTracker.Services;

/// <summary>
/// Generation and IdentityKey record what the poll started under; State is null when capture was
/// not "ok", the poll threw, or validation rejected it.
/// </summary>
internal sealed record DpsViewSnapshot(
    long Generation,
    DateTimeOffset ObservedAt,
    DpsHealth Health,
    DpsState? State,
    string IdentityKey);

internal sealed record DpsBossCast(
    double OffsetMs,
    long SkillCode,
    string? Name = null,
    long? SourceId = null);

// One process-wide DPS projection. The generation deliberately advances before
// a capture/identity/server change, so service responses requested before the
// transition cannot publish after Clear.
internal sealed class DpsSnapshotCoordinator
{
    /// <summary>
    /// Guards _generation, _identityKey and _current; _polling is handled with Interlocked and
    /// Volatile instead.
    /// </summary>
    private readonly object _gate = new();
    private readonly DpsService _service;
    /// <summary>
    /// Optional lookup from NPC id to display name, used only to fill in unknown target names.
    /// </summary>
    private readonly Func<int, string?>? _npcName;
    private long _generation;
    /// <summary>
    /// Set to 1 while a poll is in flight.
    /// </summary>
    private int _polling;
    /// <summary>
    /// Holds "server|NAME" once SetIdentity runs.
    /// </summary>
    private string _identityKey = "";
    private DpsViewSnapshot? _current;

    public DpsSnapshotCoordinator(DpsService service, Func<int, string?>? npcName = null)
    {
        _service = service;
        _npcName = npcName;
    }

    internal DpsViewSnapshot? Current
    {
        get { lock (_gate) return _current; }
    }

    private long Generation { get { lock (_gate) return _generation; } }
    private string IdentityKey { get { lock (_gate) return _identityKey; } }

    internal void SetIdentity(string name, int server)
    {
        // Example: name " self " on server 33 gives "33|SELF"; a null name gives "33|".
        var key = $"{server}|{(name ?? "").Trim().ToUpperInvariant()}";
        lock (_gate)
        {
            // An unchanged key keeps the generation and current snapshot, so repeating the call
            // discards nothing.
            if (string.Equals(key, _identityKey, StringComparison.Ordinal)) return;
            _identityKey = key;
            _generation++;
            _current = null;
        }
    }

    internal void Invalidate()
    {
        lock (_gate)
        {
            _generation++;
            _current = null;
        }
    }

    internal async Task PollAsync()
    {
        // A concurrent call is dropped, not queued.
        if (Interlocked.Exchange(ref _polling, 1) != 0) return;
        long generation;
        string identity;
        // Captured before any await so Publish can detect a clear or identity change that happens
        // while waiting.
        lock (_gate) { generation = _generation; identity = _identityKey; }
        try
        {
            var health = await _service.Health().ConfigureAwait(false);
            // State is fetched only when capture reports "ok".
            DpsState? state = health.Capture == "ok"
                ? await _service.State().ConfigureAwait(false) : null;
            state = ValidateState(state, _npcName);
            Publish(generation, identity, new DpsViewSnapshot(
                generation, DateTimeOffset.UtcNow, health, state, identity));
        }
        catch
        {
            // Any failure in either call publishes this placeholder, still subject to the same
            // generation check.
            var unavailable = new DpsHealth(null, "unavailable", null, false, null, null);
            Publish(generation, identity, new DpsViewSnapshot(
                generation, DateTimeOffset.UtcNow, unavailable, null, identity));
        }
        finally { Volatile.Write(ref _polling, 0); }
    }

    private bool Publish(long generation, string identity, DpsViewSnapshot snapshot)
    {
        lock (_gate)
        {
            // A stale generation or identity means the snapshot is discarded and the caller gets
            // false.
            if (_generation != generation ||
                !string.Equals(_identityKey, identity, StringComparison.Ordinal)) return false;
            _current = snapshot;
            return true;
        }
    }

    private static DpsState? ValidateState(DpsState? state, Func<int, string?>? npcName)
    {
        if (state == null) return null;
        // An active fight with no target, or failing the own/party damage check, yields no state
        // at all.
        if (state.Active && (state.Target == null || !FightRecordPolicy.HasOwnOrPartyDamage(state)))
            return null;
        var target = state.Target;
        if (target == null) return state;
        // The clamp keeps the int cast in range; a null lookup result keeps the existing name.
        if (!FightRecordPolicy.KnownTarget(target.Name) && target.NpcId is > 0)
            target = target with
            {
                Name = npcName?.Invoke((int)Math.Clamp(target.NpcId.Value, 0, int.MaxValue)) ?? target.Name,
            };
        // A target is kept only with a known name or a positive NPC id.
        return FightRecordPolicy.KnownTarget(target.Name) || target.NpcId is > 0
            ? state with { Target = target }
            : null;
    }

    internal static void SelfTest()
    {
        // A null service is fine because SelfTest never polls.
        var coordinator = new DpsSnapshotCoordinator(null!);
        coordinator.SetIdentity("Self", 33);
        var own = new DpsState(
            "fight-one", true, null, 5,
            new DpsTarget("Target", 1, false, null, null, false, false, null, null), 10,
            new[]
            {
                new DpsPlayer(1, "Self", 1, "Gladiator", true, false,
                    10, 2, 1, 1, null, 10, null, null, 0, 0, 0, null, null, null, null, null,
                    false, null),
            },
            null, false, null, null);
        var nearbyOnly = own with
        {
            Players = new[] { own.Players[0] with { IsSelf = false, InParty = false } },
            FightId = "nearby-only",
        };
        if (ValidateState(own, null)?.FightId != "fight-one" ||
            ValidateState(nearbyOnly, null) != null)
            throw new Exception("Coordinator accepted nearby-only damage or rejected own damage");
        var generation = coordinator.Generation;
        var identity = coordinator.IdentityKey;
        var snapshot = new DpsViewSnapshot(generation, DateTimeOffset.UtcNow,
            new DpsHealth("test", "ok", null, true, null, null), own, identity);
        if (!coordinator.Publish(generation, identity, snapshot) ||
            !ReferenceEquals(coordinator.Current, snapshot))
            throw new Exception("Coordinator did not publish the shared immutable live snapshot");
        var liveOverlayEnvelope = coordinator.Current;
        var liveOverlayRun = coordinator.Current;
        if (!ReferenceEquals(liveOverlayEnvelope, liveOverlayRun))
            throw new Exception("DPS views do not share one snapshot instance");
        // After this, publishing with the old generation must fail.
        coordinator.Invalidate();
        // A poll that began before Clear completes afterwards and must lose.
        if (coordinator.Current != null ||
            coordinator.Publish(generation, identity,
                snapshot with { State = own with { FightId = "old-response" } }))
            throw new Exception("Late service response crossed the clear generation");
        // Server 33 to 34 changes the key, which must clear the snapshot and accept the new
        // generation.
        coordinator.SetIdentity("Self", 34);
        if (coordinator.Current != null)
            throw new Exception("Identity/server change retained the previous snapshot");
        var newGeneration = coordinator.Generation;
        var newIdentity = coordinator.IdentityKey;
        var serverTwo = own with
        {
            FightId = "fight-two",
            TotalDamage = 1,
            Players = new[] { own.Players[0] with { Damage = 1, Dps = 1 } },
        };
        if (!coordinator.Publish(newGeneration, newIdentity,
                snapshot with { Generation = newGeneration, IdentityKey = newIdentity,
                    State = serverTwo }) ||
            coordinator.Current?.State?.FightId != "fight-two")
            throw new Exception("New fight after identity/server change was not accepted");
    }
}
