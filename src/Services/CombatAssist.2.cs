/*
 * Polls a DPS service to build a snapshot of active buffs and tracked skill cooldowns, then raises
 * voice or popup alerts from it. Poll first tries the live endpoint, which gives buff end times
 * and last-cast timestamps in milliseconds. If that fails while its status is unknown, Poll falls
 * back for 60 seconds to the fight state and infers casts from rising per-skill hit counts. Both
 * paths record cooldown start times in _cdStart, which Poll turns into remaining seconds and
 * Alerts uses to announce each cycle once. Say creates one synthesizer on first use and reuses it
 * until Dispose.
 */
using System.Speech.Synthesis;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// Бафф-трекер и монитор кулдаунов активных скиллов. Два источника: живой API (баффы с именем
/// и таймером + касты скиллов с ms-таймером) и, если он недоступен, офлайн-режим по сводке
/// состояния боя и скиллам своего персонажа.
/// </summary>
internal sealed class CombatAssist
{
    private readonly AssistSettings _a;
    /// <summary>
    /// Skill id to the UTC time its current cooldown began, taken from the cast timestamp when live
    /// and from the poll time offline.
    /// </summary>
    private readonly Dictionary<int, DateTime> _cdStart = new();
    /// <summary>
    /// Last seen hit count per skill in the current fight, used offline to detect new casts.
    /// </summary>
    private readonly Dictionary<long, long> _hits = new();
    private string? _fight;
    private bool _busy;
    /// <summary>
    /// Null means unknown and live will be tried, true means live answered, false means fallback
    /// since _liveFailedAt.
    /// </summary>
    private bool? _liveApi;
    private DateTime _liveFailedAt;
    /// <summary>
    /// Keys of alerts already spoken; they embed the cooldown start or buff expiry so each cycle
    /// alerts once.
    /// </summary>
    private readonly HashSet<string> _said = new();
    private SpeechSynthesizer? _voice;

    internal CombatAssist(AssistSettings settings) => _a = settings;

    internal bool? LiveApi => _liveApi;

    internal async Task<Snapshot?> Poll(DpsService service)
    {
        // Overlapping calls return null instead of running concurrently; the finally block resets
        // the flag.
        if (_busy) return null;
        _busy = true;
        try
        {
            var now = DateTime.UtcNow;
            // After 60 seconds of fallback the status returns to unknown, so the live endpoint is
            // retried.
            if (_liveApi == false && (now - _liveFailedAt).TotalSeconds > 60) _liveApi = null;
            var buffs = new List<Item>();
            var fighting = false;
            if (_liveApi != false)
            {
                try
                {
                    var d = await service.Live();
                    _liveApi = true;
                    double nowMs = d.Now;
                    fighting = d.Target is not null;
                    // Expired buffs are dropped, and other players' buffs are kept only when
                    // OthersBuffs is set; times become seconds, e.g. EndMs 15000 at Now 12000
                    // leaves 3.
                    foreach (var b in d.Buffs.Where(b => b.EndMs > nowMs && (_a.OthersBuffs || b.FromSelf)))
                        buffs.Add(new Item((int)b.Skill, b.Name ?? AssistData.Of(b.Skill)?.Name ?? "?",
                            b.Icon, (b.EndMs - nowMs) / 1000, b.DurationMs / 1000.0, true, b.FromSelf));
                    foreach (var c in d.Casts)
                    {
                        var s = AssistData.Of(c.Skill);
                        if (s is not { Cd: > 0 }) continue;
                        var t = DateTime.UnixEpoch.AddMilliseconds(c.LastMs);
                        // A timestamp less than Cd minus 0.5 s after the recorded start counts as
                        // the same cycle, so the same LastMs returned on every poll does not
                        // restart the timer.
                        if (_cdStart.TryGetValue(s.Id, out var prev) && (t - prev).TotalSeconds < s.Cd - 0.5) continue;
                        _cdStart[s.Id] = t;
                    }
                }
                catch (HttpRequestException) { if (_liveApi is null) { _liveApi = false; _liveFailedAt = now; } }
                catch (TaskCanceledException) { }
                catch (JsonException) { if (_liveApi is null) { _liveApi = false; _liveFailedAt = now; } }
            }
            // Also runs in the same poll right after the live attempt failed.
            if (_liveApi == false)
            {
                var state = await service.State();
                fighting = state.Active;
                // A new fight id resets hit baselines, so any hits seen on its first poll count as
                // a cast.
                if (state.FightId != _fight) { _fight = state.FightId; _hits.Clear(); }
                var p = state.Players.FirstOrDefault(p => p.IsSelf);
                if (p is not null && state.FightId is { Length: > 0 })
                    foreach (var sk in await service.Skills(p.Id, "current"))
                    {
                        var prev = _hits.GetValueOrDefault(sk.SkillId);
                        _hits[sk.SkillId] = sk.Hits;
                        // Only a rise in hits means a cast; the start is stamped with the poll
                        // time, so accuracy equals the poll interval.
                        if (sk.Hits <= prev) continue;
                        var s = AssistData.Of(sk.SkillId);
                        if (s is not { Cd: > 0 }) continue;
                        if (_cdStart.TryGetValue(s.Id, out var t0) && (now - t0).TotalSeconds < s.Cd - 0.5) continue;
                        _cdStart[s.Id] = now;
                    }
            }
            var cds = new List<Item>();
            foreach (var (key, sk) in _a.Skills)
                if (sk.Cooldown)
                {
                    var s = AssistData.Of(key);
                    // Skips skills unknown to AssistData and skills of another class, unless no
                    // class is set.
                    if (s is null || (s.Class != _a.Class && _a.Class.Length > 0)) continue;
                    // A skill never seen cast counts as ready, with 0 seconds left.
                    var left = _cdStart.TryGetValue(s.Id, out var t) ? Math.Max(0, s.Cd - (now - t).TotalSeconds) : 0;
                    cds.Add(new Item(s.Id, s.Name, s.Icon, left, s.Cd, false, true));
                }
            // Buffs expiring soonest come first; running cooldowns come before ready ones and are
            // sorted by time left.
            var snap = new Snapshot(buffs.OrderBy(b => b.Remaining).ToList(),
                cds.OrderBy(c => c.Remaining <= 0 ? 1 : 0).ThenBy(c => c.Remaining).ToList(), fighting, _liveApi == true);
            Alerts(snap);
            return snap;
        }
        catch { return null; }
        finally { _busy = false; }
    }

    private void Alerts(Snapshot s)
    {
        if (!_a.Voice && !_a.Popup) return;
        foreach (var c in s.Cooldowns)
        {
            if (!(_a.Skills.GetValueOrDefault(c.Key)?.Alert ?? false)) continue;
            var epoch = _cdStart.GetValueOrDefault(c.Key).ToString("O");
            // Warns once when remaining time is within CdWarn, and announces ready only for skills
            // that have a recorded start.
            if (c.Remaining > 0 && c.Remaining <= _a.CdWarn && _said.Add("w|" + c.Key + "|" + epoch))
                Say(_a.VoiceStyle == "name" ? c.Name : Lang.L("caSayCd", c.Name, Math.Ceiling(c.Remaining)));
            else if (c.Remaining <= 0 && c.Total > 0 && _cdStart.ContainsKey(c.Key) && _said.Add("r|" + c.Key + "|" + epoch))
                Say(_a.VoiceStyle == "name" ? c.Name : Lang.L("caSayReady", c.Name));
        }
        foreach (var b in s.Buffs.Where(b => b.FromSelf))
            if (b.Remaining <= _a.BuffWarn && _said.Add($"b|{b.Key}|{Math.Round(b.Total)}|{DateTime.UtcNow.AddSeconds(b.Remaining):HHmm}"))
                Say(_a.VoiceStyle == "name" ? b.Name
                    : _a.SayRemaining ? Lang.L("caSayBuff", b.Name, Math.Ceiling(b.Remaining)) : Lang.L("caSayBuffShort", b.Name));
        // Bounds memory; clearing can let alerts still in range repeat.
        if (_said.Count > 2000) _said.Clear();
    }

    internal void Say(string text)
    {
        if (_a.Popup) AlertToast.Show(text, "custom");
        if (!_a.Voice) return;
        try
        {
            if (_voice is null)
            {
                _voice = new SpeechSynthesizer();
                _voice.SetOutputToDefaultAudioDevice();
            }
            // A configured voice name wins; otherwise the first enabled voice matching English for
            // an English UI, or Russian otherwise. With no match the current voice stays.
            var v = _voice.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo)
                .FirstOrDefault(v => _a.VoiceName.Length > 0
                    ? v.Name == _a.VoiceName
                    : v.Culture.TwoLetterISOLanguageName == (Lang.Language == "en" ? "en" : "ru"));
            if (v is not null) _voice.SelectVoice(v.Name);
            _voice.Volume = Math.Clamp(_a.VoiceVolume, 0, 100);
            // Drops queued speech so the newest alert is not delayed behind older ones.
            _voice.SpeakAsyncCancelAll();
            _voice.SpeakAsync(text);
        }
        catch { }
    }

    internal static IReadOnlyList<string> Voices()
    {
        // Uses a short-lived synthesizer; any failure yields an empty list.
        try { using var v = new SpeechSynthesizer(); return v.GetInstalledVoices().Where(x => x.Enabled).Select(x => x.VoiceInfo.Name).ToList(); }
        catch { return []; }
    }

    internal void Dispose()
    {
        try { _voice?.SpeakAsyncCancelAll(); _voice?.Dispose(); } catch { }
        _voice = null;
    }

    internal static void SelfTest()
    {
        // Throws on the first failed check: skill table size, Ranger skills, lookup of id plus 50,
        // and that Recommend fills Skills.
        if (AssistData.All.Count < 100 || AssistData.ForClass("Ranger").Count() < 10)
            throw new Exception("Assist skills missing");
        var s = AssistData.All.First();
        if (AssistData.Of(s.Id + 50)?.Id != s.Id) throw new Exception("Assist skill code mapping failed");
        var settings = new AssistSettings { Class = "Ranger" };
        AssistData.Recommend(settings);
        if (settings.Skills.Count == 0) throw new Exception("Assist recommend failed");
    }

    internal sealed record Item(int Key, string Name, string Icon, double Remaining, double Total, bool Buff, bool FromSelf);
    internal sealed record Snapshot(IReadOnlyList<Item> Buffs, IReadOnlyList<Item> Cooldowns, bool Fighting, bool Live);
}
