/*
 * Appends each alert as one JSON line holding its UTC time, category and text to a file per UTC
 * day. The folder is under the base directory in smoke mode and under local application data
 * otherwise.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services;

static class AlertHistory
{
    internal static string Folder => App.Smoke
        ? Path.Combine(AppContext.BaseDirectory, "alert-history")
        : Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "AlroDor", "alert-history");

    internal static void Record(string category, string text)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var now = DateTimeOffset.UtcNow;
            var file = Path.Combine(Folder, $"{now:yyyy-MM-dd}.jsonl");
            File.AppendAllText(file, JsonSerializer.Serialize(new
            {
                At = now, Category = category, Text = text
            }) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
