/*
 * Replays a fixed capture through PcapngDump.Run, tallies the decoded messages by their two type
 * bytes, and throws unless every tally and the time span match the expected values. It then checks
 * that a default CharacterResources holds no values and that its screenshot sample holds known
 * ones.
 */
using System.IO;

namespace AionDropTracker.Services.Packets;

internal static class TicketsCaptureSelfTest
{
    internal static void Run()
    {
        // The capture path resolves against the current working directory, while the dump is
        // written beside the executable.
        string capture = Path.GetFullPath(".captures/tickets-2026-10-07.pcapng");
        string output = Path.Combine(AppContext.BaseDirectory, "tickets-selftest.dump.txt");
        var clocks = 0; var damage = 0; var inventory = 0; var aether = 0;
        DateTime first = DateTime.MaxValue, last = DateTime.MinValue;
        int count = PcapngDump.Run(capture, output, decodedSink: (a, b, body, direction, when) =>
        {
            // Any message labelled outgoing fails the test, since only detected client flows and
            // traffic from port 13328 are labelled incoming.
            if (direction != "incoming") throw new Exception("Unconfirmed proxy/TLS stream accepted");
            first = when < first ? when : first; last = when > last ? when : last;
            if (a == 0x00 && b == 0x36 && body.Length == 8) clocks++;
            if (a == 0x04 && b == 0x38) damage++;
            if ((a is 0x11 or 0x1B) && b == 0x56) inventory++;
            if (a == 0x0C && b == 0x61) aether++;
        });
        // Every count must match exactly and the span from first to last message must stay within
        // 17 seconds. The exception reports all the tallies.
        if (count != 1089 || clocks != 323 || damage != 62 || inventory != 0 || aether != 0 || last - first > TimeSpan.FromSeconds(17))
            throw new Exception($"Ticket capture regression: records={count}, clocks={clocks}, damage={damage}, inventory={inventory}, aether={aether}, duration={last - first}");

        var empty = new CharacterResources();
        if (empty.HasValues || empty.ShugoKeys != null || empty.CompletionScrolls != null || empty.AetherExtra != null) throw new Exception("Unknown ticket/bonus fields must not become zero or sample values");
        var sample = CharacterResources.ScreenshotSample();
        if (sample.ShugoKeys?.Display != "17/21" || !sample.Dungeons.Any(d => d.DungeonId == 101 && d.Count.Current == 14) || sample.CompletionScrolls != 16) throw new Exception("Resource display fixture failed");
        Console.WriteLine($"Tickets capture self-test PASSED: {count} messages, {clocks} aligned clocks, {damage} damage packets; resource schemas unconfirmed ({first.ToLocalTime():HH:mm:ss.fff}–{last.ToLocalTime():HH:mm:ss.fff})");
    }
}
