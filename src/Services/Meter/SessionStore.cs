namespace AionDropTracker.Services;

/// <summary>
/// Files the tracker rewrites whole. A write goes to a temporary file beside the target that then
/// replaces it, so a crash mid-write leaves the old file, never a half-written one.
/// </summary>
internal static class SessionStore
{
    /// <summary>Writes text to path atomically; flush forces the bytes to disk before the swap.</summary>
    internal static void AtomicWrite(string path, string text, bool flush = false)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flush);
        }
        File.Move(temp, path, true);
    }
}
