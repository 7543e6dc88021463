/*
 * Downloads a versioned installer from a list of mirror hosts, checks it by SHA-256, and builds
 * the silent installer's command line. Download reuses an already verified file. Otherwise it
 * tries the hosts in order through the local FetchFrom, which resumes a shared ".part" file by
 * HTTP Range, so bytes from one host are kept when the next takes over. Stalls, short transfers
 * and one too-slow mirror pass control to the next host; only the last host's failure reaches the
 * caller. SelfTest drives all of this through an in-memory handler.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace AionDropTracker.Services;

internal static class UpdateInstall
{
    /// <summary>
    /// 200 MiB, that is 209,715,200 bytes.
    /// </summary>
    internal const long MinFreeBytes = 200L * 1024 * 1024;
    /// <summary>
    /// Restarted after every read in FetchFrom, so it bounds the silence between chunks rather than
    /// the whole transfer; when it fires the attempt token cancels and the next host is tried.
    /// </summary>
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SlowWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 262,144 bytes per second; together with SlowMinLeft (4 MiB still to fetch) it decides when a
    /// mirror is dropped for speed.
    /// </summary>
    private const long SlowBytesPerSecond = 256 * 1024;
    private const long SlowMinLeft = 4L * 1024 * 1024;
    // DISK_FULL (0x80070070) and HANDLE_DISK_FULL (0x80070027), whatever the file API reports them as.
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);

    // The installer's own switches, one scheme everywhere so behaviour is the same everywhere.
    internal static string Arguments(string directory, string log, int processId, string language) =>
        $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DIR=\"{directory.TrimEnd(Path.DirectorySeparatorChar)}\" " +
        $"/LOG=\"{log}\" /WAITFORPID={processId} /LANG={(language == "en" ? "en" : "ru")}";

    internal static string FileName(string version) => "AlroDor-Tracker-Setup-" + version + ".exe";

    /// <summary>
    /// Yields the start of the first requested range, or 0 when the request has no Range header.
    /// </summary>
    internal static long RangeFrom(HttpRequestMessage r) => r.Headers.Range?.Ranges.First().From ?? 0;

    internal static bool IsDiskFull(Exception error) =>
        error is IOException && (error.HResult == DiskFull || error.HResult == HandleDiskFull);

    internal static async Task<string> Download(HttpClient http, IReadOnlyList<string> hosts, string version,
        string sha256, string folder, Action<long, long, double> progress, CancellationToken cancel)
    {
        // A verified file left by an earlier run is reused: no need to fetch it twice.
        string file = Path.Combine(folder, FileName(version));
        // A same-named file that fails the hash is overwritten by the move below.
        if (File.Exists(file) && await Matches(file, sha256, cancel)) return file;
        Directory.CreateDirectory(folder);
        string part = Path.Combine(folder, FileName(version) + ".part");
        // Counts bytes from every host in this call, so reported speed is averaged over the whole
        // Download since the clock started.
        long received = 0;
        // Allows at most one speed-based switch per call, so a slow second mirror cannot push the
        // transfer further.
        bool switchedForSpeed = false;
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        // Every mirror carries the byte-identical file, so each one becomes a resumable source for
        // the next one when the one in use fails.
        foreach (string host in hosts)
        {
            // The catch filters pass a failure to the next host only while one remains; on the
            // last host it reaches the caller, and a cancellation the caller asked for is never
            // swallowed.
            try
            {
                await FetchFrom(host);
            }
            catch (HttpRequestException) when (host != hosts[^1]) { continue; }
            catch (OperationCanceledException) when (host != hosts[^1] && !cancel.IsCancellationRequested) { continue; }
            catch (IOException) when (host != hosts[^1]) { continue; }
            break;
        }
        // The same-named file is replaced if one is still there.
        File.Move(part, file, true);
        if (!await Matches(file, sha256, cancel))
        {
            // Removing the unverified file leaves nothing installable under this version's name.
            File.Delete(file);
            throw new InvalidDataException("checksum");
        }
        // Installers of other versions are no longer needed once this one is verified.
        foreach (string old in Directory.GetFiles(folder, FileName("*")))
        {
            // The pattern "AlroDor-Tracker-Setup-*.exe" also matches the current file, which is
            // kept; files that cannot be deleted are skipped.
            if (old.Equals(file, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(old); } catch (IOException) { }
        }
        return file;

        async Task FetchFrom(string host)
        {
            // Whatever an earlier host or run left in the part file is the resume point.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            using HttpRequestMessage request = new(HttpMethod.Get, host + "/download/" + FileName(version));
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Bounds the wait for response headers; the loop restarts the timer after each chunk.
            attempt.CancelAfter(Stall);
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token);
            // A 416 here leaves the part untouched; the move and checksum after the loop decide
            // whether it is complete.
            if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return;
            response.EnsureSuccessStatusCode();
            HttpContentHeaders content = response.Content.Headers;
            bool resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            // A 206 that starts elsewhere cannot be appended; deleting the part makes the next
            // host start from zero.
            if (resumed && content.ContentRange?.From != offset)
            {
                File.Delete(part);
                throw new HttpRequestException("unexpected range");
            }
            // A 200 answer is the whole file, so it replaces the part (FileMode.Create truncates)
            // instead of being appended.
            if (!resumed) offset = 0;
            // Example: resuming at 1,048,576 with Content-Range bytes 1048576-3145727/3145728
            // gives 3,145,728; without Content-Range, offset plus Content-Length is used; an
            // unknown length gives 0.
            long total = resumed ? content.ContentRange?.Length ?? offset + (content.ContentLength ?? 0) : content.ContentLength ?? 0;
            progress(offset, total, 0);
            await using Stream input = await response.Content.ReadAsStreamAsync(attempt.Token);
            await using FileStream output = new(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[80 * 1024];
            // Starting at -200 makes the first chunk report at once.
            long reported = -200;
            long windowAt = clock.ElapsedMilliseconds;
            long windowStart = offset;
            for (int read; (read = await input.ReadAsync(buffer, attempt.Token)) > 0;)
            {
                attempt.CancelAfter(Stall);
                // Written with the caller's token, so the stall timer only cancels the network
                // read.
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                offset += read;
                received += read;
                long now = clock.ElapsedMilliseconds;
                // Reports at most every 200 ms, but always on the final byte.
                if (now - reported >= 200 || offset == total)
                {
                    reported = now;
                    // Elapsed time is floored at 0.2 s so an early chunk cannot yield a huge speed
                    // or divide by zero.
                    progress(offset, total, received / Math.Max(0.2, now / 1000.0));
                }
                // Example: 2 MiB in a 10 s window is 209,715 bytes per second, under 262,144, so
                // with over 4 MiB left a non-last host is dropped; the IOException is caught in
                // the host loop and the next host resumes from the part.
                if (now - windowAt >= SlowWindow.TotalMilliseconds)
                {
                    // Leave room for ordinary network variance and avoid needless mirror switches
                    // during normal installer setup: only truly slow mirrors are abandoned.
                    if ((offset - windowStart) * 1000 / (now - windowAt) < SlowBytesPerSecond
                        && total - offset > SlowMinLeft && !switchedForSpeed && hosts.Count > 1 && host != hosts[^1])
                    {
                        switchedForSpeed = true;
                        throw new IOException("download too slow");
                    }
                    // The window restarts either way, so each check sees only the latest interval.
                    windowAt = now;
                    windowStart = offset;
                }
            }
            // With an unknown length (total 0) an early end goes unnoticed here and only the hash
            // catches it.
            if (total > 0 && offset < total) throw new IOException("download ended early");
        }
    }

    private static async Task<bool> Matches(string file, string sha256, CancellationToken cancel)
    {
        await using FileStream check = File.OpenRead(file);
        byte[] digest = await SHA256.HashDataAsync(check, cancel);
        // ToHexString gives upper case; the comparison accepts either case.
        return Convert.ToHexString(digest).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    // --- offline checks, no process, window or network involved ---

    private sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        internal readonly List<string> Seen = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Trim drops the trailing space when there is no Range, so a plain request shows as
            // the bare host.
            Seen.Add((request.RequestUri!.Host + " " + request.Headers.Range).Trim());
            return Task.FromResult(respond(request));
        }
    }

    private static HttpResponseMessage Serve(byte[] data, long from, long until, bool partial)
    {
        HttpResponseMessage response = new((HttpStatusCode)(partial ? 206 : 200))
        {
            Content = new StreamContent(new MemoryStream(data, (int)from, (int)(until - from))),
        };
        // Content-Length claims everything from 'from' to the end even when the body stops at
        // 'until', which lets SelfTest make a transfer end early.
        response.Content.Headers.ContentLength = data.Length - from;
        if (partial) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, data.Length - 1, data.Length);
        return response;
    }

    internal static async Task SelfTest()
    {
        // The trailing backslash must be trimmed, or the quoted /DIR value would end with a
        // backslash before its closing quote.
        string built = Arguments(@"C:\Program Files\AlroDor Tracker\", @"C:\Temp\update log.txt", 123, "en");
        if (!built.StartsWith("/VERYSILENT ") || !built.Contains(@"/DIR=""C:\Program Files\AlroDor Tracker""")
            || !built.Contains(@"/LOG=""C:\Temp\update log.txt""") || !built.Contains("/WAITFORPID=123")
            || !built.EndsWith("/LANG=en"))
            throw new Exception("Update installer paths or wait arguments malformed");

        // One installer; the first transfer dies after a megabyte and the second host carries it on
        // from there, so the switch happens on the primary's failure.
        byte[] data = new byte[3 * 1024 * 1024];
        // A fixed seed gives the same 3 MiB payload every run.
        new Random(7).NextBytes(data);
        string sha = Convert.ToHexString(SHA256.HashData(data));
        string folder = Path.Combine(Path.GetTempPath(), "upd-selftest-" + Guid.NewGuid().ToString("N"));
        string[] hosts = ["http://a.test", "http://b.test"];
        Action<long, long, double> quiet = (_, _, _) => { };
        try
        {
            // a.test sends one MiB while declaring three, so its transfer ends early; b.test
            // answers the Range with 206 from the requested offset.
            FakeServer split = new(r => r.RequestUri!.Host == "a.test"
                ? Serve(data, 0, 1024 * 1024, false)
                : Serve(data, RangeFrom(r), data.Length, RangeFrom(r) > 0));
            string file = await Download(new HttpClient(split), hosts, "9.9.7", sha, folder, quiet, CancellationToken.None);
            if (!File.ReadAllBytes(file).AsSpan().SequenceEqual(data) || File.Exists(file + ".part")
                || string.Join("|", split.Seen) != "a.test|b.test bytes=1048576-")
                throw new Exception("Update download did not resume on the mirror: " + string.Join("|", split.Seen));

            // The same version again touches no network at all, and still returns the same file.
            FakeServer none = new(_ => throw new Exception("request"));
            // Any request would throw, so a zero count shows the file came from disk.
            if (await Download(new HttpClient(none), hosts, "9.9.7", sha, folder, quiet, CancellationToken.None) != file
                || none.Seen.Count != 0) throw new Exception("Verified update installer was not reused");

            // A different version is told apart by its file name, and a bad checksum leaves nothing
            // behind to be installed by mistake.
            byte[] junk = (byte[])data.Clone();
            // One flipped bit makes the hash differ from sha.
            junk[5] ^= 1;
            string bad = Path.Combine(folder, FileName("9.9.8"));
            try
            {
                await Download(new HttpClient(new FakeServer(_ => Serve(junk, 0, junk.Length, false))), hosts, "9.9.8", sha, folder, quiet, CancellationToken.None);
                throw new Exception("Update checksum mismatch accepted");
            }
            catch (InvalidDataException) { }
            if (File.Exists(bad) || File.Exists(bad + ".part")) throw new Exception("Update checksum mismatch left a file");

            // A partial file that belongs to an outdated offer is thrown away, and the download
            // starts again from zero instead of appending a full answer to it.
            string restart = Path.Combine(folder, FileName("9.9.9"));
            // The planted 1 MiB part makes the request carry a Range that the server then ignores.
            File.WriteAllBytes(restart + ".part", junk.AsSpan(0, 1024 * 1024).ToArray());
            FakeServer full = new(_ => Serve(data, 0, data.Length, false));
            double slowest = 0;
            // The full 200 answer must truncate the part, not extend it; slowest starts at 0 and
            // catches any negative speed, and the 9.9.7 installer must be gone as an older
            // version.
            if (await Download(new HttpClient(full), hosts, "9.9.9", sha, folder, (_, _, speed) => slowest = Math.Min(slowest, speed), CancellationToken.None) != restart || slowest < 0
                || full.Seen.Single() != "a.test bytes=1048576-"
                || !File.ReadAllBytes(restart).AsSpan().SequenceEqual(data) || File.Exists(file) || File.Exists(restart + ".part"))
                throw new Exception("Update download did not restart cleanly after a full answer");
        }
        finally
        {
            // Cleanup errors are ignored so they cannot mask the test's result.
            try { Directory.Delete(folder, true); } catch { }
        }
    }
}
