using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.Json;

namespace AionDropTracker.Services;

/// <summary>
/// Helper visible over your own character in a fight — your buffs and your cooldowns.
/// Buffs from other players show only when that option is on.
/// </summary>
internal sealed class CombatAssist
{
    private readonly AssistSettings _a;
    private string? _fight;
    private bool _busy;
    private bool? _liveApi;                 // does this machine's build answer player/{id}/live; probed once
    private DateTime _liveFailedAt;         // re-probed a minute later — a later build can grow the endpoint
    private readonly Dictionary<int, DateTime> _cdStart = new();    // when the player used each tracked skill
    private readonly Dictionary<long, long> _hits = new();           // skill id -> hits seen in current/skills
    private readonly HashSet<string> _said = new();                  // alert dedup; capped, never persisted
    private SpeechSynthesizer? _voice;

    internal CombatAssist(AssistSettings settings) => _a = settings;

    /// <summary>Refresh from the API; returns null while a poll is still running or when it fails.</summary>
    internal async Task<Snapshot?> Poll(DpsService service)
    {
        // Polls can overlap when one is still awaiting the service, so a second call returns null
        // at once instead of running alongside it.
        if (_busy) return null;
        _busy = true;
        try
        {
            var now = DateTime.UtcNow;
            // A failed probe is retried after 60 seconds by resetting the flag to unknown.
            if (_liveApi is false && (now - _liveFailedAt).TotalSeconds > 60) _liveApi = null;
            var buffs = new List<Item>();
            bool fighting = false, wrong = false;
            // Only a failure while the endpoint is still unknown turns it off. Once it has
            // answered, errors leave it on, and that poll simply yields no live data.
            if (_liveApi is not false) try
            {
                var live = await service.Live();
                _liveApi = true;
                var nowMs = live.Now;
                fighting = live.Target is not null;
                foreach (var b in live.Buffs.Where(b => b.EndMs > nowMs && (_a.OthersBuffs || b.FromSelf)))
                    buffs.Add(new Item((int)b.Skill, b.Name ?? AssistData.Of(b.Skill)?.Name ?? "?", b.Icon,
                        (b.EndMs - nowMs) / 1000d, b.DurationMs / 1000d, true, b.FromSelf, b.StartMs));
                foreach (var c in live.Casts)
                {
                    var def = AssistData.Find(c.Skill);
                    if (def is not { Cd: > 0 }) continue;
                    // LastMs is Unix milliseconds, which gives a UTC time comparable with the
                    // UtcNow values stored by the fallback path.
                    var ticked = DateTime.UnixEpoch.AddMilliseconds(c.LastMs);
                    // Skills sharing one cooldown all start with the cast, once their previous use is past its cooldown.
                    foreach (var s in AssistData.SharingCooldown(def))
                        if (!_cdStart.TryGetValue(s.Id, out var prev) || (ticked - prev).TotalSeconds >= s.Cd - 0.5)
                            _cdStart[s.Id] = ticked;
                }
                // The side warning counts only if it was reported within 500 ms of the live clock.
                wrong = WrongSide(_a.Side, live.Side) && nowMs - live.SideMs <= 500;
            }
            catch (HttpRequestException) { if (_liveApi is null) { _liveApi = false; _liveFailedAt = now; } }
            catch (TaskCanceledException) { } // timeout while the game is busy — keep answering
            catch (JsonException) { if (_liveApi is null) { _liveApi = false; _liveFailedAt = now; } }

            // Without the live endpoint, cooldowns start when the hit count of a skill in the current fight grows.
            if (_liveApi is false)
            {
                var state = await service.State();
                fighting = state.Active;
                // Hit counts are per fight, so a new fight id drops the old counts. Without this,
                // lower counts in the new fight would never look like growth.
                if (state.FightId != _fight) { _fight = state.FightId; _hits.Clear(); }
                if (state.Players.FirstOrDefault(p => p.IsSelf) is { } me && state.FightId?.Length > 0)
                    foreach (var k in await service.Skills(me.Id, "current"))
                    {
                        // A skill not seen before counts as 0 hits, so its first hits start the
                        // cooldown.
                        var before = _hits.GetValueOrDefault(k.SkillId);
                        _hits[k.SkillId] = k.Hits;
                        // A second hit counted before Cd - 0.5 seconds does not restart the
                        // cooldown. For example, with Cd 30 and a start at 0 s, a new hit at 20 s
                        // is ignored, while one at 29.6 s restarts it.
                        if (k.Hits > before && AssistData.Of(k.SkillId) is { Cd: > 0 } def
                            && (!_cdStart.TryGetValue(def.Id, out var prev) || (now - prev).TotalSeconds >= def.Cd - 0.5))
                            _cdStart[def.Id] = now;
                    }
            }

            var cds = new List<Item>();
            foreach (var (key, opt) in _a.Skills)
            {
                if (!opt.Cooldown) continue;
                // && binds tighter than ||, so a skill is kept if it belongs to the chosen class,
                // is a potion, or no class is set.
                if (AssistData.Find(key) is not { } def
                    || def.Class != _a.Class && def.Class != "Potion" && _a.Class.Length > 0) continue;
                // Example: Cd 30 used 12 s ago leaves 18. Skills never used show 0, meaning ready.
                var left = _cdStart.TryGetValue(def.Id, out var start) ? Math.Max(0, def.Cd - (now - start).TotalSeconds) : 0;
                cds.Add(new Item(def.Id, def.Name, def.Icon, left, def.Cd, false, true));
            }

            // Running cooldowns come first, shortest first, then ready ones. Buffs are ordered by
            // time left.
            var snap = new Snapshot(
                buffs.OrderBy(b => b.Remaining).ToList(),
                cds.OrderBy(c => c.Remaining > 0 ? 0 : 1).ThenBy(c => c.Remaining).ToList(),
                fighting, _liveApi ?? false, wrong);
            Alerts(snap);
            return snap;
        }
        catch { return null; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Null means the endpoint has not been probed yet.
    /// </summary>
    internal bool? LiveApi => _liveApi;

    /// <summary>True when the reported position is the one the chosen side setting warns about.</summary>
    internal static bool WrongSide(string side, byte position)
        => side switch { "front" => position == 1, "back" => position == 2, _ => false };

    /// <summary>Checks the skill tables, the side table, the buff warning time and the potions.</summary>
    internal static void SelfTest()
    {
        if (AssistData.All.Count < 100 || AssistData.ForClass("Ranger").Count() < 10) throw new Exception("Assist skills missing");
        var byCode = AssistData.All.First();
        // Of must map a code offset by 50 back to the same entry.
        if (AssistData.Of(byCode.Id + 50)?.Id != byCode.Id) throw new Exception("Assist skill code mapping failed");
        var s = new AssistSettings { Class = "Ranger" };
        AssistData.Recommend(s);
        if (s.Skills.Count == 0) throw new Exception("Assist recommend failed");
        if (!WrongSide("back", 2) || WrongSide("back", 1) || !WrongSide("front", 1) || WrongSide("front", 2)
            || WrongSide("off", 1) || WrongSide("off", 2) || WrongSide("back", 0)) throw new Exception("Assist hit side table failed");
        // The plain buff window flag is the default; only an enabled per-skill number overrides it.
        if (BuffWarnSec(s, null) != s.BuffWarn || BuffWarnSec(s, new AssistSkill { Alert = false, Warn = 10 }) != s.BuffWarn
            || BuffWarnSec(s, new AssistSkill { Alert = true, Warn = 10 }) != 10) throw new Exception("Assist buff warning time failed");
        // Potions share their cooldown, so they come as their own group.
        var potion = AssistData.Potion(2011101);
        // Potions are reachable through Potion and Find but not through Of, and two of them share
        // one cooldown.
        if (potion is null || potion.Cd != 30 || potion.Class != "Potion"
            || AssistData.Potion(20111010)?.Id != 2011101
            || AssistData.Of(2011101) is not null || AssistData.Find(2011101) != potion
            || AssistData.Potions.Any(p => p.Ru.Length == 0 || p.En.Length == 0 || p.Cd <= 0)
            || !AssistData.SharingCooldown(potion).Select(p => p.Id).Order().SequenceEqual([2011101, 2011102])
            || AssistData.SharingCooldown(byCode).Single() != byCode) throw new Exception("Assist potions failed");
    }
    /// <summary>
    /// Warning time for a buff: the one the player set against the skill if its alert is on,
    /// otherwise the general one.
    /// </summary>
    internal static int BuffWarnSec(AssistSettings a, AssistSkill? opt)
        => opt is { Alert: true, Warn: > 0 } ? opt.Warn : a.BuffWarn;
    /// <summary>
    /// Remaining and Total are in seconds, while StartMs is in milliseconds and set only for buffs.
    /// </summary>
    internal record Item(int Key, string Name, string Icon, double Remaining, double Total, bool Buff, bool FromSelf, double StartMs = 0);
    internal record Snapshot(IReadOnlyList<Item> Buffs, IReadOnlyList<Item> Cooldowns, bool Fighting, bool Live, bool WrongSide = false);

    internal static readonly HashSet<uint> NoSideNpcs = [2980289];

    private void Alerts(Snapshot s)
    {
        if (!_a.Voice && !_a.Popup) return;
        const double freshSec = 1.5; // "it just went up" lead-time — the buff's own window covers anything past this
        foreach (var c in s.Cooldowns)
        {
            if (_a.Skills.GetValueOrDefault(c.Key) is not { Alert: true } opt) continue;
            // The key carries the cooldown start time, so each use warns once for "nearly ready"
            // and once for "ready". Skills never started get no ready alert.
            var key = $"{c.Key}|{_cdStart.GetValueOrDefault(c.Key):O}";
            // opt.Warn > 0 is the player's own "warn X seconds before" for this skill; otherwise the
            // panel-wide threshold applies.
            if (c.Remaining > 0 && c.Remaining <= (opt.Warn > 0 ? opt.Warn : _a.CdWarn) && _said.Add("w|" + key))
                Say(_a.VoiceStyle == "name" ? c.Name : Lang.L("caSayCd", c.Name, Math.Ceiling(c.Remaining)));
            else if (c.Remaining <= 0 && c.Total > 0 && _cdStart.ContainsKey(c.Key) && _said.Add("r|" + key))
                Say(_a.VoiceStyle == "name" ? c.Name : Lang.L("caSayReady", c.Name));
        }
        foreach (var b in s.Buffs)
        {
            // Buffs are matched to settings through the skill table, falling back to the raw key.
            var opt = _a.Skills.GetValueOrDefault(AssistData.Of(b.Key)?.Id ?? b.Key);
            // The start alert fires only within 1.5 s of the buff going up. StartMs in the key
            // limits it to once per application.
            if (opt is { Start: true } && b.Total - b.Remaining <= freshSec && _said.Add($"s|{b.Key}|{b.StartMs:0}"))
                Say(_a.VoiceStyle == "name" ? b.Name : Lang.L("caSayStart", b.Name),
                    Math.Clamp(_a.StartSec, 1, 10));
            // Keyed by the buff's total and the minute it ends, so one activation warns once.
            if (b.FromSelf && b.Remaining <= BuffWarnSec(_a, opt) && _said.Add($"b|{b.Key}|{Math.Round(b.Total)}|{DateTime.UtcNow.AddSeconds(b.Remaining):HHmm}"))
                Say(_a.VoiceStyle == "name" ? b.Name
                    : _a.SayRemaining ? Lang.L("caSayBuff", b.Name, Math.Ceiling(b.Remaining))
                    : Lang.L("caSayBuffShort", b.Name));
        }
        // Clearing the set lets a condition that still holds be announced again.
        if (_said.Count > 2000) _said.Clear();
    }

    internal void Say(string text, int? seconds = null)
    {
        if (_a.Popup) AlertToast.Show(text, "custom", seconds);
        if (!_a.Voice) return;
        try
        {
            if (_voice is null)
            {
                _voice = new SpeechSynthesizer();
                _voice.SetOutputToDefaultAudioDevice();
            }
            // This uses the configured voice, or else the first one matching the UI language (en,
            // otherwise ru). If none matches, the current voice stays.
            if (_voice.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo)
                .FirstOrDefault(v => _a.VoiceName.Length > 0
                    ? v.Name == _a.VoiceName
                    : v.Culture.TwoLetterISOLanguageName == (Lang.Language == "en" ? "en" : "ru")) is { } vi)
                _voice.SelectVoice(vi.Name);
            // SpeechSynthesizer.Volume accepts only 0 to 100.
            _voice.Volume = Math.Clamp(_a.VoiceVolume, 0, 100);
            _voice.SpeakAsyncCancelAll(); // one alert about the current moment at a time — a backlog helps nobody
            _voice.SpeakAsync(text);
        }
        catch { /* speech is a bonus, never blocks anything */ }
    }

    /// <summary>
    /// Speaks text now in the chosen voice and volume, whatever the voice switch says; false when
    /// no speech could be started.
    /// </summary>
    internal bool Speak(string text) => AlertSound.Say(text, _a.VoiceVolume / 100.0, _a.VoiceName);

    /// <summary>Installed voices of the machine, for the settings drop-down (empty if none are installed).</summary>
    internal static IReadOnlyList<string> Voices()
    {
        try { using var t = new SpeechSynthesizer(); return t.GetInstalledVoices().Where(x => x.Enabled).Select(x => x.VoiceInfo.Name).ToList(); }
        catch { return []; }
    }

    internal void Dispose()
    {
        try { _voice?.SpeakAsyncCancelAll(); _voice?.Dispose(); } catch { }
        _voice = null;
    }
}
