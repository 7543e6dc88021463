/*
 * Plays named alert sounds and speaks text aloud. Play turns a name into a WAV path, either a
 * Windows media file or an embedded resource copied into the local sounds folder, and plays it
 * with a MediaPlayer held in a shared set until it ends or fails. A missing file, an unknown name
 * or an error falls back to the asterisk system sound. Say reuses one synthesizer and cancels any
 * speech in progress before speaking, which is also what SayStop does.
 */
using System.IO;
using System.Media;
using System.Windows.Media;

namespace AionDropTracker.Services;

/// <summary>Plays alert sounds: Windows system tones or bundled sounds.</summary>
static class AlertSound
{
    // MediaPlayer instances stay rooted until playback ends.
    static readonly object Gate = new();
    static readonly HashSet<MediaPlayer> ActivePlayers = [];

    internal static void Play(string sound, double volume)
    {
        if (App.Smoke) return;
        try
        {
            // Names match case-insensitively, but generated names reach ExtractGenerated as given,
            // so their case carries into the file and resource names.
            var path = sound.ToLowerInvariant() switch
            {
                "chime" => ExtractChime(),
                "bell" => Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "Media", "Alarm01.wav"),
                "ping" => Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "Media", "Windows Ding.wav"),
                "default" => Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows), "Media", "Windows Notify System Generic.wav"),
                "ach-soft" or "ach-ready" or "boss-gong" or "pet-pling" or "pet-level"
                    or "shugo-festival" or "pickup-sparkle" or "warning-double"
                    or "rift-portal" or "pass-fanfare" => ExtractGenerated(sound),
                _ => null
            };
            if (path is null || !File.Exists(path)) { SystemSounds.Asterisk.Play(); return; }
            // Volume is clamped to 0–1, so 1.5 plays at full volume.
            var player = new MediaPlayer { Volume = Math.Clamp(volume, 0, 1) };
            player.MediaEnded += (_, _) => Close(player);
            player.MediaFailed += (_, _) => Close(player);
            // Added under the lock; Close removes it when playback ends or fails.
            lock (Gate) ActivePlayers.Add(player);
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
        }
        catch
        {
            try { SystemSounds.Asterisk.Play(); } catch { }
        }
    }

    /// <summary>Extracts the Cube chime once to %LocalAppData% and returns its path.</summary>
    static string? ExtractChime()
    {
        if (App.Smoke) return null;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlroDor", "sounds");
        var target = Path.Combine(dir, "cube_chime.wav");
        // An existing file is reused as it is, without being compared to the embedded resource.
        if (File.Exists(target)) return target;
        using var resource = typeof(AlertSound).Assembly
            .GetManifestResourceStream("AionDropTracker.cube_chime.wav");
        if (resource is null) return null;
        Directory.CreateDirectory(dir);
        using var output = File.Create(target);
        resource.CopyTo(output);
        return target;
    }

    static string? ExtractGenerated(string name)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlroDor", "sounds");
        // The resource is looked up as "AionDropTracker.sounds." plus the name plus ".wav", and
        // the copy keeps the same file name, so "boss-gong" becomes boss-gong.wav.
        var target = Path.Combine(dir, name + ".wav");
        if (File.Exists(target)) return target;
        using var resource = typeof(AlertSound).Assembly
            .GetManifestResourceStream("AionDropTracker.sounds." + name + ".wav");
        if (resource is null) return null;
        Directory.CreateDirectory(dir);
        using var output = File.Create(target);
        resource.CopyTo(output);
        return target;
    }

    static void Close(MediaPlayer player)
    {
        // Stop or Close may throw, and the player is still removed from the set afterwards.
        try { player.Stop(); player.Close(); } catch { }
        lock (Gate) ActivePlayers.Remove(player);
    }

    /// <summary>
    /// Kept between calls so SayStop can cancel what is being spoken.
    /// </summary>
    static System.Speech.Synthesis.SpeechSynthesizer? _speech;

    /// <summary>
    /// Speaks text at a 0–1 volume in the named voice; with no name, in the first installed voice
    /// of the UI language (en, otherwise ru), else the system voice. False when the named voice is
    /// missing or speech could not start.
    /// </summary>
    internal static bool Say(string text, double volume, string? voice)
    {
        if (App.Smoke) return false;
        try
        {
            // The synthesizer is created on first use and kept, so later calls reuse its output
            // device and voice.
            if (_speech is null)
            {
                _speech = new System.Speech.Synthesis.SpeechSynthesizer();
                _speech.SetOutputToDefaultAudioDevice();
            }
            var voices = _speech.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
            var chosen = string.IsNullOrEmpty(voice)
                ? voices.FirstOrDefault(v => v.Culture.TwoLetterISOLanguageName == (Lang.Language == "en" ? "en" : "ru"))
                : voices.FirstOrDefault(v => v.Name == voice);
            // A named voice that is not installed or is disabled ends the call here, before the
            // voice or the volume is changed.
            if (chosen is null && !string.IsNullOrEmpty(voice)) return false;
            // With no name given and no voice in the wanted language, the synthesizer keeps
            // whatever voice it already had.
            if (chosen is not null) _speech.SelectVoice(chosen.Name);
            // SpeechSynthesizer.Volume accepts only 0 to 100, so 0.65 becomes 65.
            _speech.Volume = (int)Math.Clamp(Math.Round(volume * 100), 0, 100);
            // Cancelling first means new text replaces speech still in progress instead of queuing
            // behind it.
            _speech.SpeakAsyncCancelAll();
            _speech.SpeakAsync(text);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Stops what Say is speaking.</summary>
    internal static void SayStop()
    {
        // Does nothing before the first Say, because until then no synthesizer exists.
        try { _speech?.SpeakAsyncCancelAll(); } catch { }
    }
}
