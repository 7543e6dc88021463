/*
 * Appends one JSON line per pet observation outcome to a log under the local application data
 * folder, and does nothing in smoke mode.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AionDropTracker.Services
{
    internal static class PetSyncDiagnostics
    {
        internal static void Record(PetObservation item, string outcome, int pending)
        {
            if (App.Smoke)
            {
                return;
            }
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DBAion2");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "pet-sync.log");
                // Past 2 MiB the log is moved to a .old file, replacing any earlier one, so the
                // log and one older copy remain.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                {
                    File.Move(path, path + ".old", true);
                }
                // Only the first 12 hex digits of the SHA-256 of the character name are written,
                // never the name itself.
                string fingerprint = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(item.Character)))[..12];
                // One object per line. entries is null for pickups, and ageMs is the time from
                // ObservedAt to the UTC clock when the line is written.
                File.AppendAllText(path, JsonSerializer.Serialize(new
                {
                    loggedAt = DateTime.UtcNow,
                    observedAt = item.ObservedAt,
                    sequence = item.Sequence,
                    epoch = item.Epoch,
                    character = fingerprint,
                    server = item.Server,
                    kind = item.Snapshot == null ? "pickup" : "snapshot",
                    itemId = item.SoulItem,
                    count = item.Count,
                    entries = item.Snapshot?.Length,
                    outcome,
                    pending,
                    ageMs = (DateTime.UtcNow - item.ObservedAt).TotalMilliseconds,
                }) + Environment.NewLine);
            }
            catch
            {
                // Diagnostics must never affect capture or synchronization.
            }
        }
    }
}
