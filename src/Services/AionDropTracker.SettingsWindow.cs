/*
 * Stores the selected resource keys, the Accepted flag, a sound switch and a 0–100 volume as
 * indented JSON under the local application-data folder, and plays a found-resource cue at that
 * volume. Load returns defaults when the file is missing, unreadable or malformed, then clamps the
 * volume and runs Migrate. Save writes a temporary file and moves it over the target, so a
 * half-written file never replaces the old one. Both return at once in smoke mode. GatheringSound
 * keeps one volume-scaled copy of the embedded cue and its player.
 */
using System.IO;
using System.Text.Json;

namespace AionDropTracker.Services;

internal sealed class GatheringSettings
{
    public int SelectedKey { get; set; }
    public List<int> SelectedKeys { get; set; } = new();
    public bool Accepted { get; set; }
    public bool Sound { get; set; } = true;
    public int Volume { get; set; } = 50;
    private static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "resource-radar.json");
    /// <summary>
    /// Moves a nonzero SelectedKey into the list once and zeroes it, then empties the list whenever
    /// Accepted is false.
    /// </summary>
    internal void Migrate() { if (SelectedKey != 0 && !SelectedKeys.Contains(SelectedKey)) SelectedKeys.Add(SelectedKey); SelectedKey = 0; if (!Accepted) SelectedKeys.Clear(); }
    internal static GatheringSettings Load()
    {
        if (App.Smoke) return new();
        try { var value = JsonSerializer.Deserialize<GatheringSettings>(File.ReadAllText(Path)) ?? new(); value.Volume = Math.Clamp(value.Volume, 0, 100); value.Migrate(); return value; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
    internal void Save()
    {
        if (App.Smoke) return;
        Volume = Math.Clamp(Volume, 0, 100);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        string temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, Path, true);
    }
}
internal static class GatheringSound
{
    private static System.Media.SoundPlayer? _player;
    private static MemoryStream? _stream;
    private static int _volume = -1;
    internal static void Play(int volume)
    {
        if (App.Smoke || volume <= 0) return;
        try
        {
            volume = Math.Clamp(volume, 0, 100);
            // Rebuilt only when the volume changes, so repeated cues at one volume reuse the
            // loaded player.
            if (_player is null || _volume != volume)
            {
                _player?.Dispose(); _stream?.Dispose();
                using var source = typeof(GatheringSound).Assembly.GetManifestResourceStream("AionDropTracker.resource_found.wav")!;
                using var copy = new MemoryStream(); source.CopyTo(copy); byte[] bytes = copy.ToArray();
                // The generated cue is PCM after a canonical 44-byte header; adjust only sample amplitude.
                for (int i = 44; i + 1 < bytes.Length; i += 2)
                { short sample = (short)(BitConverter.ToInt16(bytes, i) * volume / 100); bytes[i] = (byte)sample; bytes[i + 1] = (byte)(sample >> 8); }
                // The stream stays in a field because the player reads from it; both are disposed
                // on the next rebuild.
                _stream = new MemoryStream(bytes, false);
                _player = new System.Media.SoundPlayer(_stream); _player.Load(); _volume = volume;
            }
            _player.Play();
        }
        catch { }
    }
}
