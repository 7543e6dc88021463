/*
 * Compares a damage meter built from a packet capture with a reference built from a Questlog JSONL
 * export, and also replays captures to print meter bodies or test a reset. Run decodes the
 * capture, through Decoded for JSONL or PcapngDump otherwise, and its local OnPacket buffers hits,
 * heals, a time span and party snapshots. It then reads the export line by line into a second
 * LocalMeter plus tables of owners, players, names, combat power, roster and boss casts. Both
 * sides are trimmed to their shared time window, summed per actor and target by Totals, and
 * printed as OK or BAD lines. The exit code is 0 only when no counted check differs.
 */
using AionDropTracker.Services.Packets;
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services.Meter;

/// <summary>
/// Reads a capture and a Questlog export into two meters and compares their totals.
/// </summary>
internal static class MeterCompare
{
    /// <summary>
    /// Checks damage, heals, combat power, the party and boss casts over the
    /// time both the capture and the Questlog export cover.
    /// </summary>
    internal static int Run(string capture, string questlog, bool fold = false)
    {
        // Both stay null until the capture branch creates them, which is why FoldedActor and the
        // party snapshot test for null.
        PacketDecoder? decoder = null;
        LocalDps? local = null;
        // Own hits and heals are only moved into this meter after the export is read, because the
        // window is not known until then; meanwhile they wait in myHits and myHealList.
        var ours = new LocalMeter(null, null);
        var myHits = new List<CombatHit>();
        var myHealList = new List<HealHit>();
        // The extremes make the first incoming message set both bounds; with no incoming message
        // first stays MaxValue, and the filter at the reference window then drops every export
        // event.
        var first = DateTime.MaxValue; var last = DateTime.MinValue; var seen = 0;
        var read = 0;
        // Sorted by key, so the summary line lists positions in ascending order.
        var positions = new SortedDictionary<byte, int>();
        // Snapshots are kept in capture order, so the later lookup by time finds the latest one at
        // or before a given moment.
        var partyAt = new List<(DateTime At, string[] Names)>();

        // Optionally folds each actor into its owner (OwnerOf), as the meter does.
        uint FoldedActor(uint actor) => fold && decoder?.OwnerOf(actor) is uint owner && owner != 0 ? owner : actor;

        // Receives every decoded message in capture order from either the JSONL or the pcapng
        // path.
        void OnPacket(byte a, byte b, byte[] body, string direction, DateTime at)
        {
            // Outgoing messages are ignored entirely, so they neither widen the time span nor add
            // hits.
            if (direction != "incoming") return;
            // The party snapshot is taken before the damage filter, for any incoming message whose
            // second byte is 0x97, whatever the first byte is.
            if (b == 0x97 && local != null) { partyAt.Add((at, local.PartyNames())); }
            // The span covers all incoming messages, not only damage ones.
            if (at < first) first = at;
            if (at > last) last = at;
            // Only messages with second byte 0x38 and first byte 4 or 5 go on; seen counts these
            // candidates.
            if (b != 0x38 || a is not (4 or 5)) return;
            seen++;
            // The readers take the whole message, so the two leading bytes are put back in front
            // of the body.
            byte[] message = [a, b, .. body];
            // A summoned creature's damage is filed under the creature on its own,
            // which hides it from per-person totals; the meter folds it back, and
            // so does this comparison, or every pet in the party would look missing.
            if (CombatPackets.TryReadHeal(message, at, out var heal) && !LocalMeter.SummonRefill(in heal, FoldedActor(heal.Actor)))
                myHealList.Add(heal with {
                    Actor = FoldedActor(heal.Actor)});
            // seen minus read in the summary shows how many candidates TryRead rejected.
            if (!CombatPackets.TryRead(message, at, out var hit)) return;
            read++;
            // A new position reads as 0 from GetValueOrDefault, so its first hit stores 1.
            positions[hit.Position] = positions.GetValueOrDefault(hit.Position) + 1;
            myHits.Add(hit with { Actor = FoldedActor(hit.Actor) });
        }

        // The extension alone picks the path: .jsonl is replayed here, anything else goes to the
        // pcapng reader.
        if (capture.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
        {
            decoder = new PacketDecoder();
            decoder.EnableReplayWithoutIdentityForTest();
            // When the export names no self line, the decoder runs without an identity, which the
            // call above allows.
            if (SelfOf(questlog) is { } self) { decoder.SetReplayIdentity(self.Entity, self.Name, 0u); }
            local = new LocalDps(decoder, new ClientNames(), null);
            // As in ReplayDecoded, the decoder sees each message first, then LocalDps, then
            // OnPacket.
            Decoded(capture, (a, b, body, direction, at) =>
            {
                decoder.DecodeMessageForTest([a, b, .. body], at, direction == "incoming");
                local.Feed(a, b, body, direction, at);
                OnPacket(a, b, body, direction, at);
            });
        }
        else
        {
            // The dump text goes to a temporary file; configure hands out the decoder PcapngDump
            // creates so FoldedActor and the LocalDps can use it, and OnPacket is the message
            // sink.
            PcapngDump.Run(capture, Path.Combine(Path.GetTempPath(), "meter-compare.dump.txt"),
                decodedSink: OnPacket, skipIdentityForTest: true,
                configure: d => { decoder = d; local = new LocalDps(d, new ClientNames(), null); });
        }

        // owners maps a spawned entity to its owner, and players holds every entity named by a
        // player line; the fold below returns 0 unless the owner is a known player.
        var owners = new Dictionary<uint, uint>();
        var players = new HashSet<uint>();
        var names = new Dictionary<uint, string>();
        var cp = new Dictionary<string, long>();
        string[]? questParty = null;
        var npcs = new Dictionary<uint, uint>();
        var bossCasts = new Dictionary<uint, int>();
        // The reference folds summons into their player owners, as the meter does.
        var theirs = new LocalMeter(fold ? new Func<uint, uint>(id => owners.TryGetValue(id, out var o) && players.Contains(o) ? o : 0) : null, null);
        // questFirst and questLast span only damage, damage-over-time and heal events; questStart
        // comes from the header's startedAt and questEnd is the latest at of any typed line.
        var questFirst = DateTime.MaxValue;
        var questLast = DateTime.MinValue;
        var questStart = DateTime.MinValue;
        var questEnd = DateTime.MinValue;
        // FileShare.ReadWrite lets the export be read while another process still has it open for
        // writing.
        using var reader = new StreamReader(new FileStream(questlog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            if (line.Length == 0) continue;
            // Each non-empty line must be one JSON object; a malformed line throws out of Run.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A line without type is a header, and only its startedAt is used.
            if (!root.TryGetProperty("type", out var type))
            {
                if (root.TryGetProperty("startedAt", out var started))
                {
                    questStart = DateTimeOffset.FromUnixTimeMilliseconds(started.GetInt64()).UtcDateTime;
                }
                continue;
            }
            if (root.TryGetProperty("at", out var stampElement))
            {
                var stamp = DateTimeOffset.FromUnixTimeMilliseconds(stampElement.GetInt64()).UtcDateTime;
                if (stamp > questEnd) { questEnd = stamp; }
            }
            // This span is measured before the capture window filter, so it covers every combat
            // event in the export.
            if (type.GetString() is "damage" or "damage-over-time" or "heal")
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds(root.GetProperty("at").GetInt64()).UtcDateTime;
                if (t < questFirst) questFirst = t;
                if (t > questLast) questLast = t;
            }
            if (type.GetString() == "player") players.Add(root.GetProperty("entity").GetUInt32());
            if (type.GetString() == "player" && root.TryGetProperty("name", out var name)) names[root.GetProperty("entity").GetUInt32()] = name.GetString()!;
            // Combat power is stored by name, so it is only recorded once an earlier player line
            // named the entity; later lines overwrite, so the last value wins.
            if (type.GetString() is "player" or "player-update" && root.TryGetProperty("combatPower", out var power) && root.TryGetProperty("entity", out var powerEntity) && names.TryGetValue(powerEntity.GetUInt32(), out var powerName)) cp[powerName] = power.GetInt64();
            if (type.GetString() == "roster")
            {
                // A roster line replaces the whole party and overwrites each member's combat
                // power.
                questParty = root.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("name").GetString()!).ToArray();
                foreach (var member in root.GetProperty("members").EnumerateArray()) cp[member.GetProperty("name").GetString()!] = member.GetProperty("combatPower").GetInt64();
            }
            // Only a JSON true counts; a missing flag, false or any other kind reads as false.
            bool Flag(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            // An empty party differs from null: it still takes part in the party check, whereas
            // null skips it.
            if (type.GetString() == "party-left") questParty = Array.Empty<string>();
            if (type.GetString() == "spawn" && root.TryGetProperty("npc", out var npc)) npcs[root.GetProperty("entity").GetUInt32()] = npc.GetUInt32();
            // Casts are counted only for entities whose earlier spawn line gave an npc id that
            // IsBossNpc accepts.
            if (type.GetString() == "cast" && npcs.TryGetValue(root.GetProperty("entity").GetUInt32(), out var cast) && LocalDps.IsBossNpc(cast)) { var entity = root.GetProperty("entity").GetUInt32(); bossCasts[entity] = bossCasts.GetValueOrDefault(entity) + 1; }
            if (type.GetString() == "spawn" && root.TryGetProperty("owner", out var owner)) owners[root.GetProperty("entity").GetUInt32()] = owner.GetUInt32();
            // Everything below handles only damage and heal events.
            if (type.GetString() is not ("damage" or "damage-over-time" or "heal")) continue;
            var at = DateTimeOffset.FromUnixTimeMilliseconds(root.GetProperty("at").GetInt64()).UtcDateTime;
            // Reference events outside the span of incoming capture messages are dropped.
            if (at < first || at > last) continue;
            if (type.GetString() == "heal")
            {
                theirs.AddHeal(new HealHit(at, root.GetProperty("target").GetUInt32(), root.GetProperty("actor").GetUInt32(), root.GetProperty("skill").GetUInt32(), root.GetProperty("amount").GetInt64()));
                continue;
            }
            // The position byte is 1 for back, 2 for front and 0 otherwise, with back winning when
            // both are set; hits defaults to 1.
            theirs.Add(new CombatHit(at, root.GetProperty("target").GetUInt32(), root.GetProperty("actor").GetUInt32(), root.GetProperty("skill").GetUInt32(), 0, root.GetProperty("damage").GetInt64(), type.GetString() == "damage-over-time", Flag("critical"), Flag("perfect"), Flag("hardHit"), root.TryGetProperty("hits", out var hits) ? hits.GetInt32() : 1, (byte)(Flag("back") ? 1 : Flag("front") ? 2 : 0), 0));
        }
        // The window is widened by 2 s on each side, but never starts before startedAt: questFirst
        // 10:00:05 with startedAt 10:00:04 gives 10:00:03, which is earlier, so the start becomes
        // 10:00:04.
        questFirst = questFirst.AddSeconds(-2) < questStart ? questStart : questFirst.AddSeconds(-2);
        questLast = questLast.AddSeconds(2);
        // Own hits are kept only inside the export's padded window, just as reference events were
        // limited to the capture span, so both sides cover the overlap.
        foreach (var hit in myHits) if (hit.At >= questFirst && hit.At <= questLast) ours.Add(hit);
        foreach (var heal in myHealList) if (heal.At >= questFirst && heal.At <= questLast) ours.AddHeal(heal);
        // first and last are narrowed to the same overlap for the printed window.
        if (questFirst > first) first = questFirst; if (questLast < last) last = questLast;
        Console.WriteLine($"Window {first:HH:mm:ss}-{last:HH:mm:ss} UTC; damage messages {seen}, hits read {read}, positions {string.Join(' ', positions.Select(p => $"{p.Key}:{p.Value}"))}");
        int differences = 0;
        var meter = Totals(ours);
        var reference = Totals(theirs);
        // The union lists pairs that only one side has; pairs ordered by reference damage, so
        // pairs missing from the reference sort with the zeros at the end.
        foreach (var key in meter.Keys.Union(reference.Keys).OrderByDescending(x => reference.GetValueOrDefault(x)?.Damage ?? 0))
        {
            var mine = meter.GetValueOrDefault(key) ?? new HitStats();
            var want = reference.GetValueOrDefault(key) ?? new HitStats();
            // A pair passes only if every counter matches exactly; the skill lines below are
            // informational and never add to differences.
            var same = mine.Damage == want.Damage && mine.Hits == want.Hits && mine.Ticks == want.Ticks && mine.Crits == want.Crits && mine.Perfects == want.Perfects && mine.Hards == want.Hards && mine.Backs == want.Backs && mine.Fronts == want.Fronts;
            if (!same) differences++;
            Console.WriteLine($"{(same ? "OK " : "BAD")} actor {key.Actor} -> target {key.Target}: damage {mine.Damage} / {want.Damage}, hits {mine.Hits} / {want.Hits}, dot {mine.Ticks} / {want.Ticks}, crit {mine.Crits} / {want.Crits}, perfect {mine.Perfects} / {want.Perfects}, hard {mine.Hards} / {want.Hards}, back {mine.Backs} / {want.Backs}, front {mine.Fronts} / {want.Fronts}");
            foreach (var skill in mine.Skills.Keys.Union(want.Skills.Keys))
            {
                var a = mine.Skills.GetValueOrDefault(skill) ?? new HitStats();
                var b = want.Skills.GetValueOrDefault(skill) ?? new HitStats();
                // A skill is printed when its damage is off by more than 2% of the reference, with
                // a floor of 1, or its hit count differs.
                if (!Near(a.Damage, b.Damage, 0.02) || a.Hits != b.Hits) Console.WriteLine($"      skill {skill}: {a.Damage} / {b.Damage}, hits {a.Hits} / {b.Hits}, dot {a.Ticks} / {b.Ticks}");
            }
        }
        // Heals are summed per actor over all targets; a heal mismatch prints WARN and is not
        // counted as a difference.
        var healMeter = ours.Heals.GroupBy(x => x.Actor).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        foreach (var expected in theirs.Heals.GroupBy(x => x.Actor).OrderByDescending(g => g.Sum(x => x.Amount)))
        {
            var amount = expected.Sum(x => x.Amount); var got = healMeter.GetValueOrDefault(expected.Key);
            Console.WriteLine($"{(Near(got, amount, 0.01) ? "OK  " : "WARN")} heal actor {expected.Key}: {got} / {amount}");
        }
        // The combat power, party and boss checks need a LocalDps, which exists only after one of
        // the capture branches created it.
        if (local != null)
        {
            var meterCp = local.CpByName();
            // Every name with combat power in the export is checked; a name the meter lacks
            // compares as 0.
            foreach (var (name, power) in cp.OrderBy(x => x.Key)) { var same = meterCp.GetValueOrDefault(name) == power; if (!same) differences++; Console.WriteLine($"{(same ? "OK " : "BAD")} cp {name}: {meterCp.GetValueOrDefault(name)} / {power}"); }
            // The party is whoever the roster says now, which is the latest
            // snapshot at or before the end of fights the export covers: a
            // later one can list members whose damage no fight contains.
            var effectiveParty = partyAt.LastOrDefault(x => x.At <= questEnd).Names;
            // With no snapshot at or before questEnd, Names is null and the meter party counts as
            // empty.
            var meterNamed = effectiveParty?.OrderBy(x => x).ToArray() ?? Array.Empty<string>();
            // A missing roster passes; otherwise both lists are sorted, so member order does not
            // matter.
            var partyOk = questParty == null || meterNamed.SequenceEqual(questParty.Order());
            if (!partyOk) differences++;
            Console.WriteLine($"{(partyOk ? "OK " : "BAD")} party [{string.Join(", ", meterNamed)}] / {(questParty == null ? "no roster in the Questlog log" : $"[{string.Join(", ", questParty.Order())}]")}");
            var meterBosses = local.BossCastCounts();
            // Only bosses seen casting in the export are checked; extra entities in the meter are
            // ignored.
            foreach (var (entity, casts) in bossCasts)
            {
                var same = meterBosses.GetValueOrDefault(entity) == casts;
                if (!same) differences++;
                Console.WriteLine($"{(same ? "OK " : "BAD")} boss {entity} casts {meterBosses.GetValueOrDefault(entity)} / {casts}");
            }
        }
        Console.WriteLine(differences == 0 ? "Meter compare PASSED" : $"Meter compare FAILED: {differences} checks differ");
        // 0 when every counted check matched, 1 otherwise.
        return differences == 0 ? 0 : 1;
    }

    /// <summary>
    /// Feeds every message of a capture to a decoder and a meter, in the order
    /// the proxy does, and returns both. DBAION2_REPLAY_SELF names the own
    /// character as id:name; DBAION2_REPLAY_HISTORY is handed to the meter.
    /// </summary>
    internal static System.ValueTuple<PacketDecoder, LocalDps> ReplayDecoded(string file)
    {
        var decoder = new PacketDecoder();
        decoder.EnableReplayWithoutIdentityForTest();
        // The value must split on ':' into exactly two parts with a numeric id; anything else
        // leaves the decoder without an identity.
        var self = System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_SELF")?.Split(':');
        if (self is { Length: 2 } && uint.TryParse(self[0], out var entity)) decoder.SetReplayIdentity(entity, self[1], 0u);
        var local = new LocalDps(decoder, new ClientNames(), System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_HISTORY"))
            { PacketClock = true };
        Decoded(file, (a, b, body, direction, at) =>
        {
            decoder.DecodeMessageForTest([a, b, .. body], at, direction == "incoming");
            local.Feed(a, b, body, direction, at);
        });
        return (decoder, local);
    }

    /// <summary>
    /// Replays a capture, resets the meter halfway through and checks that the
    /// history kept at the reset survives and that new fights with damage follow.
    /// Messages reach the PacketDecoder before LocalDps, as in the proxy.
    /// </summary>
    internal static int ResetTest(string file)
    {
        // First only counts the messages; the count decides where to reset.
        var total = 0;
        var fed = 0;
        var hits = 0;
        // The file is read twice: this first pass only counts messages.
        Decoded(file, (a, b, c, d, e) => total++);
        var decoder = new PacketDecoder();
        decoder.EnableReplayWithoutIdentityForTest();
        var local = new LocalDps(decoder, new ClientNames(), null) { PacketClock = true };
        double[] before = Array.Empty<double>();
        Decoded(file, (a, b, body, direction, at) =>
        {
            // The reset happens before the message with zero-based index total / 2; for 7 messages
            // that is the fourth. An empty file never reaches it, so hits stays 0 and the test
            // fails.
            if (fed++ == total / 2)
            {
                local.Reset(null);
                // Taken right after Reset, these record which fights the history kept.
                before = Fights().Select(f => f.StartedAt).ToArray();
                hits = Fights().Count;
            }
            decoder.DecodeMessageForTest([a, b, .. body], at, direction == "incoming");
            local.Feed(a, b, body, direction, at);
        });
        var history = Fights();
        // Reads the meter's history route as JSON with case-insensitive property names.
        List<DpsFight> Fights() => JsonSerializer.Deserialize<List<DpsFight>>(local.Body("/v1/history?limit=500"),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // New fights are those whose StartedAt was not among the kept ones, so a new fight sharing
        // a start time with a kept fight counts as kept.
        var fights = history.Where(f => !before.Contains(f.StartedAt)).ToArray();
        Console.WriteLine($"Messages {total}, kept at the reset {hits}, after it {fights.Length} new, damage {fights.Sum(f => f.TotalDamage):N0}");
        // Fails when nothing was kept, no new fight followed, any new fight has no damage, or the
        // history holds fewer fights than kept plus new.
        return hits <= 0 || fights.Length == 0 || !fights.All(f => f.TotalDamage > 0) ||
            history.Count < hits + fights.Length ? 1 : 0;
    }

    /// <summary>
    /// Shows the meter HTTP body the application would serve for every route,
    /// plus anything DBAION2_REPLAY_ROUTES adds, after the decoded own identity.
    /// </summary>
    internal static int Replay(string capture)
    {
        LocalDps? local = null;
        PacketDecoder? decoder = null;
        if (capture.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
        {
            (decoder, local) = ReplayDecoded(capture);
        }
        else
        {
            // The replay decoder is created inside Run; keep a handle on it.
            PcapngDump.Run(capture, Path.Combine(Path.GetTempPath(), "meter-replay.dump.txt"),
                decodedSink: null, skipIdentityForTest: System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_IDENTITY") != "1",
                configure: d => { decoder = d; local = new LocalDps(d, new ClientNames(), System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_HISTORY")); });
        }
        Console.WriteLine($"own id {decoder!.OwnId} {decoder.OwnName}");
        // Without DBAION2_REPLAY_PLAYER, the player routes use the decoded own id.
        var player = System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_PLAYER") ?? decoder.OwnId.ToString();
        var routes = new List<string> {
            "v1/health", "v1/party", "v1/pvp", "v1/state", "v1/targets", "v1/history",
            $"v1/players/{player}?fight=current", $"v1/players/{player}/skills?fight=current", $"v1/players/{player}/buffs?fight=current",
            "v1/fights/current/buffs", "v1/fights/current/deaths", $"v1/fights/current/timeline?player={player}",
        };
        // Extra routes are separated by spaces; empty entries are dropped.
        routes.AddRange((System.Environment.GetEnvironmentVariable("DBAION2_REPLAY_ROUTES") ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        foreach (var route in routes.ToArray())
        {
            Console.WriteLine(route + ": " + local!.Body(route));
        }
        return 0;
    }

    // -------------------------------------------------------
    // Packets and reference feeds
    // -------------------------------------------------------

    /// <summary>
    /// Reads a JSONL capture and hands on each message as its first two bytes,
    /// the rest of the message, its direction and its time.
    /// </summary>
    private static void Decoded(string file, Action<byte, byte, byte[], string, DateTime> sink)
    {
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            if (line.Length == 0)
            {
                continue;
            }
            using var doc = JsonDocument.Parse(line);
            var hex = doc.RootElement.GetProperty("hex").GetString()!;
            // Messages shorter than two bytes are skipped; exactly two bytes gives an empty body.
            var data = Convert.FromHexString(hex);
            if (data.Length < 2)
            {
                continue;
            }
            sink(data[0], data[1], data[2..], doc.RootElement.GetProperty("direction").GetString()!,
                doc.RootElement.GetProperty("utc").GetDateTime().ToUniversalTime());
        }
    }

    /// <summary>
    /// The decoder rejects every message until it knows who we are, so a
    /// replay names the character in the export first.
    /// </summary>
    private static (uint Entity, string Name)? SelfOf(string questlog)
    {
        using var reader = new StreamReader(new FileStream(questlog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            // A plain substring test avoids parsing every line; only the exact text "self":true
            // without spaces matches, and the first line that also has entity and name wins.
            if (!line.Contains("\"self\":true"))
            {
                continue;
            }
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("entity", out var id) && doc.RootElement.TryGetProperty("name", out var name))
            {
                return (id.GetUInt32(), name.GetString()!);
            }
        }
        return null;
    }

    // -------------------------------------------------------
    // Meters and comparison
    // -------------------------------------------------------

    private static Dictionary<(uint Actor, uint Target), HitStats> Totals(LocalMeter meter)
    {
        // Each fight contributes to the entry for its actor and target, so repeated fights on the
        // same target add up; per skill only damage, hits and ticks are summed.
        var total = new Dictionary<(uint, uint), HitStats>();
        foreach (var fight in meter.All())
        {
            foreach (var (actor, stats) in fight.Actors)
            {
                if (!total.TryGetValue((actor, fight.Target), out var agg))
                {
                    total[(actor, fight.Target)] = agg = new HitStats();
                }
                agg.Damage += stats.Damage; agg.Hits += stats.Hits; agg.Ticks += stats.Ticks;
                agg.Crits += stats.Crits; agg.Perfects += stats.Perfects; agg.Hards += stats.Hards; agg.Backs += stats.Backs; agg.Fronts += stats.Fronts;
                foreach (var (skill, skillStats) in stats.Skills)
                {
                    if (!agg.Skills.TryGetValue(skill, out var skillTotal))
                    {
                        agg.Skills[skill] = skillTotal = new HitStats();
                    }
                    skillTotal.Damage += skillStats.Damage; skillTotal.Hits += skillStats.Hits; skillTotal.Ticks += skillStats.Ticks;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// The tolerance is relative to b with a floor of 1: b = 1000 at 0.02 allows 20, so 985 passes;
    /// b = 10 allows only 1.
    /// </summary>
    private static bool Near(long a, long b, double tolerance) => Math.Abs(a - b) <= Math.Max(1, Math.Abs(b) * tolerance);
}
