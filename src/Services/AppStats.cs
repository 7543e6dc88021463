/*
 * Sends a one-off anonymous install ping on a background task. A random 32-hex-character id is
 * kept in the local application data folder, created on first run or when the stored value is
 * malformed. A JSON body with id, first-run flag, version, language and installer tag is posted to
 * a list of hosts in order until one answers. Body and SelfTest let the payload format be checked
 * without network access.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services;

/// Anonymous install counting — the app sends a "hello" carrying nothing about the user:
/// a random 16-byte id the app generates itself, whether that id is new, the version,
/// the UI language and the referral tag recorded by the installer.
internal static class AppStats
{
    /// <summary>
    /// Tried in this order; the second is used only when the first fails to answer with success,
    /// 400 or 429.
    /// </summary>
    private static readonly string[] Hosts = ["https://install-stats.example", "https://install-stats-mirror.example"];
    /// <summary>
    /// One shared client for all calls, with a 15 second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlroDor");

    /// Fire and forget; no-op in the smoke self-test so
    /// test launches never count as installations.
    internal static void Hello()
    {
        if (App.Smoke) return;
        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "install-id");
                var first = !File.Exists(path);
                // A stored id is trimmed before validation, so a trailing newline in the file does
                // not make it invalid.
                var id = first ? NewId() : File.ReadAllText(path).Trim();
                // A corrupt or hand-edited file is replaced and the run counts as first, so the
                // server sees a fresh id.
                if (!IsId(id))
                {
                    id = NewId();
                    first = true;
                }
                // The id file is written only when the id is new; otherwise it is left untouched.
                if (first) File.WriteAllText(path, id);
                var body = Body(id, first, Source());
                foreach (var host in Hosts)
                {
                    try
                    {
                        using var r = await Http.PostAsync(host + "/api/app-hello",
                            new StringContent(body, Encoding.UTF8, "application/json"));
                        // Success, 400 or 429 means a server answered, so the mirror is not tried.
                        // Other status codes or exceptions move on to the next host, and after the
                        // last one the ping is dropped.
                        if (r.IsSuccessStatusCode || (int)r.StatusCode is 400 or 429) return;
                    }
                    catch { }
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Reads installer-src.txt beside the executable, lower-cased. Anything outside 1 to 32
    /// characters of a-z, 0-9 and '-', a missing file or a read error yields "".
    /// </summary>
    private static string Source()
    {
        try
        {
            var f = Path.Combine(AppContext.BaseDirectory, "installer-src.txt");
            var s = File.Exists(f) ? File.ReadAllText(f).Trim().ToLowerInvariant() : "";
            return System.Text.RegularExpressions.Regex.IsMatch(s, "^[a-z0-9-]{1,32}$") ? s : "";
        }
        catch { return ""; }
    }

    private static string NewId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Accepts upper-case hex too, since Uri.IsHexDigit does, while NewId only produces lower case.
    /// </summary>
    private static bool IsId(string s) => s.Length == 32 && s.All(Uri.IsHexDigit);

    internal static string Body(string id, bool first, string src) =>
        JsonSerializer.Serialize(new
        {
            i = id,
            v = typeof(AppStats).Assembly.GetName().Version?.ToString(3) ?? "0",
            f = first,
            l = Lang.Language,
            src,
        });

    /// <summary>
    /// Throws if a fresh id fails validation, "xyz" passes, two ids collide, or the serialized body
    /// does not round-trip the id, first flag and source.
    /// </summary>
    internal static void SelfTest()
    {
        var id = NewId();
        if (!IsId(id) || IsId("xyz") || NewId() == id) throw new Exception("AppStats id");
        using var doc = JsonDocument.Parse(Body(id, true, "rank"));
        if (doc.RootElement.GetProperty("i").GetString() != id ||
            !doc.RootElement.GetProperty("f").GetBoolean() ||
            doc.RootElement.GetProperty("src").GetString() != "rank")
            throw new Exception("AppStats body");
    }
}
