/*
 * Builds a support ZIP holding environment metadata and the redacted tails of known log files.
 * Export collects version, OS, culture, process counts and package file versions into a text
 * buffer. AddLogs then walks fixed log locations, and AddLog adds each log's tail, passed through
 * Redact, to the archive while appending a status line to the same buffer. That buffer is written
 * as diagnostics.txt only after all logs are processed. SelfTest checks Redact against sample
 * secrets, and ExportSelfTest builds a fixture folder, exports from it and verifies the archive's
 * entry names and contents.
 */
using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Reflection; using System.Text; using System.Text.RegularExpressions;
namespace AionDropTracker.Services;
static class SupportDiagnostics
{
    internal static string Export(string? destination = null, string? localRoot = null, string? roamingRoot = null)
    {
        var directory = destination ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // A destination that is blank or doesn't exist, including a missing desktop, falls back to
        // the application directory instead of failing.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) directory = AppContext.BaseDirectory;
        // The six GUID hex characters keep two exports made in the same second from sharing a
        // name, which matters because Create mode fails if the file already exists.
        var path = Path.Combine(directory, $"TeamMate-support-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.zip");
        var metadata = new StringBuilder();
        metadata.AppendLine("TeamMate diagnostics");
        metadata.AppendLine($"Created UTC: {DateTime.UtcNow:O}");
        metadata.AppendLine($"Created local: {DateTimeOffset.Now:O}; time zone: {TimeZoneInfo.Local.Id}");
        metadata.AppendLine($"Version: {typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}");
        metadata.AppendLine($"Windows: {Environment.OSVersion.VersionString}; 64-bit OS: {Environment.Is64BitOperatingSystem}");
        metadata.AppendLine($"UI culture: {System.Globalization.CultureInfo.CurrentUICulture.Name}");
        // Process names are given without the .exe extension, and each Process is disposed at once
        // because only the count is reported.
        foreach (var name in new[] { "AION2", "AION 2 Farm Tracker", "DBAion2 DPS" })
        {
            var processes = Process.GetProcessesByName(name);
            metadata.AppendLine($"Running {name} processes: {processes.Length}");
            foreach (var p in processes) p.Dispose();
        }
        // The third path is the bundled DPS executable made relative to the base directory, with a
        // default relative path when LatestBundled returns null; the next line joins it back to
        // the base directory.
        foreach (var relative in new[] { "AION 2 Farm Tracker.exe", "AION 2 Farm Tracker.dll", Path.GetRelativePath(AppContext.BaseDirectory, DpsService.LatestBundled() ?? "dps/DBAion2 DPS.exe") })
        {
            var full = Path.Combine(AppContext.BaseDirectory, relative);
            // A file that doesn't exist is reported as missing rather than throwing.
            metadata.AppendLine($"Package file {relative}: {(File.Exists(full) ? FileVersionInfo.GetVersionInfo(full).ProductVersion : "missing")}");
        }
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Logs go in first because AddLogs appends a status line per log to metadata, which
            // diagnostics.txt must include.
            AddLogs(zip, metadata, localRoot, roamingRoot);
            AddText(zip, "diagnostics.txt", metadata.ToString());
            AddText(zip, "CONTENTS.txt", "This archive contains selected TeamMate text logs and basic version information. Logs may include character names, server addresses and game events. Settings, license keys, passwords, packet recordings and game files are not collected. Nothing is uploaded automatically. Send this ZIP only to TeamMate support.\n");
        }
        return path;
    }
    static void AddLogs(ZipArchive zip, StringBuilder metadata, string? localRoot, string? roamingRoot)
    {
        string local = localRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), roaming = roamingRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var trackerRoots = new[] { (Path.Combine(local, "DBAion2"), "tracker") };
        foreach (var (root, prefix) in trackerRoots) foreach (var name in new[] { "cubes.log", "crash.log", "resources.log", "resources.log.1", "render.log", "render.log.1" }) AddLog(zip, metadata, Path.Combine(root, name), $"{prefix}/{name}");
        var dpsRoots = new[] { ("ru.dbaion2.dps", "dps") };
        // Each DPS app is looked up under both the local and roaming roots, producing entries such
        // as dps/roaming/aether.log.1.
        foreach (var (app, prefix) in dpsRoots)
            foreach (var (root, scope) in new[] { (local, "local"), (roaming, "roaming") })
                foreach (var name in new[] { "aether.log", "aether.log.1" }) AddLog(zip, metadata, Path.Combine(root, app, "logs", name), $"{prefix}/{scope}/{name}");
    }
    static void AddLog(ZipArchive zip, StringBuilder metadata, string file, string entry)
    {
        if (!File.Exists(file)) { metadata.AppendLine($"Log {entry}: not present"); return; }
        // Sharing ReadWrite and Delete lets the read succeed while another process still has the
        // log open. For a 5 MB file, start is 5242880 - 2097152 = 3145728; the first line read
        // from there is likely partial and is dropped, so the entry begins on a line boundary.
        // Text is redacted before it is written.
        try { using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); var start = Math.Max(0, input.Length - 2 * 1024 * 1024); input.Seek(start, SeekOrigin.Begin); using var reader = new StreamReader(input); if (start > 0) reader.ReadLine(); var text = Redact(reader.ReadToEnd()); AddText(zip, entry, text); metadata.AppendLine($"Log {entry}: included{(start > 0 ? " (last 2 MB)" : "")}"); }
        catch (Exception ex) { metadata.AppendLine($"Log {entry}: unavailable ({ex.GetType().Name})"); }
    }
    internal static string Redact(string text)
    {
        // The one-second timeout makes Regex throw instead of running unbounded on a huge log.
        text = Regex.Replace(text, @"\bDBA2-[A-Z0-9-]+", "[LICENSE REDACTED]", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        // The prefix is kept through $1, and only the value up to whitespace, comma or semicolon
        // is replaced, so "Bearer abc;" becomes "Bearer [REDACTED];".
        text = Regex.Replace(text, @"(?i)(Bearer\s+|--token\s+|x-dbaion2-token\s*[:=]\s*)[^\s,;]+", "$1[REDACTED]", RegexOptions.None, TimeSpan.FromSeconds(1));
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is matched case-insensitively and hides the account folder name. The
        // replacement is skipped when no profile path is available.
        return string.IsNullOrWhiteSpace(profile) ? text : text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Entries are written as UTF-8 without a byte-order mark.
    /// </summary>
    static void AddText(ZipArchive zip, string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)); writer.Write(text); }
    internal static void SelfTest()
    {
        var clean = Redact("DBA2-TEST-SECRET --token example-secret Bearer bearer-secret x-dbaion2-token: header-secret");
        // The case-insensitive SECRET check catches any remnant of the license-shaped token.
        if (clean.Contains("SECRET", StringComparison.OrdinalIgnoreCase) || clean.Contains("example-secret") || clean.Contains("bearer-secret") || clean.Contains("header-secret")) throw new Exception("Support log redaction failed");
    }
    internal static string ExportSelfTest(string destination)
    {
        SelfTest();
        Directory.CreateDirectory(destination);
        var fake = Path.Combine(destination, "collector-fixture");
        var tracker = Path.Combine(fake, "DBAion2"); Directory.CreateDirectory(tracker);
        File.WriteAllText(Path.Combine(tracker, "resources.log"), "bonus=40 DBA2-TEST-SECRET --token example-secret\n");
        File.WriteAllText(Path.Combine(tracker, "render.log"), "mode=software-only animatedObjects=0\n");
        // licence.key and characters.json are outside the collected name lists, so the checks
        // below expect them to be absent.
        File.WriteAllText(Path.Combine(tracker, "licence.key"), "private-test-key");
        File.WriteAllText(Path.Combine(tracker, "characters.json"), "private-test-settings");
        var dps = Path.Combine(fake, "ru.dbaion2.dps", "logs"); Directory.CreateDirectory(dps);
        File.WriteAllText(Path.Combine(dps, "aether.log"), "integration-native-aether=45 --token example-secret\n");
        // The same fixture folder serves as both the local and the roaming root, so aether.log is
        // collected under dps/local and dps/roaming.
        var path = Export(destination, fake, fake);
        using var archive = ZipFile.OpenRead(path);
        if (!archive.Entries.Any(x => x.FullName == "diagnostics.txt") || !archive.Entries.Any(x => x.FullName == "CONTENTS.txt") || !archive.Entries.Any(x => x.FullName == "tracker/resources.log") || !archive.Entries.Any(x => x.FullName == "tracker/render.log") || !archive.Entries.Any(x => x.FullName == "dps/local/aether.log")) throw new Exception("Support ZIP metadata missing");
        foreach (var entry in archive.Entries)
        {
            // Any entry outside the allowed log name pattern fails the test, which guards against
            // collecting extra files.
            if (entry.FullName is not ("diagnostics.txt" or "CONTENTS.txt") && !Regex.IsMatch(entry.FullName, @"^(tracker|previous-tracker)/(cubes|crash|resources|render)\.log(\.1)?$|^(dps|previous-dps)/(local|roaming)/aether\.log(\.1)?$")) throw new Exception("Unexpected private file in support ZIP: " + entry.FullName);
            using var reader = new StreamReader(entry.Open()); var text = reader.ReadToEnd();
            if (Regex.IsMatch(text, @"\bDBA2-[A-Z0-9-]+", RegexOptions.IgnoreCase)) throw new Exception("License key remained in support ZIP");
            if (text.Contains("example-secret") || text.Contains("private-test-key") || text.Contains("private-test-settings")) throw new Exception("Private fixture content leaked into support ZIP");
        }
        return path;
    }
}
