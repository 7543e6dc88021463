/*
 * Reads a packet capture offline through a PacketDecoder and keeps, from its own damage events,
 * the fight with the most damage against a target whose name passes FightRecordPolicy.KnownTarget.
 * That fight is stored as meter DTOs, and Body serves them as JSON for the matching API paths.
 * Per-target and per-skill totals build up in nested Hits accumulators while the capture is
 * decoded. NearbySelfTest decodes selected messages from a capture and checks that none of them
 * adds own damage.
 */
using System.IO;
using System.Text.Json;
using AionDropTracker.Services.Meter;

namespace AionDropTracker.Services.Packets;

/// <summary>
/// Replays a real client capture through <see cref="PacketDecoder"/>, then serves the highest-damage
/// own combat against a known NPC through the same DPS/detail/skill DTOs shown by the meter. It is
/// strictly offline: no UI capture, process scanning, network client, or driver callback.
/// </summary>
internal sealed class CombatReplay
{
    internal DpsState State { get; private set; } = null!;
    internal DpsPlayerDetail Detail { get; private set; } = null!;
    internal DpsSkill[] Skills { get; private set; } = Array.Empty<DpsSkill>();
    internal int OwnHits { get; private set; }
    internal int NearbyHits { get; private set; }
    internal int Records { get; private set; }

    internal static CombatReplay Load(string capture)
    {
        var replay = new CombatReplay();
        // Accumulators keyed by target id. Each accumulator also holds per-skill accumulators for
        // that target.
        var targets = new Dictionary<uint, Hits>();
        var names = new ClientNames();
        // Damage of the fight currently published. A fight only replaces it when its damage is
        // strictly greater.
        long best = 0;
        replay.Records = PcapngDump.Run(capture, Path.Combine(AppContext.BaseDirectory,
            "combat-replay.dump.txt"), null, null, false, decoder => decoder.DamageObserved +=
            (target, actor, amount, skill, when, own) =>
            {
                // Damage marked as not own is only counted. It never reaches a target accumulator,
                // so it cannot become the replayed fight.
                if (!own) { replay.NearbyHits++; return; }
                replay.OwnHits++;
                if (!targets.TryGetValue(target, out var hits)) targets[target] = hits = new Hits();
                hits.Add(amount, when);
                if (!hits.Skills.TryGetValue(skill, out var part)) hits.Skills[skill] = part = new Hits();
                part.Add(amount, when);
                var npc = decoder.NpcIdOf(target);
                string? targetName = npc == 0 ? null : names.NpcName((int)npc);
                // Duration is at least one second, which avoids dividing by zero. A single hit
                // gives 0 s, which becomes 1, so DPS equals that hit's damage.
                double seconds = Math.Max(1, (hits.Last - hits.First).TotalSeconds);
                string cls = LocalDps.ClassOfJob(decoder.OwnJob);
                // This is checked after every own hit, so the leading fight's DTOs are rebuilt
                // each time it grows. A bigger fight on an unnamed target never displaces a
                // smaller named one.
                if (hits.Damage > best && FightRecordPolicy.KnownTarget(targetName))
                {
                    best = hits.Damage;
                    replay.State = new DpsState("replay", true,
                        new DateTimeOffset(hits.First).ToUnixTimeSeconds(), seconds,
                        new DpsTarget(targetName!, npc, false, null, null,
                            false, false, null),
                        hits.Damage, new[] { new DpsPlayer((long)decoder.OwnId, decoder.OwnName,
                            null, cls, true, false, hits.Damage,
                            hits.Damage / seconds, 1, hits.Count, null,
                            hits.Max, null, null, 0, 0, 0, null, null) }, target, false);
                    replay.Detail = new DpsPlayerDetail((long)decoder.OwnId,
                        decoder.OwnName, null, cls, true, hits.Damage, hits.Damage / seconds,
                        seconds, hits.Count, null, null, null, null, null, null, null, null, 0,
                        0, 0, null, null);
                    // Share is the skill's damage over the fight's total, for example 300 of 1200
                    // gives 0.25. The last argument is average damage per hit. Skills are sorted
                    // by damage, highest first.
                    replay.Skills = [.. hits.Skills.Select(pair =>
                    {
                        var skill = AssistData.Of(pair.Key);
                        return new DpsSkill((long)pair.Key,
                            skill?.Name ?? SkillNames.ClientSkillName(pair.Key) ?? $"#{pair.Key}",
                            pair.Value.Damage, pair.Value.Count, null, pair.Value.Max,
                            (double)pair.Value.Damage / hits.Damage, skill?.Icon,
                            null, null, null, null, null, null, null, null, null,
                            (double)pair.Value.Damage / pair.Value.Count);
                    }).OrderByDescending(static s => s.Damage)];
                }
            });
        // Load fails rather than returning a replay with no state or no skills. The message
        // carries the counters for diagnosis.
        if (replay.State is null || replay.Skills.Length == 0)
            throw new InvalidDataException("No identified own fight with a known NPC in replay: " + capture +
                $"; packets={replay.Records}, own={replay.OwnHits}, nearby={replay.NearbyHits}");
        Console.WriteLine($"Real combat replay: {Path.GetFileName(capture)}, packets={replay.Records}, own hits={replay.OwnHits}, nearby hits={replay.NearbyHits}, target={replay.State.Target?.Name}, damage={best}, skills={replay.Skills.Length}");
        return replay;
    }

    /// <summary>
    /// Maps request paths to JSON built from the stored fight, and returns null for any other path.
    /// Player paths only match the own id. The targets row falls back to id 1 when State has no
    /// target id.
    /// </summary>
    internal string? Body(string path) => path switch
    {
        "/v1/state" or "/v1/history/replay" => JsonSerializer.Serialize(State, Json),
        "/v1/targets" => JsonSerializer.Serialize(new[] { new DpsTargetRow(
            State.TargetId ?? 1, State.Target, false, true, State.DurationSec,
            State.TotalDamage, State.TotalDamage, null, null) }, Json),
        "/v1/history" => "[]",
        _ when path == $"/v1/players/{Detail.Id}" => JsonSerializer.Serialize(Detail, Json),
        _ when path == $"/v1/players/{Detail.Id}/skills" => JsonSerializer.Serialize(Skills, Json),
        _ when path == $"/v1/players/{Detail.Id}/buffs" => "{\"player\":[],\"boss\":[]}",
        _ => null,
    };

    private sealed class Hits
    {
        /// <summary>
        /// First is set only on the first Add. Last moves on every call.
        /// </summary>
        internal DateTime First, Last;
        internal long Damage, Count, Max;
        internal Dictionary<uint, Hits> Skills = new();
        internal void Add(uint amount, DateTime when)
        {
            // Only the First assignment depends on the if, and the other statements run on every
            // call. Max keeps the largest single amount.
            if (Count == 0) First = when; Last = when; Damage += amount; Count++; Max = Math.Max(Max, amount);
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Deterministic regression: the exported capture contains nearby player damage, and none may enter the local fight.</summary>
    internal static void NearbySelfTest()
    {
        var decoder = new PacketDecoder();
        // Fixes the own identity before decoding, so own-versus-nearby classification does not
        // depend on a live client.
        decoder.SetReplayIdentity(999_999, "Self", 13);
        var packets = new List<(byte[] Body, DateTime At)>();
        int damage = PcapngDump.Run(Path.GetFullPath(".captures/tickets-2026-10-07.pcapng"), Path.Combine(AppContext.BaseDirectory,
            "nearby-replay.dump.txt"), null, (kind, message, body, direction, at) =>
        {
            // Keeps only the bodies of incoming messages that match this message and kind filter,
            // with their timestamps.
            if (direction == "incoming" && message == 0x38 && kind is 4 or 5) packets.Add((body, at));
        }, true);
        // An empty run would pass the own-damage check trivially, so it is rejected first.
        if (damage == 0 || packets.Count == 0) throw new Exception("Nearby replay is empty");
        foreach (var packet in packets) decoder.DecodeMessageForTest(packet.Body, null, true);
        // Any own damage after decoding means some nearby damage was attributed to the local
        // player.
        if (decoder.Combat(DateTime.UtcNow).OwnDamage != 0) throw new Exception("Nearby player started own fight");
        Console.WriteLine($"Nearby player replay PASSED: {packets.Count} captured damage messages, own damage=0");
    }
}
