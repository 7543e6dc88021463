/*
 * Writes diagnostics about incoming frames that may carry resource values to a rotating text log.
 * Packet filters frames, keeps per-opcode counts that it writes as a summary every 30 seconds, and
 * logs either a candidate line or the result of ContentsResourceReader.TryRead. All state is
 * guarded by Gate, and Write takes the same reentrant lock, so Packet can call it while holding
 * Gate. SelfTest sends output to TestPath and resets the shared state afterwards.
 */
using System.Globalization;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

internal static class ResourceDiagnostics
{
    static readonly object Gate = new();
    /// <summary>
    /// Byte pattern of the id 60_000_001 in the machine's byte order, searched for anywhere in a
    /// frame.
    /// </summary>
    static readonly byte[] AetherBytes = BitConverter.GetBytes(60_000_001);
    static readonly Dictionary<ushort, int> Counts = [];
    /// <summary>
    /// Time the next traffic summary is due; it starts at default, so the first counted frame
    /// writes one at once.
    /// </summary>
    static DateTime _summaryAt;
    /// <summary>
    /// Candidate and frame lines share one cap of 3,000, reset only by SelfTest.
    /// </summary>
    static int _details;
    internal static string? TestPath;

    internal static void Packet(ReadOnlySpan<byte> frame, DateTime when, bool incoming, uint ownId,
        int server)
    {
        // Outgoing frames, frames under three bytes, and smoke runs without a test path log
        // nothing.
        if (!incoming || frame.Length < 3 || (App.Smoke && TestPath is null)) return;
        try
        {
            var exact = frame[1] == 97 && frame[0] is 11 or 12;
            var aetherAt = frame.Length <= 8192 ? frame.IndexOf(AetherBytes) : -1;
            // A frame continues if its first two bytes are 11 or 12 then 97 (exact), if its second
            // byte is 97 whatever the first, or if the id pattern occurs; frames over 8,192 bytes
            // are not searched.
            if (!exact && frame[1] != 97 && aetherAt < 0) return;
            lock (Gate)
            {
                var op = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(frame);
                Counts[op] = Counts.GetValueOrDefault(op) + 1;
                // The summary includes the current frame; counting then restarts and the next
                // summary falls 30 seconds after this frame's time.
                if (when.ToUniversalTime() >= _summaryAt)
                {
                    Write($"traffic utc={when.ToUniversalTime():O} " +
                        string.Join(" ", Counts.OrderBy(x => x.Key).Select(x => $"{x.Key:X4}={x.Value}")));
                    Counts.Clear();
                    _summaryAt = when.ToUniversalTime().AddSeconds(30);
                }
                if (!exact)
                {
                    if (_details++ < 3_000)
                        Write($"candidate utc={when.ToUniversalTime():O} opcode={op:X4} " +
                            $"size={frame.Length} aether-id-offset={aetherAt} own={ownId} server={server}");
                    return;
                }
                // Only exact frames reach the reader; on failure entries stay empty, delta prints
                // "unknown" and why holds the rejection reason.
                var ok = ContentsResourceReader.TryRead(
                    frame, new DateTimeOffset(when.ToUniversalTime()), out var r, out var why);
                var entries = ok ? string.Join(";", r.Entries.Select(x =>
                    $"id={x.Id},base={Number(x.Base)},bonus={Number(x.Bonus)}")) : "";
                if (_details++ < 3_000)
                    Write($"frame utc={when.ToUniversalTime():O} opcode={op:X4} size={frame.Length} " +
                        $"accepted={ok} reason={why} own={ownId} server={server} delta={(ok ? Number(r.Delta) : "unknown")} {entries}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Null prints as "unknown", so a missing base or bonus is not mistaken for zero.
    /// </summary>
    internal static string Number(uint? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "unknown";

    internal static void Write(string text)
    {
        if (App.Smoke && TestPath is null) return;
        try
        {
            lock (Gate)
            {
                var path = TestPath ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "AlroDor", "resources.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // At 2,097,152 bytes (2 MiB) the log moves to a ".1" file, replacing any older
                // one, so at most two files exist.
                if (File.Exists(path) && new FileInfo(path).Length >= 2_097_152)
                    File.Move(path, path + ".1", true);
                // Line breaks become spaces so each entry stays on one line.
                File.AppendAllText(path,
                    $"{DateTimeOffset.UtcNow:O} {text.Replace('\r', ' ').Replace('\n', ' ')}\n");
            }
        }
        catch { }
    }
    internal static void SelfTest()
    {
        var temp = Path.Combine(Path.GetTempPath(), "TeamMate-resource-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var log = Path.Combine(temp, "resources.log");
        try
        {
            TestPath = log;
            Packet(Convert.FromHexString("0C610008018793032801"), DateTime.UtcNow, true, 1, 1510);
            Packet([12, 097, 2], DateTime.UtcNow, true, 1, 1510);
            var text = File.ReadAllText(log);
            if (!text.Contains("base=0,bonus=40") || !text.Contains("accepted=False") ||
                text.Contains("hex="))
                throw new Exception("Resource diagnostics lost partial values/rejection reason or dumped arbitrary data");
            var before = new FileInfo(log).Length;
            Packet(Convert.FromHexString("0C610008018793032801"), DateTime.UtcNow, false, 1, 1510);
            if (new FileInfo(log).Length != before) throw new Exception("Outgoing resource frame was logged");
            var partial = new CharacterResources { AetherExtra = 40 };
            if (partial.AetherDisplay(null) != "—(+40)/840")
                throw new Exception("Partial Aether display fabricated a base balance or hid a known bonus");
            var full = new CharacterResources { AetherBase = 135, AetherExtra = 40 };
            if (full.AetherDisplay(175) != "135(+40)/840")
                throw new Exception("Complete Aether display did not preserve base and bonus");
            // The parent of this path is a file, so CreateDirectory throws inside Write and the
            // swallowed error must not escape Packet.
            TestPath = Path.Combine(temp, "missing-as-file", "resources.log");
            File.WriteAllText(Path.Combine(temp, "missing-as-file"), "test");
            // A non-fatal logger failure must be swallowed.
            Packet([12, 097, 2], DateTime.UtcNow, true, 1, 1510);
        }
        finally
        {
            TestPath = null;
            lock (Gate) { Counts.Clear(); _summaryAt = default; _details = 0; }
            foreach (var f in Directory.EnumerateFiles(temp)) File.Delete(f);
            Directory.Delete(temp);
        }
    }
}
