/*
 * Replays a pcapng capture through a PacketDecoder and writes one line per decoded message to a
 * text file. Run reads the file twice: the first pass scores each directional TCP flow by how many
 * timestamp-aligned marker sequences its payloads carry, and the second pass feeds the payloads of
 * scored flows, or of port 13328, to the decoder. TryTcp strips link, IP and TCP headers from each
 * packet. The caller's hooks are attached before any block is read.
 */
using System.IO;
using AionDropTracker.Services.Meter;

namespace AionDropTracker.Services.Packets;

// Replay a pcapng capture of the mmoServer client stream through the exact
// same PacketDecoder the live tracker uses, printing every decoded message
// plus its timestamp.
internal static class PcapngDump
{
    /// <summary>
    /// Returns the number of lines written, capped at int.MaxValue. configure runs on a fresh
    /// decoder before any handlers are attached, and frameSink runs after each frame is fed.
    /// </summary>
    internal static int Run(string capture, string output, Action<LogEvent>? eventSink = null,
        Action<byte, byte, byte[], string, DateTime>? decodedSink = null, bool skipIdentityForTest = false,
        Action<PacketDecoder>? configure = null, Action<PacketDecoder, DateTime>? frameSink = null)
    {
        using var writer = new StreamWriter(output, false, new System.Text.UTF8Encoding(false));
        var decoder = new PacketDecoder();
        configure?.Invoke(decoder);
        if (skipIdentityForTest) decoder.EnableReplayWithoutIdentityForTest();
        decoder.Event += what => eventSink?.Invoke(what);
        decoder.DecodedMessageObserved += (a, b, body, direction, when) => decodedSink?.Invoke(a, b, body, direction, when);
        long records = 0;
        // Attached after the decodedSink relay, so the caller's sink sees each message before its
        // line is written.
        decoder.DecodedMessageObserved += (a, b, body, direction, when) =>
        {
            records++;
            writer.WriteLine($"{when.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff} {direction} {a:X2} {b:X2} {Convert.ToHexString(body)}");
        };

        using var stream = new FileStream(capture, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var reader = new BinaryReader(stream);

        // pcapng blocks: type (u32) + total length (u32) + payload + trailing length
        // Within each section, remember each interface's link type and
        // timestamp units per second from its IDB options.
        // Besides the known port, detect Aion client flows structurally.
        var interfaceTps = new List<(ushort Link, double Tps)>();
        var portDepths = new Dictionary<string, int>();
        // Pass 0 only fills portDepths and feeds nothing. Pass 1 uses the finished counts, so a
        // flow that is detected late in the file still has its early frames decoded.
        for (int pass = 0; pass < 2; pass++)
        {
            stream.Position = 0;
            interfaceTps.Clear();
            // Twelve bytes is the smallest pcapng block: the type, the total length and the
            // trailing copy of the length.
            while (stream.Position + 12 <= stream.Length)
            {
                long blockStart = stream.Position;
                uint type = reader.ReadUInt32();
                uint len = reader.ReadUInt32();
                // A length below 12, above 64 MiB or past the end of the file ends the pass, so
                // nothing after a bad block is read. The message is printed only on pass 1.
                if (len < 12 || len > 64 * 1024 * 1024 || blockStart + len > stream.Length)
                {
                    if (pass == 1) Console.WriteLine($"Capture incomplete: block offset {blockStart}, declared {len} bytes, available {stream.Length - blockStart}");
                    break;
                }
                // The block is rebuilt with its type and length in front, so the offsets below
                // match the pcapng block layout. The copied body includes the trailing length
                // field.
                var block = new byte[len];
                BitConverter.GetBytes(type).CopyTo(block, 0);
                BitConverter.GetBytes(len).CopyTo(block, 4);
                Buffer.BlockCopy(reader.ReadBytes((int)len - 8), 0, block, 8, (int)len - 8);

                // A Section Header Block starts a new section whose interface numbers restart at
                // zero, so the earlier interfaces are dropped.
                if (type == 0x0A0D0D0A)
                {
                    interfaceTps.Clear();
                    continue;
                }
                if (type == 0x00000001 && block.Length >= 20)
                {
                    // In an Interface Description Block the link type is at offset 8 and the
                    // options start at offset 16. Without a timestamp-resolution option the
                    // default is microseconds, one million units per second.
                    ushort linkType = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(8, 2));
                    double tps = 1_000_000;
                    int doff = 16;
                    while (doff + 4 <= block.Length - 4)
                    {
                        ushort code = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(doff, 2));
                        ushort olen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(doff + 2, 2));
                        if (code == 9 && olen > 0)
                        {
                            byte v = block[doff + 4];
                            // When option 9 has its high bit clear the value is a power of ten,
                            // and when the bit is set it is a power of two. For example, 9 gives
                            // 1e9 units per second and 0x86 gives 64.
                            tps = (v & 0x80) == 0 ? Math.Pow(10, v) : Math.Pow(2, v & 0x7F);
                        }
                        if (code == 0) break; // no more options
                        doff += 4 + ((olen + 3) & ~3);
                    }
                    interfaceTps.Add((linkType, tps));
                }
                else if (type == 0x00000006 && block.Length >= 32)
                {
                    // An Enhanced Packet Block holds the interface id, the high and low timestamp
                    // words and the captured length, with packet data from offset 28. A packet
                    // that names an interface not yet described is skipped.
                    uint iface = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(8, 4));
                    if (iface < interfaceTps.Count)
                    {
                        ulong raw = ((ulong)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(12, 4)) << 32)
                            | System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(16, 4));
                        uint caplen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(20, 4));
                        if (caplen <= block.Length - 32)
                        {
                            // The raw units are divided by units per second: a raw value of
                            // 2_500_000 at the default resolution is 2.5 s after the Unix epoch.
                            var when = DateTime.UnixEpoch.AddSeconds(raw / interfaceTps[(int)iface].Tps);
                            if (TryTcp(block.AsSpan(28, (int)caplen), interfaceTps[(int)iface].Link, out string src, out ushort sp, out string dst, out ushort dp, out uint seq, out byte[] payload))
                            {
                                    string key = $"{src}:{sp}->{dst}:{dp}";
                                if (pass == 0)
                                {
                                    // First pass: per flow, count clock messages whose
                                    // epoch lies within 3 s of the frame's capture time.
                                    for (int skill = 0; skill + 11 <= payload.Length; skill++)
                                        if (payload[skill] == 0x0E && payload[skill + 1] == 0x00 && payload[skill + 2] == 0x36)
                                        {
                                            // The loop bound leaves room for the three marker
                                            // bytes and the eight-byte value. The value is read
                                            // little-endian and compared, as milliseconds, with
                                            // the frame's capture time.
                                            ulong epoch = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(skill + 3, 8));
                                            double frameMs = (when - DateTime.UnixEpoch).TotalMilliseconds;
                                            if (Math.Abs(epoch - frameMs) < 3000) portDepths[key] = portDepths.GetValueOrDefault(key) + 1;
                                        }
                                    continue;
                                }
                                // A flow with at least two aligned markers in pass 0 counts as a
                                // client stream whatever its ports are. Any other flow is decoded
                                // only if it uses port 13328.
                                bool aion = portDepths.GetValueOrDefault(key) >= 2;
                                if (!aion && sp != 13328 && dp != 13328) continue;
                                // Detected flows and traffic from port 13328 are labelled
                                // incoming. What remains, traffic to port 13328 only, is labelled
                                // outgoing.
                                decoder.Feed(src, sp, dst, dp, seq, payload, when, true, aion || sp == 13328 ? "incoming" : "outgoing", true);
                                frameSink?.Invoke(decoder, when);
                            }
                        }
                    }
                }
                // any other block type (name-resolution, ...): skip
            }
        }
        writer.Flush();
        return (int)Math.Min(records, int.MaxValue);
    }

    // Parse the link layer + IPv4/IPv6 + TCP just enough to extract a TCP payload.
    // Anything else (other link layers, fragments, non-TCP) is skipped silently.
    private static bool TryTcp(ReadOnlySpan<byte> packet, ushort link, out string src, out ushort sp, out string dst, out ushort dp, out uint seq, out byte[] payload)
    {
        // Every output is set first, so any false return leaves empty addresses, zero ports and an
        // empty payload.
        src = dst = ""; sp = dp = 0; seq = 0; payload = [];
        // The IP header offset depends on the link type: 14 for Ethernet (type 1), 4 for loopback
        // (type 0), and 0 for the raw-IP types 12 and 101.
        int ip = link == 1 ? 14 : link == 0 ? 4 : 0;
        if (link == 1 && packet.Length < 14) return false;
        if (link is not (0 or 1 or 12 or 101) || packet.Length <= ip) return false;
        int version = packet[ip] >> 4;
        int tcp;
        if (version == 4)
        {
            int ihl = (packet[ip] & 0x0F) * 4;
            if (ihl < 20 || packet.Length < ip + ihl || packet[ip + 9] != 6) return false;
            // A nonzero fragment offset marks a later fragment that carries no TCP header, so it
            // is rejected.
            if (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(ip + 6, 2)) is var fragment && (fragment & 0x1FFF) != 0) return false;
            src = new System.Net.IPAddress(packet.Slice(ip + 12, 4)).ToString(); dst = new System.Net.IPAddress(packet.Slice(ip + 16, 4)).ToString();
            tcp = ip + ihl;
            // Trim link-layer padding past the IP total length; a zero length is left untrimmed.
            int total = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(ip + 2, 2));
            // For example, a 60-byte Ethernet frame carrying a 40-byte IPv4 packet is cut to 54
            // bytes, so link padding never reaches the payload.
            if (total >= ihl && ip + total < packet.Length) packet = packet.Slice(0, ip + total);
        }
        else if (version == 6)
        {
            // The fixed 40-byte header must name TCP directly as its next header, so packets with
            // extension headers are rejected.
            if (packet.Length < ip + 40 || packet[ip + 6] != 6) return false;
            src = new System.Net.IPAddress(packet.Slice(ip + 8, 16)).ToString(); dst = new System.Net.IPAddress(packet.Slice(ip + 24, 16)).ToString();
            tcp = ip + 40;
            // Trim link-layer padding past the IPv6 payload length; a zero length is left untrimmed.
            int plen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(ip + 4, 2));
            if (plen > 0 && tcp + plen < packet.Length) packet = packet.Slice(0, tcp + plen);
        }
        else return false;
        if (packet.Length < tcp + 20) return false;
        sp = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(tcp, 2));
        dp = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(tcp + 2, 2));
        seq = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(tcp + 4, 4));
        int offset = (packet[tcp + 12] >> 4) * 4;
        if (offset < 20 || packet.Length < tcp + offset) return false;
        payload = packet.Slice(tcp + offset).ToArray();
        // Segments with no data, such as bare acknowledgements, return false and are never fed to
        // the decoder.
        return payload.Length > 0;
    }
}
