/*
 * Checks license keys, starts trials and restores keys by POSTing JSON to a single license
 * endpoint on each host in Hosts in turn. A non-success status or any exception moves on to the
 * next host. Every request carries the device hash from Hwid, which is built from SMBIOS firmware
 * fields, a MAC address and, failing those, the registry MachineGuid; Trial also sends Seat. Check
 * and Restore turn replies into Answer through ParseAnswer. Send is a replaceable delegate, so
 * TransportSelfTest can inject fake responses and put the original back in finally.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace AionDropTracker.Services;

/// <summary>License client: key checks, self-service trial and key restore against the license hosts, with a mirror fallback.
/// Network and server failures return null so callers can fall back on their cached answer.</summary>
public static class License
{
    internal const bool MainPaymentPaused = false;
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>
    /// Each entry pairs a plan length in days with a key, two price strings and a purchase URL. The
    /// prices stay strings here and are never parsed.
    /// </summary>
    internal static readonly (int Days, string Key, string Amount, string Usd, string Url)[] BuyLinks =
    {
        (7, "week", "349", "5.00", "https://shop.example/lots/offer?id=1001"),
        (30, "month", "990", "9.99", "https://shop.example/lots/offer?id=1002"),
        (90, "quarter", "2490", "24.99", "https://shop.example/lots/offer?id=1003"),
        (365, "year", "7490", "74.99", "https://shop.example/lots/offer?id=1004")
    };

    /// <summary>
    /// Order matters: the second host is tried only after the first one throws or returns a
    /// non-success status (other than 429 in Check and Trial).
    /// </summary>
    static readonly string[] Hosts = ["https://license.example", "https://license-mirror.example"];

    /// <summary>
    /// Smbios calls this twice: first with a null buffer and zero size to learn the needed size,
    /// then to fill the buffer. A return of 0 means failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);
    /// <summary>
    /// Filled by the first Hwid call and returned as is afterwards, so HwidSources also reflects
    /// that first computation only.
    /// </summary>
    private static string? _hwid;

    public static string HwidSources { get; private set; } = "";

    static HttpClient CreateHttp()
    {
        // Connect is capped at 8 s and each whole request at 20 s. Pooled connections are recycled
        // after 5 minutes so a long-running process picks up host address changes.
        HttpClient client = new(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        // ToString(3) yields major.minor.build, for example "1.4.2", with no revision part.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TeamMate/" + typeof(License).Assembly.GetName().Version!.ToString(3));
        return client;
    }

    static readonly HttpClient Http = CreateHttp();

    /// <summary>Transport seam for endpoint-independent tests.</summary>
    static Func<string, string, Task<HttpResponseMessage>> Send =
        (url, body) => Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));

    /// <summary>
    /// Restore sets this to true before trying hosts and clears it only when a host returns a
    /// parseable answer. After a null result, true therefore means an outage and false means the
    /// server found no key.
    /// </summary>
    internal static bool RestoreUnavailable { get; private set; }

    /// <summary>Diagnostic only: never credentials, licence keys, request bodies, or response bodies.
    /// Same host and scope usually repeat while the app is offline; keep one bounded file.</summary>
    static void NetworkLog(string host, string scope, string result)
    {
        if (App.Smoke) return;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "license-network.log");
            // Once the file passes 262,144 bytes (256 KiB), new lines are dropped; the file is
            // never rotated or truncated here.
            if (File.Exists(path) && new FileInfo(path).Length > 262_144) return;
            // The O format gives an ISO 8601 round-trip UTC timestamp, and only the host name is
            // logged, not the scheme or path.
            File.AppendAllText(path, $"{DateTime.UtcNow:O} {scope} {new Uri(host).Host} {result}\n");
        }
        catch { }
    }

    /// <summary>
    /// A timeout from HttpClient.Timeout surfaces as TaskCanceledException and becomes "timeout".
    /// Anything else, such as a JsonException from parsing, becomes "response:JsonException".
    /// </summary>
    static string Failure(Exception error) => error switch
    {
        HttpRequestException request => "network:" + request.HttpRequestError,
        TaskCanceledException or OperationCanceledException => "timeout",
        _ => "response:" + error.GetType().Name
    };

    /// <summary>Parses the API response shape before individual refresh sites read fields.</summary>
    static Answer ParseAnswer(in JsonElement r, DateTimeOffset? date)
    {
        // A body like {"valid":"yes"} or a JSON array fails here. The caller's catch then logs it
        // and tries the next host instead of granting anything.
        if (r.ValueKind != JsonValueKind.Object
            || !r.TryGetProperty("valid", out JsonElement valid)
            || valid.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new JsonException("Invalid license response shape");
        // ServerNow comes from the HTTP Date header plus one second, in Unix milliseconds: a
        // header at t seconds yields (t+1)*1000, and a missing header gives null. Moved is true
        // only for a literal JSON true.
        return new Answer(
            valid.ValueKind == JsonValueKind.True,
            Long(r, "until"), Str(r, "plan"), Str(r, "reason"), Long(r, "moveAfter"),
            r.TryGetProperty("moved", out _) && r.GetProperty("moved").ValueKind == JsonValueKind.True,
            Str(r, "replacedBy"),
            date is { } observed ? observed.AddSeconds(1).ToUnixTimeMilliseconds() : null);
    }

    /// <summary>Check a saved key. Non-blocking: an unreachable server -> null, callers fall back on the cache.</summary>
    public static async Task<Answer?> Check(string key, string? previous = null)
    {
        // Keys are trimmed and uppercased before sending, so " dba2-0000" goes out as "DBA2-0000".
        // A null previous is serialized as null.
        string body = JsonSerializer.Serialize(new { key = key.Trim().ToUpperInvariant(), hwid = Hwid(), previous = previous?.Trim().ToUpperInvariant() });
        foreach (string h in Hosts)
        {
            try
            {
                using HttpResponseMessage r = await Send(h + "/api/payments/license", body);
                NetworkLog(h, "check", "HTTP=" + (int)r.StatusCode);
                // A 429 returns at once without trying the mirror. Explain maps the resulting
                // "busy" reason to its text.
                if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return new Answer(false, null, null, "busy", null, false);
                // Any other non-success status falls through to the next host.
                if (!r.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                return ParseAnswer(doc.RootElement, r.Headers.Date);
            }
            catch (Exception e) { NetworkLog(h, "check", Failure(e)); }
        }
        // Null means no host gave a usable answer, which is distinct from an Answer with Valid
        // false.
        return null;
    }

    /// <summary>Starts a trial for this device. Returns the key, or the server's reason.</summary>
    public static async Task<(string? Key, string? Reason)> Trial()
    {
        // Seat may be null and is then sent as JSON null.
        string body = JsonSerializer.Serialize(new { trial = 1, hwid = Hwid(), seat = Seat() });
        foreach (string h in Hosts)
        {
            try
            {
                using HttpResponseMessage r = await Send(h + "/api/payments/license", body);
                NetworkLog(h, "trial", "HTTP=" + (int)r.StatusCode);
                if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests) return (null, "busy");
                if (!r.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // A key counts only if it is a non-empty string. Otherwise the server's reason is
                // returned, or "unknown" if it gave none, and the mirror is not tried.
                if (root.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.String)
                {
                    var inviteKey = key.GetString();
                    if (inviteKey is { Length: > 0 }) return (inviteKey, null);
                }
                return (null, root.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
                    ? reason.GetString() : "unknown");
            }
            catch (Exception e) { NetworkLog(h, "trial", Failure(e)); }
        }
        // A null key together with a null reason means every host failed, as opposed to a refusal,
        // which always carries a reason.
        return (null, null);
    }

    /// <summary>Recovers the key registered for this device.</summary>
    public static async Task<(string Key, Answer Answer)?> Restore()
    {
        RestoreUnavailable = true;
        string body = JsonSerializer.Serialize(new { restore = 1, hwid = Hwid() });
        foreach (string h in Hosts)
        {
            try
            {
                using HttpResponseMessage r = await Send(h + "/api/payments/license", body);
                NetworkLog(h, "restore", "HTTP=" + (int)r.StatusCode);
                if (!r.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                JsonElement root = doc.RootElement;
                // Parsing comes before the key check so that a malformed shape throws and moves on
                // to the next host.
                Answer answer = ParseAnswer(root, r.Headers.Date);
                // A missing key with valid false is the server saying no license exists for this
                // device. A missing key with valid true is treated as malformed.
                if (!root.TryGetProperty("key", out JsonElement key))
                {
                    if (answer.Valid) throw new JsonException("Valid restore omitted key");
                    RestoreUnavailable = false;
                    return null;
                }
                if (key.ValueKind != JsonValueKind.String || key.GetString() is not { Length: > 0 } restored)
                    throw new JsonException("Invalid restore key shape");
                RestoreUnavailable = false;
                return (restored, answer);
            }
            catch (Exception e) { NetworkLog(h, "restore", Failure(e)); }
        }
        // Reached only when every host failed or threw, so RestoreUnavailable is still true.
        return null;
    }

    /// <summary>
    /// Transport-only self-test: route one license check through the primary host, forced failure, and mirror
    /// host, then check how restore reports a missing license and an outage.
    /// </summary>
    internal static async Task TransportSelfTest()
    {
        // The real transport is saved here; finally puts it back even if an assertion throws.
        Func<string, string, Task<HttpResponseMessage>> original = Send;
        int calls = 0;
        try
        {
            // The first call throws, standing in for a primary host failure, and the second
            // succeeds. A working fallback therefore gives Valid true after exactly 2 calls.
            Send = (_, _) =>
            {
                calls++;
                if (calls == 1) throw new HttpRequestException("fixture");
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent("{\"valid\":true,\"until\":1999999999999,\"plan\":\"test\"}")
                });
            };
            Answer? answer = await Check("DBA2-0000-0000-0000");
            if (answer?.Valid != true || calls != 2) throw new Exception("License mirror recovery failed");

            // HTML fails JsonDocument.Parse on both hosts, so Check must return null rather than
            // an answer.
            Send = (_, _) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("<html>blocked</html>")
            });
            if (await Check("DBA2-0000-0000-0000") is not null)
                throw new Exception("HTML response granted a license");

            // The reply has valid false and no key, so the first host ends Restore with null and
            // RestoreUnavailable false.
            Send = (_, _) => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"valid\":false,\"reason\":\"unknown\"}")
            });
            if ((await Restore()) is not null || RestoreUnavailable)
                throw new Exception("No matching license was mistaken for a network outage");

            // Every send throws, so both hosts fail and RestoreUnavailable must remain true.
            Send = (_, _) => throw new TaskCanceledException();
            if ((await Restore()) is not null || !RestoreUnavailable)
                throw new Exception("Restore outage was not marked transient");
        }
        finally
        {
            Send = original;
            // Reset so the self-test leaves no outage flag behind.
            RestoreUnavailable = false;
        }
    }

    /// <summary>
    /// A null or unlisted reason falls to the default text. For "devices", MoveAfter is read as
    /// Unix milliseconds and shown in local time.
    /// </summary>
    public static string Explain(Answer a) => a.Reason switch
    {
        "unknown" => Lang.L("cs480"),
        "revoked" => Lang.L("cs481"),
        "expired" => Lang.L("cs482"),
        "devices" => a.MoveAfter is { } t ? Lang.L("cs483", DateTimeOffset.FromUnixTimeMilliseconds(t).LocalDateTime) : Lang.L("cs484"),
        "busy" => Lang.L("cs485"),
        "trial-ip" => Lang.L("proTrialIp"),
        "trial-cap" => Lang.L("proTrialCap"),
        "trial-off" => Lang.L("proTrialOff"),
        _ => Lang.L("cs486")
    };

    /// <summary>
    /// A missing field or one of the wrong kind yields null; for example, "until":"123" as a string
    /// gives null. A fractional number makes GetInt64 throw, which the callers' catch treats as a
    /// failed host.
    /// </summary>
    static long? Long(in JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
    static string? Str(in JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Seat anchor for the trial: a hash of the motherboard serial and BIOS UUID, skipping known generic values.
    /// Returns null when neither is usable, so we never gate on a fake ID.</summary>
    internal static string? Seat()
    {
        try
        {
            // UUIDs are compared exactly against the uppercase hex that Smbios produces; any
            // listed value is dropped.
            string[] shared = ["03000200040005000006000700080009", "00020003000400050006000700080009"];
            // Board serials are compared after trimming and lowercasing.
            string[] boards = ["bsn12345678901234567", "0123456789", "1234567890", "12345678", "mb-1234567890", "type2 - board serial number", "chassis serial number", "serial", "invalid", "unknown"];
            // Only u: and b: parts count here, never the CPU ID, so a machine with only a CPU ID
            // gets a null seat.
            var parts = Smbios().Where(x => (x.StartsWith("b:") && !boards.Contains(x[2..].Trim().ToLowerInvariant()))
                                         || (x.StartsWith("u:") && !shared.Contains(x[2..]))).ToList();
            // The "alrodor-seat|" prefix makes this hash differ from Hwid even when the same
            // parts are used.
            return parts.Count == 0 ? null : Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("alrodor-seat|" + string.Join('|', parts)))).ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>Device ID. SMBIOS first, then MAC, and MachineGuid only as a last resort
    /// because it is wiped by a reinstall or profile change, turning a legit paid key into "device limit reached".</summary>
    public static string Hwid()
    {
        if (_hwid != null) return _hwid;
        var parts = new List<string>();
        // The order of parts (uuid, board, MAC, then cpu) feeds the hash, so reordering these
        // steps changes every device ID.
        try { parts.AddRange(Smbios().Where(x => !x.StartsWith("c:"))); } catch { } // uuid + board
        try { var m = Mac(); if (m != null) parts.Add("m:" + m); } catch { }
        try { parts.AddRange(Smbios().Where(x => x.StartsWith("c:"))); } catch { }   // cpu, last
        // MachineGuid is added only when nothing but a CPU ID was found. If the registry read
        // gives null, the part is just "mg:".
        if (!parts.Any(x => !x.StartsWith("c:")))
        {
            try { parts.Add("mg:" + Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString()); } catch { }
        }
        // Records which prefixes were used, for example "u,b,m,c", without revealing the values.
        HwidSources = string.Join(",", parts.Select(x => x[..x.IndexOf(':')]));
        return _hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alrodor-hwid|" + string.Join('|', parts)))).ToLowerInvariant();
    }

    /// <summary>Primary MAC: only real Ethernet/Wi-Fi, skipping virtual + VPN adapters, pick the first stable one.</summary>
    private static string? Mac()
    {
        // Each word is matched case-insensitively against the adapter description and name joined
        // together.
        string[] virtualWords = ["virtual", "vpn", "hyper-v", "vmware", "virtualbox", "tap-", "tunnel", "loopback",
            "bluetooth", "wan miniport", "npcap", "wireguard", "zerotier", "hamachi", "radmin", "tailscale", "openvpn", "remote ndis", "usb"];
        var ifs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        && !virtualWords.Any(w => (n.Description + " " + n.Name).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(n => (Ethernet: n.NetworkInterfaceType == NetworkInterfaceType.Ethernet, Address: n.GetPhysicalAddress().ToString()))
            .Where(x => x.Address.Length == 12 && !Junk(x.Address) && (Convert.ToByte(x.Address[..2], 16) & 2) == 0) // skip locally-administered
            .OrderByDescending(x => x.Ethernet).ThenBy(x => x.Address, StringComparer.Ordinal).ToList();
        return ifs.Count > 0 ? ifs[0].Address : null; // physical Ethernet first, else a real Wi-Fi
    }

    /// <summary>
    /// Rejects blank values, values made of one repeated character such as "0000" or "FFFF", and
    /// common placeholder text.
    /// </summary>
    static bool Junk(string? s) => string.IsNullOrWhiteSpace(s)
        || s.Trim().ToLowerInvariant() is { } v && (v.Distinct().Count() <= 1 || v.Contains("to be filled") || v.Contains("default string") || v.Contains("not specified")
            || v.Contains("not applicable") || v is "none" or "system serial number" or "base board serial number" or "123456789" or "n/a" or "oem");

    /// <summary>Stable anchors from raw SMBIOS: BIOS UUID, motherboard serial, CPU ID.</summary>
    private static IEnumerable<string> Smbios()
    {
        uint size = GetSystemFirmwareTable(0x52534D42, 0, null, 0); // 'RSMB'
        if (size == 0) yield break;
        var buf = new byte[size];
        if (GetSystemFirmwareTable(0x52534D42, 0, buf, size) == 0) yield break;
        // The raw table has an 8-byte header with its data length at offset 4. The end is clamped
        // to the buffer in case that length overstates it.
        int total = BitConverter.ToInt32(buf, 4);
        int p = 8, end = Math.Min(buf.Length, 8 + total);
        string? id = null, board = null, cpu = null;
        // Each structure is a formatted area of flen bytes followed by a string set that ends with
        // two zero bytes.
        while (p + 4 <= end)
        {
            byte type = buf[p]; byte flen = buf[p + 1];
            // A length under the 4-byte header or one running past the data stops the scan instead
            // of reading out of range.
            if (flen < 4 || p + flen > end) break;
            var strings = new List<string>();
            int i = p + flen;
            if (i + 1 < end && buf[i] == 0 && buf[i + 1] == 0) i += 2; // structure with no strings
            else
            {
                // Reads zero-terminated strings until an empty one, which marks the end of the
                // set.
                do { int s = i; while (i < end && buf[i] != 0) i++; strings.Add(Encoding.ASCII.GetString(buf, s, i - s)); i++; } while (i < end && buf[i] != 0);
                i++;
            }
            if (type == 1 && flen >= 24 && id == null) // System Information, UUID at +8
            {
                var uuid = new byte[16]; Array.Copy(buf, p + 8, uuid, 0, 16);
                string u = Convert.ToHexString(uuid);
                if (!Junk(u)) id = u;
            }
            else if (type == 2 && board == null && !Junk(SmStr(buf, ref p, ref flen, strings, 7)))
                board = SmStr(buf, ref p, ref flen, strings, 7)!.Trim(); // Baseboard Serial Number
            else if (type == 4 && cpu == null && flen >= 16) // Processor Info: ProcessorID = 8 bytes at offset +8
            {
                string c = Convert.ToHexString(buf, p + 8, 8);
                if (!Junk(c)) cpu = c;
            }
            else if (type == 127) break;
            // Moves to the next structure, just past this one's string set.
            p = i;
        }
        // Values are yielded in u, b, c order whatever order the table held them in.
        if (id != null) yield return "u:" + id;
        if (board != null) yield return "b:" + board;
        if (cpu != null) yield return "c:" + cpu;
    }

    /// <summary>
    /// The byte at offset is a 1-based string index, and 0 means no string; for example, an index
    /// of 2 returns strings[1].
    /// </summary>
    static string? SmStr(byte[] buf, ref int p, ref byte flen, List<string> strings, int offset)
        => flen > offset && buf[p + offset] is { } idx && idx > 0 && idx <= strings.Count ? strings[idx - 1] : null;

    /// <summary>
    /// MoveAfter and ServerNow are Unix milliseconds. Moved defaults to false and the other
    /// optional fields default to null.
    /// </summary>
    public sealed record Answer(bool Valid, long? Until, string? Plan, string? Reason, long? MoveAfter = null, bool Moved = false, string? ReplacedBy = null, long? ServerNow = null);
}
