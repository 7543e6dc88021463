/*
 * Runs a self-check of the packet decoder and gathering radar by feeding hand-built frames through
 * a shared Context and asserting counters after each step. The first phase uses one decoder and
 * checks that a resource is counted with cube detection off, and that outgoing traffic and a
 * second host add nothing. It also checks that a throwing observer leaves cube counting intact.
 * The second phase uses a fresh decoder and radar to check that a name message arriving later on
 * another host keeps one arrival and the counted resource. Any failed check throws.
 */
using System.Text;

namespace AionDropTracker.Services;

internal static class GatheringProtocolCheck
{
    internal static void SelfTest()
    {
        var context = new Context();
        var catalog = new GatheringCatalog();
        var radar = new GatheringRadar(catalog);
        context.decoder = new Packets.PacketDecoder { CubeDetectionEnabled = false };
        context.decoder.EnableReplayWithoutIdentityForTest();
        context.decoder.WorldMessageObserved += radar.Observe;
        context.cubes = 0;
        context.decoder.CubeObserved += _ => context.cubes++;
        context.now = DateTime.UtcNow;
        context.sequence = 1;
        // Each scenario opens its flow with this ten-byte message before the messages under test.
        context.Send(new byte[] { 0, 54, 0, 0, 0, 0, 0, 0, 0, 0 });
        context.Send(Resource(1550021, 1));
        if (radar.Count != 1 || context.cubes != 0) throw new Exception("Resource depends on cube enable flag");
        context.Send(Resource(1550022, 2), "outgoing");
        if (radar.Count != 1) throw new Exception("Outgoing resource accepted");
        context.Send(new byte[] { 0, 54, 0, 0, 0, 0, 0, 0, 0, 0 }, host: "192.0.2.3", advance: false);
        var sequence = context.sequence;
        context.sequence += 11;
        context.Send(Resource(1550022, 2), host: "192.0.2.3", advance: false);
        context.sequence = sequence;
        if (radar.Count != 1) throw new Exception("Inactive game flow accepted");
        context.decoder.CubeDetectionEnabled = true;
        // This handler throws on every world message, so the check below shows that cube parsing
        // still completes and the cube is counted.
        context.decoder.WorldMessageObserved += (_, _, _) => throw new Exception("Broken isolated observer");
        context.Send(Resource(1200036, 3));
        if (context.cubes != 1 || radar.Count != 1) throw new Exception("New observer changed cube decoder behavior");
        context.decoder = new Packets.PacketDecoder { CubeDetectionEnabled = false };
        radar = new GatheringRadar(catalog);
        context.decoder.WorldMessageObserved += radar.Observe;
        context.decoder.WorldArrived += radar.BeginWorld;
        context.arrivals = 0;
        context.decoder.OwnArrived += (_, _, _) => context.arrivals++;
        context.sequence = 1;
        var resourceReceivedAt = context.now;
        context.Send(new byte[] { 0, 54, 0, 0, 0, 0, 0, 0, 0, 0 }, host: "192.0.2.1");
        var bind = new byte[31];
        bind[0] = 0x2a; bind[1] = 56; bind[2] = 7;
        // The three floats occupy offsets 19, 23 and 27, filling the 31-byte message exactly.
        BitConverter.GetBytes(100f).CopyTo(bind, 19);
        BitConverter.GetBytes(200f).CopyTo(bind, 23);
        BitConverter.GetBytes(300f).CopyTo(bind, 27);
        context.Send(bind, host: "192.0.2.1");
        // The clock steps one and then two seconds past the start, so the resource and the name
        // message carry later timestamps.
        context.now = resourceReceivedAt.AddSeconds(1);
        context.Send(Resource(1550021, 1), host: "192.0.2.1");
        context.now = resourceReceivedAt.AddSeconds(2);
        context.Send(new byte[] { 0, 54, 0, 0, 0, 0, 0, 0, 0, 0 }, host: "192.0.2.3");
        var name = new byte[17];
        name[0] = 0x33; name[1] = 54; name[2] = 7; name[9] = 4;
        Encoding.ASCII.GetBytes("Self").CopyTo(name, 10);
        context.Send(name, host: "192.0.2.3");
        if (context.decoder.OwnName != "Self" || context.arrivals != 1 || radar.Count != 1)
            throw new Exception("Deferred identity/arrival lost resource or original legacy arrival");
        Console.WriteLine("Resource protocol isolation PASSED: " +
            "active incoming stream only, cubes disabled, broken observer keeps cube parsing");
    }

    internal static byte[] Resource(int id, byte entity)
    {
        var message = new byte[21];
        // The id is stored in three little-endian bytes, so only its low 24 bits survive. For
        // example, 1550021 becomes 197, 166 and 23 at offsets 5 to 7.
        message[0] = 0x34; message[1] = 54; message[2] = entity; message[3] = 4;
        message[5] = (byte)id;
        message[6] = (byte)(id >> 8);
        message[7] = (byte)(id >> 16);
        BitConverter.GetBytes(100f).CopyTo(message, 9);
        BitConverter.GetBytes(200f).CopyTo(message, 13);
        BitConverter.GetBytes(300f).CopyTo(message, 17);
        return message;
    }

    private sealed class Context
    {
        /// <summary>
        /// Null only until SelfTest assigns a decoder, which it does before the first Send.
        /// </summary>
        public Packets.PacketDecoder decoder = null!;
        public uint sequence;
        public DateTime now;
        public int cubes, arrivals;

        internal void Send(byte[] message, string direction = "incoming",
            string host = "192.0.2.1", bool advance = true)
        {
            var frame = new byte[message.Length + 1];
            // The length byte is the message length plus 4. A 21-byte resource message gives a
            // 22-byte frame with 25 in front, and the byte cast wraps for messages longer than 251
            // bytes.
            frame[0] = (byte)(message.Length + 4);
            message.CopyTo(frame, 1);
            decoder.Feed(host, 1234, "192.0.2.2", 3456,
                sequence, frame, now, true, direction, allowMultipleFlows: true);
            // The sequence moves forward by the frame length, for example 22 after a resource
            // message. It stays put when advance is false.
            if (advance) sequence += (uint)frame.Length;
        }
    }
}
