/*
 * Upscales a captured bitmap to twice its size with bicubic interpolation, encodes it as BMP and
 * pipes it to a helper process on standard input. The helper's UTF-8 standard output is split into
 * trimmed lines. "en" is passed through as the language and anything else becomes "ru". A missing
 * helper, failed start, nonzero exit or exception all give an empty list.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace AionDropTracker.Services;

/// <summary>
/// Runs the external OCR helper on a frame and returns the text lines it reads.
/// </summary>
public sealed class MsqOcr
{
    public async Task<IReadOnlyList<string>> ReadAsync(Bitmap bitmap, string language, CancellationToken cancellationToken = default)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "MsqOcrHelper.exe");
        if (!File.Exists(helper)) return Array.Empty<string>();

        var start = new ProcessStartInfo(helper, language == "en" ? "en" : "ru")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        try
        {
            using var process = Process.Start(start);
            if (process is null) return Array.Empty<string>();
            // Reading the error stream in the background keeps a full error pipe from stalling the
            // helper while standard output is read.
            process.BeginErrorReadLine();
            using var bytes = new MemoryStream();
            // Doubling width and height gives the recognizer larger glyphs to work with.
            using (var upscaled = new Bitmap(bitmap.Width * 2, bitmap.Height * 2))
            {
                using (var graphics = Graphics.FromImage(upscaled))
                { graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.DrawImage(bitmap, 0, 0, upscaled.Width, upscaled.Height); }
                upscaled.Save(bytes, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            // GetBuffer can be longer than the data written, so only the first Length bytes are
            // sent.
            await process.StandardInput.BaseStream.WriteAsync(bytes.GetBuffer().AsMemory(0, (int)bytes.Length), cancellationToken);
            // Closing input marks the end of the image, so the helper can finish and close its
            // output.
            process.StandardInput.Close();
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Lines shorter than three characters after trimming are dropped.
            return process.ExitCode == 0 ? output.Split('\n').Select(line => line.Trim()).Where(line => line.Length >= 3).ToArray() : Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }
}
