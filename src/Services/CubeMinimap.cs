/*
 * Finds the player's position on a stitched greyscale world map by correlating a 340x260 greyscale
 * minimap frame against it. LoadAsync must run first: it fetches or reads the 512-pixel tiles
 * around a start point, resamples them to minimap scale, builds an edge map and loads any stored
 * arrow template. Capture finds the game window, crops and rescales the minimap, and hands a frame
 * to Track. Track searches near the last smoothed position using Search, applies any offset
 * learned from an Arrived fix, smooths the result and estimates a heading. Until an arrow template
 * exists, heading follows movement; once learned from three consistent moving frames, FindHeading
 * matches 72 rotated copies of it.
 */
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace AionDropTracker.Services;

/// <summary>
/// Locates the player on the district's public world map by matching the live
/// minimap against the downloaded map tiles. Heading comes from the minimap
/// arrow, whose template is learned from spatial movement.
/// </summary>
internal sealed class CubeMinimap : IDisposable
{
    /// <summary>
    /// Zone slug to tile folder; a slug missing here makes LoadAsync set Error and leave the map
    /// empty.
    /// </summary>
    private static readonly Dictionary<string, string> Tiles = new()
    {
        ["altgard"] = "World_D_A", ["eltnen"] = "World_L_B", ["morheim"] = "World_D_B", ["verteron"] = "World_L_A",
    };
    /// <summary>
    /// Shared client for tile downloads; a request exceeding 8 seconds fails and the next host is
    /// tried.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Holds downloaded tiles, the learned arrow template and miss dumps.
    /// </summary>
    private static readonly string Cache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2FarmTracker", "minimap");
    /// <summary>
    /// Decoded to greyscale once, on first use; Locate indexes it as a 30x32 image (y * 30 + x), so
    /// the resource must have that size.
    /// </summary>
    private static readonly Lazy<byte[]> Anchor = new(() =>
    {
        using var stream = typeof(CubeMinimap).Assembly.GetManifestResourceStream("AionDropTracker.assets.minimap-anchor.png")!;
        using var bitmap = new Bitmap(stream);
        return Gray(bitmap);
    });
    /// <summary>
    /// Z3 multiplies by this; 1 / Scale / 100 is about 0.498, the factor Track uses to turn
    /// cube-unit distances into metres. Example: Z3(0) = 408000 * Scale = 8192.
    /// </summary>
    private const double Scale = 0.02007843137254902;
    /// <summary>
    /// Map pixels per cube unit: tiles give 512 pixels per 1024 units (0.5) and LoadAsync shrinks
    /// them by 0.975, giving 0.4875.
    /// </summary>
    private const double MiniPerZ3 = 0.4875;
    /// <summary>
    /// Correction in cube units added to every match, learned from Arrived fixes; both zero means
    /// none learned yet.
    /// </summary>
    private double _offX, _offY;
    /// <summary>
    /// Pending known position from Arrived, consumed by the next accepted match.
    /// </summary>
    private (double X, double Y, DateTime At)? _fix;
    /// <summary>
    /// Size of the resampled map in pixels.
    /// </summary>
    private int _width, _height;
    /// <summary>
    /// Cube coordinates of the stitched map's top-left corner (first tile index times 1024).
    /// </summary>
    private double _originX, _originY;
    /// <summary>
    /// Start point in cube units: search centre when there is no lock, and the reference for
    /// Reading.Metres.
    /// </summary>
    private double _cubeX, _cubeY;
    /// <summary>
    /// Smoothed last position in cube units; null means no lock, which widens the search. Heading
    /// is in degrees, clockwise from map up.
    /// </summary>
    private double? _lastX, _lastY, _heading;
    /// <summary>
    /// Learned 32x32 arrow image pointing to heading 0; null while calibrating.
    /// </summary>
    private byte[]? _north;
    /// <summary>
    /// 72 copies of the template rotated in 5 degree steps, built by SetTemplate.
    /// </summary>
    private byte[][]? _rotations;
    /// <summary>
    /// Set only by SelfTest: skips reading or writing templates and dumps, and disables jump
    /// rejection and the heading gate.
    /// </summary>
    private bool _test;
    private DateTime _lastMissDump;
    private byte[] _map = [];
    private float[] _grad = [];
    /// <summary>
    /// The last three movement directions, cleared whenever a frame is not moving.
    /// </summary>
    private readonly Queue<double> _movement = [];
    private string _slug = "";

    [StructLayout(LayoutKind.Sequential)]
    private struct WinRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WinPoint { public int X, Y; }
    /// <summary>
    /// Win32 calls used by Capture to find the game window and convert its client area to screen
    /// coordinates.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out WinRect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint window, ref WinPoint point);
    private delegate bool WindowCallback(nint window, nint state);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, nint state);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder title, int length);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    /// <summary>
    /// Capture backend for the game window; null until opened or after a failed frame.
    /// </summary>
    private DesktopCapture? _capture;
    /// <summary>
    /// Throttles reopening the backend to once every 2 seconds.
    /// </summary>
    private DateTime _lastCaptureOpen;
    /// <summary>
    /// Minimap top-left in client coordinates; null means it must be found with Locate.
    /// </summary>
    private (int X, int Y)? _captureOrigin;
    /// <summary>
    /// Set by ForgetCaptureRect so the default corner guess is not reused.
    /// </summary>
    private bool _searchedCapture;
    /// <summary>
    /// Throttles full-window Locate searches to once per second.
    /// </summary>
    private DateTime _lastLocate;
    /// <summary>
    /// Time of the last accepted reading; gates jump rejection and heading blending.
    /// </summary>
    private DateTime _lastGoodAt;

    /// <summary>Minimum NCC for a landmark candidate. Lower values are treated as an unreliable lock.</summary>
    private const double MinScore = 0.30;

    public CubeMinimap()
    {
    }

    /// <summary>An accepted minimap match in cube-map coordinates.</summary>
    internal readonly record struct Reading(
        double X, double Y, double Heading, double Score, double Metres, double? HeightMetres = null,
        bool HasDirection = true);
    /// <summary>Reports a capture backend failure to the UI.</summary>
    internal string? CaptureProblem { get; private set; }

    private static string TemplatePath => Path.Combine(Cache, "arrow.bin");

    /// <summary>True when an arrow template is stored in the cache.</summary>
    internal static bool HasTemplate => File.Exists(TemplatePath) && new FileInfo(TemplatePath).Length == 1024
        || Directory.Exists(Cache) && Directory.EnumerateFiles(Cache, "arrow-*.bin").Any(file => new FileInfo(file).Length == 1024);
    /// <summary>True until the arrow template has been learned from movement.</summary>
    internal bool Calibrating => _north == null;
    /// <summary>
    /// Localized message from the last LoadAsync failure; null after a successful load.
    /// </summary>
    internal string? Error { get; private set; }
    /// <summary>
    /// Timings of the last Track call; heading time is derived as total so far minus match time.
    /// </summary>
    internal double LastMilliseconds { get; private set; }
    internal double LastMatchMilliseconds { get; private set; }
    internal double LastHeadingMilliseconds { get; private set; }
    /// <summary>
    /// Cube coordinate from a world coordinate. Example: world -201310.5 gives about 4150.
    /// </summary>
    internal static double Z3(double world) => (world + 408_000) * Scale;
    internal static string CacheFolder => Cache;
    /// <summary>
    /// Builds a map covering 1100 cube units around the point in every direction, then resamples it
    /// to minimap scale.
    /// </summary>
    internal async Task LoadAsync(CubePlaces.Point point, string? localTiles = null)
    {
        // Same zone with a map already loaded: only the start point moves, keeping the lock,
        // offset and template.
        if (_slug == point.Slug && _map.Length != 0)
        {
            _cubeX = Z3(point.X);
            _cubeY = Z3(point.Y);
            return;
        }
        // A new zone drops the lock, offset and movement history so nothing from the previous map
        // carries over.
        _map = [];
        _lastX = _lastY = _heading = null;
        _offX = _offY = 0;
        _movement.Clear();
        _slug = point.Slug;
        _cubeX = Z3(point.X);
        _cubeY = Z3(point.Y);
        Error = null;
        if (!Tiles.TryGetValue(_slug, out var folder)) { Error = Lang.L("cs466"); return; }
        // Tile indices spanning start ± 1100 units, 1024 units per tile. Example: the start (4150,
        // 7300) gives tiles x 2..5 and y 6..8, so 4x3 tiles.
        var x0 = (int)Math.Floor((_cubeX - 1100) / 1024);
        var x1 = (int)Math.Floor((_cubeX + 1100) / 1024);
        var y0 = (int)Math.Floor((_cubeY - 1100) / 1024);
        var y1 = (int)Math.Floor((_cubeY + 1100) / 1024);
        var tilesWide = x1 - x0 + 1;
        var tilesHigh = y1 - y0 + 1;
        // Each tile contributes 512x512 pixels, placed by its offset from the first tile.
        var raw = new byte[tilesWide * 512 * tilesHigh * 512];
        var rawWidth = tilesWide * 512;
        try
        {
            for (var ty = y0; ty <= y1; ty++)
                for (var tx = x0; tx <= x1; tx++)
                {
                    // Cached tiles live under zone folder and level "2"; a local folder is flat.
                    var file = localTiles == null
                        ? Path.Combine(Cache, folder, "2", $"{tx}_{ty}.webp")
                        : Path.Combine(localTiles, $"{tx}_{ty}.webp");
                    // In a local folder a PNG next to the WebP name is preferred.
                    if (localTiles != null && File.Exists(Path.ChangeExtension(file, ".png")))
                        file = Path.ChangeExtension(file, ".png");
                    // Missing cached tiles are fetched from two hosts in turn; the first success
                    // is saved and wins. If both fail, the last exception is rethrown and handled
                    // by the catch below.
                    if (localTiles == null && !File.Exists(file))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                        Exception? failure = null;
                        foreach (var host in new[] { "maptiles.example", "maptiles-mirror.example" })
                        {
                            try
                            {
                                var bytes = await Http.GetByteArrayAsync($"https://{host}/maptiles/{folder}/2/{tx}_{ty}.webp");
                                await File.WriteAllBytesAsync(file, bytes);
                                failure = null;
                                break;
                            }
                            catch (Exception ex) { failure = ex; }
                        }
                        if (failure != null) throw failure;
                    }
                    var (grey, width, height) = Decode(file);
                    // Placement assumes exactly 512x512 tiles, so any other size aborts the load.
                    if (width != 512 || height != 512) throw new InvalidDataException("Tile size changed");
                    for (var row = 0; row < 512; row++)
                        Array.Copy(grey, row * 512, raw, ((ty - y0) * 512 + row) * rawWidth + (tx - x0) * 512, 512);
                }
            // The origin makes map pixel (0,0) equal cube (x0 * 1024, y0 * 1024).
            _originX = x0 * 1024;
            _originY = y0 * 1024;
            // Nearest-neighbour shrink by 0.975 so one map pixel matches one minimap pixel.
            // Example: 4 tiles wide is 2048 pixels, giving 1996.
            _width = (int)(rawWidth * 0.975);
            _height = (int)(tilesHigh * 512 * 0.975);
            _map = new byte[_width * _height];
            // Source indices are clamped so rounding near the edge cannot read past the raw
            // buffer.
            for (var y = 0; y < _height; y++)
                for (var x = 0; x < _width; x++)
                    _map[y * _width + x] = raw[Math.Min(tilesHigh * 512 - 1, (int)(y / 0.975)) * rawWidth + Math.Min(rawWidth - 1, (int)(x / 0.975))];
            _grad = Gradient(_map, _width, _height);
            // Prefers arrow.bin, else the first arrow-*.bin in the cache; in test mode no template
            // is read.
            var template = _test || File.Exists(TemplatePath)
                ? TemplatePath
                : Directory.EnumerateFiles(Cache, "arrow-*.bin").FirstOrDefault() ?? TemplatePath;
            if (!_test && File.Exists(template))
            {
                var north = File.ReadAllBytes(template);
                // Only 1024-byte files (32x32) are accepted; a template found under another name
                // is also saved as arrow.bin.
                if (north.Length == 1024)
                {
                    SetTemplate(north);
                    if (template != TemplatePath) File.WriteAllBytes(TemplatePath, north);
                }
            }
        }
        catch (Exception ex) { _map = []; Error = ex is NotSupportedException or FileFormatException ? Lang.L("cs467") : Lang.L("cs468", ex.Message); }
    }

    /// <summary>Reads a map tile or fixture image as 8-bit greyscale.</summary>
    internal static (byte[] Grey, int Width, int Height) Decode(string data)
    {
        // Gray8 has one byte per pixel, so the stride equals the width and the buffer is width
        // times height.
        var convertedBitmap = new FormatConvertedBitmap(WebpImage.Load(data), System.Windows.Media.PixelFormats.Gray8, null, 0);
        var greyImageData = new byte[convertedBitmap.PixelWidth * convertedBitmap.PixelHeight];
        convertedBitmap.CopyPixels(greyImageData, convertedBitmap.PixelWidth, 0);
        return (greyImageData, convertedBitmap.PixelWidth, convertedBitmap.PixelHeight);
    }

    /// <summary>Captures the game's minimap area as a 340x260 greyscale frame.</summary>
    internal byte[]? Capture()
    {
        // Takes the first visible top-level window whose title starts with AION2, ignoring case;
        // returning false stops the enumeration.
        nint handle = 0;
        EnumWindows((window, _) =>
        {
            var title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            if (!IsWindowVisible(window) || !title.ToString().StartsWith("AION2", StringComparison.OrdinalIgnoreCase)) return true;
            handle = window;
            return false;
        }, 0);
        if (handle == 0 || !GetClientRect(handle, out var client)) return null;
        var origin = default(WinPoint);
        if (!ClientToScreen(handle, ref origin)) return null;
        // Sizes are defined for a 1440-pixel-tall client. Example: 1080 gives scale 0.75 and a
        // 255x195 crop.
        var scale = (client.Bottom - client.Top) / 1440.0;
        var width = (int)Math.Round(340 * scale);
        var height = (int)Math.Round(260 * scale);
        // Clients shorter than about 720 pixels give a crop below half size and are skipped.
        if (width < 170 || height < 130) return null;
        // Opens the backend at most every 2 seconds; a failure is reported through CaptureProblem.
        if (_capture == null && DateTime.UtcNow - _lastCaptureOpen >= TimeSpan.FromSeconds(2))
        {
            _lastCaptureOpen = DateTime.UtcNow;
            _capture = DesktopCapture.Open(handle);
            CaptureProblem = _capture == null ? Lang.L("cs469", DesktopCapture.LastError) : null;
        }
        if (_capture == null) return null;
        // First guess puts the minimap at the client's right edge, 80 scaled pixels down.
        if (!_captureOrigin.HasValue && !_searchedCapture)
            _captureOrigin = (client.Right - width, (int)Math.Round(80 * scale));
        if (!_captureOrigin.HasValue && DateTime.UtcNow - _lastLocate < TimeSpan.FromSeconds(1)) return null;

        Bitmap? crop;
        // Frame takes screen coordinates, so the client origin is added to the client-relative
        // offsets.
        if (_captureOrigin is { } area)
            crop = _capture.Frame(origin.X + area.X, origin.Y + area.Y, width, height, true);
        else
        {
            // Without a known rectangle, the whole client area is captured and searched for the
            // anchor.
            _lastLocate = DateTime.UtcNow;
            using var full = _capture.Frame(origin.X, origin.Y, client.Right, client.Bottom, true);
            var found = full != null ? Locate(Gray(full), full.Width, full.Height, scale) : null;
            if (found is not { } spot) return null;
            _captureOrigin = found;
            crop = full!.Clone(new Rectangle(spot.X, spot.Y, width, height), PixelFormat.Format24bppRgb);
        }
        // A null frame counts as a lost backend; it is disposed and reopened on a later call.
        if (crop == null)
        {
            _capture.Dispose();
            _capture = null;
            return null;
        }
        // Rescaling to a fixed 340x260 lets all matching use constant pixel geometry at any
        // resolution.
        using (crop)
        using (var scaled = new Bitmap(340, 260, PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(scaled))
                graphics.DrawImage(crop, 0, 0, 340, 260);
            return Gray(scaled);
        }
    }

    /// <summary>
    /// Forces the next Capture to search the whole window instead of using the saved or default
    /// rectangle.
    /// </summary>
    internal void ForgetCaptureRect()
    {
        _captureOrigin = null;
        _searchedCapture = true;
    }

    /// <summary>
    /// Integer luma: weights 29, 150 and 77 sum to 256, so &gt;&gt; 8 keeps 0..255. Bytes are
    /// stored blue, green, red, so blue gets 29. Example: white gives 255.
    /// </summary>
    private static byte[] Gray(Bitmap bitmap)
    {
        using var rgb = bitmap.PixelFormat == PixelFormat.Format24bppRgb
            ? (Bitmap)bitmap.Clone()
            : new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
        // Other pixel formats are first drawn into a 24-bit copy so the byte layout is fixed.
        if (bitmap.PixelFormat != PixelFormat.Format24bppRgb)
            using (var graphics = Graphics.FromImage(rgb))
                graphics.DrawImage(bitmap, 0, 0);
        var data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Rows may be padded, so pixels are addressed through Stride rather than width * 3.
            var bytes = new byte[data.Stride * rgb.Height];
            var grey = new byte[rgb.Width * rgb.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            for (var y = 0; y < rgb.Height; y++)
                for (var x = 0; x < rgb.Width; x++)
                {
                    var index = y * data.Stride + x * 3;
                    grey[y * rgb.Width + x] = (byte)(bytes[index] * 29 + bytes[index + 1] * 150 + bytes[index + 2] * 77 >> 8);
                }
            return grey;
        }
        finally
        {
            rgb.UnlockBits(data);
        }
    }

    /// <summary>Finds the minimap in a full game capture by its corner anchor.</summary>
    private static (int X, int Y)? Locate(byte[] screen, int width, int height, double scale)
    {
        // All sizes are scaled from the 1440-pixel layout, matching Capture.
        var cropWidth = (int)Math.Round(340 * scale);
        var cropHeight = (int)Math.Round(260 * scale);
        var anchorW = (int)Math.Round(30 * scale);
        var anchorH = (int)Math.Round(32 * scale);
        byte[] pattern;
        // The anchor image is resized to screen scale before comparison.
        using (var source = new Bitmap(30, 32, PixelFormat.Format24bppRgb))
        {
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 30; x++)
                {
                    var value = Anchor.Value[y * 30 + x];
                    source.SetPixel(x, y, Color.FromArgb(value, value, value));
                }
            using var sized = new Bitmap(anchorW, anchorH, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(sized))
                graphics.DrawImage(source, 0, 0, anchorW, anchorH);
            pattern = Gray(sized);
        }
        // The anchor sits at (285, 6) inside the minimap crop, so scores are taken at the
        // candidate top-left plus this offset.
        var anchorX = (int)Math.Round(285 * scale);
        var anchorY = (int)Math.Round(6 * scale);

        // Normalised cross-correlation over every third pixel, inset by 2; a flat patch yields -1.
        double ScoreAt(int x, int y)
        {
            double sumS = 0, sumP = 0, sumSS = 0, sumPP = 0, sumSP = 0;
            var count = 0;
            for (var py = 2; py < anchorH - 2; py += 3)
                for (var px = 2; px < anchorW - 2; px += 3)
                {
                    int s = screen[(y + anchorY + py) * width + x + anchorX + px];
                    int p = pattern[py * anchorW + px];
                    sumS += s;
                    sumP += p;
                    sumSS += s * s;
                    sumPP += p * p;
                    sumSP += s * p;
                    count++;
                }
            var denom = (sumSS - sumS * sumS / count) * (sumPP - sumP * sumP / count);
            return denom > 0 ? (sumSP - sumS * sumP / count) / Math.Sqrt(denom) : -1;
        }

        (int X, int Y, double Score) best = (0, 0, -1);
        // Coarse pass on a 4-pixel grid over every position where the whole crop fits, then a
        // 1-pixel pass within ±4 of the coarse best.
        for (var y = 0; y <= height - cropHeight; y += 4)
            for (var x = 0; x <= width - cropWidth; x += 4)
            {
                var score = ScoreAt(x, y);
                if (score > best.Score) best = (x, y, score);
            }
        var coarse = best;
        for (var y = Math.Max(0, coarse.Y - 4); y <= Math.Min(height - cropHeight, coarse.Y + 4); y++)
            for (var x = Math.Max(0, coarse.X - 4); x <= Math.Min(width - cropWidth, coarse.X + 4); x++)
            {
                var score = ScoreAt(x, y);
                if (score > best.Score) best = (x, y, score);
            }
        // Correlation must exceed 0.72, otherwise the minimap counts as not found.
        return best.Score > 0.72 ? (best.X, best.Y) : null;
    }

    public void Dispose()
    {
        _capture?.Dispose();
        _capture = null;
    }

    /// <summary>
    /// Matches one frame and returns a smoothed position, or null when the map is not loaded, the
    /// match is weak or the jump is implausible.
    /// </summary>
    internal Reading? Track(byte[] frame)
    {
        if (_map.Length == 0 || frame.Length != 340 * 260) return null;
        var watch = Stopwatch.StartNew();
        var edges = Gradient(frame, 340, 260);
        // Guess in map pixels: last position (or start) minus the learned offset, since the offset
        // is added back after matching.
        var guessX = ((_lastX ?? _cubeX) - _offX - _originX) * MiniPerZ3;
        var guessY = ((_lastY ?? _cubeY) - _offY - _originY) * MiniPerZ3;
        // A locked tracker searches ±45 pixels; without a lock it searches ±400.
        var radius = _lastX.HasValue ? 45 : 400;
        var best = Search(frame, edges, (int)guessX, (int)guessY, radius, 4, 4);
        var wide = radius > 100;
        // A wide search also needs a lead of 0.04 over the runner-up at least 12 pixels away, so
        // repeated terrain does not give a false lock.
        var found = best.Score >= MinScore && (!wide || best.Score - best.Runner >= 0.04);
        // A lost lock retries a wide search around the start point.
        if (!found && _lastX.HasValue)
        {
            best = Search(frame, edges, (int)((_cubeX - _originX) * MiniPerZ3), (int)((_cubeY - _originY) * MiniPerZ3), 400, 4, 4);
            found = best.Score >= MinScore && best.Score - best.Runner >= 0.04;
        }
        // Refinement searches ±4 pixels at every pixel with denser sampling, and its score is
        // checked again below.
        if (found) best = Search(frame, edges, best.X, best.Y, 4, 1, 2);
        LastMatchMilliseconds = watch.Elapsed.TotalMilliseconds;
        if (!found || best.Score < MinScore)
        {
            // At most one miss dump every 10 seconds; I/O errors are swallowed and the frame still
            // returns null.
            if (!_test && DateTime.UtcNow - _lastMissDump >= TimeSpan.FromSeconds(10))
            {
                _lastMissDump = DateTime.UtcNow;
                try
                {
                    Directory.CreateDirectory(Cache);
                    using var miss = new Bitmap(340, 260, PixelFormat.Format24bppRgb);
                    for (var y = 0; y < 260; y++)
                        for (var x = 0; x < 340; x++)
                        {
                            var value = frame[y * 340 + x];
                            miss.SetPixel(x, y, Color.FromArgb(value, value, value));
                        }
                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                    miss.Save(Path.Combine(Cache, "miss-" + stamp + ".png"), ImageFormat.Png);
                    File.WriteAllText(Path.Combine(Cache, "miss-" + stamp + ".txt"), best.Score.ToString("0.000", CultureInfo.InvariantCulture));
                    // Timestamped names sort chronologically, so only the three newest PNG and
                    // text pairs are kept.
                    foreach (var file in Directory.GetFiles(Cache, "miss-*.png").OrderByDescending(f => f).Skip(3))
                    {
                        File.Delete(file);
                        File.Delete(Path.ChangeExtension(file, ".txt"));
                    }
                }
                catch
                {
                }
            }
            LastMilliseconds = watch.Elapsed.TotalMilliseconds;
            return null;
        }

        // Converts the matched map pixel back to cube units.
        var worldX = _originX + best.X / MiniPerZ3;
        var worldY = _originY + best.Y / MiniPerZ3;
        // A fix at most 6 seconds old and within 40 metres of the match sets the offset; the first
        // sets it outright, later ones average half and half. Example: offset 10 and new
        // difference 20 give 15.
        if (_fix is { } fix)
        {
            var dx = fix.X - worldX;
            var dy = fix.Y - worldY;
            if (DateTime.UtcNow - fix.At < TimeSpan.FromSeconds(6) && Math.Sqrt(dx * dx + dy * dy) * 0.498 < 40)
            {
                var first = _offX == 0 && _offY == 0;
                _offX = first ? dx : _offX * 0.5 + dx * 0.5;
                _offY = first ? dy : _offY * 0.5 + dy * 0.5;
            }
            _fix = null;
        }
        worldX += _offX;
        worldY += _offY;
        // Drops a frame more than 30 metres from the last position if the last accepted reading
        // was under 250 ms ago; _lastGoodAt is not updated, so after 250 ms the jump is accepted.
        if (!_test && _lastX is { } lastX && _lastY is { } lastY
            && DateTime.UtcNow - _lastGoodAt < TimeSpan.FromMilliseconds(250)
            && Math.Sqrt(Math.Pow(worldX - lastX, 2) + Math.Pow(worldY - lastY, 2)) * 0.498 > 30)
            return null;

        // Step from the smoothed last position; zero on the first reading.
        var stepX = worldX - _lastX.GetValueOrDefault(worldX);
        var stepY = worldY - _lastY.GetValueOrDefault(worldY);
        var moving = Math.Sqrt(stepX * stepX + stepY * stepY) * 0.498 >= 3;
        if (moving)
        {
            // Map y grows downward, so it is negated. Example: step (0, -10) gives 0, step (10, 0)
            // gives 90.
            var direction = Angle(stepX, -stepY);
            _movement.Enqueue(direction);
            if (_movement.Count > 3) _movement.Dequeue();
            // Without a template, heading is simply the movement direction.
            if (_north == null) _heading = direction;
            // Three moving frames within 20 degrees of the current direction trigger learning: the
            // arrow patch is rotated back by that direction and stored as the heading-0 template.
            if (_north == null && _movement.Count == 3 && _movement.All(a => Delta(a, direction) <= 20))
            {
                var north = Rotate(Patch(frame), -direction);
                SetTemplate(north);
                if (!_test)
                {
                    try
                    {
                        Directory.CreateDirectory(Cache);
                        File.WriteAllBytes(TemplatePath, north);
                    }
                    catch
                    {
                    }
                }
            }
        }
        else
            _movement.Clear();
        // The arrow is read only while moving or when no heading exists yet, so standing still
        // keeps the last heading.
        if (_rotations != null && (moving || !_heading.HasValue))
        {
            var (heading, score) = FindHeading(frame);
            // Matches below 0.5 are ignored. Otherwise the heading moves 70% toward the new one
            // along the shorter arc. Example: 350 and 10 differ by 20, giving 4.
            if (score >= 0.5)
            {
                if (!_heading.HasValue) _heading = heading;
                else if (_test || DateTime.UtcNow - _lastGoodAt >= TimeSpan.FromMilliseconds(250) || Delta(heading, _heading.Value) <= 60)
                    _heading = (_heading.Value + ((heading - _heading.Value + 540) % 360 - 180) * 0.7 + 360) % 360;
            }
        }
        LastHeadingMilliseconds = watch.Elapsed.TotalMilliseconds - LastMatchMilliseconds;
        // Exponential smoothing with 0.65 on the new value. Example: last 100, new 110 gives
        // 106.5.
        _lastX = _lastX.HasValue ? _lastX * 0.35 + worldX * 0.65 : worldX;
        _lastY = _lastY.HasValue ? _lastY * 0.35 + worldY * 0.65 : worldY;
        _lastGoodAt = DateTime.UtcNow;
        LastMilliseconds = watch.Elapsed.TotalMilliseconds;
        // Straight-line distance from the start point, converted from cube units back through
        // Scale and divided by 100.
        var metres = Math.Sqrt(Math.Pow((_lastX.Value - _cubeX) / Scale / 100, 2) + Math.Pow((_lastY.Value - _cubeY) / Scale / 100, 2));
        return new Reading(_lastX.Value, _lastY.Value, _heading.GetValueOrDefault(), best.Score, metres, null, true);
    }

    /// <summary>
    /// Runs the tracker against fixture frames and tiles in fixed local folders, converting tiles
    /// to PNG with ffmpeg once. It throws on any failed check and prints timings.
    /// </summary>
    internal static async Task SelfTest()
    {
        const string root = @"G:\alrodor\dps-meters\analysis\minimap\frames";
        const string sourceTiles = @"G:\alrodor\aion2-ru-db\aion2-ru-db\out\maptiles\World_D_A\2";
        var dir = Path.Combine(AppContext.BaseDirectory, "selftest-tiles");
        Directory.CreateDirectory(dir);
        for (var ty = 6; ty <= 8; ty++)
            for (var tx = 2; tx <= 5; tx++)
            {
                var path = Path.Combine(dir, $"{tx}_{ty}.png");
                if (File.Exists(path)) continue;
                var start = new ProcessStartInfo("ffmpeg")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = true, RedirectStandardOutput = true,
                };
                foreach (var argument in new[] { "-loglevel", "error", "-y", "-i", Path.Combine(sourceTiles, $"{tx}_{ty}.webp"), path })
                    start.ArgumentList.Add(argument);
                using var process = Process.Start(start) ?? throw new Exception("ffmpeg unavailable for local WebP test tiles");
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception($"ffmpeg could not decode {tx}_{ty}.webp: {process.StandardError.ReadToEnd()}");
            }

        // Test mode disables disk template use and timing-based gates so results depend only on
        // the fixtures.
        var tracker = new CubeMinimap { _test = true };
        // This start point is about cube (4150, 7300), which needs tiles x 2..5 and y 6..8, the
        // range converted above.
        await tracker.LoadAsync(new CubePlaces.Point("altgard", 0, (int)Math.Round(-201310.546875), (int)Math.Round(-44425.78125)), dir);
        if (tracker.Error != null) throw new Exception(tracker.Error);
        // Expected cube positions by frame index, with a tolerance of 20 units; messages report
        // the index halved as seconds.
        var expected = new Dictionary<int, (int X, int Y)>
        {
            [20] = (4189, 7373), [60] = (4152, 7207), [120] = (4115, 7291), [180] = (4158, 7271), [240] = (4163, 7330),
        };
        var tiles = Directory.GetFiles(root, "m*.png").OrderBy(file => file).ToArray();
        var firstFrame = Decode(tiles[0]).Grey;
        // Checks Locate at scale 1 by pasting the first frame into a dark 1000x700 screen at two
        // offsets, allowing 4 pixels of error.
        foreach (var (left, top) in new[] { (400, 300), (403, 301) })
        {
            var screen = Enumerable.Repeat((byte)30, 700_000).ToArray();
            for (var row = 0; row < 260; row++)
                Array.Copy(firstFrame, row * 340, screen, (row + top) * 1000 + left, 340);
            if (Locate(screen, 1000, 700, 1) is not { } spot || Math.Abs(spot.X - left) > 4 || Math.Abs(spot.Y - top) > 4)
                throw new Exception("Moved minimap locator failed");
        }

        // At least 85% of frames moving 3 metres or more must have a heading within 30 degrees of
        // their movement direction.
        int movingFrames = 0, agreeingFrames = 0;
        Reading? previous = null;
        double totalDecode = 0, totalMatch = 0, totalHeading = 0, lowestScore = 1;
        for (var number = 0; number < tiles.Length; number++)
        {
            var sw = Stopwatch.StartNew();
            var (grey, width, height) = Decode(tiles[number]);
            if (width != 340 || height != 260) throw new Exception("Minimap crop dimensions changed");
            totalDecode += sw.Elapsed.TotalMilliseconds;
            if (tracker.Track(grey) is not { } reading) throw new Exception($"Minimap lost at {number / 2d:0.0}s");
            totalMatch += tracker.LastMatchMilliseconds;
            totalHeading += tracker.LastHeadingMilliseconds;
            lowestScore = Math.Min(lowestScore, reading.Score);
            if (expected.TryGetValue(number, out var target)
                && Math.Sqrt(Math.Pow(reading.X - target.X, 2) + Math.Pow(reading.Y - target.Y, 2)) > 20)
                throw new Exception($"Minimap position at {number / 2d:0}s: {reading.X:0},{reading.Y:0}");
            if (previous is { } last)
            {
                var dx = reading.X - last.X;
                var dy = reading.Y - last.Y;
                if (Math.Sqrt(dx * dx + dy * dy) * 0.498 >= 3)
                {
                    movingFrames++;
                    if (Delta(Angle(dx, -dy), reading.Heading) <= 30) agreeingFrames++;
                }
            }
            previous = reading;
        }
        if (movingFrames == 0 || agreeingFrames < movingFrames * 0.85)
            throw new Exception($"Minimap heading: {agreeingFrames}/{movingFrames} moving frames");
        Console.WriteLine($"Minimap: {tiles.Length} frames; heading {agreeingFrames}/{movingFrames}; lowest NCC {lowestScore:0.00}; fixture decode {totalDecode / tiles.Length:0.0} ms, match {totalMatch / tiles.Length:0.0} ms, heading {totalHeading / tiles.Length:0.0} ms/frame");
    }

    /// <summary>Anchors the tracker at a known world position, such as a door arrival.</summary>
    internal void Arrived(double worldX, double worldY)
    {
        // Stores the known position in cube units and seeds the last position so the next search
        // stays local around it.
        _fix = (Z3(worldX), Z3(worldY), DateTime.UtcNow);
        _lastX = _fix.Value.X;
        _lastY = _fix.Value.Y;
    }

    /// <summary>Box-blurred Sobel edge magnitude, smoothed again over a 7x7 window.</summary>
    internal static float[] Gradient(byte[] gray, int w, int h)
    {
        // 3x3 box blur; border pixels stay zero.
        var blur = new float[w * h];
        for (var y = 1; y < h - 1; y++)
            for (var x = 1; x < w - 1; x++)
            {
                var i = y * w + x;
                blur[i] = (gray[i - w - 1] + gray[i - w] + gray[i - w + 1] + gray[i - 1] + gray[i] + gray[i + 1]
                    + gray[i + w - 1] + gray[i + w] + gray[i + w + 1]) / 9f;
            }
        // Sobel magnitude on the blurred image, leaving a 2-pixel zero border.
        var magnitude = new float[w * h];
        for (var y = 2; y < h - 2; y++)
            for (var x = 2; x < w - 2; x++)
            {
                var i = y * w + x;
                var gx = blur[i - w + 1] + 2f * blur[i + 1] + blur[i + w + 1] - blur[i - w - 1] - 2f * blur[i - 1] - blur[i + w - 1];
                var gy = blur[i + w - 1] + 2f * blur[i + w] + blur[i + w + 1] - blur[i - w - 1] - 2f * blur[i - w] - blur[i - w + 1];
                magnitude[i] = MathF.Sqrt(gx * gx + gy * gy);
            }
        // 7x7 mean of the magnitude; the outer 3 pixels of the result are zero.
        var smoothed = new float[w * h];
        for (var y = 3; y < h - 3; y++)
            for (var x = 3; x < w - 3; x++)
            {
                var sum = 0f;
                for (var dy = -3; dy <= 3; dy++)
                    for (var dx = -3; dx <= 3; dx++)
                        sum += magnitude[(y + dy) * w + x + dx];
                smoothed[y * w + x] = sum / 49f;
            }
        return smoothed;
    }

    /// <summary>
    /// Scores map positions around a guess by the mean of pixel and edge NCC,
    /// ignoring the arrow's disc, and reports the best runner-up at least 12px away.
    /// </summary>
    private (int X, int Y, double Score, double Runner) Search(byte[] frame, float[] edges, int gx, int gy, int radius, int step, int sample)
    {
        (int X, int Y, double Score) best = (gx, gy, -2);
        // Keeps every candidate so a runner-up can be picked after the best is known.
        var scores = new List<(int X, int Y, double Score)>();
        // Candidate (x, y) is where frame pixel (167, 135) lands on the map. The limits keep
        // sampled columns 22..249 and rows 42..205 inside the map.
        for (var y = Math.Max(94, gy - radius); y <= Math.Min(_height - 100, gy + radius); y += step)
            for (var x = Math.Max(146, gx - radius); x <= Math.Min(_width - 84, gx + radius); x += step)
            {
                double sumF = 0, sumM = 0, sumFF = 0, sumMM = 0, sumFM = 0;
                double edgeF = 0, edgeM = 0, edgeFF = 0, edgeMM = 0, edgeFM = 0;
                var count = 0;
                for (var v = 42; v < 206; v += sample)
                    for (var u = 22; u < 250; u += sample)
                    {
                        // Skips a disc of radius 42 around the arrow so it does not affect the
                        // match.
                        if ((u - 167) * (u - 167) + (v - 135) * (v - 135) <= 1764) continue;
                        var index = (y + v - 135) * _width + x + u - 167;
                        double f = frame[v * 340 + u];
                        double m = _map[index];
                        double fe = edges[v * 340 + u];
                        double me = _grad[index];
                        sumF += f;
                        sumM += m;
                        sumFF += f * f;
                        sumMM += m * m;
                        sumFM += f * m;
                        edgeF += fe;
                        edgeM += me;
                        edgeFF += fe * fe;
                        edgeMM += me * me;
                        edgeFM += fe * me;
                        count++;
                    }
                var pixelDenom = (sumFF - sumF * sumF / count) * (sumMM - sumM * sumM / count);
                var edgeDenom = (edgeFF - edgeF * edgeF / count) * (edgeMM - edgeM * edgeM / count);
                // Mean of the pixel and edge correlations; each is -1 on a flat area.
                var score = ((pixelDenom > 0 ? (sumFM - sumF * sumM / count) / Math.Sqrt(pixelDenom) : -1)
                    + (edgeDenom > 0 ? (edgeFM - edgeF * edgeM / count) / Math.Sqrt(edgeDenom) : -1)) / 2;
                scores.Add((x, y, score));
                if (score > best.Score) best = (x, y, score);
            }
        // Runner-up is the best score more than 12 pixels (144 squared) from the winner.
        var runner = -2.0;
        foreach (var candidate in scores)
            if (candidate.Score > runner
                && (candidate.X - best.X) * (candidate.X - best.X) + (candidate.Y - best.Y) * (candidate.Y - best.Y) > 144)
                runner = candidate.Score;
        return (best.X, best.Y, best.Score, runner);
    }

    /// <summary>The 32x32 patch around the player arrow.</summary>
    private static byte[] Patch(byte[] frame)
    {
        // Rows 119..150 and columns 151..182 centre the patch on (167, 135), the same point Search
        // treats as the player.
        var patch = new byte[1024];
        for (var row = 0; row < 32; row++)
            Array.Copy(frame, (119 + row) * 340 + 151, patch, row * 32, 32);
        return patch;
    }

    /// <summary>
    /// Precomputes rotations at 0, 5, ..., 355 degrees so FindHeading only compares.
    /// </summary>
    private void SetTemplate(byte[] north)
    {
        _north = north;
        _rotations = Enumerable.Range(0, 72).Select(i => Rotate(north, i * 5)).ToArray();
    }

    /// <summary>
    /// Nearest-neighbour rotation about (15.5, 15.5); source coordinates are clamped, so corners
    /// repeat border pixels.
    /// </summary>
    private static byte[] Rotate(byte[] source, double degrees)
    {
        var rotated = new byte[1024];
        var radians = degrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var sx = (x - 15.5) * cos + (y - 15.5) * sin + 15.5;
                var sy = -(x - 15.5) * sin + (y - 15.5) * cos + 15.5;
                rotated[y * 32 + x] = source[Math.Clamp((int)Math.Round(sy), 0, 31) * 32 + Math.Clamp((int)Math.Round(sx), 0, 31)];
            }
        return rotated;
    }

    /// <summary>
    /// Tries each of the 72 rotations at 25 offsets (±4 in steps of 2) to allow for small arrow
    /// shifts, and returns the rotation angle with the highest correlation.
    /// </summary>
    private (double Heading, double Score) FindHeading(byte[] frame)
    {
        var patch = Patch(frame);
        (double Heading, double Score) best = (0, -2);
        for (var r = 0; r < 72; r++)
        {
            var template = _rotations![r];
            for (var oy = -4; oy <= 4; oy += 2)
                for (var ox = -4; ox <= 4; ox += 2)
                {
                    double sumT = 0, sumP = 0, sumTT = 0, sumPP = 0, sumTP = 0;
                    var count = 0;
                    for (var y = 5; y < 27; y += 2)
                        for (var x = 5; x < 27; x += 2)
                        {
                            // Samples only within radius 13 of the patch centre, every second
                            // pixel.
                            if ((x - 15) * (x - 15) + (y - 15) * (y - 15) > 169) continue;
                            int t = template[y * 32 + x];
                            int p = patch[(y + oy) * 32 + x + ox];
                            sumT += t;
                            sumP += p;
                            sumTT += t * t;
                            sumPP += p * p;
                            sumTP += t * p;
                            count++;
                        }
                    var denom = (sumTT - sumT * sumT / count) * (sumPP - sumP * sumP / count);
                    var score = denom > 0 ? (sumTP - sumT * sumP / count) / Math.Sqrt(denom) : -1;
                    if (score > best.Score) best = (r * 5, score);
                }
        }
        return best;
    }

    /// <summary>
    /// Bearing clockwise from the positive y argument, in 0..360. Example: Angle(1, 0) is 90.
    /// </summary>
    private static double Angle(double x, double y) => (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;

    /// <summary>
    /// Shortest angular distance, 0..180. Example: Delta(350, 10) is 20.
    /// </summary>
    private static double Delta(double a, double b) => Math.Abs((a - b + 540) % 360 - 180);
}
