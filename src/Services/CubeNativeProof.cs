namespace AionDropTracker.Services;

/// <summary>Binds the code-cache survey to network identity and fresh local arrival, then follows native camera identity.</summary>
internal sealed class CubeNativeProof
{
    private bool _approved;
    private ulong _actor;
    private ulong _camera;
    private float _stamp;
    private long _startedMs;
    private long _advancedMs;
    private CubeNativePosition.Identity? _identity;
    private DateTimeOffset _lastFix;
    internal string Reason { get; private set; } = "no-sample";

    /// <summary>
    /// OwnId must be non-zero and the name non-empty and ordinally equal. A server of zero or less
    /// on either side acts as a wildcard.
    /// </summary>
    internal static bool Same(CubeNativePosition.Identity? a, CubeNativePosition.Identity? b) =>
        a != null && b != null && a.OwnId != 0 && a.OwnId == b.OwnId
        && a.Name.Length > 0 && string.Equals(a.Name, b.Name, StringComparison.Ordinal)
        && (a.Server <= 0 || b.Server <= 0 || a.Server == b.Server);

    // Like Same, but both identities must carry the same known, non-zero server.
    internal static bool SameKnownServer(CubeNativePosition.Identity? a,
        CubeNativePosition.Identity? b) => Same(a, b) && a!.Server > 0 && b!.Server > 0;

    internal void Reset()
    { _approved = false; _actor = _camera = 0; _identity = null; _lastFix = default; _stamp = 0;
        _startedMs = _advancedMs = 0; Reason = "no-sample"; }

    /// <summary>
    /// Clears all history, so the next sample starts a new sequence as the first baseline.
    /// </summary>
    private bool Reject(string reason) { Reset(); Reason = reason; return false; }

    internal bool Accept(CubeNativePosition.Position at, CubeNativePosition.NetworkFix? fix,
        CubeNativePosition.Identity identity, ulong actor, ulong camera, float stamp,
        long nowMs, DateTimeOffset now, bool trusted = false)
    {
        // Only fully known identities with a known server can begin or continue a proof.
        if (!float.IsFinite(stamp) || stamp <= 0 || actor == 0 || camera == 0
            || identity == null || identity.OwnId == 0 || identity.Name.Length == 0 || identity.Server <= 0)
        { return Reject("invalid-camera-or-identity"); }
        // A variant/death/teleport restart must not inherit stale network or
        // stamp history. Keep the exact same behaviour for unrelated samples.
        if (_actor != 0 && (!SameKnownServer(_identity, identity)
            || _actor != actor || _camera != camera || stamp < _stamp))
        { Reset(); }
        bool freshNetwork = CubeNativePosition.FreshFix(fix, now) && SameKnownServer(fix!.Character, identity);
        // Each fix is checked once, by its timestamp. Repeated or older fixes don't rerun the
        // position match.
        if (freshNetwork && fix!.At > _lastFix)
        {
            // A fresh snapshot is authoritative even while accepted. If this characterised code
            // cache now describes a different origin/scale, drop it immediately; otherwise a
            // long-lived process could stay pinned across transition variants, deaths, relogs or
            // platform movement until an unrelated pipe, tab or character event happened.
            if (!CubeNativePosition.MatchesFix(at, fix, now)) { return Reject("fresh-network-position-mismatch"); }
            _lastFix = fix.At;
        }
        // Approval needs a fresh, matching fix unless trusted. The first sample sets the baseline,
        // then the stamp must advance and at least 200 ms must pass.
        if (!_approved)
        {
            if (!freshNetwork && !trusted)
            { return Reject(!SameKnownServer(fix?.Character, identity)
                ? "network-identity-mismatch" : "no-fresh-network-position"); }
            if (freshNetwork && !CubeNativePosition.MatchesFix(at, fix, now))
            { return Reject("network-position-mismatch"); }
            if (_actor == 0)
            { _actor = actor; _camera = camera; _identity = identity; _stamp = stamp; _startedMs = _advancedMs = nowMs;
                Reason = "waiting-consecutive-camera-sample"; return false; }
            // Example: the stamp is stuck at 10 from 0 to 900 ms. 900 - 0 > 500, so the proof is
            // dropped.
            if (stamp <= _stamp && nowMs - _advancedMs > 500) { return Reject("camera-cache-stopped"); }
            if (nowMs - _startedMs < 200 || stamp <= _stamp)
            { Reason = "waiting-advancing-camera-cache"; return false; }
            _approved = true;
        }
        // Recording the advance before the stall check means an advancing sample always passes. A
        // stall over 500 ms after approval rejects.
        if (stamp > _stamp) { _stamp = stamp; _advancedMs = nowMs; }
        if (nowMs - _advancedMs > 500) { return Reject("camera-cache-stopped"); }
        _identity = identity;
        Reason = "approved";
        return true;
    }

    internal static void SelfTest()
    {
        var identity = new CubeNativePosition.Identity(71, "Player", 1510);
        var now = DateTimeOffset.UtcNow;
        var fix = new CubeNativePosition.NetworkFix(100, 200, 300, now, identity);
        var live = new CubeNativePosition.Position(100, 200, 190, 0);
        var proof = new CubeNativeProof();
        // Baseline at 0 ms, still waiting at 199 ms despite an advancing stamp, approved at
        // exactly 200 ms.
        if (proof.Accept(live, fix, identity, 1, 2, 10, 0, now)
            || proof.Accept(live, fix, identity, 1, 2, 10.1f, 199, now.AddMilliseconds(199))
            || !proof.Accept(live, fix, identity, 1, 2, 10.2f, 200, now.AddMilliseconds(200)))
        { throw new Exception("Discovered layout did not receive the confirming camera sample at 200ms"); }
        proof.Reset();
        if (proof.Accept(live, fix, identity, 1, 2, 10, 0, now)
            || !proof.Accept(live, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250))
            || proof.Accept(live, fix, identity, 1, 2, 10.2f, 900, now.AddMilliseconds(900)))
        { throw new Exception("Native proof did not require live consecutive samples or reject stopped camera cache"); }
        proof.Reset();
        proof.Accept(live, fix, identity, 1, 2, 10, 0, now);
        if (!proof.Accept(live, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250)))
        { throw new Exception("Preliminary native proof did not approve before fresh network anchor"); }
        // Network teleport packets are gameplay events, not a per-frame requirement. Once approved,
        // a verified live, strictly advancing camera cache remains usable after the packet expires.
        if (!proof.Accept(live with { X = 2100, Y = -1400, Z = 800 }, null, identity, 1, 2, 14, 4000, now.AddSeconds(4))
            || !proof.Accept(live with { X = 5000, Y = -2400, Z = 1100 }, fix, identity, 1, 2, 30, 20000, now.AddSeconds(20)))
        { throw new Exception("Approved live native tracking stopped when the teleport packet expired"); }
        proof.Reset();
        proof.Accept(live, fix, identity, 1, 2, 10, 0, now);
        // The mismatching sample resets the proof, so the 250 ms sample is only a new baseline.
        if (proof.Accept(live with { X = 20000 }, fix, identity, 1, 2, 10.1f, 100, now.AddMilliseconds(100))
            || proof.Accept(live, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250)))
        { throw new Exception("Rejected sample did not break native proof sequence"); }
        proof.Reset();
        proof.Accept(live, fix, identity, 1, 2, 10, 0, now);
        if (!proof.Accept(live, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250))
            || proof.Accept(live, fix, identity with { OwnId = 72 }, 1, 2, 10.3f, 350, now.AddMilliseconds(350)))
        { throw new Exception("Native proof crossed network identities"); }
        // Mixed old/new evidence from a teleport: the anchor is newer than the stamp being
        // validated. That must fail closed and start a new sequence instead of accepting a cached
        // camera belonging to the previous location.
        proof.Reset();
        proof.Accept(live, fix, identity, 1, 2, 10, 0, now);
        proof.Accept(live, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250));
        // A fix newer than the last one checked is matched again even after approval, and a 20000
        // offset rejects.
        if (proof.Accept(live, fix with { X = 20000, At = now.AddMilliseconds(300) }, identity, 1, 2, 10.3f, 350, now.AddMilliseconds(350)))
        { throw new Exception("Fresh teleport fix left prior native position approved"); }
        proof.Reset();
        // First a 4 s old fix, then a different server and an unknown fix server; none may start a
        // proof.
        if (proof.Accept(live, fix, identity, 1, 2, 10, 4000, now.AddSeconds(4))
            || proof.Accept(live, fix with { Character = identity with { Server = 1511 } }, identity, 1, 2, 10, 0, now)
            || proof.Accept(live, fix with { Character = identity with { Server = 0 } }, identity, 1, 2, 10, 0, now)
            || SameKnownServer(identity, fix.Character with { Server = 0 })
            || SameKnownServer(fix.Character with { Server = 0 }, identity))
        { throw new Exception("Stale fix or another server was allowed to approve native position"); }
        proof.Reset();
        if (proof.Accept(live, null, identity, 1, 2, 10, 0, now)
            || proof.Accept(live, null, identity, 1, 2, 10.1f, 100, now.AddMilliseconds(100)))
        { throw new Exception("Untrusted layout approved without an own arrival"); }
        proof.Reset();
        // A trusted layout still requires an advancing camera cache, but no own-arrival network proof.
        if (proof.Accept(live, null, identity, 1, 2, 10, 0, now, true)
            || !proof.Accept(live, null, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250), true))
        { throw new Exception("Trusted layout still waited for a teleport"); }
        proof.Reset();
        proof.Accept(live, null, identity, 1, 2, 10, 0, now, true);
        if (proof.Accept(live, null, identity, 1, 2, 10, 900, now.AddMilliseconds(900), true))
        { throw new Exception("Trusted layout approved a stopped camera cache"); }
        proof.Reset();
        proof.Accept(live, fix, identity, 1, 2, 10, 0, now, true);
        if (proof.Accept(live with { X = 20000 }, fix, identity, 1, 2, 10.2f, 250, now.AddMilliseconds(250), true))
        { throw new Exception("Trusted layout ignored a fresh mismatching arrival"); }
        Console.WriteLine("Native proof PASSED: live cache, identity/server binding, original fix age, rejected sample, teleport reset, trusted layout");
    }
}

/// <summary>
/// Unconfirmed candidates may require rediscovery while preserving the global one-second search cadence.
/// Their scans already cost only a limited startup burst, so no global backoff is needed.
/// </summary>
internal sealed class CubeNativeCandidateRecovery
{
    private long? _firstFailure;
    internal void Reset() => _firstFailure = null;

    /// <summary>
    /// Returns true when rediscovery should run, after a supporting fault has persisted 2000 ms
    /// since it was first seen.
    /// </summary>
    internal bool Reject(string reason, long nowMs)
    {
        // These mean the anchor or identity is absent, so they clear the timer instead of
        // counting.
        if (reason is "no-fresh-network-position" or "network-identity-mismatch"
            or "invalid-camera-or-identity")
        { Reset(); return false; }
        // These apply to every unconfirmed candidate after a new arrival or identity.
        // Sustain only those supporting faults; ordinary cache/network loads retry normally.
        if (reason is not ("field-read-failed" or "network-position-mismatch"
            or "fresh-network-position-mismatch" or "camera-cache-stopped")) { return false; }
        // Keeps the earliest failure; waiting reasons leave it untouched. So failures at 0 and
        // 2000 with a wait between still trigger.
        _firstFailure ??= nowMs;
        return nowMs - _firstFailure >= 2000;
    }

    internal static void SelfTest()
    {
        var recovery = new CubeNativeCandidateRecovery();
        if (recovery.Reject("field-read-failed", 0) || recovery.Reject("field-read-failed", 1999)
            || !recovery.Reject("field-read-failed", 2000))
        { throw new Exception("Unconfirmed candidate recovery did not wait for sustained failure"); }
        // A stopped stamp is the common confirming sample; the next sample must be evaluated
        // without first waiting through another rediscovery delay.
        recovery.Reset();
        recovery.Reject("camera-cache-stopped", 0);
        if (recovery.Reject("waiting-consecutive-camera-sample", 1000)
            || !recovery.Reject("camera-cache-stopped", 2000))
        { throw new Exception("Repeated stopped camera candidates remained pinned forever"); }
        recovery.Reset();
        recovery.Reject("network-position-mismatch", 0);
        // Missing fields or networking are neutral; whichever candidate is seen next is retried.
        if (recovery.Reject("no-fresh-network-position", 2100) || recovery.Reject("network-position-mismatch", 2200))
        { throw new Exception("Absent anchor triggered unnecessary rediscovery"); }
        // Neutral loading of an unrelated process must not create a hidden one-second rediscovery loop.
        recovery.Reset();
        for (int i = 0; i < 100; i++)
        { if (recovery.Reject("waiting-advancing-camera-cache", i * 1000)
                || recovery.Reject("network-identity-mismatch", i * 1000))
            { throw new Exception("Normal confirmation or identity loading caused a rescan loop"); } }
        Console.WriteLine("Unconfirmed candidate recovery PASSED: sustained fields/cache/mismatch failure, neutral confirmation, missing anchor and reset");
    }
}
