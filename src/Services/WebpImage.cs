using System.IO;
using System.Windows.Media;
using SkiaSharp;

namespace AionDropTracker.Services;

internal static class WebpImage
{
    // Tried once: on a PC whose photo codec cannot read WebP the first attempt is all it takes to
    // settle on Skia, instead of paying for throwing exceptions on every single picture.
    internal static bool UsingFallback { get; set; }

    /// <summary>
    /// Decodes with the Windows codec until it fails on a WebP. From then on every picture goes to
    /// Skia, because the flag is static.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource Load(string file)
    {
        if (!UsingFallback)
        {
            try
            {
                // OnLoad reads the whole file during the call, and the Uri needs an absolute path.
                System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapDecoder
                    .Create(new Uri(Path.GetFullPath(file)), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                    .Frames[0];
                // Frozen so the picture can be used from other threads.
                frame.Freeze();
                return frame;
            }
            catch (Exception error) when (error is NotSupportedException or FileFormatException or System.Runtime.InteropServices.COMException)
            {
                // Exceptions the decoder throws on a WebP, whether declared or left in the COM ones.
                if (!IsWebp(file)) throw;
                // Set only after the header proves WebP, so a damaged picture of another kind does
                // not switch codecs for good.
                UsingFallback = true;
            }
        }
        return Fallback(file);
    }

    internal static System.Windows.Media.Imaging.BitmapSource Fallback(string file)
    {
        using SKBitmap source = SKBitmap.Decode(file) ?? throw new FileFormatException("Cannot decode " + Path.GetFileName(file));
        // WPF takes the pixels as BGRA; the conversion to it is the cost being paid.
        using SKBitmap bitmap = source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Premul
            ? source.Copy()
            : source.Copy(SKColorType.Bgra8888) ?? throw new FileFormatException("Cannot convert the picture");
        // The alpha type decides the format: premultiplied pixels as Pbgra32, others as Bgra32.
        System.Windows.Media.Imaging.BitmapSource image = System.Windows.Media.Imaging.BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
            bitmap.AlphaType == SKAlphaType.Premul ? PixelFormats.Pbgra32 : PixelFormats.Bgra32,
            null, bitmap.Bytes, bitmap.RowBytes);
        image.Freeze();
        return image;
    }

    private static bool IsWebp(string file)
    {
        try
        {
            using FileStream stream = File.OpenRead(file);
            Span<byte> header = stackalloc byte[12];
            // RIFF at byte 0 and WEBP at byte 8. A file shorter than 12 bytes or unreadable counts
            // as not WebP.
            return stream.Read(header) == 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8);
        }
        catch { return false; }
    }

    internal static void SelfTest(string fixture)
    {
        // Runs whatever codecs this PC ships: the forced path is checked against the Windows one.
        System.Windows.Media.Imaging.BitmapSource fallback = Fallback(fixture);
        if (fallback.PixelWidth <= 0 || fallback.PixelHeight <= 0) throw new Exception("WebP fallback decoded an empty picture");
        // Where the Windows codec cannot read WebP, the errors Load falls back on leave only the
        // fallback checked.
        try
        {
            System.Windows.Media.Imaging.BitmapFrame built = System.Windows.Media.Imaging.BitmapDecoder
                .Create(new Uri(Path.GetFullPath(fixture)), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                .Frames[0];
            if (built.PixelWidth != fallback.PixelWidth || built.PixelHeight != fallback.PixelHeight)
                throw new Exception("WebP fallback size differs from the Windows codec");
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or System.Runtime.InteropServices.COMException) { }
    }
}
