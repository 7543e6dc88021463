namespace AionDropTracker.Services;

internal sealed partial class CubeNativePosition
{
    /// <summary>Within this XY distance (10 m) the camera vouches for the player and teaches the camera-to-feet offset.</summary>
    const double CameraNear = 1_000;
    /// <summary>From this distance (50 m) a verified layout follows the camera instead of the pawn.</summary>
    const double CameraFar = 5_000;

    /// <summary>
    /// One pointer walk through the game's memory: the player pawn through the context's local
    /// player, its transform and capsule (feet height), and the controller's camera (location, yaw
    /// and cache stamp). Every field is checked; any failure throws InvalidDataException naming it.
    /// </summary>
    Position ReadSample(out ulong player, out ulong camera, out float stamp)
    {
        ulong context = Weak(_base + _layout.Context);
        ulong pawn = Weak(Pointer(Pointer(context + 0x430) + 0x38) + 0x48);

        // Root component transform: rotation quaternion (x, y, z, w) then location (x, y, z).
        Span<byte> transform = stackalloc byte[56];
        Read(Pointer(pawn + 0x1C0) + 0x270, transform);
        double qx = BitConverter.ToDouble(transform[..8]), qy = BitConverter.ToDouble(transform[8..16]);
        double qz = BitConverter.ToDouble(transform[16..24]), qw = BitConverter.ToDouble(transform[24..32]);
        double x = BitConverter.ToDouble(transform[32..40]), y = BitConverter.ToDouble(transform[40..48]), z = BitConverter.ToDouble(transform[48..56]);
        double norm = qx * qx + qy * qy + qz * qz + qw * qw;
        if (!double.IsFinite(norm) || Math.Abs(norm - 1) > 0.01 || !ValidCoordinate(x) || !ValidCoordinate(y) || !ValidCoordinate(z))
            throw new InvalidDataException("Player transform unavailable");

        ulong capsule = Pointer(pawn + 0x3D0);
        Span<byte> scale = stackalloc byte[8], halfHeight = stackalloc byte[4];
        Read(capsule + 0x2C0, scale);
        Read(capsule + 0x5D8, halfHeight);
        double feet = FeetZ(z, BitConverter.ToDouble(scale), BitConverter.ToSingle(halfHeight));

        ulong controller = Weak(_base + _layout.Controller);
        Span<byte> alternate = stackalloc byte[1];
        Read(controller + 0xA48, alternate);
        if (alternate[0] != 0) throw new InvalidDataException("Alternate camera active");
        ulong cam = Pointer(controller + 0x3F8);

        Span<byte> stampBytes = stackalloc byte[4];
        Read(cam + 0x1A70, stampBytes);
        float cacheStamp = BitConverter.ToSingle(stampBytes);
        if (!float.IsFinite(cacheStamp) || cacheStamp <= 0) throw new InvalidDataException("Camera cache not updated");

        Span<byte> rotation = stackalloc byte[24];
        Read(cam + 0x1A98, rotation);
        double yaw = BitConverter.ToDouble(rotation[8..16]);
        if (!double.IsFinite(yaw)) throw new InvalidDataException("Camera rotation unavailable");

        // The controller's actor block must point back at the same pawn.
        Span<byte> link = stackalloc byte[768];
        Read(controller + 0x200, link);
        bool linked = false;
        for (int i = 0; i + 8 <= link.Length && !linked; i += 8) linked = BitConverter.ToUInt64(link.Slice(i, 8)) == pawn;
        if (!linked) throw new InvalidDataException("Player pawn not linked to the controller");

        Span<byte> location = stackalloc byte[24];
        Read(cam + 0x1A80, location);
        double cx = BitConverter.ToDouble(location[..8]), cy = BitConverter.ToDouble(location[8..16]), cz = BitConverter.ToDouble(location[16..24]);
        if (!ValidCoordinate(cx) || !ValidCoordinate(cy) || !ValidCoordinate(cz)) throw new InvalidDataException("Camera location unavailable");

        player = pawn; camera = cam; stamp = cacheStamp;
        double distance = Math.Sqrt((cx - x) * (cx - x) + (cy - y) * (cy - y));
        if (distance <= CameraNear)
        {
            _followingCamera = false;
            _cameraToFeet = feet - cz;
            return new(x, y, feet, Normalize(yaw));
        }
        // A proven layout keeps the pawn while the camera is mid-range, and follows a far camera
        // of the customer build at the learnt height; nothing is learnt from either.
        if (_layoutVerified && distance < CameraFar)
        {
            _followingCamera = false;
            return new(x, y, feet, Normalize(yaw));
        }
        if (_layoutVerified && _customer && double.IsFinite(_cameraToFeet))
        {
            _followingCamera = true;
            return new(cx, cy, cz + _cameraToFeet, Normalize(yaw));
        }
        throw new InvalidDataException($"Camera not near the player ({distance:0} units)");
    }
}
