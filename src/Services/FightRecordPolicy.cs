/*
 * Decides whether a fight counts toward records. The local player or party must have dealt damage
 * or healing. The target must have a usable name and pass one gate: pinned, a training dummy,
 * flagged as boss, elite or named, or listed by NPC id in an embedded JSON resource. Once a target
 * qualifies, a kill qualifies at any length, dummies need DummySeconds, and other fights need a
 * minimum duration plus TryMinDamage total damage. SelfTest checks these rules on synthetic states
 * and also asserts record trust, fight header selection and pet pickup expiry.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace AionDropTracker.Services;

static class FightRecordPolicy
{
    /// <summary>
    /// Dummy fights need at least this many seconds whatever minimum the caller passes, since a
    /// dummy is never killed.
    /// </summary>
    internal const int DummySeconds = 20;
    /// <summary>
    /// FightRecords.Trusted treats saved kill times below this many seconds as unreliable and
    /// replaces them with double.MaxValue.
    /// </summary>
    internal const int RecordSeconds = 10;
    /// <summary>
    /// Damage a non-kill fight must reach: at 40% HP with minimum 15, a 16-second fight with
    /// 150,000 damage qualifies, while the test state's own damage total does not.
    /// </summary>
    internal const long TryMinDamage = 100_000;
    /// <summary>
    /// Built on first use only, keeping root property names whose "grade" equals one of the two
    /// listed values; long.Parse throws on a non-numeric key. Eligible reaches it only after the
    /// pinned, dummy and flag checks all fail, so it may never be loaded.
    /// </summary>
    static readonly Lazy<HashSet<long>> EliteIds = new(() =>
    {
        using var s = typeof(FightRecordPolicy).Assembly.GetManifestResourceStream("AionDropTracker.pet-npcs.json")!;
        using var doc = JsonDocument.Parse(s);
        return doc.RootElement.EnumerateObject()
            .Where(p => p.Value.TryGetProperty("grade", out var g) &&
                g.GetString() is "Элитный" or "Героический")
            .Select(p => long.Parse(p.Name))
            .ToHashSet();
    });

    /// <summary>
    /// A null InParty counts as not in the party; only the local player or InParty exactly true
    /// counts as own.
    /// </summary>
    internal static bool HasOwnOrPartyDamage(DpsState state) =>
        state.Players.Any(p => (p.IsSelf || p.InParty == true) && p.Damage > 0);

    /// <summary>
    /// Rejects blank names, two localized placeholder names, names starting with "NPC " in any
    /// case, and names ClientNames.Internal flags, such as "N_Invisible_01" in the self test.
    /// </summary>
    internal static bool KnownTarget(string? name) => !string.IsNullOrWhiteSpace(name) &&
        name != Lang.L("dpsUnknownTarget") && name != Lang.L("cs043") &&
        !name.StartsWith("NPC ", StringComparison.OrdinalIgnoreCase) && !ClientNames.Internal(name);

    /// <summary>
    /// The localized list is semicolon-separated; empty entries are skipped so a trailing semicolon
    /// cannot match every name, and each word is a case-insensitive substring test.
    /// </summary>
    internal static bool Dummy(string? name) => name is not null && Lang.L("fhDummyWords").Split(';').Any(w =>
        w.Length > 0 && name.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// HpPct is a percentage, so 0.5 means half a percent left; a null target or HpPct gives false,
    /// and a dummy never counts as killed even at 0.
    /// </summary>
    internal static bool Killed(DpsState state) =>
        state.Target?.HpPct is <= 0.5 && !Dummy(state.Target.Name);

    internal static bool Eligible(DpsState state, int minimumSeconds = 15)
    {
        // Healing counts as own involvement too, so a party healer who deals no damage can still
        // qualify a fight.
        var own = HasOwnOrPartyDamage(state) || state.Players.Any(p => (p.IsSelf || p.InParty == true) && p.HealTotal > 0);
        var boss = own && KnownTarget(state.Target?.Name);
        // The target must pass one of these gates before duration or damage matter; the NPC-id
        // lookup is evaluated last.
        if (!boss || !(state.Pinned || Dummy(state.Target?.Name) ||
            state.Target?.IsBoss == true || state.Target?.IsElite == true || state.Target?.IsNamed == true ||
            state.Target?.NpcId is { } npcId && EliteIds.Value.Contains(npcId)))
            return false;
        // A kill qualifies whatever its length or damage, e.g. 8 seconds at 0% HP.
        if (Killed(state)) return true;
        // Dummies skip the damage threshold and ignore minimumSeconds, so 16 seconds fails and 30
        // passes.
        if (Dummy(state.Target?.Name)) return state.DurationSec >= DummySeconds;
        // The caller's minimum is clamped to 1..600, so 0 becomes 1 and 900 becomes 600.
        return state.DurationSec >= Math.Clamp(minimumSeconds, 1, 600) && state.TotalDamage >= TryMinDamage;
    }

    internal static void SelfTest()
    {
        var self = new DpsPlayer(1, "Self", 13, "Ranger", true, false, 100, 10, 1, 1, null, 100, null, null, 0, 0, 0, null, null, null, null, null, false, null);
        var state = new DpsState("test", true, null, 30, new DpsTarget("Boss", 1, true, 0, null, false, false, null, null), 100, [self], null, false, null, null);
        var healer = self with { Damage = 0, Dps = 0, HealTotal = 500 };

        if (!Eligible(state with { DurationSec = 8 }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        // Players is replaced in the copy, so this case has one healer who deals no damage.
        var own = state with { Players = [healer] };
        if (!Eligible(own, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { DurationSec = 8, Target = state.Target! with { HpPct = 40 } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { DurationSec = 5, Target = state.Target! with { Name = Lang.L("sampleTrainingDummy"), IsBoss = false } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { DurationSec = 16, Target = state.Target! with { Name = Lang.L("sampleTrainingDummy"), IsBoss = false } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { DurationSec = 30, Target = state.Target! with { HpPct = 40 } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (!Eligible(state with { DurationSec = 16, TotalDamage = 150000, Target = state.Target! with { HpPct = 40 } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        // A client-internal target name blocks eligibility even with IsBoss set.
        if (Eligible(state with { Target = state.Target! with { Name = "M_Summon_Kashapa_01_V01_" } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (!ClientNames.Internal("N_Invisible_01") || ClientNames.Internal("Despot") || ClientNames.Internal("Bakarma")) throw new Exception("Fight attribution / record eligibility failed");
        if (!Eligible(state, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { DurationSec = 3, Target = state.Target! with { HpPct = 40 } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        // Dropping IsBoss with no other gate rejects an otherwise qualifying kill.
        if (Eligible(state with { Target = state.Target! with { IsBoss = false } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        own = state with { Players = [self with { IsSelf = false, InParty = false }] };
        if (HasOwnOrPartyDamage(own)) throw new Exception("Fight attribution / record eligibility failed");
        if (Eligible(state with { Target = state.Target! with { Name = Lang.L("dpsUnknownTarget") } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (!Eligible(state with { Pinned = true, Target = state.Target! with { IsBoss = false } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        if (!Eligible(state with { Target = state.Target! with { IsBoss = false, IsElite = true } }, 15)) throw new Exception("Fight attribution / record eligibility failed");
        own = state with { Players = [self with { IsSelf = false, InParty = true }] };
        if (!HasOwnOrPartyDamage(own)) throw new Exception("Fight attribution / record eligibility failed");
        if (!Eligible(state with { DurationSec = 30, Target = state.Target! with { Name = Lang.L("sampleTrainingDummy"), IsBoss = false } }, 15)) throw new Exception("Fight attribution / record eligibility failed");

        // Trusted must reset Bakarma's 4-second kill to double.MaxValue while keeping its DPS,
        // keep Fren's 223 seconds, and leave the dummy entry alone; Build must drop a 5-second
        // fight entirely.
        Dictionary<string, BossRecord> bests = FightRecords.Trusted(new()
        {
            ["Bakarma"] = new(4, 90_000, []),
            ["Fren"] = new(223, 500, []),
            ["Dummy"] = new(double.MaxValue, 700, [])
        });
        if (FightRecords.Build([(new("short", 0, 5, "Bakarma", true, 900_000, 180_000, .5, null), null)]).Count is not 0 ||
            bests["Bakarma"] is not { KillSeconds: double.MaxValue, OwnDps: 90_000 } ||
            bests["Fren"].KillSeconds is not 223 || bests["Dummy"].OwnDps is not 700)
            throw new Exception("A short fight must not top the records");

        // Placeholder or self targets must yield no fight header, while a named target comes back
        // unchanged.
        if (OverlayWindow.SelectFightTarget(Lang.L("dpsUnknownTarget"), "NPC 7001", "Self") is not null ||
            OverlayWindow.SelectFightTarget("Self", Lang.L("cs043"), "Self") is not null ||
            OverlayWindow.SelectFightTarget("Named Boss", null, "Self") != "Named Boss")
            throw new Exception("Unknown or self targets must not create a visible fight header");

        // A pickup stays shown for just under the window: 4.99 seconds after shows, exactly 5 does
        // not.
        DateTime since = DateTime.UtcNow;
        if (!PetKnowledge.ShowRecent(since, since.AddSeconds(4.99), 5) ||
            PetKnowledge.ShowRecent(since, since.AddSeconds(5), 5))
            throw new Exception("Pet pickup expiry failed");
    }
}
