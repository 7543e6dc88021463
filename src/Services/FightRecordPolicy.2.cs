/*
 * Decides whether a DPS fight may be kept as a record. The self player or a party member must have
 * dealt damage, and the target must have a real name. The fight must also be long enough and
 * against a notable target; training dummies only need 3 seconds. SelfTest checks these rules plus
 * an overlay-header check and a pet-pickup check, and it throws on the first mismatch.
 */
namespace AionDropTracker.Services;

internal static class FightRecordPolicy
{
    /// <summary>
    /// Holds the NPC ids whose grade in the embedded NPC table is one of two listed grade strings.
    /// The table is parsed once, on first use.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.HashSet<long>> EliteIds = new(() =>
    {
        using var stream = typeof(FightRecordPolicy).Assembly.GetManifestResourceStream("AionDropTracker.pet-npcs.json")!;
        using var doc = System.Text.Json.JsonDocument.Parse(stream);
        return doc.RootElement.EnumerateObject().Where(p => p.Value.TryGetProperty("grade", out var grade) && grade.GetString() is "Элитный" or "Героический").Select(p => long.Parse(p.Name)).ToHashSet();
    });
    internal static bool HasOwnOrPartyDamage(DpsState state) => state.Players.Any(p => (p.IsSelf || p.InParty == true) && p.Damage > 0);
    /// <summary>
    /// Rejects blank names, the two localized placeholder names and any name starting with "NPC ".
    /// </summary>
    internal static bool KnownTarget(string? name) => !string.IsNullOrWhiteSpace(name) && name != Lang.L("dpsUnknownTarget") && name != Lang.L("cs043") && !name.StartsWith("NPC ", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The localized word list is split on ';' and empty words are ignored. A name containing any
    /// of the words, ignoring case, counts as a dummy.
    /// </summary>
    internal static bool Dummy(string? name) => name is not null && Lang.L("fhDummyWords").Split(';').Any(w => w.Length > 0 && name.Contains(w, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Non-dummy targets need the minimum duration, clamped to 1..600 seconds with a default of 20.
    /// They must also be pinned, flagged as boss, elite or named, or listed in the NPC table.
    /// </summary>
    internal static bool Eligible(DpsState state, int minimumSeconds = 20) => HasOwnOrPartyDamage(state) && KnownTarget(state.Target?.Name) && (Dummy(state.Target?.Name) ? state.DurationSec >= 3 : state.DurationSec >= Math.Clamp(minimumSeconds, 1, 600) && (state.Pinned || state.Target?.IsBoss == true || state.Target?.IsElite == true || state.Target?.IsNamed == true || state.Target?.NpcId is long id && EliteIds.Value.Contains(id)));
    internal static void SelfTest()
    {
        var tuna = new DpsPlayer(1, "Self", 13, "Ranger", true, false, 100, 10, 1, 1, null, 100, null, null, 0);
        var state = new DpsState("test", true, null, 30, new("Boss", 1, true, 0, null), 100, [tuna]);
        // A 30-second boss fight with self damage must pass. Cutting it to 3 seconds, dropping the
        // boss flag or using the unknown-target name must fail. Pinning, the elite flag, party
        // damage and a 3-second dummy fight must each pass.
        if (!Eligible(state) || Eligible(state with { DurationSec = 3 }) || Eligible(state with { Target = state.Target with { IsBoss = false } }) || HasOwnOrPartyDamage(state with { Players = [tuna with { IsSelf = false, InParty = false }] }) || Eligible(state with { Target = state.Target with { Name = Lang.L("dpsUnknownTarget") } }) || !Eligible(state with { Pinned = true, Target = state.Target with { IsBoss = false } }) || !Eligible(state with { Target = state.Target with { IsBoss = false, IsElite = true } }) || !HasOwnOrPartyDamage(state with { Players = [tuna with { IsSelf = false, InParty = true }] }) || !Eligible(state with { DurationSec = 3, Target = state.Target with { Name = Lang.L("sampleTrainingDummy"), IsBoss = false } })) throw new("Fight attribution / record eligibility failed");
        if (OverlayWindow.SelectFightTarget(Lang.L("dpsUnknownTarget"), "NPC 7001", "Self") is not null || OverlayWindow.SelectFightTarget("Self", Lang.L("cs043"), "Self") is not null || OverlayWindow.SelectFightTarget("Named Boss", null, "Self") != "Named Boss") throw new("Unknown or self targets must not create a visible fight header");
        var t = DateTime.UtcNow;
        // The pet pickup display must still show at 4.99 seconds and stop at exactly 5.
        if (!PetKnowledge.ShowRecent(t, t.AddSeconds(4.99)) || PetKnowledge.ShowRecent(t, t.AddSeconds(5))) throw new("Pet pickup expiry failed");
    }
}
